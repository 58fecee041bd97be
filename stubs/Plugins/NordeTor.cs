// Stand-in for the NordeTor backpack plug-in: backpack rows under each player's inventory and a worn pack model root.
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;

namespace NordeTor
{
    [BepInPlugin("NordeTor", "NordeTor", "1.0.0")]
    public partial class BackpackPlugin : BaseUnityPlugin
    {
        public static BackpackPlugin Instance;
        internal static ConfigEntry<int> Rows;

        private void Awake()
        {
            Instance = this;
            Rows = Config.Bind("Backpack", "Rows", 2, "Backpack rows added under the player's inventory.");
        }

        private void Update()
        {
            foreach (Player player in Player.GetAllPlayers())
                if (player && !player.IsDead()) GetPackRoot(player);
        }

        // A slot is a backpack slot when the item sits in the player's inventory at or below the first backpack row.
        public static bool IsBackpackSlot(Player player, ItemDrop.ItemData item)
        {
            if (!player || item == null) return false;
            BackpackInventory.Ensure(player);
            Inventory inventory = player.GetInventory();
            return inventory != null && inventory.ContainsItem(item) && item.m_gridPos.y >= BackpackInventory.BaseRows(player);
        }

        // The worn pack: "NordeTorPack" on the player's back with its "BackpackSpring" child, made on first use.
        public static Transform GetPackRoot(Player player)
        {
            if (!player) return null;
            BackpackInventory.Ensure(player);
            Transform root = player.transform.Find("NordeTorPack");
            if (root) return root;
            root = new GameObject("NordeTorPack").transform;
            root.gameObject.layer = player.gameObject.layer;
            root.SetParent(player.transform, false);
            root.localPosition = new Vector3(0f, 1.25f, -0.25f);
            Transform spring = new GameObject("BackpackSpring").transform;
            spring.gameObject.layer = root.gameObject.layer;
            spring.SetParent(root, false);
            return root;
        }
    }

    public static partial class BackpackInventory
    {
        private static readonly ConditionalWeakTable<Inventory, object> baseRows = new ConditionalWeakTable<Inventory, object>();

        // The inventory's own rows, before the backpack rows were added below them.
        public static int BaseRows(Player player)
        {
            Inventory inventory = player ? player.GetInventory() : null;
            if (inventory == null) return 0;
            return baseRows.TryGetValue(inventory, out object rows) ? (int)rows : inventory.GetHeight();
        }

        internal static void Ensure(Player player)
        {
            Inventory inventory = player.GetInventory();
            if (inventory == null || baseRows.TryGetValue(inventory, out _)) return;
            baseRows.Add(inventory, inventory.GetHeight());
            inventory.m_height += BackpackPlugin.Rows?.Value ?? 2;
            inventory.Changed(false, false);
        }
    }
}
