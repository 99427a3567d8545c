/*
 * One UDP socket is wrapped for peer-to-peer messaging, and the router is asked to forward a port
 * through NAT-PMP. NatPmp finds the default gateway, asks it for the public address, then requests
 * a UDP mapping for a local port; it keeps the gateway and ports so Close can delete that mapping
 * later. P2PSocket binds one socket of a fixed address family and runs a background receive loop.
 * The loop sorts each datagram into a STUN reply (matched to a waiting StunAsync call by
 * transaction ID), a binary message, or a tagged text message. Events fire on the receive-loop
 * thread.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace Ixlaren
{
    // ---------------------------------------------------------------
    // UDP 소켓 + STUN(공인 IP/포트 알아내기) + UPnP(공유기 포트 열기)
    //
    // 인터넷에서 직접 만드는 연결이라 사용자가 아무것도 설정하지 않는다.
    //   1) STUN: NAT 뒤에서 나온 공인 IP:포트를 알아낸다. (거의 무료, 공유기 지원 불필요)
    //   2) UPnP IGD: 공유기에 "이 포트 들어오는 대로 보내 줘"를 요청한다.
    //      → 들어오기 연결(inbound)이 생겨 양쪽 NAT가 뚫린다.
    //   3) UDP 홀 펀칭: 양쪽이 서로 NAT 구멍을 낸다.
    // ---------------------------------------------------------------
    /// <summary>
    /// NAT-PMP (RFC 6886). UPnP IGD가 끝내 실패할 때를 대비한 또 다른 표준.
    /// 요청 한 번에 응답 한 번 — 가볍고 실패도 명확하다.
    /// </summary>
    public sealed class NatPmp
    {
        /// <summary>
        /// The gateway and the two ports are recorded by OpenAsync so Close can later address the
        /// same mapping. A zero _external means no mapping is open.
        /// </summary>
        IPAddress _gw;
        int _internal, _external;
        public string Error { get; private set; }

        /// <summary>
        /// Returns the public address and mapped port, or null with Error set. No exception ever
        /// escapes, because every failure path, thrown or not, is turned into Error.
        /// </summary>
        public async Task<IPEndPoint> OpenAsync(int localPort)
        {
            try
            {
                _gw = Gateway();
                if (_gw == null) { Error = "공유기 주소를 찾지 못함"; return null; }

                // Opcode 0 asks for the public address. Replies carry the result code in bytes 2-3
                // and the IPv4 address in bytes 8-11, hence the 12-byte minimum.
                var r = await AskAsync(new byte[] { 0, 0 }, 12);            // 공인 주소 조회
                if (r == null) { Error = "공유기가 응답하지 않음"; return null; }
                if (r[2] != 0 || r[3] != 0) { Error = "공유기가 거절함"; return null; }
                var pub = new IPAddress(new byte[] { r[8], r[9], r[10], r[11] });

                // The mapping request has version 0 and opcode 1, two reserved bytes, big-endian
                // internal and suggested external ports, and a 4-byte lifetime. For port 50000,
                // bytes 4-5 are 0xC3 0x50.
                var q = new byte[12];
                q[0] = 0; q[1] = 1;
                q[4] = (byte)(localPort >> 8); q[5] = (byte)localPort;       // 안쪽 포트
                q[6] = (byte)(localPort >> 8); q[7] = (byte)localPort;       // 희망 바깥 포트(같은 번호)
                q[10] = 0x0E;                                                 // 유지 시간 3600초
                q[11] = 0x10;
                r = await AskAsync(q, 16);                                    // 포트 열기
                if (r == null) { Error = "공유기가 응답하지 않음"; return null; }
                if (r[2] != 0 || r[3] != 0) { Error = "공유기가 포트 열기를 거절함"; return null; }

                _internal = localPort;
                // The router may grant a different external port than the one suggested. It is
                // read big-endian from bytes 10-11 of the 16-byte reply and is what gets returned.
                _external = (r[10] << 8) | r[11];
                if (_external == 0) { Error = "공유기가 포트를 주지 않음"; return null; }
                return new IPEndPoint(pub, _external);
            }
            catch (Exception e) { Error = e.Message; return null; }
        }

        /// <summary>
        /// Close blocks the calling thread for up to 1.5 s. It does nothing if OpenAsync never
        /// produced a mapping.
        /// </summary>
        public void Close()
        {
            if (_external == 0 || _gw == null) return;
            try
            {
                // Only the opcode and internal port are filled in. A suggested external port and
                // lifetime of zero ask the gateway to delete the mapping under RFC 6886.
                var q = new byte[12];
                q[1] = 1;
                q[4] = (byte)(_internal >> 8); q[5] = (byte)_internal;
                // 유지 시간 0으로 보내면 포트가 닫힌다. 응답은 1.5초까지만 기다린다.
                Task.Run(() => AskAsync(q, 16)).Wait(1500);
            }
            catch { }
            // Cleared even when the request failed or timed out, so a second Close returns at
            // once.
            _external = 0;
        }

        /// <summary>
        /// A fresh socket is connected to the gateway's NAT-PMP port 5351 for each request. The
        /// request is re-sent up to three times with growing waits of 250, 500 and 1000 ms, about
        /// 1.75 s in all, before null is returned.
        /// </summary>
        async Task<byte[]> AskAsync(byte[] req, int len)
        {
            using (var u = new UdpClient(System.Net.Sockets.AddressFamily.InterNetwork))
            {
                u.Connect(_gw, 5351);
                foreach (int wait in new[] { 250, 500, 1000 })
                {
                    try { u.Send(req, req.Length); } catch { return null; }
                    var rt = u.ReceiveAsync();
                    if (await Task.WhenAny(rt, Task.Delay(wait)) == rt)
                    {
                        byte[] b; try { b = rt.Result.Buffer; } catch { return null; }
                        // A reply is accepted only if it is long enough and its opcode is the
                        // request opcode plus 128. Request 1 expects 129, so a late reply to the
                        // address query is not mistaken for a mapping reply.
                        if (b.Length >= len && b[1] == req[1] + 128) return b;
                    }
                }
            }
            return null;
        }

        static IPAddress Gateway()
        {
            string lan = Upnp.LocalIpToward("8.8.8.8");
            foreach (var nic in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces())
            {
                if (nic.OperationalStatus != System.Net.NetworkInformation.OperationalStatus.Up) continue;
                var p = nic.GetIPProperties();
                if (lan != null && !p.UnicastAddresses.Any(a => a.Address.ToString() == lan)) continue;
                foreach (var g in p.GatewayAddresses)
                    if (g.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork && !g.Address.Equals(IPAddress.Any))
                        return g.Address;
            }
            return null;
        }
    }


    public sealed class P2PSocket : IDisposable
    {
        /// <summary>
        /// The fixed STUN magic cookie. It is written big-endian as 21 12 A4 42 at offset 4 of
        /// every request and checked on replies.
        /// </summary>
        const uint MagicCookie = 0x2112A442;
        /// <summary>
        /// Every text datagram is prefixed with this tag and a space; Handle drops text without it.
        /// </summary>
        const string Tag = "IXLAREN";

        readonly UdpClient _udp;
        public int LocalPort { get; private set; }
        public bool IsV6 { get; private set; }
        public event Action<P2PSocket, IPEndPoint, string> PeerMessage;
        public const byte BinaryMark = 0xB7;  // UTF-8 텍스트는 0xB7로 시작할 수 없으므로 첫 바이트로 종류를 구분한다
        public event Action<P2PSocket, IPEndPoint, byte[]> BinaryMessage;

        // STUN 응답을 트랜잭션 ID로 대기 중인 호출자에게 돌려줌
        readonly ConcurrentDictionary<string, TaskCompletionSource<IPEndPoint>> _stunWait = new ConcurrentDictionary<string, TaskCompletionSource<IPEndPoint>>();
        volatile bool _closed;

        /// <summary>
        /// Binding to port 0 lets the OS choose the port, so LocalPort is read back after binding.
        /// The receive loop starts before the constructor returns, so events can fire as soon as
        /// handlers are attached.
        /// </summary>
        public P2PSocket(bool v6)
        {
            IsV6 = v6;
            _udp = v6
                ? new UdpClient(new IPEndPoint(IPAddress.IPv6Any, 0))
                : new UdpClient(new IPEndPoint(IPAddress.Any, 0));
            // Socket option failures are ignored, so construction still succeeds where an option
            // is not supported.
            try { _udp.Client.IOControl(unchecked((int)0x9800000C), new byte[] { 0 }, null); } catch { }
            try { _udp.Client.SendBufferSize = 1 << 20;                      // 송신 1MB
                  _udp.Client.ReceiveBufferSize = 4 << 20; } catch { }        // 수신 4MB
            LocalPort = ((IPEndPoint)_udp.Client.LocalEndPoint).Port;
            _ = Task.Run(ReceiveLoop);
        }

        /// <summary>
        /// Runs until Dispose. Closing the socket makes the pending receive throw
        /// ObjectDisposedException, which ends the loop.
        /// </summary>
        async Task ReceiveLoop()
        {
            while (!_closed)
            {
                UdpReceiveResult r;
                try { r = await _udp.ReceiveAsync().ConfigureAwait(false); }
                catch (ObjectDisposedException) { break; }
                catch (SocketException) { continue; }                // 상대가 없으면 접속 끊김으로 신호가 돌아옴
                catch { if (_closed) break; continue; }
                // Exceptions from Handle and from event handlers are swallowed, so one bad
                // datagram or handler cannot stop receiving.
                try { Handle(r.Buffer, r.RemoteEndPoint); } catch { }
            }
        }

        void Handle(byte[] b, IPEndPoint from)
        {
            // STUN 응답: 상위 2비트=0, 매직 쿠키 일치
            if (b.Length >= 20 && (b[0] & 0xC0) == 0 && ReadU32(b, 4) == MagicCookie)
            {
                // The 12 transaction-ID bytes become a string like "3F-0A-…", built exactly as in
                // StunAsync, so a reply finds the request that sent it.
                string k = BitConverter.ToString(b, 8, 12);
                TaskCompletionSource<IPEndPoint> w;
                // TryRemove lets each request complete at most once. A reply that arrives after
                // its 900 ms wait is dropped because the key is already gone. A reply with no
                // usable address completes with null.
                if (_stunWait.TryRemove(k, out w)) w.TrySetResult(ParseMapped(b));
                return;
            }
            // The checks do not overlap: 0xB7 has its top bits set, so it never looks like STUN.
            // Tagged text starts with 'I' (0x49), which is neither STUN nor the binary mark.
            if (b.Length > 0 && b[0] == BinaryMark)  // 이진 메시지는 그대로 넘긴다
            {
                // The whole datagram, including the leading mark byte, is handed to the handler.
                var bh = BinaryMessage;
                if (bh != null) bh(this, from, b);
                return;
            }
            // 우리 프로토콜 메시지
            string s; try { s = Encoding.UTF8.GetString(b); } catch { return; }
            // Text without the "IXLAREN " prefix, including datagrams from other programs, is
            // ignored.
            if (!s.StartsWith(Tag + " ")) return;
            var h = PeerMessage;
            // The tag and its trailing space (8 characters) are stripped before the text reaches
            // handlers.
            if (h != null) h(this, from, s.Substring(Tag.Length + 1));
        }

        public void Send(IPEndPoint to, string msg)
        {
            if (_closed || to == null) return;
            // 가족이 다른 상대에게는 보내지 않는다 — 쌍이 섞이지 않음
            if ((to.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6) != IsV6) return;
            // Send failures are swallowed. Delivery is best-effort, as with any UDP send.
            var b = Encoding.UTF8.GetBytes(Tag + " " + msg);
            try { _udp.Send(b, b.Length, to); } catch { }
        }

        public void SendRaw(IPEndPoint to, byte[] b)
        {
            if (_closed || to == null) return;
            // No tag or mark is added here. The receiver's Handle routes the bytes to
            // BinaryMessage only if the caller made BinaryMark the first byte.
            if ((to.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6) != IsV6) return;
            try { _udp.Send(b, b.Length, to); } catch { }
        }

        /// <summary>STUN으로 공인 IP:포트를 알아낸다. 응답이 없으면 세 번까지 다시 묻는다.</summary>
        public async Task<IPEndPoint> StunAsync(string host, int port)
        {
            // 소켓과 같은 주소 가족의 서버 주소만 쓴다
            IPAddress server;
            try
            {
                // Only the first address of the socket's own family is used. A host with no such
                // address gives null without sending anything.
                var addrs = await Dns.GetHostAddressesAsync(host).ConfigureAwait(false);
                server = addrs.FirstOrDefault(a => a.AddressFamily == (IsV6 ? System.Net.Sockets.AddressFamily.InterNetworkV6 : System.Net.Sockets.AddressFamily.InterNetwork));
                if (server == null) return null;
            }
            catch { return null; }

            var ep = new IPEndPoint(server, port);
            // Each of up to three attempts waits 900 ms, so an unanswered server costs about 2.7 s
            // after DNS.
            for (int attempt = 0; attempt < 3; attempt++)
            {
                var req = new byte[20];
                req[0] = 0x00; req[1] = 0x01;                        // Binding Request
                WriteU32(req, 4, MagicCookie);
                // A fresh random 12-byte transaction ID per attempt means a late reply to an
                // earlier attempt cannot complete the current one.
                var tx = Guid.NewGuid().ToByteArray().Take(12).ToArray();
                Buffer.BlockCopy(tx, 0, req, 8, 12);
                string key = BitConverter.ToString(tx);

                var tcs = new TaskCompletionSource<IPEndPoint>();
                // The waiter is registered before sending, so a reply that arrives before the
                // await below is not lost.
                _stunWait[key] = tcs;
                try { _udp.Send(req, req.Length, ep); } catch { }

                var done = await Task.WhenAny(tcs.Task, Task.Delay(900)).ConfigureAwait(false);
                // The key is removed whatever the outcome, so timed-out requests leave no entries
                // behind.
                TaskCompletionSource<IPEndPoint> rm; _stunWait.TryRemove(key, out rm);
                if (done == tcs.Task && tcs.Task.Result != null) return tcs.Task.Result;
            }
            return null;
        }

        static IPEndPoint ParseMapped(byte[] b)
        {
            // The attribute area is bounded by the declared message length and by the bytes
            // actually received, whichever is smaller.
            int len = (b[2] << 8) | b[3];
            int end = Math.Min(b.Length, 20 + len);
            int i = 20;
            IPEndPoint plain = null;
            while (i + 4 <= end)
            {
                int t = (b[i] << 8) | b[i + 1];
                int alen = (b[i + 2] << 8) | b[i + 3];
                int v = i + 4;
                if (v + alen > end) break;                               // 손상된 길이 — 조각 읽지 않음
                // Only IPv4 values (family byte 0x01) with at least 8 value bytes are decoded.
                // Other families are skipped.
                if ((t == 0x0020 || t == 0x0001) && alen >= 8 && b[v + 1] == 0x01) // IPv4
                {
                    int port = (b[v + 2] << 8) | b[v + 3];
                    byte[] ip = { b[v + 4], b[v + 5], b[v + 6], b[v + 7] };
                    if (t == 0x0020)  // XOR-MAPPED-ADDRESS (정식, 공유기 변조 방지)
                    {
                        // The XOR form hides the real values: the port is XORed with the cookie's
                        // top 16 bits, so wire port 0xE01C gives 0xE01C ^ 0x2112 = 0xC10E (49422).
                        port ^= unchecked((int)(MagicCookie >> 16));
                        ip[0] ^= (byte)(MagicCookie >> 24);
                        ip[1] ^= unchecked((byte)(MagicCookie >> 16));
                        ip[2] ^= unchecked((byte)(MagicCookie >> 8));
                        ip[3] ^= unchecked((byte)(MagicCookie));
                        return new IPEndPoint(new IPAddress(ip), port);
                    }
                    // The plain MAPPED-ADDRESS is kept only as a fallback and never overrides an
                    // XOR result. If several plain ones appear, the last one wins.
                    plain = new IPEndPoint(new IPAddress(ip), port);
                }
                // Attribute values are padded to 4-byte boundaries, so a 5-byte value advances by
                // 8.
                i = v + ((alen + 3) & ~3);          // 4바이트 경계까지 패딩
            }
            return plain;                            // XOR-MAPPED-ADDRESS가 없으면 평문(구형 서버)
        }

        /// <summary>
        /// Both helpers use big-endian (network) byte order, as the STUN header fields require.
        /// </summary>
        static uint ReadU32(byte[] b, int o) => ((uint)b[o] << 24) | ((uint)b[o + 1] << 16) | ((uint)b[o + 2] << 8) | b[o + 3];
        static void WriteU32(byte[] b, int o, uint v) { b[o] = (byte)(v >> 24); b[o + 1] = (byte)(v >> 16); b[o + 2] = (byte)(v >> 8); b[o + 3] = (byte)v; }

        public void Dispose()
        {
            // The flag is set before closing, so the receive loop exits instead of retrying and
            // Send or SendRaw return early. A STUN wait still pending ends through its 900 ms
            // timeout.
            _closed = true;
            try { _udp.Close(); } catch { }
        }
    }
}
