// The settings file: the legacy rename, the fitting clean-up and its backups (through
// ConfigLifecycle as the plug-in's Awake calls it, on a temp folder) and a headless start in its own process.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using EldeBex;
using Xunit;

/// <summary>
/// These tests work on fresh temp folders and a separate host process. They belong to the Game
/// collection, so they never run in parallel with the scene tests.
/// </summary>
[Collection("Game")]
public sealed class SettingsTests
{
    /// <summary>
    /// Legacy settings text with CRLF endings. It mixes user lines (a note and BumpStrength) with
    /// fitting entries (Position, the WeaponEditor section and ApprovedFitRevision), which Clean is
    /// expected to drop.
    /// </summary>
    private const string Legacy = "## Settings file was created by plugin EldeBex v0.5.5\r\n\r\n[DaneAxe.Visual]\r\n\r\n" +
        "## Where the model sits\r\nPosition = 0.1,0,0\r\n# my own note\r\nBumpStrength = 0.9\r\n\r\n" +
        "[Development.WeaponEditor]\r\nEnabled = true\r\n\r\n[Internal]\r\nApprovedFitRevision = 3\r\nSeen = 1\r\n";

    /// <summary>
    /// Each call creates a new folder with a GUID name under the temp path, so no two runs share
    /// files. The callers delete it in finally.
    /// </summary>
    private static string Folder() => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "EldeBex.Settings." + Guid.NewGuid().ToString("N"))).FullName;

    [Fact]
    public void LegacySettingsAreRenamedCleanedAndArchivedWithoutOverwritingABackup()
    {
        Play.Reset();
        string dir = Folder();
        try
        {
            // The legacy-named settings file is written beside an old and a newer fitting file.
            File.WriteAllText(Path.Combine(dir, "Evtemex.EldeBex.cfg"), Legacy);
            File.WriteAllText(Path.Combine(dir, "Evtemex.EldeBex.Fitting.cfg"), "old fitting");
            File.WriteAllText(Path.Combine(dir, "EldeBex.Fitting.cfg"), "newer fitting");
            // Open archives the legacy text before cleaning it and writes the cleaned copy under
            // the new name.
            ConfigFile config = ConfigLifecycle.Open(dir);
            Assert.Equal(Legacy, File.ReadAllText(Path.Combine(dir, "EldeBex.pre-baked-fitting.cfg.bak")));
            string cleaned = File.ReadAllText(Path.Combine(dir, "EldeBex.cfg"));
            Assert.DoesNotContain("Position", cleaned);
            Assert.DoesNotContain("WeaponEditor", cleaned);
            ConfigEntry<float> bump = config.Bind("DaneAxe.Visual", "BumpStrength", 0.65f, "");
            // The user's 0.9 wins over the bind default of 0.65, which shows that the cleaned file
            // kept the line.
            Assert.Equal(0.9f, bump.Value);
            // Complete removes the legacy file, archives it under a second name and backs up both
            // fitting files.
            ConfigLifecycle.Complete(config, dir);
            Assert.False(File.Exists(Path.Combine(dir, "Evtemex.EldeBex.cfg")));
            Assert.Equal(Legacy, File.ReadAllText(Path.Combine(dir, "EldeBex.pre-0.5.6.cfg.bak")));
            // Both fitting texts must end up as backups, whatever suffix each one was given.
            Assert.Equal(new[] { "newer fitting", "old fitting" }, Directory.GetFiles(dir, "EldeBex.Fitting.cfg.bak*").Select(File.ReadAllText).OrderBy(t => t));
            Assert.Contains("Seen = 1", File.ReadAllText(Path.Combine(dir, "EldeBex.cfg")));
            // Setting a bound value saves it to the new file straight away.
            bump.Value = 1.1f;
            Assert.Contains("BumpStrength = 1.1", File.ReadAllText(Path.Combine(dir, "EldeBex.cfg")));

            // A later start with fitting entries and a legacy file again keeps the first backups.
            File.WriteAllText(Path.Combine(dir, "Evtemex.EldeBex.cfg"), "[Internal]\nSeen = 2\n");
            // The new file now holds a fitting entry again, so the next Open has to clean it.
            File.WriteAllText(Path.Combine(dir, "EldeBex.cfg"), "[Sword.Visual]\nScale = 2\n");
            ConfigLifecycle.Complete(ConfigLifecycle.Open(dir), dir);
            Assert.Equal(Legacy, File.ReadAllText(Path.Combine(dir, "EldeBex.pre-baked-fitting.cfg.bak")));
            Assert.Equal(Legacy, File.ReadAllText(Path.Combine(dir, "EldeBex.pre-0.5.6.cfg.bak")));
            // The second legacy text takes a backup name with an extra suffix, because the plain
            // .bak name is already taken and is left untouched.
            Assert.Equal("[Internal]\nSeen = 2\n", File.ReadAllText(Directory.GetFiles(dir, "EldeBex.pre-0.5.6.cfg.bak*").Single(f => !f.EndsWith(".bak"))));
            // The new file already exists, so the second legacy file's values are archived but not
            // merged into it.
            Assert.DoesNotContain("Seen", File.ReadAllText(Path.Combine(dir, "EldeBex.cfg")));
        }
        finally { Directory.Delete(dir, true); }
    }

    [Fact]
    public void CleanDropsOnlyTheFittingEntriesAndKeepsTheUsersLinesAndLineEndings()
    {
        Play.Reset();
        // Only the fitting lines and the blank line after them go. The header, the user's note and
        // the CRLF endings stay.
        Assert.Equal("## Settings file was created by plugin EldeBex v0.5.5\r\n\r\n[DaneAxe.Visual]\r\n# my own note\r\nBumpStrength = 0.9\r\n\r\n" +
            "[Internal]\r\nSeen = 1\r\n", ConfigLifecycle.Clean(Legacy));
        // A section that held only fitting entries loses its header too. Text without a final
        // newline stays without one.
        Assert.Equal("[A]\nB = 1", ConfigLifecycle.Clean("[Quiver.Placement]\nBodyOffset = 1\n[A]\nB = 1"));
        // A section keeps its header when a non-fitting entry remains in it.
        Assert.Equal("[JavelinCarrier.Placement]\nEnabled = true\n", ConfigLifecycle.Clean("[JavelinCarrier.Placement]\nScale = 1\nEnabled = true\n"));
        string untouched = "[Spear.Visual]\nStyle = 2\n[Archery.NockedArrow]\nEnabled = true\n";
        // When there is nothing to drop, the same string instance is returned.
        Assert.Same(untouched, ConfigLifecycle.Clean(untouched));
    }

    [Fact]
    public void AHeadlessStartBindsTheSettingsAndRegistersTheWeaponsWithoutTheClientParts()
    {
        Play.Reset();
        string dir = Folder();
        try
        {
            // Reuses the running dotnet executable when the tests run under it, and otherwise
            // relies on dotnet being on the path.
            string dotnet = Path.GetFileNameWithoutExtension(Environment.ProcessPath) == "dotnet" ? Environment.ProcessPath : "dotnet";
            ProcessStartInfo start = new ProcessStartInfo(dotnet)
            {
                RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false,
                WorkingDirectory = AppContext.BaseDirectory
            };
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Host.dll"));
            start.ArgumentList.Add("-batchmode");
            // The host writes its settings into the temp folder.
            start.Environment["BEPINEX_CONFIG_PATH"] = dir;
            using Process host = Process.Start(start);
            // Stdin is closed at once, so the host gets no input.
            host.StandardInput.Close();
            // Stderr is read asynchronously while stdout is read to the end, so neither pipe can
            // fill up and stall the host.
            var errors = host.StandardError.ReadToEndAsync();
            string log = host.StandardOutput.ReadToEnd();
            // Waits at most 120 seconds for the host to exit.
            Assert.True(host.WaitForExit(120000));
            Assert.Equal(0, host.ExitCode);
            Assert.Equal("", errors.Result);
            Assert.Contains("Headless server: client quiver and javelin carrier components are intentionally skipped.", log);
            // Exactly ten log lines report a registration.
            Assert.Equal(10, log.Split('\n').Count(l => l.Contains("Registered EldeBex_")));
            Assert.DoesNotContain("[Error", log);
            Assert.DoesNotContain("Quiver 0.1.0 loaded", log);
            Assert.DoesNotContain("Javelin carrier ready", log);
            // The file holds the default of 0.65 and no quiver or javelin carrier sections.
            string settings = File.ReadAllText(Path.Combine(dir, "EldeBex.cfg"));
            Assert.Contains("BumpStrength = 0.65", settings);
            Assert.DoesNotContain("[JavelinCarrier.", settings);
            Assert.DoesNotContain("[Quiver.", settings);
        }
        finally { Directory.Delete(dir, true); }
    }
}
