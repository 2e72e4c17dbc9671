/*
 * Makes an object unlockable by the first player when they interact while holding enough of a key
 * item; the key can be consumed on unlock. ApplyState is called after each change to make the
 * sprite and the two object lists match _isUnlocked. While the player stands in the trigger and
 * the object is locked, a bubble bounces above it, and a failed attempt shakes the bubble and
 * plays a sound. The unlocked flag is persisted as JSON through MMPersistentBase and can also be
 * saved immediately after unlocking.
 */
using System;
using MoreMountains.InventoryEngine;
using MoreMountains.Tools;
using MoreMountains.TopDownEngine;
using UnityEngine;

namespace GallaTix.GarsaTo.Gameplay
{
    [RequireComponent(typeof(Collider2D))]
    public class LockUnlockInteractable : MMPersistentBase, IInteractor
    {
        // Used to track whether this instance has been unlocked.
        [Header("Lock State")]
        [SerializeField] private bool unlockedOnStart;
        /// <summary>
        /// When off, an unlock is stored only when the persistence manager saves on its own.
        /// </summary>
        [SerializeField] private bool saveImmediatelyOnUnlock = true;

        [Header("Key Requirement")]
        [SerializeField] private InventoryItem requiredKey;
        /// <summary>
        /// The key check needs at least this many; with consumption on, the same amount is removed.
        /// </summary>
        [SerializeField] [Min(1)] private int requiredKeyQuantity = 1;
        [Tooltip("Optional override. Leave empty to use the key item's Target Inventory Name.")]
        [SerializeField] private string inventoryNameOverride;
        [SerializeField] private bool consumeKeyOnUnlock;

        [Header("Sprites")]
        [SerializeField] private SpriteRenderer spriteRenderer;
        [SerializeField] private Sprite lockedSprite;
        [SerializeField] private Sprite unlockedSprite;
        [Header("Bubble (Optional)")]
        [SerializeField] private SpriteRenderer bubbleSprite;

        [SerializeField] private float bounceHeight = 0.15f;
        [SerializeField] private float bounceSpeed = 1f;
        /// <summary>
        /// Clamped where used to at least 0.01 units and 0.05 seconds.
        /// </summary>
        [SerializeField] private float failedInteractionShakeDistance = 0.12f;
        [SerializeField] private float failedInteractionShakeDuration = 0.35f;

        [Header("Audio")]
        [SerializeField] private AudioSource audioSource;
        [SerializeField] private AudioClip lockedSfx;
        [SerializeField] private AudioClip unlockSfx;
        [SerializeField] [Range(0f, 1f)] private float audioVolume = 1f;

        [Header("Objects To Disable When Unlocked")]
        [SerializeField] private GameObject[] objectsToDeactivateOnUnlock;

        [Header("Objects To Enable When Unlocked")]
        [SerializeField] private GameObject[] objectsToActivateOnUnlock;

        /// <summary>
        /// The single source of truth for the lock; IsUnlocked and IsUsed both read it.
        /// </summary>
        private bool _isUnlocked;
        /// <summary>
        /// Tells OnBubbleShakeComplete whether to resume the bounce or hide the bubble.
        /// </summary>
        private bool _playerInside;
        /// <summary>
        /// Makes ShowBubble wait while a shake runs, because starting the bounce would cancel the
        /// shake tween.
        /// </summary>
        private bool _bubbleShaking;
        /// <summary>
        /// The bubble's home position; every tween start and stop resets the bubble to it.
        /// </summary>
        private Vector3 _bubbleInitialPos;

        public bool IsUnlocked
        {
            get { return _isUnlocked; }
        }

        public bool IsUsed
        {
            get { return _isUnlocked; }
        }

        private void Awake()
        {
            if (spriteRenderer == null)
            {
                spriteRenderer = GetComponentInChildren<SpriteRenderer>();
            }

            if (audioSource == null)
            {
                audioSource = GetComponent<AudioSource>();
            }

            // Store original position of the bubble override to reset it after any animation.
            if (bubbleSprite != null)
            {
                _bubbleInitialPos = bubbleSprite.transform.localPosition;
                bubbleSprite.gameObject.SetActive(false);
            }

            // A later OnLoad with saved data overrides this starting value.
            _isUnlocked = unlockedOnStart;
            ApplyState();
        }

        public void Interact()
        {
            // Interacting again after unlocking only reapplies the visuals and objects.
            if (_isUnlocked)
            {
                ApplyState();
                return;
            }

            if (!HasRequiredKey(out Inventory inventory))
            {
                PlayLockedFeedback();
                return;
            }

            // The key is removed only after the quantity check passes, and a failed removal is
            // treated like a missing key, so nothing unlocks.
            if (consumeKeyOnUnlock && !inventory.RemoveItemByID(requiredKey.ItemID, requiredKeyQuantity))
            {
                PlayLockedFeedback();
                return;
            }

            Unlock();
        }

