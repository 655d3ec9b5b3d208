/*
 * Draws a screen-space tactical overlay each frame, projecting points above 3D characters through
 * the active camera into this control's local coordinates. `_Process` counts down a 0.15 s timer
 * that rebuilds the person-task hints and the objective step of the child objective layer, and it
 * requests a redraw every frame. `_Draw` walks the guards, spinners, enforcers, civilians and
 * bosses scene groups and paints a marker for each kind. It then draws the person-task plates, the
 * hover prompt and the hold-release ring, in that order, so later layers paint over earlier ones.
 * The input router and squad manager are found lazily by group, and task plates are stacked so
 * they do not overlap.
 */
using Godot;
using CortexZero.AI;
using CortexZero.Combat;
using CortexZero.Core;
using CortexZero.Input;
using CortexZero.Squad;
using CortexZero.World;
using System.Collections.Generic;
using System.Linq;

namespace CortexZero.UI
{
    /// <summary>
    /// Translucent tactical readout: a diegetic tablet overlay that paints
    /// faction markers, suspicion arcs, health/stun bars, squad markers,
    /// person-task plates and target prompts over the 3D world — "hacker situational awareness".
    /// </summary>
    public partial class TacticalPingOverlay : Control
    {
        /// <summary>
        /// Set from the theme in `_Ready`; `_Draw` and the draw helpers return early while it is
        /// null.
        /// </summary>
        private Font _font = null!;
        /// <summary>
        /// Looked up from the "input_router" group inside `DrawTargetPrompt`; `??=` retries the
        /// lookup on every draw while no router has been found.
        /// </summary>
        private UnifiedInputRouter? _router;
        private SquadManager? _squad;
        /// <summary>
        /// Mission for which `_taskPeople` and `_personOrders` were built; when
        /// `MissionController.Current` is a different instance, both caches are rebuilt.
        /// </summary>
        private MissionController? _taskMission;
        private Node3D[] _taskPeople = System.Array.Empty<Node3D>();
        /// <summary>
        /// Each parsed order is paired with the node its path resolves to; orders whose path
        /// resolves to no `Node3D` are dropped at build time.
        /// </summary>
        private (Node3D Person, PersonTaskOrder Order)[] _personOrders = System.Array.Empty<(Node3D, PersonTaskOrder)>();
        /// <summary>
        /// Seconds until the next refresh; it starts at zero, so the first `_Process` refreshes at
        /// once.
        /// </summary>
        private float _taskRefresh;
        /// <summary>
        /// Hints from the last refresh, read by `DrawPersonTasks` and by the boss loop to suppress
        /// a duplicate plate.
        /// </summary>
        public IReadOnlyList<PersonTaskHint> PersonTasks { get; private set; } = System.Array.Empty<PersonTaskHint>();
        /// <summary>The objective layer (a TacticalObjectivePingOverlay), a child of this one.</summary>
        public Control Inner { get; private set; }
        private static readonly Color Cyan = new("#00F0FF"), Amber = new("#FF9E00"), Crimson = new("#FF1E42"), White = new("#E8F1F5");

        public override void _Ready()
        {
            // Ignore keeps the overlay from swallowing pointer input, and the full-rect anchors
            // make `Size` match the viewport area used for clamping.
            MouseFilter = MouseFilterEnum.Ignore;
            SetAnchorsPreset(LayoutPreset.FullRect);
            _font = GetThemeDefaultFont();
            // Children draw after their parent's `_Draw`, so the objective layer paints on top of
            // these markers.
            AddChild(Inner = new TacticalObjectivePingOverlay { Name = "ObjectivePings" });
        }

        public override void _Process(double delta)
        {
            // At 60 fps a delta of about 0.0167 s reaches zero after roughly nine frames, so hints
            // refresh several times a second rather than every frame.
            if ((_taskRefresh -= (float)delta) <= 0f)
            {
                _taskRefresh = 0.15f;
                RefreshPersonTasks();
                RefreshObjectiveStep();
            }
            // The redraw runs every frame because the markers follow moving bodies even between
            // hint refreshes.
            QueueRedraw();
        }

