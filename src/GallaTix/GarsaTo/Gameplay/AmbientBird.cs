/*
 * Drives one ground bird as a small state machine. Each frame, Update either advances the grounded
 * cycle and checks the player's distance, or moves the bird along its escape path, and then picks
 * the sprite frame for the current state. Grounded states last a random time and are followed by a
 * weighted pick of the next state, and walking stays inside a circle around a home point. When the
 * player enters the scare radius, the bird either asks its flock to scare every member or takes
 * off alone. It then accelerates away, may trigger a flock loot roll, and destroys itself once far
 * enough from its takeoff point.
 */
using UnityEngine;

namespace GallaTix.GarsaTo.Gameplay
{
	/// <summary>
	/// Ambient 2D bird. Plays authored frame sequences while idling, walking and
	/// pecking, and flies away when the player comes close.
	/// </summary>
	[DisallowMultipleComponent]
	[RequireComponent(typeof(SpriteRenderer))]
	[AddComponentMenu("CashRPG/Ambient/Ambient Bird")]
	public sealed class AmbientBird : MonoBehaviour
	{
		[Header("Visuals")]
		[SerializeField] private SpriteRenderer targetRenderer;
		[SerializeField] private Sprite[] idleFrames;
		[SerializeField] private Sprite[] walkFrames;
		[SerializeField] private Sprite[] peckFrames;
		[SerializeField] private Sprite[] flyFrames;
		[SerializeField, Min(0.1f)] private float idleFramesPerSecond = 3f;
		[SerializeField, Min(0.1f)] private float walkFramesPerSecond = 8f;
		[SerializeField, Min(0.1f)] private float peckFramesPerSecond = 7f;
		[SerializeField, Min(0.1f)] private float flyFramesPerSecond = 10f;
		[SerializeField] private bool sourceFacesRight = true;

		[Header("Grounded Behaviour")]
		[SerializeField] private Vector2 idleDurationRange = new(1.2f, 3.8f);
		[SerializeField] private Vector2 walkDurationRange = new(1.0f, 2.6f);
		[SerializeField] private Vector2 peckDurationRange = new(0.8f, 2.2f);
		[SerializeField] private Vector2 walkSpeedRange = new(0.22f, 0.48f);
		/// <summary>
		/// These are relative weights for picking the next grounded state and need not sum to one.
		/// Initialize ignores them and uses near-equal thirds.
		/// </summary>
		[SerializeField, Range(0f, 1f)] private float idleWeight = 0.42f;
		[SerializeField, Range(0f, 1f)] private float walkWeight = 0.33f;
		[SerializeField, Range(0f, 1f)] private float peckWeight = 0.25f;

		[Header("Player Detection")]
		[SerializeField, Min(0.1f)] private float scareRadius = 2.25f;
		[SerializeField] private string playerTag = "Player";

		[Header("Takeoff")]
		[SerializeField] private Vector2 reactionDelayRange = new(0f, 0.28f);
		[SerializeField] private Vector2 flySpeedRange = new(5.5f, 7.25f);
		[SerializeField, Min(0.1f)] private float flyAcceleration = 13f;
		/// <summary>
		/// Measured from the takeoff point, not from home.
		/// </summary>
		[SerializeField, Min(1f)] private float despawnDistance = 11f;

		private AmbientBirdFlock _flock;
		private BirdState _state;
		private Transform _player;
		private Vector2 _homePosition;
		private Vector2 _walkDirection;
		private Vector2 _flyDirection;
		private Vector2 _flyVelocity;
		/// <summary>
		/// Used only when Start initializes the bird itself, because a flock passes its own radius.
		/// </summary>
		private float _roamRadius = 1.5f;
		private float _stateEndsAt;
		private float _walkSpeed;
		private float _reactionEndsAt;
		private float _flySpeed;
		private float _animationTime;
		private float _nextPlayerSearchTime;
		private Vector3 _takeoffPosition;
		/// <summary>
		/// Set by Initialize so that Start does not overwrite a flock's setup, which runs right
		/// after instantiation and before Start.
		/// </summary>
		private bool _initialized;

		public bool IsFlyingAway => _state == BirdState.FlyingAway;

		private enum BirdState
		{
			Idle,
			Walking,
			Pecking,
			FlyingAway
		}

		private void Awake()
		{
			if (targetRenderer == null)
			{
				targetRenderer = GetComponent<SpriteRenderer>();
			}
		}

		private void Start()
		{
			if (!_initialized)
			{
				Initialize(null, transform.position, _roamRadius);
			}
		}

		/// <summary>
		/// Player detection runs only while grounded, so a flying bird ignores the player.
		/// </summary>
		private void Update()
		{
			if (_state == BirdState.FlyingAway)
			{
				UpdateFlyingAway();
			}
			else
			{
				UpdateGrounded();
				DetectPlayer();
			}

			UpdateAnimation();
		}

