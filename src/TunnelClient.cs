using System;
using System.Net.WebSockets;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace Ixlaren
{
    /// <summary>보는 쪽의 터널 끝. 상대가 알려 준 빠른 터널 주소로 wss 접속을 시간 안에 되풀이한다.</summary>
    public sealed class TunnelClient : WsLink
    {
        private static readonly Regex QuickTunnel = new Regex(@"^https://[a-z0-9]+(-[a-z0-9]+)*\.trycloudflare\.com/?$");

        // 서버 우편함으로 온 주소를 믿는 유일한 확인: Cloudflare 빠른 터널 주소만
        public static bool ValidUrl(string url)
        {
            return url != null && QuickTunnel.IsMatch(url);
        }

        public async Task ConnectAsync(string url, TimeSpan timeout, CancellationToken ct)
        {
            var end = DateTime.UtcNow + timeout;
            var uri = new Uri("wss://" + new Uri(url).Host + "/");
            while (!_closed && !ct.IsCancellationRequested && DateTime.UtcNow < end)
            {
                var ws = new ClientWebSocket();
                ws.Options.KeepAliveInterval = TimeSpan.FromSeconds(20);
                try
                {
                    using (var cts = CancellationTokenSource.CreateLinkedTokenSource(ct))
                    {
                        cts.CancelAfter(TimeSpan.FromSeconds(10));
                        await ws.ConnectAsync(uri, cts.Token).ConfigureAwait(false);
                    }
                    Begin(ws);
                    return;
                }
                catch
                {
                    ws.Dispose();
                }
                // 터널 주소가 퍼지기까지 몇 초 걸리므로 잠깐 쉬고 다시
                try { await Task.Delay(2000, ct).ConfigureAwait(false); } catch { return; }
            }
        }
    }
}
