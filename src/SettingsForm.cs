/*
 * Edits the watch folder, the auto mode, the colour theme and the account in one dialog. Folder,
 * mode and theme are written only by SaveAndClose, which creates a missing folder, saves
 * AppConfig, updates autostart and repaints every open form; Cancel leaves them unchanged. The
 * account button instead runs LoginForm at once, and that form stores its own result, so a sign-in
 * made here persists even if this dialog is then cancelled.
 */
namespace Sellalor;

/// <summary>
/// Настройки в одном окне, без страниц — чтобы не плодить кнопку «Сохранить» на каждой.
/// Аккаунт лежит здесь же: он для настроек, а не для них самих.
/// </summary>
sealed class SettingsForm : Form
{
    readonly TextBox _folder;
    readonly CheckBox _auto;
    readonly RadioButton _dark, _light;
    readonly Label _account;

    public SettingsForm()
    {
        _folder = Theme.Input();
        _auto = Theme.Check("Автоматический режим: следить за папкой и запускаться вместе с Windows");
        _dark = new RadioButton { Text = "Тёмная", AutoSize = true };
        _light = new RadioButton { Text = "Светлая", AutoSize = true };
        _account = Theme.Text("", muted: true);

        Text = "Настройки — ZALRAREL PRO100 Viewer";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(620, 420);
        ShowInTaskbar = true;
        Icon = TrayApp.AppIcon();
        Theme.Apply(this);

        // ---- учётная запись
        var hAcc = Theme.Text("Учётная запись", bold: true);
        hAcc.Location = new Point(24, 20);
        // HasAccount decides both this label text and the caption of the account button.
        _account.Text = AppConfig.HasAccount ? $"{AppConfig.Login} · {AppConfig.ServerUrl}" : "вход не выполнен";
        _account.Location = new Point(24, 46);
        var logout = Theme.Ghost(AppConfig.HasAccount ? "Сменить" : "Войти…");
        logout.SetBounds(480, 40, 116, 32);
        logout.Click += (s, e) =>
        {
            using var dlg = new LoginForm();
            // Only an OK result from LoginForm updates the label, which then reads the values the
            // login form wrote into AppConfig.
            if (dlg.ShowDialog(this) == DialogResult.OK)
                _account.Text = $"{AppConfig.Login} · {AppConfig.ServerUrl}";
        };

        // ---- папка
        var hFolder = Theme.Text("Папка выгрузки PRO 100", bold: true);
        hFolder.Location = new Point(24, 96);
        _folder.SetBounds(24, 124, 456, 30);
        _folder.Text = AppConfig.WatchFolder;
        var browse = Theme.Ghost("Обзор…");
        browse.SetBounds(492, 123, 104, 32);
        browse.Click += (s, e) =>
        {
            using var dlg = new FolderBrowserDialog
            {
                Description = "Папка, в которой создаются папки заказов",
                SelectedPath = Directory.Exists(_folder.Text) ? _folder.Text : "",
            };
            if (dlg.ShowDialog(this) == DialogResult.OK) _folder.Text = dlg.SelectedPath;
        };

        var dirHint = Theme.Text(
            "Внутри этой папки программа создаёт папку на каждый заказ.\n" +
            "Выгружайте модель из PRO 100 в папку заказа.", muted: true);
        dirHint.Location = new Point(24, 160);

        // ---- авторежим
        _auto.Checked = AppConfig.AutoMode;
        _auto.Location = new Point(24, 212);
        var autoHint = Theme.Text(
            "Включён: программа держится в трее, следит за папкой и стартует с Windows —\n" +
            "закрытие окна сворачивает её в трей.\n" +
            "Выключен: обычная программа, закрытие окна завершает её, автозапуск снимается.", muted: true);
        autoHint.Location = new Point(44, 238);

        // ---- оформление
        var hTheme = Theme.Text("Оформление", bold: true);
        hTheme.Location = new Point(24, 286);
        // The radio buttons sit in their own panel so they form a group apart from the other
        // controls on the form.
        var themePanel = new Panel
        {
            Location = new Point(24, 312), Size = new Size(560, 28), BackColor = Color.Transparent,
        };
        _dark.ForeColor = Theme.Txt; _dark.BackColor = Color.Transparent; _dark.Location = new Point(0, 4);
        _light.ForeColor = Theme.Txt; _light.BackColor = Color.Transparent; _light.Location = new Point(120, 4);
        (AppConfig.LightTheme ? _light : _dark).Checked = true;
        themePanel.Controls.AddRange(new Control[] { _dark, _light });

        var save = Theme.Primary("Сохранить");
        save.SetBounds(452, 364, 144, 38);
        save.Click += (s, e) => SaveAndClose();
        var cancel = Theme.Ghost("Отмена");
        cancel.SetBounds(340, 365, 100, 36);
        cancel.Click += (s, e) => { DialogResult = DialogResult.Cancel; Close(); };

        Controls.AddRange(new Control[]
        {
            hAcc, _account, logout,
            hFolder, _folder, browse, dirHint,
            _auto, autoHint,
            hTheme, themePanel,
            save, cancel,
        });
        // Enter triggers Save and Escape triggers Cancel.
        AcceptButton = save;
        CancelButton = cancel;
    }

    void SaveAndClose()
    {
        // An empty folder is accepted and saved as empty, while a non-empty path that does not
        // exist is created first.
        string folder = _folder.Text.Trim();
        if (folder.Length > 0 && !Directory.Exists(folder))
        {
            try { Directory.CreateDirectory(folder); }
            catch (Exception ex)
            {
                // If creating the folder fails, the error is shown and the dialog stays open with
                // nothing saved.
                Dialogs.Info("Не удалось создать папку:\n" + folder + "\n\n" + ex.Message, "ZALRAREL PRO100 Viewer", true);
                return;
            }
        }

        AppConfig.WatchFolder = folder;
        AppConfig.AutoMode = _auto.Checked;
        // AskWhenNoReports is reset to true on every save, whatever its earlier value.
        AppConfig.AskWhenNoReports = true;
        AppConfig.LightTheme = _light.Checked;
        AppConfig.Save();

        // Autostart is set from the auto mode just saved, so turning the mode off also removes
        // autostart.
        Autostart.Set(AppConfig.AutoMode);

        // Every open form, this one included, is repainted so a theme change shows at once.
        foreach (Form f in Application.OpenForms) Theme.Repaint(f);
        DialogResult = DialogResult.OK;
        Close();
    }
}
