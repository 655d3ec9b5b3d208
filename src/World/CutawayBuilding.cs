/*
 * Builds a walkable multi-storey building as Godot child nodes from exported size, storey and
 * colour settings, and answers spatial queries for a cutaway view. Build frees and recreates one
 * "Generated" child. For each storey it adds four walls, with ground-floor door gaps chosen by the
 * Doors flags, then a ceiling slab that is split around a ramp shaft when there is room, and a
 * light. It then adds roof trim, an optional sign and, at runtime only, Blender-made architecture,
 * entrances and facades. Each piece is tagged with a storey index, and IsStoreyHidden reads that
 * index against the per-building tactical height and the static ActiveBuilding/ActiveCutoff pair.
 */
using Godot;

namespace CortexZero.World;

[Tool]
public partial class CutawayBuilding : Node3D
{
    /// <summary>
    /// X is the width along local X and Y is the depth along local Z, centred on the node origin.
    /// </summary>
    [Export] public Vector2 Footprint { get; set; } = new Vector2(12f, 10f);
    [Export(PropertyHint.Range, "1,6")] public int Floors { get; set; } = 2;
    [Export] public float FloorHeight { get; set; } = 3.5f;
    [Export] public float WallThickness { get; set; } = 0.3f;
    [Export] public float DoorWidth { get; set; } = 2.4f;
    [Export] public float DoorHeight { get; set; } = 2.7f;
    [Export] public BuildingDoors Doors { get; set; } = BuildingDoors.Front;
    [Export] public bool HasStairs { get; set; } = true;
    [Export] public float RampWidth { get; set; } = 2f;
    [Export] public Color WallColor { get; set; } = new Color("#151922");
    [Export] public Color FloorColor { get; set; } = new Color("#0F131B");
    [Export] public Color TrimColor { get; set; } = new Color("#00F0FF");
    [Export] public float WindowDensity { get; set; } = 1f;
    [Export] public Color InteriorLightColor { get; set; } = new Color("#FFB45A");
    [Export] public string SignText { get; set; } = "";
    [Export] public Color SignColor { get; set; } = new Color("#FF2E88");
    /// <summary>
    /// A negative value turns tactical mode off. Zero or more sets the cutoff height above BaseY,
    /// hides every storey above 0 and switches the sign to its small layout.
    /// </summary>
    [Export] public float TacticalWallHeight { get; set; } = -1f;
    /// <summary>
    /// This is static and shared by every instance. Storeys above ActiveCutoff + 0.5 are hidden
    /// only in the one building equal to ActiveBuilding. The default of 1000 hides nothing.
    /// </summary>
    public static CutawayBuilding ActiveBuilding { get; set; }
    public static float ActiveCutoff { get; set; } = 1000f;
    /// <summary>
    /// With BaseY 0 and TacticalWallHeight 2, the cutoff is 2. When tactical mode is off, 1e6 keeps
    /// IsTacticalCutaway false for any realistic position.
    /// </summary>
    public float TacticalCutoffY => TacticalWallHeight >= 0f
        ? BaseY + TacticalWallHeight : 1e6f;
    public bool IsTacticalCutaway(Vector3 worldPosition) => worldPosition.Y > TacticalCutoffY;
    private Node3D _generated;
    public float BaseY => GlobalPosition.Y;
    /// <summary>
    /// Packs (minX, minZ, maxX, maxZ) of the four footprint corners after the global transform. A
    /// rotated building therefore gets an axis-aligned box larger than its footprint.
    /// </summary>
    public Vector4 WorldBoundsXZ
    {
        get
        {
            var local = new Vector3(Footprint.X * 0.5f, 0f, Footprint.Y * 0.5f);
            var corners = new[]
            {
                new Vector3(-local.X, 0f, -local.Z), new Vector3(local.X, 0f, -local.Z),
                new Vector3(-local.X, 0f, local.Z), new Vector3(local.X, 0f, local.Z)
            };
            float minX = float.MaxValue; float minZ = float.MaxValue;
            float maxX = float.MinValue; float maxZ = float.MinValue;
            foreach (var corner in corners)
            {
                var world = GlobalTransform * corner;
                minX = Mathf.Min(minX, world.X); maxX = Mathf.Max(maxX, world.X);
                minZ = Mathf.Min(minZ, world.Z); maxZ = Mathf.Max(maxZ, world.Z);
            }
            return new Vector4(minX, minZ, maxX, maxZ);
        }
    }

