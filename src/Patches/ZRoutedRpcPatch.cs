/*
 * Hooks the game's routed RPC system: every new ZRoutedRpc gets the mod's handlers registered, and
 * each added peer triggers the NetworkManager handshake; both hooks log and swallow exceptions so
 * the game's own setup continues.
 */
using System;
using HarmonyLib;
using MassFixStructure.Network;

namespace MassFixStructure.Patches
{
    [HarmonyPatch(typeof(ZRoutedRpc))]
    public static class ZRoutedRpcPatch
    {
        [HarmonyPatch(MethodType.Constructor, new Type[] { typeof(bool) })]
        [HarmonyPostfix]
        public static void Constructor_Postfix(ZRoutedRpc __instance, bool server)
        {
            try
            {
                // A server-side instance marks the mod present at once; a client starts false
                // until a ServerHello arrives.
                NetworkManager.ServerHasMod = server;
                NetworkManager.RegisterRPCs(__instance);
            }
            catch (Exception ex)
            {
                MassFixStructurePlugin.Log?.LogError($"Failed to register RPCs in ZRoutedRpc constructor: {ex}");
            }
        }

        [HarmonyPatch(nameof(ZRoutedRpc.AddPeer))]
        [HarmonyPostfix]
        public static void AddPeer_Postfix(ZNetPeer peer)
        {
            try
            {
                NetworkManager.OnPeerConnected(peer);
            }
            catch (Exception ex)
            {
                MassFixStructurePlugin.Log?.LogError($"Failed to handle OnPeerConnected: {ex}");
            }
        }
    }
}
