/*
 * Runs the WPF application and picks software rendering when asked. Unhandled dispatcher
 * exceptions are logged to a file under the roaming application data folder. The program then
 * either opens a Shell on the files named on the command line or runs a scripted self-test. In
 * self-test mode the Shell's Loaded handler runs Script, which drives tabs, themes, locales, the
 * editor, a size-targeted run, a crop, a batch and history, saves PNG screenshots and writes a
 * pass/fail report. The static _selfTest and _exit fields link the exception handler, Check and
 * Main's return value.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using PhotoSizer.Core;
using PhotoSizer.Ui;

namespace PhotoSizer {

    /// <summary>
    /// Entry point: starts the window, opens photos passed on the command line, and
    /// runs a scripted self-test with screenshots when asked to.
    /// </summary>
    public static class Program {
        /// <summary>
        /// Set before the window runs, so the exception handler shuts the app down instead of
        /// showing a message box.
        /// </summary>
        private static bool _selfTest;
        /// <summary>
        /// Self-test exit code: 0 when every check passes, 1 after a failed check, 2 after an
        /// exception, with the last write winning.
        /// </summary>
        private static int _exit;

        /// <summary>
        /// WPF windows need a single-threaded apartment thread.
        /// </summary>
        [STAThread]
        public static int Main(string[] args) {
            // The environment variable must equal exactly "1"; any other value leaves hardware
            // rendering on.
            if (args.Contains("--software") || Environment.GetEnvironmentVariable("PHOTOSIZER_SOFTWARE") == "1")
                RenderOptions.ProcessRenderMode = RenderMode.SoftwareOnly;
            // The flag is stripped here so it is not later read as a self-test argument or a file
            // path.
            args = args.Where(x => x != "--software").ToArray();

            var app = new Application { ShutdownMode = ShutdownMode.OnMainWindowClose };
            // A handled exception keeps the app alive in normal use, but ends a self-test with
            // code 2.
            app.DispatcherUnhandledException += (s, e) => {
                Log(e.Exception);
                if (_selfTest) {
                    _exit = 2;
                    e.Handled = true;
                    app.Shutdown();
                    return;
                }
                MessageBox.Show(e.Exception.Message, "PELRIVIA PhotoSizer", MessageBoxButton.OK, MessageBoxImage.Error);
                e.Handled = true;
            };

            // Self-test needs an output folder plus at least one photo: "--selftest out a.jpg"
            // gives outDir "out" and photos ["a.jpg"], and Script uses photos[0].
            if (args.Length >= 3 && args[0] == "--selftest")
                return SelfTest(app, args[1], args.Skip(2).ToArray());

            string settings = null;
            // The option and its value are removed together. A trailing "--settings" with no value
            // stays in args, settings remains null, and the "--" filter below drops it.
            int si = Array.IndexOf(args, "--settings");
            if (si >= 0 && si + 1 < args.Length) {
                settings = args[si + 1];
                args = args.Where((a, i) => i != si && i != si + 1).ToArray();
            }

            var shell = new Shell(new Store(settings));
            // Words that start with "--" or name no existing file or directory are dropped without
            // notice.
            string[] files = args.Where(a => !a.StartsWith("--") && (File.Exists(a) || Directory.Exists(a))).ToArray();
            // Opening waits for Loaded so the shell's content exists before files are pushed into
            // it.
            if (files.Length != 0)
                shell.Loaded += (s, e) => shell.OpenFiles(files, new JobSpec(), EditorStart.Normal, null);

            app.Run(shell);
            return 0;
        }

        /// <summary>
        /// Any failure while writing the log is swallowed, so logging from the exception handler
        /// cannot raise a second exception.
        /// </summary>
        private static void Log(Exception e) {
            try {
                string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PrinoVik");
                Directory.CreateDirectory(dir);
                string file = Path.Combine(dir, "log.txt");
                File.AppendAllText(file, DateTime.Now.ToString("s") + " " + e?.ToString() + Environment.NewLine);
            } catch {
            }
        }

        private static int SelfTest(Application app, string outDir, string[] photos) {
            _selfTest = true;
            Directory.CreateDirectory(outDir);
            var report = new List<string>();
            // Settings for the test live under the output folder.
            var store = new Store(Path.Combine(outDir, "settings"));
            // The window sits far off the visible desktop and stays out of the taskbar, yet still
            // lays out and renders, so captures work.
            var shell = new Shell(store) {
                Left = -32000, Top = -32000,
                ShowInTaskbar = false, ShowActivated = false,
                WindowStartupLocation = WindowStartupLocation.Manual,
            };
            // The try/catch sits inside the async handler, so the report is written and the app
            // shut down even when the script throws.
            shell.Loaded += async (s, e) => {
                try {
                    await Script(shell, store, outDir, photos, report);
                } catch (Exception ex) {
                    report.Add("EXCEPTION: " + ex?.ToString());
                    _exit = 2;
                }
                File.WriteAllLines(Path.Combine(outDir, "report.txt"), report);
                app.Shutdown();
            };
            app.Run(shell);
            return _exit;
        }

        private static async Task Script(Shell shell, Store store, string outDir, string[] photos, List<string> report) {
            // Only a failure touches _exit; a passing check just adds an "ok" line.
            void Check(bool ok, string what) {
                report.Add((ok ? "ok   " : "FAIL ") + what);
                if (!ok) _exit = 1;
            }

            // The 250 ms idle wait lets layout and rendering settle before the capture.
            async Task Snap(string name) {
                await Idle(250);
                Capture(shell, Path.Combine(outDir, name + ".png"));
            }

            // Assumes the shell's content is a Grid whose first ContentControl hosts the current
            // screen. A wrong screen type throws, which ends the script through the catch in
            // SelfTest.
            T OnScreen<T>() where T : class {
                T view = (shell.Content as Grid).Children.OfType<ContentControl>().First().Content as T;
                if (view == null)
                    throw new InvalidOperationException("expected " + typeof(T).Name + " on screen");
                return view;
            }

            async Task<RunView> WaitRun() {
                RunView run = OnScreen<RunView>();
                // Polls at most 600 times at 100 ms, about a minute, before the check records
                // whether processing stopped.
                for (int i = 0; i < 600 && run.Running; i++)
                    await Idle(100);
                Check(!run.Running, "processing finished");
                await Idle(200);
                return run;
            }

            for (int tab = 0; tab < 4; tab++) {
                shell.ShowTab(tab);
                await Snap("tab" + tab);
            }

            // Rebuild is called after each settings change so the new theme or locale is applied
            // before the snapshot.
            store.S.Theme = "dark";
            shell.Rebuild();
            shell.ShowTab(0);
            await Snap("home-dark");

            store.S.Theme = "light";
            store.S.Locale = "ar";
            shell.Rebuild();
            shell.ShowTab(0);
            await Snap("home-arabic");
            Check(shell.FlowDirection == FlowDirection.RightToLeft, "Arabic lays out right to left");

            store.S.Locale = "bn";
            shell.Rebuild();
            shell.ShowTab(1);
            await Snap("forms-bangla");

            store.S.Locale = "en";
            shell.Rebuild();
            shell.ShowTab(0);

            shell.OpenFiles(new[] { photos[0] }, new JobSpec { MaxKb = 100 }, EditorStart.Normal, null);
            // Waits up to about ten seconds for the editor, then another 1.5 s for the photo to
            // appear.
            for (int i = 0; i < 100 && !(Content(shell) is EditorView); i++)
                await Idle(100);
            OnScreen<EditorView>();
            await Idle(1500);
            await Snap("editor");

            shell.Push(new RunView(new List<SourceInfo> { Engine.Probe(photos[0]) }, new JobSpec { MaxKb = 100 }, null));
            RunView first = await WaitRun();
            JobResult r = first.FirstResult;
            // Both outcome and size are checked: 100 KB here means 100 * Formats.Kb bytes.
            Check(r != null && r.Outcome == Outcome.Target && r.Bytes <= 100 * Formats.Kb,
                "100 KB target met: " + (r == null ? "no result" : Formats.Bytes(r.Bytes) + " " + r.Size));
            await Snap("result");

            string saved = Engine.Save(r.Data, r.Name, Path.Combine(outDir, "saved"));
            // Comparing file length with r.Bytes shows Save wrote the encoded data unchanged.
            Check(File.Exists(saved) && new FileInfo(saved).Length == r.Bytes, "saved file has exactly the reported size: " + Path.GetFileName(saved));
            Check(shell.Tab == 0, "still on the Home section underneath");

            // Back should pop only the result, while GoHome must also remove the editor
            // underneath.
            shell.Back();
            Check(Content(shell) is EditorView, "Back from the result returns to the editor");
            shell.GoHome();
            Check(!(Content(shell) is EditorView) && shell.Tab == 0, "Home clears every screen above it");

            SourceInfo src = Engine.Probe(photos[0]);
            BitmapSource opened = Engine.Load(photos[0], out _, out _);
            CropRect? chosen = null;
            // turns starts at -1, so the check at Apply proves the callback actually ran.
            int turns = -1;
            var crop = new CropView(opened, 0, null, 3, (t, c) => { turns = t; chosen = c; });
            shell.Push(crop);
            await Snap("crop");

            CropRect start = crop.Rect;
            // Rect is treated as fractions of the image, so multiplying by pixel sizes gives the
            // real shape. For example, W 0.9 and H 0.3 on a 1200 × 1200 photo give 1080 / 360 = 3.
            Check(Math.Abs(start.W * opened.PixelWidth / (start.H * opened.PixelHeight) - 3) < 0.02, "crop opens with the 3:1 signature shape");
            crop.TestDrag(true, true, -0.2, -0.2);
            Check(crop.Rect.W < start.W && Math.Abs(crop.Rect.W * opened.PixelWidth / (crop.Rect.H * opened.PixelHeight) - 3) < 0.02,
                "dragging a corner shrinks the box and keeps 3:1");
            crop.TestApply();
            Check(chosen.HasValue && turns == 0, "Apply hands back the chosen crop");

            // The job runs directly, without any screen. The looser 0.05 tolerance allows for
            // rounding to whole pixels after cropping and resizing.
            JobResult signature = Jobs.Run(src, new JobSpec { MaxKb = 20, Format = OutFormat.Jpeg, Crop = chosen }, CancellationToken.None);
            Check(signature.Bytes <= 20 * Formats.Kb && Math.Abs((double)signature.Size.Width / signature.Size.Height - 3) < 0.05,
                "cropped signature shape at 20 KB: " + Formats.Bytes(signature.Bytes) + " " + signature.Size);
            shell.GoHome();

            // The batch step runs only when more than one photo is given, with a 50 KB target for
            // each.
            if (photos.Length > 1) {
                List<SourceInfo> all = photos.Select(Engine.Probe).ToList();
                shell.Push(new RunView(all, new JobSpec { MaxKb = 50 }, null));
                RunView batch = await WaitRun();
                Check(batch.OkCount == all.Count, "batch: " + batch.OkCount + " of " + all.Count + " photos done");
                await Snap("batch");
                shell.GoHome();
            }

            // The history entry is added straight to the store; the 900 ms waits give the History
            // and Home screens time to show it.
            store.AddHistory(new HistoryEntry {
                Name = r.Name, Path = saved, Bytes = r.Bytes, OriginalBytes = src.Bytes,
                Width = r.Size.Width, Height = r.Size.Height, At = DateTime.Now,
            });
            shell.ShowTab(2);
            await Idle(900);
            await Snap("history");
            shell.ShowTab(0);
            await Idle(900);
            await Snap("home-with-recent");

            report.Add("version " + Shell.AppVersion + " build " + Shell.AppBuild + " on " + Environment.OSVersion + ", "
                + (Environment.Is64BitProcess ? "64-bit" : "32-bit") + " process");
        }

        private static object Content(Shell shell) {
            // Returns null rather than throwing, so the wait loops can poll before the layout
            // exists.
            if (!(shell.Content is Grid grid)) return null;
            return grid.Children.OfType<ContentControl>().First().Content;
        }

        private static Task Idle(int ms) {
            var tcs = new TaskCompletionSource<bool>();
            // At ApplicationIdle priority, the tick comes only after the interval and once pending
            // layout and input work is done. Stopping the timer in the tick makes it fire once,
            // and the awaiting code resumes on the UI thread.
            var timer = new DispatcherTimer(DispatcherPriority.ApplicationIdle) { Interval = TimeSpan.FromMilliseconds(ms) };
            timer.Tick += (s, e) => {
                timer.Stop();
                tcs.SetResult(true);
            };
            timer.Start();
            return tcs.Task;
        }

        private static void Capture(Window w, string path) {
            var root = (FrameworkElement)w.Content;
            DpiScale dpi = VisualTreeHelper.GetDpi(root);
            // Sizes are in device pixels, so 800 DIP at a 1.5 scale becomes 1200 pixels; Ceiling
            // keeps fractional edges.
            var bitmap = new RenderTargetBitmap(
                (int)Math.Ceiling(root.ActualWidth * dpi.DpiScaleX),
                (int)Math.Ceiling(root.ActualHeight * dpi.DpiScaleY),
                dpi.PixelsPerInchX, dpi.PixelsPerInchY, PixelFormats.Pbgra32);
            bitmap.Render(root);
            // Right-to-left windows are flipped horizontally so the saved image matches the
            // mirrored layout on screen.
            BitmapSource image = w.FlowDirection == FlowDirection.RightToLeft
                ? new TransformedBitmap(bitmap, new ScaleTransform(-1, 1))
                : bitmap;
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(image));
            using (FileStream stream = File.Create(path))
                encoder.Save(stream);
        }
    }
}
