/*
 * Keeps one copy of the app running, starts CEF and shows the main window. A named mutex marks the
 * first instance. Later launches set a named auto-reset event and quit, and the first instance's
 * pool thread turns each signal into an activation on the UI thread. A request that comes in
 * before the main window is assigned is held in a flag and replayed after Show. OnExit undoes this
 * in reverse: bridge, CEF, event, mutex.
 */
using System;
using System.IO;
using System.Threading;
using System.Windows;
using CefSharp;
using CefSharp.Wpf;

namespace SaaS.BrateZo.WinLocal
{
    public partial class App : Application
    {
        private const string MutexName = "SaaS.BrateZo.WinLocal.SingleInstance";
        private const string ActivateEventName = "SaaS.BrateZo.WinLocal.SingleInstance.Activate";

        /// <summary>
        /// Created by every launch, but ReleaseMutex is only valid when _ownsMutex says this
        /// process acquired it.
        /// </summary>
        private Mutex _singleInstanceMutex;
        private bool _ownsMutex;
        private EventWaitHandle _activateEvent;
        /// <summary>
        /// Set on the UI thread inside Dispatcher.Invoke and read again in OnStartup once the
        /// window has been shown.
        /// </summary>
        private volatile bool _activatePending;

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            // Runs before the handlers and CEF, so a second launch only signals the first instance
            // and leaves.
            if (!EnsureSingleInstance())
            {
                // Shutdown still runs OnExit; with _ownsMutex false and no event, it only disposes
                // the mutex handle.
                Shutdown();
                return;
            }

            // 全局异常捕获
            SetupExceptionHandlers();

            try
            {
                // 初始化 CEF
                InitializeCef();
            }
            catch (Exception ex)
            {
                // A CEF failure is fatal: it is logged, reported and the app shuts down without
                // creating a window.
                LogError(ex);
                MessageBox.Show(
                    "浏览器组件初始化失败：" + ex.Message + Environment.NewLine + "详细信息已写入 logs/error.log",
                    "笔记",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
                Shutdown();
                return;
            }

            var mainWindow = new MainWindow();
            MainWindow = mainWindow;
            mainWindow.Show();

            // Replays an activation that arrived while the main window was not yet assigned.
            if (_activatePending)
            {
                _activatePending = false;
                mainWindow.ActivateFromExternalRequest();
            }
        }

        protected override void OnExit(ExitEventArgs e)
        {
            // Each step has its own try, so one failing teardown does not skip the rest.
            try { NoteBridge.Shutdown(); } catch { }
            try { Cef.Shutdown(); } catch { }
            try
            {
                if (_activateEvent != null)
                {
                    // Wakes the blocked waiter; on its next pass it finds the field null or the
                    // handle disposed and returns.
                    _activateEvent.Set();
                    _activateEvent.Dispose();
                    _activateEvent = null;
                }
            }
            catch { }
            try
            {
                if (_singleInstanceMutex != null)
                {
                    if (_ownsMutex)
                    {
                        _singleInstanceMutex.ReleaseMutex();
                    }
                    _singleInstanceMutex.Dispose();
                    _singleInstanceMutex = null;
                }
            }
            catch { }
            base.OnExit(e);
        }

        private bool EnsureSingleInstance()
        {
            // Requests initial ownership; created is false when another process already made the
            // mutex, and then it is not owned.
            _singleInstanceMutex = new Mutex(true, MutexName, out bool created);
            _ownsMutex = created;

            if (created)
            {
                // The event is created only after the mutex, so a racing second instance may not
                // find it yet.
                _activateEvent = new EventWaitHandle(
                    initialState: false,
                    mode: EventResetMode.AutoReset,
                    name: ActivateEventName);
                ThreadPool.QueueUserWorkItem(WaitForActivateRequest);
                return true;
            }

            SignalRunningInstance();
            return false;
        }

        private static void SignalRunningInstance()
        {
            // Five tries 200 ms apart give the first instance about one second to create the
            // event; if all fail, this launch still exits without signalling.
            for (var i = 0; i < 5; i++)
            {
                try
                {
                    using (var existing = EventWaitHandle.OpenExisting(ActivateEventName))
                    {
                        existing.Set();
                        return;
                    }
                }
                catch
                {
                    Thread.Sleep(200);
                }
            }
        }

        private void WaitForActivateRequest(object state)
        {
            while (true)
            {
                try
                {
                    // Copies the field once, so a concurrent null assignment in OnExit cannot
                    // happen between the check and WaitOne.
                    var handle = _activateEvent;
                    if (handle == null || !handle.WaitOne())
                    {
                        return;
                    }
                }
                catch
                {
                    return;
                }

                try
                {
                    // Auto-reset means each Set wakes exactly one pass of this loop. Invoke moves
                    // the activation onto the UI thread, and errors from a closing dispatcher are
                    // swallowed.
                    Dispatcher.Invoke(() =>
                    {
                        if (!(MainWindow is MainWindow mainWindow))
                        {
                            _activatePending = true;
                            return;
                        }

                        mainWindow.ActivateFromExternalRequest();
                    });
                }
                catch
                {
                }
            }
        }

        private void SetupExceptionHandlers()
        {
            // WPF 未捕获异常
            DispatcherUnhandledException += (sender, args) =>
            {
                LogError(args.Exception);
                MessageBox.Show(
                    "程序发生异常：" + args.Exception.Message + Environment.NewLine + "详细信息已写入 logs/error.log",
                    "笔记",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                // Marking it handled keeps the app running after the warning.
                args.Handled = true;
            };

            // AppDomain 未捕获异常
            AppDomain.CurrentDomain.UnhandledException += (sender, args) =>
            {
                // Only logs; a non-Exception object becomes null and LogError ignores it.
                LogError(args.ExceptionObject as Exception);
            };
        }

        private static readonly object LogLock = new object();

        private static void LogError(Exception ex)
        {
            if (ex == null) return;
            try
            {
                var logDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "logs");
                Directory.CreateDirectory(logDir);
                // Serializes appends coming from the UI thread, pool threads and the AppDomain
                // handler.
                lock (LogLock)
                {
                    var logFile = Path.Combine(logDir, "error.log");
                    File.AppendAllText(logFile,
                        "[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "] " + ex + Environment.NewLine + Environment.NewLine);
                }
            }
            catch
            {
                // 日志写入失败时静默忽略，避免影响主流程
            }
        }

        private static void InitializeCef()
        {
            var appPath = AppDomain.CurrentDomain.BaseDirectory;
            var logsDir = Path.Combine(appPath, "logs");
            // Created up front because LogFile below points into this folder.
            Directory.CreateDirectory(logsDir);

            var settings = new CefSettings
            {
                // 设置中文 Locale
                Locale = "zh-CN",
                AcceptLanguageList = "zh-CN,zh",

                // 设置缓存目录
                CachePath = Path.Combine(appPath, "Cache"),

                // 设置日志等级与日志输出位置
                LogSeverity = LogSeverity.Error,
                LogFile = Path.Combine(logsDir, "cef.log")
            };

            // 禁用 GPU 加速以避免某些环境问题
            settings.CefCommandLineArgs.Add("disable-gpu", "1");
            // 禁用拼写检查，避免触发 IDR_SPELLCHECK_DICT 资源缺失问题
            settings.CefCommandLineArgs.Add("disable-spell-checking", "1");
            // Together with the two switches above, this turns off spell checking.
            settings.CefCommandLineArgs.Add("disable-features", "SpellCheck");

            // 启用多线程执行
            CefSharpSettings.ConcurrentTaskExecution = true;

            // 执行初始化
            Cef.Initialize(settings);
        }
    }
}
