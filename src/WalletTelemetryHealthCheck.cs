/*
 * Checks and repairs the objects that wallet telemetry depends on, one frame after each scene load
 * and whenever a "Save" game event arrives. RepairTelemetryWiring tries to leave a single enabled
 * InventoryEventListener, preferring the one on ApiManager and adding it if absent, and disables
 * the rest. It also rebinds MoneyHandler.instance when that is missing, inactive or from another
 * scene. RunHealthCheck then inspects the API manager, the listener count, the money handler and
 * the first player's two money inventories. It writes a telemetry trace when all are ready, or a
 * warning listing each flag.
 */
using System.Collections;
using GallaTix.GarsaTo;
using GallaTix.GarsaTo.Handlers;
using MoreMountains.InventoryEngine;
using MoreMountains.Tools;
using MoreMountains.TopDownEngine;
using UnityEngine;
using UnityEngine.SceneManagement;

public class WalletTelemetryHealthCheck : MonoBehaviour, MMEventListener<MMGameEvent>
{
    private const string CommonMoneyInventoryName = "KoalaMoneyInventory";
    private const string OrcMoneyInventoryName = "KoalaOrcMoneyInventory";

    void OnEnable()
    {
        SceneManager.sceneLoaded += OnSceneLoaded;
        this.MMEventStartListening<MMGameEvent>();
    }

    void OnDisable()
    {
        SceneManager.sceneLoaded -= OnSceneLoaded;
        this.MMEventStopListening<MMGameEvent>();
    }

    /// <summary>
    /// Every load, additive ones included, starts its own delayed check.
    /// </summary>
    private void OnSceneLoaded(Scene scene, LoadSceneMode mode)
    {
        StartCoroutine(RunHealthCheckAfterSceneLoad(scene.name));
    }

    public void OnMMEvent(MMGameEvent eventType)
    {
        if (eventType.EventName == "Save")
        {
            RunHealthCheck("save");
        }
    }

    private IEnumerator RunHealthCheckAfterSceneLoad(string sceneName)
    {
        // Waits one frame so objects in the new scene can finish setting up before they are
        // inspected.
        yield return null;
        RunHealthCheck("sceneLoaded:" + sceneName);
    }

    private void RunHealthCheck(string reason)
    {
        RepairTelemetryWiring(reason);

        var currentScene = SceneManager.GetActiveScene().name;
        var apiReady = ApiManager.Instance != null;
        var activeListenerCount = GetActiveInventoryEventListenerCount();
        var moneyHandler = MoneyHandler.instance;
        var moneyReady = moneyHandler != null && moneyHandler.isActiveAndEnabled;
        var playerId = ResolvePlayerId();
        var commonInventory = string.IsNullOrEmpty(playerId)
            ? null
            : Inventory.FindInventory(CommonMoneyInventoryName, playerId);
        var orcInventory = string.IsNullOrEmpty(playerId)
            ? null
            : Inventory.FindInventory(OrcMoneyInventoryName, playerId);

        var commonInventoryReady = commonInventory != null;
        var orcInventoryReady = orcInventory != null;

        // Healthy needs exactly one active, enabled listener; zero or several counts as an issue.
        // A missing player ID also fails, because both inventory lookups are skipped then.
        if (apiReady && activeListenerCount == 1 && moneyReady && commonInventoryReady && orcInventoryReady)
        {
            ApiManager.TraceWalletTelemetry(
                $"WalletTelemetryHealthCheck ok reason={reason} scene={currentScene} save={GameDataSaveLoaderController.SaveId} " +
                $"player={playerId} pending={ApiManager.Instance.PendingRequestCount} " +
                $"common={moneyHandler.CoinsQuantity} orc={moneyHandler.OrcCoinsQuantity}");
            return;
        }

        // pending is reported as -1 when there is no ApiManager, so the message can still be
        // built.
        Debug.LogWarning(
            $"[WalletTelemetryHealthCheck] Wallet telemetry health issue reason={reason} scene={currentScene} save={GameDataSaveLoaderController.SaveId} " +
            $"apiReady={apiReady} listenerReady={activeListenerCount == 1} moneyReady={moneyReady} " +
            $"playerId={(string.IsNullOrEmpty(playerId) ? "<none>" : playerId)} commonInventoryReady={commonInventoryReady} orcInventoryReady={orcInventoryReady} " +
            $"pending={(apiReady ? ApiManager.Instance.PendingRequestCount : -1)}", this);
    }

