/*
 * Keeps a character's Health at a captured base maximum and initial health plus the summed
 * permanent MaxHealth bonus. The base values are read once, before this component writes any
 * bonus, so each Apply sets absolute targets instead of adding to earlier results. Apply runs at
 * Start, on a MaxHealth upgrade event, on a LevelStart engine event and after a game load; all but
 * the upgrade event run the save migration first. The last applied bonus is kept so that only the
 * growth since the previous apply is refilled into current health.
 */
using GallaTix.GarsaTo.UI;
using MoreMountains.Tools;
using MoreMountains.TopDownEngine;
using UnityEngine;

/// <summary>
/// Adds the permanent MaxHealth bonus to the character health without stacking it again on repeated applies.
/// </summary>
[DisallowMultipleComponent]
public class PermanentHealthApplier : MonoBehaviour
    , MMEventListener<PermanentStatUpgradeEvent>
    , MMEventListener<TopDownEngineEvent>
{
    [Tooltip("Grant the newly unlocked HP as current health when the bonus grows. Does nothing when re-applying an already-granted bonus.")]
    [SerializeField] private bool refillNewMaxHealthAmount = true;
    [Tooltip("Play the health bar growth feedback when max health changes.")]
    [SerializeField] private bool playBarFeedback = true;

    private Character _character;
    private Health _health;
    /// <summary>
    /// Once true, the base values are never read again, because a later read would already include
    /// an applied bonus.
    /// </summary>
    private bool _baselineCaptured;
    private float _baseMaximumHealth;
    private float _baseInitialHealth;
    /// <summary>
    /// Starts at zero, so the first apply with a saved bonus of 3 has a delta of 3 and refills 3 HP
    /// when refilling is on.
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
        // The load hook is a static event, so it must be removed in OnDisable or the event keeps a
        // reference to this component.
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
        // The baseline is captured before migration and Apply write anything, so it holds the
        // Health values as authored.
        CaptureBaseline();
        SemillaVitalSaveMigration.Migrate();
        Apply();
    }

    public void OnMMEvent(PermanentStatUpgradeEvent upgradeEvent)
    {
        if (upgradeEvent.StatType != PlayerStatType.MaxHealth)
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

    /// <summary>
    /// Example: base max 10, bonus 2 and last applied 0 give target 12 and delta 2, so current
    /// health 7 becomes 9, clamped to 0..12. A second call finds max already 12 and delta 0, and it
    /// returns without changes.
    /// </summary>
    public void Apply()
    {
        CaptureBaseline();

        Health targetHealth = ResolveTargetHealth();
        // With no Health found, nothing is written and the baseline stays uncaptured, so the next
        // call tries again.
        if (!_baselineCaptured || targetHealth == null)
        {
            return;
        }

        float bonus = PermanentStatUpgradeState.GetBonus(PlayerStatType.MaxHealth);
        float previousMax = targetHealth.MaximumHealth;
        // The floor of 1 keeps a negative total bonus from taking max health to zero or below.
        float targetMaximumHealth = Mathf.Max(1f, _baseMaximumHealth + bonus);
        float targetInitialHealth = Mathf.Max(1f, _baseInitialHealth + bonus);
        float bonusDelta = bonus - _lastAppliedBonus;
        bool maxHealthChanged = !Mathf.Approximately(previousMax, targetMaximumHealth);

        // The method returns only when both agree. It still rewrites when max was changed
        // elsewhere with the bonus unchanged, or when the bonus changed but max happens to match.
        if (!maxHealthChanged && Mathf.Approximately(bonusDelta, 0f))
        {
            return;
        }

        targetHealth.MaximumHealth = targetMaximumHealth;
        targetHealth.InitialHealth = targetInitialHealth;

        // When the target is a MasterHealth, the character's own Health gets the same values so
        // the two match.
        if (_health != null && _health != targetHealth)
        {
            _health.MaximumHealth = targetMaximumHealth;
            _health.InitialHealth = targetInitialHealth;
        }

        float nextCurrentHealth = targetHealth.CurrentHealth;
        // Only a growing bonus refills health. When the bonus shrinks, no health is subtracted,
        // and the clamp below trims any excess.
        if (refillNewMaxHealthAmount && bonusDelta > 0f)
        {
            nextCurrentHealth += bonusDelta;
        }

        nextCurrentHealth = Mathf.Clamp(nextCurrentHealth, 0f, targetMaximumHealth);
        targetHealth.SetHealth(nextCurrentHealth);
        targetHealth.UpdateHealthBar(true);

        if (_health != null && _health != targetHealth)
        {
            _health.UpdateHealthBar(true);
        }

        // Recorded only after the values are written; the early returns leave the previous bonus
        // in place.
        _lastAppliedBonus = bonus;

        if (playBarFeedback && maxHealthChanged && _character != null)
        {
            HealthUpgradeBarFeedback.PlayForPlayer(_character.PlayerID, previousMax, targetMaximumHealth);
        }
    }

    private void ResolveComponents()
    {
        if (_character == null)
        {
            _character = GetComponent<Character>();
        }

        if (_health == null)
        {
            // Prefers the Character's own CharacterHealth and otherwise takes the first Health on
            // this object or its children.
            _health = _character != null && _character.CharacterHealth != null
                ? _character.CharacterHealth
                : GetComponentInChildren<Health>();
        }
    }

    private void CaptureBaseline()
    {
        if (_baselineCaptured)
        {
            return;
        }

        ResolveComponents();
        Health targetHealth = ResolveTargetHealth();
        if (targetHealth == null)
        {
            return;
        }

        _baseMaximumHealth = targetHealth.MaximumHealth;
        _baseInitialHealth = targetHealth.InitialHealth;
        _baselineCaptured = true;
    }

    private Health ResolveTargetHealth()
    {
        if (_health == null)
        {
            ResolveComponents();
        }

        if (_health == null)
        {
            return null;
        }

        // When the Health points to a MasterHealth, that master is the one whose values are read
        // and written.
        return _health.MasterHealth != null ? _health.MasterHealth : _health;
    }
}
