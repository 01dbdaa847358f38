// Stand-in for the game's ZDOExtraData (assembly_valheim): the objects' extra values and
// connections by id, and the copies of them that a world save writes from (PrepareSave).
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Each object holds one connection, so SetConnection replaces any earlier one, and
/// GetConnectionZDOID gives ZDOID.None unless the stored type matches. SaveValues reads only the
/// save maps, so PrepareSave must run first. For each kind of value (floats, vectors, rotations,
/// ints, longs, strings, byte arrays) SaveValues writes a count, or 0 when there are none, then the
/// key and value pairs. It then writes the connection type as an int, or 0 without a connection,
/// and the target's hash only when connected.
/// </summary>
public static class ZDOExtraData
{
    public enum ConnectionType : byte
    {
        Portal = 1,
    }

    public static Dictionary<ZDOID, BinarySearchDictionary<int, float>> s_floats = new Dictionary<ZDOID, BinarySearchDictionary<int, float>>();
    public static Dictionary<ZDOID, BinarySearchDictionary<int, Vector3>> s_vec3 = new Dictionary<ZDOID, BinarySearchDictionary<int, Vector3>>();
    public static Dictionary<ZDOID, BinarySearchDictionary<int, Quaternion>> s_quats = new Dictionary<ZDOID, BinarySearchDictionary<int, Quaternion>>();
    public static Dictionary<ZDOID, BinarySearchDictionary<int, int>> s_ints = new Dictionary<ZDOID, BinarySearchDictionary<int, int>>();
    public static Dictionary<ZDOID, BinarySearchDictionary<int, long>> s_longs = new Dictionary<ZDOID, BinarySearchDictionary<int, long>>();
    public static Dictionary<ZDOID, BinarySearchDictionary<int, string>> s_strings = new Dictionary<ZDOID, BinarySearchDictionary<int, string>>();
    public static Dictionary<ZDOID, BinarySearchDictionary<int, byte[]>> s_byteArrays = new Dictionary<ZDOID, BinarySearchDictionary<int, byte[]>>();
    public static Dictionary<ZDOID, KeyValuePair<ConnectionType, ZDOID>> s_connections = new Dictionary<ZDOID, KeyValuePair<ConnectionType, ZDOID>>();
    public static Dictionary<ZDOID, ZDOConnectionHashData> s_connectionsHashData = new Dictionary<ZDOID, ZDOConnectionHashData>();

    public static Dictionary<ZDOID, BinarySearchDictionary<int, float>> s_saveFloats;
    public static Dictionary<ZDOID, BinarySearchDictionary<int, Vector3>> s_saveVec3s;
    public static Dictionary<ZDOID, BinarySearchDictionary<int, Quaternion>> s_saveQuats;
    public static Dictionary<ZDOID, BinarySearchDictionary<int, int>> s_saveInts;
    public static Dictionary<ZDOID, BinarySearchDictionary<int, long>> s_saveLongs;
    public static Dictionary<ZDOID, BinarySearchDictionary<int, string>> s_saveStrings;
    public static Dictionary<ZDOID, BinarySearchDictionary<int, byte[]>> s_saveByteArrays;
    public static Dictionary<ZDOID, ZDOConnectionHashData> s_saveConnections;

    public static void Set(ZDOID id, int hash, float value)
    {
        if (!s_floats.TryGetValue(id, out var values)) s_floats[id] = values = new BinarySearchDictionary<int, float>();
        values[hash] = value;
    }

    public static void SetConnection(ZDOID id, ConnectionType type, ZDOID target) => s_connections[id] = new KeyValuePair<ConnectionType, ZDOID>(type, target);

    public static ZDOID GetConnectionZDOID(ZDOID id, ConnectionType type)
        => s_connections.TryGetValue(id, out var c) && c.Key == type ? c.Value : ZDOID.None;

    // The connections as a save keeps them: by the hash of the target's id.
    public static void RegenerateConnectionHashData()
    {
        s_connectionsHashData.Clear();
        foreach (var c in s_connections)
            s_connectionsHashData[c.Key] = new ZDOConnectionHashData(c.Value.Key, c.Value.Value.GetHashCode());
    }

    // Copies every object's values and connections for the save.
    public static void PrepareSave()
    {
        s_saveFloats = Copy(s_floats);
        s_saveVec3s = Copy(s_vec3);
        s_saveQuats = Copy(s_quats);
        s_saveInts = Copy(s_ints);
        s_saveLongs = Copy(s_longs);
        s_saveStrings = Copy(s_strings);
        s_saveByteArrays = Copy(s_byteArrays);
        RegenerateConnectionHashData();
        s_saveConnections = new Dictionary<ZDOID, ZDOConnectionHashData>(s_connectionsHashData);
    }

    // One object's saved values and connection, as ZDO.Save writes them.
    public static void SaveValues(ZDOID id, ZPackage pkg)
    {
        Write(s_saveFloats, id, pkg, pkg.Write);
        Write(s_saveVec3s, id, pkg, pkg.Write);
        Write(s_saveQuats, id, pkg, pkg.Write);
        Write(s_saveInts, id, pkg, pkg.Write);
        Write(s_saveLongs, id, pkg, pkg.Write);
        Write(s_saveStrings, id, pkg, pkg.Write);
        Write(s_saveByteArrays, id, pkg, pkg.Write);
        bool connected = s_saveConnections.TryGetValue(id, out var c);
        pkg.Write(connected ? (int)c.m_type : 0);
        if (connected) pkg.Write(c.m_hash);
    }

    private static Dictionary<ZDOID, BinarySearchDictionary<int, T>> Copy<T>(Dictionary<ZDOID, BinarySearchDictionary<int, T>> all)
    {
        var copy = new Dictionary<ZDOID, BinarySearchDictionary<int, T>>(all.Count);
        foreach (var kv in all)
            copy[kv.Key] = (BinarySearchDictionary<int, T>)kv.Value.Clone();
        return copy;
    }

    private static void Write<T>(Dictionary<ZDOID, BinarySearchDictionary<int, T>> save, ZDOID id, ZPackage pkg, Action<T> write)
    {
        if (!save.TryGetValue(id, out var values))
        {
            pkg.Write(0);
            return;
        }
        pkg.Write(values.Count);
        foreach (var kv in values)
        {
            pkg.Write(kv.Key);
            write(kv.Value);
        }
    }
}