    /// <summary>
    /// The point is moved into local space, so rotation is handled and Y is ignored. A positive
    /// margin shrinks the tested rectangle and a negative margin grows it.
    /// </summary>
    public bool ContainsXZ(Vector3 p, float margin = 0f)
    {
        var local = GlobalTransform.AffineInverse() * p;
        return Mathf.Abs(local.X) <= Footprint.X * 0.5f - margin
            && Mathf.Abs(local.Z) <= Footprint.Y * 0.5f - margin;
    }
    /// <summary>
    /// With FloorHeight 3.5, a point 2.95 above base gives (2.95 + 0.6) / 3.5 ≈ 1.01, which is
    /// storey 1. Points below base clamp to 0 and points above the roof clamp to the top storey.
    /// </summary>
    public int FloorIndexAt(Vector3 p)
    {
        // Resolve from the entity's feet, not from a chest-height spawn offset.
        return Mathf.Clamp(Mathf.FloorToInt((p.Y - BaseY + 0.6f) / FloorHeight), 0, Floors - 1);
    }
    /// <summary>
    /// Roof pieces (top slab, trim, parapets, rooftop plant) carry index Floors, so tactical mode
    /// hides them too. A cutoff of 1 hides storeys 2 and up.
    /// </summary>
    public bool IsStoreyHidden(int floorIndex)
        => (TacticalWallHeight >= 0f && floorIndex > 0)
           || (ActiveBuilding == this && floorIndex > ActiveCutoff + 0.5f);

    public override void _Ready()
    {
        // Only runtime instances join the group. Editor previews are still built but never
        // registered.
        if (!Engine.IsEditorHint())
            AddToGroup("cutaway_buildings");
        Build();
    }

