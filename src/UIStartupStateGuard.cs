/*
 * Puts configured UI targets into a fixed state at scene start: on Awake, on Start, both, or from
 * the context menu. For each target it can write alpha, interactable and blocksRaycasts to a
 * CanvasGroup and deactivate the root. The CanvasGroup comes from the target's field, else from
 * the root, else from the first one found under the root. Null entries and empty roots are
 * skipped.
 */
using UnityEngine;

/// <summary>
/// Forces marked UI panels back to a safe closed state when the scene starts.
///
/// Use this for persistent UI cameras or canvases where Unity or a prefab can
/// preserve stale open-panel state. Keep this guard on a Canvas/EventSystem
/// host, not on the UICamera root GameObject.
/// </summary>
public sealed class UIStartupStateGuard : MonoBehaviour
{
    [System.Serializable]
    private sealed class StartupTarget
    {
        [Tooltip("Optional label used only for inspector clarity and logs.")]
        public string label;

        [Tooltip("The UI object to force into a safe startup state. Leave this as a child object, not the UICamera root.")]
        public GameObject root;

        [Tooltip("Optional CanvasGroup to reset. If empty, the guard will try root.GetComponent<CanvasGroup>().")]
        public CanvasGroup canvasGroup;

        /// <summary>
        /// These values default to zero and false, so an unconfigured target ends up transparent,
        /// non-interactive and click-through.
        /// </summary>
        [Range(0f, 1f)]
        public float startupAlpha;
        public bool startupInteractable;
        public bool startupBlocksRaycasts;

        [Tooltip("If enabled, the target root will be deactivated at startup.")]
        public bool forceRootInactive = true;

        [Tooltip("If enabled, sets alpha/interactable/blocksRaycasts on the CanvasGroup.")]
        public bool resetCanvasGroup = true;
    }

    [SerializeField] private bool runOnAwake = true;
    /// <summary>
    /// Both flags may be on; the second run repeats the same writes.
    /// </summary>
    [SerializeField] private bool runOnStart = false;
    [SerializeField] private bool includeInactiveCanvasGroups = true;
    [SerializeField] private bool verboseLogging = false;
    [SerializeField] private StartupTarget[] targets;

    private void Awake()
    {
        if (runOnAwake)
            ApplyStartupState();
    }

    private void Start()
    {
        if (runOnStart)
            ApplyStartupState();
    }

    [ContextMenu("Apply Startup State")]
    public void ApplyStartupState()
    {
        if (targets == null)
            return;

        // Targets are applied in array order, each independently of the others.
        for (var i = 0; i < targets.Length; i++)
        {
            var target = targets[i];
            ApplyTarget(target);
        }
    }

    private void ApplyTarget(StartupTarget target)
    {
        if (target == null || target.root == null)
            return;

        // Deactivating the guard's own object would also deactivate the guard, so that target is
        // refused.
        if (target.root == gameObject)
        {
            Debug.LogWarning($"[UIStartupStateGuard] Refusing to change the guard root '{name}'. Assign child overlay objects instead.", this);
            return;
        }

        var group = ResolveCanvasGroup(target);
        // The group is reset before the root is deactivated; writing to it works whether or not it
        // is active.
        if (target.resetCanvasGroup && group != null)
        {
            group.alpha = target.startupAlpha;
            group.interactable = target.startupInteractable;
            group.blocksRaycasts = target.startupBlocksRaycasts;
        }

        // activeSelf reads the root's own flag, so a root under an inactive parent is still
        // switched off.
        if (target.forceRootInactive && target.root.activeSelf)
            target.root.SetActive(false);

        if (verboseLogging)
        {
            // Falls back to the root's name when no label is set.
            var label = string.IsNullOrWhiteSpace(target.label) ? target.root.name : target.label;
            Debug.Log($"[UIStartupStateGuard] Applied startup state to '{label}'.", this);
        }
    }

    private CanvasGroup ResolveCanvasGroup(StartupTarget target)
    {
        if (target.canvasGroup != null)
            return target.canvasGroup;

        if (target.root == null)
            return null;

        var direct = target.root.GetComponent<CanvasGroup>();
        // The children search also covers inactive objects when includeInactiveCanvasGroups is
        // set.
        return direct != null ? direct : target.root.GetComponentInChildren<CanvasGroup>(includeInactiveCanvasGroups);
    }
}
