/*
 * Keeps a map from each teleport reference to its button and switches buttons on or off from
 * teleport data, an optional visibility filter and each entry's active flag. Missing scene
 * references are looked up among children in Awake. Initialize must run before
 * ShowTeleportButtons, which returns early while the map is null. Presses, pointer exits and the
 * close button all hide the buttons' name text boxes. Presses and closes are also forwarded
 * through ButtonPressed and TeleportFrameClosed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

public class TeleporterUIView : MonoBehaviour
{
    public Action<TeleportNameSO> ButtonPressed;
    public Action TeleportFrameClosed;

    [Header("Dependencies")]
    [SerializeField] private Transform teleportCanvas;

    [Header("ButtonTemplate")]
    [SerializeField] private Transform teleportButtonTemplate;
    [SerializeField] private Transform teleportButtonParent;
    [SerializeField] private Button closeTeleportFrame;

    private List<TeleportButton> _teleportButtons;
    private Dictionary<TeleportNameSO, TeleportButton> _teleportButtonsMap;
    private Predicate<TeleportNameSO> _visibilityFilter;
    /// <summary>
    /// Holds the last data shown, so a new filter can be applied without the caller sending the
    /// data again.
    /// </summary>
    private List<TeleportData> _lastTeleportData;

    private void Awake()
    {
        ResolveReferences();

        if (closeTeleportFrame != null)
        {
            closeTeleportFrame.onClick.AddListener(CloseTeleportFrameMethod);
        }
        else
        {
            Debug.LogWarning($"TeleporterUIView on {name} is missing a close button reference.", this);
        }
    }

    private void ResolveReferences()
    {
        if (teleportCanvas == null)
        {
            var canvases = GetComponentsInChildren<Canvas>(true);
            // Picks the first child canvas named exactly "TeleportCanvas"; if there is none, the
            // canvas stays null and SetActiveTeleportCanvas does nothing.
            var canvas = canvases.FirstOrDefault(candidate => candidate.name == "TeleportCanvas");
            teleportCanvas = canvas != null ? canvas.transform : null;
        }

        if (teleportButtonParent == null)
        {
            var existingButton = GetComponentInChildren<TeleportButton>(true);
            teleportButtonParent = existingButton != null ? existingButton.transform.parent : null;
        }

        if (teleportButtonTemplate == null && teleportButtonParent != null)
        {
            // With no template assigned, the first button under the parent serves as the template,
            // and Initialize then hides it.
            var templateButton = teleportButtonParent.GetComponentInChildren<TeleportButton>(true);
            teleportButtonTemplate = templateButton != null ? templateButton.transform : null;
        }

        if (closeTeleportFrame == null)
        {
            // The close button is the first child Button without a TeleportButton whose name
            // contains "close" in any letter case.
            closeTeleportFrame = GetComponentsInChildren<Button>(true)
                .FirstOrDefault(button =>
                    button.GetComponent<TeleportButton>() == null &&
                    button.name.IndexOf("close", StringComparison.OrdinalIgnoreCase) >= 0);
        }
    }

    public void Initialize(List<TeleportButton> teleporters)
    {
        // Fresh collections on each call drop the buttons registered by an earlier Initialize.
        _teleportButtons = new List<TeleportButton>();
        _teleportButtonsMap = new Dictionary<TeleportNameSO, TeleportButton>();

        if (teleportButtonTemplate != null)
        {
            teleportButtonTemplate.gameObject.SetActive(false);
        }

        SetTeleportPoints(teleporters);
        SetActiveTeleportCanvas(false);
        DesactiveTeleportNames();
    }

    private void SetTeleportPoints(List<TeleportButton> teleporters)
    {
        if (teleporters == null)
        {
            Debug.LogWarning($"TeleporterUIView on {name} received no teleport buttons to initialize.", this);
            return;
        }

        foreach (var teleporter in teleporters)
        {
            if (teleporter == null)
            {
                Debug.LogWarning($"TeleporterUIView on {name} found a missing teleport button reference.", this);
                continue;
            }

            if (teleporter.TeleportReference == null)
            {
                Debug.LogWarning($"TeleportButton on {teleporter.name} is missing its teleport reference.", teleporter);
                continue;
            }

            teleporter.gameObject.SetActive(false);

            // Removing before adding keeps a single subscription when the same button is passed to
            // Initialize again.
            teleporter.ButtonPressed -= OnButtonPressed;
            teleporter.ButtonPressed += OnButtonPressed;

            teleporter.ButtonExited -= OnButtonExited;
            teleporter.ButtonExited += OnButtonExited;

            _teleportButtons.Add(teleporter);
            // Dictionary.Add throws on a repeated key, so each button needs its own teleport
            // reference.
            _teleportButtonsMap.Add(teleporter.TeleportReference, teleporter);    
        }
    }

    public void ShowTeleportButtons(List<TeleportData> teleportData)
    {
        if (teleportData == null || _teleportButtonsMap == null) return;

        _lastTeleportData = teleportData;

        // All registered buttons are hidden first, so buttons with no matching entry stay hidden.
        foreach (var button in _teleportButtons)
        {
            if (button != null)
            {
                button.gameObject.SetActive(false);
            }
        }

        foreach (var data in teleportData)
        {
            if (data == null || data.teleportName == null) continue;

            if (_teleportButtonsMap.TryGetValue(data.teleportName, out var teleportManager))
            {
                // A button shows only when its entry is active and the filter, if any, accepts it.
                // Example: entry A active and entry B inactive, with a filter that rejects A,
                // leave both hidden. Entries with no registered button are skipped.
                var isVisibleByFilter = _visibilityFilter == null || _visibilityFilter(data.teleportName);
                teleportManager.gameObject.SetActive(data.isActived && isVisibleByFilter);
            }
        }
    }

    public void SetButtonVisibilityFilter(Predicate<TeleportNameSO> visibilityFilter)
    {
        _visibilityFilter = visibilityFilter;

        if (_lastTeleportData != null)
        {
            // Reapplies the cached data; before any ShowTeleportButtons call, the filter is only
            // stored.
            ShowTeleportButtons(_lastTeleportData);
        }
    }

    public void SetActiveTeleportCanvas(bool isActive)
    {
        if (teleportCanvas != null)
        {
            teleportCanvas.gameObject.SetActive(isActive);
        }
    }

    private void DesactiveTeleportNames()
    {
        if (_teleportButtons == null) return;

        foreach (var teleporter in _teleportButtons)
        {
            if (teleporter != null)
            {
                teleporter.SetActiveTextBox(false);
            }
        }
    }

    private void CloseTeleportFrameMethod()
    {
        // Listeners are notified before the canvas is hidden.
        TeleportFrameClosed?.Invoke();
        SetActiveTeleportCanvas(false);
        DesactiveTeleportNames();
    }

    private void OnButtonPressed(TeleportNameSO buttonID)
    {
        ButtonPressed?.Invoke(buttonID);
        DesactiveTeleportNames();
    }

    private void OnButtonExited(TeleportNameSO obj)
    {
        DesactiveTeleportNames();
    }
}
