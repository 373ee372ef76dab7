// Stand-in for the Unity engine (UnityEngine.dll): Transform (hierarchy, local and world pose through
// 4x4 matrices) and RectTransform (rect layout values). Plain working replacement for running the mod
// outside the game.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine;

public class Transform : Component, IEnumerable
{
    internal readonly List<Transform> Children = new List<Transform>();
    Transform parentTransform;
    Vector3 localPositionValue;
    Quaternion localRotationValue = Quaternion.identity;
    Vector3 localScaleValue = Vector3.one;

    protected Transform() { }

    public Transform parent { get => parentTransform; set => SetParent(value, true); }

    public void SetParent(Transform p, bool worldPositionStays)
    {
        bool wasActive = gameObject.activeInHierarchy;
        if (SetParentCore(p, worldPositionStays) && !wasActive) GameObject.AwakenHierarchy(gameObject);
    }

    // Reparents without awakening anything; false when refused.
    internal bool SetParentCore(Transform p, bool worldPositionStays)
    {
        if (p is not null && p.IsChildOf(this))
        {
            Debug.LogError("Can't parent '" + name + "' under its own descendant '" + p.name + "'.");
            return false;
        }
        if (ReferenceEquals(p, parentTransform)) return true;
        Vector3 worldPosition = position, worldScale = lossyScale;
        Quaternion worldRotation = rotation;
        parentTransform?.Children.Remove(this);
        parentTransform = p;
        p?.Children.Add(this);
        if (worldPositionStays)
        {
            position = worldPosition;
            rotation = worldRotation;
            localScale = p is null ? worldScale : Divide(worldScale, p.lossyScale);
        }
        return true;
    }

    static Vector3 Divide(Vector3 a, Vector3 b) =>
        new Vector3(b.x == 0 ? a.x : a.x / b.x, b.y == 0 ? a.y : a.y / b.y, b.z == 0 ? a.z : a.z / b.z);

    internal void Detach()
    {
        parentTransform?.Children.Remove(this);
        parentTransform = null;
    }

    internal virtual void CopyLocalFrom(Transform source)
    {
        localPositionValue = source.localPositionValue;
        localRotationValue = source.localRotationValue;
        localScaleValue = source.localScaleValue;
    }

    public IEnumerator GetEnumerator()
    {
        for (int i = 0; i < Children.Count; i++) yield return Children[i];
    }

    // Each '/'-separated name is looked up among the direct children of the previous step.
    public Transform Find(string path)
    {
        var current = this;
        foreach (var part in path.Split('/'))
        {
            current = current.Children.Find(child => child.name == part);
            if (current is null) return null;
        }
        return current;
    }

    public bool IsChildOf(Transform t)
    {
        for (var current = this; current is not null; current = current.parentTransform)
            if (ReferenceEquals(current, t)) return true;
        return false;
    }

    public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);

    public void SetSiblingIndex(int index)
    {
        // A root object keeps its place in this stub, unlike Unity, which reorders the scene's
        // root objects.
        if (parentTransform is null) return;
        var siblings = parentTransform.Children;
        siblings.Remove(this);
        siblings.Insert(Math.Max(0, Math.Min(index, siblings.Count)), this);
    }

    public Vector3 localPosition { get => localPositionValue; set => localPositionValue = value; }
    public Quaternion localRotation { get => localRotationValue; set => localRotationValue = value; }
    public Vector3 localScale { get => localScaleValue; set => localScaleValue = value; }

    public Vector3 position
    {
        get => parentTransform is null ? localPositionValue : parentTransform.localToWorldMatrix.MultiplyPoint3x4(localPositionValue);
        set => localPositionValue = parentTransform is null ? value : parentTransform.worldToLocalMatrix.MultiplyPoint3x4(value);
    }

    public Quaternion rotation
    {
        get => parentTransform is null ? localRotationValue : parentTransform.rotation * localRotationValue;
        set => localRotationValue = parentTransform is null ? value : Quaternion.Inverse(parentTransform.rotation) * value;
    }

    // Component-wise product of the local scales up the chain (exact without rotated non-uniform scale).
    public Vector3 lossyScale => parentTransform is null ? localScaleValue : Vector3.Scale(parentTransform.lossyScale, localScaleValue);

    public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
    {
        this.position = position;
        this.rotation = rotation;
    }

    public Matrix4x4 localToWorldMatrix
    {
        get
        {
            var local = Matrix4x4.TRS(localPositionValue, localRotationValue, localScaleValue);
            return parentTransform is null ? local : parentTransform.localToWorldMatrix * local;
        }
    }

    public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

    public Vector3 TransformPoint(Vector3 position) => localToWorldMatrix.MultiplyPoint3x4(position);
    public Vector3 InverseTransformPoint(Vector3 position) => worldToLocalMatrix.MultiplyPoint3x4(position);
}

public sealed class RectTransform : Transform
{
    public enum Axis { Horizontal, Vertical }

    RectTransform() { }

    public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
    public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
    public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
    public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);

    // Plain stand-in: the anchored position is the local position's x and y.
    public Vector2 anchoredPosition
    {
        get => new Vector2(localPosition.x, localPosition.y);
        set => localPosition = new Vector3(value.x, value.y, localPosition.z);
    }

    public Rect rect
    {
        get
        {
            // The size here is sizeDelta alone, whatever the anchors, unlike Unity, where anchors
            // that are apart add the parent rect's size times (anchorMax - anchorMin).
            var size = sizeDelta;
            return new Rect(-pivot.x * size.x, -pivot.y * size.y, size.x, size.y);
        }
    }

    // Bottom-left, top-left, top-right, bottom-right, in world space.
    public void GetWorldCorners(Vector3[] corners)
    {
        // A null or too short array throws here, unlike Unity, which logs an error and returns
        // without filling anything.
        if (corners is null || corners.Length < 4) throw new ArgumentException("GetWorldCorners needs an array of at least 4 elements.");
        var r = rect;
        var toWorld = localToWorldMatrix;
        corners[0] = toWorld.MultiplyPoint3x4(new Vector3(r.xMin, r.yMin, 0f));
        corners[1] = toWorld.MultiplyPoint3x4(new Vector3(r.xMin, r.yMax, 0f));
        corners[2] = toWorld.MultiplyPoint3x4(new Vector3(r.xMax, r.yMax, 0f));
        corners[3] = toWorld.MultiplyPoint3x4(new Vector3(r.xMax, r.yMin, 0f));
    }

    /// <summary>
    /// This writes size straight into sizeDelta, which matches Unity only while anchorMin equals
    /// anchorMax on that axis; Unity subtracts the anchored share of the parent size.
    /// </summary>
    public void SetSizeWithCurrentAnchors(Axis axis, float size) =>
        sizeDelta = axis == Axis.Horizontal ? new Vector2(size, sizeDelta.y) : new Vector2(sizeDelta.x, size);

    internal override void CopyLocalFrom(Transform source)
    {
        base.CopyLocalFrom(source);
        if (source is RectTransform rectSource)
        {
            anchorMin = rectSource.anchorMin;
            anchorMax = rectSource.anchorMax;
            pivot = rectSource.pivot;
            sizeDelta = rectSource.sizeDelta;
        }
    }
}
