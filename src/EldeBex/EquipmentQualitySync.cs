/*
 * Forces the visible equipment model to reload when only the quality of one of this mod's items
 * changes. A set of prefab hashes for every defined weapon is built once, and four Harmony
 * prefixes on the VisEquipment slot setters ask NeedsRefresh whether the incoming item matches the
 * cached hash but carries a different quality. When it does, the prefix zeroes the cached hash, so
 * the setter sees the slot as changed.
 */
using System.Collections.Generic;
using HarmonyLib;

namespace EldeBex
{
    internal static class EquipmentQualitySync
    {
        private static readonly HashSet<int> hashes = BuildHashes();

        private static HashSet<int> BuildHashes()
        {
            HashSet<int> result = new HashSet<int>();
            foreach (WeaponDefinition item in Weapons.All) result.Add(PrefabHash.Of(item.Prefab));
            return result;
        }

        internal static bool NeedsRefresh(int hash, int previousHash, int quality, int previousQuality)
        {
            // Zero is excluded as an empty slot. Example: hash 123 cached with quality 2 and set
            // again with quality 3 returns true when 123 is in the set; a different hash already
            // counts as a change on its own.
            return hash != 0 && hash == previousHash && quality != previousQuality && hashes.Contains(hash);
        }
    }

    // VisEquipment skips re-equipping while the cached item hash is unchanged.
    // Clearing the cached hash for this mod's items forces a reload when only
    // the item's quality differs.
    [HarmonyPatch(typeof(VisEquipment), "SetRightItem")]
    internal static class SyncRightQuality
    {
        private static void Prefix(int __0, int __1, ref int ___m_rightItem, int ___m_rightItemQuality)
        {
            if (EquipmentQualitySync.NeedsRefresh(__0, ___m_rightItem, __1, ___m_rightItemQuality)) ___m_rightItem = 0;
        }
    }

    [HarmonyPatch(typeof(VisEquipment), "SetLeftItem")]
    internal static class SyncLeftQuality
    {
        /// <summary>
        /// In the left-hand setters the quality argument is at index 2 rather than 1.
        /// </summary>
        private static void Prefix(int __0, int __2, ref int ___m_leftItem, int ___m_leftItemQuality)
        {
            if (EquipmentQualitySync.NeedsRefresh(__0, ___m_leftItem, __2, ___m_leftItemQuality)) ___m_leftItem = 0;
        }
    }

    [HarmonyPatch(typeof(VisEquipment), "SetRightBackItem")]
    internal static class SyncRightBackQuality
    {
        private static void Prefix(int __0, int __1, ref int ___m_rightBackItem, int ___m_rightBackItemQuality)
        {
            if (EquipmentQualitySync.NeedsRefresh(__0, ___m_rightBackItem, __1, ___m_rightBackItemQuality)) ___m_rightBackItem = 0;
        }
    }

    [HarmonyPatch(typeof(VisEquipment), "SetLeftBackItem")]
    internal static class SyncLeftBackQuality
    {
        private static void Prefix(int __0, int __2, ref int ___m_leftBackItem, int ___m_leftBackItemQuality)
        {
            if (EquipmentQualitySync.NeedsRefresh(__0, ___m_leftBackItem, __2, ___m_leftBackItemQuality)) ___m_leftBackItem = 0;
        }
    }
}
