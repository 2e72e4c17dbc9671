using System;
using GallaTix.GarsaTo.Gameplay;
using GallaTix.GarsaTo.Minigames.Chess;
using GallaTix.GarsaTo.Minigames.Roguelike;
using GallaTix.GarsaTo.Performance;
using MoreMountains.Tools;
using MoreMountains.TopDownEngine;
using UnityEngine;
using UnityEngine.SceneManagement;

/// <summary>
/// Ends the session and goes back to the login scene. State that would otherwise carry over to the
/// next login in the same process is cleared first: statics, the save cache, persistent
/// singletons holding the user's data, the players and any pause or conversation.
/// </summary>
public static class ReturnToLoginRuntimeReset
{
    private const string DefaultLoginSceneName = "Login";

    public static void StartReturn(string loginSceneName)
    {
        string sceneName = string.IsNullOrWhiteSpace(loginSceneName) ? DefaultLoginSceneName : loginSceneName;

        // Each step is isolated, so one failing reset cannot keep the player from reaching login.
        Run("Close captions and conversations", () => EnvironmentDetail.ForceCloseAllActiveDetails(true));
        Run("Unpause", Unpause);
        Run("Flush and drop the save cache", () =>
        {
            MMSaveLoadManagerMethodJson.FlushPendingWrites();
            PlayerPrefs.Save();
            MMSaveLoadManagerMethodJson.InvalidateCache();
        });
        Run("Reset load state", GameDataSaveLoaderController.ResetRuntimeLoadState);
        Run("Reset gender selection", SelectionGenderUIController.ResetPendingGenderSelection);
        Run("Reset quality preset", FuryQualitySettingsManager.ResetRuntimeState);
        Run("Reset world travel", WorldTravelRuntime.Clear);
        Run("Reset chess", () =>
        {
            ChessReturnRuntime.Clear();
            ChessChallengeRuntime.Clear();
        });
        Run("Reset roguelike", RoguelikeChallengeRuntime.Clear);
        Run("Reset wallet telemetry cache", InventoryEventListener.ClearReportedWalletBalanceCacheForQA);
        Run("Destroy user singletons", DestroyUserSingletons);

        SceneManager.LoadScene(sceneName);
    }

    private static void Unpause()
    {
        if (MMPersistentSingleton<GameManager>.HasInstance && MMPersistentSingleton<GameManager>.Instance.Paused)
        {
            TopDownEngineEvent.Trigger(TopDownEngineEventTypes.UnPause, null);
        }

        Time.timeScale = 1f;
    }

    /// <summary>
    /// These survive scene loads and keep the previous user's loans, properties and (when made
    /// persistent) player characters; the next level creates fresh ones.
    /// </summary>
    private static void DestroyUserSingletons()
    {
        if (BankLoanManager.Instance != null) UnityEngine.Object.Destroy(BankLoanManager.Instance.gameObject);
        if (Level3OrcBankLoanManager.Instance != null) UnityEngine.Object.Destroy(Level3OrcBankLoanManager.Instance.gameObject);
        if (PropertiesStorage.Instance != null) UnityEngine.Object.Destroy(PropertiesStorage.Instance.gameObject);
        if (LevelManager.HasInstance && LevelManager.Instance.Players != null)
        {
            foreach (Character player in LevelManager.Instance.Players)
            {
                if (player != null) UnityEngine.Object.Destroy(player.gameObject);
            }
        }
    }

    private static void Run(string step, Action action)
    {
        try
        {
            action();
        }
        catch (Exception exception)
        {
            Debug.LogWarning($"[ReturnToLoginRuntimeReset] {step} failed: {exception.Message}");
        }
    }
}