    public void Build()
    {
        // QueueFree defers the removal, so the old generated node stays in the tree until the end
        // of the frame while the new one is added.
        _generated?.QueueFree();
        _generated = new Node3D { Name = "Generated" };
        AddChild(_generated);
        float w = Footprint.X, d = Footprint.Y;
        float wt = WallThickness;
        float fh = FloorHeight;
        // The ramp is held at 27 degrees. For a FloorHeight of 3.5 the run is 3.5 / tan 27° ≈
        // 6.87.
        float rampRun = fh / Mathf.Tan(Mathf.DegToRad(27f));
        // The width must fit the run, both walls, the 1.6 foot margin and 2 for the landing. For
        // width 12 and wall 0.3 that is 6.87 + 0.6 + 1.6 + 2 ≈ 11.07, so a ramp is built.
        bool roomForRamp = HasStairs && Floors > 1 && w >= rampRun + wt * 2f + 1.6f + 2f;
        // The X of the ramp foot: 1.6 inside the left wall's inner face (-4.1 for width 12).
        float rampFootX = -w * 0.5f + wt + 1.6f;
        for (int floor = 0; floor < Floors; floor++)
        {
            float y0 = floor * fh;
            float windowDensity = WindowDensity;
            bool hasDoors = floor == 0;
            AddWallX(floor, y0, -d * 0.5f + wt * 0.5f, w, hasDoors && Doors.HasFlag(BuildingDoors.Back), windowDensity);
            AddWallX(floor, y0,  d * 0.5f - wt * 0.5f, w, hasDoors && Doors.HasFlag(BuildingDoors.Front), windowDensity);
            // The side walls are shortened by two wall thicknesses so they fit between the
            // full-width X walls without overlapping at the corners.
            AddWallZ(floor, y0, -w * 0.5f + wt * 0.5f, d - wt * 2f, hasDoors && Doors.HasFlag(BuildingDoors.Left), windowDensity);
            AddWallZ(floor, y0,  w * 0.5f - wt * 0.5f, d - wt * 2f, hasDoors && Doors.HasFlag(BuildingDoors.Right), windowDensity);
            // The ceiling slab is tagged with the storey above, so it hides together with that
            // storey. The top slab gets index Floors and counts as roof.
            int surfaceFloor = floor + 1;
            // The slab is 0.25 thick, so its top sits flush with the next storey's base at (floor
            // + 1) * fh.
            float slabY = (floor + 1) * fh - 0.125f;
            if (roomForRamp && floor < Floors - 1)
            {
                // A staircase is a wing: the lower slab ends at a rail wall, the upper
                // slab begins on the far side of that wall. The shaft cannot be used as
                // unrestricted vertical movement from the upper chamber into the lower one.
                bool runsAlongFront = floor % 2 == 0;
                // With d = 10, wt = 0.3 and RampWidth 2, even storeys get the strip from Z -4.7 to
                // -2.7 and odd storeys from 2.7 to 4.7.
                float edgeMin = runsAlongFront ? -d * 0.5f + wt : d * 0.5f - wt - RampWidth;
                float edgeMax = edgeMin + RampWidth;
                if (runsAlongFront)
                {
                    // The main slab covers everything from the strip to the +Z edge. In the
                    // example its centre Z is (−2.7 + 5) / 2 = 1.15 and its depth is 7.7.
                    AddSlab(surfaceFloor, new Vector3(0f, slabY, (edgeMax + d * 0.5f) * 0.5f), new Vector3(w, 0.25f, d * 0.5f - edgeMax));
                }
                else
                {
                    AddSlab(surfaceFloor, new Vector3(0f, slabY, (-d * 0.5f + edgeMin) * 0.5f), new Vector3(w, 0.25f, edgeMin + d * 0.5f));
                }
                // Within the strip, slabs cover only from the wall to the ramp foot and from the
                // landing to the far wall. The span between them stays open as the shaft. For
                // width 12 the foot is at -4.1 and the landing at about 2.77.
                float landingX = rampFootX + rampRun;
                AddSlab(surfaceFloor, new Vector3((landingX + w * 0.5f) * 0.5f, slabY, (edgeMin + edgeMax) * 0.5f), new Vector3(w * 0.5f - landingX, 0.25f, RampWidth));
                AddSlab(surfaceFloor, new Vector3((-w * 0.5f + rampFootX) * 0.5f, slabY, (edgeMin + edgeMax) * 0.5f), new Vector3(rampFootX + w * 0.5f, 0.25f, RampWidth));
                // innerSide puts the rail on the side of the ramp facing the main slab: +Z for the
                // -Z strip and -Z for the +Z strip.
                AddRamp(floor, y0, rampFootX, rampRun, (edgeMin + edgeMax) * 0.5f, runsAlongFront ? 1f : -1f);
            }
            else
            {
                AddSlab(surfaceFloor, new Vector3(0f, slabY, 0f), new Vector3(w, 0.25f, d));
            }
            // There is one unshadowed light per storey, 0.6 below its ceiling, with a range of
            // 0.65 × the longer side.
            var light = new OmniLight3D { LightColor = InteriorLightColor, LightEnergy = 1.4f,
                OmniRange = Mathf.Max(w, d) * 0.65f, ShadowEnabled = false, Position = new Vector3(0f, y0 + fh - 0.6f, 0f) };
            _generated.AddChild(light);
        }
        // The trim outlines the four roof edges 0.08 above the top slab. It is emissive and has no
        // collision.
        float topY = Floors * fh + 0.08f;
        AddTrim(new Vector3(0f, topY, d * 0.5f), new Vector3(w, 0.12f, 0.12f));
        AddTrim(new Vector3(0f, topY, -d * 0.5f), new Vector3(w, 0.12f, 0.12f));
        AddTrim(new Vector3(w * 0.5f, topY, 0f), new Vector3(0.12f, 0.12f, d));
        AddTrim(new Vector3(-w * 0.5f, topY, 0f), new Vector3(0.12f, 0.12f, d));
        if (!string.IsNullOrEmpty(SignText))
        {
            // In tactical mode the sign is small and sits at 0.65 of the tactical wall height.
            // Otherwise it sits at min(roof − 1.2, fh + 0.6), which is 2.3 for a single 3.5 storey
            // and 4.1 for taller buildings. It is placed just proud of the +Z face.
            var label = new Label3D
            {
                Text = SignText, FontSize = TacticalWallHeight >= 0f ? 56 : 160,
                PixelSize = TacticalWallHeight >= 0f ? 0.008f : 0.01f,
                Modulate = SignColor, OutlineModulate = new Color(SignColor, 0.35f),
                OutlineSize = 24, Shaded = false, DoubleSided = false,
                Position = new Vector3(0f, TacticalWallHeight >= 0f
                    ? TacticalWallHeight * 0.65f : Mathf.Min(Floors * fh - 1.2f, fh + 0.6f), d * 0.5f + 0.06f)
            };
            _generated.AddChild(label);
            var shopLight = new OmniLight3D { LightColor = SignColor, LightEnergy = 2.2f, OmniRange = 7f,
                Position = label.Position + new Vector3(0f, 0f, 1.2f) };
            _generated.AddChild(shopLight);
        }
        // The editor preview shows only the blockout boxes. The asset-based dressing is added only
        // at runtime.
        if (!Engine.IsEditorHint())
        {
            AddBlenderArchitecture();
            AddBlenderEntrances();
            AddBlenderFacades();
        }
    }

