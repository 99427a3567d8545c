using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace Ixlaren
{
    public partial class MainWindow : Window
    {
        /// <summary>보안 화면(관리자 확인 창 · 잠금 화면)에 들어가거나 나올 때 보내는 방식을 맞춥니다</summary>
        private void OnSecureDesk(bool secure)
        {
            Log.Write("OnSecureDesk " + secure + " 연결 " + (_session != null && _authed) + " 역할 " + _role + " 보내기 " + (_sender != null ? _sender.GetType().Name : "없음"));
            // Only an authenticated host with a running sender changes mode; a viewer or an idle
            // window ignores desktop switches.
            if (_session == null || !_authed || _role != Role.Host || _sender == null) return;

            if (secure)
            {
                bool agent = AgentClient.Available;
                // Video is dropped for JPEG on the secure desktop; Refresh alone is used when JPEG
                // is already running.
                if (_sender is VideoSender) FallbackToJpeg(null);
                else _sender.Refresh();
                _session.Send("MODE " + (agent
                    ? "보안 화면 (관리자 확인 창 · 잠금 화면) — 보고 조작할 수 있습니다"
                    : "보안 화면 (관리자 확인 창 · 잠금 화면) — 이 PC에 설치판 서비스가 없어 볼 수 없습니다. 상대 PC 앞에서 눌러야 합니다"));
                return;
            }

            // Leaving the secure desktop releases any keys the agent is still holding, so none
            // stay stuck down on the normal desktop.
            AgentClient.ReleaseAll();
            if (_viewerWantsVideo && !_videoBroken && VideoPathOk && _sender is ScreenSender)
            {
                SwitchToVideo();
                return;
            }
            _sender.Refresh();
            _session.Send("MODE 보통 화질");
        }

        /// <summary>시스템 쪽 리모가 끝내라는 신호를 주면 상대에게 알리고 이 창도 끝냅니다</summary>
        private void WatchSystemQuit()
        {
            new Thread(() =>
            {
                EventWaitHandle? quit = null;
                // The quit event may not exist yet, so this retries each second until it opens or
                // the window closes.
                while (quit == null && !_closed)
                {
                    try
                    {
                        quit = EventWaitHandle.OpenExisting("Global\\IxlarenSystemQuit");
                    }
                    catch
                    {
                        Thread.Sleep(1000);
                    }
                }
                if (quit == null) return;

                quit.WaitOne();
                Dispatcher.BeginInvoke(new Action(async () =>
                {
                    Session? s0 = _session;
                    if (s0 != null && _authed && _role == Role.Host)
                    {
                        // RESTART is sent twice, 300 ms apart, so one lost message doesn't leave
                        // the viewer without a reconnect window.
                        s0.Send("RESTART");
                        await Task.Delay(300);
                        s0.Send("RESTART");
                        await Task.Delay(300);
                    }
                    _quitting = true;
                    Close();
                }));
            }) { IsBackground = true, Name = "IxlarenSystemQuit" }.Start();
        }

        private void OnKeysRequest(string k)
        {
            switch (k)
            {
                case "CAD":
                    string? error = SvcClient.SendSas();
                    // A null error means the SAS was sent; anything else is passed to the viewer
                    // as a note.
                    if (error != null) _session!.Send("NOTE Ctrl+Alt+Del을 보내지 못했습니다|" + error);
                    break;
                case "LOCK":
                    // Locking is skipped when running as the system copy.
                    if (!_system) LockWorkStation();
                    break;
                case "TASKMGR":
                    Combo(17, 16, 27);
                    break;
                case "WIN":
                    Combo(91);
                    break;
                case "WIN_D":
                    Combo(91, 68);
                    break;
                case "WIN_E":
                    Combo(91, 69);
                    break;
                case "WIN_R":
                    Combo(91, 82);
                    break;
                case "ALT_TAB":
                    Combo(18, 9);
                    break;
                case "ALT_F4":
                    Combo(18, 115);
                    break;
                case "WIN_SHIFT_S":
                    Combo(91, 16, 83);
                    break;
                case "HANGUL":
                    Combo(21);
                    break;
                case "UPDATE":
                    _ = RemoteUpdateAsync();
                    break;
                case "REBOOT":
                    _rebootAsked = true;
                    _session!.Send("REBOOTING");
                    try
                    {
                        // The three-second delay gives REBOOTING time to reach the viewer first.
                        Process.Start(new ProcessStartInfo("shutdown.exe", "/r /t 3 /c \"리모: 원격에서 다시 시작\"") { CreateNoWindow = true, UseShellExecute = false });
                    }
                    catch (Exception ex)
                    {
                        _session.Send("NOTE 다시 시작하지 못했습니다|" + ex.Message);
                    }
                    break;
            }
        }

        /// <summary>보는 쪽이 요청한 업데이트 — 새 버전이 있으면 조용히 설치하고 다시 켭니다</summary>
        private async Task RemoteUpdateAsync()
        {
            Session? s0 = _session;
            if (s0 == null) return;

            Log.Write("원격 업데이트 요청");
            // The system copy runs before login and cannot update, so it refuses.
            if (_system)
            {
                s0.Send("NOTE 지금은 업데이트할 수 없습니다|상대 PC가 로그인 전 화면입니다. 로그인한 뒤 다시 해 주세요.");
                return;
            }

            s0.Send("NOTE 새 버전을 확인하는 중|잠시만 기다려 주세요.");
            LatestInfo? latest = await UpdateService.LatestAsync();
            // If the session changed while checking, replies would reach the wrong peer, so this
            // stops.
            if (_session != s0) return;
            if (latest == null)
            {
                s0.Send("NOTE 새 버전을 확인하지 못했습니다|상대 PC가 업데이트 서버(update-server.example)에 연결하지 못했습니다.");
                return;
            }
            if (!UpdateService.IsNewer(latest.Version))
            {
                s0.Send("NOTE 이미 최신 버전입니다|상대 PC의 리모는 " + AppInfo.Version + " 입니다.");
                return;
            }

            s0.Send("UPDATING " + latest.Version);
            // _noLock is set before the quiet install so the coming disconnect does not lock the
            // PC.
            _noLock = true;
            string args = "--code " + _myCode + " --key " + _key + " --pass " + _myPass;
            string? error = await UpdateService.RunQuietAsync(latest, () =>
            {
                // 관리자로 다시 켤 때처럼, 닫히는 창이 아무도 없는 이 PC 앞에서 묻지 않게 한다
                _restarting = true;
                try
                {
                    // The callback tells the viewer twice just before the restart, so it starts
                    // the three-minute reconnect window.
                    s0.Send("UPDATED");
                    Thread.Sleep(150);
                    s0.Send("UPDATED");
                    Thread.Sleep(300);
                }
                catch
                {
                }
            }, args);
            if (error != null) _restarting = false;
            if (error != null && _session == s0)
                s0.Send("NOTE 업데이트하지 못했습니다|" + error + " (지금 버전 그대로입니다)");
        }

        /// <summary>이 PC의 리모에도 새 버전이 있으면 연결이 끝난 뒤 업데이트하도록 적어 둡니다</summary>
        private async Task PrepareSelfUpdateAsync()
        {
            if (_system || _selfUpdate != null) return;

            LatestInfo? latest = await UpdateService.LatestAsync();
            if (latest == null)
            {
                Log.Write("이 PC 리모: 새 버전 확인 못 함");
                return;
            }
            if (!UpdateService.IsNewer(latest.Version))
            {
                Log.Write("이 PC 리모: 최신 (" + AppInfo.Version + ")");
                return;
            }

            ViewerWindow? viewer = _viewer;
            string text = "이 PC의 리모(" + AppInfo.Version + ")도 새 버전 " + latest.Version + UpdateService.IGa(latest.Version) + " 있습니다.";
            if (_helper)
            {
                viewer?.Toast(text + "\n기본 리모 창의 버전 알약을 눌러 업데이트해 주세요.");
                return;
            }

            _selfUpdate = latest;
            Log.Write("이 PC 리모도 업데이트 예정 → " + latest.Version + " (연결이 끝나면)");
            viewer?.Toast(text + "\n연결을 끝내면 저절로 업데이트합니다.");

            // The update is applied right away only when idle and past any reconnect wait;
            // otherwise it stays in _selfUpdate for later.
            if (_session == null && !_closed && !_restarting && DateTime.UtcNow >= _waitUntil)
            {
                LatestInfo up = _selfUpdate;
                _selfUpdate = null;
                await ApplySelfUpdateAsync(up);
            }
        }

        private async Task ApplySelfUpdateAsync(LatestInfo up)
        {
            if (_closed) return;
            // If a session has started meanwhile, the update is put back to run after it ends.
            if (_session != null)
            {
                _selfUpdate = up;
                return;
            }

            Log.Write("이 PC 리모 업데이트 시작 → " + up.Version);
            SetStatus("StWarn", "이 PC의 리모를 " + up.Version + UpdateService.EuroRo(up.Version) + " 업데이트하는 중입니다...");
            string args = "--code " + _myCode + " --key " + _key + " --pass " + _myPass;
            string? error = await UpdateService.RunQuietAsync(up, null, args);
            if (error != null)
                SetStatus("StErr", "이 PC의 리모를 업데이트하지 못했습니다: " + error);
        }

        private async void OnPeerVersion(string ver)
        {
            ViewerWindow? v = _viewer;
            if (v == null) return;

            v.PeerVersion = ver;
            LatestInfo? latest = await UpdateService.LatestAsync();
            if (latest != null && _viewer == v && UpdateService.IsNewer(latest.Version, ver))
                v.Toast("상대 PC의 리모(" + ver + ")에 새 버전 " + latest.Version + UpdateService.IGa(latest.Version) + " 있습니다.\n[단축키 전송 ▾] › [상대 리모 업데이트]로 바꿀 수 있습니다.");
        }

        /// <summary>키를 차례로 누르고 거꾸로 뗍니다 — Win 키(91)는 확장 키로 보냅니다</summary>
        private void Combo(params int[] vks)
        {
            // Keys go down in order and come up in reverse, like a person pressing a combination.
            // The final number marks VK 91 as an extended key.
            foreach (int vk in vks)
                HostInput("K " + vk + " " + (vk == 91 ? 1 : 0));
            for (int i = vks.Length - 1; i >= 0; i--)
                HostInput("R " + vks[i] + " " + (vks[i] == 91 ? 1 : 0));
        }

        private void HostInput(string body)
        {
            // Every injected line gets a rising number so repeats can be told apart.
            HostInputRaw(Interlocked.Increment(ref _keySeq) + " " + body);
        }

        private void HostInputRaw(string arg)
        {
            // On the secure desktop, input goes through the agent first; if the agent fails, or
            // off the secure desktop, the local injector is used.
            if (!SecureDesk.Active || !AgentClient.Input(arg))
                InputWorker.Enqueue(GetInjector(), arg);
        }

        /// <summary>고화질을 멈추고 보통 화질(JPEG)로 같은 모니터를 계속 보냅니다</summary>
        private void FallbackToJpeg(string? why)
        {
            Log.Write("보통 화질로: " + (why ?? "(고름)"));
            ScreenSource? old = _sender;
            // The monitor is carried over so falling back does not jump to another screen.
            int monitor = old != null ? old.MonitorIndex : 0;
            old?.Stop();
            // With no session there is nothing to stream to, so the sender is just cleared.
            if (_session == null)
            {
                _sender = null;
                return;
            }

            var sender = new ScreenSender(_session) { MonitorIndex = monitor };
            _sender = sender;
            sender.Start();
            _session.Send("MODE 보통 화질" + (why != null ? " (" + why + ")" : ""));
        }

        private async void SendInputEvent(string body, bool important)
        {
            Session? s = _session;
            if (s == null || !_authed || _role != Role.Viewer) return;

            string msg = "I " + Interlocked.Increment(ref _inputSeq) + " " + body;
            s.Send(msg);
            if (!important) return;

            // 중요한 입력은 한 번 더 — 받는 쪽은 번호로 겹친 것을 거릅니다
            await Task.Delay(40);
            // The repeat is sent only if the session is still the same one after the delay.
            if (_session == s) s.Send(msg);
        }

        private void RejectLater(Session s, string why)
        {
            RejectLater(s, why, null);
        }

        private async void RejectLater(Session s, string why, string? reason)
        {
            // NO goes out plain and repeated; the session is closed 1.5 s later so the peer can
            // read it first.
            SendOkPlain(s, reason != null ? "NO " + reason : "NO");
            await Task.Delay(1500);
            if (_session == s) EndSession("StErr", why);
        }

        private static async void SendOkPlain(Session s, string ok)
        {
            s.SendPlain(ok);
            // Three plain copies at 0, 0.3 and 1.0 s cover loss before crypto is set up.
            await Task.Delay(300);
            s.SendPlain(ok);
            await Task.Delay(700);
            s.SendPlain(ok);
        }

        private void OnMessage(string m)
        {
            if (_session == null) return;

            _lastSeen = DateTime.UtcNow;
            int sp = m.IndexOf(' ');
            string cmd = sp < 0 ? m : m.Substring(0, sp);
            string arg = sp < 0 ? "" : m.Substring(sp + 1);

            if (cmd == "BYE")
            {
                // A BYE before any HI (no nonce yet) is taken to be from the previous connection
                // closing, not a refusal.
                if (_role == Role.Viewer && !_authed && _nonce == null && !_helper)
                {
                    Log.Write("암호 보내기 전 BYE — 앞 연결이 닫힌 것으로 보고 계속");
                    return;
                }
                if (_role == Role.Viewer && !_authed)
                {
                    WrongPassword("상대 PC가 연결을 거절했습니다. 암호가 맞는지 확인하세요.");
                    return;
                }
                EndSession("StIdle", "상대가 연결을 끊었습니다");
                return;
            }

            if (_role == Role.Host)
            {
                // _rejected lets only one AUTH be judged per session; a second AUTH sent while
                // RejectLater is still waiting is ignored rather than re-checked.
                if (cmd == "AUTH" && !_authed && !_rejected)
                {
                    string room = Relay.RoomName(_myCode, _peerCode);
                    string[] parts = arg.Split(' ');
                    string peerPub = parts.Length >= 2 ? parts[1] : "";
                    // parts[0] is the proof, parts[1] the viewer's public key, and the optional
                    // parts[2] is a key id. If the shared secret can't be derived, the check below
                    // fails.
                    byte[]? secret = parts.Length >= 2 && _kx != null ? _kx.Secret(peerPub) : null;
                    string? verifier = _myPass;
                    string? reason = null;
                    TrustedKey? trusted = null;
                    // When a key id is present, its stored verifier replaces the four-digit
                    // password. An unknown id leaves verifier null and is rejected.
                    if (parts.Length >= 3)
                    {
                        trusted = FindTrusted(parts[2], out reason);
                        verifier = trusted != null ? trusted.Verifier : null;
                    }

                    // The proof binds the nonce and both public keys in host-then-viewer order,
                    // and the room name. A proof for another session or another pair of codes will
                    // not match.
                    if (secret != null && verifier != null && Auth.Same(parts[0], Auth.Proof(verifier, _nonce + "|" + _kx!.PublicKey + "|" + peerPub, room)))
                    {
                        _hostKid = trusted != null ? parts[2] : null;
                        if (trusted != null) NoteKeyOk(trusted);
                        _authed = true;
                        _authedV = true;
                        _fails = 0;
                        _retries = 0;
                        // The reply proof uses a different prefix ("ok|") and only the viewer key.
                        // This lets the viewer check the host's knowledge of the same verifier
                        // without echoing its own proof.
                        _okReply = "OK " + Auth.Proof(verifier, "ok|" + _nonce + "|" + peerPub, room);
                        // OK goes out as plain text three times before crypto is switched on,
                        // because the viewer can only decrypt after it has checked OK.
                        SendOkPlain(_session, _okReply);
                        _session.SetCrypto(new Crypto(secret, _nonce));
                        StartTransfers();
                        ShowConnected();
                        return;
                    }

                    // A failed key-id login does not count toward the five password failures. It
                    // reports its own reason, "PIN" by default.
                    if (parts.Length >= 3)
                    {
                        _rejected = true;
                        if (trusted != null) reason = NoteKeyFail(trusted);
                        RejectLater(_session, _peerCode + " PC가 주소록 PIN을 틀렸습니다", reason ?? "PIN");
                        return;
                    }

                    _rejected = true;
                    _fails++;
                    string why = _peerCode + " PC가 틀린 암호를 넣었습니다";
                    // After five wrong passwords the password is replaced. A peer that guessed the
                    // old one then has to start over against a new one.
                    if (_fails >= MaxFails)
                    {
                        _fails = 0;
                        _myPass = Auth.NewPassword();
                        MyPass.Text = _myPass;
                        why = "암호가 5번 틀려서 새 암호로 바꿨습니다";
                    }
                    RejectLater(_session, why);
                    return;
                }
                if (cmd == "PING" && _authed)
                {
                    _session.Send("PONG " + arg);
                    return;
                }
                if (cmd == "HZ" && _authed)
                {
                    string[] parts = arg.Split(' ');
                    // Only rates from 24 to 500 are taken; others keep the previous _viewerHz. The
                    // probe flag "P" counts only after the first word.
                    if (parts.Length != 0 && int.TryParse(parts[0], out int hz) && hz >= 24 && hz <= 500)
                        _viewerHz = hz;
                    _viewerProbe = Array.IndexOf(parts, "P") > 0;
                    if (_sender is VideoSender video) video.ViewerHz = _viewerHz;
                    return;
                }
                if (cmd == "I" && _authed)
                {
                    HostInputRaw(arg);
                    return;
                }
                if (cmd == "RELAYHQ" && _authed && _role == Role.Host)
                {
                    _relayVideoOk = arg == "1";
                    if (_sender is VideoSender video) video.AllowRelay = _relayVideoOk;
                    Log.Write("중계 중 고화질 " + (_relayVideoOk ? "켬" : "끔"));
                    // Switching only happens over the server relay and outside the secure desktop;
                    // otherwise the new setting waits for the next sender start.
                    if (_session.ViaServerRelay && _sender != null && !SecureDesk.Active)
                    {
                        if (_relayVideoOk && _viewerWantsVideo && _sender is ScreenSender)
                        {
                            _videoBroken = false;
                            SwitchToVideo();
                            return;
                        }
                        if (!_relayVideoOk && _sender is VideoSender)
                        {
                            FallbackToJpeg("중계 연결");
                            return;
                        }
                    }
                    return;
                }
                if (cmd == "AUTOLOCK" && _authed && _role == Role.Host)
                {
                    _autoLock = arg == "1";
                    Log.Write("끊으면 잠그기 " + (_autoLock ? "켬" : "끔"));
                    return;
                }
                if (cmd == "CAPS" && _authed)
                {
                    // Padding with spaces matches IMG as a whole word, so a name like "IMGX" does
                    // not count.
                    _peerImg = (" " + arg + " ").Contains(" IMG ");
                    Log.Write("상대가 아는 기능: " + arg);
                    if (_role == Role.Host)
                    {
                        _session.Send("CAPSR IMG LS");
                        string? wol = Wol.MyInfo();
                        if (wol != null) _session.Send("WOL " + wol);
                    }
                    return;
                }
                if (cmd == "LS" && _authed)
                {
                    HostList(arg);
                    return;
                }
                if (cmd == "PULL" && _authed && _role == Role.Host)
                {
                    int bar = arg.IndexOf('|');
                    if (bar > 0)
                    {
                        string where = arg.Substring(0, bar);
                        string path = arg.Substring(bar + 1);
                        // Unknown destination letters fall back to "L". Files are only sent when
                        // the path exists on this PC.
                        if (where != "L" && where != "D" && where != "O") where = "L";
                        if (File.Exists(path))
                        {
                            Log.Write("가져가기 요청: " + Path.GetFileName(path));
                            SendFiles(new[] { path }, where);
                            return;
                        }
                        XferNote("가져갈 파일이 없습니다: " + Path.GetFileName(path));
                    }
                    return;
                }
                if (cmd == "VIEW" && _authed)
                {
                    // The first VIEW picks and starts the sender. Later VIEWs only resend the
                    // monitor list, so there are never two senders running at once.
                    if (_sender == null)
                    {
                        MouseVanish.Suspend();
                        _viewerWantsVideo = arg == "H264";
                        Log.Write("VIEW " + arg + " 중계 " + _session.ViaRelay + (_relayVideoOk ? "(고화질 허용)" : "") + " 보안 화면 " + SecureDesk.Active + " → " + (_viewerWantsVideo && VideoPathOk && !SecureDesk.Active ? "고화질" : "보통"));
                        if (_viewerWantsVideo && VideoPathOk && !SecureDesk.Active)
                        {
                            StartVideo();
                        }
                        else
                        {
                            _sender = new ScreenSender(_session);
                            _sender.Start();
                        }
                        ShowConnected();
                        _session.Send("ADMINSTATE " + (Uipi.IsAdmin ? "1" : "0"));
                        HideToTray();
                    }
                    _session.Send("MONS " + Monitors.List().Count + " " + _sender!.MonitorIndex);
                    return;
                }
                if (cmd == "JPEG" && _authed)
                {
                    _viewerWantsVideo = false;
                    if (_sender is VideoSender) FallbackToJpeg("상대 PC가 영상을 풀지 못함");
                    return;
                }
                if (cmd == "ADMIN" && _authed)
                {
                    if (!Uipi.IsAdmin) RestartAsAdmin(true);
                    return;
                }
                if (cmd == "KEYS" && _authed)
                {
                    OnKeysRequest(arg);
                    return;
                }
                if (cmd == "VERQ" && _authed)
                {
                    _session.Send("VER " + AppInfo.Version + (AppInfo.IsInstalled ? " S" : " P"));
                    return;
                }
                if (cmd == "PAIR" && _authed && _role == Role.Host)
                {
                    OnPair(arg);
                    return;
                }
                if (cmd == "KEYCHK" && _authed && _role == Role.Host)
                {
                    OnKeyCheck(arg);
                    return;
                }
                if (cmd == "AUDIO" && _authed)
                {
                    _audioMode = arg == "P" ? 1 : arg == "C" ? 2 : 0;
                    AudioSender? audio = _audio;
                    if (audio != null) audio.Mode = _audioMode;
                    return;
                }
                if (cmd == "QUALITY" && _authed && _sender != null)
                {
                    if (arg == "J")
                    {
                        _viewerWantsVideo = false;
                        if (_sender is VideoSender) FallbackToJpeg(null);
                    }
                    else if (arg == "H")
                    {
                        _viewerWantsVideo = true;
                        _videoBroken = false;
                        if (_sender is ScreenSender && VideoPathOk && !SecureDesk.Active)
                        {
                            SwitchToVideo();
                            return;
                        }
                        if (!VideoPathOk)
                            _session.Send("MODE 보통 화질 (중계 연결 — 직접 연결되면 고화질로 바뀜)");
                    }
                    return;
                }
                if (cmd == "MON" && _authed && _sender != null)
                {
                    // Out-of-range or unparsable monitor numbers are ignored, but MONS is still
                    // sent back so the viewer resyncs to the real index.
                    if (int.TryParse(arg, out int monitor) && monitor >= 0 && monitor < Monitors.List().Count)
                    {
                        _sender.MonitorIndex = monitor;
                        _sender.Refresh();
                    }
                    _session.Send("MONS " + Monitors.List().Count + " " + _sender.MonitorIndex);
                    return;
                }
            }
            else if (_role == Role.Viewer)
            {
                // Viewer side: the host's HI carries the nonce and the host's public key. The
                // proof order (nonce|host key|viewer key) must match what the host checks.
                if (cmd == "HI" && !_authed)
                {
                    string[] parts = arg.Split(' ');
                    if (parts.Length < 2) return;
                    _nonce = parts[0];
                    _peerPub = parts[1];
                    if (_kx == null) _kx = new KeyExchange();
                    _session.SendPlain("AUTH " + Auth.Proof(_connectPass, _nonce + "|" + _peerPub + "|" + _kx.PublicKey, Relay.RoomName(_myCode, _peerCode)) + " " + _kx.PublicKey + (_connectKid != null ? " " + _connectKid : ""));
                    return;
                }
                if (cmd == "OK" && !_authed && _kx != null && _nonce != null)
                {
                    string room = Relay.RoomName(_myCode, _peerCode);
                    byte[]? secret = _kx.Secret(_peerPub);
                    // The OK proof is checked before crypto is turned on, which keeps a peer that
                    // lacks the password from becoming the session's encrypted partner.
                    if (secret == null || !Auth.Same(arg, Auth.Proof(_connectPass, "ok|" + _nonce + "|" + _kx.PublicKey, room)))
                    {
                        EndSession("StErr", "상대 PC를 확인하지 못했습니다. 다시 연결해 주세요.");
                        return;
                    }
                    _session.SetCrypto(new Crypto(secret, _nonce));
                    _authed = true;
                    _authedV = true;
                    _retries = 0;
                    StartTransfers();
                    ShowConnected();
                    OpenViewer();
                    _session.Send("VERQ");
                    DataStore.NoteRecent(_peerCode, _connectKid != null);
                    CheckKeyAfterConnect();
                    _helperConnected = true;
                    RefreshBook();
                    return;
                }
                if (cmd == "ADMINSTATE" && _viewer != null)
                {
                    _viewer.SetPeerAdmin(arg == "1");
                    return;
                }
                if (cmd == "ADMINWAIT" && _viewer != null)
                {
                    _viewer.Notice("상대 PC에 관리자 확인 창이 떴습니다", "그 PC 앞에서 [예]를 눌러야 합니다 (확인 창은 원격으로 보이지 않음)");
                    return;
                }
                if (cmd == "ADMINFAIL" && _viewer != null)
                {
                    _viewer.Notice("관리자로 다시 켜지 못했습니다", "상대 PC의 확인 창에서 [아니요]를 눌렀거나 창을 닫았습니다");
                    return;
                }
                if (cmd == "BLOCKED" && _viewer != null)
                {
                    _viewer.Toast("상대 PC의 관리자 권한 창(작업 관리자 등) 때문에 조작이 막혔습니다.\n다른 창을 눌러 보세요. 안 되면 상대 PC에서 리모를 [관리자로 다시 켜기] 하면 됩니다.");
                    return;
                }
                // RESTART, POWERDOWN, REBOOTING and UPDATED each reset retries and set a retry
                // budget and time window: 30/60 s, 45/2 min, 120/4 min, 90/3 min.
                if (cmd == "RESTART")
                {
                    Log.Write("상대가 RESTART — 1분 동안 다시 연결");
                    _maxRetries = 30;
                    _retries = 0;
                    _waitUntil = DateTime.UtcNow.AddSeconds(60);
                    EndSession("StWarn", "상대 PC의 리모가 다시 켜지는 중입니다 — 저절로 다시 연결합니다", true);
                    return;
                }
                if (cmd == "POWERDOWN")
                {
                    Log.Write("상대가 POWERDOWN — 2분 동안 다시 연결");
                    _maxRetries = 45;
                    _retries = 0;
                    _waitUntil = DateTime.UtcNow.AddMinutes(2);
                    _powerDown = true;
                    EndSession("StWarn", "상대 PC가 꺼지거나 다시 시작하는 중입니다 — 2분 동안 다시 연결해 봅니다", true);
                    return;
                }
                if (cmd == "REBOOTING")
                {
                    Log.Write("상대가 REBOOTING — 4분 동안 다시 연결");
                    _maxRetries = 120;
                    _retries = 0;
                    _waitUntil = DateTime.UtcNow.AddMinutes(4);
                    EndSession("StWarn", "상대 PC를 다시 시작하는 중입니다 — 켜지면 저절로 다시 연결합니다", true);
                    return;
                }
                if (cmd == "VER" && _viewer != null)
                {
                    OnPeerVersion(arg.Split(' ')[0]);
                    return;
                }
                if (cmd == "UPDATING" && _viewer != null)
                {
                    _viewer.Toast("상대 PC의 리모를 " + arg + " 버전으로 업데이트하는 중입니다.\n받는 동안 잠시 기다려 주세요.");
                    return;
                }
                if (cmd == "UPDATED")
                {
                    Log.Write("상대가 UPDATED — 3분 동안 다시 연결");
                    _maxRetries = 90;
                    _retries = 0;
                    _waitUntil = DateTime.UtcNow.AddMinutes(3);
                    EndSession("StWarn", "상대 PC의 리모를 업데이트하는 중입니다 — 다시 켜지면 저절로 다시 연결합니다", true);
                    return;
                }
                if (cmd == "NOTE" && _viewer != null)
                {
                    int bar = arg.IndexOf('|');
                    _viewer.Notice(bar < 0 ? arg : arg.Substring(0, bar), bar < 0 ? "" : arg.Substring(bar + 1));
                    return;
                }
                if (cmd == "MONS" && _viewer != null)
                {
                    string[] parts = arg.Split(' ');
                    if (parts.Length == 2 && int.TryParse(parts[0], out int count) && int.TryParse(parts[1], out int index))
                        _viewer.SetMonitors(count, index);
                    return;
                }
                if (cmd == "MODE" && _viewer != null)
                {
                    _viewer.SetMode(arg);
                    return;
                }
                if (cmd == "VS" && _viewer != null)
                {
                    string[] parts = arg.Split(' ');
                    if (parts.Length == 2 && int.TryParse(parts[0], out int fps) && int.TryParse(parts[1], out int kbps))
                        _viewer.SetSenderStats(fps, kbps);
                    return;
                }
                if (cmd == "Q" && _viewer != null)
                {
                    if (int.TryParse(arg, out int quality)) _viewer.SetQuality(quality);
                    return;
                }
                if (cmd == "CUR" && _viewer != null)
                {
                    string[] parts = arg.Split(' ');
                    if (parts.Length == 2 && int.TryParse(parts[0], out int x) && int.TryParse(parts[1], out int y))
                        _viewer.SetCursor(x, y);
                    return;
                }
                if (cmd == "NO" && !_authed)
                {
                    if (_connectKid != null)
                    {
                        KeyRejected(arg);
                        return;
                    }
                    WrongPassword("상대 PC에 보이는 4자리 암호를 다시 확인하세요.");
                    return;
                }
                if (cmd == "PAIROK" && _authed)
                {
                    OnPairOk(arg);
                    return;
                }
                if (cmd == "KEYSTATE" && _authed)
                {
                    OnKeyState(arg);
                    return;
                }
                if (cmd == "KEYGONE" && _authed)
                {
                    OnKeyGone(arg);
                    return;
                }
                if (cmd == "PAIRFAIL" && _viewer != null)
                {
                    _viewer.Notice("주소록에 저장하지 못했습니다", arg);
                    return;
                }
                if (cmd == "CAPSR" && _authed)
                {
                    _peerImg = (" " + arg + " ").Contains(" IMG ");
                    if (_viewer != null) _viewer.PeerCanPull = (" " + arg + " ").Contains(" LS ");
                    Log.Write("상대가 아는 기능: " + arg);
                    return;
                }
                if (cmd == "WOL" && _authed)
                {
                    NoteWol(arg);
                    return;
                }
                if (cmd == "LSR" && _authed && _pull != null)
                {
                    _pull.OnPart(arg);
                    return;
                }
                if (cmd == "PONG")
                {
                    if (long.TryParse(arg, out long sentTicks))
                        _rtt = Math.Max(0d, (DateTime.UtcNow.Ticks - sentTicks) / 10000d);
                    ShowConnected();
                    if (_viewer != null)
                    {
                        _viewer.SetMethod(PeerName(_peerCode) + " · " + Candidates.Label(_session.PathName));
                        _viewer.SetRelay(_session.ViaRelay, _session.ViaTunnel);
                        _viewer.SetPing(_rtt);
                        VideoReceiver? video = _video;
                        if (video != null) video.RttMs = _rtt;
                    }
                }
            }
        }

        private InputInjector GetInjector()
        {
            // The lock makes sure only one injector is ever made, even when called from several
            // threads.
            lock (_inputLock)
            {
                if (_input == null)
                {
                    var injector = new InputInjector();
                    injector.OffsetX = () => _sender?.OffsetX ?? 0;
                    injector.OffsetY = () => _sender?.OffsetY ?? 0;
                    injector.Blocked += NoteBlocked;
                    _input = injector;
                }
                return _input;
            }
        }
    }
}
