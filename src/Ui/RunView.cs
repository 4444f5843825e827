/*
 * Runs one job per source image against a shared JobSpec, shows progress while they run, then
 * shows either a single-image result or a batch summary, and lets the user save the outputs. The
 * constructor builds one Item per source, draws the progress view and starts Run. Run walks the
 * items inside the delegate given to Work.Run and stores each item's result, error or cancelled
 * flag. It bumps _done and queues a redraw through the captured Dispatcher after each item. When
 * the run ends, _running is cleared and Draw switches to the result view. One
 * CancellationTokenSource is shared by the Cancel button, CanLeave and Dispose. Save writes the
 * unsaved results, records history and redraws so the action buttons change.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using PhotoSizer.Core;

namespace PhotoSizer.Ui {

  /// <summary>
  /// A page that owns one processing run; the caller gets navigation and disposal hooks through
  /// IBackAware and IDisposable.
  /// </summary>
  public sealed class RunView : DockPanel, IBackAware, IDisposable {

    /// <summary>
    /// One Item per source, in source order; index 0 is the only item when Single is true.
    /// </summary>
    private readonly List<Item> _items;
    private bool Single => _items.Count == 1;
    /// <summary>
    /// Lazy query over _items, so each use re-reads which items currently have a Result.
    /// </summary>
    private IEnumerable<Item> Ok => _items.Where(i => i.Result != null);
    /// <summary>
    /// The Any check keeps AllSaved false when nothing succeeded, since All on an empty sequence
    /// would return true.
    /// </summary>
    private bool AllSaved => Ok.Any() && Ok.All(i => i.Result.SavedPath != null);

    private readonly CancellationTokenSource _cts = new CancellationTokenSource();
    private readonly JobSpec _spec;
    private readonly BitmapSource _original;
    private readonly ContentControl _body = new ContentControl { Focusable = false };
    private readonly ContentControl _head = new ContentControl { Focusable = false };
    /// <summary>
    /// Counts items that finished, whether they succeeded, failed or threw a cancellation. Items
    /// skipped after cancellation are not counted. It is written inside the Work.Run delegate and
    /// read by Progress on the UI thread.
    /// </summary>
    private int _done;
    /// <summary>
    /// Starts true so the constructor's first Draw shows the progress view.
    /// </summary>
    private bool _running = true;

    public RunView(List<SourceInfo> sources, JobSpec spec, BitmapSource originalPreview) {
      _items = sources.Select(s => new Item { Source = s }).ToList();
      _spec = spec;
      _original = originalPreview;
      SetDock(_head, Dock.Top);
      Children.Add(_head);
      Children.Add(_body);
      // Draw runs before Run so the header and body exist before any queued redraw arrives.
      Draw();
      Run();
    }

    /// <summary>
    /// A non-null Result marks success; otherwise Cancelled or Error supplies the failure text
    /// shown for the item.
    /// </summary>
    private sealed class Item {
      public SourceInfo Source = new SourceInfo();
      public JobResult Result;
      public Exception Error;
      public bool Cancelled;
    }

    /// <summary>
    /// While the run is active, this requests cancellation and refuses to leave, so the caller must
    /// ask again after Run has finished.
    /// </summary>
    public bool CanLeave() {
      if (!_running) return true;
      _cts.Cancel();
      return false;
    }

    public void Dispose() { _cts.Cancel(); }

    /// <summary>
    /// async void: the empty catch around the await swallows any exception from Work.Run, so
    /// _running is still cleared and the final Draw still happens.
    /// </summary>
    private async void Run() {
      var token = _cts.Token;
      var ui = Dispatcher;
      try {
        await Work.Run(() => {
          foreach (var b in _items) {
            // After cancellation, the remaining items are marked cancelled without calling
            // Jobs.Run and are not added to _done.
            if (token.IsCancellationRequested) { b.Cancelled = true; continue; }
            try { b.Result = Jobs.Run(b.Source, _spec, token); }
            catch (OperationCanceledException) { b.Cancelled = true; }
            catch (Exception e) { b.Error = e; }
            _done++;
            // The _running check drops progress redraws that are dequeued after the run has ended,
            // when the final Draw has already shown the results.
            ui.BeginInvoke((Action)(() => { if (_running) Draw(); }));
          }
          return 0;
        });
      } catch { }
      // This continuation follows the await, so the final state change and redraw happen after
      // every item has been handled.
      _running = false;
      Draw();
    }

    /// <summary>
    /// Rebuilds both header and body from scratch on each call. The body is progress while running,
    /// then the single or batch layout.
    /// </summary>
    private void Draw() {
      _head.Content = _running
        ? W.M(W.T(L.T("processing"), 20, true, null, true), 24, 20, 24, 6)
        : Shell.I.Header(L.T("result"));
      _body.Content = _running ? Progress() : Single ? SingleResult() : BatchResult();
    }

    /// <summary>
    /// Maximum is at least 1, so an empty list still gives a valid range. With one item the bar is
    /// indeterminate, because _done can only jump from 0 to 1. Example: 4 items with 3 done show 3
    /// of 4.
    /// </summary>
    private FrameworkElement Progress() {
      var c = _items.Count;
      var bar = new ProgressBar {
        Width = 320, Height = 8, Minimum = 0, Maximum = Math.Max(1, c),
        Value = _done, IsIndeterminate = c == 1, Foreground = Theme.Primary
      };
      var cancel = W.Button(L.T("cancel"), () => _cts.Cancel(), height: 44);
      cancel.HorizontalAlignment = HorizontalAlignment.Center;
      // Once cancellation has been requested, later redraws keep the button disabled.
      cancel.IsEnabled = !_cts.IsCancellationRequested;
      var col = W.Col(
        bar,
        W.M(W.T(L.T("processing"), 15, true, null, true, TextAlignment.Center), 0, 16, 0));
      // The done/total text appears only for batches.
      if (c > 1) {
        col.Children.Add(W.M(W.T(W.Ltr(L.T("progressCount", ("done", _done), ("total", c))), 13,
          false, Theme.Muted, true, TextAlignment.Center), 0, 4, 0));
      }
      col.Children.Add(W.M(cancel, 0, 22, 0));
      col.HorizontalAlignment = HorizontalAlignment.Center;
      col.VerticalAlignment = VerticalAlignment.Center;
      return col;
    }

    /// <summary>
    /// Skips results that already have a SavedPath, so pressing Save again after a partial failure
    /// writes only the missing files. A failed save sets the flag but does not stop the loop. Each
    /// success adds one history entry.
    /// </summary>
    private void Save() {
      var failed = false;
      foreach (var i in Ok) {
        var r = i.Result;
        if (r.SavedPath != null) continue;
        try {
          r.SavedPath = Engine.Save(r.Data, r.Name);
          Shell.I.Store.AddHistory(new HistoryEntry {
            Name = r.Name, Path = r.SavedPath, Bytes = r.Bytes, OriginalBytes = r.Source.Bytes,
            Width = r.Size.Width, Height = r.Size.Height, At = DateTime.Now
          });
        } catch { failed = true; }
      }
      // A single toast covers the whole pass: an error message if any save failed, otherwise the
      // savedTo text with forward slashes turned into backslashes.
      Shell.I.Toast(failed ? L.T("saveFailed") : L.T("savedTo").Replace("/", "\\"), failed);
      // Redrawing lets Actions swap the Save button for Open and Show in folder once AllSaved
      // holds.
      Draw();
    }

    /// <summary>
    /// Shows Save or Save all while any successful result is unsaved. Once all are saved, it shows
    /// Open (single only) and Show in folder, both for the first saved path. Compress another is
    /// always shown, and it is the only button when nothing succeeded.
    /// </summary>
    private FrameworkElement Actions() {
      var bar = new WrapPanel { Margin = new Thickness(0, 18, 0, 0) };
      if (Ok.Any()) {
        if (!AllSaved) {
          bar.Children.Add(W.M(W.Button(
            Single ? L.T("save") : L.T("saveAll"), Save, true, "M19 9h-4V3H9v6H5l7 7 7-7zM5 18v2h14v-2H5z", 48), 0, 0, 10, 10));
        } else {
          var first = Ok.First().Result.SavedPath;
          if (Single) {
            bar.Children.Add(W.M(W.Button(L.T("open"), () => Shell.OpenFile(first), true,
              "M19 19H5V5h7V3H5c-1.11 0-2 .9-2 2v14c0 1.1.89 2 2 2h14c1.1 0 2-.9 2-2v-7h-2v7zM14 3v2h3.59l-9.83 9.83 1.41 1.41L19 6.41V10h2V3h-7z",
              48), 0, 0, 10, 10));
          }
          bar.Children.Add(W.M(W.Button(L.T("showInFolder"), () => Shell.ShowInFolder(first), !Single,
            "M20 6h-8l-2-2H4c-1.1 0-1.99.9-1.99 2L2 18c0 1.1.9 2 2 2h16c1.1 0 2-.9 2-2V8c0-1.1-.9-2-2-2zm0 12H4V8h16v10z",
            48), 0, 0, 10, 10));
        }
      }
      bar.Children.Add(W.M(W.Button(L.T("compressAnother"), () => Shell.I.GoHome(), height: 48), 0, 0, 0, 10));
      return bar;
    }

    /// <summary>
    /// Assumes exactly one item. A failed item gets a centered warning; a success gets a preview on
    /// the left and a 400-wide stats column on the right.
    /// </summary>
    private FrameworkElement SingleResult() {
      var it = _items[0];
      var res = it.Result;
      if (res == null) {
        var fail = W.Col(
          W.Icon("M12 2C6.48 2 2 6.48 2 12s4.48 10 10 10 10-4.48 10-10S17.52 2 12 2zm1 15h-2v-6h2v6zm0-8h-2V7h2v2z", Theme.Warn, 52),
          W.M(W.T(it.Cancelled ? L.T("cancelled") : Shell.ErrorText(it.Error), 15, false, null, true, TextAlignment.Center), 0, 12, 0, 0),
          Actions());
        fail.HorizontalAlignment = HorizontalAlignment.Center;
        fail.VerticalAlignment = VerticalAlignment.Center;
        return fail;
      }

      var split = new Grid { Margin = new Thickness(24, 8, 24, 20) };
      split.ColumnDefinitions.Add(new ColumnDefinition());
      split.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(400) });

      BitmapSource shown = null;
      // A decode failure leaves the preview empty instead of breaking the view.
      try { shown = Engine.FromBytes(res.Data, 1600); } catch { }
      var img = new Image { Source = shown, Stretch = Stretch.Uniform, FlowDirection = FlowDirection.LeftToRight };
      var tag = new Border {
        Background = new SolidColorBrush(Color.FromArgb(150, 0, 0, 0)),
        CornerRadius = new CornerRadius(10), Padding = new Thickness(10, 4, 10, 4),
        HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top,
        Margin = new Thickness(10)
      };
      var tagText = W.T(L.T("result"), 12, false, Brushes.White, true);
      tag.Child = tagText;
      var stack = new Grid();
      stack.Children.Add(img);
      stack.Children.Add(tag);
      var frame = new Border { Background = Theme.Card, CornerRadius = new CornerRadius(16), Padding = new Thickness(12), Child = stack };
      // Press and hold swaps in the original preview, and release restores the result. Capturing
      // the mouse makes a release outside the frame still reach the frame's MouseLeftButtonUp.
      if (_original != null) {
        frame.Cursor = Cursors.Hand;
        frame.MouseLeftButtonDown += (s, e) => { img.Source = _original; tagText.Text = L.T("original"); frame.CaptureMouse(); };
        frame.MouseLeftButtonUp += (s, e) => { img.Source = shown; tagText.Text = L.T("result"); frame.ReleaseMouseCapture(); };
      }
      var lhs = new DockPanel { Margin = new Thickness(0, 0, 24, 0) };
      if (_original != null) {
        var hint = W.M(W.T(L.T("holdToCompare"), 12, false, Theme.Muted, true, TextAlignment.Center), 0, 8, 0, 0);
        SetDock(hint, Dock.Bottom);
        lhs.Children.Add(hint);
      }
      lhs.Children.Add(frame);
      split.Children.Add(lhs);

      var stats = new Grid();
      stats.ColumnDefinitions.Add(new ColumnDefinition());
      stats.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
      stats.ColumnDefinitions.Add(new ColumnDefinition());
      stats.Children.Add(Stat(L.T("original"), W.Size(res.Source.Bytes), W.Dims(res.Source.Width, res.Source.Height), false));
      // The arrow points left under right-to-left layout so it runs from the original to the
      // result.
      var arrow = W.M(W.T(L.Rtl ? "←" : "→", 20, false, Theme.Muted, true, TextAlignment.Left), 8, 0, 8, 0);
      Grid.SetColumn(arrow, 1);
      stats.Children.Add(arrow);
      var rhs = Stat(L.T("result"), W.Size(res.Bytes),
        W.Dims(res.Size.Width, res.Size.Height) + " · " + Formats.Label(res.Format), true);
      Grid.SetColumn(rhs, 2);
      stats.Children.Add(rhs);

      var pills = new WrapPanel { Margin = new Thickness(0, 14, 0, 0) };
      // The savings pill appears only when the saving is positive; a larger output gets no pill.
      if (res.SavedPercent > 0) {
        pills.Children.Add(W.Pill(
          "M19 9h-4V3H9v6H5l7 7 7-7zM5 18v2h14v-2H5z",
          L.T("savedPercent", ("percent", res.SavedPercent)), Theme.Hero, Theme.HeroText));
      }
      // The target-met pill requires both target mode and a Target outcome.
      if (_spec.TargetMode && res.Outcome == Outcome.Target) {
        pills.Children.Add(W.Pill(
          "M12 2C6.48 2 2 6.48 2 12s4.48 10 10 10 10-4.48 10-10S17.52 2 12 2zm-2 15l-5-5 1.41-1.41L10 14.17l7.59-7.59L19 8l-9 9z",
          L.T("targetMet") + " · " + W.Ltr("≤ " + Formats.Target(_spec.MaxKb)), Theme.GoodBg, Theme.Good));
      }
      if (res.Outcome == Outcome.Closest) {
        pills.Children.Add(W.Pill(
          "M12 2C6.48 2 2 6.48 2 12s4.48 10 10 10 10-4.48 10-10S17.52 2 12 2zm1 15h-2v-6h2v6zm0-8h-2V7h2v2z",
          L.T("targetClosest"), Theme.WarnBg, Theme.Warn));
      }
      if (res.Outcome == Outcome.BelowMin) {
        pills.Children.Add(W.Pill(
          "M12 2C6.48 2 2 6.48 2 12s4.48 10 10 10 10-4.48 10-10S17.52 2 12 2zm1 15h-2v-6h2v6zm0-8h-2V7h2v2z",
          L.T("belowMinimum"), Theme.WarnBg, Theme.Warn));
      }

      var side = W.Col(W.Card(stats, 16), pills);
      if (res.Outcome == Outcome.Closest) {
        side.Children.Add(W.M(W.T(L.T("targetClosestBody"), 13, false, null, true, TextAlignment.Left), 0, 6, 0, 0));
      }
      if (res.Outcome == Outcome.BelowMin) {
        side.Children.Add(W.M(W.T(L.T("belowMinimumBody"), 13, false, null, true, TextAlignment.Left), 0, 6, 0, 0));
      }
      // This note appears only for a lossless format whose output was also downscaled.
      if (Formats.Lossless(res.Format) && res.Downscaled) {
        side.Children.Add(W.M(W.T(L.T("pngNote"), 13, false, null, true, TextAlignment.Left), 0, 6, 0, 0));
      }
      if (res.SavedPath != null) {
        side.Children.Add(W.M(W.T(W.Ltr(res.SavedPath), 12, false, Theme.Muted, true, TextAlignment.Left), 0, 10, 0, 0));
      }
      side.Children.Add(Actions());
      var scroll = new ScrollViewer { Content = side, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Focusable = false };
      Grid.SetColumn(scroll, 1);
      split.Children.Add(scroll);
      return split;
    }

    /// <summary>
    /// Builds three centered lines: label, large value and subtitle; strong colors the value with
    /// Theme.Primary.
    /// </summary>
    private static FrameworkElement Stat(string label, string value, string sub, bool strong) {
      var col = W.Col(
        W.T(label, 12, false, Theme.Muted, false, TextAlignment.Center),
        W.M(W.T(value, 24, true, strong ? Theme.Primary : Theme.Text, false, TextAlignment.Center), 0, 2, 0),
        W.T(sub, 12, false, Theme.Text, true, TextAlignment.Center));
      foreach (var t in col.Children.Cast<FrameworkElement>()) t.HorizontalAlignment = HorizontalAlignment.Center;
      return col;
    }

    private FrameworkElement BatchResult() {
      // Totals cover only successful items, and negative source sizes count as 0. Example: sources
      // of 500 and -1 bytes with results of 200 and 100 give before 500 and after 300.
      var before = Ok.Sum(i => Math.Max(0L, i.Source.Bytes));
      var after = Ok.Sum(i => i.Result.Bytes);
      var card = new Grid();
      card.ColumnDefinitions.Add(new ColumnDefinition());
      card.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
      card.ColumnDefinitions.Add(new ColumnDefinition());
      // Reuses the progressCount text as succeeded-of-total, for example 3 of 4.
      card.Children.Add(Stat(L.T("original"), W.Size(before), W.Ltr(L.T("progressCount", ("done", Ok.Count()), ("total", _items.Count))), false));
      var arrow = W.M(W.T(L.Rtl ? "←" : "→", 20, false, Theme.Muted, true, TextAlignment.Left), 8, 0, 8, 0);
      Grid.SetColumn(arrow, 1);
      card.Children.Add(arrow);
      var rhs = Stat(L.T("result"), W.Size(after), L.T("savedPercent", ("percent", Formats.SavedPercent(before, after))), true);
      Grid.SetColumn(rhs, 2);
      card.Children.Add(rhs);

      var list = new StackPanel();
      foreach (var it in _items) {
        var res = it.Result;
        var th = new Border {
          Width = 52, Height = 52, CornerRadius = new CornerRadius(8), Background = Theme.Hover,
          ClipToBounds = true, Margin = new Thickness(0, 0, 12, 0)
        };
        // Failed items, or thumbnails that fail to decode, keep the empty grey tile.
        if (res != null) try {
          th.Child = new Image { Source = Engine.FromBytes(res.Data, 104), Stretch = Stretch.UniformToFill, FlowDirection = FlowDirection.LeftToRight };
        } catch { }
        var status = res == null
          ? (it.Cancelled ? L.T("cancelled") : Shell.ErrorText(it.Error))
          : W.Size(it.Source.Bytes) + " → " + W.Size(res.Bytes) + " · " + W.Dims(res.Size.Width, res.Size.Height);
        // Only a Target outcome gets the check icon in green; every other outcome and every
        // failure gets the warning icon.
        var mark = res == null
          ? W.Icon("M12 2C6.48 2 2 6.48 2 12s4.48 10 10 10 10-4.48 10-10S17.52 2 12 2zm1 15h-2v-6h2v6zm0-8h-2V7h2v2z",
              Theme.Warn, 20)
          : W.Icon(res.Outcome == Outcome.Target
              ? "M12 2C6.48 2 2 6.48 2 12s4.48 10 10 10 10-4.48 10-10S17.52 2 12 2zm-2 15l-5-5 1.41-1.41L10 14.17l7.59-7.59L19 8l-9 9z"
              : "M12 2C6.48 2 2 6.48 2 12s4.48 10 10 10 10-4.48 10-10S17.52 2 12 2zm1 15h-2v-6h2v6zm0-8h-2V7h2v2z",
              res.Outcome == Outcome.Target ? Theme.B("#2E9E4F") : Theme.Warn, 20);
        var row = new DockPanel { Margin = new Thickness(0, 0, 0, 10) };
        SetDock(th, Dock.Left);
        row.Children.Add(th);
        SetDock(mark, Dock.Right);
        row.Children.Add(mark);
        row.Children.Add(W.Col(
          W.T(res?.Name ?? it.Source.Name, 14, true, null, false, TextAlignment.Left),
          W.T(status, 12, false, Theme.Muted, false, TextAlignment.Left)));
        list.Children.Add(row);
      }
      var col = W.Col(W.Card(card, 16), Actions(), W.M(list, 0, 10, 0, 0));
      // The closest-match explanation is shown once for the batch if any item ended as Closest.
      if (Ok.Any(i => i.Result.Outcome == Outcome.Closest)) {
        col.Children.Add(W.M(W.T(L.T("targetClosestBody"), 13, false, null, true, TextAlignment.Left), 0, 6, 0, 0));
      }
      col.MaxWidth = 760;
      col.HorizontalAlignment = HorizontalAlignment.Left;
      return W.Scroll(col, 24);
    }

    // -------- test hooks --------
    internal bool Running => _running;
    /// <summary>
    /// Reads index 0, so it needs at least one source.
    /// </summary>
    internal JobResult FirstResult => _items[0].Result;
    internal int OkCount => Ok.Count();
    /// <summary>
    /// Runs the same save path as the Save button without a click.
    /// </summary>
    internal void TestSave() => Save();
  }
}
