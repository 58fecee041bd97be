/*
 * Shows a quiver model on each player's backpack and mirrors the stored arrows, and adds a
 * three-slot quiver grid to the inventory screen. Reconcile attaches a QuiverRig to every backpack
 * root. Each rig's LateUpdate poses the model and fills its arrows, from Items.Active for the
 * local player and from ZDO slot names and counts for remote players. Panel builds an
 * InventoryGrid beside the backpack panel and points it at Items.Active.Inventory. Clicks and
 * drops go through InventoryGui's private handlers by reflection, and Drop filters what may enter
 * a quiver. QuiverPanelDrag moves the panel by a preview offset and saves it to config when the
 * drag ends.
 */
using HarmonyLib;
using EldeBex;
using UnityEngine;
using UnityEngine.UI;

namespace NordeTor.Quiver
{
    /// <summary>
    /// Makes LateUpdate run after scripts with a lower execution-order value.
    /// </summary>
    [DefaultExecutionOrder(3200)]
    internal sealed class QuiverRig : MonoBehaviour
    {
        private Player owner;
        private Transform root;
        private Transform model;
        private StoredArrowVisuals arrows;
        private float next;
        /// <summary>
        /// Maps points from the backpack root's local space into the mount's local space; it is
        /// computed once, when the model is created.
        /// </summary>
        private Matrix4x4 bodyToMount;
        private readonly string[] remoteNames = new string[3];
        /// <summary>
        /// Last slot state applied for a remote player; -1 never equals a clamped count of 0 to 3,
        /// so the first poll always updates.
        /// </summary>
        private readonly int[] remoteCounts = { -1, -1, -1 };
        private ZNetView view;
        /// <summary>
        /// ObjectDB the caches were filled against; a new instance clears them.
        /// </summary>
        private ObjectDB remoteDB;

        /// <summary>
        /// The GetComponent check keeps one rig per backpack root, so calling this every second
        /// adds rigs only to new backpacks; players without a pack root are skipped.
        /// </summary>
        internal static void Reconcile()
        {
            foreach (Player p in Player.GetAllPlayers())
            {
                Transform backpackRoot=BackpackBridge.GetPackRoot(p);
                if (backpackRoot!=null&&!backpackRoot.GetComponent<QuiverRig>()) { QuiverRig q=backpackRoot.gameObject.AddComponent<QuiverRig>();q.owner=p; q.root=backpackRoot; q.view=p.GetComponent<ZNetView>(); }
            }
        }

        private void LateUpdate()
        {
            if (!owner || !Plugin.Instance) return;
            if (!view) view=owner.GetComponent<ZNetView>();
            ZDO z=view?view.GetZDO():null;
            // The local player shows the quiver whenever an active quiver exists; a remote player
            // needs a ZDO with the visibility flag set.
            bool visible=owner==Player.m_localPlayer?Items.Active!=null:z!=null&&z.GetBool("NordeTor.Quiver.Visible.v1");
            // Hiding only deactivates the model, which is kept and reused.
            if(!visible){if(model&&model.gameObject.activeSelf)model.gameObject.SetActive(false);return;}
            if (!model)
            {
                // Uses the first transform named BackpackSpring anywhere under root, else root
                // itself; when mount is root, bodyToMount is the identity and the pose applies
                // unchanged.
                Transform mount=Find(root,"BackpackSpring")??root;
                bodyToMount=mount.worldToLocalMatrix*root.localToWorldMatrix;
                model=Model.Create(mount);
                arrows=model.gameObject.AddComponent<StoredArrowVisuals>();
            }
            if (!model.gameObject.activeSelf) model.gameObject.SetActive(true);
            Plugin plugin=Plugin.Instance;ApprovedFit.Pose pose=ApprovedFit.For("Quiver");
            // The pose position and rotation pass through bodyToMount, while scale is applied
            // directly in mount space.
            model.localPosition = bodyToMount.MultiplyPoint3x4(pose.Position);
            // The rotation is taken out of bodyToMount; scale is uniform, from pose.Scale.
            model.localRotation = bodyToMount.rotation * Quaternion.Euler(pose.Rotation); model.localScale = Vector3.one * pose.Scale;
            arrows.MotionEnabled = plugin.Sway.Value;
            // The local rig binds the live quiver inventory and skips the ZDO polling below.
            if (owner == Player.m_localPlayer) { arrows.BindInventory(Items.Active.Inventory); return; }
            if (z != null && Time.unscaledTime >= next)
            {
                // Remote slot polling runs at most every 0.2 s.
                next = Time.unscaledTime + .2f;
                // After an ObjectDB change every cached slot is reset, so each one is resolved
                // again against the new database.
                if(remoteDB!=ObjectDB.instance)
                {
                    for(int j=0;j<3;j++)
                    {
                        remoteNames[j]=null;
                        remoteCounts[j]=-1;
                    }
                    remoteDB=ObjectDB.instance;
                }
                for (int i = 0; i < 3; ++i)
                {
                    string name = z.GetString(Items.NetSlots[i], "");
                    // The stored count is clamped to 0..3, e.g. 7 becomes 3 and -2 becomes 0.
                    int count=Mathf.Clamp(z.GetInt(Items.NetCounts[i],0),0,3);
                    ObjectDB database=ObjectDB.instance;
                    bool changedName=remoteDB!=database||remoteNames[i]!=name;
                    if(changedName||remoteCounts[i]!=count)
                    {
                        GameObject prefab = database?database.GetItemPrefab(name):null;
                        // The stack count is set on the result of Clone, not on the prefab's
                        // m_itemData.
                        ItemDrop.ItemData arrow = prefab != null ? prefab.GetComponent<ItemDrop>()?.m_itemData.Clone() : null;
                        if (arrow != null) arrow.m_stack = count;
                        arrows.SetSlot(i, arrow);
                        // A non-empty name with no resolvable prefab leaves the cache unchanged,
                        // so the next poll tries again; an empty name clears the slot and is
                        // cached.
                        if (!string.IsNullOrEmpty(name) && arrow == null) continue;

                        remoteNames[i] = name;
                        remoteCounts[i] = count;
                    }
                }
            }
        }

