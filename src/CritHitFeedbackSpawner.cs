/*
 * Plays the sound and visuals of a critical hit at a world position through one persistent spawner
 * reached via Instance. Play first requests the crit sound, then tries a particle burst prefab
 * that is either assigned or loaded once from Resources. If no prefab is available it builds a
 * particle system in code and then draws a short screen-space flash on an overlay canvas it
 * creates on first use. Each Resources load is attempted at most once, and the outcome, including
 * a miss, is kept in fields. The camera used to place the flash is cached and is looked up again
 * only when it stops being usable.
 */
using System.Collections;
using MoreMountains.Feedbacks;
using MoreMountains.Tools;
using UnityEngine;
using UnityEngine.UI;

public class CritHitFeedbackSpawner : MonoBehaviour
{
    /// <summary>
    /// Paths are relative to a Resources folder and are passed to Resources.Load without a file
    /// extension.
    /// </summary>
    private const string DefaultCritClipResourcePath = "Audio/[NA_SFX]CritHit";
    private const string DefaultCritBurstResourcePath = "Feedback/CriticalHitBurst";

    [Header("Particles")]
    [SerializeField] private ParticleSystem critParticlePrefab;
    [Tooltip("Offset from the confirmed hit position for the authored pixel-art burst.")]
    [SerializeField] private float authoredBurstYOffset = 0.1f;
    [SerializeField] private float particleYOffset = 0.6f;
    [SerializeField] private float fallbackParticleLifetime = 0.35f;
    [SerializeField] private int fallbackParticleCount = 12;
    [SerializeField] private Color fallbackParticleColor = new Color(1f, 0.86f, 0.18f, 1f);
    /// <summary>
    /// Applied to the renderer of every spawned particle system, whether prefab or code-built.
    /// </summary>
    [SerializeField] private int particleSortingOrder = 32755;

    [Header("Audio")]
    [Tooltip("Plays on every critical hit in the game. Falls back to the clip in Resources when left empty.")]
    [SerializeField] private AudioClip critClip;
    [Tooltip("Logs every crit sound request, so a crit that plays no audio can be told apart from a crit that never fired.")]
    [SerializeField] private bool debugLogCritSound;
    [Range(0f, 1f)]
    [SerializeField] private float critVolume = 0.9f;

    [Header("Flash")]
    [SerializeField] private bool playFlash = true;
    [SerializeField] private int flashSortingOrder = 32754;
    [SerializeField] private Color flashColor = new Color(1f, 0.95f, 0.45f, 0.55f);
    [SerializeField] private float flashDuration = 0.16f;
    [SerializeField] private Vector2 flashSize = new Vector2(86f, 86f);
    [SerializeField] private float flashScaleMultiplier = 1.45f;
    [SerializeField] private float flashWorldYOffset = 0.75f;

    /// <summary>
    /// Shared by the Instance getter, Awake and OnDestroy, and holds the one spawner kept across
    /// scene loads.
    /// </summary>
    private static CritHitFeedbackSpawner _instance;
    /// <summary>
    /// Set in OnApplicationQuit so that Instance returns null during shutdown instead of creating a
    /// new GameObject while the scene is torn down.
    /// </summary>
    private static bool _applicationQuitting;
    /// <summary>
    /// Each flag guards one Resources.Load, so a missing asset is looked up only once per spawner.
    /// </summary>
    private bool _critClipLoadAttempted;
    private bool _critBurstLoadAttempted;
    private int _critSoundPlayCount;
    private Canvas _flashCanvas;
    private RectTransform _flashCanvasRect;
    private Camera _worldCamera;

    /// <summary>
    /// Resolves in order: the cached field, any spawner already in the loaded scenes, then a new
    /// GameObject. AddComponent runs Awake at once, which registers the new component before the
    /// getter assigns it.
    /// </summary>
    public static CritHitFeedbackSpawner Instance
    {
        get
        {
            if (_applicationQuitting)
            {
                return null;
            }

            if (_instance == null)
            {
                _instance = FindObjectOfType<CritHitFeedbackSpawner>();
            }

            if (_instance == null)
            {
                var go = new GameObject("CritHitFeedbackSpawner");
                _instance = go.AddComponent<CritHitFeedbackSpawner>();
            }

            return _instance;
        }
    }

