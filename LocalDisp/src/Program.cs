/*
 * Runs the main window on the main thread while a splash form runs its own message loop on a
 * second STA thread, and passes that thread to MainForm.
 */
using System;
using System.Windows.Forms;
using System.Threading;

namespace LocalDisp
{
    static class Program
    {
        /// <summary>
        /// Главная точка входа для приложения.
        /// </summary>
        [STAThread]
        static void Main()
        {

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            thr = new Thread(new ThreadStart(ShowSplash));
            // Marking the thread as background means it cannot keep the process alive once the
            // main loop ends, and WinForms needs STA for the splash form.
            thr.IsBackground = true;
            thr.SetApartmentState(ApartmentState.STA);
            thr.Start();
            splash.Built.WaitOne(3000);

            Application.Run(new MainForm(thr));

        }
        static Thread thr = null;
        static void ShowSplash()
        {
            Application.Run(new splash());
        }
    }
}
