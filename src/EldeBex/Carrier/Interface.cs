/*
 * Adds a three-slot panel beside the player's backpack in the inventory screen. It shows the
 * Items.Active inventory through a stock InventoryGrid and forwards clicks to private InventoryGui
 * handlers through reflection. Panel.Tick runs each frame from Plugin.Update. It rebuilds the
 * panel when the InventoryGui instance changes, then positions it, rebinds and redraws the grid,
 * and refreshes the shortcut labels after a config change. Drop is the DropItem prefix that limits
 * what may enter or leave carrier-owned inventories. CarrierPanelDrag moves the panel by its
 * header strip.
 */
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace EldeBex.Carrier;

internal static class Panel {
  static RectTransform panel;
  static InventoryGrid grid;
  static InventoryGui owner;
  static readonly Vector3[] corners = new Vector3[4];
  /// <summary>
  /// Non-null only while the header is being dragged; Position then uses it in place of the saved
  /// PanelPosition.
  /// </summary>
  internal static Vector2? PreviewOffset;
  /// <summary>
  /// Index i shows the shortcut from Plugin.Instance.Keys[i] and sits above grid column i.
  /// </summary>
  static readonly TMP_Text[] labels = new TMP_Text[3];
  static readonly MethodInfo Selected = AccessTools.Method(typeof(InventoryGui), "OnSelectedItem");
  static readonly MethodInfo Released = AccessTools.Method(typeof(InventoryGui), "OnReleasedItem");
  static readonly MethodInfo GuiUpdate = AccessTools.Method(typeof(InventoryGrid), "UpdateGui");
  static readonly FieldInfo InventoryField = AccessTools.Field(typeof(InventoryGrid), "m_inventory");
  static readonly FieldInfo DragField = AccessTools.Field(typeof(InventoryGui), "m_dragItem");
  /// <summary>
  /// Open-instance delegate to the private UpdateGui, so the per-frame redraw avoids reflection
  /// Invoke; the grid is passed as the first argument.
  /// </summary>
  static readonly Action<InventoryGrid, Player, ItemDrop.ItemData> UpdateGrid = (Action<InventoryGrid, Player, ItemDrop.ItemData>)GuiUpdate.CreateDelegate(typeof(Action<InventoryGrid, Player, ItemDrop.ItemData>));
  static readonly List<InventoryElement> elements = new(4);
  static readonly List<GameObject> bindings = new(4);
  static Inventory boundInventory;
  /// <summary>
  /// -1 never matches a real child count, so the first Tick after Create or Dispose rescans the
  /// elements.
  /// </summary>
  static int gridChildren = -1;

  static ConfigEntry<KeyboardShortcut>[] subscribedKeys;
  static void ShortcutChanged(object sender, EventArgs e) => labelsDirty = true;
  /// <summary>
  /// Starts true so the first Tick after Create fills the labels.
  /// </summary>
  static bool labelsDirty = true;

