// Stand-in for the Unity engine (UnityEngine.dll): Mesh, textures, Sprite and the rendering components as
// plain data (nothing is drawn). Plain working replacement for running the mod outside the game.
using System;

namespace UnityEngine;

public sealed class Mesh : Object
{
    Vector3[] verticesValue = new Vector3[0];
    int[] trianglesValue = new int[0];

    public Mesh() { }

    public bool isReadable { get; private set; } = true;

    // Arrays go in and out as copies; reading a mesh that is no longer readable fails as in the engine.
    public Vector3[] vertices
    {
        get { CheckReadable("vertices"); return (Vector3[])verticesValue.Clone(); }
        set => verticesValue = (Vector3[])(value ?? new Vector3[0]).Clone();
    }

    public int[] triangles
    {
        get { CheckReadable("triangles"); return (int[])trianglesValue.Clone(); }
        set => trianglesValue = (int[])(value ?? new int[0]).Clone();
    }

    public void UploadMeshData(bool markNoLongerReadable)
    {
        if (markNoLongerReadable) isReadable = false;
    }

    void CheckReadable(string what)
    {
        if (!isReadable)
            throw new InvalidOperationException("Not allowed to access " + what + " on mesh '" + name + "' (isReadable is false; Read/Write must be enabled in import settings)");
    }
}

public class MeshFilter : Component
{
}

public class Renderer : Component
{
}

public class MeshRenderer : Renderer
{
}

public class LODGroup : Component
{
}

public class ParticleSystem : Component
{
}

public class ParticleSystemRenderer : Renderer
{
}

public class Texture : Object
{
    protected Texture() { }

    public int width { get; protected set; }
    public int height { get; protected set; }
}

public class Texture2D : Texture
{
    static Texture2D white;

    public Texture2D(int width, int height)
    {
        this.width = width;
        this.height = height;
    }

    // A 4x4 white texture, made once (again if it was destroyed).
    public static Texture2D whiteTexture => white ? white : white = new Texture2D(4, 4) { name = "WhiteTexture" };
}

public sealed class Sprite : Object
{
    Sprite() { }

    public Texture2D texture { get; private set; }
    public Rect rect { get; private set; }

    public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new Sprite { texture = texture, rect = rect };
}

public class Canvas : Behaviour
{
}
