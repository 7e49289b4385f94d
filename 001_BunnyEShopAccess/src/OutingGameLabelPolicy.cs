/*
 * Maps outing shop and lucky-bag card images to localization keys per script file, and maps each
 * key to the script label its card must jump to. File-specific pairs are checked first, then a
 * back image in any file maps to event_back; anything else gives null.
 */
namespace BunnyEShopAccess
{
    internal static class OutingGameLabelPolicy
    {
        /// <summary>
        /// The parameters come as (image, file), but the match tuple is (file, image).
        /// </summary>
        internal static string Key(string image, string file) => (file, image) switch
        {
            ("free_ui_gacha", "dlc_map_九十九连抽_b") => "outing_draw99",
            ("free_ui_gacha", "dlc_map_九百九连抽_b") => "outing_draw990",
            ("free_ui_gacha", "dlc_shoptype_back_a") => "event_back",
            ("free_ui_fudai", "dlc_map_小福袋_b") => "outing_bag_small",
            ("free_ui_fudai", "dlc_map_中福袋 _b") => "outing_bag_middle",
            ("free_ui_fudai", "dlc_map_大福袋_b") => "outing_bag_large",
            (_, "dlc_shoptype_back_a") => "event_back",
            _ => null
        };

        internal static string Target(string key) => key switch
        {
            "outing_draw99" => "*draw99",
            "outing_draw990" => "*draw990",
            "outing_bag_small" => "*luckybag_small",
            "outing_bag_middle" => "*luckybag_middle",
            "outing_bag_large" => "*luckybag_large",
            "event_back" => "*return",
            _ => null
        };
    }
}
