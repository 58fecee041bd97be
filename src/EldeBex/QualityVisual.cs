/*
 * Toggles a weapon model's child renderers so only the parts that match its quality tier and style
 * variant show, judged by material names. Quality and variant arrive through Set from the
 * AttachItem postfix. They are also polled five times a second from a parent ItemDrop, the
 * VisEquipment slot holding the model, or a Projectile's spawn item. Apply then redraws only when
 * the tier or the clamped variant has changed.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
namespace EldeBex
{
    public sealed class QualityVisual : MonoBehaviour
    {
        /// <summary>
        /// The slot arrays are parallel by index: rightItem maps to m_rightItemInstance and
        /// m_currentRightItemQuality. Only the left slots have variant fields, and the null entries
        /// are skipped by null-conditional reads.
        /// </summary>
        static readonly string[] slots = { "rightItem", "leftItem", "rightBackItem", "leftBackItem" };
        static readonly FieldInfo[] instances = Array.ConvertAll(slots, s => typeof(VisEquipment).GetField("m_" + s + "Instance", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public));
        internal static readonly FieldInfo[] qualities = Array.ConvertAll(slots, s => typeof(VisEquipment).GetField("m_current" + char.ToUpperInvariant(s[0]) + s.Substring(1) + "Quality", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public));
        internal static readonly FieldInfo[] variants = { null, typeof(VisEquipment).GetField("m_currentLeftItemVariant", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public), null, typeof(VisEquipment).GetField("m_currentLeftBackItemVariant", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public) };
        const BindingFlags Fields = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;
        static readonly FieldInfo SpawnItem = typeof(Projectile).GetField("m_spawnItem", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
        public string DefinitionKey;
        public int Quality = 1, Variant;
        Renderer[] renderers;
        /// <summary>
        /// -1 marks that nothing has been applied yet; Setup and OnEnable reset it to force a full
        /// Apply.
        /// </summary>
        int applied = -1, appliedVariant = -1;
        float next;
        internal static bool IsVisible(string name, int quality = 1)
        {
            return DaneProgression.IsVisualPartVisible(name, quality);
        }
        /// <summary>
        /// Non-Dane parts need a Stage{tier}_ prefix and either the shared _Style-1_ tag or the
        /// clamped variant's tag: tier 2 with variant 5 and 3 styles needs Stage2_ and _Style2_.
        /// </summary>
        internal static bool Visible(WeaponDefinition d, string name, int quality = 1, int variant = 0)
        {
            if(d.Kind == "Dane") return IsVisible(name, quality);
            int tier = Weapons.VisualTier(d, quality);
            if(!name.StartsWith("Stage" + tier + "_", StringComparison.Ordinal)) return false;
            return name.Contains("_Style-1_") || name.Contains("_Style" + Mathf.Clamp(variant, 0, d.Styles - 1) + "_");
        }
        public void Setup(int variant)
        {
            Variant = variant; applied = -1; Apply();
        }
        public void Set(int quality, int variant)
        {
            // Quality is clamped to 1..10, so an item attached at level 15 is drawn as 10.
            Quality = Mathf.Clamp(quality, 1, 10); Variant = variant; Apply();
        }
        void Awake()
        {
            renderers = GetComponentsInChildren<Renderer>(true);
        }
        void OnEnable()
        {
            applied = -1; next = 0;
        }
        void LateUpdate()
        {
            if(Time.realtimeSinceStartup < next)return;
            next = Time.realtimeSinceStartup + 0.2f;
            ItemDrop item = GetComponentInParent<ItemDrop>();
            // A dropped item takes precedence, and WeaponQuality.Refresh runs on its data before
            // quality and variant are read.
            if(item){WeaponQuality.Refresh(item.m_itemData);Quality = item.m_itemData.m_quality;Variant = item.m_itemData.m_variant;}
            else
            {
                VisEquipment equipment = GetComponentInParent<VisEquipment>();
                if(equipment)
                {
                    for(int i = 0; i < slots.Length; ++i)
                    {
                        GameObject instance = instances[i]?.GetValue(equipment) as GameObject;
                        // Only the first slot whose instance contains this object is used.
                        if(instance && transform.IsChildOf(instance.transform))
                        {
                            object q = qualities[i]?.GetValue(equipment); if(q is int quality)Quality = quality;
                            object v = variants[i]?.GetValue(equipment); if(v is int variant)Variant = variant;
                            break;
                        }
                    }
                }
                Projectile projectile = GetComponentInParent<Projectile>();
                // A projectile's spawn item overrides any value taken from an equipment slot.
                if(projectile && SpawnItem?.GetValue(projectile) is ItemDrop.ItemData owned){Quality=owned.m_quality;Variant=owned.m_variant;}
            }
            Apply();
        }
        void Apply()
        {
            // Without a key the EldeBex_DaneAxe definition is used; an unknown key leaves the
            // renderers unchanged.
            WeaponDefinition d = Weapons.Find(DefinitionKey ?? "EldeBex_DaneAxe");
            if(d == null)return;
            int tier = Weapons.VisualTier(d, Quality);
            int variant = Mathf.Clamp(Variant, 0, d.Styles - 1);
            if(tier == applied && variant == appliedVariant)return;
            applied = tier; appliedVariant = variant;
            if(renderers == null)renderers = GetComponentsInChildren<Renderer>(true);
            foreach(Renderer r in renderers)
            {
                // Line renderers and renderers without a shared material keep their current state.
                if(!r || r is LineRenderer) continue;
                Material m = r.sharedMaterial;
                if(!m) continue;
                r.enabled = Visible(d, m.name, Quality, variant);
            }
        }
    }
    [HarmonyPatch(typeof(VisEquipment), "AttachItem")]
    internal static class SetAttachedQuality
    {
        /// <summary>
        /// Inactive children are included, so hidden parts also receive the attached quality and
        /// variant.
        /// </summary>
        static void Postfix(GameObject __result, int itemHash, int variant, int quality)
        {
            if(!__result)return;
            foreach(QualityVisual v in __result.GetComponentsInChildren<QualityVisual>(true))
                v.Set(quality, variant);
        }
    }
}
