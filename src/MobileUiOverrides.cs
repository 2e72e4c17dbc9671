/*
 * Switches UI between mobile and non-mobile layouts: it toggles two object lists, applies
 * per-platform RectTransform settings, picks one variant per responsive group by aspect ratio and
 * pixel size, and on mobile reconfigures CanvasScalers. ApplyOverrides does all of it in Awake,
 * again one frame after Start when enabled, and again in Update whenever the screen size differs
 * from the size recorded at the last apply. Every branch keys off IsMobilePlatform.
 */
using UnityEngine;
using UnityEngine.UI;

public class MobileUiOverrides : MonoBehaviour
{
    [Header("Platform Testing")]
    [SerializeField] private bool forceMobileInEditor;

    [Header("GameObjects")]
    [SerializeField] private GameObject[] mobileOnlyObjects;
    [SerializeField] private GameObject[] nonMobileOnlyObjects;

    [Header("Canvas Scaler")]
    [SerializeField] private bool overrideCanvasScalerOnMobile;
    [SerializeField] private bool autoFindCanvasScalers = true;
    [SerializeField] private CanvasScaler[] canvasScalers;
    [SerializeField] private Vector2 mobileReferenceResolution = new Vector2(1080, 1920);
    [SerializeField] private CanvasScaler.ScreenMatchMode mobileScreenMatchMode = CanvasScaler.ScreenMatchMode.MatchWidthOrHeight;
    [SerializeField, Range(0f, 1f)] private float mobileMatchWidthOrHeight = 0.5f;
    [SerializeField] private bool useAdaptiveMatchWidthOrHeight;
    [SerializeField, Tooltip("Used when the screen is narrower than the reference aspect ratio. 0 = match width, 1 = match height."), Range(0f, 1f)] private float narrowScreenMatchWidthOrHeight;
    [SerializeField, Tooltip("Used when the screen is wider than the reference aspect ratio. 0 = match width, 1 = match height."), Range(0f, 1f)] private float wideScreenMatchWidthOrHeight = 1f;

    [Header("Rect Transform Overrides")]
    [SerializeField] private RectTransformOverride[] rectTransformOverrides;

    [Header("Resolution Aware Object Groups")]
    [SerializeField] private bool reapplyResponsiveGroupsAfterFirstFrame = true;
    [SerializeField] private bool reapplyWhenScreenSizeChanges = true;
    /// <summary>
    /// -1 can never equal a real screen size, so a check reports a change even before any apply has
    /// run.
    /// </summary>
    private int lastAppliedScreenWidth = -1;
    private int lastAppliedScreenHeight = -1;
    [SerializeField] private ResponsiveObjectGroup[] responsiveObjectGroups;

    private void Awake()
    {
        ApplyOverrides();
    }

    private void Start()
    {
        if (reapplyResponsiveGroupsAfterFirstFrame)
        {
            StartCoroutine(ReapplyOverridesAfterFirstFrame());
        }
    }

    private void Update()
    {
        if (reapplyWhenScreenSizeChanges && HasScreenSizeChanged())
        {
            ApplyOverrides();
        }
    }

    private System.Collections.IEnumerator ReapplyOverridesAfterFirstFrame()
    {
        // yield return null resumes on the next frame, so the second apply sees the screen size as
        // it stands after the first frame.
        yield return null;
        ApplyOverrides();
    }

    private bool IsMobilePlatform()
    {
        return false;
    }

    private void ApplyOverrides()
    {
        bool isMobile = IsMobilePlatform();

        // Later steps run after these list toggles, so a responsive variant that shares an object
        // with these lists decides that object's final active state.
        SetObjectsActive(mobileOnlyObjects, isMobile);
        SetObjectsActive(nonMobileOnlyObjects, !isMobile);
        ApplyRectTransformOverrides(isMobile);
        ApplyResponsiveObjectGroups(isMobile);

        if (isMobile && overrideCanvasScalerOnMobile)
        {
            ApplyCanvasScalerOverrides();
        }

        // Recording the size after applying means Update reapplies only on the next real change,
        // not every frame.
        lastAppliedScreenWidth = Screen.width;
        lastAppliedScreenHeight = Screen.height;
    }

    private bool HasScreenSizeChanged()
    {
        return Screen.width != lastAppliedScreenWidth || Screen.height != lastAppliedScreenHeight;
    }

