/*
 * Implements a trigger zone that shows a short proximity subtitle (a main message plus up to three
 * follow-ups) when an object tagged "Player" enters, and can also play a LeanTween idle animation
 * and an Animator trigger. Releasing the interact input in Update, or tapping the subtitle panel,
 * advances the lines; ConversationRuntimeGuard shows and hides the panel. A static set tracks the
 * instances currently showing a subtitle, so ForceCloseAllActiveDetails can close them all and
 * reset the Dialogue System UI. Leaving the trigger closes the detail and restores the animated
 * transform.
 */
using PixelCrushers.DialogueSystem;
using UnityEngine;
using TMPro;
using System.Collections.Generic;
using GallaTix.GarsaTo;

namespace GallaTix.GarsaTo.Gameplay
{
	[RequireComponent(typeof(Collider2D))]
	public class EnvironmentDetail : MonoBehaviour
	{
		/// <summary>
		/// Indexes into the actor's spritePortraits list: a genderSelection of 0 picks index 0, and
		/// any other value picks index 1.
		/// </summary>
		private const int CashMalePortraitIndex = 0;
		private const int CashFemalePortraitIndex = 1;
		/// <summary>
		/// Used both as the required collider tag and as the default actor name in the dialogue
		/// database.
		/// </summary>
		private const string DefaultCashActorName = "Player";
		/// <summary>
		/// Follow-up entries beyond the third are ignored by both the line count and the line
		/// lookup.
		/// </summary>
		private const int MaxAdditionalMessages = 3;

		/// <summary>
		/// Filled on a successful show; emptied on hide or when the component is disabled.
		/// </summary>
		private static readonly HashSet<EnvironmentDetail> ActiveDetails = new HashSet<EnvironmentDetail>();

		[Header("Dialogue Text")]
		[SerializeField] private string speakerName;
		[SerializeField] private DetailPortraitMode portraitMode;
		[SerializeField] private Sprite speakerPortrait;
		[SerializeField, TextArea] private string message;

		[Tooltip("Optional follow-up lines (max 3). Player presses interact to advance.")]
		[SerializeField, TextArea] private string[] additionalMessages = System.Array.Empty<string>();
		[SerializeField] private KeyCode advanceKey = KeyCode.X;

		[Header("Character Portrait (Cash)")]
		[SerializeField] private CharacterGenderSelectedSO genderSettings;
		/// <summary>
		/// Fallback portraits, used when the database actor is missing or has too few portraits.
		/// </summary>
		[SerializeField, HideInInspector] private Sprite malePortrait;
		[SerializeField, HideInInspector] private Sprite femalePortrait;

		[Header("Transform Animation")]
		[SerializeField] private DetailAnimation detailAnimation;
		[SerializeField] private Transform animationTarget;
		[SerializeField] private float animationSpeed = 1.0f;
		[SerializeField] private float animationIntensity = 1.0f;
		[SerializeField] private bool looping = true;

		[Header("Optional - Animator Trigger")]
		[SerializeField] private Animator animator;
		[SerializeField] private string enterTrigger;
		/// <summary>
		/// Stays 0 when the trigger name is empty, which skips SetTrigger on enter.
		/// </summary>
		private int enterHash;
		[SerializeField] private string exitTrigger;
		private int exitHash;

		/// <summary>
		/// Raised only when the first line (index 0) is shown, not on follow-ups.
		/// </summary>
		public event System.Action Shown;

		private bool isAnimating;
		private bool isShowingDetail;
		private bool playerInside;
		/// <summary>
		/// Set on enter and after each advance. Update clears it only once the interact input is no
		/// longer held, so an input still held from before must be let go, then pressed and
		/// released again, to advance.
		/// </summary>
		private bool waitingForAdvanceRelease;
		private int messageIndex;

		private Vector3 initialLocalPosition;
		private Quaternion initialLocalRotation;
		private Vector3 initialLocalScale;

		public bool IsShowingDetail => isShowingDetail;
		public Sprite SpeakerPortrait => ResolveSpeakerPortrait();

		/// <summary>
		/// Switches to a single custom line with no follow-ups; takes effect the next time the
		/// player enters.
		/// </summary>
		public void Configure(string name, Sprite portrait, string text)
		{
			speakerName = name;
			portraitMode = DetailPortraitMode.Custom;
			speakerPortrait = portrait;
			message = text;
			additionalMessages = System.Array.Empty<string>();
		}

