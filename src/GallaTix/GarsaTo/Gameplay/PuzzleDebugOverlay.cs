/*
 * Draws a per-cell state overlay for the sibling puzzle controller straight through GL after each
 * camera render. Awake caches the controller and builds an unlit, alpha-blended material.
 * OnRenderObject turns the controller's debug bounds into a cell range, fills each cell with the
 * color CellColor picks from the controller's debug state, then draws grid lines around the same
 * range. Without the material, which needs the built-in colored shader, nothing is drawn.
 */
using UnityEngine;

namespace GallaTix.GarsaTo.Gameplay
{
    /// <summary>
    /// Attach to the same GameObject as ScrapYardPuzzleController.
    ///
    /// Renders grid lines and colored cell fills using GL on the camera's
    /// render pass. Green = free, red = blocked, blue = pushable,
    /// yellow = reserved.
    /// </summary>
    [RequireComponent(typeof(ScrapYardPuzzleController))]
    public class PuzzleDebugOverlay : MonoBehaviour
    {
        [Header("Visibility")]
        [SerializeField] private bool showOverlay = true;
        /// <summary>
        /// World z given to every fill and line vertex.
        /// </summary>
        [SerializeField] private float drawZ = -0.5f;

        [Header("Cell Colors")]
        [SerializeField] private Color freeColor = new Color(0f, 1f, 0.2f, 0.18f);
        [SerializeField] private Color blockedColor = new Color(0.91f, 0.22f, 0.22f, 0.5f);
        [SerializeField] private Color occupiedColor = new Color(0.2f, 0.5f, 1f, 0.5f);
        [SerializeField] private Color reservedColor = new Color(1f, 0.9f, 0f, 0.5f);
        [SerializeField] private Color gridLineColor = new Color(1f, 1f, 1f, 0.12f);

        private ScrapYardPuzzleController _controller;
        /// <summary>
        /// Created at runtime with HideAndDontSave, so it is neither saved nor unloaded with the
        /// scene; OnDestroy destroys it explicitly.
        /// </summary>
        private Material _mat;

        private void Awake()
        {
            _controller = GetComponent<ScrapYardPuzzleController>();
            BuildMaterial();
        }

        private void OnDestroy()
        {
            if (_mat != null)
            {
                Destroy(_mat);
            }
        }

        private void BuildMaterial()
        {
            Shader shader = Shader.Find("Hidden/Internal-Colored");
            if (shader == null)
            {
                Debug.LogWarning("[PuzzleDebugOverlay] Could not find Hidden/Internal-Colored shader. Overlay disabled.");
                return;
            }

            _mat = new Material(shader)
            {
                hideFlags = HideFlags.HideAndDontSave
            };
            // Standard alpha blending lets the translucent cell colors show the scene beneath.
            // With culling off, quads draw whatever their winding; with depth writes off and the
            // depth test set to Always, the overlay draws over everything without touching the
            // depth buffer.
            _mat.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
            _mat.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
            _mat.SetInt("_Cull", (int)UnityEngine.Rendering.CullMode.Off);
            _mat.SetInt("_ZWrite", 0);
            _mat.SetInt("_ZTest", (int)UnityEngine.Rendering.CompareFunction.Always);
        }

        private void OnRenderObject()
        {
            if (!showOverlay || _controller == null || _mat == null)
            {
                return;
            }

            // OnRenderObject runs once per rendering camera, so the overlay is drawn with
            // whichever camera is currently rendering.
            Camera cam = Camera.current;
            if (cam == null)
            {
                return;
            }

            Bounds visible = _controller.GetDebugBounds();
            // Insetting by 0.01 keeps both corner points strictly inside the debug bounds before
            // they are converted to cells.
            Vector2Int minCell = _controller.WorldToCell(visible.min + Vector3.one * 0.01f);
            Vector2Int maxCell = _controller.WorldToCell(visible.max - Vector3.one * 0.01f);

            int cellColCount = maxCell.x - minCell.x + 1;
            int cellRowCount = maxCell.y - minCell.y + 1;
            // An empty or inverted range draws nothing.
            if (cellColCount <= 0 || cellRowCount <= 0)
            {
                return;
            }

            float cellSize = _controller.CellSize;
            // 0.48 makes each fill 96% of a cell wide, leaving a thin gap along the grid lines;
            // with cellSize 1, a fill spans 0.96.
            float halfCell = cellSize * 0.48f;
            // Taking CellToWorld as the cell center, as the fills do, this shifts half a cell down
            // and left to the lower-left corner of the first cell, where the grid lines start.
            Vector3 originWorld = _controller.CellToWorld(minCell);
            originWorld.x -= cellSize * 0.5f;
            originWorld.y -= cellSize * 0.5f;
            originWorld.z = drawZ;

            _mat.SetPass(0);
            // Loading the camera's projection and view matrices lets the vertices below be given
            // in world coordinates; PushMatrix and PopMatrix restore the previous GL matrices.
            GL.PushMatrix();
            GL.LoadProjectionMatrix(cam.projectionMatrix);
            GL.modelview = cam.worldToCameraMatrix;

            // Cell fills
            GL.Begin(GL.QUADS);
            for (int x = minCell.x; x <= maxCell.x; x++)
            {
                for (int y = minCell.y; y <= maxCell.y; y++)
                {
                    Vector2Int cell = new Vector2Int(x, y);
                    Color col = CellColor(cell);
                    // Skips nearly transparent cells, including states that CellColor maps to
                    // clear.
                    if (col.a < 0.01f)
                    {
                        continue;
                    }

                    Vector3 center = _controller.CellToWorld(cell);
                    center.z = drawZ;

                    GL.Color(col);
                    GL.Vertex3(center.x - halfCell, center.y - halfCell, drawZ);
                    GL.Vertex3(center.x + halfCell, center.y - halfCell, drawZ);
                    GL.Vertex3(center.x + halfCell, center.y + halfCell, drawZ);
                    GL.Vertex3(center.x - halfCell, center.y + halfCell, drawZ);
                }
            }
            GL.End();

            // Grid lines
            GL.Begin(GL.LINES);
            GL.Color(gridLineColor);

            float gridWorldWidth = cellColCount * cellSize;
            float gridWorldHeight = cellRowCount * cellSize;

            // The column count plus one gives lines on both outer edges: four columns need five
            // vertical lines, and the rows work the same way.
            for (int hCol = 0; hCol <= cellColCount; hCol++)
            {
                float x = originWorld.x + hCol * cellSize;
                GL.Vertex3(x, originWorld.y, drawZ);
                GL.Vertex3(x, originWorld.y + gridWorldHeight, drawZ);
            }

            for (int hRow = 0; hRow <= cellRowCount; hRow++)
            {
                float y = originWorld.y + hRow * cellSize;
                GL.Vertex3(originWorld.x, y, drawZ);
                GL.Vertex3(originWorld.x + gridWorldWidth, y, drawZ);
            }

            GL.End();
            GL.PopMatrix();
        }

        private Color CellColor(Vector2Int cell)
        {
            switch (_controller.GetDebugCellState(cell))
            {
                case ScrapYardPuzzleController.DebugCellState.Free:
                    return freeColor;
                case ScrapYardPuzzleController.DebugCellState.Blocked:
                    return blockedColor;
                case ScrapYardPuzzleController.DebugCellState.OccupiedByPushable:
                    return occupiedColor;
                case ScrapYardPuzzleController.DebugCellState.Reserved:
                    return reservedColor;
                // Any state not handled above returns clear, which the fill loop then skips.
                default:
                    return Color.clear;
            }
        }
    }
}
