// Stand-in for Panuon.UI.Silver: a self-closing notice, a message box over WPF's MessageBox, and a colour helper.
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Panuon.UI.Silver.Core;

namespace Panuon.UI.Silver
{
    /// <summary>
    /// 提示图标
    /// </summary>
    public enum MessageBoxIcon
    {
        Info,
        Success,
        Warning
    }

    /// <summary>
    /// 自动关闭的非模态提示
    /// </summary>
    public static class Notice
    {
        public static void Show(string message, string caption, int seconds, MessageBoxIcon icon)
        {
            var window = new Window
            {
                Title = caption,
                Content = new TextBlock { Text = message, Margin = new Thickness(16), TextWrapping = TextWrapping.Wrap, MaxWidth = 320 },
                SizeToContent = SizeToContent.WidthAndHeight,
                ResizeMode = ResizeMode.NoResize,
                WindowStartupLocation = WindowStartupLocation.CenterScreen,
                ShowActivated = false,
                Topmost = true
            };
            var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(seconds) };
            timer.Tick += (sender, e) =>
            {
                timer.Stop();
                window.Close();
            };
            window.Show();
            timer.Start();
        }
    }

    /// <summary>
    /// 模态确认框
    /// </summary>
    public static class MessageBoxX
    {
        public static MessageBoxResult Show(string message, string caption, Window owner, MessageBoxButton button, MessageBoxXConfigurations configurations = null)
        {
            var image = configurations == null ? MessageBoxImage.None
                : configurations.MessageBoxIcon == MessageBoxIcon.Warning ? MessageBoxImage.Warning : MessageBoxImage.Information;
            // ButtonBrush, OKButton and CancelButton from the configurations are ignored here, so
            // the WPF MessageBox shows its own captions and colours. Panuon.UI.Silver's
            // MessageBoxX uses these settings to style and label its buttons.
            return MessageBox.Show(owner, message, caption, button, image);
        }
    }

    /// <summary>
    /// 颜色扩展
    /// </summary>
    public static class Extension
    {
        public static BrushColor ToColor(this string hex)
        {
            return new BrushColor((Color)ColorConverter.ConvertFromString(hex));
        }
    }

    /// <summary>
    /// 可转换为画刷的颜色
    /// </summary>
    public struct BrushColor
    {
        private readonly Color _color;

        public BrushColor(Color color)
        {
            _color = color;
        }

        public Brush ToBrush()
        {
            return new SolidColorBrush(_color);
        }
    }
}

namespace Panuon.UI.Silver.Core
{
    /// <summary>
    /// 确认框外观设置
    /// </summary>
    public class MessageBoxXConfigurations
    {
        public MessageBoxIcon MessageBoxIcon { get; set; }

        public Brush ButtonBrush { get; set; }

        public string OKButton { get; set; }

        public string CancelButton { get; set; }
    }
}
