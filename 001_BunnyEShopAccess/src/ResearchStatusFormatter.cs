namespace BunnyEShopAccess
{
    internal static class ResearchStatusFormatter
    {
        /// <summary>
        /// Maps the three hint actions to level indices 2062–2064, with 0 for any other action.
        /// </summary>
        internal static int LevelIndex(string action)
        {
            return action switch
            {
                "edusub1_hint1" => 2062,
                "edusub1_hint2" => 2063,
                "edusub1_hint3" => 2064,
                _ => 0
            };
        }
        internal static string Format(string level, string appliedHint)
        {
            return Loc.Get("research_current_status", level, appliedHint);
        }
    }
}
