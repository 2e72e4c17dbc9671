/*
 * Shows animated feedback on a coin counter and an orc counter whenever an amount of money
 * changes. PlayMoneyChange batches changes per currency over a short realtime window. Same-sign
 * amounts add up, and a change of sign flushes the older batch first. Each flush works out a burst
 * level from recent positive flushes and drives several effects: a pooled text flyout arcing from
 * the player's screen position to the counter, a number tween, a scale pulse, a colour flash and a
 * sound. The counter texts only come from Initialize, so nothing plays until it has run; OnDisable
 * stops every coroutine and snaps scales, colours and numbers back.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using GallaTix.GarsaTo.Handlers;
using MoreMountains.Tools;
using MoreMountains.TopDownEngine;
using TMPro;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.UI;

public class MoneyCounterFeedbackView : MonoBehaviour
{
    [Header("Anchors")]
    [SerializeField] private RectTransform coinCounterRoot;
    [SerializeField] private RectTransform orcCounterRoot;
    [SerializeField] private Camera worldCameraOverride;

    [Header("Flyout")]
    [SerializeField] private int flyoutSortingOrder = 32760;
    /// <summary>
    /// Realtime seconds during which changes to one currency are merged into a single flush,
    /// measured from the first change of the batch.
    /// </summary>
    [SerializeField] private float batchWindow = 0.12f;
    [SerializeField] private float playerOriginYOffset = 1.25f;
    [SerializeField] private float flyDuration = 0.65f;
    [SerializeField] private float flyArcHeight = 80f;
    /// <summary>
    /// Number of flyouts created up front; GetFlyout still creates more when the queue is empty.
    /// </summary>
    [SerializeField] private int flyoutPoolSize = 8;
    [SerializeField] private float flyoutFontSize = 28f;

    [Header("Counter Feedback")]
    [SerializeField] private float positivePulseScale = 1.16f;
    [SerializeField] private float negativePulseScale = 1.1f;
    /// <summary>
    /// A positive flush within this many unscaled seconds of the previous positive flush raises the
    /// burst level instead of restarting it.
    /// </summary>
    [SerializeField] private float positiveBurstWindow = 0.75f;
    [SerializeField] private int maxPositiveBurstLevel = 5;
    /// <summary>
    /// The three burst steps are multiplied by (burst level - 1), so level 1 keeps the base values;
    /// level 3 with the 0.12 flyout step gives a flyout scale of 1.24.
    /// </summary>
    [SerializeField] private float positiveBurstPulseScaleStep = 0.045f;
    [SerializeField] private float positiveBurstFlyoutScaleStep = 0.12f;
    [SerializeField] private float positiveBurstArcHeightStep = 10f;
    [SerializeField] private float pulseInDuration = 0.12f;
    [SerializeField] private float pulseOutDuration = 0.18f;
    [SerializeField] private float colorFlashDuration = 0.45f;
    [SerializeField] private Color positiveColor = new Color(0.35f, 1f, 0.28f, 1f);
    [SerializeField] private Color negativeColor = new Color(1f, 0.22f, 0.18f, 1f);

    [Header("Counter Number Tween")]
    [SerializeField] private bool animateCounterValue = true;
    /// <summary>
    /// Tween time runs from this value for a change of 1 toward counterTweenMaxDuration, on a log
    /// scale reaching the maximum at counterTweenAmountForMaxDuration.
    /// </summary>
    [SerializeField, Min(0.01f)] private float counterTweenDuration = 0.35f;
    [SerializeField, Min(0.01f)] private float counterTweenMaxDuration = 1.15f;
    [SerializeField, Min(1f)] private int counterTweenAmountForMaxDuration = 1000;

    [Header("Audio Feedback")]
    [SerializeField] private AudioSource audioSource;
    [SerializeField] private AudioClip positiveChangeClip;
    [SerializeField] private AudioClip negativeChangeClip;
    [SerializeField, Range(0f, 1f)] private float audioVolume = 1f;
    [SerializeField, Range(0.1f, 3f)] private float audioPitch = 1f;
    /// <summary>
    /// Added to audioPitch per burst level above 1 and capped at maxAudioPitch; negative changes
    /// always use audioPitch.
    /// </summary>
    [SerializeField, Range(0f, 0.25f)] private float positiveBurstPitchStep = 0.04f;
    [SerializeField, Range(0.1f, 3f)] private float maxAudioPitch = 1.35f;
    /// <summary>
    /// Shared by both currencies: a sound requested sooner than this after the last one played is
    /// dropped.
    /// </summary>
    [SerializeField, Min(0f)] private float minAudioInterval = 0.03f;

    /// <summary>
    /// Per-currency state holding the batch being collected (its sum, its count of positive calls
    /// and its timer coroutine) and the burst history across flushes.
    /// </summary>
    private class CurrencyFeedbackState
    {
        public int PendingDelta;
        public int PendingPositiveEventCount;
        public Coroutine BatchRoutine;
        public int PositiveBurstLevel;
        public float LastPositiveBurstTime;
    }

    private TMP_Text _coinText;
    private TMP_Text _orcCoinText;
    private Canvas _canvas;
    private Canvas _flyoutCanvas;
    private RectTransform _flyoutCanvasRect;
    private Camera _uiCamera;
    private Camera _worldCamera;
    private readonly CurrencyFeedbackState _coinState = new CurrencyFeedbackState();
    private readonly CurrencyFeedbackState _orcState = new CurrencyFeedbackState();
    /// <summary>
    /// Scales and colours are captured the first time a counter is pulsed or flashed, so later
    /// effects and OnDisable return to the original look rather than a mid-effect value.
    /// </summary>
    private readonly Dictionary<RectTransform, Vector3> _baseScales = new Dictionary<RectTransform, Vector3>();
    private readonly Dictionary<TMP_Text, Color> _baseColors = new Dictionary<TMP_Text, Color>();
    private readonly Dictionary<TMP_Text, Coroutine> _colorRoutines = new Dictionary<TMP_Text, Coroutine>();
    /// <summary>
    /// Coroutine handles are kept per text so a new flash or tween can stop the one already running
    /// on that text.
    /// </summary>
    private readonly Dictionary<TMP_Text, Coroutine> _counterTweenRoutines = new Dictionary<TMP_Text, Coroutine>();
    readonly Queue<MoneyDeltaFlyout> _flyoutPool = new Queue<MoneyDeltaFlyout>();
    private bool _poolWarmed;
    /// <summary>
    /// Starts far in the past so the first sound is never blocked by minAudioInterval.
    /// </summary>
    private float _lastAudioTime = -999f;

    /// <summary>
    /// Binds the two texts; a root that isn't set falls back to the text's own RectTransform. The
    /// pool is warmed only once, and only if the overlay canvas exists.
    /// </summary>
    public void Initialize(TMP_Text coinText, TMP_Text orcCoinText)
    {
        _coinText = coinText;
        _orcCoinText = orcCoinText;

        if (coinCounterRoot == null && _coinText != null)
        {
            coinCounterRoot = _coinText.rectTransform;
        }

        if (orcCounterRoot == null && _orcCoinText != null)
        {
            orcCounterRoot = _orcCoinText.rectTransform;
        }

        _canvas = GetComponentInParent<Canvas>();
        if (_canvas != null)
        {
            // Screen Space Overlay canvases take a null camera in RectTransformUtility calls;
            // other modes use the canvas camera.
            _uiCamera = _canvas.renderMode == RenderMode.ScreenSpaceOverlay ? null : _canvas.worldCamera;
        }

        EnsureFlyoutCanvas();
        ResolveAudioSource();

        if (!_poolWarmed && _flyoutCanvasRect != null)
        {
            WarmPool();
            _poolWarmed = true;
        }
    }

    /// <summary>
    /// StopAllCoroutines ends batch timers, flashes and tweens, leaving their stored handles stale.
    /// Pending batches are therefore dropped unplayed and the handles cleared, and the texts are
    /// set to the MoneyHandler values, so a cut-off tween doesn't leave an intermediate number.
    /// Burst history is kept.
    /// </summary>
    private void OnDisable()
    {
        StopAllCoroutines();

        ResetBatchState(_coinState);
        ResetBatchState(_orcState);
        RestoreCounterVisuals();
        SyncCounterTextsToAuthoritativeValues();
    }

    private static void ResetBatchState(CurrencyFeedbackState state)
    {
        state.PendingDelta = 0;
        state.PendingPositiveEventCount = 0;
        // Clearing the handle lets the next PlayMoneyChange start a fresh timer.
        state.BatchRoutine = null;
    }

    private void RestoreCounterVisuals()
    {
        foreach (KeyValuePair<RectTransform, Vector3> pair in _baseScales)
        {
            if (pair.Key == null)
            {
                continue;
            }

            // A pulse still running would otherwise keep writing scale over the restored value.
            LeanTween.cancel(pair.Key.gameObject);
            pair.Key.localScale = pair.Value;
        }

        foreach (KeyValuePair<TMP_Text, Color> pair in _baseColors)
        {
            if (pair.Key == null)
            {
                continue;
            }

            pair.Key.color = pair.Value;
        }

        // The coroutines behind these handles were already stopped by StopAllCoroutines.
        _colorRoutines.Clear();
        _counterTweenRoutines.Clear();
    }

    private void SyncCounterTextsToAuthoritativeValues()
    {
        if (_coinText != null && TryGetAuthoritativeValue(false, out int coinValue))
        {
            _coinText.text = FormatCounterValue(coinValue);
        }

        if (_orcCoinText != null && TryGetAuthoritativeValue(true, out int orcCoinValue))
        {
            _orcCoinText.text = FormatCounterValue(orcCoinValue);
        }
    }

    /// <summary>
    /// Batching depends on a coroutine, so a disabled view ignores the call. A zero amount or a
    /// missing overlay canvas also plays nothing.
    /// </summary>
    public void PlayMoneyChange(int amount, bool isOrc)
    {
        if (!isActiveAndEnabled)
        {
            return;
        }

        EnsureFlyoutCanvas();

        if (amount == 0 || _flyoutCanvasRect == null)
        {
            return;
        }

        CurrencyFeedbackState state = isOrc ? _orcState : _coinState;
        int pendingSign = Math.Sign(state.PendingDelta);
        int amountSign = Math.Sign(amount);

        // A change of direction plays the old batch on its own first: with +30 pending and -10
        // arriving, +30 flushes now and -10 starts a new batch.
        if (state.PendingDelta != 0 && pendingSign != amountSign)
        {
            if (state.BatchRoutine != null)
            {
                StopCoroutine(state.BatchRoutine);
                state.BatchRoutine = null;
            }

            FlushPending(isOrc);
        }

        // Summed as long and clamped to ±2147483647, so a pending 2147483640 plus 20 stays at
        // 2147483647 instead of wrapping negative.
        state.PendingDelta = (int)Math.Max(-2147483647L, Math.Min(2147483647L, (long)state.PendingDelta + amount));
        if (amount > 0)
        {
            // Counts positive calls, not their size, and feeds the burst level.
            state.PendingPositiveEventCount++;
        }

        // Only the first call in a batch starts the timer; later calls join it without extending
        // the window.
        if (state.BatchRoutine == null)
        {
            state.BatchRoutine = StartCoroutine(FlushAfterDelay(isOrc));
        }
    }

    /// <summary>
    /// Realtime wait, so batches still flush while Time.timeScale is 0. The handle is cleared
    /// before flushing so a call made during the flush starts a new batch.
    /// </summary>
    private IEnumerator FlushAfterDelay(bool isOrc)
    {
        yield return new WaitForSecondsRealtime(batchWindow);

        CurrencyFeedbackState state = isOrc ? _orcState : _coinState;
        state.BatchRoutine = null;
        FlushPending(isOrc);
    }

    /// <summary>
    /// Pending values are read and zeroed before playing, so the state is empty again even when the
    /// sum is zero and nothing plays.
    /// </summary>
    private void FlushPending(bool isOrc)
    {
        CurrencyFeedbackState state = isOrc ? _orcState : _coinState;
        int batchedAmount = state.PendingDelta;
        int positiveEventCount = state.PendingPositiveEventCount;

        state.PendingDelta = 0;
        state.PendingPositiveEventCount = 0;

        if (batchedAmount == 0)
        {
            return;
        }

        int burstLevel = GetBurstLevel(state, batchedAmount, positiveEventCount);
        PlayImmediate(batchedAmount, isOrc, burstLevel);
    }

    /// <summary>
    /// Any non-positive batch resets the burst. Example with window 0.75 and max 5: a flush of 2
    /// positive calls at t=10 gives 2, one call at t=10.5 gives 3, and one call at t=11.5 (1.0
    /// later) restarts at 1.
    /// </summary>
    private int GetBurstLevel(CurrencyFeedbackState state, int amount, int positiveEventCount)
    {
        if (amount <= 0)
        {
            state.PositiveBurstLevel = 0;
            state.LastPositiveBurstTime = 0f;
            return 0;
        }

        float now = Time.unscaledTime;
        // A positive batch counts as at least one event.
        int events = Mathf.Max(1, positiveEventCount);
        if (now - state.LastPositiveBurstTime <= Mathf.Max(0f, positiveBurstWindow))
        {
            state.PositiveBurstLevel = Mathf.Min(state.PositiveBurstLevel + events, Mathf.Max(1, maxPositiveBurstLevel));
        }
        else
        {
            state.PositiveBurstLevel = Mathf.Min(events, Mathf.Max(1, maxPositiveBurstLevel));
        }

        state.LastPositiveBurstTime = now;
        return state.PositiveBurstLevel;
    }

    /// <summary>
    /// Skips when the chosen text or root is missing. burstProgress is level minus 1, floored at 0.
    /// With default values level 3 gives a flyout scale of 1.24, an arc of 100 and a pulse of
    /// 1.16+0.09=1.25. Negative batches arrive with level 0, so they get base sizes.
    /// </summary>
    private void PlayImmediate(int amount, bool isOrc, int burstLevel)
    {
        TMP_Text targetText = isOrc ? _orcCoinText : _coinText;
        RectTransform targetRoot = isOrc ? orcCounterRoot : coinCounterRoot;

        if (targetText == null || targetRoot == null)
        {
            return;
        }

        bool isPositive = amount > 0;
        Color flyoutColor = isPositive ? positiveColor : negativeColor;
        Vector2 fromPosition = GetPlayerOriginLocalPosition(targetRoot);
        Vector2 toPosition = GetLocalPosition(targetRoot);
        float burstProgress = Mathf.Max(0f, burstLevel - 1);
        float flyoutScale = 1f + positiveBurstFlyoutScaleStep * burstProgress;
        float arcHeight = flyArcHeight + positiveBurstArcHeightStep * burstProgress;
        float pulseScale = isPositive
            ? GetPositivePulseScale() + positiveBurstPulseScaleStep * burstProgress
            : negativePulseScale;

        // ReturnFlyout is passed so the flyout can put itself back into the pool.
        MoneyDeltaFlyout flyout = GetFlyout(targetText);
        flyout.Play(
            amount,
            fromPosition,
            toPosition,
            flyoutColor,
            flyDuration,
            arcHeight,
            flyoutScale,
            ReturnFlyout);

        AnimateCounterValue(targetText, amount, isOrc);
        PlayAudioFeedback(isPositive, burstLevel);
        PulseCounter(targetRoot, pulseScale);
        FlashCounterColor(targetText, flyoutColor);
    }

    /// <summary>
    /// Clip choice follows the sign; a missing clip means silence. The pitch set on the AudioSource
    /// stays on it for later one-shots. Example: level 4 gives 1+0.04*3=1.12, capped at 1.35.
    /// Without an AudioSource the clip goes through MMSfxEvent instead.
    /// </summary>
    private void PlayAudioFeedback(bool isPositive, int burstLevel)
    {
        AudioClip clip = isPositive ? positiveChangeClip : negativeChangeClip;
        if (clip == null)
        {
            return;
        }

        float now = Time.unscaledTime;
        // A dropped sound does not update _lastAudioTime, so the interval counts from the last
        // sound actually played.
        if (now - _lastAudioTime < minAudioInterval)
        {
            return;
        }

        _lastAudioTime = now;

        float burstProgress = isPositive ? Mathf.Max(0f, burstLevel - 1) : 0f;
        float pitch = Mathf.Min(maxAudioPitch, audioPitch + positiveBurstPitchStep * burstProgress);
        ResolveAudioSource();

        if (audioSource != null)
        {
            audioSource.pitch = pitch;
            audioSource.PlayOneShot(clip, audioVolume);
            return;
        }

        MMSfxEvent.Trigger(clip, null, audioVolume, pitch);
    }

    /// <summary>
    /// Takes an AudioSource on this GameObject only when none is assigned; it is called again
    /// before each sound.
    /// </summary>
    private void ResolveAudioSource()
    {
        if (audioSource == null)
        {
            audioSource = GetComponent<AudioSource>();
        }
    }

    /// <summary>
    /// A configured value of 1 or less is replaced by 1.16, so a positive pulse always grows the
    /// counter.
    /// </summary>
    private float GetPositivePulseScale()
    {
        return positivePulseScale > 1f ? positivePulseScale : 1.16f;
    }

    /// <summary>
    /// Maps the point playerOriginYOffset above the first player into flyout-canvas space. Without
    /// a player or usable camera, or if mapping fails, it starts 120 units below the counter. The
    /// resolved camera is cached in _worldCamera for the next call.
    /// </summary>
    private Vector2 GetPlayerOriginLocalPosition(RectTransform fallbackTarget)
    {
        Transform player = GetPlayerTransform();
        _worldCamera = ResolveWorldCamera(player);
        if (player == null || _worldCamera == null)
        {
            return GetLocalPosition(fallbackTarget) + Vector2.down * 120f;
        }

        Vector3 worldPosition = player.position + Vector3.up * playerOriginYOffset;
        Vector2 screenPoint = _worldCamera.WorldToScreenPoint(worldPosition);
        // The flyout canvas follows the render mode of its root canvas, so that root's camera is
        // used here.
        if (RectTransformUtility.ScreenPointToLocalPointInRectangle(_flyoutCanvasRect, screenPoint, GetFlyoutCamera(), out Vector2 local))
        {
            return local;
        }

        return GetLocalPosition(fallbackTarget) + Vector2.down * 120f;
    }

    /// <summary>
    /// Only the first registered player is used; null when there is no LevelManager or no player.
    /// </summary>
    private Transform GetPlayerTransform()
    {
        if (LevelManager.Instance == null || LevelManager.Instance.Players == null || LevelManager.Instance.Players.Count == 0)
        {
            return null;
        }

        return LevelManager.Instance.Players[0] != null ? LevelManager.Instance.Players[0].transform : null;
    }

    /// <summary>
    /// Uses the centre of the rect rather than its pivot. If mapping fails it returns
    /// anchoredPosition, which is in the counter's parent space.
    /// </summary>
    private Vector2 GetLocalPosition(RectTransform target)
    {
        Vector3 worldPosition = target.TransformPoint(target.rect.center);
        // The counter lives on the parent canvas, whose camera (_uiCamera) is used to reach screen
        // space. The point is then mapped into the flyout canvas.
        Vector2 screenPoint = RectTransformUtility.WorldToScreenPoint(_uiCamera, worldPosition);
        if (RectTransformUtility.ScreenPointToLocalPointInRectangle(_flyoutCanvasRect, screenPoint, GetFlyoutCamera(), out Vector2 local))
        {
            return local;
        }

        return target.anchoredPosition;
    }

    /// <summary>
    /// Null for an overlay root, as RectTransformUtility expects, and also null before the overlay
    /// canvas exists.
    /// </summary>
    private Camera GetFlyoutCamera()
    {
        Canvas root = _flyoutCanvas != null ? _flyoutCanvas.rootCanvas : null;
        return root == null || root.renderMode == RenderMode.ScreenSpaceOverlay ? null : root.worldCamera;
    }

    /// <summary>
    /// Each pulse cancels the previous one and restarts from the stored base scale, so rapid pulses
    /// never compound. It scales up with easeOutBack, then back down on completion, both on
    /// unscaled time.
    /// </summary>
    private void PulseCounter(RectTransform targetRoot, float scaleMultiplier)
    {
        if (!_baseScales.ContainsKey(targetRoot))
        {
            _baseScales[targetRoot] = targetRoot.localScale;
        }

        Vector3 baseScale = _baseScales[targetRoot];
        LeanTween.cancel(targetRoot.gameObject);
        targetRoot.localScale = baseScale;
        LeanTween.scale(targetRoot.gameObject, baseScale * scaleMultiplier, pulseInDuration)
            .setEase(LeanTweenType.easeOutBack)
            .setIgnoreTimeScale(true)
            .setOnComplete(() =>
            {
                LeanTween.scale(targetRoot.gameObject, baseScale, pulseOutDuration)
                    .setEase(LeanTweenType.easeOutQuad)
                    .setIgnoreTimeScale(true);
            });
    }

    /// <summary>
    /// A new flash stops the running one and restarts from flashColor, fading back to the stored
    /// base colour rather than to a mid-flash colour.
    /// </summary>
    private void FlashCounterColor(TMP_Text targetText, Color flashColor)
    {
        if (!_baseColors.ContainsKey(targetText))
        {
            _baseColors[targetText] = targetText.color;
        }

        if (_colorRoutines.TryGetValue(targetText, out Coroutine runningRoutine) && runningRoutine != null)
        {
            StopCoroutine(runningRoutine);
        }

        _colorRoutines[targetText] = StartCoroutine(FlashCounterColorRoutine(targetText, flashColor));
    }

    /// <summary>
    /// The target value comes from MoneyHandler, falling back to parsing the displayed text. The
    /// tween starts at target minus delta: with 1,250 reported and a batch of +50 it counts 1,200
    /// to 1,250. When neither source yields a value, the text is left unchanged.
    /// </summary>
    private void AnimateCounterValue(TMP_Text targetText, int delta, bool isOrc)
    {
        if (!animateCounterValue || targetText == null || delta == 0)
        {
            return;
        }

        if (!TryGetAuthoritativeValue(isOrc, out int targetValue) && !TryParseCounterValue(targetText.text, out targetValue))
        {
            return;
        }

        StopCounterTween(targetText);

        int startValue = MoneyAmountUtility.Clamp((double)targetValue - delta);
        float duration = GetCounterTweenDuration(delta);
        _counterTweenRoutines[targetText] = StartCoroutine(AnimateCounterValueRoutine(targetText, startValue, targetValue, duration));
    }

    /// <summary>
    /// Stops the tween without writing a final number, so the text keeps whatever value it last
    /// showed.
    /// </summary>
    public void CancelCounterTween(bool isOrc)
    {
        TMP_Text targetText = isOrc ? _orcCoinText : _coinText;
        if (targetText == null)
        {
            return;
        }

        StopCounterTween(targetText);
    }

    private void StopCounterTween(TMP_Text targetText)
    {
        if (_counterTweenRoutines.TryGetValue(targetText, out Coroutine runningRoutine) && runningRoutine != null)
        {
            StopCoroutine(runningRoutine);
            _counterTweenRoutines[targetText] = null;
        }
    }

    /// <summary>
    /// False when there is no MoneyHandler instance; otherwise the handler's own Try result is
    /// returned.
    /// </summary>
    private static bool TryGetAuthoritativeValue(bool isOrc, out int value)
    {
        value = 0;

        MoneyHandler moneyHandler = MoneyHandler.instance;
        if (moneyHandler == null)
        {
            return false;
        }

        return isOrc
            ? moneyHandler.TryGetOrcCoinsQuantity(out value)
            : moneyHandler.TryGetCoinsQuantity(out value);
    }

    /// <summary>
    /// Defaults 0.35, 1.15 and 1000: a change of 9 gives log10(10)/log10(1001) ≈ 0.333 and about
    /// 0.62 s, a change of 1 about 0.43 s, and 1000 or more the full 1.15 s. The long cast keeps
    /// Math.Abs valid for int.MinValue.
    /// </summary>
    private float GetCounterTweenDuration(int delta)
    {
        float baseDuration = Mathf.Max(0.01f, counterTweenDuration);
        float maxDuration = Mathf.Max(baseDuration, counterTweenMaxDuration);
        float maxAmount = Mathf.Max(1, counterTweenAmountForMaxDuration);
        float amountRatio = Mathf.Clamp01(Mathf.Log10(Math.Abs((long)delta) + 1f) / Mathf.Log10(maxAmount + 1f));
        return Mathf.Lerp(baseDuration, maxDuration, amountRatio);
    }

    /// <summary>
    /// Runs on unscaled time, writes the exact target at the end and clears its handle so
    /// StopCounterTween finds nothing to stop.
    /// </summary>
    private IEnumerator AnimateCounterValueRoutine(TMP_Text targetText, int startValue, int targetValue, float duration)
    {
        float elapsed = 0f;
        while (elapsed < duration)
        {
            elapsed += Time.unscaledDeltaTime;
            float progress = EaseOutCubic(elapsed / Mathf.Max(0.01f, duration));
            int currentValue = MoneyAmountUtility.Interpolate(startValue, targetValue, progress);
            targetText.text = FormatCounterValue(currentValue);
            yield return null;
        }

        targetText.text = FormatCounterValue(targetValue);
        _counterTweenRoutines[targetText] = null;
    }

    private static bool TryParseCounterValue(string text, out int value)
    {
        // AllowThousands alone permits commas but no sign or surrounding spaces, so "1,250" parses
        // while "-5" fails.
        const NumberStyles counterNumberStyle = NumberStyles.AllowThousands;
        return int.TryParse(text, counterNumberStyle, CultureInfo.InvariantCulture, out value);
    }

    /// <summary>
    /// Invariant N0 writes 1234567 as "1,234,567", the same form TryParseCounterValue reads back.
    /// </summary>
    private static string FormatCounterValue(int value)
    {
        return value.ToString("N0", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Creates the overlay once, as the last child of the parent canvas or, when none was found
    /// yet, of this transform. It is stretched to fill its parent with a centred pivot.
    /// </summary>
    private void EnsureFlyoutCanvas()
    {
        if (_flyoutCanvas != null && _flyoutCanvasRect != null)
        {
            _flyoutCanvas.sortingOrder = flyoutSortingOrder;
            return;
        }

        GameObject canvasObject = new GameObject("MoneyFeedbackOverlayCanvas", typeof(RectTransform), typeof(Canvas));
        canvasObject.transform.SetParent(_canvas != null ? _canvas.transform : transform, false);
        canvasObject.transform.SetAsLastSibling();

        _flyoutCanvas = canvasObject.GetComponent<Canvas>();
        _flyoutCanvas.renderMode = RenderMode.ScreenSpaceOverlay;
        _flyoutCanvas.overrideSorting = true;
        _flyoutCanvas.sortingOrder = flyoutSortingOrder;
        _flyoutCanvas.targetDisplay = _canvas != null ? _canvas.targetDisplay : 0;
        _flyoutCanvasRect = canvasObject.transform as RectTransform;
        _flyoutCanvasRect.anchorMin = Vector2.zero;
        _flyoutCanvasRect.anchorMax = Vector2.one;
        _flyoutCanvasRect.pivot = new Vector2(0.5f, 0.5f);
        _flyoutCanvasRect.offsetMin = Vector2.zero;
        _flyoutCanvasRect.offsetMax = Vector2.zero;
    }

    /// <summary>
    /// Order of preference: the override, the cached camera, Camera.main, then the best-scoring
    /// usable camera. Returns null when no camera qualifies.
    /// </summary>
    private Camera ResolveWorldCamera(Transform player)
    {
        if (IsUsableWorldCamera(worldCameraOverride, player))
        {
            return worldCameraOverride;
        }

        if (IsUsableWorldCamera(_worldCamera, player))
        {
            return _worldCamera;
        }

        Camera mainCamera = Camera.main;
        if (IsUsableWorldCamera(mainCamera, player))
        {
            return mainCamera;
        }

        Camera[] cameras = Camera.allCameras;
        Camera bestCamera = null;
        int bestScore = int.MinValue;

        for (int i = 0; i < cameras.Length; i++)
        {
            Camera candidate = cameras[i];
            if (!IsUsableWorldCamera(candidate, player))
            {
                continue;
            }

            int score = ScoreWorldCamera(candidate, player);
            if (score > bestScore)
            {
                bestScore = score;
                bestCamera = candidate;
            }
        }

        return bestCamera;
    }

    /// <summary>
    /// Rejects the UI camera and any name containing "ui" or "mini", in any case. With a player,
    /// the camera must also have the point in front of it and within a quarter-viewport margin
    /// outside the screen; without a player, any active camera passes.
    /// </summary>
    private bool IsUsableWorldCamera(Camera candidate, Transform player)
    {
        if (candidate == null || !candidate.isActiveAndEnabled || candidate == _uiCamera)
        {
            return false;
        }

        string cameraName = candidate.name.ToLowerInvariant();
        if (cameraName.Contains("ui") || cameraName.Contains("mini"))
        {
            return false;
        }

        if (player == null)
        {
            return true;
        }

        Vector3 viewport = candidate.WorldToViewportPoint(player.position + Vector3.up * playerOriginYOffset);
        return viewport.z > 0f && viewport.x > -0.25f && viewport.x < 1.25f && viewport.y > -0.25f && viewport.y < 1.25f;
    }

    /// <summary>
    /// Example: depth -1, tagged MainCamera, with a CinemachineBrain and the player at viewport
    /// (0.8, 0.5) gives -1+100+50-6 = 143. A name containing "main" adds 25 more. The brain is
    /// looked up by type name string.
    /// </summary>
    private int ScoreWorldCamera(Camera candidate, Transform player)
    {
        int score = Mathf.RoundToInt(candidate.depth);
        if (candidate.CompareTag("MainCamera"))
        {
            score += 100;
        }

        if (candidate.name.ToLowerInvariant().Contains("main"))
        {
            score += 25;
        }

        if (candidate.GetComponent("CinemachineBrain") != null)
        {
            score += 50;
        }

        if (player != null)
        {
            Vector3 viewport = candidate.WorldToViewportPoint(player.position + Vector3.up * playerOriginYOffset);
            float centerDistance = Vector2.Distance(new Vector2(viewport.x, viewport.y), new Vector2(0.5f, 0.5f));
            score -= Mathf.RoundToInt(centerDistance * 20f);
        }

        return score;
    }

    /// <summary>
    /// Jumps straight to the flash colour, then eases back over colorFlashDuration on unscaled
    /// time.
    /// </summary>
    private IEnumerator FlashCounterColorRoutine(TMP_Text targetText, Color flashColor)
    {
        Color baseColor = _baseColors[targetText];
        targetText.color = flashColor;

        float elapsed = 0f;
        while (elapsed < colorFlashDuration)
        {
            elapsed += Time.unscaledDeltaTime;
            float progress = Mathf.Clamp01(elapsed / Mathf.Max(0.01f, colorFlashDuration));
            targetText.color = Color.Lerp(flashColor, baseColor, EaseOutCubic(progress));
            yield return null;
        }

        targetText.color = baseColor;
        _colorRoutines[targetText] = null;
    }

    /// <summary>
    /// Fills the queue up to flyoutPoolSize; does nothing without the overlay canvas.
    /// </summary>
    private void WarmPool()
    {
        if (_flyoutCanvasRect == null)
        {
            return;
        }

        while (_flyoutPool.Count < flyoutPoolSize)
        {
            _flyoutPool.Enqueue(CreateFlyout());
        }
    }

    /// <summary>
    /// An empty pool creates a new flyout, and every returned flyout is enqueued, so the pool can
    /// grow beyond flyoutPoolSize. The style is copied from the counter text on each use.
    /// </summary>
    private MoneyDeltaFlyout GetFlyout(TMP_Text sourceText)
    {
        MoneyDeltaFlyout flyout = _flyoutPool.Count > 0 ? _flyoutPool.Dequeue() : CreateFlyout();
        flyout.ApplyTextStyle(sourceText, flyoutFontSize);
        return flyout;
    }

    /// <summary>
    /// Created inactive under the overlay with centred anchors and pivot, at a fixed 160 by 48
    /// size.
    /// </summary>
    private MoneyDeltaFlyout CreateFlyout()
    {
        GameObject flyoutObject = new GameObject(
            "MoneyDeltaFlyout",
            typeof(RectTransform),
            typeof(CanvasGroup),
            typeof(TextMeshProUGUI),
            typeof(MoneyDeltaFlyout));

        RectTransform rectTransform = flyoutObject.transform as RectTransform;
        rectTransform.SetParent(_flyoutCanvasRect, false);
        rectTransform.anchorMin = new Vector2(0.5f, 0.5f);
        rectTransform.anchorMax = new Vector2(0.5f, 0.5f);
        rectTransform.pivot = new Vector2(0.5f, 0.5f);
        rectTransform.sizeDelta = new Vector2(160f, 48f);

        MoneyDeltaFlyout flyout = flyoutObject.GetComponent<MoneyDeltaFlyout>();
        flyoutObject.SetActive(false);
        return flyout;
    }

    /// <summary>
    /// Deactivates before enqueueing so pooled flyouts stay hidden until reused.
    /// </summary>
    private void ReturnFlyout(MoneyDeltaFlyout flyout)
    {
        flyout.gameObject.SetActive(false);
        _flyoutPool.Enqueue(flyout);
    }

    /// <summary>
    /// Input is clamped to 0..1; t=0.5 gives 1-0.125 = 0.875, so most of the change happens early.
    /// </summary>
    private static float EaseOutCubic(float t)
    {
        t = Mathf.Clamp01(t);
        return 1f - Mathf.Pow(1f - t, 3f);
    }
}
