using System;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace Ixlaren
{
    /// <summary>Cloudflare 가 배포하는 Windows 판 cloudflared 를 처음 한 번 Ixlaren_Data 에 받아 둔다.</summary>
    public static class Cloudflared
    {
        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromMinutes(10) };

        public static string Exe
        {
            get { return Path.Combine(DataStore.Dir, "cloudflared.exe"); }
        }

        public static bool Ready
        {
            get { return File.Exists(Exe); }
        }

        private static string DownloadUrl
        {
            get
            {
                return "https://github.com/cloudflare/cloudflared/releases/latest/download/cloudflared-windows-"
                    + (Environment.Is64BitOperatingSystem ? "amd64" : "386") + ".exe";
            }
        }

        // percent 는 부른 쪽의 문맥(UI 스레드)에서 불린다
        public static async Task<bool> EnsureAsync(Action<int> percent, CancellationToken ct)
        {
            if (Ready) return true;
            IProgress<int> report = new Progress<int>(percent);
            string part = Exe + ".part";
            try
            {
                Directory.CreateDirectory(DataStore.Dir);
                using (var res = await Http.GetAsync(DownloadUrl, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false))
                {
                    res.EnsureSuccessStatusCode();
                    long total = res.Content.Headers.ContentLength ?? 0;
                    using (var src = await res.Content.ReadAsStreamAsync().ConfigureAwait(false))
                    using (var dst = File.Create(part))
                    {
                        var buf = new byte[81920];
                        long got = 0;
                        int last = -1, n;
                        while ((n = await src.ReadAsync(buf, 0, buf.Length, ct).ConfigureAwait(false)) > 0)
                        {
                            await dst.WriteAsync(buf, 0, n, ct).ConfigureAwait(false);
                            got += n;
                            int p = total > 0 ? (int)(got * 100 / total) : 0;
                            if (p != last) { last = p; report.Report(p); }
                        }
                    }
                }
                if (File.Exists(Exe)) File.Delete(Exe);
                File.Move(part, Exe);
                return true;
            }
            catch (Exception ex)
            {
                Log.Write("cloudflared 받기 실패 " + ex.Message);
                try { File.Delete(part); } catch { }
                return false;
            }
        }
    }
}
