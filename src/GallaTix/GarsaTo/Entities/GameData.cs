/*
 * Serializable save snapshot holding currency counts, elapsed time, player stats, item and chest
 * state lists, and mission data.
 */
using System;
using System.Collections.Generic;

namespace GallaTix.GarsaTo.Entities
{
    [Serializable]
    public class GameData
    {
        public int money;
        public int orcMoney;

        public float timeElapsed = 360f;
        
        public float health = 30f;
        public float attackLevel = 2f;
        public float defenseLevel = 1f;
        
        public List<ItemObtained> obtainedItems;
        public List<ItemPicked> pickedItems;
        public List<ChestStoredData> chests;
        
        public MissionsData missionsData;
        
        /// <summary>
        /// The constructor creates empty lists so a new save has no null lists; missionsData is
        /// left unset.
        /// </summary>
        public GameData()
        {
            obtainedItems = new List<ItemObtained>();
            pickedItems = new List<ItemPicked>();
            chests = new List<ChestStoredData>();
        }
    }
}
