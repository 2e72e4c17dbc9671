/*
 * Shows a health number and plays a restore feedback on it: a scale pulse driven by LeanTween and
 * a color flash driven by a coroutine, both on unscaled time so they still run while the game is
 * paused. The text's resting scale and color are captured once, on Initialize or on the first
 * feedback, and every animation starts from and returns to those values. Retriggering cancels the
 * running tween and coroutine first, so pulses never stack. Disable and OnDisable stop both
 * animations and snap the text back to its rest state.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.UI;

public class CashProfileView : ViewBase
{
    [SerializeField] private Text healthTxt;

    [Header("Health Restore Feedback")]
    [SerializeField, Min(1f)] private float restorePulseScale = 1.2f;
    [SerializeField, Min(0.01f)] private float restoreScaleUpDuration = 0.12f;
    [SerializeField, Min(0.01f)] private float restoreScaleDownDuration = 0.2f;
    [SerializeField, Min(0.01f)] private float restoreColorDuration = 0.45f;
    [SerializeField] private Color restoreColor = new Color(0.35f, 1f, 0.28f, 1f);

    private Vector3 _baseHealthScale;
    private Color _baseHealthColor;
    private Coroutine _colorRoutine;
    /// <summary>
    /// Set once the rest scale and color are captured; later captures are skipped so a pulsed scale
    /// or tinted color is never recorded as the rest state.
    /// </summary>
    private bool _visualStateCached;

    public bool IsHealthGraphicVisible
        => healthTxt != null && healthTxt.isActiveAndEnabled && healthTxt.gameObject.activeInHierarchy;

    public override void Initialize()
    {
        CacheVisualState();
    }

    public override void Disable()
    {
        ResetHealthRestoreFeedback();
    }

    public void SetHealt(int life)
    {
        healthTxt.text = $"{life}";
    }

    public void PlayHealthRestoreFeedback()
    {
        if (!IsHealthGraphicVisible)
            return;

        CacheVisualState();

        var target = healthTxt.rectTransform;
        // Cancelling and resetting to the rest scale makes a retrigger start from rest instead of
        // from a mid-pulse scale.
        LeanTween.cancel(target.gameObject);
        target.localScale = _baseHealthScale;

        // Scales up, then on completion chains the scale back down; durations are floored at 0.01
        // seconds.
        LeanTween.scale(target.gameObject, _baseHealthScale * Mathf.Max(1f, restorePulseScale), Mathf.Max(0.01f, restoreScaleUpDuration))
            .setEase(LeanTweenType.easeOutBack)
            .setIgnoreTimeScale(true)
            .setOnComplete(() =>
            {
                // The text may be destroyed before the first tween completes, so the chained tween
                // is only started if it still exists.
                if (target != null)
                {
                    LeanTween.scale(target.gameObject, _baseHealthScale, Mathf.Max(0.01f, restoreScaleDownDuration))
                        .setEase(LeanTweenType.easeOutQuad)
                        .setIgnoreTimeScale(true);
                }
            });

        // Stops an earlier flash so two coroutines don't write the color at the same time.
        if (_colorRoutine != null)
            StopCoroutine(_colorRoutine);

        _colorRoutine = StartCoroutine(FlashRestoreColor());
    }

    private IEnumerator FlashRestoreColor()
    {
        var duration = Mathf.Max(0.01f, restoreColorDuration);
        float elapsed = 0f;

        healthTxt.color = restoreColor;

        // Fades from restoreColor back to the rest color; with a duration of 0.45 and 0.15 seconds
        // elapsed, t is about 0.33.
        while (elapsed < duration)
        {
            elapsed += Time.unscaledDeltaTime;
            var t = Mathf.Clamp01(elapsed / duration);
            healthTxt.color = Color.Lerp(restoreColor, _baseHealthColor, t);
            yield return null;
        }

        // Writes the exact rest color, since the last lerp step may stop just short of it.
        healthTxt.color = _baseHealthColor;
        _colorRoutine = null;
    }

    private void CacheVisualState()
    {
        if (_visualStateCached || healthTxt == null)
            return;

        _baseHealthScale = healthTxt.rectTransform.localScale;
        _baseHealthColor = healthTxt.color;
        _visualStateCached = true;
    }

    private void ResetHealthRestoreFeedback()
    {
        // Before capture the rest fields hold zero scale and a zero color, so restoring then would
        // hide the text.
        if (!_visualStateCached || healthTxt == null)
            return;

        if (_colorRoutine != null)
        {
            StopCoroutine(_colorRoutine);
            _colorRoutine = null;
        }

        LeanTween.cancel(healthTxt.gameObject);
        healthTxt.rectTransform.localScale = _baseHealthScale;
        healthTxt.color = _baseHealthColor;
    }

    private void OnDisable()
    {
        ResetHealthRestoreFeedback();
    }
}
