/*
 * Runs a one-time scripted encounter when a collider tagged "Player" enters this object's 2D
 * trigger. PlaySequence freezes the first LevelManager player and cuts its input, moves the camera
 * target, and crossfades to a narrative soundtrack. It then brings in an antagonist, shows
 * subtitle dialogue, drains the player's health in chunks to a fraction of maximum, removes the
 * antagonist, fades through black and activates follow-up objects. Lighting, camera and music
 * states captured at the start are read back by the normal ending and by
 * CleanupInterruptedSequence, which runs on disable or destroy. Completion is saved as JSON
 * through OnSave/OnLoad and applied by ApplyCompletionState.
 */
using System.Collections;
using MoreMountains.Feedbacks;
using MoreMountains.TopDownEngine;
using MoreMountains.Tools;
using GallaTix.GarsaTo.Handlers;
using UnityEngine;
using UnityEngine.Rendering.Universal;

namespace GallaTix.GarsaTo.Gameplay
{
    /// <summary>
    /// The collider supplies the OnTriggerEnter2D events that start the sequence.
    /// </summary>
    [RequireComponent(typeof(Collider2D))]
    public class NarrativeSequenceTrigger : MMPersistentBase
    {
        /// <summary>
        /// A profile replaces the inline speaker name, portrait, animator phases, soundtrack,
        /// soundtrack volume and the three SFX clips as a whole, so a null clip on the profile
        /// silences that sound even if the inline clip is set. Dialogue entries and all timings
        /// always come from this component.
        /// </summary>
        [Header("Encounter Profile (optional)")]
        [Tooltip("If assigned, the profile's values override the inline speaker, animator trigger, music and SFX fields below. Leave empty to use the inline fields.")]
        [SerializeField] private NarrativeEncounterProfile profile;

        /// <summary>
        /// The antagonist is hidden by ApplyCompletionState, shown by the entrance transition and
        /// hidden again after the exit. It is also the LeanTween target for its own tweens and the
        /// instigator passed to Health.Damage.
        /// </summary>
        [Header("Antagonist")]
        [SerializeField] private GameObject antagonistObject;
        [SerializeField] private Animator antagonistAnimator;
        /// <summary>
        /// Only the FadeIn transition uses this sprite, and FadeSprite does nothing when it is
        /// null.
        /// </summary>
        [SerializeField] private SpriteRenderer antagonistSprite;
        /// <summary>
        /// When empty, ResolveBlobShadowReferences looks for a BlobShadow on the antagonist, and
        /// once found its ShadowRenderer overwrites the blobShadow field.
        /// </summary>
        [Tooltip("Optional direct reference to the generated BlobShadow component on the antagonist.")]
        [SerializeField] private BlobShadow blobShadowController;
        /// <summary>
        /// Used only when no BlobShadow controller is found, in which case a child named
        /// "BlobShadow" is searched for.
        /// </summary>
        [Tooltip("Optional direct renderer reference. If empty, the trigger will resolve the live generated shadow automatically.")]
        [SerializeField] private SpriteRenderer blobShadow;

        [Header("Antagonist Entrance")]
        [SerializeField] private AntagonistTransitionType entranceType = AntagonistTransitionType.DescendFromAbove;
        [SerializeField] private float entranceDuration = 0.8f;
        /// <summary>
        /// Example: with a resting y of 2 and a height of 5, DescendFromAbove enters from y 7 down
        /// to 2 and exits from 2 back up to 7.
        /// </summary>
        [Tooltip("Offset height for DescendFromAbove / ascend distance for AscendAbove")]
        [SerializeField] private float transitionHeight = 5f;
        [SerializeField] private LeanTweenType entranceEase = LeanTweenType.easeOutBack;

        /// <summary>
        /// exitType has no initializer, so it starts as the enum's default value.
        /// </summary>
        [Header("Antagonist Exit")]
        [SerializeField] private AntagonistTransitionType exitType;
        [SerializeField] private float exitDuration = 0.8f;
        [SerializeField] private LeanTweenType exitEase = LeanTweenType.easeInBack;

        /// <summary>
        /// Index 0 fires on entrance, 1 at the attack and 2 at the final pose. Within a phase,
        /// transitionTrigger is set before trigger.
        /// </summary>
        [Header("Animator Triggers")]
        [SerializeField] private AnimatorPhase[] animatorPhases = new AnimatorPhase[]
        {
            new AnimatorPhase { name = "Appear", trigger = "Appear" },
            new AnimatorPhase { name = "Attack Pose", trigger = "Attack", transitionTrigger = "TransitionToAttack" },
            new AnimatorPhase { name = "Final Pose", trigger = "FinalPose", transitionTrigger = "TransitionToFinal" },
        };

        [Header("Dialogue - Uses NPC Subtitle Panel")]
        [SerializeField] private string speakerName = "Taida";
        [SerializeField] private Sprite speakerPortrait;
        /// <summary>
        /// Entries run in array order, filtered by placement, and any entry with empty text is
        /// skipped without a delay.
        /// </summary>
        [SerializeField] private DialogueEntry[] dialogues = new DialogueEntry[]
        {
            new DialogueEntry { label = "Opening", text = "", placement = DialoguePlacement.BeforeDamage, displayTime = 3f },
            new DialogueEntry { label = "Final", text = "", placement = DialoguePlacement.AfterDamage, displayTime = 3f },
        };
        /// <summary>
        /// Waited between consecutive shown entries and once after the last, never before the
        /// first.
        /// </summary>
        [SerializeField] private float delayBetweenDialogues = 0.5f;

        [Header("Music")]
        [Tooltip("Soundtrack to play during the narrative. Leave empty to keep current music.")]
        [SerializeField] private AudioClip narrativeSoundtrack;
        /// <summary>
        /// The found or assigned manager is disabled during the narrative, and its earlier enabled
        /// state is put back by both music-stop paths.
        /// </summary>
        [Tooltip("Playlist manager to pause/resume. If empty, will try to find one in the scene.")]
        [SerializeField] private MMSMPlaylistManagerExtended playlistManager;

        [Header("VFX & SFX")]
        [SerializeField] private ParticleSystem appearParticles;
        [SerializeField] private ParticleSystem attackParticles;
        [SerializeField] private ParticleSystem disappearParticles;
        [SerializeField] private AudioSource sfxSource;
        [SerializeField] private AudioClip appearSFX;
        [SerializeField] private AudioClip attackSFX;
        [SerializeField] private AudioClip disappearSFX;