        // The objective layer follows the amber target the radar marks for the current orders.
        private void RefreshObjectiveStep()
        {
            // Searches the whole current scene recursively on each refresh; the first active
            // non-squad contact drives the step, and no contact clears it to null.
            var lead = (GetTree().CurrentScene?.FindChild("TacticalRadar", true, false) as TacticalRadar)?
                .Contacts.FirstOrDefault(c => c.Active && c.Kind != RadarKind.Squad);
            ((TacticalObjectivePingOverlay)Inner).ActiveStep = lead == null ? null : new(lead.Objective, lead.Source);
        }

        public void RefreshPersonTasks()
        {
            var mission = MissionController.Current;
            // With no mission, navigation not ready, or the mission finished, the hints are
            // emptied and no cache work is done.
            if (mission == null || !MissionController.IsNavigationReady || mission.IsFinished)
            {
                PersonTasks = System.Array.Empty<PersonTaskHint>();
                return;
            }
            // The tree scan and order parsing run only on a mission change; the guard, civilian
            // and enforcer groups are still re-queried on every refresh.
            if (!ReferenceEquals(_taskMission, mission))
            {
                _taskMission = mission;
                _taskPeople = mission.Descendants<Node3D>()
                    .Where(n => n is Resident or CaptiveVip or VesperBossAi or PaperGhostsCourier or PaperGhostsContact)
                    .ToArray();
                // Each string is parsed into an order whose path is resolved relative to the
                // mission node.
                _personOrders = (mission.Mission?.PersonTasks ?? System.Array.Empty<string>())
                    .Select(PersonTaskOrder.Parse)
                    .Select(o => (n: mission.GetNodeOrNull<Node3D>(o.Path), o))
                    .Where(p => p.n != null)
                    .Select(p => (p.n!, p.o))
                    .ToArray();
            }
            PersonTasks = PersonTaskHints.Collect(mission,
                _taskPeople.Concat(GetTree().GetNodesInGroup("guards").OfType<Node3D>())
                    .Concat(GetTree().GetNodesInGroup("civilians").OfType<Node3D>())
                    .Concat(GetTree().GetNodesInGroup("enforcers").OfType<Node3D>()),
                _personOrders);
        }

        /// <summary>
        /// Returns false for points behind the camera. It also returns false for points outside the
        /// control grown by 40 px on each side, so markers slightly off-screen still draw partly.
        /// The viewport position is converted into local space with the inverse canvas transform.
        /// </summary>
        private bool Project(Camera3D cam, Vector3 world, out Vector2 screen)
        {
            screen = Vector2.Zero;
            if (cam.IsPositionBehind(world)) return false;
            screen = GetGlobalTransformWithCanvas().AffineInverse() * cam.UnprojectPosition(world);
            return new Rect2(Vector2.Zero, Size).Grow(40).HasPoint(screen);
        }

