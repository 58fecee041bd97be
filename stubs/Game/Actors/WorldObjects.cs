// Stand-in for the game's damageable world objects (trees, logs, destructibles, ore rocks, building pieces) and their drops.
using System;
using System.Collections.Generic;
using UnityEngine;
using Random = UnityEngine.Random;

[Serializable]
public partial class DropTable
{
    [Serializable]
    public partial struct DropData
    {
        public GameObject m_item;
        public int m_stackMin;
        public int m_stackMax;
        public float m_weight;
    }

    public List<DropData> m_drops = new List<DropData>();
    public int m_dropMin = 1;
    public int m_dropMax = 1;
    public float m_dropChance = 1f;
    public bool m_oneOfEach;

    public DropTable Clone() => new DropTable { m_drops = new List<DropData>(m_drops), m_dropMin = m_dropMin, m_dropMax = m_dropMax, m_dropChance = m_dropChance, m_oneOfEach = m_oneOfEach };

    public List<KeyValuePair<GameObject, int>> GetDropListItems()
    {
        var result = new List<KeyValuePair<GameObject, int>>();
        if (m_drops.Count == 0 || Random.value > m_dropChance) return result;
        var pool = new List<DropData>(m_drops);
        int rolls = Random.Range(m_dropMin, m_dropMax + 1);
        for (int i = 0; i < rolls && pool.Count > 0; i++)
        {
            float total = 0f;
            foreach (DropData drop in pool) total += Mathf.Max(0f, drop.m_weight);
            float pick = Random.Range(0f, total);
            int index = 0;
            for (; index < pool.Count - 1; index++)
            {
                pick -= Mathf.Max(0f, pool[index].m_weight);
                if (pick <= 0f) break;
            }
            DropData chosen = pool[index];
            int stack = Random.Range(Mathf.Max(1, chosen.m_stackMin), Mathf.Max(1, chosen.m_stackMax) + 1);
            if (chosen.m_item) result.Add(new KeyValuePair<GameObject, int>(chosen.m_item, stack));
            if (m_oneOfEach) pool.RemoveAt(index);
        }
        return result;
    }

    // Drops the rolled items as world pickups around position.
    public void Spawn(Vector3 position)
    {
        foreach (KeyValuePair<GameObject, int> drop in GetDropListItems())
        {
            ItemDrop item = drop.Key.GetComponent<ItemDrop>();
            if (!item) continue;
            ItemDrop.ItemData data = item.m_itemData.Clone();
            data.m_dropPrefab = drop.Key;
            data.m_stack = drop.Value;
            ItemDrop.DropItem(data, drop.Value, position + new Vector3(Random.Range(-0.5f, 0.5f), 0.2f, Random.Range(-0.5f, 0.5f)), Quaternion.identity);
        }
    }
}

[Serializable]
public partial class EffectList
{
    [Serializable]
    public partial class EffectData
    {
        public GameObject m_prefab;
        public bool m_enabled = true;
        public bool m_attach;
    }

    public EffectData[] m_effectPrefabs = new EffectData[0];

    /// <summary>
    /// This stub ignores variant, unlike the game's EffectList, which creates an effect that has
    /// its own variant only when the requested variant matches it.
    /// </summary>
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1)
    {
        var created = new List<GameObject>();
        foreach (EffectData effect in m_effectPrefabs)
        {
            if (effect == null || !effect.m_enabled || !effect.m_prefab) continue;
            GameObject go = UnityEngine.Object.Instantiate(effect.m_prefab, basePos, baseRot);
            if (effect.m_attach && baseParent) go.transform.SetParent(baseParent, true);
            go.transform.localScale = go.transform.localScale * scale;
            go.SetActive(true);
            created.Add(go);
        }
        return created.ToArray();
    }
}

// Scales an effect's particles with its strength; items may carry it on their models.
public partial class ParticleIntensityScaler : MonoBehaviour
{
}

// Drops its table's items when the object it sits on is destroyed by damage.
public partial class DropOnDestroyed : MonoBehaviour
{
    public DropTable m_dropWhenDestroyed = new DropTable();
    public float m_spawnYOffset = 0.5f;

    public void OnDestroyed() => m_dropWhenDestroyed.Spawn(transform.position + Vector3.up * m_spawnYOffset);
}

// Shared base of the objects below: health in the ZDO under "health", damage through "RPC_Damage", removal at zero.
public abstract partial class HealthObject : MonoBehaviour, IDestructible
{
    public float m_health = 100f;
    public int m_minToolTier;
    public HitData.DamageModifiers m_damages;
    public EffectList m_hitEffect = new EffectList();
    public EffectList m_destroyedEffect = new EffectList();

