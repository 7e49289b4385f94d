namespace BunnyEShopAccess {
    /// <summary>
    /// Selects the most appropriate label for native shop controls.
    /// </summary>
    public static class ControlLabelSelector {
        /// <summary>
        /// Resolves the preferred label for a native control.
        /// </summary>
        /// <param name="clickEvent">Native click-event key.</param>
        /// <param name="enterEvent">Native hover-event key.</param>
        /// <param name="navigationId">Native focusable-sprite identifier.</param>
        /// <param name="label">Resolved base label.</param>
        /// <param name="source">Diagnostic source description.</param>
        /// <returns><see langword="true"/> when a semantic label was found.</returns>
        public static bool TryResolve(
            string clickEvent,
            string enterEvent,
            int navigationId,
            out string label,
            out string source
        ) {
            // The click event takes precedence over the hover event, which takes precedence over
            // the navigation id. Null or empty event keys are skipped.
            if (!string.IsNullOrEmpty(clickEvent)
                && Loc.TryGetEventLabel(clickEvent, out label)) {
                source = clickEvent;
                return true;
            }

            if (!string.IsNullOrEmpty(enterEvent)
                && Loc.TryGetEventLabel(enterEvent, out label)) {
                source = enterEvent;
                return true;
            }

            if (Loc.TryGetNavigationLabel(navigationId, out label)) {
                source = "navigation:" + navigationId;
                return true;
            }

            // On failure the source lists both event keys for the log. A null key concatenates as
            // empty text.
            label = string.Empty;
            source = "click:" + clickEvent + ";enter:" + enterEvent;
            return false;
        }
    }
}
