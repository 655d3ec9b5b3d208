/*
 * Works out which field orders are current for a mission and exposes them to the UI. Raw orders
 * use the form "objective::recipient::text" and are parsed once when the node is ready. While the
 * mission is unfinished and navigation is ready, each frame recomputes the current orders. The
 * first guidance override in the mission tree that supplies orders takes precedence over the
 * mission's own list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CortexZero.Core;
using CortexZero.World;
using Godot;

namespace CortexZero.UI {
    public sealed record FieldOrder(string ObjectiveId, string Recipient, string Text) {
        public static FieldOrder Parse(string raw) {
            // A split limit of 3 keeps any later "::" inside the text, so "a::b::c::d" gives the
            // text "c::d"; a missing or blank part throws.
            var p = raw.Split("::", 3);
            return p.Length != 3 || p.Any(string.IsNullOrWhiteSpace)
                ? throw new ArgumentException($"Invalid field order: {raw}") : new FieldOrder(p[0], p[1], p[2]);
        }
    }
    public partial class LyraMissionGuide : Node {
        public MissionController Mission { get; init; }
        public IReadOnlyList<FieldOrder> CurrentOrders { get; private set; } = Array.Empty<FieldOrder>();
        /// <summary>The objective the current orders are for ('' when none is open).</summary>
        public string ActiveObjective => CurrentOrders.FirstOrDefault()?.ObjectiveId ?? "";
        public int AssignedCount => CurrentOrders.Count;
        /// <summary>The display that shows this guidance; the radar binds itself here.</summary>
        public Node SensorTarget { get; set; }
        FieldOrder[] _orders = Array.Empty<FieldOrder>();
        IMissionGuidanceOverride[] _overrides = [];

        public override void _Ready() {
            ProcessMode = ProcessModeEnum.Pausable;
            _orders = (Mission.Mission?.FieldOrders ?? []).Select(FieldOrder.Parse).ToArray();
            // Overrides are collected only once, so nodes added later are not consulted.
            _overrides = PhysicsUtil.Descendants<Node>(Mission).OfType<IMissionGuidanceOverride>().ToArray();
            Refresh();
        }
        public static FieldOrder[] Resolve(IEnumerable<FieldOrder> orders, Func<string, bool> complete) {
            var remaining = orders.Where(o => !complete(o.ObjectiveId)).ToArray();
            // Only orders for the first incomplete objective remain: with A done, [A,B,C,B] yields
            // [B,B].
            return remaining.Length == 0 ? [] : remaining.Where(o => o.ObjectiveId == remaining[0].ObjectiveId).ToArray();
        }
        public override void _Process(double delta) { if (!Mission.IsFinished && MissionController.IsNavigationReady) Refresh(); }
        /// <summary>
        /// Override orders are re-parsed on every call, so a malformed override string throws
        /// during processing.
        /// </summary>
        public void Refresh() => CurrentOrders = _overrides.Select(o => o.CurrentFieldOrders).FirstOrDefault(o => o != null)?.Select(FieldOrder.Parse).ToArray()
            ?? Resolve(_orders, Mission.IsObjectiveComplete);
    }
}
