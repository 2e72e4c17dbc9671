// Stand-in for TopDownEngine: top-down controllers that move their transform by the requested movement each physics step.
using UnityEngine;

namespace MoreMountains.TopDownEngine
{
    public class TopDownController : MonoBehaviour
    {
        public LayerMask GroundLayerMask = ~0;
        public LayerMask ObstaclesLayerMask;
        public float ImpactFalloff = 5f;
        public bool FreeMovement = true;
        public virtual Vector3 CurrentMovement { get { return _currentMovement; } set { _currentMovement = value; } }
        public virtual Vector3 CurrentDirection { get; protected set; }
        public virtual Vector3 Speed { get; protected set; }
        public virtual Vector3 Velocity => Speed;

        protected Vector3 _currentMovement, _impact, _positionLastFrame;

        protected virtual void Awake() { _positionLastFrame = transform.position; }

        protected virtual void Update()
        {
            if (Time.deltaTime > 0f) Speed = (transform.position - _positionLastFrame) / Time.deltaTime;
            _positionLastFrame = transform.position;
        }

        protected virtual void FixedUpdate()
        {
            Vector3 move = (FreeMovement ? CurrentMovement : Vector3.zero) + _impact;
            if (move != Vector3.zero) transform.position += move * Time.deltaTime;
            _impact = Vector3.Lerp(_impact, Vector3.zero, ImpactFalloff * Time.deltaTime);
            if (_impact.sqrMagnitude < 0.0001f) _impact = Vector3.zero;
        }

        public virtual void SetMovement(Vector3 movement)
        {
            CurrentMovement = movement;
            if (movement != Vector3.zero) CurrentDirection = movement.normalized;
        }

        public virtual void Impact(Vector3 direction, float force) { _impact = direction.normalized * force; }
        public virtual void AddForce(Vector3 movement) { Impact(movement, movement.magnitude); }
    }

    /// <summary>
    /// The Rigidbody2D and Collider2D are fetched but never drive motion: the inherited FixedUpdate
    /// moves the transform directly with no collision checks, unlike the engine's 2D controller,
    /// which moves its Rigidbody2D.
    /// </summary>
    public class TopDownController2D : TopDownController
    {
        protected Rigidbody2D _rigidBody;
        protected Collider2D _collider;

        protected override void Awake()
        {
            base.Awake();
            _rigidBody = GetComponent<Rigidbody2D>();
            _collider = GetComponent<Collider2D>();
        }
    }
}
