/*
 * Connects one guardian's EnvironmentDetail to the shared quest record. Each Shown event marks
 * this node's ID as heard. It then queues either a progress count or, once the quest is complete,
 * the reward outcome. Update later shows the queued notice through the tutorial panel, but only
 * once nothing else is on screen. Notices are queued rather than shown at once because the
 * detail's own dialogue is still open when Shown fires.
 */
using GallaTix.GarsaTo.Gameplay.LevelTransitions;
using MoreMountains.InventoryEngine;
using MoreMountains.TopDownEngine;
using UnityEngine;

namespace GallaTix.GarsaTo.Gameplay
{
    // A Musgo guardian's story node: its EnvironmentDetail is the dialogue,
    // and once it is shown (save-backed, so each node counts only once)
    // it advances the musgo-collection quest. Completing the quest grants
    // a damage-reduction upgrade and a key item.
    [DisallowMultipleComponent]
    [RequireComponent(typeof(EnvironmentDetail))]
    public class MusgoQuestNode : MonoBehaviour
    {
        [Tooltip("Stable save ID. Must be unique across every level and never change once shipped.")]
        [SerializeField] private string musgoId;

        /// <summary>
        /// Fetched in Awake, before OnEnable subscribes to its Shown event.
        /// </summary>
        private EnvironmentDetail _detail;

        [SerializeField] private Sprite progressBadge;

        private const string RewardItemResourcePath = "Items/Cash_LV2_CortezaQueRecuerda";
        private const string RewardUpgradeId = "MusgoQuest_CortezaQueRecuerda";
        private const float RewardDamageReduction = 0.15f;
        private const string KeyInventoryName = "KoalaKeyInventory";
        private const string PlayerId = "Player1";

        private void Awake()
        {
            this._detail = this.GetComponent<EnvironmentDetail>();
        }

        /// <summary>
        /// Only one notice is pending at a time; a newer message replaces one that has not been
        /// shown yet.
        /// </summary>
        private string _pendingMessage;
        private bool _pendingProgress;

        private void OnEnable()
        {
            this._detail.Shown += this.HandleShown;
        }

        private void OnDisable()
        {
            this._detail.Shown -= this.HandleShown;
        }

        private void HandleShown()
        {
            // False for a blank ID or for a node heard before.
            bool newlyHeard = MusgoQuestState.MarkHeard(this.musgoId);
            int heard = MusgoQuestState.HeardCount;

            // Checked on every showing, including repeats, so after completion each visit calls
            // GrantReward again; the ownership check below stops the key item from being added
            // twice.
            if (MusgoQuestState.IsComplete)
            {
                this.GrantReward();
                return;
            }

            if (newlyHeard)
            {
                // For example, the third distinct node shows "3/8".
                this.ShowMessage($"{heard}/{MusgoQuestState.TotalMusgos}", true);
            }
        }

        private void GrantReward()
        {
            PermanentStatUpgradeState.RegisterUpgrade(
                RewardUpgradeId,
                PlayerStatType.DamageReduction,
                RewardDamageReduction,
                true
            );

            InventoryItem reward = Resources.Load<InventoryItem>(RewardItemResourcePath);
            Inventory destination = Inventory.FindInventory(KeyInventoryName, PlayerId);
            if (reward == null || destination == null)
            {
                Debug.LogWarning("[MusgoQuestNode] Could not resolve the reward item or the key inventory.", this);
                return;
            }

            // The reward is already owned, so it returns quietly with no notice.
            if (destination.GetQuantity(reward.ItemID) > 0)
            {
                return;
            }

            // A full inventory gives no item, but the quest stays complete, so showing any node
            // again retries the grant.
            if (!destination.AddItem(reward, 1))
            {
                this.ShowMessage("Tu inventario de objetos clave está lleno. Vuelve a escuchar al Musgo cuando tengas espacio.");
                return;
            }

            LevelTransitionPersistenceRoutine.CommitGameplayInventories();

            // Invoked only if a handler is assigned.
            BedController.SetAutoSave?.Invoke();
            MobileHaptics.PlayPermanentHealthUpgrade();
            this.ShowMessage(
                $"Voces del Musgo: {MusgoQuestState.TotalMusgos}/{MusgoQuestState.TotalMusgos}. Recibiste {reward.ItemName}: -15 % de daño recibido."
            );
        }

        /// <summary>
        /// Only queues the message; Update shows it later.
        /// </summary>
        private void ShowMessage(string message, bool progress = false)
        {
            this._pendingMessage = message;
            this._pendingProgress = progress;
        }

        private void Update()
        {
            // Waits while this detail is still showing, a modal is open, time is paused, or a
            // Dialogue System conversation is running.
            if (string.IsNullOrEmpty(this._pendingMessage) || this._detail.IsShowingDetail
                || ModalGameplayUI.IsActive || Time.timeScale <= 0f
                || PixelCrushers.DialogueSystem.DialogueManager.isConversationActive)
            {
                return;
            }

            TutorialPanelController tutorial = Object.FindFirstObjectByType<TutorialPanelController>();
            if (tutorial == null || !tutorial.isActiveAndEnabled || tutorial.IsShowing)
            {
                return;
            }

            // The message is cleared only when the panel accepts the notice, so a refused notice
            // is tried again next frame; the badge is attached only to progress messages.
            if (tutorial.ShowItemNotice(
                "MUSGO_QUEST_NOTICE",
                "Voces del Musgo",
                "el misterio del musgo se resuelve lentamente",
                this._pendingMessage,
                this._detail.SpeakerPortrait,
                1.4f,
                this._pendingProgress ? this.progressBadge : null))
            {
                this._pendingMessage = null;
            }
        }
    }
}
