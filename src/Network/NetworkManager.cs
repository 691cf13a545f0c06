/*
 * Carries batch repairs between clients and a modded server over four routed RPCs. On connect the
 * server pushes its repair limits (ServerHello) and a client announces itself (ClientHello), which
 * the server answers with the same limits; a read ServerHello sets ServerHasMod and the Server*
 * values PlayerRepairPatch uses to clamp its search. A client charges costs locally and sends
 * piece IDs with target health in one BatchRepair package; the server rate-limits, caps and
 * ward-checks each entry, then broadcasts the accepted ones in SyncRepairs. Private game members
 * are reached through delegates bound once in the static constructor.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using MassFixStructure.Configuration;

namespace MassFixStructure.Network
{
    public static class NetworkManager
    {
        public const string RPC_SERVER_HELLO = "MassFix_ServerHello";
        public const string RPC_CLIENT_HELLO = "MassFix_ClientHello";
        public const string RPC_BATCH_REPAIR = "MassFix_BatchRepair";
        public const string RPC_SYNC_REPAIRS = "MassFix_SyncRepairs";

        /// <summary>
        /// Set true on server instances by the ZRoutedRpc constructor patch and on clients once a
        /// ServerHello is read; PlayerRepairPatch only takes the batch RPC path while it is true.
        /// </summary>
        public static bool ServerHasMod { get; set; } = false;
        
        // Server-authoritative limits (clamped by client execution)
        public static int ServerMaxRepairs { get; private set; } = 200;
        /// <summary>
        /// Defaults hold until a ServerHello overwrites them; PlayerRepairPatch reads them only on
        /// clients, combining each with the local setting.
        /// </summary>
        public static float ServerSearchRadius { get; private set; } = 30f;
        public static bool ServerRequireWorkbench { get; private set; } = true;

        /// <summary>
        /// Keyed by routed sender ID; holds the Time.time of each sender's last accepted batch.
        /// </summary>
        private static readonly Dictionary<long, float> s_peerLastRepairTime = new Dictionary<long, float>();
        /// <summary>
        /// Minimum seconds between accepted batches from one sender; it is also sent in the hello
        /// package, where clients read and discard it.
        /// </summary>
        private const float MIN_REPAIR_INTERVAL = 0.8f;

        /// <summary>
        /// This and every delegate or field ref below stays null when the member is not found or
        /// binding throws, and each user checks for null before calling.
        /// </summary>
        private static readonly Action<WearNTear, float, bool>? s_setHealthVisualDelegate;
        private static readonly Action<WearNTear>? s_clearCachedSupportDelegate;
        private static readonly AccessTools.FieldRef<WearNTear, float>? s_healthPercentageField;
        /// <summary>
        /// GetValue on a static field returns the game's own list object, so wards added or removed
        /// later are seen as long as that list is not replaced.
        /// </summary>
        private static readonly List<PrivateArea>? s_allPrivateAreas;
        private static readonly Func<PrivateArea, bool>? s_areaIsEnabledDelegate;
        private static readonly Func<PrivateArea, Vector3, float, bool>? s_areaIsInsideDelegate;
        private static readonly Func<PrivateArea, long, bool>? s_areaIsPermittedDelegate;
        private static readonly AccessTools.FieldRef<PrivateArea, Piece>? s_areaPieceField;

        static NetworkManager()
        {
            try
            {
                var setHealthVisualMethod = AccessTools.Method(typeof(WearNTear), "SetHealthVisual", new Type[] { typeof(float), typeof(bool) });
                if (setHealthVisualMethod != null)
                {
                    s_setHealthVisualDelegate = AccessTools.MethodDelegate<Action<WearNTear, float, bool>>(setHealthVisualMethod);
                }

                var clearCachedSupportMethod = AccessTools.Method(typeof(WearNTear), "ClearCachedSupport");
                if (clearCachedSupportMethod != null)
                {
                    s_clearCachedSupportDelegate = AccessTools.MethodDelegate<Action<WearNTear>>(clearCachedSupportMethod);
                }

                s_healthPercentageField = AccessTools.FieldRefAccess<WearNTear, float>("m_healthPercentage");

                var areasField = AccessTools.Field(typeof(PrivateArea), "m_allAreas");
                if (areasField != null)
                {
                    s_allPrivateAreas = areasField.GetValue(null) as List<PrivateArea>;
                }

                var isEnabledMethod = AccessTools.Method(typeof(PrivateArea), "IsEnabled");
                if (isEnabledMethod != null)
                {
                    s_areaIsEnabledDelegate = AccessTools.MethodDelegate<Func<PrivateArea, bool>>(isEnabledMethod);
                }

                var isInsideMethod = AccessTools.Method(typeof(PrivateArea), "IsInside", new Type[] { typeof(Vector3), typeof(float) });
                if (isInsideMethod != null)
                {
                    s_areaIsInsideDelegate = AccessTools.MethodDelegate<Func<PrivateArea, Vector3, float, bool>>(isInsideMethod);
                }

                var isPermittedMethod = AccessTools.Method(typeof(PrivateArea), "IsPermitted", new Type[] { typeof(long) });
                if (isPermittedMethod != null)
                {
                    s_areaIsPermittedDelegate = AccessTools.MethodDelegate<Func<PrivateArea, long, bool>>(isPermittedMethod);
                }

                s_areaPieceField = AccessTools.FieldRefAccess<PrivateArea, Piece>("m_piece");
            }
            catch (Exception ex)
            {
                // A failure part way through keeps the bindings made so far and leaves the later
                // ones null.
                MassFixStructurePlugin.Log?.LogWarning($"Could not bind cached delegates in NetworkManager: {ex.Message}");
            }
        }

        /// <summary>
        /// Called from the ZRoutedRpc constructor postfix, so all four handlers exist on server and
        /// client before any hello is exchanged.
        /// </summary>
        public static void RegisterRPCs(ZRoutedRpc? routedRpc)
        {
            if (routedRpc == null) return;

            // Standard RPC registration on the mod-specific routed system
            routedRpc.Register<ZPackage>(RPC_SERVER_HELLO, RPC_HandleServerHello);
            routedRpc.Register<ZPackage>(RPC_CLIENT_HELLO, RPC_HandleClientHello);
            routedRpc.Register<ZPackage>(RPC_BATCH_REPAIR, RPC_HandleBatchRepair);
            routedRpc.Register<ZPackage>(RPC_SYNC_REPAIRS, RPC_HandleSyncRepairs);

            MassFixStructurePlugin.Log?.LogInfo("Registered MassFixStructure routed RPCs.");
        }

        public static void OnPeerConnected(ZNetPeer? peer)
        {
            if (peer == null || ZRoutedRpc.instance == null || ZNet.instance == null) return;

            // The server pushes its limits unprompted; a client sends its version and the
            // ClientHello handler answers with the same four values, so a client may receive the
            // limits twice.
            if (ZNet.instance.IsServer())
            {
                // As server, send handshake to the new client
                var pkg = new ZPackage();
                pkg.Write(ModConfig.MaxRepairsPerSwing.Value);
                pkg.Write(ModConfig.SearchRadius.Value);
                pkg.Write(ModConfig.RequireWorkbench.Value);
                pkg.Write(MIN_REPAIR_INTERVAL);

                ZRoutedRpc.instance.InvokeRoutedRPC(peer.m_uid, RPC_SERVER_HELLO, new object[] { pkg });
                MassFixStructurePlugin.Log?.LogInfo($"Sent ServerHello to peer {peer.m_uid}");
            }
            else
            {
                // As client, announce our presence to the server
                var pkg = new ZPackage();
                pkg.Write(MassFixStructurePlugin.PluginVersion);
                ZRoutedRpc.instance.InvokeRoutedRPC(RPC_CLIENT_HELLO, new object[] { pkg });
            }
        }

        /// <summary>
        /// Returns the UID that SyncRepairs must come from: the local UID when this process is the
        /// server, the server peer's UID on a client, or 0 when there is no network or server peer.
        /// </summary>
        public static long GetServerPeerID()
        {
            if (ZNet.instance == null) return 0L;
            if (ZNet.instance.IsServer()) return ZNet.GetUID();
            var serverPeer = ZNet.instance.GetServerPeer();
            return serverPeer != null ? serverPeer.m_uid : 0L;
        }

        /// <summary>
        /// Returns true only when a package was sent; false makes PlayerRepairPatch fall back to
        /// the local runner. Animation, effect and costs are applied first and are not undone when
        /// every piece is later skipped.
        /// </summary>
        public static bool SendBatchRepair(Player player, ItemDrop.ItemData toolItem, Piece originPiece, List<WearNTear> piecesToRepair)
        {
            if (piecesToRepair == null || piecesToRepair.Count == 0 || ZRoutedRpc.instance == null)
            {
                return false;
            }

            // Apply sound effects instantly on client
            player.FaceLookDirection();
            if (toolItem.m_shared.m_attack != null)
            {
                player.GetZAnim()?.SetTrigger(toolItem.m_shared.m_attack.m_attackAnimation);
            }

            // The place effect plays once per batch at the hovered piece, not once per repaired
            // piece.
            if (ModConfig.SoundMode.Value == Core.SoundMode.PerPieceSmoke &&
                originPiece != null &&
                originPiece.m_placeEffect != null)
            {
                originPiece.m_placeEffect.Create(originPiece.transform.position, originPiece.transform.rotation, null, 1f, -1, player.GetZDOID());
            }

            // Consume stamina and durability on client
            var costMode = ModConfig.Cost.Value;
            if (costMode == Core.CostMode.Flat || costMode == Core.CostMode.PerPieceScaled)
            {
                // Base cost is one build swing's stamina from MassRepairRunner; extra durability
                // is the tool's drain times the world durability rate, or 0 for tools without
                // durability.
                float staminaCost = Core.MassRepairRunner.GetPlayerBuildStamina(player);
                float extraDurability = toolItem.m_shared.m_useDurability
                    ? toolItem.m_shared.m_useDurabilityDrain * Game.m_durabilityRate
                    : 0f;

                // Example for PerPieceScaled: base stamina 5, ratio 0.1 and 10 pieces give
                // extraCount 9, so 5 + 5 × 0.1 × 9 = 9.5; durability scales the same way. Flat
                // keeps the single-swing cost whatever the count.
                if (costMode == Core.CostMode.PerPieceScaled && piecesToRepair.Count > 1)
                {
                    int extraCount = piecesToRepair.Count - 1;
                    staminaCost += staminaCost * ModConfig.PerPieceStaminaRatio.Value * extraCount;
                    extraDurability += extraDurability * ModConfig.PerPieceDurabilityRatio.Value * extraCount;
                }

                player.UseStamina(staminaCost);
                if (toolItem.m_shared.m_attack != null)
                {
                    player.UseEitr(toolItem.m_shared.m_attack.m_attackEitr);
                }

                if (toolItem.m_shared.m_useDurability)
                {
                    toolItem.m_durability -= extraDurability;
                }
            }

            // Build batch package for zero-gap server sync
            var syncList = new List<(ZDOID uid, float health)>(piecesToRepair.Count);
            // Each piece is requested at its m_health value, the same field the server uses as the
            // cap when validating.
            for (int i = 0; i < piecesToRepair.Count; i++)
            {
                var wnt = piecesToRepair[i];
                if (wnt == null) continue;

                var nview = wnt.GetComponent<ZNetView>();
                // Pieces without a valid network view or ZDO are dropped and never sent.
                if (nview == null || !nview.IsValid()) continue;

                var zdo = nview.GetZDO();
                if (zdo == null) continue;

                // Update locally for zero-gap visuals
                if (nview.IsOwner())
                {
                    // Owned ZDOs are written at once; other pieces are only listed and get their
                    // new health from the server's SyncRepairs broadcast.
                    zdo.Set(ZDOVars.s_health, wnt.m_health);
                    ApplyClientHealthVisual(wnt, wnt.m_health);
                }

                syncList.Add((zdo.m_uid, wnt.m_health));
            }

            if (syncList.Count == 0) return false;

            // Write batch package
            var pkg = new ZPackage();
            // The server reads past this player ID and derives the ID from the sender's character
            // instead.
            pkg.Write(player.GetPlayerID());
            pkg.Write(syncList.Count);
            for (int i = 0; i < syncList.Count; i++)
            {
                pkg.Write(syncList[i].uid);
                pkg.Write(syncList[i].health);
            }

            ZRoutedRpc.instance.InvokeRoutedRPC(RPC_BATCH_REPAIR, new object[] { pkg });

            if (ModConfig.ShowHudNotification.Value)
            {
                player.Message(MessageHud.MessageType.TopLeft, $"MassFix: Repaired {syncList.Count} pieces (Server Synced)");
            }

            return true;
        }

        // --- Client / Server RPC Handlers ---

        private static void RPC_HandleServerHello(long sender, ZPackage pkg)
        {
            // Reads in the order the server wrote: int, float, bool, then the interval float,
            // which is consumed but not stored.
            if (pkg == null) return;
            try
            {
                ServerMaxRepairs = pkg.ReadInt();
                ServerSearchRadius = pkg.ReadSingle();
                ServerRequireWorkbench = pkg.ReadBool();
                pkg.ReadSingle();

                // ServerHasMod is set only after all four reads succeed; a read that throws is
                // logged and leaves the flag unchanged.
                ServerHasMod = true;
                MassFixStructurePlugin.Log?.LogInfo($"[MassFixStructure] Handshake complete with server. Server limits: MaxRepairs={ServerMaxRepairs}, Radius={ServerSearchRadius}m, RequireWorkbench={ServerRequireWorkbench}. Custom Batch RPC mode enabled!");
            }
            catch (Exception ex)
            {
                MassFixStructurePlugin.Log?.LogError($"Failed to read ServerHello: {ex}");
            }
        }

        /// <summary>
        /// The client's version string is not read; the reply goes to the sender alone with the
        /// server's current config values.
        /// </summary>
        private static void RPC_HandleClientHello(long sender, ZPackage pkg)
        {
            // Server replies to client hello with its settings
            if (ZNet.instance == null || !ZNet.instance.IsServer() || ZRoutedRpc.instance == null)
            {
                return;
            }

            var replyPkg = new ZPackage();
            replyPkg.Write(ModConfig.MaxRepairsPerSwing.Value);
            replyPkg.Write(ModConfig.SearchRadius.Value);
            replyPkg.Write(ModConfig.RequireWorkbench.Value);
            replyPkg.Write(MIN_REPAIR_INTERVAL);

            ZRoutedRpc.instance.InvokeRoutedRPC(sender, RPC_SERVER_HELLO, new object[] { replyPkg });
        }

        /// <summary>
        /// Server-side check of a client batch: throttles the sender, bounds the entry count, then
        /// accepts at most MaxRepairsPerSwing entries whose ZDO exists, whose health is finite,
        /// whose prefab has WearNTear, which would not lower stored health and which pass the ward
        /// check.
        /// </summary>
        private static void RPC_HandleBatchRepair(long sender, ZPackage pkg)
        {
            // Only server processes RPC_BATCH_REPAIR
            if (ZNet.instance == null || !ZNet.instance.IsServer() || pkg == null || ZDOMan.instance == null)
            {
                return;
            }

            // Security & Rate Limiting: enforce delay between batches
            float now = Time.time;
            // Example: last batch at 9.5 s and a new one at 10.0 s gives 0.5 < 0.8, so it is
            // dropped; the stored time is not refreshed, so a try at 10.3 s is accepted.
            if (s_peerLastRepairTime.TryGetValue(sender, out float lastTime))
            {
                if (now - lastTime < MIN_REPAIR_INTERVAL)
                {
                    MassFixStructurePlugin.Log?.LogWarning($"[MassFix] Peer {sender} repair throttled (interval: {now - lastTime:F2}s < {MIN_REPAIR_INTERVAL}s).");
                    return;
                }
            }
            s_peerLastRepairTime[sender] = now;

            pkg.ReadLong();
            long playerId = GetSenderPlayerID(sender);
            int count = pkg.ReadInt();
            int maxRepairs = ModConfig.MaxRepairsPerSwing.Value;

            // Counts outside 1..1000 discard the whole batch before any entry is read.
            if (count <= 0 || count > 1000) return;

            var verifiedList = new List<(ZDOID uid, float health)>(Math.Min(count, maxRepairs));

            // Every entry is read even after maxRepairs is reached so the reader stays aligned;
            // surplus entries are simply not checked.
            for (int i = 0; i < count; i++)
            {
                ZDOID uid = pkg.ReadZDOID();
                float targetHealth = pkg.ReadSingle();

                if (verifiedList.Count < maxRepairs)
                {
                    var zdo = ZDOMan.instance.GetZDO(uid);
                    if (zdo != null && !float.IsNaN(targetHealth) && !float.IsInfinity(targetHealth))
                    {
                        var prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(zdo.GetPrefab()) : null;
                        var prefabWnt = prefab != null ? prefab.GetComponent<WearNTear>() : null;
                        if (prefabWnt == null) continue;

                        // Targets above the prefab maximum are capped: a request of 1e6 on a piece
                        // whose prefab m_health is 400 becomes 400.
                        targetHealth = Mathf.Min(targetHealth, prefabWnt.m_health);
                        // Rejects targets more than 0.01 below the stored health, which defaults
                        // to the prefab maximum when unset, so a batch never lowers health.
                        if (targetHealth < zdo.GetFloat(ZDOVars.s_health, prefabWnt.m_health) - 0.01f) continue;
                        // Security check: verify building permission in ward area
                        if (CheckServerWardAccess(zdo.GetPosition(), playerId))
                        {
                            float currentHealth = zdo.GetFloat(ZDOVars.s_health, targetHealth);
                            // Accepted when health actually rises or when another session owns the
                            // ZDO; in that case the server does not write it and the owner applies
                            // the broadcast value.
                            if (currentHealth < targetHealth - 0.01f || zdo.GetOwner() != ZDOMan.GetSessionID())
                            {
                                if (zdo.IsOwner())
                                {
                                    zdo.Set(ZDOVars.s_health, targetHealth);
                                }
                                verifiedList.Add((uid, targetHealth));
                            }
                        }
                    }
                }
            }

            // Broadcast synchronized health restoration batch to all clients (including sender)
            if (verifiedList.Count > 0 && ZRoutedRpc.instance != null)
            {
                var syncPkg = new ZPackage();
                syncPkg.Write(verifiedList.Count);
                for (int i = 0; i < verifiedList.Count; i++)
                {
                    syncPkg.Write(verifiedList[i].uid);
                    syncPkg.Write(verifiedList[i].health);
                }

                // All accepted entries go out in one package; each receiving client applies them
                // in RPC_HandleSyncRepairs.
                ZRoutedRpc.instance.InvokeRoutedRPC(0L, RPC_SYNC_REPAIRS, new object[] { syncPkg });
                MassFixStructurePlugin.Log?.LogInfo($"[MassFix Server] Processed batch repair from peer {sender}: {verifiedList.Count} pieces restored in 1 atomic packet.");
            }
        }

        /// <summary>
        /// Resolves the player from the sender's own character: the local player when the sender is
        /// this process, otherwise the s_playerID stored on the peer's character ZDO; 0 when any
        /// step is missing, which fails every ward containing the piece.
        /// </summary>
        private static long GetSenderPlayerID(long sender)
        {
            if (ZNet.instance == null || ZDOMan.instance == null) return 0L;
            if (sender == ZNet.GetUID())
            {
                return Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : 0L;
            }

            var peer = ZNet.instance.GetPeer(sender);
            if (peer == null || peer.m_characterID.IsNone()) return 0L;

            var characterZdo = ZDOMan.instance.GetZDO(peer.m_characterID);
            return characterZdo != null ? characterZdo.GetLong(ZDOVars.s_playerID, 0L) : 0L;
        }

        private static bool CheckServerWardAccess(Vector3 point, long playerId)
        {
            // With no ward list or any of the three delegates unbound, every point is allowed.
            if (s_allPrivateAreas == null || s_allPrivateAreas.Count == 0) return true;
            if (s_areaIsEnabledDelegate == null || s_areaIsInsideDelegate == null || s_areaIsPermittedDelegate == null) return true;

            bool insideAnyEnabledWard = false;
            bool permitted = false;

            for (int i = 0; i < s_allPrivateAreas.Count; i++)
            {
                var area = s_allPrivateAreas[i];
                if (area == null) continue;

                // Wards are tested with radius 0, so only the piece position counts; the first
                // enabled ward containing it whose creator is the player, or which permits the
                // player, grants access.
                if (s_areaIsEnabledDelegate(area) && s_areaIsInsideDelegate(area, point, 0f))
                {
                    insideAnyEnabledWard = true;
                    var areaPiece = s_areaPieceField != null ? s_areaPieceField(area) : area.GetComponent<Piece>();
                    if (playerId != 0L && areaPiece != null && areaPiece.GetCreator() == playerId)
                    {
                        permitted = true;
                        break;
                    }

                    if (playerId != 0L && s_areaIsPermittedDelegate(area, playerId))
                    {
                        permitted = true;
                        break;
                    }
                }
            }

            // Outside every enabled ward the point is allowed; inside, one granting ward is
            // enough, so of two overlapping wards only one needs to permit the player.
            return insideAnyEnabledWard ? permitted : true;
        }

        /// <summary>
        /// Packages not sent by the server peer are ignored; owned ZDOs take the new health and
        /// every found WearNTear gets its visuals refreshed.
        /// </summary>
        private static void RPC_HandleSyncRepairs(long sender, ZPackage pkg)
        {
            // Dedicated server does not need to apply visual sync
            if (ZNet.instance != null && ZNet.instance.IsDedicated())
            {
                return;
            }

            if (pkg == null || ZNetScene.instance == null || sender != GetServerPeerID()) return; // only the server's checked sync

            try
            {
                int count = pkg.ReadInt();
                for (int i = 0; i < count; i++)
                {
                    ZDOID uid = pkg.ReadZDOID();
                    float health = pkg.ReadSingle();

                    var go = ZNetScene.instance.FindInstance(uid);
                    if (go != null)
                    {
                        var nview = go.GetComponent<ZNetView>();
                        if (nview != null && nview.IsValid() && nview.IsOwner())
                        {
                            nview.GetZDO().Set(ZDOVars.s_health, health);
                        }

                        var wnt = go.GetComponent<WearNTear>();
                        if (wnt != null)
                        {
                            ApplyClientHealthVisual(wnt, health);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MassFixStructurePlugin.Log?.LogWarning($"Error in RPC_HandleSyncRepairs: {ex.Message}");
            }
        }

        /// <summary>
        /// Converts absolute health to a fraction of m_health: 300 of 600 gives 0.5, values above
        /// the max clamp to 1, and a zero m_health counts as full. The fraction is stored, cached
        /// support cleared, then the visual redrawn.
        /// </summary>
        private static void ApplyClientHealthVisual(WearNTear wnt, float health)
        {
            // Update health percentage
            float percentage = wnt.m_health > 0f ? Mathf.Clamp01(health / wnt.m_health) : 1f;

            if (s_healthPercentageField != null)
            {
                s_healthPercentageField(wnt) = percentage;
            }

            // Clear support and redraw visuals
            s_clearCachedSupportDelegate?.Invoke(wnt);
            s_setHealthVisualDelegate?.Invoke(wnt, percentage, false);
        }
    }
}
