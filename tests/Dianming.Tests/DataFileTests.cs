// Data files (scores, groups, group layout, per-day files, config), the roster manager and grouping.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Windows.Forms;
using RandomNamePicker;
using Xunit;
using static Dianming.Tests.TestApp;

namespace Dianming.Tests
{
    /// <summary>
    /// These tests drive MainForm through TestApp's reflection helpers and check both its private
    /// fields and the files written under TestApp.Dir. Several close the form and open a new one,
    /// so they test what actually reached disk rather than what stayed in memory.
    /// </summary>
    public class DataFileTests
    {
        [Fact]
        public void KeyValueLinesRoundTripEscapedAndOldUnescapedLinesSplitAtTheLastSeparator()
        {
            // GetUninitializedObject makes a MainForm without running its constructor, so no
            // window or data is built; the escaping helpers must therefore read no field that the
            // constructor would set.
            var form = (MainForm)FormatterServices.GetUninitializedObject(typeof(MainForm));
            object[] args;
            // The pairs cover a separator inside the key, trailing and doubled backslashes, a
            // CR/LF pair, an empty value, an empty key, and text that looks like an escape. Each
            // must come back unchanged after one build and one parse.
            foreach (var kv in new[] { ("a=b", "第1组"), ("x\\=y\\", "v=w"), ("多\r\n行", ""), ("", "5"), ("\\n", "\\") })
            {
                var line = (string)TestApp.Call(form, "BuildEscapedKeyValueLine", kv.Item1, kv.Item2);
                // One entry must stay on one physical line even when its key holds a line break,
                // or a line-based reader would split it.
                Assert.DoesNotContain("\n", line);
                // Reflection passes out parameters through the args array: after the call, slots 1
                // and 2 hold the parsed key and value.
                args = new object[] { line, null, null };
                Assert.True((bool)TestApp.Call(form, "TryParseEscapedKeyValueLine", args));
                Assert.Equal(kv.Item1, args[1]);
                Assert.Equal(kv.Item2, args[2]);
            }
            // Worked example: key 郑一=甲 with value 3 gives 郑一\=甲=3. The = inside the key is escaped
            // with a backslash, and only the bare = before 3 acts as the separator.
            Assert.Equal("郑一\\=甲=3", TestApp.Call(form, "BuildEscapedKeyValueLine", "郑一=甲", "3"));

            // For a line written without escaping and holding two bare separators, the normal
            // parse splits at the first one, giving a and b=5.
            args = new object[] { "a=b=5", null, null };
            Assert.True((bool)TestApp.Call(form, "TryParseEscapedKeyValueLine", args));
            Assert.Equal(new object[] { "a", "b=5" }, args.Skip(1));
            // The args array is reused, so slot 0 still holds a=b=5. Splitting at the last bare =
            // gives a=b and 5 instead.
            Assert.True((bool)TestApp.Call(form, "TryParseEscapedKeyValueLineFromLastSeparator", args));
            Assert.Equal(new object[] { "a=b", "5" }, args.Skip(1));

            // Both parsers return false when there is no bare separator. Here the line has no = at
            // all; on the next line its only = is escaped.
            Assert.False((bool)TestApp.Call(form, "TryParseEscapedKeyValueLine", "没有分隔符", null, null));
            Assert.False((bool)TestApp.Call(form, "TryParseEscapedKeyValueLineFromLastSeparator", "a\\=b", null, null));
        }

