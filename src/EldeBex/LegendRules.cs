/*
 * Defines the legend catalog: for each weapon kind, an ordered list of trials, each built from
 * objectives that test a LegendEvent with a predicate and carry a Required total. A gameplay
 * occurrence is described by a LegendEvent, the ledger asks each objective for its Amount, and
 * each objective renders its own progress line through Text. LegendRules.For looks up the trials
 * of a kind, and Signature condenses their ids and totals into a string that the ledger stores and
 * compares to detect a changed catalog.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace EldeBex;

/// <summary>
/// Describes one occurrence: Id is the key used to avoid counting it twice, Action and the flags
/// feed the objective predicates, Distance is tested by range objectives, and BlockedDamage is the
/// amount that damage objectives add.
/// </summary>
internal sealed class LegendEvent
{
    internal string Id;
    internal string Enemy;
    internal LegendAction Action;
    internal bool Secondary, Thrown, Unaware, Airborne, AfterParry, NearBase, LowHealth;
    internal bool BothFaces, Projectile, Heavy, Parry, TripleKill, QuickTriple, Hammer, Pick;
    internal float Distance, BlockedDamage;
}

/// <summary>
/// One countable goal; Label is a composite format string whose {0} receives the remaining count,
/// or Required once the goal is complete.
/// </summary>
internal sealed class LegendObjective
{
    internal readonly string Id, Label;
    internal readonly int Required;
    private readonly Func<LegendEvent, bool> match;
    private readonly bool damage;
    internal LegendObjective(string id, string label, int required, Func<LegendEvent, bool> predicate, bool damageAmount = false)
    {
        Id = id; Label = label; Required = required; match = predicate; damage = damageAmount;
    }
    /// <summary>
    /// A null event never matches, so predicates can read fields without checking for null.
    /// </summary>
    internal bool Matches(LegendEvent value) => value != null && match(value);
    /// <summary>
    /// A count objective adds 1 for each matching event, and a damage objective adds the event's
    /// blocked damage.
    /// </summary>
    internal float Amount(LegendEvent value) => !Matches(value) ? 0 : (damage ? value.BlockedDamage : 1);
    internal string Text(float current)
    {
        // Remaining is rounded up, so fractional damage never shows as finished too early:
        // Required 15000 with 14999.2 absorbed leaves 0.8, which is shown as 1.
        int remaining = (int)Math.Ceiling(Math.Max(0, Required - current));
        return remaining == 0
            ? "Complete: " + string.Format(CultureInfo.InvariantCulture, Label, Required)
            : string.Format(CultureInfo.InvariantCulture, Label, remaining);
    }
}

/// <summary>
/// Objective order matters, because it fixes each count's position in the saved string and in
/// Signature.
/// </summary>
internal sealed class LegendTrial
{
    internal readonly string Id, Name;
    internal readonly LegendObjective[] Objectives;
    internal LegendTrial(string id, string name, params LegendObjective[] objectives)
    { Id = id; Name = name; Objectives = objectives; }
}

internal static class LegendRules
{
    private static bool Kill(LegendEvent e) => e.Action == LegendAction.Kill;
    private static bool Defence(LegendEvent e) => e.Action == LegendAction.Defence;
    /// <summary>
    /// Compares the name for exact equality with each listed name; a null Enemy matches none of
    /// them.
    /// </summary>
    private static bool Enemy(LegendEvent e, params string[] names) => Array.IndexOf(names, e.Enemy) >= 0;
    /// <summary>
    /// Goal builds a count objective; only Holdfast below builds a damage objective directly.
    /// </summary>
    private static LegendObjective Goal(string id, string text, int amount, Func<LegendEvent, bool> match) =>
        new LegendObjective(id, text, amount, match);

    /// <summary>
    /// Keys are matched ordinally, and trial order matters: when one event completes several trials
    /// the first listed wins, and Describe breaks ties toward earlier trials. One event can advance
    /// objectives in several trials, e.g. a Dane kill of a GoblinBrute below 35% health counts
    /// toward both Crowncleaver and Bloodprice. The trees and ore objectives test the Tree and Ore
    /// actions rather than Kill, Stormwall counts every Defence event, and Holdfast adds blocked
    /// damage toward 15000.
    /// </summary>
    private static readonly Dictionary<string, LegendTrial[]> Catalog = new Dictionary<string, LegendTrial[]>(StringComparer.Ordinal)
    {
        ["Dane"] = new[]
        {
            new LegendTrial("crowncleaver", "Crowncleaver",
                Goal("berserkers", "Slay ({0}) Fuling Berserkers", 12,
                    e => Kill(e) && Enemy(e, "GoblinBrute"))),
            new LegendTrial("hordes-reckoning", "Horde's Reckoning",
                Goal("triples", "Reap ({0}) triple kills with single swings", 10,
                    e => Kill(e) && e.TripleKill)),
            new LegendTrial("bloodprice", "Bloodprice",
                Goal("low-health", "Slay ({0}) foes below 35% health", 25,
                    e => Kill(e) && e.LowHealth))
        },
        ["Sword"] = new[]
        {
            new LegendTrial("oathkeeper", "Oathkeeper",
                Goal("after-parry", "Defeat ({0}) foes after parrying them", 30,
                    e => Kill(e) && e.AfterParry)),
            new LegendTrial("wolfsbane", "Wolfsbane",
                Goal("wolves", "Hunt ({0}) Wolves", 40,
                    e => Kill(e) && Enemy(e, "Wolf")),
                Goal("cultists", "Cull ({0}) Cultists", 10,
                    e => Kill(e) && Enemy(e, "Fenring_Cultist"))),
            new LegendTrial("last-word", "The Last Word",
                Goal("secondary", "Finish ({0}) foes with secondary attacks", 30,
                    e => Kill(e) && e.Secondary))
        },
        ["Spear"] = new[]
        {
            new LegendTrial("stormwing", "Stormwing",
                Goal("distant-throws", "Slay ({0}) foes with throws from 25m", 20,
                    e => Kill(e) && e.Thrown && e.Distance >= 25)),
            new LegendTrial("wyrmspite", "Wyrmspite",
                Goal("drakes", "Slay ({0}) airborne Drakes", 15,
                    e => Kill(e) && e.Airborne && Enemy(e, "Hatchling")),
                Goal("serpents", "Slay ({0}) Serpents", 3,
                    e => Kill(e) && Enemy(e, "Serpent"))),
            new LegendTrial("heartseeker", "Heartseeker",
                Goal("unaware", "Slay ({0}) foes with opening backstabs", 25,
                    e => Kill(e) && e.Unaware))
        },
        ["BeardedAxe"] = new[]
        {
            new LegendTrial("rootbane", "Rootbane",
                Goal("trees", "Fell ({0}) trees", 50, e => e.Action == LegendAction.Tree),
                Goal("brutes", "Slay ({0}) Greydwarf Brutes", 25,
                    e => Kill(e) && Enemy(e, "Greydwarf_Elite"))),
            new LegendTrial("hearthwarden", "Hearthwarden",
                Goal("base-defence", "Defend a base against ({0}) foes", 40,
                    e => Kill(e) && e.NearBase)),
            new LegendTrial("skulltaker", "Skulltaker",
                Goal("secondary", "Finish ({0}) foes with secondary attacks", 35,
                    e => Kill(e) && e.Secondary))
        },
        ["BerserkerAxes"] = new[]
        {
            new LegendTrial("red-wake", "Red Wake",
                Goal("low-health", "Slay ({0}) foes below 35% health", 30,
                    e => Kill(e) && e.LowHealth)),
            new LegendTrial("war-dance", "The War Dance",
                Goal("quick-triples", "Earn ({0}) three-kill bursts within 10s", 15,
                    e => Kill(e) && e.QuickTriple)),
            new LegendTrial("horde-breaker", "Horde-Breaker",
                Goal("fulings", "Slay ({0}) Fulings", 50,
                    e => Kill(e) && Enemy(e, "Goblin", "GoblinArcher")),
                Goal("berserkers", "Slay ({0}) Fuling Berserkers", 10,
                    e => Kill(e) && Enemy(e, "GoblinBrute")))
        },
        ["Bow"] = new[]
        {
            new LegendTrial("farwatch", "Farwatch",
                Goal("distance", "Fell ({0}) foes from 40m", 25,
                    e => Kill(e) && e.Distance >= 40)),
            new LegendTrial("unseen", "The Unseen",
                Goal("unaware", "Fell ({0}) unaware foes with opening shots", 30,
                    e => Kill(e) && e.Unaware)),
            new LegendTrial("skybreaker", "Skybreaker",
                Goal("drakes", "Shoot down ({0}) airborne Drakes", 30,
                    e => Kill(e) && e.Airborne && Enemy(e, "Hatchling")))
        },
        ["RoundShield"] = new[]
        {
            new LegendTrial("stormwall", "Stormwall",
                Goal("blocks", "Block ({0}) enemy attacks", 150, Defence)),
            new LegendTrial("fate-turner", "Fate-Turner",
                Goal("parries", "Parry ({0}) enemy attacks", 50, e => Defence(e) && e.Parry)),
            new LegendTrial("last-light", "Last Light",
                Goal("low-health", "Block ({0}) attacks below 35% health", 30,
                    e => Defence(e) && e.LowHealth))
        },
        ["KiteShield"] = new[]
        {
            new LegendTrial("iron-veil", "The Iron Veil",
                Goal("projectiles", "Block ({0}) hostile projectiles", 75,
                    e => Defence(e) && e.Projectile)),
            new LegendTrial("unbroken-gate", "The Unbroken Gate",
                Goal("heavy", "Withstand ({0}) Troll, Berserker or Soldier attacks", 40,
                    e => Defence(e) && e.Heavy && Enemy(e, "Troll", "GoblinBrute", "SeekerBrute"))),
            new LegendTrial("holdfast", "Holdfast",
                new LegendObjective("damage", "Absorb ({0}) damage through successful blocks",
                    15000, Defence, true))
        },
        ["Longsword"] = new[]
        {
            new LegendTrial("kingsfall", "Kingsfall",
                Goal("berserkers", "Slay ({0}) Fuling Berserkers", 12,
                    e => Kill(e) && Enemy(e, "GoblinBrute")),
                Goal("soldiers", "Slay ({0}) Seeker Soldiers", 12,
                    e => Kill(e) && Enemy(e, "SeekerBrute"))),
            new LegendTrial("headsman", "The Headsman",
                Goal("secondary", "Finish ({0}) foes with secondary attacks", 40,
                    e => Kill(e) && e.Secondary)),
            new LegendTrial("red-harvest", "The Red Harvest",
                Goal("triples", "Reap ({0}) triple kills with single swings", 15,
                    e => Kill(e) && e.TripleKill))
        },
        ["ArmourFang"] = new[]
        {
            new LegendTrial("siegebreaker", "Siegebreaker",
                Goal("golems", "Crush ({0}) Stone Golems with the hammer", 15,
                    e => Kill(e) && e.Hammer && Enemy(e, "StoneGolem"))),
            new LegendTrial("mountains-tooth", "Mountain's Tooth",
                Goal("ore", "Break ({0}) ore deposits with the pick", 40,
                    e => e.Action == LegendAction.Ore && e.Pick),
                Goal("pick-kills", "Slay ({0}) foes with the pick", 20,
                    e => Kill(e) && e.Pick)),
            new LegendTrial("twin-verdict", "The Twin Verdict",
                Goal("both-faces", "Slay ({0}) foes using both faces", 30,
                    e => Kill(e) && e.BothFaces))
        }
    };
    /// <summary>
    /// Null or unknown kinds yield an empty array, which callers treat as a kind without legends.
    /// </summary>
    internal static LegendTrial[] For(string kind) =>
        kind != null && Catalog.TryGetValue(kind, out var trials) ? trials : Array.Empty<LegendTrial>();
    /// <summary>
    /// Gives e.g.
    /// v1/Spear/stormwing:distant-throws=20/wyrmspite:drakes=15,serpents=3/heartseeker:unaware=25.
    /// Renaming, reordering or changing the totals of any trial or objective changes the result,
    /// and Read then drops stored counts. Unknown kinds give null.
    /// </summary>
    internal static string Signature(string kind)
    {
        var trials = For(kind);
        return trials.Length == 0 ? null : "v1/" + kind + "/" + string.Join("/", trials.Select(t =>
            t.Id + ":" + string.Join(",", t.Objectives.Select(o =>
                o.Id + "=" + o.Required.ToString(CultureInfo.InvariantCulture)))));
    }
}
