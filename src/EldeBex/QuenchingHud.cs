/*
 * Shows a small panel beside Valheim's hotkey bar with quenching progress for the equipped weapon
 * and, for round or kite shields, the left-hand shield. Initialize binds two config entries, and
 * Tick is then called repeatedly: it handles the toggle key and hiding on every call but refreshes
 * the panel at most once per 0.2 seconds of unscaled time. The panel is built lazily by Create
 * under the hotkey bar, using a clone of a plain native text label so it shares the game's font,
 * and Position places it to the right of the bar's active elements. All state is static; Dispose
 * destroys the panel and resets the caches, so the next refresh builds it again.
 */
using System;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;

namespace EldeBex;

internal static class QuenchingHud
{
    // Match Valheim's native shortcut Panel so both panels start at the same
    // wall and have identical apparent dimensions under the same GUI scale.
    private static readonly FieldInfo Elements = AccessTools.Field(typeof(HotkeyBar), "m_elements");
    private static readonly FieldInfo ElementObject = AccessTools.Field(
        typeof(HotkeyBar).GetNestedType("ElementData", BindingFlags.Public | BindingFlags.NonPublic), "m_go");
    private static readonly FieldInfo LeftItem = AccessTools.Field(typeof(Humanoid), "m_leftItem");
    /// <summary>
    /// Buffer reused by GetWorldCorners so Position allocates no array for each element.
    /// </summary>
    private static readonly Vector3[] Corners = new Vector3[4];
    /// <summary>
    /// Panel width in the bar's local units, also used as the wrap width when measuring text
    /// height.
    /// </summary>
    private const float Width = 400f;
    // Horizontal hotkey-root units at Valheim's halved canvas scale; matches
    // the native shortcut padding so both boxes have the same screen gap.
    private const float RightGap = 24f;
    private static ConfigEntry<bool> showTracker;
    private static ConfigEntry<KeyboardShortcut> toggleKey;
    /// <summary>
    /// Fallback visibility flag, used only while showTracker is null, that is before Initialize has
    /// bound the config.
    /// </summary>
    private static bool shown = true;
    private static Hud owner;
    private static HotkeyBar bar;
    private static RectTransform panel;
    private static TextMeshProUGUI text;
    /// <summary>
    /// Unscaled time before which Tick skips the throttled refresh work.
    /// </summary>
    private static float next;
    /// <summary>
    /// Values last applied to the panel; Tick re-measures only when one of them differs, and the -1
    /// sentinels force a measure after Dispose.
    /// </summary>
    private static string lastText;
    private static TMP_FontAsset lastFont;
    private static float lastFontSize = -1f;
    private static float lastWidth = -1f;
    /// <summary>
    /// Modifiers that must not be held unless they are part of the shortcut, so TogglePressed
    /// accepts only the exact key combination.
    /// </summary>
    private static readonly KeyCode[] ModifierKeys =
    [
        KeyCode.LeftShift, KeyCode.RightShift,
        KeyCode.LeftAlt, KeyCode.RightAlt,
        KeyCode.LeftControl, KeyCode.RightControl,
        KeyCode.LeftCommand, KeyCode.RightCommand,
        KeyCode.LeftWindows, KeyCode.RightWindows,
        KeyCode.AltGr
    ];

    internal static void Initialize(ConfigFile settings)
    {
        showTracker = settings.Bind("Quenching.Interface", "ShowTracker", true,
            "Show the equipped weapon's quenching quest tracker. The toggle key saves this preference.");
        toggleKey = settings.Bind("Quenching.Interface", "ToggleTrackerKey",
            new KeyboardShortcut(KeyCode.N),
            "Show or hide the quenching tracker during gameplay. Does not affect quest progress.");
        // Seeds the fallback flag from the saved preference.
        shown = showTracker.Value;
        lastToggleFrame = -1;
    }

    /// <summary>
    /// Frame on which the toggle last fired, so a second check within the same frame cannot flip it
    /// back.
    /// </summary>
    private static int lastToggleFrame = -1;

