// Stand-in for the Pixel Crushers Dialogue System: quest states kept in the Lua Item (Quest) table.
using System;
using System.Collections.Generic;
using MoonSharp.Interpreter;

namespace PixelCrushers.DialogueSystem
{
    /// <summary>
    /// Abandoned (16) and Grantable (32) from the Dialogue System's QuestState are absent, so the
    /// strings "abandoned" and "grantable" read back as Unassigned here.
    /// </summary>
    [Flags] public enum QuestState { Unassigned = 1, Active = 2, Success = 4, Failure = 8, ReturnToNPC = 64 }

    public static class QuestLog
    {
        public static string StateToString(QuestState state)
        {
            switch (state)
            {
                case QuestState.Active: return "active";
                case QuestState.Success: return "success";
                case QuestState.Failure: return "failure";
                case QuestState.ReturnToNPC: return "returnToNPC";
                default: return "unassigned";
            }
        }

        public static QuestState StringToState(string s)
        {
            switch (s)
            {
                case "active": return QuestState.Active;
                case "success": case "done": return QuestState.Success;
                case "failure": return QuestState.Failure;
                case "returnToNPC": return QuestState.ReturnToNPC;
                default: return QuestState.Unassigned;
            }
        }

        static string Entry(int n) => "Entry_" + n + "_State";
        static string Str(DynValue v) => v.Type == DataType.String ? v.String : null;

        public static string CurrentQuestState(string questName) => Str(DialogueLua.GetField("Item", questName, "State")) ?? "unassigned";
        public static QuestState GetQuestState(string questName) => StringToState(CurrentQuestState(questName));
        public static void SetQuestState(string questName, string state) => DialogueLua.SetField("Item", questName, "State", state);
        public static void SetQuestState(string questName, QuestState state) => SetQuestState(questName, StateToString(state));

        public static string CurrentQuestEntryState(string questName, int entryNumber) => Str(DialogueLua.GetField("Item", questName, Entry(entryNumber))) ?? "unassigned";
        public static QuestState GetQuestEntryState(string questName, int entryNumber) => StringToState(CurrentQuestEntryState(questName, entryNumber));
        public static void SetQuestEntryState(string questName, int entryNumber, string state) => DialogueLua.SetField("Item", questName, Entry(entryNumber), state);
        public static void SetQuestEntryState(string questName, int entryNumber, QuestState state) => SetQuestEntryState(questName, entryNumber, StateToString(state));

        public static bool IsQuestTrackingEnabled(string questName) => DialogueLua.GetField("Item", questName, "Track").CastToBool();

        public static string[] GetAllQuests(QuestState flags)
        {
            var names = new List<string>();
            foreach (var p in DialogueLua.Table("Item").Pairs)
            {
                if (p.Value.Type != DataType.Table || Str(p.Value.Table.Get("State")) is not string state) continue;
                if ((StringToState(state) & flags) != 0) names.Add(Str(p.Value.Table.Get("Name")) ?? p.Key.ToPrintString());
            }
            names.Sort(StringComparer.Ordinal);
            return names.ToArray();
        }
    }
}
