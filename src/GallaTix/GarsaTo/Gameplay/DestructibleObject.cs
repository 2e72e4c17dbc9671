/*
 * Implements a breakable scene object that shatters when a player's attack collider touches its
 * trigger, optionally only if the attacker's equipped weapon reaches a minimum tier. Shattering
 * hides the child sprites, disables colliders and child 2D lights, destroys the blob shadow,
 * replays particles textured with the object's own sprite along with feedback and sound, rolls one
 * loot drop and calls OnSave. The destroyed flag is the only saved state: OnLoad reads it from
 * JSON and, when set, applies the same hidden state through SetDestroyed, with no effects or loot.
 * Restart re-enables the hidden parts.
 */
using System;
using MoreMountains.Tools;
using MoreMountains.Feedbacks;
using MoreMountains.InventoryEngine;
using MoreMountains.TopDownEngine;
using UnityEngine;
using UnityEngine.Rendering.Universal;

namespace GallaTix.GarsaTo.Gameplay
{
    public class DestructibleObject : MMPersistentBase
    {
        [Header("Loot")]
        [SerializeField] private LootTableSO lootTable;

        [Header("Components")]
        [SerializeField] private SpriteRenderer spriteRenderer;
        [SerializeField] private Collider2D objectCollider;
        [SerializeField] private ParticleSystem shatterParticles;

        [Header("Combat")]
        [SerializeField] private bool destroyOnAttack = true;
        /// <summary>
        /// Fallback inventory name, looked up together with the character's PlayerID when the
        /// character has no CharacterInventory weapon inventory.
        /// </summary>
        [SerializeField] private string weaponInventoryName = "KoalaWeaponInventory";

        [Header("Weapon Requirement")]
        [Tooltip("Minimum weapon tier required to destroy this object. Any equipped weapon at this tier or higher will qualify. Pick '0 — Any' to disable the requirement.")]
        [WeaponLevel]
        [SerializeField] private int requiredWeaponLevel;

        [Tooltip("Used to resolve the tier (weaponLevel) of each equipped weapon at runtime.")]
        [SerializeField] private BlacksmithSettingsSO blacksmithSettings;
        
        [Header("Feedbacks")]
        [SerializeField] private MMFeedbacks destroyFeedback;

        [Header("Audio")]
        [SerializeField] private AudioSource audioSource;
        [SerializeField] private AudioClip destroyClip;
        
        [Header("Debug")]
        [MMReadOnly][SerializeField] private bool isDestroyed;
        
        /// <summary>
        /// Holds only the Collider2Ds on this GameObject (GetComponents, not children); it is
        /// refreshed in OnValidate and lazily when empty.
        /// </summary>
        private Collider2D[] _collidersToToggle;
        /// <summary>
        /// Includes inactive children, so lights that start disabled are still toggled.
        /// </summary>
        private Light2D[] _lights;
        private SpriteRenderer[] _spriteRenderers;
        private LightTimeElement _lightTimeElement;
        /// <summary>
        /// Captured once, on the first cache call, so that restoring returns the LightTimeElement
        /// to its original state rather than forcing it on.
        /// </summary>
        private bool _lightTimeElementWasEnabled;
        private bool _lightTimeElementStateCached;

        /// <summary>
        /// Caching the LightTimeElement here records its enabled state before any shatter or load
        /// can turn it off.
        /// </summary>
        private void Awake()
        {
            ValidateGuid();
            CacheColliders();
            CacheLightTimeElement();
            _lights = GetComponentsInChildren<Light2D>(true);
            _spriteRenderers = GetComponentsInChildren<SpriteRenderer>(true);
        }

        protected override void OnValidate()
        {
            base.OnValidate();
            CacheColliders();
        }


        /// <summary>
        /// Cheap flag checks run first, then the player-attack check, then the weapon-tier check,
        /// which makes several component lookups.
        /// </summary>
        private void OnTriggerEnter2D(Collider2D other)
        {
            if (!destroyOnAttack || isDestroyed || other == null)
            {
                return;
            }

            if (!IsAttackCollider(other))
            {
                return;
            }

            if (!HasRequiredWeapon(other))
            {
                return;
            }

            Shatter();
        }

