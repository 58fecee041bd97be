// Stand-in for the game's hit description: damage types, resistances, attacker, and its network form.
using System;
using UnityEngine;

public partial class HitData
{
    public enum DamageModifier { Normal, Resistant, Weak, Immune, Ignore, VeryResistant, VeryWeak }

    public enum HitType { Undefined, EnemyHit, PlayerHit, Fall, Drowning, Burning, Freezing, Poisoned, Water, Smoke, EdgeOfWorld, Impact, Cart, Tree, Self, Structural, Turret, Boat, Stalagtite, Catapult, CinderFire, AshlandsOcean }

    [Serializable]
    public partial struct DamageTypes
    {
        public float m_damage, m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit;

        public DamageTypes Clone() => this;

        public float GetTotalBlockableDamage() => m_blunt + m_slash + m_pierce + m_fire + m_frost + m_lightning + m_poison + m_spirit;

        public float GetTotalDamage() => m_damage + m_blunt + m_slash + m_pierce + m_chop + m_pickaxe + m_fire + m_frost + m_lightning + m_poison + m_spirit;

        public void Modify(float multiplier)
        {
            m_damage *= multiplier; m_blunt *= multiplier; m_slash *= multiplier; m_pierce *= multiplier;
            m_chop *= multiplier; m_pickaxe *= multiplier; m_fire *= multiplier; m_frost *= multiplier;
            m_lightning *= multiplier; m_poison *= multiplier; m_spirit *= multiplier;
        }

        public void Add(DamageTypes other, int multiplier = 1)
        {
            m_damage += other.m_damage * multiplier; m_blunt += other.m_blunt * multiplier; m_slash += other.m_slash * multiplier;
            m_pierce += other.m_pierce * multiplier; m_chop += other.m_chop * multiplier; m_pickaxe += other.m_pickaxe * multiplier;
            m_fire += other.m_fire * multiplier; m_frost += other.m_frost * multiplier; m_lightning += other.m_lightning * multiplier;
            m_poison += other.m_poison * multiplier; m_spirit += other.m_spirit * multiplier;
        }

        public void ApplyResistance(DamageModifiers modifiers)
        {
            m_blunt *= Factor(modifiers.m_blunt); m_slash *= Factor(modifiers.m_slash); m_pierce *= Factor(modifiers.m_pierce);
            m_chop *= Factor(modifiers.m_chop); m_pickaxe *= Factor(modifiers.m_pickaxe); m_fire *= Factor(modifiers.m_fire);
            m_frost *= Factor(modifiers.m_frost); m_lightning *= Factor(modifiers.m_lightning); m_poison *= Factor(modifiers.m_poison);
            m_spirit *= Factor(modifiers.m_spirit);
        }

        public static float Factor(DamageModifier modifier) => modifier switch
        {
            DamageModifier.Resistant => 0.5f,
            DamageModifier.VeryResistant => 0.25f,
            DamageModifier.Weak => 1.5f,
            DamageModifier.VeryWeak => 2f,
            DamageModifier.Immune or DamageModifier.Ignore => 0f,
            _ => 1f
        };

        public override string ToString() =>
            $"blunt {m_blunt} slash {m_slash} pierce {m_pierce} chop {m_chop} pickaxe {m_pickaxe} fire {m_fire} frost {m_frost} lightning {m_lightning} poison {m_poison} spirit {m_spirit}";
    }

    [Serializable]
    public partial struct DamageModifiers
    {
        public DamageModifier m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit;

        public DamageModifiers Clone() => this;
    }

    public DamageTypes m_damage;
    public bool m_dodgeable = true;
    public bool m_blockable = true;
    public bool m_ranged;
    public bool m_ignorePVP;
    public short m_toolTier;
    public short m_itemLevel;
    public short m_weakSpot = -1;
    public float m_pushForce;
    public float m_backstabBonus = 1f;
    public float m_staggerMultiplier = 1f;
    public float m_skillLevel;
    public Vector3 m_point = Vector3.zero;
    public Vector3 m_dir = Vector3.zero;
    public int m_statusEffectHash;
    public ZDOID m_attacker = ZDOID.None;
    public Skills.SkillType m_skill;
    public HitType m_hitType;
    public Collider m_hitCollider;

    public HitData() { }

    public HitData Clone()
    {
        HitData copy = (HitData)MemberwiseClone();
        return copy;
    }

    public float GetTotalDamage() => m_damage.GetTotalDamage();

