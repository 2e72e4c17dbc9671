// Stand-in for the Pixel Crushers save system: savers record their data into saved games kept in PlayerPrefs slots.
using System;
using System.Collections.Generic;
using System.Text;
using PixelCrushers.DialogueSystem;
using UnityEngine;

namespace PixelCrushers
{
    [Serializable]
    public class SavedGameData
    {
        [Serializable] public class SaveRecord { public string key; public string data; }
        public List<SaveRecord> records = new List<SaveRecord>();
        public string GetData(string key) => records.Find(r => r.key == key)?.data;
        public void SetData(string key, string data)
        {
            var r = records.Find(x => x.key == key);
            if (r == null) records.Add(new SaveRecord { key = key, data = data }); else r.data = data;
        }
    }

    public abstract class Saver : MonoBehaviour
    {
        public string key;
        internal string Key => string.IsNullOrEmpty(key) ? name : key;
        public abstract string RecordData();
        public abstract void ApplyData(string s);
        protected void OnEnable() => SaveSystem.savers.Add(this);
        protected void OnDisable() => SaveSystem.savers.Remove(this);
    }

    public class SaveSystem : MonoBehaviour
    {
        static SaveSystem current;
        internal static readonly List<Saver> savers = new List<Saver>();
        public static bool hasInstance => current != null;

        /// <summary>
        /// A second SaveSystem is left in place here, whereas Pixel Crushers' SaveSystem destroys
        /// duplicate instances.
        /// </summary>
        void Awake() { if (current == null) current = this; }
        void OnDestroy() { if (current == this) current = null; }

        public static SavedGameData RecordSavedGameData()
        {
            var d = new SavedGameData();
            foreach (var s in savers) d.SetData(s.Key, s.RecordData());
            return d;
        }

        public static void ApplySavedGameData(SavedGameData savedGameData)
        {
            if (savedGameData == null) return;
            foreach (var s in savers.ToArray()) { string data = savedGameData.GetData(s.Key); if (data != null) s.ApplyData(data); }
        }

        public static void SaveToSlotImmediate(int slotNumber)
        {
            // Writes JSON straight to a PlayerPrefs key, without the saved game storer and data
            // serializer components that Pixel Crushers' SaveSystem goes through.
            PlayerPrefs.SetString("Save" + slotNumber, JsonUtility.ToJson(RecordSavedGameData()));
            PlayerPrefs.Save();
        }

        public static void DeleteSavedGameInSlot(int slotNumber) => PlayerPrefs.DeleteKey("Save" + slotNumber);
    }

    public class SaveSystemMethods : MonoBehaviour { public void SaveSlot(int slotNumber) => SaveSystem.SaveToSlotImmediate(slotNumber); }
}

namespace PixelCrushers.DialogueSystem
{
    public class DialogueSystemSaver : Saver
    {
        public override string RecordData() => PersistentDataManager.GetSaveData();
        public override void ApplyData(string s) => PersistentDataManager.ApplySaveData(s);
        public void OnRestartGame() { DialogueManager.StopAllConversations(); PersistentDataManager.Reset(); }
    }

    public static class PersistentDataManager
    {
        static readonly string[] tables = { "Actor", "Item", "Variable" };

        public static void Reset() => DialogueLua.Load(DialogueManager.masterDatabase);

        internal static string GetSaveData()
        {
            var sb = new StringBuilder();
            foreach (var t in tables) sb.Append(t).Append('=').Append(Lua.Serialize(MoonSharp.Interpreter.DynValue.NewTable(DialogueLua.Table(t)))).Append("; ");
            return sb.Append("Quest=Item").ToString();
        }

        internal static void ApplySaveData(string data) => Lua.Run(data);
    }
}
