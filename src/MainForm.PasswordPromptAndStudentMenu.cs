/*
 * Handles three jobs: a password prompt in front of protected actions, a right-click menu for each
 * student, and redrawing the points grid. ShowSimplePasswordDialog builds a new modal dialog on
 * every call. It reports success only when VerifyPassword accepted the entry and the dialog closed
 * with OK, and it brackets ShowDialog with EnterModalScope and ExitModalScope. The student menu is
 * rebuilt each time it opens, so it follows the current filter and attendance types.
 * RefreshScoreGrid finds the grid inside the tab, pairs every name with its displayed score,
 * orders the pairs and hands them to RebuildScoreGrid.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace RandomNamePicker
{
    public partial class MainForm : Form
    {
        private bool ShowSimplePasswordDialog(string title, string prompt)
        {
            // With password checking off, no dialog is shown and the caller goes ahead at once.
            if (!passwordEnabled)
                return true;

            // Only the OK handler sets this, after VerifyPassword succeeds; the lambda captures
            // it, so ShowDialog's result alone never grants access.
            bool verified = false;

            using Form passwordForm = new Form();
            passwordForm.Text = title;
            passwordForm.Size = new Size(360, 200);
            passwordForm.StartPosition = FormStartPosition.CenterParent;
            passwordForm.FormBorderStyle = FormBorderStyle.FixedDialog;
            passwordForm.MaximizeBox = false;
            passwordForm.MinimizeBox = false;
            passwordForm.ShowInTaskbar = false;
            passwordForm.BackColor = Color.White;

            // Any failure while loading the icon is swallowed, and the dialog opens with the
            // default icon.
            try
            {
                string iconPath = Path.Combine(Application.StartupPath, "favicon.ico");
                if (File.Exists(iconPath))
                    passwordForm.Icon = new Icon(iconPath);
            }
            catch
            {
            }

            Label lblPrompt = new Label();
            lblPrompt.Text = prompt;
            lblPrompt.Location = new Point(PADDING_STANDARD, PADDING_STANDARD);
            lblPrompt.Size = new Size(300, 20);
            lblPrompt.Font = CreateFont("微软雅黑", FONT_SIZE_NORMAL, FontStyle.Regular);

            TextBox txtPassword = new TextBox();
            txtPassword.Location = new Point(PADDING_STANDARD, 60);
            txtPassword.Size = new Size(300, 25);
            txtPassword.Font = CreateFont("微软雅黑", FONT_SIZE_NORMAL, FontStyle.Regular);
            txtPassword.UseSystemPasswordChar = true;
            txtPassword.MaxLength = 50;

            Label lblError = new Label();
            lblError.Location = new Point(PADDING_STANDARD, 90);
            lblError.Size = new Size(300, 20);
            lblError.Font = CreateFont("微软雅黑", 9f, FontStyle.Regular);
            lblError.ForeColor = Color.Red;

            int buttonWidth = 70;
            int buttonHeight = 28;
            int buttonSpacing = 10;
            int rightMargin = PADDING_STANDARD;
            // Right-aligns the button pair by taking two 70-pixel buttons, the 10-pixel gap and
            // the right margin away from the client width.
            int buttonsLeft = passwordForm.ClientSize.Width - (buttonWidth * 2 + buttonSpacing + rightMargin);

            Button btnOk = new Button();
            btnOk.Text = "确定";
            btnOk.Location = new Point(buttonsLeft, 120);
            btnOk.Size = new Size(buttonWidth, buttonHeight);
            btnOk.Font = CreateFont("微软雅黑", 9f, FontStyle.Regular);
            btnOk.BackColor = Color.FromArgb(0, 123, 255);
            btnOk.ForeColor = Color.White;
            btnOk.FlatStyle = FlatStyle.Flat;
            btnOk.FlatAppearance.BorderSize = 0;

            Button btnCancel = new Button();
            btnCancel.Text = "取消";
            btnCancel.Location = new Point(buttonsLeft + buttonWidth + buttonSpacing, 120);
            btnCancel.Size = new Size(buttonWidth, buttonHeight);
            btnCancel.Font = CreateFont("微软雅黑", 9f, FontStyle.Regular);
            btnCancel.BackColor = Color.FromArgb(108, 117, 125);
            btnCancel.ForeColor = Color.White;
            btnCancel.FlatStyle = FlatStyle.Flat;
            btnCancel.FlatAppearance.BorderSize = 0;

            btnOk.Click += (s, e) =>
            {
                // Surrounding spaces are stripped, so whitespace-only input counts as empty and
                // shows the prompt error without calling VerifyPassword.
                string input = txtPassword.Text.Trim();
                if (string.IsNullOrEmpty(input))
                {
                    lblError.Text = "请输入密码！";
                    txtPassword.Focus();
                }
                else if (VerifyPassword(input))
                {
                    verified = true;
                    passwordForm.DialogResult = DialogResult.OK;
                    passwordForm.Close();
                }
                else
                {
                    // A wrong password keeps the dialog open and selects the text so it can be
                    // retyped.
                    lblError.Text = "密码错误！";
                    txtPassword.SelectAll();
                    txtPassword.Focus();
                }
            };

            btnCancel.Click += (s, e) =>
            {
                passwordForm.DialogResult = DialogResult.Cancel;
                passwordForm.Close();
            };

            txtPassword.KeyDown += (s, e) =>
            {
                // Enter goes through the OK handler, so it gets the same empty and wrong-password
                // checks as clicking.
                if (e.KeyCode == Keys.Return)
                    btnOk.PerformClick();
            };

            // KeyPreview lets the form see Escape whichever control has focus, and treats it as
            // Cancel.
            passwordForm.KeyPreview = true;
            passwordForm.KeyDown += (s, e) =>
            {
                if (e.KeyCode == Keys.Escape)
                    btnCancel.PerformClick();
            };

            passwordForm.Controls.Add(lblPrompt);
            passwordForm.Controls.Add(txtPassword);
            passwordForm.Controls.Add(lblError);
            passwordForm.Controls.Add(btnOk);
            passwordForm.Controls.Add(btnCancel);

            // Runs after the buttons are added to the form, which it is passed.
            ApplyRoundedButtons(passwordForm, 8);

            // The finally block always pairs ExitModalScope with this call, even if ShowDialog
            // throws.
            EnterModalScope();
            try
            {
                // The dialog is owned by the statistics form when one is open, otherwise by the
                // main form.
                DialogResult result = passwordForm.ShowDialog(currentStatsForm ?? this);
                // Closing with the title-bar button returns Cancel, so both OK and a verified
                // password are required.
                return result == DialogResult.OK & verified;
            }
            finally
            {
                ExitModalScope();
            }
        }

        private void AttachScoreConsumeContextMenu(TableLayoutPanel gridPanel, Label studentLabel, string studentName)
        {
            ContextMenuStrip menu = new ContextMenuStrip();
            // Items are cleared and rebuilt on every opening, so they reflect the filter and
            // attendance types at that moment.
            menu.Opening += (s, e) =>
            {
                menu.Items.Clear();

                // Attendance choices appear only when a single-day filter is active and at least
                // one type exists.
                bool singleDay = currentFilter.IsActive && currentFilter.Mode == FilterMode.SingleDay;
                if (singleDay && attendanceTypes.Count > 0)
                {
                    foreach (string attendanceType in attendanceTypes)
                    {
                        ToolStripMenuItem typeItem = new ToolStripMenuItem(attendanceType);
                        // The date is read when the item is clicked, not when the menu was built.
                        typeItem.Click += (sender, args) => RecordAttendance(studentName, currentFilter.SelectedDate, attendanceType);
                        menu.Items.Add(typeItem);
                    }
                }
                else
                {
                    // A disabled item explains why there are no attendance choices: either no
                    // types exist, or the filter is not in single-day mode.
                    string hint = singleDay ? "暂无出勤类型" : "出勤设置仅限单日模式";
                    ToolStripMenuItem hintItem = new ToolStripMenuItem(hint) { Enabled = false };
                    menu.Items.Add(hintItem);
                }

                menu.Items.Add(new ToolStripSeparator());

                ToolStripMenuItem consumeItem = new ToolStripMenuItem("消耗分数");
                ToolStripMenuItem recordsItem = new ToolStripMenuItem("分数出勤变动记录");
                consumeItem.Click += (sender, args) => ShowConsumeScoreDialog(studentName);
                recordsItem.Click += (sender, args) => ShowScoreAttendanceRecordsForm(studentName);
                menu.Items.Add(consumeItem);
                menu.Items.Add(recordsItem);
            };

            studentLabel.ContextMenuStrip = menu;
            // A right-click selects the student first, so the highlighted student matches the
            // menu's target.
            studentLabel.MouseDown += (s, e) =>
            {
                if (e.Button == MouseButtons.Right)
                    SelectStudent(gridPanel, studentLabel, studentName);
            };
        }

        private void RefreshScoreGrid(TabPage scoreTabPage)
        {
            // The method returns quietly if the tab does not have the expected panel and grid.
            Panel container = scoreTabPage.Controls.OfType<Panel>().FirstOrDefault();
            if (container == null) return;

            TableLayoutPanel grid = container.Controls.OfType<TableLayoutPanel>().FirstOrDefault();
            if (grid == null) return;

            Dictionary<string, int> activeScores = GetCurrentDisplayValues();
            // Every entry in names is listed, and a student missing from the current values shows
            // 0.
            var nameScorePairs = names.Select(name => new
            {
                Name = name,
                Score = activeScores.ContainsKey(name) ? activeScores[name] : 0
            });

            // Score mode sorts highest first, and the stable sort keeps ties in names order.
            // Otherwise the list is sorted by name with the default string comparison.
            var sorted = currentSortMode == SortMode.Score
                ? nameScorePairs.OrderByDescending(x => x.Score).ToList()
                : nameScorePairs.OrderBy(x => x.Name).ToList();

            RebuildScoreGrid(grid, sorted);
        }
    }
}
