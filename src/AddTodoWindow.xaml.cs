using System;
using System.Globalization;
using System.Windows;
using MahApps.Metro.Controls;
using SaaS.BrateZo.WinLocal.Domain;

namespace SaaS.BrateZo.WinLocal
{
    /// <summary>
    /// 新建/编辑待办事项弹窗（支持Cron表达式和单次计划任务）
    /// </summary>
    public partial class AddTodoWindow : MetroWindow
    {
        /// <summary>
        /// 正在编辑的待办项（为空表示新建模式）
        /// </summary>
        private readonly TodoItem _editingItem;

        /// <summary>
        /// 创建的待办对象（保存后填充）
        /// </summary>
        public TodoItem TodoItem { get; private set; }

        /// <summary>
        /// 构造函数 - 新建模式
        /// </summary>
        /// <param name="prefillDate">预设日期</param>
        public AddTodoWindow(DateTime? prefillDate)
        {
            // InitializeComponent must run first, because every named control used below is
            // assigned by it.
            InitializeComponent();
            _editingItem = null;
            this.Title = "新建待办";
            
            // 默认选中定时提醒模式
            rbTimeMode.IsChecked = true;
            rbCronMode.IsChecked = false;

            // 预设时间为预设日期
            dtpScheduleTime.SelectedDateTime = prefillDate;
            dtpScheduleTime.Culture = new CultureInfo("zh-CN");
            
            // An explicit call, so the panels match the chosen mode when construction ends whether
            // or not the Checked handlers already ran; a null prefillDate leaves the picker empty,
            // and saving in time mode then asks for a time.
            UpdateModeVisibility();
        }

        /// <summary>
        /// 构造函数 - 编辑模式
        /// </summary>
        /// <param name="editingItem">待编辑的待办项</param>
        public AddTodoWindow(TodoItem editingItem)
        {
            InitializeComponent();
            // A non-null _editingItem is what btnSave_Click checks to choose between updating this
            // item and creating a new one.
            _editingItem = editingItem;
            this.Title = "编辑待办";
            
            txtTitle.Text = editingItem.Title;
            
            // 判断是Cron任务还是单次任务
            if (!string.IsNullOrEmpty(editingItem.CronExpression))
            {
                // Any non-empty CronExpression selects cron mode, and the date picker is then left
                // unset, so switching to time mode requires picking a time before saving.
                rbCronMode.IsChecked = true;
                rbTimeMode.IsChecked = false;
                txtCronExpression.Text = editingItem.CronExpression;
            }
            else
            {
                rbTimeMode.IsChecked = true;
                rbCronMode.IsChecked = false;
                // ScheduleTime may be null here, which leaves the picker empty.
                dtpScheduleTime.SelectedDateTime = editingItem.ScheduleTime;
            }
            dtpScheduleTime.Culture = new CultureInfo("zh-CN");
            
            UpdateModeVisibility();
        }

