/*
 * Lets the player open the dragon travel panel by releasing an interact key while standing inside
 * this object's 2D trigger. Entering the trigger shows a proximity subtitle prompt through
 * ConversationRuntimeGuard. Update then keeps the prompt up, hides it while the panel is active,
 * and opens the panel on a key release. The panel is found lazily and cached in dragonPanel. Awake
 * can deactivate the whole object in scenes that the player has neither just reached by dragon nor
 * unlocked before.
 */
using GallaTix.GarsaTo.Controls;
using UnityEngine;
using UnityEngine.SceneManagement;

[RequireComponent(typeof(Collider2D))]
public class FlyingDragonInteractable : MonoBehaviour
{
    private const string DefaultDragonPanelObjectName = "DragonTravelPanel";

    [Header("Dragon UI")]
    [SerializeField] private DragonTravelPanelController dragonPanel;
    [SerializeField] private DragonTravelPanelController dragonPanelPrefab;
    [SerializeField] private Transform dragonPanelParent;
    [SerializeField] private string dragonPanelObjectName = DefaultDragonPanelObjectName;

    [Header("Dialogue Prompt")]
    [SerializeField] private string speakerName = "Nala";
    [TextArea] [SerializeField] private string availablePromptMessage = "Presiona X para viajar en dragon.";
    [SerializeField] private Sprite speakerPortrait;

    [Header("Behavior")]
    [SerializeField] private KeyCode interactKey = KeyCode.X;
    [SerializeField] private bool allowCurrentSceneDestination;
    /// <summary>
    /// When true, Awake deactivates this object unless the active scene was reached by dragon now
    /// or was unlocked earlier.
    /// </summary>
    [SerializeField] private bool requireDragonArrival = true;

    private bool _playerInside;
    private bool _isShowingPrompt;
    /// <summary>
    /// Set when a release opens the panel; Update then skips release checks until a frame where the
    /// key is not held.
    /// </summary>
    private bool _waitingForInteractRelease;
    /// <summary>
    /// Set by tapping the prompt; stops Update from re-showing it until the player leaves and
    /// re-enters the trigger.
    /// </summary>
    private bool _promptDismissedByPanelTap;

    private void Awake()
    {
        ApplyDragonArrivalGate();
    }

    private void Update()
    {
        if (!_playerInside)
            return;

        // While the panel is active, the prompt is hidden every frame and no input is read.
        if (IsDragonPanelOpen())
        {
            HidePrompt();
            return;
        }

        // ShowPrompt returns early once shown, so calling it every frame only retries a show that
        // the guard refused or that was hidden.
        if (!_promptDismissedByPanelTap)
            ShowPrompt();

        if (_waitingForInteractRelease)
        {
            if (!IsInteractHeld())
                _waitingForInteractRelease = false;

            return;
        }

        if (WasInteractReleased())
        {
            _waitingForInteractRelease = true;
            TryOpenDragonPanel();
        }
    }

    private void OnTriggerEnter2D(Collider2D collision)
    {
        if (!IsPlayerCollider(collision))
            return;

        _playerInside = true;
        _promptDismissedByPanelTap = false;

        if (!IsDragonPanelOpen())
            ShowPrompt();
    }

    private void OnTriggerExit2D(Collider2D collision)
    {
        if (!IsPlayerCollider(collision))
            return;

        _playerInside = false;
        _waitingForInteractRelease = false;
        _promptDismissedByPanelTap = false;
        HidePrompt();
    }

    private void OnDisable()
    {
        _playerInside = false;
        _isShowingPrompt = false;
        _waitingForInteractRelease = false;
        _promptDismissedByPanelTap = false;

        // Hides the subtitle even if _isShowingPrompt was false, and only when a guard instance
        // exists.
        if (ConversationRuntimeGuard.HasInstance)
            ConversationRuntimeGuard.Instance.HideManualSubtitle(this);
    }

    private void TryOpenDragonPanel()
    {
        DragonTravelPanelController panel = ResolveDragonPanel();
        if (panel == null)
        {
            Debug.LogWarning($"{name}: No DragonTravelPanelController reference, prefab, or scene object named '{dragonPanelObjectName}' was found.", this);
            return;
        }

        HidePrompt();
        panel.Open(allowCurrentSceneDestination);
    }

