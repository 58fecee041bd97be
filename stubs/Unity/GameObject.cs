// Stand-in for the Unity engine: GameObject, Component, Behaviour and MonoBehaviour with Awake/OnEnable/OnDisable/OnDestroy.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine;

public sealed partial class GameObject : Object
{
    internal static readonly List<GameObject> all = new();
    internal readonly List<Component> components = new();
    Transform m_transform;
    public Transform transform => m_transform;
    public int layer { get; set; }
    public string tag { get; set; } = "Untagged";
    public bool activeSelf { get; internal set; } = true;
    public bool activeInHierarchy => !destroyed && activeSelf && (m_transform.parent is null || m_transform.parent.gameObject.activeInHierarchy);

    public GameObject(string name) : this(name, Type.EmptyTypes) { }
    public GameObject(string name, params Type[] types)
    {
        this.name = name; all.Add(this);
        m_transform = Array.IndexOf(types, typeof(RectTransform)) >= 0 ? new RectTransform() : new Transform();
        m_transform.Attach(this);
        foreach (Type t in types) AddComponent(t);
    }

    public void SetActive(bool value)
    {
        // Calling this on a destroyed object just returns here. Unity instead throws a
        // MissingReferenceException when a destroyed GameObject is used.
        if (destroyed || activeSelf == value) return;
        activeSelf = value; RefreshActive(this);
    }

    internal static void RefreshActive(GameObject go)
    {
        if (Lifecycle.suspended > 0 || go.destroyed) return;
        foreach (Component c in go.components.ToArray()) if (c is MonoBehaviour mb && !mb.destroyed) mb.Sync();
        foreach (Transform child in go.m_transform.children.ToArray()) RefreshActive(child.gameObject);
    }

    public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
    public Component AddComponent(Type type)
    {
        if (type == typeof(Transform)) return m_transform;
        if (type == typeof(RectTransform)) return m_transform as RectTransform ?? ReplaceTransform();
        var c = (Component)Activator.CreateInstance(type, true);
        c.Attach(this);
        if (c is MonoBehaviour mb && Lifecycle.suspended == 0) mb.Sync();
        return c;
    }

    RectTransform ReplaceTransform()
    {
        Transform old = m_transform; var rt = new RectTransform { gameObject = this };
        rt.CopyLocal(old); rt.children.AddRange(old.children);
        foreach (Transform child in rt.children) child.parentField = rt;
        if (old.parentField is Transform p) { p.children[p.children.IndexOf(old)] = rt; rt.parentField = p; }
        old.children.Clear(); old.destroyed = true;
        components[0] = m_transform = rt;
        rt.localPosition = old.m_pos;
        return rt;
    }

    internal override void DestroyNow()
    {
        if (destroyed) return;
        var tree = new List<GameObject>(); Gather(tree);
        foreach (GameObject go in tree) foreach (Component c in go.components.ToArray()) if (c is MonoBehaviour mb) mb.Disable();
        foreach (GameObject go in tree) foreach (Component c in go.components.ToArray()) if (c is MonoBehaviour mb && mb.awoken && !mb.destroyed) { mb.awoken = false; Lifecycle.Call(mb, "OnDestroy"); }
        m_transform.parentField?.children.Remove(m_transform); m_transform.parentField = null;
        foreach (GameObject go in tree) { go.destroyed = true; foreach (Component c in go.components) c.destroyed = true; }
    }

    void Gather(List<GameObject> into) { into.Add(this); foreach (Transform t in m_transform.children) t.gameObject.Gather(into); }

    public T GetComponent<T>() { foreach (Component c in components) if (c is T t) return t; return default; }
    public T[] GetComponents<T>() { var l = new List<T>(); foreach (Component c in components) if (c is T t) l.Add(t); return l.ToArray(); }

