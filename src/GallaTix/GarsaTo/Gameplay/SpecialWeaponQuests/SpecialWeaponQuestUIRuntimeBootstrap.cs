/*
 * Makes sure the special-weapon quest UI controller exists after the first scene loads and after
 * every later scene load, by calling SpecialWeaponQuestUIController.FindOrInstall.
 */
using UnityEngine;
using UnityEngine.SceneManagement;

namespace GallaTix.GarsaTo.Gameplay.SpecialWeaponQuests
{
    /// <summary>
    /// Installs the special-weapon UI at startup and again after every scene load.
    /// </summary>
    internal static class SpecialWeaponQuestUIRuntimeBootstrap
    {
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Initialize()
        {
            // Removing the handler before adding it keeps it registered only once if Initialize
            // runs again.
            SceneManager.sceneLoaded -= HandleSceneLoaded;
            SceneManager.sceneLoaded += HandleSceneLoaded;
            SpecialWeaponQuestUIController.FindOrInstall();
        }

        private static void HandleSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            SpecialWeaponQuestUIController.FindOrInstall();
        }
    }
}
