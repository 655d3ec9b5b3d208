/*
 * Builds a blocking bulkhead in _Ready from its Size export: a collision box, a model scaled
 * against the default dimensions, and two status strips that share one emissive material. Open is
 * the only path to the open state and takes effect once: it drops collision, recolours the shared
 * strip material, sinks the model, emits noise and sound, and requests a navigation rebake. Open
 * is reached from a terminal signal or from the physics poll, which every 0.4 seconds checks the
 * named objective first and then nearby converted technicians.
 */
using CortexZero.AI;
using CortexZero.Core;
using CortexZero.Vfx;
using Godot;

namespace CortexZero.World
{
    /// <summary>
    /// Bulkhead gate for objective traversal. It can open from a completed
    /// objective, a hacked terminal of its LinkGroup, or from a station
    /// engineer's biometric profile after Lyra's breach. Uses true world measurements: 4m x 3m x 0.4m by default.
    /// </summary>
    public partial class SecurityGate : StaticBody3D, ITerminalSignalReceiver
    {
        public const string GroupName = "security_gates";
        [Export] public Vector3 Size { get; set; } = new Vector3(4f, 3f, 0.4f);
        [Export] public string LinkGroup { get; set; } = "";
        [Export] public bool OpensForConvertedTechnician { get; set; } = true;
        [Export] public float TechnicianRange { get; set; } = 3.5f;
        [Export] public string OpensOnObjective { get; set; } = "";
        public bool IsOpen { get; private set; }

        private Node3D _mesh;
        private StandardMaterial3D _stripMat;
        private float _checkTimer;

        public override void _Ready()
        {
            // Joining the LinkGroup group lets lookups by that group name find this gate; an empty
            // LinkGroup leaves only the objective and technician routes.
            if (!string.IsNullOrEmpty(LinkGroup)) AddToGroup(LinkGroup);
            AddToGroup(GroupName);
            CollisionLayer = 1;
            // The box is lifted by half its height so it spans 0 to Size.Y above the origin, which
            // is 0 to 3 m by default.
            AddChild(new CollisionShape3D
            {
                Name = "Shape",
                Shape = new BoxShape3D { Size = Size },
                Position = new Vector3(0, Size.Y * 0.5f, 0)
            });

            // Scale is Size divided by the default 4 x 3 x 0.4, so the default gives (1, 1, 1) and
            // a 6 m wide gate gives an X scale of 1.5.
            _mesh = BlenderAssets.Add(
                this,
                "entrances/security_gate",
                Vector3.Zero,
                new Vector3(Size.X / 4f, Size.Y / 3f, Size.Z / 0.4f));
            _stripMat = new StandardMaterial3D
            {
                ShadingMode = StandardMaterial3D.ShadingModeEnum.Unshaded,
                AlbedoColor = new Color("#FF1E42"),
                EmissionEnabled = true,
                Emission = new Color("#FF1E42"),
                EmissionEnergyMultiplier = 3f
            };
            // Status strips on both faces of the gate.
            foreach (float z in new[] { Size.Z * 0.5f + 0.02f, -Size.Z * 0.5f - 0.02f })
            {
                _mesh.AddChild(new MeshInstance3D
                {
                    Mesh = new BoxMesh { Size = new Vector3(3.6f, 0.12f, 0.02f) },
                    MaterialOverride = _stripMat,
                    Position = new Vector3(0, 2.1f, Mathf.Sign(z) * 0.22f)
                });
            }
        }

        /// <summary>A hacked terminal of the gate's LinkGroup opens it.</summary>
        public void OnTerminalSignal(HackableTerminal terminal) => Open();

        public void Open()
        {
            if (IsOpen) return;
            IsOpen = true;
            CollisionLayer = 0;
            // Deferred because Open can run inside _PhysicsProcess, where shapes should not be
            // changed directly; setting CollisionLayer to 0 stops contacts in the meantime.
            GetNode<CollisionShape3D>("Shape").SetDeferred("disabled", true);
            if (_stripMat != null)
            {
                _stripMat.AlbedoColor = new Color("#00F0FF");
                _stripMat.Emission = new Color("#00F0FF");
            }
            // The model sinks by Size.Y minus 0.05 over 1.2 seconds, which is 2.95 m for the
            // default height.
            if (_mesh != null)
                CreateTween().TweenProperty(_mesh, "position:y", -Size.Y + 0.05f, 1.2f)
                    .SetTrans(Tween.TransitionType.Cubic);
            EventBus.EmitNoise(GlobalPosition, 6f, Faction.Concordance);
            AudioManager.Instance?.PlayAt("gate_open", GlobalPosition, 2f, 0.06f, 0.04f);
            MissionController.RequestNavigationRebake();
        }

        public override void _PhysicsProcess(double delta)
        {
            if (IsOpen) return;
            // _checkTimer starts at 0, so the first physics frame checks at once, and later checks
            // run every 0.4 seconds.
            _checkTimer -= (float)delta;
            if (_checkTimer > 0f) return;
            _checkTimer = 0.4f;
            // A missing current mission counts as an incomplete objective.
            if (!string.IsNullOrEmpty(OpensOnObjective)
                && (MissionController.Current?.IsObjectiveComplete(OpensOnObjective) ?? false))
            {
                Open();
                return;
            }
            if (!OpensForConvertedTechnician) return;
            foreach (Node node in GetTree().GetNodesInGroup("guards"))
            {
                // The guard must be a living, overridden technician strictly closer than
                // TechnicianRange; the first match opens the gate and ends the scan.
                if (node is GuardBrain { IsTechnician: true, IsOverridden: true, IsAlive: true } tech
                    && tech.GlobalPosition.DistanceTo(GlobalPosition) < TechnicianRange)
                {
                    EventBus.Lyra("Biometric match accepted. The gate thinks he's still theirs.");
                    Open();
                    break;
                }
            }
        }
    }
}
