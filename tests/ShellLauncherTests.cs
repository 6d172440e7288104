/*
 * These tests check that launching a start menu entry records only file entries with a non-blank
 * target in the recent items. The record is kept even when the target does not exist, and a fresh
 * ConfigService reads it back from disk.
 */
using DaltaTra.Models;
using DaltaTra.Services;
using Xunit;

namespace DaltaTra.Tests;

[Collection("Settings folder")]
public class ShellLauncherTests : SettingsFolderTest
{
    [Fact]
    public void LaunchedFileIsRecordedEvenWhenItFailsToStart()
    {
        var service = new ConfigService();
        service.LoadConfig();
        string target = Path.Combine(Folder, "missing", "メモ帳.lnk");

        ShellLauncher.LaunchEntry(new StartMenuEntry { DisplayName = "メモ帳", TargetPath = target, Kind = EntryKind.File }, service);

        Assert.Equal(new[] { target }, service.Current.RecentItems);
        // A second ConfigService rereads the config from the temporary folder, so this proves the
        // item was saved and not only kept in memory.
        Assert.Equal(new[] { target }, new ConfigService().LoadConfig().RecentItems);
    }

    [Fact]
    public void OnlyFileEntriesWithATargetAreRecorded()
    {
        var service = new ConfigService();
        service.LoadConfig();

        ShellLauncher.LaunchEntry(new StartMenuEntry { TargetPath = "NO-SUCH-COMMAND", Kind = EntryKind.SystemCommand }, service);
        ShellLauncher.LaunchEntry(new StartMenuEntry { TargetPath = Path.Combine(Folder, "missing"), Kind = EntryKind.Folder }, service);
        // A target of a single space counts as no target.
        ShellLauncher.LaunchEntry(new StartMenuEntry { TargetPath = " ", Kind = EntryKind.File }, service);

        Assert.Empty(service.Current.RecentItems);
    }
}
