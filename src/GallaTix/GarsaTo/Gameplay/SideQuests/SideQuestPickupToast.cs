using UnityEngine;

namespace GallaTix.GarsaTo.Gameplay.SideQuests
{
    /// <summary>
    /// The one presentation point for side-quest pickup/progress notifications.
    /// Routes through the ConversationRuntimeGuard manual subtitle API and hides
    /// the subtitle again after the given time.
    /// </summary>
    public sealed class SideQuestPickupToast : MonoBehaviour
    {
        static SideQuestPickupToast _host;
        float _hideAt;

        public static bool Show(string speaker, Sprite portrait, string text, float seconds)
        {
            // False means nothing was shown: empty text, no guard, or the guard refused.
            if (string.IsNullOrEmpty(text) || !ConversationRuntimeGuard.HasInstance) return false;
            if (_host == null)
            {
                // HideFlags.HideAndDontSave: a hierarchy-less object so scene
                // unload cannot destroy the host while the subtitle still points at it.
                _host = new GameObject("SideQuestPickupToast") {hideFlags = HideFlags.HideAndDontSave}
                    .AddComponent<SideQuestPickupToast>();
            }
            if (!ConversationRuntimeGuard.Instance.TryShowManualSubtitle(
                _host, nameof(SideQuestPickupToast), speaker, portrait, text)) return false;
            // Shown for at least one second; unscaled time keeps the timer running while the game
            // is paused.
            _host._hideAt = Time.unscaledTime + Mathf.Max(1f, seconds);
            return true;
        }

        void Update()
        {
            // Zero means no pending hide.
            if (_hideAt <= 0f || Time.unscaledTime < _hideAt) return;
            _hideAt = 0f;
            Hide();
        }

        void Hide()
        {
            // Hides only if this host still owns the subtitle, so it never removes one shown later
            // by someone else.
            if (ConversationRuntimeGuard.HasInstance
                && ConversationRuntimeGuard.Instance.IsCurrentManualSubtitleOwner(this))
                ConversationRuntimeGuard.Instance.HideManualSubtitle(this);
        }

        void OnDisable() => Hide();

        void OnDestroy()
        {
            // Cleared so the next Show creates a new host instead of using a destroyed one.
            if (_host == this) _host = null;
        }
    }
}
