using CortexZero.Combat;
using CortexZero.Core;
using CortexZero.UI;
using Godot;
using Godot.StandIn;
using Xunit;

namespace CortexZero.Tests;

public class BootTests
{
    [Fact]
    public void Job01_StartGame()
    {
        using var game = GameHost.Boot();
        var gm = GameManager.Instance;
        Assert.Equal(12, gm.Weapons.Count);
        Assert.Equal(12, gm.CyberwareCatalog.Count);
        Assert.Equal(Enumerable.Range(1, 24), gm.Missions.Select(m => m.Number));
        Assert.Equal(2000, gm.State.Credits);
        gm.NewCampaign();
        gm.State.Credits = 4321;
        SaveSystem.Instance.Save(gm.State);

        // Restart reloads from the save written just above, so the 4321 credits set after
        // NewCampaign must come back.
        game.Restart();
        Assert.Equal(4321, GameManager.Instance.State.Credits);
        Screens.RegisterMainMenu();
        Assert.True(Host.AddMainScene());
        game.Step(120);

        Assert.IsType<MainMenuController>(game.Tree.CurrentScene);
        Assert.Equal("CONTINUE CAMPAIGN", game.Tree.Find<Button>("ContinueButton").Text);
        Assert.Equal("v1.0.0 · CORTEX ZERO", game.Tree.Find<Label>("VersionLabel").Text);
        Assert.Empty(game.Errors);
    }

    [Fact]
    public void DowningTargetBleedsOutInGameTime()
    {
        using var game = GameHost.Empty();
        var body = game.Add(new Node3D { Name = "Guard" });
        var health = game.Add(new HealthAndArmor { MaxHealth = 100, Armor = 0.5f, CanBeDowned = true, BleedOutSeconds = 2 }, body);
        var hits = new List<float>();
        bool? lethal = null;
        health.Damaged += (amount, source) => hits.Add(amount);
        health.Neutralized += l => lethal = l;

        health.ApplyDamage(300, source: body);
        game.Seconds(1);

        // Armor 0.5 halves the 300 damage to 150, which is above MaxHealth 100, yet the target is
        // only downed and Neutralized has not fired.
        Assert.Equal(new[] { 150f }, hits);
        Assert.True(health.IsDowned);
        Assert.Null(lethal);

        // Another 1.1 seconds makes 2.1 in all, past BleedOutSeconds 2, so the target dies and
        // Neutralized reports lethal as true.
        game.Seconds(1.1);

        Assert.True(health.IsDead);
        Assert.True(lethal);
        Assert.Empty(game.Errors);
    }
}
