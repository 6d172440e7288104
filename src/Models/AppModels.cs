namespace DaltaTra.Models;

public enum XpColorScheme
{
    LunaBlue,
    OliveGreen,
    Silver
}

/// <summary>
/// The first member, Disabled, is the default of an unset StartupState.
/// </summary>
public enum StartupState
{
    Disabled,
    Enabled
}

public enum TaskbarEdge
{
    Bottom,
    Top,
    Left,
    Right
}

public enum StartButtonMode
{
    OverlayTaskbarLeft,
    OverlayNativeButton,
    Hidden
}

/// <summary>
/// Order of the settings cards and of the tray items.
/// </summary>
public enum RetroEra
{
    Windows95,
    WindowsXP,
    WindowsVista,
    Windows7,
    Windows10
}

public enum SoundToggle
{
    Disabled,
    Enabled
}

/// <summary>
/// Matches the index of the width combo in the settings window.
/// </summary>
public enum ButtonWidthStyle
{
    Standard,
    Wide
}

public enum IconSizeOption
{
    Small16,
    Large32
}

public enum MenuAction
{
    Open,
    Close,
    Toggle
}

/// <summary>
/// Pressed while the menu is open.
/// </summary>
public enum ButtonVisualState
{
    Normal,
    Pressed
}

/// <summary>
/// Cancel comes first, so a dialog closed without a choice keeps a value that does nothing.
/// </summary>
public enum ShutDownChoice
{
    Cancel,
    ShutDown,
    Restart,
    Sleep,
    Hibernate,
    LogOff,
    SwitchUser,
    Lock,
    MsDosMode
}

public enum DialogThemeMode
{
    Win95ShutDown,
    WinXpTurnOff,
    WinXpLogOff
}

public enum EntryKind
{
    File,
    Folder,
    SystemCommand
}

/// <summary>
/// Written by ConfigService as settings.json; the strings are never null.
/// </summary>
public sealed class AppConfig
{
    public RetroEra CurrentEra { get; set; }
    public XpColorScheme XpScheme { get; set; }
    public StartButtonMode ButtonMode { get; set; }
    public ButtonWidthStyle ButtonWidth { get; set; }
    public StartupState RunAtStartup { get; set; }
    public SoundToggle MenuClickSound { get; set; }
    public string CustomUserName { get; set; } = string.Empty;
    public string CustomAvatarPath { get; set; } = string.Empty;
    public List<string> RecentItems { get; set; } = new List<string>();
}

/// <summary>
/// A program, a folder of programs (its Children) or a SystemCommand whose TargetPath is a code
/// of ShellLauncher.ExecuteSystemCommand.
/// </summary>
public sealed class StartMenuEntry
{
    public string DisplayName { get; set; } = string.Empty;
    public string TargetPath { get; set; } = string.Empty;
    public string Arguments { get; set; } = string.Empty;
    public EntryKind Kind { get; set; }
    public List<StartMenuEntry> Children { get; set; } = new List<StartMenuEntry>();
}
