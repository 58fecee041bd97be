/*
 * Adds archery extras, all driven by config and all inactive while Better Archery is loaded: arrow
 * recovery, a kept crouch pose while drawing, and nocked-arrow visuals. For recovery, the
 * Projectile.Setup postfix calls Recover, which rolls a chance and puts a single-item clone,
 * marked in a weak table, on the projectile's spawn-item field. The DropItem postfix then
 * recognizes that mark, tags the drop's ZDO and sets auto-pickup, and the Load postfix reapplies
 * the setting from the tag. For crouching, a transpiler reroutes UpdateCrouch's draw and attack
 * checks to Drawing and Attacking, after which a postfix notifies the pose component. Initialize
 * must run before any projectile is set up, because Recover reads UnlistedChance without a null
 * check.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace EldeBex;

internal static class RecoveryDecision
{
    /// <summary>
    /// NaN, zero or a negative chance always fails, and 1 or more always succeeds. Otherwise the
    /// roll must be strictly below the chance. Example: with chance 0.3, roll 0.25 succeeds and
    /// roll 0.3 fails.
    /// </summary>
    internal static bool Succeeds(float chance, float roll) => !float.IsNaN(chance) && chance > 0f && (chance >= 1f || roll < chance);
}

internal static class ArcheryFeatures
{
    private sealed class RecoveryRule
    {
        internal readonly ConfigEntry<float> Chance;
        internal readonly ConfigEntry<string> Returns;

        internal RecoveryRule(ConfigEntry<float> chance, ConfigEntry<string> returns)
        {
            Chance = chance;
            Returns = returns;
        }
    }

    internal static ConfigEntry<bool> Recovery;
    internal static ConfigEntry<bool> Crouch;
    internal static ConfigEntry<bool> Nocked;
    internal static ConfigEntry<bool> AutoPickup;
    internal static ConfigEntry<float> UnlistedChance;

    internal const string BetterArcheryId = "ishid4.mods.betterarchery";
    /// <summary>
    /// Checked on every call rather than cached, so it reflects the chainloader's current plugin
    /// table.
    /// </summary>
    internal static bool BetterArcheryLoaded => Chainloader.PluginInfos.ContainsKey(BetterArcheryId);

    internal static void Initialize(ConfigFile file)
    {
        Recovery = file.Bind("Archery.Recovery", "Enabled", true, "Recover arrows as normal world pickups after impact. Automatically inactive while Better Archery is loaded.");
        AutoPickup = file.Bind("Archery.Recovery", "AutoPickup", false, "Automatically pick up recovered ammunition nearby. False requires the interact key. Automatically inactive while Better Archery is loaded.");
        Crouch = file.Bind("Archery.Crouch", "Enabled", true, "Keep the crouch pose when drawing and releasing a bow. Automatically inactive while Better Archery is loaded.");
        Nocked = file.Bind("Archery.NockedArrow", "Enabled", true, "Display the selected arrow's native mesh in the drawing hand. Automatically inactive while Better Archery is loaded.");
        UnlistedChance = file.Bind("Archery.Recovery", "UnlistedChance", 0f, new ConfigDescription("Recovery chance for other arrow prefabs, from 0 to 1.", new AcceptableValueRange<float>(0f, 1f)));
        var prefabs = new[] {
            "ArrowWood", "ArrowFlint", "ArrowBronze", "ArrowIron", "ArrowObsidian",
            "ArrowNeedle", "ArrowFire", "ArrowPoison", "ArrowSilver", "ArrowFrost", "ArrowCarapace", "ArrowCharred",
            "BoltBone", "BoltIron", "BoltBlackmetal", "BoltCarapace", "BoltCharred" };
        // Paired with prefabs by index, so both arrays must keep the same length (17) and order.
        // For example, index 5 gives ArrowNeedle 0.1 and index 6 gives ArrowFire 0.
        var defaults = new[] { 0.2f, 0.3f, 0.5f, 0.7f, 0.7f, 0.1f, 0f, 0.7f, 0.5f, 0.7f, 0.7f, 0.7f, 0.3f, 0.5f, 0.7f, 0.7f, 0.7f };
        for (var i = 0; i < prefabs.Length; i++)
        {
            var prefab = prefabs[i];
            // ArrowPoison and ArrowFrost return ArrowObsidian by default, and every other prefab
            // returns itself. The Returns entry can override this.
            var returns = prefab is "ArrowPoison" or "ArrowFrost" ? "ArrowObsidian" : prefab;
            // Indexer assignment, so a second Initialize replaces the rules rather than throwing
            // on duplicates.
            rules[prefab] = new RecoveryRule(
                file.Bind("Archery.Recovery.Chances", prefab, defaults[i], new ConfigDescription("Recovery probability from 0 to 1.", new AcceptableValueRange<float>(0f, 1f))),
                file.Bind("Archery.Recovery.Returns", prefab, returns, "Prefab returned after a successful recovery roll."));
        }
        if (BetterArcheryLoaded) Plugin.Log.LogInfo("Better Archery detected: EldeBex arrow recovery, crouched bow pose, nocked-arrow visual and quiver ammo controls are inactive. Better Archery settings are left unchanged.");
    }

    /// <summary>
    /// Null-safe through every link: no weapon, shared data or attack yields false.
    /// </summary>
    internal static bool Bow(Humanoid p) => p && (p.GetCurrentWeapon()?.m_shared?.m_attack?.m_bowDraw ?? false);
    /// <summary>
    /// A null entry, before Initialize, counts as disabled.
    /// </summary>
    internal static bool OwnRecovery => (Recovery?.Value ?? false) && !BetterArcheryLoaded;
    internal static bool OwnCrouch => (Crouch?.Value ?? false) && !BetterArcheryLoaded;
    internal static bool OwnNocked => (Nocked?.Value ?? false) && !BetterArcheryLoaded;

    private static readonly Dictionary<string, RecoveryRule> rules = new(StringComparer.Ordinal);
    private static readonly FieldInfo ProjectileOwner = AccessTools.Field(typeof(Projectile), "m_owner");
    private static readonly FieldInfo ProjectileAmmo = AccessTools.Field(typeof(Projectile), "m_ammo");
    private static readonly FieldInfo SpawnItem = AccessTools.Field(typeof(Projectile), "m_spawnItem");
    /// <summary>
    /// Marks recovered clones without keeping them alive. stamp is only a placeholder value, and
    /// what matters is whether a key is present.
    /// </summary>
    private static readonly ConditionalWeakTable<ItemDrop.ItemData, object> recovered = new();
    private static readonly object stamp = new();
    private static readonly FieldInfo PickupField = AccessTools.Field(typeof(ItemDrop), "m_autoPickup");

    internal static void Recover(Projectile __instance)
    {
        if (!OwnRecovery || !__instance) return;
        // Only projectiles fired by the local player are considered.
        if (ProjectileOwner.GetValue(__instance) is not Player owner || !owner || owner != Player.m_localPlayer) return;
        if (ProjectileAmmo.GetValue(__instance) is not ItemDrop.ItemData ammo || ammo.m_shared?.m_itemType != ItemDrop.ItemData.ItemType.Ammo || !ammo.m_dropPrefab) return;
        var boltPrefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab("BoltBone")?.GetComponent<ItemDrop>() : null;
        // Accepts arrows as judged by the quiver code, or ammo sharing BoltBone's ammo type. If
        // that prefab cannot be found, bolts are not recognized.
        if (!NordeTor.Quiver.Items.Arrow(ammo) && (!boltPrefab || ammo.m_shared.m_ammoType != boltPrefab.m_itemData.m_shared.m_ammoType)) return;
        var spawned = SpawnItem.GetValue(__instance);
        // A projectile that already carries a spawn item is left untouched.
        if (spawned != null) return;

        var prefab = ammo.m_dropPrefab.name;
        var chance = UnlistedChance.Value;
        var returned = prefab;
        // Listed prefabs use their own chance and return prefab. Others use UnlistedChance and
        // return themselves.
        if (rules.TryGetValue(prefab, out var rule)) { chance = rule.Chance.Value; returned = rule.Returns.Value; }
        if (!RecoveryDecision.Succeeds(chance, UnityEngine.Random.value)) return;

        var source = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(returned) : null;
        // When the prefab returns itself, the fired ammo is cloned. Otherwise the returned
        // prefab's item data is cloned, and an unknown name yields null, which means no recovery.
        var added = returned == prefab ? ammo.Clone() : source?.GetComponent<ItemDrop>()?.m_itemData.Clone();
        if (added == null) return;
        // Whatever the fired stack size, exactly one unequipped item comes back.
        added.m_stack = 1;
        added.m_equipped = false;
        // The mark is what lets Dropped tell this item apart from any other dropped item.
        recovered.Add(added, stamp);
        SpawnItem.SetValue(__instance, added);
    }

    internal static void Dropped(ItemDrop.ItemData __0, ItemDrop __result)
    {
        // Only items marked in Recover are handled. Every other drop passes through unchanged.
        if (BetterArcheryLoaded || !__result || __0 == null || !recovered.TryGetValue(__0, out _)) return;
        var view = __result.GetComponent<ZNetView>();
        var zdo = view ? view.GetZDO() : null;
        // Only the ZDO's owner writes the persistent tag, but the auto-pickup field is set on the
        // local component either way.
        if (zdo != null && view.IsOwner()) zdo.Set(RecoveryFlag, true);
        PickupField.SetValue(__result, AutoPickup.Value);
    }

    internal static void Loaded(ItemDrop __instance)
    {
        // The AutoPickup null check covers loads that happen before Initialize.
        if (BetterArcheryLoaded || AutoPickup == null || !__instance) return;
        var view = __instance.GetComponent<ZNetView>();
        var zdo = view ? view.GetZDO() : null;
        // Re-applies the current AutoPickup value to drops carrying the tag, such as recovered
        // ammo loaded again later.
        if (zdo != null && zdo.GetBool(RecoveryFlag)) PickupField.SetValue(__instance, AutoPickup.Value);
    }

    private const string RecoveryFlag = "EldeBex.RecoveredAmmo";

    /// <summary>
    /// Reports no bow draw while the crouch pose is being kept. Rerouted calls in UpdateCrouch
    /// therefore do not treat drawing as a reason to stand up. Attacking does the same but also
    /// requires a bow.
    /// </summary>
    internal static bool Drawing(Humanoid p) => p.IsDrawingBow() && !(OwnCrouch && p is Player player && CrouchedArcheryPose.Keeping(player));
    internal static bool Attacking(Character p) => p.InAttack() && !(OwnCrouch && p is Player player && Bow(player) && CrouchedArcheryPose.Keeping(player));

    internal static readonly Vector3 NockOffset = new(0f, 0f, 0.04f);

    /// <summary>
    /// Rewrites every call or callvirt to a method named IsDrawingBow or InAttack, matching by name
    /// only, into a static call to Drawing or Attacking. The instance already on the stack becomes
    /// the static method's argument. When Better Archery is loaded at patch time, the code is
    /// yielded unchanged.
    /// </summary>
    internal static IEnumerable<CodeInstruction> CrouchCode(IEnumerable<CodeInstruction> code)
    {
        foreach (var instruction in code)
        {
            if (BetterArcheryLoaded) { yield return instruction; continue; }
            if ((instruction.opcode == OpCodes.Call || instruction.opcode == OpCodes.Callvirt) && instruction.operand is MethodInfo m)
            {
                if (m.Name == "IsDrawingBow")
                {
                    // Call rather than Callvirt, because the replacement is static.
                    instruction.opcode = OpCodes.Call;
                    instruction.operand = typeof(ArcheryFeatures).GetMethod(nameof(Drawing), BindingFlags.NonPublic | BindingFlags.Static);
                }
                else if (m.Name == "InAttack")
                {
                    instruction.opcode = OpCodes.Call;
                    instruction.operand = typeof(ArcheryFeatures).GetMethod(nameof(Attacking), BindingFlags.NonPublic | BindingFlags.Static);
                }
            }
            yield return instruction;
        }
    }
}

[HarmonyPatch(typeof(Projectile), "Setup")]
internal static class RecoverableArrowSetup
{
    private static void Postfix(Projectile __instance) => ArcheryFeatures.Recover(__instance);
}

[HarmonyPatch(typeof(ItemDrop), "DropItem")]
internal static class RecoveredAmmoPickup
{
    private static void Postfix(ItemDrop.ItemData __0, ItemDrop __result) => ArcheryFeatures.Dropped(__0, __result);
}

[HarmonyPatch(typeof(ItemDrop), "Load")]
internal static class RecoveredAmmoLoad
{
    private static void Postfix(ItemDrop __instance) => ArcheryFeatures.Loaded(__instance);
}

[HarmonyPatch(typeof(Player), "UpdateCrouch")]
internal static class CrouchedBowDraw
{
    /// <summary>
    /// The transpiler alters UpdateCrouch's checks, and the postfix then lets the pose component
    /// react after the game's own crouch update.
    /// </summary>
    private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions) => ArcheryFeatures.CrouchCode(instructions);

    private static void Postfix(Player __instance)
    {
        var pose = __instance.GetComponent<CrouchedArcheryPose>();
        if (pose) pose.AfterCrouchUpdate();
    }
}

[HarmonyPatch(typeof(Player), "Awake")]
internal static class NockedArrowAttach
{
    private static void Postfix(Player __instance)
    {
        // Skipped in batch mode and when Better Archery is present. The existence checks below
        // keep a repeated Awake from adding duplicate components.
        if (ArcheryFeatures.BetterArcheryLoaded || Application.isBatchMode) return;
        if (!__instance.GetComponent<NockedArrowVisual>()) __instance.gameObject.AddComponent<NockedArrowVisual>();
        if (!__instance.GetComponent<CrouchedArcheryPose>()) __instance.gameObject.AddComponent<CrouchedArcheryPose>();
    }
}
