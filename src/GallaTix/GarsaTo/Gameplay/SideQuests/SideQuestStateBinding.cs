/*
 * Toggles GameObjects and fires enter/exit events from one quest's current state and stage. Every
 * rule is evaluated on each pass, not only the first match. Objects in objectsToEnable follow the
 * match result, and those in objectsToDisable follow its inverse. Enter and exit events fire only
 * on state-change notifications for this quest. Enable and reload just set the objects and record
 * each rule's match.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;

namespace GallaTix.GarsaTo.Gameplay.SideQuests
{
    /// <summary>
    /// Binds a set of GameObjects' active state, plus optional enter/exit
    /// UnityEvents, to a quest's current state/stage. Evaluated on enable, on
    /// quest state change, and on reload. An unknown quest evaluates as
    /// NotStarted.
    /// </summary>
    public class SideQuestStateBinding : MonoBehaviour
    {
        [System.Serializable]
        public class Rule
        {
            public SideQuestStateMatch when = new SideQuestStateMatch();
            [Tooltip("Enabled only while the rule matches.")]
            public List<GameObject> objectsToEnable = new List<GameObject>();
            [Tooltip("Disabled only while the rule matches.")]
            public List<GameObject> objectsToDisable = new List<GameObject>();
            public UnityEvent onEnter;
            public UnityEvent onExit;
            /// <summary>
            /// Last match result of the rule. It starts false and is refreshed silently on enable
            /// and reload, so events fire only for transitions seen after that.
            /// </summary>
            [System.NonSerialized] public bool wasMatching;
        }

        [SerializeField] List<Rule> rules = new List<Rule>();
        [SerializeField] SideQuestData quest;

        void OnEnable()
        {
            if (SideQuestManager.Instance != null)
            {
                SideQuestManager.Instance.OnQuestStateChanged += HandleStateChanged;
                SideQuestManager.Instance.OnReloaded += HandleReloaded;
            }
            Evaluate(false);
        }

        void OnDisable()
        {
            if (SideQuestManager.Instance != null)
            {
                SideQuestManager.Instance.OnQuestStateChanged -= HandleStateChanged;
                SideQuestManager.Instance.OnReloaded -= HandleReloaded;
            }
        }

        void HandleReloaded() => Evaluate(false);

        void HandleStateChanged(SideQuestManager.StateChange change)
        {
            if (quest == null || change.questId != quest.id) return;
            Evaluate(true);
        }

        void Evaluate(bool fireEvents)
        {
            if (quest == null || SideQuestManager.Instance == null) return;
            var state = SideQuestManager.Instance.GetState(quest.id);
            var stage = SideQuestManager.Instance.GetStage(quest.id);

            foreach (var rule in rules)
            {
                var matches = rule.when.Matches(state, stage);

                // Rules apply in list order, so the later rule decides any object two rules share.
                // Example: with one rule enabling a lamp while Active and a later one enabling it
                // while Completed, the lamp ends up off while Active.
                foreach (var obj in rule.objectsToEnable)
                {
                    if (obj != null) obj.SetActive(matches);
                }
                foreach (var obj in rule.objectsToDisable)
                {
                    if (obj != null) obj.SetActive(!matches);
                }

                if (fireEvents && matches != rule.wasMatching)
                {
                    if (matches) rule.onEnter?.Invoke(); else rule.onExit?.Invoke();
                }
                rule.wasMatching = matches;
            }
        }
    }
}
