/*
 * Launches what the start menu asks for through the Windows shell: file and folder entries, named
 * system commands and power actions. LaunchEntry routes each entry by its Kind, either to
 * ExecuteSystemCommand or to OpenPath, and adds opened files to the recent list through
 * ConfigService. Most launches end in OpenPath, which uses shell execution and silently ignores
 * failures. Lock, log off, sleep and hibernate call Win32 directly, and their return values are
 * not checked.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using DaltaTra.Models;

namespace DaltaTra.Services
{
    public static class ShellLauncher
    {
        [DllImport("user32.dll", EntryPoint = "LockWorkStation")]
        private static extern bool LockWorkStation();

        [DllImport("user32.dll", EntryPoint = "ExitWindowsEx", SetLastError = true)]
        private static extern bool ExitWindowsEx(uint uFlags, uint dwReason);

        [DllImport("PowrProf.dll", EntryPoint = "SetSuspendState", SetLastError = true)]
        private static extern bool SetSuspendState(bool hibernate, bool forceCritical, bool disableWakeEvent);

        public static void LaunchEntry(StartMenuEntry entry, ConfigService configService)
        {
            // Null entries and blank targets are ignored, so nothing is launched or recorded.
            if (entry is null || string.IsNullOrWhiteSpace(entry.TargetPath))
            {
                return;
            }

            // For system commands TargetPath carries a command code rather than a path, and it is
            // never added to the recent list.
            if (entry.Kind == EntryKind.SystemCommand)
            {
                ExecuteSystemCommand(entry.TargetPath);
                return;
            }

            OpenPath(entry.TargetPath, entry.Arguments);
            // Only File entries are recorded, and this happens even when the launch failed, since
            // OpenPath reports nothing back.
            if (entry.Kind == EntryKind.File)
            {
                configService.RecordRecentApp(entry.TargetPath);
            }
        }

        public static void OpenPath(string targetPath, string arguments = "")
        {
            if (string.IsNullOrWhiteSpace(targetPath)) return;

            try
            {
                // UseShellExecute lets FileName be a document, folder, control panel file or URI
                // scheme such as ms-settings:, resolved through shell associations instead of
                // being started directly as an executable.
                ProcessStartInfo psi = new ProcessStartInfo
                {
                    FileName = targetPath,
                    Arguments = arguments,
                    UseShellExecute = true
                };
                // Any launch error is dropped in the catch below, so the caller gets no sign that
                // nothing opened.
                Process.Start(psi);
            }
            catch
            {
            }
        }

        public static void ExecuteSystemCommand(string commandCode)
        {
            if (string.IsNullOrWhiteSpace(commandCode)) return;

            // Matching is case-insensitive through ToUpperInvariant, so "documents" opens the
            // Documents folder; unknown codes match no case and do nothing.
            switch (commandCode.ToUpperInvariant())
            {
                case "DOCUMENTS":
                    OpenSpecialFolder(Environment.SpecialFolder.MyDocuments);
                    break;
                case "PICTURES":
                    OpenSpecialFolder(Environment.SpecialFolder.MyPictures);
                    break;
                case "MUSIC":
                    OpenSpecialFolder(Environment.SpecialFolder.MyMusic);
                    break;
                case "USERPROFILE":
                    OpenSpecialFolder(Environment.SpecialFolder.UserProfile);
                    break;
                case "RECENT":
                    OpenSpecialFolder(Environment.SpecialFolder.Recent);
                    break;
                case "COMPUTER":
                    OpenPath("explorer.exe", "shell:MyComputerFolder");
                    break;
                case "NETWORK":
                    OpenPath("explorer.exe", "shell:NetworkPlacesFolder");
                    break;
                case "CONNECTIONS":
                    OpenPath("ncpa.cpl", "");
                    break;
                case "CONTROLPANEL":
                    OpenPath("control.exe", "");
                    break;
                case "PRINTERS":
                    OpenPath("explorer.exe", "shell:PrintersFolder");
                    break;
                case "DEFAULTPROGRAMS":
                    OpenPath("ms-settings:defaultapps", "");
                    break;
                case "TASKBARSETTINGS":
                    OpenPath("ms-settings:taskbar", "");
                    break;
                case "GAMES":
                    OpenPath("explorer.exe", "shell:Games");
                    break;
                case "SEARCH":
                    OpenPath("explorer.exe", "search-ms:");
                    break;
                case "HELP":
                    OpenPath("ms-contact-support:", "");
                    break;
                case "RUN":
                    OpenRunDialog();
                    break;
                case "TASKMGR":
                    OpenPath("taskmgr.exe", "");
                    break;
                case "CMD":
                    OpenPath("cmd.exe", "");
                    break;
                case "EXPLORER":
                    OpenPath("explorer.exe", "");
                    break;
            }
        }

        public static void OpenRunDialog()
        {
            // Goes through OpenPath, so a failure here is ignored the same way.
            OpenPath("explorer.exe", "Shell:::{2559a1f3-21d7-11d4-bdaf-00c04f60b9f0}");
        }

        public static void ExecutePowerAction(ShutDownChoice choice)
        {
            switch (choice)
            {
                case ShutDownChoice.Lock:
                // SwitchUser has no call of its own and locks the workstation, the same as Lock.
                case ShutDownChoice.SwitchUser:
                    LockWorkStation();
                    break;
                case ShutDownChoice.LogOff:
                    // Passes zero for both the flags and the reason code; the Boolean result is
                    // ignored.
                    ExitWindowsEx(0, 0);
                    break;
                case ShutDownChoice.Sleep:
                    // The first argument picks hibernate over sleep; the other two are false in
                    // both cases.
                    SetSuspendState(false, false, false);
                    break;
                case ShutDownChoice.Hibernate:
                    SetSuspendState(true, false, false);
                    break;
                case ShutDownChoice.Restart:
                    // Restart and shut down run shutdown.exe with a zero-second timeout, so they
                    // take effect at once.
                    OpenPath("shutdown.exe", "/r /t 0");
                    break;
                case ShutDownChoice.ShutDown:
                    OpenPath("shutdown.exe", "/s /t 0");
                    break;
                case ShutDownChoice.MsDosMode:
                    // /k keeps the console open after it echoes the banner and changes to the
                    // user's profile folder, which cmd expands from %USERPROFILE%.
                    OpenPath("cmd.exe", "/k echo Microsoft(R) Windows 95 [Version 4.00.950] & cd /d %USERPROFILE%");
                    break;
            }
        }

        private static void OpenSpecialFolder(Environment.SpecialFolder folder)
        {
            string? folderPath = Environment.GetFolderPath(folder);
            // GetFolderPath gives an empty string when the folder is not available, and in that
            // case nothing opens.
            if (string.IsNullOrWhiteSpace(folderPath)) return;
            // Quoting keeps a folder path that contains spaces as one argument for explorer.
            OpenPath("explorer.exe", $"\"{folderPath}\"");
        }
    }
}
