// Stand-in for the game's items: item drops with their item and shared data, and the grid inventories that hold them.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text;
using UnityEngine;

[Serializable]
public partial struct Vector2i : IEquatable<Vector2i>
{
    public int x;
    public int y;

    public Vector2i(int x, int y)
    {
        this.x = x;
        this.y = y;
    }

    public bool Equals(Vector2i other) => x == other.x && y == other.y;
    public override bool Equals(object obj) => obj is Vector2i other && Equals(other);
    public override int GetHashCode() => x * 397 ^ y;
    public static bool operator ==(Vector2i a, Vector2i b) => a.Equals(b);
    public static bool operator !=(Vector2i a, Vector2i b) => !a.Equals(b);
    public override string ToString() => "(" + x + ", " + y + ")";
}

public partial class ItemDrop : MonoBehaviour
{
    public static readonly List<ItemDrop> s_instances = new List<ItemDrop>();
    public ItemData m_itemData = new ItemData();
    public bool m_autoPickup = true;
    [NonSerialized] public ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        // A world copy shares its prefab's shared data and knows its prefab.
        GameObject prefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(Utils.GetPrefabName(gameObject)) : null;
        ItemDrop source = prefab && prefab != gameObject ? prefab.GetComponent<ItemDrop>() : null;
        if (source)
        {
            m_itemData.m_shared = source.m_itemData.m_shared;
            m_itemData.m_dropPrefab = prefab;
        }
        if (m_nview && m_nview.IsValid())
        {
            if (m_nview.GetZDO().GetByteArray(ZDOVars.s_itemData) != null) Load();
            else Save();
        }
        s_instances.Add(this);
    }

    private void OnDestroy() => s_instances.Remove(this);

    public void Save()
    {
        if (m_nview && m_nview.IsValid() && m_nview.IsOwner()) SaveToZDO(m_itemData, m_nview.GetZDO(), 0);
    }

    public void Load()
    {
        if (m_nview && m_nview.IsValid()) LoadFromZDO(m_itemData, m_nview.GetZDO(), 0);
    }

    private static int DataKey(int index) => index == 0 ? ZDOVars.s_itemData : ("itemData" + index).GetStableHashCode();

    /// <summary>
    /// Packs the fields into one byte array under a single key per index. The game's ItemDrop
    /// stores each field under its own ZDO key instead, so item data written here and item data
    /// written by the game cannot be read by each other.
    /// </summary>
    public static void SaveToZDO(ItemData item, ZDO zdo, int index)
    {
        ZPackage package = new ZPackage();
        WriteFields(package, item);
        zdo.Set(DataKey(index), package.GetArray());
    }

    public static void LoadFromZDO(ItemData item, ZDO zdo, int index)
    {
        byte[] data = zdo.GetByteArray(DataKey(index));
        if (data == null || data.Length == 0) return;
        ReadFields(new ZPackage(data), item);
    }

    internal static void WriteFields(ZPackage package, ItemData item)
    {
        package.Write(item.m_stack);
        package.Write(item.m_durability);
        package.Write(item.m_quality);
        package.Write(item.m_variant);
        package.Write(item.m_crafterID);
        package.Write(item.m_crafterName);
        Dictionary<string, string> data = item.m_customData ?? new Dictionary<string, string>();
        package.Write(data.Count);
        foreach (KeyValuePair<string, string> entry in data)
        {
            package.Write(entry.Key);
            package.Write(entry.Value);
        }
    }

    internal static void ReadFields(ZPackage package, ItemData item)
    {
        item.m_stack = package.ReadInt();
        item.m_durability = package.ReadSingle();
        item.m_quality = package.ReadInt();
        item.m_variant = package.ReadInt();
        item.m_crafterID = package.ReadLong();
        item.m_crafterName = package.ReadString();
        int count = package.ReadInt();
        item.m_customData = new Dictionary<string, string>();
        for (int i = 0; i < count; i++) item.m_customData[package.ReadString()] = package.ReadString();
    }

    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        if (item == null || !item.m_dropPrefab) return null;
        GameObject go = Instantiate(item.m_dropPrefab, position, rotation);
        ItemDrop drop = go.GetComponent<ItemDrop>();
        if (!drop) return null;
        drop.m_itemData = item.Clone();
        drop.m_itemData.m_equipped = false;
        if (amount > 0) drop.m_itemData.m_stack = amount;
        drop.Save();
        return drop;
    }

    [Serializable]
    public partial class ItemData
    {
        public enum ItemType
        {
            None, Material, Consumable, OneHandedWeapon, Bow, Shield, Helmet, Chest, Ammo, Legs, Hands, Trophy,
            TwoHandedWeapon, Torch, Misc, Shoulder, Utility, Tool, TwoHandedWeaponLeft
        }

        public int m_stack = 1;
        public float m_durability = 100f;
        public int m_quality = 1;
        public int m_variant;
        public long m_crafterID;
        public string m_crafterName = "";
        public bool m_equipped;
        public bool m_cheated;
        public Vector2i m_gridPos;
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();
        public SharedData m_shared = new SharedData();
        [NonSerialized] public GameObject m_dropPrefab;

        public ItemData Clone()
        {
            ItemData copy = (ItemData)MemberwiseClone();
            copy.m_customData = new Dictionary<string, string>(m_customData ?? new Dictionary<string, string>());
            return copy;
        }

        public float GetMaxDurability() => GetMaxDurability(m_quality);
        public float GetMaxDurability(int quality) => m_shared.m_maxDurability + Math.Max(0, quality - 1) * m_shared.m_durabilityPerLevel;
        public float GetWeight(int stackOverride = -1) => m_shared.m_weight * (stackOverride >= 0 ? stackOverride : m_stack);
        public float GetBaseBlockPower() => GetBaseBlockPower(m_quality);
        public float GetBaseBlockPower(int quality) => m_shared.m_blockPower + Math.Max(0, quality - 1) * m_shared.m_blockPowerPerLevel;
        public float GetDeflectionForce(int quality) => m_shared.m_deflectionForce + Math.Max(0, quality - 1) * m_shared.m_deflectionForcePerLevel;
        public HitData.DamageTypes GetDamage() => GetDamage(m_quality);

        // Base damage plus the per-level gain for every level above 1, type by type.
        public HitData.DamageTypes GetDamage(int quality)
        {
            object total = m_shared.m_damages;
            object step = m_shared.m_damagesPerLevel;
            foreach (FieldInfo field in DamageFields)
                field.SetValue(total, (float)field.GetValue(total) + (float)field.GetValue(step) * Math.Max(0, quality - 1));
            return (HitData.DamageTypes)total;
        }

        private static readonly FieldInfo[] DamageFields = Array.FindAll(typeof(HitData.DamageTypes).GetFields(BindingFlags.Public | BindingFlags.Instance), f => f.FieldType == typeof(float));

        public bool IsWeapon() => m_shared.m_itemType is ItemType.OneHandedWeapon or ItemType.TwoHandedWeapon or ItemType.TwoHandedWeaponLeft or ItemType.Bow or ItemType.Torch;
        public bool IsTwoHanded() => m_shared.m_itemType is ItemType.TwoHandedWeapon or ItemType.TwoHandedWeaponLeft or ItemType.Bow;
        public Sprite GetIcon() => m_shared.m_icons != null && m_shared.m_icons.Length > 0 ? m_shared.m_icons[Mathf.Clamp(m_variant, 0, m_shared.m_icons.Length - 1)] : null;

        public string GetTooltip(int stackOverride = -1) => GetTooltip(this, m_quality, false, stackOverride);

        // The tooltip shows the item as it would be at the given quality.
        public static string GetTooltip(ItemData item, int qualityLevel, bool crafting, int stackOverride = -1)
        {
            CultureInfo c = CultureInfo.InvariantCulture;
            SharedData s = item.m_shared;
            StringBuilder text = new StringBuilder();
            text.Append(s.m_name);
            if (!string.IsNullOrEmpty(s.m_description)) text.Append('\n').Append(s.m_description);
            if (s.m_maxQuality > 1 || qualityLevel > 1) text.Append("\nQuality: ").Append(qualityLevel.ToString(c));
            if (s.m_useDurability)
            {
                float max = item.GetMaxDurability(qualityLevel);
                float current = crafting ? max : item.m_durability;
                text.Append("\nDurability: ").Append(Mathf.CeilToInt(current).ToString(c)).Append('/').Append(Mathf.CeilToInt(max).ToString(c));
            }
            text.Append("\nWeight: ").Append(item.GetWeight(stackOverride).ToString("0.0", c));
            HitData.DamageTypes damage = item.GetDamage(qualityLevel);
            foreach (FieldInfo field in DamageFields)
            {
                float value = (float)field.GetValue(damage);
                if (value != 0f) text.Append('\n').Append(Label(field.Name)).Append(": ").Append(value.ToString("0.#", c));
            }
            if (s.m_blockPower > 0f || s.m_blockPowerPerLevel > 0f)
            {
                text.Append("\nBlock armor: ").Append(item.GetBaseBlockPower(qualityLevel).ToString("0.#", c));
                text.Append("\nBlock force: ").Append(item.GetDeflectionForce(qualityLevel).ToString("0.#", c));
                text.Append("\nParry bonus: ").Append(s.m_timedBlockBonus.ToString("0.##", c)).Append('x');
            }
            if (s.m_attackForce > 0f) text.Append("\nKnockback: ").Append(s.m_attackForce.ToString("0.#", c));
            if (s.m_backstabBonus > 1f) text.Append("\nBackstab: ").Append(s.m_backstabBonus.ToString("0.#", c)).Append('x');
            if (s.m_attack != null && s.m_attack.m_attackStamina > 0f) text.Append("\nStamina: ").Append(s.m_attack.m_attackStamina.ToString("0.#", c));
            if (s.m_movementModifier != 0f) text.Append("\nMovement: ").Append((s.m_movementModifier * 100f).ToString("+0;-0", c)).Append('%');
            if (!string.IsNullOrEmpty(item.m_crafterName)) text.Append("\nCrafted by: ").Append(item.m_crafterName);
            return text.ToString();
        }

        private static string Label(string field) => field.StartsWith("m_", StringComparison.Ordinal) && field.Length > 2
            ? char.ToUpperInvariant(field[2]) + field.Substring(3) : field;

        [Serializable]
        public partial class SharedData
        {
            public string m_name = "";
            public string m_dlc = "";
            public ItemType m_itemType = ItemType.Misc;
            public Sprite[] m_icons = new Sprite[0];
            public string m_description = "";
            public int m_maxStackSize = 1;
            public int m_maxQuality = 1;
            public float m_scaleByQuality;
            public float m_weight = 1f;
            public bool m_questItem;
            public int m_variants;
            public Skills.SkillType m_skillType;
            public int m_toolTier;
            public HitData.DamageTypes m_damages;
            public HitData.DamageTypes m_damagesPerLevel;
            public float m_attackForce;
            public float m_backstabBonus = 1f;
            public float m_blockPower;
            public float m_blockPowerPerLevel;
            public float m_deflectionForce;
            public float m_deflectionForcePerLevel;
            public float m_timedBlockBonus = 1.5f;
            public bool m_useDurability;
            public float m_maxDurability = 100f;
            public float m_durabilityPerLevel = 50f;
            public float m_movementModifier;
            public string m_ammoType = "";
            public Attack m_attack;
            public Attack m_secondaryAttack;
            public StatusEffect m_equipStatusEffect;
        }
    }
}

