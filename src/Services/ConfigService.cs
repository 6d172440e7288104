/*
 * Keeps the app's settings as one AppConfig in Current, loaded from and written to an indented
 * JSON file under the user's roaming application data folder. LoadConfig fills Current from disk
 * or from defaults, then takes the startup flag from the per-user registry Run key, so for that
 * one setting the registry wins over the file. ApplyStartupSetting writes that registry value, and
 * RecordRecentApp updates the recent list and saves at once. Read, write and registry errors are
 * swallowed, so no exception leaves this service from those paths.
 */
using System;
using System.IO;
using System.Text.Json;
using Microsoft.Win32;
using DaltaTra.Models;

namespace DaltaTra.Services
{
    public sealed class ConfigService
    {
        /// <summary>
        /// Per-user Run key under HKEY_CURRENT_USER; SyncStartupState opens it read-only and
        /// ApplyStartupSetting opens it writable.
        /// </summary>
        private const string RunRegistryPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
        /// <summary>
        /// Name of the value under the Run key; SyncStartupState treats its mere presence as
        /// startup being enabled.
        /// </summary>
        private const string AppRegistryValueName = "DaltaTra";
        private readonly string _configDir;
        private readonly string _configFilePath;

        public string ConfigFilePath => _configFilePath;

        /// <summary>
        /// Holds a bare AppConfig until LoadConfig replaces it; the other methods change this same
        /// instance in place.
        /// </summary>
        public AppConfig Current { get; private set; } = new AppConfig();

        public ConfigService()
        {
            string roaming = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            // Only the path is built here; the folder itself is created on the first SaveConfig.
            _configDir = Path.Combine(roaming, "JalraTia", "RetroStartMenu");
            _configFilePath = Path.Combine(_configDir, "settings.json");
        }

        public AppConfig LoadConfig()
        {
            // On first run, defaults are built, the startup flag is read from the registry, and
            // the result is saved so the file exists next time.
            if (!File.Exists(_configFilePath))
            {
                Current = CreateDefaultConfig();
                SyncStartupState();
                SaveConfig();
                return Current;
            }

            try
            {
                string json = File.ReadAllText(_configFilePath);
                AppConfig? loaded = JsonSerializer.Deserialize<AppConfig>(json);
                Current = loaded ?? CreateDefaultConfig();
            }
            catch
            {
                // Unreadable or malformed JSON falls back to defaults without rewriting the file,
                // so the bad file stays on disk until the next SaveConfig.
                Current = CreateDefaultConfig();
            }

            // A file that loaded with a blank name gets the account name; the defaults already
            // carry it.
            if (string.IsNullOrWhiteSpace(Current.CustomUserName))
            {
                Current.CustomUserName = Environment.UserName;
            }

            // Runs after the JSON is read so the registry value overrides whatever RunAtStartup
            // the file held.
            SyncStartupState();
            return Current;
        }

        public void SaveConfig()
        {
            // Any IO or serialization failure is dropped, so a failed save leaves the old file, or
            // none, with no signal to the caller.
            try
            {
                if (!Directory.Exists(_configDir))
                {
                    Directory.CreateDirectory(_configDir);
                }

                JsonSerializerOptions options = new JsonSerializerOptions { WriteIndented = true };
                string json = JsonSerializer.Serialize(Current, options);
                File.WriteAllText(_configFilePath, json);
            }
            catch
            {
            }
        }

        public void ApplyStartupSetting(StartupState state)
        {
            // Current changes before the registry is touched, even when the key cannot be opened;
            // it reaches disk only through a later SaveConfig.
            Current.RunAtStartup = state;

            try
            {
                using RegistryKey? runKey = Registry.CurrentUser.OpenSubKey(RunRegistryPath, true);
                if (runKey is null) return;

                if (state == StartupState.Disabled)
                {
                    // With false as its second argument DeleteValue does not throw when the value
                    // is absent, so disabling twice is harmless.
                    runKey.DeleteValue(AppRegistryValueName, false);
                }
                else
                {
                    string execPath = GetExecutablePath();
                    if (string.IsNullOrWhiteSpace(execPath)) return;
                    // Quoting keeps a path with spaces as one token, e.g. "C:\My Apps\app.exe"
                    // --minimized.
                    runKey.SetValue(AppRegistryValueName, $"\"{execPath}\" --minimized");
                }
            }
            catch
            {
            }
        }

        public void RecordRecentApp(string targetPath)
        {
            if (string.IsNullOrWhiteSpace(targetPath)) return;

            // Removes every earlier copy case-insensitively before inserting at the front, so
            // recording a path already listed moves it to the top instead of duplicating it.
            Current.RecentItems.RemoveAll(p =>
                string.Equals(p, targetPath, StringComparison.OrdinalIgnoreCase));

            Current.RecentItems.Insert(0, targetPath);

            const int maxItems = 10;
            // Keeps the newest ten: with ten entries and a new path the list reaches 11, and
            // RemoveRange(10, 1) drops the oldest.
            if (Current.RecentItems.Count > maxItems)
            {
                Current.RecentItems.RemoveRange(maxItems, Current.RecentItems.Count - maxItems);
            }

            SaveConfig();
        }

        private void SyncStartupState()
        {
            try
            {
                using RegistryKey? runKey = Registry.CurrentUser.OpenSubKey(RunRegistryPath, false);
                if (runKey is null) return;

                object? value = runKey.GetValue(AppRegistryValueName);
                // Any value under the name counts as enabled; the stored command line is not
                // checked.
                Current.RunAtStartup = value == null ? StartupState.Disabled : StartupState.Enabled;
            }
            catch
            {
            }
        }

        private static AppConfig CreateDefaultConfig()
            => new AppConfig
            {
                CurrentEra = RetroEra.WindowsXP,
                XpScheme = XpColorScheme.LunaBlue,
                ButtonMode = StartButtonMode.OverlayTaskbarLeft,
                RunAtStartup = StartupState.Disabled,
                MenuClickSound = SoundToggle.Enabled,
                CustomUserName = Environment.UserName
            };

        private static string GetExecutablePath()
        {
            // ProcessPath can be null; the main module's file name is the fallback, and an empty
            // result makes ApplyStartupSetting skip the write.
            string? processPath = Environment.ProcessPath;
            if (!string.IsNullOrWhiteSpace(processPath)) return processPath;

            using var process = System.Diagnostics.Process.GetCurrentProcess();
            return process.MainModule?.FileName ?? string.Empty;
        }
    }
}
