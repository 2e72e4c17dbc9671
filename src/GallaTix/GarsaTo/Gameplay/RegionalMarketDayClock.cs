/*
 * Keeps a single persistent object that turns each Night time-of-day event into a market day
 * advance. After the first scene loads it finds an existing clock or creates one, and Awake
 * destroys any duplicate. On Night it advances the demand store, then the commodity store, then
 * runs property production for the demand store's new day.
 */
using GallaTix.GarsaTo.Gameplay;
using MoreMountains.Tools;
using UnityEngine;

namespace GallaTix.GarsaTo.Gameplay
{
    public sealed class RegionalMarketDayClock : MonoBehaviour, MMEventListener<TimeOfDayEvent>
    {
        private const string RuntimeObjectName = "RegionalMarketDayClock";
        private static RegionalMarketDayClock _instance;

        /// <summary>
        /// Runs before any scene loads and clears a reference left over from a previous play
        /// session.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetRuntimeState() => _instance = null;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Bootstrap() => EnsureInstance();

        private static void EnsureInstance()
        {
            if (_instance != null) return;
            // A clock already placed in a scene is reused before a new GameObject is created.
            _instance = FindFirstObjectByType<RegionalMarketDayClock>();
            if (_instance == null)
            {
                var container = new GameObject(RuntimeObjectName);
                _instance = container.AddComponent<RegionalMarketDayClock>();
            }
        }

        private void Awake()
        {
            if (_instance != null && _instance != this)
            {
                Destroy(gameObject);
                return;
            }
            _instance = this;
            DontDestroyOnLoad(gameObject);
        }

        private void OnEnable() => this.MMEventStartListening();
        private void OnDisable() => this.MMEventStopListening();

        public void OnMMEvent(TimeOfDayEvent eventType)
        {
            if (eventType.EventType == TimeOfDay.Night)
            {
                RegionalMarketDemandStateStore.AdvanceDay();
                CommodityMarketStateStore.AdvanceDay();
                // Runs after both advances, so production receives the day the demand store just
                // moved to.
                PropertyProductionService.ProcessAllOwnedProperties(RegionalMarketDemandStateStore.CurrentDay);
            }
        }
    }
}
