using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;

namespace Ixlaren
{
    /// <summary>
    /// Checks for and downloads updates.
    ///   latest.json : {"version":"1.2.0","date":"...","size":123456}
    ///   Ixlaren.exe    : the new edition
    /// </summary>
    internal static class UpdateService
    {
        public static readonly string LatestUrl = Server.Address("https://updates.example/latest.json");
        public static readonly string DownloadUrl = Server.Address("https://updates.example/Ixlaren.exe");
        public static readonly string SetupUrl = Server.Address("https://updates.example/Ixlaren_setup.exe");
        public const string PageUrl = "https://homepage.example/ixlaren/";

        /// <summary>Run as this file name right after an update, to say so and delete the old file.</summary>
        public const string UpdatedArg = "--updated";

        private static bool _running;

        /// <summary>Quiet check at startup. Stays silent unless there is something to offer.</summary>
        public static async Task AutoCheckAsync(Window owner, Func<bool> isBusy)
        {
            LatestInfo latest = await FetchLatestAsync(8000);
            if (latest == null || !IsNewer(latest.Version)) return;
            // Busy is checked after the fetch, since work may have started during the
            // up-to-8-second wait.
            if (isBusy()) return;

            OfferUpdate(owner, latest);
        }

        /// <summary>Check started from the version pill. Says so whether or not there is anything to do.</summary>
        public static async Task ManualCheckAsync(Window owner, Func<bool> isBusy)
        {
            // _running is only set by the update runners, so this blocks a manual check while a
            // download or swap is under way, not a second check.
            if (_running) return;

            Mouse.OverrideCursor = Cursors.Wait;
            LatestInfo latest;
            try { latest = await FetchLatestAsync(10000); }
            finally { Mouse.OverrideCursor = null; }

            if (latest == null)
            {
                if (MessageDialog.Ask(owner, "새 버전을 확인하지 못했습니다",
                    "업데이트 서버(updates.example)에 연결하지 못했습니다.\n" +
                    "인터넷 연결이나 기관 네트워크 차단 여부를 확인해 주세요.\n\n" +
                    "새 버전은 홈페이지에서 직접 받을 수도 있습니다.",
                    "홈페이지 열기", "닫기"))
                    AppInfo.OpenUrl(PageUrl);
                return;
            }

            if (IsNewer(latest.Version))
            {
                if (isBusy()) // do not swap the file while work is in progress
                {
                    MessageDialog.Show(owner, "새 버전이 있습니다",
                        "새 버전 " + latest.Version + IGa(latest.Version) + " 있습니다.\n" +
                        "지금은 작업이 진행 중이라 업데이트할 수 없습니다. " +
                        "작업이 끝난 뒤 버전 알약을 다시 눌러 주세요.");
                    return;
                }
                OfferUpdate(owner, latest);
            }
            else
            {
                MessageDialog.Show(owner, "최신 버전입니다",
                    "지금 버전 " + AppInfo.Version + IGa(AppInfo.Version) + " 최신입니다." +
                    (string.IsNullOrEmpty(latest.Date) ? "" : "\n(최근 배포일 " + latest.Date + ")") +
                    "\n\n프로그램을 켤 때마다 새 버전을 자동으로 확인합니다.");
            }
        }

        /// <summary>Called at startup after an update restart. Deletes the old file and the
        ///  installer's temp folder, then says the update is done.</summary>
        public static void AfterUpdate(Window owner)
        {
            string old = Path.Combine(Path.GetDirectoryName(CurrentExePath()), OldExeName());

            TryDeleteDir(SetupTempDir); // the installer has had its turn

            bool removed = false;
            // The old process may still hold the file for a moment after the restart, so deletion
            // is retried up to 10 times, 300 ms apart, about 3 seconds in all.
            for (int i = 0; i < 10 && File.Exists(old); i++)
            {
                try { File.Delete(old); removed = true; }
                catch { Thread.Sleep(300); }
            }

            MessageDialog.Show(owner, "업데이트했습니다",
                "리모을(를) " + AppInfo.Version + EuroRo(AppInfo.Version) + " 업데이트했습니다." +
                (removed || !File.Exists(old) ? "" : "\n\n예전 파일 " + OldExeName() +
                    "을(를) 지우지 못했습니다. 필요 없으면 직접 지워 주세요."));
        }

