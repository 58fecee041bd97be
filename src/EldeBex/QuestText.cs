/*
 * Builds the quest text for a quenching quest: a title line, then either a completion notice or
 * one line per objective. Completion and per-objective counts come from Complete and Counts,
 * reached through the static import of QuenchingLedger and read from the saved string. Words picks
 * the verb, singular and past tense for each objective from its event kind, its label and the
 * weapon kind.
 */
using System;
using System.Linq;
using static EldeBex.QuenchingLedger;

namespace EldeBex {
    internal static class QuestText {
        internal static string CompletionMarker = "✓";

        internal static string View(string baseName, string kind, int quality, QuenchingQuest quest, string saved) {
            if (quest == null) return string.Empty;
            string title = $"{baseName} -> Level {quest.Target}";
            // The return place depends on the target and the weapon kind. A target above 10 sends
            // the player to the Forge of Potential. Otherwise a Bow goes to the workbench and
            // anything else to the forge.
            if (Complete(quest, saved)) return $"{title}\nSteel quenched - Return to the {(quest.Target > 10 ? "Forge of Potential." : kind == "Bow" ? "workbench." : "forge.")}";
            // A null quest.Title falls back to a title built by QuenchingRules from the weapon
            // kind and target.
            return $"{title}\n{quest.Title ?? QuenchingRules.Title(kind, quest.Target)}\n{Objectives(quest, saved)}";
        }

        internal static string Objectives(QuenchingQuest quest, string saved) {
            if (quest == null) return string.Empty;
            int[] counts = Counts(quest, saved);
            // Counts are matched to objectives by position. Remaining is clamped at 0, so counting
            // past Required still shows the objective as done.
            return string.Join("\n", quest.Objectives.Select((goal, index) =>
                Line(goal, Math.Max(0, goal.Required - counts[index]), quest.Kind)));
        }

        internal static string Line(QuenchingObjective goal, int remaining, string kind = null) {
            var phrase = Words(goal, kind);
            // Worked case: label "Wolves". Remaining 0 gives "✓ Wolves hunted". Remaining 1 gives
            // "Hunt (1) Wolf", and 3 gives "Hunt (3) Wolves".
            if (remaining <= 0) return $"{CompletionMarker} {goal.Label} {phrase.Past}";
            // Suffix is appended after the noun, so "Charred foes" reads "Lay (2) Charred foes to
            // rest".
            return $"{phrase.Verb} ({remaining}) {(remaining == 1 ? phrase.Singular : goal.Label)}{phrase.Suffix}";
        }

        /// <summary>
        /// Suffix starts empty. Only the "Charred foes" case sets it.
        /// </summary>
        private sealed class Phrase { internal string Verb, Singular, Past, Suffix = ""; }
        private static Phrase Words(QuenchingObjective goal, string kind) {
            string label = goal.Label;
            // Any non-kill event is a defence objective: Parry, HeavyBlock (shown as "Withstand"),
            // or otherwise Block. The singular drops one trailing letter only for labels ending in
            // "attacks", "projectiles" or "blows". Other labels stay as they are.
            if (goal.Event != QuestEventKind.Kill) {
                bool parry = goal.Event == QuestEventKind.Parry, heavy = goal.Event == QuestEventKind.HeavyBlock;
                return new Phrase { Verb = parry ? "Parry" : heavy ? "Withstand" : "Block", Past = parry ? "parried" : heavy ? "withstood" : "blocked",
                    Singular = label.EndsWith("attacks", StringComparison.Ordinal) ? label.Substring(0, label.Length - 1) :
                        label.EndsWith("projectiles", StringComparison.Ordinal) ? label.Substring(0, label.Length - 1) :
                        label.EndsWith("blows", StringComparison.Ordinal) ? label.Substring(0, label.Length - 1) : label };
            }
            // Kill labels must match exactly, case included. An unknown label falls to "Slay" with
            // the label as its own singular, so "1" and "many" read the same. The Bow kind changes
            // the verbs only for Cultists and Fulings.
            switch (label) {
                case "Wolves": return new Phrase { Verb = "Hunt", Singular = "Wolf", Past = "hunted" };
                case "Cultists": return new Phrase { Verb = kind == "Bow" ? "Silence" : "Cull", Singular = "Cultist", Past = kind == "Bow" ? "silenced" : "culled" };
                case "Fulings": return new Phrase { Verb = kind == "Bow" ? "Fell" : "Slay", Singular = "Fuling", Past = kind == "Bow" ? "felled" : "slain" };
                case "Berserkers": return new Phrase { Verb = "Overcome", Singular = "Berserker", Past = "overcome" };
                case "Shamans": return new Phrase { Verb = "Silence", Singular = "Shaman", Past = "silenced" };
                case "Seekers": return new Phrase { Verb = "Cull", Singular = "Seeker", Past = "culled" };
                case "Seeker soldiers": return new Phrase { Verb = "Slay", Singular = "Seeker soldier", Past = "slain" };
                case "Charred foes": return new Phrase { Verb = "Lay", Singular = "Charred foe", Past = "laid to rest", Suffix = " to rest" };
                case "Asksvin": return new Phrase { Verb = "Hunt", Singular = "Asksvin", Past = "hunted" };
                case "Morgen": return new Phrase { Verb = "Slay", Singular = "Morgen", Past = "slain" };
                case "Deep North foes": return new Phrase { Verb = "Slay", Singular = "Deep North foe", Past = "slain" };
                case "Ashlands / Deep North foes": return new Phrase { Verb = "Slay", Singular = "Ashlands / Deep North foe", Past = "slain" };
                default: return new Phrase { Verb = "Slay", Singular = label, Past = "slain" };
            }
        }
    }
}
