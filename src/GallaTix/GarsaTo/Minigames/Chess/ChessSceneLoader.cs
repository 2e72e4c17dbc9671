/*
 * Loads a scene by name through MMSceneLoadingManager and does nothing for a null, empty or
 * whitespace name.
 */
using UnityEngine;
using UnityEngine.SceneManagement;
using MoreMountains.Tools;

namespace GallaTix.GarsaTo.Minigames.Chess
{
    public static class ChessSceneLoader
    {
        public static void Load(string sceneName)
        {
            if (string.IsNullOrWhiteSpace(sceneName))
            {
                return;
            }
            MMSceneLoadingManager.LoadScene(sceneName);
        }
    }
}
