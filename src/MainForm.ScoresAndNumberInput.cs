/*
 * Runs the main window's login gate, typed-number picking, score changes and the score and
 * attendance-type files. The password dialog counts wrong attempts and freezes input until the
 * shared freezeEndTime passes. Typed digits build up in numberInput until numberInputTimer fires,
 * then pick a student by position, or a group when the input starts with zero. A score change
 * updates studentScores, plays a sound, saves right away and flashes lblResult through two chained
 * timers. RestoreDefaultConfiguration clears every collection, resets settings, deletes the data
 * files and writes the defaults back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.Drawing;
using System.IO;
using System.Media;
using OfficeOpenXml;
using System.Threading;
using System.Security.Cryptography;
using System.Diagnostics;

namespace RandomNamePicker
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Builds and shows a modal password form and returns true only when it closed with OK
        /// after a correct password set loginSuccess; Cancel, Escape or closing the window any
        /// other way calls Application.Exit.
        /// </summary>
        private bool ShowPasswordDialog()
        {
            // The retry counter is local, so every dialog starts from maxRetryCount; only
            // freezeEndTime, persisted through SavePasswordConfig, carries a freeze from one
            // dialog to the next.
            int retryCount = 0;

            var passwordForm = new Form();
            // The frozen state is read once here for the title; after that the timer and click
            // handler change the title and inputs.
            bool isFrozen = freezeEndTime > DateTime.Now;
            passwordForm.Text = isFrozen ? "密码验证 - 点名神器 (已冻结)" : "密码验证 - 点名神器";
            passwordForm.Size = new Size(400, 233);
            passwordForm.StartPosition = FormStartPosition.CenterScreen;
            passwordForm.FormBorderStyle = FormBorderStyle.FixedDialog;
            passwordForm.MaximizeBox = false;
            passwordForm.MinimizeBox = false;
            passwordForm.ShowInTaskbar = false;
            passwordForm.TopMost = true;
            passwordForm.BackColor = Color.White;
            
            // 设置窗口图标（使用favicon.ico）
            try
            {
                string iconPath = Path.Combine(Application.StartupPath, "favicon.ico");
                if (File.Exists(iconPath))
                {
                    passwordForm.Icon = new Icon(iconPath);
                }
            }
            catch (Exception) { }
            
            Label lblPrompt = new Label();
            lblPrompt.Text = "请输入密码以继续使用软件：";
            lblPrompt.Location = new Point(PADDING_STANDARD, PADDING_STANDARD);
            lblPrompt.Size = new Size(300, 20);
            lblPrompt.Font = CreateFont("微软雅黑", FONT_SIZE_NORMAL);
            
            TextBox txtPassword = new TextBox();
            txtPassword.Location = new Point(PADDING_STANDARD, 60);
            txtPassword.Size = new Size(340, 25);
            txtPassword.Font = CreateFont("微软雅黑", FONT_SIZE_NORMAL);
            txtPassword.UseSystemPasswordChar = true;
            txtPassword.MaxLength = 50;
            
            int buttonWidth = 70;
            int buttonHeight = BUTTON_HEIGHT;
            int buttonSpacing = 10;
            int rightMargin = PADDING_STANDARD;
            // Right-aligns the two buttons as a pair: two 70-pixel buttons plus a 10-pixel gap
            // take 150 pixels, so with rightMargin equal to PADDING_STANDARD the Cancel button's
            // right edge sits PADDING_STANDARD pixels from the client area's right border.
            int rightPosition = passwordForm.ClientSize.Width - (buttonWidth * 2 + buttonSpacing + rightMargin);
            
            Button btnOK = new Button();
            btnOK.Text = "确定";
            btnOK.Location = new Point(rightPosition, 100);
            btnOK.Size = new Size(buttonWidth, buttonHeight);
            btnOK.Font = CreateFont("微软雅黑", 9F);
            btnOK.BackColor = Color.FromArgb(0, 123, 255);
            btnOK.ForeColor = Color.White;
            btnOK.FlatStyle = FlatStyle.Flat;
            btnOK.FlatAppearance.BorderSize = 0;
            
            Button btnCancel = new Button();
            btnCancel.Text = "取消";
            btnCancel.Location = new Point(rightPosition + buttonWidth + buttonSpacing, 100);
            btnCancel.Size = new Size(buttonWidth, buttonHeight);
            btnCancel.Font = CreateFont("微软雅黑", 9F);
            btnCancel.BackColor = Color.FromArgb(108, 117, 125);
            btnCancel.ForeColor = Color.White;
            btnCancel.FlatStyle = FlatStyle.Flat;
            btnCancel.FlatAppearance.BorderSize = 0;
            
            Label lblError = new Label();
            lblError.Location = new Point(PADDING_STANDARD, 130);
            lblError.Size = new Size(350, 20);
            lblError.Font = CreateFont("微软雅黑", 9F);
            lblError.ForeColor = Color.Red;
            lblError.Text = "";
            
            Label lblRetryInfo = new Label();
            lblRetryInfo.Location = new Point(PADDING_STANDARD, 150);
            lblRetryInfo.Size = new Size(350, 20);
            lblRetryInfo.Font = CreateFont("微软雅黑", 9F);
            lblRetryInfo.ForeColor = Color.FromArgb(108, 117, 125);
            // Shows the full maxRetryCount at first because retryCount is still zero.
            lblRetryInfo.Text = $"剩余重试次数：{maxRetryCount}";
            
            // 冻结时间检查定时器
            var freezeTimer = new System.Windows.Forms.Timer();
            // The countdown shown while frozen is refreshed every second.
            freezeTimer.Interval = 1000;
            
            passwordForm.Controls.Add(lblPrompt);
            passwordForm.Controls.Add(txtPassword);
            passwordForm.Controls.Add(btnOK);
            passwordForm.Controls.Add(btnCancel);
            passwordForm.Controls.Add(lblError);
            passwordForm.Controls.Add(lblRetryInfo);
            
            // 应用按钮圆角
            ApplyRoundedButtons(passwordForm);
            
            // Captured by the OK handler; the return value needs both this flag and an OK dialog
            // result.
            bool loginSuccess = false;
            
            // 检查冻结状态并更新UI
            Func<bool> checkFreezeStatus = () =>
            {
                // Returns true while frozen and, as a side effect, rewrites lblError with the time
                // left. Minutes and Seconds are components, not totals: 4 minutes 5 seconds left
                // shows as 04:05.
                if (freezeEndTime > DateTime.Now)
                {
                    var remaining = freezeEndTime - DateTime.Now;
                    lblError.Text = $"密码错误次数过多，已冻结 {freezeMinutes} 分钟！剩余时间：{remaining.Minutes:D2}:{remaining.Seconds:D2}";
                    return true;
                }
                return false;
            };
            
            // Each tick refreshes the countdown text. Once the freeze end has passed, the tick
            // stops the timer, re-enables input, gives back the full retry count, clears
            // freezeEndTime and saves it, so a restart will not freeze again.
            freezeTimer.Tick += (s, e) =>
            {
                if (!checkFreezeStatus())
                {
                    freezeTimer.Stop();
                    retryCount = 0;
                    btnOK.Enabled = true;
                    txtPassword.Enabled = true;
                    lblError.Text = "";
                    lblRetryInfo.Text = $"剩余重试次数：{maxRetryCount}";
                    passwordForm.Text = "密码验证 - 点名神器";
                    // 清除冻结时间
                    freezeEndTime = DateTime.MinValue;
                    // 保存冻结时间到文件
                    SavePasswordConfig();
                }
            };
            
            // 如果已经处于冻结状态，禁用输入并开始计时器
            if (checkFreezeStatus())
            {
                // When the dialog opens during a freeze that is still running, input starts
                // disabled and the timer runs until the freeze ends.
                btnOK.Enabled = false;
                txtPassword.Enabled = false;
                lblRetryInfo.Text = "重试次数已用完";
                freezeTimer.Start();
            }
            
            btnOK.Click += (s, e) =>
            {
                // 如果处于冻结状态，忽略输入
                if (checkFreezeStatus())
                {
                    return;
                }
                
                // Leading and trailing spaces are ignored. An empty entry only shows a prompt and
                // does not count as a failed attempt.
                string input = txtPassword.Text.Trim();
                
                if (string.IsNullOrEmpty(input))
                {
                    lblError.Text = "请输入密码！";
                    txtPassword.Focus();
                    return;
                }
                
                // On success the freeze is cleared and saved before DialogResult is set to OK.
                // Setting OK first matters: the FormClosing handler exits the application for any
                // other result.
                if (VerifyPassword(input))
                {
                    loginSuccess = true;
                    // 清除冻结时间
                    freezeEndTime = DateTime.MinValue;
                    // 保存冻结时间到文件
                    SavePasswordConfig();
                    passwordForm.DialogResult = DialogResult.OK;
                    passwordForm.Close();
                }
                else
                {
                    // Worked example with maxRetryCount 3: the first wrong entry leaves 2, the
                    // second leaves 1, and the third reaches 0 and takes the freeze branch.
                    retryCount++;
                    int remainingRetries = maxRetryCount - retryCount;
                    
                    if (remainingRetries > 0)
                    {
                        lblError.Text = $"密码错误！还可以重试 {remainingRetries} 次";
                        lblRetryInfo.Text = $"剩余重试次数：{remainingRetries}";
                        txtPassword.SelectAll();
                        txtPassword.Focus();
                        }
                        else
                        {
                            // 失败次数用完，设置冻结并记录冻结结束时间
                            freezeEndTime = DateTime.Now.AddMinutes(freezeMinutes);
                            // The freeze end time is written at once so the freeze outlasts this
                            // dialog instance.
                            SavePasswordConfig();
                        lblRetryInfo.Text = "重试次数已用完";
                        btnOK.Enabled = false;
                        txtPassword.Enabled = false;
                        // Called here so lblError shows the countdown at once instead of after the
                        // first timer tick.
                        checkFreezeStatus();
                        freezeTimer.Start();
                    }
                }
            };
            
            // Cancel closes the dialog and exits the whole application, so a cancelled login never
            // reaches the main window.
            btnCancel.Click += (s, e) =>
            {
                passwordForm.DialogResult = DialogResult.Cancel;
                passwordForm.Close();
                Application.Exit();
            };
            
            txtPassword.KeyDown += (s, e) =>
            {
                // Enter submits only when not frozen. The OK handler checks again, so a disabled
                // button is never the only guard.
                if (e.KeyCode == Keys.Enter)
                {
                    if (!checkFreezeStatus())
                    {
                        btnOK.PerformClick();
                    }
                }
            };
            
            passwordForm.KeyDown += (s, e) =>
            {
                if (e.KeyCode == Keys.Escape)
                {
                    btnCancel.PerformClick();
                }
            };
            
            // KeyPreview lets the form see Escape even while the password box has focus.
            passwordForm.KeyPreview = true;
            passwordForm.FormClosing += (s, e) => {
                // Any close without OK, including the title-bar close button, ends the
                // application.
                if (passwordForm.DialogResult != DialogResult.OK)
                {
                    Application.Exit();
                }
            };
            // 设置焦点并显示窗口
            txtPassword.Focus();
            var result = passwordForm.ShowDialog();
            
            // Both conditions must hold, so an OK result without a verified password still returns
            // false.
            return result == DialogResult.OK && loginSuccess;
        }
        
        // 恢复默认配置
        private void SetDefaultConfig()
        {
            // Resets the checkboxes and settings fields in memory only; nothing is saved and no
            // hotkeys are re-registered here, so callers must do both afterwards, as
            // RestoreDefaultConfiguration does.
            cbAllowDuplicate.Checked = false;
            // Both Checked and Enabled are reset, so the duplicate option can be changed again
            // after a reset.
            cbAllowDuplicate.Enabled = true;
            cbTopMost.Checked = false;
            cbColorful.Checked = false;
            cbRecordLog.Checked = false;
            cbSequentialPicking.Checked = false;
            
            colorCondition = "大于等于";
            colorThreshold = 3;
            customBackColor = Color.FromArgb(170, 158, 224);
            useCustomColor = true;
            // The default hotkeys are numeric-keypad keys for scoring, picking and the countdown,
            // plus S, D and F for countdown start, pause and stop.
            addScoreKey = Keys.Add;
            subScoreKey = Keys.Subtract;
            startPickingKey = Keys.Decimal;
            groupPickingKey = Keys.Divide;
            countdownKey = Keys.Multiply;
            countdownStartKey = Keys.S;
            countdownPauseKey = Keys.D;
            countdownStopKey = Keys.F;
            globalHotkeysEnabled = true;
            scoreUnit = "星";
            soundEnabled = true; // 默认开启音效
            // Empty sound paths make PlayScoreSound fall back to the system sounds.
            addScoreSoundPath = "";
            subScoreSoundPath = "";
            countdownMinutes = 5;
            countdownSeconds = 0;
            isCompactMode = false;
            cbCompactMode.Checked = false;
            isSequentialPicking = false;
            sequentialIndex = 0;
            numberInputTimeout = 500;
            // The running timer follows at once, so the default wait applies without a restart.
            numberInputTimer.Interval = numberInputTimeout;
            // The delay in milliseconds between the end of the flashing and the label going back
            // to the plain name.
            scoreEffectDuration = 1000;
            currentSortMode = SortMode.ByScore;
            currentScoreViewType = ScoreViewType.Total;
            // null clears any remembered choice for the statistics display.
            currentStatsDisplayOption = null; // 重置时清除用户上次选择
        }
        
        // 加减分方法
        private void AddScore(string studentName, int scoreChange)
        {
            // Names not in the current roster are ignored. A roster name with no entry yet starts
            // at 0 before the change is applied.
            if (string.IsNullOrEmpty(studentName) || !names.Contains(studentName)) return;
            
            if (!studentScores.ContainsKey(studentName))
            {
                studentScores[studentName] = 0;
            }
            
            // scoreChange may be negative, and no lower bound is applied, so totals can go below
            // zero.
            studentScores[studentName] += scoreChange;
            
            // 更新当日临时数据
            UpdateTodayScoreData(studentName, studentScores[studentName]);
            
            // Both logs get the signed change; the second is stamped with today's date at
            // midnight.
            RecordScoreChange(studentName, scoreChange);
            AddScoreChangeRecord(studentName, scoreChange, DateTime.Now.Date);
            
            // 播放音效
            PlayScoreSound(scoreChange > 0);
            
            // 立即保存，确保数据同步
            SaveScoresDataImmediate();
            
            // 显示提示（背景动效）
            ShowScoreChangeNotification(studentName, scoreChange);
        }
        
        // 播放加减分音效（普通加减分）
        private void PlayScoreSound(bool isAdd)
        {
            // Checks the sound switch first, then tries the user's file for the direction, then a
            // system sound. Only .wav and .mp3 files are tried; any other extension, a missing
            // file or a playback failure falls through to the system sound.
            try
            {
                if (!soundEnabled)
                {
                    return; // 音效未开启，直接返回
                }
                
                // 尝试使用用户自定义的音效文件
                string soundPath = isAdd ? addScoreSoundPath : subScoreSoundPath;
                if (!string.IsNullOrWhiteSpace(soundPath) && System.IO.File.Exists(soundPath))
                {
                    string extension = System.IO.Path.GetExtension(soundPath);
                    if (extension.Equals(".wav", StringComparison.OrdinalIgnoreCase))
                    {
                        // WAV文件使用SoundPlayer
                        try
                        {
                            SoundPlayer player = new SoundPlayer(soundPath);
                            // SoundPlayer.Play plays asynchronously, so this returns at once. An
                            // exception here falls through to the system sound.
                            player.Play();
                            return;
                        }
                        catch { }
                    }
                    else if (extension.Equals(".mp3", StringComparison.OrdinalIgnoreCase))
                    {
                        // MP3文件使用WPF MediaPlayer
                        if (TryPlayMp3(soundPath, isAdd))
                        {
                            // A false result from TryPlayMp3 also falls through to the system
                            // sound.
                            return;
                        }
                    }
                }
                
                // 如果没有找到音效文件，使用系统默认提示音
                if (isAdd)
                {
                    // Asterisk marks a score gain and Exclamation a loss, so the two stay audibly
                    // distinct without custom files.
                    SystemSounds.Asterisk.Play(); // 加分提示音
                }
                else
                {
                    SystemSounds.Exclamation.Play(); // 减分提示音
                }
            }
            catch (Exception) { }
        }

        // 使用WPF MediaPlayer播放MP3，避免相对路径和系统默认播放问题
        private bool TryPlayMp3(string filePath, bool isAdd)
        {
            // Keeps one MediaPlayer per direction in a field, created on first use and reused
            // after that. Keeping a reference stops the player from going away mid-playback.
            try
            {
                var player = isAdd ? addScoreMediaPlayer : subScoreMediaPlayer;
                if (player == null)
                {
                    player = new System.Windows.Media.MediaPlayer();
                    if (isAdd)
                        addScoreMediaPlayer = player;
                    else
                        subScoreMediaPlayer = player;
                }

                // Stop before Open restarts the sound if the previous one is still playing.
                player.Stop();
                // UriKind.Absolute throws for a relative path. The catch then returns false and
                // the caller plays the system sound.
                player.Open(new Uri(filePath, UriKind.Absolute));
                player.Volume = 1.0;
                player.Play();
                // true means only that no exception was thrown while starting playback, not that
                // the file played to the end.
                return true;
            }
            catch
            {
                return false;
            }
        }
        
        // 播放出勤标记音效
        private void PlayAttendanceSound(string attendanceType)
        {
            // Same fallback chain as PlayScoreSound, but the sound path comes from the attendance
            // type's own setting, and the fallback is always Asterisk whatever the type.
            try
            {
                if (!soundEnabled)
                {
                    return; // 音效未开启，直接返回
                }

                // 先查出勤类型自身音效，若未配置则使用系统提示音
                string soundPath = GetAttendanceSoundPath(attendanceType);

                // An unknown or blank type gives an empty path from GetAttendanceSoundPath, so it
                // goes straight to the system sound.
                if (!string.IsNullOrWhiteSpace(soundPath) && System.IO.File.Exists(soundPath))
                {
                    string extension = System.IO.Path.GetExtension(soundPath);
                    if (extension.Equals(".wav", StringComparison.OrdinalIgnoreCase))
                    {
                        try
                        {
                            SoundPlayer player = new SoundPlayer(soundPath);
                            player.Play();
                            return;
                        }
                        catch { }
                    }
                    else if (extension.Equals(".mp3", StringComparison.OrdinalIgnoreCase))
                    {
                        // A false result falls through to the system sound below.
                        if (TryPlayAttendanceMp3(soundPath))
                        {
                            return;
                        }
                    }
                }
                
                // 如果没有找到音效文件，使用系统默认提示音
                SystemSounds.Asterisk.Play();
            }
            catch (Exception) { }
        }

        // 使用WPF MediaPlayer播放出勤MP3，避免相对路径和系统默认播放问题
        private bool TryPlayAttendanceMp3(string filePath)
        {
            try
            {
                // One player serves every attendance type, so a new mark cuts off the previous
                // attendance sound.
                if (attendanceMediaPlayer == null)
                {
                    attendanceMediaPlayer = new System.Windows.Media.MediaPlayer();
                }

                attendanceMediaPlayer.Stop();
                attendanceMediaPlayer.Open(new Uri(filePath, UriKind.Absolute));
                attendanceMediaPlayer.Volume = 1.0;
                attendanceMediaPlayer.Play();
                return true;
            }
            catch
            {
                return false;
            }
        }
        
        // 显示加减分提示（背景动效）
        private void ShowScoreChangeNotification(string studentName, int scoreChange)
        {
            // 只有在显示该学生时才提示
            string currentDisplay = !string.IsNullOrEmpty(currentDisplayedName) ? currentDisplayedName : lblResult.Text;
            // Prefers currentDisplayedName over the label text. The flash runs only when nothing
            // is shown, the name is shown, or the display is the name followed by a change; for
            // example "Ann+1星" left by an earlier change still matches "Ann", so repeated changes
            // keep flashing, while "Anna" does not.
            if (!string.IsNullOrEmpty(currentDisplay) && currentDisplay != studentName && !currentDisplay.StartsWith(studentName + "+") && !currentDisplay.StartsWith(studentName + "-"))
                return;
            
            // Worked example with unit 星: +2 gives "+2星", -1 gives "-1星" because the negative
            // number carries its own sign, and 0 gives "0星".
            string changeText = scoreChange > 0 ? $"+{scoreChange}{scoreUnit}" : $"{scoreChange}{scoreUnit}";
            
            // 显示姓名和分数变化
            string displayText = $"{studentName}{changeText}";
            
            // 保存原始状态
            string originalText = studentName;
            // The text to restore is the bare name, not what the label showed before, and the
            // color is a fixed dark color, so a random color set by the colorful option is not
            // brought back.
            Color originalColor = Color.FromArgb(33, 37, 41);
            
            // 更新显示
            lblResult.Text = displayText;

            if (isCompactMode)
            {
                // Compact mode resizes the font right away. The other branch posts
                // AdjustMainLabelFontSize with BeginInvoke so it runs after the current message is
                // handled.
                AdjustFontSize();
            }
            else
            {
                // 非迷你模式下也触发一次字体自适应，避免样式模板设置的固定字体大小限制大字号
                this.BeginInvoke(new Action(() =>
                {
                    AdjustMainLabelFontSize();
                }));
            }
            
            // The effect is started last, after the label already shows the change text.
            StartScoreFlashEffect(scoreChange > 0, originalText, originalColor);
        }
        
        // 停止加减分背景动效
        private void StopScoreEffect()
        {
            // Stops and disposes both timers and nulls the fields, so no old tick can touch the
            // label once a new effect or input starts. It resets the color but not the text:
            // stopping mid-effect leaves the "name+change" text on the label.
            if (scoreFlashTimer != null)
            {
                scoreFlashTimer.Stop();
                scoreFlashTimer.Dispose();
                scoreFlashTimer = null;
            }
            if (scoreRestoreTimer != null)
            {
                scoreRestoreTimer.Stop();
                scoreRestoreTimer.Dispose();
                scoreRestoreTimer = null;
            }
            lblResult.ForeColor = Color.FromArgb(33, 37, 41);
        }
        
        // 启动加减分背景动效（闪烁）
        private void StartScoreFlashEffect(bool isPositive, string originalText, Color originalColor)
        {
            // 停止之前的动效
            StopScoreEffect();
            
            // 创建闪烁定时器
            scoreFlashTimer = new System.Windows.Forms.Timer();
            scoreFlashTimer.Interval = 100; // 闪烁间隔
            int flashCount = 0;
            // Trace: ticks 1 to 10 alternate, with odd ticks highlighting and even ticks
            // restoring. Tick 11 passes maxFlashes, so there are five highlights and tick 10
            // leaves the original color before the restore timer starts.
            int maxFlashes = 10; // 10个闪烁（5次高亮，5次恢复）
            
            // flashCount is a captured local, so each effect counts from zero on its own.
            scoreFlashTimer.Tick += (s, e) =>
            {
                flashCount++;
                
                // 如果闪烁次数达到最大值，结束闪烁并恢复
                if (flashCount > maxFlashes)
                {
                    // The flash timer is disposed inside its own tick, and the field is nulled so
                    // StopScoreEffect does not dispose it twice.
                    scoreFlashTimer.Stop();
                    scoreFlashTimer.Dispose();
                    scoreFlashTimer = null;
                    
                    // 创建恢复定时器
                    scoreRestoreTimer = new System.Windows.Forms.Timer();
                    // A one-shot timer: after scoreEffectDuration milliseconds it puts back the
                    // plain name.
                    scoreRestoreTimer.Interval = scoreEffectDuration; // 使用可配置的恢复时间
                    scoreRestoreTimer.Tick += (sender, args) =>
                    {
                        // currentDisplayedName is set back as well, so the next
                        // ShowScoreChangeNotification compares against the bare name.
                        lblResult.Text = originalText;
                        currentDisplayedName = originalText;
                        lblResult.ForeColor = originalColor;
                        if (isCompactMode)
                        {
                            AdjustFontSize();
                        }
                        else
                        {
                            // 恢复正常显示后也重新自适应字体大小
                            this.BeginInvoke(new Action(() =>
                            {
                                AdjustMainLabelFontSize();
                            }));
                        }
                        // Stops itself after one tick, which makes this a one-shot timer.
                        scoreRestoreTimer.Stop();
                        scoreRestoreTimer.Dispose();
                        scoreRestoreTimer = null;
                    };
                    scoreRestoreTimer.Start();
                    return;
                }
                
                // 奇数次显示高亮色（加分随机色，减分红色），偶数次恢复正常
                if (flashCount % 2 == 1)
                {
                    if (isPositive)
                    {
                        // A gain gets a new random color on each highlight tick; a loss is always
                        // red.
                        lblResult.ForeColor = GenerateRandomColor();
                    }
                    else
                    {
                        lblResult.ForeColor = Color.Red;
                    }
                }
                else
                {
                    lblResult.ForeColor = originalColor;
                }
            };
            
            scoreFlashTimer.Start();
        }
        
        // 处理数字输入
        private void HandleNumberInput(int digit)
        {
            // Typing a digit cancels any running flash. The first digit starts a fresh buffer, and
            // each digit restarts numberInputTimer, so the pick is made only after a pause. For
            // example, 1 then 2 typed within the interval gives "12".
            StopScoreEffect();
            
            if (!isInputtingNumber)
            {
                // 开始新的输入会话
                isInputtingNumber = true;
                // Clears digits left from an earlier session before this one begins.
                numberInput = "";
            }
            
            // 添加数字到输入缓冲区
            numberInput += digit.ToString();
            
            // 重启定时器
            numberInputTimer.Stop();
            // Stop followed by Start restarts the timer's full interval.
            numberInputTimer.Start();
            
            // 更新标题栏
            this.Text = "输入编号: " + numberInput + " | V8.6.2";
        }

        /// <summary>
        /// Lets a caller commit typed digits at once instead of waiting for the timer. The out flag
        /// tells "nothing typed", where it returns false without changes, apart from "typed but not
        /// valid", where hadPendingInput is true and the result is false.
        /// </summary>
        private bool CommitPendingNumberInputSelection(out bool hadPendingInput)
        {
            hadPendingInput = isInputtingNumber && !string.IsNullOrWhiteSpace(numberInput);
            if (!hadPendingInput)
            {
                return false;
            }

            return FinalizeNumberInputSelection();
        }

        /// <summary>
        /// Ends the input session and puts the window title back in the style of the current mode,
        /// replacing the "输入编号" text.
        /// </summary>
        private void ResetNumberInputState()
        {
            isInputtingNumber = false;
            numberInput = "";
            if (isCompactMode)
            {
                UpdateCompactModeTitle();
            }
            else
            {
                UpdateMainWindowTitle();
            }
        }
        
        // 完成数字输入并点名
        private bool FinalizeNumberInputSelection()
        {
            // The timer is stopped first so a later tick cannot finalize the same input again
            // after an early commit.
            numberInputTimer.Stop();
            
            if (!isInputtingNumber || string.IsNullOrWhiteSpace(numberInput))
            {
                ResetNumberInputState();
                return false;
            }
            
            // Any flash still running is stopped before the new pick text is shown.
            StopScoreEffect();
            
            bool pickSuccess = false;
            bool isGroupPick = false;
            
            // ========== 统一处理输入与获取结果 ==========
            // 检查是否是组号输入
            if (numberInput.StartsWith("0") && numberInput.Length >= 2)
            {
                // 组号输入（如"01"表示第一组，不限制最大组数）
                int groupNum;
                // A leading zero with at least one more digit means a group: "01" gives group 1
                // and "007" gives group 7. "00" parses to 0 and is rejected, while a lone "0" goes
                // to the student branch and fails there.
                if (int.TryParse(numberInput.Substring(1), out groupNum) && groupNum > 0)
                {
                    string groupResult = $"第{groupNum}组";
                    lblResult.Text = groupResult;
                    currentDisplayedName = groupResult;
                    // The label text is set even when IsGroupPickName rejects the generated name,
                    // but the pick then counts as failed and nothing is recorded.
                    isGroupPick = IsGroupPickName(groupResult);
                    pickSuccess = isGroupPick;
                    
                    if (cbColorful.Checked)
                    {
                        lblResult.ForeColor = GenerateRandomColor();
                    }
                    
                    if (isCompactMode)
                    {
                        AdjustFontSize();
                    }
                }
            }
            else
            {
                // 学生编号输入
                int studentNum;
                // Student numbers are 1-based positions in names: "3" picks names[2]. Zero or a
                // number past names.Count leaves the display unchanged and pickSuccess false.
                if (int.TryParse(numberInput, out studentNum) && studentNum > 0 && studentNum <= names.Count)
                {
                    string studentName = names[studentNum - 1];
                    lblResult.Text = studentName;
                    currentDisplayedName = studentName;
                    pickSuccess = true;
                    
                    if (cbColorful.Checked)
                    {
                        lblResult.ForeColor = GenerateRandomColor();
                    }
                    
                    if (isCompactMode)
                    {
                        AdjustFontSize();
                    }
                }
            }

            // ========== 统一记录与统计更新 ==========
            if (pickSuccess)
            {
                // Recording happens before the counters change. Group picks increase
                // totalGroupPickRounds and student picks increase totalRounds, so the two are
                // counted apart.
                RecordPickingResult();
                if (isGroupPick)
                {
                    totalGroupPickRounds++;
                }
                else
                {
                    totalRounds++;
                }
                UpdateStatus();
            }

            // The session is reset whether or not the pick worked, so invalid digits are simply
            // dropped.
            ResetNumberInputState();
            return pickSuccess;
        }
        
        /// <summary>
        /// Fires after the typing pause and commits whatever digits have built up.
        /// </summary>
        private void NumberInputTimer_Tick(object sender, EventArgs e)
        {
            FinalizeNumberInputSelection();
        }

        // 保存得分数据（防抖触发）
        private void SaveScoresData()
        {
            // Only sets needSaveScores and restarts saveDebounceTimer; nothing is written here, so
            // calls that come quickly keep pushing the delay back.
            needSaveScores = true;
            saveDebounceTimer.Stop();
            saveDebounceTimer.Start();
        }
        
        // 立即保存得分数据
        private void SaveScoresDataImmediate()
        {
            try
            {
                // The file holds a ScoreUnit line first, then one escaped key/value line per
                // student in dictionary order, which is the layout LoadScoresData reads.
                List<string> lines = new List<string>();
                lines.Add(BuildEscapedKeyValueLine("ScoreUnit", scoreUnit));
                foreach (var kvp in studentScores)
                {
                    lines.Add(BuildEscapedKeyValueLine(kvp.Key, kvp.Value.ToString()));
                }
                // Overwrites the whole file as UTF-8.
                File.WriteAllLines(scoresPath, lines, Encoding.UTF8);
                
                // 更新当日临时数据
                string today = DateTime.Now.ToString("yyyy-MM-dd");
                // Today's daily file is rewritten too, named by the yyyy-MM-dd date. A failure of
                // either write is shown to the user.
                SaveDailyData(today);
            }
            catch (Exception ex)
            {
                MessageBox.Show("保存得分数据失败：" + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        // 加载得分数据
        private void LoadScoresData()
        {
            try
            {
                // Entries are merged into studentScores without clearing it first: names in the
                // file are overwritten and others are kept. A missing file changes nothing.
                if (File.Exists(scoresPath))
                {
                    string[] lines = File.ReadAllLines(scoresPath, Encoding.UTF8);
                    foreach (string line in lines)
                    {
                        if (string.IsNullOrWhiteSpace(line))
                        {
                            continue;
                        }

                        if (!TryParseEscapedKeyValueLine(line, out string lineKey, out string lineValue))
                        {
                            continue;
                        }

                        if (lineKey == "ScoreUnit")
                        {
                            // An empty ScoreUnit value falls back to 星.
                            scoreUnit = string.IsNullOrEmpty(lineValue) ? "星" : lineValue;
                            continue;
                        }

                        if (string.IsNullOrEmpty(lineKey))
                        {
                            continue;
                        }

                        // When the value is not an integer, the line is parsed again, split at the
                        // last separator instead of the first. A name that contains the separator
                        // can still load, because the key becomes everything before the final
                        // value.
                        if (!int.TryParse(lineValue, out int score) && TryParseEscapedKeyValueLineFromLastSeparator(line, out string fallbackName, out string fallbackValue) && int.TryParse(fallbackValue, out score))
                        {
                            lineKey = fallbackName;
                        }

                        // Stores the score if either the normal value or the last-separator value
                        // parses; the second clause also sets lineKey inside the condition, and
                        // comparing it to itself is always true. Lines that parse neither way are
                        // skipped.
                        if (int.TryParse(lineValue, out score) || (TryParseEscapedKeyValueLineFromLastSeparator(line, out string fallbackNameSecond, out string fallbackValueSecond) && int.TryParse(fallbackValueSecond, out score) && (lineKey = fallbackNameSecond) == fallbackNameSecond))
                        {
                            studentScores[lineKey] = score;
                        }
                    }
                }
            }
            catch (UnauthorizedAccessException ex)
            {
                // Permission and I/O errors show a warning and keep whatever loaded before the
                // failure. Any other error clears all scores and resets the unit.
                MessageBox.Show("无权限访问得分数据文件：" + ex.Message, "权限错误", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            catch (IOException ex)
            {
                MessageBox.Show("读取得分数据文件时发生I/O错误：" + ex.Message, "文件错误", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            catch (Exception)
            {
                // 其他错误时重置得分数据
                studentScores.Clear();
                scoreUnit = "星";
            }
        }
        
        // 加载出勤类型
        private void LoadAttendanceTypes()
        {
            try
            {
                // All three collections are cleared first, so reloading replaces rather than
                // merges.
                attendanceTypes.Clear();
                attendanceTypeSoundPaths.Clear();
                attendanceTypeScoreDeltas.Clear();
                if (File.Exists(attendanceTypesPath))
                {
                    string[] lines = File.ReadAllLines(attendanceTypesPath, Encoding.UTF8);
                    foreach (string line in lines)
                    {
                        string trimmedLine = line.Trim();
                        // Blank lines and lines starting with # are skipped, matching the header
                        // SaveAttendanceTypes writes.
                        if (string.IsNullOrEmpty(trimmedLine) || trimmedLine.StartsWith("#"))
                        {
                            continue; // 跳过空行和注释
                        }

                        string[] parts = trimmedLine.Split('\t');
                        if (parts.Length == 0)
                        {
                            continue;
                        }

                        // 兼容旧格式: 类型名 或 类型名\t音效路径
                        // 新格式: 类型名\t音效路径\t加减分
                        string type = parts[0].Trim();
                        string soundPath = "";
                        int scoreDelta = 0;

                        // With two fields, an integer second field is read as the score change and
                        // anything else as a sound path. For example, "迟到\t-2" gives a delta of -2
                        // and no sound.
                        if (parts.Length == 2)
                        {
                            // 可能是 类型+音效(旧格式) 或 类型+分值
                            string second = parts[1].Trim();
                            if (int.TryParse(second, out int maybeScore))
                            {
                                scoreDelta = maybeScore;
                            }
                            else
                            {
                                soundPath = second;
                            }
                        }
                        else if (parts.Length >= 3)
                        {
                            // 新格式: 类型\t音效\t分值
                            string scoreText = parts[parts.Length - 1].Trim();
                            if (!int.TryParse(scoreText, out scoreDelta))
                            {
                                scoreDelta = 0;
                            }

                            soundPath = string.Join("\t", parts.Skip(1).Take(parts.Length - 2)).Trim();
                        }

                        // Blank names and ATTENDANCE_ALL_LABEL are never added as types.
                        if (string.IsNullOrWhiteSpace(type) || type == ATTENDANCE_ALL_LABEL)
                        {
                            continue;
                        }

                        // A repeated type is listed once; a later line overwrites its sound or
                        // score only when that line gives a non-empty path or a non-zero delta.
                        if (!attendanceTypes.Contains(type))
                        {
                            attendanceTypes.Add(type);
                        }

                        if (!string.IsNullOrWhiteSpace(soundPath))
                        {
                            attendanceTypeSoundPaths[type] = soundPath;
                        }

                        // A zero delta is not stored, since GetAttendanceScoreDelta already
                        // returns 0 for types it does not find.
                        if (scoreDelta != 0)
                        {
                            attendanceTypeScoreDeltas[type] = scoreDelta;
                        }
                    }
                }
                
                // 如果文件不存在或为空，使用默认值
                if (attendanceTypes.Count == 0)
                {
                    // With no usable types, four defaults are added with no sounds or scores and
                    // written back, so the file exists from then on.
                    attendanceTypes.AddRange(new[] { "迟到", "早退", "旷课", "请假" });
                    attendanceTypeSoundPaths.Clear();
                    attendanceTypeScoreDeltas.Clear();
                    SaveAttendanceTypes();
                }
            }
            catch (Exception ex)
            {
                // On a load error the defaults are used in memory but not saved, so a file that
                // could not be read is left as it was.
                System.Console.WriteLine("加载出勤类型失败：" + ex.Message);
                attendanceTypes.Clear();
                attendanceTypes.AddRange(new[] { "迟到", "早退", "旷课", "请假" });
                attendanceTypeSoundPaths.Clear();
                attendanceTypeScoreDeltas.Clear();
            }
        }
        
        // 保存出勤类型
        private void SaveAttendanceTypes()
        {
            try
            {
                // The header lines start with #, so the loader skips them; \\t writes a literal
                // backslash-t as text in the hint, not a tab.
                List<string> lines = new List<string>
                {
                    "# 出勤类型配置",
                    "# 每行: 类型 或 类型\\t音效路径 或 类型\\t音效路径\\t加减分"
                };

                // Types are trimmed before lookup, which matches the trimmed keys the loader
                // stores.
                foreach (string type in attendanceTypes.Where(type => !string.IsNullOrWhiteSpace(type)))
                {
                    string trimmedType = type.Trim();
                    string soundPath = attendanceTypeSoundPaths.TryGetValue(trimmedType, out string savedPath)
                        ? savedPath
                        : "";
                    int scoreDelta = GetAttendanceScoreDelta(trimmedType);

                    // The three-field form is written only when there is a sound or a score, so a
                    // reload rebuilds the same maps; a plain type is written as the bare name.
                    if (!string.IsNullOrWhiteSpace(soundPath) || scoreDelta != 0)
                    {
                        lines.Add(string.Format("{0}\t{1}\t{2}", trimmedType, soundPath, scoreDelta));
                    }
                    else
                    {
                        lines.Add(trimmedType);
                    }
                }

                File.WriteAllLines(attendanceTypesPath, lines, Encoding.UTF8);
            }
            catch (Exception ex)
            {
                System.Console.WriteLine("保存出勤类型失败：" + ex.Message);
            }
        }

        /// <summary>
        /// Returns an empty string for a blank or unknown type, which callers treat as "use the
        /// system sound".
        /// </summary>
        private string GetAttendanceSoundPath(string attendanceType)
        {
            if (string.IsNullOrWhiteSpace(attendanceType))
            {
                return "";
            }

            return attendanceTypeSoundPaths.TryGetValue(attendanceType, out string soundPath)
                ? soundPath
                : "";
        }

        /// <summary>
        /// Returns 0 for a blank or unknown type, which is the same as no score change.
        /// </summary>
        private int GetAttendanceScoreDelta(string attendanceType)
        {
            if (string.IsNullOrWhiteSpace(attendanceType))
            {
                return 0;
            }

            return attendanceTypeScoreDeltas.TryGetValue(attendanceType, out int scoreDelta)
                ? scoreDelta
                : 0;
        }

        // 重置所有分数
        private bool ResetAllScores()
        {
            // Returns true only when the user confirms. Scores are cleared in memory and saved at
            // once, which also empties today's daily data, so a date-range grid refreshed next
            // reads no old values.
            var result = MessageBox.Show("确定要重置所有学生的得分吗？", "确认重置", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            if (result == DialogResult.Yes)
            {
                studentScores.Clear();
                SaveScoresDataImmediate();
                MessageBox.Show("所有得分已重置！", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return true;
            }
            return false;
        }
        
        // 恢复默认配置（无确认提示）
        private void RestoreDefaultConfiguration()
        {
            try
            {
                // 清空所有数据
                remainingNames = new List<string>(names);
                ShuffleList(remainingNames);
                namePickCount.Clear();
                groupPickCount.Clear();
                totalRounds = 0;
                totalGroupPickRounds = 0;
                currentIndex = 0;
                
                // 清空得分数据
                studentScores.Clear();

                // 清空分组数据
                studentGroups.Clear();
                currentGroupCount = 0;
                groupDisplayOrder.Clear();
                groupMemberOrder.Clear();
                
                // 清空出勤数据
                dailyAttendance.Clear();
                
                // 清空每日数据
                dailyScores.Clear();
                // dailyAttendance is cleared again further down; both calls leave it empty.
                scoreConsumeRecords.Clear();
                
                // 清空变更记录
                scoreChangeRecords.Clear();
                attendanceChangeRecords.Clear();
                dailyAttendance.Clear();
                
                // 重置配置
                SetDefaultConfig();
                // Runs after SetDefaultConfig so the default hotkeys are the ones registered.
                ReRegisterGlobalHotkeys();
                
                // 重置类型
                attendanceTypes = new List<string> { "迟到", "早退", "旷课", "请假" };
                attendanceTypeSoundPaths.Clear();
                attendanceTypeScoreDeltas.Clear();
                
                // 重置显示
                lblResult.Text = "就绪";
                currentDisplayedName = "就绪";
                lblResult.ForeColor = Color.Black;
                
                // 重置模式
                isPicking = false;
                timer1.Stop();
                isGroupPickingMode = false;
                isSequentialPicking = false;
                sequentialIndex = 0;
                UpdateButtonTexts();
                
                // 删除所有配置和数据文件
                try
                {
                    if (File.Exists(scoresPath)) File.Delete(scoresPath);
                    if (File.Exists(groupsPath)) File.Delete(groupsPath);
                    if (File.Exists(configPath)) File.Delete(configPath);
                    if (File.Exists(attendanceTypesPath)) File.Delete(attendanceTypesPath);
                    // The legacy score-consume file is removed as well.
                    if (File.Exists(scoreConsumeLegacyPath)) File.Delete(scoreConsumeLegacyPath); // 兼容旧文件
                    
                    // 清空每日数据文件夹
                    if (Directory.Exists(dailyDataPath))
                    {
                        // The daily folder is deleted with everything in it, then created again
                        // empty so later daily saves have somewhere to write.
                        Directory.Delete(dailyDataPath, true);
                    }
                    Directory.CreateDirectory(dailyDataPath);
                }
                catch (Exception ex)
                {
                    // File errors are only logged; the reset goes on and re-saves defaults over
                    // whatever could not be deleted.
                    Debug.WriteLine("删除文件时出错: " + ex.Message);
                }
                
                // 重新保存默认数据
                SaveScoresData();
                SaveGroupsData();
                SaveAttendanceTypes(); // 重置后重新保存默认类型
                // Passing null for both arguments calls the event-style handler directly to write
                // a default config file.
                SaveUserConfig(null, null); // 直接重新创建默认配置文件
                
                // The status display is refreshed last, after all counters and collections are
                // reset.
                UpdateStatus();
            }
            catch (Exception ex)
            {
                MessageBox.Show("恢复默认配置时出错：" + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
}