        /// <summary>
        /// Worked example: MaximumHealth 100, CurrentHealth 80, remainingHPPercent 0.1 gives a
        /// target of 10 and a total of 70, so five chunks of 14 each. With zero chunks the loop
        /// never runs and no damage is dealt.
        /// </summary>
        [Header("Damage")]
        [SerializeField] private int damageChunks = 5;
        /// <summary>
        /// When red flashes play, each chunk takes about max(flashDuration, timeBetweenChunks),
        /// because FlashDamageEffects waits only for the remainder after the flash.
        /// </summary>
        [SerializeField] private float timeBetweenChunks = 0.4f;
        /// <summary>
        /// This is a fraction of MaximumHealth. A player already at or below it takes no damage at
        /// all.
        /// </summary>
        [SerializeField][Range(0.01f, 0.5f)] private float remainingHPPercent = 0.1f;

        /// <summary>
        /// The global light's colour and intensity are always captured, but the light is recoloured
        /// only when overrideGlobalLightDuringEncounter is set.
        /// </summary>
        [Header("Lighting")]
        [SerializeField] private Light2D globalLight;
        /// <summary>
        /// If this is unassigned, it is found in the scene only when the light override is used.
        /// Its ambient override is set for the encounter and cleared on restore or cleanup.
        /// </summary>
        [SerializeField] private TimeOfDayHandler timeOfDayHandler;
        [SerializeField] private bool overrideGlobalLightDuringEncounter = false;
        /// <summary>
        /// Awake records this light's original colour and intensity, then zeroes the intensity.
        /// During damage it pulses to damageFlashLightIntensity in damageLightColor, and the
        /// originals are restored at the end or on cleanup.
        /// </summary>
        [SerializeField] private Light2D damageFlashLight;
        [SerializeField] private Color encounterLightColor = Color.white;
        [SerializeField] private Color damageLightColor = new Color(0.6f, 0.1f, 0.1f);
        [SerializeField] private float damageFlashLightIntensity = 1f;
        [SerializeField] private float lightTransitionDuration = 0.5f;

        /// <summary>
        /// The overlay is forced to alpha 0 in Awake and peaks at 0.6 during each damage flash.
        /// </summary>
        [Header("Red Overlay")]
        [SerializeField] private CanvasGroup redOverlay;
        [SerializeField] private float flashDuration = 0.15f;

        /// <summary>
        /// Fade-to-black plays, then the sequence holds for fadeBlackHoldTime, activates the
        /// post-narrative objects while the screen is dark, and then plays fade-in.
        /// </summary>
        [Header("Fade")]
        [SerializeField] private MMF_Player fadeToBlackFeedback;
        [SerializeField] private MMF_Player fadeInFeedback;
        [SerializeField] private float fadeBlackHoldTime = 1.5f;

        /// <summary>
        /// These objects are toggled by ApplyCompletionState, so they stay active after a completed
        /// run and after loading a completed save.
        /// </summary>
        [Header("Post-Narrative")]
        [SerializeField] private GameObject objectToActivateAfter;
        [SerializeField] private GameObject[] additionalObjectsToActivateAfter;

        [Header("Timing")]
        [SerializeField] private float delayBeforeDialogue = 0.5f;
        [SerializeField] private float delayBeforeDamage = 0.3f;
        [SerializeField] private float delayBeforeDisappear = 0.5f;
        [SerializeField] private float delayBeforeFade = 0.5f;

        /// <summary>
        /// Used only when no profile is assigned, and it is also the peak volume of the narrative
        /// fade-in.
        /// </summary>
        [SerializeField][Range(0f, 1f)] private float soundtrackVolume = 0.8f;
        /// <summary>
        /// Shared by the fade-in in StartNarrativeMusic and the fade-out in StopNarrativeMusic.
        /// </summary>
        [SerializeField] private float musicFadeDuration = 1f;

        /// <summary>
        /// The offset is added to the camera target's local position, and the exact original
        /// position is lerped back or snapped back afterwards.
        /// </summary>
        [Header("Camera Framing")]
        [Tooltip("Offset applied to the camera target during the encounter (Y = up/north).")]
        [SerializeField] private Vector3 cameraOffset = new Vector3(0f, 2f, 0f);
        [SerializeField] private float cameraOffsetTransitionDuration = 0.8f;
        [SerializeField] private LeanTweenType cameraOffsetEase = LeanTweenType.easeInOutQuad;

        /// <summary>
        /// When set, a completed encounter can still fire, because OnTriggerEnter2D skips its
        /// completion check and _triggered is recomputed as false.
        /// </summary>
        [Header("Debug")]
        [SerializeField] private bool debugAllowRetriggerAfterCompletion;

        /// <summary>
        /// Serialized so it shows read-only in the inspector. OnSave persists it and OnLoad
        /// overwrites it.
        /// </summary>
        [MMReadOnly]
        [SerializeField] private bool hasCompleted;

        /// <summary>
        /// A re-entry latch set on trigger. It is cleared when no player is found and recomputed
        /// from completion by ApplyCompletionState and cleanup.
        /// </summary>
        private bool _triggered;
        /// <summary>
        /// Both original light values are read back by RestoreEncounterLighting (colour only) and
        /// by cleanup (colour and intensity).
        /// </summary>
        private Color _originalLightColor;
        private float _originalLightIntensity;
        /// <summary>
        /// An AudioSource added to this GameObject for each run with a soundtrack, and destroyed
        /// when the music stops.
        /// </summary>
        private AudioSource _musicSource;
        /// <summary>
        /// The playlist's source, kept only if it was playing. Its volume is faded only when no
        /// MMSoundManager instance exists.
        /// </summary>
        private AudioSource _fallbackMusicSource;
        private float _fallbackMusicSourceVolume;
        private bool _playlistManagerWasEnabled;
        /// <summary>
        /// A value of -1 means "not captured". StopNarrativeMusic and RestoreCapturedMusicVolume
        /// treat any negative value as nothing to restore.
        /// </summary>
        private float _originalMusicTrackVolume = -1f;
        private Color _originalDamageFlashLightColor;
        private float _originalDamageFlashLightIntensity;
        /// <summary>
        /// Normalized shadow alphas are multiplied by this value. Example: a default of 0.5 and a
        /// normalized 1 give 0.5.
        /// </summary>
        private float _blobShadowDefaultAlpha = 1f;
        private bool _blobShadowDefaultAlphaCaptured;
        private Transform _cameraTarget;
        private Vector3 _originalCameraTargetLocalPos;
        private Character _sequencePlayer;
        private InputManager _sequenceInputManager;
        /// <summary>
        /// These fields hold the input manager's prior InputDetectionActive value, so that it is
        /// restored rather than forced on.
        /// </summary>
        private bool _sequenceInputWasActive;
        private bool _sequenceInputStateCaptured;
        /// <summary>
        /// Kept so CleanupInterruptedSequence can stop a running sequence.
        /// </summary>
        private Coroutine _sequenceCoroutine;
        private bool _sequenceInProgress;

