/*
 * A box-shaped Godot node that acts as destructible, optionally targetable cover or hull panel.
 * Outside the editor, _Ready builds a HealthAndArmor child whose damage refreshes an optional
 * floating status label and whose neutralization calls Destroy; a terminal signal can also call
 * Destroy directly. Destroy runs at most once: it breaks sibling cover points, plays effects and
 * noise, raises Destroyed, reports objective progress, then drops collision, hides, requests a
 * navigation rebake and frees the node.
 */
using System.Text.RegularExpressions;
using CortexZero.Core;
using CortexZero.Data;
using CortexZero.Vfx;
using CortexZero.World;
using Godot;

namespace CortexZero.Combat;

/// <summary>Static scenario cover or an exposed hull panel that can itself be targeted.</summary>
[Tool]
public partial class DestructibleWall : BlockoutBox, ITerminalSignalReceiver, ITargetable
{
    private Label3D? _status;

    [Signal]
    public delegate void DestroyedEventHandler();

    [Export] public string DisplayName { get; set; } = "";
    [Export] public bool RequiresHeavyOrdnance { get; set; } = true;
    [Export] public float MaxHealth { get; set; } = 100f;
    [Export] public float Armor { get; set; }
    public bool IsDestroyed { get; private set; }
    [Export] public bool HideAttackTarget { get; set; }
    [Export] public bool DisablesParentCover { get; set; }
    public virtual bool IsTargetingEnabled => !HideAttackTarget;
    public Faction Faction => Faction.Concordance;
    /// <summary>
    /// False while targeting is hidden, once destroyed, or while Health is still null, as it is
    /// before _Ready and in the editor.
    /// </summary>
    public bool IsAlive => IsTargetingEnabled && !IsDestroyed && Health?.IsAlive == true;
    public Vector3 AimPoint => GlobalPosition;
    public Node3D Body => this;
    public HealthAndArmor? Health { get; private set; }
    /// <summary>
    /// Without a DisplayName, the node name is split where a lowercase letter meets a capital or
    /// digit, e.g. "HullPanel2" becomes "HULL PANEL 2".
    /// </summary>
    public string TargetName => string.IsNullOrEmpty(DisplayName)
        ? Regex.Replace(Name.ToString(), "([a-z])([A-Z0-9])", "$1 $2").ToUpperInvariant()
        : DisplayName;
    public string WeaponRequirement => RequiresHeavyOrdnance
        ? "equip a Gauss Cannon · breach charges also work"
        : "use a firearm · neural weapons cannot damage this target";
    /// <summary>
    /// A null weapon fails the property pattern and returns false; heavy-ordnance walls
    /// additionally need DestroysWalls.
    /// </summary>
    public bool CanDamageWith(WeaponResource weapon)
        => weapon is { IsPersuadertron: false, IsNonLethal: false } && (!RequiresHeavyOrdnance || weapon.DestroysWalls);

    [Export] public string ObjectiveId { get; set; } = "";
    [Export] public int ObjectiveParts { get; set; }
    [Export] public string LinkGroup { get; set; } = "";


    public override void _Ready()
    {
        base._Ready();
        // In the editor no health node or label is added to the edited scene.
        if (Engine.IsEditorHint()) return;
        if (!string.IsNullOrEmpty(LinkGroup)) AddToGroup(LinkGroup);
        Health = new HealthAndArmor
        {
            MaxHealth = MaxHealth,
            Armor = Armor,
            ImmuneToNonLethal = true
        };
        AddChild(Health);
        Health.Neutralized += _ => Destroy(AimPoint);
        Health.Damaged += (_, _) => UpdateStatus();
        if (!string.IsNullOrEmpty(ObjectiveId))
        {
            _status = new Label3D
            {
                Position = Vector3.Up * (Size.Y * 0.5f + 0.8f), FontSize = 30, PixelSize = 0.01f,
                Billboard = BaseMaterial3D.BillboardModeEnum.Enabled, NoDepthTest = true, Shaded = false,
                Modulate = new Color("#FF1E42"), Visible = false
            };
            AddChild(_status);
        }
        // Subclasses whose IsTargetingEnabled starts false can call EnableTargeting later.
        if (IsTargetingEnabled) EnableTargeting();
    }

    protected void EnableTargeting()
    {
        if (IsDestroyed) return;
        // Adds bit 4 (value 16) to the collision layers and keeps the other bits.
        CollisionLayer |= 1u << 4;
        UpdateStatus();
        if (_status != null) _status.Visible = true;
    }

    private void UpdateStatus()
    {
        // Non-heavy walls show health rounded up, e.g. 37.2 of 100 reads "HULL · 38/100".
        if (_status != null)
            _status.Text = RequiresHeavyOrdnance
                ? $"{TargetName} · GAUSS / BREACH"
                : $"HULL · {Mathf.CeilToInt(Health!.Health)}/{Health.MaxHealth:0}";
    }

    public void OnTerminalSignal(HackableTerminal terminal) => Destroy(GlobalPosition);

    public void Destroy(Vector3 impactPoint)
    {
        // Both neutralization and a terminal signal can reach here, so a repeat call does nothing.
        if (IsDestroyed) return;
        IsDestroyed = true;
        if (DisablesParentCover)
            foreach (var child in GetParent().GetChildren())
                if (child is CoverPoint cover) { cover.IsIntact = false; cover.Occupant = null; }
        var scene = GetTree().CurrentScene;
        VfxFactory.Explosion(scene, impactPoint, 1.6f);
        AudioManager.Instance?.PlayAt("wall_break", impactPoint, 2f, 0.06f, 0.04f);
        VfxFactory.SpawnDebris(scene, GlobalTransform, Size, AlbedoColor);
        EventBus.EmitNoise(impactPoint, 40f, Faction.Player, true);
        EmitSignal(SignalName.Destroyed);
        // Multi-part objectives receive this node's Name along with the part count.
        if (!string.IsNullOrEmpty(ObjectiveId))
            if (ObjectiveParts > 1) MissionController.Current?.CompleteObjectivePart(ObjectiveId, Name, ObjectiveParts);
            else MissionController.Current?.CompleteObjective(ObjectiveId);
        // Collision and visibility are cleared at once, because QueueFree only removes the node
        // later.
        CollisionLayer = 0;
        Visible = false;
        MissionController.RequestNavigationRebake();
        QueueFree();
    }
}
