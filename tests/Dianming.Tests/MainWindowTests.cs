// The main window's picking jobs: at random with and without duplicates, in order, by group, by a
// typed number, the score keys, reset, and the buttons that open the statistics, roster manager and
// countdown windows.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using RandomNamePicker;
using Xunit;
using static Dianming.Tests.TestApp;

namespace Dianming.Tests
{
    public class MainWindowTests
    {
        /// <summary>
        /// Looks up a label by its field name and returns its text.
        /// </summary>
        private static string Text(MainForm form, string label) => TestApp.Get<Label>(form, label).Text;

        /// <summary>Start key, one roll of the timer, start key again.</summary>
        private static string PickAtRandom(MainForm form)
        {
            TestApp.Press(form, Keys.Decimal);
            // Calling the tick handler directly rolls once without waiting for the real timer, so
            // the second start key press has a drawn name to keep.
            TestApp.Call(form, "timer1_Tick", form, EventArgs.Empty);
            TestApp.Press(form, Keys.Decimal);
            return Text(form, "lblResult");
        }

        private static void Type(MainForm form, params Keys[] keys)
        {
            foreach (var key in keys) TestApp.Press(form, key);
        }

        private static MainForm StartGrouped()
        {
            // Four students go into two groups of two in groups.ini. The file is written before
            // Open so that the window loads it.
            TestApp.CleanFolder("张三", "李四", "王五", "赵六");
            File.WriteAllLines(Path.Combine(TestApp.Dir, "groups.ini"), new[] { "张三=第1组", "李四=第1组", "王五=第2组", "赵六=第2组" });
            return TestApp.Open();
        }

        [Fact]
        public void WithoutDuplicatesAPassDrawsEveryoneOnceAndRefillsWhileWithDuplicatesNoOneLeaves()
        {
            var form = TestApp.Start("张三", "李四", "王五");
            try
            {
                var picks = Enumerable.Range(0, 3).Select(_ => PickAtRandom(form)).ToList();
                // Three different names in three picks empty the pool of three, and the counter
                // shows 3 because the pool has been filled again.
                Assert.Equal(3, picks.Distinct().Count());
                Assert.Equal("剩余人数：3", Text(form, "lblRemaining"));

                TestApp.Get<CheckBox>(form, "cbAllowDuplicate").Checked = true;
                PickAtRandom(form);
                PickAtRandom(form);
                Assert.Equal("剩余人数：3", Text(form, "lblRemaining"));
                // The round counter counts all five picks, the duplicates among them.
                Assert.Equal("已进行轮次：5", Text(form, "lblRound"));

                // Stopped before the first roll: no one leaves the pool.
                TestApp.Get<CheckBox>(form, "cbAllowDuplicate").Checked = false;
                TestApp.Press(form, Keys.Decimal);
                TestApp.Press(form, Keys.Decimal);
                Assert.Equal("剩余人数：3", Text(form, "lblRemaining"));
            }
            finally { form.Dispose(); }
        }

        [Fact]
        public void InOrderPicksFollowTheRosterWrapAroundAndGoOnAfterARestart()
        {
            var form = TestApp.Start("张三", "李四", "王五");
            try
            {
                var allowDuplicate = TestApp.Get<CheckBox>(form, "cbAllowDuplicate");
                allowDuplicate.Checked = true;
                TestApp.Get<CheckBox>(form, "cbSequentialPicking").Checked = true;
                // Turning on in-order picking switches duplicates off and disables that box.
                Assert.False(allowDuplicate.Checked);
                Assert.False(allowDuplicate.Enabled);

                var picks = new List<string>();
                for (int i = 0; i < 4; i++)
                {
                    // In order, one click picks the next name at once; there is no roll.
                    TestApp.Get<Button>(form, "btnStart").PerformClick();
                    picks.Add(Text(form, "lblResult"));
                }
                // The fourth pick wraps back to the first name and starts a new pass, so 2 names
                // remain.
                Assert.Equal(new[] { "张三", "李四", "王五", "张三" }, picks);
                Assert.Equal("剩余人数：2", Text(form, "lblRemaining"));
                form.Close();
            }
            finally { form.Dispose(); }

            // After reopening, the order carries on from 李四 and the duplicate box is still
            // disabled.
            form = TestApp.Open();
            try
            {
                Assert.False(TestApp.Get<CheckBox>(form, "cbAllowDuplicate").Enabled);
                TestApp.Get<Button>(form, "btnStart").PerformClick();
                Assert.Equal("李四", Text(form, "lblResult"));

                TestApp.Get<CheckBox>(form, "cbSequentialPicking").Checked = false;
                Assert.True(TestApp.Get<CheckBox>(form, "cbAllowDuplicate").Enabled);
            }
            finally { form.Dispose(); }
        }

