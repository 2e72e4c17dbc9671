/*
 * Carries a ChessReturnContext across scene loads and applies it when the source scene loads
 * again. Capture records the player pose, the time of day and an independent copy of the save
 * data. SetPendingReturn stores the context and creates a persistent Runner that listens for scene
 * loads. When the scene named in the pending context loads, the runner reapplies the save snapshot
 * and waits up to five seconds for the player. It then restores the pose, camera, HUD and time,
 * applies pending money changes, and clears the context. AddPendingReward has an effect only after
 * SetPendingReturn.
 */
using System.Collections;
using GallaTix.GarsaTo.Gameplay;
using GallaTix.GarsaTo.Handlers;
using MoreMountains.InventoryEngine;
using MoreMountains.Tools;
using MoreMountains.TopDownEngine;
using PixelCrushers;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace GallaTix.GarsaTo.Minigames.Chess
{
    public static class ChessReturnRuntime
    {
        /// <summary>
        /// Shared by the static methods and the Runner; a non-null value means a return is waiting
        /// to be applied.
        /// </summary>
        static ChessReturnContext _pendingContext;
        /// <summary>
        /// Created once and kept across loads; EnsureRunner does not create a second one while this
        /// is set.
        /// </summary>
        static Runner _runner;
        public static bool HasPendingReturn => _pendingContext != null;
        public static ChessReturnContext Capture(string sourceSceneName)
        {
            ChessReturnContext context = new ChessReturnContext
            {
                SourceSceneName = sourceSceneName
            };
            // The pose is captured only when the level manager has at least one player. Otherwise
            // HasPlayerTransform stays false and the return does not move the player.
            Character player = GetPlayer();
            if (player != null)
            {
                context.HasPlayerTransform = true;
                context.PlayerPosition = player.transform.position;
                context.PlayerRotation = player.transform.rotation;
            }
            TimeOfDayHandler timeOfDayHandler = UnityEngine.Object.FindObjectOfType<TimeOfDayHandler>();
            if (timeOfDayHandler != null)
            {
                context.HasTimeOfDay = true;
                context.TimeOfDayElapsed = timeOfDayHandler.ElapsedTime;
            }
            context.SavedGameSnapshot = CaptureSavedGameSnapshot();
            return context;
        }
        static SavedGameData CaptureSavedGameSnapshot()
        {
            if (!SaveSystem.hasInstance)
            {
                return null;
            }
            SavedGameData current = SaveSystem.RecordSavedGameData();
            if (current == null)
            {
                return null;
            }
            // The JSON round trip builds a new object, so changes made to the live save data
            // during the minigame do not alter the snapshot.
            return JsonUtility.FromJson<SavedGameData>(JsonUtility.ToJson(current));
        }
        public static void SetPendingReturn(ChessReturnContext context)
        {
            // A context without a source scene is ignored, because the runner matches loaded
            // scenes by that name and could never apply it.
            if (context == null || string.IsNullOrWhiteSpace(context.SourceSceneName))
            {
                return;
            }
            _pendingContext = context;
            EnsureRunner();
        }
        public static void AddPendingReward(int amount, MoneyType currency)
        {
            if (_pendingContext == null || amount <= 0)
            {
                return;
            }
            // Amounts add up while the currency takes the last value given. For example, 100 and
            // then 50 gives 150 in the second call's currency.
            _pendingContext.PendingRewardAmount += amount;
            _pendingContext.PendingRewardCurrency = currency;
        }
        public static void Clear()
        {
            // Drops the pending context without applying it; the runner stays alive but ignores
            // later loads.
            _pendingContext = null;
        }
        static void EnsureRunner()
        {
            if (_runner != null)
            {
                return;
            }
            GameObject runnerObject = new GameObject("ChessReturnRuntime");
            // DontDestroyOnLoad keeps the runner and its sceneLoaded subscription alive through
            // the very scene change it has to observe.
            UnityEngine.Object.DontDestroyOnLoad(runnerObject);
            _runner = runnerObject.AddComponent<Runner>();
        }
        static Character GetPlayer()
        {
            if (!(MMSingleton<LevelManager>.HasInstance))
            {
                return null;
            }
            LevelManager levelManager = MMSingleton<LevelManager>.TryGetInstance();
            // The first entry in the level manager's player list is taken as the player.
            return levelManager == null || levelManager.Players == null || levelManager.Players.Count == 0 ? null : levelManager.Players[0];
        }
        sealed class Runner : MonoBehaviour
        {
            Coroutine _applyRoutine;
            void OnEnable()
            {
                SceneManager.sceneLoaded += HandleSceneLoaded;
            }
            void OnDisable()
            {
                SceneManager.sceneLoaded -= HandleSceneLoaded;
            }
            void HandleSceneLoaded(Scene scene, LoadSceneMode mode)
            {
                // Loads of any other scene leave the context pending.
                if (ChessReturnRuntime._pendingContext == null || scene.name != ChessReturnRuntime._pendingContext.SourceSceneName)
                {
                    return;
                }
                // Loading the source scene again restarts the routine instead of running two
                // copies at once.
                if (_applyRoutine != null)
                {
                    StopCoroutine(_applyRoutine);
                }
                _applyRoutine = StartCoroutine(ApplyPendingReturnRoutine());
            }
            IEnumerator ApplyPendingReturnRoutine()
            {
                // The context is read once. If SetPendingReturn replaces the static field later,
                // this run keeps its own reference.
                ChessReturnContext context = ChessReturnRuntime._pendingContext;
                // Real time is used, so the five-second limit still runs out when timeScale is
                // zero.
                float deadline = Time.realtimeSinceStartup + 5f;
                if (context.SavedGameSnapshot != null)
                {
                    // Restores the save state captured when the chess scene was entered.
                    SaveSystem.ApplySavedGameData(context.SavedGameSnapshot);
                }
                Character player = null;
                // Polls once per frame until the player appears or the deadline passes. On timeout
                // the player stays null and the pose steps are skipped.
                while (Time.realtimeSinceStartup < deadline)
                {
                    player = GetPlayer();
                    if (player != null)
                    {
                        break;
                    }
                    yield return null;
                }
                if (player != null && context.HasPlayerTransform)
                {
                    // After the move, the active room, the detail UI and the camera position and
                    // focus are refreshed for the restored position.
                    player.transform.SetPositionAndRotation(context.PlayerPosition, context.PlayerRotation);
                    player.UnFreeze();
                    Room.RefreshActiveRoom(context.PlayerPosition);
                    EnvironmentDetail.ResetDetailUIState();
                    MoreMountains.TopDownEngine.MMCameraEvent.Trigger(MoreMountains.TopDownEngine.MMCameraEventTypes.RefreshPosition, null);
                    MoreMountains.TopDownEngine.MMCameraEvent.Trigger(MoreMountains.TopDownEngine.MMCameraEventTypes.RefreshAutoFocus, null);
                }
                else if (player != null)
                {
                    // A player found without a captured pose is only unfrozen.
                    player.UnFreeze();
                }
                if (MMSingleton<GUIManagerExtended>.HasInstance)
                {
                    MMSingleton<GUIManagerExtended>.Instance.RestoreHUDVisibility();
                }
                TimeOfDayHandler timeOfDayHandler = UnityEngine.Object.FindObjectOfType<TimeOfDayHandler>();
                if (timeOfDayHandler != null && context.HasTimeOfDay)
                {
                    timeOfDayHandler.SetTime(context.TimeOfDayElapsed);
                }
                if (context.PendingEntryCostAmount > 0 || context.PendingRewardAmount > 0)
                {
                    // The context is cleared only after the money changes finish or give up.
                    yield return ApplyMoneyChangesWhenReady(context);
                }
                // Clears only the context this run applied, so one set in the meantime is kept.
                if (ChessReturnRuntime._pendingContext == context)
                {
                    ChessReturnRuntime._pendingContext = null;
                }
                _applyRoutine = null;
            }
            IEnumerator ApplyMoneyChangesWhenReady(ChessReturnContext context)
            {
                // One frame first, so the level's Start has reloaded its saved inventories; a change
                // applied before that reload would be overwritten by it.
                yield return null;
                float deadline = Time.realtimeSinceStartup + 5f;
                while (Time.realtimeSinceStartup < deadline && MoneyHandler.instance == null)
                {
                    yield return null;
                }
                if (MoneyHandler.instance == null)
                {
                    Debug.LogWarning("[ChessReturnRuntime] Could not apply chess money changes because MoneyHandler was not ready.");
                    yield break;
                }
                // The entry cost is taken before the reward is added. Orc uses the instance
                // methods, and every other currency uses the static common-money helpers.
                if (context.PendingEntryCostAmount > 0)
                {
                    if (context.PendingEntryCostCurrency == MoneyType.Orc)
                    {
                        MoneyHandler.instance.LessOrcMoney(context.PendingEntryCostAmount, MoreMountains.InventoryEngine.ItemSourceType.SHOP);
                    }
                    else
                    {
                        MoneyHandler.LessMoneyToPlayer(context.PendingEntryCostAmount, MoreMountains.InventoryEngine.ItemSourceType.SHOP);
                    }
                }
                if (context.PendingRewardAmount > 0)
                {
                    if (context.PendingRewardCurrency == MoneyType.Orc)
                    {
                        MoneyHandler.instance.AddOrcMoney(context.PendingRewardAmount, MoreMountains.InventoryEngine.ItemSourceType.SHOP);
                    }
                    else
                    {
                        MoneyHandler.AddCommonMoneyToPlayer(context.PendingRewardAmount, MoreMountains.InventoryEngine.ItemSourceType.SHOP);
                    }
                }
            }
        }
    }
}
