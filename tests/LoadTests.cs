/*
 * Checks that the plug-in came up through the BepInEx chainloader under its id, logged its loaded
 * line without any line starting with an error or fatal tag, had every type carrying a
 * HarmonyPatch attribute actually applied, and registered a prefab for each of its weapons, ten in
 * all.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using HarmonyLib;
using Xunit;

[Collection("Game")]
public sealed class LoadTests
{
    [Fact]
    public void PluginLoadsThroughTheLoaderWithEveryPatchAndTheTenWeapons()
    {
        Assert.True(Chainloader.PluginInfos.ContainsKey("Evtemex.EldeBex"));
        List<string> lines = BepInEx.Logging.Logger.Lines;
        Assert.Contains(lines, l => l.Contains("EldeBex 0.5.31.0 loaded:"));
        Assert.DoesNotContain(lines, l => l.StartsWith("[Error") || l.StartsWith("[Fatal"));
        // The declaring types of every prefix, postfix, transpiler and finalizer currently
        // applied.
        HashSet<System.Type> applied = new HashSet<System.Type>(Harmony.GetAllPatchedMethods()
            .Select(Harmony.GetPatchInfo)
            .SelectMany(p => p.Prefixes.Concat(p.Postfixes).Concat(p.Transpilers).Concat(p.Finalizers))
            .Select(p => p.PatchMethod.DeclaringType));
        IEnumerable<System.Type> declared = typeof(EldeBex.Plugin).Assembly.GetTypes()
            .Where(t => t.GetCustomAttributes<HarmonyPatch>().Any());
        Assert.All(declared, t => Assert.Contains(t, applied));
        foreach (EldeBex.WeaponDefinition weapon in EldeBex.Weapons.All)
            Assert.NotNull(ObjectDB.instance.GetItemPrefab(weapon.Prefab));
        Assert.Equal(10, EldeBex.Weapons.All.Count());
    }
}
