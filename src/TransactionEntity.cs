using GallaTix.GarsaTo.Entities;
using UnityEngine;

//Categories related where to make transactions
public enum TransactionEntity { Blacksmiths, Bank, Transport, Trader, Orc, Chest, Enemy, NPC, Puzzle, Other }