		public void Initialize(AmbientBirdFlock flock, Vector2 homePosition, float roamRadius)
		{
			_flock = flock;
			_homePosition = homePosition;
			_roamRadius = Mathf.Max(0.1f, roamRadius);
			_initialized = true;
			// A random phase keeps birds that share the same frames from animating in lockstep.
			_animationTime = Random.Range(0f, 10f);
			ResolvePlayer();

			// The first state uses near-equal thirds rather than the configured weights.
			float roll = Random.value;
			if (roll < 0.34f) EnterGroundedState(BirdState.Idle);
			else if (roll < 0.67f) EnterGroundedState(BirdState.Walking);
			else EnterGroundedState(BirdState.Pecking);

			// Stagger identical timers so a group does not change state together.
			_stateEndsAt = Mathf.Lerp(Time.time, _stateEndsAt, Random.value);
		}

		/// <summary>
		/// Switches to FlyingAway only once. Later calls return early, so a flock scare and the
		/// bird's own detection cannot restart the takeoff. Each bird that takes off asks its flock
		/// for one loot roll.
		/// </summary>
		public void FlyAwayFrom(Vector3 playerPosition)
		{
			if (_state == BirdState.FlyingAway)
			{
				return;
			}

			_state = BirdState.FlyingAway;
			_takeoffPosition = transform.position;
			_reactionEndsAt = Time.time + RandomInOrderedRange(reactionDelayRange);
			_flySpeed = RandomInOrderedRange(flySpeedRange);

			Vector2 awayFromPlayer = transform.position - playerPosition;
			// A player standing on the bird gives no usable direction, so a random one is used
			// instead.
			if (awayFromPlayer.sqrMagnitude < 0.001f)
			{
				awayFromPlayer = Random.insideUnitCircle;
			}

			awayFromPlayer.Normalize();
			// A light upward bias reads as a natural flap even with horizontal flight.
			awayFromPlayer += Vector2.up * Random.Range(0.3f, 0.7f);
			// Example: a player directly to the right gives (-1, 0). Adding an upward bias of 0.5
			// and renormalizing yields about (-0.89, 0.45), a climb to the left.
			_flyDirection = awayFromPlayer.normalized;
			_flyVelocity = Vector2.zero;

			ApplyFacing(_flyDirection.x);
			// Called before the reaction delay has passed, so the drop appears at the takeoff
			// spot.
			_flock?.TryDropItem(transform.position);
		}

		private void UpdateGrounded()
		{
			if (_state == BirdState.Walking)
			{
				Vector2 current = transform.position;
				// The roam bound is checked on the proposed position, so a walking step never
				// lands outside the circle.
				Vector2 next = current + _walkDirection * (_walkSpeed * Time.deltaTime);
				Vector2 fromHome = next - _homePosition;
				if (fromHome.sqrMagnitude > _roamRadius * _roamRadius)
				{
					// Never step over the flock's invisible boundary; turn back
					// toward home instead.
					_walkDirection = (_homePosition - current).normalized;
					next = current + _walkDirection * (_walkSpeed * Time.deltaTime);
					ApplyFacing(_walkDirection.x);
				}

				transform.position = new Vector3(next.x, next.y, transform.position.z);
			}

			// The timer is checked after movement, so the final walking frame still moves. Any
			// grounded state can follow any other, including itself.
			if (Time.time >= _stateEndsAt)
			{
				EnterGroundedState(ChooseNextGroundedState());
			}
		}

		private void UpdateFlyingAway()
		{
			// During the reaction delay the bird stays put but already plays fly frames, because
			// _state is already FlyingAway.
			if (Time.time < _reactionEndsAt)
			{
				return;
			}

			Vector2 targetVelocity = _flyDirection * _flySpeed;
			// Velocity starts at zero and ramps toward full speed. With speed 6 and acceleration
			// 13, it reaches full speed after about 0.46 s.
			_flyVelocity = Vector2.MoveTowards(_flyVelocity, targetVelocity, flyAcceleration * Time.deltaTime);
			transform.position += (Vector3)(_flyVelocity * Time.deltaTime);

			if (((Vector2)(transform.position - _takeoffPosition)).sqrMagnitude >= despawnDistance * despawnDistance)
			{
				// Destroying the bird leaves a null entry in the flock's list, which the flock
				// prunes.
				Destroy(gameObject);
			}
		}

		private void DetectPlayer()
		{
			// While no player is known, the scene search runs at most once per second rather than
			// every frame.
			if (_player == null && Time.time >= _nextPlayerSearchTime)
			{
				ResolvePlayer();
				_nextPlayerSearchTime = Time.time + 1f;
			}

			if (_player == null)
			{
				return;
			}

			// Distance is compared squared and in 2D, so z is ignored.
			if (((Vector2)(_player.position - transform.position)).sqrMagnitude > scareRadius * scareRadius)
			{
				return;
			}

			// With a flock, one bird's detection scares every member; a bird without a flock flees
			// alone.
			if (_flock != null)
			{
				_flock.Scare(_player.position);
			}
			else
			{
				FlyAwayFrom(_player.position);
			}
		}

