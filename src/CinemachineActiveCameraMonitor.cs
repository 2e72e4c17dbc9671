/*
 * Logs a warning about the MM_CINEMACHINE requirement whenever it is enabled, then disables
 * itself.
 */
using UnityEngine;

public class CinemachineActiveCameraMonitor : MonoBehaviour
{
    private void OnEnable()
    {
        Debug.LogWarning($"{nameof(CinemachineActiveCameraMonitor)} requires MM_CINEMACHINE to be enabled.", this);
        enabled = false;
    }
}
