/*
 * Returns a chat label key only when the image matches that character's name and talked state;
 * e.g. character 2 after talking must show the _已聊过 image, and any mismatch or unknown number
 * gives null.
 */
namespace BunnyEShopAccess {
    /// <summary>Maps native chat-character payloads to stable labels.</summary>
    internal static class ChatLabelPolicy {
        internal static string Key(string image, int character, bool talked) {
            string name = character switch {
                1 => "兔牙",
                2 => "喵爷",
                3 => "奶糖",
                _ => null
            };
            return name == null
                   || image != "dlc_聊天_" + name + (talked ? "_已聊过" : "_默认")
                ? null
                : "chat_character_" + character;
        }
    }
}
