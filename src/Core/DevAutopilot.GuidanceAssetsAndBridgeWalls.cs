/*
 * Runtime self-checks that drive the live scene tree and fail fast: each method throws an
 * Exception at the first unmet condition and logs an "ok:" line when every check passes.
 * RunGuidance first validates each mission's parsed field orders against its objectives and squad.
 * It then operates the briefing HUD by emitting button Pressed signals and polling state with
 * WaitFor, while an EventBus counter stays subscribed to detect any feed broadcast.
 * CheckInfrastructureAssets and CheckIndustrialSpans instantiate or scan environment scenes and
 * inspect their colliders, materials and lights. RunM10Walls freezes AI and squad processing, then
 * probes bridge geometry with physics shape queries and weapon line-of-sight calls.
 */
using CortexZero.AI;
using CortexZero.Combat;
using CortexZero.Squad;
using CortexZero.UI;
using CortexZero.Data;
using CortexZero.Stealth;
using CortexZero.World;
using CortexZero.Vfx;
using Godot;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace CortexZero.Core;

public partial class DevAutopilot : Node
{
    /// <summary>
    /// Guarantees that every formally mapped objective begins with its own
    /// instruction bullet, and that each deployed Enforcer owns an explicit
    /// tactical role.
    /// </summary>
    private async Task RunGuidance()
    {
        // Array order matters: it is the whitelist of recipients, the tab index lookup below, and
        // the order the introduction walkthrough is awaited in.
        string[] names = { "Vance", "Kovacs", "Vesper", "Cipher" };
        foreach (var m in GameManager.Instance.Missions)
        {
            // Any mission whose field orders parse to an empty array fails immediately, before its
            // objectives are examined.
            FieldOrder[] orders = m.FieldOrders.Select(FieldOrder.Parse).ToArray();
            if (orders.Length == 0) throw new Exception($"{m.Code} has no field orders");
            // Objectives starting with '?' are skipped; the id is the text before the first "::",
            // so "tail::Follow the car" yields "tail", and an objective without "::" is used
            // whole.
            string[] formalObjectives = m.Objectives.Where(o => !o.StartsWith('?'))
                .Select(o => o.Split("::")[0]).ToArray();
            for (int i = 0; i < formalObjectives.Length; i++)
            {
                string id = formalObjectives[i];
                // Each formal objective id needs at least one order whose ObjectiveId matches it
                // exactly.
                if (!orders.Any(o => o.ObjectiveId == id))
                    throw new Exception($"{m.Code}: no instructions for {id}");
            }
            // Every squad member name must appear as the Recipient of at least one order in this
            // mission.
            if (m.Squad.Any(name => !orders.Any(o => o.Recipient == name)))
                throw new Exception($"{m.Code}: a deployed Enforcer has no direct assignment");
            // Orders are grouped by ObjectiveId, so five orders naming the same objective fail,
            // while four pass.
            if (orders.GroupBy(o => o.ObjectiveId).Any(g => g.Count() > 4))
                throw new Exception($"{m.Code}: more than four simultaneous instruction cards");

            foreach (var order in orders)
            {
                // Bullets are the '|'-separated parts of the text; "a||b" yields an empty middle
                // point and fails, as does any point longer than 140 characters.
                if (order.Text.Split('|').Any(point => point.Length > 140 || string.IsNullOrWhiteSpace(point)))
                    throw new Exception($"{m.Code}: briefing bullets must be concise, non-empty points");
                if (!names.Contains(order.Recipient) || ArtLibrary.Portrait(order.Recipient) is null)
                    throw new Exception($"{m.Code}: missing recipient or portrait");
            }
        }

        // M18 must explain evacuation before its locked surge console.
        var m18Orders = GameManager.Instance.Missions
            .First(m => m.Number == 18).FieldOrders.Select(FieldOrder.Parse).ToArray();
        // With a predicate that is true only for "substations", the first order Resolve returns
        // must belong to "evacuate".
        if (LyraMissionGuide.Resolve(m18Orders, id => id == "substations")[0].ObjectiveId != "evacuate")
            throw new Exception("M18 must explain evacuation before the locked surge console");
        // Every operator participates in the falling-floodgate window.
        if (GameManager.Instance.Missions.First(m => m.Number == 19).FieldOrders.Select(FieldOrder.Parse)
            .Where(o => o.ObjectiveId == "align").Select(o => o.Recipient).Distinct().Count() != 4)
            throw new Exception("M19 needs three operators and cover");

        Log("ok: all 24 missions have named instructions for every required objective, including floodgate and simultaneous-console dependencies");
        LyraMissionGuide guide = Find<LyraMissionGuide>("LyraMissionGuide");
        var feed = Find<DialogueToaster>("TransmissionFeed");
        int addressed = 0;
        // Counts every LyraTransmission raised from here on; the finally block detaches it so the
        // lambda does not keep counting after this check returns.
        EventBus.LyraTransmissionEventHandler countTransmission = (_, _, _) => addressed++;
        EventBus.Instance.LyraTransmission += countTransmission;
        try
        {
            // The second argument bounds how long the condition is polled before WaitFor fails
            // with the given description.
            await WaitFor(() => guide.AssignedCount == 4, 15, "guide resolves all four initial assignments for radar");
            await Wait(6);
            // After a further six seconds, a single transmission or any RecipientAvatar texture in
            // the feed fails the check.
            if (addressed > 0 || feed.Descendants<TextureRect>().Any(p => p.Name == "RecipientAvatar"))
                throw new Exception("mission instructions must not be broadcast into the gameplay feed");

            var hud = Tree.CurrentScene.FindChild("LyraTacticalHud", true, false);
            // Emitting Pressed runs the button's connected handlers directly, without simulated
            // input.
            hud.GetNode<Button>("%BriefButton").EmitSignal(Button.SignalName.Pressed);
            var briefing = hud.GetNode<Control>("%Briefing");
            var tabs = Find<BriefingOrders>("BriefingOrders");
            // The reopened briefing must be visible, pause the tree, expose exactly four tabs, and
            // not be running the introduction.
            if (!briefing.Visible || !Tree.Paused || tabs.Tabs.Count != 4 || tabs.Introducing)
                throw new Exception("reopened briefing must show four immediately usable portrait tabs while paused");

            // Manual selection must be immediately usable and must exclusively
            // represent the active recipient. Each deployed Enforcer gets a
            // smooth, sequential walkthrough of her complete assignment.
            foreach (string name in names)
            {
                // Tab positions are assumed to match the names array, so Vesper is tab 2.
                int index = Array.IndexOf(names, name);
                tabs.Tabs[index].EmitSignal(Button.SignalName.Pressed);
                // Exactly one tab may be toggled on, and it must be the one just pressed.
                if (tabs.ActiveRecipient != name ||
                    tabs.Tabs.Count(t => t.ButtonPressed) != 1 || !tabs.Tabs[index].ButtonPressed)
                    throw new Exception("portrait selection must exclusively highlight the active Enforcer");
                // A VisibleRatio of 1 means the whole text is already revealed, with no typing
                // delay after manual selection.
                if (!tabs.Instructions.Text.StartsWith("• ") || tabs.Instructions.VisibleRatio != 1f)
                    throw new Exception("manual tab selection must reveal concise bullet instructions immediately");
                // Every bullet of every order addressed to this recipient in the current mission
                // must appear somewhere in the tab's text.
                if (MissionController.Current.Mission.FieldOrders.Select(FieldOrder.Parse)
                    .Where(o => o.Recipient == name)
                    .Any(o => o.Text.Split('|').Any(point => !tabs.Instructions.Text.Contains(point))))
                    throw new Exception("each tab must include that Enforcer's entire mission sequence");
            }

            // The introduction is awaited recipient by recipient in names order, each one needing
            // both selection and fully typed text.
            tabs.BeginIntroduction();
            foreach (string name in names)
            {
                await WaitFor(() => tabs.ActiveRecipient == name, 35, $"LYRA introduces {name} in deployed order");
                await WaitFor(() => tabs.Instructions.VisibleRatio == 1, 35, $"{name} instructions finish typing");
            }
            await WaitFor(() => !tabs.Introducing, 10, "LYRA completes the portrait walkthrough");

            // Player intent outranks the tutorial, and no introduction delay
            // remains pending after interruption.
            tabs.BeginIntroduction();
            // Restarting the tour and pressing tab 2 must cancel it at once and leave Vesper
            // selected; that selection is checked again after the briefing is reopened.
            tabs.Tabs[2].EmitSignal(Button.SignalName.Pressed);
            if (tabs.Introducing || tabs.ActiveRecipient != "Vesper" || tabs.Instructions.VisibleRatio != 1f)
                throw new Exception("choosing a tab must interrupt the introduction and reveal its full instructions");

            // Every size is 1080 tall while the width varies, so the layout is exercised at
            // several aspect ratios.
            foreach (var size in new[] { new Vector2I(1920, 1080), new Vector2I(2560, 1080), new Vector2I(1440, 1080), new Vector2I(1543, 1080) })
            {
                // Viewport scaling with ignored aspect stretches the UI to exactly
                // ContentScaleSize, so the visible rect matches each tested size.
                Tree.Root.ContentScaleMode = Window.ContentScaleModeEnum.Viewport;
                Tree.Root.ContentScaleAspect = Window.ContentScaleAspectEnum.Ignore;
                Tree.Root.ContentScaleSize = size;
                // The half-second pause lets containers re-layout before any rectangle is
                // measured.
                await Wait(.5);
                var panel = hud.GetNode<Control>("Briefing/Panel");
                // Containment chain: window encloses panel, panel encloses the tab strip and each
                // tab, and each tab encloses its first child control.
                if (!Tree.Root.GetVisibleRect().Encloses(panel.GetGlobalRect()) ||
                    !panel.GetGlobalRect().Encloses(tabs.GetGlobalRect()) ||
                    tabs.Tabs.Any(t => !panel.GetGlobalRect().Encloses(t.GetGlobalRect()) ||
                    !t.GetGlobalRect().Encloses(t.GetChild<Control>(0).GetGlobalRect())))
                    throw new Exception($"briefing tabs or instructions clip at {size}");

                var scrollParent = tabs.Instructions.GetParent<ScrollContainer>();
                var column = tabs.GetParent<Control>();
                // The scroll container's bottom edge must sit within 1 unit of the column's bottom
                // edge, and it must be at least 180 tall.
                if (Mathf.Abs(scrollParent.GetGlobalRect().End.Y - column.GetGlobalRect().End.Y) > 1 ||
                    scrollParent.Size.Y < 180)
                    throw new Exception($"instructions must fill the remaining briefing column at {size}");

                Log($"ok: {size} briefing contains portrait tabs and mission orders filling the available height");
            }

            // Complete the opening objectives, then prove that reopening the
            // briefing preserves the selected portrait without replaying the
            // tour and marks completed assignments.
            hud.GetNode<Button>("%BeginButton").EmitSignal(Button.SignalName.Pressed);
            // Completing "find" and "tail" must move the guide's active objective to
            // "forger_evidence".
            MissionController.Current.CompleteObjective("find");
            MissionController.Current.CompleteObjective("tail");
            await WaitFor(() => guide.ActiveObjective == "forger_evidence", 5, "radar target advances to the forger silently");
            hud.GetNode<Button>("%BriefButton").EmitSignal(Button.SignalName.Pressed);
            // Vesper is still expected here because she was chosen by the interrupting tab press
            // earlier.
            if (tabs.ActiveRecipient != "Vesper" || tabs.Introducing)
                throw new Exception("reopening must preserve the selected portrait without replaying the tour");
            tabs.Tabs[0].EmitSignal(Button.SignalName.Pressed);
            // Vance's instructions must now start with the "✓ " marker instead of the "• " bullet.
            if (!tabs.Instructions.Text.StartsWith("✓ "))
                throw new Exception("completed assignment bullets must be marked when reopening");
            hud.GetNode<Button>("%BeginButton").EmitSignal(Button.SignalName.Pressed);
            // The counter must still be zero after the tour, the interruption and the objective
            // progress.
            if (addressed > 0)
                throw new Exception("briefing tours and progress must never post gameplay assignment notifications");
            Log("ok: mission orders live in briefing tabs, type sequentially, support manual review, and preserve silent radar progress");
        }
        finally { EventBus.Instance.LyraTransmission -= countTransmission; }
    }

