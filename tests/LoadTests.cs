/*
 * Checks what happens when the plug-in loads: which game methods it patches and with which patch
 * kinds, that it refuses other game versions, and that it unpatches on destroy. It also checks how
 * the catalogue of structural pieces is built and queried. Kinds turns Harmony's patch info for
 * one method into a string such as SaveWorldThread:po, counting only patches owned by Plugin.Guid,
 * so a test can compare the whole table at once. Copy and Child make a private instance of a
 * registered prefab and hang an empty child under it for the StructuralReader cases.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace BuildPieceSwap.Tests
{
    public class LoadTests
    {
        // Each patched method with the plug-in's patch kinds on it: p prefix, t transpiler, o postfix.
        static readonly (Type Type, string Name, string Kinds)[] Patched = new (Type, string, string)[]
        {
            (typeof(Player), "UpdatePlacement", "p"), (typeof(GameCamera), "UpdateCamera", "t"), (typeof(ZNetScene), "CreateObject", "o"),
            (typeof(ZNet), "SaveWorldThread", "po"), (typeof(ZDOMan), "PrepareSave", "o"), (typeof(SaveSystem), "EndSave", "o"),
        }.Concat(new[] { "Damage", "RPC_Damage", "Remove", "RPC_Remove", "ApplyDamage", "UpdateWear", "CanBeRemoved" }
            .Select(name => (typeof(WearNTear), name, "p"))).ToArray();

        /// <summary>
        /// Gives Name: followed by p, t and o in that fixed order, each only when a patch of that
        /// kind has the plug-in as owner. A method Harmony never patched yields just Name:, the
        /// same as one patched only by others.
        /// </summary>
        static string Kinds((Type Type, string Name, string) method)
        {
            var info = Harmony.GetPatchInfo(AccessTools.Method(method.Type, method.Name));
            string Own(IEnumerable<Patch> patches, string kind) => patches != null && patches.Any(p => p.owner == Plugin.Guid) ? kind : "";
            return method.Name + ":" + (info == null ? "" : Own(info.Prefixes, "p") + Own(info.Transpilers, "t") + Own(info.Postfixes, "o"));
        }

        static void Unpatched() => Assert.All(Patched, m => Assert.Equal(m.Name + ":", Kinds(m)));
        static int Id(string name) => name.GetStableHashCode();
        /// <summary>
        /// Instantiating leaves the registered prefab untouched, so tests may add components
        /// freely.
        /// </summary>
        static Piece Copy(string name) => Object.Instantiate(ZNetScene.instance.GetPrefab(name)).GetComponent<Piece>();
        static GameObject Child(Piece piece)
        {
            var go = new GameObject("part");
            // With worldPositionStays false, the child sits at the parent's local origin.
            go.transform.SetParent(piece.transform, false);
            return go;
        }

        [Fact]
        public void LoadPatchesOnlyOnTheAuditedVersionAndOnDestroyUnpatches()
        {
            using (var game = new GameStart())
            {
                Assert.Contains("BuildPieceSwap 0.2.1 initialized", game.Log.ToString());
                Assert.All(Patched, m => Assert.Equal(m.Name + ":" + m.Kinds, Kinds(m)));
            }
            // Once the game is disposed, no plug-in patch may remain on any listed method.
            Unpatched();
            // Starting with another game version and no world must log an error and patch nothing.
            using (var other = new GameStart("1.0.20", world: false))
            {
                Assert.Contains("[Error:  BuildPieceSwap] Only the audited Valheim 1.0.21 is supported", other.Log.ToString());
                Unpatched();
            }
        }

        [Fact]
        public void CatalogueLogsItsCountsAndWarnsOfTheUnsafePresetPiece()
        {
            using var game = new GameStart();
            var log = game.Log.ToString();
            Assert.Contains("Catalogue: 14 structural pieces, 22 directed replacements, 4 excluded, 2 without readable collision geometry. Signature ", log);
            Assert.Contains("[Warning:BuildPieceSwap] Excluded audited piece wood_door: unknown behaviour: Door", log);
        }

        [Fact]
        public void CuratedPairsLinkByTheirRelation()
        {
            using var game = new GameStart();
            // Pieces is keyed by the stable hash of the prefab name.
            Piece P(string name) => Catalog.Pieces[Id(name)];
            // The expected offsets are one unit up from woodwall to stone_wall_2x2 and none
            // between the two beams.
            Assert.Equal(new Vector3(0, 1, 0), Catalog.Alignment(P("woodwall"), P("stone_wall_2x2")));
            Assert.Equal(Vector3.zero, Catalog.Alignment(P("wood_beam"), P("woodiron_beam")));
            // Allows takes an ordered pair. The door was excluded from the catalogue, so it links
            // to nothing.
            Assert.True(Catalog.Allows(Id("wood_beam"), Id("woodiron_beam")));
            Assert.True(Catalog.Allows(Id("iron_floor_1x1"), Id("wood_floor_1x1")));
            Assert.True(Catalog.Allows(Id("wood_roof"), Id("darkwood_roof")));
            Assert.False(Catalog.Allows(Id("wood_door"), Id("wood_pole2")));
        }

        [Fact]
        public void CatalogueRebuildsOnlyWhenTheRegistryChanges()
        {
            using var game = new GameStart();
            // Without a registry change nothing is rebuilt, and the call reports false.
            Assert.False(Catalog.RefreshIfChanged());
            var pole = Object.Instantiate(ZNetScene.instance.GetPrefab("wood_pole2"));
            // Renaming drops the (Clone) suffix, so the name matches the hash under which it is
            // registered.
            pole.name = "stone_pole";
            Traverse.Create(ZNetScene.instance).Field<Dictionary<int, GameObject>>("m_namedPrefabs").Value[Id("stone_pole")] = pole;
            // The clone is entered both in the named-prefab table and in the only piece table.
            // After that, a refresh offers it as an option for wood_pole2.
            Resources.FindObjectsOfTypeAll<PieceTable>().Single().m_pieces.Add(pole);
            Assert.True(Catalog.RefreshIfChanged());
            Assert.Contains(Id("stone_pole"), Catalog.Options(Id("wood_pole2")));
        }

        [Fact]
        public void SafeRejectsPieceComponentsBelowTheRootAndUnknownBehavioursOutsideFragmentsAndWet()
        {
            using var game = new GameStart();
            Assert.True(StructuralReader.Safe(Copy("wood_pole2"), out _));
            var nested = Copy("wood_pole2");
            Child(nested).AddComponent<ZNetView>();
            // A networked component on a child rather than the root is refused, and the reason
            // names its type.
            Assert.False(StructuralReader.Safe(nested, out var reason));
            Assert.Equal("piece component below the root: ZNetView", reason);
            var piece = Copy("wood_pole2");
            var part = Child(piece);
            part.AddComponent<Door>();
            Assert.False(StructuralReader.Safe(piece, out reason));
            Assert.Equal("unknown behaviour: Door", reason);
            // A child listed as a fragment root, or used as the wet object, may carry an unknown
            // behaviour. A collider on that same child makes the piece unsafe again.
            piece.GetComponent<WearNTear>().m_fragmentRoots = new[] { part };
            Assert.True(StructuralReader.Safe(piece, out _));
            piece.GetComponent<WearNTear>().m_fragmentRoots = null;
            piece.GetComponent<WearNTear>().m_wet = part;
            Assert.True(StructuralReader.Safe(piece, out _));
            part.AddComponent<BoxCollider>();
            Assert.False(StructuralReader.Safe(piece, out _));
        }

        [Fact]
        public void AnchorsAndGeometryIgnoreChildOrder()
        {
            using var game = new GameStart();
            var floor = Copy("wood_floor");
            Child(floor).AddComponent<BoxCollider>().size = Vector3.one;
            string anchors = StructuralReader.Anchors(floor), geometry = StructuralReader.Geometry(floor);
            // Moving each child to index 0 in turn reverses their order, yet the anchor and
            // geometry strings must not change.
            foreach (Transform child in floor.transform.Cast<Transform>().ToArray()) child.SetSiblingIndex(0);
            Assert.NotNull(geometry);
            Assert.Equal(anchors, StructuralReader.Anchors(floor));
            Assert.Equal(geometry, StructuralReader.Geometry(floor));
        }
    }
}
