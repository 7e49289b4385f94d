/*
 * Game-independent decisions for the auto-dialogue toggle: a key is handled only when focused,
 * unmodified and pressed, and Toggle reports the observed mode change.
 */
using System;

namespace BunnyEShopAccess {
    /// <summary>Decides native automatic-dialogue requests and announcements.</summary>
    internal static class AutoDialoguePolicy {
        internal enum Result {
            Enabled,
            Disabled,
            Unchanged
        }

        internal static bool ShouldHandle(
            bool focused,
            bool modified,
            bool pressed
        ) {
            return focused && !modified && pressed;
        }

        internal static Result Toggle(
            Func<bool> readMode,
            Action<bool> setMode
        ) {
            bool before = readMode();
            setMode(!before);
            bool after = readMode();
            // Example: before false and after true gives Enabled; after equal to before gives
            // Unchanged.
            return after == before
                ? Result.Unchanged
                : after ? Result.Enabled : Result.Disabled;
        }
    }
}
