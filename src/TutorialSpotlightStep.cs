/*
 * Points a TutorialSpotlightOverlay's hole at either a UI RectTransform or a world Transform.
 * Refresh finds the overlay if unassigned, activates it and sets or hides the hole. It runs on
 * enable, every LateUpdate while followTarget is set, on inspector edits and on demand, and also
 * in edit mode when previewInEditMode is set. Disabling clears the interaction block and, with
 * hideOverlayWhenDisabled, hides the overlay.
 */
using UnityEngine;
using UnityEngine.UI;

// Editor-friendly spotlight target. Put this on a child/sibling of the dim panel and point a
// tutorial callback or child panel OnOpen UI event at Refresh().
[ExecuteAlways]
public class TutorialSpotlightStep : MonoBehaviour
{
    private enum TargetMode
    {
        None,
        RectTransform,
        WorldTransform
    }

    [SerializeField] private TutorialSpotlightOverlay overlay;
    [SerializeField] private TargetMode targetMode = TargetMode.RectTransform;
    [SerializeField] private RectTransform rectTarget;
    [SerializeField] private Transform worldTarget;
    [SerializeField] private Camera worldCamera;
    /// <summary>
    /// Pixel size of the hole around a world target's projected position, before padding.
    /// </summary>
    [SerializeField] private Vector2 worldTargetScreenSize = new Vector2(160f, 160f);
    [SerializeField] private float padding = 24f;
    [SerializeField] private bool followTarget = true;
    [SerializeField] private bool previewInEditMode = true;
    [SerializeField] private bool hideOverlayWhenDisabled = true;

    public void SetRectTarget(RectTransform target, bool blockInteraction = false)
    {
        targetMode = TargetMode.RectTransform;
        rectTarget = target;
        Refresh();

        // Set after Refresh so an overlay found by that call's lookup also receives the flag.
        if (overlay != null)
        {
            overlay.BlockHoleInteraction = blockInteraction;
        }
    }

    private void OnEnable()
    {
        Refresh();
    }

    private void LateUpdate()
    {
        if (!Application.isPlaying && !previewInEditMode)
        {
            return;
        }

        if (followTarget)
        {
            Refresh();
        }
    }

    private void OnDisable()
    {
        if (overlay != null)
        {
            // Cleared so a later step does not inherit a blocked hole.
            overlay.BlockHoleInteraction = false;
        }

        if (hideOverlayWhenDisabled && overlay != null)
        {
            overlay.gameObject.SetActive(false);
            overlay.HideHole();
        }
    }

    private void OnValidate()
    {
        if (!Application.isPlaying && previewInEditMode && isActiveAndEnabled)
        {
            Refresh();
        }
    }

    [ContextMenu("Preview Spotlight")]
    private void PreviewSpotlight()
    {
        Refresh();
    }

    [ContextMenu("Clear Spotlight Preview")]
    private void ClearSpotlightPreview()
    {
        if (overlay == null)
        {
            // The true argument lets the lookup find an inactive overlay.
            overlay = FindObjectOfType<TutorialSpotlightOverlay>(true);
        }

        if (overlay == null)
        {
            return;
        }

        overlay.HideHole();
        overlay.gameObject.SetActive(false);
    }

    public void Refresh()
    {
        if (!Application.isPlaying && !previewInEditMode)
        {
            return;
        }

        if (overlay == null)
        {
            overlay = FindObjectOfType<TutorialSpotlightOverlay>(true);
        }

        if (overlay == null)
        {
            return;
        }

        // Reactivated on each refresh, so an overlay hidden by another step's OnDisable comes
        // back.
        overlay.gameObject.SetActive(true);

        switch (targetMode)
        {
            case TargetMode.RectTransform:
                // A null rectTarget makes ShowHole hide the hole.
                overlay.ShowHole(rectTarget, padding);
                break;
            case TargetMode.WorldTransform:
                if (worldTarget != null)
                {
                    // A null worldCamera falls back to Camera.main inside ShowHole; with neither,
                    // the hole is hidden.
                    overlay.ShowHole(worldTarget.position, worldCamera, worldTargetScreenSize, padding);
                }
                else
                {
                    overlay.HideHole();
                }
                break;
            default:
                overlay.HideHole();
                break;
        }
    }
}
