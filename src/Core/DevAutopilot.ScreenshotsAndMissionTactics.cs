/*
 * Drives two developer automation runs: capturing a single screenshot of a chosen game screen, and
 * validating the authored tactical layout of the loaded mission. RunShot takes the scenario name
 * after its "shot-" prefix and picks a route: hub and its panels, main menu, intro or outro story
 * beats, a mission briefing, or live mission play. Only the live-mission route loads the mission,
 * waits for the navmesh and calls StageShot to pose the squad before the screenshot is saved.
 * Options arrive as strings through ShotArg, ShotFloat and ShotPoint. RunMissionTactics throws on
 * the first broken rule it finds and logs a one-line summary when every check passes.
 */
using CortexZero.AI;
using CortexZero.Persuadertron;
using CortexZero.Data;
using CortexZero.Squad;
using CortexZero.World;
using Godot;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace CortexZero.Core;

public partial class DevAutopilot : Node
{
    private async Task StageShot(double settle)
    {
        // Only living agents are posed; when shot-squad is given, agents[0] supplies the
        // navigation map, so at least one living agent is required.
        var agents = Squad.Agents.Where(a => a.IsAlive).ToList();
        if (ShotPoint("shot-squad") is Vector3 p)
        {
            var map = agents[0].GetWorld3D().NavigationMap;
            float spread = ShotFloat("shot-spread", 2.2f);
            var camTarget = p;
            // An "x,z" offset moves the squad but not camTarget, and the camera snaps to their
            // midpoint. For example, p=(10,0,10) with offset "4,0" puts the squad at (14,0,10) and
            // the camera at (12,0,10).
            var offset = ShotArg("shot-offset", "").Split(',');
            // Invariant culture makes "1.5" parse the same whatever the machine locale is.
            if (offset.Length == 2) p += new Vector3(float.Parse(offset[0], System.Globalization.CultureInfo.InvariantCulture), 0, float.Parse(offset[1], System.Globalization.CultureInfo.InvariantCulture));
            for (int i = 0; i < agents.Count; i++)
            {
                // Lays agents out on a grid, two per row, with spacing equal to spread. With
                // spread 2.2: agent 0 goes to (-1.1,0,-1.1), 1 to (1.1,0,-1.1), 2 to (-1.1,0,1.1),
                // 3 to (1.1,0,1.1), and agent 4 starts a third row at z=3.3.
                var lateral = new Vector3((i % 2 - 0.5f) * 2f, 0, (i / 2 - 0.5f) * 2f) * spread * 0.5f;
                // Each slot is clamped to the nearest navmesh point so agents never stand inside
                // geometry, and velocity is cleared so no leftover motion carries them off the
                // mark.
                agents[i].GlobalPosition = NavigationServer3D.MapGetClosestPoint(map, p + lateral);
                agents[i].Velocity = Vector3.Zero;
            }
            Rig.SnapTo((p + camTarget) * 0.5f);
        }

        foreach (var agent in agents)
        {
            // Raising MaxHealth and then healing fully keeps the squad alive through any fight
            // staged during the settle time.
            agent.Health.MaxHealth = 100000f;
            agent.Health.Heal(100000f);
        }
        FrameShot(null, 0f, 0);
        Squad.SelectAll();
        // Only the exact value "1" enables combat; any other value leaves the scene calm.
        bool fight = ShotArg("shot-fight", "") == "1";
        if (fight)
        {
            foreach (var agent in agents) agent.SetStance(AgentStance.CombatDrawn);
            EventBus.RaiseAlarm(agents[0].GlobalPosition, agents[0]);
            EventBus.EmitNoise(agents[0].GlobalPosition, 40f, Faction.Player, true);
        }
        // The settle deadline uses wall-clock ticks, and the loop polls every 0.25 s. In a fight,
        // it re-targets any living agent that is not already attacking onto the nearest living
        // guard within 30 units.
        double end = Time.GetTicksMsec() / 1000.0 + settle;
        while (Time.GetTicksMsec() / 1000.0 < end)
        {
            if (fight)
                foreach (var agent in agents.Where(a => a.IsAlive && a.CurrentOrder != AgentOrder.Attack))
                    if (Nearest<GuardBrain>(agent.GlobalPosition, 30, g => g.IsAlive) is { } target)
                        agent.IssueAttackOrder(target, true);
            await Wait(0.25);
        }

        if (ShotArg("shot-persuade", "") == "1")
        {
            // Persuasion needs the agent whose callsign is "Cipher"; without that agent this step
            // is skipped.
            var cipher = agents.FirstOrDefault(a => a.Callsign == "Cipher");
            if (cipher != null)
            {
                // Picks the closest unconverted target; a null Targetable fails the "== true" test
                // and is excluded.
                var target = MissionController.Current.FindChildren("*", nameof(NeuralOverrideTarget), true, false)
                    .Cast<NeuralOverrideTarget>()
                    .Where(t => !t.IsConverted && t.Targetable?.IsAlive == true)
                    .OrderBy(t => t.GlobalPosition.DistanceTo(cipher.GlobalPosition))
                    .FirstOrDefault();
                var system = (PersuadertronSystem)Tree.GetFirstNodeInGroup("persuadertron");
                // A refused override is only logged, so the screenshot is still taken.
                if (target != null && !system.TryOverrideTarget(target, cipher, out var reason)) Log("persuade failed: " + reason);
                await Wait(0.6);
            }
        }

        if (ShotArg("shot-overclock", "") == "1")
        {
            TimeScaleController.Instance.SetSlowMo(true);
            await Wait(1.2);
        }
    }