    private static bool TogglePressed()
    {
        // Falls back to N when Initialize has not run.
        var shortcut = toggleKey?.Value ?? new KeyboardShortcut(KeyCode.N);
        var input = BepInEx.UnityInput.Current;
        // A main key of None disables the toggle entirely.
        if (shortcut.MainKey == KeyCode.None || Time.frameCount == lastToggleFrame ||
            !input.GetKeyDown(shortcut.MainKey)) return false;
        foreach (var modifier in shortcut.Modifiers)
            if (!input.GetKey(modifier)) return false;
        // IsDown treats each additional held modifier as another shortcut,
        // so require the exact modifier set except the main key.
        foreach (var modifier in ModifierKeys)
            if (modifier != shortcut.MainKey && input.GetKey(modifier) &&
                !shortcut.Modifiers.Contains(modifier)) return false;
        lastToggleFrame = Time.frameCount;
        return true;
    }
    internal static void Tick()
    {
        if (Application.isBatchMode) return;
        var hud = Hud.instance;
        var player = Player.m_localPlayer;
        // The toggle counts only while the tracker could be visible, chat is not taking typing,
        // and the hotkey bar, once found, is active, so pressing the key while typing does
        // nothing.
        if (Visible(hud, player) &&
            (!Chat.instance || !Chat.instance.HasFocus()) && (!bar || bar.gameObject.activeInHierarchy) &&
            TogglePressed())
        {
            // Flips the stored config value rather than the local flag, so a change made in the
            // config is respected; for example, saved true becomes false and is written back.
            shown = !(showTracker?.Value ?? shown);
            if (showTracker != null) showTracker.Value = shown;
        }
        // These visibility checks run on every call so the panel hides at once; only the rebuild
        // and text refresh below are throttled.
        if (!(showTracker?.Value ?? shown)) { Hide(); return; }
        if (!Visible(hud, player)) { Hide(); return; }
        if (Time.unscaledTime < next) return;
        next = Time.unscaledTime + .2f;
        // Rebuilds when the Hud instance changed or the bar or panel was destroyed, which Unity's
        // overloaded bool reports as false.
        if (owner != hud || !bar || !panel)
        {
            Dispose();
            // Dispose zeroes next, so it is set again here to keep a failed Create from being
            // retried every frame.
            next = Time.unscaledTime + .2f;
            if (!Create(hud)) return;
        }
        if (!bar.gameObject.activeInHierarchy) { Hide(); return; }
        // Uses a checkmark only when the cloned label's font has that glyph, otherwise a
        // plain-text marker; QuestText reads this static value when building lines.
        QuestText.CompletionMarker = text.font && text.font.HasCharacter('✓', false, false)
            ? "✓" : "[done]";
        var rightHand = player.GetCurrentWeapon();
        var primary = Quenching.View(rightHand);
        // The shield gets a second line only when it is a round or kite shield and is not the same
        // item as the right-hand weapon, which would repeat it.
        var shield = LeftItem.GetValue(player) as ItemDrop.ItemData;
        var shieldKind = WeaponQuality.Definition(shield)?.Kind;
        var secondary = shieldKind is "RoundShield" or "KiteShield" && shield != rightHand
            ? Quenching.View(shield) : string.Empty;
        // Joins the two views with a newline, or uses whichever one is non-empty.
        var combined = string.IsNullOrEmpty(primary) ? secondary
            : string.IsNullOrEmpty(secondary) ? primary : primary + "\n" + secondary;
        // Hides when there is nothing to show or no active bar element to anchor to.
        if (string.IsNullOrEmpty(combined) || !Position()) { Hide(); return; }
        var formatted = "<color=#CBB996><size=85%>Quenching the steel</size></color>\n" + combined;
        // Re-measures only when the text, font, font size or width changed, which avoids a
        // TextMeshPro layout pass on every refresh.
        if (lastText != formatted || lastFont != text.font ||
            lastFontSize != text.fontSize || lastWidth != Width || panel.sizeDelta.x != Width)
        {
            if (lastText != formatted) text.text = formatted;
            // Height is the wrapped text height plus 4, at least 62; a measured 40 gives 62, a
            // measured 90 gives 94.
            panel.sizeDelta = new Vector2(Width,
                Mathf.Max(62f, text.GetPreferredValues(formatted, Width, float.PositiveInfinity).y + 4f));
            lastText = formatted;
            lastFont = text.font;
            lastFontSize = text.fontSize;
            lastWidth = Width;
        }
        if (!panel.gameObject.activeSelf) panel.gameObject.SetActive(true);
    }

    /// <summary>
    /// True only while the local player is alive and not teleporting, the HUD is shown, and no
    /// inventory, menu, map, text input, store, console, free-fly camera, build selector or radial
    /// menu is open.
    /// </summary>
    private static bool Visible(Hud hud, Player player) => hud && player && !player.IsDead() &&
        !player.IsTeleporting() && hud.IsVisible() && !Hud.IsUserHidden() &&
        hud.m_rootObject && hud.m_rootObject.activeInHierarchy &&
        !InventoryGui.IsVisible() && !Menu.IsVisible() && !Minimap.IsOpen() &&
        !TextInput.IsVisible() && !StoreGui.IsVisible() && !Console.IsVisible() &&
        !GameCamera.InFreeFly() && !Hud.IsPieceSelectionVisible() && !Hud.InRadial();

