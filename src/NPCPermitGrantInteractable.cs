/*
 * Gives the player a permit item from an NPC's trigger zone. Entering shows a bouncing bubble and
 * a proximity subtitle prompt through ConversationRuntimeGuard. Releasing the interact input or
 * tapping that prompt calls TryGrantPermit, which finds the player's inventory, adds the item
 * unless it is already held, and announces the outcome through InvestmentMessageEvent. In one-shot
 * mode a held permit marks the NPC consumed, which only switches the prompt text. That flag is
 * re-checked against the inventory each frame, so a permit obtained elsewhere also counts. Exiting
 * or disabling hides the bubble and the prompt.
 */
using GallaTix.GarsaTo.Controls;
using MoreMountains.InventoryEngine;
using MoreMountains.Tools;
using MoreMountains.TopDownEngine;
using PixelCrushers.DialogueSystem;
using UnityEngine;

[RequireComponent(typeof(Collider2D))]
public class NPCPermitGrantInteractable : MonoBehaviour
{
    [Header("Permit")]
    [SerializeField] private InventoryItem permitItem;
    [SerializeField, Min(1)] private int quantity = 1;
    /// <summary>
    /// When non-blank, this replaces the permit item's own target inventory name in the lookup.
    /// </summary>
    [SerializeField] private string inventoryNameOverride;
    [SerializeField, TextArea] private string promptMessage = "Presiona X para recibir el permiso.";
    [SerializeField, TextArea] private string completedPromptMessage = "Ya tienes este permiso.";

    [Header("Messages")]
    [SerializeField, TextArea] private string grantedMessage = "Permiso concedido.";
    [SerializeField, TextArea] private string alreadyHasPermitMessage = "Ya tienes este permiso.";
    [SerializeField, TextArea] private string inventoryFullMessage = "No hay espacio para guardar el permiso.";

    [Header("Dialogue Prompt")]
    [SerializeField] private string speakerName;
    [SerializeField] private Sprite speakerPortrait;

    [Header("Bubble")]
    [SerializeField] private SpriteRenderer bubbleSprite;
    [SerializeField] private float bounceHeight = 0.15f;
    [SerializeField] private float bounceSpeed = 1f;

    [Header("Behavior")]
    [SerializeField] private bool oneShot = true;
    [SerializeField] private KeyCode interactKey = KeyCode.X;

    private bool _playerInside;
    private bool _isShowingPrompt;
    private bool _waitingForInteractRelease;
    private bool _consumed;
    /// <summary>
    /// The last player collider to enter, used to find the Character whose PlayerID selects the
    /// inventory.
    /// </summary>
    private Collider2D _playerCollider;
    /// <summary>
    /// Captured in Awake and restored on every show and hide, so the bounce tween never leaves the
    /// bubble displaced.
    /// </summary>
    private Vector3 _bubbleInitialPos;

    private void Awake()
    {
        if (bubbleSprite != null)
        {
            // The position is read before the bubble is hidden, so later shows start from it.
            _bubbleInitialPos = bubbleSprite.transform.localPosition;
            bubbleSprite.gameObject.SetActive(false);
        }
    }

    private void Update()
    {
        RefreshConsumedState();

        // Show bubble after inventory check (consumed state is now resolved)
        if (_playerInside && bubbleSprite != null && !bubbleSprite.gameObject.activeSelf)
        {
            // This also restores the bubble and prompt if the bubble was switched off while the
            // player is still inside.
            ShowBubble();
            ShowPrompt();
        }

        // Skips input checks, at least for the frame after a grant attempt, until interact reads
        // as not held.
        if (_waitingForInteractRelease)
        {
            if (!IsInteractHeld())
            {
                _waitingForInteractRelease = false;
            }
            return;
        }

        // Grants fire on release, not on press.
        if (_playerInside && WasInteractReleased())
        {
            _waitingForInteractRelease = true;
            // The prompt is hidden first; each TryGrantPermit outcome past the item and inventory
            // checks shows it again with the current text through ShowPromptIfStillInside.
            HidePrompt();
            TryGrantPermit();
        }
    }

