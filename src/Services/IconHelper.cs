/*
 * Produces frozen WPF images for menu entries: file and folder icons from the shell, numbered
 * icons from shell32.dll, the user picture, and vector drawings built in code. Native icon handles
 * are converted to bitmaps in ConvertHIcon and destroyed right after conversion. GetFileIcon,
 * GetFolderIcon and GetShellIcon share one process-wide thread-safe cache keyed by strings that
 * include the size option or era; the avatar is not cached. When extraction fails the plain window
 * drawing from CreateClassicAppIcon is returned, so callers get an image rather than null.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Interop;
using DaltaTra.Models;

namespace DaltaTra.Services
{
    public static class IconHelper
    {
        /// <summary>
        /// Never trimmed, so entries live for the process lifetime; two threads missing on one key
        /// may both build an icon, and the last write wins.
        /// </summary>
        private static readonly ConcurrentDictionary<string, ImageSource> IconCache = new ConcurrentDictionary<string, ImageSource>();

        /// <summary>
        /// Mirrors the native structure with fixed-length inline string buffers so Marshal.SizeOf
        /// gives the byte count passed to SHGetFileInfo as cbFileInfo.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        private struct SHFILEINFO
        {
            public IntPtr hIcon;
            public int iIcon;
            public uint dwAttributes;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
            public string szDisplayName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 80)]
            public string szTypeName;
        }

        [DllImport("shell32.dll", EntryPoint = "SHGetFileInfo", CharSet = CharSet.Auto)]
        private static extern IntPtr SHGetFileInfo(
            string pszPath,
            uint dwFileAttributes,
            ref SHFILEINFO psfi,
            uint cbFileInfo,
            uint uFlags);

        [DllImport("shell32.dll", EntryPoint = "ExtractIconEx", CharSet = CharSet.Auto)]
        private static extern uint ExtractIconEx(
            string lpszFile,
            int nIconIndex,
            IntPtr[] phiconLarge,
            IntPtr[] phiconSmall,
            uint nIcons);

        [DllImport("user32.dll", EntryPoint = "DestroyIcon", SetLastError = true)]
        private static extern bool DestroyIcon(IntPtr hIcon);

        private const uint SHGFI_ICON = 0x000000100;
        /// <summary>
        /// Zero, so OR-ing it in changes nothing; the large icon is what the shell returns when the
        /// small flag is absent.
        /// </summary>
        private const uint SHGFI_LARGEICON = 0x000000000;
        private const uint SHGFI_SMALLICON = 0x000000001;
        /// <summary>
        /// Makes the shell use the given attributes and the path's extension instead of reading the
        /// file, so a missing path can still get a type icon.
        /// </summary>
        private const uint SHGFI_USEFILEATTRIBUTES = 0x000000010;
        private const uint FILE_ATTRIBUTE_NORMAL = 0x00000080;
        private const uint FILE_ATTRIBUTE_DIRECTORY = 0x00000010;

        public static ImageSource GetFileIcon(string path, IconSizeOption sizeOption)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return CreateClassicAppIcon();
            }

            // One path gets a separate entry per size; the default string comparison is ordinal
            // and case-sensitive, so differently cased spellings of a path are cached apart.
            string cacheKey = $"{path}|{sizeOption}";
            if (IconCache.TryGetValue(cacheKey, out ImageSource? cached))
            {
                return cached;
            }

            // A failed extraction gets the fallback drawing, and that fallback is cached too, so
            // the path is not tried again.
            ImageSource? icon = ExtractPathIcon(path, sizeOption);
            if (icon is null)
            {
                icon = CreateClassicAppIcon();
            }

            IconCache[cacheKey] = icon;
            return icon;
        }

        public static ImageSource GetFolderIcon(RetroEra era)
        {
            string key = $"FOLDER|{era}";
            if (IconCache.TryGetValue(key, out ImageSource? cached))
            {
                return cached;
            }

            // Only Windows95 gets the flat drawing; every other era gets the gradient one.
            ImageSource icon = era == RetroEra.Windows95 ? CreateWin95FolderIcon() : CreateXpVistaFolderIcon();
            IconCache[key] = icon;
            return icon;
        }

        public static ImageSource GetShellIcon(int shellIconIndex, IconSizeOption sizeOption)
        {
            string key = $"SHELL32|{shellIconIndex}|{sizeOption}";
            if (IconCache.TryGetValue(key, out ImageSource? cached))
            {
                return cached;
            }

            string shellPath = Path.Combine(Environment.SystemDirectory, "shell32.dll");
            IntPtr[] largeIcons = new IntPtr[1];
            IntPtr[] smallIcons = new IntPtr[1];

            // Asks for the single icon at the index in both sizes; a zero count returns the
            // fallback before caching, so that index is retried on the next call.
            uint count = ExtractIconEx(shellPath, shellIconIndex, largeIcons, smallIcons, 1);
            if (count == 0)
            {
                return CreateClassicAppIcon();
            }

            // Any option other than Large32 prefers the small handle; if the preferred handle is
            // empty the other size is used.
            IntPtr selected = sizeOption == IconSizeOption.Large32 ? largeIcons[0] : smallIcons[0];
            if (selected == IntPtr.Zero)
            {
                selected = largeIcons[0] != IntPtr.Zero ? largeIcons[0] : smallIcons[0];
            }

            ImageSource? icon = ConvertHIcon(selected);

            // Both extracted handles belong to the caller, so each non-empty one is destroyed
            // after conversion, whichever size was chosen.
            if (largeIcons[0] != IntPtr.Zero) DestroyIcon(largeIcons[0]);
            if (smallIcons[0] != IntPtr.Zero) DestroyIcon(smallIcons[0]);

            if (icon is null)
            {
                icon = CreateClassicAppIcon();
            }

            IconCache[key] = icon;
            return icon;
        }

        public static ImageSource GetUserAvatar(string? customPath, RetroEra era)
        {
            // A blank path or a file no longer on disk goes straight to the drawn avatar.
            if (!string.IsNullOrWhiteSpace(customPath) && File.Exists(customPath))
            {
                try
                {
                    BitmapImage bitmap = new BitmapImage();
                    bitmap.BeginInit();
                    // OnLoad reads the whole file during EndInit, so the file is not held open
                    // afterwards, and freezing lets the bitmap be used from any thread.
                    bitmap.CacheOption = BitmapCacheOption.OnLoad;
                    // UriKind.Absolute makes a relative path throw; that error and any decode
                    // error fall through to the drawn avatar.
                    bitmap.UriSource = new Uri(customPath, UriKind.Absolute);
                    bitmap.EndInit();
                    bitmap.Freeze();
                    return bitmap;
                }
                catch
                {
                }
            }

            return CreateNostalgicAvatar(era);
        }

        public static DrawingImage CreateWin95FolderIcon()
        {
            // Drawn in a space about 16 units wide; the tab is added first so the body rectangle,
            // from y 6 to 13, paints over the lower part of the tab.
            DrawingGroup group = new DrawingGroup();
            StreamGeometry tabGeometry = new StreamGeometry();
            using (StreamGeometryContext ctx = tabGeometry.Open())
            {
                // Both isFilled and isClosed are true, so after the last LineTo the outline joins
                // back to (1, 3) and the shape is filled.
                ctx.BeginFigure(new Point(1, 3), true, true);
                ctx.LineTo(new Point(7, 3), true, false);
                ctx.LineTo(new Point(9, 5), true, false);
                ctx.LineTo(new Point(15, 5), true, false);
                ctx.LineTo(new Point(15, 13), true, false);
                ctx.LineTo(new Point(1, 13), true, false);
            }

            RectangleGeometry bodyGeometry = new RectangleGeometry(new Rect(1, 6, 14, 7));
            SolidColorBrush bodyBrush = new SolidColorBrush(Color.FromRgb(255, 220, 80));
            SolidColorBrush tabBrush = new SolidColorBrush(Color.FromRgb(196, 150, 0));
            Pen outline = new Pen(Brushes.Black, 0.9);

            group.Children.Add(new GeometryDrawing(tabBrush, outline, tabGeometry));
            group.Children.Add(new GeometryDrawing(bodyBrush, outline, bodyGeometry));

            DrawingImage image = new DrawingImage(group);
            // Freezing makes the image read-only and usable from any thread, which matters because
            // the cache hands one instance to every caller.
            image.Freeze();
            return image;
        }

        public static DrawingImage CreateXpVistaFolderIcon()
        {
            DrawingGroup group = new DrawingGroup();
            StreamGeometry tabGeometry = new StreamGeometry();
            using (StreamGeometryContext ctx = tabGeometry.Open())
            {
                ctx.BeginFigure(new Point(1, 2.5), true, true);
                ctx.LineTo(new Point(6.5, 2.5), true, false);
                ctx.LineTo(new Point(8.5, 4.5), true, false);
                ctx.LineTo(new Point(15, 4.5), true, false);
                ctx.LineTo(new Point(15, 13.5), true, false);
                ctx.LineTo(new Point(1, 13.5), true, false);
            }

            // Points (0, 0) and (0, 1) are relative to the shape's bounds, so the gradient runs
            // from light at the top to dark at the bottom.
            LinearGradientBrush body = new LinearGradientBrush(
                Color.FromRgb(255, 238, 135),
                Color.FromRgb(235, 175, 30),
                new Point(0, 0),
                new Point(0, 1));

            SolidColorBrush tabBrush = new SolidColorBrush(Color.FromRgb(225, 165, 25));
            Pen outline = new Pen(new SolidColorBrush(Color.FromRgb(155, 105, 10)), 0.9);

            group.Children.Add(new GeometryDrawing(tabBrush, outline, tabGeometry));
            // The body has corner radii of 1 and spans y 5.5 to 13.5, covering the tab from its
            // step down.
            group.Children.Add(new GeometryDrawing(body, outline, new RectangleGeometry(new Rect(1, 5.5, 14, 8), 1, 1)));

            DrawingImage image = new DrawingImage(group);
            image.Freeze();
            return image;
        }

        public static DrawingImage CreateClassicAppIcon()
        {
            DrawingGroup group = new DrawingGroup();
            Pen outline = new Pen(new SolidColorBrush(Color.FromRgb(40, 40, 40)), 0.9);
            SolidColorBrush windowBrush = new SolidColorBrush(Color.FromRgb(235, 235, 235));
            SolidColorBrush titleBrush = new SolidColorBrush(Color.FromRgb(0, 0, 128));

            group.Children.Add(new GeometryDrawing(windowBrush, outline, new RectangleGeometry(new Rect(1, 2, 14, 12))));
            // The title bar is drawn with no pen, inset inside the outlined window from y 3 to 6.
            group.Children.Add(new GeometryDrawing(titleBrush, null, new RectangleGeometry(new Rect(2, 3, 12, 3))));

            DrawingImage image = new DrawingImage(group);
            image.Freeze();
            return image;
        }

        public static DrawingImage CreateNostalgicAvatar(RetroEra era)
        {
            DrawingGroup group = new DrawingGroup();

            // Any era other than WindowsXP, including Windows95, gets the blue silhouette avatar.
            if (era == RetroEra.WindowsXP)
            {
                // Luna sky gradient background
                LinearGradientBrush skyBrush = new LinearGradientBrush(
                    Color.FromRgb(45, 135, 235),
                    Color.FromRgb(165, 215, 255),
                    new Point(0, 0),
                    new Point(0, 1));
                // The avatar is laid out in a 48-unit square; this rectangle sets those bounds,
                // and each later shape is layered over it in the order it is added.
                group.Children.Add(new GeometryDrawing(skyBrush, null, new RectangleGeometry(new Rect(0, 0, 48, 48))));

                // Rolling green XP hill geometry
                LinearGradientBrush hillBrush = new LinearGradientBrush(
                    Color.FromRgb(110, 195, 55),
                    Color.FromRgb(45, 135, 20),
                    new Point(0, 0),
                    new Point(0, 1));
                PathGeometry hill = new PathGeometry();
                PathFigure hillFigure = new PathFigure
                {
                    StartPoint = new Point(0, 32),
                    IsClosed = true,
                    IsFilled = true
                };
                // The hill's top edge curves from (0, 32) to (48, 30), then the line segments run
                // down the right side and along the bottom, and the closed figure joins back to
                // the start.
                hillFigure.Segments.Add(new BezierSegment(new Point(16, 24), new Point(32, 28), new Point(48, 30), true));
                hillFigure.Segments.Add(new LineSegment(new Point(48, 48), true));
                hillFigure.Segments.Add(new LineSegment(new Point(0, 48), true));
                hill.Figures.Add(hillFigure);
                group.Children.Add(new GeometryDrawing(hillBrush, null, hill));

                // Radiant sun flare
                RadialGradientBrush sunBrush = new RadialGradientBrush(
                    Color.FromRgb(255, 255, 210),
                    Color.FromArgb(0, 255, 255, 200));
                // The default radial gradient runs from the centre colour to a fully transparent
                // edge, so the sun at (36, 12), radius 9, fades out instead of ending sharply.
                group.Children.Add(new GeometryDrawing(sunBrush, null, new EllipseGeometry(new Point(36, 12), 9, 9)));
            }
            else
            {
                // Aero azure gradient background
                LinearGradientBrush blueBrush = new LinearGradientBrush(
                    Color.FromRgb(18, 70, 130),
                    Color.FromRgb(45, 165, 215),
                    new Point(0, 0),
                    new Point(1, 1));
                group.Children.Add(new GeometryDrawing(blueBrush, null, new RectangleGeometry(new Rect(0, 0, 48, 48))));

                // Silky glass overlay
                RadialGradientBrush glassBrush = new RadialGradientBrush(
                    Color.FromArgb(200, 160, 245, 255),
                    Color.FromArgb(0, 40, 150, 220));
                group.Children.Add(new GeometryDrawing(glassBrush, null, new EllipseGeometry(new Point(24, 18), 18, 14)));

                // Head and shoulders placeholder symbol
                EllipseGeometry head = new EllipseGeometry(new Point(24, 17), 7.5, 7.5);
                EllipseGeometry shoulders = new EllipseGeometry(new Point(24, 38), 14, 11);
                // An alpha of 230 out of 255 lets a little of the background show through the head
                // and shoulders.
                SolidColorBrush silhouetteBrush = new SolidColorBrush(Color.FromArgb(230, 240, 250, 255));

                group.Children.Add(new GeometryDrawing(silhouetteBrush, null, head));
                group.Children.Add(new GeometryDrawing(silhouetteBrush, null, shoulders));
            }

            DrawingImage image = new DrawingImage(group);
            image.Freeze();
            return image;
        }

        private static ImageSource? ExtractPathIcon(string path, IconSizeOption sizeOption)
        {
            SHFILEINFO shInfo = new SHFILEINFO();
            // Size comes from the flag: Large32 adds the zero large flag, any other option adds
            // SHGFI_SMALLICON.
            uint flags = SHGFI_ICON | (sizeOption == IconSizeOption.Large32 ? SHGFI_LARGEICON : SHGFI_SMALLICON);
            uint attributes = FILE_ATTRIBUTE_NORMAL;

            // A missing path switches to attribute mode, so the shell picks an icon by extension;
            // a deleted file named report.txt is given the icon registered for .txt.
            bool exists = File.Exists(path) || Directory.Exists(path);
            if (!exists)
            {
                flags |= SHGFI_USEFILEATTRIBUTES;
            }
            else if (Directory.Exists(path))
            {
                attributes = FILE_ATTRIBUTE_DIRECTORY;
            }

            IntPtr result = SHGetFileInfo(path, attributes, ref shInfo, (uint)Marshal.SizeOf(shInfo), flags);
            // A zero return or an empty handle means no icon; GetFileIcon then substitutes the
            // fallback.
            if (result == IntPtr.Zero || shInfo.hIcon == IntPtr.Zero)
            {
                return null;
            }

            ImageSource? source = ConvertHIcon(shInfo.hIcon);
            // The caller owns the handle SHGetFileInfo returns with SHGFI_ICON, so it is destroyed
            // once the bitmap is built, even when conversion returned null.
            DestroyIcon(shInfo.hIcon);
            return source;
        }

        private static ImageSource? ConvertHIcon(IntPtr hIcon)
        {
            if (hIcon == IntPtr.Zero) return null;

            try
            {
                // Int32Rect.Empty takes the whole icon, and empty size options keep its own size
                // without scaling.
                BitmapSource bitmapSource = Imaging.CreateBitmapSourceFromHIcon(
                    hIcon,
                    Int32Rect.Empty,
                    BitmapSizeOptions.FromEmptyOptions());

                bitmapSource.Freeze();
                return bitmapSource;
            }
            catch
            {
                // Conversion errors become null rather than exceptions, leaving the choice of
                // fallback to the caller.
                return null;
            }
        }
    }
}
