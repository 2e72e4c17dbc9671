/*
 * Serializable mission progress for saving: a status per mission and a status per NPC, both stored
 * as plain ints keyed by string ids, with both lists created empty by the constructor.
 */
using System.Collections.Generic;
using System;

namespace GallaTix.GarsaTo.Entities
{
    [Serializable]
    public class MissionsData
    {
        public List<StoredMission> missions;
        public List<NPCStoredData> npcs;

        public MissionsData()
        {
            missions = new List<StoredMission>();
            npcs = new List<NPCStoredData>();
        }
    }

    [Serializable]
    public class StoredMission
    {
        public string missionId;
        public int missionStatus;
    }
    
    [Serializable]
    public class NPCStoredData
    {
        public string id;
        public string missionId;
        public int status;
    }
}
