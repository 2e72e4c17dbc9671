using MoreMountains.Tools;
using UnityEngine;

/// <summary>
/// A message for the alerts panel, with the icon shown beside it (may be null).
/// </summary>
public struct InvestmentMessageEvent
{
    public string Message;
    public Sprite Icon;

    static InvestmentMessageEvent e;

    public static void Trigger(string message, Sprite icon)
    {
        e.Message = message;
        e.Icon = icon;
        MMEventManager.TriggerEvent(e);
    }
}
