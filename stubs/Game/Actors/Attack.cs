// Stand-in for the game's weapon attacks (melee arc, area, bow and thrown projectiles, ammo) and the projectiles they fire.
using System;
using System.Collections.Generic;
using UnityEngine;
using Object = UnityEngine.Object;

[Serializable]
public partial class Attack
{
    public enum AttackType { Horizontal, Vertical, Projectile, None, Area, TriggerProjectile }

    public AttackType m_attackType = AttackType.Horizontal;
    public string m_attackAnimation = "swing";
    public float m_attackStamina = 10f;
    public float m_attackRange = 2f;
    public float m_attackAngle = 90f;
    public float m_attackHeight = 1f;
    public float m_attackOffset = 1f;
    public float m_attackRayWidth = 1.5f;
    public float m_damageMultiplier = 1f;
    public float m_forceMultiplier = 1f;
    public bool m_bowDraw;
    public float m_drawDurationMin;
    public float m_drawStaminaDrain;
    public GameObject m_attackProjectile;
    public float m_projectileVel = 10f;
    public float m_projectileVelMin = 2f;
    public int m_projectiles = 1;
    public float m_attackHitNoise = 30f;
    public bool m_consumeItem;

    [NonSerialized] public float m_drawPercent = 1f;
    protected Humanoid m_character;
    protected ItemDrop.ItemData m_weapon;
    protected ItemDrop.ItemData m_ammoItem;
    protected ZSyncAnimation m_zanim;

    public Attack Clone() => (Attack)MemberwiseClone();

    public ItemDrop.ItemData GetWeapon() => m_weapon;

    public bool Start(Humanoid character, ItemDrop.ItemData weapon)
    {
        m_character = character;
        m_weapon = weapon;
        m_zanim = character.GetZAnim();
        if (m_attackType == AttackType.Projectile && !string.IsNullOrEmpty(weapon.m_shared.m_ammoType))
        {
            if (!HaveAmmo(character, weapon)) return false;
            EquipAmmoItem(character, weapon);
        }
        if (m_attackStamina > 0f && !character.HaveStamina(m_attackStamina)) return false;
        character.UseStamina(m_attackStamina);
        if (!m_bowDraw) Trigger();
        return true;
    }

    // Plays the attack animation; its attack event (CharacterAnimEvent.OnAttackTrigger) lands the blow.
    public void Trigger()
    {
        if (m_zanim && m_character.GetComponentInChildren<CharacterAnimEvent>()) m_zanim.SetTrigger(m_attackAnimation);
        else m_character.OnAttackTrigger();
    }

    public void OnAttackTrigger()
    {
        switch (m_attackType)
        {
            case AttackType.Horizontal:
            case AttackType.Vertical:
                DoMeleeAttack();
                break;
            case AttackType.Area:
                DoAreaAttack();
                break;
            case AttackType.Projectile:
            case AttackType.TriggerProjectile:
                ProjectileAttackTriggered();
                break;
        }
    }

    protected HitData CreateHit(Vector3 point, Vector3 dir)
    {
        HitData hit = new HitData();
        hit.m_damage = m_weapon.GetDamage();
        hit.m_damage.Modify(m_damageMultiplier);
        hit.m_toolTier = (short)m_weapon.m_shared.m_toolTier;
        hit.m_itemLevel = (short)m_weapon.m_quality;
        hit.m_pushForce = m_weapon.m_shared.m_attackForce * m_forceMultiplier;
        hit.m_skill = m_weapon.m_shared.m_skillType;
        hit.m_hitType = m_character.IsPlayer() ? HitData.HitType.PlayerHit : HitData.HitType.EnemyHit;
        hit.m_point = point;
        hit.m_dir = dir;
        hit.SetAttacker(m_character);
        return hit;
    }

