using System.Text;

namespace Sellalor;

/// <summary>
/// Диагностика: шаги фоновой загрузки пишутся в файл. Его можно приложить к обращению,
/// и по нему видно, на каком шаге отвалилось.
/// </summary>
internal static class Diag
{
    /// <summary>
    /// 512 KiB cap; trimming runs only once the file exceeds it, so it can briefly grow past by one
    /// line.
    /// </summary>
    private const long MaxBytes = 512 * 1024;
    private static readonly object Lock = new();

    /// <summary>
    /// Lives next to the app's settings; the folder is created on each write, so the path may not
    /// exist yet.
    /// </summary>
    public static string Path => System.IO.Path.Combine(AppConfig.Dir, "trace.log");

    public static void Log(string msg)
    {
        try
        {
            // The lock orders writers within this process only, so trim and append never
            // interleave.
            lock (Lock)
            {
                Directory.CreateDirectory(AppConfig.Dir);
                var p = Path;
                // Не даём файлу разрастись: когда он перевалил за полмегабайта,
                // срезаем первую половину — старое в поддержке не важно.
                if (File.Exists(p) && new FileInfo(p).Length > MaxBytes)
                {
                    var all = File.ReadAllLines(p);
                    // Keeps the later half of the lines; for 1000 lines, lines 500 to 999 stay.
                    File.WriteAllLines(p, all.Skip(all.Length / 2));
                }
                // UTF-8 without a byte order mark, so appended chunks never carry a stray marker
                // mid-file.
                File.AppendAllText(p, DateTime.Now.ToString("HH:mm:ss") + "  " + msg + Environment.NewLine,
                    new UTF8Encoding(false));
            }
        }
        catch { }
    }
}
