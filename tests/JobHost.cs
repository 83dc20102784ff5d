using System;
using System.Collections.Generic;
using System.Windows.Forms;
using installer;

namespace tests {

    /// <summary>
    /// The entry point of tests.exe: runs one installer job as installer.exe does, in a process of
    /// its own, and clicks the buttons named in CLICK (texts separated by "|") in that order as
    /// they show up in the installer's windows and dialogs.
    /// </summary>
    public static class JobHost {

        [STAThread]
        public static void Main(string[] args) {
            var clicks = new Queue<string>((Environment.GetEnvironmentVariable("CLICK") ?? "").Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries));
            var timer = new Timer { Interval = 500 };
            timer.Tick += (sender, e) => {
                if (clicks.Count > 0 && ClickButton(clicks.Peek())) {
                    clicks.Dequeue();
                }
            };
            timer.Start();
            Installer.Main(args);
        }

        private static bool ClickButton(string text) {
            foreach (Form form in Application.OpenForms) {
                foreach (Control control in form.Controls) {
                    if (control is Button button && button.Visible && button.Enabled && button.Text == text) {
                        button.PerformClick();
                        return true;
                    }
                }
            }
            return false;
        }
    }
}
