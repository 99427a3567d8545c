// 리모 서버의 대역(stand-in). 진짜 서버는 저장소에 없고 여기서 구할 수도 없어서, 프로그램이 부르는 일만
// 127.0.0.1 에서 실제로 해 준다. 상태는 메모리에만 둔다.
//   Server · Hub    /api/register, recv, peer, send, bye, online (폼으로 묻고 JSON 으로 답), /api/hub (웹소켓)
//   Relay           /api/relay/<방>?role=a|b (웹소켓 두 끝을 짝지어 글과 이진을 그대로 건넴)
//   Account         POST /api/acct/<op> (JSON)
//   UpdateService   /latest.json, /Ixlaren.exe, /Ixlaren_setup.exe (주어진 폴더의 파일)
//   LocalInfo       STUN Binding: UDP 포트+1, 포트+2
// 실행: dotnet run --project stubs/Server -- <port> [update-folder]
// 프로그램은 IXLAREN_SERVER=http://127.0.0.1:<port>/ 일 때 여기로 온다.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Ixlaren.Stubs
{
    public sealed class StandIn : IDisposable
    {
        const int LapseMin = 30;            // 고정하지 않은 번호는 30분 동안 등록이 없으면 풀린다
        const int BoxKeep = 100;            // 우편함마다 남기는 소식 수
        const int MaxFails = 5;             // 암호를 5번 틀리면
        const long LockMs = 10 * 60 * 1000; // 10분 잠근다
        const uint Cookie = 0x2112A442;

        sealed class Entry
        {
            public string Code, Key, Cands = "";
            public bool Fixed;
            public DateTime Seen;
            public readonly List<KeyValuePair<long, string>> Box = new List<KeyValuePair<long, string>>();
        }

        sealed class Pc
        {
            public string Code { get; set; }
            public string Name { get; set; }
            public long Added { get; set; }
        }

        sealed class Acct
        {
            public string Uid, Id, LoginKey, EncS;
            public List<Pc> Pcs = new List<Pc>();
            public int Fails;
            public long Until;
        }

        // 웹소켓 한 끝. 보내기는 한 번에 하나
        sealed class Conn
        {
            public WebSocket Ws;
            public string Code;
            public HashSet<string> Watch = new HashSet<string>();
            readonly SemaphoreSlim _lock = new SemaphoreSlim(1, 1);

            public async Task Send(byte[] b, WebSocketMessageType type)
            {
                await _lock.WaitAsync();
                try { await Ws.SendAsync(new ArraySegment<byte>(b), type, true, CancellationToken.None); }
                catch { }
                finally { _lock.Release(); }
            }

            public Task Send(string s) { return Send(Encoding.UTF8.GetBytes(s), WebSocketMessageType.Text); }
        }

        static readonly JsonSerializerOptions Json = new JsonSerializerOptions(JsonSerializerDefaults.Web);

        readonly object _gate = new object();
        readonly Dictionary<string, Entry> _codes = new Dictionary<string, Entry>();
        readonly Dictionary<string, List<Conn>> _hubs = new Dictionary<string, List<Conn>>();
        readonly Dictionary<string, Conn[]> _rooms = new Dictionary<string, Conn[]>();
        readonly Dictionary<string, Acct> _accts = new Dictionary<string, Acct>();
        readonly Random _rnd = new Random();
        long _lastId;

        readonly HttpListener _http = new HttpListener();
        readonly UdpClient[] _stun;
        readonly string _updates;

        public string Url { get; private set; }

        public static void Main(string[] args)
        {
            int port = int.Parse(args[0]);
            using (var s = new StandIn(port, args.Length > 1 ? args[1] : null))
            {
                Console.WriteLine("리모 서버 대역: " + s.Url + " · STUN udp " + (port + 1) + ", " + (port + 2) + " · Ctrl+C 로 끝냄");
                var end = new ManualResetEventSlim();
                Console.CancelKeyPress += (o, e) => { e.Cancel = true; end.Set(); };
                end.Wait();
            }
        }

        public StandIn(int port, string updates)
        {
            _updates = updates;
            _stun = new[] { new UdpClient(new IPEndPoint(IPAddress.Loopback, port + 1)), new UdpClient(new IPEndPoint(IPAddress.Loopback, port + 2)) };
            Url = "http://127.0.0.1:" + port + "/";
            _http.Prefixes.Add(Url);
            _http.Start();
            foreach (var u in _stun) Task.Run(() => Stun(u));
            Task.Run(Accept);
        }

        async Task Accept()
        {
            while (true)
            {
                HttpListenerContext ctx;
                try { ctx = await _http.GetContextAsync(); }
                catch { return; }
                _ = Task.Run(async () =>
                {
                    try { await Handle(ctx); }
                    catch { try { ctx.Response.StatusCode = 500; ctx.Response.Close(); } catch { } }
                });
            }
        }

        async Task Handle(HttpListenerContext ctx)
        {
            string path = ctx.Request.Url.AbsolutePath;
            if (ctx.Request.IsWebSocketRequest)
            {
                if (path == "/api/hub") await Hub(ctx);
                else if (path.StartsWith("/api/relay/")) await Relay(ctx, Uri.UnescapeDataString(path.Substring(11)));
                else End(ctx, 404);
                return;
            }
            if (path.StartsWith("/api/acct/") && ctx.Request.HttpMethod == "POST")
            {
                string body;
                using (var r = new StreamReader(ctx.Request.InputStream, Encoding.UTF8)) body = await r.ReadToEndAsync();
                object reply;
                try
                {
                    using (var j = JsonDocument.Parse(body))
                        lock (_gate) reply = Account(path.Substring(10), j.RootElement);
                }
                catch (JsonException) { reply = new { error = "bad" }; }
                Reply(ctx, reply);
                return;
            }
            if (path.StartsWith("/api/") && ctx.Request.HttpMethod == "POST")
            {
                string form;
                using (var r = new StreamReader(ctx.Request.InputStream, Encoding.UTF8)) form = await r.ReadToEndAsync();
                var f = System.Web.HttpUtility.ParseQueryString(form);
                await Rendezvous(ctx, path.Substring(5), f);
                return;
            }
            string name = path.TrimStart('/');
            if (ctx.Request.HttpMethod == "GET" && _updates != null
                && (name == "latest.json" || name == "Ixlaren.exe" || name == "Ixlaren_setup.exe")
                && File.Exists(Path.Combine(_updates, name)))
            {
                byte[] b = File.ReadAllBytes(Path.Combine(_updates, name));
                ctx.Response.ContentType = name.EndsWith(".json") ? "application/json" : "application/octet-stream";
                ctx.Response.ContentLength64 = b.Length;
                await ctx.Response.OutputStream.WriteAsync(b, 0, b.Length);
                ctx.Response.Close();
                return;
            }
            End(ctx, 404);
        }

        static void End(HttpListenerContext ctx, int status)
        {
            ctx.Response.StatusCode = status;
            ctx.Response.Close();
        }

        static void Reply(HttpListenerContext ctx, object o, int status = 200)
        {
            byte[] b = JsonSerializer.SerializeToUtf8Bytes(o, Json);
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = "application/json";
            ctx.Response.ContentLength64 = b.Length;
            ctx.Response.OutputStream.Write(b, 0, b.Length);
            ctx.Response.Close();
        }

        static int Age(Entry e)
        {
            return (int)Math.Min(int.MaxValue, (DateTime.UtcNow - e.Seen).TotalSeconds);
        }

        bool Live(string code)
        {
            List<Conn> l;
            return _hubs.TryGetValue(code, out l) && l.Count > 0;
        }

        // ---------- 번호 · 우편함 ----------
        async Task Rendezvous(HttpListenerContext ctx, string op, System.Collections.Specialized.NameValueCollection f)
        {
            string code = f["code"] ?? "";
            List<Conn> push = null;
            string pushText = null;
            object reply;
            lock (_gate)
            {
                Entry e;
                _codes.TryGetValue(code, out e);
                switch (op)
                {
                    case "register":
                        string key = f["key"];
                        if (string.IsNullOrEmpty(key)) { Reply(ctx, new { error = "bad" }, 400); return; }
                        // 풀린 번호는 잊는다
                        foreach (var old in _codes.Values.Where(x => !x.Fixed && !Live(x.Code) && (DateTime.UtcNow - x.Seen).TotalMinutes > LapseMin).ToList())
                            _codes.Remove(old.Code);
                        if (!_codes.TryGetValue(code, out e) || e.Key != key)
                        {
                            do code = _rnd.Next(1000000).ToString("D6"); while (_codes.ContainsKey(code));
                            e = new Entry { Code = code, Key = key };
                            _codes[code] = e;
                        }
                        e.Cands = f["cands"] ?? "";
                        e.Fixed = f["fixed"] == "1";
                        e.Seen = DateTime.UtcNow;
                        reply = new { code };
                        break;
                    case "recv":
                        long after;
                        long.TryParse(f["after"], out after);
                        reply = new { msgs = e == null ? new object[0] : e.Box.Where(m => m.Key > after).Select(m => (object)new { id = m.Key, body = m.Value }).ToArray() };
                        break;
                    case "peer":
                        reply = new { cands = e != null ? e.Cands : "" };
                        break;
                    case "send":
                        if (e == null) { Reply(ctx, new { error = "nocode" }, 404); return; }
                        long id = ++_lastId;
                        e.Box.Add(new KeyValuePair<long, string>(id, f["body"] ?? ""));
                        if (e.Box.Count > BoxKeep) e.Box.RemoveAt(0);
                        if (_hubs.TryGetValue(code, out push)) push = push.ToList();
                        pushText = "msg " + id + " " + (f["body"] ?? "");
                        reply = new { live = Live(code), age = Age(e) };
                        break;
                    case "bye":
                        if (e != null && e.Key == f["key"]) e.Seen = DateTime.MinValue;
                        reply = new { };
                        break;
                    case "online":
                        var codes = (f["codes"] ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                        var ages = new Dictionary<string, int>();
                        foreach (var c in codes) if (_codes.TryGetValue(c, out e)) ages[c] = Age(e);
                        reply = new { ages, on = codes.Where(Live).ToArray() };
                        break;
                    default:
                        Reply(ctx, new { error = "bad" }, 404);
                        return;
                }
            }
            Reply(ctx, reply);
            if (push != null) foreach (var c in push) await c.Send(pushText);
        }

        // 켜짐 · 꺼짐을 그 번호를 지켜보는 허브들에 알린다
        void Presence(string code, bool on)
        {
            List<Conn> to;
            lock (_gate) to = _hubs.Values.SelectMany(l => l).Where(c => c.Watch.Contains(code)).ToList();
            foreach (var c in to) _ = c.Send((on ? "on " : "off ") + code);
        }

        async Task Hub(HttpListenerContext ctx)
        {
            string code = ctx.Request.QueryString["code"] ?? "", key = ctx.Request.QueryString["key"];
            Entry e;
            lock (_gate)
                if (!_codes.TryGetValue(code, out e) || e.Key != key) { End(ctx, 403); return; }
            var me = new Conn { Ws = (await ctx.AcceptWebSocketAsync(null, TimeSpan.FromSeconds(30))).WebSocket, Code = code };
            bool first;
            lock (_gate)
            {
                List<Conn> l;
                if (!_hubs.TryGetValue(code, out l)) _hubs[code] = l = new List<Conn>();
                l.Add(me);
                first = l.Count == 1;
            }
            if (first) Presence(code, true);
            try
            {
                while (true)
                {
                    var m = await ReadMessage(me.Ws);
                    if (m == null) break;
                    if (m.Item2 != WebSocketMessageType.Text) continue;
                    string[] p = Encoding.UTF8.GetString(m.Item1).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    if (p.Length == 0 || p[0] != "watch") continue;
                    string[] live;
                    lock (_gate)
                    {
                        me.Watch = new HashSet<string>(p.Skip(1));
                        live = me.Watch.Where(Live).ToArray();
                    }
                    await me.Send(string.Join(" ", new[] { "live" }.Concat(live)));
                }
            }
            finally
            {
                bool last;
                lock (_gate)
                {
                    var l = _hubs[code];
                    l.Remove(me);
                    last = l.Count == 0;
                    if (last) _hubs.Remove(code);
                }
                if (last) Presence(code, false);
                me.Ws.Dispose();
            }
        }

        // ---------- 중계 ----------
        async Task Relay(HttpListenerContext ctx, string room)
        {
            string role = ctx.Request.QueryString["role"];
            if (room.Length == 0 || (role != "a" && role != "b")) { End(ctx, 400); return; }
            int i = role == "a" ? 0 : 1;
            var me = new Conn { Ws = (await ctx.AcceptWebSocketAsync(null, TimeSpan.FromSeconds(30))).WebSocket };
            Conn[] ends;
            Conn old;
            lock (_gate)
            {
                if (!_rooms.TryGetValue(room, out ends)) _rooms[room] = ends = new Conn[2];
                old = ends[i];
                ends[i] = me;
            }
            // 같은 자리에 다시 들어오면 먼저 있던 끝은 닫는다
            if (old != null) old.Ws.Abort();
            try
            {
                while (true)
                {
                    var m = await ReadMessage(me.Ws);
                    if (m == null) break;
                    Conn other;
                    lock (_gate) other = ends[1 - i];
                    if (other != null) await other.Send(m.Item1, m.Item2);
                }
            }
            finally
            {
                lock (_gate)
                {
                    if (ends[i] == me) ends[i] = null;
                    if (ends[0] == null && ends[1] == null && _rooms.TryGetValue(room, out var now) && now == ends) _rooms.Remove(room);
                }
                me.Ws.Dispose();
            }
        }

        // 조각을 모아 메시지 하나. 닫히면 null
        static async Task<Tuple<byte[], WebSocketMessageType>> ReadMessage(WebSocket ws)
        {
            var buf = new byte[64 * 1024];
            var ms = new MemoryStream();
            try
            {
                while (true)
                {
                    var r = await ws.ReceiveAsync(new ArraySegment<byte>(buf), CancellationToken.None);
                    if (r.MessageType == WebSocketMessageType.Close) return null;
                    ms.Write(buf, 0, r.Count);
                    if (r.EndOfMessage) return Tuple.Create(ms.ToArray(), r.MessageType);
                }
            }
            catch { return null; }
        }

        // ---------- 계정 ----------
        static bool ValidId(string id)
        {
            return id.Length >= 4 && id.Length <= 20 && id.All(c => (c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') || c == '_' || c == '.' || c == '-');
        }

        object Account(string op, JsonElement j)
        {
            Func<string, string> s = n => j.ValueKind == JsonValueKind.Object && j.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
            string id = s("id"), lk = s("loginKey");
            if (string.IsNullOrEmpty(id) || string.IsNullOrEmpty(lk)) return new { error = "bad" };
            long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

            if (op == "create")
            {
                if (!ValidId(id)) return new { error = "badid" };
                if (_accts.ContainsKey(id)) return new { error = "taken" };
                if (string.IsNullOrEmpty(s("encS"))) return new { error = "bad" };
                var n = new Acct { Uid = Guid.NewGuid().ToString("N"), Id = id, LoginKey = lk, EncS = s("encS") };
                _accts[id] = n;
                return new { uid = n.Uid };
            }

            Acct a;
            if (!_accts.TryGetValue(id, out a)) return new { error = "wrong" };
            if (a.Until > now) return new { error = "locked", until = a.Until };
            if (a.LoginKey != lk)
            {
                if (++a.Fails < MaxFails) return new { error = "wrong" };
                a.Fails = 0;
                a.Until = now + LockMs;
                return new { error = "locked", until = a.Until };
            }
            a.Fails = 0;

            string code = s("code");
            switch (op)
            {
                case "login":
                    return new { uid = a.Uid, id = a.Id, encS = a.EncS, pcs = a.Pcs };
                case "relayok":
                    return new { };
                case "addpc":
                    if (string.IsNullOrEmpty(code)) return new { error = "bad" };
                    var pc = a.Pcs.FirstOrDefault(p => p.Code == code);
                    if (pc == null) a.Pcs.Add(pc = new Pc { Code = code, Added = now });
                    pc.Name = s("name") ?? "";
                    return new { pcs = a.Pcs };
                case "rmpc":
                    a.Pcs.RemoveAll(p => p.Code == code);
                    return new { pcs = a.Pcs };
                case "change":
                    string newId = s("newId"), nlk = s("newLoginKey"), nenc = s("newEncS");
                    if (string.IsNullOrEmpty(newId) || string.IsNullOrEmpty(nlk) || string.IsNullOrEmpty(nenc)) return new { error = "bad" };
                    if (!ValidId(newId)) return new { error = "badid" };
                    if (newId != id && _accts.ContainsKey(newId)) return new { error = "taken" };
                    _accts.Remove(id);
                    a.Id = newId; a.LoginKey = nlk; a.EncS = nenc;
                    _accts[newId] = a;
                    return new { };
                case "delete":
                    _accts.Remove(id);
                    return new { };
                default:
                    return new { error = "bad" };
            }
        }

        // ---------- STUN ----------
        static async Task Stun(UdpClient u)
        {
            while (true)
            {
                UdpReceiveResult r;
                try { r = await u.ReceiveAsync(); }
                catch (ObjectDisposedException) { return; }
                catch (SocketException) { continue; }
                byte[] q = r.Buffer;
                // Anything other than a Binding request carrying the cookie is dropped without a
                // reply.
                if (q.Length < 20 || q[0] != 0 || q[1] != 1 || BitConverter.ToUInt32(new[] { q[7], q[6], q[5], q[4] }, 0) != Cookie) continue;
                // Binding Success, XOR-MAPPED-ADDRESS (IPv4) 하나
                var a = new byte[32];
                // This answer always holds just one attribute. The STUN standard defines more,
                // such as an IPv6 address family, that this never sends.
                a[0] = 0x01; a[1] = 0x01; a[3] = 12;
                Buffer.BlockCopy(q, 4, a, 4, 16);
                a[21] = 0x20; a[23] = 8; a[25] = 0x01;
                int port = r.RemoteEndPoint.Port ^ (int)(Cookie >> 16);
                a[26] = (byte)(port >> 8); a[27] = (byte)port;
                byte[] ip = r.RemoteEndPoint.Address.MapToIPv4().GetAddressBytes();
                for (int k = 0; k < 4; k++) a[28 + k] = (byte)(ip[k] ^ a[4 + k]);
                try { await u.SendAsync(a, a.Length, r.RemoteEndPoint); } catch { }
            }
        }

        public void Dispose()
        {
            try { _http.Close(); } catch { }
            foreach (var u in _stun) u.Dispose();
        }
    }
}
