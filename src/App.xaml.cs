/*
 * Runs the retro start menu as a single-instance WPF app. Startup loads the config and applies any
 * --era override before taking a named mutex. A second launch therefore saves its era first, then
 * signals the running instance through a named auto-reset event and exits. The first instance
 * reloads the config when that signal arrives. The start button overlay, Win key hook, tray icon
 * and IPC signal all end in OnToggleMenuRequested, which toggles the main menu at the overlay's
 * anchor point. Era and theme changes persist through ConfigService and then call
 * ApplyUpdatedSettings to refresh both windows.
 */
using System;
using System.Drawing;
using System.Threading;
using System.Windows;
using System.Windows.Forms;
using DaltaTra.Models;
using DaltaTra.Services;
using DaltaTra.Views;

namespace DaltaTra
{
    public partial class App : System.Windows.Application
    {
        private const string SingleInstanceMutexName = "DaltaTra_SingleInstanceMutex";
        /// <summary>
        /// The Local\ prefix places the event in the current session's namespace, so only instances
        /// in the same logon session can signal each other.
        /// </summary>
        private const string ToggleEventName = "Local\\DaltaTra_ToggleEvent";

        /// <summary>
        /// Marked null! because OnStartup assigns these. OnExit still uses null-conditional access
        /// because the duplicate-instance path shuts down before most of them are created.
        /// </summary>
        private Mutex _instanceMutex = null!;
        private EventWaitHandle _toggleEvent = null!;
        private RegisteredWaitHandle _registeredWait = null!;

        private ConfigService _configService = null!;
        private StartMenuScanner _scanner = null!;
        private WinKeyHookService _winKeyHook = null!;

        private StartButtonOverlayWindow _startButtonWindow = null!;
        private MainWindow _mainMenuWindow = null!;
        private SettingsWindow _settingsWindow = null!;
        private NotifyIcon _trayIcon = null!;

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            // 1. コンフィグサービスの初期化・読み込み
            _configService = new ConfigService();
            _configService.LoadConfig();

            // コマンドライン引数処理（--era=win95, --era=winxp, --era=vista, --era=win7, --era=win10 をサポート）
            ApplyCommandLineOverrides(e.Args);

            // 2. 単一インスタンス保証（ミューテックス取得）
            _instanceMutex = new Mutex(true, SingleInstanceMutexName, out bool isNewInstance);
            // The mutex was requested with initial ownership, but ownership is only granted when
            // this call created it; a false flag means another instance already holds the name.
            if (!isNewInstance)
            {
                // 既に起動中の場合は、IPCでメニュートグルを指示して終了
                SignalExistingInstance();
                // Shutdown does not end this method, so the return is what stops the duplicate
                // from creating windows, hooks and a tray icon.
                Shutdown();
                return;
            }

            // 3. 各種コアサービスの初期化
            _scanner = new StartMenuScanner();
            // Uses the era after command-line overrides, so "--era=win95" scans programs for
            // Windows 95 on first load.
            _scanner.RefreshPrograms(_configService.Current.CurrentEra);

            // 4. オーバーレイの初期化・表示
            _startButtonWindow = new StartButtonOverlayWindow(_configService);
            _startButtonWindow.StartButtonClicked += OnToggleMenuRequested;
            _startButtonWindow.OpenSettingsRequested += OnOpenSettingsWindow;
            _startButtonWindow.EraChangedRequested += OnSwitchEra;
            _startButtonWindow.ExitRequested += OnExitApp;
            // Handlers are attached before Show so no overlay event raised during display is
            // missed.
            _startButtonWindow.Show();

            // 5. メインメニューウィンドウの初期化（隠しモード）
            _mainMenuWindow = new MainWindow(_configService, _scanner);
            // The menu reports its open or closed visual state back, and OnMenuVisualStateChanged
            // mirrors it onto the overlay button.
            _mainMenuWindow.MenuStateChanged += OnMenuVisualStateChanged;
            _mainMenuWindow.OpenSettingsRequested += OnOpenSettingsWindow;
            _mainMenuWindow.ThemeQuickChanged += ApplyUpdatedSettings;

            // 6. WinキーフックおよびIPC受信リスナー登録
            _winKeyHook = new WinKeyHookService();
            _winKeyHook.WinKeyTriggered += OnWinKeyTriggered;
            _winKeyHook.StartHook();

            InitializeIpcToggleEvent();

            // 7. システムトレイアイコン初期化
            InitializeTrayIcon();

            // --minimized 以外で起動された場合は自動でメニューをポップアップ
            if (!e.Args.Any(a => a.Equals("--minimized", StringComparison.OrdinalIgnoreCase)))
            {
                // Posted to the dispatcher rather than called directly, so the menu opens once
                // startup finishes and the message loop is running. With "--minimized" the menu
                // stays hidden until the first toggle.
                Dispatcher.BeginInvoke(new Action(OnToggleMenuRequested));
            }
        }

