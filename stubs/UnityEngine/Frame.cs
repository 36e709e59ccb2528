// Stand-in for the Unity engine's API (not the engine): time, logging, coroutines and the frame driver.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine;

// The stand-in's own frame driver, not engine API: the host calls Frame() once per frame.
public static class EngineLoop
{
    /// <summary>
    /// Runs engine messages and coroutines from the host's calls to Frame: Awake runs once a
    /// component is active, Start on a later Frame once it is active and enabled, and coroutines
    /// take one step per frame after their first.
    /// </summary>
    private static readonly List<Component> starts = new List<Component>();
    private static readonly List<Coroutine> running = new List<Coroutine>();
    private static readonly Dictionary<(Type, string), MethodInfo> methods = new Dictionary<(Type, string), MethodInfo>();

    public static bool QuitRequested { get; internal set; }

    // One frame: time advances, queued Starts run, then each coroutine whose wait is over takes one step.
    public static void Frame()
    {
        Time.frameCount++;
        Component[] due = starts.ToArray();
        starts.Clear();
        foreach (Component c in due)
        {
            if (c.destroyed || c.started) continue;
            if (!c.go.activeInHierarchy || c is Behaviour b && !b.enabled)
            {
                starts.Add(c); // Start waits until the component is active and enabled
                continue;
            }
            c.started = true;
            Call(c, "Start");
        }
        foreach (Coroutine co in running.ToArray())
        {
            if (co.done) continue;
            // Only destruction ends a coroutine here; Unity also stops an object's coroutines when
            // its GameObject is deactivated.
            if (co.owner is not null && co.owner.destroyed) co.done = true;
            else if (co.Ready) co.Step();
        }
        running.RemoveAll(co => co.done);
    }

    internal static void Wake(Component c)
    {
        if (c.awoken || c.destroyed) return;
        c.awoken = true;
        Call(c, "Awake");
        if (!c.destroyed && Find(c.GetType(), "Start") is not null) starts.Add(c);
    }

    internal static Coroutine Run(MonoBehaviour owner, IEnumerator routine)
    {
        var co = new Coroutine(owner, routine);
        co.Step();
        if (!co.done) running.Add(co);
        return co;
    }

    // Calls a parameterless message method (Awake, Start, OnDestroy) found by name; an IEnumerator result runs as a coroutine.
    internal static void Call(Component c, string name)
    {
        MethodInfo m = Find(c.GetType(), name);
        if (m is null) return;
        try
        {
            if (m.Invoke(c, null) is IEnumerator routine && c is MonoBehaviour mb) mb.StartCoroutine(routine);
        }
        catch (TargetInvocationException e)
        {
            Debug.LogException(e.InnerException ?? e);
        }
        catch (Exception e)
        {
            Debug.LogException(e);
        }
    }

    private static MethodInfo Find(Type type, string name)
    {
        if (methods.TryGetValue((type, name), out MethodInfo m)) return m;
        const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
        for (Type t = type; m is null && t is not null && t != typeof(Component); t = t.BaseType)
            m = t.GetMethod(name, flags, null, Type.EmptyTypes, null);
        return methods[(type, name)] = m;
    }
}

public sealed class Coroutine
{
    internal readonly MonoBehaviour owner;
    private readonly IEnumerator routine;
    private object wait;
    private int waitFrame;
    internal bool done;

    internal Coroutine(MonoBehaviour owner, IEnumerator routine)
    {
        this.owner = owner;
        this.routine = routine;
    }

    // A wait never ends in the frame it began in.
    internal bool Ready => Time.frameCount > waitFrame && wait switch
    {
        WaitForSecondsRealtime w => Time.realtimeSinceStartup >= w.until,
        Coroutine c => c.done,
        _ => true,
    };

    internal void Step()
    {
        while (true)
        {
            object current;
            try
            {
                if (!routine.MoveNext())
                {
                    done = true;
                    return;
                }
                current = routine.Current;
            }
            catch (Exception e)
            {
                done = true;
                Debug.LogException(e);
                return;
            }
            if (current is IEnumerator nested) current = EngineLoop.Run(owner, nested);
            if (current is Coroutine inner && inner.done) continue;
            wait = current;
            waitFrame = Time.frameCount;
            return;
        }
    }
}

/// <summary>
/// Ready's default case resumes a yield of this on the next Frame, whereas Unity resumes it at the
/// end of the same frame.
/// </summary>
public sealed class WaitForEndOfFrame
{
}

public sealed class WaitForSecondsRealtime
{
    internal readonly float until;

    public WaitForSecondsRealtime(float time) { until = Time.realtimeSinceStartup + time; }
}

public static class Time
{
    private static readonly Stopwatch clock = Stopwatch.StartNew();

    public static float realtimeSinceStartup => (float)clock.Elapsed.TotalSeconds;
    public static int frameCount { get; internal set; }

#pragma warning disable CA2255
    [ModuleInitializer]
    internal static void StartClock() => _ = clock.IsRunning; // the clock starts when the assembly loads
#pragma warning restore CA2255
}

public enum LogType { Error, Assert, Warning, Log, Exception }

public static class Application
{
    public delegate void LogCallback(string condition, string stackTrace, LogType type);

    public static event LogCallback logMessageReceived;

    public static bool runInBackground { get; set; }

    /// <summary>
    /// Only sets the flag for the host to read; nothing stops here.
    /// </summary>
    public static void Quit() => EngineLoop.QuitRequested = true;

    internal static void Report(string condition, string stackTrace, LogType type)
    {
        Console.WriteLine(type == LogType.Log ? condition : "[" + type + "] " + condition);
        try
        {
            logMessageReceived?.Invoke(condition, stackTrace, type);
        }
        catch (Exception e)
        {
            Console.WriteLine("[Exception] a logMessageReceived handler threw " + e.GetType().Name + ": " + e.Message);
        }
    }
}

public static class Debug
{
    public static void LogException(Exception exception) =>
        Application.Report(exception.GetType().Name + ": " + exception.Message, exception.StackTrace ?? "", LogType.Exception);
}
