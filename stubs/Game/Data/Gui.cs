// Stand-in for the game's interface: the inventory and crafting window, inventory grids, HUD, hotbar and message display.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public partial class InventoryGui : MonoBehaviour
{
    public readonly struct RecipeDataPair
    {
        public RecipeDataPair(Recipe recipe, ItemDrop.ItemData item, bool canCraft)
        {
            Recipe = recipe;
            ItemData = item;
            CanCraft = canCraft;
        }

        public Recipe Recipe { get; }
        public ItemDrop.ItemData ItemData { get; }
        public bool CanCraft { get; }
    }

    public static InventoryGui instance;
    public RectTransform m_player;
    public RectTransform m_container;
    public RectTransform m_crafting;
    public InventoryGrid m_playerGrid;
    public InventoryGrid m_containerGrid;
    public Button m_craftButton;
    public TMP_Text m_itemCraftType;
    public TMP_Text m_recipeRequirements;
    public TMP_Text m_recipeDescription;
    public List<RecipeDataPair> m_availableRecipes = new List<RecipeDataPair>();
    private RecipeDataPair m_selectedRecipe;
    private Recipe m_craftRecipe;
    private ItemDrop.ItemData m_craftUpgradeItem;
    private int m_craftVariant;
    private ItemDrop.ItemData m_dragItem;
    private Inventory m_dragInventory;
    private int m_dragAmount;
    private Inventory m_currentContainer;
    private bool m_visible;

    private void Awake()
    {
        instance = this;
        foreach (InventoryGrid grid in new[] { m_playerGrid, m_containerGrid })
        {
            if (!grid) continue;
            grid.m_onSelected = OnSelectedItem;
            grid.m_onRightClick = OnRightClickItem;
            grid.m_onReleased = OnReleasedItem;
        }
    }

    private void OnDestroy() { if (ReferenceEquals(instance, this)) instance = null; }

    public static bool IsVisible() => instance && instance.m_visible;

    public void Show(Inventory container = null)
    {
        m_visible = true;
        m_currentContainer = container;
        if (m_player) m_player.gameObject.SetActive(true);
        Player player = Player.m_localPlayer;
        if (player && m_playerGrid) m_playerGrid.UpdateInventory(player.GetInventory(), player, null);
        if (player) UpdateContainer(player);
        UpdateCraftingPanel(false);
    }

    public void Hide()
    {
        m_visible = false;
        m_currentContainer = null;
        SetupDragItem(null, null, 0);
        if (m_player) m_player.gameObject.SetActive(false);
        if (m_container) m_container.gameObject.SetActive(false);
    }

    private void Update()
    {
        Player player = Player.m_localPlayer;
        if (!m_visible || !player) return;
        m_playerGrid?.UpdateInventory(player.GetInventory(), player, m_dragItem);
        UpdateContainer(player);
        UpdateRecipe(player, Time.deltaTime);
    }

    // A drag held from an inventory that is neither the player's nor the open container's is dropped.
    private void UpdateContainer(Player player)
    {
        bool open = m_currentContainer != null;
        if (m_container) m_container.gameObject.SetActive(open);
        if (open && m_containerGrid) m_containerGrid.UpdateInventory(m_currentContainer, null, m_dragItem);
        if (m_dragItem != null && !(m_dragInventory == player.GetInventory() || m_dragInventory == m_currentContainer))
            SetupDragItem(null, null, 0);
    }

    private void SetupDragItem(ItemDrop.ItemData item, Inventory inventory, int amount)
    {
        m_dragItem = item;
        m_dragInventory = inventory;
        m_dragAmount = amount;
    }

    private void OnSelectedItem(InventoryGrid grid, ItemDrop.ItemData item, Vector2i pos, InventoryGrid.Modifier mod)
    {
        Player player = Player.m_localPlayer;
        if (!player || player.IsTeleporting() || !grid) return;
        if (m_dragItem != null)
        {
            if (grid.DropItem(m_dragInventory, m_dragItem, m_dragAmount, pos)) SetupDragItem(null, null, 0);
            return;
        }
        if (item == null) return;
        Inventory inventory = grid.GetInventory();
        if (mod == InventoryGrid.Modifier.Move)
        {
            Inventory other = inventory == player.GetInventory() ? m_currentContainer : player.GetInventory();
            if (other == null) return;
            if (item.m_equipped) player.UnequipItem(item, false);
            other.MoveItemToThis(inventory, item);
            return;
        }
        SetupDragItem(item, inventory, mod == InventoryGrid.Modifier.Split && item.m_stack > 1 ? item.m_stack / 2 : item.m_stack);
    }

    private void OnRightClickItem(InventoryGrid grid, ItemDrop.ItemData item, Vector2i pos)
    {
        Player player = Player.m_localPlayer;
        if (item != null && player && grid && grid.GetInventory() == player.GetInventory()) player.UseItem(grid.GetInventory(), item, true);
    }

    private void OnReleasedItem(InventoryGrid grid, ItemDrop.ItemData item, Vector2i pos)
    {
        if (m_dragItem == null) return;
        if (!grid) OnDropOutside();
        else OnSelectedItem(grid, item, pos, InventoryGrid.Modifier.Select);
    }

    // Releasing a drag outside the window drops items of the player's inventory or open container into the world.
    private void OnDropOutside()
    {
        Player player = Player.m_localPlayer;
        if (m_dragItem != null && player && (m_dragInventory == player.GetInventory() || m_dragInventory == m_currentContainer) && m_dragInventory.ContainsItem(m_dragItem))
        {
            if (m_dragItem.m_equipped) player.UnequipItem(m_dragItem, false);
            Vector3 spot = player.transform.position + player.transform.forward + Vector3.up;
            if (ItemDrop.DropItem(m_dragItem, m_dragAmount, spot, player.transform.rotation)) m_dragInventory.RemoveItem(m_dragItem, m_dragAmount);
        }
        SetupDragItem(null, null, 0);
    }

    // Lists the recipes of the current station: a craft entry per recipe and an upgrade entry per owned item.
    public void UpdateCraftingPanel(bool focusView = false)
    {
        m_availableRecipes.Clear();
        Player player = Player.m_localPlayer;
        if (!player || !ObjectDB.instance) return;
        CraftingStation station = player.GetCurrentCraftingStation();
        List<ItemDrop.ItemData> owned = new List<ItemDrop.ItemData>();
        foreach (Recipe recipe in ObjectDB.instance.m_recipes)
        {
            if (!recipe || !recipe.m_enabled || !recipe.m_item) continue;
            if (recipe.m_craftingStation && (!station || station.m_name != recipe.m_craftingStation.m_name)) continue;
            AddRecipeToList(player, recipe, null, HaveRequirements(player, recipe, 1));
            owned.Clear();
            player.GetInventory().GetAllItems(recipe.m_item.m_itemData.m_shared.m_name, owned);
            foreach (ItemDrop.ItemData item in owned)
                if (item.m_quality < item.m_shared.m_maxQuality || (station && station.m_upgrader))
                    AddRecipeToList(player, recipe, item, HaveRequirements(player, recipe, item.m_quality + 1));
        }
        int kept = m_selectedRecipe.Recipe ? m_availableRecipes.FindIndex(r => r.Recipe == m_selectedRecipe.Recipe && r.ItemData == m_selectedRecipe.ItemData) : -1;
        SetRecipe(kept, focusView);
    }

    private void AddRecipeToList(Player player, Recipe recipe, ItemDrop.ItemData item, bool canCraft)
    {
        // The stub stores only the data pair; the game's window also builds a visible list row for
        // each entry.
        m_availableRecipes.Add(new RecipeDataPair(recipe, item, canCraft));
    }

    public void SetRecipe(int index, bool center)
    {
        // The center argument is ignored here; the game uses it to scroll the recipe list to the
        // selected entry.
        m_selectedRecipe = index >= 0 && index < m_availableRecipes.Count ? m_availableRecipes[index] : default;
        Player player = Player.m_localPlayer;
        if (player) UpdateRecipe(player, 0f);
    }

    private static bool HaveRequirements(Player player, Recipe recipe, int quality)
    {
        Inventory inventory = player.GetInventory();
        foreach (Piece.Requirement requirement in recipe.m_resources)
        {
            if (requirement == null || !requirement.m_resItem) continue;
            int amount = requirement.GetAmount(quality);
            if (amount > 0 && inventory.CountItems(requirement.m_resItem.m_itemData.m_shared.m_name) < amount) return false;
        }
        return true;
    }

    private static bool StationReady(Player player, Recipe recipe, int quality)
    {
        if (!recipe.m_craftingStation) return true;
        CraftingStation station = player.GetCurrentCraftingStation();
        return station && station.m_name == recipe.m_craftingStation.m_name && station.GetLevel() >= recipe.GetRequiredStationLevel(quality);
    }

    // Shows what the selected entry makes, its cost at the target quality, its tooltip, and whether it can be made now.
    private void UpdateRecipe(Player player, float dt)
    {
        Recipe recipe = m_selectedRecipe.Recipe;
        if (!recipe)
        {
            if (m_itemCraftType) m_itemCraftType.text = "";
            if (m_recipeRequirements) m_recipeRequirements.text = "";
            if (m_recipeDescription) m_recipeDescription.text = "";
            if (m_craftButton) m_craftButton.interactable = false;
            return;
        }
        ItemDrop.ItemData item = m_selectedRecipe.ItemData;
        int quality = item != null ? item.m_quality + 1 : 1;
        bool stationReady = StationReady(player, recipe, quality);
        bool haveRequirements = HaveRequirements(player, recipe, quality);
        if (m_itemCraftType)
        {
            string what = item != null ? "Upgrade to quality " + quality : "Craft " + recipe.m_item.m_itemData.m_shared.m_name;
            m_itemCraftType.text = stationReady ? what : what + "\nRequires " + (recipe.m_craftingStation ? recipe.m_craftingStation.m_name : "") + " level " + recipe.GetRequiredStationLevel(quality);
        }
        if (m_recipeRequirements)
        {
            StringBuilder text = new StringBuilder();
            foreach (Piece.Requirement requirement in recipe.m_resources)
            {
                if (requirement == null || !requirement.m_resItem) continue;
                int amount = requirement.GetAmount(quality);
                if (amount <= 0) continue;
                string name = requirement.m_resItem.m_itemData.m_shared.m_name;
                text.Append(name).Append(' ').Append(player.GetInventory().CountItems(name).ToString(CultureInfo.InvariantCulture)).Append('/').Append(amount.ToString(CultureInfo.InvariantCulture)).Append('\n');
            }
            m_recipeRequirements.text = text.ToString().TrimEnd('\n');
        }
        if (m_recipeDescription)
            m_recipeDescription.text = item != null ? ItemDrop.ItemData.GetTooltip(item, quality, true) : ItemDrop.ItemData.GetTooltip(recipe.m_item.m_itemData, 1, true);
        if (m_craftButton) m_craftButton.interactable = stationReady && haveRequirements;
    }

    // The craft button: takes the selected entry and crafts it at once when the inventory has a free slot.
    public void OnCraftPressed()
    {
        Player player = Player.m_localPlayer;
        if (!player || !m_selectedRecipe.Recipe) return;
        m_craftRecipe = m_selectedRecipe.Recipe;
        m_craftUpgradeItem = m_selectedRecipe.ItemData;
        m_craftVariant = m_craftUpgradeItem != null ? m_craftUpgradeItem.m_variant : 0;
        Inventory inventory = player.GetInventory();
        if (inventory.GetEmptySlots() <= 0)
        {
            player.Message(MessageHud.MessageType.Center, "Inventory is full");
            return;
        }
        // The craft happens within this call; the game's window first runs a craft timer and
        // crafts only when the timer runs out.
        DoCrafting(player);
    }

    // Upgrades replace the item in its cell at one quality higher; crafting adds m_amount new items; both consume the cost.
    private void DoCrafting(Player player)
    {
        Recipe recipe = m_craftRecipe;
        if (!recipe || !recipe.m_item || !player) return;
        Inventory inventory = player.GetInventory();
        ItemDrop.ItemData upgrade = m_craftUpgradeItem;
        int quality = upgrade != null ? upgrade.m_quality + 1 : 1;
        if (upgrade != null && (!inventory.ContainsItem(upgrade) || quality > upgrade.m_shared.m_maxQuality)) return;
        if (!StationReady(player, recipe, quality) || !HaveRequirements(player, recipe, quality))
        {
            player.Message(MessageHud.MessageType.Center, "Missing requirements");
            return;
        }
        string name = recipe.m_item.gameObject.name;
        ItemDrop.ItemData added = null;
        if (upgrade != null)
        {
            Vector2i cell = upgrade.m_gridPos;
            if (upgrade.m_equipped) player.UnequipItem(upgrade, false);
            inventory.RemoveItem(upgrade);
            added = inventory.AddItem(name, 1, quality, upgrade.m_variant, upgrade.m_crafterID, upgrade.m_crafterName, cell, false, false, true);
            if (added == null)
                added = inventory.AddItem(name, 1, quality, upgrade.m_variant, upgrade.m_crafterID, upgrade.m_crafterName, new Vector2i(-1, -1), false, true, true);
        }
        else if (recipe.m_item.m_itemData.m_shared.m_maxStackSize > 1)
        {
            added = inventory.AddItem(name, recipe.m_amount, 1, m_craftVariant, player.GetPlayerID(), player.GetPlayerName(), new Vector2i(-1, -1), false, true, true);
        }
        else
        {
            for (int i = 0; i < recipe.m_amount; i++)
                added = inventory.AddItem(name, 1, 1, m_craftVariant, player.GetPlayerID(), player.GetPlayerName(), new Vector2i(-1, -1), false, true, true) ?? added;
        }
        if (added == null) return;
        foreach (Piece.Requirement requirement in recipe.m_resources)
        {
            if (requirement == null || !requirement.m_resItem) continue;
            int amount = requirement.GetAmount(quality);
            if (amount > 0) inventory.RemoveItem(requirement.m_resItem.m_itemData.m_shared.m_name, amount);
        }
        player.Message(MessageHud.MessageType.TopLeft, (upgrade != null ? "Upgraded " : "Crafted ") + added.m_shared.m_name);
        UpdateCraftingPanel(false);
    }
}