        [Fact]
        public void RosterManagerSavesTheEditedNamesAndDropsARemovedStudentsData()
        {
            // 李四 is given a score, a group and a 迟到 record below, so the test can check that
            // removing him from the roster clears each of these.
            var form = TestApp.Start("张三", "李四", "王五");
            try
            {
                TestApp.Get<Dictionary<string, int>>(form, "studentScores")["李四"] = 3;
                var groups = TestApp.Get<Dictionary<string, string>>(form, "studentGroups");
                groups["李四"] = "第1组";
                groups["张三"] = "第1组";
                TestApp.Call(form, "RecordAttendance", "李四", DateTime.Now, "迟到");

                bool saved = false;
                // The saved flag makes sure the list is edited and OK is clicked only once, even
                // if the callback sees the same dialog again.
                Modal(() => TestApp.Call(form, "ShowNameManagerForm"), f =>
                {
                    if (f.Text != "名单管理") return false;
                    if (!saved)
                    {
                        saved = true;
                        // The multiline box holds one name per line. The new list drops 李四 and
                        // adds 赵六.
                        All(f).OfType<TextBox>().First(t => t.Multiline).Text = "张三\r\n王五\r\n赵六";
                        var ok = All(f).OfType<Button>().First(b => b.Text == "确定");
                        // BeginInvoke posts the click so it runs after the callback returns,
                        // inside the dialog's own message loop.
                        f.BeginInvoke(new Action(ok.PerformClick));
                    }
                    return true;
                });

                // The roster file keeps the names in the order they were typed.
                Assert.Equal(new[] { "张三", "王五", "赵六" }, File.ReadAllLines(Path.Combine(TestApp.Dir, "学生姓名.txt")));
                Assert.Equal("总人数：3", TestApp.Get<Label>(form, "lblTotal").Text);
                // The removed student's score entry, his groups.ini line and his line in the day's
                // attendance file are all gone, while the line for 张三, who stayed, remains in
                // groups.ini.
                Assert.False(TestApp.Get<Dictionary<string, int>>(form, "studentScores").ContainsKey("李四"));
                Assert.DoesNotContain("李四", Read("groups.ini"));
                Assert.Contains("张三=第1组", Read("groups.ini"));
                Assert.DoesNotContain("李四", Read("DailyData/" + Today + "_attendance.ini"));
            }
            finally { form.Dispose(); }
        }

        [Fact]
        public void RandomGroupingDealsEveryoneIntoNGroupsAndSavesThem()
        {
            // Seven students and three groups leave an uneven split, which the count check below
            // depends on.
            var form = TestApp.Start("a", "b", "c", "d", "e", "f", "g");
            try
            {
                bool done = false;
                Modal(() => TestApp.Call(form, "ShowCustomGroupDialog"), f =>
                {
                    if (f.Text != "随机分组") return false;
                    if (!done)
                    {
                        done = true;
                        // The dialog's first TextBox holds the number of groups.
                        All(f).OfType<TextBox>().First().Text = "3";
                        f.BeginInvoke(new Action(All(f).OfType<Button>().First(b => b.Text == "确定").PerformClick));
                    }
                    return true;
                });
                var groups = TestApp.Get<Dictionary<string, string>>(form, "studentGroups");
                Assert.Equal(7, groups.Count);
                // Worked example: 7 students in 3 groups gives sizes 3, 2 and 2, so the one
                // student left over goes to 第1组. The group map also holds all 7 students.
                Assert.Equal(new[] { 3, 2, 2 }, new[] { "第1组", "第2组", "第3组" }.Select(g => groups.Values.Count(v => v == g)));
                Assert.Equal(7, File.ReadAllLines(Path.Combine(TestApp.Dir, "groups.ini")).Length);
                // TrimStart removes a leading U+FEFF byte-order mark, so the check works whether
                // or not the layout file was saved with one.
                Assert.StartsWith("__GroupCount=3", Read("groups.layout.ini").TrimStart('\uFEFF'));
            }
            finally { form.Dispose(); }
        }