  internal static void Tick() {
    InventoryGui gui = InventoryGui.instance; Player player = Player.m_localPlayer;
    // The panel is hidden, not destroyed, whenever there is no GUI or player, the inventory is
    // closed, or no carrier is active.
    if (!gui || !player || !InventoryGui.IsVisible() || Items.Active == null) { if (panel) panel.gameObject.SetActive(false); return; }
    // Dispose runs first so the old panel object and key subscriptions are released before Create
    // subscribes again.
    if (owner != gui || !panel) { Dispose(); Create(gui); }
    panel.gameObject.SetActive(true);
    Position();
    // The private m_inventory field is written only when the active inventory reference changes.
    if (boundInventory != Items.Active.Inventory) { boundInventory = Items.Active.Inventory; InventoryField.SetValue(grid, boundInventory); }
    // The item held on the cursor, read from the private m_dragItem, is passed to the redraw.
    ItemDrop.ItemData dragged = DragField.GetValue(gui) as ItemDrop.ItemData;
    UpdateGrid(grid, player, dragged);
    // Child elements are rescanned only when the grid's child count changes or the cached binding
    // objects are gone.
    if (gridChildren != grid.transform.childCount || bindings.Count == 0 || !bindings[0]) {
      gridChildren = grid.transform.childCount; elements.Clear(); bindings.Clear();
      grid.GetComponentsInChildren(true, elements);
      foreach (InventoryElement element in elements) {
        Transform binding = element.transform.Find("binding");
        if (binding) bindings.Add(binding.gameObject);
      }
    }
    // Keeps each element's "binding" child hidden; it is checked on every tick.
    foreach (GameObject item in bindings) if (item && item.activeSelf) item.SetActive(false);
    if (labelsDirty) {
      for (int i = 0; i < 3; i++)
        labels[i].text = Plugin.Instance.Keys[i].Value.ToString().Replace("LeftAlt", "Alt").Replace("Alpha", "");
      labelsDirty = false;
    }
  }
  static void Position() {
    RectTransform gui = (RectTransform)panel.parent;
    // Prefers a panel named NordeTorPanel while it is shown, then the backpack background, then
    // the whole GUI rect.
    RectTransform anchor = gui.Find("NordeTorPanel") as RectTransform;
    if (!anchor || !anchor.gameObject.activeInHierarchy) anchor = gui.Find("Bkg") as RectTransform;
    if (!anchor) anchor = gui;
    anchor.GetWorldCorners(corners);
    // GetWorldCorners fills bottom-left, top-left, top-right, bottom-right, so index 2 is the
    // anchor's top-right, converted into the parent's local space.
    Vector3 topRight = gui.InverseTransformPoint(corners[2]);
    Vector2 offset = PreviewOffset ?? Plugin.Instance.PanelPosition.Value;
    // Example: top-right (300, 200) with the default offset (42.75, -94.5) gives (354.75, 105.5).
    // With pivot (0, 1) that point is the panel's top-left corner.
    panel.localPosition = new(topRight.x + 12f + offset.x, topRight.y + offset.y, 0);
  }
  static RectTransform Rect(string name, Transform parent) {
    // Copies the parent's layer so the new object renders with the rest of the GUI.
    RectTransform value = new GameObject(name, typeof(RectTransform)) { layer = parent.gameObject.layer }.transform as RectTransform;
    value.SetParent(parent, false);
    return value;
  }
  static void Create(InventoryGui gui) {
    owner = gui; labelsDirty = true;
    subscribedKeys = Plugin.Instance.Keys;
    // Each shortcut's SettingChanged marks the labels dirty; Dispose removes these handlers.
    foreach (var key in subscribedKeys) key.SettingChanged += ShortcutChanged;
    InventoryGrid backpack = (InventoryGrid)AccessTools.Field(typeof(InventoryGui), "m_playerGrid").GetValue(gui);
    Component canvas = (Component)AccessTools.Field(typeof(InventoryGui), "m_player").GetValue(gui);
    panel = Rect("NordeTorCarrierPanel", canvas.transform);
    panel.anchorMin = panel.anchorMax = new(0.5f, 0.5f); panel.pivot = new(0, 1);
    Image panelImage = panel.gameObject.AddComponent<Image>();
    // The backpack background's image settings are copied when a "Bkg" child exists; otherwise the
    // plain Image is kept.
    Image backpackImage = canvas.transform.Find("Bkg")?.GetComponent<Image>();
    if (backpackImage) {
      panelImage.sprite = backpackImage.sprite; panelImage.overrideSprite = backpackImage.overrideSprite; panelImage.material = backpackImage.material; panelImage.color = backpackImage.color; panelImage.type = backpackImage.type; panelImage.pixelsPerUnitMultiplier = backpackImage.pixelsPerUnitMultiplier;
    }
    // The background ignores raycasts so it does not catch clicks meant for the slots.
    panelImage.raycastTarget = false;
    float space = (float)AccessTools.Field(typeof(InventoryGrid), "m_elementSpace").GetValue(backpack);
    // A spacing under 10 falls back to 70.
    if (space < 10f) space = 70f;
    // Three columns plus a 10-unit margin on each side, and one row plus 44 for the header and
    // padding. With space 70 that is 230 by 114.
    panel.sizeDelta = new(space * 3 + 20, space + 44);
    RectTransform drag = Rect("MoveCarrierPanel", panel);
    drag.pivot = new(0, 1); drag.anchorMin = drag.anchorMax = new(0, 1); drag.sizeDelta = new(panel.sizeDelta.x, 28);
    // A clear image with raycastTarget gives the header strip a surface for pointer and drag
    // events.
    Image dragImage = drag.gameObject.AddComponent<Image>(); dragImage.color = Color.clear; dragImage.raycastTarget = true;
    drag.gameObject.AddComponent<CarrierPanelDrag>();
    RectTransform slots = Rect("CarrierArrowSlots", panel);
    slots.pivot = new(0, 1); slots.anchorMin = slots.anchorMax = new(0, 1); slots.anchoredPosition = new(10, -30); slots.sizeDelta = new(space * 3, space);
    grid = slots.gameObject.AddComponent<InventoryGrid>();
    // Copies these fields from the backpack grid so the carrier cells use the same prefab,
    // spacing, tooltip anchor and food colours.
    foreach (string field in new[] { "m_elementPrefab", "m_elementSpace", "m_uiGroup", "m_tooltipAnchor", "m_foodEitrColor", "m_foodHealthColor", "m_foodStaminaColor" })
      AccessTools.Field(typeof(InventoryGrid), field).SetValue(grid, AccessTools.Field(typeof(InventoryGrid), field).GetValue(backpack));
    // Elements are created under the slots rect, which starts 30 units below the top, under the
    // header.
    AccessTools.Field(typeof(InventoryGrid), "m_gridRoot").SetValue(grid, slots);
    grid.m_onSelected = OnSelected;
    // Right-clicking an occupied cell selects that column's slot.
    grid.m_onRightClick = (_, item, pos) => { if (item != null) Items.Select(pos.x); };
    grid.m_onReleased = (selected, item, pos) => {
      // A release with no grid is forwarded to OnReleasedItem with null grid and item.
      if (!selected) { Released.Invoke(owner, new object[] { null, null, pos }); return; }
      // A release over the grid counts as a Select click only while something is held on the
      // cursor, so the held item is placed.
      if (DragField.GetValue(owner) != null) OnSelected(selected, item, pos, InventoryGrid.Modifier.Select);
    };
    // Any item may receive a drag onto it; Drop decides what is allowed.
    grid.CanDropDragOntoItem = item => true;
    TMP_FontAsset font = null;
    // Uses the first font found on any text under the GUI, then the TMP default.
    foreach (TMP_Text text in gui.GetComponentsInChildren<TMP_Text>(true)) if (text.font) { font = text.font; break; }
    if (!font) font = TMP_Settings.defaultFontAsset;
    for (int i = 0; i < 3; i++) {
      RectTransform slot = Rect("Shortcut" + i, panel);
      // Label i sits at x = 10 + i × space, over column i, inside the 28-unit header strip.
      slot.pivot = new(0, 1); slot.anchorMin = slot.anchorMax = new(0, 1); slot.anchoredPosition = new(10 + i * space, -4); slot.sizeDelta = new(space, 24);
      TextMeshProUGUI number = slot.gameObject.AddComponent<TextMeshProUGUI>();
      if (font) number.font = font;
      number.fontSize = 15; number.color = Color.white; number.alignment = TextAlignmentOptions.Center; number.raycastTarget = false;
      labels[i] = number;
    }
  }
  /// <summary>
  /// With nothing held, a Move-modifier click on an item moves it into the player's inventory. A
  /// held item that fails Items.Spear is ignored. Everything else goes to
  /// InventoryGui.OnSelectedItem.
  /// </summary>
  static void OnSelected(InventoryGrid selected, ItemDrop.ItemData item, Vector2i pos, InventoryGrid.Modifier modifier) {
    if (Items.Active == null) return;
    ItemDrop.ItemData dragged = DragField.GetValue(owner) as ItemDrop.ItemData;
    if (dragged == null && modifier == InventoryGrid.Modifier.Move && item != null) {
      Player.m_localPlayer.GetInventory().MoveItemToThis(Items.Active.Inventory, item);
      return;
    }
    if (dragged != null && !Items.Spear(dragged)) return;
    Selected.Invoke(owner, new object[] { selected, item, pos, modifier });
  }

