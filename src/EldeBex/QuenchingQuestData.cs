/*
 * Defines quenching quests as sets of counted objectives and builds them from a weapon kind and a
 * target level. An objective matches enemy prefab names and carries an event kind, kill by
 * default; a quest derives a Signature string from its objectives, using the v1 form when all are
 * kills and the v2 form, with event numbers, otherwise. QuenchingRules.For is the entry point:
 * shield kinds get block-based quests from DefenceFor, and other known kinds reuse LegacyKillFor's
 * kill objectives under a title for their kind. Unknown kinds or targets below 2 yield null, and
 * targets above 10 share a count that grows with the target through Post10Required.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

namespace EldeBex;

internal sealed class QuenchingObjective
{
    internal readonly string Label;
    internal readonly int Required;
    internal readonly string[] Prefabs;
    internal readonly QuestEventKind Event;
    internal QuenchingObjective(string label, int count, params string[] prefabs) : this(QuestEventKind.Kill, label, count, prefabs) { }
    internal QuenchingObjective(QuestEventKind kind, string label, int count, params string[] prefabs)
    { Event = kind; Label = label; Required = count; Prefabs = prefabs; }
    /// <summary>
    /// Exact, case-sensitive match against any listed prefab.
    /// </summary>
    internal bool Matches(string prefab) => Array.IndexOf(Prefabs, prefab) >= 0;
}

internal sealed class QuenchingQuest
{
    internal readonly int Target;
    internal readonly QuenchingObjective[] Objectives;
    internal readonly string Signature;
    internal readonly string Kind;
    internal readonly string Title;
    internal readonly bool Defence;
    /// <summary>
    /// Kind and Title stay null here; For copies only the objectives of such a quest into a titled
    /// one.
    /// </summary>
    internal QuenchingQuest(int target, params QuenchingObjective[] objectives) : this(null, null, target, objectives) { }
    internal QuenchingQuest(string kind, string title, int target, params QuenchingObjective[] objectives)
    {
        Kind = kind; Title = title;
        Target = target; Objectives = objectives;
        // Any non-kill objective makes this a defence quest, which changes the signature format.
        Defence = objectives.Any(x => x.Event != QuestEventKind.Kill);
        // Each objective becomes prefabs joined by commas, then = and the count; for example,
        // Wolves 10 and Cultists 2 give v1/Wolf=10/Fenring_Cultist=2, and in v2 each part is also
        // prefixed by its event's enum value and a colon.
        Signature = (Defence ? "v2/" : "v1/") + string.Join("/", objectives
            .Select(x => (Defence ? ((int)x.Event).ToString(CultureInfo.InvariantCulture) + ":" : "") +
                string.Join(",", x.Prefabs) + "=" + x.Required));
    }
}

internal sealed class QuenchingToken { internal string ItemId, Kind; internal int Target; internal bool Shield; }

internal static class QuenchingRules
{
    internal const bool FullCatalog = true;
    internal static readonly string[] LateGamePrefabs = ["Asksvin", "Charred_Archer", "Charred_Melee", "Charred_Twitcher", "GoblinDeepNorth", "Morgen", "Morgen_NonSleeping", "Skeleton_DeepNorth"];
    /// <summary>
    /// Gives 20 up to target 11, 50 from 30 on, and a rising count in between; target 12 gives 20 +
    /// 39/19 = 22, target 20 gives 20 + 279/19 = 34, and target 29 gives 20 + 549/19 = 48.
    /// </summary>
    internal static int Post10Required(int target) =>
        target <= 11 ? 20 : target < 30 ? 20 + (30 * (target - 11) + 9) / 19 : 50;

    internal static bool KnownKind(string kind) => kind is "Dane" or "Sword" or "Spear" or
        "BeardedAxe" or "BerserkerAxes" or "Bow" or "RoundShield" or "KiteShield" or
        "ArmourFang" or "Longsword";

    internal static bool Shield(string kind) => kind is "RoundShield" or "KiteShield";
    internal static QuenchingQuest For(string kind, int target)
    {
        // Null means no quest for this kind or level.
        if (!KnownKind(kind) || target < 2) return null;
        if (Shield(kind)) return DefenceFor(kind, target);
        // Non-shield kinds all share the kill table; only kind and title differ between them.
        var kill = LegacyKillFor(kind, target);
        return new QuenchingQuest(kind, Title(kind, target), target, kill.Objectives);
    }

    internal static QuenchingQuest LegacyKillFor(string kind, int target)
    {
        if (!KnownKind(kind) || target < 2) return null;
        // Targets 2 to 10 have fixed objectives; any higher target gets one objective over all
        // late-game prefabs.
        switch (target)
        {
            case 2: return new(target, new("Wolves", 10, "Wolf"), new("Cultists", 2, "Fenring_Cultist"));
            case 3: return new(target, new("Wolves", 15, "Wolf"), new("Cultists", 2, "Fenring_Cultist"));
            case 4: return new(target, new("Fulings", 12, "Goblin", "GoblinArcher"), new("Berserkers", 1, "GoblinBrute"));
            case 5: return new(target, new("Fulings", 18, "Goblin", "GoblinArcher"), new("Shamans", 2, "GoblinShaman"));
            case 6: return new(target, new("Seekers", 10, "Seeker"), new("Seeker soldiers", 1, "SeekerBrute"));
            case 7: return new(target, new("Seekers", 14, "Seeker"), new("Seeker soldiers", 2, "SeekerBrute"));
            case 8: return new(target, new("Charred foes", 12, "Charred_Melee", "Charred_Archer", "Charred_Twitcher"), new("Asksvin", 2, "Asksvin"));
            case 9: return new(target, new("Charred foes", 18, "Charred_Melee", "Charred_Archer", "Charred_Twitcher"), new("Morgen", 1, "Morgen", "Morgen_NonSleeping"));
            case 10: return new(target, new QuenchingObjective("Deep North foes", 20, "GoblinDeepNorth", "Skeleton_DeepNorth"));
            default: return new(target, new QuenchingObjective("Ashlands / Deep North foes", Post10Required(target), LateGamePrefabs));
        }
    }

    private static QuenchingQuest DefenceFor(string kind, int target)
    {
        bool round = kind == "RoundShield";
        var pool = DefencePool(target);
        var label = DefenceLabel(target);
        // Block count up to target 10 is 20 plus 10 per level for round shields and 30 plus 15 for
        // kite shields, so target 4 gives 40 and 60; above 10 both use Post10Required.
        var magnitude = target <= 10 ? round ? 20 + (target - 2) * 10 : 30 + (target - 2) * 15 : Post10Required(target);
        var objectives = new List<QuenchingObjective> { new(QuestEventKind.Block, label, magnitude, pool) };
        if (round)
        {
            // Round shields also need parries: a fixed table up to target 10 (target 4 gives 10),
            // otherwise a quarter of the block count rounded up, so 22 blocks give 6.
            var parries = target <= 10 ? new[] { 5, 8, 10, 12, 15, 18, 20, 23, 25 }[target - 2] : (magnitude + 3) / 4;
            objectives.Add(new(QuestEventKind.Parry, label, parries, pool));
        }
        else switch (target)
        {
            // Kite shields add a special objective only at targets 4 to 9; other targets keep only
            // the block objective.
            case 4: objectives.Add(new(QuestEventKind.ProjectileBlock, "hostile projectiles", 10, pool)); break;
            case 5: objectives.Add(new(QuestEventKind.HeavyBlock, "Berserker blows", 10, "GoblinBrute")); break;
            case 6: objectives.Add(new(QuestEventKind.HeavyBlock, "Soldier blows", 10, "SeekerBrute")); break;
            case 7: objectives.Add(new(QuestEventKind.HeavyBlock, "Soldier blows", 15, "SeekerBrute")); break;
            case 8: objectives.Add(new(QuestEventKind.ProjectileBlock, "Charred projectiles", 20, "Charred_Archer")); break;
            case 9: objectives.Add(new(QuestEventKind.HeavyBlock, "Morgen blows", 20, "Morgen", "Morgen_NonSleeping")); break;
        }
        return new(kind, Title(kind, target), target, objectives.ToArray());
    }

    /// <summary>
    /// Enemy pool for block and parry objectives; any target not listed, including those above 10,
    /// uses the late-game list.
    /// </summary>
    private static string[] DefencePool(int target) => target switch
    {
        2 => ["Wolf"], 3 => ["Wolf", "Fenring_Cultist"],
        4 or 5 => ["Goblin", "GoblinArcher", "GoblinBrute", "GoblinShaman"],
        6 or 7 => ["Seeker", "SeekerBrute"],
        8 => ["Charred_Melee", "Charred_Archer", "Charred_Twitcher"],
        9 => ["Charred_Melee", "Charred_Archer", "Charred_Twitcher", "Asksvin", "Morgen", "Morgen_NonSleeping"],
        10 => ["GoblinDeepNorth", "Skeleton_DeepNorth"],
        _ => LateGamePrefabs
    };

    /// <summary>
    /// Patterns are tried in order, so 4 and 5 read Fuling, 6 and 7 Seeker, and 8 and 9 Ashlands.
    /// </summary>
    private static string DefenceLabel(int target) => target switch
    {
        2 => "Wolf attacks", 3 => "Mountain attacks", <= 5 => "Fuling attacks",
        <= 7 => "Seeker attacks", <= 9 => "Ashlands attacks", 10 => "Deep North attacks",
        _ => "Ashlands / Deep North attacks"
    };

    internal static string Title(string kind, int target)
    {
        // Above 10, bow, round shield and kite shield each have one title, and every other kind
        // shares one.
        if (target > 10) return kind switch { "Bow" => "The Unending Hunt",
            "RoundShield" => "The Turning Tide", "KiteShield" => "The Unbroken Watch",
            _ => "Forge of Potential" };
        // Targets 2 to 10 index 0 to 8 into nine titles per group; any other target gets the
        // generic title.
        var index = target - 2;
        if (index is < 0 or > 8) return "Quenching the Steel";
        return kind switch
        {
            "Bow" => new[] { "The Patient Hunt", "Silence on the Mountain",
                "Beyond Their Reach", "Break Their Ranks", "Through the Chitin",
                "Thin the Swarm", "Arrows Through Ash", "Bring Down the Mighty",
                "The Winter Hunt" }[index],
            "RoundShield" => new[] { "Stand Against the Fangs", "A Shield Worth Bearing",
                "Turn Their Blades", "Break Their Assault", "Against the Swarm",
                "Stand Against the Soldier", "Stand Against the Ash",
                "The Turning Tide", "A Shield Against Winter" }[index],
            "KiteShield" => new[] { "Hold the Mountain Pass", "Stand Fast",
                "Shelter from the Volley", "Withstand the Horde", "Hold the Line",
                "Against the Heavy Blow", "Shelter from the Ash",
                "Stand Before the Mighty", "Hold Against Winter" }[index],
            _ => new[] { "Fangs for the Forge", "Silence the Mountain",
                "Challenge the Horde", "Break Their Circle", "Steel Through Chitin",
                "Against the Swarm", "Baptism of Ash", "The Furnace Within",
                "The Final Temper" }[index]
        };
    }
}