        protected override void OnExit(ExitEventArgs e)
        {
            // Unregistering first stops the thread-pool wait before the event handle it waits on
            // is disposed.
            _registeredWait?.Unregister(null);
            _toggleEvent?.Dispose();
            _winKeyHook?.Dispose();
            if (_trayIcon != null)
            {
                _trayIcon.Visible = false;
                _trayIcon.Dispose();
            }
            _instanceMutex?.Dispose();
            base.OnExit(e);
        }

        /// <summary>
        /// Strips the six-character "--era=" prefix, trims, and lowercases. For example, "--era=XP"
        /// becomes "xp", which maps to WindowsXP. An unrecognised name keeps the current era but
        /// still marks the config changed, and when several --era arguments appear the last one
        /// wins.
        /// </summary>
        private void ApplyCommandLineOverrides(string[] args)
        {
            if (_configService == null || args.Length == 0) return;

            bool changed = false;
            foreach (string arg in args)
            {
                if (arg.StartsWith("--era=", StringComparison.OrdinalIgnoreCase))
                {
                    string eraName = arg.Substring(6).Trim().ToLowerInvariant();
                    _configService.Current.CurrentEra = eraName switch
                    {
                        "win95" or "95" => RetroEra.Windows95,
                        "winxp" or "xp" => RetroEra.WindowsXP,
                        "vista" => RetroEra.WindowsVista,
                        "win7" or "7" => RetroEra.Windows7,
                        "win10" or "10" => RetroEra.Windows10,
                        _ => _configService.Current.CurrentEra
                    };
                    changed = true;
                }
            }

            if (changed)
            {
                // Saving here lets a second launch hand its era to the running instance, which
                // reloads the file when signalled.
                _configService.SaveConfig();
            }
        }

        private void InitializeIpcToggleEvent()
        {
            try
            {
                // With AutoReset, each Set releases one wait and then resets. Registering with
                // executeOnlyOnce false keeps the wait active, so every later launch is handled.
                _toggleEvent = new EventWaitHandle(false, EventResetMode.AutoReset, ToggleEventName);
                _registeredWait = ThreadPool.RegisterWaitForSingleObject(
                    _toggleEvent,
                    OnIpcToggleSignaled,
                    null,
                    Timeout.Infinite,
                    executeOnlyOnce: false);
            }
            catch
            {
                // イベント作成権限などで失敗した場合の保険
            }
        }

