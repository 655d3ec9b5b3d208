/*
 * Runs a scoped-aim overlay for the squad's primary agent, driven by the input router's
 * scope-toggle and scope-fire events. Toggle and Exit switch scope mode on the agent, the router
 * and the camera rig together. While the overlay is active, each frame adds a sinusoidal sway to
 * the pointer to place the reticle. It also pans the camera when the reticle nears the scope edge,
 * and resolves the head or body under the reticle so that _Draw can tint it. Fire resolves again
 * at the click plus the current sway, picks an aim point and shows a short hit label.
 */
using System;
using CortexZero.Camera;
using CortexZero.Combat;
using CortexZero.Core;
using CortexZero.Input;
using CortexZero.Squad;
using CortexZero.World;
using Godot;

namespace CortexZero.UI;

/// <summary>Tactical scope overlay with reticle sway and head/body target resolution.</summary>
public partial class ScopeController : Control
{
    public bool       Active   { get; private set; }
    public EnforcerAgent? Shooter { get; private set; }
    public Vector2    Sway     { get; private set; }
    public Vector2    Reticle  { get; private set; }
    /// <summary>
    /// _t accumulates real time for the sway. _hitFlash counts down in seconds and also serves as
    /// the label's alpha. _onHead and _onBody hold the last frame's resolve result for drawing.
    /// </summary>
    private UnifiedInputRouter? _router; private TacticalCameraRig? _rig; private float _t, _hitFlash; private string _hitText = ""; private bool _onHead, _onBody;

    /// <summary>
    /// Router and rig are found by scene group and may be null, so every later use checks them.
    /// </summary>
    public override void _Ready() { Name = "ScopeController"; SetAnchorsPreset(LayoutPreset.FullRect); MouseFilter = MouseFilterEnum.Ignore; Visible = false;
        _router = GetTree().GetFirstNodeInGroup("input_router") as UnifiedInputRouter; _rig = GetTree().GetFirstNodeInGroup("camera_rig") as TacticalCameraRig;
        if (_router != null) { _router.ScopeToggleRequested += Toggle; _router.ScopeFireRequested += Fire; } }
    /// <summary>
    /// Entering needs a primary agent that can scope, otherwise a rejection event fires. Orders are
    /// stopped because _Process exits as soon as the shooter moves.
    /// </summary>
    public void Toggle() { if (Active) Exit();
        else { var s = MissionController.Current?.Squad?.PrimaryAgent; if (s == null || !s.CanScope) { EventBus.CommandRejected(); return; } Shooter = s; s.IsScoped = true; s.StopOrders(); Active = true; Visible = true; if (_router != null) _router.ScopeActive = true; _rig?.SetScope(true); AudioManager.Instance?.Play("ui_equip", -4f, 0.03f, 0.05f); } }
    /// <summary>
    /// Shooter keeps its reference after exit, so both uses check that the node is still valid.
    /// </summary>
    public void Exit() { Active = false; if (Shooter != null && GodotObject.IsInstanceValid(Shooter)) Shooter.IsScoped = false; Visible = false; if (_router != null) _router.ScopeActive = false; _rig?.SetScope(false); if (Shooter != null && GodotObject.IsInstanceValid(Shooter)) _rig?.FocusOn(Shooter.GlobalPosition); }

