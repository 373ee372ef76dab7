/*
 * Checks the on-disk journal of changed and destroyed ZDOs in a running game. Records written
 * before the world loads are replayed at start. The world commit and the server's readiness wait
 * until that replay has finished, and a world save that succeeds empties the journal. Record
 * builds the bytes of one entry, and Fail is a Harmony prefix that makes a destroy replay throw
 * until it is unpatched. The second test shows which saves may clear the journal and which must
 * not.
 */
using System.IO;
using BepInEx;
using BuildPieceSwap.Core;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace BuildPieceSwap.Tests
{
    public class JournalTests
    {
        static readonly ZDOID Changed = new ZDOID(1001L, 40), Destroyed = new ZDOID(2002L, 7);
        static string FilePath => Path.Combine(Paths.ConfigPath, "VanillaBuildSwap", "world-4242.journal");

        /// <summary>
        /// Writes a flag that is true for a destroy record, then the id. A change record also
        /// carries position (-8,0,8), the prefab hash, the text tx and the ZDO's serialized bytes.
        /// The replayed position therefore comes from the record, not from the ZDO built at zero.
        /// </summary>
        static byte[] Record(ZDOID id, string prefab = null)
        {
            var record = new ZPackage();
            record.Write(prefab == null); record.Write(id);
            if (prefab == null) return record.GetArray();
            var data = new ZDO(id, Vector3.zero);
            data.SetPrefab(prefab.GetStableHashCode());
            var bytes = new ZPackage();
            data.Serialize(bytes);
            record.Write(new Vector3(-8, 0, 8)); record.Write(data.GetPrefab()); record.Write("tx"); record.Write(bytes.GetArray());
            return record.GetArray();
        }

        static void Fail() => throw new IOException("disk busy");

        [Fact]
        public void RecordsReplayAtStartTheServerWaitsForThemAndASaveCheckpointsThem()
        {
            var harmony = new Harmony("tests.journal");
            try
            {
                using var game = new GameStart(beforeWorld: () =>
                {
                    var journal = new DurableJournal(FilePath);
                    journal.Put("changed", Record(Changed, "stone_floor_2x2"));
                    journal.Put("destroyed", Record(Destroyed));
                    // Appends bytes after the two complete records; both records are still
                    // expected to replay.
                    File.AppendAllBytes(FilePath, new byte[] { 100, 0, 0, 0, 1 });
                    // While this prefix is in place every destroy replay throws, so start-up
                    // cannot finish its replay.
                    harmony.Patch(AccessTools.Method(typeof(ZDOMan), "HandleDestroyedZDO"), new HarmonyMethod(typeof(JournalTests), nameof(Fail)));
                });
                // Replay has failed, so neither the commit nor the server is ready, and a .partial
                // file stands beside the journal.
                Assert.False(WorldCommit.Ready);
                Assert.False(Network.ServerReady);
                Assert.True(File.Exists(FilePath + ".partial"));
                // Creates the ZDO the destroy record names, so the retried replay has something to
                // remove.
                ZDOMan.instance.CreateNewZDO(Destroyed, new Vector3(8, 0, 8), "wood_floor".GetStableHashCode());
                harmony.UnpatchSelf();
                game.Frames(2);
                Assert.True(WorldCommit.Ready);
                Assert.True(Network.ServerReady);
                var zdo = ZDOMan.instance.GetZDO(Changed);
                Assert.Equal("stone_floor_2x2".GetStableHashCode(), zdo.GetPrefab());
                Assert.Equal(new Vector3(-8, 0, 8), zdo.GetPosition());
                Assert.Null(ZDOMan.instance.GetZDO(Destroyed));
                // A piece placed after replay gets ID 41, one past the replayed id 40. Replay must
                // therefore leave the ID counter beyond the ids it restored.
                Assert.Equal(41u, World.Place("wood_floor", new Vector3(0, 0, 8), Quaternion.identity).GetComponent<ZNetView>().GetZDO().m_uid.ID);
                ZNet.instance.Save(true);
                Assert.Empty(new DurableJournal(FilePath).Entries);
            }
            finally { harmony.UnpatchSelf(); }
        }

        [Fact]
        public void AFailedSaveOrOneBegunBeforeTheWorldWasJoinedAgainKeepsTheRecords()
        {
            using var game = new GameStart(beforeWorld: () => new DurableJournal(FilePath).Put("changed", Record(Changed, "stone_floor_2x2")));
            string saved = ZNet.instance.m_worldSavePath;
            // A save path inside a directory that does not exist makes this save fail, and the
            // record must stay.
            ZNet.instance.m_worldSavePath = Path.Combine(game.ConfigPath, "missing", "world.db");
            ZNet.instance.Save(true);
            Assert.Single(new DurableJournal(FilePath).Entries);

            ZNet.instance.m_worldSavePath = saved;
            // PrepareSave runs before the routed RPC is recreated, so the save thread below writes
            // a snapshot begun before the world was joined again. The world file appears, but the
            // journal keeps its record.
            ZDOMan.instance.PrepareSave();
            new ZRoutedRpc(true);
            game.Frames(1);
            Assert.True(WorldCommit.Ready);
            AccessTools.Method(typeof(ZNet), "SaveWorldThread").Invoke(ZNet.instance, null);
            Assert.True(File.Exists(saved));
            Assert.Single(new DurableJournal(FilePath).Entries);
            ZNet.instance.Save(true);
            Assert.Empty(new DurableJournal(FilePath).Entries);
        }
    }
}