        [ContextMenu("Unlock")]
        public void Unlock()
        {
            if (_isUnlocked)
            {
                ApplyState();
                return;
            }

            _isUnlocked = true;
            ApplyState();
            HideBubble();

            PlaySfx(unlockSfx);

            SaveStateIfNeeded();
        }

        [ContextMenu("Reset Lock")]
        public void Restart()
        {
            _isUnlocked = false;
            ApplyState();
        }

        private void OnTriggerEnter2D(Collider2D collision)
        {
            if (!IsPlayerCollider(collision))
            {
                return;
            }

            _playerInside = true;

            if (!_isUnlocked)
            {
                ShowBubble();
            }
        }

        private void OnTriggerExit2D(Collider2D collision)
        {
            if (!IsPlayerCollider(collision))
            {
                return;
            }

            _playerInside = false;
            HideBubble();
        }

        /// <summary>
        /// Resets the bubble so it is not left visible or tweening while the object is disabled.
        /// </summary>
        private void OnDisable()
        {
            _playerInside = false;
            HideBubble();
        }

        /// <summary>
        /// Each failed lookup logs a warning and returns false. The inventory is returned only when
        /// it was found, so consumption can reuse it.
        /// </summary>
        private bool HasRequiredKey(out Inventory inventory)
        {
            inventory = null;

            if (requiredKey == null)
            {
                Debug.LogWarning($"{name}: Cannot unlock because no required key is assigned.", this);
                return false;
            }

            string playerID = GetPlayerID();
            if (string.IsNullOrEmpty(playerID))
            {
                Debug.LogWarning($"{name}: Cannot unlock because no player ID was found.", this);
                return false;
            }

            // A non-blank override replaces the key item's own target inventory name.
            string inventoryName = string.IsNullOrWhiteSpace(inventoryNameOverride) ? requiredKey.TargetInventoryName : inventoryNameOverride;
            if (string.IsNullOrWhiteSpace(inventoryName))
            {
                Debug.LogWarning($"{name}: Cannot unlock because no key inventory name is configured.", this);
                return false;
            }

            inventory = Inventory.FindInventory(inventoryName, playerID);
            if (inventory == null)
            {
                Debug.LogWarning($"{name}: Cannot unlock because inventory '{inventoryName}' was not found for player '{playerID}'.", this);
                return false;
            }

            // For example, with 2 keys required and 1 held, this returns false and Interact plays
            // the locked feedback.
            return inventory.GetQuantity(requiredKey.ItemID) >= requiredKeyQuantity;
        }

        /// <summary>
        /// Accepts a Player tag on the collider itself or on its attached Rigidbody2D, so child
        /// colliders of the player also count.
        /// </summary>
        private bool IsPlayerCollider(Collider2D collision)
        {
            if (collision == null)
            {
                return false;
            }

            if (collision.CompareTag("Player"))
            {
                return true;
            }

            return collision.attachedRigidbody != null && collision.attachedRigidbody.CompareTag("Player");
        }

        /// <summary>
        /// Only the first player is considered; null means no player, and the key check then fails.
        /// </summary>
        private string GetPlayerID()
        {
            LevelManager levelManager = LevelManager.Instance;
            if (levelManager == null || levelManager.Players == null || levelManager.Players.Count == 0)
            {
                return null;
            }

            if (levelManager.Players[0] == null)
            {
                return null;
            }

            return levelManager.Players[0].PlayerID;
        }

        /// <summary>
        /// Both lists are set from the same flag, so calling this repeatedly is harmless and
        /// Restart can reverse an unlock.
        /// </summary>
        private void ApplyState()
        {
            SetObjectsActive(objectsToDeactivateOnUnlock, !_isUnlocked);
            SetObjectsActive(objectsToActivateOnUnlock, _isUnlocked);
            ApplySprite();

            if (_isUnlocked)
            {
                HideBubble();
            }
        }

        /// <summary>
        /// A missing sprite for the current state leaves the renderer's current sprite in place.
        /// </summary>
        private void ApplySprite()
        {
            if (spriteRenderer == null)
            {
                return;
            }

            if (_isUnlocked && unlockedSprite != null)
            {
                spriteRenderer.sprite = unlockedSprite;
                return;
            }

            if (!_isUnlocked && lockedSprite != null)
            {
                spriteRenderer.sprite = lockedSprite;
            }
        }

