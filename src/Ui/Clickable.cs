/*
 * Turns a Border into a focusable surface. Hovering swaps between two brushes, and a left-button
 * release or Enter/Space raises Click. Disabling dims the control to 40% opacity and blocks all of
 * these. A custom automation peer reports it as a Button with the Invoke pattern, so screen-reader
 * activation passes through the same enabled check.
 */
using System;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace PhotoSizer.Ui
{
    // A rounded, content-sized surface with a hover fill.
    // Still a real Button for Narrator (name + Invoke pattern) and keyboard (Enter/Space).
    public class Clickable : Border
    {
        public event Action? Click;

        readonly Brush _normal;
        readonly Brush _hover;

        public Clickable(UIElement child, Brush normal, Brush hover, double radius, Thickness padding,
                         string? name = null)
        {
            Child = child;
            _normal = normal;
            _hover = hover;
            Background = normal;
            CornerRadius = new CornerRadius(radius);
            Padding = padding;
            Cursor = Cursors.Hand;
            Focusable = true;
            SnapsToDevicePixels = true;
            if (name is not null) AutomationProperties.SetName(this, name);

            // The hover fill applies only while enabled, but MouseLeave restores the normal brush
            // unconditionally, so a control disabled mid-hover does not stay highlighted.
            MouseEnter += (_, _) => { if (IsEnabled) Background = _hover; };
            MouseLeave += (_, _) => Background = _normal;
            // Click fires on release rather than press, and the event is marked handled so
            // enclosing elements do not also react to it.
            MouseLeftButtonUp += (_, e) => { if (!IsEnabled) return; e.Handled = true; Click?.Invoke(); };
            KeyDown += (_, e) =>
            {
                if (!IsEnabled) return;
                if (e.Key is Key.Enter or Key.Space) { e.Handled = true; Click?.Invoke(); }
            };
            IsEnabledChanged += (_, _) => Opacity = IsEnabled ? 1.0 : 0.4;
        }

        protected override AutomationPeer OnCreateAutomationPeer() => new ClickablePeer(this);

        internal void Invoke() { if (IsEnabled) Click?.Invoke(); }
    }

    internal sealed class ClickablePeer : FrameworkElementAutomationPeer, IInvokeProvider
    {
        public ClickablePeer(Clickable owner) : base(owner) { }

        protected override AutomationControlType GetAutomationControlTypeCore() => AutomationControlType.Button;
        protected override bool IsControlElementCore() => true;
        protected override bool IsContentElementCore() => true;

        public override object? GetPattern(PatternInterface pattern) =>
            pattern == PatternInterface.Invoke ? this : base.GetPattern(pattern);

        /// <summary>
        /// The call is queued on the owner's dispatcher instead of running inside the automation
        /// request. It goes through Clickable.Invoke, so a disabled control ignores it.
        /// </summary>
        public void Invoke() => Owner.Dispatcher.BeginInvoke(new Action(() => ((Clickable)Owner).Invoke()));
    }
}