        // Profile-aware accessors
        private string SpeakerName => profile != null ? profile.speakerName : speakerName;
        private Sprite SpeakerPortrait => profile != null ? profile.speakerPortrait : speakerPortrait;
        private AnimatorPhase[] ActiveAnimatorPhases => profile != null ? profile.animatorPhases : animatorPhases;
        private AudioClip NarrativeSoundtrack => profile != null ? profile.narrativeSoundtrack : narrativeSoundtrack;
        private float SoundtrackVolume => profile != null ? profile.soundtrackVolume : soundtrackVolume;
        private AudioClip AppearSFX => profile != null ? profile.appearSFX : appearSFX;
        private AudioClip AttackSFX => profile != null ? profile.attackSFX : attackSFX;
        private AudioClip DisappearSFX => profile != null ? profile.disappearSFX : disappearSFX;
        /// <summary>
        /// Public read of whether PlaySequence is between acquiring the player and its finally
        /// block.
        /// </summary>
        public bool IsSequenceInProgress => _sequenceInProgress;

        /// <summary>
        /// ResolveBlobShadowReferences runs before ApplyCompletionState so the shadow alpha can be
        /// zeroed. The flash light's originals are captured before its intensity is zeroed, so
        /// later restores return to the designer's values.
        /// </summary>
        private void Awake()
        {
            ValidateGuid();
            ResolveBlobShadowReferences();

            if (redOverlay != null)
                redOverlay.alpha = 0f;

            if (damageFlashLight != null)
            {
                _originalDamageFlashLightColor = damageFlashLight.color;
                _originalDamageFlashLightIntensity = damageFlashLight.intensity;
                damageFlashLight.intensity = 0f;
            }

            if (objectToActivateAfter != null)
                objectToActivateAfter.SetActive(false);

            // Applies the serialized completion flag. OnLoad applies it again with the saved
            // value.
            ApplyCompletionState(hasCompleted);
        }

        /// <summary>
        /// The sequence starts only if it is not already latched, not completed (unless the debug
        /// retrigger is on), and the collider is tagged "Player".
        /// </summary>
        private void OnTriggerEnter2D(Collider2D collision)
        {
            if (_triggered) return;
            if (hasCompleted && !debugAllowRetriggerAfterCompletion) return;
            if (!collision.CompareTag("Player")) return;

            _triggered = true;
            _sequenceCoroutine = StartCoroutine(PlaySequence());
        }

        /// <summary>
        /// OnDisable and OnDestroy both call cleanup. After the first call, _sequenceInProgress is
        /// false and the player is null, so the second call only unregisters and returns.
        /// </summary>
        private void OnDisable()
        {
            CleanupInterruptedSequence();
        }

        private void OnDestroy()
        {
            CleanupInterruptedSequence();
        }

