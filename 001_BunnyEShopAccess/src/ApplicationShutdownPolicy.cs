namespace BunnyEShopAccess {
    /// <summary>
    /// Decides when speech is released after native shutdown is requested.
    /// </summary>
    internal static class ApplicationShutdownPolicy {
        public enum Signal {
            QuitRequested,
            MelonDeinitializing
        }

        /// <summary>
        /// Returns whether the thin bridge should be released at this stage.
        /// </summary>
        public static bool ShouldShutdownScreenReader(Signal signal) {
            // A quit request alone keeps speech running; the bridge is released only when
            // MelonLoader deinitializes.
            return signal == Signal.MelonDeinitializing;
        }
    }
}
