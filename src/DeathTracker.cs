/*
 * Detects a death by comparing each telemetry sample with the one before, and returns a "Last
 * death" waypoint when health falls from above zero to exactly zero.
 */
using System.Net.Sockets;
using System.Text.Json;
using System.Windows;

namespace Coastal;

// Remembers the latest death while playing.
internal sealed class DeathTracker
{
    GameTelemetry.Snapshot? previous;
    long sampledAt;
    (string profile, string group) context;

    internal static float? Health(GameTelemetry.Snapshot? state) => state?.InWorld == true
        ? state.Attributes?.FirstOrDefault(a => a.Name == "minecraft:health")?.Value : null;

    internal Waypoint? Observe(GameTelemetry.Snapshot state, long now, string group, string profile, bool enabled)
    {
        var context = (profile, group);
        var before = previous;
        long elapsed = now - sampledAt;
        // For example, health 6 at X 100 and then 0 at X 110 400 ms later, in the same dimension,
        // profile and group, counts as a death. A gap over one second, or a move over 16 on any
        // axis, does not.
        bool found = enabled && this.context == context && elapsed > 0 && elapsed <= 1000 &&
            Health(before) is > 0 && Health(state) == 0 && before!.Dimension == state.Dimension &&
            Math.Abs(before.X - state.X) <= 16 && Math.Abs(before.Y - state.Y) <= 16 &&
            Math.Abs(before.Z - state.Z) <= 16;
        previous = enabled ? state : null; sampledAt = now; this.context = context;
        if (!found) return null;
        var waypoint = new Waypoint { Name = "Last death", Group = group, Dimension = state.Dimension, X = state.X, Y = state.Y, Z = state.Z };
        return WaypointMath.Valid(waypoint) ? waypoint : null;
    }
}
