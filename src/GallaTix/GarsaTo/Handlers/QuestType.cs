using GallaTix.GarsaTo.Entities;
using UnityEngine;

namespace GallaTix.GarsaTo.Handlers
{
    //Different categories of quests related to what has to be done to complete them
    public enum QuestType { Collect, Kill, Give }
}
