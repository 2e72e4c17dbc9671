// Stand-in for TopDownEngine: the engine's event structs, raised through MMEventManager.
using System.Collections.Generic;
using MoreMountains.Tools;
using UnityEngine;

namespace MoreMountains.TopDownEngine
{
    public enum TopDownEngineEventTypes
    {
        SpawnCharacterStarts, LevelStart, LevelComplete, LevelEnd, Pause, UnPause, PlayerDeath, SpawnComplete,
        RespawnStarted, RespawnComplete, StarPicked, GameOver, CharacterSwap, CharacterSwitch, Repaint,
        TogglePause, LoadNextScene, PauseNoMenu, PlayerDetected
    }

    public struct TopDownEngineEvent
    {
        public TopDownEngineEventTypes EventType;
        public Character OriginCharacter;

        public TopDownEngineEvent(TopDownEngineEventTypes eventType, Character originCharacter)
        {
            EventType = eventType;
            OriginCharacter = originCharacter;
        }

        public static void Trigger(TopDownEngineEventTypes eventType, Character originCharacter)
        {
            MMEventManager.TriggerEvent(new TopDownEngineEvent(eventType, originCharacter));
        }
    }

    public struct PickableItemEvent
    {
        public PickableItem PickedItem;
        public GameObject Picker;

        public static void Trigger(PickableItem pickedItem, GameObject picker)
        {
            MMEventManager.TriggerEvent(new PickableItemEvent { PickedItem = pickedItem, Picker = picker });
        }
    }

    public struct HealthChangeEvent
    {
        public Health AffectedHealth;
        public float NewHealth;

        public static void Trigger(Health affectedHealth, float newHealth)
        {
            MMEventManager.TriggerEvent(new HealthChangeEvent { AffectedHealth = affectedHealth, NewHealth = newHealth });
        }
    }

    public struct MMDamageTakenEvent
    {
        public Health AffectedHealth;
        public GameObject Instigator;
        public float CurrentHealth, DamageCaused, PreviousHealth;
        public List<TypedDamage> TypedDamages;

        public static void Trigger(Health affectedHealth, GameObject instigator, float currentHealth, float damageCaused, float previousHealth, List<TypedDamage> typedDamages)
        {
            MMEventManager.TriggerEvent(new MMDamageTakenEvent
            {
                AffectedHealth = affectedHealth, Instigator = instigator, CurrentHealth = currentHealth,
                DamageCaused = damageCaused, PreviousHealth = previousHealth, TypedDamages = typedDamages
            });
        }
    }

    public enum MMCameraEventTypes { SetTargetCharacter, SetConfiner, StartFollowing, StopFollowing, RefreshPosition, ResetPriorities, RefreshAutoFocus }

    public struct MMCameraEvent
    {
        public MMCameraEventTypes EventType;
        public Character TargetCharacter;

        public static void Trigger(MMCameraEventTypes eventType, Character targetCharacter = null)
        {
            MMEventManager.TriggerEvent(new MMCameraEvent { EventType = eventType, TargetCharacter = targetCharacter });
        }
    }

    public static class LayerManager
    {
        public static LayerMask GroundLayerMask = 1 << 11;
    }
}
