/*
 * Turns teacher key presses into score changes and lays students out as a near-square grid of
 * labels, ranked by score or sorted by name. A score change updates the totals, records the
 * change, plays a sound, saves at once and rebuilds the grid at once. Other refreshes and saves
 * can instead be queued: they set a pending grid or a flag and restart a timer, and the timer's
 * tick does the work once. After a rebuild, each label's font is fitted to its cell by a binary
 * search on point size. A label's background colour is chosen by comparing its score with a
 * configured threshold.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Text;
using OfficeOpenXml;
using System.Linq;
using System.Runtime;
using System.Threading;
using System.Collections.Concurrent;

namespace RandomNamePicker
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Grid waiting for the delayed refresh; RefreshScoreGrid sets it, and
        /// RefreshDebounceTimer_Tick refreshes it and then clears it, so only the last grid passed
        /// before a tick is refreshed.
        /// </summary>
        private TableLayoutPanel pendingRefreshGrid = null;
        // ====================================================================
        // 【恢复考勤按钮背景色】
        // ====================================================================
        private void RestoreAttendanceBackColor(Label label)
        {
            if (label == null) return;
            label.BackColor = Color.White;
            label.ForeColor = Color.FromArgb(33, 37, 41);
        }

        /// <summary>
        /// Maps one key to a point change for the selected student, then updates totals, records
        /// the change, plays a sound, saves and rebuilds the grid, all synchronously. With no
        /// student selected, nothing happens.
        /// </summary>
        private void HandleScoreKeyPress(Keys keyCode, string selectedStudent, TableLayoutPanel scoreGrid)
        {
            if (string.IsNullOrEmpty(selectedStudent)) return;

            // When the current filter forbids editing, only the filter status is refreshed and the
            // score is left unchanged.
            if (!currentFilter.CanEdit)
            {
                UpdateFilterStatus();
                return;
            }

            int scoreChange = 0;

            // Plus keys and the 1 keys both give +1 and minus keys give -1; the digit keys 2 to 5
            // give that many points, and any other key returns with no effect.
            switch (keyCode)
            {
                // 加分
                case Keys.Add:
                case Keys.Oemplus:
                    scoreChange = 1;
                    break;

                // 减分
                case Keys.Subtract:
                case Keys.OemMinus:
                    scoreChange = -1;
                    break;

                // 快捷加分：数字键 1-5（主键盘）
                case Keys.D1:
                case Keys.NumPad1:
                    scoreChange = 1;
                    break;

                case Keys.D2:
                case Keys.NumPad2:
                    scoreChange = 2;
                    break;

                case Keys.D3:
                case Keys.NumPad3:
                    scoreChange = 3;
                    break;

                case Keys.D4:
                case Keys.NumPad4:
                    scoreChange = 4;
                    break;

                case Keys.D5:
                case Keys.NumPad5:
                    scoreChange = 5;
                    break;

                default:
                    return;
            }

            // Every matched key sets a nonzero value, so this branch runs for each handled key.
            if (scoreChange != 0)
            {
                // A student with no entry starts at 0, so pressing 3 for a new student stores 3
                // rather than throwing on the missing key.
                if (!studentScores.ContainsKey(selectedStudent))
                {
                    studentScores[selectedStudent] = 0;
                }
                studentScores[selectedStudent] += scoreChange;

                // The new running total is passed here, while the next two calls receive only the
                // delta, today's date and the time of the change.
                UpdateTodayScoreData(selectedStudent, studentScores[selectedStudent]);
                RecordScoreChange(selectedStudent, scoreChange);
                AddScoreChangeRecord(selectedStudent, scoreChange, DateTime.Now.Date);

                PlayScoreSound(scoreChange > 0);
                // Both steps skip the debounce timers, so the change is saved and shown before the
                // key handler returns.
                SaveScoresDataImmediate();     // 立即保存
                RefreshScoreGridImmediate(scoreGrid);  // 立即刷新
            }
        }

        // 【强制重建】
        private void ForceRecreateScoreGrid(TableLayoutPanel gridPanel)
        {
            // Layout is suspended while all controls and styles are replaced, and the finally
            // block resumes it even if label creation throws.
            gridPanel.SuspendLayout();
            try
            {
                ClearGridTiles(gridPanel);
                gridPanel.ColumnStyles.Clear();
                gridPanel.RowStyles.Clear();

                // Ranks by the raw studentScores, with missing names counted as 0; LINQ ordering
                // is stable, so tied students keep their order from names.
                var rankedStudents = names
                    .Select(name => new
                    {
                        Name = name,
                        Score = studentScores.ContainsKey(name) ? studentScores[name] : 0
                    })
                    .OrderByDescending(x => x.Score)
                    .ToList();

                int totalCount = rankedStudents.Count;
                // Columns are the ceiling of the square root of the count: 30 students gives
                // ceil(5.48) = 6 columns and ceil(30 / 6) = 5 rows. Max keeps at least one column
                // when the list is empty, so the divisions below never divide by zero.
                int gridSize = Math.Max(1, (int)Math.Ceiling(Math.Sqrt(totalCount)));

                int rows = (int)Math.Ceiling((double)totalCount / gridSize);

                gridPanel.ColumnCount = gridSize;
                gridPanel.RowCount = rows;

                for (int i = 0; i < gridSize; i++)
                {
                    // Equal percentage shares, so the cells always fill the panel whatever its
                    // size.
                    gridPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f / gridSize));
                }
                for (int i = 0; i < rows; i++)
                {
                    gridPanel.RowStyles.Add(new RowStyle(SizeType.Percent, 100f / rows));
                }

                for (int i = 0; i < rankedStudents.Count; i++)
                {
                    var student = rankedStudents[i];

                    // Row-major fill: with 6 columns, index 13 goes to row 2, column 1.
                    int row = i / gridSize;
                    int col = i % gridSize;

                    bool isAttendanceDisplay = IsAttendanceDisplay();
                    string currentDisplayUnit = GetCurrentDisplayUnit();

                    var studentLabel = CreateStudentLabel(student.Name, student.Score, currentDisplayUnit, false, isAttendanceDisplay);

                    // The lambda captures this iteration's label and student, so each click
                    // selects its own name.
                    studentLabel.Click += (s, e) =>
                    {
                        SelectStudent(gridPanel, studentLabel, student.Name);
                    };

                    gridPanel.Controls.Add(studentLabel, col, row);
                }
            }
            finally
            {
                gridPanel.ResumeLayout();
                // Fonts are fitted after ResumeLayout, so the cell sizes are measured against the
                // new row and column counts.
                AdjustGridFontSizeDynamic(gridPanel);
            }
        }

        private void AdjustMainLabelFontSize()
        {
            // Nothing is resized while the label is empty or the form is in compact mode.
            if (string.IsNullOrEmpty(lblResult.Text) || isCompactMode) return;

            try
            {
                int labelWidth = lblResult.Width;
                int labelHeight = lblResult.Height;

                if (labelWidth <= 0 || labelHeight <= 0) return;

                float optimalFontSize = FindOptimalFontSizeForMainLabel(lblResult.Text, labelWidth, labelHeight);

                // The new font is assigned before the old one is disposed, and disposal is skipped
                // if CreateFont returned the same object.
                var oldFont = lblResult.Font;  // ← 保存旧字体
                lblResult.Font = CreateFont("微软雅黑", optimalFontSize, FontStyle.Bold);
                if (oldFont != null && !object.ReferenceEquals(oldFont, lblResult.Font)) oldFont.Dispose();  // ← 释放旧字体

                lblResult.TextAlign = ContentAlignment.MiddleCenter;
            }
            catch (Exception)
            {
                // If measuring or font creation throws, a fixed 48 pt bold font is used instead.
                lblResult.Font = CreateFont("微软雅黑", 48, FontStyle.Bold);
                lblResult.TextAlign = ContentAlignment.MiddleCenter;
            }
        }

        /// <summary>
        /// Binary search between 20 and 200 pt for the largest bold size whose measured text fits
        /// in 98% of the label. It stops once the window is 1 pt or less, which takes about eight
        /// measurements. 20 is returned even when nothing fits.
        /// </summary>
        private float FindOptimalFontSizeForMainLabel(string text, int maxWidth, int maxHeight)
        {
            float minSize = 20f;
            float maxSize = 200f;
            float bestSize = minSize;

            float usableWidth = maxWidth * 0.98f;
            float usableHeight = maxHeight * 0.98f;

            while (maxSize - minSize > 1f)
            {
                float testSize = (minSize + maxSize) / 2f;

                using (var testFont = new Font("微软雅黑", testSize, FontStyle.Bold))
                {
                    SizeF textSize = TextRenderer.MeasureText(text, testFont);

                    if (textSize.Width <= usableWidth && textSize.Height <= usableHeight)
                    {
                        bestSize = testSize;
                        minSize = testSize;
                    }
                    else
                    {
                        maxSize = testSize;
                    }
                }
            }

            return Math.Max(20f, bestSize);
        }

        private void AdjustGridFontSizeDynamic(TableLayoutPanel gridPanel)
        {
            // Without a created handle, the panel has no real size to measure, so the method
            // returns and fonts stay as they are.
            if (gridPanel.Controls.Count == 0 || !gridPanel.IsHandleCreated)
                return;

            try
            {
                int columnCount = gridPanel.ColumnCount;
                int rowCount = gridPanel.RowCount;

                if (columnCount == 0 || rowCount == 0) return;

                // One pixel is taken off for each border line: a 1210 px panel with 6 columns
                // gives (1210 - 7) / 6 = 200 px per cell.
                int cellWidth = (gridPanel.Width - (columnCount + 1)) / columnCount;
                int cellHeight = (gridPanel.Height - (rowCount + 1)) / rowCount;

                if (cellWidth <= 0 || cellHeight <= 0) return;

                // Each label is sized on its own, so longer names get smaller fonts than short
                // ones in same-sized cells.
                foreach (Control control in gridPanel.Controls)
                {
                    if (control is Label label && !string.IsNullOrEmpty(label.Text))
                    {
                        float optimalFontSize = FindOptimalFontSizeForCell(label.Text, cellWidth, cellHeight);

                        var oldFont = label.Font;
                        label.Font = CreateFont("微软雅黑", optimalFontSize, FontStyle.Regular);
                        label.TextAlign = ContentAlignment.MiddleCenter;
                        if (oldFont != null && !object.ReferenceEquals(oldFont, label.Font)) oldFont.Dispose();
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        // 【智能字号算法】确保内容完整显示
        private float FindOptimalFontSizeForCell(string text, int maxWidth, int maxHeight)
        {
            // Same search as for the main label, but over 10 to 120 pt with 0.5 pt precision and
            // 99% of the cell. NoPadding measurement gives a tighter fit than the default padded
            // measure.
            float minSize = 10f;
            float maxSize = 120f;
            float bestSize = minSize;

            // 预留1%边距
            float usableWidth = maxWidth * 0.99f;
            float usableHeight = maxHeight * 0.99f;

            // 二分查找最佳字号
            while (maxSize - minSize > 0.5f)
            {
                float testSize = (minSize + maxSize) / 2f;

                using (var testFont = new Font("微软雅黑", testSize, FontStyle.Regular))
                {
                    // 精确测量文字实际占用的空间
                    SizeF textSize = TextRenderer.MeasureText(text, testFont,
                        Size.Empty, TextFormatFlags.NoPadding);

                    // 如果文字能完全放入可用空间
                    if (textSize.Width <= usableWidth && textSize.Height <= usableHeight)
                    {
                        bestSize = testSize;
                        minSize = testSize;
                    }
                    else
                    {
                        // 如果放不下，缩小范围继续搜索
                        maxSize = testSize;
                    }
                }
            }

            // 确保返回的字号至少为10
            return Math.Max(10f, bestSize);
        }

        // ====================================================================
        // 【UI 元素配色】
        // ====================================================================
        private Color GetContrastColor(Color backgroundColor)
        {
            // Weighted luma on a 0 to 1 scale: mid-grey (128,128,128) gives 0.502 and black text,
            // while pure red (255,0,0) gives 0.299 and white text.
            double luminance = (backgroundColor.R * 0.299 +
                              backgroundColor.G * 0.587 +
                              backgroundColor.B * 0.114) / 255;

            return luminance > 0.5 ? Color.Black : Color.White;
        }

        // ====================================================================
        // 【防抖机制】定时器回调
        // ====================================================================
        private void RefreshDebounceTimer_Tick(object sender, EventArgs e)
        {
            // Stopping first makes each Start a one-shot delay rather than a repeating timer.
            refreshDebounceTimer.Stop();

            if (pendingRefreshGrid != null)
            {
                RefreshScoreGridImmediate(pendingRefreshGrid);
                pendingRefreshGrid = null;
            }
        }

        private void SaveDebounceTimer_Tick(object sender, EventArgs e)
        {
            // Scores and config are checked separately, so one tick can save both, either or
            // neither.
            saveDebounceTimer.Stop();

            if (needSaveScores)
            {
                SaveScoresDataImmediate();
                needSaveScores = false;
            }

            if (needSaveConfig)
            {
                SaveUserConfigImmediate();
                needSaveConfig = false;
            }
        }

        // ====================================================================
        // 【防抖刷新】公共方法（延迟刷新）
        // ====================================================================
        private void RefreshScoreGrid(TableLayoutPanel gridPanel, object sortedScores)
        {
            // Restarting resets the countdown, so a burst of calls within the interval produces a
            // single refresh.
            pendingRefreshGrid = gridPanel;
            refreshDebounceTimer.Stop();
            refreshDebounceTimer.Start();
        }

        // ====================================================================
        // 【立即刷新】实际执行刷新
        // ====================================================================
        private void RefreshScoreGridImmediate(TableLayoutPanel gridPanel)
        {
            // Values come from GetCurrentDisplayValues rather than studentScores, and names with
            // no entry show 0.
            var activeScores = GetCurrentDisplayValues();

            var unsortedData = names.Select(name => new
            {
                Name = name,
                Score = activeScores.ContainsKey(name) ? activeScores[name] : 0
            });

            // ByScore ranks highest first; any other mode sorts by name with the default
            // culture-sensitive string comparison.
            var sortedScores = currentSortMode == SortMode.ByScore
                ? unsortedData
                    .OrderByDescending(x => x.Score)
                    .ToList()
                : unsortedData
                    .OrderBy(x => x.Name)
                    .ToList();

            RebuildScoreGrid(gridPanel, sortedScores);
        }

        // 【初始创建】仅在第一次创建网格时使用
        private void CreateInitialGrid(TableLayoutPanel gridPanel, dynamic updatedScores, string selectedStudent)
        {
            // 暂停布局 - 防止创建控件时触发频繁布局计算
            gridPanel.SuspendLayout();

            try
            {
                // 清空旧内容
                ClearGridTiles(gridPanel);

                int totalCount = updatedScores.Count;
                // Same square-root layout as the rebuild: 10 students gives 4 columns and 3 rows,
                // with the last row holding only 2 labels.
                int gridSize = Math.Max(1, (int)Math.Ceiling(Math.Sqrt(totalCount)));
                int rows = (int)Math.Ceiling((double)totalCount / gridSize);

                // 创建网格样式
                gridPanel.ColumnCount = gridSize;
                gridPanel.RowCount = rows;
                gridPanel.ColumnStyles.Clear();
                gridPanel.RowStyles.Clear();

                for (int i = 0; i < gridSize; i++)
                {
                    gridPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f / gridSize));
                }
                for (int i = 0; i < rows; i++)
                {
                    gridPanel.RowStyles.Add(new RowStyle(SizeType.Percent, 100f / rows));
                }

                // 依次创建学生标签
                for (int i = 0; i < updatedScores.Count; i++)
                {
                    var student = updatedScores[i];
                    int row = i / gridSize;
                    int col = i % gridSize;

                    // Only the label whose name matches the given selection is created in the
                    // selected state.
                    bool isSelected = !string.IsNullOrEmpty(selectedStudent) &&
                                     student.Name == selectedStudent;

                    bool isAttendanceDisplay = IsAttendanceDisplay();
                    string currentDisplayUnit = GetCurrentDisplayUnit();

                    Label studentLabel = CreateStudentLabel(student.Name, student.Score,
                        currentDisplayUnit, isSelected, isAttendanceDisplay);

                    // 闭包：标签本身的点击处理
                    studentLabel.Click += (s, e) =>
                    {
                        // The name is read from the label's Tag at click time instead of being
                        // captured, and a label with an empty Tag ignores clicks.
                        string tagData = studentLabel.Tag?.ToString();
                        if (!string.IsNullOrEmpty(tagData))
                        {
                            SelectStudent(gridPanel, studentLabel, tagData);
                        }
                    };

                    gridPanel.Controls.Add(studentLabel, col, row);
                }

                if (!string.IsNullOrEmpty(selectedStudent))
                {
                    // The selection is kept in the panel's Tag; when none is given, any earlier
                    // Tag value stays.
                    gridPanel.Tag = selectedStudent;
                }
            }
            finally
            {
                // 恢复布局
                gridPanel.ResumeLayout(true);
            }
        }

        // ====================================================================
        // 【字体优化】根据网格大小动态调整
        // ====================================================================
        private void AdjustGridFontSize(TableLayoutPanel gridPanel, Size formSize)
        {
            if (gridPanel.Controls.Count == 0) return;

            int columnCount = gridPanel.ColumnCount;
            int rowCount = gridPanel.RowCount;

            // A 3 px gap is allowed per grid line: a 600 px panel with 4 columns gives (600 - 15)
            // / 4 = 146 px per cell.
            int cellWidth = (gridPanel.Width - (columnCount + 1) * 3) / columnCount;
            int cellHeight = (gridPanel.Height - (rowCount + 1) * 3) / rowCount;

            foreach (Control control in gridPanel.Controls)
            {
                if (control is Label label && !string.IsNullOrEmpty(label.Text))
                {
                    float optimalSize = FindOptimalFontSize(label.Text, cellWidth, cellHeight);
                    // The current font is disposed before the new one is assigned.
                    if (label.Font != null) label.Font.Dispose();
                    label.Font = CreateFont("微软雅黑", optimalSize, FontStyle.Regular);
                }
            }
        }

        /// <summary>
        /// A smaller-range search from 6 to 72 pt that uses 90% of the cell and default padded
        /// measurement, so it settles on sizes below the cell-based search.
        /// </summary>
        private float FindOptimalFontSize(string text, int maxWidth, int maxHeight)
        {
            float minSize = 6f;
            float maxSize = 72f;
            float bestSize = minSize;

            float usableWidth = maxWidth * 0.9f;
            float usableHeight = maxHeight * 0.9f;

            while (maxSize - minSize > 0.5f)
            {
                float testSize = (minSize + maxSize) / 2f;

                using (var testFont = new Font("微软雅黑", testSize, FontStyle.Regular))
                {
                    SizeF textSize = TextRenderer.MeasureText(text, testFont);

                    if (textSize.Width <= usableWidth && textSize.Height <= usableHeight)
                    {
                        bestSize = testSize;
                        minSize = testSize;
                    }
                    else
                    {
                        maxSize = testSize;
                    }
                }
            }

            return Math.Max(6f, bestSize);
        }

        // 获取背景色函数（根据分数和配置）
        private Color GetBackgroundColorForScore(int score)
        {
            // Colouring applies only when it is turned on and a non-transparent colour is set;
            // otherwise every cell is white.
            if (useCustomColor && customBackColor != Color.Transparent)
            {
                bool meetsCondition = false;
                // With condition 大于 and threshold 80, a score of 85 gets the custom colour and a
                // score of 80 stays white. An unrecognised condition matches nothing and gives
                // white.
                switch (colorCondition)
                {
                    case "大于":
                        meetsCondition = score > colorThreshold;
                        break;
                    case "小于":
                        meetsCondition = score < colorThreshold;
                        break;
                    case "等于":
                        meetsCondition = score == colorThreshold;
                        break;
                    case "大于等于":
                        meetsCondition = score >= colorThreshold;
                        break;
                    case "小于等于":
                        meetsCondition = score <= colorThreshold;
                        break;
                }

                if (meetsCondition)
                {
                    return customBackColor;
                }
                else
                {
                    return Color.White;
                }
            }

            return Color.White;
        }
    }
}
