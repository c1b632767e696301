// Countdown window, hotkey settings, global hotkeys, modal scope, pick records and the password gate.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using RandomNamePicker;
using Xunit;
using static Dianming.Tests.TestApp;

namespace Dianming.Tests
{
    /// <summary>
    /// These tests cover the countdown window, key bindings, global hotkeys, nested modal scopes,
    /// the pick-record viewer and the startup password dialog. Message boxes are read and answered
    /// through the helpers below.
    /// </summary>
    public class HotkeyCountdownTests
    {
        /// <summary>The text of a message box, which Mono draws itself rather than in a Label.</summary>
        private static string BoxText(Form box) => TestApp.Get<string>(box, "msgbox_text");

        /// <summary>Answers a message box (a Form under Mono). After a message box inside a dialog has closed, Mono
        /// fires no timer until another dialog has loaded, so next, a step in the dialog below, is posted here and
        /// posted again until it reports that the box's caller has gone on (returns true).</summary>
        private static void Answer(Form box, DialogResult answer, Form dialog = null, Func<bool> next = null)
        {
            // The answer is chosen by the button whose text equals the DialogResult name, for
            // example "Yes" or "No".
            All(box).OfType<Button>().First(b => b.Text == answer.ToString()).PerformClick();
            if (next != null)
                Repost(dialog, next);
        }

        /// <summary>Posts step to the dialog until it returns true; the dialog's messages also run in a message box's loop.</summary>
        private static void Repost(Form dialog, Func<bool> step) =>
            dialog.BeginInvoke(new Action(() => { if (!step()) Repost(dialog, step); }));

        /// <summary>Pumps messages until done() holds or the time runs out.</summary>
        private static bool Pump(Func<bool> done, int ms)
        {
            // Pump polls every 20 ms. It checks done() once more after the time limit, so a
            // condition met on the last pass still counts.
            var sw = Stopwatch.StartNew();
            while (!done() && sw.ElapsedMilliseconds < ms)
            {
                Application.DoEvents();
                Thread.Sleep(20);
            }
            return done();
        }

        [Fact]
        public void CountdownByItsButtonsWarnsOnZeroHidesItsPanelWhileRunningResetsByEscAndFinishes()
        {
            var form = TestApp.Start("张三");
            try
            {
                // The button opens the window held in countdownForm.
                TestApp.Get<Button>(form, "btnCountdown").PerformClick();
                var cd = TestApp.Get<Form>(form, "countdownForm");
                // The big time label is the one docked to Fill. The first NumericUpDown holds
                // minutes and the second holds seconds, so 0 and 2 show as 00:02.
                var label = All(cd).OfType<Label>().First(l => l.Dock == DockStyle.Fill);
                var nums = All(cd).OfType<NumericUpDown>().ToList();
                nums[0].Value = 0;
                string warning = null;
                // Starting at 0:00 shows a message box. The callback ignores the countdown window
                // itself and records the box's text through the assignment inside its condition.
                Modal(() => Btn(cd, "开始").PerformClick(), f => f == cd || (warning = BoxText(f)) == null);
                Assert.Equal("请设置倒计时时间！", warning);
                // After the warning, 开始 stays enabled because no countdown started.
                Assert.True(Btn(cd, "开始").Enabled);

                nums[1].Value = 2;
                Btn(cd, "开始").PerformClick();
                Assert.Equal("00:02", label.Text);
                // While it runs the panel with 暂停 and 重置 is hidden; Esc resets.
                Assert.False(Btn(cd, "暂停").Parent.Visible);
                TestApp.Press(cd, Keys.Escape);
                Assert.True(Btn(cd, "暂停").Parent.Visible);
                Assert.Equal("00:00", label.Text);
                // Esc also puts the minutes back to 5.
                Assert.Equal(5, nums[0].Value);

                nums[0].Value = 0;
                nums[1].Value = 1;
                Btn(cd, "开始").PerformClick();
                // A one-second run finishes within the 8 s limit. Finishing disposes the window,
                // clears countdownForm and countdownStartAction, and returns the main window to
                // Normal, while countdownSeconds keeps the 1 that was set.
                Assert.True(Pump(() => TestApp.Get<Form>(form, "countdownForm") == null, 8000));
                Assert.True(cd.IsDisposed);
                Assert.Null(TestApp.Get<Action>(form, "countdownStartAction"));
                Assert.Equal(FormWindowState.Normal, form.WindowState);
                Assert.Equal(1, TestApp.Get<int>(form, "countdownSeconds"));
            }
            finally { form.Dispose(); }
        }

