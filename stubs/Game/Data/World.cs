// Stand-in for the game's data and scene: builds the network, the item database, the prefabs, stations and interface.
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;
using ItemType = ItemDrop.ItemData.ItemType;
using SkillType = Skills.SkillType;

// Create() makes a world like the game's when a session starts; prefabs are plain objects with plain values.
public static partial class StandInWorld
{
    public static GameObject Root { get; private set; }
    public static Transform Prefabs { get; private set; }
    private static Material s_material;
    private static Sprite s_icon;

    public static readonly string[] Materials =
    {
        "Wood", "Stone", "Amber", "FineWood", "RoundLog", "YggdrasilWood", "Blackwood", "Frostwood", "ElderBark", "Root",
        "Iron", "Coal", "Silver", "BlackMetal", "FlametalNew", "Gold", "Crystal", "Eitr", "Guck", "SulfurStone",
        "Carapace", "Needle", "LinenThread", "WolfFang", "LeatherScraps", "DeerHide", "WolfPelt", "LoxPelt", "ScaleHide",
        "AskHide", "MooseHide", "CopperOre", "TinOre", "IronScrap", "SilverOre", "FlametalOre", "FlametalOreNew",
        "GoldOre", "BlackMetalScrap", "Obsidian"
    };

    public static readonly string[] Arrows =
    {
        "ArrowWood", "ArrowFlint", "ArrowBronze", "ArrowIron", "ArrowObsidian", "ArrowNeedle", "ArrowFire", "ArrowPoison",
        "ArrowSilver", "ArrowFrost", "ArrowCarapace", "ArrowCharred"
    };

    public static readonly string[] Bolts = { "BoltBone", "BoltIron", "BoltBlackmetal", "BoltCarapace", "BoltCharred" };

    public static GameObject Create(long peerId = 1L, long worldUid = 7001L)
    {
        Dispose();
        Root = new GameObject("_GameMain");
        Root.AddComponent<ZNet>().m_worldUID = worldUid;
        new ZDOMan(peerId);
        new ZRoutedRpc(peerId);
        GameObject holder = new GameObject("StandInPrefabs");
        holder.SetActive(false);
        holder.transform.SetParent(Root.transform, false);
        Prefabs = holder.transform;
        s_material = new Material(Shader.Find("Standard")) { name = "StandInItem" };
        s_icon = Sprite.Create(new Texture2D(4, 4), new Rect(0f, 0f, 4f, 4f), new Vector2(0.5f, 0.5f), 4f);

        List<GameObject> scenePrefabs = CreateStations();
        GameObject arrowProjectile = StandInActors.ProjectilePrefab("bow_projectile");
        GameObject spearProjectile = StandInActors.ProjectilePrefab("spear_projectile", true);
        List<GameObject> items = CreateItems(arrowProjectile, spearProjectile);

        GameObject database = new GameObject("ObjectDB");
        database.SetActive(false);
        database.transform.SetParent(Root.transform, false);
        database.AddComponent<ObjectDB>().m_items.AddRange(items);
        database.SetActive(true);

        // Creatures, the player, trees and rocks come from the actors' factory; rocks and trees drop items by name.
        scenePrefabs.Add(arrowProjectile);
        scenePrefabs.Add(spearProjectile);
        scenePrefabs.Add(StandInActors.PlayerPrefab());
        scenePrefabs.AddRange(StandInActors.CreaturePrefabs());
        scenePrefabs.AddRange(StandInActors.WorldObjectPrefabs());

        GameObject scene = new GameObject("ZNetScene");
        scene.SetActive(false);
        scene.transform.SetParent(Root.transform, false);
        ZNetScene netScene = scene.AddComponent<ZNetScene>();
        foreach (GameObject prefab in items) netScene.m_prefabs.Add(prefab);
        foreach (GameObject prefab in scenePrefabs)
            (prefab.GetComponent<ZNetView>() ? netScene.m_prefabs : netScene.m_nonNetViewPrefabs).Add(prefab);
        scene.SetActive(true);

        CreateInterface();
        return Root;
    }

