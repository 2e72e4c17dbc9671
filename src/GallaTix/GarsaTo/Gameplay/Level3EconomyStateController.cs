/*
 * Keeps a Level 3 economy day counter, plus the inflation multiplier and Orc exchange rate derived
 * from it, in a save file separate from other save data. A Night TimeOfDayEvent advances the
 * counter by one, but only while the active scene name contains the configured token.
 * Level3InflationController forwards the same Night event to EnsureAdvancedForNightEvent, so the
 * method records the last TimeOfDay day it handled and ignores repeats. When persistence is on,
 * "Save" and "Load" MMGameEvents write or read the whole state through MMSaveLoadManager. The
 * derived values are recomputed after each advance, load and save.
 */
using System;
using GallaTix.GarsaTo.Handlers;
using MoreMountains.Tools;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace GallaTix.GarsaTo.Gameplay
{
    /// <summary>
    /// Provides a Level3-scoped, manager-free economy clock used by gameplay systems in Level 3.
    /// 
    /// Design decisions:
    /// - Advancement is driven only by TimeOfDayEvent.Night while Level3 scene is active.
    /// - State lives in its own persistent save file so Level-1/Level-2 or any resource save controller remain untouched.
    /// </summary>
    [DisallowMultipleComponent]
    public class Level3EconomyStateController : MonoBehaviour, MMEventListener<TimeOfDayEvent>, MMEventListener<MMGameEvent>
    {
        // Public save settings.
        public static string SaveFolderName = "InventoryEngine/";
        /// <summary>
        /// These are static, so a change affects the paths built by every instance; both are
        /// combined with saveKey through SaveFileAndFolderGetter.
        /// </summary>
        public static string SaveFileExtension = ".inventory";

        /// <summary>
        /// Set by the first instance to run Awake; later duplicates destroy their GameObject, and
        /// the reference is cleared in OnDestroy.
        /// </summary>
        public static Level3EconomyStateController Instance { get; private set; }

        /// <summary>
        /// Level3InflationController.ResolveCurrentDay prefers this value over its own day whenever
        /// this singleton exists.
        /// </summary>
        public int CurrentDay
        {
            get
            {
                return _state.level3EconomyDay;
            }
        }

        /// <summary>
        /// A cached value that is only as current as the last RecomputeDerivedValues call on this
        /// day.
        /// </summary>
        public float CurrentInflationMultiplier
        {
            get
            {
                return _state.currentInflationMultiplier;
            }
        }

        public float CurrentOrcPerCommonRate
        {
            get
            {
                return _state.currentOrcPerCommonRate;
            }
        }

        /// <summary>
        /// Changes only through MarkInvestmentPayoutProcessed, and is saved and loaded with the
        /// rest of the state.
        /// </summary>
        public int LastInvestmentPayoutDay
        {
            get
            {
                return _state.lastInvestmentPayoutDay;
            }
        }

        public bool FirstBadOrcPayoutTutorialShown
        {
            get
            {
                return _state.firstBadOrcPayoutTutorialShown;
            }
        }

        [SerializeField] private bool persistent = true;
        /// <summary>
        /// Selects the save file, so changing it points at a different file and earlier saves are
        /// no longer read.
        /// </summary>
        [SerializeField] private string saveKey = "Level3EconomyState";
        /// <summary>
        /// Matched as a case-insensitive substring, so "Level3_Forest" and "level3" both count as
        /// Level 3, and so does "Level30".
        /// </summary>
        [SerializeField] private string level3SceneNameToken = "Level3";
        [Header("Settings")]
        [SerializeField] private InflationProfileSO inflationProfile;

        private SaveFileAndFolderGetter _saveFileAndFolderGetter;
        /// <summary>
        /// Starts with defaults so the getters have values before a load and when no save file
        /// exists.
        /// </summary>
        private Level3EconomyStateSave _state = new Level3EconomyStateSave();
        private bool _loaded;
        /// <summary>
        /// Not part of the saved state. Starting at int.MinValue means the first Night event for
        /// any TimeOfDay day, including day 0, counts as new.
        /// </summary>
        private int _lastAdvancedTimeOfDayDay = int.MinValue;

        private void Awake()
        {
            if (Instance != null && Instance != this)
            {
                Destroy(gameObject);
                return;
            }

            Instance = this;
            _saveFileAndFolderGetter = new SaveFileAndFolderGetter(saveKey);
            // Loads here so the state is ready before the first Night, Save or Load event arrives.
            EnsureLoaded();
        }

        private void OnEnable()
        {
            MoreMountains.Tools.EventRegister.MMEventStartListening<TimeOfDayEvent>(this);
            MoreMountains.Tools.EventRegister.MMEventStartListening<MMGameEvent>(this);
        }

        private void OnDisable()
        {
            MoreMountains.Tools.EventRegister.MMEventStopListening<TimeOfDayEvent>(this);
            MoreMountains.Tools.EventRegister.MMEventStopListening<MMGameEvent>(this);
        }

        private void OnDestroy()
        {
            if (Instance == this)
            {
                Instance = null;
            }
        }

        /// <summary>
        /// Only changes memory; the value reaches disk at the next "Save" event.
        /// </summary>
        public void MarkInvestmentPayoutProcessed(int day)
        {
            _state.lastInvestmentPayoutDay = day;
        }

        public void MarkFirstBadOrcPayoutTutorialShown()
        {
            _state.firstBadOrcPayoutTutorialShown = true;
        }

        /// <summary>
        /// Returns the economy day after at most one increment per TimeOfDay day. For example, two
        /// calls with day 5 while the counter is 2 both return 3. Outside Level 3 it returns the
        /// current counter without loading anything.
        /// </summary>
        public int EnsureAdvancedForNightEvent(int timeOfDayDay)
        {
            if (!IsLevel3SceneActive())
            {
                return _state.level3EconomyDay;
            }

            // Loading must come before the increment; a later first load would replace _state and
            // drop the increment.
            EnsureLoaded();
            if (_lastAdvancedTimeOfDayDay == timeOfDayDay)
            {
                return _state.level3EconomyDay;
            }

            _lastAdvancedTimeOfDayDay = timeOfDayDay;
            _state.level3EconomyDay++;
            RecomputeDerivedValues();
            return _state.level3EconomyDay;
        }

        public void OnMMEvent(TimeOfDayEvent eventType)
        {
            if (eventType.EventType != TimeOfDay.Night)
            {
                return;
            }

            if (!IsLevel3SceneActive())
            {
                return;
            }

            EnsureAdvancedForNightEvent(eventType.CurrentDay);
        }

        /// <summary>
        /// Both event names are ignored when persistence is off, and any other event name is always
        /// ignored.
        /// </summary>
        public void OnMMEvent(MMGameEvent eventType)
        {
            if (!persistent)
            {
                return;
            }

            if (eventType.EventName == "Save")
            {
                SaveState();
                return;
            }

            if (eventType.EventName == "Load")
            {
                // Replaces the state wholesale; _lastAdvancedTimeOfDayDay is kept, so the same
                // TimeOfDay day still cannot advance twice.
                LoadState();
            }
        }

        private void EnsureLoaded()
        {
            if (_loaded)
            {
                return;
            }

            // Without persistence no file is read; the derived values come from the default or
            // current day.
            if (!persistent)
            {
                RecomputeDerivedValues();
                _loaded = true;
                return;
            }

            LoadState();
        }

        private void SaveState()
        {
            // Recomputing first makes the stored multiplier and rate match the stored day under
            // the current profile.
            RecomputeDerivedValues();
            string fileName = _saveFileAndFolderGetter.DetermineSaveName(SaveFileExtension);
            string userFolder = _saveFileAndFolderGetter.DetermineUserNameFolder(SaveFolderName);
            MMSaveLoadManager.Save(_state, fileName, userFolder);
        }

        private void LoadState()
        {
            string fileName = _saveFileAndFolderGetter.DetermineSaveName(SaveFileExtension);
            string userFolder = _saveFileAndFolderGetter.DetermineUserNameFolder(SaveFolderName);
            Level3EconomyStateSave loaded = (Level3EconomyStateSave) MMSaveLoadManager.Load(typeof(Level3EconomyStateSave), fileName, userFolder);
            // A null result, as on a first run without a file, keeps the in-memory state.
            if (loaded != null)
            {
                _state = loaded;
            }

            RecomputeDerivedValues();
            _loaded = true;
        }

        private void RecomputeDerivedValues()
        {
            // The serialized profile wins; otherwise the inflation controller's profile is used.
            // If neither exists, both values fall back to 1.
            InflationProfileSO profile = inflationProfile != null ? inflationProfile : Level3InflationController.Instance != null ? Level3InflationController.Instance.InflationProfile : null;
            if (profile == null)
            {
                _state.currentInflationMultiplier = 1f;
                _state.currentOrcPerCommonRate = 1f;
                return;
            }

            _state.currentInflationMultiplier = profile.GetMultiplier(_state.level3EconomyDay, true);
            _state.currentOrcPerCommonRate = profile.GetExchangeRate(_state.level3EconomyDay, MoneyType.Orc, true);
        }

        private bool IsLevel3SceneActive()
        {
            string sceneName = SceneManager.GetActiveScene().name;
            if (string.IsNullOrEmpty(sceneName))
            {
                return false;
            }

            return sceneName.IndexOf(level3SceneNameToken, StringComparison.OrdinalIgnoreCase) >= 0;
        }
    }
}
