/*
 * On iPhone player builds, or anywhere when simulateInEditor is set, lowers the alpha of this
 * object's Image colour to iosAlpha on enable and, with forceEveryFrame, every Update; disabling
 * restores the colour read in Awake.
 */
using UnityEngine;
using UnityEngine.UI;

[DisallowMultipleComponent]
[RequireComponent(typeof(Image))]
public class IOSMaskAlphaFix : MonoBehaviour
{
    [Tooltip("Alpha value to apply to the mask Image color on iOS builds. 0.02 is a common sweet spot.")]
    [Range(0f, 0.1f)]
    public float iosAlpha = 0.02f;

    [Tooltip("Apply the fix when the object becomes enabled.")]
    public bool applyOnEnable = true;

    [Tooltip("Re-apply the fix every frame (use only if another script/animation changes this Image color).")]
    public bool forceEveryFrame = false;

    [Tooltip("For testing in Editor: apply the iOS alpha even in the Editor.")]
    public bool simulateInEditor = false;

    private Image _img;
    private Color _originalColor;
    private bool _originalSaved;

    void Awake()
    {
        _img = GetComponent<Image>();
        // Captured once, so on disable any colour change made after Awake is overwritten by this
        // value.
        _originalColor = _img.color;
        _originalSaved = true;
    }

    void OnEnable()
    {
        if (applyOnEnable) ApplyIfNeeded();
    }

    void Update()
    {
        if (forceEveryFrame) ApplyIfNeeded();
    }

    void OnDisable()
    {
        if (_originalSaved) _img.color = _originalColor;
    }

    private void ApplyIfNeeded()
    {
        if (simulateInEditor || Application.platform == RuntimePlatform.IPhonePlayer)
        {
            ApplyIOSAlpha();
        }
    }

    private void ApplyIOSAlpha()
    {
        Color c = _img.color;
        // On device only alphas above 0.5 are lowered, so a colour already at or below that is
        // left alone; simulateInEditor lowers any alpha.
        if (c.a > 0.5f || simulateInEditor)
        {
            c.a = Mathf.Clamp01(iosAlpha);
            _img.color = c;
        }
    }
}