        [Fact]
        public void CountdownKeysOpenStartPauseResumeAndStopFromEitherWindow()
        {
            var form = TestApp.Start("张三");
            try
            {
                // Multiply on the main window opens the countdown. S then starts it at the default
                // 5 minutes plus the 30 seconds set here, which shows as 05:30.
                TestApp.Press(form, Keys.Multiply);
                var cd = TestApp.Get<Form>(form, "countdownForm");
                var label = All(cd).OfType<Label>().First(l => l.Dock == DockStyle.Fill);
                All(cd).OfType<NumericUpDown>().Last().Value = 30;
                TestApp.Press(cd, Keys.S);
                Assert.Equal("05:30", label.Text);
                Assert.False(Btn(cd, "暂停").Parent.Visible);
                // D on the main window pauses: the label stays at 05:30 for 1.3 s. D on the
                // countdown window resumes it.
                TestApp.Press(form, Keys.D);
                Assert.False(Pump(() => label.Text != "05:30", 1300));
                TestApp.Press(cd, Keys.D);
                Assert.True(Pump(() => label.Text == "05:29", 1500));
                // F on the main window stops the countdown and disposes its window.
                TestApp.Press(form, Keys.F);
                Assert.True(cd.IsDisposed);
                Assert.Null(TestApp.Get<Form>(form, "countdownForm"));
                // With no countdown open, S and D on the main window open nothing.
                TestApp.Press(form, Keys.S);
                TestApp.Press(form, Keys.D);
                Assert.Null(TestApp.Get<Form>(form, "countdownForm"));
            }
            finally { form.Dispose(); }
        }

        [Fact]
        public void HotkeyDialogRebindsByCaptureAsksOnAClashAndTheMainWindowFollowsTheNewKey()
        {
            var form = TestApp.Start("张三", "李四");
            try
            {
                // The start button's caption shows its bound key, here the keypad decimal point.
                Assert.Equal("开始 (数字键盘.)", TestApp.Get<Button>(form, "btnStart").Text);
                // stage drives the steps in order. 0: click the third 设置 (start picking). 1: the
                // capture dialog gets G. 2: once startPickingKey is G, click the fourth 设置 (group
                // picking). 3: the capture gets S, which clashes.
                int stage = 0;
                Form capture = null, dialog = null;
                string clash = null;
                Modal(() => TestApp.Call(form, "ShowHotkeySettingForm", form), f =>
                {
                    if (f.Text == "快捷键设置")
                    {
                        dialog = f;
                        var sets = All(f).OfType<Button>().Where(b => b.Text == "设置").ToList();
                        if (stage == 0) { stage = 1; f.BeginInvoke(new Action(sets[2].PerformClick)); }
                        else if (stage == 2 && TestApp.Get<Keys>(form, "startPickingKey") == Keys.G) { stage = 3; f.BeginInvoke(new Action(sets[3].PerformClick)); }
                    }
                    else if (f.Text == "设置快捷键" && f != capture)
                    {
                        capture = f;
                        // The first capture binds G to start picking. The second tries S for group
                        // picking; S is already the countdown start key.
                        Keys key = stage == 1 ? Keys.G : Keys.S;
                        stage++;
                        f.BeginInvoke(new Action(() => TestApp.Press(f, key)));
                    }
                    else if (f.Text == "快捷键冲突提示" && clash == null)
                    {
                        clash = BoxText(f);
                        // Answering No keeps the old key. The posted step then clicks 确定 in the
                        // settings dialog.
                        Answer(f, DialogResult.No, dialog, () => { Btn(dialog, "确定").PerformClick(); return true; });
                    }
                    return true;
                });

                dialog.Dispose(); // left undisposed, an owned dialog fails in Mono's finalizer once the main form is gone
                Assert.Equal(4, stage);
                Assert.Equal("该按键已用于【倒计时开始】。\n是否仍要设置为【分组抽选】？", clash);
                // Because the clash was declined, group picking keeps Divide.
                Assert.Equal(Keys.Divide, TestApp.Get<Keys>(form, "groupPickingKey"));
                Assert.Equal("开始 (G)", TestApp.Get<Button>(form, "btnStart").Text);
                // The old key no longer starts picking; the first G starts it and the second G
                // stops it again.
                TestApp.Press(form, Keys.Decimal);
                Assert.False(TestApp.Get<bool>(form, "isPicking"));
                TestApp.Press(form, Keys.G);
                Assert.True(TestApp.Get<bool>(form, "isPicking"));
                TestApp.Press(form, Keys.G);
                // The flush writes the new binding before the restart.
                TestApp.Call(form, "SaveDebounceTimer_Tick", null, EventArgs.Empty);
            }
            finally { form.Dispose(); }

            form = TestApp.Open();
            try
            {
                Assert.Equal(Keys.G, TestApp.Get<Keys>(form, "startPickingKey"));
                Assert.Equal("开始 (G)", TestApp.Get<Button>(form, "btnStart").Text);
            }
            finally { form.Dispose(); }
        }