        /// <summary>
        /// A yield is allowed inside try-finally, so the finally block runs when the sequence ends
        /// normally or exits through the early yield break. Steps are awaited in order, except that
        /// the closing light, camera and music restores run together.
        /// </summary>
        private IEnumerator PlaySequence()
        {
            Character player = null;
            try
            {
                // Only the first registered player is used.
                player = LevelManager.Instance.Players.Count > 0 ? LevelManager.Instance.Players[0] : null;
                if (player == null)
                {
                    // Clears the latch so a later entry can try again.
                    _triggered = false;
                    yield break;
                }
                _sequencePlayer = player;
                _sequenceInProgress = true;
                // Every path out of PlaySequence, through the finally block, and every cleanup
                // unregisters this object.
                FinancialPopupSuppressionRegistry.RegisterActivity(this);
                player.Freeze();
                CaptureAndDisablePlayerInput(player);
                if (globalLight != null)
                {
                    _originalLightColor = globalLight.color;
                    _originalLightIntensity = globalLight.intensity;
                }

            // The health component may be missing, in which case the damage phase is skipped but
            // everything else still plays.
            Health playerHealth = player.GetComponentInChildren<Health>();

            // Apply camera offset (by moving the existing CameraTarget transform, not replacing it)
            _cameraTarget = player.CameraTarget != null ? player.CameraTarget.transform : null;
            if (_cameraTarget != null)
            {
                // The camera target's starting local position is stored here, and both the end
                // lerp and cleanup return to it.
                _originalCameraTargetLocalPos = _cameraTarget.localPosition;
                yield return StartCoroutine(LerpCameraTarget(_originalCameraTargetLocalPos, _originalCameraTargetLocalPos + cameraOffset, cameraOffsetTransitionDuration, cameraOffsetEase));
            }

            // Capture originals and prepare damage flash light off
            if (globalLight != null)
            {
                // The light values are recaptured after the camera move, so restores use the
                // colour as it stands just before the override transition.
                _originalLightColor = globalLight.color;
                _originalLightIntensity = globalLight.intensity;
            }
            if (damageFlashLight != null)
            {
                // The flash light's colour is set ahead of time, but it stays dark until the first
                // damage flash.
                damageFlashLight.color = damageLightColor;
                damageFlashLight.intensity = 0f;
            }

            // This waits for the full music crossfade before any light change or antagonist
            // entrance.
            yield return StartCoroutine(StartNarrativeMusic());

            if (globalLight != null && overrideGlobalLightDuringEncounter)
            {
                if (timeOfDayHandler == null)
                    timeOfDayHandler = FindObjectOfType<TimeOfDayHandler>();

                if (timeOfDayHandler != null)
                    timeOfDayHandler.SetAmbientLightOverride(encounterLightColor);

                yield return StartCoroutine(TransitionLightColor(globalLight, encounterLightColor, lightTransitionDuration));
            }

            // === ENTRANCE ===
            yield return StartCoroutine(PlayTransition(true));
            // Particles, the appear sound and phase 0 fire only after the entrance transition has
            // finished.
            PlayParticles(appearParticles);
            PlaySFX(AppearSFX);
            TriggerPhase(0);
            yield return new WaitForSeconds(delayBeforeDialogue);

            // The first dialogue block shows only BeforeDamage entries that have text, and waits
            // through each one in turn.
            yield return StartCoroutine(PlayDialogues(DialoguePlacement.BeforeDamage));

            // === ATTACK ===
            TriggerPhase(1);
            // Phase 1's animator triggers fire before the attack particles and sound.
            PlayParticles(attackParticles);
            PlaySFX(AttackSFX);
            yield return new WaitForSeconds(delayBeforeDamage);

            if (playerHealth != null)
            {
                // The damage target is remainingHPPercent of MaximumHealth, and the total is the
                // gap between it and current health.
                float targetHP = playerHealth.MaximumHealth * remainingHPPercent;
                float totalDamage = playerHealth.CurrentHealth - targetHP;
                if (totalDamage > 0f)
                {
                    float damagePerChunk = totalDamage / damageChunks;
                    for (int i = 0; i < damageChunks; i++)
                    {
                        // The remaining gap is recomputed each pass, so the final chunk never
                        // pushes health below the target, and the loop stops early once the gap
                        // closes.
                        float chunk = Mathf.Min(damagePerChunk, playerHealth.CurrentHealth - targetHP);
                        if (chunk <= 0f) break;
                        // Zero flicker and zero invincibility durations let each following chunk
                        // land.
                        playerHealth.Damage(chunk, antagonistObject, 0f, 0f, Vector3.zero);
                        // The flash also paces the chunks, through its own wait of
                        // timeBetweenChunks.
                        yield return StartCoroutine(FlashDamageEffects());
                    }
                }
            }

            yield return StartCoroutine(PlayDialogues(DialoguePlacement.AfterDamage));

            // === FINAL POSE ===
            TriggerPhase(2);
            // Phase 2's animator triggers are set just before this wait, which precedes the exit
            // effects.
            yield return new WaitForSeconds(delayBeforeDisappear);

            // === DISAPPEAR ===
            PlayParticles(disappearParticles);
            // The disappear particles and sound start together with the exit transition.
            PlaySFX(DisappearSFX);
            yield return StartCoroutine(PlayTransition(false));

            // The antagonist is hidden only after the exit transition finishes, whatever
            // transition type was used.
            if (antagonistObject != null)
                antagonistObject.SetActive(false);

            yield return new WaitForSeconds(delayBeforeFade);

            // === HOLD ON BLACK, THEN FADE IN ===
            if (fadeToBlackFeedback != null)
                fadeToBlackFeedback.PlayFeedbacks();

            // This is the hold time after fade-to-black is started, so the follow-up objects
            // switch on while the screen is dark.
            yield return new WaitForSeconds(fadeBlackHoldTime);

            // Activating these objects here, behind the black, means the fade-in reveals them
            // already in place.
            ActivatePostNarrativeObjects(true);

            if (fadeInFeedback != null)
                fadeInFeedback.PlayFeedbacks();

            // The flash light goes back to its Awake-captured values here, before the other
            // restores begin.
            if (damageFlashLight != null)
            {
                damageFlashLight.color = _originalDamageFlashLightColor;
                damageFlashLight.intensity = _originalDamageFlashLightIntensity;
            }

            // Completion is set before the BedController.SetAutoSave delegate is invoked, so any
            // save it starts reads hasCompleted as true through OnSave.
            hasCompleted = true;
            ApplyCompletionState(hasCompleted);
            BedController.SetAutoSave?.Invoke();
            // The player gets control back before the lighting, camera and music restores. The
            // call in the finally block then finds nothing left to release.
            ReleaseSequencePlayer();

            // The three restores are started together and then awaited in turn, so this tail lasts
            // about as long as the longest of them.
            Coroutine lightRestoreCo = null;
            if (globalLight != null && overrideGlobalLightDuringEncounter)
            {
                lightRestoreCo = StartCoroutine(RestoreEncounterLighting());
            }

            // Camera restores immediately — no need to wait for music fade
            Coroutine cameraCo = _cameraTarget != null
                ? StartCoroutine(LerpCameraTarget(_cameraTarget.localPosition, _originalCameraTargetLocalPos, cameraOffsetTransitionDuration, cameraOffsetEase))
                : null;

            Coroutine musicCo = StartCoroutine(StopNarrativeMusic());
            if (lightRestoreCo != null)
                yield return lightRestoreCo;
            if (cameraCo != null)
                yield return cameraCo;
            yield return musicCo;
            }
            finally
            {
                // Runs on normal completion and on the early exit when no player is found.
                FinancialPopupSuppressionRegistry.UnregisterActivity(this);
                ReleaseSequencePlayer();
                _sequenceCoroutine = null;
                _sequenceInProgress = false;
            }
        }

        /// <summary>
        /// Only the completion flag is persisted, as JSON.
        /// </summary>
        public override string OnSave()
        {
            var data = new NarrativeSequenceTriggerSaveData
            {
                hasCompleted = hasCompleted
            };
            return JsonUtility.ToJson(data);
        }

        /// <summary>
        /// Empty or null data keeps the current flag and still reapplies the visual state.
        /// </summary>
        public override void OnLoad(string data)
        {
            if (string.IsNullOrEmpty(data))
            {
                ApplyCompletionState(hasCompleted);
                return;
            }

            var saveData = JsonUtility.FromJson<NarrativeSequenceTriggerSaveData>(data);
            hasCompleted = saveData.hasCompleted;
            ApplyCompletionState(hasCompleted);
        }

        [System.Serializable]
        private struct NarrativeSequenceTriggerSaveData
        {
            public bool hasCompleted;
        }

