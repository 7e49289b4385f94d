/*
 * Names the categories under which debug log messages are filed.
 */
using Il2CppNVLMaker;
using MelonLoader;

namespace BunnyEShopAccess;

public enum LogCategory
{
    ScreenReader,
    State,
    Handler,
    Game
}
