/*
 * Holds one custom weapon's recipe and stat data. Nullable stats are applied only when set, and
 * each Start/End pair is spread evenly across qualities 1 to 10 elsewhere. Ingredient pairs a
 * prefab name with a count, and only the count is checked.
 */
using System;

namespace EldeBex;

internal sealed class WeaponDefinition
{
    internal readonly string Prefab, Name, Description, Template, Asset;
    internal readonly int StationLevel;
    internal readonly Ingredient[] Ingredients;
    internal float? FixedParry, BlockForce, DrawDuration, DrawDrain;
    internal float? DamageStart, DamageEnd, BlockStart, BlockEnd;
    internal float? DurabilityStart, DurabilityEnd, Knockback, Stamina, SecondaryStamina, Weight, Movement;
    internal float? ParryStart, ParryEnd, KnockbackEnd, MovementEnd, Backstab;
    internal bool Pierce, Blunt, ProgressiveParry;
    internal bool RecipeConfirmed = true;
    internal string Kind = "Dane";
    internal string Station = "forge";
    /// <summary>
    /// These are the default display tiers; VisualTier picks the highest entry not above the item's
    /// quality.
    /// </summary>
    internal int[] VisualQualities = [1,5,10];
    internal int Styles = 1;

    internal WeaponDefinition(string prefab, string name, string description, string template,
        string asset, int stationLevel, params Ingredient[] ingredients)
    {
        Prefab = prefab;
        Name = name;
        Description = description;
        Template = template;
        Asset = asset;
        StationLevel = stationLevel;
        Ingredients = ingredients;
        // Validation runs after the fields are set, so a blank prefab or a station level below 1
        // throws instead of producing an object.
        if (string.IsNullOrWhiteSpace(prefab) || stationLevel < 1) throw new ArgumentException("Invalid weapon definition");
    }
}

internal readonly struct Ingredient
{
    internal readonly string Prefab;
    internal readonly int Amount;
    internal Ingredient(string prefab, int amount)
    {
        if (amount < 1) throw new ArgumentOutOfRangeException(nameof(amount));
        Prefab = prefab;
        Amount = amount;
    }
}