    /// <summary>
    /// Searches the whole current mission subtree, keeps nodes matching the predicate that lie
    /// strictly within range, and returns the closest one or null.
    /// </summary>
    private static T Nearest<T>(Vector3 from, float range, Func<T, bool> where) where T : Node3D
        => MissionController.Current.FindChildren("*", typeof(T).Name, true, false).OfType<T>().Where(n => where(n) && n.GlobalPosition.DistanceTo(from) < range).OrderBy(n => n.GlobalPosition.DistanceTo(from)).FirstOrDefault();

    /// <summary>
    /// Logs every Node3D whose type lives in a CortexZero namespace, skipping children of an
    /// EnforcerAgent, with positions rounded to whole units.
    /// </summary>
    private static void ListShotNodes(Node root)
    {
        foreach (Node3D node in root.FindChildren("*", "Node3D", true, false).Cast<Node3D>())
        {
            string typeNamespace = node.GetType().Namespace;
            if (typeNamespace?.StartsWith("CortexZero") == true && node.GetParent() is not EnforcerAgent)
                Log($"node {node.Name} {node.GetType().Name} {node.GlobalPosition:0}");
        }
    }

    private async Task RunShot(string missionId)
    {
        try
        {
            // Strips the "shot-" prefix, so a scenario of "shot-briefing-x" becomes "briefing-x".
            // The settle time defaults to 6 seconds.
            string shot = Scenario["shot-".Length..];
            double settle = ShotFloat("shot-wait", 6f);
            if (shot is "hub" or "intel" or "surgery" or "launch")
            {
                GameManager.Instance.GoToHub();
                await WaitFor(() => Tree.CurrentScene?.Name == "SanctuaryBase", 20, "hub");
                await Wait(2.0);
                if (shot != "hub")
                {
                    // Hub variants other than "hub" open their panel by emitting the button's
                    // Pressed signal directly.
                    string button = shot == "intel" ? "%IntelButton" : shot == "surgery" ? "%SurgeryButton" : "%LaunchButton";
                    Tree.CurrentScene.GetNode<Button>(button).EmitSignal(BaseButton.SignalName.Pressed);
                }
                await Wait(settle * 0.5);
                SaveShot(null);
            }
            else if (shot == "menu")
            {
                GameManager.Instance.GoToMainMenu();
                await WaitFor(() => Tree.CurrentScene?.Name == "Boot", 10, "main menu");
                await Wait(1.0);
                if (ShotArg("shot-settings", "") == "1")
                    Tree.CurrentScene.GetNode<Button>("%SettingsButton").EmitSignal(BaseButton.SignalName.Pressed);
                await Wait(settle * 0.5);
                SaveShot(null);
            }
            else if (shot.StartsWith("intro-") || shot.StartsWith("outro-"))
            {
                // The beat number is the text after the last dash, so "outro-3" advances three
                // beats.
                int beat = int.Parse(shot[(shot.LastIndexOf('-') + 1)..]);
                var game = GameManager.Instance;
                if (shot.StartsWith("intro-")) game.PlayIntro();
                else
                {
                    var mission = game.GetMission(missionId);
                    // Marks as completed every mission that sorts at or before the chosen one by
                    // Act*100+Number. For example, Act 2 mission 4 gives 204, which covers all of
                    // act 1 plus missions 201 to 204.
                    game.State.CompletedMissions.AddRange(game.Missions
                        .Where(m => m.Act * 100 + m.Number <= mission.Act * 100 + mission.Number).Select(m => m.Id));
                    game.PlayOutro(mission);
                }
                await WaitFor(() => Tree.CurrentScene?.Name == "Intro", 10, "story scene");
                await Wait(1.0);
                for (int i = 0; i < beat; i++)
                {
                    // Each beat sends ui_accept twice, 0.05 s apart, then waits a second for the
                    // next beat to appear.
                    Action("ui_accept");
                    await Wait(0.05);
                    Action("ui_accept");
                    await Wait(1.0);
                }
                await Wait(settle);
                SaveShot(null);
            }
            else if (shot.StartsWith("briefing-"))
            {
                // Clearing SkipBriefings makes the briefing show, and the wait ends once its
                // BeginButton is visible.
                GameManager.SkipBriefings = false;
                GameManager.Instance.StartMissionById(missionId);
                await WaitFor(() => Tree.CurrentScene?.FindChild("BeginButton", true, false) is Control c && c.Visible, 30, "briefing");
                await Wait(settle * 0.5);
                SaveShot(null);
            }
            else
            {
                GameManager.Instance.StartMissionById(missionId);
                // Staging must wait for the navmesh bake, because StageShot snaps agents to the
                // navigation map.
                await WaitFor(() => MissionController.Current != null && MissionController.IsNavigationReady, 30, "navmesh bake");
                EnforcerAgent.GhostMode = ShotArg("shot-ghost", "0") == "1";
                if (ShotArg("shot-list", "") == "1") ListShotNodes(MissionController.Current);
                await StageShot(settle);
                ApplyShotHud();
                if (ShotArg("shot-debrief", "") == "1")
                {
                    // Ending the mission as a success with the reason "shot" brings up the
                    // debrief, which gets 3 s before capture.
                    MissionController.Current.EndMission(true, "shot");
                    await Wait(3.0);
                }
                if (ShotArg("shot-pause", "") == "1")
                {
                    ((Button)MissionController.Current.GetTree().Root.FindChild("PauseButton", true, false)).EmitSignal(BaseButton.SignalName.Pressed);
                    await Wait(0.5);
                }
                if (ShotArg("shot-controls", "") == "1")
                {
                    MissionController.Current.GetTree().Root.FindChildren("*", "", true, false)
                        .OfType<UI.ControlsDialog>().First().Open();
                    await Wait(0.5);
                }
                await Wait(0.1);
                SaveShot(null);
            }
            // PASS is logged only when no step threw; either way the game then quits with code 0.
            Log("AUTOTEST PASS");
        }
        catch (Exception e) { Log($"AUTOTEST FAIL: {e}"); }
        AudioManager.Instance.QuitGracefully(0);
    }