        /// <summary>
        /// Resolves the attacking Character through DamageOnTouch.Owner and its parents, then
        /// compares that character's equipped weapon tier with the requirement. For example, a
        /// requirement of 2 passes with a tier 3 weapon and fails with tier 1. A missing owner,
        /// missing weapon or missing BlacksmithSettings counts as a failure, so a tier-gated object
        /// cannot be broken.
        /// </summary>
        private bool HasRequiredWeapon(Collider2D attackCollider)
        {
            if (requiredWeaponLevel <= 0)
            {
                return true;
            }

            if (blacksmithSettings == null)
            {
                Debug.LogWarning($"[{nameof(DestructibleObject)}] '{name}' requires weapon tier {requiredWeaponLevel} but has no BlacksmithSettings assigned.", this);
                return false;
            }

            DamageOnTouch dot = attackCollider.GetComponent<DamageOnTouch>();

            if (dot == null || dot.Owner == null)
            {
                return false;
            }

            Character owner = dot.Owner.GetComponentInParent<Character>();

            if (owner == null)
            {
                return false;
            }

            InventoryItem equippedWeapon = GetEquippedWeapon(owner);

            if (equippedWeapon == null)
            {
                return false;
            }

            return blacksmithSettings.GetWeaponLevel(equippedWeapon) >= requiredWeaponLevel;
        }

        /// <summary>
        /// Prefers the weapon inventory from the CharacterInventory ability and falls back to the
        /// named inventory. Only slot 0 is treated as the equipped weapon, and an empty slot
        /// (InventoryItem.IsNull) yields null.
        /// </summary>
        private InventoryItem GetEquippedWeapon(Character character)
        {
            if (character == null)
            {
                return null;
            }

            CharacterInventory characterInventory = character.FindAbility<CharacterInventory>();

            Inventory weaponInventory = characterInventory?.WeaponInventory;

            if (weaponInventory == null)
            {
                weaponInventory = Inventory.FindInventory(weaponInventoryName, character.PlayerID);
            }

            if (weaponInventory == null || weaponInventory.Content == null || weaponInventory.Content.Length == 0)
            {
                return null;
            }

            InventoryItem item = weaponInventory.Content[0];

            return InventoryItem.IsNull(item) ? null : item;
        }

        /// <summary>
        /// isDestroyed is set first, so any trigger calls that follow in the same frame return
        /// early.
        /// </summary>
        private void Shatter()
        {
            isDestroyed = true;
            SetLightTimeElementEnabledForDestroyedState(false);

            if (shatterParticles != null)
            {
                ApplySpriteToParticles();
                MatchParticleSorting();
            }

            SetSpriteRendererEnabled(false);
            SetCollidersEnabled(false);
            SetLightsEnabled(false);
            DestroyBlobShadow();

            // Ensure physics/renderer state and layer order are committed
            // before restarting particles so the first burst uses the hidden object state.
            Physics2D.SyncTransforms();

            if (shatterParticles != null)
            {
                // Stopping with clear and then forcing emission on restarts the burst from zero,
                // even when the system was already playing or its emission was off in the prefab.
                shatterParticles.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                var emission = shatterParticles.emission;
                emission.enabled = true;
                shatterParticles.Play(true);
            }

            if (destroyFeedback != null)
            {
                destroyFeedback.PlayFeedbacks(transform.position);
            }

            if (audioSource != null && destroyClip != null)
            {
                audioSource.PlayOneShot(destroyClip);
            }

            SpawnLoot();
            OnSave();
        }

        /// <summary>
        /// A collider counts only if it carries a DamageOnTouch whose owner has a parent Character
        /// of type Player; enemy hits and plain colliders are ignored.
        /// </summary>
        private bool IsAttackCollider(Collider2D other)
        {
            DamageOnTouch touch = other.GetComponent<DamageOnTouch>();

            if (touch == null)
            {
                return false;
            }

            if (touch.Owner == null)
            {
                return false;
            }

            Character character = touch.Owner.GetComponentInParent<Character>();

            if (character == null)
            {
                return false;
            }

            return character.CharacterType == Character.CharacterTypes.Player;
        }

        private void MatchParticleSorting()
        {
            if (spriteRenderer == null || shatterParticles == null)
            {
                return;
            }

            ParticleSystemRenderer particleRenderer = shatterParticles.GetComponent<ParticleSystemRenderer>();

            if (particleRenderer == null)
            {
                return;
            }

            particleRenderer.sortingLayerID = spriteRenderer.sortingLayerID;
            // One step above the sprite in the same sorting layer, so particles draw over the
            // object; a sprite at order 5 gives particles order 6.
            particleRenderer.sortingOrder = spriteRenderer.sortingOrder + 1;
        }

