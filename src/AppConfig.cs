/*
 * Holds the program's settings as static fields that the rest of the code reads and writes
 * directly, and persists them in settings.ini under the user's application-data folder. Load fills
 * the fields from the file, leaving current values for missing keys, and Save rewrites the whole
 * file from the fields.
 */
using System.Text;

namespace Sellalor;

/// <summary>
/// Настройки программы: один простой файл «ключ=значение» в папке программы. Пароль попадает в
/// файл, только когда включено «Запомнить меня».
/// </summary>
internal static class AppConfig
{
    /// <summary>
    /// AppName also names the data folder, so changing it moves settings and logs to a new
    /// location.
    /// </summary>
    public const string AppName = "ZALRAREL PRO100 Viewer";

    /// <summary>Папка программы в данных приложений пользователя: настройки и журналы.</summary>
    public static string Dir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), AppName);

    private static string FilePath => Path.Combine(Dir, "settings.ini");

    public static string ServerUrl = "";
    public static string Login = "";
    public static string Password = "";
    public static bool Remember;
    public static string WatchFolder = "";
    public static bool AutoMode;
    /// <summary>
    /// The only setting that defaults to on; it stays true when the file lacks the key.
    /// </summary>
    public static bool AskWhenNoReports = true;
    public static bool LightTheme;

    /// <summary>
    /// Адреса серверов от администратора (ключ servers, через запятую); null — встроенный список
    /// LoginForm.
    /// </summary>
    public static string[]? Servers;

    /// <summary>
    /// Save writes no password unless Remember is on, so after a start without it this stays false
    /// until a password is entered again.
    /// </summary>
    public static bool HasAccount => Login.Length > 0 && Password.Length > 0;

    /// <summary>
    /// Only the first '=' splits a line, so values may contain '='. Lines without '=', or starting
    /// with it, are skipped, unknown keys are ignored, and a repeated key ends with its last value.
    /// A boolean is true only for exactly "1", and fields are not reset first.
    /// </summary>
    public static void Load()
    {
        if (!File.Exists(FilePath)) return;
        foreach (var line in File.ReadAllLines(FilePath, Encoding.UTF8))
        {
            int eq = line.IndexOf('=');
            if (eq <= 0) continue;
            string key = line.Substring(0, eq).Trim(), v = line.Substring(eq + 1).Trim();
            switch (key)
            {
                case "servers":
                    Servers = v.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                        .Select(s => s.Trim().TrimEnd('/')).Where(s => s.Length > 0).ToArray();
                    if (Servers.Length == 0) Servers = null;
                    break;
                case "server": ServerUrl = v; break;
                case "login": Login = v; break;
                case "password": Password = v; break;
                case "remember": Remember = v == "1"; break;
                case "watch_folder": WatchFolder = v; break;
                case "auto_mode": AutoMode = v == "1"; break;
                case "ask_when_no_reports": AskWhenNoReports = v == "1"; break;
                case "light_theme": LightTheme = v == "1"; break;
            }
        }
    }

    /// <summary>
    /// Writes servers only when set and the password only when Remember is on, with booleans as 1
    /// or 0. The file is UTF-8 without a byte-order mark, and the folder is created first for the
    /// very first save.
    /// </summary>
    public static void Save()
    {
        static string B(bool b) => b ? "1" : "0";
        var lines = new List<string>();
        if (Servers != null) lines.Add("servers=" + string.Join(",", Servers));
        lines.Add("server=" + ServerUrl);
        lines.Add("login=" + Login);
        if (Remember) lines.Add("password=" + Password);
        lines.Add("remember=" + B(Remember));
        lines.Add("watch_folder=" + WatchFolder);
        lines.Add("auto_mode=" + B(AutoMode));
        lines.Add("ask_when_no_reports=" + B(AskWhenNoReports));
        lines.Add("light_theme=" + B(LightTheme));
        Directory.CreateDirectory(Dir);
        File.WriteAllLines(FilePath, lines, new UTF8Encoding(false));
    }
}
