using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace EldeBex;

/// <summary>
/// The progress of one quenching trial is kept on the item under StageKey(target) as one
/// pipe-separated string: "signature|counts|ids". The counts follow the quest's objective order
/// and the ids are the deaths and blocks already counted, so none is counted twice.
/// </summary>
internal static class QuenchingLedger
{
    private const string StagePrefix = "EldeBex.Quenching.Stage.v1.";
    private const int MaxSavedLength = 65536;
    private const int MaxIds = 512;
    private sealed class State
    {
        internal int[] Counts;
        internal readonly List<string> Ids = new List<string>();
    }
    internal static string StageKey(int level) => StagePrefix + level.ToString(CultureInfo.InvariantCulture);
    // Item ids are Guid.NewGuid().ToString("N"): exactly 32 lower-case hex digits. The fixed
    // length lets Quenching.Flush cut the id back out of a pending key.
    internal static bool ValidId(string id) =>
        id != null && id.Length == 32 && id.All(c => c is >= '0' and <= '9' or >= 'a' and <= 'f');
    // A death id is "worldUID:victim". It shares the legend event id rules, which keep ',', '|'
    // and ';' out of the saved value and the pending record.
    internal static bool ValidDeath(string id)
    {
        if (!LegendLedger.ValidEventId(id)) return false;
        int bar = id.IndexOf(':');
        return bar > 0 && bar < id.Length - 1 && long.TryParse(id.Substring(0, bar),
            NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out _);
    }
    private static State Read(QuenchingQuest quest, string saved)
    {
        var state = new State { Counts = new int[quest.Objectives.Length] };
        if (string.IsNullOrEmpty(saved) || saved.Length > MaxSavedLength) return state;
        var parts = saved.Split('|');
        // Counts are kept only under the current signature; a changed objective set starts over
        // instead of misplacing values.
        if (parts.Length != 3 || parts[0] != quest.Signature) return state;
        var values = parts[1].Split(',');
        if (values.Length != state.Counts.Length) return state;
        var counts = new int[values.Length];
        for (int i = 0; i < values.Length; i++)
            if (!int.TryParse(values[i], NumberStyles.None, CultureInfo.InvariantCulture, out counts[i]) ||
                counts[i] > quest.Objectives[i].Required) return state;
        if (parts[2].Length > 0)
        {
            var ids = parts[2].Split(',');
            // A bad id list resets the counts too, since they could then include replayed events.
            if (ids.Length > MaxIds || ids.Any(id => !LegendLedger.ValidEventId(id)) ||
                ids.Distinct(StringComparer.Ordinal).Count() != ids.Length) return state;
            state.Ids.AddRange(ids);
        }
        state.Counts = counts;
        return state;
    }
    private static bool Full(QuenchingQuest quest, int[] counts)
    {
        for (int i = 0; i < counts.Length; i++)
            if (counts[i] < quest.Objectives[i].Required) return false;
        return true;
    }
    private static string Write(QuenchingQuest quest, State state)
    {
        var text = quest.Signature + "|" +
            string.Join(",", state.Counts.Select(x => x.ToString(CultureInfo.InvariantCulture))) + "|";
        // A complete trial stores no ids because no further event can raise a count.
        if (Full(quest, state.Counts)) return text;
        // The oldest ids are dropped first until the whole string fits MaxSavedLength; the minus
        // one accounts for there being one fewer comma than ids.
        while (state.Ids.Count > 0 && text.Length + state.Ids.Sum(id => id.Length + 1) - 1 > MaxSavedLength)
            state.Ids.RemoveAt(0);
        return text + string.Join(",", state.Ids);
    }
    internal static int[] Counts(QuenchingQuest quest, string saved) => Read(quest, saved).Counts;
    internal static bool Complete(QuenchingQuest quest, string saved) => Full(quest, Counts(quest, saved));
    /// <summary>
    /// Adds one to every objective that counts the event, never past Required. A repeated id, or
    /// an event that raises nothing, returns false, leaves updated equal to saved and is not
    /// recorded.
    /// </summary>
    private static bool Apply(QuenchingQuest quest, string saved, string id, Func<QuenchingObjective, bool> counts,
        out string updated)
    {
        updated = saved;
        var state = Read(quest, saved);
        if (state.Ids.Contains(id)) return false;
        bool changed = false;
        for (int i = 0; i < quest.Objectives.Length; i++)
            if (state.Counts[i] < quest.Objectives[i].Required && counts(quest.Objectives[i]))
            {
                state.Counts[i]++;
                changed = true;
            }
        if (!changed) return false;
        // The id history is a bounded queue; the oldest id is evicted at MaxIds, so an evicted id
        // could later be counted again.
        if (state.Ids.Count >= MaxIds) state.Ids.RemoveAt(0);
        state.Ids.Add(id);
        updated = Write(quest, state);
        return true;
    }
    internal static bool Credit(QuenchingQuest quest, string saved, string creature, string deathId, out string updated)
    {
        updated = saved;
        if (quest == null || creature == null || !ValidDeath(deathId)) return false;
        return Apply(quest, saved, deathId, o => o.Event == QuestEventKind.Kill && o.Matches(creature), out updated);
    }
    /// <summary>
    /// A block counts for Block goals; a parry, a projectile or a heavy blow also counts for the
    /// Parry, ProjectileBlock or HeavyBlock goals. Only goals listing the enemy count.
    /// </summary>
    internal static bool CreditDefence(QuenchingQuest quest, string saved, string enemy, string eventId, bool parry,
        bool projectile, bool heavy, out string updated)
    {
        updated = saved;
        if (quest == null || enemy == null || !LegendLedger.ValidEventId(eventId)) return false;
        return Apply(quest, saved, eventId, o => o.Matches(enemy) && o.Event switch
        {
            QuestEventKind.Block => true,
            QuestEventKind.Parry => parry,
            QuestEventKind.ProjectileBlock => projectile,
            QuestEventKind.HeavyBlock => heavy,
            _ => false
        }, out updated);
    }
}
