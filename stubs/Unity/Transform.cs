// Stand-in for the Unity engine: Transform and RectTransform hierarchy with local/world maths, canvas components.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine;

public partial class Transform : Component, IEnumerable
{
    internal Transform parentField;
    internal readonly List<Transform> children = new();
    internal Vector3 m_pos;
    Quaternion m_rot = Quaternion.identity;

    public virtual Vector3 localPosition { get => m_pos; set => m_pos = value; }
    public Quaternion localRotation { get => m_rot; set => m_rot = Quaternion.Normalize(value); }
    public Vector3 localScale { get; set; } = Vector3.one;

    public Transform parent { get => parentField; set => SetParent(value, true); }
    public void SetParent(Transform p, bool worldPositionStays)
    {
        if (!p) p = null;
        if (p != null && p.IsChildOf(this)) { Debug.LogError("Cannot parent " + name + " under its own child"); return; }
        Vector3 wp = position, ws = lossyScale; Quaternion wr = rotation;
        parentField?.children.Remove(this);
        parentField = p; p?.children.Add(this);
        if (worldPositionStays) { position = wp; rotation = wr; SetLossyScale(ws); }
        GameObject.RefreshActive(gameObject);
    }
    internal void SetLossyScale(Vector3 s)
    {
        Vector3 ps = parentField is null ? Vector3.one : parentField.lossyScale;
        localScale = new(ps.x != 0 ? s.x / ps.x : s.x, ps.y != 0 ? s.y / ps.y : s.y, ps.z != 0 ? s.z / ps.z : s.z);
    }
    internal virtual void CopyLocal(Transform from) { m_pos = from.m_pos; m_rot = from.m_rot; localScale = from.localScale; }

    public Matrix4x4 localToWorldMatrix
    {
        get { Matrix4x4 local = Matrix4x4.TRS(localPosition, localRotation, localScale); return parentField is null ? local : parentField.localToWorldMatrix * local; }
    }
    public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;
    public Vector3 position
    {
        get => parentField is null ? localPosition : parentField.localToWorldMatrix.MultiplyPoint3x4(localPosition);
        set => localPosition = parentField is null ? value : parentField.InverseTransformPoint(value);
    }
    public Quaternion rotation
    {
        get => parentField is null ? localRotation : parentField.rotation * localRotation;
        set => localRotation = parentField is null ? value : Quaternion.Inverse(parentField.rotation) * value;
    }
    public Vector3 lossyScale => parentField is null ? localScale : Vector3.Scale(parentField.lossyScale, localScale);
    public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }
    public Vector3 up { get => rotation * Vector3.up; set => rotation = Quaternion.FromToRotation(Vector3.up, value); }
    public Vector3 right { get => rotation * Vector3.right; set => rotation = Quaternion.FromToRotation(Vector3.right, value); }
    public void SetPositionAndRotation(Vector3 p, Quaternion r) { position = p; rotation = r; }

    public Vector3 TransformPoint(Vector3 p) => localToWorldMatrix.MultiplyPoint3x4(p);
    public Vector3 InverseTransformPoint(Vector3 p) => worldToLocalMatrix.MultiplyPoint3x4(p);
    public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;

    public int childCount => children.Count;
    public Transform GetChild(int index) => children[index];
    public Transform Find(string path)
    {
        Transform t = this;
        foreach (string part in path.Split('/'))
        {
            Transform next = null;
            foreach (Transform c in t.children) if (c.name == part) { next = c; break; }
            if (next is null) return null;
            t = next;
        }
        return t;
    }
    public bool IsChildOf(Transform p) { for (Transform t = this; t is not null; t = t.parentField) if (ReferenceEquals(t, p)) return true; return false; }
    public IEnumerator GetEnumerator() => children.ToArray().GetEnumerator();
}

public sealed partial class RectTransform : Transform
{
    public Vector2 anchorMin { get; set; } = new(.5f, .5f);
    public Vector2 anchorMax { get; set; } = new(.5f, .5f);
    public Vector2 anchoredPosition { get; set; }
    public Vector2 sizeDelta { get; set; } = new(100f, 100f);
    public Vector2 pivot { get; set; } = new(.5f, .5f);

    Vector2 ParentSize => parentField is RectTransform p ? p.rect.size : Vector2.zero;
    Vector2 AnchorReference()
    {
        if (parentField is not RectTransform p) return Vector2.zero;
        Rect r = p.rect;
        return r.min + Vector2.Scale(r.size, anchorMin + Vector2.Scale(anchorMax - anchorMin, pivot));
    }
    public override Vector3 localPosition
    {
        get { Vector2 a = AnchorReference() + anchoredPosition; return new(a.x, a.y, m_pos.z); }
        set { anchoredPosition = (Vector2)value - AnchorReference(); m_pos.z = value.z; }
    }
    public Rect rect
    {
        get { Vector2 size = sizeDelta + Vector2.Scale(ParentSize, anchorMax - anchorMin); return new Rect(-Vector2.Scale(pivot, size), size); }
    }
    public Vector2 offsetMin
    {
        get => anchoredPosition - Vector2.Scale(sizeDelta, pivot);
        set { Vector2 d = value - offsetMin; sizeDelta -= d; anchoredPosition += Vector2.Scale(d, Vector2.one - pivot); }
    }
    public Vector2 offsetMax
    {
        get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot);
        set { Vector2 d = value - offsetMax; sizeDelta += d; anchoredPosition += Vector2.Scale(d, pivot); }
    }
    internal override void CopyLocal(Transform from)
    {
        base.CopyLocal(from);
        if (from is RectTransform r) { anchorMin = r.anchorMin; anchorMax = r.anchorMax; anchoredPosition = r.anchoredPosition; sizeDelta = r.sizeDelta; pivot = r.pivot; }
    }
    public void GetLocalCorners(Vector3[] corners)
    {
        Rect r = rect;
        corners[0] = new Vector3(r.xMin, r.yMin); corners[1] = new Vector3(r.xMin, r.yMax);
        corners[2] = new Vector3(r.xMax, r.yMax); corners[3] = new Vector3(r.xMax, r.yMin);
    }
    public void GetWorldCorners(Vector3[] corners)
    {
        GetLocalCorners(corners);
        Matrix4x4 m = localToWorldMatrix;
        for (int i = 0; i < 4; i++) corners[i] = m.MultiplyPoint3x4(corners[i]);
    }
}

public static partial class RectTransformUtility
{
    // Screen space is the overlay canvas' world space here, so no camera projection applies.
    public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
    {
        localPoint = rect.InverseTransformPoint(screenPoint);
        // This stub always reports a hit, unlike Unity, which returns false when the screen
        // point's ray misses the rectangle's plane.
        return true;
    }
}

public partial class Camera : Behaviour { }
public partial class CanvasRenderer : Component { }
public partial class CanvasGroup : Behaviour { public bool interactable = true, blocksRaycasts = true; }
