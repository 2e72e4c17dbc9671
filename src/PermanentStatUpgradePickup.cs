/*
 * A trigger collectible that, when a player Character enters it, registers a permanent stat
 * upgrade under a normalized id. It then hides its visuals, plays feedback, can refresh the
 * player's stats, and saves its collected flag before deactivating itself. On enable it
 * deactivates at once if its own flag or the upgrade state already records the id. Loading saved
 * data that marks it collected registers the upgrade again, which keeps the upgrade state in step
 * with the pickup. The id is upgradeId or, when that is blank, the GameObject name, normalized by
 * PermanentStatUpgradeState.
 */
using GallaTix.GarsaTo.UI;
using MoreMountains.Tools;
using MoreMountains.TopDownEngine;
using UnityEngine;

/// <summary>
/// Collectible that permanently grants a stat by persisting its stable id.
/// </summary>
[RequireComponent(typeof(Collider2D))]
public class PermanentStatUpgradePickup : MMPersistentBase
{
    [Header("Upgrade")]
    [SerializeField] private string upgradeId;
    [SerializeField] private PlayerStatType statType = PlayerStatType.MaxHealth;
    /// <summary>
    /// An amount at or near zero is rejected by RegisterUpgrade, so such a pickup records nothing.
    /// </summary>
    [SerializeField] private float amount = 1f;
    [SerializeField] private bool applyToPlayerImmediately = true;

    [Header("Pickup")]
    [SerializeField] private AudioSource audioSource;
    [SerializeField] private AudioClip pickupSFX;
    [SerializeField] private ParticleSystem pickupParticles;
    [SerializeField] private SpriteRenderer[] renderersToHide;
    [SerializeField] private GameObject[] objectsToHideOnPickup;
    [SerializeField] private float disableAfterPickupDelay = 0.25f;

    [MMReadOnly]
    [SerializeField] private bool collected;

    private Collider2D _collider;
    /// <summary>
    /// Blocks a second trigger that arrives after collection has started but before the object is
    /// deactivated.
    /// </summary>
    private bool _isCollecting;

    private void Awake()
    {
        ValidateGuid();
        _collider = GetComponent<Collider2D>();
        // Forced to a trigger so that OnTriggerEnter2D is called instead of a solid collision.
        _collider.isTrigger = true;
        if (renderersToHide == null || renderersToHide.Length == 0)
        {
            // By default every SpriteRenderer under the pickup is hidden, inactive ones included.
            renderersToHide = GetComponentsInChildren<SpriteRenderer>(true);
        }
    }

    private void OnEnable()
    {
        if (collected || PermanentStatUpgradeState.IsCollected(GetUpgradeId()))
        {
            collected = true;
            gameObject.SetActive(false);
        }
    }

    private void OnTriggerEnter2D(Collider2D other)
    {
        if (collected || _isCollecting || !other.CompareTag("Player"))
        {
            return;
        }

        // Searching parents lets a collider on a child object of the player count as the player.
        Character character = other.GetComponentInParent<Character>();
        if (character == null || character.CharacterType != Character.CharacterTypes.Player)
        {
            return;
        }

        Collect(character);
    }

    private void Collect(Character character)
    {
        _isCollecting = true;
        // Set before registration and persisting, so OnSave writes collected as true.
        collected = true;
        if (_collider != null)
        {
            _collider.enabled = false;
        }

        HidePickupVisuals();
        PlayPickupFeedback();
        // With persist true, the upgrade is written to storage, and the upgrade event that the
        // stat appliers listen for is raised.
        PermanentStatUpgradeState.RegisterUpgrade(GetUpgradeId(), statType, amount, true);

        if (applyToPlayerImmediately && character != null)
        {
            PlayerStats playerStats = character.GetComponent<PlayerStats>();
            if (playerStats != null)
            {
                playerStats.RefreshPermanentBonuses();
                playerStats.ApplyAll();
            }
        }

        PersistCollectedState();

        // A delay of zero or less deactivates the object at once; otherwise DisablePickup runs
        // after the delay, which leaves time for the feedback to play.
        if (disableAfterPickupDelay <= 0f)
        {
            gameObject.SetActive(false);
        }
        else
        {
            Invoke(nameof(DisablePickup), disableAfterPickupDelay);
        }
    }

    private void HidePickupVisuals()
    {
        if (renderersToHide != null)
        {
            for (int i = 0; i < renderersToHide.Length; i++)
            {
                if (renderersToHide[i] != null)
                {
                    renderersToHide[i].enabled = false;
                }
            }
        }

        if (objectsToHideOnPickup != null)
        {
            for (int i = 0; i < objectsToHideOnPickup.Length; i++)
            {
                if (objectsToHideOnPickup[i] != null)
                {
                    objectsToHideOnPickup[i].SetActive(false);
                }
            }
        }
    }

    private void PlayPickupFeedback()
    {
        if (pickupParticles != null)
        {
            pickupParticles.Play();
        }

        if (pickupSFX == null)
        {
            return;
        }

        if (audioSource != null)
        {
            audioSource.PlayOneShot(pickupSFX);
        }
        else
        {
            // PlayClipAtPoint plays from its own temporary object, so the sound is not cut off
            // when this pickup deactivates.
            AudioSource.PlayClipAtPoint(pickupSFX, transform.position);
        }
    }

    private void PersistCollectedState()
    {
        // Only the extended persistence manager is asked to save this single object; with any
        // other manager, or none, this step is skipped.
        MMPersistanceManagerExtended persistenceManager = MMPersistenceManager.Instance as MMPersistanceManagerExtended;
        if (persistenceManager != null)
        {
            persistenceManager.SavePersistentObject(this);
        }

        // Requests an auto-save only when something has subscribed to SetAutoSave.
        BedController.SetAutoSave?.Invoke();
    }

    private void DisablePickup()
    {
        gameObject.SetActive(false);
    }

    public override string OnSave()
    {
        SaveData saveData = new SaveData
        {
            collected = collected
        };
        return JsonUtility.ToJson(saveData);
    }

    public override void OnLoad(string data)
    {
        // Empty save data leaves the current collected flag unchanged.
        if (string.IsNullOrEmpty(data))
        {
            return;
        }

        SaveData saveData = JsonUtility.FromJson<SaveData>(data);
        collected = saveData.collected;
        if (collected)
        {
            // If the id is already registered, this call returns false and raises no event, so
            // repeated loads are harmless.
            PermanentStatUpgradeState.RegisterUpgrade(GetUpgradeId(), statType, amount, true);
            gameObject.SetActive(false);
        }
    }

    private string GetUpgradeId()
    {
        return PermanentStatUpgradeState.NormalizeUpgradeId(string.IsNullOrWhiteSpace(upgradeId) ? name : upgradeId);
    }

    [System.Serializable]
    private struct SaveData
    {
        public bool collected;
    }
}