        [Fact]
        public void ManualGroupingByDoubleClickAndDragKeepsGroupAndMemberOrderOverARestart()
        {
            // One name contains =, so the hand-written groups.ini below escapes it as 赵\=六.
            TestApp.CleanFolder("张三", "李四", "王五", "赵=六");
            File.WriteAllLines(Path.Combine(TestApp.Dir, "groups.ini"), new[] { "张三=第1组", "李四=第1组", "王五=第2组", "赵\\=六=第2组" });
            var form = TestApp.Open();
            try
            {
                bool done = false;
                object[] ungrouped = null;
                Modal(() => TestApp.Call(form, "ShowManualGroupingForm"), f =>
                {
                    if (f.Text != "手动分组") return false;
                    if (done) return true;
                    done = true;
                    // Each group's ListBox is keyed by its Tag (the group name). Header labels are
                    // recognised by a Panel in their Tag and keyed by their text.
                    var lists = All(f).OfType<ListBox>().ToDictionary(l => (string)l.Tag);
                    var headers = All(f).OfType<Label>().Where(l => l.Tag is Panel).ToDictionary(l => l.Text);
                    // DragEventArgs takes screen coordinates. A point near the top of 第2组's list
                    // drops the dragged student ahead of its current first member.
                    Point top = lists["第2组"].PointToScreen(new Point(2, 0));

                    // Double-clicking the selected 李四 takes him out of his group; the ungrouped
                    // list read further down confirms this.
                    lists["第1组"].SelectedItem = "李四";
                    TestApp.Call(lists["第1组"], "OnDoubleClick", EventArgs.Empty);
                    // The drag payload is a private nested type of MainForm, so it is built and
                    // filled through reflection with the student and the list he came from.
                    var drag = Activator.CreateInstance(typeof(MainForm).GetNestedType("ManualGroupStudentDragInfo", BindingFlags.NonPublic), true);
                    drag.GetType().GetProperty("StudentName").SetValue(drag, "张三");
                    drag.GetType().GetProperty("SourceListBox").SetValue(drag, lists["第1组"]);
                    TestApp.Call(lists["第2组"], "OnDragDrop", new DragEventArgs(new DataObject(drag), 0, top.X, top.Y, DragDropEffects.Move, DragDropEffects.Move));
                    // 第2组's header panel (its Tag) is dropped on 第1组's header. After the restart,
                    // the three members who were in 第2组 are found under 第1组, and 第2组 is empty.
                    TestApp.Call(headers["第1组"], "OnDragDrop", new DragEventArgs(new DataObject(headers["第2组"].Tag), 0, 0, 0, DragDropEffects.Move, DragDropEffects.Move));

                    // The ungrouped list is the only one whose Tag does not start with 第.
                    ungrouped = lists.Values.Single(l => !l.Tag.ToString().StartsWith("第")).Items.Cast<object>().ToArray();
                    f.BeginInvoke(new Action(All(f).OfType<Button>().First(b => b.Text == "保存分组").PerformClick));
                    return true;
                });
                Assert.Equal(new object[] { "李四" }, ungrouped);
            }
            finally { form.Dispose(); }

            // A new form reads back what the save button wrote.
            form = TestApp.Open();
            try
            {
                Assert.Equal(new[] { "第1组", "第2组" }, TestApp.Get<List<string>>(form, "groupDisplayOrder"));
                var memberOrder = TestApp.Get<Dictionary<string, List<string>>>(form, "groupMemberOrder");
                // 赵=六 comes back with its escape removed, and the member order matches the drop
                // position: 张三 first.
                Assert.Equal(new[] { "张三", "王五", "赵=六" }, memberOrder["第1组"]);
                Assert.Empty(memberOrder["第2组"]);
                Assert.False(TestApp.Get<Dictionary<string, string>>(form, "studentGroups").ContainsKey("李四"));
            }
            finally { form.Dispose(); }

            // Groups with their own names gain no empty numbered groups, however often they are saved and loaded.
            TestApp.CleanFolder("张三", "李四");
            // Two rounds of save and reload with custom group names. If the saved layout added
            // numbered groups, the display order would grow past these two names.
            File.WriteAllLines(Path.Combine(TestApp.Dir, "groups.ini"), new[] { "张三=红队", "李四=蓝队" });
            for (int i = 0; i < 2; i++)
            {
                form = TestApp.Open();
                try
                {
                    TestApp.Call(form, "SaveGroupsData");
                    Assert.Equal(new[] { "红队", "蓝队" }, TestApp.Get<List<string>>(form, "groupDisplayOrder"));
                }
                finally { form.Dispose(); }
            }
        }