    private void Awake()
    {
        // A second spawner, for example one placed in a later scene, destroys its whole GameObject
        // so only the first registered instance survives.
        if (_instance != null && _instance != this)
        {
            Destroy(gameObject);
            return;
        }

        _instance = this;
        // DontDestroyOnLoad works only on root objects, so the spawner is detached from any parent
        // first.
        transform.SetParent(null);
        DontDestroyOnLoad(gameObject);
    }

    private void OnApplicationQuit()
    {
        _applicationQuitting = true;
    }

    private void OnDestroy()
    {
        // Only the registered instance clears the field, so a destroyed duplicate cannot wipe the
        // live one.
        if (_instance == this)
        {
            _instance = null;
        }
    }

    public void Play(Vector3 worldPosition)
    {
        // The sound and the visual are independent: a visual failure must
        // never silence the crit sound, and a sound failure must not cost
        // the visual.
        PlayCritSound(worldPosition);

        try
        {
            // A played burst returns here, so the flash below runs only when no burst prefab was
            // available or this block threw.
            if (TryPlayAuthoredBurst(worldPosition))
            {
                return;
            }

            PlayParticles(worldPosition + Vector3.up * particleYOffset);
        }
        catch (System.Exception exception)
        {
            Debug.LogException(exception, this);
        }

        if (!playFlash)
        {
            return;
        }

        try
        {
            PlayFlash(worldPosition + Vector3.up * flashWorldYOffset);
        }
        catch (System.Exception exception)
        {
            Debug.LogException(exception, this);
        }
    }

    private bool TryPlayAuthoredBurst(Vector3 worldPosition)
    {
        // After a miss, the flag stops later crits from calling Resources.Load again, and Play
        // falls through to the code-built particles.
        if (critParticlePrefab == null && !_critBurstLoadAttempted)
        {
            _critBurstLoadAttempted = true;
            critParticlePrefab = Resources.Load<ParticleSystem>(DefaultCritBurstResourcePath);
        }
        if (critParticlePrefab == null)
        {
            return false;
        }

        var instance = Instantiate(
            critParticlePrefab,
            worldPosition + Vector3.up * authoredBurstYOffset,
            Quaternion.identity);
        var particleRenderer = instance.GetComponent<ParticleSystemRenderer>();
        if (particleRenderer != null)
        {
            particleRenderer.sortingOrder = particleSortingOrder;
        }

        instance.Play(true);
        // The delay covers the emit duration plus the longest particle lifetime plus a 0.1 s
        // margin. For example, duration 0.5 and start lifetime up to 0.4 destroy the clone after
        // 1.0 s.
        Destroy(instance.gameObject, instance.main.duration + instance.main.startLifetime.constantMax + 0.1f);
        return true;
    }

    private void PlayCritSound(Vector3 worldPosition)
    {
        if (critClip == null)
        {
            // Resources.Load on every crit is wasteful; the result is cached,
            // including the miss.
            if (_critClipLoadAttempted)
            {
                return;
            }

            _critClipLoadAttempted = true;
            critClip = Resources.Load<AudioClip>(DefaultCritClipResourcePath);
            if (critClip == null)
            {
                Debug.LogWarning(
                    $"[CritHitFeedbackSpawner] No crit clip assigned and none found at Resources/{DefaultCritClipResourcePath}.",
                    this);
                return;
            }
        }

        // Counts only requests that reach a clip, so the number in the debug log matches the
        // sounds passed on for playback.
        _critSoundPlayCount++;
        if (debugLogCritSound)
        {
            Debug.Log(
                $"[CritHitFeedbackSpawner] Crit sound #{_critSoundPlayCount}. clip='{critClip.name}', " +
                $"volume={critVolume:0.##}, soundManager={MMSoundManager.HasInstance}, position={worldPosition}.",
                this);
        }

        // The clip, position and volume are handed to GameplaySfx.PlayAt, which performs the
        // playback.
        GallaTix.GarsaTo.Audio.GameplaySfx.PlayAt(critClip, worldPosition, critVolume);
    }

