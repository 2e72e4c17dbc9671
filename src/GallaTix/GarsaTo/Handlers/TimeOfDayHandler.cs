/*
 * Runs a game clock counted in total game minutes and advances it each frame by scaled delta time
 * times gameMinutesPerSecond. From the hour it derives a phase, the ambient Light2D colour and
 * intensity, the bloom of a Volume profile, and an HH:mm HUD readout. Nothing moves or lights
 * until LoadHour or SetTime marks the clock ready. Advance walks each phase boundary in turn, so
 * every crossing raises its event, while loads and SetTime go through SyncPhase, which updates
 * listeners and the HUD icon without the event. Owners push ambient or volume overrides, the last
 * pushed applies, and a "Save" game event stores the minutes as JSON.
 */
using System;
using System.Collections.Generic;
using GallaTix.GarsaTo.Performance;
using MoreMountains.Tools;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace GallaTix.GarsaTo.Handlers
{
    /// <summary>
    /// Saved clock state, kept under one game save entry.
    /// </summary>
    [Serializable]
    public class TimeOfDaySave
    {
        /// <summary>
        /// Minutes since midnight of day 0. The day and the minute of the day are both derived from
        /// it, so this one number restores both.
        /// </summary>
        public double totalGameMinutes;
    }

    /// <summary>
    /// The game clock. TotalGameMinutes counts from midnight of day 0, ElapsedTime is the minute of
    /// the current day (390 is 06:30) and the day number changes at midnight. Entering a phase
    /// switches every ITimeOfDayEventElement and the HUD icon and raises TimeOfDayEvent; a load or
    /// SetTime only resyncs the phase silently, so nightly payouts never run twice for one night.
    /// </summary>
    public class TimeOfDayHandler : MonoBehaviour, MMEventListener<MMGameEvent>
    {
        private const string GameSaveKey = "TimeOfDay";
        private const double MinutesPerDay = 1440d;
        /// <summary>
        /// This array sets the scan order in Advance. If two phases share a start hour, the one
        /// earlier in this array wins, because only a strictly smaller start replaces the
        /// candidate.
        /// </summary>
        private static readonly TimeOfDay[] Phases = { TimeOfDay.Dawn, TimeOfDay.Day, TimeOfDay.Dusk, TimeOfDay.Night };

        [Header("Clock")]
        [Tooltip("Game minutes per real second; 1 makes a day last 24 real minutes.")]
        [SerializeField, Min(0f)] private float gameMinutesPerSecond = 1f;
        [Tooltip("Hour a game without a saved clock starts at.")]
        [SerializeField, Range(0f, 24f)] private float startHour = 8f;

        [Header("Phase Start Hours")]
        [SerializeField, Range(0f, 24f)] private float dawnHour = 5f;
        [SerializeField, Range(0f, 24f)] private float dayHour = 7f;
        [SerializeField, Range(0f, 24f)] private float duskHour = 17f;
        [SerializeField, Range(0f, 24f)] private float nightHour = 19f;

        [Header("HUD")]
        [Tooltip("Shows the clock and the day or night icon; found in the scene when empty.")]
        [SerializeField] private HUDController hudController;

        [Header("Ambient Light")]
        [SerializeField] private Light2D globalLight;
        [SerializeField] private Color dayLightColor = Color.white;
        [SerializeField] private Color nightLightColor = new Color(0.35f, 0.4f, 0.65f, 1f);
        [SerializeField] private float dayLightIntensity = 1f;
        [SerializeField] private float nightLightIntensity = 0.45f;

        [Header("Volume")]
        [SerializeField] private Volume globalVolume;
        [Tooltip("Used unless the scene's FurySceneBloomOverrideSource has an entry for the active quality preset.")]
        [SerializeField] private TimeOfDayBloomSettings bloomSettings = new TimeOfDayBloomSettings(
            new BloomTargetSettings(0.9f, 0.6f, 0.7f, Color.white),
            new BloomTargetSettings(0.7f, 1.2f, 0.75f, new Color(0.8f, 0.85f, 1f, 1f)));

        /// <summary>
        /// An override held by one owner; the most recent one wins until its owner clears it.
        /// </summary>
        private sealed class Override
        {
            /// <summary>
            /// Each owner holds at most one entry, because every add first removes that owner's
            /// previous entry.
            /// </summary>
            public UnityEngine.Object Owner;
            public Color Color;
            /// <summary>
            /// Null keeps the clock-driven intensity while only the colour is overridden.
            /// </summary>
            public float? Intensity;
            /// <summary>
            /// Only volume overrides fill this field; ambient overrides use Color and Intensity
            /// instead.
            /// </summary>
            public VolumeProfile Profile;
        }

        private readonly List<Override> _ambientOverrides = new List<Override>();
        private readonly List<Override> _volumeOverrides = new List<Override>();
        /// <summary>
        /// Profile the volume had at Awake. It becomes active again once every volume override is
        /// cleared.
        /// </summary>
        private VolumeProfile _defaultProfile;
        private FurySceneBloomOverrideSource _bloomSource;
        private double _totalMinutes;
        private TimeOfDay _phase;
        /// <summary>
        /// -1 matches no minute, so the first ShowTime always writes the HUD.
        /// </summary>
        private int _shownMinute = -1;

        public bool IsClockReady { get; private set; }
        public double TotalGameMinutes => _totalMinutes;
        /// <summary>
        /// Example: 1830 total minutes gives day 1 at minute 390, which is 06:30.
        /// </summary>
        public float ElapsedTime => (float)(_totalMinutes % MinutesPerDay);
        public int CurrentDay => (int)Math.Floor(_totalMinutes / MinutesPerDay);

        private void Awake()
        {
            _defaultProfile = globalVolume != null ? globalVolume.profile : null;
            // Looked up once, so a bloom source added to the scene later is not seen.
            _bloomSource = FindObjectOfType<FurySceneBloomOverrideSource>();
            if (hudController == null)
                hudController = FindObjectOfType<HUDController>(true);
        }

        private void OnEnable()
        {
            this.MMEventStartListening<MMGameEvent>();
            // A load raised while this component is disabled is missed. Start covers only the case
            // where the clock is not yet ready.
            GameDataSaveLoaderController.OnLoadGame += LoadHour;
        }

        private void OnDisable()
        {
            this.MMEventStopListening<MMGameEvent>();
            GameDataSaveLoaderController.OnLoadGame -= LoadHour;
        }

        /// <summary>
        /// Loads here rather than in Awake so the save entries are in place; a SetTime made before
        /// Start already counts as ready and is kept.
        /// </summary>
        private void Start()
        {
            if (!IsClockReady)
                LoadHour();
        }

        private void Update()
        {
            if (!IsClockReady)
                return;

            // Time.deltaTime is scaled, so a time scale of 0 also stops the game clock.
            Advance(Time.deltaTime * gameMinutesPerSecond);
            ApplyLighting();
            ShowTime();
        }

        /// <summary>
        /// Moves the clock forward, raising every phase passed on the way in order; sleeping 720
        /// minutes from 21:00 raises Dawn (the new day) and Day.
        /// </summary>
        public void AdvanceGameMinutes(float minutes)
        {
            Advance(minutes);
            ApplyLighting();
            ShowTime();
        }

        /// <summary>
        /// Sets the minute of the current day without raising events.
        /// </summary>
        public void SetTime(float minutesOfDay)
        {
            // Keeps the current day and wraps the minute into it. On day 2, SetTime(1500) gives
            // 2*1440+60 = 2940 (01:00 of the same day), and -60 gives 23:00 of that day.
            _totalMinutes = CurrentDay * MinutesPerDay + Mathf.Repeat(minutesOfDay, (float)MinutesPerDay);
            IsClockReady = true;
            // SyncPhase updates elements and the HUD icon but raises no TimeOfDayEvent.
            SyncPhase();
        }

        public void SaveHour()
        {
            TimeOfDaySave save = new TimeOfDaySave { totalGameMinutes = _totalMinutes };
            // This is the entry LoadHour reads first.
            MMSaveLoadManagerMethodJson.SetGameSaveEntry(GameSaveKey, JsonUtility.ToJson(save));
        }

        public void OnMMEvent(MMGameEvent gameEvent)
        {
            // Skipped before the clock is ready, so a not-yet-loaded default is never written over
            // a saved time.
            if (gameEvent.EventName == "Save" && IsClockReady)
                SaveHour();
        }

        public void SetAmbientLightOverride(Color color) => SetAmbientLightOverride(this, color);

        public void SetAmbientLightOverride(UnityEngine.Object owner, Color color) => AddAmbientOverride(owner, color, null);

        public void SetAmbientLightOverride(UnityEngine.Object owner, Color color, float intensity) => AddAmbientOverride(owner, color, intensity);

        public void ClearAmbientLightOverride() => ClearAmbientLightOverride(this);

        public void ClearAmbientLightOverride(UnityEngine.Object owner)
        {
            _ambientOverrides.RemoveAll(o => o.Owner == owner);
            ApplyLighting();
        }

        /// <summary>
        /// True for the light this handler writes every frame; callers then leave that light to it.
        /// </summary>
        public bool ControlsAmbientLight(Light2D light) => light != null && light == globalLight && isActiveAndEnabled;

        public void SetVolumeOverride(UnityEngine.Object owner, VolumeProfile profile)
        {
            // The owner's earlier entry is removed, and a non-null profile is added at the end,
            // making it the active one. A null profile simply clears the owner.
            _volumeOverrides.RemoveAll(o => o.Owner == owner);
            if (profile != null)
                _volumeOverrides.Add(new Override { Owner = owner, Profile = profile });
            ApplyVolumeProfile();
        }

        public void ClearVolumeOverride(UnityEngine.Object owner)
        {
            _volumeOverrides.RemoveAll(o => o.Owner == owner);
            ApplyVolumeProfile();
        }

        private void AddAmbientOverride(UnityEngine.Object owner, Color color, float? intensity)
        {
            // Re-adding moves the owner to the end, so the latest call wins even for an owner that
            // was already present.
            _ambientOverrides.RemoveAll(o => o.Owner == owner);
            _ambientOverrides.Add(new Override { Owner = owner, Color = color, Intensity = intensity });
            ApplyLighting();
        }

        /// <summary>
        /// Reads the saved clock from the game save entry, or from the loaded save's mirror when the
        /// entry is empty; a game without one starts at startHour of day 0.
        /// </summary>
        private void LoadHour()
        {
            string json = MMSaveLoadManagerMethodJson.GetGameSaveEntry(GameSaveKey);
            if (string.IsNullOrWhiteSpace(json))
            {
                // Falls back to the loaded save's game data, where keys and jsonValues are
                // parallel lists looked up by position.
                GameDataSaver game = GameDataSaveLoaderController.currentLoadedData?.game_save;
                int index = game?.keys != null && game.jsonValues != null ? game.keys.IndexOf(GameSaveKey) : -1;
                // The count check covers a keys list longer than the values list. A missing game
                // save, or missing lists, leaves json null.
                json = index >= 0 && index < game.jsonValues.Count ? game.jsonValues[index] : null;
            }

            TimeOfDaySave save = string.IsNullOrWhiteSpace(json) ? null : JsonUtility.FromJson<TimeOfDaySave>(json);
            // Negative saved minutes clamp to 0. Without a save the clock starts at startHour*60;
            // for example, 8 gives 480, day 0 at 08:00.
            _totalMinutes = save != null ? Math.Max(0d, save.totalGameMinutes) : startHour * 60d;
            IsClockReady = true;
            // Only resyncs, so a phase crossed before saving does not raise its event again after
            // the load.
            SyncPhase();
        }

        private void Advance(double minutes)
        {
            // Negative input counts as 0, so this never runs the clock backwards.
            double target = _totalMinutes + Math.Max(0d, minutes);
            while (true)
            {
                // The nearest phase start strictly after now, today or tomorrow.
                double dayStart = CurrentDay * MinutesPerDay;
                double next = double.MaxValue;
                TimeOfDay nextPhase = _phase;
                foreach (TimeOfDay phase in Phases)
                {
                    double start = dayStart + StartHour(phase) * 60d;
                    if (start <= _totalMinutes)
                        start += MinutesPerDay;
                    if (start < next)
                    {
                        next = start;
                        nextPhase = phase;
                    }
                }

                // A boundary exactly at the target is still entered, because only a strictly later
                // one stops the loop.
                if (next > target)
                    break;

                // The clock is moved to the boundary first, so CurrentDay in the event is the
                // boundary's day. Example: from 1260 (21:00, day 0) plus 720, the target is 1980;
                // Dawn at 1740 and Day at 1860 are entered, Dusk at 2460 stops the loop, and the
                // clock ends at day 1, 09:00.
                _totalMinutes = next;
                EnterPhase(nextPhase, true);
            }

            _totalMinutes = target;
        }

        private float StartHour(TimeOfDay phase)
        {
            switch (phase)
            {
                case TimeOfDay.Dawn: return dawnHour;
                case TimeOfDay.Day: return dayHour;
                case TimeOfDay.Dusk: return duskHour;
                // Night, and any other value, map to nightHour.
                default: return nightHour;
            }
        }

        private TimeOfDay PhaseAt(float hour)
        {
            // Night wraps past midnight, so it is tested first. The later tests then only see
            // hours between dawnHour and nightHour.
            if (hour >= nightHour || hour < dawnHour) return TimeOfDay.Night;
            if (hour < dayHour) return TimeOfDay.Dawn;
            return hour < duskHour ? TimeOfDay.Day : TimeOfDay.Dusk;
        }

        private void SyncPhase()
        {
            EnterPhase(PhaseAt(ElapsedTime / 60f), false);
            ApplyLighting();
            ShowTime();
        }

        private void EnterPhase(TimeOfDay phase, bool raiseEvent)
        {
            _phase = phase;
            // Searches every MonoBehaviour on every phase change. FindObjectsOfType skips inactive
            // objects, so elements on inactive objects miss the switch.
            foreach (MonoBehaviour behaviour in FindObjectsOfType<MonoBehaviour>())
            {
                if (behaviour is ITimeOfDayEventElement element)
                    element.TimeofDaySwitch(phase);
            }

            if (hudController != null)
                hudController.UpdateIconDayOrNight(phase);
            if (raiseEvent)
                TimeOfDayEvent.Trigger(phase, CurrentDay);
        }

        /// <summary>
        /// Writes the clock to the HUD as HH:mm, only when the minute changes.
        /// </summary>
        private void ShowTime()
        {
            // Truncates, so 390.9 still shows as 06:30, and the HUD updates once per game minute.
            int minute = (int)ElapsedTime;
            if (hudController == null || minute == _shownMinute)
                return;

            _shownMinute = minute;
            hudController.UpdateTime($"{minute / 60:00}:{minute % 60:00}");
        }

        /// <summary>
        /// 0 through Day, 1 through Night, linear across Dawn (night to day) and Dusk (day to night).
        /// </summary>
        private float NightBlend(float hour)
        {
            switch (PhaseAt(hour))
            {
                case TimeOfDay.Day: return 0f;
                // Example: with dawn at 5 and day at 7, hour 6 gives 1 - 0.5 = 0.5.
                case TimeOfDay.Dawn: return 1f - Mathf.InverseLerp(dawnHour, dayHour, hour);
                // Example: with dusk at 17 and night at 19, hour 18.5 gives 0.75.
                case TimeOfDay.Dusk: return Mathf.InverseLerp(duskHour, nightHour, hour);
                default: return 1f;
            }
        }

        private void ApplyLighting()
        {
            if (!IsClockReady)
                return;

            float night = NightBlend(ElapsedTime / 60f);
            if (globalLight != null)
            {
                Override top = _ambientOverrides.Count > 0 ? _ambientOverrides[_ambientOverrides.Count - 1] : null;
                // The top override replaces the colour outright. Intensity is replaced only when
                // the override carries one.
                globalLight.color = top != null ? top.Color : Color.Lerp(dayLightColor, nightLightColor, night);
                globalLight.intensity = top != null && top.Intensity.HasValue
                    ? top.Intensity.Value
                    : Mathf.Lerp(dayLightIntensity, nightLightIntensity, night);
            }

            ApplyBloom(night);
        }

        private VolumeProfile ActiveProfile => _volumeOverrides.Count > 0 ? _volumeOverrides[_volumeOverrides.Count - 1].Profile : _defaultProfile;

        private void ApplyVolumeProfile()
        {
            // When there is no override and no default profile, the volume keeps whatever profile
            // it has.
            if (globalVolume != null && ActiveProfile != null)
                globalVolume.profile = ActiveProfile;
            ApplyLighting();
        }

        /// <summary>
        /// Blends the bloom of the active profile between its day and night targets.
        /// </summary>
        private void ApplyBloom(float night)
        {
            VolumeProfile profile = ActiveProfile;
            // A profile without a Bloom component is left untouched.
            if (profile == null || !profile.TryGet(out Bloom bloom))
                return;

            TimeOfDayBloomSettings settings = bloomSettings;
            // The scene source's settings for the current quality preset take priority over the
            // inspector settings.
            if (_bloomSource != null && _bloomSource.OverrideSet != null
                && _bloomSource.OverrideSet.TryGetBloomSettings(FuryQualitySettingsManager.CurrentPreset, out TimeOfDayBloomSettings sceneSettings))
                settings = sceneSettings;

            bloom.threshold.value = Mathf.Lerp(settings.Day.Threshold, settings.Night.Threshold, night);
            bloom.intensity.value = Mathf.Lerp(settings.Day.Intensity, settings.Night.Intensity, night);
            bloom.scatter.value = Mathf.Lerp(settings.Day.Scatter, settings.Night.Scatter, night);
            bloom.tint.value = Color.Lerp(settings.Day.Tint, settings.Night.Tint, night);
        }
    }
}
