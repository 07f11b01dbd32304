using System.Diagnostics;
using System.Windows.Forms;

namespace Sellalor;

/* Клиент живёт в иконке трея рядом с часами. Двойной щелчок по иконке, или
   пункт «Развернуть» из её меню, открывает кабинет — окно со списком
   моделей. */
internal sealed class TrayApp : ApplicationContext {
    private readonly NotifyIcon _icon;
    private readonly ToolStripMenuItem _miState;
    private readonly ToolStripMenuItem _miAuto;
    private readonly Watcher _watcher = new();
    private readonly Queue<Bundle> _queue = new();
    private bool _busy;
    private string _lastState = "Готов";
    private System.Windows.Forms.Timer _discTimer = new() { Interval = 120000 }; // 2 мин
    private HashSet<string>? _discSeenKeys; // имена+счётчики моделей, уже показанных карточками
    private bool _discPolling;
    private bool _discBalloon; // последний пузырь именно с новостью «Обсуждений»
    private CabinetForm? _cabinet; // единственное окно пульта: список моделей и вкладка «Настройки»
    private bool _updShown;        // свежая версия для этой программы уже спрошена в этом сеансе
    public bool Exited { get; private set; } // ExitApp уже был — в том числе ещё в конструкторе
    private bool _started;         // окна первого запуска позади, кабинет уже мог открыться

    public TrayApp(bool silent, bool openCabinet = false) {
        AppConfig.Load();

        _miState = new ToolStripMenuItem("Готов") { Enabled = false };
        _miAuto = new ToolStripMenuItem("Автоматический режим") {
            CheckOnClick = true,
            Checked = AppConfig.AutoMode
        };
        _miAuto.Click += (_, _) => ToggleAuto(_miAuto.Checked);

        var menu = new ContextMenuStrip { ShowImageMargin = false };
        menu.Items.Add(_miState);
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("Развернуть", null, (_, _) => OpenCabinet());
        menu.Items.Add("Настройки…", null, (_, _) => OpenSettings());
        menu.Items.Add("Кабинет в браузере", null, (_, _) => OpenCabinetInBrowser());
        menu.Items.Add("Открыть папку выгрузок", null, (_, _) => OpenWatchFolder());
        menu.Items.Add(_miAuto);
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("Выход", null, (_, _) => ExitApp());

        _icon = new NotifyIcon {
            Icon = LoadIcon(),
            Text = "ZALRAREL PRO100 Viewer",
            Visible = true,
            ContextMenuStrip = menu
        };
        _icon.DoubleClick += (_, _) => OpenCabinet();
        // пузырь о новых комментариях открывает список моделей
        // перед человеком — ровно тот же переход, что и двойной щелчок
        _icon.BalloonTipClicked += (_, _) => {
            if (!_discBalloon) return;
            OpenCabinet();
            if (_cabinet is { IsDisposed: false } cab) cab.ShowDiscussNews();
        };

        // Watcher events are raised from its Windows Forms timer tick, so bundles and log messages
        // reach this class on the UI thread and _busy and _queue need no lock.
        _watcher.Ready += OnBundleReady;
        _watcher.Log += msg => SetState(msg);
        // The Tick handler is async void. PollDiscussAsync catches its own exceptions and skips a
        // tick while a previous poll is still running, so overlapping ticks do nothing.
        _discTimer.Tick += async (_, _) => await PollDiscussAsync();
        _discTimer.Start();
        // The first poll runs right away instead of waiting two minutes for the first tick.
        _ = PollDiscussAsync();

        if (AppConfig.AutoMode) StartWatch();

        if (openCabinet) {
            OpenCabinet();              // автозапуск: сразу окно со списком
        } else if (!silent) {
            if (!AppConfig.HasAccount) {
                if (OpenLogin()) OpenSettings();
            } else if (string.IsNullOrEmpty(AppConfig.WatchFolder)) {
                OpenSettings();
            }
            if (!AppConfig.AutoMode) OpenCabinet();
            else if (AppConfig.HasAccount && !string.IsNullOrEmpty(AppConfig.WatchFolder))
                Balloon("Программа работает в трее", "Слежение за папкой включено.");
        }
        // The tray icon stays hidden only in manual mode when started interactively. There the
        // cabinet window is the whole program and closing it exits.
        _icon.Visible = AppConfig.AutoMode || openCabinet || silent;
        _started = true;
    }