// A width x height grid of item stacks. Items keep their cell in m_gridPos.
public partial class Inventory
{
    public const int Version = 110;
    public string m_name;
    public Sprite m_bkg;
    public int m_width;
    public int m_height;
    public List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    public Action m_onChanged;

    public Inventory(string name, Sprite image, int w, int h)
    {
        m_name = name;
        m_bkg = image;
        m_width = w;
        m_height = h;
    }

    public int GetWidth() => m_width;
    public int GetHeight() => m_height;
    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;

    public void GetAllItems(string name, List<ItemDrop.ItemData> items)
    {
        foreach (ItemDrop.ItemData item in m_inventory) if (item.m_shared.m_name == name) items.Add(item);
    }

    public ItemDrop.ItemData GetItemAt(int x, int y)
    {
        foreach (ItemDrop.ItemData item in m_inventory) if (item.m_gridPos.x == x && item.m_gridPos.y == y) return item;
        return null;
    }

    public bool ContainsItem(ItemDrop.ItemData item) => item != null && m_inventory.Contains(item);

    public int CountItems(string name, int quality = -1)
    {
        int count = 0;
        foreach (ItemDrop.ItemData item in m_inventory)
            if (item.m_shared.m_name == name && (quality < 0 || item.m_quality == quality)) count += item.m_stack;
        return count;
    }

