/*
 * Recolors a SpriteRenderer with an HSV color built from a hue plus fixed saturation and value,
 * either once or over time in a coroutine. The renderer's first color is captured in Reset or
 * Awake and serialized, and only its alpha is reused, unless preserveCurrentAlpha keeps the
 * renderer's present alpha. Animation maps elapsed time to a hue between two endpoints using one
 * of five modes, with optional looping and ping-pong. RandomStep keeps its own state between
 * frames. Starting a new animation stops the previous one, and disabling the component stops all
 * animation.
 */
using System.Collections;
using UnityEngine;

public class SpriteHueShift : MonoBehaviour
{
    public enum HueAnimationMode
    {
        Linear,
        Sine,
        Cosine,
        Noise,
        RandomStep
    }

    [Header("Hue Settings")]
    [Range(0f, 1f)]
    [SerializeField] private float hue;
    [Range(0f, 1f)]
    [SerializeField] private float saturation = 1f;
    [Range(0f, 1f)]
    [SerializeField] private float value = 1f;
    [SerializeField] private bool preserveCurrentAlpha;

    [Header("Animation")]
    [SerializeField] private bool animateOnStart;
    [SerializeField] private HueAnimationMode animationMode = HueAnimationMode.Linear;
    [Range(0f, 1f)]
    [SerializeField] private float fromHue;
    [Range(0f, 1f)]
    [SerializeField] private float toHue = 1f;
    [SerializeField] private float duration = 2f;
    [SerializeField] private bool loop;
    [SerializeField] private bool pingPong;
    [SerializeField] private float noiseSeed;
    [SerializeField] private bool randomizeNoiseSeedPerInstance = true;
    [SerializeField] private float randomStepSmoothing = 12f;

    [Header("Target")]
    [Tooltip("SpriteRenderer to shift. Leave empty to use one on this GameObject.")]
    [SerializeField] private SpriteRenderer spriteRenderer;
    /// <summary>
    /// Serialized so a color captured by Reset in the editor carries into play mode, and Awake does
    /// not recapture an already shifted color.
    /// </summary>
    [SerializeField, HideInInspector] private bool originalColorCaptured;
    [SerializeField, HideInInspector] private Color originalColor = Color.white;

    private Coroutine animationCoroutine;
    /// <summary>
    /// Offsets the Perlin sample row so instances sharing a noiseSeed can still differ.
    /// </summary>
    private float runtimeNoiseSeed;
    /// <summary>
    /// RandomStep state: the hue shown now, the hue it moves toward, and the elapsed time at which
    /// a new target is drawn.
    /// </summary>
    private float randomStepCurrentHue;
    private float randomStepTargetHue;
    private float nextRandomStepTime;

    private void Reset()
    {
        spriteRenderer = GetComponent<SpriteRenderer>();
        CaptureOriginalColor();
    }

    private void Awake()
    {
        spriteRenderer = ResolveSpriteRenderer();
        if (!originalColorCaptured) CaptureOriginalColor();
        // Adds up to 1000 per instance, so seed 3 becomes some value from 3 to 1003.
        runtimeNoiseSeed = randomizeNoiseSeedPerInstance
            ? noiseSeed + Random.value * 1000f
            : noiseSeed;
    }

    private void Start()
    {
        // Without a renderer nothing is applied, not even the static hue.
        if (spriteRenderer == null) return;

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
        // The hue is clamped to 0 to 1 and stored; a running animation overwrites the color on the
        // next frame.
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
        SpriteRenderer spriteRenderer = ResolveSpriteRenderer();
        if (spriteRenderer == null) return;

        originalColor = spriteRenderer.color;
        originalColorCaptured = true;
    }

    private void ApplyHue(float h)
    {
        // The renderer is resolved on each call, so a component found on this GameObject is cached
        // back into the field.
        spriteRenderer = ResolveSpriteRenderer();
        if (spriteRenderer == null) return;

        spriteRenderer.color = GetShiftedColor(h, saturation, value);
    }

