/*
 * Mirrors Dialogue System quests into a name-keyed map and detects state changes by polling each
 * quest's Lua State value every LateUpdate against a stored snapshot. A detected change records
 * start and end times in PlayerPrefs and posts the elapsed time to the API on success or failure.
 * It then refreshes the story progress bar and requests an autosave. QuestEvents only set the
 * state in QuestLog, and the polling picks that up later. When a game loads, everything is torn
 * down and rebuilt two frames later, while _restoring keeps all handlers idle.
 */
using System;
using MoreMountains.Tools;
using PixelCrushers.DialogueSystem;
using Language.Lua;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;

public class QuestManagerWithDialogueSystem : MonoBehaviour, MMEventListener<QuestEvent>
{
    /// <summary>
    /// Builds a new list on every access, so callers may change it without touching the map.
    /// </summary>
    public List<QuestsData> Quests => GetQuests();
    private Dictionary<string, QuestsData> _questsMap;
    private QuestsData _currentQuest;
    /// <summary>
    /// Throttle time for bar refreshes in LateUpdate. It is reset to 0 in OnEnable so the first
    /// frame refreshes at once.
    /// </summary>
    private float _nextRefresh;
    private bool _restoring;
    private bool _stateSnapshotsReady;
    protected string _playerID;
    private float _lastProgress = -1f;

    private readonly List<QuestStateSnapshot> _stateSnapshots = new List<QuestStateSnapshot>();

    private sealed class QuestStateSnapshot
    {
        public string QuestName;
        public string TableIndex;
        public string LastValue;
    }

    #region Unity LifeCycle

    private void OnEnable() {
        this.MMEventStartListening();
        GameDataSaveLoaderController.OnLoadGame += OnGameLoaded;
        _nextRefresh = 0;
    }

    void Start()
    {
        InitializeQuests();
    }

    private void InitializeQuests()
    {
        // Returning early leaves _questsMap null, so LateUpdate keeps retrying every half second
        // until dialogue is ready.
        if (!StoryProgressService.IsDialogueReady || _restoring) return;
        if (_questsMap == null)
        {
            _questsMap = new Dictionary<string, QuestsData>();
            // A quest returned under several states is added once, thanks to the ContainsKey
            // check. Its state comes from QuestLog, not from the loop value.
            foreach (QuestState state in System.Enum.GetValues(typeof(QuestState)))
            {
                var quests = QuestLog.GetAllQuests(state);
                foreach (string s in quests)
                {
                    var questEntry = new QuestsData();
                    questEntry.questName = s;
                    questEntry.questDescription = s;
                    questEntry.questState = QuestLog.GetQuestState(s);
                    questEntry.questTrackable = QuestLog.IsQuestTrackingEnabled(s);
                    if (!_questsMap.ContainsKey(s))
                    {
                        _questsMap.Add(s, questEntry);
                        string tableIndex = DialogueLua.StringToTableIndex(s);
                        _stateSnapshots.Add(new QuestStateSnapshot
                        {
                            QuestName = s,
                            TableIndex = tableIndex
                        });
                    }
                }
            }
            // Snapshot values start null and are filled later. Until then CheckQuestStates skips
            // work, so the first readings do not all count as changes.
            StartCoroutine(InitializeStateSnapshots());
        }
        UpdateWealthyBar();
    }

    private void OnQuestStateChanged(string quest, QuestState questState)
    {
        if (_restoring || _questsMap == null || !_questsMap.TryGetValue(quest, out QuestsData questData))
        {
            return;
        }

        _currentQuest = questData;
        _currentQuest.questState = questState;
        float timestamp = Time.time;

        switch (_currentQuest.questState)
        {
            case QuestState.Active:
                PlayerPrefs.SetFloat(quest + "_startTime", timestamp);
                break;
            case QuestState.Success:
                float startTimeSuccess = PlayerPrefs.GetFloat(quest + "_startTime");
                // If the clock reads lower than the stored start, the two are added instead. For
                // example, a start of 300 and a current time of 50 give an end of 350.
                float endTimeSuccess = (timestamp < startTimeSuccess) ? startTimeSuccess + timestamp : timestamp;
                PlayerPrefs.SetFloat(quest + "_endTime", endTimeSuccess);

                SendQuestCompletionTime(quest, endTimeSuccess);
                break;
            case QuestState.Failure:
                float startTimeFailure = PlayerPrefs.GetFloat(quest + "_startTime");
                float endTimeFailure = (timestamp < startTimeFailure) ? startTimeFailure + timestamp : timestamp;
                PlayerPrefs.SetFloat(quest + "_endTime", endTimeFailure);

                SendQuestCompletionTime(quest, endTimeFailure);
                break;
        }
        
        UpdateWealthyBar();
        SaveGame();
    }

    private void LateUpdate()
    {
        // Runs every frame, before the half-second throttle that only limits bar refreshes.
        CheckQuestStates();

        if (_restoring || Time.unscaledTime < _nextRefresh) return;

        _nextRefresh = Time.unscaledTime + 0.5f;

        if (_questsMap == null)
        {
            InitializeQuests();
            return;
        }

        UpdateWealthyBar();
    }

    private System.Collections.IEnumerator InitializeStateSnapshots()
    {
        int framesWaited = 0;
        // Waits at most 10 frames for the Dialogue Manager to initialize, and does not wait at all
        // if there is no instance.
        while (DialogueManager.hasInstance && !DialogueManager.instance.isInitialized && framesWaited < 10)
        {
            framesWaited++;
            yield return null;
        }

        yield return null; // Give Dialogue System an extra frame to finish setting up Lua quest data.

        if (_restoring || _questsMap == null) yield break;

        for (int i = 0; i < _stateSnapshots.Count; i++)
        {
            QuestStateSnapshot snapshot = _stateSnapshots[i];
            snapshot.LastValue = ReadQuestStateValue(snapshot.TableIndex);
        }

        _stateSnapshotsReady = true;
    }

