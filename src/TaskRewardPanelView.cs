using TMPro;
using UnityEngine;
using UnityEngine.UI;
using System.Globalization;

/// <summary>
/// Manages the display of reward information for a specific task type.
/// This component should be attached to a rewardsPanel that displays details about task rewards.
/// </summary>
public class TaskRewardPanelView : MonoBehaviour {
    [Header("Display")]
    [SerializeField] private TextMeshProUGUI taskNameText;
    [SerializeField] private TextMeshProUGUI rewardDescriptionText;
    [SerializeField] private TextMeshProUGUI yieldValueText;
    [SerializeField] private TextMeshProUGUI valuationImprovementValueText;
    [SerializeField] private Image taskIconImage;

    /// <summary>
    /// Displays the specified task information in the reward panel.
    /// </summary>
    public void DisplayTask(FarmTaskSO task)
    {
        // Shows the task with a base property value of 0, so the valuation line shows only the
        // task's own valuation.
        DisplayTask(task, 0);
    }

    public void DisplayTask(FarmTaskSO task, int currentPropertyValue)
    {
        DisplayTask(task, currentPropertyValue, null);
    }

    public void DisplayTask(FarmTaskSO task, int currentPropertyValue, FarmUpgradeManager manager)
    {
        if (task == null)
        {
            Hide();
            return;
        }

        // AWAKE PROTECTION: Ensure inspector references are found even if called before component Awake
        AutoResolveReferences();

        // Turned on before the fields are filled so a hidden panel becomes visible when a task is
        // shown.
        gameObject.SetActive(true);

        // Update task name
        if (taskNameText != null)
        {
            taskNameText.text = task.taskName;
        }

        // Update reward description
        if (rewardDescriptionText != null)
        {
            rewardDescriptionText.text = task.description;
        }

        // Update yield value from task data
        if (yieldValueText != null)
        {
            // Only productive tasks with a nonzero effect show a yield line; all others hide it.
            if (task.taskType == FarmTaskType.Productive && task.dailyEarnedIncrease != 0)
            {
                // Use manager formatting if available
                int absYield = Mathf.Abs(task.dailyEarnedIncrease);
                // The sign is added here, so the value written after it must not carry its own
                // sign.
                string yieldStr = (manager != null) ? manager.FormatTaskYieldIncrease(task) : absYield.ToString();
                string sign = task.dailyEarnedIncrease > 0 ? "+" : "-";
                
                yieldValueText.text = $"{sign}{yieldStr}";
                yieldValueText.gameObject.SetActive(true);
            }
            else
            {
                // Hide yield display for research tasks or zero yield
                yieldValueText.gameObject.SetActive(false);
            }
        }

        // Completed task candidate property value
        if (valuationImprovementValueText != null)
        {
            // A negative current value counts as 0. Example: 1200 plus a task valuation of 300
            // shows "$ 1,300".
            int projectedValue = Mathf.Max(0, currentPropertyValue) + BankPropertyValuation.GetTaskValuation(task);
            valuationImprovementValueText.text = "$ " + projectedValue.ToString("N0", CultureInfo.InvariantCulture);
            valuationImprovementValueText.gameObject.SetActive(true);
        }

        // Update task icon/sprite
        if (taskIconImage != null && task.taskIcon != null)
        {
            taskIconImage.sprite = task.taskIcon;
            taskIconImage.preserveAspect = true;
        }
    }

    /// <summary>
    /// Hides this view panel completely.
    /// </summary>
    public void Hide()
    {
        gameObject.SetActive(false);
    }

    /// <summary>
    /// Called when the component awakes.
    /// </summary>
    private void Awake()
    {
        AutoResolveReferences();
    }

    /// <summary>
    /// Auto-resolves references using a deep recursive search in the hierarchy.
    /// Includes inactive children to handle panels that are disabled at design time.
    /// </summary>
    private void AutoResolveReferences()
    {
        // Only fills in the valuation text when the inspector left it empty; the other fields are
        // never auto-resolved.
        if (valuationImprovementValueText == null)
        {
            Transform found = FindChildRecursive(transform, "ValuationImprovement_Value");
            if (found != null)
            {
                valuationImprovementValueText = found.GetComponent<TextMeshProUGUI>();
            }
        }
    }

    /// <summary>
    /// Recursively searches for a child by name, including inactive GameObjects which Unity's standard Find() ignores.
    /// </summary>
    private Transform FindChildRecursive(Transform parent, string childName)
    {
        if (parent == null || string.IsNullOrEmpty(childName)) return null;
        // The parent itself is checked first, so the root object can match. The search is
        // depth-first and returns the first match.
        if (parent.name == childName) return parent;

        for (int i = 0; i < parent.childCount; i++)
        {
            Transform result = FindChildRecursive(parent.GetChild(i), childName);
            if (result != null) return result;
        }
        return null;
    }
}