    private void OnTriggerEnter2D(Collider2D collision)
    {
        if (!IsPlayerCollider(collision))
        {
            return;
        }

        _playerInside = true;
        _playerCollider = collision;
        // Resolved before ShowPrompt, so a player who already holds the permit sees the completed
        // text at once.
        RefreshConsumedState();
        ShowBubble();
        ShowPrompt();
    }

    private void OnTriggerExit2D(Collider2D collision)
    {
        if (!IsPlayerCollider(collision))
        {
            return;
        }

        _playerInside = false;
        _waitingForInteractRelease = false;
        // The stored collider is forgotten only if it is the one leaving, while _playerInside is
        // cleared by any player collider's exit.
        if (_playerCollider == collision)
        {
            _playerCollider = null;
        }
        HideBubble();
        HidePrompt();
    }

    private void OnDisable()
    {
        _playerInside = false;
        _waitingForInteractRelease = false;
        _playerCollider = null;
        HideBubble();
        // Asks the guard to hide this owner's subtitle without checking _isShowingPrompt, then
        // clears that flag below.
        if (ConversationRuntimeGuard.HasInstance)
        {
            ConversationRuntimeGuard.Instance.HideManualSubtitle(this);
        }
        _isShowingPrompt = false;
    }

    private void TryGrantPermit()
    {
        // A missing item or inventory only logs a warning, and the prompt stays hidden.
        if (permitItem == null)
        {
            Debug.LogWarning($"{name}: No permit item assigned.", this);
            return;
        }

        Inventory inventory = ResolveInventory();
        if (inventory == null)
        {
            Debug.LogWarning($"{name}: Could not resolve permit inventory.", this);
            return;
        }

        if (HasPermit(inventory))
        {
            // With oneShot off this assigns false, so _consumed can only become true in one-shot
            // mode.
            _consumed = oneShot;
            ShowMessage(alreadyHasPermitMessage);
            ShowPromptIfStillInside();
            return;
        }

        // Any refusal from AddItem is reported as a full inventory.
        if (!inventory.AddItem(permitItem, quantity))
        {
            ShowMessage(inventoryFullMessage);
            ShowPromptIfStillInside();
            return;
        }

        _consumed = oneShot;
        ShowMessage(grantedMessage);
        ShowPromptIfStillInside();
    }

    private void RefreshConsumedState()
    {
        // There is nothing to learn once consumed, when not one-shot, or without an item, so the
        // per-frame inventory lookup is skipped in those cases.
        if (_consumed || !oneShot || permitItem == null)
        {
            return;
        }

        Inventory inventory = ResolveInventory();
        if (inventory != null && HasPermit(inventory))
        {
            _consumed = true;
        }
    }

    private Inventory ResolveInventory()
    {
        // The override wins, otherwise the item's TargetInventoryName is used; without both an
        // inventory name and a player ID, no lookup happens.
        string inventoryName = !string.IsNullOrWhiteSpace(inventoryNameOverride) ? inventoryNameOverride
            : permitItem != null ? permitItem.TargetInventoryName : null;
        string playerId = ResolvePlayerID();
        if (string.IsNullOrWhiteSpace(inventoryName) || string.IsNullOrWhiteSpace(playerId))
        {
            return null;
        }

        return Inventory.FindInventory(inventoryName, playerId);
    }

    private string ResolvePlayerID()
    {
        Character playerCharacter = ResolvePlayerCharacter();
        // Prefers the overlapping Character's ID and falls back to the first LevelManager player.
        // That player's ID may still be blank, in which case ResolveInventory rejects it.
        if (playerCharacter != null && !string.IsNullOrWhiteSpace(playerCharacter.PlayerID))
        {
            return playerCharacter.PlayerID;
        }

        if (MMSingleton<LevelManager>.HasInstance && LevelManager.Instance.Players != null && LevelManager.Instance.Players.Count > 0)
        {
            Character character = LevelManager.Instance.Players[0];
            if (character != null)
            {
                return character.PlayerID;
            }
        }

        return null;
    }

