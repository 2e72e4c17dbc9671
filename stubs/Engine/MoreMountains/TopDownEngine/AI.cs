// Stand-in for TopDownEngine: the AI brain running its states' actions and switching states on their decisions.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace MoreMountains.Tools
{
    public class AIBrain : MonoBehaviour
    {
        public List<AIState> States = new List<AIState>();
        public bool BrainActive = true;
        public float ActionsFrequency;
        public float DecisionFrequency;
        public GameObject Owner;
        public Transform Target;
        public float TimeInThisState;
        public Vector3 _lastKnownTargetPosition = Vector3.zero;
        public AIState CurrentState { get; protected set; }
        protected float _lastActionsUpdate = -999f, _lastDecisionsUpdate = -999f;

        protected virtual void Awake()
        {
            if (Owner == null) Owner = gameObject;
            foreach (AIState state in States) state?.SetBrain(this);
        }

        protected virtual void Start()
        {
            ResetBrain();
        }

        protected virtual void Update()
        {
            if (!BrainActive || CurrentState == null || Time.timeScale == 0f) return;
            if (Time.time - _lastActionsUpdate >= ActionsFrequency)
            {
                CurrentState.PlayActions();
                _lastActionsUpdate = Time.time;
            }
            if (!BrainActive || CurrentState == null) return;
            if (Time.time - _lastDecisionsUpdate >= DecisionFrequency)
            {
                CurrentState.EvaluateTransitions();
                _lastDecisionsUpdate = Time.time;
            }
            TimeInThisState += Time.deltaTime;
            if (Target != null) _lastKnownTargetPosition = Target.position;
        }

        public virtual void TransitionToState(string newStateName)
        {
            AIState next = FindState(newStateName);
            if (next == null || next == CurrentState) return;
            CurrentState?.ExitState();
            TimeInThisState = 0f;
            CurrentState = next;
            CurrentState.EnterState();
        }

        protected AIState FindState(string name)
        {
            foreach (AIState state in States) if (state != null && state.StateName == name) return state;
            return null;
        }

        public virtual void ResetBrain()
        {
            foreach (AIState state in States) state?.SetBrain(this);
            foreach (AIDecision d in GetComponentsInChildren<AIDecision>(true)) d.Initialization();
            foreach (AIAction a in GetComponentsInChildren<AIAction>(true)) a.Initialization();
            BrainActive = true;
            enabled = true;
            CurrentState?.ExitState();
            TimeInThisState = 0f;
            CurrentState = States.Count > 0 ? States[0] : null;
            CurrentState?.EnterState();
        }
    }

    [Serializable] public class AIActionsList : List<AIAction> { }
    [Serializable] public class AITransitionsList : List<AITransition> { }

    [Serializable]
    public class AITransition
    {
        public AIDecision Decision;
        public string TrueState;
        public string FalseState;
    }

    [Serializable]
    public class AIState
    {
        public string StateName;
        public AIActionsList Actions = new AIActionsList();
        public AITransitionsList Transitions = new AITransitionsList();
        protected AIBrain _brain;

        public virtual void SetBrain(AIBrain brain) { _brain = brain; }

        public virtual void EnterState()
        {
            foreach (AIAction a in Actions.ToArray()) if (a != null) a.OnEnterState();
            foreach (AITransition t in Transitions) if (t.Decision != null) t.Decision.OnEnterState();
        }

        public virtual void ExitState()
        {
            foreach (AIAction a in Actions.ToArray()) if (a != null) a.OnExitState();
            foreach (AITransition t in Transitions) if (t.Decision != null) t.Decision.OnExitState();
        }

        public virtual void PlayActions()
        {
            foreach (AIAction a in Actions.ToArray()) if (a != null) a.PerformAction();
        }

        public virtual void EvaluateTransitions()
        {
            foreach (AITransition t in Transitions)
            {
                if (t.Decision == null) continue;
                string next = t.Decision.Decide() ? t.TrueState : t.FalseState;
                if (!string.IsNullOrEmpty(next))
                {
                    _brain.TransitionToState(next);
                    break;
                }
            }
        }
    }

    public abstract class AIAction : MonoBehaviour
    {
        public enum InitializationModes { EveryTime, OnlyOnce }
        public InitializationModes InitializationMode;
        public string Label;
        public bool ActionInProgress { get; set; }
        protected AIBrain _brain;
        protected bool _initialized;

        public virtual bool ShouldInitialize
        {
            get
            {
                if (InitializationMode == InitializationModes.EveryTime) return true;
                if (_initialized) return false;
                _initialized = true;
                return true;
            }
        }

        protected virtual void Awake() { _brain = GetComponentInParent<AIBrain>(); }
        public virtual void Initialization() { }
        public abstract void PerformAction();
        public virtual void OnEnterState() { ActionInProgress = true; }
        public virtual void OnExitState() { ActionInProgress = false; }
    }

    public abstract class AIDecision : MonoBehaviour
    {
        public enum InitializationModes { EveryTime, OnlyOnce }
        public InitializationModes InitializationMode;
        public string Label;
        public bool DecisionInProgress { get; set; }
        protected AIBrain _brain;
        protected bool _initialized;

        public virtual bool ShouldInitialize
        {
            get
            {
                if (InitializationMode == InitializationModes.EveryTime) return true;
                if (_initialized) return false;
                _initialized = true;
                return true;
            }
        }

        protected virtual void Awake() { _brain = GetComponentInParent<AIBrain>(); }
        public virtual void Initialization() { }
        public abstract bool Decide();
        public virtual void OnEnterState() { DecisionInProgress = true; }
        public virtual void OnExitState() { DecisionInProgress = false; }
    }

    public class AIDecisionTimeInState : AIDecision
    {
        public float AfterTimeMin = 2f;
        public float AfterTimeMax = 2f;
        protected float _randomTime;

        public override bool Decide() { return _brain != null && _brain.TimeInThisState >= _randomTime; }

        public override void Initialization() { _randomTime = UnityEngine.Random.Range(AfterTimeMin, AfterTimeMax); }

        public override void OnEnterState()
        {
            base.OnEnterState();
            _randomTime = UnityEngine.Random.Range(AfterTimeMin, AfterTimeMax);
        }
    }
}

namespace MoreMountains.TopDownEngine
{
    public class AIDecisionDetectTargetRadius2D : MoreMountains.Tools.AIDecision
    {
        public float Radius = 3f;
        public Vector3 DetectionOriginOffset = Vector3.zero;
        public LayerMask TargetLayer = LayerMask.GetMask("Player");

        /// <summary>
        /// Any collider on TargetLayer within Radius and outside the owner's hierarchy counts. The
        /// library's version can also require a clear line past an obstacle layer before it sets
        /// the target.
        /// </summary>
        public override bool Decide()
        {
            foreach (Collider2D hit in Physics2D.OverlapCircleAll((Vector2)(transform.position + DetectionOriginOffset), Radius, TargetLayer))
            {
                if (_brain.Owner != null && hit.transform.IsChildOf(_brain.Owner.transform)) continue;
                _brain.Target = hit.transform;
                return true;
            }
            return false;
        }
    }
}
