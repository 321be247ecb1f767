using MahApps.Metro.Controls;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Quartz;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls.Primitives;
using SaaS.BrateZo.WinLocal.Domain;
using System.Globalization;

namespace SaaS.BrateZo.WinLocal
{
    /// <summary>
    /// TodoWindow.xaml 的交互逻辑
    /// </summary>
    public partial class TodoWindow : MetroWindow
    {
        /// <summary>
        /// Any value other than "completed", "active" or "overdue" falls through to the final else
        /// in RefreshTodos, which shows every item.
        /// </summary>
        private string _currentFilter = "all"; // 当前筛选条件: all, active, completed, overdue
        private DispatcherTimer _refreshTimer; // 用于定时刷新的计时器
        /// <summary>
        /// Always the first day of a month; the navigation code relies on this so that AddMonths
        /// never shifts the day.
        /// </summary>
        private DateTime _currentMonth; // 当前显示的月份
        /// <summary>
        /// Null means no date filter: the list shows items from all dates, and UpdateDateInfo
        /// collapses the date panel and the Show All button.
        /// </summary>
        private DateTime? _selectedDate; // 当前选中的日期
        /// <summary>
        /// RefreshTodos, LoadCalendar, UpdateDateInfo and rbFilter_Checked all return early while
        /// this is false, so handlers called before the constructor sets it do nothing.
        /// </summary>
        private bool _isInitialized = false; // 是否已初始化

        public TodoWindow()
        {
            // The flag must be set after InitializeComponent and before InitTodos; otherwise the
            // first refresh would be skipped. InitTodos runs with no date selected, and the
            // SelectDate call at the end refreshes again, so the window opens filtered to today.
            InitializeComponent();
            
            // 初始化当前月份
            _currentMonth = new DateTime(DateTime.Now.Year, DateTime.Now.Month, 1);

            // 标记已初始化
            _isInitialized = true;

            // 立即刷新待办列表
            InitTodos();

            // 初始化定时刷新器
            InitRefreshTimer();

            // 窗口加载完成后启动定时刷新
            this.Loaded += TodoWindow_Loaded;

            // 窗口关闭时停止定时刷新
            this.Closing += TodoWindow_Closing;

            // 初始化日历和待办列表
            LoadCalendar();
            SelectDate(DateTime.Today);
        }

        /// <summary>
        /// 初始化定时刷新器
        /// </summary>
        private void InitRefreshTimer()
        {
            _refreshTimer = new DispatcherTimer();
            _refreshTimer.Interval = TimeSpan.FromMinutes(1); // 每隔1分钟刷新一次
            _refreshTimer.Tick += RefreshTimer_Tick;
        }

        /// <summary>
        /// 窗口加载完成后启动定时刷新
        /// </summary>
        private void TodoWindow_Loaded(object sender, RoutedEventArgs e)
        {
            _refreshTimer.Start();
        }

        /// <summary>
        /// 窗口关闭时停止定时刷新
        /// </summary>
        private void TodoWindow_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // 停止并释放定时器资源
            if (_refreshTimer != null)
            {
                // Stopping the timer on Closing means no tick can call RefreshTodos after the
                // window has begun to close.
                _refreshTimer.Stop();
                _refreshTimer = null;
            }
        }

        /// <summary>
        /// 定时刷新待办列表
        /// </summary>
        private void RefreshTimer_Tick(object sender, EventArgs e)
        {
            var todos = gridTodos.ItemsSource as List<TodoItem>;
            // Reloading only when an item has a NearTriggerLevel above zero keeps an idle list
            // from being re-read from the store every minute.
            if (todos != null && todos.Any(t => t.NearTriggerLevel > 0))
            {
                RefreshTodos();
            }
        }

