/*
 * Samples the UI raycast under pointer 0 on press, or on every held frame with logOnHold, walks
 * the sorted hits, and builds diagnostic text about each hit's Graphic and CanvasGroup. When
 * nothing is hit it also inspects the GraphicRaycaster and CanvasGroup of all active canvases. In
 * every sample it looks at the canvases named BankInterface_v2, StoreCanvas and InventoryCanvas,
 * and at chosen children of the bank and inventory canvases. Everything is found by name lookups
 * over all canvases, inactive ones included, each time it samples.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using System.Collections.Generic;
using GallaTix.GarsaTo.Controls;

public class RaycastDebugger : MonoBehaviour
{
    [Header("Settings")]
    [SerializeField, Tooltip("Also log every frame while the mouse button is held")] private bool logOnHold = false;

    /// <summary>
    /// Reused between samples and cleared before each raycast.
    /// </summary>
    private readonly List<RaycastResult> _results = new List<RaycastResult>();
    private EventSystem _eventSystem;
    private PointerEventData _pointerData;

    private void Update()
    {
        // EventSystem.current is looked up lazily and retried each frame until one exists.
        if (_eventSystem == null)
        {
            _eventSystem = EventSystem.current;
            if (_eventSystem == null) return;
        }

        bool shouldSample = FuryInput.WasPointerPressed(0) || (logOnHold && FuryInput.IsPointerHeld(0));
        if (!shouldSample) return;

        // A fresh PointerEventData with only the position set is enough for RaycastAll to hit-test
        // every active raycaster.
        _pointerData = new PointerEventData(_eventSystem) { position = FuryInput.PointerPosition };
        _results.Clear();
        // RaycastAll sorts the hits, so index 0 is the frontmost object.
        _eventSystem.RaycastAll(_pointerData, _results);

        // An empty result means nothing is catching the pointer, so the canvas-wide state is
        // examined in place of per-hit details.
        if (_results.Count == 0)
        {
            LogCanvasState();
            LogTargetCanvasState();
            return;
        }

        for (int i = 0; i < _results.Count; i++)
        {
            RaycastResult r = _results[i];
            GameObject go = r.gameObject;
            string path = GetPath(go);
            string layer = LayerMask.LayerToName(go.layer);
            // Sorting order, depth and distance are among the values the EventSystem uses to order
            // hits, and show why one hit sits in front of another.
            string order = $"sortOrder={r.sortingOrder}, depth={r.depth}, distance={r.distance:F2}";

            // Check for components that might be blocking
            var graphic = go.GetComponent<Graphic>();
            // GetComponentInParent checks the hit object first and then its ancestors, so the
            // nearest CanvasGroup is reported.
            var canvasGroup = go.GetComponentInParent<CanvasGroup>();
            string extra = "";
            if (graphic != null)
                extra += $"raycastTarget={graphic.raycastTarget}";
            if (canvasGroup != null)
                extra += $" CG(alpha={canvasGroup.alpha}, blocksRaycasts={canvasGroup.blocksRaycasts}, interactable={canvasGroup.interactable})";
        }

        var firstHit = _results[0].gameObject;
        LogTargetCanvasState();
    }

    private void LogCanvasState()
    {
        Canvas[] allCanvases = GameObject.FindObjectsOfType<Canvas>(true);
        foreach (var c in allCanvases)
        {
            // Only active, enabled canvases can receive raycasts, so inactive ones are skipped.
            if (c.gameObject.activeInHierarchy && c.enabled)
            {
                var gr = c.GetComponent<GraphicRaycaster>();
                var cg = c.GetComponent<CanvasGroup>();
                string gr_info = gr != null ? $"GR(enabled={gr.enabled})" : "no GR";
                string cg_info = cg != null ? $"CG(alpha={cg.alpha}, blocksRaycasts={cg.blocksRaycasts})" : "no CG";
            }
        }
    }

    private void LogTargetCanvasState()
    {
        LogCanvasDetails("BankInterface_v2");
        LogCanvasDetails("StoreCanvas");
        LogCanvasDetails("InventoryCanvas");
    }

    private void LogCanvasDetails(string canvasName)
    {
        // Passing true includes inactive canvases; every canvas whose name matches exactly is
        // examined, so duplicates are each covered.
        var canvases = GameObject.FindObjectsOfType<Canvas>(true);
        for (int canvasIndex = 0; canvasIndex < canvases.Length; canvasIndex++)
        {
            var c = canvases[canvasIndex];
            if (c.name != canvasName) continue;

            var gr = c.GetComponent<GraphicRaycaster>();
            var scaler = c.GetComponent<CanvasScaler>();
            var cg = c.GetComponent<CanvasGroup>();
            string grInfo = gr != null ? $"enabled={gr.enabled}, blockingObjects={gr.blockingObjects}, blockingMask={gr.blockingMask.value}" : "missing";
            string cgInfo = cg != null ? $"alpha={cg.alpha}, interactable={cg.interactable}, blocksRaycasts={cg.blocksRaycasts}" : "missing";
            string scalerInfo = scaler != null ? $"{scaler.referenceResolution.x}x{scaler.referenceResolution.y}" : "missing";
            Camera worldCamera = c.worldCamera;
            string cameraInfo = worldCamera != null ? worldCamera.name : "none";
            string targetInfo = worldCamera != null && worldCamera.targetTexture != null ? worldCamera.targetTexture.name : "none";
            // The bank and inventory canvases get an extra look at specific children.
            if (canvasName == "InventoryCanvas")
                LogInventoryCanvasDetails(c.transform);
            if (canvasName == "BankInterface_v2")
                LogBankCanvasDetails(c.transform);
        }
    }

    private void LogBankCanvasDetails(Transform canvasTransform)
    {
        // Uses the given transform when it is itself the bank canvas, otherwise searches its
        // descendants for one by that name.
        Transform bankCanvas = canvasTransform.name == "BankInterface_v2"
            ? canvasTransform
            : FindChildRecursive(canvasTransform, "BankInterface_v2");

        if (bankCanvas == null) return;

        LogBankElement(bankCanvas, "BankInterface_v2");
        LogBankElement(FindChildRecursive(bankCanvas, "Step1-WelcomeScreen"), "Step1-WelcomeScreen");
        LogBankElement(FindChildRecursive(bankCanvas, "RequestCredit__Button"), "RequestCredit__Button");
        LogBankElement(FindChildRecursive(bankCanvas, "PayOutstandingCredit__Button"), "PayOutstandingCredit__Button");
        LogBankElement(FindChildRecursive(bankCanvas, "Step1-WelcomeScreen_Cancel_Button"), "Step1-WelcomeScreen_Cancel_Button");
        LogBankElement(FindChildRecursive(bankCanvas, "Step1-WelcomeScreen_CloseButton"), "Step1-WelcomeScreen_CloseButton");

        // Every descendant named BlackOverlay is examined, not just the first one that
        // FindChildRecursive would return.
        Transform[] blackOverlays = bankCanvas.GetComponentsInChildren<Transform>(true);
        for (int i = 0; i < blackOverlays.Length; i++)
        {
            if (blackOverlays[i] != null && blackOverlays[i].name == "BlackOverlay")
                LogBankElement(blackOverlays[i], "BlackOverlay");
        }
    }

    private void LogBankElement(Transform element, string label)
    {
        if (element == null) return;

        RectTransform rect = element as RectTransform;
        Graphic graphic = element.GetComponent<Graphic>();
        Button button = element.GetComponent<Button>();
        CanvasGroup ownCanvasGroup = element.GetComponent<CanvasGroup>();
        // Because GetComponentInParent starts at the element itself, the reported parent group is
        // the element's own group when it has one.
        CanvasGroup parentCanvasGroup = element.GetComponentInParent<CanvasGroup>();

        // Rect size is the laid-out size, which localScale does not include, so both are recorded.
        string rectInfo = rect != null
            ? $"rect(size={rect.rect.size}, scale={rect.localScale}, anchored={rect.anchoredPosition})"
            : "rect(none)";
        string graphicInfo = graphic != null
            ? $"graphic={graphic.GetType().Name}, raycastTarget={graphic.raycastTarget}, colorA={graphic.color.a}"
            : "graphic=none";
        string buttonInfo = button != null
            ? $"button(enabled={button.enabled}, interactable={button.interactable})"
            : "button=none";
        string ownCgInfo = ownCanvasGroup != null
            ? $"ownCG(alpha={ownCanvasGroup.alpha}, interactable={ownCanvasGroup.interactable}, blocksRaycasts={ownCanvasGroup.blocksRaycasts})"
            : "ownCG=none";
        string parentCgInfo = parentCanvasGroup != null
            ? $"parentCG={parentCanvasGroup.name}(alpha={parentCanvasGroup.alpha}, interactable={parentCanvasGroup.interactable}, blocksRaycasts={parentCanvasGroup.blocksRaycasts})"
            : "parentCG=none";
    }

    private void LogInventoryCanvasDetails(Transform inventoryCanvasTransform)
    {
        // Transform.Find with a plain name searches only direct children, so Overlay and
        // InventoryCanvasGroup must sit directly under the canvas.
        Transform overlay = inventoryCanvasTransform.Find("Overlay");
        if (overlay != null)
        {
            Graphic overlayGraphic = overlay.GetComponent<Graphic>();
            CanvasGroup overlayCanvasGroup = overlay.GetComponent<CanvasGroup>();
            string overlayGraphicInfo = overlayGraphic != null ? $"raycastTarget={overlayGraphic.raycastTarget}, colorA={overlayGraphic.color.a}" : "no Graphic";
            string overlayCgInfo = overlayCanvasGroup != null ? $"alpha={overlayCanvasGroup.alpha}, interactable={overlayCanvasGroup.interactable}, blocksRaycasts={overlayCanvasGroup.blocksRaycasts}" : "no CG";
        }

        Transform inventoryCanvasGroup = inventoryCanvasTransform.Find("InventoryCanvasGroup");
        if (inventoryCanvasGroup != null)
        {
            CanvasGroup cg = inventoryCanvasGroup.GetComponent<CanvasGroup>();
            string cgInfo = cg != null ? $"alpha={cg.alpha}, interactable={cg.interactable}, blocksRaycasts={cg.blocksRaycasts}" : "no CG";
        }

        // The inventory input manager is looked up only on the canvas object itself, not its
        // children.
        MoreMountains.InventoryEngine.InventoryInputManager im = inventoryCanvasTransform.GetComponent<MoreMountains.InventoryEngine.InventoryInputManager>();
        bool hasIM = im != null;
    }

    /// <summary>
    /// Builds a name path of at most five ancestors. Example: a leaf under A/B/C/D/E/F/G yields
    /// ".../C/D/E/F/G/Leaf", and the prefix marks that more ancestors exist.
    /// </summary>
    private string GetPath(GameObject go)
    {
        string path = go.name;
        Transform t = go.transform.parent;
        int depth = 0;
        while (t != null && depth < 5)
        {
            path = t.name + "/" + path;
            t = t.parent;
            depth++;
        }
        if (t != null) path = ".../" + path;
        return path;
    }

    /// <summary>
    /// Searches the root and all its descendants, inactive ones included, and returns the first
    /// name match, or null for a null root or no match.
    /// </summary>
    private Transform FindChildRecursive(Transform root, string childName)
    {
        if (root == null) return null;

        Transform[] transforms = root.GetComponentsInChildren<Transform>(true);
        for (int i = 0; i < transforms.Length; i++)
        {
            if (transforms[i] != null && transforms[i].name == childName)
                return transforms[i];
        }

        return null;
    }
}
