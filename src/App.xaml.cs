/*
 * Installs crash handlers at startup that append exception details to a log file beside the
 * executable and then show an error box. Exceptions on the UI thread are marked handled so the app
 * keeps running, while app-domain exceptions are only logged.
 */
using System.Windows;

namespace MCLauncher;

public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        // ExceptionObject need not be an Exception; the cast then gives null, which LogException
        // ignores.
        AppDomain.CurrentDomain.UnhandledException += (s, ex) => LogException(ex.ExceptionObject as Exception);
        this.DispatcherUnhandledException += (s, ex) => {
            LogException(ex.Exception);
            // Setting Handled stops WPF from ending the process for this UI-thread exception.
            ex.Handled = true;
        };
        base.OnStartup(e);
    }

    private void LogException(Exception? ex)
    {
        if (ex == null) return;
        // Any failure while writing the log or showing the box is swallowed, so the handler never
        // throws from inside exception handling.
        try {
            string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "mclauncher_crash.log");
            string content = $"[{DateTime.Now}] CRASH: {ex.Message}\n{ex.StackTrace}\n";
            // Only the first inner exception level is recorded.
            if (ex.InnerException != null) content += $"INNER EXCEPTION: {ex.InnerException.Message}\n{ex.InnerException.StackTrace}\n";
            File.AppendAllText(path, content + "\n\n");
            
            // Show a small MessageBox to alert the user even if window fails to display
            string msg = "An error occurred during startup:\n" + ex.Message;
            if (ex.InnerException != null) msg += "\n\nDetails: " + ex.InnerException.Message;
            msg += "\n\nFull details saved to mclauncher_crash.log";
            System.Windows.MessageBox.Show(msg, "Startup Error", MessageBoxButton.OK, MessageBoxImage.Error);
        } catch {}
    }
}