        private static void OfferUpdate(Window owner, LatestInfo latest)
        {
            if (!MessageDialog.Ask(owner, "새 버전이 있습니다",
                "지금 " + AppInfo.Version + "  →  새 버전 " + latest.Version +
                (string.IsNullOrEmpty(latest.Date) ? "" : "  (" + latest.Date + ")") + "\n\n" +
                "[지금 업데이트]를 누르면 새 파일을 받아 바꾼 뒤 프로그램을 다시 시작합니다.",
                "지금 업데이트", "나중에")) return;

            // The installer route needs both an installed copy and a setup hash; otherwise the
            // single file is swapped in place, even for an installed copy.
            if (AppInfo.IsInstalled && !string.IsNullOrEmpty(latest.SetupSha256))
                RunSetupUpdateAsync(owner, latest);
            else
                RunUpdateAsync(owner, latest);
        }

        private static string SetupTempDir => Path.Combine(Path.GetTempPath(), "ixlaren-update");

        /// <summary>
        /// Installed build: download the verified setup file and let the installer replace what
        /// is in Program Files. Never moves or deletes installed files itself.
        /// </summary>
        private static async Task RunSetupUpdateAsync(Window owner, LatestInfo latest)
        {
            if (_running) return;
            _running = true;
            string setup = Path.Combine(SetupTempDir, "Ixlaren_setup.exe");

            Mouse.OverrideCursor = Cursors.Wait;
            try
            {
                Directory.CreateDirectory(SetupTempDir);
                // The version in the query string makes each release a distinct URL, so a cache
                // cannot hand back an older installer.
                await DownloadVerifiedAsync(SetupUrl + "?v=" + Uri.EscapeDataString(latest.Version ?? ""),
                    setup, latest.SetupSize, latest.SetupSha256);

                // The installer is handed the files with no prompts and no reboot, and this
                // process exits at once so the installed files are not locked.
                Process.Start(new ProcessStartInfo(setup,
                    "/VERYSILENT /SUPPRESSMSGBOXES /NORESTART") { UseShellExecute = true });

                Mouse.OverrideCursor = null;
                // Quitting is set before Shutdown, presumably so close handlers let the window go
                // without prompting; the installer is already running and needs the files free.
                App.Quitting = true;
                Application.Current.Shutdown();
            }
            catch (Exception ex)
            {
                Mouse.OverrideCursor = null;
                TryDeleteDir(SetupTempDir);
                if (MessageDialog.Ask(owner, "업데이트하지 못했습니다",
                    "원인: " + ex.Message + "\n\n지금 쓰던 버전은 그대로입니다.\n" +
                    "홈페이지에서 직접 받을 수도 있습니다.", "홈페이지 열기", "닫기"))
                    AppInfo.OpenUrl(PageUrl);
            }
            finally { _running = false; }
        }