    private void OpenWatchFolder() {
        try {
            Directory.CreateDirectory(AppConfig.WatchFolder);
            Process.Start(new ProcessStartInfo("explorer.exe", "\"" + AppConfig.WatchFolder + "\"") {
                UseShellExecute = true
            });
        } catch (Exception ex) {
            Dialogs.Info("Не удалось открыть папку:\n" + ex.Message, AppConfig.AppName, true);
        }
    }

    private void OpenCabinetInBrowser() {
        try {
            Process.Start(new ProcessStartInfo(AppConfig.ServerUrl.TrimEnd('/') + "/cabinet") { UseShellExecute = true });
        } catch { /* нет браузера */ }
    }

    private void SendManual() {
        if (!EnsureReady()) return;
        using var dlg = new OpenFileDialog {
            Title = "Выберите выгрузку модели",
            Filter = "Выгрузка ZALRAREL PRO100 Viewer (*.nwap)|*.nwap|Модель PRO 100 (*.obj)|*.obj",
            InitialDirectory = Directory.Exists(AppConfig.WatchFolder) ? AppConfig.WatchFolder : null
        };
        if (dlg.ShowDialog() != DialogResult.OK) return;
        // Clearing the done mark lets a later watcher event for the same file build a bundle again
        // after it is sent by hand.
        _watcher.Forget(dlg.FileName);
        Bundle b = dlg.FileName.EndsWith(Watcher.PackExt, StringComparison.OrdinalIgnoreCase)
            ? Bundle.CollectPack(dlg.FileName)
            : Bundle.Collect(dlg.FileName, AppConfig.WatchFolder);
        OnBundleReady(b);
    }

    /* Окно кабинета одно на приложение. */
    private void OpenCabinet() {
        if (!EnsureReady()) {
            // In manual mode, with no account or folder and no open window, there is nothing left
            // to run, so the process exits.
            if (!AppConfig.AutoMode && (_cabinet == null || _cabinet.IsDisposed)) ExitApp();
            return;
        }
        if (_cabinet != null && !_cabinet.IsDisposed) {
            if (_cabinet.WindowState == FormWindowState.Minimized) _cabinet.WindowState = FormWindowState.Normal;
            _cabinet.Activate();            // кабинет уже открыт — на передний план
            return;
        }
        _cabinet = new CabinetForm {
            SendManual = SendManual,
            SettingsChanged = ApplySettings
        };
        _cabinet.FormClosed += (_, _) => {
            _cabinet = null;
            // This runs when the window closes, so in manual mode closing the cabinet also ends
            // the process.
            if (!AppConfig.AutoMode) ExitApp();         // в ручном режиме программа целиком в окне
            else _icon.Visible = true;                   // в трее закрыли только окно
        };
        _cabinet.Show();
        // A window opened during an upload must show the busy state at once, because SetBusy is
        // otherwise pushed only on the next state change.
        if (_busy) _cabinet.SetBusy(true, _lastState);
    }

    /* Только вход — когда на машине ещё нет аккаунта или сервер его не принял. */
    private bool OpenLogin() {
        using var dlg = new LoginForm();
        return dlg.ShowDialog() == DialogResult.OK;
    }

    private void OpenSettings() {
        using var dlg = new SettingsForm();
        if (dlg.ShowDialog() != DialogResult.OK) return;
        ApplySettings();
    }

