// Stand-in for the Unity engine's player loop and Time (not the real engine): one call to Frame() runs one 1/60 s frame.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;

namespace UnityEngine;

public static class Time
{
    internal static double now;
    static readonly Stopwatch clock = Stopwatch.StartNew();
    public static float time => (float)now;
    public static float deltaTime { get; internal set; } = 1f / 60f;
    public static float fixedDeltaTime => 1f / 60f;
    public static float realtimeSinceStartup => (float)clock.Elapsed.TotalSeconds;
    public static int frameCount { get; internal set; }
}

public static class EngineLoop
{
    internal static readonly List<Coroutine> coroutines = new();
    static readonly Dictionary<(Type, string), MethodInfo> methods = new();

    public static void Frame()
    {
        Time.frameCount++;
        // Time advances a fixed 1/60 s per call, rather than by the measured frame time Unity
        // uses.
        Time.now += 1.0 / 60.0;
        Time.deltaTime = Time.fixedDeltaTime;
        foreach (var m in Live()) if (!m.started && !m.destroyed && m.isActiveAndEnabled) { m.started = true; Invoke(m, "Start"); }
        foreach (var rb in GameObject.all.ToArray().SelectMany(g => g.components.OfType<Rigidbody>())) rb.force = Vector3.zero;
        // FixedUpdate runs exactly once per frame here, while Unity runs it zero or more times to
        // match elapsed time.
        Pass("FixedUpdate");
        Pass("Update");
        Coroutines();
        Pass("LateUpdate");
        Object.FlushDestroyQueue();
    }

    static MonoBehaviour[] Live() =>
        GameObject.all.Where(g => g.activeInHierarchy).SelectMany(g => g.components.OfType<MonoBehaviour>()).ToArray();

    static void Pass(string method)
    {
        foreach (var m in Live()) if (m.started && !m.destroyed && m.isActiveAndEnabled) Invoke(m, method);
    }

    internal static void Invoke(MonoBehaviour b, string method)
    {
        var type = b.GetType();
        if (!methods.TryGetValue((type, method), out var mi))
        {
            for (var t = type; mi == null && t != typeof(MonoBehaviour); t = t.BaseType)
                mi = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            methods[(type, method)] = mi;
        }
        if (mi == null) return;
        try { mi.Invoke(b, null); }
        catch (TargetInvocationException e) { Console.Error.WriteLine($"{type.Name}.{method} on '{b.gameObject.name}': {e.InnerException}"); }
    }

    static void Coroutines()
    {
        foreach (var c in coroutines.ToArray())
        {
            if (c.done) continue;
            if (c.owner.destroyed || !c.owner.gameObject.activeInHierarchy) { c.done = true; continue; }
            // Any yielded object except an unfinished Coroutine resumes next frame, so a wait such
            // as WaitForSeconds ends after one frame instead of on Unity's timing.
            if (c.frame <= Time.frameCount && c.wait switch
                {
                    Coroutine inner => inner.done,
                    _ => true
                })
                Step(c);
        }
        coroutines.RemoveAll(c => c.done);
    }

    internal static void Step(Coroutine c)
    {
        c.wait = null;
        while (c.stack.Count > 0 && !c.done)
        {
            var top = c.stack.Peek();
            object y;
            try
            {
                if (!top.MoveNext()) { c.stack.Pop(); continue; }
                y = top.Current;
            }
            catch (Exception e) { Console.Error.WriteLine($"Coroutine on '{c.owner.gameObject.name}': {e}"); break; }
            if (y is System.Collections.IEnumerator inner) { c.stack.Push(inner); continue; }
            if (y is Coroutine co && co.done) continue;
            c.wait = y;
            c.frame = Time.frameCount + 1;
            return;
        }
        c.done = true;
        foreach (var w in coroutines.ToArray()) if (w.wait == c && !w.done) Step(w);
    }
}
