/*
 * Runs a grid-based box-pushing puzzle. World positions map to integer cells, and each cell can be
 * blocked by static blockers, reserved by a box in motion or occupied by a box; the controller
 * grants or refuses each push from these sets. Every frame, Update claims the static
 * ActiveController slot while the first player stands inside the bounds collider. It also
 * periodically runs a breadth-first search to test whether the player can still walk out, and
 * after a delay offers a retry panel. A retry fades to black, resets every box, teleports the
 * player, fades back and re-targets the camera.
 */
using System.Collections;
using System.Collections.Generic;
using GallaTix.GarsaTo.Controls;
using MoreMountains.InventoryEngine;
using MoreMountains.Tools;
using MoreMountains.TopDownEngine;
using PixelCrushers.DialogueSystem;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace GallaTix.GarsaTo.Gameplay
{
    /// <summary>
    /// ActiveController holds one controller at a time for input and static refresh requests. While
    /// _isRefreshing is set, pushes, hits and exit checks are refused, so the board cannot change
    /// mid-reset.
    /// </summary>
    public class ScrapYardPuzzleController : MonoBehaviour
    {
        /// <summary>
        /// Returned by GetDebugCellState, which checks out of bounds, blocked, reserved and
        /// occupied in that order, so a cell that is both blocked and reserved reports Blocked.
        /// </summary>
        public enum DebugCellState
        {
            OutOfBounds,
            Free,
            Blocked,
            OccupiedByPushable,
            Reserved
        }

        [Header("Grid")]
        [SerializeField] private Transform gridOrigin;
        /// <summary>
        /// Read through CellSize, which clamps it to at least 0.01 so the divisions in WorldToCell
        /// never divide by zero.
        /// </summary>
        [SerializeField] private float cellSize = 1f;
        [SerializeField] private Grid puzzleGrid;
        /// <summary>
        /// Only the fallback arithmetic in WorldToCell and CellToWorld uses the origin; when a Grid
        /// is found, its own cell layout decides the mapping.
        /// </summary>
        [SerializeField] private bool useBoundsMinAsGridOrigin = true;

        [Header("Bounds")]
        [SerializeField] private Collider2D puzzleBounds;

        [Header("Refresh Reset")]
        [SerializeField] private Transform playerResetPoint;
        /// <summary>
        /// A duration of zero or less skips that fade phase entirely, both the event and the wait.
        /// </summary>
        [SerializeField] private float fadeToBlackDuration = 0.2f;
        [SerializeField] private float fadeHoldDuration = 0.05f;
        [SerializeField] private float fadeFromBlackDuration = 0.2f;
        [SerializeField] private bool fadeIgnoresTimescale = true;
        [SerializeField] private MMTweenType fadeTween = new MMTweenType(MMTween.MMTweenCurve.EaseInOutCubic);
        [SerializeField] private int fadeFaderId = 0;

        [Header("Blocked Exit Help")]
        [SerializeField] private Sprite retryButtonSprite;
        /// <summary>
        /// Seconds between exit searches, so the flood fill and its circle casts do not run every
        /// frame.
        /// </summary>
        [SerializeField] [Min(0.1f)] private float exitCheckInterval = 0.5f;
        /// <summary>
        /// Seconds the player must stay without an exit before the retry panel is offered.
        /// </summary>
        [SerializeField] [Min(0f)] private float blockedExitHelpDelay = 1.5f;
        [SerializeField] [Min(0.01f)] private float exitProbeRadius = 0.18f;
        [SerializeField] private LayerMask exitObstacleMask = 2305;

        [Header("References")]
        [SerializeField] private List<PuzzlePushable> pushables = new List<PuzzlePushable>();
        [SerializeField] private List<PuzzleBlocker> blockers = new List<PuzzleBlocker>();

        public static ScrapYardPuzzleController ActiveController { get; private set; }
        public float CellSize => Mathf.Max(0.01f, cellSize);
        public static bool HasActiveController => ActiveController != null;

        /// <summary>
        /// Destination cells of moves in progress. TryPush adds them and NotifyMoveCompleted
        /// removes them, so two boxes cannot pick the same free cell while both are still
        /// travelling.
        /// </summary>
        private readonly HashSet<Vector2Int> _reservedCells = new HashSet<Vector2Int>();
        /// <summary>
        /// Union of all blocker cells, rebuilt by RebuildBlockerCache rather than queried live.
        /// </summary>
        private readonly HashSet<Vector2Int> _blockedCells = new HashSet<Vector2Int>();
        /// <summary>
        /// Scratch list reused for each blocker's cells to avoid allocating per rebuild.
        /// </summary>
        private readonly List<Vector2Int> _workingCells = new List<Vector2Int>();
        /// <summary>
        /// Queue and visited set for the exit search, cleared at the start of each HasWalkableExit
        /// call.
        /// </summary>
        private readonly Queue<Vector2Int> _exitSearchQueue = new Queue<Vector2Int>();
        private readonly HashSet<Vector2Int> _exitSearchVisited = new HashSet<Vector2Int>();
        private readonly List<RaycastHit2D> _exitProbeHits = new List<RaycastHit2D>();
        private const string RetryTutorialId = "SCRAPYARD_RETRY";
        private static readonly Vector2Int[] CardinalDirections =
        {
            Vector2Int.up,
            Vector2Int.right,
            Vector2Int.down,
            Vector2Int.left
        };
        private bool _isRefreshing;
        private TutorialPanelController _tutorialPanel;
        private float _nextExitCheck;
        /// <summary>
        /// A negative value means no blocked episode is running; otherwise it holds the Time.time
        /// when the player was first found without an exit.
        /// </summary>
        private float _blockedSince = -1f;
        /// <summary>
        /// Limits the retry panel to one showing per blocked episode; it is cleared only when an
        /// exit reappears or the player leaves.
        /// </summary>
        private bool _helpShownForBlockedState;
        /// <summary>
        /// Runs in the editor when inspector values change, so the grid references keep pointing at
        /// children of this object.
        /// </summary>
        private void OnValidate()
        {
            ResolveGridReferences();
        }

        /// <summary>
        /// Grid references are resolved before blockers are cached, because GetOccupiedCells
        /// receives this controller and the cell mapping depends on the grid. Pushables are
        /// initialised last, once the lists are filled.
        /// </summary>
        private void Awake()
        {
            ResolveGridReferences();
            RefreshReferences();
            RebuildBlockerCache();
            InitializePushables();
        }

        private void Update()
        {
            // Runs first so the ActiveController test below sees this frame's claim.
            RefreshActiveState();
            UpdateBlockedExitHelp();

            if (ActiveController != this || !FuryInput.WasPressed(FuryInputAction.ResetPuzzle))
            {
                return;
            }

            TryRequestRefresh();
        }

        private void OnDisable()
        {
            HideRetryHelp();
            if (ActiveController == this)
            {
                ActiveController = null;
            }
        }

        [ContextMenu("Refresh References")]
        public void RefreshReferences()
        {
            // Clears and re-collects from children, including inactive ones. Pushables added
            // through RegisterPushable that are not children are dropped.
            pushables.Clear();
            blockers.Clear();

            pushables.AddRange(GetComponentsInChildren<PuzzlePushable>(true));
            blockers.AddRange(GetComponentsInChildren<PuzzleBlocker>(true));
        }

        [ContextMenu("Resolve Grid References")]
        public void ResolveGridReferences()
        {
            // The grid is searched again when it is unset or not under this transform; IsChildOf
            // also accepts this transform itself. gridOrigin then falls back to the grid's
            // transform.
            if (puzzleGrid == null || !puzzleGrid.transform.IsChildOf(transform))
            {
                puzzleGrid = GetComponentInChildren<Grid>(true);
            }

            if (puzzleGrid != null && (gridOrigin == null || !gridOrigin.IsChildOf(transform)))
            {
                gridOrigin = puzzleGrid.transform;
            }
        }

        [ContextMenu("Reset Puzzle")]
        public void ResetPuzzle()
        {
            // Reservations are cleared first, so a box stopped mid-move cannot leave its target
            // cell locked after the reset.
            _reservedCells.Clear();
            _blockedSince = -1f;
            _helpShownForBlockedState = false;
            RebuildBlockerCache();

            for (int i = 0; i < pushables.Count; i++)
            {
                if (pushables[i] == null)
                {
                    continue;
                }

                pushables[i].ResetToInitialState();
            }
        }

        /// <summary>
        /// Returns false when no controller currently holds the active slot.
        /// </summary>
        public static bool TryRefreshActivePuzzle()
        {
            return ActiveController != null && ActiveController.TryRequestRefresh();
        }

        /// <summary>
        /// Refused while a refresh is already running, when no player exists, when the player is
        /// outside the bounds, or when no reset point is set. The retry panel is hidden before the
        /// coroutine starts.
        /// </summary>
        public bool TryRequestRefresh()
        {
            if (_isRefreshing)
            {
                return false;
            }

            Character player = GetPlayerCharacter();
            if (!CanRefreshPlayer(player))
            {
                return false;
            }

            HideRetryHelp();
            StartCoroutine(RefreshRoutine(player));
            return true;
        }

        /// <summary>
        /// The same bounds test as a refresh, but without requiring a reset point.
        /// </summary>
        public bool IsPlayerInsideRefreshBounds()
        {
            return CanRefreshPlayer(GetPlayerCharacter(), false);
        }

        public void RebuildBlockerCache()
        {
            _blockedCells.Clear();

            // Cells shared by several blockers collapse into one set entry.
            for (int i = 0; i < blockers.Count; i++)
            {
                PuzzleBlocker blocker = blockers[i];
                if (blocker == null)
                {
                    continue;
                }

                blocker.GetOccupiedCells(this, _workingCells);
                for (int j = 0; j < _workingCells.Count; j++)
                {
                    _blockedCells.Add(_workingCells[j]);
                }
            }
        }

        public void RegisterPushable(PuzzlePushable pushable)
        {
            if (pushable == null)
            {
                return;
            }

            if (!pushables.Contains(pushable))
            {
                pushables.Add(pushable);
            }

            // Initialize runs even when the box was already listed.
            pushable.Initialize(this);
        }

        public void UnregisterPushable(PuzzlePushable pushable)
        {
            if (pushable == null)
            {
                return;
            }

            pushables.Remove(pushable);
            _reservedCells.Remove(pushable.CurrentCell);
        }

        /// <summary>
        /// The direction must be exactly one cardinal step because |x|+|y| must equal 1. For
        /// example, (0,-1) gives 1 and passes, while (1,1) and (2,0) both give 2 and fail. The box
        /// must also be registered, active and not already moving.
        /// </summary>
        public bool TryPush(PuzzlePushable pushable, Vector2Int direction)
        {
            if (_isRefreshing || pushable == null || !pushable.isActiveAndEnabled || !pushables.Contains(pushable))
            {
                return false;
            }

            if (Mathf.Abs(direction.x) + Mathf.Abs(direction.y) != 1 || pushable.IsMoving)
            {
                return false;
            }

            Vector2Int targetCell = pushable.CurrentCell + direction;
            // The pushed box is passed as ignoredPushable so its own current cell does not block
            // the check.
            if (!CanOccupyCell(targetCell, pushable))
            {
                return false;
            }

            // The target is reserved before the move starts, so a second push toward the same cell
            // in this frame fails.
            _reservedCells.Add(targetCell);
            pushable.BeginMove(targetCell);
            return true;
        }

        /// <summary>
        /// hitThisSwing stores instance IDs, so one swing pushes each box at most once even if the
        /// caller invokes this on several frames with the same set. Returns true if any box
        /// accepted its push.
        /// </summary>
        public bool TryHitPushables(Vector2 center, Vector2 size, Vector2 direction, HashSet<int> hitThisSwing)
        {
            if (_isRefreshing || hitThisSwing == null)
            {
                return false;
            }

            bool hitAny = false;
            foreach (PuzzlePushable pushable in pushables)
            {
                if (pushable == null || !pushable.isActiveAndEnabled || !pushable.IntersectsAttack(center, size))
                {
                    continue;
                }
                if (!hitThisSwing.Add(pushable.GetInstanceID()))
                {
                    continue;
                }

                hitAny |= pushable.TryPushFromAttack(direction);
            }
            return hitAny;
        }

        public void NotifyMoveCompleted(PuzzlePushable pushable, Vector2Int previousCell, Vector2Int newCell)
        {
            // Only the reservation is released; from then on, occupancy of the new cell comes from
            // the box's CurrentCell.
            _reservedCells.Remove(newCell);
        }

        /// <summary>
        /// Unlike TryPush, this accepts any non-zero offset, including diagonal or multi-cell
        /// steps.
        /// </summary>
        public bool HasFreeAdjacentCell(PuzzlePushable pushable, Vector2Int direction)
        {
            if (pushable == null || direction == Vector2Int.zero)
            {
                return false;
            }

            Vector2Int targetCell = pushable.CurrentCell + direction;
            return CanOccupyCell(targetCell, pushable);
        }

        /// <summary>
        /// A cell is refused when it is out of bounds, blocked, reserved, or the current cell of
        /// any active box other than ignoredPushable. Null and disabled boxes never occupy a cell.
        /// </summary>
        public bool CanOccupyCell(Vector2Int cell, PuzzlePushable ignoredPushable = null)
        {
            if (!IsCellWithinBounds(cell))
            {
                return false;
            }

            if (_blockedCells.Contains(cell) || _reservedCells.Contains(cell))
            {
                return false;
            }

            for (int i = 0; i < pushables.Count; i++)
            {
                PuzzlePushable pushable = pushables[i];
                if (pushable == null || !pushable.isActiveAndEnabled || pushable == ignoredPushable)
                {
                    continue;
                }

                if (pushable.CurrentCell == cell)
                {
                    return false;
                }
            }

            return true;
        }

        public bool IsCellWithinBounds(Vector2Int cell)
        {
            if (puzzleBounds == null)
            {
                return true;
            }

            // Only the cell's centre is tested, so a cell whose centre lies just outside the
            // collider counts as out of bounds even if it is mostly inside.
            Vector3 worldPosition = CellToWorld(cell);
            return puzzleBounds.OverlapPoint(worldPosition);
        }

        public Vector2Int WorldToCell(Vector3 worldPosition)
        {
            Grid activeGrid = GetActiveGrid();
            if (activeGrid != null)
            {
                Vector3Int gridCell = activeGrid.WorldToCell(worldPosition);
                return new Vector2Int(gridCell.x, gridCell.y);
            }

            // Fallback mapping floors the offset divided by the cell size. With origin (0,0) and
            // size 1, world (2.7, -0.3) gives cell (2, -1).
            Vector3 localPosition = worldPosition - GetGridOriginWorldPosition();
            int x = Mathf.FloorToInt(localPosition.x / CellSize);
            int y = Mathf.FloorToInt(localPosition.y / CellSize);
            return new Vector2Int(x, y);
        }

        public Vector3 CellToWorld(Vector2Int cell)
        {
            Grid activeGrid = GetActiveGrid();
            if (activeGrid != null)
            {
                return activeGrid.GetCellCenterWorld(new Vector3Int(cell.x, cell.y, 0));
            }

            // Fallback returns the cell centre. Cell (2, -1) with origin (0,0) and size 1 gives
            // (2.5, -0.5), which WorldToCell maps back to (2, -1).
            Vector3 origin = GetGridOriginWorldPosition();
            float x = origin.x + (cell.x + 0.5f) * CellSize;
            float y = origin.y + (cell.y + 0.5f) * CellSize;
            return new Vector3(x, y, origin.z);
        }

        public Vector3 SnapWorldToCell(Vector3 worldPosition)
        {
            Vector2Int cell = WorldToCell(worldPosition);
            Vector3 snapped = CellToWorld(cell);
            // Keeps the caller's z instead of the grid or origin z.
            snapped.z = worldPosition.z;
            return snapped;
        }

        private void InitializePushables()
        {
            for (int i = 0; i < pushables.Count; i++)
            {
                if (pushables[i] == null)
                {
                    continue;
                }

                pushables[i].Initialize(this);
            }
        }

        public Vector3 GetGridOriginWorldPosition()
        {
            // Priority is the bounds' lower-left corner when the flag is set, then gridOrigin,
            // then this object's position. In the first case z comes from this transform.
            if (useBoundsMinAsGridOrigin && puzzleBounds != null)
            {
                Bounds bounds = puzzleBounds.bounds;
                return new Vector3(bounds.min.x, bounds.min.y, transform.position.z);
            }

            if (gridOrigin != null)
            {
                return gridOrigin.position;
            }

            return transform.position;
        }
        private void UpdateBlockedExitHelp()
        {
            // Throttled by _nextExitCheck; the next check is scheduled before any early return
            // below.
            if (_isRefreshing || Time.time < _nextExitCheck)
            {
                return;
            }

            _nextExitCheck = Time.time + exitCheckInterval;
            Character player = GetPlayerCharacter();
            // Leaving the puzzle or losing the active slot ends the blocked episode and hides the
            // panel.
            if (ActiveController != this || !CanRefreshPlayer(player))
            {
                _blockedSince = -1f;
                _helpShownForBlockedState = false;
                HideRetryHelp();
                return;
            }

            // Returning here leaves _blockedSince untouched, so time spent with boxes moving,
            // paused, in a non-normal condition or in a conversation still counts toward the
            // delay.
            if (_reservedCells.Count > 0 || Time.timeScale <= 0f || player.ConditionState.CurrentState != CharacterStates.CharacterConditions.Normal || DialogueManager.isConversationActive)
            {
                return;
            }

            Character roomPlayer = player;
            Collider2D playerCollider = roomPlayer.GetComponent<Collider2D>();
            // The search starts from the collider's bounds centre when the player has a collider,
            // otherwise from the transform position.
            Vector3 playerPosition = playerCollider != null ? playerCollider.bounds.center : roomPlayer.transform.position;

            if (HasWalkableExit(playerPosition))
            {
                _blockedSince = -1f;
                _helpShownForBlockedState = false;
                HideRetryHelp();
                return;
            }

            if (_blockedSince < 0f)
            {
                _blockedSince = Time.time;
            }

            if (_helpShownForBlockedState || Time.time - _blockedSince < blockedExitHelpDelay)
            {
                return;
            }

            if (_tutorialPanel == null)
            {
                _tutorialPanel = FindFirstObjectByType<TutorialPanelController>();
            }

            if (_tutorialPanel == null || _tutorialPanel.IsShowing)
            {
                return;
            }

            // The flag takes the panel's return value, so if the panel declines, the next check
            // tries again. The button callback requests the same refresh as the reset input.
            _helpShownForBlockedState = _tutorialPanel.ShowActionTutorial(
                RetryTutorialId,
                "¿Sin salida?",
                "Las cajas bloquean el paso. Puedes reiniciar el rompecabezas y volver a intentarlo.",
                "Golpea las cajas con tu arma básica: cada golpe las mueve una casilla.",
                "Volver a intentar",
                retryButtonSprite,
                () => TryRequestRefresh());
        }

        /// <summary>
        /// Hides the panel only while it shows this puzzle's retry tutorial, leaving other
        /// tutorials alone.
        /// </summary>
        private void HideRetryHelp()
        {
            if (_tutorialPanel != null && _tutorialPanel.CurrentTutorialId == RetryTutorialId)
            {
                _tutorialPanel.Hide();
            }
        }
        /// <summary>
        /// Breadth-first search from the player's cell that returns true as soon as a step to an
        /// out-of-bounds cell is clear. It also returns true when there is no bounds collider or
        /// the start cell itself is not free, for example when it is reserved or holds a box.
        /// Out-of-bounds cells are never enqueued, so the search only walks cells whose centres lie
        /// inside the collider.
        /// </summary>
        public bool HasWalkableExit(Vector3 playerPosition)
        {
            if (puzzleBounds == null)
            {
                return true;
            }

            Vector2Int startCell = WorldToCell(playerPosition);
            if (!CanOccupyCell(startCell))
            {
                return true;
            }

            _exitSearchQueue.Clear();
            _exitSearchVisited.Clear();
            _exitSearchQueue.Enqueue(startCell);
            _exitSearchVisited.Add(startCell);
            // Pushes transform changes to physics so the circle casts below see boxes at their
            // current positions.
            Physics2D.SyncTransforms();

            while (_exitSearchQueue.Count > 0)
            {
                Vector2Int cell = _exitSearchQueue.Dequeue();
                foreach (Vector2Int direction in CardinalDirections)
                {
                    Vector2Int neighbor = cell + direction;
                    if (_exitSearchVisited.Contains(neighbor))
                    {
                        continue;
                    }

                    bool inBounds = IsCellWithinBounds(neighbor);
                    // An out-of-bounds neighbour skips the occupancy check, since CanOccupyCell
                    // would always refuse it, and goes straight to the edge test.
                    if (inBounds && !CanOccupyCell(neighbor))
                    {
                        continue;
                    }
                    if (!IsWalkingEdgeClear(CellToWorld(cell), CellToWorld(neighbor)))
                    {
                        continue;
                    }
                    if (!inBounds)
                    {
                        return true;
                    }
                    _exitSearchVisited.Add(neighbor);
                    _exitSearchQueue.Enqueue(neighbor);
                }
            }

            return false;
        }

        /// <summary>
        /// Casts a circle of exitProbeRadius from one cell centre to the next against non-trigger
        /// colliders in exitObstacleMask. From (0.5,0.5) to (1.5,0.5), the direction is (1,0) and
        /// the distance is 1. Hits on the bounds collider or on anything under a Character are
        /// ignored; any other hit blocks the step.
        /// </summary>
        private bool IsWalkingEdgeClear(Vector2 from, Vector2 to)
        {
            Vector2 edge = to - from;
            ContactFilter2D filter = new ContactFilter2D
            {
                useLayerMask = true,
                layerMask = exitObstacleMask,
                useTriggers = false
            };

            _exitProbeHits.Clear();
            Physics2D.CircleCast(from, exitProbeRadius, edge.normalized, filter, _exitProbeHits, edge.magnitude);
            foreach (RaycastHit2D hit in _exitProbeHits)
            {
                if (hit.collider == null || hit.collider == puzzleBounds)
                {
                    continue;
                }
                if (hit.collider.GetComponentInParent<Character>() == null)
                {
                    return false;
                }
            }
            return true;
        }
        /// <summary>
        /// While refreshing, the claim is kept even though the teleport moves the player. Otherwise
        /// the slot is claimed whenever the player is in bounds, with no reset point needed, and
        /// released only if this controller holds it, so another controller's claim survives.
        /// </summary>
        private void RefreshActiveState()
        {
            if (_isRefreshing)
            {
                ActiveController = this;
                return;
            }

            Character player = GetPlayerCharacter();
            if (CanRefreshPlayer(player, false))
            {
                ActiveController = this;
                return;
            }

            if (ActiveController == this)
            {
                ActiveController = null;
            }
        }

        /// <summary>
        /// Uses the first player in the level manager's list, or null when there is none.
        /// </summary>
        private Character GetPlayerCharacter()
        {
            if (LevelManager.Instance == null || LevelManager.Instance.Players == null || LevelManager.Instance.Players.Count == 0)
            {
                return null;
            }

            return LevelManager.Instance.Players[0];
        }

        private bool CanRefreshPlayer(Character player, bool requireResetPoint = true)
        {
            if (player == null || puzzleBounds == null)
            {
                return false;
            }

            if (requireResetPoint && playerResetPoint == null)
            {
                return false;
            }

            // Tests the transform position, not the collider centre used by the exit search.
            return puzzleBounds.OverlapPoint(player.transform.position);
        }

        /// <summary>
        /// The player stays frozen and _isRefreshing stays set for the whole sequence. The board
        /// reset and the teleport happen only after the fade to black has finished waiting.
        /// </summary>
        private IEnumerator RefreshRoutine(Character player)
        {
            _isRefreshing = true;
            ActiveController = this;
            player.Freeze();

            if (fadeToBlackDuration > 0f)
            {
                MMFadeInEvent.Trigger(fadeToBlackDuration, fadeTween, fadeFaderId, fadeIgnoresTimescale, player.transform.position);
                yield return WaitForFadeDuration(fadeToBlackDuration);
            }

            ResetPuzzle();
            TeleportPlayer(player);

            if (fadeHoldDuration > 0f)
            {
                yield return WaitForFadeDuration(fadeHoldDuration);
            }

            if (fadeFromBlackDuration > 0f)
            {
                MMFadeOutEvent.Trigger(fadeFromBlackDuration, fadeTween, fadeFaderId, fadeIgnoresTimescale, player.transform.position);
                yield return WaitForFadeDuration(fadeFromBlackDuration);
            }

            player.UnFreeze();
            // Once the player is unfrozen, the camera is re-targeted to the player and told to
            // follow and refresh its position after the teleport.
            MMCameraEvent.Trigger(MMCameraEventTypes.SetTargetCharacter, player);
            MMCameraEvent.Trigger(MMCameraEventTypes.StartFollowing);
            MMCameraEvent.Trigger(MMCameraEventTypes.RefreshPosition);
            MMCameraEvent.Trigger(MMCameraEventTypes.RefreshAutoFocus);
            _isRefreshing = false;
        }

        private void TeleportPlayer(Character player)
        {
            if (player == null || playerResetPoint == null)
            {
                return;
            }

            // If the reset point carries a teleporter, the player and every transform holding one
            // of its colliders are added to its ignore list, so arriving there does not trigger
            // it.
            Teleporter resetTeleporter = playerResetPoint.GetComponent<Teleporter>();
            if (resetTeleporter != null)
            {
                resetTeleporter.AddToIgnoreList(player.transform);
                foreach (Collider2D collider in player.GetComponentsInChildren<Collider2D>())
                {
                    resetTeleporter.AddToIgnoreList(collider.transform);
                }
            }

            Vector3 destination = playerResetPoint.position;
            destination.z = player.transform.position.z;

            Rigidbody2D body = player.GetComponent<Rigidbody2D>();
            if (body == null)
            {
                body = player.GetComponentInParent<Rigidbody2D>();
            }

            // Velocity is zeroed and the body moved directly, so no leftover motion carries the
            // player away from the reset point.
            if (body != null)
            {
                body.linearVelocity = Vector2.zero;
                body.angularVelocity = 0f;
                body.position = destination;
            }

            player.transform.position = destination;
            // The transform is set as well, then synced, so physics queries in the same frame see
            // the new position.
            Physics2D.SyncTransforms();
        }

        private IEnumerator WaitForFadeDuration(float duration)
        {
            if (duration <= 0f)
            {
                yield break;
            }

            // Waits in real time when the fade ignores time scale, so the wait matches the fade's
            // clock.
            if (fadeIgnoresTimescale)
            {
                yield return new WaitForSecondsRealtime(duration);
                yield break;
            }

            yield return new WaitForSeconds(duration);
        }

        /// <summary>
        /// Order is the assigned grid, then any child Grid, then a Grid on gridOrigin, otherwise
        /// null, which selects the arithmetic fallback.
        /// </summary>
        private Grid GetActiveGrid()
        {
            if (puzzleGrid != null)
            {
                return puzzleGrid;
            }

            Grid childGrid = GetComponentInChildren<Grid>(true);
            if (childGrid != null)
            {
                return childGrid;
            }

            if (gridOrigin != null)
            {
                return gridOrigin.GetComponent<Grid>();
            }

            return null;
        }

        public DebugCellState GetDebugCellState(Vector2Int cell)
        {
            if (!IsCellWithinBounds(cell))
            {
                return DebugCellState.OutOfBounds;
            }

            if (_blockedCells.Contains(cell))
            {
                return DebugCellState.Blocked;
            }

            if (_reservedCells.Contains(cell))
            {
                return DebugCellState.Reserved;
            }

            // Unlike CanOccupyCell, this also counts disabled boxes as occupying their cell.
            for (int i = 0; i < pushables.Count; i++)
            {
                if (pushables[i] != null && pushables[i].CurrentCell == cell)
                {
                    return DebugCellState.OccupiedByPushable;
                }
            }

            return DebugCellState.Free;
        }

        public Bounds GetDebugBounds()
        {
            if (puzzleBounds != null)
            {
                return puzzleBounds.bounds;
            }

            Vector3 center = transform.position;
            // Without a bounds collider, a 10 by 10 box centred on this object stands in for
            // drawing.
            return new Bounds(center, new Vector3(10f, 10f, 0f));
        }
    }
}
