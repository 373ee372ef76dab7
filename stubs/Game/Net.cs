// Stand-in for the game's own assembly (assembly_valheim): the world's network side — ZNet with its
// peers and world save, ZRoutedRpc, ZNetScene and ZNetView, SaveSystem. Plain working replacement
// for running the mod outside the game: peers are in-process, and what goes to a remote peer is kept.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using UnityEngine;

public class ZNetPeer
{
    public long m_uid;
    public bool m_server;
    public ZDOID m_characterID;
    public string m_playerName = "";
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    static long s_uid;
    public bool m_isServer = true;
    public long m_worldUID;
    /// <summary>The world file the save thread writes.</summary>
    public string m_worldSavePath;
    readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();

    public static long GetUID() => s_uid;
    /// <summary>Host side: this machine's session id.</summary>
    public static void SetUID(long uid) => s_uid = uid;

    void Awake() { instance = this; }
    void OnDestroy() { if (instance == this) instance = null; }

    public bool IsServer() => m_isServer;
    public long GetWorldUID() => m_worldUID;
    public List<ZNetPeer> GetPeers() => m_peers;
    public ZNetPeer GetPeer(long uid) => m_peers.FirstOrDefault(p => p.m_uid == uid);
    public ZNetPeer GetServerPeer() => m_peers.FirstOrDefault(p => p.m_server);
    public void AddPeer(ZNetPeer peer) => m_peers.Add(peer);

    /// <summary>
    /// Saves the world: the ZDO snapshot is taken on this thread, then written on a save thread.
    /// Returns that thread; with sync the call waits for it.
    /// </summary>
    public Thread Save(bool sync)
    {
        ZDOMan.instance.PrepareSave();
        var thread = new Thread(SaveWorldThread);
        thread.Start();
        if (sync) thread.Join();
        return thread;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void SaveWorldThread()
    {
        bool success;
        try
        {
            using (var file = new BinaryWriter(File.Create(m_worldSavePath + ".new")))
            {
                file.Write(m_worldUID);
                file.Write(ZDOMan.instance.m_saveData.Count);
                foreach (byte[] zdo in ZDOMan.instance.m_saveData) { file.Write(zdo.Length); file.Write(zdo); }
            }
            success = true;
        }
        catch (Exception error) { Debug.LogError("World save failed: " + error.Message); success = false; }
        SaveSystem.EndSave(m_worldSavePath, success);
    }
}

public static class SaveSystem
{
    /// <summary>Moves a finished save into place; a failed one leaves the old file.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void EndSave(string path, bool success)
    {
        if (success && File.Exists(path + ".new")) { File.Copy(path + ".new", path, true); File.Delete(path + ".new"); }
    }
}

/// <summary>
/// Routed calls by method name. A call to this machine runs at once; a call to a remote peer is kept
/// in Sent for the host to carry; Deliver hands a call from a peer to the registered method.
/// </summary>
public class ZRoutedRpc
{
    public static ZRoutedRpc instance;
    public const long Everybody = 0L;
    readonly Dictionary<int, Action<long, object[]>> m_functions = new Dictionary<int, Action<long, object[]>>();
    public readonly List<(long Target, string Method, object[] Parameters)> Sent = new List<(long, string, object[])>();

    public ZRoutedRpc(bool server) { instance = this; }

    public void Register<T>(string name, Action<long, T> f) => m_functions[name.GetStableHashCode()] = (sender, args) => f(sender, (T)args[0]);

    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        if (targetPeerID == ZNet.GetUID() || targetPeerID == Everybody) Deliver(ZNet.GetUID(), methodName, parameters);
        if (targetPeerID != ZNet.GetUID()) Sent.Add((targetPeerID, methodName, parameters.Select(Copy).ToArray()));
    }

