/*
 * Draws a three-spear javelin carrier on players' backpacks when the optional NordeTor backpack
 * plugin is present. BackpackBridge binds NordeTor's static API by reflection and shuts itself off
 * on the first failure. CarrierController polls players twice a second and attaches a
 * JavelinCarrierRig to each pack root it finds. Each rig builds the carrier mesh through
 * CarrierMesh, decides visibility from local state or networked ZDO values, and places the model
 * from the fitting pose every frame. It hands the three stored items to StoredSpears, which
 * rebuilds the spear meshes only when their identity changes.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using System.Xml.Serialization;
using System.Xml.Schema;
using System.Text;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using TMPro;
using Object = UnityEngine.Object;

namespace EldeBex
{
    /// <summary>
    /// Optional link to the NordeTor backpack plugin, bound by reflection so this mod loads and
    /// keeps its weapons whether NordeTor is absent, outdated or failing.
    /// </summary>
    internal static class BackpackBridge
    {
        /// <summary>
        /// Null while unbound or after Disable; Available requires both slot and root.
        /// </summary>
        private static Func<Player, ItemDrop.ItemData, bool> slot;
        private static Func<Player, Transform> root;
        private static Func<Player, int> rows;
        /// <summary>
        /// Set before binding is attempted, so an absent or failing plugin is never probed again.
        /// </summary>
        private static bool initialized;
        /// <summary>
        /// Limits the compatibility warning to one message per session.
        /// </summary>
        private static bool warned;
        private static ManualLogSource log;

        /// <summary>
        /// The first read triggers lookup. After Disable clears the delegates, Available stays
        /// false, because initialized is never reset.
        /// </summary>
        internal static bool Available
        {
            get
            {
                if (!initialized)
                {
                    Initialize();
                }
                return slot != null && root != null;
            }
        }
        /// <summary>
        /// May be null even while Available is true, because the BaseRows method is optional and
        /// bound only when NordeTor.BackpackInventory provides it.
        /// </summary>
        internal static Func<Player, int> BaseRows => Available ? rows : null;

        /// <summary>
        /// Reached once, from the first Available read. A missing NordeTor returns quietly, and a
        /// missing instance or incomplete API logs one warning. Any exception, including one from
        /// CreateDelegate inside Bind, goes through Disable.
        /// </summary>
        private static void Initialize()
        {
            initialized = true;
            try
            {
                if (!BepInEx.Bootstrap.Chainloader.PluginInfos.TryGetValue("NordeTor", out BepInEx.PluginInfo info))
                {
                    // NordeTor is not installed. This is the normal case and no warning is logged.
                    return;
                }
                BaseUnityPlugin plugin = info.Instance;
                if (plugin == null)
                {
                    Warn("NordeTor has no loaded plugin instance.");
                    return;
                }
                Type type = plugin.GetType();
                if (!Bind(type))
                {
                    Warn("Loaded " + type.Assembly.FullName + " does not provide the required backpack API (IsBackpackSlot and GetPackRoot).");
                }
            }
            catch (Exception error)
            {
                Disable(error);
            }
        }

        /// <summary>
        /// Clears all three delegates first and assigns them only after every CreateDelegate call
        /// has succeeded, so a throw partway leaves the bridge fully unbound rather than half
        /// bound. IsBackpackSlot and GetPackRoot are required, while BaseRows on
        /// NordeTor.BackpackInventory is optional.
        /// </summary>
        internal static bool Bind(Type type)
        {
            slot = null;
            root = null;
            rows = null;
            if (type == null)
            {
                return false;
            }
            MethodInfo item = Find(type, "IsBackpackSlot", typeof(bool), typeof(Player), typeof(ItemDrop.ItemData));
            MethodInfo packRoot = Find(type, "GetPackRoot", typeof(Transform), typeof(Player));
            if (item == null || packRoot == null)
            {
                return false;
            }
            Func<Player, ItemDrop.ItemData, bool> boundSlot = (Func<Player, ItemDrop.ItemData, bool>)Delegate.CreateDelegate(typeof(Func<Player, ItemDrop.ItemData, bool>), item);
            Func<Player, Transform> boundRoot = (Func<Player, Transform>)Delegate.CreateDelegate(typeof(Func<Player, Transform>), packRoot);
            Type inventory = type.Assembly.GetType("NordeTor.BackpackInventory", false);
            MethodInfo baseRows = inventory == null ? null : Find(inventory, "BaseRows", typeof(int), typeof(Player));
            Func<Player, int> boundRows = null;
            if (baseRows != null)
            {
                boundRows = (Func<Player, int>)Delegate.CreateDelegate(typeof(Func<Player, int>), baseRows);
            }
            slot = boundSlot;
            root = boundRoot;
            rows = boundRows;
            return true;
        }

        /// <summary>
        /// Returns the first static method, public or not, with the given name, the exact return
        /// type and the exact parameter types in order. Open generic methods are skipped. Without
        /// FlattenHierarchy, only statics declared on the type itself are searched.
        /// </summary>
        private static MethodInfo Find(Type type, string name, Type result, params Type[] args)
        {
            foreach (MethodInfo method in type.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static))
            {
                if (method.Name != name || method.ContainsGenericParameters || method.ReturnType != result)
                {
                    continue;
                }
                ParameterInfo[] parameters = method.GetParameters();
                if (parameters.Length != args.Length)
                {
                    continue;
                }
                bool match = true;
                for (int index = 0; index < args.Length; index++)
                {
                    if (parameters[index].ParameterType != args[index])
                    {
                        match = false;
                        break;
                    }
                }
                if (match)
                {
                    return method;
                }
            }
            return null;
        }

        /// <summary>
        /// Null arguments or an unavailable bridge answer false without calling NordeTor.
        /// </summary>
        internal static bool IsBackpackSlot(Player player, ItemDrop.ItemData item)
        {
            if (player == null || item == null || !Available)
            {
                return false;
            }
            try
            {
                // Any exception from NordeTor permanently disables the bridge, and the caller sees
                // "not a backpack slot".
                return slot.Invoke(player, item);
            }
            catch (Exception error)
            {
                Disable(error);
                return false;
            }
        }

        /// <summary>
        /// Returns null for a null player, an unavailable bridge or a throwing call; a throwing
        /// call also disables the bridge.
        /// </summary>
        internal static Transform GetPackRoot(Player player)
        {
            if (player == null || !Available)
            {
                return null;
            }
            try
            {
                return root.Invoke(player);
            }
            catch (Exception error)
            {
                Disable(error);
                return null;
            }
        }

        private static void Disable(Exception error)
        {
            slot = null;
            root = null;
            rows = null;
            Warn("The loaded NordeTor backpack API failed: " + error.GetType().Name + ": " + error.Message);
        }

        private static void Warn(string reason)
        {
            if (warned)
            {
                return;
            }
            warned = true;
            if (log == null)
            {
                log = BepInEx.Logging.Logger.CreateLogSource("EldeBex.Compatibility");
            }
            log.LogWarning(reason + " EldeBex backpack accessories are inactive; weapons remain available. Update NordeTor and remove duplicate NordeTor DLLs, then restart Valheim. Saved accessory contents are retained.");
        }
    }

    internal static class CarrierVisuals
    {
        internal const string TargetKey = "JavelinCarrier";
        internal const float SpearFraction = 0.5f;
        private static ConfigEntry<bool> motion;
        /// <summary>
        /// Reads true until Initialize has bound the entry.
        /// </summary>
        internal static bool MotionEnabled => motion?.Value ?? true;

        /// <summary>
        /// Binds the motion setting and attaches a CarrierController to the Carrier plugin's
        /// object. Nothing is added when that instance is missing or already has a controller.
        /// </summary>
        internal static void Initialize(ConfigFile file)
        {
            motion = file.Bind("JavelinCarrier.Motion", "IndependentSpearMotion", true, "Separate constrained spear springs: walking, turning, keeper contact and cup-floor settling.");
            Carrier.Plugin plugin = Carrier.Plugin.Instance;
            if (plugin && !plugin.GetComponent<CarrierController>())
            {
                plugin.gameObject.AddComponent<CarrierController>();
            }
        }
    }

    internal sealed class CarrierController : MonoBehaviour
    {
        private float next;
        /// <summary>
        /// Throttled to once every half second of unscaled time, so a paused or scaled game clock
        /// does not stop rig creation.
        /// </summary>
        private void Update()
        {
            if (Time.unscaledTime < next)
            {
                return;
            }
            next = Time.unscaledTime + 0.5f;
            try
            {
                foreach (Player player in Player.GetAllPlayers())
                {
                    if (!player || player.IsDead())
                    {
                        continue;
                    }
                    Transform root = BackpackBridge.GetPackRoot(player);
                    // Skips players without a pack root and roots that already carry a rig, so
                    // each root receives at most one rig.
                    if (!root || root.GetComponent<JavelinCarrierRig>())
                    {
                        continue;
                    }
                    JavelinCarrierRig rig = root.gameObject.AddComponent<JavelinCarrierRig>();
                    rig.Owner = player;
                    rig.Root = root;
                }
            }
            catch (Exception error)
            {
                // Any exception disables this controller and ends rig creation for the session;
                // rigs already created keep running.
                Plugin.Log.LogError("Javelin carrier: " + error);
                enabled = false;
            }
        }
        /// <summary>
        /// Removes every rig in the scene, including rigs on inactive objects, when the controller
        /// goes away.
        /// </summary>
        private void OnDestroy()
        {
            foreach (JavelinCarrierRig rig in FindObjectsByType<JavelinCarrierRig>(FindObjectsInactive.Include, FindObjectsSortMode.None))
            {
                Destroy(rig);
            }
        }
    }

    /// <summary>
    /// Order value 3250 runs this LateUpdate after scripts with lower order values in the same
    /// frame.
    /// </summary>
    [DefaultExecutionOrder(3250)]
    internal sealed class JavelinCarrierRig : MonoBehaviour
    {
        internal Player Owner;
        internal Transform Root;
        private ZNetView view;
        private Transform model;
        private StoredSpears spears;
        /// <summary>
        /// Items rebuilt from networked values for a remote player, reused until a slot's name,
        /// quality or variant changes.
        /// </summary>
        private readonly ItemDrop.ItemData[] remote = new ItemDrop.ItemData[3];
        /// <summary>
        /// failed stops all work after the first exception; wasVisible forces a snapshot on the
        /// frame the carrier reappears.
        /// </summary>
        private bool failed, wasVisible;
        private float nextSnapshot;
        /// <summary>
        /// Maps Root-local coordinates into the anchor's parent space, captured once when the model
        /// is built.
        /// </summary>
        private Matrix4x4 restBasis;

        private void LateUpdate()
        {
            if (failed)
            {
                return;
            }
            try
            {
                if (!view && Owner)
                {
                    view = Owner.GetComponent<ZNetView>();
                }
                ZDO zdo = view ? view.GetZDO() : null;
                bool local = Owner == Player.m_localPlayer;
                // The local player shows the carrier whenever a carrier container is active.
                // Remote players rely on the visibility flag in their ZDO, which defaults to
                // hidden.
                bool enabled = local ? Carrier.Items.Active != null : zdo != null && zdo.GetBool("EldeBex.Carrier.Visible.v1", false);
                if (!Owner || Owner.IsDead() || !enabled)
                {
                    if (model && model.gameObject.activeSelf)
                    {
                        model.gameObject.SetActive(false);
                    }
                    wasVisible = false;
                    return;
                }
                // Built lazily on the first visible frame. The anchor is the first transform named
                // BackpackSpring under Root, inactive ones included, falling back to Root itself.
                if (!model)
                {
                    Transform anchor = Root;
                    foreach (Transform candidate in Root.GetComponentsInChildren<Transform>(true))
                    {
                        if (candidate.name == "BackpackSpring")
                        {
                            anchor = candidate;
                            break;
                        }
                    }
                    model = CarrierMesh.Create(anchor);
                    spears = model.gameObject.AddComponent<StoredSpears>();
                    // When the model hangs under a separate anchor, pose values pass through this
                    // matrix so they act in Root's frame as it stood relative to the anchor's
                    // parent at build time. Otherwise the pose is applied unchanged.
                    restBasis = anchor != Root && anchor.parent ? anchor.parent.worldToLocalMatrix * Root.localToWorldMatrix : Matrix4x4.identity;
                }
                // Item contents are resampled at most every 0.2 s, and immediately after the
                // carrier becomes visible.
                if (!wasVisible || Time.unscaledTime >= nextSnapshot)
                {
                    nextSnapshot = Time.unscaledTime + 0.2f;
                    if (local)
                    {
                        spears.BindInventory(Carrier.Items.Active.Inventory);
                    }
                    else if (zdo != null)
                    {
                        // Each of the three slots is read from its own ZDO keys. An empty type
                        // name, an unknown prefab or a missing ObjectDB leaves that slot null.
                        for (int index = 0; index < 3; index++)
                        {
                            string typeName = zdo.GetString(Carrier.Items.NetSlots[index], "");
                            int quality = zdo.GetInt(Carrier.Items.NetQuality[index], 1);
                            int variant = zdo.GetInt(Carrier.Items.NetVariant[index], 0);
                            ItemDrop.ItemData current = remote[index];
                            // Rebuilding only on a change keeps each item's identity stable
                            // between snapshots, which lets StoredSpears skip redundant rebuilds.
                            if (current == null || current.m_dropPrefab == null || current.m_dropPrefab.name != typeName || current.m_quality != quality || current.m_variant != variant)
                            {
                                GameObject prefab = string.IsNullOrEmpty(typeName) || !ObjectDB.instance ? null : ObjectDB.instance.GetItemPrefab(typeName);
                                remote[index] = prefab ? prefab.GetComponent<ItemDrop>()?.m_itemData.Clone() : null;
                                if (remote[index] != null)
                                {
                                    // Database templates need not know their prefab; the name is
                                    // compared above and drawn by BindItems.
                                    remote[index].m_dropPrefab = prefab;
                                    remote[index].m_quality = quality;
                                    remote[index].m_variant = variant;
                                    remote[index].m_stack = 1;
                                }
                            }
                        }
                        spears.BindItems(remote);
                    }
                }
                wasVisible = true;
                if (!model.gameObject.activeSelf)
                {
                    model.gameObject.SetActive(true);
                }
                Fitting.Target target = Fitting.Find(CarrierVisuals.TargetKey);
                // Without a fitting target the model gets zero offset, zero rotation and unit
                // scale, still passed through restBasis.
                Fitting.Pose pose = target == null ? new Fitting.Pose(Vector3.zero, Vector3.zero, 1f) : target.Value;
                model.localPosition = restBasis.MultiplyPoint3x4(pose.Position);
                model.localRotation = restBasis.rotation * Quaternion.Euler(pose.Rotation);
                // Combines the restBasis scale per axis with the uniform fitting scale. For
                // example, a restBasis scale of (1, 1, 2) and a pose scale of 0.5 give (0.5, 0.5,
                // 1).
                model.localScale = Vector3.Scale(restBasis.lossyScale, Vector3.one * pose.Scale);
            }
            catch (Exception error)
            {
                // One failure stops this rig for good and hides its model; other rigs are
                // unaffected.
                failed = true;
                if (model)
                {
                    model.gameObject.SetActive(false);
                }
                Plugin.Log.LogError("Carrier rendering stopped; other mod features remain active: " + error);
            }
        }
        /// <summary>
        /// Destroying the rig component does not remove the model object, so it is destroyed here.
        /// </summary>
        private void OnDestroy()
        {
            if (model)
            {
                Destroy(model.gameObject);
            }
        }
    }

    internal static class CarrierMesh
    {
        /// <summary>
        /// Accessory definition used only to load the carrier mesh; it has no ingredients.
        /// </summary>
        private static readonly WeaponDefinition definition = new WeaponDefinition("EldeBex_JavelinCarrier", "Javelin carrier", "Three-spear carrier", "Wishbone", "EldeBex.JavelinCarrier", 1, Array.Empty<Ingredient>()){Kind="Accessory",RecipeConfirmed=false};
        /// <summary>
        /// Loaded on the first Create and shared by every carrier afterwards.
        /// </summary>
        private static WeaponAsset cached;

        /// <summary>
        /// Throws while ObjectDB is missing; the calling rig catches that and stops. Each mesh gets
        /// its own child, with the material at the same index and the parent's layer.
        /// </summary>
        internal static Transform Create(Transform parent)
        {
            ObjectDB db = ObjectDB.instance;
            if (!db)
            {
                throw new InvalidOperationException("Item database not ready");
            }
            Material wood = WeaponRegistry.FindMaterial(db, db.GetItemPrefab("Wood"));
            WeaponAsset asset = cached ?? (cached = WeaponAsset.Load(definition, wood, null, true));
            Transform root = new GameObject("EldeBex_JavelinCarrier").transform;
            root.SetParent(parent, false);
            for (int index = 0; index < asset.Meshes.Count; index++)
            {
                GameObject child = new GameObject(asset.Meshes[index].name) { layer = parent.gameObject.layer };
                child.transform.SetParent(root, false);
                child.AddComponent<MeshFilter>().sharedMesh = asset.Meshes[index];
                child.AddComponent<MeshRenderer>().sharedMaterial = asset.Materials[index];
            }
            return root;
        }
    }

    internal sealed class StoredSpears : MonoBehaviour
    {
        /// <summary>
        /// Reused buffer for the first three cells of the container's top row.
        /// </summary>
        private readonly ItemDrop.ItemData[] local = new ItemDrop.ItemData[3];
        private Transform contents;
        /// <summary>
        /// Hash of the last bound slot set, compared to skip rebuilding.
        /// </summary>
        private int lastSignature;

        /// <summary>
        /// Reads cells (0,0), (1,0) and (2,0) of the storage; an empty cell gives null.
        /// </summary>
        internal void BindInventory(Inventory storage)
        {
            for (int index = 0; index < 3; index++)
            {
                local[index] = storage.GetItemAt(index, 0);
            }
            BindItems(local);
        }

        /// <summary>
        /// Forms a 17/31 hash over each slot's prefab instance id, quality and variant, using 0 for
        /// empty parts; the arithmetic wraps on overflow. If contents exist and the hash matches
        /// the last one, nothing is rebuilt. Otherwise the old contents are replaced by a fresh
        /// object with its own SpearBundleMotion.
        /// </summary>
        internal void BindItems(ItemDrop.ItemData[] slots)
        {
            int signature = 17;
            for (int index = 0; index < 3; index++)
            {
                ItemDrop.ItemData item = slots[index];
                signature = signature * 31 + (item?.m_dropPrefab ? item.m_dropPrefab.GetInstanceID() : 0);
                signature = signature * 31 + (item != null ? item.m_quality : 0);
                signature = signature * 31 + (item != null ? item.m_variant : 0);
            }
            if (contents && lastSignature == signature)
            {
                return;
            }
            lastSignature = signature;
            if (contents)
            {
                // Deactivated first because Destroy only takes effect at the end of the frame, and
                // the old and new spears would otherwise both show.
                contents.gameObject.SetActive(false);
                Destroy(contents.gameObject);
            }
            contents = new GameObject("StoredSpears_HalfSize").transform;
            contents.SetParent(transform, false);
            SpearBundleMotion motion = contents.gameObject.AddComponent<SpearBundleMotion>();
            for (int index = 0; index < 3; index++)
            {
                ItemDrop.ItemData item = slots[index];
                if (item == null)
                {
                    continue;
                }
                Fitting.Target fit = Fitting.Find(item.m_dropPrefab.name);
                Transform child = CreateSlot(contents, item, index, fit);
                // Slots are spaced 0.0225 apart along z around -0.043, giving -0.0655, -0.043 and
                // -0.0205 for indexes 0, 1 and 2.
                child.localPosition = new Vector3(-0.304f, -0.3465f, -0.043f + (index - 1) * 0.0225f);
                motion.Bind(index, child);
            }
        }

        private static Transform Child(Transform parent, string name)
        {
            Transform result = new GameObject(name).transform;
            result.gameObject.layer = parent.gameObject.layer;
            result.SetParent(parent, false);
            return result;
        }
        /// <summary>
        /// Decomposes the matrix into position, rotation and lossy scale for a new child that
        /// renders the mesh with the given materials.
        /// </summary>
        private static void Part(Transform parent, Mesh mesh, Material[] mats, Matrix4x4 matrix)
        {
            Transform result = Child(parent, mesh.name);
            result.localPosition = matrix.MultiplyPoint3x4(Vector3.zero);
            result.localRotation = matrix.rotation;
            result.localScale = matrix.lossyScale;
            result.gameObject.AddComponent<MeshFilter>().sharedMesh = mesh;
            result.gameObject.AddComponent<MeshRenderer>().sharedMaterials = mats;
        }
        /// <summary>
        /// Builds one slot at the fixed offset, turned index*7 degrees about y (0, 7 and 14
        /// degrees). Spears defined by this mod use their own mesh, and any other item copies the
        /// visible meshes under its prefab's attach child. In both cases the geometry is scaled by
        /// half and shifted so the spear's base rests at the slot origin; when no geometry is found
        /// the slot is left empty.
        /// </summary>
        private static Transform CreateSlot(Transform parent, ItemDrop.ItemData item, int index, Fitting.Target fit)
        {
            Transform slot = Child(parent, "FixedSpearSlot" + (index + 1));
            slot.localPosition = new Vector3(-0.304f, -0.3465f, -0.043f + (index - 1) * 0.0225f);
            slot.localRotation = Quaternion.Euler(0, index * 7, 0);
            Transform geometry = Child(slot, "NativeSpearGeometry");
            WeaponDefinition current = Weapons.Find(item.m_dropPrefab.name);
            // Only definitions of kind Spear take this path; other mod items fall through to the
            // prefab copy.
            if (current != null && current.Kind == "Spear")
            {
                Material material = WeaponRegistry.FindMaterial(ObjectDB.instance, item.m_dropPrefab);
                WeaponAsset mesh = WeaponAsset.Load(current, material, null, true);
                Bounds bounds = new Bounds();
                bool found = false;
                for (int part = 0; part < mesh.Meshes.Count; part++)
                {
                    // Parts hidden for this item's quality and variant are neither drawn nor
                    // counted in the bounds.
                    if (!QualityVisual.Visible(current, mesh.Materials[part].name, item.m_quality, item.m_variant))
                    {
                        continue;
                    }
                    Mesh source = mesh.Meshes[part];
                    Part(geometry, source, new[] { mesh.Materials[part] }, Matrix4x4.identity);
                    if (!found)
                    {
                        bounds = source.bounds;
                        found = true;
                    }
                    else
                    {
                        bounds.Encapsulate(source.bounds);
                    }
                }
                // Multiplies the spear size correction, the fitted scale (or the mount scale when
                // no fitting exists) and the half-size factor.
                float scale = WeaponAsset.SizeCorrection("Spear") * (fit == null ? Plugin.Mount(current).Scale : fit.Value.Scale) * CarrierVisuals.SpearFraction;
                geometry.localScale = Vector3.one * scale;
                // Moves the bottom centre of the bounds (centre x and z, minimum y), scaled, onto
                // the slot origin.
                geometry.localPosition = -new Vector3(bounds.center.x, bounds.min.y, bounds.center.z) * scale;
                return slot;
            }
            // Prefab path: an item without an attach or attach_skin child leaves the slot empty.
            Transform attach = item.m_dropPrefab.transform.Find("attach") ?? item.m_dropPrefab.transform.Find("attach_skin");
            if (!attach)
            {
                return slot;
            }
            // Renderers of LOD levels 1 and up are collected so that only the most detailed level
            // is copied.
            HashSet<Renderer> lods = new HashSet<Renderer>();
            foreach (LODGroup group in attach.GetComponentsInChildren<LODGroup>(true))
            {
                LOD[] levels = group.GetLODs();
                for (int level = 1; level < levels.Length; level++)
                {
                    foreach (Renderer renderer in levels[level].renderers)
                    {
                        lods.Add(renderer);
                    }
                }
            }
            Bounds parsed = new Bounds();
            bool anyPart = false;
            foreach (MeshFilter filter in attach.GetComponentsInChildren<MeshFilter>(true))
            {
                MeshRenderer renderer = filter.GetComponent<MeshRenderer>();
                if (!renderer || !renderer.enabled || lods.Contains(renderer) || !filter.sharedMesh)
                {
                    continue;
                }
                bool visible = true;
                // A mesh counts only if it and every ancestor up to attach are themselves active.
                for (Transform node = filter.transform; node && node != attach; node = node.parent)
                {
                    if (!node.gameObject.activeSelf)
                    {
                        visible = false;
                    }
                }
                if (!visible)
                {
                    continue;
                }
                // Expresses the mesh transform relative to attach, so copied parts keep their
                // layout under geometry.
                Matrix4x4 matrix = attach.worldToLocalMatrix * filter.transform.localToWorldMatrix;
                Part(geometry, filter.sharedMesh, renderer.sharedMaterials, matrix);
                Bounds local = filter.sharedMesh.bounds;
                // The bounds in attach space come from all eight transformed corners of the mesh
                // bounds, so rotated parts are enclosed correctly.
                for (int corner = 0; corner < 8; corner++)
                {
                    Vector3 point = new Vector3((corner & 1) == 0 ? -1 : 1, (corner & 2) == 0 ? -1 : 1, (corner & 4) == 0 ? -1 : 1);
                    Vector3 transformed = matrix.MultiplyPoint3x4(local.center + Vector3.Scale(local.extents, point));
                    if (!anyPart)
                    {
                        parsed = new Bounds(transformed, Vector3.zero);
                        anyPart = true;
                    }
                    else
                    {
                        parsed.Encapsulate(transformed);
                    }
                }
            }
            if (!anyPart)
            {
                return slot;
            }
            Vector3 size = parsed.size;
            // Takes the longest bounds axis as the shaft; ties prefer z, then y.
            int axis = size.z >= size.y && size.z >= size.x ? 2 : size.y >= size.x ? 1 : 0;
            Vector3 signed = Vector3.zero;
            // The sign is -1 when the maximum end lies farther from the origin, and FromToRotation
            // then turns that end downward. For example, min -0.2 and max 1.8 on z give -1, so the
            // 1.8 end becomes the base.
            signed[axis] = SpearPresentation.NativeHeadSign(parsed.min[axis], parsed.max[axis]);
            Quaternion alignment = Quaternion.FromToRotation(signed, Vector3.up);
            Vector3 baseCenter = parsed.center;
            // The base is the end that points down after alignment; it is moved onto the slot
            // origin below.
            baseCenter[axis] = signed[axis] > 0 ? parsed.min[axis] : parsed.max[axis];
            // Quality growth: a scaleByQuality of 0.1 at quality 3 gives 1.2, and the half-size
            // factor makes that 0.6.
            float scaleValue = 1 + item.m_shared.m_scaleByQuality * (item.m_quality - 1);
            geometry.localRotation = alignment;
            geometry.localScale = Vector3.one * (scaleValue * CarrierVisuals.SpearFraction);
            geometry.localPosition = -(alignment * baseCenter) * (scaleValue * CarrierVisuals.SpearFraction);
            return slot;
        }
    }

    internal static class SpearPresentation
    {
        /// <summary>
        /// Returns -1 when maximum is at least as far from zero as minimum, ties included, and 1
        /// otherwise.
        /// </summary>
        internal static float NativeHeadSign(float minimum, float maximum)
        {
            return Math.Abs(maximum) >= Math.Abs(minimum) ? -1f : 1f;
        }
    }
}
