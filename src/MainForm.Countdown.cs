/*
 * Builds a countdown window in code each time it is opened and reuses it while it is still alive.
 * Its controls, timers and state such as remainingSeconds, isPaused and isCountdownRunning are
 * local variables captured by lambdas, so each window instance carries its own copy of that state.
 * The start, pause/resume, reset and stop actions are defined first and then wired to buttons,
 * hotkeys and the countdownStartAction/countdownPauseAction/countdownEndAction fields, which
 * FormClosing clears again. A static helper styles spreadsheet header cells, resolving fill and
 * alignment enum values by name at run time.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using OfficeOpenXml;

namespace RandomNamePicker
{
    public partial class MainForm : Form
    {
        // 默认主窗口尺寸（宽 x 高）：方便统一调整启动时的窗口大小
        private static readonly Size DefaultMainWindowSize = new Size(574, 390);

        #region 倒计时功能
        /// <summary>
        /// 显示倒计时窗口
        /// </summary>
        private void ShowCountdownWindow()
        {
            try
            {
                // A live window is only brought back to the front and restored from minimized;
                // none of the setup below runs again, so its controls keep their current state.
                if (countdownForm != null && !countdownForm.IsDisposed)
                {
                    countdownForm.Activate();
                    countdownForm.WindowState = FormWindowState.Normal;
                    return;
                }

                // 创建倒计时窗口
                countdownForm = new Form();
                countdownForm.Text = "倒计时";
                countdownForm.Size = new Size(600, 400);
                countdownForm.StartPosition = FormStartPosition.CenterScreen;
                countdownForm.FormBorderStyle = FormBorderStyle.Sizable;
                countdownForm.BackColor = Color.White;
                countdownForm.KeyPreview = true;
                // 始终允许自由拖动大小，不强制置顶（避免影响点名结果弹窗）
                countdownForm.WindowState = FormWindowState.Normal;
                // Copies the main form's TopMost value at creation time; later changes to the main
                // form do not carry over.
                countdownForm.TopMost = this.TopMost;
                
                // 设置倒计时窗口图标（与主窗口一致）
                try
                {
                    // The icon is optional: a missing file is skipped and a load failure is only
                    // written to the console, leaving the default icon.
                    string iconPath = System.IO.Path.Combine(Application.StartupPath, "favicon.ico");
                    if (File.Exists(iconPath))
                    {
                        countdownForm.Icon = new Icon(iconPath);
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"加载倒计时窗口图标失败: {ex.Message}");
                }

                // 创建倒计时标签
                Label lblCountdown = new Label();
                lblCountdown.Text = "00:00";
                // The 72 pt size is a starting value; adjustCountdownFont replaces it with a size
                // fitted to the label's client area.
                lblCountdown.Font = new Font("微软雅黑", 72, FontStyle.Bold);
                lblCountdown.ForeColor = Color.Black;
                lblCountdown.TextAlign = ContentAlignment.MiddleCenter;
                lblCountdown.Dock = DockStyle.Fill;
                lblCountdown.AutoSize = false;
                lblCountdown.Padding = new Padding(0);
                lblCountdown.Margin = new Padding(0);

                // 创建控制面板
                Panel controlPanel = new Panel();
                controlPanel.Dock = DockStyle.Bottom;
                controlPanel.BackColor = Color.White;
                
                // 时间输入控件
                NumericUpDown numMinutes = new NumericUpDown();
                numMinutes.Font = new Font("微软雅黑", 14, FontStyle.Regular);
                numMinutes.Minimum = 0;
                numMinutes.Maximum = 99;
                // countdownMinutes must lie within 0–99 here, because NumericUpDown throws when
                // Value is set outside Minimum..Maximum; that exception would reach the outer
                // catch and show the error box.
                numMinutes.Value = countdownMinutes;
                numMinutes.TextAlign = HorizontalAlignment.Center;
                
                // 标签：分钟
                Label lblMinutes = new Label();
                lblMinutes.Text = "分钟";
                lblMinutes.Font = new Font("微软雅黑", 12, FontStyle.Regular);
                lblMinutes.ForeColor = Color.Black;
                lblMinutes.AutoSize = true;
                
                NumericUpDown numSeconds = new NumericUpDown();
                numSeconds.Font = new Font("微软雅黑", 14, FontStyle.Regular);
                numSeconds.Minimum = 0;
                numSeconds.Maximum = 59;
                // Likewise countdownSeconds must lie within 0–59.
                numSeconds.Value = countdownSeconds;
                numSeconds.TextAlign = HorizontalAlignment.Center;
                
                // 标签：秒
                Label lblSeconds = new Label();
                lblSeconds.Text = "秒";
                lblSeconds.Font = new Font("微软雅黑", 12, FontStyle.Regular);
                lblSeconds.ForeColor = Color.Black;
                lblSeconds.AutoSize = true;
                
                Button btnStart = new Button();
                btnStart.Text = "开始";
                btnStart.Font = new Font("微软雅黑", FONT_SIZE_NORMAL, FontStyle.Regular);
                btnStart.BackColor = Color.FromArgb(40, 167, 69);
                btnStart.ForeColor = Color.White;
                btnStart.FlatStyle = FlatStyle.Flat;
                btnStart.FlatAppearance.BorderSize = 0;
                btnStart.Cursor = Cursors.Hand;
                
                Button btnPause = new Button();
                btnPause.Text = "暂停";
                btnPause.Font = new Font("微软雅黑", FONT_SIZE_NORMAL, FontStyle.Regular);
                btnPause.BackColor = Color.FromArgb(255, 193, 7);
                btnPause.ForeColor = Color.White;
                btnPause.FlatStyle = FlatStyle.Flat;
                btnPause.FlatAppearance.BorderSize = 0;
                btnPause.Cursor = Cursors.Hand;
                // Pause stays disabled until a countdown starts; togglePauseCountdownAction checks
                // this flag, so the pause hotkey also does nothing before then.
                btnPause.Enabled = false;
                
                Button btnReset = new Button();
                btnReset.Text = "重置";
                btnReset.Font = new Font("微软雅黑", FONT_SIZE_NORMAL, FontStyle.Regular);
                btnReset.BackColor = Color.FromArgb(220, 53, 69);
                btnReset.ForeColor = Color.White;
                btnReset.FlatStyle = FlatStyle.Flat;
                btnReset.FlatAppearance.BorderSize = 0;
                btnReset.Cursor = Cursors.Hand;
                
                // 将设置的时间保存到变量
                numMinutes.ValueChanged += (s, e) => { 
                    // Every change, including ones made by resetCountdownAction, writes back to
                    // the shared field and sets needSaveConfig. Stopping and restarting
                    // saveDebounceTimer restarts its interval, so a quick run of spin clicks leads
                    // to a single elapsed interval after the last one.
                    countdownMinutes = (int)numMinutes.Value; 
                    needSaveConfig = true;
                    // 使用防抖，延迟保存
                    saveDebounceTimer.Stop();
                    saveDebounceTimer.Start();
                };
                numSeconds.ValueChanged += (s, e) => { 
                    countdownSeconds = (int)numSeconds.Value; 
                    needSaveConfig = true;
                    // 使用防抖，延迟保存
                    saveDebounceTimer.Stop();
                    saveDebounceTimer.Start();
                };
                
                controlPanel.Controls.Add(numMinutes);
                controlPanel.Controls.Add(lblMinutes);
                controlPanel.Controls.Add(numSeconds);
                controlPanel.Controls.Add(lblSeconds);
                controlPanel.Controls.Add(btnStart);
                controlPanel.Controls.Add(btnPause);
                controlPanel.Controls.Add(btnReset);
                
                // 应用圆角样式
                ApplyRoundedButtons(controlPanel, 8);
                
                // 布局控件的函数
                Action layoutControlPanel = () => {
                    // A zero width (before the first layout, or while minimized) would give sizes
                    // and positions derived from zero, so layout is skipped until the panel has a
                    // real width.
                    if (controlPanel.Width <= 0) return;
                    
                    int panelWidth = controlPanel.Width;
                    // All sizes scale with panel width but have floors. For a 600-pixel panel:
                    // height is the larger of 60 and 50, spacing max(10, 7) = 10,
                    // controlWidth max(70, 60) = 70, buttonWidth max(70, 75) = 75, fontSizeLabel 11,
                    // fontSizeNum 12, fontSizeButton 10.
                    int panelHeight = Math.Max(60, panelWidth / 12);
                    controlPanel.Height = panelHeight;
                    
                    // 布局参数
                    int spacing = Math.Max(10, panelWidth / 80);
                    int controlWidth = Math.Max(70, panelWidth / 10);
                    int buttonWidth = Math.Max(70, panelWidth / 8);
                    // The button height is clamped to 32–45 pixels and otherwise leaves one
                    // spacing above and below inside the panel.
                    int controlHeight = Math.Max(32, Math.Min(45, panelHeight - spacing * 2));
                    int fontSizeLabel = Math.Max(11, Math.Min(14, panelWidth / 60));
                    int fontSizeNum = Math.Max(12, Math.Min(16, panelWidth / 50));
                    int fontSizeButton = Math.Max(10, Math.Min(13, panelWidth / 60));
                    
                    // 更新字体大小
                    var oldFontLabel = lblMinutes.Font;
                    var oldFontNum = numMinutes.Font;
                    var oldFontButton = btnStart.Font;
                    
                    // Each new Font instance is shared by two or three controls, so each old
                    // instance is disposed once below.
                    var newFontLabel = new Font("微软雅黑", fontSizeLabel, FontStyle.Regular);
                    var newFontNum = new Font("微软雅黑", fontSizeNum, FontStyle.Regular);
                    var newFontButton = new Font("微软雅黑", fontSizeButton, FontStyle.Regular);
                    
                    lblMinutes.Font = newFontLabel;
                    lblSeconds.Font = newFontLabel;
                    numMinutes.Font = newFontNum;
                    numSeconds.Font = newFontNum;
                    btnStart.Font = newFontButton;
                    btnPause.Font = newFontButton;
                    btnReset.Font = newFontButton;
                    
                    oldFontLabel?.Dispose();
                    oldFontNum?.Dispose();
                    oldFontButton?.Dispose();
                    
                    // 布局控件
                    int controlY = (panelHeight - controlHeight) / 2;
                    
                    // 计算标签文本宽度
                    int minutesTextWidth;
                    int secondsTextWidth;
                    using (Graphics g = controlPanel.CreateGraphics())
                    {
                        // The labels' text is measured with the new font so centering uses their
                        // width after the font change; two pixels of slack are added to each.
                        minutesTextWidth = (int)g.MeasureString(lblMinutes.Text, newFontLabel).Width + 2;
                        secondsTextWidth = (int)g.MeasureString(lblSeconds.Text, newFontLabel).Width + 2;
                    }
                    
                    // Adds the same widths and gaps that the placement code below uses, so startX
                    // centers the whole row. The Math.Max keeps the row at least one spacing from
                    // the left edge when the panel is narrower than the row.
                    int totalWidth = controlWidth + spacing + minutesTextWidth + spacing * 2 
                                   + controlWidth + spacing + secondsTextWidth + spacing * 4
                                   + buttonWidth * 3 + spacing * 2;
                    int startX = Math.Max(spacing, (panelWidth - totalWidth) / 2);
                    
                    // 时间选择控件
                    numMinutes.Location = new Point(startX, controlY + (controlHeight - 25) / 2);
                    numMinutes.Size = new Size(controlWidth, 25);
                    lblMinutes.Location = new Point(numMinutes.Right + spacing, controlY + (controlHeight - lblMinutes.Height) / 2);
                    lblMinutes.AutoSize = true;
                    
                    numSeconds.Location = new Point(lblMinutes.Right + spacing * 2, controlY + (controlHeight - 25) / 2);
                    numSeconds.Size = new Size(controlWidth, 25);
                    lblSeconds.Location = new Point(numSeconds.Right + spacing, controlY + (controlHeight - lblSeconds.Height) / 2);
                    lblSeconds.AutoSize = true;
                    
                    // The buttons start four spacings after the seconds label, which sets them
                    // apart as their own group.
                    int buttonStartX = lblSeconds.Right + spacing * 4;
                    
                    // 按钮区域
                    btnStart.Location = new Point(buttonStartX, controlY);
                    btnStart.Size = new Size(buttonWidth, controlHeight);
                    
                    btnPause.Location = new Point(btnStart.Right + spacing, controlY);
                    btnPause.Size = new Size(buttonWidth, controlHeight);
                    
                    btnReset.Location = new Point(btnPause.Right + spacing, controlY);
                    btnReset.Size = new Size(buttonWidth, controlHeight);
                };
                
                // 将标签添加到 Form，而不是 Panel，这样可以自适应窗口大小
                countdownForm.Controls.Add(lblCountdown);
                countdownForm.Controls.Add(controlPanel);

                // 窗口大小变化时重新布局控制面板
                countdownForm.Resize += (s, e) => layoutControlPanel();
                
                // 创建倒计时定时器
                System.Windows.Forms.Timer countdownTimer = new System.Windows.Forms.Timer();
                countdownTimer.Interval = 1000;
                // These locals are shared by every lambda below; remainingSeconds counts down once
                // per 1000 ms tick.
                int remainingSeconds = 0;
                bool isPaused = false;
                bool isCountdownRunning = false;
                // Kept outside the tick handler so FormClosing can stop and dispose a flash timer
                // that is still running.
                System.Windows.Forms.Timer flashTimerRef = null;

                // 缓存一次倒计时启动前的窗口位置与大小（用于结束时恢复到开始前）
                Rectangle normalBounds = Rectangle.Empty;
                bool hasNormalBounds = false;

                // 倒计时启动后窗口已变小，此时窗口本身的 Normal.Bounds 已经是“倒计时小窗”的尺寸，
                // 必须在真正开始倒计时之前捕获“正常大窗”的位置和大小。
                Action captureNormalBounds = () =>
                {
                    if (countdownForm == null || countdownForm.IsDisposed) return;
                    // 已经进入倒计时模式时，不再更新（确保记录的是开始前的大窗）
                    if (isCountdownRunning) return;
                    // 非正常状态（最小化 / 最大化）跳过
                    if (countdownForm.WindowState != FormWindowState.Normal) return;

                    normalBounds = countdownForm.Bounds;
                    // A zero-sized Bounds is stored but not marked valid, so reset falls back to
                    // centering the default size.
                    if (normalBounds.Width > 0 && normalBounds.Height > 0)
                    {
                        hasNormalBounds = true;
                    }
                };

                // 当倒计时窗口尺寸或位置变化时同步记录（窗口处于大窗状态下）
                EventHandler captureHandler = (s, e) => captureNormalBounds();
                countdownForm.SizeChanged += captureHandler;
                countdownForm.LocationChanged += captureHandler;

                // Declared as null first so the key handler and the wrapper fields can refer to
                // them. They are all assigned before those handlers are registered.
                Action startCountdownAction = null;
                Action togglePauseCountdownAction = null;
                Action resetCountdownAction = null;
                Action stopAndCloseCountdownAction = null;

                // 字体大小自适应函数
                Action adjustCountdownFont = () =>
                {
                    if (lblCountdown == null || lblCountdown.Width <= 0 || lblCountdown.Height <= 0) return;

                    string text = lblCountdown.Text;
                    int clientWidth = lblCountdown.ClientSize.Width;
                    int clientHeight = lblCountdown.ClientSize.Height;

                    if (clientWidth <= 0 || clientHeight <= 0) return;

                    // 最大宽度和高度（用Width * 0.99是为了预留空间，避免文字被裁切）
                    int maxWidth = (int)(clientWidth * 0.99);
                    int maxHeight = (int)(clientHeight * 0.99);

                    // 使用二分查找找到最大的字体大小
                    float minSize = 20;
                    // Binary search over point sizes from 20 to 3000. The loop stops once the
                    // interval is 0.5 wide or less, which takes about 13 measurements. A size that
                    // fits raises the lower bound; one that does not fit lowers the upper bound.
                    // If nothing fits, bestSize stays 20.
                    float maxSize = 3000;
                    float bestSize = minSize;
                    
                    while (maxSize - minSize > 0.5f)
                    {
                        float testSize = (minSize + maxSize) / 2;
                        
                        using (Font testFont = new Font("微软雅黑", testSize, FontStyle.Bold))
                        {
                            // NoPadding and NoPrefix measure only the glyphs and keep characters
                            // such as '&' from being treated as mnemonics, which makes the
                            // measurement match the drawn text more closely.
                            Size size = TextRenderer.MeasureText(text, testFont, Size.Empty, 
                                TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
                            
                            if (size.Width <= maxWidth && size.Height <= maxHeight)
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
                    
                    // 设置优化后的字体大小
                    Font oldFont = lblCountdown.Font;
                    lblCountdown.Font = new Font("微软雅黑", bestSize, FontStyle.Bold);
                    // The old font is no longer used once the new one is set, so it is disposed.
                    oldFont?.Dispose();
                };

                Action updateDisplay = () =>
                {
                    // Converts seconds to mm:ss; for example, 330 gives 05:30. The inputs allow at
                    // most 99*60+59 = 5999 seconds, which is 99:59, so D2 always gives two minute
                    // digits.
                    int mins = remainingSeconds / 60;
                    int secs = remainingSeconds % 60;
                    lblCountdown.Text = string.Format("{0:D2}:{1:D2}", mins, secs);
                    // 每次更新时间后调整字体大小
                    adjustCountdownFont();

                    // 倒计时结束最后10秒：整个标签前景色改为红色（00:10 ~ 00:01）
                    if (remainingSeconds <= 10 && remainingSeconds > 0)
                    {
                        lblCountdown.ForeColor = Color.FromArgb(220, 53, 69);
                    }
                    else if (remainingSeconds == 0)
                    {
                        lblCountdown.ForeColor = Color.FromArgb(255, 193, 7);
                    }
                    else
                    {
                        lblCountdown.ForeColor = Color.Black;
                    }
                };

                countdownTimer.Tick += (s, e) =>
                {
                    // A tick that arrives with nothing left does nothing, so a timer started on
                    // zero never goes negative.
                    if (remainingSeconds > 0)
                    {
                        // The decrement comes before the display update. Starting from 3 shows 03
                        // at once (from startCountdownAction), then 02, 01 and 00 on the next
                        // three ticks, and the end handling runs on the tick that reaches 0.
                        remainingSeconds--;
                        updateDisplay();

                        // 倒计时结束
                        if (remainingSeconds == 0)
                        {
                            // At zero, the timer, flags and buttons return to the idle state that
                            // resetCountdownAction also produces. The window stays small until it
                            // closes.
                            countdownTimer.Stop();
                            isCountdownRunning = false;
                            btnStart.Enabled = true;
                            btnPause.Enabled = false;
                            btnPause.Text = "暂停";
                            isPaused = false;

                            // 播放提示音
                            if (soundEnabled)
                            {
                                System.Media.SystemSounds.Exclamation.Play();
                            }

                            // 显示提示信息 - 字体闪烁提示
                            flashTimerRef = new System.Windows.Forms.Timer();
                            flashTimerRef.Interval = 500; // 每500毫秒闪烁一次
                            int flashCount = 0;
                            flashTimerRef.Tick += (fs, fe) =>
                            {
                                flashCount++;
                                // 切换字体可见性（闪烁效果）
                                lblCountdown.Visible = !lblCountdown.Visible;

                                // 闪烁6次后停止并关闭倒计时窗口
                                if (flashCount >= 6) // 闪烁 3 次（6次切换 * 0.5秒 = 3秒）后，直接关闭倒计时窗口
                                {
                                    flashTimerRef.Stop();
                                    lblCountdown.Visible = true; // 确保字体可见
                                    flashTimerRef.Dispose();

                                    // BeginInvoke needs a window handle, so it is only used while
                                    // the countdown form still has one. Otherwise the main window
                                    // is activated directly.
                                    if (countdownForm != null && !countdownForm.IsDisposed && countdownForm.IsHandleCreated)
                                    {
                                        try
                                        {
                                            // 通过BeginInvoke确保在主线程执行，并添加异常处理
                                            countdownForm.BeginInvoke(new System.Action(() =>
                                            {
                                                try
                                                {
                                                    // 确保主窗口置顶显示
                                                    this.WindowState = FormWindowState.Normal;
                                                    this.Activate();
                                                    this.BringToFront();
                                                    
                                                    // 关闭倒计时窗口
                                                    if (countdownForm != null && !countdownForm.IsDisposed)
                                                    {
                                                        countdownForm.Close();
                                                    }
                                                }
                                                catch (Exception ex)
                                                {
                                                    Console.WriteLine($"倒计时结束处理出错: {ex.Message}");
                                                }
                                            }));
                                        }
                                        catch (InvalidOperationException ex)
                                        {
                                            // 窗口已关闭或句柄未创建
                                            Console.WriteLine($"倒计时窗口已关闭，无法调用BeginInvoke: {ex.Message}");
                                            // 直接操作主窗口
                                            try
                                            {
                                                this.WindowState = FormWindowState.Normal;
                                                this.Activate();
                                                this.BringToFront();
                                            }
                                            catch (Exception ex2)
                                            {
                                                Console.WriteLine($"激活主窗口失败: {ex2.Message}");
                                            }
                                        }
                                    }
                                    else
                                    {
                                        // 如果倒计时窗口已经关闭或无效，直接激活主窗口
                                        try
                                        {
                                            this.WindowState = FormWindowState.Normal;
                                            this.Activate();
                                            this.BringToFront();
                                        }
                                        catch (Exception ex)
                                        {
                                            Console.WriteLine($"激活主窗口失败: {ex.Message}");
                                        }
                                    }
                                }
                            };
                            flashTimerRef.Start();
                        }
                    }
                };

                // 先把核心动作实现完，再注册按钮和快捷键事件
                startCountdownAction = () =>
                {
                    if (countdownForm == null || countdownForm.IsDisposed) return;
                    // Blocks a second start from the button or hotkey while the timer runs or the
                    // start button is disabled, so a running count is never overwritten.
                    if (btnStart?.Enabled != true || countdownTimer.Enabled) return;

                    // 根据填写的分钟和秒数计算倒计时总秒数
                    int mins = (int)numMinutes.Value;
                    int secs = (int)numSeconds.Value;
                    // For example, 5 minutes and 30 seconds gives 330 seconds. The values come
                    // from the spin boxes, not from countdownMinutes and countdownSeconds.
                    remainingSeconds = mins * 60 + secs;

                    // A zero total shows a warning and leaves the window unchanged, so the count
                    // never starts on 0.
                    if (remainingSeconds == 0)
                    {
                        MessageBox.Show("请设置倒计时时间！", "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        return;
                    }

                    // 倒计时启动时隐藏控制面板
                    controlPanel.Visible = false;

                    // 在进入倒计时模式前，先记录倒计时窗口的正常状态（大窗尺寸）
                    captureNormalBounds();

                    // 确保倒计时窗口处于正常状态（非最大化）再缩小尺寸
                    if (countdownForm.WindowState != FormWindowState.Normal)
                    {
                        // The size and location below apply only in the Normal state, so a
                        // maximized or minimized window is restored first.
                        countdownForm.WindowState = FormWindowState.Normal;
                    }

                    // 进入倒计时模式
                    isCountdownRunning = true;

                    // 倒计时窗口缩小为小窗口：放在屏幕右上角（规格更小一些，减少弹窗遮挡）
                    int narrowWidth = 220;
                    int narrowHeight = 130;
                    countdownForm.Size = new Size(narrowWidth, narrowHeight);

                    // 放在屏幕右上角，并预留一点间距
                    int margin = 2;
                    Rectangle screenArea = Screen.PrimaryScreen.WorkingArea;
                    // Places the 220×130 window 2 pixels from the top-right corner of the primary
                    // screen's working area. With a 1920-pixel-wide working area starting at x =
                    // 0, its left edge is at x = 1698.
                    countdownForm.Location = new Point(screenArea.Right - narrowWidth - margin,
                                                       screenArea.Top + margin);

                    // 开始倒计时
                    countdownTimer.Start();
                    btnStart.Enabled = false;
                    btnPause.Enabled = true;
                    btnPause.Text = "暂停";
                    isPaused = false;
                    // Shows the full starting time at once, since the first tick only arrives a
                    // second later.
                    updateDisplay();

                    // 延迟调整字体大小，确保布局已稳定
                    System.Windows.Forms.Timer fontAdjustTimer = new System.Windows.Forms.Timer();
                    fontAdjustTimer.Interval = 50;
                    fontAdjustTimer.Tick += (fs, fe) =>
                    {
                        fontAdjustTimer.Stop();
                        fontAdjustTimer.Dispose();
                        adjustCountdownFont();
                    };
                    fontAdjustTimer.Start();
                };

                btnStart.Click += (s, e) => startCountdownAction();

                togglePauseCountdownAction = () =>
                {
                    if (countdownForm == null || countdownForm.IsDisposed) return;
                    if (!btnPause.Enabled) return;

                    // An enabled timer means the count is running, so this pauses it. A paused
                    // count resumes. When neither is true (for example after the end), nothing
                    // happens.
                    if (countdownTimer.Enabled)
                    {
                        // 暂停
                        countdownTimer.Stop();
                        btnPause.Text = "继续";
                        isPaused = true;
                    }
                    else if (isPaused)
                    {
                        // 继续
                        countdownTimer.Start();
                        btnPause.Text = "暂停";
                        isPaused = false;
                    }
                };

                btnPause.Click += (s, e) => togglePauseCountdownAction();

                resetCountdownAction = () =>
                {
                    if (countdownForm == null || countdownForm.IsDisposed) return;

                    countdownTimer.Stop();
                    // Reset returns to idle from any state: running, paused or finished. It always
                    // restores the window and the panel.
                    remainingSeconds = 0;
                    isPaused = false;
                    isCountdownRunning = false;
                    btnStart.Enabled = true;
                    btnPause.Enabled = false;
                    btnPause.Text = "暂停";
                    lblCountdown.Text = "00:00";
                    lblCountdown.ForeColor = Color.Black;
                    lblCountdown.Visible = true; // 确保字体可见
                    // Setting the spin boxes to 5:00 raises their ValueChanged handlers, so
                    // countdownMinutes and countdownSeconds change too and the save debounce
                    // restarts.
                    numMinutes.Value = 5;
                    numSeconds.Value = 0;

                    // 显示控制面板
                    controlPanel.Visible = true;

                    // 恢复开始前的窗口位置与大小：
                    // - 如果之前记录过大窗状态的 Bounds（包括在屏幕上的位置），直接恢复到该位置和大小；
                    // - 否则兜底：按设计尺寸居中显示。
                    if (countdownForm.WindowState != FormWindowState.Normal)
                    {
                        countdownForm.WindowState = FormWindowState.Normal;
                    }

                    // isCountdownRunning is already false, so restoring the bounds here raises
                    // captureNormalBounds again, which records the restored large bounds.
                    if (hasNormalBounds)
                    {
                        // 直接把窗口恢复到“开始倒计时之前”的位置和尺寸
                        countdownForm.Bounds = normalBounds;
                    }
                    else
                    {
                        // 兜底：找不到有效 Bounds 时，按设计稿尺寸居中放置
                        countdownForm.Size = new Size(600, 400);
                        countdownForm.StartPosition = FormStartPosition.CenterScreen;
                        // Centers the 600×400 default using only the working area's width and
                        // height.
                        countdownForm.Location = new Point(
                            (Screen.PrimaryScreen.WorkingArea.Width - 600) / 2,
                            (Screen.PrimaryScreen.WorkingArea.Height - 400) / 2
                        );
                    }

                    // 窗口尺寸改变后，延迟调整字体大小，确保控件已完成布局
                    // 使用 BeginInvoke 确保在窗口完成尺寸变化后再调整
                    try
                    {
                        // BeginInvoke queues the re-fit behind the layout messages from the size
                        // change, so adjustCountdownFont sees the label's final client size.
                        countdownForm.BeginInvoke(new System.Action(() =>
                        {
                            adjustCountdownFont();
                        }));
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine($"调整倒计时字体失败: {ex.Message}");
                    }
                };

                btnReset.Click += (s, e) => resetCountdownAction();

                // 停止并关闭倒计时窗口（重置倒计时 + 关闭窗口）
                stopAndCloseCountdownAction = () =>
                {
                    // 先停止倒计时
                    resetCountdownAction?.Invoke();

                    try
                    {
                        // 关闭倒计时窗口
                        if (countdownForm != null && !countdownForm.IsDisposed)
                        {
                            countdownForm.Close();
                        }
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine($"结束倒计时时关闭窗口失败: {ex.Message}");
                    }
                };

                // 保存操作到变量
                countdownStartAction = () => {
                    startCountdownAction?.Invoke();
                };

                countdownPauseAction = () => {
                    togglePauseCountdownAction?.Invoke();
                };

                countdownEndAction = () => {
                    stopAndCloseCountdownAction?.Invoke();
                };

                // 现在再注册快捷键，此时 startCountdownAction / togglePauseCountdownAction / stopAndCloseCountdownAction 已经被正确赋值
                countdownForm.KeyDown += (s, e) => {
                    // Escape resets only while a countdown is running. Otherwise it falls through
                    // to the configurable keys, which are checked in a fixed order where the first
                    // match wins. Setting Handled keeps the key from reaching the focused control.
                    // KeyPreview lets the form see keys first.
                    if (e.KeyCode == Keys.Escape && isCountdownRunning)
                    {
                        // 倒计时进行中按 ESC：重置倒计时
                        resetCountdownAction?.Invoke();
                        e.Handled = true;
                    }
                    else if (e.KeyCode == countdownStartKey)
                    {
                        startCountdownAction?.Invoke();
                        e.Handled = true;
                    }
                    else if (e.KeyCode == countdownPauseKey)
                    {
                        togglePauseCountdownAction?.Invoke();
                        e.Handled = true;
                    }
                    else if (e.KeyCode == countdownStopKey)
                    {
                        stopAndCloseCountdownAction?.Invoke();
                        e.Handled = true;
                    }
                };

                // 窗口大小变化时调整字体
                countdownForm.Resize += (s, e) => {
                    // While idle, the digits are fitted only on Load and after reset, so resizing
                    // the large window does not re-fit them.
                    if (isCountdownRunning)
                    {
                        adjustCountdownFont();
                    }
                };

                // 窗口关闭时的处理
                countdownForm.FormClosing += (s, e) => {
                    // Runs however the window closes: by the user, at the end of a countdown, or
                    // through stopAndCloseCountdownAction.
                    try
                    {
                        // 清理定时器
                        if (countdownTimer != null)
                        {
                            // The tick and flash timers both capture controls of this window, so
                            // they are stopped before the window is disposed.
                            countdownTimer.Stop();
                            countdownTimer.Dispose();
                        }
                        
                        // 清理闪烁定时器
                        if (flashTimerRef != null)
                        {
                            flashTimerRef.Stop();
                            flashTimerRef.Dispose();
                        }

                        // 清理委托
                        countdownStartAction = null;
                        countdownPauseAction = null;
                        countdownEndAction = null;

                        // 清理字体资源
                        DisposeFontSafely(lblCountdown.Font);

                        // 解除引用
                        countdownForm = null;

                        // 激活主窗口
                        this.WindowState = FormWindowState.Normal;
                        this.Activate();
                        this.BringToFront();
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine($"关闭倒计时窗口时出错: {ex.Message}");
                    }
                };
                
                // 窗口加载时初始化布局和字体
                countdownForm.Load += (s, e) =>
                {
                    // Load runs after the form is sized and before it is first shown, so the panel
                    // layout, the first font fit and the first bounds capture all see real sizes.
                    layoutControlPanel();
                    adjustCountdownFont();
                    
                    // 窗口正常状态下记录一次初始位置与大小
                    captureNormalBounds();
                };

                // 显示窗口
                countdownForm.Show();
                
                // 最小化主窗口，避免遮挡倒计时窗口
                this.WindowState = FormWindowState.Minimized;
            }
            catch (Exception ex)
            {
                MessageBox.Show("打开倒计时窗口失败：" + ex.Message, "错误", 
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
        #endregion

        #region Excel 样式
        /// <summary>
        /// 设置表头单元格样式（加粗、蓝色背景、白色字体、居中）
        /// </summary>
        internal static void ApplyHeaderStyle(ExcelRange range)
        {
            // Bold font, a fill color and a white font color are always applied. Only the fill
            // pattern and the alignment are resolved by name.
            range.Style.Font.Bold = true;

            try
            {
                // 兼容不同版本的 EPPlus：按名称解析填充样式
                range.Style.Fill.PatternType = (dynamic)Enum.Parse(range.Style.Fill.PatternType.GetType(), "Solid");
            }
            catch
            {
                // 回退：通过反射查找包含 Solid 的枚举值
                var patternProperty = range.Style.Fill.GetType().GetProperty("PatternType");
                if (patternProperty != null)
                {
                    Type patternType = patternProperty.PropertyType;
                    object solidValue = Enum.GetValues(patternType).Cast<object>()
                        .FirstOrDefault(v => v.ToString().Contains("Solid"));
                    if (solidValue != null)
                    {
                        patternProperty.SetValue(range.Style.Fill, solidValue);
                    }
                }
            }

            // The background color is set after the pattern step; that step always runs first,
            // whether or not it managed to set a pattern.
            range.Style.Fill.BackgroundColor.SetColor(Color.FromArgb(79, 129, 189));
            range.Style.Font.Color.SetColor(Color.White);

            try
            {
                // Both alignments are parsed from "Center" the same way. A failure is silently
                // ignored, which leaves the alignment as it was, or only horizontal alignment set
                // if the vertical step fails.
                range.Style.HorizontalAlignment = (dynamic)Enum.Parse(range.Style.HorizontalAlignment.GetType(), "Center");
                range.Style.VerticalAlignment = (dynamic)Enum.Parse(range.Style.VerticalAlignment.GetType(), "Center");
            }
            catch
            {
            }
        }
        #endregion
    }
}
