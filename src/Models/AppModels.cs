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
