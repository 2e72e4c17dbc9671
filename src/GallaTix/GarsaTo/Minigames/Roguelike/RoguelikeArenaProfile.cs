/*
 * Describes one roguelike arena as an editable asset: its texts, entry cost, wave range, per-wave
 * scaling and the weighted pools of enemies and destructibles. The getters clamp raw serialized
 * values to minimums, so callers never see a negative cost, a zero alive cap or a final wave
 * before the first. Every per-wave query goes through GetMilestone, which takes the latest
 * milestone at or below the wave, so a milestone's modifiers keep applying until a later one
 * replaces them. Enemy and destructible picks share one two-pass weighted roll: sum the weights of
 * eligible entries, draw an integer below that sum, then walk the list again, subtracting weights
 * until the roll goes negative.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace GallaTix.GarsaTo.Minigames.Roguelike
{
    [CreateAssetMenu(fileName = "RoguelikeArenaProfile", menuName = "ScriptableObjects/Roguelike/Arena Profile")]
    public sealed class RoguelikeArenaProfile : ScriptableObject
    {
        [Header("Identity")]
        [SerializeField] private string arenaId = "roguelike_arena";
        [SerializeField] private string displayName = "Arena";
        [SerializeField, TextArea] private string promptMessage = "Entrar a la arena";
        [SerializeField, TextArea] private string completedMessage = "Arena completada.";
        [SerializeField, TextArea] private string failedMessage = "Has caido en la arena.";

        [Header("Entry Cost")]
        [SerializeField] private MoneyType entryMoneyType;
        [SerializeField] private int entryCost;
        [SerializeField] private string costLabel;
        [SerializeField] private Sprite arenaIcon;

        [Header("Waves")]
        [SerializeField] private int firstWave = 1;
        [SerializeField] private int finalWave = 10;
        [SerializeField] private int baseWaveBudget = 3;
        [SerializeField] private int budgetGrowthPerWave = 1;
        [SerializeField] private int maxAliveEnemies = 8;
        [SerializeField] private float waveIntroDelay = 1.5f;
        [SerializeField] private float spawnInterval = 0.25f;
        [SerializeField] private int baseDestructiblesPerWave = 2;

        [Header("Pools")]
        [SerializeField] private List<RoguelikeEnemyEntry> enemies = new List<RoguelikeEnemyEntry>();
        [SerializeField] private List<RoguelikeDestructibleEntry> destructibles = new List<RoguelikeDestructibleEntry>();
        [SerializeField] private List<RoguelikeWaveMilestone> milestones = new List<RoguelikeWaveMilestone>();
        [SerializeField] private RoguelikeDropTable dropTable;

        /// <summary>
        /// A blank field falls back to the Unity object name of the asset; DisplayName below does
        /// the same.
        /// </summary>
        public string ArenaId => string.IsNullOrWhiteSpace(arenaId) ? name : arenaId;
        public string DisplayName => string.IsNullOrWhiteSpace(displayName) ? name : displayName;
        public string PromptMessage => promptMessage;
        public string CompletedMessage => completedMessage;
        public string FailedMessage => failedMessage;
        public MoneyType EntryMoneyType => entryMoneyType;
        public int EntryCost => Mathf.Max(0, entryCost);
        /// <summary>
        /// A filled label always wins, even for a free arena; a blank one shows the numeric cost,
        /// e.g. "25" for a cost of 25, or an empty string when the cost is 0.
        /// </summary>
        public string CostLabel => string.IsNullOrWhiteSpace(costLabel) ? (EntryCost > 0 ? EntryCost.ToString() : string.Empty) : costLabel;
        public Sprite ArenaIcon => arenaIcon;
        public int FirstWave => Mathf.Max(1, firstWave);
        /// <summary>
        /// Never below FirstWave: firstWave 3 with finalWave 1 yields a single wave, 3..3.
        /// </summary>
        public int FinalWave => Mathf.Max(FirstWave, finalWave);
        public int MaxAliveEnemies => Mathf.Max(1, maxAliveEnemies);
        public float WaveIntroDelay => Mathf.Max(0f, waveIntroDelay);
        public float SpawnInterval => Mathf.Max(0f, spawnInterval);
        public RoguelikeDropTable DropTable => dropTable;

        public int GetWaveBudget(int wave)
        {
            // Growth counts from FirstWave, and waves before it get none: base 3, growth 1 and
            // FirstWave 1 give wave 5 a budget of 3 + 4 × 1 = 7.
            float budget = baseWaveBudget + (Mathf.Max(0, wave - FirstWave) * budgetGrowthPerWave);
            RoguelikeWaveMilestone milestone = GetMilestone(wave);
            if (milestone != null)
            {
                // The extra budget is added before the multiplier: with +2 and ×2, the 7 above
                // becomes (7 + 2) × 2 = 18. The multiplier is floored at 0.01, and the final
                // Max(1) guarantees at least one point of budget.
                budget = (budget + milestone.additionalBudget) * Mathf.Max(0.01f, milestone.budgetMultiplier);
            }

            return Mathf.Max(1, Mathf.RoundToInt(budget));
        }

        public int GetDestructibleCount(int wave)
        {
            // The base is clamped before the milestone is applied. A negative
            // additionalDestructibles can lower the count, but the return still clamps it to zero
            // or more.
            int count = Mathf.Max(0, baseDestructiblesPerWave);
            RoguelikeWaveMilestone milestone = GetMilestone(wave);
            if (milestone != null)
            {
                count += milestone.additionalDestructibles;
            }

            return Mathf.Max(0, count);
        }

        public float GetHealthMultiplier(int wave)
        {
            RoguelikeWaveMilestone milestone = GetMilestone(wave);
            // Returns 1 (no scaling) until the first milestone is reached, and otherwise never
            // less than 0.01. GetSpeedMultiplier follows the same rule.
            return milestone == null ? 1f : Mathf.Max(0.01f, milestone.enemyHealthMultiplier);
        }

        public float GetSpeedMultiplier(int wave)
        {
            RoguelikeWaveMilestone milestone = GetMilestone(wave);
            return milestone == null ? 1f : Mathf.Max(0.01f, milestone.enemySpeedMultiplier);
        }

        /// <summary>
        /// Returns null when no enemy fits the wave, the remaining budget or its alive cap.
        /// aliveCountProvider is optional, and when it is null the per-type simultaneous cap is not
        /// checked.
        /// </summary>
        public RoguelikeEnemyEntry PickEnemy(int wave, int remainingBudget, Func<RoguelikeEnemyEntry, int> aliveCountProvider)
        {
            int totalWeight = 0;
            for (int i = 0; i < enemies.Count; i++)
            {
                RoguelikeEnemyEntry entry = enemies[i];
                if (IsEnemyAvailable(entry, wave, remainingBudget, aliveCountProvider))
                {
                    totalWeight += Mathf.Max(0, entry.weight);
                }
            }

            if (totalWeight <= 0)
            {
                return null;
            }

            // The int overload of Random.Range excludes its maximum, so roll lies in
            // 0..totalWeight-1. With weights 3 and 1, rolls 0 to 2 pick the first entry and roll 3
            // picks the second.
            int roll = UnityEngine.Random.Range(0, totalWeight);
            for (int i = 0; i < enemies.Count; i++)
            {
                RoguelikeEnemyEntry entry = enemies[i];
                if (!IsEnemyAvailable(entry, wave, remainingBudget, aliveCountProvider))
                {
                    continue;
                }

                roll -= Mathf.Max(0, entry.weight);
                if (roll < 0)
                {
                    return entry;
                }
            }

            // Reached only if an entry's eligibility differs between the two passes, for example
            // when the alive counts reported by the provider change.
            return null;
        }

        public RoguelikeDestructibleEntry PickDestructible(int wave)
        {
            int totalWeight = 0;
            for (int i = 0; i < destructibles.Count; i++)
            {
                RoguelikeDestructibleEntry entry = destructibles[i];
                // Destructibles are filtered only by prefab and minWave, with no budget or alive
                // cap. A zero-weight entry adds nothing here and can never be returned below,
                // because the roll is still non-negative when the walk reaches it.
                if (entry != null && entry.prefab != null && entry.minWave <= wave)
                {
                    totalWeight += Mathf.Max(0, entry.weight);
                }
            }

            if (totalWeight <= 0)
            {
                return null;
            }

            int roll = UnityEngine.Random.Range(0, totalWeight);
            for (int i = 0; i < destructibles.Count; i++)
            {
                RoguelikeDestructibleEntry entry = destructibles[i];
                if (entry == null || entry.prefab == null || entry.minWave > wave)
                {
                    continue;
                }

                roll -= Mathf.Max(0, entry.weight);
                if (roll < 0)
                {
                    return entry;
                }
            }

            return null;
        }

        /// <summary>
        /// Picks the eligible milestone with the highest wave, whatever the list order. With
        /// milestones at waves 3 and 7, wave 5 gets 3, wave 9 gets 7 and wave 2 gets null. On equal
        /// waves the earlier-listed milestone is kept, because the comparison is strict.
        /// </summary>
        private RoguelikeWaveMilestone GetMilestone(int wave)
        {
            RoguelikeWaveMilestone result = null;
            for (int i = 0; i < milestones.Count; i++)
            {
                RoguelikeWaveMilestone milestone = milestones[i];
                if (milestone == null || milestone.wave > wave)
                {
                    continue;
                }

                if (result == null || milestone.wave > result.wave)
                {
                    result = milestone;
                }
            }

            return result;
        }

        private static bool IsEnemyAvailable(RoguelikeEnemyEntry entry, int wave, int remainingBudget, Func<RoguelikeEnemyEntry, int> aliveCountProvider)
        {
            // Zero and negative weights are excluded here, so they never enter the total in
            // PickEnemy.
            if (entry == null || entry.prefab == null || entry.minWave > wave || entry.weight <= 0)
            {
                return false;
            }

            // A budgetCost below 1 counts as 1, so a remaining budget of 0 excludes every enemy.
            if (Mathf.Max(1, entry.budgetCost) > remainingBudget)
            {
                return false;
            }

            // A maxSimultaneous below 1 is treated as 1, so each enemy type can have at least one
            // alive.
            return aliveCountProvider == null || aliveCountProvider(entry) < Mathf.Max(1, entry.maxSimultaneous);
        }
    }
}