        [Fact]
        public void ControlPanelSettingsAreKeptOverARestart()
        {
            // The settings boxes are found by their default texts 星, 3, 0.5 and 1, then changed to
            // 分, 5, 1.5 and 4.
            var form = TestApp.Start("张三");
            try
            {
                using (var stats = new Form())
                {
                    var panel = (Panel)TestApp.Call(form, "CreateSharedControlPanel", stats, new TabPage());
                    var boxes = All(panel).OfType<TextBox>().ToList();
                    boxes.First(t => t.Text == "星").Text = "分";
                    boxes.First(t => t.Text == "3").Text = "5";
                    boxes.First(t => t.Text == "0.5").Text = "1.5";
                    boxes.First(t => t.Text == "1").Text = "4";
                    All(panel).OfType<ComboBox>().First().SelectedItem = "小于";
                    All(panel).OfType<Button>().First(b => b.Text == "音效:开").PerformClick();
                }
                // These values are set directly. The sound path holds backslashes and an =, so it
                // also tests how the config line is escaped.
                TestApp.Set(form, "customBackColor", Color.FromArgb(255, 10, 20, 30));
                TestApp.Set(form, "addScoreSoundPath", "C:\\声音\\加=分.wav");
                TestApp.Set(form, "subScoreSoundPath", "sub.mp3");
                // Calling the debounce handler directly writes the config now instead of waiting
                // for the timer.
                TestApp.Call(form, "SaveDebounceTimer_Tick", null, EventArgs.Empty);
            }
            finally { form.Dispose(); }

            form = TestApp.Open();
            try
            {
                // The two second-valued boxes come back in milliseconds: 1.5 becomes 1500 and 4
                // becomes 4000. Clicking 音效:开 turned soundEnabled off.
                Assert.Equal("分", TestApp.Get<string>(form, "scoreUnit"));
                Assert.Equal(5, TestApp.Get<int>(form, "colorThreshold"));
                Assert.Equal(1500, TestApp.Get<int>(form, "numberInputTimeout"));
                Assert.Equal(4000, TestApp.Get<int>(form, "scoreEffectDuration"));
                Assert.Equal("小于", TestApp.Get<string>(form, "colorCondition"));
                Assert.False(TestApp.Get<bool>(form, "soundEnabled"));
                Assert.Equal(Color.FromArgb(255, 10, 20, 30).ToArgb(), TestApp.Get<Color>(form, "customBackColor").ToArgb());
                Assert.Equal("C:\\声音\\加=分.wav", TestApp.Get<string>(form, "addScoreSoundPath"));
                Assert.Equal("sub.mp3", TestApp.Get<string>(form, "subScoreSoundPath"));
            }
            finally { form.Dispose(); }
        }

