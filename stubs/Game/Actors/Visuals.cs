// Stand-in for the game's character visuals: equipped item models on hand and back joints synced through the ZDO,
// the animation sync and the animation attack event.
using System.Collections.Generic;
using UnityEngine;

public partial class VisEquipment : MonoBehaviour
{
    public Transform m_leftHand;
    public Transform m_rightHand;
    public Transform m_backShield;
    public Transform m_backMelee;
    public Transform m_backTwohandedMelee;
    public Transform m_backBow;
    public Transform m_backTool;
    public Transform m_backAtgeir;
    public bool m_isPlayer;

    protected ZNetView m_nview;
    protected int m_rightItem, m_leftItem, m_rightBackItem, m_leftBackItem, m_ammoItem;
    protected int m_rightItemQuality, m_leftItemQuality, m_rightBackItemQuality, m_leftBackItemQuality;
    protected int m_leftItemVariant, m_leftBackItemVariant;
    protected int m_currentRightItemQuality, m_currentLeftItemQuality, m_currentRightBackItemQuality, m_currentLeftBackItemQuality;
    protected int m_currentLeftItemVariant, m_currentLeftBackItemVariant;
    protected GameObject m_rightItemInstance, m_leftItemInstance, m_rightBackItemInstance, m_leftBackItemInstance;

    private void Awake() => m_nview = GetComponent<ZNetView>() ?? GetComponentInParent<ZNetView>();

    // Others' avatars follow what the owner published in the ZDO.
    private void LateUpdate()
    {
        if (!m_nview || !m_nview.IsValid() || m_nview.IsOwner()) return;
        ZDO zdo = m_nview.GetZDO();
        SetRightItem(zdo.GetInt("RightItem"), zdo.GetInt("RightItemQuality", 1));
        SetLeftItem(zdo.GetInt("LeftItem"), zdo.GetInt("LeftItemVariant"), zdo.GetInt("LeftItemQuality", 1));
        SetRightBackItem(zdo.GetInt("RightBackItem"), zdo.GetInt("RightBackItemQuality", 1));
        SetLeftBackItem(zdo.GetInt("LeftBackItem"), zdo.GetInt("LeftBackItemVariant"), zdo.GetInt("LeftBackItemQuality", 1));
        SetAmmoItem(zdo.GetInt("AmmoItem"));
    }

    public static int ItemHash(ItemDrop.ItemData item) => item != null && item.m_dropPrefab ? item.m_dropPrefab.name.GetStableHashCode() : 0;

    public GameObject GetRightItemInstance() => m_rightItemInstance;

    public GameObject GetLeftItemInstance() => m_leftItemInstance;

    public GameObject GetRightBackItemInstance() => m_rightBackItemInstance;

    public GameObject GetLeftBackItemInstance() => m_leftBackItemInstance;

    private void Publish(string slot, int hash, int variant, int quality)
    {
        if (!m_nview || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        ZDO zdo = m_nview.GetZDO();
        zdo.Set(slot, hash);
        zdo.Set(slot + "Variant", variant);
        zdo.Set(slot + "Quality", quality);
    }

    public void SetRightItem(int hash, int quality)
    {
        if (m_rightItem == hash) return;
        m_rightItem = hash;
        m_rightItemQuality = quality;
        Publish("RightItem", hash, 0, quality);
        Replace(ref m_rightItemInstance, hash, 0, quality, m_rightHand, false);
        m_currentRightItemQuality = quality;
    }

    public void SetLeftItem(int hash, int variant, int quality)
    {
        if (m_leftItem == hash) return;
        m_leftItem = hash;
        m_leftItemVariant = variant;
        m_leftItemQuality = quality;
        Publish("LeftItem", hash, variant, quality);
        Replace(ref m_leftItemInstance, hash, variant, quality, m_leftHand, false);
        m_currentLeftItemQuality = quality;
        m_currentLeftItemVariant = variant;
    }

    public void SetRightBackItem(int hash, int quality)
    {
        if (m_rightBackItem == hash) return;
        m_rightBackItem = hash;
        m_rightBackItemQuality = quality;
        Publish("RightBackItem", hash, 0, quality);
        Replace(ref m_rightBackItemInstance, hash, 0, quality, BackJoint(hash), true);
        m_currentRightBackItemQuality = quality;
    }

    public void SetLeftBackItem(int hash, int variant, int quality)
    {
        if (m_leftBackItem == hash) return;
        m_leftBackItem = hash;
        m_leftBackItemVariant = variant;
        m_leftBackItemQuality = quality;
        Publish("LeftBackItem", hash, variant, quality);
        Replace(ref m_leftBackItemInstance, hash, variant, quality, BackJoint(hash), true);
        m_currentLeftBackItemQuality = quality;
        m_currentLeftBackItemVariant = variant;
    }

    public void SetAmmoItem(int hash)
    {
        if (m_ammoItem == hash) return;
        m_ammoItem = hash;
        Publish("AmmoItem", hash, 0, 0);
    }

    private void Replace(ref GameObject instance, int hash, int variant, int quality, Transform joint, bool backAttach)
    {
        if (instance) Destroy(instance);
        instance = hash == 0 ? null : AttachItem(hash, variant, quality, joint, true, backAttach);
    }

    private Transform BackJoint(int hash)
    {
        GameObject prefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(hash) : null;
        ItemDrop.ItemData.SharedData shared = prefab && prefab.GetComponent<ItemDrop>() is ItemDrop drop ? drop.m_itemData.m_shared : null;
        Transform joint = shared?.m_itemType switch
        {
            ItemDrop.ItemData.ItemType.Shield => m_backShield,
            ItemDrop.ItemData.ItemType.Bow => m_backBow,
            ItemDrop.ItemData.ItemType.TwoHandedWeapon or ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft =>
                shared.m_skillType == Skills.SkillType.Polearms ? m_backAtgeir : m_backTwohandedMelee,
            ItemDrop.ItemData.ItemType.Tool => m_backTool,
            _ => m_backMelee
        };
        return joint ? joint : m_backMelee;
    }

    // Puts a copy of the item prefab's "attach" model (for the back "attach_back" when it has one) on the joint.
    protected GameObject AttachItem(int itemHash, int variant, int quality, Transform joint, bool enableEquipEffects = true, bool backAttach = false)
    {
        GameObject prefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(itemHash) : null;
        if (!prefab || !joint) return null;
        Transform attach = (backAttach ? prefab.transform.Find("attach_back") : null) ?? prefab.transform.Find("attach") ?? prefab.transform.Find("attach_skin");
        if (!attach) return null;
        GameObject instance = Instantiate(attach.gameObject, joint, false);
        instance.transform.localPosition = attach.localPosition;
        instance.transform.localRotation = attach.localRotation;
        instance.SetActive(true);
        return instance;
    }
}

public partial class ZSyncAnimation : MonoBehaviour
{
    protected Animator m_animator;
    protected ZNetView m_nview;
    protected readonly Dictionary<string, bool> m_bools = new Dictionary<string, bool>();
    private static readonly HashSet<string> s_boolNames = new HashSet<string>(), s_floatNames = new HashSet<string>();

