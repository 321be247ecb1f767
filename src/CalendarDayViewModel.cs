/*
 * Holds the display state of one calendar day cell. A caller sets the date flags and then calls
 * UpdateVisualState, which derives font weight and colors from them. The file also provides an
 * extension that moves a date back to the first day of its week, for any chosen starting weekday.
 */
using System;
using System.Windows;
using System.Windows.Media;

namespace SaaS.BrateZo.WinLocal
{
    /// <summary>
    /// 日历日期格子视图模型，对应 HTML 中每个日期单元格
    /// </summary>
    public class CalendarDayViewModel
    {
        /// <summary>日期</summary>
        public DateTime Date { get; set; }

        /// <summary>日期数字文本</summary>
        public string DayNumber { get; set; }

        /// <summary>是否在当月</summary>
        public bool IsInMonth { get; set; }

        /// <summary>是否为今天</summary>
        public bool IsToday { get; set; }

        /// <summary>是否被选中</summary>
        public bool IsSelected { get; set; }

        /// <summary>该日待办数量</summary>
        public int TodoCount { get; set; }

        /// <summary>日期文字字重</summary>
        public FontWeight FontWeight { get; set; } = FontWeights.Normal;

        /// <summary>日期文字颜色</summary>
        public Brush ForegroundColor { get; set; } = Brushes.Black;

        /// <summary>单元格背景色</summary>
        public Brush BackgroundColor { get; set; } = Brushes.Transparent;

        /// <summary>
        /// 根据当前状态更新视觉属性
        /// </summary>
        public void UpdateVisualState()
        {
            // Call this after setting IsSelected, IsToday and IsInMonth, since the properties
            // raise no change events. The checks run in priority order, so a selected day that is
            // also today gets the selected style.
            if (IsSelected)
            {
                FontWeight = FontWeights.Bold;
                ForegroundColor = Brushes.White;
                BackgroundColor = new SolidColorBrush(Color.FromRgb(0, 122, 255));
            }
            else if (IsToday)
            {
                FontWeight = FontWeights.SemiBold;
                ForegroundColor = new SolidColorBrush(Color.FromRgb(0, 122, 255));
                BackgroundColor = Brushes.Transparent;
            }
            else if (!IsInMonth)
            {
                FontWeight = FontWeights.Normal;
                ForegroundColor = new SolidColorBrush(Color.FromRgb(174, 174, 178));
                BackgroundColor = Brushes.Transparent;
            }
            else
            {
                FontWeight = FontWeights.Normal;
                ForegroundColor = new SolidColorBrush(Color.FromRgb(28, 28, 30));
                BackgroundColor = Brushes.Transparent;
            }
        }
    }

    /// <summary>
    /// 日期扩展方法
    /// </summary>
    public static class DateTimeExtensions
    {
        /// <summary>
        /// 获取指定周起始日
        /// </summary>
        public static DateTime StartOfWeek(this DateTime dt, DayOfWeek startOfWeek)
        {
            // The added 7 keeps the operand non-negative, because C# % keeps the sign of the left
            // side. For Wednesday with a Monday start, (7+2)%7=2, which gives two days back. For
            // Sunday with a Monday start, (7-1)%7=6, which gives six days back.
            int diff = (7 + (dt.DayOfWeek - startOfWeek)) % 7;
            // .Date drops the time of day, so the result is midnight of the week's first day.
            return dt.AddDays(-1 * diff).Date;
        }
    }
}