    /// <summary>
    /// Verifies the original gameplay contract retained by production artwork:
    /// existing mission collider placement and sizes, independently hinged
    /// hackable camera sensors, and the streetlamp's original viewable light.
    /// </summary>
    private async Task CheckInfrastructureAssets()
    {
        // All probes are placed at (160, 0, 160), and each instance is queued for freeing once
        // inspected.
        Node scene = Tree.CurrentScene;
        foreach (string cover in new[] { "CoverBarrier", "ArmoredCoverBarrier", "WeatheredCoverBarrier" })
        {
            // Each cover variant must keep a 3 × 1.1 × 0.6 box collider under a hidden mesh and
            // exactly four direct Node3D children named "Cover…".
            Node3D barrier = GD.Load<PackedScene>($"res://scenes/environment/{cover}.tscn")
                .Instantiate<Node3D>();
            scene.AddChild(barrier);
            barrier.Position = new Vector3(160, 0, 160);
            BlockoutBox body = barrier.GetNode<BlockoutBox>("Body");
            if (body.GetNode<CollisionShape3D>("Shape").Shape is not BoxShape3D collider ||
                !collider.Size.IsEqualApprox(new Vector3(3, 1.1f, .6f)) ||
                body.GetNode<MeshInstance3D>("Mesh").Visible)
                throw new Exception($"{cover}: original cover collider must remain under the authored model");
            if (barrier.GetChildren(false).OfType<Node3D>().Count(n => n.Name.ToString().StartsWith("Cover")) != 4)
                throw new Exception($"{cover}: all four cover anchors must survive the visual replacement");
            barrier.QueueFree();
        }

        PackedScene cameraScene = GD.Load<PackedScene>("res://scenes/environment/SecurityCamera.tscn");
        // Two instances let lens materials be compared; if both lenses returned the same material
        // object, hacking one would recolor the other.
        SecurityCamera camera = cameraScene.Instantiate<SecurityCamera>(),
            secondCamera = cameraScene.Instantiate<SecurityCamera>();
        scene.AddChild(camera); scene.AddChild(secondCamera);
        camera.Position = new Vector3(160, 0, 160);
        secondCamera.Position = new Vector3(170, 0, 160);
        Node3D head = camera.GetNode<Node3D>("Head");
        VisionConeSensor sensor = camera.GetNode<VisionConeSensor>("Head/VisionConeSensor");
        StandardMaterial3D lensA = (StandardMaterial3D)camera.GetNode<MeshInstance3D>("Head/Lens").GetActiveMaterial(0),
            lensB = (StandardMaterial3D)secondCamera.GetNode<MeshInstance3D>("Head/Lens").GetActiveMaterial(0);
        // The sensor must keep a range of 14 and a half angle of 28 degrees.
        if (!camera.HasNode("BlenderCameraPole") || !head.HasNode("BlenderCameraHead") ||
            sensor.Range != 14 || sensor.HalfAngleDegrees != 28 || ReferenceEquals(lensA, lensB))
            throw new Exception("camera needs authored pole/head, original detection cone and independent lens telemetry");
        // Yaw is sampled five times at 0.2-second intervals; a total spread below 0.005 radians
        // counts as not sweeping.
        float min = head.Rotation.Y, max = min;
        for (int i = 0; i < 5; i++) { await Wait(.2); min = Mathf.Min(min, head.Rotation.Y); max = Mathf.Max(max, head.Rotation.Y); }
        if (max - min < .005f) throw new Exception("authored camera head must still sweep with its sensor");
        // After Disable and a 0.3-second wait, yaw must be unchanged, the sensor off, this lens
        // emitting #00F0FF, and the second lens not matching it.
        camera.Disable(); float stoppedYaw = head.Rotation.Y; await Wait(.3);
        if (sensor.SensorEnabled || !Mathf.IsEqualApprox(head.Rotation.Y, stoppedYaw) ||
            !lensA.Emission.IsEqualApprox(new Color("#00F0FF")) || lensB.Emission.IsEqualApprox(lensA.Emission))
            throw new Exception("grid hack must stop the camera and turn only its own lens cyan");
        camera.QueueFree(); secondCamera.QueueFree();

        Node3D lamp = GD.Load<PackedScene>("res://scenes/environment/StreetLamp.tscn").Instantiate<Node3D>();
        scene.AddChild(lamp); lamp.Position = new Vector3(160, 0, 160);
        SpotLight3D light = lamp.GetNode<SpotLight3D>("Light");
        // Light energy 11, range 10 and local position (1.15, 4.95, 0) must be retained alongside
        // the authored mesh.
        if (!lamp.HasNode("BlenderStreetLamp") || light.LightEnergy != 11 || light.SpotRange != 10 ||
            !light.Position.IsEqualApprox(new Vector3(1.15f, 4.95f, 0)))
            throw new Exception("authored street lamp must retain the original light placement and coverage");
        lamp.QueueFree();

        // A 3.2 × 0.4 × 9.5 slab pitched -15 and yawed 35 degrees, with its mesh hidden,
        // reproduces a sloped walkway span.
        var walkway = new BlockoutBox
        {
            Size = new Vector3(3.2f, .4f, 9.5f), ShowMesh = false,
            Position = new Vector3(160, 5, 160),
            RotationDegrees = new Vector3(-15, 35, 0),
        };
        var artwork = new IndustrialWalkwayVisual(); walkway.AddChild(artwork);
        scene.AddChild(walkway);
        // The artwork needs exactly three direct "Deck…" children and no collision objects, while
        // the slab's own shape remains a box equal to its Size.
        if (artwork.GetChildren(false).Count(n => n.Name.ToString().StartsWith("Deck")) != 3 ||
            artwork.Descendants<CollisionObject3D>().Any() || walkway.GetNode<CollisionShape3D>("Shape").Shape is not BoxShape3D span ||
            !span.Size.IsEqualApprox(walkway.Size))
            throw new Exception("repeated walkway modules must preserve the sloped span's original single collider");
        // Every visible mesh needs a ShaderMaterial on surface 0; meshes with a null Mesh are
        // skipped.
        foreach (MeshInstance3D visual in artwork.Descendants<MeshInstance3D>())
            if (visual.Mesh != null && visual.GetActiveMaterial(0) is not ShaderMaterial)
                throw new Exception("walkway rails and pipes must support the squad line-of-sight cutaway");
        walkway.QueueFree();
        Log($"ok: authored cover, sweeping/hackable cameras, lamp light and modular sloped walkway retain gameplay contracts");
    }

