/*
 * Turns a UI button into a fast-travel choice: click, pointer enter and pointer exit each invoke a
 * matching Action with this button's teleport reference, and click and hover also play a sound.
 * Hovering shows the name box that Awake hides at start.
 */
using System;
using MoreMountains.Tools;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class TeleportButton : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
{
    /// <summary>
    /// Listeners receive teleportReference, which is null when none is set.
    /// </summary>
    public Action<TeleportNameSO> ButtonPressed;

    public Action<TeleportNameSO> ButtonEntered;

    public Action<TeleportNameSO> ButtonExited;

    [Header("Dependencies")]

    [SerializeField]
    private Transform teleportNameTransform;

    [SerializeField]
    private TextMeshProUGUI teleportNameText;

    [Header("Settings")]

    [SerializeField]
    private TeleportNameSO teleportReference;

    [Header("ClickSound")]

    [SerializeField]
    private AudioClip clickSound;

    [SerializeField]
    private AudioClip hoverSound;

    public TeleportNameSO TeleportReference => teleportReference;

    private Button _button;

    public void SetTeleportReference(TeleportNameSO reference)
    {
        teleportReference = reference;

        if (teleportNameText != null)
        {
            teleportNameText.text = teleportReference != null ? teleportReference.teleportName : string.Empty;
        }
    }

    private void Awake()
    {
        // Clicks need a Button on this same object; without one, only the hover callbacks work.
        _button = GetComponent<Button>();

        if (_button != null)
        {
            _button.onClick.AddListener(ButtonPressedMethod);
        }

        // Applies the inspector reference so the label matches it from the start.
        SetTeleportReference(teleportReference);

        SetActiveTextBox(false);
    }

    public void OnPointerEnter(PointerEventData eventData)
    {
        HoverIn();
    }

    private void ButtonPressedMethod()
    {
        ButtonPressed?.Invoke(teleportReference);

        MMSfxEvent.Trigger(clickSound);
    }

    public void OnPointerExit(PointerEventData eventData)
    {
        HoverOut();
    }

    private void HoverIn()
    {
        SetActiveTextBox(true);

        ButtonEntered?.Invoke(teleportReference);

        MMSfxEvent.Trigger(hoverSound);
    }

    private void HoverOut()
    {
        // Leaving hides the label but plays no sound.
        SetActiveTextBox(false);

        ButtonExited?.Invoke(teleportReference);
    }

    public void SetActiveTextBox(bool isActive)
    {
        if (teleportNameTransform != null)
        {
            teleportNameTransform.gameObject.SetActive(isActive);
        }
    }
}
