/*
 * Holds a designer-made special weapon quest asset (identity, Spanish UI text, reward pricing and
 * objectives), the serializable records for quest progress, and a static store that keeps all
 * progress as one JSON entry under a single game-save key. ResolveRewardPrice gives zero for free
 * grants or non-positive prices, asks Level3InflationController for the final price otherwise, and
 * falls back to the clamped base price if that lookup fails. Load parses and normalizes the saved
 * entry, giving an empty collection when the entry is missing or unreadable. Edits stick only when
 * the same collection from Load, changed through FindOrCreate, is passed to SaveToCanonicalStore;
 * GetProgress loads a fresh copy and never saves it.
 */
using GallaTix.GarsaTo.Gameplay.SpecialWeapons;
using MoreMountains.InventoryEngine;
using MoreMountains.Tools;
using UnityEngine;
using UnityEngine.Serialization;

namespace GallaTix.GarsaTo.Gameplay.SpecialWeaponQuests
{
    [CreateAssetMenu(fileName = "SpecialWeaponQuest", menuName = "ScriptableObjects/Special Weapons/Quest Settings")]
    public class SpecialWeaponQuestSettingsSO : ScriptableObject
    {
        [Header("Identity")]
        [Tooltip("Stable save key. Never change after this quest ships.")]
        public string questId;
        public SpecialWeaponFamily weaponFamily;
        [Min(1)]
        public int level = 2;
        [TextArea]
        public string questDescription;

        [Header("Spanish UI Content")]
        public string questName = "Arma especial";
        [Header("Quest Invitation and Journal")]
        public string giverName;
        public Sprite giverPortrait;
        [TextArea]
        public string invitationText;
        public Sprite mainHintGraphic;
        public string weaponDisplayName;
        public Sprite weaponGraphic;

        /// <summary>
        /// FormerlySerializedAs makes Unity read data saved under the old field name into this
        /// field.
        /// </summary>
        [Header("Main Quest Hint")]
        [FormerlySerializedAs("activeHint")]
        [TextArea]
        public string mainHintText = "Completa los objetivos y vuelve con este personaje.";

        [Header("Visual Guide")]
        public string guideReturnTitle = "Vuelve con el personaje";
        public System.Collections.Generic.List<SpecialWeaponQuestGuideSection> guideSections =
            new System.Collections.Generic.List<SpecialWeaponQuestGuideSection>();

        [Header("Completion UI")]
        [TextArea]
        public string readyHint = "Has completado los objetivos. Reclama tu arma.";
        [TextArea]
        public string acquiredHint = "Ya adquiriste esta arma especial.";
        [Header("Reward")]
        public InventoryItem tier0RewardItem;
        public SpecialWeaponQuestRewardMode rewardMode;
        [Tooltip("Base price before Level 3 inflation and Orc-currency conversion are applied.")]
        [Min(0)]
        public int rewardPrice;
        public MoneyType rewardCurrency;
        [Tooltip("Uses the Level 3 inflation curve when resolving the amount shown and charged.")]
        public bool applyInflationToRewardPrice;
        /// <summary>
        /// Passed to Level3InflationController.TryGetPrice as is, even when null.
        /// </summary>
        [Tooltip("Optional pricing profile override. Falls back to the active Level3InflationController profile.")]
        public InflationProfileSO inflationProfile;
        [Tooltip("Day used when no active Level3InflationController is available (for example in isolated prefab testing).")]
        [Min(0)]
        public int rewardPricingDayFallback;
        public Sprite currencyIconOverride;
        public bool disableAshRouteHeatOnAcquisition;

        [Header("Objectives")]
        public System.Collections.Generic.List<SpecialWeaponQuestObjectiveSO> objectives =
            new System.Collections.Generic.List<SpecialWeaponQuestObjectiveSO>();
        [Header("NPC Offer Content")]
        [TextArea]
        public string paidOfferTitle = "¿Quieres comprar esta arma especial?";
        [TextArea]
        public string freeOfferTitle = "¿Quieres recibir esta arma especial?";
        [TextArea]
        public string acquisitionSuccessMessage = "Has adquirido";
        [TextArea]
        public string notEnoughMoneyMessage = "No tienes dinero suficiente.";
        [TextArea]
        public string missingTurnInItemMessage = "Aún te falta un objeto requerido.";
        [TextArea]
        public string keyInventoryFullMessage = "No hay espacio en el inventario de objetos clave.";

