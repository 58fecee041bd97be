// Stand-in for the game's creatures: health in the ZDO, damage through the "RPC_Damage" RPC, status effects, death.
using System.Collections.Generic;
using UnityEngine;

[System.Flags]
public enum DestructibleType { None = 0, Default = 1, Tree = 2, Character = 4, Everything = Default | Tree | Character }

public partial interface IDestructible
{
    void Damage(HitData hit);
}

public partial class Character : MonoBehaviour, IDestructible
{
    public enum Faction { Players, AnimalsVeg, ForestMonsters, Undead, Demon, MountainMonsters, SeaMonsters, PlainsMonsters, Boss, MistlandsMonsters, Dverger, PlayerSpawned, TrainingDummy }

    public static readonly List<Character> s_characters = new List<Character>();

    public string m_name = "";
    public Faction m_faction = Faction.ForestMonsters;
    public bool m_flying;
    public float m_health = 100f;
    public float m_speed = 4f;
    public float m_height = 1.8f;
    public float m_radius = 0.5f;
    public HitData.DamageModifiers m_damageModifiers;
    public Collider[] m_weakSpots = new Collider[0];
    public EffectList m_hitEffects = new EffectList();
    public EffectList m_deathEffects = new EffectList();
    public bool m_swimming;

    protected ZNetView m_nview;
    protected Animator m_animator;
    protected ZSyncAnimation m_zanim;
    protected BaseAI m_baseAI;
    protected SEMan m_seman;
    protected bool m_dead;
    protected float m_staggerTimer;
    protected Vector3 m_lookDir;

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_zanim = GetComponent<ZSyncAnimation>();
        m_animator = GetComponentInChildren<Animator>();
        m_baseAI = GetComponent<BaseAI>();
        m_seman = new SEMan(this, m_nview);
        s_characters.Add(this);
        if (m_nview && m_nview.IsValid()) m_nview.Register<HitData>("RPC_Damage", RPC_Damage);
    }

    protected virtual void OnDestroy() => s_characters.Remove(this);

    private void Update() => CustomUpdate(Time.deltaTime);

    private void FixedUpdate()
    {
        if (!m_nview || !m_nview.IsValid()) return;
        CustomFixedUpdate(Time.fixedDeltaTime);
    }

    protected virtual void CustomUpdate(float dt) { }

    protected virtual void CustomFixedUpdate(float dt)
    {
        if (m_staggerTimer > 0f) m_staggerTimer -= dt;
        if (!m_nview.IsOwner()) return;
        m_seman.Update(dt);
        CheckDeath();
    }

    public static List<Character> GetAllCharacters() => s_characters;

    public ZDOID GetZDOID() => m_nview && m_nview.IsValid() ? m_nview.GetZDO().m_uid : ZDOID.None;

    public float GetHealth() => m_nview && m_nview.IsValid() ? m_nview.GetZDO().GetFloat("health", GetMaxHealth()) : m_health;

    public float GetMaxHealth() => m_nview && m_nview.IsValid() ? m_nview.GetZDO().GetFloat("max_health", m_health) : m_health;

    public void SetHealth(float health)
    {
        if (!m_nview || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        m_nview.GetZDO().Set("health", Mathf.Clamp(health, 0f, GetMaxHealth()));
    }

    public bool IsDead() => m_dead;

    public virtual bool IsPlayer() => false;

    public bool IsTamed() => m_nview && m_nview.IsValid() && m_nview.GetZDO().GetBool("tamed");

    public bool IsFlying() => m_flying;

    public virtual bool IsSwimming() => m_swimming;

    public virtual bool IsTeleporting() => false;

    public virtual bool InAttack() => false;

    public virtual bool IsBlocking() => false;

    public virtual bool HaveStamina(float amount = 0f) => true;

    public virtual bool UseStamina(float amount) => true;

    public virtual void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null) { }

    public bool IsStaggering() => m_staggerTimer > 0f;

    public void Stagger(Vector3 forceDirection)
    {
        m_staggerTimer = 1f;
        if (m_zanim) m_zanim.SetTrigger("stagger");
    }

    public BaseAI GetBaseAI() => m_baseAI;

    public ZSyncAnimation GetZAnim() => m_zanim;

    public Vector3 GetLookDir() => m_lookDir.sqrMagnitude > 0.0001f ? m_lookDir.normalized : transform.forward;

    public void SetLookDir(Vector3 dir)
    {
        m_lookDir = dir.normalized;
        Vector3 flat = new Vector3(dir.x, 0f, dir.z);
        if (flat.sqrMagnitude > 0.0001f) transform.rotation = Quaternion.LookRotation(flat.normalized, Vector3.up);
    }

    public Vector3 GetCenterPoint() => transform.position + Vector3.up * (m_height * 0.5f);

    public short FindWeakSpotIndex(Collider c)
    {
        for (short i = 0; i < m_weakSpots.Length; i++) if (c && m_weakSpots[i] == c) return i;
        return -1;
    }

    public void Damage(HitData hit)
    {
        if (!m_nview || !m_nview.IsValid() || hit == null) return;
        m_nview.InvokeRPC("RPC_Damage", hit);
    }

    protected virtual bool BlockAttack(HitData hit, Character attacker) => false;

    protected void RPC_Damage(long sender, HitData hit)
    {
        if (!m_nview.IsOwner() || IsDead() || GetHealth() <= 0f) return;
        Character attacker = hit.GetAttacker();
        if (m_baseAI) m_baseAI.OnDamaged(hit.GetTotalDamage(), attacker);
        if (hit.m_blockable && IsBlocking() && BlockAttack(hit, attacker) && hit.GetTotalBlockableDamage() <= 0f) return;
        hit.ApplyResistance(m_damageModifiers);
        if (hit.m_weakSpot >= 0) hit.ApplyModifier(1.5f);
        hit.m_damage.m_chop = hit.m_damage.m_pickaxe = 0f;
        float fire = hit.m_damage.m_fire, spirit = hit.m_damage.m_spirit, poison = hit.m_damage.m_poison;
        hit.m_damage.m_fire = hit.m_damage.m_spirit = hit.m_damage.m_poison = 0f;
        if (fire > 0f || spirit > 0f)
        {
            var burning = (SE_Burning)m_seman.AddStatusEffect(SE_Burning.Name);
            if (fire > 0f) burning.AddFireDamage(fire);
            if (spirit > 0f) burning.AddSpiritDamage(spirit);
        }
        if (poison > 0f) ((SE_Poison)m_seman.AddStatusEffect(SE_Poison.Name)).AddDamage(poison);
        if (hit.GetTotalDamage() > 0f)
        {
            ApplyDamage(hit, true, true);
            if (hit.m_pushForce * hit.m_staggerMultiplier >= m_health * 0.5f) Stagger(hit.m_dir);
        }
        CheckDeath();
    }

    /// <summary>
    /// showDamageText is ignored in this stub, so no damage numbers appear; the real class shows
    /// floating damage text when it is set.
    /// </summary>
    protected virtual void ApplyDamage(HitData hit, bool showDamageText, bool triggerEffects)
    {
        if (IsDead() || !m_nview.IsValid()) return;
        float damage = hit.GetTotalDamage() - hit.m_damage.m_chop - hit.m_damage.m_pickaxe;
        if (damage <= 0f) return;
        SetHealth(GetHealth() - damage);
        if (triggerEffects) m_hitEffects.Create(hit.m_point, Quaternion.identity, transform);
    }

    public void ApplyTickDamage(HitData hit)
    {
        if (!m_nview || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        ApplyDamage(hit, true, false);
        CheckDeath();
    }

    public void CheckDeath()
    {
        if (!m_dead && m_nview && m_nview.IsValid() && m_nview.IsOwner() && GetHealth() <= 0f) OnDeath();
    }

    protected virtual void OnDeath()
    {
        m_dead = true;
        m_deathEffects.Create(transform.position, transform.rotation);
        if (!IsPlayer()) m_nview.Destroy();
    }

    public virtual void OnAttackTrigger() { }
}
