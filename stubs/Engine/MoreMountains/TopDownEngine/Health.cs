// Stand-in for TopDownEngine: health (damage, invulnerability, heal, death, revive) and touch damage.
using System;
using System.Collections;
using System.Collections.Generic;
using MoreMountains.Feedbacks;
using UnityEngine;
using UnityEngine.Events;

namespace MoreMountains.TopDownEngine
{
    [Serializable]
    public class TypedDamage
    {
        public float MinDamageCaused, MaxDamageCaused;
    }

    public class Health : MonoBehaviour
    {
        public float CurrentHealth;
        public float InitialHealth = 10f;
        public float MaximumHealth = 10f;
        public bool Invulnerable;
        public bool ImmuneToDamage;
        public bool DestroyOnDeath = true;
        public float DelayBeforeDestruction;
        public bool DisableModelOnDeath = true;
        public bool DisableCollisionsOnDeath = true;
        public bool DisableControllerOnDeath = true;
        public GameObject Model;
        public Animator TargetAnimator;
        public Health MasterHealth;
        public float KnockbackForceMultiplier = 1f;
        public MMFeedbacks DamageMMFeedbacks;
        public UnityEvent OnDead = new UnityEvent();
        public float LastDamage { get; set; }
        public Vector3 LastDamageDirection { get; set; }
        public float TemporaryArmorPenalty { get; protected set; }
        public float TemporaryArmorBonus { get; protected set; }

        public delegate void OnHitDelegate();
        public delegate void OnReviveDelegate();
        public delegate void OnDeathDelegate();
        public OnHitDelegate OnHit;
        public OnReviveDelegate OnRevive;
        public OnDeathDelegate OnDeath;

        protected Character _character;
        protected TopDownController _controller;
        protected Collider2D _collider2D;
        protected bool _initialized;

        protected float _healthAtAwake;

        protected virtual void Awake()
        {
            Initialization();
            InitializeCurrentHealth();
            _healthAtAwake = CurrentHealth;
        }

        protected virtual void Start()
        {
            if (CurrentHealth == _healthAtAwake && InitialHealth != _healthAtAwake) InitializeCurrentHealth();
            if (_character == null) _character = GetComponentInParent<Character>();
            if (_controller == null) _controller = GetComponentInParent<TopDownController>();
            if (TargetAnimator == null && _character != null) TargetAnimator = _character.CharacterAnimator;
        }

        public virtual void Initialization()
        {
            _character = GetComponentInParent<Character>();
            _controller = GetComponentInParent<TopDownController>();
            _collider2D = GetComponent<Collider2D>();
            if (Model != null) Model.SetActive(true);
            if (TargetAnimator == null && _character != null) TargetAnimator = _character.CharacterAnimator;
            _initialized = true;
            DamageEnabled();
        }

        public virtual void InitializeCurrentHealth()
        {
            if (MasterHealth == null) SetHealth(InitialHealth);
        }

        public virtual void SetTemporaryArmorPenalty(float penalty) { TemporaryArmorPenalty = penalty; }
        public virtual void SetTemporaryArmorBonus(float bonus) { TemporaryArmorBonus = bonus; }

        public virtual bool CanTakeDamageThisFrame()
        {
            if (Invulnerable || ImmuneToDamage || !enabled) return false;
            return CurrentHealth > 0f || InitialHealth == 0f;
        }

