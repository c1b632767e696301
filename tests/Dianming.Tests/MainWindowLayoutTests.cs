/*
 * Checks how the main window handles size and layout. When the client size doubles, the start
 * button's position and size, the result font and the compact check box's glyph scale must all
 * double, the result label must stay centred, and the button's rounded region must keep its width.
 * Compact mode must keep its own size and location in config.ini across a close and reopen, and it
 * is left by Escape or by a double click. Each test disposes its form in finally, so a failing
 * assertion leaves no window open.
 */
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using RandomNamePicker;
using Xunit;

namespace Dianming.Tests
{
    public class MainWindowLayoutTests
    {
        [Fact]
        public void ResizingScalesControlsFontsAndGlyphsAndKeepsButtonsRounded()
        {
            var form = TestApp.Start("张三", "李四");
            try
            {
                var btnStart = TestApp.Get<Button>(form, "btnStart");
                var lblResult = TestApp.Get<Label>(form, "lblResult");
                var cb = TestApp.Get<ScalableCheckBox>(form, "cbCompactMode");
                Rectangle before = btnStart.Bounds;
                float resultFont = lblResult.Font.Size;
                // 82 is the result font size at the starting client size, so after doubling the
                // check below expects about 164.
                Assert.Equal(82f, resultFont);
                Assert.NotNull(btnStart.Region);

                form.ClientSize = new Size(form.ClientSize.Width * 2, form.ClientSize.Height * 2);
                // DoEvents lets the resize handlers run before anything is measured.
                Application.DoEvents();

                // One pixel of slack allows for rounding of the scaled bounds: a Left of 37 may
                // land anywhere from 73 to 75.
                Assert.InRange(btnStart.Left, before.Left * 2 - 1, before.Left * 2 + 1);
                Assert.InRange(btnStart.Width, before.Width * 2 - 1, before.Width * 2 + 1);
                Assert.InRange(btnStart.Height, before.Height * 2 - 1, before.Height * 2 + 1);
                Assert.InRange(lblResult.Font.Size, resultFont * 2 - 0.5f, resultFont * 2 + 0.5f);
                // The glyph scale follows the size ratio, so doubling gives about 2.0, within
                // 0.05.
                Assert.InRange(cb.GlyphScale, 1.95f, 2.05f);
                // 结果标签水平居中
                Assert.InRange(lblResult.Left - (form.ClientSize.Width - lblResult.Right), -1, 1);
                // The region is rebuilt for the new size, so its bounds must match the doubled
                // button width.
                using (var g = form.CreateGraphics())
                    Assert.Equal(btnStart.Width, (int)btnStart.Region.GetBounds(g).Width);
            }
            finally { form.Dispose(); }
        }

        [Fact]
        public void CompactModeKeepsItsSizeAndLocationOverARestart()
        {
            var form = TestApp.Start("张三", "李四");
            try
            {
                var cb = TestApp.Get<CheckBox>(form, "cbCompactMode");
                Size fullSize = form.Size;
                cb.Checked = true;
                Assert.Contains("简洁模式", form.Text);
                // These are the compact mode size and location. Escape leaves compact mode and
                // restores the full size, and closing writes the compact size to config.ini.
                form.Size = new Size(400, 220);
                form.Location = new Point(50, 60);
                TestApp.Press(form, Keys.Escape);
                Assert.False(cb.Checked);
                Assert.Equal(fullSize, form.Size);
                Assert.Equal("点名软件（www.picker.example）QQ10000000 V8.6.2", form.Text);
                form.Close();
            }
            finally { form.Dispose(); }
            // The file is read only after the form is disposed, so it holds what the window wrote
            // on close.
            Assert.Contains("CompactModeWidth=400", File.ReadAllText(Path.Combine(TestApp.Dir, "config.ini")));

            form = TestApp.Open();
            try
            {
                // Ctrl+M turns compact mode back on, and it must bring back the saved 400×220 at
                // (50, 60) rather than the full size.
                TestApp.Press(form, Keys.Control | Keys.M);
                Assert.Equal(new Size(400, 220), form.Size);
                Assert.Equal(new Point(50, 60), form.Location);
                var lblResult = TestApp.Get<Label>(form, "lblResult");
                // A double click on the result label leaves compact mode without starting a pick,
                // and it undocks the label.
                TestApp.Call(lblResult, "OnMouseDoubleClick", new MouseEventArgs(MouseButtons.Left, 2, 5, 5, 0));
                Assert.False(TestApp.Get<CheckBox>(form, "cbCompactMode").Checked);
                Assert.False(TestApp.Get<bool>(form, "isPicking"));
                Assert.Equal(DockStyle.None, lblResult.Dock);
            }
            finally { form.Dispose(); }
        }

        [Fact]
        public void StartButtonShowsTheKeySavedInTheConfig()
        {
            TestApp.CleanFolder("张三");
            // This config.ini holds only the key line and is written before Open, so the start
            // button's caption comes from it.
            File.WriteAllLines(Path.Combine(TestApp.Dir, "config.ini"), new[] { "StartPickingKey=F2" });
            var form = TestApp.Open();
            try
            {
                Assert.Contains("F2", TestApp.Get<Button>(form, "btnStart").Text);
            }
            finally { form.Dispose(); }
        }
    }
}
