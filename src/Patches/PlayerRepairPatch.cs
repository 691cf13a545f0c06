/*
 * Turns a build-mode repair swing into a batch repair: a Harmony prefix on Player.Repair runs a
 * chain of checks, each either letting the vanilla method run (true) or skipping it (false). When
 * all pass it gathers damaged pieces from the hovered one through StructureGraphTraverser, then
 * sends them to a modded server through NetworkManager or hands them to MassRepairRunner. Limits
 * come from local config, tightened by the server's handshake values on a client.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using MassFixStructure.Configuration;
using MassFixStructure.Core;

namespace MassFixStructure.Patches
{
    [HarmonyPatch(typeof(Player), "Repair")]
    public static class PlayerRepairPatch
    {
        /// <summary>
        /// Bound once in the static constructor; null when the private method is missing, in which
        /// case the workbench check falls back to a manual station lookup.
        /// </summary>
        private static readonly Func<Player, Piece, bool>? s_checkCanRemovePieceDelegate;

        static PlayerRepairPatch()
        {
            try
            {
                var method = AccessTools.Method(typeof(Player), "CheckCanRemovePiece", new Type[] { typeof(Piece) });
                if (method != null)
                {
                    s_checkCanRemovePieceDelegate = AccessTools.MethodDelegate<Func<Player, Piece, bool>>(method);
                }
            }
            catch (Exception ex)
            {
                MassFixStructurePlugin.Log?.LogWarning("Could not bind CheckCanRemovePiece delegate: " + ex.Message);
            }
        }

        [HarmonyPrefix]
        public static bool Prefix(Player __instance, ItemDrop.ItemData? toolItem, Piece? repairPiece)
        {
            // 1. Dedicated Server or headless mode check
            if (ZNet.instance != null && ZNet.instance.IsDedicated())
            {
                return true;
            }

            // 2. Mod enabled check
            if (!ModConfig.ModEnabled.Value)
            {
                return true;
            }

            // 3. Placement Mode (Build Mode) check
            if (!__instance.InPlaceMode())
            {
                return true;
            }

            // 4. Activation mode check (Modifier key held or automatic)
            if (ModConfig.Activation.Value == ActivationMode.HoldModifierKey)
            {
                if (!Input.GetKey(ModConfig.ModifierKey.Value))
                {
                    return true;
                }
            }

            // Get hovering piece (the one being swung)
            Piece hoveredPiece = __instance.GetHoveringPiece();
            if (hoveredPiece == null)
            {
                return true;
            }

            // Resolve dynamic networked configurations (clamp to server limits if connected as client)
            int maxRepairs = ModConfig.MaxRepairsPerSwing.Value;
            float maxRadius = ModConfig.SearchRadius.Value;
            bool requireWorkbench = ModConfig.RequireWorkbench.Value;

            // Only on a client of a modded server: local 300 and server 200 give maxRepairs 200,
            // the radius takes the smaller value the same way, and a workbench is needed if either
            // side requires one.
            if (Network.NetworkManager.ServerHasMod && ZNet.instance != null && !ZNet.instance.IsServer())
            {
                maxRepairs = Math.Min(maxRepairs, Network.NetworkManager.ServerMaxRepairs);
                maxRadius = Math.Min(maxRadius, Network.NetworkManager.ServerSearchRadius);
                // If server requires a workbench, client must follow it to prevent visual desync
                requireWorkbench = requireWorkbench || Network.NetworkManager.ServerRequireWorkbench;
            }

            // 5. Workbench & build station check (if RequireWorkbench limit is active)
            if (requireWorkbench)
            {
                if (s_checkCanRemovePieceDelegate != null)
                {
                    // The game's own removal check decides whether the player may work on this
                    // piece; false skips both vanilla and the batch.
                    if (!s_checkCanRemovePieceDelegate(__instance, hoveredPiece))
                    {
                        return false; // Cannot repair (no workbench or ward banned)
                    }
                }
                else
                {
                    // Pieces tied to a crafting station need that station in range unless the
                    // no-cost cheat or the NoWorkbench world key is active.
                    if (hoveredPiece.m_craftingStation != null && !__instance.NoCostCheat())
                    {
                        if (!CraftingStation.HaveBuildStationInRange(hoveredPiece.m_craftingStation.m_name, __instance.transform.position) &&
                            !ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoWorkbench))
                        {
                            __instance.Message(MessageHud.MessageType.Center, "$msg_missingstation", 0, null);
                            return false; // Skip the original method or mod logic
                        }
                    }
                }
            }

            // 6. Ward Protection Check
            if (!PrivateArea.CheckAccess(hoveredPiece.transform.position, 0f, true, false))
            {
                // Denied! Return true to let the vanilla method play the "ward protection" notification.
                return true;
            }

            // 7. Tool Break Prevention (optional)
            if (toolItem == null)
            {
                return true;
            }

            // At durability 1 or below the swing is blocked entirely, so neither vanilla nor the
            // batch wears the tool further.
            if (ModConfig.PreventToolBreak.Value &&
                toolItem.m_shared.m_useDurability &&
                toolItem.m_durability <= 1f)
            {
                __instance.Message(MessageHud.MessageType.Center, "$msg_toolbroken", 0, null);
                return false;
            }

            // 8. Prevent re-entrant execution if the mod is already executing a repair run
            if (MassRepairRunner.Instance != null && MassRepairRunner.Instance.IsRunning)
            {
                return false; // Skip vanilla single repair if batch repair is running
            }

            // 9. Build closure-aware target list traversal
            WearNTear? wearNTear = hoveredPiece.GetComponent<WearNTear>();
            if (wearNTear == null)
            {
                return true; // Allow vanilla repair if no WearNTear
            }

            // Compute batch list of pieces to repair
            List<WearNTear> piecesToRepair = StructureGraphTraverser.FindPiecesToRepair(
                __instance, wearNTear, ModConfig.Mode.Value, maxRadius, maxRepairs, ModConfig.MaxSearchVisitedNodes.Value, requireWorkbench
            );

            // An empty list still returns false, so the hovered piece gets no vanilla repair
            // either; only the optional HUD message appears.
            if (piecesToRepair.Count == 0)
            {
                // Notify if nothing could be repaired
                if (ModConfig.ShowHudNotification.Value)
                {
                    __instance.Message(MessageHud.MessageType.TopLeft, $"{hoveredPiece.m_name} $msg_doesnotneedrepair");
                }
                return false; // Skip vanilla single repair since batch mode is enabled
            }

            // 10. Network routed synchronization (if connected as client)
            if (Network.NetworkManager.ServerHasMod && ZNet.instance != null && !ZNet.instance.IsServer())
            {
                // When SendBatchRepair returns false, for instance because no piece had a valid
                // network view, control falls through to the local runner.
                if (Network.NetworkManager.SendBatchRepair(__instance, toolItem, hoveredPiece, piecesToRepair))
                {
                    return false; // Atomic zero-gap routed packet sent successfully
                }
            }

            // 11. Execute batch repair runner
            MassRepairRunner? runner = MassRepairRunner.Instance;
            // If no runner instance is available, one is attached to the plugin's game object on
            // demand.
            if (runner == null && MassFixStructurePlugin.Instance != null)
            {
                runner = MassFixStructurePlugin.Instance.gameObject.AddComponent<MassRepairRunner>();
            }

            if (runner != null)
            {
                runner.ExecuteRepair(__instance, toolItem, hoveredPiece, piecesToRepair);
                return false; // Skip vanilla single piece repair!
            }

            // Reached only when neither a runner nor the plugin instance exists, so vanilla repair
            // runs as usual.
            return true; // Fallback
        }
    }
}
