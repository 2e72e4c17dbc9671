/*
 * Keeps one persistent component alive across scenes that re-evaluates every special weapon quest
 * asset loaded from the SpecialWeaponQuests Resources folder. The bootstrap hooks scene loading
 * and creates the monitor only when no instance exists, inactive ones included. The monitor
 * survives later loads through DontDestroyOnLoad. On an unscaled-time timer it first runs
 * automatic objective evaluation for each quest, then reconciles rewards the player already owns.
 */
using MoreMountains.InventoryEngine;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace GallaTix.GarsaTo.Gameplay.SpecialWeaponQuests
{
    [DisallowMultipleComponent]
    public sealed class SpecialWeaponQuestProgressMonitor : MonoBehaviour
    {
        [SerializeField, Min(0.05f)] private float evaluationInterval = 0.25f;

        private SpecialWeaponQuestSettingsSO[] _quests;
        private float _nextEvaluationTime;

        private void Awake()
        {
            DontDestroyOnLoad(gameObject);
            _quests = Resources.LoadAll<SpecialWeaponQuestSettingsSO>("SpecialWeaponQuests");
        }

        private void Update()
        {
            if (Time.unscaledTime < _nextEvaluationTime) return;

            // The interval is clamped again at 0.05 seconds so a zero set from script cannot run
            // evaluation every frame. Unscaled time keeps the timer running while timeScale is
            // zero.
            _nextEvaluationTime = Time.unscaledTime + Mathf.Max(0.05f, evaluationInterval);

            for (int i = 0; i < _quests.Length; i++)
            {
                SpecialWeaponQuestSettingsSO settings = _quests[i];
                // Null entries are skipped. Evaluation runs before reconciliation so phase changes
                // from this tick are saved before ownership is checked.
                if (settings == null) continue;

                SpecialWeaponQuestRuntime.EvaluateAutomaticObjectives(settings);
                SpecialWeaponQuestRewardService.ReconcileOwnedReward(settings);
            }
        }
    }

    internal static class SpecialWeaponQuestProgressMonitorBootstrap
    {
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void Register()
        {
            // Removing the handler before adding it keeps it from being attached twice if this
            // registration runs more than once.
            SceneManager.sceneLoaded -= HandleSceneLoaded;
            SceneManager.sceneLoaded += HandleSceneLoaded;
        }

        private static void HandleSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            // Inactive monitors also count, so a disabled instance still stops a second one from
            // being created.
            if (Object.FindFirstObjectByType<SpecialWeaponQuestProgressMonitor>(FindObjectsInactive.Include) != null)
                return;

            var monitor = new GameObject("SpecialWeaponQuestProgressMonitor");
            monitor.AddComponent<SpecialWeaponQuestProgressMonitor>();
        }
    }
}
