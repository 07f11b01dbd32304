/*
 * Builds the application's dark-styled WinForms dialogs. Each method creates a Form, styles it
 * through Theme, places controls at fixed pixel coordinates, and passes the user's answer back
 * through a local variable that the button click lambdas capture. The modal helpers that return a
 * value block in ShowDialog and then return null, or Cancel, when the confirming button was not
 * used. ShowResult calls Api as soon as the user changes a combo box and logs failures with Diag.
 * ShowDiscussNews is different: it shows a non-modal window, returns at once and reports back
 * through callbacks.
 */
using System.Diagnostics;

namespace Sellalor;

/// <summary>
/// Диалоги в стиле приложения: тёмная плитка, фирменные кнопки. Раньше стоял системный MessageBox —
/// светло-серый, с синими кнопками, совершенно не смотрелся в тёмном окне.
/// </summary>
internal static class Dialogs
{
    /// <summary>
    /// Modal message box. The client height starts at 10 because the label's wrapped height is not
    /// known until layout; the Shown handler then sizes the form and places the button. With error
    /// set, the text uses the Theme.Err colour.
    /// </summary>
    public static void Info(string text, string title = "ZALRAREL PRO100 Viewer", bool error = false)
    {
        using var f = new Form
        {
            Text = title,
            FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false,
            StartPosition = FormStartPosition.CenterScreen,
            ClientSize = new Size(460, 10), ShowInTaskbar = false
        };
        Theme.Apply(f);

        // A MaximumSize of 420 wide and 0 high, together with AutoSize, makes the label wrap at
        // 420 px and grow downward as far as the text needs.
        var lbl = new Label
        {
            Text = text, ForeColor = error ? Theme.Err : Theme.Txt, Font = Theme.UI(14f),
            Location = new Point(20, 20), MaximumSize = new Size(420, 0), AutoSize = true
        };
        f.Controls.Add(lbl);

        var ok = Theme.Primary("Понятно");
        ok.Size = new Size(120, 34);
        ok.Click += (_, _) => f.Close();
        f.Controls.Add(ok);

        // Runs once the label is laid out. The form gets 70 px below the label, and the button
        // sits 20 px under it and 140 px from the right edge. For example, a label bottom of 80
        // gives a 460×150 client area with the button at (320, 100).
        f.Shown += (_, _) =>
        {
            f.ClientSize = new Size(460, lbl.Bottom + 70);
            ok.Location = new Point(f.ClientSize.Width - 140, lbl.Bottom + 20);
        };
        f.AcceptButton = ok;
        f.ShowDialog();
    }

    /// <summary>Простой ввод строкой — замена InputBox, тоже тёмный. multiline — для комментариев. owner
    /// — чтобы окно всплывало по центру над владельцем, а не посреди экрана.</summary>
    public static string? AskText(string title, string value, bool password = false, IWin32Window? owner = null,
        bool multiline = false)
    {
        // Stays null unless Save is clicked, so closing by Cancel, Esc or the close box returns
        // null, which callers treat as cancellation.
        string? result = null;
        using var f = new Form
        {
            // Заголовок окна — всегда имя приложения; вопрос уходит в надпись внутри окна.
            Text = "ZALRAREL PRO100 Viewer", FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false,
            StartPosition = owner != null ? FormStartPosition.CenterParent : FormStartPosition.CenterScreen,
            ClientSize = new Size(470, 150), ShowInTaskbar = false
        };
        Theme.Apply(f);

        var lbl = Theme.Text(title);
        lbl.Location = new Point(20, 18);
        lbl.MaximumSize = new Size(430, 0);
        // Measures the wrapped label height at 430 px before the form is shown, so the input and
        // buttons can be positioned up front; the input starts 10 px below the label.
        int labelH = lbl.GetPreferredSize(new Size(430, 0)).Height;
        int inputTop = 18 + labelH + 10;

        var box = Theme.Input(password);
        // Многострочное поле — для вопросов заказчику: с одной строкой никуда не влезет.
        int inputH = multiline ? 96 : 28;
        // The multiline box scrolls vertically, takes Enter as a newline and is capped at 4000
        // characters.
        if (multiline)
        {
            box.Multiline = true;
            box.ScrollBars = ScrollBars.Vertical;
            box.AcceptsReturn = true;
            box.MaxLength = 4000;
        }
        box.SetBounds(20, inputTop, 430, inputH);
        box.Text = value ?? "";

        // Buttons go 16 px below the input and the form ends 50 px below them. For example, a 20
        // px single-line label gives inputTop 48, btnTop 92 and a client height of 142.
        int btnTop = inputTop + inputH + 16;
        var ok = Theme.Primary("Сохранить");
        ok.SetBounds(330, btnTop, 120, 34);
        var cancel = Theme.Ghost("Отмена");
        cancel.SetBounds(210, btnTop + 1, 104, 32);

        // Save returns the box text even when it is empty, so "" (saved blank) stays distinct from
        // null (cancelled).
        ok.Click += (_, _) => { result = box.Text ?? ""; f.Close(); };
        cancel.Click += (_, _) => f.Close();
        f.Controls.AddRange(new Control[] { box, lbl, ok, cancel });
        f.ClientSize = new Size(470, btnTop + 50);
        // В многострочном Enter нужен для новой строки — не выделяем его под «Сохранить».
        f.AcceptButton = multiline ? null : ok;
        f.CancelButton = cancel;
        // On show, focus moves to the input. A single-line box selects its text so typing replaces
        // it; a multiline box puts the caret at the end so the user can add to the existing text.
        f.Shown += (_, _) =>
        {
            f.Activate();
            box.Focus();
            if (!multiline) { box.SelectAll(); return; }
            box.SelectionStart = box.TextLength;
            box.SelectionLength = 0;
        };
        // CenterParent only takes effect when an owner is passed to ShowDialog, which is why the
        // owner decides both the start position and the call.
        if (owner != null) f.ShowDialog(owner); else f.ShowDialog();
        return result;
    }

