/*
 * Picks Cash's portrait sprite from the dialogue database actor named in the gender settings,
 * which are taken from the argument or else searched among loaded objects. genderSelection 0 maps
 * to portrait 0 and any other value to portrait 1. If no actor is found or the portrait index is
 * outside its list, the caller's male or female fallback is used, then the general fallback.
 */
using PixelCrushers.DialogueSystem;
using UnityEngine;

namespace GallaTix.GarsaTo.Gameplay
{
    /// <summary>
    /// Reads Cash's selected gender from the gender settings. Portrait index 0 is male;
    /// every other value uses the female portrait, then the Inspector fallbacks.
    /// </summary>
    public static class CashGenderPortraitResolver
    {
        private const int CashMalePortraitIndex = 0;
        private const int CashFemalePortraitIndex = 1;
        private const string DefaultCashActorName = "Player";

        public static Sprite Resolve(CharacterGenderSelectedSO genderSettings, Sprite maleFallback, Sprite femaleFallback, Sprite fallback = null)
        {
            CharacterGenderSelectedSO settings = genderSettings != null ? genderSettings : FindLoadedGenderSettings();
            // Missing settings count as male; for example, genderSelection 2 gives portrait index
            // 1.
            int portraitIndex = (settings != null ? settings.genderSelection : CashMalePortraitIndex) == CashMalePortraitIndex
                ? CashMalePortraitIndex
                : CashFemalePortraitIndex;
            string actorName = settings != null && !string.IsNullOrEmpty(settings.playerActorName)
                ? settings.playerActorName
                : DefaultCashActorName;
            // Without a master database no actor is looked up and only the fallback sprites apply.
            Actor cash = DialogueManager.MasterDatabase != null
                ? DialogueManager.MasterDatabase.GetActor(actorName)
                : null;

            // The index must fall within the actor's portrait list; an actor with a single
            // portrait cannot supply the female one.
            if (cash != null && portraitIndex >= 0 && portraitIndex < cash.spritePortraits.Count)
            {
                return cash.spritePortraits[portraitIndex];
            }

            Sprite inspectorFallback = portraitIndex == CashMalePortraitIndex ? maleFallback : femaleFallback;
            return inspectorFallback != null ? inspectorFallback : fallback;
        }

        private static CharacterGenderSelectedSO FindLoadedGenderSettings()
        {
            // Searches every loaded instance, inactive assets included; one with an actor name is
            // preferred, otherwise the first found is used.
            CharacterGenderSelectedSO[] loaded = Resources.FindObjectsOfTypeAll<CharacterGenderSelectedSO>();
            if (loaded == null || loaded.Length == 0)
            {
                return null;
            }

            for (int i = 0; i < loaded.Length; i++)
            {
                CharacterGenderSelectedSO candidate = loaded[i];
                if (candidate != null && !string.IsNullOrEmpty(candidate.playerActorName))
                {
                    return candidate;
                }
            }

            return loaded[0];
        }
    }
}