        /// <summary>
        /// Order of preference: the display name if it has visible text, then the reward item's
        /// name, then questName; a blank "  " display name with no reward item gives questName.
        /// </summary>
        public string ResolvedWeaponName => string.IsNullOrWhiteSpace(weaponDisplayName)
            ? (tier0RewardItem != null ? tier0RewardItem.ItemName : questName)
            : weaponDisplayName;

        /// <summary>
        /// Gives null when there is neither a weapon graphic nor a reward item.
        /// </summary>
        public Sprite ResolvedWeaponGraphic => weaponGraphic != null
            ? weaponGraphic
            : (tier0RewardItem != null ? tier0RewardItem.Icon : null);

        /// <summary>
        /// A negative rewardPrice is clamped to 0, so it gives 0 like a free grant. A FreeNpcGrant
        /// with price 100 gives 0. A paid quest with price 100 gives the resolved amount, or 100 if
        /// TryGetPrice returns false.
        /// </summary>
        public int ResolveRewardPrice()
        {
            var basePrice = Mathf.Max(0, rewardPrice);
            if (rewardMode == SpecialWeaponQuestRewardMode.FreeNpcGrant || basePrice <= 0)
            {
                return 0;
            }

            // On false the uninflated base price is charged and its out value is ignored.
            return Level3InflationController.TryGetPrice(
                       basePrice,
                       rewardCurrency,
                       applyInflationToRewardPrice,
                       inflationProfile,
                       rewardPricingDayFallback,
                       out var resolved)
                ? resolved
                : basePrice;
        }
    }

    /// <summary>
    /// For one objective, the ids of sources already counted toward it.
    /// </summary>
    [System.Serializable]
    public class SpecialWeaponQuestObjectiveSourceSave
    {
        public string objectiveId;
        public System.Collections.Generic.List<string> completedSourceIds = new System.Collections.Generic.List<string>();
    }

    /// <summary>
    /// One record per quest, found by questId in the collection.
    /// </summary>
    [System.Serializable]
    public class SpecialWeaponQuestProgressSave
    {
        public string questId;
        public SpecialWeaponQuestPhase phase;
        public string acquiredItemId;
        public int milestoneRevision;
        public System.Collections.Generic.List<string> completedObjectiveIds = new System.Collections.Generic.List<string>();
        public System.Collections.Generic.List<SpecialWeaponQuestObjectiveSourceSave> sourceProgress = new System.Collections.Generic.List<SpecialWeaponQuestObjectiveSourceSave>();
    }

    [System.Serializable]
    public class SpecialWeaponQuestCollectionSave
    {
        /// <summary>
        /// Normalize resets zero or negative versions to 1.
        /// </summary>
        public int schemaVersion = 1;
        public System.Collections.Generic.List<SpecialWeaponQuestProgressSave> quests = new System.Collections.Generic.List<SpecialWeaponQuestProgressSave>();
    }

    public static class SpecialWeaponQuestStateStore
    {
        /// <summary>
        /// Load, SaveToCanonicalStore and ResetForNewGame all use this single entry.
        /// </summary>
        public const string GameSaveKey = "specialWeaponQuestProgress";

        public static SpecialWeaponQuestCollectionSave Load()
        {
            var json = MMSaveLoadManagerMethodJson.GetGameSaveEntry(GameSaveKey);
            // A missing or whitespace entry counts as a new game, not an error.
            if (string.IsNullOrWhiteSpace(json))
            {
                return new SpecialWeaponQuestCollectionSave();
            }

            try
            {
                // The null-coalescing fallback covers FromJson returning no object.
                var collection = JsonUtility.FromJson<SpecialWeaponQuestCollectionSave>(json)
                                 ?? new SpecialWeaponQuestCollectionSave();
                if (collection.quests == null)
                {
                    collection.quests = new System.Collections.Generic.List<SpecialWeaponQuestProgressSave>();
                }

                Normalize(collection);
                return collection;
            }
            catch (System.Exception exception)
            {
                Debug.LogWarning($"[SpecialWeaponQuests] Unable to load progress: {exception.Message}");
                return new SpecialWeaponQuestCollectionSave();
            }
        }

        /// <summary>
        /// Each call loads and parses the entry again. A record created here for an unknown quest
        /// belongs to a collection that is thrown away, so changes to it are not kept.
        /// </summary>
        public static SpecialWeaponQuestProgressSave GetProgress(string questId)
        {
            var collection = Load();
            return FindOrCreate(collection, questId);
        }

