/*
 * Animates a dropped item outward from where it spawned and then makes it collectable again.
 * PlayDrop stops any running animation, re-reads the sibling components and starts
 * PlayDropRoutine. That routine disables pickup and moves the start point out of any solid
 * collider it overlaps. Each frame it then eases the ground position toward a random-distance end
 * point through MoveWithCollision and adds a shrinking bounce offset to y. After the motion and
 * the optional pickup wait, the pickup components are re-enabled and IsPickupUnlocked becomes
 * true. The two static hit buffers are shared by every instance, which works because each result
 * is read straight after the call that fills it.
 */
using System.Collections;
using MoreMountains.InventoryEngine;
using MoreMountains.TopDownEngine;
using UnityEngine;

namespace GallaTix.GarsaTo.Gameplay
{
    // Plays a brief scatter-and-bounce animation on enemy loot/collectable drops,
    // then locks pickup for a cooldown after it settles.
    //
    // While pickup is locked, both InventoryEngine's ItemPicker and
    // TopDownEngine's PickableItem components on this object are disabled,
    // and any CollectableFloatAttract components have their motion and
    // attraction locked.
    [DisallowMultipleComponent]
    public class LootDropBounce : MonoBehaviour
    {
        /// <summary>
        /// Filled from this GameObject by CacheComponents, so they are refreshed on each PlayDrop.
        /// </summary>
        private ItemPicker[] _itemPickers;
        private PickableItem[] _pickableItems;
        private CollectableFloatAttract[] _floatAttractors;
        /// <summary>
        /// First Collider2D on the object; when it is null, ResolveInitialOverlap and
        /// MoveWithCollision skip all collision work and move freely.
        /// </summary>
        private Collider2D _movementCollider;
        /// <summary>
        /// Handle of the running drop; the routine clears it when it finishes, so PlayDrop only
        /// stops a routine that is still live.
        /// </summary>
        private Coroutine _animationRoutine;
        private ContactFilter2D _collisionFilter;
        /// <summary>
        /// Cast fills at most the 8 slots here, so any hits beyond the first 8 are not considered.
        /// </summary>
        private static readonly RaycastHit2D[] CastResults = new RaycastHit2D[8];
        private static readonly Collider2D[] OverlapResults = new Collider2D[8];

        /// <summary>
        /// Runs on every PlayDrop, so components added or removed since the previous drop are
        /// picked up before the routine reads them.
        /// </summary>
        private void CacheComponents()
        {
            this._itemPickers = this.GetComponents<ItemPicker>();
            this._pickableItems = this.GetComponents<PickableItem>();
            this._floatAttractors = this.GetComponents<CollectableFloatAttract>();
            this._movementCollider = this.GetComponent<Collider2D>();
            this.RefreshCollisionFilter();
        }

        /// <summary>
        /// World-unit range used by the one-argument PlayDrop, and also the probe reach in
        /// ResolveInitialOverlap.
        /// </summary>
        [Header("Scatter")]
        [SerializeField] private float minScatterDistance = 0.35f;
        [SerializeField] private float maxScatterDistance = 0.75f;
        /// <summary>
        /// Time for the ground movement to ease to its end; the bounce spans this plus
        /// settleDuration.
        /// </summary>
        [SerializeField] private float scatterDuration = 0.22f;

        [Header("Bounce")]
        [SerializeField] private int bounceCount = 2;
        [SerializeField] private float bounceHeight = 0.2f;
        /// <summary>
        /// Extra time after the ground movement ends, during which the bounce keeps decaying in
        /// place.
        /// </summary>
        [SerializeField] private float settleDuration = 0.35f;

        [Header("Collision")]
        [SerializeField] private LayerMask collisionMask;
        /// <summary>
        /// Gap kept between the item and a surface it is moving toward; also the smallest probe
        /// reach.
        /// </summary>
        [SerializeField] private float collisionSkin = 0.02f;
        /// <summary>
        /// Number of distance rings tried when escaping an overlap; values below 1 are treated as
        /// 1.
        /// </summary>
        [SerializeField] private int overlapProbeSteps = 12;

