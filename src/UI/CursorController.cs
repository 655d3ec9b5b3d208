/*
 * Every frame this node picks a cursor kind and tint, then installs it as the hardware mouse
 * cursor. It finds the input router and squad manager by group, and the kind depends on pause and
 * UI hover, box selection, the hovered entity's target action, or whether any selected agent is
 * alive. Each kind and colour pair is built once and cached, and Apply skips unchanged pairs. On
 * exit the default cursor is restored.
 */
using System.Collections.Generic;
using System.Linq;
using CortexZero.Input;
using CortexZero.Squad;
using Godot;

namespace CortexZero.UI
{
    public partial class CursorController : Node
    {
        /// <summary>
        /// The cursor icon's source art is 64x64. Source artwork often leaves a
        /// few transparent pixels at one edge, so every state carries a small
        /// authored hotspot offset rather than assuming the art's corner.
        /// </summary>
        private const int Size = 48;

        /// <summary>
        /// Used when there is no squad or primary agent, and reported by CurrentColor before any
        /// cursor has been applied.
        /// </summary>
        private static readonly Color DefaultAccent = new Color("#00F0FF");
        /// <summary>
        /// Values are in 64-pixel source coordinates, and Apply scales them to Size. Apply indexes
        /// this with the resolved kind, so every kind Resolve can return needs an entry.
        /// </summary>
        private static readonly Dictionary<TargetCursor, Vector2> Hotspots =
            new Dictionary<TargetCursor, Vector2>
            {
                [TargetCursor.Pointer] = new Vector2(6f, 4f),
                [TargetCursor.Move] = new Vector2(32f, 44f),
                [TargetCursor.Takedown] = new Vector2(7f, 7f),
                [TargetCursor.Attack] = new Vector2(32f, 32f),
                [TargetCursor.Hack] = new Vector2(32f, 31f),
                [TargetCursor.Persuade] = new Vector2(32f, 32f),
                [TargetCursor.Select] = new Vector2(32f, 32f),
                [TargetCursor.Grab] = new Vector2(32f, 30f),
                [TargetCursor.Revive] = new Vector2(32f, 32f)
            };

        /// <summary>
        /// Keyed by kind and exact colour, so each distinct accent builds its own texture. Entries
        /// are never removed.
        /// </summary>
        private readonly Dictionary<(TargetCursor, Color), ImageTexture> _cache = new();
        private UnifiedInputRouter _router;
        private SquadManager _squad;
        /// <summary>
        /// Holds the last requested pair, which is stored even when building its texture fails.
        /// </summary>
        private (TargetCursor, Color)? _current;

        public TargetCursor CurrentKind => _current?.Item1 ?? TargetCursor.Pointer;
        public Color CurrentColor => _current?.Item2 ?? DefaultAccent;

        /// <summary>
        /// Always keeps the cursor updating while the tree is paused, when Resolve falls back to
        /// the pointer.
        /// </summary>
        public override void _Ready() => ProcessMode = ProcessModeEnum.Always;

        public override void _ExitTree()
        {
            // A shell can leave the simulation scene while the OS cursor is still
            // active. Restore the default cursor when this controller exits.
            Godot.Input.SetCustomMouseCursor(null);
        }

        public override void _Process(double delta)
        {
            // Lookups repeat each frame until found, so the router and squad may join their groups
            // after this node is ready.
            if (_router == null)
                _router = GetTree().GetFirstNodeInGroup("input_router") as UnifiedInputRouter;
            if (_squad == null)
                _squad = GetTree().GetFirstNodeInGroup("squad_manager") as SquadManager;

            var accent = _squad?.PrimaryAgent?.AccentColor ?? DefaultAccent;
            var kind = Resolve();
            // Revive always uses this fixed green, whatever the agent's accent.
            Apply(kind, kind == TargetCursor.Revive ? new Color("#3DDC97") : accent);
        }

        private TargetCursor Resolve()
        {
            // Before the router and squad exist, while paused, or over the UI,
            // the plain pointer is shown.
            if (_router == null || _squad == null || GetTree().Paused ||
                GetViewport().GuiGetHoveredControl() != null)
                return TargetCursor.Pointer;

            // Box selection takes precedence over anything hovered.
            if (_router.IsBoxSelecting) return TargetCursor.Select;

            var hovered = _router.HoveredEntity;
            // This skips a hovered entity that has been freed while the router still references
            // it.
            if (hovered != null && Godot.GodotObject.IsInstanceValid(hovered))
            {
                var action = _squad.DescribeTargetAction(hovered);
                if (action.HasValue) return action.Value.Cursor;
                // A hovered entity with no action shows the pointer, not Move.
                return TargetCursor.Pointer;
            }

            if (_squad.Selected.Any(a => a.IsAlive)) return TargetCursor.Move;
            return TargetCursor.Pointer;
        }

        private void Apply(TargetCursor kind, Color accent)
        {
            if (_current is { } current && current.Item1 == kind && current.Item2 == accent) return;
            // Set before building, so a failed build is not retried until the kind or colour
            // changes.
            _current = (kind, accent);

            if (!_cache.TryGetValue((kind, accent), out var texture))
            {
                texture = Build(kind, accent);
                if (texture == null) return;
                _cache[(kind, accent)] = texture;
            }

            // For example, Move (32, 44) times 48 over 64 gives (24, 33).
            var hotspot = Hotspots[kind] * Size / 64f;
            Godot.Input.SetCustomMouseCursor(texture, Godot.Input.CursorShape.Arrow, hotspot);
        }

        /// <summary>
        /// Convert the SVG/PNG to Godot's platform hardware-cursor texture and
        /// replace every non-transparent pixel with lighting derived from the
        /// live accent.
        /// </summary>
        private static ImageTexture Build(TargetCursor kind, Color accent)
        {
            // The file name is the lower-case enum name, for example Takedown becomes
            // takedown.png.
            var extension = kind is TargetCursor.Move or TargetCursor.Revive ? "svg" : "png";
            var texture = GD.Load<Texture2D>($"res://assets/ui/cursors/{kind.ToString().ToLowerInvariant()}.{extension}");
            if (texture == null) return null;
            var image = texture.GetImage();
            if (image == null) return null;
            // GetPixel and SetPixel need an uncompressed image, and converting gives a known 8-bit
            // RGBA layout.
            if (image.IsCompressed()) image.Decompress();
            image.Convert(Image.Format.Rgba8);

            for (var y = 0; y < image.GetHeight(); y++)
            for (var x = 0; x < image.GetWidth(); x++)
            {
                var px = image.GetPixel(x, y);
                if (px.A <= 0f) continue;
                // A white pixel (luminance 1) takes the full accent, while mid-grey 0.5 gives
                // half-bright accent. Alpha is kept.
                var lum = (px.R + px.G + px.B) / 3f;
                image.SetPixel(x, y, new Color(accent.R * lum, accent.G * lum, accent.B * lum, px.A));
            }

            // Tinting happens at source size, before this downscale from 64 to Size.
            image.Resize(Size, Size, Image.Interpolation.Lanczos);
            return ImageTexture.CreateFromImage(image);
        }
    }
}
