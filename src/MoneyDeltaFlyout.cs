using System;
using System.Collections;
using System.Globalization;
using TMPro;
using UnityEngine;

/// <summary>
/// One "+$N" / "-$N" label that flies on an arc from the player to the money counter, fading out
/// over the last part of the flight, then hands itself back through the completion callback.
/// Runs on unscaled time so it finishes while the game is paused.
/// </summary>
[RequireComponent(typeof(RectTransform))]
public class MoneyDeltaFlyout : MonoBehaviour
{
    private const float FadeStart = 0.7f;

    private RectTransform _rect;
    private CanvasGroup _canvasGroup;
    private TextMeshProUGUI _text;
    private Coroutine _routine;

    private void Awake()
    {
        ResolveComponents();
    }

    public void ApplyTextStyle(TMP_Text source, float fontSize)
    {
        ResolveComponents();
        if (source != null)
        {
            _text.font = source.font;
            _text.fontSharedMaterial = source.fontSharedMaterial;
            _text.fontStyle = source.fontStyle;
        }

        _text.fontSize = fontSize;
        _text.alignment = TextAlignmentOptions.Center;
        _text.textWrappingMode = TextWrappingModes.NoWrap;
        _text.raycastTarget = false;
    }

    public void Play(int amount, Vector2 from, Vector2 to, Color color, float duration, float arcHeight, float scale, Action<MoneyDeltaFlyout> onComplete)
    {
        ResolveComponents();
        string sign = amount >= 0 ? "+" : "-";
        // long keeps Math.Abs(int.MinValue) from throwing.
        _text.text = sign + "$" + Math.Abs((long)amount).ToString("N0", CultureInfo.InvariantCulture);
        _text.color = color;
        _rect.anchoredPosition = from;
        _rect.localScale = Vector3.one * scale;
        _canvasGroup.alpha = 1f;
        gameObject.SetActive(true);
        transform.SetAsLastSibling();

        if (_routine != null)
        {
            StopCoroutine(_routine);
        }

        _routine = StartCoroutine(Fly(from, to, Mathf.Max(0.01f, duration), arcHeight, scale, onComplete));
    }

    private IEnumerator Fly(Vector2 from, Vector2 to, float duration, float arcHeight, float scale, Action<MoneyDeltaFlyout> onComplete)
    {
        float elapsed = 0f;
        while (elapsed < duration)
        {
            elapsed += Time.unscaledDeltaTime;
            float t = Mathf.Clamp01(elapsed / duration);
            // Ease-out along the line, plus a sine bump that peaks at arcHeight half way.
            float eased = 1f - Mathf.Pow(1f - t, 3f);
            _rect.anchoredPosition = Vector2.LerpUnclamped(from, to, eased) + Vector2.up * (Mathf.Sin(t * Mathf.PI) * arcHeight);
            _rect.localScale = Vector3.one * Mathf.Lerp(scale, scale * 0.8f, t);
            _canvasGroup.alpha = t < FadeStart ? 1f : 1f - (t - FadeStart) / (1f - FadeStart);
            yield return null;
        }

        _rect.anchoredPosition = to;
        _canvasGroup.alpha = 0f;
        _routine = null;
        onComplete?.Invoke(this);
    }

    private void ResolveComponents()
    {
        if (_rect == null) _rect = (RectTransform)transform;
        if (_canvasGroup == null) _canvasGroup = GetComponent<CanvasGroup>();
        if (_canvasGroup == null) _canvasGroup = gameObject.AddComponent<CanvasGroup>();
        if (_text == null) _text = GetComponent<TextMeshProUGUI>();
        if (_text == null) _text = gameObject.AddComponent<TextMeshProUGUI>();
    }
}
