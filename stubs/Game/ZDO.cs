// Stand-in for the game's own assembly (assembly_valheim): the network data model — stable hashes,
// ZDOID, ZPackage, ZDO with its typed values, ZDOExtraData, ZDOVars and ZDOMan. Plain working
// replacement for running the mod outside the game; ZDOs live in this process.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using UnityEngine;

public static class StringExtensionMethods
{
    /// <summary>A fixed 32-bit FNV-1a hash of the string's UTF-16 code units.</summary>
    public static int GetStableHashCode(this string text)
    {
        unchecked
        {
            // The game's own GetStableHashCode uses a different algorithm, so the hashes made here
            // do not match the key hashes stored by the game or in its saves. They agree only with
            // other hashes computed in this process.
            uint hash = 2166136261;
            foreach (char c in text) { hash ^= c; hash *= 16777619; }
            return (int)hash;
        }
    }
}

public static class Version
{
    /// <summary>The host may set another version string before the plug-in loads.</summary>
    public static string Current = "1.0.21";
    public static string GetVersionString(bool includeMercurialHash = false) => Current;
}

public struct ZDOID : IEquatable<ZDOID>
{
    public static readonly ZDOID None = default;
    public long UserID { get; }
    public uint ID { get; }
    public ZDOID(long userID, uint id) { UserID = userID; ID = id; }
    public bool Equals(ZDOID other) => UserID == other.UserID && ID == other.ID;
    public override bool Equals(object obj) => obj is ZDOID other && Equals(other);
    public override int GetHashCode() => UserID.GetHashCode() * 31 + ID.GetHashCode();
    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);
    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);
    public override string ToString() => UserID + ":" + ID;
}

/// <summary>A binary package: little-endian values, strings and arrays length-prefixed.</summary>
public class ZPackage
{
    MemoryStream stream = new MemoryStream();
    BinaryWriter writer;
    BinaryReader reader;

    public ZPackage() { Open(); }
    public ZPackage(string base64) { Load(Convert.FromBase64String(base64)); }
    public ZPackage(byte[] data) { Load(data); }
    void Open() { writer = new BinaryWriter(stream, Encoding.UTF8, true); reader = new BinaryReader(stream, Encoding.UTF8, true); }
    public void Load(byte[] data) { stream = new MemoryStream(); stream.Write(data, 0, data.Length); stream.Position = 0; Open(); }

    public void Write(int value) => writer.Write(value);
    public void Write(long value) => writer.Write(value);
    public void Write(bool value) => writer.Write(value);
    public void Write(float value) => writer.Write(value);
    public void Write(string value) => writer.Write(value ?? "");
    public void Write(byte[] value) { writer.Write(value.Length); writer.Write(value); }
    public void Write(ZDOID id) { writer.Write(id.UserID); writer.Write(id.ID); }
    public void Write(Vector3 v) { writer.Write(v.x); writer.Write(v.y); writer.Write(v.z); }
    public void Write(Quaternion q) { writer.Write(q.x); writer.Write(q.y); writer.Write(q.z); writer.Write(q.w); }

    public int ReadInt() => reader.ReadInt32();
    public long ReadLong() => reader.ReadInt64();
    public bool ReadBool() => reader.ReadBoolean();
    public float ReadSingle() => reader.ReadSingle();
    public string ReadString() => reader.ReadString();
    public byte[] ReadByteArray() => reader.ReadBytes(reader.ReadInt32());
    public ZDOID ReadZDOID() => new ZDOID(reader.ReadInt64(), reader.ReadUInt32());
    public Vector3 ReadVector3() => new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
    public Quaternion ReadQuaternion() => new Quaternion(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());

    public byte[] GetArray() { writer.Flush(); return stream.ToArray(); }
    public string GetBase64() => Convert.ToBase64String(GetArray());
    public int GetPos() => (int)stream.Position;
    public void SetPos(int position) => stream.Position = position;
    public int Size() { writer.Flush(); return (int)stream.Length; }
}

