using System.Collections.Generic;
using UnityEngine;

namespace GallaTix.GarsaTo.Gameplay
{
    /// <summary>
    /// Targets hidden from enemy AI, such as the player inside Bruma's mist. Revision changes
    /// whenever the hidden set changes, so AI that caches its target checks again at once.
    /// Hiding a root leaves a stand-in where it stood, which AI pursues instead of it.
    /// </summary>
    public static class AITargetConcealment
    {
        private static readonly HashSet<Transform> HiddenRoots = new HashSet<Transform>();
        // Kept after the root shows again, so AI still holding a stand-in resolves it back to the root.
        private static readonly Dictionary<Transform, Transform> StandIns = new Dictionary<Transform, Transform>();

        public static int Revision { get; private set; }

        /// <summary>
        /// Clears what a previous play session left, as domain reload may be disabled.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            HiddenRoots.Clear();
            StandIns.Clear();
            Revision++;
        }

        public static void SetHidden(Transform root, bool hidden)
        {
            if (root == null)
                return;

            bool changed = hidden ? HiddenRoots.Add(root) : HiddenRoots.Remove(root);
            if (changed)
                Revision++;
            if (changed && hidden)
            {
                if (!StandIns.TryGetValue(root, out Transform standIn) || standIn == null)
                    StandIns[root] = standIn = new GameObject("Concealment point").transform;
                standIn.position = root.position;
            }
        }

        /// <summary>
        /// True for a hidden root and everything under it, such as one of the player's colliders.
        /// </summary>
        public static bool IsHidden(Transform target)
        {
            if (target == null)
                return false;

            foreach (Transform root in HiddenRoots)
            {
                if (root != null && target.IsChildOf(root))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// The target enemies may pursue: while it is hidden, the stand-in where its root was
        /// hidden; given a stand-in, its root again once that root shows.
        /// </summary>
        public static Transform Resolve(Transform target)
        {
            foreach (KeyValuePair<Transform, Transform> pair in StandIns)
            {
                bool hidden = HiddenRoots.Contains(pair.Key);
                if (target != null && target == pair.Value)
                    return hidden ? target : pair.Key;
                if (hidden && target != null && target.IsChildOf(pair.Key))
                    return pair.Value;
            }

            return target;
        }
    }
}
