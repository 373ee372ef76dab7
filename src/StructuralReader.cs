/*
 * Builds text fingerprints of building pieces. Coordinates become fixed-point integer strings, and
 * snap points and colliders are expressed in the piece root's local space. Lists are sorted
 * ordinally before joining or hashing, so hierarchy order cannot change the result. Safe decides
 * whether a piece qualifies by checking its settings, its recipe and every component in its
 * hierarchy. Describe combines Safe, Anchors and Geometry with network and recipe fields into one
 * StructuralDescriptor, and computes geometry only for qualifying pieces.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BuildPieceSwap.Core;
using UnityEngine;

namespace BuildPieceSwap;

internal static class StructuralReader
{
    private const int MaximumTriangles = 8192;
    /// <summary>
    /// These game types are found by name through reflection. When a lookup finds nothing, the
    /// field is null and its check in Kind never matches, because a component's runtime type is
    /// never null.
    /// </summary>
    private static readonly Type VisualOnly = typeof(Piece).Assembly.GetType("RandomMaterialValues");
    private static readonly Type MaterialNotifier = typeof(Piece).Assembly.GetType("MaterialManNotifier");
    private static readonly Type VisualRotation = typeof(Piece).Assembly.GetType("RandomPieceRotation");
    private static readonly Type MeshCombine = Type.GetType("SimpleMeshCombine, assembly_simplemeshcombine", false);

    /// <summary>
    /// Writes the value with five implied decimal places: 0.5 becomes "50000" and -1.25 becomes
    /// "-125000". NaN, infinity and magnitudes above 1,000,000 throw, so Geometry and Describe
    /// throw rather than return a fingerprint.
    /// </summary>
    internal static string Number(float value)
    {
        if (float.IsNaN(value) || float.IsInfinity(value) || Math.Abs(value) > 1000000f) throw new InvalidOperationException("Non-finite or out-of-range structural coordinate");
        return ((long)Math.Round(value * 100000d)).ToString(CultureInfo.InvariantCulture);
    }

    internal static string Point(Vector3 p) => Number(p.x) + "," + Number(p.y) + "," + Number(p.z);

    /// <summary>
    /// Composes local TRS matrices from root down to child, giving child's frame in root's space
    /// without root's own transform. Root must be child itself or one of its ancestors.
    /// </summary>
    private static Matrix4x4 Local(Transform child, Transform root) => child == root ? Matrix4x4.identity :
        Local(child.parent, root) * Matrix4x4.TRS(child.localPosition, child.localRotation, child.localScale);

    /// <summary>
    /// A null fragment-root list counts as empty, and destroyed roots are skipped by Unity's
    /// boolean check.
    /// </summary>
    private static bool Fragment(Transform child, WearNTear wear)
    {
        foreach (var root in Native.Get<IEnumerable<GameObject>>(wear, "m_fragmentRoots") ?? Array.Empty<GameObject>())
            if (root && (child == root.transform || child.IsChildOf(root.transform))) return true;
        return false;
    }

    /// <summary>
    /// Exact-type matches run before the MonoBehaviour catch-all, so the listed game behaviours get
    /// their own kinds and any other script becomes UnknownBehaviour. Built-in components are then
    /// classified by base type, and anything left is OtherNative.
    /// </summary>
    private static StructuralComponent Kind(Component component)
    {
        Type type = component.GetType();
        if (type == typeof(Piece)) return StructuralComponent.Piece;
        if (type == typeof(WearNTear)) return StructuralComponent.WearNTear;
        if (type == typeof(ZNetView)) return StructuralComponent.ZNetView;
        if (type == VisualOnly) return StructuralComponent.MaterialValues;
        if (type == MaterialNotifier) return StructuralComponent.MaterialNotifier;
        if (type == VisualRotation) return StructuralComponent.RandomRotation;
        if (type == MeshCombine) return StructuralComponent.MeshCombine;
        if (component is MonoBehaviour) return StructuralComponent.UnknownBehaviour;
        if (component is Transform) return StructuralComponent.Transform;
        if (component is Collider) return StructuralComponent.Collider;
        if (component is MeshFilter) return StructuralComponent.MeshFilter;
        if (component is MeshRenderer) return StructuralComponent.MeshRenderer;
        if (component is LODGroup) return StructuralComponent.LodGroup;
        if (component is ParticleSystem) return StructuralComponent.ParticleSystem;
        if (component is ParticleSystemRenderer) return StructuralComponent.ParticleRenderer;
        return StructuralComponent.OtherNative;
    }

    /// <summary>
    /// Returns false with the first failing check's message in reason, and true leaves reason
    /// empty. Cheap setting checks run first, then recipe and ObjectDB lookups, then a scan of
    /// every component, including those on inactive objects.
    /// </summary>
    internal static bool Safe(Piece piece, out string reason)
    {
        reason = "";
        var wear = piece.GetComponent<WearNTear>();
        var view = piece.GetComponent<ZNetView>();
        if (!wear || !view || !piece.m_enabled || !piece.m_canBeRemoved || !piece.m_icon || !wear.m_staticPosition || string.IsNullOrWhiteSpace(piece.m_name))
        { reason = "not an enabled static building piece"; return false; }
        if (piece.m_comfort > 0 || piece.m_isUpgrade || piece.m_resources == null || piece.m_resources.Any(r => !r.m_resItem || !r.m_recover || r.GetAmount(1) < 0))
        { reason = "interactive comfort, upgrade or unsupported recipe"; return false; }
        if (!ObjectDB.instance || piece.m_resources.Any(r => !ObjectDB.instance.GetItemPrefab(Native.PrefabName(r.m_resItem.gameObject))))
        { reason = "resource prefab is not registered for inventory recovery"; return false; }

        // The wet object counts as a hideable surface only when WetBranchIsVisual accepts three
        // facts: whether it sits strictly beneath the root, whether it has colliders, and whether
        // it carries snap points.
        var wetObject = Native.Get<GameObject>(wear, "m_wet");
        bool hideableWetSurface = wetObject && StructuralComponents.WetBranchIsVisual(
            wetObject.transform != piece.transform && wetObject.transform.IsChildOf(piece.transform),
            wetObject.GetComponentsInChildren<Collider>(true).Length > 0,
            wetObject.GetComponentsInChildren<Transform>(true).Any(t => t.CompareTag("snappoint")));
        foreach (var component in piece.GetComponentsInChildren<Component>(true))
        {
            if (!component) { reason = "missing component"; return false; }
            var kind = Kind(component);
            // Mesh-combine and random-rotation components are flagged only when their own subtree
            // holds colliders or snap points.
            bool hierarchySpecificKind = (kind == StructuralComponent.MeshCombine ||
                kind == StructuralComponent.RandomRotation) && HasStructure(component);
            // Rejection returns null to accept a component. The last argument is true for the wet
            // object and its descendants, and the && short-circuit keeps wetObject from being read
            // when no hideable surface was found.
            var rejection = StructuralComponents.Rejection(
                kind,
                component.gameObject == piece.gameObject,
                Fragment(component.transform, wear),
                hierarchySpecificKind,
                hideableWetSurface &&
                (component.transform == wetObject.transform ||
                 component.transform.IsChildOf(wetObject.transform)));
            if (rejection != null) { reason = rejection + ": " + component.GetType().FullName; return false; }
        }
        return true;
    }

    private static bool HasStructure(Component component) => component.GetComponentsInChildren<Collider>(true).Length > 0 ||
        component.GetComponentsInChildren<Transform>(true).Any(t => t.CompareTag("snappoint"));

    /// <summary>
    /// Only direct children tagged snappoint count, each by its local position. Duplicate positions
    /// collapse to one entry, and with no snap points the result is an empty string.
    /// </summary>
    internal static string Anchors(Piece piece)
    {
        var points = new List<string>();
        foreach (Transform child in piece.transform)
        {
            if (!child.CompareTag("snappoint")) continue;
            var matrix = Local(child, piece.transform);
            points.Add(Point(matrix.MultiplyPoint3x4(Vector3.zero)));
        }
        return string.Join(";", points.Distinct().OrderBy(p => p, StringComparer.Ordinal));
    }

    /// <summary>
    /// Walks upward from child and stops before root. It fails if any object has activeSelf false,
    /// or if the walk leaves the hierarchy before reaching root.
    /// </summary>
    private static bool ActiveWithin(Transform child, Transform root)
    {
        for (var t = child; t != root; t = t.parent) if (!t || !t.gameObject.activeSelf) return false;
        return true;
    }

    /// <summary>
    /// Skips disabled, trigger, fragment and inactive colliders. It returns null if none remain, or
    /// if any remaining collider has a rigidbody, a physics material, an unusable mesh or an
    /// unsupported shape, so one such collider voids the whole fingerprint.
    /// </summary>
    internal static string Geometry(Piece piece)
    {
        var wear = piece.GetComponent<WearNTear>();
        var values = new List<string>();
        foreach (var collider in piece.GetComponentsInChildren<Collider>(true))
        {
            if (!collider.enabled || collider.isTrigger || Fragment(collider.transform, wear) || !ActiveWithin(collider.transform, piece.transform)) continue;
            if (collider.attachedRigidbody || collider.sharedMaterial) return null;
            var m = Local(collider.transform, piece.transform);
            var prefix = CompatibilityIndex.Fields(collider.gameObject.layer.ToString(CultureInfo.InvariantCulture),
                collider.includeLayers.value.ToString(CultureInfo.InvariantCulture), collider.excludeLayers.value.ToString(CultureInfo.InvariantCulture),
                collider.layerOverridePriority.ToString(CultureInfo.InvariantCulture), Number(collider.contactOffset));
            if (collider is BoxCollider b)
            {
                var corners = new List<string>();
                // Visits the eight sign combinations. For a unit box centred at zero, x=-1, y=1,
                // z=1 gives the corner (-0.5, 0.5, 0.5) before the matrix is applied.
                for (int x = -1; x <= 1; x += 2)
                    for (int y = -1; y <= 1; y += 2)
                        for (int z = -1; z <= 1; z += 2) corners.Add(Point(m.MultiplyPoint3x4(b.center + Vector3.Scale(b.size, new Vector3(x, y, z)) / 2f)));
                values.Add("box:" + prefix + ":" + string.Join(";", corners.OrderBy(c => c, StringComparer.Ordinal)));
            }
            else if (collider is MeshCollider mesh)
            {
                if (!mesh.sharedMesh || !mesh.sharedMesh.isReadable) return null;
                var vertices = mesh.sharedMesh.vertices;
                var triangles = mesh.sharedMesh.triangles;
                // Accepts 1 to 8192 triangles, which is up to 24576 indices. An array of 24579
                // indices holds 8193 triangles and returns null.
                if (triangles.Length == 0 || triangles.Length / 3 > MaximumTriangles || triangles.Length % 3 != 0) return null;
                var faces = new List<string>();
                for (int i = 0; i < triangles.Length; i += 3)
                {
                    var vertexIndices = new[] { triangles[i], triangles[i + 1], triangles[i + 2] };
                    var face = vertexIndices.Select(index => Point(m.MultiplyPoint3x4(vertices[index]))).ToArray();
                    faces.Add(CompatibilityIndex.OrientedFace(face[0], face[1], face[2]));
                }
                // Faces are sorted before hashing, so triangle order within the mesh does not
                // affect the digest.
                values.Add("mesh:" + prefix + ":" + mesh.convex + ":" + ((int)mesh.cookingOptions).ToString(CultureInfo.InvariantCulture) + ":" + CompatibilityIndex.Digest(string.Join("|", faces.OrderBy(f => f, StringComparer.Ordinal))));
            }
            else if (collider is SphereCollider sphere) values.Add("sphere:" + prefix + ":" + Point(sphere.center) + ":" + Number(sphere.radius) + ":" + Matrix(m));
            else if (collider is CapsuleCollider capsule) values.Add("capsule:" + prefix + ":" + Point(capsule.center) + ":" + Number(capsule.radius) + ":" + Number(capsule.height) + ":" + capsule.direction + ":" + Matrix(m));
            else return null;
        }
        return values.Count == 0 ? null : CompatibilityIndex.Digest(string.Join("|", values.OrderBy(v => v, StringComparer.Ordinal)));
    }

    /// <summary>
    /// Sphere and capsule entries keep their size in collider space and append this matrix. Each
    /// column goes through Point, so the Vector4-to-Vector3 conversion drops its w component.
    /// </summary>
    private static string Matrix(Matrix4x4 m) => string.Join(";", Enumerable.Range(0, 4).Select(i => Point(m.GetColumn(i))));

    internal static StructuralDescriptor Describe(Piece piece, Vector3? nominalScale = null) => Describe(piece, nominalScale, out _);

    /// <summary>
    /// Network and recipe fields are filled even for pieces Safe rejects, but Geometry stays null
    /// for them. An empty anchor string still splits into one element, so zero or one snap point
    /// leaves Structural false with its own reason.
    /// </summary>
    internal static StructuralDescriptor Describe(Piece piece, Vector3? nominalScale, out string reason)
    {
        var safe = Safe(piece, out reason);
        var view = piece.GetComponent<ZNetView>();
        var prefab = Native.PrefabName(piece.gameObject);
        string network = !view ? "" : CompatibilityIndex.Fields(view.m_type.ToString(), view.m_persistent.ToString(),
                view.m_distant.ToString(), view.m_syncInitialScale.ToString(),
                Point(nominalScale ?? piece.transform.localScale));
        // Resources without an item are dropped. Each remaining one records its prefab name,
        // level-1 amount and recover flag.
        string recipe = piece.m_resources == null ? "" : string.Join(";", piece.m_resources.Where(r => r.m_resItem)
            .Select(r => CompatibilityIndex.Fields(Native.PrefabName(r.m_resItem.gameObject), r.GetAmount(1).ToString(CultureInfo.InvariantCulture),
                r.m_recover.ToString()))
            .OrderBy(r => r, StringComparer.Ordinal));
        var wear = piece.GetComponent<WearNTear>();
        recipe = CompatibilityIndex.Fields(recipe, piece.m_craftingStation ? piece.m_craftingStation.m_name : "", piece.m_dlc,
            wear ? CompatibilityIndex.Fields(Number(wear.m_health), wear.m_materialType.ToString(), wear.m_supports.ToString(), Point(wear.m_comOffset), wear.m_noSupportWear.ToString()) : "");
        var anchors = Anchors(piece);
        if (safe && anchors.Split(';').Length < 2) reason = "fewer than two distinct snap points";
        return new StructuralDescriptor { Id = prefab.GetStableHashCode(), Name = prefab, Anchors = anchors,
            Geometry = safe ? Geometry(piece) : null, Network = network, Recipe = recipe, Structural = safe && anchors.Split(';').Length >= 2 };
    }
}
