/*
 * Sets up a two-way message channel with one peer by trying paths in order until one answers. The
 * order is direct UDP hellos to the peer's candidate endpoints, then birthday-style probing when
 * exactly one side has a hard NAT, then a server relay, and last a tunnel that the non-initiator
 * hosts and the initiator joins. Every path uses the same "HELLO/ACK id ticks type room" exchange,
 * and the first ACK sets Method, which ends all the connect loops. After a relay or tunnel
 * connection, a background loop keeps sending direct hellos so that a UDP ACK or a direct binary
 * frame can promote the session back to direct. The direct socket, remote endpoint, peer
 * candidates and extra probe sockets are shared with receive handlers on other threads and are
 * guarded by _lock.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Ixlaren
{
    /// <summary>
    /// 1·2·3단계: UDP 구멍 → 더 오래 두드리기 → 서버 중계.
    /// 먼저 이긴 경로 하나로 통신. 방 이름을 메시지마다 붙여 분리.
    /// 전부 실패하면 Cloudflare Tunnel 경로.
    /// </summary>
    public sealed class Session : IDisposable
    {
        // 실측용: IXLAREN_FORCE_TUNNEL=1 이면 1~3단계를 건너뛰고 터널로 바로 감
        public static readonly bool ForceTunnel =
            Environment.GetEnvironmentVariable("IXLAREN_FORCE_TUNNEL") == "1";

        private readonly LocalInfo _me;
        /// <summary>
        /// Peer candidate endpoints keyed by type such as "stun" or "stun2". RefreshPeer results
        /// are merged into this map under _lock while hellos are being sent.
        /// </summary>
        private readonly Dictionary<string, IPEndPoint> _peer;
        private readonly string _room;
        private readonly string _myId;
        /// <summary>
        /// Decides the tunnel role: the non-initiator hosts and publishes an address, and the
        /// initiator waits for it and joins. It is also passed to the relay connect.
        /// </summary>
        private readonly bool _initiator;
        private readonly object _lock = new object();

        /// <summary>
        /// Socket and endpoint of the current direct path. They are always written together under
        /// _lock and read together before a send.
        /// </summary>
        private P2PSocket _sock;
        private IPEndPoint _remote;
        private IRelayLink _relay;
        /// <summary>
        /// Set only when the first ACK arrives over a relay link. Cleared when a direct ACK or a
        /// valid direct binary frame promotes the session.
        /// </summary>
        private bool _viaRelay;
        /// <summary>
        /// Four-byte room tag placed after the mark byte of every binary frame. Frames whose tag
        /// differs are dropped.
        /// </summary>
        private readonly byte[] _roomHash;

        /// <summary>
        /// Filled only in the Hard birthday role. Each socket gets its own NAT mapping, so probes
        /// leave from many source ports at once.
        /// </summary>
        private readonly List<P2PSocket> _bdaySocks = new List<P2PSocket>();
        private readonly Random _rnd = new Random();
        private readonly CancellationTokenSource _cts = new CancellationTokenSource();

        /// <summary>
        /// Time limits for phases 1–3, in seconds. Each phase also keeps sending direct hellos so a
        /// late direct answer still wins.
        /// </summary>
        private const int Phase1Sec = 6;
        private const int Phase2Sec = 12;
        private const int Phase3Sec = 12;
        private const int BdaySockets = 256;

        /// <summary>
        /// The initiator waits this long for a tunnel address. The wait is extended once to
        /// TunnelPrepWaitSec when the peer signals "prep", and TunnelJoinSec is the client's
        /// connect timeout.
        /// </summary>
        private const int TunnelOfferWaitSec = 30;
        private const int TunnelPrepWaitSec = 360;
        private const int TunnelJoinSec = 60;

        /// <summary>
        /// Hard means we open many sockets aimed at the peer's single stun endpoint. Easy means one
        /// socket sprays probes across the peer's ports.
        /// </summary>
        private enum BdayRole { None, Hard, Easy }
        private BdayRole _bday = BdayRole.None;
        /// <summary>
        /// _bdayIndex rotates through the probe sockets across calls. _bdayProbes counts Easy
        /// probes and selects which port is tried next.
        /// </summary>
        private int _bdayIndex;
        private int _bdayProbes;

        /// <summary>
        /// Null until an ACK is accepted. Connected is derived from it, so setting Method is what
        /// stops every connect loop.
        /// </summary>
        public string Method { get; private set; }
        public double FirstRttMs { get; private set; }
        public bool Connected { get { return Method != null; } }

        /// <summary>
        /// Phase 4 runs only when this is true and Signal is set.
        /// </summary>
        public bool PeerTunnel;
        /// <summary>터널 신호(prep/fail/주소)를 상대에게 보냄</summary>
        public Func<string, Task<bool>> Signal;

        /// <summary>중계 허가 요청 — true 면 거부가 반복돼도 계속 시도</summary>
        public Func<Task<bool>> RelayGrant;

        // RELAY: 이 상대로부터 공유받은 터널 주소(상대가 만든 쪽)
        private volatile string _tunOffer;
        /// <summary>
        /// Set from OnTunnelSignal, which runs on the signalling side's thread, so the initiator's
        /// wait loop reads them as volatile.
        /// </summary>
        private volatile bool _tunPrep;
        private volatile bool _tunFail;

        /// <summary>
        /// True when connected through a relay, and also when direct UDP has gone quiet for more
        /// than 3 seconds while a relay link is still open. In both cases sends move to the relay
        /// automatically.
        /// </summary>
        public bool ViaRelay { get { return _viaRelay || RelayFallback; } }

        public bool ViaTunnel { get { return ViaRelay && _relay is WsLink; } }
        public bool ViaServerRelay { get { return ViaRelay && !(_relay is WsLink); } }

        /// <summary>지금 쓰는 경로 이름</summary>
        public string PathName
        {
            // Reports Method while on the direct path, otherwise "tunnel" or "relay" according to
            // the link type.
            get { return !ViaRelay ? Method : ((_relay is WsLink) ? "tunnel" : "relay"); }
        }

        /// <summary>UDP 직접 수신이 3초 넘게 멈추면 중계 경로로 봄</summary>
        private DateTime _lastUdpRx = DateTime.UtcNow;
        /// <summary>
        /// For example, with the relay open and the last direct receipt 4 seconds ago this returns
        /// true. A direct receipt one second later makes it false again.
        /// </summary>
        private bool RelayFallback
        {
            get
            {
                var r = _relay;
                return r != null && r.IsOpen &&
                       (DateTime.UtcNow - _lastUdpRx).TotalSeconds > 3;
            }
        }

        /// <summary>
        /// Set when relay use was refused without a grant, either after three denials or on the
        /// final check after phase 3.
        /// </summary>
        public bool RelayDenied { get; private set; }
        public event Action<bool> PathChanged;   // true=중계
        /// <summary>
        /// Last path state passed to PathChanged. CheckPath fires the event only when ViaRelay
        /// differs from it.
        /// </summary>
        private bool _lastRelayState;

        public int MaxChunk
        {
            // For example, a direct path with crypto allows 1100 − 49 = 1051 bytes, and a relay
            // without crypto allows 60000.
            get { return (ViaRelay ? 60000 : 1100) - (_crypto != null ? 49 : 0); }
        }

        /// <summary>직접 경로일 때 상대의 공인 IPv4 (사설·루프백·링크로컬·CGNAT 주소면 null)</summary>
        public string PublicPeerIp
        {
            get
            {
                IPEndPoint ep;
                bool relay = ViaRelay;
                // Read under _lock because receive handlers replace _remote. On a relay path no
                // direct peer address applies, so the result is null.
                lock (_lock) ep = relay ? null : _remote;
                if (ep == null || ep.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork) return null;
                byte[] b = ep.Address.GetAddressBytes();
                if (b[0] == 10 || b[0] == 127
                    || (b[0] == 172 && b[1] >= 16 && b[1] < 32)
                    || (b[0] == 192 && b[1] == 168)
                    || (b[0] == 169 && b[1] == 254)
                    || (b[0] == 100 && b[1] >= 64 && b[1] < 128))
                    return null;
                return ep.Address.ToString();
            }
        }

        /// <summary>
        /// Checked by every loop and handler so work stops soon after Dispose.
        /// </summary>
        private volatile bool _closed;
        private Crypto _crypto;
        /// <summary>
        /// Once set, incoming "D " text lines are ignored, and Send seals text into binary frames
        /// instead.
        /// </summary>
        public void SetCrypto(Crypto c) { _crypto = c; }

        /// <summary>암호화 여부</summary>
        public bool Encrypted { get { return _crypto != null; } }

        public event Action<string> Received;
        public event Action<byte[]> BinaryReceived;

        public Session(LocalInfo me, string myId, string room,
                       Dictionary<string, IPEndPoint> peer, bool initiator)
        {
            _me = me;
            _myId = myId;
            _room = room;
            _peer = peer;
            _initiator = initiator;

            // 이진 프레임의 방 구분용 FNV-1a 32비트 해시
            uint h = 2166136261;
            // FNV-1a over each UTF-16 char with uint wraparound. The four bytes come out in
            // BitConverter's machine byte order, and both peers must derive identical bytes from
            // the same room name.
            foreach (char ch in room) { h ^= ch; h *= 16777619; }
            _roomHash = BitConverter.GetBytes(h);

            // The shared local sockets may serve other sessions. Dispose removes these same
            // handlers.
            if (_me.V4 != null) { _me.V4.PeerMessage += OnUdp; _me.V4.BinaryMessage += OnUdpBinary; }
            if (_me.V6 != null) { _me.V6.PeerMessage += OnUdp; _me.V6.BinaryMessage += OnUdpBinary; }

            // 한쪽만 hard NAT 이면 birthday 방식으로 구멍 뚫기
            bool myHard = Candidates.IsHard(me.Cands);
            bool theirHard = Candidates.IsHard(peer);
            // Birthday probing is chosen only when both sides have a stun candidate and exactly
            // one of them is hard.
            if (peer.ContainsKey("stun") && me.Cands.ContainsKey("stun") && myHard != theirHard)
                _bday = myHard ? BdayRole.Hard : BdayRole.Easy;
        }

        public async Task<bool> ConnectAsync(Action<string> progress)
        {
            // The grant request starts at once in the background so it overlaps phases 1–2. An
            // exception counts as not granted.
            var grant = Task.FromResult(false);
            var g = RelayGrant;
            if (g != null)
                grant = Task.Run(async () =>
                {
                    try { return await g(); }
                    catch { return false; }
                });

            // With ForceTunnel the deadline is now, so phase 1 sends nothing, and the later
            // conditions skip phases 2 and 3.
            var end = DateTime.UtcNow.AddSeconds(ForceTunnel ? 0 : Phase1Sec);
            while (!_closed && !Connected && DateTime.UtcNow < end)
            {
                // Hellos go out every 300 ms. Connected becomes true in OnUdp or OnRelayText on
                // another thread.
                SendDirectHellos();
                progress("1단계 · 직접 연결 중... " + Left(end) + "초");
                await Task.Delay(300);
            }

            if (!_closed && !Connected && _bday != BdayRole.None && !ForceTunnel)
            {
                // Creates up to 256 sockets. It stops at the first constructor failure and keeps
                // the sockets already made.
                if (_bday == BdayRole.Hard)
                    for (int i = 0; i < BdaySockets; i++)
                    {
                        try
                        {
                            var s = new P2PSocket(false);
                            s.PeerMessage += OnUdp; s.BinaryMessage += OnUdpBinary;
                            lock (_lock) _bdaySocks.Add(s);
                        }
                        catch { break; }
                    }
                end = DateTime.UtcNow.AddSeconds(Phase2Sec);
                while (!_closed && !Connected && DateTime.UtcNow < end)
                {
                    SendDirectHellos();
                    SendBdayProbes();
                    progress("2단계 · 구멍 뚫기 강화 중... " + Left(end) + "초");
                    await Task.Delay(300);
                }
            }

            if (!_closed && !Connected && !ForceTunnel)
            {
                bool granted = false;
                try
                {
                    // Waits at most 8 seconds for the grant. A timeout counts as not granted.
                    var w = await Task.WhenAny(grant, Task.Delay(8000));
                    granted = (w == grant) && grant.Result;
                }
                catch { }

                var relay = new Relay();
                relay.TextReceived += OnRelayText;
                relay.BinaryReceived += OnRelayBinary;
                _relay = relay;

                end = DateTime.UtcNow.AddSeconds(Phase3Sec);
                Task<bool> connect = null;
                DateTime nextTry = DateTime.MinValue;

                // Counts completed connect attempts that the relay reported as Denied. Attempts
                // are spaced 1.5 s apart. Without a grant the third denial ends phase 3; with a
                // grant, retries continue until the phase time runs out.
                int denied = 0;
                while (!_closed && !Connected && DateTime.UtcNow < end)
                {
                    SendDirectHellos();
                    // Once the relay is open, a relay HELLO goes out every tick. The peer's ACK
                    // through OnRelayText marks the session connected.
                    if (relay.IsOpen)
                        relay.SendTextAsync("HELLO " + _myId + " " + DateTime.UtcNow.Ticks + " relay " + _room);
                    else if (connect == null || connect.IsCompleted)
                        if (DateTime.UtcNow >= nextTry)
                        {
                            if (connect != null && relay.Denied) denied++;
                            // 허가 없이 3회 거부되면 중단
                            if (!granted && denied >= 3) { RelayDenied = true; break; }
                            connect = relay.ConnectAsync(_room, _initiator);
                            nextTry = DateTime.UtcNow.AddSeconds(1.5);
                        }
                    progress("3단계 · 중계로 연결 중... " + Left(end) + "초");
                    await Task.Delay(300);
                }
                if (!Connected && !relay.IsOpen && relay.Denied && !granted) RelayDenied = true;
            }

            // ===== 4단계: Cloudflare Tunnel — 앞 단계가 모두 실패했을 때 =====
            if (!_closed && !Connected && PeerTunnel && Signal != null)
            {
                // The relay is dropped before the tunnel phase because UseLink makes the tunnel
                // link the new _relay.
                if (_relay != null) { try { _relay.Dispose(); } catch { } _relay = null; }
                try { await TunnelPhaseAsync(progress); }
                catch (Exception ex) { Log.Write("밖으로 가는 길 오류 " + ex.Message); }
            }

            CleanupLater();

            // 한 번 연결됐으면 백그라운드에서 더 나은 경로가 있는지 계속 확인
            if (Connected && _relay != null) StartUpgradeLoop();
            return Connected;
        }

        /// <summary>중계 중일 때 30초마다 상대 후보 주소를 새로 받아옴</summary>
        public Func<Task<Dictionary<string, IPEndPoint>>> RefreshPeer;

        /// <summary>
        /// Ticks every 3 seconds. It exits once the session closes or _relay is cleared, for
        /// example by CleanupLater.
        /// </summary>
        private async void StartUpgradeLoop()
        {
            var nextRefresh = DateTime.UtcNow.AddSeconds(30);
            while (!_closed)
            {
                await Task.Delay(3000);
                if (_closed || _relay == null) return;

                if (ViaRelay)
                {
                    var refresh = RefreshPeer;
                    // Candidates are refetched at most every 30 s and merged key by key, so
                    // endpoints missing from the new set are kept.
                    if (refresh != null && DateTime.UtcNow >= nextRefresh)
                    {
                        nextRefresh = DateTime.UtcNow.AddSeconds(30);
                        try
                        {
                            var np = await refresh();
                            if (np != null && np.Count > 0)
                                lock (_lock) foreach (var k in np) _peer[k.Key] = k.Value;
                        }
                        catch { }
                    }

                    // 직접 HELLO 다시 보냄 → ACK 오면 직접 경로로 승격
                    // 강제 터널 실측 모드에서는 안 보냄
                    if (!ForceTunnel)
                    {
                        try { SendDirectHellos(); } catch { }
                    }
                }
            }
        }

        /// <summary>상대가 보낸 터널 신호 처리</summary>
        public void OnTunnelSignal(string data)
        {
            // "prep" lengthens the initiator's wait and "fail" ends it early. Any other text is
            // kept as the address only if ValidUrl accepts it.
            if (data == "prep") { _tunPrep = true; return; }
            if (data == "fail") { _tunFail = true; return; }
            if (TunnelClient.ValidUrl(data)) _tunOffer = data;
        }

        /// <summary>
        /// Routes the link's incoming text and binary to the relay handlers and makes it the active
        /// relay link.
        /// </summary>
        private void UseLink(IRelayLink link)
        {
            link.TextReceived += OnRelayText;
            link.BinaryReceived += OnRelayBinary;
            _relay = link;
        }

        /// <summary>터널을 열거나 접속하며 주소를 주고받음</summary>
        private async Task TunnelPhaseAsync(Action<string> progress)
        {
            var ct = _cts.Token;

            if (!_initiator)
            {
                // cloudflared 가 없으면 먼저 준비
                if (!Cloudflared.Ready)
                {
                    // Sent before the download starts, so the initiator stretches its wait from 30
                    // to 360 seconds.
                    Signal("prep");
                    bool ok = await Cloudflared.EnsureAsync(
                        p => progress("밖으로 연결할 준비 중... (처음 한 번만) " + p + "%"), ct);
                    if (!ok || _closed) { Signal("fail"); return; }
                }

                progress("밖으로 돌아가는 길을 여는 중...");
                var host = new TunnelHost();
                UseLink(host);
                // On failure the peer is told "fail" so it stops waiting for an address.
                if (!await host.OpenAsync(ct) || _closed)
                {
                    Signal("fail");
                    return;
                }
                // The public address is the only thing the initiator needs to join. If it cannot
                // be delivered, the host stays open without a peer.
                if (!await Signal(host.PublicUrl))
                {
                    Log.Write("밖으로 가는 길: 주소를 상대에게 못 보냄");
                    return;
                }
                await WaitJoinAsync(host, progress);
            }
            else
            {
                // 상대가 준비 중이면(설치 등) 대기 시간 연장
                var end = DateTime.UtcNow.AddSeconds(TunnelOfferWaitSec);
                bool extended = false;
                while (!_closed && !Connected && _tunOffer == null && !_tunFail
                       && DateTime.UtcNow < end)
                {
                    // The extension happens only once. For example, if "prep" arrives 10 s in, the
                    // deadline becomes 360 s from that moment.
                    if (_tunPrep && !extended) { extended = true; end = DateTime.UtcNow.AddSeconds(TunnelPrepWaitSec); }
                    if (!ForceTunnel) SendDirectHellos();
                    progress((_tunPrep ? "상대 PC가 밖으로 연결할 준비를 하는 중... "
                                       : "밖으로 돌아가는 길을 여는 중... ") + Left(end) + "초");
                    await Task.Delay(300);
                }

                string offer = _tunOffer;
                if (offer == null || _closed || Connected)
                {
                    Log.Write("밖으로 가는 길: 주소가 안 옴" + (_tunFail ? " (상대가 실패)" : ""));
                    return;
                }
                var client = new TunnelClient();
                UseLink(client);
                // The join is started but not awaited first, so WaitJoinAsync can send HELLO as
                // soon as the link opens. Its outcome is awaited afterwards and any error is
                // ignored.
                var join = client.ConnectAsync(offer, TimeSpan.FromSeconds(TunnelJoinSec), ct);
                await WaitJoinAsync(client, progress);
                try { await join; } catch { }
            }
        }

        private async Task WaitJoinAsync(IRelayLink link, Action<string> progress)
        {
            // 65 seconds, slightly longer than the 60-second client join timeout.
            var end = DateTime.UtcNow.AddSeconds(65);
            while (!_closed && !Connected && DateTime.UtcNow < end)
            {
                if (!ForceTunnel) SendDirectHellos();
                if (link.IsOpen) link.SendTextAsync("HELLO " + _myId + " " + DateTime.UtcNow.Ticks + " relay " + _room);
                progress("밖으로 돌아가는 길로 연결 중... " + Left(end) + "초");
                await Task.Delay(300);
            }
            if (!Connected) Log.Write("밖으로 가는 길: 시간 안에 이어지지 않음");
        }

        private void CheckPath()
        {
            // Ignored before connection, so the initial relay state does not raise PathChanged.
            if (!Connected) return;
            bool now = ViaRelay;
            if (now == _lastRelayState) return;
            _lastRelayState = now;
            var h = PathChanged;
            if (h != null)
                try { h(now); } catch { }
        }

        private static int Left(DateTime end)
        {
            // Rounds up: 2.1 seconds left shows as 3, and a passed deadline shows as 0.
            return Math.Max(0, (int)Math.Ceiling((end - DateTime.UtcNow).TotalSeconds));
        }

        private void SendDirectHellos()
        {
            long now = DateTime.UtcNow.Ticks;
            // The type string travels in the hello and comes back in the ACK, where it becomes
            // Method.
            foreach (string type in Candidates.SendTypes)
            {
                IPEndPoint p;
                bool has;
                lock (_lock) has = _peer.TryGetValue(type, out p);
                if (!has) continue;
                // The local socket is picked by the candidate's address family. The candidate is
                // skipped when no socket of that family exists.
                P2PSocket s = p.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6 ? _me.V6 : _me.V4;
                if (s != null) s.Send(p, "HELLO " + _myId + " " + now + " " + type + " " + _room);
            }
        }

        private void SendBdayProbes()
        {
            IPEndPoint stun;
            if (!_peer.TryGetValue("stun", out stun)) return;
            string probe = "HELLO " + _myId + " " + DateTime.UtcNow.Ticks + " bday " + _room;
            // Each call sends 40 probes to the peer's stun endpoint from rotating sockets. With
            // 256 sockets, each socket is reused about every 6.4 calls.
            if (_bday == BdayRole.Hard)
                lock (_lock)
                    for (int i = 0; i < 40 && _bdaySocks.Count > 0; i++)
                        _bdaySocks[_bdayIndex++ % _bdaySocks.Count].Send(stun, probe);
            else if (_bday == BdayRole.Easy && _me.V4 != null)
            {
                IPEndPoint s2;
                _peer.TryGetValue("stun2", out s2);
                // Probing centres on the higher of the two stun ports the peer reported.
                int anchor = s2 != null ? Math.Max(s2.Port, stun.Port) : stun.Port;
                for (int i = 0; i < 40; i++)
                {
                    int port;
                    if (_bdayProbes < 200)
                    {
                        int k = _bdayProbes + 1;
                        // For k = 1, 2, 3, 4 the port is anchor−1, anchor+1, anchor−2, anchor+2.
                        // After 200 probes, covering anchor±100, random ports from 1024 to 65534
                        // are used.
                        port = anchor + ((k % 2 == 0) ? (k / 2) : -(k / 2 + 1));
                    }
                    else port = 1024 + _rnd.Next(64511);
                    _bdayProbes++;
                    // Ports near the edges can fall outside 1–65535 and are skipped, though they
                    // still count as probes.
                    if (port >= 1 && port <= 65535)
                        _me.V4.Send(new IPEndPoint(stun.Address, port), probe);
                }
            }
        }

        /// <summary>
        /// After 6 seconds, disposes every birthday socket except the one that won the direct path.
        /// The relay is also dropped when it is unused and closed.
        /// </summary>
        private async void CleanupLater()
        {
            await Task.Delay(6000);
            lock (_lock)
            {
                foreach (var s in _bdaySocks) if (!ReferenceEquals(s, _sock)) s.Dispose();
                _bdaySocks.RemoveAll(s => !ReferenceEquals(s, _sock));
            }
            if (!_viaRelay && _relay != null && !_relay.IsOpen)
            {
                _relay.Dispose();
                _relay = null;
            }
        }

        private void OnUdp(P2PSocket sock, IPEndPoint from, string msg)
        {
            if (_closed) return;

            // An unencrypted data line. It refreshes the direct-receive time and, while on the
            // direct path, follows the sender's current socket and endpoint.
            if (msg.StartsWith("D "))
            {
                string payload;
                if (_crypto != null) return;
                if (!TakeData(msg, out payload)) return;
                _lastUdpRx = DateTime.UtcNow;
                lock (_lock)
                {
                    if (!_viaRelay && Connected) { _sock = sock; _remote = from; }
                }
                Raise(payload);
                return;
            }

            string[] a = msg.Split(' ');
            // The expected shape is "TYPE id ticks type room". Our own echoes and other rooms are
            // dropped.
            if (a.Length < 5 || a[1] == _myId || a[4] != _room) return;

            if (a[0] == "HELLO")
            {
                // The ACK echoes the sender's ticks and type, so the sender can measure RTT on its
                // own clock.
                sock.Send(from, "ACK " + _myId + " " + a[2] + " " + a[3] + " " + _room);
                return;
            }

            if (a[0] == "ACK")
            {
                long t0;
                if (!long.TryParse(a[2], out t0)) return;
                bool upgrade = false;
                lock (_lock)
                {
                    // An ACK after connecting only matters while on a relay, which includes the
                    // 3-second silence fallback. In that case it promotes the session to direct.
                    if (Connected)
                    {
                        if (!ViaRelay) return;   // 이미 직접 경로 쓰는 중 — 중계 상태면 승격
                        _sock = sock;
                        _remote = from;
                        _viaRelay = false;       // ★ 중계 → 직접 경로 승격
                        _lastUdpRx = DateTime.UtcNow;
                        Method = a[3];
                        upgrade = true;
                    }
                    else
                    {
                        _sock = sock;
                        _remote = from;
                        // Ticks are 100 ns each; for example, a difference of 250000 ticks gives
                        // 25 ms.
                        FirstRttMs = Math.Max(0, (DateTime.UtcNow.Ticks - t0) / 10000.0);
                        Method = a[3];
                    }
                }
                if (upgrade) CheckPath();
                return;
            }
        }

        private void OnRelayText(string msg)
        {
            if (_closed) return;
            if (msg.StartsWith("D "))
            {
                string payload;
                if (_crypto != null) return;
                if (TakeData(msg, out payload)) Raise(payload);
                return;
            }
            string[] a = msg.Split(' ');
            if (a.Length < 5 || a[1] == _myId || a[4] != _room) return;

            // A relay HELLO is answered on the relay with type "relay".
            if (a[0] == "HELLO")
            {
                _relay.SendTextAsync("ACK " + _myId + " " + a[2] + " relay " + _room);
                return;
            }
            if (a[0] == "ACK")
            {
                long t0;
                if (!long.TryParse(a[2], out t0)) return;
                lock (_lock)
                {
                    // A relay ACK never replaces a path that has already connected.
                    if (Connected) return;
                    _viaRelay = true;
                    _lastRelayState = true;
                    FirstRttMs = Math.Max(0, (DateTime.UtcNow.Ticks - t0) / 10000.0);
                    Method = _relay is WsLink ? "tunnel" : "relay";
                }
            }
        }

        private void OnUdpBinary(P2PSocket sock, IPEndPoint from, byte[] b)
        {
            // Frames before connection are ignored. A frame that decodes is taken as proof that
            // the direct path works again.
            if (_closed || !Connected) return;
            if (!RoomMatch(b)) return;
            if (RaiseBinary(b))
            {
                _lastUdpRx = DateTime.UtcNow;
                lock (_lock) { _sock = sock; _remote = from; _viaRelay = false; }
                CheckPath();   // 직접 수신이 들어오면 직접 경로로 복귀
            }
        }

        private void OnRelayBinary(byte[] b)
        {
            // Relay frames are delivered even when _viaRelay is false, and CheckPath then reports
            // any path change.
            if (_closed || !RoomMatch(b)) return;
            RaiseBinary(b);
            CheckPath();
        }

        private bool RoomMatch(byte[] b)
        {
            return b.Length >= 5 && b[0] == P2PSocket.BinaryMark
                && b[1] == _roomHash[0] && b[2] == _roomHash[1]
                && b[3] == _roomHash[2] && b[4] == _roomHash[3];
        }

        /// <summary>
        /// With crypto, a decrypted leading byte of 0 means UTF-8 text and any other value means
        /// binary. It returns false when Open yields null or nothing, so undecodable direct frames
        /// do not switch the path.
        /// </summary>
        private bool RaiseBinary(byte[] b)
        {
            byte[] rest;
            var c = _crypto;
            if (c != null)
            {
                rest = c.Open(b, 5, b.Length - 5);
                if (rest == null || rest.Length == 0) return false;
                if (rest[0] == 0)
                {
                    string s;
                    try { s = Encoding.UTF8.GetString(rest, 1, rest.Length - 1); }
                    catch { return false; }
                    Raise(s);
                    return true;
                }
                var t = new byte[rest.Length - 1];
                Buffer.BlockCopy(rest, 1, t, 0, t.Length);
                rest = t;
            }
            else
            {
                rest = new byte[b.Length - 5];
                Buffer.BlockCopy(b, 5, rest, 0, rest.Length);
            }
            var h = BinaryReceived;
            if (h != null) { try { h(rest); } catch { } }
            return true;
        }

        /// <summary>
        /// Binary units are tagged with 1 so the receiver can tell them apart from text units
        /// tagged with 0.
        /// </summary>
        public void SendBinary(byte[] payload, int offset, int count)
        {
            var c = _crypto;
            if (c != null)
            {
                var unit = new byte[count + 1];
                unit[0] = 1;
                Buffer.BlockCopy(payload, offset, unit, 1, count);
                SendFrame(c.Seal(unit, 0, unit.Length)); return;
            }
            var p = new byte[count];
            Buffer.BlockCopy(payload, offset, p, 0, count);
            SendFrame(p);
        }

        /// <summary>
        /// The frame layout is mark byte, 4-byte room hash, then payload. The path is sampled
        /// before CheckPath so the event fires, and a relay send blocks for up to 10 s.
        /// </summary>
        private void SendFrame(byte[] payload)
        {
            if (_closed || !Connected) return;
            int n = payload.Length;
            var frame = new byte[n + 5];
            frame[0] = P2PSocket.BinaryMark;
            Buffer.BlockCopy(_roomHash, 0, frame, 1, 4);
            Buffer.BlockCopy(payload, 0, frame, 5, n);

            bool prev = ViaRelay;
            CheckPath();
            if (prev)
            {
                var r = _relay;
                if (r != null)
                    r.SendBinaryAsync(frame).Wait(10000);
            }
            else
            {
                P2PSocket s; IPEndPoint dest;
                lock (_lock) { s = _sock; dest = _remote; }
                if (s != null) s.SendRaw(dest, frame);
            }
        }

        private bool TakeData(string msg, out string payload)
        {
            payload = null;
            int sp = msg.IndexOf(' ', 2);
            // For example, "D room1 hi there" gives sp = 7, room "room1" and payload "hi there".
            if (sp < 0 || msg.Substring(2, sp - 2) != _room) return false;
            payload = msg.Substring(sp + 1);
            return true;
        }

        private void Raise(string payload)
        {
            var h = Received;
            if (h != null) { try { h(payload); } catch { } }
        }

        public void Send(string payload)
        {
            var c = _crypto;
            if (c != null)
            {
                // Text is sealed as unit 0 so RaiseBinary raises it through Received.
                var plain = Encoding.UTF8.GetBytes(payload);
                var unit = new byte[plain.Length + 1];
                unit[0] = 0;
                Buffer.BlockCopy(plain, 0, unit, 1, plain.Length);
                SendFrame(c.Seal(unit, 0, unit.Length));
                return;
            }
            SendPlain(payload);
        }

        public void SendPlain(string payload)
        {
            if (_closed || !Connected) return;
            // Unencrypted text travels as "D room payload" over the relay or the direct socket,
            // whichever ViaRelay currently selects.
            string wire = "D " + _room + " " + payload;
            if (ViaRelay)
            {
                var r = _relay;
                if (r != null) r.SendTextAsync(wire);
            }
            else
            {
                P2PSocket s; IPEndPoint dest;
                lock (_lock) { s = _sock; dest = _remote; }
                if (s != null) s.Send(dest, wire);
            }
        }

        public void Dispose()
        {
            // Set first so loops and handlers stop before their resources are released.
            _closed = true;
            try { _cts.Cancel(); } catch { }
            if (_me.V4 != null) { _me.V4.PeerMessage -= OnUdp; _me.V4.BinaryMessage -= OnUdpBinary; }
            if (_me.V6 != null) { _me.V6.PeerMessage -= OnUdp; _me.V6.BinaryMessage -= OnUdpBinary; }
            lock (_lock)
            {
                foreach (var s in _bdaySocks) s.Dispose();
                _bdaySocks.Clear();
            }
            if (_relay != null) { _relay.Dispose(); _relay = null; }
        }
    }
}