        [Fact]
        public void ConflictSummaryListsEveryDuplicateAndOnlyYesSavesThem()
        {
            var form = TestApp.Start("张三");
            try
            {
                // With the default bindings there is no duplicate, so the check returns true.
                Assert.True((bool)TestApp.Call(form, "ConfirmHotkeyConflictSummary"));
                // Two clashes are created: Decimal for both picking and adding points, and D for
                // both pausing and ending the countdown.
                TestApp.Set(form, "addScoreKey", Keys.Decimal);
                TestApp.Set(form, "countdownStopKey", Keys.D);
                string text = null;
                bool result = true;
                // The box is read but not answered with Yes, and the check returns false.
                Modal(() => result = (bool)TestApp.Call(form, "ConfirmHotkeyConflictSummary"), f =>
                {
                    text = BoxText(f);
                    return false;
                });
                Assert.False(result);
                // The summary has one line per shared key: the key name, a full-width colon, then
                // the actions joined by 、.
                Assert.Contains("数字键盘.：开始点名、加分\nD：倒计时暂停、倒计时结束\n", text);
                // Answering Yes makes the check return true.
                Modal(() => result = (bool)TestApp.Call(form, "ConfirmHotkeyConflictSummary"), f => { Answer(f, DialogResult.Yes); return true; });
                Assert.True(result);

                // Keypad keys get a 数字键盘 prefix, top-row digits lose their D, and function keys
                // keep their names.
                Assert.Equal("数字键盘3", TestApp.Call(form, "GetKeyDisplayName", Keys.NumPad3));
                Assert.Equal("5", TestApp.Call(form, "GetKeyDisplayName", Keys.D5));
                Assert.Equal("F2", TestApp.Call(form, "GetKeyDisplayName", Keys.F2));
            }
            finally { form.Dispose(); }
        }

        [Fact]
        public void GlobalHotkeysFailToRegisterHereAreLoggedAndWmHotkeyRunsTheBoundAction()
        {
            var form = TestApp.Start("张三");
            try
            {
                // The log file is named by today's date under logs.
                string log = Path.Combine("logs", "log_" + DateTime.Now.ToString("yyyy-MM-dd") + ".txt");
                // In this test run the global hotkeys fail to register. The failure is logged and
                // _globalHotkeysRegistered stays false.
                Assert.Contains("初始化全局热键失败", Read(log));
                Assert.False(TestApp.Get<bool>(form, "_globalHotkeysRegistered"));
                TestApp.Call(form, "ReRegisterGlobalHotkeys");
                Assert.Contains("重新注册全局热键失败", Read(log));
                // With global hotkeys turned off, re-registering tries nothing and adds no line to
                // the log.
                TestApp.Set(form, "globalHotkeysEnabled", false);
                int lines = File.ReadAllLines(Path.Combine(TestApp.Dir, log)).Length;
                TestApp.Call(form, "ReRegisterGlobalHotkeys");
                Assert.Equal(lines, File.ReadAllLines(Path.Combine(TestApp.Dir, log)).Length);

                // WM_HOTKEY carries the registration id: 0x5000 is the first binding (开始点名), 0x5008 none.
                object[] args = { Message.Create(form.Handle, 0x0312, (IntPtr)0x5008, IntPtr.Zero) };
                // WndProc is called through reflection with a built message. The unbound id 0x5008
                // leaves picking off.
                TestApp.Call(form, "WndProc", args);
                Assert.False(TestApp.Get<bool>(form, "isPicking"));
                args[0] = Message.Create(form.Handle, 0x0312, (IntPtr)0x5000, IntPtr.Zero);
                TestApp.Call(form, "WndProc", args);
                Assert.True(TestApp.Get<bool>(form, "isPicking"));
                // TogglePicking ends the pick that the message started.
                TestApp.Call(form, "TogglePicking");
            }
            finally { form.Dispose(); }
        }