        public override void _Draw()
        {
            var cam = GetViewport().GetCamera3D();
            // Without a camera there is nothing to project, so the frame draws no markers.
            if (cam == null || _font == null) return;

            // --- Guards: faction diamond, suspicion arc, stun cue, health bar ---
            foreach (var node in GetTree().GetNodesInGroup("guards"))
            {
                if (node is not GuardBrain g || !g.IsAlive) continue;
                if (!Project(cam, g.GlobalPosition + Vector3.Up * 2.3f, out var sp)) continue;
                // Private-security guards get only a cyan diamond; their state, suspicion and
                // health are not shown.
                if (g.Faction == Faction.PrivateSecurity)
                {
                    DrawDiamond(sp, 6f, Cyan);
                }
                else
                {
                    switch (g.State)
                    {
                        case GuardState.Alerted or GuardState.Cuffed:
                            DrawString(_font, sp + new Vector2(-5, 8), "!", HorizontalAlignment.Center, -1, 26, Crimson);
                            break;
                        case GuardState.Stunned:
                            // The stun ring is scaled against 7 s, so 3.5 s remaining draws half a
                            // circle; longer values clamp to a full ring.
                            DrawArc(sp, 9f, 0f, Mathf.Tau * Mathf.Clamp(g.StunRemaining / 7f, 0f, 1f), 24, White, 2f);
                            DrawString(_font, sp + new Vector2(-6, 5), "≈", HorizontalAlignment.Center, -1, 16, White);
                            break;
                        default:
                            float sus = g.Sensor.Suspicion;
                            if (sus > 0.02f)
                            {
                                // The arc starts at the top (−π/2) and sweeps Tau·suspicion, so
                                // 0.5 draws half a ring in amber; above 0.7 it turns crimson, and
                                // at 0.02 or below nothing is drawn.
                                DrawArc(sp, 10f, -Mathf.Pi / 2, -Mathf.Pi / 2 + Mathf.Tau * sus, 28, sus > 0.7f ? Crimson : Amber, 3f);
                                DrawString(_font, sp + new Vector2(-4, 6), "?", HorizontalAlignment.Center, -1, 16, Amber);
                            }
                            break;
                    }
                    // The 0.999 threshold hides the bar for guards at full health despite float
                    // rounding.
                    if (g.Health.HealthFraction < 0.999f) DrawBar(sp + new Vector2(-14, 14), 28, g.Health.HealthFraction, Crimson);
                    if (g.Health.IsArmorStripped)
                        DrawString(_font, sp + new Vector2(16, 4), "ARMOR↓", HorizontalAlignment.Left, -1, 11, White);
                }
            }

            // --- Spinner patrol cars: a cone of interest closing on the player ---
            foreach (var node in GetTree().GetNodesInGroup("spinners"))
            {
                if (node is not SpinnerPatrolAi spinner || !spinner.IsAlive) continue;
                if (spinner.Suspicion < 0.02f) continue;
                // Spinners are marked at their beam's ground point, not at the car, and only once
                // suspicion reaches 0.02.
                if (!Project(cam, spinner.BeamGroundPoint + Vector3.Up * 0.2f, out var sp)) continue;
                DrawArc(sp, 18f, -Mathf.Pi / 2, -Mathf.Pi / 2 + Mathf.Tau * spinner.Suspicion, 32, Crimson, 3f);
            }

            // --- Enforcers: marker color = squad member color ---
            int number = 0;
            foreach (var node in GetTree().GetNodesInGroup("enforcers"))
            {
                if (node is not EnforcerAgent m) continue;
                // The count advances before the alive check, so each survivor keeps its group
                // position number when an earlier enforcer dies.
                number++;
                if (!m.IsAlive) continue;
                if (!Project(cam, m.GlobalPosition + Vector3.Up * 2.4f, out var sp)) continue;
                var color = m.AccentColor;
                // Squad markers are tactical triangles; the selected unit's is filled.
                var p = new[] { sp + new Vector2(-7, -6), sp + new Vector2(7, -6), sp + new Vector2(0, 3) };
                // The selected enforcer's triangle is filled; others get an outline closed by
                // repeating the first point.
                if (m.IsSelected) DrawColoredPolygon(p, color);
                else DrawPolyline(new[] { p[0], p[1], p[2], p[0] }, color, 1.5f);
                DrawString(_font, sp + new Vector2(10, 0), number.ToString(), HorizontalAlignment.Left, -1, 13, color);
                if (m.Health.HealthFraction < 0.999f) DrawBar(sp + new Vector2(-14, 7), 28, m.Health.HealthFraction, color);
                // A cyan bar above the marker shows progress on the enforcer's current interaction
                // target.
                if (m.InteractTarget != null && m.InteractTarget.Progress > 0f)
                    DrawBar(sp + new Vector2(-20, -16), 40, m.InteractTarget.Progress, Cyan);
            }

            // --- Override target: cyan diamond ---
            foreach (var node in GetTree().GetNodesInGroup("civilians"))
            {
                if (node is not CivilianCrowdAgent c || !c.IsOverridden || !c.IsAlive) continue;
                if (!Project(cam, c.GlobalPosition + Vector3.Up * 2.1f, out var sp)) continue;
                DrawDiamond(sp, 4f, Cyan);
            }

            // --- Boss: exposed nameplate + brackets ---
            foreach (var node in GetTree().GetNodesInGroup("bosses"))
            {
                if (node is not Node3D body) continue;
                if (body is not IBossTarget bt || !bt.IsExposed) continue;
                if (!Project(cam, body.GlobalPosition + Vector3.Up * 2.6f, out var sp)) continue;
                // A boss that already has a person-task hint is left to the task plate, so no
                // second nameplate is drawn.
                if (PersonTasks.Any(h => h.Person == body)) continue;
                // A staggered boss's plate flashes.
                bool stagger = bt.BossStatus.StartsWith("STAGGERED");
                // Integer ticks divided by 200, modulo 2, swap the tint between white and the boss
                // color every 200 ms while staggered.
                var tint = stagger && Time.GetTicksMsec() / 200 % 2 == 0 ? White : bt.BossColor;
                string tag = stagger ? bt.BossName + " · TETHER HER!" : bt.BossName;
                float pw = _font.GetStringSize(tag, HorizontalAlignment.Left, -1, 21).X;
                // The plate is centered on the label width plus 10 px padding per side and sits 32
                // px tall just above the projected point.
                Rect2 plate = new(sp + new Vector2(-pw / 2 - 10, -32), new Vector2(pw + 20, 32));
                DrawRect(plate, new Color(0.02f, 0.03f, 0.06f, 0.85f));
                DrawRect(plate, tint, false, 2f);
                DrawString(_font, sp + new Vector2(-pw / 2, -9), tag, HorizontalAlignment.Left, -1, 21, tint);
                // Corner brackets around the body.
                if (Project(cam, body.GlobalPosition + Vector3.Up * 1f, out var mid))
                    foreach (var (dx, dy) in new[] { (-1, -1), (1, -1), (1, 1), (-1, 1) })
                    {
                        // The corners span 48 × 72 px around the body's midpoint, each with 9 px
                        // arms pointing inward.
                        var corner = mid + new Vector2(dx * 24, dy * 36);
                        DrawLine(corner, corner - new Vector2(dx * 9, 0), tint, 3f);
                        DrawLine(corner, corner - new Vector2(0, dy * 9), tint, 3f);
                    }
            }

            DrawPersonTasks(cam);
            DrawTargetPrompt(cam);

            // Hold-override gesture progress on whoever is held.
            if (_router?.ReleaseHoldTarget is { } held && Project(cam, held.GlobalPosition + Vector3.Up * 2.8f, out var hp))
            {
                DrawCircle(hp, 19f, new Color(0.02f, 0.06f, 0.08f, 0.9f));
                // The progress arc starts at the top like the suspicion arcs, so half-held shows a
                // half ring.
                DrawArc(hp, 16f, -Mathf.Pi / 2, -Mathf.Pi / 2 + Mathf.Tau * _router.ReleaseHoldProgress, 48, Cyan, 3f, true);
                float rw = _font.GetStringSize("Release override", HorizontalAlignment.Left, -1, 18).X;
                DrawString(_font, hp + new Vector2(-rw / 2, -26), "Release override", HorizontalAlignment.Left, -1, 18, Cyan);
            }
        }

