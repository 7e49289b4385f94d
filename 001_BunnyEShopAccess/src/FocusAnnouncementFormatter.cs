/*
 * Wraps a label in the localized focus_item announcement.
 */
namespace BunnyEShopAccess;

internal static class FocusAnnouncementFormatter
{
	public static string Format(string label) => Loc.Get("focus_item", label);
}