        /// <summary>
        /// Linear search over collection.quests, so the list must not be null, which Load ensures.
        /// The first match wins, and a missing quest is added with its trimmed id. A null or
        /// whitespace id becomes the empty string, and Normalize drops that record on save.
        /// </summary>
        internal static SpecialWeaponQuestProgressSave FindOrCreate(
            SpecialWeaponQuestCollectionSave collection,
            string questId)
        {
            var normalized = NormalizeId(questId);
            for (var index = 0; index < collection.quests.Count; index++)
            {
                var quest = collection.quests[index];
                // Null entries are skipped here instead of being removed.
                if (quest != null && string.Equals(quest.questId, normalized, System.StringComparison.OrdinalIgnoreCase))
                {
                    return quest;
                }
            }

            var created = new SpecialWeaponQuestProgressSave { questId = normalized };
            collection.quests.Add(created);
            return created;
        }

        /// <summary>
        /// Same lookup as FindOrCreate but per objective within one quest, creating the
        /// sourceProgress list first if it is null.
        /// </summary>
        internal static SpecialWeaponQuestObjectiveSourceSave FindOrCreateSourceProgress(
            SpecialWeaponQuestProgressSave quest,
            string objectiveId)
        {
            if (quest.sourceProgress == null)
            {
                quest.sourceProgress = new System.Collections.Generic.List<SpecialWeaponQuestObjectiveSourceSave>();
            }

            var normalized = NormalizeId(objectiveId);
            for (var index = 0; index < quest.sourceProgress.Count; index++)
            {
                var source = quest.sourceProgress[index];
                if (source != null && string.Equals(source.objectiveId, normalized, System.StringComparison.OrdinalIgnoreCase))
                {
                    return source;
                }
            }

            var created = new SpecialWeaponQuestObjectiveSourceSave { objectiveId = normalized };
            quest.sourceProgress.Add(created);
            return created;
        }

        /// <summary>
        /// Normalizing first drops null records and records with blank ids before the write,
        /// including ones just made by FindOrCreate with a blank id.
        /// </summary>
        internal static void SaveToCanonicalStore(SpecialWeaponQuestCollectionSave collection)
        {
            Normalize(collection);
            MMSaveLoadManagerMethodJson.SetGameSaveEntry(GameSaveKey, JsonUtility.ToJson(collection));
        }

        /// <summary>
        /// Removing the entry makes the next Load return an empty collection.
        /// </summary>
        public static void ResetForNewGame()
        {
            MMSaveLoadManagerMethodJson.RemoveGameSaveEntry(GameSaveKey);
        }

        /// <summary>
        /// Fixes data in place: a valid schema version, non-null lists, trimmed ids, and no
        /// nameless records. Duplicate quest ids are not merged.
        /// </summary>
        private static void Normalize(SpecialWeaponQuestCollectionSave collection)
        {
            if (collection == null)
            {
                return;
            }

            if (collection.schemaVersion <= 0)
            {
                collection.schemaVersion = 1;
            }

            if (collection.quests == null)
            {
                collection.quests = new System.Collections.Generic.List<SpecialWeaponQuestProgressSave>();
            }

            // The loop runs backwards so RemoveAt does not shift an unvisited entry into the
            // current index; with [A, null, B], removing index 1 leaves A at index 0 still to be
            // checked.
            for (var index = collection.quests.Count - 1; index >= 0; index--)
            {
                var quest = collection.quests[index];
                if (quest == null || string.IsNullOrWhiteSpace(quest.questId))
                {
                    collection.quests.RemoveAt(index);
                    continue;
                }

                // A stored id " Q1 " becomes "Q1", which matches lookups made through NormalizeId.
                quest.questId = NormalizeId(quest.questId);
                if (quest.completedObjectiveIds == null)
                {
                    quest.completedObjectiveIds = new System.Collections.Generic.List<string>();
                }

                if (quest.sourceProgress == null)
                {
                    quest.sourceProgress = new System.Collections.Generic.List<SpecialWeaponQuestObjectiveSourceSave>();
                }
            }
        }

        internal static string NormalizeId(string value)
        {
            // Trims outer whitespace only and keeps case; null, empty or all-space input becomes
            // the empty string.
            return string.IsNullOrWhiteSpace(value) ? string.Empty : value.Trim();
        }
    }
}