        [Fact]
        public void ModalScopesNestLiftTopMostUntilTheLastClosesAndFollowTheCheckbox()
        {
            var form = TestApp.Start("张三");
            try
            {
                // 窗口置顶 is ticked, so TopMost should come back only when the outermost scope
                // closes.
                TestApp.Get<CheckBox>(form, "cbTopMost").Checked = true;
                TestApp.Call(form, "EnterModalScope");
                TestApp.Call(form, "EnterModalScope");
                Assert.False(form.TopMost);
                TestApp.Call(form, "ExitModalScope");
                Assert.False(form.TopMost);
                TestApp.Call(form, "ExitModalScope");
                Assert.True(form.TopMost);
                // One extra exit leaves the depth at 0, not below it.
                TestApp.Call(form, "ExitModalScope");
                Assert.Equal(0, TestApp.Get<int>(form, "_modalDepth"));

                // Restoring the defaults inside a dialog unticks 窗口置顶, so closing it must not put the window back on top.
                TestApp.Call(form, "EnterModalScope");
                TestApp.Call(form, "SetDefaultConfig");
                TestApp.Call(form, "ExitModalScope");
                Assert.False(form.TopMost);
            }
            finally { form.Dispose(); }
        }

        [Fact]
        public void ATextClickOnTheRecordBoxOpensTheRecordsAndLeavesTheBoxUnticked()
        {
            var form = TestApp.Start("张三");
            try
            {
                // The record file's lines are written in this order, and the viewer must show them
                // unchanged.
                File.WriteAllLines(Path.Combine(TestApp.Dir, "点名记录.txt"), new[] { "记录2", "记录1" });
                var cb = TestApp.Get<CheckBox>(form, "cbRecordLog");
                // The click lands 3 pixels from the right edge, on the text rather than the box
                // glyph.
                var click = new MouseEventArgs(MouseButtons.Left, 1, cb.Width - 3, cb.Height / 2, 0);
                TestApp.Call(form, "CbRecordLog_MouseDown", cb, click);
                var shown = new List<string>();
                // Releasing the mouse on the text opens a viewer listing the file's lines. The
                // callback collects the lines and closes the viewer.
                Modal(() => TestApp.Call(form, "CbRecordLog_MouseUp", cb, click), f =>
                {
                    shown = All(f).OfType<ListBox>().SelectMany(l => l.Items.Cast<string>()).ToList();
                    f.Dispose();
                    return true;
                });
                Assert.Equal(new[] { "记录2", "记录1" }, shown);
                // The text click opened the records but did not tick the box.
                Assert.False(cb.Checked);
            }
            finally { form.Dispose(); }
        }