    private void Awake()
    {
        m_animator = GetComponentInChildren<Animator>();
        m_nview = GetComponent<ZNetView>();
    }

    // Others' avatars take the bools and floats their owner published.
    private void Update()
    {
        if (!m_nview || !m_nview.IsValid() || m_nview.IsOwner()) return;
        ZDO zdo = m_nview.GetZDO();
        foreach (string name in s_boolNames) SetLocal(name, zdo.GetBool("anim_" + name));
        foreach (string name in s_floatNames) SetLocal(name, zdo.GetFloat("anim_" + name));
    }

    private void SetLocal(string name, bool value)
    {
        m_bools[name] = value;
        if (m_animator) m_animator.SetBool(name, value);
    }

    private void SetLocal(string name, float value)
    {
        if (m_animator) m_animator.SetFloat(name, value);
    }

    /// <summary>
    /// In this stub the trigger fires only on this client, with no network send, unlike the game's
    /// ZSyncAnimation, which passes triggers to other clients by RPC; so others' avatars never play
    /// it.
    /// </summary>
    public void SetTrigger(string name)
    {
        if (m_animator) m_animator.SetTrigger(name);
        if (GetComponentInChildren<CharacterAnimEvent>() is CharacterAnimEvent animEvent && animEvent) animEvent.Play(name);
    }

    public void SetBool(string name, bool value)
    {
        SetLocal(name, value);
        s_boolNames.Add(name);
        if (m_nview && m_nview.IsValid() && m_nview.IsOwner()) m_nview.GetZDO().Set("anim_" + name, value);
    }

    public void SetFloat(string name, float value)
    {
        SetLocal(name, value);
        s_floatNames.Add(name);
        if (m_nview && m_nview.IsValid() && m_nview.IsOwner()) m_nview.GetZDO().Set("anim_" + name, value);
    }

    public bool GetBool(string name) => m_bools.TryGetValue(name, out bool value) && value;
}

// Sits beside the character's Animator: the attack clip's event lands the blow. Without clips, a played attack
// animation sends the event on the next frame.
public partial class CharacterAnimEvent : MonoBehaviour
{
    protected Character m_character;
    protected Animator m_animator;
    protected bool m_pendingAttack;

    private void Awake()
    {
        m_character = GetComponentInParent<Character>();
        m_animator = GetComponent<Animator>();
    }

    public void Play(string trigger)
    {
        if (m_character is Humanoid humanoid && humanoid.GetCurrentAttack() is Attack attack && attack.m_attackAnimation == trigger) m_pendingAttack = true;
    }

    private void Update()
    {
        if (!m_pendingAttack) return;
        m_pendingAttack = false;
        OnAttackTrigger();
    }

    public void OnAttackTrigger()
    {
        if (m_character) m_character.OnAttackTrigger();
    }
}
