using PixelCrushers.DialogueSystem;
using UnityEngine;

/// <summary>
/// An NPC the player can invest with. Its DialogueActor name is the key InvestController maps it
/// by, and its minimap icon marks the NPC while an investment with it is active.
/// </summary>
public class InvestmentCharacter : MonoBehaviour
{
    [Tooltip("The NPC's dialogue actor; found on this object or its children when empty.")]
    [SerializeField] private DialogueActor investmentActor;
    [SerializeField] private GameObject minimapIcon;

    public DialogueActor InvestmentActor
    {
        get
        {
            if (investmentActor == null)
            {
                investmentActor = GetComponentInChildren<DialogueActor>(true);
            }

            return investmentActor;
        }
    }

    public void SetActiveMinimapIcon(bool isActive)
    {
        if (minimapIcon != null)
        {
            minimapIcon.SetActive(isActive);
        }
    }
}
