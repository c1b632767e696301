/*
 * Builds the inline date-filter bar of the statistics score tab and handles keyboard work on the
 * student grid. Arrow keys move a single selection, and the add and subtract score keys change one
 * or several students' points for a chosen day. Every filter control funnels into
 * ApplyScoreTimeFilter, which writes the shared currentFilter state, recomputes the displayed
 * values and redraws the grid and status bar. A score edit updates studentScores when the target
 * day is today, or the per-day dailyScores map otherwise. It then persists and logs the change and
 * re-runs the single-day filter, so an open statistics window shows the new numbers with the
 * previous selection re-highlighted. The selection lives in selectedStudents and is mirrored as a
 * comma-joined string in the grid panel's Tag.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Media;
using System.Windows.Forms;
using OfficeOpenXml;
using System.Collections.Concurrent;

namespace RandomNamePicker
{
    /// <summary>
    /// 主窗体
    /// </summary>
    public partial class MainForm : Form
    {
        #region 筛选状态管理方法

        /// <summary>
        /// 创建得分标签页的内嵌时间筛选栏
        /// </summary>
        /// <param name="scoreTabPage">得分标签页</param>
        /// <returns>内嵌筛选面板</returns>
        private Panel CreateScoreInlineFilterPanel(TabPage scoreTabPage)
        {
            // Lays the bar out with absolute coordinates. The filter controls are locals captured
            // by the event lambdas below, so the bar's state lives in those closures; only the
            // display-type combo is also kept in a field.
            Panel filterPanel = new Panel();
            filterPanel.BackColor = System.Drawing.Color.Transparent; // 透明背景
            
            int xPos = 0;
            int yPos = 0;

            // 模式选择标签和下拉框
            Label modeLabel = new Label();
            modeLabel.Text = "模式:";
            modeLabel.Font = new System.Drawing.Font("微软雅黑", 9F, System.Drawing.FontStyle.Regular);
            modeLabel.ForeColor = System.Drawing.Color.FromArgb(73, 80, 87);
            modeLabel.Location = new System.Drawing.Point(xPos, yPos + 3);
            modeLabel.Size = new System.Drawing.Size(40, 20);
            modeLabel.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            filterPanel.Controls.Add(modeLabel);
            // xPos advances by each control's width plus a gap. From 45 for the mode combo, the
            // running totals give 120 for the date label, 185 for the date pickers, 305 for the
            // '至' label, 325 for the end picker, 445 for the reset button, 525 for the sort label
            // and 565 for the sort combo.
            xPos += 45;

            // 模式下拉框
            ComboBox cmbMode = new ComboBox();
            cmbMode.Font = new System.Drawing.Font("微软雅黑", 9F, System.Drawing.FontStyle.Regular);
            cmbMode.DropDownStyle = ComboBoxStyle.DropDownList;
            // OwnerDrawFixed makes the combo raise DrawItem for every row, so the handler below
            // must paint the background, the text and the focus rectangle itself, or the items
            // would show blank.
            cmbMode.DrawMode = DrawMode.OwnerDrawFixed;
            cmbMode.Items.AddRange(new object[] { "单日", "时间段" });
            // Index 0 is single-day mode. It is set before the SelectedIndexChanged handler is
            // attached, so building the bar does not start a filter pass from here.
            cmbMode.SelectedIndex = 0;
            cmbMode.Location = new System.Drawing.Point(xPos, yPos);
            cmbMode.Size = new System.Drawing.Size(70, 25);
            // 统一文字对齐方式
            cmbMode.DrawItem += (s, e) => {
                // DrawItem can arrive with Index -1 when there is no item to paint, for example
                // while nothing is selected; indexing Items with it would throw.
                if (e.Index < 0) return;
                e.DrawBackground();
                string text = cmbMode.Items[e.Index].ToString() ?? "";
                using (Brush brush = new SolidBrush(e.ForeColor))
                {
                    using StringFormat format = new StringFormat();
                    format.Alignment = StringAlignment.Center;
                    format.LineAlignment = StringAlignment.Center;
                    // Centering the text both ways inside e.Bounds makes it line up the same in
                    // the closed box and in the drop-down list.
                    e.Graphics.DrawString(text, e.Font, brush, e.Bounds, format);
                }
                e.DrawFocusRectangle();
            };
            filterPanel.Controls.Add(cmbMode);
            xPos += 75;

            // 日期标签
            Label dateLabel = new Label();
            dateLabel.Text = "选择日期:";
            dateLabel.Font = new System.Drawing.Font("微软雅黑", 9F, System.Drawing.FontStyle.Regular);
            dateLabel.ForeColor = System.Drawing.Color.FromArgb(73, 80, 87);
            dateLabel.Location = new System.Drawing.Point(xPos, yPos + 3);
            dateLabel.Size = new System.Drawing.Size(60, 20);
            dateLabel.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            filterPanel.Controls.Add(dateLabel);
            xPos += 65;

            // 单日选择控件
            DateTimePicker dtpSingleDate = new DateTimePicker();
            dtpSingleDate.Font = new System.Drawing.Font("微软雅黑", 9F, System.Drawing.FontStyle.Regular);
            dtpSingleDate.Format = DateTimePickerFormat.Short;
            dtpSingleDate.Value = DateTime.Now;
            dtpSingleDate.Location = new System.Drawing.Point(xPos, yPos);
            dtpSingleDate.Size = new System.Drawing.Size(110, 25);
            // The single-day picker and the start picker share one location at x=185. The mode
            // combo keeps exactly one of them visible.
            filterPanel.Controls.Add(dtpSingleDate);

            // 时间段开始日期控件（初始隐藏）
            DateTimePicker dtpStartDate = new DateTimePicker();
            dtpStartDate.Font = new System.Drawing.Font("微软雅黑", 9F, System.Drawing.FontStyle.Regular);
            dtpStartDate.Format = DateTimePickerFormat.Short;
            // The start picker defaults to seven days before now and the end picker to now, so
            // switching to range mode first shows the last week.
            dtpStartDate.Value = DateTime.Now.AddDays(-7);
            dtpStartDate.Location = new System.Drawing.Point(xPos, yPos);
            dtpStartDate.Size = new System.Drawing.Size(110, 25);
            dtpStartDate.Visible = false;
            filterPanel.Controls.Add(dtpStartDate);
            // xPos steps over the shared picker slot once. The '至' label and end picker placed
            // next take up space only when range mode shows them.
            xPos += 120;

            // "至"标签（初始隐藏）
            Label toLabel = new Label();
            toLabel.Text = "至";
            toLabel.Font = new System.Drawing.Font("微软雅黑", 9F, System.Drawing.FontStyle.Regular);
            toLabel.ForeColor = System.Drawing.Color.FromArgb(73, 80, 87);
            toLabel.Location = new System.Drawing.Point(xPos, yPos + 3);
            toLabel.Size = new System.Drawing.Size(15, 20);
            toLabel.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            toLabel.Visible = false;
            filterPanel.Controls.Add(toLabel);
            xPos += 20;

            // 时间段结束日期控件（初始隐藏）
            DateTimePicker dtpEndDate = new DateTimePicker();
            dtpEndDate.Font = new System.Drawing.Font("微软雅黑", 9F, System.Drawing.FontStyle.Regular);
            dtpEndDate.Format = DateTimePickerFormat.Short;
            dtpEndDate.Value = DateTime.Now;
            dtpEndDate.Location = new System.Drawing.Point(xPos, yPos);
            dtpEndDate.Size = new System.Drawing.Size(110, 25);
            dtpEndDate.Visible = false;
            filterPanel.Controls.Add(dtpEndDate);
            xPos += 120;

            // 重置筛选按钮
            System.Windows.Forms.Button btnReset = new System.Windows.Forms.Button();
            btnReset.Text = "重置筛选";
            btnReset.Font = new System.Drawing.Font("微软雅黑", 9F, System.Drawing.FontStyle.Regular);
            btnReset.BackColor = System.Drawing.Color.FromArgb(108, 117, 125);
            btnReset.ForeColor = System.Drawing.Color.White;
            btnReset.FlatStyle = FlatStyle.Flat;
            btnReset.FlatAppearance.BorderSize = 0;
            // The sequential position here is 445, which is the range-mode slot. The button is
            // moved to 305 further down for the initial single-day layout.
            btnReset.Location = new System.Drawing.Point(xPos, yPos);
            btnReset.Size = new System.Drawing.Size(70, 25);
            btnReset.Cursor = Cursors.Hand;
            filterPanel.Controls.Add(btnReset);
            xPos += 80;

            // 排序标签
            Label sortLabel = new Label();
            sortLabel.Text = "排序:";
            sortLabel.Font = new System.Drawing.Font("微软雅黑", 9F, System.Drawing.FontStyle.Regular);
            sortLabel.ForeColor = System.Drawing.Color.FromArgb(73, 80, 87);
            sortLabel.Location = new System.Drawing.Point(xPos, yPos + 3);
            sortLabel.Size = new System.Drawing.Size(35, 20);
            sortLabel.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            filterPanel.Controls.Add(sortLabel);
            xPos += 40;

            // 排序下拉框
            ComboBox cmbSortMode = new ComboBox();
            cmbSortMode.Font = new System.Drawing.Font("微软雅黑", 9F, System.Drawing.FontStyle.Regular);
            cmbSortMode.DropDownStyle = ComboBoxStyle.DropDownList;
            cmbSortMode.DrawMode = DrawMode.OwnerDrawFixed;
            cmbSortMode.Items.AddRange(new object[] { "得分排序", "名字排序" });
            // The cast assumes SortMode values line up with the item order, with score sort at 0
            // and name sort at 1. A value outside 0..1 would make this SelectedIndex assignment
            // throw ArgumentOutOfRangeException.
            cmbSortMode.SelectedIndex = (int)currentSortMode;
            cmbSortMode.Location = new System.Drawing.Point(xPos, yPos);
            cmbSortMode.Size = new System.Drawing.Size(80, 25);
            // 统一文字对齐方式
            cmbSortMode.DrawItem += (s, e) => {
                if (e.Index < 0) return;
                e.DrawBackground();
                string text = cmbSortMode.Items[e.Index].ToString() ?? "";
                using (Brush brush = new SolidBrush(e.ForeColor))
                {
                    using StringFormat format = new StringFormat();
                    format.Alignment = StringAlignment.Center;
                    format.LineAlignment = StringAlignment.Center;
                    e.Graphics.DrawString(text, e.Font, brush, e.Bounds, format);
                }
                e.DrawFocusRectangle();
            };
            // xPos is not advanced past the sort combo, so the display-type label and combo are
            // created at 565 as well. Their working positions are assigned at the end of this
            // method and on every mode change.
            filterPanel.Controls.Add(cmbSortMode);

            // 分数或出勤类型标签
            Label scoreTypeLabel = new Label();
            scoreTypeLabel.Text = "分数或出勤类型:";
            scoreTypeLabel.Font = new System.Drawing.Font("微软雅黑", 9F, System.Drawing.FontStyle.Regular);
            scoreTypeLabel.ForeColor = System.Drawing.Color.FromArgb(73, 80, 87);
            scoreTypeLabel.Location = new System.Drawing.Point(xPos, yPos + 3);
            scoreTypeLabel.Size = new System.Drawing.Size(100, 20);
            scoreTypeLabel.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            scoreTypeLabel.Visible = true; // 总是显示，因为有了"总得分"选项
            filterPanel.Controls.Add(scoreTypeLabel);

            // 分数或出勤类型下拉框
            ComboBox cmbScoreType = new ComboBox();
            // The name lets the combo be found by a name search such as Controls.Find.
            cmbScoreType.Name = "StatsScoreTypeCombo";
            cmbScoreType.Font = new System.Drawing.Font("微软雅黑", 9F, System.Drawing.FontStyle.Regular);
            cmbScoreType.DropDownStyle = ComboBoxStyle.DropDownList;
            cmbScoreType.DrawMode = DrawMode.OwnerDrawFixed;
            // Stored in a field, this is the only filter control reachable outside the lambdas
            // created in this method.
            statsScoreTypeCombo = cmbScoreType; // 保存引用
            
            // 初始化展示类型下拉框
            RefreshStatsDisplayTypeCombo(cmbScoreType);
            
            cmbScoreType.Location = new System.Drawing.Point(xPos, yPos);
            cmbScoreType.Size = new System.Drawing.Size(90, 25);
            cmbScoreType.Visible = true; // 总是显示
            // 统一文字对齐方式
            cmbScoreType.DrawItem += (s, e) => {
                if (e.Index < 0) return;
                e.DrawBackground();
                string text = cmbScoreType.Items[e.Index].ToString() ?? "";
                using (Brush brush = new SolidBrush(e.ForeColor))
                {
                    using StringFormat format = new StringFormat();
                    format.Alignment = StringAlignment.Center;
                    format.LineAlignment = StringAlignment.Center;
                    e.Graphics.DrawString(text, e.Font, brush, e.Bounds, format);
                }
                e.DrawFocusRectangle();
            };
            filterPanel.Controls.Add(cmbScoreType);

            // 排序模式下拉框事件
            cmbSortMode.SelectedIndexChanged += (s, e) => {
                // The cast relies on the same index-to-SortMode correspondence as the initial
                // selection. The grid is re-sorted at once, and the choice is written to the user
                // configuration.
                currentSortMode = (SortMode)cmbSortMode.SelectedIndex;
                RefreshScoreGrid(scoreTabPage);
                SaveUserConfig(null, null);
            };

            // 事件处理
            cmbMode.SelectedIndexChanged += (s, e) => {
                // Index 1 is range mode; any other index is treated as single-day.
                bool isRangeMode = cmbMode.SelectedIndex == 1;
                
                // 切换日期控件显示
                dateLabel.Text = isRangeMode ? "开始日期:" : "选择日期:";
                dtpSingleDate.Visible = !isRangeMode;
                dtpStartDate.Visible = isRangeMode;
                toLabel.Visible = isRangeMode;
                dtpEndDate.Visible = isRangeMode;
                
                // 动态调整控件位置 - 有时间段控件时需要重新布局
                // 原本单日模式：重置按钮在305，排序标签在385，排序框在425
                // 原本时间段模式：重置按钮在445，排序标签在525，排序框在565
                int singleBasePos = 305;
                int rangeBasePos = 445;
                int finalPos = isRangeMode ? rangeBasePos : singleBasePos;
                
                // Offsets from finalPos: sort label +80, sort combo +120 (80 wide, ending at
                // +200), display-type label +210 (100 wide), display-type combo +315. For range
                // mode this puts the sort combo at 565, the same as the sequential layout.
                btnReset.Location = new System.Drawing.Point(finalPos, yPos);
                sortLabel.Location = new System.Drawing.Point(finalPos + 80, yPos + 3);  // 按钮后面80像素
                cmbSortMode.Location = new System.Drawing.Point(finalPos + 120, yPos);   // 排序标签后面40像素
                // 调整分数或出勤类型标签和下拉框位置
                scoreTypeLabel.Location = new System.Drawing.Point(finalPos + 210, yPos + 3);
                cmbScoreType.Location = new System.Drawing.Point(finalPos + 315, yPos);
                
                // All three picker values are passed every time, so the filter always mirrors what
                // is on screen. In single-day mode the start and end values are still stored in
                // currentFilter, but only singleDate shapes the description.
                ApplyScoreTimeFilter(scoreTabPage, cmbMode.SelectedIndex, 
                                   dtpSingleDate.Value, dtpStartDate.Value, dtpEndDate.Value);
            };

            // Changing any picker re-applies the filter, even a hidden one. This happens, for
            // example, when the reset button rewrites all three pickers.
            dtpSingleDate.ValueChanged += (s, e) => {
                ApplyScoreTimeFilter(scoreTabPage, cmbMode.SelectedIndex, 
                                   dtpSingleDate.Value, dtpStartDate.Value, dtpEndDate.Value);
            };

            dtpStartDate.ValueChanged += (s, e) => {
                ApplyScoreTimeFilter(scoreTabPage, cmbMode.SelectedIndex, 
                                   dtpSingleDate.Value, dtpStartDate.Value, dtpEndDate.Value);
            };

            dtpEndDate.ValueChanged += (s, e) => {
                ApplyScoreTimeFilter(scoreTabPage, cmbMode.SelectedIndex, 
                                   dtpSingleDate.Value, dtpStartDate.Value, dtpEndDate.Value);
            };

            // 分数或出勤类型下拉框事件
            cmbScoreType.SelectedIndexChanged += (s, e) => {
                // A selected item that is not a StatsDisplayOption leaves the stored option as it
                // was, yet the filter is still re-applied and the configuration saved.
                if (cmbScoreType.SelectedItem is StatsDisplayOption option)
                {
                    // 更新当前展示选项
                    currentStatsDisplayOption = option;
                    
                    // 更新兼容性字段
                    if (option.Kind == StatsDisplayKind.Score)
                    {
                        // currentScoreViewType follows score options only. Picking an attendance
                        // option leaves the last score view type in place.
                        currentScoreViewType = option.ScoreViewType;
                    }
                }   
                ApplyScoreTimeFilter(scoreTabPage, cmbMode.SelectedIndex, 
                                   dtpSingleDate.Value, dtpStartDate.Value, dtpEndDate.Value);
                // 保存用户配置
                SaveUserConfig(null, null);
            };

            btnReset.Click += (s, e) => {
                // ResetScoreTimeFilter runs first. Each of the following assignments that actually
                // changes a value raises that control's change handler, which calls
                // ApplyScoreTimeFilter again from the on-screen values.
                ResetScoreTimeFilter(scoreTabPage);
                cmbMode.SelectedIndex = 0;
                dtpSingleDate.Value = DateTime.Now;
                dtpStartDate.Value = DateTime.Now.AddDays(-7);
                dtpEndDate.Value = DateTime.Now;
            };
            
            // 调整初始控件位置（单日模式，时间段控件隐藏）
            int initialSingleBasePos = 305;
            // The initial single-day layout uses the same base 305 and the same offsets as the
            // mode handler. It overwrites the sequential positions given at creation.
            btnReset.Location = new System.Drawing.Point(initialSingleBasePos, yPos);
            sortLabel.Location = new System.Drawing.Point(initialSingleBasePos + 80, yPos + 3);
            cmbSortMode.Location = new System.Drawing.Point(initialSingleBasePos + 120, yPos);
            // 调整分数或出勤类型标签和下拉框位置
            scoreTypeLabel.Location = new System.Drawing.Point(initialSingleBasePos + 210, yPos + 3);
            cmbScoreType.Location = new System.Drawing.Point(initialSingleBasePos + 315, yPos);

            // 初始化显示所有数据
            ApplyScoreTimeFilter(scoreTabPage, 0, DateTime.Now, DateTime.Now.AddDays(-7), DateTime.Now);

            return filterPanel;
        }

        /// <summary>
        /// 更新统计窗口状态显示
        /// </summary>
        /// <param name="statsForm">统计窗口表单</param>
        private void UpdateStatsWindowStatus(Form statsForm)
        {
            // 复用已有的状态栏更新逻辑
            UpdateFilterStatus();
        }

        #endregion

        #region 全局方向键处理

        /// <summary>
        /// 方向键导航（在学生表格中移动选中项）
        /// </summary>
        /// <param name="gridPanel">表格面板</param>
        /// <param name="keyCode">按键代码</param>
        private void HandleArrowKeyNavigation(System.Windows.Forms.TableLayoutPanel gridPanel, Keys keyCode)
        {
            // Any exception is written to the console and the key press is ignored. This includes
            // a division by zero when ColumnCount is 0.
            try
            {
                // The panel Tag holds the selection as written by SelectStudentLabel or by the
                // score refresh: either one name or several names joined by commas.
                string currentStudent = gridPanel.Tag?.ToString();
                // With no selection, the first label in control order is selected, whichever key
                // was pressed.
                if (string.IsNullOrEmpty(currentStudent))
                {
                    // 如果没有当前选中学生，选择第一个
                    Label firstLabel = gridPanel.Controls.OfType<Label>().FirstOrDefault();
                    if (firstLabel != null)
                    {
                        SelectStudentLabel(gridPanel, firstLabel);
                    }
                    return;
                }

                // 找到当前学生的位置
                Label currentLabel = null;
                int currentIndex = -1;
                // A label's position in Controls order is taken as its cell position. Moves
                // therefore land correctly only when the labels were added row by row, ColumnCount
                // per row.
                List<Label> labels = gridPanel.Controls.OfType<Label>().ToList();
                
                for (int i = 0; i < labels.Count; i++)
                {
                    // The whole Tag string is compared with each label's Tag. A multi-student
                    // selection such as two comma-joined names matches no label, so the method
                    // returns without moving.
                    if (labels[i].Tag?.ToString() == currentStudent)
                    {
                        currentLabel = labels[i];
                        currentIndex = i;
                        break;
                    }
                }

                if (currentLabel == null || currentIndex == -1) return;

                // 计算布局参数
                int columns = gridPanel.ColumnCount;
                int rows = gridPanel.RowCount;
                // Example: with 5 columns, index 7 gives row 1 and column 2.
                int currentRow = currentIndex / columns;
                int currentCol = currentIndex % columns;

                // Keys other than the four arrows leave the row and column unchanged, so the
                // current label is simply selected again.
                int newRow = currentRow;
                int newCol = currentCol;

                // 根据方向键计算新位置（支持环绕）
                switch (keyCode)
                {
                    case Keys.Up:
                        newRow = currentRow - 1;
                        if (newRow < 0) newRow = rows - 1; // 到达顶部时跳到底部
                        break;
                    case Keys.Down:
                        newRow = currentRow + 1;
                        if (newRow >= rows) newRow = 0; // 到达底部时跳到顶部
                        break;
                    // Moving left from the first column continues at the last column of the
                    // previous row. With 5 columns, index 5 (row 1, col 0) goes to row 0, col 4,
                    // which is index 4.
                    case Keys.Left:
                        newCol = currentCol - 1;
                        if (newCol < 0) 
                        {
                            newCol = columns - 1; // 到达左边界时跳到右边界
                            newRow = currentRow - 1;
                            if (newRow < 0) newRow = rows - 1; // 如果也到顶部，继续环绕到底部
                        }
                        break;
                    // Moving right past the last column continues on the next row, and past the
                    // last row it returns to row 0. With 5 columns and 3 rows, index 14 goes to
                    // index 0.
                    case Keys.Right:
                        newCol = currentCol + 1;
                        if (newCol >= columns) 
                        {
                            newCol = 0; // 到达右边界时跳到左边界
                            newRow = currentRow + 1;
                            if (newRow >= rows) newRow = 0; // 如果也到底部，继续环绕到顶部
                        }
                        break;
                }

                // 计算新索引（不需要额外环绕，因为已经在switch中处理）
                int newIndex = newRow * columns + newCol;

                // 选择新的学生标签
                if (newIndex >= 0 && newIndex < labels.Count)
                {
                    // Vertical wrap can aim at an empty cell of a partly filled last row. With 12
                    // labels, 5 columns and 3 rows, Up from index 3 targets 13; that fails the
                    // bounds check, so the key does nothing.
                    Label newLabel = labels[newIndex];
                    // SelectStudentLabel collapses the selection to this student and rewrites the
                    // panel Tag, which is what the next arrow press reads.
                    SelectStudentLabel(gridPanel, newLabel);
                    
                    // 确保新选中的标签在视图中可见
                    gridPanel.ScrollControlIntoView(newLabel);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("方向键导航失败：" + ex.Message);
            }
        }

        /// <summary>
        /// 选中学生标签（用于方向键导航）
        /// </summary>
        /// <param name="gridPanel">表格面板</param>
        /// <param name="targetLabel">目标标签</param>
        private void SelectStudentLabel(System.Windows.Forms.TableLayoutPanel gridPanel, Label targetLabel)
        {
            // Works in two passes. Every label with a Tag is first restored to its normal look,
            // then the target is painted green, so afterwards at most one label in the panel
            // carries this highlight.
            try
            {
                // 清除之前所有学生的选中效果
                foreach (Control control in gridPanel.Controls)
                {
                    if (control is Label label)
                    {
                        string labelStudentName = label.Tag?.ToString();
                        if (!string.IsNullOrEmpty(labelStudentName))
                        {
                            // The current display values are fetched so each restored label shows
                            // the text and colour of the active filter. A student missing from
                            // them is drawn with 0.
                            Dictionary<string, int> displayValues = GetCurrentDisplayValues();
                            int score = displayValues.ContainsKey(labelStudentName) ? displayValues[labelStudentName] : 0;
                            // 清除选中效果，重新设置为非选中状态
                            ApplyStudentLabelDisplay(label, labelStudentName, score, false);
                        }
                    }
                }
                
                // 设置目标学生为选中状态（使用更明显的绿色）
                targetLabel.BackColor = System.Drawing.Color.FromArgb(40, 167, 69); // 绿色背景
                targetLabel.ForeColor = System.Drawing.Color.White; // 白色文字
                
                // 更新选中状态
                string studentName = targetLabel.Tag?.ToString();
                // A label without a Tag still gets the highlight, but selectedStudents,
                // lastSelectedStudent and the panel Tag stay as they were.
                if (!string.IsNullOrEmpty(studentName))
                {
                    // Any multi-selection is replaced by this single student. The Tag then holds
                    // just this name, which HandleArrowKeyNavigation can match on the next key.
                    selectedStudents.Clear();
                    selectedStudents.Add(studentName);
                    lastSelectedStudent = studentName;
                    gridPanel.Tag = string.Join(",", selectedStudents);
                    
                    // 更新状态栏信息
                    UpdateMultiSelectionStatus();
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("选中学生标签失败：" + ex.Message);
            }
        }

        /// <summary>
        /// 处理多个学生的得分变化（Shift+按键）
        /// </summary>
        /// <param name="keyCode">按键代码</param>
        /// <param name="studentNames">学生姓名数组</param>
        /// <param name="gridPanel">表格面板</param>
        /// <param name="targetDate">目标日期</param>
        private void HandleMultipleStudentsScoreChange(Keys keyCode, string[] studentNames, System.Windows.Forms.TableLayoutPanel gridPanel, DateTime targetDate)
        {
            // Applies one ±1 step to each listed student on targetDate. It then saves, refreshes
            // the statistics view once and plays one sound for the whole batch. On an exception an
            // error box is shown, and changes already made in memory for earlier students are not
            // rolled back.
            try
            {
                // 检查是否允许编辑（只有单日模式可编辑）
                if (!currentFilter.CanEdit)
                {
                    // The edit is refused when the current filter does not allow editing;
                    // refreshing the status bar is how the user sees why.
                    UpdateFilterStatus(); // 显示只有单日模式可以编辑的提示
                    return;
                }
                
                int scoreChange = 0;
                // If addScoreKey and subScoreKey are the same key, the add branch wins. Any other
                // key returns before anything is touched.
                if (keyCode == addScoreKey)
                {
                    scoreChange = 1;
                }
                else if (keyCode == subScoreKey)
                {
                    scoreChange = -1;
                }
                else
                {
                    return; // 不是得分快捷键，直接返回
                }
                
                // 检查目标日期是否为今天
                string todayDateStr = DateTime.Now.ToString("yyyy-MM-dd");
                // Dates are compared as yyyy-MM-dd strings, so only the calendar day matters and
                // the time of day carried by targetDate is ignored.
                string targetDateStr = targetDate.ToString("yyyy-MM-dd");
                bool isToday = (targetDateStr == todayDateStr);
                
                foreach (string studentName in studentNames)
                {
                    // Blank or whitespace-only entries are skipped and names are trimmed. A name
                    // listed twice in the array is changed twice.
                    if (string.IsNullOrEmpty(studentName.Trim())) continue;
                    
                    string name = studentName.Trim();
                    int currentTotalScore = 0;
                    
                    // 根据目标日期获取当前得分
                    if (isToday)
                    {
                        // 当日数据：从 studentScores 获取
                        currentTotalScore = studentScores.ContainsKey(name) ? studentScores[name] : 0;
                    }
                    else
                    {
                        // 历史日期数据：从 dailyScores 获取该学生在目标日期的得分
                        if (dailyScores.ContainsKey(targetDateStr) && dailyScores[targetDateStr].ContainsKey(name))
                        {
                            currentTotalScore = dailyScores[targetDateStr][name];
                        }
                        // 如果目标日期没有记录，currentTotalScore 保持为 0
                    }
                    
                    // Example: a student with 2 on the target day becomes 3 with the add key. A
                    // student with no record becomes -1 with the subtract key.
                    int updatedScore = currentTotalScore + scoreChange;
                    
                    // Today's change goes into studentScores and, through UpdateTodayScoreData,
                    // into the day record. The score file itself is saved once after the loop.
                    if (isToday)
                    {
                        // 更新当日总分
                        studentScores[name] = updatedScore;
                        
                        // 保存当日得分到每日记录
                        UpdateTodayScoreData(name, updatedScore);
                    }
                    else
                    {
                        // 更新历史日期的得分记录
                        if (!dailyScores.ContainsKey(targetDateStr))
                        {
                            // A past day's map is created on the first write to that day.
                            dailyScores[targetDateStr] = new Dictionary<string, int>();
                        }
                        
                        // A score that returns to 0 is removed rather than stored, so a past day's
                        // map lists only nonzero scores. For example, 1 followed by subtract drops
                        // the entry.
                        if (updatedScore == 0)
                        {
                            if (dailyScores[targetDateStr].ContainsKey(name))
                            {
                                dailyScores[targetDateStr].Remove(name);
                            }
                        }
                        else
                        {
                            // After either branch the whole day's map is saved. A batch on a past
                            // day therefore saves once per student.
                            dailyScores[targetDateStr][name] = updatedScore;
                        }
                        
                        // 保存每日得分数据
                        SaveDailyScoreData(targetDateStr, dailyScores[targetDateStr]);
                    }
                    
                    // 记录得分变化日志
                    RecordScoreChange(name, scoreChange);
                    
                    // 添加到得分变化记录
                    AddScoreChangeRecord(name, scoreChange, targetDate);
                }

                // Today's scores are saved once, after every student has been updated. If the loop
                // throws partway, this save is skipped.
                if (isToday)
                {
                    // 保存得分数据
                    SaveScoresDataImmediate();
                }

                // 如果统计窗口打开，则刷新统计窗口
                if (currentStatsForm != null)
                {
                    // The statistics window is refreshed only while it is open and its filter is
                    // an active single-day filter. In range mode its grid keeps the values from
                    // before the change.
                    if (currentStatsForm.Controls.Find("ScoreTabPage", true).FirstOrDefault() is TabPage scoreTabPage)
                    {
                        if (currentFilter.IsActive && currentFilter.Mode == FilterMode.SingleDay)
                        {
                            // The filter is re-run for the day the view already shows,
                            // currentFilter.SelectedDate, not for targetDate. Start and end are
                            // passed as now, which overwrites the range dates stored in
                            // currentFilter.
                            ApplyScoreTimeFilter(
                                scoreTabPage, 
                                (int)FilterMode.SingleDay, 
                                currentFilter.SelectedDate,
                                DateTime.Now,
                                DateTime.Now
                            );

                            // The grid is looked up again as the first TableLayoutPanel in the
                            // tab's first Panel after the refresh, rather than using the gridPanel
                            // argument.
                            System.Windows.Forms.TableLayoutPanel gridPanelRefresh = scoreTabPage.Controls.OfType<Panel>().FirstOrDefault()?.Controls.OfType<System.Windows.Forms.TableLayoutPanel>().FirstOrDefault();
                            if (gridPanelRefresh != null)
                            {
                                foreach (Control control in gridPanelRefresh.Controls)
                                {
                                    // Every label whose student is still in selectedStudents gets
                                    // the selected look back, so a multi-selection survives the
                                    // rebuild.
                                    if (control is Label label && selectedStudents.Contains(label.Tag?.ToString()!))
                                    {
                                        SetStudentLabelSelected(label);
                                    }
                                }
                                
                                // 刷新后需要确保 Tag 中包含所有选中的学生
                                gridPanelRefresh.Tag = string.Join(",", selectedStudents);
                                // The Tag has just been rewritten with all selected names, so
                                // later key handling sees the same selection that the status bar
                                // reports.
                                UpdateMultiSelectionStatus();
                            }   
                            
                            // Focus and activation return to the statistics window, making it the
                            // active form for the next key press.
                            currentStatsForm.Focus();
                            currentStatsForm.Activate();
                        }
                    }
                }
                
                // 播放音效
                if (soundEnabled)
                {
                    // One sound is played per batch, and its kind follows the sign of the step:
                    // true for add.
                    PlayScoreSound(scoreChange > 0);
                }
            }
            catch (Exception ex)
            {
                // Any failure in reading, writing, saving or refreshing ends up here as a single
                // error box for the whole batch.
                MessageBox.Show("批量修改得分失败：" + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// 处理得分快捷键按下（支持日期选择）
        /// </summary>
        /// <param name="keyCode">按下的按键代码</param>
        /// <param name="studentName">学生姓名</param>
        /// <param name="gridPanel">表格面板</param>
        /// <param name="targetDate">目标日期</param>
        private void HandleScoreKeyPressForDate(Keys keyCode, string studentName, System.Windows.Forms.TableLayoutPanel gridPanel, DateTime targetDate)
        {
            // Single-student counterpart of the batch method, with the same day test, storage
            // rules and statistics refresh. The differences are that today's scores are saved
            // inside the update and no editing-permission check is made here.
            try
            {
                // 检查目标日期是否为今天
                string todayDateStr = DateTime.Now.ToString("yyyy-MM-dd");
                string targetDateStr = targetDate.ToString("yyyy-MM-dd");
                bool isToday = (targetDateStr == todayDateStr);
                
                // 根据目标日期获取当前得分
                int currentTotalScore = 0;
                // Same source rule as the batch method: studentScores for today, dailyScores for
                // any other day, and 0 when nothing is recorded.
                if (isToday)
                {
                    // 当日数据：从 studentScores 获取
                    currentTotalScore = studentScores.ContainsKey(studentName) ? studentScores[studentName] : 0;
                }
                else
                {
                    // 历史日期数据：从 dailyScores 获取该学生在目标日期的得分
                    if (dailyScores.ContainsKey(targetDateStr) && dailyScores[targetDateStr].ContainsKey(studentName))
                    {
                        currentTotalScore = dailyScores[targetDateStr][studentName];
                    }
                    // 如果目标日期没有记录，currentTotalScore 保持为 0
                }
                
                // updatedScore starts equal to the current score. A non-score key returns before
                // anything is written or logged.
                int updatedScore = currentTotalScore;
                
                // 根据按键确定得分变化
                if (keyCode == addScoreKey)
                {
                    updatedScore = currentTotalScore + 1;
                }
                else if (keyCode == subScoreKey)
                {
                    updatedScore = currentTotalScore - 1;
                }
                else
                {
                    return; // 不是得分快捷键，直接返回
                }
                
                // 计算实际的分数变化
                int scoreChange = updatedScore - currentTotalScore;
                
                // scoreChange is always +1 or -1 at this point; it is the value passed to the log
                // and the change record below.
                if (isToday)
                {
                    // 更新当日总分
                    studentScores[studentName] = updatedScore;
                    
                    // 保存当日得分到每日记录
                    UpdateTodayScoreData(studentName, updatedScore);
                    
                    // 保存得分数据
                    SaveScoresDataImmediate();
                }
                else
                {
                    // 更新历史日期的得分记录
                    if (!dailyScores.ContainsKey(targetDateStr))
                    {
                        dailyScores[targetDateStr] = new Dictionary<string, int>();
                    }
                    
                    // A score of zero is kept by removing the entry, so past-day maps hold nonzero
                    // scores only. The day map is saved even when this leaves it empty.
                    if (updatedScore == 0)
                    {
                        if (dailyScores[targetDateStr].ContainsKey(studentName))
                        {
                            dailyScores[targetDateStr].Remove(studentName);
                        }
                    }
                    else
                    {
                        dailyScores[targetDateStr][studentName] = updatedScore;
                    }
                    
                    // 保存每日得分数据
                    SaveDailyScoreData(targetDateStr, dailyScores[targetDateStr]);
                }
                
                // 记录得分变化日志
                RecordScoreChange(studentName, scoreChange);
                
                // 添加到得分变化记录
                AddScoreChangeRecord(studentName, scoreChange, targetDate);
                
                // 如果统计窗口打开，则刷新统计窗口
                if (currentStatsForm != null)
                {
                    // The refresh runs only for an open statistics window with an active
                    // single-day filter, exactly as in the batch method.
                    if (currentStatsForm.Controls.Find("ScoreTabPage", true).FirstOrDefault() is TabPage scoreTabPage)
                    {
                        if (currentFilter.IsActive && currentFilter.Mode == FilterMode.SingleDay)
                        {
                            // The filter is re-applied for the date the view shows, which may
                            // differ from targetDate; the stored start and end dates become now.
                            ApplyScoreTimeFilter(
                                scoreTabPage, 
                                (int)FilterMode.SingleDay, 
                                currentFilter.SelectedDate,
                                DateTime.Now,
                                DateTime.Now
                            );

                            // The rebuilt grid is found again and the multi-selection restored, so
                            // the highlight and Tag match selectedStudents after the redraw.
                            System.Windows.Forms.TableLayoutPanel gridPanelRefresh = scoreTabPage.Controls.OfType<Panel>().FirstOrDefault()?.Controls.OfType<System.Windows.Forms.TableLayoutPanel>().FirstOrDefault();
                            if (gridPanelRefresh != null)
                            {
                                foreach (Control control in gridPanelRefresh.Controls)
                                {
                                    if (control is Label label && selectedStudents.Contains(label.Tag?.ToString()!))
                                    {
                                        SetStudentLabelSelected(label);
                                    }
                                }
                                
                                // 刷新后需要确保 Tag 中包含所有选中的学生
                                gridPanelRefresh.Tag = string.Join(",", selectedStudents);
                                UpdateMultiSelectionStatus();
                            }   
                            
                            currentStatsForm.Focus();
                            currentStatsForm.Activate();
                        }
                    }
                }
                
                // 播放音效
                if (soundEnabled)
                {
                    // Comparing the new and old scores gives the same direction as the key
                    // pressed.
                    PlayScoreSound(updatedScore > currentTotalScore);
                }
            }
            catch (Exception ex)
            {
                // An exception shows an error box; a change already written to the dictionaries
                // stays in memory.
                MessageBox.Show("修改得分失败：" + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// 更新得分标签显示
        /// </summary>
        /// <param name="gridPanel">表格面板</param>
        /// <param name="studentName">学生姓名</param>
        /// <param name="newScore">新得分</param>
        private void UpdateScoreLabel(System.Windows.Forms.TableLayoutPanel gridPanel, string studentName, int newScore)
        {
            // Rewrites the first label tagged with the student as the name, the score and
            // scoreUnit separated by spaces, so a score of 3 shows the name, then 3, then the
            // unit. The background colour is chosen from the score; if no label matches, nothing
            // changes.
            foreach (Control control in gridPanel.Controls)
            {
                if (control is Label label && label.Tag?.ToString() == studentName)
                {
                    label.Text = $"{studentName} {newScore} {scoreUnit}";
                    label.BackColor = GetBackgroundColorForScore(newScore);
                    // The loop stops at the first match, so a later label with the same tag is
                    // left untouched.
                    break;
                }
            }
        }

        /// <summary>
        /// 应用得分时间筛选
        /// </summary>
        /// <param name="scoreTabPage">得分标签页</param>
        /// <param name="mode">筛选模式</param>
        /// <param name="singleDate">单日日期</param>
        /// <param name="startDate">开始日期</param>
        /// <param name="endDate">结束日期</param>
        private void ApplyScoreTimeFilter(TabPage scoreTabPage, int mode, DateTime singleDate, DateTime startDate, DateTime endDate)
        {
            // Central entry for every filter change. It records the request in currentFilter,
            // recomputes the values to display, builds the description text, and only then redraws
            // the grid and the status bar.
            try
            {
                // 更新当前过滤状态
                currentFilter.IsActive = true;
                // mode is cast straight to FilterMode. The description below treats 0 as single
                // day and every other value as a range.
                currentFilter.Mode = (FilterMode)mode;
                currentFilter.SelectedDate = singleDate;
                currentFilter.StartDate = startDate;
                // All three dates are stored whatever the mode, so the values passed for the
                // unused mode are kept in currentFilter as well.
                currentFilter.EndDate = endDate;

                // 计算筛选后的数据
                currentFilter.FilteredScores = CalculateFilteredDisplayValues(mode, singleDate, startDate, endDate);

                // 生成筛选描述
                if (mode == 0)
                {
                    // The description depends on whether an attendance or a score view is active.
                    // Attendance appends the current display type text after a dash.
                    if (IsAttendanceDisplay())
                    {
                        string attendanceType = GetCurrentStatsDisplayText();
                        currentFilter.Description = $"出勤单日数据 ({singleDate:yyyy-MM-dd}) - {attendanceType}";
                    }
                    else
                    {
                        // Dates are formatted as yyyy-MM-dd in every description, the same format
                        // the score methods use for dailyScores keys.
                        currentFilter.Description = $"单日数据 ({singleDate:yyyy-MM-dd})";
                    }
                }
                else
                {
                    if (IsAttendanceDisplay())
                    {
                        string attendanceType = GetCurrentStatsDisplayText();
                        currentFilter.Description = $"出勤时间段数据 ({startDate:yyyy-MM-dd} 至 {endDate:yyyy-MM-dd}) - {attendanceType}";
                    }
                    else
                    {
                        currentFilter.Description = $"时间段数据 ({startDate:yyyy-MM-dd} 至 {endDate:yyyy-MM-dd})";
                    }
                }

                // 刷新得分表格显示
                RefreshScoreGrid(scoreTabPage);

                // 更新状态栏显示
                UpdateFilterStatus();
            }
            catch (Exception ex)
            {
                // A failure in calculation or redraw is shown to the user. By that point
                // currentFilter may already hold the new mode and dates.
                MessageBox.Show("应用筛选失败：" + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
        #endregion
    }
}
