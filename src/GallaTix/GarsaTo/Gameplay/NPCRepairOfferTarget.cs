/*
 * Tracks whether one object has been repaired and mirrors that flag onto a sprite and two sets of
 * GameObjects. Awake seeds the flag from the inspector start value and applies it. A later OnLoad
 * from the persistence system can overwrite the flag and apply it again. Repair sets it once,
 * applies it, and can ask the extended persistence manager to save this object straight away.
 * OnSave writes the flag as JSON of NPCRepairOfferTargetData.
 */
using MoreMountains.Tools;
using UnityEngine;

namespace GallaTix.GarsaTo.Gameplay
{
    /// <summary>
    /// Broken object an NPC repair offer fixes. The repaired state is saved through OnSave and
    /// OnLoad, and it drives the sprite and the object toggles.
    /// </summary>
    public class NPCRepairOfferTarget : MMPersistentBase
    {
        [Header("Repair State")]
        [SerializeField] private bool repairedOnStart;
        [SerializeField] private bool saveImmediatelyOnRepair = true;

        [Header("Sprites")]
        [SerializeField] private SpriteRenderer spriteRenderer;
        [SerializeField] private Sprite brokenSprite;
        [SerializeField] private Sprite repairedSprite;

        [Header("Objects")]
        [SerializeField] private GameObject[] objectsToDeactivateOnRepair;
        [SerializeField] private GameObject[] objectsToActivateOnRepair;

        private bool _isRepaired;

        public bool IsRepaired => _isRepaired;

        private void Awake()
        {
            _isRepaired = repairedOnStart;
            // A later OnLoad can replace the start state.
            ApplyState();
        }

        /// <summary>
        /// False when already repaired, so the offer doesn't charge twice.
        /// </summary>
        public bool Repair()
        {
            // Repair only goes one way. The only path back to broken is OnLoad with saved data
            // whose flag is false.
            if (_isRepaired)
            {
                return false;
            }

            _isRepaired = true;
            ApplyState();
            // The immediate save only happens when the persistence singleton is the extended
            // manager type. Otherwise nothing is saved here, and the flag is only written when
            // something calls OnSave.
            if (saveImmediatelyOnRepair && MMPersistentSingleton<MMPersistenceManager>.Instance is MMPersistanceManagerExtended manager)
            {
                manager.SavePersistentObject(this);
            }

            return true;
        }

        private void ApplyState()
        {
            if (spriteRenderer != null)
            {
                Sprite sprite = _isRepaired ? repairedSprite : brokenSprite;
                // A missing sprite leaves the renderer's current sprite in place rather than
                // blanking it.
                if (sprite != null)
                {
                    spriteRenderer.sprite = sprite;
                }
            }

            // The two arrays get opposite states, deactivate list first. An object listed in both
            // therefore ends up following the flag: active when repaired, inactive when broken.
            SetObjectsActive(objectsToDeactivateOnRepair, !_isRepaired);
            SetObjectsActive(objectsToActivateOnRepair, _isRepaired);
        }

        private static void SetObjectsActive(GameObject[] targets, bool active)
        {
            // Null arrays and null entries are skipped, so empty inspector slots are harmless.
            if (targets == null)
            {
                return;
            }

            foreach (GameObject target in targets)
            {
                if (target != null)
                {
                    target.SetActive(active);
                }
            }
        }

        public override string OnSave()
        {
            return JsonUtility.ToJson(new NPCRepairOfferTargetData { isRepaired = _isRepaired });
        }

        public override void OnLoad(string data)
        {
            // Empty data keeps the current state, which is the start value or a repair already
            // made. It does not reset the object to broken.
            if (string.IsNullOrEmpty(data))
            {
                return;
            }

            _isRepaired = JsonUtility.FromJson<NPCRepairOfferTargetData>(data).isRepaired;
            ApplyState();
        }
    }
}
