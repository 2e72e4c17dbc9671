/*
 * Shows one fishing wave at a time. StartFishing fills the button slots from the wave's
 * FishingData and fills the gauge, UpdateTimeGauge is fed the seconds left,
 * FishingSingleSequenceSuccess recolours a slot by index, and EndFishing hides the panel and
 * forgets the wave. The gauge needs StartFishing first, as it divides by the stored wave's total
 * time.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Fishing panel: the wave's buttons in order, recoloured as they are pressed, a gauge of the time
/// left, the result message and the mobile buttons.
/// </summary>
public class FishingUIController : MonoBehaviour
{
    [Header("Dependencies")]
    [Tooltip("Shown while fishing; this object when empty.")]
    [SerializeField] private GameObject fishingPanel;
    [SerializeField] private Image timeGauge;
    [SerializeField] private TextMeshProUGUI messageText;
    [Tooltip("One slot per button of a wave, in order; slots past the wave's length are hidden.")]
    [SerializeField] private TextMeshProUGUI[] sequenceTexts = new TextMeshProUGUI[0];
    [SerializeField] private SimulateKeyPress[] fishingMobileButtons = new SimulateKeyPress[0];

    [Header("Settings")]
    [SerializeField] private Color pendingColor = Color.white;
    [SerializeField] private Color pressedColor = Color.green;

    private FishingData _currentData;

    public SimulateKeyPress[] FishingMobileButtons => fishingMobileButtons;

    private GameObject Panel => fishingPanel != null ? fishingPanel : gameObject;

    public void StartFishing(FishingData data)
    {
        _currentData = data;
        Panel.SetActive(true);
        SetMessage(string.Empty);
        // Passing the wave's full time fills the gauge before the first tick.
        UpdateTimeGauge(data.sequenceTime);

        int count = data.sequence != null ? data.sequence.Length : 0;
        for (int i = 0; i < sequenceTexts.Length; i++)
        {
            if (sequenceTexts[i] == null)
                continue;

            // A null button entry hides its slot too, so later slots keep their own index instead
            // of shifting down.
            bool used = i < count && data.sequence[i] != null;
            sequenceTexts[i].gameObject.SetActive(used);
            if (used)
            {
                sequenceTexts[i].text = data.sequence[i].buttonName;
                sequenceTexts[i].color = pendingColor;
            }
        }
    }

    /// <summary>
    /// The gauge is the fraction of the wave's time left, e.g. 2.5 of 5 seconds fills half.
    /// </summary>
    public void UpdateTimeGauge(float currentTime)
    {
        // A wave time of zero or less empties the gauge instead of dividing by it, and larger
        // values are clamped, so 6 seconds of 5 still shows full.
        if (timeGauge != null && _currentData != null)
            timeGauge.fillAmount = _currentData.sequenceTime > 0f ? Mathf.Clamp01(currentTime / _currentData.sequenceTime) : 0f;
    }

    public void FishingSingleSequenceSuccess(int index)
    {
        // Indexes outside the slot array are ignored, so a wave with more buttons than slots does
        // not throw here.
        if (index >= 0 && index < sequenceTexts.Length && sequenceTexts[index] != null)
            sequenceTexts[index].color = pressedColor;
    }

    public void FishingSequenceCompleted(string message)
    {
        SetMessage(message);
    }

    public void EndFishing()
    {
        _currentData = null;
        SetMessage(string.Empty);
        Panel.SetActive(false);
    }

    private void SetMessage(string message)
    {
        if (messageText == null)
            return;

        messageText.text = message;
        // A null or empty message hides the text object.
        messageText.gameObject.SetActive(!string.IsNullOrEmpty(message));
    }
}
