/*
 * Enables visual styles and GDI text rendering, builds MainForm, and runs its message loop only
 * when the constructor left the form undisposed.
 */
using System;
using System.Windows.Forms;

namespace RandomNamePicker
{
    internal static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            MainForm form = new MainForm();
            // 密码验证未通过时窗体已在构造函数中释放，不再显示
            if (!form.IsDisposed)
            {
                Application.Run(form);
            }
        }
    }
}
