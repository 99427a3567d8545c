/*
 * Runs the connection session from the window's side. Once a session is up it opens a transfer
 * channel whose events are sent to the UI thread and shown in the current transfer box, answers
 * folder-listing and pull requests, and uses a timer tick to ping, switch to video and spot a
 * silent peer. EndSession is the shared teardown path, and it may hand off to Reconnect, which
 * calls ConnectTo again after a delay. The fields _session, _xfer, _role and _authed are read
 * throughout as the gate for every action. The window's controls are built in code at the end.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Controls;
using System.Windows.Shapes;
using System.Windows.Interop;
using System.IO;
using System.Threading;
using Microsoft.Win32;

namespace Ixlaren
{
    public partial class MainWindow : Window
    {
        // --- 송수신 ----------------------------------------------------------

        /// <summary>연결된 동안의 송수신.</summary>
        Transfers? _xfer;
        /// <summary>
        /// Last transfer message. ShowConnected appends it as a second line on the host's link
        /// card, and a new channel clears it.
        /// </summary>
        string? _xferNote;
        /// <summary>
        /// HostXfer gets its pause and cancel handlers only once. Those handlers read _xfer when
        /// clicked, so they follow each new channel without being hooked again; hooking again would
        /// run every action twice.
        /// </summary>
        bool _boxHooked;

        /// <summary>연결되면 바로 만든다.</summary>
        void StartTransfers()
        {
            // Disposing the old channel first keeps a single live channel, so stale events fail
            // the _xfer == x checks below.
            _xfer?.Dispose(); _xfer = null;   // 다시 연결이면 채널을 새로 연다
            _xferNote = null;
            var x = new Transfers(_session);
            _xfer = x;
            if (!_boxHooked) { HookBox(HostXfer); _boxHooked = true; }  // 이제 상자가 생겼다

            // Each handler captures x and compares it with _xfer on the UI thread. An event queued
            // by a channel that has since been replaced or disposed, for example after EndSession
            // sets _xfer to null, is dropped.
            x.ClipReceived += t => Dispatcher.BeginInvoke(() => { if (_xfer == x) { _clip.SetText(t); Log.Write($"클립보드 받음 {t.Length}자"); } });
            // Integer division, so a 1500-byte image logs as 1KB and anything under 1024 bytes
            // logs as 0KB.
            x.ImageReceived += png => Dispatcher.BeginInvoke(() => { if (_xfer == x) { _clip.SetImage(png); Log.Write($"클립보드 그림 받음 {png.Length / 1024}KB"); } });
            x.Progress += (outgoing, id, name, done, total, rate, paused, left) =>
                Dispatcher.BeginInvoke(() => { if (_xfer == x) CurrentBox()?.Update(outgoing, id, name, done, total, rate, paused, left); });
            x.ConflictAsked += (id, name, existing, incoming, left) =>
                Dispatcher.BeginInvoke(() =>
                {
                    if (_xfer != x) return;
                    // The dialog is owned by the viewer window when one is open, otherwise by this
                    // window. ShowDialog blocks inside this dispatched callback until the user
                    // picks.
                    var d = new ConflictDialog(_viewer ?? (Window)this, name, existing, incoming, left);
                    d.ShowDialog();
                    // Checked again after the modal dialog because the session may have ended
                    // while the user was choosing; in that case the decision is never sent.
                    if (_xfer == x) x.Decide(id, d.Result, d.ApplyAll);   // 고르는 사이에 채널이 바뀌면 흘린다
                });
            x.FileSent += name => Dispatcher.BeginInvoke(() => { if (_xfer == x) XferNote($"보냄: {name}"); });
            x.FileReceived += (name, path) =>
                Dispatcher.BeginInvoke(() =>
                {
                    if (_xfer != x) return;
                    // Builds the short folder name that appears both in the note and in the
                    // finished row of the box.
                    var place = Transfers.FolderLabel(path);
                    XferNote($"받음: {name} ({place})");
                    CurrentBox()?.Received(name, path, place);  // 끝난 줄을 남긴다
                });
            x.Failed += (name, why) =>
                Dispatcher.BeginInvoke(() =>
                {
                    if (_xfer != x) return;
                    XferNote($"실패: {name} · {why}");
                    CurrentBox()?.Fail(name, why);
                });
        }

        /// <summary>지금 상자 — 보는 사람이면 보기 창의 것.</summary>
        TransferBox? CurrentBox() => _role == Role.Viewer && _viewer != null ? _viewer.Transfer
                                   : _role == Role.Host ? HostXfer : null;

        /// <summary>
        /// The handlers look up _xfer at click time, so clicks with no open channel do nothing.
        /// </summary>
        void HookBox(TransferBox box)
        {
            box.PauseToggled += (outgoing, id, pause) => { if (_xfer is { } x) x.SetPaused(outgoing, id, pause); };
            box.CancelClicked += (outgoing, id) => { if (_xfer is { } x) x.Cancel(outgoing, id); };
            box.CancelAllClicked += id => { if (_xfer is { } x) x.CancelAll(id); };
        }

        /// <summary>상자와 이 줄 둘 다 — 한쪽만 갱신하면 보기·주는 화면에서 연결 줄이 그대로라 돌리는 쪽이 멈춘 듯 보인다.</summary>
        void XferNote(string text)
        {
            // Stores the note first so ShowConnected below can include it in the host's link card.
            _xferNote = text;
            if (_viewer != null) _viewer.SetTransfer(text);
            if (_role == Role.Host) ShowConnected();   // 준 쪽은 주는 화면에 머문다
            // Runs last because ShowConnected sets its own status; this line overwrites that
            // status with the note in the warning colour.
            SetStatus("StWarn", text);
        }

        /// <summary>보낼 파일을 창으로 고른다. <paramref name="start"/>가 있으면 그것으로 시작 — 끌어다 놓은 경우.</summary>
        void AskSend(Window owner, string[]? start)
        {
            // Needs an authenticated session with an open channel. A cancelled or closed dialog
            // (ShowDialog not true) sends nothing.
            if (_xfer == null || !_authed) return;
            var d = new SendDialog(owner, start);
            if (d.ShowDialog() != true) return;
            SendFiles(d.Files, d.Dest);
        }

        /// <summary>고른 목록을 보낸다 — 폴더는 건너뛴다.</summary>
        void SendFiles(string[] files, string dest)
        {
            if (_xfer is not { } xf || !_authed) return;
            var box = CurrentBox();
            // Sets the box's destination label before queueing so new rows show where they are
            // going.
            if (box != null) box.OutgoingDest = Transfers.DestLabel(dest);   // 받는 쪽 표시를 이름으로
            int n = 0;
            foreach (var f in files)
            {
                // A folder or a file that fails to open only adds a note; the loop goes on, and n
                // counts only files that were queued.
                if (Directory.Exists(f)) { XferNote($"폴더는 보낼 수 없습니다: {System.IO.Path.GetFileName(f)}"); continue; }
                try { xf.SendFile(f, dest); n++; }
                catch (Exception ex) { XferNote($"열지 못함: {System.IO.Path.GetFileName(f)} · {ex.Message}"); }
            }
            // Example: three paths, one folder, one that throws and one good file give two notes
            // and then "파일 1개". The summary replaces the earlier notes in the status line.
            if (n > 0) XferNote($"보낼 준비: 파일 {n}개 → 상대 PC의 {Transfers.DestLabel(dest)}");
        }

        /// <summary>상대 PC의 파일을 이쪽으로 받는다 — 보기·주는 쪽 모두.</summary>
        void AskPull(Window owner)
        {
            // Allows at most one pull dialog; _pull also marks that one is open.
            if (_xfer == null || !_authed || _pull != null) return;
            // The session reference is captured so requests and the final pull are sent only to
            // the same connection.
            var sess = _session;               // 고르는 사이에 상대가 끊고 새로 붙지 않았는지
            var d = new PullDialog(owner, (req, path) =>
            {
                var s = _session;
                // Listing requests from the dialog are sent only while the captured session object
                // is still current. After a reconnect they are dropped.
                if (ReferenceEquals(s, sess) && s != null) s.Send($"LS {req} {path}");
            });
            _pull = d;
            bool ok;
            // finally clears _pull even if ShowDialog throws.
            try { ok = d.ShowDialog() == true; }
            finally { _pull = null; }
            if (!ok || !ReferenceEquals(_session, sess) || sess == null) return;   // '닫기'
            var box = CurrentBox();
            if (box != null) box.OutgoingDest = Transfers.DestLabel(d.Dest);   // '상대 PC → 받은 파일'
            // Sends one PULL command per selected file, in the form "PULL dest|file".
            foreach (var f in d.Files) sess.Send($"PULL {d.Dest}|{f}");
            XferNote($"가져오기 요청: 파일 {d.Files.Length}개 → 이 PC의 {Transfers.DestLabel(d.Dest)}");
        }

        /// <summary>주는 PC가 받는 쪽의 폴더 목록을 잘라 보낸다 — 받는 쪽이 이어 붙인다.</summary>
        void HostList(string arg)
        {
            // arg is "req path". For example, "7 C:\Users" gives req "7" and path "C:\Users". With
            // no space the whole arg is req and path is empty.
            var s0 = _session;
            int sp = arg.IndexOf(' ');
            string req = sp < 0 ? arg : arg.Substring(0, sp), path = sp < 0 ? "" : arg.Substring(sp + 1);
            // Builds and sends the listing on a pool thread so the UI stays free; the task is not
            // awaited.
            _ = Task.Run(() =>
            {
                string body;
                // A failure becomes a body starting with "!", so the requester still gets a reply.
                try { body = FolderList.Build(path); } catch (Exception ex) { body = "!" + ex.Message; }   // 못 읽힌 폴더도 줄 하나로
                // Each LSR line carries req, its index and the part count so the receiver can put
                // the parts back together.
                var parts = FolderList.Split(body, 800);
                for (int i = 0; i < parts.Count; i++)
                {
                    // Checked for each part, so a listing stops as soon as the session is replaced
                    // or cleared.
                    if (!ReferenceEquals(_session, s0)) return;
                    s0.Send($"LSR {req} {i} {parts.Count} {parts[i]}");
                    // Pauses 2 ms after every sixteenth part (i = 15, 31, ...).
                    if (i % 16 == 15) Thread.Sleep(2);   // 한꺼번에 쏟지 않는다
                }
            });
        }

        /// <summary>켜 둔 PC가 자기 켜기 정보를 보내왔다. <paramref name="arg"/>는 MAC 목록.</summary>
        void NoteWol(string arg)
        {
            // Only the first space-separated token is used as the MAC list.
            var macs = arg.Split(' ')[0];                // 끝에 밖의 주소를 덧붙여 보낸다 — MAC만 나눈다
            if (!Wol.ValidMacs(macs)) return;
            // 우리가 본 그 사람의 밖 주소 — 받는 쪽이 www에서 답을 부르는 데 쓴다.
            string? pub = _session?.PublicPeerIp;
            var s = DataStore.Load();
            bool touched = false;
            // Finds the wake entry for the current peer code, or creates one; touched records
            // whether anything changed.
            var e = s.Wake.FirstOrDefault(x => x.Code == _peerCode);
            if (e == null) { e = new BookEntry { Code = _peerCode }; s.Wake.Add(e); touched = true; }
            if (e.Mac != macs) { e.Mac = macs; touched = true; }
            if (pub != null && e.WolIp != pub) { e.WolIp = pub; touched = true; }
            // Writes only when something changed and the store exists and is not embedded; the
            // lists are refreshed whenever something changed.
            if (touched && DataStore.Exists && !DataStore.Embedded) DataStore.Save();
            if (touched) { RefreshBook(); if (_account != null) RefreshAccount(); }
            // The logged count is the number of comma-separated entries in the MAC list.
            Log.Write($"켜기 정보 받음 (MAC {macs.Split(',').Length}개" + (pub != null ? " · 밖 주소 있음" : "") + ")");
        }

        /// <summary>주는 PC에서 파일 보내기.</summary>
        void OnHostSendFile(object sender, RoutedEventArgs e) => AskSend(this, null);

        /// <summary>이 PC가 로그인한 계정의 PC 목록에 있는가.</summary>
        bool IsAccountPc(BookEntry r) => _account.Pcs.Any(p => p.Code == r.Code);

        // --- 화면 --------------------------------------------------------------

        void WrongPassword(string body)
        {
            // Clearing the saved code keeps any retry or stop-retry button from reusing the
            // rejected credentials.
            _savedCode = null;
            EndSession("StErr", "암호가 틀렸습니다");
            TxtPass.Text = ""; TxtPass.Focus();
            MessageDialog.Show(this, "암호가 틀렸습니다", body);
        }

        /// <summary>
        /// Does nothing unless a session is authenticated.
        /// </summary>
        void OnTick(object? sender, EventArgs e)
        {
            if (_session == null || !_authed) return;
            if (_role == Role.Host && !Uipi.IsAdmin && Uipi.ForegroundBlocked()) NoteBlocked();   // 포커스가 보안 창

            // 0.9.28 · 준 쪽이 보는 사람이 영상을 쓴다는 것을 보고, 그 연결이 직접으로 섰는지 따라본다.
            // 서고 3초가 지나야 바꾼다 — 중계에 붙인 직후의 0이 찍는 requestFullFrame이 15초간 묶이지 않도록.
            if (_role == Role.Host && _viewerWantsVideo && !_videoBroken && _sender is ScreenSender && !SecureDesk.Active)
            // 보안 화면으로 넘어가 있으면 하지 않는다 — 그 동안엔 벌써 하던 문을 다시 부르지 않는다.
            {
                // DateTime.MaxValue means "not timing". Trace: the first tick with a good path
                // stores now; a later tick three or more seconds on calls SwitchToVideo and resets
                // the clock; a bad path in between resets it.
                if (!VideoPathOk) _directSince = DateTime.MaxValue;                 // 직접이 아니면 시계를 멈춘다
                else if (_directSince == DateTime.MaxValue) _directSince = DateTime.UtcNow;
                else if ((DateTime.UtcNow - _directSince).TotalSeconds >= 3)
                { _directSince = DateTime.MaxValue; SwitchToVideo(); }
            }

            if (_role == Role.Viewer)
            {
                // The viewer sends the current UTC ticks on every tick; it also keeps asking for
                // the screen until one has arrived.
                _session.Send("PING " + DateTime.UtcNow.Ticks.ToString());
                // 화면이 이미 흐르고 있으면 두 번 보내지 않는다.
                if (!_gotScreen && _viewer != null) _session.Send(ViewCommand());
            }
            // If nothing has been heard for DeadSec seconds the session ends. Only a viewer asks
            // for a reconnect.
            if ((DateTime.UtcNow - _lastSeen).TotalSeconds > DeadSec)
                EndSession("StErr", "연결이 끊겼습니다 (8초 동안 응답 없음)", _role == Role.Viewer);   // 돌리는 창은 금방 다시 연다
        }

        /// <summary>중계를 허락받는다 — 로그인 계정이 우선, 이 PC에 등록된 계정은 예비다.</summary>
        async Task<bool> RelayGrantAsync(string room)
        {
            // The logged-in account is asked first. The account registered on this PC is asked
            // only if it differs, so the same account is never asked twice.
            var acct = _account;
            if (acct != null)
            {
                var r = await acct.RelayOkAsync(room);
                Log.Write($"중계 허락 (로그인 계정 {acct.Id}): {r}");
                if (r == "ok") return true;
            }
            try
            {
                if (AcctRegistered)
                {
                    var st = DataStore.Load();
                    // If the stored password cannot be unprotected, pass is null and the fallback
                    // is skipped.
                    var pass = DataStore.Unprotect(st.AcctPass ?? "");
                    if (st.AcctId != null && pass != null && (acct == null || acct.Id != st.AcctId))
                    {
                        var r = await Account.RelayOkAsync(st.AcctId, pass, room);
                        Log.Write($"중계 허락 (이 PC 등록 계정 {st.AcctId}): {r}");
                        if (r == "ok") return true;
                    }
                }
            }
            catch (Exception ex) { Log.Write("중계 허락 오류 " + ex.Message); }
            // Reached when neither account answered "ok".
            return false;
        }

        void OnPathChanged(Session sess, bool relay)
        {
            // Path changes reported by an older session are ignored.
            if (!ReferenceEquals(sess, _session) || _session == null) return;
            Log.Write(relay ? "길 바뀜 → 중계" : $"길 바뀜 → 직접 ({_session.Method})");
            if (_viewer != null)
            {
                _viewer.SetRelay(relay, _session.ViaTunnel);
                _viewer.Toast(relay ? (_session.ViaTunnel ? "직접 길이 막혀 밖으로 돌아가는 길로 이어 갑니다 (조금 느릴 수 있어요)"
                                                            : $"직접 길이 막혀 중계로 이어 갑니다 ({(ViewerWindow.RelayHigh ? "고화질 초당 15장" : "보통 화질")} · 소리 쉼)")
                                    : $"무료 직접 연결로 돌아왔습니다 ({Candidates.Label(_session.Method)})");
            }
            // Refreshes the link card so it shows the new path name.
            if (_authed) ShowConnected();
        }

        // --- 화면을 보여 주는 PC (보는 사람) ---

        /// <summary>보안 화면 신호를 메인 스레드로 넘긴다.</summary>
        void OnSecureDeskSignal(bool on) => Dispatcher.BeginInvoke(() => OnSecureDesk(on));

        void ShowConnected()
        {
            // Any connected view clears the power-down and retrying flags.
            _powerDown = false; _retrying = false;
            if (_session == null) return;
            UpdateSpoiler();
            // Example: an _rtt of 23.6 gives " · 24ms"; an _rtt of 0 adds nothing.
            string path = Candidates.Label(_session.PathName) + (_rtt > 0 ? $" · {Math.Round(_rtt)}ms" : "");
            if (_role == Role.Host)
            {
                ShowLink("StOk", $"{_peerCode} PC가 이 PC에 연결함",
                    $"{(_sender != null ? "화면을 보여 주는 중 · " : "연결됨 · ")}{path}" + (_xferNote != null ? "\n" + _xferNote : ""));
                BtnHostFile.Visibility = Visibility.Visible;   // 주는 화면에서 보낸다
            }
            else ShowLink("StOk", $"{_peerCode} PC에 연결함", $"연결됨 · {path}");
            // Sets the status line from Method: "relay" shows the relay text, and anything else
            // counts as direct.
            SetStatus("StOk", _session.Method == "relay" ? "중계로 연결됨 (무료 · 하루 한도 안에서)" : "직접 연결됨");
        }

        void OnHangup(object sender, RoutedEventArgs e) => EndSession("StIdle", "연결을 끊었습니다");

        /// <summary>
        /// The plain overload never reconnects.
        /// </summary>
        void EndSession(string colorKey, string text) => EndSession(colorKey, text, false);

        void EndSession(string colorKey, string text, bool reconnect)
        {
            Log.Write($"연결 끝: {text}" + (reconnect ? " (다시 연결)" : ""));
            // Read before the role is reset below.
            bool wasViewer = _role == Role.Viewer;   // 이어 붙이기에서도 '보는 창을 지킨다'를 알아볼 수 있게
            // Locks the PC only when it was an authenticated host with auto-lock on and none of
            // the restart, no-lock or system cases apply.
            if (_role == Role.Host && _authed && _autoLock && !_noLock && !_restarting && !_system)
            { Log.Write("끊으면 잠그기 → 이 PC를 잠금"); try { LockWorkStation(); } catch { } }   // 보여 주던 PC를 자리비움에 남기지 않는다
            MouseVanish.Restore();   // 핸드폰 모드였다면 전역 마우스 끄기를 되돌린다 — 채널과 함께 내린다
            // Screen sending, input and the transfer channel are stopped before the UI pieces are
            // cleared.
            if (_sender != null) { _sender.Stop(); _sender = null; }
            lock (_inputLock) { if (_input != null) { InputWorker.Release(_input); _input = null; } }
            if (_xfer != null) { _xfer.Dispose(); _xfer = null; }   // 클립보드 전송 스레드도 내린다
            BtnHostFile.Visibility = Visibility.Collapsed;
            // 화면을 보던 창이면 지운다 — 그대로 두면 '안 보이는데 전송됩니다' (전용 도구 실사용).
            _receiver = null;
            if (_video != null) { _video.Dispose(); _video = null; }
            if (_player != null) { _player.Dispose(); _player = null; }
            if (_audio != null) { _audio.Stop(); _audio = null; }
            if (_viewer != null)
            {
                // The field is cleared before Close so code that runs while the window closes sees
                // no viewer.
                var vw = _viewer; _viewer = null;
                vw.ClosingByCode = true;               // 닫힘을 관찰만 한다 — 이유는 ClosingByCode의 주석
                if (!vw.IsClosingNow) vw.Close();      // 일 중에는 닫지 않는다 — 분리하지 않은 채 닫히면 충돌 보고가 됐다
            }
            if (_session != null)
            {
                // 조작을 도와주는 창 등은 상대의 연결을 건드리지 않고 놓아준다 — 상대는 유지됨으로 보고 자동 재연결한다.
                if (!_noBye) { try { _session.Send("BYE"); } catch { } }
                // The session is disposed whether or not BYE was sent.
                _session.Dispose(); _session = null;
            }
            // Resetting these flags gates OnTick, AskSend, AskPull and the tick's video switch
            // until the next login.
            _role = Role.None; _roleV = Role.None; _authed = false; _authedV = false;
            LinkCard.Visibility = Visibility.Collapsed;
            // Key-exchange state is dropped so the next connection negotiates again.
            _kx?.Dispose(); _kx = null; _nonce = null; _peerPub = null;
            SetStatus(colorKey, text);
            BtnCheck.IsEnabled = !_preparing;
            UpdateButtons();
            UpdateSpoiler();
            // Example: with _retries 2 and _maxRetries 3 it retries; at 3 it stops.
            bool again = reconnect && _savedCode != null && _retries < _maxRetries;
            // 도우미는 다시 붙지 않으면 연결과 함께 끝낸다.
            if (!again && _helper && _helperConnected && !_closed) { _quitting = true; Dispatcher.BeginInvoke(Close); return; }
            // With no retry and the window still open, it either puts the tray icon back or brings
            // the window up again.
            if (!again && !_closed && !_restarting)
            {
                if (_userHidden && !wasViewer) _tray?.Show(TrayText());   // 사용자가 내린 창은 체크로 다시 만든다 — 연결 종료로 보기 창을 지키는 경로는 제외
                else { _tray?.Hide(); RestoreFromTray(); }                // 체크 응답을 기다리며 감추지 않는다 — 메인 창 버튼이 차례로 죽었다
            }
            // Without a retry the stop-retry button is hidden and the view signal is released.
            if (!again) { _retrying = false; BtnStopRetry.Visibility = Visibility.Collapsed; ReleaseViewSignal(); }
            if (again) Reconnect();
            // A pending self-update runs only when no retry follows and no helper, system or
            // restart mode is active.
            if (!again && _selfUpdate != null && !_closed && !_helper && !_system && !_restarting)    // 보기 창·도우미를 묶어 두지 않는다
            {
                var up = _selfUpdate; _selfUpdate = null;
                Dispatcher.BeginInvoke(new Action(async () => await ApplySelfUpdateAsync(up)));      // 진행 창을 여는 대로 내려받는다 (0.9.32.2)
            }
        }

        async void Reconnect()
        {
            // The count goes up before the wait. The wait is longer when the limit has been raised
            // above MaxRetries.
            _retries++;
            _retrying = true;
            SetStatus("StWarn", (_powerDown ? "상대 PC가 켜지기를 기다리는 중 (" : "끊겨서 다시 연결합니다 (") + _retries + "/" + _maxRetries + ")...");
            await Task.Delay(_maxRetries > MaxRetries ? 3000 : 2500);
            // Checked after the delay. OnStopRetry clears _savedCode, so pressing stop during the
            // wait cancels the attempt.
            if (_session == null && !_closed && _savedCode != null) ConnectTo(_savedCode, _savedPass, _savedKid);
        }

        void OnStopRetry(object sender, RoutedEventArgs e)
        {
            Log.Write("다시 연결 멈춤 (사용자)");
            _retrying = false; ReleaseViewSignal();
            // Resets the retry state and puts the limit back to its default.
            _savedCode = null; _waitUntil = DateTime.MinValue; _retries = 0;
            _maxRetries = MaxRetries;                       // 다시 연결로 올려 둔 한도를 되돌린다
            bool down = _powerDown; _powerDown = false;
            // A session still mid-handshake is ended; with no session only the status and buttons
            // change.
            if (_session != null && !_authed) EndSession("StIdle", "다시 연결을 멈췄습니다");
            else if (_session == null) { SetStatus("StIdle", "다시 연결을 멈췄습니다"); UpdateButtons(); }
            // down was read before the flag was cleared, so the power-off hint shows only when the
            // peer was waiting to power on.
            if (down) SetStatus("StIdle", "다시 연결을 멈췄습니다 — 꺼진 PC는 주소록 · 계정 목록에서 오른쪽 클릭 → [켜기]로 켤 수 있습니다");   // 더는 묻지 않게
        }

        // --- 연결 ------------------------------------------------------------

        void ShowLink(string colorKey, string title, string text)
        {
            LinkCard.Visibility = Visibility.Visible;
            LinkTitle.Text = title;
            LinkDot.Fill = Br(colorKey);
            LinkText.Text = AppInfo.KeepWords(text);
        }

        void OnNewPass(object sender, RoutedEventArgs e)
        {
            // Replaces the password shown to peers.
            _myPass = Auth.NewPassword();
            MyPass.Text = _myPass;
            SetStatus("StOk", "새 암호를 만들었습니다");
        }

        void OnClosingWindow(object? sender, System.ComponentModel.CancelEventArgs e)
        {
            // Closing normally hides to the tray and cancels the close. It closes for real only
            // when quitting, restarting, the app is quitting or in helper mode.
            if (!_quitting && !_restarting && !App.Quitting && !_helper)
            {
                e.Cancel = true;
                // 닫기 버튼으로는 감추되 끝내지 않는다.
                _userHidden = true;
                HideToTray();
                // The tray balloon is shown once per run.
                if (!_trayTold) { _trayTold = true; _tray.Balloon("리모는 계속 켜져 있습니다", "알림 영역(시계 옆)의 리모 아이콘을 누르면 다시 열립니다. 끝내려면 아이콘 오른쪽 클릭 → [리모 끝내기]."); }
                return;
            }
            else if (_quitting) return;
            // A live authenticated session asks first; choosing cancel keeps the window open.
            if (_session != null && _authed && !_restarting
                && !MessageDialog.Ask(this, "연결 중입니다", "창을 닫으면 지금 연결이 끊깁니다.", "닫기", "취소"))
                e.Cancel = true;
        }

        void Shutdown()
        {
            // _closed is set first; Reconnect and EndSession check it, so no retry starts during
            // shutdown.
            _closed = true;
            _tick.Stop();
            MouseVanish.Restore();    // 핸드폰 모드에서 끄는 길이 전역이다 — 창이 사라지면 마우스가 멎는다
            if (_audio != null) { _audio.Stop(); _audio = null; }
            if (_player != null) { _player.Dispose(); _player = null; }
            if (_sender != null) { _sender.Stop(); _sender = null; }
            lock (_inputLock) { if (_input != null) { InputWorker.Release(_input); _input = null; } }
            if (_xfer != null) { _xfer.Dispose(); _xfer = null; }
            _clip.Dispose();
            if (_viewer != null)
            {
                var vw = _viewer; _viewer = null;      // 창을 붙잡은 채 닫지 않는다 — 충돌 원인
                vw.ClosingByCode = true;               // 닫힘을 관찰만 한다 — BYE는 아래에서 직접 보낸다
                if (!vw.IsClosingNow) vw.Close();      // 일 중에는 닫지 않는다 — 분리하지 않은 채 닫히면 충돌 보고가 됐다
            }
            if (_session != null)
            {
                // A restart skips BYE.
                if (!_restarting) { try { _session.Send("BYE"); } catch { } }
                _session.Dispose(); _session = null;
            }
            if (_me != null) { _me.Dispose(); _me = null; }
            if (_tray != null) { _tray.Dispose(); _tray = null; }
        }

        void OnListenSingleInstance(object? sender, EventArgs e) => SingleInstance.Listen(this, RestoreFromTray);

        void OnAccountTick(object? sender, EventArgs e) => RefreshAccountQuietly();

        // --- 공용 ------------------------------------------------------------

        TextBlock AddRow(Grid g, string label, string tip)
        {
            // Appends an auto-height row with the label in column 0 and the value in column 1. It
            // returns the value block, which starts as "-", for later SetVal calls.
            int row = g.RowDefinitions.Count;
            g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            var lab = new TextBlock
            {
                Text = label, FontSize = 13, Foreground = Br("Sub"),
                Margin = new Thickness(0, 0, 8, 6), VerticalAlignment = VerticalAlignment.Top, ToolTip = tip
            };
            var val = new TextBlock
            {
                Text = "-", FontSize = 13, FontWeight = FontWeights.SemiBold,
                Foreground = Br("Ink"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 6)
            };
            Grid.SetRow(lab, row); Grid.SetRow(val, row); Grid.SetColumn(val, 1);
            g.Children.Add(lab); g.Children.Add(val);
            return val;
        }

        /// <summary>
        /// FindResource throws when the key is missing, so colour keys must exist in resources.
        /// </summary>
        Brush Br(string key) => (Brush)FindResource(key);

        void SetVal(TextBlock t, string colorKey, string text)
        {
            t.Foreground = Br(colorKey);
            t.Text = AppInfo.KeepWords(text);
        }

        void SetStatus(string colorKey, string text)
        {
            // The stop-retry button's visibility is worked out again on every status change.
            BtnStopRetry.Visibility = _retrying && _savedCode != null && !_authed ? Visibility.Visible : Visibility.Collapsed;
            StatusDot.Fill = Br(colorKey);
            StatusText.Text = text;
        }

        void OnHome(object sender, RoutedEventArgs e) => AppInfo.OpenHomepage();

        async void OnVersionChip(object sender, MouseButtonEventArgs e)
            => await UpdateService.ManualCheckAsync(this, () => _session != null);

        void OnManual(object sender, RoutedEventArgs e) => new ManualDialog { Owner = this }.ShowDialog();

        // --- 화면 짜기 ---------------------------------------------------------

        TextBlock ChipVersion, ChipPc, ChipIp;
        /// <summary>
        /// These controls are created in InitializeComponent, which must run before any handler
        /// above touches them.
        /// </summary>
        Border LinkCard;
        TextBlock LinkTitle;
        Ellipse LinkDot;
        TextBlock LinkText;
        Button BtnHostFile, BtnHangup;
        TransferBox HostXfer;
        Border CardThisPc;
        Button BtnNewPass, BtnCheck, BtnAdmin;
        TextBlock MyCode, MyPass;
        Grid InfoGrid, AcctRow;
        TextBlock AcctInfo;
        Button BtnRegister, BtnAcctShow, BtnAcctOff;
        TextBlock TrustedTitle;
        StackPanel TrustedList;
        Border CardPeer;
        TextBox TxtPeer, TxtPass;
        TextBlock BookTitle;
        Button BtnDedicated, BtnAccount;
        TextBlock BookHint, AcctTitle;
        StackPanel AcctList, BookList;
        TextBlock RecentTitle;
        StackPanel RecentList;
        Button BtnConnect;
        Ellipse StatusDot;
        TextBlock StatusText;
        Button BtnStopRetry;

        /// <summary>
        /// Builds the whole layout in code: a top row, the link card, two side-by-side cards and a
        /// status row. The DockPanel's last child, cards, fills the space left over.
        /// </summary>
        void InitializeComponent()
        {
            // 위 줄: 홈페이지 · 설명서 · 버전 칩
            var btnHome = new Button { Content = "홈페이지", Margin = new Thickness(0, 0, 6, 0) };
            btnHome.Click += OnHome;
            var btnManual = new Button { Content = "설명서", Margin = new Thickness(0, 0, 6, 0) };
            btnManual.Click += OnManual;
            ChipVersion = new TextBlock { Margin = new Thickness(0, 0, 8, 0) };
            ChipPc = new TextBlock { Margin = new Thickness(0, 0, 8, 0) };
            ChipIp = new TextBlock();
            var chip = new Border { Child = Row(ChipVersion, ChipPc, ChipIp), Cursor = Cursors.Hand, Padding = new Thickness(6, 2, 6, 2) };
            chip.MouseLeftButtonUp += OnVersionChip;
            var top = Row(btnHome, btnManual, chip);
            top.Margin = new Thickness(0, 0, 0, 10);

            // 연결 카드
            LinkDot = new Ellipse { Width = 10, Height = 10, Margin = new Thickness(0, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center };
            LinkTitle = new TextBlock { FontSize = 15, FontWeight = FontWeights.SemiBold };
            LinkText = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 6) };
            BtnHostFile = new Button { Content = "파일 보내기", Margin = new Thickness(0, 0, 6, 0), Visibility = Visibility.Collapsed };
            BtnHostFile.Click += OnHostSendFile;
            BtnHangup = new Button { Content = "연결 끊기" };
            BtnHangup.Click += OnHangup;
            HostXfer = new TransferBox { Margin = new Thickness(0, 6, 0, 0) };
            LinkCard = new Border
            {
                Child = Column(Row(LinkDot, LinkTitle), LinkText, Row(BtnHostFile, BtnHangup), HostXfer),
                Padding = new Thickness(12), Margin = new Thickness(0, 0, 0, 10), Visibility = Visibility.Collapsed
            };

            // 이 PC 카드
            BtnNewPass = new Button { Content = "새 암호", Margin = new Thickness(0, 0, 6, 0) };
            BtnNewPass.Click += OnNewPass;
            BtnCheck = new Button { Content = "점검", Margin = new Thickness(0, 0, 6, 0) };
            BtnCheck.Click += OnCheck;
            BtnAdmin = new Button { Content = "관리자로 다시 시작" };
            BtnAdmin.Click += OnRestartAdmin;
            MyCode = new TextBlock { FontSize = 22, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 8, 0, 0) };
            MyPass = new TextBlock { FontSize = 18 };
            InfoGrid = new Grid { Margin = new Thickness(0, 8, 0, 8) };
            InfoGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            InfoGrid.ColumnDefinitions.Add(new ColumnDefinition());
            AcctInfo = new TextBlock { TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center };
            BtnRegister = new Button { Content = "계정 등록", Margin = new Thickness(6, 0, 0, 0) };
            BtnRegister.Click += OnRegister;
            BtnAcctShow = new Button { Content = "계정 보기", Margin = new Thickness(6, 0, 0, 0) };
            BtnAcctShow.Click += OnAcctShow;
            BtnAcctOff = new Button { Content = "등록 해제", Margin = new Thickness(6, 0, 0, 0) };
            BtnAcctOff.Click += OnAcctUnregister;
            AcctRow = new Grid();
            AcctRow.ColumnDefinitions.Add(new ColumnDefinition());
            AcctRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var acctButtons = Row(BtnRegister, BtnAcctShow, BtnAcctOff);
            Grid.SetColumn(acctButtons, 1);
            AcctRow.Children.Add(AcctInfo); AcctRow.Children.Add(acctButtons);
            TrustedTitle = new TextBlock { Text = "주소록으로 이 PC에 연결할 수 있는 PC", FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 8, 0, 4) };
            TrustedList = new StackPanel();
            CardThisPc = new Border
            {
                Child = Column(Row(BtnNewPass, BtnCheck, BtnAdmin), MyCode, MyPass, InfoGrid, AcctRow, TrustedTitle, TrustedList),
                Padding = new Thickness(12), Margin = new Thickness(0, 0, 6, 0)
            };

            // 상대 PC 카드
            TxtPeer = new TextBox { FontSize = 18, Margin = new Thickness(0, 0, 0, 6) };
            TxtPeer.TextChanged += OnInputChanged;
            TxtPeer.PreviewTextInput += OnDigitsOnly;
            TxtPass = new TextBox { FontSize = 18, Margin = new Thickness(0, 0, 0, 6) };
            TxtPass.TextChanged += OnInputChanged;
            TxtPass.PreviewTextInput += OnDigitsOnly;
            BookTitle = new TextBlock { Text = "주소록", FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center };
            BtnDedicated = new Button { Content = "전용 도구", Margin = new Thickness(0, 0, 6, 0) };
            BtnDedicated.Click += OnDedicated;
            BtnAccount = new Button { Content = "계정" };
            BtnAccount.Click += OnAccount;
            BookHint = new TextBlock { Text = "번호 · 암호로 연결한 뒤 화면 창의 [주소록에 저장]을 누르면 여기에 나옵니다.", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 4) };
            AcctTitle = new TextBlock { FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 6, 0, 4) };
            AcctList = new StackPanel();
            BookList = new StackPanel();
            RecentTitle = new TextBlock { Text = "최근 연결", FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 6, 0, 4) };
            RecentList = new StackPanel();
            BtnConnect = new Button { Content = "연결", Margin = new Thickness(0, 10, 0, 0) };
            BtnConnect.Click += OnConnect;
            // 번호 · 암호 입력만 카드에 — 전용 리모는 이것을 감추고 옆의 주소록만 보인다
            CardPeer = new Border { Child = Column(TxtPeer, TxtPass), Padding = new Thickness(12) };
            var bookHead = Row(BookTitle, BtnDedicated, BtnAccount);
            bookHead.Margin = new Thickness(0, 12, 0, 0);
            var peerSide = Column(CardPeer, BtnConnect, bookHead, BookHint, AcctTitle, AcctList, BookList, RecentTitle, RecentList);
            peerSide.Margin = new Thickness(6, 0, 0, 0);

            var cards = new Grid();
            cards.ColumnDefinitions.Add(new ColumnDefinition());
            cards.ColumnDefinitions.Add(new ColumnDefinition());
            Grid.SetColumn(peerSide, 1);
            cards.Children.Add(CardThisPc); cards.Children.Add(peerSide);

            // 아래 줄: 상태
            StatusDot = new Ellipse { Width = 10, Height = 10, Margin = new Thickness(0, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center };
            StatusText = new TextBlock { TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center };
            BtnStopRetry = new Button { Content = "다시 연결 멈추기", Margin = new Thickness(10, 0, 0, 0), Visibility = Visibility.Collapsed };
            BtnStopRetry.Click += OnStopRetry;
            var status = Row(StatusDot, StatusText, BtnStopRetry);
            status.Margin = new Thickness(0, 10, 0, 0);

            var root = new DockPanel { Margin = new Thickness(16) };
            DockPanel.SetDock(top, Dock.Top);
            DockPanel.SetDock(LinkCard, Dock.Top);
            DockPanel.SetDock(status, Dock.Bottom);
            root.Children.Add(top);
            root.Children.Add(LinkCard);
            root.Children.Add(status);
            root.Children.Add(cards);
            Content = root;
        }

        static StackPanel Row(params UIElement[] items) => Stacked(Orientation.Horizontal, items);

        static StackPanel Column(params UIElement[] items) => Stacked(Orientation.Vertical, items);

        /// <summary>
        /// Adds the items in the order given, which is the order they appear on screen.
        /// </summary>
        static StackPanel Stacked(Orientation orientation, UIElement[] items)
        {
            var p = new StackPanel { Orientation = orientation };
            foreach (var i in items) p.Children.Add(i);
            return p;
        }
    }
}
