// Stand-in for the game's UI libraries: TextMeshPro (Il2CppTMPro), EnhancedScroller (Il2CppEnhancedUI)
// and the chart library (Il2CppChartUtil).
using System.Collections.Generic;
using System.Linq;

namespace Il2CppTMPro
{
    public class TMP_Text : UnityEngine.EventSystems.UIBehaviour
    {
        public string text { get; set; } = "";
    }

    public class TextMeshProUGUI : TMP_Text
    {
    }
}

namespace Il2CppEnhancedUI.EnhancedScroller
{
    public class EnhancedScrollerCellView : UnityEngine.MonoBehaviour
    {
        public int dataIndex { get; set; }
    }

    /// <summary>
    /// A scrolled list: one cell view per data row, of which only the rows in the visible window
    /// are active.
    /// </summary>
    public class EnhancedScroller : UnityEngine.MonoBehaviour
    {
        public enum TweenType { immediate }
        public enum LoopJumpDirectionEnum { Closest }

        public List<EnhancedScrollerCellView> Cells { get; } = new();
        public int VisibleCount { get; set; } = 5;
        public int FirstVisible { get; private set; }

        public int NumberOfCells => Cells.Count;

        /// <summary>Null when the row is outside the visible window.</summary>
        public EnhancedScrollerCellView GetCellViewAtDataIndex(int dataIndex) =>
            Cells.FirstOrDefault(c => c && c.dataIndex == dataIndex && c.gameObject.activeSelf);

        public void JumpToDataIndex(int dataIndex, float scrollerOffset, float cellOffset, bool useSpacing,
            TweenType tweenType, float tweenTime, Il2CppSystem.Action jumpComplete,
            LoopJumpDirectionEnum loopJumpDirection)
        {
            FirstVisible = System.Math.Max(0, System.Math.Min(dataIndex, Cells.Count - VisibleCount));
            Refresh();
        }

        /// <summary>The game's side: shows the rows of the visible window.</summary>
        public void Refresh()
        {
            for (int i = 0; i < Cells.Count; i++)
            {
                Cells[i].dataIndex = i;
                Cells[i].gameObject.SetActive(i >= FirstVisible && i < FirstVisible + VisibleCount);
            }
        }
    }
}

namespace Il2CppChartUtil
{
    public class ChartData : UnityEngine.MonoBehaviour
    {
        public Il2CppSystem.Collections.Generic.List<Serie> series { get; } = new();
        public Il2CppSystem.Collections.Generic.List<string> categories { get; } = new();
    }

    public class Serie : Il2CppSystem.Object
    {
        public bool show { get; set; } = true;
        public Il2CppSystem.Collections.Generic.List<SerieData> data { get; } = new();
    }

    public class SerieData : Il2CppSystem.Object
    {
        public bool show { get; set; } = true;
        public float value { get; set; }
    }
}
