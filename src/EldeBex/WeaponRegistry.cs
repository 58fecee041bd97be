/*
 * Adds custom weapons to the game's item database and network scene. Each weapon is made by
 * cloning a vanilla template item, hiding its native model and attaching a custom one. Ensure runs
 * EnsureOne for each definition. EnsureOne builds the prefab once through Build, caches it in
 * entries, then writes it into the database lookups, the network prefab map and, for confirmed
 * definitions, the recipe list. Failures are kept per prefab in errors and retried on later calls.
 * completeDB and completeScene record the last pair that finished with no errors and no pending
 * recipe.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using ItemData = ItemDrop.ItemData;

namespace EldeBex;

internal static class WeaponRegistry
{
    /// <summary>
    /// Built weapons keyed by prefab name; an entry survives database reloads, so each weapon is
    /// cloned at most once and the same prefab is re-added to later databases.
    /// </summary>
    private static readonly Dictionary<string, Entry> entries = new Dictionary<string, Entry>();
    /// <summary>
    /// Last failure text per prefab name; any entry here stops Ensure from marking the pass
    /// complete, and EnsureOne removes the key when that weapon succeeds.
    /// </summary>
    private static readonly Dictionary<string, string> errors = new Dictionary<string, string>();
    /// <summary>
    /// Inactive parent for cloned prefabs, kept across scene loads so the clones stay out of the
    /// live scene.
    /// </summary>
    private static GameObject container;
    /// <summary>
    /// Re-entry guard: an Ensure call made while a pass is running returns at once.
    /// </summary>
    private static bool busy;
    /// <summary>
    /// Set when a confirmed recipe's crafting station prefab is not yet in the scene; it keeps the
    /// pass from counting as complete so the next call retries.
    /// </summary>
    private static bool pending;
    /// <summary>
    /// Together with completeScene, the database and scene instances last registered fully; cleared
    /// whenever a pass starts or the database is not ready.
    /// </summary>
    private static ObjectDB completeDB;
    private static ZNetScene completeScene;

    internal static void Ensure(ObjectDB db = null, ZNetScene scene = null, bool force = false)
    {
        if (busy) return;
        // Unity's bool conversion treats destroyed objects as null, so a destroyed argument also
        // falls back to the current singleton.
        db = db ? db : ObjectDB.instance;
        scene = scene ? scene : ZNetScene.instance;
        // A database that is missing, empty or lacks basic vanilla items is not ready; clearing
        // the completed pair makes the next ready database get a full pass.
        if (!db || db.m_items == null || db.m_items.Count == 0 || !HasVanillaItems(db)) { completeDB = null; completeScene = null; return; }
        // Reference equality means a new ObjectDB or ZNetScene instance is registered again even
        // if it holds the same contents.
        if (!force && ReferenceEquals(db, completeDB) && ReferenceEquals(scene, completeScene)) return;
        completeDB = null; completeScene = null;
        busy = true; pending = false;
        // The finally block marks the pair complete only when no errors remain, nothing is pending
        // and a scene exists; otherwise the next call repeats the whole pass.
        try
        {
            foreach (WeaponDefinition d in Weapons.All)
            {
                // Catching per definition lets one failing weapon leave the others registered.
                try { EnsureOne(d, db, scene); }
                catch (System.Exception ex)
                {
                    string detail = d.Prefab + ": " + ex.GetBaseException().Message;
                    // The error is logged only when its text differs from the last one stored for
                    // that prefab, so repeated retries with the same failure stay quiet.
                    if (!errors.TryGetValue(d.Prefab, out string old) || old != detail) { Plugin.Log.LogError("Registration will retry: " + detail); errors[d.Prefab] = detail; }
                }
            }
        }
        finally { busy = false; if (errors.Count == 0 && !pending && scene) { completeDB = db; completeScene = scene; } }
    }

    private static void EnsureOne(WeaponDefinition definition, ObjectDB db, ZNetScene scene)
    {
        GameObject source = Find(db, definition.Template);
        if (!source) throw new System.InvalidOperationException("Missing native template " + definition.Template);
        // The prefab is built on first sight only; later passes reuse the cached object.
        if (!entries.TryGetValue(definition.Prefab, out Entry entry)) { entry = Build(definition, source, db); entries.Add(definition.Prefab, entry); }
        bool changed = false;
        // The name hash keys both the database's hash map and the scene's network map.
        int hash = PrefabHash.Of(definition.Prefab);
        // Read by reflection; when the field cannot be read, byHash is null and the hash checks
        // and writes are skipped.
        Dictionary<int, GameObject> byHash = AccessTools.Field(typeof(ObjectDB), "m_itemByHash")?.GetValue(db) as Dictionary<int, GameObject>;
        // A different live prefab at this hash is a name collision; it is reported instead of
        // overwritten.
        if (byHash != null && byHash.TryGetValue(hash, out GameObject existingPrefab) && existingPrefab && existingPrefab != entry.Prefab)
            throw new System.InvalidOperationException("Prefab hash conflict");
        if (!db.m_items.Contains(entry.Prefab)) { db.m_items.Add(entry.Prefab); changed = true; }
        if (byHash != null) byHash[hash] = entry.Prefab;
        if (AccessTools.Field(typeof(ObjectDB), "m_itemByData")?.GetValue(db) is Dictionary<ItemDrop.ItemData.SharedData, GameObject> byData)
            byData[entry.Prefab.GetComponent<ItemDrop>().m_itemData.m_shared] = entry.Prefab;
        // UpdateRegisters runs only when the item list actually gained the prefab.
        if (changed) AccessTools.Method(typeof(ObjectDB), "UpdateRegisters").Invoke(db, null);
        WeaponQuality.RegisterVariants(db);
        if (scene) RegisterNetwork(entry.Prefab, scene, hash);
        // Unconfirmed definitions stop after item and network registration and get no recipe.
        if (definition.RecipeConfirmed)
        {
            // Each requirement id is looked up in this database; an unknown id yields a null
            // ItemDrop.
            Piece.Requirement[] requirements = RecipeRequirements.Create(definition, id =>
            {
                GameObject requirement = Find(db, id); return requirement ? requirement.GetComponent<ItemDrop>() : null;
            });
            // CraftingStations are network-spawned pieces. Approved recipes wait
            // until the client receives the pinned vanilla station prefab.
            GameObject stationPrefab = scene ? scene.GetPrefab(definition.Station) : null;
            CraftingStation station = stationPrefab ? stationPrefab.GetComponent<CraftingStation>() : null;
            // The early return also skips the success log and errors.Remove below.
            if (!station) { pending = true; return; }
            // The Recipe object is created once in Build and its fields are refreshed on every
            // pass.
            Recipe recipe = entry.Recipe; recipe.m_item = entry.Prefab.GetComponent<ItemDrop>(); recipe.m_amount = 1;
            recipe.m_enabled = true; recipe.m_craftingStation = station; recipe.m_repairStation = station;
            recipe.m_minStationLevel = definition.StationLevel; recipe.m_resources = requirements;
            WeaponQuality.Track(recipe, requirements, definition.StationLevel);
            if (!db.m_recipes.Contains(recipe)) { db.m_recipes.Add(recipe); changed = true; }
        }
        if (changed) Plugin.Log.LogInfo("Registered " + definition.Prefab + (definition.RecipeConfirmed ? "; approved crafting enabled." : "; model preview only, recipe unavailable."));
        // A successful pass clears this weapon's stored error so the pass can count as complete.
        errors.Remove(definition.Prefab);
    }

    private static Entry Build(WeaponDefinition definition, GameObject source, ObjectDB db)
    {
        // Created on first use and kept inactive.
        if (!container) { container = new GameObject("EldeBex_PrefabCache"); container.SetActive(false); Object.DontDestroyOnLoad(container); }
        // Resolve the ghost-free vanilla item material before Unity instantiates the model.
        Material shadeMaterial = FindMaterial(db, source);
        WeaponAsset asset = WeaponAsset.Load(definition, shadeMaterial, null, true);
        GameObject prefab = null;
        // If any step fails, the half-built clone is destroyed and the exception is rethrown for
        // Ensure to record.
        try
        {
            // Cloned under the inactive container so the copy is not live in the scene.
            prefab = Object.Instantiate(source, container.transform, false);
            prefab.name = definition.Prefab; prefab.SetActive(true);
            ItemDrop itemDrop = prefab.GetComponent<ItemDrop>();
            if (!itemDrop) throw new System.InvalidOperationException("Template has no ItemDrop");
            itemDrop.m_itemData = source.GetComponent<ItemDrop>().m_itemData.Clone();
            // MemberwiseClone gives this weapon its own SharedData object for the edits below; it
            // is shallow, which is why the damage and attack objects are cloned separately next.
            itemDrop.m_itemData.m_shared = (ItemData.SharedData)typeof(object).GetMethod("MemberwiseClone", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).Invoke(itemDrop.m_itemData.m_shared, null);
            ItemData.SharedData shared = itemDrop.m_itemData.m_shared;
            shared.m_name = definition.Name; shared.m_description = definition.Description; shared.m_maxStackSize = 1; shared.m_maxQuality = 10; shared.m_dlc = ""; shared.m_icons = new[] { asset.Icon };
            shared.m_damages = shared.m_damages.Clone(); shared.m_damagesPerLevel = shared.m_damagesPerLevel.Clone();
            shared.m_attack = shared.m_attack == null ? null : shared.m_attack.Clone();
            shared.m_secondaryAttack = shared.m_secondaryAttack == null ? null : shared.m_secondaryAttack.Clone();
            WeaponQuality.Configure(shared, prefab, definition);
            // Configure runs before the style variants and icons are assigned, and these replace
            // the single icon set above.
            shared.m_variants = definition.Styles; shared.m_icons = asset.StyleIcons ?? new[] { asset.Icon };
            // Dual axes show one crossed-axes icon in place of any style icons.
            if (definition.Kind == "BerserkerAxes")
                shared.m_icons = new[] { asset.CrossedAxesIcon() };
            itemDrop.m_itemData.m_dropPrefab = prefab; itemDrop.m_itemData.m_stack = 1; itemDrop.m_itemData.m_quality = 1; itemDrop.m_itemData.m_variant = 0; itemDrop.m_itemData.m_equipped = false;
            // Durability is filled after the shared stats are set, at quality 1.
            itemDrop.m_itemData.m_customData = new Dictionary<string, string>(); ItemIdentity.Stamp(itemDrop.m_itemData, definition.Prefab); itemDrop.m_itemData.m_durability = itemDrop.m_itemData.GetMaxDurability();
            Transform attach = prefab.transform.Find("attach");
            Quaternion frame; float grip;
            // For dual axes the native attach nodes are renamed so they no longer match "attach",
            // and an empty attach root is created for the custom model.
            if (definition.Kind == "BerserkerAxes")
            {
                foreach (Transform oldAttach in new[] { prefab.transform.Find("attach"), prefab.transform.Find("attach_skin") })
                    if (oldAttach) oldAttach.name = "EldeBex_NativeDualVisual";
                attach = new GameObject("attach").transform; attach.SetParent(prefab.transform, false);
            }
            // Templates without "attach" fall back to "attach_skin", renamed so later lookups find
            // it.
            if (!attach) { attach = prefab.transform.Find("attach_skin"); if (attach) attach.name = "attach"; }
            if (!attach) throw new System.InvalidOperationException("Native template lacks an attachment root");
            MeasureFrame(attach, out frame, out grip);
            // The new dual-axe root is empty and would measure as identity, so the frame comes
            // from the vanilla AxeIron attach, or a fixed 90° X turn if it is missing.
            if (definition.Kind == "BerserkerAxes")
            {
                GameObject nativeAxe = Find(db, "AxeIron");
                Transform nativeAttach = nativeAxe ? nativeAxe.transform.Find("attach") : null;
                if (nativeAttach) MeasureFrame(nativeAttach, out frame, out grip);
                else frame = Quaternion.Euler(90f, 0f, 0f);
            }
            // Only mesh renderers are hidden; other renderers such as particles stay enabled.
            foreach (Renderer renderer in prefab.GetComponentsInChildren<Renderer>(true))
                if (renderer is MeshRenderer || renderer is SkinnedMeshRenderer) renderer.enabled = false;
            foreach (LODGroup lod in prefab.GetComponentsInChildren<LODGroup>(true)) Object.DestroyImmediate(lod);
            foreach (ParticleIntensityScaler temporary in prefab.GetComponentsInChildren<ParticleIntensityScaler>(true)) Object.DestroyImmediate(temporary);
            foreach (Transform child in prefab.GetComponentsInChildren<Transform>(true))
                if (child && child.name == "UpgraderGlow") Object.DestroyImmediate(child.gameObject);
            foreach (Light light in prefab.GetComponentsInChildren<Light>(true)) light.enabled = false;
            attach.gameObject.AddComponent<WeaponLightGuard>();
            asset.Attach(attach, frame, grip, definition);
            // Back-slot attach points get the same model and frame.
            foreach (Transform additional in prefab.GetComponentsInChildren<Transform>(true))
                if (additional.name == "attach_back") asset.Attach(additional, frame, grip, definition);
            // Confirmed definitions get a Recipe object here; its fields are filled by EnsureOne.
            Recipe recipe = definition.RecipeConfirmed ? ScriptableObject.CreateInstance<Recipe>() : null;
            if (recipe) recipe.name = "Recipe_" + definition.Prefab;
            Plugin.Log.LogInfo(definition.Prefab + " cloned native template " + definition.Template + "; frame=" + frame.eulerAngles);
            return new Entry { Definition = definition, Prefab = prefab, Recipe = recipe, Asset = asset };
        }
        catch { if (prefab) Object.DestroyImmediate(prefab); throw; }
    }

    /// <summary>
    /// Linear scan by exact name that skips destroyed entries and returns the first match.
    /// </summary>
    private static GameObject Find(ObjectDB db, string name)
    {
        foreach (GameObject item in db.m_items) if (item && item.name == name) return item;
        return null;
    }

    /// <summary>
    /// The database counts as loaded if any of these three vanilla items is present.
    /// </summary>
    private static bool HasVanillaItems(ObjectDB db) => Find(db, "Wood") || Find(db, "Stone") || Find(db, "Amber");

    /// <summary>
    /// Returns the first opaque Standard material (render queue below 2500, which excludes the
    /// transparent queue) found on the listed items, tried in order with the template last. If none
    /// matches, it creates a new Standard material, and it throws if that shader is not loaded.
    /// </summary>
    internal static Material FindMaterial(ObjectDB db, GameObject source)
    {
        foreach (string name in new[] { "Wood", "Iron", "LeatherScraps", source.name })
        {
            GameObject item = Find(db, name);
            if (!item) continue;
            foreach (Renderer renderer in item.GetComponentsInChildren<Renderer>(true))
            foreach (Material material in renderer.sharedMaterials)
                if (material && material.shader && material.shader.name == "Standard" && material.renderQueue < 2500) return material;
        }
        Shader standard = Shader.Find("Standard");
        if (standard) return new Material(standard);
        throw new System.InvalidOperationException("Vanilla item Standard shader is not loaded");
    }

    private static void RegisterNetwork(GameObject prefab, ZNetScene scene, int hash)
    {
        Dictionary<int, GameObject> map = AccessTools.Field(typeof(ZNetScene), "m_namedPrefabs").GetValue(scene) as Dictionary<int, GameObject>;
        if (map == null) return;
        if (map.TryGetValue(hash, out GameObject old) && old && old != prefab) throw new System.InvalidOperationException("Network prefab conflict for " + prefab.name);
        map[hash] = prefab;
        // Prefabs with a ZNetView go into the networked prefab list, others into the non-networked
        // list, each added once.
        if (prefab.GetComponent<ZNetView>()) { if (!scene.m_prefabs.Contains(prefab)) scene.m_prefabs.Add(prefab); }
        else if (!scene.m_nonNetViewPrefabs.Contains(prefab)) scene.m_nonNetViewPrefabs.Add(prefab);
    }

    /// <summary>
    /// Collects mesh points in attach space to pick the handle axis and head axis. Readable meshes
    /// give their vertices; others give their 8 bounds corners. Skinned meshes are used only when
    /// there are no mesh filters. With no points at all, the frame is identity and grip is 0.
    /// </summary>
    private static void MeasureFrame(Transform attach, out Quaternion frame, out float grip)
    {
        List<Vector3> points = new List<Vector3>();
        foreach (MeshFilter filter in attach.GetComponentsInChildren<MeshFilter>(true))
        {
            Mesh mesh = filter.sharedMesh; if (!mesh) continue;
            if (mesh.isReadable)
                foreach (Vector3 point in mesh.vertices) points.Add(attach.InverseTransformPoint(filter.transform.TransformPoint(point)));
            else { Bounds b = mesh.bounds; for (int i = 0; i < 8; i++) points.Add(attach.InverseTransformPoint(filter.transform.TransformPoint(b.center + Vector3.Scale(b.extents, new Vector3((i & 1) == 0 ? -1f : 1f, (i & 2) == 0 ? -1f : 1f, (i & 4) == 0 ? -1f : 1f))))); }
        }
        if (points.Count == 0)
        {
            foreach (SkinnedMeshRenderer renderer in attach.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                Mesh mesh = renderer.sharedMesh; if (!mesh) continue; Bounds b = mesh.bounds;
                for (int i = 0; i < 8; i++) points.Add(attach.InverseTransformPoint(renderer.transform.TransformPoint(b.center + Vector3.Scale(b.extents, new Vector3((i & 1) == 0 ? -1f : 1f, (i & 2) == 0 ? -1f : 1f, (i & 4) == 0 ? -1f : 1f)))));
            }
        }
        if (points.Count == 0) { frame = Quaternion.identity; grip = 0f; return; }
        Vector3 min = points[0], max = points[0];
        foreach (Vector3 p in points) { min = Vector3.Min(min, p); max = Vector3.Max(max, p); }
        // The handle is the longest axis, with ties going to y, then z. For size (0.1, 1.2, 0.4)
        // the handle is y, and the head is z because 0.4 > 0.1.
        Vector3 size = max - min; int handle = size.y >= size.x && size.y >= size.z ? 1 : size.z >= size.x ? 2 : 0;
        int head = handle == 1 ? (size.x >= size.z ? 0 : 2) : handle == 0 ? (size.y >= size.z ? 1 : 2) : (size.x >= size.y ? 0 : 1);
        // The handle points toward whichever end lies farther from the attach origin.
        int sign = Mathf.Abs(max[handle]) >= Mathf.Abs(min[handle]) ? 1 : -1;
        Vector3 h = Vector3.zero; h[handle] = sign == 1 ? 1f : -1f;
        // Up is the handle and forward is head × handle; with head z and handle +y, forward is −x.
        Vector3 f = Vector3.zero; f[head] = 1f; frame = Quaternion.LookRotation(Vector3.Cross(f, h), h);
        // travel is how far the origin sits along the handle from its min end, with 0.35 used for
        // a near-zero handle. For min y −0.3 and size 1.2, travel is 0.25 and grip is 0.25 × 1.605
        // ≈ 0.40, inside the 0.2–1.35 clamp.
        float travel = size[handle] > .01f ? Mathf.Clamp01((-min[handle]) / size[handle]) : .35f;
        if (sign < 0) travel = 1f - travel;
        grip = Mathf.Clamp(travel * 1.605f, 0.2f, 1.35f);
    }

    /// <summary>
    /// Cached build result for one weapon: its definition, cloned prefab, recipe (null when
    /// unconfirmed) and loaded asset.
    /// </summary>
    private sealed class Entry
    {
        internal WeaponDefinition Definition;
        internal GameObject Prefab;
        internal Recipe Recipe;
        internal WeaponAsset Asset;
    }
}
