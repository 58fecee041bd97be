/*
 * Registers every Harmony patch the carrier needs, sending calls on game methods in Humanoid,
 * InventoryGui, InventoryGrid, Inventory, Player and ItemDrop.ItemData to handlers in Items or
 * Panel. Single methods go through Hook, which resolves the target by name and attaches an
 * optional prefix and postfix. Overloaded Inventory methods are found by scanning the declared
 * methods, so every matching overload is patched. Any exception here propagates to
 * Plugin.Initialize, which removes all patches.
 */
using HarmonyLib;
using System;

namespace EldeBex.Carrier;

internal static class Hooks {
  internal static void Patch(Harmony h) {
    Hook(h, typeof(Humanoid), "UseItem", typeof(Items), nameof(Items.Use));
    Hook(h, typeof(Humanoid), "EquipItem", typeof(Items), nameof(Items.Equip));
    Hook(h, typeof(Humanoid), "UnequipItem", typeof(Items), nameof(Items.Unequip));
    // Only a postfix is attached here, because the prefix argument is null.
    Hook(h, typeof(Humanoid), "IsItemEquiped", typeof(Items), null, nameof(Items.IsEquipped));
    Hook(h, typeof(InventoryGui), "DoCrafting", typeof(Items), nameof(Items.BeforeCraft), nameof(Items.AfterCraft));
    Hook(h, typeof(InventoryGrid), "DropItem", typeof(Panel), nameof(Panel.Drop));
    // Patches each AddItem or CanAddItem overload that returns bool; overloads with any other
    // return type are skipped.
    foreach (var method in AccessTools.GetDeclaredMethods(typeof(Inventory)))
      if (method.Name is "AddItem" or "CanAddItem" && method.ReturnType == typeof(bool))
        h.Patch(method, prefix: new(typeof(Items), nameof(Items.AllowAdd)));
    Hook(h, typeof(Player), "Save", typeof(Items), nameof(Items.Flush));
    Hook(h, typeof(Player), "CreateTombStone", typeof(Items), nameof(Items.Death));
    Hook(h, typeof(Player), "UseHotbarItem", typeof(Items), nameof(Items.Hotbar));
    // Only Load overloads whose first parameter is a ZPackage get the Loaded postfix.
    foreach (var method in AccessTools.GetDeclaredMethods(typeof(Inventory)))
      if (method.Name == "Load" && method.GetParameters().Length != 0 && method.GetParameters()[0].ParameterType == typeof(ZPackage))
        h.Patch(method, postfix: new(typeof(Items), nameof(Items.Loaded)));
    h.Patch(AccessTools.Method(typeof(ItemDrop.ItemData), "GetWeight", new[] { typeof(int) }), postfix: new(typeof(Items), nameof(Items.Weight)));
  }

  static void Hook(Harmony h, Type type, string method, Type patch, string prefix = null, string postfix = null) {
    // A missing target throws instead of returning silently, so the whole patch set fails
    // together.
    var target = AccessTools.Method(type, method) ?? throw new MissingMethodException(type.Name, method);
    // Prefixes get Priority.First so they run ahead of prefixes at default priority; postfixes
    // keep the default.
    h.Patch(target,
      prefix: prefix == null ? null : new(patch, prefix) { priority = Priority.First },
      postfix: postfix == null ? null : new(patch, postfix));
  }
}
