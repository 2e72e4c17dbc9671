/*
 * Button that sets its first child TextMeshPro label to the action asset's name once, in Awake,
 * when an asset is assigned.
 */
using TMPro;
using UnityEngine;

public class ButtonTextElementInteractable : BaseElementInteractable
{
    private TextMeshProUGUI _buttontext;

    private void Awake() {
        _buttontext = GetComponentInChildren<TextMeshProUGUI>();
        if (buttonAction != null) {
            SetButtonText(buttonAction.actionName);
        }
    }

    void SetButtonText(string text) {
        _buttontext.text = text;
    }
}