        private void DrawPersonTasks(Camera3D cam)
        {
            if (_font == null || _taskMission == null || _taskMission.IsFinished) return;
            var placed = new List<Rect2>();
            // Sorting on the bool puts the hovered person's hint first, so it claims its plate
            // position before the others.
            foreach (var hint in PersonTasks.OrderByDescending(h => h.Person == _router?.HoveredEntity))
            {
                // Revive hints are green with a cross marker; every other kind is amber with a
                // diamond.
                var color = hint.Kind == PersonTaskKind.Revive ? new Color("#3DDC97") : Amber;
                var person = hint.Person;
                // Freed, queued, hidden, cloaked-boss and evacuated-guard targets are skipped,
                // since `PersonTasks` may be up to 0.15 s stale.
                if (!GodotObject.IsInstanceValid(person) || person.IsQueuedForDeletion() || !person.IsVisibleInTree() ||
                    person is VesperBossAi { IsCloaked: true } ||
                    person is GuardBrain { Medevac: { IsEvacuated: true } })
                    continue;

                var ground = person.GlobalPosition;
                var ring = new List<Vector2>();
                // Forty-one samples (i = 0..40) close the circle, because the last point equals
                // the first, on a 0.85 m radius just above the feet.
                for (int i = 0; i <= 40; i++)
                {
                    float a = Mathf.Tau * i / 40;
                    if (Project(cam, ground + new Vector3(Mathf.Cos(a) * 0.85f, 0.08f, Mathf.Sin(a) * 0.85f), out var p))
                        ring.Add(p);
                }
                // The ring is drawn only when all 41 points project, so a partly visible ring does
                // not draw a broken shape.
                if (ring.Count == 41) DrawPolyline(ring.ToArray(), color, 2.5f, true);

                if (!Project(cam, ground + Vector3.Up * 2.5f, out var screen)) continue;
                if (hint.Kind == PersonTaskKind.Revive)
                {
                    DrawLine(screen + Vector2.Left * 7, screen + Vector2.Right * 7, color, 4, true);
                    DrawLine(screen + Vector2.Up * 7, screen + Vector2.Down * 7, color, 4, true);
                }
                else DrawDiamond(screen, 5f, color);

                // The width is the widest of the three text lines plus 20 px padding, then capped
                // at the control width minus 16.
                float width = new[]
                {
                    _font.GetStringSize(hint.Name.ToUpperInvariant(), HorizontalAlignment.Left, -1, 12).X,
                    _font.GetStringSize(hint.Caption, HorizontalAlignment.Left, -1, 17).X,
                    _font.GetStringSize(hint.Instruction, HorizontalAlignment.Left, -1, 12).X,
                }.Max() + 20;
                width = Mathf.Min(width, Size.X - 16);
                // The plate centers on the marker, 78 px above it, and is clamped to 8 px margins;
                // `Max(8, …)` keeps the Y range valid when the control is short.
                Rect2 plate = new(new Vector2(Mathf.Clamp(screen.X - width / 2, 8, Size.X - width - 8),
                    Mathf.Clamp(screen.Y - 78, 8, Mathf.Max(8, Size.Y - 74))), new Vector2(width, 66));
                // Up to three shifts of 72 px (66 px plate plus a gap) move the plate upward while
                // it touches any placed plate grown by 3 px. A plate still overlapping, or pushed
                // above the top margin, skips that hint.
                for (int attempt = 0; attempt < 3 && placed.Any(p => p.Grow(3).Intersects(plate)); attempt++)
                    plate.Position -= new Vector2(0, 72);
                if (plate.Position.Y < 8 || placed.Any(p => p.Grow(3).Intersects(plate))) continue;
                placed.Add(plate);
                // The leader runs from the plate's bottom edge, its X clamped into the plate, to
                // the marker.
                DrawLine(new Vector2(Mathf.Clamp(screen.X, plate.Position.X, plate.End.X), plate.End.Y),
                    screen, color, 1, true);
                DrawRect(plate, new Color(0.02f, 0.04f, 0.07f, 0.94f));
                DrawRect(plate, color, false, 1.5f);
                DrawString(_font, plate.Position + new Vector2(10, 16), hint.Name.ToUpperInvariant(), HorizontalAlignment.Left, -1, 12, White);
                DrawString(_font, plate.Position + new Vector2(10, 37), hint.Caption, HorizontalAlignment.Left, -1, 17, Cyan);
                DrawString(_font, plate.Position + new Vector2(10, 55), hint.Instruction, HorizontalAlignment.Left, -1, 12, White);
            }
        }