    /// <summary>
    /// This tags the node with the same cutaway_floor meta the boxes use, then hands it to
    /// ApplyCutaway. PlaceFacade skips the meta tag.
    /// </summary>
    private void PlaceArchitecture(string asset, Vector3 position, Vector3 scale, int floor, float yaw)
    {
        var node = CortexZero.Vfx.BlenderAssets.Add(_generated, "architecture/" + asset, position, scale);
        node.RotationDegrees = new Vector3(0f, yaw, 0f);
        node.SetMeta("cutaway_floor", floor);
        CortexZero.Vfx.BlenderAssets.ApplyCutaway(node, this, floor);
    }

    private void PlaceFacade(string asset, Vector3 position, int floor, float yaw = 0f)
    {
        var node = CortexZero.Vfx.BlenderAssets.Add(_generated, "facades/" + asset, position);
        node.RotationDegrees = new Vector3(0f, yaw, 0f);
        CortexZero.Vfx.BlenderAssets.ApplyCutaway(node, this, floor);
    }

        private void AddBlenderArchitecture()
        {
            float halfX = Footprint.X * 0.5f, halfZ = Footprint.Y * 0.5f;
            // Footprints under 2 on either axis get no architecture pieces at all.
            if (halfX < 1f || halfZ < 1f) return;
            // Edge places one panel over the full length, or two panels flanking a door gap of
            // DoorWidth + 0.24. For length 12 and DoorWidth 2.4, the gap is 2.64, each panel is
            // 4.68 long, and the offsets are ±3.66. Offsets are rotated by yaw so they run along
            // the edge.
            void Edge(float length, Vector3 centre, float yaw, bool door, int floor)
            {
                float gap = door ? DoorWidth + 0.24f : 0f;
                // When the gap is as wide as the edge, that edge gets no panels.
                if (gap >= length) return;
                float panel = door ? (length - gap) * 0.5f : length;
                float[] offsets = door ? new[] { -(length + gap) * 0.25f, (length + gap) * 0.25f } : new[] { 0f };
                foreach (float offset in offsets)
                    PlaceArchitecture("plinth_panel", centre + new Vector3(offset,0,0).Rotated(Vector3.Up, Mathf.DegToRad(yaw)), new Vector3(panel / 2f,1,1), floor, yaw);
            }
            for (int floor = 0; floor < Floors; floor++)
            {
                float y = floor * FloorHeight;
                // Piers stretch vertically in proportion to FloorHeight / 3.5.
                var pierScale = new Vector3(1f,FloorHeight / 3.5f,1f);
                PlaceArchitecture("corner_pier", new Vector3(-halfX,y,-halfZ), pierScale, floor, 0f);
                PlaceArchitecture("corner_pier", new Vector3(halfX,y,-halfZ), pierScale, floor, -90f);
                PlaceArchitecture("corner_pier", new Vector3(halfX,y,halfZ), pierScale, floor, 180f);
                PlaceArchitecture("corner_pier", new Vector3(-halfX,y,halfZ), pierScale, floor, 90f);
                Edge(Footprint.X,new Vector3(0,y,-halfZ),0, floor == 0 && Doors.HasFlag(BuildingDoors.Back), floor);
                Edge(Footprint.X,new Vector3(0,y,halfZ),180, floor == 0 && Doors.HasFlag(BuildingDoors.Front), floor);
                Edge(Footprint.Y,new Vector3(-halfX,y,0),90, floor == 0 && Doors.HasFlag(BuildingDoors.Left), floor);
                Edge(Footprint.Y,new Vector3(halfX,y,0),-90, floor == 0 && Doors.HasFlag(BuildingDoors.Right), floor);
            }
            float top = Floors * FloorHeight;
            PlaceArchitecture("parapet", new Vector3(0,top,-halfZ), new Vector3(Footprint.X / 2f,1,1), Floors, 0);
            PlaceArchitecture("parapet", new Vector3(0,top,halfZ), new Vector3(Footprint.X / 2f,1,1), Floors, 180);
            PlaceArchitecture("parapet", new Vector3(-halfX,top,0), new Vector3(Footprint.Y / 2f,1,1), Floors, 90);
            PlaceArchitecture("parapet", new Vector3(halfX,top,0), new Vector3(Footprint.Y / 2f,1,1), Floors, -90);
        }

