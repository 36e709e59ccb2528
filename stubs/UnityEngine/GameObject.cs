// Stand-in for the Unity engine's API (not the engine): GameObject, Component, Behaviour, MonoBehaviour and Transform.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine;

/// <summary>
/// Keeps the scene tree in memory: components are held in the order they are added, children are
/// held under each Transform, and Awake goes through EngineLoop when a component or subtree becomes
/// active.
/// </summary>
public sealed class GameObject : Object
{
    internal readonly List<Component> components = new List<Component>();
    internal bool active = true;

    public GameObject() : this("New Game Object") { }

    public GameObject(string name)
    {
        this.name = name;
        transform = new Transform { go = this };
        components.Add(transform);
        live.Add(this);
    }

    public Transform transform { get; }
    public int layer { get; set; }
    public bool activeSelf => active;
    public bool activeInHierarchy => active && (transform.parentT is null || transform.parentT.go.activeInHierarchy);

    public void SetActive(bool value)
    {
        if (active == value) return;
        bool was = activeInHierarchy;
        active = value;
        if (!was && activeInHierarchy) WakeTree(this);
    }

    // Awake for each not-yet-woken component in the active part of the tree: own components first, then children depth-first.
    internal static void WakeTree(GameObject go)
    {
        if (go.destroyed || !go.activeInHierarchy) return;
        foreach (Component c in go.components.ToArray()) EngineLoop.Wake(c);
        foreach (Transform child in go.transform.children.ToArray())
            if (child.go.active) WakeTree(child.go);
    }

    public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

    public Component AddComponent(Type type)
    {
        if (!typeof(Component).IsAssignableFrom(type) || type.IsAbstract)
            throw new ArgumentException("AddComponent: " + type + " is not a component type");
        if (type == typeof(Transform)) return transform;
        var c = (Component)Activator.CreateInstance(type, true);
        c.go = this;
        components.Add(c);
        if (activeInHierarchy) EngineLoop.Wake(c);
        return c;
    }

    public T GetComponent<T>()
    {
        foreach (Component c in components)
            if (!c.destroyed && c is T t) return t;
        return default;
    }

    public Component GetComponent(Type type)
    {
        foreach (Component c in components)
            if (!c.destroyed && type.IsInstanceOfType(c)) return c;
        return null;
    }

    public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);

    public T GetComponentInChildren<T>(bool includeInactive)
    {
        var found = new List<T>();
        if (includeInactive || activeInHierarchy) Collect(this, found, includeInactive, true);
        return found.Count > 0 ? found[0] : default;
    }

    public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);

    public T[] GetComponentsInChildren<T>(bool includeInactive)
    {
        var found = new List<T>();
        if (includeInactive || activeInHierarchy) Collect(this, found, includeInactive, false);
        return found.ToArray();
    }

    // Self first, then children depth-first; true once the first match is found when firstOnly.
    private static bool Collect<T>(GameObject go, List<T> found, bool includeInactive, bool firstOnly)
    {
        foreach (Component c in go.components)
            if (!c.destroyed && c is T t)
            {
                found.Add(t);
                if (firstOnly) return true;
            }
        foreach (Transform child in go.transform.children)
            if ((includeInactive || child.go.active) && Collect(child.go, found, includeInactive, firstOnly)) return true;
        return false;
    }

    public T GetComponentInParent<T>()
    {
        // Inactive GameObjects are searched too, whereas Unity's GetComponentInParent without
        // includeInactive returns components on active GameObjects only.
        for (Transform t = transform; t is not null; t = t.parentT)
        {
            T c = t.go.GetComponent<T>();
            if (c is not null) return c;
        }
        return default;
    }
}

public class Component : Object
{
    internal GameObject go;
    internal bool awoken, started;

    public GameObject gameObject => go;
    public Transform transform => go.transform;
    public T GetComponent<T>() => go.GetComponent<T>();
    public Component GetComponent(Type type) => go.GetComponent(type);
    public T GetComponentInChildren<T>() => go.GetComponentInChildren<T>();
    public T GetComponentInChildren<T>(bool includeInactive) => go.GetComponentInChildren<T>(includeInactive);
    public T[] GetComponentsInChildren<T>() => go.GetComponentsInChildren<T>();
    public T[] GetComponentsInChildren<T>(bool includeInactive) => go.GetComponentsInChildren<T>(includeInactive);
    public T GetComponentInParent<T>() => go.GetComponentInParent<T>();
}

public class Behaviour : Component
{
    public bool enabled { get; set; } = true;
}

public class MonoBehaviour : Behaviour
{
    // The first step runs at once, up to the first yield; then one step per frame.
    public Coroutine StartCoroutine(IEnumerator routine) => EngineLoop.Run(this, routine);
}

public class Transform : Component
{
    internal Transform parentT;
    internal readonly List<Transform> children = new List<Transform>();

    internal Transform() { }

    public Vector3 localPosition { get; set; }
    public Quaternion localRotation { get; set; } = Quaternion.identity;
    public Vector3 localScale { get; set; } = Vector3.one;

    public Vector3 position
    {
        get => parentT is null ? localPosition : parentT.TransformPoint(localPosition);
        set => localPosition = parentT is null ? value : parentT.InverseTransformPoint(value);
    }

    public Quaternion rotation
    {
        get => parentT is null ? localRotation : parentT.rotation * localRotation;
        set => localRotation = parentT is null ? value : Quaternion.Inverse(parentT.rotation) * value;
    }

    public Vector3 lossyScale => parentT is null ? localScale : Vector3.Scale(parentT.lossyScale, localScale);
    public Vector3 forward => rotation * Vector3.forward;
    public Transform parent { get => parentT; set => SetParent(value); }

    public void SetParent(Transform p) => SetParent(p, true);

    // Local values are kept whatever worldPositionStays says.
    public void SetParent(Transform p, bool worldPositionStays)
    {
        if (ReferenceEquals(p, parentT)) return;
        parentT?.children.Remove(this);
        parentT = p;
        p?.children.Add(this);
        GameObject.WakeTree(go);
    }

    public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
    {
        this.position = position;
        this.rotation = rotation;
    }

    public Transform Find(string path)
    {
        Transform t = this;
        foreach (string part in path.Split('/'))
        {
            t = t.children.Find(c => !c.destroyed && c.name == part);
            if (t is null) return null;
        }
        return t;
    }

    internal Vector3 TransformPoint(Vector3 p)
    {
        Vector3 inParent = localPosition + localRotation * Vector3.Scale(localScale, p);
        return parentT is null ? inParent : parentT.TransformPoint(inParent);
    }

    internal Vector3 InverseTransformPoint(Vector3 p)
    {
        if (parentT is not null) p = parentT.InverseTransformPoint(p);
        Vector3 q = Quaternion.Inverse(localRotation) * (p - localPosition);
        return new Vector3(q.x / localScale.x, q.y / localScale.y, q.z / localScale.z);
    }
}
