/*
 * Shows the sign-in window with a server chosen from a fixed list, login and password fields, a
 * remember-me box and a status line fed by a background server check. Choosing a server or showing
 * the form starts PingAsync, which writes the choice to AppConfig and shows a note when the server
 * does not answer; a newer check cancels the older one. Sign-in goes through DoLoginAsync from the
 * button or from Enter, stores the credentials in AppConfig and closes the form with
 * DialogResult.OK on success. All positions come from a local Layout routine that reruns on resize
 * and whenever the message or note changes.
 */
using System.Diagnostics;

namespace Sellalor;

sealed class LoginForm : Form
{
    /// <summary>Сервер здесь выбирают из списка — администратор меняет только адреса.</summary>
    public static string[] AllowedServers => AppConfig.Servers ?? new[]
    {
        "https://portal.example",
        "https://portal-mirror.example",
        "https://portal-backup.example",
    };

    readonly ComboBox _server = Theme.Combo();
    readonly TextBox _login = Theme.Input();
    readonly TextBox _pass = Theme.Input(true);
    readonly CheckBox _remember = Theme.Check("Запомнить меня");
    /// <summary>
    /// _dot shows the server check status, and SetDot recentres it each time its text changes.
    /// </summary>
    readonly Label _dot = Theme.Text("● проверка сервера…", muted: true);
    readonly Label _msg = Theme.Text("");
    readonly Label _note = Theme.Text("");
    readonly Button _btn = Theme.Primary("Войти");