    public int GetEmptySlots()
    {
        int used = 0;
        foreach (ItemDrop.ItemData item in m_inventory)
            if (item.m_gridPos.x >= 0 && item.m_gridPos.x < m_width && item.m_gridPos.y >= 0 && item.m_gridPos.y < m_height) used++;
        return m_width * m_height - used;
    }

    private Vector2i FindEmptySlot()
    {
        for (int y = 0; y < m_height; y++)
            for (int x = 0; x < m_width; x++)
                if (GetItemAt(x, y) == null) return new Vector2i(x, y);
        return new Vector2i(-1, -1);
    }

    private static bool Stackable(ItemDrop.ItemData a, ItemDrop.ItemData b) =>
        a != b && a.m_shared.m_maxStackSize > 1 && a.m_shared.m_name == b.m_shared.m_name && a.m_quality == b.m_quality;

    // Room for this item: what the matching stacks can still take plus a full stack per empty cell.
    private int Room(ItemDrop.ItemData item)
    {
        int max = Math.Max(1, item.m_shared.m_maxStackSize);
        int room = GetEmptySlots() * max;
        foreach (ItemDrop.ItemData other in m_inventory) if (Stackable(other, item)) room += Math.Max(0, max - other.m_stack);
        return room;
    }

    public bool CanAddItem(ItemDrop.ItemData item, int stack = -1) => item != null && Room(item) >= (stack < 0 ? item.m_stack : stack);