    private void SetObjectsActive(GameObject[] objects, bool active)
    {
        if (objects == null)
        {
            return;
        }

        for (int i = 0; i < objects.Length; i++)
        {
            if (objects[i] != null)
            {
                objects[i].SetActive(active);
            }
        }
    }

    private void ApplyCanvasScalerOverrides()
    {
        CanvasScaler[] scalers = GetCanvasScalers();

        if (scalers == null)
        {
            return;
        }

        for (int i = 0; i < scalers.Length; i++)
        {
            CanvasScaler scaler = scalers[i];

            if (scaler == null)
            {
                continue;
            }

            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = mobileReferenceResolution;
            scaler.screenMatchMode = mobileScreenMatchMode;

            // The match weight only has meaning in MatchWidthOrHeight mode, so it is left
            // untouched for Expand or Shrink.
            if (mobileScreenMatchMode == CanvasScaler.ScreenMatchMode.MatchWidthOrHeight)
            {
                scaler.matchWidthOrHeight = GetMatchWidthOrHeight();
            }
        }
    }

    private CanvasScaler[] GetCanvasScalers()
    {
        // A non-empty explicit list wins. A null or empty list with auto-find off is returned as
        // is: null makes the caller stop, and empty gives no work. Otherwise every CanvasScaler
        // found, inactive ones included, is changed.
        if (canvasScalers != null && canvasScalers.Length > 0)
        {
            return canvasScalers;
        }

        if (!autoFindCanvasScalers)
        {
            return canvasScalers;
        }

        return FindObjectsOfType<CanvasScaler>(true);
    }

    private float GetMatchWidthOrHeight()
    {
        if (!useAdaptiveMatchWidthOrHeight)
        {
            return mobileMatchWidthOrHeight;
        }

        // Example: the default 1080x1920 gives a reference ratio of 0.5625; a 1080x2400 screen
        // (0.45) uses the narrow value, a 1536x2048 screen (0.75) the wide one, and an exact match
        // also takes the wide one. Max with 1 keeps a zero component from dividing by zero.
        float referenceAspectRatio = Mathf.Max(mobileReferenceResolution.x, 1f) / Mathf.Max(mobileReferenceResolution.y, 1f);
        float currentAspectRatio = GetCurrentAspectRatio();

        return currentAspectRatio < referenceAspectRatio ? narrowScreenMatchWidthOrHeight : wideScreenMatchWidthOrHeight;
    }

    private void ApplyRectTransformOverrides(bool isMobile)
    {
        if (rectTransformOverrides == null)
        {
            return;
        }

        for (int i = 0; i < rectTransformOverrides.Length; i++)
        {
            rectTransformOverrides[i]?.Apply(isMobile);
        }
    }

    private void ApplyResponsiveObjectGroups(bool isMobile)
    {
        if (responsiveObjectGroups == null)
        {
            return;
        }

        float aspectRatio = GetCurrentAspectRatio();
        // Dimensions are floored at 1, the same way as in the aspect ratio calculation.
        int screenWidth = Mathf.Max(Screen.width, 1);
        int screenHeight = Mathf.Max(Screen.height, 1);

        for (int i = 0; i < responsiveObjectGroups.Length; i++)
        {
            responsiveObjectGroups[i]?.Apply(aspectRatio, screenWidth, screenHeight, isMobile);
        }
    }

    private float GetCurrentAspectRatio()
    {
        // Flooring at 1 avoids dividing by zero when the screen reports a zero dimension.
        int screenWidth = Mathf.Max(Screen.width, 1);
        int screenHeight = Mathf.Max(Screen.height, 1);
        return (float)screenWidth / screenHeight;
    }

    [System.Serializable]
    private class RectTransformOverride
    {
        [SerializeField] private RectTransform target;

        [Header("Copy From Current Target")]
        [SerializeField] private bool copyCurrentToNonMobileSettings;
        [SerializeField] private bool copyCurrentToMobileSettings;

        [Header("Settings")]
        [SerializeField] private bool applyOnNonMobile;
        [SerializeField] private RectTransformSettings nonMobileSettings;
        [SerializeField] private RectTransformSettings mobileSettings;

