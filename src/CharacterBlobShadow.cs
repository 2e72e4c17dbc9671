/*
 * Fades a blob shadow's alpha when time-of-day and player-room events arrive. In day the target is
 * dayAlpha and at night it is nightAlpha. While the player is on a room the target is half of
 * dayAlpha, whatever the time. The component runs in the editor as well, so event subscriptions
 * are made only in play mode.
 */
using MoreMountains.Tools;
using UnityEngine;

[ExecuteAlways]
public class CharacterBlobShadow : BlobShadow, MMEventListener<TimeOfDayEvent>, MMEventListener<PlayerOnRoomEvent>
{
    [Header("Day/Night Settings")]
    [SerializeField] protected float dayAlpha = 0.35f;
    [SerializeField] protected float nightAlpha = 0.05f;
    [SerializeField] protected float fadeDuration = 1.5f;

    protected bool _isDay = true;
    protected bool _onRoom = false;

    protected override void Awake()
    {
        // Assigned before base.Awake so the starting alpha is the day value when base
        // initialization runs.
        shadowAlpha = dayAlpha;
        base.Awake();
    }

    public void OnMMEvent(TimeOfDayEvent eventType)
    {
        _isDay = eventType.EventType == TimeOfDay.Day;
        FadeShadow();
    }
    
    public void OnMMEvent(PlayerOnRoomEvent eventType)
    {
        _onRoom = eventType.playerOnRoom;
        FadeShadow();
    }

    protected virtual void FadeShadow()
    {
        if (_shadowRenderer == null) return;
        
        float target;
        // The room check comes first and wins over time of day. With dayAlpha 0.35 the target is
        // 0.175, even at night.
        if (_onRoom)
        {
            target = dayAlpha*0.5f;
        }else if (_isDay)
        {
            target = dayAlpha;
        }
        else
        {
            target = nightAlpha;
        }

        // Each tween starts from the renderer's current alpha, so an event mid-fade continues from
        // wherever the shadow is. Only alpha is tweened; RGB comes from shadowColor.
        LeanTween.value(_shadowObject, _shadowRenderer.color.a, target, fadeDuration)
            .setOnUpdate(val =>
            {
                // The renderer may be destroyed while a tween is still running, so it is checked
                // on every update.
                if (_shadowRenderer != null)
                    _shadowRenderer.color = new Color(shadowColor.r, shadowColor.g, shadowColor.b, val);
            });
    }

    protected override void OnEnable()
    {
        base.OnEnable();
        // Subscriptions happen only in play mode because ExecuteAlways also calls this in the
        // editor.
        if (Application.isPlaying)
        {
            this.MMEventStartListening<TimeOfDayEvent>();
            this.MMEventStartListening<PlayerOnRoomEvent>();
        }
    }

    protected override void OnDisable()
    {
        if (Application.isPlaying)
        {
            this.MMEventStopListening<TimeOfDayEvent>();
            this.MMEventStopListening<PlayerOnRoomEvent>();
        }
        base.OnDisable();
    }
}
