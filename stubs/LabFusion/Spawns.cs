// Stand-in for LabFusion (multiplayer): a gun spawned in one process of the lobby is spawned in the others too, and
// all its copies are one synced entity.
using System.IO;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Warehouse;
using LabFusion.Player;
using UnityEngine;

namespace LabFusion.Network;

internal static partial class Lobby
{
    static ushort _nextEntity;
    static bool _copying;

    static Lobby() => AssetWarehouse.Spawned += OnSpawned;

    static void OnSpawned(string barcode, GameObject go)
    {
        var s = _s;
        var guns = go.GetComponentsInChildren<Gun>();
        if (s == null || _copying || guns.Length == 0) return;
        var id = (ushort)((PlayerIDManager.LocalSmallID + 1) * 1000 + ++_nextEntity);
        AddEntity(id, guns);
        var ms = new MemoryStream();
        var w = new BinaryWriter(ms);
        w.Write(id); w.Write(barcode);
        var p = go.transform.position;
        var r = go.transform.rotation;
        foreach (var f in new[] { p.x, p.y, p.z, r.x, r.y, r.z, r.w }) w.Write(f);
        var frame = Frame(Spawned, PlayerIDManager.LocalSmallID, default, "", ms.ToArray());
        if (s.Server != null) s.Server.Write(frame);
        else lock (s.Clients) foreach (var c in s.Clients) c.Write(frame);
    }

    static void SpawnCopy(byte[] data)
    {
        var r = new BinaryReader(new MemoryStream(data));
        ushort id = r.ReadUInt16();
        string barcode = r.ReadString();
        var at = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
        var turn = new Quaternion(r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
        _copying = true;
        try
        {
            var go = AssetWarehouse.Spawn(barcode, at, turn);
            if (go != null) AddEntity(id, go.GetComponentsInChildren<Gun>());
        }
        finally { _copying = false; }
    }
}