    // Hittable objects whose hit sphere reaches into the given radius around center, within angle degrees of forward
    // (angle >= 360 means all around), nearest first; the attacker and characters it is not hostile to are skipped.
    public static List<IDestructible> FindTargets(Character attacker, Vector3 center, Vector3 forward, float radius, float angle)
    {
        var found = new List<KeyValuePair<float, IDestructible>>();
        // Targets come from scanning every active MonoBehaviour and testing hit spheres by
        // distance and angle, so nothing between attacker and target can block a hit; the real
        // class finds melee targets with physics casts against colliders.
        foreach (MonoBehaviour behaviour in Object.FindObjectsOfType<MonoBehaviour>())
        {
            if (!IsHittable(behaviour) || behaviour is Character character && (character == attacker || !BaseAI.IsEnemy(attacker, character))) continue;
            Vector3 offset = HitCenter(behaviour) - center;
            float distance = offset.magnitude - HitRadius(behaviour);
            if (distance > radius) continue;
            Vector3 flat = new Vector3(offset.x, 0f, offset.z);
            if (angle < 360f && flat.sqrMagnitude > 0.01f && Vector3.Angle(forward, flat) > angle * 0.5f) continue;
            found.Add(new KeyValuePair<float, IDestructible>(distance, (IDestructible)behaviour));
        }
        found.Sort((a, b) => a.Key.CompareTo(b.Key));
        return found.ConvertAll(pair => pair.Value);
    }

    // A live networked object that takes damage.
    public static bool IsHittable(MonoBehaviour behaviour) =>
        behaviour is IDestructible && behaviour.isActiveAndEnabled && !(behaviour is Character { } c && c.IsDead()) &&
        behaviour.GetComponent<ZNetView>() is ZNetView view && view && view.IsValid();

    public static Vector3 HitCenter(Component target) =>
        target is Character character ? character.GetCenterPoint() : target.transform.position + Vector3.up * 0.5f;

    public static float HitRadius(Component target) =>
        target is Character character ? character.m_radius : target is MineRock or MineRock5 ? 1.5f : 0.5f;

    protected void DoMeleeAttack()
    {
        Transform origin = m_character.transform;
        Vector3 forward = m_character.GetLookDir();
        forward = new Vector3(forward.x, 0f, forward.z).normalized;
        Vector3 center = origin.position + Vector3.up * m_attackHeight;
        foreach (IDestructible target in FindTargets(m_character, center, forward, m_attackRange, m_attackAngle))
        {
            Component component = (Component)target;
            HitData hit = CreateHit(HitCenter(component), forward);
            target.Damage(hit);
        }
    }

    protected void DoAreaAttack()
    {
        Transform origin = m_character.transform;
        Vector3 center = origin.position + origin.forward * m_attackOffset + Vector3.up * m_attackHeight;
        foreach (IDestructible target in FindTargets(m_character, center, origin.forward, m_attackRayWidth, 360f))
            checkHits(target, center);

        void checkHits(IDestructible target, Vector3 from)
        {
            Component component = (Component)target;
            Vector3 point = HitCenter(component);
            HitData hit = CreateHit(point, (point - from).normalized);
            target.Damage(hit);
        }
    }

    protected void ProjectileAttackTriggered()
    {
        ItemDrop.ItemData ammo = null;
        if (!string.IsNullOrEmpty(m_weapon.m_shared.m_ammoType) && !UseAmmo(out ammo)) return;
        m_ammoItem = ammo;
        GameObject prefab = ammo?.m_shared.m_attack?.m_attackProjectile ? ammo.m_shared.m_attack.m_attackProjectile : m_attackProjectile;
        if (!prefab) return;
        if (m_consumeItem)
        {
            m_character.UnequipItem(m_weapon, false);
            m_character.GetInventory().RemoveItem(m_weapon);
        }
        Vector3 dir = m_character.GetLookDir();
        Vector3 start = m_character.transform.position + Vector3.up * m_attackHeight + dir * 0.5f;
        float speed = m_bowDraw ? Mathf.Lerp(m_projectileVelMin, m_projectileVel, m_drawPercent) : m_projectileVel;
        for (int i = 0; i < Math.Max(1, m_projectiles); i++)
        {
            GameObject go = Object.Instantiate(prefab, start, Quaternion.LookRotation(dir));
            go.SetActive(true);
            HitData hit = CreateHit(start, dir);
            if (ammo != null) hit.m_damage.Add(ammo.GetDamage());
            hit.m_ranged = true;
            go.GetComponent<Projectile>().Setup(m_character, dir * speed, m_attackHitNoise, hit, m_weapon, ammo);
        }
    }

