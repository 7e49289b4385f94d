/*
 * Chooses the localization key for a report button from its artwork, index and report frame. The
 * ok artwork means continue only at 3003 on the two result frames or at 7009 on the harvest frame;
 * otherwise it means back, and unknown artwork gives null.
 */
namespace BunnyEShopAccess
{
    internal static class ReportButtonLabelPolicy
    {
        internal static string KeyFor(string artwork, int index, string reportFrame)
        {
            return artwork switch
            {
                "edu_btn_result_detail_a" => "report_details",
                "edu_btn_result_ok_a" when index == 3003 &&
                    (reportFrame == "edu_result_frame" ||
                     reportFrame == "edu_weekly_report_frame") =>
                    "report_continue",
                "edu_btn_result_ok_a" when index == 7009 && reportFrame == "harvest_frame" =>
                    "report_continue",
                "edu_btn_result_return_a" or "edu_btn_result_ok_a" => "event_back",
                _ => null
            };
        }
    }
}
