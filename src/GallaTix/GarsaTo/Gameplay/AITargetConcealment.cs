using System.Collections.Generic;
using UnityEngine;

namespace GallaTix.GarsaTo.Gameplay
{
    /// <summary>
    /// Targets hidden from enemy AI, such as the player inside Bruma's mist. Revision changes
    /// whenever the hidden set changes, so AI that caches its target checks again at once.
    /// </summary>
    public static class AITargetConcealment
    {
        private static readonly HashSet<Transform> HiddenRoots = new HashSet<Transform>();

        public static int Revision { get; private set; }

        /// <summary>
        /// Clears what a previous play session left, as domain reload may be disabled.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            HiddenRoots.Clear();
            Revision++;
        }

        public static void SetHidden(Transform root, bool hidden)
        {
            if (root == null)
                return;

            bool changed = hidden ? HiddenRoots.Add(root) : HiddenRoots.Remove(root);
            if (changed)
                Revision++;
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
        /// The target enemies may pursue: null while it is hidden.
        /// </summary>
        public static Transform Resolve(Transform target)
        {
            return IsHidden(target) ? null : target;
        }
    }
}
