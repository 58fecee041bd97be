// Stand-in for the Unity engine: the player loop (Frames.Step on a simulated clock), Time, Application, Random, Debug, SystemInfo.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine;

// Runs the engine's frame on a simulated clock: Start, FixedUpdate, Update, animators, LateUpdate, deferred Destroy.
public static partial class Frames
{
    internal static readonly List<(Object obj, float due)> pendingDestroy = new();
    static readonly Dictionary<Type, int> orders = new();
    public static readonly List<Exception> Errors = new();

    static int Order(Type t)
    {
        if (!orders.TryGetValue(t, out int o))
            orders[t] = o = t.GetCustomAttributes(typeof(DefaultExecutionOrder), true).FirstOrDefault() is DefaultExecutionOrder d ? d.order : 0;
        return o;
    }

    public static void Step(int count = 1)
    {
        for (int i = 0; i < count; i++) One();
    }

    static void One()
    {
        Time.Advance();
        MonoBehaviour.all.RemoveAll(m => m.destroyed);
        MonoBehaviour[] scripts = MonoBehaviour.all.OrderBy(m => Order(m.GetType())).ToArray();
        foreach (MonoBehaviour m in scripts) if (m.onEnabled && !m.started && !m.destroyed) { m.started = true; Lifecycle.Call(m, "Start"); }
        // FixedUpdate runs once each frame, where Unity runs it once per fixed step that fits in
        // the elapsed time, which can be zero or several.
        Run(scripts, "FixedUpdate");
        Run(scripts, "Update");
        Animator.UpdateAll(Time.deltaTime);
        Run(scripts, "LateUpdate");
        FlushDestroy();
        Input.EndFrame();
    }

    static void Run(MonoBehaviour[] scripts, string message)
    {
        foreach (MonoBehaviour m in scripts) if (m.onEnabled && m.started && !m.destroyed) Lifecycle.Call(m, message);
    }

    public static void FlushDestroy()
    {
        while (true)
        {
            int i = pendingDestroy.FindIndex(p => p.due <= Time.time);
            if (i < 0) return;
            Object o = pendingDestroy[i].obj; pendingDestroy.RemoveAt(i);
            if (o) o.DestroyNow();
        }
    }
}

public static partial class Time
{
    static double clock, unscaled;
    public static float time => (float)clock;
    public static float unscaledTime => (float)unscaled;
    public static float realtimeSinceStartup => (float)unscaled;
    public static float deltaTime { get; private set; }
    public static float unscaledDeltaTime { get; private set; }
    public static float fixedDeltaTime { get; set; } = .02f;
    public static float timeScale { get; set; } = 1f;
    public static int frameCount { get; private set; }

    /// <summary>
    /// Each frame lasts a fixed 0.02 seconds, scaled by timeScale, unlike Unity's real frame time.
    /// </summary>
    internal static void Advance()
    {
        frameCount++;
        unscaledDeltaTime = .02f; unscaled += .02;
        deltaTime = .02f * timeScale; clock += .02 * timeScale;
    }
}

public static partial class Application
{
    static bool? batch;
    public static bool isBatchMode => batch ??= Environment.GetCommandLineArgs().Any(a => a.Equals("-batchmode", StringComparison.OrdinalIgnoreCase));
    public static void SetBatchMode(bool value) => batch = value;
}

public static partial class Random
{
    /// <summary>
    /// Seeded with 0, so runs repeat; Unity seeds randomly at startup.
    /// </summary>
    static System.Random rng = new(0);
    public static void InitState(int seed) => rng = new System.Random(seed);
    public static float value => (float)rng.NextDouble();
    /// <summary>
    /// This never reaches max, which Unity's float Range can return.
    /// </summary>
    public static float Range(float min, float max) => min + (float)rng.NextDouble() * (max - min);
    public static int Range(int min, int max) => max > min ? rng.Next(min, max) : min;
}

public enum LogType { Error, Assert, Warning, Log, Exception }

public static partial class Debug
{
    public static void Log(object message) => Write(LogType.Log, message);
    public static void LogWarning(object message) => Write(LogType.Warning, message);
    public static void LogError(object message) => Write(LogType.Error, message);
    public static void LogException(Exception e) { Frames.Errors.Add(e); Write(LogType.Exception, e); }
    static void Write(LogType type, object message) => System.Console.WriteLine("[" + type + ": Unity] " + message);
}

public static partial class SystemInfo
{
    public static UnityEngine.Rendering.GraphicsDeviceType graphicsDeviceType => UnityEngine.Rendering.GraphicsDeviceType.Null;
}