        /// <summary>
        /// The transition returns immediately when there is no antagonist. Transition types other
        /// than the two cases below produce no animation.
        /// </summary>
        private IEnumerator PlayTransition(bool isEntrance)
        {
            if (antagonistObject == null) yield break;

            AntagonistTransitionType transitionType = isEntrance ? entranceType : exitType;
            float duration = isEntrance ? entranceDuration : exitDuration;
            LeanTweenType ease = isEntrance ? entranceEase : exitEase;

            switch (transitionType)
            {
                case AntagonistTransitionType.FadeIn:
                    yield return StartCoroutine(isEntrance ?
                        FadeSprite(0f, 1f, duration, ease) :
                        FadeSprite(1f, 0f, duration, ease));
                    break;
                case AntagonistTransitionType.DescendFromAbove:
                    yield return StartCoroutine(isEntrance ?
                        MoveVertical(transitionHeight, duration, ease) :
                        MoveVertical(-transitionHeight, duration, ease));
                    break;
            }
        }

        /// <summary>
        /// The starting alpha is set before activation, so an entrance never shows a frame at full
        /// alpha. Activation happens only when fading from 0, so an exit leaves the object active
        /// for PlaySequence to hide.
        /// </summary>
        private IEnumerator FadeSprite(float from, float to, float duration, LeanTweenType ease)
        {
            if (antagonistSprite == null) yield break;

            SetSpriteAlpha(antagonistSprite, from);
            SetBlobShadowAlpha(from);
            if (from == 0f)
            {
                antagonistObject.SetActive(true);
                // References are resolved again after activation, and the shadow is zeroed once
                // they are ready.
                ResolveBlobShadowReferences();
                SetBlobShadowAlpha(0f);
            }

            bool complete = false;
            // The sprite and shadow alphas follow the same eased value, and the coroutine polls
            // the completion flag each frame.
            LeanTween.value(antagonistObject, from, to, duration)
                .setEase(ease)
                .setOnUpdate((float val) =>
                {
                    SetSpriteAlpha(antagonistSprite, val);
                    SetBlobShadowAlpha(val);
                })
                .setOnComplete(() => complete = true);

            while (!complete) yield return null;
        }

        /// <summary>
        /// A positive offset means an entrance and a negative one an exit. Both directions use an
        /// upward displacement of |offset|, so the antagonist drops in and rises out.
        /// </summary>
        private IEnumerator MoveVertical(float offset, float duration, LeanTweenType ease)
        {
            Transform t = antagonistObject.transform;
            Vector3 currentPos = t.position;

            Vector3 target;
            bool isEntrance = offset > 0f;
            if (isEntrance)
            {
                // The object is placed above its resting spot first, then activated, and then
                // tweened back down to where it started.
                Vector3 start = currentPos + Vector3.up * offset;
                t.position = start;
                target = currentPos;
                antagonistObject.SetActive(true);
                ResolveBlobShadowReferences();
                SetBlobShadowAlpha(0f);
            }
            else
            {
                target = t.position + Vector3.up * Mathf.Abs(offset);
            }

            bool complete = false;
            LeanTween.move(antagonistObject, target, duration)
                .setEase(ease)
                .setOnComplete(() => complete = true);

            // The shadow fade runs alongside the move and is not awaited. Only the move's
            // completion ends the wait.
            if (blobShadow != null)
            {
                float blobStart = isEntrance ? 0f : 1f;
                float blobEnd = isEntrance ? 1f : 0f;
                LeanTween.value(blobShadow.gameObject, blobStart, blobEnd, duration)
                    .setEase(ease)
                    .setOnUpdate((float val) => SetBlobShadowAlpha(val));
            }

            while (!complete) yield return null;
        }

        private void SetSpriteAlpha(SpriteRenderer sprite, float alpha)
        {
            if (sprite == null) return;
            Color c = sprite.color;
            c.a = alpha;
            sprite.color = c;
        }

        /// <summary>
        /// When a BlobShadow controller exists it takes priority and the method returns early. The
        /// child lookup by name runs only when there is no controller and no renderer.
        /// </summary>
        private void ResolveBlobShadowReferences()
        {
            if (antagonistObject == null) return;

            if (blobShadowController == null)
                blobShadowController = antagonistObject.GetComponent<BlobShadow>();

            if (blobShadowController != null)
            {
                blobShadowController.EnsureShadowReady();
                blobShadow = blobShadowController.ShadowRenderer;
                if (!_blobShadowDefaultAlphaCaptured)
                {
                    // The default alpha is captured only once. SetBlobShadowAlpha always resolves
                    // references before setting anything, so this captures the shadow's alpha
                    // before this class first changes it.
                    _blobShadowDefaultAlpha = blobShadowController.CurrentAlpha;
                    _blobShadowDefaultAlphaCaptured = true;
                }
                return;
            }

            if (blobShadow == null)
            {
                Transform shadowTransform = antagonistObject.transform.Find("BlobShadow");
                if (shadowTransform != null)
                    blobShadow = shadowTransform.GetComponent<SpriteRenderer>();
            }
        }

        /// <summary>
        /// The input is clamped to 0–1, scaled by the captured default, and written to both the
        /// controller and the renderer when they exist.
        /// </summary>
        private void SetBlobShadowAlpha(float normalizedAlpha)
        {
            ResolveBlobShadowReferences();
            float finalAlpha = Mathf.Clamp01(normalizedAlpha) * _blobShadowDefaultAlpha;

            if (blobShadowController != null)
                blobShadowController.SetAlpha(finalAlpha);

            if (blobShadow != null)
                SetSpriteAlpha(blobShadow, finalAlpha);
        }

        /// <summary>
        /// The antagonist is always hidden and its shadow zeroed, whatever the completion state.
        /// Only the follow-up objects and the re-entry latch depend on completion.
        /// </summary>
        private void ApplyCompletionState(bool completed)
        {
            _triggered = completed && !debugAllowRetriggerAfterCompletion;

            if (antagonistObject != null)
                antagonistObject.SetActive(false);

            SetBlobShadowAlpha(0f);

            if (objectToActivateAfter != null)
                objectToActivateAfter.SetActive(completed);

            SetAdditionalPostNarrativeObjectsActive(completed);
        }

        private void ActivatePostNarrativeObjects(bool active)
        {
            if (objectToActivateAfter != null)
                objectToActivateAfter.SetActive(active);

            SetAdditionalPostNarrativeObjectsActive(active);
        }

