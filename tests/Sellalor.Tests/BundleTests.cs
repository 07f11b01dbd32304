/*
 * Checks how exported files are gathered into a bundle: which entries go into the zip, which files
 * are listed for deletion afterwards, and which reports count as missing. Three ways of collecting
 * are covered: a model with its pack, a pack on its own, and a loose model next to report files in
 * its folder.
 */
using System.IO.Compression;

namespace Sellalor.Tests;

public class BundleTests : TestBase
{
    /// <summary>
    /// Returns the entry names of the archive sorted, so the assertions do not depend on the order
    /// in which the zip was written.
    /// </summary>
    static string[] Entries(string zip)
    {
        using var z = ZipFile.OpenRead(zip);
        return z.Entries.Select(e => e.FullName).OrderBy(n => n).ToArray();
    }

    [Fact]
    public void Sealed_pair_zips_the_pack_apart_and_lists_every_file_for_cleanup()
    {
        var (obj, pack) = Export(Temp, "Кухня 12");
        var b = Bundle.CollectPair(pack, obj);
        Assert.Equal(("Кухня 12", true), (b.OrderName, b.IsSealed));
        // The pack is stored under _pack/, while the model, its material file and its textures
        // keep their exported names at the root.
        Assert.Equal(new[] { "_pack/Кухня 12.nwap", "Кухня 12.mtl", "Кухня 12.obj", "Кухня 12_textures/oak.png" }, Entries(b.MakeZip()));
        // AllFiles lists the pack first, then the model, the material file and each texture, all
        // as full paths under the export folder.
        Assert.Equal(new[] { pack, obj, Path.Combine(Temp, "Кухня 12.mtl"), Path.Combine(Temp, "Кухня 12_textures", "oak.png") }, b.AllFiles());
    }

    [Fact]
    public void Pack_sent_alone_is_the_only_entry_and_the_only_file()
    {
        var (_, pack) = Export(Temp, "7");
        var b = Bundle.CollectPack(pack);
        Assert.Equal(new[] { "7.nwap" }, Entries(b.MakeZip()));
        Assert.Equal(new[] { pack }, b.AllFiles());
        Assert.Empty(b.MissingReports());
    }

    [Fact]
    public void Loose_model_takes_reports_but_not_costs_and_needs_a_parts_list_with_rows()
    {
        var (obj, _) = Export(Temp, "m");
        // Even with the texture folder renamed, the zip below still stores the texture under
        // m_textures/.
        Directory.Move(Path.Combine(Temp, "m_textures"), Path.Combine(Temp, "Other_TEXTURES"));
        File.WriteAllText(Path.Combine(Temp, "Список деталей.txt"), "Деталь;Размер\n");
        // The cost report is present but must not end up in the zip of a loose model.
        File.WriteAllText(Path.Combine(Temp, "Стоимость.txt"), "Итого;100\nСтрока;1\n");
        var b = Bundle.Collect(obj, Temp);
        // A parts list holding only its header row counts as missing, and the cost report is never
        // asked for.
        Assert.Equal(new[] { "список деталей" }, b.MissingReports());
        Assert.Equal(new[] { "m.mtl", "m.obj", "m_textures/oak.png", "Список деталей.txt" }, Entries(b.MakeZip()));

        // One data row is enough for the parts list to stop being reported missing.
        File.AppendAllText(Path.Combine(Temp, "Список деталей.txt"), "\nБоковина;720x560\n");
        Assert.Empty(Bundle.Collect(obj, Temp).MissingReports());
    }
}
