using UnityEngine;

/// <summary>
/// Activation of authored world objects from game state (farm upgrades, property population):
/// null entries are skipped and an object already in the wanted state gets no enable or disable
/// callbacks.
/// </summary>
public static class WorldObjectActivation
{
    public static void SetActive(GameObject target, bool active)
    {
        if (target != null && target.activeSelf != active)
        {
            target.SetActive(active);
        }
    }
}
