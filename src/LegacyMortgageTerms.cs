/*
 * Stores per-investment mortgage terms (interest percent, installment amount, migrated flag) as
 * one JSON snapshot under a single game save key. EnsureMigrated keeps existing terms or writes
 * them at a given frozen rate, Issue always rewrites them at the fixed new rate, and Find looks
 * them up; each reads and parses the whole snapshot again. MigrationRate interpolates a rate from
 * progress and a count, and CalculateInstallment turns principal, rate and installment count into
 * one installment.
 */
using System;
using System.Collections.Generic;
using MoreMountains.Tools;
using PixelCrushers.DialogueSystem;
using UnityEngine;

/// <summary>
/// Migration and persistence of mortgage terms.
/// </summary>
public static class LegacyMortgageTerms
{
    public const string SaveKey = "LegacyMortgageTerms_v1";
    public const int NewMortgageInterestPercent = 15;

    /// <summary>
    /// Each id is passed unchanged to QuestLog.GetQuestState.
    /// </summary>
    static readonly string[] OriginalQuestIds = {
        "SlimCows","TimeIsGold","OpasOrange","WineGuards","BobbyInvestment",
        "RestoreWater","PiereAids","WelcomeToSardina","SailingMangrove","SuspiciousSeller",
        "EnterToBurocracyMinistery","GarbageStorage","ProteinFactory","AqualinaTalk",
        "SushiRestaurant","BoatMotor","TheProteinFactory","TheFamilyFarmReborn","InvestFarm",
        "EarthEmpireisnotwhatitseems.","BringMeTheLumix","InvestingInRealEstate",
        "InfiltrateORCGenerator","InvestWithAli","InvestWithPier","FrontOrCGenerator",
        "TravelFireEmpire","BattelROBOORC","FindHeadquarters","EmperorsLiberation",
        "MiguelInvestShip","KarlaInvestChef","YetInvestment","DarkWay","Rooms","Questionnarie"
    };
    /// <summary>
    /// investmentId holds the npc name or item name chosen by Id; interestPercent is stored clamped
    /// to zero or more.
    /// </summary>
    [Serializable] public sealed class Terms { public string investmentId; public int interestPercent; public int installment; public bool migrated; }
    /// <summary>
    /// version must stay 1; Read throws on any other value.
    /// </summary>
    [Serializable] public sealed class Snapshot { public int version = 1; public List<Terms> loans = new(); }

    /// <summary>Counts the original campaign quests whose state is Unassigned, Active, Success or ReturnToNPC.
    /// Returns the full count of original quests while the dialogue database is not ready.</summary>
    public static int OriginalEligibleQuestCount() {
        if (!StoryProgressService.IsDialogueReady) return OriginalQuestIds.Length;
        int count = 0;
        foreach (string questId in OriginalQuestIds) {
            QuestState state = QuestLog.GetQuestState(questId);
            if (state == QuestState.Unassigned || state == QuestState.Active || state == QuestState.Success || state == QuestState.ReturnToNPC) count++;
        }
        return count;
    }

    public static int MigrationRate(int savedProgress, int originalEligibleCount, int minRate, int maxRate) {
        // Equal bounds return the bound clamped to zero, which also avoids a zero divisor below.
        if (minRate == maxRate) return Mathf.Max(0, maxRate);
        float progress = savedProgress, max = maxRate, target = 0 - Mathf.Max(0, originalEligibleCount), denom = minRate - maxRate;
        // Computes |count/(maxRate - minRate) * progress - maxRate|. Example: count 10, minRate 5,
        // maxRate 15: progress 0 gives 15, progress 2 gives 13, progress 10 gives 5, and progress
        // 20 folds back to 5 through the absolute value.
        float value = Mathf.Abs((target / denom) * progress - max);
        return Mathf.Max(0, (int)value);
    }

    public static int CalculateInstallment(int principal, int rate, int installments) {
        // Negative principal or rate count as 0; interest is a simple percent with integer
        // division done in long, so large values do not overflow.
        long basePrincipal = Math.Max(0, principal), interest = basePrincipal * Math.Max(0, rate) / 100L;
        // Fewer than one installment counts as one. Example: 1000 at 15% over 4 gives 1150/4 =
        // 287, dropping the remainder; results above int.MaxValue are capped.
        long total = basePrincipal + interest; return (int)Math.Min(int.MaxValue, total / Math.Max(1, installments));
    }

    /// <summary>Returns the stored terms, migrating them first if absent.</summary>
    public static Terms EnsureMigrated(InvestData investment, int frozenRate, int installments) {
        Terms existing = Find(investment); if (existing != null) return existing;
        return Write(investment, frozenRate, installments, true);
    }

    /// <summary>Writes fresh terms at the new mortgage rate, replacing any stored ones.</summary>
    public static Terms Issue(InvestData investment, int installments) {
        return Write(investment, NewMortgageInterestPercent, installments, false);
    }

    /// <summary>
    /// Identity prefers a non-blank npc name and falls back to ItemName, so investments sharing an
    /// npc name share one entry.
    /// </summary>
    static string Id(InvestData investment) { return investment.npc != null && !string.IsNullOrWhiteSpace(investment.npc.npcName) ? investment.npc.npcName : investment.ItemName; }
    /// <summary>
    /// A null investment returns null, as does a missing save entry, which reads as an empty
    /// snapshot.
    /// </summary>
    public static Terms Find(InvestData investment) { if (investment == null) return null; string id = Id(investment); Snapshot data = Read(); return data.loans.Find(x => x != null && x.investmentId == id); }

    static Terms Write(InvestData investment, int rate, int installments, bool migrated) {
        if (investment == null) throw new ArgumentNullException("investment"); string id = Id(investment);
        if (string.IsNullOrEmpty(id)) throw new InvalidOperationException("Legacy mortgage has no stable investment identity.");
        // Removing null entries and any entry with this id keeps at most one terms entry per id.
        Snapshot data = Read(); data.loans.RemoveAll(x => x == null || x.investmentId == id);
        Terms terms = new Terms { investmentId = id, interestPercent = Mathf.Max(0, rate), installment = CalculateInstallment(investment.mortgageExpense, rate, installments), migrated = migrated };
        data.loans.Add(terms);
        // Outside play mode nothing is saved, so the returned terms are not seen by later Find
        // calls.
        if (Application.isPlaying) MMSaveLoadManagerMethodJson.SetGameSaveEntry(SaveKey, JsonUtility.ToJson(data));
        return terms;
    }
    /// <summary>
    /// An empty entry means no terms yet; a null loans list from the JSON is replaced with an empty
    /// one.
    /// </summary>
    static Snapshot Read() { string json = MMSaveLoadManagerMethodJson.GetGameSaveEntry(SaveKey); if (string.IsNullOrEmpty(json)) return new Snapshot(); Snapshot data = JsonUtility.FromJson<Snapshot>(json); if (data == null || data.version != 1) throw new InvalidOperationException("Unsupported legacy mortgage terms save."); if (data.loans == null) data.loans = new List<Terms>(); return data; }
}
