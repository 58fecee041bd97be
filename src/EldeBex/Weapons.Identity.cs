/*
 * Reads and writes the weapon id marker in an item's custom data, and restores an item's drop
 * prefab from that id through ObjectDB. It also runs the quiver and carrier decorators over an
 * inventory when their plugins are loaded. Two Harmony postfixes pass WeaponQuality a dropped item
 * once it has loaded, and ObjectDB once its registers are rebuilt.
 */
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;

namespace EldeBex;

internal static class ItemIdentity
{
    internal const string WeaponMarker = "EldeBex.Item.v1";

    internal static string MarkedWeapon(Dictionary<string, string> data)
    {
        // Data that carries a quiver or carrier key yields null even when the weapon marker is
        // present, so those items are not treated as weapons here.
        if (data is null ||
            data.ContainsKey("NordeTor.Quiver.Item.v1") ||
            data.ContainsKey("EldeBex.Carrier.Item.v1"))
        {
            return null;
        }
        return data.TryGetValue(WeaponMarker, out var id) && Weapons.Find(id) is not null
            ? id
            : null;
    }

    internal static void Stamp(ItemDrop.ItemData item, string id)
    {
        // An id that Weapons.Find does not know is never stamped.
        if (item is null || Weapons.Find(id) is null) return;
        item.m_customData ??= new Dictionary<string, string>();
        item.m_customData[WeaponMarker] = id;
    }

    internal static void RestorePrefab(ItemDrop.ItemData item)
    {
        var id = MarkedWeapon(item?.m_customData);
        if (id is null || !ObjectDB.instance) return;
        var prefab = ObjectDB.instance.GetItemPrefab(id);
        if (!prefab || item.m_dropPrefab == prefab) return;
        item.m_dropPrefab = prefab;
    }

    internal static void DecorateAccessories(Inventory inventory)
    {
        if (inventory is null) return;
        foreach (var item in inventory.GetAllItems())
        {
            if (NordeTor.Quiver.Plugin.Instance != null) NordeTor.Quiver.Items.Decorate(item);
            if (Carrier.Plugin.Instance != null) Carrier.Items.Decorate(item);
        }
    }
}

[HarmonyPatch(typeof(ItemDrop), nameof(ItemDrop.LoadFromZDO))]
internal static class IdentityDroppedItemLoaded
{
    private static void Postfix(ItemDrop.ItemData __0)
    {
        WeaponQuality.Refresh(__0);
    }
}

[HarmonyPatch(typeof(ObjectDB), nameof(ObjectDB.UpdateRegisters))]
internal static class QualityRegistersRebuilt
{
    private static void Postfix(ObjectDB __instance)
    {
        WeaponQuality.RegisterVariants(__instance);
    }
}