    /// <summary>Диалог «Новый заказ»: номер/имя — папка в WATCH_FOLDER создаётся автоматически,
    /// дальше работник выгружает туда модель. Возвращает путь папки, или null, если отменили.</summary>
    public static string? AskOrder(string watchFolder, string suggest)
    {
        // Stays null unless the order folder was created, so closing the dialog any other way
        // returns null.
        string? result = null;
        using var f = new Form
        {
            Text = "Новый заказ", FormBorderStyle = FormBorderStyle.FixedDialog,
            MaximizeBox = false, MinimizeBox = false,
            StartPosition = FormStartPosition.CenterScreen,
            ClientSize = new Size(470, 210), ShowInTaskbar = false
        };
        Theme.Apply(f);

        var lbl = Theme.Text("Номер (имя) заказа:", false, true);
        lbl.Location = new Point(20, 20);
        var box = Theme.Input();
        box.SetBounds(20, 48, 430, 28);
        box.Text = suggest ?? "";

        var hint = Theme.Text(
            "Программа создаст папку с этим именем и откроет её.\n" +
            "Выгрузите в неё модель из PRO 100: Файл → Экспорт → Экспорт в obj.\n" +
            "Там же сохраните отчёты (список деталей, материалы, элементы).",
            true, false);
        hint.Location = new Point(20, 86);
        hint.MaximumSize = new Size(430, 0);

        var ok = Theme.Primary("Создать и открыть");
        ok.SetBounds(240, 160, 210, 34);
        var cancel = Theme.Ghost("Отмена");
        cancel.SetBounds(20, 160, 120, 34);

        // A blank or whitespace-only name keeps the dialog open and refocuses the box. Each
        // character that is invalid in a file name becomes '-', so "12/34" turns into "12-34".
        ok.Click += (_, _) =>
        {
            string order = (box.Text ?? "").Trim();
            if (order.Length == 0) { box.Focus(); return; }
            foreach (var ch in Path.GetInvalidFileNameChars()) order = order.Replace(ch, '-');
            try
            {
                string dir = Path.Combine(watchFolder, order);
                // CreateDirectory does not fail when the folder already exists, so an existing
                // order name simply reopens that folder. If any step here throws, an error box
                // appears and the dialog stays open.
                Directory.CreateDirectory(dir);
                result = dir;
                // Открыть проводник прямо в папке заказа — работник сразу видит, куда выгружать.
                Process.Start(new ProcessStartInfo("explorer.exe", "\"" + dir + "\"") { UseShellExecute = true });
                f.Close();
            }
            catch (Exception ex) { Info("Не удалось создать папку:\n" + ex.Message, error: true); }
        };
        cancel.Click += (_, _) => f.Close();
        f.Controls.AddRange(new Control[] { lbl, box, hint, ok, cancel });
        f.AcceptButton = ok;
        f.CancelButton = cancel;

        f.ShowDialog();
        return result;
    }

