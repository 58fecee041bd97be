// Stand-in for the Unity engine: Object truthiness and destruction, Instantiate, ScriptableObject, attributes.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine;

public partial class Object
{
    static int nextId;
    int instanceId = ++nextId;
    string objectName = "";
    internal bool destroyed;

    public string name { get => GetName(); set => SetName(value); }
    internal virtual string GetName() => objectName;
    internal virtual void SetName(string value) => objectName = value ?? "";
    public int GetInstanceID() => instanceId;

    static bool Dead(Object o) => o is null || o.destroyed;
    public static implicit operator bool(Object o) => !Dead(o);
    public static bool operator ==(Object a, Object b) => Dead(a) || Dead(b) ? Dead(a) && Dead(b) : ReferenceEquals(a, b);
    public static bool operator !=(Object a, Object b) => !(a == b);
    public override bool Equals(object o) => o is Object x ? this == x : o is null && destroyed;
    public override int GetHashCode() => instanceId;
    public override string ToString() => name + " (" + GetType().FullName + ")";

    public static void Destroy(Object obj) => Destroy(obj, 0f);
    public static void Destroy(Object obj, float t)
    {
        if (Dead(obj)) return;
        Frames.pendingDestroy.Add((obj, Time.time + Math.Max(0f, t)));
    }
    public static void DestroyImmediate(Object obj) => DestroyImmediate(obj, false);
    /// <summary>
    /// The allowDestroyingAssets flag is ignored here, unlike Unity, which refuses to destroy an
    /// asset unless it is true.
    /// </summary>
    public static void DestroyImmediate(Object obj, bool allowDestroyingAssets) { if (!Dead(obj)) obj.DestroyNow(); }
    internal virtual void DestroyNow() => destroyed = true;
    /// <summary>
    /// Does nothing in this stub, unlike Unity, which moves the object out of the scene so that it
    /// survives scene loads.
    /// </summary>
    public static void DontDestroyOnLoad(Object target) { }

    public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsByType<T>(FindObjectsInactive.Exclude, FindObjectsSortMode.None);
    public static T[] FindObjectsByType<T>(FindObjectsInactive inactive, FindObjectsSortMode sortMode) where T : Object
    {
        GameObject.all.RemoveAll(g => g.destroyed);
        var found = new List<T>();
        foreach (GameObject go in GameObject.all)
            if (inactive == FindObjectsInactive.Include || go.activeInHierarchy)
            {
                if (go is T g) found.Add(g);
                foreach (Component c in go.components) if (c is T t) found.Add(t);
            }
        if (sortMode == FindObjectsSortMode.InstanceID) found.Sort((a, b) => a.GetInstanceID().CompareTo(b.GetInstanceID()));
        return found.ToArray();
    }

    public static T Instantiate<T>(T original) where T : Object => Clone(original, null, false, null);
    public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => Clone(original, parent, worldPositionStays, null);
    public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => Clone(original, null, false, (position, rotation));

    static T Clone<T>(T original, Transform parent, bool worldStays, (Vector3 p, Quaternion r)? place) where T : Object
    {
        if (Dead(original)) throw new ArgumentException("The Object you want to instantiate is null.");
        GameObject source = original switch { GameObject g => g, Component c => c.gameObject, _ => null };
        if (source == null)
        {
            var copy = (Object)original.MemberwiseClone();
            copy.Reidentify(); copy.AfterClone(); copy.objectName = original.name + "(Clone)";
            if (copy is ScriptableObject) Copier.CopyFields(original, copy, new Dictionary<object, object>(ReferenceEqualityComparer.Instance) { [original] = copy });
            return (T)copy;
        }
        var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
        Lifecycle.suspended++;
        GameObject root;
        try
        {
            root = CloneTree(source, map);
            root.name = source.name + "(Clone)";
            foreach (var pair in new List<KeyValuePair<object, object>>(map))
                if (pair.Key is Component from && from is not Transform) { Copier.CopyFields(from, pair.Value, map); ((Object)pair.Value).AfterClone(); }
            Transform rt = root.transform, st = source.transform;
            rt.SetParent(parent, false);
            if (place is { } pr) { rt.position = pr.p; rt.rotation = pr.r; }
            else if (parent == null || worldStays) { rt.position = st.position; rt.rotation = st.rotation; rt.SetLossyScale(st.lossyScale); }
        }
        finally { Lifecycle.suspended--; }
        GameObject.RefreshActive(root);
        return (T)map[original];
    }

