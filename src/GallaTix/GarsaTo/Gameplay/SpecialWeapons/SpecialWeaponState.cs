/*
 * Persists the chosen special weapon family as a small JSON entry in the game save under a single
 * key. TryGetSelectedFamily reads and validates that entry, SetSelectedFamily overwrites it, and
 * ClearSelection and ResetForNewGame remove it.
 */
using MoreMountains.Tools;
using System;
using UnityEngine;

namespace GallaTix.GarsaTo.Gameplay.SpecialWeapons
{
    [Serializable]
    internal sealed class SpecialWeaponSelectionSaveData
    {
        /// <summary>
        /// Starts at -1, so an entry whose JSON lacks the field reads back as -1.
        /// </summary>
        public int family = -1;
    }

    public static class SpecialWeaponSelectionState
    {
        private const string GameSaveKey = "specialWeaponSelection";

        public static bool TryGetSelectedFamily(out SpecialWeaponFamily family)
        {
            // Bubble is only a placeholder for the out parameter when the method returns false;
            // callers must check the bool.
            family = SpecialWeaponFamily.Bubble;

            string entry = MMSaveLoadManagerMethodJson.GetGameSaveEntry(GameSaveKey);
            if (string.IsNullOrWhiteSpace(entry))
            {
                return false;
            }

            try
            {
                SpecialWeaponSelectionSaveData data = JsonUtility.FromJson<SpecialWeaponSelectionSaveData>(entry);

                // Rejects stored numbers that match no family member, such as values left over
                // from an older enum layout.
                if (data == null || !Enum.IsDefined(typeof(SpecialWeaponFamily), data.family))
                {
                    return false;
                }

                family = (SpecialWeaponFamily)data.family;

                return true;
            }
            catch (Exception exception)
            {
                // Malformed JSON is logged and treated the same as having no selection.
                Debug.LogWarning("[SpecialWeapons] Unable to load the selected family: " + exception.Message);

                return false;
            }
        }

        public static void SetSelectedFamily(SpecialWeaponFamily family)
        {
            SpecialWeaponSelectionSaveData data = new()
            {
                family = (int)family
            };

            MMSaveLoadManagerMethodJson.SetGameSaveEntry(GameSaveKey, JsonUtility.ToJson(data));
        }

        public static void ClearSelection()
        {
            MMSaveLoadManagerMethodJson.RemoveGameSaveEntry(GameSaveKey);
        }

        public static void ResetForNewGame()
        {
            ClearSelection();
        }
    }
}
