/*
 * The start menu window builds fixed rows for every era once, then on each theme refresh reads the
 * config, rescans programs, shows one era root, sizes the window and refills the Windows 10
 * program list. PerformMenuAction decides between opening and closing; opening refreshes the
 * recent rows and places the window at the anchor before showing it. Every launch, power action or
 * shut-down dialog first plays the click sound and hides the menu. MenuStateChanged reports
 * Pressed on each open and Normal on each hide of a visible menu, so a button subscribed to it
 * follows the window. RefreshThemeAndContent must run before the first open, because it sets the
 * era that icons and recent panels read.
 */
using System.ComponentModel;
using System.IO;
using System.Media;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using DaltaTra.Models;
using DaltaTra.Services;
using Button = System.Windows.Controls.Button;
using Color = System.Windows.Media.Color;
using ContextMenu = System.Windows.Controls.ContextMenu;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using MenuItem = System.Windows.Controls.MenuItem;
using Orientation = System.Windows.Controls.Orientation;
using Panel = System.Windows.Controls.Panel;
using Point = System.Windows.Point;

namespace DaltaTra.Views;

/// <summary>
/// The start menu. One window serves for the program's whole life: closing it only hides it.
/// Each era has its own root in the XAML, made visible by the era.
/// </summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// A click on the start button or the tray first deactivates (and so closes) the menu, then
    /// arrives as a Toggle; a Toggle this soon after that close does not open it again.
    /// </summary>
    private const long DeactivationGraceMilliseconds = 400;

    /// <summary>
    /// The config is read through Current at each use, so saved changes reach sounds, recent items
    /// and names without a rebuild.
    /// </summary>
    private readonly ConfigService _configService;
    private readonly StartMenuScanner _scanner;
    /// <summary>
    /// Copied from the config only in RefreshThemeAndContent; IconFor and RefreshRecentItems use
    /// this copy, so a changed era takes effect only after the next refresh.
    /// </summary>
    private RetroEra _era;
    /// <summary>
    /// Stored on open, so RefreshThemeAndContent can place an already open menu again after an era
    /// change alters Width and Height.
    /// </summary>
    private Point _anchor;
    /// <summary>
    /// Half of MinValue keeps TickCount64 minus this from overflowing: the difference is about
    /// 4.6e18, far above 400, so the first Toggle is never taken as a deactivation click. With
    /// long.MinValue, the subtraction would wrap to a negative number, which is below 400.
    /// </summary>
    private long _closedByDeactivationAt = long.MinValue / 2;
    /// <summary>
    /// Created on the first enabled click and reused after that.
    /// </summary>
    private SoundPlayer? _clickSound;

    // Icon numbers in shell32.dll for the places; an unlisted code gets the folder icon.
    private static readonly Dictionary<string, int> PlaceIcons = new(StringComparer.OrdinalIgnoreCase)
    {
        ["DOCUMENTS"] = 1, ["RECENT"] = 20, ["COMPUTER"] = 15, ["NETWORK"] = 17, ["CONNECTIONS"] = 18,
        ["CONTROLPANEL"] = 21, ["TASKBARSETTINGS"] = 21, ["DEFAULTPROGRAMS"] = 2, ["PRINTERS"] = 16,
        ["SEARCH"] = 22, ["HELP"] = 23, ["RUN"] = 24, ["TASKMGR"] = 2, ["CMD"] = 2
    };
    private const int ProgramsIcon = 19;
    private const int DocumentsIcon = 20;
    private const int SettingsIcon = 21;
    private const int FolderIcon = 3;
    private const int ShutDownIcon = 27;

    /// <summary>
    /// Each place keeps its code in TargetPath with Kind SystemCommand; IconFor looks the code up
    /// in PlaceIcons, so codes missing there, such as PICTURES, MUSIC, GAMES and EXPLORER, get
    /// FolderIcon.
    /// </summary>
    private static readonly StartMenuEntry[] Win95Settings =
    {
        Place("コントロール パネル(C)", "CONTROLPANEL"), Place("プリンタ(P)", "PRINTERS"), Place("タスク バー(T)...", "TASKBARSETTINGS")
    };
    private static readonly StartMenuEntry[] Win95Commands =
    {
        Place("検索(F)", "SEARCH"), Place("ヘルプ(H)", "HELP"), Place("ファイル名を指定して実行(R)...", "RUN")
    };
    private static readonly StartMenuEntry[] XpPlaces =
    {
        Place("マイ ドキュメント", "DOCUMENTS"), Place("最近使ったファイル", "RECENT"), Place("マイ ピクチャ", "PICTURES"),
        Place("マイ ミュージック", "MUSIC"), Place("マイ コンピュータ", "COMPUTER"), Place("マイ ネットワーク", "NETWORK"),
        Place("コントロール パネル", "CONTROLPANEL"), Place("プログラムのアクセスと既定の設定", "DEFAULTPROGRAMS"),
        Place("接続", "CONNECTIONS"), Place("プリンタと FAX", "PRINTERS"), Place("ヘルプとサポート", "HELP"),
        Place("検索", "SEARCH"), Place("ファイル名を指定して実行...", "RUN")
    };
    private static readonly StartMenuEntry[] Win7Places =
    {
        Place("ドキュメント", "DOCUMENTS"), Place("ピクチャ", "PICTURES"), Place("ミュージック", "MUSIC"), Place("ゲーム", "GAMES"),
        Place("コンピューター", "COMPUTER"), Place("ネットワーク", "NETWORK"), Place("接続先", "CONNECTIONS"),
        Place("コントロール パネル", "CONTROLPANEL"), Place("デバイスとプリンター", "PRINTERS"),
        Place("既定のプログラム", "DEFAULTPROGRAMS"), Place("ヘルプとサポート", "HELP"), Place("ファイル名を指定して実行...", "RUN")
    };
    private static readonly StartMenuEntry[] Win10RailPlaces =
    {
        Place("ドキュメント", "DOCUMENTS"), Place("ピクチャ", "PICTURES"), Place("設定", "TASKBARSETTINGS")
    };
    /// <summary>
    /// Tiles are built with vertical rows and 32-unit icons, so the text sits under the icon.
    /// </summary>
    private static readonly StartMenuEntry[] Win10Tiles =
    {
        Place("エクスプローラー", "EXPLORER"), Place("コントロール パネル", "CONTROLPANEL"), Place("タスク マネージャー", "TASKMGR"),
        Place("コマンド プロンプト", "CMD"), Place("PC", "COMPUTER"), Place("検索", "SEARCH")
    };

    /// <summary>
    /// The Normal event comes only from CloseMenu, and only when the menu was visible.
    /// </summary>
    public event Action<ButtonVisualState>? MenuStateChanged;
    /// <summary>
    /// Settings and era redraws are left to the subscriber; this window only raises the events.
    /// </summary>
    public event Action? OpenSettingsRequested;
    public event Action? ThemeQuickChanged;

    /// <summary>
    /// The fixed rows hold only places and cascade openers, whose icons do not depend on _era, so
    /// building them before RefreshThemeAndContent sets the era gives the same icons.
    /// </summary>
    public MainWindow(ConfigService configService, StartMenuScanner scanner)
    {
        InitializeComponent();
        _configService = configService;
        _scanner = scanner;
        BuildFixedItems();
        RefreshThemeAndContent();
    }

    public void PerformMenuAction(MenuAction action, Point anchor)
    {
        // For example, with a deactivation at tick 10,000, a Toggle at 10,150 gives 150, which is
        // below 400, so the menu stays closed; a Toggle at 10,500 gives 500 and opens it.
        bool closedByThisClick = Environment.TickCount64 - _closedByDeactivationAt < DeactivationGraceMilliseconds;
        // Open on an open menu keeps it open, so the settings preview can be pressed again.
        bool open = action == MenuAction.Open || (action == MenuAction.Toggle && !IsVisible && !closedByThisClick);
        // Close, a Toggle on a visible menu and a Toggle inside the grace period all end here;
        // CloseMenu ignores an already hidden menu, so no second Normal is raised.
        if (!open)
        {
            CloseMenu();
            return;
        }

        // The anchor is stored and the recent rows rebuilt before placing, because PlaceAtAnchor
        // uses the Width and Height that the last refresh set.
        _anchor = anchor;
        RefreshRecentItems();
        PlaceAtAnchor();
        Show();
        // Activation gives the menu focus, so a click elsewhere deactivates it and
        // OnWindowDeactivated hides it.
        Activate();
        // Raised even when Open arrives on a menu that is already open.
        MenuStateChanged?.Invoke(ButtonVisualState.Pressed);
    }

    public void RefreshThemeAndContent()
    {
        var config = _configService.Current;
        _era = config.CurrentEra;
        // The programs are rescanned on every refresh; the era decides whether the scanner returns
        // a tree or a flat A-Z list.
        _scanner.RefreshPrograms(_era);

        // Exactly one root is visible; Vista and 7 share Win7MenuRoot, and the size switch's
        // default arm gives them 440 by 500.
        Win95MenuRoot.Visibility = _era == RetroEra.Windows95 ? Visibility.Visible : Visibility.Collapsed;
        XpMenuRoot.Visibility = _era == RetroEra.WindowsXP ? Visibility.Visible : Visibility.Collapsed;
        Win7MenuRoot.Visibility = _era is RetroEra.WindowsVista or RetroEra.Windows7 ? Visibility.Visible : Visibility.Collapsed;
        Win10MenuRoot.Visibility = _era == RetroEra.Windows10 ? Visibility.Visible : Visibility.Collapsed;
        (Width, Height) = _era switch
        {
            RetroEra.Windows95 => (250d, 244d),
            RetroEra.WindowsXP => (400d, 480d),
            RetroEra.Windows10 => (560d, 520d),
            _ => (440d, 500d)
        };

        // Vista and 7 share one layout: black glass for Vista, blue glass for 7.
        Win7MenuRoot.Background = (Brush)FindResource(_era == RetroEra.WindowsVista ? "VistaGlassBrush" : "Win7GlassBrush");
        // The default arm covers every scheme other than OliveGreen and Silver. The colours are
        // set for every era but only show in the XP root.
        var (bar, pane) = config.XpScheme switch
        {
            XpColorScheme.OliveGreen => (Color.FromRgb(143, 160, 95), Color.FromRgb(230, 234, 212)),
            XpColorScheme.Silver => (Color.FromRgb(150, 150, 176), Color.FromRgb(235, 235, 241)),
            _ => (Color.FromRgb(36, 94, 220), Color.FromRgb(211, 229, 250))
        };
        XpHeader.Background = new SolidColorBrush(bar);
        XpFooter.Background = new SolidColorBrush(bar);
        XpRightPane.Background = new SolidColorBrush(pane);

        // One avatar feeds the XP, 7 and 10 layouts; the 95 layout has no avatar.
        ImageSource avatar = IconHelper.GetUserAvatar(config.CustomAvatarPath, _era);
        XpAvatarImage.Source = avatar;
        Win7AvatarImage.Source = avatar;
        Win10AvatarImage.Source = avatar;
        XpUserNameText.Text = config.CustomUserName;
        Win7UserButton.Content = config.CustomUserName;
        Win10UserNameText.Text = config.CustomUserName;
        Win10UserButton.ToolTip = config.CustomUserName;

        // Windows 10 shows the scanner's flat list; the other eras open the tree from a button.
        Win10ProgramsPanel.Children.Clear();
        // The panel was cleared above for every era, so switching away from Windows 10 also drops
        // its old rows.
        if (_era == RetroEra.Windows10)
        {
            // An icon size of 24 is above 16, so file icons come in the 32-pixel size and are
            // drawn at 24.
            foreach (StartMenuEntry entry in _scanner.Programs) AddEntryRow(Win10ProgramsPanel, entry, "LightRowStyle", 24);
        }

        // Open refreshes the recent items and the place; only an era change from the menu's own
        // right-click menu, which keeps it open, needs them here.
        if (IsVisible)
        {
            RefreshRecentItems();
            PlaceAtAnchor();
        }
    }

    private void BuildFixedItems()
    {
        // The lambdas read _scanner.Programs and RecentEntries() at click time, so a later rescan
        // or a new recent item appears without rebuilding these rows.
        AddRow(Win95ItemsPanel, "プログラム(P)  ▸", ShellIcon(ProgramsIcon), b => ShowCascade(b, _scanner.Programs), "Win95RowStyle", 24);
        AddRow(Win95ItemsPanel, "ドキュメント(D)  ▸", ShellIcon(DocumentsIcon), b => ShowCascade(b, RecentEntries()), "Win95RowStyle", 24);
        AddRow(Win95ItemsPanel, "設定(S)  ▸", ShellIcon(SettingsIcon), b => ShowCascade(b, Win95Settings), "Win95RowStyle", 24);
        foreach (StartMenuEntry entry in Win95Commands) AddEntryRow(Win95ItemsPanel, entry, "Win95RowStyle", 24);
        Win95ItemsPanel.Children.Add(new Separator());
        AddRow(Win95ItemsPanel, "Windows の終了(U)...", ShellIcon(ShutDownIcon), _ => ShowShutDownDialog(DialogThemeMode.Win95ShutDown), "Win95RowStyle", 24);

        // Places always get 32-pixel shell icons from IconFor; the 16 here sets only the drawn
        // size.
        foreach (StartMenuEntry entry in XpPlaces) AddEntryRow(XpPlacesPanel, entry, "XpRowStyle", 16);
        foreach (StartMenuEntry entry in Win7Places) AddEntryRow(Win7PlacesPanel, entry, "LightRowStyle", 16);

        foreach (StartMenuEntry entry in Win10RailPlaces) AddEntryRow(Win10RailPanel, entry, "LightRowStyle", 24);
        // The power row opens the Win10PowerMenu resource above itself.
        AddRow(Win10RailPanel, "電源", ShellIcon(ShutDownIcon), b => OpenPopupMenu(b, "Win10PowerMenu", PlacementMode.Top), "LightRowStyle", 24);
        foreach (StartMenuEntry entry in Win10Tiles) AddEntryRow(Win10TilesPanel, entry, "Win10TileStyle", 32, Orientation.Vertical);
    }

    private void RefreshRecentItems()
    {
        // Only XP and Vista/7 have a recent panel; 95 shows recent items in its Documents cascade,
        // and Windows 10 shows none.
        Panel? panel = _era switch
        {
            RetroEra.WindowsXP => XpRecentPanel,
            RetroEra.WindowsVista or RetroEra.Windows7 => Win7RecentPanel,
            _ => null
        };
        if (panel is null) return;

        // The rows are rebuilt on each open, so they match the config's RecentItems at that
        // moment.
        panel.Children.Clear();
        string styleKey = _era == RetroEra.WindowsXP ? "XpRowStyle" : "Win7RowStyle";
        foreach (StartMenuEntry entry in RecentEntries()) AddEntryRow(panel, entry, styleKey, 24);
    }

    /// <summary>
    /// Select is lazy, so each enumeration reads RecentItems again; each path becomes a File entry,
    /// and C:\apps\one.lnk shows as "one".
    /// </summary>
    private IEnumerable<StartMenuEntry> RecentEntries()
        => _configService.Current.RecentItems.Select(path => new StartMenuEntry
        {
            DisplayName = Path.GetFileNameWithoutExtension(path),
            TargetPath = path,
            Kind = EntryKind.File
        });

    private static StartMenuEntry Place(string name, string code)
        => new StartMenuEntry { DisplayName = name, TargetPath = code, Kind = EntryKind.SystemCommand };

    /// <summary>
    /// Always asks for the 32-pixel size; the Image control scales it to the row's size.
    /// </summary>
    private static ImageSource ShellIcon(int index) => IconHelper.GetShellIcon(index, IconSizeOption.Large32);

    /// <summary>
    /// A file entry drawn at 24 or 32 gets the 32-pixel icon and one drawn at 16 gets the 16-pixel
    /// icon; folder icons follow the current era.
    /// </summary>
    private ImageSource IconFor(StartMenuEntry entry, double size) => entry.Kind switch
    {
        EntryKind.Folder => IconHelper.GetFolderIcon(_era),
        EntryKind.SystemCommand => ShellIcon(PlaceIcons.TryGetValue(entry.TargetPath, out int index) ? index : FolderIcon),
        _ => IconHelper.GetFileIcon(entry.TargetPath, size > 16 ? IconSizeOption.Large32 : IconSizeOption.Small16)
    };

    private void AddEntryRow(Panel panel, StartMenuEntry entry, string styleKey, double iconSize, Orientation orientation = Orientation.Horizontal)
        => AddRow(panel, entry.DisplayName, IconFor(entry, iconSize), _ => Launch(entry), styleKey, iconSize, orientation);

    /// <summary>
    /// Horizontal rows put the text 8 units to the right of the icon; vertical tiles put it 8 units
    /// below. The button is passed to onClick, so a cascade can open beside the row that was
    /// clicked.
    /// </summary>
    private void AddRow(Panel panel, string text, ImageSource icon, Action<Button> onClick, string styleKey, double iconSize,
        Orientation orientation = Orientation.Horizontal)
    {
        var content = new StackPanel { Orientation = orientation };
        content.Children.Add(new Image { Source = icon, Width = iconSize, Height = iconSize });
        content.Children.Add(new TextBlock
        {
            Text = text,
            Margin = orientation == Orientation.Horizontal ? new Thickness(8, 0, 0, 0) : new Thickness(0, 8, 0, 0),
            VerticalAlignment = VerticalAlignment.Center
        });

        var button = new Button { Style = (Style)FindResource(styleKey), Content = content, ToolTip = text };
        // The lambda captures this button, so each handler gets its own row even though all rows
        // share AddRow.
        button.Click += (_, _) => onClick(button);
        panel.Children.Add(button);
    }

    /// <summary>
    /// Folders cascade as submenus; every other entry launches when clicked.
    /// </summary>
    private void ShowCascade(Button owner, IEnumerable<StartMenuEntry> entries)
    {
        // A new ContextMenu is built on every click; CreateMenuItem builds the whole folder
        // subtree at once, not as each submenu opens.
        var menu = new ContextMenu { PlacementTarget = owner, Placement = PlacementMode.Right };
        foreach (StartMenuEntry entry in entries) menu.Items.Add(CreateMenuItem(entry));
        // An empty list, such as no recent items, shows a disabled placeholder instead of a menu
        // with no rows.
        if (menu.Items.Count == 0)
        {
            menu.Items.Add(new MenuItem { Header = "(空)", IsEnabled = false });
        }
        menu.IsOpen = true;
    }

    private MenuItem CreateMenuItem(StartMenuEntry entry)
    {
        var item = new MenuItem
        {
            // A plain underscore would be taken as an access key and vanish.
            Header = entry.DisplayName.Replace("_", "__"),
            Icon = new Image { Source = IconFor(entry, 16), Width = 16, Height = 16 }
        };

        // A folder item only holds submenu items and has no Click, so choosing a folder never
        // launches anything.
        if (entry.Kind == EntryKind.Folder)
        {
            foreach (StartMenuEntry child in entry.Children) item.Items.Add(CreateMenuItem(child));
        }
        else
        {
            item.Click += (_, _) => Launch(entry);
        }
        return item;
    }

    private void OpenPopupMenu(UIElement owner, string menuKey, PlacementMode placement)
    {
        // The target and placement are set before IsOpen, so the popup opens beside whichever
        // button asked for it.
        var menu = (ContextMenu)FindResource(menuKey);
        menu.PlacementTarget = owner;
        menu.Placement = placement;
        menu.IsOpen = true;
    }

    private void PlaceAtAnchor()
    {
        // Kept inside the work area, so the menu opens above a bottom taskbar, below a top one and
        // beside a side one. Min before Max, so a work area smaller than the menu cannot throw.
        Rect work = SystemParameters.WorkArea;
        // With a work area of 0..1920 by 0..1040, a 400 by 480 menu and an anchor of (0, 1040),
        // Left is 0 and Top is min(560, 560), which is 560, so the menu sits on the taskbar. With
        // an anchor of (0, 40) under a top taskbar, Top is max(40, -440), which is 40.
        Left = Math.Max(work.Left, Math.Min(_anchor.X, work.Right - Width));
        Top = Math.Max(work.Top, Math.Min(_anchor.Y - Height, work.Bottom - Height));
    }

    private void CloseMenu()
    {
        // The guard makes each visible period end with exactly one Normal.
        if (!IsVisible) return;
        Hide();
        MenuStateChanged?.Invoke(ButtonVisualState.Normal);
    }

    /// <summary>
    /// Every chosen item plays the click sound and closes the menu before it runs.
    /// </summary>
    private void OnItemChosen()
    {
        // The sound starts before the hide, so it plays for every chosen item.
        PlayClickSound();
        CloseMenu();
    }

    private void Launch(StartMenuEntry entry)
    {
        OnItemChosen();
        ShellLauncher.LaunchEntry(entry, _configService);
    }

    private void RunPowerAction(ShutDownChoice choice)
    {
        OnItemChosen();
        ShellLauncher.ExecutePowerAction(choice);
    }

    private void ShowShutDownDialog(DialogThemeMode mode)
    {
        OnItemChosen();
        // ShowDialog blocks until the dialog closes; the menu is already hidden by then, and
        // SelectedChoice is read only afterwards.
        var dialog = new RetroShutdownDialog(mode);
        dialog.ShowDialog();
        // Cancel, also the value when the dialog is closed another way, does nothing.
        ShellLauncher.ExecutePowerAction(dialog.SelectedChoice);
    }

    private void PlayClickSound()
    {
        // The setting is read on every click, so turning it off takes effect at once.
        if (_configService.Current.MenuClickSound != SoundToggle.Enabled) return;

        string wavPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Media", "Windows Navigation Start.wav");
        if (!File.Exists(wavPath)) return;

        try
        {
            // Kept in a field, so the sound is not cut off when the player is collected.
            _clickSound ??= new SoundPlayer(wavPath);
            // SoundPlayer.Play returns at once and plays on another thread. The empty catch keeps
            // a sound that fails to load or play from stopping the item from running.
            _clickSound.Play();
        }
        catch
        {
        }
    }

    // ── Event Handlers ──────────────────────────────────────

    private void OnAllProgramsClick(object sender, RoutedEventArgs e) => ShowCascade((Button)sender, _scanner.Programs);

    private void OnXpLogOffClick(object sender, RoutedEventArgs e) => ShowShutDownDialog(DialogThemeMode.WinXpLogOff);

    private void OnXpTurnOffClick(object sender, RoutedEventArgs e) => ShowShutDownDialog(DialogThemeMode.WinXpTurnOff);

    private void OnWin7PowerMenuClick(object sender, RoutedEventArgs e) => OpenPopupMenu((UIElement)sender, "Win7PowerMenu", PlacementMode.Right);

    /// <summary>
    /// The sender's Tag must hold a ShutDownChoice; any other value makes the cast throw.
    /// </summary>
    private void OnPowerChoiceClick(object sender, RoutedEventArgs e) => RunPowerAction((ShutDownChoice)((FrameworkElement)sender).Tag);

    /// <summary>
    /// The user button launches a USERPROFILE place under the user's name without building a row
    /// for it.
    /// </summary>
    private void OnUserProfileClick(object sender, RoutedEventArgs e) => Launch(Place(_configService.Current.CustomUserName, "USERPROFILE"));

    private void OnSettingsMenuClick(object sender, RoutedEventArgs e)
    {
        // Settings hides the menu without the click sound.
        CloseMenu();
        OpenSettingsRequested?.Invoke();
    }

    private void OnEraMenuClick(object sender, RoutedEventArgs e)
    {
        // The Tag must hold a RetroEra. The era is saved before the event, so a subscriber that
        // reloads sees it; the menu stays open.
        _configService.Current.CurrentEra = (RetroEra)((MenuItem)sender).Tag;
        _configService.SaveConfig();
        ThemeQuickChanged?.Invoke();
    }

    private void OnWindowDeactivated(object? sender, EventArgs e)
    {
        // Only a visible menu losing focus sets the stamp that PerformMenuAction compares against
        // the grace period.
        if (!IsVisible) return;
        _closedByDeactivationAt = Environment.TickCount64;
        CloseMenu();
    }

    private void OnWindowKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape) CloseMenu();
    }

    private void OnWindowClosing(object? sender, CancelEventArgs e)
    {
        // Alt+F4 hides the menu instead; Application.Shutdown closes it regardless. The window
        // cannot be hidden while it is closing, so that waits until this handler is done.
        e.Cancel = true;
        // BeginInvoke queues CloseMenu, so the hide and the Normal event happen after the
        // cancelled close has returned.
        Dispatcher.BeginInvoke(new Action(CloseMenu));
    }
}
