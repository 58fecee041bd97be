/*
 * Maps item names, prefixed with "itemstand." or "itemstandh.", to position and rotation
 * adjustments of type StandFitting.Pose. Each listed weapon or shield has one entry per prefix,
 * and every entry uses scale 1. For never fails: names that are not listed get a neutral pose, so
 * new items need no entry to work.
 */
using System.Collections.Generic;
using UnityEngine;

namespace EldeBex;

internal static class ApprovedStandFit
{
    /// <summary>
    /// The key is the prefix joined to the prefab name with a dot. For example,
    /// "itemstandh.EldeBex_Spear" is the entry rotated 92 degrees about Z. Both prefixes must be
    /// added for a new item to be adjusted in each variant.
    /// </summary>
    private static readonly Dictionary<string, StandFitting.Pose> Values = new()
    {
        { "itemstand.EldeBex_BeardedAxe", new StandFitting.Pose(new Vector3(0f, 0f, 0f), new Vector3(0f, 0f, 0f), 1f) },
        { "itemstand.EldeBex_BerserkerAxes", new StandFitting.Pose(new Vector3(-0.06f, -0.04f, -0.24f), new Vector3(0f, 0f, 0f), 1f) },
        { "itemstand.EldeBex_Bow", new StandFitting.Pose(new Vector3(-0.11f, -0.05f, 0f), new Vector3(10f, -5f, 0f), 1f) },
        { "itemstand.EldeBex_DaneAxe", new StandFitting.Pose(new Vector3(0f, 0f, 0f), new Vector3(0f, 0f, 0f), 1f) },
        { "itemstand.EldeBex_KiteShield", new StandFitting.Pose(new Vector3(0f, 0f, 0f), new Vector3(7f, 0f, -4f), 1f) },
        { "itemstand.EldeBex_RoundShield", new StandFitting.Pose(new Vector3(0f, 0.02f, -0.02f), new Vector3(-11f, 94f, -33f), 1f) },
        { "itemstand.EldeBex_Spear", new StandFitting.Pose(new Vector3(-0.01f, -0.08f, -0.01f), new Vector3(0f, 0f, 91f), 1f) },
        { "itemstand.EldeBex_Sword", new StandFitting.Pose(new Vector3(0.02f, -0.07f, -0.15f), new Vector3(0f, 0f, 0f), 1f) },
        { "itemstandh.EldeBex_BeardedAxe", new StandFitting.Pose(new Vector3(0f, 0.06f, 0f), new Vector3(0f, 0f, 0f), 1f) },
        { "itemstandh.EldeBex_BerserkerAxes", new StandFitting.Pose(new Vector3(-0.1f, 0.02f, -0.52f), new Vector3(-196f, 0f, 351f), 1f) },
        { "itemstandh.EldeBex_Bow", new StandFitting.Pose(new Vector3(0f, -0.03f, -0.06f), new Vector3(-5f, 60f, 16f), 1f) },
        { "itemstandh.EldeBex_DaneAxe", new StandFitting.Pose(new Vector3(0f, 0f, 0f), new Vector3(0f, 0f, 0f), 1f) },
        { "itemstandh.EldeBex_KiteShield", new StandFitting.Pose(new Vector3(0f, 0f, 0f), new Vector3(2f, -1f, -21f), 1f) },
        { "itemstandh.EldeBex_RoundShield", new StandFitting.Pose(new Vector3(0f, 0.02f, 0f), new Vector3(-16f, 86f, -38f), 1f) },
        { "itemstandh.EldeBex_Spear", new StandFitting.Pose(new Vector3(0f, -0.02f, 0f), new Vector3(0f, 0f, 92f), 1f) },
        { "itemstandh.EldeBex_Sword", new StandFitting.Pose(new Vector3(-0.02f, -0.02f, 0f), new Vector3(0f, 0f, 0f), 1f) }
    };
    /// <summary>
    /// A missing key falls back to a new identity pose with zero offset, zero rotation and scale 1.
    /// An unlisted item therefore keeps its unadjusted placement, and each miss allocates a fresh
    /// Pose.
    /// </summary>
    internal static StandFitting.Pose For(string key) => Values.TryGetValue(key, out var p) ? p : new(Vector3.zero, Vector3.zero, 1f);
}
