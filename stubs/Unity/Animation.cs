// Stand-in for the Unity engine: Animator, controllers with named layers and states, override controllers, clips and events.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;

namespace UnityEngine;

public partial class AnimationClip : Object
{
    List<AnimationEvent> eventList = new();
    public AnimationClip() { }
    /// <summary>
    /// Unity's clips have no such constructor, and their length and looping are read-only; here
    /// both are set directly, with the length defaulting to 1 second.
    /// </summary>
    public AnimationClip(string name, float length, bool isLooping = false) { this.name = name; this.length = length; this.isLooping = isLooping; }
    public float length { get; set; } = 1f;
    public bool isLooping { get; set; }
    public AnimationEvent[] events { get => eventList.ToArray(); set => eventList = new List<AnimationEvent>(value ?? Array.Empty<AnimationEvent>()); }
    public void AddEvent(AnimationEvent e) => eventList.Add(e);
    internal override void AfterClone() => eventList = new List<AnimationEvent>(eventList);
}

public sealed partial class AnimationEvent
{
    public string functionName = "", stringParameter = "";
    public float time, floatParameter;
    public int intParameter;
    public Object objectReferenceParameter;
}

// A controller is a list of layers, each a list of named states playing a clip; the first state is the layer's default.
public partial class RuntimeAnimatorController : Object
{
    internal sealed class State { internal string name, tag; internal int shortHash, fullHash, tagHash; internal AnimationClip clip; }
    internal sealed class Layer { internal string name; internal float weight; internal readonly List<State> states = new(); }
    internal readonly List<Layer> ownLayers = new();
    internal virtual List<Layer> layers => ownLayers;
    internal virtual AnimationClip Effective(AnimationClip clip) => clip;
    public virtual AnimationClip[] animationClips => layers.SelectMany(l => l.states).Select(s => s.clip).Where(c => c).Distinct().ToArray();

    /// <summary>
    /// Unity's runtime controllers have no building methods; here layers and states are added in
    /// code, each state hashed by its own name and by layer name, dot and state name.
    /// </summary>
    public int AddLayer(string name, float defaultWeight = 1f) { ownLayers.Add(new Layer { name = name, weight = defaultWeight }); return ownLayers.Count - 1; }
    public void AddState(int layer, string name, AnimationClip clip, string tag = "")
    {
        Layer l = ownLayers[layer];
        l.states.Add(new State { name = name, tag = tag ?? "", clip = clip, shortHash = Animator.StringToHash(name), fullHash = Animator.StringToHash(l.name + "." + name), tagHash = Animator.StringToHash(tag ?? "") });
    }
}

public partial class AnimatorOverrideController : RuntimeAnimatorController
{
    readonly Dictionary<AnimationClip, AnimationClip> overrides = new(ReferenceEqualityComparer.Instance);
    public AnimatorOverrideController() { }
    public AnimatorOverrideController(RuntimeAnimatorController controller) { runtimeAnimatorController = controller; }
    public RuntimeAnimatorController runtimeAnimatorController { get; set; }
    internal override List<Layer> layers => runtimeAnimatorController ? runtimeAnimatorController.layers : ownLayers;
    internal override AnimationClip Effective(AnimationClip clip)
    {
        clip = runtimeAnimatorController ? runtimeAnimatorController.Effective(clip) : clip;
        return clip is not null && overrides.TryGetValue(clip, out AnimationClip o) && o ? o : clip;
    }
    AnimationClip[] Originals => runtimeAnimatorController ? runtimeAnimatorController.animationClips : Array.Empty<AnimationClip>();
    public override AnimationClip[] animationClips => Originals.Select(Effective).ToArray();

    public AnimationClip this[AnimationClip original]
    {
        get => original is not null && overrides.TryGetValue(original, out AnimationClip o) && o ? o : original;
        set { if (original is null) return; if (value) overrides[original] = value; else overrides.Remove(original); }
    }
    public AnimationClip this[string name]
    {
        get => this[Array.Find(Originals, c => c.name == name)];
        set => this[Array.Find(Originals, c => c.name == name)] = value;
    }
    public void GetOverrides(List<KeyValuePair<AnimationClip, AnimationClip>> result)
    {
        result.Clear();
        foreach (AnimationClip c in Originals) result.Add(new(c, overrides.TryGetValue(c, out AnimationClip o) && o ? o : null));
    }
    public void ApplyOverrides(IList<KeyValuePair<AnimationClip, AnimationClip>> list) { foreach (var pair in list) this[pair.Key] = pair.Value; }
}

