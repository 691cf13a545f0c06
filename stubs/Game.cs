// Plain stand-in for the game's classes that the plugin uses; not the game.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public enum GlobalKeys { NoWorkbench }

public static class Game
{
    public static float m_durabilityRate = 1f;
}

public class MessageHud
{
    public enum MessageType { TopLeft = 1, Center = 2 }
}

public class Attack
{
    public string m_attackAnimation = "swing_hammer";
    public float m_attackStamina = 10f;
    public float m_attackEitr;
}

public class ItemDrop
{
    public class ItemData
    {
        public SharedData m_shared = new SharedData();
        public float m_durability = 100f;

        public class SharedData
        {
            public bool m_useDurability = true;
            public float m_useDurabilityDrain = 1f;
            public Attack? m_attack = new Attack();
        }
    }
}

public class ZSyncAnimation
{
    public string? m_lastTrigger;
    public void SetTrigger(string name) => m_lastTrigger = name;
}

public class EffectList
{
    public readonly List<Vector3> m_created = new List<Vector3>();

    public void Create(Vector3 basePos, Quaternion baseRot, Transform? baseParent = null, float scale = 1f, int variant = -1, ZDOID source = default) =>
        m_created.Add(basePos);
}

public class Player : MonoBehaviour
{
    public static Player? m_localPlayer;
    public bool m_placeMode = true;
    public bool m_noCostCheat;
    public Piece? m_hoveringPiece;
    public ItemDrop.ItemData? m_rightItem;
    public float m_stamina = 100f;
    public float m_eitr = 100f;
    public long m_playerID = 1L;
    public ZDOID m_characterID;
    public string? m_lastMessage;
    private readonly ZSyncAnimation m_zanim = new ZSyncAnimation();

    public bool InPlaceMode() => m_placeMode;
    public bool NoCostCheat() => m_noCostCheat;
    public Piece? GetHoveringPiece() => m_hoveringPiece;
    public ItemDrop.ItemData? GetRightItem() => m_rightItem;
    public long GetPlayerID() => m_playerID;
    public ZDOID GetZDOID() => m_characterID;
    public ZSyncAnimation GetZAnim() => m_zanim;
    /// <summary>
    /// Does nothing in this stub, unlike the game, where it turns the character to face the look
    /// direction.
    /// </summary>
    public void FaceLookDirection() { }
    public void UseStamina(float v) => m_stamina -= v;
    public void UseEitr(float v) => m_eitr -= v;
    public void Message(MessageHud.MessageType type, string msg, int amount = 0, object? icon = null) => m_lastMessage = msg;

    private bool CheckCanRemovePiece(Piece piece)
    {
        if (piece.m_craftingStation != null && !NoCostCheat() &&
            !CraftingStation.HaveBuildStationInRange(piece.m_craftingStation.m_name, transform.position) &&
            !ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoWorkbench))
        {
            Message(MessageHud.MessageType.Center, "$msg_missingstation");
            return false;
        }
        return true;
    }

    /// <summary>The game's call on a hammer swing in build mode: the vanilla repair of one piece.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Repair(ItemDrop.ItemData? toolItem, Piece? repairPiece)
    {
        var wnt = repairPiece?.GetComponent<WearNTear>();
        if (wnt != null && wnt.Repair())
        {
            UseStamina(toolItem?.m_shared.m_attack?.m_attackStamina ?? 0f);
            Message(MessageHud.MessageType.TopLeft, $"{repairPiece!.m_name} $msg_repaired");
        }
    }
}

public class Piece : MonoBehaviour
{
    public static readonly List<Piece> s_allPieces = new List<Piece>();
    public string m_name = "$piece_woodwall";
    public CraftingStation? m_craftingStation;
    public EffectList m_placeEffect = new EffectList();
    public long m_creator;

    private void Awake() => s_allPieces.Add(this);
    private void OnDestroy() => s_allPieces.Remove(this);
    public long GetCreator() => m_creator;

    public static void GetAllPiecesInRadius(Vector3 p, float radius, List<Piece> pieces) =>
        pieces.AddRange(s_allPieces.Where(piece => Vector3.Distance(piece.transform.position, p) < radius));
}

public class WearNTear : MonoBehaviour
{
    public float m_health = 100f;
    public float m_healthPercentage = 1f;
    public float m_healthVisual = 1f;
    public bool m_supportCleared;

    private void SetHealthVisual(float health, bool triggerEffects) => m_healthVisual = health;
    private void ClearCachedSupport() => m_supportCleared = true;

