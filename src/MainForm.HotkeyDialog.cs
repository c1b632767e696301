/*
 * Builds a modal dialog in code for rebinding eight shortcut keys that are stored in MainForm
 * fields: add score, subtract score, start picking, group picking, open countdown, and start,
 * pause and stop the countdown. Each row shows the current key through GetKeyDisplayName in a
 * read-only box next to a button. The button runs CaptureKey and then CheckHotkeyConflict, and
 * writes the MainForm field as soon as both succeed, so changes apply before the dialog closes. OK
 * runs a final conflict summary, refreshes the main buttons, applies the global-hotkey checkbox,
 * re-registers hotkeys and saves the configuration. The dialog is shown between EnterModalScope
 * and ExitModalScope.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace RandomNamePicker
{
    public partial class MainForm : Form
    {
        #region 热键设置成员
        /// <summary>
        /// Creates, fills and shows the dialog, and blocks until it closes. It reads and writes the
        /// shared key fields and globalHotkeysEnabled directly instead of returning a result, so
        /// callers see the outcome through those fields after the call.
        /// </summary>
        private void ShowHotkeySettingForm(Form parentForm)
        {
            // A new Form is built on each call. It has a fixed border, no minimize or maximize box
            // and no taskbar entry, and it opens centered over the parent passed to ShowDialog.
            using Form hotkeyForm = new Form();
            hotkeyForm.Text = "快捷键设置";
            hotkeyForm.Size = new Size(420, 540);
            hotkeyForm.StartPosition = FormStartPosition.CenterParent;
            hotkeyForm.FormBorderStyle = FormBorderStyle.FixedDialog;
            hotkeyForm.MaximizeBox = false;
            hotkeyForm.MinimizeBox = false;
            // Copies the main form's TopMost setting, so when the main window is kept on top, this
            // dialog is kept on top with it.
            hotkeyForm.TopMost = this.TopMost;
            hotkeyForm.ShowInTaskbar = false;
            hotkeyForm.BackColor = Color.White;

            // The icon is optional: if the file is missing, the default icon stays. Any exception
            // while loading it, such as a file that is not a valid icon, is swallowed, so a bad
            // icon never stops the dialog from opening.
            try
            {
                string iconPath = System.IO.Path.Combine(Application.StartupPath, "favicon.ico");
                if (System.IO.File.Exists(iconPath))
                {
                    hotkeyForm.Icon = new Icon(iconPath);
                }
            }
            catch { }

            // Rows are laid out by hand, 40 pixels apart starting at y=30. Within a row, the label
            // sits at y, the text box at y-3 and the 30-pixel-high button at y-5, so the three
            // controls line up across the row.
            Label lblAddKey = new Label();
            lblAddKey.Text = "加分快捷键:";
            lblAddKey.Location = new Point(PADDING_STANDARD, 30);
            lblAddKey.Size = new Size(100, 25);
            lblAddKey.Font = CreateFont("微软雅黑", FONT_SIZE_NORMAL, FontStyle.Regular);
            TextBox txtAddKey = new TextBox();
            txtAddKey.Text = GetKeyDisplayName(addScoreKey);
            txtAddKey.Location = new Point(130, 27);
            txtAddKey.Size = new Size(120, 25);
            // Read-only, so the shown key changes only through the Set button's capture path and
            // Reset, never by typing.
            txtAddKey.ReadOnly = true;
            txtAddKey.Font = CreateFont("微软雅黑", FONT_SIZE_NORMAL, FontStyle.Regular);
            txtAddKey.TextAlign = HorizontalAlignment.Center;
            Button btnSetAdd = new Button();
            btnSetAdd.Text = "设置";
            btnSetAdd.Location = new Point(260, 25);
            btnSetAdd.Size = new Size(BUTTON_WIDTH_SMALL, BUTTON_HEIGHT);
            btnSetAdd.BackColor = Color.FromArgb(23, 162, 184);
            btnSetAdd.ForeColor = Color.White;
            btnSetAdd.FlatStyle = FlatStyle.Flat;
            btnSetAdd.Font = CreateFont("微软雅黑", 9);

            Label lblSubKey = new Label();
            lblSubKey.Text = "减分快捷键:";
            lblSubKey.Location = new Point(PADDING_STANDARD, 70);
            lblSubKey.Size = new Size(100, 25);
            lblSubKey.Font = CreateFont("微软雅黑", FONT_SIZE_NORMAL, FontStyle.Regular);
            TextBox txtSubKey = new TextBox();
            txtSubKey.Text = GetKeyDisplayName(subScoreKey);
            txtSubKey.Location = new Point(130, 67);
            txtSubKey.Size = new Size(120, 25);
            txtSubKey.ReadOnly = true;
            txtSubKey.Font = CreateFont("微软雅黑", FONT_SIZE_NORMAL, FontStyle.Regular);
            txtSubKey.TextAlign = HorizontalAlignment.Center;
            Button btnSetSub = new Button();
            btnSetSub.Text = "设置";
            btnSetSub.Location = new Point(260, 65);
            btnSetSub.Size = new Size(BUTTON_WIDTH_SMALL, BUTTON_HEIGHT);
            btnSetSub.BackColor = Color.FromArgb(255, 193, 7);
            btnSetSub.ForeColor = Color.White;
            btnSetSub.FlatStyle = FlatStyle.Flat;
            btnSetSub.Font = CreateFont("微软雅黑", 9);

            // This label is wider (110) than the ones above it, so the text box moves right to
            // x=140 while the button stays at x=260.
            Label lblStartKey = new Label();
            lblStartKey.Text = "开始点名快捷键:";
            lblStartKey.Location = new Point(PADDING_STANDARD, 110);
            lblStartKey.Size = new Size(110, 25);
            lblStartKey.Font = CreateFont("微软雅黑", FONT_SIZE_NORMAL, FontStyle.Regular);
            TextBox txtStartKey = new TextBox();
            txtStartKey.Text = GetKeyDisplayName(startPickingKey);
            txtStartKey.Location = new Point(140, 107);
            txtStartKey.Size = new Size(110, 25);
            txtStartKey.ReadOnly = true;
            txtStartKey.Font = CreateFont("微软雅黑", FONT_SIZE_NORMAL, FontStyle.Regular);
            txtStartKey.TextAlign = HorizontalAlignment.Center;
            Button btnSetStart = new Button();
            btnSetStart.Text = "设置";
            btnSetStart.Location = new Point(260, 105);
            btnSetStart.Size = new Size(BUTTON_WIDTH_SMALL, BUTTON_HEIGHT);
            btnSetStart.BackColor = Color.FromArgb(111, 66, 193);
            btnSetStart.ForeColor = Color.White;
            btnSetStart.FlatStyle = FlatStyle.Flat;
            btnSetStart.Font = CreateFont("微软雅黑", 9);

            Label lblGroupPickKey = new Label();
            lblGroupPickKey.Text = "分组抽选快捷键:";
            lblGroupPickKey.Location = new Point(PADDING_STANDARD, 150);
            lblGroupPickKey.Size = new Size(110, 25);
            lblGroupPickKey.Font = CreateFont("微软雅黑", FONT_SIZE_NORMAL, FontStyle.Regular);
            TextBox txtGroupPickKey = new TextBox();
            txtGroupPickKey.Text = GetKeyDisplayName(groupPickingKey);
            txtGroupPickKey.Location = new Point(140, 147);
            txtGroupPickKey.Size = new Size(110, 25);
            txtGroupPickKey.ReadOnly = true;
            txtGroupPickKey.Font = CreateFont("微软雅黑", FONT_SIZE_NORMAL, FontStyle.Regular);
            txtGroupPickKey.TextAlign = HorizontalAlignment.Center;
            Button btnSetGroupPick = new Button();
            btnSetGroupPick.Text = "设置";
            btnSetGroupPick.Location = new Point(260, 145);
            btnSetGroupPick.Size = new Size(BUTTON_WIDTH_SMALL, BUTTON_HEIGHT);
            btnSetGroupPick.BackColor = Color.FromArgb(0, 150, 136);
            btnSetGroupPick.ForeColor = Color.White;
            btnSetGroupPick.FlatStyle = FlatStyle.Flat;
            btnSetGroupPick.Font = CreateFont("微软雅黑", 9);

            // The countdown labels are longer again, so these four rows shift the text box to
            // x=150 and the button to x=270.
            Label lblCountdownKey = new Label();
            lblCountdownKey.Text = "打开倒计时快捷键:";
            lblCountdownKey.Location = new Point(PADDING_STANDARD, 190);
            lblCountdownKey.Size = new Size(120, 25);
            lblCountdownKey.Font = CreateFont("微软雅黑", FONT_SIZE_NORMAL, FontStyle.Regular);
            TextBox txtCountdownKey = new TextBox();
            txtCountdownKey.Text = GetKeyDisplayName(countdownKey);
            txtCountdownKey.Location = new Point(150, 187);
            txtCountdownKey.Size = new Size(110, 25);
            txtCountdownKey.ReadOnly = true;
            txtCountdownKey.Font = CreateFont("微软雅黑", FONT_SIZE_NORMAL, FontStyle.Regular);
            txtCountdownKey.TextAlign = HorizontalAlignment.Center;
            Button btnSetCountdown = new Button();
            btnSetCountdown.Text = "设置";
            btnSetCountdown.Location = new Point(270, 185);
            btnSetCountdown.Size = new Size(BUTTON_WIDTH_SMALL, BUTTON_HEIGHT);
            btnSetCountdown.BackColor = Color.FromArgb(255, 87, 34);
            btnSetCountdown.ForeColor = Color.White;
            btnSetCountdown.FlatStyle = FlatStyle.Flat;
            btnSetCountdown.Font = CreateFont("微软雅黑", 9);

            Label lblCountdownStartKey = new Label();
            lblCountdownStartKey.Text = "倒计时开始快捷键:";
            lblCountdownStartKey.Location = new Point(PADDING_STANDARD, 230);
            lblCountdownStartKey.Size = new Size(130, 25);
            lblCountdownStartKey.Font = CreateFont("微软雅黑", FONT_SIZE_NORMAL, FontStyle.Regular);
            TextBox txtCountdownStartKey = new TextBox();
            txtCountdownStartKey.Text = GetKeyDisplayName(countdownStartKey);
            txtCountdownStartKey.Location = new Point(150, 227);
            txtCountdownStartKey.Size = new Size(110, 25);
            txtCountdownStartKey.ReadOnly = true;
            txtCountdownStartKey.Font = CreateFont("微软雅黑", FONT_SIZE_NORMAL, FontStyle.Regular);
            txtCountdownStartKey.TextAlign = HorizontalAlignment.Center;
            Button btnSetCountdownStart = new Button();
            btnSetCountdownStart.Text = "设置";
            btnSetCountdownStart.Location = new Point(270, 225);
            btnSetCountdownStart.Size = new Size(BUTTON_WIDTH_SMALL, BUTTON_HEIGHT);
            btnSetCountdownStart.BackColor = Color.FromArgb(52, 152, 219);
            btnSetCountdownStart.ForeColor = Color.White;
            btnSetCountdownStart.FlatStyle = FlatStyle.Flat;
            btnSetCountdownStart.Font = CreateFont("微软雅黑", 9);

            Label lblCountdownPauseKey = new Label();
            lblCountdownPauseKey.Text = "倒计时暂停快捷键:";
            lblCountdownPauseKey.Location = new Point(PADDING_STANDARD, 270);
            lblCountdownPauseKey.Size = new Size(130, 25);
            lblCountdownPauseKey.Font = CreateFont("微软雅黑", FONT_SIZE_NORMAL, FontStyle.Regular);
            TextBox txtCountdownPauseKey = new TextBox();
            txtCountdownPauseKey.Text = GetKeyDisplayName(countdownPauseKey);
            txtCountdownPauseKey.Location = new Point(150, 267);
            txtCountdownPauseKey.Size = new Size(110, 25);
            txtCountdownPauseKey.ReadOnly = true;
            txtCountdownPauseKey.Font = CreateFont("微软雅黑", FONT_SIZE_NORMAL, FontStyle.Regular);
            txtCountdownPauseKey.TextAlign = HorizontalAlignment.Center;
            Button btnSetCountdownPause = new Button();
            btnSetCountdownPause.Text = "设置";
            btnSetCountdownPause.Location = new Point(270, 265);
            btnSetCountdownPause.Size = new Size(BUTTON_WIDTH_SMALL, BUTTON_HEIGHT);
            btnSetCountdownPause.BackColor = Color.FromArgb(255, 159, 64);
            btnSetCountdownPause.ForeColor = Color.White;
            btnSetCountdownPause.FlatStyle = FlatStyle.Flat;
            btnSetCountdownPause.Font = CreateFont("微软雅黑", 9);

            Label lblCountdownStopKey = new Label();
            lblCountdownStopKey.Text = "倒计时结束快捷键:";
            lblCountdownStopKey.Location = new Point(PADDING_STANDARD, 310);
            lblCountdownStopKey.Size = new Size(130, 25);
            lblCountdownStopKey.Font = CreateFont("微软雅黑", FONT_SIZE_NORMAL, FontStyle.Regular);
            TextBox txtCountdownStopKey = new TextBox();
            txtCountdownStopKey.Text = GetKeyDisplayName(countdownStopKey);
            txtCountdownStopKey.Location = new Point(150, 307);
            txtCountdownStopKey.Size = new Size(110, 25);
            txtCountdownStopKey.ReadOnly = true;
            txtCountdownStopKey.Font = CreateFont("微软雅黑", FONT_SIZE_NORMAL, FontStyle.Regular);
            txtCountdownStopKey.TextAlign = HorizontalAlignment.Center;
            Button btnSetCountdownStop = new Button();
            btnSetCountdownStop.Text = "设置";
            btnSetCountdownStop.Location = new Point(270, 305);
            btnSetCountdownStop.Size = new Size(BUTTON_WIDTH_SMALL, BUTTON_HEIGHT);
            btnSetCountdownStop.BackColor = Color.FromArgb(200, 35, 51);
            btnSetCountdownStop.ForeColor = Color.White;
            btnSetCountdownStop.FlatStyle = FlatStyle.Flat;
            btnSetCountdownStop.Font = CreateFont("微软雅黑", 9);

            // Each Set handler follows the same order. If CaptureKey returns false, nothing
            // changes. If CheckHotkeyConflict returns false, the old key is kept. Otherwise the
            // field is written right away and the box is refreshed. Because the field is written
            // before OK, pressing Cancel later does not restore the previous key.
            btnSetAdd.Click += (s, e) =>
            {
                Keys captured;
                if (CaptureKey(out captured))
                {
                    // The second argument is the action's display name, which CheckHotkeyConflict
                    // receives to identify the action being changed.
                    if (!CheckHotkeyConflict(captured, "加分"))
                        return;
                    addScoreKey = captured;
                    txtAddKey.Text = GetKeyDisplayName(captured);
                }
            };
            // Same capture, conflict-check and assign steps as above, applied to subScoreKey.
            btnSetSub.Click += (s, e) =>
            {
                Keys captured;
                if (CaptureKey(out captured))
                {
                    if (!CheckHotkeyConflict(captured, "减分"))
                        return;
                    subScoreKey = captured;
                    txtSubKey.Text = GetKeyDisplayName(captured);
                }
            };
            // Same steps, applied to startPickingKey.
            btnSetStart.Click += (s, e) =>
            {
                Keys captured;
                if (CaptureKey(out captured))
                {
                    if (!CheckHotkeyConflict(captured, "开始点名"))
                        return;
                    startPickingKey = captured;
                    txtStartKey.Text = GetKeyDisplayName(captured);
                }
            };
            // Same steps, applied to groupPickingKey.
            btnSetGroupPick.Click += (s, e) =>
            {
                Keys captured;
                if (CaptureKey(out captured))
                {
                    if (!CheckHotkeyConflict(captured, "分组抽选"))
                        return;
                    groupPickingKey = captured;
                    txtGroupPickKey.Text = GetKeyDisplayName(captured);
                }
            };
            // Same steps, applied to countdownKey, the key that opens the countdown.
            btnSetCountdown.Click += (s, e) =>
            {
                Keys captured;
                if (CaptureKey(out captured))
                {
                    if (!CheckHotkeyConflict(captured, "打开倒计时"))
                        return;
                    countdownKey = captured;
                    txtCountdownKey.Text = GetKeyDisplayName(captured);
                }
            };
            // Same steps, applied to countdownStartKey.
            btnSetCountdownStart.Click += (s, e) =>
            {
                Keys captured;
                if (CaptureKey(out captured))
                {
                    if (!CheckHotkeyConflict(captured, "倒计时开始"))
                        return;
                    countdownStartKey = captured;
                    txtCountdownStartKey.Text = GetKeyDisplayName(captured);
                }
            };
            // Same steps, applied to countdownPauseKey.
            btnSetCountdownPause.Click += (s, e) =>
            {
                Keys captured;
                if (CaptureKey(out captured))
                {
                    if (!CheckHotkeyConflict(captured, "倒计时暂停"))
                        return;
                    countdownPauseKey = captured;
                    txtCountdownPauseKey.Text = GetKeyDisplayName(captured);
                }
            };
            // Same steps, applied to countdownStopKey.
            btnSetCountdownStop.Click += (s, e) =>
            {
                Keys captured;
                if (CaptureKey(out captured))
                {
                    if (!CheckHotkeyConflict(captured, "倒计时结束"))
                        return;
                    countdownStopKey = captured;
                    txtCountdownStopKey.Text = GetKeyDisplayName(captured);
                }
            };

            // 全局热键开关
            CheckBox cbGlobalHotkeys = new CheckBox();
            // The checkbox starts from the current globalHotkeysEnabled value but is only read in
            // the OK handler. Toggling it and then pressing Cancel leaves the setting unchanged.
            cbGlobalHotkeys.Text = "启用全局热键 (Alt+组合键)";
            cbGlobalHotkeys.AutoSize = true;
            cbGlobalHotkeys.Location = new Point(PADDING_STANDARD, 355);
            cbGlobalHotkeys.Checked = globalHotkeysEnabled;

            Button btnReset = new Button();
            btnReset.Text = "重置";
            btnReset.Location = new Point(50, 430);
            btnReset.Size = new Size(BUTTON_WIDTH_MEDIUM, BUTTON_HEIGHT);
            btnReset.BackColor = Color.FromArgb(220, 53, 69);
            btnReset.ForeColor = Color.White;
            btnReset.FlatStyle = FlatStyle.Flat;
            btnReset.Font = CreateFont("微软雅黑", FONT_SIZE_NORMAL, FontStyle.Regular);
            // Writes the default keys straight into the fields and refreshes all eight boxes. This
            // skips CheckHotkeyConflict, and like the Set buttons it takes effect before OK or
            // Cancel is pressed.
            btnReset.Click += (s, e) =>
            {
                addScoreKey = Keys.Add;
                subScoreKey = Keys.Subtract;
                startPickingKey = Keys.Decimal;
                groupPickingKey = Keys.Divide;
                countdownKey = Keys.Multiply;
                countdownStartKey = Keys.S;
                countdownPauseKey = Keys.D;
                countdownStopKey = Keys.F;
                txtAddKey.Text = GetKeyDisplayName(addScoreKey);
                txtSubKey.Text = GetKeyDisplayName(subScoreKey);
                txtStartKey.Text = GetKeyDisplayName(startPickingKey);
                txtGroupPickKey.Text = GetKeyDisplayName(groupPickingKey);
                txtCountdownKey.Text = GetKeyDisplayName(countdownKey);
                txtCountdownStartKey.Text = GetKeyDisplayName(countdownStartKey);
                txtCountdownPauseKey.Text = GetKeyDisplayName(countdownPauseKey);
                txtCountdownStopKey.Text = GetKeyDisplayName(countdownStopKey);
                // This message lists the defaults as fixed text, so it must be edited together
                // with the assignments above whenever a default key changes.
                MessageBox.Show("快捷键已恢复为默认设置！\n\n加分：数字键盘+\n减分：数字键盘-\n点名：数字键盘.\n分组抽选：数字键盘/\n打开倒计时：数字键盘*\n倒计时开始：S\n倒计时暂停：D\n倒计时结束：F", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
            };

            Button btnOK = new Button();
            btnOK.Text = "确定";
            btnOK.Location = new Point(150, 430);
            btnOK.Size = new Size(BUTTON_WIDTH_MEDIUM, BUTTON_HEIGHT);
            btnOK.BackColor = Color.FromArgb(92, 184, 92);
            btnOK.ForeColor = Color.White;
            btnOK.FlatStyle = FlatStyle.Flat;
            btnOK.Font = CreateFont("微软雅黑", FONT_SIZE_NORMAL, FontStyle.Regular);
            // The order matters here. ConfirmHotkeyConflictSummary runs first and can abort,
            // leaving the dialog open for more edits. UpdateButtonTexts then reflects the new keys
            // on the main form. globalHotkeysEnabled is assigned before ReRegisterGlobalHotkeys so
            // that registration uses the new setting. SaveUserConfig, called with null sender and
            // args as a plain method call, persists everything last.
            btnOK.Click += (s, e) =>
            {
                if (!ConfirmHotkeyConflictSummary())
                    return;
                UpdateButtonTexts();
                globalHotkeysEnabled = cbGlobalHotkeys.Checked;
                ReRegisterGlobalHotkeys();
                SaveUserConfig(null, null);

                // The dialog closes only after saving. If any call above throws, the dialog stays
                // open.
                hotkeyForm.Close();
            };

            Button btnCancel = new Button();
            btnCancel.Text = "取消";
            btnCancel.Location = new Point(250, 430);
            btnCancel.Size = new Size(BUTTON_WIDTH_MEDIUM, BUTTON_HEIGHT);
            btnCancel.BackColor = Color.FromArgb(108, 117, 125);
            btnCancel.ForeColor = Color.White;
            btnCancel.FlatStyle = FlatStyle.Flat;
            btnCancel.Font = CreateFont("微软雅黑", FONT_SIZE_NORMAL, FontStyle.Regular);
            // Cancel only closes the dialog. It does not re-register hotkeys or call
            // SaveUserConfig, but keys already applied by Set or Reset remain in the fields.
            btnCancel.Click += (s, e) => hotkeyForm.Close();

            // Every control is added to the form's Controls collection here. Until this point, the
            // controls exist but are not shown.
            hotkeyForm.Controls.Add(lblAddKey);
            hotkeyForm.Controls.Add(txtAddKey);
            hotkeyForm.Controls.Add(btnSetAdd);
            hotkeyForm.Controls.Add(lblSubKey);
            hotkeyForm.Controls.Add(txtSubKey);
            hotkeyForm.Controls.Add(btnSetSub);
            hotkeyForm.Controls.Add(lblStartKey);
            hotkeyForm.Controls.Add(txtStartKey);
            hotkeyForm.Controls.Add(btnSetStart);
            hotkeyForm.Controls.Add(lblGroupPickKey);
            hotkeyForm.Controls.Add(txtGroupPickKey);
            hotkeyForm.Controls.Add(btnSetGroupPick);
            hotkeyForm.Controls.Add(lblCountdownKey);
            hotkeyForm.Controls.Add(txtCountdownKey);
            hotkeyForm.Controls.Add(btnSetCountdown);
            hotkeyForm.Controls.Add(lblCountdownStartKey);
            hotkeyForm.Controls.Add(txtCountdownStartKey);
            hotkeyForm.Controls.Add(btnSetCountdownStart);
            hotkeyForm.Controls.Add(lblCountdownPauseKey);
            hotkeyForm.Controls.Add(txtCountdownPauseKey);
            hotkeyForm.Controls.Add(btnSetCountdownPause);
            hotkeyForm.Controls.Add(lblCountdownStopKey);
            hotkeyForm.Controls.Add(txtCountdownStopKey);
            hotkeyForm.Controls.Add(btnSetCountdownStop);
            hotkeyForm.Controls.Add(cbGlobalHotkeys);
            hotkeyForm.Controls.Add(btnReset);
            hotkeyForm.Controls.Add(btnOK);
            hotkeyForm.Controls.Add(btnCancel);

            // Runs after all buttons have been added to hotkeyForm, so the rounding with radius 8
            // is applied to a fully built form rather than a partial one.
            ApplyRoundedButtons(hotkeyForm, 8);
            // EnterModalScope is paired with ExitModalScope in a finally block, so the scope is
            // always exited even if ShowDialog throws.
            EnterModalScope();
            try
            {
                // ShowDialog blocks here, owned by parentForm, until the dialog is closed by OK,
                // Cancel or the title-bar close button.
                hotkeyForm.ShowDialog(parentForm);
            }
            finally
            {
                ExitModalScope();
            }
        }
        #endregion
    }
}