  /// <summary>
  /// DropItem prefix: __0 is the source inventory, __1 the moved item and __3 the target cell.
  /// Returning false with __result false skips the original. An item enters a carrier-owned
  /// inventory only if it passes Items.Spear and lands in row 0, columns 0–2, so (3, 0) is
  /// rejected. An item leaving one may only swap with a target item that passes Items.Spear.
  /// </summary>
  internal static bool Drop(InventoryGrid __instance, Inventory __0, ItemDrop.ItemData __1, int __2, Vector2i __3, ref bool __result) {
    Inventory target = __instance.GetInventory();
    ItemDrop.ItemData existing = target.GetItemAt(__3.x, __3.y);
    if (Items.Owned(target) && (!Items.Spear(__1) || __3.y != 0 || __3.x < 0 || __3.x >= 3)) { __result = false; return false; }
    if (Items.Owned(__0) && existing != null && !Items.Spear(existing)) { __result = false; return false; }
    return true;
  }

  /// <summary>
  /// Each step checks for null, so it can run before anything is built; Tick and Plugin.OnDestroy
  /// both call it.
  /// </summary>
  internal static void Dispose() {
    if (subscribedKeys != null) foreach (var key in subscribedKeys) key.SettingChanged -= ShortcutChanged;
    subscribedKeys = null;
    if (panel) UnityEngine.Object.Destroy(panel.gameObject);
    panel = null; grid = null; owner = null; PreviewOffset = null; boundInventory = null; gridChildren = -1; bindings.Clear(); elements.Clear(); labelsDirty = true;
  }
}

/// <summary>
/// Points are measured in the panel's parent, since this object is a child of the panel. Example:
/// saved offset (42.75, -94.5) and a pointer move of (10, -5) preview (52.75, -99.5). The config is
/// written only when the drag ends.
/// </summary>
internal sealed class CarrierPanelDrag : MonoBehaviour, IBeginDragHandler, IDragHandler, IEndDragHandler {
  Vector2 start, offset;
  public void OnBeginDrag(PointerEventData e) {
    RectTransformUtility.ScreenPointToLocalPointInRectangle((RectTransform)transform.parent.parent, e.position, e.pressEventCamera, out start);
    offset = Plugin.Instance.PanelPosition.Value;
  }
  public void OnDrag(PointerEventData e) {
    if (RectTransformUtility.ScreenPointToLocalPointInRectangle((RectTransform)transform.parent.parent, e.position, e.pressEventCamera, out Vector2 point))
      Panel.PreviewOffset = offset + point - start;
  }
  public void OnEndDrag(PointerEventData e) {
    if (Plugin.Instance && Panel.PreviewOffset.HasValue) Plugin.Instance.PanelPosition.Value = Panel.PreviewOffset.Value;
    Panel.PreviewOffset = null;
  }
}
