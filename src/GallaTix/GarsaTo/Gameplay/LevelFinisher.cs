/*
 * Lets the first player leave the level through Interact, provided they carry the configured item
 * or, when enabled, a named quest is in the required state. The scene change is delegated to a
 * GoToLevelEntryPoint on the same GameObject.
 */
using PixelCrushers.DialogueSystem;
using MoreMountains.InventoryEngine;
using MoreMountains.TopDownEngine;
using UnityEngine;
using UnityEngine.UI;

namespace GallaTix.GarsaTo.Gameplay
{
    [RequireComponent(typeof(Collider2D))]
    public class LevelFinisher : MonoBehaviour
    {
        [Header("Dependencies")]
        [SerializeField] private BaseItem itemToValidate;
        [SerializeField] private Text endText;

        [Header("Progression Requirements")]
        [SerializeField] private bool allowQuestStateAlternative;
        [SerializeField] private string requiredQuestName;
        /// <summary>
        /// Only consulted when allowQuestStateAlternative is on and a quest name is set.
        /// </summary>
        [SerializeField] private QuestState requiredQuestState = QuestState.Failure;

        [Header("Settings")]
        [SerializeField] private LevelFinisherSettingsSO settings;

        [TextArea]
        [SerializeField] private string finalText;

        /// <summary>
        /// Looked up in Awake on this GameObject only; if it is missing, passing the checks does
        /// nothing.
        /// </summary>
        private MoreMountains.TopDownEngine.GoToLevelEntryPoint _goToLevelEntryPoint;
        public bool IsUsed { get; private set; }

        private void Awake()
        {
            _goToLevelEntryPoint = GetComponent<MoreMountains.TopDownEngine.GoToLevelEntryPoint>();
        }

        public void Interact()
        {
            // Requires a LevelManager with at least one player; the first player's ID selects
            // whose inventory is searched.
            string playerID = LevelManager.Instance.Players[0].PlayerID;

            // Either condition is enough; the item is checked first, and the quest state is only
            // checked when the item is missing.
            if (!HasRequiredItem(playerID) && !HasRequiredQuestState())
            {
                return;
            }

            GoToNextLevel();
        }

        private bool HasRequiredItem(string playerID)
        {
            if (itemToValidate == null)
            {
                return false;
            }

            Inventory inventory = Inventory.FindInventory(itemToValidate.TargetInventoryName, playerID);
            // Passes when the item's target inventory for this player exists and contains at least
            // one entry with that item ID.
            return inventory != null && inventory.InventoryContains(itemToValidate.ItemID).Count > 0;
        }

        private bool HasRequiredQuestState()
        {
            // With the flag off or a blank quest name, this path never passes, so only the item
            // can open the exit.
            if (!allowQuestStateAlternative || string.IsNullOrWhiteSpace(requiredQuestName))
            {
                return false;
            }

            return QuestLog.GetQuestState(requiredQuestName) == requiredQuestState;
        }

        public void GoToNextLevel()
        {
            if (_goToLevelEntryPoint != null)
            {
                _goToLevelEntryPoint.GoToNextLevel();
            }
        }
    }
}
