// Stand-in for the Unity engine (UnityEngine.dll): the physics components (colliders, Rigidbody,
// PhysicMaterial) as plain data, and Physics. Plain working replacement for running the mod outside the game.
using System;

namespace UnityEngine;

public class Collider : Component
{
    public bool enabled { get; set; } = true;
    public bool isTrigger { get; set; }
    // The Rigidbody on this object or on the nearest parent that has one.
    public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();
    public PhysicMaterial sharedMaterial { get; set; }
    public LayerMask includeLayers { get; set; }
    public LayerMask excludeLayers { get; set; }
    public int layerOverridePriority { get; set; }
    public float contactOffset { get; set; } = 0.01f;
}

public class BoxCollider : Collider
{
    public Vector3 center { get; set; }
    public Vector3 size { get; set; } = Vector3.one;
}

public class SphereCollider : Collider
{
    public Vector3 center { get; set; }
    public float radius { get; set; } = 0.5f;
}

public class CapsuleCollider : Collider
{
    public Vector3 center { get; set; }
    public float radius { get; set; } = 0.5f;
    public float height { get; set; } = 2f;
    public int direction { get; set; } = 1;
}

[Flags]
public enum MeshColliderCookingOptions
{
    CookForFasterSimulation = 2,
    EnableMeshCleaning = 4,
    WeldColocatedVertices = 8,
    UseFastMidphase = 16,
}

public class MeshCollider : Collider
{
    public Mesh sharedMesh { get; set; }
    public bool convex { get; set; }
    public MeshColliderCookingOptions cookingOptions { get; set; } =
        MeshColliderCookingOptions.CookForFasterSimulation | MeshColliderCookingOptions.EnableMeshCleaning |
        MeshColliderCookingOptions.WeldColocatedVertices | MeshColliderCookingOptions.UseFastMidphase;
}

public class Rigidbody : Component
{
}

public class PhysicMaterial : Object
{
}

public static class Physics
{
    // No-op: this stand-in has no physics scene; transforms are always current.
    public static void SyncTransforms() { }
}
