using System;
using System.Windows.Forms;

namespace nordavik
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.ThreadException += new System.Threading.ThreadExceptionEventHandler(Application_ThreadException);
            // CatchException sends UI-thread exceptions to Application_ThreadException. It has to
            // be set before the first window is created.
            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
            AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(CurrentDomain_UnhandledException);
            // Blocks until the main form closes.
            Application.Run(new Frm_Main(true));
            // Mono aborts the background threads at exit and waits for each to end; the device queue
            // loop can go on after its abort. Ending here ends them all, as Windows does.
            Environment.Exit(0);
        }

        static void Application_ThreadException(object sender, System.Threading.ThreadExceptionEventArgs ex)
        {
            MessageBox.Show(ex.Exception.Message + "\nApplication will close", "Unhandled Thread Exception", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
            new app_logger("application", true).exception("program.cs", ex.Exception);
        }

        /// <summary>
        /// Covers exceptions raised off the UI thread, which the ThreadException handler does not
        /// receive.
        /// </summary>
        static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs ex)
        {
            MessageBox.Show((ex.ExceptionObject as Exception).Message + "\nApplication will close", "Unhandled UI Exception", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
            new app_logger("application", true).exception("program.cs", ex.ExceptionObject as Exception);
        }
    }
}
