using UnityEngine;

namespace GallaTix.GarsaTo.Gameplay.SideQuests
{
    /// <summary>
    /// Keeps a trigger collider and an optional light aligned with a moving
    /// visual child, re-syncing every frame (also in edit mode).
    /// </summary>
    [ExecuteAlways]
    [SelectionBase]
    public sealed class SideQuestInteractionBundle : MonoBehaviour
    {
        public Transform Visual;
        public BoxCollider2D Trigger;
        public Vector2 TriggerOffset;
        public Transform Lights;
        public Vector3 LightOffset;

        private void LateUpdate()
        {
            Sync();
        }

        public void Sync()
        {
            // Without both ends there is nothing to align; the light alone is optional.
            if (!Visual || !Trigger)
            {
                return;
            }

            // Position of the visual in this object's local space, so the offsets below stay
            // relative to the bundle even when it is rotated or scaled.
            var localPosition = transform.InverseTransformPoint(Visual.position);
            var targetOffset = (Vector2)localPosition + TriggerOffset;
            // Assign only on change so edit mode and physics are not dirtied every frame.
            if (Trigger.offset != targetOffset)
            {
                Trigger.offset = targetOffset;
            }

            // Light follows the same local position plus its own offset, e.g. visual at (2,1) and
            // offset (0,0.5,0) gives (2,1.5,0).
            if (Lights && Lights.localPosition != localPosition + LightOffset)
            {
                Lights.localPosition = localPosition + LightOffset;
            }
        }
    }
}
