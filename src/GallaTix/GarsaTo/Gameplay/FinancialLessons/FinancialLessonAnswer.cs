using UnityEngine;

namespace GallaTix.GarsaTo.Gameplay.FinancialLessons
{
    /// <summary>
    /// One presentation answer plus its explicit correctness flag. Storing the flag
    /// on the answer avoids depending on list position after editors reorder options.
    /// </summary>
    [System.Serializable]
    public struct FinancialLessonAnswer
    {
        /// <summary>
        /// TextArea(1, 3) sizes the inspector box between one and three lines; the text length
        /// itself is unbounded.
        /// </summary>
        [TextArea(1, 3)]
        public string text;

        /// <summary>
        /// True when this option contributes to a lesson passing score.
        /// </summary>
        public bool isCorrect;
    }
}
