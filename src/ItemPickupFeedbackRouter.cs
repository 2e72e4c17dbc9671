/*
 * Turns pickup events into rarity-dependent sounds and a UnityEvent hook. OnMMEvent filters each
 * PickableItemEvent through TryGetPickedItem, which requires a player picker and an ItemPicker
 * holding an item and applies the class filters. It then resolves the rarity, queues a sound and
 * invokes onItemPicked at once with the item, quantity and canonical rarity name. Queued sounds
 * share _pendingHighestRarity and one coroutine, so pickups within audioBatchWindow collapse into
 * a single sound for the highest rarity seen. PlayPickupSound uses the matching rarity row or the
 * fallback settings, and plays on the AudioSource, or through MMSfxEvent when there is none.
 */
using System.Collections;
using System.Collections.Generic;
using MoreMountains.InventoryEngine;
using MoreMountains.Tools;
using MoreMountains.TopDownEngine;
using UnityEngine;
using UnityEngine.Events;

/// <summary>
/// Event raised with the picked item, its quantity and its canonical rarity name.
/// </summary>
[System.Serializable]
public class ItemPickupFeedbackEvent : UnityEvent<InventoryItem, int, string>
{
}

/// <summary>
/// Rarity specific sound row shared by pickups and inventory slots.
/// </summary>
[System.Serializable]
public class ItemPickupRarityFeedback
{
    [Tooltip("Structured item rarity handled by this feedback row.")]
    public ItemRarity rarity = ItemRarity.Common;

    [Tooltip("Sound played when a picked item matches this rarity.")]
    public AudioClip pickupClip;

    [Range(0f, 1f)]
    public float volume = 1f;

    /// <summary>
    /// Clamped to at least 0.01 when the sound is played.
    /// </summary>
    [Tooltip("Pitch applied before playing this rarity sound.")]
    public float pitch = 1f;
}

/// <summary>
/// Converts successful player item acquisition events into rarity feedback and future richer item events.
/// </summary>
public class ItemPickupFeedbackRouter : MonoBehaviour, MMEventListener<PickableItemEvent>
{
    [Header("Audio")]
    [SerializeField] private AudioSource audioSource;
    [SerializeField] private AudioClip fallbackPickupClip;
    [Range(0f, 1f)]
    [SerializeField] private float fallbackVolume = 1f;
    [SerializeField] private float fallbackPitch = 1f;

    /// <summary>
    /// Measured in real time; a value of zero plays each pickup sound at once.
    /// </summary>
    [Tooltip("Nearby acquisition events are combined so only the highest-rarity sound plays.")]
    [Min(0f)]
    [SerializeField] private float audioBatchWindow = 0.04f;

    [Header("Rarity")]
    [SerializeField]
    private ItemPickupRarityFeedback[] rarityFeedbacks = new[]
    {
        new ItemPickupRarityFeedback { rarity = ItemRarity.Common, volume = 1f, pitch = 1f },
        new ItemPickupRarityFeedback { rarity = ItemRarity.Rare, volume = 1f, pitch = 1f },
        new ItemPickupRarityFeedback { rarity = ItemRarity.Epic, volume = 1f, pitch = 1f },
        new ItemPickupRarityFeedback { rarity = ItemRarity.Legendary, volume = 1f, pitch = 1f },
        new ItemPickupRarityFeedback { rarity = ItemRarity.Mythical, volume = 1f, pitch = 1f }
    };

    [Header("Filtering")]
    [Tooltip("Requires the object that touched the pickup to belong to a player character.")]
    [SerializeField] private bool requirePlayerPicker = true;
    [SerializeField] private bool ignoreMoneyItems = true;
    [SerializeField] private ItemClasses[] ignoredItemClasses = new ItemClasses[0];

    [Header("Future Hooks")]
    [SerializeField] private ItemPickupFeedbackEvent onItemPicked;

    private Coroutine _audioBatchRoutine;
    /// <summary>
    /// Highest rarity queued since the last sound, compared by enum value; it is reset after each
    /// play and on disable.
    /// </summary>
    private ItemRarity _pendingHighestRarity;

    private void Awake()
    {
        ResolveAudioSource();
    }

    private void OnEnable()
    {
        this.MMEventStartListening<PickableItemEvent>();
    }

    private void OnDisable()
    {
        this.MMEventStopListening<PickableItemEvent>();

        if (_audioBatchRoutine != null)
        {
            // Stopping the coroutine drops any pending batched sound instead of playing it later.
            StopCoroutine(_audioBatchRoutine);
            _audioBatchRoutine = null;
        }

        _pendingHighestRarity = ItemRarity.None;
    }