public static class ZDOVars
{
    public static readonly int s_health = "health".GetStableHashCode();
    public static readonly int s_creator = "creator".GetStableHashCode();
    public static readonly int s_items = "items".GetStableHashCode();
    public static readonly int s_playerID = "playerID".GetStableHashCode();
    public static readonly int s_playerName = "playerName".GetStableHashCode();
}

/// <summary>A networked object's data: prefab, pose, owner and typed values by key hash.</summary>
public class ZDO
{
    public enum ObjectType { Default, Prioritized, Solid, Terrain }

    public ZDOID m_uid;
    int prefab;
    Vector3 position;
    Quaternion rotation = Quaternion.identity;
    long owner;
    internal readonly Dictionary<int, float> floats = new Dictionary<int, float>();
    internal readonly Dictionary<int, int> ints = new Dictionary<int, int>();
    internal readonly Dictionary<int, long> longs = new Dictionary<int, long>();
    internal readonly Dictionary<int, string> strings = new Dictionary<int, string>();
    internal readonly Dictionary<int, Vector3> vectors = new Dictionary<int, Vector3>();
    public uint DataRevision { get; private set; }

    public ZDO(ZDOID id, Vector3 position) { m_uid = id; this.position = position; }
    public bool IsValid() => ZDOMan.instance != null && ZDOMan.instance.GetZDO(m_uid) == this;

    public int GetPrefab() => prefab;
    public void SetPrefab(int hash) { prefab = hash; IncreaseDataRevision(); }
    public Vector3 GetPosition() => position;
    public void SetPosition(Vector3 value) => position = value;
    public Quaternion GetRotation() => rotation;
    public void SetRotation(Quaternion value) => rotation = value;
    public long GetOwner() => owner;
    public void SetOwner(long uid) => owner = uid;
    public bool IsOwner() => owner == ZNet.GetUID();
    public void IncreaseDataRevision() => DataRevision++;

    public void Set(string name, float value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, int value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, long value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, bool value) => Set(name.GetStableHashCode(), value ? 1 : 0);
    public void Set(string name, string value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, Vector3 value) => Set(name.GetStableHashCode(), value);
    public void Set(int hash, float value) { floats[hash] = value; IncreaseDataRevision(); }
    public void Set(int hash, int value) { ints[hash] = value; IncreaseDataRevision(); }
    public void Set(int hash, long value) { longs[hash] = value; IncreaseDataRevision(); }
    public void Set(int hash, string value) { strings[hash] = value; IncreaseDataRevision(); }
    public void Set(int hash, Vector3 value) { vectors[hash] = value; IncreaseDataRevision(); }

    public float GetFloat(string name, float defaultValue = 0f) => GetFloat(name.GetStableHashCode(), defaultValue);
    public float GetFloat(int hash, float defaultValue = 0f) => floats.TryGetValue(hash, out var v) ? v : defaultValue;
    public int GetInt(string name, int defaultValue = 0) => GetInt(name.GetStableHashCode(), defaultValue);
    public int GetInt(int hash, int defaultValue = 0) => ints.TryGetValue(hash, out var v) ? v : defaultValue;
    public long GetLong(string name, long defaultValue = 0L) => GetLong(name.GetStableHashCode(), defaultValue);
    public long GetLong(int hash, long defaultValue = 0L) => longs.TryGetValue(hash, out var v) ? v : defaultValue;
    public string GetString(string name, string defaultValue = "") => GetString(name.GetStableHashCode(), defaultValue);
    public string GetString(int hash, string defaultValue = "") => strings.TryGetValue(hash, out var v) ? v : defaultValue;
    public Vector3 GetVec3(string name, Vector3 defaultValue) => vectors.TryGetValue(name.GetStableHashCode(), out var v) ? v : defaultValue;

    /// <summary>Writes the prefab, rotation and every typed value (not position or owner).</summary>
    public void Serialize(ZPackage package)
    {
        package.Write(prefab); package.Write(rotation);
        package.Write(floats.Count); foreach (var p in floats) { package.Write(p.Key); package.Write(p.Value); }
        package.Write(ints.Count); foreach (var p in ints) { package.Write(p.Key); package.Write(p.Value); }
        package.Write(longs.Count); foreach (var p in longs) { package.Write(p.Key); package.Write(p.Value); }
        package.Write(strings.Count); foreach (var p in strings) { package.Write(p.Key); package.Write(p.Value); }
        package.Write(vectors.Count); foreach (var p in vectors) { package.Write(p.Key); package.Write(p.Value); }
    }

