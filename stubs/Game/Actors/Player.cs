// Stand-in for the game's player avatar: identity, stamina, crouch, auto pickup, hotbar, crafting station, save and death.
using System.Collections.Generic;
using UnityEngine;

public partial class Player : Humanoid
{
    public static Player m_localPlayer;
    public static readonly List<Player> s_players = new List<Player>();

    public float m_autoPickupRange = 2f;
    public float m_autoPickupSpeed = 15f;
    public bool m_enableAutoPickup = true;
    public float m_maxStamina = 100f;
    public float m_staminaRegen = 10f;
    public bool m_teleporting, m_attached, m_inBed, m_inDodge, m_minorAction, m_placeMode;
    public Dictionary<string, string> m_customData = new Dictionary<string, string>();

    protected long m_playerID;
    protected string m_playerName = "";
    protected bool m_crouchToggled;
    protected float m_stamina = 100f;
    protected CraftingStation m_currentStation;

    protected override void Awake()
    {
        base.Awake();
        m_faction = Faction.Players;
        m_stamina = m_maxStamina;
        s_players.Add(this);
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        s_players.Remove(this);
        if (m_localPlayer == this) m_localPlayer = null;
    }

    protected override void CustomUpdate(float dt)
    {
        base.CustomUpdate(dt);
        if (!m_nview || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        // Stamina returns at a flat rate on every frame the owner is neither attacking nor
        // blocking. The game waits out a regen delay after stamina is used before any comes back.
        if (!InAttack() && !IsBlocking()) m_stamina = Mathf.Min(m_maxStamina, m_stamina + m_staminaRegen * dt);
        UpdateCrouch(dt);
        if (this == m_localPlayer) AutoPickup(dt);
    }

    public static List<Player> GetAllPlayers() => s_players;

    public void SetLocalPlayer() => m_localPlayer = this;

    public void SetPlayerID(long playerID, string name)
    {
        m_playerID = playerID;
        m_playerName = name;
        if (m_nview && m_nview.IsValid() && m_nview.IsOwner())
        {
            m_nview.GetZDO().Set("playerID", playerID);
            m_nview.GetZDO().Set("playerName", name);
        }
    }

    public long GetPlayerID() => m_nview && m_nview.IsValid() && !m_nview.IsOwner() ? m_nview.GetZDO().GetLong("playerID", m_playerID) : m_playerID;

    public string GetPlayerName() => m_nview && m_nview.IsValid() && !m_nview.IsOwner() ? m_nview.GetZDO().GetString("playerName", m_playerName) : m_playerName;

    public override bool IsPlayer() => true;

    public override bool IsTeleporting() => m_teleporting;

    public bool IsAttached() => m_attached;

    public bool InBed() => m_inBed;

    public bool InDodge() => m_inDodge;

    public bool InMinorAction() => m_minorAction;

    public bool InPlaceMode() => m_placeMode;

    public override bool InAttack() => base.InAttack();

    public override bool HaveStamina(float amount = 0f) => m_stamina >= amount;

    public override bool UseStamina(float amount)
    {
        if (amount <= 0f) return true;
        bool enough = m_stamina >= amount;
        m_stamina = Mathf.Max(0f, m_stamina - amount);
        return enough;
    }

    public override void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
        if (this == m_localPlayer && MessageHud.instance) MessageHud.instance.ShowMessage(type, msg, amount, icon);
    }

    public bool IsCrouching() => m_crouchToggled;

    public void SetCrouch(bool crouch) => m_crouchToggled = crouch;

    protected void UpdateCrouch(float dt)
    {
        if (m_crouchToggled && (IsSwimming() || InBed() || InPlaceMode() || IsAttached() || IsFlying() || !HaveStamina(0f))) SetCrouch(false);
        bool busy = InAttack() || IsDrawingBow();
        if (m_zanim) m_zanim.SetBool("crouching", m_crouchToggled && !busy);
    }

