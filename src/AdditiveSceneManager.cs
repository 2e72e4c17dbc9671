using UnityEngine.SceneManagement;

/// <summary>
/// Tells whether any scene is still loading, additive ones included (a scene being loaded is listed
/// by the SceneManager before it reports isLoaded).
/// </summary>
public static class AdditiveSceneManager
{
    public static bool IsAnySceneLoading
    {
        get
        {
            for (int i = 0; i < SceneManager.sceneCount; i++)
            {
                if (!SceneManager.GetSceneAt(i).isLoaded)
                {
                    return true;
                }
            }

            return false;
        }
    }
}
