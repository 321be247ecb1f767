using System;
using System.Threading.Tasks;
using LiteDB;
using Quartz;
using SaaS.BrateZo.WinLocal.Domain;
namespace SaaS.BrateZo.WinLocal
{
    /// <summary>
    /// Quartz 定时任务 - 触发待办提醒
    /// </summary>
    public class TodoJob : IJob
    {
        /// <summary>
        /// 任务执行入口 - 更新待办状态并显示提醒
        /// </summary>
        public Task Execute(IJobExecutionContext context)
        {
            try
            {
                // MergedJobDataMap combines job and trigger data, and a trigger value overrides a
                // job value with the same key.
                var todoId = context.MergedJobDataMap.GetString("TodoId");
                var title = context.MergedJobDataMap.GetString("Title");
                // Without an id there is nothing to update or announce.
                if (string.IsNullOrEmpty(todoId)) return Task.CompletedTask;

                // 更新数据库状态
                var col = DbContext.GetDb().GetCollection<TodoItem>("todos");
                var todo = col.Query().Where(p => p.Id == todoId).FirstOrDefault();
                if (todo == null)
                {
                    System.Diagnostics.Debug.WriteLine("TodoJob: 待办不存在，Id=" + todoId);
                    return Task.CompletedTask;
                }

                bool isCronJob = !string.IsNullOrEmpty(todo.CronExpression);
                // The stored document is replaced by Id with a rebuilt object. One-off items
                // become completed, while cron items keep IsCompleted and Enabled and only get new
                // trigger and update times.
                col.Update(new TodoItem
                {
                    Id = todo.Id,
                    Title = todo.Title,
                    ScheduleTime = todo.ScheduleTime,
                    CronExpression = todo.CronExpression,
                    Enabled = todo.Enabled,
                    // Cron定时任务保持原完成状态，不标记为已完成
                    IsCompleted = isCronJob ? todo.IsCompleted : true,
                    LastTriggerTime = DateTime.Now,
                    CreateTime = todo.CreateTime,
                    UpdateTime = DateTime.Now
                });

                // 通过主窗口显示待办提醒
                var app = System.Windows.Application.Current;
                // With no WPF Application there is no window to notify, though the database update
                // has already happened.
                if (app == null) return Task.CompletedTask;
                // The job runs off the UI thread, so window access goes through the Dispatcher;
                // InvokeAsync is not awaited, so Execute returns before the notification appears.
                app.Dispatcher.InvokeAsync(() => {
                    if (app.MainWindow is MainWindow mainWindow)
                    {
                        // The title from the job data is preferred, and the stored title is used
                        // when that value is null.
                        mainWindow.ShowTodoNotification(title ?? todo.Title);
                    }
                });
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine("TodoJob: 执行失败 " + ex.Message);
            }
            return Task.CompletedTask;
        }
    }
}