        public void Apply(bool isMobile)
        {
            if (target == null)
            {
                return;
            }

            if (isMobile)
            {
                mobileSettings.ApplyTo(target);
                return;
            }

            if (applyOnNonMobile)
            {
                nonMobileSettings.ApplyTo(target);
            }
        }
    }

    [System.Serializable]
    private struct RectTransformSettings
    {
        public Vector2 anchorMin;
        public Vector2 anchorMax;
        public Vector2 anchoredPosition;
        public Vector2 sizeDelta;
        public Vector2 pivot;
        public Vector3 localScale;

        public static RectTransformSettings From(RectTransform target)
        {
            return new RectTransformSettings
            {
                anchorMin = target.anchorMin,
                anchorMax = target.anchorMax,
                anchoredPosition = target.anchoredPosition,
                sizeDelta = target.sizeDelta,
                pivot = target.pivot,
                localScale = target.localScale
            };
        }

        public void ApplyTo(RectTransform target)
        {
            // Anchors and pivot are written along with position and size, since anchoredPosition
            // and sizeDelta are interpreted relative to the anchors.
            target.anchorMin = anchorMin;
            target.anchorMax = anchorMax;
            target.anchoredPosition = anchoredPosition;
            target.sizeDelta = sizeDelta;
            target.pivot = pivot;
            // A zero scale, as in unset settings, is replaced by one so the element does not
            // collapse; the other fields are still applied as zero.
            target.localScale = localScale == Vector3.zero ? Vector3.one : localScale;
        }
    }

    [System.Serializable]
    private class ResponsiveObjectGroup
    {
        [SerializeField] private bool applyOnlyOnMobile = true;
        [SerializeField] private ResponsiveObjectVariant[] variants;

        public void Apply(float aspectRatio, int screenWidth, int screenHeight, bool isMobile)
        {
            // With applyOnlyOnMobile set, which is the default, the group is left alone off mobile
            // and its objects keep whatever state they had.
            if (applyOnlyOnMobile && !isMobile)
            {
                return;
            }

            if (variants == null || variants.Length == 0)
            {
                return;
            }

            int activeIndex = GetActiveVariantIndex(aspectRatio, screenWidth, screenHeight);

            for (int i = 0; i < variants.Length; i++)
            {
                bool active = i == activeIndex;
                variants[i]?.SetActive(active);
            }
        }

        /// <summary>
        /// The first non-null variant whose ranges match wins, even a fallback one. With no match,
        /// the last fallback seen is used, or index 0 when none is flagged. Example: [A 0.4–0.5, B
        /// fallback 0.3–0.35, C 0.5–0.6] at aspect 0.55 returns 2, and at 0.7 returns 1.
        /// </summary>
        private int GetActiveVariantIndex(float aspectRatio, int screenWidth, int screenHeight)
        {
            int fallbackIndex = 0;

            for (int i = 0; i < variants.Length; i++)
            {
                ResponsiveObjectVariant variant = variants[i];

                if (variant == null)
                {
                    continue;
                }

                if (variant.IsFallback)
                {
                    fallbackIndex = i;
                }

                if (variant.Matches(aspectRatio, screenWidth, screenHeight))
                {
                    return i;
                }
            }

            return fallbackIndex;
        }
    }

    [System.Serializable]
    private class ResponsiveObjectVariant
    {
        [SerializeField] private string name;
        [SerializeField] private bool fallback;
        [SerializeField] private float minAspectRatio;
        [SerializeField] private float maxAspectRatio = 10f;
        [SerializeField] private int minScreenWidth;
        [SerializeField] private int maxScreenWidth = 100000;
        [SerializeField] private int minScreenHeight;
        [SerializeField] private int maxScreenHeight = 100000;
        [SerializeField] private GameObject[] objects;

        public bool IsFallback => fallback;

        public bool Matches(float aspectRatio, int screenWidth, int screenHeight)
        {
            return aspectRatio >= minAspectRatio && aspectRatio <= maxAspectRatio &&
                   screenWidth >= minScreenWidth && screenWidth <= maxScreenWidth &&
                   screenHeight >= minScreenHeight && screenHeight <= maxScreenHeight;
        }

        public void SetActive(bool active)
        {
            if (objects == null)
            {
                return;
            }

            for (int i = 0; i < objects.Length; i++)
            {
                if (objects[i] != null)
                {
                    objects[i].SetActive(active);
                }
            }
        }
    }
}
