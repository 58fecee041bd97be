/*
 * Replaces upgrades of items that WeaponQuality.Is accepts, at quality 10 or more, with a
 * chance-based roll at a station whose m_upgrader is set, and each roll consumes one battle idol.
 * PotentialRefundSpace rewrites the empty-slot check in OnCraftPressed so an owned item upgraded
 * in place needs no free slot. PotentialUpgrades takes over DoCrafting for these items, and
 * PotentialOddsDisplay writes the odds into the recipe panel. All three read PotentialRules, so
 * the roll and the shown percentages come from the same formulas.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
namespace EldeBex
{
    [HarmonyPatch(typeof(InventoryGui), "OnCraftPressed")]
    internal static class PotentialRefundSpace
    {
        static readonly FieldInfo CraftItem = typeof(InventoryGui).GetField("m_craftUpgradeItem", BindingFlags.Instance | BindingFlags.NonPublic);
        static readonly MethodInfo EmptySlots = typeof(Inventory).GetMethod("GetEmptySlots");
        static readonly MethodInfo Replacement = typeof(PotentialRefundSpace).GetMethod("CountForUpgrade", BindingFlags.Static | BindingFlags.NonPublic);
        static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            return SpaceCode(instructions);
        }
        /// <summary>
        /// Each GetEmptySlots call already has the inventory on the stack. The call becomes
        /// ldarg.0, ldfld m_craftUpgradeItem and a call to CountForUpgrade(inventory, item), which
        /// also returns an int. Reusing the original instruction object keeps any labels attached
        /// to it.
        /// </summary>
        internal static IEnumerable<CodeInstruction> SpaceCode(IEnumerable<CodeInstruction> instructions)
        {
            int sites = 0;
            foreach(CodeInstruction instruction in instructions)
            {
                if(instruction.operand is MethodInfo method && method == EmptySlots)
                {
                    ++sites;
                    instruction.opcode = OpCodes.Ldarg_0;
                    instruction.operand = null;
                    yield return instruction;
                    yield return new CodeInstruction(OpCodes.Ldfld, CraftItem);
                    yield return new CodeInstruction(OpCodes.Call, Replacement);
                }
                else
                {
                    yield return instruction;
                }
            }
            // This is checked only after the whole body has been yielded, so zero or several
            // matches make patching throw instead of leaving a partial rewrite.
            if(sites != 1)throw new InvalidOperationException("Expected one native Forge of Potential refund-space check, found " + sites);
        }
        /// <summary>
        /// Other items get the plain empty-slot count. A weapon in the local player's own
        /// inventory, at an upgrader station and at quality 10 or more, reports int.MaxValue free
        /// slots so the refund-space check never blocks the in-place upgrade.
        /// </summary>
        internal static int CountForUpgrade(Inventory inventory, ItemDrop.ItemData item)
        {
            bool arsenal = WeaponQuality.Is(item);
            if(!arsenal)return inventory.GetEmptySlots();
            Player player = Player.m_localPlayer;
            CraftingStation station = player ? player.GetCurrentCraftingStation() : null;
            bool owned = player && inventory == player.GetInventory() && inventory.ContainsItem(item);
            return PotentialRules.AvailableSlots(arsenal, station && station.m_upgrader, owned, item.m_quality, () => inventory.GetEmptySlots());
        }
    }
    internal static class PotentialScaling
    {
        /// <summary>
        /// Grows by a factor of 1.05 per level above 10, up to a fixed ceiling: quality 12 gives
        /// 1.1025, and quality 10 or less gives 1.
        /// </summary>
        internal static float Factor(int quality) { return (float)Math.Min(8.3076744784797085e+34, Math.Pow(1.05, Math.Max(0L, quality - 10L))); }
    }
    internal static class PotentialRules
    {
        internal static bool VisibleAtForge(bool arsenal, bool potential, bool hasItem, int quality) { return !arsenal || !potential || (hasItem && quality >= 10); }
        internal static bool InPlace(bool arsenal, bool potential, bool owned, int quality) { return arsenal && potential && owned && quality >= 10; }
        internal static int AvailableSlots(bool arsenal, bool potential, bool owned, int quality, Func<int> count)
        {
            return InPlace(arsenal, potential, owned, quality) ? int.MaxValue : count();
        }
        /// <summary>
        /// Falls linearly from 0.99 at target 11 to 0.30 at target 20 and stays there; target 15
        /// gives about 0.683.
        /// </summary>
        internal static double Success(int target) { return 0.99 - 0.69 * Math.Min(1d, Math.Max(0d, (target - 11) / 9d)); }
        /// <summary>
        /// Rises from 0.05 at target 11 to 0.30 at target 100; target 56 gives about 0.176.
        /// </summary>
        internal static double Downgrade(int target) { return 0.05 + 0.25 * Math.Min(1d, Math.Max(0d, (target - 11) / 89d)); }
        internal static float StatFactor(int quality) { return PotentialScaling.Factor(quality); }
        /// <summary>
        /// The second roll matters only after the first fails: at target 11, rolls of 0.995 and
        /// 0.03 give -1.
        /// </summary>
        internal static int Resolve(int target, double successRoll, double downgradeRoll)
        {
            if(successRoll < Success(target))return 1;
            return downgradeRoll < Downgrade(target) ? -1 : 0;
        }
        /// <summary>
        /// The result is computed first, and the item changes only if consume succeeds; durability
        /// is cut down to the new maximum.
        /// </summary>
        internal static bool Commit(ItemDrop.ItemData item, int outcome, ItemDrop.ItemData.SharedData shared, bool cheatedIdol, Func<bool> consume)
        {
            int result = Result(item.m_quality, outcome);
            if(!consume())return false;
            item.m_quality = result;
            item.m_shared = shared;
            item.m_cheated |= cheatedIdol;
            item.m_durability = Math.Min(item.m_durability, item.GetMaxDurability());
            return true;
        }
        /// <summary>
        /// A success stops at int.MaxValue and a downgrade has a floor of 1; from level 10, outcome
        /// -1 gives 9.
        /// </summary>
        internal static int Result(int old, int outcome)
        {
            return outcome > 0 ? (old == int.MaxValue ? old : old + 1) : outcome < 0 ? Math.Max(1, old - 1) : old;
        }
    }

    [HarmonyPatch(typeof(InventoryGui), "DoCrafting")]
    internal static class PotentialUpgrades
    {
        const BindingFlags Fields = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;
        static readonly MethodInfo Setup = typeof(Humanoid).GetMethod("SetupEquipment", Fields);
        static readonly MethodInfo UpdatePanel = typeof(InventoryGui).GetMethod("UpdateCraftingPanel", Fields);
        /// <summary>
        /// Returning false replaces the game's crafting. True is returned only for items
        /// WeaponQuality.Is rejects, a missing player, or upgrades below 10 away from an upgrader
        /// station.
        /// </summary>
        [HarmonyPriority(Priority.High)]
        static bool Prefix(InventoryGui __instance, Player __0, Recipe ___m_craftRecipe, ItemDrop.ItemData ___m_craftUpgradeItem)
        {
            ItemDrop.ItemData item = ___m_craftUpgradeItem;
            if(!WeaponQuality.Is(item) || !__0)return true;
            string quest;
            if(!Quenching.CanUpgrade(item, out quest)){__0.Message(MessageHud.MessageType.Center, quest);return false;}
            CraftingStation station = __0.GetCurrentCraftingStation();
            bool potential = station && station.m_upgrader;
            if(!potential && item.m_quality < 10)return true;
            // Level 10 or more away from the forge, or under 10 at it, is refused with a message.
            if(!potential || item.m_quality < 10){__0.Message(MessageHud.MessageType.Center, potential ? "Reach level 10 at the normal crafting station first." : "Further upgrades require the Forge of Potential.");return false;}
            if(item.m_quality == int.MaxValue || !___m_craftRecipe || !___m_craftRecipe.m_item || ___m_craftRecipe.m_item.gameObject.name != item.m_dropPrefab.name)return false;
            if(__0.IsDead() || __0.IsTeleporting() || !station.InUseDistance(__0) || !station.CheckUsable(__0, true))return false;
            Inventory inventory = __0.GetInventory();
            if(!inventory.ContainsItem(item))return false;
            // The idol depends on the target level; the first non-empty matching stack in
            // inventory order is used.
            int target = item.m_quality + 1;
            string idolName = ApprovedCosts.Idol(target);
            ItemDrop.ItemData idol = null;
            foreach(ItemDrop.ItemData candidate in inventory.GetAllItems())
                if(candidate.m_dropPrefab && candidate.m_dropPrefab.name == idolName && candidate.m_stack > 0){idol = candidate;break;}
            if(idol == null){__0.Message(MessageHud.MessageType.Center, "Missing the battle idol required for level " + target + ".");return false;}
            int outcome = PotentialRules.Resolve(target, UnityEngine.Random.value, UnityEngine.Random.value);
            int result = PotentialRules.Result(item.m_quality, outcome);
            // Shared data is fetched before anything is consumed, so a missing entry aborts with
            // the idol kept. Commit then recomputes the same result from the unchanged quality.
            ItemDrop.ItemData.SharedData shared = WeaponQuality.SharedForQuality(item, result);
            if(shared == null)return false;
            if(!PotentialRules.Commit(item, outcome, shared, idol.m_cheated, () => inventory.RemoveItem(idol, 1)))return false;
            InventoryRefresh.Notify(inventory);
            Setup.Invoke(__0, null);
            __0.Message(MessageHud.MessageType.Center, outcome > 0 ? "Upgrade successful: level " + result : outcome < 0 ? "Upgrade failed: reduced to level " + result : "Upgrade unsuccessful: level unchanged.");
            Plugin.Log.LogInfo("Forge of Potential: " + item.m_dropPrefab.name + " target " + target + ", outcome " + outcome + ", resulting level " + result);
            UpdatePanel.Invoke(__instance, new object[]{false});
            return false;
        }
    }
    /// <summary>
    /// Patched from Install under its own Harmony id, so UnpatchSelf in the catch or in Dispose
    /// removes only this postfix.
    /// </summary>
    internal static class PotentialOddsDisplay
    {
        static readonly FieldInfo SelectedRecipe = typeof(InventoryGui).GetField("m_selectedRecipe", BindingFlags.Instance | BindingFlags.NonPublic);
        static readonly PropertyInfo SelectedItem = SelectedRecipe.FieldType.GetProperty("ItemData");
        static Harmony optional;
        internal static void Install()
        {
            optional = new Harmony("Evtemex.EldeBex.Odds");
            try
            {
                optional.Patch(AccessTools.Method(typeof(InventoryGui), "UpdateRecipe"), postfix: new HarmonyMethod(typeof(PotentialOddsDisplay), "Postfix"));
            }
            catch(Exception ex)
            {
                optional.UnpatchSelf();
                Plugin.Log.LogError("Potential odds text disabled; core item/storage hooks remain active. " + ex);
            }
        }
        internal static void Dispose(){optional?.UnpatchSelf();}
        static void Postfix(InventoryGui __instance, Player __0, TMP_Text ___m_itemCraftType)
        {
            if(!__0||!___m_itemCraftType)return;
            CraftingStation station=__0.GetCurrentCraftingStation();
            if(!station||!station.m_upgrader)return;
            ItemDrop.ItemData item=SelectedItem.GetValue(SelectedRecipe.GetValue(__instance))as ItemDrop.ItemData;
            if(!WeaponQuality.Is(item))return;
            if(item.m_quality<10){___m_itemCraftType.text="Reach level 10 at the normal crafting station first.";return;}
            if(item.m_quality==int.MaxValue){___m_itemCraftType.text="Maximum supported item level reached.";return;}
            int target=item.m_quality+1;
            // failure is a failed roll followed by a downgrade, as in Resolve: at target 11 this
            // is 0.01 × 0.05 = 0.05%, leaving 0.95% unchanged.
            double success=PotentialRules.Success(target), failure=(1-success)*PotentialRules.Downgrade(target);
            ___m_itemCraftType.text=string.Format("Success {0:0.00}% | Unchanged {1:0.00}% | Lose 1 level {2:0.00}%\nConsumes one battle idol. Item cannot be destroyed.",success*100,(1-success-failure)*100,failure*100);
        }
    }
}