        /// <summary>
        /// Searches root and its active descendants and returns the first transform whose name
        /// matches.
        /// </summary>
        private static Transform Find(Transform root, string name)
        {
            foreach (Transform t in root.GetComponentsInChildren<Transform>())
                if (t.name == name) return t;
            return null;
        }

        private void OnDestroy()
        {
            // Destroy is deferred to the end of the frame, so SetActive(false) hides the model at
            // once.
            if (model) { model.gameObject.SetActive(false); Destroy(model.gameObject); }
        }

        internal static void DisposeAll()
        {
            // Includes inactive rigs; destroying a rig runs its OnDestroy, which destroys the
            // model.
            foreach (QuiverRig rig in FindObjectsByType<QuiverRig>(FindObjectsInactive.Include, FindObjectsSortMode.None))
            {
                if (rig.model) rig.model.gameObject.SetActive(false);
                Destroy(rig);
            }
        }
    }

    /// <summary>
    /// Static state for one quiver panel at a time, rebuilt when InventoryGui changes and torn down
    /// by Dispose.
    /// </summary>
    internal static class Panel
    {
        private static readonly Vector3[] corners = new Vector3[4];
        private static RectTransform panel;
        private static InventoryGrid grid;
        private static readonly TMPro.TMP_Text[] labels = new TMPro.TMP_Text[3];
        private static InventoryGui owner;
        /// <summary>
        /// Set while the header is dragged and used by Position instead of the saved offset.
        /// </summary>
        internal static Vector2? PreviewOffset;
        private static Inventory boundInventory;
        private static readonly System.Reflection.MethodInfo Selected = AccessTools.Method(typeof(InventoryGui), "OnSelectedItem");
        private static readonly System.Reflection.MethodInfo Released = AccessTools.Method(typeof(InventoryGui), "OnReleasedItem");
        private static readonly System.Reflection.MethodInfo GuiUpdate = AccessTools.Method(typeof(InventoryGrid), "UpdateGui");
        private static readonly System.Reflection.FieldInfo InventoryField = AccessTools.Field(typeof(InventoryGrid), "m_inventory");
        private static readonly System.Reflection.FieldInfo DragField = AccessTools.Field(typeof(InventoryGui), "m_dragItem");
        /// <summary>
        /// Open-instance delegate over InventoryGrid.UpdateGui, called every frame without
        /// reflection Invoke.
        /// </summary>
        private static readonly System.Action<InventoryGrid,Player,ItemDrop.ItemData> UpdateGrid = (System.Action<InventoryGrid,Player,ItemDrop.ItemData>)GuiUpdate.CreateDelegate(typeof(System.Action<InventoryGrid,Player,ItemDrop.ItemData>));
        private static readonly System.Collections.Generic.List<InventoryElement> elements = new System.Collections.Generic.List<InventoryElement>(3);
        private static readonly System.Collections.Generic.List<GameObject> bindings = new System.Collections.Generic.List<GameObject>(3);
        /// <summary>
        /// -1 forces the first Tick to scan the grid's elements.
        /// </summary>
        private static int gridChildren = -1;
        private static bool labelsDirty = true;
        private static bool lastBetterArchery;
        private static BepInEx.Configuration.ConfigEntry<BepInEx.Configuration.KeyboardShortcut>[] subscribedBindings;