        /// <summary>
        /// Invoked on a thread-pool thread, so all work is marshalled to the UI dispatcher. It
        /// reloads and applies settings before toggling, so the menu appears in the era the second
        /// launch saved.
        /// </summary>
        private void OnIpcToggleSignaled(object? state, bool timedOut)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                _configService?.LoadConfig(); // 外部でコンフィグ（Eraなど）を書き換えられている可能性があるため再ロード
                ApplyUpdatedSettings();
                OnToggleMenuRequested();
            }));
        }

        private static void SignalExistingInstance()
        {
            try
            {
                // If the running instance never created the event, OpenExisting throws, the catch
                // ignores it, and the new process simply exits without toggling anything.
                using var evt = EventWaitHandle.OpenExisting(ToggleEventName);
                evt.Set();
            }
            catch
            {
                // 既存インスタンスがIPCハンドルを持っていない場合は無視
            }
        }

        private void InitializeTrayIcon()
        {
            _trayIcon = new NotifyIcon
            {
                Icon = CreateRetroFlagTrayIcon(),
                Text = "JalraTia Retro Start Menu (Win95 / XP / Vista / 7 / 10)",
                Visible = true,
                ContextMenuStrip = BuildTrayContextMenu()
            };

            _trayIcon.MouseClick += OnTrayMouseClick;
        }

        /// <summary>
        /// The items appear in this order: open and settings, then one era item per style, then
        /// exit. Each era item calls OnSwitchEra, which persists and applies that era immediately.
        /// </summary>
        private ContextMenuStrip BuildTrayContextMenu()
        {
            var contextMenu = new ContextMenuStrip();

            var openMenuItem = new ToolStripMenuItem("スタートメニューを開く(M)");
            openMenuItem.Font = new System.Drawing.Font(openMenuItem.Font, System.Drawing.FontStyle.Bold);
            openMenuItem.Click += (_, _) => OnToggleMenuRequested();

            var settingsItem = new ToolStripMenuItem("時代スタイル＆環境設定(S)...");
            settingsItem.Click += (_, _) => OnOpenSettingsWindow();

            var win95Item = new ToolStripMenuItem("Windows 95 スタイル");
            win95Item.Click += (_, _) => OnSwitchEra(RetroEra.Windows95);

            var xpItem = new ToolStripMenuItem("Windows XP (Luna) スタイル");
            xpItem.Click += (_, _) => OnSwitchEra(RetroEra.WindowsXP);

            var vistaItem = new ToolStripMenuItem("Windows Vista (Aero) スタイル");
            vistaItem.Click += (_, _) => OnSwitchEra(RetroEra.WindowsVista);

            var win7Item = new ToolStripMenuItem("Windows 7 (Aero) スタイル");
            win7Item.Click += (_, _) => OnSwitchEra(RetroEra.Windows7);

            var win10Item = new ToolStripMenuItem("Windows 10 (Live タイル) スタイル");
            win10Item.Click += (_, _) => OnSwitchEra(RetroEra.Windows10);

            var exitItem = new ToolStripMenuItem("終了(X)");
            exitItem.Click += (_, _) => OnExitApp();

            contextMenu.Items.Add(openMenuItem);
            contextMenu.Items.Add(settingsItem);
            contextMenu.Items.Add(new ToolStripSeparator());
            contextMenu.Items.Add(win95Item);
            contextMenu.Items.Add(xpItem);
            contextMenu.Items.Add(vistaItem);
            contextMenu.Items.Add(win7Item);
            contextMenu.Items.Add(win10Item);
            contextMenu.Items.Add(new ToolStripSeparator());
            contextMenu.Items.Add(exitItem);

            return contextMenu;
        }

        /// <summary>
        /// Draws a 16x16 four-colour icon from 6x6 squares placed at offsets 1 and 9. That leaves a
        /// one-pixel border and a two-pixel gap between squares, because 1 + 6 = 7 and the next
        /// square starts at 9.
        /// </summary>
        private static System.Drawing.Icon CreateRetroFlagTrayIcon()
        {
            using var bmp = new Bitmap(16, 16);
            using var g = Graphics.FromImage(bmp);
            g.Clear(System.Drawing.Color.Transparent);

            using var red = new SolidBrush(System.Drawing.Color.FromArgb(255, 75, 43));
            using var green = new SolidBrush(System.Drawing.Color.FromArgb(113, 198, 49));
            using var blue = new SolidBrush(System.Drawing.Color.FromArgb(41, 137, 216));
            using var yellow = new SolidBrush(System.Drawing.Color.FromArgb(255, 200, 0));

            g.FillRectangle(red, 1, 1, 6, 6);
            g.FillRectangle(green, 9, 1, 6, 6);
            g.FillRectangle(blue, 1, 9, 6, 6);
            g.FillRectangle(yellow, 9, 9, 6, 6);

            return System.Drawing.Icon.FromHandle(bmp.GetHicon());
        }

        private void OnTrayMouseClick(object? sender, MouseEventArgs e)
        {
            // Only a left click toggles the menu; a right click is left to the ContextMenuStrip.
            if (e.Button == MouseButtons.Left)
            {
                OnToggleMenuRequested();
            }
        }

        private void OnWinKeyTriggered()
        {
            // The hook event may not arrive on the UI thread, so the toggle is posted to the
            // dispatcher.
            Dispatcher.BeginInvoke(new Action(OnToggleMenuRequested));
        }

        private void OnToggleMenuRequested()
        {
            // Returns when either window has not been created yet, since the anchor comes from the
            // overlay and the menu window performs the toggle.
            if (_mainMenuWindow == null || _startButtonWindow == null) return;

            var anchor = _startButtonWindow.GetMenuAnchorPoint();
            _mainMenuWindow.PerformMenuAction(MenuAction.Toggle, anchor);
        }

        private void OnMenuVisualStateChanged(ButtonVisualState state)
        {
            _startButtonWindow?.SetButtonState(state);
        }

        private void OnSwitchEra(RetroEra era)
        {
            // The config is saved before the windows refresh, so they read the new era and a
            // restart keeps it.
            if (_configService == null) return;
            _configService.Current.CurrentEra = era;
            _configService.SaveConfig();

            ApplyUpdatedSettings();
        }

        private void OnOpenSettingsWindow()
        {
            if (_configService == null) return;

            // IsLoaded turns false once the window has closed, so a closed settings window is
            // replaced by a new one with fresh subscriptions, while an open one is brought to the
            // front.
            if (_settingsWindow != null && _settingsWindow.IsLoaded)
            {
                _settingsWindow.Activate();
                return;
            }

            _settingsWindow = new SettingsWindow(_configService);
            _settingsWindow.SettingsApplied += ApplyUpdatedSettings;
            _settingsWindow.PreviewMenuRequested += OnPreviewMenuFromSettings;
            _settingsWindow.Show();
        }

        /// <summary>
        /// Shared by settings apply, quick theme changes, era switches and the IPC signal. Both
        /// windows re-read the shared ConfigService rather than receiving values.
        /// </summary>
        private void ApplyUpdatedSettings()
        {
            _startButtonWindow?.RefreshAppearance();
            _mainMenuWindow?.RefreshThemeAndContent();
        }

        private void OnPreviewMenuFromSettings()
        {
            if (_mainMenuWindow == null || _startButtonWindow == null) return;
            var anchor = _startButtonWindow.GetMenuAnchorPoint();
            // Uses Open rather than Toggle, so repeated preview requests from settings keep the
            // menu visible instead of alternately hiding it.
            _mainMenuWindow.PerformMenuAction(MenuAction.Open, anchor);
        }

        private void OnExitApp()
        {
            // Shutdown leads to OnExit, which releases the IPC wait, hook, tray icon and mutex.
            Shutdown();
        }
    }
}
