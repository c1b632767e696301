/*
 * Builds the roster editor as a modal dialog, saves the edited list, and prunes scores, groups and
 * per-day attendance for students who are no longer on it. A gutter beside the text box draws line
 * numbers for the visible lines and widens to fit the largest number. A polling timer keeps that
 * gutter in step with scrolling, and the dialog's close handler stops the timer. Closing the main
 * window flushes pending scores, config and groups before it releases timers, media players, the
 * RNG and a font. The group helpers give a group's members in their recorded order, apply one
 * score change to each member with a history record per student, and read "第N组" group names as
 * numbers.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using System.IO;
using OfficeOpenXml;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;

namespace RandomNamePicker
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// 显示名单管理界面
        /// </summary>
        private void ShowNameManagerForm()
        {
            // A new dialog is built on every call, and ShowDialog(this) at the end blocks this
            // method until the user closes it.
            using Form nameManagerForm = new Form();
            nameManagerForm.Text = "名单管理";
            nameManagerForm.Size = new Size(600, NAME_MANAGER_HEIGHT);
            nameManagerForm.MinimumSize = new Size(400, 350);
            nameManagerForm.StartPosition = FormStartPosition.CenterParent; // 主窗口内居中
            nameManagerForm.FormBorderStyle = FormBorderStyle.Sizable; // 允许用户调整大小
            nameManagerForm.MaximizeBox = true; // 允许最大化
            nameManagerForm.MinimizeBox = true; // 允许最小化
            nameManagerForm.BackColor = Color.White; // 使用主UI颜色风格

            // 尝试设置favicon图标
            try
            {
                // Any failure to load the icon is swallowed, so the dialog falls back to the
                // default icon.
                string iconPath = Path.Combine(Application.StartupPath, "favicon.ico");
                if (File.Exists(iconPath))
                {
                    nameManagerForm.Icon = new Icon(iconPath);
                }
            }
            catch { }


            // 创建主容器面板
            Panel containerPanel = new Panel();
            containerPanel.Dock = DockStyle.Fill;
            containerPanel.Padding = new Padding(PADDING_STANDARD); // 统一内边距
            containerPanel.BackColor = Color.Transparent;

            // 创建内容面板
            Panel contentPanel = new Panel();
            contentPanel.Dock = DockStyle.Fill;
            contentPanel.BackColor = Color.White;

            // 标题
            Label titleLabel = new Label();
            titleLabel.Text = "学生名单编辑";
            titleLabel.Font = CreateFont("微软雅黑", 14, FontStyle.Bold);
            titleLabel.ForeColor = Color.FromArgb(52, 58, 64);
            titleLabel.AutoSize = false;
            titleLabel.Location = new Point(0, 0);
            titleLabel.Dock = DockStyle.Top;
            titleLabel.Height = 40;
            titleLabel.TextAlign = ContentAlignment.MiddleLeft;

            // 说明标签
            Label helpLabel = new Label();
            helpLabel.Text = "请在下方文本框中编辑学生名单，每行一个姓名：";
            helpLabel.Font = CreateFont("微软雅黑", FONT_SIZE_NORMAL, FontStyle.Regular);
            helpLabel.ForeColor = Color.FromArgb(108, 117, 125);
            helpLabel.AutoSize = true;
            helpLabel.Dock = DockStyle.Top;
            helpLabel.Height = 30;
            helpLabel.TextAlign = ContentAlignment.BottomLeft;

            // 创建文本框
            TextBox nameTextBox = new TextBox();
            nameTextBox.Multiline = true;
            nameTextBox.ScrollBars = ScrollBars.Vertical;
            nameTextBox.Font = CreateFont("微软雅黑", 13, FontStyle.Regular);
            nameTextBox.Dock = DockStyle.Fill;
            nameTextBox.BorderStyle = BorderStyle.FixedSingle;
            nameTextBox.BackColor = Color.White;

            // 文本容器（容纳文本框与行号面板，背景白色无边框）
            Panel textContainer = new Panel();
            textContainer.Dock = DockStyle.Fill;
            textContainer.BackColor = Color.White;
            textContainer.Padding = new Padding(0);

            // 行号面板（左侧，与容器等高，跟随动态宽度）
            Panel lineNumberPanel = new Panel();
            lineNumberPanel.Dock = DockStyle.Left;
            lineNumberPanel.Width = 45; // 初始宽度
            lineNumberPanel.BackColor = Color.FromArgb(248, 249, 250);
            lineNumberPanel.BorderStyle = BorderStyle.FixedSingle;
            // The handler redraws only the visible numbers. It locates the first visible line from
            // the character at client point (1,1), then walks down until a line's top lies below
            // the panel.
            lineNumberPanel.Paint += (s, e) =>
            {
                e.Graphics.Clear(lineNumberPanel.BackColor);
                int totalLines = Math.Max(1, nameTextBox.Lines.Length);
                int firstVisibleLineIdx = nameTextBox.GetLineFromCharIndex(
                    nameTextBox.GetCharIndexFromPosition(new Point(1, 1)));
                if (firstVisibleLineIdx < 0) firstVisibleLineIdx = 0;

                using (SolidBrush brush = new SolidBrush(Color.FromArgb(108, 117, 125)))
                {
                    for (int i = firstVisibleLineIdx; i < totalLines; i++)
                    {
                        int charIndex = nameTextBox.GetFirstCharIndexFromLine(i);
                        // GetFirstCharIndexFromLine returns -1 for a line past the end, which ends
                        // drawing.
                        if (charIndex < 0) break;
                        var pos = nameTextBox.GetPositionFromCharIndex(charIndex);
                        int y = pos.Y; // 行顶部
                        // Lines that start below the panel's bottom edge are off screen, so
                        // drawing stops there.
                        if (y > lineNumberPanel.Height) break;

                        string num = (i + 1).ToString();
                        // 计算本行高度（基于下一行位置差或字体高度）
                        int lineH = nameTextBox.Font.Height;
                        if (i + 1 < totalLines)
                        {
                            int nextStart = nameTextBox.GetFirstCharIndexFromLine(i + 1);
                            if (nextStart >= 0)
                            {
                                var nextPos = nameTextBox.GetPositionFromCharIndex(nextStart);
                                if (nextPos.Y > y) lineH = nextPos.Y - y;
                            }
                        }
                        // 垂直居中到本行
                        Size numSize = TextRenderer.MeasureText(
                            e.Graphics, num, nameTextBox.Font, new Size(int.MaxValue, int.MaxValue),
                            TextFormatFlags.NoPadding);
                        // Math.Max keeps the offset from going negative when the number is taller
                        // than the line.
                        int drawY = y + Math.Max(0, (lineH - numSize.Height) / 2);
                        // Numbers are right-aligned in the panel width minus 6 px, which leaves a
                        // gap before the text box.
                        int drawW = Math.Max(0, lineNumberPanel.Width - 6);
                        Rectangle rect = new Rectangle(0, drawY, drawW, numSize.Height);
                        TextRenderer.DrawText(e.Graphics, num, nameTextBox.Font, rect,
                            Color.FromArgb(108, 117, 125),
                            TextFormatFlags.Right | TextFormatFlags.NoPadding);
                    }
                }
            };

            // 更新行号与面板宽度（动态宽度以容纳更大行号）
            Action refreshLineNumbers = () =>
            {
                // Width follows the digit count of the line total. With 120 lines, "999" is
                // measured and 12 px added, and the width never drops below 40.
                int totalLines = Math.Max(1, nameTextBox.Lines.Length);
                int digits = totalLines.ToString().Length; // 1..5 等
                string sample = new string('9', digits);
                int panelWidth = TextRenderer.MeasureText(sample, nameTextBox.Font).Width + 12;
                lineNumberPanel.Width = Math.Max(40, panelWidth);
                lineNumberPanel.Invalidate();
            };
            // Text and font changes can alter the digit count, so they resize the gutter. Resize,
            // wheel and key events only need a repaint.
            nameTextBox.TextChanged += (s, e) => refreshLineNumbers();
            nameTextBox.Resize += (s, e) => lineNumberPanel.Invalidate();
            nameTextBox.FontChanged += (s, e) => refreshLineNumbers();
            nameTextBox.MouseWheel += (s, e) => lineNumberPanel.Invalidate();
            nameTextBox.KeyUp += (s, e) => lineNumberPanel.Invalidate();
            lineNumberPanel.MouseDown += (s, e) => nameTextBox.Focus();



            // 定时刷新行号（应对缩放、滚动等改变首行）
            int lastFirstLine = -1;
            // Every 100 ms the timer compares the first visible line with the last one seen and
            // repaints only on a change. This also catches scrolling that raises none of the
            // hooked events, such as dragging the scrollbar.
            System.Windows.Forms.Timer lineNumberTimer = new System.Windows.Forms.Timer();
            lineNumberTimer.Interval = 100;
            lineNumberTimer.Tick += (s, e) =>
            {
                int firstVisibleLineIdx = nameTextBox.GetLineFromCharIndex(
                    nameTextBox.GetCharIndexFromPosition(new Point(1, 1)));
                if (firstVisibleLineIdx != lastFirstLine)
                {
                    lastFirstLine = firstVisibleLineIdx;
                    lineNumberPanel.Invalidate();
                }
            };
            lineNumberTimer.Start();

            // 加入到容器
            textContainer.Controls.Add(nameTextBox);
            // The gutter is added after the text box, so WinForms docks it first to the left edge
            // and the Fill text box takes the remaining space.
            textContainer.Controls.Add(lineNumberPanel);

            // 加载现有名单
            try
            {
                // The list file sits in the application base directory and is read as UTF-8. When
                // it is missing, or reading it throws, the in-memory names are shown instead.
                string filePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "学生姓名.txt");
                if (File.Exists(filePath))
                {
                    string[] lines = File.ReadAllLines(filePath, Encoding.UTF8);
                    nameTextBox.Text = string.Join(Environment.NewLine, lines);
                }
                else
                {
                    nameTextBox.Text = string.Join(Environment.NewLine, names);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("加载名单失败：" + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
                nameTextBox.Text = string.Join(Environment.NewLine, names);
            }

            // 初始填充一次行号面板
            refreshLineNumbers();

            // 按钮面板
            Panel buttonPanel = new Panel();
            buttonPanel.Height = 60;
            buttonPanel.Dock = DockStyle.Bottom;
            buttonPanel.BackColor = Color.White;

            // 按钮容器（使用表格布局实现等比分配）
            TableLayoutPanel buttonContainer = new TableLayoutPanel();
            // The container is not docked. It sits at y=18 inside the 60 px panel, and
            // updateButtonLayout sets its width.
            buttonContainer.Height = 35; // 调整按钮容器高度
            buttonContainer.Location = new Point(0, 18);
            buttonContainer.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            buttonContainer.ColumnCount = 6;
            buttonContainer.RowCount = 1;
            buttonContainer.CellBorderStyle = TableLayoutPanelCellBorderStyle.None;
            buttonContainer.BackColor = Color.White;
            buttonContainer.Margin = new Padding(0);
            buttonContainer.Padding = new Padding(0);

            // 设置列宽百分比：第三列略宽，总和100%
            buttonContainer.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 16f));
            buttonContainer.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 16f));
            buttonContainer.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 20f));
            buttonContainer.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 16f));
            buttonContainer.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 16f));
            buttonContainer.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 16f));

            // 创建按钮
            Button btnRandomGroup = new Button();
            btnRandomGroup.Text = "随机分组";
            btnRandomGroup.Dock = DockStyle.Fill;
            btnRandomGroup.Margin = new Padding(0, 0, 5, 0);
            btnRandomGroup.BackColor = Color.FromArgb(255, 193, 7);
            btnRandomGroup.ForeColor = Color.White;
            btnRandomGroup.FlatStyle = FlatStyle.Flat;
            btnRandomGroup.FlatAppearance.BorderSize = 0;
            btnRandomGroup.Font = CreateFont("微软雅黑", 9, FontStyle.Regular);
            btnRandomGroup.Cursor = Cursors.Hand;

            btnRandomGroup.Click += (s, e) => ShowCustomGroupDialog();

            // 清除分组
            Button btnClearGroups = new Button();
            btnClearGroups.Text = "清除分组";
            btnClearGroups.Dock = DockStyle.Fill;
            btnClearGroups.Margin = new Padding(0, 0, 5, 0);
            btnClearGroups.BackColor = Color.FromArgb(220, 53, 69);
            btnClearGroups.ForeColor = Color.White;
            btnClearGroups.FlatStyle = FlatStyle.Flat;
            btnClearGroups.FlatAppearance.BorderSize = 0;
            btnClearGroups.Font = CreateFont("微软雅黑", 9, FontStyle.Regular);
            btnClearGroups.Cursor = Cursors.Hand;

            // Clearing groups takes effect at once and is persisted by SaveGroupsData. Closing the
            // dialog without pressing 确定 does not undo it.
            btnClearGroups.Click += (s, e) =>
            {
                if (MessageBox.Show("确定要清除所有分组吗？", "确认",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                {
                    // currentGroupCount is reset along with the mapping, so group state starts
                    // empty.
                    studentGroups.Clear();
                    currentGroupCount = 0;
                    groupDisplayOrder.Clear();
                    groupMemberOrder.Clear();
                    SaveGroupsData();
                    MessageBox.Show("分组已清除！", "提示",
                        MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            };

            // 查看分组
            Button btnViewGroups = new Button();
            btnViewGroups.Text = "查看分组";
            btnViewGroups.Dock = DockStyle.Fill;
            btnViewGroups.Margin = new Padding(0, 0, 5, 0);
            btnViewGroups.BackColor = Color.FromArgb(111, 66, 193);
            btnViewGroups.ForeColor = Color.White;
            btnViewGroups.FlatStyle = FlatStyle.Flat;
            btnViewGroups.FlatAppearance.BorderSize = 0;
            btnViewGroups.Font = CreateFont("微软雅黑", 9, FontStyle.Regular);
            btnViewGroups.Cursor = Cursors.Hand;

            btnViewGroups.Click += (s, e) => ShowCurrentGroups();

            // 手动分组按钮
            Button btnManualGroup = new Button();
            btnManualGroup.Text = "手动分组";
            btnManualGroup.Dock = DockStyle.Fill;
            btnManualGroup.Margin = new Padding(0, 0, 5, 0);
            btnManualGroup.BackColor = Color.FromArgb(40, 167, 69);
            btnManualGroup.ForeColor = Color.White;
            btnManualGroup.FlatStyle = FlatStyle.Flat;
            btnManualGroup.FlatAppearance.BorderSize = 0;
            btnManualGroup.Font = CreateFont("微软雅黑", 9, FontStyle.Regular);
            btnManualGroup.Cursor = Cursors.Hand;

            btnManualGroup.Click += (s, e) => ShowManualGroupingForm();

            // 保存名单
            Button btnSave = new Button();
            btnSave.Text = "确定";
            btnSave.Dock = DockStyle.Fill;
            btnSave.Margin = new Padding(0, 0, 5, 0);
            btnSave.BackColor = Color.FromArgb(40, 167, 69);
            btnSave.ForeColor = Color.White;
            btnSave.FlatStyle = FlatStyle.Flat;
            btnSave.FlatAppearance.BorderSize = 0;
            btnSave.Font = CreateFont("微软雅黑", 9, FontStyle.Regular);
            btnSave.Cursor = Cursors.Hand;
            ApplyRoundedButtonStyle(btnSave, 8);

            // 关闭按钮
            Button btnClose = new Button();
            btnClose.Text = "关闭";
            btnClose.Dock = DockStyle.Fill;
            btnClose.Margin = new Padding(0);
            btnClose.BackColor = Color.FromArgb(108, 117, 125);
            btnClose.ForeColor = Color.White;
            btnClose.FlatStyle = FlatStyle.Flat;
            btnClose.FlatAppearance.BorderSize = 0;
            btnClose.Font = CreateFont("微软雅黑", 9, FontStyle.Regular);
            btnClose.Cursor = Cursors.Hand;
            ApplyRoundedButtonStyle(btnClose, 8);

            // 将按钮添加到容器（自左向右：手动分组、查看分组、随机分组、清除分组、确定、关闭）
            buttonContainer.Controls.Add(btnManualGroup, 0, 0);
            buttonContainer.Controls.Add(btnViewGroups, 1, 0);
            buttonContainer.Controls.Add(btnRandomGroup, 2, 0);
            buttonContainer.Controls.Add(btnClearGroups, 3, 0);
            buttonContainer.Controls.Add(btnSave, 4, 0);
            buttonContainer.Controls.Add(btnClose, 5, 0);

            // 动态调整按钮容器宽度，保证左右对齐并随窗口变化
            Action updateButtonLayout = () =>
            {
                // The width comes from the panel's client width and is recomputed on panel and
                // form size changes. It is also set once now so the first layout is correct.
                buttonContainer.Width = buttonPanel.ClientSize.Width;
            };
            buttonPanel.SizeChanged += (s, e) => updateButtonLayout();
            nameManagerForm.SizeChanged += (s, e) => updateButtonLayout();
            updateButtonLayout();

            // 按钮事件
            btnSave.Click += (s, e) =>
            {
                try
                {
                    // 获取文本框内容并验证
                    string[] lines = nameTextBox.Text.Split(new[] { Environment.NewLine, "\n", "\r" },
                        StringSplitOptions.RemoveEmptyEntries);
                    string[] validNames = lines.Select(name => name.Trim())
                        .Where(name => !string.IsNullOrEmpty(name))
                        .ToArray();

                    // An empty list is refused. Nothing is written and the dialog stays open for
                    // more editing.
                    if (validNames.Length == 0)
                    {
                        MessageBox.Show("名单不能为空！", "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        return;
                    }

                    // 防止重复姓名：随机点名/分组/积分是按姓名寻址的，重复会导致状态错乱
                    List<string> duplicateNames = validNames
                        .GroupBy(name => name, StringComparer.Ordinal)
                        .Where(group => group.Count() > 1)
                        .Select(group => group.Key)
                        .OrderBy(name => name)
                        .ToList();

                    if (duplicateNames.Count > 0)
                    {
                        string duplicateText = string.Join("、", duplicateNames.Take(10));
                        if (duplicateNames.Count > 10)
                        {
                            duplicateText += " 等";
                        }

                        MessageBox.Show("名单中存在重复姓名：" + duplicateText + "\n\n请先改为唯一标识（例如：张三(1)、张三(2)）后再保存。",
                            "重复姓名", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        return;
                    }

                    // 保存到文件
                    string filePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "学生姓名.txt");
                    // WriteAllLines replaces the file's whole contents. If a later step throws,
                    // the new list is already on disk.
                    File.WriteAllLines(filePath, validNames, Encoding.UTF8);

                    // 更新内存中的名单
                    names.Clear();
                    names.AddRange(validNames);
                    // The pick pool is rebuilt from the full new roster and reshuffled, so any
                    // progress through the previous pool is dropped.
                    remainingNames = new List<string>(names);
                    ShuffleList(remainingNames); // 重新洗牌
                    // 顺序点名持久化索引不应被重置为0（否则关闭应用后重新打开可能变成第1位）
                    if (sequentialIndex < 0 || sequentialIndex >= names.Count) sequentialIndex = 0;

                    lblTotal.Text = string.Format("总人数：{0}", names.Count);
                    UpdateStatus();
                    // 重新验证积分数据
                    List<string> toRemove = studentScores.Keys.Where(name => !names.Contains(name)).ToList();
                    foreach (var name in toRemove)
                    {
                        studentScores.Remove(name);
                    }

                    // 清除已删除学生的分组
                    List<string> groupsToRemove = studentGroups.Keys.Where(name => !names.Contains(name)).ToList();
                    foreach (var name in groupsToRemove)
                    {
                        studentGroups.Remove(name);
                    }

                    // 清除已删除学生的每日考勤记录
                    foreach (var dateKey in dailyAttendance.Keys.ToList())
                    {
                        var dayData = dailyAttendance[dateKey];
                        var dayToRemove = dayData.Keys.Where(name => !names.Contains(name)).ToList();
                        foreach (var name in dayToRemove)
                        {
                            dayData.Remove(name);
                        }
                        // 保存清理后的当日数据
                        SaveDailyAttendanceData(dateKey);
                    }

                    // Scores and groups are saved only after pruning, so the files never keep
                    // entries for removed students. The dialog closes only when every step
                    // succeeds; any exception shows the message and leaves it open.
                    SaveScoresData();
                    SaveGroupsData();

                    MessageBox.Show(string.Format("名单保存成功！\n当前共有 {0} 名学生。", names.Count), "成功",
                        MessageBoxButtons.OK, MessageBoxIcon.Information);
                    nameManagerForm.Close();
                }
                catch (Exception ex)
                {
                    MessageBox.Show("保存名单失败：" + ex.Message, "错误",
                        MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            };

            btnClose.Click += (s, e) => { nameManagerForm.Close(); };

            // 组装控件
            buttonPanel.Controls.Add(buttonContainer);
            // Controls docked later are laid out first: the title takes the top, the help label
            // goes beneath it, and the text area fills the rest. The same rule puts buttonPanel at
            // the bottom under contentPanel.
            contentPanel.Controls.Add(textContainer);
            contentPanel.Controls.Add(helpLabel);
            contentPanel.Controls.Add(titleLabel);
            containerPanel.Controls.Add(contentPanel);
            containerPanel.Controls.Add(buttonPanel);
            nameManagerForm.Controls.Add(containerPanel);

            // 统一应用圆角按钮样式
            ApplyRoundedButtons(nameManagerForm, 8);

            // 窗口关闭后停止并释放行号刷新定时器
            nameManagerForm.FormClosed += (s, e) =>
            {
                // The timer's Tick handler touches the dialog's controls, so it is stopped and
                // disposed as soon as the dialog closes.
                lineNumberTimer.Stop();
                lineNumberTimer.Dispose();
            };

            // 显示窗体
            nameManagerForm.ShowDialog(this);
        }

        /// <summary>
        /// 主窗口关闭时释放资源
        /// </summary>
        private void MainForm_FormClosed(object sender, FormClosedEventArgs e)
        {
            try
            {
                // Hotkeys are unregistered first. The pending saves then run before anything they
                // might use is disposed.
                UnregisterGlobalHotkeys();

                // 关闭前立即保存未落盘的积分和配置
                if (needSaveScores) SaveScoresDataImmediate();
                if (needSaveConfig) SaveUserConfigImmediate();

                // 关闭前立即保存待落盘的分组/考勤（防止崩溃或强制结束导致数据丢失）
                SaveGroupsDataImmediate();

                // 释放RNG
                rng?.Dispose();

                // 释放定时器
                numberInputTimer?.Stop();
                // Each timer is stopped before it is disposed, so no Tick runs during shutdown.
                numberInputTimer?.Dispose();
                refreshDebounceTimer?.Stop();
                refreshDebounceTimer?.Dispose();
                saveDebounceTimer?.Stop();
                saveDebounceTimer?.Dispose();
                midnightTimer?.Stop();
                midnightTimer?.Dispose();

                // 关闭媒体播放器并释放资源
                addScoreMediaPlayer?.Close();
                // Each media player is closed and its reference cleared, so nothing uses a closed
                // player afterwards.
                addScoreMediaPlayer = null;
                subScoreMediaPlayer?.Close();
                subScoreMediaPlayer = null;
                attendanceMediaPlayer?.Close();
                attendanceMediaPlayer = null;

                // 释放字体资源
                DisposeFontSafely(lblResult.Font);
            }
            catch (Exception ex)
            {
                // 日志记录，避免崩溃
                Console.WriteLine("释放资源时发生错误：" + ex.Message);
            }
        }



        /// <summary>
        /// 为分组增加积分
        /// </summary>
        /// <param name="groupName">组名</param>
        /// <param name="scoreChange">分值变化</param>
        private void AddScoreToGroup(string groupName, int scoreChange)
        {
            // Only members still on the current roster are counted and scored.
            var studentsInGroup = GetStudentsInGroup(groupName);

            if (studentsInGroup.Count == 0)
            {
                MessageBox.Show(groupName + "中没有学生！", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // One timestamp is shared by every record from this call, so all members of a single
            // group operation get the same Timestamp and TargetDate.
            DateTime nowTime = DateTime.Now;
            DateTime targetDate = nowTime.Date;

            // 批量处理：逐个加分并记录变更
            foreach (string student in studentsInGroup)
            {
                // 更新学生积分
                if (!studentScores.ContainsKey(student))
                {
                    // A student with no score entry starts at 0. With a change of +2, a missing
                    // entry becomes 2.
                    studentScores[student] = 0;
                }
                studentScores[student] += scoreChange;

                // 同时写入今日数据（快速加分会同时更新总积分和今日积分）
                UpdateTodayScoreData(student, studentScores[student]);
                // 记录变更
                if (scoreChange != 0)
                {
                    scoreChangeRecords.Add(new ScoreChangeRecord
                    {
                        Id = Guid.NewGuid().ToString("N"),
                        StudentName = student,
                        ScoreDelta = scoreChange,
                        Timestamp = nowTime,
                        Action = ScoreChangeAction.Change,
                        RelatedId = "",
                        TargetDate = targetDate
                    });
                }
            }
            // 保存变更记录
            if (scoreChange != 0)
            {
                SaveScoreChangeRecords();
            }

            // 立即保存积分数据（快速加分立即保存，无延迟）
            SaveScoresDataImmediate();

            // 播放音效
            PlayScoreSound(scoreChange > 0);

            // 记录操作
            RecordScoreChange(groupName, scoreChange, true, studentsInGroup.Count);

            // 显示通知
            ShowGroupScoreChangeNotification(groupName, scoreChange, studentsInGroup.Count);
        }

        /// <summary>
        /// 获取指定组的学生列表
        /// </summary>
        private List<string> GetStudentsInGroup(string groupName)
        {
            // Live actions such as scoring always use the roster-filtered variant.
            return GetStudentsInGroupCore(groupName, currentNamesOnly: true);
        }

        /// <summary>
        /// 获取指定组的学生列表（统一核心实现）
        /// </summary>
        /// <param name="currentNamesOnly">
        /// true  => 仅返回当前名单中存在的学生（用于点名、分组、加减分等实时场景）
        /// false => 返回历史分组数据（可能包含已从名单移除的姓名，用于历史记录/Excel报表）
        /// </param>
        private List<string> GetStudentsInGroupCore(string groupName, bool currentNamesOnly)
        {
            // The set holds every student mapped to the group, including names no longer on the
            // roster. Membership decides which entries of the recorded order are still valid.
            HashSet<string> groupedStudents = new HashSet<string>(studentGroups
                .Where(kvp => kvp.Value == groupName)
                .Select(kvp => kvp.Key));

            if (groupedStudents.Count == 0)
            {
                return new List<string>();
            }

            // The roster set is built only when filtering, and null means no filter.
            HashSet<string> currentNameSet = currentNamesOnly ? new HashSet<string>(names) : null;
            List<string> orderedMembers = new List<string>();
            HashSet<string> added = new HashSet<string>();

            // 优先按分组操作时记录的原始顺序输出（更符合人工成员顺序）
            List<string> preferredOrder;
            // Members come first in their recorded order. Entries no longer in the group, or
            // absent from the roster, are skipped, and the added set drops repeats.
            if (groupMemberOrder.TryGetValue(groupName, out preferredOrder))
            {
                foreach (string member in preferredOrder)
                {
                    if (!groupedStudents.Contains(member))
                    {
                        continue;
                    }

                    if (currentNameSet != null && !currentNameSet.Contains(member))
                    {
                        continue;
                    }

                    if (added.Add(member))
                    {
                        orderedMembers.Add(member);
                    }
                }
            }

            // 补齐记录顺序中不存在、但当前分组里仍有效的残留成员（例如早期旧数据或历史不一致）
            foreach (var kvp in studentGroups)
            {
                if (kvp.Value != groupName)
                {
                    continue;
                }

                if (currentNameSet != null && !currentNameSet.Contains(kvp.Key))
                {
                    continue;
                }

                if (added.Add(kvp.Key))
                {
                    orderedMembers.Add(kvp.Key);
                }
            }

            return orderedMembers;
        }

        /// <summary>
        /// 将“形如第N组”的组名解析为整数编号
        /// </summary>
        /// <param name="groupName">组名，如第3组</param>
        /// <param name="groupNumber">解析出的编号</param>
        /// <returns>是否为有效的编号组名</returns>
        private bool TryGetGroupNumber(string groupName, out int groupNumber)
        {
            // groupNumber is 0 whenever the method returns false.
            groupNumber = 0;

            if (!IsGroupPickName(groupName))
            {
                return false;
            }

            // The text between the first and last characters is parsed, and only positive numbers
            // count. "第12组" gives 12, while "第0组" and "第-1组" return false.
            return int.TryParse(groupName.Substring(1, groupName.Length - 2), out groupNumber) && groupNumber > 0;
        }

        /// <summary>
        /// 得到给定组名中编号最大的组号
        /// </summary>
        private int GetMaxGroupNumber(IEnumerable<string> groupNames)
        {
            // The result is 0 for null input or when no name parses. ["第2组","第10组"] gives 10,
            // and names that fail parsing are ignored.
            int maxGroupNumber = 0;

            if (groupNames == null)
            {
                return maxGroupNumber;
            }

            foreach (string groupName in groupNames)
            {
                int groupNumber;
                if (TryGetGroupNumber(groupName, out groupNumber) && groupNumber > maxGroupNumber)
                {
                    maxGroupNumber = groupNumber;
                }
            }

            return maxGroupNumber;
        }
    }
}
