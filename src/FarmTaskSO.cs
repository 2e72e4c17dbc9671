/*
 * Asset describing one farm task: its identity, its cost in coins and items, its result on the
 * property, the tasks and quest it depends on, and how it counts in the property valuation. Only
 * the two requirement checks carry logic, and both treat zero, negative or incomplete entries as
 * no requirement.
 */
using System.Collections.Generic;
using UnityEngine;

[CreateAssetMenu(
    fileName = "FarmTask",
    menuName = "ScriptableObjects/Investment/Farm/FarmTask")]
public class FarmTaskSO : ScriptableObject
{
    [Header("Task Identity")]
    [Tooltip("Stable save key for this task.")]
    public string taskId;
    public string taskName;
    [TextArea]
    public string description;
    public Sprite taskIcon;
    public FarmTaskType taskType;

    [Header("Cost")]
    public int coinsCost;
    public List<FarmTaskMaterial> materials = new List<FarmTaskMaterial>();

    [Header("Result")]
    [Tooltip("Change in the property's daily income once a Productive task is completed.")]
    public int dailyEarnedIncrease;
    [Tooltip("Nights until the task completes; 0 or less completes it at once.")]
    public int daysToComplete = 1;
    [TextArea]
    public string completionMessage;

    [Header("Requirements")]
    public List<FarmTaskSO> prerequisiteTasks = new List<FarmTaskSO>();
    [Tooltip("Quest that must have succeeded before the task can start. Empty for none.")]
    public string prerequisiteQuestName;

    [Header("Valuation")]
    [Tooltip("Multiplier over the task's nominal cost in the property valuation. Negative uses the default.")]
    public float valuationPremiumMultiplier = -1f;
    [Tooltip("Value of a task that costs only items with no store price. Negative uses the default.")]
    public int itemOnlyValuationPremium = -1;

    /// <summary>
    /// A cost of zero or less counts as no coin requirement.
    /// </summary>
    public bool HasCoinRequirement()
    {
        return coinsCost > 0;
    }

    public bool HasMaterialRequirement()
    {
        // A null list, or one whose entries all lack an item or have a quantity of zero or less,
        // counts as no material requirement.
        return TryGetFirstValidMaterial(out _);
    }

    /// <summary>
    /// The first material with an item and a positive quantity; entries without one are ignored.
    /// </summary>
    public bool TryGetFirstValidMaterial(out FarmTaskMaterial material)
    {
        if (materials != null)
        {
            foreach (FarmTaskMaterial candidate in materials)
            {
                // Invalid entries are skipped rather than ending the search, so with entries of
                // quantity 0 and then 3 the second is returned.
                if (candidate != null && candidate.item != null && candidate.quantity > 0)
                {
                    material = candidate;
                    return true;
                }
            }
        }

        material = null;
        return false;
    }
}
