/*
 * Holds the inspector settings and private state of an offer decision panel: canvas sorting,
 * answer highlight and hover timing, submit and close keys, fade time, and the answer buttons with
 * their selected index. RestorePointOfNoReturnPresentation drops the card reference, then runs any
 * stored restore action once and forgets it.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace GallaTix.GarsaTo.Gameplay
{
    public partial class NPCOfferDecisionPanel : MonoBehaviour
    {
        private void RestorePointOfNoReturnPresentation()
        {
            _pointOfNoReturnCard = null;
            // The null-conditional call does nothing when no action was stored, and clearing it
            // afterwards means a second call does not repeat the restore.
            _restorePointOfNoReturn?.Invoke();
            _restorePointOfNoReturn = null;
        }

        [SerializeField] private bool createOwnCanvasWhenNeeded = true;
        [SerializeField] private bool enforceSortingOrder = true;
        [SerializeField] private int ownCanvasSortingOrder = 32760;
        [SerializeField] private bool preserveCostIconAspect = true;
        [SerializeField] private Color buenOjoSelectedAnswerColor = new Color(1f, 0.86f, 0.5f, 1f);
        /// <summary>
        /// Min stops the inspector value from going below 1, so hovering never shrinks an answer.
        /// </summary>
        [SerializeField, Min(1f)] private float buenOjoAnswerHoverScale = 1.06f;
        [SerializeField, Min(0f)] private float buenOjoAnswerHoverDuration = 0.12f;

        [Header("Navigation")]
        [SerializeField] private float navigationThreshold = 0.5f;
        [SerializeField] private KeyCode submitKey = KeyCode.X;
        [SerializeField] private KeyCode closeKey = KeyCode.Escape;

        [Header("Animation")]
        [SerializeField] private float fadeDuration = 0.2f;

        private readonly List<Button> _buenOjoAnswerButtons = new List<Button>();
        private readonly List<Image> _buenOjoAnswerCards = new List<Image>();
        /// <summary>
        /// A value of -1 marks that no answer is selected.
        /// </summary>
        private int _buenOjoSelectedAnswerIndex = -1;
        private float _orcMoneyConversionRate = 1f;

        private class ButtonVisualState
        {
            public GameObject ActiveGraphic;
            public GameObject InactiveGraphic;
        }

        private class BinaryOptionViewData
        {
            public string Label;
            public string Description;
            public Sprite Icon;
            public string Cost;
            public Func<bool> Callback;
            public string SuccessMessage;
            public string SuccessItemName;
        }
    }
}