        private static void ShortcutChanged(object sender, System.EventArgs e) { labelsDirty = true; }

        /// <summary>
        /// Shows "Storage n" while ArcheryFeatures.BetterArcheryLoaded; otherwise shortens LeftAlt
        /// to Alt and drops Alpha from the shortcut text.
        /// </summary>
        internal static string SlotLabel(int slot)
        {
            return ArcheryFeatures.BetterArcheryLoaded
                ? "Storage " + (slot + 1)
                : Plugin.Instance.Keys[slot].Value.ToString().Replace("LeftAlt", "Alt").Replace("Alpha", "");
        }

        internal static void Tick()
        {
            InventoryGui gui=InventoryGui.instance;Player player=Player.m_localPlayer;
            // Without a GUI, a local player, a visible inventory and an active quiver, the panel
            // is hidden and nothing else runs.
            if (!(gui!=null&&(bool)player&&InventoryGui.IsVisible()&&Items.Active!=null)){if(panel)panel.gameObject.SetActive(false);return;}
            // Rebuilds when the InventoryGui instance changes or the panel has been destroyed.
            if (owner != gui || !panel) { Dispose(); Create(gui); }
            panel.gameObject.SetActive(true);
            Position();
            // The grid's private inventory field is swapped only when the active quiver changes.
            if(boundInventory!=Items.Active.Inventory){boundInventory=Items.Active.Inventory;InventoryField.SetValue(grid,boundInventory);}
            object dragObject = DragField.GetValue(gui);
            UpdateGrid(grid,player,dragObject as ItemDrop.ItemData);
            // Rescans the elements' binding children when the grid's child count changes or a
            // cached binding is gone.
            if (gridChildren != grid.transform.childCount || bindings.Count == 0 || !bindings[0])
            {
                gridChildren = grid.transform.childCount; elements.Clear(); bindings.Clear();
                grid.GetComponentsInChildren(true, elements);
                foreach (InventoryElement e in elements) { Transform b = e.transform.Find("binding"); if (b) bindings.Add(b.gameObject); }
            }
            // The binding objects are switched off again each frame after UpdateGrid.
            foreach (GameObject b in bindings) if (b && b.activeSelf) b.SetActive(false);
            bool betterArchery=ArcheryFeatures.BetterArcheryLoaded;
            // Labels refresh after a shortcut change event, or when the archery flag flips.
            if (labelsDirty || lastBetterArchery != betterArchery)
            {
                for (int i = 0; i < 3; ++i) labels[i].text = SlotLabel(i);
                lastBetterArchery = betterArchery; labelsDirty = false;
            }
        }

        /// <summary>
        /// Anchors the panel to corner 2 (top-right) of NordeTorPanel if it is active, else Bkg,
        /// else the backpack; e.g. corner (200,150) with the default offset (48,-108.75) gives
        /// (260,41.25).
        /// </summary>
        private static void Position()
        {
            RectTransform backpack=(RectTransform)panel.parent;
            RectTransform corner=backpack.Find("NordeTorPanel") as RectTransform;
            if (corner == null || !corner.gameObject.activeInHierarchy) corner=backpack.Find("Bkg") as RectTransform;
            if (corner == null) corner=backpack;
            corner.GetWorldCorners(corners);
            Vector3 o = backpack.InverseTransformPoint(corners[2]);
            Vector2 offset=PreviewOffset??Plugin.Instance.PanelPosition.Value;
            panel.localPosition = new Vector3(o.x + 12f + offset.x, o.y + offset.y, 0f);
        }

        private static RectTransform Rect(string name, Transform parent)
        {
            // Copies the parent's layer so new UI lives on the same layer.
            GameObject g = new GameObject(name, typeof(RectTransform)) { layer = parent.gameObject.layer };
            RectTransform r = (RectTransform)g.transform; r.SetParent(parent, false); return r;
        }

