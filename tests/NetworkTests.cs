/*
 * Runs the plugin's network path in a World with a server and a local client, where routed calls
 * cross between sides only when ZNet.Route is called. The tests cover the handshake that hands the
 * server's repair limit to the client, a client swing checked by the server and synced back to
 * every owner, and the server's handling of raw batch packages: capping, throttling, count bounds
 * and ward refusal. Each test builds its own World and disposes of it at the end.
 */
using System.Linq;
using MassFixStructure.Configuration;
using MassFixStructure.Example;
using MassFixStructure.Network;
using UnityEngine;
using Xunit;

namespace MassFixStructure.Tests
{
    public class NetworkTests
    {
        [Fact]
        public void HandshakeGivesTheClientTheServerLimitsThatClampItsSwing()
        {
            using var world = new World(multiplayer: true);
            Assert.True(NetworkManager.ServerHasMod);
            var pieces = new[] { 0f, 2f, 4f }.Select(x => world.Place(x, 50f)).ToList();

            // The server greets a peer that connects; a client that connects announces itself and is answered.
            ModConfig.MaxRepairsPerSwing.Value = 1;
            // AddPeer adds to whichever side ZNet.instance points at, so the server must be
            // entered first for it to see the client connect.
            world.Server!.Enter();
            world.Server.m_routedRpc.AddPeer(new ZNetPeer { m_uid = world.Local.m_uid });
            ZNet.Route(world.Local, world.Server);
            // The greeting carries the limit of 1 that held when the server sent it.
            Assert.Equal(1, NetworkManager.ServerMaxRepairs);
            // The server's answer to the client's announcement carries the value set now, 2, which
            // replaces the 1 from the greeting.
            ModConfig.MaxRepairsPerSwing.Value = 2;
            world.Local.m_routedRpc.AddPeer(new ZNetPeer { m_uid = world.Server.m_uid });
            ZNet.Route(world.Local, world.Server);
            // The local limit goes back to 200, so only the server's 2 can explain the result:
            // from x=0 the walk keeps x=0 and x=2, then stops before x=4, which stays at 50.
            ModConfig.MaxRepairsPerSwing.Value = 200;
            world.Swing(pieces[0]);

            Assert.Equal(new[] { 100f, 100f, 50f }, pieces.Select(world.Health));
        }

        [Fact]
        public void ClientSwingIsCheckedByTheServerAndSyncedToEveryOwner()
        {
            using var world = new World(multiplayer: true);
            var pieces = new[] { 0f, 2f, 4f, 6f }.Select((x, i) => world.Place(x, 40f, i % 2 == 0 ? 1L : 2L)).ToList();

            // The four pieces stand 2 apart, so from x=2 the walk reaches all of them, whichever
            // of the two owners holds each one.
            world.Swing(pieces[1]);

            Assert.All(pieces, p => Assert.Equal(100f, world.Health(p)));
            Assert.All(pieces, p => Assert.Equal(1f, p.m_healthVisual));
            // One Flat swing costs the attack's 10 stamina out of 100, however many pieces it
            // repairs.
            Assert.Equal(90f, world.Player.m_stamina);
            Assert.Equal("MassFix: Repaired 4 pieces (Server Synced)", world.Player.m_lastMessage);

            // A sync from a peer other than the server is ignored.
            var forged = new ZPackage();
            forged.Write(1);
            forged.Write(pieces[1].GetComponent<ZNetView>()!.GetZDO()!.m_uid);
            forged.Write(1f);
            // The forged sync names piece x=2 with health 1 but comes from peer 3, not the server,
            // so the health stays at 100.
            world.Local.m_routedRpc.Deliver(3L, NetworkManager.RPC_SYNC_REPAIRS, forged);
            Assert.Equal(100f, world.Health(pieces[1]));
        }

        /// <summary>
        /// Writes the batch layout of player ID, count, then a ZDOID and health for each entry; the
        /// count is written separately from the entries so a test can send one that does not match
        /// them.
        /// </summary>
        private static void SendBatch(World world, int count, params (WearNTear wnt, float health)[] entries)
        {
            var pkg = new ZPackage();
            pkg.Write(world.Player.GetPlayerID());
            pkg.Write(count);
            foreach (var (wnt, health) in entries)
            {
                pkg.Write(wnt.GetComponent<ZNetView>()!.GetZDO()!.m_uid);
                pkg.Write(health);
            }
            world.Local.Enter();
            // Without an explicit target the call goes to the server peer, and Route then carries
            // it across.
            world.Local.m_routedRpc.InvokeRoutedRPC(NetworkManager.RPC_BATCH_REPAIR, pkg);
            ZNet.Route(world.Local, world.Server!);
        }

        [Fact]
        public void ServerThrottlesCapsAndRefusesBatches()
        {
            using var world = new World(multiplayer: true);
            var pieces = new[] { 0f, 2f, 4f, 6f, 8f }.Select(x => world.Place(x, 50f)).ToList();
            // The ward at x=4 with radius 1, made by someone else, covers only the piece at x=4.
            var ward = world.Add<Piece>(new Vector3(4f, 0f, 0f));
            ward.m_creator = 99L;
            var area = ward.gameObject.AddComponent<PrivateArea>();
            area.m_radius = 1f;

            // Capped at the prefab's health, never lowered, and refused inside another's ward.
            SendBatch(world, 3, (pieces[0], 500f), (pieces[1], 10f), (pieces[2], 100f));
            // 500 is capped to the prefab's 100, 10 would lower 50 and is ignored, and x=4 is
            // refused inside the ward.
            Assert.Equal(new[] { 100f, 50f, 50f, 50f, 50f }, pieces.Select(world.Health));

            // A second batch from the same peer at once is throttled.
            SendBatch(world, 1, (pieces[3], 100f));
            Assert.Equal(50f, world.Health(pieces[3]));

            // Counts out of bounds are dropped; no more than MaxRepairsPerSwing are applied.
            MonoBehaviour.RunFrame(1f);
            SendBatch(world, 0, (pieces[3], 100f));
            MonoBehaviour.RunFrame(1f);
            SendBatch(world, 1001, (pieces[3], 100f));
            // Neither the count of 0 nor the count of 1001 was applied, so x=6 is still at 50.
            Assert.Equal(50f, world.Health(pieces[3]));
            ModConfig.MaxRepairsPerSwing.Value = 1;
            area.m_permitted.Add(world.Player.GetPlayerID());
            MonoBehaviour.RunFrame(1f);
            // With the limit at 1 and the player now allowed in the ward, only the first entry,
            // x=4, is applied; x=6 stays at 50.
            SendBatch(world, 2, (pieces[2], 100f), (pieces[3], 100f));
            Assert.Equal(new[] { 100f, 50f, 100f, 50f, 50f }, pieces.Select(world.Health));
        }
    }
}
