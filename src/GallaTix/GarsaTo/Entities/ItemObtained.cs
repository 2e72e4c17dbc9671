/*
 * Serializable pairing of an item id with a quantity, constructible empty or with both values.
 */
using System;

namespace GallaTix.GarsaTo.Entities
{
    [Serializable]
    public class ItemObtained
    {
        public string itemId;
        public int quantity;

        public ItemObtained() { }

        public ItemObtained(string itemId, int quantity)
        {
            this.itemId = itemId;
            this.quantity = quantity;
        }
    }
}
