/*
 * A quest step object that raises its completion event to subscribers and, when flagged, activates
 * its GameObject in Setup; Clear drops every subscriber.
 */
using System;
using UnityEngine;

namespace GallaTix.GarsaTo.Handlers
{
    public class QuestItem : MonoBehaviour
    {
        [SerializeField] private bool enableOnStart;

        public event Action<QuestItem> OnCompletedStep;

        void Start()
        {

        }

        public void CompletedStep()
        {
            OnCompletedStep?.Invoke(this);
        }

        public void Clear()
        {
            OnCompletedStep = null;
        }

        public void Setup()
        {
            if (enableOnStart)
            {
                gameObject.SetActive(true);
            }
        }
    }
}
