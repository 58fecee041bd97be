/*
 * Adds a console command that marks the current quenching trial of an equipped item as done,
 * reachable only after a separate unlock command is run with cheats enabled. Initialize registers
 * the unlock command; Unlock hooks the "devcommands" toggle so that toggling it calls Reset, then
 * records the terminal, local player and network instance and creates the quench command. Those
 * three static references form the session: Tick and Allowed compare them against the live game
 * objects and clear everything on any mismatch. Run picks the weapon or shield slot and hands each
 * item to CompleteCurrent, which writes the trial's stage record into the item's custom data.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace EldeBex
{
    /// <summary>
    /// A cheat-gated developer shortcut that marks the current quenching trial
    /// of an equipped item as complete. All authority is revalidated immediately
    /// before the command can mutate inventory.
    /// </summary>
    internal static class DevQuenchCommand
    {
        internal const string UnlockName = "octodebug";
        internal const string CommandName = "oa_quench_complete";
        /// <summary>
        /// The unlock and quench commands are kept so that RemoveOwned can later remove exactly
        /// these instances.
        /// </summary>
        private static Terminal.ConsoleCommand unlockCommand;
        private static Terminal.ConsoleCommand command;
        private static Terminal context;
        private static Player owner;
        private static ZNet world;
        private static Harmony observer;
        /// <summary>
        /// Both reflection lookups can yield null, and every use goes through a null-conditional
        /// access, so a missing field disables the feature instead of throwing.
        /// </summary>
        private static readonly FieldInfo Commands = typeof(Terminal).GetField("commands",
            BindingFlags.Static | BindingFlags.NonPublic);
        private static readonly FieldInfo Action = typeof(Terminal.ConsoleCommand).GetField(
            "action", BindingFlags.Instance | BindingFlags.NonPublic);
        private static Dictionary<string, Terminal.ConsoleCommand> Registry
        {
            get
            {
                return Commands?.GetValue(null) as Dictionary<string, Terminal.ConsoleCommand>;
            }
        }

        internal static void Initialize()
        {
            // Skipped in batch mode, and a second call does nothing while the unlock command is
            // still held.
            if (Application.isBatchMode || unlockCommand != null) return;
            unlockCommand = new Terminal.ConsoleCommand(UnlockName, "",
                Unlock, true, false, false, true, false, true);
        }

        private static bool ObserveToggle()
        {
            // The patch is applied once and reused across unlocks until Dispose removes it.
            if (observer != null) return true;
            Dictionary<string, Terminal.ConsoleCommand> commands = Registry;
            if (commands == null || !commands.TryGetValue("devcommands", out Terminal.ConsoleCommand toggle))
                return false;
            System.Delegate action = Action?.GetValue(toggle) as System.Delegate;
            if (action == null) return false;
            // If patching fails, any partial patch is removed and Unlock refuses to open a
            // session, so a session is never created without the reset hook.
            Harmony patcher = new Harmony("Evtemex.EldeBex.SessionGate");
            try
            {
                patcher.Patch(action.Method, postfix: new HarmonyMethod(
                    typeof(DevQuenchCommand).GetMethod("Reset",
                        BindingFlags.Static | BindingFlags.NonPublic)));
                observer = patcher;
                return true;
            }
            catch
            {
                patcher.UnpatchSelf();
                return false;
            }
        }

        internal static void Unlock(Terminal.ConsoleEventArgs args)
        {
            // Requires exactly one argument, the command name itself, plus a live terminal with
            // cheats on, a local player and a network instance.
            if (args.Length != 1 || !args.Context || !args.Context.IsCheatsEnabled() ||
                !Player.m_localPlayer || !ZNet.instance) return;
            if (!ObserveToggle()) return;
            // Clears any earlier session and its command before the new references are captured.
            Reset();
            context = args.Context;
            owner = Player.m_localPlayer;
            world = ZNet.instance;
            command = new Terminal.ConsoleCommand(CommandName, "",
                Run, true, false, false, true, false, true);
        }

        private static void RemoveOwned(string name, Terminal.ConsoleCommand owned)
        {
            Dictionary<string, Terminal.ConsoleCommand> commands = Registry;
            // Removes the entry only when the registry still maps the name to this exact instance,
            // so a different command registered later under the same name is left alone.
            if (owned != null && commands != null && commands.TryGetValue(name, out Terminal.ConsoleCommand current) &&
                ReferenceEquals(current, owned)) commands.Remove(name);
        }

        internal static void Reset()
        {
            context = null;
            owner = null;
            world = null;
            RemoveOwned(CommandName, command);
            command = null;
        }

        /// <summary>
        /// A session ends if the terminal was destroyed, cheats were turned off, or the player or
        /// network instance is gone or replaced, for example after leaving and rejoining a world.
        /// </summary>
        internal static void Tick()
        {
            if (context != null && (!context || !context.IsCheatsEnabled() ||
                !owner || !world || !ReferenceEquals(owner, Player.m_localPlayer) ||
                !ReferenceEquals(world, ZNet.instance))) Reset();
        }

        private static bool Allowed()
        {
            Tick();
            // Unity's implicit bool conversion also treats destroyed objects as false here.
            return context && owner && world;
        }

        internal static void Dispose()
        {
            Reset();
            RemoveOwned(UnlockName, unlockCommand);
            unlockCommand = null;
            observer?.UnpatchSelf();
            observer = null;
        }

        internal static void Run(Terminal.ConsoleEventArgs args)
        {
            if (!Allowed() || !args.Context || !args.Context.IsCheatsEnabled()) return;
            // The command name counts as an argument: "oa_quench_complete" alone gives Length 1
            // and targets the weapon, while "oa_quench_complete both" gives Length 2.
            string target = args.Length == 1 ? "weapon" : args[1].ToLowerInvariant();
            if (args.Length > 2 || (target != "weapon" && target != "shield" && target != "both")) return;
            Player player = Player.m_localPlayer;
            if (target == "weapon" || target == "both")
            {
                ItemDrop.ItemData item = player.GetCurrentWeapon();
                // A shield held as the current weapon is not accepted here; the item becomes null
                // so CompleteCurrent returns the equip message.
                if (QuenchingRules.Shield(WeaponQuality.Definition(item)?.Kind)) item = null;
                CompleteCurrent(player, item, out string output);
                if (!string.IsNullOrEmpty(output)) args.Context.AddString(output);
            }
            if (target == "shield" || target == "both")
            {
                ItemDrop.ItemData item = player.LeftItem;
                // The left hand counts only when it holds a shield definition.
                if (!QuenchingRules.Shield(WeaponQuality.Definition(item)?.Kind)) item = null;
                CompleteCurrent(player, item, out string output);
                if (!string.IsNullOrEmpty(output)) args.Context.AddString(output);
            }
        }

        internal static bool CompleteCurrent(Player player, ItemDrop.ItemData item, out string message)
        {
            // Stays empty when the session check fails, so Run prints nothing in that case.
            message = "";
            if (!Allowed()) return false;
            message = "Equip an EldeBex item in the requested slot first.";
            if (!player || !ReferenceEquals(player, Player.m_localPlayer) || item == null || !player.IsItemEquiped(item))
                return false;
            Inventory inventory = player.GetInventory();
            WeaponDefinition definition = WeaponQuality.Definition(item);
            if (inventory == null || !inventory.ContainsItem(item) || definition == null ||
                item.m_quality < 1 || item.m_quality == int.MaxValue) return false;
            // The trial is for the next level: an item at quality 3 gets the level 4 stage key and
            // quest.
            int level = item.m_quality + 1;
            QuenchingQuest quest = QuenchingRules.For(definition.Kind, level);
            if (quest == null)
            {
                message = "This item has no current quenching trial.";
                return false;
            }
            string key = QuenchingLedger.StageKey(level);
            string current = item.m_customData != null && item.m_customData.TryGetValue(key, out string token) ? token : null;
            string display = definition.Name + " (level " + item.m_quality.ToString(CultureInfo.InvariantCulture) + ")";
            if (QuenchingLedger.Complete(quest, current))
            {
                message = display + ": quenching for level " + level.ToString(CultureInfo.InvariantCulture) +
                    " is already complete. Materials and forge requirements still apply.";
                return false;
            }
            if (item.m_customData == null) item.m_customData = new Dictionary<string, string>();
            // An existing valid id is kept; a new one is generated only when it is missing or
            // fails validation.
            if (!item.m_customData.TryGetValue("EldeBex.Quenching.Id.v1", out string id) || !QuenchingLedger.ValidId(id))
                item.m_customData["EldeBex.Quenching.Id.v1"] = System.Guid.NewGuid().ToString("N");
            // Records the quest signature and each objective's Required count in order, e.g.
            // "sig|10,5|" for objectives needing 10 and 5.
            item.m_customData[key] = quest.Signature + "|" +
                string.Join(",", quest.Objectives.Select(x => x.Required.ToString(CultureInfo.InvariantCulture))) + "|";
            InventoryRefresh.Notify(inventory);
            message = display + ": quenching for level " + level.ToString(CultureInfo.InvariantCulture) +
                " completed. Materials and forge requirements still apply.";
            return true;
        }

    }
}
