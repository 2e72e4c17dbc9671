/*
 * Turns inventory pickups and investment messages into on-screen alerts, each an instance of a
 * prefab placed under one shared container. Both handlers run the same sequence: create the alert,
 * show it, drop the oldest alert when the cap is reached, record the new one and start a timer
 * coroutine that later hides and destroys it. The start line image is shown only while alerts are
 * active, so every change to the list is followed by SetStartLine.
 */
using GallaTix.GarsaTo.Handlers;
using MoreMountains.InventoryEngine;
using MoreMountains.Tools;
using System.Collections;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class AlertsUIManager : MonoBehaviour, MMEventListener<MMInventoryEvent>, MMEventListener<InvestmentMessageEvent>
{
    [SerializeField] private GameObject alertPrefab;
    [SerializeField] private Transform alertContainer;
    [SerializeField] private float alertDuration = 5f;
    [SerializeField] private int maxAlerts = 4;
    [SerializeField] private Image startLine;

    /// <summary>
    /// Alerts are kept in creation order, so index 0 is the oldest and is the first one the cap
    /// removes.
    /// </summary>
    private List<GameObject> activeAlerts = new List<GameObject>();


    private void OnEnable()
    {
        SetStartLine();
        StartListeningEvent();
        EventRegister.MMEventStartListening<InvestmentMessageEvent>(this);
    }

    public void StartListeningEvent() => EventRegister.MMEventStartListening<MMInventoryEvent>(this);
    public void StopListentingEvent() => EventRegister.MMEventStopListening<MMInventoryEvent>(this);

    public void ShowAlert(string itemName, int itemNumber, Sprite icon)
    {
        GameObject alertObj = Instantiate(alertPrefab, alertContainer);
        AlertUI ui = alertObj.GetComponent<AlertUI>();

        string message = $"Recibiste X{itemNumber} {itemName}";
        ui.SetAlert(message, icon);
        ui.ShowAlert();

        // The cap check runs after the new alert is created but before it is added. With maxAlerts
        // 4, the fifth alert destroys the first and the list stays at four.
        if (activeAlerts.Count >= maxAlerts)
        {
            GameObject oldest = activeAlerts[0];
            activeAlerts.RemoveAt(0);
            Destroy(oldest);
        }

        activeAlerts.Add(alertObj);
        StartCoroutine(HideAlertAfterDelay(alertObj, alertDuration));
        SetStartLine();
    }

    public void ShowMessageAlert(string message, Sprite icon)
    {
        GameObject alertObj = Instantiate(alertPrefab, alertContainer);
        AlertUI ui = alertObj.GetComponent<AlertUI>();

        ui.SetAlert(message, icon);
        ui.ShowAlert();

        if (activeAlerts.Count >= maxAlerts)
        {
            GameObject oldest = activeAlerts[0];
            activeAlerts.RemoveAt(0);
            Destroy(oldest);
        }

        activeAlerts.Add(alertObj);
        StartCoroutine(HideAlertAfterDelay(alertObj, alertDuration));
        SetStartLine();
    }

    private void SetStartLine()
    {
        startLine.gameObject.SetActive(activeAlerts.Count > 0);
    }

    private IEnumerator HideAlertAfterDelay(GameObject alertObject, float delay)
    {
        yield return new WaitForSeconds(delay);

        // An alert already removed by the cap was destroyed at that point, so its timer finds it
        // missing here and does nothing.
        if (activeAlerts.Contains(alertObject))
        {
            AlertUI ui = alertObject.GetComponent<AlertUI>();
            ui.HideAlert();
            activeAlerts.Remove(alertObject);
            Destroy(alertObject);
            SetStartLine();
        }
    }

    public void OnMMEvent(MMInventoryEvent eventType)
    {
        // Items gained through sales or purchases raise no alert. Only picks of at least one unit
        // do, and the alert shows the picked quantity.
        if (eventType.Source == ItemSourceType.SalePurchase)
        {
            return;
        }

        if (eventType.InventoryEventType == MMInventoryEventType.Pick)
        {
            if (eventType.Quantity >= 1)
            {
                InventoryItem item = eventType.EventItem;
                string itemName = item.ItemName;
                int itemNumber = eventType.Quantity;
                Sprite itemIcon = item.Icon;
                ShowAlert(itemName, itemNumber, itemIcon);
            }
        }
    }

    public void OnMMEvent(InvestmentMessageEvent eventType)
    {
        // Empty or whitespace-only messages are dropped instead of creating a blank alert.
        if (string.IsNullOrWhiteSpace(eventType.Message))
        {
            return;
        }

        ShowMessageAlert(eventType.Message, eventType.Icon);
    }


    private void OnDisable()
    {
        StopListentingEvent();
        EventRegister.MMEventStopListening<InvestmentMessageEvent>(this);
    }
}
