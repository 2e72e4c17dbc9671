/*
 * Computes story completion as a fraction of 25 milestones and keeps the highest milestone reached
 * in the game save. Refresh reads the saved snapshot and returns it as-is while dialogue is not
 * ready. Otherwise it evaluates quest evidence through IEvidence, merges by maximum, and writes
 * back only on change during play with a save ID set. TeleporterExtended opens the base
 * Teleporter's Teleport to direct calls with a character object.
 */
using PixelCrushers.DialogueSystem;
using UnityEngine;
using MoreMountains.Tools;
using MoreMountains.TopDownEngine;
using GallaTix.GarsaTo.Gameplay.Level3;

public class TeleporterExtended : Teleporter
{
    public virtual void TeleportCharacter(GameObject character)
    {
        Teleport(character);
    }
}

/// <summary>
/// Derives story progress from quest evidence and persists the highest milestone reached.
/// </summary>
public static class StoryProgressService
{
    public const string SaveKey = "StoryProgress_v1";
    /// <summary>
    /// Must equal the length of the reached array in EvaluateMilestones and of MilestoneIds; each
    /// has 25 entries.
    /// </summary>
    public const int MilestoneCount = 25;
    public const int PointsPerMilestone = 4; // 25 * 4 = 100

    /// <summary>
    /// Ordered to match the reached array, so the id at index i names milestone i + 1.
    /// </summary>
    public static readonly string[] MilestoneIds =
    {
        "sun_metal", "sun_hoe", "sun_workers", "sun_irrigation", "sun_departure",
        "water_welcome", "water_city", "water_transport", "water_factory", "water_restored",
        "earth_intro", "earth_resistance", "earth_assault", "earth_generator", "earth_nala",
        "fire_arrival", "fire_headquarters", "fire_zid", "fire_rescue_brief", "fire_return",
        "final_weapon", "final_confrontation", "final_portal", "final_trials", "final_taida"
    };

    [System.Serializable]
    public sealed class Snapshot
    {
        /// <summary>
        /// Stored as a count rather than an index: 0 means none reached and 25 means all.
        /// </summary>
        public int highestMilestone;
        /// <summary>
        /// ReadSnapshot accepts only version 1 and throws for any other value.
        /// </summary>
        public int version = 1;
    }

    /// <summary>
    /// Lets EvaluateMilestones run against any source of quest state, not only the live Dialogue
    /// System.
    /// </summary>
    public interface IEvidence
    {
        QuestState State(string quest);
        bool EntryDone(string quest, int entry);
        bool Variable(string variable);
        bool GeneratorCleared { get; }
    }

    private sealed class DialogueEvidence : IEvidence
    {
        public QuestState State(string quest) => QuestLog.GetQuestState(quest);

        public bool EntryDone(string quest, int entry) =>
            QuestLog.GetQuestEntryState(quest, entry) == QuestState.Success;

        public bool Variable(string variable) => DialogueLua.GetVariable(variable).asBool;

        public bool GeneratorCleared =>
            Level3GeneratorProgress.IsEncounterClearedForCurrentSave();
    }

    private static bool Done(IEvidence e, string q) => e.State(q) == QuestState.Success;

    /// <summary>
    /// Success counts as started, so a finished quest still satisfies a started check.
    /// </summary>
    private static bool Started(IEvidence e, string q)
    {
        QuestState s = e.State(q);
        return s == QuestState.Active || s == QuestState.ReturnToNPC || s == QuestState.Success;
    }