        /// <summary>
        /// The flickerDuration argument is ignored in this stub, so no renderer flickers on a hit,
        /// whereas the engine's Health flickers the model for that long.
        /// </summary>
        public virtual void Damage(float damage, GameObject instigator, float flickerDuration, float invincibilityDuration, Vector3 damageDirection, List<TypedDamage> typedDamages = null)
        {
            if (!CanTakeDamageThisFrame()) return;
            if (typedDamages != null)
                foreach (TypedDamage typed in typedDamages)
                    if (typed != null) damage += UnityEngine.Random.Range(typed.MinDamageCaused, typed.MaxDamageCaused);
            Health target = MasterHealth != null ? MasterHealth : this;
            float previousHealth = target.CurrentHealth;
            target.SetHealth(target.CurrentHealth - damage);
            LastDamage = damage;
            LastDamageDirection = damageDirection;
            OnHit?.Invoke();
            if (invincibilityDuration > 0f)
            {
                DamageDisabled();
                StartCoroutine(DamageEnabled(invincibilityDuration));
            }
            MMDamageTakenEvent.Trigger(this, instigator, CurrentHealth, damage, previousHealth, typedDamages);
            if (TargetAnimator != null) TargetAnimator.SetTrigger("Damage");
            if (DamageMMFeedbacks != null) DamageMMFeedbacks.PlayFeedbacks();
            if (target.CurrentHealth <= 0f)
            {
                target.CurrentHealth = 0f;
                target.Kill();
            }
        }

        public virtual void Kill()
        {
            if (ImmuneToDamage) return;
            if (_character != null)
            {
                _character.ConditionState.ChangeState(CharacterStates.CharacterConditions.Dead);
                _character.Reset();
                if (_character.CharacterType == Character.CharacterTypes.Player)
                    TopDownEngineEvent.Trigger(TopDownEngineEventTypes.PlayerDeath, _character);
            }
            SetHealth(0f);
            DamageDisabled();
            if (TargetAnimator != null) TargetAnimator.SetTrigger("Death");
            OnDeath?.Invoke();
            OnDead?.Invoke();
            if (DisableCollisionsOnDeath && _collider2D != null) _collider2D.enabled = false;
            if (DisableControllerOnDeath && _controller != null) _controller.enabled = false;
            if (DisableModelOnDeath && Model != null) Model.SetActive(false);
            if (DelayBeforeDestruction > 0f) Invoke(nameof(DestroyObject), DelayBeforeDestruction);
            else DestroyObject();
        }

        protected virtual void DestroyObject()
        {
            if (DestroyOnDeath && CurrentHealth <= 0f) gameObject.SetActive(false);
        }

        public virtual void Revive()
        {
            if (!_initialized) return;
            CancelInvoke(nameof(DestroyObject));
            if (_collider2D != null) _collider2D.enabled = true;
            if (_controller != null) _controller.enabled = true;
            if (_character != null) _character.ConditionState.ChangeState(CharacterStates.CharacterConditions.Normal);
            Initialization();
            InitializeCurrentHealth();
            OnRevive?.Invoke();
        }

        public virtual void SetHealth(float newValue)
        {
            CurrentHealth = newValue;
            UpdateHealthBar(false);
            HealthChangeEvent.Trigger(this, newValue);
        }

        public virtual void ReceiveHealth(float health, GameObject instigator)
        {
            Health target = MasterHealth != null ? MasterHealth : this;
            target.SetHealth(Mathf.Min(target.CurrentHealth + health, target.MaximumHealth));
            UpdateHealthBar(true);
        }

        public virtual void ResetHealthToMaxHealth() { SetHealth(MaximumHealth); }

        public virtual void UpdateHealthBar(bool show)
        {
            if (_character != null && _character.CharacterType == Character.CharacterTypes.Player && GUIManager.HasInstance)
                GUIManager.Instance.UpdateHealthBar(CurrentHealth, 0f, MaximumHealth, _character.PlayerID);
        }

        public virtual void DamageDisabled() { Invulnerable = true; }
        public virtual void DamageEnabled() { Invulnerable = false; }

        public virtual IEnumerator DamageEnabled(float delay)
        {
            yield return new WaitForSeconds(delay);
            Invulnerable = false;
        }
    }

    public class DamageOnTouch : MonoBehaviour
    {
        public enum DamageDirections { BasedOnOwnerPosition, BasedOnVelocity, BasedOnScriptDirection }

