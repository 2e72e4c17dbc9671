using MoreMountains.InventoryEngine;
using MoreMountains.Tools;
using MoreMountains.TopDownEngine;
using UnityEngine;
using UnityEngine.Rendering.Universal;

/// <summary>
/// Oil lamp state machine: Equiped (waits, then fills), Using (burns down), Empty or NoOil (refill
/// from inventory), Recharging (fills back to max).
/// </summary>
public class CharacterLighting : 
    CharacterAbility, 
    MMEventListener<TimeCounterEvent>, 
    MMEventListener<DropValuEvent>,
    MMEventListener<PlayerOnRoomEvent>
{
    [Header("Dependencies")]
    [SerializeField]
    protected UnityEngine.Rendering.Universal.Light2D lampLight;

    [Header("Settings")]
    [SerializeField]
    protected CharacterLightSettingsSO settings;

    protected Inventory _mainInventory;
    protected Inventory _lightInventory;
    protected TimerCounter _timerCounter;
    protected DropVariableHandler _dropVariableHandler;

    protected string _playerID;
    protected string _lightInventoryString;
    protected string _mainInventoryString;

    protected float _maxFuelValue;
    protected float _limitFuelRecharge;
    protected float _minFuelValue;
    protected float _dropValueMultiplier;
    protected float _addValueMultiplier;
    protected float _innerRadiusLight;

    protected bool _lightEquiped;
    protected bool _isEquiped;
    protected bool _countingTime;
    protected bool playerOnRoom = false;

    [Header("Debug")]
    [MMReadOnly]
    [SerializeField]
    protected OilLightStates lightStates;
    [MMReadOnly]
    [SerializeField]
    protected float _currentFuel;

    public OilLightStates LightState => lightStates;
    public float CurrentFuel => _currentFuel;
    public float MaxFuel => _maxFuelValue;
    public float CurrentFuelNormalized =>
        _maxFuelValue <= 0f ? 0f : Mathf.Clamp01(_currentFuel / _maxFuelValue);
    public bool HasLightEquipped => _lightEquiped;
    public bool IsLampGlowing => lampLight != null
                                 && lampLight.gameObject.activeInHierarchy
                                 && lampLight.intensity > 0.01f;

    protected override void OnEnable()
    {
        base.OnEnable();
        this.MMEventStartListening<TimeCounterEvent>();
        this.MMEventStartListening<DropValuEvent>();
        this.MMEventStartListening<PlayerOnRoomEvent>();
        // Inventories are looked up here with the names and player id set in Initialization; a
        // null result is retried on each later enable.
        GetInventories();
    }
    
    protected override void Initialization()
    {
        base.Initialization();
        // Always binds to the first player in the level, whatever character this ability is on.
        _playerID = LevelManager.Instance.Players[0].PlayerID;
        
        _lightInventoryString = settings.lightItem.TargetEquipmentInventoryName;
        _mainInventoryString = settings.oilFuelItem.TargetInventoryName;
        _timerCounter = new TimerCounter();
        _maxFuelValue = settings.maxLightValue;
        _limitFuelRecharge = settings.limitToRechargeFuel;
        // Fuel starts at the minimum; it reaches max only when the equip timer ends.
        _currentFuel = settings.minLightValue;
        _minFuelValue = settings.minLightValue;
        _dropValueMultiplier = settings.dropValueMultiplier;
        _addValueMultiplier = settings.addValueMultiplier;
        _innerRadiusLight = 0f;
        _dropVariableHandler = new DropVariableHandler(_currentFuel);
        
        _lightEquiped = false;
        _countingTime = false;
        _isEquiped = false;
        UpdateLightState(OilLightStates.None);
        GetInventories();
    }

    public override void ProcessAbility()
    {
        if (_lightInventory == null)
        {
            GetInventories();
        }

        if (_lightInventory == null)
        {
            return;
        }

        // Equipped status comes from the light inventory every frame, so removing the lamp item
        // freezes the state machine without resetting it.
        _lightEquiped = _lightInventory.GetQuantity(settings.lightItem.ItemID) > 0;

        if (!_lightEquiped)
        {
            return;
        }
        
        SetLightIntensity();
        CountingTime();
    }

    /// <summary>
    /// Finds and assigns both the main and light inventories.
    /// </summary>
    protected virtual void GetInventories()
    {
        if (_mainInventory == null)
        {
            _mainInventory = Inventory.FindInventory(_mainInventoryString, _playerID);
        }

        if (_lightInventory == null)
        {
            _lightInventory = Inventory.FindInventory(_lightInventoryString, _playerID);
        }
    }
    
    /// <summary>
    /// Counts time for the character.
    /// </summary>
    protected virtual void CountingTime()
    {
        if (_countingTime)
        {
            _timerCounter.UpdateTimer();
        }
    }

    
    /// <summary>
    /// Sets the light intensity based on the current state of the oil light.
    /// </summary>
    protected virtual void SetLightIntensity()
    {
        switch (lightStates)
        {
            case OilLightStates.Using:
                UsingLight();
                break;
            case OilLightStates.Recharging:
                Recharging();
                break;
            case OilLightStates.Empty:
                EmptyLight();
                break;
            case OilLightStates.NoOil:
                CharacterHasNoOil();
                break;
            case OilLightStates.Equiped:
                LightEquiped();
                break;
        }
    }
    
    /// <summary>
    /// Call this method to equip the light.
    /// It will update the light state to Equiped.
    /// </summary>
    public virtual void EquipLight()
    {
        UpdateLightState(OilLightStates.Equiped);
    }

    /// <summary>
    /// Handles the logic when the light is equipped.
    /// It will remove the oil fuel item from the main inventory
    /// and start counting time before using the light.
    /// </summary>
    protected virtual void LightEquiped()
    {
        // _isEquiped makes this run once per equip, so a single oil item is consumed and the timer
        // starts once; without oil it stays in Equiped and retries each frame.
        if (_mainInventory.GetQuantity(settings.oilFuelItem.ItemID) > 0 && !_isEquiped)
        {
            _isEquiped = true;
            // Listening again on top of OnEnable relies on the event manager ignoring duplicates.
            this.MMEventStartListening<TimeCounterEvent>();
            _countingTime = true;
            _timerCounter.StartCounting(settings.timeEquipingLight);
            _mainInventory.RemoveItemByID(settings.oilFuelItem.ItemID, 1);
        }
    }

    /// <summary>
    /// Handles the logic when the light is being used.
    /// It will start dropping the value of the light and update the light intensity.
    /// </summary>
    protected virtual void UsingLight()
    {
        _dropVariableHandler.DroppingValue(_dropValueMultiplier * Time.deltaTime);
        // Intensity equals raw fuel, so settings pick fuel units on the light intensity scale.
        lampLight.intensity = _currentFuel;
        // Radius scales linearly with fuel: fuel 5 of max 10 and maxInnerRadius 2 gives 1.
        _innerRadiusLight = (_currentFuel * settings.maxInnerRadius) / _maxFuelValue;
        lampLight.pointLightInnerRadius = _innerRadiusLight;
    }

    /// <summary>
    /// Handles recharging of the light.
    /// It will raise the value of the light until it reaches the maximum,
    /// then switch the light back to Using.
    /// </summary>
    protected virtual void Recharging()
    {
        // Runs every frame while recharging. The start takes effect only when no drop is running,
        // and then refills from the current fuel; the negative step raises the handler's value,
        // and the fuel level comes only from the events it raises.
        _dropVariableHandler.StartDropValue(_currentFuel);
        _dropVariableHandler.DroppingValue(-_addValueMultiplier * Time.deltaTime);
        
        if (_currentFuel >= _maxFuelValue)
        {
            _currentFuel = _maxFuelValue;
            UpdateLightState(OilLightStates.Using);
        }
    }

    /// <summary>
    /// Handles the logic when the light is empty.
    /// If there is oil fuel in the main inventory, it will remove the oil fuel item
    /// and start recharging. Otherwise, it will set the light to have no oil.
    /// </summary>
    protected virtual void EmptyLight()
    {
        if (_mainInventory.GetQuantity(settings.oilFuelItem.ItemID) > 0)
        {
            // Refill starts from 0; the handler's events then push fuel up through OnMMEvent.
            _dropVariableHandler.StartDropValue(0);
            _mainInventory.RemoveItemByID(settings.oilFuelItem.ItemID, 1);
            UpdateLightState(OilLightStates.Recharging);
        }
        else
        {
            UpdateLightState(OilLightStates.NoOil);
            // Called straight away so the light goes dark on the same frame instead of on the next
            // one.
            CharacterHasNoOil();
        }
    }

    /// <summary>
    /// Handles the logic when the character has no oil fuel in the main inventory.
    /// It will set the light intensity and inner radius to zero.
    /// If there is oil fuel in the main inventory, it will remove the oil fuel item
    /// and start recharging.
    /// </summary>
    protected virtual void CharacterHasNoOil()
    {
        lampLight.intensity = 0;
        lampLight.pointLightInnerRadius = 0f;
        
        if (_mainInventory.GetQuantity(settings.oilFuelItem.ItemID) > 0)
        {
            _dropVariableHandler.StartDropValue(0);
            _mainInventory.RemoveItemByID(settings.oilFuelItem.ItemID, 1);
            UpdateLightState(OilLightStates.Recharging);
        }
    }
    
    /// <summary>
    /// Call this method to manually recharge the light.
    /// It will check if the current fuel is below the limit to recharge
    /// and update the light state accordingly.
    /// If not, it will add one oil fuel item to the main inventory.
    /// </summary>
    public virtual void RechargeManually()
    {
        if (CheckCurrentFuel())
        {
            UpdateLightState(OilLightStates.Recharging);
        }
        else
        {
            // Above the recharge limit, no refill happens and one oil item is added to the
            // inventory instead.
            _mainInventory.AddItem(settings.oilFuelItem, 1);
        }
    }
    
    
    /// <summary>
    /// Check if the current fuel is below the limit to recharge.
    /// </summary>
    /// <returns>True if the current fuel is below the limit to recharge, otherwise false.</returns>
    protected virtual bool CheckCurrentFuel()
    {
        return _currentFuel <= _limitFuelRecharge;
    }

    /// <summary>
    /// Call this method to unequip the light.
    /// It will update the light state to Unequipped,
    /// and set all relevant variables to false.
    /// </summary>
    public virtual void UnequipLight()
    {
        UpdateLightState(OilLightStates.Unequipped);
        _isEquiped = false;
        _lightEquiped = false;
        _countingTime = false;
        // The running drop is stopped so the next equip's StartDropValue fills the lamp again.
        _dropVariableHandler?.StopDropValue();

        if (lampLight != null)
        {
            lampLight.intensity = 0;
            lampLight.pointLightInnerRadius = 0f;
        }
    }
    
    /// <summary>
    /// Updates the light state.
    /// </summary>
    protected void UpdateLightState(OilLightStates state)
    {
        lightStates = state;
    }

    /// <summary>
    /// Handles TimeCounter events.
    /// When the counting is done, it will set the current fuel to the maximum fuel value,
    /// update the light state to Using, and start the drop value.
    /// </summary>
    public void OnMMEvent(TimeCounterEvent eventType)
    {
        // Only the lamp's own timer refills it, and only while it is equipped and waiting.
        if(eventType.EventSender == _timerCounter
           && eventType.EventType == TimeCounterTypes.TimerEnded
           && _isEquiped
           && lightStates == OilLightStates.Equiped)
        {
            _currentFuel = _maxFuelValue;
            _dropVariableHandler.StartDropValue(_currentFuel);
            UpdateLightState(OilLightStates.Using);
        }
    }
    
    /// <summary>
    /// Handles DropValue events.
    /// Updates the current fuel and the GUI bar when the DropValue is updated,
    /// and changes the light state to Empty when the DropValue ends.
    /// </summary>
    public void OnMMEvent(DropValuEvent eventType)
    {
        // DropValuEvent is global, so events raised while the lamp is unequipped are dropped here.
        if(!_lightEquiped) return;
        
        if(eventType.EventType == DropValueTypes.DroppingUpdated)
        {
            _currentFuel = eventType.CurrentValue;
            MMSingleton<GUIManagerExtended>.Instance.UpdateFuelBar(
                _currentFuel,
                _minFuelValue,
                _maxFuelValue,
                _playerID);
        }
        
        // Reaching the end of a drop moves to Empty, which then consumes oil or goes to NoOil on
        // the next frame.
        if(eventType.EventType == DropValueTypes.DropEnded)
        {
            UpdateLightState(OilLightStates.Empty);
        }
    }
    
    protected override void OnDisable()
    {
        base.OnDisable();
        this.MMEventStopListening<TimeCounterEvent>();
        this.MMEventStopListening<DropValuEvent>();
        this.MMEventStopListening<PlayerOnRoomEvent>();
    }

    /// <summary>
    /// Handles the event when the player enters or leaves a room.
    /// Hides the lamp while the player is in a room.
    /// </summary>
    public void OnMMEvent(PlayerOnRoomEvent eventType)
    {
        playerOnRoom = eventType.playerOnRoom;
                
        // Hides the lamp object only; fuel keeps burning while the player is in a room.
        lampLight.gameObject.SetActive(!playerOnRoom);
    }
}