    public override void _Process(double delta)
    {
        if (!Active) return;
        // Scope drops if the shooter is freed, loses the ability to scope, or starts moving.
        if (Shooter == null || !GodotObject.IsInstanceValid(Shooter) || !Shooter.CanScope || Shooter.IsMoving) { Exit(); return; }
        // Unscaled delta keeps the sway and the label fade at real-time speed when game time is
        // slowed.
        float d = TimeScaleController.UnscaledDelta; _t += d; _hitFlash = Mathf.Max(0, _hitFlash - d);
        // At a viewport height of 1080 the amplitude is 24 px, and the 0.5 floor keeps it at 12 px
        // or more. The Aim stim cuts it to 35%, giving 8.4 px at 1080.
        float amp = Mathf.Max(GetViewportRect().Size.Y / 1080f, 0.5f) * 24f * (Shooter.Ipa.ActiveStim == StimKind.Aim ? .35f : 1f);
        Sway = new Vector2(Mathf.Sin(_t * 1.15f) * amp + Mathf.Sin(_t * 2.6f) * amp * .25f, Mathf.Sin(_t * .85f + 1f) * amp * .8f);
        // Without a router the reticle sways around the screen centre.
        Reticle = (_router?.PointerPosition ?? GetViewportRect().Size / 2f) + Sway;
        Vector2 size = GetViewportRect().Size; Vector2 center = size / 2f; float radius = size.Y * .44f;
        Vector2 away = Reticle - center;
        // Beyond 55% of the scope radius the camera pans opposite the offset at three times the
        // excess per second. At 1080 the radius is 475.2 and the threshold 261.36, so a reticle
        // 300 px out pans about 116 px per second.
        if (away.Length() > radius * .55f && _rig != null) _rig.PanByScreenDelta(-away.Normalized() * (away.Length() - radius * .55f) * 3f * d);
        var (target, head) = Resolve(Reticle); _onHead = target != null && head; _onBody = target != null && !head; QueueRedraw();
    }

    /// <summary>
    /// A live destructible wall picked under the reticle wins outright as a body hit. Otherwise
    /// live Concordance guards and spinners are scored by screen distance over projected radius: a
    /// score of 1 or less means inside, and the lowest score wins.
    /// </summary>
    public (ITargetable? target, bool head) Resolve(Vector2 reticle)
    {
        var camera = GetViewport().GetCamera3D(); if (camera == null) return (null, false);
        if (_router?.PickEntity(reticle) is DestructibleWall wall && wall.IsAlive) return (wall, false);
        ITargetable? best = null; bool bestHead = false; float bestScore = float.MaxValue;
        foreach (string grp in new[] { "guards", "spinners" }) foreach (Node n in GetTree().GetNodesInGroup(grp))
        {
            if (n is not ITargetable t || !t.IsAlive || t.Faction != Core.Faction.Concordance) continue;
            float s = t.Body.Scale.Y; Vector3 headPos = t.Body.GlobalPosition + Vector3.Up * 1.72f * s, bodyPos = t.Body.GlobalPosition + Vector3.Up * 1.1f * s;
            if (camera.IsPositionBehind(headPos)) continue;
            Vector3 right = camera.GlobalBasis.X; Vector2 headScreen = camera.UnprojectPosition(headPos), bodyScreen = camera.UnprojectPosition(bodyPos);
            // Radii come from projecting a point 0.2 or 0.4 units to the camera's right, so they
            // shrink with distance. For example, 6 px from a 10 px head scores 0.6.
            float headRadius = camera.UnprojectPosition(headPos + right * .2f * s).DistanceTo(headScreen), bodyRadius = camera.UnprojectPosition(bodyPos + right * .4f * s).DistanceTo(bodyScreen);
            float headScore = reticle.DistanceTo(headScreen) / Mathf.Max(headRadius, 1), bodyScore = reticle.DistanceTo(bodyScreen) / Mathf.Max(bodyRadius, 1);
            // A target's body is tried only when its head does not take the lead.
            if (headScore <= 1 && headScore < bestScore) { best = t; bestHead = true; bestScore = headScore; }
            else if (bodyScore <= 1 && bodyScore < bestScore) { best = t; bestHead = false; bestScore = bodyScore; }
        }
        return (best, bestHead);
    }

