/*
 * Describes one multiple-choice financial lesson as an Inspector-edited asset: its identity,
 * question, answers, attempt limit, per-attempt rewards and feedback texts. Read-only properties
 * expose the fields, with two fallbacks: Level is read from an ID prefix when unset, and
 * ExhaustedExplanation falls back to CorrectExplanation when blank. GetChoiceLabels and IsCorrect
 * answer questions about the answer array without handing it out. GetRewardForAttempt turns an
 * attempt number into a reward kept inside a fixed range. OnValidate keeps the serialized reward
 * array non-empty and in range while editing.
 */
using System;
using UnityEngine;

namespace GallaTix.GarsaTo.Gameplay.FinancialLessons
{
    [CreateAssetMenu(fileName = "FinancialLesson_", menuName = "GarsaTo/Financial Lessons/Lesson")]

    public class FinancialLessonDefinition : ScriptableObject
    {
        /// <summary>
        /// Every reward returned by GetRewardForAttempt is clamped into 30 to 800, and OnValidate
        /// clamps the stored values the same way; 30 is also the result when no rewards are
        /// configured.
        /// </summary>
        public const int MinimumReward = 30;
        public const int MaximumReward = 800;

        [Header("Identity")]
        [SerializeField] private string lessonId;
        [SerializeField] private FinancialLessonConcept concept;
        [Tooltip("Explicit curriculum level. Zero keeps legacy assets compatible by reading LVL# from the lesson ID.")]
        [Range(0, 4)]
        [SerializeField] private int level;
        [SerializeField] private FinancialLessonDifficulty difficulty;

        [Header("Question")]
        [SerializeField] private string title = "Buen Ojo";
        [TextArea(2, 5)]
        [SerializeField] private string question;
        [SerializeField] private FinancialLessonAnswer[] answers = new FinancialLessonAnswer[3];

        [Header("Attempts and Rewards")]
        [SerializeField] private FinancialLessonAttemptRule attemptRule = FinancialLessonAttemptRule.ThreeAttempts;
        [Tooltip("Reward for success on attempt 1, 2, and 3. One-shot lessons use only the first value.")]
        [SerializeField] private int[] rewardByAttempt = { 50, 40, 30 };

        [Header("Feedback")]
        [TextArea(2, 4)]
        [SerializeField] private string retryHint;
        [TextArea(3, 6)]
        [SerializeField] private string correctExplanation;
        [TextArea(3, 6)]
        [SerializeField] private string exhaustedExplanation;
        [TextArea(1, 3)]
        [SerializeField] private string ruleOfThumb;

        public string LessonId => lessonId;
        public FinancialLessonConcept Concept => concept;
        /// <summary>
        /// A stored level of 1 to 4 is used as is; zero or less falls back to the ID prefix, so a
        /// lesson ID such as "LVL3_Budget" with level 0 reports level 3.
        /// </summary>
        public int Level => level <= 0 ? InferLevelFromLessonId(lessonId) : level;
        public FinancialLessonDifficulty Difficulty => difficulty;
        public string Title => title;
        public string Question => question;
        /// <summary>
        /// The attempt rule's underlying enum integer is used directly as the attempt count, so
        /// each rule's numeric value is its number of attempts.
        /// </summary>
        public int MaxAttempts => (int)attemptRule;
        public string RetryHint => retryHint;
        public string CorrectExplanation => correctExplanation;
        /// <summary>
        /// Blank or whitespace-only exhausted text makes the lesson reuse the correct-answer
        /// explanation.
        /// </summary>
        public string ExhaustedExplanation => string.IsNullOrWhiteSpace(exhaustedExplanation) ? correctExplanation : exhaustedExplanation;
        public string RuleOfThumb => ruleOfThumb;

        public string[] GetChoiceLabels()
        {
            if (answers == null)
                return Array.Empty<string>();

            var labels = new string[answers.Length];
            for (int i = 0; i < answers.Length; i++)
                labels[i] = answers[i].text ?? string.Empty;

            return labels;
        }

        public bool IsCorrect(int answerIndex)
        {
            // Negative or too-large indexes, and a null answer array, give false rather than
            // throwing.
            return answers != null
                   && answerIndex >= 0
                   && answerIndex < answers.Length
                   && answers[answerIndex].isCorrect;
        }

        public int GetRewardForAttempt(int attemptNumber)
        {
            if (rewardByAttempt == null || rewardByAttempt.Length == 0)
                return MinimumReward;

            // With the default {50, 40, 30}, attempt 2 maps to index 1 and gives 40; attempt 0 or
            // below uses the first reward and attempt 5 uses the last (30). The second clamp keeps
            // values that never passed through OnValidate inside 30 to 800.
            var index = Mathf.Clamp(attemptNumber - 1, 0, rewardByAttempt.Length - 1);
            return Mathf.Clamp(rewardByAttempt[index], MinimumReward, MaximumReward);
        }

        private static int InferLevelFromLessonId(string id)
        {
            // Only the single character after "LVL" is read: "LVL12" gives 1, "LVL0" is clamped up
            // to 1 and "LVL9" down to 4; IDs without the prefix and digit default to level 1.
            if (!string.IsNullOrEmpty(id) && id.StartsWith("LVL", StringComparison.OrdinalIgnoreCase)
                && id.Length > 3 && char.IsDigit(id[3]))
            {
                return Mathf.Clamp(id[3] - '0', 1, 4);
            }

            return 1;
        }

        private void OnValidate()
        {
            // An empty or missing reward array is refilled with the defaults so
            // GetRewardForAttempt has values to read.
            if (rewardByAttempt == null || rewardByAttempt.Length == 0)
                rewardByAttempt = new[] { 50, 40, MinimumReward };

            for (int i = 0; i < rewardByAttempt.Length; i++)
                rewardByAttempt[i] = Mathf.Clamp(rewardByAttempt[i], MinimumReward, MaximumReward);

            // One-shot lessons keep only the first reward, so GetRewardForAttempt returns that
            // value for any attempt number.
            if (attemptRule == FinancialLessonAttemptRule.OneShot && rewardByAttempt.Length > 1)
                Array.Resize(ref rewardByAttempt, 1);
        }
    }
}