public partial struct AnimatorStateInfo
{
    public int fullPathHash, shortNameHash, tagHash;
    public float normalizedTime, length, speed;
    public bool loop;
    public bool IsName(string name) { int h = Animator.StringToHash(name); return h == shortNameHash || h == fullPathHash; }
}

public partial class Animator : Behaviour
{
    sealed class Track { internal RuntimeAnimatorController.State current, next; internal float time, nextTime, fade, fadeLength, weight; }
    internal static readonly List<Animator> all = new();
    RuntimeAnimatorController controller;
    Track[] tracks = Array.Empty<Track>();
    readonly Dictionary<int, float> floats = new();
    readonly Dictionary<int, bool> bools = new();
    public float speed { get; set; } = 1f;

    public static int StringToHash(string name)
    {
        uint crc = 0xFFFFFFFF;
        foreach (byte b in Encoding.UTF8.GetBytes(name ?? "")) { crc ^= b; for (int k = 0; k < 8; k++) crc = (crc >> 1) ^ (0xEDB88320 & (uint)-(int)(crc & 1)); }
        return (int)~crc;
    }

    internal override void Attach(GameObject go) { base.Attach(go); all.Add(this); }
    internal override void AfterClone() => runtimeAnimatorController = controller;

    public RuntimeAnimatorController runtimeAnimatorController
    {
        get => controller;
        set
        {
            controller = value;
            var layers = value ? value.layers : new List<RuntimeAnimatorController.Layer>();
            tracks = layers.Select(l => new Track { current = l.states.FirstOrDefault(), weight = l.weight }).ToArray();
        }
    }
    List<RuntimeAnimatorController.Layer> Layers => controller ? controller.layers : new();
    public int layerCount => tracks.Length;
    public string GetLayerName(int layer) => Layers[layer].name;
    public float GetLayerWeight(int layer) => layer == 0 ? 1f : tracks[layer].weight;
    public void SetLayerWeight(int layer, float weight) { if (layer > 0) tracks[layer].weight = weight; }
    public bool HasState(int layer, int stateID) => Find(layer, stateID) != null;

    RuntimeAnimatorController.State Find(int layer, int hash) =>
        layer >= 0 && layer < tracks.Length ? Layers[layer].states.Find(s => s.shortHash == hash || s.fullHash == hash) : null;
    int LayerOf(int hash, int layer)
    {
        if (layer >= 0) return layer;
        for (int i = 0; i < tracks.Length; i++) if (Find(i, hash) != null) return i;
        return -1;
    }
    float Length(RuntimeAnimatorController.State s)
    {
        AnimationClip c = s == null ? null : controller.Effective(s.clip);
        return c && c.length > 0f ? c.length : 1f;
    }

    public void Play(int stateNameHash, int layer = -1, float normalizedTime = float.NegativeInfinity)
    {
        layer = LayerOf(stateNameHash, layer);
        RuntimeAnimatorController.State s = Find(layer, stateNameHash);
        if (s == null) { Debug.LogWarning("Animator.Play: state could not be found"); return; }
        Track t = tracks[layer];
        bool same = t.current == s;
        t.current = s; t.next = null;
        if (!float.IsNegativeInfinity(normalizedTime)) t.time = normalizedTime * Length(s);
        else if (!same) t.time = 0f;
    }
    public void CrossFadeInFixedTime(int stateHashName, float fixedTransitionDuration, int layer = -1, float fixedTimeOffset = 0f)
    {
        layer = LayerOf(stateHashName, layer);
        RuntimeAnimatorController.State s = Find(layer, stateHashName);
        if (s == null) { Debug.LogWarning("Animator.CrossFade: state could not be found"); return; }
        Track t = tracks[layer];
        if (fixedTransitionDuration <= 0f || t.current == null) { t.current = s; t.next = null; t.time = fixedTimeOffset; return; }
        t.next = s; t.nextTime = fixedTimeOffset; t.fade = 0f; t.fadeLength = fixedTransitionDuration;
    }