        private void AddBlenderEntrances()
        {
            float halfX = Footprint.X * 0.5f, halfZ = Footprint.Y * 0.5f;
            void Frame(Vector3 position, float yaw)
            {
                // The frame is scaled by DoorWidth / 2.4 and DoorHeight / 2.7. Every frame is
                // tagged as storey 0.
                var node = CortexZero.Vfx.BlenderAssets.Add(_generated,"entrances/entrance_frame",position,new Vector3(DoorWidth / 2.4f,DoorHeight / 2.7f,1));
                node.RotationDegrees = new Vector3(0,yaw,0);
                CortexZero.Vfx.BlenderAssets.ApplyCutaway(node,this,0);
            }
            if (Doors.HasFlag(BuildingDoors.Front)) Frame(new Vector3(0,0,halfZ),180);
            if (Doors.HasFlag(BuildingDoors.Back)) Frame(new Vector3(0,0,-halfZ),0);
            if (Doors.HasFlag(BuildingDoors.Left)) Frame(new Vector3(-halfX,0,0),90);
            if (Doors.HasFlag(BuildingDoors.Right)) Frame(new Vector3(halfX,0,0),-90);
            // The shopfront needs both a sign and a width of at least 9. It is shifted toward +X
            // and set 0.08 out from the +Z face.
            if (Footprint.X >= 9f && !string.IsNullOrEmpty(SignText))
            {
                var node = CortexZero.Vfx.BlenderAssets.Add(_generated,"entrances/shopfront",new Vector3(halfX * 0.65f,0,halfZ + 0.08f));
                node.RotationDegrees = new Vector3(0,180,0);
                CortexZero.Vfx.BlenderAssets.ApplyCutaway(node,this,0);
            }
        }