        /// <summary>
        /// Crops the sprite's texture to its own rect so atlas-packed sprites show only their
        /// region. A 64x32 rect at (128,0) in a 256x256 texture gives offset (0.5, 0) and scale
        /// (0.25, 0.125).
        /// </summary>
        private void ApplySpriteToParticles()
        {
            if (spriteRenderer == null || shatterParticles == null)
            {
                return;
            }

            Sprite sprite = spriteRenderer.sprite;

            if (sprite == null)
            {
                return;
            }

            ParticleSystemRenderer particleRenderer = shatterParticles.GetComponent<ParticleSystemRenderer>();

            if (particleRenderer == null)
            {
                return;
            }

            // With no material, one is built from Sprites/Default; if that shader can't be found,
            // the particles keep their default look.
            if (particleRenderer.sharedMaterial == null)
            {
                Shader shader = Shader.Find("Sprites/Default");

                if (shader == null)
                {
                    return;
                }

                particleRenderer.material = new Material(shader);
            }

            // Reading Renderer.material gives this renderer its own material instance, so the
            // texture, offset and scale don't change the shared asset.
            particleRenderer.material.mainTexture = sprite.texture;

            Rect rect = sprite.textureRect;
            Vector2 textureSize = new Vector2(sprite.texture.width, sprite.texture.height);
            Vector2 offset = new Vector2(rect.x / textureSize.x, rect.y / textureSize.y);
            Vector2 scale = new Vector2(rect.width / textureSize.x, rect.height / textureSize.y);

            particleRenderer.material.mainTextureOffset = offset;
            particleRenderer.material.mainTextureScale = scale;
        }

        private void CacheColliders()
        {
            _collidersToToggle = GetComponents<Collider2D>();
        }

        /// <summary>
        /// Re-caches when the array is empty; objectCollider is used only when this GameObject has
        /// no Collider2D of its own.
        /// </summary>
        private void SetCollidersEnabled(bool enabled)
        {
            if (_collidersToToggle == null || _collidersToToggle.Length == 0)
            {
                CacheColliders();
            }

            if (_collidersToToggle != null && _collidersToToggle.Length > 0)
            {
                foreach (Collider2D col in _collidersToToggle)
                {
                    if (col != null)
                    {
                        col.enabled = enabled;
                    }
                }
            }
            else if (objectCollider != null)
            {
                objectCollider.enabled = enabled;
            }
        }

        /// <summary>
        /// One roll per shatter; a null roll means no drop. A LootDropBounce is added when the loot
        /// prefab lacks one, so every drop gets the bounce.
        /// </summary>
        private void SpawnLoot()
        {
            if (lootTable == null)
            {
                return;
            }

            GameObject lootToSpawn = lootTable.GetRandomLoot();

            if (lootToSpawn != null)
            {
                GameObject spawnedLoot = PersistentItemPickerExtended.InstantiateTransientLoot(lootToSpawn, transform.position, Quaternion.identity);
                Vector2 dropDirection = GetDropDirection();

                LootDropBounce bounce = spawnedLoot.GetComponent<LootDropBounce>();

                if (bounce == null)
                {
                    bounce = spawnedLoot.AddComponent<LootDropBounce>();
                }

                bounce.PlayDrop(dropDirection);
            }
        }

        /// <summary>
        /// Starts from a random unit direction and, when a first player exists, biases it away from
        /// that player. With the player directly to the left, away is (1,0); a random (0,1) gives
        /// (1, 0.35), which normalizes to about (0.944, 0.330).
        /// </summary>
        private Vector2 GetDropDirection()
        {
            Vector2 spawnDirection = UnityEngine.Random.insideUnitCircle.normalized;

            // insideUnitCircle can return the zero vector, and normalizing it stays zero, so a
            // fixed direction is used instead.
            if (spawnDirection == Vector2.zero)
            {
                spawnDirection = Vector2.right;
            }

            if (LevelManager.Instance == null || LevelManager.Instance.Players == null || LevelManager.Instance.Players.Count == 0)
            {
                return spawnDirection;
            }

            Character character = LevelManager.Instance.Players[0];

            if (character == null)
            {
                return spawnDirection;
            }

            Vector2 awayFromPlayerDirection = ((Vector2)transform.position - (Vector2)character.transform.position).normalized;

            // A player standing exactly on the object gives no away direction, so the random one
            // is used.
            if (awayFromPlayerDirection == Vector2.zero)
            {
                awayFromPlayerDirection = spawnDirection;
            }

            Vector2 mixedDirection = awayFromPlayerDirection + (spawnDirection * 0.35f);

            return mixedDirection.normalized;
        }