		private void ResolvePlayer()
		{
			// Prefers the first player registered with the level manager and falls back to a tag
			// search. A blank tag disables the fallback.
			var topDownPlayers = MoreMountains.TopDownEngine.LevelManager.Instance?.Players;
			if (topDownPlayers != null && topDownPlayers.Count > 0 && topDownPlayers[0] != null)
			{
				_player = topDownPlayers[0].transform;
				return;
			}

			GameObject player = string.IsNullOrWhiteSpace(playerTag)
				? null
				: GameObject.FindGameObjectWithTag(playerTag);
			_player = player != null ? player.transform : null;
		}

		private BirdState ChooseNextGroundedState()
		{
			// Negative weights count as zero. Example with 0.42, 0.33 and 0.25: a roll of 0.6 is
			// not below 0.42, drops to 0.18, which is below 0.33, so the result is Walking. Rolls
			// from 0.75 up give Pecking.
			float totalWeight = Mathf.Max(0f, idleWeight) + Mathf.Max(0f, walkWeight) + Mathf.Max(0f, peckWeight);
			if (totalWeight <= 0f)
			{
				return BirdState.Idle;
			}

			float roll = Random.Range(0f, totalWeight);
			if (roll < idleWeight)
			{
				return BirdState.Idle;
			}

			roll -= Mathf.Max(0f, idleWeight);

			return roll < walkWeight ? BirdState.Walking : BirdState.Pecking;
		}

		private void EnterGroundedState(BirdState state)
		{
			_state = state;
			if (state == BirdState.Walking)
			{
				ChooseWalkDirection();
			}

			Vector2 durationRange = state switch
			{
				BirdState.Walking => walkDurationRange,
				BirdState.Pecking => peckDurationRange,
				_ => idleDurationRange
			};
			// The idle range also covers any other state passed in.
			_stateEndsAt = Time.time + RandomInOrderedRange(durationRange);

			// A new random phase means each state does not always start on its first frame.
			_animationTime = Random.Range(0f, 4f);
		}

		private void ChooseWalkDirection()
		{
			Vector2 homeBias = _homePosition - (Vector2)transform.position;
			Vector2 randomDirection = Random.insideUnitCircle.normalized;
			// Normalizing a zero sample gives zero, so a fixed direction replaces it.
			if (randomDirection == Vector2.zero)
			{
				randomDirection = Vector2.right;
			}

			// The pull toward home grows with distance. At home the direction is fully random; at
			// the roam radius it is weighted three quarters toward home before renormalizing.
			float homeInfluence = Mathf.Clamp01(homeBias.magnitude / _roamRadius);
			_walkDirection = Vector2.Lerp(randomDirection, homeBias.normalized, homeInfluence * 0.75f).normalized;
			_walkSpeed = RandomInOrderedRange(walkSpeedRange);
			ApplyFacing(_walkDirection.x);
		}

		private void UpdateAnimation()
		{
			if (targetRenderer == null)
			{
				return;
			}

			Sprite[] frames;
			float fps;
			switch (_state)
			{
				case BirdState.Walking: frames = walkFrames; fps = walkFramesPerSecond; break;
				case BirdState.Pecking: frames = peckFrames; fps = peckFramesPerSecond; break;
				case BirdState.FlyingAway: frames = flyFrames; fps = flyFramesPerSecond; break;
				default: frames = idleFrames; fps = idleFramesPerSecond; break;
			}

			if (frames == null || frames.Length == 0)
			{
				return;
			}

			_animationTime += Time.deltaTime;
			// Example: after 1.3 s at 8 fps with 4 frames, floor(10.4) = 10 and 10 % 4 = 2, the
			// third frame. A null frame keeps the previous sprite.
			int frame = Mathf.FloorToInt(_animationTime * Mathf.Max(0.1f, fps)) % frames.Length;
			if (frames[frame] != null)
			{
				targetRenderer.sprite = frames[frame];
			}
		}

		private void ApplyFacing(float horizontalDirection)
		{
			// Near-vertical movement keeps the current facing instead of flipping on tiny x
			// values.
			if (targetRenderer == null || Mathf.Abs(horizontalDirection) < 0.01f)
			{
				return;
			}

			bool movingLeft = horizontalDirection < 0f;
			// The sprite flips when the bird moves against the direction the artwork faces.
			targetRenderer.flipX = sourceFacesRight ? movingLeft : !movingLeft;
		}

		private static float RandomInOrderedRange(Vector2 range)
		{
			// Sorting the ends lets inspector ranges be entered in either order.
			return Random.Range(Mathf.Min(range.x, range.y), Mathf.Max(range.x, range.y));
		}
	}
}