        /// <summary>
        /// 加载日历
        /// </summary>
        private void LoadCalendar()
        {
            // This guards against calls before construction finishes or before the named XAML
            // elements exist.
            if (!_isInitialized || lbMonthYear == null || calendarItems == null)
                return;

            // 更新月份标题
            lbMonthYear.Text = $"{_currentMonth.Year}年 {_currentMonth.Month}月";

            // 获取当前月份的待办事项
            var allTodos = GetAllTodos();

            // 按日期分组统计
            var todosByDate = allTodos
                .Where(t => t.ScheduleTime.HasValue)
                .GroupBy(t => t.ScheduleTime.Value.Date)
                .ToDictionary(g => g.Key, g => g.Count());

            // 计算日历应该显示的起始日期（上月末尾的几天）
            var startDate = _currentMonth.StartOfWeek(DayOfWeek.Sunday);

            // 生成42天（6周）的日历数据
            var calendarDays = new List<CalendarDayViewModel>();
            // The grid has 42 cells (6 rows of 7 days), which covers any month. For example, a
            // 31-day month whose first day is a Saturday needs 6 leading days plus 31, which is 37
            // cells and more than five rows of 35.
            for (int i = 0; i < 42; i++)
            {
                var date = startDate.AddDays(i);
                var dayModel = new CalendarDayViewModel
                {
                    Date = date,
                    DayNumber = date.Day.ToString(),
                    IsInMonth = date.Month == _currentMonth.Month,
                    IsToday = date.Date == DateTime.Today,
                    TodoCount = todosByDate.ContainsKey(date.Date) ? todosByDate[date.Date] : 0
                };

                // 设置视觉状态
                dayModel.UpdateVisualState();
                // UpdateVisualState runs before selection is applied. The selection loop below
                // runs it again for any cell whose IsSelected changes.
                calendarDays.Add(dayModel);
            }

            // 绑定数据源
            calendarItems.ItemsSource = calendarDays;

            // 如果之前有选中的日期，重新选中
            if (_selectedDate.HasValue)
            {
                // When _selectedDate is null, this loop is skipped and every new cell keeps its
                // default IsSelected.
                foreach (var day in calendarDays)
                {
                    day.IsSelected = day.Date.Date == _selectedDate.Value.Date;
                    day.UpdateVisualState();
                }
            }
        }

        /// <summary>
        /// 选中指定日期
        /// </summary>
        /// <param name="date">日期</param>
        private void SelectDate(DateTime date)
        {
            // Only the date part is kept, so comparisons elsewhere match whole days, whatever the
            // time of day passed in.
            _selectedDate = date.Date;
            // RefreshTodos ends by reloading the calendar and the date panel, which is what applies
            // the new selection.
            RefreshTodos();
        }

