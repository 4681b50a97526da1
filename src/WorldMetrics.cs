using System.Globalization;
using static Coastal.GameTelemetry;

namespace Coastal;

/// <summary>
/// Readings the native HUD derives from telemetry snapshots. A step faster than MaxSpeed blocks
/// per second is a teleport, and samples more than MaxGap seconds apart give no speed.
/// </summary>
internal static class WorldMetrics
{
    const double Threshold = .1, MaxSpeed = 100, MaxGap = 1;
    static readonly string[] Directions = ["S", "W", "N", "E"];
    // Bedrock effect ids, from 1 (Speed).
    static readonly string[] Effects = ["Speed", "Slowness", "Haste", "Mining Fatigue", "Strength", "Instant Health", "Instant Damage",
        "Jump Boost", "Nausea", "Regeneration", "Resistance", "Fire Resistance", "Water Breathing", "Invisibility", "Blindness",
        "Night Vision", "Hunger", "Weakness", "Poison", "Wither", "Health Boost", "Absorption", "Saturation", "Levitation",
        "Fatal Poison", "Conduit Power", "Slow Falling", "Bad Omen", "Hero of the Village", "Darkness", "Trial Omen",
        "Wind Charged", "Weaving", "Oozing", "Infested", "Raid Omen"];

    /// <summary>Minecraft yaw: 0 faces south, 90 west, 180 north, 270 (or -90) east.</summary>
    internal static string Facing(double yaw) => Directions[(int)Math.Round((yaw % 360 + 360) % 360 / 90) % 4];

    static bool Comparable(Snapshot? previous, Snapshot current) =>
        previous is { InWorld: true } && current.InWorld && previous.Dimension == current.Dimension;

    static double Distance(Snapshot a, Snapshot b) =>
        Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y) + (a.Z - b.Z) * (a.Z - b.Z));

    /// <summary>True for a step of at least .1 block that is not a teleport or a dimension change.</summary>
    internal static bool Moved(Snapshot? previous, Snapshot current, double seconds)
    {
        if (!Comparable(previous, current)) return false;
        double distance = Distance(previous!, current);
        return distance >= Threshold - 1e-9 && distance <= MaxSpeed * Math.Clamp(seconds, .05, MaxGap);
    }

    /// <summary>Horizontal blocks per second, or null across a gap, a teleport or a dimension change.</summary>
    internal static double? Speed(Snapshot? previous, Snapshot current, double seconds)
    {
        if (!Comparable(previous, current) || !double.IsFinite(seconds) || seconds <= 0 || seconds > MaxGap) return null;
        if (Distance(previous!, current) > MaxSpeed * seconds) return null;
        double dx = current.X - previous!.X, dz = current.Z - previous.Z;
        return Math.Sqrt(dx * dx + dz * dz) / seconds;
    }

    internal static int Count(ItemEntry[] items, string[] ids) => items.Where(i => ids.Contains(i.Id, StringComparer.Ordinal)).Sum(i => i.Count);

    /// <summary>"minecraft:golden_apple" reads "Golden Apple".</summary>
    internal static string ItemName(string id)
    {
        var path = id[(id.IndexOf(':') + 1)..];
        return string.Join(' ', path.Split('_', StringSplitOptions.RemoveEmptyEntries).Select(w => char.ToUpperInvariant(w[0]) + w[1..]));
    }

    /// <summary>Percent of uses left, or null when the item has no known damage.</summary>
    internal static double? Durability(ItemEntry item) =>
        item.Count > 0 && item.MaxDurability > 0 && item.Damage is int damage && damage >= 0 && damage <= item.MaxDurability
            ? (item.MaxDurability - damage) * 100d / item.MaxDurability : null;

    /// <summary>Name, level (amplifier + 1) and time left; ticks of -1 (uint.MaxValue) last forever.</summary>
    internal static string Effect(EffectEntry effect)
    {
        string name = effect.Id >= 1 && effect.Id <= Effects.Length ? Effects[effect.Id - 1] : "Effect " + effect.Id;
        if (effect.Ticks < 0) return $"{name} {effect.Amplifier + 1} · ∞";
        int seconds = (effect.Ticks + 19) / 20;
        return $"{name} {effect.Amplifier + 1} · {seconds / 60}:{(seconds % 60).ToString("00", CultureInfo.InvariantCulture)}";
    }

    internal static string Counters(ItemEntry[] slots) =>
        $"Totems {Count(slots, ["minecraft:totem_of_undying"])} · Pearls {Count(slots, ["minecraft:ender_pearl"])}" +
        $" · Golden apples {Count(slots, ["minecraft:golden_apple", "minecraft:enchanted_golden_apple"])}\n" +
        $"Arrows {Count(slots, ["minecraft:arrow"])} · Potions {Count(slots, ["minecraft:potion", "minecraft:splash_potion", "minecraft:lingering_potion"])}" +
        $" · Free slots {slots.Count(i => i.Count <= 0)}";
}
