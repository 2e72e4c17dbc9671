/*
 * Runs a wave-based arena. BindSession chooses the profile, and BeginRun moves the player in and
 * starts RunRoutine. For each wave, RunRoutine spawns destructibles, then spawns enemies against a
 * budget, then waits until every tracked enemy is gone. Enemy deaths come back through
 * NotifyEnemyDeath, which updates the tracked list and the per-entry alive counts that the
 * profile's enemy picking consults. EndRun can be reached by completion, player death or an
 * outside caller, and _ending makes it act once per run. EndRunRoutine then waits, destroys
 * spawns, clears powerups and returns the player. State, wave and enemy counts are published
 * through events.
 */
using System;
using System.Collections.Generic;
using MoreMountains.TopDownEngine;
using UnityEngine;

namespace GallaTix.GarsaTo.Minigames.Roguelike
{
    public sealed class RoguelikeArenaController : MonoBehaviour
    {
        [Header("Config")]
        [SerializeField] private RoguelikeArenaProfile fallbackProfile;

        [Header("Scene References")]
        [SerializeField] private Transform playerSpawnPoint;
        [SerializeField] private Transform[] enemySpawnPoints = Array.Empty<Transform>();
        [SerializeField] private Transform[] destructibleSpawnPoints = Array.Empty<Transform>();
        [SerializeField] private Transform spawnedObjectsRoot;

        [Header("Rules")]
        [SerializeField] private bool returnPlayerOnEnd = true;
        [SerializeField] private float delayBeforeNextWave = 1.5f;
        [SerializeField] private float delayBeforeUnload = 1f;

        /// <summary>
        /// Holds every instantiated enemy and destructible so CleanupSpawns can destroy them at the
        /// end. Entries already destroyed in play are skipped by its null check.
        /// </summary>
        private readonly List<GameObject> _spawnedObjects = new();
        /// <summary>
        /// Holds the enemies still alive in the current wave. RunRoutine waits for this list to
        /// empty, and EnemiesRemaining reports its count.
        /// </summary>
        private readonly List<RoguelikeTrackedHealth> _trackedEnemies = new();
        /// <summary>
        /// Alive count per enemy entry, passed to the profile's PickEnemy through GetAliveCount.
        /// </summary>
        private readonly Dictionary<RoguelikeEnemyEntry, int> _aliveByEntry = new();

        private RoguelikeChallengeSession _session;
        private RoguelikeArenaProfile _profile;
        private Character _player;
        private Health _playerHealth;
        private Coroutine _runRoutine;
        private Coroutine _spawnRoutine;
        /// <summary>
        /// Set by EndRun so that it acts once. The wave and spawn loops poll it to stop, and
        /// BeginRun clears it for the next run.
        /// </summary>
        private bool _ending;

        public event Action<RoguelikeArenaState> StateChanged;
        public event Action<int, int> WaveChanged;
        public event Action<int> EnemiesRemainingChanged;
        public event Action<RoguelikeRunEndReason> RunEnded;

        public RoguelikeArenaState State { get; private set; } = RoguelikeArenaState.Inactive;
        public int CurrentWave { get; private set; }
        public int FinalWave => _profile ? _profile.FinalWave : 0;
        public int EnemiesRemaining => _trackedEnemies.Count;
        public RoguelikeArenaProfile Profile => _profile;
        /// <summary>
        /// Starting, Completed, Failed, CleaningUp and Inactive count as not running. As a result,
        /// the bounds trigger ignores exits during the end delay and cleanup.
        /// </summary>
        public bool IsRunning => State == RoguelikeArenaState.WaveIntro ||
                                 State == RoguelikeArenaState.WaveActive ||
                                 State == RoguelikeArenaState.WaveCleared;

        public void BindSession(RoguelikeChallengeSession session)
        {
            _session = session;
            // Without a session, or with a session that has no profile, the inspector
            // fallbackProfile is used. If both are null, BeginRun only logs a warning.
            _profile = session != null && session.ArenaProfile != null ? session.ArenaProfile : fallbackProfile;
        }

