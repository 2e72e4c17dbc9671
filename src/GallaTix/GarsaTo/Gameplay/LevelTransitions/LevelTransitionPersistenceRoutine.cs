/*
 * Carries a player's wallet and selected inventories across a move from one gameplay level scene
 * to another. At startup the same flush method is placed on two bridge delegates, and the flush
 * runs when a transition begins. It snapshots the wallet, user key, save id and source scene into
 * static fields and checks that the transition qualifies. It then subscribes to sceneLoaded, runs
 * a local and an optional cloud save, and waits on the telemetry queue. When the destination scene
 * loads, PostLoadSave runs on a persistent runner object: it waits for readiness, corrects the
 * wallet to the snapshot if it differs, saves again and clears the shared context.
 */
using System.Collections;
using System.Collections.Generic;
using GallaTix.GarsaTo.Gameplay.LevelTransitions;
using GallaTix.GarsaTo.Handlers;
using MoreMountains.InventoryEngine;
using MoreMountains.Tools;
using MoreMountains.TopDownEngine;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace GallaTix.GarsaTo.Gameplay.LevelTransitions
{
    /// <summary>
    /// Saves Blacksmith purchases before gameplay levels unload and saves again
    /// after the next level has restored its inventories.
    /// </summary>
    public static class LevelTransitionPersistenceRoutine
    {
        /// <summary>
        /// Cap on waiting for the cloud save callback, used by both the pre-exit and the post-load
        /// save; the local save is already written before this wait starts.
        /// </summary>
        private const float PreExitSaveTimeoutSeconds = 12.0f;
        /// <summary>
        /// Passed to ApiManager and also used as the local wait cap, so the drain returns even if
        /// its callback never fires.
        /// </summary>
        private const float TelemetryDrainTimeoutSeconds = 4.0f;
        /// <summary>
        /// Upper bound on polling for the scene, LevelManager and MoneyHandler after load; reaching
        /// it does not stop the post-load save.
        /// </summary>
        private const float PostLoadRuntimeReadyTimeoutSeconds = 5.0f;
        /// <summary>
        /// How long the loaded scene gets to bring the wallet to the snapshot values on its own
        /// before RestoreExpectedWallet applies a correction.
        /// </summary>
        private const float PostLoadWalletMatchTimeoutSeconds = 3.0f;
        /// <summary>
        /// Minimum wait before a scene that has no LevelManager at all counts as ready, provided
        /// the MoneyHandler is active.
        /// </summary>
        private const float NoLevelManagerPostLoadDelaySeconds = 0.5f;
        /// <summary>
        /// Frames skipped after the load event before readiness polling begins.
        /// </summary>
        private const int PostLoadSettleFrames = 2;
        private const string LogPrefix = "[LevelTransitionPersistence]";
        /// <summary>
        /// Matched with an ordinal, case-sensitive StartsWith; both the source and the destination
        /// scene must carry it for the transition to be handled.
        /// </summary>
        private const string GameplayLevelScenePrefix = "GarsaTo_Dev_Level";
        /// <summary>
        /// Each name is matched against Inventory.name, and the inventories are saved in this
        /// order; a name with no registered match is skipped.
        /// </summary>
        private static readonly string[] GameplayInventoryNamesToSave =
        {
            "KoalaMainInventory",
            "KoalaWeaponInventory",
            "KoalaMoneyInventory",
            "KoalaArmorInventory",
            "KoalaKeyInventory"
        };

        /// <summary>
        /// Scene that HandleSceneLoaded waits for; null or empty means no post-load save is
        /// pending.
        /// </summary>
        private static string _pendingPostLoadSceneName;
        /// <summary>
        /// Set for the whole life of PostLoadSave so BeginPostLoadSave drops a second start instead
        /// of running two at once.
        /// </summary>
        private static bool _postLoadSaveRunning;
        /// <summary>
        /// Created on first need and kept across scene loads so the post-load coroutine has a host
        /// that outlives the old scene.
        /// </summary>
        private static LevelTransitionPersistenceRunner _runner;
        /// <summary>
        /// Wallet taken at flush time; it is the target for both the post-load comparison and the
        /// correction.
        /// </summary>
        private static WalletSnapshot _expectedPostLoadWallet;
        /// <summary>
        /// Kept alongside the snapshot's own IsAvailable; the post-load checks require both to be
        /// true.
        /// </summary>
        private static bool _hasExpectedPostLoadWallet;
        /// <summary>
        /// Trimmed, lower-cased key from GetCurrentUserKey; compared after load to detect that a
        /// different account is active.
        /// </summary>
        private static string _expectedUserKey;
        /// <summary>
        /// Compared after load so a save slot change between exit and load cancels the post-load
        /// work.
        /// </summary>
        private static string _expectedSaveId;
        private static string _expectedSourceScene;

        /// <summary>
        /// Immutable pair of coin counts plus an availability flag; every comparison in this class
        /// checks IsAvailable first, so the zeros in Unavailable are never treated as a real
        /// balance.
        /// </summary>
        private readonly struct WalletSnapshot
        {
            public readonly bool IsAvailable;
            public readonly int CommonCoins;
            public readonly int OrcCoins;

            public static WalletSnapshot Unavailable
            {
                get { return new WalletSnapshot(false, 0, 0); }
            }

            public WalletSnapshot(bool isAvailable, int commonCoins, int orcCoins)
            {
                IsAvailable = isAvailable;
                CommonCoins = commonCoins;
                OrcCoins = orcCoins;
            }
        }

        /// <summary>
        /// BeforeSceneLoad runs before the first scene loads, so both bridges already point at
        /// FlushBeforeExit by the time any transition can call them. Assigning both covers
        /// whichever of the two bridge classes a caller uses.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void RegisterWithTopDownEngine()
        {
            MoreMountains.TopDownEngine.LevelTransitionPersistenceBridge.FlushBeforeExit = FlushBeforeExit;
            MoreMountains.Tools.LevelTransitionPersistenceBridge.FlushBeforeExit = FlushBeforeExit;
        }

        /// <summary>
        /// Called through the transition persistence bridges before leaving the current scene.
        /// </summary>
        public static IEnumerator FlushBeforeExit(string destinationSceneName, string reason, Object logContext = null)
        {
            // A null or empty destination becomes "StartScreen", which lacks the gameplay prefix,
            // so ShouldRunForCurrentTransition then skips it.
            string resolvedDestination = string.IsNullOrEmpty(destinationSceneName)
                ? "StartScreen"
                : destinationSceneName;

            // Waits one frame, so the values captured below reflect state after the frame in which
            // the flush was requested.
            yield return null;

            // Captured before the eligibility check because ShouldRunForCurrentTransition reads
            // these static fields, not its parameters.
            _expectedPostLoadWallet = CaptureWalletSnapshot();
            _hasExpectedPostLoadWallet = _expectedPostLoadWallet.IsAvailable;
            _expectedUserKey = GetCurrentUserKey();
            _expectedSaveId = GameDataSaveLoaderController.SaveId;
            _expectedSourceScene = SceneManager.GetActiveScene().name;

            // On a skip the whole context is cleared, which also removes any sceneLoaded
            // subscription left over from an earlier transition.
            if (!ShouldRunForCurrentTransition(resolvedDestination, reason, logContext))
            {
                ClearTransitionContext();
                yield break;
            }

            // The sceneLoaded subscription is made before the save, and the static context
            // captured above must survive until the destination scene loads.
            SchedulePostLoadSave(resolvedDestination);

            TraceLog(
                "[LevelTransitionPersistence] PRE_EXIT_BEGIN reason=" + reason +
                " fromScene=" + SceneManager.GetActiveScene().name +
                " toScene=" + resolvedDestination +
                " user=" + _expectedUserKey +
                " saveId=" + GameDataSaveLoaderController.SaveId +
                " wallet=" + FormatWallet(_expectedPostLoadWallet) +
                " pendingTelemetry=" + GetPendingTelemetryCount(),
                logContext);

            // Waits up to 12 s for the cloud save and then up to 4 s for telemetry, about 16 s at
            // worst; a timed-out or failed cloud save does not stop the transition.
            yield return SaveCurrentState("pre-exit:" + reason, null, PreExitSaveTimeoutSeconds, logContext);
            yield return DrainTelemetryQueue(TelemetryDrainTimeoutSeconds);

            // Flushes PlayerPrefs again after the telemetry drain, before control returns to the
            // caller that unloads the scene.
            PlayerPrefs.Save();
            TraceLog(
                "[LevelTransitionPersistence] PRE_EXIT_DONE reason=" + reason +
                " fromScene=" + SceneManager.GetActiveScene().name +
                " toScene=" + resolvedDestination +
                " user=" + _expectedUserKey +
                " saveId=" + GameDataSaveLoaderController.SaveId +
                " wallet=" + FormatWallet(CaptureWalletSnapshot()) +
                " expectedPostLoad=" + FormatWallet(_expectedPostLoadWallet) +
                " pendingTelemetry=" + GetPendingTelemetryCount(),
                logContext);
        }

        /// <summary>
        /// True only with a live wallet, a non-empty save id and user key, a LevelManager with
        /// players, and two different scenes that both start with the prefix. For example, Level1
        /// to Level2 passes; Level1 to Level1 (a reload) fails on changesGameplayLevel; Level2 to
        /// StartScreen fails on the destination prefix.
        /// </summary>
        private static bool ShouldRunForCurrentTransition(
            string destinationSceneName,
            string reason,
            Object logContext)
        {
            bool hasWallet = _expectedPostLoadWallet.IsAvailable;
            bool hasSaveId = !string.IsNullOrEmpty(_expectedSaveId);
            bool hasUser = !string.IsNullOrEmpty(_expectedUserKey);
            bool levelManagerReady = IsLevelManagerReady();
            bool sourceIsGameplayLevel = IsGameplayLevelScene(_expectedSourceScene);
            bool destinationIsGameplayLevel = IsGameplayLevelScene(destinationSceneName);
            bool changesGameplayLevel = !string.Equals(_expectedSourceScene, destinationSceneName);
            bool isGameplayLevelTransition = sourceIsGameplayLevel && destinationIsGameplayLevel && changesGameplayLevel;

            if (hasWallet && hasSaveId && hasUser && levelManagerReady && isGameplayLevelTransition)
            {
                return true;
            }

            TraceLog(
                "[LevelTransitionPersistence] SKIP reason=" + reason +
                " fromScene=" + SceneManager.GetActiveScene().name +
                " toScene=" + destinationSceneName +
                " user=" + _expectedUserKey +
                " saveId=" + _expectedSaveId +
                " wallet=" + FormatWallet(_expectedPostLoadWallet) +
                " levelReady=" + levelManagerReady +
                " sourceIsGameplayLevel=" + sourceIsGameplayLevel +
                " destinationIsGameplayLevel=" + destinationIsGameplayLevel +
                " changesGameplayLevel=" + changesGameplayLevel +
                " gameLoaded=" + GameDataSaveLoaderController.IsGameLoaded +
                ". Transition persistence is only active for " +
                GameplayLevelScenePrefix + "* to " + GameplayLevelScenePrefix + "* gameplay transitions with a live wallet.",
                logContext);

            return false;
        }

        /// <summary>
        /// Removing before adding keeps exactly one subscription even when this is called again
        /// before a load happens.
        /// </summary>
        private static void SchedulePostLoadSave(string destinationSceneName)
        {
            if (string.IsNullOrEmpty(destinationSceneName))
            {
                return;
            }

            _pendingPostLoadSceneName = destinationSceneName;

            SceneManager.sceneLoaded -= HandleSceneLoaded;
            SceneManager.sceneLoaded += HandleSceneLoaded;
        }

        /// <summary>
        /// Loads of other scenes are ignored and the handler stays subscribed until the named scene
        /// arrives; it unsubscribes before starting so one load starts at most one run.
        /// </summary>
        private static void HandleSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            if (string.IsNullOrEmpty(_pendingPostLoadSceneName) || scene.name != _pendingPostLoadSceneName)
            {
                return;
            }

            SceneManager.sceneLoaded -= HandleSceneLoaded;

            LevelTransitionPersistenceRunner runner = EnsureRunner();
            BeginPostLoadSave(runner, scene.name);
        }

        /// <summary>
        /// The object is marked DontDestroyOnLoad so scene changes do not stop its coroutine; if it
        /// is destroyed anyway, Unity's overloaded null check makes _runner compare to null and a
        /// new one is created.
        /// </summary>
        private static LevelTransitionPersistenceRunner EnsureRunner()
        {
            if (_runner != null)
            {
                return _runner;
            }

            GameObject runnerObject = new GameObject("LevelTransitionPersistenceRunner");
            Object.DontDestroyOnLoad(runnerObject);
            _runner = runnerObject.AddComponent<LevelTransitionPersistenceRunner>();
            return _runner;
        }

        /// <summary>
        /// Always writes locally first, then waits for the cloud save if a cloud delegate exists.
        /// Nothing is returned: timeout and failure only change the trace message, and the caller
        /// goes on either way.
        /// </summary>
        private static IEnumerator SaveCurrentState(
            string reason,
            string sceneOverride,
            float timeoutSeconds,
            Object logContext)
        {
            WalletSnapshot walletBefore = CaptureWalletSnapshot();
            TraceLog(
                "[LevelTransitionPersistence] SAVE_BEGIN reason=" + reason +
                " activeScene=" + SceneManager.GetActiveScene().name +
                " sceneOverride=" + (string.IsNullOrEmpty(sceneOverride) ? "<none>" : sceneOverride) +
                " timeout=" + timeoutSeconds.ToString("0.##") + "s" +
                " isSaving=" + GameDataSaveLoaderController.IsSaving +
                " saveId=" + GameDataSaveLoaderController.SaveId +
                " wallet=" + FormatWallet(walletBefore) +
                " pendingTelemetry=" + GetPendingTelemetryCount(),
                logContext);

            // Runs synchronously, so local data and PlayerPrefs are written before any cloud wait
            // begins.
            TriggerLocalSave(sceneOverride);

            // With no cloud delegate registered, the save ends after the local step.
            if (GameDataSaveLoaderController.SaveGameInCloud == null)
            {
                TraceLog(
                    "[LevelTransitionPersistence] SAVE_LOCAL_ONLY reason=" + reason +
                    " activeScene=" + SceneManager.GetActiveScene().name +
                    " saveId=" + GameDataSaveLoaderController.SaveId +
                    " wallet=" + FormatWallet(CaptureWalletSnapshot()),
                    logContext);
                yield break;
            }

            bool completed = false;
            bool success = false;

            // The closure writes the local flags the wait loop below reads; the callback's bool
            // becomes the success flag.
            System.Action<bool> onSaveComplete = saveSucceeded =>
            {
                completed = true;
                success = saveSucceeded;
            };

            // Subscribed before Invoke so a callback raised synchronously inside Invoke is still
            // caught.
            GameDataSaveLoaderController.OnGameSavedInCloud += onSaveComplete;

            // When a save is already in progress, no second one is started; the loop then waits
            // for that save's completion event instead.
            if (!GameDataSaveLoaderController.IsSaving)
            {
                GameDataSaveLoaderController.IsSaving = true;
                GameDataSaveLoaderController.SaveGameInCloud.Invoke();
            }

            // Uses unscaled time so a timeScale of 0 still ends the wait after 12 real seconds;
            // elapsed grows once per frame.
            float elapsed = 0f;
            while (!completed && elapsed < timeoutSeconds)
            {
                elapsed += Time.unscaledDeltaTime;
                yield return null;
            }

            // Removed on every path so a later cloud callback does not write into this finished
            // coroutine's flags.
            GameDataSaveLoaderController.OnGameSavedInCloud -= onSaveComplete;

            // On timeout IsSaving is reset so the next save can invoke the cloud delegate again.
            if (!completed)
            {
                GameDataSaveLoaderController.IsSaving = false;
                TraceLogWarning(
                    LogPrefix + " SAVE_TIMEOUT reason=" + reason +
                    " elapsed=" + elapsed.ToString("0.##") + "s" +
                    " timeout=" + timeoutSeconds.ToString("0.##") + "s" +
                    " activeScene=" + SceneManager.GetActiveScene().name +
                    " saveId=" + GameDataSaveLoaderController.SaveId +
                    " walletBefore=" + FormatWallet(walletBefore) +
                    " walletNow=" + FormatWallet(CaptureWalletSnapshot()) +
                    " pendingTelemetry=" + GetPendingTelemetryCount() +
                    ". Continuing with local save completed.",
                    logContext);
            }
            else if (!success)
            {
                TraceLogWarning(
                    LogPrefix + " SAVE_CLOUD_FAILED reason=" + reason +
                    " elapsed=" + elapsed.ToString("0.##") + "s" +
                    " activeScene=" + SceneManager.GetActiveScene().name +
                    " saveId=" + GameDataSaveLoaderController.SaveId +
                    " walletBefore=" + FormatWallet(walletBefore) +
                    " walletNow=" + FormatWallet(CaptureWalletSnapshot()) +
                    " pendingTelemetry=" + GetPendingTelemetryCount() +
                    ". Continuing with local save completed.",
                    logContext);
            }
            else
            {
                TraceLog(
                    LogPrefix + " SAVE_CLOUD_DONE reason=" + reason +
                    " elapsed=" + elapsed.ToString("0.##") + "s" +
                    " activeScene=" + SceneManager.GetActiveScene().name +
                    " saveId=" + GameDataSaveLoaderController.SaveId +
                    " walletBefore=" + FormatWallet(walletBefore) +
                    " walletNow=" + FormatWallet(CaptureWalletSnapshot()) +
                    " pendingTelemetry=" + GetPendingTelemetryCount(),
                    logContext);
            }
        }

        /// <summary>
        /// The Save event and the inventory saves run inside one batch, and finally ensures
        /// EndBatch even if one throws. After that the loaded data goes to PlayerPrefs with the
        /// scene override: null before exit, the destination name after load.
        /// </summary>
        private static void TriggerLocalSave(string sceneOverride)
        {
            MMSaveLoadManagerMethodJson.BeginBatch();
            try
            {
                MMGameEvent.Trigger("Save");
                SaveGameplayInventoriesTouchedByBlacksmith();
            }
            finally
            {
                MMSaveLoadManagerMethodJson.EndBatch();
            }

            GameDataSaveLoaderController.SaveCurrentLoadedDataToLocalPrefs(sceneOverride, true);
            PlayerPrefs.Save();
        }

        /// <summary>
        /// Persists the gameplay inventories touched by the Blacksmith.
        /// </summary>
        public static void CommitGameplayInventories()
        {
            // Same batching as TriggerLocalSave but without the global Save event or the
            // loaded-data write, so only the listed inventories are written.
            MMSaveLoadManagerMethodJson.BeginBatch();
            try
            {
                SaveGameplayInventoriesTouchedByBlacksmith();
            }
            finally
            {
                MMSaveLoadManagerMethodJson.EndBatch();
            }

            PlayerPrefs.Save();
        }

        private static void SaveGameplayInventoriesTouchedByBlacksmith()
        {
            // With no registered inventories nothing is saved and no error occurs.
            if (Inventory.RegisteredInventories == null || Inventory.RegisteredInventories.Count == 0)
            {
                return;
            }

            // The player filter and the registry copy are taken once, so every listed name is
            // resolved against the same player and list.
            string primaryPlayerId = GetPrimaryPlayerId();
            List<Inventory> inventories = new List<Inventory>(Inventory.RegisteredInventories);

            for (int i = 0; i < GameplayInventoryNamesToSave.Length; i++)
            {
                Inventory inventory = ResolveInventoryToPersist(
                    inventories,
                    GameplayInventoryNamesToSave[i],
                    primaryPlayerId);
                if (inventory != null)
                {
                    inventory.SaveInventory();
                }
            }
        }

        /// <summary>
        /// Scans from the end so later registrations win. It returns the first persistent match
        /// found; otherwise the last-registered match, or null. For example, with main inventories
        /// [A, B persistent, C], C is the fallback but B is returned. An empty playerId disables
        /// the player filter.
        /// </summary>
        private static Inventory ResolveInventoryToPersist(
            List<Inventory> inventories,
            string inventoryName,
            string playerId)
        {
            Inventory runtimeMatch = null;
            for (int i = inventories.Count - 1; i >= 0; i--)
            {
                Inventory inventory = inventories[i];
                if (inventory == null || inventory.name != inventoryName)
                {
                    continue;
                }

                if (!string.IsNullOrEmpty(playerId) && inventory.PlayerID != playerId)
                {
                    continue;
                }

                if (runtimeMatch == null)
                {
                    runtimeMatch = inventory;
                }

                if (inventory.Persistent)
                {
                    return inventory;
                }
            }

            return runtimeMatch;
        }

        private static string GetPrimaryPlayerId()
        {
            // Falls back to "Player1" when there is no LevelManager or its first player slot is
            // missing.
            if (!MMSingleton<LevelManager>.HasInstance ||
                LevelManager.Instance.Players == null ||
                LevelManager.Instance.Players.Count == 0 ||
                LevelManager.Instance.Players[0] == null)
            {
                return "Player1";
            }

            return LevelManager.Instance.Players[0].PlayerID;
        }

        private static void TraceLog(string message, Object logContext = null)
        {
        }

        private static void TraceLogWarning(string message, Object logContext = null)
        {
        }

        private static IEnumerator DrainTelemetryQueue(float timeoutSeconds)
        {
            // Nothing to wait for when the timeout is not positive, no ApiManager exists, or its
            // queue is already empty.
            if (timeoutSeconds <= 0f || ApiManager.Instance == null || ApiManager.Instance.PendingRequestCount <= 0)
            {
                yield break;
            }

            bool completed = false;
            int pendingBefore = ApiManager.Instance.PendingRequestCount;
            // The callback's argument is ignored; any completion ends the wait, as does the local
            // cap below.
            ApiManager.Instance.DrainQueueBeforeExit(timeoutSeconds, _ => completed = true);

            float elapsed = 0f;
            while (!completed && elapsed < timeoutSeconds)
            {
                elapsed += Time.unscaledDeltaTime;
                yield return null;
            }

            TraceLog(
                LogPrefix + " TELEMETRY_DRAIN elapsed=" + elapsed.ToString("0.##") + "s" +
                " timeout=" + timeoutSeconds.ToString("0.##") + "s" +
                " pendingBefore=" + pendingBefore +
                " pendingAfter=" + GetPendingTelemetryCount() +
                " completed=" + completed,
                null);
        }

        internal static void BeginPostLoadSave(LevelTransitionPersistenceRunner runner, string sceneName)
        {
            // A call while a run is active is dropped, not queued, and a null runner means nothing
            // can host the coroutine.
            if (_postLoadSaveRunning || runner == null)
            {
                return;
            }

            runner.StartCoroutine(PostLoadSave(sceneName, runner));
        }

        private static IEnumerator PostLoadSave(string sceneName, Object logContext)
        {
            // The flag is set and the pending name cleared before any yield, so a repeated load
            // event cannot start a second run.
            _postLoadSaveRunning = true;
            _pendingPostLoadSceneName = null;

            // A missing snapshot, or a changed save id or user since the flush, cancels both the
            // wallet correction and the post-load save.
            if (!IsTransitionContextCurrent(sceneName, logContext))
            {
                _postLoadSaveRunning = false;
                ClearTransitionContext();
                yield break;
            }

            // Neither wait fails on timeout, so after at most about 5 s plus 3 s the comparison
            // runs on whatever state exists.
            yield return WaitForPostLoadRuntimeReady(sceneName);
            yield return WaitForExpectedWalletOrTimeout(sceneName);

            WalletSnapshot walletAfterLoad = CaptureWalletSnapshot();
            // Compared only when both the snapshot and the current wallet are available; otherwise
            // nothing is corrected, but the save still runs.
            if (_hasExpectedPostLoadWallet && walletAfterLoad.IsAvailable)
            {
                bool walletMatches =
                    walletAfterLoad.CommonCoins == _expectedPostLoadWallet.CommonCoins &&
                    walletAfterLoad.OrcCoins == _expectedPostLoadWallet.OrcCoins;

                string compareMessage =
                    LogPrefix + " POST_LOAD_WALLET_COMPARE scene=" + sceneName +
                    " match=" + walletMatches +
                    " expected=" + FormatWallet(_expectedPostLoadWallet) +
                    " actual=" + FormatWallet(walletAfterLoad) +
                    " saveId=" + GameDataSaveLoaderController.SaveId +
                    " pendingTelemetry=" + GetPendingTelemetryCount();

                if (walletMatches)
                {
                    TraceLog(compareMessage, logContext);
                }
                else
                {
                    TraceLogWarning(compareMessage, logContext);
                    // A mismatch is corrected by moving the live wallet to the snapshot values
                    // before the post-load save writes them.
                    RestoreExpectedWallet(sceneName, walletAfterLoad, logContext);
                }
            }
            else
            {
                TraceLogWarning(
                    LogPrefix + " POST_LOAD_WALLET_COMPARE_SKIPPED scene=" + sceneName +
                    " expectedAvailable=" + _hasExpectedPostLoadWallet +
                    " actualAvailable=" + walletAfterLoad.IsAvailable +
                    " expected=" + FormatWallet(_expectedPostLoadWallet) +
                    " actual=" + FormatWallet(walletAfterLoad) +
                    " saveId=" + GameDataSaveLoaderController.SaveId,
                    logContext);
            }

            // The destination scene name is passed as the override, so the local save records the
            // new scene even if the active scene name differs.
            yield return SaveCurrentState(
                "post-load:" + sceneName,
                sceneName,
                PreExitSaveTimeoutSeconds,
                logContext);

            yield return DrainTelemetryQueue(TelemetryDrainTimeoutSeconds);

            _postLoadSaveRunning = false;
            // Clearing the context here means a later load of the same scene without a new flush
            // does nothing.
            ClearTransitionContext();
        }

        private static bool IsTransitionContextCurrent(string sceneName, Object logContext)
        {
            // string.Equals compares ordinally; the stored key is already trimmed and lower-cased,
            // so only a real change of account or save slot fails this.
            bool hadTransitionContext =
                _hasExpectedPostLoadWallet &&
                _expectedPostLoadWallet.IsAvailable &&
                string.Equals(_expectedSaveId, GameDataSaveLoaderController.SaveId) &&
                string.Equals(_expectedUserKey, GetCurrentUserKey());

            if (hadTransitionContext)
            {
                return true;
            }

            TraceLogWarning(
                LogPrefix + " POST_LOAD_SKIPPED_STALE_CONTEXT scene=" + sceneName +
                " expectedUser=" + _expectedUserKey +
                " currentUser=" + GetCurrentUserKey() +
                " expectedSaveId=" + _expectedSaveId +
                " currentSaveId=" + GameDataSaveLoaderController.SaveId +
                " expectedWallet=" + FormatWallet(_expectedPostLoadWallet) +
                " expectedSourceScene=" + _expectedSourceScene,
                logContext);

            return false;
        }

        /// <summary>
        /// Skips two frames and then polls each frame. It needs the active scene to match and
        /// MoneyHandler to be active, plus either a LevelManager with players or, with no
        /// LevelManager, at least 0.5 s elapsed. A LevelManager without players keeps it waiting
        /// until the 5 s cap.
        /// </summary>
        private static IEnumerator WaitForPostLoadRuntimeReady(string sceneName)
        {
            for (int i = 0; i < PostLoadSettleFrames; i++)
            {
                yield return null;
            }

            float elapsed = 0f;
            while (elapsed < PostLoadRuntimeReadyTimeoutSeconds)
            {
                bool sceneMatches = SceneManager.GetActiveScene().name == sceneName;
                bool levelManagerReady = IsLevelManagerReady();
                bool hasLevelManager = MMSingleton<LevelManager>.HasInstance;
                bool moneyReady = MoneyHandler.instance != null && MoneyHandler.instance.isActiveAndEnabled;

                if (sceneMatches && moneyReady &&
                    (levelManagerReady || (!hasLevelManager && elapsed >= NoLevelManagerPostLoadDelaySeconds)))
                {
                    TraceLog(
                        LogPrefix + " POST_LOAD_READY scene=" + sceneName +
                        " elapsed=" + elapsed.ToString("0.##") + "s" +
                        " wallet=" + FormatWallet(CaptureWalletSnapshot()),
                        null);
                    yield break;
                }

                elapsed += Time.unscaledDeltaTime;
                yield return null;
            }

            TraceLogWarning(
                LogPrefix + " POST_LOAD_READY_TIMEOUT scene=" + sceneName +
                " timeout=" + PostLoadRuntimeReadyTimeoutSeconds.ToString("0.##") + "s" +
                " activeScene=" + SceneManager.GetActiveScene().name +
                " levelManagerReady=" + IsLevelManagerReady() +
                " moneyHandlerReady=" + (MoneyHandler.instance != null && MoneyHandler.instance.isActiveAndEnabled) +
                " wallet=" + FormatWallet(CaptureWalletSnapshot()),
                null);
        }

        private static IEnumerator WaitForExpectedWalletOrTimeout(string sceneName)
        {
            // Without a snapshot there is nothing to match, so it returns at once.
            if (!_hasExpectedPostLoadWallet || !_expectedPostLoadWallet.IsAvailable)
            {
                yield break;
            }

            float elapsed = 0f;
            while (elapsed < PostLoadWalletMatchTimeoutSeconds)
            {
                WalletSnapshot actual = CaptureWalletSnapshot();
                // Succeeds only when both counts equal the snapshot; a partial match keeps polling
                // until the 3 s cap.
                if (actual.IsAvailable &&
                    actual.CommonCoins == _expectedPostLoadWallet.CommonCoins &&
                    actual.OrcCoins == _expectedPostLoadWallet.OrcCoins)
                {
                    TraceLog(
                        LogPrefix + " POST_LOAD_WALLET_MATCH_READY scene=" + sceneName +
                        " elapsed=" + elapsed.ToString("0.##") + "s" +
                        " wallet=" + FormatWallet(actual),
                        null);
                    yield break;
                }

                elapsed += Time.unscaledDeltaTime;
                yield return null;
            }

            TraceLogWarning(
                LogPrefix + " POST_LOAD_WALLET_MATCH_TIMEOUT scene=" + sceneName +
                " timeout=" + PostLoadWalletMatchTimeoutSeconds.ToString("0.##") + "s" +
                " expected=" + FormatWallet(_expectedPostLoadWallet) +
                " actual=" + FormatWallet(CaptureWalletSnapshot()),
                null);
        }

        private static void RestoreExpectedWallet(
            string sceneName,
            WalletSnapshot actualWallet,
            Object logContext)
        {
            MoneyHandler moneyHandler = MoneyHandler.instance;
            // Identity and handler are checked again because frames have passed since
            // IsTransitionContextCurrent; any change means no coins are moved.
            if (moneyHandler == null || !moneyHandler.isActiveAndEnabled ||
                !_expectedPostLoadWallet.IsAvailable ||
                !string.Equals(_expectedSaveId, GameDataSaveLoaderController.SaveId) ||
                !string.Equals(_expectedUserKey, GetCurrentUserKey()))
            {
                TraceLogWarning(
                    LogPrefix + " WALLET_RESTORE_SKIPPED scene=" + sceneName +
                    " moneyHandlerReady=" + (moneyHandler != null && moneyHandler.isActiveAndEnabled) +
                    " expectedUser=" + _expectedUserKey +
                    " currentUser=" + GetCurrentUserKey() +
                    " expectedSaveId=" + _expectedSaveId +
                    " currentSaveId=" + GameDataSaveLoaderController.SaveId +
                    " expected=" + FormatWallet(_expectedPostLoadWallet) +
                    " actual=" + FormatWallet(actualWallet),
                    logContext);
                return;
            }

            // Deltas are snapshot minus current. For example, expected common 120 with actual 100
            // gives AddCommonMoney(20), and expected orc 5 with actual 9 gives LessOrcMoney(4); a
            // zero delta calls nothing.
            int commonDelta = _expectedPostLoadWallet.CommonCoins - actualWallet.CommonCoins;
            int orcDelta = _expectedPostLoadWallet.OrcCoins - actualWallet.OrcCoins;

            if (commonDelta > 0)
            {
                moneyHandler.AddCommonMoney(commonDelta);
            }
            else if (commonDelta < 0)
            {
                moneyHandler.LessMoney(-commonDelta);
            }

            if (orcDelta > 0)
            {
                moneyHandler.AddOrcMoney(orcDelta);
            }
            else if (orcDelta < 0)
            {
                moneyHandler.LessOrcMoney(-orcDelta);
            }

            TraceLogWarning(
                LogPrefix + " WALLET_RESTORED scene=" + sceneName +
                " before=" + FormatWallet(actualWallet) +
                " expected=" + FormatWallet(_expectedPostLoadWallet) +
                " after=" + FormatWallet(CaptureWalletSnapshot()),
                logContext);
        }

        private static bool IsLevelManagerReady()
        {
            // Ready means the singleton exists and holds at least one player; an empty Players
            // list counts as not ready.
            return MMSingleton<LevelManager>.HasInstance &&
                LevelManager.Instance.Players != null &&
                LevelManager.Instance.Players.Count > 0;
        }

        private static bool IsGameplayLevelScene(string sceneName)
        {
            // Null or empty names are never gameplay levels; the match is case-sensitive.
            return !string.IsNullOrEmpty(sceneName) &&
                sceneName.StartsWith(GameplayLevelScenePrefix, System.StringComparison.Ordinal);
        }

        private static WalletSnapshot CaptureWalletSnapshot()
        {
            MoneyHandler moneyHandler = MoneyHandler.instance;
            // A missing, inactive or disabled MoneyHandler yields Unavailable rather than zero
            // balances.
            if (moneyHandler == null || !moneyHandler.isActiveAndEnabled)
            {
                return WalletSnapshot.Unavailable;
            }

            return new WalletSnapshot(true, moneyHandler.CoinsQuantity, moneyHandler.OrcCoinsQuantity);
        }

        private static string FormatWallet(WalletSnapshot wallet)
        {
            if (!wallet.IsAvailable)
            {
                return "unavailable";
            }

            return "common=" + wallet.CommonCoins + " orc=" + wallet.OrcCoins;
        }

        private static int GetPendingTelemetryCount()
        {
            if (ApiManager.Instance == null)
            {
                // -1 marks a missing ApiManager, distinct from 0 for an empty queue.
                return -1;
            }

            return ApiManager.Instance.PendingRequestCount;
        }

        /// <summary>
        /// Prefers the login email, then the PlayerPrefs copy, each trimmed and lower-cased. It
        /// returns empty when neither exists, and that empty key makes
        /// ShouldRunForCurrentTransition skip.
        /// </summary>
        private static string GetCurrentUserKey()
        {
            if (!string.IsNullOrEmpty(ManagerLogin.UserEmail))
            {
                return ManagerLogin.UserEmail.Trim().ToLowerInvariant();
            }

            string emailFromPrefs = PlayerPrefs.GetString("UserEmail", string.Empty);
            if (!string.IsNullOrEmpty(emailFromPrefs))
            {
                return emailFromPrefs.Trim().ToLowerInvariant();
            }

            return string.Empty;
        }

        /// <summary>
        /// Resets every captured value and removes the load handler; _postLoadSaveRunning is left
        /// to its owner, PostLoadSave.
        /// </summary>
        private static void ClearTransitionContext()
        {
            _pendingPostLoadSceneName = null;
            _expectedPostLoadWallet = WalletSnapshot.Unavailable;
            _hasExpectedPostLoadWallet = false;
            _expectedUserKey = string.Empty;
            _expectedSaveId = string.Empty;
            _expectedSourceScene = string.Empty;
            SceneManager.sceneLoaded -= HandleSceneLoaded;
        }

    }

    /// <summary>
    /// Holds no state of its own and only serves as a persistent host for the post-load coroutine.
    /// </summary>
    internal sealed class LevelTransitionPersistenceRunner : MonoBehaviour
    {
        public void StartPostLoadSave(string sceneName)
        {
            // Forwards with itself as the runner, so the running-flag guard in BeginPostLoadSave
            // still applies.
            LevelTransitionPersistenceRoutine.BeginPostLoadSave(this, sceneName);
        }
    }
}
