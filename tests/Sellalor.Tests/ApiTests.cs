/*
 * Exercises Api against a local portal started for each test in a temporary folder, with a 1 MB
 * quota and already signed in. The tests cover sign-in, ping, upload with progress and quota, the
 * project list after folder and discussion changes, password change and version comparison. Each
 * test owns its portal, and Dispose shuts it down before the base cleanup runs.
 */
namespace Sellalor.Tests;

public class ApiTests : TestBase
{
    readonly Portal _portal;

    public ApiTests()
    {
        // A quota of 1 MB is small enough for the over-quota test to exceed with about 1.2 MB of
        // data.
        _portal = new Portal(Path.Combine(Temp, "portal"), "--quota", "1");
        _portal.SignIn();
    }

    public override void Dispose()
    {
        _portal.Dispose();
        base.Dispose();
    }

    Api.UploadResult Upload(string name, List<string>? progress = null)
    {
        var (obj, pack) = Export(Path.Combine(Temp, "export"), name);
        return Wait(Api.UploadAsync(Bundle.CollectPair(pack, obj).MakeZip(), name, s => progress?.Add(s)));
    }

    [Fact]
    public void Sign_in_is_accepted_and_a_wrong_password_is_refused_with_the_servers_message()
    {
        Wait(Api.AuthAsync("demo", "demo123"));
        var e = Assert.Throws<ApiError>(() => Wait(Api.AuthAsync("demo", "wrong")));
        // The portal's 401 message reaches the caller unchanged, and AuthFailed marks it as a
        // login refusal.
        Assert.True(e.AuthFailed);
        Assert.Equal("Неверный логин или пароль.", e.Message);
    }

    [Fact]
    public void Ping_answers_only_while_the_server_runs()
    {
        Assert.True(Wait(Api.PingAsync(CancellationToken.None)));
        // After the portal stops, ping returns false instead of throwing, while a real call fails
        // with ApiError whose AuthFailed is false: the network-failure path.
        _portal.Dispose();
        Assert.False(Wait(Api.PingAsync(CancellationToken.None)));
        var e = Assert.Throws<ApiError>(() => Wait(Api.ProjectsAsync()));
        Assert.False(e.AuthFailed);
    }

    [Fact]
    public void Upload_reports_progress_and_the_link_shows_the_archives_files()
    {
        var progress = new List<string>();
        var res = Upload("Кухня 3", progress);
        Assert.Contains("Отправлено 100%", progress);
        // On an empty account the first upload's size is all that is used. The second archive,
        // built the same way, doubles the used figure, which is compared to six decimal places.
        Assert.True(res.SizeMb > 0 && res.UsedMb == res.SizeMb && res.QuotaMb == 1, $"{res.SizeMb} {res.UsedMb} {res.QuotaMb}");
        string page = Portal.Comment(res.Link!, "", "");
        Assert.Contains("_pack/Кухня 3.nwap", page);
        Assert.Contains("Кухня 3_textures/oak.png", page);
        Assert.Equal(2 * res.SizeMb, Upload("Кухня 4").UsedMb, 6);
    }

    [Fact]
    public void Over_quota_upload_is_refused_with_a_message()
    {
        string zip = Path.Combine(Temp, "big.zip");
        using (var z = System.IO.Compression.ZipFile.Open(zip, System.IO.Compression.ZipArchiveMode.Create))
        using (var s = z.CreateEntry("big.nwap", System.IO.Compression.CompressionLevel.NoCompression).Open())
        {
            // 1200 KiB of seeded random bytes, stored without compression, keep the archive above
            // the 1024 KiB quota and identical on every run.
            var noise = new byte[1200 * 1024];
            new Random(5).NextBytes(noise);
            s.Write(noise, 0, noise.Length);
        }
        var e = Assert.Throws<ApiError>(() => Wait(Api.UploadAsync(zip, "big", _ => { })));
        Assert.False(e.AuthFailed);
        Assert.StartsWith("Не хватает места", e.Message);
        // A refused upload must leave no project behind.
        Assert.Empty(Wait(Api.ProjectsAsync()).Projects);
    }

    [Fact]
    public void Project_list_follows_folder_discussion_and_comments()
    {
        var link = Upload("Шкаф 1").Link!;
        // Comments are refused while discussion is off, which is how a new upload starts.
        Assert.Contains("Обсуждение закрыто", Portal.Comment(link, "Иван", "Ручки чёрные"));
        Wait(Api.SetFolderAsync("Шкаф 1", "Шкафы"));
        Wait(Api.DiscussAsync("Шкаф 1", true, "секрет"));
        Assert.Contains("Неверный пароль", Portal.Comment(link, "Иван", "Ручки чёрные", "нет"));
        Portal.Comment(link, "Иван", "Ручки чёрные", "секрет");

        var cab = Wait(Api.ProjectsAsync());
        var p = Assert.Single(cab.Projects);
        Assert.Equal(("Шкаф 1", "Шкафы", 1, "Иван", link), (p.Name, p.Folder, p.DiscussNew, p.DiscussBy, p.Link));
        Assert.Equal(new[] { "Кухни", "Шкафы" }, cab.Folders);
        Assert.Null(cab.Update);

        // An empty folder clears it, and a null password opens discussion without one. An empty
        // author name comes back as "клиент", and the count reaches 2 because nothing was marked
        // read.
        Wait(Api.SetFolderAsync("Шкаф 1", ""));
        Wait(Api.DiscussAsync("Шкаф 1", true, null));
        Portal.Comment(link, "", "Ещё");
        p = Wait(Api.ProjectsAsync()).Projects[0];
        Assert.Equal(("", 2, "клиент"), (p.Folder, p.DiscussNew, p.DiscussBy));
    }

    [Fact]
    public void Changed_password_replaces_the_old_one()
    {
        Wait(Api.ChangePasswordAsync("новый123"));
        Assert.True(Assert.Throws<ApiError>(() => Wait(Api.AuthAsync("demo", "demo123"))).AuthFailed);
        Wait(Api.AuthAsync("demo", "новый123"));
    }

    [Theory]
    [InlineData("1.0.1", true)]
    [InlineData("2.0", true)]
    [InlineData("1.0.0.0", false)]
    [InlineData("1.0", false)]
    [InlineData("0.9.9", false)]
    [InlineData("новая", false)]
    [InlineData("", false)]
    public void Only_a_greater_version_is_newer(string version, bool newer)
    {
        Assert.Equal("1.0.0", Api.ClientVersion);
        Assert.Equal(newer, Api.IsNewer(version));
    }
}
