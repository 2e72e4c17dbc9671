/*
 * Grants permanent max-health upgrades for a fixed set of upgrade ids that either collection store
 * lists as bought, and adds a matching max-mana upgrade of the same amount under the id plus a
 * suffix. Each registration is made only when the id is not yet collected in the permanent store,
 * so running it again adds nothing twice.
 */
using System.Linq;

public static class SemillaVitalSaveMigration
{
    /// <summary>
    /// Parallel to LegacyUpgradeAmounts; the same index gives an id's amount.
    /// </summary>
    private static readonly string[] LegacyUpgradeIds =
    {
        "Semilla Vital I",
        "Semilla Vital II",
        "Semilla Vital III",
        "Semilla Vital IV",
        "Semilla Vital V"
    };

    private static readonly float[] LegacyUpgradeAmounts =
    {
        10f,
        15f,
        10f,
        15f,
        20f
    };

    public const string ManaUpgradeIdSuffix = " MP";

    public static void Migrate()
    {
        for (int i = 0; i < LegacyUpgradeIds.Length; i++)
        {
            string upgradeId = LegacyUpgradeIds[i];

            // Counted as bought when either store has the id.
            bool wasPurchased = HealthUpgradeCollectionState.IsCollected(upgradeId)
                                || PermanentStatUpgradeState.IsCollected(upgradeId);

            if (!wasPurchased)
            {
                continue;
            }

            // Already-registered ids are skipped, so an existing health bonus is not doubled.
            if (!PermanentStatUpgradeState.IsCollected(upgradeId))
            {
                PermanentStatUpgradeState.RegisterUpgrade(
                    upgradeId,
                    PlayerStatType.MaxHealth,
                    LegacyUpgradeAmounts[i],
                    persist: true);

                UnityEngine.Debug.Log(
                    $"[SemillaVitalSaveMigration] Restored '{upgradeId}' (+{LegacyUpgradeAmounts[i]} max HP) from a pre-fix save.");
            }

            // The mana upgrade is checked on its own, so older saves that already have the health
            // entry still gain the mana one.
            string manaId = upgradeId + ManaUpgradeIdSuffix;
            if (!PermanentStatUpgradeState.IsCollected(manaId))
            {
                PermanentStatUpgradeState.RegisterUpgrade(
                    manaId,
                    PlayerStatType.MaxMana,
                    LegacyUpgradeAmounts[i],
                    persist: true);

                UnityEngine.Debug.Log(
                    $"[SemillaVitalSaveMigration] Backfilled '{manaId}' (+{LegacyUpgradeAmounts[i]} max MP) for a save from before the MP pool.");
            }
        }
    }
}