        /// <summary>
        /// 更新日期信息面板
        /// </summary>
        private void UpdateDateInfo()
        {
            if (!_isInitialized || lbSelectedDate == null || lbDateTodoCount == null || btnShowAll == null || panelDateInfo == null)
                return;

            if (_selectedDate.HasValue)
            {
                panelDateInfo.Visibility = Visibility.Visible;
                var selectedDate = _selectedDate.Value;
                // Passing a zh-CN CultureInfo makes "dddd" produce Chinese weekday names, whatever
                // the system culture.
                lbSelectedDate.Text = selectedDate.ToString("yyyy年M月d日 dddd", new CultureInfo("zh-CN"));

                // 统计该日期的待办数量
                var allTodos = GetAllTodos();
                // This count ignores the status filter, so it can differ from lbFilterCount. For
                // example, with the "completed" filter on, a day with 3 items of which 1 is done
                // shows 3 here and 1 in the list.
                var dateTodos = allTodos.Where(t => t.ScheduleTime.HasValue && t.ScheduleTime.Value.Date == selectedDate).ToList();
                var todoCount = dateTodos.Count;

                if (todoCount > 0)
                {
                    lbDateTodoCount.Text = $"当天有 {todoCount} 项待办";
                }
                else
                {
                    lbDateTodoCount.Text = "当天暂无待办";
                }

                btnShowAll.Visibility = Visibility.Visible;
            }
            else
            {
                panelDateInfo.Visibility = Visibility.Collapsed;
                btnShowAll.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// 上一月按钮点击
        /// </summary>
        private void btnPrevMonth_Click(object sender, RoutedEventArgs e)
        {
            // Only the calendar reloads here; _selectedDate and the list stay as they were, so the
            // list may show a date outside the displayed month.
            _currentMonth = _currentMonth.AddMonths(-1);
            LoadCalendar();
        }

        /// <summary>
        /// 下一月按钮点击
        /// </summary>
        private void btnNextMonth_Click(object sender, RoutedEventArgs e)
        {
            _currentMonth = _currentMonth.AddMonths(1);
            LoadCalendar();
        }

        /// <summary>
        /// 跳转到今天按钮点击
        /// </summary>
        private void btnToday_Click(object sender, RoutedEventArgs e)
        {
            // The month must be reset before SelectDate, because SelectDate ends in LoadCalendar,
            // which draws whatever _currentMonth holds.
            _currentMonth = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
            LoadCalendar();
            SelectDate(DateTime.Today);
        }

        /// <summary>
        /// 日历日期点击
        /// </summary>
        private void CalendarDay_Click(object sender, RoutedEventArgs e)
        {
            var button = sender as Button;
            var dayModel = button?.DataContext as CalendarDayViewModel;
            if (dayModel == null)
                return;

            // 如果不是当月日期，切换到该日期所在月份
            if (!dayModel.IsInMonth)
            {
                // Clicking a leading or trailing cell from a neighbouring month first moves the
                // calendar to that month, so the newly selected day is in view.
                _currentMonth = new DateTime(dayModel.Date.Year, dayModel.Date.Month, 1);
                LoadCalendar();
            }

            SelectDate(dayModel.Date);
        }

        /// <summary>
        /// 获取所有待办事项
        /// </summary>
        private List<TodoItem> GetAllTodos()
        {
            // The whole collection is read on each call. One RefreshTodos reads it three times:
            // itself, then LoadCalendar, then UpdateDateInfo.
            return DbContext.GetDb().GetCollection<TodoItem>("todos").Query().ToList();
        }

        /// <summary>
        /// 刷新待办列表
        /// </summary>
        private void RefreshTodos()
        {
            // panelEmptyState and scrollTodoList are not part of this guard; they are checked
            // separately below, so the list still binds without them.
            if (!_isInitialized || gridTodos == null || lbTodoListTitle == null || lbFilterCount == null)
                return;

            var allTodos = GetAllTodos();

            // 1. 先按状态筛选
            List<TodoItem> filteredTodos;
            // "overdue" compares the full time with DateTime.Now. An unfinished item scheduled
            // earlier today counts as overdue, while one scheduled later today does not.
            if (_currentFilter == "completed")
                filteredTodos = allTodos.Where(t => t.IsCompleted).ToList();
            else if (_currentFilter == "active")
                filteredTodos = allTodos.Where(t => !t.IsCompleted).ToList();
            else if (_currentFilter == "overdue")
                filteredTodos = allTodos.Where(t => !t.IsCompleted && t.ScheduleTime.HasValue && t.ScheduleTime.Value < DateTime.Now).ToList();
            else
                filteredTodos = allTodos;

            // 2. 再按日期筛选（如果有选中日期）
            if (_selectedDate.HasValue)
            {
                // The date filter applies after the status filter. Whenever a date is selected,
                // items without a ScheduleTime are dropped.
                filteredTodos = filteredTodos
                    .Where(t => t.ScheduleTime.HasValue && t.ScheduleTime.Value.Date == _selectedDate.Value.Date)
                    .ToList();

                lbTodoListTitle.Text = $"{_selectedDate.Value:M月d日} 待办";
            }
            else
            {
                lbTodoListTitle.Text = "全部待办";
            }

            // 3. 最后应用排序规则：
            // 按完成状态降序，其次按最近触发时间降序，最后按计划时间升序
            filteredTodos = filteredTodos
                .OrderByDescending(p => p.IsCompleted)
                .ThenByDescending(p => p.LastTriggerTime.HasValue)
                .ThenByDescending(p => p.LastTriggerTime ?? DateTime.MinValue)
                .ThenByDescending(p => p.ScheduleTime.HasValue)
                .ThenBy(p => p.ScheduleTime ?? DateTime.MaxValue)
                .ToList();

            // The bound list puts completed items first (true sorts above false in descending
            // order). Next come items that have a LastTriggerTime, newest first, then scheduled
            // items before unscheduled ones, earliest first. For example, two unfinished items, A
            // triggered at 09:00 and B never triggered but scheduled for 08:00, give the order A,
            // B.
            gridTodos.ItemsSource = filteredTodos;

            // 更新筛选结果数量
            lbFilterCount.Text = filteredTodos.Count > 0 ? $"共 {filteredTodos.Count} 项" : "";
            
            // 空状态显示/隐藏
            if (panelEmptyState != null && scrollTodoList != null)
            {
                // The empty-state panel and the scroll list swap visibility, so exactly one of
                // them is shown.
                var isEmpty = filteredTodos.Count == 0;
                panelEmptyState.Visibility = isEmpty ? Visibility.Visible : Visibility.Collapsed;
                scrollTodoList.Visibility = isEmpty ? Visibility.Collapsed : Visibility.Visible;
            }

            // 重新加载日历以更新待办统计
            LoadCalendar();
            // The calendar and date panel are redrawn after every list refresh, so their counts
            // follow each add, edit, delete or toggle.
            UpdateDateInfo();
        }

        void InitTodos()
        {
            RefreshTodos();
        }
        private void rbFilter_Checked(object sender, RoutedEventArgs e)
        {
            // The if-chain takes the first checked radio button; with none checked, _currentFilter
            // keeps its old value.
            if (!_isInitialized || rbAll == null || rbActive == null || rbCompleted == null || rbOverdue == null)
                return;

            if (rbAll.IsChecked == true)
                _currentFilter = "all";
            else if (rbActive.IsChecked == true)
                _currentFilter = "active";
            else if (rbCompleted.IsChecked == true)
                _currentFilter = "completed";
            else if (rbOverdue.IsChecked == true)
                _currentFilter = "overdue";

            RefreshTodos();
        }

        /// <summary>
        /// 快速添加按钮点击
        /// </summary>
        private void btnQuickAdd_Click(object sender, RoutedEventArgs e)
        {
            // The dialog is prefilled with the selected date, or with null when the list shows all
            // dates.
            ShowAddTodoDialog(_selectedDate);
        }

        /// <summary>
        /// 显示全部按钮点击
        /// </summary>
        private void btnShowAll_Click(object sender, RoutedEventArgs e)
        {
            // Clearing the selection and refreshing removes the date filter, and UpdateDateInfo
            // then collapses the date panel.
            _selectedDate = null;
            RefreshTodos();
        }

        /// <summary>
        /// 显示添加待办窗口
        /// </summary>
        /// <param name="prefillDate">预填充的日期</param>
        private void ShowAddTodoDialog(DateTime? prefillDate)
        {
            var todoWindow = new AddTodoWindow(prefillDate);
            todoWindow.Owner = this;
            todoWindow.ShowDialog();
            if (todoWindow.DialogResult == true)
            {
                var todoItem = todoWindow.TodoItem;
                if (todoItem != null)
                {
                    var todos = DbContext.GetDb().GetCollection<TodoItem>("todos");

                    // 添加到数据库
                    todos.Insert(todoItem);
                    Panuon.UI.Silver.Notice.Show("添加成功", "提示", 3, Panuon.UI.Silver.MessageBoxIcon.Success);
                    
                    RefreshTodos();
                    
                    // 重启定时器以应用新的 Cron 表达式
                    MainWindow.RestartQuartzScheduler();
                }
            }
        }

        private void tbEdit_MouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Handled keeps the click from bubbling to the card and toggling the item.
            e.Handled = true;
            // The sender must be a TextBlock whose Tag holds the item's Id as its string form; the
            // store is queried by that Id.
            var tb = (TextBlock)sender;
            var id = tb.Tag.ToString();

            // 从数据库获取待办事项
            var todoItem = DbContext.GetDb().GetCollection<TodoItem>("todos").Query()
                .Where(p => p.Id == id)
                .FirstOrDefault();

            if (todoItem != null)
            {
                var todoWindow = new AddTodoWindow(todoItem);
                todoWindow.Owner = this;
                todoWindow.ShowDialog();
                if (todoWindow.DialogResult == true)
                {
                    var updatedTodo = todoWindow.TodoItem;
                    if (updatedTodo != null)
                    {
                        DbContext.GetDb().GetCollection<TodoItem>("todos").Update(new TodoItem()
                        {
                            Id = todoItem.Id,
                            Title = updatedTodo.Title,
                            ScheduleTime = updatedTodo.ScheduleTime,
                            CronExpression = updatedTodo.CronExpression,
                            Enabled = updatedTodo.Enabled,
                            IsCompleted = updatedTodo.IsCompleted,
                            LastTriggerTime = todoItem.LastTriggerTime,
                            CreateTime = todoItem.CreateTime,
                            UpdateTime = DateTime.Now
                        });

                        Panuon.UI.Silver.Notice.Show("更新成功", "提示", 3, Panuon.UI.Silver.MessageBoxIcon.Success);
                        RefreshTodos();
                        
                        // 重启定时器以应用新的 Cron 表达式
                        MainWindow.RestartQuartzScheduler();
                    }
                }
            }
        }

        private void tbDelete_MouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Handled keeps the click from bubbling to the card and toggling the item.
            e.Handled = true;
            var tb = (TextBlock)sender;
            var id = tb.Tag.ToString();

            // 弹出确认框（Owner 设为 this，确保弹窗在 TodoWindow 中央显示）
            var result = Panuon.UI.Silver.MessageBoxX.Show("确认删除该待办？", "提示", this, MessageBoxButton.OKCancel, configurations: new Panuon.UI.Silver.Core.MessageBoxXConfigurations()
            {
                MessageBoxIcon = Panuon.UI.Silver.MessageBoxIcon.Warning,
                ButtonBrush = Panuon.UI.Silver.Extension.ToColor("#F1C825").ToBrush(),
                OKButton = "确定",
                CancelButton = "取消",

            });

            if (result == MessageBoxResult.OK)
            {
                // Deletion is by the Id string taken from the Tag.
                DbContext.GetDb().GetCollection<TodoItem>("todos").Delete(id);
                Panuon.UI.Silver.Notice.Show("删除成功", "提示", 3, Panuon.UI.Silver.MessageBoxIcon.Success);
                RefreshTodos();
                
                // 重启定时器以应用更改
                MainWindow.RestartQuartzScheduler();
            }
        }

