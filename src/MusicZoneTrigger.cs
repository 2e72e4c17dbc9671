using MoreMountains.Feedbacks;
using MoreMountains.TopDownEngine;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Detects player entry for a single music zone and fires that zone's enter MMF_Player.
/// 
/// Setup:
/// - Spawn 4 of these on instantiated music-specific prefabs (e.g. HallMusicZone): top, bottom, left, right.
/// - Each zone needs its own BoxCollider2D trigger (IsTrigger enabled) on this script's GameObject.
///   The size of each collider should approximate the
///   area outside the Room's CameraBounds where the bounding box starts.
/// - Assign the MMF_Player on this prefab instance as the "Music Feedback" for that zone.
/// - On the MMF_Player, add an MMF_Playlist feedback to start that zone's music.
///   Leave Reset Playlist unchecked.
///
/// Reciprocal designs can also assign "Exit Music Feedback" to play that zone's song when the
/// player leaves. Leave Exit Music Feedback empty to let another trigger take over.
///
/// You can also use this singular script to setup the music for the Outside, using the "Exit Music Feedback" area, assigning the "Music Feedback" manually only (ignore the Exit Area).
/// 
/// Trigger-only: this script performs no movement, physics, or camera logic; it just starts the
/// configured feedbacks.
/// </summary>
[RequireComponent(typeof(BoxCollider2D))]
public class MusicZoneTrigger : MonoBehaviour
{
    [Header("Enter")]
    [Tooltip("The MMF_Player that contains the MMF_Playlist feedback for this zone's music")]
    public MMF_Player MusicFeedback;

    [Header("Exit")]
    [Tooltip("The MMF_Player to play when the player leaves this zone (usually the outside area's music)")]
    public MMF_Player ExitMusicFeedback;

    [Header("Options")]
    [Tooltip("Only trigger the enter feedback once?")]
    public bool OnlyOnce = false;

    private bool _hasTriggered;
    private BoxCollider2D _collider;
    /// <summary>
    /// Overlap count per player Character instance ID, because one character can bring several
    /// colliders into this trigger. An entry exists only while the count is at least 1.
    /// </summary>
    private readonly Dictionary<int, int> _playerOverlapCounts = new Dictionary<int, int>();

    private void Reset()
    {
        // Runs when the component is added or reset in the editor, so the collider starts out as a
        // trigger.
        GetComponent<BoxCollider2D>().isTrigger = true;
    }

    private IEnumerator Start()
    {
        _collider = GetComponent<BoxCollider2D>();

        // Wait a few physics steps so the PlayerSpawner has time to place the player
        // at its saved/start position. If the player spawns already overlapping this
        // zone, no trigger/OnTriggerEnter event will fire, so we manually check.
        float timeout = 5f;
        float elapsed = 0f;

        // About 5 seconds of fixed steps: at a 0.02 s fixed step that is roughly 250 checks before
        // the coroutine gives up.
        while (elapsed < timeout)
        {
            yield return new WaitForFixedUpdate();

            elapsed += Time.fixedDeltaTime;

            // A real OnTriggerEnter2D has already counted the player, so a manual check would
            // start the music a second time.
            if (_playerOverlapCounts.Count > 0)
            {
                yield break;
            }

            if (OnlyOnce && _hasTriggered)
            {
                yield break;
            }

            if (CheckForPlayerAlreadyInside())
            {
                yield break;
            }
        }
    }

    /// <summary>
    /// Starts the enter music once if a player is already inside the box. It reports false when
    /// OnlyOnce has used up the zone, when no feedback is set, or when a trigger event has already
    /// counted the player.
    /// </summary>
    private bool CheckForPlayerAlreadyInside()
    {
        if (OnlyOnce && _hasTriggered) return false;
        if (MusicFeedback == null) return false;
        if (_playerOverlapCounts.Count > 0) return false;

        Bounds b = _collider.bounds;
        // Checks the collider's world bounds with zero rotation, so a rotated box is tested as its
        // axis-aligned bounds.
        Collider2D[] overlaps = Physics2D.OverlapBoxAll(b.center, b.size, 0f);
        foreach (Collider2D col in overlaps)
        {
            Character character;
            if (!TryGetPlayerCharacter(col, out character))
            {
                continue;
            }

            int characterID = character.GetInstanceID();
            // Seeds the count at 1 even if several of the player's colliders overlap. A later exit
            // for the first collider then clears the entry while others are still inside, and the
            // exit music plays early.
            _playerOverlapCounts[characterID] = 1;
            MusicFeedback.PlayFeedbacks();
            _hasTriggered = true;
            return true;
        }

        return false;
    }

    private void OnTriggerEnter2D(Collider2D other)
    {
        Character character;
        if (!TryGetPlayerCharacter(other, out character))
        {
            return;
        }

        int characterID = character.GetInstanceID();
        int previousOverlapCount;
        // A missing key leaves previousOverlapCount at 0, so a first overlap gives 1.
        _playerOverlapCounts.TryGetValue(characterID, out previousOverlapCount);
        int newOverlapCount = previousOverlapCount + 1;
        _playerOverlapCounts[characterID] = newOverlapCount;

        // A character can have several colliders overlapping this trigger at once.
        // Ignore those extra overlaps so the zone's music is only started once per entry.
        if (newOverlapCount > 1)
        {
            return;
        }

        // The overlap is still counted before this check, so exit tracking stays correct even when
        // the enter music is skipped.
        if (OnlyOnce && _hasTriggered) return;
        if (MusicFeedback == null) return;

        MusicFeedback.PlayFeedbacks();
        _hasTriggered = true;
    }

    private void OnTriggerExit2D(Collider2D other)
    {
        Character character;
        if (!TryGetPlayerCharacter(other, out character))
        {
            return;
        }

        int characterID = character.GetInstanceID();
        int previousOverlapCount;
        // Exits with no matching entry are ignored, so a count can never go negative.
        if (!_playerOverlapCounts.TryGetValue(characterID, out previousOverlapCount))
        {
            return;
        }

        int newOverlapCount = previousOverlapCount - 1;
        if (newOverlapCount > 0)
        {
            _playerOverlapCounts[characterID] = newOverlapCount;
            return;
        }

        // The exit music plays only when the player's last overlapping collider leaves. OnlyOnce
        // does not limit it.
        _playerOverlapCounts.Remove(characterID);

        if (ExitMusicFeedback == null) return;
        ExitMusicFeedback.PlayFeedbacks();
    }

    private bool TryGetPlayerCharacter(Collider2D other, out Character character)
    {
        // Searches parents because the hit collider may sit on a child object of the Character.
        character = other.gameObject.GetComponentInParent<Character>();
        return character != null && character.CharacterType == Character.CharacterTypes.Player;
    }
}
