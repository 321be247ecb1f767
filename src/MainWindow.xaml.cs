using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using MahApps.Metro.Controls;
using Quartz;
using Quartz.Impl;
using SaaS.BrateZo.WinLocal.Domain;

namespace SaaS.BrateZo.WinLocal
{
    /// <summary>
    /// 主窗口：内嵌浏览器承载网页前端，并负责待办提醒的调度
    /// </summary>
    public partial class MainWindow : MetroWindow
    {
        /// <summary>
        /// Static and with one slot, so every caller of RestartQuartzScheduler waits until the
        /// previous rebuild has finished.
        /// </summary>
        private static readonly SemaphoreSlim SchedulerLock = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Replaced on each rebuild; MainWindow_Closed shuts down whichever scheduler is current at
        /// that moment.
        /// </summary>
        private static IScheduler _scheduler;
        private TodoWindow _todoWindow;

        public MainWindow()
        {
            InitializeComponent();

            // 网页通过 noteBridge 对象调用本地数据服务
            browser.JavascriptObjectRepository.Register("noteBridge", new NoteBridge(), true);
            // AbsoluteUri turns the local path under the program folder into a file URI the
            // browser can load.
            browser.Address = new Uri(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "web", "index.html")).AbsoluteUri;

            this.Loaded += MainWindow_Loaded;
            this.Closed += MainWindow_Closed;
        }

        /// <summary>
        /// 窗口加载完成后压缩历史版本并启动提醒调度
        /// </summary>
        private void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // Runs on the thread pool so the window is not held up, and it overlaps with the
            // scheduler rebuild below.
            Task.Run(() => NoteBridge.RunHistoryCleanup());
            RestartQuartzScheduler();
        }

        /// <summary>
        /// 主窗口关闭时停止提醒调度
        /// </summary>
        private void MainWindow_Closed(object sender, EventArgs e)
        {
            // The null check covers a window closed before a scheduler was ever assigned. The
            // returned task is not awaited.
            _scheduler?.Shutdown();
        }

        /// <summary>
        /// 打开待办窗口（已打开则激活）
        /// </summary>
        private void btnTodo_Click(object sender, RoutedEventArgs e)
        {
            if (_todoWindow != null)
            {
                _todoWindow.Activate();
                return;
            }

            _todoWindow = new TodoWindow();
            _todoWindow.Owner = this;
            // Clearing the field lets the next click create a new window instead of activating a
            // closed one.
            _todoWindow.Closed += (s, args) => _todoWindow = null;
            _todoWindow.Show();
        }

        /// <summary>
        /// 响应再次启动程序的请求：还原并激活窗口
        /// </summary>
        public void ActivateFromExternalRequest()
        {
            // A minimized window is restored first so that the activation below leaves it visible.
            if (WindowState == WindowState.Minimized)
            {
                WindowState = WindowState.Normal;
            }
            Show();
            Activate();
        }

        /// <summary>
        /// 显示待办提醒
        /// </summary>
        public void ShowTodoNotification(string title)
        {
            // The notice closes itself after 10 seconds.
            Panuon.UI.Silver.Notice.Show(title, "待办提醒", 10, Panuon.UI.Silver.MessageBoxIcon.Info);
        }

        /// <summary>
        /// 重建提醒调度：为每个启用且未完成的待办安排 TodoJob
        /// </summary>
        public static async void RestartQuartzScheduler()
        {
            // Restarts are serialized so that two quick edits cannot leave two schedulers running.
            await SchedulerLock.WaitAsync();
            // Being async void, the method returns to its caller at the first await and cannot be
            // awaited, so it catches its own failures.
            try
            {
                // The old scheduler is shut down before a new one is made, so jobs from the last
                // build stop firing.
                if (_scheduler != null)
                {
                    await _scheduler.Shutdown();
                }
                _scheduler = await new StdSchedulerFactory().GetScheduler();

                var todos = DbContext.GetDb().GetCollection<TodoItem>("todos").FindAll()
                    .Where(t => t.Enabled && !t.IsCompleted)
                    .ToList();
                foreach (var todo in todos)
                {
                    ITrigger trigger;
                    try
                    {
                        // A cron expression wins over ScheduleTime when both are set.
                        if (!string.IsNullOrEmpty(todo.CronExpression))
                        {
                            trigger = TriggerBuilder.Create().WithCronSchedule(todo.CronExpression).Build();
                        }
                        else if (todo.ScheduleTime.HasValue && todo.ScheduleTime.Value > DateTime.Now)
                        {
                            // A one-shot time at or before now falls to the continue below and is
                            // not scheduled at all.
                            trigger = TriggerBuilder.Create().StartAt(todo.ScheduleTime.Value).Build();
                        }
                        else
                        {
                            continue;
                        }

                        var job = JobBuilder.Create<TodoJob>()
                            .UsingJobData("TodoId", todo.Id)
                            .UsingJobData("Title", todo.Title)
                            .Build();
                        await _scheduler.ScheduleJob(job, trigger);
                    }
                    catch (Exception ex)
                    {
                        System.Diagnostics.Debug.WriteLine("RestartQuartzScheduler: 跳过待办 " + todo.Id + " " + ex.Message);
                    }
                }

                await _scheduler.Start();
            }
            catch (Exception ex)
            {
                // A failed rebuild is only written to debug output, and no reminders fire until
                // the next successful restart.
                System.Diagnostics.Debug.WriteLine("RestartQuartzScheduler: 启动失败 " + ex.Message);
            }
            finally
            {
                // Released in finally so that a failed rebuild cannot block later ones.
                SchedulerLock.Release();
            }
        }
    }
}