        public void BeginRun()
        {
            // Any earlier run and spawn coroutines are stopped first, so a restart does not leave
            // two loops spawning into the same lists.
            if (_runRoutine != null)
                StopCoroutine(_runRoutine);
            if (_spawnRoutine != null)
            {
                StopCoroutine(_spawnRoutine);
                _spawnRoutine = null;
            }

            if (_profile == null)
            {
                Debug.LogWarning($"{name}: No RoguelikeArenaProfile available.", this);
                return;
            }

            _ending = false;
            // The player is resolved first because the death subscription, the teleport and the
            // powerup controller all act on it. Each of those steps does nothing if no player is
            // found.
            _player = ResolvePlayer();
            SubscribePlayerDeath();
            TeleportPlayerToArena();
            EnsurePlayerPowerupController();
            _runRoutine = StartCoroutine(RunRoutine());
        }

        public void EndRun(RoguelikeRunEndReason reason)
        {
            // Repeated calls are ignored until BeginRun clears _ending, for example a player death
            // followed by a bounds exit.
            if (_ending)
                return;

            _ending = true;

            if (_runRoutine != null)
            {
                StopCoroutine(_runRoutine);
                _runRoutine = null;
            }

            // The end work runs in a coroutine so the unload delay can pass before cleanup.
            StartCoroutine(EndRunRoutine(reason));
        }

        private void OnDestroy()
        {
            UnsubscribePlayerDeath();
        }

        private System.Collections.IEnumerator RunRoutine()
        {
            SetState(RoguelikeArenaState.Starting);
            // Waves start at FirstWave but never below 1. For example, FirstWave 0 with FinalWave
            // 3 runs waves 1, 2 and 3.
            CurrentWave = Mathf.Max(1, _profile.FirstWave);

            while (!_ending && CurrentWave <= _profile.FinalWave)
            {
                WaveChanged?.Invoke(CurrentWave, _profile.FinalWave);
                SetState(RoguelikeArenaState.WaveIntro);
                SpawnWaveDestructibles(CurrentWave);
                // Destructibles appear at the start of the intro delay, before any enemy.
                yield return new WaitForSeconds(_profile.WaveIntroDelay);

                SetState(RoguelikeArenaState.WaveActive);
                _spawnRoutine = StartCoroutine(SpawnEnemiesForWave(CurrentWave));
                // Yielding on the spawn coroutine waits until the budget is spent or PickEnemy
                // returns null.
                yield return _spawnRoutine;
                _spawnRoutine = null;

                // Checked every frame until NotifyEnemyDeath has removed every tracked enemy.
                while (!_ending && _trackedEnemies.Count > 0)
                    yield return null;

                if (_ending)
                    yield break;

                SetState(RoguelikeArenaState.WaveCleared);
                CurrentWave++;
                // There is no wait after the final wave, so completion follows its clear directly.
                if (CurrentWave <= _profile.FinalWave)
                    yield return new WaitForSeconds(Mathf.Max(0f, delayBeforeNextWave));
            }

            // This point is also reached at once when FirstWave is above FinalWave, which
            // completes the run with no waves played.
            EndRun(RoguelikeRunEndReason.Completed);
        }

        private System.Collections.IEnumerator SpawnEnemiesForWave(int wave)
        {
            // Each spawn takes at least 1 from the budget. For example, a budget of 5 with picks
            // costing 2, 2 and 1 drops to 3, then 1, then 0, and spawning stops. A cost of 0 or
            // less is charged as 1.
            int remainingBudget = _profile.GetWaveBudget(wave);
            while (!_ending && remainingBudget > 0)
            {
                // Limits enemies alive at once to MaxAliveEnemies by waiting for deaths before the
                // next spawn.
                while (!_ending && _trackedEnemies.Count >= _profile.MaxAliveEnemies)
                    yield return null;

                RoguelikeEnemyEntry entry = _profile.PickEnemy(wave, remainingBudget, GetAliveCount);
                // A null pick ends this wave's spawning even if budget is left.
                if (entry == null)
                    yield break;

                SpawnEnemy(entry, wave);
                remainingBudget -= Mathf.Max(1, entry.budgetCost);
                yield return new WaitForSeconds(_profile.SpawnInterval);
            }
        }

