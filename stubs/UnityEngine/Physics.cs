// Stand-in for the Unity engine's API (not the engine): colliders, rigidbodies, layers and sphere overlap queries; nothing is simulated.
using System.Collections.Generic;

namespace UnityEngine;

public static class Physics
{
    public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask)
    {
        var hits = new List<Collider>();
        // Unlike Unity, which tests each collider's shape, a collider counts as hit only when its
        // transform position lies within the radius; size is ignored.
        foreach (Collider c in Object.FindObjectsByType<Collider>(FindObjectsSortMode.None))
            if (c.enabled && (layerMask & (1 << c.gameObject.layer)) != 0 && Vector3.Distance(c.transform.position, position) <= radius)
                hits.Add(c);
        return hits.ToArray();
    }
}

public class Collider : Component
{
    public Vector3 size;

    public bool enabled { get; set; } = true;
    public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();
    public Bounds bounds => new Bounds(transform.position, size);
}

public class Rigidbody : Component
{
    public Vector3 position { get => transform.position; set => transform.position = value; }
    public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
    public Vector3 linearVelocity { get; set; }
}

public struct LayerMask
{
    private static readonly Dictionary<string, int> layers = new Dictionary<string, int>
    {
        ["Default"] = 0, ["character"] = 9, ["piece"] = 10, ["terrain"] = 11, ["item"] = 12,
    };

    public static int NameToLayer(string layerName) => layerName is not null && layers.TryGetValue(layerName, out int l) ? l : -1;

    public static int GetMask(params string[] layerNames)
    {
        int mask = 0;
        foreach (string n in layerNames)
        {
            int l = NameToLayer(n);
            if (l >= 0) mask |= 1 << l;
        }
        return mask;
    }
}
