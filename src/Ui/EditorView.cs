/*
 * Builds the editing screen for one or many source images and hands the finished settings to a
 * RunView. The left column shows a preview for a single file, or a list of up to 200 files with
 * their total size for several. The right column is a control panel that Draw clears and rebuilds
 * whenever a setting changes. Choices are written straight into the JobSpec passed in, while the
 * raw resize texts live in fields so a redraw keeps them. For a single file the image loads
 * asynchronously after the first Draw, and FinalSpec turns the raw texts into checked values when
 * Go runs.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using PhotoSizer.Core;

namespace PhotoSizer.Ui
{
    // The editor for one input or many: target size, quality, resize, output format, and (single only) crop
    public sealed class EditorView : DockPanel
    {
        /// <summary>
        /// _spec is the caller's object and is changed in place by every chip and dialog;
        /// _cropAspect is only passed on to CropView.
        /// </summary>
        readonly List<SourceInfo> _sources; readonly JobSpec _spec; readonly double? _cropAspect;
        bool Single => _sources.Count == 1;
        readonly StackPanel _controls = new StackPanel();
        readonly Image _image = new Image { Stretch = Stretch.Uniform, FlowDirection = FlowDirection.LeftToRight };
        readonly TextBlock _info = W.T("", 13, false, Theme.Muted);
        BitmapSource _opened, _work;          // opened is the loaded original, work is it after rotation and crop
        Exception _openError;
        string _w = "", _h = "", _pct = "50";   // the resize box content survives redrawing so typing is never lost
        /// <summary>
        /// Records which pixel box the user edited last; FinalSpec and the lock-ratio checkbox use
        /// it to choose the dimension that drives a locked resize.
        /// </summary>
        bool _widthLast = true;
        /// <summary>
        /// Replaced on every Draw, so it always points at the button currently on screen.
        /// </summary>
        Clickable _go;

        public EditorView(List<SourceInfo> sources, JobSpec spec, EditorStart start, double? cropAspect)
        {
            _sources = sources; _spec = spec; _cropAspect = cropAspect;
            // Seeds the boxes from a size already in the spec, so reopening the editor shows it.
            if (spec.Width is int pw) _w = pw.ToString();
            if (spec.Height is int ph) _h = ph.ToString();

            var header = Shell.I.Header(Single ? sources[0].Name : L.T("photosSelected", ("count", sources.Count)));
            DockPanel.SetDock(header, Dock.Top); Children.Add(header);

            var grid = new Grid { Margin = new Thickness(24, 8, 24, 20) };
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(400) });

            UIElement left;
            if (Single)
            {
                var preview = new Border { Background = Theme.Card, CornerRadius = new CornerRadius(16), Padding = new Thickness(12), Child = _image };
                var previewColumn = new DockPanel();
                DockPanel.SetDock(_info, Dock.Bottom); _info.Margin = new Thickness(4, 10, 0, 0);
                previewColumn.Children.Add(_info); previewColumn.Children.Add(preview);
                left = previewColumn;
            }
            else
            {
                // Negative byte counts are clamped to zero so an unknown size does not lower the
                // total.
                var total = sources.Sum(s => Math.Max(0L, s.Bytes));
                var list = new StackPanel();
                // Only the first 200 rows are listed, but the header count and total still cover
                // every source.
                foreach (var s in sources.Take(200))
                    list.Children.Add(W.M(W.Row(W.M(W.T(s.Name, 13, false, null, false), right: 10), W.T(W.Size(s.Bytes) + " · " + W.Dims(s.Width, s.Height), 12, false, Theme.Muted, false)), bottom: 6));
                var col = new DockPanel();
                var head = W.M(W.Card(W.Row(W.M(W.Icon("M19 7v2.99s-1.99.01-2 0V7h-3s.01-1.99 0-2h3V2h2v3h3v2h-3zm-3 4V8h-3V5H5c-1.1 0-2 .9-2 2v12c0 1.1.9 2 2 2h12c1.1 0 2-.9 2-2v-8h-3zM5 19l3-4 2 3 3-4 4 5H5z", Theme.Primary, 22), right: 12),
                    W.Col(W.T(L.T("photosSelected", ("count", sources.Count)), 15, true), W.T(L.T("original") + ": " + W.Size(total), 12, false, Theme.Muted))), 14), bottom: 12);
                DockPanel.SetDock(head, Dock.Top); col.Children.Add(head);
                col.Children.Add(new ScrollViewer { Content = list, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Focusable = false });
                left = col;
            }
            ((FrameworkElement)left).Margin = new Thickness(0, 0, 24, 0);
            grid.Children.Add(left);

            var scroller = new ScrollViewer { Content = _controls, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Focusable = false };
            Grid.SetColumn(scroller, 1);
            grid.Children.Add(scroller);
            Children.Add(grid);

            // Draw runs before loading starts, so the crop button starts disabled while Go stays
            // enabled until a load error is recorded.
            Draw();
            // OpenSingle is async void, so the constructor returns before the image is loaded; a
            // Crop start opens the crop screen only once loading succeeds.
            if (Single) OpenSingle(start == EditorStart.Crop);
        }

        async void OpenSingle(bool thenCrop)
        {
            var src = _sources[0];
            // _work is still null here, so the info line shows the dimensions stored in
            // SourceInfo.
            UpdateInfo();
            try
            {
                _opened = await Work.Run(() => Engine.Load(src.Path, out _, out _));
                _work = _opened;
                _image.Source = Engine.Preview(_work, 1600);
                UpdateInfo();
                Draw();    // now enables the crop button
                if (thenCrop) Crop();
            }
            catch (Exception e)
            {
                // Recording the error makes the following Draw disable the compress button.
                _openError = e;
                _info.Text = Shell.ErrorText(e); _info.Foreground = Theme.Warn;
                Draw();
            }
        }

        /// <summary>
        /// Uses the working image's pixel size once it exists, so after a crop the info line shows
        /// the cropped size.
        /// </summary>
        void UpdateInfo() =>
            _info.Text = L.T("original") + ": " + W.Size(_sources[0].Bytes) + " · " + (_work != null ? W.Dims(_work.PixelWidth, _work.PixelHeight) : W.Dims(_sources[0].Width, _sources[0].Height));

        void Crop()
        {
            // Does nothing until the original has loaded; the button is disabled before then.
            if (_opened == null) return;
            // CropView always receives the untransformed original plus the current turns and crop,
            // so cropping again edits the previous choice rather than cropping the crop.
            Shell.I.Push(new CropView(_opened, _spec.Turns, _spec.Crop, _cropAspect, (turns, crop) =>
            {
                _spec.Turns = turns; _spec.Crop = crop;
                // Rebuilt from _opened, not from _work, so rotation and crop are applied once from
                // the original.
                _work = Engine.Transform(_opened, turns, crop);
                _image.Source = Engine.Preview(_work, 1600);
                _w = _h = "";   // typed dimensions no longer match the image
                UpdateInfo();
                Draw();
            }));
        }

        // Editing one box completes the other from the image's ratio
        void DimChanged(bool width, string text, TextBox other)
        {
            // The text is stored even when the ratio is unlocked, so Draw can restore it later.
            if (width) _w = text; else _h = text;
            _widthLast = width;
            if (!_spec.LockRatio || other == null) return;
            // Unreadable, zero or negative input clears the partner box, because no proportional
            // value can be derived from it.
            if (_work == null || !int.TryParse(text, out var v) || v <= 0)
            {
                if (width) _h = ""; else _w = "";
                // The length check avoids assigning an empty string that is already there.
                if (other.Text.Length > 0) other.Text = "";
                return;
            }
            // Only the edited dimension is passed, so Formats.Resize derives the other one from
            // the working image's proportions.
            var d = Formats.Resize(_work.PixelWidth, _work.PixelHeight, width ? v : null, width ? null : v, null, true, 12000);
            var otherText = (width ? d.Height : d.Width).ToString();
            if (width) _h = otherText; else _w = otherText;
            // Setting the partner's Text fires its handler, but it lacks keyboard focus and
            // therefore only stores the value.
            if (other.Text != otherText) other.Text = otherText;
        }

        JobSpec FinalSpec()
        {
            // Works on a clone so resolving the raw texts never changes _spec, which keeps being
            // edited if the user returns.
            var s = _spec.Clone();
            if (s.Resize == ResizeKind.Pixels)
            {
                var w = int.TryParse(_w, out var a) ? a : 0;
                var h = int.TryParse(_h, out var b) ? b : 0;
                // Two empty or non-positive boxes mean no resize at all rather than a zero-size
                // image.
                if (w <= 0 && h <= 0) s.Resize = ResizeKind.None;
                else if (s.LockRatio)
                {
                    // With the ratio locked only one dimension is sent: width 800 edited last
                    // gives Width 800; width last but 0 with height 600 falls back to Height 600;
                    // height last but 0 with width 800 gives Width 800.
                    var fromW = _widthLast ? w > 0 : h <= 0;
                    s.Width = fromW ? w : null; s.Height = fromW ? null : h;
                }
                else { s.Width = w > 0 ? w : null; s.Height = h > 0 ? h : null; }
            }
            else if (s.Resize == ResizeKind.Percent)
            {
                // A comma is turned into a point so "12,5" parses as 12.5 under the invariant
                // culture; anything outside (0, 400] cancels the resize.
                if (double.TryParse(_pct.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var p) && p > 0 && p <= 400)
                    s.Percent = p;
                else s.Resize = ResizeKind.None;
            }
            // a minimum at or above the maximum would be an impossible range: drop the minimum, keep the size the author set
            if (s.MinKb is int mn && mn >= s.MaxKb) s.MinKb = null;
            return s;
        }

        void Draw()
        {
            var store = Shell.I.Store; var p = _controls;
            // Every control is rebuilt from the current state, so handlers always refer to the
            // boxes on screen.
            p.Children.Clear();

            p.Children.Add(W.Wrap(
                W.Chip(L.T("modeTarget"), _spec.TargetMode, () => { _spec.TargetMode = true; Draw(); }),
                W.Chip(L.T("modeQuality"), !_spec.TargetMode, () => { _spec.TargetMode = false; Draw(); })));

            if (_spec.TargetMode)
            {
                p.Children.Add(W.Section(L.T("targetSize")));
                // Built-in presets are followed by the user's own, with duplicates dropped.
                var presets = Store.KbPresets.Concat(store.S.MyPresets).Distinct().ToList();
                // When the current maximum is not a preset, the last chip shows that value
                // selected instead of the custom-size label with its edit icon.
                var known = presets.Contains(_spec.MaxKb);
                var chips = presets.Select<int, UIElement>(kb => W.Chip(W.Target(kb), _spec.MaxKb == kb, () => { _spec.MaxKb = kb; Draw(); })).ToList();
                chips.Add(W.Chip(known ? L.T("customSize") : W.Target(_spec.MaxKb), !known,
                    () => { var v = SizeDialog.Ask(Shell.I, _spec.MaxKb); if (v != null) { _spec.MaxKb = v.Value; Draw(); } },
                    known ? "M3 17.25V21h3.75L17.81 9.94l-3.75-3.75L3 17.25zM20.71 7.04c.39-.39.39-1.02 0-1.41l-2.34-2.34c-.39-.39-1.02-.39-1.41 0l-1.83 1.83 3.75 3.75 1.83-1.83z" : null));
                p.Children.Add(W.Wrap(chips));
                // Saving is offered only for a value that is not a preset yet; after a successful
                // save it becomes known and the button disappears.
                if (!known)
                {
                    var save = new Clickable(W.T(L.T("savePreset"), 13, true, Theme.Primary, false), Brushes.Transparent, Theme.Hover, 8, new Thickness(8, 5, 8, 5), L.T("savePreset")) { HorizontalAlignment = HorizontalAlignment.Left };
                    save.Click += () => { if (store.AddPreset(_spec.MaxKb)) { Shell.I.Toast(L.T("presetSaved")); Draw(); } };
                    p.Children.Add(save);
                }

                var hasMin = _spec.MinKb != null;
                var toggle = new CheckBox { IsChecked = hasMin, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 10, 0) };
                // Click fires only on user action, so rebuilding with IsChecked set does not
                // reopen the dialog.
                toggle.Click += (_, _) =>
                {
                    if (toggle.IsChecked == true)
                    {
                        var v = SizeDialog.Ask(Shell.I, _spec.MinKb, L.T("minSize"));
                        // The minimum must be below the maximum; a cancelled dialog leaves MinKb
                        // unchanged.
                        if (v != null && v.Value < _spec.MaxKb) _spec.MinKb = v.Value;
                        else if (v != null) Shell.I.Toast(L.T("invalidNumber"), true);
                    }
                    else _spec.MinKb = null;
                    // Redrawing re-syncs the checkbox with MinKb, so a cancelled or rejected entry
                    // leaves it unchecked again.
                    Draw();
                };
                p.Children.Add(W.M(W.Row(toggle, W.Col(W.T(L.T("sizeRange"), 14, true),
                    W.M(W.T(hasMin ? W.Target(_spec.MinKb!.Value) + " – " + W.Target(_spec.MaxKb) : L.T("sizeRangeHint"), 12, false, Theme.Muted), right: 8))), top: 6));
            }
            else
            {
                var qv = W.M(W.T(_spec.Quality.ToString(), 15, true), left: 12);
                var slider = new Slider { Minimum = 10, Maximum = 100, Value = _spec.Quality, TickFrequency = 5, IsSnapToTickEnabled = true, Width = 300, FlowDirection = FlowDirection.LeftToRight, VerticalAlignment = VerticalAlignment.Center };
                // The slider snaps to steps of 5 between 10 and 100; the label is updated in place
                // instead of calling Draw, which would rebuild the slider during a drag.
                slider.ValueChanged += (_, _) => { _spec.Quality = (int)slider.Value; qv.Text = _spec.Quality.ToString(); };
                p.Children.Add(W.Section(L.T("quality")));
                p.Children.Add(W.Row(slider, qv));
            }

            p.Children.Add(W.Section(L.T("resize")));
            p.Children.Add(W.Wrap(
                W.Chip(L.T("noResize"), _spec.Resize == ResizeKind.None, () => { _spec.Resize = ResizeKind.None; Draw(); }),
                W.Chip(L.T("byPixels"), _spec.Resize == ResizeKind.Pixels, () => { _spec.Resize = ResizeKind.Pixels; Draw(); }),
                W.Chip(L.T("byPercent"), _spec.Resize == ResizeKind.Percent, () => { _spec.Resize = ResizeKind.Percent; Draw(); })));
            if (_spec.Resize == ResizeKind.Pixels)
            {
                // Declared first so each box's handler can refer to the other box before it
                // exists.
                TextBox wBox = null!, hBox = null!;
                // only typing completes the other box: the same handler also fires when Draw assigns the stored
                // value back on any unrelated redraw, and without the guard switching the resize mode or the default
                // locked setting would silently rewrite the saved typed dimensions through the ratio
                wBox = W.Number(_w, 110, t => { if (wBox.IsKeyboardFocused) DimChanged(true, t, hBox); else _w = t; }, false);
                hBox = W.Number(_h, 110, t => { if (hBox.IsKeyboardFocused) DimChanged(false, t, wBox); else _h = t; }, false);
                p.Children.Add(W.Row(
                    W.Col(W.M(W.T(L.T("width"), 12, false, Theme.Muted), bottom: 4), wBox),
                    W.M(W.T("×", 16, false, Theme.Muted), 10, 18, 10, 0),
                    W.Col(W.M(W.T(L.T("height"), 12, false, Theme.Muted), bottom: 4), hBox),
                    W.M(W.T("px", 13, false, Theme.Muted), 8, 18, 0, 0)));
                var keep = new CheckBox { IsChecked = _spec.LockRatio, Content = W.T(L.T("lockRatio"), 13), Margin = new Thickness(0, 10, 0, 0) };
                keep.Click += (_, _) =>
                {
                    _spec.LockRatio = keep.IsChecked == true;
                    // Turning the lock on recomputes the partner box from the one edited last.
                    if (_spec.LockRatio) DimChanged(_widthLast, _widthLast ? _w : _h, _widthLast ? hBox : wBox);
                };
                p.Children.Add(keep);
            }
            else if (_spec.Resize == ResizeKind.Percent)
                p.Children.Add(W.Row(W.Number(_pct, 110, t => _pct = t, true), W.M(W.T("%", 14, false, Theme.Muted), 8, 0, 0, 0)));

            p.Children.Add(W.Section(L.T("format")));
            // The Auto chip stands for a null Format; one chip follows for each OutFormat value.
            var fmts = new List<UIElement> { W.Chip(L.T("formatAuto"), _spec.Format == null, () => { _spec.Format = null; Draw(); }) };
            foreach (OutFormat f in Enum.GetValues(typeof(OutFormat)))
                fmts.Add(W.Chip(Formats.Label(f), _spec.Format == f, () => { _spec.Format = f; Draw(); }));
            p.Children.Add(W.Wrap(fmts));

            // surfaced up front so a full all-PNG batch can't spend minutes before saying that nothing was reduced
            if (_spec.TargetMode && _spec.Format == OutFormat.Png)
                p.Children.Add(W.T(L.T("pngNote"), 12, false, Theme.Muted));

            if (Single)
            {
                var crop = W.Button(L.T("cropRotate"), Crop, false, "M17 15h2V7c0-1.1-.9-2-2-2H9v2h8v8zM7 17V1H5v4H1v2h4v10c0 1.1.9 2 2 2h10v4h2v-4h4v-2H7z", 44);
                // Enabled only after the original has loaded successfully.
                crop.IsEnabled = _opened != null;
                p.Children.Add(W.M(crop, top: 16));
            }

            p.Children.Add(W.M(W.Row(W.M(W.Icon("M18 8h-1V6c0-2.76-2.24-5-5-5S7 3.24 7 6v2H6c-1.1 0-2 .9-2 2v10c0 1.1.9 2 2 2h12c1.1 0 2-.9 2-2V10c0-1.1-.9-2-2-2zm-6 9c-1.1 0-2-.9-2-2s.9-2 2-2 2 .9 2 2-.9 2-2 2zm3.1-9H8.9V6c0-1.71 1.39-3.1 3.1-3.1 1.71 0 3.1 1.39 3.1 3.1v2z", Theme.Muted, 13), right: 6),
                W.T(L.T("metadataNote"), 12, false, Theme.Muted)), top: 14));

            // The label carries the number of sources that will be processed.
            _go = W.Button(L.T("compressCount", ("count", _sources.Count)), Go, true, null, 52);
            _go.IsEnabled = _openError == null;   // unreadable single file has nothing to save
            p.Children.Add(W.M(_go, top: 18));
        }

        void Go()
        {
            // the result screen compares against a preview of the opened original
            var before = _opened != null ? Engine.Preview(_opened, 1600) : null;
            // FinalSpec is resolved only here, so every setting up to this click is included.
            Shell.I.Push(new RunView(_sources, FinalSpec(), before));
        }
    }
}
