/*
 * Binds the quiver's settings, installs its Harmony hooks, and then drives the rest of the feature
 * from Unity's update loop. Initialize must run first, because it sets Config, Logger, Instance
 * and the key entries that Update reads. Update runs Items.Tick every 0.1 s and runs
 * Items.EnsureRecipe and QuiverRig.Reconcile every second, both on unscaled time. It turns slot
 * shortcuts into Items.Select calls and ticks Panel every frame. OnDestroy tears these pieces down
 * in a fixed order.
 */
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using EldeBex;
using UnityEngine;

namespace NordeTor.Quiver
{
    internal sealed class Plugin : MonoBehaviour
    {
        /// <summary>
        /// Both come from the caller in Initialize and stay null until it runs.
        /// </summary>
        private ConfigFile Config; private ManualLogSource Logger;
        /// <summary>
        /// One shortcut per fixed quiver slot: entry i calls Items.Select(i).
        /// </summary>
        internal readonly ConfigEntry<KeyboardShortcut>[] Keys = new ConfigEntry<KeyboardShortcut>[3];
        internal static Plugin Instance;
        internal ConfigEntry<Vector2> PanelPosition;
        internal ConfigEntry<bool> Sway;
        internal ConfigEntry<int> Scraps, Hide, Wood, StationLevel;
        private Harmony harmony;
        /// <summary>
        /// Unscaled-time deadlines for the throttled work in Update; starting at 0, both fire on
        /// the first frame.
        /// </summary>
        private float next, nextInventory;

        internal void Initialize(ConfigFile config, ManualLogSource logger)
        {
            Config = config; Logger = logger; Instance = this;
            // QuiverPanelDrag writes this entry back when a drag of the panel header ends.
            PanelPosition = Config.Bind("Quiver.Interface", "BackpackPanelOffset", new Vector2(48f, -108.75f), "Offset from the backpack panel's top-right edge. Drag the shortcut heading to reposition; position is saved.");
            Sway = Config.Bind("Quiver.Motion", "ArrowSway", true, "Independent constrained arrow movement.");
            // Default for slot i is LeftAlt plus number key i+1, e.g. i=0 gives LeftAlt+Alpha1.
            for (int i = 0; i < 3; ++i) Keys[i] = Config.Bind("Quiver.Shortcuts", "Slot" + (i + 1), new KeyboardShortcut(KeyCode.Alpha1 + i, KeyCode.LeftAlt), "Equip arrows in this fixed quiver slot. Inactive while Better Archery is loaded.");
            Scraps = Config.Bind("Quiver.Recipe", "LeatherScraps", 10, new ConfigDescription("Crafting cost.", new AcceptableValueRange<int>(1, 100)));
            Hide = Config.Bind("Quiver.Recipe", "DeerHide", 5, new ConfigDescription("Crafting cost.", new AcceptableValueRange<int>(1, 100)));
            Wood = Config.Bind("Quiver.Recipe", "FineWood", 5, new ConfigDescription("Crafting cost.", new AcceptableValueRange<int>(1, 100)));
            StationLevel = Config.Bind("Quiver.Recipe", "WorkbenchLevel", 2, new ConfigDescription("Required workbench level.", new AcceptableValueRange<int>(1, 5)));
            // In batch mode the entries are still bound so their values exist, but no hooks are
            // installed and Update returns at once.
            if (Application.isBatchMode) return;
            harmony = new Harmony("Evtemex.EldeBex.Quiver");
            // If patching throws, UnpatchSelf removes any hooks already applied and the component
            // disables itself so Update never runs.
            try { Hooks.Patch(harmony); Logger.LogInfo("Quiver 0.1.0 loaded; craft at workbench, place in backpack, then right-click to equip."); }
            catch (System.Exception ex) { harmony.UnpatchSelf(); Logger.LogError("Quiver hooks failed: " + ex); enabled = false; }
        }

        private void Update()
        {
            if (Application.isBatchMode) return;
            try
            {
                if (Time.unscaledTime >= nextInventory) { nextInventory = Time.unscaledTime + .1f; Items.Tick(); }
                if (Time.unscaledTime >= next) { next = Time.unscaledTime + 1f; Items.EnsureRecipe(); QuiverRig.Reconcile(); }
                Player player = Player.m_localPlayer;
                // Shortcuts are ignored while chat, the console, a text input or the inventory is
                // open, so typing a digit with Alt cannot switch arrows.
                if (!ArcheryFeatures.BetterArcheryLoaded && player && !player.IsDead() && !player.IsTeleporting() && !InventoryGui.IsVisible()
                    && (!Chat.instance || !Chat.instance.HasFocus()) && (!Console.instance || !Console.IsVisible()) && !TextInput.IsVisible())
                    for (int i = 0; i < 3; ++i) if (Keys[i].Value.IsDown()) Items.Select(i);
                // Runs outside the shortcut guard so the panel can hide itself when the inventory
                // closes.
                Panel.Tick();
            }
            catch (System.Exception ex) { Logger.LogError(ex); enabled = false; }
        }

        internal void Warn(string message) { Logger.LogWarning(message); }

        private void OnDestroy()
        {
            // Items.Flush runs before the panel, rigs and hooks that use Items are removed;
            // Instance is cleared last, and rigs stop posing once it is null.
            Items.Flush();Panel.Dispose(); QuiverRig.DisposeAll();harmony?.UnpatchSelf(); Items.Dispose(); Model.Dispose();
            ArrowTailGeometry.Dispose();Instance = null;
        }
    }
}
