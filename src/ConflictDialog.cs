/*
 * Asks how to handle one file whose name already exists in the other PC's download folder. Each of
 * the three buttons stores its choice in Result and closes the window with true. ApplyAll tells
 * the caller whether to reuse that choice for the remaining files. Result starts as Skip, so
 * closing the window any other way leaves Skip.
 */
using System.Windows;
using System.Windows.Controls;

namespace Ixlaren
{
    // =========================================================
    // 같은 이름의 파일이 이미 있을 때 고르는 작은 창
    // =========================================================
    public partial class ConflictDialog : Window
    {
        public bool ApplyAll => ChkAll.IsChecked == true;
        public Transfers.Choice Result = Transfers.Choice.Skip;

        public ConflictDialog(Window owner, string name, long existing, long incoming, int left)
        {
            InitializeComponent();
            if (owner != null && owner.IsVisible) Owner = owner;
            else WindowStartupLocation = WindowStartupLocation.CenterScreen;
            BodyText.Text = AppInfo.KeepWords("상대 PC의 다운로드 폴더에 '" + name + "'이(가) 이미 있습니다.\n있는 파일 " + Size(existing) + " · 보낼 파일 " + Size(incoming));
            // The "apply to all" box is made visible only when other files are still waiting.
            if (left > 0)
            {
                ChkAll.Visibility = Visibility.Visible;
                ChkAll.Content = "남은 파일 " + left + "개도 같은 방법으로";
            }
            MouseLeftButtonDown += (s, e) => { try { DragMove(); } catch { } };
        }

        private void OnSkip(object sender, RoutedEventArgs e) { Result = Transfers.Choice.Skip; DialogResult = true; }
        private void OnOverwrite(object sender, RoutedEventArgs e) { Result = Transfers.Choice.Overwrite; DialogResult = true; }
        private void OnRename(object sender, RoutedEventArgs e) { Result = Transfers.Choice.Rename; DialogResult = true; }

        /// <summary>
        /// Uses the largest unit the size reaches. For example, 3,145,728 bytes gives "3.0MB" and
        /// 500 gives "500B". The output uses the current culture's decimal mark.
        /// </summary>
        private static string Size(long b)
        {
            if (b >= 1L << 30) return (b / 1073741824.0).ToString("0.0") + "GB";
            if (b >= 1L << 20) return (b / 1048576.0).ToString("0.0") + "MB";
            if (b >= 1L << 10) return (b / 1024.0).ToString("0") + "KB";
            return b + "B";
        }
    }
}
