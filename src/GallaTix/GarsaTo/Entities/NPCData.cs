/*
 * Serializable configuration for an NPC: its scene component, dialogue line lists, a mission
 * title, items given and required, objects to toggle, and ids of follow-up NPCs. ItemToComplete
 * pairs a required inventory item with a count.
 */
using GallaTix.GarsaTo.Gameplay;
using MoreMountains.InventoryEngine;
using System.Collections.Generic;
using System;
using UnityEngine;

namespace GallaTix.GarsaTo.Entities
{
    [Serializable]
    public class ItemToComplete
    {
        public InventoryItem item;
        public int quantity;
    }

    [Serializable]
    public class NPCData
    {
        public string id;
        public NPC npc;
        public bool isSingle;
        public List<string> mainDialogues;
        public List<string> permanentDialog;
        public List<string> endDialog;
        public string missionTitle;
        public List<InventoryItem> givenItems;
        public List<ItemToComplete> itemsToComplete;
        public List<InventoryItem> givenItemsAfterCompleteMission;
        
        public List<GameObject> objectsToEnable;
        public List<GameObject> objectsToDisable;
        /// <summary>
        /// Space only inserts an inspector gap above idNextNPCs.
        /// </summary>
        [Space]
        public List<string> idNextNPCs;
    }
}
