/*
 * Checks ConfigService against a real settings.json under the folder that SettingsFolderTest
 * provides. It covers first-load defaults, a round trip of every setting, fallback to defaults for
 * a corrupt file, a blank name replaced by the account name, and the recent list's cap and
 * duplicate handling. Each check loads through a new ConfigService, so it reads the file and not
 * the saving instance's memory.
 */
using DaltaTra.Models;
using DaltaTra.Services;
using Xunit;

namespace DaltaTra.Tests;

/// <summary>
/// xUnit runs tests in one collection one at a time, so these tests never share the settings folder
/// concurrently.
/// </summary>
[Collection("Settings folder")]
public class ConfigServiceTests : SettingsFolderTest
{
    [Fact]
    public void FirstLoadWritesTheDefaults()
    {
        var service = new ConfigService();
        service.LoadConfig();

        Assert.Equal(Path.Combine(Folder, "JalraTia", "RetroStartMenu", "settings.json"), service.ConfigFilePath);
        Assert.True(File.Exists(service.ConfigFilePath));
        AppConfig reloaded = new ConfigService().LoadConfig();
        Assert.Equal(RetroEra.WindowsXP, reloaded.CurrentEra);
        Assert.Equal(SoundToggle.Enabled, reloaded.MenuClickSound);
        Assert.Equal(Environment.UserName, reloaded.CustomUserName);
    }

    [Fact]
    public void SavedSettingsLoadBack()
    {
        var service = new ConfigService();
        AppConfig config = service.LoadConfig();
        config.CurrentEra = RetroEra.Windows95;
        config.XpScheme = XpColorScheme.Silver;
        config.ButtonMode = StartButtonMode.OverlayNativeButton;
        config.ButtonWidth = ButtonWidthStyle.Wide;
        config.CustomUserName = "ゆうた";
        config.CustomAvatarPath = @"C:\pics\me.png";
        config.RecentItems.Add(@"C:\apps\one.lnk");
        service.SaveConfig();

        AppConfig loaded = new ConfigService().LoadConfig();

        Assert.Equal(RetroEra.Windows95, loaded.CurrentEra);
        Assert.Equal(XpColorScheme.Silver, loaded.XpScheme);
        Assert.Equal(StartButtonMode.OverlayNativeButton, loaded.ButtonMode);
        Assert.Equal(ButtonWidthStyle.Wide, loaded.ButtonWidth);
        Assert.Equal("ゆうた", loaded.CustomUserName);
        Assert.Equal(@"C:\pics\me.png", loaded.CustomAvatarPath);
        Assert.Equal(new[] { @"C:\apps\one.lnk" }, loaded.RecentItems);
    }

    [Fact]
    public void CorruptFileLoadsTheDefaults()
    {
        var service = new ConfigService();
        service.LoadConfig();
        // The valid file from the first load is overwritten, so the next load must fall back
        // instead of throwing.
        File.WriteAllText(service.ConfigFilePath, "{ not json");

        AppConfig loaded = new ConfigService().LoadConfig();

        Assert.Equal(RetroEra.WindowsXP, loaded.CurrentEra);
        Assert.Equal(SoundToggle.Enabled, loaded.MenuClickSound);
    }

    [Fact]
    public void BlankStoredNameLoadsAsTheAccountName()
    {
        var service = new ConfigService();
        // A name of a single space counts as blank.
        service.LoadConfig().CustomUserName = " ";
        service.SaveConfig();

        Assert.Equal(Environment.UserName, new ConfigService().LoadConfig().CustomUserName);
    }

    [Fact]
    public void RecentItemsKeepTheNewestTenWithoutDuplicates()
    {
        var service = new ConfigService();
        service.LoadConfig();
        // app1 to app11 are recorded with the newest first, so the cap of ten drops app1. The
        // upper-case APP5 matches app5 without case and moves to the front with its new spelling,
        // and the blank path is ignored. That leaves ten items: APP5, app11 and then the rest.
        for (int i = 1; i <= 11; i++) service.RecordRecentApp($@"C:\apps\app{i}.lnk");
        service.RecordRecentApp(@"C:\APPS\APP5.LNK");
        service.RecordRecentApp(" ");

        List<string> recent = new ConfigService().LoadConfig().RecentItems;

        Assert.Equal(10, recent.Count);
        Assert.Equal(@"C:\APPS\APP5.LNK", recent[0]);
        Assert.Equal(@"C:\apps\app11.lnk", recent[1]);
        Assert.Single(recent, p => p.Equals(@"C:\apps\app5.lnk", StringComparison.OrdinalIgnoreCase));
        Assert.DoesNotContain(@"C:\apps\app1.lnk", recent);
    }
}