    public LoginForm()
    {
        Text = "ZALRAREL PRO100 Viewer";
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(900, 620);
        MinimumSize = new Size(720, 560);
        Icon = TrayApp.AppIcon();
        Theme.Apply(this);

        var h1 = Theme.Text("ZALRAREL PRO100 Viewer"); h1.Font = Theme.H1();
        var sub = Theme.Text("Личный кабинет", muted: true); sub.Font = Theme.UI(14);

        _msg.ForeColor = Theme.Err;
        _msg.MaximumSize = new Size(540, 0);
        _msg.TextAlign = ContentAlignment.MiddleCenter;

        _note.ForeColor = Theme.NoteTxt;
        _note.BackColor = Theme.NoteBg;
        _note.MaximumSize = new Size(540, 0);
        _note.Padding = new Padding(14, 10, 14, 10);
        _note.Visible = false;

        _server.Items.AddRange(AllowedServers);
        // The saved ServerUrl is matched case-insensitively after trimming a trailing slash, so a
        // stored address ending in '/' still selects its entry; with no match or no saved URL the
        // first server is chosen.
        _server.SelectedItem = Array.Find(AllowedServers, s =>
            string.Equals(s, AppConfig.ServerUrl?.TrimEnd('/'), StringComparison.OrdinalIgnoreCase)) ?? AllowedServers[0];
        // Each change of server starts a new check, and PingAsync cancels the previous one so a
        // slow reply from the old server cannot overwrite the status.
        _server.SelectedIndexChanged += async (s, e) => await PingAsync();

        _login.Text = AppConfig.Login;
        _pass.Text = AppConfig.Password;
        _remember.Checked = AppConfig.Remember;

        _login.KeyDown += OnEnter;
        _pass.KeyDown += OnEnter;
        _btn.Click += async (s, e) => await DoLoginAsync();

        var lServer = Theme.Text("Сервер");
        var lLogin = Theme.Text("Логин");
        var lPass = Theme.Text("Пароль");

        var buy = new LinkLabel
        {
            Text = "Доступ к сервису можно купить на сайте sales.example",
            AutoSize = true,
            Font = Theme.UI(13),
            LinkColor = Theme.Orange, ActiveLinkColor = Theme.OrangeHover,
            ForeColor = Theme.Mut, BackColor = Color.Transparent,
            LinkBehavior = LinkBehavior.HoverUnderline,
        };
        // The link area starts where the site name occurs in the text and spans 13 characters, the
        // length of that name, so only the name is clickable.
        buy.LinkArea = new LinkArea(buy.Text.IndexOf("sales.example", StringComparison.Ordinal), 13);
        buy.LinkClicked += (s, e) =>
        {
            // The link is opened through the shell so the default browser handles it; any failure
            // to start it is swallowed and the click does nothing.
            try { Process.Start(new ProcessStartInfo("https://sales.example/") { UseShellExecute = true }); }
            catch { }
        };

        Controls.AddRange(new Control[] { h1, sub, _dot, lServer, _server, lLogin, _login, lPass, _pass, _remember, _btn, _msg, _note, buy });

        // Layout recomputes every position from the current client size, placing rows top to
        // bottom with a running y, so each row depends on the height of the row above it.
        void Layout(object? s, EventArgs e)
        {
            int cx = ClientSize.Width / 2;
            // The block of about 470 pixels is centred vertically but never starts above 40; at
            // the initial height of 620, top is (620-470)/2 = 75.
            int top = Math.Max(40, (ClientSize.Height - 470) / 2);

            h1.Location = new Point(cx - h1.Width / 2, top);
            sub.Location = new Point(cx - sub.Width / 2, h1.Bottom + 6);
            _dot.Location = new Point(cx - _dot.Width / 2, sub.Bottom + 10);

            int formW = 360;
            // left is cx-180, so the 360-wide fields are centred on cx; with a 900-wide client
            // they span 270 to 630, and each label is right-aligned 12 pixels before its field.
            int left = cx - 270 + 90; // чтобы подпись стояла перед полем, а не над ним
            int y = _dot.Bottom + 22;

            foreach (var (label, ctrl) in new (Label, Control)[] { (lServer, _server), (lLogin, _login), (lPass, _pass) })
            {
                ctrl.SetBounds(left, y, formW, 30);
                label.Location = new Point(left - 12 - label.Width, y + 6);
                y += 40;
            }
            _remember.Location = new Point(left, y);
            y += 34;
            _btn.SetBounds(cx - 60, y, 120, 38);
            y += 50;

            // The message and note are sized with Measure rather than their current size, so an
            // empty message takes no space and long text wraps at its 540-pixel maximum width.
            var mSize = Measure(_msg);
            _msg.Location = new Point(cx - mSize.Width / 2, y);
            int bottom = y + mSize.Height;

            var nSize = Measure(_note);
            _note.Location = new Point(cx - nSize.Width / 2, bottom + 8);
            // A hidden note adds no height, so the link moves up to follow the message.
            int noteBottom = _note.Visible ? bottom + 8 + nSize.Height : bottom;

            // The purchase link sits 18 pixels below the last block, but it drops to 60 pixels
            // above the bottom edge when there is room.
            buy.Location = new Point(cx - buy.Width / 2, Math.Max(noteBottom + 18, ClientSize.Height - 60));
        }

        Resize += Layout;
        Shown += async (s, e) =>
        {
            // The first layout runs when the form is shown; after that, Resize and the message and
            // note handlers keep it current.
            Layout(null, EventArgs.Empty);
            _login.Focus();
            await PingAsync();
        };
        // Changing the message text or toggling the note changes their heights, so the whole
        // layout runs again.
        _msg.TextChanged += (s, e) => Layout(null, EventArgs.Empty);
        _note.VisibleChanged += (s, e) => Layout(null, EventArgs.Empty);
    }

    /// <summary>
    /// Returns an empty size for empty text; otherwise it asks for the preferred size with the
    /// width limited to MaximumSize.Width, where 0 means no wrap limit.
    /// </summary>
    static Size Measure(Label l) => string.IsNullOrEmpty(l.Text)
        ? Size.Empty
        : l.GetPreferredSize(new Size(l.MaximumSize.Width > 0 ? l.MaximumSize.Width : 0, 0));

