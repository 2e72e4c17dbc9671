/*
 * Player-facing NPC trade that hands over an upgrade tree's base item once the player holds every
 * required material. Trigger callbacks track the player's colliders and show a bubble and subtitle
 * prompt, while Update polls the interact input and routes each press through HandleInteract,
 * which checks ownership, then missing materials, then calls TryUnlock. Inventories are looked up
 * lazily from the first level player and cached. Quantities are summed across the main and key
 * inventories, and a successful trade is committed through the level-transition persistence
 * routine.
 */
using System.Collections.Generic;
using System.Text;
using GallaTix.GarsaTo.Controls;
using GallaTix.GarsaTo.Gameplay.LevelTransitions;
using MoreMountains.InventoryEngine;
using MoreMountains.TopDownEngine;
using UnityEngine;

namespace GallaTix.GarsaTo.Gameplay
{
    // Puts an upgrade tree's baseItem into the player's inventory in exchange for a
    // receipt of material items. Shows a bouncing bubble and a subtitle prompt while the
    // player is inside the trigger; pressing X tries the unlock.
    [RequireComponent(typeof(Collider2D))]
    public class NPCSpecialWeaponUnlockInteractable : MonoBehaviour
    {
        [Header("Unlock")]
        [Tooltip("Tree whose baseItem this NPC hands over.")]
        [SerializeField] private BlacksmithUpgradeTreeSO upgradeTree;

        [Tooltip("Items the player must bring. Consumed on unlock.")]
        [SerializeField] private List<ReceiptItem> requiredItems = new List<ReceiptItem>();

        [Tooltip("Reused for the inventory names so they stay defined in one place.")]
        [SerializeField] private BlacksmithSettingsSO settings;

        [Header("Bubble")]
        [SerializeField] private SpriteRenderer bubbleSprite;
        [SerializeField] private float bounceHeight = 0.15f;
        [SerializeField] private float bounceSpeed = 1f;

        [Header("Dialogue Prompt")]
        [SerializeField] private Sprite speakerPortrait;
        [SerializeField] private string speakerName = "Herrero";
        [SerializeField, TextArea]
        private string promptMessage = "Presiona X para entregar los materiales";
        [SerializeField, TextArea]
        private string missingItemsMessage = "Aún te faltan materiales:\n{0}";
        [SerializeField, TextArea]
        private string alreadyUnlockedMessage = "Ya tienes esa arma, no puedo darte otra.";
        [SerializeField, TextArea]
        private string unlockSuccessMessage = "¡Aquí tienes! Llévala al herrero para mejorarla.";

        [Header("Input")]
        [SerializeField] private KeyCode interactKey = KeyCode.X;

        /// <summary>
        /// True from an accepted press until the interact input is released, so holding the key
        /// triggers only one interaction.
        /// </summary>
        private bool _playerInside;
        private bool _isShowingPrompt;
        private bool _waitingForInteractRelease;
        private Vector3 _bubbleInitialPos;
        private Character _character;
        private Inventory _mainInventory;
        private Inventory _keyInventory;
        private bool _inventoriesResolved;

        /// <summary>
        /// A player may have several colliders, so the player counts as inside until all of them
        /// have left.
        /// </summary>
        private readonly HashSet<Collider2D> _playerColliders = new HashSet<Collider2D>();

        private void Awake()
        {
            if (bubbleSprite != null)
            {
                // The bubble's rest position is saved so the bounce tween and HideBubble can
                // return to it.
                _bubbleInitialPos = bubbleSprite.transform.localPosition;
                bubbleSprite.gameObject.SetActive(false);
            }
        }

        private void Update()
        {
            if (_waitingForInteractRelease)
            {
                if (!IsInteractHeld()) _waitingForInteractRelease = false;
                // Returning here means the frame that clears the latch cannot also start a new
                // interaction.
                return;
            }

            if (_playerInside && WasInteractPressed())
            {
                _waitingForInteractRelease = true;
                HandleInteract();
            }
        }

        private void OnTriggerEnter2D(Collider2D collision)
        {
            if (!IsPlayerCollider(collision)) return;
            _playerColliders.Add(collision);
            _playerInside = true;
            ShowBubble();
            // The opening prompt already says when the weapon is owned, before any press.
            ShowPrompt(BuildPromptMessage());
        }

