/*
 * Handles train-travel UI events. A travel event stores the target level name and entry point
 * index on the level-entry component, then opens the confirmation screen with the kingdom's name.
 * Confirming either starts the level change or shows a warning when the player holds no coins.
 * Events are received only while the controller is enabled.
 */
using MoreMountains.InventoryEngine;
using MoreMountains.Tools;
using MoreMountains.TopDownEngine;
using UnityEngine;

public class UITrainController : ControllerBase, MMEventListener<UIEvent>
{
    [Header("Dependencies")]
    [SerializeField] protected UITrainView UITrainView;
    [SerializeField] private GoToLevelEntryPoint goToLevelEntryPoint;
    [SerializeField] private BlacksmithSettingsSO settings;

    private Inventory _coinInventory;
    private Character _character;

    public override void OnDisable()
    {
        EventRegister.MMEventStopListening<UIEvent>(this);
    }

    public override void OnEnable()
    {
        EventRegister.MMEventStartListening<UIEvent>(this);
    }

    private void Start()
    {
    }

    /// <summary>
    /// Always uses the first registered player. The coin inventory is looked up once and then
    /// cached, so later calls reuse it even if the player changes.
    /// </summary>
    public void SetDestinationData(string _levelName, int pointIndex, KingdomName kingdomName)
    {
        _character = LevelManager.Instance.Players[0];
        var playerID = _character.PlayerID;

        if (_coinInventory == null)
            _coinInventory = Inventory.FindInventory(settings.coinsInventoryName, playerID);

        goToLevelEntryPoint.LevelName = _levelName;
        goToLevelEntryPoint.PointOfEntryIndex = pointIndex;

        UITrainView.ShowConfirmScreen(kingdomName.ToString());
    }

    /// <summary>
    /// Expects SetDestinationData to have run first, since that is where the coin inventory is
    /// assigned. This only checks that the coin quantity is above zero and does not remove any
    /// coins itself.
    /// </summary>
    public void ConfirmDestination()
    {
        if (_coinInventory.GetQuantity(settings.coins.ItemID) <= 0)
        {
            UITrainView.ShowWarningMessage();
        }
        else
        {
            goToLevelEntryPoint.GoToNextLevel();
        }
        
    }

    public void OnMMEvent(UIEvent eventType)
    {
        // Each travel case pairs a level name with an entry point index. Unhandled event types are
        // ignored.
        switch (eventType.EventType)
        {
            case UIEventTypes.TravelToEarth:
                SetDestinationData("GarsaTo_Dev_Level3", 0, KingdomName.EarthKingdom);
                break;
            case UIEventTypes.TravelToFire:
                SetDestinationData("GarsaTo_Dev_Level5", 0, KingdomName.FireKingdom);
                break;
            case UIEventTypes.TravelToSun:
                SetDestinationData("GarsaTo_Dev_Level1", 2, KingdomName.SunKingdom);
                break;
            case UIEventTypes.TravelToWater:
                SetDestinationData("GarsaTo_Dev_Level2", 3, KingdomName.WaterKingdom);
                break;
            case UIEventTypes.ConfirmDestination:
                ConfirmDestination();
                break;
            case UIEventTypes.Close:
                UITrainView.CloseConfirmScreen();
                break;
            default:
                break;
        }
    }
}
