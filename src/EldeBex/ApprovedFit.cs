/*
 * Holds a fixed table of position, rotation and scale offsets, keyed by prefab name and read
 * through For. The table is built once and never changed, and For indexes it directly, so every
 * key a caller uses must match an entry exactly.
 */
using System.Collections.Generic;
using UnityEngine;

namespace EldeBex;

internal static class ApprovedFit
{
    /// <summary>
    /// Immutable offset set: the readonly fields are assigned once in the constructor.
    /// </summary>
    internal sealed class Pose
    {
        internal readonly Vector3 Position;
        internal readonly Vector3 Rotation;
        internal readonly float Scale;
        internal Pose(Vector3 p, Vector3 r, float s) { Position = p; Rotation = r; Scale = s; }
    }
    /// <summary>
    /// Keyed by prefab name; most entries carry the EldeBex_ prefix, but the carrier and quiver
    /// keys do not.
    /// </summary>
    private static readonly Dictionary<string, Pose> Values = new()
    {
        { "JavelinCarrier", new Pose(new Vector3(0.06f, 0.00f, 0.19f), new Vector3(-13f, 0f, -5f), 1.00f) },
        { "EldeBex_ArmourFang", new Pose(new Vector3(0.03f, 0f, 0.07f), new Vector3(6f, 85f, 0f), 1.55f) },
        { "EldeBex_BeardedAxe", new Pose(new Vector3(0.02f, 0f, 0f), new Vector3(-6f, 0f, 0f), 1.08f) },
        { "EldeBex_BerserkerAxes", new Pose(new Vector3(0f, 0f, 0f), new Vector3(0f, 0f, 0f), 1f) },
        { "EldeBex_Bow", new Pose(new Vector3(0.02f, 0.01f, 0f), new Vector3(0f, 0f, -2f), 1.16f) },
        { "EldeBex_DaneAxe", new Pose(new Vector3(0f, -0.01f, 0f), new Vector3(0f, 0f, 0f), 1.14f) },
        { "EldeBex_KiteShield", new Pose(new Vector3(-0.05f, 0.09f, 0.07f), new Vector3(-30f, 20f, 35f), 1.25f) },
        { "EldeBex_Longsword", new Pose(new Vector3(0f, 0f, 0f), new Vector3(0f, 0f, 0f), 1.40f) },
        { "EldeBex_RoundShield", new Pose(new Vector3(0f, 0f, 0f), new Vector3(45f, 0f, 194f), 1.16f) },
        { "EldeBex_Spear", new Pose(new Vector3(0.03f, 0f, 0f), new Vector3(0f, 0f, 0f), 0.97f) },
        { "EldeBex_Sword", new Pose(new Vector3(0.02f, 0.01f, 0.01f), new Vector3(0f, 0f, 0f), 1.00f) },
        { "Quiver", new Pose(new Vector3(-0.31f, 0.08f, -0.115f), new Vector3(6f, 104f, 20f), 1.00f) }
    };
    /// <summary>
    /// Indexes the dictionary directly, so a key that is not in the table throws
    /// KeyNotFoundException. Lookup uses the default case-sensitive string comparison, so
    /// "eldebex_bow" would not match "EldeBex_Bow".
    /// </summary>
    internal static Pose For(string key) => Values[key];
}
