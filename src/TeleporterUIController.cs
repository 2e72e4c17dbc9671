/*
 * Gathers the TeleportButton objects under this object and keeps those whose teleport reference
 * appears in the level's teleport list. It hands them to a TeleporterUIView, which it finds on
 * this object or on a child. Button presses and frame closes reported by the view are raised again
 * through ButtonPressed and TeleportFrameClosed, and those subscriptions are made only in Awake.
 * Initialize must run before SetTeleportPoints has any effect, because the view ignores teleport
 * data until it has been given buttons. The stored visibility filter is pushed to the view on each
 * Initialize, so a filter set earlier survives re-initialization.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class TeleporterUIController : MonoBehaviour
{
    public Action<TeleportNameSO> ButtonPressed;
    public Action TeleportFrameClosed;

    [Header("Dependencies")]
    [SerializeField] private Transform teleportButtonParent;

    private TeleporterUIView _teleporterUIView;
    private List<TeleportButton> _teleportButtonList;
    /// <summary>
    /// Kept so Initialize can hand the filter to the view again; a null filter lets every active
    /// teleport show.
    /// </summary>
    private Predicate<TeleportNameSO> _buttonVisibilityFilter;

    private void Awake()
    {
        ResolveReferences();

        _teleportButtonList = new List<TeleportButton>();
        if (_teleporterUIView != null)
        {
            _teleporterUIView.ButtonPressed += OnButtonPressed;
            _teleporterUIView.TeleportFrameClosed += TeleportFrameClosedMethod;
        }
        RefreshTeleportButtons();
    }

    public void Initialize(List<TeleportData> levelTeleporters)
    {
        ResolveReferences();
        RefreshTeleportButtons();

        if (_teleporterUIView == null)
        {
            Debug.LogWarning($"TeleporterUIController on {name} is missing a TeleporterUIView component.", this);
            return;
        }

        // Every known button is hidden first, so buttons that belong to no teleporter on this
        // level stay hidden.
        foreach (var teleportButton in _teleportButtonList)
        {
            if (teleportButton != null)
            {
                teleportButton.gameObject.SetActive(false);
            }
        }

        // A null list gives an empty set, so no buttons are passed on. Example: level data naming
        // A and B, with buttons A, B and C, yields a view built from A and B only.
        var levelReferences = levelTeleporters == null
            ? new HashSet<TeleportNameSO>()
            : levelTeleporters
                .Where(data => data != null && data.teleportName != null)
                .Select(data => data.teleportName)
                .ToHashSet();

        var levelTeleportButtons = _teleportButtonList
            .Where(button => button != null && button.TeleportReference != null && levelReferences.Contains(button.TeleportReference))
            .ToList();

        _teleporterUIView.Initialize(levelTeleportButtons);
        _teleporterUIView.SetButtonVisibilityFilter(_buttonVisibilityFilter);
    }

    public void SetTeleportPoints(List<TeleportData> teleportersCount)
    {
        if (_teleporterUIView != null)
        {
            _teleporterUIView.ShowTeleportButtons(teleportersCount);
        }
    }

    public void SetActiveTeleportCanvas(bool isActive)
    {
        if (_teleporterUIView != null)
        {
            _teleporterUIView.SetActiveTeleportCanvas(isActive);
        }
    }

    public void SetButtonVisibilityFilter(Predicate<TeleportNameSO> visibilityFilter)
    {
        _buttonVisibilityFilter = visibilityFilter;
        ResolveReferences();

        if (_teleporterUIView != null)
        {
            _teleporterUIView.SetButtonVisibilityFilter(visibilityFilter);
        }
    }

    private void OnButtonPressed(TeleportNameSO buttonID)
    {
        ButtonPressedMethod(buttonID);
    }

    private void RefreshTeleportButtons()
    {
        ResolveReferences();

        if (_teleportButtonList == null)
        {
            _teleportButtonList = new List<TeleportButton>();
        }
        else
        {
            _teleportButtonList.Clear();
        }

        if (teleportButtonParent == null)
        {
            // With no parent, buttons are searched across this object's whole hierarchy, inactive
            // ones included, and an empty result only logs a warning.
            _teleportButtonList = GetComponentsInChildren<TeleportButton>(true)
                .Where(button => button != null)
                .ToList();

            if (_teleportButtonList.Count == 0)
            {
                Debug.LogWarning($"TeleporterUIController on {name} is missing its teleport button parent and has no child teleport buttons.", this);
            }

            return;
        }

        // Inactive buttons are included, since Initialize hides them all and visibility is decided
        // later from teleport data.
        _teleportButtonList = teleportButtonParent.GetComponentsInChildren<TeleportButton>(true)
            .Where(button => button != null)
            .ToList();
    }

    private void ResolveReferences()
    {
        if (_teleporterUIView == null)
        {
            _teleporterUIView = GetComponent<TeleporterUIView>();
            if (_teleporterUIView == null)
            {
                _teleporterUIView = GetComponentInChildren<TeleporterUIView>(true);
            }
        }

        // When no parent is assigned, the parent of the first TeleportButton found becomes the
        // parent, so later refreshes only collect buttons that share it.
        if (teleportButtonParent == null)
        {
            var existingButtons = GetComponentsInChildren<TeleportButton>(true);
            if (existingButtons.Length > 0 && existingButtons[0] != null)
            {
                teleportButtonParent = existingButtons[0].transform.parent;
            }
        }
    }

    private void ButtonPressedMethod(TeleportNameSO buttonID)
    {
        ButtonPressed?.Invoke(buttonID);
    }

    private void TeleportFrameClosedMethod()
    {
        TeleportFrameClosed?.Invoke();
    }
}
