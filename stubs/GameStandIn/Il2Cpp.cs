// Stand-in for the game's own classes (Assembly-CSharp, namespace Il2Cpp as Il2CppInterop names it).
using Il2CppTMPro;

namespace Il2Cpp
{
    public class ItemCountWindow : UnityEngine.MonoBehaviour
    {
        public TextMeshProUGUI text_PurchaseCount { get; set; }
        public TextMeshProUGUI text_ItemName { get; set; }
        public TextMeshProUGUI text_Max { get; set; }
        public TextMeshProUGUI text_Ok { get; set; }
        public int PurchaseCount { get; set; }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void ClosePrefab() => Destroy(gameObject);
    }

    public class MarketChartPrefab : UnityEngine.MonoBehaviour
    {
        public ChartTitle _title { get; set; }
    }

    public class ChartTitle : UnityEngine.MonoBehaviour
    {
        public string Text { get; set; } = "";
    }

    public class SalesReportDetailPrefab : UnityEngine.MonoBehaviour
    {
        public ScrollSetting scroll_setting { get; set; }
    }

    public class ScrollSetting : Il2CppSystem.Object
    {
        public Il2CppEnhancedUI.EnhancedScroller.EnhancedScroller scroller { get; set; }
    }

    public class SalesReportButton : Il2CppEnhancedUI.EnhancedScroller.EnhancedScrollerCellView
    {
        public TextMeshProUGUI text_ItemName { get; set; }
        public TextMeshProUGUI text_itemSaleCount { get; set; }
    }
}