    private IEnumerator HueAnimation(float from, float to, float animDuration) 
    {
        float elapsed = 0f;
        // A floor of 0.001 s keeps zero or negative durations from dividing by zero.
        float safeDuration = Mathf.Max(0.001f, animDuration);
        // Ping-pong doubles the run: a duration of 2 gives 4 s, 2 s forward and 2 s back.
        float animationLength = pingPong ? safeDuration * 2f : safeDuration;
        randomStepCurrentHue = from;
        randomStepTargetHue = from;
        nextRandomStepTime = 0f;

        // With loop set, this never ends on its own; only StopAnimation, a new AnimateHue or
        // disabling stops it.
        while (loop || elapsed <= animationLength)
        {
            elapsed += Time.deltaTime;
            ApplyHue(EvaluateAnimatedHue(from, to, elapsed, safeDuration, Time.deltaTime));
            yield return null;
        }

        // After a finite Linear run the final endpoint is applied: the from hue for ping-pong,
        // otherwise the to hue.
        if (animationMode == HueAnimationMode.Linear && !loop)
        {
            ApplyHue(pingPong ? from : to);
        }
    }

    private float EvaluateAnimatedHue(float from, float to, float elapsed, float animDuration, float deltaTime)
    {
        float safeDuration = Mathf.Max(0.001f, animDuration);
        float animationLength = pingPong ? safeDuration * 2f : safeDuration;
        // Looping wraps elapsed into one cycle, so 5 s in a 4 s ping-pong cycle becomes 1 s;
        // otherwise elapsed is held at the end.
        float loopedElapsed = loop ? Mathf.Repeat(elapsed, animationLength) : Mathf.Min(elapsed, animationLength);
        float t = Mathf.Clamp01(loopedElapsed / safeDuration);

        // In the return half, t runs back from 1 to 0: 3 s into a 2 s leg gives t = 0.5.
        if (pingPong && loopedElapsed > safeDuration)
        {
            t = 1f - Mathf.Clamp01((loopedElapsed - safeDuration) / safeDuration);
        }

        switch (animationMode)
        {
            case HueAnimationMode.Sine:
                // Sine makes one full wave per leg, starting mid-range: t = 0.25 gives 1 and t =
                // 0.75 gives 0.
                t = Mathf.Sin(t * Mathf.PI * 2f) * 0.5f + 0.5f;
                break;
            case HueAnimationMode.Cosine:
                // Cosine starts and ends at the from hue and peaks at the to hue mid-leg: t = 0.5
                // gives 1.
                t = (1f - Mathf.Cos(t * Mathf.PI * 2f)) * 0.5f;
                break;
            case HueAnimationMode.Noise:
                // Noise ignores t, wrapping and ping-pong, and samples Perlin noise along the
                // unwrapped elapsed time, so the hue wanders rather than repeats.
                t = Mathf.PerlinNoise(runtimeNoiseSeed, elapsed / safeDuration);
                break;
            case HueAnimationMode.RandomStep:
                // RandomStep skips the lerp below and returns a hue directly.
                return EvaluateRandomStepHue(from, to, elapsed, safeDuration, deltaTime);
        }

        return Mathf.Lerp(from, to, t);
    }

    private float EvaluateRandomStepHue(float from, float to, float elapsed, float stepDuration, float deltaTime)
    {
        if (elapsed >= nextRandomStepTime)
        {
            // A new target is drawn once per duration, uniformly between the lower and higher
            // endpoint, so from and to may come in either order.
            randomStepTargetHue = Random.Range(Mathf.Min(from, to), Mathf.Max(from, to));
            nextRandomStepTime = elapsed + stepDuration;
        }

        float smoothing = Mathf.Max(0f, randomStepSmoothing);
        // The hue moves at most smoothing units per second toward the target, so 12 crosses the
        // full 0 to 1 range in about 0.08 s; zero or less jumps straight to the target.
        randomStepCurrentHue = smoothing <= 0f
            ? randomStepTargetHue
            : Mathf.MoveTowards(randomStepCurrentHue, randomStepTargetHue, smoothing * deltaTime);

        return randomStepCurrentHue;
    }

    private void OnDisable()
    {
        StopAllCoroutines();
        animationCoroutine = null;
    }

    private SpriteRenderer ResolveSpriteRenderer()
    {
        // Prefers the assigned renderer and falls back to one on this GameObject.
        return spriteRenderer != null ? spriteRenderer : GetComponent<SpriteRenderer>();
    }

    private Color GetShiftedColor(float h, float s, float v)
    {
        // Hue wraps rather than clamps, so 1.25 gives the same color as 0.25; saturation and value
        // are clamped.
        Color shiftedColor = Color.HSVToRGB(Mathf.Repeat(h, 1f), Mathf.Clamp01(s), Mathf.Clamp01(v));
        // Alpha comes from the renderer's current color when preserving it, otherwise from the
        // captured original.
        shiftedColor.a = preserveCurrentAlpha && spriteRenderer != null
            ? spriteRenderer.color.a
            : originalColor.a;
        return shiftedColor;
    }
}
