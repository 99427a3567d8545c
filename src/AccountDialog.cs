/*
 * Runs one modal dialog for three account tasks: logging in, creating an account, or changing the
 * current account's id and password. SetMode sets which fields, labels and texts are shown for the
 * chosen mode. OnSwitch moves between Login and Create. OnOk checks the input, awaits the matching
 * Account call, and on success sets Result and Keep before closing with DialogResult true, so
 * callers read those two properties after a true result.
 */
using System;
using System.Net.Http;
using System.Windows;
using System.Windows.Input;

namespace Ixlaren
{
    public partial class AccountDialog : Window
    {
        /// <summary>
        /// Create and Change both ask for a new password typed twice, while Login asks for one.
        /// </summary>
        public enum Mode { Login, Create, Change }
        private Mode _mode;
        private readonly Account _current;
        /// <summary>
        /// Only Login mode uses this text, and a null value falls back to the built-in login text.
        /// </summary>
        private readonly string _extraBody;
        public Account Result { get; private set; }

        /// <summary>
        /// Change mode needs current, because OnOk calls its ChangeAsync and the id box starts with
        /// its Id.
        /// </summary>
        public AccountDialog(Window owner, Mode mode, Account current, string body)
        {
            InitializeComponent();
            if (owner != null && owner.IsVisible) Owner = owner; else WindowStartupLocation = WindowStartupLocation.CenterScreen;
            _current = current;
            _extraBody = body;
            SetMode(mode);
            // Lets a press anywhere on the window drag it, and ignores any exception DragMove
            // raises.
            MouseLeftButtonDown += (s, e) => { try { DragMove(); } catch { } };
            Loaded += (s, e) => { TxtId.Focus(); TxtId.SelectAll(); };
        }

        private void SetMode(Mode m)
        {
            _mode = m;
            // True for Change as well as Create, so both show the second password box and the
            // warning.
            bool create = m != Mode.Login;
            Pw2Label.Visibility = Pw2Box.Visibility = create ? Visibility.Visible : Visibility.Collapsed;
            WarnText.Visibility = create ? Visibility.Visible : Visibility.Collapsed;
            SwitchLink.Visibility = m == Mode.Change ? Visibility.Collapsed : Visibility.Visible;
            // In Change mode or when DataStore.Embedded is set, the box is hidden, and OnOk then
            // leaves Keep false.
            KeepBox.Visibility = (m != Mode.Change && !DataStore.Embedded) ? Visibility.Visible : Visibility.Collapsed;
            // Hides any error left over from the previous mode.
            ErrText.Visibility = Visibility.Collapsed;
            if (m == Mode.Login)
            {
                TitleText.Text = "내 계정으로 로그인";
                BodyText.Text = AppInfo.KeepWords(_extraBody ?? "로그인하면 계정에 등록한 PC 목록이 나오고, 번호 · 암호 · PIN 없이 연결합니다.");
                BtnOk.Content = "로그인";
                SwitchLink.Text = "계정이 없나요? 계정 만들기 ›";
                PwLabel.Text = "암호";
            }
            else if (m == Mode.Create)
            {
                TitleText.Text = "계정 만들기";
                BodyText.Text = AppInfo.KeepWords("아이디와 암호만 정하면 됩니다 (이메일 없음). 암호는 서버로 보내지 않습니다.");
                WarnText.Text = AppInfo.KeepWords("※ 암호를 잊으면 찾을 방법이 없습니다. 계정에 등록한 PC에서는 Windows 확인 뒤 볼 수 있습니다. 암호는 8자 이상, 길수록 안전합니다.");
                BtnOk.Content = "계정 만들기";
                SwitchLink.Text = "‹ 이미 계정이 있어요 (로그인)";
                PwLabel.Text = "암호 (8자 이상)";
            }
            else
            {
                TitleText.Text = "아이디 · 암호 바꾸기";
                BodyText.Text = AppInfo.KeepWords("새 아이디와 새 암호를 넣으세요. 아이디를 그대로 두려면 지금 아이디를 그대로 두면 됩니다. 계정에 등록한 PC들은 다시 등록하지 않아도 그대로 연결됩니다.");
                WarnText.Text = AppInfo.KeepWords("※ 등록한 PC에 저장된 '보기'용 암호는 그 PC에서 다시 로그인해야 새 암호로 바뀝니다.");
                // Only Change relabels the id field, and it never has to be restored because
                // SwitchLink is hidden in this mode.
                IdLabel.Text = "새 아이디";
                PwLabel.Text = "새 암호 (8자 이상)";
                TxtId.Text = _current != null ? _current.Id : "";
                BtnOk.Content = "바꾸기";
            }
        }
        private void OnSwitch(object sender, MouseButtonEventArgs e)
        {
            // Marking the press handled keeps it from reaching the window's MouseLeftButtonDown
            // handler, which would call DragMove.
            e.Handled = true;
            // Toggles only between Login and Create, since the link cannot be clicked in Change
            // mode.
            SetMode(_mode == Mode.Login ? Mode.Create : Mode.Login);
        }
        private void Error(string text) { ErrText.Text = AppInfo.KeepWords(text); ErrText.Visibility = Visibility.Visible; }

        private async void OnOk(object sender, RoutedEventArgs e)
        {
            string id = Account.Normalize(TxtId.Text);
            string pw = Pw1.Password;
            if (!Account.ValidId(id)) { Error(Account.Explain("badid", 0)); return; }
            if (_mode != Mode.Login)
            {
                // New passwords need at least 8 characters and must match Pw2. Login only rejects
                // an empty password, so a 5-character login password still goes to LoginAsync.
                if (pw.Length < 8) { Error("암호는 8자 이상이어야 합니다."); return; }
                if (pw != Pw2.Password) { Error("두 칸의 암호가 서로 다릅니다."); return; }
            }
            else if (pw.Length == 0) { Error("암호를 넣으세요."); return; }

            // The window is disabled and shows a wait cursor during the await, so OK cannot start
            // a second request. The finally block undoes both, even after an early return on
            // error, which lets the user retry.
            IsEnabled = false;
            Mouse.OverrideCursor = Cursors.Wait;
            try
            {
                if (_mode == Mode.Change)
                {
                    string err = await _current.ChangeAsync(id, pw);
                    if (err != null) { Error(err); return; }
                    Result = _current;
                }
                else
                {
                    // Both calls return a pair: Item1 is the account, or null on failure, and
                    // Item2 is the error text.
                    var r = _mode == Mode.Create ? await Account.CreateAsync(id, pw) : await Account.LoginAsync(id, pw);
                    if (r.Item1 == null) { Error(r.Item2); return; }
                    Result = r.Item1;
                }
                // A hidden box counts as unchecked, even if it was ticked in an earlier mode.
                Keep = KeepBox.Visibility == Visibility.Visible && KeepBox.IsChecked == true;
                DialogResult = true;
            }
            finally
            {
                Mouse.OverrideCursor = null;
                IsEnabled = true;
            }
        }

        /// <summary>이 계정을 이 PC에 기억할지 (상자가 보일 때 체크한 경우만)</summary>
        public bool Keep { get; private set; }

        private void OnCancel(object sender, RoutedEventArgs e) { DialogResult = false; }
    }
}
