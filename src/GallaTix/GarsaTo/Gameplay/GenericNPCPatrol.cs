/*
 * Moves the NPC between fixed world points built once in Start from Inspector offsets, using a
 * small state machine that Update dispatches each frame: Walking, the two pause states,
 * LookingAround and FocusingOnPlayer. Walking counts down to random stops and, on reaching a
 * point, calls AdvanceToNextPoint to pick the next index by cycle mode before pausing. A pause may
 * lead into a run of glances, then ResumeWalking, which rerolls the speed. Player detection, by
 * distance each frame or by triggers when detectionRadius is 0 or less, switches any state to
 * FocusingOnPlayer until the player leaves. All facing and animation go through the sibling
 * GenericNPCSetup, and the shared resumeAt time holds the NPC still after dialogue, modal UI or
 * the player leaving.
 */
using UnityEngine;

namespace GallaTix.GarsaTo.Gameplay
{
    /// <summary>
    /// Patrol behaviour for GenericNPC.
    /// Define a list of local patrol offsets from the NPC's starting position and the
    /// NPC cycles through them at the configured speed. Cycle modes allow
    /// looping back to the first point, walking back and forth, or walking the path once.
    /// 
    /// Randomized behaviour (all tunable per-NPC in the Inspector):
    /// - Random stops: pauses at random moments while walking (simulating distractions)
    /// - Look around: stands still and glances in different directions
    /// - Speed variation: each walk uses a slightly faster or slower speed than the base speed
    /// - Random reversal: occasionally turns back when reaching a waypoint
    /// </summary>
    [RequireComponent(typeof(GenericNPCSetup))]
    public class GenericNPCPatrol : MonoBehaviour
    {
        [Header("References")]
        [SerializeField] private GenericNPCSetup npcSetup;

        [Header("Patrol Settings")]
        [SerializeField] private bool enablePatrol = true;
        /// <summary>
        /// Base speed in world units per second; every walk leg multiplies it by a factor drawn
        /// from speedVariation, so 1 with (0.8, 1.2) gives 0.8 to 1.2 units per second.
        /// </summary>
        [SerializeField] private float patrolSpeed = 1f;
        [SerializeField] private PatrolCycleMode patrolCycle = PatrolCycleMode.BackAndForth;

        [Header("Patrol Path (offsets from starting position)")]
        [SerializeField] private Vector3[] patrolPoints;

        [Header("Randomized Behaviour")]
        [Tooltip("Chance to randomly stop while walking (checked every second). 0 = never, 1 = constant stops.")]
        [Range(0f, 1f)]
        [SerializeField] private float randomStopChance = 0.15f;

        [Tooltip("How long the NPC pauses when stopping randomly.")]
        [SerializeField] private Vector2 randomPauseDuration = new Vector2(1f, 3.5f);

        [Tooltip("How long the NPC pauses when reaching a patrol point.")]
        [SerializeField] private Vector2 waypointPauseDuration = new Vector2(0.5f, 2f);

        [Tooltip("Chance to look around during a pause. 0 = never, 1 = always.")]
        [Range(0f, 1f)]
        [SerializeField] private float lookAroundChance = 0.6f;

        [Tooltip("How many times the NPC glances in different directions during a look-around.")]
        [SerializeField] private Vector2Int lookAroundGlances = new Vector2Int(1, 3);

        [Tooltip("Duration of each glance direction.")]
        [SerializeField] private Vector2 glanceDuration = new Vector2(0.4f, 1.2f);

        [Tooltip("Chance to reverse patrol direction when reaching a waypoint (only BackAndForth/Loop).")]
        [Range(0f, 1f)]
        [SerializeField] private float reverseChance = 0.1f;

        [Tooltip("Speed variation range. Actual speed = patrolSpeed * Random(min, max).")]
        [SerializeField] private Vector2 speedVariation = new Vector2(0.8f, 1.2f);

