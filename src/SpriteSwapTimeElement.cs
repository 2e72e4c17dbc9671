/*
 * Plays either the day clip or the night clip on each entry's Animator. On Start it picks from the
 * current hour read from a TimeOfDayHandler, and later it follows time-of-day switch events.
 */
using UnityEngine;
using GallaTix.GarsaTo.Handlers;

public class SpriteSwapTimeElement : MonoBehaviour, ITimeOfDayEventElement
{
    [System.Serializable]
    public class AnimatedSpriteEntry
    {
        public Animator animator;
        public AnimationClip dayAnimation;
        public AnimationClip nightAnimation;
    }

    [Header("Entries")]
    [SerializeField] AnimatedSpriteEntry[] entries;

    void Start()
    {
        SyncToCurrentTime();
    }

    void SyncToCurrentTime()
    {
        var handler = FindObjectOfType<TimeOfDayHandler>();
        if (handler == null) return;

        float currentHour = handler.ElapsedTime / 60f;
        // At startup, night is 19:00 up to 06:00, so hour 19.5 or 2 picks the night clip and 12
        // picks the day clip.
        bool isNight = currentHour >= 19f || currentHour < 6f;
        ApplyControllers(isNight);
    }

    public void TimeofDaySwitch(TimeOfDay timeofDay)
    {
        // Events treat Dusk as night as well, so the startup rule and the event rule can disagree
        // at some hours.
        bool isNight = timeofDay == TimeOfDay.Night || timeofDay == TimeOfDay.Dusk;
        ApplyControllers(isNight);
    }

    void ApplyControllers(bool isNight)
    {
        foreach (var entry in entries)
        {
            // Entries without an Animator are skipped, and so is an entry whose clip for the
            // current phase is unassigned.
            if (entry.animator == null) continue;

            var clip = isNight ? entry.nightAnimation : entry.dayAnimation;
            if (clip != null)
            {
                // The clip is played by name, so a state with that name must exist; layer -1 and
                // normalized time 0 restart it from the beginning.
                entry.animator.Play(clip.name, -1, 0f);
            }
        }
    }
}
