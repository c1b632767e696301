// The statistics window (得分统计): selection and keys, date filter, sort and views, attendance
// types, consuming points, the record history with undo, reset and export.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using OfficeOpenXml;
using RandomNamePicker;
using Xunit;
using static Dianming.Tests.TestApp;

namespace Dianming.Tests
{
    public class StatsWindowTests
    {
        /// <summary>Runs start; once the form titled title shows, act runs on it (posted, so it may open
        /// further dialogs), then it is closed. Every other form goes to other, or is closed.</summary>
        private static void Drive(Action start, string title, Action<Form> act, Func<Form, bool> other = null)
        {
            // act runs on the UI thread, so an exception it throws is stored here and thrown again
            // after start returns. A 50 ms timer looks over the open forms.
            Exception error = null;
            bool started = false, done = false;
            int ticks = 0;
            using (var timer = new Timer { Interval = 50 })
            {
                timer.Tick += (s, e) =>
                {
                    // The main window and hidden forms are skipped. ToList takes a copy because
                    // closing a form changes OpenForms while the loop runs.
                    foreach (Form f in Application.OpenForms.Cast<Form>().Where(f => !(f is MainForm) && f.Visible).ToList())
                    {
                        if (f.Text == title && !started)
                        {
                            started = true;
                            // act is posted, so it runs inside the dialog's own modal loop after
                            // this tick returns. From then on, the titled form is closed once done
                            // is set, other forms are closed unless other takes them and returns
                            // true, and after 400 form visits any form is closed.
                            f.BeginInvoke(new Action(() => { try { act(f); } catch (Exception x) { error = x; } done = true; }));
                        }
                        else if (ticks++ > 400 || (f.Text == title ? done : other == null || !other(f)))
                            f.Close();
                    }
                };
                // The timer starts before start, since start blocks while its dialog is shown; the
                // using block disposes the timer after that.
                timer.Start();
                start();
            }
            if (error != null) throw error;
            // done proves that act ran, even if it threw nothing.
            Assert.True(done);
        }

        /// <summary>
        /// Each tile is a label in the window's first TableLayoutPanel, and its Tag holds the
        /// student's name.
        /// </summary>
        private static Label Tile(Form f, string name) =>
            All(f).OfType<TableLayoutPanel>().First().Controls.OfType<Label>().First(l => (string)l.Tag == name);

        /// <summary>
        /// The value is the second line of the tile text, for example "1 星".
        /// </summary>
        private static string Value(Form f, string name) => Tile(f, name).Text.Split('\n')[1];