    private static bool Create(Hud hud)
    {
        if (!hud || !hud.m_rootObject) return false;
        // Includes inactive bars; keeps the last matching bar unless an active one is met first,
        // which ends the search.
        foreach (var candidate in hud.GetComponentsInChildren<HotkeyBar>(true))
            if (candidate.transform is RectTransform && candidate.transform.IsChildOf(hud.m_rootObject.transform))
            {
                bar = candidate;
                if (candidate.gameObject.activeInHierarchy) break;
            }
        if (!bar) return false;
        TextMeshProUGUI template = null;
        // Prefers a label inside the bar, then any label in the HUD, so the tracker takes on the
        // native font.
        foreach (var candidate in bar.GetComponentsInChildren<TextMeshProUGUI>(true))
            if (PlainNativeLabel(candidate)) { template = candidate; break; }
        if (!template)
            foreach (var candidate in hud.GetComponentsInChildren<TextMeshProUGUI>(true))
                if (PlainNativeLabel(candidate)) { template = candidate; break; }
        // Clears bar so no half-built state is left behind when no template label exists.
        if (!template) { bar = null; return false; }
        owner = hud;

        var root = new GameObject("EldeBexQuenchingTracker", typeof(RectTransform));
        root.layer = bar.gameObject.layer;
        panel = (RectTransform)root.transform;
        panel.SetParent(bar.transform, false);
        // Centre anchors with a top-left pivot let Position set localPosition in the bar's own
        // coordinates, which places the panel's top-left corner.
        panel.anchorMin = panel.anchorMax = new Vector2(.5f, .5f);
        panel.pivot = new Vector2(0f, 1f);
        panel.sizeDelta = new Vector2(Width, 100f);
        // Starts hidden until Tick has text and a position for it.
        root.SetActive(false);
        // ignoreLayout keeps any layout group on the bar from moving or resizing the panel; the
        // CanvasGroup below stops it taking clicks.
        root.AddComponent<LayoutElement>().ignoreLayout = true;
        var group = root.AddComponent<CanvasGroup>();
        group.interactable = false;
        group.blocksRaycasts = false;

        // The clone carries the template's font and material; its rect is then stretched to fill
        // the panel.
        var clone = UnityEngine.Object.Instantiate(template.gameObject, panel, false);
        clone.name = "EldeBexQuenchingText";
        clone.layer = root.layer;
        text = clone.GetComponent<TextMeshProUGUI>();
        var rect = (RectTransform)clone.transform;
        rect.anchorMin = Vector2.zero;
        rect.anchorMax = Vector2.one;
        rect.pivot = new Vector2(0f, 1f);
        rect.offsetMin = rect.offsetMax = Vector2.zero;
        rect.localScale = Vector3.one;
        rect.localRotation = Quaternion.identity;
        text.enabled = true; text.text = string.Empty; text.fontSize = 15f;
        text.enableAutoSizing = false; text.fontStyle = FontStyles.Normal;
        text.color = new Color(.91f, .89f, .84f, .94f);
        text.alignment = TextAlignmentOptions.TopLeft;
        text.textWrappingMode = TextWrappingModes.Normal;
        // Text may overflow the rect; Tick sizes the panel height to fit the text instead.
        text.overflowMode = TextOverflowModes.Overflow;
        text.raycastTarget = false;
        text.richText = true;
        text.margin = Vector4.zero;
        clone.SetActive(true);
        return true;
    }

    /// <summary>
    /// Accepts only a childless label with a font whose only components are RectTransform,
    /// CanvasRenderer and TextMeshProUGUI, so the clone brings no extra scripts; the name check
    /// skips the tracker's own text.
    /// </summary>
    private static bool PlainNativeLabel(TextMeshProUGUI candidate) => candidate &&
        candidate.font && candidate.transform.childCount == 0 &&
        candidate.gameObject.name != "EldeBexQuenchingText" &&
        candidate.GetComponents<Component>().All(component => component is RectTransform ||
            component is CanvasRenderer || component is TextMeshProUGUI);

    private static bool Position()
    {
        // Fails when the element list cannot be read, and Tick then hides the panel.
        if (Elements.GetValue(bar) is not System.Collections.IList elements) return false;
        var found = false; var right = float.NegativeInfinity; var top = float.NegativeInfinity;
        foreach (var item in elements)
        {
            if (ElementObject.GetValue(item) is not GameObject go || !go || !go.activeInHierarchy ||
                go.transform is not RectTransform element) continue;
            // Corners are converted into the bar's local space, the panel's parent space, and the
            // largest x and y give the right and top edges of all active elements.
            element.GetWorldCorners(Corners);
            for (var i = 0; i < 4; i++)
            {
                var local = bar.transform.InverseTransformPoint(Corners[i]);
                right = Mathf.Max(right, local.x);
                top = Mathf.Max(top, local.y);
            }
            found = true;
        }
        // For example, a rightmost corner at x 180 and a top at y 30 put the panel at (204, 30).
        if (found) panel.localPosition = new Vector3(right + RightGap, top, 0f);
        return found;
    }

    private static void Hide()
    {
        if (panel && panel.gameObject.activeSelf) panel.gameObject.SetActive(false);
    }

    /// <summary>
    /// Besides destroying the panel, resets every cache so the next Tick rebuilds and re-measures
    /// from scratch.
    /// </summary>
    internal static void Dispose()
    {
        if (panel) UnityEngine.Object.Destroy(panel.gameObject);
        owner = null; bar = null; panel = null; text = null;
        lastText = null; lastFont = null; lastFontSize = -1f; lastWidth = -1f; next = 0f;
    }
}