    public bool CanAddItem(GameObject prefab, int stack = -1)
    {
        ItemDrop drop = prefab ? prefab.GetComponent<ItemDrop>() : null;
        return drop && CanAddItem(drop.m_itemData, stack < 0 ? drop.m_itemData.m_stack : stack);
    }

    // Tops up matching stacks first, then fills empty cells; the item itself keeps the last part.
    private bool Place(ItemDrop.ItemData item)
    {
        if (Room(item) < item.m_stack) return false;
        int max = Math.Max(1, item.m_shared.m_maxStackSize);
        foreach (ItemDrop.ItemData other in m_inventory)
        {
            if (item.m_stack <= 0) break;
            if (!Stackable(other, item) || other.m_stack >= max) continue;
            int moved = Math.Min(max - other.m_stack, item.m_stack);
            other.m_stack += moved;
            item.m_stack -= moved;
        }
        while (item.m_stack > max)
        {
            ItemDrop.ItemData part = item.Clone();
            part.m_stack = max;
            part.m_equipped = false;
            part.m_gridPos = FindEmptySlot();
            m_inventory.Add(part);
            item.m_stack -= max;
        }
        if (item.m_stack > 0)
        {
            item.m_gridPos = FindEmptySlot();
            m_inventory.Add(item);
        }
        return true;
    }

    public bool AddItem(ItemDrop.ItemData item)
    {
        if (item == null || !Place(item)) return false;
        Changed(false, false);
        return true;
    }

