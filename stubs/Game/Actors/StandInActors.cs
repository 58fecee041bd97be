// Stand-in extra for the host and tests (not a game type): builds the creatures the trials name, trees, logs, ore rocks,
// projectiles, attack templates and the player, as prefabs kept under an inactive holder, and spawns live copies.
using System;
using System.Collections.Generic;
using UnityEngine;
using Object = UnityEngine.Object;

public static partial class StandInActors
{
    public static readonly string[] CreatureNames =
    {
        "Wolf", "Fenring_Cultist", "Goblin", "GoblinArcher", "GoblinBrute", "GoblinShaman", "GoblinDeepNorth", "Seeker",
        "SeekerBrute", "Asksvin", "Charred_Archer", "Charred_Melee", "Charred_Twitcher", "Morgen", "Morgen_NonSleeping",
        "Skeleton_DeepNorth", "Greydwarf_Elite", "Hatchling", "Serpent", "StoneGolem", "Troll", "Lox"
    };

    public static readonly Dictionary<string, GameObject> Prefabs = new Dictionary<string, GameObject>();

    private static readonly HashSet<string> Heavy = new HashSet<string> { "Troll", "GoblinBrute", "SeekerBrute", "Lox", "Morgen", "Morgen_NonSleeping", "StoneGolem" };
    private static GameObject s_root;

    // Prefabs live under this inactive object (inside the stand-in world's root when there is one, so they go with
    // it): they never wake or update, and their copies are made at the top level.
    public static Transform PrefabRoot
    {
        get
        {
            if (s_root) return s_root.transform;
            Prefabs.Clear();
            s_root = new GameObject("StandInActors.Prefabs");
            s_root.SetActive(false);
            if (StandInWorld.Root) s_root.transform.SetParent(StandInWorld.Root.transform, false);
            return s_root.transform;
        }
    }

    private static bool Cached(string name, out GameObject prefab) => Prefabs.TryGetValue(name, out prefab) && prefab && s_root;

    private static GameObject NewPrefab(string name)
    {
        var go = new GameObject(name);
        go.transform.SetParent(PrefabRoot, false);
        Prefabs[name] = go;
        return go;
    }

    private static Transform Child(Transform parent, string name, Vector3 localPosition)
    {
        var child = new GameObject(name).transform;
        child.SetParent(parent, false);
        child.localPosition = localPosition;
        return child;
    }

    public static GameObject Spawn(GameObject prefab, Vector3 position, Quaternion rotation)
    {
        GameObject go = Object.Instantiate(prefab, position, rotation);
        go.SetActive(true);
        return go;
    }

    public static HitData.DamageModifiers ChopOnly() => Only(chop: true);

    public static HitData.DamageModifiers PickaxeOnly() => Only(chop: false);

    private static HitData.DamageModifiers Only(bool chop)
    {
        const HitData.DamageModifier no = HitData.DamageModifier.Immune;
        return new HitData.DamageModifiers
        {
            m_blunt = no, m_slash = no, m_pierce = no, m_fire = no, m_frost = no, m_lightning = no, m_poison = no, m_spirit = no,
            m_chop = chop ? HitData.DamageModifier.Normal : no, m_pickaxe = chop ? no : HitData.DamageModifier.Normal
        };
    }

    // Index of the living area nearest to point, or -1.
    public static int NearestArea(Transform[] areas, Vector3 point, Func<int, bool> alive)
    {
        int best = -1;
        float bestDistance = float.MaxValue;
        for (int i = 0; i < areas.Length; i++)
        {
            if (!areas[i] || !alive(i)) continue;
            float distance = Vector3.Distance(areas[i].position, point);
            if (distance < bestDistance) { bestDistance = distance; best = i; }
        }
        return best;
    }

    // ---- attacks (for item templates) ----

    public static Attack MeleeAttack(float range = 2f, float angle = 90f, float stamina = 10f) =>
        new Attack { m_attackType = Attack.AttackType.Horizontal, m_attackAnimation = "swing", m_attackRange = range, m_attackAngle = angle, m_attackStamina = stamina };

    public static Attack AreaAttack(float radius = 2.5f, float stamina = 20f) =>
        new Attack { m_attackType = Attack.AttackType.Area, m_attackAnimation = "slam", m_attackRayWidth = radius, m_attackOffset = 1f, m_attackStamina = stamina, m_damageMultiplier = 1.5f };

    public static Attack BowAttack(float drawDuration = 1f, float velocity = 60f) =>
        new Attack
        {
            m_attackType = Attack.AttackType.Projectile, m_attackAnimation = "bow_fire", m_bowDraw = true, m_drawDurationMin = drawDuration,
            m_drawStaminaDrain = 5f, m_attackStamina = 0f, m_projectileVel = velocity, m_projectileVelMin = velocity * 0.2f, m_attackHeight = 1.5f
        };