        private void ShowBubble()
        {
            if (bubbleSprite == null || _isUnlocked || _bubbleShaking)
            {
                return;
            }

            bubbleSprite.gameObject.SetActive(true);
            bubbleSprite.transform.localPosition = _bubbleInitialPos;
            LeanTween.cancel(bubbleSprite.gameObject);

            // The bounce speed sets the period. A speed of 1 gives 0.3 seconds per leg of the
            // ping-pong; 0 is clamped to 0.1, giving 3 seconds.
            float period = 1f / Mathf.Max(bounceSpeed, 0.1f);
            LeanTween.moveLocalY(
                bubbleSprite.gameObject,
                _bubbleInitialPos.y + bounceHeight,
                period * 0.3f
            ).setEaseOutQuad().setLoopPingPong();
        }

        /// <summary>
        /// Clears _bubbleShaking as well, because cancelling the tween here also stops the shake's
        /// completion callback.
        /// </summary>
        private void HideBubble()
        {
            if (bubbleSprite == null)
            {
                return;
            }

            LeanTween.cancel(bubbleSprite.gameObject);
            bubbleSprite.transform.localPosition = _bubbleInitialPos;
            bubbleSprite.gameObject.SetActive(false);
            _bubbleShaking = false;
        }

        private void PlayLockedFeedback()
        {
            PlaySfx(lockedSfx);
            ShakeBubble();
        }

        /// <summary>
        /// The shake tween moves along the local X axis and calls OnBubbleShakeComplete when it
        /// ends, which restores the bounce or hides the bubble.
        /// </summary>
        private void ShakeBubble()
        {
            if (bubbleSprite == null || _isUnlocked)
            {
                return;
            }

            _bubbleShaking = true;
            bubbleSprite.gameObject.SetActive(true);
            LeanTween.cancel(bubbleSprite.gameObject);
            bubbleSprite.transform.localPosition = _bubbleInitialPos;

            LeanTween
                .moveLocalX(
                    bubbleSprite.gameObject,
                    _bubbleInitialPos.x + Mathf.Max(0.01f, failedInteractionShakeDistance),
                    Mathf.Max(0.05f, failedInteractionShakeDuration)
                )
                .setEaseShake()
                .setLoopClamp()
                .setRepeat(1)
                .setOnComplete(OnBubbleShakeComplete);
        }

        private void OnBubbleShakeComplete()
        {
            _bubbleShaking = false;

            if (bubbleSprite == null)
            {
                return;
            }

            bubbleSprite.transform.localPosition = _bubbleInitialPos;

            // Resumes bouncing only if the player is still inside and the object is still locked.
            if (_playerInside && !_isUnlocked)
            {
                ShowBubble();
            }
            else
            {
                HideBubble();
            }
        }

        private void PlaySfx(AudioClip clip)
        {
            if (clip == null)
            {
                return;
            }

            if (audioSource != null)
            {
                audioSource.PlayOneShot(clip, audioVolume);
                return;
            }

            // Without an AudioSource, the clip plays at this object's position through a temporary
            // source that Unity creates.
            AudioSource.PlayClipAtPoint(clip, transform.position, audioVolume);
        }

        private void SetObjectsActive(GameObject[] targets, bool active)
        {
            if (targets == null)
            {
                return;
            }

            for (int i = 0; i < targets.Length; i++)
            {
                if (targets[i] != null)
                {
                    targets[i].SetActive(active);
                }
            }
        }

        /// <summary>
        /// The save happens only when the persistence singleton is the extended manager type;
        /// otherwise nothing is written here.
        /// </summary>
        private void SaveStateIfNeeded()
        {
            if (!saveImmediatelyOnUnlock)
            {
                return;
            }

            MMPersistanceManagerExtended persistenceManager = MMPersistentSingleton<MMPersistenceManager>.Instance as MMPersistanceManagerExtended;
            if (persistenceManager != null)
            {
                persistenceManager.SavePersistentObject(this);
            }
        }

        /// <summary>
        /// Only the unlocked flag is stored.
        /// </summary>
        public override string OnSave()
        {
            return JsonUtility.ToJson(new LockUnlockInteractableData
            {
                isUnlocked = _isUnlocked
            });
        }

        public override void OnLoad(string data)
        {
            // Empty data keeps the current state, whether it came from unlockedOnStart or an
            // earlier unlock.
            if (string.IsNullOrEmpty(data))
            {
                return;
            }

            LockUnlockInteractableData loadedData = JsonUtility.FromJson<LockUnlockInteractableData>(data);
            _isUnlocked = loadedData.isUnlocked;
            ApplyState();
        }
    }
}