    /// <summary>Hands a call from sender to the registered method, as it arrives over the network.</summary>
    public void Deliver(long sender, string methodName, params object[] parameters)
    {
        if (m_functions.TryGetValue(methodName.GetStableHashCode(), out var f)) f(sender, parameters.Select(Copy).ToArray());
    }

    static object Copy(object value) => value is ZPackage package ? new ZPackage(package.GetArray()) : value;

    public long GetServerPeerID() => ZNet.instance.IsServer() ? ZNet.GetUID() : ZNet.instance.GetServerPeer()?.m_uid ?? 0L;
}

/// <summary>Registered prefabs by name hash, and the object created for each ZDO.</summary>
public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();
    readonly Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();
    readonly Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();

    void Awake()
    {
        instance = this;
        foreach (var prefab in m_prefabs) m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
    }
    void OnDestroy() { if (instance == this) instance = null; }

    public GameObject GetPrefab(int hash) => m_namedPrefabs.TryGetValue(hash, out var prefab) ? prefab : null;
    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());

    /// <summary>Creates the objects of ZDOs that have none yet, as the game does for loaded ZDOs.</summary>
    void Update()
    {
        if (ZDOMan.instance == null) return;
        foreach (var zdo in ZDOMan.instance.GetObjects().ToArray())
            if (!m_instances.ContainsKey(zdo) && GetPrefab(zdo.GetPrefab())) CreateObject(zdo);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public GameObject CreateObject(ZDO zdo)
    {
        var prefab = GetPrefab(zdo.GetPrefab());
        if (!prefab) return null;
        ZNetView.m_useInitZDO = true;
        ZNetView.m_initZDO = zdo;
        var created = UnityEngine.Object.Instantiate(prefab, zdo.GetPosition(), zdo.GetRotation());
        created.SetActive(true);
        ZNetView.m_useInitZDO = false;
        ZNetView.m_initZDO = null;
        return created;
    }

    public ZNetView FindInstance(ZDO zdo) => zdo != null && m_instances.TryGetValue(zdo, out var view) && view ? view : null;
    public GameObject FindInstance(ZDOID id)
    {
        var view = FindInstance(ZDOMan.instance.GetZDO(id));
        return view ? view.gameObject : null;
    }
    public void AddInstance(ZDO zdo, ZNetView nview) => m_instances[zdo] = nview;
    internal void RemoveInstance(ZDO zdo, ZNetView nview) { if (m_instances.TryGetValue(zdo, out var held) && held == nview) m_instances.Remove(zdo); }

    /// <summary>Destroys a networked object and its ZDO.</summary>
    public void Destroy(GameObject go)
    {
        var view = go.GetComponent<ZNetView>();
        if (view && view.GetZDO() != null) ZDOMan.instance.DestroyZDO(view.GetZDO());
        if (go) UnityEngine.Object.Destroy(go);
    }
}

public class ZNetView : MonoBehaviour
{
    public static bool m_useInitZDO;
    public static ZDO m_initZDO;
    public ZDO.ObjectType m_type;
    public bool m_persistent = true;
    public bool m_distant;
    public bool m_syncInitialScale;
    ZDO m_zdo;

    /// <summary>Takes the ZDO it is created for, or makes a new one owned by this machine.</summary>
    void Awake()
    {
        if (m_useInitZDO && m_initZDO != null) m_zdo = m_initZDO;
        else
        {
            m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, name.Replace("(Clone)", "").GetStableHashCode());
            m_zdo.SetRotation(transform.rotation);
        }
        ZNetScene.instance.AddInstance(m_zdo, this);
    }

    /// <summary>Unregisters its ZDO's instance while it still holds the ZDO.</summary>
    void OnDestroy()
    {
        if (m_zdo != null && ZNetScene.instance) ZNetScene.instance.RemoveInstance(m_zdo, this);
    }

    public ZDO GetZDO() => m_zdo;
    public bool IsValid() => m_zdo != null && m_zdo.IsValid();
    public bool IsOwner() => IsValid() && m_zdo.IsOwner();
}
