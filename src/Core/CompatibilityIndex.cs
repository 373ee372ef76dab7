/*
 * Builds a graph of interchangeable structural pieces from descriptors and stamps it with a
 * SHA-256 signature. Build keeps only pieces whose Id and Name are unique, then links pieces that
 * share an AutomaticKey and adds curated pairs. Difference reports the first field in which two
 * snapshots of one piece disagree. ReplacementGuard wraps a swap so that disposing it without
 * Commit runs the rollback.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace BuildPieceSwap.Core
{
    public sealed class StructuralDescriptor
    {
        public int Id;
        public string Name;
        public string Anchors;
        public string Geometry;
        public string Network;
        public string Recipe;
        public bool Structural;
        /// <summary>
        /// Null unless the piece is structural and its anchors, geometry and network are all
        /// non-empty, so only such pieces are linked automatically by Build.
        /// </summary>
        public string AutomaticKey => Structural && !string.IsNullOrEmpty(Anchors)
            && !string.IsNullOrEmpty(Geometry) && !string.IsNullOrEmpty(Network)
            ? CompatibilityIndex.Fields(Anchors, Geometry, Network)
            : null;
        /// <summary>
        /// Encodes every field, so a change to any of them changes the node part of Signature.
        /// </summary>
        public string Canonical => CompatibilityIndex.Fields(Id.ToString(CultureInfo.InvariantCulture),
            Name, Anchors, Geometry, Network, Recipe, Structural ? "1" : "0");

        /// <summary>
        /// The checks run in a fixed priority and only the first mismatch is reported; a null side
        /// or a different Id or Name counts as Identity before any other field is compared.
        /// </summary>
        public static SnapshotDifference Difference(StructuralDescriptor expected, StructuralDescriptor actual)
        {
            if (expected == null || actual == null || expected.Id != actual.Id || expected.Name != actual.Name)
                return SnapshotDifference.Identity;
            if (expected.Structural != actual.Structural) return SnapshotDifference.Safety;
            if (expected.Anchors != actual.Anchors) return SnapshotDifference.Anchors;
            if (expected.Geometry != actual.Geometry) return SnapshotDifference.Geometry;
            if (expected.Network != actual.Network) return SnapshotDifference.Network;
            if (expected.Recipe != actual.Recipe) return SnapshotDifference.Recipe;
            return SnapshotDifference.None;
        }
    }

    public sealed class CompatibilityIndex
    {
        public readonly Dictionary<int, int[]> Options = new Dictionary<int, int[]>();
        public readonly Dictionary<int, StructuralDescriptor> Nodes = new Dictionary<int, StructuralDescriptor>();
        public string Signature { get; private set; }

        /// <summary>
        /// Length-prefixing keeps concatenations unambiguous: ("ab","c") gives "2:ab1:c" while
        /// ("a","bc") gives "1:a2:bc". Null is encoded like empty, as "0:".
        /// </summary>
        public static string Fields(params string[] fields) => string.Concat(fields.Select(f =>
            (f ?? "").Length.ToString(CultureInfo.InvariantCulture) + ":" + (f ?? "")));
        /// <summary>
        /// Returns 64 uppercase hex characters of the SHA-256 of the UTF-8 text.
        /// </summary>
        public static string Digest(string text)
        {
            using (SHA256 h = SHA256.Create()) return BitConverter.ToString(h.ComputeHash(Encoding.UTF8.GetBytes(text))).Replace("-", "");
        }
        /// <summary>
        /// Picks the ordinally smallest of the three cyclic rotations, so (a,b,c), (b,c,a) and
        /// (c,a,b) give the same string; a reversed order such as (a,c,b) may not.
        /// </summary>
        public static string OrientedFace(string a, string b, string c) => new[] { Fields(a, b, c), Fields(b, c, a), Fields(c, a, b) }
            .OrderBy(f => f, StringComparer.Ordinal).First();

        public static CompatibilityIndex Build(IEnumerable<StructuralDescriptor> descriptors,
            IEnumerable<(int A, int B)> curated)
        {
            CompatibilityIndex result = new CompatibilityIndex();
            StructuralDescriptor[] sorted = descriptors.OrderBy(d => d.Name, StringComparer.Ordinal).ToArray();
            // A name shared by two or more descriptors excludes all of them. Two entries named
            // "Wall" both drop out, and so does every descriptor whose Id appears more than once.
            HashSet<string> duplicateNames = new HashSet<string>(sorted.GroupBy(d => d.Name, StringComparer.Ordinal)
                .Where(g => g.Count() != 1).Select(g => g.Key), StringComparer.Ordinal);
            foreach (var group in sorted.GroupBy(d => d.Id).Where(g => g.Count() == 1))
            {
                StructuralDescriptor d = group.Single();
                if (d.Structural && !duplicateNames.Contains(d.Name)) result.Nodes[d.Id] = d;
            }
            Dictionary<int, HashSet<int>> edges = result.Nodes.Keys.ToDictionary(k => k, _ => new HashSet<int>());
            // Self pairs and ids missing from Nodes are ignored, so curated pairs naming excluded
            // pieces have no effect. The sets absorb duplicate links.
            void connect(int a, int b) { if (a != b && edges.ContainsKey(a) && edges.ContainsKey(b)) { edges[a].Add(b); edges[b].Add(a); } }
            foreach (var group in result.Nodes.Values.Where(d => d.AutomaticKey != null).GroupBy(d => d.AutomaticKey, StringComparer.Ordinal))
            {
                StructuralDescriptor[] family = group.OrderBy(d => d.Name, StringComparer.Ordinal).ToArray();
                // Every pair in a family is linked, so a family of four pieces adds six edges.
                for (int a = 0; a < family.Length; a++) for (int b = a + 1; b < family.Length; b++) connect(family[a].Id, family[b].Id);
            }
            foreach (var p in curated.OrderBy(p => p.A).ThenBy(p => p.B)) connect(p.A, p.B);
            // Every node gets an entry, with an empty array if it has no partners. Both keys and
            // partner lists are ordered by name.
            foreach (var e in edges.OrderBy(e => result.Nodes[e.Key].Name, StringComparer.Ordinal))
                result.Options.Add(e.Key, e.Value.OrderBy(id => result.Nodes[id].Name, StringComparer.Ordinal).ToArray());
            // Both parts are built in name order, so the signature does not depend on the order of
            // the input. Ids enter it only through each node's Canonical.
            string nodeSig = Fields(result.Nodes.Values.OrderBy(d => d.Name, StringComparer.Ordinal).Select(d => d.Canonical).ToArray());
            string edgeSig = Fields(result.Options.OrderBy(e => result.Nodes[e.Key].Name, StringComparer.Ordinal)
                .Select(e => Fields(result.Nodes[e.Key].Name, Fields(e.Value.Select(id => result.Nodes[id].Name).ToArray()))).ToArray());
            result.Signature = Digest(Fields("BuildPieceSwap.geometry.v1", nodeSig, edgeSig));
            return result;
        }
    }

    /// <summary>
    /// Commit marks the guard finished and runs retire. A retire exception goes to report, and an
    /// exception from report is swallowed. A second Commit, or a Commit after a rollback, throws.
    /// If rollback throws, the guard stays unfinished so a later Dispose retries it. A Dispose from
    /// inside the rollback throws instead of recursing.
    /// </summary>
    public sealed class ReplacementGuard : IDisposable
    {
        readonly Action rollback, retire; readonly Action<Exception> report;
        bool finished, restoring;
        public bool Committed { get; private set; }
        public ReplacementGuard(Action rollback, Action retire, Action<Exception> report) { this.rollback = rollback; this.retire = retire; this.report = report; }
        public void Commit() { if (finished) throw new InvalidOperationException("Replacement already finished"); Committed = true; finished = true; try { retire(); } catch (Exception e) { try { report(e); } catch {} } }
        public void Dispose() { if (finished) return; if (restoring) throw new InvalidOperationException("Reentrant rollback"); restoring = true; try { rollback(); finished = true; } finally { restoring = false; } }
    }
}
