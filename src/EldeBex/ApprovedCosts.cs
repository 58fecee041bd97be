/*
 * Looks up the materials needed to raise an item kind to a quality level, as name-to-amount maps
 * keyed by ordinal string comparison. Levels 1 through 10 are read from the Normal table, which is
 * built once from Cost calls, while At sends higher levels to Idol and reads no row for them.
 * Amount and Ingredients both go through At, so they share its clamping of low levels and its
 * exception for unknown kinds. Timber and Hide are separate mappings from a level to a single
 * material name.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace EldeBex;

/// Hardcoded upgrade cost table, one row per quality level 1..10 for each item kind.
/// Qualities above 10 cost 1x of an upgrade item picked by the target level
/// (up to 14 -> Upgrader5Weapon, up to 19 -> Upgrader6Weapon, beyond -> Upgrader7Weapon).
internal static class ApprovedCosts
{
    /// <summary>
    /// Turns (material, amount) pairs into a map with ordinal, case-sensitive keys. Naming the same
    /// material twice in one call throws ArgumentException from Add, so each table row must list
    /// every material once; none of the rows in Normal repeat a name.
    /// </summary>
    private static Dictionary<string, int> Cost(params (string Material, int Amount)[] materials)
    {
        // Ordinal comparison means "iron" and "Iron" are different keys, so lookups through Amount
        // must match the exact spelling used in the table.
        var result = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var (material, amount) in materials)
        {
            result.Add(material, amount);
        }

        return result;
    }

    /// <summary>
    /// Picks the single upgrade item for a level above 10. Traced: 11 to 14 give Upgrader5Weapon,
    /// 15 to 19 give Upgrader6Weapon, and 20 or more give Upgrader7Weapon. The first arm also
    /// matches 10 and below, but At never calls this for those levels.
    /// </summary>
    internal static string Idol(int target)
    {
        return target switch
        {
            <= 14 => "Upgrader5Weapon",
            <= 19 => "Upgrader6Weapon",
            _ => "Upgrader7Weapon"
        };
    }

    /// <summary>
    /// Levels 5 and below, including zero and negatives, give FineWood; 6 to 7 give YggdrasilWood;
    /// 8 to 9 give Blackwood; 10 and above give Frostwood. Arms are tried top to bottom, so each
    /// `&lt;=` bound only covers what the earlier arms did not.
    /// </summary>
    internal static string Timber(int quality) => quality switch
    {
        <= 5 => "FineWood",
        <= 7 => "YggdrasilWood",
        <= 9 => "Blackwood",
        _ => "Frostwood"
    };

    /// <summary>
    /// Only exactly 1 hits the DeerHide arm; 0 or a negative level falls through to `&lt;= 3` and
    /// gives WolfPelt. Otherwise 2 to 3 give WolfPelt, 4 to 5 LoxPelt, 6 to 7 ScaleHide, 8 to 9
    /// AskHide, and 10 and above MooseHide.
    /// </summary>
    internal static string Hide(int quality) => quality switch
    {
        1 => "DeerHide",
        <= 3 => "WolfPelt",
        <= 5 => "LoxPelt",
        <= 7 => "ScaleHide",
        <= 9 => "AskHide",
        _ => "MooseHide"
    };

    /// <summary>
    /// Returns the cost of reaching one quality level of one kind. Worked example: At("Sword", 0)
    /// is clamped to 1 and gives Iron 20, Coal 10, DeerHide 2, FineWood 4; At("Bow", 12) gives just
    /// Upgrader5Weapon 1.
    /// </summary>
    internal static Dictionary<string, int> At(string kind, int quality)
    {
        // Clamps zero and negative levels up to 1, so rows[normalized - 1] can never get a
        // negative index.
        var normalized = Math.Max(1, quality);
        // This branch is taken before the kind is checked, so a level above 10 returns a cost even
        // for a kind that is not in Normal.
        if (normalized > 10)
        {
            return Cost((Idol(normalized), 1));
        }

        // An unknown or differently cased kind throws ArgumentException carrying the kind as its
        // message, rather than returning an empty cost.
        if (!Normal.TryGetValue(kind, out var rows)) throw new ArgumentException(kind);
        // Copies the row into a new dictionary, so callers can change the result without altering
        // the shared table. Each kind needs ten rows here, since levels 1 to 10 map to indexes 0
        // to 9.
        return new Dictionary<string, int>(rows[normalized - 1], StringComparer.Ordinal);
    }

    /// <summary>
    /// Returns how many of one material a single level costs, or 0 when that level does not use the
    /// material. Example: Amount("Spear", "Silver", 3) reads row index 2 and gives 5, while
    /// Amount("Spear", "Gold", 3) gives 0.
    /// </summary>
    internal static int Amount(string kind, string material, int quality)
    {
        // Going through At keeps the same clamping, the same above-10 branch and the same
        // exception for an unknown kind at levels 10 and below.
        var costs = At(kind, quality);
        return costs.TryGetValue(material, out var amount) ? amount : 0;
    }

    /// <summary>
    /// Lists every material a kind uses across levels 1 to 10, once each. The upgrade items for
    /// higher levels never appear, because the loop stops at 10.
    /// </summary>
    internal static Ingredient[] Ingredients(string kind)
    {
        // Holds one amount per material name; the default string equality used here is also
        // ordinal.
        var amounts = new Dictionary<string, int>();
        for (var quality = 1; quality <= 10; quality++)
        {
            // For an unknown kind, the first pass (level 1) already throws from At, so nothing is
            // returned.
            foreach (var cost in At(kind, quality))
            {
                // Keeps the amount from the lowest level that uses the material, rather than a
                // sum. For Bow, FineWood stays 24 from level 1 and ignores the 8, 12 and 16 from
                // later rows; Eitr is first seen at level 7 and records 4.
                if (!amounts.ContainsKey(cost.Key)) amounts.Add(cost.Key, cost.Value);
            }
        }

        var result = new List<Ingredient>();
        // Wraps each surviving name and amount in an Ingredient, one per distinct material.
        foreach (var cost in amounts) result.Add(new Ingredient(cost.Key, cost.Value));

        return result.ToArray();
    }

    /// <summary>
    /// Maps each item kind to ten cost rows, where row index i holds the cost of quality i + 1. Ten
    /// kinds are listed, and each has exactly ten rows, which At's indexing needs. Keys are matched
    /// by ordinal comparison, so a kind must be spelled with the same case as here.
    /// </summary>
    private static readonly Dictionary<string, Dictionary<string, int>[]> Normal = new(StringComparer.Ordinal)
    {
        ["Dane"] =
        [
            Cost(("Iron", 25), ("Coal", 10), ("DeerHide", 2), ("RoundLog", 8)),

            Cost(("Iron", 5), ("Silver", 5), ("Coal", 4), ("WolfPelt", 1), ("RoundLog", 4)),
            Cost(("Iron", 5), ("Silver", 8), ("Coal", 4), ("WolfPelt", 2), ("RoundLog", 4)),

            Cost(("Iron", 5), ("BlackMetal", 8), ("Coal", 6), ("LinenThread", 4), ("RoundLog", 4)),
            Cost(("Iron", 5), ("BlackMetal", 13), ("Coal", 6), ("LinenThread", 6), ("RoundLog", 4)),

            Cost(("Iron", 5), ("Carapace", 10), ("Coal", 6), ("YggdrasilWood", 6), ("ScaleHide", 1)),
            Cost(("Iron", 5), ("Carapace", 15), ("Eitr", 6), ("Coal", 6), ("YggdrasilWood", 6), ("ScaleHide", 2)),

            Cost(("Iron", 5), ("FlametalNew", 10), ("SulfurStone", 6), ("Coal", 6), ("Blackwood", 6), ("AskHide", 1)),
            Cost(("Iron", 5), ("FlametalNew", 15), ("SulfurStone", 10), ("Coal", 6), ("Blackwood", 6), ("AskHide", 2)),

            Cost(("Iron", 5), ("Gold", 15), ("Coal", 8), ("Frostwood", 8), ("MooseHide", 2))
        ],
        ["Sword"] =
        [
            Cost(("Iron", 20), ("Coal", 10), ("DeerHide", 2), ("FineWood", 4)),

            Cost(("Iron", 4), ("Silver", 4), ("Coal", 4), ("WolfPelt", 1), ("FineWood", 2)),
            Cost(("Iron", 4), ("Silver", 6), ("Coal", 4), ("WolfPelt", 2), ("FineWood", 2)),

            Cost(("Iron", 4), ("BlackMetal", 6), ("Coal", 6), ("LinenThread", 4), ("FineWood", 2)),
            Cost(("Iron", 4), ("BlackMetal", 10), ("Coal", 6), ("LinenThread", 6), ("FineWood", 2)),

            Cost(("Iron", 4), ("Carapace", 8), ("Coal", 6), ("YggdrasilWood", 4), ("ScaleHide", 1)),
            Cost(("Iron", 4), ("Carapace", 12), ("Eitr", 6), ("Coal", 6), ("YggdrasilWood", 4), ("ScaleHide", 2)),

            Cost(("Iron", 4), ("FlametalNew", 8), ("SulfurStone", 6), ("Coal", 6), ("Blackwood", 4), ("AskHide", 1)),
            Cost(("Iron", 4), ("FlametalNew", 12), ("SulfurStone", 10), ("Coal", 6), ("Blackwood", 4), ("AskHide", 2)),

            Cost(("Iron", 4), ("Gold", 12), ("Coal", 8), ("Frostwood", 6), ("MooseHide", 2))
        ],
        ["Spear"] =
        [
            Cost(("Iron", 16), ("Coal", 10), ("DeerHide", 2), ("FineWood", 8)),

            Cost(("Iron", 3), ("Silver", 3), ("Coal", 4), ("WolfPelt", 1), ("FineWood", 4)),
            Cost(("Iron", 3), ("Silver", 5), ("Coal", 4), ("WolfPelt", 2), ("FineWood", 4)),

            Cost(("Iron", 3), ("BlackMetal", 5), ("Coal", 6), ("LinenThread", 4), ("FineWood", 4)),
            Cost(("Iron", 3), ("BlackMetal", 8), ("Coal", 6), ("LinenThread", 6), ("FineWood", 4)),

            Cost(("Iron", 3), ("Carapace", 6), ("Coal", 6), ("YggdrasilWood", 6), ("ScaleHide", 1)),
            Cost(("Iron", 3), ("Carapace", 10), ("Eitr", 6), ("Coal", 6), ("YggdrasilWood", 6), ("ScaleHide", 2)),

            Cost(("Iron", 3), ("FlametalNew", 6), ("SulfurStone", 6), ("Coal", 6), ("Blackwood", 6), ("AskHide", 1)),
            Cost(("Iron", 3), ("FlametalNew", 10), ("SulfurStone", 10), ("Coal", 6), ("Blackwood", 6), ("AskHide", 2)),

            Cost(("Iron", 3), ("Gold", 10), ("Coal", 8), ("Frostwood", 8), ("MooseHide", 2))
        ],
        ["BeardedAxe"] =
        [
            Cost(("Iron", 20), ("Coal", 10), ("DeerHide", 2), ("FineWood", 6)),

            Cost(("Iron", 4), ("Silver", 4), ("Coal", 4), ("WolfPelt", 1), ("FineWood", 3)),
            Cost(("Iron", 4), ("Silver", 6), ("Coal", 4), ("WolfPelt", 2), ("FineWood", 3)),

            Cost(("Iron", 4), ("BlackMetal", 6), ("Coal", 6), ("LinenThread", 4), ("FineWood", 3)),
            Cost(("Iron", 4), ("BlackMetal", 10), ("Coal", 6), ("LinenThread", 6), ("FineWood", 3)),

            Cost(("Iron", 4), ("Carapace", 8), ("Coal", 6), ("YggdrasilWood", 4), ("ScaleHide", 1)),
            Cost(("Iron", 4), ("Carapace", 12), ("Eitr", 6), ("Coal", 6), ("YggdrasilWood", 4), ("ScaleHide", 2)),

            Cost(("Iron", 4), ("FlametalNew", 8), ("SulfurStone", 6), ("Coal", 6), ("Blackwood", 4), ("AskHide", 1)),
            Cost(("Iron", 4), ("FlametalNew", 12), ("SulfurStone", 10), ("Coal", 6), ("Blackwood", 4), ("AskHide", 2)),

            Cost(("Iron", 4), ("Gold", 12), ("Coal", 8), ("Frostwood", 6), ("MooseHide", 2))
        ],
        ["BerserkerAxes"] =
        [
            Cost(("Iron", 32), ("Coal", 10), ("DeerHide", 3), ("FineWood", 10)),

            Cost(("Iron", 6), ("Silver", 6), ("Coal", 4), ("WolfPelt", 2), ("FineWood", 5)),
            Cost(("Iron", 6), ("Silver", 10), ("Coal", 4), ("WolfPelt", 3), ("FineWood", 5)),

            Cost(("Iron", 6), ("BlackMetal", 10), ("Coal", 6), ("LinenThread", 6), ("FineWood", 5)),
            Cost(("Iron", 6), ("BlackMetal", 16), ("Coal", 6), ("LinenThread", 9), ("FineWood", 5)),

            Cost(("Iron", 6), ("Carapace", 13), ("Coal", 6), ("YggdrasilWood", 6), ("ScaleHide", 2)),
            Cost(("Iron", 6), ("Carapace", 19), ("Eitr", 6), ("Coal", 6), ("YggdrasilWood", 6), ("ScaleHide", 3)),

            Cost(("Iron", 6), ("FlametalNew", 13), ("SulfurStone", 6), ("Coal", 6), ("Blackwood", 6), ("AskHide", 2)),
            Cost(("Iron", 6), ("FlametalNew", 19), ("SulfurStone", 10), ("Coal", 6), ("Blackwood", 6), ("AskHide", 3)),

            Cost(("Iron", 6), ("Gold", 19), ("Coal", 8), ("Frostwood", 8), ("MooseHide", 3))
        ],
        ["Bow"] =
        [
            Cost(("FineWood", 24), ("ElderBark", 10), ("DeerHide", 4), ("Guck", 6)),

            Cost(("FineWood", 8), ("WolfPelt", 2), ("Crystal", 4)),
            Cost(("FineWood", 12), ("WolfPelt", 3), ("WolfFang", 6)),

            Cost(("FineWood", 12), ("LinenThread", 6), ("Needle", 6)),
            Cost(("FineWood", 16), ("LinenThread", 10), ("Needle", 8)),

            Cost(("YggdrasilWood", 12), ("Carapace", 6)),
            Cost(("YggdrasilWood", 16), ("Carapace", 10), ("Eitr", 4)),

            Cost(("Blackwood", 14), ("AskHide", 2), ("SulfurStone", 6), ("FlametalNew", 2)),
            Cost(("Blackwood", 18), ("AskHide", 3), ("SulfurStone", 10), ("FlametalNew", 4)),

            Cost(("Frostwood", 20), ("MooseHide", 4), ("Gold", 6))
        ],
        ["RoundShield"] =
        [
            Cost(("Iron", 12), ("Coal", 6), ("FineWood", 24), ("ElderBark", 6), ("Root", 4), ("DeerHide", 4)),

            Cost(("Iron", 2), ("Silver", 2), ("Coal", 3), ("FineWood", 8), ("WolfPelt", 1)),
            Cost(("Iron", 2), ("Silver", 4), ("Coal", 3), ("FineWood", 10), ("WolfPelt", 2)),

            Cost(("Iron", 2), ("BlackMetal", 4), ("Coal", 4), ("FineWood", 12), ("LinenThread", 4)),
            Cost(("Iron", 2), ("BlackMetal", 6), ("Coal", 4), ("FineWood", 14), ("LinenThread", 6)),

            Cost(("Iron", 2), ("Carapace", 6), ("Coal", 4), ("YggdrasilWood", 12), ("ScaleHide", 2)),
            Cost(("Iron", 2), ("Carapace", 8), ("Eitr", 4), ("Coal", 4), ("YggdrasilWood", 16), ("ScaleHide", 2)),

            Cost(("Iron", 2), ("FlametalNew", 5), ("SulfurStone", 4), ("Coal", 4), ("Blackwood", 14), ("AskHide", 2)),
            Cost(("Iron", 2), ("FlametalNew", 7), ("SulfurStone", 6), ("Coal", 4), ("Blackwood", 18), ("AskHide", 3)),

            Cost(("Iron", 2), ("Gold", 8), ("Coal", 5), ("Frostwood", 20), ("MooseHide", 3))
        ],
        ["KiteShield"] =
        [
            Cost(("Iron", 18), ("Coal", 8), ("FineWood", 34), ("ElderBark", 8), ("Root", 6), ("DeerHide", 6)),

            Cost(("Iron", 3), ("Silver", 3), ("Coal", 4), ("FineWood", 11), ("WolfPelt", 2)),
            Cost(("Iron", 3), ("Silver", 6), ("Coal", 4), ("FineWood", 14), ("WolfPelt", 3)),

            Cost(("Iron", 3), ("BlackMetal", 6), ("Coal", 5), ("FineWood", 17), ("LinenThread", 6)),
            Cost(("Iron", 3), ("BlackMetal", 9), ("Coal", 5), ("FineWood", 20), ("LinenThread", 9)),

            Cost(("Iron", 3), ("Carapace", 9), ("Coal", 5), ("YggdrasilWood", 17), ("ScaleHide", 3)),
            Cost(("Iron", 3), ("Carapace", 12), ("Eitr", 5), ("Coal", 5), ("YggdrasilWood", 22), ("ScaleHide", 3)),

            Cost(("Iron", 3), ("FlametalNew", 8), ("SulfurStone", 5), ("Coal", 5), ("Blackwood", 20), ("AskHide", 3)),
            Cost(("Iron", 3), ("FlametalNew", 11), ("SulfurStone", 8), ("Coal", 5), ("Blackwood", 25), ("AskHide", 5)),

            Cost(("Iron", 3), ("Gold", 12), ("Coal", 6), ("Frostwood", 28), ("MooseHide", 5))
        ],
        ["ArmourFang"] =
        [
            Cost(("Iron", 22), ("Coal", 10), ("DeerHide", 2), ("FineWood", 6)),

            Cost(("Iron", 4), ("Silver", 4), ("Coal", 4), ("WolfPelt", 1), ("FineWood", 3)),
            Cost(("Iron", 4), ("Silver", 7), ("Coal", 4), ("WolfPelt", 2), ("FineWood", 3)),

            Cost(("Iron", 4), ("BlackMetal", 7), ("Coal", 6), ("LinenThread", 4), ("FineWood", 3)),
            Cost(("Iron", 4), ("BlackMetal", 11), ("Coal", 6), ("LinenThread", 6), ("FineWood", 3)),

            Cost(("Iron", 4), ("Carapace", 9), ("Coal", 6), ("YggdrasilWood", 4), ("ScaleHide", 1)),
            Cost(("Iron", 4), ("Carapace", 13), ("Eitr", 6), ("Coal", 6), ("YggdrasilWood", 4), ("ScaleHide", 2)),

            Cost(("Iron", 4), ("FlametalNew", 9), ("SulfurStone", 6), ("Coal", 6), ("Blackwood", 4), ("AskHide", 1)),
            Cost(("Iron", 4), ("FlametalNew", 13), ("SulfurStone", 10), ("Coal", 6), ("Blackwood", 4), ("AskHide", 2)),

            Cost(("Iron", 4), ("Gold", 13), ("Coal", 8), ("Frostwood", 6), ("MooseHide", 2))
        ],
        ["Longsword"] =
        [
            Cost(("Iron", 25), ("Coal", 10), ("DeerHide", 2), ("FineWood", 4)),

            Cost(("Iron", 5), ("Silver", 5), ("Coal", 4), ("WolfPelt", 1), ("FineWood", 2)),
            Cost(("Iron", 5), ("Silver", 8), ("Coal", 4), ("WolfPelt", 2), ("FineWood", 2)),

            Cost(("Iron", 5), ("BlackMetal", 8), ("Coal", 6), ("LinenThread", 4), ("FineWood", 2)),
            Cost(("Iron", 5), ("BlackMetal", 13), ("Coal", 6), ("LinenThread", 6), ("FineWood", 2)),

            Cost(("Iron", 5), ("Carapace", 10), ("Coal", 6), ("YggdrasilWood", 4), ("ScaleHide", 1)),
            Cost(("Iron", 5), ("Carapace", 15), ("Eitr", 6), ("Coal", 6), ("YggdrasilWood", 4), ("ScaleHide", 2)),

            Cost(("Iron", 5), ("FlametalNew", 10), ("SulfurStone", 6), ("Coal", 6), ("Blackwood", 4), ("AskHide", 1)),
            Cost(("Iron", 5), ("FlametalNew", 15), ("SulfurStone", 10), ("Coal", 6), ("Blackwood", 4), ("AskHide", 2)),

            Cost(("Iron", 5), ("Gold", 15), ("Coal", 8), ("Frostwood", 6), ("MooseHide", 2))
        ]
    };
}
