// Stand-in for the Unity engine's API (not the engine): the base Object, Instantiate, Destroy and the registry of live objects.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine;

public enum FindObjectsSortMode { None, InstanceID }

public class Object
{
    // Every live GameObject in creation order; FindObjectsByType reads it.
    internal static readonly List<GameObject> live = new List<GameObject>();

    private string _name = "";
    internal bool destroyed, dying;

    public string name
    {
        get => this is Component c ? (c.go is null ? "" : c.go._name) : _name;
        set
        {
            if (this is Component c) { if (c.go is not null) c.go._name = value; }
            else _name = value;
        }
    }

    // A destroyed object compares equal to null and converts to false, as in the engine.
    private static bool IsNull(Object o) => o is null || o.destroyed;
    public static bool operator ==(Object a, Object b) => IsNull(a) || IsNull(b) ? IsNull(a) && IsNull(b) : ReferenceEquals(a, b);
    public static bool operator !=(Object a, Object b) => !(a == b);
    public static implicit operator bool(Object o) => !IsNull(o);
    public override bool Equals(object other) => ReferenceEquals(this, other);
    public override int GetHashCode() => RuntimeHelpers.GetHashCode(this);
    public override string ToString() => name + " (" + GetType().FullName + ")";

    /// <summary>
    /// Unlike Unity, where a clone keeps the original's active state, every clone here comes out
    /// active and is woken at once.
    /// </summary>
    public static T Instantiate<T>(T original) where T : Object => (T)Clone(original, false, default, default);

    public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object =>
        (T)Clone(original, true, position, rotation);

    private static Object Clone(Object original, bool place, Vector3 position, Quaternion rotation)
    {
        if (IsNull(original)) throw new ArgumentException("The Object you want to instantiate is null.");
        var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
        GameObject src = original as GameObject ?? (original as Component)?.go;
        if (src is null)
        {
            var copy = (Object)New(original.GetType());
            map[original] = copy;
            CopyFields(original, copy, typeof(Object), map);
            copy._name = original._name + "(Clone)";
            return copy;
        }
        var pairs = new List<(Component from, Component to)>();
        GameObject root = CopyTree(src, null, map, pairs);
        foreach (var (from, to) in pairs) CopyFields(from, to, typeof(Component), map);
        // The copy is active even when the prefab is not; prefabs are kept inactive so they never wake.
        root._name = src._name + "(Clone)";
        root.active = true;
        root.transform.localPosition = place ? position : src.transform.position;
        root.transform.localRotation = place ? rotation : src.transform.rotation;
        GameObject.WakeTree(root);
        return (Object)map[original];
    }

    private static GameObject CopyTree(GameObject src, Transform parent, Dictionary<object, object> map,
        List<(Component, Component)> pairs)
    {
        var go = new GameObject(src._name) { layer = src.layer, active = src.active };
        Transform s = src.transform, t = go.transform;
        map[src] = go;
        map[s] = t;
        t.localPosition = s.localPosition;
        t.localRotation = s.localRotation;
        t.localScale = s.localScale;
        if (parent is not null)
        {
            t.parentT = parent;
            parent.children.Add(t);
        }
        foreach (Component c in src.components)
        {
            if (c is Transform || c.destroyed) continue;
            var copy = (Component)New(c.GetType());
            copy.go = go;
            go.components.Add(copy);
            map[c] = copy;
            pairs.Add((c, copy));
        }
        foreach (Transform child in s.children) CopyTree(child.go, t, map, pairs);
        return go;
    }

    private static object New(Type type)
    {
        ConstructorInfo ctor = type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes);
        return ctor is not null ? ctor.Invoke(null) : RuntimeHelpers.GetUninitializedObject(type);
    }

    // Copies every instance field declared below `stop`, except [NonSerialized] ones.
    private static void CopyFields(object from, object to, Type stop, Dictionary<object, object> map)
    {
        // Unity's Instantiate copies only public and [SerializeField] fields. This copies private
        // instance fields too, skipping only [NonSerialized] ones.
        const BindingFlags all = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
        for (Type t = from.GetType(); t is not null && t != stop && t != typeof(object); t = t.BaseType)
            foreach (FieldInfo f in t.GetFields(all))
                if (!f.IsDefined(typeof(NonSerializedAttribute), false))
                    f.SetValue(to, CopyValue(f.GetValue(from), map));
    }

    private static object CopyValue(object v, Dictionary<object, object> map)
    {
        if (v is null || v is string || v is Delegate || v.GetType().IsValueType) return v;
        if (map.TryGetValue(v, out object mapped)) return mapped;
        if (v is Object) return v; // outside the copied hierarchy, e.g. a prefab
        Type type = v.GetType();
        if (v is Array a && a.Rank == 1)
        {
            Array n = Array.CreateInstance(type.GetElementType(), a.Length);
            for (int i = 0; i < a.Length; i++) n.SetValue(CopyValue(a.GetValue(i), map), i);
            return n;
        }
        if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
        {
            var n = (IList)Activator.CreateInstance(type);
            foreach (object e in (IList)v) n.Add(CopyValue(e, map));
            return n;
        }
        if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Dictionary<,>))
        {
            // Unity does not serialize dictionaries, so its clones start without their contents.
            // Here the dictionary is rebuilt with the same comparer and copied entries.
            var n = (IDictionary)Activator.CreateInstance(type, type.GetProperty("Comparer").GetValue(v));
            foreach (DictionaryEntry e in (IDictionary)v) n.Add(CopyValue(e.Key, map), CopyValue(e.Value, map));
            return n;
        }
        // [Serializable] classes of the game and the plugin are deep-copied; the runtime's own are not.
        if (type.IsDefined(typeof(SerializableAttribute), false) && type.Assembly != typeof(object).Assembly)
        {
            object copy = New(type);
            map[v] = copy; // keeps cycles finite
            CopyFields(v, copy, typeof(object), map);
            return copy;
        }
        return v;
    }

    /// <summary>
    /// Unity defers destruction to the end of the frame. Here OnDestroy runs, the object and its
    /// children are marked destroyed, and the GameObject leaves live before Destroy returns.
    /// </summary>
    public static void Destroy(Object obj)
    {
        if (IsNull(obj) || obj.dying) return;
        if (obj is GameObject go)
        {
            go.transform.parentT?.children.Remove(go.transform);
            Kill(go);
        }
        else if (obj is Component c)
        {
            if (c is Transform) return; // the engine refuses this too
            c.dying = true;
            if (c.awoken) EngineLoop.Call(c, "OnDestroy");
            c.destroyed = true;
            c.go.components.Remove(c);
        }
        else obj.destroyed = true;
    }

    private static void Kill(GameObject go)
    {
        go.dying = true;
        foreach (Component c in go.components.ToArray())
        {
            c.dying = true;
            if (c.awoken) EngineLoop.Call(c, "OnDestroy");
        }
        foreach (Transform child in go.transform.children.ToArray()) Kill(child.go);
        foreach (Component c in go.components) c.destroyed = true;
        go.destroyed = true;
        live.Remove(go);
    }

    /// <summary>
    /// The sort mode is ignored and results always come in creation order, whereas Unity sorts by
    /// instance ID when asked.
    /// </summary>
    public static T[] FindObjectsByType<T>(FindObjectsSortMode mode) where T : Object
    {
        var found = new List<T>();
        foreach (GameObject go in live)
        {
            if (!go.activeInHierarchy) continue;
            if (go is T g) found.Add(g);
            foreach (Component c in go.components)
                if (!c.destroyed && c is T t) found.Add(t);
        }
        return found.ToArray();
    }
}
