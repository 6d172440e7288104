/*
 * Shows a shutdown dialog in one of two layouts and records the chosen action in SelectedChoice
 * before the window closes. The constructor loads the XAML, then lets the theme mode pick the
 * visible layout: the 9x layout with radio buttons, or the XP layout, whose title and button panel
 * depend on the log-off mode. Every button handler and the Escape key set SelectedChoice first and
 * then close the window, so a caller reads SelectedChoice once the window has closed. Closing the
 * window any other way leaves whatever value it already held.
 */
using System.Windows;
using System.Windows.Input;
using DaltaTra.Models;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using MessageBox = System.Windows.MessageBox;

namespace DaltaTra.Views;

public partial class RetroShutdownDialog : Window
{
    public ShutDownChoice SelectedChoice { get; private set; }

    public RetroShutdownDialog(DialogThemeMode mode)
    {
        InitializeComponent();
        // This must run after InitializeComponent, because the named layout elements only exist
        // once the XAML has loaded.
        ApplyDialogTheme(mode);
    }

    private void ApplyDialogTheme(DialogThemeMode mode)
    {
        // Only Win95ShutDown selects the 9x layout; every other mode value falls through to the XP
        // layout.
        if (mode == DialogThemeMode.Win95ShutDown)
        {
            this.Width = 370;
            this.Height = 215;
            Win95DialogRoot.Visibility = Visibility.Visible;
            WinXpDialogRoot.Visibility = Visibility.Collapsed;
        }
        else
        {
            this.Width = 360;
            this.Height = 210;
            Win95DialogRoot.Visibility = Visibility.Collapsed;
            WinXpDialogRoot.Visibility = Visibility.Visible;

            // Within the XP layout, only WinXpLogOff shows the log-off buttons, and every other
            // mode gets the turn-off title and buttons.
            if (mode == DialogThemeMode.WinXpLogOff)
            {
                TxtXpDialogTitle.Text = "Windows のログオフ";
                PanelXpTurnOffButtons.Visibility = Visibility.Collapsed;
                PanelXpLogOffButtons.Visibility = Visibility.Visible;
            }
            else
            {
                TxtXpDialogTitle.Text = "コンピュータの電源を切る";
                PanelXpTurnOffButtons.Visibility = Visibility.Visible;
                PanelXpLogOffButtons.Visibility = Visibility.Collapsed;
            }
        }
    }

    private void OnTitleBarDrag(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton == MouseButton.Left)
        {
            // DragMove only works while the left button is held, so the ChangedButton check keeps
            // other buttons from starting a drag.
            this.DragMove();
        }
    }

    private void OnWindowKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            SelectedChoice = ShutDownChoice.Cancel;
            this.Close();
        }
    }

    // ── Windows 9x Dialog Handlers ──────────────────────────

    private void OnWin95ConfirmClick(object sender, RoutedEventArgs e)
    {
        // The radio buttons are tested in order, and IsChecked is a nullable bool, so null counts
        // as unchecked; if none of the three is checked, the choice falls back to ShutDown.
        if (RbWin95Restart.IsChecked == true) SelectedChoice = ShutDownChoice.Restart;
        else if (RbWin95MsDos.IsChecked == true) SelectedChoice = ShutDownChoice.MsDosMode;
        else if (RbWin95LogOff.IsChecked == true) SelectedChoice = ShutDownChoice.LogOff;
        else SelectedChoice = ShutDownChoice.ShutDown;
        
        this.Close();
    }

    private void OnWin95HelpClick(object sender, RoutedEventArgs e)
    {
        MessageBox.Show(this, "Windows を終了または再起動する方法を選択し、[はい] をクリックしてください。\nMS-DOS モードを選択するとコマンド プロンプトを起動します。", "Windows 95 ヘルプ", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    // ── Windows XP Dialog Handlers ──────────────────────────

    private void OnXpSleepClick(object sender, RoutedEventArgs e)
    {
        SelectedChoice = ShutDownChoice.Sleep;
        this.Close();
    }

    private void OnXpShutDownClick(object sender, RoutedEventArgs e)
    {
        SelectedChoice = ShutDownChoice.ShutDown;
        this.Close();
    }

    private void OnXpRestartClick(object sender, RoutedEventArgs e)
    {
        SelectedChoice = ShutDownChoice.Restart;
        this.Close();
    }

    private void OnXpSwitchUserClick(object sender, RoutedEventArgs e)
    {
        SelectedChoice = ShutDownChoice.SwitchUser;
        this.Close();
    }

    private void OnXpLogOffClick(object sender, RoutedEventArgs e)
    {
        SelectedChoice = ShutDownChoice.LogOff;
        this.Close();
    }

    // ── Global Handlers ─────────────────────────────────────

    private void OnCancelClick(object sender, RoutedEventArgs e)
    {
        SelectedChoice = ShutDownChoice.Cancel;
        this.Close();
    }
}
