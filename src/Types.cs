using GallaTix.GarsaTo.Entities;
using UnityEngine;

//Categories of table where to retrieve puzzles
public enum Types { Fight, Chest, Lifes, Challenges, Riddles }
