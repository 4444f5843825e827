/*
 * Builds the window's controls in code: text blocks, path icons, panels, cards, scroll viewers,
 * number fields, and Clickable-based buttons, chips and icon buttons. Colours come from Theme
 * unless a caller passes a brush. Each helper returns the new element so calls can nest, and the M
 * extension sets margins inline. Figures shown to the user go through Ltr, whose left-to-right
 * marks keep digits and units in order inside right-to-left text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using PhotoSizer.Core;
using WCursors = System.Windows.Input.Cursors;

namespace PhotoSizer.Ui
{
    // Construction helpers for the window's elements.
    public static class W
    {
        /// <summary>Wraps a size/target/dimension in left-to-right marks so figures keep
        /// their own reading order inside an Arabic sentence.</summary>
        public static string Ltr(string s) => "\u200E" + s + "\u200E";
        /// <summary>
        /// Each figure is wrapped in marks, so an Arabic sentence cannot reorder its digits and
        /// units.
        /// </summary>
        public static string Size(long bytes) => Ltr(Formats.Bytes(bytes));
        public static string Target(int kb) => Ltr(Formats.Target(kb));
        /// <summary>
        /// For example, Dims(1920, 1080) gives "1920 × 1080" between two marks, so the width stays
        /// on the left in an Arabic line.
        /// </summary>
        public static string Dims(int w, int h) => Ltr($"{w} × {h}");

        /// <summary>
        /// Wrapping text is never trimmed, while non-wrapping text ends in an ellipsis when too
        /// wide. Bold maps to SemiBold.
        /// </summary>
        public static TextBlock T(string text, double size = 14, bool bold = false, Brush? fg = null,
                                  bool wrap = true, TextAlignment align = TextAlignment.Left)
            => new()
            {
                Text = text,
                FontSize = size,
                FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal,
                Foreground = fg ?? Theme.Text,
                TextWrapping = wrap ? TextWrapping.Wrap : TextWrapping.NoWrap,
                TextTrimming = wrap ? TextTrimming.None : TextTrimming.CharacterEllipsis,
                TextAlignment = align,
                VerticalAlignment = VerticalAlignment.Center,
            };

        /// <summary>
        /// Geometry.Parse reads path mini-language data and throws on a malformed string.
        /// Stretch.Uniform fits the shape into the square box without distortion.
        /// </summary>
        public static System.Windows.Shapes.Path Icon(string data, Brush fill, double size = 20) => new()
        {
            Data = System.Windows.Media.Geometry.Parse(data),
            Fill = fill,
            Width = size,
            Height = size,
            Stretch = Stretch.Uniform,
            FlowDirection = FlowDirection.LeftToRight,
            VerticalAlignment = VerticalAlignment.Center,
            // A glyph has no intentional direction: left to right in both languages.
        };

        public static StackPanel Row(params UIElement[] items)
        {
            var sp = new StackPanel { Orientation = Orientation.Horizontal };
            foreach (var i in items) sp.Children.Add(i);
            return sp;
        }

        public static StackPanel Col(params UIElement[] items)
        {
            var sp = new StackPanel();
            foreach (var i in items) sp.Children.Add(i);
            return sp;
        }

        /// <summary>Icon + text side by side in the foreground colour, vertically centred —
        /// the icon sits ON the text, not above it, so it reads as part of the word.</summary>
        public static StackPanel IconText(string icon, string text, Brush fg, double size = 15, bool bold = true)
            => Row(Icon(icon, fg, size + 3).M(right: 8), T(text, size, bold, fg, false));

        /// <summary>
        /// Replaces the whole margin, so any side not passed becomes 0 rather than keeping its old
        /// value. Returning the element as its own type lets the call chain inside an expression,
        /// as IconText does with the icon.
        /// </summary>
        public static T M<T>(this T el, double left = 0, double top = 0, double right = 0, double bottom = 0)
            where T : FrameworkElement
        {
            el.Margin = new Thickness(left, top, right, bottom);
            return el;
        }

        /// <summary>Material Button: filled or outlined.</summary>
        public static Clickable Button(string text, Action click, bool primary = true, string? icon = null,
                                       double height = 44)
        {
            // Filled buttons show OnPrimary text on Primary, and outlined ones show Primary text
            // on a transparent fill.
            var fg = primary ? Theme.OnPrimary : Theme.Primary;
            UIElement label = icon is null ? T(text, 15, true, fg, false, TextAlignment.Center) : IconText(icon, text, fg);

            var content = new Grid { HorizontalAlignment = HorizontalAlignment.Center,
                                     VerticalAlignment = VerticalAlignment.Center, Children = { label } };

            // The label text doubles as the automation name, so Narrator reads the button's words.
            // Padding is horizontal only, leaving height to MinHeight.
            var btn = new Clickable(content, primary ? Theme.Primary : Brushes.Transparent,
                                    primary ? Theme.B(Theme.Dark ? "#5A93E8" : "#083A7C") : Theme.Hover,
                                    12, new Thickness(18, 0, 18, 0), text)
            { MinHeight = height };

            // Outlined buttons get a one-pixel Theme.Line border so their edges show against the
            // transparent fill.
            if (!primary) { btn.BorderBrush = Theme.Line; btn.BorderThickness = new Thickness(1); }
            btn.Click += click;
            return btn;
        }

        /// <summary>Material Filter Chip.</summary>
        public static Clickable Chip(string text, bool selected, Action click, string? icon = null)
        {
            // A selected chip hovers to the same Primary brush it rests on, so hovering shows no
            // change. An unselected chip goes from ChipBg to Theme.Hover.
            var fg = selected ? Theme.OnPrimary : Theme.Text;
            UIElement label = icon is null ? T(text, 13, true, fg, false) : IconText(icon, text, fg, 13);

            // The right and bottom margins space chips apart when several sit in a wrap panel.
            var chip = new Clickable(label, selected ? Theme.Primary : Theme.ChipBg,
                                     selected ? Theme.Primary : Theme.Hover, 16, new Thickness(14, 7, 14, 7), text)
            {
                BorderBrush = selected ? Theme.Primary : Theme.Line,
                BorderThickness = new Thickness(1),
                Margin = new Thickness(0, 0, 8, 8),
            };
            chip.Click += click;
            return chip;
        }

        /// <summary>Icon-only button.</summary>
        public static Clickable IconButton(string icon, string name, Action click, Brush? fg = null)
        {
            // The name serves as both tooltip and automation name, since an icon has no text to
            // read. Radius 20 on a 40 by 40 box makes it a circle.
            var btn = new Clickable(Icon(icon, fg ?? Theme.Text, 20),
                                    Brushes.Transparent, Theme.Hover, 20, new Thickness(10), name)
            {
                ToolTip = name, Width = 40, Height = 40,
            };
            btn.Click += click;
            return btn;
        }

        public static Border Card(UIElement child, double pad = 16, Brush? bg = null) => new()
        {
            Child = child,
            Background = bg ?? Theme.Card,
            CornerRadius = new CornerRadius(16),
            Padding = new Thickness(pad),
        };

        public static TextBlock Section(string text) =>
            T(text, 13, true, Theme.Text).M(top: 18, bottom: 8);

        public static WrapPanel Wrap(IEnumerable<UIElement> items)
        {
            var wp = new WrapPanel();
            foreach (var i in items) wp.Children.Add(i);
            return wp;
        }

        /// <summary>
        /// The cast selects the IEnumerable overload instead of calling this params overload again.
        /// </summary>
        public static WrapPanel Wrap(params UIElement[] items) => Wrap((IEnumerable<UIElement>)items);

        /// <summary>Material text field, filled. Takes only digits, plus "." or "," when
        /// decimals are allowed; typed and pasted text alike.</summary>
        public static TextBox Number(string text, double width, Action<string> changed, bool decimals = false)
        {
            // MaxLength caps input at 7 characters. Left-to-right flow keeps digits in normal
            // order even in a right-to-left window.
            var tb = new TextBox
            {
                Text = text, Width = width, FontSize = 14,
                Padding = new Thickness(8, 7, 8, 7),
                Background = Theme.Field, Foreground = Theme.Text,
                BorderBrush = Theme.Line, CaretBrush = Theme.Text,
                VerticalContentAlignment = VerticalAlignment.Center,
                MaxLength = 7,
                FlowDirection = FlowDirection.LeftToRight,
            };
            // Marking the event handled drops the whole input if any character is not a digit or,
            // when decimals is true, a dot or comma. With decimals false, "1.5" is rejected as a
            // whole.
            tb.PreviewTextInput += (_, e) =>
            {
                foreach (char c in e.Text)
                    if (!char.IsDigit(c) && !(decimals && (c == '.' || c == ',')))
                    { e.Handled = true; break; }
            };
            // Pasted text does not pass through PreviewTextInput, so the same check runs here and
            // cancels the entire paste. Only string clipboard data is inspected.
            DataObject.AddPastingHandler(tb, (_, e) =>
            {
                if (e.DataObject.GetData(typeof(string)) is string s)
                    foreach (char c in s)
                        if (!char.IsDigit(c) && !(decimals && (c == '.' || c == ',')))
                        { e.CancelCommand(); break; }
            });
            // The raw text reaches the caller on every change, including an empty box or a lone
            // separator. This helper does no parsing or range checking.
            tb.TextChanged += (_, _) => changed(tb.Text);
            return tb;
        }

        /// <summary>Material status pill.</summary>
        public static Border Pill(string icon, string text, Brush bg, Brush fg) => new()
        {
            Child = IconText(icon, text, fg, 13),
            Background = bg,
            CornerRadius = new CornerRadius(16),
            Padding = new Thickness(12, 7, 12, 7),
            Margin = new Thickness(0, 0, 8, 8),
        };

        /// <summary>A panel's vertical scroll.</summary>
        public static ScrollViewer Scroll(UIElement child, double pad = 24) => new()
        {
            Content = new Border { Child = child, Padding = new Thickness(pad, 8, pad, 24) },
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Focusable = false,
        };
    }
}
