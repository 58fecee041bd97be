/*
 * Gives the Armour Fang weapon two modes, hammer and pick, kept as a flag in the item's custom
 * data. A toggle key flips the flag for the local player's equipped copy, and ApplyShared rewrites
 * damage, tool tier, stamina and name to match. Each slot's mode is written to the player's
 * network object after the switch, after every SetupEquipment and every 0.2 s.
 * ArmourFangModeVisual turns the model 180° for pick mode. It reads the mode from a dropped item,
 * from an equipped slot (direct for the local player, from the networked flags for others) or from
 * an item stand's saved item data.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace EldeBex
{
	internal static class ArmourFangMode
	{
		internal const string Prefab = "EldeBex_ArmourFang";
		/// <summary>
		/// Holds "1" in the item's custom data for pick mode; hammer mode removes the key.
		/// </summary>
		internal const string ModeKey = "EldeBex.ArmourFang.Pick.v1";
		const BindingFlags Fields = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
		static readonly string[] Slots = { "rightItem", "leftItem", "rightBackItem", "leftBackItem" };
		static readonly string[] SlotKeys = { "EldeBex.Fang.RightPick.v1", "EldeBex.Fang.LeftPick.v1", "EldeBex.Fang.RightBackPick.v1", "EldeBex.Fang.LeftBackPick.v1" };
		/// <summary>
		/// Slots, SlotKeys, Items and Visuals line up by index: right, left, then the hidden right
		/// and left items, which match the back visuals.
		/// </summary>
		static readonly FieldInfo[] Items = { AccessTools.Field(typeof(Humanoid), "m_rightItem"), AccessTools.Field(typeof(Humanoid), "m_leftItem"), AccessTools.Field(typeof(Humanoid), "m_hiddenRightItem"), AccessTools.Field(typeof(Humanoid), "m_hiddenLeftItem") };
		static readonly FieldInfo[] Visuals = Array.ConvertAll(Slots, x => AccessTools.Field(typeof(VisEquipment), "m_" + x + "Instance"));
		static readonly FieldInfo StandView = AccessTools.Field(typeof(ItemStand), "m_nview");
		static readonly Action<Humanoid> Setup = AccessTools.MethodDelegate<Action<Humanoid>>(AccessTools.Method(typeof(Humanoid), "SetupEquipment", Type.EmptyTypes));
		static readonly Action<ItemDrop.ItemData, ZDO, int> LoadItem = AccessTools.MethodDelegate<Action<ItemDrop.ItemData, ZDO, int>>(AccessTools.Method(typeof(ItemDrop), "LoadFromZDO", new[] { typeof(ItemDrop.ItemData), typeof(ZDO), typeof(int) }));
		/// <summary>
		/// Holding any of these that the shortcut does not list blocks the toggle.
		/// </summary>
		static readonly KeyCode[] Modifiers = { KeyCode.LeftShift, KeyCode.RightShift, KeyCode.LeftControl, KeyCode.RightControl, KeyCode.LeftAlt, KeyCode.RightAlt, KeyCode.LeftCommand, KeyCode.RightCommand, KeyCode.LeftWindows, KeyCode.RightWindows, KeyCode.AltGr };
		static ConfigEntry<KeyboardShortcut> toggleKey;
		/// <summary>
		/// Stops a second toggle in the same frame.
		/// </summary>
		static int lastToggleFrame = -1;
		static float nextPublish;

		internal static bool Is(ItemDrop.ItemData item) => item?.m_dropPrefab && item.m_dropPrefab.name == Prefab;

		internal static bool IsPick(ItemDrop.ItemData item)
			=> Is(item) && item.m_customData != null && item.m_customData.TryGetValue(ModeKey, out var value) && value == "1";

		internal static void Initialize(ConfigFile settings)
		{
			toggleKey = settings.Bind("ArmourFang.Controls", "ToggleModeKey", new KeyboardShortcut(KeyCode.Y), "Flip the equipped Armour Fang between hammer and pick. Finish the current attack first.");
			lastToggleFrame = -1;
			nextPublish = 0;
		}

		/// <summary>
		/// Quality below 1 counts as 1. Up to 10, the base damage rises by a ninth of the range per
		/// level; hammer gets (260 − 95) / 9 ≈ 18.33. Above 10, the damage is maxDamage ×
		/// StatFactor with no per-level gain.
		/// </summary>
		internal static void ApplyShared(ItemDrop.ItemData item, int quality, ItemDrop.ItemData.SharedData shared)
		{
			if (!Is(item) || shared == null) return;
			var pick = IsPick(item);
			var level = Math.Max(1, quality);
			float baseDamage = pick ? 85 : 95, maxDamage = pick ? 235 : 260;
			// These structs start at zero, so the chosen mode's type is the only non-zero damage.
			var damages = default(HitData.DamageTypes);
			var gain = default(HitData.DamageTypes);
			float value = level > 10 ? maxDamage * PotentialRules.StatFactor(level) : baseDamage;
			float step = level > 10 ? 0 : (maxDamage - baseDamage) / 9;
			if (pick)
			{
				damages.m_pierce = value;
				gain.m_pierce = step;
			}
			else
			{
				damages.m_blunt = value;
				gain.m_blunt = step;
			}
			shared.m_damages = damages;
			shared.m_damagesPerLevel = gain;
			shared.m_attackForce = pick ? 20 : 75;
			// Pick mode uses the ore tier: 2 below quality 4, 3 for 4 to 7, 6 from 8 up.
			shared.m_toolTier = pick ? AxeHarvesting.Tier(level, AxeHarvesting.Ore) : 0;
			if (shared.m_attack != null)
			{
				// The stamina change is made on a new Attack object, not on the one held before.
				shared.m_attack = shared.m_attack.Clone();
				shared.m_attack.m_attackStamina = pick ? 18 : 16;
			}
			if (shared.m_secondaryAttack != null)
			{
				shared.m_secondaryAttack = shared.m_secondaryAttack.Clone();
				shared.m_secondaryAttack.m_attackStamina = 28;
			}
			// Strips the 7-character " (Pick)" suffix before adding it back, so repeated calls do
			// not stack it.
			if (shared.m_name != null && shared.m_name.EndsWith(" (Pick)", StringComparison.Ordinal)) shared.m_name = shared.m_name.Substring(0, shared.m_name.Length - 7);
			if (pick) shared.m_name += " (Pick)";
		}

		/// <summary>
		/// Only a pick-mode fang hitting ore is converted. The work happens on a clone, so the
		/// caller's hit stays unchanged when conversion fails.
		/// </summary>
		internal static bool ConvertResource(IDestructible target, HitData hit, ItemDrop.ItemData item, out HitData converted)
		{
			converted = hit;
			if (hit == null || !IsPick(item) || AxeHarvesting.Resource(target) != AxeHarvesting.Ore) return false;
			var clone = hit.Clone();
			var level = hit.m_itemLevel > 0 ? hit.m_itemLevel : item.m_quality;
			if (!AxeHarvesting.Convert(clone, level, AxeHarvesting.Ore)) return false;
			converted = clone;
			return true;
		}

		internal static bool CanSwitch(Player player, ItemDrop.ItemData item)
		{
			if (!player || player != Player.m_localPlayer || !Is(item) || item.m_quality < 1 || !item.m_equipped || !player.GetInventory().ContainsItem(item)) return false;
			if (player.IsDead() || player.IsTeleporting() || player.InAttack() || player.IsDrawingBow() || player.IsBlocking() || player.InDodge() || player.IsStaggering() || player.IsAttached() || player.InMinorAction() || player.InPlaceMode() || player.InBed()) return false;
			if (InventoryGui.IsVisible() || Menu.IsVisible() || Minimap.IsOpen() || TextInput.IsVisible() || StoreGui.IsVisible() || Console.IsVisible() || Chat.instance && Chat.instance.HasFocus() || Hud.IsPieceSelectionVisible() || Hud.InRadial()) return false;
			var view = player.GetComponent<ZNetView>();
			return view && view.IsValid() && view.IsOwner();
		}

		/// <summary>
		/// Needs an exact chord: the main key pressed this frame, every listed modifier held, and
		/// no other modifier held. The main key is exempt from that check. KeyCode.None turns the
		/// toggle off.
		/// </summary>
		static bool Pressed()
		{
			var key = toggleKey?.Value ?? new KeyboardShortcut(KeyCode.Y);
			var input = UnityInput.Current;
			if (key.MainKey == KeyCode.None || Time.frameCount == lastToggleFrame || !input.GetKeyDown(key.MainKey)) return false;
			foreach (var required in key.Modifiers) if (!input.GetKey(required)) return false;
			foreach (var modifier in Modifiers) if (modifier != key.MainKey && input.GetKey(modifier) && !key.Modifiers.Contains(modifier)) return false;
			lastToggleFrame = Time.frameCount;
			return true;
		}

		internal static bool Switch(Player player, ItemDrop.ItemData item)
		{
			if (!CanSwitch(player, item)) return false;
			var toPick = !IsPick(item);
			if (item.m_customData == null) item.m_customData = new Dictionary<string, string>();
			// The key is removed for hammer mode, so IsPick finds no "1".
			if (toPick) item.m_customData[ModeKey] = "1"; else item.m_customData.Remove(ModeKey);
			WeaponQuality.Refresh(item);
			InventoryRefresh.Notify(player.GetInventory());
			Setup(player);
			Publish(player);
			player.Message(MessageHud.MessageType.TopLeft, toPick ? "Armour Fang: pick mode" : "Armour Fang: hammer mode");
			return true;
		}

		internal static void Tick()
		{
			if (Application.isBatchMode) return;
			var player = Player.m_localPlayer;
			if (!player) return;
			var current = player.GetCurrentWeapon();
			// Pressed runs only when switching is allowed, so a blocked press does not set
			// lastToggleFrame.
			if (CanSwitch(player, current) && Pressed()) Switch(player, current);
			// Publishes again every 0.2 s of unscaled time.
			if (Time.unscaledTime >= nextPublish)
			{
				nextPublish = Time.unscaledTime + .2f;
				Publish(player);
			}
		}

		internal static void Publish(Humanoid actor)
		{
			if (!(actor is Player player) || player != Player.m_localPlayer) return;
			var view = actor.GetComponent<ZNetView>();
			if (!view || !view.IsValid() || !view.IsOwner()) return;
			var zdo = view.GetZDO();
			// An empty slot reads as not pick and writes false.
			for (var i = 0; i < Items.Length; i++) zdo.Set(SlotKeys[i], IsPick(Items[i]?.GetValue(actor) as ItemDrop.ItemData));
		}

		/// <summary>
		/// Finds the slot whose visual contains this transform, and the first match decides. The
		/// local player reads its own item to avoid network delay; others read the networked flag.
		/// </summary>
		internal static bool EquipmentPick(VisEquipment vis, Transform visual)
		{
			for (var i = 0; i < Visuals.Length; i++)
			{
				if (!(Visuals[i]?.GetValue(vis) is GameObject root) || !root || !visual.IsChildOf(root.transform)) continue;
				var player = vis.GetComponentInParent<Humanoid>();
				if (player is Player local && local == Player.m_localPlayer) return IsPick(Items[i]?.GetValue(player) as ItemDrop.ItemData);
				var view = vis.GetComponentInParent<ZNetView>();
				return view && view.IsValid() && view.GetZDO().GetBool(SlotKeys[i]);
			}
			return false;
		}

		/// <summary>
		/// Reloads the stand's item only when the byte array reference changes, so the same array
		/// is parsed once. Empty data clears the cache and returns false.
		/// </summary>
		internal static bool StandPick(ItemStand stand, ref byte[] cached, ref ItemDrop.ItemData loaded)
		{
			var view = StandView?.GetValue(stand) as ZNetView;
			if (!view || !view.IsValid()) return false;
			var zdo = view.GetZDO();
			var bytes = zdo.GetByteArray(ZDOVars.s_itemData);
			if (bytes == null || bytes.Length == 0)
			{
				cached = null;
				loaded = null;
				return false;
			}
			if (bytes != cached)
			{
				var prefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(Prefab) : null;
				var item = prefab ? prefab.GetComponent<ItemDrop>() : null;
				if (!item) return false;
				loaded = item.m_itemData.Clone();
				LoadItem(loaded, zdo, 0);
				cached = bytes;
			}
			return IsPick(loaded);
		}
	}

	[DefaultExecutionOrder(3500)]
	public sealed class ArmourFangModeVisual : MonoBehaviour
	{
		Quaternion original;
		bool initialized;
		float next;
		byte[] standBytes;
		ItemDrop.ItemData standItem;
		/// <summary>
		/// Every frame builds on this saved rotation, so switching modes again and again never adds
		/// up turns.
		/// </summary>
		void Awake() { original = transform.localRotation; initialized = true; }

		void LateUpdate()
		{
			// The mode is checked at most every 0.1 s of unscaled time.
			if (Time.unscaledTime < next) return;
			next = Time.unscaledTime + .1f;
			if (!initialized)
			{
				original = transform.localRotation;
				initialized = true;
			}
			bool pick = false;
			// Lookup order: a dropped item, then equipped visuals, then an item stand.
			var drop = GetComponentInParent<ItemDrop>();
			if (drop) pick = ArmourFangMode.IsPick(drop.m_itemData);
			else
			{
				var vis = GetComponentInParent<VisEquipment>();
				if (vis) pick = ArmourFangMode.EquipmentPick(vis, transform);
				else
				{
					var stand = GetComponentInParent<ItemStand>();
					if (stand) pick = ArmourFangMode.StandPick(stand, ref standBytes, ref standItem);
				}
			}
			transform.localRotation = original * Quaternion.AngleAxis(pick ? 180 : 0, Vector3.up);
		}
	}

	[HarmonyPatch(typeof(Humanoid), "SetupEquipment")]
	internal static class ArmourFangEquipmentMode
	{
		/// <summary>
		/// Runs after every equipment setup, including the one that Switch calls before its own
		/// Publish.
		/// </summary>
		static void Postfix(Humanoid __instance) => ArmourFangMode.Publish(__instance);
	}
}
