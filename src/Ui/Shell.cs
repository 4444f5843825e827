/*
 * Builds and runs the main window: Rebuild reads theme and language from the shared Store, then
 * recreates the sidebar, the screen host and the toast, and ShowTab fills the host with a freshly
 * built section. Screens opened from a section go on a stack through Push and come off through
 * Back, which asks IBackAware screens first and disposes what it removes. OpenFiles probes the
 * chosen files on a worker, reports failures as toasts and pushes an EditorView with the spec it
 * was given. Settings chips save the Store and call Rebuild, so every text and brush is picked up
 * again.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using PhotoSizer.Core;

namespace PhotoSizer.Ui
{
    /// <summary>A screen that may refuse to be left, e.g. while it is working.</summary>
    public interface IBackAware
    {
        /// <summary>
        /// Back asks the top screen this before removing it; false leaves the screen on top and
        /// undisposed. ShowTab does not ask.
        /// </summary>
        bool CanLeave();
    }

    /// <summary>
    /// Carried through OpenFiles to EditorView; the form cards pass Crop together with the preset's
    /// aspect.
    /// </summary>
    public enum EditorStart { Normal, Crop }

    /// <summary>
    /// The main window: a sidebar with the four sections, the screen area and a toast. Screens
    /// pushed over a section come off again with Back.
    /// </summary>
    public sealed class Shell : Window
    {
        /// <summary>
        /// Glyph strings handed to W.IconText, W.IconButton and W.Button. The first four are paired
        /// by index with the sidebar names in ShowTab.
        /// </summary>
        const string IconHome = "M10 20v-6h4v6h5v-8h3L12 3 2 12h3v8z";
        const string IconForms = "M20 4H4c-1.1 0-2 .9-2 2v12c0 1.1.9 2 2 2h16c1.1 0 2-.9 2-2V6c0-1.1-.9-2-2-2zM9 8c1.1 0 2 .9 2 2s-.9 2-2 2-2-.9-2-2 .9-2 2-2zm4 8H5v-1c0-1.33 2.67-2 4-2s4 .67 4 2v1zm6-4h-4v-2h4v2zm0-3h-4V7h4v2z";
        const string IconHistory = "M13 3c-4.97 0-9 4.03-9 9H1l3.89 3.89.07.14L9 12H6c0-3.87 3.13-7 7-7s7 3.13 7 7-3.13 7-7 7c-1.93 0-3.68-.79-4.94-2.06l-1.42 1.42C8.27 19.99 10.51 21 13 21c4.97 0 9-4.03 9-9s-4.03-9-9-9zm-1 5v5l4.28 2.54.72-1.21-3.5-2.08V8H12z";
        const string IconSettings = "M19.14 12.94c.04-.3.06-.61.06-.94 0-.32-.02-.64-.07-.94l2.03-1.58c.18-.14.23-.41.12-.61l-1.92-3.32c-.12-.22-.37-.29-.59-.22l-2.39.96c-.5-.38-1.03-.7-1.62-.94l-.36-2.54c-.04-.24-.24-.41-.48-.41h-3.84c-.24 0-.43.17-.47.41l-.36 2.54c-.59.24-1.13.57-1.62.94l-2.39-.96c-.22-.08-.47 0-.59.22L2.74 8.87c-.12.21-.08.47.12.61l2.03 1.58c-.05.3-.09.63-.09.94s.02.64.07.94l-2.03 1.58c-.18.14-.23.41-.12.61l1.92 3.32c.12.22.37.29.59.22l2.39-.96c.5.38 1.03.7 1.62.94l.36 2.54c.05.24.24.41.48.41h3.84c.24 0 .44-.17.47-.41l.36-2.54c.59-.24 1.13-.56 1.62-.94l2.39.96c.22.08.47 0 .59-.22l1.92-3.32c.12-.22.07-.47-.12-.61l-2.01-1.58zM12 15.6c-1.98 0-3.6-1.62-3.6-3.6s1.62-3.6 3.6-3.6 3.6 1.62 3.6 3.6-1.62 3.6-3.6 3.6z";
        const string IconAddPhoto = "M19 7v2.99s-1.99.01-2 0V7h-3s.01-1.99 0-2h3V2h2v3h3v2h-3zm-3 4V8h-3V5H5c-1.1 0-2 .9-2 2v12c0 1.1.9 2 2 2h12c1.1 0 2-.9 2-2v-8h-3zM5 19l3-4 2 3 3-4 4 5H5z";
        /// <summary>
        /// Header shows one of these two, chosen by reading direction.
        /// </summary>
        const string IconBack = "M20 11H7.83l5.59-5.59L12 4l-8 8 8 8 1.41-1.41L7.83 13H20v-2z";
        const string IconForward = "M12 4l-1.41 1.41L16.17 11H4v2h12.17l-5.58 5.59L12 20l8-8z";

        /// <summary>The extensions Engine reads, taken from a folder.</summary>
        static readonly string[] Extensions = { "jpg", "jpeg", "jpe", "jfif", "png", "webp", "bmp", "gif", "tif", "tiff", "heic", "heif" };

        /// <summary>
        /// Set in the constructor before Rebuild, so screens built during the first Rebuild can
        /// already reach it.
        /// </summary>
        public static Shell I { get; private set; }

        // The informational version reads "1.0.0+commit" when built from a git checkout.
        static string Informational => typeof(Shell).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? "";
        /// <summary>
        /// Text before the first '+': "1.0.0+abc" gives "1.0.0". Without the attribute,
        /// Informational is "" and so is this.
        /// </summary>
        public static string AppVersion => Informational.Split('+')[0];
        /// <summary>
        /// Text after the first '+', or "" when there is none: "1.0.0+abc" gives "abc".
        /// </summary>
        public static string AppBuild => Informational.Contains('+') ? Informational.Substring(Informational.IndexOf('+') + 1) : "";

        public Store Store { get; }
        /// <summary>
        /// Section index 0 to 3, matching the sidebar order. It survives Rebuild, so changing a
        /// setting redraws the same section.
        /// </summary>
        public int Tab { get; private set; }

        /// <summary>
        /// Screens pushed over the current section, topmost last. ShowTab disposes and clears them;
        /// Back removes one at a time.
        /// </summary>
        readonly List<UIElement> _stack = new List<UIElement>();
        readonly DispatcherTimer _toastTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
        /// <summary>
        /// These three are replaced on every Rebuild along with the grid that holds them.
        /// </summary>
        ContentControl _screen;
        StackPanel _nav;
        Border _toast;

        public Shell(Store store)
        {
            // Screens call Shell.I.Header while they are built, the first ones inside Rebuild.
            I = this;
            Store = store;
            Title = "PELRIVIA PhotoSizer";
            Width = 1100; Height = 720; MinWidth = 860; MinHeight = 560;
            // The handler reads the _toast field when it fires, so it hides the toast made by the
            // latest Rebuild.
            _toastTimer.Tick += (_, _) => { _toastTimer.Stop(); _toast.Visibility = Visibility.Collapsed; };
            Rebuild();
        }

        /// <summary>Applies the theme and language and builds the window anew on the current section.</summary>
        public void Rebuild()
        {
            // && binds tighter than ||: "dark" is dark, "system" follows Theme.SystemDark, and
            // "light" or any other value is light.
            Theme.Apply(Store.S.Theme == "dark" || Store.S.Theme == "system" && Theme.SystemDark());
            // Set before any L.T call below, so every text in the new tree uses the chosen
            // language.
            L.Set(Store.S.Locale);
            FlowDirection = L.Rtl ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
            Background = Theme.Bg;

            _screen = new ContentControl { Focusable = false };
            _nav = new StackPanel();
            var side = new Border
            {
                Background = Theme.Side, Width = 220, Padding = new Thickness(12, 20, 12, 12),
                Child = W.Col(W.T(L.T("appName"), 20, true, Theme.OnPrimary, false).M(12, 0, 0, 20), _nav),
            };
            // Collapsed until Toast shows it and never hit-tested, so it cannot catch clicks meant
            // for the screen under it.
            _toast = new Border
            {
                CornerRadius = new CornerRadius(10), Padding = new Thickness(18, 10, 18, 10), Margin = new Thickness(24),
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Bottom,
                Visibility = Visibility.Collapsed, IsHitTestVisible = false,
            };
            // The sidebar column sizes to its 220-wide border and the screen takes the rest. The
            // toast shares column 1 and, added later, is drawn over the screen.
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            grid.Children.Add(side);
            Grid.SetColumn(_screen, 1); grid.Children.Add(_screen);
            Grid.SetColumn(_toast, 1); grid.Children.Add(_toast);
            Content = grid;
            // ShowTab disposes every pushed screen, so a Rebuild always ends on the bare section.
            ShowTab(Tab);
        }

        /// <summary>Clears every pushed screen and shows the section built afresh.</summary>
        public void ShowTab(int tab)
        {
            // Disposes without asking CanLeave, unlike Back.
            foreach (var screen in _stack) (screen as IDisposable)?.Dispose();
            _stack.Clear();
            Tab = tab;
            _nav.Children.Clear();
            // The index i is also the tab number that Section switches on.
            string[] icons = { IconHome, IconForms, IconHistory, IconSettings };
            string[] names = { L.T("home"), L.T("forms"), L.T("history"), L.T("settings") };
            for (int i = 0; i < icons.Length; i++)
            {
                // A copy per pass, so each click handler keeps its own index.
                int to = i;
                var item = new Clickable(W.IconText(icons[i], names[i], Theme.OnPrimary), i == tab ? Theme.SideSel : Brushes.Transparent,
                                         Theme.SideSel, 12, new Thickness(14, 10, 14, 10), names[i]) { Margin = new Thickness(0, 0, 0, 4) };
                // Clicking the current section also rebuilds it and drops pushed screens.
                item.Click += () => ShowTab(to);
                _nav.Children.Add(item);
            }
            _screen.Content = Section();
        }

        /// <summary>
        /// Any value other than 1, 2 or 3 gives Home.
        /// </summary>
        UIElement Section() => Tab switch
        {
            1 => FormsPage(),
            2 => HistoryPage(),
            3 => SettingsPage(),
            _ => HomePage(),
        };

        /// <summary>
        /// The screen underneath stays in the stack undisposed and is shown again when this one is
        /// popped.
        /// </summary>
        public void Push(UIElement screen)
        {
            _stack.Add(screen);
            _screen.Content = screen;
        }

        /// <summary>Removes the top screen unless it refuses to be left.</summary>
        public void Back()
        {
            if (_stack.Count == 0) return;
            UIElement top = _stack[_stack.Count - 1];
            // A refusing screen stays on top and stays live.
            if (top is IBackAware aware && !aware.CanLeave()) return;
            _stack.RemoveAt(_stack.Count - 1);
            (top as IDisposable)?.Dispose();
            // With the stack emptied, the section is built afresh, so its earlier state is not
            // kept.
            _screen.Content = _stack.Count > 0 ? _stack[_stack.Count - 1] : Section();
        }

        /// <summary>
        /// Goes through ShowTab, so pushed screens are disposed.
        /// </summary>
        public void GoHome() => ShowTab(0);

        /// <summary>
        /// The back button always calls Back, so it does nothing on a bare section with an empty
        /// stack.
        /// </summary>
        public FrameworkElement Header(string title, params UIElement[] actions)
        {
            // W.Icon never mirrors a glyph, so the arrow is chosen for the reading direction.
            var back = W.IconButton(L.Rtl ? IconForward : IconBack, L.T("back"), Back);
            var end = W.Row(actions);
            var bar = new DockPanel { Margin = new Thickness(16, 12, 24, 6) };
            DockPanel.SetDock(back, Dock.Left); bar.Children.Add(back);
            DockPanel.SetDock(end, Dock.Right); bar.Children.Add(end);
            // Added last, the title fills the space the DockPanel leaves between the back button
            // and the actions.
            bar.Children.Add(W.T(title, 20, true, null, false).M(left: 8));
            return bar;
        }

        /// <summary>A short message over the bottom of the screen; a new one replaces the old.</summary>
        public void Toast(string text, bool error = false)
        {
            // Errors use the warning colours; other messages swap Text and Bg for contrast with
            // the page.
            _toast.Background = error ? Theme.WarnBg : Theme.Text;
            _toast.Child = W.T(text, 14, false, error ? Theme.Warn : Theme.Bg);
            _toast.Visibility = Visibility.Visible;
            // Stop then Start restarts the three-second count, so a replacing message gets its
            // full time.
            _toastTimer.Stop();
            _toastTimer.Start();
        }

        /// <summary>Folders give their image files. Probing runs off the UI thread; files that
        /// cannot be read are left out.</summary>
        public async void OpenFiles(string[] paths, JobSpec spec, EditorStart start, double? cropAspect)
        {
            // Nothing in this lambda touches the UI. The three results come back as one tuple for
            // the UI thread.
            var (sources, failed, error) = await Work.Run(() =>
            {
                var found = new List<SourceInfo>();
                // Counts unreadable files and also paths that fail as a whole, such as a folder
                // that cannot be listed. first keeps only the earliest exception, for the message.
                int bad = 0;
                Exception first = null;
                foreach (string path in paths)
                {
                    try
                    {
                        // A folder gives its direct files only, filtered by lower-cased extension
                        // and sorted case-insensitively. Any other path is probed as it is,
                        // whatever its extension.
                        IEnumerable<string> files = Directory.Exists(path)
                            ? Directory.GetFiles(path).Where(f => Extensions.Contains(Path.GetExtension(f).TrimStart('.').ToLowerInvariant()))
                                .OrderBy(f => f, StringComparer.OrdinalIgnoreCase)
                            : new[] { path };
                        foreach (string f in files)
                        {
                            // One failed Probe adds one to the count and does not stop the rest.
                            try { found.Add(Engine.Probe(f)); }
                            catch (Exception e) { bad++; first ??= e; }
                        }
                    }
                    catch (Exception e) { bad++; first ??= e; }
                }
                return (found, bad, first);
            });
            // With nothing found, error may be null, for example when a folder holds no images.
            // ErrorText then gives the general message.
            if (sources.Count == 0) { Toast(ErrorText(error), true); return; }
            // A partial failure shows the count but still opens the editor with what was found.
            if (failed > 0) Toast(L.T("skippedFiles", ("count", failed)), true);
            Push(new EditorView(sources, spec, start, cropAspect));
        }

        /// <summary>
        /// Only an EngineException's Code picks a message. Null, other exceptions and unknown codes
        /// all give errorGeneral.
        /// </summary>
        public static string ErrorText(Exception e) => (e as EngineException)?.Code switch
        {
            "unsupported" => L.T("errorUnsupported"),
            "heic" => L.T("errorHeic"),
            "save" => L.T("errorSave"),
            "too_large" => L.T("errorTooLarge"),
            _ => L.T("errorGeneral"),
        };

        /// <summary>
        /// Shell execution opens the file in the program Windows associates with it.
        /// </summary>
        public static void OpenFile(string path) => Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });

        /// <summary>
        /// Explorer's /select opens the containing folder with the file highlighted; the quotes
        /// keep a path with spaces as one argument.
        /// </summary>
        public static void ShowInFolder(string path) => Process.Start("explorer.exe", "/select,\"" + path + "\"");

        /// <summary>null when the dialog is cancelled.</summary>
        string[] PickPhotos(bool many)
        {
            // One filter entry: the translated label, then "*.jpg;*.jpeg;…" built from Extensions.
            var dialog = new Microsoft.Win32.OpenFileDialog
            {
                Multiselect = many,
                Filter = L.T("imageFiles") + "|" + string.Join(";", Extensions.Select(e => "*." + e)),
            };
            // ShowDialog returns a nullable bool; only true counts as a choice.
            return dialog.ShowDialog(this) == true ? dialog.FileNames : null;
        }

        static UIElement Page(string title, params UIElement[] body)
        {
            var col = W.Col(W.T(title, 24, true, null, false).M(top: 16, bottom: 12));
            foreach (var element in body) col.Children.Add(element);
            return W.Scroll(col, 32);
        }

        // ===== Sections =========================================================

        UIElement HomePage()
        {
            // Each click gets a new default spec (target 100 KB, quality 80, Auto format), because
            // the editor changes the spec it is given.
            var choose = W.Button(L.T("choosePhotos"), () =>
            {
                string[] files = PickPhotos(true);
                if (files != null) OpenFiles(files, new JobSpec(), EditorStart.Normal, null);
            }, true, IconAddPhoto, 48);
            choose.HorizontalAlignment = HorizontalAlignment.Left;
            var hero = W.Card(W.Col(
                W.T(L.T("heroTitle"), 26, true, Theme.HeroText),
                W.T(L.T("heroBody"), 15, false, Theme.HeroText).M(top: 6, bottom: 18),
                choose), 28, Theme.Hero).M(top: 24);
            var col = W.Col(hero);
            // History is newest first, so Take(5) gives the five latest.
            if (Store.History.Count > 0)
            {
                col.Children.Add(W.Section(L.T("recent")));
                foreach (var entry in Store.History.Take(5)) col.Children.Add(HistoryRow(entry));
            }
            return W.Scroll(col, 32);
        }

        /// <summary>The sizes that official forms ask for; each opens one photo straight in the crop screen.</summary>
        UIElement FormsPage() => Page(L.T("forms"),
            W.T(L.T("formsHint"), 14, false, Theme.Muted).M(bottom: 16),
            W.Wrap(FormCard(L.T("presetPhoto"), 3.5 / 4.5, "3.5:4.5", 20, 50),
                   FormCard(L.T("presetSignature"), 3, "3:1", 10, 20)));

        Clickable FormCard(string name, double aspect, string shape, int minKb, int maxKb)
        {
            // The outline has the preset's shape, at most 60 wide and 45 high.
            double scale = Math.Min(60 / aspect, 45);
            var outline = new Border
            {
                Width = scale * aspect, Height = scale, BorderBrush = Theme.Primary, BorderThickness = new Thickness(2),
                CornerRadius = new CornerRadius(4), Margin = new Thickness(0, 0, 16, 0),
            };
            var text = W.Col(
                W.T(name, 16, true, null, false),
                W.T(W.Ltr(shape) + " · " + W.Target(minKb) + " – " + W.Target(maxKb) + " · " + OutFormat.Jpeg.Label(), 13, false, Theme.Muted, false).M(top: 4));
            var card = new Clickable(W.Row(outline, text), Theme.Card, Theme.Hover, 16, new Thickness(20), name)
            {
                Width = 320, Margin = new Thickness(0, 0, 16, 16),
            };
            card.Click += () =>
            {
                // Picks one file only, because the crop screen works on a single photo.
                string[] file = PickPhotos(false);
                // A fresh spec each time: the editor changes the one it is given.
                if (file != null)
                    OpenFiles(file, new JobSpec { MaxKb = maxKb, MinKb = minKb, Format = OutFormat.Jpeg }, EditorStart.Crop, aspect);
            };
            return card;
        }

        /// <summary>
        /// Every entry, newest first, with a placeholder line when the history is empty.
        /// </summary>
        UIElement HistoryPage()
        {
            var rows = Store.History.Select(HistoryRow).ToList();
            if (rows.Count == 0) rows.Add(W.T(L.T("historyEmpty"), 14, false, Theme.Muted));
            return Page(L.T("history"), rows.ToArray());
        }

        UIElement HistoryRow(HistoryEntry entry)
        {
            var thumb = new Border
            {
                Width = 52, Height = 52, CornerRadius = new CornerRadius(8), Background = Theme.Hover,
                ClipToBounds = true, Margin = new Thickness(0, 0, 12, 0),
            };
            // The row is returned at once, and the picture fills in later when the thumbnail
            // arrives.
            LoadThumbnail(thumb, entry.Path);
            var text = W.Col(
                W.T(entry.Name, 14, true, null, false),
                W.T(W.Size(entry.OriginalBytes) + " → " + W.Size(entry.Bytes) + " · " + W.Dims(entry.Width, entry.Height)
                    + " · " + W.Ltr(entry.At.ToString("g")), 12, false, Theme.Muted, false));
            var row = new Clickable(W.Row(thumb, text), Brushes.Transparent, Theme.Hover, 12, new Thickness(8), entry.Name)
            {
                Margin = new Thickness(0, 0, 0, 4),
            };
            // Opens the saved output path, not the source photo.
            row.Click += () => OpenFile(entry.Path);
            return row;
        }

        /// <summary>The row keeps its plain placeholder when the file is gone or unreadable.</summary>
        static async void LoadThumbnail(Border box, string path)
        {
            // 104 is twice the 52-unit box. A null result keeps the plain placeholder.
            var image = await Work.Run(() => Engine.Thumbnail(path, 104));
            // Set left-to-right so the picture is not mirrored when the window flows
            // right-to-left.
            if (image != null)
                box.Child = new Image { Source = image, Stretch = Stretch.UniformToFill, FlowDirection = FlowDirection.LeftToRight };
        }

        UIElement SettingsPage()
        {
            Settings s = Store.S;
            // Each chip applies its value, saves, then rebuilds. Tab is still 3, so the Settings
            // page comes back showing the new choice in the new theme or language.
            Clickable Choice(string label, bool selected, Action set) => W.Chip(label, selected, () =>
            {
                set();
                Store.Save();
                Rebuild();
            });
            return Page(L.T("settings"),
                W.Section(L.T("theme")),
                W.Wrap(Choice(L.T("themeSystem"), s.Theme == "system", () => s.Theme = "system"),
                       Choice(L.T("themeLight"), s.Theme == "light", () => s.Theme = "light"),
                       Choice(L.T("themeDark"), s.Theme == "dark", () => s.Theme = "dark")),
                W.Section(L.T("language")),
                W.Wrap(Choice(L.T("languageEn"), s.Locale == "en", () => s.Locale = "en"),
                       Choice(L.T("languageAr"), s.Locale == "ar", () => s.Locale = "ar"),
                       Choice(L.T("languageBn"), s.Locale == "bn", () => s.Locale = "bn")));
        }
    }
}