    /// Returns the number of milestones up to and including the latest one reached; 0 without evidence.
    public static int EvaluateMilestones(IEvidence e)
    {
        if (e == null) {
            return 0;
        }

        // Later milestones may be true while earlier ones are false; only the last true entry
        // decides the result.
        bool[] reached =
        {
            Done(e, "TimeIsGold"),
            Done(e, "SlimCows"),
            e.EntryDone("OpasOrange", 5),
            Done(e, "OpasOrange") || Started(e, "RestoreWater"),
            Started(e, "WelcomeToSardina"),
            Done(e, "WelcomeToSardina"),
            Done(e, "SailingMangrove"),
            Done(e, "BoatMotor"),
            Done(e, "ProteinFactory") || e.EntryDone("ProteinFactory", 2),
            Done(e, "RestoreWater") || Done(e, "TheFamilyFarmReborn"),
            Done(e, "EarthEmpireisnotwhatitseems."),
            Started(e, "InfiltrateORCGenerator"),
            e.EntryDone("InfiltrateORCGenerator", 1),
            e.GeneratorCleared || Done(e, "InfiltrateORCGenerator"),
            Started(e, "TravelFireEmpire"),
            Done(e, "TravelFireEmpire"),
            Done(e, "FindHeadquarters"),
            e.Variable("InvestmentZidRescued") || Done(e, "EmperorsLiberation"),
            Done(e, "EmperorsLiberation"),
            Started(e, "DarkWay"),
            e.EntryDone("DarkWay", 1),
            e.EntryDone("DarkWay", 2),
            Started(e, "Rooms"),
            e.EntryDone("Rooms", 3),
            Done(e, "DarkWay") || e.EntryDone("DarkWay", 3)
        };

        // Scans from the end: if only entries 0, 1 and 5 are true, the result is 6 and the gaps do
        // not lower it.
        for (int index = reached.Length - 1; index >= 0; index--)
        {
            if (reached[index]) {
                return index + 1;
            }
        }

        return 0;
    }

    public static int MergeMilestones(int saved, int observed)
    {
        // Example: saved 10 and observed 7 give 10, so progress never goes down; results are kept
        // within 0 to 25.
        return Mathf.Clamp(Mathf.Max(saved, observed), 0, MilestoneCount);
    }

    public static float FractionFor(int milestones)
    {
        // Example: 10 milestones give 0.4; values above 25 give 1.
        return Mathf.Clamp(milestones, 0, MilestoneCount) / (float)MilestoneCount;
    }

    /// <summary>
    /// Besides a dialogue manager, this requires the Lua global Item to be defined before quest
    /// state is read.
    /// </summary>
    public static bool IsDialogueReady =>
        DialogueManager.hasInstance && Lua.Run("return Item ~= nil").asBool;

    /// Evaluate, persist the monotonic high-water mark, return the fraction.
    /// With dialogue not yet ready: returns the saved fraction.
    public static float Refresh()
    {
        Snapshot snapshot = ReadSnapshot(); // corrupt save throws — intentional
        if (!IsDialogueReady)
        {
            return FractionFor(snapshot.highestMilestone);
        }

        int observed = EvaluateMilestones(new DialogueEvidence());
        int merged = MergeMilestones(snapshot.highestMilestone, observed);

        // Outside play mode or without a save ID, the merged value is returned but not stored; an
        // unchanged value is never rewritten.
        if (Application.isPlaying && merged != snapshot.highestMilestone && !string.IsNullOrEmpty(GameDataSaveLoaderController.SaveId))
        {
            snapshot.highestMilestone = merged;
            MMSaveLoadManagerMethodJson.SetGameSaveEntry(SaveKey, JsonUtility.ToJson(snapshot));
        }

        return FractionFor(merged);
    }

    /// Non-writing accessor for hosts that only display the saved fraction.
    public static float CurrentFraction => FractionFor(ReadSnapshot().highestMilestone);

    /// <summary>
    /// A missing entry yields a fresh snapshot at 0; a null result, a version other than 1 or an
    /// ArgumentException during parsing ends in InvalidOperationException, and a stored value is
    /// clamped to 0 to 25.
    /// </summary>
    private static Snapshot ReadSnapshot()
    {
        string raw = MMSaveLoadManagerMethodJson.GetGameSaveEntry(SaveKey);
        if (string.IsNullOrEmpty(raw)) return new Snapshot();
        try
        {
            Snapshot snapshot = JsonUtility.FromJson<Snapshot>(raw);
            if (snapshot != null && snapshot.version == 1)
            {
                snapshot.highestMilestone = Mathf.Clamp(snapshot.highestMilestone, 0, MilestoneCount);
                return snapshot;
            }
        }
        catch (System.ArgumentException)
        {
        }

        throw new System.InvalidOperationException("Story progress save could not be read.");
    }
}
