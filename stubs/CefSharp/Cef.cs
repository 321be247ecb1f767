// Stand-in for CefSharp (Chromium is not rebuilt): only the start-up and shutdown calls that App makes.
using System.Collections.Generic;

namespace CefSharp
{
    /// <summary>
    /// 浏览器内核日志等级
    /// </summary>
    public enum LogSeverity
    {
        Error
    }

    /// <summary>
    /// 浏览器内核启动设置
    /// </summary>
    public class CefSettings
    {
        public string Locale { get; set; }

        public string AcceptLanguageList { get; set; }

        public string CachePath { get; set; }

        public LogSeverity LogSeverity { get; set; }

        public string LogFile { get; set; }

        public Dictionary<string, string> CefCommandLineArgs { get; } = new Dictionary<string, string>();
    }

    /// <summary>
    /// 全局设置
    /// </summary>
    public static class CefSharpSettings
    {
        public static bool ConcurrentTaskExecution { get; set; }
    }

    /// <summary>
    /// 浏览器内核的启动与关闭
    /// </summary>
    public static class Cef
    {
        public static bool Initialize(CefSettings settings)
        {
            return true;
        }

        public static void Shutdown()
        {
        }
    }
}
