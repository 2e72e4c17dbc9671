/*
 * Keeps a one-time choice between two options and switches four inspector-set groups of scene
 * objects on or off to match it. Awake seeds the choice from the serialized start value and
 * applies it. Choose accepts only the first non-None pick, applies it and can save at once through
 * the persistence manager. OnSave and OnLoad store and restore just the choice, and every path
 * ends in ApplyState, the single place that maps the choice to object activity.
 */
using MoreMountains.InventoryEngine;
using MoreMountains.Tools;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace GallaTix.GarsaTo.Gameplay
{
    public class NPCBinaryOfferTarget : MMPersistentBase
    {
        [Header("Choice State")]
        [SerializeField] private NPCBinaryOfferChoice choiceOnStart = NPCBinaryOfferChoice.None;
        [SerializeField] private bool saveImmediatelyOnChoose = true;

        [Header("Objects To Enable For Option A")]
        [SerializeField] private GameObject[] objectsToActivateForOptionA;

        [Header("Objects To Disable For Option A")]
        [SerializeField] private GameObject[] objectsToDeactivateForOptionA;

        [Header("Objects To Enable For Option B")]
        [SerializeField] private GameObject[] objectsToActivateForOptionB;

        [Header("Objects To Disable For Option B")]
        [SerializeField] private GameObject[] objectsToDeactivateForOptionB;

        /// <summary>
        /// With None, both enable groups stay off and both disable groups stay on.
        /// </summary>
        private NPCBinaryOfferChoice _choice;

        public NPCBinaryOfferChoice Choice => _choice;
        public bool HasChoice => _choice != NPCBinaryOfferChoice.None;

        private void Awake()
        {
            _choice = choiceOnStart;
            ApplyState();
        }

        public bool Choose(NPCBinaryOfferChoice choice)
        {
            if (choice == NPCBinaryOfferChoice.None)
            {
                return false;
            }

            // A choice is final; the state is reapplied to resync the objects, but false reports
            // that nothing changed.
            if (HasChoice)
            {
                ApplyState();
                return false;
            }

            _choice = choice;
            ApplyState();
            SaveStateIfNeeded();
            return true;
        }

        private void ApplyState()
        {
            // With OptionA, the A-enable objects turn on, the A-disable objects off, the B-enable
            // objects off and the B-disable objects on; an object listed in several arrays keeps
            // whatever the last of these calls sets.
            var optionAActive = _choice == NPCBinaryOfferChoice.OptionA;
            var optionBActive = _choice == NPCBinaryOfferChoice.OptionB;

            SetObjectsActive(objectsToActivateForOptionA, optionAActive);
            SetObjectsActive(objectsToDeactivateForOptionA, !optionAActive);
            SetObjectsActive(objectsToActivateForOptionB, optionBActive);
            SetObjectsActive(objectsToDeactivateForOptionB, !optionBActive);
        }

        private void SetObjectsActive(GameObject[] targets, bool active)
        {
            if (targets == null)
            {
                return;
            }

            for (int i = 0; i < targets.Length; i++)
            {
                // Empty slots in the inspector arrays are skipped.
                if (targets[i] != null)
                {
                    targets[i].SetActive(active);
                }
            }
        }

        private void SaveStateIfNeeded()
        {
            if (!saveImmediatelyOnChoose)
            {
                return;
            }

            // If the manager is not the extended type, the cast gives null and nothing is saved.
            var manager = MMPersistenceManager.Instance as MMPersistanceManagerExtended;
            if (manager != null)
            {
                manager.SavePersistentObject(this);
            }
        }

        public override string OnSave()
        {
            var data = new NPCBinaryOfferTargetData
            {
                choice = _choice,
            };

            return JsonUtility.ToJson(data);
        }

        public override void OnLoad(string data)
        {
            // Empty data keeps the choice that Awake set.
            if (string.IsNullOrEmpty(data))
            {
                return;
            }

            var savedData = JsonUtility.FromJson<NPCBinaryOfferTargetData>(data);
            // Replaces any current choice without the first-choice-wins check that Choose applies.
            _choice = savedData.choice;
            ApplyState();
        }
    }
}
