/*
 * Forwards attack-hitbox calls, such as those fired from animation clips, to a CharacterBattle.
 * The target comes from Bind or, failing that, from the first CharacterBattle found on this object
 * or a parent, and every call is silently skipped until one exists.
 */
using UnityEngine;

namespace GallaTix.GarsaTo.Gameplay
{
    public class CharacterBattleAnimationEventRelay : MonoBehaviour
    {
        private CharacterBattle _characterBattle;

        public void Bind(CharacterBattle characterBattle)
        {
            _characterBattle = characterBattle;
        }

        /// <summary>
        /// Looks up the parent only while no target is held, so a bound target is kept and a
        /// missing one is retried on each call.
        /// </summary>
        private void ResolveCharacterBattle()
        {
            if (_characterBattle == null)
                _characterBattle = GetComponentInParent<CharacterBattle>();
        }

        public void OpenAttackHitbox()
        {
            ResolveCharacterBattle();
            _characterBattle?.OpenAttackHitbox();
        }

        public void CloseAttackHitbox()
        {
            ResolveCharacterBattle();
            _characterBattle?.CloseAttackHitbox();
        }

        public void TriggerAttackHitbox()
        {
            ResolveCharacterBattle();
            _characterBattle?.TriggerAttackHitbox();
        }

        public void AnimationEvent_OpenAttackHitbox()
        {
            OpenAttackHitbox();
        }

        public void AnimationEvent_CloseAttackHitbox()
        {
            CloseAttackHitbox();
        }

        public void AnimationEvent_TriggerAttackHitbox()
        {
            TriggerAttackHitbox();
        }
    }
}
