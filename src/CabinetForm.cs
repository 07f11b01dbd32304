/*
 * Builds the main window in code: a Models tab listing the account's projects from
 * Api.ProjectsAsync, and a Settings tab for the account. The window does no sending itself; it
 * calls SendManual and SettingsChanged, which its owner sets, and is driven in return through
 * SetBusy and ShowDiscussNews. Reloads go through InvokeAsyncRefresh, which runs on the window's
 * thread and is triggered when the window is first shown, after settings are confirmed and after
 * news is marked read.
 */
using System.Diagnostics;

namespace Sellalor;

/// <summary>
/// Кабинет — единственное окно программы: модели аккаунта и вкладка «Настройки». В ручном режиме
/// закрытие окна завершает программу, в автоматическом окно открывается из трея.
/// </summary>
sealed class CabinetForm : Form
{
    /// <summary>
    /// Set by the owner; while either is null, its button or dialog simply invokes nothing.
    /// </summary>
    public Action? SendManual;
    public Action? SettingsChanged;

    readonly ListView _list = new()
    {
        View = View.Details, FullRowSelect = true, MultiSelect = false, HideSelection = false,
        BorderStyle = BorderStyle.None, BackColor = Theme.Card, ForeColor = Theme.Txt, Font = Theme.UI(13),
    };
    readonly Button _send = Theme.Primary("Отправить модель…");
    readonly Label _state = Theme.Text("Готов", muted: true);
    readonly Label _account = Theme.Text("", muted: true);

    public CabinetForm()
    {
        Text = AppConfig.AppName;
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(900, 600);
        MinimumSize = new Size(720, 480);
        Icon = TrayApp.AppIcon();
        Theme.Apply(this);

        var tabs = new TabControl { Dock = DockStyle.Fill, Font = Theme.UI(13) };
        var models = new TabPage("Модели") { BackColor = Theme.Bg };
        var settings = new TabPage("Настройки") { BackColor = Theme.Bg };
        tabs.TabPages.AddRange(new[] { models, settings });
        Controls.Add(tabs);

        // ---- модели
        _list.Columns.Add("Модель", 260);
        _list.Columns.Add("Папка", 160);
        _list.Columns.Add("Комментарии", 420);
        _list.DoubleClick += (_, _) => OpenSelected();

        var open = Theme.Ghost("Открыть в браузере");
        open.Click += (_, _) => OpenSelected();
        var order = Theme.Ghost("Новый заказ…");
        // The order dialog opens on the watched folder; its return value is not used here.
        order.Click += (_, _) => Dialogs.AskOrder(AppConfig.WatchFolder, "");
        _send.Click += (_, _) => SendManual?.Invoke();
        models.Controls.AddRange(new Control[] { _list, open, order, _send, _state });

        // The list takes the page; the buttons and the state line keep to its bottom edge.
        void Place(object? s, EventArgs e)
        {
            int w = models.ClientSize.Width, h = models.ClientSize.Height;
            // On an 868×560 page the list spans 16 to 852 across and 16 to 464 down, the buttons
            // sit at 474 to 510 and the state line at 524. The send button's right edge, w − 216 +
            // 200, lines up with the list's. Everything is measured from the bottom so it moves on
            // resizing.
            _list.SetBounds(16, 16, w - 32, h - 112);
            open.SetBounds(16, h - 86, 190, 36);
            order.SetBounds(218, h - 86, 150, 36);
            _send.SetBounds(w - 216, h - 87, 200, 38);
            _state.Location = new Point(16, h - 36);
        }
        models.Resize += Place;

        // ---- настройки
        var hAcc = Theme.Text("Учётная запись", bold: true);
        hAcc.Location = new Point(24, 20);
        _account.Location = new Point(24, 46);
        var opts = Theme.Ghost("Настройки…");
        opts.SetBounds(24, 80, 180, 36);
        opts.Click += (_, _) =>
        {
            using var dlg = new SettingsForm();
            // Only OK applies anything: the account line is redrawn, the owner is told and the
            // list is reloaded, since the server or login may have changed.
            if (dlg.ShowDialog(this) != DialogResult.OK) return;
            ShowAccount();
            SettingsChanged?.Invoke();
            InvokeAsyncRefresh();
        };
        var pass = Theme.Ghost("Сменить пароль…");
        pass.SetBounds(216, 80, 180, 36);
        pass.Click += async (_, _) => await ChangePasswordAsync();
        settings.Controls.AddRange(new Control[] { hAcc, _account, opts, pass });

        ShowAccount();
        // Place runs here once because otherwise it runs only on Resize. The first list load also
        // starts now, when the window handle exists.
        Shown += (_, _) => { Place(null, EventArgs.Empty); InvokeAsyncRefresh(); };
    }