        [Header("Interaction-safe patrol (opt-in)")]
        [SerializeField, Min(0f)] private float resumeRadiusPadding;
        /// <summary>
        /// Seconds the NPC keeps standing still after gameplay UI closes or the player walks out of
        /// range.
        /// </summary>
        [SerializeField, Min(0f)] private float resumeDelay;
        [SerializeField] private bool pauseForGameplayUI;
        [SerializeField] private bool avoidObstacles;
        /// <summary>
        /// ~0 sets every bit, so obstacle casts consider all layers until narrowed in the
        /// Inspector.
        /// </summary>
        [SerializeField] private LayerMask obstacleLayers = ~0;
        private Collider2D bodyCollider;
        /// <summary>
        /// Reused buffer for the body collider cast; a cast that fills all 32 slots is treated as
        /// blocked.
        /// </summary>
        private readonly RaycastHit2D[] movementHits = new RaycastHit2D[32];
        /// <summary>
        /// Time.time before which Update only idles the animator and skips the state machine.
        /// </summary>
        private float resumeAt;

        [Header("Runtime (read-only)")]
        [SerializeField] private int currentPointIndex;
        [SerializeField] private int direction = 1; // 1 forward, -1 backward

        [SerializeField] private PatrolState state = PatrolState.Walking;

        [Header("Player Detection")]
        [Tooltip("Tag used to identify the player.")]
        [SerializeField] private string playerTag = "Player";
        [Tooltip("Detection radius around the NPC. Uses a trigger check via OnTriggerEnter2D/Exit2D on a child collider, or set this > 0 to use distance-based detection.")]
        [SerializeField] private float detectionRadius = 3f;

        [Header("Gizmo Settings")]
        [SerializeField] private Color pathColor = Color.cyan;
        [SerializeField] private Color pointColor = Color.yellow;
        [SerializeField] private Color activePointColor = Color.green;
        [SerializeField] private float pointRadius = 0.2f;

        /// <summary>
        /// Stays null when Start disables the component, and Update uses that null as its signal to
        /// do nothing.
        /// </summary>
        private Vector3[] worldPatrolPoints;
        private Vector3 startPosition;
        private float currentSpeed;
        /// <summary>
        /// Shared countdown: pause length in the pause states and the current glance length in
        /// LookingAround, since only one state reads it at a time.
        /// </summary>
        private float stateTimer;
        /// <summary>
        /// Seconds until the next random-stop roll while walking.
        /// </summary>
        private float randomStopTimer;
        private int glancesRemaining;

        private static readonly Vector2[] LookDirections = new Vector2[]
        {
            Vector2.down, Vector2.up, Vector2.left, Vector2.right
        };

        private enum PatrolState
        {
            Walking,
            PausedAtWaypoint,
            PausedRandom,
            LookingAround,
            FocusingOnPlayer
        }

        private Transform playerTransform;
        private PatrolState stateBeforePlayer;
        private bool playerInRange;

        private void Awake()
        {
            if (npcSetup == null)
            {
                npcSetup = GetComponent<GenericNPCSetup>();
            }
            // The first non-trigger Collider2D on this GameObject becomes the body for obstacle
            // casts, so a detection trigger on the same object is never cast along the path.
            foreach (var col in GetComponents<Collider2D>())
            {
                if (!col.isTrigger) { bodyCollider = col; break; }
            }
        }

        private void Start()
        {
            // A path needs at least two points to move between; otherwise the component turns
            // itself off and worldPatrolPoints stays null.
            if (!enablePatrol || patrolPoints == null || patrolPoints.Length < 2)
            {
                enabled = false;
                return;
            }

            // Snapshot starting position as patrol origin
            startPosition = transform.position;
            worldPatrolPoints = new Vector3[patrolPoints.Length];
            for (int i = 0; i < patrolPoints.Length; i++)
            {
                // Offsets are fixed to the position at Start, so the path does not travel with the
                // NPC; a start of (5, 2, 0) and an offset of (2, 0, 0) give a world point of (7,
                // 2, 0).
                worldPatrolPoints[i] = startPosition + patrolPoints[i];
            }

            // Start at the first point, with a randomised speed and stop timer so NPCs desync
            currentPointIndex = 0;
            direction = 1;
            currentSpeed = patrolSpeed * Random.Range(speedVariation.x, speedVariation.y);
            // The first roll comes after 0.5 to 2 seconds, while later rolls use 0.8 to 2 seconds.
            randomStopTimer = Random.Range(0.5f, 2f);

            // Start walking immediately
            state = PatrolState.Walking;
        }

