/*
 * Lets Attack draw ammo from a separate quiver inventory for the local player. Patch hooks four
 * Attack methods. A transpiler swaps each Humanoid.GetInventory call for InventoryFor, which
 * returns the quiver when the chosen ammo lives there. On all methods but FindAmmo, a prefix first
 * equips that ammo through Prepare. The choice prefers the selected ammo, then the first match in
 * the quiver's first three slots of row 0. Each entry point does nothing when BetterArcheryLoaded
 * is set.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;
namespace NordeTor.Quiver
{
    internal static class Ammo
    {
        private const BindingFlags Instance = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
        /// <summary>
        /// Returns true only for an ammo-type item with a positive stack whose ammo type equals a
        /// non-empty required type; a null item or missing shared data gives false.
        /// </summary>
        internal static bool Matches(ItemDrop.ItemData item, string required) { return item?.m_shared != null && item.m_stack > 0 && item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Ammo && !string.IsNullOrEmpty(required) && item.m_shared.m_ammoType == required; }
        internal static ItemDrop.ItemData Choose(ItemDrop.ItemData selected, Inventory player, Inventory quiver, string required)
        {
            // The selected item wins only while it is still in either inventory, so a stale
            // reference is skipped.
            if (Matches(selected, required) && (player.ContainsItem(selected) || quiver.ContainsItem(selected))) return selected;
            // Searches slots (0,0) to (2,0) in order and returns null when none match.
            for (int j = 0; j < 3; j++)
            {
                ItemDrop.ItemData item = quiver.GetItemAt(j, 0);
                if (Matches(item, required)) return item;
            }
            return null;
        }
        private static ItemDrop.ItemData Candidate(Humanoid character, ItemDrop.ItemData weapon)
        {
            if (EldeBex.ArcheryFeatures.BetterArcheryLoaded) return null;
            Items.State state = Items.Active;
            // Returns null unless the character is the local player, the quiver state is active
            // and valid, and Items.ArrowType accepts the weapon's ammo type; callers then fall
            // back to default behaviour.
            if (character == null || character != Player.m_localPlayer || state == null || !state.Valid || !Items.ArrowType(weapon?.m_shared?.m_ammoType)) return null;
            return Choose(character.GetAmmoItem(), character.GetInventory(), state.Inventory, weapon.m_shared.m_ammoType);
        }
        internal static Inventory InventoryFor(Humanoid character, ItemDrop.ItemData weapon)
        {
            if (EldeBex.ArcheryFeatures.BetterArcheryLoaded) return character.GetInventory();
            ItemDrop.ItemData item = Candidate(character, weapon);
            return item != null && Items.Active.Inventory.ContainsItem(item) ? Items.Active.Inventory : character.GetInventory();
        }
        internal static void Prepare(Humanoid character, ItemDrop.ItemData weapon)
        {
            if (EldeBex.ArcheryFeatures.BetterArcheryLoaded) return;
            ItemDrop.ItemData item = Candidate(character, weapon);
            // Assigns the ammo only when it is not already the equipped ammo item.
            if (item != null && Items.Active.Inventory.ContainsItem(item) && (character.GetAmmoItem() != item || !item.m_equipped)) Items.AssignAmmo(character, item);
        }
        /// <summary>
        /// __0 and __1 are Harmony's positional argument names, so they receive the patched
        /// method's first two arguments.
        /// </summary>
        private static void PrepareStatic(Humanoid __0, ItemDrop.ItemData __1) { Prepare(__0, __1); }
        private static void PrepareUse(Attack __instance)
        {
            if (EldeBex.ArcheryFeatures.BetterArcheryLoaded) return;
            // The character and weapon come from the Attack's private fields through reflection.
            Prepare(Character.GetValue(__instance) as Humanoid, Weapon.GetValue(__instance) as ItemDrop.ItemData);
        }
        private static IEnumerable<CodeInstruction> StaticCode(IEnumerable<CodeInstruction> instructions) { return InventoryCode(instructions, false); }
        private static IEnumerable<CodeInstruction> InstanceCode(IEnumerable<CodeInstruction> instructions) { return InventoryCode(instructions, true); }
        /// <summary>
        /// The Humanoid is already on the stack at each GetInventory call. The call instruction
        /// becomes a load of the weapon: argument 1, or for instance methods `this` followed by
        /// m_weapon. InventoryFor then consumes both and leaves an Inventory. Reusing the original
        /// instruction keeps its labels and blocks.
        /// </summary>
        internal static IEnumerable<CodeInstruction> InventoryCode(IEnumerable<CodeInstruction> instructions, bool instance)
        {
            MethodInfo getInventory = typeof(Humanoid).GetMethod("GetInventory");
            MethodInfo replacement = typeof(Ammo).GetMethod("InventoryFor", BindingFlags.Static | BindingFlags.NonPublic);
            foreach (CodeInstruction instruction in instructions)
            {
                if (instruction.operand is MethodInfo method && method == getInventory)
                {
                    instruction.opcode = instance ? OpCodes.Ldarg_0 : OpCodes.Ldarg_1;
                    instruction.operand = null;
                    yield return instruction;
                    if (instance) yield return new CodeInstruction(OpCodes.Ldfld, Weapon);
                    yield return new CodeInstruction(OpCodes.Call, replacement);
                }
                else yield return instruction;
            }
        }
        internal static void Patch(Harmony harmony)
        {
            if (EldeBex.ArcheryFeatures.BetterArcheryLoaded) return;
            foreach (string name in new[] { "FindAmmo", "HaveAmmo", "EquipAmmoItem", "UseAmmo" })
            {
                bool use = name == "UseAmmo";
                MethodInfo method = typeof(Attack).GetMethod(name, Instance | BindingFlags.Static);
                if (method == null) throw new MissingMethodException(typeof(Attack).FullName, name);
                // FindAmmo gets only the transpiler. The others also get Prepare as a
                // first-priority prefix. A missing method throws above.
                harmony.Patch(method, prefix: name == "FindAmmo" ? null : new HarmonyMethod(typeof(Ammo), use ? "PrepareUse" : "PrepareStatic") { priority = Priority.First }, transpiler: new HarmonyMethod(typeof(Ammo), use ? "InstanceCode" : "StaticCode"));
            }
        }
        private static readonly FieldInfo Character = typeof(Attack).GetField("m_character", Instance);
        private static readonly FieldInfo Weapon = typeof(Attack).GetField("m_weapon", Instance);
    }
}