// One inventory shown as a grid of elements built from m_elementPrefab; clicks are reported through the callbacks.
public partial class InventoryGrid : MonoBehaviour
{
    public enum Modifier { Select, Split, Move, Drop }

    public partial class Element
    {
        public Vector2i m_pos;
        public GameObject m_go;
        public InventoryElement m_ui;
        public bool m_used;
    }

    public Action<InventoryGrid, ItemDrop.ItemData, Vector2i, Modifier> m_onSelected;
    public Action<InventoryGrid, ItemDrop.ItemData, Vector2i> m_onRightClick;
    public Action<InventoryGrid, ItemDrop.ItemData, Vector2i> m_onReleased;
    public Func<ItemDrop.ItemData, bool> CanDropDragOntoItem = item => true;
    public GameObject m_elementPrefab;
    public RectTransform m_gridRoot;
    public float m_elementSpace = 70f;
    public Component m_uiGroup;
    public RectTransform m_tooltipAnchor;
    public Color m_foodEitrColor = new Color(0.6f, 0.6f, 1f, 1f);
    public Color m_foodHealthColor = new Color(1f, 0.5f, 0.5f, 1f);
    public Color m_foodStaminaColor = new Color(1f, 1f, 0.5f, 1f);
    private Inventory m_inventory;
    private readonly List<Element> m_elements = new List<Element>();