    // Puts amount of the item into the cell (x, y): an empty cell or a stack of the same kind with room.
    public bool AddItem(ItemDrop.ItemData item, int amount, int x, int y)
    {
        amount = Math.Min(amount, item.m_stack);
        if (amount <= 0 || x < 0 || y < 0 || x >= m_width || y >= m_height) return false;
        ItemDrop.ItemData there = GetItemAt(x, y);
        if (there != null)
        {
            if (there == item) return true;
            if (!Stackable(there, item) || there.m_stack + amount > there.m_shared.m_maxStackSize) return false;
            there.m_stack += amount;
        }
        else
        {
            ItemDrop.ItemData placed = amount == item.m_stack ? item : item.Clone();
            if (placed != item) { placed.m_stack = amount; placed.m_equipped = false; }
            placed.m_gridPos = new Vector2i(x, y);
            m_inventory.Add(placed);
        }
        Changed(false, false);
        return true;
    }

    // Makes a new item from its prefab; position (-1, -1) or a taken cell means the first free place.
    public ItemDrop.ItemData AddItem(string name, int stack, int quality, int variant, long crafterID, string crafterName,
        Vector2i position, bool worldLevelBased, bool dropIfFull, bool save)
    {
        GameObject prefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(name) : null;
        ItemDrop source = prefab ? prefab.GetComponent<ItemDrop>() : null;
        if (!source) return null;
        ItemDrop.ItemData item = source.m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_customData = new Dictionary<string, string>();
        item.m_stack = Math.Max(1, Math.Min(stack, item.m_shared.m_maxStackSize));
        item.m_quality = quality;
        item.m_variant = variant;
        item.m_durability = item.GetMaxDurability();
        item.m_crafterID = crafterID;
        item.m_crafterName = crafterName ?? "";
        item.m_equipped = false;
        bool inside = position.x >= 0 && position.y >= 0 && position.x < m_width && position.y < m_height;
        if (inside && GetItemAt(position.x, position.y) == null)
        {
            item.m_gridPos = position;
            m_inventory.Add(item);
        }
        else if (!Place(item))
        {
            Player owner = Player.m_localPlayer;
            if (dropIfFull && owner) ItemDrop.DropItem(item, item.m_stack, owner.transform.position + Vector3.up, Quaternion.identity);
            return null;
        }
        if (save) Changed(false, false);
        return item;
    }

