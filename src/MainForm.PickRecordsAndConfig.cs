/*
 * Manages three pieces of persisted state for the main form: the pick-record list, the user
 * settings file and the password file. ShowPickRecordDialog loads the record lines once into a
 * list and shows them in a modal dialog. After every clear or delete it writes the list back with
 * SavePickRecordLines. The record-log checkbox's mouse handlers make a left click on its text open
 * that dialog, while a click on its glyph toggles it as usual. Settings and password data are
 * written as key=value lines and parsed back by loaders that skip unknown keys and keep the
 * current value when a value fails to parse or fails its range check.
 */
using System;
using System.IO;
using System.Text;
using System.Linq;
using System.Drawing;
using System.Windows.Forms;
using System.Collections.Generic;
using OfficeOpenXml;
using OfficeOpenXml.Drawing;

namespace RandomNamePicker
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Builds a new dialog on every call, shows it modally and returns only after it closes.
        /// Edits made in the dialog are saved as they happen, so no result is passed back to the
        /// caller.
        /// </summary>
        private void ShowPickRecordDialog()
        {
            using var recordDialog = new Form
            {
                Text = "点名记录",
                Size = new Size(760, 520),
                StartPosition = FormStartPosition.CenterParent,
                FormBorderStyle = FormBorderStyle.Sizable,
                MaximizeBox = true,
                MinimizeBox = true,
                ShowInTaskbar = false,
                BackColor = Color.White
            };
            // A missing or unreadable icon file is ignored, and the dialog keeps the default form
            // icon.
            try
            {
                string favIconPath = Path.Combine(Application.StartupPath, "favicon.ico");
                if (File.Exists(favIconPath))
                {
                    recordDialog.Icon = new Icon(favIconPath);
                }
            }
            catch
            {
                // 忽略图标加载失败
            }

            // This location and size only apply until updateLayout runs before the dialog is
            // shown. After that, updateLayout sets the size explicitly on every resize instead of
            // relying on Anchor.
            var lb = new ListBox
            {
                Font = CreateFont("微软雅黑", 15, FontStyle.Regular),
                Location = new Point(15, 15),
                Size = new Size(720, 380),
                HorizontalScrollbar = true,
                Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right
            };

            // The Location values of the four buttons are replaced by updateLayout, so only their
            // Size matters. The layout adds up their widths to centre the row.
            var btnClear = new Button
            {
                Text = "清空",
                Font = CreateFont("微软雅黑", 9, FontStyle.Regular),
                BackColor = Color.FromArgb(220, 53, 69),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                FlatAppearance = { BorderSize = 0 },
                Location = new Point(160, 415),
                Size = new Size(110, 38)
            };

            var btnDelete = new Button
            {
                Text = "删除",
                Font = CreateFont("微软雅黑", 9, FontStyle.Regular),
                BackColor = Color.FromArgb(255, 193, 7),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                FlatAppearance = { BorderSize = 0 },
                Location = new Point(260, 400),
                Size = new Size(110, 38)
            };

            var btnCancel = new Button
            {
                Text = "取消",
                Font = CreateFont("微软雅黑", 9, FontStyle.Regular),
                BackColor = Color.FromArgb(108, 117, 125),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                FlatAppearance = { BorderSize = 0 },
                Location = new Point(360, 400),
                Size = new Size(110, 38)
            };

            var btnOk = new Button
            {
                Text = "确定",
                Font = CreateFont("微软雅黑", 9, FontStyle.Regular),
                BackColor = Color.FromArgb(0, 123, 255),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                FlatAppearance = { BorderSize = 0 },
                Location = new Point(460, 400),
                Size = new Size(110, 38)
            };

            // The single list that both the ListBox and the save calls work on. Delete depends on
            // ListBox index i being lines[i], which holds because refreshList adds the items in
            // list order.
            var lines = LoadPickRecordLines();
            // Rebuilds the items from scratch, so the ListBox always mirrors the current contents
            // of lines after a clear or a delete.
            Action refreshList = () =>
            {
                lb.Items.Clear();
                foreach (var line in lines)
                    lb.Items.Add(line);
            };

            // Anchors the button row to the bottom of the client area and gives the rest to the
            // list. For example, with a client area 744 by 480, spacing 10 and 110-by-38 buttons:
            // btnY = 480-15-38-10 = 417, the row is 4*110+3*10 = 470 wide, and btnX = (744-470)/2
            // = 137.
            Action updateLayout = () =>
            {
                int cw = recordDialog.ClientSize.Width;
                int ch = recordDialog.ClientSize.Height;
                int margin = 15;
                int spacing = PADDING_STANDARD;
                int btnH = btnOk.Height;
                int btnY = ch - margin - btnH - 10;

                // 按钮行：清空、删除、取消、确定（水平居中）
                int totalBtnW = btnClear.Width + btnDelete.Width + btnCancel.Width + btnOk.Width + spacing * 3;
                // When the window is narrower than the button row, the row stays pinned at the
                // left margin and runs past the right edge instead of starting at a negative X.
                int btnX = Math.Max(margin, (cw - totalBtnW) / 2);
                btnClear.Location = new Point(btnX, btnY);
                btnDelete.Location = new Point(btnClear.Right + spacing, btnY);
                btnCancel.Location = new Point(btnDelete.Right + spacing, btnY);
                btnOk.Location = new Point(btnCancel.Right + spacing, btnY);

                // The list runs from the top margin down to one margin above the buttons. It is
                // never shorter than 120 or narrower than 100, so in a very small window it can
                // overlap the buttons.
                int listBottom = btnY - margin;
                int listH = Math.Max(120, listBottom - margin);
                lb.Location = new Point(margin, margin);
                lb.Size = new Size(Math.Max(100, cw - margin * 2), listH);

                // Scales the list font with the client height, taking 520 as the height for size
                // 15 and clamping to 11–24. A height of 1040 gives 30, clamped to 24; a height of
                // 260 gives 7.5, raised to 11. The client height is below the 520 outer height, so
                // the first size comes out a little under 15.
                float baseH = 520f;
                float scale = ch / baseH;
                float targetFontSize = Math.Max(11f, Math.Min(24f, 15f * scale));
                // The 0.2 tolerance avoids creating and disposing a new font on every small resize
                // step.
                if (Math.Abs(lb.Font.Size - targetFontSize) > 0.2f)
                {
                    // The old font is kept and disposed only after the ListBox has taken the new
                    // one, so the control never holds a disposed font.
                    Font oldFont = lb.Font;
                    lb.Font = CreateFont("微软雅黑", targetFontSize, FontStyle.Regular);
                    DisposeFontSafely(oldFont);
                }
            };
            recordDialog.SizeChanged += (s, e) => updateLayout();
            // Runs the layout again once the dialog is on screen and its real client size is
            // known.
            recordDialog.Shown += (s, e) => updateLayout();

            btnClear.Click += (s, e) =>
            {
                if (MessageBox.Show("确定要清空所有点名记录吗？", "确认清空", MessageBoxButtons.YesNo, MessageBoxIcon.Question)
                    != DialogResult.Yes)
                    return;
                // The list is cleared in place rather than replaced, because refreshList and the
                // delete handler capture this same list object.
                lines.Clear();
                SavePickRecordLines(lines);
                refreshList();
            };

            btnDelete.Click += (s, e) =>
            {
                // SelectedIndex is -1 when nothing is selected, so the prompt also blocks deletion
                // from an empty list.
                if (lb.SelectedIndex < 0)
                {
                    MessageBox.Show("请先选择要删除的记录。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                if (MessageBox.Show("确定要删除选中的记录吗？", "确认删除", MessageBoxButtons.YesNo, MessageBoxIcon.Question)
                    != DialogResult.Yes)
                    return;
                // Removes by position, and this relies on the ListBox order matching lines. The
                // file is saved immediately, so cancelling later does not undo the deletion.
                lines.RemoveAt(lb.SelectedIndex);
                SavePickRecordLines(lines);
                refreshList();
            };

            // Cancel and OK both just close the dialog. Changes are already on disk, so the two
            // buttons differ only in their key bindings.
            btnCancel.Click += (s, e) => recordDialog.Close();
            btnOk.Click += (s, e) => recordDialog.Close();

            recordDialog.Controls.Add(lb);
            recordDialog.Controls.Add(btnClear);
            recordDialog.Controls.Add(btnDelete);
            recordDialog.Controls.Add(btnCancel);
            recordDialog.Controls.Add(btnOk);
            // Enter triggers OK and Esc triggers Cancel. Both close the dialog.
            recordDialog.AcceptButton = btnOk;
            recordDialog.CancelButton = btnCancel;
            ApplyRoundedButtons(recordDialog, 8);
            // Lays out and fills the list before showing, so the first paint already has the right
            // layout.
            updateLayout();
            refreshList();

            // EnterModalScope and ExitModalScope are paired. The finally block runs ExitModalScope
            // even if ShowDialog throws.
            EnterModalScope();
            try
            {
                recordDialog.ShowDialog(this);
            }
            finally
            {
                ExitModalScope();
            }
        }

        /// <summary>
        /// Completes a text click that MouseDown started. It only acts when recordLogTextClick is
        /// set, so presses on the glyph fall through to normal toggling.
        /// </summary>
        private void CbRecordLog_MouseUp(object sender, MouseEventArgs e)
        {
            if (e.Button != MouseButtons.Left) return;
            var cb = sender as CheckBox;
            if (cb == null) return;

            if (recordLogTextClick)
            {
                // The flag is cleared before the dialog opens, because ShowPickRecordDialog blocks
                // until the dialog closes.
                recordLogTextClick = false;
                // Puts the checked state back to the value captured on mouse-down in case the
                // click changed it. A text click therefore never changes the option.
                if (cb.Checked != recordLogCheckedSnapshot)
                    cb.Checked = recordLogCheckedSnapshot;
                // BeginInvoke posts the re-enable to the message queue, so AutoCheck stays off
                // while the current click is still being processed.
                cb.BeginInvoke(new Action(() => { cb.AutoCheck = true; }));
                ShowPickRecordDialog();
            }
        }

        /// <summary>
        /// Marks a press as a text click only when it lands to the right of the glyph. It saves the
        /// checked state and turns AutoCheck off so that the release cannot toggle the box.
        /// </summary>
        private void CbRecordLog_MouseDown(object sender, MouseEventArgs e)
        {
            if (e.Button != MouseButtons.Left) return;
            var cb = sender as CheckBox;
            if (cb == null) return;
            Rectangle textRect = GetCheckBoxTextRect(cb);
            if (textRect.Contains(e.Location))
            {
                recordLogTextClick = true;
                recordLogCheckedSnapshot = cb.Checked;
                cb.AutoCheck = false;
            }
        }

        /// <summary>
        /// Estimates the text area as everything right of the glyph plus padding, across the full
        /// height, assuming the glyph sits on the left. With a 13-pixel glyph and GlyphScale 1.5:
        /// round(19.5) = 20, pad = max(4, round(9)) = 9, so the text starts at 29. A 120-wide box
        /// then gives a text width of 91.
        /// </summary>
        private Rectangle GetCheckBoxTextRect(CheckBox checkBox)
        {
            // Fallback glyph width, used when the renderer cannot measure, for example if creating
            // graphics fails.
            int chkSize = 16;
            try
            {
                using (Graphics g = checkBox.CreateGraphics())
                {
                    var state = checkBox.Checked
                        ? System.Windows.Forms.VisualStyles.CheckBoxState.CheckedNormal
                        : System.Windows.Forms.VisualStyles.CheckBoxState.UncheckedNormal;
                    chkSize = CheckBoxRenderer.GetGlyphSize(g, state).Width;
                }
            }
            catch (System.Exception) { }

            // ScalableCheckBox draws an enlarged glyph, so the measured size is multiplied by its
            // GlyphScale.
            if (checkBox is ScalableCheckBox scb)
                chkSize = (int)Math.Round(chkSize * scb.GlyphScale);

            // The pad shrinks with the scale but never goes below 4. A scale of 0.5 gives round(3)
            // = 3, raised to 4. A plain CheckBox uses 6.
            int pad = checkBox is ScalableCheckBox s ? Math.Max(4, (int)Math.Round(6f * s.GlyphScale)) : 6;
            int textLeft = chkSize + pad;
            // A box narrower than the glyph and pad gets a zero-width rectangle, which no point
            // can fall inside.
            int textWidth = Math.Max(0, checkBox.Width - textLeft);
            return new Rectangle(textLeft, 0, textWidth, checkBox.Height);
        }

        /// <summary>
        /// Has the event-handler signature so it can be wired directly to control events. It only
        /// sets needSaveConfig and restarts saveDebounceTimer, so a burst of calls pushes the
        /// timer's tick further back.
        /// </summary>
        private void SaveUserConfig(object sender = null, EventArgs e = null)
        {
            needSaveConfig = true;
            saveDebounceTimer.Stop();
            saveDebounceTimer.Start();
        }

        /// <summary>
        /// Rewrites the whole settings file in one pass. Any exception is swallowed, so a failed
        /// save is not reported.
        /// </summary>
        private void SaveUserConfigImmediate()
        {
            try
            {
                // Every key here has a matching case in LoadUserConfig. Values are written with
                // their default ToString: booleans as True/False, Keys by name, and the colour as
                // a signed ARGB integer that Color.FromArgb turns back.
                string[] config = new[]
                {
                    $"AllowDuplicate={cbAllowDuplicate.Checked}",
                    $"TopMost={cbTopMost.Checked}",
                    $"Colorful={cbColorful.Checked}",
                    $"RecordLog={cbRecordLog.Checked}",
                    $"SequentialPicking={cbSequentialPicking.Checked}",
                    "ColorCondition=" + colorCondition,
                    $"ColorThreshold={colorThreshold}",
                    $"CustomBackColor={customBackColor.ToArgb()}",
                    $"UseCustomColor={useCustomColor}",
                    $"AddScoreKey={addScoreKey}",
                    $"SubScoreKey={subScoreKey}",
                    $"StartPickingKey={startPickingKey}",
                    $"GroupPickingKey={groupPickingKey}",
                    $"CountdownKey={countdownKey}",
                    $"CountdownStartKey={countdownStartKey}",
                    $"CountdownPauseKey={countdownPauseKey}",
                    $"CountdownStopKey={countdownStopKey}",
                    $"GlobalHotkeysEnabled={globalHotkeysEnabled}",
                    $"SoundEnabled={soundEnabled}",
                    "AddScoreSoundPath=" + addScoreSoundPath,
                    "SubScoreSoundPath=" + subScoreSoundPath,
                    "IsCompactMode=false",
                    $"CompactModeWidth={compactModeSize.Width}",
                    $"CompactModeHeight={compactModeSize.Height}",
                    $"CompactModeX={compactModeLocation.X}",
                    $"CompactModeY={compactModeLocation.Y}",
                    $"SequentialIndex={sequentialIndex}",
                    $"NumberInputTimeout={numberInputTimeout}",
                    $"ScoreEffectDuration={scoreEffectDuration}",
                    $"CountdownMinutes={countdownMinutes}",
                    $"CountdownSeconds={countdownSeconds}",
                    $"SortMode={currentSortMode}"
                };
                File.WriteAllLines(configPath, config, Encoding.UTF8);
            }
            catch (System.Exception)
            {
            }
        }

        /// <summary>
        /// If the file is missing, the current field values stay as they are. Each line is trimmed,
        /// blank and # lines are skipped, and the line is split at the first = only, so values such
        /// as sound paths may contain =. Unknown keys and unparsable values are ignored, and a key
        /// that appears twice takes its last value.
        /// </summary>
        private void LoadUserConfig()
        {
            try
            {
                if (!File.Exists(configPath))
                    return;

                string[] configLines = File.ReadAllLines(configPath, Encoding.UTF8);

                foreach (string rawLine in configLines)
                {
                    if (string.IsNullOrWhiteSpace(rawLine)) continue;
                    string line = rawLine.Trim();
                    if (line.StartsWith("#")) continue;

                    string[] parts = line.Split(new[] { '=' }, 2);
                    if (parts.Length != 2) continue;

                    string key = parts[0].Trim();
                    string value = parts[1].Trim();

                    switch (key)
                    {
                        case "AllowDuplicate":
                            if (bool.TryParse(value, out bool allowDup))
                                cbAllowDuplicate.Checked = allowDup;
                            break;
                        case "TopMost":
                            if (bool.TryParse(value, out bool topMost))
                                cbTopMost.Checked = topMost;
                            break;
                        case "Colorful":
                            if (bool.TryParse(value, out bool colorful))
                                cbColorful.Checked = colorful;
                            break;
                        case "RecordLog":
                            if (bool.TryParse(value, out bool recordLog))
                                cbRecordLog.Checked = recordLog;
                            break;
                        case "SequentialPicking":
                            if (bool.TryParse(value, out bool seqPick))
                            {
                                cbSequentialPicking.Checked = seqPick;
                                isSequentialPicking = seqPick;
                            }
                            break;
                        case "ColorCondition":
                            colorCondition = value;
                            break;
                        case "ColorThreshold":
                            if (int.TryParse(value, out int threshold))
                                colorThreshold = threshold;
                            break;
                        case "CustomBackColor":
                            if (int.TryParse(value, out int argb))
                                customBackColor = Color.FromArgb(argb);
                            break;
                        case "UseCustomColor":
                            if (bool.TryParse(value, out bool useCustom))
                                useCustomColor = useCustom;
                            break;
                        case "AddScoreKey":
                            // Enum.TryParse also accepts comma-separated names, so a key combined
                            // with modifiers written by ToString reads back as the same Keys
                            // value.
                            if (Enum.TryParse<Keys>(value, out Keys addKey))
                                addScoreKey = addKey;
                            break;
                        case "SubScoreKey":
                            if (Enum.TryParse<Keys>(value, out Keys subKey))
                                subScoreKey = subKey;
                            break;
                        case "StartPickingKey":
                            if (Enum.TryParse<Keys>(value, out Keys startKey))
                                startPickingKey = startKey;
                            break;
                        case "GroupPickingKey":
                            if (Enum.TryParse<Keys>(value, out Keys groupKey))
                                groupPickingKey = groupKey;
                            break;
                        case "CountdownKey":
                            if (Enum.TryParse<Keys>(value, out Keys cdKey))
                                countdownKey = cdKey;
                            break;
                        case "CountdownStartKey":
                            if (Enum.TryParse<Keys>(value, out Keys cdStartKey))
                                countdownStartKey = cdStartKey;
                            break;
                        case "CountdownPauseKey":
                            if (Enum.TryParse<Keys>(value, out Keys cdPauseKey))
                                countdownPauseKey = cdPauseKey;
                            break;
                        case "CountdownStopKey":
                            if (Enum.TryParse<Keys>(value, out Keys cdStopKey))
                                countdownStopKey = cdStopKey;
                            break;
                        case "GlobalHotkeysEnabled":
                            if (bool.TryParse(value, out bool ghEnabled))
                                globalHotkeysEnabled = ghEnabled;
                            break;
                        case "SoundEnabled":
                            if (bool.TryParse(value, out bool soundEn))
                                soundEnabled = soundEn;
                            break;
                        case "AddScoreSoundPath":
                            addScoreSoundPath = value;
                            break;
                        case "SubScoreSoundPath":
                            subScoreSoundPath = value;
                            break;
                        // The saved value is read past on purpose. The form always starts in full
                        // mode, as also enforced after the loop.
                        case "IsCompactMode":
                            // 始终以完整界面启动（isCompactMode 默认即为 false）
                            break;
                        case "CompactModeWidth":
                            // Only positive sizes are taken, and each key replaces one dimension,
                            // so a file with only a width keeps the current height.
                            if (int.TryParse(value, out int cmWidth) && cmWidth > 0)
                                compactModeSize = new Size(cmWidth, compactModeSize.Height);
                            break;
                        case "CompactModeHeight":
                            if (int.TryParse(value, out int cmHeight) && cmHeight > 0)
                                compactModeSize = new Size(compactModeSize.Width, cmHeight);
                            break;
                        case "CompactModeX":
                            // Any X or Y that parses, including a negative one, marks the compact
                            // location as known, even if the other coordinate is missing.
                            if (int.TryParse(value, out int cmx))
                            {
                                compactModeLocation = new Point(cmx, compactModeLocation.Y);
                                hasCompactModeLocation = true;
                            }
                            break;
                        case "CompactModeY":
                            if (int.TryParse(value, out int cmy))
                            {
                                compactModeLocation = new Point(compactModeLocation.X, cmy);
                                hasCompactModeLocation = true;
                            }
                            break;
                        case "SequentialIndex":
                            if (int.TryParse(value, out int seqIdx) && seqIdx >= 0)
                                sequentialIndex = seqIdx;
                            break;
                        case "NumberInputTimeout":
                            if (int.TryParse(value, out int timeout) && timeout > 0)
                                numberInputTimeout = timeout;
                            break;
                        case "ScoreEffectDuration":
                            if (int.TryParse(value, out int effectDuration) && effectDuration > 0)
                                scoreEffectDuration = effectDuration;
                            break;
                        case "CountdownMinutes":
                            // Out-of-range values such as 100 minutes or 60 seconds are ignored,
                            // and the earlier value stays.
                            if (int.TryParse(value, out int cdMinutes) && cdMinutes >= 0 && cdMinutes <= 99)
                                countdownMinutes = cdMinutes;
                            break;
                        case "CountdownSeconds":
                            if (int.TryParse(value, out int cdSeconds) && cdSeconds >= 0 && cdSeconds <= 59)
                                countdownSeconds = cdSeconds;
                            break;
                        case "SortMode":
                            if (Enum.TryParse<SortMode>(value, out SortMode sortMode))
                                currentSortMode = sortMode;
                            break;
                    }
                }

                // Applied after the loop, so sequential picking turns off duplicates no matter
                // where the two keys appear in the file.
                if (isSequentialPicking)
                    cbAllowDuplicate.Checked = false;
                if (cbCompactMode.Checked)
                    cbCompactMode.Checked = false;
                isCompactMode = false;
            }
            catch (System.Exception)
            {
                // Any exception while reading or applying the file falls back to SetDefaultConfig.
                SetDefaultConfig();
            }
        }

        /// <summary>
        /// A missing file is replaced by the default template. Any exception resets the in-memory
        /// values to defaults without touching the file.
        /// </summary>
        private void LoadPasswordConfig()
        {
            try
            {
                if (File.Exists(passwordConfigPath))
                {
                    string[] configLines = File.ReadAllLines(passwordConfigPath, Encoding.UTF8);

                    foreach (string rawLine in configLines)
                    {
                        // Lines are not trimmed before the # test, but an indented comment line
                        // still matches no key and is ignored.
                        if (rawLine.StartsWith("#") || string.IsNullOrWhiteSpace(rawLine)) continue;

                        string[] parts = rawLine.Split(new[] { '=' }, 2);
                        if (parts.Length == 2)
                        {
                            string key = parts[0].Trim();
                            string value = parts[1].Trim();

                            switch (key)
                            {
                                case "PasswordEnabled":
                                    // Only the exact value 1 enables protection. Values such as
                                    // true or yes leave it disabled.
                                    passwordEnabled = value == "1";
                                    break;
                                case "Password":
                                    password = value;
                                    break;
                                case "MaxRetryCount":
                                    if (int.TryParse(value, out int maxRetry) && maxRetry > 0)
                                        maxRetryCount = maxRetry;
                                    break;
                                case "FreezeMinutes":
                                    if (int.TryParse(value, out int freeze) && freeze > 0)
                                        freezeMinutes = freeze;
                                    break;
                                case "FreezeEndTime":
                                    // An empty or unparsable value leaves freezeEndTime unchanged.
                                    // A stored end time keeps the lockout in force after the
                                    // program restarts.
                                    if (DateTime.TryParse(value, out DateTime freezeTime))
                                        freezeEndTime = freezeTime;
                                    break;
                            }
                        }
                    }

                    // With an empty password, VerifyPassword would reject every input, so
                    // protection is turned off and the corrected state is written back to the
                    // file.
                    if (passwordEnabled && string.IsNullOrEmpty(password))
                    {
                        passwordEnabled = false;
                        SavePasswordConfig();
                    }
                }
                else
                {
                    CreateDefaultPasswordConfig();
                }
            }
            catch (System.Exception)
            {
                passwordEnabled = false;
                password = "";
                maxRetryCount = 3;
                freezeMinutes = 5;
                freezeEndTime = DateTime.MinValue;
            }
        }

        /// <summary>
        /// The in-memory defaults are set only after the write succeeds. If writing fails, the
        /// fields keep their current values.
        /// </summary>
        private void CreateDefaultPasswordConfig()
        {
            try
            {
                var config = new List<string>
                {
                    "# 密码保护配置文件",
                    "# PasswordEnabled: 1=开启密码保护, 0=关闭密码保护",
                    "# Password: 密码明文（方便用户直接修改）",
                    "# MaxRetryCount: 最大重试次数",
                    "# FreezeMinutes: 超过重试次数后的冻结时间（分钟）",
                    "# FreezeEndTime: 冻结结束时间（程序重启后保持冻结状态）",
                    "PasswordEnabled=0",
                    "Password=",
                    "MaxRetryCount=3",
                    "FreezeMinutes=5",
                    "FreezeEndTime="
                };
                File.WriteAllLines(passwordConfigPath, config, Encoding.UTF8);
                passwordEnabled = false;
                password = "";
                maxRetryCount = 3;
                freezeMinutes = 5;
                freezeEndTime = DateTime.MinValue;
            }
            catch (System.Exception)
            {
            }
        }

        /// <summary>
        /// Regenerates the entire file, including the comment header, from the current fields.
        /// Hand-edited comments are replaced.
        /// </summary>
        private void SavePasswordConfig()
        {
            try
            {
                var config = new List<string>
                {
                    "# 密码保护配置文件",
                    "# PasswordEnabled: 1=开启密码保护, 0=关闭密码保护",
                    "# Password: 密码明文（方便用户直接修改）",
                    "# MaxRetryCount: 最大重试次数",
                    "# FreezeMinutes: 超过重试次数后的冻结时间（分钟）",
                    "# FreezeEndTime: 冻结结束时间（程序重启后保持冻结状态）",
                    $"PasswordEnabled={(passwordEnabled ? "1" : "0")}",
                    $"Password={password}",
                    $"MaxRetryCount={maxRetryCount}",
                    $"FreezeMinutes={freezeMinutes}",
                    $"FreezeEndTime={(freezeEndTime == DateTime.MinValue ? "" : freezeEndTime.ToString("yyyy-MM-dd HH:mm:ss"))}"
                };
                File.WriteAllLines(passwordConfigPath, config, Encoding.UTF8);
            }
            catch (System.Exception)
            {
            }
        }

        /// <summary>
        /// An empty stored password makes every check fail, so no input can pass when no password
        /// is set.
        /// </summary>
        private bool VerifyPassword(string inputPassword)
        {
            if (string.IsNullOrEmpty(password))
                return false;

            // Ordinal comparison is exact and case-sensitive, with no trimming of the input.
            return inputPassword.Equals(password, StringComparison.Ordinal);
        }

        private void SetPassword(string newPassword)
        {
            // A null argument is stored as empty and saved immediately. If protection stays
            // enabled with an empty password, the next LoadPasswordConfig turns it off.
            password = newPassword ?? "";
            SavePasswordConfig();
        }
    }
}
