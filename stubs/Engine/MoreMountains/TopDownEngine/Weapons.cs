// Stand-in for TopDownEngine: weapons and their use cycle, melee and projectile weapons, projectiles, weapon-holding ability and inventory items.
using MoreMountains.Feedbacks;
using MoreMountains.InventoryEngine;
using MoreMountains.Tools;
using UnityEngine;

namespace MoreMountains.TopDownEngine
{
    public class Weapon : MonoBehaviour
    {
        public enum TriggerModes { SemiAuto, Auto }
        public enum WeaponStates { WeaponIdle, WeaponStart, WeaponDelayBeforeUse, WeaponUse, WeaponDelayBetweenUses, WeaponStop, WeaponReloadNeeded, WeaponReloadStart, WeaponReload, WeaponReloadStop, WeaponInterrupted }

        public string WeaponID { get; set; }
        public TriggerModes TriggerMode = TriggerModes.SemiAuto;
        public float DelayBeforeUse;
        public float TimeBetweenUses = 1f;
        public MMFeedbacks WeaponUsedMMFeedback;
        public MMStateMachine<WeaponStates> WeaponState;
        public Character Owner { get; protected set; }
        public CharacterHandleWeapon CharacterHandleWeapon { get; set; }

        protected float _stateTimer;
        protected bool _triggerHeld, _initialized;

        protected virtual void Awake() { Initialization(); }

        public virtual void Initialization()
        {
            if (_initialized) return;
            WeaponState = new MMStateMachine<WeaponStates>(gameObject, true);
            WeaponState.ChangeState(WeaponStates.WeaponIdle);
            _initialized = true;
        }

        public virtual void SetOwner(Character newOwner, CharacterHandleWeapon handleWeapon)
        {
            Owner = newOwner;
            CharacterHandleWeapon = handleWeapon;
        }

        public virtual void InitializeAnimatorParameters() { }

        public virtual void WeaponInputStart()
        {
            _triggerHeld = true;
            if (WeaponState.CurrentState == WeaponStates.WeaponIdle) TurnWeaponOn();
        }

        public virtual void WeaponInputStop() { _triggerHeld = false; }
        public virtual void WeaponInputReleased() { _triggerHeld = false; }

        public virtual void TurnWeaponOn()
        {
            WeaponState.ChangeState(WeaponStates.WeaponStart);
        }

        public virtual void TurnWeaponOff()
        {
            if (WeaponState.CurrentState == WeaponStates.WeaponIdle || WeaponState.CurrentState == WeaponStates.WeaponStop) return;
            _triggerHeld = false;
            WeaponState.ChangeState(WeaponStates.WeaponStop);
        }

        protected virtual void Update() { ProcessWeaponState(); }

        protected virtual void ProcessWeaponState()
        {
            if (WeaponState == null) return;
            _stateTimer -= Time.deltaTime;
            switch (WeaponState.CurrentState)
            {
                case WeaponStates.WeaponStart:
                    if (DelayBeforeUse > 0f) { _stateTimer = DelayBeforeUse; WeaponState.ChangeState(WeaponStates.WeaponDelayBeforeUse); }
                    else UseOnce();
                    break;
                case WeaponStates.WeaponDelayBeforeUse:
                    if (_stateTimer <= 0f) UseOnce();
                    break;
                case WeaponStates.WeaponDelayBetweenUses:
                    if (_stateTimer > 0f) break;
                    if (TriggerMode == TriggerModes.Auto && _triggerHeld) UseOnce();
                    else TurnWeaponOff();
                    break;
                case WeaponStates.WeaponStop:
                    WeaponState.ChangeState(WeaponStates.WeaponIdle);
                    break;
            }
        }

        protected virtual void UseOnce()
        {
            WeaponState.ChangeState(WeaponStates.WeaponUse);
            WeaponUse();
            _stateTimer = TimeBetweenUses;
            if (WeaponState.CurrentState == WeaponStates.WeaponUse) WeaponState.ChangeState(WeaponStates.WeaponDelayBetweenUses);
        }

        public virtual void WeaponUse() { TriggerWeaponUsedFeedback(); }

