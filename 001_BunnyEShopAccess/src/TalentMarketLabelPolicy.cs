/*
 * Maps the game's artwork image names to localization keys. ArtworkKey uses the image alone.
 * ActionKey also requires an empty file and expression, a "jump" kind, and the jump target paired
 * with that image. Any other combination yields null.
 */
namespace BunnyEShopAccess;

internal static class TalentMarketLabelPolicy
{
    internal static string? ArtworkKey(string image)
        => image switch
        {
            "dlc_map_紧急处理售后_b" => "talent_urgent",
            "dlc_map_长期售后外包_b" => "talent_outsource",
            "dlc_shoptype_back_a" => "event_back",
            _ => null
        };

    internal static string? ActionKey(string image, string target, string file, string kind, string expression)
        => file == "" && kind == "jump" && expression == "" ? (image, target) switch
        {
            ("dlc_map_紧急处理售后_b", "*deal") => "talent_urgent",
            ("dlc_map_长期售后外包_b", "*outsourcing") => "talent_outsource",
            ("dlc_shoptype_back_a", "*return") => "event_back",
            _ => null
        } : null;
}