        private void AddBlenderFacades()
        {
            float halfX = Footprint.X * 0.5f, halfZ = Footprint.Y * 0.5f;
            // Two windows go on each Z face of every storey, at ±0.6 of the half-width and 0.9
            // above the storey base, pushed 0.04 outward. Air conditioners start from storey 1.
            if (WindowDensity > 0 && Footprint.X >= 6)
            {
                for (int floor = 0; floor < Floors; floor++)
                {
                    float y = floor * FloorHeight + 0.9f;
                    foreach (float x in new[]{-halfX * 0.6f, halfX * 0.6f})
                    {
                        PlaceFacade("window_module",new Vector3(x,y,-halfZ - 0.04f),floor,0);
                        PlaceFacade("window_module",new Vector3(x,y,halfZ + 0.04f),floor,180);
                    }
                    if (floor > 0) PlaceFacade("air_conditioner",new Vector3(-halfX * 0.6f,floor * FloorHeight + 0.12f,halfZ + 0.32f),floor,180);
                }
                // The balcony sits at the base of storey 1 and is tagged 1, so it hides with that
                // storey.
                if (Floors > 1 && Footprint.X >= 10) PlaceFacade("balcony",new Vector3(halfX * 0.35f,FloorHeight,halfZ + 0.05f),1,180);
            }
            // The service duct is placed regardless of density or size.
            PlaceFacade("service_duct",new Vector3(halfX - 0.45f,0.2f,-halfZ - 0.1f),0,0);
            if (Footprint.X >= 7 && Footprint.Y >= 7) PlaceFacade("rooftop_plant",new Vector3(halfX - 2f,Floors * FloorHeight,0),Floors,0);
        }

    /// <summary>
    /// Every blockout piece goes through this method, so each gets both FloorIndex and the
    /// cutaway_floor meta. A null emissionColor falls back to black.
    /// </summary>
    private BlockoutBox AddBox(int floor, Vector3 pos, Vector3 size, Color color, float windows = 0f, float emission = 0f, Color? emissionColor = null, bool collide = true)
    {
        var box = new BlockoutBox { Position = pos, HasCollision = collide, FloorIndex = floor,
            AlbedoColor = color, WindowDensity = windows, EmissionColor = emissionColor ?? Colors.Black, EmissionStrength = emission, Size = size };
        box.SetMeta("cutaway_floor", floor);
        // Non-colliding pieces also clear their collision layer.
        if (!collide) box.CollisionLayer = 0;
        _generated.AddChild(box);
        return box;
    }

    private void AddSlab(int floor, Vector3 pos, Vector3 size)
    {
        // Slivers of 0.05 or less are skipped. This happens when a landing or foot slab ends up at
        // or past a wall.
        if (size.X <= 0.05f || size.Z <= 0.05f)
            return;
        // Only the roof slab (floor == Floors) is given a window density of 1. Every lower slab
        // gets 0.
        AddBox(floor, pos, size, FloorColor, floor == Floors ? 1f : 0f);
    }

    private void AddTrim(Vector3 pos, Vector3 size)
        => AddBox(Floors, pos, size, TrimColor, emission: 4f, emissionColor: TrimColor, collide: false);