    /// <summary>
    /// This stub writes full health straight into the ZDO on whichever side calls it, unlike the
    /// game, which sends the repair by RPC to the piece's owner to apply.
    /// </summary>
    public bool Repair()
    {
        var zdo = GetComponent<ZNetView>()!.GetZDO()!;
        if (zdo.GetFloat(ZDOVars.s_health, m_health) >= m_health) return false;
        zdo.Set(ZDOVars.s_health, m_health);
        return true;
    }
}

public class CraftingStation : MonoBehaviour
{
    public static readonly List<CraftingStation> s_allStations = new List<CraftingStation>();
    public string m_name = "$piece_workbench";
    public float m_rangeBuild = 20f;

    private void Awake() => s_allStations.Add(this);
    private void OnDestroy() => s_allStations.Remove(this);

    public static bool HaveBuildStationInRange(string name, Vector3 point) =>
        s_allStations.Any(s => s.m_name == name && Vector3.Distance(s.transform.position, point) <= s.m_rangeBuild);
}

public class PrivateArea : MonoBehaviour
{
    private static readonly List<PrivateArea> m_allAreas = new List<PrivateArea>();
    public float m_radius = 32f;
    public readonly List<long> m_permitted = new List<long>();
    private Piece? m_piece;

    private void Awake() { m_piece = GetComponent<Piece>(); m_allAreas.Add(this); }
    private void OnDestroy() => m_allAreas.Remove(this);
    /// <summary>
    /// Always true here, unlike the game, where a ward can be switched off and then gives no
    /// protection.
    /// </summary>
    private bool IsEnabled() => true;
    private bool IsInside(Vector3 point, float radius) => Vector3.Distance(transform.position, point) < m_radius + radius;
    private bool IsPermitted(long playerID) => m_permitted.Contains(playerID);

    public static bool CheckAccess(Vector3 point, float radius = 0f, bool flash = true, bool wardCheck = false)
    {
        long playerID = Player.m_localPlayer?.GetPlayerID() ?? 0L;
        return !m_allAreas.Any(a => a.IsEnabled() && a.IsInside(point, radius) && a.m_piece?.GetCreator() != playerID && !a.IsPermitted(playerID));
    }
}

public class ZoneSystem
{
    public static ZoneSystem instance = new ZoneSystem();
    public readonly HashSet<GlobalKeys> m_globalKeys = new HashSet<GlobalKeys>();
    public bool GetGlobalKey(GlobalKeys key) => m_globalKeys.Contains(key);
}

public static class ZDOVars
{
    public static readonly int s_health = 1;
    public static readonly int s_playerID = 2;
}

public readonly record struct ZDOID(long UserID, uint ID)
{
    public bool IsNone() => UserID == 0L && ID == 0u;
}

public class ZDO
{
    public ZDOID m_uid;
    public long m_owner;
    public int m_prefab;
    public Vector3 m_position;
    private readonly Dictionary<int, float> m_floats = new Dictionary<int, float>();
    private readonly Dictionary<int, long> m_longs = new Dictionary<int, long>();

    public void Set(int hash, float value) => m_floats[hash] = value;
    public void Set(int hash, long value) => m_longs[hash] = value;
    public float GetFloat(int hash, float defaultValue = 0f) => m_floats.TryGetValue(hash, out var v) ? v : defaultValue;
    public long GetLong(int hash, long defaultValue = 0L) => m_longs.TryGetValue(hash, out var v) ? v : defaultValue;
    public int GetPrefab() => m_prefab;
    public Vector3 GetPosition() => m_position;
    public long GetOwner() => m_owner;
    public bool IsOwner() => m_owner == ZDOMan.GetSessionID();
}

public class ZNetView : MonoBehaviour
{
    public ZDO? m_zdo;
    public bool IsValid() => m_zdo != null;
    public ZDO? GetZDO() => m_zdo;
    public bool IsOwner() => m_zdo != null && m_zdo.IsOwner();
}

public class ZDOMan
{
    public static ZDOMan? instance;
    public readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();
    public ZDO? GetZDO(ZDOID id) => m_objectsByID.TryGetValue(id, out var zdo) ? zdo : null;
    public static long GetSessionID() => ZNet.GetUID();
}

public class ZNetScene
{
    public static ZNetScene? instance;
    public readonly Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();
    public readonly Dictionary<ZDOID, GameObject> m_instances = new Dictionary<ZDOID, GameObject>();
    public GameObject? GetPrefab(int hash) => m_namedPrefabs.TryGetValue(hash, out var go) ? go : null;
    public GameObject? FindInstance(ZDOID id) => m_instances.TryGetValue(id, out var go) ? go : null;
}

public class ZNetPeer
{
    public long m_uid;
    public ZDOID m_characterID;
}

