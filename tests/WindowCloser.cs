using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

namespace Enterprise.Tests
{
    /// <summary>
    /// Answers, inside an app domain, every window that opens as a user would (Yes, or close), recording its title
    /// and a message box's text; a window of the kept type stays open.
    /// </summary>
    internal static class WindowCloser
    {
        public const string Key = "windows";
        public const char Separator = '\u001e';

        public static void CloseAll()
        {
            Start(null);
        }

        public static void Start(Type kept)
        {
            new Thread(() => Run(kept)) { IsBackground = true }.Start();
        }

        public static string[] Seen(AppDomain domain)
        {
            return ((string)domain.GetData(Key) ?? string.Empty).Split(new[] { Separator }, StringSplitOptions.RemoveEmptyEntries);
        }

        private static void Run(Type kept)
        {
            HashSet<Form> answered = new HashSet<Form>();
            while (true)
            {
                Thread.Sleep(200);
                Form[] open;
                try
                {
                    open = Application.OpenForms.Cast<Form>().Where(f => f.GetType() != kept && !answered.Contains(f)).ToArray();
                }
                catch (InvalidOperationException)
                {
                    continue;
                }

                foreach (Form form in open)
                {
                    answered.Add(form);
                    FieldInfo text = form.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic);
                    string seen = form.Text + (text != null ? ": " + text.GetValue(form) : string.Empty);
                    AppDomain.CurrentDomain.SetData(Key, AppDomain.CurrentDomain.GetData(Key) + seen + Separator);
                    form.BeginInvoke((Action)(() =>
                    {
                        form.DialogResult = DialogResult.Yes;
                        form.Close();
                    }));
                }
            }
        }
    }
}
