/*
 * Works out which grid cells of a ScrapYardPuzzleController a blocker's collider covers, and draws
 * those cells as gizmos while the object is selected. GetOccupiedCells scans the cell range
 * spanned by the collider bounds and keeps each cell whose center the collider contains. The gizmo
 * pass reuses it with a controller found on a parent.
 */
using System.Collections.Generic;
using UnityEngine;

namespace GallaTix.GarsaTo.Gameplay
{
    [RequireComponent(typeof(Collider2D))]
    public class PuzzleBlocker : MonoBehaviour
    {
        [SerializeField] private Collider2D blockerCollider;
        [SerializeField] private bool drawDebugCells = true;
        [SerializeField] private Color debugColor = new Color(0.91f, 0.22f, 0.22f, 0.30f);

        private void Reset()
        {
            blockerCollider = GetComponent<Collider2D>();
        }

        public void GetOccupiedCells(ScrapYardPuzzleController controller, List<Vector2Int> results)
        {
            // Cleared first so a caller can reuse one list; a null controller or collider leaves
            // it empty.
            results.Clear();
            if (controller == null || blockerCollider == null)
            {
                return;
            }

            Bounds bounds = blockerCollider.bounds;
            // Both corners move 0.01 units inward, so the cell range is taken from points strictly
            // inside the bounds rather than on their edges.
            Vector2Int minCell = controller.WorldToCell(bounds.min + Vector3.one * 0.01f);
            Vector2Int maxCell = controller.WorldToCell(bounds.max - Vector3.one * 0.01f);

            for (int x = minCell.x; x <= maxCell.x; x++)
            {
                for (int y = minCell.y; y <= maxCell.y; y++)
                {
                    Vector2Int cell = new Vector2Int(x, y);
                    Vector3 cellCenter = controller.CellToWorld(cell);
                    // A cell counts only if its center lies in the collider, so a collider
                    // covering part of a cell but not its center leaves that cell out.
                    if (!blockerCollider.OverlapPoint(cellCenter))
                    {
                        continue;
                    }

                    results.Add(cell);
                }
            }
        }

        private void OnDrawGizmosSelected()
        {
            if (!drawDebugCells)
            {
                return;
            }

            ScrapYardPuzzleController controller = GetComponentInParent<ScrapYardPuzzleController>();
            if (controller == null)
            {
                return;
            }

            List<Vector2Int> cells = new List<Vector2Int>();
            GetOccupiedCells(controller, cells);
            Gizmos.color = debugColor;

            for (int i = 0; i < cells.Count; i++)
            {
                Vector3 center = controller.CellToWorld(cells[i]);
                // Cubes at 90% of the cell size leave gaps so neighbouring cells stay
                // distinguishable.
                Gizmos.DrawCube(center, Vector3.one * controller.CellSize * 0.9f);
            }
        }
    }
}
