/*
 * Prepares the plugin's BepInEx config file before its entries are bound, and moves legacy files
 * aside afterwards. Open creates the directory and copies an older-named config into place when
 * only that one exists. It then strips fitting-related entries through Clean and FittingEntry,
 * keeps a one-time backup of the uncleaned text, and returns a ConfigFile with automatic saving
 * off. Complete is meant to follow once binding is done: it saves, turns automatic saving back on
 * and archives leftover legacy files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx.Configuration;

namespace EldeBex
{
    internal static class ConfigLifecycle
    {
        /// <summary>
        /// Section names in this set match case-insensitively. The other section checks in
        /// FittingEntry compare exactly, and keys are always compared case-sensitively.
        /// </summary>
        private static readonly HashSet<string> Visuals = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "DaneAxe.Visual", "Sword.Visual", "Spear.Visual", "BeardedAxe.Visual", "BerserkerAxes.Visual", "Bow.Visual", "RoundShield.Visual", "KiteShield.Visual", "Longsword.Visual", "ArmourFang.Visual" };
        /// <summary>
        /// Decides whether a key is fitting data: four transform keys in these visual sections, six
        /// placement keys in the two Placement sections, every key in the three editor sections,
        /// and two single keys. For example ("Sword.Visual", "Scale") is true while
        /// ("Sword.Visual", "Damage") is false.
        /// </summary>
        internal static bool FittingEntry(string section, string key)
        {
            if (Visuals.Contains(section))
            {
                return key == "Position" || key == "Rotation" || key == "Scale" || key == "GripPosition";
            }
            return ((section == "Quiver.Placement" || section == "JavelinCarrier.Placement") && (key == "Position" || key == "Rotation" || key == "Scale" || key == "BodyOffset" || key == "BodyRotation" || key == "Offset")) ||
                (section == "ModelEditor.Controls" || section == "Development.WeaponEditor" || section == "Development.ItemStandEditor") ||
                ((section == "Archery.NockedArrow" && key == "HandOffset") || (section == "Internal" && key == "ApprovedFitRevision"));
        }

        /// <summary>
        /// Works line by line, grouping lines under the most recent [Section] header; lines before
        /// the first header form a headerless group with an empty section name. When nothing
        /// matched, the input string itself is returned, so callers can detect a change by
        /// comparing.
        /// </summary>
        internal static string Clean(string text)
        {
            List<string> output = new List<string>();
            List<string> body = new List<string>();
            string header = null;
            string section = "";
            bool changed = false;
            // Flushes the current group into output. Comment, blank and malformed lines wait in a
            // pending list and travel with the entry that follows them, so a removed entry also
            // loses the description above it. A whole group, header included, is dropped only when
            // at least one entry was removed and none survived. For example, a [Quiver.Placement]
            // holding only Position and Rotation disappears, while one that also holds an
            // unrelated key keeps its header and that key.
            Action finish = () =>
            {
                List<string> retained = new List<string>();
                List<string> comments = new List<string>();
                bool removed = false;
                bool userContent = false;
                foreach (string line in body)
                {
                    string trimmed = line.Trim();
                    int equals = trimmed.IndexOf('=');
                    // IndexOf gives -1 for a blank line and 0 for a line starting with '=', so
                    // both are handled as comments here.
                    if (equals <= 0 || trimmed.StartsWith("#") || trimmed.StartsWith(";"))
                    {
                        comments.Add(line);
                        continue;
                    }
                    if (FittingEntry(section, trimmed.Substring(0, equals).Trim()))
                    {
                        changed = removed = true;
                        comments.Clear();
                    }
                    else
                    {
                        retained.AddRange(comments);
                        comments.Clear();
                        retained.Add(line);
                        userContent = true;
                    }
                }
                // Comments after the last entry stay with the section, but they are lost if the
                // section itself is dropped below.
                retained.AddRange(comments);
                if (!removed || userContent)
                {
                    if (header != null)
                    {
                        output.Add(header);
                    }
                    output.AddRange(retained);
                }
                body.Clear();
            };
            using (StringReader reader = new StringReader(text))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    string trimmed = line.Trim();
                    if (trimmed.StartsWith("[") && trimmed.EndsWith("]"))
                    {
                        // Closes the previous group with its own header and section name before
                        // these are overwritten.
                        finish();
                        header = line;
                        section = trimmed.Substring(1, trimmed.Length - 2);
                    }
                    else
                    {
                        body.Add(line);
                    }
                }
            }
            // Flushes the last group, which has no following header to trigger it.
            finish();
            if (!changed)
            {
                return text;
            }
            // Rejoins with CRLF if the input contained any CRLF, otherwise with LF. One trailing
            // newline is restored when the input ended with one, since ReadLine drops it.
            return string.Join(text.Contains("\r\n") ? "\r\n" : "\n", output) + (text.EndsWith("\n") ? text.Contains("\r\n") ? "\r\n" : "\n" : "");
        }

        /// <summary>
        /// Must run before entries are bound. The legacy file is copied rather than moved, so it is
        /// still there for Complete to archive.
        /// </summary>
        internal static ConfigFile Open(string directory)
        {
            Directory.CreateDirectory(directory);
            string current = Path.Combine(directory, "EldeBex.cfg");
            string original = Path.Combine(directory, "Evtemex.EldeBex.cfg");
            if (!File.Exists(current) && File.Exists(original))
            {
                File.Copy(original, current, false);
            }
            if (File.Exists(current))
            {
                string text = File.ReadAllText(current);
                string cleaned = Clean(text);
                if (cleaned != text)
                {
                    string archive = Path.Combine(directory, "EldeBex.pre-baked-fitting.cfg.bak");
                    // The backup is written only once, so later cleanups never overwrite the first
                    // uncleaned copy.
                    if (!File.Exists(archive))
                    {
                        File.Copy(current, archive, false);
                    }
                    File.WriteAllText(current, cleaned);
                }
            }
            // With both saving options off, each Bind leaves the file untouched; Complete restores
            // saving.
            return new ConfigFile(current, false) { SaveOnConfigSet = false };
        }

        /// <summary>
        /// Call after every entry is bound: a single Save writes the full set, later value changes
        /// save immediately again, and the legacy files are then moved aside.
        /// </summary>
        internal static void Complete(ConfigFile config, string directory)
        {
            config.Save();
            config.SaveOnConfigSet = true;
            Archive(directory, "Evtemex.EldeBex.cfg", "EldeBex.pre-0.5.6.cfg.bak");
            Archive(directory, "Evtemex.EldeBex.Fitting.cfg", "EldeBex.Fitting.cfg.bak");
            Archive(directory, "EldeBex.Fitting.cfg", "EldeBex.Fitting.cfg.bak");
            Archive(directory, "EldeBex.ItemStandFit.cfg", "EldeBex.ItemStandFit.cfg.bak");
            Archive(directory, "EldeBex.DevFit.cfg", "EldeBex.DevFit.cfg.bak");
        }

        /// <summary>
        /// Moves the source to its backup name when the source exists. If that backup already
        /// exists, the current UTC tick count is appended so the earlier backup is kept.
        /// </summary>
        private static void Archive(string directory, string source, string backup)
        {
            string sourcePath = Path.Combine(directory, source);
            if (!File.Exists(sourcePath))
            {
                return;
            }
            string backupPath = Path.Combine(directory, backup);
            if (File.Exists(backupPath))
            {
                backupPath += "." + DateTime.UtcNow.Ticks.ToString();
            }
            File.Move(sourcePath, backupPath);
        }
    }
}
