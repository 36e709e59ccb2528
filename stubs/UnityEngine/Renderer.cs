// Stand-in for the Unity engine's API (not the engine): renderers, meshes, the camera and screenshots; nothing is drawn.
using System.Collections.Generic;

namespace UnityEngine;

public class Renderer : Component
{
    public bool enabled { get; set; } = true;

    // No renderer: the bounds are a point at the object's position.
    public Bounds bounds => new Bounds(transform.position, Vector3.zero);
}

public class SkinnedMeshRenderer : Renderer
{
    public Mesh sharedMesh { get; set; }
    public Transform rootBone { get; set; }

    // No skinning: the baked mesh gets the shared mesh's vertices as they are.
    public void BakeMesh(Mesh mesh)
    {
        if (sharedMesh != null && mesh != null) mesh.vertices = sharedMesh.vertices;
    }
}

public class ParticleSystemRenderer : Renderer
{
}

public class Mesh : Object
{
    private Vector3[] verts = new Vector3[0];

    public Mesh() { }

    public Vector3[] vertices
    {
        get => (Vector3[])verts.Clone();
        set => verts = value is null ? new Vector3[0] : (Vector3[])value.Clone();
    }

    public int vertexCount => verts.Length;

    public Bounds bounds
    {
        get
        {
            if (verts.Length == 0) return default;
            var b = new Bounds(verts[0], Vector3.zero);
            foreach (Vector3 v in verts) b.Encapsulate(v);
            return b;
        }
    }

    public void GetVertices(List<Vector3> into)
    {
        into.Clear();
        into.AddRange(verts);
    }
}

// A picture asset; only named as a type by the game stand-in.
public class Sprite : Object
{
}

public class Camera : Behaviour
{
    public float fieldOfView { get; set; } = 60;

    // The first live, enabled camera.
    public static Camera main
    {
        get
        {
            foreach (Camera c in FindObjectsByType<Camera>(FindObjectsSortMode.None))
                if (c.enabled) return c;
            return null;
        }
    }
}

public static class ScreenCapture
{
    // No renderer, so no picture is taken.
    public static void CaptureScreenshot(string filename) { }
}