        private void DrawTargetPrompt(Camera3D cam)
        {
            // Cached after the first hit; the lookups repeat each draw only while they have found
            // nothing.
            _router ??= GetTree().GetFirstNodeInGroup("input_router") as UnifiedInputRouter;
            _squad ??= GetTree().GetFirstNodeInGroup("squad_manager") as SquadManager;
            if (_router?.HoveredEntity is not { } body || !GodotObject.IsInstanceValid(body) || _squad == null || _font == null) return;
            // Entities the router can release get a fixed release prompt; anything else asks the
            // squad, and a null answer draws nothing.
            var action = _router.CanReleaseEntity(body)
                ? new TargetAction("RELEASE OVERRIDE", Cyan,
                    "hold 0.8s to release · click to regroup",
                    TargetCursor.Persuade)
                : _squad.DescribeTargetAction(body);
            if (action == null) return;
            var (title, color, instruction, _) = action.Value;

            if (Project(cam, body.GlobalPosition + Vector3.Up * 1f, out var mid))
                foreach (var (dx, dy) in new[] { (-1, -1), (1, -1), (1, 1), (-1, 1) })
                {
                    // These brackets span 52 × 78 px around the body's midpoint.
                    var corner = mid + new Vector2(dx * 26, dy * 26 * 1.5f);
                    DrawLine(corner, corner - new Vector2(dx * 9, 0), color, 3f);
                    DrawLine(corner, corner - new Vector2(0, dy * 9), color, 3f);
                }
            // A null instruction leaves only the brackets, without the pointer plate.
            if (instruction == null) return;

            var mouse = GetGlobalTransformWithCanvas().AffineInverse() * _router.PointerPosition;
            var at = mouse + new Vector2(22, 18);
            float width = _font.GetStringSize(title, HorizontalAlignment.Left, -1, 22).X;
            width = Mathf.Max(width, _font.GetStringSize(instruction, HorizontalAlignment.Left, -1, 16).X);
            Rect2 plate = new(at, new Vector2(width + 26, 60));
            // When the plate would cross the right margin it flips to the left of the pointer.
            // Since `at.X` is pointer + 22, the new left edge is pointer − width − 22, so the
            // plate ends 22 px left of the pointer.
            if (plate.End.X > Size.X - 8) plate.Position = new Vector2(at.X - plate.Size.X - 44, plate.Position.Y);
            DrawRect(plate, new Color(0.02f, 0.06f, 0.08f, 0.90f));
            DrawRect(plate, color, false, 1.5f);
            // A 4 px strip in the action color marks the plate's left edge.
            DrawRect(new Rect2(plate.Position, new Vector2(4, plate.Size.Y)), color);
            DrawString(_font, plate.Position + new Vector2(14, 27), title, HorizontalAlignment.Left, -1, 22, color);
            DrawString(_font, plate.Position + new Vector2(14, 51), instruction, HorizontalAlignment.Left, -1, 16, White);
        }

        /// <summary>
        /// Draws a 3 px bar whose dark track spans the full width; the fill is clamped, so a
        /// fraction of 1.4 fills it and −0.2 shows only the track.
        /// </summary>
        private void DrawBar(Vector2 at, float width, float fraction, Color color)
        {
            DrawRect(new Rect2(at, new Vector2(width, 3)), new Color(0, 0, 0, 0.6f));
            DrawRect(new Rect2(at, new Vector2(width * Mathf.Clamp(fraction, 0f, 1f), 3)), color);
        }

        /// <summary>
        /// Fills a diamond whose four points lie r pixels above, right, below and left of `p`.
        /// </summary>
        private void DrawDiamond(Vector2 p, float r, Color c)
            => DrawColoredPolygon(new[] { p + new Vector2(0, -r), p + new Vector2(r, 0), p + new Vector2(0, r), p + new Vector2(-r, 0) }, c);
    }
}
