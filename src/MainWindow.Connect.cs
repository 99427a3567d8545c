/*
 * Registers this PC with the server for a six-digit code and watches for connection signals, then
 * starts host or viewer sessions and wires the viewer window and video senders. PrepareAsync
 * gathers local network info, registers, and starts PollLoop once. PollLoop keeps the hub open,
 * polls the server over HTTP when needed, and feeds every message id through OnServerMessage.
 * OnServerMessage either forwards tunnel signals to the current session or starts a host session.
 * On the viewer side, OnConnect leads to ConnectTo, then BeginSession and ConnectAsync, then a
 * wait for _authed. Callbacks check a captured session, hub or viewer against the current field,
 * so events from a replaced object are dropped.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using WinForms = System.Windows.Forms;
using WMedia = System.Windows.Media;

namespace Ixlaren
{
    public partial class MainWindow : Window
    {
        // 내 번호를 받고 UDP를 확인하는 것
        async Task PrepareAsync()
        {
            // Re-entry is blocked while a prepare runs, and nothing is re-prepared during a
            // session, because _me is disposed and replaced below and BeginSession built the
            // session from it.
            if (_preparing || _session != null) return;
            _preparing = true;
            BtnCheck.IsEnabled = false;
            // Each of the four value labels shows a pending text until the results below replace
            // it.
            foreach (var v in new[] { _valPublic, _valNat, _valPort, _valServer }) SetVal(v, "Sub", "확인 중...");
            SetStatus("StWarn", "연결 준비 중...");
            Cursor = Cursors.Wait;
            try
            {
                if (_me != null) { _me.Dispose(); _me = null; }
                _me = await LocalInfo.GatherAsync();

                SetVal(_valPublic, _me.Public != null ? "Ink" : "StErr",
                       _me.Public != null ? _me.Public.Address.ToString() : "알 수 없음 (UDP 막힘)");
                // False and null both get the warning style; only the text tells a hard NAT apart
                // from an unknown one.
                SetVal(_valNat, _me.NatEasy == true ? "StOk" : _me.NatEasy == false ? "StWarn" : "StWarn",
                       _me.NatEasy == true ? "쉬움" : _me.NatEasy == false ? "어려움 · 강화 방법으로 시도" : "확인 못 함");
                SetVal(_valPort, _me.PortOk ? "StOk" : "Sub", _me.PortText);
                SetVal(_valServer, _me.ServerOk ? "StOk" : "StErr", _me.ServerOk ? "닿음" : "닿지 않음");

                // Registration is only tried when the server was reached; the current code and key
                // go along, and a null result falls to the failure branch.
                var code = _me.ServerOk ? await Server.RegisterAsync(_myCode, _key, _me.CandsText, FixedOn) : null;
                if (code != null)
                {
                    // A new code means message ids start over, so _lastMsg goes back to 0 and
                    // PollLoop's first-batch rule applies again.
                    if (code != _myCode) _lastMsg = 0;   // 받은 번호가 예전 번호와 다르면 이력 초기화
                    _myCode = code;
                    _lastRegister = DateTime.UtcNow;
                    // The code is shown in two groups of three, e.g. "123456" becomes "123 456".
                    MyCode.Text = code.Substring(0, 3) + " " + code.Substring(3);
                    SetStatus("StOk", "준비 완료");
                    // _pollStarted is never cleared, so only one PollLoop runs even if
                    // PrepareAsync is called again.
                    if (!_pollStarted) { _pollStarted = true; PollLoop(); }
                }
                else
                {
                    MyCode.Text = "------";
                    SetStatus("StErr", "번호를 받지 못했습니다. 인터넷 연결을 확인하고 [다시 준비]를 누르세요.");
                }
            }
            catch (Exception e)
            {
                SetStatus("StErr", "준비하지 못했습니다: " + e.Message);
            }
            finally
            {
                Cursor = null;
                _preparing = false;
                // The check button stays off while a session exists, matching the guard at the
                // top.
                BtnCheck.IsEnabled = _session == null;
                UpdateButtons();
            }
        }

        // ---------- 들어오는 연결 감시 ----------
        async void PollLoop()
        {
            // Runs on the UI context until _closed. Every pass catches all exceptions, so one
            // failed request does not stop the loop.
            while (!_closed)
            {
                try
                {
                    // Skipped while preparing so it does not race PrepareAsync as it replaces _me
                    // and _myCode.
                    if (_myCode != null && !_preparing)
                    {
                        // Re-registers every 10 minutes, with the same code-change handling as
                        // PrepareAsync.
                        if ((DateTime.UtcNow - _lastRegister).TotalMinutes > 10)
                        {
                            var again = await Server.RegisterAsync(_myCode, _key, _me.CandsText, FixedOn);
                            if (again != null) { if (again != _myCode) _lastMsg = 0; _myCode = again; _lastRegister = DateTime.UtcNow; MyCode.Text = again.Substring(0, 3) + " " + again.Substring(3); }
                        }
                        EnsureHub();
                        var hubOn = _hub != null && _hub.Connected;
                        // 허브가 살아 있어도 90초 동안 아무 말이 없으면(소식을 놓쳤을 수 있음) HTTP로 한 번 물어본다
                        bool due = !hubOn || _hubCatchup || (DateTime.UtcNow - _lastRecv).TotalSeconds >= 90;
                        // An HTTP poll happens only when due: the hub is down, the hub just came
                        // back (_hubCatchup), or nothing arrived for 90 s. For example, with the
                        // hub connected and the last receive 100 s ago, it polls once.
                        var list = due ? await Server.RecvAsync(_myCode, _lastMsg) : null;
                        // _lastRecv moves only on a successful HTTP reply, so the 90 s timer
                        // restarts only from polls.
                        if (list != null) _lastRecv = DateTime.UtcNow;
                        // The catch-up flag is cleared only by a poll that succeeded while the hub
                        // was up.
                        if (hubOn && list != null) _hubCatchup = false;
                        if (list != null)
                        {
                            // When _lastMsg is 0, only the last item is handled, but _lastMsg
                            // still advances over all of them. With ids 5, 6, 7, _lastMsg becomes
                            // 7 and only message 7's body is acted on.
                            var first = _lastMsg == 0;
                            for (var i = 0; i < list.Count; i++)
                            {
                                // Ids at or below _lastMsg were already handled, perhaps through
                                // the hub, and are skipped.
                                if (list[i].Key <= _lastMsg) continue;
                                _lastMsg = Math.Max(_lastMsg, list[i].Key);
                                // 처음 확인할 때: 옛 신호는 넘기고 맨 끝 신호만 처리
                                if (first && i != list.Count - 1) continue;
                                if (list[i].Value != null) OnServerMessage(list[i].Value);
                            }
                        }
                    }
                }
                catch { }
                // Polls every 1.5 s with the hub up, every 0.5 s while a session waits for
                // authentication, otherwise every 5 s.
                await Task.Delay(_hub != null && _hub.Connected ? 1500 : (_session != null && !_authed ? 500 : 5000));
            }
        }

        // 서버와의 신호선(한 번에 하나 만들되, 내 번호가 바뀌면 새로 만든다)
        void EnsureHub()
        {
            // No hub without a code and key, or once the window is closing.
            if (_myCode == null || string.IsNullOrEmpty(_key) || _closed) return;
            // The existing hub is kept while it belongs to the current code. A code change
            // disposes it and builds a new one.
            if (_hub != null && _hub.Code == _myCode) return;
            if (_hub != null) { _hub.Dispose(); _hub = null; }
            // Every handler below captures h and checks it against _hub on the UI thread, so
            // events from a replaced hub are ignored.
            var h = new Hub(_myCode, _key);
            _hub = h;
            // 연결이 끊기면 화면에 그린 초록 점을 바로 지운다
            h.StateChanged += on =>
            {
                // Set on the hub's own thread before marshalling; PollLoop reads it on its next
                // pass.
                if (on) _hubCatchup = true; // 새로 연결됐을 수 있으니 다음 점검에서 한 번 전부 훑기
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (!ReferenceEquals(_hub, h)) return;
                    // On disconnect the presence set is emptied so no peer keeps a stale online
                    // dot.
                    if (!on) _live.Clear();
                    RepaintDots();
                }));
            };
            h.MessageReceived += (id, body) => Dispatcher.BeginInvoke(new Action(() =>
            {
                // Uses the same id rule as PollLoop, so a message delivered by both hub and HTTP
                // is handled only once.
                if (!ReferenceEquals(_hub, h) || id <= _lastMsg) return;
                _lastMsg = id;
                OnServerMessage(body);
            }));
            h.PresenceChanged += (code, on) => Dispatcher.BeginInvoke(new Action(() =>
            {
                if (!ReferenceEquals(_hub, h)) return;
                if (on) _live.Add(code); else _live.Remove(code);
                RepaintDots();
            }));
            h.LiveList += list => Dispatcher.BeginInvoke(new Action(() =>
            {
                if (!ReferenceEquals(_hub, h)) return;
                // A full list replaces the presence set instead of merging into it.
                _live = new HashSet<string>(list);
                RepaintDots();
            }));
            h.Start();
            WatchDots();
        }

        // 내 번호로 온 소식 하나를 처리한다(신호선이든 HTTP든 같은 자리를 탄다)
        void OnServerMessage(string body)
        {
                // 터널 신호는 지금 이어진 상대의 것만 세션에 넘긴다
                if (body.StartsWith("tun|"))
                {
                    // "tun|sender|room|payload" is split into at most four parts, so the payload
                    // may itself contain '|'.
                    var tp = body.Split(new[] { '|' }, 4);
                    // _session is read once so the checks and the call use the same session.
                    var sessNow = _session;
                    // Only signals from the current peer, for the room derived from both codes,
                    // reach the session. All others are dropped.
                    if (tp.Length == 4 && sessNow != null && tp[1] == _peerCode && tp[2] == Relay.RoomName(_myCode, tp[1]))
                        sessNow.OnTunnelSignal(tp[3]);
                    return;
                }
                // "connect|peerCode|candidates" is split into three, leaving the candidate text
                // whole.
                var s = body.Split(new[] { '|' }, 3);
                if (s.Length < 3 || s[0] != "connect") return;
                // 준비 중이거나 준비 정보가 없으면 연결 신호를 받지 않음
                if (_preparing || _me == null) return;
                // With a session open, only a reconnect from the same peer to this host is
                // accepted; any other connect is ignored.
                if (_session != null)
                {
                    // 보여지는 쪽으로 이어진 세션에 같은 PC가 다시 연결하면 그 세션을 접고 새 연결을 받는다
                    if (_role != Role.Host || s[1] != _peerCode) return;
                    // _noBye is raised only for this one EndSession call and lowered right after.
                    _noBye = true;
                    EndSession("StWarn", "같은 PC가 다시 연결합니다");
                    _noBye = false;
                }
                // Tunnel support is read from "tun=1" in the candidate text.
                StartHost(s[1], Candidates.Parse(s[2]), s[2].Contains("tun=1"));
        }

        // 보여지는 쪽: 들어온 연결을 받고 암호 확인을 기다림
        private async void StartHost(string peerCode, Dictionary<string, System.Net.IPEndPoint> peer, bool peerTun)
        {
            // The host side answers, so it is not the initiator.
            BeginSession(Role.Host, peerCode, peer, initiator: false);
            // Captured so that, after each await, a replaced or ended session stops this method.
            var sess = _session;
            _session.PeerTunnel = peerTun;

            ShowLink("StWarn", peerCode + " PC가 연결하려고 합니다", "연결 중...");
            var ok = await _session.ConnectAsync(s => SetStatus("StWarn", s));
            // EndSession may have run during the await, so any other session (or none) means this
            // attempt was cancelled.
            if (_session != sess) return;
            if (!ok) { EndSession("StErr", "연결하지 못했습니다 (" + peerCode + ")"); return; }

            // A fresh nonce and key pair for every incoming attempt.
            _nonce = Auth.NewNonce();
            _kx = new KeyExchange();
            ShowLink("StWarn", peerCode + " PC가 연결하려고 합니다", "암호 확인 중... (" + Candidates.Label(_session.Method) + ")");
            var end = DateTime.UtcNow.AddSeconds(15);
            _rejected = false;
            // HI is resent every second for up to about 15 sends. The loop stops on auth, on
            // rejection, when the session is replaced, or after 15 s. It depends on _authed or
            // _rejected changing while it awaits.
            while (_session == sess && !_authed && !_rejected && DateTime.UtcNow < end)
            {
                _session.Send("HI " + _nonce + " " + _kx.PublicKey);
                await Task.Delay(1000);
            }
            // Times out only if the same session is still open and neither outcome arrived.
            if (_session == sess && !_authed && !_rejected)
                EndSession("StErr", "암호 확인이 끝나지 않아 끊었습니다");
        }

        /// <summary>
        /// Rejects any typed text holding a character that is neither a digit nor a space, so
        /// grouped input like "123 456" can still be typed.
        /// </summary>
        private void OnDigitsOnly(object sender, TextCompositionEventArgs e)
        {
            foreach (var c in e.Text)
                if (!char.IsDigit(c) && c != ' ') { e.Handled = true; return; }
        }

        private void OnInputChanged(object sender, TextChangedEventArgs e)
        {
            UpdateButtons();
        }

        private string Digits(TextBox t)
        {
            // Keeps digits only, e.g. "123 456" becomes "123456".
            return new string(t.Text.Where(char.IsDigit).ToArray());
        }

        // 연결 버튼을 누를 수 있는지 다시 정함
        private void UpdateButtons()
        {
            // Guards calls that can arrive before the button exists.
            if (BtnConnect == null) return;
            // Connect needs a 6-digit peer code, a 4-digit password, our own code, no open
            // session, and no prepare in progress.
            BtnConnect.IsEnabled = Digits(TxtPeer).Length == 6 && Digits(TxtPass).Length == 4 && _myCode != null && _session == null && !_preparing;
            BtnNewPass.IsEnabled = true;
        }

        // ---------------------------------------------------------------
        //  연결
        // ---------------------------------------------------------------
        private void OnConnect(object sender, RoutedEventArgs e)
        {
            // A fresh click cancels any wake-up wait and restores the normal retry budget.
            _waitUntil = DateTime.MinValue;
            _retries = 0;        // 새로 누를 때마다 다시 시도 횟수를 새로 센다
            _maxRetries = MaxRetries;
            ConnectTo(Digits(TxtPeer), Digits(TxtPass), null);
        }

        // 보내던 연결이 실패했을 때 대기할 시간이 남아 있으면 다시 보낸다
        private bool KeepWaiting()
        {
            // True only while a saved target exists and the wait window is open. The caller then
            // stops its own error handling because Reconnect took over.
            if (_savedCode == null || DateTime.UtcNow >= _waitUntil || _closed) return false;
            Reconnect();
            return true;
        }

        /// <summary>
        /// Named event in the per-login-session Local namespace, one name per peer code, visible to
        /// other processes.
        /// </summary>
        static string ViewSignalName(string code) { return @"Local\IxlarenView_" + code; }

        // 같은 번호의 보는 창이 이미 있으면 앞으로 가져오고 true (반환하면 같은 대상에 창을 또 열지 않음)
        private bool BringExistingViewer(string code)
        {
            if (string.IsNullOrEmpty(code)) return false;
            // Our own viewer for this peer is simply brought forward.
            if (_session != null && _role == Role.Viewer && _peerCode == code) { ShowOwnViewer(); return true; }
            // 다른 실행의 보는 창이 있는지는 신호 이름을 열어 본다
            if (_viewCode == code) return false;            // 이 창이 그 신호를 잡고 있으면 — 가로채지 않음
            try
            {
                // OpenExisting throws when no process holds the name, and the catch returns false
                // so the caller goes on to connect.
                using (var h = EventWaitHandle.OpenExisting(ViewSignalName(code)))
                {
                    try { AllowSetForegroundWindow(-1); } catch { }   // 깨우는 쪽이 앞으로 띄우므로 권한을 넘김
                    // Setting the event wakes the holder's registered wait, which shows its own
                    // viewer.
                    h.Set();
                }
                Log.Write("이미 " + code + " 보는 창이 있음 → 그 창을 앞으로");
                SetStatus("StOk", "이미 열려 있는 " + code + " 화면 창을 앞으로 가져왔습니다");
                return true;
            }
            catch { return false; }
        }

        // 보는 창이 있으면 앞으로 가져오고, 없으면 이 창을 트레이에서 꺼냄
        private void ShowOwnViewer()
        {
            var v = _viewer;
            if (v != null)
            {
                if (v.WindowState == WindowState.Minimized) v.WindowState = WindowState.Normal;
                // Switching Topmost on and off pushes the window to the front without leaving it
                // on top.
                v.Activate(); v.Topmost = true; v.Topmost = false; v.Focus();
                return;
            }
            RestoreFromTray();
            Activate();
        }

        // 이 번호로 살아 있는 보는 창이 있다고 알릴 신호를 잡는다(이미 잡은 게 있으면 그대로 둠)
        private void HoldViewSignal(string code)
        {
            // Repeated calls for the same code keep the handle already held.
            if (_viewCode == code && _viewSignal != null) return;
            ReleaseViewSignal();
            try
            {
                bool made;
                // AutoReset means each Set wakes the wait once. made is false when another process
                // already owns the name.
                var h = new EventWaitHandle(false, EventResetMode.AutoReset, ViewSignalName(code), out made);
                if (!made) { h.Dispose(); return; }   // 같은 이름이 이미 있음 — 잡지 않음
                _viewSignal = h; _viewCode = code;
                // Infinite timeout and executeOnlyOnce false, so every Set triggers. The callback
                // runs on a pool thread, so it marshals to the dispatcher.
                _viewWait = ThreadPool.RegisterWaitForSingleObject(h, (st, _) =>
                {
                    Dispatcher.BeginInvoke(new Action(ShowOwnViewer));
                }, null, -1, false);
            }
            catch { }
        }

        private void ReleaseViewSignal()
        {
            // The wait is unregistered before the handle is disposed, each step in its own try,
            // and the fields are cleared either way.
            try { var w = _viewWait; if (w != null) w.Unregister(null); } catch { }
            try { var h = _viewSignal; if (h != null) h.Dispose(); } catch { }
            _viewWait = null; _viewSignal = null; _viewCode = null;
        }

        // 상대 PC가 꺼져 있을 때: 켜기 신호를 보낼지 묻고, 보내면 2분 동안 다시 연결해 본다
        private void PeerOff(string code)
        {
            var name = PeerName(code);
            ReleaseViewSignal();
            SetStatus("StErr", name + " PC가 꺼져 있어요 (PC나 리모가 꺼짐)");
            UpdateButtons();
            // 주소록에 맥 코드가 있으면 [켜기]를 물어봄
            var wolTarget = WakeFor(code);
            if (wolTarget == null)
            {
                _savedCode = null;   // 기다리지 않으니 저장해 둔 번호도 비움
                MessageDialog.Show(IsVisible ? this : null, name + " PC가 꺼져 있어요", "그 PC가 꺼져 있거나, 켜져 있어도 리모가 꺼져 있습니다. 그 PC에서 리모를 켜 주세요.\n켜기(Wake-on-LAN)를 쓰려면 리모 1.5.0 이상으로 그 PC에 한 번 연결해 두어야 합니다.");
                return;
            }
            if (!MessageDialog.Ask(IsVisible ? this : null, name + " PC가 꺼져 있어요",
                "그 PC가 꺼져 있거나 리모가 꺼져 있습니다.\n[켜기]를 누르면 켜기 신호(Wake-on-LAN)를 보내고, 켜질 때까지 2분 동안 기다리며 저절로 연결합니다." +
                (string.IsNullOrWhiteSpace(wolTarget.WolAddr) ? "\n(밖에서 켜려면 주소록 오른쪽 클릭 → [밖에서 켜기 주소]를 정해 두세요)" : ""),
                "켜기", "닫기"))
            {
                // Declining also clears _savedCode so later failures report at once.
                _savedCode = null;
                return;
            }
            int n = 0;
            // A send failure is logged with n left at 0, but the wait and reconnects still go
            // ahead.
            try { n = Wol.Send(wolTarget.Mac, string.IsNullOrWhiteSpace(wolTarget.WolAddr) ? null : wolTarget.WolAddr); }
            catch (Exception ex) { Log.Write("켜기 실패: " + ex.Message); }
            Log.Write("켜기 보냄 " + n + "번 → 2분 기다리며 다시 연결");
            // 기다리는 동안 이 번호의 보는 창 신호를 잡아 둠
            HoldViewSignal(code);
            // Allows up to 45 retries inside the two-minute window set below.
            _maxRetries = 45;      // 켜지는 시간이 필요하니 다시 시도 횟수를 늘림
            _retries = 0;
            _waitUntil = DateTime.UtcNow.AddMinutes(2);
            _powerDown = true;
            Reconnect();
        }

        private async void ConnectTo(string code, string pass, string kid)
        {
            // 같은 번호의 보는 창이 이미 있으면 그 창을 앞으로 가져옴
            if (BringExistingViewer(code)) return;
            // 이 번호의 보는 창 신호를 잡아 둠
            HoldViewSignal(code);
            // _savedCode is what KeepWaiting checks; the password and id are kept alongside it for
            // later attempts.
            _savedCode = code;
            _savedPass = pass;
            _connectPass = pass;
            _connectKid = kid;
            _savedKid = kid;

            // Connecting to our own code is refused, though the view signal was already taken
            // above.
            if (code == _myCode) { SetStatus("StErr", "내 번호입니다. 상대 PC의 번호를 넣어 주세요."); return; }

            BtnConnect.IsEnabled = false;
            SetStatus("StWarn", "상대 PC를 찾고 있습니다...");

            // null means the server was not reached; an empty string means the code is unknown.
            // Each failure first lets KeepWaiting keep a wake-up wait going.
            var info = await Server.PeerAsync(code);
            if (info == null) { if (KeepWaiting()) return; SetStatus("StErr", "서버에 닿지 않습니다. 인터넷 연결을 확인하세요."); UpdateButtons(); return; }
            if (info.Length == 0) { if (KeepWaiting()) return; SetStatus("StErr", "없는 번호입니다. 상대 PC에서 리모가 켜져 있는지, 번호가 맞는지 확인하세요."); UpdateButtons(); return; }

            // 상대에게 연결 요청을 보낸다
            var sent = await Server.SendExAsync(code, "connect|" + _myCode + "|" + _me.CandsText);
            if (sent == null) { if (KeepWaiting()) return; SetStatus("StErr", "연결 요청을 보내지 못했습니다. 다시 눌러 주세요."); UpdateButtons(); return; }
            // The peer counts as off only when the hub does not see it live and its last
            // registration is at least OnlineSec old. Age is in seconds; the log shows it divided
            // by 60.
            if (sent.Live == false && sent.Age >= OnlineSec)
            {
                Log.Write("상대가 꺼져 있음 (대기실 없음 · 마지막 등록 " + (sent.Age / 60) + "분 전)");
                if (KeepWaiting()) return;   // 상대가 켜지기를 기다리는 동안에는 오류로 끝내지 않음
                PeerOff(code);
                return;
            }

            // The viewer starts the exchange, using the candidates from the directory reply.
            BeginSession(Role.Viewer, code, Candidates.Parse(info), initiator: true);
            _session.PeerTunnel = info.Contains("tun=1");

            ShowLink("StWarn", code + " PC에 연결", "연결 중...");
            var ok = await _session.ConnectAsync(s => SetStatus("StWarn", s));
            // null here means EndSession ran during the await.
            if (_session == null) return;
            if (!ok)
            {
                // 다시 시도 중이거나 기다릴 시간이 남았으면 오류 창을 띄우지 않음
                var stay = _retries > 0 || DateTime.UtcNow < _waitUntil;
                bool peerNoTunnel = !_session.PeerTunnel;    // 상대가 '밖에서 쓰기' 길을 못 쓰는 예전 버전
                // stay hides the error dialog while retries or a wake-up wait are still running.
                EndSession("StErr", peerNoTunnel ? "연결하지 못했습니다. 상대 PC의 리모를 새 버전으로 바꾸면 밖에서도 이어질 수 있어요." : "연결하지 못했습니다. 잠시 뒤 다시 해 주세요.", stay);
                if (!stay) MessageDialog.Show(IsVisible ? this : null, "연결하지 못했어요", "상대 PC에서 리모가 켜져 있는지 먼저 확인해 주세요.\n\n" + (peerNoTunnel ? "상대 PC의 리모가 예전 버전이라 밖으로 돌아가는 길을 쓸 수 없어요. 상대 PC의 리모를 새 버전으로 바꾼 뒤 다시 해 주세요." : "지금은 밖에서 연결할 수 없어요. 잠시 뒤 다시 해 주세요."));
                return;
            }

            ShowLink("StWarn", code + " PC에 연결", "암호 확인 중... (" + Candidates.Label(_session.Method) + ")");
            // 15초가 지나도 암호를 확인하지 못했으면 끊음
            var end = DateTime.UtcNow.AddSeconds(15);
            while (_session != null && !_authed && DateTime.UtcNow < end) await Task.Delay(300);
            // A silent peer ends the session, but a still-open wake window keeps waiting.
            if (_session != null && !_authed)
                EndSession("StErr", "상대 PC가 응답하지 않습니다", DateTime.UtcNow < _waitUntil);
        }

        /// <summary>
        /// Resets all per-session state and creates the session. Both _role/_roleV and
        /// _authed/_authedV are reset, and the V copies are what the receive thread reads.
        /// </summary>
        private void BeginSession(Role role, string peerCode, Dictionary<string, System.Net.IPEndPoint> peer, bool initiator)
        {
            _role = role;
            _roleV = role;
            _peerCode = peerCode;
            Log.Write("연결 시작 " + role + " 상대 " + peerCode);
            _authed = false;
            _authedV = false;
            _hostKid = null;
            _rtt = 0;
            _lastSeen = DateTime.UtcNow;

            // Both sides derive the same room name from the two codes.
            _session = new Session(_me, _myId, Relay.RoomName(_myCode, peerCode), peer, initiator);
            var sess = _session;   // 이 세션에서 온 것만 처리하도록 잡아 둠
            _session.Received += m =>
            {
                // 보여지는 쪽 — 입력과 PING은 받는 스레드에서 바로 처리
                if (_roleV == Role.Host && _authedV && ReferenceEquals(_session, sess))
                {
                    // For an authenticated host and the current session, input and PING are
                    // handled on the receive thread without going through the UI. Every other
                    // message goes to OnMessage through the dispatcher.
                    if (m.StartsWith("I "))
                    {
                        _lastSeen = DateTime.UtcNow;
                        HostInputRaw(m.Substring(2));
                        return;
                    }
                    if (m.StartsWith("PING "))
                    {
                        _lastSeen = DateTime.UtcNow;
                        // PONG echoes everything after "PING ".
                        sess.Send("PONG " + m.Substring(5));
                        return;
                    }
                }
                Dispatcher.BeginInvoke(new Action(() => OnMessage(m)));
            };
            _session.BinaryReceived += OnBinary;
            var room = Relay.RoomName(_myCode, peerCode);
            _session.RelayGrant = () => RelayGrantAsync(room);
            // This format matches what OnServerMessage parses on the other side:
            // "tun|myCode|room|data".
            _session.Signal = data => Server.SendAsync(peerCode, "tun|" + _myCode + "|" + room + "|" + data);
            // 서버 주소표에서 상대 주소를 다시 찾기
            _session.RefreshPeer = async () => { var d = await Server.PeerAsync(peerCode); return string.IsNullOrEmpty(d) ? null : Candidates.Parse(d); };
            // sess is passed along so the handler can tell which session changed path.
            _session.PathChanged += relay => Dispatcher.BeginInvoke(new Action(() => OnPathChanged(sess, relay)));

            // Viewer and host feature flags start from defaults for every session.
            _gotScreen = false;
            _viewerHz = 60;
            _viewerProbe = false;
            _probeTried = false;
            _probeKbps = -1;
            _relayVideoOk = false;
            _autoLock = false;
            _peerImg = false;
            _noLock = false;
            BtnCheck.IsEnabled = false;
            UpdateButtons();
        }

        /// <summary>
        /// Fields are read once into locals because other threads may replace them during the call.
        /// </summary>
        private void OnBinary(byte[] b)
        {
            // 필드를 한 번씩 읽어 둔 채로 씀
            var sender = _sender;
            var receiver = _receiver;
            var video = _video;
            var player = _player;
            var xf = _xfer;
            // File-transfer packets are checked first, whatever the role.
            if (Transfers.IsMine(b)) { if (xf != null) xf.OnBinary(b); return; }   // 파일 주고받기

            // On the host every other binary packet is an acknowledgement for the sender.
            if (_role == Role.Host && sender != null)
            {
                sender.OnAck(b);
                return;
            }
            if (_role == Role.Viewer && b.Length > 0)
            {
                if (!_gotScreen) _gotScreen = true;
                // On the viewer the first byte picks the handler: 20, 23 and 24 go to video, 30 to
                // audio, 40 to the cursor shape on the UI thread, and anything else to the tile
                // receiver. Any non-empty packet marks the screen as received.
                if (b[0] == 20 || b[0] == 23 || b[0] == 24)   // 동영상
                {
                    if (video != null) video.OnBinary(b);
                }
                else if (b[0] == 30)
                {
                    if (player != null) player.OnBinary(b);
                }
                else if (b[0] == 40)
                {
                    // 상대의 마우스 모양 — 보는 창에 그림
                    Dispatcher.BeginInvoke(new Action(() => { var v = _viewer; if (v != null) v.PutCursorShape(b); }));
                }
                else if (receiver != null) receiver.OnBinary(b);
            }
        }

        // 보는 창을 열고 받는 쪽 처리를 잇는다
        private void OpenViewer()
        {
            // Builds the receiver, window, player and optional video receiver, and only then sends
            // the setup commands.
            _receiver = new ScreenReceiver(_session);
            var v = new ViewerWindow(_peerCode, PeerName(_peerCode), Candidates.Label(_session.Method));
            _viewer = v;
            v.SetRelay(_session.ViaRelay, _session.ViaTunnel);
            // Reads the three fields on every call, so replaced receivers are counted from their
            // own totals.
            v.BytesSource = () => { var a = _receiver; var b = _video; var c = _player; return (a != null ? a.BytesReceived : 0) + (b != null ? b.BytesReceived : 0) + (c != null ? c.BytesReceived : 0); };
            _player = new AudioPlayer();
            v.MuteChanged = m => { var p = _player; if (p != null) p.Muted = m; };
            v.SendInput = (m, flush) => SendInputEvent(m, flush);
            v.QualityChosen = high => { var s = _session;
                if (s != null) s.Send(high ? "QUALITY H" : "QUALITY J"); };
            // 마우스 움직임은 잘게 자주 오므로 2ms의 틈을 두고 합쳐 보냄
            v.SendMoveFast = (dx, dy) => { lock (_moveLock) { _mdx += dx; _mdy += dy; if (_moveClock.ElapsedMilliseconds - _lastMoveSent >= 2) FlushMove(); if (_moveTimer == null) _moveTimer = new Timer(_ => { lock (_moveLock) FlushMove(); }, null, 4, 4); } };
            v.HangupRequested += () => EndSession("StIdle", "연결을 끊었습니다");
            v.MonitorChosen += i => { var s = _session; if (s != null) s.Send("MON " + i); };
            v.FilesChosen += f => SendFiles(f, "D");                     // 보는 쪽의 [파일 보내기] — 보여지는 쪽의 바탕화면으로
            v.SendRequested = () => AskSend(v, null);                    // 보는 쪽의 [보내기]
            HookBox(v.Transfer);  // 주고받는 상황 상자
            // Each decoder callback checks that v is still the viewer before drawing.
            _receiver.SizeChanged += (w, h) =>
                Dispatcher.BeginInvoke(new Action(() => { if (ReferenceEquals(_viewer, v)) v.SetSize(w, h); }));
            _receiver.TileDecoded += (x, y, w, h, px) =>
                Dispatcher.BeginInvoke(new Action(() => { if (ReferenceEquals(_viewer, v)) v.PutTile(x, y, w, h, px); }));
            _receiver.FrameDone += () =>
                Dispatcher.BeginInvoke(new Action(() => { if (ReferenceEquals(_viewer, v)) v.FrameDone(); }));

            if (VideoReceiver.Available)
            {
                var vr = new VideoReceiver(_session);
                _video = vr;
                vr.FrameReady += (w, h, px) =>
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        if (ReferenceEquals(_viewer, v)) { v.SetSize(w, h); v.PutFrame(w, h, px); v.FrameDone(); }
                        // Release runs even when the viewer was replaced, so every frame is handed
                        // back.
                        vr.Release();    // 그림을 다 썼음을 알림
                    }));
                vr.Stats += st =>
                    Dispatcher.BeginInvoke(new Action(() => { if (ReferenceEquals(_viewer, v)) v.SetVideoStats(st); }));
                vr.Failed += why =>
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        // Only the current video receiver can fail over. The field is cleared
                        // first, then the host is told to send JPEG.
                        if (!ReferenceEquals(_video, vr)) return;
                        _video = null;
                        vr.Dispose();   // _video를 비운 뒤에 닫기
                        var s = _session;
                        if (s != null) s.Send("JPEG");
                        if (ReferenceEquals(_viewer, v)) v.SetMode("보통 화질 (" + why + ")");
                    }));
            }
            v.SetHighAvailable(_video != null);   // 없을 때는 관련 항목을 누를 수 없이
            v.AudioChosen = mode => { var s = _session; if (s != null) s.Send("AUDIO " + mode); };
            v.AdminRequested = () => { var s = _session; if (s != null) s.Send("ADMIN"); };
            // "UPDATE" also starts the self-update here, whether or not the session is
            // authenticated.
            v.KeysRequested = k => { var s = _session; if (s != null && _authed) s.Send("KEYS " + k); if (k == "UPDATE") PrepareSelfUpdateAsync(); };
            v.BookRequested = () => SaveToBook(v);
            v.OptionChanged = cmd => { var s = _session; if (s != null && _authed) s.Send(cmd); };   // 보여지는 쪽 설정 — 인증된 뒤에만
            v.PullRequested = () => AskPull(v);
            // Loads the stored book each time a viewer opens to mark whether this peer is saved.
            v.SetBookSaved(DataStore.Load().Book.Any(b => b.Code == _peerCode && b.Kid != null && !b.Stale));   // 저장됨 표시
            v.Show();
            _session.Send("HZ " + Monitors.RefreshHz(Monitors.Get(0)) + " P");
            _session.Send("CAPS IMG LS");
            _session.Send("RELAYHQ " + (ViewerWindow.RelayHigh ? "1" : "0"));
            _session.Send("AUTOLOCK " + (ViewerWindow.AutoLock ? "1" : "0"));
            _session.Send(ViewCommand());           // 마지막 줄: 보여 달라고 알림
            HideToTray();
        }

        // 보여지는 쪽에 보여 달라고 알리는 말 (동영상을 받을 수 있으면 H264)
        private string ViewCommand()
        {
            // H264 is requested only when a video receiver was created.
            if (_video == null) return "VIEW";
            return "VIEW H264";
        }

        private void StartVideo() { StartVideo(0); }

        // 서버 중계로 이어져 있으면 허락된 뒤에만 동영상을 보냄
        private bool VideoPathOk { get { return _session != null && (!_session.ViaServerRelay || _relayVideoOk); } }

        private void StartVideo(int monitor)
        {
            // A new sender takes the monitor, viewer refresh rate and relay permission from
            // current state.
            var vs = new VideoSender(_session); vs.MonitorIndex = monitor; vs.ViewerHz = _viewerHz; vs.AllowRelay = _relayVideoOk;
            // 앞의 송신기가 잰 속도가 있으면 이어 씀
            var old = _sender as VideoSender;
            // A speed measured by the previous video sender carries over. Otherwise one probe is
            // allowed per session; BeginSession resets _probeTried.
            if (old != null && old.ProbeKbps > 0) _probeKbps = old.ProbeKbps;
            if (_probeKbps > 0) vs.StartKbps = _probeKbps;
            else if (_viewerProbe && !_probeTried) { vs.ViewerProbe = true; _probeTried = true; }
            _sender = vs;
            // The mode text reaches the viewer only while vs is still the current sender.
            vs.EncoderChosen += name => { Log.Write("고화질 압축기: " + name); var s = _session; if (s != null && ReferenceEquals(_sender, vs)) s.Send("MODE 고화질 · " + name); };
            // 동영상이 무너지면 JPEG로 되돌아감
            vs.Failed += why => Dispatcher.BeginInvoke(new Action(() =>
            {
                if (!ReferenceEquals(_sender, vs)) return;
                // A relay-connection failure does not mark video as broken; any other reason does.
                if (why != "중계 연결") _videoBroken = true;
                _directSince = DateTime.MaxValue;
                FallbackToJpeg(why);
            }));
            vs.Start();
            // Audio starts once and keeps running across video restarts.
            if (_audio == null) { var au = new AudioSender(_session); au.Mode = _audioMode; _audio = au; au.Start(); }   // 소리도 시작
        }

        // JPEG에서 동영상으로 넘어가기: JPEG 송신기를 멈추고 같은 모니터로 동영상 시작
        private void SwitchToVideo()
        {
            if (_session == null) return;
            var jpeg = _sender;
            // The new video sender uses the old sender's monitor, or 0 when there is none.
            var monitor = jpeg != null ? jpeg.MonitorIndex : 0;
            if (jpeg != null) jpeg.Stop();
            StartVideo(monitor);
        }
    }
}