    /// <summary>Диалог смены пароля администратора. Возвращает новый пароль или null при отмене.
    /// Так же, как при входе: у каждого поля глазок, чтобы видеть, что набрано.</summary>
    public static string? AskNewPassword()
    {
        // Stays null unless both fields pass validation and Save is clicked.
        string? result = null;
        using var f = new Form
        {
            Text = "Сменить пароль", FormBorderStyle = FormBorderStyle.FixedDialog,
            MaximizeBox = false, MinimizeBox = false,
            StartPosition = FormStartPosition.CenterScreen,
            ClientSize = new Size(460, 250), ShowInTaskbar = false
        };
        Theme.Apply(f);

        var l1 = Theme.Text("Новый пароль:", false, true);
        l1.Location = new Point(20, 20);
        var pass1Box = Theme.Input(password: true);
        pass1Box.SetBounds(20, 46, 420, 28);
        Theme.AddEye(pass1Box);

        var l2 = Theme.Text("Ещё раз:", false, true);
        l2.Location = new Point(20, 86);
        var pass2Box = Theme.Input(password: true);
        pass2Box.SetBounds(20, 112, 420, 28);
        Theme.AddEye(pass2Box);

        var hint = Theme.Text("Минимум 6 символов, без пробелов.", true, false);
        hint.Location = new Point(20, 148);
        var err = Theme.Text("", true, false);
        err.ForeColor = Theme.Err;
        err.Location = new Point(20, 172);

        // «Сохранить» справа, «Отмена» слева.
        var ok = Theme.Primary("Сохранить");
        ok.SetBounds(250, 200, 190, 34);
        var cancel = Theme.Ghost("Отмена");
        cancel.SetBounds(20, 200, 120, 34);

        // Checks run in order: the two fields must match, then the password needs at least 6
        // characters and no whitespace. An error goes into the red label and focus moves to the
        // field to fix. For example, a matching "abc 123" has length 7 but fails on the space.
        ok.Click += (_, _) =>
        {
            var p1 = pass1Box.Text ?? ""; var p2 = pass2Box.Text ?? "";
            if (p1 != p2) { err.Text = "Пароли не совпадают."; pass2Box.Focus(); return; }
            if (p1.Length < 6 || p1.Any(char.IsWhiteSpace)) { err.Text = "Пароль: минимум 6 символов, без пробелов."; pass1Box.Focus(); return; }
            result = p1;
            f.Close();
        };
        cancel.Click += (_, _) => f.Close();
        f.Controls.AddRange(new Control[] { l1, pass1Box, l2, pass2Box, hint, err, ok, cancel });
        f.AcceptButton = ok;
        f.CancelButton = cancel;

        f.ShowDialog();
        return result;
    }

    /// <summary>Заказ добрался, а отчётов PRO 100 в нём нет. Решение принимает работник: либо
    /// включить в модели галочки экспорта и перевыгрузить, либо отправить так — модель покажется,
    /// но без названий и размеров деталей.</summary>
    public enum MissingChoice { Cancel, Upload, Recheck }