    void Collect<T>(List<T> into, bool inactive)
    {
        if (!inactive && !activeInHierarchy) return;
        foreach (Component c in components) if (c is T t) into.Add(t);
        foreach (Transform child in m_transform.children) child.gameObject.Collect(into, inactive);
    }
    public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
    public T GetComponentInChildren<T>(bool includeInactive) { var l = new List<T>(); Collect(l, includeInactive); return l.Count > 0 ? l[0] : default; }
    public T[] GetComponentsInChildren<T>(bool includeInactive) { var l = new List<T>(); Collect(l, includeInactive); return l.ToArray(); }
    public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) { results.Clear(); Collect(results, includeInactive); }

    public T[] GetComponentsInParent<T>(bool includeInactive = false)
    {
        var l = new List<T>();
        for (Transform t = m_transform; t is not null; t = t.parentField)
            if (includeInactive || t.gameObject.activeInHierarchy) foreach (Component c in t.gameObject.components) if (c is T x) l.Add(x);
        return l.ToArray();
    }
    public T GetComponentInParent<T>(bool includeInactive) { var a = GetComponentsInParent<T>(includeInactive); return a.Length > 0 ? a[0] : default; }
}

public partial class Component : Object
{
    public GameObject gameObject { get; internal set; }
    public Transform transform => gameObject?.transform;
    internal override string GetName() => gameObject is null ? base.GetName() : gameObject.name;
    internal override void SetName(string value) { if (gameObject is null) base.SetName(value); else gameObject.name = value; }
    internal virtual void Attach(GameObject go) { gameObject = go; go.components.Add(this); if (this is MonoBehaviour mb) MonoBehaviour.all.Add(mb); }

    internal override void DestroyNow()
    {
        // Destroying a Transform is silently ignored in this stub. Unity also refuses it, but it
        // logs an error telling the caller to destroy the GameObject instead.
        if (destroyed || this is Transform) return;
        if (this is MonoBehaviour mb) { mb.Disable(); if (mb.awoken && !destroyed) { mb.awoken = false; Lifecycle.Call(mb, "OnDestroy"); } }
        gameObject.components.Remove(this); destroyed = true;
    }

    public T GetComponent<T>() => gameObject.GetComponent<T>();
    public T[] GetComponents<T>() => gameObject.GetComponents<T>();
    public T GetComponentInChildren<T>() => gameObject.GetComponentInChildren<T>(false);
    public T[] GetComponentsInChildren<T>() => gameObject.GetComponentsInChildren<T>(false);
    public T[] GetComponentsInChildren<T>(bool includeInactive) => gameObject.GetComponentsInChildren<T>(includeInactive);
    public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) => gameObject.GetComponentsInChildren(includeInactive, results);
    public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>(false);
}

public partial class Behaviour : Component
{
    internal bool enabledField = true;
    public bool enabled
    {
        get => enabledField;
        set { if (enabledField == value) return; enabledField = value; if (this is MonoBehaviour mb && !destroyed && Lifecycle.suspended == 0) mb.Sync(); }
    }
    public bool isActiveAndEnabled => enabledField && gameObject && gameObject.activeInHierarchy;
}

public partial class MonoBehaviour : Behaviour
{
    internal static readonly List<MonoBehaviour> all = new();
    internal bool awoken, onEnabled, started;

    internal void Sync()
    {
        if (destroyed) return;
        if (!awoken && gameObject.activeInHierarchy) { awoken = true; Lifecycle.Call(this, "Awake"); if (destroyed) return; }
        bool want = awoken && enabledField && gameObject.activeInHierarchy;
        if (want && !onEnabled) { onEnabled = true; Lifecycle.Call(this, "OnEnable"); }
        else if (!want) Disable();
    }
    internal void Disable() { if (onEnabled) { onEnabled = false; Lifecycle.Call(this, "OnDisable"); } }
}

// Finds and calls the engine's message methods (Awake, Update, ...) declared on a script or its bases.
static partial class Lifecycle
{
    internal static int suspended;
    static readonly Dictionary<(Type, string), MethodInfo> cache = new();

    internal static MethodInfo Find(Type type, string name)
    {
        if (cache.TryGetValue((type, name), out MethodInfo m)) return m;
        for (Type t = type; m == null && t != null && t != typeof(MonoBehaviour) && t != typeof(ScriptableObject); t = t.BaseType)
            m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
        return cache[(type, name)] = m;
    }

    internal static void Call(Object target, string name)
    {
        MethodInfo m = Find(target.GetType(), name);
        if (m == null) return;
        try { m.Invoke(target, null); }
        catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
    }
}
