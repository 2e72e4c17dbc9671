/*
 * Tracks level completion by combining the activation state of the shrine targets with two
 * persisted flags, and drives the heat controller and scene objects from them. ApplyState runs on
 * Start, on every Update, on RefreshState, after either flag changes and after OnLoad, so objects
 * and the heat controller follow shrine states frame by frame. When all shrines are active and
 * masterItemReceived is set, ApplyState latches heatDisabledForever to true, and within this class
 * only OnLoad can clear it. Only the two flags are saved, as JSON, through the extended
 * persistence manager; each shrine saves its own activation.
 */
using MoreMountains.Tools;
using UnityEngine;

namespace GallaTix.GarsaTo.Gameplay.Level4
{
    public class AshRouteShrineCompletionGate : MMPersistentBase
    {
        [Header("Shrines")]
        [SerializeField] private AshRouteShrineTarget[] shrineTargets;

        [Header("Completion")]
        [SerializeField] private bool masterItemReceived;
        [SerializeField] private bool heatDisabledForever;
        [SerializeField] private AshRouteHeatController heatController;

        [SerializeField] private GameObject[] objectsToEnableWhenAllShrinesActivated;

        [SerializeField] private GameObject[] objectsToEnableWhenHeatDisabledForever;

        [SerializeField] private GameObject[] objectsToDisableWhenHeatDisabledForever;

        public bool AreAllShrinesActivated => CheckAllShrinesActivated();
        public bool MasterItemReceived => masterItemReceived;
        public bool HeatDisabledForever => heatDisabledForever;

        private void Start()
        {
            ResolveShrineTargetsIfNeeded();
            ApplyState();
        }

        private void Update()
        {
            ApplyState();
        }

        public void RefreshState()
        {
            ResolveShrineTargetsIfNeeded();
            ApplyState();
        }

        public void MarkMasterItemReceived()
        {
            // Returns early only when both flags are already set; with just masterItemReceived
            // true the call still reapplies and saves, because ApplyState may now latch heat off.
            if (masterItemReceived && heatDisabledForever) return;

            masterItemReceived = true;
            ApplyState();
            SaveState();
        }

        public void DisableHeatForever()
        {
            if (heatDisabledForever) return;

            heatDisabledForever = true;
            ApplyState();
            SaveState();
        }

        private void ApplyState()
        {
            bool allShrinesActivated = CheckAllShrinesActivated();
            SetObjectsActive(objectsToEnableWhenAllShrinesActivated, allShrinesActivated);

            // No branch here clears the flag, so once latched it stays true even if a shrine later
            // reports inactive.
            if (allShrinesActivated && masterItemReceived)
            {
                heatDisabledForever = true;
            }

            // Falls back to the controller singleton and caches it; while neither exists the
            // lookup is retried on every ApplyState, which means every frame.
            if (heatController == null) heatController = AshRouteHeatController.Instance;
            if (heatController != null)
            {
                heatController.SetHeatDisabledForever(heatDisabledForever);
            }

            SetObjectsActive(objectsToEnableWhenHeatDisabledForever, heatDisabledForever);
            SetObjectsActive(objectsToDisableWhenHeatDisabledForever, !heatDisabledForever);
        }

        private bool CheckAllShrinesActivated()
        {
            ResolveShrineTargetsIfNeeded();
            // An unresolved or empty list counts as incomplete, so a scene without shrines never
            // enables objectsToEnableWhenAllShrinesActivated and never latches heat off.
            if (shrineTargets == null || shrineTargets.Length == 0) return false;

            for (int i = 0; i < shrineTargets.Length; i++)
            {
                // A destroyed or unassigned slot blocks completion just as an inactive shrine
                // does.
                if (shrineTargets[i] == null || !shrineTargets[i].IsActivated)
                {
                    return false;
                }
            }

            return true;
        }

        private void ResolveShrineTargetsIfNeeded()
        {
            // The scene search runs only while the array is null or empty, so shrines spawned
            // after it is filled are not picked up; if the scene has none, the search repeats on
            // every call.
            if (shrineTargets != null && shrineTargets.Length > 0) return;
            shrineTargets = FindObjectsByType<AshRouteShrineTarget>(FindObjectsInactive.Include, FindObjectsSortMode.None);
        }

        private void SetObjectsActive(GameObject[] targets, bool active)
        {
            if (targets == null) return;

            for (int i = 0; i < targets.Length; i++)
            {
                if (targets[i] != null) targets[i].SetActive(active);
            }
        }

        private void SaveState()
        {
            // Saving is skipped without a warning when the persistence manager singleton is
            // missing or is not the extended type.
            MMPersistanceManagerExtended persistenceManager = MMPersistenceManager.Instance as MMPersistanceManagerExtended;
            if (persistenceManager != null)
            {
                persistenceManager.SavePersistentObject(this);
            }
        }

        public override string OnSave()
        {
            AshRouteShrineCompletionGateData data = new AshRouteShrineCompletionGateData
            {
                masterItemReceived = masterItemReceived,
                heatDisabledForever = heatDisabledForever
            };

            return JsonUtility.ToJson(data);
        }

        public override void OnLoad(string data)
        {
            // Empty data keeps the current values, which come from the inspector.
            if (string.IsNullOrEmpty(data)) return;

            AshRouteShrineCompletionGateData loadedData = JsonUtility.FromJson<AshRouteShrineCompletionGateData>(data);
            masterItemReceived = loadedData.masterItemReceived;
            heatDisabledForever = loadedData.heatDisabledForever;
            // Reapplies immediately so a loaded heatDisabledForever reaches the heat controller
            // and objects without waiting for the next frame.
            ApplyState();
        }
    }
}