    static GameObject CloneTree(GameObject source, Dictionary<object, object> map)
    {
        var go = new GameObject(source.name, source.transform is RectTransform ? new[] { typeof(RectTransform) } : Type.EmptyTypes)
        { layer = source.layer, tag = source.tag };
        go.activeSelf = source.activeSelf;
        map[source] = go; map[source.transform] = go.transform;
        go.transform.CopyLocal(source.transform);
        foreach (Component c in source.components)
        {
            if (c is Transform) continue;
            var copy = (Component)Activator.CreateInstance(c.GetType(), true);
            copy.Attach(go); map[c] = copy;
            if (c is Behaviour b) ((Behaviour)copy).enabledField = b.enabledField;
        }
        foreach (Transform child in source.transform.children)
            CloneTree(child.gameObject, map).transform.SetParent(go.transform, false);
        return go;
    }

    internal void Reidentify() { instanceId = ++nextId; destroyed = false; }
    internal virtual void AfterClone() { }
}

// Copies component fields on Instantiate as the engine's serializer would: references into the cloned hierarchy are
// remapped, [Serializable] classes, arrays and lists are copied, delegates, readonly and [NonSerialized] fields keep the
// new instance's own values, other values are shared.
static partial class Copier
{
    static readonly Dictionary<Type, FieldInfo[]> cache = new();

    static FieldInfo[] Fields(Type type)
    {
        if (cache.TryGetValue(type, out var found)) return found;
        var list = new List<FieldInfo>();
        for (Type t = type; t != typeof(MonoBehaviour) && t != typeof(Behaviour) && t != typeof(Component) && t != typeof(ScriptableObject) && t != typeof(Object) && t != typeof(object); t = t.BaseType)
            foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                if (!f.IsInitOnly && !f.IsDefined(typeof(NonSerializedAttribute), false) && !typeof(Delegate).IsAssignableFrom(f.FieldType)) list.Add(f);
        return cache[type] = list.ToArray();
    }

    internal static void CopyFields(object from, object to, Dictionary<object, object> map)
    {
        foreach (FieldInfo f in Fields(from.GetType()))
        {
            object v = f.GetValue(from);
            if (v != null && !Serializable(v.GetType()) && v is IEnumerable && v is not string && v is not Object) continue;
            f.SetValue(to, Value(v, map));
        }
    }

    static bool Serializable(Type t) => t.IsArray || t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>) || !t.IsValueType && t.IsDefined(typeof(SerializableAttribute), false) && t != typeof(string) && t.Namespace?.StartsWith("System") != true && !typeof(Object).IsAssignableFrom(t);

    static object Value(object v, Dictionary<object, object> map)
    {
        if (v == null) return null;
        if (v is Object o) return map.TryGetValue(o, out object m) ? m : o;
        Type t = v.GetType();
        if (t.IsValueType) { if (!t.IsPrimitive && !t.IsEnum) CopyFields(v, v, map); return v; }
        if (!Serializable(t)) return v;
        if (map.TryGetValue(v, out object done)) return done;
        if (v is Array a)
        {
            if (t.GetElementType().IsPrimitive) return map[v] = a.Clone();
            Array copy = Array.CreateInstance(t.GetElementType(), a.Length); map[v] = copy;
            for (int i = 0; i < a.Length; i++) copy.SetValue(Value(a.GetValue(i), map), i);
            return copy;
        }
        if (v is IList list)
        {
            var copy = (IList)Activator.CreateInstance(t); map[v] = copy;
            foreach (object e in list) copy.Add(Value(e, map));
            return copy;
        }
        object clone = Activator.CreateInstance(t, true); map[v] = clone;
        CopyFields(v, clone, map);
        return clone;
    }
}

public partial class ScriptableObject : Object
{
    public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
    public static ScriptableObject CreateInstance(Type type)
    {
        var o = (ScriptableObject)Activator.CreateInstance(type, true);
        Lifecycle.Call(o, "Awake"); Lifecycle.Call(o, "OnEnable");
        return o;
    }
}

public enum FindObjectsInactive { Exclude, Include }
public enum FindObjectsSortMode { None, InstanceID }

[AttributeUsage(AttributeTargets.Class)]
public partial class DefaultExecutionOrder : Attribute
{
    public DefaultExecutionOrder(int order) { this.order = order; }
    public int order { get; }
}
