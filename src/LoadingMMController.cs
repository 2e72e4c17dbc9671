/*
 * Shows loading progress: the 0–1 input is remapped to 0–100 and rounded to a whole number for the
 * label, so 0.456 becomes "46%", while the slider receives the raw value.
 */
using System.Globalization;
using MoreMountains.Tools;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class LoadingMMController : MonoBehaviour
{
    [SerializeField] private TextMeshProUGUI progressText;

    [SerializeField] private Slider progressSlider;
    
    public void SetProgress(float progress)
    {
        float percentage = MMMaths.RoundToDecimal(MMMaths.Remap(progress, 0, 1, 0, 100), 0);
        progressText.text = percentage.ToString(CultureInfo.InvariantCulture) + "%";
        progressSlider.value = progress;
    }
    
}
