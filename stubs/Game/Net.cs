// Stand-in for the game's network layer: the session (ZNet), the networked objects (ZNetView, ZDO, ZDOID) and the
// scene's table of spawnable prefabs (ZNetScene). Everything here runs on the one machine, which owns what it makes.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public struct ZDOID : IEquatable<ZDOID>
{
    public long UserID;
    public uint ID;

    public ZDOID(long userID, uint id) { UserID = userID; ID = id; }

    public static ZDOID None => new ZDOID(0L, 0u);
    public bool IsNone() => UserID == 0L && ID == 0u;
    public bool Equals(ZDOID other) => UserID == other.UserID && ID == other.ID;
    public override bool Equals(object other) => other is ZDOID id && Equals(id);
    public override int GetHashCode() => HashCode.Combine(UserID, ID);
    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);
    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);
    public override string ToString() => UserID + ":" + ID;
}

public class ZDO
{
    public ZDOID m_uid;
    public long m_owner;
}

/// <summary>A live object's network identity: made when the object wakes, so a prefab has none.</summary>
public class ZNetView : MonoBehaviour
{
    private static uint s_nextID;
    [NonSerialized] private ZDO m_zdo;

    private void Awake()
    {
        if (ZNet.instance == null) return;
        long me = ZNet.instance.GetUID();
        m_zdo = new ZDO { m_uid = new ZDOID(me, ++s_nextID), m_owner = me };
    }

    public ZDO GetZDO() => m_zdo;
    public bool IsValid() => m_zdo != null;
    public bool IsOwner() => m_zdo != null && ZNet.instance != null && m_zdo.m_owner == ZNet.instance.GetUID();
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();

    private void Awake() => instance = this;

    public GameObject GetPrefab(string name) => m_prefabs.Find(p => p != null && p.name == name);
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    /// <summary>Other players connected to this session.</summary>
    public int m_peers;
    public long m_uid = 4711;

    private void Awake() => instance = this;

    public long GetUID() => m_uid;
    public int GetPeerConnections() => m_peers;

    /// <summary>Leaving the world: the local player goes.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Shutdown()
    {
        Player player = Player.m_localPlayer;
        Player.m_localPlayer = null;
        if (player != null) Destroy(player.gameObject);
        m_peers = 0;
    }
}
