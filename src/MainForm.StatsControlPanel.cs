/*
 * Builds the bottom control strip of the score view: a row of seven action buttons, a row of
 * setting inputs followed by four colour and configuration buttons, and a hint line, all laid out
 * by one shared layout routine. Each control's handler writes straight into fields the form shares
 * (scoreUnit, colorCondition, colorThreshold, numberInputTimeout, scoreEffectDuration, the sound
 * and colour settings) and persists them at once through SaveUserConfig or SaveScoresData. The
 * reset-scores and restore-defaults buttons run a password check first, but only when protection
 * is enabled and a password exists. Every file or colour dialog is opened between EnterModalScope
 * and ExitModalScope. The layout routine runs once after the controls are added and again on every
 * resize of the panel.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Drawing;
using System.Drawing.Text;
using System.Windows.Forms;
using System.IO;
using System.Linq;
using System.Media;
using System.Drawing.Drawing2D;
using OfficeOpenXml;
using OfficeOpenXml.Style;

namespace RandomNamePicker
{
    /// <summary>
    /// 主窗口类 - 点名软件的核心界面
    /// </summary>
    public partial class MainForm : Form
    {
        #region UI布局

        /// <summary>
        /// Returns a bottom-docked panel that the caller adds to parentForm. Handlers use
        /// parentForm as the owner of the dialogs they open, and the default-configuration button
        /// closes it. scoreTabPage is only used to refresh its score grid after a successful reset.
        /// </summary>
        private Panel CreateSharedControlPanel(Form parentForm, TabPage scoreTabPage)
        {
            // 创建底部共享控制面板
            Panel controlPanel = new Panel();
            // 135 px leaves room for two 36 px rows at y = 15 and y = 61 and the hint line at y =
            // 105.
            controlPanel.Height = 135; // 面板高度135px
            controlPanel.Dock = DockStyle.Bottom;
            controlPanel.BackColor = Color.White;
            controlPanel.Padding = new Padding(PADDING_STANDARD, 15, PADDING_STANDARD, 15); // 底部也多加15px边距

            // Shared by every button, text box container and the combo box, so rows 1 and 2 line
            // up. updateLayout also derives the row positions from this value.
            int buttonHeight = 36; // 按钮高度36px
            int spacing = 10; // 按钮之间的间距

            // 按钮样式（统一风格 + 微软雅黑字体）
            Action<Button, Color> styleButton = (btn, color) =>
            {
                // Colour is passed per button, so one lambda styles the whole first row. The
                // buttons in the second row repeat the same settings inline instead.
                btn.BackColor = color;
                btn.ForeColor = Color.White;
                btn.FlatStyle = FlatStyle.Flat;
                btn.FlatAppearance.BorderSize = 0;
                btn.Font = CreateFont("微软雅黑", 9F, FontStyle.Regular);
                btn.Cursor = Cursors.Hand;
            };

            // 创建所有按钮
            Button btnResetScore = new Button();
            btnResetScore.Text = "重置分数";
            styleButton(btnResetScore, Color.FromArgb(220, 53, 69));
            // Handler order: an optional password gate, then ResetAllScores, then a grid refresh.
            // Leaving the dialog cancelled or with a wrong password returns before anything
            // changes.
            btnResetScore.Click += (s, e) => {
                // 检查是否启用了密码保护且设置了密码
                if (passwordEnabled && !string.IsNullOrEmpty(password))
                {
                    // 显示密码输入对话框
                    if (!ShowSimplePasswordDialog("重置分数", "请输入密码以重置分数："))
                    {
                        // 密码验证失败，不执行重置分数操作
                        return;
                    }
                }

                // The grid is refreshed only when ResetAllScores reports success, so a declined or
                // failed reset leaves the displayed scores untouched.
                if (ResetAllScores())
                {
                    // 重置成功后直接刷新当前分数统计分组的表格
                    DelayedRefreshScoreGrid(scoreTabPage);
                }
            };

            Button btnExport = new Button();
            btnExport.Text = "导出数据";
            styleButton(btnExport, Color.FromArgb(40, 167, 69));
            // Export has no password gate, unlike reset and restore-defaults.
            btnExport.Click += (s, e) => ExportData();

            Button btnSound = new Button();
            // The initial text and colour come from soundEnabled, so the button matches the saved
            // state when the strip is built.
            btnSound.Text = soundEnabled ? "音效:开" : "音效:关";
            styleButton(btnSound, soundEnabled ? Color.FromArgb(40, 167, 69) : Color.FromArgb(220, 53, 69));
            btnSound.Click += (s, e) => {
                // Flips the flag, then brings the text and the green or red colour in line with
                // it, then saves. Without the save the toggle would only last for the session.
                soundEnabled = !soundEnabled;
                btnSound.Text = soundEnabled ? "音效:开" : "音效:关";
                btnSound.BackColor = soundEnabled ? Color.FromArgb(40, 167, 69) : Color.FromArgb(220, 53, 69);
                SaveUserConfig(null, null);
            };

            Button btnAddSoundSetting = new Button();
            btnAddSoundSetting.Text = "加分音效";
            styleButton(btnAddSoundSetting, Color.FromArgb(23, 162, 184));
            btnAddSoundSetting.Click += (s, e) =>
            {
                // The filter includes an all-files entry, so the extension check after the dialog
                // is what limits the choice to WAV and MP3.
                OpenFileDialog dialog = new OpenFileDialog();
                dialog.Filter = "音频文件|*.wav;*.mp3|所有文件|*.*";
                dialog.Title = "选择加分音效文件";
                dialog.CheckFileExists = true;

                // The try/finally keeps EnterModalScope and ExitModalScope paired even if
                // ShowDialog throws.
                EnterModalScope();
                DialogResult result;
                try
                {
                    result = dialog.ShowDialog(parentForm);
                }
                finally
                {
                    ExitModalScope();
                }
                if (result == DialogResult.OK)
                {
                    string selectedFile = dialog.FileName;
                    string ext = Path.GetExtension(selectedFile);
                    // The comparison ignores case, so "ding.WAV" or "a.Mp3" pass and "a.ogg" is
                    // rejected with a message and no change.
                    if (!string.Equals(ext, ".wav", StringComparison.OrdinalIgnoreCase) &&
                        !string.Equals(ext, ".mp3", StringComparison.OrdinalIgnoreCase))
                    {
                        MessageBox.Show("当前仅支持 WAV 或 MP3 音效文件。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        return;
                    }

                    // Only the path is stored, and it is saved right away. The file is not opened
                    // or checked here beyond its extension and CheckFileExists.
                    addScoreSoundPath = selectedFile;
                    SaveUserConfig(null, null);
                    MessageBox.Show($"加分音效已设置：{Path.GetFileName(selectedFile)}", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            };

            Button btnSubSoundSetting = new Button();
            btnSubSoundSetting.Text = "减分音效";
            styleButton(btnSubSoundSetting, Color.FromArgb(255, 193, 7));
            btnSubSoundSetting.Click += (s, e) =>
            {
                // Same flow as the add-score sound button, but the result goes into
                // subScoreSoundPath.
                OpenFileDialog dialog = new OpenFileDialog();
                dialog.Filter = "音频文件|*.wav;*.mp3|所有文件|*.*";
                dialog.Title = "选择减分音效文件";
                dialog.CheckFileExists = true;

                EnterModalScope();
                DialogResult result;
                try
                {
                    result = dialog.ShowDialog(parentForm);
                }
                finally
                {
                    ExitModalScope();
                }
                if (result == DialogResult.OK)
                {
                    string selectedFile = dialog.FileName;
                    string ext = Path.GetExtension(selectedFile);
                    if (!string.Equals(ext, ".wav", StringComparison.OrdinalIgnoreCase) &&
                        !string.Equals(ext, ".mp3", StringComparison.OrdinalIgnoreCase))
                    {
                        MessageBox.Show("当前仅支持 WAV 或 MP3 音效文件。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        return;
                    }

                    // Replaces any earlier sub-score sound path and persists it in the same step.
                    subScoreSoundPath = selectedFile;
                    SaveUserConfig(null, null);
                    MessageBox.Show($"减分音效已设置：{Path.GetFileName(selectedFile)}", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            };

            Button btnHotkeySetting = new Button();
            btnHotkeySetting.Text = "快捷键设置";
            styleButton(btnHotkeySetting, Color.FromArgb(111, 66, 193));
            btnHotkeySetting.Click += (s, e) =>
            {
                // The hotkey form is owned by the score window. The hint label below is updated
                // by a second handler, attached where the label is made.
                ShowHotkeySettingForm(parentForm);
            };

            // 添加密码设置按钮（红色）
            Button btnPasswordSetting = new Button();
            btnPasswordSetting.Text = "密码设置";
            styleButton(btnPasswordSetting, Color.FromArgb(220, 53, 69));
            btnPasswordSetting.Click += (s, e) =>
            {
                // Password setup has no password gate of its own in this handler.
                ShowPasswordSettingForm(parentForm);
            };

            // 分数单位标签
            Label lblUnit = new Label();
            lblUnit.Text = "分数单位";
            lblUnit.Font = CreateFont("微软雅黑", 9F, FontStyle.Regular);
            lblUnit.TextAlign = ContentAlignment.MiddleCenter;
            lblUnit.ForeColor = Color.FromArgb(108, 117, 125);

            // 分数单位输入框（微软雅黑12号）
            TextBox txtUnit = new TextBox();
            // Assigned before the TextChanged handler is attached further down, so filling in the
            // saved unit does not trigger SaveScoresData.
            txtUnit.Text = scoreUnit;
            txtUnit.Font = CreateFont("微软雅黑", 12F, FontStyle.Regular);
            txtUnit.TextAlign = HorizontalAlignment.Center;
            txtUnit.BorderStyle = BorderStyle.FixedSingle;
            txtUnit.AutoSize = false;
            txtUnit.Height = buttonHeight;

            // 分数单位输入框容器 - 固定高度36px
            Panel txtUnitPanel = new Panel();
            txtUnitPanel.Height = buttonHeight; // 与其他控件保持一致
            txtUnitPanel.BorderStyle = BorderStyle.FixedSingle;
            txtUnitPanel.BackColor = Color.White;

            // 移除TextBox的边框，由Panel控制
            txtUnit.BorderStyle = BorderStyle.None;
            txtUnit.BackColor = Color.White;
            txtUnit.Multiline = false;
            txtUnit.Font = CreateFont("微软雅黑", 12F, FontStyle.Regular);
            txtUnit.Anchor = AnchorStyles.None;
            // Width is fixed at 70. Height is the font's PreferredHeight, which is what keeps the
            // text box shorter than its 36 px container.
            txtUnit.Size = new Size(70, txtUnit.PreferredHeight);
            // At this point the panel still has its default width, so this first position is
            // temporary. The SizeChanged handler recentres the text box once updateLayout gives
            // the panel its real size.
            txtUnit.Location = new Point((txtUnitPanel.Width - txtUnit.Width) / 2, (txtUnitPanel.Height - txtUnit.Height) / 2);

            txtUnitPanel.Controls.Add(txtUnit);

            // 监听容器大小变化，自动调整文本框位置
            txtUnitPanel.SizeChanged += (s, e) =>
            {
                // Integer centring. For example, a 90×36 panel and a 70×28 box give a location of
                // (10, 4).
                txtUnit.Location = new Point((txtUnitPanel.Width - txtUnit.Width) / 2, (txtUnitPanel.Height - txtUnit.Height) / 2);
            };

            // 为分数单位输入框添加点击选中功能
            txtUnit.Enter += (s, e) =>
            {
                // Selecting everything on focus lets a click followed by typing replace the unit
                // instead of adding to it.
                TextBox textBox = s as TextBox;
                textBox.SelectAll();
            };

            // 颜色设置标签
            Label lblColorSetting = new Label();
            lblColorSetting.Text = "背景色";
            lblColorSetting.Font = CreateFont("微软雅黑", 9F, FontStyle.Regular);
            lblColorSetting.TextAlign = ContentAlignment.MiddleCenter;
            lblColorSetting.ForeColor = Color.FromArgb(108, 117, 125);

            // 条件下拉框（微软雅黑12号，与分数单位输入框一致）
            ComboBox cmbCondition = new ComboBox();
            // The item strings have to match colorCondition exactly. If the saved value is not one
            // of them, setting SelectedItem leaves nothing selected.
            cmbCondition.Items.AddRange(new string[] { "大于", "小于", "等于", "大于等于", "小于等于" });
            // Set before SelectedIndexChanged is subscribed, so restoring the saved condition does
            // not cause a save.
            cmbCondition.SelectedItem = colorCondition;

            cmbCondition.DropDownStyle = ComboBoxStyle.DropDownList;
            cmbCondition.Font = CreateFont("微软雅黑", 12F, FontStyle.Regular);
            // With owner-drawn fixed items, DrawItem below renders every entry. ItemHeight 30
            // together with the 12 pt font keeps the closed box near the 36 px row height.
            cmbCondition.DrawMode = DrawMode.OwnerDrawFixed;
            cmbCondition.ItemHeight = 30; // 匹配36px大小
            cmbCondition.IntegralHeight = false;
            cmbCondition.Height = buttonHeight;
            cmbCondition.FlatStyle = FlatStyle.Standard;
            cmbCondition.DropDownHeight = 150;

            // 绘制边框
            cmbCondition.Paint += (s, e) =>
            {
                var combo = s as ComboBox;
                using (var pen = new Pen(Color.FromArgb(169, 169, 169), 1)) // 使用更明显的边框颜色
                {
                    // The rectangle is shrunk by one pixel so its right and bottom edges land
                    // inside the control's client area.
                    var rect = new Rectangle(0, 0, combo.Width - 1, combo.Height - 1);
                    e.Graphics.DrawRectangle(pen, rect);
                }
            };

            // 自定义绘制ComboBox项 - 文字居中
            cmbCondition.DrawItem += (s, e) =>
            {
                e.DrawBackground();

                // Index is −1 when there is no item to draw, for example with no selection. Only
                // the background and focus rectangle are painted in that case.
                if (e.Index >= 0)
                {
                    string text = cmbCondition.Items[e.Index].ToString();
                    using (var brush = new SolidBrush(e.ForeColor))
                    {
                        // Items are drawn in a 9 pt font, centred both ways in e.Bounds, while the
                        // control's own Font stays at 12 pt for sizing.
                        using (var font = CreateFont("微软雅黑", 9F, FontStyle.Regular)) // 9号字体
                        {
                            using var format = new StringFormat();
                            format.Alignment = StringAlignment.Center;
                            format.LineAlignment = StringAlignment.Center;
                            e.Graphics.DrawString(text, font, brush, e.Bounds, format);
                        }
                    }
                }

                e.DrawFocusRectangle();
            };

            // 条件阈值文本框（微软雅黑12号，与分数单位输入框一致）
            TextBox txtThreshold = new TextBox();
            // Filled before its TextChanged handler exists, so loading the saved threshold does
            // not cause a save.
            txtThreshold.Text = colorThreshold.ToString();
            txtThreshold.Font = CreateFont("微软雅黑", 12F, FontStyle.Regular);
            txtThreshold.TextAlign = HorizontalAlignment.Center;
            txtThreshold.BorderStyle = BorderStyle.FixedSingle;
            txtThreshold.AutoSize = false;
            txtThreshold.Height = buttonHeight;

            // 条件阈值文本框容器 - 固定高度36px（与分数单位输入框容器一致）
            Panel txtThresholdPanel = new Panel();
            txtThresholdPanel.Height = buttonHeight; // 与其他控件保持一致
            txtThresholdPanel.BorderStyle = BorderStyle.FixedSingle;
            txtThresholdPanel.BackColor = Color.White;

            // 移除TextBox的边框，由Panel控制（与分数单位输入框一致）
            txtThreshold.BorderStyle = BorderStyle.None;
            txtThreshold.BackColor = Color.White;
            txtThreshold.Multiline = false;
            txtThreshold.Font = CreateFont("微软雅黑", 12F, FontStyle.Regular);
            txtThreshold.Anchor = AnchorStyles.None;
            // Narrower than the unit box (50 vs 70) because it holds a number. Centring follows
            // the same panel-plus-SizeChanged pattern as the unit box.
            txtThreshold.Size = new Size(50, txtThreshold.PreferredHeight);
            txtThreshold.Location = new Point((txtThresholdPanel.Width - txtThreshold.Width) / 2,
                                        (txtThresholdPanel.Height - txtThreshold.Height) / 2);

            txtThresholdPanel.Controls.Add(txtThreshold);

            // 监听容器大小变化，自动调整文本框位置
            txtThresholdPanel.SizeChanged += (s, e) =>
            {
                txtThreshold.Location = new Point((txtThresholdPanel.Width - txtThreshold.Width) / 2,
                                            (txtThresholdPanel.Height - txtThreshold.Height) / 2);
            };

            // 为条件阈值文本框添加点击选中功能
            txtThreshold.Enter += (s, e) =>
            {
                TextBox textBox = s as TextBox;
                textBox.SelectAll();
            };

            // 阈值后的单位标签 - 这个变量会在布局中使用
            Label lblThresholdUnit = new Label();
            // Shows the unit after the threshold box, so the rule reads as condition, threshold,
            // unit. It is kept in step by txtUnit's TextChanged handler.
            lblThresholdUnit.Text = scoreUnit;
            lblThresholdUnit.Font = CreateFont("微软雅黑", 9F, FontStyle.Regular);
            lblThresholdUnit.TextAlign = ContentAlignment.MiddleCenter;
            lblThresholdUnit.ForeColor = Color.FromArgb(108, 117, 125);

            // 同步更新单位标签
            txtUnit.TextChanged += (s, e) =>
            {
                // Runs on every keystroke: the field, the score data save and the second label are
                // updated together. Clearing the box stores an empty unit.
                scoreUnit = txtUnit.Text;
                SaveScoresData();
                lblThresholdUnit.Text = scoreUnit;
            };

            // 颜色选择按钮
            Button btnColorPicker = new Button();
            btnColorPicker.Text = "选择颜色";
            // Button colours mirror the saved state. When a custom colour is active the button
            // shows that colour with white text, otherwise light grey with black text.
            btnColorPicker.BackColor = useCustomColor ? customBackColor : Color.LightGray;
            btnColorPicker.ForeColor = useCustomColor ? Color.White : Color.Black;
            btnColorPicker.FlatStyle = FlatStyle.Flat;
            btnColorPicker.FlatAppearance.BorderSize = 0;
            btnColorPicker.Font = CreateFont("微软雅黑", 9F, FontStyle.Regular);
            btnColorPicker.Cursor = Cursors.Hand;
            btnColorPicker.Click += (s, e) =>
            {
                ColorDialog colorDialog = new ColorDialog();
                // The dialog opens on the current custom colour. After a clear it opens on
                // Transparent.
                colorDialog.Color = customBackColor;

                EnterModalScope();
                DialogResult dialogResult;
                try
                {
                    dialogResult = colorDialog.ShowDialog(parentForm);
                }
                finally
                {
                    ExitModalScope();
                }
                if (dialogResult == DialogResult.OK)
                {
                    // Custom colouring is switched on only after OK. Cancelling leaves both
                    // customBackColor and useCustomColor as they were.
                    customBackColor = colorDialog.Color;
                    btnColorPicker.BackColor = customBackColor;
                    btnColorPicker.ForeColor = Color.White;
                    useCustomColor = true;
                    SaveUserConfig(null, null);
                }
            };

            // 清除颜色按钮
            Button btnClearColor = new Button();
            btnClearColor.Text = "清除颜色";
            btnClearColor.BackColor = Color.FromArgb(108, 117, 125); // 灰色
            btnClearColor.ForeColor = Color.White;
            btnClearColor.FlatStyle = FlatStyle.Flat;
            btnClearColor.FlatAppearance.BorderSize = 0;
            btnClearColor.Font = CreateFont("微软雅黑", 9F, FontStyle.Regular);
            btnClearColor.Cursor = Cursors.Hand;
            btnClearColor.Click += (s, e) =>
            {
                // Turns the custom colour off and resets the picker button to its unset look
                // before saving, so the button matches what is stored.
                useCustomColor = false;
                customBackColor = Color.Transparent;
                // 更新颜色选择按钮显示
                btnColorPicker.Text = "选择颜色";
                btnColorPicker.BackColor = Color.LightGray;
                btnColorPicker.ForeColor = Color.Black;
                SaveUserConfig(null, null);
            };

            // 出勤设置按钮（与清除颜色按钮样式一致）
            Button btnAttendanceSetting = new Button();
            btnAttendanceSetting.Text = "出勤";
            btnAttendanceSetting.BackColor = Color.FromArgb(32, 201, 151); // 青绿色
            btnAttendanceSetting.ForeColor = Color.White;
            btnAttendanceSetting.FlatStyle = FlatStyle.Flat;
            btnAttendanceSetting.FlatAppearance.BorderSize = 0;
            btnAttendanceSetting.Font = CreateFont("微软雅黑", 9F, FontStyle.Regular);
            btnAttendanceSetting.Cursor = Cursors.Hand;
            btnAttendanceSetting.Click += (s, e) =>
            {
                // The attendance-type form is owned by the score window, like the other setting
                // forms.
                ShowAttendanceTypeSettingForm(parentForm);
            };

            // 默认配置按钮（与清除颜色按钮样式一致）
            Button btnRestoreDefaults = new Button();
            btnRestoreDefaults.Text = "默认配置";
            btnRestoreDefaults.BackColor = Color.FromArgb(220, 53, 69); // 红色
            btnRestoreDefaults.ForeColor = Color.White;
            btnRestoreDefaults.FlatStyle = FlatStyle.Flat;
            btnRestoreDefaults.FlatAppearance.BorderSize = 0;
            btnRestoreDefaults.Font = CreateFont("微软雅黑", 9F, FontStyle.Regular);
            btnRestoreDefaults.Cursor = Cursors.Hand;
            // Order: password gate, then a Yes/No warning that defaults to No, then
            // RestoreDefaultConfiguration, a completion message, and closing parentForm. Closing
            // discards this strip along with the values it showed.
            btnRestoreDefaults.Click += (s, e) =>
            {
                // 检查是否启用了密码保护且设置了密码
                if (passwordEnabled && !string.IsNullOrEmpty(password))
                {
                    // 显示密码输入对话框
                    if (!ShowSimplePasswordDialog("恢复默认配置", "请输入密码以恢复默认配置："))
                    {
                        // 密码验证失败，不执行恢复操作
                        return;
                    }
                }

                // 显示确认对话框
                DialogResult result = MessageBox.Show(
                    "确定要恢复默认配置吗？\n\n这将会：\n• 清空所有分数记录\n• 清空所有分组信息\n• 清空所有出勤记录\n• 恢复所有设置为默认值\n\n注意：学生名单将保留！\n此操作不可撤销！",
                    "确认恢复默认配置",
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Warning,
                    MessageBoxDefaultButton.Button2);

                // Anything other than Yes, including closing the message box, leaves the
                // configuration untouched.
                if (result == DialogResult.Yes)
                {
                    RestoreDefaultConfiguration();
                    MessageBox.Show("已恢复默认配置！", "完成", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    parentForm.Close();
                }
            };

            // 序号超时设置标签和文本框
            Label lblInputTimeout = new Label();
            lblInputTimeout.Text = "序号等待";
            lblInputTimeout.Font = CreateFont("微软雅黑", 9F, FontStyle.Regular);
            lblInputTimeout.TextAlign = ContentAlignment.MiddleCenter;
            lblInputTimeout.ForeColor = Color.FromArgb(108, 117, 125);

            // 序号超时输入框
            TextBox txtInputTimeout = new TextBox();
            // Stored in milliseconds and shown in seconds with at most one decimal. For example,
            // 1500 shows as "1.5" and 2000 as "2".
            txtInputTimeout.Text = (numberInputTimeout / 1000.0).ToString("0.#");
            txtInputTimeout.Font = CreateFont("微软雅黑", 12F, FontStyle.Regular);
            txtInputTimeout.TextAlign = HorizontalAlignment.Center;
            txtInputTimeout.BorderStyle = BorderStyle.None;
            txtInputTimeout.BackColor = Color.White;
            txtInputTimeout.Multiline = false;
            txtInputTimeout.Anchor = AnchorStyles.None;

            // 输入框容器
            Panel txtInputTimeoutPanel = new Panel();
            txtInputTimeoutPanel.BorderStyle = BorderStyle.FixedSingle;
            txtInputTimeoutPanel.BackColor = Color.White;

            // Unlike the other two boxes, no location is set here. The first placement comes from
            // SizeChanged when updateLayout sizes the container.
            txtInputTimeout.Size = new Size(50, txtInputTimeout.PreferredHeight);
            txtInputTimeoutPanel.Controls.Add(txtInputTimeout);

            // 监听容器大小变化，自动调整文本框位置
            txtInputTimeoutPanel.SizeChanged += (s, e) =>
            {
                txtInputTimeout.Location = new Point((txtInputTimeoutPanel.Width - txtInputTimeout.Width) / 2,
                                            (txtInputTimeoutPanel.Height - txtInputTimeout.Height) / 2);
            };

            // 序号超时单位标签
            Label lblInputTimeoutUnit = new Label();
            lblInputTimeoutUnit.Text = "秒";
            lblInputTimeoutUnit.Font = CreateFont("微软雅黑", 9F, FontStyle.Regular);
            lblInputTimeoutUnit.TextAlign = ContentAlignment.MiddleCenter;
            lblInputTimeoutUnit.ForeColor = Color.FromArgb(108, 117, 125);

            // 效果时长设置标签和文本框
            Label lblEffectDuration = new Label();
            lblEffectDuration.Text = "效果时长";
            lblEffectDuration.Font = CreateFont("微软雅黑", 9F, FontStyle.Regular);
            lblEffectDuration.TextAlign = ContentAlignment.MiddleCenter;
            lblEffectDuration.ForeColor = Color.FromArgb(108, 117, 125);

            // 效果时长输入框
            TextBox txtEffectDuration = new TextBox();
            // 将毫秒转换为秒显示（4000毫秒=4秒）
            txtEffectDuration.Text = (scoreEffectDuration / 1000).ToString();
            txtEffectDuration.Font = CreateFont("微软雅黑", 12F, FontStyle.Regular);
            txtEffectDuration.TextAlign = HorizontalAlignment.Center;
            txtEffectDuration.BorderStyle = BorderStyle.None;
            txtEffectDuration.BackColor = Color.White;
            txtEffectDuration.Multiline = false;
            txtEffectDuration.Anchor = AnchorStyles.None;

            // 输入框容器
            Panel txtEffectDurationPanel = new Panel();
            txtEffectDurationPanel.BorderStyle = BorderStyle.FixedSingle;
            txtEffectDurationPanel.BackColor = Color.White;

            txtEffectDuration.Size = new Size(40, txtEffectDuration.PreferredHeight);
            txtEffectDurationPanel.Controls.Add(txtEffectDuration);

            // 监听容器大小变化，自动调整文本框位置
            txtEffectDurationPanel.SizeChanged += (s, e) =>
            {
                txtEffectDuration.Location = new Point((txtEffectDurationPanel.Width - txtEffectDuration.Width) / 2,
                                            (txtEffectDurationPanel.Height - txtEffectDuration.Height) / 2);
            };

            // 效果时长单位标签
            Label lblEffectDurationUnit = new Label();
            lblEffectDurationUnit.Text = "秒";
            lblEffectDurationUnit.Font = CreateFont("微软雅黑", 9F, FontStyle.Regular);
            lblEffectDurationUnit.TextAlign = ContentAlignment.MiddleCenter;
            lblEffectDurationUnit.ForeColor = Color.FromArgb(108, 117, 125);

            // 事件处理
            cmbCondition.SelectedIndexChanged += (s, e) =>
            {
                // The value is read back from the selected item string, so the stored condition is
                // always one of the five entries.
                colorCondition = cmbCondition.SelectedItem.ToString();
                SaveUserConfig(null, null);
            };

            txtThreshold.TextChanged += (s, e) =>
            {
                // Text that does not parse as an int, such as "", "-" or "3.5", is ignored, and
                // the last valid threshold stays in force and saved.
                if (int.TryParse(txtThreshold.Text, out int value))
                {
                    colorThreshold = value;
                    SaveUserConfig(null, null);
                }
            };

            txtInputTimeout.TextChanged += (s, e) =>
            {
                // Only positive numbers are accepted. "1.5" becomes 1500 ms, while "0" or text
                // that does not parse keeps the previous timeout.
                if (double.TryParse(txtInputTimeout.Text, out double value) && value > 0)
                {
                    numberInputTimeout = (int)(value * 1000); // 转换为毫秒
                    // The running timer's Interval is updated at once, so the new wait applies to
                    // the next number entry without a restart.
                    numberInputTimer.Interval = numberInputTimeout;
                    SaveUserConfig(null, null);
                }
            };

            // 为序号超时文本框添加点击选中功能
            txtInputTimeout.Enter += (s, e) =>
            {
                TextBox textBox = s as TextBox;
                textBox.SelectAll();
            };

            txtEffectDuration.TextChanged += (s, e) =>
            {
                // Only whole positive seconds are accepted. "3" stores 3000 ms, and "0", "2.5" or
                // empty text leave the previous duration in place.
                if (int.TryParse(txtEffectDuration.Text, out int value) && value > 0)
                {
                    // 将秒转换为毫秒保存
                    scoreEffectDuration = value * 1000;
                    SaveUserConfig(null, null);
                }
            };

            // 为效果时长文本框添加点击选中功能
            txtEffectDuration.Enter += (s, e) =>
            {
                TextBox textBox = s as TextBox;
                textBox.SelectAll();
            };

            // 提示标签（使用键名而非按键值显示）
            Label lblHelp = new Label();
            // Reads addScoreKey and subScoreKey when the strip is built and again after the hotkey
            // dialog closes, and shows their display names rather than raw key codes.
            lblHelp.Text = $"💡 提示：点击选中学生，然后按 {GetKeyDisplayName(addScoreKey)} 加分，{GetKeyDisplayName(subScoreKey)} 减分";
            btnHotkeySetting.Click += (s, e) =>
                lblHelp.Text = $"💡 提示：点击选中学生，然后按 {GetKeyDisplayName(addScoreKey)} 加分，{GetKeyDisplayName(subScoreKey)} 减分";
            lblHelp.ForeColor = Color.FromArgb(108, 117, 125);
            lblHelp.Font = CreateFont("微软雅黑", 9F, FontStyle.Regular);

            // 布局更新（第一行功能按钮，第二行设置项+右侧按钮，第三行提示）
            Action updateLayout = () =>
            {
                // 可用宽度 = 面板客户区宽度 - 左右内边距
                int horizontalPadding = controlPanel.Padding.Left + controlPanel.Padding.Right;
                // Clamped at 0 so that a panel narrower than its padding does not produce negative
                // sizes further down.
                int availableWidth = Math.Max(0, controlPanel.ClientSize.Width - horizontalPadding);
                int leftStart = controlPanel.Padding.Left;

                // 第一行：七个功能按钮均分可用宽度
                int buttonWidth = 0;
                // Row 1 splits the width into seven equal buttons with six gaps of 10. For
                // example, 1000 px gives (1000 − 60) / 7 = 134 px per button. Below 60 px the
                // width stays 0.
                if (availableWidth > spacing * 6)
                {
                    buttonWidth = (availableWidth - spacing * 6) / 7;
                }

                // 第二行Y坐标与标签高度
                int secondRowY = 15 + buttonHeight + 10;
                int labelHeight = 20;

                // 第二行固定控件的标准宽度与最小宽度（依次对应下方的12个控件）
                int[] nominalWidths = { 90, 80, 90, 60, 20, 90, 55, 20, 70, 150, 50, 60 };
                int[] minWidths = { 60, 60, 60, 45, 18, 60, 40, 18, 50, 110, 40, 25 };

                int nominalGap = 6; // 正常间距
                int minGap = 2; // 最小间距
                int minFlexButtonWidth = 70; // 右侧按钮最小宽度
                int fixedCount = 12;
                int flexButtonCount = 4;
                // 11 gaps between the 12 fixed controls, plus one gap before each of the 4
                // flexible buttons, gives 15.
                int gapCount = fixedCount - 1 + flexButtonCount;

                int nominalFixedTotal = nominalWidths.Sum();
                int minFixedTotal = minWidths.Sum();
                int minRequiredTotal = minFixedTotal + minFlexButtonWidth * flexButtonCount + minGap * gapCount;

                // 连最小宽度都放不下时，允许控件低于最小宽度
                bool allowBelowMin = availableWidth < minRequiredTotal;
                float scale = 1f;

                if (!allowBelowMin && nominalFixedTotal > 0)
                {
                    int widthForFixed = availableWidth - minFlexButtonWidth * flexButtonCount - minGap * gapCount;
                    if (widthForFixed < nominalFixedTotal)
                    {
                        // The scale shrinks every fixed control proportionally to fit
                        // widthForFixed, but never below the ratio of the minimum total to the
                        // nominal total. The per-control minimum is still applied afterwards in
                        // scaleWidth.
                        scale = Math.Max((float)minFixedTotal / nominalFixedTotal,
                                         (float)widthForFixed / nominalFixedTotal);
                    }
                }

                scale = Math.Min(1f, scale);

                // 根据是否允许低于最小值选择不同的缩放策略
                Func<int, int, int> scaleWidth = (baseWidth, minWidth) =>
                {
                    // Each nominal width is multiplied by scale and rounded, then raised to that
                    // control's minimum, or to 10 px when allowBelowMin is set.
                    int calc = (int)Math.Round(baseWidth * scale);
                    return allowBelowMin ? Math.Max(10, calc) : Math.Max(minWidth, calc);
                };

                int[] widths = new int[fixedCount];
                for (int i = 0; i < fixedCount; i++)
                {
                    widths[i] = scaleWidth(nominalWidths[i], minWidths[i]);
                }

                int fixedTotal = widths.Sum();
                int remaining = availableWidth - fixedTotal;

                int gap;
                int flexGap;
                int flexButtonWidth;
                // Example of the tight case: if remaining is 250, which is below 4×70 + 2×15 =
                // 310, the buttons get (250 − 30) / 4 = 55 px each, raised to at least 20.
                if (remaining < minFlexButtonWidth * flexButtonCount + minGap * gapCount)
                {
                    // 空间紧张：使用最小间距，压缩右侧按钮
                    int widthForButtons = Math.Max(0, remaining - minGap * gapCount);
                    flexButtonWidth = widthForButtons / flexButtonCount;
                    flexButtonWidth = Math.Max(20, flexButtonWidth);
                    gap = minGap;
                    flexGap = minGap;
                }
                else
                {
                    // 空间充足：间距在最小与正常之间，剩余宽度均分给右侧按钮
                    int spare = remaining - minFlexButtonWidth * flexButtonCount - minGap * gapCount;
                    // Example of the roomy case: with remaining 500, spare is 500 − 310 = 190, and
                    // 190 / 15 = 12 is clamped to 6. Each flexible button then gets (500 − 6×15) /
                    // 4 = 102 px.
                    gap = Math.Max(minGap, Math.Min(nominalGap, spare / Math.Max(1, gapCount)));
                    flexGap = gap;
                    flexButtonWidth = (remaining - gap * gapCount) / flexButtonCount;
                }

                // 第二行：依次排列固定控件（标签垂直居中）
                Control[] fixedControls = { lblUnit, txtUnitPanel, lblInputTimeout, txtInputTimeoutPanel, lblInputTimeoutUnit, lblEffectDuration, txtEffectDurationPanel, lblEffectDurationUnit, lblColorSetting, cmbCondition, txtThresholdPanel, lblThresholdUnit };
                int posX = leftStart;
                for (int i = 0; i < fixedControls.Length; i++)
                {
                    // Labels are shorter than the row and are shifted down by (36 − labelHeight) /
                    // 2 so their text lines up with the 36 px inputs.
                    if (fixedControls[i] is Label)
                    {
                        fixedControls[i].Location = new Point(posX, secondRowY + (buttonHeight - labelHeight) / 2);
                        fixedControls[i].Size = new Size(widths[i], labelHeight);
                    }
                    else
                    {
                        fixedControls[i].Location = new Point(posX, secondRowY);
                        fixedControls[i].Size = new Size(widths[i], buttonHeight);
                    }
                    // posX carries on across both loops, so the flexible buttons begin right after
                    // the last fixed control plus one gap.
                    posX += widths[i] + gap;
                }

                // 第二行右侧：颜色选择、清除颜色、出勤、默认配置
                Button[] flexButtons = { btnColorPicker, btnClearColor, btnAttendanceSetting, btnRestoreDefaults };
                foreach (Button flexButton in flexButtons)
                {
                    flexButton.Location = new Point(posX, secondRowY);
                    flexButton.Size = new Size(flexButtonWidth, buttonHeight);
                    posX += flexButtonWidth + flexGap;
                }

                // 第一行：七个功能按钮
                Button[] row1BtnsArray = new Button[] { btnResetScore, btnExport, btnSound, btnAddSoundSetting, btnSubSoundSetting, btnHotkeySetting, btnPasswordSetting };
                for (int i = 0; i < row1BtnsArray.Length; i++)
                {
                    // Row 1 starts at the left padding and steps by button width plus 10, so the
                    // seventh button ends exactly at the available width apart from the rounding
                    // remainder.
                    row1BtnsArray[i].Location = new Point(leftStart + i * (buttonWidth + spacing), 15);
                    row1BtnsArray[i].Size = new Size(buttonWidth, buttonHeight);
                }
                
                // The hint line sits 8 px below row 2 and spans the full available width.
                lblHelp.Location = new Point(leftStart, secondRowY + buttonHeight + 8);
                lblHelp.Size = new Size(availableWidth, 20);
                // The combo box height and font are applied again at the end of every layout pass,
                // after its Size was set in the loop above; the replaced font is disposed.
                cmbCondition.IntegralHeight = false;
                cmbCondition.Height = buttonHeight;
                SetControlFont(cmbCondition, "微软雅黑", 12F, FontStyle.Regular);
            };

            // 添加控件到控制面板
            controlPanel.Controls.AddRange(new Control[] {
                btnResetScore, btnExport, btnSound, btnAddSoundSetting, btnSubSoundSetting, btnHotkeySetting, btnPasswordSetting, // 第一行：七个按钮
                lblUnit, txtUnitPanel, lblInputTimeout, txtInputTimeoutPanel, lblInputTimeoutUnit, lblEffectDuration, txtEffectDurationPanel, lblEffectDurationUnit, lblColorSetting, cmbCondition, txtThresholdPanel, lblThresholdUnit, btnColorPicker, btnClearColor, btnAttendanceSetting, btnRestoreDefaults, // 第二行：分数单位 + 序号等待 + 效果时长 + 背景色条件 + 功能按钮
                lblHelp // 第三行：提示标签
            });

            // 执行布局更新
            updateLayout();

            // 强制设置ComboBox的高度
            cmbCondition.IntegralHeight = false;
            // Applied once more after the initial layout, just as at the end of each layout pass.
            cmbCondition.Height = buttonHeight;
            cmbCondition.Font = CreateFont("微软雅黑", 12F, FontStyle.Regular);

            // 面板大小改变时重新布局
            controlPanel.Resize += (s, e) => updateLayout();

            // The Resize hook above keeps both rows fitted to whatever width the docked panel
            // takes in its parent.
            return controlPanel;
        }

        #endregion
    }
}
