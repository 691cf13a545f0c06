/*
 * Carries out a mass repair once the pieces are chosen. ExecuteRepair turns the player, plays the
 * tool's swing animation, charges the whole swing's cost up front and plays the single effect,
 * then hands the list to a coroutine that repairs a few pieces per frame and reports the count on
 * the HUD. The cost depends on the list's length, not on how many repairs succeed. IsRunning is
 * true from the moment the coroutine starts until its last piece is handled.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using MassFixStructure.Configuration;

namespace MassFixStructure.Core
{
    public class MassRepairRunner : MonoBehaviour
    {
        // Pieces repaired in one frame, so that a large structure does not stall the game.
        private const int PiecesPerFrame = 5;

        /// <summary>
        /// Set in Awake and never cleared, so it points at the most recently awakened runner.
        /// </summary>
        public static MassRepairRunner? Instance { get; private set; }

        public bool IsRunning { get; private set; }

        private void Awake()
        {
            Instance = this;
        }

        /// <summary>
        /// Uses the item in the right hand, not the tool passed to ExecuteRepair; with no item or
        /// no attack the cost is 0.
        /// </summary>
        public static float GetPlayerBuildStamina(Player player)
        {
            return player.GetRightItem()?.m_shared.m_attack?.m_attackStamina ?? 0f;
        }

        public void ExecuteRepair(Player player, ItemDrop.ItemData toolItem, Piece originPiece, List<WearNTear> pieces)
        {
            player.FaceLookDirection();
            if (toolItem.m_shared.m_attack != null)
            {
                player.GetZAnim()?.SetTrigger(toolItem.m_shared.m_attack.m_attackAnimation);
            }

            var costMode = ModConfig.Cost.Value;
            // Free skips stamina, eitr and durability alike; eitr is never scaled by the number of
            // pieces.
            if (costMode == CostMode.Flat || costMode == CostMode.PerPieceScaled)
            {
                float staminaCost = GetPlayerBuildStamina(player);
                float durabilityCost = toolItem.m_shared.m_useDurability
                    ? toolItem.m_shared.m_useDurabilityDrain * Game.m_durabilityRate
                    : 0f;

                // Attack stamina 10, drain 1 at rate 1, both ratios 0.1 and 5 pieces: extraCount
                // is 4, stamina becomes 10 + 10 × 0.1 × 4 = 14 and durability 1 + 1 × 0.1 × 4 =
                // 1.4. A single piece costs exactly one swing.
                if (costMode == CostMode.PerPieceScaled && pieces.Count > 1)
                {
                    int extraCount = pieces.Count - 1;
                    staminaCost += staminaCost * ModConfig.PerPieceStaminaRatio.Value * extraCount;
                    durabilityCost += durabilityCost * ModConfig.PerPieceDurabilityRatio.Value * extraCount;
                }

                player.UseStamina(staminaCost);
                if (toolItem.m_shared.m_attack != null)
                {
                    player.UseEitr(toolItem.m_shared.m_attack.m_attackEitr);
                }
                toolItem.m_durability -= durabilityCost;
            }

            if (ModConfig.SoundMode.Value == SoundMode.Single)
            {
                PlayPlaceEffect(originPiece);
            }

            // Set before StartCoroutine, because the coroutine's first step runs inside that call.
            IsRunning = true;
            StartCoroutine(RepairPieces(player, pieces));
        }

        private IEnumerator RepairPieces(Player player, List<WearNTear> pieces)
        {
            int repaired = 0;
            for (int i = 0; i < pieces.Count; i++)
            {
                // Yields before pieces 0, 5, 10 and so on, so nothing is repaired in the calling
                // frame; 12 pieces take three later frames (5, 5, then 2).
                if (i % PiecesPerFrame == 0)
                {
                    yield return null;
                }

                WearNTear wnt = pieces[i];
                // The null check also skips pieces destroyed while waiting, since Unity objects
                // compare equal to null once destroyed. Repair returns false for a piece already
                // at full health, which keeps it out of the count.
                if (wnt != null && wnt.Repair())
                {
                    repaired++;
                    if (ModConfig.SoundMode.Value == SoundMode.PerPieceSmoke)
                    {
                        PlayPlaceEffect(wnt.GetComponent<Piece>());
                    }
                }
            }

            IsRunning = false;
            if (ModConfig.ShowHudNotification.Value)
            {
                // Reports pieces actually repaired, which can be fewer than the list that was
                // charged for.
                player.Message(MessageHud.MessageType.TopLeft, $"MassFix: Repaired {repaired} pieces");
            }
        }

        /// <summary>
        /// The piece is null when a repaired WearNTear has no Piece component, and then no effect
        /// is played.
        /// </summary>
        private static void PlayPlaceEffect(Piece? piece)
        {
            if (piece != null && piece.m_placeEffect != null)
            {
                piece.m_placeEffect.Create(piece.transform.position, piece.transform.rotation, null, 1f, -1);
            }
        }
    }
}
