/*
 * Builds and queries the table of which registered build pieces may be swapped for which.
 * Initialize parses an embedded tab-separated preset list once. Load reads the prefab registry,
 * describes each build piece listed in a piece table, keeps the structural ones, admits only
 * preset pairs that pass CuratedCompatible, and hands both to CompatibilityIndex. RefreshIfChanged
 * reloads only when the registry stamp differs, and Signature combines the preset hash with the
 * index signature. Options, Allows and Compatible answer swap queries, while InstanceMatches
 * checks a live piece against the collision profile and descriptor captured for its prefab at
 * load.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;
using BuildPieceSwap.Core;

namespace BuildPieceSwap
{
    internal static class Catalog
    {
        /// <summary>
        /// One row per preset line: its label, the two paired prefab names and the relation kind:
        /// "space-…", "offset-rect", "grid…" or another value.
        /// </summary>
        private static readonly List<(string Label, string PrefabA, string PrefabB, string Relation)> pairs =
            new List<(string Label, string PrefabA, string PrefabB, string Relation)>();
        /// <summary>
        /// Keyed by the stable hash of the prefab name and cleared on each Load; filled from every
        /// registry prefab that carries a Piece, not just those listed in piece tables.
        /// </summary>
        internal static readonly Dictionary<int, Piece> Pieces = new Dictionary<int, Piece>();
        /// <summary>
        /// Collision profile of each structural piece at load time, keyed by descriptor Id;
        /// InstanceMatches compares live pieces against it.
        /// </summary>
        private static readonly Dictionary<int, string> localShapes = new Dictionary<int, string>();
        /// <summary>
        /// Null until the first Load, so before then Options returns an empty list and Ready is
        /// false.
        /// </summary>
        private static CompatibilityIndex index;
        private static bool initialized;
        /// <summary>
        /// Uppercase hex SHA-256 of the whole preset text, header included, so any edit to the
        /// presets changes Signature.
        /// </summary>
        private static string presetSignature;
        /// <summary>
        /// Stamp taken at the end of the last Load; RefreshIfChanged reloads whenever a freshly
        /// computed stamp differs.
        /// </summary>
        private static string registryStamp;
        internal static string Signature { get; private set; }
        /// <summary>
        /// True only after a load produced at least one replacement; an index whose option lists
        /// are all empty counts as not ready, so RefreshIfChanged keeps reloading.
        /// </summary>
        internal static bool Ready { get { return index != null && index.Options.Values.Any(v => v.Length != 0); } }

        internal static void Initialize()
        {
            if (initialized) return;
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(
                "BuildPieceSwap.Resources.compatibility.tsv"))
            using (var reader = new StreamReader(stream))
            {
                // Hashing the raw text before it is split means the signature also reacts to
                // whitespace or malformed lines that the parser drops.
                string text = reader.ReadToEnd();
                using (SHA256 hasher = SHA256.Create())
                    presetSignature = BitConverter.ToString(hasher.ComputeHash(Encoding.UTF8.GetBytes(text))).Replace("-", "");
                initialized = true;
                // Skip(1) drops the header row, Trim removes a trailing carriage return, and any
                // line without exactly four tab-separated fields, blank ones included, is ignored.
                foreach (string line in text.Split('\n').Skip(1))
                {
                    string[] f = line.Trim().Split('\t');
                    if (f.Length == 4) pairs.Add((f[0], f[1], f[2], f[3]));
                }
            }
        }

        private static Dictionary<int, GameObject> Registry
        {
            // The registry dictionary is read by field name through Native.Get on every access
            // rather than cached.
            get { return Native.Get<Dictionary<int, GameObject>>(ZNetScene.instance, "m_namedPrefabs"); }
        }

        private static IEnumerable<GameObject> RegisteredBuildPieces()
        {
            // Each prefab listed in any loaded piece table is resolved by name to its registered
            // object and kept only if that object's own prefab name matches, so a hash hit on a
            // differently named prefab is rejected; the set removes prefabs listed in several
            // tables.
            var objects = new HashSet<GameObject>();
            foreach (var table in Resources.FindObjectsOfTypeAll<PieceTable>())
            {
                if (!table || table.m_pieces == null) continue;
                foreach (GameObject placed in table.m_pieces)
                {
                    if (!placed) continue;
                    string name = Native.PrefabName(placed);
                    GameObject obj;
                    if (Registry.TryGetValue(name.GetStableHashCode(), out obj) && obj &&
                        Native.PrefabName(obj) == name)
                        objects.Add(obj);
                }
            }
            // Ordinal name order makes the sequence, and therefore the stamp and descriptor order,
            // repeatable across runs.
            return objects.OrderBy(p => Native.PrefabName(p), StringComparer.Ordinal);
        }

        private static string RegistryStamp(IEnumerable<GameObject> pieces)
        {
            // Example: a registry of 2 prefabs, no ObjectDB and one piece named A with instance ID
            // 7 gives "2:-1:A:7"; a rebuilt object with the same name but a new instance ID
            // changes the stamp.
            return Registry.Count + ":" + (ObjectDB.instance ? ObjectDB.instance.m_items.Count : -1) + ":" +
                string.Join(";", pieces.Select(p => Native.PrefabName(p) + ":" + p.GetInstanceID()));
        }

        internal static bool RefreshIfChanged()
        {
            GameObject[] registered = RegisteredBuildPieces().ToArray();
            // The stamp is only trusted once the catalogue is Ready, so an empty or unbuilt
            // catalogue reloads on every call.
            if (Ready && RegistryStamp(registered) == registryStamp) return false;
            string old = Signature;
            Load(registered);
            // True only when the reload changed Signature; a changed stamp that yields the same
            // catalogue reports false.
            return old != Signature;
        }

        internal static void Load() { Load(RegisteredBuildPieces().ToArray()); }

        private static void Load(GameObject[] registered)
        {
            // Ensures the presets are parsed before pairs is read below.
            Initialize();
            Pieces.Clear();
            localShapes.Clear();
            // Rebuilt vanilla objects can retain their prefab name, so always
            // bind native behaviour by name. SwapEngine reseeds new hashes.
            foreach (GameObject obj in Registry.Values
                .Where(p => p)
                .OrderBy(p => Native.PrefabName(p), StringComparer.Ordinal))
            {
                Piece piece = obj.GetComponent<Piece>();
                // Because names are visited in ordinal order, if two names share a stable hash the
                // later name takes the slot.
                if (piece) Pieces[Native.PrefabName(obj).GetStableHashCode()] = piece;
            }

            var descriptors = new List<StructuralDescriptor>();
            // excluded counts non-structural pieces and pieces whose description threw; unreadable
            // counts structural pieces kept without collision geometry.
            int excluded = 0, unreadable = 0;
            foreach (GameObject obj in registered)
            {
                Piece piece = obj.GetComponent<Piece>();
                if (!piece) continue;
                try
                {
                    string reason;
                    // A null scale is passed here, whereas InstanceMatches hands StructuralReader
                    // the prefab's own localScale.
                    StructuralDescriptor descriptor = StructuralReader.Describe(piece, null, out reason);
                    if (!descriptor.Structural)
                    {
                        excluded++;
                        // Non-structural pieces are skipped quietly unless a preset names them, in
                        // which case the reason is logged.
                        if (pairs.Any(p => p.PrefabA == descriptor.Name || p.PrefabB == descriptor.Name))
                            Plugin.Log.LogWarning("Excluded audited piece " + descriptor.Name + ": " + reason);
                        continue;
                    }
                    descriptors.Add(descriptor);
                    // The profile may be null for unsupported colliders; it is still stored and
                    // later compared by string equality.
                    localShapes[descriptor.Id] = CollisionProfile(piece);
                    if (descriptor.Geometry == null) unreadable++;
                }
                catch (Exception error)
                { excluded++; Plugin.Log.LogWarning("Excluded " + obj.name + ": " + error.Message); }
            }

            // A preset pair is admitted only when both prefabs survived as structural descriptors
            // and CuratedCompatible accepts them, and it is passed in the file's A-to-B order.
            var present = new HashSet<int>(descriptors.Select(d => d.Id));
            var curated = new List<(int, int)>();
            foreach (var pair in pairs)
            {
                int a = pair.PrefabA.GetStableHashCode(), b = pair.PrefabB.GetStableHashCode();
                if (present.Contains(a) && present.Contains(b) && CuratedCompatible(Pieces[a], Pieces[b]))
                    curated.Add((a, b));
            }
            index = CompatibilityIndex.Build(descriptors, curated);
            // Because both values feed the digest, either a preset edit or a change in the
            // described pieces yields a new Signature.
            Signature = CompatibilityIndex.Digest(CompatibilityIndex.Fields(presetSignature, index.Signature));
            registryStamp = RegistryStamp(registered);
            Plugin.Log.LogInfo("Catalogue: " + index.Nodes.Count + " structural pieces, " +
                index.Options.Values.Sum(v => v.Length) + " directed replacements, " + excluded +
                " excluded, " + unreadable + " without readable collision geometry. Signature " + Signature);
        }

        internal static IReadOnlyList<int> Options(int source)
        {
            int[] values;
            // Unknown sources and a missing index both yield an empty array rather than null.
            return index != null && index.Options.TryGetValue(source, out values) ? values : new int[0];
        }
        internal static bool Allows(int source, int target)
        {
            // Looks only in the source's list, so it answers for the source-to-target direction
            // alone.
            return Options(source).Contains(target);
        }
        internal static bool InstanceMatches(Piece piece, int id)
        {
            string reason;
            return InstanceMatches(piece, id, out reason);
        }
        internal static bool InstanceMatches(Piece piece, int id, out string reason)
        {
            // The default reason covers ids missing from the index or from Pieces.
            reason = "snapshot_identity";
            StructuralDescriptor expected;
            Piece prefab;
            if (index == null || !index.Nodes.TryGetValue(id, out expected) || !Pieces.TryGetValue(id, out prefab))
                return false;
            try
            {
                string actualGeometry = CollisionProfile(piece);
                // The live collider profile must equal the one captured at load, compared as exact
                // strings; an id with no stored profile throws and ends in snapshot_safety.
                if (actualGeometry != localShapes[id])
                {
                    reason = "snapshot_geometry";
                    Plugin.Log.LogWarning("Local collider mismatch: prefab=" + expected.Name +
                        " expected=" + localShapes[id] + " actual=" + actualGeometry);
                    return false;
                }
                string detail;
                StructuralDescriptor actual = StructuralReader.Describe(piece, prefab.transform.localScale, out detail);
                SnapshotDifference difference = StructuralDescriptor.Difference(expected, actual);
                if (difference == SnapshotDifference.None) { reason = null; return true; }
                // For example SnapshotDifference.Recipe becomes "snapshot_recipe"; a match is the
                // only path that leaves reason null.
                reason = "snapshot_" + difference.ToString().ToLowerInvariant();
                Plugin.Log.LogWarning("Snapshot mismatch: prefab=" + expected.Name + " field=" + difference +
                    (difference == SnapshotDifference.Recipe
                        ? " expected=" + expected.Recipe + " actual=" + actual.Recipe
                        : difference == SnapshotDifference.Safety ? " detail=" + detail : ""));
                return false;
            }
            catch (Exception error) { reason = "snapshot_safety"; Plugin.Log.LogWarning("Snapshot read failed: " + expected.Name + ": " + error.Message); return false; }
        }
        internal static bool Compatible(Piece a, Piece b)
        {
            int ida = Native.PrefabName(a.gameObject).GetStableHashCode(), idb = Native.PrefabName(b.gameObject).GetStableHashCode();
            // The table lookup runs first, then both live instances must still match their prefab
            // snapshots.
            return Allows(ida, idb) && InstanceMatches(a, ida) && InstanceMatches(b, idb);
        }
        private static bool CuratedCompatible(Piece a, Piece b)
        {
            try
            {
                string an = Native.PrefabName(a.gameObject), bn = Native.PrefabName(b.gameObject);
                // Matches the pair in either order. No match yields the default tuple with a null
                // Relation, so the result is false.
                var pair = pairs.FirstOrDefault(p => p.PrefabA == an && p.PrefabB == bn || p.PrefabA == bn && p.PrefabB == an);
                // Pieces with different local scales never pair.
                if (pair.Relation == null || a.transform.localScale != b.transform.localScale) return false;
                ZNetView az = a.GetComponent<ZNetView>(), bz = b.GetComponent<ZNetView>();
                // The network views must agree on type, persistence, distance flag and
                // initial-scale sync; a missing ZNetView throws and the catch returns false.
                if (az.m_type != bz.m_type || az.m_persistent != bz.m_persistent ||
                    az.m_distant != bz.m_distant || az.m_syncInitialScale != bz.m_syncInitialScale)
                    return false;
                // Only exact mathematical snap-space relations are automatic.
                bool spaceMatch = pair.Relation.StartsWith("space-", StringComparison.Ordinal) || pair.Relation == "offset-rect";
                // space- and offset-rect relations must pass GridShape.Matches on the snap points,
                // while every other relation needs identical snap profiles.
                if (spaceMatch ? !GridShape.Matches(GridPoints(a), GridPoints(b), pair.Relation) : SnapProfile(a) != SnapProfile(b)) return false;
                string ac = CollisionProfile(a), bc = CollisionProfile(b);
                // Both pieces need a readable collision profile, and identical profiles are
                // additionally required unless the relation is a space, offset-rect or grid one.
                return ac != null && bc != null && (spaceMatch || pair.Relation.StartsWith("grid", StringComparison.Ordinal) || ac == bc);
            }
            catch { return false; }
        }
        /// <summary>
        /// Negative zero is mapped to zero so 0 and -0 print alike; the invariant R format
        /// round-trips, so distinct floats give distinct text whatever the current culture.
        /// </summary>
        private static string Number(float v) { return (v == 0f ? 0f : v).ToString("R", CultureInfo.InvariantCulture); }
        private static string Vec(Vector3 v) { return Number(v.x) + "," + Number(v.y) + "," + Number(v.z); }
        internal static Vector3 Alignment(Piece source, Piece target)
        {
            string sourceName = Native.PrefabName(source.gameObject), targetName = Native.PrefabName(target.gameObject);
            // Only offset-rect presets, matched in either order, produce an offset; every other
            // pair returns zero.
            if (!pairs.Any(p => p.Relation == "offset-rect" && (p.PrefabA == sourceName && p.PrefabB == targetName ||
                    p.PrefabB == sourceName && p.PrefabA == targetName))) return Vector3.zero;
            GridPoint offset = GridShape.PivotOffset(GridPoints(source), GridPoints(target));
            // Each component is divided by 100000, so an X of 50000 becomes 0.5.
            return new Vector3(offset.X / 100000f, offset.Y / 100000f, offset.Z / 100000f);
        }
        private static IEnumerable<GridPoint> GridPoints(Piece p)
        {
            // Iterating a Transform visits direct children only, so nested snap points are
            // ignored.
            foreach (Transform t in p.transform)
                if (t.CompareTag("snappoint"))
                    yield return new GridPoint(t.localPosition.x, t.localPosition.y, t.localPosition.z);
        }
        private static string SnapProfile(Piece p)
        {
            var points = new List<string>();
            // Coordinates are rounded to five decimals before formatting, e.g. 0.1234567 becomes
            // 0.12346, so very small float differences do not split otherwise equal profiles.
            foreach (Transform t in p.transform) if (t.CompareTag("snappoint"))
                points.Add(Vec(new Vector3((float)Math.Round(t.localPosition.x, 5),
                    (float)Math.Round(t.localPosition.y, 5), (float)Math.Round(t.localPosition.z, 5))));
            // Sorting makes the profile independent of child order; a piece with no snap points
            // yields an empty string.
            points.Sort(StringComparer.Ordinal);
            return string.Join(";", points);
        }
        private static Matrix4x4 LocalMatrix(Transform child, Transform root)
        {
            // Builds the root-relative matrix by multiplying parents first, e.g. a collider two
            // levels down gets TRS(parent) * TRS(child).
            if (child == root) return Matrix4x4.identity;
            // Reaching a null parent before the root means the collider is not under the piece;
            // the exception propagates to the caller.
            if (!child || !child.parent) throw new InvalidOperationException("Collider is outside the piece root");
            return LocalMatrix(child.parent, root) * Matrix4x4.TRS(child.localPosition, child.localRotation, child.localScale);
        }
        internal static string CollisionProfile(Piece p)
        {
            var parts = new List<string>();
            // Colliders on inactive children are included too.
            foreach (Collider c in p.GetComponentsInChildren<Collider>(true))
            {
                // Triggers and colliders driven by a rigidbody do not count toward the piece's
                // shape.
                if (c.isTrigger || c.attachedRigidbody) continue;
                // Destruction hulls are post-destruction debris, not this
                // preserved piece's survival collider.
                bool debris = false;
                // Walks up to, but not including, the piece root; an ancestor named Destruction in
                // any letter case excludes the collider.
                for (Transform t = c.transform; t && t != p.transform; t = t.parent)
                    if (t.name.Equals("Destruction", StringComparison.OrdinalIgnoreCase)) debris = true;
                if (debris) continue;
                // A local material could alter friction/bounce without
                // changing transforms or shared geometry.
                if (c.sharedMaterial) return null;
                Matrix4x4 local = LocalMatrix(c.transform, p.transform);
                // Only mesh and box colliders are described; any other collider type makes the
                // whole profile null.
                if (c is MeshCollider mesh)
                {
                    if (!mesh.sharedMesh) return null;
                    // A mesh part records the shared mesh's instance ID, which only holds within
                    // the running session, plus convexity, enabled state, layer and the four
                    // matrix columns.
                    parts.Add("mesh:" + mesh.sharedMesh.GetInstanceID() + ":" + mesh.convex + ":" +
                        mesh.enabled + ":" + mesh.gameObject.layer + ":" +
                        string.Join(";", Enumerable.Range(0, 4).Select(i => local.GetColumn(i).ToString("R"))));
                }
                else if (c is BoxCollider box)
                {
                    var points = new List<string>();
                    // The eight corners, center plus or minus half the size on each axis, are
                    // mapped into root space; size (2,1,1) at the origin gives corners such as
                    // (1,0.5,0.5) before the matrix.
                    for (int x = -1; x <= 1; x += 2) for (int y = -1; y <= 1; y += 2) for (int z = -1; z <= 1; z += 2)
                        points.Add(Vec(local.MultiplyPoint3x4(box.center + Vector3.Scale(box.size, new Vector3(x, y, z)) / 2f)));
                    // Sorting corners lets boxes that land on the same corner set compare equal
                    // even when rotated or mirrored.
                    points.Sort(StringComparer.Ordinal);
                    parts.Add(box.gameObject.layer + ":" + box.enabled + ":" + string.Join(";", points));
                }
                else return null;
            }
            parts.Sort(StringComparer.Ordinal);
            // Null means no solid collider was found or one could not be described, and callers
            // treat it as unreadable.
            return parts.Count == 0 ? null : string.Join("|", parts);
        }
    }
}