    /// <summary>
    /// Tries, in order, the cached reference, a scene object with the configured name, any panel in
    /// the scene, and finally a new instance of the prefab; returns null if none of these succeeds.
    /// </summary>
    private DragonTravelPanelController ResolveDragonPanel()
    {
        if (dragonPanel != null)
            return dragonPanel;

        if (!string.IsNullOrWhiteSpace(dragonPanelObjectName))
        {
            GameObject panelObject = GameObject.Find(dragonPanelObjectName);
            if (panelObject != null && panelObject.TryGetComponent(out DragonTravelPanelController foundPanel))
            {
                dragonPanel = foundPanel;
                return dragonPanel;
            }
        }

        // Passing true includes inactive objects, so a closed (inactive) panel is still found.
        DragonTravelPanelController foundScenePanel = FindObjectOfType<DragonTravelPanelController>(true);
        if (foundScenePanel != null)
        {
            dragonPanel = foundScenePanel;
            return dragonPanel;
        }

        if (dragonPanelPrefab == null)
            return null;

        // Without an explicit parent, uses the first Canvas found; if there is no canvas, the
        // instance is created at the scene root.
        Transform panelParent = dragonPanelParent != null ? dragonPanelParent : ResolvePanelParent();
        dragonPanel = panelParent != null
            ? Instantiate(dragonPanelPrefab, panelParent)
            : Instantiate(dragonPanelPrefab);
        // Replaces the name that Instantiate gives the copy with the configured object name.
        dragonPanel.name = dragonPanelObjectName;
        return dragonPanel;
    }

    private Transform ResolvePanelParent()
    {
        Canvas canvas = FindObjectOfType<Canvas>();
        return canvas != null ? canvas.transform : null;
    }

    private bool IsDragonPanelOpen()
    {
        // An unresolved panel counts as closed.
        return dragonPanel != null && dragonPanel.gameObject.activeInHierarchy;
    }

    private void ShowPrompt()
    {
        if (_isShowingPrompt || string.IsNullOrWhiteSpace(availablePromptMessage))
            return;

        // The flag is set only when the guard accepts the subtitle, so a refused show is retried
        // on the next frame.
        if (ConversationRuntimeGuard.Instance.TryShowProximitySubtitle(
            this,
            nameof(FlyingDragonInteractable),
            speakerName,
            speakerPortrait,
            availablePromptMessage,
            false,
            OnPromptPanelTapped))
        {
            _isShowingPrompt = true;
        }
    }

    private void OnPromptPanelTapped()
    {
        // Taps that arrive while the player is outside the trigger or while the panel is open are
        // ignored.
        if (!_playerInside || IsDragonPanelOpen())
            return;

        HidePrompt();
        _promptDismissedByPanelTap = true;
    }

    private void HidePrompt()
    {
        if (!_isShowingPrompt)
            return;

        ConversationRuntimeGuard.Instance.HideManualSubtitle(this);
        _isShowingPrompt = false;
    }

    private bool WasInteractReleased()
    {
        return FuryInput.WasReleased(FuryInputAction.Interact, interactKey);
    }

    private bool IsInteractHeld()
    {
        return FuryInput.IsHeld(FuryInputAction.Interact, interactKey);
    }

    private static bool IsPlayerCollider(Collider2D collision)
    {
        if (collision == null)
            return false;

        if (collision.CompareTag("Player"))
            return true;

        // Also accepts colliders whose attached Rigidbody2D is tagged Player, so colliders on
        // child objects of the player count.
        return collision.attachedRigidbody != null && collision.attachedRigidbody.CompareTag("Player");
    }

    private void ApplyDragonArrivalGate()
    {
        if (!requireDragonArrival)
            return;

        string currentSceneName = SceneManager.GetActiveScene().name;
        // Counts as arrival only when a travel load is active for this scene and its mode is
        // Dragon; reaching a locked scene by any other mode deactivates the object.
        bool currentSceneArrivedByDragon = WorldTravelRuntime.IsTravelLoadActiveForScene(currentSceneName) &&
                                           WorldTravelRuntime.ActiveTravelMode == WorldTravelMode.Dragon;

        if (currentSceneArrivedByDragon)
            WorldTravelStateStore.MarkDragonDestinationUnlocked(currentSceneName);

        if (!currentSceneArrivedByDragon && !WorldTravelStateStore.IsDragonDestinationUnlocked(currentSceneName))
            gameObject.SetActive(false);
    }
}
