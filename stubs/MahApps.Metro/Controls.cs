// Stand-in for MahApps.Metro: a plain Window and a date-and-time picker, with the XAML namespace that the windows use.
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://metro.mahapps.com/winfx/xaml/controls", "MahApps.Metro.Controls")]

namespace MahApps.Metro.Controls
{
    /// <summary>
    /// 窗口基类
    /// </summary>
    public class MetroWindow : Window
    {
    }

    /// <summary>
    /// 日期与时间选择控件：左侧选日期，右侧输入时间（HH:mm）
    /// </summary>
    public class DateTimePicker : ContentControl
    {
        private readonly DatePicker _datePicker = new DatePicker();
        private readonly TextBox _timeBox = new TextBox { Width = 60, Margin = new Thickness(8, 0, 0, 0) };
        private CultureInfo _culture = CultureInfo.CurrentCulture;

        /// <summary>
        /// Unlike MahApps.Metro, whose DateTimePicker is a single box that drops down a calendar
        /// and a clock, this stub places a WPF DatePicker beside a plain text box where the time is
        /// typed.
        /// </summary>
        public DateTimePicker()
        {
            var panel = new DockPanel();
            DockPanel.SetDock(_timeBox, Dock.Right);
            panel.Children.Add(_timeBox);
            panel.Children.Add(_datePicker);
            Content = panel;
        }

        /// <summary>
        /// 选中的日期和时间；未选日期或时间无法识别时为空
        /// </summary>
        public DateTime? SelectedDateTime
        {
            get
            {
                TimeSpan time;
                if (_datePicker.SelectedDate == null || !TimeSpan.TryParseExact(_timeBox.Text.Trim(), @"h\:mm", _culture, out time))
                {
                    return null;
                }
                return _datePicker.SelectedDate.Value.Date + time;
            }
            set
            {
                _datePicker.SelectedDate = value?.Date;
                _timeBox.Text = value.HasValue ? value.Value.ToString("HH:mm") : string.Empty;
            }
        }

        public CultureInfo Culture
        {
            get { return _culture; }
            set
            {
                _culture = value;
                Language = XmlLanguage.GetLanguage(value.IetfLanguageTag);
            }
        }
    }
}