    public static Attack ThrowAttack(GameObject projectile, float velocity = 25f) =>
        new Attack
        {
            m_attackType = Attack.AttackType.Projectile, m_attackAnimation = "spear_throw", m_attackProjectile = projectile,
            m_projectileVel = velocity, m_attackStamina = 20f, m_consumeItem = true, m_attackHeight = 1.5f, m_damageMultiplier = 1.5f
        };

    // An arrow/bolt (the ammo item's attack names it) or a thrown weapon that comes back as an item where it lands.
    public static GameObject ProjectilePrefab(string name, bool respawnItemOnHit = false)
    {
        if (Cached(name, out GameObject found)) return found;
        GameObject go = NewPrefab(name);
        Projectile projectile = go.AddComponent<Projectile>();
        projectile.m_respawnItemOnHit = respawnItemOnHit;
        // Its model: a square shaft along z, flying tip first (+z).
        float w = 0.01f, l = respawnItemOnHit ? 0.9f : 0.35f;
        Vector3[] corners = new Vector3[8];
        for (int i = 0; i < 8; i++) corners[i] = new Vector3((i & 1) == 0 ? -w : w, (i & 2) == 0 ? -w : w, (i & 4) == 0 ? -l : l);
        Mesh mesh = new Mesh { name = name + "_shaft", vertices = corners };
        mesh.triangles = new[] { 0, 2, 1, 1, 2, 3, 4, 5, 6, 5, 7, 6, 0, 1, 4, 1, 5, 4, 2, 6, 3, 3, 6, 7, 0, 4, 2, 2, 4, 6, 1, 3, 5, 3, 7, 5 };
        mesh.RecalculateNormals();
        mesh.RecalculateBounds();
        GameObject model = Child(go.transform, "model", Vector3.zero).gameObject;
        model.AddComponent<MeshFilter>().sharedMesh = mesh;
        model.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard")) { name = name };
        return go;
    }

    // ---- creatures ----

    public static GameObject CreaturePrefab(string name)
    {
        if (Cached(name, out GameObject found)) return found;
        GameObject go = NewPrefab(name);
        go.AddComponent<ZNetView>();
        go.AddComponent<ZSyncAnimation>();
        Humanoid creature = go.AddComponent<Humanoid>();
        creature.m_name = name;
        // Every creature here is a forest monster, but in the game the factions differ; goblins,
        // for one, are plains monsters.
        creature.m_faction = Character.Faction.ForestMonsters;
        creature.m_health = Heavy.Contains(name) ? 400f : 100f;
        creature.m_flying = name == "Hatchling";
        creature.m_radius = Heavy.Contains(name) ? 1f : 0.5f;
        MonsterAI ai = go.AddComponent<MonsterAI>();
        ai.m_attackDamage = new HitData.DamageTypes { m_slash = Heavy.Contains(name) ? 40f : 10f };
        Transform visual = Child(go.transform, "Visual", Vector3.zero);
        visual.gameObject.AddComponent<Animator>();
        visual.gameObject.AddComponent<CharacterAnimEvent>();
        return go;
    }

    public static List<GameObject> CreaturePrefabs() => new List<string>(CreatureNames).ConvertAll(CreaturePrefab);

    public static Humanoid SpawnCreature(string name, Vector3 position, float yaw = 0f) =>
        Spawn(CreaturePrefab(name), position, Quaternion.Euler(0f, yaw, 0f)).GetComponent<Humanoid>();

    // ---- trees, logs and rocks (drops are looked up in ObjectDB by name, so build them after the item database) ----

    private static DropTable Drops(string item, int min, int max)
    {
        var table = new DropTable();
        GameObject prefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(item) : null;
        if (prefab) table.m_drops.Add(new DropTable.DropData { m_item = prefab, m_stackMin = min, m_stackMax = max, m_weight = 1f });
        return table;
    }

    public static GameObject LogPrefab(string name = "TreeLog", string wood = "Wood")
    {
        if (Cached(name, out GameObject found)) return found;
        GameObject go = NewPrefab(name);
        go.AddComponent<ZNetView>();
        TreeLog log = go.AddComponent<TreeLog>();
        log.m_health = 40f;
        log.m_dropWhenDestroyed = Drops(wood, 2, 4);
        return go;
    }

    public static GameObject TreePrefab(string name = "Tree", string wood = "Wood", int minToolTier = 0)
    {
        if (Cached(name, out GameObject found)) return found;
        GameObject go = NewPrefab(name);
        go.AddComponent<ZNetView>();
        TreeBase tree = go.AddComponent<TreeBase>();
        tree.m_health = 60f;
        tree.m_minToolTier = minToolTier;
        tree.m_dropWhenDestroyed = Drops(wood, 1, 2);
        tree.m_logPrefab = LogPrefab(name + "Log", wood);
        return go;
    }

