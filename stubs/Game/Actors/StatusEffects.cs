// Stand-in for the game's status effects: a per-character manager and the burning and poison damage-over-time effects.
using System.Collections.Generic;
using UnityEngine;

public partial class StatusEffect : ScriptableObject
{
    public string m_name = "";
    public float m_ttl;

    protected Character m_character;
    protected float m_time;

    public virtual void Setup(Character character) => m_character = character;

    public virtual void UpdateStatusEffect(float dt) => m_time += dt;

    public virtual bool IsDone() => m_ttl > 0f && m_time > m_ttl;

    public void ResetTime() => m_time = 0f;

    public virtual void Stop() { }

    // Applies one tick of damage-over-time to the owner of the effect.
    protected void Tick(HitData.DamageTypes damage, HitData.HitType type)
    {
        if (!m_character || m_character.IsDead()) return;
        HitData hit = new HitData { m_damage = damage, m_hitType = type, m_point = m_character.GetCenterPoint(), m_blockable = false, m_dodgeable = false };
        m_character.ApplyTickDamage(hit);
    }
}

public partial class SE_Burning : StatusEffect
{
    public const string Name = "Burning";
    public float m_damageInterval = 1f;

    protected float m_fireDamageLeft;
    protected float m_spiritDamageLeft;
    protected float m_timer;

    public SE_Burning() { m_name = Name; m_ttl = 5f; }

    public bool AddFireDamage(float damage)
    {
        if (damage <= 0f) return false;
        m_fireDamageLeft += damage;
        ResetTime();
        return true;
    }

    public bool AddSpiritDamage(float damage)
    {
        if (damage <= 0f) return false;
        m_spiritDamageLeft += damage;
        ResetTime();
        return true;
    }

    public override void UpdateStatusEffect(float dt)
    {
        base.UpdateStatusEffect(dt);
        m_timer += dt;
        if (m_timer < m_damageInterval) return;
        m_timer -= m_damageInterval;
        int ticksLeft = Mathf.Max(1, Mathf.CeilToInt((m_ttl - m_time) / m_damageInterval) + 1);
        HitData.DamageTypes damage = default;
        damage.m_fire = m_fireDamageLeft / ticksLeft;
        damage.m_spirit = m_spiritDamageLeft / ticksLeft;
        m_fireDamageLeft -= damage.m_fire;
        m_spiritDamageLeft -= damage.m_spirit;
        if (damage.m_fire + damage.m_spirit > 0f) Tick(damage, HitData.HitType.Burning);
    }

    public override bool IsDone() => m_fireDamageLeft + m_spiritDamageLeft <= 0.001f || m_time > m_ttl + m_damageInterval;
}

public partial class SE_Poison : StatusEffect
{
    public const string Name = "Poison";
    public float m_damageInterval = 1f;
    public float m_ticks = 5f;

    protected float m_damageLeft;
    protected float m_damagePerHit;
    protected float m_timer;

    public SE_Poison() { m_name = Name; }

    public void AddDamage(float damage)
    {
        if (damage < m_damageLeft) return;
        m_damageLeft = damage;
        m_damagePerHit = damage / Mathf.Max(1f, m_ticks);
        m_ttl = m_ticks * m_damageInterval + 0.1f;
        ResetTime();
    }

    public override void UpdateStatusEffect(float dt)
    {
        base.UpdateStatusEffect(dt);
        m_timer += dt;
        if (m_timer < m_damageInterval || m_damageLeft <= 0f) return;
        m_timer -= m_damageInterval;
        HitData.DamageTypes damage = default;
        damage.m_poison = Mathf.Min(m_damagePerHit, m_damageLeft);
        m_damageLeft -= damage.m_poison;
        Tick(damage, HitData.HitType.Poisoned);
    }

    public override bool IsDone() => m_damageLeft <= 0f;
}

public partial class SEMan
{
    protected readonly Character m_character;
    protected readonly ZNetView m_nview;
    protected readonly List<StatusEffect> m_statusEffects = new List<StatusEffect>();

    public SEMan(Character character, ZNetView nview)
    {
        m_character = character;
        m_nview = nview;
    }

    public StatusEffect GetStatusEffect(string name) => m_statusEffects.Find(e => e && e.m_name == name);

    public StatusEffect AddStatusEffect(string name, bool resetTime = false)
    {
        StatusEffect existing = GetStatusEffect(name);
        if (existing)
        {
            if (resetTime) existing.ResetTime();
            return existing;
        }
        StatusEffect effect = name switch
        {
            SE_Burning.Name => ScriptableObject.CreateInstance<SE_Burning>(),
            SE_Poison.Name => ScriptableObject.CreateInstance<SE_Poison>(),
            _ => ScriptableObject.CreateInstance<StatusEffect>()
        };
        effect.m_name = name;
        return AddStatusEffect(effect);
    }

    public StatusEffect AddStatusEffect(StatusEffect effect)
    {
        effect.Setup(m_character);
        m_statusEffects.Add(effect);
        return effect;
    }

    public void RemoveStatusEffect(StatusEffect effect)
    {
        if (!m_statusEffects.Remove(effect)) return;
        effect.Stop();
        Object.Destroy(effect);
    }

    public void Update(float dt)
    {
        foreach (StatusEffect effect in m_statusEffects.ToArray())
        {
            effect.UpdateStatusEffect(dt);
            if (effect.IsDone()) RemoveStatusEffect(effect);
        }
    }
}
