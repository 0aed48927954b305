/*
 * The splash window: a borderless form with the splash image, run on its own thread by Program
 * until MainForm is up. A timer then closes it, which ends that thread's message loop.
 */
using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

namespace LocalDisp
{
    public class splash : Form
    {
        /// <summary>
        /// Set by MainForm once the main window is shown.
        /// </summary>
        internal static volatile bool IsMainShown = false;

        /// <summary>
        /// Set once the splash form is built. Mono's text measuring, which every form's
        /// constructor uses, is not thread-safe, so Program waits for it before building MainForm.
        /// </summary>
        internal static ManualResetEvent Built = new ManualResetEvent(false);

        private System.Windows.Forms.Timer CloseTimer;

        public splash()
        {
            CloseTimer = new System.Windows.Forms.Timer();
            CloseTimer.Interval = 100;
            CloseTimer.Tick += new EventHandler(CloseTimer_Tick);
            BackgroundImage = global::LocalDisp.Properties.Resources.splash_screen;
            ClientSize = new Size(400, 250);
            FormBorderStyle = FormBorderStyle.None;
            Name = "splash";
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterScreen;
            CloseTimer.Start();
            Built.Set();
        }

        private void CloseTimer_Tick(object sender, EventArgs e)
        {
            if (IsMainShown)
            {
                CloseTimer.Stop();
                Close();
            }
        }
    }
}