    public Inventory GetInventory() => m_inventory;
    public ItemDrop.ItemData GetItem(Vector2i pos) => m_inventory?.GetItemAt(pos.x, pos.y);

    public void UpdateInventory(Inventory inventory, Player player, ItemDrop.ItemData dragItem)
    {
        m_inventory = inventory;
        UpdateGui(player, dragItem);
    }

    private void UpdateGui(Player player, ItemDrop.ItemData dragItem)
    {
        if (m_inventory == null) return;
        int width = m_inventory.GetWidth(), height = m_inventory.GetHeight();
        if (m_elements.Count != width * height || m_elements.Exists(e => !e.m_go)) Rebuild(width, height);
        foreach (Element element in m_elements)
        {
            ItemDrop.ItemData item = m_inventory.GetItemAt(element.m_pos.x, element.m_pos.y);
            element.m_used = item != null;
            InventoryElement ui = element.m_ui;
            if (!ui) continue;
            if (ui.m_icon)
            {
                ui.m_icon.enabled = item != null;
                ui.m_icon.sprite = item?.GetIcon();
                ui.m_icon.color = item != null && item == dragItem ? new Color(0.5f, 0.5f, 0.5f, 1f) : Color.white;
            }
            if (ui.m_amount) ui.m_amount.text = item != null && item.m_shared.m_maxStackSize > 1 ? item.m_stack + "/" + item.m_shared.m_maxStackSize : "";
            if (ui.m_quality) ui.m_quality.text = item != null && item.m_shared.m_maxQuality > 1 ? item.m_quality.ToString(CultureInfo.InvariantCulture) : "";
            if (ui.m_equiped) ui.m_equiped.enabled = item != null && item.m_equipped;
            if (ui.m_binding)
            {
                bool hotbar = player && element.m_pos.y == 0;
                ui.m_binding.gameObject.SetActive(hotbar);
                ui.m_binding.text = hotbar ? (element.m_pos.x + 1).ToString(CultureInfo.InvariantCulture) : "";
            }
        }
    }