    private void Fire(Vector2 screenPos)
    {
        if (!Active || Shooter == null) return;
        Vector2 reticle = screenPos + Sway;
        var (target, head) = Resolve(reticle);
        if (target is DestructibleWall wallTarget && !wallTarget.CanDamageWith(Shooter.EquippedWeapon))
        {
            _hitText = wallTarget.RequiresHeavyOrdnance ? "GAUSS REQUIRED" : "FIREARM REQUIRED";
            _hitFlash = 1.2f; EventBus.CommandRejected(); return;
        }
        var camera = GetViewport().GetCamera3D();
        // Targets reuse Resolve's 1.72 and 1.1 height offsets. With no target, the aim comes from
        // a ground raycast along the camera ray, or else the ray's point 600 units out.
        Vector3 aim = target switch
        {
            DestructibleWall wall => wall.AimPoint,
            not null => target.Body.GlobalPosition + Vector3.Up * (head ? 1.72f : 1.1f) * target.Body.Scale.Y,
            _ => (_router?.RaycastVisibleGround(camera.ProjectRayOrigin(reticle), camera.ProjectRayOrigin(reticle) + camera.ProjectRayNormal(reticle) * 600f) ?? camera.ProjectRayOrigin(reticle) + camera.ProjectRayNormal(reticle) * 600f)
        };
        // Alive state is read before firing so that a kill by this shot can be detected.
        bool wasAlive = target != null && target.IsAlive;
        if (!Shooter.FireScopedShot(target, head, aim)) { EventBus.CommandRejected(); return; }
        // A head hit that leaves the target alive reads as armoured, and walls always report a
        // body shot.
        _hitText = target == null ? "MISS" : head && wasAlive && !target.IsAlive ? "HEADSHOT" : head ? "HEADSHOT · ARMOURED" : "BODY SHOT"; _hitFlash = 1.2f;
    }

    public override void _Draw()
    {
        if (!Active) return;
        var rect = GetViewportRect(); Vector2 center = rect.Size / 2f; float radius = rect.Size.Y * .44f; float diagonal = rect.Size.Length();
        // 72 quads from the scope radius out to the viewport diagonal black out everything outside
        // the circle.
        Color blackout = new(0f, .02f, .03f, .93f); for (int i = 0; i < 72; i++)
        {
            float a0 = Mathf.Tau * i / 72f, a1 = Mathf.Tau * (i + 1) / 72f; var p0 = new Vector2(Mathf.Cos(a0), Mathf.Sin(a0)); var p1 = new Vector2(Mathf.Cos(a1), Mathf.Sin(a1));
            DrawColoredPolygon(new[] { center + p0 * radius, center + p0 * diagonal, center + p1 * diagonal, center + p1 * radius }, blackout);
        }
        DrawArc(center, radius, 0, Mathf.Tau, 128, new Color(0f, .94f, 1f, .55f), 2f, true);
        Color col = _onHead ? new("#FF1E42") : _onBody ? new("#FF9E00") : new("#00F0FF"); Vector2 r = Reticle;
        DrawLine(r + new Vector2(-29, 0), r + new Vector2(-7, 0), col, 2); DrawLine(r + new Vector2(7, 0), r + new Vector2(29, 0), col, 2);
        DrawLine(r + new Vector2(0, -29), r + new Vector2(0, -7), col, 2); DrawLine(r + new Vector2(0, 7), r + new Vector2(0, 29), col, 2);
        DrawArc(r, 15, 0, Mathf.Tau, 32, new Color(col, .7f), 1.5f); DrawCircle(r, 1.8f, col);
        var f = GetThemeDefaultFont();
        // CYCLING replaces the head or body tag while the weapons are not ready.
        DrawString(f, new Vector2(rect.Size.X / 2f - 160, rect.Size.Y / 2f - radius + 34), $"{Shooter?.Callsign.ToUpperInvariant()} · SCOPE [V] · {(Shooter != null && !Shooter.Weapons.IsReady ? "CYCLING…" : _onHead ? "HEAD" : _onBody ? "BODY" : "")}", HorizontalAlignment.Center, 320, 18, new Color("#B8C7D6"));
        // The alpha is clamped to 1, so the 1.2 s label stays opaque for 0.2 s and then fades.
        if (_hitFlash > 0) DrawString(f, r + new Vector2(-120, -44), _hitText, HorizontalAlignment.Center, 240, 24, (_hitText.StartsWith("HEADSHOT") ? new Color("#FF1E42") : new Color("#E8F1F5")) with { A = Mathf.Clamp(_hitFlash, 0, 1) });
    }
}
