/*
 * A modal window takes a six-digit PIN, with an optional name field and an optional second box for
 * confirming the PIN. The caller reads Pin and EntryName after ShowDialog returns true. Digits are
 * filtered while typing, and OnOk checks again before it accepts the entry.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Ixlaren
{
    // 숫자 6자리 PIN을 입력받는 창.
    public partial class PinDialog : Window
    {
        private readonly bool _confirm;

        /// <summary>
        /// This returns only the first box, and OnOk has already matched it against the second when
        /// confirmation is on.
        /// </summary>
        public string Pin { get { return Pin1.Password; } }
        public string EntryName { get { return TxtName.Text.Trim(); } }

        // name이 있으면 이름 칸도 보이고, confirm이 참이면 PIN을 두 번 입력합니다.
        public PinDialog(Window owner, string title, string body, string ok, string name, bool confirm)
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
            BtnOk.Content = ok;
            _confirm = confirm;

            // An empty string still shows the name field, just blank; only null hides it.
            if (name != null)
            {
                NameLabel.Visibility = TxtName.Visibility = Visibility.Visible;
                TxtName.Text = name;
            }

            if (confirm)
            {
                Pin2Label.Visibility = Pin2Box.Visibility = Visibility.Visible;
            }

            MouseLeftButtonDown += (s, e) => { try { DragMove(); } catch { } };
            // Focus is set in Loaded, once the window is up. The name is pre-selected so typing
            // replaces it.
            Loaded += delegate
            {
                if (name != null)
                {
                    TxtName.Focus();
                    TxtName.SelectAll();
                }
                else
                {
                    Pin1.Focus();
                }
            };
        }

        /// <summary>
        /// This rejects any typed composition that has a non-digit; "12a" is blocked as a whole.
        /// </summary>
        private void OnDigits(object sender, TextCompositionEventArgs e)
        {
            e.Handled = !e.Text.All(char.IsDigit);
        }

        private void OnOk(object sender, RoutedEventArgs e)
        {
            // This rechecks length and digits, since text that did not come through OnDigits could
            // still hold other characters. For example, "12345" fails on length.
            if (Pin1.Password.Length != 6 || !Pin1.Password.All(char.IsDigit))
            {
                MessageDialog.Show(this, "PIN을 확인하세요", "PIN은 숫자 6자리입니다.");
                return;
            }

            // With confirm off, the second box is ignored entirely.
            if (_confirm && Pin1.Password != Pin2.Password)
            {
                MessageDialog.Show(this, "PIN이 서로 다릅니다", "두 칸에 같은 PIN을 넣어 주세요.");
                return;
            }

            DialogResult = true;
        }

        private void OnCancel(object sender, RoutedEventArgs e) { DialogResult = false; }
    }
}
