/*
 * Pauses gameplay enemies by deactivating their GameObjects while at least one named pause reason
 * is active, and reactivates them when the last reason clears. Reasons come from Dialogue System
 * conversation callbacks and from MMGameEvent names, and all of them go through SetEnemyPause,
 * which keeps a set of active reasons. When the first reason arrives, the scene is scanned for
 * AIBrain objects into enemies, and the live ones are deactivated and recorded in _pausedEnemies.
 * LateUpdate repeats the deactivation every frame without rescanning. ShouldSkipEnemy leaves
 * bosses, cleared enemies and exempt enemies running.
 */
using MoreMountains.TopDownEngine;
using System;
using System.Collections.Generic;
using GallaTix.GarsaTo.Gameplay;
using GallaTix.GarsaTo.Gameplay.Level3;
using MoreMountains.Tools;
using PixelCrushers.DialogueSystem;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace GallaTix.GarsaTo.Handlers
{
    public class EnemiesManager : MonoBehaviour, MMEventListener<MMGameEvent>
    {
        /// <summary>
        /// Filled by the last full scan in PauseEnemies and reused by LateUpdate without
        /// rescanning, so enemies spawned during a pause are not added until the next first-reason
        /// pause.
        /// </summary>
        readonly List<AIBrain> enemies = new List<AIBrain>();
        /// <summary>
        /// Holds only the brains this manager deactivated, so ResumeEnemies wakes those and not
        /// enemies that were already inactive before the pause.
        /// </summary>
        readonly HashSet<AIBrain> _pausedEnemies = new HashSet<AIBrain>();
        /// <summary>
        /// A set, so a second opened event for the same reason collapses into one entry and needs
        /// only one closed event.
        /// </summary>
        readonly HashSet<string> _pauseReasons = new HashSet<string>();
        [SerializeField] MissionsManager missionsManager;
        [SerializeField] Transform enemiesParent;
        [SerializeField] bool keepBossBrainsActiveDuringGlobalPauses = true;
        /// <summary>
        /// Compared exactly and case-sensitively against object names after any text from the first
        /// " (" onward is cut off; see IsBossPrefabInstance.
        /// </summary>
        static readonly string[] BossPrefabInstanceNames =
        {
            "FirstBoss",
            "OrcBoss",
            "OrcBossRevenge",
            "OrcBossAvenger",
            "TaidaBoss",
            "Taida"
        };

        void LateUpdate()
        {
            // Deactivates again any cached enemy that was re-enabled during the pause; passing
            // false keeps the scene scan out of the per-frame path.
            if (_pauseReasons.Count > 0)
            {
                PauseEnemies(false);
            }
        }

        void OnEnable()
        {
            // Subscription happens only if the Dialogue System instance exists when this component
            // is enabled; otherwise conversations do not pause enemies.
            if (DialogueManager.instance != null)
            {
                DialogueManager.instance.conversationStarted += OnConversationStarted;
                DialogueManager.instance.conversationEnded += OnConversationEnded;
            }

            this.MMEventStartListening<MMGameEvent>();
        }

        public void OnConversationEnded(Transform t)
        {
            SetEnemyPause("Conversation", false);
        }

        public void OnConversationStarted(Transform t)
        {
            SetEnemyPause("Conversation", true);
        }

        void SetEnemyPause(string reason, bool paused)
        {
            if (paused)
            {
                // Only the change from zero to one reason pauses, and only the change back to zero
                // resumes. Example: Minimap opened (1, pause), Puzzle started (2, nothing),
                // Minimap closed (1, nothing), Puzzle ended (0, resume).
                if (_pauseReasons.Add(reason) && _pauseReasons.Count == 1)
                {
                    PauseEnemies();
                }
            }
            else if (_pauseReasons.Remove(reason) && _pauseReasons.Count == 0)
            {
                ResumeEnemies();
            }
        }

        void ResumeEnemies()
        {
            foreach (AIBrain brain in _pausedEnemies)
            {
                // A brain that became cleared or exempt during the pause is skipped and stays
                // inactive, and a dead character is not reactivated either.
                if (ShouldSkipEnemy(brain))
                {
                    continue;
                }

                if (brain.TryGetComponent(out Character character) &&
                    character.ConditionState.CurrentState != CharacterStates.CharacterConditions.Dead)
                {
                    brain.gameObject.SetActive(true);
                    brain.ResetBrain();
                }
            }

            // Cleared no matter what, so skipped and dead brains are forgotten as well.
            _pausedEnemies.Clear();
        }

        void PauseEnemies(bool refreshEnemies = true)
        {
            if (refreshEnemies)
            {
                enemies.Clear();
                // Only brains in the same scene as enemiesParent count, or in this object's scene
                // when enemiesParent is unset, which keeps objects from other loaded scenes out.
                Scene gameplayScene = enemiesParent != null ? enemiesParent.gameObject.scene : gameObject.scene;
                // Inactive objects are included in the scan, and the activeInHierarchy check below
                // decides which of them are actually paused.
                foreach (AIBrain aiBrain in FindObjectsByType<AIBrain>(FindObjectsInactive.Include, FindObjectsSortMode.None))
                {
                    if (aiBrain.gameObject.scene != gameplayScene)
                    {
                        continue;
                    }

                    // The Enemy tag alone or placement under enemiesParent alone is enough to
                    // qualify.
                    if (aiBrain.CompareTag("Enemy") || (enemiesParent != null && aiBrain.transform.IsChildOf(enemiesParent)))
                    {
                        enemies.Add(aiBrain);
                    }
                }
            }

            foreach (AIBrain enemy in enemies)
            {
                if (ShouldSkipEnemy(enemy))
                {
                    continue;
                }

                // Enemies that are already inactive, have no Character, or are dead are not
                // recorded, so resuming will not wake them.
                if (enemy.gameObject.activeInHierarchy &&
                    enemy.TryGetComponent(out Character character) &&
                    character.ConditionState.CurrentState != CharacterStates.CharacterConditions.Dead)
                {
                    _pausedEnemies.Add(enemy);
                    enemy.gameObject.SetActive(false);
                }
            }
        }

        void OnDisable()
        {
            if (DialogueManager.instance != null)
            {
                DialogueManager.instance.conversationStarted -= OnConversationStarted;
                DialogueManager.instance.conversationEnded -= OnConversationEnded;
            }

            this.MMEventStopListening<MMGameEvent>();

            // Clearing the reasons and resuming here keeps enemies from staying deactivated if
            // this manager is disabled during a pause.
            if (_pauseReasons.Count > 0)
            {
                _pauseReasons.Clear();
                ResumeEnemies();
            }
        }

        public void OnMMEvent(MMGameEvent eventType)
        {
            // Each opened/closed pair shares one reason key; event names not listed here are
            // ignored.
            switch (eventType.EventName)
            {
                case "MinimapOpened":
                    SetEnemyPause("Minimap", true);
                    break;
                case "TeleportEntered":
                    SetEnemyPause("Teleport", true);
                    break;
                case "PuzzleStarted":
                    SetEnemyPause("Puzzle", true);
                    break;
                case "FinancialLessonStarted":
                    SetEnemyPause("FinancialLesson", true);
                    break;
                case "FarmInvestOpened":
                    SetEnemyPause("FarmInvest", true);
                    break;
                case "NPCDecisionPanelOpened":
                    SetEnemyPause("NPCDecisionPanel", true);
                    break;
                case "PropertyPurchaseOpened":
                    SetEnemyPause("PropertyPurchase", true);
                    break;
                case "MinimapClosed":
                    SetEnemyPause("Minimap", false);
                    break;
                case "TeleportExited":
                    SetEnemyPause("Teleport", false);
                    break;
                case "PuzzleEnded":
                    SetEnemyPause("Puzzle", false);
                    break;
                case "FinancialLessonEnded":
                    SetEnemyPause("FinancialLesson", false);
                    break;
                case "FarmInvestClosed":
                    SetEnemyPause("FarmInvest", false);
                    break;
                case "NPCDecisionPanelClosed":
                    SetEnemyPause("NPCDecisionPanel", false);
                    break;
                case "PropertyPurchaseClosed":
                    SetEnemyPause("PropertyPurchase", false);
                    break;
            }
        }

        bool ShouldSkipEnemy(AIBrain enemy)
        {
            // The checks run in order and stop at the first true one; the boss check applies only
            // while keepBossBrainsActiveDuringGlobalPauses is set.
            return enemy == null
                || Level3GeneratorProgress.IsClearedEnemy(enemy.transform)
                || EnemyGlobalEffectExemption.IsExemptFromGlobalPauses(enemy)
                || (keepBossBrainsActiveDuringGlobalPauses && IsBossPrefabInstance(enemy.transform));
        }

        static bool IsBossPrefabInstance(Transform transform)
        {
            // Walks from the enemy up through each ancestor, so an enemy anywhere under a
            // boss-named object counts as a boss.
            while (transform != null)
            {
                string objectName = transform.name;
                // Example: "OrcBoss (2)" becomes "OrcBoss" and matches, while "OrcBossX" does not,
                // because the comparison below is exact.
                int cloneSuffixIndex = objectName.IndexOf(" (", StringComparison.Ordinal);
                if (cloneSuffixIndex >= 0)
                {
                    objectName = objectName.Substring(0, cloneSuffixIndex);
                }

                for (int i = 0; i < BossPrefabInstanceNames.Length; i++)
                {
                    if (objectName == BossPrefabInstanceNames[i])
                    {
                        return true;
                    }
                }

                transform = transform.parent;
            }

            return false;
        }
    }
}
