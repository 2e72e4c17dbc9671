/*
 * Serializable mission with an id, NPC entries and a completion UnityEvent; Status is a property,
 * so Unity's serializer does not store it.
 */
using GallaTix.GarsaTo.Entities;
using System.Collections.Generic;
using System;
using UnityEngine.Events;

namespace GallaTix.GarsaTo.Entities
{
    [Serializable]
    public class Mission
    {
        public string missionId;
        public List<NPCData> npcs;
        public MissionStatus Status { get; set; }
        public UnityEvent onMissionCompleted;
    }
}
