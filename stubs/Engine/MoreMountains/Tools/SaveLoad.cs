// Stand-in for MoreMountains Tools: objects saved as JSON files under persistentDataPath/MMData and as entries of the user's game save.
using System;
using System.Dynamic;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace MoreMountains.Tools
{
    public static class MMSaveLoadManager
    {
        const string _defaultFolderName = "MMSaveLoadManager";

        public static string DetermineSavePath(string folderName = _defaultFolderName)
        {
            return Application.persistentDataPath + "/MMData/" + folderName + "/";
        }

        public static void Save(object saveObject, string fileName, string foldername = _defaultFolderName)
        {
            // The object is always written as JsonUtility text, both to the file and to the user's
            // game save entry under the file name; MoreMountains writes only the file, through its
            // configurable save method.
            string json = JsonUtility.ToJson(saveObject);
            string folder = DetermineSavePath(foldername);
            Directory.CreateDirectory(folder);
            File.WriteAllText(folder + fileName, json);
            MMSaveLoadManagerMethodJson.SetGameSaveEntry(fileName, json);
        }

        public static object Load(Type objectType, string fileName, string foldername = _defaultFolderName)
        {
            // The game save entry is read first, and the file only when there is no entry;
            // MoreMountains reads the file alone.
            string json = MMSaveLoadManagerMethodJson.GetGameSaveEntry(fileName);
            string path = DetermineSavePath(foldername) + fileName;
            if (json == null && File.Exists(path)) json = File.ReadAllText(path);
            if (string.IsNullOrEmpty(json)) return null;
            try { return JsonUtility.FromJson(json, objectType); }
            catch (Exception e) { Debug.LogError("MMSaveLoadManager: couldn't load " + fileName + ": " + e.Message); return null; }
        }

        public static void DeleteSave(string fileName, string folderName = _defaultFolderName)
        {
            // The game save entry is removed as well as the file; MoreMountains deletes only the
            // file.
            MMSaveLoadManagerMethodJson.RemoveGameSaveEntry(fileName);
            string path = DetermineSavePath(folderName) + fileName;
            if (File.Exists(path)) File.Delete(path);
        }

        public static void DeleteSaveFolder(string folderName)
        {
            string folder = DetermineSavePath(folderName);
            if (Directory.Exists(folder)) Directory.Delete(folder, true);
        }
    }

    // Game-save entries: parallel lists game_save.keys/jsonValues of the JSON blob kept in PlayerPrefs "GameData"+UserEmail.
    public static class MMSaveLoadManagerMethodJson
    {
        static JObject _blob;
        static string _blobKey;
        static bool _dirty;
        static int _batchDepth;

        static MMSaveLoadManagerMethodJson() { EngineRuntime.OnReset += () => { _blob = null; _dirty = false; _batchDepth = 0; }; }

        static string CurrentKey => "GameData" + PlayerPrefs.GetString("UserEmail", string.Empty);

        /// <summary>
        /// MoreMountains' MMSaveLoadManagerMethodJson writes JSON to a file stream. This static one
        /// caches one parsed blob per PlayerPrefs key, and when UserEmail changes it flushes the
        /// old blob before loading the new one.
        /// </summary>
        static JObject Blob()
        {
            if (_blob != null && _blobKey != CurrentKey) { FlushPendingWrites(); _blob = null; }
            if (_blob == null)
            {
                _blobKey = CurrentKey;
                string raw = PlayerPrefs.GetString(_blobKey, string.Empty);
                try { _blob = string.IsNullOrWhiteSpace(raw) ? null : JObject.Parse(raw); }
                catch (JsonException e) { Debug.LogWarning("Game save unreadable: " + e.Message); }
                if (_blob == null) _blob = new JObject();
            }
            return _blob;
        }

        static JObject GameSave()
        {
            JObject blob = Blob();
            if (!(blob["game_save"] is JObject save)) blob["game_save"] = save = new JObject();
            if (!(save["keys"] is JArray)) save["keys"] = new JArray();
            if (!(save["jsonValues"] is JArray)) save["jsonValues"] = new JArray();
            return save;
        }

        static void Changed()
        {
            _dirty = true;
            if (_batchDepth == 0) FlushPendingWrites();
        }

        public static string GetGameSaveEntry(string key)
        {
            JObject save = GameSave();
            var keys = (JArray)save["keys"]; var values = (JArray)save["jsonValues"];
            for (int i = 0; i < keys.Count; i++)
                if ((string)keys[i] == key) return i < values.Count ? (string)values[i] : null;
            return null;
        }

        public static void SetGameSaveEntry(string key, string json)
        {
            JObject save = GameSave();
            var keys = (JArray)save["keys"]; var values = (JArray)save["jsonValues"];
            while (values.Count < keys.Count) values.Add(string.Empty);
            int index = -1;
            for (int i = 0; i < keys.Count; i++) if ((string)keys[i] == key) { index = i; break; }
            if (index < 0) { keys.Add(key); values.Add(json); } else values[index] = json;
            Changed();
        }

        public static void RemoveGameSaveEntry(string key)
        {
            JObject save = GameSave();
            var keys = (JArray)save["keys"]; var values = (JArray)save["jsonValues"];
            for (int i = keys.Count - 1; i >= 0; i--)
            {
                if ((string)keys[i] != key) continue;
                keys.RemoveAt(i);
                if (i < values.Count) values.RemoveAt(i);
                Changed();
            }
        }

        public static void UpdateGameSave(Action<dynamic> update)
        {
            update(new GameSaveProxy(GameSave()));
            Changed();
        }

        public static void ApplySaveMetadata(string sceneOverride, bool updateTimestamp)
        {
            JObject blob = Blob(); JObject save = GameSave();
            blob["scene"] = string.IsNullOrEmpty(sceneOverride) ? SceneManager.GetActiveScene().name : sceneOverride;
            string saveId = PlayerPrefs.GetString("saveId", string.Empty);
            if (!string.IsNullOrEmpty(saveId)) blob["save_id"] = saveId;
            save["email"] = PlayerPrefs.GetString("UserEmail", string.Empty);
            if (updateTimestamp)
            {
                string now = DateTime.Now.ToString("o");
                save["dateTime"] = now;
                blob["updated_at"] = now;
                if (string.IsNullOrEmpty((string)blob["created_at"])) blob["created_at"] = now;
            }
            Changed();
        }

        public static void BeginBatch() { _batchDepth++; }

        public static void EndBatch()
        {
            if (_batchDepth > 0) _batchDepth--;
            if (_batchDepth == 0) FlushPendingWrites();
        }

        public static void FlushPendingWrites()
        {
            if (!_dirty || _blob == null) return;
            _dirty = false;
            PlayerPrefs.SetString(_blobKey, _blob.ToString(Formatting.None));
        }

        public static void ReloadCache() { _blob = null; _dirty = false; }
        public static void InvalidateCache() { _blob = null; _dirty = false; }

        class GameSaveProxy : DynamicObject
        {
            readonly JObject _save;
            public GameSaveProxy(JObject save) { _save = save; }

            public override bool TrySetMember(SetMemberBinder binder, object value)
            {
                _save[binder.Name] = value == null ? JValue.CreateNull() : JToken.FromObject(value);
                return true;
            }
        }
    }
}
