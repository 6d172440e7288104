/*
 * These tests build two temporary start-menu roots, a user root and a common root, holding
 * shortcuts, desktop.ini files and an empty folder, and check what StartMenuScanner makes of them.
 * The Windows XP era gives a tree that merges same-named folders and lists folders first. Windows
 * 10 gives a flat list of files sorted A to Z.
 */
using DaltaTra.Models;
using DaltaTra.Services;
using Xunit;

namespace DaltaTra.Tests;

public class StartMenuScannerTests : IDisposable
{
    private readonly string _userRoot = Directory.CreateTempSubdirectory("daltatra-user-").FullName;
    private readonly string _commonRoot = Directory.CreateTempSubdirectory("daltatra-common-").FullName;

    public StartMenuScannerTests()
    {
        Touch(_userRoot, "Accessories", "Notepad.lnk");
        Touch(_userRoot, "Accessories", "System Tools", "Defrag.lnk");
        Touch(_userRoot, "zeta.lnk");
        Touch(_userRoot, "desktop.ini");
        Directory.CreateDirectory(Path.Combine(_userRoot, "Games", "Empty"));
        Touch(_commonRoot, "Accessories", "Paint.lnk");
        Touch(_commonRoot, "Accessories", "desktop.ini");
        Touch(_commonRoot, "Alpha.url");
    }

    public void Dispose()
    {
        Directory.Delete(_userRoot, true);
        Directory.Delete(_commonRoot, true);
    }

    [Fact]
    public void TreeMergesSameNamedFoldersAndSortsFoldersFirst()
    {
        // The third root does not exist, and the scan still succeeds.
        var scanner = new StartMenuScanner(_userRoot, _commonRoot, Path.Combine(_userRoot, "no-such-root"));
        scanner.RefreshPrograms(RetroEra.WindowsXP);

        // Extensions are dropped from names, and neither the desktop.ini files nor Games, which
        // holds only an empty folder, appear.
        Assert.Equal(new[] { "Accessories", "Alpha", "zeta" }, scanner.Programs.Select(e => e.DisplayName));
        StartMenuEntry accessories = scanner.Programs[0];
        Assert.Equal(EntryKind.Folder, accessories.Kind);
        // Accessories from both roots becomes one folder: the subfolder System Tools comes first,
        // then Notepad from the user root and Paint from the common root.
        Assert.Equal(new[] { "System Tools", "Notepad", "Paint" }, accessories.Children.Select(e => e.DisplayName));
        Assert.Equal("Defrag", Assert.Single(accessories.Children[0].Children).DisplayName);
        StartMenuEntry alpha = scanner.Programs[1];
        Assert.Equal(EntryKind.File, alpha.Kind);
        Assert.Equal(Path.Combine(_commonRoot, "Alpha.url"), alpha.TargetPath);
    }

    [Fact]
    public void Windows10GetsTheFlatListAToZ()
    {
        var scanner = new StartMenuScanner(_userRoot, _commonRoot);
        scanner.RefreshPrograms(RetroEra.Windows10);

        // Shortcuts nested in folders are lifted into one list.
        Assert.Equal(new[] { "Alpha", "Defrag", "Notepad", "Paint", "zeta" }, scanner.Programs.Select(e => e.DisplayName));
        Assert.All(scanner.Programs, e => Assert.Equal(EntryKind.File, e.Kind));
    }

    private static void Touch(string root, params string[] parts)
    {
        // The root is put in front of the parts so that Path.Combine gets them as one array.
        string path = Path.Combine(new[] { root }.Concat(parts).ToArray());
        // Missing parent folders are created first, then an empty file is written.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, "");
    }
}