        private static void Click(Form f, string name, Keys held = Keys.None)
        {
            // Mono keeps the held modifiers in its keyboard state table, which ModifierKeys reads.
            var kb = typeof(Form).Assembly.GetType("System.Windows.Forms.XplatUIX11").GetField("Keyboard", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
            // The table is indexed by key code, and 0x80 is the pressed bit. It is set only for
            // the click and cleared in finally, so the key is never left held down.
            var state = (byte[])kb.GetType().GetField("key_state_table", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(kb);
            if (held != Keys.None) state[(int)held] = 0x80;
            try { TestApp.Call(Tile(f, name), "OnClick", EventArgs.Empty); }
            finally { if (held != Keys.None) state[(int)held] = 0; }
        }

        private static void Choose(Form f, string item)
        {
            // The first combo that contains the item is used, so item texts must be unique across
            // the window's combos.
            var combo = All(f).OfType<ComboBox>().First(c => c.Items.Cast<object>().Any(i => i.ToString() == item));
            combo.SelectedItem = combo.Items.Cast<object>().First(i => i.ToString() == item);
        }

        /// <summary>Answers a Mono file dialog with path; a message box gets Yes.</summary>
        private static Func<Form, bool> FileAndYes(Func<string> path) => f =>
        {
            // A file dialog is recognised by its editable file name combo and answered with Save
            // or Open; any other form is answered with Yes. If no such button exists, false is
            // returned and Drive closes the form.
            var name = All(f).OfType<ComboBox>().FirstOrDefault(c => c.DropDownStyle == ComboBoxStyle.DropDown);
            var button = All(f).OfType<Button>().FirstOrDefault(b => name != null ? b.Text == "Save" || b.Text == "Open" : b.Text == "Yes");
            if (button == null) return false;
            // path is called only for a file dialog, so FileAndYes(null) works where only message
            // boxes appear.
            if (name != null) name.Text = path();
            f.BeginInvoke(new Action(button.PerformClick));
            return true;
        };

        private static Dictionary<string, int> Scores(MainForm form) => TestApp.Get<Dictionary<string, int>>(form, "studentScores");

        private static void ShowStats(MainForm form) => TestApp.Call(form, "ShowScoreStatsForm");

        [Fact]
        public void ClicksAndKeysChangeTodaysOrAPastDaysPointsOfTheSelectionAndADateRangeOnlySums()
        {
            var form = TestApp.Start("A", "B", "C", "D", "E");
            try
            {
                Drive(() => ShowStats(form), "统计窗口", f =>
                {
                    Choose(f, "名字排序");                 // A B C / D E
                    TestApp.Press(f, Keys.Right);          // B
                    TestApp.Press(f, Keys.Add);
                    TestApp.Press(f, Keys.Down);           // E
                    TestApp.Press(f, Keys.Subtract);
                    Click(f, "A");
                    Click(f, "C", Keys.ControlKey);
                    Click(f, "E", Keys.ShiftKey);          // C, D, E added
                    // Add scores every selected tile: A, C and D go to 1, and E goes from -1 back
                    // to 0. B is not selected and keeps its point.
                    TestApp.Press(f, Keys.Add);
                    Assert.Equal(new[] { "1 星", "1 星", "1 星", "1 星", "0 星" }, new[] { "A", "B", "C", "D", "E" }.Select(n => Value(f, n)));

                    // Choosing yesterday in the visible picker switches to that day, where A still
                    // has no points.
                    All(f).OfType<DateTimePicker>().First(p => p.Visible).Value = DateTime.Now.AddDays(-1);
                    Assert.Equal("0 星", Value(f, "A"));
                    // The selection is kept, so A, C, D and E each get a point on yesterday. B is
                    // then clicked alone and loses one.
                    TestApp.Press(f, Keys.Add);
                    Click(f, "B");
                    TestApp.Press(f, Keys.Subtract);
                    Assert.Equal("-1 星", Value(f, "B"));

                    Choose(f, "时间段");                   // the last seven days up to today
                    // The range adds both days: A 1+1=2, B 1-1=0, C 2, D 2, E 0+1=1.
                    Assert.Equal(new[] { "2 星", "0 星", "2 星", "2 星", "1 星" }, new[] { "A", "B", "C", "D", "E" }.Select(n => Value(f, n)));
                    TestApp.Press(f, Keys.Add);
                    // In range mode the key changes nothing, so B stays at 0.
                    Assert.Equal("0 星", Value(f, "B"));
                });
                // Today's points are not touched by the changes made on yesterday.
                Assert.Equal(new[] { 1, 1, 1, 1, 0 }, new[] { "A", "B", "C", "D", "E" }.Select(n => Scores(form)[n]));
                var past = TestApp.Get<Dictionary<string, Dictionary<string, int>>>(form, "dailyScores")[Yesterday];
                Assert.Equal(new[] { 1, -1, 1, 1, 1 }, new[] { "A", "B", "C", "D", "E" }.Select(n => past[n]));
                // The past day is saved in DailyData, in a file named after that date.
                Assert.Contains("B=-1", File.ReadAllLines(Path.Combine(TestApp.Dir, "DailyData", Yesterday + "_scores.ini")));
            }
            finally { form.Dispose(); }
        }

        [Fact]
        public void SortAndViewCombosReorderTilesAndShowConsumedRemainingAndAttendanceCounts()
        {
            var form = TestApp.Start("A", "B", "C");
            try
            {
                // C has 3 points and spends 2 of them; A gets one late mark.
                Scores(form)["A"] = 1;
                Scores(form)["C"] = 3;
                TestApp.Call(form, "AddScoreConsumeRecord", "C", 2);
                TestApp.Call(form, "RecordAttendance", "A", DateTime.Now, "迟到");
                Drive(() => ShowStats(form), "统计窗口", f =>
                {
                    Func<string> order = () => string.Concat(All(f).OfType<TableLayoutPanel>().First().Controls.OfType<Label>().Select(l => l.Tag));
                    // By default the tiles are sorted by score, highest first: C 3, A 1, B 0.
                    Assert.Equal("CAB", order());
                    var oldTile = Tile(f, "A");
                    Choose(f, "名字排序");
                    Assert.Equal("ABC", order());
                    // A new sort rebuilds the tiles and disposes the old ones.
                    Assert.True(oldTile.IsDisposed);
                    Choose(f, "消耗分");
                    Assert.Equal("2 星", Value(f, "C"));
                    Choose(f, "剩余分");
                    // The remaining score is 3 minus the 2 consumed, which is 1.
                    Assert.Equal("1 星", Value(f, "C"));
                    Choose(f, "迟到");
                    // The attendance view counts marks of the chosen type: A was late once and C
                    // never.
                    Assert.Equal(new[] { "1 次", "0 次" }, new[] { Value(f, "A"), Value(f, "C") });
                });
            }
            finally { form.Dispose(); }
        }

        [Fact]
        public void AttendanceSettingsAddEditRemoveTypesWithSoundAndPointsThatRecordingApplies()
        {
            var form = TestApp.Start("A", "B");
            string wav = Path.Combine(TestApp.Dir, "ding.wav");
            // This file is what the file dialog is answered with when a sound is set.
            File.WriteAllBytes(wav, new byte[44]);
            try
            {
                var edited = new HashSet<Form>();
                // Every dialog except the type editor is answered by FileAndYes. Each editor is
                // filled in only once, with -2 for 迟到 and 3 for any other type, and its OK is
                // posted; the set keeps later ticks from filling it in again.
                Func<Form, bool> other = f =>
                {
                    if (f.Text != "编辑类型") return FileAndYes(() => wav)(f);
                    if (edited.Add(f))
                    {
                        All(f).OfType<NumericUpDown>().First().Value = All(f).OfType<TextBox>().First().Text == "迟到" ? -2 : 3;
                        f.BeginInvoke(new Action(Btn(f, "确定").PerformClick));
                    }
                    return true;
                };
                // A plain form is passed as the statistics window that the settings dialog is
                // shown from.
                using (var stats = new Form())
                    Drive(() => TestApp.Call(form, "ShowAttendanceTypeSettingForm", stats), "出勤类型设置", f =>
                    {
                        var list = All(f).OfType<ListView>().First();
                        Action<string, string> onRow = (type, button) =>
                        {
                            list.Items.Cast<ListViewItem>().First(i => i.Text == type).Selected = true;
                            Btn(f, button).PerformClick();
                        };
                        onRow("请假", "删除");
                        All(f).OfType<TextBox>().First().Text = "表扬";
                        Btn(f, "添加").PerformClick();
                        onRow("表扬", "编辑类型");
                        onRow("表扬", "设置音效");
                        onRow("迟到", "编辑类型");
                        Btn(f, "确定").PerformClick();
                    }, other);

                // 请假 is gone, and the new type 表扬 comes last.
                Assert.Equal(new[] { "迟到", "早退", "旷课", "表扬" }, TestApp.Get<List<string>>(form, "attendanceTypes"));
                var lines = File.ReadAllLines(Path.Combine(TestApp.Dir, "attendance_types.ini"));
                // Each line holds the name, the sound path and the points, separated by tabs; 迟到
                // has no sound, so its middle field is empty.
                Assert.Contains("表扬\t" + wav + "\t3", lines);
                Assert.Contains("迟到\t\t-2", lines);

                TestApp.Call(form, "RecordAttendance", "A", DateTime.Now, "表扬");
                TestApp.Call(form, "RecordAttendance", "B", DateTime.Now, "迟到");
                // Recording a mark applies the type's points: A gets +3 and B gets -2.
                Assert.Equal(new[] { 3, -2 }, new[] { Scores(form)["A"], Scores(form)["B"] });
                var day = TestApp.Get<Dictionary<string, Dictionary<string, Dictionary<string, int>>>>(form, "dailyAttendance")[Today];
                Assert.Equal(1, day["A"]["表扬"]);
            }
            finally { form.Dispose(); }
        }

        [Fact]
        public void ConsumingRefusesAmountsThatAreNotWholeNumbersAboveZeroAndRecordsAValidOne()
        {
            var form = TestApp.Start("A", "B");
            try
            {
                Drive(() => TestApp.Call(form, "ShowConsumeScoreDialog", "A"), "消耗分数 - A", f =>
                {
                    var box = All(f).OfType<TextBox>().First();
                    // Every bad input keeps the dialog open and shows the error label, the empty
                    // text included.
                    foreach (var bad in new[] { "1.5", "0", "-3", "abc", "" })
                    {
                        box.Text = bad;
                        Btn(f, "确定").PerformClick();
                        Assert.True(f.Visible);
                        Assert.Contains(All(f).OfType<Label>(), l => l.Text == "请输入大于0的整数分数！");
                    }
                    box.Text = "2";
                    Btn(f, "确定").PerformClick();
                });
                var consumed = (Dictionary<string, int>)TestApp.Call(form, "CalculateConsumedScoresForRange", DateTime.Now, DateTime.Now);
                Assert.Equal(new[] { 2, 0 }, new[] { consumed["A"], consumed["B"] });
                // The consumption log has a line with the name and the amount separated by tabs.
                Assert.Contains("\tA\t2\t", File.ReadAllText(Path.Combine(TestApp.Dir, "DailyData", Today + "_score_consumption.log")));
            }
            finally { form.Dispose(); }
        }

        [Fact]
        public void HistoryListsAStudentsRecordsAndUndoReversesOneOnlyInSingleDayMode()
        {
            var form = TestApp.Start("A", "B");
            try
            {
                // Late is worth -2 here, so A's late mark takes A to -2.
                TestApp.Get<Dictionary<string, int>>(form, "attendanceTypeScoreDeltas")["迟到"] = -2;
                TestApp.Call(form, "RecordAttendance", "A", DateTime.Now, "迟到");
                TestApp.Call(form, "AddScoreConsumeRecord", "A", 1);
                // A gets one point on yesterday rather than on today.
                TestApp.Call(form, "HandleScoreKeyPressForDate", Keys.Add, "A", null, DateTime.Now.AddDays(-1));
                TestApp.Call(form, "RecordAttendance", "B", DateTime.Now, "迟到");
                var filter = TestApp.Get<object>(form, "currentFilter");
                var mode = filter.GetType().GetProperty("Mode");
                // The filter is switched on. Its Mode is changed further down, because undo is
                // allowed only in single-day mode.
                filter.GetType().GetProperty("IsActive").SetValue(filter, true);

                Drive(() => TestApp.Call(form, "ShowScoreAttendanceRecordsForm", "A"), "A 分数出勤记录", f =>
                {
                    var list = All(f).OfType<ListView>().First();
                    Func<string, ListViewItem> row = text => list.Items.Cast<ListViewItem>().First(i => i.SubItems[1].Text == text);
                    Action<string> undo = text => { row(text).Selected = true; Btn(f, "撤销选中").PerformClick(); };
                    // A's three records come from both days; B's late mark is not listed.
                    Assert.Equal(new[] { "出勤迟到（-2星）", "加分1星", "消耗1星" }, list.Items.Cast<ListViewItem>().Select(i => i.SubItems[1].Text).OrderBy(t => t));

                    // Undo marks the original row 已撤销 and adds a reversing row.
                    undo("出勤迟到（-2星）");
                    Assert.Equal("已撤销", row("出勤迟到（-2星）").SubItems[2].Text);
                    Assert.Equal("撤销记录", row("撤销出勤迟到（+2星）").SubItems[2].Text);
                    undo("加分1星");

                    row("消耗1星").Selected = true;
                    // A record that has not been undone can be undone, so the button is enabled.
                    Assert.True(Btn(f, "撤销选中").Enabled);
                    // Mode is set to the enum value 1, under which the click is refused, and then
                    // set back to 0.
                    mode.SetValue(filter, Enum.ToObject(mode.PropertyType, 1));
                    TestApp.Call(Btn(f, "撤销选中"), "OnClick", EventArgs.Empty);   // refused with a message
                    mode.SetValue(filter, Enum.ToObject(mode.PropertyType, 0));
                    row("出勤迟到（-2星）").Selected = true;
                    // A record that has already been undone disables the button.
                    Assert.False(Btn(f, "撤销选中").Enabled);
                });
                // A is back at 0 once the late mark is undone, and B keeps its -2.
                Assert.Equal(new[] { 0, -2 }, new[] { Scores(form)["A"], Scores(form)["B"] });
                var attendance = TestApp.Get<Dictionary<string, Dictionary<string, Dictionary<string, int>>>>(form, "dailyAttendance")[Today];
                // Once its only mark is undone, A has no attendance entry left for today.
                Assert.False(attendance.ContainsKey("A"));
                Assert.False(TestApp.Get<Dictionary<string, Dictionary<string, int>>>(form, "dailyScores")[Yesterday].ContainsKey("A"));
                var consumed = (Dictionary<string, int>)TestApp.Call(form, "CalculateConsumedScoresForRange", DateTime.Now, DateTime.Now);
                // The consumption stays at 1, because its undo was refused.
                Assert.Equal(1, consumed["A"]);
            }
            finally { form.Dispose(); }
        }

        [Fact]
        public void ResetScoresClearsTodaysPointsAndTheOpenDateRangeGridShowsZero()
        {
            var form = TestApp.Start("A", "B");
            try
            {
                Scores(form)["A"] = 2;
                // A's 2 points are saved before the window opens, so the date range view shows
                // them.
                TestApp.Call(form, "SaveScoresDataImmediate");
                Drive(() => ShowStats(form), "统计窗口", f =>
                {
                    Choose(f, "时间段");
                    Assert.Equal("2 星", Value(f, "A"));
                    // FileAndYes(null) answers the confirmation with Yes, and no path is ever
                    // asked for.
                    Btn(f, "重置分数").PerformClick();
                    Assert.Empty(Scores(form));
                    // The grid may update later. It is polled for up to 200 × 25 ms, which is 5
                    // seconds, with DoEvents so the update can run.
                    for (int i = 0; i < 200 && Value(f, "A") != "0 星"; i++)
                    {
                        System.Threading.Thread.Sleep(25);
                        Application.DoEvents();
                    }
                    Assert.Equal("0 星", Value(f, "A"));
                }, FileAndYes(null));
            }
            finally { form.Dispose(); }
        }

        [Fact]
        public void ExportWritesTotalsConsumedAndAttendanceSheetsToXlsxAndTheScoresToCsvAndTxt()
        {
            var form = TestApp.Start("A", "B", "C");
            try
            {
                Scores(form)["A"] = 2;
                Scores(form)["B"] = 5;
                TestApp.Call(form, "AddScoreConsumeRecord", "B", 1);
                TestApp.Call(form, "RecordAttendance", "C", DateTime.Now, "迟到");
                string path = null;
                // Old exports are deleted first, so File.Exists proves this run wrote each file.
                foreach (var old in Directory.GetFiles(TestApp.Dir, "导出.*")) File.Delete(old);
                Drive(() => ShowStats(form), "统计窗口", f =>
                {
                    // Each export goes through the save dialog, which is answered with the current
                    // path; only the extension changes each time.
                    foreach (var ext in new[] { ".xlsx", ".csv", ".txt" })
                    {
                        path = Path.Combine(TestApp.Dir, "导出" + ext);
                        Btn(f, "导出数据").PerformClick();
                        Assert.True(File.Exists(path), path);
                    }
                }, FileAndYes(() => path));

                using (var package = new ExcelPackage(new FileInfo(Path.Combine(TestApp.Dir, "导出.xlsx"))))
                {
                    var sheets = package.Workbook.Worksheets;
                    Assert.Equal(new[] { "总得分", "消耗分", "出勤" }, sheets.Select(s => s.Name));
                    Func<int, int, int, object> cell = (s, r, c) => sheets[s].Cells[r, c].Value;
                    // Rows 2 to 4 of the totals sheet are in score order. Column 1 holds the name
                    // and column 3 the score, which is converted because the cell type can vary.
                    Assert.Equal(new object[] { "B", 5, "A", 2, "C", 0 }, new[] { 2, 3, 4 }.SelectMany(r => new[] { cell(1, r, 1), Convert.ToInt32(cell(1, r, 3)) }));
                    // B consumed 1 point; column 4 holds 4, which is 5 minus 1.
                    Assert.Equal(new object[] { "B", 1, 4 }, new[] { cell(2, 2, 1), Convert.ToInt32(cell(2, 2, 3)), Convert.ToInt32(cell(2, 2, 4)) });
                    // The attendance sheet has the type in the header cell of column 3 and C's
                    // single late mark below it.
                    Assert.Equal(new object[] { "迟到", "C", 1 }, new[] { cell(3, 1, 3), cell(3, 2, 1), Convert.ToInt32(cell(3, 2, 3)) });
                }
                Assert.Equal(new[] { "姓名,分组,得分,单位", "B,未分组,5,星", "A,未分组,2,星", "C,未分组,0,星" },
                    File.ReadAllLines(Path.Combine(TestApp.Dir, "导出.csv")));
                // The fifth line of the text export starts with B, the highest scorer.
                Assert.StartsWith("B ", File.ReadAllLines(Path.Combine(TestApp.Dir, "导出.txt"))[4]);
            }
            finally { form.Dispose(); }
        }
    }
}
