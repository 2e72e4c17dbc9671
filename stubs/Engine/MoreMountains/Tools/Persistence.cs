// Stand-in for MoreMountains Tools: persistent objects and the manager that keeps their data per scene, in memory and in files.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace MoreMountains.Tools
{
    public interface IMMPersistent
    {
        string GetGuid();
        void SetGuid(string newGUID);
        string OnSave();
        void OnLoad(string data);
        bool ShouldBeSaved();
    }

    public class MMPersistentBase : MonoBehaviour, IMMPersistent
    {
        public string UniqueIDSuffix;
        [SerializeField] protected string _guid;
        public bool SaveActive = true;

        public virtual string GetGuid() { if (string.IsNullOrEmpty(_guid)) GenerateGuid(); return _guid; }
        public virtual void SetGuid(string newGUID) { _guid = newGUID; }
        public virtual string OnSave() { return string.Empty; }
        public virtual void OnLoad(string data) { }
        public virtual bool ShouldBeSaved() { return SaveActive; }

        public virtual string GenerateGuid()
        {
            string guid = gameObject.scene.name + "-" + gameObject.name;
            if (!string.IsNullOrEmpty(UniqueIDSuffix)) guid += "-" + UniqueIDSuffix;
            SetGuid(guid);
            return guid;
        }

        public virtual void ValidateGuid() { if (string.IsNullOrEmpty(_guid)) GenerateGuid(); }
        protected virtual void OnValidate() { ValidateGuid(); }
    }

    [Serializable]
    public class MMSerializableDictionary<TKey, TValue> : Dictionary<TKey, TValue>, ISerializationCallbackReceiver
    {
        [SerializeField] List<TKey> _keys = new List<TKey>();
        [SerializeField] List<TValue> _values = new List<TValue>();

        public void OnBeforeSerialize() { _keys = Keys.ToList(); _values = Values.ToList(); }

        public void OnAfterDeserialize()
        {
            Clear();
            if (_keys == null || _values == null) return;
            for (int i = 0; i < Math.Min(_keys.Count, _values.Count); i++) this[_keys[i]] = _values[i];
        }
    }

    [Serializable] public class DictionaryStringString : MMSerializableDictionary<string, string> { }
    [Serializable] public class DictionaryStringSceneData : MMSerializableDictionary<string, MMPersistenceSceneData> { }
    [Serializable] public class MMPersistenceSceneData { public DictionaryStringString ObjectDatas; }

    [Serializable]
    public class MMPersistenceManagerData
    {
        public string PersistenceID;
        public string SaveDate;
        public DictionaryStringSceneData SceneDatas;
    }

    public class MMPersistenceManager : MMPersistentSingleton<MMPersistenceManager>, MMEventListener<MMGameEvent>
    {
        public string PersistenceID = "MMPersistence";
        public DictionaryStringSceneData SceneDatas = new DictionaryStringSceneData();
        protected const string _saveFolderName = "MMPersistence";
        protected const string _saveFileExtension = ".persistence";
        protected string _currentSceneName;

        public virtual string GetUserFolderName() { return _saveFolderName; }
        protected virtual string DetermineSaveName() { return gameObject.name + "_" + PersistenceID + _saveFileExtension; }
        protected virtual void ComputeCurrentSceneName() { _currentSceneName = SceneManager.GetActiveScene().name; }

        protected virtual IMMPersistent[] FindAllPersistentObjects()
        {
            return FindObjectsOfType<MonoBehaviour>(true).OfType<IMMPersistent>().ToArray();
        }

        public virtual void SaveToMemory()
        {
            ComputeCurrentSceneName();
            var sceneData = new MMPersistenceSceneData { ObjectDatas = new DictionaryStringString() };
            foreach (IMMPersistent persistent in FindAllPersistentObjects())
                if (persistent.ShouldBeSaved() && !string.IsNullOrEmpty(persistent.GetGuid()))
                    sceneData.ObjectDatas[persistent.GetGuid()] = persistent.OnSave();
            SceneDatas[_currentSceneName] = sceneData;
            MMPersistenceEvent.Trigger(MMPersistenceEventType.DataSavedToMemory, PersistenceID);
        }

        public virtual void LoadFromMemory()
        {
            ComputeCurrentSceneName();
            if (SceneDatas == null || !SceneDatas.TryGetValue(_currentSceneName, out var sceneData) || sceneData?.ObjectDatas == null) return;
            foreach (IMMPersistent persistent in FindAllPersistentObjects())
                if (persistent.GetGuid() != null && sceneData.ObjectDatas.TryGetValue(persistent.GetGuid(), out string data))
                    persistent.OnLoad(data);
            MMPersistenceEvent.Trigger(MMPersistenceEventType.DataLoadedFromMemory, PersistenceID);
        }

        public virtual void SaveFromMemoryToFile()
        {
            var data = new MMPersistenceManagerData { PersistenceID = PersistenceID, SaveDate = DateTime.Now.ToString(), SceneDatas = SceneDatas };
            MMSaveLoadManager.Save(data, DetermineSaveName(), GetUserFolderName());
            MMPersistenceEvent.Trigger(MMPersistenceEventType.DataSavedFromMemoryToFile, PersistenceID);
        }

        public virtual void LoadFromFileToMemory()
        {
            var data = (MMPersistenceManagerData)MMSaveLoadManager.Load(typeof(MMPersistenceManagerData), DetermineSaveName(), GetUserFolderName());
            if (data?.SceneDatas != null) SceneDatas = data.SceneDatas;
            MMPersistenceEvent.Trigger(MMPersistenceEventType.DataLoadedFromFileToMemory, PersistenceID);
        }

        public virtual void SaveToFile() { SaveToMemory(); SaveFromMemoryToFile(); }
        public virtual void LoadFromFile() { LoadFromFileToMemory(); LoadFromMemory(); }
        public virtual void DeletePersistenceMemory() { SceneDatas = new DictionaryStringSceneData(); }
        public virtual void DeletePersistenceFile() { MMSaveLoadManager.DeleteSave(DetermineSaveName(), GetUserFolderName()); }
        public virtual void ResetPersistence() { DeletePersistenceMemory(); DeletePersistenceFile(); }

        public virtual void OnMMEvent(MMGameEvent gameEvent)
        {
            if (gameEvent.EventName == "Save") SaveToFile();
            else if (gameEvent.EventName == "Load") LoadFromFile();
        }

        protected virtual void OnEnable() { this.MMEventStartListening<MMGameEvent>(); }
        protected virtual void OnDisable() { this.MMEventStopListening<MMGameEvent>(); }
    }

    public static class LevelTransitionPersistenceBridge
    {
        public static Func<string, string, UnityEngine.Object, IEnumerator> FlushBeforeExit;
    }
}
