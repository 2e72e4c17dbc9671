/*
 * Runs a debug god mode, toggled by a key or input action, that tops up two currencies, grants
 * missing key items and weapons, heals the first player and shows the listed scene objects.
 * Activation waits until IsRuntimeReady finds a level manager, a first player with an ID and, when
 * key items are configured, a money handler. Until then the request is held in
 * _pendingInitialActivation and retried every Update. A static reference to the last awakened
 * controller lets the static invulnerability check read that instance's setting. Turning the mode
 * off only clears the flag and can hide the scene objects; granted money, items and health stay.
 */
using GallaTix.GarsaTo.Controls;
using GallaTix.GarsaTo.Handlers;
using MoreMountains.InventoryEngine;
using MoreMountains.Tools;
using MoreMountains.TopDownEngine;
using UnityEngine;

[DisallowMultipleComponent]
public class DebugGodModeController : MonoBehaviour
{
    /// <summary>
    /// This is static, so every instance shares it, and SetGodMode is the only writer.
    /// </summary>
    public static bool IsGodModeActive { get; private set; }

    /// <summary>
    /// This is true only while god mode is on, a controller is registered and that controller has
    /// grantPlayerInvulnerability set.
    /// </summary>
    public static bool IsPlayerInvulnerabilityActive =>
        IsGodModeActive && _activeController != null && _activeController.grantPlayerInvulnerability;

    /// <summary>
    /// Awake sets this, so with several controllers the last one awakened wins. OnDestroy clears it
    /// only if it still points here, so destroying an older controller leaves a newer one
    /// registered.
    /// </summary>
    private static DebugGodModeController _activeController;

    [Header("Activation")]
    [SerializeField] private KeyCode toggleKey = KeyCode.F10;
    [SerializeField] private bool enableOnStart;

    [Header("Player")]
    [Tooltip("Prevents the player from losing health while God Mode is active. Disable this to test health and damage systems while keeping the other God Mode benefits.")]
    [SerializeField] private bool grantPlayerInvulnerability = true;

    [Header("Money")]
    [SerializeField] private int minimumCoins = 999999;
    [SerializeField] private int minimumOrcCoins = 999999;

    [Header("Progression Items")]
    [SerializeField] private InventoryItem[] keyItems;

    [Header("Starting Weapons")]
    [SerializeField] private InventoryItem[] startingWeapons;

    [Header("Scene Objects")]
    [SerializeField] private GameObject[] sceneObjectsToEnable;
    [SerializeField] private bool disableSceneObjectsWhenGodModeDisabled;

    /// <summary>
    /// This is set when an enable request arrives before the runtime is ready. Update polls it and
    /// activates once IsRuntimeReady succeeds.
    /// </summary>
    private bool _pendingInitialActivation;

    private void Awake()
    {
        _activeController = this;
    }

    private void OnDestroy()
    {
        if (_activeController == this)
        {
            _activeController = null;
        }
    }

    private void Start()
    {
        // Start only queues the activation, so Update can wait for the level and player to exist.
        if (enableOnStart)
        {
            _pendingInitialActivation = true;
        }
    }

    private void Update()
    {
        if (_pendingInitialActivation && IsRuntimeReady())
        {
            _pendingInitialActivation = false;
            SetGodMode(true);
        }

        if (FuryInput.WasPressed(FuryInputAction.DebugGodMode, toggleKey))
        {
            SetGodMode(!IsGodModeActive);
        }
    }

    public void SetGodMode(bool isActive)
    {
        // Enabling before the runtime is ready is deferred, not dropped: the flag makes Update
        // retry each frame. Disabling is never deferred.
        if (isActive && !IsRuntimeReady())
        {
            _pendingInitialActivation = true;
            return;
        }

        // Clearing the flag here means a disable issued while an enable is still queued cancels
        // that enable.
        _pendingInitialActivation = false;
        IsGodModeActive = isActive;

        if (!IsGodModeActive)
        {
            ApplySceneObjectState(false);
            Debug.Log("[DebugGodMode] Disabled");
            return;
        }

        ApplyGodModeState();
        Debug.Log("[DebugGodMode] Enabled");
    }

    private bool IsRuntimeReady()
    {
        // Readiness needs a level manager with at least one player, and that first player must
        // have a non-empty PlayerID.
        if (LevelManager.Instance == null || LevelManager.Instance.Players == null || LevelManager.Instance.Players.Count == 0)
        {
            return false;
        }

        Character player = LevelManager.Instance.Players[0];
        if (player == null || string.IsNullOrEmpty(player.PlayerID))
        {
            return false;
        }

        // A money handler is required only when key items are configured; with a null or empty
        // keyItems array this returns true even without one.
        return MoneyHandler.instance != null || keyItems == null || keyItems.Length == 0;
    }