        /// <summary>
        /// Produces the same hidden state as Shatter but stops the particles instead of playing
        /// them, with no feedback, sound, loot or save; OnLoad uses it.
        /// </summary>
        private void SetDestroyed()
        {
            isDestroyed = true;
            SetLightTimeElementEnabledForDestroyedState(false);
            StopShatterParticles();
            SetSpriteRendererEnabled(false);
            SetCollidersEnabled(false);
            SetLightsEnabled(false);
            DestroyBlobShadow();
        }

        [ContextMenu("Reset")]
        public void Restart()
        {
            isDestroyed = false;
            StopShatterParticles();
            SetSpriteRendererEnabled(true);
            SetCollidersEnabled(true);
            SetLightsEnabled(true);
            // true restores the LightTimeElement only if it was enabled when first cached.
            SetLightTimeElementEnabledForDestroyedState(true);
        }

        private void CacheLightTimeElement()
        {
            if (_lightTimeElementStateCached)
            {
                return;
            }

            _lightTimeElement = GetComponent<LightTimeElement>();
            _lightTimeElementWasEnabled = _lightTimeElement != null && _lightTimeElement.enabled;
            _lightTimeElementStateCached = true;
        }

        /// <summary>
        /// Passing false always disables the element; passing true re-enables it only if it started
        /// enabled.
        /// </summary>
        private void SetLightTimeElementEnabledForDestroyedState(bool shouldRestore)
        {
            CacheLightTimeElement();

            if (_lightTimeElement == null)
            {
                return;
            }

            _lightTimeElement.enabled = shouldRestore && _lightTimeElementWasEnabled;
        }

        private void StopShatterParticles()
        {
            if (shatterParticles != null)
            {
                shatterParticles.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            }
        }

        #region Save System

        /// <summary>
        /// JsonUtility serializes only [Serializable] classes with public fields; a save looks like
        /// {"isDestroyed":true}.
        /// </summary>
        [Serializable]
        private class DestructibleData
        {
            public bool isDestroyed;
        }

        public override string OnSave()
        {
            DestructibleData data = new DestructibleData { isDestroyed = isDestroyed };
            return JsonUtility.ToJson(data);
        }

        /// <summary>
        /// Null or empty data leaves the object as it is, and malformed JSON logs a warning and
        /// keeps the current state. A false value only clears the flag and leaves the visuals
        /// unchanged.
        /// </summary>
        public override void OnLoad(string data)
        {
            if (string.IsNullOrEmpty(data))
            {
                return;
            }

            try
            {
                DestructibleData loaded = JsonUtility.FromJson<DestructibleData>(data);
                isDestroyed = loaded.isDestroyed;
            }
            catch (Exception e)
            {
                Debug.LogWarning($"[DestructibleObject] Failed to load save data for '{name}': {e.Message}", this);
                return;
            }

            if (isDestroyed)
            {
                SetDestroyed();
            }
        }

        #endregion

        private void SetLightsEnabled(bool enabled)
        {
            if (_lights == null || _lights.Length == 0)
            {
                return;
            }

            foreach (Light2D light in _lights)
            {
                if (light != null)
                {
                    light.enabled = enabled;
                }
            }
        }

        /// <summary>
        /// Toggles every cached child SpriteRenderer and the BlobShadow component. On enable, it
        /// also reactivates a direct child named "BlobShadow", because transform.Find with a plain
        /// name searches only direct children.
        /// </summary>
        private void SetSpriteRendererEnabled(bool enabled)
        {
            if (_spriteRenderers != null)
            {
                foreach (SpriteRenderer sr in _spriteRenderers)
                {
                    if (sr != null)
                    {
                        sr.enabled = enabled;
                    }
                }
            }

            BlobShadow blob = GetComponent<BlobShadow>();

            if (blob != null)
            {
                blob.enabled = enabled;

                if (enabled)
                {
                    Transform shadowTransform = transform.Find("BlobShadow");

                    if (shadowTransform != null)
                    {
                        shadowTransform.gameObject.SetActive(true);
                    }
                }
            }
        }

        /// <summary>
        /// Destroy is used in play mode and DestroyImmediate in edit mode, since deferred Destroy
        /// is not allowed outside play mode.
        /// </summary>
        private void DestroyBlobShadow()
        {
            BlobShadow blob = GetComponent<BlobShadow>();

            if (blob == null)
            {
                return;
            }

            if (blob.ShadowRenderer != null)
            {
                GameObject shadowObj = blob.ShadowRenderer.gameObject;

                if (Application.isPlaying)
                {
                    Destroy(shadowObj);
                }
                else
                {
                    DestroyImmediate(shadowObj);
                }
            }

            blob.enabled = false;
        }
    }
}
