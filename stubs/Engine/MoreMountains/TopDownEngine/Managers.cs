// Stand-in for TopDownEngine: level manager (players, spawn at the point of entry, level changes), game manager (pause, pending point of entry), GUI manager.
using System;
using System.Collections;
using System.Collections.Generic;
using MoreMountains.Tools;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace MoreMountains.TopDownEngine
{
    public static class LevelTransitionPersistenceBridge
    {
        public static Func<string, string, UnityEngine.Object, IEnumerator> FlushBeforeExit;

        public static IEnumerator LoadLevel(string levelName, string reason, UnityEngine.Object context)
        {
            if (FlushBeforeExit != null) yield return FlushBeforeExit(levelName, reason, context);
            MMSceneLoadingManager.LoadScene(levelName);
        }
    }

    [Serializable]
    public class PointOfEntry
    {
        public string Name;
        public Transform Position;
        public Character.FacingDirections FacingDirection = Character.FacingDirections.East;
    }

    public class LevelManager : MMSingleton<LevelManager>, MMEventListener<TopDownEngineEvent>
    {
        public Character[] PlayerPrefabs = new Character[0];
        public List<Character> SceneCharacters = new List<Character>();
        public Transform InitialSpawnPoint;
        public List<PointOfEntry> PointsOfEntry = new List<PointOfEntry>();
        public float RespawnDelay = 2f;
        public List<Character> Players { get; protected set; } = new List<Character>();

        protected override void Awake()
        {
            base.Awake();
            InstantiatePlayableCharacters();
        }

        protected virtual void InstantiatePlayableCharacters()
        {
            Players = new List<Character>();
            if (PlayerPrefabs != null && PlayerPrefabs.Length > 0)
            {
                foreach (Character prefab in PlayerPrefabs)
                {
                    if (prefab == null) continue;
                    Character player = Instantiate(prefab, InitialSpawnPoint != null ? InitialSpawnPoint.position : Vector3.zero, Quaternion.identity);
                    player.name = prefab.name;
                    player.gameObject.SetActive(true);
                    Players.Add(player);
                }
                return;
            }
            foreach (Character c in SceneCharacters) if (c != null) Players.Add(c);
            if (Players.Count > 0) return;
            foreach (Character c in FindObjectsOfType<Character>())
                if (c.CharacterType == Character.CharacterTypes.Player) Players.Add(c);
        }

        protected virtual void Start()
        {
            if (Players.Count == 0) InstantiatePlayableCharacters();
            PointOfEntry entry = GameManager.TakePointOfEntry(SceneManager.GetActiveScene().name, PointsOfEntry);
            foreach (Character player in Players)
            {
                if (player == null) continue;
                if (entry != null && entry.Position != null) player.RespawnAt(entry.Position, entry.FacingDirection);
                else if (InitialSpawnPoint != null && PlayerPrefabs.Length > 0) player.RespawnAt(InitialSpawnPoint, Character.FacingDirections.East);
                TopDownEngineEvent.Trigger(TopDownEngineEventTypes.SpawnComplete, player);
            }
            TopDownEngineEvent.Trigger(TopDownEngineEventTypes.LevelStart, null);
            MMGameEvent.Trigger("Load");
        }

        public virtual void FreezeCharacters() { foreach (Character player in Players) if (player != null) player.Freeze(); }
        public virtual void UnFreezeCharacters() { foreach (Character player in Players) if (player != null) player.UnFreeze(); }

        public virtual void ToggleCharacterPause()
        {
            foreach (Character player in Players)
            {
                CharacterPause pause = player != null ? player.FindAbility<CharacterPause>() : null;
                if (pause == null) continue;
                if (GameManager.HasInstance && GameManager.Instance.Paused) pause.PauseCharacter();
                else pause.UnPauseCharacter();
            }
        }

        protected virtual void OnEnable() { this.MMEventStartListening<TopDownEngineEvent>(); }
        protected virtual void OnDisable() { this.MMEventStopListening<TopDownEngineEvent>(); }

        public virtual void OnMMEvent(TopDownEngineEvent engineEvent)
        {
            if (engineEvent.EventType == TopDownEngineEventTypes.PlayerDeath && InitialSpawnPoint != null && Players.Contains(engineEvent.OriginCharacter))
                StartCoroutine(Respawn(engineEvent.OriginCharacter));
        }

        protected virtual IEnumerator Respawn(Character player)
        {
            yield return new WaitForSeconds(RespawnDelay);
            TopDownEngineEvent.Trigger(TopDownEngineEventTypes.RespawnStarted, player);
            player.RespawnAt(InitialSpawnPoint, Character.FacingDirections.East);
            TopDownEngineEvent.Trigger(TopDownEngineEventTypes.RespawnComplete, player);
        }

        public virtual void GotoLevel(string levelName)
        {
            TopDownEngineEvent.Trigger(TopDownEngineEventTypes.LevelEnd, null);
            StartCoroutine(LevelTransitionPersistenceBridge.LoadLevel(levelName, "LevelManager.GotoLevel", this));
        }
    }

    public class GameManager : MMPersistentSingleton<GameManager>, MMEventListener<TopDownEngineEvent>
    {
        public bool Paused { get; set; }
        public Character PersistentCharacter { get; protected set; }

        static GameManager() { EngineRuntime.OnReset += () => _entryLevel = null; }
        protected static string _entryLevel;
        protected static int _entryIndex = -1;
        protected static Character.FacingDirections _entryFacing;
        protected float _timeScaleBeforePause = 1f;

        public virtual void SetPersistentCharacter(Character character) { PersistentCharacter = character; }

        public static void StorePointsOfEntry(string levelName, int entryIndex, Character.FacingDirections facingDirection)
        {
            _entryLevel = levelName;
            _entryIndex = entryIndex;
            _entryFacing = facingDirection;
        }

        public static PointOfEntry TakePointOfEntry(string levelName, List<PointOfEntry> points)
        {
            if (_entryLevel != levelName || points == null || _entryIndex < 0 || _entryIndex >= points.Count) return null;
            PointOfEntry entry = new PointOfEntry { Name = points[_entryIndex].Name, Position = points[_entryIndex].Position, FacingDirection = _entryFacing };
            _entryLevel = null;
            _entryIndex = -1;
            return entry;
        }

        public virtual void Pause()
        {
            if (Paused) return;
            _timeScaleBeforePause = Time.timeScale > 0f ? Time.timeScale : 1f;
            Time.timeScale = 0f;
            Paused = true;
            if (GUIManager.HasInstance) GUIManager.Instance.SetPauseScreen(true);
            if (LevelManager.HasInstance) LevelManager.Instance.ToggleCharacterPause();
        }

        public virtual void UnPause()
        {
            if (!Paused) return;
            Time.timeScale = _timeScaleBeforePause;
            Paused = false;
            if (GUIManager.HasInstance) GUIManager.Instance.SetPauseScreen(false);
            if (LevelManager.HasInstance) LevelManager.Instance.ToggleCharacterPause();
        }

        protected virtual void OnEnable() { this.MMEventStartListening<TopDownEngineEvent>(); }
        protected virtual void OnDisable() { this.MMEventStopListening<TopDownEngineEvent>(); }

        public virtual void OnMMEvent(TopDownEngineEvent engineEvent)
        {
            switch (engineEvent.EventType)
            {
                case TopDownEngineEventTypes.TogglePause:
                    TopDownEngineEvent.Trigger(Paused ? TopDownEngineEventTypes.UnPause : TopDownEngineEventTypes.Pause, null);
                    break;
                // PauseNoMenu pauses exactly like Pause in this stub, pause screen included,
                // whereas TopDownEngine pauses without showing the menu for it.
                case TopDownEngineEventTypes.Pause:
                case TopDownEngineEventTypes.PauseNoMenu:
                    Pause();
                    break;
                case TopDownEngineEventTypes.UnPause:
                    UnPause();
                    break;
            }
        }
    }

    public class GUIManager : MMSingleton<GUIManager>
    {
        public GameObject PauseScreen;
        public MMProgressBar[] HealthBars = new MMProgressBar[0];

        public virtual void SetPauseScreen(bool state) { if (PauseScreen != null) PauseScreen.SetActive(state); }
        /// <summary>
        /// Empty in this stub, so the health bars never change, unlike TopDownEngine, which updates
        /// each bar in HealthBars whose player ID matches.
        /// </summary>
        public virtual void UpdateHealthBar(float currentHealth, float minHealth, float maxHealth, string playerID) { }
    }
}
