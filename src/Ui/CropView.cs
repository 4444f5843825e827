/*
 * Shows a photo for rotating in quarter turns and cropping with a draggable box, then reports the
 * turn count and crop through the apply callback. Every rotation works on a freshly turned bitmap
 * in _turned, and the crop is kept as a CropRect in fractions of that bitmap. An image and a
 * same-sized overlay canvas are stacked in one grid cell. FitStage sizes both, Paint redraws the
 * shading, frame, grid and handles from _rect, and the mouse handlers or ratio chips change _rect
 * and then call Paint.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using PhotoSizer.Core;

namespace PhotoSizer.Ui
{
    // Crop and rotate: quarter turns, then a crop box dragged over the
    // turned photo, optionally held to a chosen aspect ratio.
    public sealed class CropView : DockPanel
    {
        private readonly BitmapSource _source;
        private readonly Action<int, CropRect?> _apply;
        private readonly double? _presetAspect;
        private int _turns;
        private double? _aspect;
        private BitmapSource _turned;
        private CropRect _rect = CropRect.Full;

        private readonly Grid _stage = new Grid();
        private readonly Image _image = new Image { Stretch = Stretch.Fill, FlowDirection = FlowDirection.LeftToRight };
        private readonly Canvas _overlay = new Canvas { Background = Brushes.Transparent, FlowDirection = FlowDirection.LeftToRight };
        private readonly TextBlock _size = W.T("", 13, align: TextAlignment.Center, fg: Brushes.White);
        private readonly WrapPanel _ratios = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Center };
        private bool _moving;
        private bool? _right;
        private bool? _bottom;
        private Point _last;

        public CropView(BitmapSource source, int turns, CropRect? crop, double? aspect,
            Action<int, CropRect?> apply)
        {
            _source = source; _apply = apply; _presetAspect = aspect; _aspect = aspect;
            // Negative counts wrap into 0–3: for example -1 becomes ((-1 % 4) + 4) % 4 = 3.
            _turns = ((turns % 4) + 4) % 4;
            // This must come before _rect is set, because K reads _turned's pixel size. A crop
            // passed in takes precedence over centring on the aspect.
            _turned = Engine.Transform(source, _turns, null);
            _rect = crop ?? (K.HasValue ? CropRect.Centered(K.Value) : CropRect.Full);
            Background = Theme.B("#0C0E12");

            var header = Shell.I.Header(L.T("cropRotate"),
                W.IconButton("M15.55 5.55L11 1v3.07C7.06 4.56 4 7.92 4 12s3.05 7.44 7 7.93v-2.02c-2.84-.48-5-2.94-5-5.91s2.16-5.43 5-5.91V10l4.55-4.45zM19.93 11c-.17-1.39-.72-2.73-1.62-3.89l-1.42 1.42c.54.75.88 1.6 1.02 2.47h2.02zM13 17.9v2.02c1.39-.17 2.74-.71 3.9-1.61l-1.44-1.44c-.75.54-1.59.89-2.46 1.03zm3.89-2.42l1.42 1.41c.9-1.16 1.45-2.5 1.62-3.89h-2.02c-.14.87-.48 1.72-1.02 2.48z",
                    L.T("rotate"), () => { _turns = (_turns + 1) % 4; Turn(); }, Brushes.White),
                W.IconButton("M12 5V1L7 6l5 5V7c3.31 0 6 2.69 6 6s-2.69 6-6 6-6-2.69-6-6H4c0 4.42 3.58 8 8 8s8-3.58 8-8-3.58-8-8-8z",
                    L.T("reset"), () => { _turns = 0; _aspect = null; Turn(); }, Brushes.White));
            Recolour(header);
            DockPanel.SetDock(header, Dock.Top);
            Children.Add(header);

            // A crop that covers the whole image is reported as null rather than as a rectangle.
            var applyButton = W.Button(L.T("apply"), () => { _apply(_turns, _rect.IsFull ? null : _rect); Shell.I.Back(); });
            applyButton.Width = 320;
            var bar = W.Col(W.M(_size, 0, 0, 0, 10), _ratios, W.M(applyButton, top: 8));
            bar.Margin = new Thickness(24, 8, 24, 20);
            bar.HorizontalAlignment = HorizontalAlignment.Center;
            DockPanel.SetDock(bar, Dock.Bottom);
            Children.Add(bar);

            // The overlay is added after the image, so it sits on top and receives the mouse. Both
            // are later sized identically, so crop fractions map to the same points on each.
            _stage.Margin = new Thickness(28, 8, 28, 8);
            _stage.Children.Add(_image);
            _stage.Children.Add(_overlay);
            _image.HorizontalAlignment = _overlay.HorizontalAlignment = HorizontalAlignment.Stretch;
            _image.VerticalAlignment = _overlay.VerticalAlignment = VerticalAlignment.Stretch;
            _stage.SizeChanged += (s, e) => FitStage();
            Children.Add(_stage);

            _overlay.MouseLeftButtonDown += Down;
            _overlay.MouseMove += Move;
            // Releasing the button ends any drag and clears the grabbed corner, so the next Move
            // only updates the hover cursor.
            _overlay.MouseLeftButtonUp += (s, e) => { _moving = false; _right = null; _bottom = null; _overlay.ReleaseMouseCapture(); };
            ShowTurned();
        }

        // Text and drawn icons turn white for the dark surface.
        private static void Recolour(DependencyObject o)
        {
            // Walks visual children, Panel children and a Border's child. A node may be reached
            // more than once, but setting the same brush twice does no harm.
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(o); i++)
                Recolour(VisualTreeHelper.GetChild(o, i));
            if (o is Panel p) foreach (var c in p.Children) if (c is DependencyObject d) Recolour(d);
            if (o is Border b && b.Child != null) Recolour(b.Child);
            if (o is TextBlock t) t.Foreground = Brushes.White;
            if (o is System.Windows.Shapes.Path path) path.Fill = Brushes.White;
        }

        /// <summary>
        /// Converts a pixel aspect (width/height) into the ratio of crop fractions for the turned
        /// bitmap. For aspect 1 on a 4000×3000 image, K = 1 × 3000 / 4000 = 0.75, and 0.75 of the
        /// width against 1.0 of the height gives 3000×3000. Returns null when no aspect is held.
        /// </summary>
        private double? K => _aspect.HasValue ? _aspect.Value * _turned.PixelHeight / _turned.PixelWidth : null;

        private void Turn()
        {
            _turned = Engine.Transform(_source, _turns, null);
            // The previous fractions described the old orientation, so the crop restarts centred
            // on the kept aspect, or full when none is set. Reset clears _aspect first, so it
            // always gives the full frame.
            _rect = K.HasValue ? CropRect.Centered(K.Value) : CropRect.Full;
            ShowTurned();
        }

        private void ShowTurned()
        {
            _image.Source = Engine.Preview(_turned, 1800);
            FitStage();
            // The chips are rebuilt because the Original ratio depends on the turned bitmap's
            // dimensions.
            DrawRatios();
        }

        private void DrawRatios()
        {
            _ratios.Children.Clear();
            var list = new List<(string, double?)> { (L.T("ratioFree"), null) };
            if (_presetAspect.HasValue)
                list.Add((_presetAspect.Value >= 1
                    ? W.Ltr(_presetAspect.Value.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) + ":1")
                    : W.Ltr("3.5:4.5"), _presetAspect));
            list.Add((L.T("ratioOriginal"), (double)_turned.PixelWidth / _turned.PixelHeight));
            list.Add((L.T("ratioSquare"), 1.0));
            list.Add((W.Ltr("3:4"), 0.75));
            list.Add((W.Ltr("4:3"), 4.0 / 3));
            list.Add((W.Ltr("16:9"), 16.0 / 9));
            foreach (var (label, ratio) in list)
            {
                // Matching uses a tolerance of .001, so more than one chip can be selected at
                // once. An Original of 4000/3000 also lights up 4:3. The Free chip is selected
                // only when no aspect is set.
                bool sel = ratio.HasValue ? (_aspect.HasValue && Math.Abs(ratio.Value - _aspect.Value) < .001)
                                          : !_aspect.HasValue;
                _ratios.Children.Add(W.Chip(label, sel, () =>
                {
                    _aspect = ratio;
                    // Choosing a chip re-centres the crop and rebuilds the chips so the highlight
                    // follows the choice.
                    _rect = K.HasValue ? CropRect.Centered(K.Value) : CropRect.Full;
                    DrawRatios();
                    Paint();
                }));
            }
        }

        private void FitStage()
        {
            double w = _stage.ActualWidth, h = _stage.ActualHeight;
            // Skips layout passes that happen before the stage has a usable size.
            if (w < 10 || h < 10) return;
            // Uniform scale that fits the whole bitmap. On a 1000×500 stage, a 4000×3000 image
            // gives min(0.25, 0.1667) = 0.1667, so the image is 666×500 after flooring. Setting
            // both sides this way keeps Stretch.Fill from distorting the picture.
            double fit = Math.Min(w / _turned.PixelWidth, h / _turned.PixelHeight);
            _image.Width = _overlay.Width = Math.Floor(_turned.PixelWidth * fit);
            _image.Height = _overlay.Height = Math.Floor(_turned.PixelHeight * fit);
            Paint();
        }

        private void Paint()
        {
            double w = _overlay.Width, h = _overlay.Height;
            // The overlay width stays NaN until FitStage has run once.
            if (double.IsNaN(w) || w < 2) return;
            _overlay.Children.Clear();
            // Converts the crop fractions to overlay coordinates.
            var r = new Rect(_rect.L * w, _rect.T * h, _rect.W * w, _rect.H * h);
            var shade = new SolidColorBrush(Color.FromArgb(150, 0, 0, 0));
            void Box(double x, double y, double bw, double bh)
            {
                // Slivers of half a point or less are not drawn.
                if (bw <= .5 || bh <= .5) return;
                // Drawn shapes ignore hit testing so clicks reach the transparent canvas
                // underneath.
                var rr = new System.Windows.Shapes.Rectangle { Width = bw, Height = bh, Fill = shade, IsHitTestVisible = false };
                Canvas.SetLeft(rr, x); Canvas.SetTop(rr, y);
                _overlay.Children.Add(rr);
            }
            // The top and bottom bands span the full width, while the side bands cover only the
            // crop's height, so no two shades overlap.
            Box(0, 0, w, r.Top); Box(0, r.Bottom, w, h - r.Bottom);
            Box(0, r.Top, r.Left, r.Height); Box(r.Right, r.Top, w - r.Right, r.Height);
            var border = new System.Windows.Shapes.Rectangle
            { Width = r.Width, Height = r.Height, Stroke = Brushes.White, StrokeThickness = 2, IsHitTestVisible = false };
            Canvas.SetLeft(border, r.Left); Canvas.SetTop(border, r.Top);
            _overlay.Children.Add(border);
            // Draws two lines each way at one-third and two-thirds of the crop box.
            for (int i = 1; i < 3; i++)
            {
                _overlay.Children.Add(new System.Windows.Shapes.Line
                {
                    X1 = r.Left + r.Width * i / 3, X2 = r.Left + r.Width * i / 3, Y1 = r.Top, Y2 = r.Bottom,
                    Stroke = new SolidColorBrush(Color.FromArgb(110, 255, 255, 255)), StrokeThickness = 1,
                    IsHitTestVisible = false
                });
                _overlay.Children.Add(new System.Windows.Shapes.Line
                {
                    Y1 = r.Top + r.Height * i / 3, Y2 = r.Top + r.Height * i / 3, X1 = r.Left, X2 = r.Right,
                    Stroke = new SolidColorBrush(Color.FromArgb(110, 255, 255, 255)), StrokeThickness = 1,
                    IsHitTestVisible = false
                });
            }
            // Round grab handles.
            foreach (var pt in new[] { r.TopLeft, r.TopRight, r.BottomLeft, r.BottomRight })
            {
                var dot = new System.Windows.Shapes.Ellipse { Width = 18, Height = 18, Fill = Brushes.White,
                    Stroke = Theme.B("#0C4DA2"), StrokeThickness = 2, IsHitTestVisible = false };
                // Offsets of 9 centre the 18-point dots on the corners.
                Canvas.SetLeft(dot, pt.X - 9); Canvas.SetTop(dot, pt.Y - 9);
                _overlay.Children.Add(dot);
            }
            // Shows the crop in turned-bitmap pixels; for example, W = 0.5 on a 4000-pixel width
            // reads 2000.
            _size.Text = W.Dims((int)Math.Round(_rect.W * _turned.PixelWidth), (int)Math.Round(_rect.H * _turned.PixelHeight));
        }

        private void Down(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            var p = e.GetPosition(_overlay);
            double w = _overlay.Width, h = _overlay.Height;
            var r = new Rect(_rect.L * w, _rect.T * h, _rect.W * w, _rect.H * h);
            _moving = false; _right = null; _bottom = null;
            // Picks the nearest corner within 26 points; later corners win only if they are
            // strictly closer.
            double best = 26;
            foreach (var (rr, bb, pt) in new[] { (false, false, r.TopLeft), (true, false, r.TopRight),
                                               (false, true, r.BottomLeft), (true, true, r.BottomRight) })
            {
                var d = (pt - p).Length;
                if (d < best) { best = d; _right = rr; _bottom = bb; }
            }
            // A press inside the box but away from every corner moves the whole box. A press
            // outside grabs nothing.
            if (_right == null && r.Contains(p)) _moving = true;
            // The mouse is captured only when something was grabbed, which lets Move tell a drag
            // from a hover.
            if (_moving || _right != null) { _last = p; _overlay.CaptureMouse(); }
        }

        private void Move(object sender, System.Windows.Input.MouseEventArgs e)
        {
            var p = e.GetPosition(_overlay);
            double w = _overlay.Width, h = _overlay.Height;
            // Without capture, only the cursor changes. It uses the same 26-point corner reach as
            // Down.
            if (!_overlay.IsMouseCaptured)
            {
                var rr = new Rect(_rect.L * w, _rect.T * h, _rect.W * w, _rect.H * h);
                bool near = (rr.TopLeft - p).Length < 26 || (rr.BottomRight - p).Length < 26
                            || (rr.TopRight - p).Length < 26 || (rr.BottomLeft - p).Length < 26;
                _overlay.Cursor = near ? System.Windows.Input.Cursors.SizeAll
                                  : rr.Contains(p) ? System.Windows.Input.Cursors.Hand
                                  : System.Windows.Input.Cursors.Arrow;
                return;
            }
            // Deltas are fractions of the overlay size, and _last advances on each event, so a
            // 40-point move on an 800-wide overlay gives dx = 0.05.
            double dx = (p.X - _last.X) / w, dy = (p.Y - _last.Y) / h;
            _last = p;
            // Corner drags pass K, which is null in free mode. _bottom is always set together with
            // _right in Down, so reading .Value here does not fail.
            if (_moving) _rect = _rect.Move(dx, dy);
            else if (_right != null) _rect = _rect.DragCorner(dx, dy, _right.Value, _bottom.Value, K);
            Paint();
        }

        // ---- test hooks ----
        internal CropRect Rect => _rect;
        /// <summary>
        /// Runs the same steps as a corner drag, without mouse events.
        /// </summary>
        internal void TestDrag(bool right, bool bottom, double dx, double dy)
        { _rect = _rect.DragCorner(dx, dy, right, bottom, K); Paint(); }
        /// <summary>
        /// Follows the same path as clicking a ratio chip.
        /// </summary>
        internal void TestRatio(double? a) { _aspect = a; _rect = K.HasValue ? CropRect.Centered(K.Value) : CropRect.Full; DrawRatios(); Paint(); }
        /// <summary>
        /// Follows the same path as the apply button.
        /// </summary>
        internal void TestApply() { _apply(_turns, _rect.IsFull ? null : _rect); Shell.I.Back(); }
    }
}
