/*
 * A WPF control that shows the progress of one file transfer, sending or receiving, and raises
 * pause and cancel events tagged with the direction and id from the latest Update. Update redraws
 * at most once every 200 ms unless the transfer finished or its direction, id or pause state
 * changed. Finished, failed and received states start one shared timer that collapses the control
 * after 4 or 8 seconds. Received also shows an open-folder button that uses the stored path.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace Ixlaren
{
    public partial class TransferBox : UserControl
    {
        /// <summary>
        /// Shared auto-hide timer. Every state method stops it first, so a hide still pending from
        /// an earlier transfer cannot collapse a newer one. Its Tick handler stops it, so it fires
        /// once.
        /// </summary>
        private readonly DispatcherTimer _hide = new DispatcherTimer { Interval = TimeSpan.FromSeconds(4) };
        private DateTime _lastUpdate;
        private bool _outgoing, _paused;
        private uint _id;
        private string _doneFile;

        public string OutgoingDest = "바탕 화면";

        public event Action<bool, uint, bool> PauseToggled;
        public event Action<bool, uint> CancelClicked;
        public event Action<uint> CancelAllClicked;

        public TransferBox()
        {
            InitializeComponent();
            _hide.Tick += (s, e) => { _hide.Stop(); Visibility = Visibility.Collapsed; };
        }

        public void Update(bool outgoing, uint id, string name, long done, long total, double bytesPerSec, bool paused, int left)
        {
            var finished = done >= total;
            var changed = outgoing != _outgoing || id != _id || paused != _paused;
            // Skips the redraw if less than 200 ms has passed, unless the transfer finished or
            // something changed, so the final 100% and any pause flip always show. _lastUpdate
            // starts at DateTime's default, so the first call always draws.
            if (!finished && !changed && (DateTime.UtcNow - _lastUpdate).TotalMilliseconds < 200) return;
            _lastUpdate = DateTime.UtcNow;
            _outgoing = outgoing; _id = id; _paused = paused;
            _hide.Stop();
            // Resets the delay to 4 seconds because Received sets it to 8.
            _hide.Interval = TimeSpan.FromSeconds(4);
            Visibility = Visibility.Visible;
            DoneButtons.Visibility = Visibility.Collapsed;
            Arrow.Data = Geometry.Parse(outgoing
                ? "M 12 12 v 6 M 15 15 l -3 -3 -3 3"
                : "M 12 18 v -6 M 9 15 l 3 3 3 -3");
            // Clamped to 1. A total of 0 counts as complete and also makes finished true. For
            // example, done 512 and total 2048 give 0.25, which shows "25%" and a bar 78.5 wide.
            double frac = total > 0 ? Math.Min(1.0, (double)done / total) : 1;
            if (finished) TitleText.Text = outgoing ? "보내기 끝 · 상대 PC의 " + OutgoingDest : "받기 끝";
            else if (paused) TitleText.Text = "일시정지됨";
            else TitleText.Text = outgoing ? "파일 보내는 중" : "파일 받는 중";
            if (left > 0 && !finished) TitleText.Text += " · 기다리는 파일 " + left + "개";
            TitleText.Foreground = (Brush)FindResource(finished ? "StOk" : paused ? "StWarn" : "Sub");
            PctText.Text = ((int)(frac * 100)) + "%";
            NameText.Text = name;
            // 314 is the full bar width, the same value Received uses.
            Bar.Width = Math.Max(0, 314 * frac);
            Bar.Background = (Brush)FindResource(finished ? "StOk" : paused ? "Faint" : "Ink");
            var detail = Size(done) + " / " + Size(total);
            if (!paused && bytesPerSec > 0) detail += " · " + Size((long)bytesPerSec) + "/s";
            if (!finished && !paused && bytesPerSec > 0)
            {
                // For example, 30 MB left at 1 MB/s is 30 s, shown as "30초 남음". 90 s is over 60,
                // so Ceiling(1.5) gives "2분 남음".
                double sec = (total - done) / bytesPerSec;
                detail += " · " + (sec < 60 ? Math.Ceiling(sec) + "초 남음" : Math.Ceiling(sec / 60) + "분 남음");
            }
            DetailText.Text = detail;
            Buttons.Visibility = finished ? Visibility.Collapsed : Visibility.Visible;
            BtnPause.Content = paused ? "계속" : "일시정지";
            BtnCancelAll.Visibility = outgoing && left > 0 ? Visibility.Visible : Visibility.Collapsed;
            if (finished) _hide.Start();
        }

        public void Fail(string name, string why)
        {
            _hide.Stop();
            Visibility = Visibility.Visible;
            DoneButtons.Visibility = Visibility.Collapsed;
            // The reason text is compared literally. Only "건너뜀" gets the skip title and the Sub
            // brush; any other reason shows as an error.
            TitleText.Text = why == "건너뜀" ? "건너뜀" : "전송 멈춤";
            TitleText.Foreground = (Brush)FindResource(why == "건너뜀" ? "Sub" : "StErr");
            PctText.Text = "";
            NameText.Text = name;
            Bar.Width = 0;
            DetailText.Text = why;
            Buttons.Visibility = Visibility.Collapsed;
            _hide.Start();
        }

        public void Received(string name, string path, string label)
        {
            _hide.Stop();
            Visibility = Visibility.Visible;
            TitleText.Text = "받기 끝 · " + label;
            TitleText.Foreground = (Brush)FindResource("StOk");
            NameText.Text = name;
            PctText.Text = "100%";
            Bar.Width = 314;
            Bar.Background = (Brush)FindResource("StOk");
            Buttons.Visibility = Visibility.Collapsed;
            // Saved for OnOpenFolder, which selects this file in Explorer.
            _doneFile = path;
            DoneButtons.Visibility = Visibility.Visible;
            _hide.Interval = TimeSpan.FromSeconds(8);
            _hide.Start();
        }

        private void OnOpenFolder(object sender, RoutedEventArgs e)
        {
            try
            {
                // _doneFile holds a file path, so it is checked with File.Exists, and explorer
                // selects that file. Failures to launch are swallowed.
                if (_doneFile != null && File.Exists(_doneFile))
                    Process.Start("explorer.exe", "/select,\"" + _doneFile + "\"");
            }
            catch { }
        }

        private void OnClose(object sender, RoutedEventArgs e)
        {
            _hide.Stop();
            Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Uses the direction and id from the last Update. PauseToggled receives the requested new
        /// state, which is the opposite of the current one.
        /// </summary>
        private void OnPause(object sender, RoutedEventArgs e) { PauseToggled?.Invoke(_outgoing, _id, !_paused); }
        private void OnCancel(object sender, RoutedEventArgs e) { CancelClicked?.Invoke(_outgoing, _id); }
        private void OnCancelAll(object sender, RoutedEventArgs e) { CancelAllClicked?.Invoke(_id); }

        /// <summary>
        /// Formats a byte count with binary units. 1536 bytes gives "2KB" because the "0" format
        /// rounds, and 1.5 MiB gives "1.5MB". The decimal separator follows the current culture.
        /// </summary>
        private static string Size(long b)
        {
            if (b >= 1024L * 1024 * 1024) return (b / 1073741824.0).ToString("0.0") + "GB";
            if (b >= 1024L * 1024) return (b / 1048576.0).ToString("0.0") + "MB";
            if (b >= 1024) return (b / 1024.0).ToString("0") + "KB";
            return b + "B";
        }
    }
}
