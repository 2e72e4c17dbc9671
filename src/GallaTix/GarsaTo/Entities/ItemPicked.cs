/*
 * Serializable record of a named item and whether it was picked.
 */
using System;

namespace GallaTix.GarsaTo.Entities
{
    [Serializable]
    public class ItemPicked
    {
        public string name;
        public bool picked;
    }
}
