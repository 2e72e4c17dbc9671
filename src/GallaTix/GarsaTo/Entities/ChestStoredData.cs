/*
 * Serializable record of a chest's name and whether it has been opened.
 */
using System;

namespace GallaTix.GarsaTo.Entities
{
    [Serializable]
    public class ChestStoredData
    {
        public string name;
        public bool isOpened;
    }
}