        /// <summary>Downloads, then checks size and SHA-256.</summary>
        private static async Task DownloadVerifiedAsync(string url, string file, long size, string sha)
        {
            // A leftover file from an earlier attempt would otherwise be measured and hashed if
            // the download wrote nothing.
            TryDelete(file);

            using (var wc = new WebClient())
            {
                Task download = wc.DownloadFileTaskAsync(new Uri(url), file);
                // WebClient has no timeout for file downloads, so a 2-minute delay races the
                // download; cancelling leaves a partial file, which the caller's catch deletes.
                Task finished = await Task.WhenAny(download, Task.Delay(120000));
                if (finished != download)
                {
                    wc.CancelAsync();
                    throw new TimeoutException("2분 안에 내려받지 못했습니다.");
                }
                await download;
            }

            var got = new FileInfo(file);
            // A size of 0 or less, or an empty hash, skips that check, so a latest.json without
            // those fields installs whatever arrives.
            if (size > 0 && got.Length != size)
                throw new InvalidDataException("받은 파일 크기가 다릅니다. (받음 " + got.Length + " / 정상 " + size + ")");

            // The hex digest is lower case; the comparison ignores case so an upper-case hash in
            // latest.json still matches.
            if (!string.IsNullOrEmpty(sha) && !string.Equals(Sha256Of(file), sha, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("받은 파일의 확인값(SHA-256)이 맞지 않습니다. 파일이 깨졌을 수 있습니다.");
        }

        private static void TryDeleteDir(string d)
        {
            try { if (Directory.Exists(d)) Directory.Delete(d, true); } catch { }
        }

        private static async Task RunUpdateAsync(Window owner, LatestInfo latest)
        {
            if (_running) return;
            _running = true;

            string exe = CurrentExePath();
            string dir = Path.GetDirectoryName(exe);
            string newFile = Path.Combine(dir, Path.GetFileNameWithoutExtension(exe) + ".new.exe");
            string oldFile = Path.Combine(dir, OldExeName());

            Mouse.OverrideCursor = Cursors.Wait;
            try
            {
                await DownloadVerifiedAsync(DownloadUrl + "?v=" + Uri.EscapeDataString(latest.Version ?? ""),
                    newFile, latest.Size, latest.Sha256);

                // The new file has no saved settings of its own. Carry yours over.
                byte[] cfg = Payload.Read(exe);
                // Payload.Read returns null when the running file carries no saved settings; the
                // new file is then left exactly as downloaded.
                if (cfg != null) File.WriteAllBytes(newFile, Payload.Append(File.ReadAllBytes(newFile), cfg));

                // Move the running file aside, then put the new one in its place.
                TryDelete(oldFile);
                // The running executable cannot be overwritten or deleted, but Windows lets it be
                // renamed, so it moves aside first and the new file takes its name.
                File.Move(exe, oldFile);
                try
                {
                    File.Move(newFile, exe);
                }
                catch
                {
                    // Could not move the new file in - put the old one back and say so.
                    try { File.Move(oldFile, exe); } catch { }
                    throw;
                }

                // The restart runs the new file under the original name; UpdatedArg makes it call
                // AfterUpdate, which deletes the .old.exe left behind here.
                Process.Start(new ProcessStartInfo(exe, UpdatedArg)
                { UseShellExecute = true, WorkingDirectory = dir });

                Mouse.OverrideCursor = null;
                App.Quitting = true;
                Application.Current.Shutdown();
            }
            catch (Exception ex)
            {
                Mouse.OverrideCursor = null;
                TryDelete(newFile);
                if (MessageDialog.Ask(owner, "업데이트하지 못했습니다",
                    "원인: " + ex.Message + "\n\n지금 쓰던 버전은 그대로입니다.\n" +
                    "홈페이지에서 직접 받을 수도 있습니다.", "홈페이지 열기", "닫기"))
                    AppInfo.OpenUrl(PageUrl);
            }
            finally { _running = false; }
        }

        /// <summary>서버가 올리는 최신 버전 안내 파일을 받아 준다. 못 받으면 null.</summary>
        public static Task<LatestInfo> LatestAsync() => FetchLatestAsync(10000);

        // ---- 원격으로 시키는 업데이트 -------------------------------------

        /// <summary>
        /// 원격으로 시킨 업데이트를 묻지도 기다리지도 않고 그대로 한다.
        /// 성공하면 프로그램이 다시 시작되고, 못 하면 쓰던 대로다.
        /// </summary>
        /// <param name="latest">받을 판.</param>
        /// <param name="beforeQuit">다시 시작하기 전에 프로그램의 설정을 마저 저장할 일.</param>
        /// <param name="keepArgs">다시 시작할 때 붙여 줄 낱말들.</param>
        /// <returns>못 했으면 짧은 까닭, 되면 null. (어차피 되면 이 프로그램은 없어진다.)</returns>
        public static async Task<string> RunQuietAsync(LatestInfo latest, Action beforeQuit, string keepArgs)
        {
            if (_running) return "이미 업데이트하는 중입니다.";

            _running = true;
            string exe = CurrentExePath();
            string dir = Path.GetDirectoryName(exe);
            string newFile = Path.Combine(dir, Path.GetFileNameWithoutExtension(exe) + ".new.exe");
            string oldFile = Path.Combine(dir, OldExeName());
            // Decided once up front; the setup path and the file swap path never mix in one run.
            bool installed = AppInfo.IsInstalled && !string.IsNullOrEmpty(latest.SetupSha256);

            try
            {
                if (installed)
                {
                    // 설치된 것을 고치는 일이라, 설치 프로그램이 한다.
                    string setup = Path.Combine(SetupTempDir, "Ixlaren_setup.exe");
                    Directory.CreateDirectory(SetupTempDir);
                    await DownloadVerifiedAsync(SetupUrl + "?v=" + Uri.EscapeDataString(latest.Version ?? ""),
                        setup, latest.SetupSize, latest.SetupSha256);
                    Log.Write("원격 업데이트: 설치 파일 받음 " + latest.Version);

                    // beforeQuit runs only after the download and checks pass, so a failed update
                    // leaves settings unsaved and the program running as before.
                    if (beforeQuit != null) beforeQuit();
                    Process.Start(new ProcessStartInfo(setup,
                        "/VERYSILENT /SUPPRESSMSGBOXES /NORESTART") { UseShellExecute = true });
                }
                else
                {
                    await DownloadVerifiedAsync(DownloadUrl + "?v=" + Uri.EscapeDataString(latest.Version ?? ""),
                        newFile, latest.Size, latest.Sha256);

                    byte[] cfg = Payload.Read(exe);          // 새 파일에는 설정이 없으니 옮겨 둔다
                    if (cfg != null) File.WriteAllBytes(newFile, Payload.Append(File.ReadAllBytes(newFile), cfg));

                    TryDelete(oldFile);
                    File.Move(exe, oldFile);
                    try { File.Move(newFile, exe); }
                    catch
                    {
                        try { File.Move(oldFile, exe); } catch { }
                        throw;
                    }
                    Log.Write("원격 업데이트: 파일 바꿈 " + latest.Version);

                    if (beforeQuit != null) beforeQuit();
                    // UpdatedArg comes first; keepArgs is appended with a single space and is not
                    // quoted.
                    string args = UpdatedArg + (string.IsNullOrEmpty(keepArgs) ? "" : " " + keepArgs);
                    Process.Start(new ProcessStartInfo(exe, args)
                    { UseShellExecute = true, WorkingDirectory = dir });
                }

                App.Quitting = true;
                Application.Current.Shutdown();
                // Shutdown only schedules the exit, so null still reaches the caller before the
                // process ends.
                return null;
            }
            catch (Exception ex)
            {
                TryDelete(newFile);
                // Clears both possible leftovers, since which path failed is not tracked here.
                TryDeleteDir(SetupTempDir);
                Log.Write("원격 업데이트 실패: " + ex.Message);
                return ex.Message;
            }
            finally { _running = false; }
        }

        private static async Task<LatestInfo> FetchLatestAsync(int timeoutMs)
        {
            try
            {
                // Adds TLS 1.2 to whatever protocols are already enabled, which older .NET
                // Framework defaults may lack.
                System.Net.ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
                using (var wc = new WebClient())
                {
                    wc.Headers[HttpRequestHeader.CacheControl] = "no-cache";
                    // A cache in front of the server can hand back a stale copy of this file for a while
                    // after a deploy, even with no-cache. A per-request query string is a distinct URL no
                    // cached copy can match, so every check sees what is really published.
                    Task<byte[]> fetch = wc.DownloadDataTaskAsync(new Uri(LatestUrl + "?t=" + DateTime.UtcNow.Ticks));
                    Task finished = await Task.WhenAny(fetch, Task.Delay(timeoutMs));
                    if (finished != fetch) { wc.CancelAsync(); return null; }
                    using (var ms = new MemoryStream(await fetch))
                    {
                        var serializer = new DataContractJsonSerializer(typeof(LatestInfo));
                        var info = serializer.ReadObject(ms) as LatestInfo;
                        // Any fetch, parse or shape failure, or a missing version, counts as
                        // "could not check" (null).
                        if (info == null || string.IsNullOrEmpty(info.Version)) return null;
                        return info;
                    }
                }
            }
            catch { return null; }
        }

        /// <summary>Plain dotted-number comparison ("1.10.0" is bigger than "1.9.3", unlike strings).</summary>
        public static bool IsNewer(string latest, string than)
        {
            Version a, b;
            // Either version failing to parse means "not newer", so bad input never triggers an
            // update.
            if (Version.TryParse(latest ?? "", out a) && Version.TryParse(than ?? "", out b)) return a > b;
            return false;
        }

        public static bool IsNewer(string latest)
        {
            Version a, b;
            if (!Version.TryParse(latest ?? "", out a) || !Version.TryParse(AppInfo.Version, out b)) return false;
            return a > b;
        }

        private static string CurrentExePath()
        {
            // MainModule names the real executable on disk, which is the file to be renamed and
            // replaced.
            return Process.GetCurrentProcess().MainModule.FileName;
        }

        private static string OldExeName()
        {
            return Path.GetFileNameWithoutExtension(CurrentExePath()) + ".old.exe";
        }

        private static string Sha256Of(string path)
        {
            using (SHA256 s = SHA256.Create())
            using (var f = File.OpenRead(path))
            {
                var sb = new StringBuilder();
                foreach (byte b in s.ComputeHash(f)) sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }

        // Korean particle after a version: "1.3.8이" vs "1.3.9가", chosen by its last digit
        internal static string IGa(string v)
        {
            char c = Last(v);
            // Picks the particle by whether the last digit's Korean reading ends in a consonant:
            // "1.3.8" ends in 8, giving 이; "1.3.9" gives 가.
            return "013678".IndexOf(c) >= 0 ? "이" : "가";
        }
        internal static string EuroRo(string v)
        {
            char c = Last(v);
            // Only 0, 3 and 6 take 으로 here; other digits take 로.
            return "036".IndexOf(c) >= 0 ? "으로" : "로";
        }
        private static char Last(string v)
        {
            // An empty or null version is treated as ending in 0.
            return string.IsNullOrEmpty(v) ? '0' : v[v.Length - 1];
        }

        private static void TryDelete(string path)
        {
            try { if (File.Exists(path)) File.Delete(path); } catch { }
        }
    }
}
