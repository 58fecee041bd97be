/*
 * Keeps legend progress for one weapon kind in a single pipe-separated string with six fields: L1,
 * the kind, the rules signature, the winning trial id or '-', a comma list of objective counts in
 * catalog order, and a comma list of event ids already counted. Read parses that string and falls
 * back to zero counts on any mismatch. AwardCounts then sets every objective of the winning trial
 * to its Required value. Apply checks an incoming event, reads the state, adds the event's amount
 * to each matching objective that is not yet finished, records the first completed trial as winner
 * and writes the string back. Describe and DescribeAll render the same parsed counts, and once a
 * winner id is stored Apply rejects every further event.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace EldeBex;

internal static class LegendLedger
{
    internal const string DataKey = "EldeBex.Legend.v1";
    internal const string UnlockKey = "EldeBex.Legend.Unlocked.v1";
    private const int MaxSavedLength = 65536;
    private const int MaxEvents = 512;
    private const int MaxEventLength = 160;
    /// <summary>
    /// Parsed ledger: Counts holds one array per trial with one slot per objective, Winner is a
    /// trial id or null, and Events holds counted ids oldest first, so trimming removes from the
    /// front.
    /// </summary>
    private sealed class State
    {
        internal float[][] Counts;
        internal string Winner;
        internal readonly List<string> Events = new List<string>();
    }
    private static float[][] Empty(LegendTrial[] trials) =>
        trials.Select(t => new float[t.Objectives.Length]).ToArray();
    /// <summary>
    /// Event ids are 1 to 160 characters of letters, digits and : - _ . / so they cannot contain
    /// the ',' or '|' separators of the saved string.
    /// </summary>
    internal static bool ValidEventId(string id) =>
        !string.IsNullOrEmpty(id) && id.Length <= MaxEventLength && id.All(c =>
            char.IsLetterOrDigit(c) || c == ':' || c == '-' || c == '_' || c == '.' || c == '/');
    private static bool Finite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);
    private static string[] Header(string kind, string saved)
    {
        if (string.IsNullOrEmpty(saved)) return null;
        // An oversized string still has its header read from its first 1024 characters, so a
        // stored winner stays readable even though Read discards the counts of such a string.
        var text = saved.Length > MaxSavedLength ? saved.Substring(0, 1024) : saved;
        var parts = text.Split('|');
        // Returns null unless the version tag and kind match, and callers treat null as no saved
        // data.
        return parts.Length >= 4 && parts[0] == "L1" && parts[1] == kind ? parts : null;
    }
    private static LegendTrial Winner(string kind, string saved)
    {
        var parts = Header(kind, saved);
        // A marker that names no trial of this kind yields null here, but HasAwardMarker still
        // treats it as an award.
        return parts == null || parts[3] == "-" ? null :
            Array.Find(LegendRules.For(kind), t => t.Id == parts[3]);
    }
    private static bool HasAwardMarker(string kind, string saved)
    {
        var parts = Header(kind, saved);
        return parts != null && parts[3] != "-";
    }
    internal static string AwardedName(string kind, string saved)
    {
        var trial = Winner(kind, saved);
        return trial?.Name;
    }
    private static State Read(string kind, string saved)
    {
        var trials = LegendRules.For(kind);
        var state = new State { Counts = Empty(trials) };
        var parts = Header(kind, saved);
        var winner = Winner(kind, saved);
        state.Winner = winner?.Id;
        // Each early return below keeps the winner but leaves every count at zero, so a partly
        // parsed string never mixes kept and rejected values; after a catalog change the signature
        // no longer matches and the stored counts are dropped in the same way.
        if (parts == null || saved.Length > MaxSavedLength || parts.Length != 6 ||
            parts[2] != LegendRules.Signature(kind))
            return AwardCounts(state, trials);
        var values = parts[4].Split(',');
        // The flattened list needs exactly one value per objective across all trials, e.g. 4 for
        // Spear (1 + 2 + 1).
        if (values.Length != trials.Sum(t => t.Objectives.Length))
            return AwardCounts(state, trials);
        int iv = 0;
        for (int a = 0; a < trials.Length; a++)
            for (int o = 0; o < trials[a].Objectives.Length; o++)
            {
                float value;
                // A value that is non-finite, negative or above Required resets all counts instead
                // of being clamped.
                if (!float.TryParse(values[iv++], NumberStyles.Float, CultureInfo.InvariantCulture, out value) ||
                    !Finite(value) || value < 0 || value > trials[a].Objectives[o].Required)
                {
                    state.Counts = Empty(trials);
                    return AwardCounts(state, trials);
                }
                state.Counts[a][o] = value;
            }
        if (!string.IsNullOrEmpty(parts[5]))
        {
            var ids = parts[5].Split(',');
            // More than 512 ids, a malformed id or a repeated id also voids the counts, and no
            // events are kept.
            if (ids.Length > MaxEvents || ids.Any(id => !ValidEventId(id)) ||
                ids.Distinct(StringComparer.Ordinal).Count() != ids.Length)
            {
                state.Counts = Empty(trials);
                return AwardCounts(state, trials);
            }
            state.Events.AddRange(ids);
        }
        return AwardCounts(state, trials);
    }
    /// <summary>
    /// Forces each objective of the stored winner to Required, so displays show the winning trial
    /// as complete whatever the counts field held.
    /// </summary>
    private static State AwardCounts(State state, LegendTrial[] trials)
    {
        if (state.Winner != null)
        {
            int a = Array.FindIndex(trials, t => t.Id == state.Winner);
            if (a >= 0)
                for (int o = 0; o < trials[a].Objectives.Length; o++)
                    state.Counts[a][o] = trials[a].Objectives[o].Required;
        }
        return state;
    }
    private static bool Complete(LegendTrial trial, float[] counts)
    {
        for (int i = 0; i < trial.Objectives.Length; i++)
            if (counts[i] < trial.Objectives[i].Required) return false;
        return true;
    }
    private static string Write(string kind, State state)
    {
        // Counts use the round-trip "R" format with the invariant culture so that Read parses back
        // the same floats; a null winner is written as '-'.
        var text = "L1|" + kind + "|" + LegendRules.Signature(kind) + "|" + (state.Winner ?? "-") + "|" +
            string.Join(",", state.Counts.SelectMany(x => x).Select(x => x.ToString("R", CultureInfo.InvariantCulture))) + "|";
        // With a winner the event list is written empty, because Apply rejects all later events
        // through HasAwardMarker.
        if (state.Winner != null) return text;
        // Drops the oldest ids until the result fits; the test adds each id plus one comma, minus
        // one, which is the exact length of the joined string.
        while (state.Events.Count > 0 &&
               text.Length + state.Events.Sum(id => id.Length + 1) - 1 > MaxSavedLength)
            state.Events.RemoveAt(0);
        return text + string.Join(",", state.Events);
    }
    /// <summary>
    /// On every false result updated stays equal to saved: a rejected event, an id already counted,
    /// or an event that advances nothing; only true means updated holds a new ledger string.
    /// </summary>
    internal static bool Apply(string kind, string saved, LegendEvent value, out string updated, out string awardedName)
    {
        updated = saved;
        awardedName = null;
        var trials = LegendRules.For(kind);
        // Enemy names are limited to 128 letters, digits and underscores, and distance and blocked
        // damage must be finite and non-negative.
        if (trials.Length == 0 || value == null || !ValidEventId(value.Id) ||
            !Enum.IsDefined(typeof(LegendAction), value.Action) ||
            !Finite(value.Distance) || !Finite(value.BlockedDamage) ||
            value.Distance < 0 || value.BlockedDamage < 0 || HasAwardMarker(kind, saved) ||
            value.Enemy != null && (value.Enemy.Length > 128 ||
                value.Enemy.Any(c => !char.IsLetterOrDigit(c) && c != '_'))) return false;
        var state = Read(kind, saved);
        if (state.Events.Contains(value.Id)) return false;
        bool changed = false;
        for (int a = 0; a < trials.Length; a++)
            for (int o = 0; o < trials[a].Objectives.Length; o++)
            {
                var objective = trials[a].Objectives[o];
                float amount = objective.Amount(value);
                if (!Finite(amount) || amount <= 0 || state.Counts[a][o] >= objective.Required) continue;
                // Each step is capped at Required; e.g. Holdfast at 14900 of 15000 with 300
                // blocked damage becomes min(15000, 14900 + 300) = 15000.
                float next = Math.Min(objective.Required, state.Counts[a][o] + Math.Min(objective.Required, amount));
                if (next > state.Counts[a][o]) { state.Counts[a][o] = next; changed = true; }
            }
        if (!changed) return false;
        // If one event completes several trials, the first in catalog order wins.
        for (int a = 0; a < trials.Length; a++)
            if (Complete(trials[a], state.Counts[a]))
            {
                state.Winner = trials[a].Id;
                awardedName = trials[a].Name;
                break;
            }
        if (state.Winner == null)
        {
            // Ids are recorded only while there is no winner, and at 512 ids the oldest is dropped
            // to stay within the cap that Read enforces.
            if (state.Events.Count >= MaxEvents) state.Events.RemoveAt(0);
            state.Events.Add(value.Id);
        }
        updated = Write(kind, state);
        return true;
    }
    internal static float[][] Counts(string kind, string saved) => Read(kind, saved).Counts;
    private static string TrialText(LegendTrial trial, float[] counts)
    {
        return trial.Name + "\n" + string.Join("\n",
            trial.Objectives.Select((o, i) => o.Text(counts[i])));
    }
    internal static string Describe(string kind, string saved)
    {
        var awarded = AwardedName(kind, saved);
        if (awarded != null) return "Legend earned: " + awarded;
        var trials = LegendRules.For(kind);
        if (trials.Length == 0) return string.Empty;
        var counts = Counts(kind, saved);
        // Selects the trial with the highest mean fraction complete; best starts at -1 so the
        // first trial is chosen when all are at zero, and ties keep the earlier trial. E.g.
        // Wolfsbane at 20/40 wolves and 5/10 cultists scores (0.5 + 0.5) / 2 = 0.5.
        int selected = 0;
        float best = -1;
        for (int a = 0; a < trials.Length; a++)
        {
            float progress = 0;
            for (int o = 0; o < trials[a].Objectives.Length; o++)
                progress += counts[a][o] / trials[a].Objectives[o].Required;
            progress /= trials[a].Objectives.Length;
            if (progress > best) { best = progress; selected = a; }
        }
        return "LEGEND - " + TrialText(trials[selected], counts[selected]) + "\nOptional - unlocks weapon name";
    }
    internal static string DescribeAll(string kind, string saved)
    {
        var awarded = AwardedName(kind, saved);
        if (awarded != null) return "Legend earned: " + awarded;
        var trials = LegendRules.For(kind);
        var counts = Counts(kind, saved);
        // Unknown kinds have no trials, so this returns an empty string.
        return string.Join("\n\n", trials.Select((t, i) => TrialText(t, counts[i])));
    }
}
