using CortexZero.Combat;
using CortexZero.Squad;
using Godot;

namespace CortexZero.Persuadertron
{
    /// <summary>
    /// Neural-override capability node attached to enemy bodies.
    /// Reuses the shared IOverridable ↔ ITargetable contract for gameplay interactions.
    /// </summary>
    public partial class NeuralOverrideTarget : Node
    {
        [Export]
        public int BandwidthCost { get; set; } = 1;

        [Export]
        public bool IsHarmonizerInquisitor { get; set; }

        [Export]
        public bool RequiresWeakening { get; set; }

        /// <summary>
        /// Capabilities come from the parent node; if it lacks an interface the lookup yields null.
        /// </summary>
        public IOverridable? OverrideOwner => GetParent() as IOverridable;

        public ITargetable? Targetable => GetParent() as ITargetable;

        public Node3D? Body => GetParent() as Node3D;

        /// <summary>
        /// Falls back to the origin when the parent is not a Node3D.
        /// </summary>
        public Vector3 GlobalPosition => Body?.GlobalPosition ?? Vector3.Zero;

        /// <summary>
        /// False when no IOverridable parent exists, not only when unconverted.
        /// </summary>
        public bool IsConverted => OverrideOwner?.IsOverridden == true;

        public void ApplyMemoryFlashStun(float durationSeconds)
        {
            // Silently does nothing without an IOverridable parent.
            OverrideOwner?.ApplyMemoryFlash(durationSeconds);
        }

        /// <summary>
        /// Delegates the persuade/override state transition back to the owning body.
        /// </summary>
        public void ConvertToPlayerFaction(EnforcerAgent operatorAgent)
        {
            OverrideOwner?.OnNeuralOverride(operatorAgent);
        }
    }
}
