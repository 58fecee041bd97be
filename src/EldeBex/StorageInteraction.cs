/*
 * Harmony transpilers that let the active quiver and carrier act as extensions of the player
 * inventory. Dragging from their inventories is treated like dragging from the player's own.
 * Picked-up arrows and spears go into the quiver or carrier when it sits in the player inventory
 * and has room, and otherwise fall back to the player inventory. Items that land in the carrier
 * are not auto-equipped.
 */
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;

namespace EldeBex {
    internal static class StorageInteraction {
        internal static bool KeepDrag(Inventory source, Inventory playerInventory) {
            // An accessory counts only while its Active entry is Valid.
            return source == playerInventory || (NordeTor.Quiver.Items.Active?.Valid == true && source == NordeTor.Quiver.Items.Active.Inventory) ||
                (EldeBex.Carrier.Items.Active?.Valid == true && source == EldeBex.Carrier.Items.Active.Inventory);
        }
        internal static Inventory PickupDestination(Inventory playerInventory, ItemDrop.ItemData item) {
            var player = Player.m_localPlayer;
            // Returns null for an absent, dead or teleporting player, for an inventory that isn't
            // the local player's, for items without shared data, and for quest items.
            if (!player || player.IsDead() || player.IsTeleporting() || playerInventory != player.GetInventory() || item?.m_shared == null || item.m_shared.m_questItem) return null;
            var quiver = NordeTor.Quiver.Items.Active;
            // The quiver is tried before the carrier. The quiver's own item must be in the player
            // inventory.
            if (quiver != null && quiver.Valid && NordeTor.Quiver.Items.Arrow(item) && playerInventory.ContainsItem(quiver.Item)) return quiver.Inventory;
            var carrier = EldeBex.Carrier.Items.Active;
            if (carrier != null && carrier.Valid && EldeBex.Carrier.Items.Spear(item) && playerInventory.ContainsItem(carrier.Item)) return carrier.Inventory;
            return null;
        }
        internal static bool PickupAdd(Inventory playerInventory, ItemDrop.ItemData item) {
            var destination = PickupDestination(playerInventory, item);
            // The whole stack must fit. Otherwise the item goes to the player inventory instead.
            if (destination != null && destination.CanAddItem(item, item.m_stack)) {
                // Cleared before moving, so the stored item is not marked as equipped.
                item.m_equipped = false;
                return destination.AddItem(item);
            }
            return playerInventory.AddItem(item);
        }
        internal static bool PickupCapacity(Inventory playerInventory, ItemDrop.ItemData item, int amount) {
            var destination = PickupDestination(playerInventory, item);
            // Pickup room exists if either the accessory or the player inventory can take the
            // amount.
            return (destination != null && destination.CanAddItem(item, amount)) || playerInventory.CanAddItem(item, amount);
        }
        internal static bool PickupEquip(Humanoid player, ItemDrop.ItemData item, bool effects) {
            var carrier = EldeBex.Carrier.Items.Active;
            // Returning false skips equipping an item that was just stored in the carrier.
            if (carrier?.Valid == true && carrier.Inventory.ContainsItem(item)) return false;
            return player.EquipItem(item, effects);
        }
        internal static IEnumerable<CodeInstruction> KeepDragCode(IEnumerable<CodeInstruction> code) {
            bool afterPlayerInventory = false;
            foreach (var instruction in code) {
                // Only a beq directly after a Humanoid.GetInventory call is rewritten. KeepDrag
                // takes the same two operands, with the player inventory second, and brtrue keeps
                // the original target. Equality thus also accepts the accessory inventories.
                if (afterPlayerInventory && (instruction.opcode == OpCodes.Beq || instruction.opcode == OpCodes.Beq_S)) {
                    var target = instruction.operand; instruction.opcode = OpCodes.Call;
                    instruction.operand = typeof(StorageInteraction).GetMethod(nameof(KeepDrag), BindingFlags.NonPublic | BindingFlags.Static);
                    yield return instruction; yield return new CodeInstruction(OpCodes.Brtrue, target); afterPlayerInventory = false; continue;
                }
                var method = instruction.operand as MethodInfo;
                afterPlayerInventory = method != null && method.DeclaringType == typeof(Humanoid) && method.Name == nameof(Humanoid.GetInventory);
                yield return instruction;
            }
        }
        internal static IEnumerable<CodeInstruction> PickupCode(IEnumerable<CodeInstruction> code, bool capacity) {
            // In capacity mode CanAddItem(ItemData, int) is swapped; otherwise AddItem(ItemData)
            // is swapped. The instance receiver becomes the static replacement's first argument,
            // so the stack layout stays the same.
            var original = capacity ? typeof(Inventory).GetMethod(nameof(Inventory.CanAddItem), new[] { typeof(ItemDrop.ItemData), typeof(int) }) : typeof(Inventory).GetMethod(nameof(Inventory.AddItem), new[] { typeof(ItemDrop.ItemData) });
            var replacement = typeof(StorageInteraction).GetMethod(capacity ? nameof(PickupCapacity) : nameof(PickupAdd), BindingFlags.NonPublic | BindingFlags.Static);
            var equip = typeof(Humanoid).GetMethod(nameof(Humanoid.EquipItem));
            var pickupEquip = typeof(StorageInteraction).GetMethod(nameof(PickupEquip), BindingFlags.NonPublic | BindingFlags.Static);
            foreach (var instruction in code) {
                var method = instruction.operand as MethodInfo;
                if (method != null && method == original) { instruction.opcode = OpCodes.Call; instruction.operand = replacement; }
                else if (!capacity && instruction.operand is MethodInfo loaded && loaded == equip) { instruction.opcode = OpCodes.Call; instruction.operand = pickupEquip; }
                yield return instruction;
            }
        }
    }

    [HarmonyPatch(typeof(InventoryGui), "UpdateContainer")]
    internal static class KeepAccessoryDrag {
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions) { return StorageInteraction.KeepDragCode(instructions); }
    }

    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.Pickup))]
    internal static class ReturnAccessoryPickup {
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions) { return StorageInteraction.PickupCode(instructions, false); }
    }

    [HarmonyPatch(typeof(Player), "AutoPickup")]
    internal static class AccessoryPickupRoom {
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions) { return StorageInteraction.PickupCode(instructions, true); }
    }
}