        private void SpawnEnemy(RoguelikeEnemyEntry entry, int wave)
        {
            // With no spawn points set, enemies appear at the controller's own position with no
            // rotation.
            Transform spawn = PickTransform(enemySpawnPoints);
            Vector3 position = spawn != null ? spawn.position : transform.position;
            Quaternion rotation = spawn != null ? spawn.rotation : Quaternion.identity;
            GameObject instance = Instantiate(entry.prefab, position, rotation, spawnedObjectsRoot);
            _spawnedObjects.Add(instance);

            ApplyEnemyScaling(instance, entry, wave);

            // A RoguelikeTrackedHealth already on the prefab is reused; otherwise one is added. It
            // is initialized with this controller and its entry, which is the pair
            // NotifyEnemyDeath later receives.
            RoguelikeTrackedHealth tracker = instance.GetComponent<RoguelikeTrackedHealth>();
            if (tracker == null)
                tracker = instance.AddComponent<RoguelikeTrackedHealth>();

            tracker.Initialize(this, entry);
            _trackedEnemies.Add(tracker);
            IncrementAlive(entry, 1);
            EnemiesRemainingChanged?.Invoke(_trackedEnemies.Count);
        }

        private void SpawnWaveDestructibles(int wave)
        {
            // Each pick may return null or an entry without a prefab, and that slot is then
            // skipped, so fewer than count may spawn. Destructibles are never tracked, so they do
            // not hold a wave open.
            int count = _profile.GetDestructibleCount(wave);
            for (int i = 0; i < count; i++)
            {
                RoguelikeDestructibleEntry entry = _profile.PickDestructible(wave);
                if (entry == null || entry.prefab == null)
                    continue;

                Transform spawn = PickTransform(destructibleSpawnPoints);
                Vector3 position = spawn != null ? spawn.position : transform.position;
                Quaternion rotation = spawn != null ? spawn.rotation : Quaternion.identity;
                GameObject instance = Instantiate(entry.prefab, position, rotation, spawnedObjectsRoot);
                _spawnedObjects.Add(instance);
            }
        }

        internal void NotifyEnemyDeath(RoguelikeTrackedHealth tracker, Health health, RoguelikeEnemyEntry entry)
        {
            if (tracker == null)
                return;

            // The entry's count is lowered through IncrementAlive, which never lets it drop below
            // zero.
            _trackedEnemies.Remove(tracker);
            IncrementAlive(entry, -1);
            if (_profile != null && _profile.DropTable != null)
                _profile.DropTable.TrySpawnDrop(health != null ? health.transform.position : tracker.transform.position, spawnedObjectsRoot, CurrentWave);
            EnemiesRemainingChanged?.Invoke(_trackedEnemies.Count);
        }

        private System.Collections.IEnumerator EndRunRoutine(RoguelikeRunEndReason reason)
        {
            // Every reason except Completed, including Cancelled, is shown as the Failed state.
            SetState(reason == RoguelikeRunEndReason.Completed ? RoguelikeArenaState.Completed : RoguelikeArenaState.Failed);
            yield return new WaitForSeconds(Mathf.Max(0f, delayBeforeUnload));

            // Cleanup waits until after the delay so the result state stays visible. RunEnded
            // fires only once the state is back to Inactive.
            SetState(RoguelikeArenaState.CleaningUp);
            CleanupSpawns();
            ClearPlayerPowerups();
            UnsubscribePlayerDeath();
            ReturnPlayer();

            SetState(RoguelikeArenaState.Inactive);
            RunEnded?.Invoke(reason);
        }

        private void CleanupSpawns()
        {
            // Each remaining tracker is released, then the list and the per-entry counts are reset
            // so the next run starts from zero.
            for (int i = _trackedEnemies.Count - 1; i >= 0; i--)
            {
                if (_trackedEnemies[i] != null)
                    _trackedEnemies[i].Release();
            }

            _trackedEnemies.Clear();
            _aliveByEntry.Clear();

            for (int i = _spawnedObjects.Count - 1; i >= 0; i--)
            {
                if (_spawnedObjects[i] != null)
                    Destroy(_spawnedObjects[i]);
            }

            _spawnedObjects.Clear();
            EnemiesRemainingChanged?.Invoke(0);
        }