    private void Rebuild(int width, int height)
    {
        foreach (Element old in m_elements) if (old.m_go) Destroy(old.m_go);
        m_elements.Clear();
        Transform root = m_gridRoot ? m_gridRoot : transform;
        for (int y = 0; y < height; y++)
            for (int x = 0; x < width; x++)
            {
                GameObject go = m_elementPrefab ? Instantiate(m_elementPrefab, root, false) : new GameObject("element", typeof(RectTransform));
                if (!m_elementPrefab) go.transform.SetParent(root, false);
                go.name = "element_" + x + "_" + y;
                go.SetActive(true);
                if (go.transform is RectTransform rect) rect.anchoredPosition = new Vector2(x * m_elementSpace, -y * m_elementSpace);
                m_elements.Add(new Element { m_pos = new Vector2i(x, y), m_go = go, m_ui = go.GetComponent<InventoryElement>() });
            }
    }

    // Drops a dragged item on a cell: onto an empty cell or a matching stack, or swaps it with a whole other stack.
    public bool DropItem(Inventory fromInventory, ItemDrop.ItemData item, int amount, Vector2i pos)
    {
        if (m_inventory == null || fromInventory == null || item == null) return false;
        ItemDrop.ItemData there = m_inventory.GetItemAt(pos.x, pos.y);
        if (there == item) return true;
        Player player = Player.m_localPlayer;
        if (fromInventory != m_inventory && item.m_equipped && player) player.UnequipItem(item, false);
        if (there != null && !CanDropDragOntoItem(item)) return false;
        if (m_inventory.MoveItemToThis(fromInventory, item, amount, pos.x, pos.y)) return true;
        if (there == null || amount != item.m_stack) return false;
        Vector2i from = item.m_gridPos;
        if (fromInventory == m_inventory)
        {
            there.m_gridPos = from;
            item.m_gridPos = pos;
            m_inventory.Changed(false, false);
            return true;
        }
        if (there.m_equipped && player) player.UnequipItem(there, false);
        fromInventory.m_inventory.Remove(item);
        m_inventory.m_inventory.Remove(there);
        if (fromInventory.AddItem(there, there.m_stack, from.x, from.y) && m_inventory.AddItem(item, item.m_stack, pos.x, pos.y)) return true;
        fromInventory.m_inventory.Remove(there);
        m_inventory.m_inventory.Remove(item);
        item.m_gridPos = from;
        there.m_gridPos = pos;
        fromInventory.m_inventory.Add(item);
        m_inventory.m_inventory.Add(there);
        return false;
    }