        private void SetAdditionalPostNarrativeObjectsActive(bool active)
        {
            if (additionalObjectsToActivateAfter == null) return;

            foreach (GameObject objectToToggle in additionalObjectsToActivateAfter)
            {
                if (objectToToggle != null)
                    objectToToggle.SetActive(active);
            }
        }

        /// <summary>
        /// Always unregisters first. Past the early return, it stops the sequence, cancels tweens
        /// on this GameObject (the music and camera ones), hides the subtitle, snaps camera and
        /// lights back, restores music without fades and frees the player. An interrupted run that
        /// had not completed can then trigger again.
        /// </summary>
        private void CleanupInterruptedSequence()
        {
            FinancialPopupSuppressionRegistry.UnregisterActivity(this);

            if (!_sequenceInProgress && _sequencePlayer == null)
                return;

            if (_sequenceCoroutine != null)
            {
                StopCoroutine(_sequenceCoroutine);
                _sequenceCoroutine = null;
            }

            LeanTween.cancel(gameObject);
            HideDialogue();

            if (_cameraTarget != null)
                _cameraTarget.localPosition = _originalCameraTargetLocalPos;

            if (damageFlashLight != null)
            {
                damageFlashLight.color = _originalDamageFlashLightColor;
                damageFlashLight.intensity = _originalDamageFlashLightIntensity;
            }

            if (globalLight != null && overrideGlobalLightDuringEncounter)
            {
                // The global light is snapped back only when it was overridden, which matches the
                // condition that changed it.
                globalLight.color = _originalLightColor;
                globalLight.intensity = _originalLightIntensity;
            }

            if (timeOfDayHandler != null)
                timeOfDayHandler.ClearAmbientLightOverride();

            RestoreMusicImmediate();
            ReleaseSequencePlayer();

            _sequenceInProgress = false;
            _triggered = hasCompleted && !debugAllowRetriggerAfterCompletion;
        }

        /// <summary>
        /// Calling this again has no effect, because both the input manager and the player are
        /// cleared on the first call.
        /// </summary>
        private void ReleaseSequencePlayer()
        {
            RestorePlayerInput();

            if (_sequencePlayer != null)
                _sequencePlayer.UnFreeze();

            _sequencePlayer = null;
        }

        /// <summary>
        /// Movement state and character input are reset after detection is turned off, so the
        /// player cannot keep moving on input that was held when the sequence began.
        /// </summary>
        private void CaptureAndDisablePlayerInput(Character player)
        {
            _sequenceInputManager = player != null ? player.LinkedInputManager : null;
            if (_sequenceInputManager == null)
                return;

            _sequenceInputWasActive = _sequenceInputManager.InputDetectionActive;
            _sequenceInputStateCaptured = true;

            _sequenceInputManager.InputDetectionActive = false;
            _sequenceInputManager.ResetMovementInputState();
            player.ResetInput();
        }

        /// <summary>
        /// Movement state is reset before detection is re-enabled, and detection returns to its
        /// prior state only if that state was captured.
        /// </summary>
        private void RestorePlayerInput()
        {
            if (_sequenceInputManager == null)
                return;

            _sequenceInputManager.ResetMovementInputState();
            if (_sequenceInputStateCaptured)
                _sequenceInputManager.InputDetectionActive = _sequenceInputWasActive;

            _sequenceInputManager = null;
            _sequenceInputStateCaptured = false;
        }

        /// <summary>
        /// Clears completion and reapplies the cleared state. In play mode it also invokes the
        /// BedController.SetImmediateSave delegate, if one is assigned.
        /// </summary>
        [ContextMenu("Debug/Reset Encounter Completion")]
        private void DebugResetEncounterCompletion()
        {
            hasCompleted = false;
            _triggered = false;
            ApplyCompletionState(false);

            if (Application.isPlaying)
                BedController.SetImmediateSave?.Invoke();
        }

        [ContextMenu("Debug/Mark Encounter Complete")]
        private void DebugMarkEncounterComplete()
        {
            hasCompleted = true;
            ApplyCompletionState(true);

            if (Application.isPlaying)
                BedController.SetImmediateSave?.Invoke();
        }

        /// <summary>
        /// The playlist is disabled before its current source is read. When an MMSoundManager
        /// exists, the fade drives the music mixer volume; otherwise it drives the captured
        /// playlist source directly. Example halfway through, with a captured track volume of 0.8
        /// and a soundtrack volume of 0.8: mixer 0.4, narrative 0.4.
        /// </summary>
        private IEnumerator StartNarrativeMusic()
        {
            if (playlistManager == null)
                playlistManager = FindObjectOfType<MMSMPlaylistManagerExtended>();

            // Capture and disable the playlist manager so it stops managing music
            _playlistManagerWasEnabled = playlistManager != null && playlistManager.enabled;
            if (playlistManager != null)
                playlistManager.enabled = false;

            // Capture the currently playing track source and its volume for crossfade-out at the end
            _fallbackMusicSource = playlistManager != null ? playlistManager.CurrentAudioSource : null;
            _fallbackMusicSource = _fallbackMusicSource != null && _fallbackMusicSource.isPlaying ? _fallbackMusicSource : null;
            _fallbackMusicSourceVolume = _fallbackMusicSource != null ? _fallbackMusicSource.volume : 0f;
            MMSoundManager soundManager = MMPersistentSingleton<MMSoundManager>.Instance;
            bool canFadeMusicTrack = soundManager != null;
            if (canFadeMusicTrack)
                _originalMusicTrackVolume = soundManager.GetTrackVolume(MMSoundManager.MMSoundManagerTracks.Music, false);

            AudioClip soundtrackToUse = NarrativeSoundtrack;
            if (soundtrackToUse != null)
            {
                // A fresh AudioSource is added on each run, starting silent and looping.
                _musicSource = gameObject.AddComponent<AudioSource>();
                _musicSource.clip = soundtrackToUse;
                _musicSource.loop = true;
                _musicSource.volume = 0f;
                _musicSource.Play();
            }

            // Fade out the in-game track while fading in the narrative track.
            bool complete = false;
            // The tween is keyed to this GameObject, so the LeanTween.cancel in cleanup stops it.
            LeanTween.value(gameObject, 0f, 1f, musicFadeDuration)
                .setOnUpdate((float t) =>
                {
                    if (_musicSource != null)
                        _musicSource.volume = Mathf.Lerp(0f, SoundtrackVolume, t);

                    if (canFadeMusicTrack)
                        SetMusicMixerVolume(soundManager, Mathf.Lerp(_originalMusicTrackVolume, 0f, t));
                    else if (_fallbackMusicSource != null)
                        _fallbackMusicSource.volume = Mathf.Lerp(_fallbackMusicSourceVolume, 0f, t);
                })
                .setOnComplete(() => complete = true);

            while (!complete) yield return null;
        }

