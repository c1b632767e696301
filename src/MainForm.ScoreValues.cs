/*
 * Computes per-student values for the score grid, either points or attendance counts, for today, a
 * single past day or an inclusive date range. It also records attendance and point spending.
 * Today's running points live in studentScores, past days live in dailyScores, and attendance
 * counts live in dailyAttendance, all keyed by "yyyy-MM-dd" day strings. CalculateFilteredScores
 * and CalculateAttendanceCounts do the aggregation, and CalculateFilteredDisplayValues and
 * GetCurrentDisplayValues choose between them based on the attendance display switch and
 * currentFilter. RecordAttendance and the consume dialog write and persist data, then refresh
 * currentScoreTabPage through the filter-aware paths, which rebuild the cached filter results.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using OfficeOpenXml;
using System.Windows.Forms;

namespace RandomNamePicker
{
    /// <summary>
    /// 主窗体类，用于实现随机点名功能
    /// </summary>
    public partial class MainForm : Form
    {
        // 字体大小常量
        private const int FONT_SIZE_DEFAULT = 82; // 默认字体大小
        /// <summary>
        /// 计算筛选后的分数
        /// </summary>
        private Dictionary<string, int> CalculateFilteredScores(int mode, DateTime singleDate, DateTime startDate, DateTime endDate, ScoreViewType scoreViewType)
        {
            // Stays empty until the Realtime branch fills it, because Total and Consumed views
            // return their own dictionaries early.
            Dictionary<string, int> filteredScores = new Dictionary<string, int>();

            // Any mode other than 0 is treated as a date range.
            if (mode == 0) // 筛选单日
            {
                // Day keys always use the "yyyy-MM-dd" format, so comparing the strings compares
                // calendar days regardless of time of day.
                string dateKey = singleDate.ToString("yyyy-MM-dd");
                string todayKey = DateTime.Now.ToString("yyyy-MM-dd");

                Dictionary<string, int> totalScores = new Dictionary<string, int>();
                foreach (string name in names)
                {
                    // For today the live studentScores value is used even if dailyScores also
                    // holds an entry under today's key.
                    if (dateKey == todayKey)
                    {
                        totalScores[name] = studentScores.ContainsKey(name) ? studentScores[name] : 0;
                    }
                    else if (dailyScores.ContainsKey(dateKey) && dailyScores[dateKey].ContainsKey(name))
                    {
                        totalScores[name] = dailyScores[dateKey][name];
                    }
                    else
                    {
                        // Every student in names gets an entry, zero when there is no data, so the
                        // whole roster is covered.
                        totalScores[name] = 0;
                    }
                }

                if (scoreViewType == ScoreViewType.Total)
                {
                    return totalScores;
                }

                // Consumption is looked up for the one-day range from singleDate to singleDate.
                Dictionary<string, int> consumedScores = CalculateConsumedScoresForRange(singleDate, singleDate);
                if (scoreViewType == ScoreViewType.Consumed)
                {
                    return consumedScores;
                }

                // 实时积分 = 单日总积分 - 单日消耗积分
                foreach (string name in names)
                {
                    int total = totalScores.ContainsKey(name) ? totalScores[name] : 0;
                    int consumed = consumedScores.ContainsKey(name) ? consumedScores[name] : 0;
                    // Example: a total of 10 and a consumption of 4 give 6. A student with no
                    // consumption entry keeps the full total, and the result goes negative if
                    // consumption exceeds the total.
                    filteredScores[name] = total - consumed;
                }
            }
            else // 筛选日期范围
            {
                // 允许 startDate > endDate：自动交换两个日期（用户可能先选了晚于起始日期的日期）
                if (startDate.Date > endDate.Date)
                {
                    // Swapping the locals makes a reversed range such as the 5th to the 1st sum
                    // the same days as the 1st to the 5th. The consumption lookup below also sees
                    // the swapped order.
                    DateTime tmp = startDate;
                    startDate = endDate;
                    endDate = tmp;
                }
                string todayKey = DateTime.Now.ToString("yyyy-MM-dd");

                Dictionary<string, int> totalScores = new Dictionary<string, int>();

                foreach (string name in names)
                {
                    // Each calendar day from startDate.Date to endDate.Date is summed, both ends
                    // included. Time-of-day parts are dropped, so a range whose two ends fall on
                    // the same date covers exactly one day.
                    int periodScore = 0;

                    // 统计指定日期范围内的积分
                    for (DateTime date = startDate.Date; date <= endDate.Date; date = date.AddDays(1))
                    {
                        string dateKey = date.ToString("yyyy-MM-dd");

                        // A stored daily record takes precedence. Today's live studentScores value
                        // is added only when dailyScores has no entry for that student today, so
                        // the day is not counted twice.
                        if (dailyScores.ContainsKey(dateKey) && dailyScores[dateKey].ContainsKey(name))
                        {
                            // 历史数据
                            periodScore += dailyScores[dateKey][name];
                        }
                        else if (dateKey == todayKey && studentScores.ContainsKey(name))
                        {
                            // 当天数据（可能尚未保存到每日记录）
                            periodScore += studentScores[name];
                        }
                    }

                    // Example: 3 stored points on the 1st, nothing on the 2nd and 5 live points
                    // today on the 3rd give 8 for the range from the 1st to the 3rd.
                    totalScores[name] = periodScore;
                }

                if (scoreViewType == ScoreViewType.Total)
                {
                    return totalScores;
                }

                // Uses the already-swapped dates, so consumption covers the same span as the
                // totals.
                Dictionary<string, int> consumedScores = CalculateConsumedScoresForRange(startDate, endDate);
                if (scoreViewType == ScoreViewType.Consumed)
                {
                    return consumedScores;
                }

                foreach (string name in names)
                {
                    int total = totalScores.ContainsKey(name) ? totalScores[name] : 0;
                    int consumed = consumedScores.ContainsKey(name) ? consumedScores[name] : 0;
                    filteredScores[name] = total - consumed;
                }
            }

            return filteredScores;
        }

        /// <summary>
        /// 统计学生在指定考勤类型下的次数
        /// </summary>
        /// <param name="mode">0=单日，1=日期范围</param>
        /// <param name="singleDate">单日日期</param>
        /// <param name="startDate">开始日期</param>
        /// <param name="endDate">结束日期</param>
        /// <param name="attendanceType">考勤类型，null 表示统计所有类型</param>
        /// <returns>学生姓名 -> 考勤次数</returns>
        private Dictionary<string, int> CalculateAttendanceCounts(int mode, DateTime singleDate, DateTime startDate, DateTime endDate, string attendanceType)
        {
            // Unlike the score calculation, students whose count is zero are left out of the
            // result, so callers must treat a missing name as zero.
            Dictionary<string, int> result = new Dictionary<string, int>();

            if (mode == 0) // 单日
            {
                string dateKey = singleDate.ToString("yyyy-MM-dd");
                foreach (string name in names)
                {
                    // A null or empty attendanceType sums all types for the student on that day.
                    int count = GetAttendanceCount(dateKey, name, attendanceType);
                    if (count != 0) result[name] = count;
                }
            }
            else // 日期范围
            {
                // 允许 startDate > endDate：自动交换两个日期
                if (startDate.Date > endDate.Date)
                {
                    DateTime tmp = startDate;
                    startDate = endDate;
                    endDate = tmp;
                }
                foreach (string name in names)
                {
                    int total = 0;
                    for (DateTime date = startDate.Date; date <= endDate.Date; date = date.AddDays(1))
                    {
                        string dateKey = date.ToString("yyyy-MM-dd");
                        // Counts from every day in the inclusive range are added per student. For
                        // example, one occurrence on the 1st and two on the 3rd give 3 for the
                        // range from the 1st to the 3rd.
                        total += GetAttendanceCount(dateKey, name, attendanceType);
                    }
                    if (total != 0) result[name] = total;
                }
            }

            return result;
        }

        /// <summary>
        /// 取得某天某学生某考勤类型的次数。attendanceType 为 null/空 时返回该天该学生的所有类型累加。
        /// </summary>
        private int GetAttendanceCount(string dateKey, string studentName, string attendanceType)
        {
            Dictionary<string, Dictionary<string, int>> dayData;
            // A missing day or missing student data yields 0 instead of throwing, so days with no
            // records can be iterated freely.
            if (!dailyAttendance.TryGetValue(dateKey, out dayData)) return 0;
            Dictionary<string, int> studentData;
            if (!dayData.TryGetValue(studentName, out studentData)) return 0;
            if (string.IsNullOrEmpty(attendanceType))
            {
                int total = 0;
                // When attendance reasons are configured, only those reasons are summed, so counts
                // stored under a reason that is not in attendanceTypes drop out of the all-types
                // total. With no configured reasons, every stored key counts.
                IEnumerable<string> keys = attendanceTypes.Count > 0 ? attendanceTypes : studentData.Keys;
                foreach (string key in keys)
                {
                    int count;
                    if (studentData.TryGetValue(key, out count)) total += count;
                }
                return total;
            }
            int typeCount;
            return studentData.TryGetValue(attendanceType, out typeCount) ? typeCount : 0;
        }

        /// <summary>
        /// 计算筛选后的显示数据（考勤/积分 通用）
        /// </summary>
        private Dictionary<string, int> CalculateFilteredDisplayValues(int mode, DateTime singleDate, DateTime startDate, DateTime endDate)
        {
            // Both displays take the same date arguments. In attendance mode the selected type
            // filters the counts, and currentScoreViewType plays no part.
            if (IsAttendanceDisplay())
            {
                return CalculateAttendanceCounts(mode, singleDate, startDate, endDate, GetSelectedAttendanceType());
            }
            return CalculateFilteredScores(mode, singleDate, startDate, endDate, currentScoreViewType);
        }

        /// <summary>
        /// 获取当前应该显示的数据（考勤/积分 通用）
        /// </summary>
        private Dictionary<string, int> GetCurrentDisplayValues()
        {
            if (currentFilter.IsActive)
            {
                // The FilteredScores cache from the last filter application is reused and is
                // recomputed only when null. It must be rebuilt after data changes, as
                // RefreshScoreGridWithCurrentFilter does, or stale values will show.
                return currentFilter.FilteredScores ?? CalculateFilteredDisplayValues(
                    (int)currentFilter.Mode,
                    currentFilter.SelectedDate,
                    currentFilter.StartDate,
                    currentFilter.EndDate);
            }
            if (IsAttendanceDisplay())
            {
                // Without a filter, attendance shows today's counts, while points return the
                // studentScores dictionary itself.
                DateTime today = DateTime.Now.Date;
                return CalculateAttendanceCounts(0, today, today, today, GetSelectedAttendanceType());
            }
            return studentScores;
        }

        /// <summary>
        /// Unlike GetCurrentDisplayValues, this always yields points, never attendance counts. It
        /// bypasses the FilteredScores cache and recomputes with the current view type whenever a
        /// filter is active.
        /// </summary>
        private Dictionary<string, int> GetActiveScoreValues()
        {
            if (!currentFilter.IsActive)
            {
                return studentScores;
            }

            return CalculateFilteredScores(
                (int)currentFilter.Mode,
                currentFilter.SelectedDate,
                currentFilter.StartDate,
                currentFilter.EndDate,
                currentScoreViewType);
        }

        /// <summary>
        /// 将分数变动应用到指定日期的总积分（对今天：更新 studentScores 并持久化；对历史日期：更新 dailyScores[date] 并持久化）
        /// </summary>
        private void ApplyScoreDeltaForDate(string studentName, int scoreDelta, DateTime targetDate)
        {
            // A blank name or a zero delta changes nothing and skips the save.
            if (string.IsNullOrWhiteSpace(studentName) || scoreDelta == 0)
            {
                return;
            }

            // 是否修改「今日积分」还是「历史某天」
            string dateKey = targetDate.Date.ToString("yyyy-MM-dd");
            string todayKey = DateTime.Now.ToString("yyyy-MM-dd");
            bool isToday = dateKey == todayKey;

            if (isToday)
            {
                // Today's change goes to the live dictionary, then to today's per-day record
                // through UpdateTodayScoreData, and is saved immediately. A resulting zero stays
                // stored.
                int oldScore = studentScores.ContainsKey(studentName) ? studentScores[studentName] : 0;
                int newScore = oldScore + scoreDelta;
                studentScores[studentName] = newScore;
                UpdateTodayScoreData(studentName, newScore);
                SaveScoresDataImmediate();
            }
            else
            {
                // A past day gets its own dictionary on the first write to it.
                if (!dailyScores.ContainsKey(dateKey))
                {
                    dailyScores[dateKey] = new Dictionary<string, int>();
                }

                int oldScore = dailyScores[dateKey].ContainsKey(studentName) ? dailyScores[dateKey][studentName] : 0;
                int newScore = oldScore + scoreDelta;
                // A past-day total that returns to zero is removed rather than stored. For
                // example, an old value of 3 with a delta of -3 deletes the entry, so past-day
                // dictionaries keep only nonzero totals.
                if (newScore == 0)
                {
                    dailyScores[dateKey].Remove(studentName);
                }
                else
                {
                    dailyScores[dateKey][studentName] = newScore;
                }

                // Saves the whole dictionary for that one day key.
                SaveDailyScoreData(dateKey, dailyScores[dateKey]);
            }
        }

        /// <summary>
        /// 记录一次考勤：学生姓名、日期、考勤类型。同时记录分数变动并立即保存。
        /// </summary>
        private void RecordAttendance(string studentName, DateTime date, string attendanceType)
        {
            // Both a name and a reason are required; without them nothing is recorded, saved,
            // logged or played.
            if (string.IsNullOrEmpty(studentName) || string.IsNullOrEmpty(attendanceType))
                return;

            // This format ignores any time part, so records made at different times on the same
            // day share a key.
            string dateKey = date.ToString("yyyy-MM-dd");
            // Each nested level is created on demand, so the increment below always has a counter
            // to act on.
            if (!dailyAttendance.ContainsKey(dateKey))
            {
                dailyAttendance[dateKey] = new Dictionary<string, Dictionary<string, int>>();
            }
            if (!dailyAttendance[dateKey].ContainsKey(studentName))
            {
                dailyAttendance[dateKey][studentName] = new Dictionary<string, int>();
            }
            if (!dailyAttendance[dateKey][studentName].ContainsKey(attendanceType))
            {
                dailyAttendance[dateKey][studentName][attendanceType] = 0;
            }

            // Each call adds one occurrence, and repeated calls for the same student, day and
            // reason accumulate.
            dailyAttendance[dateKey][studentName][attendanceType]++;
            // Attendance is saved before any point change, so the count is stored even when the
            // score step is skipped.
            SaveDailyAttendanceData(dateKey);

            // 考勤同时影响分数：按考勤类型对应的积分调整（已配置则应用）
            int attendanceScoreDelta = GetAttendanceScoreDelta(attendanceType);
            // A reason with a zero point effect leaves scores untouched but is still logged and
            // sounded below.
            if (attendanceScoreDelta != 0)
            {
                // Passing the attendance date sends the points either to today's live totals or to
                // that past day's record.
                ApplyScoreDeltaForDate(studentName, attendanceScoreDelta, date);
            }

            // 记录变动详情
            AddAttendanceChangeRecord(studentName, attendanceType, date, attendanceScoreDelta);

            // 播放考勤音效
            PlayAttendanceSound(attendanceType);

            // 刷新当前显示
            if (currentScoreTabPage != null)
            {
                // With a filter active, the grid is rebuilt through ApplyScoreTimeFilter using the
                // stored filter values, so the new record appears in the filtered view. Otherwise
                // a plain refresh is enough.
                if (currentFilter.IsActive)
                {
                    ApplyScoreTimeFilter(
                        currentScoreTabPage,
                        (int)currentFilter.Mode,
                        currentFilter.SelectedDate,
                        currentFilter.StartDate,
                        currentFilter.EndDate);
                }
                else
                {
                    RefreshScoreGrid(currentScoreTabPage);
                }
            }
        }

        /// <summary>
        /// 刷新当前显示的积分数据
        /// </summary>
        private void RefreshScoreGridWithCurrentFilter()
        {
            // Nothing is refreshed when no score tab is open.
            if (currentScoreTabPage == null)
                return;

            // 如果当前有时间筛选，重新应用当前筛选后刷新
            if (currentFilter.IsActive)
            {
                // Rebuilding the cache here keeps GetCurrentDisplayValues from returning values
                // computed before the latest change.
                currentFilter.FilteredScores = CalculateFilteredDisplayValues(
                    (int)currentFilter.Mode,
                    currentFilter.SelectedDate,
                    currentFilter.StartDate,
                    currentFilter.EndDate);
            }
            
            RefreshScoreGrid(currentScoreTabPage);
            
            // 更新筛选状态显示
            UpdateFilterStatus();
        }

        /// <summary>
        /// 显示消耗积分输入对话框（设置页使用）
        /// </summary>
        private void ShowConsumeScoreDialog(string studentName)
        {
            if (string.IsNullOrEmpty(studentName))
                return;

            // 创建积分消耗对话框
            using Form consumeForm = new Form();
            consumeForm.Text = "消耗分数 - " + studentName;
            consumeForm.Size = new Size(320, 180);
            consumeForm.StartPosition = FormStartPosition.CenterParent;
            consumeForm.FormBorderStyle = FormBorderStyle.FixedDialog;
            consumeForm.MaximizeBox = false;
            consumeForm.MinimizeBox = false;
            consumeForm.ShowInTaskbar = false;
            consumeForm.BackColor = Color.White;
            
            // 设置对话框图标
            try
            {
                // Any failure while loading the icon is swallowed, so the dialog still opens with
                // the default icon.
                string iconPath = Path.Combine(Application.StartupPath, "favicon.ico");
                if (File.Exists(iconPath))
                {
                    consumeForm.Icon = new Icon(iconPath);
                }
            }
            catch
            {
                // 图标加载失败，使用默认图标
            }

            // 创建标签
            Label label = new Label();
            label.Text = "请输入要消耗的分数（单位：" + scoreUnit + "）：";
            label.Font = CreateFont("微软雅黑", FONT_SIZE_NORMAL, FontStyle.Regular);
            label.Location = new Point(PADDING_STANDARD, PADDING_STANDARD);
            label.Size = new Size(260, 20);

            // 创建输入框
            TextBox txtScore = new TextBox();
            txtScore.Font = CreateFont("微软雅黑", 12, FontStyle.Regular);
            txtScore.Location = new Point(PADDING_STANDARD, 50);
            txtScore.Size = new Size(260, 28);
            txtScore.TextAlign = HorizontalAlignment.Center;

            // 创建错误提示标签
            Label lblError = new Label();
            lblError.Font = CreateFont("微软雅黑", 9, FontStyle.Regular);
            lblError.ForeColor = Color.Red;
            lblError.Location = new Point(PADDING_STANDARD, 82);
            lblError.Size = new Size(260, 18);
            lblError.Text = "";

            // 创建确认按钮
            Button btnOk = new Button();
            btnOk.Text = "确定";
            btnOk.Font = CreateFont("微软雅黑", 9, FontStyle.Regular);
            btnOk.BackColor = Color.FromArgb(0, 123, 255);
            btnOk.ForeColor = Color.White;
            btnOk.FlatStyle = FlatStyle.Flat;
            btnOk.FlatAppearance.BorderSize = 0;
            // The OK button sits to the left of the cancel button at 160.
            btnOk.Location = new Point(80, 105);
            btnOk.Size = new Size(70, 28);

            // 创建取消按钮
            Button btnCancel = new Button();
            btnCancel.Text = "取消";
            btnCancel.Font = CreateFont("微软雅黑", 9, FontStyle.Regular);
            btnCancel.BackColor = Color.FromArgb(108, 117, 125);
            btnCancel.ForeColor = Color.White;
            btnCancel.FlatStyle = FlatStyle.Flat;
            btnCancel.FlatAppearance.BorderSize = 0;
            btnCancel.Location = new Point(160, 105);
            btnCancel.Size = new Size(70, 28);

            // 事件处理
            int consumeScore = 0;
            // The handler stores the parsed amount in the captured consumeScore local, which is
            // read after ShowDialog returns.
            btnOk.Click += (s, e) =>
            {
                // Only a positive whole number closes the dialog. Zero, negatives, decimals and
                // text leave it open with an error message, and the text is selected for retyping.
                if (int.TryParse(txtScore.Text.Trim(), out int score) && score > 0)
                {
                    consumeScore = score;
                    consumeForm.DialogResult = DialogResult.OK;
                    consumeForm.Close();
                }
                else
                {
                    lblError.Text = "请输入大于0的整数分数！";
                    txtScore.SelectAll();
                    txtScore.Focus();
                }
            };

            btnCancel.Click += (s, e) =>
            {
                consumeForm.DialogResult = DialogResult.Cancel;
                consumeForm.Close();
            };

            // 回车键处理
            txtScore.KeyDown += (s, e) =>
            {
                // Enter goes through the OK button, so keyboard input gets the same validation as
                // a click.
                if (e.KeyCode == Keys.Return)
                {
                    btnOk.PerformClick();
                }
            };

            // 添加控件
            consumeForm.Controls.Add(label);
            consumeForm.Controls.Add(txtScore);
            consumeForm.Controls.Add(lblError);
            consumeForm.Controls.Add(btnOk);
            consumeForm.Controls.Add(btnCancel);

            // 应用圆角按钮样式
            ApplyRoundedButtons(consumeForm, 8);

            // EnterModalScope is paired with ExitModalScope in the finally block, so the exit runs
            // even if showing the dialog or recording the consumption throws.
            EnterModalScope();
            try
            {
                // The dialog is owned by the open statistics form when there is one, otherwise by
                // this form, and it is centered over its owner.
                DialogResult result = consumeForm.ShowDialog(currentStatsForm ?? this);
                // Checking consumeScore as well as the result means that any close other than a
                // validated OK records nothing.
                if (result == DialogResult.OK && consumeScore > 0)
                {
                    // After the consumption is recorded, the grid and the filter cache are rebuilt
                    // so the spent points show in the current view.
                    AddScoreConsumeRecord(studentName, consumeScore);
                    // 刷新积分表格，显示消耗的积分
                    RefreshScoreGridWithCurrentFilter();
                }
            }
            finally
            {
                ExitModalScope();
            }
        }
    }
}
