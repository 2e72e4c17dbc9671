/*
 * Switches scene objects on or off when the active scene was reached by train. It picks one of two
 * pairs of object lists depending on whether WorldTravelStateStore reports the Earth Empire as
 * reached. Start runs the check once when applyOnStart is set, and the component's context menu
 * can also run it. Nothing changes when no train return is recorded for this scene name.
 */
using UnityEngine;
using UnityEngine.SceneManagement;

public class TrainReturnStateApplier : MonoBehaviour
{
    [SerializeField] private bool applyOnStart = true;

    [Header("Returned By Train Before Reaching Level 3")]
    [SerializeField] private GameObject[] activateWhenReturnedByTrainBeforeReachingLevel3;
    [SerializeField] private GameObject[] deactivateWhenReturnedByTrainBeforeReachingLevel3;

    [Header("Returned By Train After Reaching Level 3")]
    [SerializeField] private GameObject[] activateWhenReturnedByTrain;
    [SerializeField] private GameObject[] deactivateWhenReturnedByTrain;

    private void Start()
    {
        if (applyOnStart)
        {
            ApplyIfReturnedByTrain();
        }
    }

    [ContextMenu("Apply If Returned By Train")]
    public void ApplyIfReturnedByTrain()
    {
        string sceneName = SceneManager.GetActiveScene().name;
        // The same progression check decides which train-return query is asked for this scene and
        // which pair of lists is applied, so the query and the lists always match.
        bool arrivedAfterReachingLevel3 = WorldTravelStateStore.HasReachedEarthEmpire();
        bool arrivedByTrain = arrivedAfterReachingLevel3
            ? WorldTravelStateStore.HasReturnedByTrainToSceneAfterReachingEarthEmpire(sceneName)
            : WorldTravelStateStore.HasReturnedByTrainToSceneBeforeReachingEarthEmpire(sceneName);

        if (!arrivedByTrain)
        {
            return;
        }

        if (arrivedAfterReachingLevel3)
        {
            ApplyObjectState(
                activateWhenReturnedByTrain,
                deactivateWhenReturnedByTrain);
            return;
        }

        ApplyObjectState(
            activateWhenReturnedByTrainBeforeReachingLevel3,
            deactivateWhenReturnedByTrainBeforeReachingLevel3);
    }

    private static void ApplyObjectState(
        GameObject[] objectsToActivate,
        GameObject[] objectsToDeactivate)
    {
        // Activation runs before deactivation, so an object placed in both lists of a pair ends up
        // inactive.
        SetObjectsActive(objectsToActivate, true);
        SetObjectsActive(objectsToDeactivate, false);
    }

    private static void SetObjectsActive(GameObject[] objects, bool active)
    {
        // Null arrays and empty slots are skipped, so any list can be left unassigned in the
        // Inspector.
        if (objects == null)
        {
            return;
        }

        for (var i = 0; i < objects.Length; i++)
        {
            if (objects[i] != null)
            {
                objects[i].SetActive(active);
            }
        }
    }
}
