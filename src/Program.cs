/*
 * Starts the application: it installs handlers that turn an unhandled exception into an error box
 * followed by shutdown, then runs MainForm with any command-line arguments as its initial files.
 */
using System;
using System.Threading;
using System.Windows.Forms;

namespace IfcImage
{
    internal static class Program
    {
        [STAThread]
        private static void Main(string[] args)
        {
            // CatchException sends UI-thread exceptions to the ThreadException event instead of
            // the default error dialog.
            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
            Application.ThreadException += new ThreadExceptionEventHandler(OnUiThreadException);
            AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(OnUnhandledException);
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            MainForm form = args == null || args.Length == 0 ? new MainForm() : new MainForm(args);
            Application.Run(form);
        }

        private static void OnUiThreadException(object sender, ThreadExceptionEventArgs e)
        {
            ShowFatalError(e.Exception);
        }

        private static void OnUnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            ImageEngineException imageEngineError = e.ExceptionObject as ImageEngineException;
            // An ImageEngineException is reported through its inner exception; if that is null, a
            // generic message is used.
            Exception exception = imageEngineError != null ? imageEngineError.InnerException : e.ExceptionObject as Exception;
            ShowFatalError(exception ?? new InvalidOperationException("IFC NXT stopped unexpectedly."));
        }

        private static void ShowFatalError(Exception exception)
        {
            string message = exception == null ? "IFC NXT stopped unexpectedly." : exception.Message;
            MessageBox.Show(
                "IFC NXT ran into an unexpected problem and needs to close.\n\n" + message,
                "IFC NXT - Image File Converter",
                MessageBoxButtons.OK,
                MessageBoxIcon.Error);

            // Exits through the message loop when one is running; otherwise ends the process with
            // exit code 1.
            if (Application.MessageLoop)
            {
                Application.Exit();
            }
            else
            {
                Environment.Exit(1);
            }
        }
    }
}