    private void RepairTelemetryWiring(string reason)
    {
        InventoryEventListener apiListener = null;

        if (ApiManager.Instance != null)
        {
            apiListener = ApiManager.Instance.GetComponent<InventoryEventListener>();
            if (apiListener == null)
            {
                apiListener = ApiManager.Instance.gameObject.AddComponent<InventoryEventListener>();
                Debug.LogWarning(
                    $"[WalletTelemetryHealthCheck] Restored missing InventoryEventListener on ApiManager reason={reason}.",
                    this);
            }
        }

        // This search includes inactive objects, while GetActiveInventoryEventListenerCount only
        // counts active ones.
        var allListeners = FindObjectsOfType<InventoryEventListener>(true);
        // With no ApiManager, the first listener in the search results becomes the one kept.
        if (apiListener == null && allListeners.Length > 0)
        {
            apiListener = allListeners[0];
        }

        if (apiListener != null && !apiListener.enabled)
        {
            apiListener.enabled = true;
            Debug.LogWarning(
                $"[WalletTelemetryHealthCheck] Re-enabled InventoryEventListener reason={reason}.",
                apiListener);
        }

        // Every other enabled listener is disabled, leaving apiListener as the only enabled one
        // among those found; already disabled ones are skipped.
        foreach (var listener in allListeners)
        {
            if (listener == null || listener == apiListener || !listener.enabled)
            {
                continue;
            }

            listener.enabled = false;
            Debug.LogWarning(
                $"[WalletTelemetryHealthCheck] Disabled duplicate InventoryEventListener on '{listener.name}' reason={reason}.",
                listener);
        }

        // FindObjectOfType only sees active objects. With none found the repair stops. Otherwise
        // the current instance is replaced only when it is null, inactive, or in a scene other
        // than the active one, such as a handler left over from a previous scene.
        var foundMoneyHandler = FindObjectOfType<MoneyHandler>();
        if (foundMoneyHandler == null)
        {
            return;
        }

        var currentInstance = MoneyHandler.instance;

        if (currentInstance == null ||
            !currentInstance.isActiveAndEnabled ||
            currentInstance.gameObject.scene != SceneManager.GetActiveScene())
        {
            MoneyHandler.instance = foundMoneyHandler;
            
            Debug.LogWarning(
                $"[WalletTelemetryHealthCheck] Rebound MoneyHandler.instance to '{foundMoneyHandler.name}' reason={reason}.",
                foundMoneyHandler);
        }
    }

    private static int GetActiveInventoryEventListenerCount()
    {
        // Searches only active objects and then counts the enabled ones, so the result is the
        // number of listeners that are both active and enabled.
        var listeners = FindObjectsOfType<InventoryEventListener>(false);
        var count = 0;

        for (var i = 0; i < listeners.Length; ++i)
        {
            if (listeners[i] != null && listeners[i].enabled)
            {
                ++count;
            }
        }

        return count;
    }

    private static string ResolvePlayerId()
    {
        // Only the first player is used. Null is returned when there is no LevelManager instance
        // or player, and RunHealthCheck then skips both inventory lookups.
        if (!MMSingleton<LevelManager>.HasInstance ||
            LevelManager.Instance.Players == null ||
            LevelManager.Instance.Players.Count == 0 ||
            LevelManager.Instance.Players[0] == null)
        {
            return null;
        }

        return LevelManager.Instance.Players[0].PlayerID;
    }
}