        [Header("Pickup Lock")]
        [SerializeField] private float pickupLockDuration = 0.75f;
        /// <summary>
        /// Added to the motion time, so attraction stays locked this much longer than motion.
        /// </summary>
        [SerializeField] private float attractionLockDuration = 1f;

        /// <summary>
        /// True until the first drop; false from the routine's first step until its last, and a
        /// restarted drop keeps it false until the new run ends.
        /// </summary>
        public bool IsPickupUnlocked { get; private set; } = true;

        /// <summary>
        /// Draws the distance from the inspector range.
        /// </summary>
        public void PlayDrop(Vector2 direction)
        {
            this.PlayDrop(direction, minScatterDistance, maxScatterDistance);
        }

        /// <summary>
        /// Passing the same value as both bounds gives a fixed distance.
        /// </summary>
        public void PlayDrop(Vector2 direction, float scatterDistance)
        {
            this.PlayDrop(direction, scatterDistance, scatterDistance);
        }

        /// <summary>
        /// A restarted drop takes the current transform position as its start, including any bounce
        /// height it had when it was interrupted.
        /// </summary>
        public void PlayDrop(Vector2 direction, float minDistance, float maxDistance)
        {
            if (this._animationRoutine != null)
            {
                this.StopCoroutine(this._animationRoutine);
            }

            // The routine's first steps toggle these components, so they must be cached before it
            // starts.
            CacheComponents();
            this._animationRoutine = this.StartCoroutine(this.PlayDropRoutine(direction, minDistance, maxDistance));
        }

        private IEnumerator PlayDropRoutine(Vector2 direction, float minDistance, float maxDistance)
        {
            this.IsPickupUnlocked = false;
            this.SetPickupEnabled(false);
            // Rebuilt here so changes to collisionMask made since caching take effect for this
            // drop.
            this.RefreshCollisionFilter();

            Vector3 startPosition = this.transform.position;
            // A direction that is almost zero is replaced by a random one; insideUnitCircle can
            // return zero, so the check below falls back to +x.
            Vector2 forward = direction.sqrMagnitude > 0.0001f
                ? direction.normalized
                : Random.insideUnitCircle.normalized;
            if (forward == Vector2.zero)
            {
                forward = Vector2.right;
            }

            // The end point is measured from the possibly shifted start.
            startPosition = this.ResolveInitialOverlap(startPosition, forward);
            Vector3 currentFlatPosition = startPosition;
            this.transform.position = currentFlatPosition;

            // The bounds are sorted and floored at zero; for example (0.75, -0.2) becomes min 0
            // and max 0.75.
            float min = Mathf.Max(0f, Mathf.Min(minDistance, maxDistance));
            float max = Mathf.Max(0f, Mathf.Max(minDistance, maxDistance));
            float scatterDistance = Random.Range(min, max);

            Vector3 endPosition = startPosition + (Vector3)(forward * scatterDistance);
            // Floored at 0.01 so the divisions below never divide by zero; the defaults give 0.22
            // + 0.35 = 0.57.
            float totalDuration = Mathf.Max(0.01f, this.scatterDuration + this.settleDuration);
            this.LockMotion(totalDuration);
            // With the defaults, motion is locked for 0.57 s and attraction for 1.57 s.
            this.LockAttraction(totalDuration + this.attractionLockDuration);

            float elapsed = 0f;
            while (elapsed < totalDuration)
            {
                // Time is added before sampling, so the first frame already moves; the final frame
                // may go past totalDuration, but the clamps hold t at 1.
                elapsed += Time.deltaTime;
                // Ground movement finishes at scatterDuration; for example, at 0.11 of 0.22 s, t =
                // 0.5 and the eased value is 1 − 0.5³ = 0.875.
                float scatterT = EaseOutCubic(Mathf.Clamp01(elapsed / Mathf.Max(0.01f, this.scatterDuration)));
                Vector3 flatPosition = Vector3.LerpUnclamped(
                    startPosition,
                    endPosition,
                    scatterT
                );
                // Each step starts from the last collision-checked position, so a blocked item
                // stays against the obstacle while the target keeps moving.
                currentFlatPosition = this.MoveWithCollision(currentFlatPosition, flatPosition);

                float timeT = Mathf.Clamp01(elapsed / totalDuration);
                float settleT = 1f - timeT;
                // With 2 bounces and a height of 0.2, at timeT 0.25 the offset is 1 × 0.2 × 0.75 =
                // 0.15; at timeT 1 it is 0.
                float bounceY = Mathf.Abs(Mathf.Sin(timeT * this.bounceCount * Mathf.PI)) *
                                this.bounceHeight *
                                settleT;

                // The bounce offset is only visual: it changes the shown y, while collision keeps
                // using currentFlatPosition, and z stays at the start z.
                this.transform.position = new Vector3(currentFlatPosition.x, currentFlatPosition.y + bounceY, startPosition.z);
                yield return null;
            }

            // Removes any leftover bounce offset and makes one last checked move toward the end
            // point.
            Vector3 finalPosition = this.MoveWithCollision(currentFlatPosition, new Vector3(endPosition.x, endPosition.y, startPosition.z));
            this.transform.position = finalPosition;

            if (this.pickupLockDuration > 0f)
            {
                yield return new WaitForSeconds(this.pickupLockDuration);
            }

            // Pickup comes back only after both the motion and the pickup wait.
            this.SetPickupEnabled(true);
            this.IsPickupUnlocked = true;
            this._animationRoutine = null;
        }

