/*
 * Shows a small modal dialog that asks for a size, typed as a number with a KB/MB toggle, and
 * returns it in kilobytes, or null when closed without accepting a valid value. Also defines a
 * small wrapper holding a four-column UniformGrid.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using PhotoSizer.Core;
using static PhotoSizer.Core.L;

namespace PhotoSizer.Ui
{
    /// <summary>Even 4-column grid for the formats and presets rows (UniformGrid only uses Columns).</summary>
    internal sealed class UniformGrid4
    {
        public readonly System.Windows.Controls.Primitives.UniformGrid Panel =
            new System.Windows.Controls.Primitives.UniformGrid { Columns = 4 };

        public void Add(UIElement e) => Panel.Children.Add(e);
    }

    public static class SizeDialog
    {
        /// <summary>null = cancelled.</summary>
        public static int? Ask(Window owner, int? initialKb, string title = null)
        {
            // Starts in MB only when the initial value is a whole number of megabytes: 2048 KB
            // shows as 2 MB, while 1536 KB stays in KB.
            bool mb = initialKb is >= Formats.Kb and var n && n % Formats.Kb == 0;
            int? result = null;

            var win = new Window
            {
                Owner = owner,
                Title = title ?? T("enterSize"),
                SizeToContent = SizeToContent.WidthAndHeight,
                ResizeMode = ResizeMode.NoResize,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Background = Theme.Bg,
                FlowDirection = owner.FlowDirection,
                FontFamily = owner.FontFamily,
                ShowInTaskbar = false,
            };

            var error = W.M(W.T("", 12, fg: Theme.Warn, align: TextAlignment.Center), top: 6);

            // The box shows the initial value in the starting unit, and the callback passed in
            // clears the error text.
            TextBox box = W.Number(initialKb is { } v ? (mb ? v / Formats.Kb : v).ToString() : "", 130, _ => error.Text = "", decimals: true);
            // Enter accepts, just as the apply button does.
            box.KeyDown += (_, e) => { if (e.Key == Key.Return) Ok(); };

            var unit = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(10, 0, 0, 0) };

            // Rebuilds both chips on each toggle so the selected one follows mb. The typed number
            // is not converted; only how it is read changes.
            void SetUnit()
            {
                unit.Children.Clear();
                Clickable kbChip = W.Chip(T("kb"), !mb, () => { mb = false; SetUnit(); });
                Clickable mbChip = W.Chip(T("mb"), mb, () => { mb = true; SetUnit(); });
                kbChip.Margin = new Thickness(0, 0, 6, 0);
                mbChip.Margin = new Thickness(0);
                unit.Children.Add(kbChip);
                unit.Children.Add(mbChip);
            }
            SetUnit();

            void Ok()
            {
                // Accepts a comma or a point as the decimal separator and converts MB to KB with
                // rounding, so "1,5" in MB gives 1536. Unparsable text gives 0, which fails the
                // range check.
                int n = double.TryParse(box.Text.Trim().Replace(',', '.'),
                    System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double d)
                    ? (int)System.Math.Round(mb ? d * Formats.Kb : d) : 0;
                // The valid range is 1 KB to 100 MB, which is 102400 KB.
                if (n < 1 || n > 100 * Formats.Kb) { error.Text = T("invalidNumber"); return; }
                // result is set only here, so closing by Cancel or the window frame returns null.
                result = n;
                win.Close();
            }
            void Cancel() => win.Close();

            // After this, the content's fourth child, the button row, is cast to StackPanel and
            // right-aligned.
            win.Content = W.M(W.Col(
                W.T(title ?? T("enterSize"), 16, bold: true),
                W.M(W.Row(box, unit), top: 14),
                error,
                W.M(W.Row(W.M(W.Button(T("cancel"), Cancel, false), right: 10),
                          W.Button(T("apply"), Ok, true)), top: 16)), 24, 20, 24, 20);
            ((StackPanel)((StackPanel)win.Content).Children[3]).HorizontalAlignment = HorizontalAlignment.Right;

            // Focusing and selecting on load lets typing replace the initial value at once.
            win.Loaded += (_, _) => { box.Focus(); box.SelectAll(); };
            // Blocks until the window closes, after which result holds the accepted value or null.
            win.ShowDialog();
            return result;
        }
    }
}
