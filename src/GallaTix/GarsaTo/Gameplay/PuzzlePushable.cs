/*
 * A block that sits on a puzzle grid and moves exactly one cell when an attack pushes it. An
 * attack direction is snapped to a single cardinal step and passed to the parent
 * ScrapYardPuzzleController's TryPush, which decides whether the move is allowed. BeginMove then
 * runs a coroutine that slides the block over moveDuration while flashing its sprites, and reports
 * the finished move back to the controller. CurrentCell changes only when a move finishes or on
 * reset, and IsMoving plus a short cooldown block any push made in between.
 */
using MoreMountains.Feedbacks;
using UnityEngine;

namespace GallaTix.GarsaTo.Gameplay
{
    [RequireComponent(typeof(Rigidbody2D))]
    public class PuzzlePushable : MonoBehaviour
    {
        [SerializeField]
        private MMFeedbacks moveFeedback;

        [Header("Attack Push")]
        [SerializeField]
        [HideInInspector]
        private bool onlyRespondToPlayerCollisions = true;
        /// <summary>
        /// Largest allowed gap between the absolute x and y of an attack direction before it counts
        /// as too diagonal to push.
        /// </summary>
        [SerializeField]
        private float directionDeadZone = 0.1f;
        /// <summary>
        /// Attack directions shorter than this are ignored; the check compares squared lengths.
        /// </summary>
        [SerializeField]
        private float minimumDirectionMagnitude = 0.15f;
        /// <summary>
        /// Seconds after a finished move before TryPushFromAttack accepts another push.
        /// </summary>
        [SerializeField]
        private float pushCooldown = 0.08f;
        [SerializeField]
        [HideInInspector]
        private float sideDecisionBias = 0.2f;

        [Header("Move Feedback")]
        [SerializeField]
        [Min(0.01f)]
        private float moveDuration = 0.16f;
        [SerializeField]
        private Color moveFlashColor = new Color(1f, 0.8f, 0.35f, 1f);

        [Header("Debug")]
        [SerializeField]
        private bool snapToGridOnInitialize = true;

        private ScrapYardPuzzleController _controller;
        private Rigidbody2D _rigidbody2D;
        private Collider2D[] _colliders;
        private SpriteRenderer[] _sprites;
        private Color[] _spriteColors;
        private Coroutine _moveRoutine;
        /// <summary>
        /// Remembered so that a move cut short by ResetToInitialState can still be reported with
        /// its target.
        /// </summary>
        private Vector2Int _moveTargetCell;
        /// <summary>
        /// Ensures InitialCell is captured only on the first Initialize, so later calls cannot move
        /// the reset point.
        /// </summary>
        private bool _initialized;
        private float _nextAllowedPushTime;

        public Vector2Int InitialCell { get; private set; }
        public Vector2Int CurrentCell { get; private set; }
        public bool IsMoving { get; private set; }

        private void Awake()
        {
            CacheReferences();
        }

        private void OnEnable()
        {
            // Initialize may already have assigned the controller; otherwise the nearest one in
            // the parent hierarchy is used.
            if (_controller == null)
            {
                _controller = GetComponentInParent<ScrapYardPuzzleController>();
            }

            _controller?.RegisterPushable(this);
        }

        private void OnDisable()
        {
            // Reset runs before unregistering so that a move interrupted here is still reported to
            // the controller.
            ResetToInitialState();
            _controller?.UnregisterPushable(this);
        }

        public void Initialize(ScrapYardPuzzleController controller)
        {
            if (controller == null)
            {
                return;
            }

            CacheReferences();
            _controller = controller;
            // The cell comes from the current world position, so the block may be placed freely in
            // the scene before initialization.
            CurrentCell = _controller.WorldToCell(transform.position);

            if (!_initialized)
            {
                InitialCell = CurrentCell;
                _initialized = true;
            }

            if (snapToGridOnInitialize)
            {
                var snappedPosition = _controller.CellToWorld(CurrentCell);
                // Only x and y are snapped; the original z keeps sprite depth unchanged.
                snappedPosition.z = transform.position.z;
                transform.position = snappedPosition;

                if (_rigidbody2D != null)
                {
                    _rigidbody2D.position = snappedPosition;
                }
            }
        }

        public void ResetToInitialState()
        {
            CacheReferences();

            if (_moveRoutine != null)
            {
                StopCoroutine(_moveRoutine);
            }

            _moveRoutine = null;

            // An interrupted move is still reported as completed, with CurrentCell still holding
            // the start cell.
            if (IsMoving)
            {
                _controller?.NotifyMoveCompleted(this, CurrentCell, _moveTargetCell);
            }

            RestoreSpriteColors();
            IsMoving = false;
            CurrentCell = InitialCell;
            _nextAllowedPushTime = 0f;

            // Without a controller the state is reset but the block stays where it is, because
            // there is no grid to map InitialCell to world space.
            if (_controller == null)
            {
                return;
            }

            var target = _controller.CellToWorld(InitialCell);
            target.z = transform.position.z;
            transform.position = target;

            if (_rigidbody2D != null)
            {
                _rigidbody2D.position = target;
            }
        }

        public bool TryPushFromAttack(Vector2 attackDirection)
        {
            if (!isActiveAndEnabled || _controller == null || IsMoving || Time.time < _nextAllowedPushTime)
            {
                return false;
            }

            var pushDirection = SnapToCardinalDirection(attackDirection);

            if (pushDirection == Vector2Int.zero)
            {
                return false;
            }

            return _controller.TryPush(this, pushDirection);
        }