        [Fact]
        public void GroupKeyPicksEachGroupOnceAPassAndAsksForAGroupingFirst()
        {
            var form = TestApp.Start("张三", "李四", "王五", "赵六");
            try
            {
                var captions = new List<string>();
                // With no grouping yet, the group key only shows a 提示 message box; its caption is
                // collected and no picking starts.
                Modal(() => TestApp.Press(form, Keys.Divide), f => { captions.Add(f.Text); return false; });
                Assert.Equal(new[] { "提示" }, captions);
                Assert.False(TestApp.Get<bool>(form, "isPicking"));

                // The grouping is made into 2 groups through reflection, and Modal deals with any
                // dialog it opens.
                Modal(() => TestApp.Call(form, "DivideIntoGroups", 2));
                Type(form, Keys.Divide, Keys.Decimal); // 开始键也能停下分组点名
                string first = Text(form, "lblResult");
                Assert.Contains(first, new[] { "第1组", "第2组" });
                // With 2 groups, one pick leaves 1 group.
                Assert.Equal("剩余组数：1", Text(form, "lblRemaining"));

                // The second pick finishes the pass: it must be the other group, and the pool
                // fills up again to 2.
                Type(form, Keys.Divide, Keys.Divide);
                Assert.NotEqual(first, Text(form, "lblResult"));
                Assert.Equal("剩余组数：2", Text(form, "lblRemaining"));
                Assert.Equal("已进行轮次：2", Text(form, "lblRound"));

                Type(form, Keys.Divide, Keys.Divide);
                // The earlier pick left 1 group. Regrouping into 4 fills the pool again, so the
                // next pick leaves 3.
                Modal(() => TestApp.Call(form, "DivideIntoGroups", 4)); // 换了分组，剩余班级重新填满
                Type(form, Keys.Divide, Keys.Divide);
                Assert.Equal("剩余组数：3", Text(form, "lblRemaining"));
            }
            finally { form.Dispose(); }
        }

        [Fact]
        public void TypedNumberPicksThatStudentZeroNThatGroupAndAnUnknownNumberNothing()
        {
            var form = StartGrouped();
            try
            {
                // A typed 2 is committed on the input timer's tick and picks the second roster
                // name, which counts as a round.
                Type(form, Keys.NumPad2);
                TestApp.Call(form, "NumberInputTimer_Tick", null, EventArgs.Empty);
                Assert.Equal("李四", Text(form, "lblResult"));
                Assert.Equal("已进行轮次：1", Text(form, "lblRound"));

                // A leading zero turns the number into a group number: 02 shows 第2组, and the label
                // switches to counting groups and still shows both.
                Type(form, Keys.NumPad0, Keys.D2);
                TestApp.Call(form, "NumberInputTimer_Tick", null, EventArgs.Empty);
                Assert.Equal("第2组", Text(form, "lblResult"));
                Assert.Equal("剩余组数：2", Text(form, "lblRemaining"));

                // No student or group has the number 9, so the result stays as it was.
                Type(form, Keys.NumPad9);
                TestApp.Call(form, "NumberInputTimer_Tick", null, EventArgs.Empty);
                Assert.Equal("第2组", Text(form, "lblResult"));
            }
            finally { form.Dispose(); }
        }

