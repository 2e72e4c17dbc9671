/*
 * Keeps the fire special-weapon quest in step with the ash-route shrines in the scene. Once the
 * quest has started, it reports each activated shrine's id as a source for the quest's shrine
 * objective. It also asks the reward service to reconcile the owned reward. When the quest reaches
 * Acquired, it marks the master item received on the completion gate and turns ash-route heat off
 * permanently. It reacts to shrine and quest events and also re-checks on a timer while enabled.
 * Unset references are found or created at runtime, and a bootstrap adds a bridge to loaded scenes
 * that have shrines or a heat controller but no bridge.
 */
using System;
using GallaTix.GarsaTo.Gameplay.SpecialWeaponQuests;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace GallaTix.GarsaTo.Gameplay.Level4
{
    [DisallowMultipleComponent]
    public sealed class SpecialWeaponAshRouteBridge : MonoBehaviour
    {
        [SerializeField] private SpecialWeaponQuestSettingsSO fireQuest;
        [SerializeField] private SpecialWeaponQuestObjectiveSO shrineObjective;
        [SerializeField] private AshRouteShrineTarget[] shrineTargets;
        [SerializeField] private AshRouteShrineCompletionGate completionGate;
        /// <summary>
        /// Seconds of unscaled time between periodic reconciliations; Update also floors it at 0.1.
        /// </summary>
        [SerializeField, Min(0.1f)] private float reconciliationInterval = 0.5f;

        private float _nextReconciliationTime;

        private void Awake()
        {
            ResolveReferences();
        }

        private void OnEnable()
        {
            AshRouteShrineTarget.ShrineActivated += HandleShrineActivated;
            SpecialWeaponQuestRuntime.ProgressChanged += HandleQuestProgressChanged;
            // Reconciles at once on enable so scene state is correct before the first timer tick.
            ReconcileSceneState();
        }

        private void OnDisable()
        {
            AshRouteShrineTarget.ShrineActivated -= HandleShrineActivated;
            SpecialWeaponQuestRuntime.ProgressChanged -= HandleQuestProgressChanged;
        }

        private void Update()
        {
            // Unscaled time keeps the timer running while Time.timeScale is 0.
            if (Time.unscaledTime < _nextReconciliationTime)
            {
                return;
            }

            _nextReconciliationTime = Time.unscaledTime + Mathf.Max(0.1f, reconciliationInterval);
            ReconcileSceneState();
        }

        public void ReconcileSceneState()
        {
            ResolveReferences();
            if (fireQuest == null)
            {
                return;
            }

            // Shrines are reported only after the quest leaves NotStarted. Every activated shrine
            // is reported again on each pass.
            if (SpecialWeaponQuestRuntime.GetProgress(fireQuest).phase != SpecialWeaponQuestPhase.NotStarted && shrineObjective != null)
            {
                for (var i = 0; i < shrineTargets.Length; i++)
                {
                    var shrine = shrineTargets[i];
                    if (shrine == null || !shrine.IsActivated || string.IsNullOrWhiteSpace(shrine.ShrineId))
                    {
                        continue;
                    }

                    SpecialWeaponQuestRuntime.ReportObjectiveSource(fireQuest, shrineObjective, shrine.ShrineId);
                }
            }

            // Runs in every phase, before the acquisition check below.
            SpecialWeaponQuestRewardService.ReconcileOwnedReward(fireQuest);

            if (SpecialWeaponQuestRuntime.GetProgress(fireQuest).phase == SpecialWeaponQuestPhase.Acquired)
            {
                ApplyAcquisitionState();
            }
            else
            {
                completionGate?.RefreshState();
            }
        }

        /// <summary>
        /// Static entry point that does nothing unless the settings enable heat shutdown on
        /// acquisition. It applies to every bridge whose quest matches, including inactive ones. If
        /// no bridge matches, it disables heat on the controller directly.
        /// </summary>
        public static void ApplyAcquisitionForQuest(SpecialWeaponQuestSettingsSO settings)
        {
            if (settings == null || !settings.disableAshRouteHeatOnAcquisition)
            {
                return;
            }

            var bridges = FindObjectsByType<SpecialWeaponAshRouteBridge>(FindObjectsInactive.Include, FindObjectsSortMode.None);
            var applied = false;
            for (var i = 0; i < bridges.Length; i++)
            {
                if (bridges[i] == null || !bridges[i].Matches(settings))
                {
                    continue;
                }

                bridges[i].ApplyAcquisitionState();
                applied = true;
            }

            if (!applied && AshRouteHeatController.Instance != null)
            {
                AshRouteHeatController.Instance.SetHeatDisabledForever(true);
            }
        }

        private void HandleShrineActivated(AshRouteShrineTarget shrine)
        {
            ResolveReferences();
            if (fireQuest == null || shrineObjective == null || shrine == null || string.IsNullOrWhiteSpace(shrine.ShrineId))
            {
                return;
            }

            // Activations before the quest starts are not recorded; the periodic reconcile reports
            // those shrines later, once the quest has started.
            if (SpecialWeaponQuestRuntime.GetProgress(fireQuest).phase == SpecialWeaponQuestPhase.NotStarted)
            {
                return;
            }

            SpecialWeaponQuestRuntime.ReportObjectiveSource(fireQuest, shrineObjective, shrine.ShrineId);
            completionGate?.RefreshState();
        }

        private void HandleQuestProgressChanged(string questId)
        {
            // Quest ids are compared ordinally; only reaching Acquired triggers any work here.
            if (fireQuest == null || !string.Equals(questId, fireQuest.questId, StringComparison.Ordinal))
            {
                return;
            }

            if (SpecialWeaponQuestRuntime.GetProgress(fireQuest).phase == SpecialWeaponQuestPhase.Acquired)
            {
                ApplyAcquisitionState();
            }
        }

        private void ApplyAcquisitionState()
        {
            ResolveReferences();
            // With a gate, the gate marks the item, turns off heat and refreshes. Without one, the
            // heat controller is told directly.
            if (completionGate != null)
            {
                completionGate.MarkMasterItemReceived();
                completionGate.DisableHeatForever();
                completionGate.RefreshState();
                return;
            }

            AshRouteHeatController.Instance?.SetHeatDisabledForever(true);
        }

        private bool Matches(SpecialWeaponQuestSettingsSO settings)
        {
            ResolveReferences();
            // A bridge that could not resolve any fire quest matches every settings object.
            // Callers pass non-null settings, so reading questId is not guarded.
            return fireQuest == null
                || fireQuest == settings
                || string.Equals(fireQuest.questId, settings.questId, StringComparison.Ordinal);
        }

        /// <summary>
        /// Fills only the references still unset, in dependency order. The objective search needs
        /// the quest, and creating a gate needs the shrine search to have run first.
        /// </summary>
        private void ResolveReferences()
        {
            if (fireQuest == null)
            {
                var settings = Resources.LoadAll<SpecialWeaponQuestSettingsSO>("SpecialWeaponQuests");
                for (var i = 0; i < settings.Length; i++)
                {
                    // Takes the first settings asset under Resources/SpecialWeaponQuests whose
                    // weapon family is Fire.
                    if (settings[i] != null && settings[i].weaponFamily == Gameplay.SpecialWeapons.SpecialWeaponFamily.Fire)
                    {
                        fireQuest = settings[i];
                        break;
                    }
                }
            }

            if (shrineObjective == null && fireQuest?.objectives != null)
            {
                for (var i = 0; i < fireQuest.objectives.Count; i++)
                {
                    var objective = fireQuest.objectives[i];
                    if (objective != null && objective.objectiveType == SpecialWeaponQuestObjectiveType.AshShrineGroup)
                    {
                        shrineObjective = objective;
                        break;
                    }
                }
            }

            if (shrineTargets == null || shrineTargets.Length == 0)
            {
                // FindObjectsByType returns an empty array when nothing is found, so Length is
                // safe below. An empty result is searched again on every call.
                shrineTargets = FindObjectsByType<AshRouteShrineTarget>(FindObjectsInactive.Include, FindObjectsSortMode.None);
            }

            if (completionGate == null)
            {
                completionGate = FindFirstObjectByType<AshRouteShrineCompletionGate>(FindObjectsInactive.Include);
            }

            if (completionGate == null && shrineTargets.Length > 0)
            {
                // Created only when the scene has shrines but no gate; the GUID is built from the
                // scene name.
                completionGate = gameObject.AddComponent<AshRouteShrineCompletionGate>();
                completionGate.SetGuid(gameObject.scene.name + "-SpecialWeaponAshRouteGate");
            }
        }
    }

    /// <summary>
    /// Adds a bridge to freshly loaded scenes that need one, so scenes without a placed bridge
    /// still sync the quest.
    /// </summary>
    internal static class SpecialWeaponAshRouteRuntimeBootstrap
    {
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void Register()
        {
            // Removing before adding keeps a single subscription if Register runs more than once.
            SceneManager.sceneLoaded -= HandleSceneLoaded;
            SceneManager.sceneLoaded += HandleSceneLoaded;
        }

        private static void HandleSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            // Any existing bridge, active or not, is enough; no second one is created.
            if (UnityEngine.Object.FindFirstObjectByType<SpecialWeaponAshRouteBridge>(FindObjectsInactive.Include) != null)
            {
                return;
            }

            // Skips scenes with neither shrines nor a heat controller.
            if (UnityEngine.Object.FindObjectsByType<AshRouteShrineTarget>(FindObjectsInactive.Include, FindObjectsSortMode.None).Length == 0
                && AshRouteHeatController.Instance == null)
            {
                return;
            }

            // A new GameObject goes into the active scene; the bridge's Awake then resolves its
            // references.
            var host = new GameObject("SpecialWeaponAshRouteBridge");
            host.AddComponent<SpecialWeaponAshRouteBridge>();
        }
    }
}
