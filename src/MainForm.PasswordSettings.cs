/*
 * Builds and shows a modal dialog, entirely in code, where the teacher turns password protection
 * on or off and sets the password. A checkbox decides which of the three masked text boxes can be
 * edited. The OK handler checks the inputs in a fixed order and then updates the passwordEnabled
 * field through SetPassword or SavePasswordConfig. The dialog is shown between EnterModalScope and
 * ExitModalScope, and the finally block makes sure the exit call always runs.
 */
using System;
using System.Collections.Concurrent;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using OfficeOpenXml;

namespace RandomNamePicker
{
    /// <summary>
    /// MainForm - 主窗体
    /// </summary>
    public partial class MainForm : Form
    {
        /// <summary>
        /// 显示密码设置窗体
        /// </summary>
        private void ShowPasswordSettingForm(Form parentForm)
        {
            // A new form is built on every call and nothing is kept between calls, so the fields
            // start empty each time the dialog opens.
            using Form passwordForm = new Form();
            passwordForm.Text = "密码设置";
            passwordForm.Size = new Size(400, 350);
            passwordForm.StartPosition = FormStartPosition.CenterParent;
            passwordForm.FormBorderStyle = FormBorderStyle.FixedDialog;
            passwordForm.MaximizeBox = false;
            passwordForm.MinimizeBox = false;
            // The dialog copies the main window's TopMost setting, so an always-on-top main window
            // does not end up covering its own dialog.
            passwordForm.TopMost = this.TopMost;
            passwordForm.ShowInTaskbar = false;
            passwordForm.BackColor = Color.White;

            // Any failure to load the icon is swallowed, and the dialog then opens with the
            // default icon.
            try
            {
                string iconPath = Path.Combine(Application.StartupPath, "favicon.ico");
                if (File.Exists(iconPath))
                {
                    passwordForm.Icon = new Icon(iconPath);
                }
            }
            catch (Exception) { }

            // 启用密码保护复选框
            CheckBox cbPasswordEnabled = new CheckBox();
            cbPasswordEnabled.Text = "启用密码保护";
            cbPasswordEnabled.Location = new Point(PADDING_STANDARD, 30);
            cbPasswordEnabled.Size = new Size(150, 25);
            cbPasswordEnabled.Font = CreateFont("微软雅黑", FONT_SIZE_NORMAL, FontStyle.Regular);
            // The checkbox starts from the stored flag. It is set before the CheckedChanged
            // handler is attached, so no event fires here.
            cbPasswordEnabled.Checked = this.passwordEnabled;

            // 当前密码输入框（用于验证）
            Label lblCurrentPassword = new Label();
            lblCurrentPassword.Text = "当前密码:";
            lblCurrentPassword.Location = new Point(PADDING_STANDARD, 70);
            lblCurrentPassword.Size = new Size(80, 25);
            lblCurrentPassword.Font = CreateFont("微软雅黑", FONT_SIZE_NORMAL, FontStyle.Regular);

            TextBox txtCurrentPassword = new TextBox();
            txtCurrentPassword.Location = new Point(110, 67);
            txtCurrentPassword.Size = new Size(200, 25);
            txtCurrentPassword.Font = CreateFont("微软雅黑", FONT_SIZE_NORMAL, FontStyle.Regular);
            txtCurrentPassword.UseSystemPasswordChar = true;
            // All three password boxes accept at most 50 characters.
            txtCurrentPassword.MaxLength = 50;
            // The current-password box is editable only while protection is on and a non-empty
            // password is stored. With no stored password there is nothing to confirm.
            txtCurrentPassword.Enabled = this.passwordEnabled && !string.IsNullOrEmpty(this.password);

            // 新密码输入框
            Label lblNewPassword = new Label();
            lblNewPassword.Text = "新密码:";
            lblNewPassword.Location = new Point(PADDING_STANDARD, 110);
            lblNewPassword.Size = new Size(80, 25);
            lblNewPassword.Font = CreateFont("微软雅黑", FONT_SIZE_NORMAL, FontStyle.Regular);

            TextBox txtNewPassword = new TextBox();
            txtNewPassword.Location = new Point(110, 107);
            txtNewPassword.Size = new Size(200, 25);
            txtNewPassword.Font = CreateFont("微软雅黑", FONT_SIZE_NORMAL, FontStyle.Regular);
            txtNewPassword.UseSystemPasswordChar = true;
            txtNewPassword.MaxLength = 50;

            // 确认密码输入框
            Label lblConfirmPassword = new Label();
            lblConfirmPassword.Text = "确认密码:";
            lblConfirmPassword.Location = new Point(PADDING_STANDARD, 150);
            lblConfirmPassword.Size = new Size(80, 25);
            lblConfirmPassword.Font = CreateFont("微软雅黑", FONT_SIZE_NORMAL, FontStyle.Regular);

            TextBox txtConfirmPassword = new TextBox();
            txtConfirmPassword.Location = new Point(110, 147);
            txtConfirmPassword.Size = new Size(200, 25);
            txtConfirmPassword.Font = CreateFont("微软雅黑", FONT_SIZE_NORMAL, FontStyle.Regular);
            txtConfirmPassword.UseSystemPasswordChar = true;
            txtConfirmPassword.MaxLength = 50;

            // 错误提示标签
            Label lblError = new Label();
            lblError.Location = new Point(PADDING_STANDARD, 185);
            lblError.Size = new Size(350, 20);
            lblError.Font = CreateFont("微软雅黑", 9, FontStyle.Regular);
            lblError.ForeColor = Color.Red;
            lblError.Text = "";

            // 提示标签
            Label lblHint = new Label();
            lblHint.Text = "提示：密码为空表示清除密码保护";
            lblHint.Location = new Point(PADDING_STANDARD, 210);
            lblHint.Size = new Size(350, 20);
            lblHint.Font = CreateFont("微软雅黑", 9, FontStyle.Regular);
            lblHint.ForeColor = Color.FromArgb(108, 117, 125);

            // 确定按钮
            int btnWidth = 70;
            int btnSpacing = 10;
            int totalWidth = btnWidth * 2 + btnSpacing;
            // This centres the two buttons: with a form width of 400 and a total width of
            // 70*2+10=150, OK starts at x=125 and Cancel at 125+80=205.
            int btnStartX = (passwordForm.Width - totalWidth) / 2;

            Button btnOk = new Button();
            btnOk.Text = "确定";
            btnOk.Location = new Point(btnStartX, 250);
            btnOk.Size = new Size(btnWidth, BUTTON_HEIGHT);
            btnOk.Font = CreateFont("微软雅黑", FONT_SIZE_NORMAL, FontStyle.Regular);
            btnOk.BackColor = Color.FromArgb(0, 123, 255);
            btnOk.ForeColor = Color.White;
            btnOk.FlatStyle = FlatStyle.Flat;
            btnOk.FlatAppearance.BorderSize = 0;

            // 取消按钮
            Button btnCancel = new Button();
            btnCancel.Text = "取消";
            btnCancel.Location = new Point(btnStartX + btnWidth + btnSpacing, 250);
            btnCancel.Size = new Size(btnWidth, BUTTON_HEIGHT);
            btnCancel.Font = CreateFont("微软雅黑", FONT_SIZE_NORMAL, FontStyle.Regular);
            btnCancel.BackColor = Color.FromArgb(108, 117, 125);
            btnCancel.ForeColor = Color.White;
            btnCancel.FlatStyle = FlatStyle.Flat;
            btnCancel.FlatAppearance.BorderSize = 0;

            // 启用密码保护复选框选中状态改变事件
            cbPasswordEnabled.CheckedChanged += (s, e) =>
            {
                bool enabled = cbPasswordEnabled.Checked;
                // The current-password box stays open while protection is on, so switching it off
                // can be confirmed; any stale error is cleared whenever the checkbox is toggled.
                txtCurrentPassword.Enabled = (enabled || this.passwordEnabled) && !string.IsNullOrEmpty(this.password);
                txtNewPassword.Enabled = enabled;
                txtConfirmPassword.Enabled = enabled;
                lblError.Text = "";
            };

            // 确定按钮点击事件
            btnOk.Click += (s, e) =>
            {
                lblError.Text = "";
                bool enabled = cbPasswordEnabled.Checked;
                // All inputs are trimmed, so surrounding spaces are ignored and a password made
                // only of spaces counts as empty.
                string currentPassword = txtCurrentPassword.Text.Trim();
                string newPassword = txtNewPassword.Text.Trim();
                string confirmPassword = txtConfirmPassword.Text.Trim();

                // 如果已经有密码，需要验证当前密码
                // This runs before any change, so clearing the password (an empty new password)
                // and switching protection off both need it too, the latter while protection is on.
                if ((enabled || this.passwordEnabled) && !string.IsNullOrEmpty(this.password))
                {
                    // Once a password exists, the current one must be typed and accepted by
                    // VerifyPassword. Each failure leaves the dialog open and returns focus to
                    // the field that needs correcting.
                    if (string.IsNullOrEmpty(currentPassword))
                    {
                        lblError.Text = "请输入当前密码！";
                        txtCurrentPassword.Focus();
                        return;
                    }

                    if (!VerifyPassword(currentPassword))
                    {
                        lblError.Text = "当前密码错误！";
                        txtCurrentPassword.SelectAll();
                        txtCurrentPassword.Focus();
                        return;
                    }
                }

                if (enabled)
                {
                    // 验证新密码
                    if (string.IsNullOrEmpty(newPassword))
                    {
                        this.passwordEnabled = false;
                        SetPassword("");
                        MessageBox.Show("密码为空，已自动关闭密码保护。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        passwordForm.Close();
                        return;
                    }

                    // 验证新密码和确认密码
                    if (newPassword != confirmPassword)
                    {
                        lblError.Text = "两次输入的密码不一致！";
                        txtConfirmPassword.SelectAll();
                        txtConfirmPassword.Focus();
                        return;
                    }

                    // 保存密码
                    this.passwordEnabled = true;
                    SetPassword(newPassword);
                }
                else
                {
                    // 关闭密码保护
                    this.passwordEnabled = false;
                    SavePasswordConfig();
                }

                // Both the set and the disable paths end with the same confirmation message and
                // close the dialog.
                MessageBox.Show("密码设置已保存！", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                passwordForm.Close();
            };

            // 取消按钮点击事件
            btnCancel.Click += (s, e) =>
            {
                passwordForm.Close();
            };

            passwordForm.Controls.Add(cbPasswordEnabled);
            passwordForm.Controls.Add(lblCurrentPassword);
            passwordForm.Controls.Add(txtCurrentPassword);
            passwordForm.Controls.Add(lblNewPassword);
            passwordForm.Controls.Add(txtNewPassword);
            passwordForm.Controls.Add(lblConfirmPassword);
            passwordForm.Controls.Add(txtConfirmPassword);
            passwordForm.Controls.Add(lblError);
            passwordForm.Controls.Add(lblHint);
            passwordForm.Controls.Add(btnOk);
            passwordForm.Controls.Add(btnCancel);

            // This is called only after both buttons have been added to the form's Controls.
            ApplyRoundedButtons(passwordForm, 8);

            // 初始化控件状态
            txtNewPassword.Enabled = cbPasswordEnabled.Checked;
            txtConfirmPassword.Enabled = cbPasswordEnabled.Checked;

            EnterModalScope();
            try
            {
                // ShowDialog blocks until one of the handlers, or the title-bar close button,
                // closes the form. parentForm is passed as the dialog's owner.
                passwordForm.ShowDialog(parentForm);
            }
            finally
            {
                // ExitModalScope runs even if ShowDialog throws, so every EnterModalScope call is
                // always matched.
                ExitModalScope();
            }
        }
    }
}
