/*
 * Keeps the one pending arena run as process-wide static state: the NPC fills a session with the
 * profile and its origin, Begin stores it and Clear drops it. IsActive needs both a session and a
 * profile.
 */
using UnityEngine;

namespace GallaTix.GarsaTo.Minigames.Roguelike
{
    public sealed class RoguelikeChallengeSession
    {
        public RoguelikeArenaProfile ArenaProfile;
        public string SourceSceneName;
        /// <summary>
        /// Meaningful only when HasReturnPosition is true; otherwise it is left at Vector3.zero.
        /// </summary>
        public Vector3 ReturnPosition;
        public bool HasReturnPosition;
    }

    public static class RoguelikeChallengeRuntime
    {
        public static RoguelikeChallengeSession Current { get; private set; }
        public static bool IsActive => Current != null && Current.ArenaProfile != null;

        public static void Begin(RoguelikeChallengeSession session)
        {
            Current = session;
        }

        public static void Clear()
        {
            Current = null;
        }
    }
}