    /// <summary>
    /// Every authored industrial walkway span must sit on its original hidden
    /// slab collider without adding collision of its own.
    /// </summary>
    private void CheckIndustrialSpans(int expected)
    {
        // The scene must contain exactly the expected number of walkway visuals, each parented to
        // a BlockoutBox with ShowMesh off and adding no collision objects.
        IndustrialWalkwayVisual[] spans = Tree.CurrentScene.Descendants<IndustrialWalkwayVisual>().ToArray();
        if (spans.Length != expected) throw new Exception($"expected {expected} authored industrial spans, found {spans.Length}");
        foreach (IndustrialWalkwayVisual artwork in spans)
        {
            if (artwork.GetParent() is not BlockoutBox visualLess ||
                visualLess.ShowMesh || artwork.Descendants<CollisionObject3D>().Any())
                throw new Exception("mission walkway artwork must sit on its original hidden slab collider");
        }
        Log($"ok: {expected} authored industrial spans retain mission collision and slopes");
    }

    /// <summary>
    /// M10 bridge guard posts and cover slots must not start inside bridge
    /// geometry, and its walls must interrupt both directions of line of fire.
    /// </summary>
    private async Task RunM10Walls()
    {
        // Sets GhostMode on the agent class before the squad is frozen for probing.
        EnforcerAgent.GhostMode = true;
        MissionController m = MissionController.Current;
        // Guard, spinner patrol and hold-out logic are disabled, and squad agents stopped, so
        // nothing moves while positions are probed and reassigned.
        foreach (Node n in m.Descendants<Node>())
            if (n is GuardBrain or SpinnerPatrolAi or HoldOutDirector) n.ProcessMode = ProcessModeEnum.Disabled;
        foreach (var agent in Squad.Agents) { agent.StopOrders(); agent.ProcessMode = ProcessModeEnum.Disabled; }
        var state = m.GetWorld3D().DirectSpaceState;
        // The capsule's center sits 0.9 above the tested point; with height 1.6 its bottom is 0.1
        // above that point, so a flat floor alone does not register.
        var probe = new CapsuleShape3D { Radius = .25f, Height = 1.6f };
        bool probeBlocked(Vector3 p)
        {
            PhysicsShapeQueryParameters3D q = new();
            q.Shape = probe; q.Transform = new Transform3D(Basis.Identity, p + Vector3.Up * .9f);
            // Requesting at most one result is enough, since any overlap at all counts as blocked.
            return state.IntersectShape(q, 1).Count > 0;
        }
        // The bridge, stairs included, spans x 30..50 across z = 0: its stair foot is at x 34 and
        // its exterior wall near x 46.
        static bool onBridge(Vector3 p) => p.X > 30f && p.X < 50f && Mathf.Abs(p.Z) < 8f;
        try
        {
            // Positive control: the stair-foot point (34, 0, -4) must register as blocked, proving
            // the probe can detect the overlap at all.
            if (!probeBlocked(new Vector3(34, 0, -4))) throw new Exception("the old bridge post must reproduce the stair-ramp overlap");
            foreach (GuardBrain g in m.Descendants<GuardBrain>().Where(g => onBridge(g.PostPosition)))
                if (probeBlocked(g.PostPosition)) throw new Exception($"{g.Name} starts inside bridge geometry at {g.PostPosition}");
            foreach (CoverPoint c in m.Descendants<CoverPoint>().Where(c => onBridge(c.GlobalPosition)))
                if (probeBlocked(c.GlobalPosition)) throw new Exception($"{c.GetParent().Name}/{c.Name} puts its occupant inside bridge geometry");
            Log("ok: old bridge post reproduces stair overlap; all current bridge guard posts and cover slots have body clearance");

            GuardBrain mg = Find<GuardBrain>("BridgeGuard2");
            var vance = Agent("Vance"); vance.EquipWeapon(0);
            // Guard at x 44 and Vance at x 48 straddle the exterior wall near x 46, so neither may
            // see the other.
            mg.GlobalPosition = new Vector3(44, 3.55f, 0); vance.GlobalPosition = new Vector3(48, 3.55f, 0);
            Vector3 originalWeaponPosition = mg.Weapons.Position;
            if (mg.Weapons.HasLineOfSight(vance) || vance.Weapons.HasLineOfSight(mg))
                throw new Exception("the bridge exterior wall must block fire in both directions");
            // At x 46.5 the weapon node is pushed toward Vance's side of the wall; both
            // line-of-sight overloads and a forced TryFire must still refuse.
            mg.Weapons.GlobalPosition = new Vector3(46.5f, 4.85f, 0);
            if (mg.Weapons.HasLineOfSight(vance) || mg.Weapons.HasLineOfSight(mg.Weapons.MuzzlePosition, vance.AimPoint, false, vance) ||
                mg.Weapons.TryFire(vance, true))
                throw new Exception("a muzzle protruding through a wall allowed a one-way shot");
            // At x 45.85 the weapon origin lies within the wall, so a world raycast toward Vance
            // must report a hit.
            mg.Weapons.GlobalPosition = new Vector3(45.85f, 4.85f, 0);
            if (!mg.Weapons.RaycastWorld(mg.Weapons.MuzzlePosition, vance.AimPoint).HasValue ||
                mg.Weapons.HasLineOfSight(vance) || mg.Weapons.TryFire(vance, true))
                throw new Exception("a ray originating inside the wall escaped its collision");

            // The weapon's local position is restored from the value saved earlier, and Vance
            // moves to (42, 3.55, 2) inside the clear bridge interior.
            mg.Weapons.Position = originalWeaponPosition;
            vance.GlobalPosition = new Vector3(42, 3.55f, 2);
            // Control case: both sides must now see each other and actually fire, proving the
            // earlier refusals came from the wall.
            if (!mg.Weapons.HasLineOfSight(vance) || !vance.Weapons.HasLineOfSight(mg) ||
                !mg.Weapons.TryFire(vance, true) || !vance.Weapons.TryFire(mg, true))
                throw new Exception("the clear bridge interior must permit return fire in both directions");
            await Wait(.1);
            Log("ok: bridge walls block both directions, protruding/buried muzzles cannot fire through them, and clear interior lanes allow actual return fire");
        }
        finally { probe?.Dispose(); }
    }
}
