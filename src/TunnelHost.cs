using System;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace Ixlaren
{
    /// <summary>
    /// 받는 쪽의 터널 끝. 127.0.0.1 에 웹소켓 입구를 열고 cloudflared 를 빠른 터널로 돌려
    /// 그것이 알려 주는 https 주소(PublicUrl)를 받는다. 상대가 들어오면 IsOpen.
    /// </summary>
    public sealed class TunnelHost : WsLink
    {
        /// <summary>
        /// Only quick-tunnel hostnames match; the match is lowercased when stored.
        /// </summary>
        private static readonly Regex UrlRx = new Regex(@"https://[a-z0-9-]+\.trycloudflare\.com", RegexOptions.IgnoreCase);

        private HttpListener _http;
        private Process _proc;
        private int _joined;

        public string PublicUrl { get; private set; }

        public async Task<bool> OpenAsync(CancellationToken ct)
        {
            try
            {
                // The port is released before HttpListener takes it. If another process grabs it
                // in between, Start throws and this returns false.
                int port = FreePort();
                _http = new HttpListener();
                // Bound to loopback only; cloudflared forwards public traffic to it.
                _http.Prefixes.Add("http://127.0.0.1:" + port + "/");
                _http.Start();
                // The accept loop starts before cloudflared so the first forwarded request finds a
                // listener.
                _ = Task.Run(AcceptLoop);

                // The first result wins: the address, or null on process exit or cancellation.
                var found = new TaskCompletionSource<string>();
                _proc = new Process
                {
                    StartInfo = new ProcessStartInfo(Cloudflared.Exe, "tunnel --no-autoupdate --url http://127.0.0.1:" + port)
                    {
                        UseShellExecute = false,
                        CreateNoWindow = true,
                        RedirectStandardError = true,
                        RedirectStandardOutput = true,
                    },
                };
                // 주소는 보통 stderr 의 안내 상자 안에 한 번 나온다
                DataReceivedEventHandler look = (s, e) =>
                {
                    if (e.Data == null) return;
                    var m = UrlRx.Match(e.Data);
                    if (m.Success) found.TrySetResult(m.Value.ToLowerInvariant());
                };
                _proc.ErrorDataReceived += look;
                _proc.OutputDataReceived += look;
                _proc.EnableRaisingEvents = true;
                _proc.Exited += (s, e) => found.TrySetResult(null);
                _proc.Start();
                // Both streams are read because the address can appear on either; reading also
                // stops the pipes from filling.
                _proc.BeginErrorReadLine();
                _proc.BeginOutputReadLine();

                using (ct.Register(() => found.TrySetResult(null)))
                {
                    // After 60 seconds without an address PublicUrl stays null, and cloudflared
                    // keeps running until Dispose.
                    var w = await Task.WhenAny(found.Task, Task.Delay(TimeSpan.FromSeconds(60))).ConfigureAwait(false);
                    PublicUrl = w == found.Task ? found.Task.Result : null;
                }
                if (PublicUrl == null) Log.Write("밖으로 가는 길: cloudflared 가 주소를 주지 않음");
                // Also false if the link was closed while waiting.
                return PublicUrl != null && !_closed;
            }
            catch (Exception ex)
            {
                Log.Write("밖으로 가는 길 열기 실패 " + ex.Message);
                return false;
            }
        }

        // 첫 웹소켓 손님 하나만 받는다
        private async Task AcceptLoop()
        {
            while (!_closed)
            {
                HttpListenerContext ctx;
                // GetContextAsync throws once the listener is closed, which ends the loop.
                try { ctx = await _http.GetContextAsync().ConfigureAwait(false); }
                catch { return; }
                // CompareExchange lets only the first websocket request take the slot; other
                // requests and later guests get 404.
                if (!ctx.Request.IsWebSocketRequest || Interlocked.CompareExchange(ref _joined, 1, 0) != 0)
                {
                    ctx.Response.StatusCode = 404;
                    ctx.Response.Close();
                    continue;
                }
                try
                {
                    var wsc = await ctx.AcceptWebSocketAsync(null, TimeSpan.FromSeconds(20)).ConfigureAwait(false);
                    Begin(wsc.WebSocket);
                }
                catch { Interlocked.Exchange(ref _joined, 0); }
            }
        }

        private static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        public override void Dispose()
        {
            base.Dispose();
            try { if (_http != null) _http.Close(); } catch { }
            try { if (_proc != null && !_proc.HasExited) _proc.Kill(); } catch { }
            try { if (_proc != null) _proc.Dispose(); } catch { }
        }
    }
}
