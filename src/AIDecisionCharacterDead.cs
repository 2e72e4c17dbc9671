/*
 * Returns true once the first player character revives after this state is entered, and resets the
 * owning brain at that moment. The revive subscription is added on entry and removed on revive or
 * on exit.
 */
using MoreMountains.Tools;
using MoreMountains.TopDownEngine;

public class AIDecisionCharacterDead : AIDecision
{
     protected Character _character;
     protected bool _characterRespawned;

     public override void OnEnterState()
     {
          base.OnEnterState();
          // Cleared first so that a revive from an earlier visit to this state does not count.
          _characterRespawned = false;
          _character = LevelManager.Instance.Players[0];
		if (_character != null)
          {
               _character.CharacterHealth.OnRevive += OnCharacterRevive;
          }
     }

     private void OnCharacterRevive()
     {
          if (_character != null)
          {
               _character.CharacterHealth.OnRevive -= OnCharacterRevive;
               _brain.ResetBrain();
          }
          _characterRespawned = true;
     }

     public override void OnExitState()
     {
          base.OnExitState();
          if (_character != null)
          {
               _character.CharacterHealth.OnRevive -= OnCharacterRevive;
          }
     }

     public override bool Decide()
     {
          return _characterRespawned;
     }
}