    /// <summary>Reads what Serialize wrote; values it holds replace the ones stored under the same keys.</summary>
    public void Deserialize(ZPackage package)
    {
        prefab = package.ReadInt(); rotation = package.ReadQuaternion();
        for (int n = package.ReadInt(); n > 0; n--) floats[package.ReadInt()] = package.ReadSingle();
        for (int n = package.ReadInt(); n > 0; n--) ints[package.ReadInt()] = package.ReadInt();
        for (int n = package.ReadInt(); n > 0; n--) longs[package.ReadInt()] = package.ReadLong();
        for (int n = package.ReadInt(); n > 0; n--) strings[package.ReadInt()] = package.ReadString();
        for (int n = package.ReadInt(); n > 0; n--) vectors[package.ReadInt()] = package.ReadVector3();
    }
}

public static class ZDOExtraData
{
    /// <summary>Drops every typed value the ZDO holds.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void Release(ZDO zdo, ZDOID uid)
    {
        // In the game the typed values are kept in ZDOExtraData's own tables keyed by ZDOID, and
        // Release drops that uid's entries there. Here the values live on the ZDO itself, so the
        // uid argument is ignored and only the passed ZDO is cleared.
        zdo.floats.Clear(); zdo.ints.Clear(); zdo.longs.Clear(); zdo.strings.Clear(); zdo.vectors.Clear();
    }
}

/// <summary>Holds the world's ZDOs, gives out ids and prepares the world save.</summary>
public class ZDOMan
{
    public static ZDOMan instance;
    long m_sessionID;
    uint m_nextUid = 1;
    readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();
    internal List<byte[]> m_saveData;

    public ZDOMan(long sessionID) { m_sessionID = sessionID; instance = this; }

    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        while (m_objectsByID.ContainsKey(new ZDOID(m_sessionID, m_nextUid))) m_nextUid++;
        var zdo = CreateNewZDO(new ZDOID(m_sessionID, m_nextUid++), position, prefabHash);
        zdo.SetOwner(m_sessionID);
        return zdo;
    }

    public ZDO CreateNewZDO(ZDOID uid, Vector3 position, int prefabHash = 0)
    {
        var zdo = new ZDO(uid, position);
        if (prefabHash != 0) zdo.SetPrefab(prefabHash);
        m_objectsByID[uid] = zdo;
        return zdo;
    }

    public ZDO GetZDO(ZDOID id) => m_objectsByID.TryGetValue(id, out var zdo) ? zdo : null;
    public IEnumerable<ZDO> GetObjects() => m_objectsByID.Values;

    /// <summary>Peers share this process's ZDOs, so sending needs nothing more than a new revision.</summary>
    public void ForceSendZDO(ZDOID id) => GetZDO(id)?.IncreaseDataRevision();

    /// <summary>Removes the ZDO and destroys the object created for it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void HandleDestroyedZDO(ZDOID uid)
    {
        var zdo = GetZDO(uid);
        if (zdo == null) return;
        m_objectsByID.Remove(uid);
        var view = ZNetScene.instance ? ZNetScene.instance.FindInstance(zdo) : null;
        if (view) UnityEngine.Object.Destroy(view.gameObject);
    }

    public void DestroyZDO(ZDO zdo) => HandleDestroyedZDO(zdo.m_uid);

    /// <summary>Takes the snapshot the save thread writes: each ZDO's id, position, owner and data.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PrepareSave()
    {
        var snapshot = new List<byte[]>();
        foreach (var zdo in m_objectsByID.Values)
        {
            var package = new ZPackage();
            package.Write(zdo.m_uid); package.Write(zdo.GetPosition()); package.Write(zdo.GetOwner());
            zdo.Serialize(package);
            snapshot.Add(package.GetArray());
        }
        m_saveData = snapshot;
    }
}