    private void AddWallX(int floor, float y0, float z, float length, bool door, float windows)
    {
        float h = FloorHeight, t = WallThickness;
        if (!door) { AddBox(floor, new Vector3(0f, y0 + h * 0.5f, z), new Vector3(length, h, t), WallColor, windows); return; }
        // Each side piece is (length − DoorWidth) / 2, centred so its inner edge meets the door.
        // For length 12 and DoorWidth 2.4, the side is 4.8 and the centres are ±3.6. The lintel
        // fills from DoorHeight up to h and has no windows.
        float side = (length - DoorWidth) * 0.5f;
        AddBox(floor, new Vector3(-(DoorWidth + side) * 0.5f, y0 + h * 0.5f, z), new Vector3(side, h, t), WallColor, windows);
        AddBox(floor, new Vector3((DoorWidth + side) * 0.5f, y0 + h * 0.5f, z), new Vector3(side, h, t), WallColor, windows);
        AddBox(floor, new Vector3(0f, y0 + (DoorHeight + h) * 0.5f, z), new Vector3(DoorWidth, h - DoorHeight, t), WallColor);
        // Sign(z) pushes the emissive strip onto the outer face of the wall, on whichever side it
        // stands.
        AddBox(floor, new Vector3(0f, y0 + DoorHeight + 0.05f, z + Mathf.Sign(z) * (t * 0.5f + 0.03f)), new Vector3(DoorWidth, 0.08f, 0.05f), TrimColor, emission: 3f, emissionColor: TrimColor, collide: false);
    }

    /// <summary>
    /// This uses the same door split as AddWallZ, but along Z and without the trim strip.
    /// </summary>
    private void AddWallZ(int floor, float y0, float x, float length, bool door, float windows)
    {
        float h = FloorHeight, t = WallThickness;
        if (!door) { AddBox(floor, new Vector3(x, y0 + h * 0.5f, 0f), new Vector3(t, h, length), WallColor, windows); return; }
        float side = (length - DoorWidth) * 0.5f;
        AddBox(floor, new Vector3(x, y0 + h * 0.5f, -(DoorWidth + side) * 0.5f), new Vector3(t, h, side), WallColor, windows);
        AddBox(floor, new Vector3(x, y0 + h * 0.5f, (DoorWidth + side) * 0.5f), new Vector3(t, h, side), WallColor, windows);
        AddBox(floor, new Vector3(x, y0 + (DoorHeight + h) * 0.5f, 0f), new Vector3(t, h - DoorHeight, DoorWidth), WallColor);
    }

    private void AddRamp(int floor, float y0, float x0, float length, float zCenter, float innerSide)
    {
        float h = FloorHeight;
        // The ramp box is a slab rotated about Z, with its length set to the hypotenuse of run and
        // height.
        float angle = Mathf.Atan2(h, length);
        float runLength = Mathf.Sqrt(length * length + h * h);
        var up = new Vector3(-Mathf.Sin(angle), Mathf.Cos(angle), 0f);
        // The centre moves 0.15 (half the thickness) against the slope normal, so the top surface
        // runs from the foot at y0 to the landing edge at y0 + h.
        var center = new Vector3(x0 + length * 0.5f, y0 + h * 0.5f, zCenter) - up * 0.15f;
        var rampBody = AddBox(floor, center, new Vector3(runLength, 0.3f, RampWidth), new Color("#232A36"));
        // A positive rotation about Z raises the +X end, so the ramp climbs from x0 toward +X.
        rampBody.Rotation = new Vector3(0f, 0f, angle);
        // At 0.16 along the normal, the nosing sits just above the ramp's top surface.
        var nosing = AddBox(floor, center + up * 0.16000001f, new Vector3(runLength, 0.02f, 0.12f), new Color("#FF9E00"), emission: 2.5f, emissionColor: new Color("#FF9E00"), collide: false);
        nosing.Rotation = new Vector3(0f, 0f, angle);
        float railY = y0 + (h + 1f) * 0.5f;
        float railZ = zCenter + innerSide * (RampWidth * 0.5f + 0.075f);
        // The rail is as long as the horizontal run and 1 taller than the storey. It sits 0.075
        // outside the ramp edge, so a thickness of 0.15 keeps it off the ramp.
        AddBox(floor, new Vector3(x0 + length * 0.5f, railY, railZ), new Vector3(length, h + 1f, 0.15f), new Color("#2A303C"));
    }
}
