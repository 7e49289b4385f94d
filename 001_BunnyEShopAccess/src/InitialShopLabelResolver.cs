/*
 * Turns one game button into a localized label for one of the initial shop choices. The resolver
 * checks where the button sits in the control tree and reads its click script and image. The
 * policy then matches those strings against four known choices.
 */
using UnityEngine;
using Il2CppNVLMaker;

namespace BunnyEShopAccess;

// Names the pre-progress shop choices from the game's own control tree.
internal static class InitialShopLabelPolicy
{
    internal static bool TryResolve(string frame, string image, string target, string file,
        string command, string expression, out string label)
    {
        // The label is set to empty first, so every false return still leaves a defined out value.
        label = string.Empty;
        // All four script fields must match the jump-to-selected pattern, and any mismatch returns
        // false.
        if (frame != "bgmlist_frame" || target != "*selected" || file != "" || command != "jump")
        {
            return false;
        }
        // Image and expression must match as a pair. For example, dlc_shoptype_2_a with
        // f.init_shop_type=2 gives initial_shop_miaoye, but the same image with any other
        // expression falls to null.
        string key = (image, expression) switch
        {
            ("dlc_shoptype_1_a", "f.init_shop_type=1") => "initial_shop_tuya",
            ("dlc_shoptype_2_a", "f.init_shop_type=2") => "initial_shop_miaoye",
            ("dlc_shoptype_3_a", "f.init_shop_type=3") => "initial_shop_naitang",
            ("dlc_shoptype_4_a", "f.init_shop_type=99") => "initial_shop_custom",
            _ => null,
        };
        if (key is null)
        {
            return false;
        }
        label = Loc.Get(key);
        return true;
    }
}

internal static class InitialShopLabelResolver
{
    internal static bool TryResolve(SerializableControl control, out string label)
    {
        label = string.Empty;
        ButtonControl button = control.TryCast<ButtonControl>();
        // Only buttons whose direct parent has index 3001 qualify, and a button with no parent
        // fails through the null-conditional.
        if (button is null || !button || button.ParentControl?.Index != 3001)
        {
            return false;
        }
        SpriteControl parent = button.ParentControl.TryCast<SpriteControl>();
        if (parent is null || !parent || parent.ParentControl?.Index != 3000)
        {
            return false;
        }
        ScriptArray script = button.OnClick?.TryCast<ScriptArray>();
        // The click script must hold exactly six entries, though only the first four are read
        // below.
        if (script is null || script.Count != 6)
        {
            return false;
        }
        // The image may be absent, and a null image file then falls through the policy's switch.
        SpriteControl image = button.GetDetachedByIndex(10001)?.TryCast<SpriteControl>();
        return InitialShopLabelPolicy.TryResolve(
            parent._file,
            image?._file,
            script[0]?.AsString(),
            script[1]?.AsString(),
            script[2]?.AsString(),
            script[3]?.AsString(),
            out label);
    }
}
