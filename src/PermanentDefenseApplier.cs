using MoreMountains.Tools;
using MoreMountains.TopDownEngine;
using UnityEngine;

/// <summary>
/// Applies accumulated Armor Plating (Stat Altar) upgrades to the player's CharacterHealth.
///
/// Rather than changing the prefab's baked DamageReduction, it sets a runtime modifier at
/// level start, after loading a game and after any defense stat upgrade.
/// </summary>
[DisallowMultipleComponent]
public class PermanentDefenseApplier : MonoBehaviour,
    MMEventListener<PermanentStatUpgradeEvent>,
    MMEventListener<TopDownEngineEvent>
{
    private CharacterHealth _health;

    private void OnEnable()
    {
        EventRegister.MMEventStartListening<PermanentStatUpgradeEvent>(this);
        EventRegister.MMEventStartListening<TopDownEngineEvent>(this);
        // Reapplies after a load because the saved upgrade bonus may differ from the one applied
        // at Start.
        GameDataSaveLoaderController.OnLoadGame += Apply;
    }

    private void OnDisable()
    {
        EventRegister.MMEventStopListening<PermanentStatUpgradeEvent>(this);
        EventRegister.MMEventStopListening<TopDownEngineEvent>(this);
        GameDataSaveLoaderController.OnLoadGame -= Apply;
    }

    private void Start()
    {
        Apply();
    }

    public void OnMMEvent(PermanentStatUpgradeEvent upgradeEvent)
    {
        if (upgradeEvent.StatType == PlayerStatType.DamageReduction)
        {
            Apply();
        }
    }

    public void OnMMEvent(TopDownEngineEvent engineEvent)
    {
        if (engineEvent.EventType == TopDownEngineEventTypes.LevelStart)
        {
            Apply();
        }
    }

    public void Apply()
    {
        if (_health == null)
        {
            // The true argument includes inactive children, so health on a disabled child object
            // is still found.
            _health = GetComponentInChildren<CharacterHealth>(true);
        }

        if (_health == null)
        {
            return;
        }

        // The bonus is set outright rather than added, so calling Apply repeatedly does not stack
        // the reduction.
        _health.SetPermanentDamageReduction(PermanentStatUpgradeState.GetBonus(PlayerStatType.DamageReduction));
    }
}
