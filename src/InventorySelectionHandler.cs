using MoreMountains.InventoryEngine;
using MoreMountains.Tools;
using UnityEngine;

/// <summary>
/// Remembers the inventory slot the player last selected or clicked, so the pause menu's use,
/// equip and drop buttons and the Carriel act on it.
/// </summary>
public class InventorySelectionHandler : MonoBehaviour, MMEventListener<MMInventoryEvent>
{
    [SerializeField] private string playerID = "Player1";

    public InventorySlot CurrentItemSelected { get; private set; }

    private void OnEnable()
    {
        this.MMEventStartListening<MMInventoryEvent>();
    }

    private void OnDisable()
    {
        this.MMEventStopListening<MMInventoryEvent>();
    }

    public void OnMMEvent(MMInventoryEvent inventoryEvent)
    {
        if (inventoryEvent.PlayerID != playerID)
        {
            return;
        }

        switch (inventoryEvent.InventoryEventType)
        {
            case MMInventoryEventType.Select:
            case MMInventoryEventType.Click:
                // A select with no slot (a display switching inventories) clears the selection.
                CurrentItemSelected = inventoryEvent.Slot;
                break;
            case MMInventoryEventType.InventoryCloses:
                CurrentItemSelected = null;
                break;
        }
    }
}
