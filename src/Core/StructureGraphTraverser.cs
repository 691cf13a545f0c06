/*
 * Chooses the pieces one swing repairs by a breadth-first search from the hovered piece. In Radius
 * mode the queue is seeded once with every piece in range, nearest first; in ConnectedStructure
 * mode it grows from each visited piece by the pieces within LinkDistance of it. Every candidate
 * must stand within radius of the origin and is queued at most once through the seen set. A
 * visited piece is kept only if damaged and repairable by the player, and the search stops at
 * maxRepairs kept pieces, at maxVisited dequeued ones, or when the queue runs dry.
 */
using System.Collections.Generic;
using UnityEngine;

namespace MassFixStructure.Core
{
    public static class StructureGraphTraverser
    {
        // How far apart two pieces may stand and still count as joined.
        private const float LinkDistance = 4f;

        /// <summary>
        /// The result is in visit order with the origin first if it qualifies; it is empty when
        /// nothing in reach is damaged.
        /// </summary>
        public static List<WearNTear> FindPiecesToRepair(Player player, WearNTear origin, RepairMode mode, float radius, int maxRepairs, int maxVisited, bool requireWorkbench)
        {
            var result = new List<WearNTear>();
            Vector3 center = origin.transform.position;
            var queue = new Queue<WearNTear>();
            var seen = new HashSet<WearNTear>();
            var nearby = new List<Piece>();

            if (mode == RepairMode.Radius)
            {
                Piece.GetAllPiecesInRadius(center, radius, nearby);
                nearby.Sort((a, b) => Vector3.Distance(a.transform.position, center).CompareTo(Vector3.Distance(b.transform.position, center)));
            }
            // Putting the origin at the head makes it the first piece visited in either mode; in
            // Radius mode it also appears in the sorted list, and the seen set drops that second
            // copy.
            nearby.Insert(0, origin.GetComponent<Piece>()!);
            Enqueue(nearby);

            int visited = 0;
            // With maxRepairs 200 and a structure of 5000 intact pieces, the default maxVisited of
            // 2000 ends the walk long before the queue empties.
            while (queue.Count > 0 && result.Count < maxRepairs && visited < maxVisited)
            {
                WearNTear wnt = queue.Dequeue();
                visited++;
                if (IsDamaged(wnt) && CanRepair(player, wnt, requireWorkbench))
                {
                    result.Add(wnt);
                }

                if (mode == RepairMode.ConnectedStructure)
                {
                    // The lookup also returns the current piece and pieces already queued;
                    // Enqueue's seen set filters them out.
                    Piece.GetAllPiecesInRadius(wnt.transform.position, LinkDistance, nearby);
                    Enqueue(nearby);
                }
            }
            return result;

            void Enqueue(List<Piece> pieces)
            {
                foreach (Piece piece in pieces)
                {
                    WearNTear? next = piece.GetComponent<WearNTear>();
                    // Pieces without WearNTear are skipped, and the radius test keeps a chain of
                    // joined pieces from leading outside the circle around the origin; seen.Add
                    // returns false for a piece queued before.
                    if (next != null && Vector3.Distance(next.transform.position, center) <= radius && seen.Add(next))
                    {
                        queue.Enqueue(next);
                    }
                }
                // Clearing lets the same list be reused, because the lookup appends to it rather
                // than replacing its contents.
                pieces.Clear();
            }
        }

        private static bool IsDamaged(WearNTear wnt)
        {
            ZNetView? nview = wnt.GetComponent<ZNetView>();
            // With no stored health the prefab's m_health is the default, so a piece never damaged
            // reads as full; a piece without a valid view counts as undamaged.
            return nview != null && nview.IsValid() && nview.GetZDO()!.GetFloat(ZDOVars.s_health, wnt.m_health) < wnt.m_health;
        }

        private static bool CanRepair(Player player, WearNTear wnt, bool requireWorkbench)
        {
            Vector3 position = wnt.transform.position;
            // Checked at the piece's own position with no flash, so a ward covering only part of a
            // structure excludes just the pieces inside it.
            if (!PrivateArea.CheckAccess(position, 0f, false, false))
            {
                return false;
            }

            Piece? piece = wnt.GetComponent<Piece>();
            // Any one condition allows the repair: no workbench rule, no station needed, the
            // no-cost cheat, a matching station within build range of the piece rather than of the
            // player, or the NoWorkbench global key. The null-conditional check guarantees
            // m_craftingStation is not null where it is read next.
            return !requireWorkbench || piece?.m_craftingStation == null || player.NoCostCheat() ||
                   CraftingStation.HaveBuildStationInRange(piece.m_craftingStation.m_name, position) ||
                   ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoWorkbench);
        }
    }
}
