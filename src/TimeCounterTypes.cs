/*
 * Timer event kinds: started, updated and ended; TimerStarted is value 0.
 */
using GallaTix.GarsaTo.Entities;
using UnityEngine;

public enum TimeCounterTypes { TimerStarted, TimerUpdated, TimerEnded }