    /// <summary>
    /// Starts as Cancel, so closing the window with the close box reports Cancel, the same as the
    /// Cancel button.
    /// </summary>
    public static MissingChoice AskMissing(string order, List<string> missing)
    {
        var choice = MissingChoice.Cancel;
        using var f = new Form
        {
            Text = "Не хватает отчётов PRO 100",
            FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false,
            StartPosition = FormStartPosition.CenterScreen,
            ClientSize = new Size(520, 300), ShowInTaskbar = true, TopMost = true
        };
        Theme.Apply(f);

        var lbl = Theme.Text($"Заказ «{order}»: модель найдена, но нет отчётов", false, true);
        lbl.Location = new Point(20, 18);
        lbl.MaximumSize = new Size(480, 0);

        // Puts each missing report on its own indented bullet line below the header.
        var list = Theme.Text("Не обнаружено:\n   • " + string.Join("\n   • ", missing));
        list.Location = new Point(20, 54);
        list.ForeColor = Theme.Orange;
        list.Font = Theme.UI(14f);

        var why = Theme.Text(
            "Без него модель загрузится и будет видна, но в карточке детали не будет\n" +
            "названий («Боковина», «Полка») и точных размеров из программы, а детали\n" +
            "не соберутся в изделия — «Выделить блок» будет подсвечивать по одной.\n\n" +
            "Отчёт выгружается в PRO 100: Отчёты и смета → Список деталей.\n" +
            "Включите там галочки «Показать наименование корневой группы» и\n" +
            "«Показать полный путь к материалу» и сохраните файл в папку заказа.",
            true, false);
        // Places the explanation below the list, allowing about 24 px for the header line and each
        // missing item plus a 10 px gap. For example, two missing items give y = 54 + 72 + 10 =
        // 136.
        why.Location = new Point(20, 54 + 24 * (missing.Count + 1) + 10);
        why.MaximumSize = new Size(480, 0);

        var bUpload = Theme.Primary("Отправить без отчётов");
        var bRecheck = Theme.Ghost("Повторить");
        var bCancel = Theme.Ghost("Отмена");
        bUpload.Click += (_, _) => { choice = MissingChoice.Upload; f.Close(); };
        bRecheck.Click += (_, _) => { choice = MissingChoice.Recheck; f.Close(); };
        bCancel.Click += (_, _) => { choice = MissingChoice.Cancel; f.Close(); };
        f.Controls.AddRange(new Control[] { lbl, list, why, bUpload, bRecheck, bCancel });

        // After layout, the buttons go 22 px below the explanation but never above y = 200. The
        // client width grows from 520 to 540 to fit the three buttons.
        f.Shown += (_, _) =>
        {
            int y = Math.Max(why.Bottom + 22, 200);
            f.ClientSize = new Size(540, y + 54);
            bCancel.SetBounds(20, y, 100, 34);
            bRecheck.SetBounds(130, y, 130, 34);
            bUpload.SetBounds(270, y, 250, 34);
            // Поднять окно поверх остальных, чтобы работник его не пропустил.
            f.Activate();
        };
        // Enter sends without reports and Esc cancels.
        f.AcceptButton = bUpload;
        f.CancelButton = bCancel;
        f.ShowDialog();
        return choice;
    }

