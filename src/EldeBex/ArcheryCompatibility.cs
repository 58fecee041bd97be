/*
 * Connects to the Better Archery plugin when it is loaded. Harmony prefixes are attached to
 * several of its methods, found by reflection, so that quiver and carrier inventories and backpack
 * rows are left alone by its slot logic. Each prefix either lets the original run by returning
 * true, or skips it by returning false with __result already set.
 */
using System;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

namespace EldeBex;

internal static class ArcheryCompatibility
{
    /// <summary>
    /// Reflected handle to InventoryGui's field holding the inventory an item is being dragged
    /// from. It is read in both selection and drop prefixes.
    /// </summary>
    private static readonly FieldInfo DragInventory =
        typeof(InventoryGui).GetField("m_dragInventory", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
    /// <summary>
    /// Captured from BackpackBridge.BaseRows during Initialize. While it is null, the row-based
    /// checks are skipped.
    /// </summary>
    private static Func<Player, int> baseRows;

    internal static void Initialize(Harmony harmony)
    {
        // Nothing is patched, and nothing is logged, unless that plugin ID is registered with the
        // chainloader.
        if (!Chainloader.PluginInfos.TryGetValue("ishid4.mods.betterarchery", out var plugin)) return;
        var assembly = plugin.Instance.GetType().Assembly;
        baseRows = BackpackBridge.BaseRows;
        // Patch skips quietly when the named type or method is missing, so a renamed target in the
        // other plugin is simply left unpatched.
        Patch(harmony, assembly, "BetterArchery.InventoryGui_OnSelectedItem_Patch", "Prefix", "BeforeSelection");
        Patch(harmony, assembly, "BetterArchery.InventoryGui_OnDropOutside_Patch", "Prefix", "BeforeDropOutside");
        var type = assembly.GetType("BetterArchery.BetterArchery");
        var quiver = type == null ? null : AccessTools.Method(type, "IsQuiverSlot", new[] { typeof(int), typeof(int) });
        // The quiver-slot prefix depends on baseRows, so it is only attached when both the method
        // and the row source exist.
        if (quiver != null && baseRows != null)
            harmony.Patch(quiver, prefix: new HarmonyMethod(typeof(ArcheryCompatibility), nameof(BeforeQuiverSlot)));
        Plugin.Log.LogInfo("Better Archery bridge: protect NordeTor cells and allow EldeBex quiver transfers; no rows or saved items are resized.");
    }

    private static void Patch(Harmony h, Assembly assembly, string type, string name, string callback)
    {
        var t = assembly.GetType(type);
        var method = t == null ? null : AccessTools.Method(t, name);
        if (method != null)
            h.Patch(method, prefix: new HarmonyMethod(typeof(ArcheryCompatibility), callback));
    }

    /// <summary>
    /// Returns true when either inventory belongs to a NordeTor quiver or an EldeBex carrier. It
    /// also returns true when the target is the player's inventory, firstPackRow is positive and
    /// row is at or past it. Example: firstPackRow 4 gives true for row 5 and false for row 3.
    /// Passing -1, -1, false tests ownership only.
    /// </summary>
    internal static bool Bypass(Inventory target, Inventory source, int row, int firstPackRow, bool playerTarget) =>
        NordeTor.Quiver.Items.Owned(target) || NordeTor.Quiver.Items.Owned(source) ||
        EldeBex.Carrier.Items.Owned(target) || EldeBex.Carrier.Items.Owned(source) ||
        (playerTarget && firstPackRow > 0 && row >= firstPackRow);

    private static bool BeforeSelection(object[] __args, ref bool __result)
    {
        // The arguments are read by position: index 0 is the GUI, 1 the grid, and 3 the grid
        // position.
        if (__args.Length < 4) return true;
        var gui = __args[0] as InventoryGui;
        var grid = __args[1] as InventoryGrid;
        if (!gui || !grid) return true;
        var target = grid.GetInventory();
        var source = DragInventory.GetValue(gui) as Inventory;
        // The first pass checks inventory ownership alone. Only when that fails is the row tested,
        // below.
        if (Bypass(target, source, -1, -1, false)) { __result = true; return false; }
        var player = Player.m_localPlayer;
        // The row test applies only to the local player's own inventory. It uses the clicked
        // cell's y as the row.
        if (player && baseRows != null && ReferenceEquals(target, player.GetInventory()) && __args[3] is Vector2i pos &&
            Bypass(target, source, pos.y, baseRows(player), true))
        {
            __result = true; return false;
        }
        return true;
    }

    /// <summary>
    /// Skips Better Archery's drop-outside handling, and reports success, whenever the dragged item
    /// comes from a quiver or carrier inventory.
    /// </summary>
    private static bool BeforeDropOutside(ref bool __result)
    {
        var gui = InventoryGui.instance;
        if (gui && (NordeTor.Quiver.Items.Owned(DragInventory.GetValue(gui) as Inventory) || EldeBex.Carrier.Items.Owned(DragInventory.GetValue(gui) as Inventory)))
        {
            __result = true;
            return false;
        }
        return true;
    }

    private static bool BeforeQuiverSlot(int __0, int __1, ref bool __result)
    {
        var player = Player.m_localPlayer;
        // Rows at or past the base row count are reported as not quiver slots. Smaller rows fall
        // through to the original check.
        if (player && baseRows != null && __1 >= baseRows(player)) { __result = false; return false; }
        return true;
    }
}
