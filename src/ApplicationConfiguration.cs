/*
 * Turns on Windows Forms visual styles and GDI-based text rendering for controls.
 */
namespace Sellalor;

internal static class ApplicationConfiguration {
    public static void Initialize() {
        System.Windows.Forms.Application.EnableVisualStyles();
        // This call must come before the first window is created, or Windows Forms throws.
        System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);
    }
}
