/*
 * Runs the exit-to-login flow: on Exit it freezes the first player, blocks pausing and input,
 * requests an immediate save and starts a real-time timeout. A successful completion waits one
 * unscaled second and returns to login with the lock still held. A failure, a refused request or
 * the timeout releases the lock and switches the view to its retry state. Cancel releases the lock
 * and marks the flow inactive so a late save result is ignored.
 */
using MoreMountains.TopDownEngine;
using MoreMountains.Tools;
using System.Collections;
using UnityEngine;

public class ExitController : MonoBehaviour
{
    [SerializeField] private ExitView exitView;

    /// <summary>
    /// Seconds waited on unscaled time after a successful save before returning to login.
    /// </summary>
    private const int DelayExitTime = 1;

    /// <summary>
    /// Cleared by Cancel so a save result or timeout that arrives afterwards is ignored.
    /// </summary>
    private bool isEnabled;

    private const float SaveTimeoutSafetyMarginSeconds = 5f;
    /// <summary>
    /// Real-time seconds; WaitForSecondsRealtime keeps counting while the time scale is zero.
    /// </summary>
    private const float SaveTimeoutSeconds = 29f;

    /// <summary>
    /// Blocks repeated Exit presses while a save is pending.
    /// </summary>
    private bool _exitSaveInProgress;
    private Coroutine _saveTimeoutCoroutine;
    private Character _character;
    private CharacterPause _characterPause;

    private void Awake()
    {
        exitView.OnExit += OnExitPressed;
        exitView.OnCancel += OnCancelPressed;
        exitView.OnExitWithoutCloudSave += ReturnToLogin;
        exitView.SetEnable(false);
    }

    private void OnDestroy()
    {
        exitView.OnExit -= OnExitPressed;
        exitView.OnCancel -= OnCancelPressed;
        exitView.OnExitWithoutCloudSave -= ReturnToLogin;
    }

    private void OnCancelPressed()
    {
        isEnabled = false;
        ReleaseGameplayLock();
    }

    private void OnExitPressed()
    {
        if (_exitSaveInProgress)
        {
            return;
        }

        isEnabled = true;
        _exitSaveInProgress = true;

        AcquireGameplayLock();
        // The countdown starts before the request; StartSaveTimeout is also handed to the request
        // as a callback, and each call cancels the running countdown and starts a fresh 29-second
        // wait.
        StartSaveTimeout();

        if (!BedController.TryRequestImmediateSave(
            OnExitSaveCompleted,
            StartSaveTimeout))
        {
            Debug.LogError(
                $"Exit save could not start because no active {nameof(BedController)} is registered.",
                this);

            // A request that cannot start is handled the same way as a failed save.
            ReleaseGameplayLock();
            exitView.TryAgain();
        }
    }

    private void OnExitSaveCompleted(bool success)
    {
        if (!isEnabled || !_exitSaveInProgress)
        {
            return;
        }

        StopSaveTimeout();
        _exitSaveInProgress = false;

        if (success)
        {
            // The lock stays held through this delay and into ReturnToLogin.
            LeanTween
                .delayedCall(DelayExitTime, OnCompleteSaveDelay)
                .setIgnoreTimeScale(true);
        }
        else
        {
            ReleaseGameplayLock();
            exitView.TryAgain();
        }
    }

    private void OnCompleteSaveDelay()
    {
        ReturnToLogin();
    }

    private void ReturnToLogin()
    {
        ReturnToLoginRuntimeReset.StartReturn("Login");
    }

    private void AcquireGameplayLock()
    {
        if (LevelManager.HasInstance
            && LevelManager.Instance.Players != null
            && LevelManager.Instance.Players.Count > 0)
        {
            // Only the first registered player is frozen and has pausing disabled; with no
            // players, only input is locked.
            _character = LevelManager.Instance.Players[0];
            _characterPause = _character.FindAbility<CharacterPause>();

            _character.Freeze();

            if (_characterPause != null)
            {
                _characterPause.canPause = false;
            }
        }

        if (InputManager.HasInstance)
        {
            // The previous enabled state is stored so the release restores it rather than forcing
            // input on.
            _inputWasEnabled = InputManager.Instance.enabled;
            InputManager.Instance.enabled = false;
        }
    }

    private void ReleaseGameplayLock()
    {
        StopSaveTimeout();
        _exitSaveInProgress = false;

        if (InputManager.HasInstance)
        {
            InputManager.Instance.enabled = _inputWasEnabled;
        }

        if (_characterPause != null)
        {
            _characterPause.canPause = true;
        }

        if (_character != null)
        {
            _character.UnFreeze();
        }
    }

    private void StartSaveTimeout()
    {
        StopSaveTimeout();
        _saveTimeoutCoroutine = StartCoroutine(SaveTimeoutCo());
    }

    private void StopSaveTimeout()
    {
        if (_saveTimeoutCoroutine != null)
        {
            StopCoroutine(_saveTimeoutCoroutine);
            _saveTimeoutCoroutine = null;
        }
    }

    private IEnumerator SaveTimeoutCo()
    {
        yield return new WaitForSecondsRealtime(SaveTimeoutSeconds);

        if (!isEnabled || !_exitSaveInProgress)
        {
            _saveTimeoutCoroutine = null;
            yield break;
        }

        Debug.LogWarning(
            $"Exit cloud save timed out after {SaveTimeoutSeconds:0} seconds. " +
            $"isSaving={GameDataSaveLoaderController.IsSaving}");

        _saveTimeoutCoroutine = null;
        _exitSaveInProgress = false;
        ReleaseGameplayLock();
        exitView.TryAgain();
    }

    /// <summary>
    /// For testing
    /// </summary>
    public void EditorExitPressed()
    {
        exitView.SetEnable(true);
        isEnabled = true;
    }

    /// <summary>
    /// Defaults to true, so a release without a prior acquire, as after a plain Cancel, enables
    /// input.
    /// </summary>
    private bool _inputWasEnabled = true;
}