        [Fact]
        public void RestoreDefaultsResetsSettingsAndLeavesNoScoresOrGroupsAfterARestart()
        {
            // Scores, settings, groups and an attendance record are all saved first, so the
            // defaults button below has something to clear.
            var form = TestApp.Start("张三", "李四");
            try
            {
                TestApp.Get<Dictionary<string, int>>(form, "studentScores")["张三"] = 2;
                TestApp.Set(form, "colorThreshold", 9);
                TestApp.Get<Timer>(form, "numberInputTimer").Interval = 1500;
                TestApp.Call(form, "SaveUserConfigImmediate");
                TestApp.Call(form, "SaveScoresDataImmediate");
                Modal(() => TestApp.Call(form, "DivideIntoGroups", 2));

                TestApp.Call(form, "RecordAttendance", "李四", DateTime.Now, "迟到");

                using (var stats = new Form())
                {
                    var panel = (Panel)TestApp.Call(form, "CreateSharedControlPanel", stats, new TabPage());
                    // The defaults button asks for confirmation, and the callback answers Yes.
                    Modal(All(panel).OfType<Button>().First(b => b.Text == "默认配置").PerformClick, f =>
                    {
                        var yes = All(f).OfType<Button>().FirstOrDefault(b => b.Text == "Yes");
                        if (yes == null) return false;
                        f.BeginInvoke(new Action(yes.PerformClick));
                        return true;
                    });
                }
                // The day's files may already be written again, fresh; none holds the old data.
                Assert.DoesNotContain(Directory.GetFiles(Path.Combine(TestApp.Dir, "DailyData")).Select(File.ReadAllText),
                    text => text.Contains("张三=2") || text.Contains("迟到"));
                // The threshold returns to 3 and the number-input timer to 500 ms.
                Assert.Equal(3, TestApp.Get<int>(form, "colorThreshold"));
                Assert.Equal(500, TestApp.Get<Timer>(form, "numberInputTimer").Interval);
                // This flush saves the default settings before the form is disposed, so the
                // restart reads them.
                TestApp.Call(form, "SaveDebounceTimer_Tick", null, EventArgs.Empty);
            }
            finally { form.Dispose(); }

            form = TestApp.Open();
            try
            {
                // After the restart, no score, group, group order or group count survives.
                Assert.Empty(TestApp.Get<Dictionary<string, int>>(form, "studentScores"));
                Assert.Empty(TestApp.Get<Dictionary<string, string>>(form, "studentGroups"));
                Assert.Empty(TestApp.Get<List<string>>(form, "groupDisplayOrder"));
                Assert.Equal(0, TestApp.Get<int>(form, "currentGroupCount"));
                Assert.Equal(3, TestApp.Get<int>(form, "colorThreshold"));
            }
            finally { form.Dispose(); }
        }

        [Fact]
        public void DayFilesReloadAfterARestartAndMidnightFilesTheScoresUnderTheDayThatEnded()
        {
            // A bracket in one name and an = in the other test how names are written to and read
            // from the per-day files.
            var form = TestApp.Start("[1]张三", "李=四");
            try
            {
                var scores = TestApp.Get<Dictionary<string, int>>(form, "studentScores");
                scores["[1]张三"] = 2;
                scores["李=四"] = -1;
                TestApp.Call(form, "SaveScoresDataImmediate");
                TestApp.Call(form, "RecordAttendance", "李=四", DateTime.Now, "请假");
            }
            finally { form.Dispose(); }

            form = TestApp.Open();
            try
            {
                var scores = TestApp.Get<Dictionary<string, int>>(form, "studentScores");
                Assert.Equal(2, scores["[1]张三"]);
                Assert.Equal(-1, scores["李=四"]);
                var attendance = TestApp.Get<Dictionary<string, Dictionary<string, Dictionary<string, int>>>>(form, "dailyAttendance");
                // Attendance is nested by day, then student, then type, holding a count; one 请假
                // gives 1.
                Assert.Equal(1, attendance[Today]["李=四"]["请假"]);

                // Calling the midnight handler directly ends the day. The live scores are emptied,
                // and the old ones are written under Yesterday's date with the = in 李=四 escaped.
                TestApp.Call(form, "MidnightTimer_Tick", null, EventArgs.Empty);
                Assert.Empty(scores);
                var archived = File.ReadAllLines(Path.Combine(TestApp.Dir, "DailyData", Yesterday + "_scores.ini"));
                Assert.Contains("[1]张三=2", archived);
                Assert.Contains("李\\=四=-1", archived);
            }
            finally { form.Dispose(); }
        }
    }
}
