/*
 * Entry point of the mod: Awake opens and binds the settings, initialises the feature modules and
 * applies every Harmony patch in the assembly. It starts the quiver and carrier components only on
 * a client that is not headless and where BackpackBridge reports availability. Update ticks the
 * HUD and modes every frame, and every two seconds it ensures weapon registration again and
 * refreshes the local player's weapon quality and pending quenching. The patch classes below
 * repeat weapon registration when the object and network databases load, and they filter the
 * crafting list for custom weapons.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace EldeBex;

[BepInPlugin("Evtemex.EldeBex", "EldeBex", "0.5.31.0")]
[BepInDependency("ishid4.mods.betterarchery", BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency("NordeTor", BepInDependency.DependencyFlags.SoftDependency)]
[BepInIncompatibility("NordeTor_addon_Quiver")]
public sealed class Plugin : BaseUnityPlugin
{
    internal static BepInEx.Logging.ManualLogSource Log;
    internal static ConfigEntry<float> NormalStrength;
    private Harmony harmony;
    private float next;
    private ConfigFile Settings;
    internal static ApprovedFit.Pose Mount(WeaponDefinition d) => ApprovedFit.For(d.Prefab);
    private void Awake()
    {
        Log = Logger;
        Settings = ConfigLifecycle.Open(Paths.ConfigPath);
        NormalStrength = Settings.Bind("DaneAxe.Visual", "BumpStrength", 0.65f,
            new ConfigDescription("Forged-iron and wood normal-map strength; restart after changes.",
                new AcceptableValueRange<float>(0f, 1.5f)));
        ArcheryFeatures.Initialize(Settings);
        QuenchingHud.Initialize(Settings);
        ArmourFangMode.Initialize(Settings);
        harmony = new Harmony("Evtemex.EldeBex");
        harmony.PatchAll(typeof(Plugin).Assembly);
        if (BackpackBridge.Available) ArcheryCompatibility.Initialize(harmony);
        if (Application.isBatchMode)
        {
            Logger.LogInfo("Headless server: client quiver and javelin carrier components are intentionally skipped. Weapons remain available.");
        }
        else if (BackpackBridge.Available)
        {
            StartQuiver();
        }
        else
        {
            Logger.LogInfo("Compatible NordeTor is unavailable; quiver and javelin carrier features are inactive. Weapons remain available.");
        }
        if (!Application.isBatchMode)
        {
            Fitting.Initialize(Settings);
            StandFitting.Initialize(gameObject);
        }
        PotentialOddsDisplay.Install();
        // Complete runs after all the Initialize calls above have bound their entries.
        ConfigLifecycle.Complete(Settings, Paths.ConfigPath);
        DevQuenchCommand.Initialize();
        Logger.LogInfo("EldeBex 0.5.31.0 loaded: Better Archery compatibility, quenching trials and weapon legends.");
    }

    /// <summary>
    /// NoInlining keeps the NordeTor type references in their own method, so they are resolved only
    /// when this method is JIT-compiled, which happens only on the path where
    /// BackpackBridge.Available is true.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private void StartQuiver()
    {
        gameObject.AddComponent<NordeTor.Quiver.Plugin>().Initialize(Settings, Logger);
        gameObject.AddComponent<EldeBex.Carrier.Plugin>().Initialize(Settings, Logger);
    }

    private void Update()
    {
        DevQuenchCommand.Tick();
        QuenchingHud.Tick();
        ArmourFangMode.Tick();
        // next starts at 0, so the first frame does the periodic work, which then repeats every 2
        // seconds of real time.
        if (Time.realtimeSinceStartup < next) return;
        next = Time.realtimeSinceStartup + 2f;
        WeaponRegistry.Ensure(null, null, false);
        // Unity's bool conversion is false when there is no local player or it has been destroyed.
        if ((bool)Player.m_localPlayer)
        {
            WeaponQuality.Refresh(Player.m_localPlayer.GetInventory());
            Quenching.Flush(Player.m_localPlayer);
        }
    }

    private void OnDestroy()
    {
        DevQuenchCommand.Dispose();
        QuenchingHud.Dispose();
        PotentialOddsDisplay.Dispose();
        // Null-conditional because harmony is assigned partway through Awake.
        harmony?.UnpatchSelf();
    }
}

[HarmonyPatch(typeof(ObjectDB), "Awake")]
internal static class DatabaseAwake
{
    private static void Postfix(ObjectDB __instance) => WeaponRegistry.Ensure(__instance, null, true);
}

[HarmonyPatch(typeof(ObjectDB), "CopyOtherDB")]
internal static class DatabaseCopy
{
    private static void Postfix(ObjectDB __instance) => WeaponRegistry.Ensure(__instance, null, true);
}

[HarmonyPatch(typeof(ZNetScene), "Awake")]
internal static class NetworkAwake
{
    private static void Postfix(ZNetScene __instance) => WeaponRegistry.Ensure(null, __instance, true);
}

[HarmonyPatch(typeof(InventoryGui), "AddRecipeToList")]
internal static class PotentialRecipeFilter
{
    /// <summary>
    /// __0 to __2 are the original method's arguments by position; returning false skips
    /// AddRecipeToList and hides the recipe, and returning true lists it as normal.
    /// </summary>
    private static bool Prefix(Player __0, Recipe __1, ItemDrop.ItemData __2)
    {
        bool custom = WeaponQuality.Is(__2);
        // With no existing item the recipe is a new craft, so the output prefab's name is looked
        // up among the mod's weapons.
        if (!custom && __2 == null && __1 != null && __1.m_item != null)
            custom = Weapons.Find(__1.m_item.gameObject.name) != null;
        if (!custom) return true;
        CraftingStation station = __0 != null ? __0.GetCurrentCraftingStation() : null;
        // The decision depends on whether the station is an upgrader, whether an existing item is
        // involved, and that item's quality, which is 0 when there is none.
        return PotentialRules.VisibleAtForge(custom, station != null && station.m_upgrader,
            __2 != null, __2 != null ? __2.m_quality : 0);
    }
}