    /// <summary>После успешной выгрузки: ссылка + папка проекта + связь с заказчиком. Все три
    /// задаются здесь же, без захода в карточку.</summary>
    public static void ShowResult(string order, Api.UploadResult res, List<string>? folders = null)
    {
        using var f = new Form
        {
            Text = "Модель загружена", FormBorderStyle = FormBorderStyle.FixedDialog,
            MaximizeBox = false, MinimizeBox = false,
            StartPosition = FormStartPosition.CenterScreen,
            ClientSize = new Size(560, 306), ShowInTaskbar = true, TopMost = true
        };
        Theme.Apply(f);

        var lbl = Theme.Text($"Заказ «{order}» загружен", false, true);
        lbl.Location = new Point(20, 18);
        var box = Theme.Input();
        box.SetBounds(20, 54, 520, 28);
        box.Text = res.Link ?? "";
        box.ReadOnly = true;
        box.ForeColor = Theme.Orange;

        // Server usage is appended only when QuotaMb is positive. The sizes are formatted to one
        // decimal place and the quota to a whole number.
        var size = Theme.Text($"Размер модели: {res.SizeMb:0.0} МБ" +
            (res.QuotaMb > 0 ? $"    Занято на сервере: {res.UsedMb:0.0} из {res.QuotaMb:0} МБ" : ""),
            true, false);
        size.Location = new Point(20, 92);

        var l2 = Theme.Text("Папка проекта:", true, false);
        l2.Location = new Point(20, 126);
        var cbFolder = new ComboBox
        {
            DropDownStyle = ComboBoxStyle.DropDownList, FlatStyle = FlatStyle.Flat,
            BackColor = Theme.Inp, ForeColor = Theme.Txt, Font = Theme.UI(14f)
        };
        cbFolder.SetBounds(190, 122, 220, 28);
        cbFolder.Items.Add("Без папки");
        // Index 0 is the "no folder" entry, and blank folder names are skipped, so SelectedIndex 0
        // always means no folder.
        foreach (var fl in (folders ?? new List<string>()).Where(x => !string.IsNullOrWhiteSpace(x))) cbFolder.Items.Add(fl);
        cbFolder.SelectedIndex = 0;
        var folderNote = Theme.Text("", true, false);
        folderNote.SetBounds(420, 126, 120, 22);
        // Each change is sent to the server at once, and index 0 is sent as an empty folder name.
        // The note shows "…" while waiting, then success or failure; exceptions are logged and
        // never leave the handler.
        cbFolder.SelectedIndexChanged += async (_, _) =>
        {
            string folder = cbFolder.SelectedIndex <= 0 ? "" : (string)cbFolder.SelectedItem;
            folderNote.Text = "…";
            try { await Api.SetFolderAsync(order, folder); folderNote.Text = "сохранено ✓"; }
            catch (Exception ex) { folderNote.Text = "не вышло"; Diag.Log("folder: " + ex.Message); }
        };

        var l3 = Theme.Text("Обсуждение с заказчиком:", true, false);
        l3.Location = new Point(20, 164);
        var cbDisc = new ComboBox
        {
            DropDownStyle = ComboBoxStyle.DropDownList, FlatStyle = FlatStyle.Flat,
            BackColor = Theme.Inp, ForeColor = Theme.Txt, Font = Theme.UI(14f)
        };
        cbDisc.SetBounds(190, 160, 220, 28);
        cbDisc.Items.AddRange(new object[] { "Выкл", "Вкл", "Вкл, пароль…" });
        cbDisc.SelectedIndex = 0;
        var discNote = Theme.Text("", true, false);
        discNote.SetBounds(420, 164, 120, 22);
        // Сброс SelectedIndex из кода тоже вызывает событие — флаг busy не даёт войти повторно.
        bool discBusy = false;
        int discMode = 0; // последний выбранный режим — к нему возвращает отмена пароля
        // Mode 0 turns discussion off, 1 turns it on without a password, and 2 turns it on with a
        // password entered here.
        cbDisc.SelectedIndexChanged += async (_, _) =>
        {
            if (discBusy) return;
            int mode = cbDisc.SelectedIndex;
            string? pass = null;
            if (mode == 2)
            {
                // Passing this form as owner centres the password prompt over the result window.
                pass = AskText("Пароль для входа в обсуждение «" + order + "»:", "", password: true, owner: f);
                // An empty or cancelled password reverts to the previous mode without calling the
                // server.
                if (string.IsNullOrWhiteSpace(pass)) { discBusy = true; cbDisc.SelectedIndex = discMode; discBusy = false; discNote.Text = ""; return; }
            }
            // Recorded only once the mode is accepted, so a later cancelled password prompt
            // returns to the last mode that was actually chosen.
            discMode = mode;
            discNote.Text = "…";
            // Discussion is enabled for any mode above 0. The password sent is "" for open mode,
            // null for off, and the entered text for mode 2.
            try { await Api.DiscussAsync(order, mode > 0, mode == 1 ? "" : pass); discNote.Text = "сохранено ✓"; }
            catch (Exception ex) { discNote.Text = "не вышло"; Diag.Log("discuss: " + ex.Message); }
        };

        var bCopy = Theme.Primary("Копировать ссылку");
        bCopy.SetBounds(20, 208, 200, 34);
        var bOpen = Theme.Ghost("Открыть в браузере");
        bOpen.SetBounds(232, 208, 190, 34);
        var bClose = Theme.Ghost("Закрыть");
        bClose.SetBounds(434, 208, 106, 34);

        // Clipboard access can throw, for example when another process holds the clipboard; the
        // error is ignored and the button text simply stays unchanged.
        bCopy.Click += (_, _) => { try { Clipboard.SetText(box.Text); bCopy.Text = "Скопировано ✓"; } catch { } };
        // Opens the link through the shell, so the default browser handles it; launch errors are
        // ignored.
        bOpen.Click += (_, _) => { try { Process.Start(new ProcessStartInfo(box.Text) { UseShellExecute = true }); } catch { } };
        bClose.Click += (_, _) => f.Close();
        f.Controls.AddRange(new Control[] { lbl, box, size, l2, cbFolder, folderNote, l3, cbDisc, discNote, bCopy, bOpen, bClose });

        f.AcceptButton = bCopy; f.CancelButton = bClose;
        // Copies the link before the window appears, so it is on the clipboard even if no button
        // is pressed.
        try { Clipboard.SetText(box.Text); } catch { }
        f.ShowDialog();
    }

