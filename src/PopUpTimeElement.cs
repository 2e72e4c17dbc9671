/*
 * Reacts to time-of-day switch events by toggling a pop-up object, a child collider and a set of
 * day-only objects. Awake starts with the pop-up and collider hidden. Day hides both and shows the
 * day objects. Night enables the collider and hides the day objects but leaves the pop-up hidden.
 * Any other TimeOfDay value changes nothing.
 */
using UnityEngine;
using GallaTix.GarsaTo.Handlers;

public class PopUpTimeElement : MonoBehaviour, ITimeOfDayEventElement
{
    [Header("Dependencies")]
    [SerializeField] protected Transform popUpObject;
    [SerializeField] protected Transform[] elementsToDesactivate;
    protected Collider2D _collider;

    void Awake()
    {
        // The first Collider2D in this object or its children is used, and its whole GameObject is
        // toggled, not just the component.
        _collider = GetComponentInChildren<Collider2D>();
        SetActivePopUpObject(false);
        SetActiveCollider(false);
    }

    /// <summary>
    /// The setters are virtual, so subclasses can change what each state change does.
    /// </summary>
    protected virtual void SetActivePopUpObject(bool isActive)
    {
        if (popUpObject != null)
        {
            popUpObject.gameObject.SetActive(isActive);
        }
    }

    protected virtual void SetActiveCollider(bool isActive)
    {
        if (_collider != null)
        {
            _collider.gameObject.SetActive(isActive);
        }
    }

    protected virtual void SetActiveDaysElements(bool isActive)
    {
        foreach (Transform item in elementsToDesactivate)
        {
            if (item != null) {
                item.gameObject.SetActive(isActive);
            }
        }
    }

    public void TimeofDaySwitch(TimeOfDay timeofDay)
    {
        switch (timeofDay)
        {
            case TimeOfDay.Day:
                SetActivePopUpObject(false);
                SetActiveCollider(false);
                SetActiveDaysElements(true);
                break;
            case TimeOfDay.Night:
                // Only the collider is enabled at night; the pop-up object itself stays as it was.
                SetActiveCollider(true);
                SetActiveDaysElements(false);
                break;
        }

    }
}
