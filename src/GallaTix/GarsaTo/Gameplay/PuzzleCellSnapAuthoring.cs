/*
 * Moves an object so that its collider center, or else its pivot, lands where the puzzle
 * controller's SnapWorldToCell puts it. This runs from the context menu, and also on every
 * inspector change while snapOnValidate is set.
 */
using UnityEngine;

namespace GallaTix.GarsaTo.Gameplay
{
    public class PuzzleCellSnapAuthoring : MonoBehaviour
    {
        [SerializeField] private ScrapYardPuzzleController controller;
        [SerializeField] private Collider2D referenceCollider;
        [SerializeField] private bool snapUsingColliderCenter = true;
        [SerializeField] private bool snapOnValidate = true;

        private void Reset()
        {
            controller = GetComponentInParent<ScrapYardPuzzleController>();
            referenceCollider = GetComponent<Collider2D>();
        }

        private void OnValidate()
        {
            if (!snapOnValidate)
            {
                return;
            }

            SnapNow();
        }

        [ContextMenu("Snap Now")]
        public void SnapNow()
        {
            // Falls back to a parent controller when none is assigned; with neither, nothing
            // moves.
            ScrapYardPuzzleController source = controller != null
                ? controller
                : GetComponentInParent<ScrapYardPuzzleController>();
            if (source == null)
            {
                return;
            }

            Vector3 referencePosition = transform.position;
            if (snapUsingColliderCenter && referenceCollider != null)
            {
                referencePosition = referenceCollider.bounds.center;
            }

            // Only the offset is applied, so the pivot keeps its distance from the collider
            // center: if the center is at (1.3, 2.1) and snaps to (1.5, 2.5), the transform moves
            // by (0.2, 0.4).
            Vector3 snapDelta = source.SnapWorldToCell(referencePosition) - referencePosition;
            Vector3 newPosition = transform.position + snapDelta;
            // Keeps the original depth, whatever z the snapped point has.
            newPosition.z = transform.position.z;
            transform.position = newPosition;
        }
    }
}
