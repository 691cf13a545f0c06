using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Bootstrap;
using MassFixStructure.Core;
using UnityEngine;

namespace MassFixStructure.Example
{
    /// <summary>The host's part: loads the plugin as BepInEx does and starts a session, alone or as a client of a dedicated server.</summary>
    public sealed class World : IDisposable
    {
        public const int WallPrefab = 1;

        public readonly MassFixStructurePlugin Plugin;
        public readonly ZNet? Server;
        public readonly ZNet Local;
        public readonly Player Player;
        public readonly ItemDrop.ItemData Hammer = new ItemDrop.ItemData();
        public readonly CraftingStation Workbench;
        private readonly List<GameObject> _objects = new List<GameObject>();
        private uint _nextId;

        public World(bool multiplayer = false)
        {
            MonoBehaviour.RunFrame(1f); // time moves on between sessions
            Plugin = (MassFixStructurePlugin)Chainloader.Load(typeof(MassFixStructurePlugin).Assembly);
            Server = multiplayer ? new ZNet(true, 1L) { m_dedicated = true } : null;
            Local = new ZNet(!multiplayer, multiplayer ? 2L : 1L);
            foreach (var side in Sides)
            {
                side.m_scene.m_namedPrefabs[WallPrefab] = Add<WearNTear>(default).gameObject;
            }

            Workbench = Add<CraftingStation>(new Vector3(4f, 0f, -3f));
            Player = Add<Player>(new Vector3(0f, 0f, -2f));
            Player.m_rightItem = Hammer;
            Player.m_localPlayer = Player;
            if (Server != null)
            {
                Player.m_characterID = NewZdo(Local.m_uid, default, new[] { Server }).m_uid;
                Server.m_zdoMan.GetZDO(Player.m_characterID)!.Set(ZDOVars.s_playerID, Player.GetPlayerID());
                Server.Enter();
                Server.m_routedRpc.AddPeer(new ZNetPeer { m_uid = Local.m_uid, m_characterID = Player.m_characterID });
                Local.Enter();
                Local.m_routedRpc.AddPeer(new ZNetPeer { m_uid = Server.m_uid });
                ZNet.Route(Local, Server);
            }
        }

        public ZNet[] Sides => Server == null ? new[] { Local } : new[] { Server, Local };

        public T Add<T>(Vector3 position) where T : Component
        {
            var go = new GameObject();
            go.transform.position = position;
            _objects.Add(go);
            return go.AddComponent<T>();
        }

        /// <summary>Builds a wall piece at x with the given health, its ZDO owned by <paramref name="owner"/> on every side.</summary>
        public WearNTear Place(float x, float health, long owner = 1L)
        {
            var piece = Add<Piece>(new Vector3(x, 0f, 0f));
            piece.m_craftingStation = Workbench;
            var wnt = piece.gameObject.AddComponent<WearNTear>();
            wnt.m_healthVisual = health / wnt.m_health;
            var zdo = NewZdo(owner, piece.transform.position, Sides);
            foreach (var side in Sides)
            {
                side.m_zdoMan.GetZDO(zdo.m_uid)!.Set(ZDOVars.s_health, health);
            }
            piece.gameObject.AddComponent<ZNetView>().m_zdo = zdo;
            Local.m_scene.m_instances[zdo.m_uid] = piece.gameObject;
            return wnt;
        }

        // One ZDO under the same ZDOID on each side; returns the local one.
        private ZDO NewZdo(long owner, Vector3 position, ZNet[] sides)
        {
            var id = new ZDOID(owner, ++_nextId);
            ZDO zdo = null!;
            foreach (var side in sides)
            {
                zdo = new ZDO { m_uid = id, m_owner = owner, m_prefab = WallPrefab, m_position = position };
                side.m_zdoMan.m_objectsByID[id] = zdo;
            }
            return zdo;
        }

        /// <summary>The piece's health on the side that owns its ZDO.</summary>
        public float Health(WearNTear wnt)
        {
            var zdo = wnt.GetComponent<ZNetView>()!.GetZDO()!;
            return Sides.First(s => s.m_uid == zdo.m_owner).m_zdoMan.GetZDO(zdo.m_uid)!.GetFloat(ZDOVars.s_health, wnt.m_health);
        }

        /// <summary>One hammer swing in build mode at the piece, as the game calls it.</summary>
        public void Hit(WearNTear target)
        {
            Player.m_hoveringPiece = target.GetComponent<Piece>();
            Local.Enter();
            Player.Repair(Hammer, Player.m_hoveringPiece);
        }

        /// <summary>A swing, then the network and frames until the run ends.</summary>
        public void Swing(WearNTear target)
        {
            Hit(target);
            if (Server != null)
            {
                ZNet.Route(Local, Server);
            }
            while (MassRepairRunner.Instance != null && MassRepairRunner.Instance.IsRunning)
            {
                MonoBehaviour.RunFrame();
            }
        }

        public void Dispose()
        {
            foreach (var go in _objects.Append(Plugin.gameObject))
            {
                UnityEngine.Object.Destroy(go);
            }
        }
    }
}
