/*
 * Answers price, exchange rate and multiplier queries for Level 3 by passing the resolved day to
 * an InflationProfileSO. The day comes from Level3EconomyStateController when it exists, then from
 * this singleton's Dawn-updated day, and then from a caller-supplied fallback. Instance methods
 * return neutral values when no profile is set. The static Try methods also accept a profile
 * override and report through their return value whether a profile was found. Night events are
 * forwarded to the economy controller, which advances its counter at most once per day.
 */
using MoreMountains.Tools;
using UnityEngine;

namespace GallaTix.GarsaTo.Gameplay
{
    /// <summary>
    /// Centralizes Level 3 inflation calculations so currencies can stay under one unified economic state.
    /// Existing scene systems keep their own shop flows, while this controller becomes the reusable math layer.
    /// </summary>
    public class Level3InflationController : MonoBehaviour, MMEventListener<TimeOfDayEvent>
    {
        /// <summary>
        /// When null, the instance methods return neutral values. Level3EconomyStateController also
        /// uses this profile when it has none of its own.
        /// </summary>
        [SerializeField] private InflationProfileSO inflationProfile;

        public static Level3InflationController Instance { get; private set; }

        /// <summary>
        /// Resolved through ResolveCurrentDay, so this returns the economy day, not _currentDay,
        /// whenever the economy controller exists.
        /// </summary>
        public int CurrentDay
        {
            get
            {
                return GetCurrentDay();
            }
        }

        public InflationProfileSO InflationProfile
        {
            get
            {
                return inflationProfile;
            }
        }

        public float CurrentInflationMultiplier
        {
            get
            {
                if (inflationProfile == null)
                {
                    return 1f;
                }

                return inflationProfile.GetMultiplier(GetCurrentDay(), true);
            }
        }

        /// <summary>
        /// The TimeOfDay day, set only on Dawn. It is a separate counter from the economy day and
        /// is used only when no economy controller exists.
        /// </summary>
        private int _currentDay;

        private void Awake()
        {
            if (Instance != null && Instance != this)
            {
                Destroy(gameObject);
                return;
            }

            Instance = this;
        }

        private void OnEnable()
        {
            MoreMountains.Tools.EventRegister.MMEventStartListening<TimeOfDayEvent>(this);
        }

        private void OnDisable()
        {
            MoreMountains.Tools.EventRegister.MMEventStopListening<TimeOfDayEvent>(this);
        }

        private void OnDestroy()
        {
            if (Instance == this)
            {
                Instance = null;
            }
        }

        /// <summary>
        /// Without a profile, negative base prices become 0 and others pass through unchanged: -5
        /// gives 0 and 120 gives 120.
        /// </summary>
        public int GetPrice(int basePrice, MoneyType currency, bool applyInflation = true)
        {
            if (inflationProfile == null)
            {
                return Mathf.Max(0, basePrice);
            }

            return inflationProfile.GetPrice(basePrice, GetCurrentDay(), currency, applyInflation);
        }

        public float GetExchangeRate(MoneyType currency, bool applyInflation = true)
        {
            if (inflationProfile == null)
            {
                return 1f;
            }

            return inflationProfile.GetExchangeRate(GetCurrentDay(), currency, applyInflation);
        }

        public float GetMultiplier(bool applyInflation = true)
        {
            if (inflationProfile == null)
            {
                return 1f;
            }

            return inflationProfile.GetMultiplier(GetCurrentDay(), applyInflation);
        }

        /// <summary>
        /// Unlike GetPrice, a missing profile here yields price 0 and false rather than the base
        /// price, so callers must check the result.
        /// </summary>
        public static bool TryGetPrice(int basePrice, MoneyType currency, bool applyInflation, InflationProfileSO profileOverride, int currentDayFallback, out int price)
        {
            InflationProfileSO profile = profileOverride != null ? profileOverride : Instance != null ? Instance.inflationProfile : null;
            if (profile == null)
            {
                price = 0;
                return false;
            }

            // The fallback only matters when neither singleton exists.
            int day = ResolveCurrentDay(currentDayFallback);
            price = profile.GetPrice(basePrice, day, currency, applyInflation);
            return true;
        }

        public static bool TryGetExchangeRate(MoneyType currency, bool applyInflation, InflationProfileSO profileOverride, int currentDayFallback, out float exchangeRate)
        {
            InflationProfileSO profile = profileOverride != null ? profileOverride : Instance != null ? Instance.inflationProfile : null;
            if (profile == null)
            {
                exchangeRate = 1f;
                return false;
            }

            int day = ResolveCurrentDay(currentDayFallback);
            exchangeRate = profile.GetExchangeRate(day, currency, applyInflation);
            return true;
        }

        public static bool TryGetMultiplier(bool applyInflation, InflationProfileSO profileOverride, int currentDayFallback, out float multiplier)
        {
            InflationProfileSO profile = profileOverride != null ? profileOverride : Instance != null ? Instance.inflationProfile : null;
            if (profile == null)
            {
                multiplier = 1f;
                return false;
            }

            int day = ResolveCurrentDay(currentDayFallback);
            multiplier = profile.GetMultiplier(day, applyInflation);
            return true;
        }

        public static int GetCurrentDayOrFallback(int fallbackDay)
        {
            return ResolveCurrentDay(fallbackDay);
        }

        private int GetCurrentDay()
        {
            return ResolveCurrentDay(_currentDay);
        }

        /// <summary>
        /// Resolution order is economy controller, then this singleton, then the fallback. For
        /// example, an economy day of 4 and a _currentDay of 12 give 4.
        /// </summary>
        private static int ResolveCurrentDay(int fallbackDay)
        {
            if (Level3EconomyStateController.Instance != null)
            {
                return Level3EconomyStateController.Instance.CurrentDay;
            }

            if (Instance != null)
            {
                return Instance._currentDay;
            }

            return fallbackDay;
        }

        /// <summary>
        /// Night is forwarded by every listening instance. EnsureAdvancedForNightEvent ignores
        /// repeats for the same day and ignores scenes outside Level 3.
        /// </summary>
        public void OnMMEvent(TimeOfDayEvent eventType)
        {
            if (eventType.EventType == TimeOfDay.Dawn)
            {
                _currentDay = eventType.CurrentDay;
            }
            else if (eventType.EventType == TimeOfDay.Night && Level3EconomyStateController.Instance != null)
            {
                Level3EconomyStateController.Instance.EnsureAdvancedForNightEvent(eventType.CurrentDay);
            }
        }
    }
}
