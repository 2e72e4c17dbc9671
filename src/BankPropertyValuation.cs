/*
 * Values a property as its acquisition cost plus a value for each completed task that its settings
 * list. GetPropertyValue looks up the settings and saved state, GetCompletedTaskValuation matches
 * completed IDs to tasks, and GetTaskValuation prices each task from coins and materials. Missing
 * storage, settings or state give 0 instead of an error.
 */
using UnityEngine;

/// <summary>
/// Calcola la valutazione reale del patrimonio immobiliare tramite FarmSettingsSO, senza UI nè Banker.
/// </summary>
public static class BankPropertyValuation
{
    /// <summary>
    /// Used when a task's valuationPremiumMultiplier is negative; a multiplier of 0 is kept and
    /// makes the task worth 0.
    /// </summary>
    private const float DefaultTaskValuationPremium = 1.25f;
    /// <summary>
    /// Flat value for a task with nothing nominal to price but a material requirement, used when
    /// the task's own itemOnlyValuationPremium is negative.
    /// </summary>
    private const int DefaultItemOnlyTaskValuationPremium = 25;

    public static int GetPropertyValue(PropertiesStorage propertiesStorage, string propertyId)
    {
        if (propertiesStorage == null || string.IsNullOrWhiteSpace(propertyId))
        {
            return 0;
        }

        FarmSettingsSO settings = propertiesStorage.GetSettings(propertyId);
        if (settings == null)
        {
            return 0;
        }

        FarmDataSave state = null;
        propertiesStorage.TryGetState(settings, out state, true);
        // A missing state still yields the acquisition cost, since the completed part is then 0;
        // the sum is floored at 0.
        return Mathf.Max(0, settings.acquisitionCost + GetCompletedTaskValuation(settings, state));
    }

    public static int GetCompletedTaskValuation(FarmSettingsSO settings, FarmDataSave state)
    {
        if (settings == null || state == null || state.completedTaskIds == null || settings.allTasks == null)
        {
            return 0;
        }

        int total = 0;
        // Every entry counts, so an ID listed twice adds its task twice; IDs with no matching task
        // add nothing.
        for (int i = 0; i < state.completedTaskIds.Count; i++)
        {
            FarmTaskSO task = FindTaskById(settings, state.completedTaskIds[i]);
            if (task != null)
            {
                total += GetTaskValuation(task);
            }
        }

        return total;
    }

    public static int GetTaskValuation(FarmTaskSO task)
    {
        if (task == null)
        {
            return 0;
        }

        // Example: coinsCost 100 plus one material priced 20 in quantity 3 gives 160, which the
        // default premium turns into 200.
        int nominalValue = Mathf.Max(0, task.coinsCost) + GetTaskMaterialNominalValue(task);
        if (nominalValue > 0)
        {
            return Mathf.RoundToInt(nominalValue * GetTaskValuationPremium(task));
        }

        // Reached only when coins and materials sum to 0, such as materials whose store prices are
        // 0.
        if (!task.HasMaterialRequirement())
        {
            return 0;
        }

        return Mathf.Max(0, GetTaskItemOnlyValuationPremium(task));
    }

    private static float GetTaskValuationPremium(FarmTaskSO task)
    {
        if (task != null && task.valuationPremiumMultiplier >= 0f)
        {
            return task.valuationPremiumMultiplier;
        }

        return DefaultTaskValuationPremium;
    }

    private static int GetTaskItemOnlyValuationPremium(FarmTaskSO task)
    {
        if (task != null && task.itemOnlyValuationPremium >= 0)
        {
            return task.itemOnlyValuationPremium;
        }

        return DefaultItemOnlyTaskValuationPremium;
    }

    private static int GetTaskMaterialNominalValue(FarmTaskSO task)
    {
        if (task == null || task.materials == null)
        {
            return 0;
        }

        int total = 0;
        for (int i = 0; i < task.materials.Count; i++)
        {
            FarmTaskMaterial material = task.materials[i];
            if (material == null || material.item == null || material.quantity <= 0)
            {
                continue;
            }

            // Negative store prices count as 0; entries with no item or a quantity of 0 or less
            // were skipped above.
            total += Mathf.Max(0, material.item.PrizeInStore) * material.quantity;
        }

        return total;
    }

    private static FarmTaskSO FindTaskById(FarmSettingsSO settings, string taskId)
    {
        if (settings == null || settings.allTasks == null || string.IsNullOrEmpty(taskId))
        {
            return null;
        }

        // Linear scan with an exact, case-sensitive match; the first task carrying the ID wins.
        for (int i = 0; i < settings.allTasks.Count; i++)
        {
            FarmTaskSO task = settings.allTasks[i];
            if (task != null && task.taskId == taskId)
            {
                return task;
            }
        }

        return null;
    }
}