        public bool IntersectsAttack(Vector2 center, Vector2 size)
        {
            CacheReferences();

            // The depth of 100 keeps z differences from making the 2D overlap test fail.
            var attackBounds = new Bounds(center, new Vector3(size.x, size.y, 100f));

            foreach (var collider2D in _colliders)
            {
                // Disabled colliders and trigger colliders never count as hit.
                if (collider2D.enabled && !collider2D.isTrigger && attackBounds.Intersects(collider2D.bounds))
                {
                    return true;
                }
            }

            return false;
        }

        public void BeginMove(Vector2Int targetCell)
        {
            // The target must be one orthogonal step away. From (2,3) only (1,3), (3,3), (2,2) or
            // (2,4) pass; any other target is silently ignored.
            if (_controller == null || IsMoving || Mathf.Abs(targetCell.x - CurrentCell.x) + Mathf.Abs(targetCell.y - CurrentCell.y) != 1)
            {
                return;
            }

            _moveRoutine = StartCoroutine(MoveOneCell(targetCell));
        }

        private System.Collections.IEnumerator MoveOneCell(Vector2Int targetCell)
        {
            IsMoving = true;
            _moveTargetCell = targetCell;

            var previousCell = CurrentCell;
            var start = transform.position;
            var end = _controller.CellToWorld(targetCell);
            end.z = start.z;

            moveFeedback?.PlayFeedbacks(start, 1f);

            var elapsed = 0f;
            while (elapsed < moveDuration)
            {
                elapsed += Time.deltaTime;
                // The Max guard keeps the division safe, and Clamp01 stops the final frame from
                // overshooting.
                var normalized = Mathf.Clamp01(elapsed / Mathf.Max(0.01f, moveDuration));
                // This is a smoothstep ease: at normalized 0.25 it gives 0.0625 × 2.5 = 0.15625,
                // and at 0.5 it gives exactly 0.5.
                var eased = normalized * normalized * (3f - 2f * normalized);

                SetPosition(Vector3.Lerp(start, end, eased));

                for (var i = 0; i < _sprites.Length; i++)
                {
                    // The flash color fades linearly back to each sprite's stored original color.
                    _sprites[i].color = Color.Lerp(moveFlashColor, _spriteColors[i], normalized);
                }

                yield return null;
            }

            // The block finishes exactly on the target cell's world position, whatever the frame
            // timing was.
            SetPosition(end);
            RestoreSpriteColors();
            CurrentCell = targetCell;
            IsMoving = false;
            _moveRoutine = null;
            // The cooldown counts from when the move finishes, not from when it started.
            _nextAllowedPushTime = Time.time + pushCooldown;

            _controller.NotifyMoveCompleted(this, previousCell, targetCell);
        }

        private void SetPosition(Vector3 position)
        {
            // Velocities are cleared and transforms synced so that physics queries made this frame
            // see the new position.
            _rigidbody2D.linearVelocity = Vector2.zero;
            _rigidbody2D.angularVelocity = 0f;
            _rigidbody2D.position = position;
            transform.position = position;
            Physics2D.SyncTransforms();
        }

        private void RestoreSpriteColors()
        {
            if (_sprites == null)
            {
                return;
            }

            for (var i = 0; i < _sprites.Length; i++)
            {
                if (_sprites[i] != null)
                {
                    _sprites[i].color = _spriteColors[i];
                }
            }
        }

        private void CacheReferences()
        {
            // A null rigidbody marks the whole cache as empty, so colliders, sprites and original
            // colors are all gathered only once.
            if (_rigidbody2D == null)
            {
                _rigidbody2D = GetComponent<Rigidbody2D>();
                // Kinematic with frozen rotation, so the body moves only through SetPosition and
                // never by collisions.
                _rigidbody2D.bodyType = RigidbodyType2D.Kinematic;
                _rigidbody2D.constraints = RigidbodyConstraints2D.FreezeRotation;

                _colliders = GetComponentsInChildren<Collider2D>();
                _sprites = GetComponentsInChildren<SpriteRenderer>();
                _spriteColors = new Color[_sprites.Length];

                for (var i = 0; i < _sprites.Length; i++)
                {
                    _spriteColors[i] = _sprites[i].color;
                }
            }
        }

        private Vector2Int SnapToCardinalDirection(Vector2 direction)
        {
            // With the default 0.15, a direction of length 0.1 yields no push.
            if (direction.sqrMagnitude < minimumDirectionMagnitude * minimumDirectionMagnitude)
            {
                return Vector2Int.zero;
            }

            var absHorizontal = Mathf.Abs(direction.x);
            var absVertical = Mathf.Abs(direction.y);

            // Near-diagonal input is rejected: with the default 0.1, (0.6, 0.55) differs by 0.05
            // and gives zero, while (0.8, 0.3) gives right.
            if (Mathf.Abs(absHorizontal - absVertical) <= directionDeadZone)
            {
                return Vector2Int.zero;
            }

            if (absHorizontal > absVertical)
            {
                // An x of exactly zero cannot reach this branch; a non-negative x picks right.
                return direction.x >= 0f ? Vector2Int.right : Vector2Int.left;
            }

            return direction.y >= 0f ? Vector2Int.up : Vector2Int.down;
        }
    }
}
