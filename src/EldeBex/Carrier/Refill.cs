/*
 * Auto-equips a stored spear after a throw. Queue runs from the Projectile.Setup postfix and
 * records a local throw of an item that passes Items.Spear while a carrier is active. Tick runs
 * every 0.1 s from Plugin and waits 0.25 s. If the player's hands are then empty, it selects a
 * carrier slot. The request is dropped 5 s after it becomes due, or when its conditions no longer
 * hold.
 */
using BepInEx.Configuration;
using HarmonyLib;
using System.Reflection;
using UnityEngine;

namespace EldeBex.Carrier;

internal static class Refill {
  internal static ConfigEntry<bool> Enabled;
  static readonly FieldInfo Owner = AccessTools.Field(typeof(Projectile), "m_owner");
  static readonly FieldInfo Spawn = AccessTools.Field(typeof(Projectile), "m_spawnItem");
  static ItemDrop.ItemData thrown;
  static Items.State carrier;
  static Player owner;
  static float due, expires;

  internal static void Queue(Projectile projectile) {
    if (Enabled?.Value != true || Items.Active == null) return;
    Player player = Owner.GetValue(projectile) as Player;
    ItemDrop.ItemData item = Spawn.GetValue(projectile) as ItemDrop.ItemData;
    if (!player || player != Player.m_localPlayer || !Items.Spear(item)) return;
    thrown = item; owner = player; carrier = Items.Active;
    due = Time.unscaledTime + .25f; expires = due + 5;
  }

  internal static void Tick() {
    if (thrown == null) return;
    // Cancels when disabled, the player changed, died or is teleporting, the active carrier
    // changed, or the window expired.
    if (Enabled?.Value != true || !owner || owner != Player.m_localPlayer || owner.IsDead() || owner.IsTeleporting() || Items.Active != carrier || Time.unscaledTime > expires) { Clear(); return; }
    // Waits during an attack, or while the thrown item is still in the player's inventory.
    if (Time.unscaledTime < due || owner.InAttack() || owner.GetInventory().ContainsItem(thrown)) return;
    var weapon = owner.GetCurrentWeapon();
    // Holding any weapon other than an unarmed one cancels the refill.
    if (weapon != null && weapon.m_shared.m_skillType != Skills.SkillType.Unarmed) { Clear(); return; }
    int target = -1;
    // Prefers the slot whose drop prefab matches the thrown item, else the first occupied one.
    // Example: slot 0 empty, slot 1 another spear, slot 2 a matching one gives slot 2; with no
    // match, slot 1.
    for (int i = 0; i < 3; i++) {
      var item = carrier.Inventory.GetItemAt(i, 0);
      if (item == null) continue;
      if (target < 0) target = i;
      if (item.m_dropPrefab == thrown.m_dropPrefab) { target = i; break; }
    }
    // Cleared before selecting, so later ticks do not repeat the selection.
    Clear();
    if (target >= 0) Items.Select(target);
  }
  internal static void Clear() { thrown = null; carrier = null; owner = null; }
}

[HarmonyPatch(typeof(Projectile), "Setup")]
internal static class SpearThrown {
  static void Postfix(Projectile __instance) => Refill.Queue(__instance);
}