        public LayerMask TargetLayerMask = ~0;
        public GameObject Owner;
        public float MinDamageCaused = 10f, MaxDamageCaused = 10f;
        public List<TypedDamage> TypedDamages;
        public DamageDirections DamageDirectionMode = DamageDirections.BasedOnOwnerPosition;
        public float InvincibilityDuration = 0.5f;
        public Vector3 DamageCausedKnockbackForce = new Vector3(10f, 10f, 0f);
        /// <summary>
        /// RepeatDamageOverTime, AmountOfRepeats and DurationBetweenRepeats are read nowhere in
        /// this stub, so each contact deals one hit; the engine's DamageOnTouch can instead apply
        /// damage over time in repeated ticks.
        /// </summary>
        public bool RepeatDamageOverTime;
        public int AmountOfRepeats = 3;
        public float DurationBetweenRepeats = 1f;
        public Health DamageTakenHealth;
        public float DamageTakenEveryTime, DamageTakenDamageable;
        public float DamageTakenInvincibilityDuration = 0.5f;
        public UnityEvent<Health> HitDamageableEvent = new UnityEvent<Health>();
        public UnityEvent<GameObject> HitNonDamageableEvent = new UnityEvent<GameObject>();

        protected List<GameObject> _ignoredGameObjects = new List<GameObject>();
        protected Vector3 _scriptDirection;

        protected virtual void Awake()
        {
            if (DamageTakenHealth == null) DamageTakenHealth = GetComponent<Health>();
        }

        public virtual void IgnoreGameObject(GameObject newIgnoredGameObject) { _ignoredGameObjects.Add(newIgnoredGameObject); }
        public virtual void SetKnockbackScriptDirection(Vector3 newDirection) { _scriptDirection = newDirection; }

        /// <summary>
        /// Only 2D trigger messages are handled in this stub, so 3D colliders never cause damage;
        /// the engine's DamageOnTouch also reacts to 3D trigger contacts.
        /// </summary>
        protected virtual void OnTriggerEnter2D(Collider2D collider) { Colliding(collider.gameObject); }
        protected virtual void OnTriggerStay2D(Collider2D collider) { Colliding(collider.gameObject); }

        public virtual void Colliding(GameObject collider)
        {
            if (!isActiveAndEnabled || collider == null || _ignoredGameObjects.Contains(collider)) return;
            if ((TargetLayerMask.value & (1 << collider.layer)) == 0) return;
            Health health = collider.GetComponentInParent<Health>();
            if (health != null && Owner != null && health.gameObject == Owner) return;
            if (health != null)
            {
                if (health.CurrentHealth > 0f && health.CanTakeDamageThisFrame()) OnCollideWithDamageable(health);
            }
            else
            {
                HitNonDamageableEvent.Invoke(collider);
                SelfDamage(DamageTakenEveryTime);
            }
        }

        protected virtual void OnCollideWithDamageable(Health health)
        {
            Vector3 direction;
            if (DamageDirectionMode == DamageDirections.BasedOnScriptDirection) direction = _scriptDirection;
            else direction = (health.transform.position - (Owner != null ? Owner.transform.position : transform.position)).normalized;
            float damage = UnityEngine.Random.Range(MinDamageCaused, Mathf.Max(MaxDamageCaused, MinDamageCaused));
            health.Damage(damage, gameObject, InvincibilityDuration, InvincibilityDuration, direction, TypedDamages);
            HitDamageableEvent.Invoke(health);
            TopDownController controller = health.GetComponentInParent<TopDownController>();
            if (controller != null && DamageCausedKnockbackForce != Vector3.zero)
                controller.Impact(direction, DamageCausedKnockbackForce.magnitude * health.KnockbackForceMultiplier);
            SelfDamage(DamageTakenEveryTime + DamageTakenDamageable);
        }

        public virtual void SelfDamage(float damage, TopDownController instigatorController = null)
        {
            if (damage <= 0f || DamageTakenHealth == null) return;
            DamageTakenHealth.Damage(damage, instigatorController != null ? instigatorController.gameObject : gameObject, 0f, DamageTakenInvincibilityDuration, Vector3.zero);
        }
    }
}
