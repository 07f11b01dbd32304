/*
 * Checks that settings survive a save and a reload: the password comes back only when remember is
 * set, and a servers line in settings.ini replaces the built-in server list.
 */
namespace Sellalor.Tests;

public class ConfigTests : TestBase
{
    /// <summary>
    /// Blanks the account fields and reloads from disk, so any value seen afterwards must come from
    /// the saved file.
    /// </summary>
    static void NewStart()
    {
        AppConfig.Login = AppConfig.Password = AppConfig.ServerUrl = "";
        AppConfig.Remember = false;
        AppConfig.Load();
    }

    [Fact]
    public void Password_is_kept_for_the_next_start_only_with_remember()
    {
        AppConfig.ServerUrl = "https://portal.example";
        AppConfig.Login = "demo";
        AppConfig.Password = "demo123";
        AppConfig.Remember = true;
        AppConfig.WatchFolder = Path.Combine(Temp, "Заказы");
        AppConfig.Save();
        NewStart();
        Assert.True(AppConfig.HasAccount);
        Assert.Equal(("demo123", Path.Combine(Temp, "Заказы")), (AppConfig.Password, AppConfig.WatchFolder));

        // LoginForm without "remember": the file loses the password, the login stays filled in.
        AppConfig.Remember = false;
        AppConfig.Save();
        NewStart();
        Assert.False(AppConfig.HasAccount);
        Assert.Equal(("demo", ""), (AppConfig.Login, AppConfig.Password));
    }

    [Fact]
    public void Servers_entry_replaces_the_builtin_addresses()
    {
        // Three built-in addresses apply until the file names others.
        Assert.Equal(3, LoginForm.AllowedServers.Length);
        Directory.CreateDirectory(AppConfig.Dir);
        File.WriteAllText(Path.Combine(AppConfig.Dir, "settings.ini"), "servers=http://127.0.0.1:8765/, http://127.0.0.1:8766\n");
        AppConfig.Load();
        // Entries are split on commas, trimmed, and lose their trailing slash.
        Assert.Equal(new[] { "http://127.0.0.1:8765", "http://127.0.0.1:8766" }, LoginForm.AllowedServers);
        // With only the servers line in the file, AskWhenNoReports still comes out true.
        Assert.True(AppConfig.AskWhenNoReports);
    }
}
