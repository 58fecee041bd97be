/*
 * Registers Harmony patches that route inventory, equipment, crafting, saving, death and hotbar
 * calls through the Items and Panel handlers, then passes the same Harmony instance to Ammo.Patch.
 * Named single methods go through Hook. Overload families are matched by name and signature, so
 * every matching overload is patched.
 */
using HarmonyLib;
using System;
using static ItemDrop.ItemData;

namespace NordeTor.Quiver
{
  internal static class Hooks
  {
    internal static void Patch(Harmony h)
    {
      Hook(h, typeof(Humanoid), "UseItem", typeof(Items), "Use");
      Hook(h, typeof(Humanoid), "EquipItem", typeof(Items), "Equip");
      Hook(h, typeof(Humanoid), "UnequipItem", typeof(Items), "Unequip");
      Hook(h, typeof(Humanoid), "IsItemEquiped", typeof(Items), null, "IsEquipped");
      Hook(h, typeof(InventoryGui), "DoCrafting", typeof(Items), "BeforeCraft", "AfterCraft");
      Hook(h, typeof(InventoryGrid), "DropItem", typeof(Panel), "Drop");
      // Every declared AddItem or CanAddItem overload that returns bool gets AllowAdd as a prefix.
      // This bypasses Hook, so it runs at default priority.
      foreach (var m in AccessTools.GetDeclaredMethods(typeof(Inventory)))
        if ((m.Name == "AddItem" || m.Name == "CanAddItem") && m.ReturnType == typeof(bool))
          h.Patch(m, new HarmonyMethod(typeof(Items), nameof(Items.AllowAdd)));
      Hook(h, typeof(Player), "Save", typeof(Items), "Flush");
      Hook(h, typeof(Player), "CreateTombStone", typeof(Items), "Death");
      Hook(h, typeof(Player), "UseHotbarItem", typeof(Items), "Hotbar");
      foreach (var m in AccessTools.GetDeclaredMethods(typeof(Inventory)))
        if (m.Name == "Load" && m.GetParameters().Length > 0 && m.GetParameters()[0].ParameterType == typeof(ZPackage))
          h.Patch(m, postfix: new HarmonyMethod(typeof(Items), nameof(Items.Loaded)));
      h.Patch(
        AccessTools.Method(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetWeight), new[] { typeof(int) }),
        postfix: new HarmonyMethod(typeof(Items), nameof(Items.Weight)));
      Ammo.Patch(h);
    }

    private static void Hook(Harmony h, Type type, string method, Type patch, string prefix = null, string postfix = null)
    {
      // A missing target method throws rather than being skipped. Prefixes get Priority.First so
      // they run ahead of other prefixes, while postfixes keep default priority.
      var original = AccessTools.Method(type, method) ?? throw new MissingMethodException(type.Name, method);
      h.Patch(original,
        prefix == null ? null : new HarmonyMethod(patch, prefix) { priority = Priority.First },
        postfix == null ? null : new HarmonyMethod(patch, postfix));
    }
  }
}
