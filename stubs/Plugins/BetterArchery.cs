// Stand-in for the Better Archery plug-in: a quiver row in the player's inventory and its inventory window hooks.
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace BetterArchery
{
    [BepInPlugin("ishid4.mods.betterarchery", "Better Archery", "1.0.0")]
    public partial class BetterArchery : BaseUnityPlugin
    {
        public const int QuiverRow = 4;
        public const int QuiverSlots = 3;
        private Harmony harmony;

        private void Awake()
        {
            harmony = new Harmony(Info.Metadata.GUID);
            harmony.Patch(AccessTools.Method(typeof(InventoryGui), "OnSelectedItem"), prefix: new HarmonyMethod(typeof(InventoryGui_OnSelectedItem_Patch), nameof(InventoryGui_OnSelectedItem_Patch.Prefix)));
            harmony.Patch(AccessTools.Method(typeof(InventoryGui), "OnDropOutside"), prefix: new HarmonyMethod(typeof(InventoryGui_OnDropOutside_Patch), nameof(InventoryGui_OnDropOutside_Patch.Prefix)));
        }

        // The quiver row sits under a four-row inventory; the local player's inventory is grown to hold it.
        private void Update()
        {
            Inventory inventory = Player.m_localPlayer ? Player.m_localPlayer.GetInventory() : null;
            if (inventory != null && inventory.m_height <= QuiverRow) inventory.m_height = QuiverRow + 1;
        }

        private void OnDestroy() => harmony?.UnpatchSelf();

        public static bool IsQuiverSlot(int x, int y) => y == QuiverRow && x >= 0 && x < QuiverSlots;
    }

    public static class InventoryGui_OnSelectedItem_Patch
    {
        // Drops only between the player's inventory and the open container, and only ammunition into quiver slots.
        public static bool Prefix(InventoryGui __instance, InventoryGrid grid, ItemDrop.ItemData item, Vector2i pos,
            ItemDrop.ItemData ___m_dragItem, Inventory ___m_dragInventory, Inventory ___m_currentContainer)
        {
            Player player = Player.m_localPlayer;
            if (___m_dragItem == null || !grid || !player) return true;
            Inventory target = grid.GetInventory(), own = player.GetInventory();
            bool known = (target == own || target == ___m_currentContainer) && (___m_dragInventory == own || ___m_dragInventory == ___m_currentContainer);
            if (!known) return false;
            if (target == own && BetterArchery.IsQuiverSlot(pos.x, pos.y) && ___m_dragItem.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Ammo)
            {
                player.Message(MessageHud.MessageType.Center, "Only ammunition fits the quiver");
                return false;
            }
            return true;
        }
    }

    public static class InventoryGui_OnDropOutside_Patch
    {
        // Dragged ammunition released outside the window is dropped at the player's feet by this plug-in.
        public static bool Prefix(InventoryGui __instance, ref ItemDrop.ItemData ___m_dragItem, ref Inventory ___m_dragInventory, int ___m_dragAmount)
        {
            Player player = Player.m_localPlayer;
            if (___m_dragItem == null || ___m_dragInventory == null || !player || ___m_dragItem.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Ammo) return true;
            if (ItemDrop.DropItem(___m_dragItem, ___m_dragAmount, player.transform.position + Vector3.up * 0.5f, Quaternion.identity))
                ___m_dragInventory.RemoveItem(___m_dragItem, ___m_dragAmount);
            ___m_dragItem = null;
            ___m_dragInventory = null;
            return false;
        }
    }
}
