/*
 * Holds the application's colour palette as public static brushes that start with simple defaults
 * until Apply replaces them. Apply sets every brush for either light or dark mode and records the
 * choice in Dark. SystemDark reads the Windows per-user app theme setting, so a caller can pass
 * its result to Apply.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace PhotoSizer.Ui
{
    public static class Theme
    {
        /// <summary>
        /// Reflects the mode given to the last Apply call.
        /// </summary>
        public static bool Dark { get; private set; }
        // Frozen so shared references can't be mutated after being handed to a control
        public static SolidColorBrush B(string hex) { var b = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex)); b.Freeze(); return b; }

        public static void Apply(bool dark)
        {
            Dark = dark;
            // The sidebar and accent colours are shared by both modes; only the selected sidebar
            // shade differs.
            Side = B("#0C4DA2"); SideSel = B(dark ? "#1A62C4" : "#083A7C");
            Accent = B("#F7941D"); OnPrimary = Brushes.White;
            if (!dark)
            {
                Bg = B("#F8F9FD"); Card = B("#EEF1F8"); Hero = B("#D8E2FF"); HeroText = B("#001A41"); Text = B("#1A1B20");
                Muted = B("#5B5E66"); Primary = B("#0C4DA2"); Line = B("#C4C6D0"); Hover = B("#E1E5F0"); ChipBg = Brushes.White;
                Field = Brushes.White;
                Good = B("#0B5D1E"); GoodBg = B("#D7F5DD"); Warn = B("#8C1D18"); WarnBg = B("#FFDAD6");
            }
            else
            {
                Bg = B("#111318"); Card = B("#1D2027"); Hero = B("#27467A"); HeroText = B("#D8E2FF"); Text = B("#E2E2E9");
                Muted = B("#A9ABB4"); Primary = B("#3F7FE0"); Line = B("#44474F"); Hover = B("#2A2D36"); ChipBg = B("#16181E");
                Field = B("#16181E");
                Good = B("#A6F2B4"); GoodBg = B("#12381B"); Warn = B("#FFB4AB"); WarnBg = B("#5C1A16");
            }
        }

        public static bool SystemDark()
        {
            // AppsUseLightTheme is 0 when Windows apps use the dark theme; a missing key or value,
            // or any registry error, counts as light.
            try { using var k = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize"); return k?.GetValue("AppsUseLightTheme") is int v && v == 0; }
            catch { return false; }
        }

        /// <summary>
        /// Fallback brushes used until Apply runs; they are public fields, so any code can replace
        /// them.
        /// </summary>
        public static Brush Bg = Brushes.White, Card = Brushes.White, Hero = Brushes.White, Text = Brushes.Black, Muted = Brushes.Gray;
        public static Brush Primary = Brushes.Blue, OnPrimary = Brushes.White, Accent = Brushes.Orange;
        public static Brush Line = Brushes.LightGray, Hover = Brushes.LightGray, Good = Brushes.Green, GoodBg = Brushes.White;
        public static Brush Warn = Brushes.Red, WarnBg = Brushes.White, Side = Brushes.Blue, SideSel = Brushes.Blue, ChipBg = Brushes.White, HeroText = Brushes.Black;
        public static Brush Field = Brushes.White;
    }
}
