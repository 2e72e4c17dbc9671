using UnityEngine;

namespace GallaTix.GarsaTo.Controls
{
    /// <summary>
    /// Minimal substitution point for deterministic input tests. Production uses the native Input System backend.
    /// </summary>
    public interface IFuryInputBackend
    {
        /// <summary>
        /// The three query methods share a legacyFallback defaulting to KeyCode.None, so omitting
        /// it names no keyboard key; a caller must pass one explicitly.
        /// </summary>
        bool WasPressed(FuryInputAction action, KeyCode legacyFallback = KeyCode.None);
        bool IsHeld(FuryInputAction action, KeyCode legacyFallback = KeyCode.None);
        bool WasReleased(FuryInputAction action, KeyCode legacyFallback = KeyCode.None);
        bool HasActionSource(FuryInputAction action);
        bool HasActivity { get; }
        Vector2 PointerPosition { get; }
        bool WasPointerPressed(int button = 0);
        bool IsPointerHeld(int button = 0);
        int TouchCount { get; }
        bool TryGetTouch(int index, out FuryTouch touch);
    }
}
