/*
 * Chooses what an NPC says from the current state and stage of one side quest. Refresh asks the
 * manager for both values and walks the bindings in order. It copies the first match's lines into
 * the DialogueZone and shows its prompt; when nothing matches, the prompt can be hidden. Refresh
 * runs on enable, after a reload, and after any state change of this NPC's own quest. When the
 * zone reports finished dialogue, the binding picked by the last Refresh fires its event. That
 * event may change the quest and so start another Refresh.
 */
using System.Collections.Generic;
using MoreMountains.TopDownEngine;
using UnityEngine;
using UnityEngine.Events;

namespace GallaTix.GarsaTo.Gameplay.SideQuests
{
    /// <summary>
    /// Attach to an NPC that already has a DialogueZone. Each binding pairs a
    /// state match with the dialogue lines to show for the first matching rule,
    /// and an optional UnityEvent fired when that dialogue finishes. Evaluated
    /// on enable, on quest state change, and after reload. If no rule matches,
    /// optionally hides the prompt.
    /// </summary>
    public class SideQuestNPC : MonoBehaviour
    {
        [SerializeField] SideQuestData quest;
        [SerializeField] DialogueZone dialogueZone;
        [Tooltip("Evaluated top-to-bottom. First match wins.")]
        [SerializeField] List<DialogueBinding> bindings = new List<DialogueBinding>();
        [Tooltip("If true, hide the interaction prompt when no binding matches.")]
        [SerializeField] bool hidePromptWhenUnmatched = true;

        [System.Serializable]
        public class DialogueBinding
        {
            public SideQuestStateMatch when = new SideQuestStateMatch();
            [TextArea] public string[] lines;
            public UnityEvent onDialogueFinished;
        }

        /// <summary>
        /// Kept from Refresh until the dialogue-finished callback; null when no binding matched.
        /// </summary>
        DialogueBinding _activeBinding;

        void Awake()
        {
            // Subscribed in Awake and removed in OnDestroy, so the finished callback stays
            // attached while the NPC is merely disabled.
            if (dialogueZone != null)
                dialogueZone.OnDialogueFinished.AddListener(OnDialogueFinished);
        }

        void OnEnable()
        {
            // If no manager exists at enable time, the NPC stays unsubscribed until it is enabled
            // again, and Refresh exits at once.
            if (SideQuestManager.Instance != null)
            {
                SideQuestManager.Instance.OnQuestStateChanged += HandleStateChanged;
                SideQuestManager.Instance.OnReloaded += Refresh;
            }
            Refresh();
        }

        void OnDisable()
        {
            if (SideQuestManager.Instance != null)
            {
                SideQuestManager.Instance.OnQuestStateChanged -= HandleStateChanged;
                SideQuestManager.Instance.OnReloaded -= Refresh;
            }
        }

        void OnDestroy()
        {
            if (dialogueZone != null)
                dialogueZone.OnDialogueFinished.RemoveListener(OnDialogueFinished);
        }

        void HandleStateChanged(SideQuestManager.StateChange change)
        {
            if (quest == null || change.questId != quest.id) return;
            Refresh();
        }

        void Refresh()
        {
            if (quest == null || dialogueZone == null || SideQuestManager.Instance == null) return;

            var state = SideQuestManager.Instance.GetState(quest.id);
            var stage = SideQuestManager.Instance.GetStage(quest.id);

            _activeBinding = null;
            foreach (var binding in bindings)
            {
                if (!binding.when.Matches(state, stage)) continue;
                _activeBinding = binding;
                break;
            }

            if (_activeBinding == null)
            {
                // With hidePromptWhenUnmatched off, the zone keeps whatever lines and prompt it
                // had before.
                if (hidePromptWhenUnmatched) dialogueZone.HidePrompt();
                return;
            }

            ApplyDialogue(_activeBinding.lines);
            dialogueZone.ShowPrompt();
        }

        void OnDialogueFinished()
        {
            // Uses the binding chosen at the last Refresh rather than re-evaluating the quest now.
            _activeBinding?.onDialogueFinished?.Invoke();
        }

        void ApplyDialogue(string[] lines)
        {
            // A binding with null lines yields an empty dialogue array instead of leaving the old
            // lines in place.
            var count = lines != null ? lines.Length : 0;
            dialogueZone.Dialogue = new DialogueElement[count];
            for (int i = 0; i < count; i++)
            {
                dialogueZone.Dialogue[i] = new DialogueElement { DialogueLine = lines[i] };
            }
        }

        /// <summary>
        /// Convenience methods for driving this NPC's quest without locating the
        /// manager, e.g. from a binding's onDialogueFinished.
        /// </summary>
        public void StartThisQuest() { if (quest != null) SideQuestManager.Instance?.StartQuest(quest.id); }
        /// <summary>
        /// Same guards as SideQuestActionTrigger: nothing happens without a quest or a manager.
        /// </summary>
        public void AdvanceThisStage() { if (quest != null) SideQuestManager.Instance?.AdvanceStage(quest.id); }
        public void SetThisStage(int stage) { if (quest != null) SideQuestManager.Instance?.SetStage(quest.id, stage); }
        public void CompleteThisQuest() { if (quest != null) SideQuestManager.Instance?.CompleteQuest(quest.id); }
        public void FailThisQuest() { if (quest != null) SideQuestManager.Instance?.FailQuest(quest.id); }
    }
}
