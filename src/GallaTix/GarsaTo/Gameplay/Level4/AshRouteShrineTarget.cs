/*
 * Holds one shrine's activated state and mirrors it onto scene objects and particle systems. The
 * state starts from activatedOnStart in Awake, can be replaced by saved data in OnLoad, and
 * becomes true through ActivateShrine, which applies it, optionally saves, and raises the static
 * ShrineActivated event. Only loading saved data sets it back to false within this class.
 */
using System;
using MoreMountains.Tools;
using UnityEngine;

namespace GallaTix.GarsaTo.Gameplay.Level4
{
    public class AshRouteShrineTarget : MMPersistentBase
    {
        /// <summary>
        /// Static, so a subscriber hears activations from every shrine; it fires only for a real
        /// change, never for a repeat ActivateShrine call.
        /// </summary>
        public static event Action<AshRouteShrineTarget> ShrineActivated;

        [SerializeField] private bool saveImmediatelyOnActivation = true;
        [Header("Shrine State")]
        [Tooltip("Stable quest-progress ID. Falls back to this persistent object's GUID.")]
        [SerializeField] private string shrineId;
        [SerializeField] private bool activatedOnStart;

        [Header("Objects To Disable When Activated")]
        [SerializeField] private GameObject[] objectsToDeactivateOnActivation;

        [Header("Objects To Enable When Activated")]
        [SerializeField] private GameObject[] objectsToActivateOnActivation;

        [Header("Particles To Enable When Activated")]
        [SerializeField] private ParticleSystem[] particlesToPlayOnActivation;

        private bool _isActivated;

        public bool IsActivated => _isActivated;

        /// <summary>
        /// Returns the trimmed serialized id, or the persistent GUID when the id is blank or
        /// whitespace.
        /// </summary>
        public string ShrineId
        {
            get
            {
                if (!string.IsNullOrWhiteSpace(shrineId)) return shrineId.Trim();
                return GetGuid();
            }
        }

        private void Awake()
        {
            _isActivated = activatedOnStart;
            ApplyState();
        }

        public bool ActivateShrine()
        {
            if (_isActivated)
            {
                // A repeat call reapplies object states and returns false so callers such as the
                // shrine NPC know nothing was activated.
                ApplyState();
                return false;
            }

            _isActivated = true;
            ApplyState();
            // Saved before listeners are notified.
            SaveStateIfNeeded();
            ShrineActivated?.Invoke(this);
            return true;
        }

        private void ApplyState()
        {
            // Objects to hide and objects to show take opposite values, so each state shows
            // exactly one of the two sets.
            SetObjectsActive(objectsToDeactivateOnActivation, !_isActivated);
            SetObjectsActive(objectsToActivateOnActivation, _isActivated);
            SetParticlesActive(_isActivated);
        }

        private void SetObjectsActive(GameObject[] targets, bool active)
        {
            if (targets == null) return;

            for (int i = 0; i < targets.Length; i++)
            {
                if (targets[i] != null) targets[i].SetActive(active);
            }
        }

        private void SetParticlesActive(bool active)
        {
            if (particlesToPlayOnActivation == null) return;

            for (int i = 0; i < particlesToPlayOnActivation.Length; i++)
            {
                ParticleSystem particleSystem = particlesToPlayOnActivation[i];
                if (particleSystem == null) continue;

                if (active)
                {
                    // Play(true) includes child systems; on deactivation StopEmittingAndClear
                    // removes live particles at once, so an inactive shrine shows none.
                    particleSystem.Play(true);
                }
                else
                {
                    particleSystem.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                }
            }
        }

        private void SaveStateIfNeeded()
        {
            // When off, activation is saved only when the persistence manager saves on its own.
            if (!saveImmediatelyOnActivation) return;

            MMPersistanceManagerExtended persistenceManager = MMPersistenceManager.Instance as MMPersistanceManagerExtended;
            if (persistenceManager != null)
            {
                persistenceManager.SavePersistentObject(this);
            }
        }

        public override string OnSave()
        {
            AshRouteShrineTargetData data = new AshRouteShrineTargetData
            {
                isActivated = _isActivated
            };

            return JsonUtility.ToJson(data);
        }

        public override void OnLoad(string data)
        {
            // Empty data keeps the state set in Awake from activatedOnStart.
            if (string.IsNullOrEmpty(data)) return;

            AshRouteShrineTargetData loadedData = JsonUtility.FromJson<AshRouteShrineTargetData>(data);
            _isActivated = loadedData.isActivated;
            ApplyState();
        }
    }
}
