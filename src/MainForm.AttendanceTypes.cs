/*
 * Builds and shows a modal dialog where the teacher edits the attendance types, each row holding a
 * name, an optional sound file path and a score change. All edits touch only the ListView rows.
 * They are copied into attendanceTypes, attendanceTypeSoundPaths and attendanceTypeScoreDeltas and
 * saved only when the confirm button is pressed, so cancelling or closing the window discards
 * them. A nested edit dialog returns a renamed type and its score, and two small lambdas convert
 * score changes between int and the "+3" or "-2" text shown in the third column. A separate check
 * compares a new hotkey with the other action keys and asks before allowing a reuse.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Application = System.Windows.Forms.Application;
using Button = System.Windows.Forms.Button;
using MessageBox = System.Windows.Forms.MessageBox;

namespace RandomNamePicker
{
    public partial class MainForm
    {
        #region 出勤类型与快捷键相关

        /// <summary>
        /// All working state lives in closures over local controls: each row's Tag holds the raw
        /// sound path, and the score change is read back from the text of the third column, so that
        /// column's text format is effectively part of the data.
        /// </summary>
        private void ShowAttendanceTypeSettingForm(Form parentForm)
        {
            using Form attendanceForm = new Form();
            attendanceForm.Text = "出勤类型设置";
            attendanceForm.Size = new Size(560, 400);
            attendanceForm.StartPosition = FormStartPosition.CenterParent;
            attendanceForm.FormBorderStyle = FormBorderStyle.FixedDialog;
            attendanceForm.MaximizeBox = false;
            attendanceForm.MinimizeBox = false;
            attendanceForm.TopMost = this.TopMost;
            attendanceForm.ShowInTaskbar = false;
            attendanceForm.BackColor = Color.White;

            // Any failure while loading the icon is swallowed, and the dialog keeps the default
            // icon instead of failing to open.
            try
            {
                string iconPath = Path.Combine(Application.StartupPath, "favicon.ico");
                if (File.Exists(iconPath))
                {
                    attendanceForm.Icon = new Icon(iconPath);
                }
            }
            catch { }

            // Only positive values get an explicit plus sign; for example 3 gives "+3", 0 gives
            // "0" and -2 gives "-2".
            Func<int, string> formatScoreDeltaText = delegate (int scoreDelta)
            {
                return scoreDelta > 0 ? string.Format("+{0}", scoreDelta) : scoreDelta.ToString();
            };

            // Reverses formatScoreDeltaText: int.TryParse accepts a leading sign, so "+3" gives
            // back 3. Blank text, non-numeric text and values outside the int range all become 0
            // rather than raising an error.
            Func<string, int> parseScoreDeltaText = delegate (string scoreText)
            {
                if (string.IsNullOrWhiteSpace(scoreText))
                {
                    return 0;
                }

                int scoreDelta;
                return int.TryParse(scoreText.Trim(), out scoreDelta) ? scoreDelta : 0;
            };

            // Returns null when the user cancels, otherwise the trimmed name and the chosen score.
            // Name validation runs inside the confirm click, so invalid input keeps the dialog
            // open. The duplicate-name check is left to the caller, because this dialog never sees
            // the list.
            Func<string, int, Tuple<string, int>> showEditTypeDialog = delegate (string currentTypeName, int currentValue)
            {
                using Form editDialog = new Form();
                editDialog.Text = "编辑类型";
                editDialog.Size = new Size(300, 240);
                editDialog.StartPosition = FormStartPosition.CenterParent;
                editDialog.FormBorderStyle = FormBorderStyle.FixedDialog;
                editDialog.MaximizeBox = false;
                editDialog.MinimizeBox = false;
                editDialog.ShowInTaskbar = false;
                editDialog.BackColor = Color.White;
                editDialog.TopMost = attendanceForm.TopMost;

                Label lblName = new Label();
                lblName.Text = "类型名称：";
                lblName.Location = new Point(PADDING_STANDARD, 18);
                lblName.Size = new Size(90, 20);
                lblName.Font = CreateFont("微软雅黑", 9F, FontStyle.Regular);

                TextBox txtTypeName = new TextBox();
                txtTypeName.Location = new Point(PADDING_STANDARD, 42);
                txtTypeName.Size = new Size(245, 25);
                txtTypeName.Font = CreateFont("微软雅黑", FONT_SIZE_NORMAL, FontStyle.Regular);
                txtTypeName.TextAlign = HorizontalAlignment.Center;
                txtTypeName.Text = currentTypeName ?? "";
                // Limits typed names to 50 characters; the other paths that produce names, such as
                // the add box, have no such limit.
                txtTypeName.MaxLength = 50;

                Label lblScore = new Label();
                lblScore.Text = "加减分：";
                lblScore.Location = new Point(PADDING_STANDARD, 78);
                lblScore.Size = new Size(90, 20);
                lblScore.Font = CreateFont("微软雅黑", 9F, FontStyle.Regular);

                NumericUpDown numScore = new NumericUpDown();
                numScore.Location = new Point(PADDING_STANDARD, 102);
                numScore.Size = new Size(245, 25);
                numScore.Font = CreateFont("微软雅黑", FONT_SIZE_NORMAL, FontStyle.Regular);
                numScore.TextAlign = HorizontalAlignment.Center;
                numScore.Minimum = -999;
                numScore.Maximum = 999;
                // Assigning a Value outside Minimum and Maximum would throw
                // ArgumentOutOfRangeException, so the incoming score is clamped first; for example
                // 1500 becomes 999 and -2000 becomes -999.
                int normalizedValue = Math.Max((int)numScore.Minimum, Math.Min((int)numScore.Maximum, currentValue));
                numScore.Value = normalizedValue;

                // Stays empty until a validation rule fails, then shows the reason in red under
                // the score box.
                Label lblError = new Label();
                lblError.Location = new Point(PADDING_STANDARD, 130);
                lblError.Size = new Size(245, 20);
                lblError.Font = CreateFont("微软雅黑", 9F, FontStyle.Regular);
                lblError.ForeColor = Color.FromArgb(220, 53, 69);

                Button btnConfirm = new Button();
                btnConfirm.Text = "确定";
                btnConfirm.Location = new Point(120, 155);
                btnConfirm.Size = new Size(70, 28);
                btnConfirm.BackColor = Color.FromArgb(0, 123, 255);
                btnConfirm.ForeColor = Color.White;
                btnConfirm.FlatStyle = FlatStyle.Flat;
                btnConfirm.FlatAppearance.BorderSize = 0;
                btnConfirm.Font = CreateFont("微软雅黑", 9F, FontStyle.Regular);

                Button btnCancel = new Button();
                btnCancel.Text = "取消";
                btnCancel.Location = new Point(200, 155);
                btnCancel.Size = new Size(70, 28);
                btnCancel.BackColor = Color.FromArgb(108, 117, 125);
                btnCancel.ForeColor = Color.White;
                btnCancel.FlatStyle = FlatStyle.Flat;
                btnCancel.FlatAppearance.BorderSize = 0;
                btnCancel.Font = CreateFont("微软雅黑", 9F, FontStyle.Regular);
                // The cancel button closes the modal dialog through its DialogResult. The confirm
                // button has none, so it can validate first and set OK itself only when the name
                // passes.
                btnCancel.DialogResult = DialogResult.Cancel;

                btnConfirm.Click += delegate
                {
                    string trimmedName = txtTypeName.Text.Trim();
                    if (string.IsNullOrEmpty(trimmedName))
                    {
                        lblError.Text = "类型名称不能为空。";
                        txtTypeName.Focus();
                        return;
                    }

                    // Same rule as the add button: a name equal to ATTENDANCE_ALL_LABEL or
                    // containing a tab character is refused.
                    if (trimmedName == ATTENDANCE_ALL_LABEL || trimmedName.Contains("\t"))
                    {
                        lblError.Text = "类型名称不可用。";
                        txtTypeName.Focus();
                        return;
                    }

                    editDialog.DialogResult = DialogResult.OK;
                    editDialog.Close();
                };

                // Enter runs the validating confirm handler, and Esc acts as cancel.
                editDialog.AcceptButton = btnConfirm;
                editDialog.CancelButton = btnCancel;
                editDialog.Controls.Add(lblName);
                editDialog.Controls.Add(txtTypeName);
                editDialog.Controls.Add(lblScore);
                editDialog.Controls.Add(numScore);
                editDialog.Controls.Add(lblError);
                editDialog.Controls.Add(btnConfirm);
                editDialog.Controls.Add(btnCancel);
                this.ApplyRoundedButtons(editDialog, 8);

                // A form shown with ShowDialog is hidden rather than disposed when it closes, so
                // its text box and number box can still be read here.
                if (editDialog.ShowDialog(attendanceForm) == DialogResult.OK)
                {
                    return Tuple.Create(txtTypeName.Text.Trim(), (int)numScore.Value);
                }

                return null;
            };

            Label lblList = new Label();
            lblList.Text = "当前出勤类型";
            lblList.Location = new Point(PADDING_STANDARD, 15);
            lblList.Size = new Size(120, 20);
            lblList.Font = CreateFont("微软雅黑", 9F, FontStyle.Regular);
            lblList.ForeColor = Color.FromArgb(73, 80, 87);

            ListView listTypes = new ListView();
            listTypes.Location = new Point(PADDING_STANDARD, 40);
            listTypes.Size = new Size(320, 230);
            listTypes.Font = CreateFont("微软雅黑", 9F, FontStyle.Regular);
            listTypes.View = View.Details;
            listTypes.FullRowSelect = true;
            listTypes.GridLines = true;
            listTypes.MultiSelect = false;
            // Keeping the selection visible after focus moves matters, because every side button
            // acts on SelectedItems[0].
            listTypes.HideSelection = false;
            listTypes.HeaderStyle = ColumnHeaderStyle.Nonclickable;
            listTypes.Columns.Add("出勤类型", 100, HorizontalAlignment.Center);
            listTypes.Columns.Add("音效", 160, HorizontalAlignment.Center);
            listTypes.Columns.Add("加减分", 60, HorizontalAlignment.Center);
            // With OwnerDraw on, the two handlers below paint every header and cell themselves,
            // centring the text on a single line.
            listTypes.OwnerDraw = true;
            listTypes.DrawColumnHeader += delegate (object s, DrawListViewColumnHeaderEventArgs e)
            {
                e.DrawBackground();
                TextRenderer.DrawText(e.Graphics, e.Header.Text, e.Font, e.Bounds, e.ForeColor, TextFormatFlags.HorizontalCenter | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
            };
            listTypes.DrawSubItem += delegate (object s, DrawListViewSubItemEventArgs e)
            {
                // Selected rows get a fixed blue background with black text. Other cells use their
                // own BackColor, or fall back to the list's background when none is set.
                bool isSelected = e.Item.Selected;
                Color backgroundColor = isSelected
                    ? Color.FromArgb(0, 123, 255)
                    : (e.SubItem.BackColor.IsEmpty ? listTypes.BackColor : e.SubItem.BackColor);

                using (SolidBrush backgroundBrush = new SolidBrush(backgroundColor))
                {
                    e.Graphics.FillRectangle(backgroundBrush, e.Bounds);
                }

                Color textColor = isSelected ? Color.Black : e.SubItem.ForeColor;
                TextRenderer.DrawText(e.Graphics, e.SubItem.Text, e.Item.Font, e.Bounds, textColor, TextFormatFlags.HorizontalCenter | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
            };

            // Splits the client width into about 30% for the type, 18% for the score and the rest
            // for the sound path, each with a minimum. For example, a client width of 316 gives
            // type round(94.8)=95, score round(56.88)=57 raised to 70, and sound 316-95-70=151. In
            // a narrower case such as 200, sound is raised to 90 and type becomes max(60, 40)=60,
            // which leaves the score column 50.
            Action adjustColumns = delegate
            {
                if (listTypes.Columns.Count < 3)
                {
                    return;
                }

                int clientWidth = listTypes.ClientSize.Width;
                // The client width can be zero before the control is laid out; the method then
                // does nothing rather than writing zero or negative widths.
                if (clientWidth <= 0)
                {
                    return;
                }

                int typeWidth = (int)Math.Round(clientWidth * 0.30);
                if (typeWidth < 80) typeWidth = 80;
                int scoreWidth = (int)Math.Round(clientWidth * 0.18);
                if (scoreWidth < 70) scoreWidth = 70;
                int soundWidth = clientWidth - typeWidth - scoreWidth;
                if (soundWidth < 90)
                {
                    soundWidth = 90;
                    typeWidth = Math.Max(60, clientWidth - soundWidth - scoreWidth);
                }
                if (typeWidth < 60)
                {
                    typeWidth = 60;
                    soundWidth = Math.Max(0, clientWidth - typeWidth - scoreWidth);
                }
                listTypes.Columns[0].Width = typeWidth;
                listTypes.Columns[1].Width = soundWidth;
                // The last column takes whatever remains, so the three widths add up exactly to
                // the client width and absorb any rounding.
                listTypes.Columns[2].Width = Math.Max(0, clientWidth - typeWidth - soundWidth);
            };
            // Recomputes the column widths whenever the list is resized.
            listTypes.SizeChanged += delegate { adjustColumns(); };

            // Seeds the rows from the current settings. The Tag keeps the raw path, or an empty
            // string when there is none, while the column shows 默认 for no sound. The Tag, not the
            // visible text, is what gets saved later.
            foreach (string attendanceType in attendanceTypes)
            {
                string soundPath = GetAttendanceSoundPath(attendanceType);
                string soundText = string.IsNullOrWhiteSpace(soundPath) ? "默认" : soundPath;
                int scoreDelta = GetAttendanceScoreDelta(attendanceType);
                ListViewItem item = new ListViewItem(new[] { attendanceType, soundText, formatScoreDeltaText(scoreDelta) });
                item.Tag = soundPath ?? "";
                listTypes.Items.Add(item);
            }
            // SizeChanged was hooked only after the list already had its size, so the first layout
            // has to be applied explicitly here.
            adjustColumns();

            Label lblNewType = new Label();
            lblNewType.Text = "新增类型";
            lblNewType.Location = new Point(360, 40);
            lblNewType.Size = new Size(100, 20);
            lblNewType.Font = CreateFont("微软雅黑", 9F, FontStyle.Regular);
            lblNewType.ForeColor = Color.FromArgb(73, 80, 87);

            TextBox txtNewType = new TextBox();
            txtNewType.Location = new Point(360, 62);
            txtNewType.Size = new Size(170, 25);
            txtNewType.Font = CreateFont("微软雅黑", FONT_SIZE_NORMAL, FontStyle.Regular);

            Button btnAddType = new Button();
            btnAddType.Text = "添加";
            btnAddType.Location = new Point(360, 95);
            btnAddType.Size = new Size(170, BUTTON_HEIGHT);
            btnAddType.BackColor = System.Drawing.Color.FromArgb(40, 167, 69);
            btnAddType.ForeColor = System.Drawing.Color.White;
            btnAddType.FlatStyle = FlatStyle.Flat;
            btnAddType.FlatAppearance.BorderSize = 0;
            btnAddType.Font = CreateFont("微软雅黑", 9F, FontStyle.Regular);

            Button btnDeleteType = new Button();
            btnDeleteType.Text = "删除";
            btnDeleteType.Location = new Point(360, 135);
            btnDeleteType.Size = new Size(170, BUTTON_HEIGHT);
            btnDeleteType.BackColor = System.Drawing.Color.FromArgb(220, 53, 69);
            btnDeleteType.ForeColor = System.Drawing.Color.White;
            btnDeleteType.FlatStyle = FlatStyle.Flat;
            btnDeleteType.FlatAppearance.BorderSize = 0;
            btnDeleteType.Font = CreateFont("微软雅黑", 9F, FontStyle.Regular);

            Button btnSetSound = new Button();
            btnSetSound.Text = "设置音效";
            btnSetSound.Location = new Point(360, 175);
            btnSetSound.Size = new Size(170, BUTTON_HEIGHT);
            btnSetSound.BackColor = System.Drawing.Color.FromArgb(23, 162, 184);
            btnSetSound.ForeColor = System.Drawing.Color.White;
            btnSetSound.FlatStyle = FlatStyle.Flat;
            btnSetSound.FlatAppearance.BorderSize = 0;
            btnSetSound.Font = CreateFont("微软雅黑", 9F, FontStyle.Regular);

            Button btnClearSound = new Button();
            btnClearSound.Text = "清除音效";
            btnClearSound.Location = new Point(360, 215);
            btnClearSound.Size = new Size(170, BUTTON_HEIGHT);
            btnClearSound.BackColor = System.Drawing.Color.FromArgb(108, 117, 125);
            btnClearSound.ForeColor = System.Drawing.Color.White;
            btnClearSound.FlatStyle = FlatStyle.Flat;
            btnClearSound.FlatAppearance.BorderSize = 0;
            btnClearSound.Font = CreateFont("微软雅黑", 9F, FontStyle.Regular);

            Button btnEditType = new Button();
            btnEditType.Text = "编辑类型";
            btnEditType.Location = new Point(360, 255);
            btnEditType.Size = new Size(170, BUTTON_HEIGHT);
            btnEditType.BackColor = System.Drawing.Color.FromArgb(255, 193, 7);
            btnEditType.ForeColor = System.Drawing.Color.Black;
            btnEditType.FlatStyle = FlatStyle.Flat;
            btnEditType.FlatAppearance.BorderSize = 0;
            btnEditType.Font = CreateFont("微软雅黑", 9F, FontStyle.Regular);

            Button btnConfirm = new Button();
            btnConfirm.Text = "确定";
            btnConfirm.Location = new Point(360, 315);
            btnConfirm.Size = new Size(BUTTON_WIDTH_MEDIUM, BUTTON_HEIGHT);
            btnConfirm.BackColor = System.Drawing.Color.FromArgb(0, 123, 255);
            btnConfirm.ForeColor = System.Drawing.Color.White;
            btnConfirm.FlatStyle = FlatStyle.Flat;
            btnConfirm.FlatAppearance.BorderSize = 0;
            btnConfirm.Font = CreateFont("微软雅黑", 9F, FontStyle.Regular);

            Button btnCancel = new Button();
            btnCancel.Text = "取消";
            btnCancel.Location = new Point(450, 315);
            btnCancel.Size = new Size(BUTTON_WIDTH_MEDIUM, BUTTON_HEIGHT);
            btnCancel.BackColor = System.Drawing.Color.FromArgb(108, 117, 125);
            btnCancel.ForeColor = System.Drawing.Color.White;
            btnCancel.FlatStyle = FlatStyle.Flat;
            btnCancel.FlatAppearance.BorderSize = 0;
            btnCancel.Font = CreateFont("微软雅黑", 9F, FontStyle.Regular);

            // Trims the name, then refuses an empty name, the reserved label, a name with a tab,
            // and a name that differs from an existing row only in letter case (for example "late"
            // when "Late" exists). New rows start with the default sound and a score of 0.
            btnAddType.Click += delegate
            {
                string newType = txtNewType.Text.Trim();
                if (string.IsNullOrEmpty(newType))
                {
                    System.Windows.Forms.MessageBox.Show("请输入出勤类型名称。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                if (newType == ATTENDANCE_ALL_LABEL || newType.Contains("\t"))
                {
                    System.Windows.Forms.MessageBox.Show("该出勤类型名称不可用。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                bool exists = listTypes.Items.Cast<ListViewItem>().Any(listItem => string.Equals(listItem.Text, newType, StringComparison.OrdinalIgnoreCase));
                if (exists)
                {
                    System.Windows.Forms.MessageBox.Show("该出勤类型已存在。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                ListViewItem newItem = new ListViewItem(new[] { newType, "默认", "0" });
                newItem.Tag = "";
                listTypes.Items.Add(newItem);
                txtNewType.Clear();
                txtNewType.Focus();
            };

            btnDeleteType.Click += delegate
            {
                if (listTypes.SelectedItems.Count == 0)
                {
                    System.Windows.Forms.MessageBox.Show("请选择要删除的出勤类型。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                // The removal affects only the list. The stored settings change only if the
                // teacher later confirms.
                listTypes.Items.Remove(listTypes.SelectedItems[0]);

            };

            btnSetSound.Click += delegate
            {
                if (listTypes.SelectedItems.Count == 0)
                {
                    System.Windows.Forms.MessageBox.Show("请选择要设置音效的出勤类型。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                // The filter also offers all files, so the extension is checked again after a file
                // is chosen.
                using OpenFileDialog soundDialog = new OpenFileDialog();
                soundDialog.Filter = "音频文件|*.wav;*.mp3|所有文件|*.*";
                soundDialog.Title = "选择出勤类型音效文件";
                if (soundDialog.ShowDialog() != DialogResult.OK)
                {
                    return;
                }

                string selectedSoundPath = soundDialog.FileName;
                string extension = Path.GetExtension(selectedSoundPath);
                // Only .wav and .mp3 are accepted, compared case-insensitively, so "BEEP.WAV"
                // passes. Anything else leaves the row unchanged.
                if (!string.Equals(extension, ".wav", StringComparison.OrdinalIgnoreCase) &&
                    !string.Equals(extension, ".mp3", StringComparison.OrdinalIgnoreCase))
                {
                    System.Windows.Forms.MessageBox.Show("当前仅支持 WAV 或 MP3 音效文件。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                ListViewItem item = listTypes.SelectedItems[0];
                // The full path goes into both the Tag, which is used when saving, and the visible
                // sound column.
                item.Tag = selectedSoundPath;
                item.SubItems[1].Text = selectedSoundPath;
            };

            btnClearSound.Click += delegate
            {
                if (listTypes.SelectedItems.Count == 0)
                {
                    System.Windows.Forms.MessageBox.Show("请选择要清除音效的出勤类型。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                ListViewItem item = listTypes.SelectedItems[0];
                item.Tag = "";
                // Guards against a row that has fewer than two subitems before touching the sound
                // column.
                if (item.SubItems.Count > 1)
                {
                    item.SubItems[1].Text = "默认";
                }
            };

            btnEditType.Click += delegate
            {
                if (listTypes.SelectedItems.Count == 0)
                {
                    System.Windows.Forms.MessageBox.Show("请选择要编辑的出勤类型。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                ListViewItem selectedItem = listTypes.SelectedItems[0];
                string currentTypeName = selectedItem.Text.Trim();
                // The current score is recovered from the displayed text, for example "+5" becomes
                // 5. A row without a third column starts at 0.
                int currentScoreDelta = selectedItem.SubItems.Count > 2 ? parseScoreDeltaText(selectedItem.SubItems[2].Text) : 0;

                Tuple<string, int> editResult = showEditTypeDialog(currentTypeName, currentScoreDelta);
                if (editResult == null)
                {
                    return;
                }

                string newTypeName = editResult.Item1?.Trim() ?? "";
                int newScoreDelta = editResult.Item2;

                // The selected row itself is excluded, so keeping the same name or changing only
                // its case (for example "late" to "Late") is allowed. A clash with any other row,
                // ignoring case, is refused.
                bool hasDuplicate = listTypes.Items.Cast<ListViewItem>().Any(item =>
                    !ReferenceEquals(item, selectedItem) &&
                    string.Equals(item.Text.Trim(), newTypeName, StringComparison.OrdinalIgnoreCase));

                if (hasDuplicate)
                {
                    System.Windows.Forms.MessageBox.Show("该出勤类型已存在。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                selectedItem.Text = newTypeName;

                // Pads the row so that index 2 exists before the score text is written.
                while (selectedItem.SubItems.Count < 3)
                {
                    selectedItem.SubItems.Add("0");
                }
                selectedItem.SubItems[2].Text = formatScoreDeltaText(newScoreDelta);

            };

            // Rebuilds all three collections from the rows in display order. Blank names are
            // skipped, and for names that differ only in case the first row wins; for example,
            // rows "Late +2" and "late -1" keep only Late with 2. Only non-empty paths and
            // non-zero scores are stored, so a missing entry means the default sound and no score
            // change.
            btnConfirm.Click += delegate
            {
                List<string> updatedTypes = new List<string>();
                Dictionary<string, string> updatedPaths = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                Dictionary<string, int> updatedScoreDeltas = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

                foreach (ListViewItem item in listTypes.Items)
                {
                    string type = item.Text.Trim();
                    if (string.IsNullOrEmpty(type))
                    {
                        continue;
                    }

                    if (updatedTypes.Any(existing => string.Equals(existing, type, StringComparison.OrdinalIgnoreCase)))
                    {
                        continue;
                    }

                    updatedTypes.Add(type);
                    string path = item.Tag as string ?? "";
                    if (!string.IsNullOrWhiteSpace(path))
                    {
                        updatedPaths[type] = path;
                    }

                    int scoreDelta = item.SubItems.Count > 2 ? parseScoreDeltaText(item.SubItems[2].Text) : 0;
                    if (scoreDelta != 0)
                    {
                        updatedScoreDeltas[type] = scoreDelta;
                    }
                }

                // An empty list needs explicit consent, with No as the default button. Answering
                // No returns while the dialog is still open and the edits are intact.
                if (updatedTypes.Count == 0)
                {
                    DialogResult confirm = System.Windows.Forms.MessageBox.Show("当前没有任何出勤类型，确定要保存吗？", "确认", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2);
                    if (confirm != DialogResult.Yes)
                    {
                        return;
                    }
                }

                // The three collections are replaced together, then saved, and the statistics
                // combo and score grid are refreshed. The dialog closes only after all of this.
                attendanceTypes = updatedTypes;
                attendanceTypeSoundPaths = updatedPaths;
                attendanceTypeScoreDeltas = updatedScoreDeltas;
                SaveAttendanceTypes();
                RefreshStatsDisplayTypeCombo(statsScoreTypeCombo);
                RefreshScoreGridWithCurrentFilter();
                attendanceForm.Close();
            };

            btnCancel.Click += delegate
            {
                attendanceForm.Close();
            };

            attendanceForm.Controls.Add(lblList);
            attendanceForm.Controls.Add(listTypes);
            attendanceForm.Controls.Add(lblNewType);
            attendanceForm.Controls.Add(txtNewType);
            attendanceForm.Controls.Add(btnAddType);
            attendanceForm.Controls.Add(btnDeleteType);
            attendanceForm.Controls.Add(btnSetSound);
            attendanceForm.Controls.Add(btnClearSound);
            attendanceForm.Controls.Add(btnEditType);
            attendanceForm.Controls.Add(btnConfirm);
            attendanceForm.Controls.Add(btnCancel);
            this.ApplyRoundedButtons(attendanceForm, 8);

            // EnterModalScope and ExitModalScope are paired around the modal loop, and the finally
            // block makes the exit call run even if ShowDialog throws.
            EnterModalScope();
            try
            {
                attendanceForm.ShowDialog(parentForm);
            }
            finally
            {
                ExitModalScope();
            }
        }

        /// <summary>
        /// 获取按键的显示名称
        /// </summary>
        private string GetHotkeyName(string keyName)
        {
            // Returns the name unchanged, turning null into an empty string.
            return keyName ?? "";
        }

        /// <summary>
        /// 检查快捷键冲突
        /// </summary>
        /// <param name="newKey">要设置的新按键</param>
        /// <param name="targetName">当前正在设置的功能名称</param>
        /// <returns>true表示可以继续，false表示用户取消</returns>
        private bool CheckHotkeyConflict(Keys newKey, string targetName)
        {
            // An entry is skipped only when targetName matches its label exactly. Any other
            // targetName compares against every entry, including the action's own current key. For
            // example, a targetName of 加分 skips addScoreKey but still checks the other seven keys.
            var otherKeys = new List<(string name, Keys key)>
    {
        ("加分", addScoreKey),
        ("减分", subScoreKey),
        ("开始点名", startPickingKey),
        ("分组抽选", groupPickingKey),
        ("打开倒计时", countdownKey),
        ("倒计时开始", countdownStartKey),
        ("倒计时暂停", countdownPauseKey),
        ("倒计时结束", countdownStopKey)
    };

            foreach (var other in otherKeys)
            {
                // 跳过自身
                if (other.name == targetName)
                    continue;

                // 检查是否冲突
                if (other.key == newKey)
                {
                    // The default button is the second one (No), so pressing Enter does not accept
                    // the duplicate key.
                    var result = MessageBox.Show(
                        $"该按键已用于【{other.name}】。\n是否仍要设置为【{targetName}】？",
                        "快捷键冲突提示",
                        MessageBoxButtons.YesNo,
                        MessageBoxIcon.Warning,
                        MessageBoxDefaultButton.Button2);

                    // Returns at the first entry whose key matches. Later entries that hold the
                    // same key are never reported, and the user's answer alone decides the result.
                    return (result == DialogResult.Yes);
                }
            }

            // Returns true when no other action uses the key, so setting it can go ahead without
            // asking.
            return true;
        }

        #endregion
    }
}
