/*
 * Tutorial panel event: Show, which is value 0 and the default, or Hide.
 */
using UnityEngine;

public enum TutorialPanelEventType
{
    Show,
    Hide
}
