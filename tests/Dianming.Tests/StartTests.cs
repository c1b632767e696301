/*
 * Checks one random pick made through the private TogglePicking and timer1_Tick handlers. The
 * total label must count the three roster names, and the picked name must be one of them and leave
 * the pool of remaining students. With logging switched on, the name must also appear in 点名记录.txt
 * in the test directory.
 */
using System.IO;
using System.Windows.Forms;
using Xunit;

namespace Dianming.Tests
{
    public class StartTests
    {
        [Fact]
        public void PickShowsARosterNameCountsItAndLogsIt()
        {
            var form = TestApp.Start("张三", "李四", "王五");
            try
            {
                Assert.Equal("总人数：3", TestApp.Get<Label>(form, "lblTotal").Text);
                TestApp.Get<CheckBox>(form, "cbRecordLog").Checked = true;

                TestApp.Call(form, "TogglePicking");
                TestApp.Call(form, "timer1_Tick", form, System.EventArgs.Empty);
                TestApp.Call(form, "TogglePicking");

                string picked = TestApp.Get<Label>(form, "lblResult").Text;
                Assert.Contains(picked, new[] { "张三", "李四", "王五" });
                Assert.Equal("剩余人数：2", TestApp.Get<Label>(form, "lblRemaining").Text);
                Assert.Contains(picked, File.ReadAllText(Path.Combine(TestApp.Dir, "点名记录.txt")));
            }
            finally { form.Dispose(); }
        }
    }
}
