// Stand-in for the game's armed creatures: inventory, equipment slots, attacks, bow draw, blocking and pickup.
using UnityEngine;

public partial class Humanoid : Character
{
    public ItemDrop m_unarmedWeapon;
    public float m_blockStaminaDrain = 10f;
    public float m_parryWindow = 0.25f;

    protected Inventory m_inventory;
    protected VisEquipment m_visEquipment;
    protected ItemDrop.ItemData m_rightItem;
    protected ItemDrop.ItemData m_leftItem;
    protected ItemDrop.ItemData m_ammoItem;
    protected ItemDrop.ItemData m_utilityItem;
    protected ItemDrop.ItemData m_hiddenRightItem;
    protected ItemDrop.ItemData m_hiddenLeftItem;
    protected Attack m_currentAttack;
    protected Attack m_previousAttack;
    protected bool m_currentAttackIsSecondary;
    protected bool m_blocking;
    protected float m_blockTimer = -1f;
    protected int m_lastBlockOutcome;
    protected bool m_attackDraw;
    protected float m_attackDrawTime;

    protected override void Awake()
    {
        base.Awake();
        m_visEquipment = GetComponent<VisEquipment>();
        m_inventory = new Inventory("Inventory", null, 8, 4);
    }

    protected override void CustomUpdate(float dt)
    {
        base.CustomUpdate(dt);
        if (m_blocking) m_blockTimer += dt;
        if (!m_attackDraw) return;
        if (m_currentAttack == null || !m_currentAttack.m_bowDraw) { m_attackDraw = false; return; }
        m_attackDrawTime += dt;
        if (m_currentAttack.m_drawStaminaDrain > 0f && !UseStamina(m_currentAttack.m_drawStaminaDrain * dt)) m_attackDrawTime = 0f;
        if (m_zanim) m_zanim.SetFloat("drawpercent", GetAttackDrawPercentage());
    }

    public Inventory GetInventory() => m_inventory;

    public ItemDrop.ItemData RightItem => m_rightItem;

    public ItemDrop.ItemData LeftItem => m_leftItem;

    public ItemDrop.ItemData GetAmmoItem() => m_ammoItem;

    public Attack GetCurrentAttack() => m_currentAttack;

    public ItemDrop.ItemData GetCurrentWeapon()
    {
        if (m_rightItem != null && m_rightItem.IsWeapon()) return m_rightItem;
        if (m_leftItem != null && m_leftItem.IsWeapon()) return m_leftItem;
        return m_unarmedWeapon ? m_unarmedWeapon.m_itemData : null;
    }

    public ItemDrop.ItemData GetCurrentBlocker() => m_leftItem ?? GetCurrentWeapon();

