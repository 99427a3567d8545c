using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Ixlaren
{
    /// <summary>
    /// 서버와의 신호선(웹소켓 하나). 내 번호로 온 소식과 지켜보는 번호들의 켜짐 · 꺼짐을 바로 받는다.
    /// 이벤트는 이 선의 스레드에서 난다. 끊기면 스스로 다시 잇고, 이어질 때마다 StateChanged(true).
    /// 서버에서 오는 글: "msg &lt;id&gt; &lt;body&gt;", "on &lt;code&gt;", "off &lt;code&gt;", "live &lt;code&gt; ...". 보내는 글: "watch &lt;code&gt; ...".
    /// </summary>
    public sealed class Hub : IDisposable
    {
        private static readonly string Url = Server.Address("wss://server.example/api/hub");

        private readonly string _key;
        private readonly CancellationTokenSource _cts = new CancellationTokenSource();
        private readonly SemaphoreSlim _sendLock = new SemaphoreSlim(1, 1);
        private volatile ClientWebSocket _ws;
        private volatile string[] _watch = new string[0];
        private volatile bool _connected;
        private int _started;

        public string Code { get; private set; }
        public bool Connected { get { return _connected; } }

        public event Action<bool> StateChanged;
        public event Action<long, string> MessageReceived;
        public event Action<string, bool> PresenceChanged;
        public event Action<IEnumerable<string>> LiveList;

        public Hub(string code, string key)
        {
            Code = code;
            _key = key;
        }

        public void Start()
        {
            if (Interlocked.Exchange(ref _started, 1) == 0) Task.Run(Loop);
        }

        // 지켜볼 번호를 바꾼다. 붙어 있으면 바로 알리고, 다시 이어질 때도 알린다
        public void Watch(IEnumerable<string> codes)
        {
            _watch = codes.Distinct().ToArray();
            var ws = _ws;
            if (ws != null) _ = SendWatch(ws);
        }

        private async Task Loop()
        {
            var ct = _cts.Token;
            while (!ct.IsCancellationRequested)
            {
                var ws = new ClientWebSocket();
                ws.Options.KeepAliveInterval = TimeSpan.FromSeconds(20);
                try
                {
                    using (var t = CancellationTokenSource.CreateLinkedTokenSource(ct))
                    {
                        t.CancelAfter(TimeSpan.FromSeconds(10));
                        await ws.ConnectAsync(new Uri(Url + "?code=" + Uri.EscapeDataString(Code) + "&key=" + Uri.EscapeDataString(_key)), t.Token).ConfigureAwait(false);
                    }
                    _ws = ws;
                    _connected = true;
                    Raise(StateChanged, true);
                    await SendWatch(ws).ConfigureAwait(false);
                    await Receive(ws).ConfigureAwait(false);
                }
                catch { }
                _ws = null;
                try { ws.Dispose(); } catch { }
                if (_connected)
                {
                    _connected = false;
                    Raise(StateChanged, false);
                }
                try { await Task.Delay(3000, ct).ConfigureAwait(false); } catch { }
            }
        }

        private async Task Receive(ClientWebSocket ws)
        {
            var buf = new byte[16 * 1024];
            var text = new MemoryStream();
            while (ws.State == WebSocketState.Open)
            {
                var r = await ws.ReceiveAsync(new ArraySegment<byte>(buf), CancellationToken.None).ConfigureAwait(false);
                if (r.MessageType == WebSocketMessageType.Close) return;
                text.Write(buf, 0, r.Count);
                if (!r.EndOfMessage) continue;
                string s = Encoding.UTF8.GetString(text.ToArray());
                text.SetLength(0);
                string[] p = s.Split(new[] { ' ' }, 3);
                long id;
                if (p[0] == "msg" && p.Length == 3 && long.TryParse(p[1], out id))
                {
                    var h = MessageReceived; if (h != null) { try { h(id, p[2]); } catch { } }
                }
                else if ((p[0] == "on" || p[0] == "off") && p.Length == 2)
                {
                    var h = PresenceChanged; if (h != null) { try { h(p[1], p[0] == "on"); } catch { } }
                }
                else if (p[0] == "live")
                {
                    var h = LiveList; if (h != null) { try { h(s.Split(' ').Skip(1).Where(c => c.Length > 0).ToList()); } catch { } }
                }
            }
        }

        private async Task SendWatch(ClientWebSocket ws)
        {
            byte[] b = Encoding.UTF8.GetBytes(string.Join(" ", new[] { "watch" }.Concat(_watch)));
            await _sendLock.WaitAsync().ConfigureAwait(false);
            try { await ws.SendAsync(new ArraySegment<byte>(b), WebSocketMessageType.Text, true, _cts.Token).ConfigureAwait(false); }
            catch { }
            finally { _sendLock.Release(); }
        }

        private static void Raise(Action<bool> h, bool on)
        {
            if (h != null) { try { h(on); } catch { } }
        }

        public void Dispose()
        {
            _cts.Cancel();
            var ws = _ws; _ws = null;
            WsLink.Close(ws);
        }
    }
}