    public bool RemoveItem(ItemDrop.ItemData item)
    {
        if (!m_inventory.Remove(item)) return false;
        Changed(false, false);
        return true;
    }

    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (!ContainsItem(item) || amount <= 0) return false;
        item.m_stack -= Math.Min(amount, item.m_stack);
        if (item.m_stack <= 0) m_inventory.Remove(item);
        Changed(false, false);
        return true;
    }

    // Takes amount of the named item, smallest stacks first.
    public void RemoveItem(string name, int amount, int itemQuality = -1)
    {
        List<ItemDrop.ItemData> matches = m_inventory.FindAll(i => i.m_shared.m_name == name && (itemQuality < 0 || i.m_quality == itemQuality));
        matches.Sort((a, b) => a.m_stack.CompareTo(b.m_stack));
        foreach (ItemDrop.ItemData item in matches)
        {
            if (amount <= 0) break;
            int taken = Math.Min(amount, item.m_stack);
            item.m_stack -= taken;
            amount -= taken;
            if (item.m_stack <= 0) m_inventory.Remove(item);
        }
        Changed(false, false);
    }

    public void MoveItemToThis(Inventory fromInventory, ItemDrop.ItemData item)
    {
        if (fromInventory == this || fromInventory == null || !fromInventory.ContainsItem(item) || !CanAddItem(item)) return;
        fromInventory.m_inventory.Remove(item);
        if (!AddItem(item)) fromInventory.m_inventory.Add(item);
        fromInventory.Changed(false, false);
    }

    // Moves amount of the item to the cell (x, y): onto an empty cell or a stack of the same kind.
    public bool MoveItemToThis(Inventory fromInventory, ItemDrop.ItemData item, int amount, int x, int y)
    {
        if (fromInventory == null || !fromInventory.ContainsItem(item)) return false;
        amount = Math.Min(amount, item.m_stack);
        ItemDrop.ItemData there = GetItemAt(x, y);
        if (fromInventory == this)
        {
            if (there == item) return true;
            if (there != null && (!Stackable(there, item) || there.m_stack + amount > there.m_shared.m_maxStackSize)) return false;
            if (there != null) there.m_stack += amount;
            else if (amount == item.m_stack) { item.m_gridPos = new Vector2i(x, y); Changed(false, false); return true; }
            else
            {
                ItemDrop.ItemData part = item.Clone();
                part.m_stack = amount;
                part.m_equipped = false;
                part.m_gridPos = new Vector2i(x, y);
                m_inventory.Add(part);
            }
            item.m_stack -= amount;
            if (item.m_stack <= 0) m_inventory.Remove(item);
            Changed(false, false);
            return true;
        }
        bool whole = amount == item.m_stack && there == null;
        if (!AddItem(item, amount, x, y)) return false;
        if (whole) fromInventory.m_inventory.Remove(item);
        else
        {
            item.m_stack -= amount;
            if (item.m_stack <= 0) fromInventory.m_inventory.Remove(item);
        }
        fromInventory.Changed(false, false);
        return true;
    }

    // Tells the owner that the contents changed; sort puts items in cell order first, silent skips the callback.
    public void Changed(bool sort, bool silent)
    {
        if (sort) m_inventory.Sort((a, b) => a.m_gridPos.y != b.m_gridPos.y ? a.m_gridPos.y.CompareTo(b.m_gridPos.y) : a.m_gridPos.x.CompareTo(b.m_gridPos.x));
        if (!silent) m_onChanged?.Invoke();
    }

    /// <summary>
    /// The per-item field order is this stub's own: prefab name, cell, equipped flag, then the
    /// shared item fields. The game's inventory writes stack and durability before the cell and
    /// adds further fields, so a package saved by one cannot be loaded by the other.
    /// </summary>
    public void Save(ZPackage pkg)
    {
        pkg.Write(Version);
        pkg.Write(m_inventory.Count);
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            pkg.Write(item.m_dropPrefab ? item.m_dropPrefab.name : "");
            pkg.Write(item.m_gridPos);
            pkg.Write(item.m_equipped);
            ItemDrop.WriteFields(pkg, item);
        }
    }

    // Items whose prefab the item database no longer knows are skipped.
    public void Load(ZPackage pkg)
    {
        int version = pkg.ReadInt();
        // Any version other than this stub's own throws. The game's loader also reads inventories
        // saved in older versions.
        if (version != Version) throw new InvalidOperationException("Unknown inventory version " + version);
        int count = pkg.ReadInt();
        m_inventory.Clear();
        for (int i = 0; i < count; i++)
        {
            string name = pkg.ReadString();
            Vector2i position = pkg.ReadVector2i();
            bool equipped = pkg.ReadBool();
            ItemDrop.ItemData read = new ItemDrop.ItemData();
            ItemDrop.ReadFields(pkg, read);
            GameObject prefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(name) : null;
            ItemDrop source = prefab ? prefab.GetComponent<ItemDrop>() : null;
            if (!source)
            {
                Debug.LogWarning("Inventory " + m_name + ": unknown item prefab " + name);
                continue;
            }
            ItemDrop.ItemData item = source.m_itemData.Clone();
            item.m_dropPrefab = prefab;
            item.m_stack = read.m_stack;
            item.m_durability = read.m_durability;
            item.m_quality = read.m_quality;
            item.m_variant = read.m_variant;
            item.m_crafterID = read.m_crafterID;
            item.m_crafterName = read.m_crafterName;
            item.m_customData = read.m_customData;
            item.m_gridPos = position;
            item.m_equipped = equipped;
            m_inventory.Add(item);
        }
        Changed(false, false);
    }
}
