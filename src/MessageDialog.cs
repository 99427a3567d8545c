/*
 * A single window shows either a plain notice with one close button or a two-button question. The
 * static Show and Ask methods build the window, run it modally and discard it. Ask turns the modal
 * result into a plain bool.
 */
using System.Windows;
using System.Windows.Controls;

namespace Ixlaren
{
    // 알림과 예/아니오 확인을 같은 모양의 창으로 보여 줍니다.
    public partial class MessageDialog : Window
    {
        /// <summary>
        /// When owner is null or not yet visible, the window is centred on the screen instead of
        /// being parented to it.
        /// </summary>
        private MessageDialog(Window owner, string title, string body, string primary, string secondary)
        {
            InitializeComponent();

            if (owner != null && owner.IsVisible)
            {
                Owner = owner;
            }
            else
            {
                WindowStartupLocation = WindowStartupLocation.CenterScreen;
            }

            TitleText.Text = title;
            BodyText.Text = AppInfo.KeepWords(body);
            BtnPrimary.Content = primary;

            // With no second button, its column and the gap are set to zero width so the primary
            // button takes the whole row. The primary button is also made the cancel button, so
            // Esc closes the notice.
            if (secondary == null)
            {
                BtnSecondary.Visibility = Visibility.Collapsed;
                ColSecondary.Width = new GridLength(0);
                ColGap.Width = new GridLength(0);
                BtnPrimary.IsCancel = true;
            }
            else
            {
                BtnSecondary.Content = secondary;
            }

            // DragMove can throw when the button is no longer down, and the empty catch keeps that
            // from escaping the click.
            MouseLeftButtonDown += (s, e) => { try { DragMove(); } catch { } };
        }

        // 알려 주기만 하는 창
        public static void Show(Window owner, string title, string body)
        {
            new MessageDialog(owner, title, body, "닫기", null).ShowDialog();
        }

        // 예/아니오. true는 "예".
        public static bool Ask(Window owner, string title, string body, string primary, string secondary)
        {
            // Closing the window any other way gives false or null, so only the primary button
            // yields true.
            return new MessageDialog(owner, title, body, primary, secondary).ShowDialog() == true;
        }

        private void OnPrimary(object sender, RoutedEventArgs e) { DialogResult = true; }
        private void OnSecondary(object sender, RoutedEventArgs e) { DialogResult = false; }
    }
}
