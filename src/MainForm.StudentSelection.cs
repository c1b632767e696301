/*
 * Handles clicks in a grid of student name labels whose Tag holds each name. A plain click selects
 * one name, Ctrl toggles a name, and Shift adds the run between the last clicked name and the
 * current one. The selectedStudents collection and the lastSelectedStudent anchor are shared
 * across clicks, and the collection is copied into gridPanel.Tag as a comma-joined string. After
 * each change the status label in the stats window is rebuilt from currentFilter and the selection
 * count. The reset methods either clear the score filter or rebuild the attendance grid as a
 * near-square block of labels sorted by name.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using OfficeOpenXml;
using OfficeOpenXml.Style;
using System.Media;

namespace RandomNamePicker
{
    public partial class MainForm : Form
    {
        // 学生选择处理方法
        private void SelectStudent(TableLayoutPanel gridPanel, Label clickedLabel, string studentName)
        {
            // ModifierKeys is read when the click handler runs, so it reflects the keys held
            // during that click.
            bool isCtrlPressed = (ModifierKeys & Keys.Control) == Keys.Control;
            bool isShiftPressed = (ModifierKeys & Keys.Shift) == Keys.Shift;
            
            // Shift only counts once an anchor exists; with no anchor, a Shift-click falls through
            // to the Ctrl or plain branch. Shift wins over Ctrl when both are held.
            if (isShiftPressed && !string.IsNullOrEmpty(lastSelectedStudent))
            {
                // Shift连选
                SelectStudentRange(gridPanel, lastSelectedStudent, studentName);
            }
            else if (isCtrlPressed)
            {
                // Ctrl多选
                if (selectedStudents.Contains(studentName))
                {
                    // Deselecting restores the colour for the current display mode rather than
                    // plain white, so a score-coloured label gets its score colour back.
                    selectedStudents.Remove(studentName);
                    RestoreStudentLabelColor(clickedLabel, studentName);
                }
                else
                {
                    selectedStudents.Add(studentName);
                    SetStudentLabelSelected(clickedLabel);
                }
                // The anchor moves even when the click deselects, so a later Shift range starts
                // from this name.
                lastSelectedStudent = studentName;
            }
            else
            {
                // 单选
                ClearAllSelections(gridPanel);
                // ClearAllSelections only repaints labels, so the collection has to be emptied
                // separately here.
                selectedStudents.Clear();
                selectedStudents.Add(studentName);
                SetStudentLabelSelected(clickedLabel);
                lastSelectedStudent = studentName;
            }
            
            // 更新gridPanel的Tag
            gridPanel.Tag = string.Join(",", selectedStudents);
            
            // 更新多选状态标签
            UpdateMultiSelectionStatus();
        }
        
        // Shift连选方法
        private void SelectStudentRange(TableLayoutPanel gridPanel, string startStudent, string endStudent)
        {
            // Controls keeps the order in which labels were added, which for the grids built below
            // is name order read row by row. The range therefore follows that reading order.
            var studentLabels = gridPanel.Controls.OfType<Label>().ToList();
            int startIndex = -1, endIndex = -1;
            
            // 找到起始和结束位置
            for (int i = 0; i < studentLabels.Count; i++)
            {
                string studentName = studentLabels[i].Tag?.ToString();
                // These are two separate ifs rather than else-if, so when the anchor and the
                // clicked name are the same, both indices land on the same label.
                if (studentName == startStudent) startIndex = i;
                if (studentName == endStudent) endIndex = i;
            }
            
            // If either name is missing from the grid, for example after it was rebuilt, nothing
            // is selected, but the anchor still moves below.
            if (startIndex >= 0 && endIndex >= 0)
            {
                // 确保startIndex <= endIndex
                if (startIndex > endIndex)
                {
                    // Normalises backward ranges. Clicking index 7 and then Shift-clicking index 3
                    // gives 3..7.
                    int temp = startIndex;
                    startIndex = endIndex;
                    endIndex = temp;
                }
                
                // 选中范围内的所有学生
                for (int i = startIndex; i <= endIndex; i++)
                {
                    string studentName = studentLabels[i].Tag?.ToString();
                    if (!string.IsNullOrEmpty(studentName))
                    {
                        // Adds to the existing selection without clearing it first, so a
                        // Shift-click extends what is already chosen. Labels outside the range
                        // keep their state.
                        selectedStudents.Add(studentName);
                        SetStudentLabelSelected(studentLabels[i]);
                    }
                }
            }
            
            // The anchor becomes the Shift-clicked name, so the next Shift range starts from
            // there.
            lastSelectedStudent = endStudent;
            UpdateMultiSelectionStatus();
        }
        
        // 设置学生标签为选中状态
        private void SetStudentLabelSelected(Label label)
        {
            // This is the same green that the status line uses for an editable filter and that the
            // attendance reset grid uses for its selection.
            label.BackColor = Color.FromArgb(40, 167, 69);
            label.ForeColor = Color.White;
        }
        
        // 恢复学生标签颜色（根据当前显示模式）
        private void RestoreStudentLabelColor(Label label, string studentName)
        {
            // Names missing from the current display values fall back to 0 before the label is
            // redrawn.
            var currentValues = GetCurrentDisplayValues();
            var currentValue = currentValues.ContainsKey(studentName) ? currentValues[studentName] : 0;
            ApplyStudentLabelDisplay(label, studentName, currentValue, false);
        }
        
        // 清除所有选中状态
        private void ClearAllSelections(TableLayoutPanel gridPanel)
        {
            // Repaints every label that has a name Tag, not only the selected ones. Labels without
            // a Tag are skipped.
            foreach (var control in gridPanel.Controls)
            {
                if (control is Label label)
                {
                    string studentName = label.Tag?.ToString();
                    if (!string.IsNullOrEmpty(studentName))
                    {
                        RestoreStudentLabelColor(label, studentName);
                    }
                }
            }
        }
        
        // 更新多选状态显示
        private void UpdateMultiSelectionStatus()
        {
            // 更新成绩统计窗口的状态标签
            if (currentStatsForm != null)
            {
                // Searches child controls recursively for one named StatusLabel. If the stats
                // window is closed or has no such label, nothing is updated.
                var statusLabel = currentStatsForm.Controls.Find("StatusLabel", true).FirstOrDefault() as Label;
                if (statusLabel != null)
                {
                    string statusText = "";
                    
                    // 更新状态文本
                    if (!currentFilter.IsActive)
                    {
                        // There are three states: grey for no filter (never editable), green for
                        // an editable filter, and red for an active filter that cannot be edited.
                        statusText = "未筛选 - 不可编辑";
                        statusLabel.ForeColor = Color.FromArgb(108, 117, 125);
                    }
                    else if (currentFilter.CanEdit)
                    {
                        statusText = currentFilter.Description + " - 可编辑";
                        statusLabel.ForeColor = Color.FromArgb(40, 167, 69);
                    }
                    else
                    {
                        statusText = currentFilter.Description + " - 不可编辑";
                        statusLabel.ForeColor = Color.FromArgb(220, 53, 69);
                    }
                    
                    // 如果使用时间筛选，添加分数或出勤类型信息
                    if (currentFilter.IsActive && currentFilter.Mode == FilterMode.DateRange)
                    {
                        // Only a date-range filter gets the score or attendance type appended.
                        statusText += " | 分数或出勤类型: " + GetCurrentStatsDisplayText();
                    }
                    
                    // 添加多选信息
                    if (selectedStudents.Count > 1)
                    {
                        // For example, with three names selected the text ends "| 已选中 3 名学生". With
                        // one name, the name itself is shown, and with none, only the filter text.
                        statusLabel.Text = $"{statusText} | 已选中 {selectedStudents.Count} 名学生";
                    }
                    else if (selectedStudents.Count == 1)
                    {
                        statusLabel.Text = statusText + " | 已选中: " + selectedStudents.First();
                    }
                    else
                    {
                        statusLabel.Text = statusText;
                    }
                }
            }
        }
        
        // 更新筛选状态显示（兼容旧调用）
        private void UpdateFilterStatus()
        {
            // Delegates entirely, so filter changes and selection changes produce the same status
            // text.
            UpdateMultiSelectionStatus();
        }
        
        // 成绩查看筛选相关方法
        private void ResetScoreTimeFilter(TabPage scoreTabPage)
        {
            try
            {
                // 清除筛选状态
                currentFilter.IsActive = false;
                // The filter is cleared before the refresh and the status update, so the status
                // code reads IsActive as false and shows the unfiltered text.
                currentFilter.FilteredScores = null;
                currentFilter.Description = "";
                
                // 刷新成绩网格
                RefreshScoreGrid(scoreTabPage);
                
                // 更新状态显示
                UpdateFilterStatus();
            }
            catch (Exception ex)
            {
                // Any exception is shown in a dialog. Filter fields already cleared before the
                // failure stay cleared.
                MessageBox.Show("重置筛选失败：" + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
        
        // 出勤查看筛选相关方法
        private void ApplyAttendanceTimeFilter(TabPage attendanceTabPage, int mode, DateTime singleDate, DateTime startDate, DateTime endDate, string attendanceType)
        {
            try
            {
                // Takes the first Panel on the tab and the first TableLayoutPanel inside it, and
                // returns silently if the layout differs.
                var panel = attendanceTabPage.Controls.OfType<Panel>().FirstOrDefault();
                if (panel == null) return;
                
                var gridPanel = panel.Controls.OfType<TableLayoutPanel>().FirstOrDefault();
                if (gridPanel == null) return;
                
                // 清除当前学生布局
                ClearGridTiles(gridPanel);
                // The old styles are cleared so the percentages from a previous layout do not pile
                // up alongside the new ones.
                gridPanel.ColumnStyles.Clear();
                gridPanel.RowStyles.Clear();
                
                // 只显示学生名单，无成绩信息
                var orderedStudents = names.OrderBy(name => name).ToList();
                int totalStudents = orderedStudents.Count;
                // For 10 students, sqrt gives 3.16, so there are 4 columns and ceil(10/4) = 3
                // rows, leaving two empty cells. With no students there is 1 column and 0 rows.
                int gridCols = Math.Max(1, (int)Math.Ceiling(Math.Sqrt(totalStudents)));
                int gridRows = (int)Math.Ceiling((double)totalStudents / gridCols);
                
                gridPanel.ColumnCount = gridCols;
                gridPanel.RowCount = gridRows;
                
                // 设置行列样式
                for (int col = 0; col < gridCols; col++)
                {
                    // Columns share the width equally, so 4 columns get 25% each. Rows are split
                    // the same way below.
                    gridPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f / gridCols));
                }
                for (int row = 0; row < gridRows; row++)
                {
                    gridPanel.RowStyles.Add(new RowStyle(SizeType.Percent, 100f / gridRows));
                }
                
                // 添加学生标签（只显示姓名，无成绩）
                for (int i = 0; i < orderedStudents.Count; i++)
                {
                    string studentName = orderedStudents[i];
                    // Fills row by row. With 4 columns, i = 5 goes to row 1, column 1.
                    int row = i / gridCols;
                    int col = i % gridCols;
                    
                    var studentLabel = new Label();
                    studentLabel.Text = studentName;
                    studentLabel.TextAlign = ContentAlignment.MiddleCenter;
                    studentLabel.Dock = DockStyle.Fill;
                    studentLabel.BorderStyle = BorderStyle.None;
                    studentLabel.Font = CreateFont("微软雅黑", 12, FontStyle.Regular);
                    // The Tag holds the name that the selection, range and restore code read back.
                    studentLabel.Tag = studentName;
                    studentLabel.Cursor = Cursors.Hand;
                    studentLabel.Margin = new Padding(0);
                    studentLabel.Padding = new Padding(0);
                    studentLabel.BackColor = Color.White;
                    studentLabel.ForeColor = Color.FromArgb(33, 37, 41);
                    
                    // studentLabel and studentName are declared inside the loop, so each handler
                    // captures its own label and name.
                    studentLabel.Click += (s, e) => {
                        SelectStudent(gridPanel, studentLabel, studentName);
                    };
                    
                    gridPanel.Controls.Add(studentLabel, col, row);
                }
                
                // 动态调整字体大小
                AdjustGridFontSizeDynamic(gridPanel);
            }
            catch (Exception ex)
            {
                // A failure part-way leaves whatever labels were added before the exception in the
                // grid.
                MessageBox.Show("应用出勤筛选失败：" + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
        
        // 出勤查看出时间筛选（恢复原始显示）
        private void ResetAttendanceTimeFilter(TabPage attendanceTabPage)
        {
            try
            {
                // The lookup is the same as in the apply method and likewise returns quietly if
                // the panel or grid is missing.
                var panel = attendanceTabPage.Controls.OfType<Panel>().FirstOrDefault();
                if (panel == null) return;
                
                var gridPanel = panel.Controls.OfType<TableLayoutPanel>().FirstOrDefault();
                if (gridPanel == null) return;
                
                // 清除当前布局
                ClearGridTiles(gridPanel);
                gridPanel.ColumnStyles.Clear();
                gridPanel.RowStyles.Clear();
                
                // 只显示学生名单，无成绩信息
                var orderedStudents = names.OrderBy(name => name).ToList();
                int totalStudents = orderedStudents.Count;
                // The grid size is computed the same way as in the apply method, so switching
                // between the two keeps the same shape.
                int gridCols = Math.Max(1, (int)Math.Ceiling(Math.Sqrt(totalStudents)));
                int gridRows = (int)Math.Ceiling((double)totalStudents / gridCols);
                
                gridPanel.ColumnCount = gridCols;
                gridPanel.RowCount = gridRows;
                
                // 重新设置行列样式
                for (int col = 0; col < gridCols; col++)
                {
                    gridPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f / gridCols));
                }
                for (int row = 0; row < gridRows; row++)
                {
                    gridPanel.RowStyles.Add(new RowStyle(SizeType.Percent, 100f / gridRows));
                }
                
                // 添加学生标签（只显示姓名，无成绩）
                for (int i = 0; i < orderedStudents.Count; i++)
                {
                    string studentName = orderedStudents[i];
                    int row = i / gridCols;
                    int col = i % gridCols;
                    
                    var studentLabel = new Label();
                    studentLabel.Text = studentName;
                    studentLabel.TextAlign = ContentAlignment.MiddleCenter;
                    studentLabel.Dock = DockStyle.Fill;
                    studentLabel.BorderStyle = BorderStyle.None;
                    studentLabel.Font = CreateFont("微软雅黑", 12, FontStyle.Regular);
                    studentLabel.Tag = studentName;
                    studentLabel.Cursor = Cursors.Hand;
                    studentLabel.Margin = new Padding(0);
                    studentLabel.Padding = new Padding(0);
                    studentLabel.BackColor = Color.White;
                    studentLabel.ForeColor = Color.FromArgb(33, 37, 41);
                    
                    // This handler does single selection only. It does not touch selectedStudents,
                    // the anchor or the status line.
                    studentLabel.Click += (s, e) => {
                        // 清除之前选中的学生的选中状态
                        foreach (var control in gridPanel.Controls)
                        {
                            // The clicked label is skipped so it is not repainted before being set
                            // green.
                            if (control is Label otherLabel && otherLabel != studentLabel)
                            {
                                RestoreAttendanceBackColor(otherLabel);
                            }
                        }
                        
                        // 选中当前学生
                        studentLabel.BackColor = Color.FromArgb(40, 167, 69);
                        studentLabel.ForeColor = Color.White;
                        // The Tag holds just one name here, unlike the comma-joined list that
                        // SelectStudent writes.
                        gridPanel.Tag = studentName;
                    };
                    
                    gridPanel.Controls.Add(studentLabel, col, row);
                }
                
                // 动态调整字体大小
                AdjustGridFontSizeDynamic(gridPanel);
            }
            catch (Exception ex)
            {
                MessageBox.Show("重置出勤筛选失败：" + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
}