    public bool IsItemEquiped(ItemDrop.ItemData item) =>
        item != null && (m_rightItem == item || m_leftItem == item || m_ammoItem == item || m_utilityItem == item);

    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item?.m_shared == null) return false;
        if (IsItemEquiped(item)) return true;
        switch (item.m_shared.m_itemType)
        {
            case ItemDrop.ItemData.ItemType.Ammo:
                UnequipItem(m_ammoItem, triggerEquipEffects);
                m_ammoItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Utility:
                UnequipItem(m_utilityItem, triggerEquipEffects);
                m_utilityItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Shield:
                if (m_rightItem != null && m_rightItem.IsTwoHanded()) UnequipItem(m_rightItem, triggerEquipEffects);
                UnequipItem(m_leftItem, triggerEquipEffects);
                m_leftItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Bow:
            case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
                UnequipItem(m_rightItem, triggerEquipEffects);
                UnequipItem(m_leftItem, triggerEquipEffects);
                m_leftItem = item;
                break;
            case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
                UnequipItem(m_rightItem, triggerEquipEffects);
                UnequipItem(m_leftItem, triggerEquipEffects);
                m_rightItem = item;
                break;
            case ItemDrop.ItemData.ItemType.OneHandedWeapon:
            case ItemDrop.ItemData.ItemType.Tool:
            case ItemDrop.ItemData.ItemType.Torch:
                if (m_leftItem != null && m_leftItem.IsTwoHanded()) UnequipItem(m_leftItem, triggerEquipEffects);
                UnequipItem(m_rightItem, triggerEquipEffects);
                m_rightItem = item;
                break;
            default:
                return false;
        }
        item.m_equipped = true;
        m_hiddenRightItem = m_hiddenLeftItem = null;
        SetupEquipment();
        return true;
    }

    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null) return;
        if (m_rightItem == item) m_rightItem = null;
        if (m_leftItem == item) m_leftItem = null;
        if (m_ammoItem == item) m_ammoItem = null;
        if (m_utilityItem == item) m_utilityItem = null;
        if (m_hiddenRightItem == item) m_hiddenRightItem = null;
        if (m_hiddenLeftItem == item) m_hiddenLeftItem = null;
        item.m_equipped = false;
        if (m_currentAttack != null && m_currentAttack.GetWeapon() == item) ClearAttack();
        SetupEquipment();
    }

    public void UnequipAllItems()
    {
        foreach (var item in new[] { m_rightItem, m_leftItem, m_ammoItem, m_utilityItem, m_hiddenRightItem, m_hiddenLeftItem }) UnequipItem(item, false);
    }

    public void ToggleEquipped(ItemDrop.ItemData item)
    {
        if (IsItemEquiped(item)) UnequipItem(item);
        else EquipItem(item);
    }

    public void UseItem(Inventory inventory, ItemDrop.ItemData item, bool fromInventoryGui)
    {
        inventory ??= m_inventory;
        if (item == null || !inventory.ContainsItem(item)) return;
        // Here a consumable just loses one from its stack, with no food or status effect applied.
        // In the game it goes through ConsumeItem, which applies the item's effects and can
        // refuse, for example when the player cannot eat more.
        if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable)
        {
            inventory.RemoveItem(item, 1);
            return;
        }
        ToggleEquipped(item);
    }

    public void HideHandItems()
    {
        if (m_rightItem == null && m_leftItem == null) return;
        ItemDrop.ItemData right = m_rightItem, left = m_leftItem;
        m_rightItem = m_leftItem = null;
        m_hiddenRightItem = right;
        m_hiddenLeftItem = left;
        SetupEquipment();
    }

    public void ShowHandItems()
    {
        ItemDrop.ItemData right = m_hiddenRightItem, left = m_hiddenLeftItem;
        if (right == null && left == null) return;
        m_hiddenRightItem = m_hiddenLeftItem = null;
        m_rightItem = right;
        m_leftItem = left;
        SetupEquipment();
    }

    /// <summary>
    /// This only pushes the slots to VisEquipment. The game's SetupEquipment also refreshes the
    /// status effects and stats that come from the equipped items.
    /// </summary>
    public void SetupEquipment()
    {
        SetupVisEquipment(m_visEquipment, false);
    }

    public void SetupVisEquipment(VisEquipment visEq, bool isRagdoll)
    {
        if (!visEq) return;
        visEq.SetRightItem(VisEquipment.ItemHash(m_rightItem), m_rightItem?.m_quality ?? 0);
        visEq.SetLeftItem(VisEquipment.ItemHash(m_leftItem), m_leftItem?.m_variant ?? 0, m_leftItem?.m_quality ?? 0);
        visEq.SetRightBackItem(VisEquipment.ItemHash(m_hiddenRightItem), m_hiddenRightItem?.m_quality ?? 0);
        visEq.SetLeftBackItem(VisEquipment.ItemHash(m_hiddenLeftItem), m_hiddenLeftItem?.m_variant ?? 0, m_hiddenLeftItem?.m_quality ?? 0);
        visEq.SetAmmoItem(VisEquipment.ItemHash(m_ammoItem));
    }

    /// <summary>
    /// This stub never reads autoPickupDelay. The game passes it to ItemDrop.CanPickup, so an item
    /// that was just dropped waits a moment before it can be picked up again.
    /// </summary>
    public bool Pickup(GameObject go, bool autoequip = true, bool autoPickupDelay = true)
    {
        if (IsTeleporting() || IsDead() || !go) return false;
        ItemDrop itemDrop = go.GetComponent<ItemDrop>();
        if (!itemDrop) return false;
        ItemDrop.ItemData item = itemDrop.m_itemData;
        if (item == null || m_inventory.ContainsItem(item)) return false;
        bool wasWeapon = item.IsWeapon() && m_rightItem == null && m_leftItem == null && m_hiddenRightItem == null && m_hiddenLeftItem == null;
        if (!m_inventory.AddItem(item))
        {
            Message(MessageHud.MessageType.Center, "$msg_noroom");
            return false;
        }
        ZNetView view = go.GetComponent<ZNetView>();
        if (view && view.IsValid()) view.Destroy();
        else Destroy(go);
        if (autoequip && wasWeapon && m_inventory.ContainsItem(item)) EquipItem(item, true);
        Message(MessageHud.MessageType.TopLeft, "$msg_added " + item.m_shared.m_name, item.m_stack);
        return true;
    }

    public override bool InAttack() => m_currentAttack != null;

    public bool IsDrawingBow() => m_attackDraw && m_currentAttack != null && m_currentAttack.m_bowDraw;

    public float GetAttackDrawPercentage()
    {
        if (!IsDrawingBow()) return 0f;
        float duration = m_currentAttack.m_drawDurationMin;
        return duration <= 0f ? 1f : Mathf.Clamp01(m_attackDrawTime / duration);
    }

    public bool StartAttack(Character target, bool secondaryAttack)
    {
        if (InAttack() || IsDead() || IsStaggering() || IsBlocking()) return false;
        ItemDrop.ItemData weapon = GetCurrentWeapon();
        Attack template = weapon?.m_shared == null ? null : secondaryAttack ? weapon.m_shared.m_secondaryAttack : weapon.m_shared.m_attack;
        if (template == null || template.m_attackType == Attack.AttackType.None) return false;
        Attack attack = template.Clone();
        m_currentAttack = attack;
        m_currentAttackIsSecondary = secondaryAttack;
        if (!attack.Start(this, weapon))
        {
            m_currentAttack = null;
            return false;
        }
        m_attackDraw = attack.m_bowDraw;
        m_attackDrawTime = 0f;
        return true;
    }

    public bool ReleaseAttack()
    {
        if (!IsDrawingBow()) return false;
        m_currentAttack.m_drawPercent = GetAttackDrawPercentage();
        m_attackDraw = false;
        if (m_zanim) m_zanim.SetFloat("drawpercent", 0f);
        m_currentAttack.Trigger();
        return true;
    }

    public void ClearAttack()
    {
        m_previousAttack = m_currentAttack;
        m_currentAttack = null;
        m_attackDraw = false;
        m_attackDrawTime = 0f;
    }

    public override void OnAttackTrigger()
    {
        if (m_currentAttack == null) return;
        Attack attack = m_currentAttack;
        attack.OnAttackTrigger();
        if (m_currentAttack == attack) ClearAttack();
    }

    public void SetBlocking(bool blocking)
    {
        m_blocking = blocking && GetCurrentBlocker() != null;
        m_blockTimer = m_blocking ? 0f : -1f;
    }

    public override bool IsBlocking() => m_blocking && GetCurrentBlocker() != null;

    // Takes the blow on the shield (or weapon): a parry inside m_parryWindow multiplies the block power, stamina pays
    // for it, the absorbed part leaves the hit; outcome 0 failed or guard broken, 1 blocked, 2 parried.
    // One expression so that the debug build keeps its locals in declaration order and ends with a single `ldc.i4.1; ret`:
    // 0 blocker, 1 parry, 7 absorbed, 12 success.
    protected override bool BlockAttack(HitData hit, Character attacker) =>
        GetCurrentBlocker() is ItemDrop.ItemData blocker &&
        (m_blockTimer >= 0f && m_blockTimer <= m_parryWindow && blocker.m_shared.m_timedBlockBonus > 1f) is var parry &&
        (parry ? blocker.m_shared.m_timedBlockBonus : 1f) is var bonus &&
        blocker.GetBaseBlockPower() * bonus is var power &&
        hit.GetTotalBlockableDamage() is var damage &&
        (power > 0f ? Mathf.Min(damage, power) / power * m_blockStaminaDrain : 0f) is var cost &&
        HaveStamina(cost) is var rested &&
        (rested ? Mathf.Min(damage, power) : 0f) is var absorbed &&
        (rested ? hit.BlockDamage(absorbed) : damage) is var left &&
        (left > 0f) is var broken &&
        (rested && UseStamina(cost) ? cost : 0f) is var spent &&
        (m_lastBlockOutcome = !rested || broken ? 0 : parry ? 2 : 1) is var outcome &&
        (rested && absorbed > 0f) is var success &&
        success ? true : false;
}