    // Pointer input for the host: a click, right-click or release on a cell.
    public void Click(Vector2i pos, Modifier modifier = Modifier.Select) => m_onSelected?.Invoke(this, GetItem(pos), pos, modifier);
    public void RightClick(Vector2i pos) => m_onRightClick?.Invoke(this, GetItem(pos), pos);
}

public partial class InventoryElement : MonoBehaviour
{
    public Image m_icon;
    public TMP_Text m_amount;
    public TMP_Text m_quality;
    public Image m_equiped;
    public TMP_Text m_binding;
}

public partial class Hud : MonoBehaviour
{
    public static Hud instance;
    public GameObject m_rootObject;
    public bool m_userHidden;
    public bool m_pieceSelectionVisible;
    public bool m_radialOpen;

    private void Awake() { instance = this; }
    private void OnDestroy() { if (ReferenceEquals(instance, this)) instance = null; }
    public bool IsVisible() => m_rootObject && m_rootObject.activeSelf;
    public static bool IsUserHidden() => instance && instance.m_userHidden;
    public static bool IsPieceSelectionVisible() => instance && instance.m_pieceSelectionVisible;
    public static bool InRadial() => instance && instance.m_radialOpen;
}

// The shortcut bar: one element per cell of the player's first inventory row.
public partial class HotkeyBar : MonoBehaviour
{
    public partial class ElementData
    {
        public bool m_used;
        public GameObject m_go;
        public Image m_icon;
        public TMP_Text m_amount;
    }

