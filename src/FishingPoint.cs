/*
 * Interactive fishing spot. Initialize copies the character layer mask onto the ButtonActivated
 * trigger and initializes the sibling FishingHandler with this point's own FishingPointSettingsSO.
 * StartFishing resolves the player, its inventory and the components, and starts the handler only
 * when the player holds at least one fishing rod, disabling the trigger meanwhile. The handler
 * calls back FailFishing or SuccessFishing, and both re-enable the trigger. On success the prize
 * item is first added through an inventory pick event. Outcomes are relayed through the
 * FishingStarted, FishingSuccessed and FishingFailed actions.
 */
using System;
using GallaTix.GarsaTo.Gameplay;
using MoreMountains.InventoryEngine;
using MoreMountains.TopDownEngine;
using UnityEngine;

public class FishingPoint : MonoBehaviour
{
    public Action FishingStarted;
    public Action FishingSuccessed;
    public Action FishingFailed;

    [Header("Settings")]
    [SerializeField] private FishingPointSettingsSO settings;
    
    private FishingHandler _fishingHandler;
    private ButtonActivated _buttonActivator;

    private LayerMask _characterLayerMask;

    private Character _character;
    private Inventory _mainInventory;

    public FishingHandler FishingHandler { get { return _fishingHandler; } }

    /// <summary>
    /// The settings parameter is the shared FishingSettingsSO and shadows the field; this.settings
    /// is the point's own FishingPointSettingsSO.
    /// </summary>
    public void Initialize(FishingSettingsSO settings, SimulateKeyPress[] fishingButtons) 
    {
        if (settings == null)
        {
            Debug.LogWarning("[FishingPoint] Cannot initialize fishing point because fishing settings are missing.", this);
            return;
        }

        _characterLayerMask = settings.characterLayerMask;
        _buttonActivator = GetComponent<ButtonActivated>();

        if(_buttonActivator != null)
        {
            _buttonActivator.TargetLayerMask = _characterLayerMask;
        }

        // The handler is looked up once and kept; if it is still missing, StartFishing repeats the
        // lookup through ResolveComponents.
        if (_fishingHandler == null)
        {
            _fishingHandler = GetComponent<FishingHandler>();
        }

        if (_fishingHandler == null || this.settings == null)
        {
            Debug.LogWarning("[FishingPoint] Cannot initialize fishing handler because a required dependency is missing.", this);
            return;
        }

        _fishingHandler.Initialize(this.settings, fishingButtons);
    }

    public void StartFishing()
    {
        // The lookups run in this order because the inventory search needs the resolved
        // character's PlayerID.
        ResolveComponents();
        GetCharacter();
        GetMainInventory();

        if (_character == null ||
            _mainInventory == null ||
            _fishingHandler == null ||
            _buttonActivator == null ||
            settings == null ||
            settings.fishingRod == null)
        {
            Debug.LogWarning("[FishingPoint] Cannot start fishing because a required dependency is missing.", this);
            return;
        }

        // Without a fishing rod in the target inventory nothing starts, and no warning is logged.
        if(_mainInventory.GetQuantity(settings.fishingRod.ItemID) > 0)
        {
            _fishingHandler.FishingStart(FailFishing, SuccessFishing);
            // Disabling the trigger blocks a second attempt until FailFishing or SuccessFishing
            // re-enables it.
            _buttonActivator.Activable = false;
            FishingStartedMethod();
        }
    }

    private void GetCharacter()
    {
        if(_character == null)
        {
            // Leaves _character null when LevelManager or its players are unavailable, and
            // StartFishing then reports a missing dependency.
            if (!LevelManager.HasInstance || LevelManager.Instance.Players == null || LevelManager.Instance.Players.Count == 0)
            {
                return;
            }

            _character = LevelManager.Instance.Players[0];
        }
    }

    private void ResolveComponents()
    {
        if (_buttonActivator == null)
        {
            _buttonActivator = GetComponent<ButtonActivated>();
        }

        if (_fishingHandler == null)
        {
            _fishingHandler = GetComponent<FishingHandler>();
        }
    }

    private void GetMainInventory()
    {
        if(_mainInventory == null)
        {
            if (_character == null || settings == null || settings.fishingRod == null)
            {
                return;
            }

            string playerID = _character.PlayerID;
            string targetInventoryName = settings.fishingRod.TargetInventoryName;
            // The rod item decides which named inventory is searched for this player.
            _mainInventory = Inventory.FindInventory(targetInventoryName, playerID);
        }
    }

    private void FailFishing()
    {
        if (_buttonActivator != null)
        {
            _buttonActivator.Activable = true;
        }
        FishingFailedMethod();
    }

    private void SuccessFishing()
    {
        // The prize is given before the trigger is re-enabled; FishingSuccessed is raised from
        // GivePrize, not here.
        GivePrize();

        if (_buttonActivator != null)
        {
            _buttonActivator.Activable = true;
        }
    }

    private void GivePrize()
    {
        if (_character == null || settings == null || settings.givenItem == null)
        {
            Debug.LogWarning("[FishingPoint] Cannot give fishing prize because a required dependency is missing.", this);
            return;
        }

        string playerID = _character.PlayerID;
        string targetInventoryName = settings.givenItem.TargetInventoryName;
        // Triggers a Pick event for itemQuantity of givenItem into its target inventory, tagged
        // with the Fishing item source.
        MMInventoryEvent.Trigger(MMInventoryEventType.Pick, null, targetInventoryName, settings.givenItem, settings.itemQuantity, 0, playerID, ItemSourceType.Fishing);

        FishingSuccessedMethod();
    }

    private void FishingStartedMethod()
    {
        FishingStarted?.Invoke();
    }

    private void FishingSuccessedMethod()
    {
        FishingSuccessed?.Invoke();
    }

    private void FishingFailedMethod()
    {
        FishingFailed?.Invoke();
    }
}
