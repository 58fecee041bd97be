// Stand-in for the game's item database, recipes, build pieces, crafting stations and item stands.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();
    private Dictionary<int, GameObject> m_itemByHash = new Dictionary<int, GameObject>();
    private Dictionary<ItemDrop.ItemData.SharedData, GameObject> m_itemByData = new Dictionary<ItemDrop.ItemData.SharedData, GameObject>();

    private void Awake()
    {
        instance = this;
        UpdateRegisters();
    }

    private void OnDestroy() { if (ReferenceEquals(instance, this)) instance = null; }

    public void CopyOtherDB(ObjectDB other)
    {
        m_items = new List<GameObject>(other.m_items);
        m_recipes = new List<Recipe>(other.m_recipes);
        UpdateRegisters();
    }

    // Rebuilds the lookups by name hash and by shared data; each registered item knows its prefab.
    public void UpdateRegisters()
    {
        m_itemByHash.Clear();
        m_itemByData.Clear();
        foreach (GameObject prefab in m_items)
        {
            if (!prefab) continue;
            m_itemByHash[prefab.name.GetStableHashCode()] = prefab;
            ItemDrop drop = prefab.GetComponent<ItemDrop>();
            if (!drop) continue;
            drop.m_itemData.m_dropPrefab = prefab;
            if (drop.m_itemData.m_shared != null) m_itemByData[drop.m_itemData.m_shared] = prefab;
        }
    }

    public GameObject GetItemPrefab(string name) => GetItemPrefab(name.GetStableHashCode());
    public GameObject GetItemPrefab(int hash) => m_itemByHash.TryGetValue(hash, out GameObject prefab) ? prefab : null;

    public Recipe GetRecipe(ItemDrop.ItemData item)
    {
        foreach (Recipe recipe in m_recipes)
            if (recipe && recipe.m_item && recipe.m_item.m_itemData.m_shared.m_name == item.m_shared.m_name) return recipe;
        return null;
    }
}

public partial class Recipe : ScriptableObject
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public bool m_enabled = true;
    public CraftingStation m_craftingStation;
    public CraftingStation m_repairStation;
    public int m_minStationLevel = 1;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];

    // Each quality level above 1 needs one more station level.
    public int GetRequiredStationLevel(int quality) => Math.Max(1, m_minStationLevel) + Math.Max(0, quality - 1);
}

public partial class Piece : MonoBehaviour
{
    public string m_name = "";

    [Serializable]
    public partial class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel = 1;
        public bool m_recover = true;
        public bool m_upgraderResource;

        // Crafting (quality 1) takes m_amount; each upgrade to a higher quality takes m_amountPerLevel per level gained.
        public int GetAmount(int qualityLevel) => qualityLevel <= 1 ? m_amount : (qualityLevel - 1) * m_amountPerLevel;
    }
}

public partial class CraftingStation : MonoBehaviour
{
    public static readonly List<CraftingStation> m_allStations = new List<CraftingStation>();
    public string m_name = "";
    public bool m_upgrader;
    public int m_level = 1;
    public float m_useDistance = 3f;

    private void Awake() => m_allStations.Add(this);
    private void OnDestroy() => m_allStations.Remove(this);
    /// <summary>
    /// The stub returns the fixed m_level; the game's station works its level out from the
    /// extensions attached to it.
    /// </summary>
    public int GetLevel() => m_level;
    public bool InUseDistance(Humanoid human) => human && Vector3.Distance(human.transform.position, transform.position) <= m_useDistance;

    public bool CheckUsable(Player player, bool showMessage)
    {
        // Only distance is checked here; the game's station can also refuse use when it is set to
        // need a roof or a lit fire and lacks it.
        if (InUseDistance(player)) return true;
        if (showMessage && player) player.Message(MessageHud.MessageType.Center, "Too far from the " + m_name);
        return false;
    }
}

// Holds one item: its name, quality, variant and data live in the stand's ZDO; the item's model is shown on m_attach.
public partial class ItemStand : MonoBehaviour
{
    public Transform m_attach;
    [NonSerialized] public ZNetView m_nview;
    private GameObject m_visualItem;
    private string m_visualName = "";
    private int m_visualVariant;
    private int m_visualQuality;

    private void Awake() { m_nview = GetComponent<ZNetView>(); }
    private void Update() => UpdateVisual();

    public bool HaveAttachment() => m_nview && m_nview.IsValid() && m_nview.GetZDO().GetString(ZDOVars.s_item) != "";

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        // The stub accepts any item that has a drop prefab; the game's stand first checks that the
        // item's type is one the stand supports.
        if (item == null || !item.m_dropPrefab || HaveAttachment() || !m_nview || !m_nview.IsValid()) return false;
        if (!m_nview.IsOwner()) m_nview.ClaimOwnership();
        ZDO zdo = m_nview.GetZDO();
        ItemDrop.ItemData single = item.Clone();
        single.m_stack = 1;
        single.m_equipped = false;
        ItemDrop.SaveToZDO(single, zdo, 0);
        zdo.Set(ZDOVars.s_item, item.m_dropPrefab.name);
        zdo.Set(ZDOVars.s_variant, item.m_variant);
        zdo.Set(ZDOVars.s_quality, item.m_quality);
        if (user)
        {
            if (item.m_equipped) user.UnequipItem(item, false);
            user.GetInventory().RemoveItem(item, 1);
        }
        UpdateVisual();
        return true;
    }

    public ItemDrop DropItem()
    {
        if (!HaveAttachment()) return null;
        ZDO zdo = m_nview.GetZDO();
        GameObject prefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(zdo.GetString(ZDOVars.s_item)) : null;
        ItemDrop dropped = null;
        if (prefab)
        {
            ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_dropPrefab = prefab;
            ItemDrop.LoadFromZDO(item, zdo, 0);
            dropped = ItemDrop.DropItem(item, 1, transform.position + Vector3.up * 0.5f, Quaternion.identity);
        }
        zdo.Set(ZDOVars.s_item, "");
        zdo.Set(ZDOVars.s_itemData, new byte[0]);
        UpdateVisual();
        return dropped;
    }

    private void UpdateVisual()
    {
        if (!m_nview || !m_nview.IsValid()) return;
        ZDO zdo = m_nview.GetZDO();
        string name = zdo.GetString(ZDOVars.s_item);
        int variant = zdo.GetInt(ZDOVars.s_variant);
        int quality = zdo.GetInt(ZDOVars.s_quality, 1);
        if (name != m_visualName || variant != m_visualVariant || quality != m_visualQuality) SetVisualItem(name, variant, quality);
    }

    // Shows a copy of the item prefab's "attach" model on the stand.
    private void SetVisualItem(string itemName, int variant, int quality)
    {
        m_visualName = itemName;
        m_visualVariant = variant;
        m_visualQuality = quality;
        if (m_visualItem)
        {
            Destroy(m_visualItem);
            m_visualItem = null;
        }
        if (string.IsNullOrEmpty(itemName)) return;
        GameObject prefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(itemName) : null;
        Transform model = prefab ? prefab.transform.Find("attach") : null;
        if (!model) return;
        m_visualItem = Instantiate(model.gameObject, m_attach ? m_attach : transform, false);
        m_visualItem.transform.localPosition = Vector3.zero;
        m_visualItem.transform.localRotation = Quaternion.identity;
        m_visualItem.SetActive(true);
    }
}