        private void OnTriggerExit2D(Collider2D collision)
        {
            if (!IsPlayerCollider(collision)) return;
            _playerColliders.Remove(collision);
            // Leaving with one collider while another is still inside keeps the bubble and prompt
            // up.
            if (_playerColliders.Count > 0) return;

            _playerInside = false;
            _waitingForInteractRelease = false;
            HideBubble();
            HidePrompt();
        }

        private void OnDisable()
        {
            // Tracking state is cleared so a re-enabled component starts with no player inside
            // until triggers report one again.
            _playerInside = false;
            _isShowingPrompt = false;
            _waitingForInteractRelease = false;
            _playerColliders.Clear();
        }

        /// <summary>
        /// Unlock, or say why not: the weapon is already owned, materials are missing,
        /// or the unlock succeeded.
        /// </summary>
        private void HandleInteract()
        {
            // Ownership is checked first, so a player who already has the weapon is never told
            // that materials are missing.
            if (IsUnlocked())
            {
                ShowPrompt(alreadyUnlockedMessage);
                return;
            }

            string missing = GetMissingItemsText();
            if (!string.IsNullOrEmpty(missing))
            {
                ShowPrompt(string.Format(missingItemsMessage, missing));
                return;
            }

            // If TryUnlock fails at this point, for example because AddItem refused the item, no
            // message is shown.
            if (TryUnlock())
                ShowPrompt(unlockSuccessMessage);
        }

        private string BuildPromptMessage()
        {
            return IsUnlocked() ? alreadyUnlockedMessage : promptMessage;
        }

        public bool IsUnlocked()
        {
            // Ownership means at least one of the base item in either the main or the key
            // inventory.
            return ResolveInventories() && upgradeTree != null && OwnsItem(upgradeTree.baseItem);
        }

        public bool CanUnlock()
        {
            if (!ResolveInventories() || upgradeTree == null || upgradeTree.baseItem == null || IsUnlocked())
                return false;

            return string.IsNullOrEmpty(GetMissingItemsText());
        }

        /// <summary>
        /// Lists each shortfall on its own line as item name and missing count; for a requirement
        /// of 3 with 1 owned the line ends in x2. An empty result means nothing is missing, and it
        /// is also returned when the inventories cannot be resolved.
        /// </summary>
        public string GetMissingItemsText()
        {
            if (!ResolveInventories()) return string.Empty;

            StringBuilder missing = new StringBuilder();
            foreach (ReceiptItem requirement in requiredItems)
            {
                if (requirement == null || requirement.inventoryItem == null) continue;

                int owned = GetQuantity(requirement.inventoryItem);
                if (owned >= requirement.itemQuantity) continue;

                if (missing.Length > 0) missing.AppendLine();
                missing.Append($"{requirement.inventoryItem.ItemName} x{requirement.itemQuantity - owned}");
            }
            return missing.ToString();
        }

        public bool TryUnlock()
        {
            if (!CanUnlock()) return false;

            // The base item goes to the key inventory only when its TargetInventoryName matches
            // the configured key inventory name exactly; otherwise it goes to the main inventory.
            Inventory tree = string.Equals(upgradeTree.baseItem.TargetInventoryName,
                settings.keyInventoryName, System.StringComparison.Ordinal)
                ? _keyInventory : _mainInventory;
            // The reward is added before any material is removed, so a failed add leaves the
            // materials untouched.
            if (tree == null || !tree.AddItem(upgradeTree.baseItem, 1)) return false;

            foreach (ReceiptItem requirement in requiredItems)
            {
                if (requirement == null || requirement.inventoryItem == null) continue;
                int remaining = requirement.itemQuantity;
                // Materials drain from the main inventory first and the remainder from the key
                // inventory; needing 5 with 3 in main and 4 in key removes 3 and then 2.
                remaining -= RemoveFromInventory(_mainInventory, requirement.inventoryItem, remaining);
                RemoveFromInventory(_keyInventory, requirement.inventoryItem, remaining);
            }

            // Inventories are committed right after the trade, so the traded state carries over
            // level transitions.
            LevelTransitionPersistenceRoutine.CommitGameplayInventories();
            return true;
        }