    public void ApplySettings() {
        _miAuto.Checked = AppConfig.AutoMode;
        if (AppConfig.AutoMode) StartWatch();
        else _watcher.Stop();
        SetState(AppConfig.AutoMode ? "Слежение включено" : "Готов");
        _icon.Visible = AppConfig.AutoMode || (_cabinet is { IsDisposed: false });
        // В ручном режиме окно моделей — всё приложение; если его закрыли,
        // оставлять процесс в трее незачем, слежения нет и пользоваться нечем.
        // При первом запуске окно ещё впереди — его откроет конструктор.
        if (_started && !AppConfig.AutoMode && (_cabinet == null || _cabinet.IsDisposed)) ExitApp();
    }

    private void ToggleAuto(bool on) {
        AppConfig.AutoMode = on;
        AppConfig.Save();
        // Checking auto mode in the menu also turns autostart on, so the tray watcher starts with
        // Windows.
        Autostart.Set(on);
        if (on) StartWatch();
        else { _watcher.Stop(); SetState("Слежение выключено"); }
    }

    private void StartWatch() {
        if (string.IsNullOrWhiteSpace(AppConfig.WatchFolder)) return;   // без папки следить не за чем
        _watcher.Start(AppConfig.WatchFolder);
    }

    private void ExitApp() {
        Exited = true;
        _discTimer.Stop();
        _watcher.Dispose();
        _icon.Visible = false;
        _icon.Dispose();
        ExitThread();
    }

    private void OnBundleReady(Bundle b) {
        Diag.Log("tray: получен заказ «" + b.OrderName + "»" + (_busy ? " (в очередь)" : ""));
        // Only one upload runs at a time. The rest wait in FIFO order and are started from the
        // finally block of ProcessAsync.
        if (_busy) { _queue.Enqueue(b); SetState("В очереди: " + b.OrderName); return; }
        _ = ProcessAsync(b);
    }

    private async Task ProcessAsync(Bundle b) {
        _busy = true;
        bool delivered = false;
        try {
            if (!EnsureReady()) return;
            // Sealed bundles skip the missing-reports prompt. "Wait" rebuilds the bundle from the
            // same .obj and asks again until reports appear, the user uploads anyway, or cancels.
            while (AppConfig.AskWhenNoReports && !b.IsSealed) {
                var missing = b.MissingReports();
                if (missing.Count == 0) break;
                var choice = Dialogs.AskMissing(b.OrderName, missing);
                if (choice == Dialogs.MissingChoice.Cancel) {
                    SetState("Отменено: " + b.OrderName); return;
                }
                if (choice == Dialogs.MissingChoice.Upload) break;
                // This rebuild uses Collect, not CollectPair, so the pack found the first time is
                // looked up again.
                b = Bundle.Collect(b.ObjPath, AppConfig.WatchFolder); // ещё не сформированы — подождём
            }

            SetState(b.IsSealed ? "Найдена выгрузка: " + b.OrderName : "Упаковка: " + b.OrderName);
            Balloon("Отправляем модель " + b.OrderName,
                b.IsSealed ? "Зашифрованная выгрузка уходит на сервер." : "Модель уходит на сервер, это займёт немного времени.");

            string? zip = null;
            try {
                // Packing runs off the UI thread. The zip is a temporary file deleted in the inner
                // finally whether or not the upload succeeds.
                zip = await Task.Run(() => b.MakeZip());
                Diag.Log($"tray: архив {new FileInfo(zip).Length / 1024} КБ, отправка на {AppConfig.ServerUrl}");
                SetState("Отправка: " + b.OrderName);
                var res = await Api.UploadAsync(zip, b.OrderName, s => SetState(s));
                Diag.Log("tray: успех, ссылка " + res.Link);
                delivered = true;
                SetState("Готово: " + b.OrderName);
                Balloon("Заказ " + b.OrderName + " загружен", "Ссылка скопирована в буфер обмена.");
                List<string>? folders = null;
                // Failing to fetch the folder list must not turn a finished upload into an error,
                // so it is only logged and ShowResult receives null.
                try { folders = (await Api.ProjectsAsync()).Folders; }
                catch (Exception e) { Diag.Log("tray: папки не получены — " + e.Message); }
                Dialogs.ShowResult(b.OrderName, res, folders);
                if (_cabinet is { IsDisposed: false } doneCab) doneCab.InvokeAsyncRefresh();
            } finally {
                if (zip != null) try { File.Delete(zip); } catch { }
            }
        } catch (ApiError ex) {
            Diag.Log("tray: ошибка сервера — " + ex.Message + (ex.AuthFailed ? " (авторизация)" : ""));
            SetState("Ошибка: " + ex.Message);
            // On an auth failure the login dialog is shown, but this order is not retried. It
            // stays on disk.
            if (ex.AuthFailed) {
                Dialogs.Info("Сервер не принял логин или пароль.", AppConfig.AppName, true);
                OpenLogin();
            } else {
                Dialogs.Info("Не удалось загрузить заказ «" + b.OrderName + "»:\n\n" + ex.Message, AppConfig.AppName, true);
            }
        } catch (Exception ex) {
            Diag.Log("tray: непредвиденная ошибка — " + ex);
            SetState("Ошибка");
            Dialogs.Info("Непредвиденная ошибка:\n\n" + ex.Message, AppConfig.AppName, true);
        } finally {
            // доставленную запечатанную выгрузку клиент не копит — убираем её
            // со своего диска, свои файлы заказа он бережёт; недоставленная остаётся
            CleanupUpload(b, delivered);
            _busy = false;
            if (_cabinet is { IsDisposed: false } busyCab) busyCab.SetBusy(false, _lastState);
            // The next order is started without being awaited. _busy was just cleared, and
            // ProcessAsync sets it again at once.
            if (_queue.Count > 0) _ = ProcessAsync(_queue.Dequeue());
        }
    }

