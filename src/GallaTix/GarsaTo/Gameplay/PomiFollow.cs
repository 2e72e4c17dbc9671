/*
 * Drives a companion sprite through three states. It appears off-screen near the first level
 * player and flies straight in, trails the player at a side offset, and flies away and destroys
 * itself once ExitScene is called. Update dispatches on _state every frame. While following, it
 * chases with SmoothDamp when beyond the stop distance and the player moved recently, or when
 * beyond the catch-up distance; chase speed grows with distance and a random wander is added.
 * Otherwise it bobs in place. The Animator's IsFlying flag mirrors whether it is moving.
 */
using MoreMountains.TopDownEngine;
using UnityEngine;

namespace GallaTix.GarsaTo.Gameplay
{
    public class PomiFollow : MonoBehaviour
    {
        [Header("Follow Settings")]
        [SerializeField] private float _baseSpeed = 3f;
        [SerializeField] private float _catchUpSpeed = 6f;
        [SerializeField] private float _stopDistance = 1.5f;
        [SerializeField] private float _catchUpDistance = 4f;
        [SerializeField] private float _smoothTime = 0.4f;

        [Header("Reaction")]
        [SerializeField] private float _reactionDelay = 0.5f;

        [Header("Offset")]
        [SerializeField] private Vector2 _followOffset = new Vector2(0.8f, 0.6f);

        [Header("Idle Bobbing")]
        [SerializeField] private float _bobAmplitude = 0.05f;
        [SerializeField] private float _bobFrequency = 2f;

        [Header("Wander")]
        [SerializeField] private float _wanderStrength = 0.3f;
        [SerializeField] private float _wanderSpeed = 1.5f;

        [Header("Enter/Exit")]
        [SerializeField] private float _enterExitSpeed = 7f;
        [SerializeField] private float _offScreenDistance = 12f;

        private Transform _player;
        private Animator _animator;
        private SpriteRenderer _spriteRenderer;

        /// <summary>
        /// Velocity carried between SmoothDamp calls; it is zeroed on arrival and while idle so
        /// each chase starts from rest.
        /// </summary>
        private Vector2 _velocity;
        
        /// <summary>
        /// Seconds since the player last moved more than 0.01 units in a frame, compared against
        /// _reactionDelay.
        /// </summary>
        private float _timeSincePlayerMoved;
        private Vector3 _lastPlayerPos;
        /// <summary>
        /// A +1 or -1 multiplier on _followOffset.x that picks which side of the player the bird
        /// sits on.
        /// </summary>
        private int _offsetDirection = 1;
        /// <summary>
        /// Angle in radians that drifts randomly during chases to produce the wander offset.
        /// </summary>
        private float _wanderAngle;

        /// <summary>
        /// Hashed once so the Animator parameter is not looked up by string on every call.
        /// </summary>
        private static readonly int IsFlying = Animator.StringToHash("IsFlying");

        private enum State { EnteringScene, Following, ExitingScene }
        private State _state;
        private Vector3 _exitTarget;

        private void Start()
        {
            _animator = GetComponentInChildren<Animator>();
            _spriteRenderer = GetComponentInChildren<SpriteRenderer>();

            var players = LevelManager.Instance?.Players;
            // Only the first player in the level's list is followed.
            if (players != null && players.Count > 0)
            {
                _player = players[0].transform;
                _lastPlayerPos = _player.position;
            }

            _offsetDirection = Random.value > 0.5f ? 1 : -1;
            _wanderAngle = Random.Range(0f, Mathf.PI * 2f);

            // start off-screen and fly in
            _state = State.EnteringScene;
            // Normalizing (±1, 0.5) gives about (±0.894, 0.447), so with the default 12 units the
            // bird starts about 10.7 units to one side and 5.4 above the player.
            Vector3 offDir = new Vector3(
                Random.value > 0.5f ? 1f : -1f, 0.5f, 0f
            ).normalized;
            transform.position = _player.position + offDir * _offScreenDistance;
            _animator.SetBool(IsFlying, true);
        }

        public void SetMessage(string speakerName, Sprite portrait, string message)
        {
            var comp = GetComponent<EnvironmentDetail>();
            if (comp != null)
                comp.Configure(speakerName, portrait, message);
        }

        /// <summary>
        /// Can be called from any state; the exit target is measured from the bird's current
        /// position, not the player's.
        /// </summary>
        public void ExitScene()
        {
            _state = State.ExitingScene;
            // Normalizing (±1, 1) gives about (±0.707, 0.707), so the default target lies about
            // 8.5 units sideways and 8.5 up.
            Vector3 offDir = new Vector3(
                Random.value > 0.5f ? 1f : -1f, 1f, 0f
            ).normalized;
            _exitTarget = transform.position + offDir * _offScreenDistance;
            _animator.SetBool(IsFlying, true);
        }

        private void Update()
        {
            // Without a player every state is frozen, since all three updates read the player or
            // move toward targets set from it.
            if (_player == null) return;

            switch (_state)
            {
                case State.EnteringScene:
                    UpdateEntering();
                    break;
                case State.Following:
                    UpdateFollowing();
                    break;
                case State.ExitingScene:
                    UpdateExiting();
                    break;
            }
        }

