/*
 * Mission lifecycle states; StandBy is value 0, so it is the default.
 */
using GallaTix.GarsaTo.Entities;
using UnityEngine;

namespace GallaTix.GarsaTo.Entities
{
    public enum MissionStatus
    {
        StandBy,
        InProgress,
        Completed
    }
}
