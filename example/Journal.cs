// The world journal's part of the example: recovery records an earlier run of the plug-in left, their
// replay when the world starts on this server, and their checkpoint after a world save.
using System;
using System.IO;
using System.Linq;
using BepInEx;
using BuildPieceSwap.Core;
using UnityEngine;

static class Journal
{
    // A piece this session's user changed (its ZDO is not in the world yet), and one another user built.
    static readonly ZDOID Changed = new ZDOID(1001L, 40), Destroyed = new ZDOID(2002L, 7);
    static string FilePath => Path.Combine(Paths.ConfigPath, "VanillaBuildSwap", "world-4242.journal");

    /// <summary>Before the world starts: the records an earlier run left, one piece changed and one destroyed.</summary>
    public static void Leave()
    {
        var data = new ZDO(Changed, Vector3.zero);
        data.SetPrefab("stone_floor_2x2".GetStableHashCode());
        var bytes = new ZPackage();
        data.Serialize(bytes);
        var changed = new ZPackage();
        changed.Write(false); changed.Write(Changed); changed.Write(new Vector3(-8, 0, 8));
        changed.Write(data.GetPrefab()); changed.Write("earlier-tx"); changed.Write(bytes.GetArray());
        var destroyed = new ZPackage();
        destroyed.Write(true); destroyed.Write(Destroyed);
        var journal = new DurableJournal(FilePath);
        journal.Put(Changed.ToString(), changed.GetArray());
        journal.Put(Destroyed.ToString(), destroyed.GetArray());
        Console.WriteLine("records left in " + Path.GetFileName(FilePath) + ": " + journal.Entries.Count);
    }

    /// <summary>The world loads its saved pieces; the stand-in world has none, so the destroyed one is put in here.</summary>
    public static void Load()
    {
        ZDOMan.instance.CreateNewZDO(Destroyed, new Vector3(8, 0, 8), "wood_floor".GetStableHashCode());
        Pieces("pieces loaded with the world");
    }

    /// <summary>After the world started: the pieces after replay, a world save, and what is left in the journal.</summary>
    public static void Replayed()
    {
        Pieces("pieces after replay");
        ZNet.instance.Save(true);
        Console.WriteLine("world saved; journal entries after the checkpoint: " + new DurableJournal(FilePath).Entries.Count);
    }

    static void Pieces(string title) => Console.WriteLine(title + ": " + string.Join(", ", ZDOMan.instance.GetObjects()
        .Select(z => z.m_uid + " " + ZNetScene.instance.GetPrefab(z.GetPrefab()).name + " at " + z.GetPosition())));
}
