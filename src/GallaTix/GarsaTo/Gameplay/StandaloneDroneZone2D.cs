/*
 * Runs a 2D trigger zone that wakes drones placed in the scene and spawns more from a prefab while
 * the player is inside, capping how many are alive at once and how many appear in total. Awake
 * registers placed drones and loads any saved cleared flag, and Start then fills an inactive pool
 * sized to the remaining budget. Update and the player entering call SpawnUntilActiveLimit, which
 * picks a free spot, flies a pooled or new drone in along an arc and registers it. Each drone's
 * OnDefeated event lowers the live count, and once the whole budget is defeated the zone is marked
 * cleared and can save that flag in PlayerPrefs.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace GallaTix.GarsaTo.Gameplay
{
    [RequireComponent(typeof(Collider2D))]
    [DisallowMultipleComponent]
    public class StandaloneDroneZone2D : MonoBehaviour
    {
        private enum SpawnPointSelectionMode { Sequential, Random }

        [Header("Authored Drones")]
        [SerializeField] private StandaloneDroneEnemy[] drones;
        /// <summary>
        /// Only used when the drones array is null or empty, so a filled array is never replaced.
        /// </summary>
        [SerializeField] private bool autoFindDronesInChildren = true;
        /// <summary>
        /// When true, placed drones use up part of maxTotalDrones, so with a budget of 6 and 2
        /// placed drones only 4 can be spawned.
        /// </summary>
        [SerializeField] private bool countAuthoredDronesTowardsTotal = true;
        [SerializeField] private string playerTag = "Player";

        [Header("Spawning")]
        [SerializeField] private bool spawnOnlyWhilePlayerInside = true;
        [SerializeField] private bool spawnImmediatelyOnPlayerEnter = true;
        [SerializeField] private StandaloneDroneEnemy dronePrefab;
        [SerializeField] private Transform[] spawnPoints;
        [SerializeField] private SpawnPointSelectionMode spawnPointSelectionMode = SpawnPointSelectionMode.Sequential;
        [SerializeField] private float spawnInterval = 1.25f;
        [SerializeField] private int maxActiveDrones = 2;
        /// <summary>
        /// Zero or less means no total limit; the zone then never counts as cleared.
        /// </summary>
        [SerializeField] private int maxTotalDrones = 6;
        [SerializeField] private bool avoidOccupiedSpawnPositions = true;
        /// <summary>
        /// A spot counts as taken when a reserved spot or a live drone is within this distance in
        /// the XY plane.
        /// </summary>
        [SerializeField] private float occupiedSpawnRadius = 0.85f;
        /// <summary>
        /// How far from a taken spot each retry candidate is placed.
        /// </summary>
        [SerializeField] private float occupiedSpawnOffsetRadius = 0.55f;
        [SerializeField] private int occupiedSpawnOffsetAttempts = 8;

        [Tooltip("Pre-instantiates the spawn budget as inactive instances at scene load, so entering the zone doesn't pay Instantiate+Awake on the combat-start frame.")]
        [SerializeField] private bool preinstantiateSpawnedDrones = true;

        [Header("Spawn Entrance")]
        [SerializeField] private bool useSpawnEntrance = true;
        /// <summary>
        /// Offset from the final spot to where a spawned drone starts its flight; a near-zero
        /// vector falls back to left.
        /// </summary>
        [SerializeField] private Vector2 spawnEntranceDirection = new Vector2(-1f, 0f);
        [SerializeField] private float spawnEntranceDistance = 4f;
        [SerializeField] private float spawnEntranceDuration = 0.65f;
        [SerializeField] private float spawnEntranceArcHeight = 0.35f;
        [SerializeField] private float spawnEntranceRandomSpread = 0.35f;
        [SerializeField] private bool disableCollisionDuringEntrance = true;

        [Header("Clearing")]
        [SerializeField] private bool clearingAreaStopsDronesComingBack = true;
        [SerializeField] private bool disableAuthoredDronesWhenLoadedCleared = true;
        [SerializeField] private bool persistClearedArea;
        /// <summary>
        /// Empty keys get the default scene name, a dot and the object name in Reset and Awake.
        /// </summary>
        [SerializeField] private string clearedStateKey;

        private const string ClearedPrefsPrefix = "GarsaTo.DroneZone.Cleared.";

        private readonly List<StandaloneDroneEnemy> _registeredDrones = new List<StandaloneDroneEnemy>();
        /// <summary>
        /// Final spots of drones still flying in; their transforms are elsewhere, so this list
        /// keeps a batch from picking the same spot twice.
        /// </summary>
        private readonly List<Vector3> _reservedSpawnPositions = new List<Vector3>();
        /// <summary>
        /// Inactive prefab copies made in Start and handed out before any new Instantiate call.
        /// </summary>
        private readonly Queue<StandaloneDroneEnemy> _pooledDrones = new Queue<StandaloneDroneEnemy>();
        private Collider2D _trigger;
        private Collider2D _currentPlayerCollider;
        /// <summary>
        /// Registered drones that are active and undefeated, lowered by each defeat and never below
        /// zero.
        /// </summary>
        private int _activeDroneCount;
        /// <summary>
        /// Placed drones (when counted) plus every spawned drone, checked against maxTotalDrones.
        /// </summary>
        private int _totalSpawnedOrAuthored;
        private int _defeatedCount;
        private float _nextSpawnTime;
        private bool _playerInside;
        private bool _isCleared;
        private int _nextSpawnPointIndex;

        /// <summary>
        /// With a budget of 6 and 4 used this is true; with a budget of 0 it is always true.
        /// </summary>
        private bool HasSpawnBudget => maxTotalDrones <= 0 || _totalSpawnedOrAuthored < maxTotalDrones;

        private bool CanSpawnNow
        {
            get
            {
                if (_isCleared && clearingAreaStopsDronesComingBack)
                    return false;

                if (spawnOnlyWhilePlayerInside && !_playerInside)
                    return false;

                // The live cap is floored at zero, so a negative maxActiveDrones blocks spawning
                // instead of allowing unlimited drones.
                return dronePrefab != null && HasSpawnBudget && _activeDroneCount < Mathf.Max(0, maxActiveDrones);
            }
        }

        /// <summary>
        /// Unity editor callback that fills defaults when the component is added or reset, matching
        /// what Awake does at runtime.
        /// </summary>
        private void Reset()
        {
            _trigger = GetComponent<Collider2D>();
            if (_trigger != null)
                _trigger.isTrigger = true;

            drones = GetComponentsInChildren<StandaloneDroneEnemy>(true);
            if (string.IsNullOrWhiteSpace(clearedStateKey))
                clearedStateKey = gameObject.scene.name + "." + name;
        }

        private void Awake()
        {
            _trigger = GetComponent<Collider2D>();
            if (_trigger != null)
                _trigger.isTrigger = true;

            if (drones == null || drones.Length == 0)
            {
                if (autoFindDronesInChildren)
                    drones = GetComponentsInChildren<StandaloneDroneEnemy>(true);
            }

            if (string.IsNullOrWhiteSpace(clearedStateKey))
                clearedStateKey = gameObject.scene.name + "." + name;

            // Loaded before registration so the cleared check below can deactivate the drones that
            // were just registered and counted.
            _isCleared = LoadClearedState();
            RegisterAuthoredDrones();

            if (_isCleared && clearingAreaStopsDronesComingBack && disableAuthoredDronesWhenLoadedCleared)
                DisableAuthoredDrones();
        }

        private void OnEnable()
        {
            // Resubscribes after OnDisable removed the handlers; on the first enable this repeats
            // Awake's subscription, which SubscribeDrone keeps from doubling.
            for (int i = 0; i < _registeredDrones.Count; i++)
                SubscribeDrone(_registeredDrones[i]);
        }

        private void Start()
        {
            // Runs after Awake, so placed drones are already counted when the pool size is worked
            // out.
            PrewarmDronePool();
        }

        private void PrewarmDronePool()
        {
            if (!preinstantiateSpawnedDrones || dronePrefab == null)
                return;

            if (_isCleared && clearingAreaStopsDronesComingBack)
                return;

            // With a budget of 6 and 2 placed drones counted, 4 copies are made; with no budget
            // the pool only covers one full set of live drones.
            int poolSize = maxTotalDrones > 0
                ? Mathf.Max(0, maxTotalDrones - _totalSpawnedOrAuthored)
                : Mathf.Max(0, maxActiveDrones);

            for (int i = 0; i < poolSize; i++)
            {
                // Copies are parented to the zone and made inactive at once, so they neither act
                // nor count as live until handed out.
                StandaloneDroneEnemy d = Instantiate(dronePrefab, transform.position, Quaternion.identity, transform);
                d.gameObject.SetActive(false);
                _pooledDrones.Enqueue(d);
            }
        }

        private StandaloneDroneEnemy TakeOrInstantiateDrone(Vector3 entryPosition)
        {
            // Pooled entries destroyed since prewarming compare equal to null and are dropped;
            // once the queue is empty a new copy is made.
            while (_pooledDrones.Count > 0)
            {
                StandaloneDroneEnemy pooled = _pooledDrones.Dequeue();
                if (pooled == null)
                    continue;

                // Positioned before activation so the drone is never seen at the old pooled
                // position.
                pooled.transform.SetPositionAndRotation(entryPosition, Quaternion.identity);
                pooled.gameObject.SetActive(true);
                return pooled;
            }

            return Instantiate(dronePrefab, entryPosition, Quaternion.identity, transform);
        }

        private void OnValidate()
        {
            Collider2D trigger = GetComponent<Collider2D>();
            if (trigger != null)
                trigger.isTrigger = true;

            // Editor-side clamps; the runtime code still applies its own minimums where a value
            // must be positive.
            maxActiveDrones = Mathf.Max(0, maxActiveDrones);
            maxTotalDrones = Mathf.Max(0, maxTotalDrones);
            spawnInterval = Mathf.Max(0f, spawnInterval);
            spawnEntranceDistance = Mathf.Max(0f, spawnEntranceDistance);
            spawnEntranceDuration = Mathf.Max(0f, spawnEntranceDuration);
            spawnEntranceArcHeight = Mathf.Max(0f, spawnEntranceArcHeight);
            spawnEntranceRandomSpread = Mathf.Max(0f, spawnEntranceRandomSpread);
            occupiedSpawnRadius = Mathf.Max(0.01f, occupiedSpawnRadius);
            occupiedSpawnOffsetRadius = Mathf.Max(0f, occupiedSpawnOffsetRadius);
            occupiedSpawnOffsetAttempts = Mathf.Max(1, occupiedSpawnOffsetAttempts);
        }

        private void OnDisable()
        {
            // Only the defeat handler is removed; the drones stay registered and OnEnable
            // subscribes them again.
            for (int i = 0; i < _registeredDrones.Count; i++)
            {
                if (_registeredDrones[i] != null)
                    _registeredDrones[i].OnDefeated -= HandleDroneDefeated;
            }
        }

        private void Update()
        {
            if (!CanSpawnNow || Time.time < _nextSpawnTime)
                return;

            SpawnUntilActiveLimit();
            // The timer starts only after a batch, so between batches a defeat does not trigger a
            // refill until spawnInterval has passed.
            _nextSpawnTime = Time.time + spawnInterval;
        }

        private void OnTriggerEnter2D(Collider2D other)
        {
            if (!TryAcceptPlayer(other))
                return;

            _playerInside = true;
            // A later accepted collider replaces this one, and only the collider stored here can
            // end the player's presence on exit.
            _currentPlayerCollider = other;
            ActivateRegisteredDrones(other);

            // An immediate batch fills up to the live cap at once; the timer below then delays the
            // next refill by one interval.
            if (spawnImmediatelyOnPlayerEnter)
                SpawnUntilActiveLimit();

            _nextSpawnTime = Time.time + spawnInterval;
        }

        private void OnTriggerExit2D(Collider2D other)
        {
            // Exits from other colliders of the same player are ignored, so leaving with one
            // collider while another that entered first is still inside does not put the drones to
            // sleep.
            if (_currentPlayerCollider != other || !IsPlayer(other))
                return;

            _playerInside = false;
            _currentPlayerCollider = null;
            DeactivateRegisteredDrones(other);
        }

        /// <summary>
        /// Clears the flag, the defeat count and the saved key, and recounts the total from
        /// registered drones that still exist; drone objects and the live count are left as they
        /// are.
        /// </summary>
        public void ResetClearedState()
        {
            _isCleared = false;
            _defeatedCount = 0;
            _totalSpawnedOrAuthored = countAuthoredDronesTowardsTotal ? CountRegisteredDrones() : 0;
            PlayerPrefs.DeleteKey(GetClearedPrefsKey());
        }

        private void RegisterAuthoredDrones()
        {
            if (drones == null)
                return;

            for (int i = 0; i < drones.Length; i++)
                RegisterDrone(drones[i], countAuthoredDronesTowardsTotal);
        }

        private void RegisterDrone(StandaloneDroneEnemy drone, bool countTowardsTotal)
        {
            // The Contains check keeps a drone from being counted twice toward the live count or
            // the total.
            if (drone == null || _registeredDrones.Contains(drone))
                return;

            _registeredDrones.Add(drone);
            // Drones get the zone's trigger collider before they are subscribed and counted.
            drone.SetPatrolZone(_trigger);
            SubscribeDrone(drone);

            // Inactive or already defeated drones are tracked but not counted as live.
            if (drone.gameObject.activeInHierarchy && !drone.IsDefeated)
                _activeDroneCount++;

            // Spawned drones always pass true, so every spawn uses up budget.
            if (countTowardsTotal)
                _totalSpawnedOrAuthored++;
        }

        private void ActivateRegisteredDrones(Collider2D playerCollider)
        {
            for (int i = 0; i < _registeredDrones.Count; i++)
            {
                if (_registeredDrones[i] != null)
                    _registeredDrones[i].PlayerEntered(playerCollider);
            }
        }

        private void DeactivateRegisteredDrones(Collider2D playerCollider)
        {
            for (int i = 0; i < _registeredDrones.Count; i++)
            {
                if (_registeredDrones[i] != null)
                    _registeredDrones[i].PlayerExited(playerCollider);
            }
        }

        private void SpawnUntilActiveLimit()
        {
            // Each SpawnDrone registers one drone, which raises the total and, when the drone is
            // live, the live count, so the loop stops once either cap is reached.
            while (CanSpawnNow)
                SpawnDrone();
        }

        private void SpawnDrone()
        {
            Vector3 spawnPosition = ResolveSpawnPosition();
            // Reserved before the flight starts, because the drone's transform is still at the
            // entry point while the next drone in the batch looks for a spot.
            _reservedSpawnPositions.Add(spawnPosition);
            Vector3 entryPosition = useSpawnEntrance ? ResolveSpawnEntrancePosition(spawnPosition) : spawnPosition;
            StandaloneDroneEnemy drone = TakeOrInstantiateDrone(entryPosition);
            RegisterDrone(drone, true);

            if (useSpawnEntrance && spawnEntranceDuration > 0f)
            {
                // With an entrance but zero duration the drone starts at the entry point and is
                // snapped to the spot at once below.
                StartCoroutine(SpawnEntranceRoutine(drone, spawnPosition));
                return;
            }

            FinishSpawnEntrance(drone, spawnPosition);
        }

        private IEnumerator SpawnEntranceRoutine(StandaloneDroneEnemy drone, Vector3 spawnPosition)
        {
            if (drone == null)
                yield break;

            // Collision is turned back on in FinishSpawnEntrance, which runs whether the flight
            // completes or the drone is destroyed.
            if (disableCollisionDuringEntrance)
                drone.SetSpawnEntranceCollision(false);

            Vector3 startPosition = drone.transform.position;
            float elapsed = 0f;
            // The 0.01 floor keeps the division below from being by zero.
            float duration = Mathf.Max(0.01f, spawnEntranceDuration);

            while (drone != null && elapsed < duration)
            {
                float progress = Mathf.Clamp01(elapsed / duration);
                // Cubic ease-out: progress 0.5 gives 0.875 of the way, so the drone slows as it
                // arrives.
                float eased = 1f - Mathf.Pow(1f - progress, 3f);
                Vector3 currentPosition = Vector3.Lerp(startPosition, spawnPosition, eased);

                if (spawnEntranceArcHeight > 0f)
                    currentPosition += Vector3.up * (Mathf.Sin(progress * Mathf.PI) * spawnEntranceArcHeight);

                drone.transform.position = currentPosition;
                elapsed += Time.deltaTime;
                yield return null;
            }

            FinishSpawnEntrance(drone, spawnPosition);
        }

        private void FinishSpawnEntrance(StandaloneDroneEnemy drone, Vector3 spawnPosition)
        {
            // A drone destroyed mid-flight still gives its reserved spot back, so later spawns are
            // not blocked by it.
            if (drone == null)
            {
                _reservedSpawnPositions.Remove(spawnPosition);
                return;
            }

            drone.transform.position = spawnPosition;
            // The final spot, not the entry point, becomes the drone's anchor.
            drone.SetPatrolAnchor(spawnPosition);
            _reservedSpawnPositions.Remove(spawnPosition);

            if (disableCollisionDuringEntrance)
                drone.SetSpawnEntranceCollision(true);

            // Drones that arrive after the player entered missed ActivateRegisteredDrones, so they
            // are told about the player here.
            if (_playerInside && _currentPlayerCollider != null)
                drone.PlayerEntered(_currentPlayerCollider);
        }

        private Vector3 ResolveSpawnEntrancePosition(Vector3 spawnPosition)
        {
            Vector2 direction = spawnEntranceDirection.sqrMagnitude > 0.001f
                ? spawnEntranceDirection.normalized
                : Vector2.left;
            // Perpendicular to the direction: for the default (-1, 0) this is (0, -1), so with
            // distance 4 and spread 0.35 the start is 4 units left and up to 0.35 up or down.
            Vector2 lateral = new Vector2(-direction.y, direction.x);
            float spread = spawnEntranceRandomSpread > 0f
                ? Random.Range(-spawnEntranceRandomSpread, spawnEntranceRandomSpread)
                : 0f;
            return spawnPosition + (Vector3)direction * Mathf.Max(0f, spawnEntranceDistance) + (Vector3)lateral * spread;
        }

        private Vector3 ResolveSpawnPosition()
        {
            // Spawn points come first, then a random spot inside the trigger's bounds, then the
            // zone's own position.
            if (spawnPoints != null && spawnPoints.Length > 0)
            {
                Transform chosenSpawnPoint = spawnPointSelectionMode == SpawnPointSelectionMode.Random
                    ? ResolveRandomSpawnPoint()
                    : ResolveSequentialSpawnPoint();

                if (chosenSpawnPoint != null)
                    return ResolveUnoccupiedSpawnPosition(chosenSpawnPoint.position);
            }

            if (_trigger != null)
            {
                Bounds bounds = _trigger.bounds;
                Vector3 random = new Vector3(
                    Random.Range(bounds.min.x, bounds.max.x),
                    Random.Range(bounds.min.y, bounds.max.y),
                    transform.position.z);
                return ResolveUnoccupiedSpawnPosition(random);
            }

            return ResolveUnoccupiedSpawnPosition(transform.position);
        }

        private Vector3 ResolveUnoccupiedSpawnPosition(Vector3 preferredPosition)
        {
            // An unoccupied preferred spot is returned unclamped; only the retry candidates are
            // kept inside the trigger's bounds.
            if (!avoidOccupiedSpawnPositions || !IsSpawnPositionOccupied(preferredPosition) || occupiedSpawnOffsetRadius <= 0f)
                return preferredPosition;

            float offsetRadius = Mathf.Max(0f, occupiedSpawnOffsetRadius);
            int attempts = Mathf.Max(1, occupiedSpawnOffsetAttempts);
            for (int i = 0; i < attempts; i++)
            {
                // Candidates are spread evenly around a circle with up to 0.25 radians of jitter;
                // with 8 attempts that is about 0.785 radians apart.
                float angle = (i / (float)attempts) * Mathf.PI * 2f + Random.Range(-0.25f, 0.25f);
                Vector3 offset = new Vector3(Mathf.Cos(angle), Mathf.Sin(angle), 0f) * offsetRadius;
                Vector3 candidate = preferredPosition + offset;
                if (!IsSpawnPositionOccupied(candidate))
                    return ClampSpawnPosition(candidate);
            }

            // When every candidate is taken, a random direction at the offset radius is used
            // without checking whether it is free.
            return ClampSpawnPosition(preferredPosition + (Vector3)(Random.insideUnitCircle.normalized * offsetRadius));
        }

        private bool IsSpawnPositionOccupied(Vector3 position)
        {
            // The 0.85 default gives a squared radius of 0.7225; distances ignore Z.
            float radiusSqr = Mathf.Max(0.01f, occupiedSpawnRadius) * Mathf.Max(0.01f, occupiedSpawnRadius);

            for (int i = 0; i < _reservedSpawnPositions.Count; i++)
            {
                if (((Vector2)_reservedSpawnPositions[i] - (Vector2)position).sqrMagnitude <= radiusSqr)
                    return true;
            }

            for (int i = 0; i < _registeredDrones.Count; i++)
            {
                StandaloneDroneEnemy drone = _registeredDrones[i];
                // Destroyed, defeated and inactive drones, pooled copies included, do not take up
                // space.
                if (drone == null || drone.IsDefeated || !drone.gameObject.activeInHierarchy)
                    continue;

                if (((Vector2)drone.transform.position - (Vector2)position).sqrMagnitude <= radiusSqr)
                    return true;
            }

            return false;
        }

        private Vector3 ClampSpawnPosition(Vector3 position)
        {
            if (_trigger == null)
                return position;

            Bounds bounds = _trigger.bounds;
            return new Vector3(
                Mathf.Clamp(position.x, bounds.min.x, bounds.max.x),
                Mathf.Clamp(position.y, bounds.min.y, bounds.max.y),
                position.z);
        }

        private Transform ResolveSequentialSpawnPoint()
        {
            for (int i = 0; i < spawnPoints.Length; i++)
            {
                // Wraps from the saved index and skips empty slots: with 3 points, slot 1 empty
                // and the index at 1, slot 2 is chosen and the index becomes 3, which the modulo
                // turns into 0 on the next call.
                int index = (_nextSpawnPointIndex + i) % spawnPoints.Length;
                if (spawnPoints[index] == null)
                    continue;

                _nextSpawnPointIndex = index + 1;
                return spawnPoints[index];
            }

            return null;
        }

        private Transform ResolveRandomSpawnPoint()
        {
            // Picks evenly among non-null points: with points [A, null, B] the count is 2 and a
            // target of 1 skips A and returns B.
            int validCount = 0;
            for (int i = 0; i < spawnPoints.Length; i++)
            {
                if (spawnPoints[i] != null)
                    validCount++;
            }

            if (validCount == 0)
                return null;

            int target = Random.Range(0, validCount);
            for (int i = 0; i < spawnPoints.Length; i++)
            {
                if (spawnPoints[i] == null)
                    continue;

                if (target == 0)
                    return spawnPoints[i];

                target--;
            }

            return null;
        }

        private void HandleDroneDefeated(StandaloneDroneEnemy drone)
        {
            if (drone != null)
                drone.OnDefeated -= HandleDroneDefeated;

            _activeDroneCount = Mathf.Max(0, _activeDroneCount - 1);
            _defeatedCount++;

            // A clear ends handling here, so the timer below is not changed.
            if (IsAreaCleared())
            {
                MarkCleared();
                return;
            }

            if (!clearingAreaStopsDronesComingBack)
                _nextSpawnTime = Time.time + spawnInterval;
        }

        private void SubscribeDrone(StandaloneDroneEnemy drone)
        {
            if (drone == null)
                return;

            // Removing before adding leaves exactly one subscription however often this runs.
            drone.OnDefeated -= HandleDroneDefeated;
            drone.OnDefeated += HandleDroneDefeated;
        }

        private bool IsAreaCleared()
        {
            if (maxTotalDrones <= 0)
                return false;

            // With a budget of 6 the zone is cleared only once all 6 have been used and none is
            // live.
            return _totalSpawnedOrAuthored >= maxTotalDrones && _activeDroneCount <= 0;
        }

        private void MarkCleared()
        {
            _isCleared = true;

            if (persistClearedArea)
                PlayerPrefs.SetInt(GetClearedPrefsKey(), 1);

            // When clearing does not stop the drones, the flag and the saved key are reverted at
            // once, so the cleared state never lasts.
            if (!clearingAreaStopsDronesComingBack)
            {
                _isCleared = false;

                if (persistClearedArea)
                    PlayerPrefs.DeleteKey(GetClearedPrefsKey());
            }
        }

        private void DisableAuthoredDrones()
        {
            // Called only from Awake, when the list holds just placed drones, so only those are
            // deactivated.
            for (int i = 0; i < _registeredDrones.Count; i++)
            {
                if (_registeredDrones[i] != null)
                    _registeredDrones[i].gameObject.SetActive(false);
            }

            _activeDroneCount = 0;
        }

        private bool LoadClearedState()
        {
            // Without persistence the saved key is never read, so each scene load starts
            // uncleared.
            return persistClearedArea && PlayerPrefs.GetInt(GetClearedPrefsKey(), 0) == 1;
        }

        private string GetClearedPrefsKey()
        {
            return ClearedPrefsPrefix + clearedStateKey;
        }

        private int CountRegisteredDrones()
        {
            int count = 0;
            for (int i = 0; i < _registeredDrones.Count; i++)
            {
                // Destroyed drones compare equal to null and are left out of the count.
                if (_registeredDrones[i] != null)
                    count++;
            }
            return count;
        }

        private bool TryAcceptPlayer(Collider2D other)
        {
            // A zone cleared for good ignores the player, so its drones are not woken and nothing
            // spawns.
            if (_isCleared && clearingAreaStopsDronesComingBack)
                return false;

            return IsPlayer(other);
        }

        private bool IsPlayer(Collider2D other)
        {
            if (other == null)
                return false;

            if (other.CompareTag(playerTag))
                return true;

            // Also accepts colliders whose attached Rigidbody2D carries the tag, which covers
            // untagged child colliders on the player.
            return other.attachedRigidbody != null && other.attachedRigidbody.CompareTag(playerTag);
        }
    }
}