        protected virtual void TriggerWeaponUsedFeedback()
        {
            if (WeaponUsedMMFeedback != null) WeaponUsedMMFeedback.PlayFeedbacks();
        }

        /// <summary>
        /// Does nothing here because these stub weapons have no ammunition or magazine, so they
        /// never need or start a reload, unlike TopDownEngine's magazine-based weapons.
        /// </summary>
        public virtual void InitiateReloadWeapon() { }

        protected virtual void OnDisable()
        {
            if (WeaponState != null) WeaponState.ChangeState(WeaponStates.WeaponIdle);
        }
    }

    public class MeleeWeapon : Weapon
    {
        public LayerMask TargetLayerMask = ~0;
        public float MinDamageCaused = 10f, MaxDamageCaused = 10f;
        public Vector3 KnockbackForce = new Vector3(10f, 2f, 0f);
        public float InitialDelay;
        public float ActiveDuration = 1f;
        public MMFeedbacks HitDamageableFeedback, HitNonDamageableFeedback;
        protected DamageOnTouch _damageOnTouch;

        public override void Initialization()
        {
            base.Initialization();
            // Only an existing child DamageOnTouch is used, so a melee weapon without one deals no
            // damage, whereas TopDownEngine can also generate the damage area itself.
            _damageOnTouch = GetComponentInChildren<DamageOnTouch>(true);
            if (_damageOnTouch != null) _damageOnTouch.enabled = false;
        }

        public override void WeaponUse()
        {
            base.WeaponUse();
            if (_damageOnTouch != null) StartCoroutine(Attack());
        }

        protected virtual System.Collections.IEnumerator Attack()
        {
            if (InitialDelay > 0f) yield return new WaitForSeconds(InitialDelay);
            _damageOnTouch.Owner = Owner != null ? Owner.gameObject : gameObject;
            _damageOnTouch.TargetLayerMask = TargetLayerMask;
            _damageOnTouch.MinDamageCaused = MinDamageCaused;
            _damageOnTouch.MaxDamageCaused = MaxDamageCaused;
            _damageOnTouch.enabled = true;
            yield return new WaitForSeconds(ActiveDuration);
            _damageOnTouch.enabled = false;
        }
    }

    public class ProjectileWeapon : Weapon
    {
        public Vector3 ProjectileSpawnOffset = Vector3.zero;
        public int ProjectilesPerShot = 1;
        public MMSimpleObjectPooler ObjectPooler;
        public Vector3 SpawnPosition { get; set; }

        public override void Initialization()
        {
            base.Initialization();
            if (ObjectPooler == null) ObjectPooler = GetComponent<MMSimpleObjectPooler>();
        }

        public override void WeaponUse()
        {
            base.WeaponUse();
            DetermineSpawnPosition();
            // projectileIndex and totalProjectiles go unused in SpawnProjectile, so every
            // projectile of one shot shares one position and direction, with none of the spread
            // TopDownEngine applies per projectile.
            for (int i = 0; i < ProjectilesPerShot; i++) SpawnProjectile(SpawnPosition, i, ProjectilesPerShot, true);
        }

        public virtual void DetermineSpawnPosition()
        {
            SpawnPosition = transform.position + transform.rotation * ProjectileSpawnOffset;
        }

        public virtual GameObject SpawnProjectile(Vector3 spawnPosition, int projectileIndex, int totalProjectiles, bool triggerObjectActivation = true)
        {
            GameObject next = ObjectPooler != null ? ObjectPooler.GetPooledGameObject() : null;
            if (next == null) return null;
            next.transform.position = spawnPosition;
            Projectile projectile = next.GetComponent<Projectile>();
            if (projectile != null)
            {
                projectile.SetWeapon(this);
                if (Owner != null) projectile.SetOwner(Owner.gameObject);
            }
            next.SetActive(true);
            if (projectile != null) projectile.SetDirection(transform.right, transform.rotation, true);
            if (triggerObjectActivation)
            {
                MMPoolableObject poolable = next.GetComponent<MMPoolableObject>();
                if (poolable != null) poolable.TriggerOnSpawnComplete();
            }
            return next;
        }
    }

