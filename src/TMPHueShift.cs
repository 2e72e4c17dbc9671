/*
 * Recolors a TMP text with an HSV color built from a hue plus fixed saturation and value, keeping
 * the alpha captured from the text's original color. Each enable either applies the static hue or
 * restarts the configured animation. The animation lerps the hue from one endpoint to the other
 * per leg, goes back again when ping-pong is on, and repeats while looping is on. Disabling stops
 * it.
 */
using System.Collections;
using UnityEngine;
using TMPro;

public class TMPHueShift : MonoBehaviour
{
    [Header("Hue Settings")]
    [Range(0f, 1f)]
    [SerializeField] private float hue;
    [Range(0f, 1f)]
    [SerializeField] private float saturation = 1f;
    [Range(0f, 1f)]
    [SerializeField] private float value = 1f;

    [Header("Animation")]
    [SerializeField] private bool animateOnStart;
    [Range(0f, 1f)]
    [SerializeField] private float fromHue;
    [Range(0f, 1f)]
    [SerializeField] private float toHue = 1f;
    [SerializeField] private float duration = 2f;
    [SerializeField] private bool loop;
    [SerializeField] private bool pingPong;

    [Header("Target")]
    [Tooltip("TMP text to shift. Leave empty to use one on this GameObject.")]
    [SerializeField] private TMP_Text tmpText;
    /// <summary>
    /// Serialized so a color captured by Reset in the editor is kept, and Awake does not recapture
    /// an already shifted color.
    /// </summary>
    [SerializeField, HideInInspector] private bool originalColorCaptured;
    [SerializeField, HideInInspector] private Color originalColor = Color.white;

    private Coroutine animationCoroutine;

    private void Reset()
    {
        tmpText = GetComponent<TMP_Text>();
        CaptureOriginalColor();
    }

    private void Awake()
    {
        tmpText = ResolveTMPText();
        if (!originalColorCaptured) CaptureOriginalColor();
    }

    /// <summary>
    /// Runs on every enable, not only the first, so re-enabling restarts the animation from the
    /// from hue.
    /// </summary>
    private void OnEnable()
    {
        PlayConfiguredAnimation();
    }

    public void PlayConfiguredAnimation()
    {
        if (ResolveTMPText() == null) return;

        if (animateOnStart)
        {
            AnimateHue(fromHue, toHue, duration);
        }
        else
        {
            ApplyHue(hue);
        }
    }

    public void SetHue(float newHue)
    {
        // Clamped to 0 to 1; a running animation overwrites the color on the next frame.
        hue = Mathf.Clamp01(newHue);
        ApplyHue(hue);
    }

    public void AnimateHue(float from, float to, float animDuration)
    {
        if (animationCoroutine != null)
            StopCoroutine(animationCoroutine);

        animationCoroutine = StartCoroutine(HueAnimation(from, to, animDuration));
    }

    public void StopAnimation()
    {
        if (animationCoroutine != null)
        {
            StopCoroutine(animationCoroutine);
            animationCoroutine = null;
        }
    }

    private void CaptureOriginalColor()
    {
        TMP_Text tmpText = ResolveTMPText();
        if (tmpText == null) return;

        originalColor = tmpText.color;
        originalColorCaptured = true;
    }

    private void ApplyHue(float h)
    {
        tmpText = ResolveTMPText();
        if (tmpText == null) return;

        tmpText.color = GetShiftedColor(h, saturation, value);
    }

    private IEnumerator HueAnimation(float from, float to, float animDuration)
    {
        // The body runs once even with loop off; with loop on, it repeats until stopped or
        // disabled.
        do
        {
            // Yielding the nested IEnumerator waits for the whole leg to finish before continuing.
            yield return Lerp(from, to, animDuration);
            if (pingPong)
                yield return Lerp(to, from, animDuration);
        } while (loop);
    }

    private IEnumerator Lerp(float from, float to, float animDuration)
    {
        // A zero duration makes every leg apply at once, then wait one frame so a loop advances
        // once per frame.
        if (animDuration <= 0f)
        {
            ApplyHue(to);
            yield return null;
            yield break;
        }

        float elapsed = 0f;
        while (elapsed < animDuration)
        {
            elapsed += Time.deltaTime;
            // Elapsed can overshoot on the last frame, and clamping t keeps the hue from passing
            // the target.
            float t = Mathf.Clamp01(elapsed / animDuration);
            ApplyHue(Mathf.Lerp(from, to, t));
            yield return null;
        }

        // Applies the exact end hue after the last frame of the leg.
        ApplyHue(to);
    }

    private void OnDisable()
    {
        StopAllCoroutines();
        animationCoroutine = null;
    }

    private TMP_Text ResolveTMPText()
    {
        return tmpText != null ? tmpText : GetComponent<TMP_Text>();
    }

    private Color GetShiftedColor(float h, float s, float v)
    {
        // Hue wraps, so 1.25 equals 0.25, and alpha always comes from the captured original.
        Color shiftedColor = Color.HSVToRGB(Mathf.Repeat(h, 1f), Mathf.Clamp01(s), Mathf.Clamp01(v));
        shiftedColor.a = originalColor.a;
        return shiftedColor;
    }
}
