/*
 * Drives the plug-in's single RPC between peers by hand. From packs a message kind and its values
 * and delivers them as if a given peer had sent them; SentTo and Kinds read back what the routed
 * RPC recorded for a target. Guest registers a remote peer with its own player character and
 * greets the server. Client starts a game as a non-server peer that knows the server as peer 1001.
 * The tests cover a remote swap from request to client refresh, the server's checks against the
 * requester's own character, and a client ignoring messages from anyone but the server.
 */
using System;
using System.Linq;
using UnityEngine;
using Xunit;

namespace BuildPieceSwap.Tests
{
    public class PeerTests
    {
        /// <summary>
        /// Message kinds, written as the first int of every packet.
        /// </summary>
        const int Hello = 0, HelloReply = 1, Request = 2, Grant = 3, Paid = 4, Outcome = 5, Refresh = 7;
        /// <summary>
        /// Exchanged in Hello and HelloReply; it joins two version strings and the catalogue
        /// signature.
        /// </summary>
        static string Protocol => "0.2.1/Valheim-1.0.21/" + Catalog.Signature;
        static readonly int Dark = "darkwood_pole".GetStableHashCode();
        static string Name(ZDO zdo) => GameStart.Instance(zdo).name.Replace("(Clone)", "");

        static void From(long peer, int kind, params object[] values)
        {
            // Handles only string, ZDOID and int values directly; any other value goes through the
            // bool cast.
            var p = new ZPackage(); p.Write(kind); foreach (var v in values) if (v is string s) p.Write(s); else if (v is ZDOID id) p.Write(id); else if (v is int i) p.Write(i); else p.Write((bool)v);
            ZRoutedRpc.instance.Deliver(peer, Network.RpcName, p);
        }

        /// <summary>
        /// Each recorded packet is copied before reading, so reading here never moves the position
        /// of the recorded one.
        /// </summary>
        static ZPackage[] SentTo(long peer) => ZRoutedRpc.instance.Sent.Where(s => s.Target == peer).Select(s => new ZPackage(((ZPackage)s.Parameters[0]).GetArray())).ToArray();
        static int[] Kinds(long peer) => SentTo(peer).Select(p => p.ReadInt()).ToArray();

        static ZDO Guest(Vector3 at)
        {
            var zdo = World.SpawnPlayer(at, 7002).GetComponent<ZNetView>().GetZDO();
            // The character ZDO is owned by peer 2002 and registered as that peer's character.
            zdo.SetOwner(2002); ZNet.instance.AddPeer(new ZNetPeer { m_uid = 2002, m_characterID = zdo.m_uid });
            From(2002, Hello, Protocol);
            return zdo;
        }

        static ZDO Pole(Vector3 at) => World.Place("wood_pole2", at, Quaternion.identity).GetComponent<ZNetView>().GetZDO();
        /// <summary>
        /// A fresh hex transaction id, the piece, its current prefab, darkwood_pole as the target,
        /// and a false flag.
        /// </summary>
        static object[] Operation(ZDO piece) => new object[] { Guid.NewGuid().ToString("N"), piece.m_uid, piece.GetPrefab(), Dark, false };

        static GameStart Client()
        {
            var client = new GameStart(world: false);
            World.Start(uid: 2002, server: false, savePath: client.ConfigPath + "/w.db");
            ZNet.instance.AddPeer(new ZNetPeer { m_uid = 1001, m_server = true });
            return client;
        }

        [Fact]
        public void RemotePeerSwapIsCommittedOnTheServerAndRefreshedOnTheClient()
        {
            ZPackage after = new ZPackage(), refresh;
            ZDOID id;
            using (new GameStart())
            {
                Guest(new Vector3(6, 0, 4));
                ZNet.instance.AddPeer(new ZNetPeer { m_uid = 3003 }); From(3003, Hello, Protocol);
                var zdo = Pole(new Vector3(6, 0, 6));
                var op = Operation(zdo);
                // The request and the payment share one operation array and so carry the same
                // transaction id.
                From(2002, Request, op); From(2002, Paid, op);
                Assert.Equal("darkwood_pole", Name(zdo));
                // The requester gets a reply, a grant, a refresh and an outcome; the bystander
                // gets only the reply and the refresh.
                Assert.Equal(new[] { HelloReply, Grant, Refresh, Outcome }, Kinds(2002));
                Assert.Equal(new[] { HelloReply, Refresh }, Kinds(3003));
                // The third packet sent to 2002 is the refresh. It and the serialized ZDO are kept
                // for replay on a client.
                zdo.Serialize(after); refresh = SentTo(2002)[2]; id = zdo.m_uid;
            }
            using var client = Client();
            var copy = ZDOMan.instance.CreateNewZDO(id, new Vector3(6, 0, 6), "wood_pole2".GetStableHashCode());
            client.Frames(3);
            // While the ZDO still holds the old prefab, the refresh alone leaves wood_pole2. The
            // object becomes darkwood_pole only after the server's ZDO data is deserialized.
            ZRoutedRpc.instance.Deliver(1001, Network.RpcName, refresh);
            client.Frames(2);
            Assert.Equal("wood_pole2", Name(copy));
            copy.Deserialize(new ZPackage(after.GetArray()));
            client.Frames(2);
            Assert.Equal("darkwood_pole", Name(copy));
        }

        [Fact]
        public void ServerJudgesARemoteRequestByThatPeersOwnCharacter()
        {
            using var game = new GameStart();
            var guest = Guest(new Vector3(2, 0, 14));
            var zdo = Pole(new Vector3(2, 0, 2));
            // A refusal reply is read as kind, then transaction id, then reason.
            string Reason() { var p = SentTo(2002).Last(); p.ReadInt(); p.ReadString(); return p.ReadString(); }
            // The guest at z 14 stands 12 units from the pole at z 2.
            From(2002, Request, Operation(zdo));
            Assert.Equal("distance", Reason());
            GameStart.Instance(guest).transform.position = new Vector3(2, 0, 4);
            World.Place("guard_stone", new Vector3(2, 0, 0), Quaternion.identity, creator: 7001L);
            From(2002, Request, Operation(zdo));
            Assert.Equal("access", Reason());
            // Once the character ZDO belongs to the server instead of peer 2002, the request gets
            // no answer at all.
            guest.SetOwner(1001);
            ZRoutedRpc.instance.Sent.Clear();
            From(2002, Request, Operation(zdo));
            Assert.Empty(ZRoutedRpc.instance.Sent);
        }

        [Fact]
        public void ClientHeedsOnlyTheServerPeer()
        {
            using var client = Client();
            var zdo = Pole(Vector3.zero);
            client.Frames(3);
            // The local ZDO already names darkwood_pole, so a refresh that is heeded has something
            // to rebuild from.
            zdo.SetPrefab(Dark);
            // Peer 3003 is not the server: its reply and refresh change neither readiness nor the
            // object.
            From(3003, HelloReply, Protocol, true);
            From(3003, Refresh, zdo.m_uid, Dark);
            client.Frames(2);
            Assert.False(Network.ServerReady);
            Assert.Equal("wood_pole2", Name(zdo));
            From(1001, HelloReply, Protocol, true);
            From(1001, Refresh, zdo.m_uid, Dark);
            client.Frames(2);
            Assert.True(Network.ServerReady);
            Assert.Equal("darkwood_pole", Name(zdo));
        }
    }
}
