/*
 * Edits the shared settings object held by ConfigService. The constructor copies the current
 * values into the controls, and era cards update _selectedEra as they are clicked. Nothing is
 * written back until ApplyChangesToConfig runs. That method mutates Current in place, applies the
 * startup setting, saves, then raises SettingsApplied. Both Save and Test menu call it: Save then
 * closes the window, while Test raises PreviewMenuRequested and leaves the window open. Cancel
 * closes without writing, but any Test click before it has already saved its changes.
 */
using System.Windows;
using System.Windows.Input;
using DaltaTra.Models;
using DaltaTra.Services;
using Microsoft.Win32;
using OpenFileDialog = Microsoft.Win32.OpenFileDialog;

namespace DaltaTra.Views;

public partial class SettingsWindow : Window
{
    private readonly ConfigService _configService;
    /// <summary>
    /// Holds the era picked in the UI but not yet stored; UpdateEraCardHighlight sets it.
    /// </summary>
    private RetroEra _selectedEra;

    public event Action? SettingsApplied;
    public event Action? PreviewMenuRequested;

    public SettingsWindow(ConfigService configService)
    {
        InitializeComponent();
        _configService = configService;
        LoadFromConfig();
    }

    private void LoadFromConfig()
    {
        var config = _configService.Current;
        _selectedEra = config.CurrentEra;
        UpdateEraCardHighlight(_selectedEra);

        // Combo indices are cast straight from enum values, so the item order in the XAML must
        // match the enum order.
        CmbXpScheme.SelectedIndex = (int)config.XpScheme;
        CmbButtonPosition.SelectedIndex = (int)config.ButtonMode;
        CmbButtonWidth.SelectedIndex = (int)config.ButtonWidth;
        ChkRunAtStartup.IsChecked = config.RunAtStartup == StartupState.Enabled;
        ChkMenuSound.IsChecked = config.MenuClickSound == SoundToggle.Enabled;
        TxtCustomUserName.Text = config.CustomUserName;
        TxtCustomAvatar.Text = config.CustomAvatarPath;
    }

    private void UpdateEraCardHighlight(RetroEra era)
    {
        // Setting the field here makes each card click both repaint the cards and record the
        // choice.
        _selectedEra = era;
        var accentColor = System.Windows.Media.Color.FromRgb(59, 130, 246);
        var dimColor = System.Windows.Media.Color.FromRgb(74, 85, 104);
        var bgSelected = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(30, 58, 110));
        var bgUnselected = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(37, 43, 55));
        var accentBrush = new System.Windows.Media.SolidColorBrush(accentColor);
        var dimBrush = new System.Windows.Media.SolidColorBrush(dimColor);

        // Each card gets the blue accent border and dark blue fill only when its era matches; all
        // other cards get the dim border and grey fill. An era that matches no card leaves all
        // five cards dim.
        CardWin95.BorderBrush = era == RetroEra.Windows95 ? accentBrush : dimBrush;
        CardWin95.Background = era == RetroEra.Windows95 ? bgSelected : bgUnselected;
        CardWinXp.BorderBrush = era == RetroEra.WindowsXP ? accentBrush : dimBrush;
        CardWinXp.Background = era == RetroEra.WindowsXP ? bgSelected : bgUnselected;
        CardVista.BorderBrush = era == RetroEra.WindowsVista ? accentBrush : dimBrush;
        CardVista.Background = era == RetroEra.WindowsVista ? bgSelected : bgUnselected;
        CardWin7.BorderBrush = era == RetroEra.Windows7 ? accentBrush : dimBrush;
        CardWin7.Background = era == RetroEra.Windows7 ? bgSelected : bgUnselected;
        CardWin10.BorderBrush = era == RetroEra.Windows10 ? accentBrush : dimBrush;
        CardWin10.Background = era == RetroEra.Windows10 ? bgSelected : bgUnselected;
    }

    private void ApplyChangesToConfig()
    {
        var config = _configService.Current;
        config.CurrentEra = _selectedEra;
        // SelectedIndex is -1 when nothing is selected, so the clamp maps it to 0 and also caps
        // the value at the highest accepted index; for example, -1 becomes 0 and 5 becomes 2.
        config.XpScheme = (XpColorScheme)Math.Clamp(CmbXpScheme.SelectedIndex, 0, 2);
        config.ButtonMode = (StartButtonMode)Math.Clamp(CmbButtonPosition.SelectedIndex, 0, 2);
        config.ButtonWidth = (ButtonWidthStyle)Math.Clamp(CmbButtonWidth.SelectedIndex, 0, 1);
        config.MenuClickSound = ChkMenuSound.IsChecked == true ? SoundToggle.Enabled : SoundToggle.Disabled;

        var userName = TxtCustomUserName.Text.Trim();
        // The name is trimmed first, so a blank entry such as "   " is replaced by the current
        // Windows account name.
        config.CustomUserName = string.IsNullOrWhiteSpace(userName) ? Environment.UserName : userName;
        // The avatar path is only trimmed, so an empty path is stored as-is.
        config.CustomAvatarPath = TxtCustomAvatar.Text.Trim();

        var startupState = ChkRunAtStartup.IsChecked == true ? StartupState.Enabled : StartupState.Disabled;
        // The startup choice goes through the service rather than straight into config, before the
        // save below.
        _configService.ApplyStartupSetting(startupState);

        // Saving before raising the event means listeners react to settings that are already
        // persisted.
        _configService.SaveConfig();
        SettingsApplied?.Invoke();
    }

    // ── Event Handlers ──────────────────────────────────────

    private void OnSelectWin95Card(object sender, MouseButtonEventArgs e) => UpdateEraCardHighlight(RetroEra.Windows95);
    private void OnSelectWinXpCard(object sender, MouseButtonEventArgs e) => UpdateEraCardHighlight(RetroEra.WindowsXP);
    private void OnSelectVistaCard(object sender, MouseButtonEventArgs e) => UpdateEraCardHighlight(RetroEra.WindowsVista);
    private void OnSelectWin7Card(object sender, MouseButtonEventArgs e) => UpdateEraCardHighlight(RetroEra.Windows7);
    private void OnSelectWin10Card(object sender, MouseButtonEventArgs e) => UpdateEraCardHighlight(RetroEra.Windows10);

    private void OnBrowseAvatarClick(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Title = "ユーザー アイコン画像を選択",
            Filter = "画像ファイル (*.png;*.jpg;*.jpeg;*.bmp)|*.png;*.jpg;*.jpeg;*.bmp"
        };

        if (dialog.ShowDialog(this) == true)
        {
            TxtCustomAvatar.Text = dialog.FileName;
        }
    }

    private void OnTestMenuClick(object sender, RoutedEventArgs e)
    {
        // This saves immediately, so a preview keeps its changes even if the user later presses
        // Cancel.
        ApplyChangesToConfig();
        PreviewMenuRequested?.Invoke();
    }

    private void OnSaveClick(object sender, RoutedEventArgs e)
    {
        ApplyChangesToConfig();
        this.Close();
    }

    private void OnCancelClick(object sender, RoutedEventArgs e)
    {
        this.Close();
    }
}
