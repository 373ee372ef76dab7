// The example's second part: a remote player swaps a piece on the listen server, then the game runs as
// that player's client and takes the server's Refresh. The example carries the packets and the ZDO
// data between the machines, as the network would.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;

static class RemotePeers
{
    /// <summary>
    /// Every packet on both sides goes through this one routed RPC name. Its first int is the kind.
    /// </summary>
    const string Rpc = "BuildPieceSwapV2";
    /// <summary>
    /// Server is 1001, the uid World.Start gives the host by default. It is the peer the client
    /// talks to later.
    /// </summary>
    const long Guest = 2002L, Server = 1001L;
    /// <summary>
    /// Indexed by a packet's kind: 0 is Hello and 10 is Cancel. Show looks names up here, so a kind
    /// outside 0 to 10 throws.
    /// </summary>
    static readonly string[] Kinds = { "Hello", "HelloReply", "Request", "Grant", "Paid", "Outcome", "Ack", "Refresh", "Status", "Refused", "Cancel" };

    public static void Run()
    {
        Console.WriteLine(Environment.NewLine + "== Remote peer: a second player joins the listen server and swaps a piece near its character");
        // The guest's character ZDO is owned by the guest's uid, and the peer record names that
        // ZDO as its character. This puts the guest at (6, 0, 4), 2 m from the new pole at (6, 0,
        // 6).
        var character = World.SpawnPlayer(new Vector3(6, 0, 4), 7002L, "Guest").GetComponent<ZNetView>().GetZDO();
        character.SetOwner(Guest);
        ZNet.instance.AddPeer(new ZNetPeer { m_uid = Guest, m_characterID = character.m_uid, m_playerName = "Guest" });
        var pole = World.Place("wood_pole2", new Vector3(6, 0, 6), Quaternion.identity);
        var zdo = pole.GetComponent<ZNetView>().GetZDO();
        Console.WriteLine("peer " + Guest + " stands at " + character.GetPosition() + "; the host at " + Player.m_localPlayer.transform.position);
        Console.WriteLine("piece before: " + Describe(pole));
        // The peer runs the same plug-in over the same pieces, so it says hello with the server's protocol.
        var signature = typeof(BuildPieceSwap.Plugin).Assembly.GetType("BuildPieceSwap.Catalog").GetProperty("Signature", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
        // The ZDO's bytes before the swap are later given to the client as the piece it first
        // sees. The bytes after the swap follow as the update.
        var before = Data(zdo);
        From(Guest, 0, "0.2.1/Valheim-1.0.21/" + signature);
        // Values: a 32-hex-digit operation id, the piece's ZDOID, its current prefab hash, the
        // hash of darkwood_pole as the target, and false. Show prints only the id's first 8
        // characters.
        object[] operation = { Guid.NewGuid().ToString("N"), zdo.m_uid, zdo.GetPrefab(), "darkwood_pole".GetStableHashCode(), false };
        // Request (2), Paid (4) and Ack (6) carry the same values, each delivered as coming from
        // the guest.
        From(Guest, 2, operation);
        From(Guest, 4, operation);
        Console.WriteLine("piece after: " + Describe(ZNetScene.instance.FindInstance(zdo).gameObject));
        From(Guest, 6, operation);
        // Everything the server sent to the guest during these exchanges is kept to be replayed on
        // the client.
        var sent = ZRoutedRpc.instance.Sent.Where(s => s.Target == Guest).Select(s => (ZPackage)s.Parameters[0]).ToArray();
        var after = Data(zdo);

        Console.WriteLine(Environment.NewLine + "== Client: the game runs as peer " + Guest + ", with the server as its peer");
        // The engine state is reset and the plug-in reloaded, so the same process now plays the
        // guest's game with its own uid and no server role.
        EngineLoop.Reset();
        Chainloader.Load(typeof(BuildPieceSwap.Plugin));
        World.Start(uid: Guest, server: false, savePath: Path.Combine(Paths.ConfigPath, "client.db"));
        ZNet.instance.AddPeer(new ZNetPeer { m_uid = Server, m_server = true });
        // The piece's ZDO is created under the server's ZDOID and filled with the bytes from
        // before the swap, as if received from the server.
        ZDOMan.instance.CreateNewZDO(zdo.m_uid, zdo.GetPosition()).Deserialize(new ZPackage(before));
        Frames(3);
        Console.WriteLine("piece from the server: " + Describe(ZNetScene.instance.FindInstance(zdo.m_uid)));
        // Take(1) shows only the first packet the client sent after starting.
        foreach (var packet in ZRoutedRpc.instance.Sent.Select(s => (ZPackage)s.Parameters[0]).Take(1)) Show("client -> server", packet);
        // Only HelloReply (1) and Refresh (7) are passed on to the client. The other packets
        // belonged to the guest's own operation.
        foreach (var packet in sent.Where(p => new[] { 1, 7 }.Contains(Kind(p))))
        {
            Show("server -> client", packet);
            ZRoutedRpc.instance.Deliver(Server, Rpc, packet);
        }
        Frames(2);
        Console.WriteLine("piece before its ZDO data arrives: " + Describe(ZNetScene.instance.FindInstance(zdo.m_uid)));
        // Only now does the piece's data after the swap arrive. The description before and after
        // this shows what the Refresh did alone.
        ZDOMan.instance.GetZDO(zdo.m_uid).Deserialize(new ZPackage(after));
        Frames(2);
        Console.WriteLine("piece after its ZDO data arrives: " + Describe(ZNetScene.instance.FindInstance(zdo.m_uid)));
    }

    /// <summary>A packet from a peer: printed, then handed to the registered method; the server's answers follow.</summary>
    static void From(long peer, int kind, params object[] values)
    {
        var packet = new ZPackage();
        packet.Write(kind);
        foreach (var value in values)
            if (value is string text) packet.Write(text); else if (value is ZDOID id) packet.Write(id); else if (value is int number) packet.Write(number); else packet.Write((bool)value);
        Show("peer " + peer + " -> server", packet);
        // The count is taken first, so only the replies this one packet caused are printed.
        int count = ZRoutedRpc.instance.Sent.Count;
        ZRoutedRpc.instance.Deliver(peer, Rpc, packet);
        foreach (var reply in ZRoutedRpc.instance.Sent.Skip(count)) Show("server -> peer " + reply.Target, (ZPackage)reply.Parameters[0]);
    }

    /// <summary>
    /// Reading a fresh package over the same bytes leaves the original's read position untouched.
    /// </summary>
    static int Kind(ZPackage packet) => new ZPackage(packet.GetArray()).ReadInt();

    static void Show(string route, ZPackage packet)
    {
        var p = new ZPackage(packet.GetArray());
        int kind = p.ReadInt();
        // HelloReply starts with a string, which is skipped; only its ready flag is printed.
        if (kind == 1) p.ReadString();
        string rest = kind switch
        {
            0 => p.ReadString(),
            1 => "ready=" + p.ReadBool(),
            7 => p.ReadZDOID() + " " + Prefab(p.ReadInt()),
            _ => p.ReadString().Substring(0, 8) + "... " + p.ReadZDOID() + " " + Prefab(p.ReadInt()) + " -> " + Prefab(p.ReadInt()) + (kind == 5 ? " " + (BuildPieceSwap.Core.OperationPhase)p.ReadInt() : ""),
        };
        Console.WriteLine(route + ": " + Kinds[kind] + " " + rest);
    }

    /// <summary>
    /// A hash with no matching prefab is printed as its number.
    /// </summary>
    static string Prefab(int hash) => ZNetScene.instance.GetPrefab(hash)?.name ?? hash.ToString();
    static byte[] Data(ZDO zdo) { var p = new ZPackage(); zdo.Serialize(p); return p.GetArray(); }
    static void Frames(int count) { for (int i = 0; i < count; i++) EngineLoop.Frame(); }
    static string Describe(GameObject piece) => piece.name.Replace("(Clone)", "") + " scale " + piece.transform.localScale + " position " + piece.transform.position;
}