        [Fact]
        public void APasswordSetInTheSettingsGuardsTheRestartWrongTriesFreezeAndTheRightOneOpens()
        {
            var form = TestApp.Start("张三", "李四");
            try
            {
                Form dialog = null;
                Modal(() => TestApp.Call(form, "ShowPasswordSettingForm", form), f =>
                {
                    // The callback acts only while protection is still unticked, so the password
                    // is entered once. boxes[1] and boxes[2] are the new password and its
                    // confirmation.
                    if (f.Text != "密码设置" || All(f).OfType<CheckBox>().First().Checked) return false;
                    dialog = f;
                    All(f).OfType<CheckBox>().First().Checked = true;
                    var boxes = All(f).OfType<TextBox>().ToList();
                    boxes[1].Text = boxes[2].Text = "abc";
                    f.BeginInvoke(new Action(Btn(f, "确定").PerformClick));
                    return true;
                });
                dialog.Dispose();
                // password.ini now has protection turned on.
                Assert.Contains("PasswordEnabled=1", Read("password.ini"));

                // With a password set, clearing it (an empty new password) or unticking protection first asks for the current one.
                var errors = new List<string>();
                // Round one clicks OK with empty fields and protection still ticked. Round two
                // unticks protection and clicks OK again. After the second error the callback
                // stops clicking.
                Modal(() => TestApp.Call(form, "ShowPasswordSettingForm", form), f =>
                {
                    if (f.Text != "密码设置") return false;
                    // The error label is found by its red text.
                    var error = All(f).OfType<Label>().First(l => l.ForeColor == System.Drawing.Color.Red);
                    if (errors.Count > 0 || error.Text != "") errors.Add(error.Text);
                    if (errors.Count == 1) All(f).OfType<CheckBox>().First().Checked = false;
                    if (errors.Count < 2) f.BeginInvoke(new Action(Btn(f, "确定").PerformClick));
                    return errors.Count < 2;
                });
                Assert.Equal(new[] { "请输入当前密码！", "请输入当前密码！" }, errors);
                // Both refused attempts left the password file unchanged.
                Assert.Contains("PasswordEnabled=1", Read("password.ini"));
                Assert.Contains("Password=abc", Read("password.ini"));
            }
            finally { form.Dispose(); }

            var retries = new List<string>();
            bool frozenHeld = false;
            string afterFreeze = null;
            MainForm opened = null;
            // With a password set, the verification dialog appears while the new form is being
            // opened.
            Modal(() => opened = TestApp.Open(), f =>
            {
                if (!f.Text.StartsWith("密码验证")) return false;
                var txt = All(f).OfType<TextBox>().First();
                var ok = Btn(f, "确定");
                var info = All(f).OfType<Label>().First(l => l.Text.Contains("重试次数"));
                if (retries.Count == 0)
                {
                    // Each wrong try lowers the count shown, from 2 to 1; the third try uses up
                    // the retries and starts a freeze.
                    for (int i = 0; i < 3; i++)
                    {
                        txt.Text = "wrong";
                        ok.PerformClick();
                        retries.Add(info.Text);
                    }
                    txt.Text = "abc";
                    ok.PerformClick();
                    // OnClick is raised directly because PerformClick does nothing on a disabled
                    // button. Even then, the right password is refused while the freeze lasts.
                    TestApp.Call(ok, "OnClick", EventArgs.Empty);
                    // While frozen, the file must not contain an empty FreezeEndTime= line, so an
                    // end time has been stored.
                    frozenHeld = !ok.Enabled && !txt.Enabled && f.DialogResult != DialogResult.OK
                        && !File.ReadAllLines(Path.Combine(TestApp.Dir, "password.ini")).Contains("FreezeEndTime=");
                }
                else if (ok.Enabled && f.DialogResult != DialogResult.OK && afterFreeze == null)
                {
                    // Once the freeze is over, a wrong password uses up one retry of a full set.
                    txt.Text = "wrong";
                    ok.PerformClick();
                    afterFreeze = info.Text;
                }
                else if (ok.Enabled && f.DialogResult != DialogResult.OK)
                {
                    txt.Text = "abc";
                    ok.PerformClick();
                }
                if (!ok.Enabled)
                {
                    // The freeze lasts minutes; end it, as the clock would, in the form being built (the OK handler's closure holds it).
                    var events = (System.ComponentModel.EventHandlerList)typeof(System.ComponentModel.Component)
                        .GetProperty("Events", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(ok);
                    // The Click handler's target object holds a field pointing to the dialog's
                    // builder, and freezeEndTime is set on that builder.
                    var closure = events[typeof(Control).GetField("ClickEvent", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null)].Target;
                    TestApp.Set(closure.GetType().GetField("<>4__this").GetValue(closure), "freezeEndTime", DateTime.MinValue);
                }
                return true;
            });
            try
            {
                // After the freeze, a wrong try shows 2 retries left again, the form opens with
                // both students, and the successful login leaves FreezeEndTime empty.
                Assert.Equal(new[] { "剩余重试次数：2", "剩余重试次数：1", "重试次数已用完" }, retries);
                Assert.True(frozenHeld);
                Assert.Equal("剩余重试次数：2", afterFreeze);
                Assert.Equal("总人数：2", TestApp.Get<Label>(opened, "lblTotal").Text);
                Assert.Contains("FreezeEndTime=", File.ReadAllLines(Path.Combine(TestApp.Dir, "password.ini")));
            }
            finally { opened?.Dispose(); }
        }
    }
}
