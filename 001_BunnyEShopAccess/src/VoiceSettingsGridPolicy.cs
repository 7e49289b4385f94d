using System;

namespace BunnyEShopAccess
{
    /// <summary>Pure bounds and direction rules for the one-row-per-chara gallery.</summary>
    internal static class VoiceSettingsGridPolicy
    {
        /// <summary>Down enters row 0 and Up enters the last row; values remain within bounds.</summary>
        internal static int Vertical(int row, int offset, int count) =>
            count <= 0 ? -1 : row < 0 ? (offset > 0 ? 0 : count - 1)
                : Math.Clamp(row + offset, 0, count - 1);

        /// <summary>Left/Right stay on the current row and never wrap into neighbouring rows.</summary>
        internal static int Horizontal(int column, int offset, int columns) =>
            columns <= 1 ? column : Math.Clamp(column + offset, 0, columns - 1);

        /// <summary>Only the voice page's own arrow-key events are handled here.</summary>
        internal static bool OwnsDirection(string name, string callback, string key) =>
            (name == "joykeydown" || name == "joykeyrepeat") &&
            callback == "*update_key_voice" &&
            (key == "Up" || key == "Down" || key == "Left" || key == "Right");
    }
}
