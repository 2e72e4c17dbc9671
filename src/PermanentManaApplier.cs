/*
 * Sets the special weapon ability's maximum MP to a base value plus the summed permanent MaxMana
 * bonus, without stacking the bonus on repeated applies. The base comes from the ability's
 * BaseMaxMp once, and every later Apply computes an absolute target from it. Apply runs at Start,
 * on a MaxMana upgrade event, on a LevelStart engine event and after a game load, with the save
 * migration run first in the last three cases. The last applied bonus is kept, so only the bonus
 * growth is passed on as a refill amount.
 */
using GallaTix.GarsaTo.Gameplay.SpecialWeapons;
using MoreMountains.Tools;
using MoreMountains.TopDownEngine;
using UnityEngine;

/// <summary>
/// Adds the permanent MaxMana bonus to the special weapon ability without stacking again on repeated applies.
/// </summary>
[DisallowMultipleComponent]
public class PermanentManaApplier : MonoBehaviour
    , MMEventListener<PermanentStatUpgradeEvent>
    , MMEventListener<TopDownEngineEvent>
{
    [Tooltip("Grant the newly unlocked MP as current MP when the bonus grows. Does nothing when re-applying an already-granted bonus.")]
    [SerializeField] private bool refillNewMaxMpAmount = true;

    private CharacterSpecialWeaponAbility _ability;
    private bool _baselineCaptured;
    private float _baseMaxMp;
    /// <summary>
    /// Starts at zero, so a saved bonus of 2 on the first apply is treated as growth of 2.
    /// </summary>
    private float _lastAppliedBonus;

    private void Awake()
    {
        ResolveComponents();
    }

    private void OnEnable()
    {
        this.MMEventStartListening<PermanentStatUpgradeEvent>();
        this.MMEventStartListening<TopDownEngineEvent>();
        GameDataSaveLoaderController.OnLoadGame += HandleGameLoaded;
    }

    private void OnDisable()
    {
        this.MMEventStopListening<PermanentStatUpgradeEvent>();
        this.MMEventStopListening<TopDownEngineEvent>();
        GameDataSaveLoaderController.OnLoadGame -= HandleGameLoaded;
    }

    private void Start()
    {
        CaptureBaseline();
        SemillaVitalSaveMigration.Migrate();
        Apply();
    }

    public void OnMMEvent(PermanentStatUpgradeEvent upgradeEvent)
    {
        if (upgradeEvent.StatType != PlayerStatType.MaxMana)
        {
            return;
        }

        Apply();
    }

    public void OnMMEvent(TopDownEngineEvent engineEvent)
    {
        if (engineEvent.EventType != TopDownEngineEventTypes.LevelStart)
        {
            return;
        }

        SemillaVitalSaveMigration.Migrate();
        Apply();
    }

    private void HandleGameLoaded()
    {
        SemillaVitalSaveMigration.Migrate();
        Apply();
    }

    public void Apply()
    {
        CaptureBaseline();

        if (!_baselineCaptured || _ability == null)
        {
            return;
        }

        float bonus = PermanentStatUpgradeState.GetBonus(PlayerStatType.MaxMana);
        float bonusDelta = bonus - _lastAppliedBonus;
        // Example: base 5 and bonus 3 give a target of 8; a negative total below -4 is held at 1.
        float targetMaxMp = Mathf.Max(1f, _baseMaxMp + bonus);
        bool alreadyAtTarget = Mathf.Approximately(targetMaxMp, _ability.MaxMp);

        // Skips only when the ability already shows the target and the bonus has not moved since
        // the last apply.
        if (alreadyAtTarget && Mathf.Approximately(bonusDelta, 0f))
        {
            return;
        }

        // The second argument is the bonus growth when refilling is on and the bonus grew, and 0
        // otherwise, so re-applying the same bonus never refills.
        _ability.SetMaxMp(targetMaxMp, refillNewMaxMpAmount && bonusDelta > 0f ? bonusDelta : 0f);
        _lastAppliedBonus = bonus;
    }

    private void ResolveComponents()
    {
        if (_ability == null)
        {
            _ability = GetComponent<CharacterSpecialWeaponAbility>();
        }

        if (_ability == null)
        {
            // The search includes inactive children, so an ability on a disabled child object is
            // still found.
            _ability = GetComponentInChildren<CharacterSpecialWeaponAbility>(true);
        }
    }

    private void CaptureBaseline()
    {
        if (_baselineCaptured)
        {
            return;
        }

        ResolveComponents();
        if (_ability == null)
        {
            return;
        }

        _baseMaxMp = _ability.BaseMaxMp;
        // Once captured, the base is never refreshed, even if BaseMaxMp later changes.
        _baselineCaptured = true;
    }
}
