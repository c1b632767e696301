// Shared by the tests: a clean program folder, the main form built as Program builds it, and
// reflection access to MainForm's private members.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using RandomNamePicker;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Dianming.Tests
{
    internal static class TestApp
    {
        public static string Dir => AppDomain.CurrentDomain.BaseDirectory;

        /// <summary>Deletes what the program wrote beside the exe and writes the roster file.</summary>
        public static void CleanFolder(params string[] roster)
        {
            foreach (var f in Directory.GetFiles(Dir).Where(f => f.EndsWith(".ini") || f.EndsWith(".txt") || f.EndsWith(".log")))
                File.Delete(f);
            foreach (var d in new[] { "DailyData", "logs" })
                if (Directory.Exists(Path.Combine(Dir, d))) Directory.Delete(Path.Combine(Dir, d), true);
            if (roster.Length > 0)
                File.WriteAllLines(Path.Combine(Dir, "学生姓名.txt"), roster, Encoding.UTF8);
        }

        /// <summary>A clean folder with this roster, then the form as Program.Main creates it, shown.</summary>
        public static MainForm Start(params string[] roster)
        {
            CleanFolder(roster);
            return Open();
        }

        /// <summary>The form over whatever the folder holds now (a restart).</summary>
        public static MainForm Open()
        {
            var form = new MainForm();
            form.Show();
            Application.DoEvents();
            return form;
        }

        public static T Get<T>(object target, string name) =>
            (T)Field(target.GetType(), name).GetValue(target);

        public static void Set(object target, string name, object value) =>
            Field(target.GetType(), name).SetValue(target, value);

        public static object Call(object target, string name, params object[] args)
        {
            var method = target.GetType().GetMethods(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)
                .First(m => m.Name == name && m.GetParameters().Length == args.Length);
            try { return method.Invoke(target, args); }
            catch (TargetInvocationException e) { throw e.InnerException; }
        }

        /// <summary>Fires the form's KeyDown as a key press in the window does.</summary>
        public static void Press(Form form, Keys key) =>
            Call(form, "OnKeyDown", new KeyEventArgs(key));

        public static string Today => DateTime.Now.ToString("yyyy-MM-dd");
        public static string Yesterday => DateTime.Now.AddDays(-1).ToString("yyyy-MM-dd");
        public static string Read(string name) => File.ReadAllText(Path.Combine(Dir, name));

        public static IEnumerable<Control> All(Control parent) =>
            parent.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));

        public static Button Btn(Control parent, string text) => All(parent).OfType<Button>().First(b => b.Text == text);

        /// <summary>Runs act; while it blocks in a modal loop, every other open form is handed to onForm (default: closed).
        /// Mono does not re-enter a timer's Tick, so onForm posts (BeginInvoke) whatever opens another dialog.</summary>
        public static void Modal(Action act, Func<Form, bool> onForm = null)
        {
            int ticks = 0;
            using (var timer = new Timer { Interval = 50 })
            {
                timer.Tick += (s, e) =>
                {
                    ticks++;
                    foreach (Form f in Application.OpenForms.Cast<Form>().Where(f => !(f is MainForm) && f.Visible).ToList())
                        if (ticks > 200 || onForm == null || !onForm(f))
                            f.Close();
                };
                timer.Start();
                act();
            }
        }

        private static FieldInfo Field(Type type, string name) =>
            type.GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static)
            ?? throw new MissingFieldException(type.Name, name);
    }
}
