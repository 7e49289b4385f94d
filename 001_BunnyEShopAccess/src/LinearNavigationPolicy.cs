/*
 * Turns up/down into a step of +1, -1 or 0; left/right are ignored.
 */
namespace BunnyEShopAccess;

internal static class LinearNavigationPolicy
{
    public static int GetOffset(bool up, bool down, bool left, bool right)
    {
        if (up == down)
        {
            return 0;
        }

        return down ? 1 : -1;
    }
}