    AnimatorStateInfo Info(RuntimeAnimatorController.State s, float time)
    {
        if (s == null) return default;
        AnimationClip c = controller.Effective(s.clip);
        return new AnimatorStateInfo { fullPathHash = s.fullHash, shortNameHash = s.shortHash, tagHash = s.tagHash, length = Length(s), normalizedTime = time / Length(s), speed = speed, loop = c && c.isLooping };
    }
    public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layer) => Info(tracks[layer].current, tracks[layer].time);
    public AnimatorStateInfo GetNextAnimatorStateInfo(int layer) => Info(tracks[layer].next, tracks[layer].nextTime);
    public bool IsInTransition(int layer) => tracks[layer].next != null;

    /// <summary>
    /// Any name is accepted and stored, with no declared parameters behind it: Unity warns about a
    /// parameter that does not exist, while here an unknown one reads false or 0.
    /// </summary>
    public void SetBool(string name, bool value) => bools[StringToHash(name)] = value;
    public bool GetBool(string name) => GetBool(StringToHash(name));
    public bool GetBool(int id) => bools.TryGetValue(id, out bool v) && v;
    public void SetFloat(string name, float value) => floats[StringToHash(name)] = value;
    public float GetFloat(string name) => GetFloat(StringToHash(name));
    public float GetFloat(int id) => floats.TryGetValue(id, out float v) ? v : 0f;
    /// <summary>
    /// A trigger is stored as a bool set to true, and no transition here consumes it, where Unity
    /// resets a trigger once a transition uses it.
    /// </summary>
    public void SetTrigger(string name) => bools[StringToHash(name)] = true;
    public void SetTrigger(int id) => bools[id] = true;

    internal static void UpdateAll(float deltaTime)
    {
        all.RemoveAll(a => a.destroyed);
        foreach (Animator a in all.ToArray()) if (a.isActiveAndEnabled && !a.destroyed) a.Update(deltaTime);
    }

    public void Update(float deltaTime)
    {
        if (!controller) return;
        float dt = deltaTime * speed;
        for (int i = 0; i < tracks.Length; i++)
        {
            Track t = tracks[i];
            bool heard = i == 0 || t.weight > 0f;
            if (t.current != null) t.time = Advance(t.current, t.time, dt, heard);
            if (t.next == null) continue;
            t.nextTime = Advance(t.next, t.nextTime, dt, heard);
            if ((t.fade += dt) >= t.fadeLength) { t.current = t.next; t.time = t.nextTime; t.next = null; }
        }
    }

    // Moves a state's clock and fires the clip's events whose time was passed, as the engine's messages to this object's scripts.
    float Advance(RuntimeAnimatorController.State s, float time, float dt, bool fire)
    {
        float end = time + dt;
        AnimationClip c = controller.Effective(s.clip);
        if (!fire || !c || dt <= 0f) return end;
        float len = Length(s);
        foreach (AnimationEvent e in c.events)
            for (int k = c.isLooping ? (int)Math.Floor(time / len) : 0; k <= (c.isLooping ? (int)Math.Floor(end / len) : 0); k++)
            {
                float at = k * len + e.time;
                if (at > time && at <= end || time == 0f && at == 0f) Send(e);
            }
        return end;
    }

    void Send(AnimationEvent e)
    {
        foreach (Component comp in gameObject.components.ToArray())
        {
            if (comp is not MonoBehaviour mb || mb.destroyed) continue;
            for (Type t = mb.GetType(); t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                MethodInfo m = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                    .FirstOrDefault(x => x.Name == e.functionName && x.GetParameters().Length <= 1);
                // A script without the method is passed over silently, even when no script
                // receives the event, where Unity logs an error for an event with no receiver.
                if (m == null) continue;
                ParameterInfo[] ps = m.GetParameters();
                object arg = ps.Length == 0 ? null : ps[0].ParameterType == typeof(AnimationEvent) ? e : ps[0].ParameterType == typeof(float) ? e.floatParameter
                    : ps[0].ParameterType == typeof(int) ? e.intParameter : ps[0].ParameterType == typeof(string) ? e.stringParameter : e.objectReferenceParameter;
                try { m.Invoke(mb, ps.Length == 0 ? null : new[] { arg }); }
                catch (TargetInvocationException x) { Debug.LogException(x.InnerException ?? x); }
                break;
            }
        }
    }
}