        private void ShowPrompt(string text)
        {
            if (ConversationRuntimeGuard.Instance == null) return;

            // The flag is set only when the guard accepted the subtitle, which is what lets
            // HidePrompt know this component owns it.
            if (ConversationRuntimeGuard.Instance.TryShowProximitySubtitle(
                    this,
                    "NPCSpecialWeaponUnlockInteractable",
                    speakerName,
                    speakerPortrait,
                    text,
                    false,
                    OnPromptPanelTapped))
                _isShowingPrompt = true;
        }

        private void OnPromptPanelTapped()
        {
            // Tapping the panel while the player is still inside leaves the prompt shown.
            if (!_playerInside) HidePrompt();
        }

        private void HidePrompt()
        {
            if (!_isShowingPrompt || ConversationRuntimeGuard.Instance == null) return;
            ConversationRuntimeGuard.Instance.HideManualSubtitle(this);
            _isShowingPrompt = false;
        }

        private void ShowBubble()
        {
            if (bubbleSprite == null) return;
            bubbleSprite.gameObject.SetActive(true);
            bubbleSprite.transform.localPosition = _bubbleInitialPos;

            // Earlier tweens are cancelled so repeated entries do not stack bounces.
            LeanTween.cancel(bubbleSprite.gameObject);
            // Speed is clamped to at least 0.1, and each tween leg lasts 0.3 times the bounce
            // time; a speed of 1 gives 0.3 seconds, and a speed of 0 gives 3 seconds.
            float bounceTime = 1f / Mathf.Max(bounceSpeed, 0.1f);
            LeanTween.moveLocalY(bubbleSprite.gameObject, _bubbleInitialPos.y + bounceHeight, bounceTime * 0.3f)
                .setEaseOutQuad().setLoopPingPong();
        }

        private void HideBubble()
        {
            if (bubbleSprite == null) return;
            LeanTween.cancel(bubbleSprite.gameObject);
            bubbleSprite.transform.localPosition = _bubbleInitialPos;
            bubbleSprite.gameObject.SetActive(false);
        }

        private bool IsPlayerCollider(Collider2D collision)
        {
            if (collision == null) return false;
            // A collider counts as the player if it carries the Player tag itself or its attached
            // rigidbody does.
            if (collision.CompareTag("Player")) return true;
            return collision.attachedRigidbody != null
                && collision.attachedRigidbody.CompareTag("Player");
        }

        private bool WasInteractPressed()
        {
            return FuryInput.WasPressed(FuryInputAction.Interact, interactKey);
        }

        private bool IsInteractHeld()
        {
            return FuryInput.IsHeld(FuryInputAction.Interact, interactKey);
        }

        private bool ResolveInventories()
        {
            // Results are cached only after both inventories were found; until then every call
            // retries the lookup.
            if (_inventoriesResolved) return true;
            if (settings == null || LevelManager.Instance == null
                || LevelManager.Instance.Players == null
                || LevelManager.Instance.Players.Count == 0) return false;

            // Only the first registered player is used, and its PlayerID selects which inventories
            // are found.
            _character = LevelManager.Instance.Players[0];
            if (_character == null) return false;

            _mainInventory = Inventory.FindInventory(settings.mainInventoryName, _character.PlayerID);
            _keyInventory = Inventory.FindInventory(settings.keyInventoryName, _character.PlayerID);
            _inventoriesResolved = _mainInventory != null && _keyInventory != null;
            return _inventoriesResolved;
        }

        private bool OwnsItem(InventoryItem item)
        {
            return GetQuantity(item) > 0;
        }

        private int GetQuantity(InventoryItem item)
        {
            // Items without an ItemID count as zero, so they never satisfy a requirement or count
            // as owned.
            if (item == null || string.IsNullOrEmpty(item.ItemID)) return 0;
            return 0
                + (_mainInventory != null ? _mainInventory.GetQuantity(item.ItemID) : 0)
                + (_keyInventory != null ? _keyInventory.GetQuantity(item.ItemID) : 0);
        }

        private static int RemoveFromInventory(Inventory inventory, InventoryItem item, int quantity)
        {
            if (inventory == null || item == null || quantity <= 0) return 0;
            // The amount is capped at what the inventory holds, and the amount actually removed is
            // returned so TryUnlock can take the rest from the other inventory.
            int toRemove = Mathf.Min(inventory.GetQuantity(item.ItemID), quantity);
            if (toRemove > 0) inventory.RemoveItemByID(item.ItemID, toRemove);
            return toRemove;
        }
    }
}