        private void Update()
        {
            if (worldPatrolPoints == null) return;

            // The distance check runs before the UI and resume holds, so focus on the player can
            // begin or end even while dialogue is open.
            if (detectionRadius > 0f)
            {
                CheckPlayerDistance();
            }

            if (pauseForGameplayUI &&
                (PixelCrushers.DialogueSystem.DialogueManager.isConversationActive ||
                 ModalGameplayUI.IsActive))
            {
                // This is pushed forward on every frame the UI stays open, so walking restarts
                // only resumeDelay seconds after it closes.
                resumeAt = Time.time + resumeDelay;
                npcSetup.UpdateAnimatorDirection(Vector2.zero);
                return;
            }

            if (Time.time < resumeAt)
            {
                npcSetup.UpdateAnimatorDirection(Vector2.zero);
                return;
            }

            switch (state)
            {
                case PatrolState.Walking:
                    UpdateWalking();
                    break;
                case PatrolState.PausedAtWaypoint:
                case PatrolState.PausedRandom:
                    UpdatePaused();
                    break;
                case PatrolState.LookingAround:
                    UpdateLookingAround();
                    break;
                case PatrolState.FocusingOnPlayer:
                    UpdateFocusingOnPlayer();
                    break;
            }
        }

        /// <summary>
        /// One walking frame: a random-stop roll, an optional obstacle cast, then either snapping
        /// onto the target point and advancing, or moving one step toward it.
        /// </summary>
        private void UpdateWalking()
        {
            // Random stop while walking
            randomStopTimer -= Time.deltaTime;
            if (randomStopTimer <= 0f)
            {
                // The timer resets whether or not the stop happens, so randomStopChance is rolled
                // about once every 0.8 to 2 seconds of walking.
                randomStopTimer = Random.Range(0.8f, 2f);
                if (Random.value < randomStopChance)
                {
                    StartPause(PatrolState.PausedRandom, randomPauseDuration);
                    return;
                }
            }

            Vector3 target = worldPatrolPoints[currentPointIndex];
            Vector3 toTarget = target - transform.position;
            float step = currentSpeed * Time.deltaTime;

            // Check obstacles along the path: if something other than our own
            // colliders is in the way, pause briefly instead of walking into it.
            if (avoidObstacles && bodyCollider != null && toTarget.sqrMagnitude > 0.0001f)
            {
                var hitFilter = new ContactFilter2D { useTriggers = false };
                hitFilter.SetLayerMask(obstacleLayers);
                // Casts the body only as far as this frame's move plus a 0.05 margin; with step
                // 0.02 and 1 unit left, the cast distance is 0.07.
                int hits = bodyCollider.Cast(toTarget.normalized, hitFilter, movementHits, Mathf.Min(step, toTarget.magnitude) + 0.05f);
                bool blocked = hits == movementHits.Length;
                for (int i = 0; i < hits; i++)
                {
                    // Hits on this NPC's own transform or its children are ignored; any other hit
                    // blocks the move.
                    if (movementHits[i].collider != null &&
                        !movementHits[i].collider.transform.IsChildOf(transform)) blocked = true;
                }
                if (blocked)
                {
                    // Uses a short fixed pause range; when walking resumes, the cast runs again,
                    // so a lasting obstacle keeps the NPC cycling through pauses.
                    StartPause(PatrolState.PausedRandom, new Vector2(0.8f, 1.4f));
                    return;
                }
            }

            // Within one step of the point, the NPC snaps onto it instead of stepping past it, so
            // it can never overshoot and oscillate.
            if (toTarget.sqrMagnitude <= step * step)
            {
                transform.position = target;
                AdvanceToNextPoint();

                // Pause at the waypoint unless AdvanceToNextPoint already ended the patrol.
                if (state == PatrolState.Walking)
                {
                    StartPause(PatrolState.PausedAtWaypoint, waypointPauseDuration);
                }
            }
            else
            {
                Vector2 moveDir = (Vector2)toTarget.normalized;
                transform.position += (Vector3)(moveDir * step);
                npcSetup.UpdateAnimatorDirection(moveDir);
            }
        }

