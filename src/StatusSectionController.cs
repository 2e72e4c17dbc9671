/*
 * Keeps a status panel in step with the player's weapon inventory, shoes inventory and
 * health-upgrade collection. Unity lifecycle calls and two event streams lead to the same display
 * methods: inventory events and health-upgrade collection events. Inventory events are filtered by
 * player, then either re-read a whole inventory or show the item being used. Health-upgrade slots
 * are found by name in the hierarchy and tinted from a shared collection state. The section
 * containers are forced active, and given a fallback size, before each refresh, so a panel saved
 * hidden or collapsed still shows up.
 */
using System;
using MoreMountains.InventoryEngine;
using MoreMountains.Tools;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class StatusSectionController : MonoBehaviour, MMEventListener<MMInventoryEvent>, MMEventListener<HealthUpgradeCollectionEvent>
{
    [Header("Inventory")]
    [SerializeField] private string PlayerID = "Player1";
    [SerializeField] private string WeaponInventoryName = "KoalaWeaponInventory";
    [SerializeField] private string ShoesInventoryName = "KoalaKeyInventory";
    /// <summary>
    /// Applied only when a section's rect has collapsed to zero; see EnsureRectSize.
    /// </summary>
    [SerializeField] private Vector2 WeaponSectionSize = new Vector2(400f, 200f);
    [SerializeField] private Vector2 ShoesSectionSize = new Vector2(400f, 200f);

    [Header("Weapon Section")]
    [SerializeField] private GameObject WeaponSectionContainer;
    [SerializeField] private Image WeaponBoardImage;
    [SerializeField] private Sprite WeaponDefaultIcon;
    [SerializeField] private Image WeaponIcon;
    [SerializeField] private Text WeaponTitle;
    [SerializeField] private Text WeaponShortDescription;
    [SerializeField] private Text WeaponDescription;
    [SerializeField] private Text WeaponQuantityText;
    [SerializeField] private Text WeaponStrengthText;
    [SerializeField] private Text WeaponAttackSpeedText;

    [Header("Shoes Section")]
    [SerializeField] private GameObject ShoesSectionContainer;
    [SerializeField] private Image ShoesBoardImage;
    [SerializeField] private Sprite ShoesDefaultIcon;
    [SerializeField] private Image ShoesIcon;
    [SerializeField] private Text ShoesTitle;
    [SerializeField] private Text ShoesSpeedText;

    [Header("Health Upgrade Section")]
    [SerializeField] private GameObject HealthUpgradeSectionContainer;
    [SerializeField] private string HealthUpgradeRootName = "UnlockeableHealthUpgrades";
    [SerializeField] private Color LockedHealthUpgradeTint = Color.black;
    [SerializeField] private Color UnlockedHealthUpgradeTint = Color.white;
    [SerializeField] private bool HideQuestionMarkWhenUnlocked = true;

    /// <summary>
    /// Each ID is both the child object name searched for under the upgrade root and the key passed
    /// to HealthUpgradeCollectionState.IsCollected.
    /// </summary>
    private static readonly string[] HealthUpgradeIds = new string[]
    {
        "Semilla Vital I",
        "Semilla Vital II",
        "Semilla Vital III",
        "Semilla Vital IV",
        "Semilla Vital V"
    };

    private void Awake()
    {
        EnsureSectionsVisible();
    }

    /// <summary>
    /// Subscribing here and unsubscribing in OnDisable keeps the listener registered only while the
    /// panel is enabled. Health upgrades are redrawn on every enable, so they match pickups made
    /// while the panel was off. Weapon and shoes are first filled in Start.
    /// </summary>
    private void OnEnable()
    {
        EventRegister.MMEventStartListening<MMInventoryEvent>(this);
        EventRegister.MMEventStartListening<HealthUpgradeCollectionEvent>(this);
        EnsureSectionsVisible();
        DisplayHealthUpgrades();
    }

    private void Start()
    {
        RefreshAll();
    }

    private void OnDisable()
    {
        EventRegister.MMEventStopListening<MMInventoryEvent>(this);
        EventRegister.MMEventStopListening<HealthUpgradeCollectionEvent>(this);
    }

    public void OnMMEvent(MMInventoryEvent inventoryEvent)
    {
        if (inventoryEvent.PlayerID != PlayerID)
        {
            return;
        }

        // Pick, ContentChanged and InventoryLoaded re-read the named inventory. UseRequest shows
        // the used item directly. Every other event type leaves the panel unchanged.
        switch (inventoryEvent.InventoryEventType)
        {
            case MMInventoryEventType.Pick:
            case MMInventoryEventType.ContentChanged:
            case MMInventoryEventType.InventoryLoaded:
                RefreshByInventoryName(inventoryEvent.TargetInventoryName);
                break;

            case MMInventoryEventType.UseRequest:
                RefreshUsedItem(inventoryEvent.EventItem);
                break;
        }
    }

    public void OnMMEvent(HealthUpgradeCollectionEvent collectionEvent)
    {
        DisplayHealthUpgrades();
    }

    public void RefreshAll()
    {
        EnsureSectionsVisible();
        DisplayWeapon(FindCurrentWeapon());
        DisplayShoes(FindBestOwnedShoes());
        DisplayHealthUpgrades();
    }

    /// <summary>
    /// Weapon is checked first. If both inventory names were set to the same value, only the weapon
    /// section would refresh. A name that matches neither inventory only re-activates the sections.
    /// </summary>
    private void RefreshByInventoryName(string targetInventoryName)
    {
        if (string.IsNullOrEmpty(targetInventoryName))
        {
            RefreshAll();
            return;
        }

        EnsureSectionsVisible();

        if (targetInventoryName == WeaponInventoryName)
        {
            DisplayWeapon(FindCurrentWeapon());
            return;
        }

        if (targetInventoryName == ShoesInventoryName)
        {
            DisplayShoes(FindBestOwnedShoes());
        }
    }

    /// <summary>
    /// A null item or an item of another type fails both casts, so nothing is redrawn.
    /// </summary>
    private void RefreshUsedItem(InventoryItem item)
    {
        WeaponInventory weapon = item as WeaponInventory;
        if (weapon != null)
        {
            DisplayWeapon(weapon);
            return;
        }

        ShoeInventory shoes = item as ShoeInventory;
        if (shoes != null)
        {
            DisplayShoes(shoes);
        }
    }

    private void EnsureSectionsVisible()
    {
        if (WeaponSectionContainer != null)
        {
            WeaponSectionContainer.SetActive(true);
            EnsureRectSize(WeaponSectionContainer.transform as RectTransform, WeaponSectionSize);
        }

        if (ShoesSectionContainer != null)
        {
            ShoesSectionContainer.SetActive(true);
            EnsureRectSize(ShoesSectionContainer.transform as RectTransform, ShoesSectionSize);
        }

        if (HealthUpgradeSectionContainer != null)
        {
            HealthUpgradeSectionContainer.SetActive(true);
        }

        if (WeaponBoardImage != null)
        {
            WeaponBoardImage.enabled = true;
        }

        if (ShoesBoardImage != null)
        {
            ShoesBoardImage.enabled = true;
        }
    }

    /// <summary>
    /// Resizes only when width or height is at most 0.01. Both axes are then set. For example, a
    /// 0×150 rect becomes 400×200 with the default sizes, while a 300×150 rect is left as it is.
    /// </summary>
    private static void EnsureRectSize(RectTransform rectTransform, Vector2 size)
    {
        if (rectTransform == null)
        {
            return;
        }

        if (rectTransform.rect.width <= 0.01f || rectTransform.rect.height <= 0.01f)
        {
            rectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, size.x);
            rectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, size.y);
        }
    }

    /// <summary>
    /// A null weapon clears every text and shows the default icon. Otherwise the weapon's own icon
    /// is used with no fallback, so a weapon without an icon hides the image through SetIcon.
    /// </summary>
    private void DisplayWeapon(WeaponInventory weapon)
    {
        if (weapon == null)
        {
            SetText(WeaponTitle, string.Empty);
            SetText(WeaponShortDescription, string.Empty);
            SetText(WeaponDescription, string.Empty);
            SetText(WeaponQuantityText, string.Empty);
            SetText(WeaponStrengthText, string.Empty);
            SetText(WeaponAttackSpeedText, string.Empty);
            SetIcon(WeaponIcon, WeaponDefaultIcon);
            return;
        }

        string damage = FormatStat(weapon.strength);
        SetText(WeaponTitle, weapon.ItemName);
        SetText(WeaponShortDescription, weapon.ShortDescription);
        SetText(WeaponDescription, weapon.Description);
        SetText(WeaponQuantityText, weapon.Quantity.ToString());
        SetText(WeaponStrengthText, damage);
        SetText(WeaponAttackSpeedText, FormatStat(weapon.attackSpeedMultiplier));
        SetIcon(WeaponIcon, weapon.Icon);
    }

    private void DisplayShoes(ShoeInventory shoes)
    {
        if (shoes == null)
        {
            SetText(ShoesTitle, string.Empty);
            SetText(ShoesSpeedText, string.Empty);
            SetIcon(ShoesIcon, ShoesDefaultIcon);
            return;
        }

        SetText(ShoesTitle, shoes.ItemName);
        SetText(ShoesSpeedText, FormatStat(shoes.runSpeed));
        // Unlike the weapon section, shoes without an icon fall back to the default sprite.
        SetIcon(ShoesIcon, shoes.Icon != null ? shoes.Icon : ShoesDefaultIcon);
    }

    /// <summary>
    /// Slots missing from the hierarchy are skipped, so any subset of the five upgrades can be laid
    /// out. If no root is found, the slots keep their current look.
    /// </summary>
    private void DisplayHealthUpgrades()
    {
        Transform root = FindHealthUpgradeRoot();
        if (root == null)
        {
            return;
        }

        for (int i = 0; i < HealthUpgradeIds.Length; i++)
        {
            string upgradeId = HealthUpgradeIds[i];
            Transform slot = FindChildByName(root, upgradeId);
            if (slot == null)
            {
                continue;
            }

            bool collected = HealthUpgradeCollectionState.IsCollected(upgradeId);
            ApplyHealthUpgradeSlotState(slot, collected);
        }
    }

    /// <summary>
    /// Searches under the section container first, then falls back to this object's own subtree,
    /// which includes this object itself.
    /// </summary>
    private Transform FindHealthUpgradeRoot()
    {
        if (HealthUpgradeSectionContainer != null)
        {
            Transform nestedRoot = FindChildByName(HealthUpgradeSectionContainer.transform, HealthUpgradeRootName);
            if (nestedRoot != null)
            {
                return nestedRoot;
            }
        }

        return FindChildByName(transform, HealthUpgradeRootName);
    }

    /// <summary>
    /// Collected gives the unlocked tint and an enabled animator, and uncollected gives the
    /// opposite. The question mark is hidden only when the slot is collected and
    /// HideQuestionMarkWhenUnlocked is true; every other combination shows it.
    /// </summary>
    private void ApplyHealthUpgradeSlotState(Transform slot, bool collected)
    {
        Image slotImage = slot.GetComponent<Image>();
        if (slotImage != null)
        {
            slotImage.color = collected ? UnlockedHealthUpgradeTint : LockedHealthUpgradeTint;
        }

        UIImageAnimator slotAnimator = slot.GetComponent<UIImageAnimator>();
        if (slotAnimator != null)
        {
            slotAnimator.enabled = collected;
        }

        GameObject questionMarkSign = FindQuestionMarkSign(slot);
        if (questionMarkSign != null)
        {
            questionMarkSign.SetActive(!collected || !HideQuestionMarkWhenUnlocked);
        }
    }

    /// <summary>
    /// Returns the first WeaponInventory in slot order. Later weapons in the same inventory are
    /// never shown.
    /// </summary>
    private WeaponInventory FindCurrentWeapon()
    {
        Inventory weaponInventory = Inventory.FindInventory(WeaponInventoryName, PlayerID);
        if (weaponInventory == null || weaponInventory.Content == null)
        {
            return null;
        }

        for (int i = 0; i < weaponInventory.Content.Length; i++)
        {
            WeaponInventory weapon = weaponInventory.Content[i] as WeaponInventory;
            if (weapon != null)
            {
                return weapon;
            }
        }

        return null;
    }

    private ShoeInventory FindBestOwnedShoes()
    {
        Inventory shoesInventory = Inventory.FindInventory(ShoesInventoryName, PlayerID);
        if (shoesInventory == null || shoesInventory.Content == null)
        {
            return null;
        }

        ShoeInventory bestShoes = null;
        for (int i = 0; i < shoesInventory.Content.Length; i++)
        {
            ShoeInventory shoes = shoesInventory.Content[i] as ShoeInventory;
            if (shoes == null)
            {
                continue;
            }

            // The strict comparison keeps the earlier slot on ties. For example, levels 2, 3, 3
            // select the first level-3 shoes.
            if (bestShoes == null || shoes.shoeLevel > bestShoes.shoeLevel)
            {
                bestShoes = shoes;
            }
        }

        return bestShoes;
    }

    private static void SetText(Text text, string value)
    {
        if (text != null)
        {
            text.text = value;
        }
    }

    private static void SetIcon(Image image, Sprite sprite)
    {
        if (image == null)
        {
            return;
        }

        image.sprite = sprite;
        // The image is hidden when there is no sprite, so no empty sprite box is drawn.
        image.enabled = sprite != null;
    }

    /// <summary>
    /// Depth-first, pre-order search that includes the root itself. The first match in child order
    /// wins, so duplicate names resolve to the shallowest match along the earliest branch.
    /// </summary>
    private static Transform FindChildByName(Transform root, string childName)
    {
        if (root == null || string.IsNullOrEmpty(childName))
        {
            return null;
        }

        if (root.name == childName)
        {
            return root;
        }

        for (int i = 0; i < root.childCount; i++)
        {
            Transform found = FindChildByName(root.GetChild(i), childName);
            if (found != null)
            {
                return found;
            }
        }

        return null;
    }

    /// <summary>
    /// Tries four ways in a fixed order: a legacy Text whose trimmed content is "?", then a
    /// TextMeshPro text with the same content, then a child named "?-Sign", then a child named "?".
    /// Inactive children are included, so a sign that is already hidden can still be found and
    /// shown again.
    /// </summary>
    private static GameObject FindQuestionMarkSign(Transform slot)
    {
        if (slot == null)
        {
            return null;
        }

        Text[] uiTexts = slot.GetComponentsInChildren<Text>(true);
        for (int i = 0; i < uiTexts.Length; i++)
        {
            if (uiTexts[i] != null && uiTexts[i].text.Trim() == "?")
            {
                return uiTexts[i].gameObject;
            }
        }

        TMP_Text[] tmpTexts = slot.GetComponentsInChildren<TMP_Text>(true);
        for (int i = 0; i < tmpTexts.Length; i++)
        {
            if (tmpTexts[i] != null && tmpTexts[i].text.Trim() == "?")
            {
                return tmpTexts[i].gameObject;
            }
        }

        Transform namedSign = FindChildByName(slot, "?-Sign");
        if (namedSign != null)
        {
            return namedSign.gameObject;
        }

        Transform genericSign = FindChildByName(slot, "?");
        if (genericSign != null)
        {
            return genericSign.gameObject;
        }

        return null;
    }

    /// <summary>
    /// Prints up to two decimals with no trailing zeros, using the current culture's separator. For
    /// example, 1.5 gives "1.5", 2 gives "2" and 1.256 gives "1.26".
    /// </summary>
    private static string FormatStat(float value)
    {
        return value.ToString("0.##");
    }
}