        /// <summary>
        /// Passes the lock to each cached attractor; the array is null only before the first
        /// CacheComponents.
        /// </summary>
        private void LockAttraction(float duration)
        {
            if (this._floatAttractors == null)
            {
                return;
            }

            for (int i = 0; i < this._floatAttractors.Length; i++)
            {
                if (this._floatAttractors[i] != null)
                {
                    this._floatAttractors[i].LockAttraction(duration);
                }
            }
        }

        private void LockMotion(float duration)
        {
            if (this._floatAttractors == null)
            {
                return;
            }

            for (int i = 0; i < this._floatAttractors.Length; i++)
            {
                if (this._floatAttractors[i] != null)
                {
                    this._floatAttractors[i].LockMotion(duration);
                }
            }
        }

        /// <summary>
        /// Sets enabled on every cached, non-null ItemPicker and PickableItem.
        /// </summary>
        private void SetPickupEnabled(bool enabled)
        {
            if (this._itemPickers != null)
            {
                for (int i = 0; i < this._itemPickers.Length; i++)
                {
                    if (this._itemPickers[i] != null)
                    {
                        this._itemPickers[i].enabled = enabled;
                    }
                }
            }

            // PickableItem is a separate pickup path from ItemPicker, so it
            // is toggled as well.
            if (this._pickableItems != null)
            {
                for (int i = 0; i < this._pickableItems.Length; i++)
                {
                    if (this._pickableItems[i] != null)
                    {
                        this._pickableItems[i].enabled = enabled;
                    }
                }
            }
        }

        /// <summary>
        /// Starts fast and slows to a stop: 1 − (1 − t)³, with t clamped to 0..1.
        /// </summary>
        private static float EaseOutCubic(float t)
        {
            t = Mathf.Clamp01(t);
            float inverse = 1f - t;
            return 1f - inverse * inverse * inverse;
        }

        private void RefreshCollisionFilter()
        {
            // Triggers are excluded, so only solid colliders on the mask block movement or count
            // as an overlap.
            this._collisionFilter = new ContactFilter2D
            {
                useLayerMask = this.HasCollisionMask,
                useTriggers = false
            };
            this._collisionFilter.SetLayerMask(this.collisionMask);
        }