        /// <summary>
        /// Enters a pause state with a random length and sets the animator to idle through a zero
        /// direction.
        /// </summary>
        private void StartPause(PatrolState pauseType, Vector2 durationRange)
        {
            state = pauseType;
            // The float overload of Random.Range includes both ends, so (0.5, 2) can yield exactly
            // 2.
            stateTimer = Random.Range(durationRange.x, durationRange.y);
            npcSetup.UpdateAnimatorDirection(Vector2.zero);
        }

        /// <summary>
        /// Serves both pause kinds; when the timer runs out, lookAroundChance picks between a
        /// glance sequence and walking again.
        /// </summary>
        private void UpdatePaused()
        {
            stateTimer -= Time.deltaTime;
            if (stateTimer <= 0f)
            {
                // After the main pause ends, decide: look around or resume walking
                if (Random.value < lookAroundChance)
                {
                    StartLookingAround();
                }
                else
                {
                    ResumeWalking();
                }
            }
        }

        private void StartLookingAround()
        {
            state = PatrolState.LookingAround;
            // The int overload of Random.Range excludes its maximum, hence the +1; (1, 3) gives 1,
            // 2 or 3 glances.
            glancesRemaining = Random.Range(lookAroundGlances.x, lookAroundGlances.y + 1);
            GlanceInRandomDirection();
        }

        private void GlanceInRandomDirection()
        {
            Vector2 glanceDir = LookDirections[Random.Range(0, LookDirections.Length)];
            npcSetup.SetFacingDirection(glanceDir.x);

            // Also drive the animator so the NPC visually faces that direction
            var anim = npcSetup.GetComponentInChildren<Animator>();
            if (anim != null)
            {
                anim.SetBool("IsMoving", false);
                anim.SetFloat("DirectionX", glanceDir.x);
                anim.SetFloat("DirectionY", glanceDir.y);
            }

            stateTimer = Random.Range(glanceDuration.x, glanceDuration.y);
        }

        private void UpdateLookingAround()
        {
            stateTimer -= Time.deltaTime;
            if (stateTimer <= 0f)
            {
                // The glance that just ended is counted here, so a count of 1 gives one glance and
                // then walking.
                glancesRemaining--;
                if (glancesRemaining > 0)
                {
                    GlanceInRandomDirection();
                }
                else
                {
                    ResumeWalking();
                }
            }
        }

        /// <summary>
        /// Every return to walking rerolls the speed factor and the stop timer, so consecutive legs
        /// differ.
        /// </summary>
        private void ResumeWalking()
        {
            state = PatrolState.Walking;
            currentSpeed = patrolSpeed * Random.Range(speedVariation.x, speedVariation.y);
            randomStopTimer = Random.Range(0.8f, 2f);
        }

