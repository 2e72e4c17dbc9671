/*
 * Reports true when a living player or player ally is inside a circle around the agent, and writes
 * the nearest such target into the brain's Target. Decide caches its last answer and runs
 * DetectTarget again only after targetCheckFrequency seconds, or when AITargetConcealment.Revision
 * has changed. DetectTarget runs the overlap query, and IsPlayerSideTarget filters each hit and
 * resolves it to the transform used as the target.
 */
using MoreMountains.TopDownEngine;
using MoreMountains.Tools;
using UnityEngine;

namespace GallaTix.GarsaTo.Gameplay.SpecialWeapons
{
    [AddComponentMenu("CashRPG/AI/Decisions/Detect Player Side Target Radius 2D")]
    public class AIDecisionDetectPlayerSideTargetRadius2D : AIDecision
    {
        [SerializeField] private float radius = 4f;
        [SerializeField] private Vector3 detectionOriginOffset = Vector3.zero;
        [SerializeField] private LayerMask targetLayerMask;
        [SerializeField] private string playerTag = "Player";
        [SerializeField] private bool requireHealth = true;
        /// <summary>
        /// Caps the colliders read per query, with a minimum of 1; colliders beyond the cap are not
        /// considered.
        /// </summary>
        [SerializeField] private int overlapMaximum = 12;
        [SerializeField] private float targetCheckFrequency = 0.35f;

        private Collider2D[] _results;
        private float _lastCheckTime;
        /// <summary>
        /// The concealment revision seen at the last check; a different current value forces a
        /// fresh query.
        /// </summary>
        private int _visibilityRevision = -1;
        private bool _lastResult;

        public override void Initialization()
        {
            _results = new Collider2D[Mathf.Max(1, overlapMaximum)];
        }

        public override bool Decide()
        {
            // Both conditions must hold for the cached answer: the revision is unchanged and less
            // than targetCheckFrequency seconds have passed.
            if (_visibilityRevision == AITargetConcealment.Revision &&
                Time.time - _lastCheckTime < targetCheckFrequency)
            {
                return _lastResult;
            }

            _visibilityRevision = AITargetConcealment.Revision;
            _lastCheckTime = Time.time;
            _lastResult = DetectTarget();
            return _lastResult;
        }

        private bool DetectTarget()
        {
            // Rebuilds the buffer when Initialization has not run or when overlapMaximum has
            // changed since.
            if (_results == null || _results.Length != Mathf.Max(1, overlapMaximum))
            {
                _results = new Collider2D[Mathf.Max(1, overlapMaximum)];
            }

            Vector2 origin = transform.position + detectionOriginOffset;
            var filter = new ContactFilter2D
            {
                useLayerMask = true,
                layerMask = targetLayerMask
            };

            int count = Physics2D.OverlapCircle(origin, radius, filter, _results);
            Transform bestTarget = null;
            float bestDistanceSqr = float.MaxValue;

            for (int i = 0; i < count; i++)
            {
                Collider2D hit = _results[i];
                // Colliders on the agent itself or its children are skipped.
                if (hit == null || hit.transform.IsChildOf(transform))
                {
                    continue;
                }

                if (!IsPlayerSideTarget(hit, out Transform targetTransform))
                {
                    continue;
                }

                // Distance is measured to the resolved target transform, such as the Health
                // object, not to the collider that was hit.
                float distanceSqr = ((Vector2)targetTransform.position - origin).sqrMagnitude;
                if (distanceSqr < bestDistanceSqr)
                {
                    bestDistanceSqr = distanceSqr;
                    bestTarget = targetTransform;
                }
            }

            // With no target found, the brain's existing Target is left as it was.
            if (bestTarget == null)
            {
                return false;
            }

            _brain.Target = bestTarget;
            return true;
        }

        private bool IsPlayerSideTarget(Collider2D hit, out Transform targetTransform)
        {
            targetTransform = hit.transform;
            if (AITargetConcealment.IsHidden(targetTransform))
            {
                return false;
            }

            // Allies are checked before the tag, and their Health is searched upward from the ally
            // component.
            PlayerAllyTarget ally = hit.GetComponentInParent<PlayerAllyTarget>();
            if (ally != null)
            {
                Health allyHealth = ally.GetComponentInParent<Health>();
                if (requireHealth && (allyHealth == null || allyHealth.CurrentHealth <= 0f))
                {
                    return false;
                }

                targetTransform = allyHealth != null ? allyHealth.transform : ally.transform;
                return true;
            }

            // Counts as the player if the tag sits on the collider or on its attached Rigidbody2D.
            bool isPlayer = hit.CompareTag(playerTag) || (hit.attachedRigidbody != null &&
                hit.attachedRigidbody.CompareTag(playerTag));
            if (!isPlayer)
            {
                return false;
            }

            Health playerHealth = hit.GetComponentInParent<Health>();
            if (requireHealth && (playerHealth == null || playerHealth.CurrentHealth <= 0f))
            {
                return false;
            }

            // With requireHealth off and no Health found, the collider's own transform becomes the
            // target.
            targetTransform = playerHealth != null ? playerHealth.transform : hit.transform;
            return true;
        }

        private void OnDrawGizmosSelected()
        {
            Gizmos.color = Color.cyan;
            Gizmos.DrawWireSphere(transform.position + detectionOriginOffset, radius);
        }
    }
}
