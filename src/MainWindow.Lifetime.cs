/*
 * Handles the main window's lifetime events. On load, it sets up a start in the tray, forwards
 * clipboard copies to an authenticated peer, and prepares and starts the helper. It then takes one
 * of three paths: helper mode just waits, system mode watches for a quit, and a normal run
 * auto-logs in and checks for updates. Windows session endings warn a viewing peer, a wake from
 * sleep drops the hub connection, and account PC names can be renamed or removed through _account.
 */
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Net.NetworkInformation;
using System.Net.Security;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Runtime.Serialization.Json;
using System.Diagnostics.Eventing.Reader;
using WinWindow = System.Windows.Window;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using Microsoft.Win32;

namespace Ixlaren
{
    // =========================================================
    // 메인 창 (보는 쪽이자 주는 쪽)
    // =========================================================
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Only Host counts when deciding whether to warn a viewer that Windows is ending.
        /// </summary>
        private enum Role { None, Host, Viewer }

        private async void Window_Loaded(object s, RoutedEventArgs e)
        {
            // The window stays hidden in the tray. The state set below only affects how it appears
            // when it is shown later.
            if (_startTray)
            {
                _userHidden = true;
                HideToTray();
                // 나중에 창을 띄우면 보통 크기로, 작업 표시줄에도 보이게 뜬다
                WindowState = WindowState.Normal;
                ShowInTaskbar = true;
                ShowActivated = true;
            }

            _clip.Attach(this);                 // 준비를 기다리기 전에 붙인다
            // 인증된 연결에만 클립보드를 보낸다 (그림은 상대가 받을 수 있을 때만)
            _clip.TextCopied += t => { var x = _xfer; if (x != null && _authed) { x.SendClip(t); Log.Write("클립보드 보냄 " + t.Length + "자"); } };
            _clip.ImageCopied += png => { var x = _xfer; if (x != null && _authed && _peerImg) { x.SendImage(png); Log.Write("클립보드 그림 보냄 " + (png.Length / 1024) + "KB"); } };
            await PrepareAsync();
            StartHelper();
            // Auto-login runs only in a normal run, after PrepareAsync and StartHelper have
            // finished.
            if (!_helper && !_system) await AutoLoginAsync();  // 저장한 계정으로 자동 로그인
            if (_helper) return; // 자동 시작 에이전트 — 창 없이 연결만 기다린다

            if (_system)
            {
                WatchSystemQuit();
                return; // 보안 에이전트는 업데이트를 확인하지 않는다
            }

            // 설치판이면 서비스가 돌고 있는지 확인한다
            if (AppInfo.IsInstalled) Task.Run(() => IxlarenService.EnsureRunning());

            // 막 업데이트했으면 알리고, 아니면 업데이트를 확인한다
            if (App.JustUpdated) UpdateService.AfterUpdate(this);
            else await UpdateService.AutoCheckAsync(IsVisible ? this : null, () => _session != null);
        }

        /// <summary>
        /// For shutdown or restart, SayBye runs first, but not for a logoff. Then, only for an
        /// authenticated Host session, a notice is sent three times, 150 ms apart, inside the
        /// handler. Logoff sends RESTART, a requested reboot sends REBOOTING, and anything else
        /// sends POWERDOWN. Send failures are ignored, and the log line is still written.
        /// </summary>
        private void OnSessionEnding(object s, SessionEndingCancelEventArgs e)
        {
            var session = _session;
            bool logoff = e.ReasonSessionEnding == ReasonSessionEnding.Logoff;
            Log.Write("Windows " + (logoff ? "로그아웃" : "끄기 · 다시 시작") + " — 연결 " + (session != null && _authed && _role == Role.Host));
            if (!logoff) SayBye();
            if (session == null || !_authed || _role != Role.Host) return;

            // 보는 쪽이 놓치지 않게 세 번 알린다
            string msg = logoff ? "RESTART" : _rebootAsked ? "REBOOTING" : "POWERDOWN";
            try
            {
                for (int i = 0; i < 3; i++)
                {
                    if (i > 0) Thread.Sleep(150);
                    session.Send(msg);
                }
            }
            catch { }
            Log.Write("보는 쪽에 " + msg + " 보냄");
        }

        private void OnPowerModeChanged(object s, PowerModeChangedEventArgs e)
        {
            if (e.Mode != PowerModes.Resume) return;
            // The reset runs on the window's dispatcher. _hub is set to null before it is
            // disposed, so other code cannot pick up a disposed hub, and the list of live entries
            // is cleared too.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                Log.Write("절전에서 깨어남 → 대기실 다시");
                var hub = _hub;
                _hub = null;
                hub?.Dispose();
                _live.Clear();
            }));
        }

        private void OnQuit(object s, EventArgs e)
        {
            Shutdown();
        }

        private async void RenameAccountPc(AccountPc pc)
        {
            // AskText returns null on cancel. The rename goes through AddPcAsync with the existing
            // code.
            string name = AskText("이름 바꾸기", "계정 PC 목록과 화면 창 왼쪽 위에 보일 이름입니다. 이 계정으로 로그인한 모든 PC에 같이 바뀝니다.", pc.Name, "바꾸기");
            if (name == null) return;
            string err = await _account.AddPcAsync(pc.Code, name);
            if (err != null) MessageDialog.Show(this, "바꾸지 못했습니다", err);
            // The list is refreshed even after an error. An open viewer for this same PC then gets
            // its displayed name updated.
            RefreshAccount();
            if (_viewer != null && _peerCode == pc.Code)
                _viewer.SetPeerName(PeerName(pc.Code), pc.Code);
        }

        private async void RemoveAccountPc(AccountPc pc)
        {
            if (!MessageDialog.Ask(this, "목록에서 뺄까요?", pc.Name + "\n그 PC에도 계정 열쇠가 남아 있으니, 완전히 막으려면 그 PC의 리모에서 [등록 풀기]를 누르세요.", "빼기", "취소"))
                return;
            // The PC leaves the list only after the user confirms, and the list is refreshed
            // whether or not the removal succeeded.
            string err = await _account.RemovePcAsync(pc.Code);
            if (err != null) MessageDialog.Show(this, "빼지 못했습니다", err);
            RefreshAccount();
        }
    }
}
