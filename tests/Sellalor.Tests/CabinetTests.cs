/*
 * Drives the cabinet window against a local portal. Models uploaded through the API show up in its
 * list with a line about new comments. Sending is disabled while the tray reports progress.
 * Marking the news as read resets the server's counters. Each test signs in to a fresh portal in
 * its own temp folder, and Dispose shuts that portal down before the base cleanup runs.
 */
namespace Sellalor.Tests;

public class CabinetTests : TestBase
{
    readonly Portal _portal;
    readonly CabinetForm _cabinet;
    /// <summary>
    /// Counts how often the cabinet's SendManual callback fires.
    /// </summary>
    int _sent;

    public CabinetTests()
    {
        _portal = new Portal(Path.Combine(Temp, "portal"));
        _portal.SignIn();
        // As TrayApp.OpenCabinet makes it.
        _cabinet = new CabinetForm { SendManual = () => _sent++, SettingsChanged = () => { } };
    }

    public override void Dispose()
    {
        _portal.Dispose();
        base.Dispose();
    }

    string Upload(string name)
    {
        var (obj, pack) = Export(Path.Combine(Temp, "export"), name);
        // Exports a model with its pack, uploads the zip of that pair under the given name and
        // returns the link from the reply; upload progress is ignored.
        return Wait(Api.UploadAsync(Bundle.CollectPair(pack, obj).MakeZip(), name, _ => { })).Link!;
    }

    ListView List => All(_cabinet).OfType<ListView>().Single();

    [Fact]
    public void Models_are_listed_from_the_server_with_their_news()
    {
        Upload("Кухня 1");
        string link = Upload("Шкаф 2");
        Wait(Api.DiscussAsync("Шкаф 2", true, ""));
        Portal.Comment(link, "Анна", "Выше на 10 см");
        _cabinet.Show();
        Pump(() => List.Items.Count == 2);
        // Maps each row's name to its third column, which holds the line about comment news.
        var rows = List.Items.Cast<ListViewItem>().ToDictionary(i => i.Text, i => i.SubItems[2].Text);
        Assert.Equal("", rows["Кухня 1"]);
        Assert.Equal("По модели «Шкаф 2» Анна оставил 1 правку", rows["Шкаф 2"]);

        // A failed reload keeps the list.
        _portal.Dispose();
        _cabinet.InvokeAsyncRefresh();
        // A fixed wait gives the failed request time to complete before the count is checked.
        PumpFor(500);
        Assert.Equal(2, List.Items.Count);
    }

    [Fact]
    public void Sending_is_blocked_while_the_tray_is_busy()
    {
        _cabinet.Show();
        var send = FindButton(_cabinet, "Отправить модель…");
        _cabinet.SetBusy(true, "Отправлено 40%");
        Assert.False(send.Enabled);
        Assert.Contains(All(_cabinet), c => c.Text == "Отправлено 40%");
        _cabinet.SetBusy(false, null);
        send.PerformClick();
        Assert.Equal(1, _sent);
        // After a click on send, the status no longer shows progress.
        Assert.Contains(All(_cabinet), c => c.Text == "Готов");
    }

    [Fact]
    public void Read_all_in_the_news_clears_the_counts_on_the_server()
    {
        string link = Upload("Кухня 9");
        Wait(Api.DiscussAsync("Кухня 9", true, ""));
        Portal.Comment(link, "Олег", "Другой цвет");
        _cabinet.Show();
        _cabinet.ShowDiscussNews();
        Form? news = null;
        Pump(() => (news = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Text == "Новые комментарии к моделям")) != null);
        FindButton(news!, "Отметить прочитанными").PerformClick();
        // Polls the server until the first project's count of new comments drops to zero.
        Pump(() => Wait(Api.ProjectsAsync()).Projects[0].DiscussNew == 0);
    }
}
