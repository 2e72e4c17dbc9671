/*
 * Queues a one-time notice that the main inventory is full and shows it once the UI is free. The
 * static Request checks that an item was rejected for lack of space, then finds the first tutorial
 * panel in the scene. It attaches this component to that panel if needed, records the current save
 * identity and sets the request pending. Update then waits until nothing blocks the panel and
 * shows the notice with the expansion item's icon. It marks the tutorial seen only after the panel
 * accepts the notice, and drops the request if the user or save changed meanwhile.
 */
using GallaTix.GarsaTo.Gameplay;
using MoreMountains.InventoryEngine;
using UnityEngine;

[DisallowMultipleComponent]
public sealed class InventoryExpansionTutorial : MonoBehaviour
{
    public const string TutorialId = "INVENTORY_EXPANSION_FIRST_FULL";
    private TutorialPanelController panel;
    private bool pending;
    private string requestedSave;

    /// <summary>
    /// A rejection counts only for the inventory with that exact name, with no free slot, a
    /// positive stack limit and no existing stack of this item with room left.
    /// </summary>
    public static bool IsCapacityRejection(InventoryItem item, Inventory inventory)
    {
        return item != null
            && inventory != null
            && inventory.name == "KoalaMainInventory"
            && inventory.Content != null
            && inventory.NumberOfFreeSlots == 0
            && item.MaximumStack > 0
            && inventory.NumberOfStackableSlots(item.ItemID, item.MaximumStack) <= 0;
    }

    public static void Request(InventoryItem item, Inventory inventory)
    {
        if (!Application.isPlaying || !IsCapacityRejection(item, inventory) || TutorialPanelSeenState.HasSeen(TutorialId))
            return;
        TutorialPanelController found = FindFirstObjectByType<TutorialPanelController>();
        if (found == null) return;
        InventoryExpansionTutorial guide = found.GetComponent<InventoryExpansionTutorial>();
        // The component is created lazily on the panel's GameObject, so repeated requests reuse
        // the same instance.
        if (guide == null) guide = found.gameObject.AddComponent<InventoryExpansionTutorial>();
        guide.panel = found;
        guide.requestedSave = SaveIdentity;
        guide.pending = true;
    }

    /// <summary>
    /// Joins the stored user email (or "default") and the save id with a slash; both parts must
    /// match for a pending request to survive.
    /// </summary>
    private static string SaveIdentity => PlayerPrefs.GetString("UserEmail", "default") + "/" + GameDataSaveLoaderController.SaveId;

    private void Update()
    {
        if (!pending) return;
        // A request from another user or save, or one already seen elsewhere, is discarded without
        // marking anything.
        if (requestedSave != SaveIdentity || TutorialPanelSeenState.HasSeen(TutorialId)) { pending = false; return; }
        if (panel == null || !panel.isActiveAndEnabled || panel.IsShowing || ModalGameplayUI.IsActive ||
            Time.timeScale <= 0f || PixelCrushers.DialogueSystem.DialogueManager.isConversationActive) return;

        InventoryItem item = Resources.Load<InventoryItem>("Items/Cash_InventoryExpansion_L1");
        // If the icon resource is missing, the request stays pending and is retried every frame.
        if (item == null || item.Icon == null) return;
        if (panel.ShowItemNotice(TutorialId, "¡Mochila llena!",
                "Compra una <b>ampliación de mochila</b> en la tienda para conseguir <b>8 espacios más</b>.",
                "Una por nivel. Se suman y no requieren ampliaciones anteriores.", item.Icon))
        {
            pending = false;
            TutorialPanelSeenState.MarkSeen(TutorialId);
        }
    }
}
