using System;
using LiteDB;

namespace SaaS.BrateZo.WinLocal.Domain
{
    /// <summary>
    /// 待办事项（存于 todos 集合）
    /// </summary>
    public class TodoItem
    {
        /// <summary>主键</summary>
        public string Id { get; set; }

        /// <summary>标题</summary>
        public string Title { get; set; }

        /// <summary>计划时间（单次提醒）</summary>
        public DateTime? ScheduleTime { get; set; }

        /// <summary>Cron表达式（周期提醒）</summary>
        public string CronExpression { get; set; }

        /// <summary>是否启用提醒</summary>
        public bool Enabled { get; set; }

        /// <summary>是否已完成</summary>
        public bool IsCompleted { get; set; }

        /// <summary>最近触发时间</summary>
        public DateTime? LastTriggerTime { get; set; }

        /// <summary>创建时间</summary>
        public DateTime CreateTime { get; set; }

        /// <summary>更新时间</summary>
        public DateTime UpdateTime { get; set; }

        /// <summary>
        /// 临近触发等级（不存库）：0 无需关注，1 一小时内到期，2 已到期或已过期
        /// </summary>
        [BsonIgnore]
        public int NearTriggerLevel
        {
            get
            {
                if (IsCompleted || !ScheduleTime.HasValue)
                {
                    return 0;
                }
                var remaining = ScheduleTime.Value - DateTime.Now;
                if (remaining <= TimeSpan.Zero)
                {
                    return 2;
                }
                // Example: due in 30 minutes gives 1, in 120 minutes gives 0, five minutes ago
                // gives 2. Exactly one hour ahead still gives 1, because the comparison is
                // inclusive.
                return remaining <= TimeSpan.FromHours(1) ? 1 : 0;
            }
        }
    }
}
