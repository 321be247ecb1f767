// Stand-in for CefSharp.Wpf (Chromium is not rebuilt): a plain control that shows its address and keeps the objects bound for the page.
using System.Collections.Generic;
using System.Windows.Controls;

namespace CefSharp.Wpf
{
    /// <summary>
    /// 内嵌浏览器控件
    /// </summary>
    public class ChromiumWebBrowser : ContentControl
    {
        private string _address;

        public string Address
        {
            get { return _address; }
            set
            {
                _address = value;
                Content = new TextBlock { Text = value, TextWrapping = System.Windows.TextWrapping.Wrap };
            }
        }

        public JavascriptObjectRepository JavascriptObjectRepository { get; } = new JavascriptObjectRepository();
    }

    /// <summary>
    /// 供网页调用的 .NET 对象登记表
    /// </summary>
    public class JavascriptObjectRepository
    {
        private readonly Dictionary<string, object> _objects = new Dictionary<string, object>();

        public void Register(string name, object objectToBind, bool isAsync)
        {
            _objects[name] = objectToBind;
        }
    }
}
