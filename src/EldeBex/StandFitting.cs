/*
 * Registry of display-stand poses keyed by stand model and weapon prefab. Each pose is looked up
 * from ApprovedStandFit when its target is first created. Initialize rebuilds the list for both
 * stand models and every weapon. Ensure avoids duplicate keys, and Find returns null for an
 * unknown key.
 */
using System.Collections.Generic;

namespace EldeBex {
    internal static class StandFitting {
        internal struct Pose { internal readonly UnityEngine.Vector3 Position, Rotation; internal readonly float Scale; internal Pose(UnityEngine.Vector3 p, UnityEngine.Vector3 r, float s) { Position = p; Rotation = r; Scale = s; } }
        internal sealed class Target {
            internal readonly string Key; internal readonly Pose Value;
            internal Target(string key) { Key = key; Value = ApprovedStandFit.For(key); }
        }
        internal static readonly List<Target> Targets = new List<Target>();
        internal static void Initialize(UnityEngine.GameObject host) { Targets.Clear(); foreach (string model in new[] { "itemstand", "itemstandh" }) foreach (var weapon in Weapons.All) Ensure(StandVisuals.Key(model, weapon.Prefab)); }
        /// <summary>
        /// A linear search by exact key.
        /// </summary>
        internal static Target Find(string key) { return Targets.Find(t => t.Key == key); }
        internal static Target Ensure(string key) {
            var existing = Find(key); if (existing != null) return existing;
            var created = new Target(key); Targets.Add(created); return created;
        }
    }
}
