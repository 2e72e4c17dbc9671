using UnityEngine;

namespace GallaTix.GarsaTo.Gameplay
{
    /// <summary>
    /// Applies a GenericNPCConfig to a prefab instance at runtime.
    /// Sets sprite, animator override, and other visual properties.
    /// Attach to the root GameObject of the NPC prefab.
    /// </summary>
    public class GenericNPCSetup : MonoBehaviour
    {
        [Header("Config")]
        [SerializeField] private GenericNPCConfig config;

        [Header("References (auto-found if empty)")]
        [SerializeField] private SpriteRenderer spriteRenderer;
        [SerializeField] private Animator animator;

        [Header("Runtime State")]
        [SerializeField, MoreMountains.Tools.MMReadOnly] private bool isFacingLeft = false;

        public GenericNPCConfig Config => config;

        private void Awake()
        {
            // Auto-find references if not assigned
            if (spriteRenderer == null)
            {
                spriteRenderer = GetComponentInChildren<SpriteRenderer>();
            }
            if (animator == null)
            {
                animator = GetComponentInChildren<Animator>();
            }

            // With no config assigned yet, the references are still found above, so facing and
            // animator calls work and a later SetConfig can apply its config.
            if (config == null)
            {
                return;
            }

            // References are resolved first because ApplyConfig needs the animator and sprite
            // renderer it writes to.
            ApplyConfig();

            // Ensure animator starts at idle facing down
            if (animator != null && animator.runtimeAnimatorController != null)
            {
                animator.SetBool(IsMoving, false);
                animator.SetFloat(DirectionX, 0f);
                animator.SetFloat(DirectionY, -1f);
            }
        }

        public void SetConfig(GenericNPCConfig newConfig)
        {
            config = newConfig;
            ApplyConfig();
        }

        private void ApplyConfig()
        {
            if (config == null) return;

            // Apply animator override
            if (config.animatorOverride != null && animator != null)
            {
                // Assign the config's override controller
                animator.runtimeAnimatorController = config.animatorOverride;
            }

            // Apply sprite
            if (config.sprites != null && config.sprites.Length > 0 && spriteRenderer != null)
            {
                // Only the first sprite is applied; any further entries are not used here.
                spriteRenderer.sprite = config.sprites[0];
            }
        }

        /// <summary>
        /// Flips the sprite to face left or right.
        /// Call this from patrol/look-around logic.
        /// </summary>
        public void SetFacingDirection(float horizontalDirection)
        {
            if (spriteRenderer == null) return;

            // Zero counts as facing right, so vertical movement or a zero x resets any left flip.
            if (horizontalDirection < 0)
            {
                spriteRenderer.flipX = true;
                isFacingLeft = true;
            }
            else
            {
                spriteRenderer.flipX = false;
                isFacingLeft = false;
            }
        }

        /// <summary>
        /// Updates animator parameters based on movement direction.
        /// Call this from patrol movement logic.
        /// </summary>
        public void UpdateAnimatorDirection(Vector2 movementDirection)
        {
            if (animator == null) return;

            // Tiny vectors under 0.1 in length count as standing still; direction parameters keep
            // their last value so idle keeps the previous facing.
            bool isMoving = movementDirection.sqrMagnitude > 0.01f;
            animator.SetBool(IsMoving, isMoving);

            if (isMoving)
            {
                animator.SetFloat(DirectionX, movementDirection.x);
                animator.SetFloat(DirectionY, movementDirection.y);

                // Flip sprite for horizontal movement
                SetFacingDirection(movementDirection.x);
            }
        }

        // Animator hash cache for performance
        private static readonly int IsMoving = Animator.StringToHash("IsMoving");
        private static readonly int DirectionX = Animator.StringToHash("DirectionX");
        private static readonly int DirectionY = Animator.StringToHash("DirectionY");
    }
}
