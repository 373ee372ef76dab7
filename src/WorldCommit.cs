/*
 * Keeps a durable journal per world on the server, replays its entries into ZDOMan when a world
 * loads, and lets successful world saves checkpoint it. A save snapshot captures the journal
 * sequence, world id and generation, and ThreadStarted copies them into thread-static fields on
 * the saving thread. After the save these are compared with the current values, so a save that
 * began under an earlier session or world checkpoints nothing.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using BuildPieceSwap.Core;

namespace BuildPieceSwap;

internal static class WorldCommit
{
    private static DurableJournal journal;
    private static long world, snapshotSequence, snapshotWorld;
    [ThreadStatic] private static long savingSequence, savingWorld;
    /// <summary>
    /// ResetSession increments generation, which invalidates every save snapshot taken before the
    /// reset.
    /// </summary>
    private static long generation, snapshotGeneration;
    [ThreadStatic] private static long savingGeneration;
    private static bool recovered;

    internal static bool Ready => recovered && journal != null;

    internal static void ResetSession()
    {
        journal = null;
        recovered = false;
        Interlocked.Increment(ref generation);
    }

    internal static void SnapshotStarted()
    {
        snapshotSequence = journal?.Sequence ?? 0;
        snapshotWorld = world;
        snapshotGeneration = generation;
    }

    internal static void ThreadStarted()
    {
        savingSequence = snapshotSequence;
        savingWorld = snapshotWorld;
        savingGeneration = snapshotGeneration;
    }

    /// <summary>
    /// Returns unless __1 is true, a journal exists and the captured sequence is nonzero.
    /// Generation is checked again under the journal lock before checkpointing at the sequence
    /// captured when the snapshot began.
    /// </summary>
    internal static void SaveEnded(bool __1)
    {
        var active = journal;
        if (!__1 || active == null || savingSequence == 0 ||
            savingWorld != Volatile.Read(ref world) ||
            savingGeneration != Volatile.Read(ref generation)) return;
        try
        {
            lock (active)
            {
                if (savingGeneration == Volatile.Read(ref generation))
                    active.Checkpoint(savingSequence);
            }
        }
        catch (Exception e)
        {
            Plugin.Log.LogError("Could not retire legacy recovery records after ordinary world save: " + e);
        }
    }

    internal static void ThreadFinished()
    {
        savingSequence = 0;
        savingWorld = 0;
    }

    /// <summary>
    /// A repeat call for the same world after a full replay returns at once. If replay throws,
    /// recovered stays false, and the next Tick replays every entry again with a new journal
    /// object.
    /// </summary>
    internal static void Initialize()
    {
        if (!ZNet.instance.IsServer()) return;
        long id = ZNet.instance.GetWorldUID();
        if (journal != null && world == id && recovered) return;
        recovered = false;
        world = id;
        journal = new DurableJournal(Path.Combine(BepInEx.Paths.ConfigPath,
            "VanillaBuildSwap", "world-" + id + ".journal"));
        foreach (var entry in journal.Entries.Values.OrderBy(e => e.Sequence))
        {
            var package = new ZPackage(entry.Payload);
            // Each payload holds a destroy flag and a ZDOID. Entries that are not destroys then
            // carry position, prefab hash, transaction id and serialized ZDO data.
            bool destroy = package.ReadBool();
            ZDOID uid = package.ReadZDOID();
            if (destroy)
            {
                Native.Call<object>(ZDOMan.instance, "HandleDestroyedZDO", uid);
            }
            else
            {
                var position = package.ReadVector3();
                int prefab = package.ReadInt();
                string transaction = package.ReadString();
                byte[] data = package.ReadByteArray();

                var zdo = ZDOMan.instance.GetZDO(uid);
                // A ZDO that already carries the journaled prefab and transaction is only watched,
                // not overwritten.
                if (zdo != null && zdo.GetPrefab() == prefab && zdo.GetString(Network.TxKey, "") == transaction)
                {
                    Network.Watch(uid);
                    continue;
                }

                if (zdo == null)
                {
                    zdo = Native.Call<ZDO>(ZDOMan.instance, "CreateNewZDO", uid, position, prefab);
                    var session = Native.Get<long>(ZDOMan.instance, "m_sessionID");
                    // A recreated id from this session at or past the next free id moves the
                    // counter past it, so id 40 with m_nextUid 40 makes it 41. The checked
                    // arithmetic throws if the uint would overflow.
                    if (uid.UserID == session && uid.ID >= Native.Get<uint>(ZDOMan.instance, "m_nextUid"))
                        Native.Set(ZDOMan.instance, "m_nextUid", checked(uid.ID + 1u));
                }
                Native.Call<object>(zdo, "Deserialize", new ZPackage(data));
                zdo.SetPosition(position);
                zdo.SetOwner(ZNet.GetUID());
                Native.Call<object>(zdo, "IncreaseDataRevision");
                Network.Watch(uid);
            }
        }
        recovered = true;
    }

    internal static void Tick()
    {
        if (!ZNet.instance.IsServer()) return;
        Initialize();
    }
}
