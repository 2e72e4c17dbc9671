/*
 * Shows the train travel menu when a "TrainEntered" game event arrives and hides it on
 * "TrainExited". Visibility is switched on the first child only, so this object stays active and
 * keeps listening from Start until it is destroyed. Each showing rebuilds one destination button
 * per kingdom except the view's own kingdom. Controller calls open and close the confirmation
 * screen and its coin warning.
 */
using MoreMountains.InventoryEngine;
using MoreMountains.Tools;
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class UITrainView : ViewBase, MMEventListener<MMGameEvent>
{
    public KingdomName kingdomName;

    [SerializeField] private ButtonTextElementInteractable levelBtn;
    [SerializeField] private ButtonInteractableActionSO[] buttonsActions;
    [SerializeField] private Transform buttonsContainer;
    [SerializeField] private RectTransform confirmScreen;
    [SerializeField] private Text kingdomTargetText;
    [SerializeField] private Text warningText;
    [SerializeField] private ButtonTextElementInteractable[] confirmScreenBtns;

    /// <summary>
    /// Hides the panel at startup. The confirm screen buttons are activated here, while the confirm
    /// screen itself stays closed until ShowConfirmScreen is called.
    /// </summary>
    private void Start()
    {
        EventRegister.MMEventStartListening<MMGameEvent>(this);
        Disable();
        foreach (var item in confirmScreenBtns)
        {
            item.SetActive(true);
        }
    }

    private void OnDestroy()
    {
        EventRegister.MMEventStopListening<MMGameEvent>(this);
    }

    public void OnMMEvent(MMGameEvent gameEvent)
    {
        switch (gameEvent.EventName)
        {
            case "TrainEntered":
                ShowTrainView();
                break;
            case "TrainExited":
                Disable();
                break;
        }
    }

    public void ShowTrainView()
    {
        if (transform != null)
            transform.GetChild(0).gameObject.SetActive(true);
        Initialize();
    }

    public override void Disable()
    {
        if (transform != null)
            transform.GetChild(0).gameObject.SetActive(false);
    }

    /// <summary>
    /// Rebuilds from scratch on each showing. Old buttons are destroyed first so repeated entries
    /// do not stack duplicates. Unity destroys them at the end of the frame, so they remain
    /// children until then.
    /// </summary>
    public override void Initialize()
    {
        CloseConfirmScreen();
        foreach (Transform item in buttonsContainer)
        {
            Destroy(item.gameObject);
        }

        // Pairs kingdoms with actions by array index, so buttonsActions needs at least four
        // entries in Earth, Fire, Sun, Water order.
        Dictionary<KingdomName, ButtonInteractableActionSO> levelActions = new()
        {
            { KingdomName.EarthKingdom, buttonsActions[0] },
            { KingdomName.FireKingdom, buttonsActions[1] },
            { KingdomName.SunKingdom, buttonsActions[2] },
            { KingdomName.WaterKingdom, buttonsActions[3] }
        };

        foreach (KingdomName kingdom in Enum.GetValues(typeof(KingdomName)))
        {
            if(kingdom != kingdomName)
            {
                var newVar = Instantiate(levelBtn, buttonsContainer);
                newVar.SetActive(true);
                newVar.name = kingdom.ToString();
                var text = newVar.GetComponentInChildren<TextMeshProUGUI>();
                if (text != null)
                    text.text = kingdom.ToString();
                // A kingdom without an entry in the map still gets a labeled button, but no
                // action.
                if(levelActions.TryGetValue(kingdom, out var actions))
                {
                    newVar.SetButtonAction(actions);
                }
            }

        }

    }

    public void ShowConfirmScreen(string text)
    {
        confirmScreen.gameObject.SetActive(true);
        warningText.gameObject.SetActive(false);
        kingdomTargetText.text = text;
    }

    public void CloseConfirmScreen()
    {
        confirmScreen.gameObject.SetActive(false);
        warningText.gameObject.SetActive(false);
    }

    /// <summary>
    /// Leaves the confirm screen open, so the warning appears alongside the chosen destination. The
    /// next ShowConfirmScreen or CloseConfirmScreen hides it again.
    /// </summary>
    public void ShowWarningMessage()
    {
        warningText.gameObject.SetActive(true);
    }
}
