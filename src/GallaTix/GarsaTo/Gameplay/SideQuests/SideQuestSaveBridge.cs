using UnityEngine;
using MoreMountains.Tools;

namespace GallaTix.GarsaTo.Gameplay.SideQuests
{
    /// <summary>
    /// Connects side-quest progression to the MMGameEvent "Save"/"Load" events.
    /// Scenes opt in by attaching this component. Save flushes pending writes;
    /// Load restores from the ".sidequests" file only when no game save entry
    /// exists, then notifies the Level 1 service.
    /// </summary>
    public class SideQuestSaveBridge : MonoBehaviour,
        MMEventListener<MMGameEvent>
    {
        [SerializeField] bool persistent = true;
        [SerializeField] string saveFileExtension = ".sidequests";
        [SerializeField] string saveFolderName = "SideQuests/";

        SaveFileAndFolderGetter _saveFileAndFolderGetter;

        void Awake()
        {
            // Save names come from this GameObject's name, so renaming it changes which fallback
            // file is read.
            _saveFileAndFolderGetter = new SaveFileAndFolderGetter(name);
        }

        void OnEnable() => this.MMEventStartListening<MMGameEvent>();
        void OnDisable() => this.MMEventStopListening<MMGameEvent>();

        public void OnMMEvent(MMGameEvent eventType)
        {
            // With persistent off both Save and Load are ignored.
            if (!persistent) return;
            if (eventType.EventName == "Save") SaveSideQuests();
            else if (eventType.EventName == "Load") LoadSideQuests();
        }

        void SaveSideQuests()
        {
            // Live state already lives in SideQuestStateStore; only flush it.
            MMSaveLoadManagerMethodJson.FlushPendingWrites();
        }

        /// <summary>
        /// Falls back to the ".sidequests" file only when the game save has no
        /// side-quest entry, so newer live state is never replaced.
        /// </summary>
        void LoadSideQuests()
        {
            // A non-blank game save entry means live state is current, so the file is skipped.
            if (string.IsNullOrWhiteSpace(MMSaveLoadManagerMethodJson.GetGameSaveEntry("sideQuestProgress"))
                && _saveFileAndFolderGetter != null)
            {
                var saveFileName = _saveFileAndFolderGetter.DetermineSaveName(saveFileExtension);
                var saveFolderPath = _saveFileAndFolderGetter.DetermineUserNameFolder(saveFolderName);
                var loaded = MoreMountains.Tools.MMSaveLoadManager.Load(
                    typeof(SideQuestsSaveData), saveFileName, saveFolderPath)
                    as SideQuestsSaveData;
                // A missing or unreadable file leaves the store as it is.
                if (loaded != null) SideQuestStateStore.Save(loaded);
            }
            // Notified even when nothing was loaded so listeners rebuild from current state.
            Level1SideQuestService.NotifyReloaded();
        }
    }
}
