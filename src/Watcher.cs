namespace Sellalor;

/* Следит за папкой экспорта PRO 100 и собирает заказы.

   Заказ — пара файлов в одной папке: геометрия .obj и выгрузка плагина
   .nwap. Нюансы, заложенные в код:

   • События Created, Changed и Renamed обрабатываются одинаково — по пути
     файла, независимо от того, как он сюда попал.

   • Файл считается готовым, когда он не менялся QuietMs, открывается на
     чтение и его размер с прошлой проверки не изменился.

   • Второй файл пары ищется в той же папке как самый свежий файл другого
     вида; без пары файл ждёт до 30 минут. */
internal sealed class Watcher : IDisposable {
    public const string PackExt = ".nwap";   // выгрузка плагина
    public const string GeomExt = ".obj";   // геометрия

    private const int QuietMs = 3000;       // не менялся дольше этого — файл дописан
    private const int PollMs = 500;
    private const int PairWaitMinutes = 30; // сколько ждать второй файл пары

    private FileSystemWatcher? _fsw;
    private readonly object _lock = new();
    /// <summary>
    /// Paths are compared without regard to case, as Windows file names are.
    /// </summary>
    private readonly Dictionary<string, PendingFile> _pending = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _done = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, DateTime> _waiting = new(StringComparer.OrdinalIgnoreCase); // файл без пары, ждём второй
    private readonly System.Windows.Forms.Timer _timer = new() { Interval = PollMs };

    public event Action<Bundle>? Ready;
    public event Action<string>? Log;
    public bool Running { get; private set; }
    public string? Folder { get; private set; }

    private sealed class PendingFile {
        public DateTime LastChange;
        /// <summary>
        /// -1 never equals a real size, so the first ready check only records the size and restarts
        /// the quiet period.
        /// </summary>
        public long LastSize = -1;
    }

    public Watcher() {
        _timer.Tick += (_, _) => Tick();
    }

    public void Start(string folder) {
        Stop();
        if (string.IsNullOrWhiteSpace(folder)) return;
        try { Directory.CreateDirectory(folder); } catch { }
        if (!Directory.Exists(folder)) { Log?.Invoke("Папка слежения недоступна: " + folder); return; }
        Folder = folder;

        _fsw = new FileSystemWatcher(folder) {
            IncludeSubdirectories = true,
            NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite
        };
        // No filter: the watcher reports every file, and OnAny keeps only the two extensions.
        _fsw.Created += OnChanged;
        _fsw.Changed += OnChanged;
        _fsw.Renamed += (_, e) => OnAny(e.FullPath);
        _fsw.Error += (_, e) => Diag.Log("watcher: сбой слежения — " + e.GetException().Message);
        _fsw.EnableRaisingEvents = true;
        _timer.Start();
        Running = true;
        Diag.Log("watcher: старт, папка " + folder);
        Log?.Invoke("Слежение включено: " + folder);
    }

    public void Stop() {
        _timer.Stop();
        if (_fsw != null) {
            try { _fsw.EnableRaisingEvents = false; _fsw.Dispose(); } catch { }
            _fsw = null;
        }
        // _done survives a restart, so files already handled in this session are not sent again
        // after a folder change.
        lock (_lock) { _pending.Clear(); _waiting.Clear(); }
        Running = false;
    }

    /* Снимает с файла отметку «уже обработан» — следующее событие по нему
       снова попадёт в сборку. */
    public void Forget(string path) {
        // Only the path given exactly is cleared. Case is ignored, but other spellings of the same
        // path are not matched.
        lock (_lock) _done.Remove(path);
    }

    private void OnChanged(object sender, FileSystemEventArgs e) => OnAny(e.FullPath);

    private void OnAny(string path) {
        bool isPack = path.EndsWith(PackExt, StringComparison.OrdinalIgnoreCase);
        bool isObj = path.EndsWith(GeomExt, StringComparison.OrdinalIgnoreCase);
        if (!isPack && !isObj) return;
        lock (_lock) {
            // Files marked done ignore further write events until Forget or a failed pairing
            // clears the mark.
            if (_done.Contains(path)) return;
            if (!_pending.TryGetValue(path, out var pf)) { _pending[path] = pf = new PendingFile(); Diag.Log("watcher: замечен " + path); }
            pf.LastChange = DateTime.UtcNow;
        }
    }

    private void Tick() {
        List<string>? ready = null;
        lock (_lock) {
            foreach (var kv in _pending) {
                // A file must be quiet 3 s and then show the same size on two ready checks. A size
                // change resets the quiet timer, so the minimum is about 3 s plus one 500 ms tick.
                if ((DateTime.UtcNow - kv.Value.LastChange).TotalMilliseconds < QuietMs) continue;
                if (!Bundle.IsFileReady(kv.Key, out var size)) continue;      // занят или уже удалён
                if (size != kv.Value.LastSize) {                             // размер ещё меняется
                    kv.Value.LastSize = size;
                    kv.Value.LastChange = DateTime.UtcNow;
                    continue;
                }
                (ready ??= new List<string>()).Add(kv.Key);
            }
            if (ready != null)
                foreach (var p in ready) { _pending.Remove(p); _done.Add(p); }
        }
        // Pairing and the Ready handlers run outside the lock. Ready can open modal dialogs on
        // this thread.
        if (ready != null) foreach (var path in ready) TryPair(path);
        CheckWaiting();
    }