    // A rock of separately broken areas hit through "Hit" (MineRock), or through "RPC_Damage" with an area (MineRock5).
    public static GameObject OreRockPrefab(string name, string ore, int areas = 3, bool fiveStyle = false, int minToolTier = 0)
    {
        if (Cached(name, out GameObject found)) return found;
        GameObject go = NewPrefab(name);
        go.AddComponent<ZNetView>();
        for (int i = 0; i < areas; i++) Child(go.transform, "area" + i, new Vector3((i - (areas - 1) * 0.5f) * 0.8f, 0.5f, 0f));
        if (fiveStyle)
        {
            MineRock5 rock = go.AddComponent<MineRock5>();
            rock.m_health = 40f;
            rock.m_minToolTier = minToolTier;
            rock.m_dropItems = Drops(ore, 1, 2);
        }
        else
        {
            MineRock rock = go.AddComponent<MineRock>();
            rock.m_health = 40f;
            rock.m_minToolTier = minToolTier;
            rock.m_dropItems = Drops(ore, 1, 2);
        }
        return go;
    }

    // A single ore deposit that only a pickaxe breaks, dropping its ore when destroyed.
    public static GameObject OreDepositPrefab(string name, string ore, int minToolTier = 2)
    {
        if (Cached(name, out GameObject found)) return found;
        GameObject go = NewPrefab(name);
        go.AddComponent<ZNetView>();
        Destructible deposit = go.AddComponent<Destructible>();
        deposit.m_health = 80f;
        deposit.m_minToolTier = minToolTier;
        deposit.m_damages = PickaxeOnly();
        go.AddComponent<DropOnDestroyed>().m_dropWhenDestroyed = Drops(ore, 2, 3);
        return go;
    }

    // The default world objects: a tree and its log, a copper rock (MineRock5), a tin rock (MineRock), an iron deposit.
    public static List<GameObject> WorldObjectPrefabs() => new List<GameObject>
    {
        TreePrefab(), Prefabs["TreeLog"], OreRockPrefab("RockCopper", "CopperOre", 3, true), OreRockPrefab("RockTin", "TinOre", 2),
        OreDepositPrefab("RockIron", "IronScrap")
    };

    public static PlayerBase BaseMarker(Vector3 position, float radius = 20f)
    {
        var go = new GameObject("PlayerBase");
        go.transform.position = position;
        PlayerBase marker = go.AddComponent<PlayerBase>();
        marker.m_radius = radius;
        return marker;
    }

    // ---- the player ----

    public static GameObject PlayerPrefab()
    {
        if (Cached("Player", out GameObject found)) return found;
        GameObject go = NewPrefab("Player");
        go.AddComponent<ZNetView>();
        go.AddComponent<ZSyncAnimation>();
        VisEquipment vis = go.AddComponent<VisEquipment>();
        go.AddComponent<Player>().m_name = "Player";
        Transform visual = Child(go.transform, "Visual", Vector3.zero);
        visual.gameObject.AddComponent<Animator>().runtimeAnimatorController = PlayerController();
        visual.gameObject.AddComponent<CharacterAnimEvent>();
        Transform hips = Child(Child(visual, "Armature", Vector3.zero), "Hips", new Vector3(0f, 1f, 0f));
        Transform chest = Child(Child(hips, "Spine", new Vector3(0f, 0.2f, 0f)), "Chest", new Vector3(0f, 0.3f, 0f));
        vis.m_leftHand = Child(Child(Child(chest, "LeftShoulder", new Vector3(-0.2f, 0.1f, 0f)), "LeftArm", new Vector3(-0.25f, 0f, 0f)), "LeftHand", new Vector3(-0.25f, 0f, 0f));
        vis.m_rightHand = Child(Child(Child(chest, "RightShoulder", new Vector3(0.2f, 0.1f, 0f)), "RightArm", new Vector3(0.25f, 0f, 0f)), "RightHand", new Vector3(0.25f, 0f, 0f));
        vis.m_backShield = Child(chest, "BackShield_attach", new Vector3(0f, 0f, -0.25f));
        vis.m_backMelee = Child(chest, "BackOneHanded_attach", new Vector3(-0.1f, 0f, -0.2f));
        vis.m_backTwohandedMelee = Child(chest, "BackTwohanded_attach", new Vector3(0.1f, 0f, -0.2f));
        vis.m_backBow = Child(chest, "BackBow_attach", new Vector3(0f, 0.05f, -0.22f));
        vis.m_backTool = Child(chest, "BackTool_attach", new Vector3(0.15f, -0.1f, -0.2f));
        vis.m_backAtgeir = Child(chest, "BackAtgeir_attach", new Vector3(-0.15f, 0f, -0.2f));
        vis.m_isPlayer = true;
        return go;
    }

    // A player avatar; local makes it Player.m_localPlayer, ownerPeer other than this session's makes it someone
    // else's (its VisEquipment then follows the ZDO).
    public static Player SpawnPlayer(long playerID, string name, Vector3 position, bool local = true, long ownerPeer = 0L)
    {
        Player player = Spawn(PlayerPrefab(), position, Quaternion.identity).GetComponent<Player>();
        player.SetPlayerID(playerID, name);
        if (local) player.SetLocalPlayer();
        ZNetView view = player.GetComponent<ZNetView>();
        if (ownerPeer != 0L && view.IsValid()) view.GetZDO().SetOwner(ownerPeer);
        return player;
    }
}
