/*
 * Starts the WPF app in one of three ways: a self-test run that exits with the test's result, a
 * screenshot mode set by command-line flags, or a normal single-instance start. A second normal
 * launch signals the running instance through a named event and quits. ApplyTheme swaps the shared
 * colour brushes in the application resources between a light and a dark set, or follows the
 * Windows setting for "system".
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.Versioning;
using System.Windows;

namespace SelnoMex
{
    public partial class App : Application
    {
        /// <summary>
        /// Kept in a field so the named mutex stays referenced, and so held, for the life of the
        /// process.
        /// </summary>
        private System.Threading.Mutex? _single;

        // Screenshot mode (internal): app --screenshots <dir> [--theme dark|light]
        public static string? ScreenshotDir { get; private set; }
        public static string? ScreenshotTheme { get; private set; }

        protected override async void OnStartup(StartupEventArgs e)
        {
            // Runs before anything else, so the colour resources exist even on the self-test path.
            ApplyTheme("light");
            if (e.Args.Contains("--selftest"))
            {
                // The awaited self-test result becomes the process exit code.
                Shutdown(await Core.SelfTest.RunAsync());
                return;
            }
            // Stops one short of the end so that Args[i + 1] is always valid. A flag given as the
            // last argument gets no value, and a repeated flag keeps its last value.
            for (int i = 0; i < e.Args.Length - 1; i++)
            {
                if (e.Args[i] == "--screenshots") ScreenshotDir = e.Args[i + 1];
                if (e.Args[i] == "--theme") ScreenshotTheme = e.Args[i + 1];
            }
            // Covers "--screenshots" given last or with an empty value: the output falls back to a
            // "selnomex-shots" folder on the desktop.
            if (e.Args.Contains("--screenshots") && string.IsNullOrEmpty(ScreenshotDir))
                ScreenshotDir = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), "selnomex-shots");
            _single = new System.Threading.Mutex(true, "SelnoMex.SingleInstance", out bool owned);
            // Screenshot runs skip the single-instance check and can run beside a normal instance.
            if (!owned && ScreenshotDir == null)
            {
                // Another instance is running → ask it to pop into view and exit
                try
                {
                    using var ev = System.Threading.EventWaitHandle.OpenExisting("SelnoMex.Show");
                    ev.Set();
                }
                catch { }
                // Quits whether or not the signal reached the other instance; a failure to open
                // the event is swallowed.
                Shutdown();
                return;
            }
            base.OnStartup(e);
            // "--minimized" is ignored in screenshot mode, which always shows the window.
            var win = new MainWindow(e.Args.Contains("--minimized") && ScreenshotDir == null);
            if (!e.Args.Contains("--minimized") || ScreenshotDir != null) win.Show();
        }

        // ---------- Theme ----------
        // "system" resolves against Windows' own light/dark setting.
        private const string ThemeRegKey = @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize";

        public static bool SystemWantsLight()
        {
            try
            {
                using var k = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(ThemeRegKey);
                // A missing key, a missing value or a non-integer value counts as 1 (light); only
                // 0 selects dark.
                return ((k?.GetValue("AppsUseLightTheme") as int?) ?? 1) == 1;
            }
            catch { return true; }
        }

        public static void ApplyTheme(string? mode = null)
        {
            mode = (mode ?? "light").ToLowerInvariant();
            // Null means light, and matching ignores case. Any mode other than "dark" or "system"
            // is light.
            bool light = mode == "system" ? SystemWantsLight() : mode != "dark";
            var r = Current.Resources;
            if (light)
            {
                r["Bg"] = Brush("#F5F3FF"); r["Card"] = Brush("#FFFFFF"); r["Card2"] = Brush("#EFEBFF");
                r["Line"] = Brush("#E2DCFA"); r["Ink"] = Brush("#1A1530"); r["Mut"] = Brush("#6B6790"); r["Ac"] = Brush("#6D5DFC");
            }
            else
            {
                r["Bg"] = Brush("#05060A"); r["Card"] = Brush("#0E1019"); r["Card2"] = Brush("#141726");
                r["Line"] = Brush("#2A2550"); r["Ink"] = Brush("#F3F1FF"); r["Mut"] = Brush("#9A97B5"); r["Ac"] = Brush("#A78BFA");
            }
        }
        private static System.Windows.Media.SolidColorBrush Brush(string hex)
        {
            var b = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(hex));
            // A frozen brush can't be changed afterwards and can be shared freely across the UI.
            b.Freeze();
            return b;
        }
    }
}
