/*
 * Lets the Teleporter on the same GameObject be activated only during Day and blocks it for every
 * other TimeOfDay value.
 */
using MoreMountains.TopDownEngine;
using GallaTix.GarsaTo.Handlers;
using UnityEngine;

public class TeleporterTimeElement : MonoBehaviour, ITimeOfDayEventElement
{
    protected Teleporter _teleporter;

    void Awake()
    {
        _teleporter = GetComponent<Teleporter>();
    }

    public void TimeofDaySwitch(TimeOfDay timeofDay)
    {
        if (_teleporter != null)
        {
            _teleporter.Activable = timeofDay == TimeOfDay.Day ? true : false;
        }
    }
}
