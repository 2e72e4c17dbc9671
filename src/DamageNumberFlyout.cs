/*
 * Animates one damage number on a UI canvas. ApplyFont sets up the text, Play writes the formatted
 * amount and starts a coroutine that moves, scales and fades the object, and the callback receives
 * the flyout when the animation ends. Calling Play again stops the running animation, restarts it
 * from the new values and replaces the stored callback.
 */
using System.Collections;
using System.Globalization;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class DamageNumberFlyout : MonoBehaviour
{
    private RectTransform _rectTransform;
    private CanvasGroup _canvasGroup;
    private TextMeshProUGUI _text;
    private Coroutine _routine;
    private System.Action<DamageNumberFlyout> _onComplete;

    private void Awake()
    {
        CacheComponents();
    }

    public void ApplyFont(TMP_FontAsset font, Material fontMaterial)
    {
        // Components are fetched on demand because the public methods may be called before Awake,
        // which does not run while the object is inactive.
        CacheComponents();
        if (font != null)
        {
            _text.font = font;
        }

        if (fontMaterial != null)
        {
            _text.fontMaterial = fontMaterial;
        }

        _text.alignment = TextAlignmentOptions.Center;
        _text.textWrappingMode = TextWrappingModes.NoWrap;
        _text.raycastTarget = false;
    }

    public void Play(
        int amount,
        Vector2 startPosition,
        Vector2 targetPosition,
        Color color,
        float fontSize,
        float duration,
        float arcHeight,
        float popScale,
        System.Action<DamageNumberFlyout> onComplete)
    {
        CacheComponents();

        if (_routine != null)
        {
            StopCoroutine(_routine);
        }

        _onComplete = onComplete;
        gameObject.SetActive(true);
        transform.SetAsLastSibling();
        // N0 with the invariant culture groups thousands and shows no decimals, so 12345 appears
        // as 12,345 in any device locale.
        _text.text = amount.ToString("N0", CultureInfo.InvariantCulture);
        _text.color = color;
        _text.fontSize = fontSize;
        _canvasGroup.alpha = 1f;
        _rectTransform.anchoredPosition = startPosition;
        _rectTransform.localScale = Vector3.one * Mathf.Max(0.01f, popScale);
        _routine = StartCoroutine(PlayRoutine(startPosition, targetPosition, duration, arcHeight, Mathf.Max(0.01f, popScale)));
    }

    private IEnumerator PlayRoutine(
        Vector2 startPosition,
        Vector2 targetPosition,
        float duration,
        float arcHeight,
        float popScale)
    {
        float elapsed = 0f;
        float safeDuration = Mathf.Max(0.01f, duration);

        while (elapsed < safeDuration)
        {
            elapsed += Time.unscaledDeltaTime;
            float normalizedTime = Mathf.Clamp01(elapsed / safeDuration);
            float easedTime = EaseOutCubic(normalizedTime);
            Vector2 position = Vector2.LerpUnclamped(startPosition, targetPosition, easedTime);
            // The sine arc adds the full arcHeight at the midpoint and nothing at either end, so
            // the number rises and then settles onto the target.
            position.y += Mathf.Sin(normalizedTime * Mathf.PI) * arcHeight;
            _rectTransform.anchoredPosition = position;
            // Over the first quarter of the animation the scale eases from 1.2 times popScale down
            // to popScale, and then holds.
            float popAmount = Mathf.Lerp(1.2f, 1f, EaseOutCubic(Mathf.Clamp01(normalizedTime / 0.25f)));
            _rectTransform.localScale = Vector3.one * popScale * popAmount;
            // Alpha stays at 1 for the first 25% and then fades linearly. At normalizedTime 0.5 it
            // is 1 - 0.25/0.75 = 0.667.
            _canvasGroup.alpha = Mathf.Lerp(1f, 0f, Mathf.Clamp01((normalizedTime - 0.25f) / 0.75f));
            yield return null;
        }

        // The object is left active but transparent, and the onComplete callback decides what
        // happens to it next.
        _canvasGroup.alpha = 0f;
        _routine = null;
        _onComplete?.Invoke(this);
    }

    private void CacheComponents()
    {
        if (_rectTransform == null)
        {
            _rectTransform = transform as RectTransform;
        }

        if (_canvasGroup == null)
        {
            _canvasGroup = GetComponent<CanvasGroup>();
        }

        if (_text == null)
        {
            _text = GetComponent<TextMeshProUGUI>();
        }
    }

    private static float EaseOutCubic(float t)
    {
        t = Mathf.Clamp01(t);
        return 1f - Mathf.Pow(1f - t, 3f);
    }
}
