/*
 * Implements IInteractor by triggering the ButtonActivated component on the same GameObject. That
 * component is looked up on the first Interact and cached, and Interact does nothing if none
 * exists.
 */
using GallaTix.GarsaTo.Gameplay;
using MoreMountains.TopDownEngine;
using UnityEngine;

public class MobileElementInteractor : MonoBehaviour, IInteractor
{
    protected ButtonActivated zoneInteracted;
    protected bool isUsed;
    public bool IsUsed => isUsed;

    public void Interact()
    {
        GetZoneInteractor();
        if (zoneInteracted != null)
        {
            zoneInteracted.TriggerButtonAction();
        }
    }

    public void Restart()
    {
        
    }
    protected void GetZoneInteractor()
    {
        if (zoneInteracted == null)
        {
            zoneInteracted = GetComponent<ButtonActivated>();
        }
    }
}