        private void ApplyEnemyScaling(GameObject instance, RoguelikeEnemyEntry entry, int wave)
        {
            if (instance == null || entry == null)
                return;

            // Entry multipliers are floored at 0.01 and combined with the profile's wave
            // multiplier. For example, 1.5 times 2 gives 3, so MaximumHealth 100 becomes 300 and
            // health is refilled to 300. A combined value of 1 leaves health untouched.
            float healthMultiplier = Mathf.Max(0.01f, entry.healthMultiplier) * _profile.GetHealthMultiplier(wave);
            Health health = instance.GetComponentInChildren<Health>();
            if (health != null && !Mathf.Approximately(healthMultiplier, 1f))
            {
                health.MaximumHealth *= healthMultiplier;
                health.InitialHealth *= healthMultiplier;
                health.SetHealth(health.MaximumHealth);
                health.UpdateHealthBar(true);
            }

            float speedMultiplier = Mathf.Max(0.01f, entry.speedMultiplier) * _profile.GetSpeedMultiplier(wave);
            CharacterMovement movement = instance.GetComponentInChildren<CharacterMovement>();
            if (movement != null && !Mathf.Approximately(speedMultiplier, 1f))
            {
                // MovementSpeed is set from the new WalkSpeed so the scaled speed applies straight
                // away.
                movement.WalkSpeed *= speedMultiplier;
                movement.MovementSpeed = movement.WalkSpeed;
            }
        }

        private void TeleportPlayerToArena()
        {
            if (_player == null || playerSpawnPoint == null)
                return;

            _player.transform.position = playerSpawnPoint.position;
        }

        private void ReturnPlayer()
        {
            // The player is moved back only if returning is enabled and the session holds a return
            // position. Otherwise the player stays where the run ended.
            if (!returnPlayerOnEnd || _player == null || _session == null || !_session.HasReturnPosition)
                return;

            _player.transform.position = _session.ReturnPosition;
        }

        private void EnsurePlayerPowerupController()
        {
            if (_player == null)
                return;

            RoguelikePlayerPowerupController controller = _player.GetComponent<RoguelikePlayerPowerupController>();
            // An existing controller on the player is reused. BindArena attaches it to this arena
            // on every BeginRun.
            if (controller == null)
                controller = _player.gameObject.AddComponent<RoguelikePlayerPowerupController>();

            controller.BindArena(this);
        }

        private void ClearPlayerPowerups()
        {
            if (_player == null)
                return;

            RoguelikePlayerPowerupController controller = _player.GetComponent<RoguelikePlayerPowerupController>();
            if (controller != null)
                controller.ClearAll();
        }

        private void SubscribePlayerDeath()
        {
            // Unsubscribing first stops a repeated BeginRun from leaving a handler on the earlier
            // Health.
            UnsubscribePlayerDeath();
            if (_player == null)
                return;

            // Uses the Character's own CharacterHealth if set, otherwise the first Health found in
            // its children.
            _playerHealth = _player.CharacterHealth != null ? _player.CharacterHealth : _player.GetComponentInChildren<Health>();
            if (_playerHealth != null)
                _playerHealth.OnDeath += HandlePlayerDeath;
        }

        private void UnsubscribePlayerDeath()
        {
            if (_playerHealth != null)
            {
                _playerHealth.OnDeath -= HandlePlayerDeath;
                _playerHealth = null;
            }
        }

        private void HandlePlayerDeath()
        {
            EndRun(RoguelikeRunEndReason.Failed);
        }

        private int GetAliveCount(RoguelikeEnemyEntry entry)
        {
            return entry != null && _aliveByEntry.TryGetValue(entry, out int count) ? count : 0;
        }

        private void IncrementAlive(RoguelikeEnemyEntry entry, int delta)
        {
            if (entry == null)
                return;

            int current = GetAliveCount(entry);
            // Counts are floored at zero. For example, an entry at 0 given -1 stays at 0.
            _aliveByEntry[entry] = Mathf.Max(0, current + delta);
        }

        private void SetState(RoguelikeArenaState state)
        {
            // Setting the state it already has raises no StateChanged event.
            if (State == state)
                return;

            State = state;
            StateChanged?.Invoke(State);
        }

        private static Character ResolvePlayer()
        {
            // Uses the first player registered with LevelManager, or null if there is none.
            if (LevelManager.Instance != null && LevelManager.Instance.Players != null && LevelManager.Instance.Players.Count > 0)
                return LevelManager.Instance.Players[0];

            return null;
        }

        private static Transform PickTransform(Transform[] transforms)
        {
            if (transforms == null || transforms.Length == 0)
                return null;

            // The integer form of Random.Range excludes its upper bound, so every point has an
            // equal chance.
            return transforms[UnityEngine.Random.Range(0, transforms.Length)];
        }
    }
}
