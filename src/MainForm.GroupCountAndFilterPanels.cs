/*
 * Lets teachers place names in a list by dragging, renumber hand-made student groups, pick a group
 * count in a modal dialog, and filter or sort the score table by date. GetListBoxInsertIndex turns
 * a pointer position into an insert slot between list items. ApplyManualGroupingState rebuilds the
 * shared studentGroups, groupDisplayOrder, groupMemberOrder and currentGroupCount fields from
 * locally edited groups, then calls NormalizeGroupLayoutState. GetGroupCountFromUser blocks on its
 * own dialog and returns 0 for cancel. The two score panel builders give the same date controls a
 * vertical or a horizontal layout, and both send every change to ApplyScoreTimeFilter.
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
        /// <summary>
        /// 获取ListBox在指定坐标位置的插入索引
        /// </summary>
        /// <param name="listBox">目标列表框</param>
        /// <param name="clientPoint">相对于列表框客户区的坐标</param>
        /// <returns>插入索引</returns>
        private int GetListBoxInsertIndex(ListBox listBox, Point clientPoint)
        {
            // 1) 如果列表框为空，返回0
            if (listBox.Items.Count == 0)
            {
                // With no items, the only valid slot is 0, so the hit test and rectangle maths are
                // skipped.
                return 0;
            }

            // 2) 取得鼠标位置下的条目索引，不在任何条目上时为-1
            int targetIndex = listBox.IndexFromPoint(clientPoint);

            // 3) 如果鼠标不在任何条目上（点到空白），则根据点位是否在上边界判断插到开头还是末尾

            if (targetIndex == -1)
            {
                // A miss at or above the top edge (Y <= 0) inserts at the start. A miss anywhere
                // lower, such as the blank space under the last item, appends, which gives index
                // Count.
                if (clientPoint.Y <= 0)
                {
                    return 0;
                }
                return listBox.Items.Count;
            }

            // 4) 计算该条目的矩形并判断是否应插在条目后（条目中线以下）
            Rectangle itemRect = listBox.GetItemRectangle(targetIndex);
            // The drop goes after the item only when the pointer is strictly below the item's
            // midline. For example, an item with Top 32 and Height 16 has its midline at 40. Y =
            // 41 inserts after that item, while Y = 40 inserts before it.
            if (clientPoint.Y > itemRect.Top + itemRect.Height / 2)
            {
                // This can make the index equal Count when the last item is hit, and Count is a
                // valid append slot.
                targetIndex++;
            }

            // 5) 边界保护：限制在0到条目数之间
            return Math.Max(0, Math.Min(targetIndex, listBox.Items.Count));
        }

        /// <summary>
        /// The caller gives the group keys in display order, the visible members of each key, and
        /// an optional map of hidden students per key (this may be null). Every key in
        /// localGroupOrder is renumbered to "第N组" by its position. The shared grouping fields are
        /// then rewritten, and the layout is normalised at the end.
        /// </summary>
        void ApplyManualGroupingState(List<string> localGroupOrder, Dictionary<string, List<string>> localGroupMembers, Dictionary<string, List<string>> hiddenStudentsByGroup)
        {
            // Only assignments whose student is not in names are kept from the old state. These
            // are carried over, and they are the only students the hidden-member pass below can
            // add.
            Dictionary<string, string> previousAssignments = studentGroups
                .Where(kvp => !names.Contains(kvp.Key))
                .ToDictionary(kvp => kvp.Key, kvp => kvp.Value);

            // The dictionary is cleared and refilled so that only the kept students remain before
            // the new assignments are written.
            studentGroups.Clear();
            foreach(KeyValuePair<string, string> kvp in previousAssignments)
            {
                studentGroups[kvp.Key] = kvp.Value;
            }

            // The key map is built by position. For example, localGroupOrder ["B","A"] gives B →
            // 第1组 and A → 第2组, and displayOrder becomes [第1组, 第2组].
            Dictionary<string, string> groupLocalToDisplay = new Dictionary<string, string>();
            List<string> displayOrder = new List<string>();
            for (int i = 0; i < localGroupOrder.Count; i++)
            {
                string localKey = localGroupOrder[i];
                string displayName = $"第{i + 1}组";
                groupLocalToDisplay[localKey] = displayName;
                displayOrder.Add(displayName);
            }

            // The group count is the number of local keys, so a group with no members still counts
            // and still gets a display name.
            currentGroupCount = displayOrder.Count;
            groupDisplayOrder = displayOrder;
            groupMemberOrder = new Dictionary<string, List<string>>();

            // A kept student whose old group value matches a local key is moved to that key's new
            // display name. If no key matches, the old value is left as it was.
            List<string> retainedKeys = previousAssignments.Keys.ToList();
            foreach (string studentName in retainedKeys)
            {
                string oldGroupName = previousAssignments[studentName];
                string displayName;
                if (groupLocalToDisplay.TryGetValue(oldGroupName, out displayName))
                {
                    studentGroups[studentName] = displayName;
                }
            }

            foreach (string localKey in localGroupOrder)
            {
                string displayName = groupLocalToDisplay[localKey];
                List<string> ordered = new List<string>();
                HashSet<string> seen = new HashSet<string>();

                // A key with no entry in localGroupMembers gives an empty member list for its
                // display group.
                if (localGroupMembers.TryGetValue(localKey, out List<string> members))
                {
                    foreach (string member in members)
                    {
                        // Duplicates are checked per group, so a repeated name keeps only its
                        // first position in that group. A name listed under two different groups
                        // is assigned to whichever of them comes later in localGroupOrder.
                        if (!seen.Add(member)) continue;
                        ordered.Add(member);
                        // A visible member's assignment is written after the kept students were
                        // remapped, so it overwrites any carried-over value for the same name.
                        studentGroups[member] = displayName;
                    }
                }

                // A hidden member is added only if it was a kept student whose old group value
                // equals this local key and it is not already in the group. It goes after the
                // visible members. Its studentGroups entry is not touched here, because the remap
                // step above has already set it.
                if (hiddenStudentsByGroup != null && hiddenStudentsByGroup.TryGetValue(localKey, out List<string> hiddenMembers))
                {
                    foreach (string hiddenMember in hiddenMembers)
                    {
                        if (!previousAssignments.TryGetValue(hiddenMember, out string oldGroupName)) continue;
                        if (oldGroupName != localKey || !seen.Add(hiddenMember)) continue;
                        ordered.Add(hiddenMember);
                    }
                }

                // Each display group gets a list, even an empty one, so groupMemberOrder has one
                // entry for every name in groupDisplayOrder.
                groupMemberOrder[displayName] = ordered;
            }

            // NormalizeGroupLayoutState runs last, after all four group fields have been replaced.
            NormalizeGroupLayoutState();
        }

        /// <summary>
        /// Shows a modal dialog and returns the chosen group count, from 1 to 50. It returns 0 when
        /// the user presses Cancel, presses Escape or closes the window.
        /// </summary>
        private int GetGroupCountFromUser()
        {
            using Form groupCountForm = new Form();
            groupCountForm.Text = "设置分组数量";
            groupCountForm.Size = new Size(350, 200);
            groupCountForm.StartPosition = FormStartPosition.CenterParent;
            groupCountForm.FormBorderStyle = FormBorderStyle.FixedDialog;
            groupCountForm.MaximizeBox = false;
            groupCountForm.MinimizeBox = false;
            groupCountForm.BackColor = Color.White;
            // The dialog copies the main form's TopMost setting so that it does not open behind a
            // form that is always on top.
            groupCountForm.TopMost = TopMost;

            // Any failure while loading the icon is swallowed, and the dialog then keeps the
            // default icon.
            try
            {
                string iconPath = Path.Combine(Application.StartupPath, "favicon.ico");
                if (File.Exists(iconPath))
                {
                    groupCountForm.Icon = new Icon(iconPath);
                }
            }
            catch
            {
            }

            Label lblPrompt = new Label();
            lblPrompt.Text = "请输入要创建的分组数量：";
            lblPrompt.Font = CreateFont("微软雅黑", 11f, FontStyle.Regular);
            lblPrompt.Location = new Point(30, 30);
            lblPrompt.Size = new Size(180, 25);
            lblPrompt.ForeColor = Color.FromArgb(52, 58, 64);

            TextBox txtGroupCount = new TextBox();
            txtGroupCount.Font = CreateFont("微软雅黑", 12f, FontStyle.Regular);
            txtGroupCount.Location = new Point(220, 28);
            txtGroupCount.Size = new Size(80, 30);
            // The default "3" is pre-selected so that typing replaces it at once.
            txtGroupCount.Text = "3";
            txtGroupCount.TextAlign = HorizontalAlignment.Center;
            txtGroupCount.SelectAll();

            Label lblHint = new Label();
            lblHint.Text = "建议：2-20个分组，过多分组可能影响显示效果";
            lblHint.Font = CreateFont("微软雅黑", 9f, FontStyle.Regular);
            lblHint.Location = new Point(30, 65);
            lblHint.Size = new Size(280, 20);
            lblHint.ForeColor = Color.FromArgb(108, 117, 125);

            Button btnOK = new Button();
            btnOK.Text = "确定";
            btnOK.Size = new Size(BUTTON_WIDTH_MEDIUM, BUTTON_HEIGHT);
            btnOK.Location = new Point(120, 100);
            btnOK.BackColor = Color.FromArgb(40, 167, 69);
            btnOK.ForeColor = Color.White;
            btnOK.FlatStyle = FlatStyle.Flat;
            btnOK.FlatAppearance.BorderSize = 0;
            btnOK.Font = CreateFont("微软雅黑", FONT_SIZE_NORMAL, FontStyle.Regular);
            btnOK.Cursor = Cursors.Hand;

            Button btnCancel = new Button();
            btnCancel.Text = "取消";
            btnCancel.Size = new Size(BUTTON_WIDTH_MEDIUM, BUTTON_HEIGHT);
            btnCancel.Location = new Point(210, 100);
            btnCancel.BackColor = Color.FromArgb(108, 117, 125);
            btnCancel.ForeColor = Color.White;
            btnCancel.FlatStyle = FlatStyle.Flat;
            btnCancel.FlatAppearance.BorderSize = 0;
            btnCancel.Font = CreateFont("微软雅黑", FONT_SIZE_NORMAL, FontStyle.Regular);
            btnCancel.Cursor = Cursors.Hand;

            // The click handlers capture this local. It stays 0 unless a valid number is
            // confirmed, so closing the window any other way returns 0.
            int result = 0;

            btnOK.Click += (s, e) =>
            {
                // int.TryParse uses its default integer style, so surrounding spaces and a leading
                // sign are accepted. For example, " 7 " returns 7, while "0", "51" and "abc" show
                // the warning.
                if (int.TryParse(txtGroupCount.Text, out int count) && count > 0 && count <= 50)
                {
                    result = count;
                    // The dialog closes only on valid input. Invalid input leaves it open with the
                    // text selected for another try.
                    groupCountForm.Close();
                }
                else
                {
                    MessageBox.Show("请输入1-50之间的有效数字！", "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    txtGroupCount.SelectAll();
                    txtGroupCount.Focus();
                }
            };

            // Cancel sets result back to 0 before closing.
            btnCancel.Click += (s, e) =>
            {
                result = 0;
                groupCountForm.Close();
            };

            // Enter in the text box goes to the OK handler, so the same validation runs as for a
            // click.
            txtGroupCount.KeyDown += (s, e) =>
            {
                if (e.KeyCode == Keys.Enter)
                {
                    btnOK.PerformClick();
                }
            };

            groupCountForm.Controls.AddRange(new Control[] { lblPrompt, txtGroupCount, lblHint, btnOK, btnCancel });
            groupCountForm.AcceptButton = btnOK;
            groupCountForm.CancelButton = btnCancel;
            // ShowDialog blocks until one of the handlers, Escape or the window's close box closes
            // the form. Only then is the captured result read.
            groupCountForm.ShowDialog(this);

            return result;
        }

        /// <summary>
        /// Builds a vertical filter panel for the given score tab. A mode box chooses between a
        /// single date and a date range, and any change re-runs ApplyScoreTimeFilter with all three
        /// dates and the mode index (0 for a single date, 1 for a range).
        /// </summary>
        private Panel CreateScoreTimeFilterPanel(TabPage scoreTabPage)
        {
            Panel panel = new Panel();
            panel.BackColor = Color.Transparent;

            // y is the top of the next row. Traced through: title at 10, mode row at 35,
            // single-date row at 85, range block at 135, and the reset button at 250.
            int y = 10;
            int rowSpacing = 25;

            Label titleLabel = new Label();
            titleLabel.Text = "时间筛选";
            titleLabel.Font = CreateFont("微软雅黑", FONT_SIZE_NORMAL, FontStyle.Bold);
            titleLabel.ForeColor = Color.FromArgb(52, 58, 64);
            titleLabel.Location = new Point(5, y);
            titleLabel.Size = new Size(180, 20);
            panel.Controls.Add(titleLabel);
            y += rowSpacing;

            Label modeLabel = new Label();
            modeLabel.Text = "筛选模式:";
            modeLabel.Font = CreateFont("微软雅黑", 9f, FontStyle.Regular);
            modeLabel.ForeColor = Color.FromArgb(73, 80, 87);
            modeLabel.Location = new Point(5, y);
            modeLabel.Size = new Size(70, 20);
            panel.Controls.Add(modeLabel);

            ComboBox cmbMode = new ComboBox();
            cmbMode.Font = new Font("微软雅黑", 9f, FontStyle.Regular);
            cmbMode.DropDownStyle = ComboBoxStyle.DropDownList;
            // Index 0 means a single date and index 1 means a range. The handlers below pass this
            // index on unchanged.
            cmbMode.Items.AddRange(new object[] { "单日", "时间段" });
            cmbMode.SelectedIndex = 0;
            cmbMode.Location = new Point(5, y + 20);
            cmbMode.Size = new Size(180, 25);
            panel.Controls.Add(cmbMode);
            y += rowSpacing + 25;

            Label singleDateLabel = new Label();
            singleDateLabel.Text = "选择日期:";
            singleDateLabel.Font = CreateFont("微软雅黑", 9f, FontStyle.Regular);
            singleDateLabel.ForeColor = Color.FromArgb(73, 80, 87);
            singleDateLabel.Location = new Point(5, y);
            singleDateLabel.Size = new Size(70, 20);
            panel.Controls.Add(singleDateLabel);

            DateTimePicker dtpSingleDate = new DateTimePicker();
            dtpSingleDate.Font = new Font("微软雅黑", 9f, FontStyle.Regular);
            dtpSingleDate.Format = DateTimePickerFormat.Short;
            dtpSingleDate.Value = DateTime.Now;
            dtpSingleDate.Location = new Point(5, y + 20);
            dtpSingleDate.Size = new Size(180, 25);
            panel.Controls.Add(dtpSingleDate);
            // The range controls start below the single-date row rather than in its place, and
            // they are hidden until range mode is chosen.
            y += rowSpacing + 25;

            Label rangeLabel = new Label();
            rangeLabel.Text = "时间段:";
            rangeLabel.Font = new Font("微软雅黑", 9f, FontStyle.Regular);
            rangeLabel.ForeColor = Color.FromArgb(73, 80, 87);
            rangeLabel.Location = new Point(5, y);
            rangeLabel.Size = new Size(70, 20);
            rangeLabel.Visible = false;
            panel.Controls.Add(rangeLabel);

            Label startLabel = new Label();
            startLabel.Text = "开始日期:";
            startLabel.Font = new Font("微软雅黑", 8f, FontStyle.Regular);
            startLabel.ForeColor = Color.FromArgb(73, 80, 87);
            startLabel.Location = new Point(5, y + 20);
            startLabel.Size = new Size(60, 20);
            startLabel.Visible = false;
            panel.Controls.Add(startLabel);

            DateTimePicker dtpStartDate = new DateTimePicker();
            dtpStartDate.Font = new Font("微软雅黑", 8f, FontStyle.Regular);
            dtpStartDate.Format = DateTimePickerFormat.Short;
            // The range defaults to the last seven days, ending now.
            dtpStartDate.Value = DateTime.Now.AddDays(-7);
            dtpStartDate.Location = new Point(5, y + 40);
            dtpStartDate.Size = new Size(180, 22);
            dtpStartDate.Visible = false;
            panel.Controls.Add(dtpStartDate);

            Label endLabel = new Label();
            endLabel.Text = "结束日期:";
            endLabel.Font = new Font("微软雅黑", 8f, FontStyle.Regular);
            endLabel.ForeColor = Color.FromArgb(73, 80, 87);
            endLabel.Location = new Point(5, y + 65);
            endLabel.Size = new Size(60, 20);
            endLabel.Visible = false;
            panel.Controls.Add(endLabel);

            DateTimePicker dtpEndDate = new DateTimePicker();
            dtpEndDate.Font = new Font("微软雅黑", 8f, FontStyle.Regular);
            dtpEndDate.Format = DateTimePickerFormat.Short;
            dtpEndDate.Value = DateTime.Now;
            dtpEndDate.Location = new Point(5, y + 85);
            dtpEndDate.Size = new Size(180, 22);
            dtpEndDate.Visible = false;
            panel.Controls.Add(dtpEndDate);
            // The range block covers y to y+107 (the end picker sits at y+85 and is 22 tall), so
            // the reset button starts below it.
            y += rowSpacing + 90;

            // 切换单日/时间段时显示对应控件
            cmbMode.SelectedIndexChanged += (s, e) =>
            {
                bool isRange = cmbMode.SelectedIndex == 1;
                singleDateLabel.Visible = !isRange;
                dtpSingleDate.Visible = !isRange;
                rangeLabel.Visible = isRange;
                startLabel.Visible = isRange;
                dtpStartDate.Visible = isRange;
                endLabel.Visible = isRange;
                dtpEndDate.Visible = isRange;
            };

            // These handlers are attached after the initial values are set, so building the panel
            // does not trigger filtering.
            dtpSingleDate.ValueChanged += (s, e) =>
                ApplyScoreTimeFilter(scoreTabPage, cmbMode.SelectedIndex, dtpSingleDate.Value, dtpStartDate.Value, dtpEndDate.Value);
            dtpStartDate.ValueChanged += (s, e) =>
                ApplyScoreTimeFilter(scoreTabPage, cmbMode.SelectedIndex, dtpSingleDate.Value, dtpStartDate.Value, dtpEndDate.Value);
            dtpEndDate.ValueChanged += (s, e) =>
                ApplyScoreTimeFilter(scoreTabPage, cmbMode.SelectedIndex, dtpSingleDate.Value, dtpStartDate.Value, dtpEndDate.Value);
            // This second handler on the same event was attached after the visibility handler, so
            // it runs after the controls have switched.
            cmbMode.SelectedIndexChanged += (s, e) =>
                ApplyScoreTimeFilter(scoreTabPage, cmbMode.SelectedIndex, dtpSingleDate.Value, dtpStartDate.Value, dtpEndDate.Value);

            Button btnReset = new Button();
            btnReset.Text = "重置筛选";
            btnReset.Font = new Font("微软雅黑", 9f, FontStyle.Regular);
            btnReset.BackColor = Color.FromArgb(108, 117, 125);
            btnReset.ForeColor = Color.White;
            btnReset.FlatStyle = FlatStyle.Flat;
            btnReset.FlatAppearance.BorderSize = 0;
            btnReset.Location = new Point(5, y);
            btnReset.Size = new Size(180, BUTTON_HEIGHT);
            btnReset.Cursor = Cursors.Hand;
            panel.Controls.Add(btnReset);

            // The controls are reset first. That raises their change handlers whenever a value
            // differs, which filters again, so ResetScoreTimeFilter runs last and leaves the table
            // unfiltered.
            btnReset.Click += (s, e) =>
            {
                cmbMode.SelectedIndex = 0;
                dtpSingleDate.Value = DateTime.Now;
                dtpStartDate.Value = DateTime.Now.AddDays(-7);
                dtpEndDate.Value = DateTime.Now;
                ResetScoreTimeFilter(scoreTabPage);
            };

            return panel;
        }

        /// <summary>
        /// Builds the one-row version of the date filter, plus the sort selector, for the given
        /// score tab. All controls sit at the same y, and x moves right after each one.
        /// </summary>
        private Panel CreateScoreTopControlPanel(TabPage scoreTabPage)
        {
            Panel panel = new Panel();
            panel.BackColor = Color.Transparent;

            // Traced x positions: mode label at 10, mode box at 95, date label at 185, single
            // picker at 260, start picker at 390, "至" at 515, end picker at 540, reset at 670,
            // sort label at 760 and sort box at 805.
            int x = 10;
            int y = 10;

            Label modeLabel = new Label();
            modeLabel.Text = "模式:";
            modeLabel.Font = new Font("微软雅黑", 9f, FontStyle.Regular);
            modeLabel.ForeColor = Color.FromArgb(73, 80, 87);
            modeLabel.Location = new Point(x, y);
            modeLabel.Size = new Size(80, 25);
            modeLabel.TextAlign = ContentAlignment.MiddleLeft;
            panel.Controls.Add(modeLabel);
            x += 85;

            ComboBox cmbMode = new ComboBox();
            cmbMode.Font = new Font("微软雅黑", 9f, FontStyle.Regular);
            cmbMode.DropDownStyle = ComboBoxStyle.DropDownList;
            cmbMode.Items.AddRange(new object[] { "单日", "时间段" });
            cmbMode.SelectedIndex = 0;
            cmbMode.Location = new Point(x, y);
            cmbMode.Size = new Size(80, 25);
            panel.Controls.Add(cmbMode);
            x += 90;

            Label dateLabel = new Label();
            dateLabel.Text = "选择日期:";
            dateLabel.Font = new Font("微软雅黑", 9f, FontStyle.Regular);
            dateLabel.ForeColor = Color.FromArgb(73, 80, 87);
            dateLabel.Location = new Point(x, y);
            dateLabel.Size = new Size(70, 25);
            dateLabel.TextAlign = ContentAlignment.MiddleLeft;
            panel.Controls.Add(dateLabel);
            x += 75;

            DateTimePicker dtpSingleDate = new DateTimePicker();
            dtpSingleDate.Font = new Font("微软雅黑", 9f, FontStyle.Regular);
            dtpSingleDate.Format = DateTimePickerFormat.Short;
            dtpSingleDate.Value = DateTime.Now;
            dtpSingleDate.Location = new Point(x, y);
            dtpSingleDate.Size = new Size(120, 25);
            panel.Controls.Add(dtpSingleDate);
            x += 130;

            DateTimePicker dtpStartDate = new DateTimePicker();
            dtpStartDate.Font = new Font("微软雅黑", 9f, FontStyle.Regular);
            dtpStartDate.Format = DateTimePickerFormat.Short;
            dtpStartDate.Value = DateTime.Now.AddDays(-7);
            dtpStartDate.Location = new Point(x, y);
            dtpStartDate.Size = new Size(120, 25);
            dtpStartDate.Visible = false;
            panel.Controls.Add(dtpStartDate);

            Label toLabel = new Label();
            toLabel.Text = "至";
            toLabel.Font = new Font("微软雅黑", 9f, FontStyle.Regular);
            toLabel.ForeColor = Color.FromArgb(73, 80, 87);
            toLabel.Location = new Point(x + 125, y);
            toLabel.Size = new Size(20, 25);
            toLabel.TextAlign = ContentAlignment.MiddleCenter;
            toLabel.Visible = false;
            panel.Controls.Add(toLabel);

            DateTimePicker dtpEndDate = new DateTimePicker();
            dtpEndDate.Font = new Font("微软雅黑", 9f, FontStyle.Regular);
            dtpEndDate.Format = DateTimePickerFormat.Short;
            dtpEndDate.Value = DateTime.Now;
            dtpEndDate.Location = new Point(x + 150, y);
            dtpEndDate.Size = new Size(120, 25);
            dtpEndDate.Visible = false;
            panel.Controls.Add(dtpEndDate);
            // This jumps past the start picker, the "至" label and the end picker (390 + 280 =
            // 670), so the reset button comes after the whole range group.
            x += 280;

            // As in the vertical panel, these are attached after the defaults are set. Each one
            // passes the mode index and all three dates, whichever mode is active.
            dtpSingleDate.ValueChanged += (s, e) =>
                ApplyScoreTimeFilter(scoreTabPage, cmbMode.SelectedIndex, dtpSingleDate.Value, dtpStartDate.Value, dtpEndDate.Value);
            dtpStartDate.ValueChanged += (s, e) =>
                ApplyScoreTimeFilter(scoreTabPage, cmbMode.SelectedIndex, dtpSingleDate.Value, dtpStartDate.Value, dtpEndDate.Value);
            dtpEndDate.ValueChanged += (s, e) =>
                ApplyScoreTimeFilter(scoreTabPage, cmbMode.SelectedIndex, dtpSingleDate.Value, dtpStartDate.Value, dtpEndDate.Value);

            Button btnReset = new Button();
            btnReset.Text = "重置筛选";
            btnReset.Font = new Font("微软雅黑", 9f, FontStyle.Regular);
            btnReset.BackColor = Color.FromArgb(108, 117, 125);
            btnReset.ForeColor = Color.White;
            btnReset.FlatStyle = FlatStyle.Flat;
            btnReset.FlatAppearance.BorderSize = 0;
            btnReset.Location = new Point(x, y);
            btnReset.Size = new Size(BUTTON_WIDTH_MEDIUM, BUTTON_HEIGHT);
            btnReset.Cursor = Cursors.Hand;
            panel.Controls.Add(btnReset);
            x += 90;

            Label sortLabel = new Label();
            sortLabel.Text = "排序:";
            sortLabel.Font = new Font("微软雅黑", 9f, FontStyle.Regular);
            sortLabel.ForeColor = Color.FromArgb(73, 80, 87);
            sortLabel.Location = new Point(x, y + 3);
            sortLabel.Size = new Size(40, 25);
            sortLabel.TextAlign = ContentAlignment.MiddleLeft;
            panel.Controls.Add(sortLabel);
            x += 45;

            ComboBox cmbSortMode = new ComboBox();
            cmbSortMode.Font = new Font("微软雅黑", 9f, FontStyle.Regular);
            cmbSortMode.DropDownStyle = ComboBoxStyle.DropDownList;
            cmbSortMode.DrawMode = DrawMode.OwnerDrawFixed;
            cmbSortMode.Items.AddRange(new object[] { "得分排序", "名字排序" });
            // The items must stay in the same order as the SortMode values, because the index and
            // the enum are converted into each other by cast. The index is set before
            // SelectedIndexChanged is attached, so no refresh or save happens while the panel is
            // built.
            cmbSortMode.SelectedIndex = (int)currentSortMode;
            cmbSortMode.Location = new Point(x, y);
            cmbSortMode.Size = new Size(90, 25);

            // 下拉项居中绘制
            cmbSortMode.DrawItem += (s, e) =>
            {
                // e.Index is negative when there is no item to draw, so nothing is painted in that
                // case.
                if (e.Index < 0) return;
                e.DrawBackground();
                string itemText = cmbSortMode.Items[e.Index].ToString();
                using (Brush brush = new SolidBrush(e.ForeColor))
                {
                    // Centring on both axes inside e.Bounds places the text in the middle of each
                    // drop-down row and of the closed box.
                    using StringFormat format = new StringFormat();
                    format.Alignment = StringAlignment.Center;
                    format.LineAlignment = StringAlignment.Center;
                    e.Graphics.DrawString(itemText, e.Font, brush, e.Bounds, format);
                }
                e.DrawFocusRectangle();
            };
            panel.Controls.Add(cmbSortMode);

            cmbSortMode.SelectedIndexChanged += (s, e) =>
            {
                // The shared sort mode is updated first, so that RefreshScoreGrid and
                // SaveUserConfig both see the new value.
                currentSortMode = (SortMode)cmbSortMode.SelectedIndex;
                RefreshScoreGrid(scoreTabPage);
                SaveUserConfig(null, null);
            };

            // 切换单日/时间段时显示对应控件
            cmbMode.SelectedIndexChanged += (s, e) =>
            {
                bool isRange = cmbMode.SelectedIndex == 1;
                // In range mode this one label is reused as the start-date caption, so no separate
                // start label is needed in this layout.
                dateLabel.Text = isRange ? "开始日期:" : "选择日期:";
                dtpSingleDate.Visible = !isRange;
                dtpStartDate.Visible = isRange;
                toLabel.Visible = isRange;
                dtpEndDate.Visible = isRange;
            };
            // This handler is attached after the visibility handler, so the controls switch before
            // the filter is applied.
            cmbMode.SelectedIndexChanged += (s, e) =>
                ApplyScoreTimeFilter(scoreTabPage, cmbMode.SelectedIndex, dtpSingleDate.Value, dtpStartDate.Value, dtpEndDate.Value);

            // Same order as in the vertical panel: the controls go back to the single-date mode and
            // the seven-day range, then the filter is reset last.
            btnReset.Click += (s, e) =>
            {
                cmbMode.SelectedIndex = 0;
                dtpSingleDate.Value = DateTime.Now;
                dtpStartDate.Value = DateTime.Now.AddDays(-7);
                dtpEndDate.Value = DateTime.Now;
                ResetScoreTimeFilter(scoreTabPage);
            };

            return panel;
        }
    }
}