    public GameObject m_elementPrefab;
    public float m_elementSpace = 70f;
    private List<ElementData> m_elements = new List<ElementData>();

    private void Update()
    {
        Player player = Player.m_localPlayer;
        if (!player || player.IsDead())
        {
            foreach (ElementData element in m_elements) if (element.m_go) Destroy(element.m_go);
            m_elements.Clear();
            return;
        }
        Inventory inventory = player.GetInventory();
        int count = Math.Min(8, inventory.GetWidth());
        if (m_elements.Count != count || m_elements.Exists(e => !e.m_go))
        {
            foreach (ElementData old in m_elements) if (old.m_go) Destroy(old.m_go);
            m_elements.Clear();
            for (int i = 0; i < count; i++)
            {
                GameObject go = m_elementPrefab ? Instantiate(m_elementPrefab, transform, false) : new GameObject("ElementData", typeof(RectTransform));
                if (!m_elementPrefab) go.transform.SetParent(transform, false);
                go.SetActive(true);
                if (go.transform is RectTransform rect) rect.anchoredPosition = new Vector2(i * m_elementSpace, 0f);
                TMP_Text binding = go.transform.Find("binding")?.GetComponent<TMP_Text>();
                if (binding) binding.text = (i + 1).ToString(CultureInfo.InvariantCulture);
                m_elements.Add(new ElementData { m_go = go, m_icon = go.transform.Find("icon")?.GetComponent<Image>(), m_amount = go.transform.Find("amount")?.GetComponent<TMP_Text>() });
            }
        }
        for (int i = 0; i < m_elements.Count; i++)
        {
            ElementData element = m_elements[i];
            ItemDrop.ItemData item = inventory.GetItemAt(i, 0);
            element.m_used = item != null;
            if (element.m_icon) { element.m_icon.enabled = item != null; element.m_icon.sprite = item?.GetIcon(); }
            if (element.m_amount) element.m_amount.text = item != null && item.m_shared.m_maxStackSize > 1 ? item.m_stack.ToString(CultureInfo.InvariantCulture) : "";
        }
    }
}

// Messages shown to the player are kept in m_messages and written to the log.
public partial class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }

    public static MessageHud instance;
    public List<KeyValuePair<MessageType, string>> m_messages = new List<KeyValuePair<MessageType, string>>();

    private void Awake() { instance = this; }
    private void OnDestroy() { if (ReferenceEquals(instance, this)) instance = null; }

    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null)
    {
        if (string.IsNullOrEmpty(text)) return;
        // The icon is ignored and nothing is drawn on screen; the game's HUD displays the text,
        // and for top-left messages also the icon and count.
        m_messages.Add(new KeyValuePair<MessageType, string>(type, text));
        Debug.Log("[Message " + type + "] " + text + (amount > 1 ? " x" + amount : ""));
    }
}

public partial class Menu
{
    public static bool m_open;
    /// <summary>
    /// The result is only this settable flag; in the game it reflects whether the menu is actually
    /// showing.
    /// </summary>
    public static bool IsVisible() => m_open;
}

public partial class Minimap
{
    public static bool m_open;
    public static bool IsOpen() => m_open;
}

public partial class TextInput
{
    public static bool m_open;
    public static bool IsVisible() => m_open;
}

public partial class StoreGui
{
    public static bool m_open;
    public static bool IsVisible() => m_open;
}

public partial class GameCamera
{
    public static bool m_freeFly;
    public static bool InFreeFly() => m_freeFly;
}