        /// <summary>
        /// The object is moved temporarily, and each move is synced to the physics scene because
        /// Overlap tests the collider where physics last placed it; the transform is always
        /// restored before returning. The probe reach uses the inspector distances, not the
        /// per-call ones.
        /// </summary>
        private Vector3 ResolveInitialOverlap(Vector3 startPosition, Vector2 preferredDirection)
        {
            // Without a collider or a mask, the start is returned unchanged.
            if (this._movementCollider == null || !this.HasCollisionMask)
            {
                return startPosition;
            }

            Vector3 originalPosition = this.transform.position;
            this.transform.position = startPosition;
            Physics2D.SyncTransforms();
            if (!this.HasBlockingOverlap())
            {
                this.transform.position = originalPosition;
                return startPosition;
            }

            // With the defaults, the reach is max(0.75, 0.35, 0.02) = 0.75, tested in 12 rings
            // 0.0625 apart.
            float probeDistance = Mathf.Max(this.maxScatterDistance, this.minScatterDistance, this.collisionSkin);
            // Tried in this order: preferred, the two diagonals at 45° to either side, the two
            // perpendiculars, then the opposite direction. Nearer rings are tried in full before
            // farther ones, and the first free candidate wins.
            Vector2[] directions =
            {
                preferredDirection,
                (preferredDirection + new Vector2(-preferredDirection.y, preferredDirection.x)).normalized,
                (preferredDirection - new Vector2(-preferredDirection.y, preferredDirection.x)).normalized,
                new Vector2(-preferredDirection.y, preferredDirection.x),
                -new Vector2(-preferredDirection.y, preferredDirection.x),
                -preferredDirection
            };

            int steps = Mathf.Max(1, this.overlapProbeSteps);
            for (int step = 1; step <= steps; step++)
            {
                float distance = probeDistance * step / steps;
                for (int directionIndex = 0; directionIndex < directions.Length; directionIndex++)
                {
                    Vector2 direction = directions[directionIndex];
                    if (direction == Vector2.zero)
                    {
                        continue;
                    }

                    Vector3 candidate = startPosition + (Vector3)(direction * distance);
                    this.transform.position = candidate;
                    Physics2D.SyncTransforms();
                    if (!this.HasBlockingOverlap())
                    {
                        this.transform.position = originalPosition;
                        return candidate;
                    }
                }
            }

            // If no free spot is found within reach, the item stays at its original start even
            // though it overlaps.
            this.transform.position = originalPosition;
            return startPosition;
        }

        /// <summary>
        /// Returns the furthest point toward desiredPosition that stays collisionSkin short of the
        /// nearest hit. The transform is left at currentPosition, so each caller sets the final
        /// position itself.
        /// </summary>
        private Vector3 MoveWithCollision(Vector3 currentPosition, Vector3 desiredPosition)
        {
            if (this._movementCollider == null || !this.HasCollisionMask)
            {
                return desiredPosition;
            }

            // The Vector2 conversion drops z, so only x and y movement is checked.
            Vector2 delta = desiredPosition - currentPosition;
            float distance = delta.magnitude;
            if (distance <= Mathf.Epsilon)
            {
                return desiredPosition;
            }

            // The cast reaches one skin width beyond the target, so a surface just past it is
            // still found and the move stops short of it. It starts from the ground path, not the
            // displayed bounce height, synced so the cast sees the collider there.
            this.transform.position = currentPosition;
            Physics2D.SyncTransforms();
            int hitCount = this._movementCollider.Cast(
                delta / distance,
                this._collisionFilter,
                CastResults,
                distance + this.collisionSkin);
            if (hitCount <= 0)
            {
                return desiredPosition;
            }

            // Takes the closest hit minus the skin, floored at 0; a hit at 0.3 with skin 0.02 on a
            // 0.5 move allows 0.28.
            float allowedDistance = distance;
            for (int i = 0; i < hitCount; i++)
            {
                if (CastResults[i].collider == null)
                {
                    continue;
                }

                allowedDistance = Mathf.Min(
                    allowedDistance,
                    Mathf.Max(0f, CastResults[i].distance - this.collisionSkin));
            }

            // Already touching or inside the skin, so the item does not move.
            if (allowedDistance <= 0f)
            {
                return currentPosition;
            }

            return currentPosition + (Vector3)(delta.normalized * allowedDistance);
        }

        /// <summary>
        /// True when the collider, at its current physics position, overlaps any non-trigger
        /// collider on the mask.
        /// </summary>
        private bool HasBlockingOverlap()
        {
            if (this._movementCollider == null)
            {
                return false;
            }

            int overlapCount = this._movementCollider.Overlap(this._collisionFilter, OverlapResults);
            for (int i = 0; i < overlapCount; i++)
            {
                if (OverlapResults[i] != null)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// A value of 0 means no layers are selected.
        /// </summary>
        private bool HasCollisionMask => this.collisionMask.value != 0;
    }
}