        /// <summary>
        /// The narrative track fades from whatever volume it has now. The game music is faded back
        /// only when a track volume was captured; otherwise the fallback source is faded back.
        /// </summary>
        private IEnumerator StopNarrativeMusic()
        {
            bool complete = false;
            float currentNarrativeVolume = _musicSource != null ? _musicSource.volume : 0f;
            float targetMusicTrackVolume = _originalMusicTrackVolume >= 0f ? _originalMusicTrackVolume : 1f;
            MMSoundManager soundManager = MMPersistentSingleton<MMSoundManager>.Instance;
            bool canRestoreMusicTrack = soundManager != null && _originalMusicTrackVolume >= 0f;

            LeanTween.value(gameObject, 0f, 1f, musicFadeDuration)
                .setOnUpdate((float t) =>
                {
                    if (_musicSource != null)
                        _musicSource.volume = Mathf.Lerp(currentNarrativeVolume, 0f, t);

                    if (canRestoreMusicTrack)
                        SetMusicMixerVolume(soundManager, Mathf.Lerp(0f, targetMusicTrackVolume, t));
                    else if (_fallbackMusicSource != null)
                        _fallbackMusicSource.volume = Mathf.Lerp(0f, _fallbackMusicSourceVolume, t);
                })
                .setOnComplete(() => complete = true);

            while (!complete) yield return null;

            // The added source is destroyed only after the fade has finished.
            if (_musicSource != null)
            {
                _musicSource.Stop();
                Destroy(_musicSource);
                _musicSource = null;
            }

            // Restore playlist manager
            if (playlistManager != null)
                playlistManager.enabled = _playlistManagerWasEnabled;

            // Ends by re-applying the music mixer volume and the fallback source volume, then
            // clearing the captured values back to their sentinels.
            RestoreCapturedMusicVolume();
        }

        /// <summary>
        /// Used by cleanup. Unlike StopNarrativeMusic, it applies every restore at once, with no
        /// fade.
        /// </summary>
        private void RestoreMusicImmediate()
        {
            if (_musicSource != null)
            {
                _musicSource.Stop();
                Destroy(_musicSource);
                _musicSource = null;
            }

            RestoreCapturedMusicVolume();

            if (playlistManager != null)
                playlistManager.enabled = _playlistManagerWasEnabled;
        }

        /// <summary>
        /// When a track volume was captured, the mixer gets the sound manager's own music track
        /// volume. The fallback source gets its captured volume, and all captured values reset,
        /// with the track volume going back to -1.
        /// </summary>
        private void RestoreCapturedMusicVolume()
        {
            MMSoundManager soundManager = MMPersistentSingleton<MMSoundManager>.Instance;
            if (soundManager != null && _originalMusicTrackVolume >= 0f)
                SetMusicMixerVolume(soundManager, soundManager.GetTrackVolume(MMSoundManager.MMSoundManagerTracks.Music, false));

            if (_fallbackMusicSource != null)
                _fallbackMusicSource.volume = _fallbackMusicSourceVolume;

            _originalMusicTrackVolume = -1f;
            _fallbackMusicSource = null;
            _fallbackMusicSourceVolume = 0f;
        }

        /// <summary>
        /// Returns quietly when there are no settings or no mixer. Otherwise the volume is clamped
        /// to at least 0.0001 before NormalizedToMixerVolume converts it for the music mixer
        /// parameter.
        /// </summary>
        private static void SetMusicMixerVolume(MMSoundManager soundManager, float normalizedVolume)
        {
            MMSoundManagerSettingsSO settings = soundManager != null ? soundManager.settingsSo : null;
            if (settings == null || settings.TargetAudioMixer == null)
                return;

            normalizedVolume = Mathf.Clamp(normalizedVolume, 0.0001f, 1f);
            settings.TargetAudioMixer.SetFloat(settings.Settings.MusicVolumeParameter, settings.NormalizedToMixerVolume(normalizedVolume));
        }

        /// <summary>
        /// Example with two matching entries and a 0.5 delay: show A for its display time or until
        /// skipped, hide it, wait 0.5, show B, hide it, wait 0.5. A placement with no matching
        /// entries produces no waits.
        /// </summary>
        private IEnumerator PlayDialogues(DialoguePlacement placement)
        {
            if (dialogues == null) yield break;
            bool hasShown = false;

            for (int i = 0; i < dialogues.Length; i++)
            {
                DialogueEntry entry = dialogues[i];
                if (entry.placement != placement) continue;
                if (string.IsNullOrEmpty(entry.text)) continue;

                if (hasShown)
                    yield return new WaitForSeconds(delayBetweenDialogues);

                ShowDialogue(entry.text);
                yield return StartCoroutine(WaitForDialogueDurationOrSkip(entry.displayTime));
                HideDialogue();
                hasShown = true;
            }

            if (hasShown)
                yield return new WaitForSeconds(delayBetweenDialogues);
        }

        /// <summary>
        /// The wait ends early on a tap or click, or when ConversationRuntimeGuard no longer
        /// reports this trigger as the subtitle owner, for instance if TryShowManualSubtitle did
        /// not take the panel.
        /// </summary>
        private IEnumerator WaitForDialogueDurationOrSkip(float duration)
        {
            float elapsed = 0f;
            while (elapsed < duration)
            {
                if (WasDialogueSkipRequested())
                    yield break;
                if (!ConversationRuntimeGuard.Instance.IsCurrentManualSubtitleOwner(this))
                    yield break;

                elapsed += Time.deltaTime;
                yield return null;
            }
        }

