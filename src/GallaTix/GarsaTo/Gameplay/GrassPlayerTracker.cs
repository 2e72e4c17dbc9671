using UnityEngine;

namespace GallaTix.GarsaTo.Gameplay
{
    /// <summary>
    /// Keeps the player object exposed to the grass material.
    /// It publishes world position for bend displacement and the object's last
    /// meaningful two-dimensional movement direction so grass blades can lean
    /// with the direction of travel.
    /// </summary>
    [DisallowMultipleComponent]
    public class GrassPlayerTracker : MonoBehaviour
    {
        /// <summary>
        /// Property IDs are hashed once and shared by every instance.
        /// </summary>
        private static readonly int PlayerWorldPosId = Shader.PropertyToID("_PlayerWorldPos");
        private static readonly int PlayerMoveDirId = Shader.PropertyToID("_PlayerMoveDir");

        [SerializeField] private float minimumMovementDelta = 0.0005f;

        private Vector3 _lastPosition;
        private Vector2 _lastMoveDirection = Vector2.right;

        private void OnEnable()
        {
            _lastPosition = transform.position;
            PushGlobals(Vector2.zero);
        }

        private void LateUpdate()
        {
            Vector3 currentPosition = transform.position;
            // Only x and y survive this conversion, so vertical motion never changes the lean
            // direction or the published speed.
            Vector2 delta = currentPosition - _lastPosition;

            // Below the threshold the previous direction is kept, so grass keeps leaning the last
            // way travelled instead of snapping when the player stops or jitters.
            if (delta.sqrMagnitude >= minimumMovementDelta * minimumMovementDelta)
                _lastMoveDirection = delta.normalized;

            PushGlobals(delta);
            _lastPosition = currentPosition;
        }

        private void PushGlobals(Vector2 frameDelta)
        {
            Shader.SetGlobalVector(PlayerWorldPosId, transform.position);
            Shader.SetGlobalVector(PlayerMoveDirId,
                new Vector4(_lastMoveDirection.x, _lastMoveDirection.y, frameDelta.magnitude, 0f));
        }
    }
}