    /* Файлы запечатанной выгрузки после доставки клиенту больше не нужны:
       удаляем их с диска. Отметку у слежения снимаем в любом случае — новая
       выгрузка тех же файлов снова попадёт в сборку. */
    private void CleanupUpload(Bundle? b, bool delivered) {
        if (b == null || !b.IsSealed) return;
        foreach (string file in b.AllFiles()) {
            try {
                if (delivered && File.Exists(file)) File.Delete(file);
                // The done mark is cleared even when the delete fails, so a file left on disk can
                // be picked up again by a later event.
                _watcher.Forget(file);
            } catch (Exception e) { Diag.Log("tray: не удалось удалить " + file + " — " + e.Message); }
        }
    }

    /* Свежая версия для этой программы — спросить человека один раз за
       сеанс. */
    private void ShowUpdateOnce(Api.Cabinet? data) {
        if (_updShown || data?.Update is not { } u) return;
        // The prompt is skipped, without marking it shown, when the update is disabled, has no URL
        // or is not newer. A later poll can still ask.
        if (!u.Enabled || string.IsNullOrWhiteSpace(u.Url) || !Api.IsNewer(u.Version)) return;
        _updShown = true;
        if (MessageBox.Show($"Вышло обновление ZALRAREL PRO100 Viewer {u.Version}.\n" +
                $"У вас установлена версия {Api.ClientVersion}.\n\n" +
                "Обновление ставит и программу, и плагин для PRO 100.\nСкачать сейчас?",
                "Доступно обновление", MessageBoxButtons.YesNo, MessageBoxIcon.Information) != DialogResult.Yes) return;
        try { Process.Start(new ProcessStartInfo { FileName = u.Url, UseShellExecute = true }); } catch (Exception e) { Diag.Log("не открылась ссылка обновления: " + e.Message); }
    }

