/*
 * Runs the random and in-order picking of names. TogglePicking starts or stops timer1, and each
 * tick puts a random entry from the remaining pool on lblResult. Stopping removes that entry
 * unless duplicates are allowed, reshuffles the pool, and refills it from names once it empties.
 * In-order picking skips the timer and steps sequentialIndex through names. When logging is
 * ticked, each pick is written at the top of a log file, and random values come from rng through
 * GetRandomIndex. Compact mode hides all controls but the result label and fits its font to the
 * window by binary search.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using System.Security.Cryptography;
using System.IO;
using System.Text;

namespace RandomNamePicker
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Window state and size captured on entering compact mode and put back on leaving it, so
        /// the normal layout returns to where it was.
        /// </summary>
        private FormWindowState previousWindowState;
        private Size previousSize;

        /// <summary>
        /// 切换点名状态（开始/暂停点名）
        /// </summary>
        private void TogglePicking()
        {
            // With an empty or not yet loaded pool nothing is rolled, shown or removed; the
            // message box is the only effect.
            if (remainingNames == null || remainingNames.Count == 0)
            {
                MessageBox.Show("所有姓名已抽完！", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // 分组点名滚动中，停止的是分组点名
            if (isPicking && isGroupPickingMode)
            {
                ToggleGroupPicking();
                return;
            }

            // In-order picking does not use the timer, so one call shows and records one name and
            // returns; a roll already running (isPicking) still goes to the stop branch below.
            if (isSequentialPicking && !isPicking)
            {
                // 按顺序点名：每次直接显示名单中的下一位，点完一遍后从第一位重新开始
                StopScoreEffect(); // 加减分动效结束时会把上一个名字写回
                // Wraps to the start if names is now shorter than the stored position, keeping the
                // index in range.
                if (sequentialIndex >= names.Count) sequentialIndex = 0;
                lblResult.Text = names[sequentialIndex];
                currentDisplayedName = lblResult.Text;
                // Advances with wrap-around: with 30 names, showing index 29 sets sequentialIndex
                // back to 0.
                sequentialIndex = (sequentialIndex + 1) % names.Count;
                if (cbColorful.Checked) lblResult.ForeColor = GenerateRandomColor();
                if (isCompactMode) AdjustFontSize();
                // Logged before totalRounds is incremented, so the log line numbers this pick as
                // totalRounds + 1.
                RecordPickingResult();
                totalRounds++;
                UpdateStatus();
                SaveUserConfig(); // 保存点到的位置
                return;
            }

            if (!isPicking)
            {
                // 开始点名：启动定时器
                StopScoreEffect(); // 加减分动效结束时会把上一个名字写回
                // The flag is set before the timer starts, so the next call to TogglePicking takes
                // the stop branch.
                isPicking = true;
                currentIndex = -1; // 还没有滚动出名字
                UpdateButtonTexts();
                timer1.Interval = 100; // 100毫秒滚动
                timer1.Start();
            }
            else
            {
                // 停止点名：暂停定时器并移除当前姓名（如需要）
                isPicking = false;
                UpdateButtonTexts();
                timer1.Stop();

                // currentIndex is the last index the timer showed, so the removed entry is the one
                // on screen; a stop with no tick in between (index -1) removes nothing.
                if (!cbAllowDuplicate.Checked && !string.IsNullOrEmpty(lblResult.Text) && currentIndex >= 0)
                {
                    remainingNames.RemoveAt(currentIndex);  // 使用当前索引而不是 IndexOf
                    // Once the pool is exhausted it is refilled from the full list, so picking
                    // goes on with a new round instead of hitting the empty-pool guard at the top.
                    if (remainingNames.Count == 0)
                    {
                        remainingNames = new List<string>(names); // 重置列表
                        ShuffleList(remainingNames); // 重新打乱
                    }
                    else
                    {
                        // Ticks draw a random index anyway, so this reshuffle changes the order of
                        // the pool but not which entries can appear.
                        ShuffleList(remainingNames);
                    }
                }
                else if (cbAllowDuplicate.Checked)
                {
                    // 允许重复时，每次都打乱整个列表
                    ShuffleList(remainingNames);
                }

                // Recorded so UpdateStatus can tell whether a group or a name is on screen.
                currentDisplayedName = lblResult.Text;
                // 记录点名结果
                RecordPickingResult();
                totalRounds++;
                UpdateStatus();
            }
        }

        /// <summary>
        /// Each tick shows a random member of the remaining pool (of groups while group picking), not
        /// the next item in a sequence: picking in order does not use the timer.
        /// </summary>
        private void timer1_Tick(object sender, EventArgs e)
        {
            // The timer stops itself when the pool is empty, so it never indexes into an empty
            // list.
            if (remainingNames.Count > 0)
            {
                // 保存当前文本用于比较
                string oldText = lblResult.Text;
                
                // Group ticks leave currentIndex untouched, since groups are not removed through
                // it.
                if (isGroupPickingMode)
                {
                    // 分组点名：在剩余班级中滚动（停止时按显示的组名移除）
                    lblResult.Text = remainingGroups[GetRandomIndex(remainingGroups.Count)];
                }
                else
                {
                    // The index is kept so that stopping removes exactly the entry shown, even
                    // when the pool holds the same name twice.
                    currentIndex = GetRandomIndex(remainingNames.Count);
                    lblResult.Text = remainingNames[currentIndex];
                }
                
                if (cbColorful.Checked)
                {
                    lblResult.ForeColor = GenerateRandomColor();
                }
                
                // 如果是简洁模式且新文本与旧文本不同，调整字体大小
                if (isCompactMode && oldText != lblResult.Text)
                {
                    // 使用BeginInvoke确保UI界面先更新完成
                    this.BeginInvoke(new Action(() => AdjustFontSize()));
                }
            }
            else
            {
                timer1.Stop();
            }
        }

        /// <summary>
        /// 随机打乱集合（Fisher-Yates 算法）
        /// </summary>
        /// <param name="list">需要打乱的集合</param>
        private void ShuffleList(List<string> list)
        {
            // Walks from the last slot down, swapping each position i with a random position in
            // 0..i; lists with 0 or 1 entries are left as they are.
            for (int i = list.Count - 1; i > 0; i--)
            {
                // i + 1 lets j equal i, so an element can stay where it is.
                int j = GetRandomIndex(i + 1);
                string temp = list[i];
                list[i] = list[j];
                list[j] = temp;
            }
        }

        /// <summary>
        /// 生成随机数（基于 RandomNumberGenerator）
        /// </summary>
        /// <param name="max">最大值</param>
        /// <returns>随机数（0 到 max-1）</returns>
        private int GetRandomIndex(int max)
        {
            // Reads four bytes from rng as an unsigned 32-bit value and reduces it modulo max, so
            // the result lies in 0..max-1; for example, a value of 1,000,003 with max 30 gives 13.
            // A max of 0 throws DivideByZeroException, so callers pass a non-empty count or i + 1.
            int number;
            do
            {
                byte[] bytes = new byte[4];
                rng.GetBytes(bytes);
                uint value = BitConverter.ToUInt32(bytes, 0);
                number = (int)(value % (uint)max);
            } while (number >= max - (max % max));
            return number;
        }

        /// <summary>
        /// 生成真随机颜色（RGB 均由安全随机数决定）
        /// </summary>
        /// <returns>随机颜色</returns>
        private Color GenerateRandomColor()
        {
            byte[] bytes = new byte[3];
            rng.GetBytes(bytes);
            // The three-argument FromArgb makes the colour fully opaque, with each channel
            // anywhere from 0 to 255.
            return Color.FromArgb(bytes[0], bytes[1], bytes[2]);
        }

        /// <summary>
        /// 从文件加载姓名列表（UTF-8 编码）
        /// </summary>
        private void LoadNamesFromFile()
        {
            try
            {
                // The file is looked up next to the executable, not in the working directory.
                string filePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "学生姓名.txt");
                if (File.Exists(filePath))
                {
                    // Every line becomes an entry, blank lines included, and the pool starts as an
                    // unshuffled copy of the full list.
                    names = new List<string>(File.ReadAllLines(filePath, Encoding.UTF8));
                    remainingNames = new List<string>(names);
                    lblTotal.Text = $"总人数：{names.Count}";
                }
                else
                {
                    // When the file is missing or cannot be read, names and the pool keep whatever
                    // they held before.
                    MessageBox.Show("姓名文件未找到！", "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"读取文件失败：{ex.Message}", "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// 更新剩余人数和轮次显示
        /// </summary>
        private void UpdateStatus()
        {
            // 显示的是分组时给出剩余组数和分组点名轮次
            if (IsGroupPickName(currentDisplayedName))
            {
                SyncGroupList(); // 还没有分组点名或分组变化时，剩余的是全部班级
                lblRemaining.Text = $"剩余组数：{remainingGroups.Count}";
                lblRound.Text = $"已进行轮次：{totalGroupPickRounds}";
                return;
            }
            // 按顺序点名时剩余的是本遍还没点到的人
            lblRemaining.Text = $"剩余人数：{(isSequentialPicking ? names.Count - sequentialIndex : remainingNames.Count)}";
            lblRound.Text = $"已进行轮次：{totalRounds}";
        }

        /// <summary>
        /// 重置按钮点击事件（重新开始）
        /// </summary>
        /// <param name="sender">事件发送者</param>
        /// <param name="e">事件参数</param>
        private void btnReset_Click(object sender, EventArgs e)
        {
            // Both the name state and the group state are reset, so a reset also ends any partly
            // drawn group round.
            remainingNames = new List<string>(names);
            ShuffleList(remainingNames);
            totalRounds = 0;
            currentIndex = 0;  // 重置当前索引
            namePickCount.Clear();  // 清空点名计数
            sequentialIndex = 0;  // 按顺序点名从第一位重新开始
            remainingGroups = new List<string>(pickableGroups);
            groupPickCount.Clear();
            totalGroupPickRounds = 0;
            StopScoreEffect();
            currentDisplayedName = "就绪";
            SaveUserConfig();
            lblResult.Text = "就绪";
            lblResult.ForeColor = cbColorful.Checked ? GenerateRandomColor() : Color.Black; // 恢复默认颜色或随机颜色
            UpdateStatus();
            
            // 如果是简洁模式，重置后调整字体大小
            if (isCompactMode)
            {
                // Compact mode fits the font for the ready text to the window; the normal layout
                // uses a fixed size instead.
                AdjustFontSize();
            }
            else
            {
                // Normal mode always goes back to 82pt, scaled with the window like the other
                // controls.
                SetControlFont(lblResult, "微软雅黑", FONT_SIZE_DEFAULT, FontStyle.Bold); // 重置字体大小
            }
        }

        /// <summary>
        /// 倒计时按钮点击事件（打开倒计时窗口）
        /// </summary>
        /// <param name="sender">事件发送者</param>
        /// <param name="e">事件参数</param>
        private void btnCountdown_Click(object sender, EventArgs e)
        {
            ShowCountdownWindow();
        }

        private void MainForm_Load(object sender, EventArgs e)
        {
        }

        private void menuItemStart_Click(object sender, EventArgs e)
        {
            TogglePicking();
        }

        private void menuItemCompact_Click(object sender, EventArgs e)
        {
            // This only flips the check box; the layout switch itself runs in
            // cbCompactMode_CheckedChanged.
            cbCompactMode.Checked = !cbCompactMode.Checked;
        }

        private void menuItemReset_Click(object sender, EventArgs e)
        {
            btnReset_Click(sender, e);
        }

        private void menuItemCountdown_Click(object sender, EventArgs e)
        {
            btnCountdown_Click(sender, e);
        }

        // 添加简洁模式复选框的事件处理
        private void cbCompactMode_CheckedChanged(object sender, EventArgs e)
        {
            isCompactMode = cbCompactMode.Checked;
            
            if (isCompactMode)
            {
                // 保存当前窗口状态
                previousWindowState = this.WindowState;
                // Captured before the window is restyled and resized, so leaving compact mode can
                // restore them.
                previousSize = this.Size;

                // 隐藏其他控件
                foreach (Control control in this.Controls)
                {
                    // Only the form's top-level controls are hidden; lblResult is kept and filled
                    // over the whole client area below.
                    if (control != lblResult)
                    {
                        control.Visible = false;
                    }
                }
                // 焦点若留在已隐藏的复选框上（点击复选框进入时），按键就到不了窗体，ESC 和快捷键失效
                this.ActiveControl = null;
                
                // 调整结果标签
                lblResult.Dock = DockStyle.Fill;
                lblResult.Padding = new Padding(0);
                lblResult.Margin = new Padding(0);
                lblResult.TextAlign = ContentAlignment.MiddleCenter;
                lblResult.BackColor = Color.White;
                
                // 调整窗体样式
                this.FormBorderStyle = FormBorderStyle.Sizable;
                this.MinimumSize = new Size(100, 100);
                this.MaximizeBox = true;
                this.BackColor = Color.White;
                this.Padding = new Padding(0);
                UpdateCompactModeTitle();

                // 添加事件处理
                this.Resize += MainForm_Resize;
                // Attached here and removed in the other branch; CheckedChanged fires only on a
                // real change, so the two branches alternate.
                this.SizeChanged += MainForm_SizeChanged;
                this.Move += RememberCompactModeBounds;

                // 如果窗口是普通大小，则恢复上次简洁模式的大小和位置（没有记录位置时居中）
                if (this.WindowState == FormWindowState.Normal)
                {
                    // 先取出记录：设置大小时 Resize 会记下当前位置
                    bool hasLocation = hasCompactModeLocation;
                    Point location = compactModeLocation;
                    this.Size = compactModeSize;

                    if (hasLocation)
                    {
                        this.Location = location;
                    }
                    else
                    {
                        // 将窗口居中显示
                        this.CenterToScreen();
                    }
                }
                
                // 初始化时调整字体大小
                AdjustFontSize();
            }
            else
            {
                // 恢复原始结果标签（位置、大小和字体由 ApplyMainFormScaling 按基准布局恢复）
                lblResult.Dock = DockStyle.None;
                lblResult.Padding = new Padding(5);
                lblResult.BackColor = Color.White;
                
                // 恢复窗体样式
                this.FormBorderStyle = FormBorderStyle.Sizable;
                this.MaximizeBox = true;
                this.BackColor = Color.White;
                this.Padding = new Padding(0);
                
                // 显示其他控件
                foreach (Control control in this.Controls)
                {
                    // Every top-level control is shown again, including any that were hidden
                    // before compact mode was entered.
                    control.Visible = true;
                }
                
                // 恢复原始窗口状态
                this.Size = previousSize;
                this.WindowState = previousWindowState;
                UpdateMainWindowTitle();
                // 尺寸未变时不会触发 Resize，这里按基准布局恢复各控件
                ApplyMainFormScaling();

                // 移除事件处理
                this.Resize -= MainForm_Resize;
                this.SizeChanged -= MainForm_SizeChanged;
                this.Move -= RememberCompactModeBounds;
            }
        }

        private void MainForm_Resize(object sender, EventArgs e)
        {
            // Resize and SizeChanged both refit the font, but only Resize records the compact-mode
            // bounds.
            if (isCompactMode)
            {
                AdjustFontSize();
                // 记下简洁模式窗口的大小（随配置保存）
                RememberCompactModeBounds(sender, e);
            }
        }

        private void MainForm_SizeChanged(object sender, EventArgs e)
        {
            if (isCompactMode)
            {
                AdjustFontSize();
            }
        }

        /// <summary>
        /// Finds the largest bold font from 10 to 300 points whose rendering of the label text fits
        /// in the form's client area, which lblResult fills in compact mode.
        /// </summary>
        private void AdjustFontSize()
        {
            // Empty text has nothing to fit, so the current font is kept.
            if (string.IsNullOrEmpty(lblResult.Text)) return;

            try
            {
                // 初始字体大小
                float fontSize = 10;
                Font testFont;
                SizeF textSize;

                // 获取可用空间
                float availableWidth = ClientSize.Width;
                float availableHeight = ClientSize.Height;

                // 如果控件尺寸无效，直接返回
                if (availableWidth <= 0 || availableHeight <= 0) return;

                // 二分查找最合适的字体大小
                float low = 10;
                float high = 300;
                float bestSize = low;

                // Example for a window that fits at most about 120pt: trying 155 fails (high 154),
                // 82 fits (low 83), 118.5 fits (low 119.5), and so on until low passes high;
                // bestSize keeps the last size that fitted.
                while (low <= high)
                {
                    fontSize = (low + high) / 2;
                    testFont = new Font("微软雅黑", fontSize, FontStyle.Bold);
                    textSize = TextRenderer.MeasureText(lblResult.Text, testFont);
                    // Each trial font is disposed right after measuring, so the search does not
                    // accumulate font handles.
                    testFont.Dispose();

                    if (textSize.Width <= availableWidth && textSize.Height <= availableHeight)
                    {
                        bestSize = fontSize;
                        low = fontSize + 1;
                    }
                    else
                    {
                        high = fontSize - 1;
                    }
                }

                // 如果字体大小变化明显，才更新字体
                if (Math.Abs(lblResult.Font.Size - bestSize) >= 1f)
                {
                    // The old font is disposed only after the label holds the new one, and changes
                    // under 1pt are skipped so small resizes do not swap fonts.
                    Font oldFont = lblResult.Font;
                    lblResult.Font = new Font("微软雅黑", bestSize, FontStyle.Bold);
                    oldFont?.Dispose();
                }
            }
            catch (Exception ex)
            {
                // 发生错误时使用默认字体大小
                SetControlFont(lblResult, "微软雅黑", FONT_SIZE_DEFAULT, FontStyle.Bold);
                // Any failure in measuring falls back to the default font, and the error goes only
                // to the console.
                Console.WriteLine($"AdjustFontSize error: {ex.Message}");
            }
        }

        /// <summary>
        /// When logging is on, counts how often the shown text has been picked and writes one line
        /// to 点名记录.txt next to the executable, newest first.
        /// </summary>
        private void RecordPickingResult()
        {
            // 检查是否启用了记录功能
            if (!cbRecordLog.Checked)
                return;
            
            try
            {
                string logPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "点名记录.txt");
                
                // 更新姓名点名次数
                if (!namePickCount.ContainsKey(lblResult.Text))
                {
                    namePickCount[lblResult.Text] = 0;
                }
                // Counts start at 1 for a text's first pick and are cleared by btnReset_Click; a
                // third pick with totalRounds at 4 logs 第5次 and 本次第3次.
                namePickCount[lblResult.Text]++;
                
                // 规格：时间 - 第N次点名：姓名 (本次第M次)
                string currentRecord = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} - 第{totalRounds + 1}次点名：{lblResult.Text} (本次第{namePickCount[lblResult.Text]}次)";
                
                // The whole file is read and rewritten with the new line first, so each record
                // costs time that grows with the size of the log.
                if (!File.Exists(logPath))
                {
                    // 如果文件不存在，直接写入当前记录
                    File.WriteAllText(logPath, currentRecord + Environment.NewLine, Encoding.UTF8);
                }
                else
                {
                    // 读取现有记录
                    string[] existingRecords = File.ReadAllLines(logPath, Encoding.UTF8);
                    
                    // 创建新的记录数组，在开头加入新记录
                    string[] newRecords = new string[existingRecords.Length + 1];
                    newRecords[0] = currentRecord;
                    Array.Copy(existingRecords, 0, newRecords, 1, existingRecords.Length);
                    
                    // 写入所有记录
                    File.WriteAllLines(logPath, newRecords, Encoding.UTF8);
                }
            }
            catch (Exception ex)
            {
                // 记录失败不影响主功能，只在控制台输出错误
                Console.WriteLine($"记录点名信息失败：{ex.Message}");
            }
        }
    }
}
