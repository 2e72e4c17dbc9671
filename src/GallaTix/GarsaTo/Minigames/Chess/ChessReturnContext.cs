/*
 * Serializable record of what to restore when leaving the chess scene. It holds the source scene
 * name, the player pose and the time of day, each with a flag saying whether it was captured. It
 * also holds the money still to deduct or award on return and a copy of the save data.
 */
using System;
using GallaTix.GarsaTo.Handlers;
using MoreMountains.InventoryEngine;
using MoreMountains.Tools;
using PixelCrushers;
using UnityEngine;

namespace GallaTix.GarsaTo.Minigames.Chess
{
    [Serializable]
    public sealed class ChessReturnContext
    {
        public string SourceSceneName;
        public Vector3 PlayerPosition;
        public Quaternion PlayerRotation = Quaternion.identity;
        public bool HasPlayerTransform;
        public float TimeOfDayElapsed;
        public bool HasTimeOfDay;
        public int PendingEntryCostAmount;
        public MoneyType PendingEntryCostCurrency;
        public int PendingRewardAmount;
        public MoneyType PendingRewardCurrency;
        public SavedGameData SavedGameSnapshot;
    }
}