    protected ZNetView m_nview;

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview && m_nview.IsValid()) m_nview.Register<HitData>("RPC_Damage", RPC_Damage);
    }

    public float GetHealth() => m_nview && m_nview.IsValid() ? m_nview.GetZDO().GetFloat("health", m_health) : m_health;

    public void Damage(HitData hit)
    {
        if (m_nview && m_nview.IsValid() && hit != null) m_nview.InvokeRPC("RPC_Damage", hit);
    }

    protected void RPC_Damage(long sender, HitData hit)
    {
        if (!m_nview || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        float health = GetHealth();
        if (health <= 0f) return;
        hit.ApplyResistance(m_damages);
        float damage = hit.GetTotalDamage();
        if (hit.m_toolTier < m_minToolTier || damage <= 0f) return;
        m_hitEffect.Create(hit.m_point, Quaternion.identity, transform);
        health -= damage;
        m_nview.GetZDO().Set("health", health);
        if (health <= 0f) Destroyed(hit);
    }

    protected virtual void Destroyed(HitData hit)
    {
        m_destroyedEffect.Create(transform.position, transform.rotation);
        if (GetComponent<DropOnDestroyed>() is DropOnDestroyed drop && drop) drop.OnDestroyed();
        m_nview.Destroy();
    }
}

public partial class Destructible : HealthObject
{
    public DestructibleType m_destructibleType = DestructibleType.Default;
    public GameObject m_spawnWhenDestroyed;

    protected override void Awake() => base.Awake();

    protected new void RPC_Damage(long sender, HitData hit) => base.RPC_Damage(sender, hit);

    protected override void Destroyed(HitData hit)
    {
        if (m_spawnWhenDestroyed) Instantiate(m_spawnWhenDestroyed, transform.position, transform.rotation).SetActive(true);
        base.Destroyed(hit);
    }
}

public partial class TreeBase : HealthObject
{
    public DropTable m_dropWhenDestroyed = new DropTable();
    public GameObject m_logPrefab;
    public GameObject m_stubPrefab;

    public TreeBase() => m_damages = StandInActors.ChopOnly();

    protected override void Awake() => base.Awake();

    protected new void RPC_Damage(long sender, HitData hit) => base.RPC_Damage(sender, hit);

    protected override void Destroyed(HitData hit)
    {
        m_dropWhenDestroyed.Spawn(transform.position + Vector3.up);
        if (m_stubPrefab) Instantiate(m_stubPrefab, transform.position, transform.rotation).SetActive(true);
        if (m_logPrefab) Instantiate(m_logPrefab, transform.position + Vector3.up * 2f, transform.rotation).SetActive(true);
        base.Destroyed(hit);
    }
}

public partial class TreeLog : HealthObject
{
    public DropTable m_dropWhenDestroyed = new DropTable();
    public GameObject m_subLogPrefab;

    public TreeLog() => m_damages = StandInActors.ChopOnly();

    protected override void Destroyed(HitData hit)
    {
        m_dropWhenDestroyed.Spawn(transform.position);
        if (m_subLogPrefab) Instantiate(m_subLogPrefab, transform.position, transform.rotation).SetActive(true);
        base.Destroyed(hit);
    }
}

public partial class WearNTear : HealthObject
{
    /// <summary>
    /// Only health and damage are modelled in this stub, unlike the game's WearNTear, which also
    /// tracks structural support so that unsupported building pieces break; pieces here never do.
    /// </summary>
    public WearNTear() => m_health = 400f;
}

// A rock of separately breakable areas (the child objects of m_areaRoot): health per area in the ZDO as "Health{i}",
// damage through the "Hit" RPC with the area index, each area drops when broken, the rock goes when all are.
public partial class MineRock : MonoBehaviour, IDestructible
{
    public float m_health = 50f;
    public int m_minToolTier;
    public HitData.DamageModifiers m_damageModifiers = StandInActors.PickaxeOnly();
    public DropTable m_dropItems = new DropTable();
    public Transform m_areaRoot;

    protected ZNetView m_nview;
    protected Transform[] m_hitAreas = new Transform[0];

    private void Start()
    {
        m_nview = GetComponent<ZNetView>();
        Transform root = m_areaRoot ? m_areaRoot : transform;
        var areas = new List<Transform>();
        foreach (Transform child in root) areas.Add(child);
        m_hitAreas = areas.ToArray();
        if (!m_nview || !m_nview.IsValid()) return;
        m_nview.Register<HitData, int>("Hit", RPC_Hit);
        for (int i = 0; i < m_hitAreas.Length; i++) m_hitAreas[i].gameObject.SetActive(GetAreaHealth(i) > 0f);
    }