    private void PlayParticles(Vector3 worldPosition)
    {
        ParticleSystem instance = critParticlePrefab != null
            ? Instantiate(critParticlePrefab, worldPosition, Quaternion.identity)
            : CreateFallbackParticles(worldPosition);

        if (instance == null)
        {
            return;
        }

        var particleRenderer = instance.GetComponent<ParticleSystemRenderer>();
        if (particleRenderer != null)
        {
            particleRenderer.sortingOrder = particleSortingOrder;
        }

        instance.Play(true);
        float lifetime = instance.main.duration + instance.main.startLifetime.constantMax + 0.1f;
        // With the fallback defaults, 0.08 s duration plus 0.35 s lifetime plus 0.1 gives 0.53 s;
        // Max keeps the delay at least 0.1 s.
        Destroy(instance.gameObject, Mathf.Max(0.1f, lifetime));
    }

    private ParticleSystem CreateFallbackParticles(Vector3 worldPosition)
    {
        var go = new GameObject("CritHitFallbackParticles");
        go.transform.position = worldPosition;
        var particles = go.AddComponent<ParticleSystem>();
        // Stopped and cleared first because the main module's duration cannot be changed while the
        // system is playing, and a newly added system may already be playing.
        particles.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

        var main = particles.main;
        main.duration = 0.08f;
        main.playOnAwake = false;
        main.loop = false;
        main.startLifetime = fallbackParticleLifetime;
        main.startSpeed = 2.6f;
        main.startSize = 0.08f;
        main.startColor = fallbackParticleColor;
        // World simulation space keeps emitted particles where they spawned instead of following
        // the emitter's transform.
        main.simulationSpace = ParticleSystemSimulationSpace.World;

        var emission = particles.emission;
        emission.rateOverTime = 0f;
        emission.SetBursts(new[]
        {
            new ParticleSystem.Burst(0f, (short)Mathf.Max(1, fallbackParticleCount))
        });

        var shape = particles.shape;
        shape.shapeType = ParticleSystemShapeType.Circle;
        shape.radius = 0.18f;
        shape.arc = 360f;

        var colorOverLifetime = particles.colorOverLifetime;
        colorOverLifetime.enabled = true;
        var gradient = new Gradient();
        // The color stays constant while alpha fades from 1 at birth to 0 at the end of each
        // particle's lifetime.
        gradient.SetKeys(
            new[]
            {
                new GradientColorKey(fallbackParticleColor, 0f),
                new GradientColorKey(fallbackParticleColor, 1f)
            },
            new[]
            {
                new GradientAlphaKey(1f, 0f),
                new GradientAlphaKey(0f, 1f)
            });
        colorOverLifetime.color = gradient;

        return particles;
    }

    private void PlayFlash(Vector3 worldPosition)
    {
        EnsureFlashCanvas();
        Camera sourceCamera = ResolveWorldCamera();
        // Without a usable camera or canvas the hit cannot be mapped to the screen, so the flash
        // is skipped.
        if (sourceCamera == null || _flashCanvasRect == null)
        {
            return;
        }

        Vector2 screenPosition = sourceCamera.WorldToScreenPoint(worldPosition);
        if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(
            _flashCanvasRect,
            screenPosition,
            null,
            out Vector2 localPosition))
        {
            return;
        }

        var flashObject = new GameObject(
            "CritHitFlash",
            typeof(RectTransform),
            typeof(CanvasGroup),
            typeof(Image));

        var rectTransform = flashObject.transform as RectTransform;
        rectTransform.SetParent(_flashCanvasRect, false);
        rectTransform.anchorMin = new Vector2(0.5f, 0.5f);
        rectTransform.anchorMax = new Vector2(0.5f, 0.5f);
        rectTransform.pivot = new Vector2(0.5f, 0.5f);
        rectTransform.sizeDelta = flashSize;
        rectTransform.anchoredPosition = localPosition;