        private void chkCompleted_Click(object sender, RoutedEventArgs e)
        {
            var chk = (CheckBox)sender;
            var item = (TodoItem)chk.DataContext;
            
            // 保存改变后的状态
            var isChecked = chk.IsChecked == true;

            // Marking an item complete disables it. Unmarking re-enables it only if ScheduleTime
            // is still in the future, so an item scheduled yesterday stays disabled;
            // CronExpression is not considered.
            bool newEnabled = false;
            if (isChecked)
            {
                newEnabled = false;
            }
            else
            {             
                newEnabled = item.ScheduleTime.HasValue && item.ScheduleTime.Value > DateTime.Now;
            }

            // As with editing, a new object is written from the bound item's fields, with only
            // Enabled, IsCompleted and UpdateTime changed.
            DbContext.GetDb().GetCollection<TodoItem>("todos").Update(new TodoItem()
            {
                Id = item.Id,
                Title = item.Title,
                ScheduleTime = item.ScheduleTime,
                CronExpression = item.CronExpression,
                Enabled = newEnabled,
                IsCompleted = isChecked,
                LastTriggerTime = item.LastTriggerTime,
                CreateTime = item.CreateTime,
                UpdateTime = DateTime.Now
            });

            RefreshTodos();
            
            // 重启定时器以应用更改
            MainWindow.RestartQuartzScheduler();
        }