    async void OnEnter(object? sender, KeyEventArgs e)
    {
        if (e.KeyCode != Keys.Enter) return;
        // SuppressKeyPress keeps the Enter key from reaching the text box itself.
        e.SuppressKeyPress = true;
        // While a sign-in runs the button is disabled, and Enter is ignored as well.
        if (!_btn.Enabled) return;
        await DoLoginAsync();
    }

    /// <summary>
    /// _ping holds the source for the check in progress, so a new check or closing the form can
    /// cancel it.
    /// </summary>
    CancellationTokenSource? _ping;

    async Task PingAsync()
    {
        _ping?.Cancel();
        _ping = new CancellationTokenSource();
        var ct = _ping.Token;

        SetDot("● проверка сервера…", Theme.Mut);
        // The selected server is written to AppConfig.ServerUrl before the check, so the config
        // follows the combo box even without a sign-in.
        AppConfig.ServerUrl = (string)_server.SelectedItem!;
        bool ok;
        // Any exception from the check counts as the server being unreachable.
        try { ok = await Api.PingAsync(ct); } catch { ok = false; }
        // If a newer check started or the form closed in the meantime, this result is dropped and
        // the status is left to the newer call.
        if (ct.IsCancellationRequested) return;

        if (ok)
        {
            SetDot("● сервер на связи", Theme.Online);
            // Showing or hiding the note fires VisibleChanged, which reruns the layout.
            _note.Visible = false;
        }
        else
        {
            SetDot("● сервер недоступен", Theme.Offline);
            _note.Text = "Сервер не отвечает. Проверьте подключение к интернету —\n" +
                         "если оно есть, возможно, идут технические работы.";
            _note.Visible = true;
        }
    }

    void SetDot(string text, Color color)
    {
        _dot.Text = text; _dot.ForeColor = color;
        // Only the horizontal position is recomputed from the new text width; the vertical
        // position set by Layout is kept.
        _dot.Location = new Point(ClientSize.Width / 2 - Measure(_dot).Width / 2, _dot.Top);
    }

    async Task DoLoginAsync()
    {
        // Only the login is trimmed; the password is used exactly as typed, spaces included.
        string login = _login.Text.Trim(), pass = _pass.Text;
        if (login.Length == 0 || pass.Length == 0)
        {
            _msg.Text = "Введите логин и пароль.";
            return;
        }

        // The disabled button is what stops repeated clicks from starting parallel sign-ins, and
        // the finally block re-enables it on every path.
        _btn.Enabled = false;
        _btn.Text = "Вход…";
        _msg.Text = "";
        try
        {
            // Server, login and password go into AppConfig before AuthAsync is called, and on
            // failure these in-memory values stay as entered.
            AppConfig.ServerUrl = (string)_server.SelectedItem!;
            AppConfig.Login = login;
            AppConfig.Password = pass;

            await Api.AuthAsync(login, pass);

            // Пароль в конфиг пишем ТОЛЬКО здесь, после успеха, и только если просили запомнить.
            AppConfig.Remember = _remember.Checked;
            if (!_remember.Checked) AppConfig.Password = "";
            AppConfig.Save();

            // Но в память — вот он, сразу и насовсем на этот запуск: с паролем проще, чем при каждом действии лезть за ним в конфиг.
            AppConfig.Password = pass;

            // An OK DialogResult is what callers such as SettingsForm check to learn that sign-in
            // succeeded.
            DialogResult = DialogResult.OK;
            Close();
        }
        catch (ApiError e)
        {
            // ApiError messages are shown as they are and the password is selected for retyping;
            // other exceptions only show their message.
            _msg.Text = e.Message;
            _pass.Focus(); _pass.SelectAll();
        }
        catch (Exception ex)
        {
            _msg.Text = ex.Message;
        }
        finally
        {
            _btn.Enabled = true;
            _btn.Text = "Войти";
        }
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        // Cancelling the pending check on close means its result is dropped at the
        // IsCancellationRequested test instead of updating a closed form.
        _ping?.Cancel();
        base.OnFormClosed(e);
    }
}
