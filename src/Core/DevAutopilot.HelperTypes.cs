/*
 * Nested helper types that hold the nodes, counters and the DevAutopilot owner a scripted dev run
 * works with, and expose small predicates, signal emitters and counting callbacks over them. The
 * classes read shared scene state such as the scene tree, the MissionController and the audio
 * player children, and update their own public counters or lists when their handler methods run.
 * The structs at the end only group references.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using CortexZero.AI;
using CortexZero.Combat;
using CortexZero.Input;
using CortexZero.Squad;
using CortexZero.UI;
using CortexZero.World;
using Godot;

namespace CortexZero.Core;

public partial class DevAutopilot : Node
{
    private sealed partial class HarmonizerShadower
    {
        internal GuardBrain harmonizer;
        internal DevAutopilot owner;
        /// <summary>
        /// Re-orders the agent toward a point 3.5 units ahead of the harmonizer along its sensor's
        /// forward direction every 0.4 seconds. It stops at the deadline or as soon as any alarm is
        /// raised.
        /// </summary>
        internal async Task ShadowFor(double seconds, EnforcerAgent agent)
        {
            // The deadline is in real seconds and is divided by the dev time multiplier, so 10
            // requested seconds at a multiplier of 2 end after 5 real seconds.
            double deadline = Time.GetTicksMsec() / 1000.0 + seconds / TimeScaleController.DevTimeMultiplier;
            while (Time.GetTicksMsec() / 1000.0 < deadline && MissionController.Current.AlarmsRaised == 0)
            {
                agent.IssueMoveOrder(harmonizer.GlobalPosition + harmonizer.Sensor.Forward * 3.5f, false);
                await owner.Wait(0.4);
            }
        }
    }
    private sealed class UiSoundCheck
    {
        public AudioManager audio;
        public DevAutopilot owner;
        public Button button;
        public Button toggle;
        public HSlider slider;
        public Action callback;
        /// <summary>
        /// UI players are stopped first so that only sounds started by the action are counted.
        /// Exactly one must be playing and its name must be in expected, otherwise the exception
        /// lists both sets.
        /// </summary>
        internal async Task<string> HearLine(Action action, string[] expected)
        {
            StopUiSounds();
            action();
            string[] heard = PlayingUiSounds();
            if (heard.Length != 1 || !expected.Contains(heard[0]))
            {
                throw new Exception($"UI feedback expected one of {string.Join(", ", expected)}, heard {string.Join(", ", heard)}");
            }
            // The timer arguments make it tick while the tree is paused and ignore time scale, so
            // this 0.09 second gap also passes during a paused briefing.
            await owner.ToSignal(owner.Tree.CreateTimer(0.09, true, false, true), SceneTreeTimer.SignalName.Timeout);
            return heard[0];
        }
        public void StopUiSounds()
        {
            // Only direct children of the audio manager on the UI bus are stopped, so other buses
            // keep playing.
            foreach (var p in audio.GetChildren(false).OfType<AudioStreamPlayer>().Where(p => p.Bus == "UI"))
            {
                p.Stop();
            }
        }
        public string[] PlayingUiSounds()
        {
            return (from p in audio.GetChildren(false).OfType<AudioStreamPlayer>()
                where p.Bus == "UI" && p.Playing && p.Stream != null
                select Path.GetFileNameWithoutExtension(p.Stream.ResourcePath)).ToArray();
        }
        public void HoverButton()
        {
            // Emitting the signal directly runs the connected handlers without real mouse input.
            button.EmitSignal(Control.SignalName.MouseEntered, Array.Empty<Variant>());
        }
        public void PressButton()
        {
            button.EmitSignal(BaseButton.SignalName.Pressed, Array.Empty<Variant>());
        }
        /// <summary>
        /// Emits Pressed exactly as PressButton does.
        /// </summary>
        public void PressButtonAgain()
        {
            button.EmitSignal(BaseButton.SignalName.Pressed, Array.Empty<Variant>());
        }
        public void PressButtonOnceMore()
        {
            button.EmitSignal(BaseButton.SignalName.Pressed, Array.Empty<Variant>());
        }
        public void PressToggle()
        {
            toggle.EmitSignal(BaseButton.SignalName.Pressed, Array.Empty<Variant>());
        }
        public void StartSliderDrag()
        {
            slider.EmitSignal(Godot.Slider.SignalName.DragStarted, Array.Empty<Variant>());
        }
    }
    private sealed class BriefingCheck
    {
        public Control briefing;
        public DevAutopilot owner;
        public List<string> heard;
        /// <summary>
        /// A hidden briefing yields false even when the tree is paused.
        /// </summary>
        public bool IsBriefingPaused()
        {
            if (briefing.Visible)
            {
                return owner.Tree.Paused;
            }
            return false;
        }
        public bool IsBriefingStillPaused()
        {
            if (briefing.Visible)
            {
                return owner.Tree.Paused;
            }
            return false;
        }
        /// <summary>
        /// Only the line text is kept. Speaker and recipient are ignored, but the three-string
        /// signature lets the method serve as a handler.
        /// </summary>
        public void RecordLine(string speaker, string text, string recipient)
        {
            heard.Add(text);
        }
        public bool HeardStims()
        {
            // The match is a case-sensitive substring test over every recorded line.
            return heard.Any((string t) => t.Contains("combat stims"));
        }
        public bool HeardOverclock()
        {
            return heard.Any((string t) => t.Contains("CHRONO-OVERCLOCK"));
        }
    }
    private sealed class HubCheck
    {
        public DevAutopilot owner;
        public Node hub;
        public VBoxContainer content;
        public bool InSanctuary()
        {
            // With no current scene the name is null and the comparison is false.
            StringName name = owner.Tree.CurrentScene?.Name;
            return name == "SanctuaryBase";
        }
        public Button HubButton(string unique)
        {
            return hub.GetNode<Button>(unique);
        }
        public Button FindButton(string prefix)
        {
            // Returns the first enabled descendant button of content whose text starts with prefix
            // and that is not queued for deletion, or null if there is none.
            return PhysicsUtil.Descendants<Button>(content).FirstOrDefault((Button b) => b.Text.StartsWith(prefix) && !b.Disabled && !b.IsQueuedForDeletion());
        }
    }
    private sealed class CameraSquadCheck
    {
        public PackedScene prefab;

        public MissionController mc;

        public int shots;

        public DevAutopilot owner;

        public Marker3D gate;

        public WeaponController.FiredEventHandler onFired;
        /// <summary>
        /// The position is global and is converted to the mission controller's local space. The
        /// encounter id falls back to an empty string outside any encounter. Processing is disabled
        /// after the guard is added, so it stays inert until re-enabled.
        /// </summary>
        public GuardBrain SpawnGuard(string name, Vector3 position)
        {
            GuardBrain guardBrain = prefab.Instantiate<GuardBrain>();
            guardBrain.Name = name;
            guardBrain.Position = mc.ToLocal(position);
            guardBrain.EncounterId = mc.EncounterAt(position)?.EncounterId ?? "";
            mc.AddChild(guardBrain);
            guardBrain.ProcessMode = ProcessModeEnum.Disabled;
            return guardBrain;
        }
        public GuardBrain SpawnTokenShooter(int i)
        {
            // Shooters sit at x = -85 spaced one unit apart in z, e.g. i = 0 gives z = -1.5 and i
            // = 3 gives z = 1.5.
            return SpawnGuard($"TokenShooter{i}", new Vector3(-85f, 0f, (float)i - 1.5f));
        }
        /// <summary>
        /// The argument is ignored; every call adds one shot.
        /// </summary>
        public void CountShot(bool a)
        {
            shots++;
        }
        /// <summary>
        /// This is an equality test, so it turns false again once a second squad is sent.
        /// </summary>
        public bool FirstSquadSent()
        {
            return mc.CameraSquadsSent == 1;
        }
        public GuardBrain[] LiveResponders()
        {
            // Only live guards whose names start with CameraResponse count as responders.
            return (from g in owner.Tree.GetNodesInGroup("guards").OfType<GuardBrain>()
                where g.IsAlive && g.Name.ToString().StartsWith("CameraResponse")
                select g).ToArray();
        }
        public bool FarFromGate(GuardBrain g)
        {
            // The distance threshold scales with wave size, e.g. a wave size of 4 means more than
            // 8 units from the gate.
            return g.GlobalPosition.DistanceTo(gate.GlobalPosition) > mc.WaveSize * 2;
        }
        public bool SecondSquadSent()
        {
            return mc.CameraSquadsSent == 2;
        }
        public bool ThirdSquadSent()
        {
            return mc.CameraSquadsSent == 3;
        }
    }
    private sealed class GuideOrderCheck
    {
        public string[] names;
        public LyraMissionGuide guide;
        public int addressed;
        public void CountAddressed(string speaker, string message, string recipient)
        {
            // Only lines spoken by LYRA and addressed to one of the tracked names are counted.
            if (speaker == "LYRA" && names.Contains(recipient))
            {
                addressed++;
            }
        }
        public bool FourOrders()
        {
            return guide.CurrentOrders.Count == 4;
        }
        public bool VesperOnlyOrder()
        {
            // True only when there is exactly one order and its recipient is Vesper.
            if (guide.CurrentOrders.Count == 1)
            {
                return guide.CurrentOrders[0].Recipient == "Vesper";
            }
            return false;
        }
    }
    private sealed class PolicePostCheck
    {
        public Vector3[] posts;

        public int fired;

        public GuardBrain[] police;

        public Func<GuardBrain, bool> outsiderFilter;
        public void CountFired(bool hit)
        {
            fired++;
        }
        public bool IsNotPolice(GuardBrain g)
        {
            return !police.Contains(g);
        }
        public bool FirstAtPost()
        {
            // Checks the first officer against the first post with a 0.8 unit tolerance.
            return police[0].GlobalPosition.DistanceTo(posts[0]) < 0.8f;
        }
        public bool SecondPatrolling()
        {
            return police[1].State == GuardState.Patrol;
        }
        public bool FirstOverridden()
        {
            return police[0].IsOverridden;
        }
    }
    /// <summary>
    /// These structs only group references, so copying one copies the references and not the nodes
    /// or shapes they point to.
    /// </summary>
    private struct ModelScope
    {
        public Node3D model;
    }
    private struct OverlayScope
    {
        public TacticalPingOverlay overlay;
    }
    private struct DuelScope
    {
        public EnforcerAgent vance;

        public GuardBrain guard;
    }
    private struct CapsuleScope
    {
        public CapsuleShape3D capsule;

        public PhysicsDirectSpaceState3D space;
    }
}
