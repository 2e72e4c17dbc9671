/*
 * Drives a linear chain of main missions by connecting each mission's NPCs to this manager's
 * callbacks. LoadMission restores the in-progress mission and the saved NPC states, and
 * StartMission connects the first NPC of a mission. Each NPC's OnRolePlayed then passes the ids of
 * the next NPCs to SetNextInteractor, and an empty list completes the mission and starts the next
 * one by index. GetMissionsData writes mission statuses in mainMissions order, which is the order
 * LoadMission relies on when it maps a stored position to a mission.
 */
using System;
using System.Collections.Generic;
using GallaTix.GarsaTo.Entities;
using GallaTix.GarsaTo.Gameplay;
using MoreMountains.InventoryEngine;
using UnityEngine;
using UnityEngine.UI;

namespace GallaTix.GarsaTo.Handlers
{
    public class MissionsManager : MonoBehaviour
    {
        [SerializeField] private List<Mission> mainMissions;
        [SerializeField] private QuestsManager quests;
        [SerializeField] private ItemPicker itemPicker;
        [SerializeField] private Inventory gameInventory;
        private Mission currentMission;
        [SerializeField] private MissionLog missionLog;
        /// <summary>
        /// Position of the current mission in mainMissions; after the last mission completes it can
        /// run past the end, and StartMission then only logs.
        /// </summary>
        private int missionIndex;
        [SerializeField] private Image controlStatusMission;

        public event Action<bool> OnTalkWithNPC;

        private void SetupNPCs(Transform npcsParent)
        {
            NPC[] allNPCs = npcsParent.GetComponentsInChildren<NPC>(true);
            List<NPC> npcList = new List<NPC>(allNPCs);
            foreach (NPC npc in npcList)
            {
                // This copies the delegate that OnTalkWithNPC holds at this moment, so only
                // handlers subscribed before LoadMission are reached through these NPCs.
                npc.OnTalkWithNPC += OnTalkWithNPC;
            }
        }

        public void LoadMission(MissionsData missionsData, Transform npcsParent)
        {
            SetupNPCs(npcsParent);
            if (missionsData == null)
            {
                // With no saved data, the first mission starts and the progress image is emptied.
                missionIndex = 0;
                controlStatusMission.fillAmount = 0;
                StartMission(missionIndex);
                return;
            }

            int index = 0;
            foreach (StoredMission missionData in missionsData.missions)
            {
                // The first stored mission whose status value is 1 is started, and its position is
                // used as the index into mainMissions; if no stored mission has that value, no
                // mission is started here.
                if (missionData.missionStatus == 1)
                {
                    missionIndex = index;
                    StartMission(missionIndex);
                    break;
                }

                index++;
            }

            foreach (var npcStoredData in missionsData.npcs)
            {
                // An NPC is restored only if both its mission id and its own id are found;
                // otherwise a warning is logged and that NPC is skipped.
                var mission = mainMissions.Find(m => m.missionId == npcStoredData.missionId); // Find mission
                var npcData = mission?.npcs.Find(n => n.id == npcStoredData.id); // Find npc in mission

                if (npcData != null)
                {
                    // The stored integer is cast directly to NPCState, so saved values must match
                    // that enum's numbering.
                    var npcState = (NPCState)npcStoredData.status;
                    npcData.npc.Clear();
                    npcData.npc.OnMessageShown += MessageShown;
                    npcData.npc.OnRolePlayed += SetNextInteractor;
                    npcData.npc.SetData(mission.missionId, npcData, itemPicker, gameInventory);
                    npcData.npc.SetInitialState(npcState);
                }
                else
                {
                    Debug.LogWarning($"NPC with id {npcStoredData.id} is not registered in mission {mission?.missionId}");
                }
            }
        }

        private void UpdateBarStatusMission()
        {
        }

        public MissionsData GetMissionsData()
        {
            var missionData = new MissionsData();
            foreach (Mission mission in mainMissions)
            {
                var missionStored = new StoredMission();
                missionStored.missionId = mission.missionId;
                missionStored.missionStatus = (int)mission.Status;
                missionData.missions.Add(missionStored);
            }

            return missionData;
        }

        // start a mission according to data
        private void StartMission(int missionIndex)
        {
            // An index at or past the end, for example after the last mission, logs a warning and
            // leaves currentMission unchanged.
            if (missionIndex >= mainMissions.Count)
            {
                Debug.LogWarning($"Mission {missionIndex} has not been added yet");
                return;
            }

            currentMission = mainMissions[missionIndex];
            currentMission.Status = MissionStatus.InProgress;
            Debug.Log("<Color='cyan'>Start mission: " + currentMission.missionId + "</Color>");
            // The mission must have at least one NPC. Only this first NPC is connected here; later
            // ones are connected by SetNextInteractor.
            NPCData firstNPCData = currentMission.npcs[0];
            firstNPCData.npc.Clear();
            firstNPCData.npc.OnMessageShown += MessageShown;
            firstNPCData.npc.OnRolePlayed += SetNextInteractor;
            firstNPCData.npc.SetData(currentMission.missionId, firstNPCData, itemPicker, gameInventory);
            firstNPCData.npc.MainDialogFinished += OnMainDialogFinished;
        }

        private void OnMainDialogFinished(string _missionLog, NPC currentNPC)
        {
            // Unsubscribing first means each connection appends to the log at most once.
            currentNPC.MainDialogFinished -= OnMainDialogFinished;
            missionLog.AppendText(_missionLog);
        }

        // set up the next NPCs of the current mission
        private void SetNextInteractor(List<string> nextInteractors)
        {
            // Mission completed
            if (nextInteractors.Count == 0)
            {
                // An empty id list means completion: the status is set, the mission's completion
                // callback is invoked, the index advances and the next mission starts.
                currentMission.Status = MissionStatus.Completed;
                currentMission?.onMissionCompleted.Invoke();
                Debug.Log("<Color='green'>Mission '" + currentMission.missionId + "' completed</Color>");

                if (currentMission.Status == MissionStatus.Completed)
                {
                    missionIndex++;
                    UpdateBarStatusMission();
                }

                StartMission(missionIndex);
                return;
            }

            foreach (string interactorId in nextInteractors)
            {
                // Each id must name an NPC in the current mission's npcs list, because the found
                // entry is used directly.
                NPCData nextInteractorMissionData = currentMission.npcs.Find(n => n.id == interactorId);
                nextInteractorMissionData.npc.Clear();
                nextInteractorMissionData.npc.OnMessageShown += MessageShown;
                nextInteractorMissionData.npc.OnRolePlayed += SetNextInteractor;
                nextInteractorMissionData.npc.SetData(currentMission.missionId, nextInteractorMissionData, itemPicker, gameInventory);

                nextInteractorMissionData.npc.MainDialogFinished += OnMainDialogFinished;
            }
        }

        private void MessageShown(string message)
        {
            // Shown through QuestsManager with a duration of 5.
            quests.ShowMessage(message, 5);
        }
    }
}
