using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DaltaTra.Models;

namespace DaltaTra.Services
{
    /// <summary>
    /// Reads the Start Menu Programs folders into the program list that the menu shows. Shortcuts
    /// are listed as they are: a .lnk opens through ShellLauncher's shell execute.
    /// </summary>
    public sealed class StartMenuScanner
    {
        private readonly string[] _roots;

        /// <summary>
        /// Folders first, then files, each by name without case; for Windows10 a flat A-Z list of
        /// every file.
        /// </summary>
        public List<StartMenuEntry> Programs { get; private set; } = new List<StartMenuEntry>();

        public StartMenuScanner()
            : this(Environment.GetFolderPath(Environment.SpecialFolder.Programs),
                   Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms))
        {
        }

        /// <summary>
        /// Same-named folders under different roots merge into one entry.
        /// </summary>
        public StartMenuScanner(params string[] roots)
        {
            _roots = roots;
        }

        public void RefreshPrograms(RetroEra era)
        {
            // A root that does not exist (or an empty path from GetFolderPath) is skipped.
            List<string> roots = _roots.Where(r => !string.IsNullOrWhiteSpace(r) && Directory.Exists(r)).ToList();
            List<StartMenuEntry> tree = ScanFolders(roots);

            Programs = era == RetroEra.Windows10
                ? Flatten(tree).OrderBy(e => e.DisplayName, StringComparer.OrdinalIgnoreCase).ToList()
                : tree;
        }

        private static List<StartMenuEntry> ScanFolders(IEnumerable<string> dirs)
        {
            // The default options skip folders that cannot be read instead of throwing.
            var options = new EnumerationOptions();
            var folders = new List<StartMenuEntry>();
            var files = new List<StartMenuEntry>();

            IEnumerable<IGrouping<string, string>> subfolderGroups = dirs
                .SelectMany(d => Directory.EnumerateDirectories(d, "*", options))
                .GroupBy(d => Path.GetFileName(d), StringComparer.OrdinalIgnoreCase);
            foreach (IGrouping<string, string> group in subfolderGroups)
            {
                List<StartMenuEntry> children = ScanFolders(group);
                // A folder with nothing to launch below it is left out.
                if (children.Count == 0) continue;

                folders.Add(new StartMenuEntry
                {
                    DisplayName = group.Key,
                    TargetPath = group.First(),
                    Kind = EntryKind.Folder,
                    Children = children
                });
            }

            foreach (string file in dirs.SelectMany(d => Directory.EnumerateFiles(d, "*", options)))
            {
                if (string.Equals(Path.GetFileName(file), "desktop.ini", StringComparison.OrdinalIgnoreCase)) continue;

                files.Add(new StartMenuEntry
                {
                    DisplayName = Path.GetFileNameWithoutExtension(file),
                    TargetPath = file,
                    Kind = EntryKind.File
                });
            }

            return folders.OrderBy(e => e.DisplayName, StringComparer.OrdinalIgnoreCase)
                .Concat(files.OrderBy(e => e.DisplayName, StringComparer.OrdinalIgnoreCase))
                .ToList();
        }

        private static IEnumerable<StartMenuEntry> Flatten(IEnumerable<StartMenuEntry> entries)
            => entries.SelectMany(e => e.Kind == EntryKind.Folder ? Flatten(e.Children) : new[] { e });
    }
}
