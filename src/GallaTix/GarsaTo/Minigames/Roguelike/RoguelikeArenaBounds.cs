/*
 * Ends the arena run when the player leaves this trigger area. Reset makes the collider a trigger.
 * Awake falls back to a controller on a parent object. An exit counts only while the run is
 * active.
 */
using MoreMountains.TopDownEngine;
using UnityEngine;

namespace GallaTix.GarsaTo.Minigames.Roguelike
{
    [RequireComponent(typeof(Collider2D))]
    public sealed class RoguelikeArenaBounds : MonoBehaviour
    {
        [SerializeField] private RoguelikeArenaController arena;
        [SerializeField] private bool failWhenPlayerLeaves = true;

        private void Reset()
        {
            Collider2D collider = GetComponent<Collider2D>();
            if (collider != null)
                collider.isTrigger = true;
        }

        private void Awake()
        {
            if (arena == null)
                arena = GetComponentInParent<RoguelikeArenaController>();
        }

        private void OnTriggerExit2D(Collider2D collision)
        {
            if (arena == null || !arena.IsRunning || !IsPlayerCollider(collision))
                return;

            // The failWhenPlayerLeaves flag picks the result: leaving ends the run as Failed when
            // it is true, or as Cancelled when it is false.
            arena.EndRun(failWhenPlayerLeaves ? RoguelikeRunEndReason.Failed : RoguelikeRunEndReason.Cancelled);
        }

        private static bool IsPlayerCollider(Collider2D collision)
        {
            if (collision == null)
                return false;

            // A collider counts as the player only if it belongs to a Character and either the
            // collider or that Character's object is tagged Player. This means an untagged child
            // hitbox of a tagged character also matches.
            Character character = collision.GetComponentInParent<Character>();
            return character != null && (collision.CompareTag("Player") || character.CompareTag("Player"));
        }
    }
}
