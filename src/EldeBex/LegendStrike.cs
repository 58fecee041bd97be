using UnityEngine;

namespace EldeBex;

/// <summary>
/// What one hit of a legend weapon carried: the item, its kind and the flags the kill, block and
/// harvest events are built from. It travels inside the damage, credit and harvest packets.
/// </summary>
internal sealed class LegendStrike
{
    // Known at the swing (QuestRuntime.Capture).
    internal const int Secondary = 1, Thrown = 2, Hammer = 4, Pick = 8, LowHealth = 16, NearBase = 32;
    // Added on the way: AfterParry as the attacker sends,
    // Unaware and Airborne as the target's owner receives, Damage once health really fell.
    internal const int Unaware = 128, Airborne = 256, AfterParry = 512, Damage = 1024;
    // Faces whose attributed damage earlier contributions of this item left on the same foe.
    internal const int HammerUsed = 2048, PickUsed = 4096, All = 8191;
    internal string ItemId, Kind;
    internal int Flags;
    /// <summary>
    /// One value per capture, so the kills of one swing can be told from the kills of another.
    /// </summary>
    internal long Swing;
    internal float Distance;
    internal double KilledAt;
    /// <summary>
    /// Where the swing or throw started; kept only on the client that captured it, never sent.
    /// </summary>
    internal Vector3? Origin;
    internal bool Has(int flag) => (Flags & flag) == flag;
    internal void Set(int flag, bool value) => Flags = value ? Flags | flag : Flags & ~flag;
    internal LegendStrike Copy() => (LegendStrike)MemberwiseClone();
}