    private void ApplyGodModeState()
    {
        EnsureMoney();
        EnsureKeyItems();
        EnsureStartingWeapons();
        RestoreHealth();
        ApplySceneObjectState(true);
    }

    private void ApplySceneObjectState(bool isGodModeActive)
    {
        if (sceneObjectsToEnable == null)
        {
            return;
        }

        // On disable, objects are hidden only when disableSceneObjectsWhenGodModeDisabled is set;
        // otherwise they stay active.
        if (!isGodModeActive && !disableSceneObjectsWhenGodModeDisabled)
        {
            return;
        }

        for (int i = 0; i < sceneObjectsToEnable.Length; i++)
        {
            GameObject sceneObject = sceneObjectsToEnable[i];
            if (sceneObject == null)
            {
                continue;
            }

            sceneObject.SetActive(isGodModeActive);
        }
    }

    private void EnsureMoney()
    {
        if (MoneyHandler.instance == null)
        {
            return;
        }

        // Only the shortfall is added, so the balance ends at exactly the minimum. For example,
        // with 1200 coins and a minimum of 999999, 998799 is added. A balance already at or above
        // the minimum is left unchanged.
        int coins = MoneyHandler.instance.CoinsQuantity;
        if (coins < minimumCoins)
        {
            MoneyHandler.instance.AddMoney(minimumCoins - coins, ItemSourceType.Account);
        }

        int orcCoins = MoneyHandler.instance.OrcCoinsQuantity;
        if (orcCoins < minimumOrcCoins)
        {
            MoneyHandler.instance.AddOrcMoney(minimumOrcCoins - orcCoins, ItemSourceType.Account);
        }
    }

    private void EnsureKeyItems()
    {
        string playerID = GetPlayerID();
        if (string.IsNullOrEmpty(playerID) || keyItems == null)
        {
            return;
        }

        for (int i = 0; i < keyItems.Length; i++)
        {
            InventoryItem item = keyItems[i];
            if (item == null || string.IsNullOrEmpty(item.TargetInventoryName))
            {
                continue;
            }

            // Each item goes to its own target inventory for the first player. An item already
            // held in any quantity is skipped, so repeated toggles never stack duplicates.
            Inventory inventory = Inventory.FindInventory(item.TargetInventoryName, playerID);
            if (inventory == null || inventory.GetQuantity(item.ItemID) > 0)
            {
                continue;
            }

            inventory.AddItem(item, 1);
        }
    }

    private void EnsureStartingWeapons()
    {
        string playerID = GetPlayerID();
        if (string.IsNullOrEmpty(playerID) || startingWeapons == null)
        {
            return;
        }

        for (int i = 0; i < startingWeapons.Length; i++)
        {
            InventoryItem weapon = startingWeapons[i];
            if (weapon == null || string.IsNullOrEmpty(weapon.TargetInventoryName))
            {
                continue;
            }

            // Weapons follow the same rule as key items: one copy is added, and only when none is
            // held.
            Inventory weaponInventory = Inventory.FindInventory(weapon.TargetInventoryName, playerID);
            if (weaponInventory == null || weaponInventory.GetQuantity(weapon.ItemID) > 0)
            {
                continue;
            }

            weaponInventory.AddItem(weapon, 1);
        }
    }

    private void RestoreHealth()
    {
        CharacterHealth health = GetPlayerHealth();
        if (health == null)
        {
            return;
        }

        // This only raises health and never lowers a value that is already at the maximum.
        if (health.CurrentHealth < health.MaximumHealth)
        {
            health.CurrentHealth = health.MaximumHealth;
        }
    }

    private string GetPlayerID()
    {
        if (LevelManager.Instance == null || LevelManager.Instance.Players == null || LevelManager.Instance.Players.Count == 0)
        {
            return null;
        }

        // This uses the first player, the same one that IsRuntimeReady and GetPlayerHealth use.
        return LevelManager.Instance.Players[0].PlayerID;
    }

    private CharacterHealth GetPlayerHealth()
    {
        if (LevelManager.Instance == null || LevelManager.Instance.Players == null || LevelManager.Instance.Players.Count == 0)
        {
            return null;
        }

        // The cast yields null when the player's health component is not a CharacterHealth, and
        // RestoreHealth then heals nothing.
        return LevelManager.Instance.Players[0].CharacterHealth as CharacterHealth;
    }
}
