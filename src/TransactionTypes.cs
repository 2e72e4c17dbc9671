using GallaTix.GarsaTo.Entities;

//Categories related to transaction types
public enum TransactionTypes { Merchants, Consumables, Motion, Conversion, Quest, Pickup }