        var image = flashObject.GetComponent<Image>();
        image.color = flashColor;
        image.raycastTarget = false;

        // The coroutine runs on the spawner itself, which persists across scene loads, so a scene
        // change does not cut the flash off.
        StartCoroutine(FlashRoutine(flashObject, rectTransform, flashObject.GetComponent<CanvasGroup>()));
    }

    private IEnumerator FlashRoutine(GameObject flashObject, RectTransform rectTransform, CanvasGroup canvasGroup)
    {
        float elapsed = 0f;
        // Guards against a zero or negative duration causing a division by zero below.
        float safeDuration = Mathf.Max(0.01f, flashDuration);

        while (elapsed < safeDuration)
        {
            // Unscaled time keeps the flash animating and ending even when Time.timeScale is 0.
            elapsed += Time.unscaledDeltaTime;
            float normalizedTime = Mathf.Clamp01(elapsed / safeDuration);
            // Ease-out cubic: at half the duration easedTime is 0.875, which gives scale 0.65 +
            // 0.8 * 0.875 = 1.35 with the default multiplier and alpha 0.125.
            float easedTime = 1f - Mathf.Pow(1f - normalizedTime, 3f);

            rectTransform.localScale = Vector3.one * Mathf.Lerp(0.65f, flashScaleMultiplier, easedTime);
            canvasGroup.alpha = Mathf.Lerp(1f, 0f, easedTime);
            yield return null;
        }

        Destroy(flashObject);
    }

    private void EnsureFlashCanvas()
    {
        if (_flashCanvas != null && _flashCanvasRect != null)
        {
            // Reapplied on each call so that a change to flashSortingOrder takes effect on the
            // existing canvas.
            _flashCanvas.sortingOrder = flashSortingOrder;
            return;
        }

        var canvasObject = new GameObject(
            "CritHitFeedbackCanvas",
            typeof(RectTransform),
            typeof(Canvas));
        // Parented under the spawner so the canvas shares its DontDestroyOnLoad lifetime.
        canvasObject.transform.SetParent(transform, false);

        _flashCanvas = canvasObject.GetComponent<Canvas>();
        _flashCanvas.renderMode = RenderMode.ScreenSpaceOverlay;
        _flashCanvas.overrideSorting = true;
        _flashCanvas.sortingOrder = flashSortingOrder;

        _flashCanvasRect = canvasObject.transform as RectTransform;
        // Stretched to fill the screen, so a flash's anchored position is measured from the screen
        // centre.
        _flashCanvasRect.anchorMin = Vector2.zero;
        _flashCanvasRect.anchorMax = Vector2.one;
        _flashCanvasRect.pivot = new Vector2(0.5f, 0.5f);
        _flashCanvasRect.offsetMin = Vector2.zero;
        _flashCanvasRect.offsetMax = Vector2.zero;
    }

    private Camera ResolveWorldCamera()
    {
        if (IsUsableWorldCamera(_worldCamera))
        {
            return _worldCamera;
        }

        if (IsUsableWorldCamera(Camera.main))
        {
            // Camera.main is checked again on each call, and the result is cached only when it is
            // usable.
            _worldCamera = Camera.main;
            return _worldCamera;
        }

        Camera[] cameras = Camera.allCameras;
        for (int i = 0; i < cameras.Length; i++)
        {
            if (IsUsableWorldCamera(cameras[i]))
            {
                _worldCamera = cameras[i];
                return _worldCamera;
            }
        }

        return null;
    }

    private static bool IsUsableWorldCamera(Camera candidate)
    {
        if (candidate == null || !candidate.isActiveAndEnabled)
        {
            return false;
        }

        // Cameras whose lowercased name contains "ui" or "mini" are rejected even when active, for
        // example "UICamera" or "MiniMapCamera".
        string candidateName = candidate.name.ToLowerInvariant();
        return !candidateName.Contains("ui") && !candidateName.Contains("mini");
    }
}
