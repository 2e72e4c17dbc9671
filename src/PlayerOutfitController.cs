using System;
using UnityEngine;

/// <summary>
/// Shows the pieces of the player's equipped outfit: every listed object of that outfit is active
/// and the objects of all other outfits are hidden.
/// </summary>
public class PlayerOutfitController : MonoBehaviour
{
    [Serializable]
    public class OutfitVisual
    {
        public string outfitId;
        public GameObject[] objects;
    }

    [SerializeField] private CharacterOutfitStateSO outfitState;
    [SerializeField] private OutfitVisual[] outfitVisuals = Array.Empty<OutfitVisual>();

    public string EquippedOutfitId { get; private set; }

    private void Start()
    {
        RefreshAppearance();
    }

    /// <summary>
    /// Reads the current user's outfit state again, so a purchase or a gender switch shows at once.
    /// </summary>
    public void RefreshAppearance()
    {
        if (outfitState != null)
        {
            outfitState.InitializeSaver(ManagerLogin.UserEmail);
            EquippedOutfitId = outfitState.LoadData().equippedOutfitId;
        }

        if (outfitVisuals == null)
        {
            return;
        }

        foreach (OutfitVisual visual in outfitVisuals)
        {
            if (visual?.objects == null) continue;
            bool equipped = !string.IsNullOrEmpty(visual.outfitId) && visual.outfitId == EquippedOutfitId;
            foreach (GameObject piece in visual.objects)
            {
                WorldObjectActivation.SetActive(piece, equipped);
            }
        }
    }
}
