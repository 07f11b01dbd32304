/*
 * Gathers the files that make up one order, either a single sealed pack, a pack together with an
 * OBJ model, or an OBJ with its MTL, textures and text reports, and writes them into a temporary
 * zip. One of the three static collectors builds a Bundle and sets IsSealed and PackPath.
 * AllFiles, TotalBytes and MakeZip read those two fields to choose which files to take.
 * IsFileReady is a separate check that a file is non-empty and can be opened for reading.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;

namespace Sellalor;

/// <summary>
/// Что включать в заказ: PACK или OBJ+текстуры в обход него.
/// </summary>
internal sealed class Bundle
{
    /// <summary>
    /// Folder name inside the zip where MakeZip places the pack file when the bundle has both a
    /// pack and an OBJ.
    /// </summary>
    public const string PackDir = "_pack";

    public string ObjPath;
    public string MtlPath;
    public string PackPath;
    public string OrderFolder;
    public string OrderName;
    public bool HasParts;
    public bool HasMaterials;
    public bool HasElements;
    /// <summary>
    /// Set only by CollectPack and CollectPair. When it is set and PackPath is empty, ObjPath holds
    /// the pack itself, and AllFiles and MakeZip then emit just that one file.
    /// </summary>
    public bool IsSealed;
    public List<string> Textures = new List<string>();
    public List<string> Reports = new List<string>();

    /// <summary>
    /// Only the parts list is checked, so a bundle without material or element reports still
    /// returns an empty list.
    /// </summary>
    public List<string> MissingReports()
    {
        var missing = new List<string>();
        if (!HasParts)
        {
            missing.Add("список деталей");
        }
        return missing;
    }

    /// <summary>
    /// A report counts as filled when it is at least 16 bytes long and has two or more non-blank
    /// lines, for example a header plus one data row. Any read error gives false instead of an
    /// exception.
    /// </summary>
    private static bool HasRows(string path)
    {
        try
        {
            if (new FileInfo(path).Length < 16L)
            {
                return false;
            }
            return File.ReadAllLines(path).Count(x => x.Trim().Length > 0) >= 2;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Null, empty and nonexistent paths are dropped before sizes are summed. For a CollectPack
    /// bundle only ObjPath, which is the pack, adds to the total.
    /// </summary>
    public long TotalBytes =>
        new[] { PackPath, ObjPath, MtlPath }
            .Concat(Textures)
            .Concat(Reports)
            .Where(p => !string.IsNullOrEmpty(p) && File.Exists(p))
            .Sum(p => new FileInfo(p).Length);

    /// <summary>
    /// The pack path goes into ObjPath and PackPath stays empty, which is the shape that AllFiles
    /// and MakeZip treat as a lone pack.
    /// </summary>
    public static Bundle CollectPack(string packPath)
    {
        var bundle = new Bundle
        {
            ObjPath = packPath,
            OrderFolder = Path.GetDirectoryName(Path.GetFullPath(packPath)),
            OrderName = Path.GetFileNameWithoutExtension(packPath),
            HasParts = true,
            IsSealed = true
        };
        if (string.IsNullOrWhiteSpace(bundle.OrderName))
        {
            bundle.OrderName = "model";
        }
        return bundle;
    }

    /// <summary>
    /// The order name and folder come from the pack. The MTL and texture lookups below use the
    /// OBJ's own folder and base name.
    /// </summary>
    public static Bundle CollectPair(string packPath, string objPath)
    {
        string folder = Path.GetDirectoryName(Path.GetFullPath(packPath));
        var bundle = new Bundle
        {
            PackPath = packPath,
            ObjPath = objPath,
            OrderFolder = folder,
            OrderName = Path.GetFileNameWithoutExtension(packPath),
            HasParts = true,
            IsSealed = true
        };
        if (string.IsNullOrWhiteSpace(bundle.OrderName))
        {
            bundle.OrderName = "model";
        }

        string objName = Path.GetFileNameWithoutExtension(objPath);
        string objFolder = Path.GetDirectoryName(Path.GetFullPath(objPath)) ?? "";

        string mtl = Path.Combine(objFolder, objName + ".mtl");
        if (File.Exists(mtl))
        {
            bundle.MtlPath = mtl;
        }

        // Every file directly in "<objName>_textures" is added. Subfolders are not searched.
        string texturesDir = Path.Combine(objFolder, objName + "_textures");
        if (Directory.Exists(texturesDir))
        {
            foreach (string texture in Directory.GetFiles(texturesDir))
            {
                bundle.Textures.Add(texture);
            }
        }
        return bundle;
    }

    /// <summary>
    /// Order: pack first, then OBJ, MTL, textures and reports. In the lone-pack case only ObjPath
    /// follows, because it holds the pack.
    /// </summary>
    public IEnumerable<string> AllFiles()
    {
        if (!string.IsNullOrEmpty(PackPath))
        {
            yield return PackPath;
        }

        if (IsSealed && string.IsNullOrEmpty(PackPath))
        {
            if (!string.IsNullOrEmpty(ObjPath))
            {
                yield return ObjPath;
            }
        }
        else
        {
            if (!string.IsNullOrEmpty(ObjPath))
            {
                yield return ObjPath;
            }
            if (!string.IsNullOrEmpty(MtlPath))
            {
                yield return MtlPath;
            }
            foreach (string texture in Textures)
            {
                yield return texture;
            }
            foreach (string report in Reports)
            {
                yield return report;
            }
        }
    }

    /// <summary>
    /// Unlike the pack collectors, this leaves IsSealed false, so MakeZip takes its last branch,
    /// and it scans the OBJ folder for textures and reports.
    /// </summary>
    public static Bundle Collect(string objPath, string watchRoot)
    {
        string folder = Path.GetDirectoryName(Path.GetFullPath(objPath));
        string name = Path.GetFileNameWithoutExtension(objPath);

        var bundle = new Bundle { ObjPath = objPath, OrderFolder = folder };
        bundle.OrderName = name;
        if (string.IsNullOrWhiteSpace(bundle.OrderName))
        {
            // A file named only ".obj" has an empty base name, so the order is named after its
            // folder. The trailing backslash is trimmed so that GetFileName does not return an
            // empty string.
            bundle.OrderName = Path.GetFileName(folder?.TrimEnd('\\') ?? "");
        }

        string mtl = Path.Combine(folder, name + ".mtl");
        if (File.Exists(mtl))
        {
            bundle.MtlPath = mtl;
        }

        string texturesDir = Path.Combine(folder, name + "_textures");
        if (Directory.Exists(texturesDir))
        {
            bundle.Textures.AddRange(Directory.GetFiles(texturesDir));
        }
        else
        {
            // When no "<name>_textures" folder exists, every subfolder whose name ends in
            // "_textures", in any letter case, adds its files.
            foreach (string dir in Directory.GetDirectories(folder)
                         .Where(x => x.EndsWith("_textures", StringComparison.OrdinalIgnoreCase)))
            {
                bundle.Textures.AddRange(Directory.GetFiles(dir));
            }
        }

        foreach (string report in Directory.GetFiles(folder, "*.txt"))
        {
            // Names are lowercased once so that the substring checks below ignore letter case.
            string fileName = Path.GetFileName(report).ToLowerInvariant();
            // Отчеты о стоимости в заказ не идут.
            if (fileName.Contains("стоимост") || fileName.Contains("цен") || fileName.Contains("koszt"))
            {
                continue;
            }

            bundle.Reports.Add(report);
            // Only the first matching category is tested. If two reports match the same category,
            // the later one's HasRows result overwrites the earlier one.
            if (fileName.Contains("formatek") || fileName.Contains("детал"))
            {
                bundle.HasParts = HasRows(report);
            }
            else if (fileName.Contains("материал") || fileName.Contains("material"))
            {
                bundle.HasMaterials = HasRows(report);
            }
            else if (fileName.Contains("элемент") || fileName.Contains("element"))
            {
                bundle.HasElements = HasRows(report);
            }
        }
        return bundle;
    }

    /// <summary>
    /// Each call creates a new uniquely named zip in the temp folder and returns its path. The
    /// method does not delete it.
    /// </summary>
    public string MakeZip()
    {
        string zipPath = Path.Combine(Path.GetTempPath(), "sellalor_" + Guid.NewGuid().ToString("N") + ".zip");

        // Lone pack: stored without compression under its own file name at the zip root.
        if (IsSealed && string.IsNullOrEmpty(PackPath))
        {
            using (ZipArchive zip = ZipFile.Open(zipPath, ZipArchiveMode.Create))
            {
                zip.CreateEntryFromFile(ObjPath, Path.GetFileName(ObjPath), CompressionLevel.NoCompression);
            }
            return zipPath;
        }

        string objName = Path.GetFileNameWithoutExtension(ObjPath);

        // Pack plus OBJ: the pack goes under "_pack/". Reports are not added in this branch.
        if (!string.IsNullOrEmpty(PackPath))
        {
            using (ZipArchive zip = ZipFile.Open(zipPath, ZipArchiveMode.Create))
            {
                zip.CreateEntryFromFile(PackPath, PackDir + "/" + Path.GetFileName(PackPath), CompressionLevel.NoCompression);
                zip.CreateEntryFromFile(ObjPath, Path.GetFileName(ObjPath), CompressionLevel.Optimal);
                if (!string.IsNullOrEmpty(MtlPath) && File.Exists(MtlPath))
                {
                    zip.CreateEntryFromFile(MtlPath, Path.GetFileName(MtlPath), CompressionLevel.Optimal);
                }
                foreach (string texture in Textures)
                {
                    if (File.Exists(texture))
                    {
                        // Textures are always placed under "<objName>_textures/", whatever folder
                        // they were collected from.
                        zip.CreateEntryFromFile(texture, objName + "_textures/" + Path.GetFileName(texture), CompressionLevel.NoCompression);
                    }
                }
            }
            return zipPath;
        }

        // Plain OBJ bundle from Collect: the model, MTL, textures and reports. Missing textures
        // and reports are skipped.
        using (ZipArchive zip = ZipFile.Open(zipPath, ZipArchiveMode.Create))
        {
            zip.CreateEntryFromFile(ObjPath, Path.GetFileName(ObjPath), CompressionLevel.Optimal);
            if (!string.IsNullOrEmpty(MtlPath))
            {
                zip.CreateEntryFromFile(MtlPath, Path.GetFileName(MtlPath), CompressionLevel.Optimal);
            }
            foreach (string texture in Textures)
            {
                if (File.Exists(texture))
                {
                    zip.CreateEntryFromFile(texture, objName + "_textures/" + Path.GetFileName(texture), CompressionLevel.NoCompression);
                }
            }
            foreach (string report in Reports)
            {
                if (File.Exists(report))
                {
                    zip.CreateEntryFromFile(report, Path.GetFileName(report), CompressionLevel.Optimal);
                }
            }
        }
        return zipPath;
    }

    /// <summary>
    /// Returns false for a missing or empty file, and size stays 0. If the later open fails, size
    /// already holds the length while the result is false.
    /// </summary>
    public static bool IsFileReady(string path, out long size)
    {
        size = 0L;
        try
        {
            var info = new FileInfo(path);
            if (!info.Exists || info.Length == 0L)
            {
                return false;
            }
            size = info.Length;
            // The open throws IOException when another handle's sharing mode forbids reading, and
            // that makes the file count as not ready.
            using (File.Open(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                return true;
            }
        }
        catch (IOException)
        {
            return false;
        }
        catch (UnauthorizedAccessException)
        {
            return false;
        }
    }
}
