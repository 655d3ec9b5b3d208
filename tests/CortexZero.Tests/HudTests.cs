/*
 * Plays mission act1_m04 with the input router and the hand-built HUD, adding a hackable console
 * tied to the surgeon objective, a boss guard and a resident. The test then checks that the
 * portraits, radar, mission guide, ping overlay, boss bar, briefing tabs and dialogue toaster each
 * follow the mission's state as it changes.
 */
using CortexZero.AI;
using CortexZero.Camera;
using CortexZero.Core;
using CortexZero.Squad;
using CortexZero.UI;
using CortexZero.World;
using Godot;
using Xunit;

namespace CortexZero.Tests;

public class HudTests
{
    [Fact]
    public void Job35_HudWidgetsFollowTheMission()
    {
        using var game = GameHost.Boot();
        HackableTerminal console = null;
        GuardBrain boss = null;
        Resident resident = null;
        // The static flag is set only while the mission starts so it begins without its briefing,
        // then reset so it does not carry over into later tests.
        GameManager.SkipBriefings = true;
        var mission = Scenes.Play(game, "act1_m04", m =>
        {
            m.AddChild(console = new HackableTerminal { Name = "SurgeonConsole", ObjectiveId = "surgeon", Position = new Vector3(20, 0, 10) });
            m.AddChild(boss = Scenes.Guard("Warden"));
            boss.IsBoss = true;
            boss.Position = new Vector3(-30, 0, 30);
            m.AddChild(resident = new Resident { Name = "Mara", Position = new Vector3(10, 0, -10) });
        }, input: true, hud: true);
        GameManager.SkipBriefings = false;
        var hud = mission.GetNode<LyraHudController>("LyraHud");
        var squad = mission.Squad;
        game.Seconds(0.5);

        Assert.Equal(squad.Agents, hud.PortraitWidgets.Select(w => w.Agent));
        // Clicking the second portrait selects Kovacs alone, replacing the default selection.
        hud.PortraitWidgets.ElementAt(1)._GuiInput(new InputEventMouseButton { ButtonIndex = MouseButton.Left, Pressed = true });
        Assert.Equal(new[] { squad.Agents[1] }, squad.Selected);

        var radar = hud.GetNode<TacticalRadar>("%TacticalRadar");
        Assert.Contains(radar.Contacts, c => c.Kind == RadarKind.Squad && c.Label == "Kovacs");
        // Only one radar contact is active, and it is the console that holds the current surgeon
        // objective.
        var amber = radar.Contacts.Single(c => c.Active);
        Assert.Same(console, amber.Source);
        // Hover names what is under the cursor, not the active objective elsewhere.
        radar._GuiInput(new InputEventMouseMotion { Position = radar.WorldToRadar(squad.Agents[1].GlobalPosition) });
        Assert.Equal("Kovacs", radar.TooltipText);
        // Activating the radar at the console's position moves the camera rig's focus there within
        // a second.
        radar.ActivateAt(radar.WorldToRadar(console.GlobalPosition));
        game.Seconds(1);
        Assert.True(game.Tree.GetFirstNodeInGroup("camera_rig") is TacticalCameraRig rig && rig.FocusPoint.DistanceTo(console.GlobalPosition) < 1f);

        var guide = hud.GetNode<LyraMissionGuide>("LyraMissionGuide");
        Assert.Equal("surgeon", guide.ActiveObjective);
        var ping = hud.GetNode<TacticalPingOverlay>("TacticalPingOverlay");
        Assert.Same(console, ((TacticalObjectivePingOverlay)ping.Inner).ActiveStep.Sensor);
        Assert.Contains(ping.PersonTasks, t => t.Person == resident && t.Kind == PersonTaskKind.Calm);

        var bar = hud.GetNode<BossBar>("SafeArea/BossBar");
        Assert.Same(boss, bar.Boss);
        // The boss bar is linked to the boss from the start, but it shows only once the boss has
        // taken damage.
        boss.Health.ApplyDamage(10f, 1f);
        game.Step();
        Assert.True(bar.Visible);

        // Completing surgeon moves the guide to gates, and the second briefing tab then lists
        // Kovacs's order for the new objective.
        mission.CompleteObjective("surgeon");
        game.Step();
        Assert.Equal("gates", guide.ActiveObjective);
        hud.GetNode<Button>("%BriefButton").Press();
        var tabs = (BriefingOrders)hud.FindChild("BriefingOrders", true, false);
        tabs.Tabs[1].Press();
        Assert.StartsWith("• " + guide.CurrentOrders.Single(o => o.Recipient == "Kovacs").Text, tabs.Instructions.Text);
        hud.GetNode<Button>("%BeginButton").Press();

        var toaster = hud.GetNode<DialogueToaster>("%TransmissionViewport/DialogueToaster");
        EventBus.Lyra("Cameras are looping. Move.");
        Assert.Contains(toaster.FindChildren("*", "Label", true, false).Cast<Label>(), l => l.Text == "Cameras are looping. Move.");
        // After 3.5 seconds Vance's ability tip has been marked as seen and shown in the toaster
        // after Lyra's line.
        game.Seconds(3.5);
        Assert.Contains("ability_vance", GameManager.Instance.State.SeenTips);
        Assert.Contains(toaster.FindChildren("*", "Label", true, false).Cast<Label>(), l => l.Text == LyraTutorial.AbilityIntro(squad.Agents[0]));
        Assert.Empty(game.Errors);
    }
}
