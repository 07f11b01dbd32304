/*
 * Runs the tray application through its start paths. Cancelling the first sign-in ends the
 * program. A first start without a watch folder passes through settings into the cabinet. In auto
 * mode, a sealed export is deleted only after its upload is delivered. Dialogs are answered by a
 * DialogCloser or a timer that is set up before the TrayApp is constructed.
 */
using System.Reflection;

namespace Sellalor.Tests;

public class TrayTests : TestBase
{
    /// <summary>
    /// ExitApp is not public, so it is reached by reflection to shut the app down at the end of a
    /// test.
    /// </summary>
    static void Exit(TrayApp app) =>
        typeof(TrayApp).GetMethod("ExitApp", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(app, null);

    [Fact]
    public void Cancelled_first_sign_in_ends_the_program()
    {
        using var closer = new DialogCloser(f => f is LoginForm);
        var app = new TrayApp(silent: false);
        Assert.True(app.Exited);
        Assert.NotEmpty(closer.Seen);
    }

    [Fact]
    public void First_start_without_a_folder_goes_from_settings_to_the_cabinet()
    {
        AppConfig.Login = "demo";
        AppConfig.Password = "demo123";
        AppConfig.Remember = true;
        AppConfig.Save();
        using var timer = new System.Windows.Forms.Timer { Interval = 200 };
        timer.Tick += (_, _) =>
        {
            // Each tick does nothing until the settings window is visible; then it fills the first
            // text box with the folder and saves.
            if (Application.OpenForms.OfType<SettingsForm>().FirstOrDefault() is not { Visible: true } settings) return;
            All(settings).OfType<TextBox>().First().Text = Path.Combine(Temp, "Заказы");
            FindButton(settings, "Сохранить").PerformClick();
        };
        timer.Start();
        var app = new TrayApp(silent: false);
        try
        {
            Assert.False(app.Exited);
            Assert.Single(Application.OpenForms.OfType<CabinetForm>());
            // The watch folder did not exist before the run and does afterwards.
            Assert.True(Directory.Exists(Path.Combine(Temp, "Заказы")));
        }
        finally { Exit(app); }
    }

    [Fact]
    public void Sealed_export_stays_after_a_failed_upload_and_goes_after_a_delivered_one()
    {
        string watch = Path.Combine(Temp, "Заказы"), order = Path.Combine(watch, "Заказ 7");
        Directory.CreateDirectory(order);
        var portal = new Portal(Path.Combine(Temp, "portal"));
        portal.SignIn();
        // The portal is signed in and then disposed, so the first upload below finds no server.
        portal.Dispose();
        AppConfig.Remember = AppConfig.AutoMode = true;
        AppConfig.WatchFolder = watch;
        AppConfig.Save();
        using var closer = new DialogCloser(f => f.Text is "Модель загружена" or AppConfig.AppName);
        var app = new TrayApp(silent: true);
        try
        {
            var (obj, pack) = Export(order, "Заказ 7");
            Pump(() => closer.Seen.Any(s => s.Contains("Не удалось загрузить заказ «Заказ 7»")));
            // After the failed upload, both exported files are still in place.
            Assert.True(File.Exists(obj) && File.Exists(pack));

            // A second portal in a new folder brings the server back for the next export.
            using var back = new Portal(Path.Combine(Temp, "portal2"));
            back.SignIn();
            Export(order, "Заказ 7");
            // Exporting the same order again starts a new upload, and the files are deleted once
            // it is delivered.
            Pump(() => !File.Exists(obj) && !File.Exists(pack));
            Assert.Contains(closer.Seen, s => s.StartsWith("Модель загружена"));
            Assert.Equal("Заказ 7", Wait(Api.ProjectsAsync()).Projects.Single().Name);
            // The material file is deleted along with the pair.
            Assert.False(File.Exists(Path.Combine(order, "Заказ 7.mtl")));
        }
        finally { Exit(app); }
    }
}
