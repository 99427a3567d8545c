using System;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Ixlaren
{
    /// <summary>
    /// 웹소켓 하나로 된 길. 터널의 두 끝(TunnelHost, TunnelClient)만 이것을 잇는다 —
    /// Session 은 _relay is WsLink 로 터널과 서버 중계를 가른다.
    /// Session.SendFrame 이 보내기를 기다리며 막히므로 await 는 모두 ConfigureAwait(false).
    /// </summary>
    public abstract class WsLink : IRelayLink
    {
        private WebSocket _ws;
        private readonly SemaphoreSlim _sendLock = new SemaphoreSlim(1, 1);
        protected volatile bool _closed;

        public event Action<string> TextReceived;
        public event Action<byte[]> BinaryReceived;

        public bool IsOpen { get { var ws = _ws; return ws != null && ws.State == WebSocketState.Open; } }

        // 이어진 소켓을 받아 듣기 시작
        protected void Begin(WebSocket ws)
        {
            _ws = ws;
            // Receiving runs on the thread pool, so Begin returns at once. The socket is passed in
            // so that the loop keeps its own reference after Dispose clears _ws.
            Task.Run(() => ReceiveLoop(ws));
        }

        private async Task ReceiveLoop(WebSocket ws)
        {
            // Text and binary are gathered in separate streams. Fragments are appended until
            // EndOfMessage, so each event gets exactly one whole message.
            var buf = new byte[64 * 1024];
            var text = new MemoryStream();
            var bin = new MemoryStream();
            while (!_closed && ws.State == WebSocketState.Open)
            {
                WebSocketReceiveResult r;
                try { r = await ws.ReceiveAsync(new ArraySegment<byte>(buf), CancellationToken.None).ConfigureAwait(false); }
                catch { break; }
                if (r.MessageType == WebSocketMessageType.Close) return;
                var part = r.MessageType == WebSocketMessageType.Text ? text : bin;
                part.Write(buf, 0, r.Count);
                if (!r.EndOfMessage) continue;
                byte[] b = part.ToArray();
                // Reset, not replaced, so the same stream gathers the next message.
                part.SetLength(0);
                try
                {
                    if (r.MessageType == WebSocketMessageType.Text)
                    {
                        // The handler is copied first so an unsubscribe between the null check and
                        // the call cannot make it null.
                        var h = TextReceived; if (h != null) h(Encoding.UTF8.GetString(b));
                    }
                    else
                    {
                        var h = BinaryReceived; if (h != null) h(b);
                    }
                }
                catch { }
            }
        }

        public Task SendTextAsync(string s) { return SendAsync(Encoding.UTF8.GetBytes(s), WebSocketMessageType.Text); }
        public Task SendBinaryAsync(byte[] data) { return SendAsync(data, WebSocketMessageType.Binary); }

        // 웹소켓은 한 번에 하나만 보낼 수 있다
        private async Task SendAsync(byte[] data, WebSocketMessageType type)
        {
            var ws = _ws;
            // Sends before Begin or after the socket leaves Open are dropped without any error.
            if (ws == null || ws.State != WebSocketState.Open) return;
            await _sendLock.WaitAsync().ConfigureAwait(false);
            try
            {
                // A send that fails or takes over 10 seconds is swallowed. The lock is still
                // released in finally.
                using (var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10)))
                    await ws.SendAsync(new ArraySegment<byte>(data), type, true, cts.Token).ConfigureAwait(false);
            }
            catch { }
            finally { _sendLock.Release(); }
        }

        public virtual void Dispose()
        {
            _closed = true;
            // _ws is cleared before closing so IsOpen turns false and new sends are dropped at
            // once.
            var ws = _ws; _ws = null;
            Close(ws);
        }

        // 이쪽이 끊는다는 표시를 보내고 잠깐 기다린 뒤 닫는다 (Hub 도 같이 쓴다)
        internal static void Close(WebSocket ws)
        {
            if (ws == null) return;
            try
            {
                if (ws.State == WebSocketState.Open)
                    ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "bye", CancellationToken.None).Wait(1000);
            }
            catch { }
            try { ws.Dispose(); } catch { }
        }
    }
}