        /// <summary>
        /// Clicking anywhere on a card toggles its completion, the same as clicking its checkbox.
        /// </summary>
        private void Card_MouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            var card = sender as Border;
            if (card == null) return;

            // FindName resolves the name within the card's name scope; if there is no checkbox,
            // the click does nothing.
            var chkCompleted = card.FindName("chkCompleted") as CheckBox;
            if (chkCompleted != null)
            {
                var clickPoint = e.GetPosition(card);
                var checkBoxPoint = e.GetPosition(chkCompleted);
                
                // The pointer position relative to the checkbox lies inside its bounds when the
                // click landed on the checkbox. That click has already been handled by
                // chkCompleted_Click, so returning here avoids toggling twice.
                if (checkBoxPoint.X >= 0 && checkBoxPoint.X <= chkCompleted.ActualWidth &&
                    checkBoxPoint.Y >= 0 && checkBoxPoint.Y <= chkCompleted.ActualHeight)
                {
                    return;
                }

                // 点击卡片其他位置时，与点击复选框一样切换完成状态
                chkCompleted.IsChecked = chkCompleted.IsChecked != true;
                // IsChecked is flipped before the handler is called, so the handler saves the new
                // state through the same path; a null IsChecked counts as unchecked and becomes
                // checked.
                chkCompleted_Click(chkCompleted, e);
            }
        }
    }
}
