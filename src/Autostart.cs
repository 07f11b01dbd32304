using Microsoft.Win32;

namespace Sellalor;

/// <summary>Автозапуск вместе с Windows: строка в ключе Run текущего пользователя.</summary>
internal static class Autostart
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

    /// <summary>
    /// On writes the start command with -cabinet, so an autostart opens the model list at once;
    /// off removes the value.
    /// </summary>
    public static void Set(bool on)
    {
        using var key = Registry.CurrentUser.CreateSubKey(RunKey);
        if (on) key.SetValue(AppConfig.AppName, "\"" + Application.ExecutablePath + "\" -cabinet");
        else key.DeleteValue(AppConfig.AppName, false);
    }
}
