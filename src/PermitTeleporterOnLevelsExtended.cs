/*
 * Extends a level teleporter so button activation, and auto-activating trigger entry, first check
 * that the player's named inventory holds a required item, which can be used up. On denial it runs
 * the base error prompt and shows a subtitle through ConversationRuntimeGuard, and it can also
 * raise a legacy message event; leaving the trigger hides that subtitle. The item ID and inventory
 * name come from the assigned InventoryItem when it supplies them, otherwise from the string
 * fields.
 */
using MoreMountains.InventoryEngine;
using MoreMountains.TopDownEngine;
using PixelCrushers.DialogueSystem;
using UnityEngine;

/// <summary>
/// Fast-travel point that requires a KOALAKey in the shared permit inventory.
/// </summary>
public class PermitTeleporterOnLevelsExtended : TeleporterOnLevelsExtended
{
    [Header("Access Permit")]
    [SerializeField]
    private bool requiresPermit = true;
    [SerializeField]
    private InventoryItem requiredPermitItem;
    /// <summary>
    /// Read only when requiredPermitItem is unassigned or has a blank ItemID; if both are blank,
    /// everyone is granted access.
    /// </summary>
    [SerializeField]
    private string requiredPermitItemID;
    [SerializeField]
    private string requiredInventoryName = "KoalaKeyInventory";
    [SerializeField]
    private bool consumePermitOnUse;

    [Header("Denied Subtitle")]
    [SerializeField]
    private bool showDeniedSubtitle = true;
    [SerializeField]
    private string deniedSpeakerName;
    [SerializeField]
    private Sprite deniedSpeakerPortrait;
    /// <summary>
    /// May contain {0}, which FormatMessage replaces with RequiredPermitDisplayName.
    /// </summary>
    [TextArea]
    [SerializeField]
    private string deniedMessage = "Necesitas un permiso para usar este acceso.";
    [SerializeField]
    private bool hideDeniedSubtitleOnExit = true;

    [Header("Legacy Denied Message")]
    [SerializeField]
    private bool showDeniedMessage = false;
    [SerializeField]
    private Sprite deniedMessageIcon;

    public override void TriggerButtonAction()
    {
        // Button activation passes true, so a granted check can use up the permit before the
        // teleport runs.
        if (!HasAccess(_player, true))
        {
            DenyAccess();
            return;
        }

        base.TriggerButtonAction();
    }

    protected override void TriggerEnter(GameObject collider)
    {
        // For doors with AutoActivation: check access before firing.
        // If denied, show subtitle/icon but don't do LoadLevel / teleport.
        if (AutoActivation && !OnlyAffectsPlayer)
        {
            Character character = collider != null ? collider.GetComponent<Character>() : null;
            if (!HasAccess(character, true))
            {
                DenyAccess();
                return;
            }
        }

        base.TriggerEnter(collider);
    }

    /// <summary>
    /// Query overload that never consumes the permit, for callers that only need to know whether
    /// access would be granted.
    /// </summary>
    public bool HasAccess(Character character = null)
    {
        return HasAccess(character, false);
    }

    public string RequiredPermitDisplayName
    {
        get
        {
            if (requiredPermitItem != null && !string.IsNullOrWhiteSpace(requiredPermitItem.ItemName))
            {
                return requiredPermitItem.ItemName;
            }

            return GetRequiredPermitItemID();
        }
    }

    private bool HasAccess(Character character, bool consumePermit)
    {
        if (!requiresPermit)
        {
            return true;
        }

        string itemID = GetRequiredPermitItemID();
        if (string.IsNullOrWhiteSpace(itemID))
        {
            return true;
        }

        Inventory inventory = ResolveInventory(character);
        // An unresolved inventory denies access, as does an empty result from InventoryContains.
        if (inventory == null || inventory.InventoryContains(itemID).Count == 0)
        {
            return false;
        }

        if (consumePermit && consumePermitOnUse)
        {
            // Consuming needs both the caller's request and consumePermitOnUse; the public
            // overload always passes false.
            inventory.UseItem(itemID);
        }

        return true;
    }

    private Inventory ResolveInventory(Character character)
    {
        // The item's own target inventory wins over requiredInventoryName whenever it names one.
        string inventoryName = requiredPermitItem != null && !string.IsNullOrWhiteSpace(requiredPermitItem.TargetInventoryName)
            ? requiredPermitItem.TargetInventoryName
            : requiredInventoryName;

        if (string.IsNullOrWhiteSpace(inventoryName))
        {
            return null;
        }

        // Player ID order: the given character, then the base class's _player, then the
        // character's CharacterInventory ability; with no ID the result is null and access is
        // denied.
        string playerID = character != null ? character.PlayerID : null;
        if (string.IsNullOrWhiteSpace(playerID) && _player != null)
        {
            playerID = _player.PlayerID;
        }

        if (string.IsNullOrWhiteSpace(playerID))
        {
            CharacterInventory characterInventory = character != null ? character.FindAbility<CharacterInventory>() : null;
            playerID = characterInventory != null ? characterInventory.PlayerID : null;
        }

        if (string.IsNullOrWhiteSpace(playerID))
        {
            return null;
        }

        return Inventory.FindInventory(inventoryName, playerID);
    }

    private string GetRequiredPermitItemID()
    {
        if (requiredPermitItem != null && !string.IsNullOrWhiteSpace(requiredPermitItem.ItemID))
        {
            return requiredPermitItem.ItemID;
        }

        return requiredPermitItemID;
    }

    private void DenyAccess()
    {
        PromptError();
        ShowDeniedSubtitle();

        string formattedMessage = FormatMessage(deniedMessage);
        // The legacy message runs only when enabled and the formatted text is not blank; the
        // subtitle above is shown independently of it.
        if (!showDeniedMessage || string.IsNullOrWhiteSpace(formattedMessage))
        {
            return;
        }

        // The icon falls back from deniedMessageIcon to the required item's icon, then to null.
        Sprite icon = deniedMessageIcon != null
            ? deniedMessageIcon
            : requiredPermitItem != null ? requiredPermitItem.Icon : null;
        InvestmentMessageEvent.Trigger(formattedMessage, icon);
    }

    private void ShowDeniedSubtitle()
    {
        if (!showDeniedSubtitle || string.IsNullOrWhiteSpace(deniedMessage) || !ConversationRuntimeGuard.HasInstance)
        {
            return;
        }

        string parsedText = FormattedText.Parse(FormatMessage(deniedMessage)).text;
        // Passing this component as owner lets TriggerExitAction hide this same subtitle later.
        ConversationRuntimeGuard.Instance.TryShowManualSubtitle(
            this,
            nameof(PermitTeleporterOnLevelsExtended),
            deniedSpeakerName,
            deniedSpeakerPortrait,
            parsedText,
            false);
    }

    public override void TriggerExitAction(GameObject collider)
    {
        if (hideDeniedSubtitleOnExit && ConversationRuntimeGuard.HasInstance)
        {
            ConversationRuntimeGuard.Instance.HideManualSubtitle(this);
        }

        base.TriggerExitAction(collider);
    }

    private string FormatMessage(string template)
    {
        if (string.IsNullOrWhiteSpace(template))
        {
            return string.Empty;
        }

        try
        {
            // Replaces {0} with the display name, e.g. the template Need {0} with item name Key
            // gives Need Key; a template with malformed braces comes back unchanged.
            return string.Format(template, RequiredPermitDisplayName);
        }
        catch (System.FormatException)
        {
            return template;
        }
    }
}
