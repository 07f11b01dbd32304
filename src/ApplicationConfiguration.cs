namespace Sellalor;

internal static class ApplicationConfiguration {
    public static void Initialize() {
        System.Windows.Forms.Application.EnableVisualStyles();
        System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);
        // SystemAware scales the whole UI by the primary monitor DPI fixed at startup; per-monitor
        // changes are not followed.
        System.Windows.Forms.Application.SetHighDpiMode(System.Windows.Forms.HighDpiMode.SystemAware);
    }
}