		/// <summary>
		/// Records the target's starting local transform so StopAnimation can snap it back after
		/// tweens move it.
		/// </summary>
		private void Awake()
		{
			if (animationTarget == null)
			{
				animationTarget = transform;
			}

			initialLocalPosition = animationTarget.localPosition;
			initialLocalRotation = animationTarget.localRotation;
			initialLocalScale = animationTarget.localScale;

			if (animator != null)
			{
				if (!string.IsNullOrEmpty(enterTrigger))
				{
					enterHash = Animator.StringToHash(enterTrigger);
				}

				if (!string.IsNullOrEmpty(exitTrigger))
				{
					exitHash = Animator.StringToHash(exitTrigger);
				}
			}
		}

		/// <summary>
		/// Each entry restarts at the first line. If the main message is empty, nothing is shown
		/// and isShowingDetail stays false, so Update never advances.
		/// </summary>
		private void OnTriggerEnter2D(Collider2D collision)
		{
			if (!collision.CompareTag(DefaultCashActorName))
			{
				return;
			}

			playerInside = true;
			messageIndex = 0;
			waitingForAdvanceRelease = true;

			string firstMessage = GetMessageAt(0);
			if (!string.IsNullOrEmpty(firstMessage))
			{
				ShowNPCSubtitlePanel(firstMessage, HasMoreLinesAfter(0));
			}

			// The isAnimating check keeps re-entry from stacking a second tween on the same
			// target.
			if (detailAnimation != DetailAnimation.None && !isAnimating)
			{
				PlayAnimation();
			}

			if (animator != null && enterHash != 0)
			{
				animator.SetTrigger(enterHash);
			}
		}

		private void OnTriggerExit2D(Collider2D collision)
		{
			if (!collision.CompareTag(DefaultCashActorName))
			{
				return;
			}

			playerInside = false;
			waitingForAdvanceRelease = false;
			messageIndex = 0;
			ForceCloseDetail();

			if (animator != null && exitHash != 0)
			{
				animator.SetTrigger(exitHash);
			}
		}

		private void Update()
		{
			if (!playerInside || !isShowingDetail)
			{
				return;
			}

			// Single-line details have nothing to advance to.
			if (GetTotalMessageCount() <= 1)
			{
				return;
			}

			if (waitingForAdvanceRelease)
			{
				if (!IsAdvanceHeld())
				{
					waitingForAdvanceRelease = false;
				}

				return;
			}

			// With three lines, each release moves from index 0 to 1 to 2. At index 2,
			// HasMoreLinesAfter is false, so the last line stays until a tap or exit.
			if (WasAdvanceReleased() && HasMoreLinesAfter(messageIndex))
			{
				waitingForAdvanceRelease = true;
				messageIndex++;

				string nextMessage = GetMessageAt(messageIndex);
				if (!string.IsNullOrEmpty(nextMessage))
				{
					ShowNPCSubtitlePanel(nextMessage, HasMoreLinesAfter(messageIndex));
				}
			}
		}

		/// <summary>
		/// Counts the main message if it is non-empty, plus the non-empty entries among the first
		/// three follow-ups. A message with follow-ups ["B","C","D","E"] gives 1 + 3 = 4, and "E"
		/// is never shown.
		/// </summary>
		private int GetTotalMessageCount()
		{
			int count = string.IsNullOrEmpty(message) ? 0 : 1;

			if (additionalMessages == null)
			{
				return count;
			}

			int allowed = Mathf.Min(MaxAdditionalMessages, additionalMessages.Length);

			for (int i = 0; i < allowed; i++)
			{
				if (!string.IsNullOrEmpty(additionalMessages[i]))
				{
					count++;
				}
			}

			return count;
		}

		/// <summary>
		/// Index 0 is the main message and index n maps to additionalMessages[n-1] within the cap;
		/// anything outside that range returns null.
		/// </summary>
		private string GetMessageAt(int index)
		{
			if (index == 0)
			{
				return message;
			}

			int additionalIndex = index - 1;

			if (additionalMessages == null ||
				additionalIndex < 0 ||
				additionalIndex >= Mathf.Min(MaxAdditionalMessages, additionalMessages.Length))
			{
				return null;
			}

			return additionalMessages[additionalIndex];
		}