        /// <summary>
        /// A skip is a press of pointer 0, or any touch that began on this frame.
        /// </summary>
        private bool WasDialogueSkipRequested()
        {
            if (Controls.FuryInput.WasPointerPressed(0))
                return true;

            for (int i = 0; i < Controls.FuryInput.TouchCount; i++)
            {
                if (Controls.FuryInput.TryGetTouch(i, out Controls.FuryTouch touch) && touch.Began)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Out-of-range indexes are ignored, so a phase array with fewer than three entries simply
        /// skips the later phases.
        /// </summary>
        private void TriggerPhase(int index)
        {
            if (antagonistAnimator == null) return;

            AnimatorPhase[] phases = ActiveAnimatorPhases;
            if (phases == null || index < 0 || index >= phases.Length) return;

            AnimatorPhase phase = phases[index];

            if (!string.IsNullOrEmpty(phase.transitionTrigger))
                antagonistAnimator.SetTrigger(phase.transitionTrigger);

            if (!string.IsNullOrEmpty(phase.trigger))
                antagonistAnimator.SetTrigger(phase.trigger);
        }

        /// <summary>
        /// The speaker name and portrait come from the profile-aware accessors.
        /// </summary>
        private void ShowDialogue(string text)
        {
            if (string.IsNullOrEmpty(text)) return;

            ConversationRuntimeGuard.Instance.TryShowManualSubtitle(this, nameof(NarrativeSequenceTrigger), SpeakerName, SpeakerPortrait, text);
        }

        private void HideDialogue()
        {
            ConversationRuntimeGuard.Instance.HideManualSubtitle(this);
        }

        /// <summary>
        /// A frame-based linear blend, with a final assignment so the light lands exactly on the
        /// target. A duration of zero skips the loop and sets the colour at once.
        /// </summary>
        private IEnumerator TransitionLightColor(Light2D light, Color targetColor, float duration)
        {
            Color startColor = light.color;
            float elapsed = 0f;
            while (elapsed < duration)
            {
                elapsed += Time.deltaTime;
                light.color = Color.Lerp(startColor, targetColor, elapsed / duration);
                yield return null;
            }
            light.color = targetColor;
        }

        /// <summary>
        /// Only the colour is blended back. The ambient override is cleared after the blend
        /// finishes.
        /// </summary>
        private IEnumerator RestoreEncounterLighting()
        {
            yield return StartCoroutine(TransitionLightColor(globalLight, _originalLightColor, lightTransitionDuration));

            if (timeOfDayHandler != null)
                timeOfDayHandler.ClearAmbientLightOverride();
        }

        private IEnumerator FlashRedOverlay()
        {
            float half = flashDuration * 0.5f;
            float elapsed = 0f;
            while (elapsed < half)
            {
                elapsed += Time.deltaTime;
                redOverlay.alpha = Mathf.Lerp(0f, 0.6f, elapsed / half);
                yield return null;
            }

            elapsed = 0f;
            while (elapsed < half)
            {
                elapsed += Time.deltaTime;
                redOverlay.alpha = Mathf.Lerp(0.6f, 0f, elapsed / half);
                yield return null;
            }

            redOverlay.alpha = 0f;

            if (timeBetweenChunks > flashDuration)
                yield return new WaitForSeconds(timeBetweenChunks - flashDuration);
        }

        /// <summary>
        /// Without an overlay or a flash light, this just waits timeBetweenChunks. Example with a
        /// flash of 0.15 and a chunk gap of 0.4: 0.075 rising, 0.075 falling, then a 0.25 wait.
        /// </summary>
        private IEnumerator FlashDamageEffects()
        {
            bool hasOverlay = redOverlay != null;
            bool hasDamageFlashLight = damageFlashLight != null;

            if (!hasOverlay && !hasDamageFlashLight)
            {
                yield return new WaitForSeconds(timeBetweenChunks);
                yield break;
            }

            float half = flashDuration * 0.5f;
            float elapsed = 0f;

            while (elapsed < half)
            {
                elapsed += Time.deltaTime;
                float t = Mathf.Clamp01(elapsed / half);

                if (hasOverlay)
                    redOverlay.alpha = Mathf.Lerp(0f, 0.6f, t);

                if (hasDamageFlashLight)
                {
                    // The colour is reasserted on every frame of the rise.
                    damageFlashLight.color = damageLightColor;
                    damageFlashLight.intensity = Mathf.Lerp(0f, damageFlashLightIntensity, t);
                }

                yield return null;
            }

            elapsed = 0f;
            while (elapsed < half)
            {
                elapsed += Time.deltaTime;
                float t = Mathf.Clamp01(elapsed / half);

                if (hasOverlay)
                    redOverlay.alpha = Mathf.Lerp(0.6f, 0f, t);

                if (hasDamageFlashLight)
                    damageFlashLight.intensity = Mathf.Lerp(damageFlashLightIntensity, 0f, t);

                yield return null;
            }

            // After the frame-based loops, both effects are forced fully off.
            if (hasOverlay)
                redOverlay.alpha = 0f;

            if (hasDamageFlashLight)
                damageFlashLight.intensity = 0f;

            if (timeBetweenChunks > flashDuration)
                yield return new WaitForSeconds(timeBetweenChunks - flashDuration);
        }

        /// <summary>
        /// The tween runs on this GameObject, so cleanup can cancel it. The end-of-sequence call
        /// starts from the camera target's current position.
        /// </summary>
        private IEnumerator LerpCameraTarget(Vector3 from, Vector3 to, float duration, LeanTweenType ease)
        {
            if (_cameraTarget == null) yield break;
            bool complete = false;
            LeanTween.value(gameObject, 0f, 1f, duration)
                .setEase(ease)
                .setOnUpdate((float t) =>
                {
                    if (_cameraTarget != null)
                        _cameraTarget.localPosition = Vector3.Lerp(from, to, t);
                })
                .setOnComplete(() => complete = true);
            while (!complete) yield return null;
        }

        private void PlayParticles(ParticleSystem ps)
        {
            if (ps != null)
                ps.Play();
        }

        /// <summary>
        /// PlayOneShot lets the appear, attack and disappear clips overlap on the same source.
        /// </summary>
        private void PlaySFX(AudioClip clip)
        {
            if (sfxSource != null && clip != null)
                sfxSource.PlayOneShot(clip);
        }
    }
}
