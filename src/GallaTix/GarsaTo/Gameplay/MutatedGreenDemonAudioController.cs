/*
 * Plays voice and action sounds for one enemy on two 3D audio sources that it adds to its own
 * GameObject in Awake, one for vocals and one for actions and footsteps. Update polls the AI brain
 * and the controller for a one-per-life aggro roar, for footsteps while moving, and for idle
 * breaths at random intervals when the enemy is still and has no target. Health events drive hit
 * reactions, death and revive. The public Play methods let callers trigger melee, hurl and berserk
 * sounds. A _dead flag silences Update and hit reactions from death until revive.
 */
using MoreMountains.Tools;
using MoreMountains.TopDownEngine;
using UnityEngine;

namespace GallaTix.GarsaTo.Gameplay
{
    /// <summary>
    /// Event-driven voice/action SFX layer for Mutated Green Demon.
    /// This component creates two spatialized audio sources and plays
    /// one-shot clips on them.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class MutatedGreenDemonAudioController : MonoBehaviour
    {
        [Header("References")]
        [SerializeField] private AIBrain brain;
        [SerializeField] private TopDownController controller;
        [SerializeField] private Health health;
        [Header("Ambient and Movement")]
        [SerializeField] private AudioClip[] idleBreaths;
        [SerializeField] private AudioClip[] aggroRoars;
        [SerializeField] private AudioClip[] walkSteps;
        [Header("Melee")]
        [SerializeField] private AudioClip[] meleeWindups;
        [SerializeField] private AudioClip[] meleeSwings;
        [SerializeField] private AudioClip[] meleeHits;
        [SerializeField] private AudioClip[] meleeMisses;
        [Header("Hurl")]
        [SerializeField] private AudioClip grabBoulder;
        [SerializeField] private AudioClip grabToxicBarrel;
        [SerializeField] private AudioClip grabScrap;
        [SerializeField] private AudioClip[] hurlWindups;
        [SerializeField] private AudioClip[] hurlReleases;
        [Header("Reactions")]
        [SerializeField] private AudioClip[] damageReactions;
        [SerializeField] private AudioClip[] staggers;
        [SerializeField] private AudioClip deathRoar;
        [SerializeField] private AudioClip deathFall;
        [Header("Mix")]
        [SerializeField, Range(0f, 1f)] private float voiceVolume = 0.85f;
        [SerializeField, Range(0f, 1f)] private float actionVolume = 0.75f;
        [SerializeField, Range(0f, 1f)] private float stepVolume = 0.42f;
        [SerializeField, Min(0.1f)] private float walkStepInterval = 0.48f;
        /// <summary>
        /// x and y are the minimum and maximum seconds between idle breaths; ScheduleIdleBreath
        /// clamps the minimum to at least 0.1 and the maximum to at least the minimum.
        /// </summary>
        [SerializeField] private Vector2 idleBreathInterval = new Vector2(4.5f, 8f);
        [SerializeField, Min(0f)] private float deathFallDelay = 0.45f;

        private AudioSource _voiceSource;
        private AudioSource _actionSource;
        private float _nextIdleBreathTime;
        private float _nextStepTime;
        /// <summary>
        /// Reset only on revive, so the roar plays once per life even if the target is lost and
        /// found again.
        /// </summary>
        private bool _aggroPlayed;
        private bool _dead;

        private void Awake()
        {
            if (brain == null) brain = GetComponent<AIBrain>();
            if (controller == null) controller = GetComponent<TopDownController>();
            if (health == null) health = GetComponent<Health>();
            // Two sources let a voice clip and an action clip overlap.
            _voiceSource = CreateSource(voiceVolume);
            _actionSource = CreateSource(actionVolume);
            // Schedules the first breath relative to spawn time.
            ScheduleIdleBreath();
        }

        private void OnEnable()
        {
            if (health == null) health = GetComponent<Health>();
            if (health != null)
            {
                // These subscriptions are undone in OnDisable, so re-enabling the component does
                // not add them twice.
                health.OnHit += HandleHit;
                health.OnDead?.AddListener(HandleDeath);
                health.OnRevive += HandleRevive;
            }
        }

        private void OnDisable()
        {
            if (health != null)
            {
                health.OnHit -= HandleHit;
                health.OnDead?.RemoveListener(HandleDeath);
                health.OnRevive -= HandleRevive;
            }
            // Cancels a pending death-fall sound if the component is disabled during the delay.
            CancelInvoke();
        }

        private void Update()
        {
            if (_dead) return;
            bool hasTarget = brain != null && brain.Target != null;
            if (hasTarget && !_aggroPlayed)
            {
                _aggroPlayed = true;
                PlayRandom(_voiceSource, aggroRoars, voiceVolume);
            }

            // A squared threshold of 0.01 means speeds above 0.1 count as moving.
            bool moving = controller != null && controller.CurrentMovement.sqrMagnitude > 0.01f;
            if (moving && Time.time >= _nextStepTime)
            {
                PlayRandom(_actionSource, walkSteps, stepVolume);
                // Steps are spaced at a fixed interval, whatever the movement speed.
                _nextStepTime = Time.time + walkStepInterval;
            }

            // The breath timer keeps running while the enemy is busy, so an overdue breath plays
            // as soon as it is idle again.
            if (!moving && !hasTarget && Time.time >= _nextIdleBreathTime)
            {
                // Breaths play at 75% of the voice volume.
                PlayRandom(_voiceSource, idleBreaths, voiceVolume * 0.75f);
                ScheduleIdleBreath();
            }
        }

        public void PlayMeleeWindup() => PlayRandom(_voiceSource, meleeWindups, voiceVolume);
        public void PlayMeleeSwing() => PlayRandom(_actionSource, meleeSwings, actionVolume);
        public void PlayMeleeResult(bool hitPlayer) => PlayRandom(_actionSource, hitPlayer ? meleeHits : meleeMisses, actionVolume);

        public void PlayHurlWindup(MutatedGreenDemonProjectile2D.Kind kind)
        {
            // ToxicBarrel and Scrap have their own grab clips; every other kind uses the boulder
            // clip.
            AudioClip grab = kind == MutatedGreenDemonProjectile2D.Kind.ToxicBarrel ? grabToxicBarrel
                : kind == MutatedGreenDemonProjectile2D.Kind.Scrap ? grabScrap : grabBoulder;
            PlayOneShot(_actionSource, grab, actionVolume);
            PlayRandom(_voiceSource, hurlWindups, voiceVolume);
        }

        public void PlayHurlRelease() => PlayRandom(_actionSource, hurlReleases, actionVolume);
        /// <summary>
        /// Berserk reuses the aggro roar pool.
        /// </summary>
        public void PlayBerserk() => PlayRandom(_voiceSource, aggroRoars, voiceVolume);

        private void HandleHit()
        {
            if (_dead) return;
            // About a 25% chance of a stagger. If the chosen pool is empty, PlayRandom plays
            // nothing and there is no fallback to the other pool.
            AudioClip[] pool = Random.value < 0.25f ? staggers : damageReactions;
            PlayRandom(_voiceSource, pool, voiceVolume);
        }

        private void HandleDeath()
        {
            _dead = true;
            // Cuts whatever is playing on both sources before the death roar.
            _voiceSource.Stop();
            _actionSource.Stop();
            PlayOneShot(_voiceSource, deathRoar, voiceVolume);
            // The fall sound follows the roar after deathFallDelay seconds.
            Invoke(nameof(PlayDeathFall), deathFallDelay);
        }

        private void PlayDeathFall() => PlayOneShot(_actionSource, deathFall, actionVolume);

        private void HandleRevive()
        {
            _dead = false;
            // Clearing the flag lets the aggro roar play again in the new life.
            _aggroPlayed = false;
            ScheduleIdleBreath();
        }

        private AudioSource CreateSource(float volume)
        {
            AudioSource source = gameObject.AddComponent<AudioSource>();
            source.playOnAwake = false;
            source.loop = false;
            source.spatialBlend = 1f;
            // Linear rolloff at full volume within 2 units, fading to silence at 16.
            source.rolloffMode = AudioRolloffMode.Linear;
            source.minDistance = 2f;
            source.maxDistance = 16f;
            // PlayOneShot multiplies this base volume by its own scale; for example, a breath
            // plays at 0.85 × 0.6375 ≈ 0.54.
            source.volume = volume;
            return source;
        }

        private static void PlayRandom(AudioSource source, AudioClip[] clips, float volume)
        {
            if (source == null || clips == null || clips.Length == 0) return;
            // Starts at a random index and wraps, skipping null entries; with 3 clips and a start
            // of 2, it tries indices 2, 0, then 1.
            int start = Random.Range(0, clips.Length);
            for (int i = 0; i < clips.Length; i++)
            {
                AudioClip clip = clips[(start + i) % clips.Length];
                if (clip != null) { PlayOneShot(source, clip, volume); return; }
            }
        }

        private static void PlayOneShot(AudioSource source, AudioClip clip, float volume)
        {
            if (source != null && clip != null) source.PlayOneShot(clip, volume);
        }

        private void ScheduleIdleBreath()
        {
            float min = Mathf.Max(0.1f, idleBreathInterval.x);
            float max = Mathf.Max(min, idleBreathInterval.y);
            _nextIdleBreathTime = Time.time + Random.Range(min, max);
        }
    }
}