/// <summary>One side of a session (server or client): its role, uid, peers, routing, ZDOs and scene.</summary>
public class ZNet
{
    public static ZNet? instance;
    public bool m_dedicated;
    public readonly long m_uid;
    public readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    public readonly ZDOMan m_zdoMan = new ZDOMan();
    public readonly ZNetScene m_scene = new ZNetScene();
    public readonly ZRoutedRpc m_routedRpc;
    private readonly bool m_isServer;

    public ZNet(bool server, long uid)
    {
        m_isServer = server;
        m_uid = uid;
        instance = this;
        m_routedRpc = new ZRoutedRpc(server);
        Enter();
    }

    /// <summary>Switches to this side: sets the game's instances back to this side's own.</summary>
    public void Enter()
    {
        instance = this;
        ZRoutedRpc.instance = m_routedRpc;
        ZDOMan.instance = m_zdoMan;
        ZNetScene.instance = m_scene;
    }

    public bool IsServer() => m_isServer;
    public bool IsDedicated() => m_dedicated;
    public static long GetUID() => instance?.m_uid ?? 0L;
    public ZNetPeer? GetServerPeer() => m_isServer ? null : m_peers.FirstOrDefault();
    public ZNetPeer? GetPeer(long uid) => m_peers.FirstOrDefault(p => p.m_uid == uid);

    /// <summary>The network between two sides: hands each side's outbox to the other until both are empty, then enters <paramref name="a"/>.</summary>
    public static void Route(ZNet a, ZNet b)
    {
        for (var (from, to) = (a, b); a.m_routedRpc.m_outbox.Count + b.m_routedRpc.m_outbox.Count > 0; (from, to) = (to, from))
        {
            var outbox = from.m_routedRpc.m_outbox.ToArray();
            from.m_routedRpc.m_outbox.Clear();
            to.Enter();
            foreach (var (target, method, package) in outbox)
            {
                if (target == to.m_uid || target == 0L) to.m_routedRpc.Deliver(from.m_uid, method, package);
            }
        }
        a.Enter();
    }
}

public class ZRoutedRpc
{
    public static ZRoutedRpc? instance;
    public readonly List<(long target, string method, ZPackage package)> m_outbox = new List<(long, string, ZPackage)>();
    private readonly Dictionary<string, Action<long, ZPackage>> m_functions = new Dictionary<string, Action<long, ZPackage>>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public ZRoutedRpc(bool server)
    {
        instance = this;
    }

    /// <summary>
    /// The handler receives the package cast to T, so only ZPackage handlers work in this stub,
    /// unlike the game, which reads parameters of other types from the package.
    /// </summary>
    public void Register<T>(string name, Action<long, T> f) => m_functions[name] = (sender, package) => f(sender, (T)(object)package);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddPeer(ZNetPeer peer) => ZNet.instance!.m_peers.Add(peer);

    public void InvokeRoutedRPC(string methodName, params object[] parameters) =>
        InvokeRoutedRPC(ZNet.instance?.GetServerPeer()?.m_uid ?? ZNet.GetUID(), methodName, parameters);

    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        var package = (ZPackage)parameters[0];
        if (targetPeerID == ZNet.GetUID() || targetPeerID == 0L) Deliver(ZNet.GetUID(), methodName, package);
        if (targetPeerID != ZNet.GetUID()) m_outbox.Add((targetPeerID, methodName, package));
    }

    /// <summary>Hands a routed call to this side's handler, with a fresh copy of the package.</summary>
    public void Deliver(long sender, string methodName, ZPackage package)
    {
        if (m_functions.TryGetValue(methodName, out var f)) f(sender, new ZPackage(package.GetArray()));
    }
}

public class ZPackage
{
    private readonly MemoryStream m_stream = new MemoryStream();
    private readonly BinaryWriter m_writer;
    private readonly BinaryReader m_reader;

    public ZPackage() : this(Array.Empty<byte>()) { }

    public ZPackage(byte[] data)
    {
        m_stream.Write(data);
        m_stream.Position = 0;
        m_writer = new BinaryWriter(m_stream);
        m_reader = new BinaryReader(m_stream);
    }

    public byte[] GetArray() => m_stream.ToArray();
    public void Write(int v) => m_writer.Write(v);
    public void Write(long v) => m_writer.Write(v);
    public void Write(float v) => m_writer.Write(v);
    public void Write(bool v) => m_writer.Write(v);
    public void Write(string v) => m_writer.Write(v);
    public void Write(ZDOID id) { m_writer.Write(id.UserID); m_writer.Write(id.ID); }
    public int ReadInt() => m_reader.ReadInt32();
    public long ReadLong() => m_reader.ReadInt64();
    public float ReadSingle() => m_reader.ReadSingle();
    public bool ReadBool() => m_reader.ReadBoolean();
    public ZDOID ReadZDOID() => new ZDOID(m_reader.ReadInt64(), m_reader.ReadUInt32());
}