    /// <summary>
    /// Picks the Russian plural form of the count. A last digit of 1 (except 11) takes the first
    /// form; 2–4 (except 12–14) takes the second; everything else takes the third. For example, 21
    /// gives the first form, 22 the second, and 12 or 25 the third. Negative n always falls to the
    /// third form.
    /// </summary>
    public static string PluralEdits(int n)
    {
        int m = n % 10, h = n % 100;
        if (m == 1 && h != 11) return n + " правку";
        if (m is >= 2 and <= 4 && h is < 12 or > 14) return n + " правки";
        return n + " правок";
    }

    public static string DiscussLine(Api.Project p)
    {
        // Falls back to a generic client word when the author name is blank, and trims it
        // otherwise.
        string who = string.IsNullOrWhiteSpace(p.DiscussBy) ? "клиент" : p.DiscussBy.Trim();
        return $"По модели «{p.Name}» {who} оставил {PluralEdits(p.DiscussNew)}";
    }

    /// <summary>Немодальное окно со свежими комментариями заказчиков к моделям.</summary>
    public static void ShowDiscussNews(IWin32Window? owner, List<Api.Project> news, Action<Api.Project>? onView,
        Action? onReadAll, Action? onClose = null)
    {
        // Returns without showing anything when there is no news, so onClose is not called in that
        // case.
        if (news == null || news.Count == 0) return;
        // Not wrapped in using, because the window is shown modelessly and outlives this method.
        var f = new Form
        {
            Text = "Новые комментарии к моделям",
            FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false,
            StartPosition = owner != null ? FormStartPosition.CenterParent : FormStartPosition.CenterScreen,
            ClientSize = new Size(560, 200),
            ShowInTaskbar = owner == null
        };
        Theme.Apply(f);
        // The total counts every project in the list, including those beyond the eight rows shown.
        int total = news.Sum(p => p.DiscussNew);
        var title = Theme.Text("Новые комментарии: " + total, false, true);
        title.Font = Theme.H2();
        title.Location = new Point(20, 16);
        var sub = Theme.Text(
            "Заказчики оставили правки в обсуждении. Нажмите «Посмотреть» —\nмодель откроется в браузере с комментариями.", true, false);
        sub.Location = new Point(20, 46);
        f.Controls.AddRange(new Control[] { title, sub });

        int y = 92;
        // Shows at most eight rows, each 40 px high. A View button runs the callback for its
        // project and then closes the window.
        foreach (var p in news.Take(8))
        {
            var row = Theme.Text(DiscussLine(p), false, false);
            row.MaximumSize = new Size(390, 0);
            row.Location = new Point(20, y + 6);
            var view = Theme.Primary("Посмотреть");
            view.SetBounds(424, y, 116, 32);
            view.Font = Theme.UI(12f, FontStyle.Bold);
            view.Click += (_, _) => { onView?.Invoke(p); f.Close(); };
            f.Controls.AddRange(new Control[] { row, view });
            y += 40;
        }
        // Projects beyond the first eight are only counted, not listed.
        if (news.Count > 8)
        {
            var more = Theme.Text("…и ещё моделей: " + (news.Count - 8), true, false);
            more.Location = new Point(20, y + 4);
            f.Controls.Add(more);
            y += 28;
        }
        var allRead = Theme.Ghost("Отметить прочитанными");
        allRead.SetBounds(20, y + 12, 210, 34);
        allRead.Click += (_, _) => { onReadAll?.Invoke(); f.Close(); };
        var later = Theme.Ghost("Позже");
        later.SetBounds(440, y + 12, 100, 34);
        later.Click += (_, _) => f.Close();
        f.Controls.AddRange(new Control[] { allRead, later });
        // The client height follows the rows. For example, three rows give y = 92 + 120 = 212 and
        // a height of 272.
        f.ClientSize = new Size(560, y + 60);
        f.CancelButton = later;
        // Срабатывает при любом закрытии окна.
        f.FormClosed += (_, _) => onClose?.Invoke();
        if (owner != null) f.Show(owner); else f.Show();
    }
}
