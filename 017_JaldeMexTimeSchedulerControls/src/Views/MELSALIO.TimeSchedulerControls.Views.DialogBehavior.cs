/*
 * Waits for a DialogMessage sent on the default MVVM Light messenger under the token in
 * Identifier. It then shows a modal error box with fixed resource texts, owned by a hidden window,
 * and hands the clicked result to the message's Callback. The message's own text is not used.
 */
using System.Windows;
using System.Windows.Interactivity;
using GalaSoft.MvvmLight.Messaging;

namespace JaldeMex.TimeSchedulerControls.Views
{
    public class DialogBehavior : Behavior<FrameworkElement>
    {
        private IMessenger _messenger = Messenger.Default;
        /// <summary>
        /// A 1x1 transparent, borderless window at 0,0 that stays out of the taskbar. It gives the
        /// message box an owner without showing anything visible.
        /// </summary>
        private Window _owner = new System.Windows.Window()
        {
            AllowsTransparency = true,
            Background = System.Windows.Media.Brushes.Transparent,
            WindowStyle = System.Windows.WindowStyle.None,
            Top = 0,
            Left = 0,
            Width = 1,
            Height = 1,
            ShowInTaskbar = false,
            Visibility = System.Windows.Visibility.Hidden
        };

        protected override void OnAttached()
        {
            base.OnAttached();
            // The token is read once at attach, so Identifier must be set before the behavior is
            // attached.
            _messenger.Register<GalaSoft.MvvmLight.Messaging.DialogMessage>(this, this.Identifier, this.ShowInvalidTimeMessageBox);
        }

        protected override void OnDetaching()
        {
            base.OnDetaching();
            _messenger.Unregister<GalaSoft.MvvmLight.Messaging.DialogMessage>(this, this.ShowInvalidTimeMessageBox);
            // A closed WPF Window cannot be shown again, so this instance cannot be reused after
            // detaching.
            _owner.Close();
        }

        public string Identifier { get; set; }
        private void ShowInvalidTimeMessageBox(GalaSoft.MvvmLight.Messaging.DialogMessage dm)
        {
            // The owner is shown only for as long as the box is open and hidden again afterwards.
            _owner.Show();
            var result = MessageBox.Show(_owner, Properties.Resources.InvalidTime, Properties.Resources.Error,
                                          MessageBoxButton.OK,
                                          MessageBoxImage.Error);
            _owner.Hide();
            // The sender must supply a Callback, because it is invoked without a null check.
            dm.Callback(result);
        }
    }
}