    protected void AutoPickup(float dt)
    {
        if (!m_enableAutoPickup || IsTeleporting() || IsDead()) return;
        Vector3 center = transform.position + Vector3.up;
        // This walks every ItemDrop in the scene. The game uses an overlap sphere on the item
        // layer, so in this stub colliders and layers play no part in what gets pulled in.
        foreach (ItemDrop drop in FindObjectsOfType<ItemDrop>())
        {
            if (!drop.m_autoPickup || drop.m_itemData == null) continue;
            ZNetView view = drop.GetComponent<ZNetView>();
            if (!view || !view.IsValid()) continue;
            Vector3 offset = center - drop.transform.position;
            float distance = offset.magnitude;
            if (distance > m_autoPickupRange) continue;
            if (!m_inventory.CanAddItem(drop.m_itemData, drop.m_itemData.m_stack)) continue;
            if (distance > 0.3f) drop.transform.position += offset.normalized * Mathf.Min(distance, m_autoPickupSpeed * dt);
            else Pickup(drop.gameObject, true, true);
        }
    }

    public int GetBaseValue()
    {
        int count = 0;
        foreach (PlayerBase marker in FindObjectsOfType<PlayerBase>())
            if (Vector3.Distance(marker.transform.position, transform.position) <= marker.m_radius) count++;
        return count;
    }

    public void UseHotbarItem(int index)
    {
        ItemDrop.ItemData item = m_inventory.GetItemAt(index - 1, 0);
        if (item != null) UseItem(null, item, false);
    }

    public CraftingStation GetCurrentCraftingStation() => m_currentStation;

    public void SetCraftingStation(CraftingStation station) => m_currentStation = station;

    /// <summary>
    /// Empty in this stub. In the game it rebuilds the player's known recipes from the materials
    /// and stations it has seen.
    /// </summary>
    public void UpdateKnownRecipesList() { }

    public void Save(ZPackage pkg)
    {
        pkg.Write(1);
        pkg.Write(m_playerID);
        pkg.Write(m_playerName ?? "");
        pkg.Write(m_customData.Count);
        foreach (KeyValuePair<string, string> pair in m_customData) { pkg.Write(pair.Key); pkg.Write(pair.Value); }
        m_inventory.Save(pkg);
    }

    public void Load(ZPackage pkg)
    {
        if (pkg.ReadInt() != 1) return;
        m_playerID = pkg.ReadLong();
        m_playerName = pkg.ReadString();
        m_customData.Clear();
        for (int count = pkg.ReadInt(), i = 0; i < count; i++) m_customData[pkg.ReadString()] = pkg.ReadString();
        m_inventory.Load(pkg);
    }

    protected override void OnDeath()
    {
        CreateTombStone();
        base.OnDeath();
    }

    public void CreateTombStone()
    {
        UnequipAllItems();
        List<ItemDrop.ItemData> items = new List<ItemDrop.ItemData>(m_inventory.GetAllItems());
        if (items.Count == 0) return;
        // This builds a bare object with no network view. The game instantiates its tombstone
        // prefab, which the network tracks and keeps.
        GameObject grave = new GameObject("Player_tombstone");
        grave.transform.position = transform.position;
        TombStone stone = grave.AddComponent<TombStone>();
        stone.m_ownerName = m_playerName;
        foreach (ItemDrop.ItemData item in items)
        {
            m_inventory.RemoveItem(item);
            stone.m_items.Add(item);
        }
    }
}

// Stand-in for the marker of a player's base (near a workbench or fire): Player.GetBaseValue counts those in range.
public partial class PlayerBase : MonoBehaviour
{
    public float m_radius = 20f;
}

// Stand-in for the grave a dead player leaves, holding the inventory it carried.
public partial class TombStone : MonoBehaviour
{
    public string m_ownerName = "";
    public List<ItemDrop.ItemData> m_items = new List<ItemDrop.ItemData>();
}
