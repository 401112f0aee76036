/*
 * Lets the person confirm or choose the Azure subscription in a modal box owned by the main
 * window. Choose moves the work onto the UI thread, and Ask builds and shows the box, returning
 * the chosen subscription's ID. Ask returns an empty string when the box is closed or cancelled.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using EvleDor.Core.Ai.Setup;
using EvleDor.Core.Infra;

namespace Solrivel.Desktop
{
    /// <summary>
    /// Asks, over the app's window, which subscription the Azure engine is set up in: one
    /// subscription is confirmed, several are chosen from. Closing the box cancels.
    /// </summary>
    internal sealed class SubscriptionChooser : ISubscriptionChooser
    {
        /// <summary>
        /// The returned task completes with Ask's answer once the box closes. Passing ct hands the
        /// dispatcher the token for the queued operation.
        /// </summary>
        public Task<string> Choose(IReadOnlyList<ArmSubscription> subscriptions, string rememberedId, CancellationToken ct)
        {
            // The provisioning runs off the UI thread; the box is shown on it.
            return Application.Current.Dispatcher.InvokeAsync(() => Ask(subscriptions, rememberedId),
                System.Windows.Threading.DispatcherPriority.Normal, ct).Task;
        }

        private static string Ask(IReadOnlyList<ArmSubscription> subscriptions, string rememberedId)
        {
            // One subscription is confirmed by name in the text. Several get a list to pick from.
            bool one = subscriptions.Count == 1;
            var box = new Window
            {
                Title = Brand.Name, Owner = Application.Current.MainWindow,
                WindowStartupLocation = WindowStartupLocation.CenterOwner, FlowDirection = FlowDirection.RightToLeft,
                SizeToContent = SizeToContent.WidthAndHeight, ResizeMode = ResizeMode.NoResize, ShowInTaskbar = false,
            };
            var list = new ListBox { Margin = new Thickness(0, 12, 0, 0), MaxHeight = 240 };
            foreach (ArmSubscription s in subscriptions) list.Items.Add(SubscriptionChoice.Label(s));
            // FindIndex returns -1 when rememberedId matches nothing, null included, so Math.Max
            // falls back to the first entry. Example: a remembered ID in third place selects index
            // 2, and an unknown one selects 0.
            int remembered = subscriptions.ToList().FindIndex(
                s => string.Equals(s.SubscriptionId, rememberedId, StringComparison.OrdinalIgnoreCase));
            list.SelectedIndex = Math.Max(0, remembered);

            var go = new Button { Content = L.T(SubscriptionChoice.GoKey), IsDefault = true, Padding = new Thickness(16, 4, 16, 4) };
            var cancel = new Button { Content = L.T(SubscriptionChoice.CancelKey), IsCancel = true, Padding = new Thickness(16, 4, 16, 4), Margin = new Thickness(8, 0, 0, 0) };
            // Setting DialogResult closes the modal box with true. The cancel button, marked
            // IsCancel, closes it with false, as Escape does.
            go.Click += (_, __) => box.DialogResult = true;
            var buttons = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 16, 0, 0) };
            buttons.Children.Add(go);
            buttons.Children.Add(cancel);

            var body = new StackPanel { Margin = new Thickness(20), MaxWidth = 460 };
            body.Children.Add(new TextBlock { Text = L.T(SubscriptionChoice.TitleKey), FontWeight = FontWeights.SemiBold, FontSize = 15, TextWrapping = TextWrapping.Wrap });
            body.Children.Add(new TextBlock
            {
                Text = one ? L.T(SubscriptionChoice.ConfirmOneKey).Replace("{0}", SubscriptionChoice.Label(subscriptions[0]))
                           : L.T(SubscriptionChoice.PickManyKey),
                TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0),
            });
            // A single subscription is named in the text; the list is only for a choice.
            if (!one) body.Children.Add(list);
            body.Children.Add(buttons);
            box.Content = body;

            // With one subscription the list is never shown, but its selection is still 0, so
            // confirming returns that subscription. A cleared selection (-1) is treated like a
            // cancel.
            if (box.ShowDialog() != true || list.SelectedIndex < 0) return "";
            return subscriptions[list.SelectedIndex].SubscriptionId;
        }
    }
}