    public float GetHealth() => m_health;

    public float GetAreaHealth(int index) => m_nview && m_nview.IsValid() ? m_nview.GetZDO().GetFloat("Health" + index, GetHealth()) : GetHealth();

    public int GetAreaIndex(Vector3 point) => StandInActors.NearestArea(m_hitAreas, point, i => GetAreaHealth(i) > 0f);

    public void Damage(HitData hit)
    {
        if (!m_nview || !m_nview.IsValid() || hit == null) return;
        int index = GetAreaIndex(hit.m_point);
        if (index >= 0) m_nview.InvokeRPC("Hit", hit, index);
    }

    protected void RPC_Hit(long sender, HitData hit, int hitAreaIndex)
    {
        if (!m_nview || !m_nview.IsValid() || !m_nview.IsOwner() || hitAreaIndex < 0 || hitAreaIndex >= m_hitAreas.Length) return;
        float health = GetAreaHealth(hitAreaIndex);
        if (health <= 0f) return;
        hit.ApplyResistance(m_damageModifiers);
        float damage = hit.GetTotalDamage();
        if (hit.m_toolTier < m_minToolTier || damage <= 0f) return;
        health -= damage;
        m_nview.GetZDO().Set("Health" + hitAreaIndex, health);
        if (health > 0f) return;
        m_dropItems.Spawn(m_hitAreas[hitAreaIndex].position);
        m_hitAreas[hitAreaIndex].gameObject.SetActive(false);
        for (int i = 0; i < m_hitAreas.Length; i++) if (GetAreaHealth(i) > 0f) return;
        m_nview.Destroy();
    }
}

// A rock of breakable areas kept in m_hitAreas, health saved per area in the ZDO; damage through "RPC_Damage" with the area index.
public partial class MineRock5 : MonoBehaviour, IDestructible
{
    [Serializable]
    public partial class HitArea
    {
        public float m_health;
        public Transform m_transform;
    }

    public float m_health = 50f;
    public int m_minToolTier;
    public HitData.DamageModifiers m_damageModifiers = StandInActors.PickaxeOnly();
    public DropTable m_dropItems = new DropTable();

    protected ZNetView m_nview;
    protected List<HitArea> m_hitAreas = new List<HitArea>();

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_hitAreas = new List<HitArea>();
        foreach (Transform child in transform) m_hitAreas.Add(new HitArea { m_health = m_health, m_transform = child });
        if (!m_nview || !m_nview.IsValid()) return;
        for (int i = 0; i < m_hitAreas.Count; i++)
        {
            m_hitAreas[i].m_health = m_nview.GetZDO().GetFloat("Health" + i, m_health);
            m_hitAreas[i].m_transform.gameObject.SetActive(m_hitAreas[i].m_health > 0f);
        }
        m_nview.Register<HitData, int>("RPC_Damage", RPC_Damage);
    }

    public int GetAreaIndex(Vector3 point) =>
        StandInActors.NearestArea(m_hitAreas.ConvertAll(a => a.m_transform).ToArray(), point, i => m_hitAreas[i].m_health > 0f);

    public void Damage(HitData hit)
    {
        if (!m_nview || !m_nview.IsValid() || hit == null) return;
        int index = GetAreaIndex(hit.m_point);
        if (index >= 0) m_nview.InvokeRPC("RPC_Damage", hit, index);
    }

    protected void RPC_Damage(long sender, HitData hit, int hitAreaIndex)
    {
        if (!m_nview || !m_nview.IsValid() || !m_nview.IsOwner() || hitAreaIndex < 0 || hitAreaIndex >= m_hitAreas.Count) return;
        HitArea area = m_hitAreas[hitAreaIndex];
        if (area.m_health <= 0f) return;
        hit.ApplyResistance(m_damageModifiers);
        float damage = hit.GetTotalDamage();
        if (hit.m_toolTier < m_minToolTier || damage <= 0f) return;
        area.m_health -= damage;
        m_nview.GetZDO().Set("Health" + hitAreaIndex, area.m_health);
        if (area.m_health > 0f) return;
        m_dropItems.Spawn(area.m_transform.position);
        area.m_transform.gameObject.SetActive(false);
        if (m_hitAreas.TrueForAll(a => a.m_health <= 0f)) m_nview.Destroy();
    }
}
