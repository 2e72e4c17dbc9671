/*
 * Activates its own GameObject in Initialize and deactivates it in Conclude, and exposes the
 * inspector-set indicationID through a read-only property.
 */
using UnityEngine;

public class OnBoardingIndication : MonoBehaviour
{
    #region Inspector
    [SerializeField]
    private int indicationID;
    [SerializeField]
    private IndicationItem[] indicationItems;
    #endregion

    #region public variables
    public int IndicationID => indicationID;
    #endregion

    public void Initialize()
    {
        gameObject.SetActive(true);
    }

    public void Conclude()
    {
        gameObject.SetActive(false);
    }
}
