/*
 * Applies an item stand's quality and variant to the QualityVisual components of its displayed
 * model. It then attaches a StandModelPose that offsets the model by a fitting looked up per
 * stand-and-weapon key. A postfix on SetVisualItem drives Apply when the stand shows an item, and
 * Refresh does the same from the stand's ZDO. The pose component remembers the model's original
 * local transform at its first bind and reapplies the fitting every LateUpdate.
 */
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace EldeBex;

internal static class StandVisuals
{
    private const BindingFlags Fields = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;

    internal static readonly FieldInfo Visual = typeof(ItemStand).GetField(
        "m_visualItem",
        BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public);
    private static readonly FieldInfo View = typeof(ItemStand).GetField(
        "m_nview",
        BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public);

    internal static string PrefabName(string name)
    {
        // Strips the 7-character "(Clone)" suffix and any trailing spaces, so "Stand (Clone)"
        // gives "Stand".
        return name.EndsWith("(Clone)", System.StringComparison.Ordinal)
            ? name.Substring(0, name.Length - 7).TrimEnd()
            : name;
    }

    internal static string Key(string stand, string weapon)
    {
        return $"{PrefabName(stand)}.{weapon}";
    }

    internal static void Apply(ItemStand stand, GameObject root, int quality, int variant)
    {
        if (!root) return;
        var visuals = root.GetComponentsInChildren<QualityVisual>(true);
        // A model with no QualityVisual gets no pose component.
        if (visuals.Length == 0) return;
        foreach (var item in visuals) item.Set(quality, variant);
        var pose = root.GetComponent<StandModelPose>();
        if (!pose)
        {
            pose = root.AddComponent<StandModelPose>();
        }
        // The key pairs the stand's prefab name with the first visual's DefinitionKey.
        pose.Bind(stand, Key(stand.gameObject.name, visuals[0].DefinitionKey));
    }

    internal static void Refresh(ItemStand stand)
    {
        var view = View.GetValue(stand) as ZNetView;
        if (!view || !view.IsValid()) return;
        var zdo = view.GetZDO();
        // Missing ZDO values default to quality 1 and variant 0.
        Apply(
            stand,
            Visual.GetValue(stand) as GameObject,
            zdo.GetInt(ZDOVars.s_quality, 1),
            zdo.GetInt(ZDOVars.s_variant, 0));
    }
}

[HarmonyLib.HarmonyPatch(typeof(ItemStand), "SetVisualItem")]
internal static class StandQualityAndStyle
{
    /// <summary>
    /// By their argument positions in SetVisualItem, __2 is passed as quality and __1 as variant.
    /// </summary>
    private static void Postfix(ItemStand __instance, int __2, int __1)
    {
        StandVisuals.Apply(
            __instance,
            StandVisuals.Visual.GetValue(__instance) as GameObject,
            __2,
            __1);
    }
}

public sealed class StandModelPose : MonoBehaviour
{
    internal static readonly HashSet<StandModelPose> Instances = new HashSet<StandModelPose>();
    internal string Key;
    internal ItemStand Stand;
    private Vector3 position;
    private Vector3 scale;
    private Quaternion rotation;
    private bool bound;

    internal void Bind(ItemStand stand, string key)
    {
        // The original transform is captured only once, so rebinding does not stack offsets.
        if (!bound)
        {
            position = transform.localPosition;
            rotation = transform.localRotation;
            scale = transform.localScale;
            bound = true;
        }
        Stand = stand;
        Key = key;
        StandFitting.Ensure(key);
        Apply();
    }

    private void OnEnable() { Instances.Add(this); }
    /// <summary>
    /// Instances are removed only on destroy, so disabled poses stay in the set.
    /// </summary>
    private void OnDestroy() { Instances.Remove(this); }
    private void LateUpdate() { Apply(); }

    internal void Apply()
    {
        if (!bound || Key is null) return;
        var target = StandFitting.Find(Key);
        if (target is null) return;
        // Offsets apply to the captured base: the position is added, the rotation is composed with
        // the Euler angles, and the scale is multiplied.
        transform.localPosition = position + target.Value.Position;
        transform.localRotation = rotation * Quaternion.Euler(target.Value.Rotation);
        transform.localScale = scale * target.Value.Scale;
    }
}
