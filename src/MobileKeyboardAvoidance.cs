/*
 * Keeps the focused TextMeshPro input field above the touch keyboard by sliding its registered
 * root RectTransform upward in LateUpdate and easing it back afterwards. Register and its helpers
 * record one RootState per distinct root and one Entry per field. Each frame the active entry is
 * picked, a raw keyboard rectangle is sampled and debounced by KeyboardRectFilter, and
 * MoveRootForKeyboard turns the needed screen-pixel shift into an anchored offset from the root's
 * captured original position. Other roots ease back through Restore, which forgets the original
 * position once it is reached so the next shift captures it again.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>
/// Moves one existing full-screen UI layout so a focused mobile input field
/// remains above the software keyboard without changing anchors or child sizes.
/// </summary>
public class MobileKeyboardAvoidance : MonoBehaviour
{
    /// <summary>
    /// Gap kept between the keyboard top and the field bottom, in canvas units; it is multiplied by
    /// the canvas scaleFactor before use.
    /// </summary>
    [SerializeField] float padding = 20f;
    [SerializeField] float safeAreaTopPadding = 16f;
    [SerializeField] float formLabelPadding = 48f;
    /// <summary>
    /// Fractions of Screen.height used as the keyboard height when TouchScreenKeyboard.area reports
    /// no height on platforms other than iOS; clamped to 0..1 before use.
    /// </summary>
    [SerializeField] float fallbackPortraitKeyboardHeightRatio = 0.42f;
    [SerializeField] float fallbackLandscapeKeyboardHeightRatio = 0.62f;
    /// <summary>
    /// Exponential easing rate: at 12 and 60 fps (delta 0.0167 s), each frame covers 1 - e^-0.2,
    /// about 18% of the remaining distance.
    /// </summary>
    [SerializeField] float smoothSpeed = 12f;

    readonly List<Entry> entries = new List<Entry>();
    readonly List<RootState> roots = new List<RootState>();
    readonly List<CanvasGroup> canvasGroups = new List<CanvasGroup>();
    /// <summary>
    /// Scratch buffer reused by every GetScreenRect call to avoid a per-call allocation.
    /// </summary>
    readonly Vector3[] screenCorners = new Vector3[4];
    /// <summary>
    /// Negative infinity keeps CanHoldFormDuringFocusChange false until a keyboard has actually
    /// moved a root.
    /// </summary>
    float lastActiveEntryTime = float.NegativeInfinity;
    readonly KeyboardRectFilter keyboardRectFilter = new KeyboardRectFilter();

    /// <summary>
    /// Debounces keyboard rectangles: a new rectangle is only reported after it stays within
    /// tolerance for SettleTime, and a reported one survives HideGraceTime of invisibility.
    /// </summary>
    sealed class KeyboardRectFilter
    {
        const float SettleTime = 0.12f;
        const float HideGraceTime = 0.18f;
        const float PixelTolerance = 2f;

        Rect settled;
        Rect candidate;
        Vector2 screenSize;
        float candidateSince;
        /// <summary>
        /// Negative means no hide is in progress.
        /// </summary>
        float hiddenSince = -1f;

        /// <summary>
        /// Returns true while a settled rectangle exists; result stays the previous settled
        /// rectangle until a new one settles or the hide grace expires.
        /// </summary>
        public bool Update(bool visible, Rect sample, Vector2 size, float now, out Rect result)
        {
            // A rotation or resize makes old pixel rectangles meaningless, so all state restarts.
            if (size != screenSize) { Reset(); screenSize = size; }
            if (!visible)
            {
                if (hiddenSince < 0f) hiddenSince = now;
                candidate = Rect.zero;
                // Brief invisibility, such as focus moving between fields, keeps the settled
                // rectangle until 0.18 s have passed.
                if (now - hiddenSince >= HideGraceTime) settled = Rect.zero;
            }
            else
            {
                hiddenSince = -1f;
                // An empty sample drops the pending candidate but keeps the settled rectangle.
                if (sample.width <= 0f || sample.height <= 0f) candidate = Rect.zero;
                else if (settled.height > 0f && Matches(sample, settled)) candidate = Rect.zero;
                else if (candidate.height <= 0f || !Matches(sample, candidate))
                {
                    // A differing sample restarts the timer: a sample at t=1.00 becomes the
                    // candidate, a matching one at 1.05 waits, and one at 1.12 is promoted to
                    // settled.
                    candidate = sample;
                    candidateSince = now;
                }
                else if (now - candidateSince >= SettleTime)
                {
                    settled = candidate;
                    candidate = Rect.zero;
                }
            }
            result = settled;
            return result.height > 0f;
        }

        /// <summary>
        /// All four edges must lie within 2 pixels, so single-pixel jitter does not restart
        /// settling.
        /// </summary>
        static bool Matches(Rect first, Rect second) =>
            Mathf.Abs(first.xMin - second.xMin) <= PixelTolerance &&
            Mathf.Abs(first.yMin - second.yMin) <= PixelTolerance &&
            Mathf.Abs(first.xMax - second.xMax) <= PixelTolerance &&
            Mathf.Abs(first.yMax - second.yMax) <= PixelTolerance;

        /// <summary>
        /// candidateSince is left alone because it is only read while a candidate exists.
        /// </summary>
        public void Reset()
        {
            settled = candidate = Rect.zero;
            hiddenSince = -1f;
        }
    }

    /// <summary>
    /// One per registered field; registering the same field twice adds a second entry.
    /// </summary>
    sealed class Entry
    {
        public RootState Layout;
        public TMP_InputField InputField;
        public RectTransform Root => Layout.Root;
    }

    /// <summary>
    /// One per distinct root; OriginalPosition is meaningful only while HasOriginalPosition is
    /// true.
    /// </summary>
    sealed class RootState
    {
        public RectTransform Root;
        public RectTransform SubmitButton;
        public bool FrameForm;
        public Vector2 OriginalPosition;
        public bool HasOriginalPosition;
    }

    /// <summary>
    /// A null root or array is ignored, null fields are skipped, and an already known root reuses
    /// its state so its fields share one layout.
    /// </summary>
    public void Register(RectTransform root, params TMP_InputField[] inputFields)
    {
        if (root == null || inputFields == null) return;

        RootState layout = roots.Find(state => state.Root == root);
        if (layout == null)
        {
            layout = new RootState { Root = root };
            roots.Add(layout);
        }

        for (int i = 0; i < inputFields.Length; i++)
        {
            TMP_InputField inputField = inputFields[i];
            if (inputField == null) continue;

            entries.Add(new Entry
            {
                Layout = layout,
                InputField = inputField
            });
        }
    }

    /// <summary>
    /// The root is the nearest ancestor holding every non-null field; with no non-null field it is
    /// null and Register does nothing.
    /// </summary>
    public void RegisterCommonRoot(params TMP_InputField[] inputFields)
    {
        RectTransform root = FindCommonRoot(inputFields);
        Register(root, inputFields);
    }

    /// <summary>
    /// Climbs from the fields' common root until the submit button is inside it; if no such
    /// ancestor exists nothing is registered.
    /// </summary>
    public void RegisterForm(RectTransform submitButton, params TMP_InputField[] inputFields)
    {
        RectTransform root = FindCommonRoot(inputFields);
        while (root != null && submitButton != null && !submitButton.IsChildOf(root))
            root = root.parent as RectTransform;
        if (root == null) return;

        Register(root, inputFields);
        // Cannot be null here: root is non-null, so Register has just found or added its state.
        var state = roots.Find(s => s.Root == root);
        state.FrameForm = true;
        state.SubmitButton = submitButton;
        // Hides the separate mobile input box so the moved in-canvas field is what the player
        // edits.
        foreach (var input in inputFields)
            if (input != null) input.shouldHideMobileInput = true;
    }

    /// <summary>
    /// Each frame the active root moves for the settled keyboard while every other root eases back
    /// toward its original position.
    /// </summary>
    void LateUpdate()
    {
        Entry activeEntry = GetActiveEntry();
        Rect sample = Rect.zero;
        // With no active entry the filter is told the keyboard is hidden, which starts its grace
        // period.
        bool keyboardVisible = activeEntry != null && TouchScreenKeyboard.visible &&
                               TryGetKeyboardRect(out sample);
        bool hasKeyboard = keyboardRectFilter.Update(keyboardVisible, sample,
            new Vector2(Screen.width, Screen.height), Time.unscaledTime, out Rect keyboardRect);
        if (activeEntry != null && hasKeyboard)
        {
            // Records the time for the short hold in CanHoldFormDuringFocusChange.
            lastActiveEntryTime = Time.unscaledTime;
            // Only one root is shifted at a time; every other root eases back first.
            RestoreExcept(activeEntry.Root);
            MoveRootForKeyboard(activeEntry, keyboardRect);
            return;
        }
        // When focus briefly leaves every field, as when tapping from one field to the next,
        // shifted roots hold still instead of dropping and rising again.
        if (activeEntry == null && CanHoldFormDuringFocusChange()) return;
        RestoreAll();
    }

    /// <summary>
    /// The 0.18 s window matches the filter's hide grace, and it only applies while a shifted
    /// layout still has a usable field.
    /// </summary>
    bool CanHoldFormDuringFocusChange() =>
        Time.unscaledTime - lastActiveEntryTime < 0.18f &&
        entries.Exists(entry => entry.Layout.HasOriginalPosition &&
                               IsInputVisibleAndInteractable(entry.InputField));

    /// <summary>
    /// A focused field wins at once; otherwise the last entry whose field is the EventSystem
    /// selection is used. Hidden or non-interactable fields are ignored.
    /// </summary>
    Entry GetActiveEntry()
    {
        GameObject selected = EventSystem.current != null ? EventSystem.current.currentSelectedGameObject : null;
        Entry selectedEntry = null;
        for (int i = 0; i < entries.Count; i++)
        {
            Entry entry = entries[i];
            if (entry == null || entry.InputField == null ||
                !IsInputVisibleAndInteractable(entry.InputField))
                continue;
            if (entry.InputField.isFocused) return entry;
            if (selected != null && selected == entry.InputField.gameObject)
                selectedEntry = entry;
        }
        return selectedEntry;
    }

    void MoveRootForKeyboard(Entry entry, Rect keyboardRect)
    {
        if (entry.Root == null || entry.InputField == null) return;
        // Captured on the first shift only and kept until Restore brings the root back.
        EnsureOriginalPosition(entry.Layout);

        RectTransform inputTransform = entry.InputField.transform as RectTransform;
        if (inputTransform == null) return;

        Canvas rootCanvas = entry.Root.GetComponentInParent<Canvas>();
        // Screen-space overlay canvases need a null camera for the RectTransformUtility
        // conversions.
        Camera camera = rootCanvas != null && rootCanvas.renderMode != RenderMode.ScreenSpaceOverlay ? rootCanvas.worldCamera : null;
        Rect inputRect = GetScreenRect(inputTransform, camera);
        // A keyboard not under the field horizontally, such as a floating one, needs no shift.
        if (!OverlapsHorizontally(inputRect, keyboardRect))
        {
            Restore(entry.Layout);
            return;
        }

        float scale = rootCanvas != null ? Mathf.Max(0.01f, rootCanvas.scaleFactor) : 1f;
        float paddingPixels = padding * scale;
        float safeAreaTopPaddingPixels = safeAreaTopPadding * scale;
        // The field is measured where it is now; removing the current shift gives its unshifted
        // position, so the result is an absolute shift rather than one added every frame. Example:
        // root up 300 px, field at y=500 gives 200.
        float currentScreenShift = GetCurrentScreenShift(entry, camera);
        Rect targetScreenRect = inputRect;
        targetScreenRect.y -= currentScreenShift;

        Rect safeArea = Screen.safeArea;
        // Highest screen y the field top may reach; an empty safe area falls back to the full
        // screen height.
        float safeAreaTop = (safeArea.height > 0f ? safeArea.yMax : Screen.height) - safeAreaTopPaddingPixels;
        float requiredShift = CalculateRequiredShift(targetScreenRect, keyboardRect, paddingPixels, safeAreaTop);
        // Form framing only applies when the keyboard sits on the bottom edge of the screen.
        if (entry.Layout.FrameForm && keyboardRect.yMin <= 1f)
        {
            Rect formRect = GetScreenRect(entry.Root, camera);
            Rect controlsRect = GetFormControlsRect(entry, camera);
            // Extends the controls upward so a label above the top field stays visible.
            controlsRect.yMax += formLabelPadding * scale;
            formRect.y -= currentScreenShift;
            controlsRect.y -= currentScreenShift;
            requiredShift = CalculateFormShift(targetScreenRect, formRect,
                controlsRect, keyboardRect, paddingPixels, safeAreaTop);
        }
        Vector2 target = entry.Layout.OriginalPosition + GetAnchoredDelta(entry.Root, camera, requiredShift);
        entry.Root.anchoredPosition = SmoothPosition(
            entry.Root.anchoredPosition, target, Time.unscaledDeltaTime, smoothSpeed);
    }

    // Preserve the top labels of stacked forms when both fields fit above the
    // keyboard. Fall back to a focused-field-only shift if the complete form
    // would remain obscured; correcting the visible field is always preferable
    // to revealing labels at the cost of hiding what the player is editing.
    Rect GetFormControlsRect(Entry activeEntry, Camera camera)
    {
        // Starts from the focused field and grows to cover every usable field of the same layout
        // plus an active submit button.
        Rect rect = GetScreenRect(
            (RectTransform)activeEntry.InputField.transform, camera);
        foreach (Entry entry in entries)
        {
            if (entry.Layout == activeEntry.Layout &&
                IsInputVisibleAndInteractable(entry.InputField))
                rect = Union(rect, GetScreenRect(
                    (RectTransform)entry.InputField.transform, camera));
        }
        RectTransform submit = activeEntry.Layout.SubmitButton;
        if (submit != null && submit.gameObject.activeInHierarchy)
            rect = Union(rect, GetScreenRect(submit, camera));
        return rect;
    }

    /// <summary>
    /// Smallest rectangle containing both inputs.
    /// </summary>
    static Rect Union(Rect first, Rect second)
    {
        return Rect.MinMaxRect(Mathf.Min(first.xMin, second.xMin),
            Mathf.Min(first.yMin, second.yMin),
            Mathf.Max(first.xMax, second.xMax),
            Mathf.Max(first.yMax, second.yMax));
    }

    /// <summary>
    /// Tries to keep the whole form and controls, then just the controls, inside the gap above the
    /// keyboard, and falls back to the single-field shift when neither fits.
    /// </summary>
    static float CalculateFormShift(Rect inputRect, Rect formRect,
        Rect controlsRect, Rect keyboardRect, float paddingPixels,
        float safeAreaTop)
    {
        float inputPush = keyboardRect.yMax + paddingPixels;
        float availableHeight = Mathf.Max(0f, safeAreaTop - inputPush);
        Rect preserved = Union(formRect, controlsRect);
        if (preserved.height > availableHeight) preserved = controlsRect;
        if (preserved.height > availableHeight)
            return CalculateRequiredShift(inputRect, keyboardRect, paddingPixels, safeAreaTop);

        // Centre the preserved area in the visible gap between the top of
        // the keyboard and the padded top of the safe area.
        float targetCenter = (inputPush + safeAreaTop) * 0.5f;
        // Example: keyboard top 800, padding 20, safe top 2300 gives a centre of 1560; a preserved
        // centre of 900 yields a 660 px shift. Negative shifts clamp to 0 so the form never moves
        // down.
        float shift = targetCenter - preserved.center.y;
        return Mathf.Max(0f, shift);
    }

    /// <summary>
    /// Zero when the field is not over the keyboard horizontally or lies wholly below a keyboard
    /// that does not touch the bottom edge.
    /// </summary>
    static float CalculateRequiredShift(
        Rect inputRect, Rect keyboardRect, float paddingPixels, float safeAreaTop)
    {
        if (!OverlapsHorizontally(inputRect, keyboardRect) ||
            keyboardRect.yMin > 0f && inputRect.yMax <= keyboardRect.yMin)
            return 0f;

        float fullPush = Mathf.Max(0f,
            keyboardRect.yMax + paddingPixels - inputRect.yMin);
        float topPush = Mathf.Max(0f, safeAreaTop - inputRect.yMax);
        // The safe-area limit wins over clearing the keyboard. Example: keyboard top 900, padding
        // 40, field 300..420, safe top 1000 gives min(640, 580) = 580.
        return Mathf.Min(fullPush, topPush);
    }

    bool TryGetKeyboardRect(out Rect keyboardRect)
    {
        Rect keyboardArea = TouchScreenKeyboard.area;
        Vector2 screenSize = new Vector2(Screen.width, Screen.height);

        if (keyboardArea.height > 0f)
        {
            // A reported area counts even with zero width; the conversion then assumes full screen
            // width.
            keyboardRect = ConvertKeyboardRectToScreenSpace(keyboardArea, screenSize);
            return true;
        }

        // iOS can report a settled keyboard rectangle a moment after
        // TouchScreenKeyboard.visible becomes true. Avoid the generic
        // fallback there, where it tended to sit higher than the actual
        // keyboard and oscillate with the field's returning position.
        if (Application.platform == RuntimePlatform.IPhonePlayer)
        {
            keyboardRect = Rect.zero;
            return false;
        }

        // Account for touch-keyboard suggestions, autocorrection, and
        // safe-area insets rather than assuming only the keyboard keys.
        float fallbackRatio = Screen.height >= Screen.width
            ? fallbackPortraitKeyboardHeightRatio
            : fallbackLandscapeKeyboardHeightRatio;
        // Example: a 1080x2400 portrait screen with ratio 0.42 gives a full-width 1008 px
        // rectangle from the bottom.
        float height = Screen.height * Mathf.Clamp01(fallbackRatio);
        keyboardRect = new Rect(0f, 0f, Screen.width, height);
        return true;
    }

    /// <summary>
    /// A zero width becomes the full screen width at x=0, and the result is clamped inside the
    /// screen.
    /// </summary>
    internal static Rect ConvertKeyboardRectToScreenSpace(Rect keyboardArea, Vector2 screenSize)
    {
        float width = keyboardArea.width > 0f ? keyboardArea.width : screenSize.x;
        float x = keyboardArea.width > 0f ? keyboardArea.x : 0f;
        float y = keyboardArea.y;

        // Newer Unity versions use lower-left Rect coordinates. Converting from
        // the top by subtracting y + height double-counted the keyboard height
        // and could push the form partly off the top of the screen. Likewise,
        // a standalone keyboard can occupy the full width at y == 0, so x == 0
        // must not be mistaken for an already-lower-left-based rectangle.
        const float bottomEdgeTolerance = 1f;
        // A rectangle whose top edge reaches the screen height within 1 px is moved to y=0: screen
        // 2400, y=1400, height 1000 becomes 0..1000.
        if (Mathf.Abs(screenSize.y - keyboardArea.yMax) <= bottomEdgeTolerance)
            y = 0f;

        return Rect.MinMaxRect(
            Mathf.Clamp(x, 0f, screenSize.x),
            Mathf.Clamp(y, 0f, screenSize.y),
            Mathf.Clamp(x + width, 0f, screenSize.x),
            Mathf.Clamp(y + keyboardArea.height, 0f, screenSize.y));
    }

    /// <summary>
    /// Inactive, disabled or non-interactable fields fail, as do fields under a nearly transparent
    /// or non-interactable CanvasGroup.
    /// </summary>
    bool IsInputVisibleAndInteractable(TMP_InputField inputField)
    {
        if (inputField == null || !inputField.isActiveAndEnabled || !inputField.IsInteractable())
            return false;

        canvasGroups.Clear();
        // Inactive parents are included; groups come from the field upward, and the walk stops at
        // a group that ignores its parents.
        inputField.GetComponentsInParent(true, canvasGroups);
        for (int i = 0; i < canvasGroups.Count; i++)
        {
            CanvasGroup group = canvasGroups[i];
            if (group == null) continue;
            if (group.alpha <= 0.001f || !group.interactable)
            {
                canvasGroups.Clear();
                return false;
            }
            if (group.ignoreParentGroups) break;
        }
        canvasGroups.Clear();
        return true;
    }

    /// <summary>
    /// Axis-aligned bounds of the four projected corners, so rotated or scaled transforms still
    /// give one screen rectangle.
    /// </summary>
    Rect GetScreenRect(RectTransform rectTransform, Camera camera)
    {
        rectTransform.GetWorldCorners(screenCorners);
        float minX = float.MaxValue;
        float minY = float.MaxValue;
        float maxX = float.MinValue;
        float maxY = float.MinValue;

        for (int i = 0; i < screenCorners.Length; i++)
        {
            Vector2 screenPoint = RectTransformUtility.WorldToScreenPoint(camera, screenCorners[i]);
            minX = Mathf.Min(minX, screenPoint.x);
            minY = Mathf.Min(minY, screenPoint.y);
            maxX = Mathf.Max(maxX, screenPoint.x);
            maxY = Mathf.Max(maxY, screenPoint.y);
        }

        return Rect.MinMaxRect(minX, minY, maxX, maxY);
    }

    /// <summary>
    /// Strict comparison: rectangles that only share an edge do not overlap.
    /// </summary>
    static bool OverlapsHorizontally(Rect first, Rect second)
    {
        return first.xMax > second.xMin && first.xMin < second.xMax;
    }

    /// <summary>
    /// Converts the root's anchored offset into a world vector through the parent, then projects
    /// the root with and without it; the difference is the current screen-space lift, 0 without a
    /// RectTransform parent.
    /// </summary>
    static float GetCurrentScreenShift(Entry entry, Camera camera)
    {
        RectTransform parent = entry.Root.parent as RectTransform;
        if (parent == null) return 0f;

        Vector2 currentDelta = entry.Root.anchoredPosition - entry.Layout.OriginalPosition;
        Vector3 currentWorldDelta = parent.TransformVector(new Vector3(currentDelta.x, currentDelta.y, 0f));
        float currentScreenY = RectTransformUtility.WorldToScreenPoint(camera, entry.Root.position).y;
        float originalScreenY = RectTransformUtility.WorldToScreenPoint(camera, entry.Root.position - currentWorldDelta).y;
        return currentScreenY - originalScreenY;
    }

    /// <summary>
    /// Maps a vertical screen shift into the parent's local space by projecting the screen centre
    /// and the centre raised by the shift; non-positive shifts give zero.
    /// </summary>
    static Vector2 GetAnchoredDelta(RectTransform root, Camera camera, float screenShift)
    {
        RectTransform parent = root.parent as RectTransform;
        if (parent == null || screenShift <= 0f) return Vector2.zero;

        Vector2 screenPoint = new Vector2(Screen.width * 0.5f, Screen.height * 0.5f);
        RectTransformUtility.ScreenPointToLocalPointInRectangle(parent, screenPoint, camera, out Vector2 localStart);
        RectTransformUtility.ScreenPointToLocalPointInRectangle(parent, screenPoint + Vector2.up * screenShift, camera, out Vector2 localEnd);
        return localEnd - localStart;
    }

    void RestoreExcept(RectTransform activeRoot)
    {
        for (int i = 0; i < roots.Count; i++)
        {
            RootState layout = roots[i];
            if (layout.Root != activeRoot) Restore(layout);
        }
    }

    void RestoreAll(bool immediately = false)
    {
        for (int i = 0; i < roots.Count; i++)
            Restore(roots[i], immediately);
    }

    // Shared layouts persist across screen visits. Clear the keyboard filter
    // and focus timing when disabled, and snap every layout straight back to
    // its unshifted position.
    void OnDisable()
    {
        keyboardRectFilter.Reset();
        lastActiveEntryTime = float.NegativeInfinity;
        // Snapping, not easing, because no LateUpdate runs while the component is disabled.
        RestoreAll(true);
    }

    /// <summary>
    /// Roots never shifted are skipped; inactive roots snap because they would not be seen easing.
    /// </summary>
    void Restore(RootState layout, bool immediately = false)
    {
        if (layout.Root == null || !layout.HasOriginalPosition) return;
        if (immediately || !layout.Root.gameObject.activeInHierarchy)
            layout.Root.anchoredPosition = layout.OriginalPosition;
        else
            layout.Root.anchoredPosition = SmoothPosition(
                layout.Root.anchoredPosition, layout.OriginalPosition,
                Time.unscaledDeltaTime, smoothSpeed);
        // Exact equality is reachable because SmoothPosition snaps to the target, and clearing the
        // flag lets the next shift capture a fresh original.
        if (layout.Root.anchoredPosition == layout.OriginalPosition)
            layout.HasOriginalPosition = false;
    }

    /// <summary>
    /// A zero or negative delta or speed gives alpha 0 and no movement.
    /// </summary>
    static Vector2 SmoothPosition(
        Vector2 current, Vector2 target, float deltaTime, float speed)
    {
        // Framerate-independent exponential easing.
        float alpha = 1f - Mathf.Exp(
            -Mathf.Max(0f, speed) * Mathf.Max(0f, deltaTime));
        Vector2 result = Vector2.Lerp(current, target, alpha);
        // Snap the final sub-pixel distance so restoration can end cleanly.
        return (result - target).sqrMagnitude < 0.01f ? target : result;
    }

    static void EnsureOriginalPosition(RootState layout)
    {
        if (layout.HasOriginalPosition || layout.Root == null) return;
        layout.OriginalPosition = layout.Root.anchoredPosition;
        layout.HasOriginalPosition = true;
    }

    /// <summary>
    /// The search starts at the first field's parent, so a single field gets its parent as root;
    /// the field itself is the fallback.
    /// </summary>
    static RectTransform FindCommonRoot(TMP_InputField[] inputFields)
    {
        TMP_InputField first = GetFirstInputField(inputFields);
        if (first == null) return null;

        for (Transform candidate = first.transform.parent; candidate != null; candidate = candidate.parent)
        {
            if (candidate is RectTransform root && ContainsAll(candidate, inputFields))
                return root;
        }
        return first.transform as RectTransform;
    }

    static TMP_InputField GetFirstInputField(TMP_InputField[] inputFields)
    {
        if (inputFields == null) return null;
        for (int i = 0; i < inputFields.Length; i++)
        {
            if (inputFields[i] != null) return inputFields[i];
        }
        return null;
    }

    /// <summary>
    /// Null fields are ignored, so an array of nulls matches any root.
    /// </summary>
    static bool ContainsAll(Transform root, TMP_InputField[] inputFields)
    {
        for (int i = 0; i < inputFields.Length; i++)
        {
            TMP_InputField inputField = inputFields[i];
            if (inputField == null) continue;
            if (!inputField.transform.IsChildOf(root)) return false;
        }
        return true;
    }
}
