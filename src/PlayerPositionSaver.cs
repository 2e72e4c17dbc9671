/*
 * Saves the object's world position as JSON under a configurable key and restores it on load.
 * OnLoad either keeps the current position, when WorldTravelRuntime suppresses the saved one for
 * the active scene, or applies the saved position at once. Both paths then run one recovery
 * coroutine. It resets the detail UI, can reapply the position a frame later, refreshes the active
 * room and can refresh the camera. Starting a new recovery stops any that is still running, and
 * the coroutine clears its handle when it finishes.
 */
using MoreMountains.Tools;
using MoreMountains.TopDownEngine;
using System.Collections;
using UnityEngine;
using UnityEngine.SceneManagement;

public class PlayerPositionSaver : MMPersistentBase
{
    [SerializeField] private string saveKey = "PlayerPosition";
    [SerializeField] private bool restoreOnNextFrame = true;
    [SerializeField] private bool refreshCameraAfterLoad = true;
    private Coroutine _restoreCoroutine;

    /// <summary>
    /// The configured saveKey is the identifier, and the empty ValidateGuid leaves it unchanged.
    /// </summary>
    public override string GetGuid()
    {
        return saveKey;
    }

    public override void ValidateGuid()
    {
    }

    public override string OnSave()
    {
        GallaTix.GarsaTo.Gameplay.EnvironmentDetail.ForceCloseAllActiveDetails(false);

        Vector3 position = transform.position;
        // hasSavedPosition lets OnLoad tell real saved data apart from JSON that lacks the field,
        // which deserializes as false.
        PlayerPositionSaveData data = new PlayerPositionSaveData
        {
            hasSavedPosition = true,
            x = position.x,
            y = position.y,
            z = position.z,
        };

        return JsonUtility.ToJson(data);
    }

    public override void OnLoad(string data)
    {
        string sceneName = SceneManager.GetActiveScene().name;

        // On the suppression path the saved data is ignored and the suppression is marked complete
        // for this scene. Recovery then runs with the position the object already has.
        if (WorldTravelRuntime.ShouldSuppressSavedPlayerPositionForScene(sceneName))
        {
            if (_restoreCoroutine != null)
            {
                StopCoroutine(_restoreCoroutine);
            }

            Vector3 currentPosition = transform.position;
            WorldTravelRuntime.CompleteSavedPlayerPositionSuppression(sceneName);
            _restoreCoroutine = StartCoroutine(CompleteLoadRecovery(currentPosition));
            return;
        }

        if (string.IsNullOrEmpty(data))
        {
            return;
        }

        PlayerPositionSaveData saveData = JsonUtility.FromJson<PlayerPositionSaveData>(data);
        if (!saveData.hasSavedPosition)
        {
            return;
        }

        Vector3 restoredPosition = new Vector3(saveData.x, saveData.y, saveData.z);
        ApplyPosition(restoredPosition);

        // A recovery still in flight is stopped so that it cannot reapply an older position
        // afterwards.
        if (_restoreCoroutine != null)
        {
            StopCoroutine(_restoreCoroutine);
        }

        _restoreCoroutine = StartCoroutine(CompleteLoadRecovery(restoredPosition));
    }

    protected virtual void ApplyPosition(Vector3 position)
    {
        transform.position = position;
    }

    private IEnumerator CompleteLoadRecovery(Vector3 position)
    {
        GallaTix.GarsaTo.Gameplay.EnvironmentDetail.ResetDetailUIState();

        // Applying the position again after one frame restores it if it was changed during the
        // load frame.
        if (restoreOnNextFrame)
        {
            yield return null;
            ApplyPosition(position);
        }

        Room.RefreshActiveRoom(position);

        if (refreshCameraAfterLoad)
        {
            // The camera refresh events wait one more frame, so they fire after the room refresh.
            yield return null;
            MMCameraEvent.Trigger(MMCameraEventTypes.RefreshPosition);
            MMCameraEvent.Trigger(MMCameraEventTypes.RefreshAutoFocus);
        }

        _restoreCoroutine = null;
    }
}