    public class Projectile : MMPoolableObject
    {
        public float Speed;
        public Vector3 Direction = Vector3.left;
        public bool DirectionCanBeChangedBySpawner = true;

        protected Weapon _weapon;
        protected GameObject _owner;
        protected DamageOnTouch _damageOnTouch;
        protected Health _health;
        protected Rigidbody2D _rigidBody2D;
        protected Collider2D _collider2D;
        protected float _initialSpeed;

        protected virtual void Awake()
        {
            _damageOnTouch = GetComponent<DamageOnTouch>();
            _health = GetComponent<Health>();
            _rigidBody2D = GetComponent<Rigidbody2D>();
            _collider2D = GetComponent<Collider2D>();
            _initialSpeed = Speed;
        }

        protected override void OnEnable()
        {
            base.OnEnable();
            if (_health != null) _health.OnDeath += OnDeath;
        }

        protected override void OnDisable()
        {
            base.OnDisable();
            if (_health != null) _health.OnDeath -= OnDeath;
            Speed = _initialSpeed;
        }

        protected virtual void FixedUpdate() { Movement(); }

        public virtual void Movement()
        {
            // Moves the transform directly even when a Rigidbody2D is present, whereas
            // TopDownEngine moves the projectile through its rigidbody when it has one.
            transform.position += Direction * Speed * Time.deltaTime;
        }

        public virtual void SetDirection(Vector3 newDirection, Quaternion newRotation, bool spawnerIsFacingRight = true)
        {
            // spawnerIsFacingRight is ignored here, so the direction is not flipped for a spawner
            // facing left as it is in TopDownEngine.
            if (!DirectionCanBeChangedBySpawner) return;
            Direction = newDirection;
            transform.rotation = newRotation;
        }

        public virtual void SetWeapon(Weapon newWeapon) { _weapon = newWeapon; }

        public virtual void SetOwner(GameObject newOwner)
        {
            _owner = newOwner;
            if (_damageOnTouch == null) _damageOnTouch = GetComponent<DamageOnTouch>();
            if (_damageOnTouch == null) return;
            _damageOnTouch.Owner = newOwner;
            _damageOnTouch.IgnoreGameObject(newOwner);
        }

        public virtual void SetDamage(float minDamage, float maxDamage)
        {
            if (_damageOnTouch == null) _damageOnTouch = GetComponent<DamageOnTouch>();
            if (_damageOnTouch == null) return;
            _damageOnTouch.MinDamageCaused = minDamage;
            _damageOnTouch.MaxDamageCaused = maxDamage;
        }

        protected virtual void OnDeath() { Destroy(); }
    }

    public class CharacterHandleWeapon : CharacterAbility
    {
        public Weapon InitialWeapon;
        public Transform WeaponAttachment;
        public bool AutomaticallyBindAnimator = true;
        public Animator CharacterAnimator;
        public int HandleWeaponID = 1;
        public bool BufferInput;
        public float MaximumBufferDuration = 0.25f;
        public bool UseSecondaryAxisThresholdToShoot;
        public Weapon CurrentWeapon { get; set; }
        public delegate void OnWeaponChangeDelegate();
        public OnWeaponChangeDelegate OnWeaponChange;

        protected float _bufferEndsAt;
        protected bool _buffering;

        protected override void Initialization()
        {
            base.Initialization();
            if (WeaponAttachment == null) WeaponAttachment = transform;
            if (CharacterAnimator == null && _character != null) CharacterAnimator = _character.CharacterAnimator;
            if (InitialWeapon != null && CurrentWeapon == null) ChangeWeapon(InitialWeapon, InitialWeapon.name);
        }

        protected override void HandleInput()
        {
            if (!AbilityAuthorized || (_condition != null && _condition.CurrentState != CharacterStates.CharacterConditions.Normal) || _inputManager.ShootButton == null) return;
            var shoot = _inputManager.ShootButton.State.CurrentState;
            if (shoot == MMInput.ButtonStates.ButtonDown || _inputManager.ShootAxis == MMInput.ButtonStates.ButtonDown) ShootStart();
            if (CurrentWeapon != null && CurrentWeapon.TriggerMode == Weapon.TriggerModes.Auto && shoot == MMInput.ButtonStates.ButtonPressed) ShootStart();
            if (shoot == MMInput.ButtonStates.ButtonUp || _inputManager.ShootAxis == MMInput.ButtonStates.ButtonUp) ShootStop();
            if (_inputManager.ReloadButton != null && _inputManager.ReloadButton.State.CurrentState == MMInput.ButtonStates.ButtonDown) Reload();
        }