    void ShowAccount() => _account.Text = $"{AppConfig.Login} · {AppConfig.ServerUrl}";

    /// <summary>Занятость приходит из трея: пока идёт отправка, второй заказ отсюда не уходит.</summary>
    public void SetBusy(bool busy, string? text)
    {
        _send.Enabled = !busy;
        // A null text picks the default state: "Отправка…" while busy, "Готов" otherwise.
        _state.Text = text ?? (busy ? "Отправка…" : "Готов");
    }

    /// <summary>
    /// Reloads the list on the window's thread without waiting; a closed window or a failed call
    /// leaves things as they are, and the failure goes to the log.
    /// </summary>
    public void InvokeAsyncRefresh()
    {
        // BeginInvoke needs a window handle, so a call before the window is created or after it is
        // disposed does nothing.
        if (IsDisposed || !IsHandleCreated) return;
        // The async lambda runs as async void on the UI thread; its own catch keeps a failed
        // request from escaping as an unhandled exception.
        BeginInvoke(new Action(async () =>
        {
            try { Fill((await Api.ProjectsAsync()).Projects); }
            catch (Exception e) { Diag.Log("cabinet: список не обновлён — " + e.Message); }
        }));
    }

    void Fill(List<Api.Project> projects)
    {
        // The window may close while the request is in flight, so disposal is checked again before
        // the list is touched.
        if (IsDisposed) return;
        _list.BeginUpdate();
        _list.Items.Clear();
        foreach (var p in projects)
            _list.Items.Add(new ListViewItem(new[] { p.Name, p.Folder ?? "", p.DiscussNew > 0 ? Dialogs.DiscussLine(p) : "" }) { Tag = p });
        _list.EndUpdate();
    }

    void OpenSelected()
    {
        if (_list.SelectedItems.Count > 0) OpenLink((Api.Project)_list.SelectedItems[0].Tag);
    }

    static void OpenLink(Api.Project p)
    {
        // A missing link becomes an empty string, which Process.Start refuses; that refusal is
        // swallowed like any other failure to open.
        try { Process.Start(new ProcessStartInfo(p.Link ?? "") { UseShellExecute = true }); }
        catch { /* нет браузера */ }
    }

    /// <summary>Клик по пузырю: новости берутся с сервера заново.</summary>
    public async void ShowDiscussNews()
    {
        try
        {
            var data = await Api.ProjectsAsync();
            // Sorts newest first by comparing DiscussAt as text, which orders correctly in its
            // timestamp format. A missing time counts as "" and sinks to the end.
            ShowDiscussNews(data.Projects.Where(p => p.DiscussNew > 0).OrderByDescending(p => p.DiscussAt ?? "").ToList());
        }
        catch (Exception e) { Diag.Log("cabinet: новости не получены — " + e.Message); }
    }

    public void ShowDiscussNews(List<Api.Project> news)
    {
        if (IsDisposed) return;
        // The callback marks everything read, then reloads the list even when marking failed, so
        // the list shows the server's state either way.
        Dialogs.ShowDiscussNews(this, news, OpenLink, async () =>
        {
            try { await Api.ReadAllAsync(); }
            catch (Exception e) { Diag.Log("cabinet: не отмечено прочитанным — " + e.Message); }
            InvokeAsyncRefresh();
        });
    }

    async Task ChangePasswordAsync()
    {
        // A null result means the dialog was cancelled.
        string? pass = Dialogs.AskNewPassword();
        if (pass == null) return;
        try
        {
            // The password changes on the server first and locally only after that succeeds, so a
            // failed call leaves AppConfig untouched.
            await Api.ChangePasswordAsync(pass);
            // The new password is the one for this run; Save writes it only when "remember" is on.
            AppConfig.Password = pass;
            AppConfig.Save();
            Dialogs.Info("Пароль изменён.", AppConfig.AppName);
        }
        catch (Exception e) { Dialogs.Info("Не удалось сменить пароль:\n" + e.Message, AppConfig.AppName, true); }
    }
}
