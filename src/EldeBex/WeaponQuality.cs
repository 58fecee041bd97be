/*
 * Gives the custom weapons ten or more quality levels by building one shared-data object per
 * quality, plus a pick-face copy for ArmourFang, and swapping each item's shared data to the copy
 * matching its quality. Configure must run first for a weapon, because it stores the canonical
 * quality-1 data in states and every later lookup depends on that. Track records the costs and
 * station levels that the GetAmount and GetRequiredStationLevel prefixes answer from. The other
 * patches call Refresh after inventory changes, item spawns and crafting, and give tooltips a
 * quality-matched copy.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace EldeBex;

internal static class WeaponQuality
{
    /// <summary>
    /// Holds the weapon kind and resource prefab name of one recipe requirement, the two keys
    /// ApprovedCosts needs to price it at each quality.
    /// </summary>
    sealed class Cost
    {
        internal string Kind = "";
        internal string Prefab = "";
    }

    /// <summary>
    /// Per-weapon cache holding the canonical quality-1 shared data, the prefab it belongs to, and
    /// built variants. Variants are keyed by quality shifted left once, with the low bit set for
    /// ArmourFang's pick face.
    /// </summary>
    sealed class State
    {
        internal WeaponDefinition Definition = null!;
        internal GameObject Prefab = null!;
        internal ItemDrop.ItemData.SharedData Canonical = null!;
        internal readonly Dictionary<long, ItemDrop.ItemData.SharedData> Variants = new();
    }

    internal static WeaponDefinition? Definition(ItemDrop.ItemData? item)
    {
        if (item is null || !item.m_dropPrefab) return null;
        return Weapons.Find(item.m_dropPrefab.name);
    }

    internal static bool Is(ItemDrop.ItemData? item) => Definition(item) is not null;

    internal static void Configure(ItemDrop.ItemData.SharedData shared, GameObject source, WeaponDefinition d)
    {
        // Stats grow over nine steps from quality 1 to 10, so each per-level value is (end -
        // start) / 9. For the Dane axe, 115 to 300 gives about 20.56 per level, and 115 + 9 ×
        // 20.56 reaches 300.
        shared.m_maxQuality = 10;
        shared.m_scaleByQuality = 0;
        if (AxeHarvesting.IsAxe(d.Prefab)) shared.m_toolTier = AxeHarvesting.Tier(1, 1);
        if (d.DamageStart.HasValue && d.DamageEnd.HasValue)
        {
            var snapshot = shared.m_damages;
            var per = shared.m_damagesPerLevel;
            // Only chop and pickaxe damage carry over from the template. Every other type is
            // cleared, then exactly one of blunt, pierce or slash gets the weapon's damage, with
            // blunt taking precedence over pierce.
            shared.m_damages = new HitData.DamageTypes { m_chop = snapshot.m_chop, m_pickaxe = snapshot.m_pickaxe };
            shared.m_damagesPerLevel = new HitData.DamageTypes { m_chop = per.m_chop, m_pickaxe = per.m_pickaxe };
            if (d.Blunt)
            {
                shared.m_damages.m_blunt = d.DamageStart.Value;
                shared.m_damagesPerLevel.m_blunt = (d.DamageEnd.Value - d.DamageStart.Value) / 9;
            }
            else if (d.Pierce)
            {
                shared.m_damages.m_pierce = d.DamageStart.Value;
                shared.m_damagesPerLevel.m_pierce = (d.DamageEnd.Value - d.DamageStart.Value) / 9;
            }
            else
            {
                shared.m_damages.m_slash = d.DamageStart.Value;
                shared.m_damagesPerLevel.m_slash = (d.DamageEnd.Value - d.DamageStart.Value) / 9;
            }
        }
        if (d.BlockStart.HasValue && d.BlockEnd.HasValue)
        {
            shared.m_blockPower = d.BlockStart.Value;
            shared.m_blockPowerPerLevel = (d.BlockEnd.Value - d.BlockStart.Value) / 9;
        }
        if (d.DurabilityStart.HasValue && d.DurabilityEnd.HasValue)
        {
            shared.m_maxDurability = d.DurabilityStart.Value;
            shared.m_durabilityPerLevel = (d.DurabilityEnd.Value - d.DurabilityStart.Value) / 9;
        }
        if (d.Knockback.HasValue) shared.m_attackForce = d.Knockback.Value;
        if (d.Weight.HasValue) shared.m_weight = d.Weight.Value;
        if (d.Movement.HasValue) shared.m_movementModifier = d.Movement.Value;
        if (d.Stamina.HasValue && shared.m_attack is not null) shared.m_attack.m_attackStamina = d.Stamina.Value;
        if (d.SecondaryStamina.HasValue && shared.m_secondaryAttack is not null)
            shared.m_secondaryAttack.m_attackStamina = d.SecondaryStamina.Value;
        // Parry bonus is set in steps that override one another: ProgressiveParry's 2, then
        // ParryStart, then FixedParry last, so a fixed value always wins.
        if (d.ProgressiveParry) shared.m_timedBlockBonus = 2;
        if (d.ParryStart.HasValue) shared.m_timedBlockBonus = d.ParryStart.Value;
        if (d.Backstab.HasValue) shared.m_backstabBonus = d.Backstab.Value;
        if (d.FixedParry.HasValue) shared.m_timedBlockBonus = d.FixedParry.Value;
        if (d.BlockForce.HasValue)
        {
            shared.m_deflectionForce = d.BlockForce.Value;
            shared.m_deflectionForcePerLevel = 0;
        }
        if (d.DrawDuration.HasValue && shared.m_attack is not null)
            shared.m_attack.m_drawDurationMin = d.DrawDuration.Value;
        if (d.DrawDrain.HasValue && shared.m_attack is not null)
            shared.m_attack.m_drawStaminaDrain = d.DrawDrain.Value;
        shared.m_name = d.Name;
        shared.m_description = d.Description;
        // Replacing the state discards any variants cached for this prefab, so they are rebuilt
        // from the new canonical data on next use.
        states[d.Prefab] = new State { Definition = d, Prefab = source, Canonical = shared };
    }

    internal static void Track(Recipe recipe, Piece.Requirement[] requirements, int station)
    {
        if (!recipe.m_item) return;
        var d = Weapons.Find(recipe.m_item.gameObject.name);
        if (d is null) return;
        // Only recipes whose output is a defined weapon are tracked.
        stations[recipe] = station;
        foreach (var requirement in requirements)
        {
            // ConditionalWeakTable's Add throws on an existing key, so any earlier entry is
            // removed first.
            costs.Remove(requirement);
            costs.Add(requirement, new Cost { Kind = d.Kind, Prefab = requirement.m_resItem.gameObject.name });
        }
    }

    internal static bool CostAmount(Piece.Requirement requirement, int quality, out int amount)
    {
        if (costs.TryGetValue(requirement, out var cost))
        {
            amount = ApprovedCosts.Amount(cost.Kind, cost.Prefab, quality);
            return true;
        }
        amount = 0;
        return false;
    }

    internal static bool Station(Recipe recipe, out int level)
    {
        return stations.TryGetValue(recipe, out level);
    }

    internal static void RegisterVariants(ObjectDB? db)
    {
        if (!db) return;
        // ObjectDB keeps its shared-data-to-prefab map in a non-public field that is read by
        // reflection; if it is absent or of another type, nothing is registered. Otherwise each
        // cached variant is mapped to its weapon's prefab, and re-adding existing entries only
        // overwrites them.
        var pool = AccessTools.Field(typeof(ObjectDB), "m_itemByData")
            ?.GetValue(db) as Dictionary<ItemDrop.ItemData.SharedData, GameObject>;
        if (pool is null) return;
        foreach (var state in states.Values)
            foreach (var shared in state.Variants.Values)
                if (shared is not null) pool[shared] = state.Prefab;
    }

    internal static void Refresh(ItemDrop.ItemData? item)
    {
        // Prefab identity is restored first because Definition finds the weapon through the item's
        // drop prefab name.
        ItemIdentity.RestorePrefab(item);
        var d = Definition(item);
        if (d is null || !states.ContainsKey(d.Prefab)) return;
        ItemIdentity.Stamp(item!, d.Prefab);
        item!.m_shared = SharedForQuality(item, item.m_quality)!;
        // Durability is clamped so it never exceeds the maximum of the variant just swapped in.
        item.m_durability = Mathf.Min(item.m_durability, item.GetMaxDurability());
    }

    /// <summary>
    /// Requirement costs are held weakly, so entries vanish once their requirement object is
    /// collected; stations and states keep strong references.
    /// </summary>
    static readonly ConditionalWeakTable<Piece.Requirement, Cost> costs = new();
    static readonly Dictionary<Recipe, int> stations = new();
    static readonly Dictionary<string, State> states = new();
    /// <summary>
    /// Object.MemberwiseClone is protected, so it is invoked by reflection. The copy is shallow, so
    /// reference members such as attack data stay shared with the canonical object.
    /// </summary>
    static readonly MethodInfo? clone = typeof(object).GetMethod("MemberwiseClone",
        BindingFlags.Instance | BindingFlags.NonPublic);

    internal static ItemDrop.ItemData.SharedData? SharedForQuality(ItemDrop.ItemData item, int quality)
    {
        var d = Definition(item);
        if (d is null || !states.TryGetValue(d.Prefab, out var state)) return null;
        // Quality 0 or below is treated as 1. For example, quality 7 gives key 14 for the hammer
        // face and 15 for ArmourFang's pick face, so the two faces cache separate variants.
        int displayQuality = Math.Max(1, quality);
        long key = ((long)displayQuality << 1) |
            (d.Kind == "ArmourFang" && ArmourFangMode.IsPick(item) ? 1L : 0L);
        state.Variants.TryGetValue(key, out var shared);
        if (shared is null)
        {
            shared = (ItemDrop.ItemData.SharedData)clone!.Invoke(state.Canonical, null);
            shared.m_name = SteelProgression.Name(d.Name, displayQuality);
            if (d.Kind == "Dane") shared.m_description = DaneProgression.Description(displayQuality);
            if (d.Kind == "Dane" || d.ProgressiveParry)
                shared.m_timedBlockBonus = SteelProgression.ParryBonus(displayQuality);
            if (d.ParryStart.HasValue) shared.m_timedBlockBonus = WeaponStatCurve.Parry(d, displayQuality);
            if (d.FixedParry.HasValue) shared.m_timedBlockBonus = d.FixedParry.Value;
            if (d.KnockbackEnd.HasValue) shared.m_attackForce = WeaponStatCurve.Knockback(d, displayQuality);
            if (d.MovementEnd.HasValue) shared.m_movementModifier = WeaponStatCurve.Movement(d, displayQuality);
            // A weapon with only BlockEnd keeps the template's block power below quality 10 and
            // switches to a flat BlockEnd at exactly 10.
            if (!d.BlockStart.HasValue && d.BlockEnd.HasValue && displayQuality == 10)
            {
                shared.m_blockPower = d.BlockEnd.Value;
                shared.m_blockPowerPerLevel = 0;
            }
            // Above quality 10, stats are frozen at their quality-10 totals times
            // PotentialRules.StatFactor. Dane slash becomes (115 + 20.56 × 9) × factor, which is
            // 300 × factor. BlockEnd and DurabilityEnd, when set, replace the computed base.
            // Per-level values are zeroed so these totals are not grown again by level.
            if (displayQuality > 10)
            {
                float factor = PotentialRules.StatFactor(displayQuality);
                shared.m_damages = state.Canonical.m_damages.Clone();
                shared.m_damages.m_slash = (state.Canonical.m_damages.m_slash +
                    state.Canonical.m_damagesPerLevel.m_slash * 9f) * factor;
                shared.m_damages.m_pierce = (state.Canonical.m_damages.m_pierce +
                    state.Canonical.m_damagesPerLevel.m_pierce * 9f) * factor;
                shared.m_damages.m_blunt = (state.Canonical.m_damages.m_blunt +
                    state.Canonical.m_damagesPerLevel.m_blunt * 9f) * factor;
                shared.m_damagesPerLevel = default;
                shared.m_blockPower = (d.BlockEnd ?? state.Canonical.m_blockPower +
                    state.Canonical.m_blockPowerPerLevel * 9f) * factor;
                shared.m_blockPowerPerLevel = 0;
                shared.m_maxDurability = (d.DurabilityEnd ?? state.Canonical.m_maxDurability +
                    state.Canonical.m_durabilityPerLevel * 9f) * factor;
                shared.m_durabilityPerLevel = 0;
            }
            if (AxeHarvesting.IsAxe(d.Prefab)) shared.m_toolTier = AxeHarvesting.Tier(displayQuality, 1);
            if (d.Kind == "ArmourFang") ArmourFangMode.ApplyShared(item, displayQuality, shared);
            // Each new variant is cached and registered in the ObjectDB map straight away, so
            // lookups by shared data find it from first use.
            state.Variants[key] = shared;
            RegisterVariants(ObjectDB.instance);
        }
        return QuestRuntime.NamedShared(item, shared);
    }

    internal static void Refresh(Inventory? inventory)
    {
        // A null inventory is ignored; otherwise each item is refreshed in turn.
        if (inventory is null) return;
        foreach (var item in inventory.GetAllItems()) Refresh(item);
    }
}

[HarmonyPatch(typeof(Piece.Requirement), nameof(Piece.Requirement.GetAmount))]
static class UpgradeCosts
{
    /// <summary>
    /// __0 is the requested quality. Returning false skips the game's GetAmount and keeps the
    /// tracked amount, while untracked requirements run the original.
    /// </summary>
    static bool Prefix(Piece.Requirement __instance, int __0, ref int __result)
    {
        if (!WeaponQuality.CostAmount(__instance, __0, out int amount)) return true;
        __result = amount;
        return false;
    }
}

[HarmonyPatch(typeof(Recipe), nameof(Recipe.GetRequiredStationLevel))]
static class UpgradeStation
{
    static bool Prefix(Recipe __instance, ref int __result)
    {
        // Tracked weapon recipes report the recorded station level instead of the game's own
        // value.
        if (!WeaponQuality.Station(__instance, out int level)) return true;
        __result = level;
        return false;
    }
}

[HarmonyPatch(typeof(Inventory), nameof(Inventory.Changed))]
static class QualityInventoryChanged
{
    /// <summary>
    /// Every inventory change re-syncs all items with their quality variants before accessories are
    /// decorated.
    /// </summary>
    static void Postfix(Inventory __instance)
    {
        WeaponQuality.Refresh(__instance);
        ItemIdentity.DecorateAccessories(__instance);
    }
}

[HarmonyPatch(typeof(ItemDrop), "Awake")]
static class QualityDroppedItem
{
    /// <summary>
    /// Items spawned into the world are refreshed as they wake, so a dropped weapon carries its
    /// quality variant.
    /// </summary>
    static void Postfix(ItemDrop __instance) => WeaponQuality.Refresh(__instance.m_itemData);
}

[HarmonyPatch(typeof(InventoryGui), "DoCrafting")]
static class QualityCraftedItem
{
    static void Postfix(Player __0)
    {
        // The Unity check skips a missing or destroyed player.
        if (__0) WeaponQuality.Refresh(__0.GetInventory());
    }
}

[HarmonyPatch(typeof(ObjectDB), nameof(ObjectDB.GetRecipe))]
static class QualityRecipeLookup
{
    static void Postfix(ObjectDB __instance, ItemDrop.ItemData __0, ref Recipe __result)
    {
        // Is guarantees a drop prefab, so its name can be read. The first recipe producing that
        // prefab replaces the result, and when none exists the original result stands.
        if (!WeaponQuality.Is(__0)) return;
        var recipe = __instance.m_recipes.Find(r => r && r.m_item && r.m_item.gameObject.name == __0.m_dropPrefab.name);
        if (recipe) __result = recipe;
    }
}

[HarmonyPatch(typeof(Inventory), nameof(Inventory.GetAllItems), new Type[] { typeof(string), typeof(List<ItemDrop.ItemData>) })]
static class QualityUpgradeInventoryLookup
{
    // When __0 equals a definition's base display name, every item of that prefab not already
    // listed is added. Variants take names from SteelProgression.Name, so matching by prefab finds
    // them at any quality.
    static void Postfix(Inventory __instance, string __0, List<ItemDrop.ItemData> __1)
    {
        WeaponDefinition? d = null;
        foreach (var candidate in Weapons.All) if (candidate.Name == __0) { d = candidate; break; }
        if (d is null || __1 is null) return;
        foreach (var item in __instance.GetAllItems())
            if (item.m_dropPrefab && item.m_dropPrefab.name == d.Prefab && !__1.Contains(item))
                __1.Add(item);
    }
}

[HarmonyPatch]
static class QualityTooltip
{
    static System.Collections.Generic.IEnumerable<System.Reflection.MethodBase> TargetMethods()
    {
        // Selects every static GetTooltip overload on ItemData whose first two parameters are an
        // ItemData and an int.
        foreach (var method in AccessTools.GetDeclaredMethods(typeof(ItemDrop.ItemData)))
        {
            var p = method.GetParameters();
            if (method.Name == "GetTooltip" && method.IsStatic && p.Length >= 2 &&
                p[0].ParameterType == typeof(ItemDrop.ItemData) && p[1].ParameterType == typeof(int))
                yield return method;
        }
    }

    static void Prefix(object[] __args)
    {
        var item = __args[0] as ItemDrop.ItemData;

        WeaponQuality.Refresh(item);
        if (!WeaponQuality.Is(item))
        {
            return;
        }

        // A cloned item carrying the requested quality and that quality's shared data replaces
        // argument 0, so the tooltip shows that quality without altering the real item.
        var shared = WeaponQuality.SharedForQuality(item!, (int)__args[1]);
        if (shared is null) return;
        var display = (ItemDrop.ItemData)item!.Clone();
        display.m_quality = (int)__args[1];
        display.m_shared = shared;
        __args[0] = display;
    }
}
