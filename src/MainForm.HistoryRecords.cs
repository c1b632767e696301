/*
 * Builds and shows a modal dialog that merges one student's score-consume, score-change and
 * attendance records into a single list, newest first, marking each row as valid, already
 * reversed, or itself a reversal. The refreshList lambda rebuilds the rows from the three shared
 * record collections and works out which originals were reversed from the RelatedId of their undo
 * records. Selecting a row enables the undo button only when the main window's filter is active in
 * single-day mode and the record is an original that has not been undone. The click handler checks
 * these again and may ask for a password. It then corrects the stored daily scores or attendance
 * counts, appends an undo record, and refreshes both the main grid and this list.
 */
using OfficeOpenXml;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace RandomNamePicker
{
    public partial class MainForm
    {
        /// <summary>
        /// The dialog and all its controls and lambdas are created fresh on each call and close
        /// over studentName and the shared record lists, so no dialog state outlives one showing.
        /// </summary>
        private void ShowScoreAttendanceRecordsForm(string studentName)
        {
            if (string.IsNullOrEmpty(studentName)) return;
            using var recordsForm = new Form
            {
                Text = studentName + " 分数出勤记录",
                Size = new Size(520, 420),
                StartPosition = FormStartPosition.CenterParent,
                FormBorderStyle = FormBorderStyle.FixedDialog,
                MaximizeBox = false,
                MinimizeBox = false,
                ShowInTaskbar = false,
                BackColor = Color.White
            };
            // Loading the icon is best effort: if the file is missing it is skipped, and any
            // exception while reading it is swallowed, so the dialog still opens with the default
            // icon.
            try
            {
                string iconPath = Path.Combine(Application.StartupPath, "favicon.ico");
                if (File.Exists(iconPath)) recordsForm.Icon = new Icon(iconPath);
            }
            catch { }

            // OwnerDraw makes the three Draw handlers below do all painting, and MultiSelect off
            // means SelectedItems[0] is always the whole selection.
            var listView = new ListView
            {
                View = View.Details,
                FullRowSelect = true,
                GridLines = true,
                MultiSelect = false,
                OwnerDraw = true,
                Font = CreateFont("微软雅黑", 9f, FontStyle.Regular),
                Location = new Point(15, 15),
                Size = new Size(480, 300),
            };
            listView.Columns.Add("时间", 170);
            listView.Columns.Add("记录", 190);
            listView.Columns.Add("状态", 90);
            listView.Columns[0].TextAlign = HorizontalAlignment.Center;
            listView.Columns[1].TextAlign = HorizontalAlignment.Center;
            listView.Columns[2].TextAlign = HorizontalAlignment.Center;

            // Splits the client width about 36/40/rest across the columns; for example, a width of
            // 480 gives time 173, record 192 and status 115. If status would fall below 60, it is
            // raised to that, record shrinks but not below 80, and time takes what is left but not
            // less than 60.
            Action updateColumnWidths = () =>
            {
                if (listView.Columns.Count < 3) return;
                int totalWidth = listView.ClientSize.Width;
                // A zero or negative client width, as can happen before layout, is skipped rather
                // than producing negative column widths.
                if (totalWidth <= 0) return;
                int timeWidth = (int)Math.Round(totalWidth * 0.36);
                int recordWidth = (int)Math.Round(totalWidth * 0.4);
                int statusWidth = totalWidth - timeWidth - recordWidth;
                if (statusWidth < 60)
                {
                    statusWidth = 60;
                    recordWidth = Math.Max(80, totalWidth - timeWidth - statusWidth);
                    if (recordWidth + timeWidth + statusWidth != totalWidth)
                    {
                        timeWidth = Math.Max(60, totalWidth - recordWidth - statusWidth);
                    }
                }
                listView.Columns[0].Width = timeWidth;
                listView.Columns[1].Width = recordWidth;
                // The last column always takes whatever the first two leave, so in the normal case
                // the three widths add up exactly to the client width.
                listView.Columns[2].Width = totalWidth - timeWidth - recordWidth;
            };
            // The split is reapplied on every resize and is also called once directly before the
            // dialog is shown.
            listView.SizeChanged += (s, e) => updateColumnWidths();
            listView.DrawColumnHeader += (s, e) =>
            {
                e.DrawBackground();
                TextRenderer.DrawText(e.Graphics, e.Header.Text, e.Font, e.Bounds, e.ForeColor,
                    TextFormatFlags.EndEllipsis | TextFormatFlags.HorizontalCenter | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
            };
            // In Details view rows are left entirely to DrawSubItem; the default drawing is
            // requested only for other views.
            listView.DrawItem += (s, e) =>
            {
                if (listView.View != View.Details) e.DrawDefault = true;
            };
            listView.DrawSubItem += (s, e) =>
            {
                // Selected rows get a fixed blue fill with black text, which hides the red used
                // for reversed entries. Unselected sub-items fall back to the item's colours,
                // which is where refreshList sets red or black.
                bool selected = (e.ItemState & ListViewItemStates.Selected) != 0;
                var backColor = selected ? Color.FromArgb(0, 120, 215) : (e.SubItem.BackColor.IsEmpty ? e.Item.BackColor : e.SubItem.BackColor);
                using (var brush = new SolidBrush(backColor)) e.Graphics.FillRectangle(brush, e.Bounds);
                var fore = selected ? Color.Black : (e.SubItem.ForeColor.IsEmpty ? e.Item.ForeColor : e.SubItem.ForeColor);
                TextRenderer.DrawText(e.Graphics, e.SubItem.Text, e.SubItem.Font ?? listView.Font, e.Bounds, fore,
                    TextFormatFlags.EndEllipsis | TextFormatFlags.HorizontalCenter | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
            };

            // The undo button is blue when enabled and grey when disabled, switched through
            // EnabledChanged. When the button is disabled, the Paint handler redraws its text in
            // white over the greyed text the button would otherwise show.
            var undoEnabledColor = Color.FromArgb(0, 123, 255);
            var undoDisabledColor = Color.FromArgb(108, 117, 125);
            var btnUndo = new Button
            {
                Text = "撤销选中",
                Font = CreateFont("微软雅黑", 9f, FontStyle.Regular),
                BackColor = undoEnabledColor,
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                FlatAppearance = { BorderSize = 0 },
                UseVisualStyleBackColor = false,
                Location = new Point(120, 330),
                Size = new Size(90, BUTTON_HEIGHT),
                Enabled = false
            };
            Action updateUndoStyle = () =>
            {
                btnUndo.BackColor = btnUndo.Enabled ? undoEnabledColor : undoDisabledColor;
                btnUndo.ForeColor = Color.White;
            };
            btnUndo.EnabledChanged += (s, e) => updateUndoStyle();
            btnUndo.Paint += (s, e) =>
            {
                if (!btnUndo.Enabled)
                {
                    TextRenderer.DrawText(e.Graphics, btnUndo.Text, btnUndo.Font, btnUndo.ClientRectangle, Color.White,
                        TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine);
                }
            };
            // The button starts disabled and EnabledChanged has not fired yet, so the grey colour
            // is applied here once.
            updateUndoStyle();

            var btnCloseRecord = new Button
            {
                Text = "关闭",
                Font = CreateFont("微软雅黑", 9f, FontStyle.Regular),
                BackColor = undoDisabledColor,
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                FlatAppearance = { BorderSize = 0 },
                Location = new Point(280, 330),
                Size = new Size(90, BUTTON_HEIGHT)
            };

            // Rebuilding clears the selection, so undo is disabled until a row is selected again.
            Action refreshList = () =>
            {
                listView.Items.Clear();
                btnUndo.Enabled = false;
                // These sets hold the Ids targeted by undo records of each kind, taken from all
                // students. An original row whose Id is in its set shows 已撤销 in red, and the set
                // lookup avoids rescanning the records for every row.
                var consumeUndoTargets = new HashSet<string>(scoreConsumeRecords.Where(record => record.Action == ScoreConsumeAction.Undo && !string.IsNullOrEmpty(record.RelatedId)).Select(record => record.RelatedId));
                var scoreChangeUndoTargets = new HashSet<string>(scoreChangeRecords.Where(record => record.Action == ScoreChangeAction.Undo && !string.IsNullOrEmpty(record.RelatedId)).Select(record => record.RelatedId));
                var attendanceUndoTargets = new HashSet<string>(attendanceChangeRecords.Where(record => record.Action == AttendanceRecordAction.Undo && !string.IsNullOrEmpty(record.RelatedId)).Select(record => record.RelatedId));
                var entries = new List<Tuple<DateTime, ListViewItem>>();
                foreach (var record in scoreConsumeRecords.Where(record => record.StudentName == studentName))
                {
                    // The amount is shown as an absolute value, so the wording comes only from the
                    // Consume or Undo action and not from the sign stored in ScoreDelta.
                    var delta = Math.Abs(record.ScoreDelta);
                    string text = record.Action == ScoreConsumeAction.Consume ? string.Format("消耗{0}{1}", delta, scoreUnit) : string.Format("撤销消耗{0}{1}", delta, scoreUnit);
                    // Consume rows are either valid or reversed; a row with any other action is
                    // shown as a reversal entry.
                    string status = record.Action == ScoreConsumeAction.Consume ? consumeUndoTargets.Contains(record.Id) ? "已撤销" : "有效" : "撤销记录";
                    var item = new ListViewItem(record.Timestamp.ToString("yyyy年M月d日 HH:mm"));
                    item.SubItems.Add(text);
                    item.SubItems.Add(status);
                    // The tag keeps the record kind and Id so the selection and click handlers can
                    // look the record up again in the matching list.
                    item.Tag = new StudentRecordKey { Kind = StudentRecordKind.ScoreConsume, Id = record.Id };
                    bool showInRed = record.Action == ScoreConsumeAction.Undo || consumeUndoTargets.Contains(record.Id);
                    item.ForeColor = showInRed ? Color.Red : Color.Black;
                    entries.Add(Tuple.Create(record.Timestamp, item));
                }
                foreach (var record in scoreChangeRecords.Where(record => record.StudentName == studentName))
                {
                    // A zero delta is worded as an addition; the sign of ScoreDelta chooses
                    // between adding and deducting, and its magnitude is shown.
                    string baseText = record.ScoreDelta >= 0 ? string.Format("加分{0}{1}", System.Math.Abs(record.ScoreDelta), scoreUnit) : string.Format("减分{0}{1}", System.Math.Abs(record.ScoreDelta), scoreUnit);
                    string text = record.Action == ScoreChangeAction.Undo ? "撤销" + baseText : baseText;
                    string status = record.Action == ScoreChangeAction.Undo ? "撤销记录" : scoreChangeUndoTargets.Contains(record.Id) ? "已撤销" : "有效";
                    var item = new ListViewItem(record.Timestamp.ToString("yyyy年M月d日 HH:mm"));
                    item.SubItems.Add(text);
                    item.SubItems.Add(status);
                    item.Tag = new StudentRecordKey { Kind = StudentRecordKind.ScoreChange, Id = record.Id };
                    bool showInRed = record.Action == ScoreChangeAction.Undo || scoreChangeUndoTargets.Contains(record.Id);
                    item.ForeColor = showInRed ? Color.Red : Color.Black;
                    entries.Add(Tuple.Create(record.Timestamp, item));
                }
                foreach (var record in attendanceChangeRecords.Where(record => record.StudentName == studentName))
                {
                    string deltaText = string.Empty;
                    if (record.ScoreDelta != 0)
                    {
                        // On undo rows the stored delta is negated for display, so an undo record
                        // holding 2 reads (-2). Positive values get an explicit plus sign, and a
                        // zero delta leaves out the bracket entirely.
                        int displayDelta = record.Action == AttendanceRecordAction.Undo ? -record.ScoreDelta : record.ScoreDelta;
                        deltaText = displayDelta > 0 ? string.Format("（+{0}{1}）", displayDelta, scoreUnit) : string.Format("（{0}{1}）", displayDelta, scoreUnit);
                    }
                    string text = record.Action == AttendanceRecordAction.Undo ? "撤销出勤" + record.AttendanceType + deltaText : "出勤" + record.AttendanceType + deltaText;
                    string status = record.Action == AttendanceRecordAction.Undo ? "撤销记录" : attendanceUndoTargets.Contains(record.Id) ? "已撤销" : "有效";
                    var item = new ListViewItem(record.Timestamp.ToString("yyyy年M月d日 HH:mm"));
                    item.SubItems.Add(text);
                    item.SubItems.Add(status);
                    item.Tag = new StudentRecordKey { Kind = StudentRecordKind.Attendance, Id = record.Id };
                    bool showInRed = record.Action == AttendanceRecordAction.Undo || attendanceUndoTargets.Contains(record.Id);
                    item.ForeColor = showInRed ? Color.Red : Color.Black;
                    entries.Add(Tuple.Create(record.Timestamp, item));
                }
                // LINQ's OrderByDescending is a stable sort. Rows with equal timestamps therefore
                // keep their insertion order: consumes first, then score changes, then attendance.
                foreach (var entry in entries.OrderByDescending(entry => entry.Item1)) listView.Items.Add(entry.Item2);
            };

            // Undo is enabled only for one selected, tagged row in single-day filter mode whose
            // record still exists, is an original action, and is not reported undone by the
            // matching IsXxxRecordUndone helper.
            listView.SelectedIndexChanged += (s, e) =>
            {
                if (listView.SelectedItems.Count == 0) { btnUndo.Enabled = false; return; }
                bool canUndo = currentFilter.IsActive && currentFilter.Mode == FilterMode.SingleDay;
                if (!canUndo) { btnUndo.Enabled = false; return; }
                var tag = listView.SelectedItems[0].Tag as StudentRecordKey;
                if (tag == null) { btnUndo.Enabled = false; return; }
                bool allow = false;
                switch (tag.Kind)
                {
                    case StudentRecordKind.ScoreConsume:
                        var consumeRecord = scoreConsumeRecords.FirstOrDefault(r => r.Id == tag.Id);
                        allow = consumeRecord != null && consumeRecord.Action == ScoreConsumeAction.Consume && !IsConsumeRecordUndone(consumeRecord.Id);
                        break;
                    case StudentRecordKind.ScoreChange:
                        var scoreChange = scoreChangeRecords.FirstOrDefault(r => r.Id == tag.Id);
                        allow = scoreChange != null && scoreChange.Action == ScoreChangeAction.Change && !IsScoreChangeRecordUndone(scoreChange.Id);
                        break;
                    case StudentRecordKind.Attendance:
                        var attendance = attendanceChangeRecords.FirstOrDefault(r => r.Id == tag.Id);
                        allow = attendance != null && attendance.Action == AttendanceRecordAction.Change && !IsAttendanceRecordUndone(attendance.Id);
                        break;
                }
                btnUndo.Enabled = allow;
            };

            // The click handler repeats the selection checks and explains each refusal. The
            // password is asked for only after those checks pass, so records that cannot be undone
            // never prompt for it.
            btnUndo.Click += (s, e) =>
            {
                if (listView.SelectedItems.Count == 0) return;
                bool canUndo = currentFilter.IsActive && currentFilter.Mode == FilterMode.SingleDay;
                if (!canUndo) { MessageBox.Show("撤销操作仅在单日模式下可用。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
                var tag = listView.SelectedItems[0].Tag as StudentRecordKey;
                if (tag == null) return;
                switch (tag.Kind)
                {
                    case StudentRecordKind.ScoreConsume:
                    {
                        var record = scoreConsumeRecords.FirstOrDefault(r => r.Id == tag.Id);
                        if (record == null) return;
                        if (record.Action != ScoreConsumeAction.Consume) { MessageBox.Show("只能撤销消耗记录。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
                        if (IsConsumeRecordUndone(record.Id)) { MessageBox.Show("该记录已撤销。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
                        if (passwordEnabled && !ShowSimplePasswordDialog("撤销分数消耗", "请输入密码以撤销记录：")) return;
                        // The consume branch changes no score dictionaries itself; it only appends
                        // the undo record and refreshes.
                        AddScoreConsumeUndoRecord(record);
                        RefreshScoreGridWithCurrentFilter();
                        refreshList();
                        break;
                    }
                    case StudentRecordKind.ScoreChange:
                    {
                        var record = scoreChangeRecords.FirstOrDefault(r => r.Id == tag.Id);
                        if (record == null) return;
                        if (record.Action != ScoreChangeAction.Change) { MessageBox.Show("只能撤销得分记录。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
                        if (IsScoreChangeRecordUndone(record.Id)) { MessageBox.Show("该记录已撤销。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
                        if (passwordEnabled && !ShowSimplePasswordDialog("撤销得分记录", "请输入密码以撤销记录：")) return;
                        // A record whose TargetDate was never set is reversed against the date of
                        // its Timestamp.
                        DateTime targetDate = record.TargetDate == default(DateTime) ? record.Timestamp.Date : record.TargetDate.Date;
                        string targetKey = targetDate.ToString("yyyy-MM-dd");
                        string todayKey = DateTime.Now.ToString("yyyy-MM-dd");
                        int deltaToApply = -record.ScoreDelta;
                        // Today's totals live in studentScores and are written through
                        // UpdateTodayScoreData and SaveScoresDataImmediate; other days are edited
                        // in dailyScores. For example, undoing a +3 made today on a score of 5
                        // leaves 2, and a missing student starts from 0.
                        if (targetKey == todayKey)
                        {
                            int currentScore = studentScores.ContainsKey(record.StudentName) ? studentScores[record.StudentName] : 0;
                            int newScore = currentScore + deltaToApply;
                            studentScores[record.StudentName] = newScore;
                            UpdateTodayScoreData(record.StudentName, newScore);
                            SaveScoresDataImmediate();
                        }
                        else
                        {
                            if (!dailyScores.ContainsKey(targetKey)) dailyScores[targetKey] = new Dictionary<string, int>();
                            int currentScore = dailyScores[targetKey].ContainsKey(record.StudentName) ? dailyScores[targetKey][record.StudentName] : 0;
                            int newScore = currentScore + deltaToApply;
                            // Undoing +3 on a past day that holds exactly 3 removes the student's
                            // entry instead of storing zero; the day's dictionary is kept and
                            // saved even if it becomes empty.
                            if (newScore == 0)
                                dailyScores[targetKey].Remove(record.StudentName);
                            else
                                dailyScores[targetKey][record.StudentName] = newScore;
                            SaveDailyScoreData(targetKey, dailyScores[targetKey]);
                        }
                        // The undo record is appended only after the stored scores have been
                        // changed and saved, and both refreshes follow so the main grid and this
                        // list show the new state.
                        AddScoreChangeUndoRecord(record);
                        RefreshScoreGridWithCurrentFilter();
                        refreshList();
                        break;
                    }
                    case StudentRecordKind.Attendance:
                    {
                        var record = attendanceChangeRecords.FirstOrDefault(r => r.Id == tag.Id);
                        if (record == null) return;
                        if (record.Action != AttendanceRecordAction.Change) { MessageBox.Show("只能撤销出勤记录。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
                        if (IsAttendanceRecordUndone(record.Id)) { MessageBox.Show("该记录已撤销。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
                        if (passwordEnabled && !ShowSimplePasswordDialog("撤销出勤记录", "请输入密码以撤销记录：")) return;
                        DateTime targetDate = record.TargetDate == default(DateTime) ? record.Timestamp.Date : record.TargetDate.Date;
                        string targetKey = targetDate.ToString("yyyy-MM-dd");
                        // The day, student and attendance type must all exist; otherwise the undo
                        // is refused with nothing changed and no undo record written.
                        if (!dailyAttendance.TryGetValue(targetKey, out var dayAttendance) || !dayAttendance.TryGetValue(record.StudentName, out var studentAttendance) || !studentAttendance.TryGetValue(record.AttendanceType, out int count))
                        { MessageBox.Show("未找到对应出勤记录，无法撤销。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
                        // One occurrence is removed: a count of 2 becomes 1, a count of 1 removes
                        // the type, and a student left with no types is removed from that day.
                        count--;
                        if (count <= 0) studentAttendance.Remove(record.AttendanceType); else studentAttendance[record.AttendanceType] = count;
                        if (studentAttendance.Count == 0) dayAttendance.Remove(record.StudentName);
                        SaveDailyAttendanceData(targetKey);
                        // Any score the attendance had added or removed is reversed for the same
                        // target date through ApplyScoreDeltaForDate.
                        if (record.ScoreDelta != 0) ApplyScoreDeltaForDate(record.StudentName, -record.ScoreDelta, targetDate);
                        AddAttendanceUndoRecord(record);
                        RefreshScoreGridWithCurrentFilter();
                        refreshList();
                        break;
                    }
                }
            };

            btnCloseRecord.Click += (s, e) => recordsForm.Close();

            recordsForm.Controls.Add(listView);
            recordsForm.Controls.Add(btnUndo);
            recordsForm.Controls.Add(btnCloseRecord);
            ApplyRoundedButtons(recordsForm, 8);
            // The first layout and fill happen before showing, so the dialog opens populated with
            // undo disabled.
            updateColumnWidths();
            refreshList();
            // ExitModalScope runs in finally, so the scope is left even if ShowDialog throws. The
            // owner is currentStatsForm when one is set and the main form otherwise.
            EnterModalScope();
            try { recordsForm.ShowDialog(currentStatsForm ?? (IWin32Window)this); }
            finally { ExitModalScope(); }
        }
    }
}
