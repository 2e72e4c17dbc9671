/*
 * Switches the player's visible model to match a gender index, then rebinds everything that points
 * at the model. That covers the damage flicker renderer, the animators on the character and its
 * weapon handlers, the outfit appearance, the switch VFX and the feedbacks. At initialization the
 * index comes from the loaded save when there is one, otherwise from the settings asset's stored
 * data. Input switching is turned off, so models change only through SelectGender.
 */
using MoreMountains.Feedbacks;
using MoreMountains.Tools;
using MoreMountains.TopDownEngine;
using UnityEngine;

public class CharacterGenderSelection : CharacterSwitchModel
{
    [Header("Settings")]
    [SerializeField] protected CharacterGenderSelectedSO settings;
    protected MMF_Player _damageFeedbacks;
    protected CharacterHandleWeapon _characterHandleWeapon;
    protected PlayerOutfitController _playerOutfitController;

    protected override void Initialization()
    {
        base.Initialization();
        int savedGenderId;
        // A loaded save game takes priority over the settings asset's own stored value.
        if (!GameDataSaveLoaderController.TryGetCurrentLoadedGenderId(out savedGenderId))
        {
            savedGenderId = settings.LoadData();
        }
        settings.genderSelection = savedGenderId;
        SelectGender(settings.genderSelection);
    }

    /// <summary>
    /// Left empty so the base class's input-driven model switching never runs.
    /// </summary>
    protected override void HandleInput()
    {
    }

    public virtual void SelectGender(int currentIndex)
    {
        SelectingCharacterModel(currentIndex);
    }

    protected virtual void SelectingCharacterModel(int selection)
    {
        // With one model or none, nothing is switched, rebound or refreshed.
        if (CharacterModels.Length <= 1) return;
        
        // All models are hidden before the range check. An out-of-range selection leaves every
        // model inactive, with CurrentIndex holding that invalid value.
        for (int i = 0; i < CharacterModels.Length; i++)
        {
            CharacterModels[i].gameObject.SetActive(false);
        }

        CurrentIndex = selection;

        if (CurrentIndex >= 0 && CurrentIndex < CharacterModels.Length)
        {
            // The requested index is stored before any Random override, so in Random mode the
            // stored gender may differ from the model shown.
            settings.genderSelection = CurrentIndex;
            if (NextCharacterChoice == NextModelChoices.Random)
            {
                CurrentIndex = Random.Range(0, CharacterModels.Length);
            }
            CharacterModels[CurrentIndex].gameObject.SetActive(true);

            _character.CharacterModel = CharacterModels[CurrentIndex];

            // The flicker is rebound before the animator so damage flashes the newly visible
            // sprite.
            AssigningSpriteToFlicker();
            
            if (AutoBindAnimator)
            {
                // The Animator comes from the newly active model. The first-found weapon handler,
                // the bind message, and every weapon handler with AutomaticallyBindAnimator and an
                // equipped weapon all move to it. Those weapons are re-owned and their parameters
                // re-initialized so their animations drive the new animator.
                _character.CharacterAnimator = CharacterModels[CurrentIndex].gameObject.MMGetComponentNoAlloc<Animator>();
                _character.AssignAnimator(true);
                AssignCharacterHandlerWeaponAnimator();
                
                SendMessage(_bindAnimatorMessage, SendMessageOptions.DontRequireReceiver);

                CharacterHandleWeapon[] handleWeapons = _character.FindAbilities<CharacterHandleWeapon>();
                foreach (var characterHandleWeapon in handleWeapons)
                {
                    if (characterHandleWeapon.AutomaticallyBindAnimator)
                    {
                        if (characterHandleWeapon.CurrentWeapon != null)
                        {
                            characterHandleWeapon.CharacterAnimator = _character.CharacterAnimator;
                            characterHandleWeapon.CurrentWeapon.SetOwner(_character, characterHandleWeapon);
                            characterHandleWeapon.CurrentWeapon.InitializeAnimatorParameters();
                        }
                    }
                }
            }
            // Runs after the model swap so the outfit applies to the active model.
            RefreshOutfitAppearance();
            
            if (_instantiatedVFX != null)
            {
                _instantiatedVFX.gameObject.SetActive(true);
                // The switch VFX is placed at this character's position before playing.
                _instantiatedVFX.transform.position = this.transform.position;
                _instantiatedVFX.Play();
            }
            
            PlayAbilityStartFeedbacks();
        }
    }

    protected virtual void AssigningSpriteToFlicker()
    {
        if (_damageFeedbacks == null)
        {
            // Cached after the first lookup. If the damage feedbacks are not an MMF_Player, the
            // cast gives null and flicker binding is skipped.
            _damageFeedbacks = _character.CharacterHealth.DamageMMFeedbacks as MMF_Player;
        }
        if (_damageFeedbacks != null)
        {
            // The flicker targets the current model's SpriteRenderer.
            _damageFeedbacks.GetFeedbackOfType<MMF_Flicker>().BoundRenderer = CharacterModels[CurrentIndex].GetComponent<SpriteRenderer>();
        }
    }

    protected virtual void AssignCharacterHandlerWeaponAnimator()
    {
        if (_characterHandleWeapon == null)
        {
            _characterHandleWeapon = _character.FindAbility<CharacterHandleWeapon>();
        }

        _characterHandleWeapon.CharacterAnimator = _character.CharacterAnimator;
    }

    protected virtual void RefreshOutfitAppearance()
    {
        if (_playerOutfitController == null)
        {
            // The outfit controller is optional; without one, no refresh happens.
            _playerOutfitController = GetComponent<PlayerOutfitController>();
        }

        if (_playerOutfitController != null)
        {
            _playerOutfitController.RefreshAppearance();
        }
    }
}
