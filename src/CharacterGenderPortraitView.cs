/*
 * Shows a character portrait chosen from gender settings, refreshing on enable, on Initialize and
 * whenever the save loader raises OnLoadGame. The choice among the male sprite, the female sprite
 * and the sprite currently shown is left to CashGenderPortraitResolver.
 */
using GallaTix.GarsaTo.Gameplay;
using UnityEngine;
using UnityEngine.UI;

public class CharacterGenderPortraitView : ViewBase
{
    [Header("Image")]
    [SerializeField]
    protected Image characterInventoryPortrait;

    [Header("Gender")]
    [SerializeField]
    protected CharacterGenderSelectedSO genderSettings;
    [SerializeField]
    protected Sprite malePortrait;
    [SerializeField]
    protected Sprite femalePortrait;

    void OnEnable()
    {
        // Without settings it neither subscribes nor refreshes; the unsubscribe in OnDisable is
        // then a harmless no-op.
        if (genderSettings == null)
            return;

        GameDataSaveLoaderController.OnLoadGame += RefreshPortrait;
        RefreshPortrait();
    }

    void OnDisable()
    {
        GameDataSaveLoaderController.OnLoadGame -= RefreshPortrait;
    }

    public override void Disable()
    {
    }

    public override void Initialize()
    {
        RefreshPortrait();
    }

    public virtual void RefreshPortrait()
    {
        if (characterInventoryPortrait == null || genderSettings == null)
            return;

        var selected = CashGenderPortraitResolver.Resolve(
                genderSettings,
                malePortrait,
                femalePortrait,
                characterInventoryPortrait.sprite);
        SetPortrait(selected);
    }

    public virtual void SetPortrait(Sprite sprite)
    {
        if (characterInventoryPortrait == null)
            return;

        characterInventoryPortrait.sprite = sprite;
        // Keeps the sprite's own proportions inside the image rect whichever portrait is chosen.
        characterInventoryPortrait.preserveAspect = true;
    }
}
