/*
 * Filters notification lines per family and incident: Off is always rejected, lines with no family
 * always pass, and each accepted line records its state and expiry for later calls.
 */
using System.Collections.Generic;

namespace CortexZero.Core
{
    /// <summary>
    /// Small per-incident notification policy.
    /// Suppresses repeated tactical lines while letting other priorities through.
    /// </summary>
    public sealed class LyraNotificationPolicy
    {
        private readonly Dictionary<(string Family, string Incident), (string State, double Until)> _incidents = new();

        public bool Accept(string? family, string? incident, string state, LyraPriority priority, double now, double cooldown)
        {
            if (priority == LyraPriority.Off) return false;
            if (string.IsNullOrEmpty(family)) return true;
            var key = (family!, incident!);
            // Only Tactical lines are throttled: a repeat of state "x" accepted at now 0 with
            // cooldown 5 is dropped until now reaches 5, and a dropped line does not extend that
            // window.
            if (priority == LyraPriority.Tactical && _incidents.TryGetValue(key, out var prev) && prev.State == state && now < prev.Until)
                return false;

            _incidents[key] = (state, now + cooldown);
            return true;
        }

        public void Reset() => _incidents.Clear();
    }
}
