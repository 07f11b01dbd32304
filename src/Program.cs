/*
 * Lets only one instance run, installs handlers that log and display unexpected errors, and passes
 * the -tray and -cabinet flags to TrayApp, running its message loop only if it has not already
 * exited.
 */
namespace Sellalor;

static class Program
{
    /// <summary>
    /// Kept in a static field so the mutex stays referenced, and owned, for the whole run.
    /// </summary>
    static Mutex? _single;

    [STAThread]
    static void Main(string[] args)
    {
        // The Global\ prefix makes the name visible across all sessions, so a second copy is
        // refused even when started from another session.
        _single = new Mutex(true, @"Global\ZALRAREL_PRO100_Client", out bool first);
        if (!first)
        {
            MessageBox.Show("Программа уже запущена — её значок в области уведомлений (рядом с часами).",
                "ZALRAREL PRO100 Viewer", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        // This must run before any form is created; it routes UI-thread exceptions to
        // ThreadException instead of ending the process.
        Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
        Application.ThreadException += (_, e) => Report(e.Exception);
        AppDomain.CurrentDomain.UnhandledException += (_, e) => Report(e.ExceptionObject as Exception);

        ApplicationConfiguration.Initialize();

        bool tray = args.Any(a => string.Equals(a, "-tray", StringComparison.OrdinalIgnoreCase));
        bool cabinet = args.Any(a => string.Equals(a, "-cabinet", StringComparison.OrdinalIgnoreCase));
        // Cancelling the first sign-in exits inside the constructor, before there is a loop to end.
        var app = new TrayApp(tray, cabinet);
        if (!app.Exited) Application.Run(app);
    }

    /// <summary>Ошибка не валит программу и показывается понятно; подробности — в error.log.</summary>
    internal static void Report(Exception? ex)
    {
        // ex is null when the unhandled object is not an Exception.
        if (ex == null) return;
        // Logging and the message box each sit in their own try block, so a failure in either
        // never throws out of the handler.
        try
        {
            Directory.CreateDirectory(AppConfig.Dir);
            File.AppendAllText(Path.Combine(AppConfig.Dir, "error.log"),
                DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + Environment.NewLine + ex + Environment.NewLine +
                new string('-', 70) + Environment.NewLine);
        }
        catch { }

        try
        {
            MessageBox.Show("Произошла ошибка, но программа продолжит работу.\n\n" +
                            "Если повторится — пришлите файл:\n" + Path.Combine(AppConfig.Dir, "error.log"),
                "ZALRAREL PRO100 Viewer", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        catch { }
    }
}
