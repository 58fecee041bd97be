// Stand-in for the game's creature minds: who is an enemy of whom, alertness, and a plain chase-and-bite monster.
using UnityEngine;

public partial class BaseAI : MonoBehaviour
{
    public float m_viewRange = 10f;
    public float m_viewAngle = 120f;

    protected Character m_character;
    protected ZNetView m_nview;
    protected Character m_targetCreature;
    protected bool m_alerted;

    protected virtual void Awake()
    {
        m_character = GetComponent<Character>();
        m_nview = GetComponent<ZNetView>();
    }

    private void FixedUpdate()
    {
        if (!m_character || m_character.IsDead() || !m_nview || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        UpdateAI(Time.fixedDeltaTime);
    }

    protected virtual void UpdateAI(float dt) { }

    public static bool IsEnemy(Character a, Character b)
    {
        if (!a || !b || a == b) return false;
        Character.Faction fa = a.IsTamed() ? Character.Faction.Players : a.m_faction;
        Character.Faction fb = b.IsTamed() ? Character.Faction.Players : b.m_faction;
        if (fa == fb) return false;
        return fa == Character.Faction.Players || fb == Character.Faction.Players || fa == Character.Faction.Boss || fb == Character.Faction.Boss;
    }

    public bool IsAlerted() => m_nview && m_nview.IsValid() ? m_nview.GetZDO().GetBool("alert", m_alerted) : m_alerted;

    public void SetAlerted(bool alert)
    {
        m_alerted = alert;
        if (m_nview && m_nview.IsValid() && m_nview.IsOwner()) m_nview.GetZDO().Set("alert", alert);
    }

    public virtual void OnDamaged(float damage, Character attacker)
    {
        SetAlerted(true);
        if (attacker && IsEnemy(m_character, attacker)) m_targetCreature = attacker;
    }

    // A living enemy it can see: in range and in front of it, or anywhere in range once alerted.
    public bool CanSee(Character other)
    {
        if (!other || other.IsDead()) return false;
        Vector3 offset = other.transform.position - transform.position;
        // Sight here is distance and view cone only, with no line-of-sight test, so walls and
        // terrain never block it; the real class also needs a clear line to the target.
        if (offset.magnitude > m_viewRange) return false;
        Vector3 flat = new Vector3(offset.x, 0f, offset.z);
        return IsAlerted() || flat.sqrMagnitude < 0.01f || Vector3.Angle(transform.forward, flat) <= m_viewAngle * 0.5f;
    }

    public Character FindEnemy()
    {
        Character best = null;
        float bestDistance = float.MaxValue;
        foreach (Character other in Character.GetAllCharacters())
        {
            if (!other.isActiveAndEnabled || !IsEnemy(m_character, other) || !CanSee(other)) continue;
            float distance = Vector3.Distance(other.transform.position, transform.position);
            if (distance < bestDistance) { bestDistance = distance; best = other; }
        }
        return best;
    }
}

public partial class MonsterAI : BaseAI
{
    public float m_attackRange = 2f;
    public float m_attackInterval = 2f;
    public HitData.DamageTypes m_attackDamage = new HitData.DamageTypes { m_slash = 10f };

    protected float m_attackTimer;

    protected override void Awake() => base.Awake();

    protected override void UpdateAI(float dt)
    {
        if (m_attackTimer > 0f) m_attackTimer -= dt;
        if (!m_targetCreature || m_targetCreature.IsDead() || !CanSee(m_targetCreature)) m_targetCreature = FindEnemy();
        if (!m_targetCreature) return;
        if (!IsAlerted()) SetAlerted(true);
        Vector3 offset = m_targetCreature.transform.position - transform.position;
        Vector3 flat = new Vector3(offset.x, 0f, offset.z);
        if (flat.sqrMagnitude > 0.0001f) m_character.SetLookDir(flat);
        float reach = m_attackRange + m_targetCreature.m_radius;
        if (flat.magnitude > reach)
        {
            // Moves by writing the position straight toward the target, with no pathfinding,
            // collision or ground following; the real monster walks a path through the character's
            // own movement.
            transform.position += flat.normalized * Mathf.Min(flat.magnitude - reach * 0.5f, m_character.m_speed * dt);
            return;
        }
        if (m_attackTimer > 0f || m_character.IsStaggering()) return;
        m_attackTimer = m_attackInterval;
        DoAttack(m_targetCreature);
    }

    // Swings the equipped weapon if it has one; otherwise strikes with its own body.
    public void DoAttack(Character target)
    {
        if (m_character is Humanoid humanoid && humanoid.GetCurrentWeapon() != null)
        {
            humanoid.StartAttack(target, false);
            return;
        }
        HitData hit = new HitData { m_damage = m_attackDamage, m_point = target.GetCenterPoint(), m_dir = (target.transform.position - transform.position).normalized, m_hitType = HitData.HitType.EnemyHit };
        hit.SetAttacker(m_character);
        target.Damage(hit);
    }
}