    /* Периодическая проверка «есть ли новые комментарии». Пока идёт
       отправка или нет аккаунта, опрос пропускается. */
    private async Task PollDiscussAsync() {
        // No poll runs during an upload. The skipped tick is not retried until the next two-minute
        // interval.
        if (_discPolling || _busy || !AppConfig.HasAccount) return;
        _discPolling = true;
        try {
            var data = await Api.ProjectsAsync();
            ShowUpdateOnce(data);
            var news = data.Projects.Where(p => p.DiscussNew > 0)
                .OrderByDescending(p => p.DiscussAt ?? "").ToList();
            if (_cabinet is { IsDisposed: false } openCab) openCab.InvokeAsyncRefresh();     // открытая карточка-читалка обновит свои обсуждения
            // With no news the seen set is reset to empty, not null. The next news then counts as
            // fresh, not as the first poll.
            if (news.Count == 0) { _discSeenKeys = new(); return; }
            // показываем только то, что человек ещё не видел: новая модель
            // или увеличившееся число откликов в уже известной
            var keys = new HashSet<string>(news.Select(p => p.Name + "|" + p.DiscussNew));
            bool first = _discSeenKeys == null;
            bool fresh = _discSeenKeys != null && !keys.IsSubsetOf(_discSeenKeys);
            _discSeenKeys = keys;
            // The first poll of a session always announces existing news. Later polls announce
            // only keys not seen before.
            if (!first && !fresh) return;
            int total = news.Sum(p => p.DiscussNew);
            var p1 = news[0];
            if (_icon.Visible)
                Balloon("Новые комментарии: " + total,
                    Dialogs.DiscussLine(p1) + (news.Count > 1 ? "\nи ещё моделей с правками: " + (news.Count - 1) : "")
                    + "\nНажмите, чтобы открыть список.", discuss: true);
            else if (_cabinet is { IsDisposed: false } newsCab) newsCab.ShowDiscussNews(news); // иконки в трее нет — карточки в окне
        } catch (Exception e) { Diag.Log("discuss poll: " + e.Message); }
        finally { _discPolling = false; }
    }

    private bool EnsureReady() {
        if (!AppConfig.HasAccount) {
            OpenLogin();
            return AppConfig.HasAccount;
        }
        if (string.IsNullOrWhiteSpace(AppConfig.WatchFolder)) {
            Dialogs.Info("Не задана папка для выгрузок PRO 100.", AppConfig.AppName);
            OpenSettings();
            return !string.IsNullOrWhiteSpace(AppConfig.WatchFolder);
        }
        return true;
    }

    private void SetState(string text) {
        _lastState = text;
        _miState.Text = text;
        string tip = AppConfig.AppName + " — " + text;
        // NotifyIcon.Text throws past 63 characters, so the tooltip is cut to 62.
        _icon.Text = tip.Length > 62 ? tip[..62] : tip;
        // The cabinet receives the state text only while busy. Watcher and idle messages pass
        // null.
        if (_cabinet is { IsDisposed: false } cab) cab.SetBusy(_busy, _busy ? text : null);       // кабинету отдаётся именно занятость, а не любой таймерный опрос
    }

    private void Balloon(string title, string text, bool discuss = false) {
        // The flag is overwritten by every balloon, so a click on an older news balloon after an
        // upload balloon does not open the news.
        _discBalloon = discuss;         // клик по пузырю обрабатывается в зависимости от причины
        try {
            _icon.BalloonTipTitle = title;
            _icon.BalloonTipText = text;
            // Discussion news stays shown 10 s, other notices 4 s.
            _icon.ShowBalloonTip(discuss ? 10000 : 4000);
        } catch { /* пузырь мог погаснуть */ }
    }

    /* ---- общая иконка программы ---- */

    public static Icon AppIcon() => LoadIcon();

    private static Icon LoadIcon() {
        try {
            using var stream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("Sellalor.Assets.app.ico");
            if (stream != null) return new Icon(stream);
        } catch { }
        // A missing or unreadable embedded icon falls back to the stock application icon instead
        // of failing startup.
        return SystemIcons.Application;
    }
}