		private bool HasMoreLinesAfter(int index)
		{
			return index + 1 < GetTotalMessageCount();
		}

		private bool WasAdvanceReleased()
		{
			return GallaTix.GarsaTo.Controls.FuryInput.WasReleased(GallaTix.GarsaTo.Controls.FuryInputAction.Interact, advanceKey);
		}

		private bool IsAdvanceHeld()
		{
			return GallaTix.GarsaTo.Controls.FuryInput.IsHeld(GallaTix.GarsaTo.Controls.FuryInputAction.Interact, advanceKey);
		}

		private void OnDisable()
		{
			ActiveDetails.Remove(this);
			isShowingDetail = false;
		}

		/// <summary>
		/// The set is copied first because ForceCloseDetail removes entries from it, which would
		/// break enumeration of the set itself. The UI is reset when a reset is forced or when at
		/// least one detail was open.
		/// </summary>
		public static void ForceCloseAllActiveDetails(bool forceDialogueUIReset = false)
		{
			var details = new EnvironmentDetail[ActiveDetails.Count];
			ActiveDetails.CopyTo(details);

			for (int i = 0; i < details.Length; i++)
			{
				if (details[i] != null)
				{
					details[i].ForceCloseDetail();
				}
			}

			if (forceDialogueUIReset || details.Length > 0)
			{
				HideDialogueUIImmediate(forceDialogueUIReset);
			}
		}

		public static void ResetDetailUIState()
		{
			HideDialogueUIImmediate(false);
		}

		private void ShowNPCSubtitlePanel(string text, bool hasMoreLines)
		{
			Sprite portrait = ResolveSpeakerPortrait();

			// FormattedText.Parse turns Dialogue System markup codes into plain display text.
			string displayText = FormattedText.Parse(text).text;

			// The guard may refuse to show the subtitle; in that case the flags and set are left
			// unchanged and Shown is not raised.
			if (ConversationRuntimeGuard.Instance.TryShowProximitySubtitle(
				this,
				nameof(EnvironmentDetail),
				speakerName,
				portrait,
				displayText,
				hasMoreLines,
				OnSubtitlePanelTapped))
			{
				isShowingDetail = true;
				ActiveDetails.Add(this);

				if (messageIndex == 0)
				{
					Shown?.Invoke();
				}
			}
		}

		/// <summary>
		/// A tap on the last line hides the panel. Otherwise the tap advances immediately, without
		/// the release wait that Update uses.
		/// </summary>
		private void OnSubtitlePanelTapped()
		{
			if (!playerInside || !isShowingDetail)
			{
				return;
			}

			if (!HasMoreLinesAfter(messageIndex))
			{
				HideNPCSubtitlePanel();
				return;
			}

			messageIndex++;

			string nextMessage = GetMessageAt(messageIndex);

			if (!string.IsNullOrEmpty(nextMessage))
			{
				ShowNPCSubtitlePanel(nextMessage, HasMoreLinesAfter(messageIndex));
			}
		}

		private Sprite ResolveSpeakerPortrait()
		{
			if (!ShouldUseCashGenderPortrait())
			{
				return speakerPortrait;
			}

			Sprite resolvedPortrait = ResolveCashGenderPortrait();

			return resolvedPortrait != null ? resolvedPortrait : speakerPortrait;
		}

		/// <summary>
		/// Gender portraits are used either in CashGender mode or when no custom portrait is set
		/// but gender settings exist; if resolution yields null, ResolveSpeakerPortrait falls back
		/// to speakerPortrait.
		/// </summary>
		private bool ShouldUseCashGenderPortrait()
		{
			if (portraitMode == DetailPortraitMode.CashGender)
			{
				return true;
			}

			return speakerPortrait == null && genderSettings != null;
		}

		private Sprite ResolveCashGenderPortrait()
		{
			int portraitIndex = (genderSettings != null ? genderSettings.genderSelection : 0) == 0
				? CashMalePortraitIndex
				: CashFemalePortraitIndex;
			string actorName = genderSettings != null && !string.IsNullOrEmpty(genderSettings.playerActorName)
				? genderSettings.playerActorName
				: DefaultCashActorName;
			// Looks up the actor by the configured player actor name, or by "Player" when none is
			// set; without a master database, the serialized fallback sprites are used.
			Actor actor = DialogueManager.MasterDatabase != null
				? DialogueManager.MasterDatabase.GetActor(actorName)
				: null;

			if (actor != null && portraitIndex >= 0 && portraitIndex < actor.spritePortraits.Count)
			{
				return actor.spritePortraits[portraitIndex];
			}

			return portraitIndex == CashMalePortraitIndex ? malePortrait : femalePortrait;
		}

