/*
 * Spawns two currency-exchange NPC prefabs from Resources under named anchor objects whenever a
 * scene whose name contains "Level3" loads. A static hook registered before the first scene load
 * listens for sceneLoaded. For a matching scene it creates a helper object inside that scene and
 * runs a coroutine on it. The coroutine waits two frames, then takes each prefab in turn: it skips
 * the prefab if an object with the prefab's name already exists in that scene, and otherwise
 * parents a new instance to the anchor at a fixed local offset. Lookups scan every loaded
 * Transform, including inactive ones, and keep only those in the loaded scene.
 */
using UnityEngine;
using UnityEngine.SceneManagement;

namespace GallaTix.GarsaTo.Gameplay.Level3
{
    /// <summary>
    /// Saves should not depend on ad-hoc prefab edits elsewhere: this fail-safe
    /// restores the two Level 3 exchangers after each scene initialization.
    /// </summary>
    public class Level3CurrencyExchangeNpcSpawner : MonoBehaviour
    {
        /// <summary>
        /// Matched as a case-insensitive substring, so any scene whose name contains it, such as
        /// "level3_Boss", triggers spawning.
        /// </summary>
        private const string Level3SceneToken = "Level3";
        private const string OrcPrefabPath = "NPCs/Level3CurrencyExchange/NPC_Cambista_Orc_CommonToOrc";
        private const string HumanPrefabPath = "NPCs/Level3CurrencyExchange/NPC_Cambista_Humano_OrcToCommon";

        /// <summary>
        /// Static, so it needs no instance in any scene, and it runs before the first scene's
        /// sceneLoaded is raised.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void RegisterSceneCallback()
        {
            // Unsubscribing first means a repeated call still leaves exactly one subscription.
            SceneManager.sceneLoaded -= HandleSceneLoaded;
            SceneManager.sceneLoaded += HandleSceneLoaded;
        }

        private static void HandleSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            if (!scene.IsValid() || scene.name.IndexOf(Level3SceneToken, System.StringComparison.OrdinalIgnoreCase) < 0)
                return;
            // The coroutine needs a live MonoBehaviour. Moving the helper into the loaded scene
            // ties its lifetime to that scene, so unloading the scene also ends the coroutine.
            var helper = new GameObject("Level3CurrencyExchangeNpcSpawner");
            SceneManager.MoveGameObjectToScene(helper, scene);
            helper.AddComponent<Level3CurrencyExchangeNpcSpawner>().StartCoroutine(SpawnAfterSceneInitialization(scene));
        }

        private static System.Collections.IEnumerator SpawnAfterSceneInitialization(Scene scene)
        {
            // The scene is loaded while progression callbacks can still be running.
            // Two yields keep this idempotent and after the required prefab instances.
            yield return null;
            yield return null;
            // The offsets are local to each anchor. The orc prefab sits 1.25 right of and 1.6
            // below the "TiendaOrc" origin.
            SpawnAtAnchor(scene, OrcPrefabPath, "TiendaOrc", new Vector3(1.25f, -1.6f, 0f));
            SpawnAtAnchor(scene, HumanPrefabPath, "TiendaOrcSubterranea", new Vector3(-1.35f, 0.25f, 0f));
        }

        private static void SpawnAtAnchor(Scene scene, string resourcePath, string anchorName, Vector3 localPosition)
        {
            // A missing resource is skipped silently. The duplicate check looks for the prefab's
            // name anywhere in the scene, not only under the anchor, so a copy placed elsewhere
            // also suppresses spawning.
            GameObject prefab = Resources.Load<GameObject>(resourcePath);
            if (prefab == null || FindSceneObject(scene, prefab.name) != null)
                return;
            Transform anchor = FindSceneTransform(scene, anchorName);
            if (anchor == null)
            {
                Debug.LogWarning("[Level3CurrencyExchangeNpcSpawner] No se encontró el punto '" + anchorName + "'.");
                return;
            }
            GameObject instance = Instantiate(prefab, anchor);
            // Renaming strips the "(Clone)" suffix Unity adds, which lets the name-based duplicate
            // check find this instance later.
            instance.name = prefab.name;
            instance.transform.localPosition = localPosition;
            instance.transform.localRotation = Quaternion.identity;
        }
        private static GameObject FindSceneObject(Scene scene, string objectName)
        {
            Transform found = FindSceneTransform(scene, objectName);
            return found != null ? found.gameObject : null;
        }

        private static Transform FindSceneTransform(Scene scene, string objectName)
        {
            // Includes inactive objects and assets; the scene comparison drops assets and objects
            // in other scenes. When names repeat, the first match in enumeration order wins.
            foreach (Transform item in Resources.FindObjectsOfTypeAll<Transform>())
            {
                if (item != null && item.name == objectName && item.gameObject.scene == scene)
                    return item;
            }
            return null;
        }
    }
}