    /* Есть файл одного вида — ищем второй в той же папке. */
    private void TryPair(string path) {
        bool isPack = path.EndsWith(PackExt, StringComparison.OrdinalIgnoreCase);
        string dir = Path.GetDirectoryName(path) ?? "";
        string? other = FindPair(dir, path, isPack);
        if (other == null) {
            // The done mark is cleared so a rewrite of this file is seen again. The first wait
            // time is kept so the 30-minute limit is not reset.
            lock (_lock) { _done.Remove(path); if (!_waiting.ContainsKey(path)) _waiting[path] = DateTime.UtcNow; }
            Log?.Invoke(isPack
                ? "Файл плагина получен. Теперь сделайте: Файл → Экспорт → Экспорт в obj — в эту же папку."
                : "Геометрия получена. Ждём выгрузку плагина (Файл → Экспорт → ZALRAREL PRO100 Viewer).");
            Diag.Log("watcher: жду пару для " + path);
            return;
        }
        string objPath = isPack ? other : path;
        string packPath = isPack ? path : other;
        // Both files are marked done before building, so a failed CollectPair leaves the pair
        // marked and it is not retried automatically. A partner still settling leaves the pending
        // list too, so it does not mature later on its own.
        lock (_lock) { _done.Add(objPath); _done.Add(packPath); _waiting.Remove(objPath); _waiting.Remove(packPath); _pending.Remove(objPath); _pending.Remove(packPath); }
        Bundle b;
        try {
            b = Bundle.CollectPair(packPath, objPath);
        } catch (Exception e) {
            Diag.Log("watcher: не собрался комплект " + path + " — " + e.Message);
            Log?.Invoke("Не удалось собрать комплект: " + e.Message);
            return;
        }
        Diag.Log($"watcher: готов заказ «{b.OrderName}» ({b.TotalBytes/1024} КБ, текстур {b.Textures.Count})");
        Ready?.Invoke(b);
    }

    /* Какие ждущие файлы уже оказались с парой или устарели (30 мин). */
    private void CheckWaiting() {
        List<string>? waiting;
        lock (_lock) { if (_waiting.Count == 0) return; waiting = new List<string>(_waiting.Keys); }
        foreach (var path in waiting) {
            if (!File.Exists(path)) { lock (_lock) _waiting.Remove(path); continue; }
            bool expired;
            // Example: a file waiting since 10:00 expires on the first tick after 10:30, is
            // dropped from waiting, and is not sent.
            lock (_lock) expired = _waiting.TryGetValue(path, out var since) && (DateTime.UtcNow - since).TotalMinutes > PairWaitMinutes;
            if (expired) {
                lock (_lock) _waiting.Remove(path);
                Diag.Log("watcher: пара так и не появилась — " + path);
                Log?.Invoke("Второй файл не появился за " + PairWaitMinutes + " мин: «" + Path.GetFileName(path) + "» отложен. Повторите выгрузку или отправьте файл вручную из меню программы.");
                continue;
            }
            bool isPack = path.EndsWith(PackExt, StringComparison.OrdinalIgnoreCase);
            if (FindPair(Path.GetDirectoryName(path) ?? "", path, isPack) != null) {
                lock (_lock) _waiting.Remove(path);
                // TryPair finds the pair again itself, so a file that turned busy in between goes
                // straight back to waiting.
                TryPair(path);                 // пара появилась сейчас — собираем
            }
        }
    }

    /* Ищет парный файл: к .nwap — .obj, к .obj — .nwap.
       Пара — самый свежий готовый файл другого вида в папке, ещё не
       обработанный и не старше 30 минут. */
    private string? FindPair(string dir, string path, bool isPack) {
        string ext = isPack ? GeomExt : PackExt;
        string? found = null;
        DateTime foundTime = DateTime.MinValue;
        try {
            // The pattern "*.obj" can also match longer extensions through 8.3 short names, so the
            // exact suffix is checked again below.
            foreach (var f in Directory.GetFiles(dir, "*" + ext)) {
                if (!f.EndsWith(ext, StringComparison.OrdinalIgnoreCase)) continue;
                lock (_lock) { if (_done.Contains(f)) continue; }                // уже отправленный заказ
                if (!Bundle.IsFileReady(f, out _)) continue;
                var t = File.GetLastWriteTimeUtc(f);
                // Files older than 30 minutes by last write time are never paired, even if they
                // were never sent.
                if ((DateTime.UtcNow - t).TotalMinutes > PairWaitMinutes) continue;   // старый остаток
                // Among several candidates the newest by write time wins. Older unsent ones stay
                // in the folder untouched.
                if (t > foundTime) { foundTime = t; found = f; }
            }
        } catch (Exception e) { Diag.Log("watcher: поиск пары не удался — " + e.Message); }
        return found;
    }

    public void Dispose() {
        Stop();
        _timer.Dispose();
    }
}