        public override void ProcessAbility()
        {
            base.ProcessAbility();
            HandleBuffer();
        }

        protected virtual void HandleBuffer()
        {
            if (!_buffering || CurrentWeapon == null) return;
            if (Time.time > _bufferEndsAt) { _buffering = false; return; }
            if (CurrentWeapon.WeaponState.CurrentState == Weapon.WeaponStates.WeaponIdle) { _buffering = false; ShootStart(); }
        }

        protected virtual void ExtendBuffer()
        {
            _buffering = true;
            _bufferEndsAt = Time.time + MaximumBufferDuration;
        }

        public virtual void ShootStart()
        {
            if (!AbilityAuthorized || CurrentWeapon == null || (_condition != null && _condition.CurrentState != CharacterStates.CharacterConditions.Normal)) return;
            if (BufferInput && CurrentWeapon.WeaponState.CurrentState != Weapon.WeaponStates.WeaponIdle) ExtendBuffer();
            PlayAbilityStartFeedbacks();
            CurrentWeapon.WeaponInputStart();
        }

        public virtual void ShootStop()
        {
            if (CurrentWeapon == null) return;
            CurrentWeapon.WeaponInputStop();
        }

        public virtual void Reload()
        {
            if (CurrentWeapon != null) CurrentWeapon.InitiateReloadWeapon();
        }

        public virtual void ChangeWeapon(Weapon newWeapon, string weaponID, bool combo = false)
        {
            if (CurrentWeapon != null)
            {
                CurrentWeapon.TurnWeaponOff();
                if (!combo) Destroy(CurrentWeapon.gameObject);
            }
            CurrentWeapon = null;
            if (newWeapon != null)
            {
                Transform parent = WeaponAttachment != null ? WeaponAttachment : transform;
                CurrentWeapon = Instantiate(newWeapon, parent.position, parent.rotation);
                CurrentWeapon.transform.parent = parent;
                CurrentWeapon.name = newWeapon.name;
                CurrentWeapon.gameObject.SetActive(true);
                CurrentWeapon.Initialization();
                CurrentWeapon.SetOwner(_character, this);
                CurrentWeapon.WeaponID = weaponID;
                CurrentWeapon.InitializeAnimatorParameters();
            }
            OnWeaponChange?.Invoke();
        }

        protected override void OnDeath()
        {
            base.OnDeath();
            ShootStop();
        }
    }

    public class InventoryWeapon : InventoryItem
    {
        public Weapon EquippableWeapon;
        public int HandleWeaponID = 1;

        public override bool Equip(string playerID)
        {
            EquipWeapon(EquippableWeapon, playerID);
            return true;
        }

        public override bool UnEquip(string playerID)
        {
            EquipWeapon(null, playerID);
            return true;
        }

        protected virtual void EquipWeapon(Weapon newWeapon, string playerID)
        {
            Inventory inventory = TargetInventory(playerID);
            GameObject owner = inventory != null ? inventory.Owner : null;
            Character character = owner != null ? owner.GetComponentInParent<Character>() : null;
            if (character == null) return;
            foreach (CharacterHandleWeapon handle in character.FindAbilities<CharacterHandleWeapon>())
                if (handle.HandleWeaponID == HandleWeaponID) { handle.ChangeWeapon(newWeapon, newWeapon != null ? ItemID : ""); return; }
        }
    }

    public class InventoryEngineHealth : InventoryItem
    {
        public float HealthBonus;

        public override bool Use(string playerID)
        {
            Inventory inventory = TargetInventory(playerID);
            GameObject owner = inventory != null ? inventory.Owner : null;
            Health health = owner != null ? owner.GetComponentInParent<Health>() : null;
            if (health == null) return false;
            health.ReceiveHealth(HealthBonus, owner);
            return true;
        }
    }
}
