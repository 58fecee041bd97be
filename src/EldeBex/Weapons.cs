/*
 * Builds the fixed table of custom weapon definitions. Make derives each kind's prefab name,
 * description, station level 4 and approved ingredients, and small builders add per-weapon extras.
 * Find resolves a prefab name by linear search, VisualTier picks a display tier, and PairCost
 * prices a pair.
 */
using System;

namespace EldeBex;

internal static class Weapons
{
    static WeaponDefinition Make(string kind, string name, string template, string asset,
        float ds, float de, float bs, float be, float dur, float durEnd, float force,
        float stamina, float secondary, float weight, float movement, bool parry, bool pierce = false)
    {
        // Longsword and ArmourFang get their own descriptions; every other kind shares the generic
        // one.
        string description = kind == "Longsword" ? "A steel longsword wielded with both hands. Refine through ten qualities at a level-four forge." :
            kind == "ArmourFang" ? "A one-handed warpick. Switch key: Y by default. Hammer face deals blunt damage; pick face deals piercing damage and mines suitable ore. Both faces share quality, durability and quenching progress." :
            "Handcrafted equipment. Refine through ten qualities at a level-four forge.";
        // Prefab names get the EldeBex_ prefix; Dane is the one kind whose prefab suffix
        // differs from its kind, giving EldeBex_DaneAxe.
        var d = new WeaponDefinition("EldeBex_" + (kind == "Dane" ? "DaneAxe" : kind), name, description,
            template, "EldeBex." + asset, 4,
            ApprovedCosts.Ingredients(kind)) { Kind = kind, RecipeConfirmed = true,
            DamageStart = ds, DamageEnd = de, BlockStart = bs, BlockEnd = be,
            DurabilityStart = dur, DurabilityEnd = durEnd, Knockback = force,
            Stamina = stamina, SecondaryStamina = secondary, Weight = weight,
            Movement = movement, ProgressiveParry = parry, Pierce = pierce };
        if (kind == "Sword") d.VisualQualities = [1,3,5,8,10];
        return d;
    }

    static WeaponDefinition Bow()
    {
        // The bow deals pierce damage, is made at the workbench, and has a FixedParry that
        // overrides any parry curve.
        var d = Make("Bow", "Norse Bow", "BowFineWood", "Bow", 52, 246, 3, 3, 250, 1000,
            20, 0, 0, 1.5f, -.05f, false, true);
        d.Station = "piece_workbench";
        d.FixedParry = 1.5f;
        d.DrawDuration = 2.5f;
        d.DrawDrain = 10;
        return d;
    }
    static WeaponDefinition Longsword()
    {
        var d = Make("Longsword", "Steel Longsword", "THSwordKrom", "Longsword", 145, 338, 50, 78,
            250, 1000, 50, 18, 35, 3.5f, -.05f, false);
        d.ParryStart = 2; d.ParryEnd = 5; d.KnockbackEnd = 55; d.MovementEnd = -.01f; d.Backstab = 3;
        d.VisualQualities = [1,4,7,10];
        return d;
    }
    static WeaponDefinition ArmourFang()
    {
        var d = Make("ArmourFang","Armour Fang","MaceIron","ArmourFang",95,260,40,60,250,1000,
            75,16,28,2.5f,-.05f,true);
        d.Blunt = true; d.Backstab = 3; d.VisualQualities = [1];
        return d;
    }
    static WeaponDefinition Shield(bool kite)
    {
        string prefab = kite ? "KiteShield" : "RoundShield";
        // Shields have zero damage start and end, so Configure still clears every template damage
        // type except chop and pickaxe. The kite shield's FixedParry of 0 overrides parry at every
        // quality.
        var d = Make(prefab, kite ? "Kite Shield" : "Viking Round Shield",
            kite ? "ShieldIronTower" : "ShieldBanded", prefab, 0, 0,
            kite ? 90 : 68, kite ? 180 : 140, kite ? 300 : 250, kite ? 1000 : 700,
            0, 0, 0, kite ? 5 : 4, kite ? -.1f : -.05f, !kite);
        d.Styles = 6; d.BlockForce = kite ? 100 : 50;
        if (kite) d.FixedParry = 0;
        return d;
    }

    /// <summary>
    /// Find returns the first entry with a given prefab. BerserkerAxes reuses the BeardedAxe asset
    /// but keeps its own prefab.
    /// </summary>
    internal static readonly WeaponDefinition[] All =
    [
        Make("Dane", "Steel Dane Axe", "Battleaxe", "DaneAxe", 115,300,52,79,250,1000,50,22,11,4,-.12f,true),
        Make("Sword", "Steel Sword", "SwordIron", "Sword", 100,275,40,60,250,1000,36,14,26,1,-.05f,true),
        Make("Spear", "Steel Winged Spear", "SpearWolfFang", "Spear", 115,290,40,70,250,1000,40,16,18,1.5f,-.05f,true,true),
        Make("BeardedAxe", "Steel Bearded Axe", "AxeIron", "BeardedAxe", 100,275,40,60,250,1000,60,15,27,2,-.05f,true),
        Make("BerserkerAxes", "Steel Berserker Axes", "AxeBerzerkr", "BeardedAxe", 100,170,40,70,250,1000,20,16,32,4,-.05f,true),
        Bow(), Shield(false), Shield(true), Longsword(), ArmourFang()
    ];

    internal static WeaponDefinition? Find(string prefab)
    {
        foreach (var d in All) if (d.Prefab == prefab) return d;
        return null;
    }
    internal static int VisualTier(WeaponDefinition d, int quality)
    {
        int tier = 1;
        // Keeps the last threshold the quality reaches, which is the highest in these ascending
        // lists. A sword at quality 6 gets tier 5, and a quality below every entry gives 1.
        foreach (int q in d.VisualQualities) if (quality >= q) tier = q;
        return tier;
    }

    internal static int PairCost(int singleAmount)
    {
        if (singleAmount < 0) throw new ArgumentOutOfRangeException(nameof(singleAmount));
        // Scales by 1.6 and rounds halves up, using long arithmetic before the checked cast. For
        // example, 3 gives (24 + 4) / 5 = 5, and 5 gives 8.
        return checked((int)((singleAmount * 8L + 4) / 5));
    }
}

internal static class PrefabHash
{
    internal static int Of(string value)
    {
        // Two hashes seeded with 5381 take the even- and odd-index characters as hash × 33 XOR
        // char. A NUL or the end of the string stops both.
        int hash0 = 5381, hash1 = hash0;
        for (int i = 0; i < value.Length && value[i] != 0; i += 2)
        {
            hash0 = ((hash0 << 5) + hash0) ^ value[i];
            if (i == value.Length - 1 || value[i + 1] == 0) break;
            hash1 = ((hash1 << 5) + hash1) ^ value[i + 1];
        }
        return hash0 + hash1 * 1566083941;
    }
}
