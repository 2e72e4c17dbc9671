/*
 * Keeps a UI Toggle in step with the MobileHaptics enabled setting. On enable it shows the current
 * value without raising events and starts listening; user changes are written back through
 * SetEnabled until the component is disabled.
 */
using UnityEngine;
using UnityEngine.UI;

public class VibrationToggleBinder : MonoBehaviour
{
    [Header("Dependencies")]
    [SerializeField] private Toggle toggle;

    private void Awake()
    {
        // Falls back to a Toggle on the same object.
        if (toggle == null)
            toggle = GetComponent<Toggle>();
    }

    private void OnEnable()
    {
        MobileHaptics.EnsureInitialized();
        // Syncing before adding the listener, and without notify, keeps the sync from writing the
        // setting back.
        SyncToggleWithoutNotify();

        if (toggle != null)
            toggle.onValueChanged.AddListener(SetVibrationsEnabled);
    }

    private void OnDisable()
    {
        if (toggle != null)
            toggle.onValueChanged.RemoveListener(SetVibrationsEnabled);
    }

    public void SyncToggleWithoutNotify()
    {
        if (toggle == null)
            return;

        toggle.SetIsOnWithoutNotify(MobileHaptics.IsEnabled);
    }

    public void SetVibrationsEnabled(bool isEnabled)
    {
        MobileHaptics.SetEnabled(isEnabled, true);
    }
}