    public float GetTotalBlockableDamage() => m_damage.GetTotalBlockableDamage();

    public void ApplyModifier(float multiplier) => m_damage.Modify(multiplier);

    public void ApplyResistance(DamageModifiers modifiers) => m_damage.ApplyResistance(modifiers);

    // Takes the blocked amount off the blockable damage types in proportion and returns what still gets through.
    public float BlockDamage(float damage)
    {
        float total = GetTotalBlockableDamage();
        if (total <= 0f || damage <= 0f) return total;
        float factor = Mathf.Max(0f, total - damage) / total;
        m_damage.m_blunt *= factor; m_damage.m_slash *= factor; m_damage.m_pierce *= factor;
        m_damage.m_fire *= factor; m_damage.m_frost *= factor; m_damage.m_lightning *= factor;
        m_damage.m_poison *= factor; m_damage.m_spirit *= factor;
        return GetTotalBlockableDamage();
    }

    public void SetAttacker(Character attacker) => m_attacker = attacker ? attacker.GetZDOID() : ZDOID.None;

    public Character GetAttacker()
    {
        if (m_attacker.IsNone() || !ZNetScene.instance) return null;
        GameObject found = ZNetScene.instance.FindInstance(m_attacker);
        return found ? found.GetComponent<Character>() : null;
    }

    /// <summary>
    /// This stub writes every field in one fixed order, and only Deserialize below reads it back.
    /// The game's HitData instead writes a set of flags and then only the fields that are nonzero
    /// or differ from their defaults.
    /// </summary>
    public void Serialize(ref ZPackage pkg)
    {
        DamageTypes d = m_damage;
        foreach (float value in new[] { d.m_damage, d.m_blunt, d.m_slash, d.m_pierce, d.m_chop, d.m_pickaxe, d.m_fire, d.m_frost, d.m_lightning, d.m_poison, d.m_spirit })
            pkg.Write(value);
        pkg.Write((int)m_toolTier); pkg.Write((int)m_itemLevel); pkg.Write((int)m_weakSpot);
        pkg.Write(m_pushForce); pkg.Write(m_backstabBonus); pkg.Write(m_staggerMultiplier); pkg.Write(m_skillLevel);
        pkg.Write(m_dodgeable); pkg.Write(m_blockable); pkg.Write(m_ranged); pkg.Write(m_ignorePVP);
        foreach (float value in new[] { m_point.x, m_point.y, m_point.z, m_dir.x, m_dir.y, m_dir.z }) pkg.Write(value);
        pkg.Write(m_statusEffectHash); pkg.Write(m_attacker);
        pkg.Write((int)m_skill); pkg.Write((int)m_hitType);
    }

    public void Deserialize(ref ZPackage pkg)
    {
        m_damage.m_damage = pkg.ReadSingle(); m_damage.m_blunt = pkg.ReadSingle(); m_damage.m_slash = pkg.ReadSingle();
        m_damage.m_pierce = pkg.ReadSingle(); m_damage.m_chop = pkg.ReadSingle(); m_damage.m_pickaxe = pkg.ReadSingle();
        m_damage.m_fire = pkg.ReadSingle(); m_damage.m_frost = pkg.ReadSingle(); m_damage.m_lightning = pkg.ReadSingle();
        m_damage.m_poison = pkg.ReadSingle(); m_damage.m_spirit = pkg.ReadSingle();
        m_toolTier = (short)pkg.ReadInt(); m_itemLevel = (short)pkg.ReadInt(); m_weakSpot = (short)pkg.ReadInt();
        m_pushForce = pkg.ReadSingle(); m_backstabBonus = pkg.ReadSingle(); m_staggerMultiplier = pkg.ReadSingle(); m_skillLevel = pkg.ReadSingle();
        m_dodgeable = pkg.ReadBool(); m_blockable = pkg.ReadBool(); m_ranged = pkg.ReadBool(); m_ignorePVP = pkg.ReadBool();
        m_point = new Vector3(pkg.ReadSingle(), pkg.ReadSingle(), pkg.ReadSingle());
        m_dir = new Vector3(pkg.ReadSingle(), pkg.ReadSingle(), pkg.ReadSingle());
        m_statusEffectHash = pkg.ReadInt(); m_attacker = pkg.ReadZDOID();
        m_skill = (Skills.SkillType)pkg.ReadInt(); m_hitType = (HitType)pkg.ReadInt();
    }

    public override string ToString() => $"HitData({m_damage}, tier {m_toolTier}, attacker {m_attacker})";
}