        /// <summary>
        /// Called only after the NPC has snapped onto the current point; it picks the next index
        /// and may reverse direction first.
        /// </summary>
        private void AdvanceToNextPoint()
        {
            // Random direction reversal (only applies to modes with a back direction)
            if (Random.value < reverseChance && patrolCycle != PatrolCycleMode.OnlyOnce)
            {
                // A reversal at the start of a BackAndForth path is corrected below: from index 0
                // with direction -1, the index becomes -1 and is reset to index 1 with direction
                // 1.
                direction = -direction;
            }

            switch (patrolCycle)
            {
                case PatrolCycleMode.Loop:
                    // Wraps at either end; with 4 points, forward from index 3 goes to 0, and
                    // backward from 0 goes to 3.
                    currentPointIndex += direction;
                    if (currentPointIndex >= worldPatrolPoints.Length)
                        currentPointIndex = 0;
                    else if (currentPointIndex < 0)
                        currentPointIndex = worldPatrolPoints.Length - 1;
                    break;

                case PatrolCycleMode.BackAndForth:
                    // Bounces off the ends without repeating them; with 4 points, going forward
                    // past index 3 turns to index 2 with direction -1.
                    currentPointIndex += direction;
                    if (currentPointIndex >= worldPatrolPoints.Length)
                    {
                        direction = -1;
                        currentPointIndex = worldPatrolPoints.Length - 2;
                    }
                    else if (currentPointIndex < 0)
                    {
                        direction = 1;
                        currentPointIndex = 1;
                    }
                    break;

                case PatrolCycleMode.OnlyOnce:
                    currentPointIndex += direction;
                    // Past either end, the index is clamped back to the last point and the NPC
                    // parks in PausedRandom.
                    if (currentPointIndex >= worldPatrolPoints.Length || currentPointIndex < 0)
                    {
                        currentPointIndex = Mathf.Clamp(currentPointIndex, 0, worldPatrolPoints.Length - 1);
                        state = PatrolState.PausedRandom;
                        // Counting down from float.MaxValue does not reach zero in practice, so
                        // UpdatePaused keeps the NPC parked.
                        stateTimer = float.MaxValue;
                        npcSetup.UpdateAnimatorDirection(Vector2.zero);
                    }
                    break;
            }
        }

        // Distance-based player detection using transforms rather than physics queries.
        private void CheckPlayerDistance()
        {
            // Looks up the player by tag lazily, and tries again every frame until an object with
            // that tag exists.
            if (playerTransform == null)
            {
                var playerObj = GameObject.FindGameObjectWithTag(playerTag);
                if (playerObj != null)
                    playerTransform = playerObj.transform;
                else
                    return;
            }

            float distance = Vector2.Distance(transform.position, playerTransform.position);
            bool wasInRange = playerInRange;
            // Entry uses the bare radius and exit uses radius plus padding; with 3 and 0.5, focus
            // begins at 3 units and ends only beyond 3.5.
            playerInRange = distance <= detectionRadius + (wasInRange ? resumeRadiusPadding : 0f);

            if (playerInRange && !wasInRange)
            {
                OnPlayerEnterRange();
            }
            else if (!playerInRange && wasInRange)
            {
                OnPlayerExitRange();
            }
        }

        /// <summary>
        /// Trigger-based player detection, used only when detectionRadius is 0 or less.
        /// </summary>
        private void OnTriggerEnter2D(Collider2D other)
        {
            // If distance-based detection is active, skip trigger logic
            if (detectionRadius > 0f) return;
            // Trigger callbacks act only when distance detection is switched off, so the two ways
            // of detecting never both fire.
            if (!other.CompareTag(playerTag)) return;

            playerTransform = other.transform;
            playerInRange = true;
            OnPlayerEnterRange();
        }

        private void OnTriggerExit2D(Collider2D other)
        {
            if (detectionRadius > 0f) return;
            if (!other.CompareTag(playerTag)) return;

            playerInRange = false;
            OnPlayerExitRange();
        }

        // ────────────── Player Interaction ──────────────

        private void OnPlayerEnterRange()
        {
            // Repeated enter events leave the stored state and focus untouched.
            if (state == PatrolState.FocusingOnPlayer) return;

            stateBeforePlayer = state;
            state = PatrolState.FocusingOnPlayer;
            npcSetup.UpdateAnimatorDirection(Vector2.zero);
        }

        private void OnPlayerExitRange()
        {
            // Exit always returns to walking, even from a pause, and resumeAt then holds the NPC
            // for resumeDelay before it moves.
            if (state != PatrolState.FocusingOnPlayer) return;

            ResumeWalking();
            resumeAt = Time.time + resumeDelay;
        }

