/*
 * A control is excluded only when the main root is absent and its index pairs with its expected
 * edubtn_ event. For example, 2003 with edubtn_menu is kept.
 */
namespace BunnyEShopAccess;

internal static class DetachedMainNavigationPolicy
{
    internal static bool Exclude(bool mainRootExists, int index, string enterEvent) =>
        !mainRootExists &&
        ((index is 2003 && enterEvent == "edubtn_item") ||
         (index is 2004 && enterEvent == "edubtn_menu") ||
         (index is 2202 && enterEvent == "edubtn_advertise") ||
         (index is 2203 && enterEvent == "edubtn_sale") ||
         (index is 2204 && enterEvent == "edubtn_service") ||
         (index is 2205 && enterEvent == "edubtn_chat") ||
         (index is 2206 && enterEvent == "edubtn_rest") ||
         (index is 2207 && enterEvent == "edubtn_research") ||
         (index is 2208 && enterEvent == "edubtn_warehouse") ||
         (index is 2209 && enterEvent == "edubtn_news") ||
         (index is 2210 && enterEvent == "edubtn_out") ||
         (index is 2211 && enterEvent == "edubtn_market") ||
         (index is 2216 && enterEvent == "edubtn_save"));
}
