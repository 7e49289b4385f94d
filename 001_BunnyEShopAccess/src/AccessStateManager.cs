namespace BunnyEShopAccess {
    /// <summary>
    /// Tracks the broad accessibility state of the native game shell.
    /// </summary>
    public static class AccessStateManager {
        /// <summary>
        /// Gets the current controller state.
        /// </summary>
        public static State Current { get; private set; } = State.WaitingForGame;

        /// <summary>
        /// Records a state transition and writes it to the diagnostic log.
        /// </summary>
        /// <param name="state">The new state.</param>
        public static void Set(State state) {
            // Setting the state it already has does nothing, so the log records only real
            // transitions.
            if (Current == state) {
                return;
            }

            // The previous value is captured before assignment so the log line reads old -> new.
            State previous = Current;
            Current = state;
            DebugLogger.Log(LogCategory.State, $"{previous} -> {state}");
        }

        /// <summary>
        /// Returns the controller to its initial startup state.
        /// </summary>
        public static void Reset() {
            // Reset goes through Set, so it logs only when the state was not already
            // WaitingForGame.
            Set(State.WaitingForGame);
        }

        /// <summary>
        /// Accessibility states used by the static controller.
        /// </summary>
        public enum State {
            /// <summary>
            /// The game shell has not yet been discovered.
            /// </summary>
            WaitingForGame,

            /// <summary>
            /// The game was found, but no native control currently has focus.
            /// </summary>
            ReadyWithoutFocus,

            /// <summary>
            /// A native control currently has accessible focus.
            /// </summary>
            Navigating
        }
    }
}
