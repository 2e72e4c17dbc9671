using System.Collections.Generic;
using MoreMountains.Tools;
using MoreMountains.TopDownEngine;
using PixelCrushers.DialogueSystem;
using UnityEngine;

/// <summary>
/// Reference-counted modal UI/input ownership shared by pausing, dialogues,
/// and full-screen menus.
///
/// Presentation ownership is global; gameplay blocking is counted separately.
/// A non-blocking overlay can therefore acquire HUD ownership while its parent
/// menu retains the gameplay-input lock that was established earlier, without
/// a second demand unfreezing the player.
/// </summary>
public static class ModalGameplayUI
{
    static readonly HashSet<Object> Owners = new HashSet<Object>();
    static readonly HashSet<Object> BlockingOwners = new HashSet<Object>();
    static Character _character;
    static bool _frozeCharacter;

    public static bool IsActive => Owners.Count > 0;
    public static bool BlocksGameplay => BlockingOwners.Count > 0;

    // Domain-reload-disabled play sessions retain static state across Play
    // mode. Clear both ownership sets and the saved Character reference.
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    static void ResetStatics()
    {
        Owners.Clear();
        BlockingOwners.Clear();
        _character = null;
        _frozeCharacter = false;
    }

    public static void Acquire(Object owner, bool blockGameplay = true)
    {
        // Null owners and repeat acquisitions are ignored, so each owner counts once.
        if (owner == null || !Owners.Add(owner)) return;

        // Only the first blocking owner captures and freezes the player. Later owners change no
        // player state.
        if (blockGameplay && BlockingOwners.Add(owner) && BlockingOwners.Count == 1)
        {
            _character = LevelManager.HasInstance &&
                         LevelManager.Instance.Players != null &&
                         LevelManager.Instance.Players.Count > 0
                ? LevelManager.Instance.Players[0]
                : null;
            // Only a character in the Normal condition is frozen, so one that is dead or already
            // frozen by something else is left alone.
            _frozeCharacter = _character != null && _character.ConditionState.CurrentState == CharacterStates.CharacterConditions.Normal;
            if (_frozeCharacter) _character.Freeze();
            ClearGameplayInput();
        }

        RefreshHUD();
    }

    // Reassert the freeze while gameplay is blocked, in case the character
    // has returned to its normal condition in the meantime.
    public static void MaintainPlayerLock()
    {
        if (!BlocksGameplay || _character == null ||
            _character.ConditionState.CurrentState !=
            CharacterStates.CharacterConditions.Normal)
            return;

        _frozeCharacter = true;
        _character.Freeze();
    }

    // Cancellation may arrive along several paths. Releasing an owner that
    // was never acquired, or releasing twice, is therefore harmless.
    public static void Release(Object owner)
    {
        if (!Owners.Remove(owner)) return;

        // The player is unfrozen only when the last blocking owner leaves. This is skipped during
        // an active conversation, or if the character left the Frozen state for another reason.
        if (BlockingOwners.Remove(owner) && BlockingOwners.Count == 0)
        {
            // Input is cleared before unfreezing too, so a button held while the modal closes does
            // not act in play.
            ClearGameplayInput();
            if (_frozeCharacter && _character != null &&
                !DialogueManager.isConversationActive &&
                _character.ConditionState.CurrentState ==
                CharacterStates.CharacterConditions.Frozen)
                _character.UnFreeze();
            _character = null;
            _frozeCharacter = false;
        }

        // Runs on every successful acquire and release, since a non-blocking owner still changes
        // presentation.
        RefreshHUD();
    }

    // Discards raw movement state and forces every button to its released
    // state, so input held while a modal was shown does not leak into play.
    static void ClearGameplayInput()
    {
        if (!InputManager.HasInstance) return;
        InputManager.Instance.ResetMovementInputState();
        InputManager.Instance.ForceAllButtonStatesTo(MoreMountains.Tools.MMInput.ButtonStates.ButtonUp);
    }

    static void RefreshHUD()
    {
        if (GUIManagerExtended.HasInstance)
            GUIManagerExtended.Instance.RefreshModalPresentation();
    }
}
