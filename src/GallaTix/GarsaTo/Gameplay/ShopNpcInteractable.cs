/*
 * Opens a shop panel when a player inside this trigger releases the interact input while the shop
 * greeting is shown. Update drops destroyed or inactive visitors, hides the greeting while the
 * panel, a conversation or disabled input blocks it, and otherwise asks ConversationRuntimeGuard
 * to show the greeting with OpenShop as its callback. With a progression catalog, OpenShop opens
 * the store on a copy that holds only items unlocked by the highest level reached. After opening,
 * the greeting stays hidden until every visitor has left.
 */
using System.Collections.Generic;
using System.Linq;
using GallaTix.GarsaTo.Gameplay;
using GallaTix.GarsaTo.Handlers;
using MoreMountains.InventoryEngine;
using MoreMountains.TopDownEngine;
using UnityEngine;
using GallaTix.GarsaTo.Controls;
namespace GallaTix.GarsaTo.Gameplay
{
[RequireComponent(typeof(BoxCollider2D))]
[DisallowMultipleComponent]
public sealed class ShopNpcInteractable : MonoBehaviour
{
    [SerializeField] private StoreManagerV2 store;
    [SerializeField] private StorageSettingsSO progressionCatalog;
    /// <summary>
    /// Floor for the unlock level, applied even when the travel state reports a lower level.
    /// </summary>
    [SerializeField] [Min(1)] private int minimumCatalogLevel = 1;
    [SerializeField] private string speakerName;
    [SerializeField] private Sprite speakerPortrait;
    [SerializeField] [TextArea] private string greeting;
    [SerializeField] private KeyCode interactKey = KeyCode.X;
    /// <summary>
    /// Update removes entries that are destroyed or inactive, not only those that leave through
    /// trigger exit.
    /// </summary>
    private readonly HashSet<Collider2D> _visitors = new HashSet<Collider2D>();
    private bool _showingPrompt;
    /// <summary>
    /// The release wait is armed on first entry and after opening, and clears once Interact is no
    /// longer held; this stops a held button from opening the shop. The suppression flag keeps the
    /// greeting hidden after opening until all visitors leave.
    /// </summary>
    private bool _waitingForRelease, _suppressUntilReenter;
    /// <summary>
    /// Runtime copy owned by this component; it is destroyed when a new one replaces it and in
    /// OnDestroy.
    /// </summary>
    private StorageSettingsSO _availableCatalog;

    private void Update()
    {
        _visitors.RemoveWhere(visitor => visitor == null || !visitor.gameObject.activeInHierarchy);
        if (_visitors.Count == 0)
        {
            _suppressUntilReenter = false;
            HidePrompt();
            return;
        }
        if (store == null || store.IsPanelVisible || _suppressUntilReenter
            || (MoreMountains.Tools.MMSingleton<InputManager>.HasInstance && !MoreMountains.Tools.MMSingleton<InputManager>.Instance.InputDetectionActive)
            || ConversationRuntimeGuard.Instance.IsConversationActive)
        {
            HidePrompt();
            return;
        }
        // Retried each frame until the guard accepts the greeting.
        if (!_showingPrompt) _showingPrompt = ConversationRuntimeGuard.Instance.TryShowProximitySubtitle(
            this, nameof(ShopNpcInteractable), speakerName, speakerPortrait, greeting, false, OpenShop);
        if (_waitingForRelease)
        {
            if (!FuryInput.IsHeld(FuryInputAction.Interact, interactKey))
                _waitingForRelease = false;
            return;
        }
        // Opens on release, not on press.
        if (_showingPrompt && FuryInput.WasReleased(FuryInputAction.Interact, interactKey))
            OpenShop();
    }

    public void OpenShop()
    {
        // Does nothing unless this component currently owns the manual subtitle, so a callback
        // arriving after the greeting was hidden is ignored.
        if (_visitors.Count == 0 || store == null || store.IsPanelVisible || _suppressUntilReenter
            || !ConversationRuntimeGuard.Instance.IsCurrentManualSubtitleOwner(this)) return;
        HidePrompt();
        if (progressionCatalog != null)
        {
            if (_availableCatalog != null) Destroy(_availableCatalog);
            // Example: minimum 1 and highest reached level 3 give 3; highest reached 0 gives 1.
            var reachedLevel = Mathf.Max(minimumCatalogLevel,
                WorldTravelStateStore.GetHighestReachedGameplayLevel(WorldTravelStateStore.Load()));
            _availableCatalog = CreateAvailableCatalog(progressionCatalog, reachedLevel);
            store.ShowWithStorageData(_availableCatalog);
        }
        else store.Show();
        // Set only when the panel actually opened.
        _suppressUntilReenter = store.IsPanelVisible;
        _waitingForRelease = true;
    }

    /// <summary>
    /// Clones the source asset and replaces the clone's item list with the entries whose required
    /// level is at or below the reached level. The caller owns the returned copy.
    /// </summary>
    public static StorageSettingsSO CreateAvailableCatalog(StorageSettingsSO source, int reachedLevel)
    {
        var catalog = Instantiate(source);
        catalog.items = source.items.Where(entry => entry != null && entry.item != null
            && RequiredLevel(entry.item) <= reachedLevel).ToList();
        return catalog;
    }

    /// <summary>
    /// NonEvolutionaryPart items unlock at level 2; every other source level unlocks at its enum
    /// value.
    /// </summary>
    public static int RequiredLevel(InventoryItem item)
        => item.SourceLevel == ItemSourceLevel.NonEvolutionaryPart
            ? 2 : (int)item.SourceLevel;

    private void OnDestroy()
    {
        if (_availableCatalog != null) Destroy(_availableCatalog);
    }
    private void OnTriggerEnter2D(Collider2D other)
    {
        var character = other.GetComponentInParent<Character>();
        if (character == null || character.CharacterType != Character.CharacterTypes.Player) return;
        // Only the first entering collider arms the release wait, so a button already held on
        // arrival can't open the shop.
        if (_visitors.Count == 0) _waitingForRelease = true;
        _visitors.Add(other);
    }
    private void OnTriggerExit2D(Collider2D other)
    {
        _visitors.Remove(other);
        if (_visitors.Count != 0) return;
        _suppressUntilReenter = false;
        HidePrompt();
    }
    private void OnDisable() { _visitors.Clear(); _suppressUntilReenter = false; HidePrompt(); }
    /// <summary>
    /// Hides the subtitle only while this component owns it, leaving another owner's subtitle
    /// alone.
    /// </summary>
    private void HidePrompt()
    {
        if (ConversationRuntimeGuard.HasInstance
            && ConversationRuntimeGuard.Instance.IsCurrentManualSubtitleOwner(this))
            ConversationRuntimeGuard.Instance.HideManualSubtitle(this);
        _showingPrompt = false;
    }
}
}