        [Fact]
        public void ScoreKeysScoreTheShownStudentOrGroupAndCommitATypedNumberFirst()
        {
            var form = StartGrouped();
            var scores = TestApp.Get<Dictionary<string, int>>(form, "studentScores");
            try
            {
                Type(form, Keys.NumPad3, Keys.Add); // 不等输入超时
                Assert.Equal(1, scores["王五"]);
                Assert.Contains("王五=1", Read("scores.ini"));
                // Two minuses take 王五 from 1 to 0 and then to -1.
                Type(form, Keys.Subtract, Keys.Subtract);
                Assert.Contains("王五=-1", Read("scores.ini"));

                Type(form, Keys.NumPad9, Keys.Add); // 编号无效：不加分
                // The dictionary still holds only 王五, so the invalid number added nothing.
                Assert.Equal(new[] { "王五=-1" }, scores.Select(s => s.Key + "=" + s.Value));

                // 01 selects group 1, so both of its members, 张三 and 李四, get a point, and three
                // students now have scores.
                Type(form, Keys.NumPad0, Keys.NumPad1, Keys.Add);
                Assert.Contains("张三=1", Read("scores.ini"));
                Assert.Contains("李四=1", Read("scores.ini"));
                Assert.Equal(3, scores.Count);
            }
            finally
            {
                // This is done in finally, before Dispose, so it also runs when an assertion
                // failed.
                TestApp.Call(form, "StopScoreEffect");
                form.Dispose();
            }
        }

        [Fact]
        public void ResetStartsTheOrderTheGroupsAndTheRoundsAfresh()
        {
            var form = StartGrouped();
            try
            {
                // With in-order picking, two clicks draw 张三 and 李四, and one group pick leaves 1 of
                // the 2 groups.
                TestApp.Get<CheckBox>(form, "cbSequentialPicking").Checked = true;
                var start = TestApp.Get<Button>(form, "btnStart");
                start.PerformClick();
                start.PerformClick();
                Type(form, Keys.Divide, Keys.Divide);
                Assert.Equal("剩余组数：1", Text(form, "lblRemaining"));

                // Reset restores the 就绪 text, the full count of 4 and zero rounds.
                TestApp.Get<Button>(form, "btnReset").PerformClick();
                Assert.Equal("就绪", Text(form, "lblResult"));
                Assert.Equal("剩余人数：4", Text(form, "lblRemaining"));
                Assert.Equal("已进行轮次：0", Text(form, "lblRound"));

                // After the reset the order starts again at 张三, and the group pool is full again,
                // so one group pick leaves 1.
                start.PerformClick();
                Assert.Equal("张三", Text(form, "lblResult"));
                Type(form, Keys.Divide, Keys.Divide);
                Assert.Equal("剩余组数：1", Text(form, "lblRemaining"));
                Assert.Equal("已进行轮次：1", Text(form, "lblRound"));
            }
            finally { form.Dispose(); }
        }

        [Fact]
        public void StatisticsRosterAndCountdownButtonsOpenTheirWindows()
        {
            var form = TestApp.Start("张三", "李四");
            try
            {
                var titles = new List<string>();
                // The statistics and roster windows open modally; their captions are collected in
                // the order they open.
                Modal(TestApp.Get<Button>(form, "btnScoreStats").PerformClick, f => { titles.Add(f.Text); return false; });
                Modal(TestApp.Get<Button>(form, "btnNameManager").PerformClick, f => { titles.Add(f.Text); return false; });
                Assert.Equal(new[] { "统计窗口", "名单管理" }, titles);

                // The countdown window is not modal. It is kept in the countdownForm field and
                // must be visible after the click.
                TestApp.Get<Button>(form, "btnCountdown").PerformClick();
                var countdown = TestApp.Get<Form>(form, "countdownForm");
                Assert.True(countdown.Visible);
                Assert.Equal("倒计时", countdown.Text);
                countdown.Close();
            }
            finally { form.Dispose(); }
        }
    }
}