        private void UpdateEntering()
        {
            // With the default offset and _offsetDirection of -1, the target is 0.8 units left of
            // and 0.6 above the player.
            Vector3 followPos = _player.position + new Vector3(_followOffset.x * _offsetDirection, _followOffset.y, 0f);
            float distance = Vector2.Distance(transform.position, followPos);

            Vector3 direction = (followPos - transform.position).normalized;
            // Entry moves at a constant 7 units per second with no smoothing; distance was
            // measured before this step.
            transform.position += direction * _enterExitSpeed * Time.deltaTime;

            // Facing changes only when there is horizontal motion, so a purely vertical move keeps
            // the last facing.
            if (_spriteRenderer != null && direction.x != 0f)
                _spriteRenderer.flipX = direction.x < 0f;

            // With the default stop distance of 1.5 the handoff happens within 2 units, just
            // outside the distance where following would stop chasing.
            if (distance < _stopDistance + 0.5f)
            {
                // transition to gentle follow
                _state = State.Following;
                _animator.SetBool(IsFlying, false);
                _velocity = Vector2.zero;
            }
        }

        private void UpdateExiting()
        {
            // Distance is measured before the step, so the bird is destroyed on the first frame
            // that starts within 0.5 units.
            float distance = Vector2.Distance(transform.position, _exitTarget);
            Vector3 direction = (_exitTarget - transform.position).normalized;

            transform.position += direction * _enterExitSpeed * Time.deltaTime;

            if (_spriteRenderer != null && direction.x != 0f)
                _spriteRenderer.flipX = direction.x < 0f;

            if (distance < 0.5f)
                Destroy(gameObject);
        }

        private void UpdateFollowing()
        {
            // detect player stopping
            bool playerMoved = Vector2.Distance(_player.position, _lastPlayerPos) > 0.01f;
            // The previous position is kept before overwriting so the side switch below can tell
            // which way the player went.
            Vector3 previousPlayerPos = _lastPlayerPos;
            _lastPlayerPos = _player.position;

            if (playerMoved)
            {
                _timeSincePlayerMoved = 0f;
            }
            else
            {
                _timeSincePlayerMoved += Time.deltaTime;
            }

            Vector3 followPos = _player.position + new Vector3(_followOffset.x * _offsetDirection, _followOffset.y, 0f);
            float distance = Vector2.Distance(transform.position, followPos);

            // This is true when the bird should chase: it is beyond the stop
            // distance and the player moved within the reaction delay.
            bool shouldChase = distance > _stopDistance && _timeSincePlayerMoved < _reactionDelay;

            // Beyond the catch-up distance the bird chases even when the player stands still.
            if (distance > _catchUpDistance)
            {
                shouldChase = true;
            }

            _animator.SetBool(IsFlying, shouldChase);

            if (shouldChase)
            {
                // whimsical movement when behind
                float pursuitWeight = Mathf.InverseLerp(_stopDistance, _catchUpDistance, distance);
                float moveSpeed = Mathf.Lerp(_baseSpeed, _catchUpSpeed, pursuitWeight);

                // add wander arc to the offset
                _wanderAngle += Random.Range(-_wanderSpeed, _wanderSpeed) * Time.deltaTime;
                Vector2 wanderOffset = new Vector2(Mathf.Cos(_wanderAngle), Mathf.Sin(_wanderAngle)) * _wanderStrength;

                // This is a displacement, not a position: the unit direction scaled by speed plus
                // a wander vector of length 0.3, which SmoothDamp then approaches with its speed
                // capped at moveSpeed.
                Vector2 targetPos = ((Vector2)(followPos - transform.position)).normalized * moveSpeed + wanderOffset;
                Vector2 smoothed = Vector2.SmoothDamp(transform.position, (Vector2)transform.position + targetPos, ref _velocity, _smoothTime, moveSpeed);

                // Only x and y are smoothed; z is kept so the sprite stays on its depth.
                transform.position = new Vector3(smoothed.x, smoothed.y, transform.position.z);

                if (_spriteRenderer != null && _velocity.x != 0f)
                    _spriteRenderer.flipX = _velocity.x < 0f;
                
                
                // switch side when player reverses direction
                if (playerMoved)
                {
                    // A rightward move sets the direction to -1, which places the bird on the
                    // player's left, behind the motion.
                    float movedDirection = _player.position.x - previousPlayerPos.x;
                    if (Mathf.Abs(movedDirection) > 0.01f)
                        _offsetDirection = movedDirection > 0f ? -1 : 1;
                }
            }
            else
            {
                _velocity = Vector2.zero;

                // idle: stay at fixed side offset, perform gentle bobbing
                float bobY = Mathf.Sin(Time.time * _bobFrequency) * _bobAmplitude;
                Vector3 pos = transform.position;
                pos.y += bobY * Time.deltaTime; // accumulate bob
                transform.position = pos;
            }
        }
    }
}