        /// <summary>
        /// 更新模式切换后的界面显示
        /// </summary>
        private void UpdateModeVisibility()
        {
            // Checked handlers can fire while InitializeComponent is still building the tree,
            // before these fields are assigned, so that early call does nothing.
            if (panelTimeMode == null || panelCronMode == null || rbTimeMode == null) return;
            
            // IsChecked is a nullable bool, so both false and null show the cron panel.
            if (rbTimeMode.IsChecked == true)
            {
                panelTimeMode.Visibility = Visibility.Visible;
                panelCronMode.Visibility = Visibility.Collapsed;
            }
            else
            {
                panelTimeMode.Visibility = Visibility.Collapsed;
                panelCronMode.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// 定时模式切换事件
        /// </summary>
        private void rbTimeMode_Checked(object sender, RoutedEventArgs e)
        {
            UpdateModeVisibility();
        }

        /// <summary>
        /// Cron模式切换事件
        /// </summary>
        private void rbCronMode_Checked(object sender, RoutedEventArgs e)
        {
            UpdateModeVisibility();
        }

        /// <summary>
        /// 验证Cron表达式格式
        /// </summary>
        private static bool IsValidCronExpression(string expression)
        {
            if (string.IsNullOrWhiteSpace(expression))
                return false;

            // Cron格式验证：5到7个字段，空格分隔
            // 秒 分 时 日 月 周 年
            // * * * * * ? * 格式
            string[] parts = expression.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            // Only the field count is checked, and runs of spaces count as one separator: "0 0 9 *
            // * ?" has 6 fields and passes, while "0 9 * *" has 4 and fails; field contents are
            // not examined.
            if (parts.Length < 5 || parts.Length > 7)
                return false;

            // 简单验证各个字段格式是否合法
            for (int i = 0; i < parts.Length; i++)
            {
                string part = parts[i];
                if (string.IsNullOrEmpty(part))
                    return false;
            }

            return true;
        }

        /// <summary>
        /// 保存按钮点击事件
        /// </summary>
        private void btnSave_Click(object sender, RoutedEventArgs e)
        {
            // 验证标题
            if (string.IsNullOrWhiteSpace(txtTitle.Text))
            {
                Panuon.UI.Silver.Notice.Show("请输入待办标题", "提示", 3, Panuon.UI.Silver.MessageBoxIcon.Warning);
                return;
            }

            // Exactly one of scheduleTime or cronExpression gets a value, so the built item never
            // carries both.
            bool isTimeMode = rbTimeMode.IsChecked == true;
            DateTime? scheduleTime = null;
            string cronExpression = null;

            if (isTimeMode)
            {
                scheduleTime = dtpScheduleTime.SelectedDateTime;
                if (scheduleTime == null)
                {
                    Panuon.UI.Silver.Notice.Show("请选择计划时间", "提示", 3, Panuon.UI.Silver.MessageBoxIcon.Warning);
                    return;
                }
            }
            else
            {
                cronExpression = txtCronExpression.Text.Trim();
                if (string.IsNullOrEmpty(cronExpression))
                {
                    Panuon.UI.Silver.Notice.Show("请输入Cron表达式", "提示", 3, Panuon.UI.Silver.MessageBoxIcon.Warning);
                    return;
                }
                if (!IsValidCronExpression(cronExpression))
                {
                    Panuon.UI.Silver.Notice.Show("无效的Cron表达式格式", "提示", 3, Panuon.UI.Silver.MessageBoxIcon.Warning);
                    return;
                }
            }

            if (_editingItem != null)
            {
                // 编辑模式 - 更新节点
                bool isFutureTimeEdit = scheduleTime != null && scheduleTime.Value > DateTime.Now;
                // The edited item is rebuilt with its Id, CreateTime and LastTriggerTime copied
                // over. In time mode a future time forces Enabled true and IsCompleted false. For
                // example, an item completed yesterday and moved to tomorrow becomes active again,
                // while one moved to an hour ago keeps its old flags. Cron mode always sets
                // Enabled true and IsCompleted false.
                TodoItem = new TodoItem
                {
                    Id = _editingItem.Id,
                    Title = txtTitle.Text,
                    ScheduleTime = scheduleTime,
                    CronExpression = cronExpression,
                    // 定时模式：如果时间是将来 则强制启用，Cron模式始终启用
                    Enabled = isTimeMode ? (isFutureTimeEdit || _editingItem.Enabled) : true,
                    IsCompleted = isTimeMode ? (!isFutureTimeEdit && _editingItem.IsCompleted) : false,
                    LastTriggerTime = _editingItem.LastTriggerTime,
                    CreateTime = _editingItem.CreateTime,
                    UpdateTime = DateTime.Now
                };
            }
            else
            {
                // 新建模式
                TodoItem = new TodoItem
                {
                    Id = Guid.NewGuid().ToString(),
                    Title = txtTitle.Text,
                    ScheduleTime = scheduleTime,
                    CronExpression = cronExpression,
                    Enabled = true,
                    IsCompleted = false,
                    LastTriggerTime = null,
                    CreateTime = DateTime.Now,
                    UpdateTime = DateTime.Now
                };
            }

            DialogResult = true;
            Close();
        }

        /// <summary>
        /// 取消按钮点击事件
        /// </summary>
        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}
