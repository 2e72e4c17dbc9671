/*
 * Shows a hint subtitle, possibly paged over several lines, when the player enters the trigger. It
 * chooses an open or a closed message set depending on whether the player has gate access. Access
 * is decided once per entry: by the linked PermitTeleporterOnLevelsExtended when one is set,
 * otherwise by a fallback permit item in the player's inventory. The lines are the primary message
 * plus up to three non-blank additional ones; each has {0} replaced by the permit's display name
 * and goes through the Dialogue System's FormattedText before ConversationRuntimeGuard shows it.
 * Releasing interact or tapping the panel advances, and exit or disable hides the subtitle and
 * rewinds.
 */
using System;
using GallaTix.GarsaTo.Controls;
using MoreMountains.InventoryEngine;
using MoreMountains.Tools;
using MoreMountains.TopDownEngine;
using PixelCrushers.DialogueSystem;
using UnityEngine;

[RequireComponent(typeof(Collider2D))]
public class PermitGateHintInteractable : MonoBehaviour
{
    /// <summary>
    /// Additional-message entries past this many are ignored by both counting and lookup.
    /// </summary>
    private const int MaxAdditionalMessages = 3;

    [Header("Gate Access")]
    [SerializeField] private PermitTeleporterOnLevelsExtended permitGate;
    /// <summary>
    /// Used only when the fallback item has no TargetInventoryName of its own.
    /// </summary>
    [SerializeField] private string fallbackInventoryName = "KoalaKeyInventory";
    /// <summary>
    /// With neither a gate nor this item, or with an item whose ItemID is blank, access is granted.
    /// </summary>
    [SerializeField] private InventoryItem fallbackPermitItem;

    [Header("Dialogue")]
    [SerializeField] private string speakerName;
    [SerializeField] private Sprite speakerPortrait;
    [SerializeField, TextArea] private string closedMessage = "Necesitas otro permiso para entrar.";
    [SerializeField, TextArea] private string[] closedAdditionalMessages = Array.Empty<string>();
    [SerializeField, TextArea] private string openMessage = "Tu permiso está en orden. Puedes pasar.";
    [SerializeField, TextArea] private string[] openAdditionalMessages = Array.Empty<string>();

    [Header("Input")]
    [SerializeField] private KeyCode advanceKey = KeyCode.X;

    private bool _playerInside;
    private bool _isShowingSubtitle;
    private bool _waitingForAdvanceRelease;
    private bool _accessGranted;
    /// <summary>
    /// An index into the visible lines: 0 is the primary message and n is the n-th non-blank
    /// additional message.
    /// </summary>
    private int _messageIndex;
    private Collider2D _playerCollider;

    private void OnTriggerEnter2D(Collider2D collision)
    {
        if (!IsPlayerCollider(collision))
        {
            return;
        }

        _playerInside = true;
        _playerCollider = collision;
        _messageIndex = 0;
        // Starts gated, so an input already held on entry cannot skip past the first line.
        _waitingForAdvanceRelease = true;
        // Fixed for this visit; a permit gained while inside changes the messages only after
        // re-entry.
        _accessGranted = HasGateAccess();
        ShowCurrentMessage();
    }

    private void OnTriggerExit2D(Collider2D collision)
    {
        if (!IsPlayerCollider(collision))
        {
            return;
        }

        _playerInside = false;
        _waitingForAdvanceRelease = false;
        _messageIndex = 0;
        if (_playerCollider == collision)
        {
            _playerCollider = null;
        }
        HideSubtitle();
    }

    private void OnDisable()
    {
        _playerInside = false;
        _waitingForAdvanceRelease = false;
        _messageIndex = 0;
        _playerCollider = null;
        if (ConversationRuntimeGuard.HasInstance)
        {
            ConversationRuntimeGuard.Instance.HideManualSubtitle(this);
        }

        _isShowingSubtitle = false;
    }

    private void Update()
    {
        // There is no paging with a single line or when no subtitle is being shown.
        if (!_playerInside || !_isShowingSubtitle || GetTotalMessageCount() <= 1)
        {
            return;
        }

        if (_waitingForAdvanceRelease)
        {
            if (!IsAdvanceHeld())
            {
                _waitingForAdvanceRelease = false;
            }
            return;
        }

        // On the last line a release does nothing; only a tap closes the subtitle.
        if (WasAdvanceReleased() && HasMoreLinesAfter(_messageIndex))
        {
            _waitingForAdvanceRelease = true;
            _messageIndex++;
            ShowCurrentMessage();
        }
    }

    private bool HasGateAccess()
    {
        Character playerCharacter = ResolvePlayerCharacter();
        if (permitGate != null)
        {
            // Passes the possibly null Character to the gate and uses its answer as is.
            return permitGate.HasAccess(playerCharacter);
        }

        if (fallbackPermitItem == null || string.IsNullOrWhiteSpace(fallbackPermitItem.ItemID))
        {
            return true;
        }

        string inventoryName = !string.IsNullOrWhiteSpace(fallbackPermitItem.TargetInventoryName)
            ? fallbackPermitItem.TargetInventoryName
            : fallbackInventoryName;
        string playerId = ResolvePlayerID(playerCharacter);
        // A missing inventory name or player ID denies access.
        if (string.IsNullOrWhiteSpace(inventoryName) || string.IsNullOrWhiteSpace(playerId))
        {
            return false;
        }

        Inventory inventory = Inventory.FindInventory(inventoryName, playerId);
        return inventory != null && inventory.InventoryContains(fallbackPermitItem.ItemID).Count > 0;
    }

