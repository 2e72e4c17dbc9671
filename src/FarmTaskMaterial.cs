/*
 * One item, and its count, in a farm task's material cost.
 */
using System;
using MoreMountains.InventoryEngine;

[Serializable]
public class FarmTaskMaterial
{
    public InventoryItem item;
    public int quantity = 1;
}