		private void HideNPCSubtitlePanel()
		{
			ConversationRuntimeGuard.Instance.HideManualSubtitle(this);
			isShowingDetail = false;
			ActiveDetails.Remove(this);
		}

		private void ForceCloseDetail()
		{
			// Does nothing when neither a subtitle nor an animation is active.
			if (!isShowingDetail && !isAnimating)
			{
				return;
			}

			HideNPCSubtitlePanel();
			StopAnimation();
		}

		private static void HideDialogueUIImmediate(bool stopRunningConversations)
		{
			// While a conversation is running, the UI is left alone unless stopping was requested,
			// in which case all conversations are stopped before hiding.
			if (stopRunningConversations && DialogueManager.isConversationActive)
			{
				DialogueManager.StopAllConversations();
			}
			else if (DialogueManager.isConversationActive)
			{
				return;
			}

			var standardUI = DialogueManager.standardDialogueUI;

			if (standardUI == null || standardUI.conversationUIElements == null)
			{
				return;
			}

			standardUI.conversationUIElements.HideImmediate();
		}

		private void PlayAnimation()
		{
			isAnimating = true;
			Transform t = animationTarget;
			// The duration scale is the inverse of speed, with speed clamped to at least 0.1. A
			// speed of 2 gives 0.5, so a Rock half-swing lasts 0.25 s; a speed of 0 gives 10.
			float baseSpeed = 1 / Mathf.Max(animationSpeed, 0.1f);
			float intensity = animationIntensity;

			switch (detailAnimation)
			{
				case DetailAnimation.Rock:
				{
					float rockAngle = 8f * intensity;
					LeanTween.rotateZ(t.gameObject, rockAngle, baseSpeed * 0.5f)
						.setEaseInOutSine()
						.setLoopPingPong();
					break;
				}

				case DetailAnimation.Jiggle:
				{
					float jiggleAngle = 5f * intensity;
					LeanTween.rotateZ(t.gameObject, jiggleAngle, baseSpeed * 0.1f)
						.setEaseShake()
						.setLoopClamp()
						.setRepeat(looping ? -1 : 3);
					break;
				}

				case DetailAnimation.Bounce:
				{
					float bounceHeight = 0.15f * intensity;
					// Bounce and Float offset from the current local position, not from the
					// position recorded in Awake.
					Vector3 upPos = t.localPosition;
					LeanTween.moveLocalY(t.gameObject, upPos.y + bounceHeight, baseSpeed * 0.3f)
						.setEaseOutQuad()
						.setLoopPingPong();
					break;
				}

				case DetailAnimation.Float:
				{
					float floatOffset = 0.1f * intensity;
					Vector3 basePos = t.localPosition;
					LeanTween.moveLocalY(t.gameObject, basePos.y + floatOffset, baseSpeed)
						.setEaseInOutSine()
						.setLoopPingPong();
					break;
				}

				case DetailAnimation.Pulse:
				{
					// At intensity 1 the target pulses to 1.08 times its starting scale.
					Vector3 pulseScale = initialLocalScale * (1f + 0.08f * intensity);
					LeanTween.scale(t.gameObject, pulseScale, baseSpeed * 0.5f)
						.setEaseInOutSine()
						.setLoopPingPong();
					break;
				}

				case DetailAnimation.Swing:
				{
					float swingAngle = 12f * intensity;
					LeanTween.rotateZ(t.gameObject, swingAngle, baseSpeed * 0.7f)
						.setEaseInOutSine()
						.setLoopPingPong()
						.setFrom(-swingAngle);
					break;
				}
			}
		}

		private void StopAnimation()
		{
			if (!isAnimating)
			{
				return;
			}

			isAnimating = false;
			// Cancels every tween on the target object, then restores the transform recorded in
			// Awake.
			LeanTween.cancel(animationTarget.gameObject);
			animationTarget.localPosition = initialLocalPosition;
			animationTarget.localRotation = initialLocalRotation;
			animationTarget.localScale = initialLocalScale;
		}
	}
}