        private static void Create(InventoryGui gui)
        {
            // Subscribes to the key entries' SettingChanged events; Dispose unsubscribes the same
            // array.
            owner = gui;labelsDirty=true;subscribedBindings=Plugin.Instance.Keys;
            foreach (BepInEx.Configuration.ConfigEntry<BepInEx.Configuration.KeyboardShortcut> key in subscribedBindings)key.SettingChanged += ShortcutChanged;
            InventoryGrid source = (InventoryGrid)AccessTools.Field(typeof(InventoryGui), "m_playerGrid").GetValue(gui);
            Component player = (Component)AccessTools.Field(typeof(InventoryGui), "m_player").GetValue(gui);
            // Parented to InventoryGui's m_player transform, which Position treats as the
            // backpack.
            panel = Rect("NordeTorQuiverPanel", player.transform);
            panel.anchorMin = panel.anchorMax = new Vector2(.5f, .5f); panel.pivot = new Vector2(0, 1);
            Image panelImage = panel.gameObject.AddComponent<Image>();
            Image inventoryImage = player.transform.Find("Bkg")?.GetComponent<Image>();
            if (inventoryImage)
            {
                panelImage.sprite = inventoryImage.sprite; panelImage.overrideSprite = inventoryImage.overrideSprite;
                panelImage.material = inventoryImage.material; panelImage.color = inventoryImage.color;
                panelImage.type = inventoryImage.type; panelImage.pixelsPerUnitMultiplier = inventoryImage.pixelsPerUnitMultiplier;
            }
            panelImage.raycastTarget = false;
            float space = (float)AccessTools.Field(typeof(InventoryGrid), "m_elementSpace").GetValue(source);
            // Falls back to 70 when m_elementSpace is under 10; with 70 the panel is 230 by 114.
            if (space < 10f) space = 70f; panel.sizeDelta = new Vector2(space * 3f + 20f, space + 44f);
            RectTransform header = Rect("MoveQuiverPanel", panel);
            // A 28-high clear header takes pointer events for dragging; the panel image does not.
            header.pivot = new Vector2(0, 1);header.anchorMin=header.anchorMax=new Vector2(0,1);header.sizeDelta=new Vector2(panel.sizeDelta.x,28);
            Image headerImage=header.gameObject.AddComponent<Image>();headerImage.color=Color.clear;headerImage.raycastTarget=true;
            header.gameObject.AddComponent<QuiverPanelDrag>();
            RectTransform gridRect = Rect("QuiverArrowSlots", panel); gridRect.pivot = new Vector2(0, 1);gridRect.anchorMin=gridRect.anchorMax=new Vector2(0,1);
            gridRect.anchoredPosition = new Vector2(10, -30); gridRect.sizeDelta = new Vector2(space * 3f, space);
            grid = gridRect.gameObject.AddComponent<InventoryGrid>();
            // Copies these settings from the player grid so the quiver slots look the same.
            foreach (string n in new[] { "m_elementPrefab", "m_elementSpace", "m_uiGroup", "m_tooltipAnchor", "m_foodEitrColor", "m_foodHealthColor", "m_foodStaminaColor" })
                AccessTools.Field(typeof(InventoryGrid), n).SetValue(grid, AccessTools.Field(typeof(InventoryGrid), n).GetValue(source));
            AccessTools.Field(typeof(InventoryGrid), "m_gridRoot").SetValue(grid, gridRect);
            grid.m_onSelected = OnSelected;
            // Right-clicking an occupied slot equips the arrows in column pos.x.
            grid.m_onRightClick = (_, item, pos) => { if (item != null) Items.Select(pos.x); };
            // Released over a grid, the drop completes only if an item is being dragged; released
            // elsewhere, it goes to InventoryGui.OnReleasedItem with a null grid and item.
            grid.m_onReleased = (g, item, pos) => { if (g) { if (DragField.GetValue(owner) != null) OnSelected(g, item, pos, InventoryGrid.Modifier.Select); } else Released.Invoke(owner, new object[] { null, null, pos }); };
            // Any drop onto an item is allowed here; OnSelected and Drop do the filtering.
            grid.CanDropDragOntoItem = item => true;
            // Uses the first TMP font found under the GUI, else the TMP default font asset.
            TMPro.TMP_FontAsset font = null;foreach(TMPro.TMP_Text text in gui.GetComponentsInChildren<TMPro.TMP_Text>(true)){if(text.font){font=text.font;break;}}
            if(!font)font=TMPro.TMP_Settings.defaultFontAsset;
            for (int i = 0; i < 3; ++i)
            {
                RectTransform labelRect = Rect("Shortcut" + i, panel);
                labelRect.pivot = new Vector2(0, 1);
                labelRect.anchorMin=labelRect.anchorMax=new Vector2(0,1);
                // Label i sits above column i: x = 10 + i*space, matching the grid's offset of 10.
                labelRect.anchoredPosition = new Vector2(10 + i * space, -4);
                labelRect.sizeDelta = new Vector2(space, 24);
                TMPro.TextMeshProUGUI labelText= labelRect.gameObject.AddComponent<TMPro.TextMeshProUGUI>();
                if(font)labelText.font=font;
                labelText.fontSize=15;
                labelText.color=Color.white;
                labelText.alignment=TMPro.TextAlignmentOptions.Center;
                labelText.raycastTarget=false;
                labels[i]=labelText;
            }
        }