    public static ItemDrop.ItemData FindAmmo(Humanoid character, ItemDrop.ItemData weapon)
    {
        if (string.IsNullOrEmpty(weapon?.m_shared?.m_ammoType)) return null;
        ItemDrop.ItemData ammo = character.GetAmmoItem();
        if (ammo != null && character.GetInventory().ContainsItem(ammo) && ammo.m_shared.m_ammoType == weapon.m_shared.m_ammoType) return ammo;
        foreach (ItemDrop.ItemData item in character.GetInventory().GetAllItems())
            if ((item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Ammo || item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable) &&
                item.m_shared.m_ammoType == weapon.m_shared.m_ammoType)
                return item;
        return null;
    }

    public static bool HaveAmmo(Humanoid character, ItemDrop.ItemData weapon)
    {
        if (string.IsNullOrEmpty(weapon.m_shared.m_ammoType)) return true;
        ItemDrop.ItemData ammo = character.GetAmmoItem();
        if (ammo != null && (!character.GetInventory().ContainsItem(ammo) || ammo.m_shared.m_ammoType != weapon.m_shared.m_ammoType)) ammo = null;
        if (ammo == null) ammo = FindAmmo(character, weapon);
        if (ammo != null) return true;
        character.Message(MessageHud.MessageType.Center, "$msg_outof " + weapon.m_shared.m_ammoType);
        return false;
    }

    public static bool EquipAmmoItem(Humanoid character, ItemDrop.ItemData weapon)
    {
        if (string.IsNullOrEmpty(weapon.m_shared.m_ammoType)) return true;
        ItemDrop.ItemData ammo = character.GetAmmoItem();
        if (ammo != null && character.GetInventory().ContainsItem(ammo) && ammo.m_shared.m_ammoType == weapon.m_shared.m_ammoType) return true;
        ammo = FindAmmo(character, weapon);
        if (ammo == null) return false;
        return ammo.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Ammo || character.EquipItem(ammo);
    }

    protected bool UseAmmo(out ItemDrop.ItemData ammoItem)
    {
        ammoItem = null;
        ItemDrop.ItemData ammo = m_character.GetAmmoItem();
        if (ammo == null || !m_character.GetInventory().ContainsItem(ammo) || ammo.m_shared.m_ammoType != m_weapon.m_shared.m_ammoType)
            ammo = FindAmmo(m_character, m_weapon);
        if (ammo == null) return false;
        ammoItem = ammo;
        m_character.GetInventory().RemoveItem(ammo, 1);
        return true;
    }
}

public partial class Projectile : MonoBehaviour
{
    public float m_gravity = 5f;
    public float m_ttl = 5f;
    public float m_aoe;
    public bool m_respawnItemOnHit;
    public GameObject m_spawnOnHit;

    protected Character m_owner;
    protected Vector3 m_vel;
    protected float m_hitNoise;
    protected HitData m_originalHitData;
    protected ItemDrop.ItemData m_weapon;
    protected ItemDrop.ItemData m_ammo;
    protected ItemDrop.ItemData m_spawnItem;
    protected bool m_didHit;
    protected float m_time;

