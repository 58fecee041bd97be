/*
 * Hosts the carrier. Initialize binds the config entries, then applies the Hooks patches unless
 * running in batch mode. If patching throws, it removes every patch and disables itself. Update
 * runs Items.Tick and Refill.Tick every 0.1 s and Items.EnsureRecipe every second, polls the slot
 * shortcuts and calls Panel.Tick each frame. Any error is logged and disables it. The static
 * Instance is read by Panel and the drag handler, so OnDestroy clears it last.
 */
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using System;
using UnityEngine;

namespace EldeBex.Carrier;

internal sealed class Plugin : MonoBehaviour {
  internal readonly ConfigEntry<KeyboardShortcut>[] Keys = new ConfigEntry<KeyboardShortcut>[3];
  ConfigFile Config;
  ManualLogSource Logger;
  internal static Plugin Instance;
  internal ConfigEntry<Vector2> PanelPosition;
  internal ConfigEntry<int> Scraps, Hide, Wood, StationLevel;

  internal void Initialize(ConfigFile config, ManualLogSource logger) {
    Config = config; Logger = logger; Instance = this;
    PanelPosition = Config.Bind("JavelinCarrier.Interface", "BackpackPanelOffset", new Vector2(42.75f, -94.5f), "Offset from the backpack panel's top-right edge. Drag the shortcut heading to reposition; position is saved.");
    for (int i = 0; i < Keys.Length; i++)
      Keys[i] = Config.Bind("JavelinCarrier.Shortcuts", "Slot" + (i + 1), new KeyboardShortcut(KeyCode.Alpha1 + i, KeyCode.LeftAlt), "Move a stored spear into player inventory and equip it.");
    Scraps = Config.Bind("JavelinCarrier.Recipe", "LeatherScraps", 20, new ConfigDescription("Crafting cost.", new AcceptableValueRange<int>(1, 100)));
    Hide = Config.Bind("JavelinCarrier.Recipe", "DeerHide", 10, new ConfigDescription("Crafting cost.", new AcceptableValueRange<int>(1, 100)));
    Wood = Config.Bind("JavelinCarrier.Recipe", "FineWood", 10, new ConfigDescription("Crafting cost.", new AcceptableValueRange<int>(1, 100)));
    StationLevel = Config.Bind("JavelinCarrier.Recipe", "WorkbenchLevel", 2, new ConfigDescription("Required workbench level.", new AcceptableValueRange<int>(1, 5)));
    // Refill reads this entry with a null check, so Refill stays off until it is bound.
    Refill.Enabled = Config.Bind("JavelinCarrier.Gameplay", "AutoEquipAfterThrow", true, "Equip the next stored spear after throwing the current one; requires one free main-inventory cell.");
    // In batch mode the config is still bound, but no patches are applied.
    if (Application.isBatchMode) return;
    harmony = new Harmony("Evtemex.EldeBex.Carrier");
    try {
      Hooks.Patch(harmony);
      Logger.LogInfo("Javelin carrier ready: three spear slots, workbench recipe, Alt+1-3 selection.");
    } catch (Exception error) {
      // Removes any patches applied before the failure, so no partial set stays active.
      harmony.UnpatchSelf();
      Logger.LogError("Javelin carrier hooks failed: " + error);
      enabled = false;
    }
  }

  void Update() {
    if (Application.isBatchMode) return;
    try {
      // Both timers start at zero, so the first frame runs every periodic step.
      if (Time.unscaledTime >= nextInventory) {
        nextInventory = Time.unscaledTime + .1f;
        Items.Tick();
        Refill.Tick();
      }
      if (Time.unscaledTime >= next) { next = Time.unscaledTime + 1; Items.EnsureRecipe(); }
      Player player = Player.m_localPlayer;
      // Shortcuts are ignored while dead, teleporting, in the inventory, or typing in chat,
      // console or a text input.
      if (player && !player.IsDead() && !player.IsTeleporting() && !InventoryGui.IsVisible() && (!Chat.instance || !Chat.instance.HasFocus()) && (!Console.instance || !Console.IsVisible()) && !TextInput.IsVisible())
        for (int i = 0; i < Keys.Length; i++) if (Keys[i].Value.IsDown()) Items.Select(i);
      Panel.Tick();
    } catch (Exception error) {
      // Disabling stops further Update calls, so a repeating error is logged once.
      Logger.LogError(error); enabled = false;
    }
  }

  internal void Warn(string message) => Logger.LogWarning(message);

  void OnDestroy() {
    Items.Flush();
    Refill.Clear();
    Panel.Dispose();
    harmony?.UnpatchSelf();
    Items.Dispose();
    Model.Dispose();
    Instance = null;
  }

  float next, nextInventory;
  Harmony harmony;
}
