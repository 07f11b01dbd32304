/*
 * Checks that the Watcher raises Ready with a Bundle once a pack and a model with the same name
 * are both in the watched tree. A pack written first is logged and held until its model arrives. A
 * pair written close together gives exactly one Ready and no waiting messages.
 */
namespace Sellalor.Tests;

public class WatcherTests : TestBase
{
    [Fact]
    public void Pack_waits_for_its_geometry_then_the_pair_is_ready_once()
    {
        using var w = new Watcher();
        var ready = new List<Bundle>();
        var log = new List<string>();
        w.Ready += ready.Add;
        w.Log += log.Add;
        string dir = Path.Combine(Temp, "Заказ 5");
        Directory.CreateDirectory(dir);
        w.Start(Temp);
        // A file of another kind must not start anything.
        File.WriteAllText(Path.Combine(dir, "notes.txt"), "не модель");
        File.WriteAllBytes(Path.Combine(dir, "Заказ 5.nwap"), new byte[100]);

        // The pack on its own is only logged and does not make a bundle ready.
        Pump(() => log.Any(l => l.StartsWith("Файл плагина получен")));
        Assert.Empty(ready);

        File.WriteAllText(Path.Combine(dir, "Заказ 5.obj"), "v 0 0 0\n");
        Pump(() => ready.Count > 0);
        // Pumping on after the first Ready shows that no second one follows.
        PumpFor(1500);
        var b = Assert.Single(ready);
        Assert.Equal((Path.Combine(dir, "Заказ 5.nwap"), Path.Combine(dir, "Заказ 5.obj"), "Заказ 5", true),
            (b.PackPath, b.ObjPath, b.OrderName, b.IsSealed));
    }

    [Fact]
    public void Pair_written_close_together_is_ready_once_and_the_partner_does_not_wait_again()
    {
        using var w = new Watcher();
        var ready = new List<Bundle>();
        var log = new List<string>();
        w.Ready += ready.Add;
        w.Log += log.Add;
        w.Start(Temp);
        File.WriteAllText(Path.Combine(Temp, "Заказ 6.obj"), "v 0 0 0\n");
        PumpFor(1500);
        File.WriteAllBytes(Path.Combine(Temp, "Заказ 6.nwap"), new byte[100]);

        Pump(() => ready.Count > 0);
        PumpFor(4000);
        Assert.Single(ready);
        // Even with a pause between the model and the pack, neither is logged as waiting for its
        // partner.
        Assert.DoesNotContain(log, l => l.StartsWith("Файл плагина получен") || l.StartsWith("Геометрия получена"));
    }
}
