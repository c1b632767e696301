/*
 * Keeps the classroom's undoable history of score changes, attendance changes and spent points as
 * tab-separated daily log files, and drives the statistics view picker and random grouping. Every
 * add or undo appends an entry to an in-memory list and at once rewrites that list's day files.
 * Undo never deletes anything: it appends a new entry whose RelatedId points at the original, and
 * the IsXxxUndone checks scan for such entries. The stats combo is rebuilt from fixed score views
 * plus the current attendance types, and it tries to keep the user's choice across rebuilds.
 * Grouping shuffles the roster, deals students into numbered groups, saves the groups and reports
 * them in message boxes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace RandomNamePicker
{
    public partial class MainForm : Form
    {
        // 得分变动记录存储方法
        private void SaveScoreChangeRecords()
        {
            // Any IO or format error is logged and swallowed, so callers never see a failure and
            // the in-memory list stays as it was.
            try
            {
                if (!Directory.Exists(dailyDataPath))
                {
                    Directory.CreateDirectory(dailyDataPath);
                }

                // Files are split by the record's Timestamp day, not by TargetDate, so a change
                // entered today for an earlier date lands in today's file. Each day's file is
                // rebuilt wholesale from memory, and a day with no records left in the list keeps
                // its old file untouched.
                var groupedByDate = scoreChangeRecords.GroupBy(record => record.Timestamp.Date).ToList();
                foreach (var group in groupedByDate)
                {
                    // The header lines start with "#", which is the marker the loaders skip. The
                    // doubled backslashes make the header show a literal "\t" text rather than
                    // real tabs.
                    var lines = new List<string>
                    {
                        "# 得分变动记录",
                        "# 格式: Id\\t姓名\\t分数变化\\t时间\\t类型\\t关联记录Id\\t目标日期"
                    };
                    foreach (var record in group.OrderBy(record => record.Timestamp))
                    {
                        // Column order here must match what the reader splits on: Id, name, delta,
                        // timestamp, action, related Id, target date.
                        lines.Add($"{record.Id}\t{record.StudentName}\t{record.ScoreDelta}\t{record.Timestamp:yyyy-MM-dd HH:mm:ss}\t{record.Action}\t{record.RelatedId}\t{record.TargetDate:yyyy-MM-dd}");
                    }
                    File.WriteAllLines(GetScoreChangePath(group.Key), lines, Encoding.UTF8);
                }
            }
            catch (Exception ex)
            {
                Logger.Error("保存得分变动记录失败", ex);
            }
        }

        // 新增一条得分变动记录
        private void AddScoreChangeRecord(string studentName, int scoreChange, DateTime targetDate)
        {
            // Empty names and zero deltas are dropped silently, so no entry is written for a
            // change that has no effect.
            if (string.IsNullOrEmpty(studentName)) return;
            if (scoreChange == 0) return;

            // Guid format "N" gives 32 hex digits with no hyphens, which is safe to put in a
            // tab-separated line. TargetDate keeps only the date, so the time of day is cut off.
            var record = new ScoreChangeRecord
            {
                Id = Guid.NewGuid().ToString("N"),
                StudentName = studentName,
                ScoreDelta = scoreChange,
                Timestamp = DateTime.Now,
                Action = ScoreChangeAction.Change,
                RelatedId = "",
                TargetDate = targetDate.Date
            };
            scoreChangeRecords.Add(record);
            // Saving right after the add means one call rewrites every day file held in memory,
            // not just today's.
            SaveScoreChangeRecords();
        }

        // 添加一条得分变动撤回记录
        private void AddScoreChangeUndoRecord(ScoreChangeRecord sourceRecord)
        {
            if (sourceRecord == null) return;

            // The undo keeps the same sign of ScoreDelta as the original, so a reader has to check
            // Action to know the amount is being cancelled. Timestamp is now, so the undo is filed
            // under today's log even when the original was made on an earlier day.
            var record = new ScoreChangeRecord
            {
                Id = Guid.NewGuid().ToString("N"),
                StudentName = sourceRecord.StudentName,
                ScoreDelta = sourceRecord.ScoreDelta,
                Timestamp = DateTime.Now,
                Action = ScoreChangeAction.Undo,
                RelatedId = sourceRecord.Id,
                TargetDate = sourceRecord.TargetDate.Date
            };
            scoreChangeRecords.Add(record);
            SaveScoreChangeRecords();
        }

        // 检查得分变动记录是否已被撤回
        private bool IsScoreChangeRecordUndone(string recordId)
        {
            if (string.IsNullOrEmpty(recordId)) return false;
            // This is a linear scan over all score entries. An Id counts as undone once any Undo
            // entry refers to it, and further undos of the same Id change nothing here.
            return scoreChangeRecords.Any(record =>
                record.Action == ScoreChangeAction.Undo && record.RelatedId == recordId);
        }

        // 出勤变动记录存储方法
        private void LoadAttendanceChangeRecords() // 从本地缓存文件加载全部出勤变动记录
        {
            // The list is cleared first, so a missing folder or a folder with no files leaves it
            // empty rather than holding stale entries.
            attendanceChangeRecords.Clear();
            try
            {
                if (!Directory.Exists(dailyDataPath)) return;
                // Every day file is read, so the list ends up holding the whole history, not just
                // one day.
                string[] files = Directory.GetFiles(dailyDataPath, "*_attendance_change.log");
                if (files.Length == 0) return;

                HashSet<string> recordIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (string file in files)
                {
                    string[] lines = File.ReadAllLines(file, Encoding.UTF8);
                    foreach (string line in lines)
                    {
                        if (string.IsNullOrWhiteSpace(line) || line.StartsWith("#")) continue;
                        string[] parts = line.Split('\t');
                        // At least five columns are needed: Id, name, type, timestamp and action.
                        // Related Id, target date and score delta are optional so that shorter
                        // lines still load.
                        if (parts.Length < 5) continue;
                        string id = parts[0].Trim();
                        string studentName = parts[1].Trim();
                        string attendanceType = parts[2].Trim();
                        if (string.IsNullOrEmpty(id) || string.IsNullOrEmpty(studentName) || string.IsNullOrEmpty(attendanceType)) continue; // 跳过空记录

                        DateTime ts;
                        if (!DateTime.TryParse(parts[3], out ts)) continue; // 跳过时间解析失败的记录

                        AttendanceRecordAction action;
                        // An unknown or misspelled action is read as Add, so a damaged action
                        // column makes the line count as a plain change.
                        if (!Enum.TryParse(parts[4], out action)) action = AttendanceRecordAction.Add; // 解析失败时使用默认值
                        string relatedId = parts.Length > 5 ? parts[5].Trim() : "";
                        // When there is no target-date column, or it cannot be parsed, the day of
                        // the timestamp is used instead.
                        DateTime targetDate = ts.Date;
                        DateTime parsedTargetDate;
                        if (parts.Length > 6 && DateTime.TryParse(parts[6], out parsedTargetDate))
                        {
                            targetDate = parsedTargetDate.Date;
                        }

                        int scoreDelta = 0;
                        if (parts.Length > 7)
                        {
                            // int.TryParse sets scoreDelta to 0 when it fails, so an unreadable
                            // delta loads as no score effect.
                            int.TryParse(parts[7], out scoreDelta);
                        }

                        // Ids are compared case-insensitively and the first one seen wins. Because
                        // it is a later file or line with the same Id that is skipped, which copy
                        // is kept depends on the order GetFiles returns.
                        if (!recordIds.Add(id)) continue; // 去重
                        attendanceChangeRecords.Add(new AttendanceChangeRecord
                        {
                            Id = id,
                            StudentName = studentName,
                            AttendanceType = attendanceType,
                            Timestamp = ts,
                            ScoreDelta = scoreDelta,
                            Action = action,
                            RelatedId = relatedId,
                            TargetDate = targetDate
                        });
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error("加载出勤变动记录失败", ex);
                // A failure part way through throws away whatever was already loaded, so the list
                // is never left half-filled.
                attendanceChangeRecords.Clear();
            }
        }

        private void SaveAttendanceChangeRecords() // 将全部出勤变动记录保存到本地缓存文件
        {
            try
            {
                if (!Directory.Exists(dailyDataPath))
                {
                    Directory.CreateDirectory(dailyDataPath);
                }
                 
                // As with score changes, files are keyed by the Timestamp day and each one is
                // rewritten in full from memory.
                var groupedByDate = attendanceChangeRecords.GroupBy(record => record.Timestamp.Date).ToList();
                foreach (var group in groupedByDate)
                {
                    var lines = new List<string>
                    {
                        "# 出勤变动记录",
                        "# 格式: Id\\t姓名\\t出勤类型\\t时间\\t类型\\t关联记录Id\\t目标日期\\t加减分"
                    };
                    foreach (var record in group.OrderBy(record => record.Timestamp))
                    {
                        // ScoreDelta is the eighth column. The loader treats it as optional, so
                        // lines written without it read back as 0.
                        lines.Add($"{record.Id}\t{record.StudentName}\t{record.AttendanceType}\t{record.Timestamp:yyyy-MM-dd HH:mm:ss}\t{record.Action}\t{record.RelatedId}\t{record.TargetDate:yyyy-MM-dd}\t{record.ScoreDelta}");
                    }
                    File.WriteAllLines(GetAttendanceChangePath(group.Key), lines, Encoding.UTF8);
                }
            }
            catch (Exception ex)
            {
                Logger.Error("保存出勤变动记录失败", ex);
            }
        }
        /// <summary>
        /// scoreDelta defaults to 0 for attendance changes that carry no points. Empty names or
        /// types are ignored, so no entry is written for them.
        /// </summary>
        private void AddAttendanceChangeRecord(string studentName, string attendanceType, DateTime targetDate, int scoreDelta = 0)
        {
            if (string.IsNullOrEmpty(studentName) || string.IsNullOrEmpty(attendanceType)) return;
            var record = new AttendanceChangeRecord
            {
                Id = Guid.NewGuid().ToString("N"),
                StudentName = studentName,
                AttendanceType = attendanceType,
                Timestamp = DateTime.Now,
                ScoreDelta = scoreDelta,
                Action = AttendanceRecordAction.Add,
                RelatedId = "",
                TargetDate = targetDate.Date
            };
            attendanceChangeRecords.Add(record);
            SaveAttendanceChangeRecords();
        }
        /// <summary>
        /// Like the score undo, this copies the type, delta and target date, stamps the time as
        /// now, and links back through RelatedId.
        /// </summary>
        private void AddAttendanceUndoRecord(AttendanceChangeRecord sourceRecord)
        {
            if (sourceRecord == null) return;
            var record = new AttendanceChangeRecord
            {
                Id = Guid.NewGuid().ToString("N"),
                StudentName = sourceRecord.StudentName,
                AttendanceType = sourceRecord.AttendanceType,
                Timestamp = DateTime.Now,
                ScoreDelta = sourceRecord.ScoreDelta,
                Action = AttendanceRecordAction.Undo,
                RelatedId = sourceRecord.Id,
                TargetDate = sourceRecord.TargetDate.Date
            };
            attendanceChangeRecords.Add(record);
            SaveAttendanceChangeRecords();
        }
        /// <summary>
        /// This is true once any Undo entry refers to recordId. An empty Id is never undone.
        /// </summary>
        private bool IsAttendanceRecordUndone(string recordId)
        {
            if (string.IsNullOrEmpty(recordId)) return false;
            return attendanceChangeRecords.Any(record =>
                record.Action == AttendanceRecordAction.Undo && record.RelatedId == recordId);
        }

        // 消耗分记录存储方法
        private void AddScoreConsumeRecord(string studentName, int score)
        {
            // Spending is always stored as a positive amount, so passing -5 or 5 records the same
            // consumption of 5.
            var record = new ScoreConsumeRecord
            {
                Id = Guid.NewGuid().ToString("N"),
                StudentName = studentName,
                ScoreDelta = Math.Abs(score),
                Timestamp = DateTime.Now,
                Action = ScoreConsumeAction.Consume,
                RelatedId = ""
            };
            scoreConsumeRecords.Add(record);
            SaveScoreConsumeRecords();
        }
        private void AddScoreConsumeUndoRecord(ScoreConsumeRecord sourceRecord)
        {
            if (sourceRecord == null) return;
            var record = new ScoreConsumeRecord
            {
                Id = Guid.NewGuid().ToString("N"),
                StudentName = sourceRecord.StudentName,
                ScoreDelta = -Math.Abs(sourceRecord.ScoreDelta),
                Timestamp = sourceRecord.Timestamp,
                Action = ScoreConsumeAction.Undo,
                RelatedId = sourceRecord.Id
            };
            scoreConsumeRecords.Add(record);
            SaveScoreConsumeRecords();
        }
        private Dictionary<string, int> CalculateConsumedScoresForRange(DateTime startDate, DateTime endDate)
        {
            // Start is the first moment of startDate and end is the last tick of endDate, so both
            // days are fully included. A range that starts and ends on the same day covers that
            // whole day from midnight to its last tick.
            var start = startDate.Date;
            var end = endDate.Date.AddDays(1).AddTicks(-1);
            var result = new Dictionary<string, int>();
            // Every student currently on the roster starts at 0, so the dictionary lists students
            // who spent nothing as well.
            foreach (var name in names)
            {
                result[name] = 0;
            }

            foreach (var record in scoreConsumeRecords)
            {
                if (record.Timestamp < start || record.Timestamp > end)
                    continue;
                if (string.IsNullOrEmpty(record.StudentName))
                    continue;
                // Names in the log that are no longer on the roster still get their own entries,
                // so totals for removed students are kept.
                if (!result.ContainsKey(record.StudentName))
                    result[record.StudentName] = 0;
                // Consume and Undo entries are both just summed, and the negative undo amounts
                // take back earlier spending.
                result[record.StudentName] += record.ScoreDelta;
            }
            return result;
        }
        private bool IsConsumeRecordUndone(string recordId)
        {
            if (string.IsNullOrEmpty(recordId)) return false;
            return scoreConsumeRecords.Any(record =>
                record.Action == ScoreConsumeAction.Undo && record.RelatedId == recordId);
        }

        // 分数统计视图类型文本
        private string GetScoreViewTypeText(ScoreViewType type)
        {
            // Any value other than Consumed or Remaining, Total included, shows the total score
            // label.
            switch (type)
            {
                case ScoreViewType.Consumed: return "消耗分";
                case ScoreViewType.Remaining: return "剩余分";
                default: return "总得分";
            }
        }

        private List<StatsDisplayOption> BuildStatsDisplayOptions()
        {
            // The list order is fixed: the three score views, then the all-attendance entry, then
            // one entry per attendance type. The combo shows the items in this order.
            var options = new List<StatsDisplayOption>
            {
                new StatsDisplayOption
                {
                    Kind = StatsDisplayKind.Score,
                    ScoreViewType = ScoreViewType.Total,
                    DisplayText = "总得分"
                },
                new StatsDisplayOption
                {
                    Kind = StatsDisplayKind.Score,
                    ScoreViewType = ScoreViewType.Consumed,
                    DisplayText = "消耗分"
                },
                new StatsDisplayOption
                {
                    Kind = StatsDisplayKind.Score,
                    ScoreViewType = ScoreViewType.Remaining,
                    DisplayText = "剩余分"
                },
                new StatsDisplayOption
                {
                    Kind = StatsDisplayKind.Attendance,
                    AttendanceType = ATTENDANCE_ALL_KEY,
                    DisplayText = ATTENDANCE_ALL_LABEL
                }
            };

            // One option is added per configured attendance type, so editing attendanceTypes
            // changes the list the next time the combo is refreshed.
            foreach (string attendanceType in attendanceTypes)
            {
                options.Add(new StatsDisplayOption
                {
                    Kind = StatsDisplayKind.Attendance,
                    AttendanceType = attendanceType,
                    DisplayText = attendanceType
                });
            }

            return options;
        }

        private void RefreshStatsDisplayTypeCombo(ComboBox combo)
        {
            if (combo == null) return;

            // The previous item is captured before Items.Clear, because clearing the combo drops
            // its current selection.
            StatsDisplayOption previousSelection = combo.SelectedItem as StatsDisplayOption;
            List<StatsDisplayOption> options = BuildStatsDisplayOptions();

            // BeginUpdate and EndUpdate stop the combo from redrawing once per added item.
            combo.BeginUpdate();
            combo.Items.Clear();
            foreach (StatsDisplayOption option in options)
            {
                combo.Items.Add(option);
            }
            combo.EndUpdate();

            StatsDisplayOption selected = null;
            if (previousSelection != null)
            {
                // The options are new objects, so the old selection is found again by value: kind
                // plus score view, or kind plus attendance type compared case-insensitively. If
                // that attendance type was removed, there is no match.
                selected = options.FirstOrDefault(option =>
                    option.Kind == previousSelection.Kind &&
                    (option.Kind == StatsDisplayKind.Score
                        ? option.ScoreViewType == previousSelection.ScoreViewType
                        : string.Equals(option.AttendanceType, previousSelection.AttendanceType, StringComparison.OrdinalIgnoreCase)));
            }

            // The second fallback is the option that was last applied. It covers a combo that had
            // nothing selected, such as one that was just created.
            if (selected == null && currentStatsDisplayOption != null)
            {
                selected = options.FirstOrDefault(option =>
                    option.Kind == currentStatsDisplayOption.Kind &&
                    (option.Kind == StatsDisplayKind.Score
                        ? option.ScoreViewType == currentStatsDisplayOption.ScoreViewType
                        : string.Equals(option.AttendanceType, currentStatsDisplayOption.AttendanceType, StringComparison.OrdinalIgnoreCase)));
            }

            if (selected == null)
            {
                // The last fallback is the score option for currentScoreViewType, or failing that
                // the first option. An attendance choice that disappeared therefore ends up on a
                // score view.
                selected = options.FirstOrDefault(option =>
                    option.Kind == StatsDisplayKind.Score && option.ScoreViewType == currentScoreViewType)
                    ?? options.FirstOrDefault();
            }

            if (selected != null)
            {
                combo.SelectedItem = selected;
                // currentStatsDisplayOption is kept in step with the combo. currentScoreViewType
                // is only changed for score options, so it keeps the last score view while an
                // attendance view is shown.
                currentStatsDisplayOption = selected;
                if (selected.Kind == StatsDisplayKind.Score)
                {
                    currentScoreViewType = selected.ScoreViewType;
                }
            }
        }

        private bool IsAttendanceDisplay()
        {
            return currentStatsDisplayOption != null &&
                   currentStatsDisplayOption.Kind == StatsDisplayKind.Attendance;
        }

        private string GetSelectedAttendanceType()
        {
            // An empty string here means either that score is being displayed or that all
            // attendance types are selected, and callers have to tell the two apart with
            // IsAttendanceDisplay.
            if (!IsAttendanceDisplay()) return "";
            if (string.IsNullOrEmpty(currentStatsDisplayOption.AttendanceType) ||
                currentStatsDisplayOption.AttendanceType == ATTENDANCE_ALL_KEY)
            {
                return "";
            }
            return currentStatsDisplayOption.AttendanceType;
        }

        private string GetCurrentDisplayUnit()
        {
            // Attendance views count occurrences, so they use the fixed unit "次". Score views use
            // the configured scoreUnit.
            return IsAttendanceDisplay() ? "次" : scoreUnit;
        }

        private string GetCurrentStatsDisplayText()
        {
            // In attendance mode an empty selected type means the all-attendance entry, so its
            // label is shown. Otherwise the label comes from the current score view.
            return IsAttendanceDisplay()
                ? GetSelectedAttendanceType() is string attendanceType && !string.IsNullOrEmpty(attendanceType)
                    ? attendanceType
                    : ATTENDANCE_ALL_LABEL
                : GetScoreViewTypeText(currentScoreViewType);
        }

        // 更新今日得分数据
        private void UpdateTodayScoreData(string studentName, int score)
        {
            try
            {
                // Entries are keyed by today's date in yyyy-MM-dd form. A day's dictionary is
                // created the first time a score is written for that day.
                string todayDateString = DateTime.Now.ToString("yyyy-MM-dd");
                if (!dailyScores.ContainsKey(todayDateString))
                {
                    dailyScores[todayDateString] = new Dictionary<string, int>();
                }

                // score is stored as the student's figure for the day, not added to it. A value of
                // 0 removes the entry, so students with no score do not show up for that day.
                if (score == 0)
                {
                    // 如果得分为0，移除该学生的记录（减分至0时清除）
                    if (dailyScores[todayDateString].ContainsKey(studentName))
                    {
                        dailyScores[todayDateString].Remove(studentName);
                    }
                }
                else
                {
                    // A non-zero score replaces any earlier value for this student today.
                    dailyScores[todayDateString][studentName] = score;
                }
            }
            catch (Exception ex)
            {
                // Failures only reach the console and are not passed to Logger.
                System.Console.WriteLine($"更新今日得分数据失败：{ex.Message}");
            }
        }

        // 执行分组
        private void DivideIntoGroups(int groupCount)
        {
            if (names.Count == 0)
            {
                MessageBox.Show("没有学生可以分组！", "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // A count above the number of students is rejected, so every group gets at least one
            // member.
            if (groupCount <= 0 || groupCount > names.Count)
            {
                MessageBox.Show("分组数量不合理！", "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // 清空之前的分组
            studentGroups.Clear();
            groupDisplayOrder.Clear();
            groupMemberOrder.Clear();

            // 创建学生名单的副本并打乱顺序
            List<string> availableStudents = new List<string>(names);
            // The shuffle works on a copy, so the order of the names roster itself stays the same.
            ShuffleList(availableStudents);

            // The groups are created in order before anyone is assigned, so groupDisplayOrder
            // lists them as group 1 to N.
            for (int i = 1; i <= groupCount; i++)
            {
                string groupName = $"第{i}组";
                groupDisplayOrder.Add(groupName);
                groupMemberOrder[groupName] = new List<string>();
            }

            // 平均分配学生到各组（按打乱后的顺序分配）
            for (int i = 0; i < availableStudents.Count; i++)
            {
                // Students are dealt round-robin by shuffled position. For 10 students and 3
                // groups, positions 0 to 9 go to groups 1,2,3,1,2,3,1,2,3,1, giving sizes 4, 3 and
                // 3.
                int groupIndex = (i % groupCount) + 1;
                string groupName = $"第{groupIndex}组";
                studentGroups[availableStudents[i]] = groupName;
                groupMemberOrder[groupName].Add(availableStudents[i]);
            }

            // The group count is recorded before the layout is normalized and saved, so both of
            // those steps see the new count.
            currentGroupCount = groupCount;
            NormalizeGroupLayoutState();
            SaveGroupsData();
            ShowGroupingResult(groupCount);
        }

        // 显示分组结果
        private void ShowGroupingResult(int groupCount)
        {
            // 统计每组人数
            Dictionary<string, List<string>> groupResults = new Dictionary<string, List<string>>();

            // Students are grouped again by reading the student-to-group map, not
            // groupMemberOrder.
            foreach (var student in studentGroups)
            {
                if (!groupResults.ContainsKey(student.Value))
                {
                    groupResults[student.Value] = new List<string>();
                }
                groupResults[student.Value].Add(student.Key);
            }

            // 显示分组结果
            StringBuilder result = new StringBuilder();
            result.AppendLine($"分组完成！共分为{groupCount}组：\n");

            // Groups are listed from 1 to groupCount by name, and a group with no members is left
            // out.
            for (int i = 1; i <= groupCount; i++)
            {
                string groupName = $"第{i}组";
                if (groupResults.ContainsKey(groupName))
                {
                    result.AppendLine($"{groupName}（{groupResults[groupName].Count}人）：");
                    result.AppendLine(string.Join("、", groupResults[groupName]));
                    result.AppendLine();
                }
            }

            MessageBox.Show(result.ToString(), "分组结果", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        // 显示自定义分组对话框
        private void ShowCustomGroupDialog()
        {
            // The dialog is built in code with fixed pixel sizes, and it is modal over the main
            // form.
            using Form customGroupForm = new Form();
            customGroupForm.Text = "随机分组";
            customGroupForm.Size = new Size(360, 180);
            customGroupForm.StartPosition = FormStartPosition.CenterParent;
            customGroupForm.FormBorderStyle = FormBorderStyle.FixedDialog;
            customGroupForm.MaximizeBox = false;
            customGroupForm.MinimizeBox = false;
            customGroupForm.BackColor = Color.White;
            customGroupForm.ShowInTaskbar = false;

            try
            {
                // A missing or unreadable favicon.ico is ignored, and the dialog then uses the
                // default icon.
                string iconPath = Path.Combine(Application.StartupPath, "favicon.ico");
                if (File.Exists(iconPath)) { customGroupForm.Icon = new Icon(iconPath); }
            }
            catch { /* 忽略异常 */ }

            Label lblPrompt = new Label();
            lblPrompt.Text = "请输入要分成几组：";
            lblPrompt.Font = CreateFont("微软雅黑", 11f, FontStyle.Regular);
            lblPrompt.Location = new Point(30, 30);
            lblPrompt.Size = new Size(200, 25);
            lblPrompt.ForeColor = Color.FromArgb(52, 58, 64);

            TextBox txtGroupCount = new TextBox();
            txtGroupCount.Font = CreateFont("微软雅黑", 12f, FontStyle.Regular);
            txtGroupCount.Location = new Point(240, 28);
            txtGroupCount.Size = new Size(90, 30);
            // The box starts at 8, and SelectAll means typing replaces the default.
            txtGroupCount.Text = "8";
            txtGroupCount.TextAlign = HorizontalAlignment.Center;
            txtGroupCount.SelectAll();

            Button btnOK = new Button();
            btnOK.Text = "确定";
            btnOK.Size = new Size(BUTTON_WIDTH_MEDIUM, BUTTON_HEIGHT);
            btnOK.BackColor = Color.FromArgb(40, 167, 69);
            btnOK.ForeColor = Color.White;
            btnOK.FlatStyle = FlatStyle.Flat;
            btnOK.FlatAppearance.BorderSize = 0;
            btnOK.Font = CreateFont("微软雅黑", FONT_SIZE_NORMAL, FontStyle.Regular);
            btnOK.Cursor = Cursors.Hand;
            btnOK.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;

            Button btnCancel = new Button();
            btnCancel.Text = "取消";
            btnCancel.Size = new Size(BUTTON_WIDTH_MEDIUM, BUTTON_HEIGHT);
            btnCancel.BackColor = Color.FromArgb(108, 117, 125);
            btnCancel.ForeColor = Color.White;
            btnCancel.FlatStyle = FlatStyle.Flat;
            btnCancel.FlatAppearance.BorderSize = 0;
            btnCancel.Font = CreateFont("微软雅黑", FONT_SIZE_NORMAL, FontStyle.Regular);
            btnCancel.Cursor = Cursors.Hand;
            btnCancel.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;

            btnOK.Click += (s, e) =>
            {
                int count;
                // The input is valid only when it is a whole number from 1 to the roster size,
                // which is the same range DivideIntoGroups accepts.
                if (int.TryParse(txtGroupCount.Text, out count) && count > 0 && count <= names.Count)
                {
                    // The dialog is closed before grouping runs, so the result message box does
                    // not appear on top of this dialog.
                    customGroupForm.Close();
                    DivideIntoGroups(count);
                }
                else
                {
                    MessageBox.Show("请输入有效的分组数量！", "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    // After invalid input the dialog stays open, and the text is selected again so
                    // it can be typed over at once.
                    txtGroupCount.SelectAll();
                    txtGroupCount.Focus();
                }
            };

            btnCancel.Click += (s, e) =>
            {
                customGroupForm.Close();
            };

            // Enter in the text box clicks OK directly, in addition to the AcceptButton setting
            // below.
            txtGroupCount.KeyDown += (s, e) =>
            {
                if (e.KeyCode == Keys.Enter)
                {
                    btnOK.PerformClick();
                }
            };

            int margin = PADDING_STANDARD;
            int buttonSpacing = 10;
            int buttonWidth = btnOK.Width;
            int buttonHeight = btnOK.Height;
            // Positions are taken from ClientSize, so the margin is measured inside the window
            // border and title bar.
            int bottomOffset = customGroupForm.ClientSize.Height - margin - buttonHeight;

            // 将按钮靠右摆放
            int rightmostX = customGroupForm.ClientSize.Width - margin - buttonWidth;
            int btnOKX = rightmostX - buttonSpacing - buttonWidth;

            btnCancel.Location = new Point(rightmostX, bottomOffset);
            btnOK.Location = new Point(btnOKX, bottomOffset);

            customGroupForm.Controls.AddRange(new Control[] { lblPrompt, txtGroupCount, btnOK, btnCancel });
            customGroupForm.AcceptButton = btnOK;
            customGroupForm.CancelButton = btnCancel;

            // The rounded corners are applied after the buttons are added, because they must be on
            // the form for the call to reach them.
            ApplyRoundedButtons(customGroupForm, 8);
            // EnterModalScope is paired with ExitModalScope in finally, so the scope is left even
            // if ShowDialog throws.
            EnterModalScope();
            try
            {
                customGroupForm.ShowDialog(this);
            }
            finally
            {
                ExitModalScope();
            }
        }

        // 显示当前分组信息
        private void ShowCurrentGroups()
        {
            // The layout is normalized before the empty check, so the check sees the tidied state.
            NormalizeGroupLayoutState();
            // A layout with group names but no assigned students still gets shown, because only
            // the case with both no assignments and no group count counts as empty.
            if (studentGroups.Count == 0 && currentGroupCount == 0)
            {
                MessageBox.Show("当前没有分组信息！", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            List<string> groupsToRender = new List<string>(groupDisplayOrder);
            if (groupsToRender.Count == 0)
            {
                // When no display order is stored, the group names are taken from the assignments
                // and sorted by name.
                groupsToRender = studentGroups.Values
                    .Distinct()
                    .OrderBy(groupName => groupName)
                    .ToList();
            }

            StringBuilder result = new StringBuilder();
            result.AppendLine($"当前分组情况（共{groupsToRender.Count}组）：\n");

            foreach (string groupName in groupsToRender)
            {
                List<string> members = GetStudentsInGroup(groupName);
                result.AppendLine($"{groupName}（{members.Count}人）：");
                // A group with no members is still listed, with a placeholder, so that every known
                // group appears.
                result.AppendLine(members.Count > 0 ? string.Join("、", members) : "（空组）");
                result.AppendLine();
            }

            // Students not in studentGroups are listed separately, for example those added after
            // grouping was done.
            List<string> unGroupedStudents = names.Where(name => !studentGroups.ContainsKey(name)).ToList();
            if (unGroupedStudents.Count > 0)
            {
                result.AppendLine($"未分组（{unGroupedStudents.Count}人）：");
                result.AppendLine(string.Join("、", unGroupedStudents));
            }

            MessageBox.Show(result.ToString(), "当前分组", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        // 显示分组得分变动通知
        private void ShowGroupScoreChangeNotification(string groupName, int scoreChange, int studentCount)
        {
            // 检查当前是否显示该分组
            string currentName = !string.IsNullOrEmpty(currentDisplayedName) ? currentDisplayedName : lblResult.Text;
            // The notice is shown only when nothing is displayed, when the group itself is
            // displayed, or when the displayed text starts with the group name, such as an earlier
            // "第1组+2" notice. Otherwise the current display is left alone.
            if (!string.IsNullOrEmpty(currentName) && currentName != groupName && !currentName.StartsWith(groupName)) return;

            // Positive changes get an explicit "+" while negative ones already carry their "-". A
            // change of 0 is shown without a sign.
            string changeText = scoreChange > 0 ? $"+{scoreChange}{scoreUnit}" : $"{scoreChange}{scoreUnit}";
            Color flashColor = Color.FromArgb(33, 37, 41);

            lblResult.Text = $"{groupName}{changeText}";

            // 应用字体大小调整规则
            if (isCompactMode) { AdjustFontSize(); } else { AdjustMainLabelFontSize(); }

            // The flash is chosen by whether the change is positive, so 0 gets the same flash as a
            // deduction.
            StartScoreFlashEffect(scoreChange > 0, groupName, flashColor);
        }
    }
}