    public static void Dispose()
    {
        if (Root) Object.DestroyImmediate(Root);
        Root = null;
        Prefabs = null;
        ZDOMan.instance = null;
        ZRoutedRpc.instance = null;
    }

    // Places a copy of a network scene prefab (an item, station, stand or creature) in the world.
    public static GameObject Spawn(string prefabName, Vector3 position)
    {
        GameObject prefab = ZNetScene.instance ? ZNetScene.instance.GetPrefab(prefabName) : null;
        if (!prefab) throw new ArgumentException("No prefab named " + prefabName);
        GameObject go = Object.Instantiate(prefab, position, Quaternion.identity);
        go.SetActive(true);
        return go;
    }

    private static GameObject Prefab(string name)
    {
        GameObject go = new GameObject(name);
        go.transform.SetParent(Prefabs, false);
        return go;
    }

    private static Transform Model(Transform parent, string name, Vector3 size)
    {
        GameObject model = new GameObject(name);
        model.transform.SetParent(parent, false);
        model.AddComponent<MeshFilter>().sharedMesh = Box(name, size);
        model.AddComponent<MeshRenderer>().sharedMaterial = s_material;
        return model.transform;
    }

    // A box from the origin upwards: the grip end at y = 0.
    private static Mesh Box(string name, Vector3 size)
    {
        Vector3 h = new Vector3(size.x * 0.5f, 0f, size.z * 0.5f);
        Vector3[] v = new Vector3[8];
        for (int i = 0; i < 8; i++) v[i] = new Vector3((i & 1) == 0 ? -h.x : h.x, (i & 2) == 0 ? 0f : size.y, (i & 4) == 0 ? -h.z : h.z);
        Mesh mesh = new Mesh { name = name + "_box" };
        mesh.vertices = v;
        mesh.triangles = new[] { 0, 2, 1, 1, 2, 3, 4, 5, 6, 5, 7, 6, 0, 1, 4, 1, 5, 4, 2, 6, 3, 3, 6, 7, 0, 4, 2, 2, 4, 6, 1, 3, 5, 3, 7, 5 };
        mesh.RecalculateNormals();
        mesh.RecalculateBounds();
        return mesh;
    }

    private static ItemDrop.ItemData.SharedData Item(List<GameObject> into, string name, ItemType type, float weight, int maxStack, Vector3 size)
    {
        GameObject go = Prefab(name);
        go.AddComponent<ZNetView>();
        ItemDrop drop = go.AddComponent<ItemDrop>();
        Model(go.transform, "attach", size);
        ItemDrop.ItemData.SharedData shared = drop.m_itemData.m_shared;
        shared.m_name = name;
        shared.m_description = "A plain " + name + ".";
        shared.m_itemType = type;
        shared.m_weight = weight;
        shared.m_maxStackSize = maxStack;
        shared.m_icons = new[] { s_icon };
        into.Add(go);
        return shared;
    }

    private static ItemDrop.ItemData.SharedData Weapon(List<GameObject> into, string name, ItemType type, SkillType skill, float weight, float length,
        HitData.DamageTypes damage, HitData.DamageTypes perLevel, float block, float parry)
    {
        ItemDrop.ItemData.SharedData shared = Item(into, name, type, weight, 1, new Vector3(0.08f, length, 0.03f));
        shared.m_skillType = skill;
        shared.m_maxQuality = 4;
        shared.m_useDurability = true;
        shared.m_maxDurability = 200f;
        shared.m_durabilityPerLevel = 50f;
        shared.m_damages = damage;
        shared.m_damagesPerLevel = perLevel;
        shared.m_blockPower = block;
        shared.m_blockPowerPerLevel = block > 0f ? 4f : 0f;
        shared.m_deflectionForce = block * 2f;
        shared.m_deflectionForcePerLevel = 5f;
        shared.m_timedBlockBonus = parry;
        shared.m_attackForce = 30f;
        shared.m_backstabBonus = 3f;
        shared.m_movementModifier = -0.05f;
        shared.m_attack = StandInActors.MeleeAttack(length + 1.2f, 90f, 12f);
        shared.m_secondaryAttack = StandInActors.MeleeAttack(length + 1.2f, 30f, 20f);
        shared.m_secondaryAttack.m_attackType = Attack.AttackType.Vertical;
        shared.m_secondaryAttack.m_damageMultiplier = 1.5f;
        return shared;
    }

