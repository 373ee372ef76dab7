/*
 * Exercises the swap itself on a hosted game: refusals, cost rules, locked pieces, failures during
 * replacement and rollback, pending payments that outlive a connection, and the inventory escrow
 * that holds resources until a swap settles. Fault patches a chosen method with one of the static
 * hooks below for the length of a using block. The hooks and the tests share static fields,
 * because Harmony calls the hooks without an instance. PaidUnanswered leaves a swap whose payment
 * was lost, the starting point for the settlement tests. Phase, result, transaction and scale
 * values live on the piece's ZDO under keys the tests read directly.
 */
using System;
using System.IO;
using System.Linq;
using BuildPieceSwap.Core;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace BuildPieceSwap.Tests
{
    public class SwapTests
    {
        /// <summary>
        /// Stable hashes of the two prefab names, compared with ZDO prefab values.
        /// </summary>
        static readonly int Pole = "wood_pole2".GetStableHashCode(), Dark = "darkwood_pole".GetStableHashCode();

        /// <summary>A fault injected into a stand-in or plug-in method by a Harmony patch, removed on Dispose.</summary>
        sealed class Fault : IDisposable
        {
            /// <summary>
            /// Each fault gets its own Harmony id, so UnpatchSelf removes only this fault's
            /// patches, even when faults nest.
            /// </summary>
            readonly Harmony harmony = new Harmony("bps.tests." + Guid.NewGuid().ToString("N"));
            public Fault(Type type, string method, string prefix = null, string postfix = null) =>
                harmony.Patch(AccessTools.Method(type, method), Hook(prefix), Hook(postfix));
            static HarmonyMethod Hook(string name) => name == null ? null : new HarmonyMethod(typeof(SwapTests), name);
            public void Dispose() => harmony.UnpatchSelf();
        }
        /// <summary>
        /// The packet kind that Drop swallows; it is set before each Fault that uses Drop.
        /// </summary>
        static int dropKind;
        /// <summary>
        /// Armed by a test. FailOnce clears it as it throws, so only the first call fails.
        /// </summary>
        static bool releaseFails;
        /// <summary>
        /// The object the CreateObject postfixes received, kept so a test can check that it was
        /// destroyed.
        /// </summary>
        static GameObject created;
        /// <summary>
        /// Reads the kind, then rewinds to 0 so Handle still sees the whole packet. Returning false
        /// skips Handle only for dropKind.
        /// </summary>
        static bool Drop(ZPackage packet) { int kind = packet.ReadInt(); packet.SetPos(0); return kind != dropKind; }
        static bool Throw() => throw new InvalidOperationException("injected");
        static void FailOnce() { if (releaseFails) { releaseFails = false; throw new IOException("injected"); } }
        /// <summary>
        /// Postfix: the new object already exists when the exception is thrown, so the caller must
        /// clean up an object it made.
        /// </summary>
        static void ThrowAfter(GameObject __result) { created = __result; throw new InvalidOperationException("injected"); }
        /// <summary>
        /// Postfix that destroys the new object's WearNTear component.
        /// </summary>
        static void Strip(GameObject __result) { created = __result; UnityEngine.Object.Destroy(__result.GetComponent<WearNTear>()); }

        static GameObject Place(string prefab, out ZDO zdo, float x = 0f)
        {
            // Every piece stands at (x,0,3) turned 90 degrees about y.
            var piece = World.Place(prefab, new Vector3(x, 0, 3), Quaternion.Euler(0, 90, 0));
            zdo = piece.GetComponent<ZNetView>().GetZDO();
            return piece;
        }

        /// <summary>A swap whose payment (kind 4) never reaches the server: the escrow is held, the piece prepared.</summary>
        static GameObject PaidUnanswered(GameStart game, out ZDO zdo)
        {
            // Three FineWood are given and one is left afterwards, so two stay held while the
            // payment is lost.
            game.Give("FineWood", 3);
            var pole = Place("wood_pole2", out zdo);
            dropKind = 4;
            // Dropping kind 4 in Handle means the server never receives the payment; one frame
            // lets the reservation happen.
            using (new Fault(typeof(Network), "Handle", nameof(Drop))) game.Swap(pole, frames: 1);
            Assert.Equal(1, game.Count("FineWood"));
            return pole;
        }

        [Fact]
        public void EveryRefusalShowsItsOwnTextAndSpendsNothing()
        {
            using var game = new GameStart();
            var inventory = game.Player.GetInventory();
            var pole = Place("wood_pole2", out var zdo);
            // Each refusal must set its own text and leave inventory, prefab, phase and pending
            // record exactly as they were.
            void Refused(string text)
            {
                var before = InventoryEscrow.Save(inventory);
                UpgradeController.Status = "";
                game.Swap(pole);
                Assert.Equal(text, UpgradeController.Status);
                Assert.Equal(before, InventoryEscrow.Save(inventory));
                Assert.Equal(Pole, zdo.GetPrefab());
                Assert.Equal(0, zdo.GetInt(Network.PhaseKey));
                Assert.Null(PendingPayment.Read(game.Player));
            }
            Refused("Resources and a suitable crafting station required");
            game.Give("FineWood", 3);
            // Resources alone are not enough while no crafting station stands near.
            ZNetScene.instance.Destroy(GameStart.Find("piece_workbench(Clone)"));
            Refused("Resources and a suitable crafting station required");
            World.Place("piece_workbench", new Vector3(4, 0, 0), Quaternion.identity);
            // The player at z -12 stands 15 units from the piece at z 3.
            game.Player.transform.position = new Vector3(0, 0, -12);
            Refused("Move closer to the piece");
            game.Player.transform.position = Vector3.zero;
            // A ward made by another creator denies access.
            var ward = World.Place("guard_stone", new Vector3(2, 0, 3), Quaternion.identity, creator: 9999L);
            Refused("No access: check the ward");
            ZNetScene.instance.Destroy(ward);
            // A peer without the plug-in keeps the server from agreeing.
            ZNet.instance.AddPeer(new ZNetPeer { m_uid = 5 });
            // 130 frames let the peer state settle before the swap. Clearing the peers and waiting
            // again restores agreement.
            game.Frames(130);
            Refused("Server and players need the same mod version");
            ZNet.instance.GetPeers().Clear();
            game.Frames(130);
            // Filling every slot with Stone leaves no room for returned materials, and the swap is
            // refused before anything is spent.
            while (inventory.AddItem(ObjectDB.instance.GetItemPrefab("Stone"), 50)) { }
            Refused("Make inventory space for returned materials");
            inventory.GetAllItems().RemoveAll(i => i.m_shared.m_name == "$item_stone");

            var held = InventoryEscrow.Save(inventory);
            // With grants dropped, the first swap waits for an answer and the second is refused
            // while the first is outstanding.
            dropKind = 3;
            using (new Fault(typeof(Network), "Handle", nameof(Drop)))
            {
                game.Swap(pole, frames: 1);
                game.Swap(pole, frames: 1);
                Assert.Equal("The previous upgrade must settle first", UpgradeController.Status);
                // 30 frames of 0.5 seconds advance 15 seconds of game time, enough for the
                // unanswered request to give up. The held resources then return and the phase is
                // cleared.
                for (int i = 0; i < 30; i++) EngineLoop.Frame(0.5f);
            }
            Assert.Equal("Server did not respond; no resources spent", UpgradeController.Status);
            Assert.Equal(held, InventoryEscrow.Save(inventory));
            Assert.Equal(0, zdo.GetInt(Network.PhaseKey));
        }

        [Fact]
        public void TheNoCostCheatAndTheFreeBuildKeyTakeNothing()
        {
            using var game = new GameStart();
            game.Give("FineWood", 3);
            // The no-cost flag and, separately, the global NoBuildCost key each let a swap through
            // without taking anything. The second pole stands at x 2 so the two pieces are
            // distinct.
            game.Player.m_noPlacementCost = true;
            game.Swap(Place("wood_pole2", out var cheat));
            game.Player.m_noPlacementCost = false;
            ZoneSystem.instance.SetGlobalKey(GlobalKeys.NoBuildCost);
            game.Swap(Place("wood_pole2", out var keyed, 2f));
            Assert.Equal(Dark, cheat.GetPrefab());
            Assert.Equal(Dark, keyed.GetPrefab());
            Assert.Equal(3, game.Count("FineWood"));
        }

        [Fact]
        public void ALockedPieceIsLeftAloneUntilUnlocked()
        {
            using var game = new GameStart();
            game.Give("FineWood", 3);
            var pole = Place("wood_pole2", out var zdo);
            var wear = pole.GetComponent<WearNTear>();
            // Zero support would wear the piece down, but the Prepared phase locks it, so damage,
            // direct damage and removal change nothing.
            wear.m_support = 0f;
            zdo.Set(Network.PhaseKey, (int)OperationPhase.Prepared);
            wear.Damage(new HitData { m_damage = 50f });
            wear.ApplyDamage(50f);
            wear.Remove();
            game.Swap(pole);
            Assert.Equal("This piece has an unsettled upgrade", UpgradeController.Status);
            Assert.False(wear.CanBeRemoved());
            Assert.Equal(1f, wear.GetHealthPercentage());
            // Clearing the phase unlocks the piece. Damage now lowers health to 150, and with zero
            // support, 30 frames wear it further.
            zdo.Set(Network.PhaseKey, 0);
            Assert.True(wear.CanBeRemoved());
            wear.Damage(new HitData { m_damage = 50f });
            Assert.Equal(150f, zdo.GetFloat(ZDOVars.s_health));
            game.Frames(30);
            Assert.True(zdo.GetFloat(ZDOVars.s_health) < 150f);
            wear.Remove();
            // A destroyed Unity object compares as false.
            Assert.False(pole);
        }

        [Fact]
        public void AFailedReplacementPutsTheOriginalBackAndAFailedRollbackIsRetried()
        {
            using var game = new GameStart();
            game.Give("Stone", 12);
            var wall = Place("woodwall", out var zdo);
            var wear = wall.GetComponent<WearNTear>();
            var inventory = game.Player.GetInventory();
            var before = InventoryEscrow.Save(inventory);
            void Restored()
            {
                Assert.Same(wall, GameStart.Instance(zdo));
                Assert.True(wall.activeSelf);
                Assert.Equal("woodwall".GetStableHashCode(), zdo.GetPrefab());
                Assert.Equal(new Vector3(0, 0, 3), zdo.GetPosition());
                Assert.Equal(ZNet.GetUID(), zdo.GetOwner());
                // The -1 default shows that no health value was written to the ZDO; the zero
                // default below shows that no scale was stored.
                Assert.Equal(-1f, zdo.GetFloat(ZDOVars.s_health, -1f));
                Assert.Equal(Vector3.zero, zdo.GetVec3(SwapEngine.ScaleKey, Vector3.zero));
                Assert.Equal("Upgrade cancelled; resources returned", UpgradeController.Status);
                Assert.Equal(before, InventoryEscrow.Save(inventory));
            }
            // CreateObject throws, so the swap fails before any new object exists, and the
            // original must come back.
            using (new Fault(typeof(ZNetScene), "CreateObject", nameof(Throw))) game.Swap(wall);
            Restored();

            // Release fails once while CreateObject throws, so the rollback itself fails. The ZDO
            // is marked as recovering, and resources stay held until a later retry.
            releaseFails = true;
            using (new Fault(typeof(ZDOExtraData), "Release", nameof(FailOnce)))
            {
                using (new Fault(typeof(ZNetScene), "CreateObject", nameof(Throw))) game.Swap(wall, frames: 1);
                Assert.True(SwapEngine.IsRecovering(zdo.m_uid));
                Assert.NotEqual(before, InventoryEscrow.Save(inventory));
                // While it waits for recovery the piece stays locked even without a phase.
                zdo.Set(Network.PhaseKey, 0);
                Assert.False(wear.CanBeRemoved());
                // 240 frames give the recovery time to retry. With Release no longer failing, it
                // completes, records Rejected as the result and restores everything.
                game.Frames(240);
            }
            Assert.False(SwapEngine.IsRecovering(zdo.m_uid));
            Assert.Equal((int)OperationPhase.Rejected, zdo.GetInt(Network.ResultKey));
            Restored();
            Assert.True(wear.CanBeRemoved());
        }

        [Fact]
        public void AReplacementThatFailsAfterItsObjectExistsIsRetired()
        {
            using var game = new GameStart();
            var pole = Place("wood_pole2", out var zdo);
            foreach (var fault in new[] { nameof(ThrowAfter), nameof(Strip) })
            {
                created = null;
                // For both faults the constructor must throw, destroy the object it created, and
                // leave the original active with its old prefab.
                using (new Fault(typeof(ZNetScene), "CreateObject", postfix: fault))
                    Assert.ThrowsAny<Exception>(() => new SwapEngine.StagedSwap(zdo, pole.GetComponent<Piece>(), Catalog.Pieces[Dark]));
                // The object cast checks that a reference was captured; Unity's own comparison on
                // the next line then reports the object as destroyed.
                Assert.NotNull((object)created);
                Assert.False(created);
                Assert.Same(pole, GameStart.Instance(zdo));
                Assert.True(pole.activeSelf);
                Assert.Equal(Pole, zdo.GetPrefab());
            }
        }

        [Fact]
        public void APendingRecordSurvivesAReconnectAndSettlesButNotInAnotherWorld()
        {
            using var game = new GameStart();
            PaidUnanswered(game, out var zdo);
            Assert.NotNull(PendingPayment.Read(game.Player));
            // A new routed RPC acts as a reconnect. 150 frames let the stored pending record be
            // sent again and settled.
            new ZRoutedRpc(true);
            game.Frames(150);
            Assert.Null(PendingPayment.Read(game.Player));
            Assert.Equal(Dark, zdo.GetPrefab());
            Assert.Equal(2, game.Count("Wood"));
            Assert.Equal("Piece replaced; old materials returned", UpgradeController.Status);

            // A pending record tagged with world 99 instead of the current world.
            var other = new PendingPayment { Id = Guid.NewGuid().ToString("N"), World = 99, Source = zdo.m_uid, From = Dark, To = Pole, Escrow = "" }.Encode();
            game.Player.m_customData[PendingPayment.Key] = other;
            game.Frames(130);
            Assert.Equal("Return to the original world to settle the upgrade", UpgradeController.Status);
            UpgradeController.Status = "";
            // A record from another world blocks new swaps and is itself left untouched.
            game.Swap(GameStart.Instance(zdo), frames: 1);
            Assert.Equal("Return to the original world to settle the upgrade", UpgradeController.Status);
            Assert.Equal(Dark, zdo.GetPrefab());
            Assert.Equal(other, game.Player.m_customData[PendingPayment.Key]);
        }

        [Fact]
        public void PaymentOrStatusForAnotherTransactionSettlesNothing()
        {
            using var game = new GameStart();
            PaidUnanswered(game, out var zdo);
            var held = PendingPayment.Read(game.Player);
            void Send(int kind, string id)
            {
                var packet = new ZPackage();
                // Kind, transaction id, piece, from, to and flag, in the same order as the
                // Operation values.
                packet.Write(kind); packet.Write(id); packet.Write(zdo.m_uid); packet.Write(Pole); packet.Write(Dark); packet.Write(false);
                ZRoutedRpc.instance.Deliver(ZNet.GetUID(), Network.RpcName, packet);
            }
            // A payment and a kind 8 message with unknown ids must change nothing.
            Send(4, Guid.NewGuid().ToString("N"));
            Send(8, Guid.NewGuid().ToString("N"));
            Assert.Equal(Pole, zdo.GetPrefab());
            Assert.Equal((int)OperationPhase.Prepared, zdo.GetInt(Network.PhaseKey));
            Assert.Equal(held.Encode(), PendingPayment.Read(game.Player).Encode());
            Assert.Equal(1, game.Count("FineWood"));
            // Only the held transaction id completes the swap and clears the record.
            Send(4, held.Id);
            Assert.Equal(Dark, zdo.GetPrefab());
            Assert.Null(PendingPayment.Read(game.Player));
        }

        [Fact]
        public void AnObjectRecreatedForATaggedZdoGetsItsStoredScaleBack()
        {
            using var game = new GameStart();
            var pole = Place("wood_pole2", out var zdo);
            zdo.Set(Network.TxKey, Guid.NewGuid().ToString("N"));
            zdo.Set(SwapEngine.ScaleKey, new Vector3(1.5f, 1.5f, 1.5f));
            UnityEngine.Object.Destroy(pole);
            game.Frames(1);
            Assert.Equal(new Vector3(1.5f, 1.5f, 1.5f), GameStart.Instance(zdo).transform.localScale);
        }

        [Fact]
        public void EscrowTakesStacksInOrderAndTouchesNothingOnAShortageOrWithoutRefundRoom()
        {
            using var game = new GameStart();
            var inventory = game.Player.GetInventory();
            var fine = ObjectDB.instance.GetItemPrefab("FineWood");
            // Two FineWood stacks: one of 1 at (1,0), listed first, then one of 5 at (0,1).
            foreach (var (x, y, n) in new[] { (1, 0, 1), (0, 1, 5) })
            {
                var item = fine.GetComponent<ItemDrop>().m_itemData.Clone();
                item.m_dropPrefab = fine; item.m_stack = n; item.m_gridPos = new Vector2i(x, y);
                inventory.GetAllItems().Add(item);
            }
            game.Give("Wood", 2);
            string failure = null;
            PendingPayment Reserve(string target)
            {
                var pending = new PendingPayment { Id = Guid.NewGuid().ToString("N"), World = ZNet.instance.GetWorldUID(), From = Pole, To = target.GetStableHashCode() };
                // The test sets Network's private reserving field to the record before calling
                // Reserve.
                AccessTools.Field(typeof(Network), "reserving").SetValue(null, pending);
                InventoryEscrow.Reserve(game.Player, pending, () => { }, error => failure = error);
                return pending;
            }
            var before = InventoryEscrow.Save(inventory);
            // Reserving for woodiron_pole fails with a shortage and takes nothing.
            Reserve("woodiron_pole");
            Assert.Equal("Not enough resources for the new piece", failure);
            Assert.Equal(before, InventoryEscrow.Save(inventory));
            Assert.Null(PendingPayment.Read(game.Player));

            var paid = Reserve("darkwood_pole");
            // Taking two FineWood empties the stack of 1 listed first and takes one from the stack
            // of 5, leaving 4 at (0,1).
            Assert.Equal(new[] { (0, 1, 4) }, inventory.GetAllItems().Where(i => i.m_shared.m_name == "$item_finewood").Select(i => (i.m_gridPos.x, i.m_gridPos.y, i.m_stack)));
            while (inventory.AddItem(ObjectDB.instance.GetItemPrefab("Wood"), 1)) { }
            var full = InventoryEscrow.Save(inventory);
            // With every slot full, the refund of the old piece's materials has no room, so
            // settling fails and changes nothing.
            Assert.False(InventoryEscrow.Settle(game.Player, paid, true));
            Assert.Equal("Make inventory space for returned materials", UpgradeController.Status);
            Assert.Equal(full, InventoryEscrow.Save(inventory));
            Assert.NotNull(PendingPayment.Read(game.Player));
            // Removing two from the last item makes room, and the refund fills the inventory back
            // to the full snapshot.
            inventory.RemoveItem(inventory.GetAllItems().Last(), 2);
            Assert.True(InventoryEscrow.Settle(game.Player, paid, true));
            Assert.Null(PendingPayment.Read(game.Player));
            Assert.Equal(full, InventoryEscrow.Save(inventory));

            // An entry of the old recipe that is not recoverable is skipped; the rest comes back.
            Catalog.Pieces["woodiron_pole".GetStableHashCode()].m_resources.Last().m_recover = false;
            inventory.RemoveItem(inventory.GetAllItems().Last(), 2);
            // The record names woodiron_pole as the old piece. Its non-recoverable last entry is
            // skipped, and the inventory still ends equal to the full snapshot.
            Assert.True(InventoryEscrow.Settle(game.Player, new PendingPayment { From = "woodiron_pole".GetStableHashCode() }, true));
            Assert.Equal(full, InventoryEscrow.Save(inventory));
        }

        [Fact]
        public void APendingRecordReadsBackAndAnOlderOneWithoutItsFlagsToo()
        {
            var player = new GameObject("Player").AddComponent<Player>();
            // FreeBuild is left false while IgnoreStation is set, so the two flags are told apart
            // on reading.
            var record = new PendingPayment { Id = "tx", World = 4242, Source = new ZDOID(1001, 7), From = Pole, To = Dark, Escrow = "escrow", IgnoreStation = true };
            player.m_customData[PendingPayment.Key] = record.Encode();
            var read = PendingPayment.Read(player);
            Assert.Equal(("tx", 4242L, record.Source, Pole, Dark, "escrow", false, true), (read.Id, read.World, read.Source, read.From, read.To, read.Escrow, read.FreeBuild, read.IgnoreStation));
            var older = new ZPackage();
            // An older record stops after the escrow string, and both flags read back as false.
            older.Write("tx"); older.Write(4242L); older.Write(record.Source); older.Write(Pole); older.Write(Dark); older.Write("escrow");
            player.m_customData[PendingPayment.Key] = older.GetBase64();
            read = PendingPayment.Read(player);
            Assert.Equal(("tx", Dark, "escrow", false, false), (read.Id, read.To, read.Escrow, read.FreeBuild, read.IgnoreStation));
        }
    }
}
