using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using DaltaTra.Models;
using DaltaTra.Services;
using MenuItem = System.Windows.Controls.MenuItem;
using Point = System.Windows.Point;

namespace DaltaTra.Views;

/// <summary>
/// The start button laid over the taskbar of the primary screen. It never closes by itself; App
/// ends it with Shutdown.
/// </summary>
public partial class StartButtonOverlayWindow : Window
{
    private const double AutoHideTaskbarThickness = 40;

    private readonly ConfigService _configService;

    public event Action? StartButtonClicked;
    public event Action? OpenSettingsRequested;
    public event Action<RetroEra>? EraChangedRequested;
    public event Action? ExitRequested;

    public StartButtonOverlayWindow(ConfigService configService)
    {
        InitializeComponent();
        _configService = configService;
        RefreshAppearance();
        // App calls Show() after construction; Hidden mode hides the window again once it has
        // loaded.
        Loaded += (_, _) => RefreshAppearance();
    }

    public void RefreshAppearance()
    {
        var config = _configService.Current;
        RetroEra era = config.CurrentEra;

        Win95ButtonRoot.Visibility = era == RetroEra.Windows95 ? Visibility.Visible : Visibility.Collapsed;
        XpButtonRoot.Visibility = era == RetroEra.WindowsXP ? Visibility.Visible : Visibility.Collapsed;
        OrbButtonRoot.Visibility = era is RetroEra.WindowsVista or RetroEra.Windows7 ? Visibility.Visible : Visibility.Collapsed;
        Win10ButtonRoot.Visibility = era == RetroEra.Windows10 ? Visibility.Visible : Visibility.Collapsed;

        Rect button = GetButtonBounds();
        Left = button.Left;
        Top = button.Top;
        Width = button.Width;
        Height = button.Height;

        // Only a window that has been shown is hidden or shown here; the first Show() is App's.
        if (IsLoaded)
        {
            Visibility = config.ButtonMode == StartButtonMode.Hidden ? Visibility.Hidden : Visibility.Visible;
        }
    }

    public void SetButtonState(ButtonVisualState state)
    {
        bool pressed = state == ButtonVisualState.Pressed;
        var light = Brushes.White;
        var dark = new SolidColorBrush(Color.FromRgb(64, 64, 64));

        // 95: the light and dark edges swap, so the button looks sunken.
        Win95ButtonRoot.BorderBrush = pressed ? dark : light;
        Win95ButtonInner.BorderBrush = pressed ? light : dark;
        XpButtonRoot.Background = (Brush)FindResource(pressed ? "XpPressedBrush" : "XpNormalBrush");
        OrbGlow.Opacity = pressed ? 1 : 0;
        Win10ButtonRoot.Background = new SolidColorBrush(pressed ? Color.FromRgb(58, 58, 58) : Color.FromRgb(32, 32, 32));
    }

    /// <summary>
    /// The button's corner that faces the desktop, in WPF screen units. In Hidden mode it is taken
    /// from where the button would be.
    /// </summary>
    public Point GetMenuAnchorPoint()
    {
        Rect button = GetButtonBounds();
        return GetTaskbar().Edge switch
        {
            TaskbarEdge.Top => button.BottomLeft,
            TaskbarEdge.Left => button.TopRight,
            _ => button.TopLeft
        };
    }

    /// <summary>
    /// The taskbar is on the side where the work area leaves a gap on the primary screen. With no
    /// gap (an auto-hidden taskbar) it is taken as Bottom and 40 units thick.
    /// </summary>
    private static (TaskbarEdge Edge, double Thickness) GetTaskbar()
    {
        Rect work = SystemParameters.WorkArea;
        double screenWidth = SystemParameters.PrimaryScreenWidth;
        double screenHeight = SystemParameters.PrimaryScreenHeight;

        if (screenHeight - work.Bottom > 0) return (TaskbarEdge.Bottom, screenHeight - work.Bottom);
        if (work.Top > 0) return (TaskbarEdge.Top, work.Top);
        if (work.Left > 0) return (TaskbarEdge.Left, work.Left);
        if (screenWidth - work.Right > 0) return (TaskbarEdge.Right, screenWidth - work.Right);
        return (TaskbarEdge.Bottom, AutoHideTaskbarThickness);
    }

    private Rect GetButtonBounds()
    {
        var config = _configService.Current;
        var (edge, thickness) = GetTaskbar();
        double screenWidth = SystemParameters.PrimaryScreenWidth;
        double screenHeight = SystemParameters.PrimaryScreenHeight;

        // The orb and the Windows 10 button are square; 95 and XP carry the word スタート.
        double width = config.CurrentEra switch
        {
            RetroEra.Windows95 => 64,
            RetroEra.WindowsXP => 96,
            _ => thickness
        };
        if (config.ButtonWidth == ButtonWidthStyle.Wide) width *= 1.5;
        double height = thickness;

        // OverlayNativeButton sits in the middle of the taskbar, where Windows 11 keeps its own
        // Start button; the other modes use the taskbar's start.
        bool centred = config.ButtonMode == StartButtonMode.OverlayNativeButton;
        double alongX = centred ? (screenWidth - width) / 2 : 0;
        double alongY = centred ? (screenHeight - height) / 2 : 0;

        return edge switch
        {
            TaskbarEdge.Top => new Rect(alongX, 0, width, height),
            TaskbarEdge.Left => new Rect(0, alongY, width, height),
            TaskbarEdge.Right => new Rect(screenWidth - width, alongY, width, height),
            _ => new Rect(alongX, screenHeight - height, width, height)
        };
    }

    // ── Event Handlers ──────────────────────────────────────

    private void OnButtonMouseDown(object sender, MouseButtonEventArgs e)
    {
        // Raised on the press, so the menu's own deactivation by this click comes just before it.
        StartButtonClicked?.Invoke();
    }

    private void OnSettingsMenuClick(object sender, RoutedEventArgs e) => OpenSettingsRequested?.Invoke();

    private void OnEraMenuClick(object sender, RoutedEventArgs e) => EraChangedRequested?.Invoke((RetroEra)((MenuItem)sender).Tag);

    private void OnExitMenuClick(object sender, RoutedEventArgs e) => ExitRequested?.Invoke();

    private void OnWindowClosing(object? sender, CancelEventArgs e)
    {
        // Alt+F4 does not close the button; Application.Shutdown closes it regardless.
        e.Cancel = true;
    }
}
