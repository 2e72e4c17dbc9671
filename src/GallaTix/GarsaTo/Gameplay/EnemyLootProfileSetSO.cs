/*
 * Maps a level name and a loot tier to an EnemyLootProfileSO. Resolve searches the list for the
 * tier first, then the regular list, then returns fallbackProfile. Keys match when, with spaces,
 * underscores and hyphens removed, they appear anywhere in the level name, ignoring case. The
 * first matching entry in array order wins.
 */
using UnityEngine;
using UnityEngine.SceneManagement;

namespace GallaTix.GarsaTo.Gameplay
{
    [System.Serializable]
    public class EnemyLootProfileLevelEntry
    {
        /// <summary>
        /// Matched as a substring of the normalized level name, not as an exact name.
        /// </summary>
        public string levelKey;
        public EnemyLootProfileSO profile;
    }

    [CreateAssetMenu(fileName = "EnemyLootProfileSet", menuName = "CashRPG/Enemies/Enemy Loot Profile Set")]
    public class EnemyLootProfileSetSO : ScriptableObject
    {
        [SerializeField] private EnemyLootProfileSO fallbackProfile;
        [SerializeField] private EnemyLootProfileLevelEntry[] levelProfiles;
        [SerializeField] private EnemyLootProfileLevelEntry[] eliteLevelProfiles;
        [SerializeField] private EnemyLootProfileLevelEntry[] bossLevelProfiles;

        public EnemyLootProfileSO ResolveForActiveScene()
        {
            return ResolveForActiveScene(EnemyLootTier.Regular);
        }

        public EnemyLootProfileSO ResolveForActiveScene(EnemyLootTier lootTier)
        {
            // Uses the active scene's name as the level name.
            return Resolve(SceneManager.GetActiveScene().name, lootTier);
        }

        public EnemyLootProfileSO Resolve(string levelName)
        {
            return Resolve(levelName, EnemyLootTier.Regular);
        }

        public EnemyLootProfileSO Resolve(string levelName, EnemyLootTier lootTier)
        {
            string normalizedLevelName = NormalizeLevelKey(levelName);
            // For the Regular tier, GetProfilesForTier returns levelProfiles, so the next lookup
            // repeats the same search.
            EnemyLootProfileSO tierProfile = FindProfile(GetProfilesForTier(lootTier), normalizedLevelName);
            if (tierProfile != null)
            {
                return tierProfile;
            }

            EnemyLootProfileSO levelProfile = FindProfile(levelProfiles, normalizedLevelName);
            // The result is null when nothing matches and no fallback is assigned.
            return levelProfile != null ? levelProfile : fallbackProfile;
        }

        private EnemyLootProfileLevelEntry[] GetProfilesForTier(EnemyLootTier lootTier)
        {
            switch (lootTier)
            {
                case EnemyLootTier.Elite:
                    return eliteLevelProfiles;
                case EnemyLootTier.Boss:
                    return bossLevelProfiles;
                default:
                    return levelProfiles;
            }
        }

        private static EnemyLootProfileSO FindProfile(EnemyLootProfileLevelEntry[] profiles, string normalizedLevelName)
        {
            if (profiles == null || string.IsNullOrWhiteSpace(normalizedLevelName))
            {
                return null;
            }

            for (int i = 0; i < profiles.Length; i++)
            {
                EnemyLootProfileLevelEntry entry = profiles[i];
                if (entry == null || string.IsNullOrWhiteSpace(entry.levelKey) || entry.profile == null)
                {
                    continue;
                }

                string normalizedKey = NormalizeLevelKey(entry.levelKey);
                // Example: the key Forest_1 becomes Forest1 and matches a scene named Dark
                // Forest-1 (DarkForest1). A key Level1 also matches Level10, so longer keys must
                // come earlier in the array.
                if (normalizedLevelName.IndexOf(normalizedKey, System.StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return entry.profile;
                }
            }

            return null;
        }

        private static string NormalizeLevelKey(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                // A null or blank name becomes empty, and FindProfile then matches nothing.
                return string.Empty;
            }

            return value.Replace(" ", string.Empty).Replace("_", string.Empty).Replace("-", string.Empty);
        }
    }
}