    private async Task RunMissionTactics()
    {
        EnforcerAgent.GhostMode = true;
        // The mission is captured before the wait, so MissionController.Current must already exist
        // when this method starts.
        var mission = MissionController.Current.Mission;
        await WaitFor(() => MissionController.Current?.Mission?.Id == mission.Id
            && MissionController.IsNavigationReady,
            30, mission.Code + " tactical navmesh");
        await Wait(0.5);
        var root = MissionController.Current;
        var zones = PhysicsUtil.Descendants<EncounterZone>(root).ToArray();
        // Requires at least three encounter zones, each with a unique EncounterId.
        if (zones.Length < 3 || zones.Select(z => z.EncounterId).Distinct().Count() != zones.Length)
            throw new Exception(mission.Code + ": security compounds are missing or duplicated");
        // Concealed reserve storage is valid only through its authored
        // secure-room entry; entry lookup must never fall back to a generic
        // search for group-matching props or a root/parent target.
        foreach (var zone in zones.Where(z => z.ReserveWaves > 0))
        {
            // The group check applies only when EntryGroup is set; an empty group accepts any node
            // at EntryPath.
            var entry = zone.GetNodeOrNull<Node3D>(zone.EntryPath);
            if (entry == null
                || (!string.IsNullOrEmpty(zone.EntryGroup) && !entry.IsInGroup(zone.EntryGroup)))
                throw new Exception(mission.Code + ": " + zone.EncounterId + " has no functioning entry");
            // Before play starts, no reserve zone may have a pending or already-sent wave.
            if (zone.Pending || zone.WavesSent != 0)
                throw new Exception("a concealed deployment dispatched a reserve");
        }
        // Only guards with SnapToNavigation are counted and checked. Each must stand within 1.8
        // units of the navmesh, carry a weapon, and belong to an existing zone.
        int guards = 0;
        foreach (var guard in Tree.GetNodesInGroup("guards").OfType<GuardBrain>().Where(g => g.SnapToNavigation))
        {
            guards++;
            var floor = NavigationServer3D.MapGetClosestPoint(root.GetWorld3D().NavigationMap, guard.GlobalPosition);
            if (floor.DistanceTo(guard.GlobalPosition) > 1.8f)
                throw new Exception(
                    $"{mission.Code}: {guard.Name} off navigable floor at {guard.GlobalPosition}, nearest={floor}");
            if (guard.Weapons.Weapon == null || !zones.Any(z => z.EncounterId == guard.EncounterId))
                throw new Exception($"{mission.Code}: {guard.Name} missing weapon or encounter ownership");
        }
        // Only direct children of TacticalProps count as consoles.
        var consoles = root.GetNode("NavigationRegion3D/TacticalProps")
            .GetChildren(false).OfType<HackableTerminal>().ToArray();
        var gates = PhysicsUtil.Descendants<SecurityGate>(root).Where(g => !g.IsOpen).ToArray();
        if (gates.Length != 0)
        {
            // Validate the mission's actual post-security route rather than a
            // marker 0.5 m inside a closed barrier.
            foreach (var gate in gates) gate.Open();
            var region = PhysicsUtil.Descendants<NavigationRegion3D>(root).First();
            // After opening the gates, the method waits for the first region's BakeFinished
            // signal, then two physics frames and a second. Only after that do the path queries
            // below run against the updated mesh.
            await ToSignal(region, NavigationRegion3D.SignalName.BakeFinished);
            await ToSignal(Tree, SceneTree.SignalName.PhysicsFrame);
            await ToSignal(Tree, SceneTree.SignalName.PhysicsFrame);
            await Wait(1.0);
        }
        foreach (var console in consoles)
        {
            // A console passes when the nearest navmesh point is within InteractionRange+0.1
            // horizontally and less than 1.6 units vertically. With a range of 1.5, a horizontal
            // distance of 1.55 passes and 1.65 fails.
            var nearest = NavigationServer3D.MapGetClosestPoint(root.GetWorld3D().NavigationMap, console.InteractionPoint);
            var horizontal = nearest - console.InteractionPoint; horizontal.Y = 0;
            if (horizontal.Length() > console.InteractionRange + 0.1f
                || Mathf.Abs(nearest.Y - console.InteractionPoint.Y) >= 1.6f)
                throw new Exception(
                    $"{mission.Code}: {console.Name} cannot be approached at {console.InteractionPoint}; nearest={nearest}");
            var start = root.Squad.LivingAgents.First().GlobalPosition;
            // The path runs from the first living agent, and it must end within 1 unit of the
            // approach point to prove both lie on the same navigation island.
            var route = NavigationServer3D.MapGetPath(root.GetWorld3D().NavigationMap, start, nearest, true, 1);
            if (route.Length == 0 || route[^1].DistanceTo(nearest) > 1f)
                throw new Exception(
                    $"{mission.Code}: {console.Name} is on a disconnected navigation island; start={start}, destination={nearest}, pathEnd={(route.Length != 0 ? route[^1] : Vector3.Zero)}");
        }
        // A holdout needs a defense position, a positive trooper budget, and room for at least one
        // full wave of active troopers.
        foreach (var holdout in PhysicsUtil.Descendants<HoldOutDirector>(root))
            if (!holdout.AssaultDefensePosition || holdout.TotalTrooperBudget <= 0
                || holdout.MaxActiveTroopers < holdout.WaveSize)
                throw new Exception(mission.Code + ": unbounded or directionless holdout");
        // Distinct checks a shared reserve entry only once. Its landing point must lie within 2
        // units of the entry and be reachable from the squad.
        foreach (var entry in zones.Where(z => z.ReserveWaves > 0)
            .Select(z => z.GetNode<Node3D>(z.EntryPath)).Distinct())
        {
            var landing = NavigationServer3D.MapGetClosestPoint(root.GetWorld3D().NavigationMap,
                entry.GlobalPosition);
            var reinforcementRoute = NavigationServer3D.MapGetPath(root.GetWorld3D().NavigationMap,
                root.Squad.LivingAgents.First().GlobalPosition, landing, true, 1);
            if (landing.DistanceTo(entry.GlobalPosition) > 2f || reinforcementRoute.Length == 0
                || reinforcementRoute[^1].DistanceTo(landing) > 1f)
                throw new Exception(mission.Code + ": reserve entry " + entry.Name
                    + " lacks a connected arrival route");
        }
        var choices = consoles.Where(c => !string.IsNullOrEmpty(c.ExclusiveChoiceGroup)).ToArray();
        // Exclusive consoles are treated as one set whatever their group names, and the check runs
        // only when there are at least two.
        if (choices.Length > 1)
        {
            // Proves the paired lane choice: opening one arrival intake
            // consumes the single preparation-specialist slot and seals the
            // other reserve lane before either can be activated during play.
            var prep = PhysicsUtil.Descendants<TacticalPreparation>(root).First();
            int landingPoints = Tree.GetNodesInGroup(prep.LandingGroup).Count;
            // Progress of 10 on the first choice must remove exactly one landing point and lock
            // every other choice. This changes the mission state, so it runs after all read-only
            // checks.
            choices[0].ProgressInteraction(root.Squad.LivingAgents.First(), 10f);
            var othersLocked = choices.Skip(1).All(c => c.IsLocked);
            if (Tree.GetNodesInGroup(prep.LandingGroup).Count != landingPoints - 1
                || !othersLocked)
                throw new Exception(mission.Code + ": choosing a defense entry must seal exactly one lane and consume the shared slot");
        }
        Log($"ok: {mission.Code}: {zones.Length} compounds, {guards} added defenders on navigable floors, {consoles.Length} approachable preparation/equipment consoles");
    }
}