        /// <summary>
        /// A move-modifier click with nothing dragged sends the item to the player's inventory; a
        /// dragged non-arrow is refused; everything else goes to InventoryGui.OnSelectedItem.
        /// </summary>
        private static void OnSelected(InventoryGrid selected, ItemDrop.ItemData item, Vector2i pos, InventoryGrid.Modifier modifier)
        {
            if (Items.Active == null) return;
            ItemDrop.ItemData drag = DragField.GetValue(owner) as ItemDrop.ItemData;
            if (drag == null && modifier == InventoryGrid.Modifier.Move && item != null) { Player.m_localPlayer.GetInventory().MoveItemToThis(Items.Active.Inventory, item); return; }
            if (drag != null && !Items.Arrow(drag)) return;
            Selected.Invoke(owner, new object[] { selected, item, pos, modifier });
        }

        /// <summary>
        /// Written as a Harmony prefix: returning false with __result false skips the original and
        /// reports failure. An owned target takes only arrows in row 0, columns 0 to 2. An item
        /// from an owned source cannot land on a non-arrow.
        /// </summary>
        internal static bool Drop(InventoryGrid __instance, Inventory __0, ItemDrop.ItemData __1, int __2, Vector2i __3, ref bool __result)
        {
            Inventory target = __instance.GetInventory();
            if (Items.Owned(target) && (!Items.Arrow(__1) || __3.y != 0 || __3.x < 0 || __3.x >= 3)) { __result = false; return false; }
            if (Items.Owned(__0))
            {
                ItemDrop.ItemData existing = target.GetItemAt(__3.x, __3.y);
                if (existing != null && !Items.Arrow(existing)) { __result = false; return false; }
            }
            return true;
        }

        internal static void Dispose()
        {
            // Unsubscribes the exact array saved by Create.
            if(subscribedBindings!=null)foreach(BepInEx.Configuration.ConfigEntry<BepInEx.Configuration.KeyboardShortcut> key in subscribedBindings)key.SettingChanged-=ShortcutChanged;
            subscribedBindings=null;
            if (panel) Object.Destroy(panel.gameObject);
            // Resets all cached state so the next Tick rebuilds everything.
            panel = null; grid = null; owner = null; PreviewOffset = null;boundInventory=null;gridChildren=-1;bindings.Clear();elements.Clear();labelsDirty=true;
        }
    }

    /// <summary>
    /// Measures pointer positions in the panel parent's space; the preview is the saved offset plus
    /// the pointer's movement, e.g. start (100,50), now (130,40) and saved (48,-108.75) give
    /// (78,-118.75).
    /// </summary>
    internal sealed class QuiverPanelDrag : MonoBehaviour, UnityEngine.EventSystems.IBeginDragHandler,
        UnityEngine.EventSystems.IDragHandler, UnityEngine.EventSystems.IEndDragHandler
    {
        private Vector2 start, offset;

        public void OnBeginDrag(UnityEngine.EventSystems.PointerEventData e)
        {
            RectTransformUtility.ScreenPointToLocalPointInRectangle((RectTransform)transform.parent.parent, e.position, e.pressEventCamera, out start);
            offset = Plugin.Instance.PanelPosition.Value;
        }

        public void OnDrag(UnityEngine.EventSystems.PointerEventData e)
        {
            if (RectTransformUtility.ScreenPointToLocalPointInRectangle((RectTransform)transform.parent.parent, e.position, e.pressEventCamera, out Vector2 now))
                Panel.PreviewOffset = offset + now - start;
        }

        public void OnEndDrag(UnityEngine.EventSystems.PointerEventData e)
        {
            // Config is written once per drag, when it ends.
            if (Plugin.Instance && Panel.PreviewOffset.HasValue) Plugin.Instance.PanelPosition.Value = Panel.PreviewOffset.Value;
            Panel.PreviewOffset = null;
        }
    }
}
