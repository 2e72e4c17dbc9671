/*
 * Switches between inventory menu sections, one per category button. Sections are hidden by
 * zeroing a CanvasGroup's alpha and blocking its input rather than deactivating them, so they keep
 * their state. Each switch also tells nested real-estate controllers whether their section is
 * visible and toggles the investment display on the InvestController. It hides the shared
 * information and cash profile objects while the investment or a real-estate section is open.
 * Those shared objects can be assigned, or found by name through a search that works outward
 * through the hierarchy.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class MenuCategories : MonoBehaviour
{
    [Header("Dependencies")]
    [SerializeField] private InvestController investController;
    [SerializeField] private GameObject informationObject;
    [SerializeField] private GameObject cashProfileObject;
    
    [Header("Category Buttons")]
    [SerializeField] private List<Button> categoryButtons;

    [Header("Menu Components")]
    [SerializeField] private List<CanvasGroup> menuSection;

    [Header("Settings")]
    [SerializeField] private int investmentInventoryIndex;
    
    private void Start()
    {
        if (investController == null)
        {
            investController = FindObjectOfType<InvestController>();
        }

        // Must run before ShowMenuSection(0) so the shared objects are found before their first
        // toggle.
        ResolveSharedInventoryObjects();

        // Attach button listeners for switching panels
        for (int i = 0; i < categoryButtons.Count; i++)
        {
            int index = i; // Capture index for closure
            categoryButtons[i].onClick.AddListener(() => OnCategoryButtonClick(index));
        }

        // Set initial active panel
        ShowMenuSection(0);
    }

    private void OnCategoryButtonClick(int index)
    {
        ShowMenuSection(index);
    }

    private void ShowMenuSection(int index)
    {
        // Out-of-range indexes are ignored, leaving the current section shown.
        if (index < 0 || index >= menuSection.Count) return;
        bool showInvestmentGraph = index == investmentInventoryIndex;
        bool showRealEstate = false;

        for (int i = 0; i < menuSection.Count; i++)
        {
            bool show = i == index;
            menuSection[i].alpha = show ? 1f : 0f;
            menuSection[i].interactable = show;
            menuSection[i].blocksRaycasts = show;

            // Includes inactive children, so a disabled real-estate controller is still told
            // whether its section is visible.
            var realEstate = menuSection[i].GetComponentInChildren<RealEstateSectionController>(true);
            if (show && realEstate != null)
            {
                showRealEstate = true;
            }

            if (realEstate != null)
            {
                realEstate.SetMenuSectionVisible(show);
            }
        }

        // Shared objects stay visible only for sections that are neither the investment section
        // nor hold a real-estate controller.
        SetSharedInventoryObjectsVisible(!showInvestmentGraph && !showRealEstate);
        ShowInvestmentSection(showInvestmentGraph);
    }

    private void ShowInvestmentSection(bool show)
    {
        if (investController != null)
        {
            investController.ShowInvestmentOnInventory(show);
        }
    }
    
    /// <summary>
    /// Returns to the first section rather than hiding the menu.
    /// </summary>
    public void CloseInventory()
    {
        ShowMenuSection(0); // Close inventory
    }

    private void ResolveSharedInventoryObjects()
    {
        if (informationObject == null)
        {
            var infoTransform = FindInHierarchy(transform, "Information");
            if (infoTransform != null)
            {
                informationObject = infoTransform.gameObject;
            }
        }

        if (cashProfileObject == null)
        {
            // Tries each spelling in turn, and each attempt is a full outward search, so an
            // earlier name found anywhere wins over a later name nearby.
            var cashTransform = FindInHierarchy(transform, "Cash_Portrait")
                                ?? FindInHierarchy(transform, "Cash Portrait")
                                ?? FindInHierarchy(transform, "CashProfile")
                                ?? FindInHierarchy(transform, "Cash Profile");

            if (cashTransform != null)
            {
                cashProfileObject = cashTransform.gameObject;
            }
        }
    }

    private void SetSharedInventoryObjectsVisible(bool visible)
    {
        // Repeats the lookup so that objects missing at Start are picked up on later switches;
        // assigned references skip the search.
        ResolveSharedInventoryObjects();

        if (informationObject != null)
        {
            informationObject.SetActive(visible);
        }

        if (cashProfileObject != null)
        {
            cashProfileObject.SetActive(visible);
        }
    }

    /// <summary>
    /// Searches depth-first in pre-order: each child's name is checked before its descendants, and
    /// the root itself is never compared.
    /// </summary>
    private static Transform FindChildRecursive(Transform root, string childName)
    {
        if (root == null || string.IsNullOrEmpty(childName))
        {
            return null;
        }

        for (int i = 0; i < root.childCount; i++)
        {
            Transform child = root.GetChild(i);
            if (child.name == childName)
            {
                return child;
            }

            Transform nested = FindChildRecursive(child, childName);
            if (nested != null)
            {
                return nested;
            }
        }

        return null;
    }

    /// <summary>
    /// Searches the origin's subtree, then each ancestor's whole subtree in turn, so the match
    /// under the nearest ancestor wins, taking the first one in that subtree's depth-first order.
    /// </summary>
    private static Transform FindInHierarchy(Transform origin, string childName)
    {
        Transform current = origin;
        while (current != null)
        {
            Transform found = FindChildRecursive(current, childName);
            if (found != null)
            {
                return found;
            }

            current = current.parent;
        }

        return null;
    }
}