    private static string ReadQuestStateValue(string tableIndex)
    {
        // Reads Item[tableIndex].State from the Lua environment, giving an empty string if the
        // quest table or value is missing.
        LuaTable itemTable = Lua.Environment?.GetValue("Item") as LuaTable;
        var questTable = itemTable?.GetValue(tableIndex) as LuaTable;
        if (questTable == null) return string.Empty;

        var stateValue = questTable.GetValue("State");
        return stateValue == null ? string.Empty : stateValue.ToString();
    }

    private void CheckQuestStates()
    {
        if (_restoring || !_stateSnapshotsReady || _questsMap == null || !DialogueManager.hasInstance) return;

        // A change may start a restore that runs RemoveObservers, which clears this list. The
        // break after handling a change stops the loop from reading a cleared list.
        for (int i = _stateSnapshots.Count - 1; i >= 0; i--)
        {
            QuestStateSnapshot snapshot = _stateSnapshots[i];
            string currentValue = ReadQuestStateValue(snapshot.TableIndex);
            if (string.Equals(snapshot.LastValue, currentValue, System.StringComparison.Ordinal))
            {
                continue;
            }

            snapshot.LastValue = currentValue;
            OnQuestStateChanged(snapshot.QuestName, QuestLog.StringToState(currentValue));
            if (_restoring || _questsMap == null) break;
        }
    }

    private void OnGameLoaded()
    {
        // Coroutines stop first so a pending InitializeStateSnapshots cannot mark stale snapshots
        // as ready.
        StopAllCoroutines();
        RemoveObservers();
        StartCoroutine(RefreshAfterLoad());
    }

    private System.Collections.IEnumerator RefreshAfterLoad()
    {
        _restoring = true;
        yield return null;
        yield return null;
        _restoring = false;
        // Resetting to -1 makes the next refreshed progress count as a change, so the drop event
        // is raised again after loading.
        _lastProgress = -1f;
        InitializeQuests();
    }

    private void RemoveObservers()
    {
        _stateSnapshotsReady = false;
        _stateSnapshots.Clear();
        _questsMap = null;
    }
    
    #endregion
    
    #region Private Methods

    private void UpdateWealthyBar() {
        if (_restoring || !StoryProgressService.IsDialogueReady) return;

        float newProgress = StoryProgressService.Refresh();

        // We force update to die bar. Without this it wouldn't work.
        if (MMSingleton<GUIManagerExtended>.Instance != null) {
            // The bar is updated on every call, while the drop event below fires only when
            // progress has changed.
            MMSingleton<GUIManagerExtended>.Instance.UpdateWealthBar(newProgress, 0, 1);
        }

        if (!Mathf.Approximately(_lastProgress, newProgress)) {
            _lastProgress = newProgress;
            DropValuEvent.Trigger(DropValueTypes.Percentage, newProgress);
        }
    }

    private void SaveGame() {
        // Nothing happens if no handler is subscribed.
        BedController.SetAutoSave?.Invoke();
    }
    
    /// <summary>
    /// The Dialogue System state changes here; the resulting change is handled later when
    /// CheckQuestStates sees the new Lua value.
    /// </summary>
    private void UpdateQuestState(string questName, QuestState state) {
        QuestLog.SetQuestState(questName, state);
    }

    private List<QuestsData> GetQuests() {
        var questList = new List<QuestsData>();

        if (_questsMap == null) return questList;


        foreach (var quest in _questsMap) {
            questList.Add(quest.Value);
        }

        return questList;
    }
    
    #endregion
    
    #region Public Methods
    
    public void OnMMEvent(QuestEvent eventType) {
        UpdateQuestState(eventType.QuestName, eventType.EventType);
    }
    
    #endregion

    private void OnDisable()
    {
        this.MMEventStopListening<QuestEvent>();
        GameDataSaveLoaderController.OnLoadGame -= OnGameLoaded;
        StopAllCoroutines();
        // A stopped RefreshAfterLoad can no longer clear the flag, so it is cleared here.
        _restoring = false;
        RemoveObservers();
    }
    
    private void SendQuestCompletionTime(string quest, float endTime)
    {
        // Quests never recorded as Active have no start time and are not sent.
        if (!PlayerPrefs.HasKey(quest + "_startTime")) return;
        
        float startTime = PlayerPrefs.GetFloat(quest + "_startTime");
        // For example, a start of 100 and an end of 220 give 120 seconds, so init is two minutes
        // before now and minutes is 2.
        float elapsedTime = endTime - startTime;
        string sceneName = SceneManager.GetActiveScene().name + "_" + quest;
        // Crea el objeto TimeData con el tiempo de finalización
        TimeData dataQuest = new TimeData(){
            type = "Mission",
            init = DateTime.Now.AddSeconds(-elapsedTime).ToString("o"),
            end = DateTime.Now.ToString("o"),
            minutes = elapsedTime / 60f,
            scene = sceneName,
            save_id = GameDataSaveLoaderController.SaveId
        };

        string dataJson = JsonUtility.ToJson(dataQuest);
        ApiManager.Instance.PostRequest("time", dataJson, null, true);
        
        // Both keys are deleted after posting, so a later activation starts timing afresh.
        PlayerPrefs.DeleteKey(quest + "_startTime");
        PlayerPrefs.DeleteKey(quest + "_endTime");
    }
}