    /// <summary>
    /// Responds to pickable item events and forwards successful player acquisitions to audio feedback.
    /// </summary>
    public void OnMMEvent(PickableItemEvent eventType)
    {
        InventoryItem item;
        int quantity;
        if (!TryGetPickedItem(eventType, out item, out quantity))
        {
            return;
        }

        ItemRarity rarity = ItemRarityUtility.Resolve(item);
        // The sound is batched, but the hook below fires for each event, so two quick pickups give
        // two invocations and one sound.
        QueuePickupSound(rarity);

        if (onItemPicked != null)
        {
            onItemPicked.Invoke(item, quantity, ItemRarityUtility.GetCanonicalName(rarity));
        }
    }

    private bool TryGetPickedItem(PickableItemEvent eventType, out InventoryItem item, out int quantity)
    {
        item = null;
        quantity = 0;

        if (eventType.PickedItem == null)
        {
            return false;
        }

        if (requirePlayerPicker)
        {
            // The picker may be a child of the character; any character whose type is not Player
            // is rejected.
            Character pickerCharacter = eventType.Picker != null ? eventType.Picker.GetComponentInParent<Character>() : null;
            if (pickerCharacter == null || pickerCharacter.CharacterType != Character.CharacterTypes.Player)
            {
                return false;
            }
        }

        ItemPicker itemPicker = eventType.PickedItem.GetComponent<ItemPicker>();
        if (itemPicker == null)
        {
            // The ItemPicker may sit on the picked object or on a child, inactive ones included.
            itemPicker = eventType.PickedItem.GetComponentInChildren<ItemPicker>(true);
        }

        if (itemPicker == null || itemPicker.Item == null)
        {
            return false;
        }

        item = itemPicker.Item;
        // Quantities of zero or less are reported as 1.
        quantity = Mathf.Max(1, itemPicker.Quantity);

        if (ignoreMoneyItems && item.ItemClass == ItemClasses.Money)
        {
            return false;
        }

        if (Contains(ignoredItemClasses, item.ItemClass))
        {
            return false;
        }

        return true;
    }

    private void QueuePickupSound(ItemRarity rarity)
    {
        // Example: Common and then Epic within the window leave Epic pending, and one Epic sound
        // plays.
        if (rarity > _pendingHighestRarity)
        {
            _pendingHighestRarity = rarity;
        }

        if (audioBatchWindow <= 0f)
        {
            // The pending rarity is read and reset before playing, so the next pickup starts a
            // fresh comparison.
            ItemRarity immediateRarity = _pendingHighestRarity;
            _pendingHighestRarity = ItemRarity.None;
            PlayPickupSound(immediateRarity);
            return;
        }

        // Only one coroutine runs at a time; later pickups only raise the pending rarity.
        if (_audioBatchRoutine == null)
        {
            _audioBatchRoutine = StartCoroutine(PlayBatchedSound());
        }
    }

    private IEnumerator PlayBatchedSound()
    {
        // The wait uses real time, so batching still completes while Time.timeScale is zero.
        yield return new WaitForSecondsRealtime(audioBatchWindow);

        ItemRarity rarity = _pendingHighestRarity;
        _pendingHighestRarity = ItemRarity.None;
        // The routine handle is cleared before playing, so a pickup after this point starts a new
        // batch.
        _audioBatchRoutine = null;
        PlayPickupSound(rarity);
    }

    private void PlayPickupSound(ItemRarity rarity)
    {
        AudioClip clip = fallbackPickupClip;
        float volume = fallbackVolume;
        float pitch = fallbackPitch;
        ItemPickupRarityFeedback feedback = FindRarityFeedback(rarity);
        if (feedback != null && feedback.pickupClip != null)
        {
            clip = feedback.pickupClip;
            volume = feedback.volume;
            pitch = feedback.pitch;
        }

        if (clip == null)
        {
            return;
        }

        ResolveAudioSource();
        if (audioSource != null)
        {
            // The pitch is set on the shared source and stays in effect for later sounds played on
            // it.
            audioSource.pitch = Mathf.Max(0.01f, pitch);
            audioSource.PlayOneShot(clip, volume);
        }
        else
        {
            MMSfxEvent.Trigger(clip, null, volume, Mathf.Max(0.01f, pitch));
        }
    }

    private ItemPickupRarityFeedback FindRarityFeedback(ItemRarity rarity)
    {
        if (rarityFeedbacks == null)
        {
            return null;
        }

        for (int i = 0; i < rarityFeedbacks.Length; i++)
        {
            ItemPickupRarityFeedback feedback = rarityFeedbacks[i];
            if (feedback != null && feedback.rarity == rarity)
            {
                return feedback;
            }
        }

        return null;
    }

    private void ResolveAudioSource()
    {
        if (audioSource == null)
        {
            audioSource = GetComponent<AudioSource>();
        }
    }

    /// <summary>
    /// Uses the default equality comparer, so enum values compare by value; a null array matches
    /// nothing.
    /// </summary>
    private static bool Contains<T>(T[] values, T target)
    {
        if (values == null)
        {
            return false;
        }

        for (int i = 0; i < values.Length; i++)
        {
            if (EqualityComparer<T>.Default.Equals(values[i], target))
            {
                return true;
            }
        }

        return false;
    }
}