    private static List<GameObject> CreateItems(GameObject arrowProjectile, GameObject spearProjectile)
    {
        List<GameObject> items = new List<GameObject>();
        foreach (string name in Materials) Item(items, name, ItemType.Material, 1f, 50, new Vector3(0.3f, 0.2f, 0.3f));
        for (int level = 5; level <= 7; level++)
        {
            ItemDrop.ItemData.SharedData idol = Item(items, "Upgrader" + level + "Weapon", ItemType.Material, 0.5f, 10, new Vector3(0.15f, 0.3f, 0.15f));
            idol.m_description = "A battle idol for raising a weapon past its limit.";
        }
        Item(items, "Wishbone", ItemType.Utility, 0.1f, 1, new Vector3(0.1f, 0.2f, 0.02f)).m_description = "A bone that finds buried things.";

        Weapon(items, "SwordIron", ItemType.OneHandedWeapon, SkillType.Swords, 0.8f, 1f, new HitData.DamageTypes { m_slash = 55f }, new HitData.DamageTypes { m_slash = 6f }, 10f, 2f);
        Weapon(items, "THSwordKrom", ItemType.TwoHandedWeapon, SkillType.Swords, 3f, 1.6f, new HitData.DamageTypes { m_slash = 100f }, new HitData.DamageTypes { m_slash = 6f }, 40f, 1.5f);
        Transform krom = items[items.Count - 1].transform;
        GameObject glow = new GameObject("UpgraderGlow");
        glow.transform.SetParent(krom, false);
        glow.AddComponent<Light>();
        Model(krom.Find("attach"), "rune_light", new Vector3(0.02f, 0.2f, 0.02f)).gameObject.AddComponent<Light>();
        Weapon(items, "MaceIron", ItemType.OneHandedWeapon, SkillType.Clubs, 2f, 0.9f, new HitData.DamageTypes { m_blunt = 55f }, new HitData.DamageTypes { m_blunt = 6f }, 10f, 2f);
        ItemDrop.ItemData.SharedData axe = Weapon(items, "AxeIron", ItemType.OneHandedWeapon, SkillType.Axes, 2f, 0.9f, new HitData.DamageTypes { m_slash = 38f, m_chop = 40f }, new HitData.DamageTypes { m_slash = 3f, m_chop = 5f }, 10f, 2f);
        axe.m_toolTier = 2;
        ItemDrop.ItemData.SharedData battleaxe = Weapon(items, "Battleaxe", ItemType.TwoHandedWeapon, SkillType.Axes, 3f, 1.4f, new HitData.DamageTypes { m_slash = 70f, m_chop = 40f }, new HitData.DamageTypes { m_slash = 6f, m_chop = 5f }, 20f, 1.5f);
        battleaxe.m_toolTier = 2;
        battleaxe.m_secondaryAttack = StandInActors.AreaAttack(2.5f, 25f);
        ItemDrop.ItemData.SharedData berserker = Weapon(items, "AxeBerzerkr", ItemType.TwoHandedWeapon, SkillType.Axes, 3f, 0.8f, new HitData.DamageTypes { m_slash = 60f, m_chop = 30f }, new HitData.DamageTypes { m_slash = 6f, m_chop = 3f }, 20f, 1.5f);
        berserker.m_toolTier = 2;
        ItemDrop.ItemData.SharedData spear = Weapon(items, "SpearWolfFang", ItemType.OneHandedWeapon, SkillType.Spears, 1.5f, 1.8f, new HitData.DamageTypes { m_pierce = 45f }, new HitData.DamageTypes { m_pierce = 6f }, 10f, 2f);
        spear.m_attack.m_attackType = Attack.AttackType.Vertical;
        spear.m_secondaryAttack = StandInActors.ThrowAttack(spearProjectile);
        ItemDrop.ItemData.SharedData bow = Weapon(items, "BowFineWood", ItemType.Bow, SkillType.Bows, 1f, 1.3f, new HitData.DamageTypes { m_pierce = 32f }, new HitData.DamageTypes { m_pierce = 5f }, 0f, 1f);
        bow.m_ammoType = "$ammo_arrows";
        bow.m_attack = StandInActors.BowAttack(1f, 60f);
        bow.m_attack.m_attackProjectile = arrowProjectile;
        bow.m_secondaryAttack = null;
        // Slung on the back, the bow shows its own back model.
        Model(items[items.Count - 1].transform, "attach_back", new Vector3(0.08f, 1.3f, 0.03f));
        foreach (string name in new[] { "ShieldBanded", "ShieldIronTower" })
        {
            bool tower = name == "ShieldIronTower";
            ItemDrop.ItemData.SharedData shield = Weapon(items, name, ItemType.Shield, SkillType.Blocking, tower ? 10f : 7f, 0.8f, default, default, tower ? 60f : 36f, tower ? 1f : 1.5f);
            shield.m_attack = null;
            shield.m_secondaryAttack = null;
            shield.m_movementModifier = tower ? -0.1f : -0.05f;
            shield.m_attackForce = 0f;
            shield.m_backstabBonus = 1f;
        }
        int pierce = 20;
        // Pierce climbs by a fixed step in list order. ArrowWood gets 24, and each later arrow
        // gets 4 more, up to 68 for ArrowCharred. The bolts then go on in steps of 6, from 74 to
        // 98. The game instead sets each ammo's damage on its own.
        foreach (string name in Arrows) Ammo(items, name, "$ammo_arrows", pierce += 4, arrowProjectile);
        foreach (string name in Bolts) Ammo(items, name, "$ammo_bolts", pierce += 6, arrowProjectile);
        return items;
    }