    public void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo)
    {
        m_owner = owner;
        m_vel = velocity;
        m_hitNoise = hitNoise;
        m_originalHitData = hitData;
        m_weapon = item;
        m_ammo = ammo;
        if (m_respawnItemOnHit) m_spawnItem = item;
        // A thrown item flies as its own model.
        if (m_spawnItem?.m_dropPrefab && m_spawnItem.m_dropPrefab.transform.Find("attach") is Transform model)
            Instantiate(model.gameObject, transform, false).SetActive(true);
        if (velocity.sqrMagnitude > 0f) transform.rotation = Quaternion.LookRotation(velocity.normalized);
    }

    public ItemDrop.ItemData GetSpawnItem() => m_spawnItem;

    private void FixedUpdate()
    {
        if (m_didHit) return;
        float dt = Time.fixedDeltaTime;
        m_time += dt;
        Vector3 from = transform.position;
        m_vel += Vector3.down * (m_gravity * dt);
        Vector3 to = from + m_vel * dt;
        Component best = null;
        float bestT = float.MaxValue;
        // Each step tests every active hittable object's sphere against the travelled segment
        // instead of casting against colliders as the real class does, so only hittable objects
        // can stop the projectile.
        foreach (MonoBehaviour behaviour in FindObjectsOfType<MonoBehaviour>())
        {
            if (behaviour == m_owner || !Attack.IsHittable(behaviour)) continue;
            float t = SegmentHit(from, to, Attack.HitCenter(behaviour), Attack.HitRadius(behaviour));
            if (t < bestT) { bestT = t; best = behaviour; }
        }
        if (best) OnHit(best, Vector3.Lerp(from, to, bestT), false);
        else if (to.y <= 0f)
        {
            // The ground here is the flat plane y = 0; the real class stops on terrain and other
            // colliders it hits.
            float t = from.y > to.y ? from.y / (from.y - to.y) : 1f;
            OnHit(null, Vector3.Lerp(from, to, Mathf.Clamp01(t)), false);
        }
        else
        {
            transform.position = to;
            if (m_vel.sqrMagnitude > 0f) transform.rotation = Quaternion.LookRotation(m_vel.normalized);
            if (m_time > m_ttl) Destroy(gameObject);
        }
    }

    // Fraction along from..to where the segment first comes within radius of center, or MaxValue if it never does.
    private static float SegmentHit(Vector3 from, Vector3 to, Vector3 center, float radius)
    {
        Vector3 d = to - from;
        float lengthSq = d.sqrMagnitude;
        float t = lengthSq > 0f ? Mathf.Clamp01(Vector3.Dot(center - from, d) / lengthSq) : 0f;
        if ((from + d * t - center).magnitude > radius) return float.MaxValue;
        Vector3 f = from - center;
        float a = lengthSq, b = 2f * Vector3.Dot(f, d), c = f.sqrMagnitude - radius * radius;
        float disc = b * b - 4f * a * c;
        if (c <= 0f || a <= 0f || disc < 0f) return 0f;
        return Mathf.Clamp01((-b - Mathf.Sqrt(disc)) / (2f * a));
    }

    protected void OnHit(Component target, Vector3 hitPoint, bool water)
    {
        if (m_didHit) return;
        m_didHit = true;
        transform.position = hitPoint;
        if (target is IDestructible destructible && m_originalHitData != null)
        {
            HitData hit = m_originalHitData.Clone();
            hit.m_point = hitPoint;
            hit.m_dir = m_vel.normalized;
            hit.m_ranged = true;
            destructible.Damage(hit);
        }
        if (m_aoe > 0f) DoAOE(hitPoint, target);
        if (m_spawnItem != null) ItemDrop.DropItem(m_spawnItem, m_spawnItem.m_stack, hitPoint + Vector3.up * 0.1f, transform.rotation);
        if (m_spawnOnHit) Instantiate(m_spawnOnHit, hitPoint, transform.rotation).SetActive(true);
        Destroy(gameObject);
    }

    protected void DoAOE(Vector3 hitPoint, Component skip)
    {
        if (m_originalHitData == null) return;
        foreach (IDestructible target in Attack.FindTargets(m_owner, hitPoint, Vector3.forward, m_aoe, 360f))
        {
            if (ReferenceEquals(target, skip)) continue;
            HitData hit = m_originalHitData.Clone();
            hit.m_point = Attack.HitCenter((Component)target);
            hit.m_dir = (hit.m_point - hitPoint).normalized;
            hit.m_ranged = true;
            target.Damage(hit);
        }
    }
}
