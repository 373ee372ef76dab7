// Stand-in for the Unity engine (UnityEngine.dll): UnityEngine.UI's VertexHelper, Graphic,
// MaskableGraphic and Image. Nothing is drawn: a graphic builds its mesh at once when made dirty, and
// the host reads it. Plain working replacement for running the mod outside the game.
using System;
using System.Collections.Generic;

namespace UnityEngine.UI;

public class VertexHelper
{
    readonly List<(Vector3 Position, Color Color, Vector2 Uv)> vertices = new List<(Vector3 Position, Color Color, Vector2 Uv)>();
    readonly List<int> indices = new List<int>();

    public void Clear()
    {
        vertices.Clear();
        indices.Clear();
    }

    public void AddVert(Vector3 position, Color color, Vector2 uv0) => vertices.Add((position, color, uv0));

    public void AddTriangle(int idx0, int idx1, int idx2)
    {
        indices.Add(idx0);
        indices.Add(idx1);
        indices.Add(idx2);
    }

    // Stand-in only, for the host to read what was built.
    public IReadOnlyList<(Vector3 Position, Color Color, Vector2 Uv)> Vertices => vertices;
}

// Graphics need a RectTransform: objects holding graphics are created with
// new GameObject(name, typeof(RectTransform)).
public abstract class Graphic : Behaviour
{
    Color colorValue = Color.white;

    public virtual Color color { get => colorValue; set => colorValue = value; }
    public bool raycastTarget { get; set; } = true;

    public RectTransform rectTransform => transform as RectTransform ?? throw new InvalidOperationException(
        GetType().Name + " on '" + name + "' needs a RectTransform: create objects holding graphics with new GameObject(name, typeof(RectTransform)).");

    public Canvas canvas => GetComponentInParent<Canvas>();
    public virtual Texture mainTexture => Texture2D.whiteTexture;

    // Stand-in only: the mesh built by the last SetAllDirty, for the host to read.
    public VertexHelper mesh { get; private set; }

    // Default: one quad over the rect in the graphic's color.
    protected virtual void OnPopulateMesh(VertexHelper vh)
    {
        var r = rectTransform.rect;
        var tint = color;
        vh.Clear();
        vh.AddVert(new Vector3(r.xMin, r.yMin), tint, new Vector2(0f, 0f));
        vh.AddVert(new Vector3(r.xMin, r.yMax), tint, new Vector2(0f, 1f));
        vh.AddVert(new Vector3(r.xMax, r.yMax), tint, new Vector2(1f, 1f));
        vh.AddVert(new Vector3(r.xMax, r.yMin), tint, new Vector2(1f, 0f));
        vh.AddTriangle(0, 1, 2);
        vh.AddTriangle(2, 3, 0);
    }

    // Rebuilds the mesh at once in this stand-in.
    public virtual void SetAllDirty()
    {
        var vh = new VertexHelper();
        OnPopulateMesh(vh);
        mesh = vh;
    }
}

public abstract class MaskableGraphic : Graphic
{
}

public class Image : MaskableGraphic
{
    public Sprite sprite { get; set; }
}