    private Character ResolvePlayerCharacter()
    {
        if (_playerCollider == null)
        {
            return null;
        }

        Character character = _playerCollider.GetComponentInParent<Character>();
        if (character != null)
        {
            return character;
        }

        return _playerCollider.attachedRigidbody != null
            ? _playerCollider.attachedRigidbody.GetComponent<Character>()
            : null;
    }

    private string ResolvePlayerID(Character character)
    {
        if (character != null && !string.IsNullOrWhiteSpace(character.PlayerID))
        {
            return character.PlayerID;
        }

        // Falls back to the first LevelManager player, whose ID may still be blank.
        if (MMSingleton<LevelManager>.HasInstance && LevelManager.Instance.Players != null && LevelManager.Instance.Players.Count > 0)
        {
            Character playerCharacter = LevelManager.Instance.Players[0];
            if (playerCharacter != null)
            {
                return playerCharacter.PlayerID;
            }
        }

        return null;
    }

    private void ShowCurrentMessage()
    {
        string template = GetMessageAt(_messageIndex);
        if (string.IsNullOrWhiteSpace(template) || !ConversationRuntimeGuard.HasInstance)
        {
            return;
        }

        // Formatting happens before parsing, so the substituted name goes through the parser too.
        string message = FormattedText.Parse(FormatMessage(template)).text;
        // Whether more lines follow is passed to the guard along with the text, and the shown flag
        // is set only if the guard accepts.
        if (ConversationRuntimeGuard.Instance.TryShowProximitySubtitle(
                this,
                nameof(PermitGateHintInteractable),
                speakerName,
                speakerPortrait,
                message,
                HasMoreLinesAfter(_messageIndex),
                OnSubtitlePanelTapped))
        {
            _isShowingSubtitle = true;
        }
    }

    private void OnSubtitlePanelTapped()
    {
        if (!_playerInside || !_isShowingSubtitle)
        {
            return;
        }

        // Tapping the last line closes it; otherwise the tap advances without the release gate
        // that key input needs.
        if (!HasMoreLinesAfter(_messageIndex))
        {
            HideSubtitle();
            return;
        }

        _messageIndex++;
        ShowCurrentMessage();
    }

    private void HideSubtitle()
    {
        if (!_isShowingSubtitle || !ConversationRuntimeGuard.HasInstance)
        {
            return;
        }

        ConversationRuntimeGuard.Instance.HideManualSubtitle(this);
        _isShowingSubtitle = false;
    }

    private int GetTotalMessageCount()
    {
        int count = string.IsNullOrWhiteSpace(GetPrimaryMessage()) ? 0 : 1;
        string[] additionalMessages = GetAdditionalMessages();
        if (additionalMessages == null)
        {
            return count;
        }

        // Example: with the primary message set and additional {"A", "", "B", "C"}, only the first
        // three entries are examined. "A" and "B" count, giving a total of 3, and "C" lies past
        // the cap.
        int limit = Mathf.Min(MaxAdditionalMessages, additionalMessages.Length);
        for (int i = 0; i < limit; i++)
        {
            if (!string.IsNullOrWhiteSpace(additionalMessages[i]))
            {
                count++;
            }
        }

        return count;
    }

    private string GetMessageAt(int index)
    {
        if (index == 0)
        {
            return GetPrimaryMessage();
        }

        string[] additionalMessages = GetAdditionalMessages();
        if (additionalMessages == null)
        {
            return null;
        }

        // Maps a visible index to an array slot while skipping blanks: with {"A", "", "B"}, index
        // 1 returns "A" and index 2 returns "B", and anything beyond returns null.
        int visibleIndex = 0;
        int limit = Mathf.Min(MaxAdditionalMessages, additionalMessages.Length);
        for (int i = 0; i < limit; i++)
        {
            if (string.IsNullOrWhiteSpace(additionalMessages[i]))
            {
                continue;
            }

            if (visibleIndex == index - 1)
            {
                return additionalMessages[i];
            }

            visibleIndex++;
        }

        return null;
    }

    private string GetPrimaryMessage()
    {
        // Both message getters follow _accessGranted, so counts and lines come from the same set.
        return _accessGranted ? openMessage : closedMessage;
    }

    private string[] GetAdditionalMessages()
    {
        return _accessGranted ? openAdditionalMessages : closedAdditionalMessages;
    }

    private string GetPermitDisplayName()
    {
        // Display-name order: the gate's required permit name, then the fallback item's name, then
        // its ItemID, then empty.
        if (permitGate != null && !string.IsNullOrWhiteSpace(permitGate.RequiredPermitDisplayName))
        {
            return permitGate.RequiredPermitDisplayName;
        }

        if (fallbackPermitItem != null && !string.IsNullOrWhiteSpace(fallbackPermitItem.ItemName))
        {
            return fallbackPermitItem.ItemName;
        }

        return fallbackPermitItem != null ? fallbackPermitItem.ItemID : string.Empty;
    }

    private string FormatMessage(string template)
    {
        if (string.IsNullOrWhiteSpace(template))
        {
            return string.Empty;
        }

        try
        {
            // Example: the template "Need {0}" with the display name "Pass" becomes "Need Pass"; a
            // template with malformed braces is shown unchanged by the catch below.
            return string.Format(template, GetPermitDisplayName());
        }
        catch (FormatException)
        {
            return template;
        }
    }

    private bool HasMoreLinesAfter(int index)
    {
        // With 3 visible lines, index 1 has more lines after it (2 < 3) and index 2 does not.
        return index + 1 < GetTotalMessageCount();
    }

    private bool WasAdvanceReleased()
    {
        return FuryInput.WasReleased(FuryInputAction.Interact, advanceKey);
    }

    private bool IsAdvanceHeld()
    {
        return FuryInput.IsHeld(FuryInputAction.Interact, advanceKey);
    }

    /// <summary>
    /// A tag-only check on the collider or its rigidbody.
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
