/*
 * Carries text and binary messages between two peers through a WebSocket relay server.
 * ConnectAsync opens the socket for a room and starts a background receive loop. That loop
 * reassembles fragmented messages and raises TextReceived or BinaryReceived. Sends from any thread
 * are serialized. Dispose marks the link closed and sends a normal close before disposing the
 * socket.
 */
using System;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Ixlaren {
	// 중계.
	public sealed class Relay : IRelayLink, IDisposable {
		public static readonly string BaseUrl = Server.Address("wss://relay.example/api/relay/");

		// 중계를 쓸지
		public const bool Enabled = true;

		private ClientWebSocket _ws;
		private readonly SemaphoreSlim _sendLock = new SemaphoreSlim(1, 1);
		private volatile bool _closed;

		public event Action<string> TextReceived;   // payload 문자열
		public event Action<byte[]> BinaryReceived; // 화면 방송의 바이너리 프레임

		public bool Denied { get; private set; } // 마지막 접속이 403으로 거절되었다

		public Relay() { }

		// 입구 이름
		public static string RoomName(string a, string b) => string.CompareOrdinal(a, b) < 0 ? a + "-" + b : b + "-" + a;

		/// <summary>
		/// The first flag picks role a or b in the query string. The attempt is cancelled after
		/// eight seconds, and any failure returns false with the socket discarded.
		/// </summary>
		public async Task<bool> ConnectAsync(string room, bool first) {
			try {
				_ws = new ClientWebSocket();
				_ws.Options.KeepAliveInterval = TimeSpan.FromSeconds(20); // Cloudflare의 유휴 시간으로 들어오는 끊김을 이 소켓 쪽에서 막는 자리
				using(var cts = new CancellationTokenSource(TimeSpan.FromSeconds(8)))
					await _ws.ConnectAsync(new Uri(BaseUrl + room + "?role=" + (first ? "a" : "b")), cts.Token);
				Denied = false;
				// Not awaited: the loop runs until the socket closes, Dispose sets _closed, or a
				// receive throws.
				Task.Run(ReceiveLoop);
				return true;
			} catch(Exception ex) {
				// A rejection is recognised only by "403" appearing in the text of the exception
				// or inner exception message.
				Denied = (ex.Message + (ex.InnerException != null ? " " + ex.InnerException.Message : "")).Contains("403");
				try { _ws.Dispose(); } catch { }
				_ws = null;
				return false;
			}
		}

		private async Task ReceiveLoop() {
			// Messages larger than the 64 KiB buffer arrive in several pieces; each stream
			// collects pieces until EndOfMessage and is then emptied for the next message.
			var buf = new byte[64 * 1024];
			var text = new MemoryStream();
			var bin = new MemoryStream();
			while(!_closed && _ws != null && _ws.State == WebSocketState.Open) {
				WebSocketReceiveResult r;
				try { r = await _ws.ReceiveAsync(new ArraySegment<byte>(buf), CancellationToken.None); }
				catch { break; }
				if(r.MessageType == WebSocketMessageType.Close) return;
				if(r.MessageType == WebSocketMessageType.Text) {
					text.Write(buf, 0, r.Count);
					if(r.EndOfMessage) {
						var s = Encoding.UTF8.GetString(text.ToArray());
						text.SetLength(0);
						// The handler is copied before the check so an unsubscribe cannot null it
						// between check and call. Handler exceptions are swallowed so they do not
						// end the loop.
						var h = TextReceived; if(h != null) { try { h(s); } catch { } }
					}
				} else {
					bin.Write(buf, 0, r.Count);
					if(r.EndOfMessage) {
						var b = bin.ToArray();
						bin.SetLength(0);
						var h = BinaryReceived; if(h != null) { try { h(b); } catch { } }
					}
				}
			}
		}

		public bool IsOpen => _ws != null && _ws.State == WebSocketState.Open;

		public Task SendTextAsync(string s) => SendAsync(Encoding.UTF8.GetBytes(s), WebSocketMessageType.Text);
		public Task SendBinaryAsync(byte[] data) => SendAsync(data, WebSocketMessageType.Binary);

		private async Task SendAsync(byte[] data, WebSocketMessageType type) {
			if(!IsOpen) return;
			// ClientWebSocket allows only one send in progress at a time, so concurrent callers
			// queue here.
			await _sendLock.WaitAsync().ConfigureAwait(false);
			try {
				using(var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10)))
					await _ws.SendAsync(new ArraySegment<byte>(data), type, true, cts.Token).ConfigureAwait(false);
			} catch { } finally { _sendLock.Release(); }
		}

		public void Dispose() {
			_closed = true;
			var ws = _ws; _ws = null;
			if(ws == null) return;
			try {
				if(ws.State == WebSocketState.Open)
					ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "bye", CancellationToken.None).Wait(1000); // 이쪽이 끊었다는 표식을 보내고 기다린 뒤 닫는다
			} catch { }
			try { ws.Dispose(); } catch { }
		}
	}
}