    private static void Ammo(List<GameObject> items, string name, string ammoType, float pierce, GameObject projectile)
    {
        ItemDrop.ItemData.SharedData ammo = Item(items, name, ItemType.Ammo, 0.1f, 100, new Vector3(0.02f, 0.7f, 0.02f));
        ammo.m_ammoType = ammoType;
        // Fire and poison arrows also set their target burning or poisoned.
        ammo.m_damages = new HitData.DamageTypes { m_pierce = pierce, m_fire = name == "ArrowFire" ? 30f : 0f, m_poison = name == "ArrowPoison" ? 40f : 0f };
        ammo.m_attack = new Attack { m_attackType = Attack.AttackType.Projectile, m_attackProjectile = projectile };
    }

    // The forge and workbench, a forge that upgrades past the last quality (the Forge of Potential) and item stands.
    private static List<GameObject> CreateStations()
    {
        List<GameObject> pieces = new List<GameObject>();
        foreach ((string name, string title, int level, bool upgrader) in new[] { ("forge", "Forge", 7, false), ("piece_workbench", "Workbench", 5, false), ("forge_potential", "Forge", 7, true) })
        {
            GameObject go = Prefab(name);
            go.AddComponent<ZNetView>();
            go.AddComponent<Piece>().m_name = title;
            CraftingStation station = go.AddComponent<CraftingStation>();
            station.m_name = title;
            station.m_level = level;
            station.m_upgrader = upgrader;
            Model(go.transform, "model", new Vector3(1.5f, 1f, 1f));
            pieces.Add(go);
        }
        // The upright stand and the horizontal one (itemstandh).
        foreach (string name in new[] { "itemstand", "itemstandh" })
        {
            GameObject stand = Prefab(name);
            stand.AddComponent<ZNetView>();
            stand.AddComponent<Piece>().m_name = "Item stand";
            ItemStand itemStand = stand.AddComponent<ItemStand>();
            itemStand.m_attach = new GameObject("attach").transform;
            itemStand.m_attach.SetParent(stand.transform, false);
            itemStand.m_attach.localPosition = new Vector3(0f, 0.2f, 0.1f);
            Model(stand.transform, "plate", name == "itemstand" ? new Vector3(0.6f, 0.6f, 0.05f) : new Vector3(0.6f, 0.05f, 0.6f));
            pieces.Add(stand);
        }
        return pieces;
    }