        private void UpdateFocusingOnPlayer()
        {
            // If the player object has been destroyed, focus is dropped and walking resumes.
            if (playerTransform == null)
            {
                ResumeWalking();
                return;
            }

            Vector2 toPlayer = (playerTransform.position - transform.position).normalized;

            // Snap to the nearest cardinal direction for clean animator parameters
            Vector2 facingDir = SnapToCardinal(toPlayer);

            npcSetup.SetFacingDirection(facingDir.x);

            var anim = npcSetup.GetComponentInChildren<Animator>();
            if (anim != null)
            {
                anim.SetBool("IsMoving", false);
                anim.SetFloat("DirectionX", facingDir.x);
                anim.SetFloat("DirectionY", facingDir.y);
            }
        }

        private Vector2 SnapToCardinal(Vector2 dir)
        {
            // On equal components the vertical axis wins; (0.6, 0.8) maps to up.
            if (Mathf.Abs(dir.x) > Mathf.Abs(dir.y))
                return dir.x > 0 ? Vector2.right : Vector2.left;
            else
                return dir.y > 0 ? Vector2.up : Vector2.down;
        }

        private void OnDrawGizmos()
        {
            if (patrolPoints == null || patrolPoints.Length == 0) return;

            // Before play mode there is no snapshot yet, so the preview follows the object's
            // current position.
            Vector3 origin = Application.isPlaying ? startPosition : transform.position;

            // Draw the base path
            Gizmos.color = pathColor;
            for (int i = 0; i < patrolPoints.Length - 1; i++)
            {
                Vector3 from = origin + patrolPoints[i];
                Vector3 to = origin + patrolPoints[i + 1];
                Gizmos.DrawLine(from, to);
            }

            // Loop back segment
            if (patrolCycle == PatrolCycleMode.Loop && patrolPoints.Length > 2)
            {
                Gizmos.DrawLine(origin + patrolPoints[patrolPoints.Length - 1], origin + patrolPoints[0]);
            }

            // Draw points
            for (int i = 0; i < patrolPoints.Length; i++)
            {
                Vector3 pointPos = origin + patrolPoints[i];

                // The active point is only meaningful in play mode, where currentPointIndex is
                // updated.
                if (Application.isPlaying && i == currentPointIndex)
                {
                    Gizmos.color = activePointColor;
                }
                else
                {
                    Gizmos.color = pointColor;
                }

                Gizmos.DrawSphere(pointPos, pointRadius);
            }

            // Draw origin marker
            Gizmos.color = Color.white;
            Gizmos.DrawWireSphere(origin, pointRadius * 0.5f);

            // Draw detection radius
            if (detectionRadius > 0f)
            {
                Gizmos.color = new Color(1f, 0.4f, 0.4f, 0.3f);
                // The detection circle follows the NPC's live position, unlike the path, which
                // stays anchored at startPosition.
                Gizmos.DrawWireSphere(transform.position, detectionRadius);
            }
        }

        private void OnDrawGizmosSelected()
        {
            // Extra emphasis when selected
            if (patrolPoints == null || patrolPoints.Length == 0) return;

            Vector3 origin = Application.isPlaying ? startPosition : transform.position;

            Gizmos.color = pathColor;
            for (int i = 0; i < patrolPoints.Length - 1; i++)
            {
                Vector3 from = origin + patrolPoints[i];
                Vector3 to = origin + patrolPoints[i + 1];
                Vector3 dir = (to - from).normalized;
                Vector3 mid = (from + to) * 0.5f;
                // Turns the segment direction 90 degrees in the XY plane; a direction of right
                // gives up scaled by 0.15.
                Vector3 perp = Vector3.Cross(Vector3.forward, dir) * 0.15f;
                // The two strokes slant back from the midpoint, forming a chevron that points from
                // point i toward point i+1.
                Gizmos.DrawLine(mid, mid - dir * 0.2f + perp);
                Gizmos.DrawLine(mid, mid - dir * 0.2f - perp);
            }
        }
    }
}