    private Character ResolvePlayerCharacter()
    {
        if (_playerCollider == null)
        {
            return null;
        }

        // Searches the collider's own object and its parents first, then the attached rigidbody's
        // object.
        Character character = _playerCollider.GetComponentInParent<Character>();
        if (character != null)
        {
            return character;
        }

        return _playerCollider.attachedRigidbody != null
            ? _playerCollider.attachedRigidbody.GetComponent<Character>()
            : null;
    }

    private bool HasPermit(Inventory inventory)
    {
        // Needs a non-blank ItemID; any inventory slot holding that ID counts, whatever its
        // quantity.
        return inventory != null
               && permitItem != null
               && !string.IsNullOrWhiteSpace(permitItem.ItemID)
               && inventory.InventoryContains(permitItem.ItemID).Count > 0;
    }

    private void ShowPromptIfStillInside()
    {
        if (!_playerInside)
        {
            return;
        }

        ShowBubble();
        ShowPrompt();
    }

    private void ShowBubble()
    {
        if (bubbleSprite == null) return;
        bubbleSprite.gameObject.SetActive(true);
        bubbleSprite.transform.localPosition = _bubbleInitialPos;
        // Cancelling first stops repeated shows from stacking tweens on the bubble.
        LeanTween.cancel(bubbleSprite.gameObject);
        // bounceSpeed is floored at 0.1, so speed 1 gives a 0.3 s leg and speed 0 gives a 3 s leg.
        // The tween ping-pongs between the start height and bounceHeight above it.
        float duration = 1f / Mathf.Max(bounceSpeed, 0.1f);
        LeanTween.moveLocalY(bubbleSprite.gameObject, _bubbleInitialPos.y + bounceHeight, duration * 0.3f)
            .setEaseOutQuad()
            .setLoopPingPong();
    }

    private void HideBubble()
    {
        if (bubbleSprite == null) return;
        // The tween is cancelled before the position is reset, so it cannot move the bubble
        // afterwards.
        LeanTween.cancel(bubbleSprite.gameObject);
        bubbleSprite.transform.localPosition = _bubbleInitialPos;
        bubbleSprite.gameObject.SetActive(false);
    }

    private void ShowPrompt()
    {
        string message = _consumed ? completedPromptMessage : promptMessage;
        if (string.IsNullOrWhiteSpace(message) || !ConversationRuntimeGuard.HasInstance)
        {
            return;
        }

        if (ConversationRuntimeGuard.Instance.TryShowProximitySubtitle(
                this,
                nameof(NPCPermitGrantInteractable),
                speakerName,
                speakerPortrait,
                message,
                false,
                OnPromptPanelTapped))
        {
            // The flag is set only when the guard accepts, so HidePrompt never hides a subtitle
            // that this object did not show.
            _isShowingPrompt = true;
        }
    }

    private void HidePrompt()
    {
        if (!_isShowingPrompt || !ConversationRuntimeGuard.HasInstance)
        {
            return;
        }

        ConversationRuntimeGuard.Instance.HideManualSubtitle(this);
        _isShowingPrompt = false;
    }

    /// <summary>
    /// The tap path performs the same grant as a key release, but without the release gate.
    /// </summary>
    private void OnPromptPanelTapped()
    {
        if (!_playerInside)
        {
            return;
        }

        HidePrompt();
        TryGrantPermit();
    }

    private void ShowMessage(string message)
    {
        if (string.IsNullOrWhiteSpace(message))
        {
            return;
        }

        // Uses the permit's icon, falling back to the speaker portrait.
        Sprite icon = permitItem != null && permitItem.Icon != null ? permitItem.Icon : speakerPortrait;
        InvestmentMessageEvent.Trigger(message, icon);
    }

    private bool WasInteractReleased()
    {
        return FuryInput.WasReleased(FuryInputAction.Interact, interactKey);
    }

    private bool IsInteractHeld()
    {
        return FuryInput.IsHeld(FuryInputAction.Interact, interactKey);
    }

    /// <summary>
    /// A tag-only check on the collider or its rigidbody, with no Character type lookup.
    /// </summary>
    private static bool IsPlayerCollider(Collider2D collision)
    {
        if (collision == null)
        {
            return false;
        }

        if (collision.CompareTag("Player"))
        {
            return true;
        }

        return collision.attachedRigidbody != null && collision.attachedRigidbody.CompareTag("Player");
    }
}