    private static T Ui<T>(string name, Transform parent) where T : Component
    {
        GameObject go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(parent, false);
        return typeof(T) == typeof(RectTransform) ? (T)(Component)go.transform : go.AddComponent<T>();
    }

    private static TextMeshProUGUI Label(string name, Transform parent)
    {
        TextMeshProUGUI text = Ui<TextMeshProUGUI>(name, parent);
        text.font = TMP_Settings.defaultFontAsset;
        text.text = "";
        return text;
    }

    // The interface: HUD with the hotkey bar, messages, the inventory and crafting window, console and chat.
    private static void CreateInterface()
    {
        GameObject gui = new GameObject("GUI", typeof(RectTransform));
        gui.transform.SetParent(Root.transform, false);

        RectTransform element = Ui<RectTransform>("InventoryElement", Prefabs);
        element.sizeDelta = new Vector2(64f, 64f);
        InventoryElement slot = element.gameObject.AddComponent<InventoryElement>();
        slot.m_icon = Ui<Image>("icon", element);
        slot.m_amount = Label("amount", element);
        slot.m_quality = Label("quality", element);
        slot.m_equiped = Ui<Image>("equiped", element);
        slot.m_binding = Label("binding", element);

        GameObject hudObject = new GameObject("Hud", typeof(RectTransform));
        hudObject.SetActive(false);
        hudObject.transform.SetParent(gui.transform, false);
        Hud hud = hudObject.AddComponent<Hud>();
        hud.m_rootObject = Ui<RectTransform>("hudroot", hudObject.transform).gameObject;
        RectTransform hotkey = Ui<RectTransform>("HotkeyElement", Prefabs);
        hotkey.sizeDelta = new Vector2(64f, 64f);
        Ui<Image>("icon", hotkey);
        Label("amount", hotkey);
        Label("binding", hotkey);
        HotkeyBar bar = Ui<HotkeyBar>("HotKeyBar", hud.m_rootObject.transform);
        bar.m_elementPrefab = hotkey.gameObject;
        hudObject.SetActive(true);

        Ui<MessageHud>("MessageHud", gui.transform);

        GameObject inventory = new GameObject("Inventory_screen", typeof(RectTransform));
        inventory.SetActive(false);
        inventory.transform.SetParent(gui.transform, false);
        InventoryGui window = inventory.AddComponent<InventoryGui>();
        window.m_player = Ui<RectTransform>("Player", inventory.transform);
        Ui<Image>("Bkg", window.m_player).GetComponent<RectTransform>().sizeDelta = new Vector2(590f, 300f);
        window.m_playerGrid = Ui<InventoryGrid>("PlayerGrid", window.m_player);
        window.m_playerGrid.m_elementPrefab = element.gameObject;
        window.m_playerGrid.m_gridRoot = (RectTransform)window.m_playerGrid.transform;
        window.m_container = Ui<RectTransform>("Container", inventory.transform);
        window.m_containerGrid = Ui<InventoryGrid>("ContainerGrid", window.m_container);
        window.m_containerGrid.m_elementPrefab = element.gameObject;
        window.m_crafting = Ui<RectTransform>("Crafting", inventory.transform);
        window.m_craftButton = Ui<Button>("CraftButton", window.m_crafting);
        window.m_itemCraftType = Label("ItemCraftType", window.m_crafting);
        window.m_recipeRequirements = Label("Requirements", window.m_crafting);
        window.m_recipeDescription = Label("Description", window.m_crafting);
        inventory.SetActive(true);
        window.m_player.gameObject.SetActive(false);
        window.m_container.gameObject.SetActive(false);

        Ui<Console>("Console", gui.transform);
        Ui<Chat>("Chat", gui.transform);
    }
}
