/*
 * On Start, reads the selected gender index from the shared settings asset and uses it as an index
 * into the player actor's portrait list. This happens only when a Dialogue System manager exists.
 * The chosen sprite becomes the actor's portrait and is also shown on the optional UI portrait
 * view.
 */
using PixelCrushers.DialogueSystem;
using UnityEngine;

public class CharacterDialoguePortraitSelector : MonoBehaviour
{
    [Header("Dependencies")]
    [SerializeField] protected CharacterGenderPortraitView characterPortraitView;
    [Header("Settings")]
    [SerializeField] protected CharacterGenderSelectedSO settings;
    
    protected Actor _characterActor;
    protected int _genderSelected;

    private void Start()
    {
        // The value is read once, so later changes to settings.genderSelection are not picked up.
        _genderSelected = settings.genderSelection;
        if (DialogueManager.instance != null)
        {
            SetCharacterDialoguePortrait();
        }
    }

    protected virtual void SetCharacterDialoguePortrait()
    {
        if (!string.IsNullOrEmpty(settings.playerActorName))
        {
            _characterActor = DialogueManager.MasterDatabase.GetActor(settings.playerActorName);
            if (_characterActor != null)
            {
                // An index outside the actor's portrait list leaves both portraits unchanged.
                if (_genderSelected >= 0 && _genderSelected < _characterActor.spritePortraits.Count)
                {
                    //Dialogue System Actor sprite
                    Sprite spriteToTake = _characterActor.spritePortraits[_genderSelected];
                    _characterActor.AssignPortraitSprite(sprite =>
                    {
                        sprite = _characterActor.spritePortraits[_genderSelected];
                    });
                    // This assignment is what sets the actor's portrait.
                    _characterActor.spritePortrait = spriteToTake;
                    //Dialogue portrait UI actor sprite
                    if (characterPortraitView != null)
                    {
                        characterPortraitView?.SetPortrait(spriteToTake);
                    }
                }
            }
        }
    }
}
