/*
 * Moves clipboard text, PNG images and files between two peers over the session's binary channel,
 * where every frame starts with a type byte and a 4-byte transfer number. Callers queue outgoing
 * items with the Send methods, and a single background thread takes them one at a time. For each
 * item it repeats START until the peer answers, settles a name clash through CHOOSE and GO if
 * needed, and then streams DATA within a 64-chunk window driven by ACK offsets. On the receiving
 * side, OnBinary dispatches frames: OnStart registers an Incoming, OnData appends chunks that
 * arrive in order, and Finish moves the temp file into place or raises the clip or image event.
 * _lock guards the queue, the incoming table and the current-transfer fields, and _ackEvent wakes
 * the send thread whenever an answer, pause, decision or cancel arrives.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
namespace Ixlaren
{
    // 파일 보내기·받기.
    //
    // 받는 쪽은 그때그때 디스크에 쓰므로 메모리를 늘리지 않는다.
    // 파일은 하나씩 차례로 보낸다. 창은 64조각이며 받는 쪽이 응답한다.
    // 같은 이름이 있으면 받는 쪽이 알리고, 덮을지 이름을 바꿀지 건너뛸지를 보내는 쪽이 정한다.
    // 보내기는 전용 쓰레드 하나에서 한다.
    public sealed class Transfers : IDisposable
    {
        /// <summary>
        /// These values travel as the byte at offset 5 of a GO frame. The receiver treats Overwrite
        /// specially, and any other value gets a fresh unique name.
        /// </summary>
        public enum Choice { Overwrite = 1, Rename = 2, Skip = 3 }
        /// <summary>
        /// The arguments are: outgoing or not, id, name, bytes done, total, bytes per second,
        /// paused, and queued files left. The receiving side always passes 0 for files left.
        /// </summary>
        public event Action<bool, uint, string, long, long, double, bool, int> Progress;
        public event Action<string, string> FileReceived;
        public event Action<string> ClipReceived;
        public event Action<byte[]> ImageReceived;
        public event Action<string> FileSent;
        public event Action<string, string> Failed;
        /// <summary>
        /// The arguments are the id, the file name, the size of the existing file reported by the
        /// receiver, the outgoing size and the queued file count. The send thread then blocks until
        /// Decide is called with the same id, the item is cancelled, or the object is disposed.
        /// </summary>
        public event Action<uint, string, long, long, int> ConflictAsked;
        public const byte KindClip = 1;
        public const byte KindFile = 2;
        public const byte KindImage = 3;     // 이미지 = 클립보드의 PNG 바이트 그대로
        /// <summary>
        /// This is the count of unacknowledged chunks allowed in flight. With a 1000-byte chunk,
        /// the sender stops 64,000 bytes past the last acknowledged offset.
        /// </summary>
        private const int Window = 64;
        private const int RetryMs = 300;
        /// <summary>
        /// The acknowledged offset may stay still this many seconds before the send gives up.
        /// Paused time does not count.
        /// </summary>
        private const int GiveUpSec = 30;
        private const long MaxClip = 4 * 1024 * 1024;     // 클립은 시스템에서 올 수 있으니 제한한다
        private const long MaxImage = 40 * 1024 * 1024;

        private readonly Session _s;
        private readonly Queue<Outgoing> _queue = new Queue<Outgoing>();
        private readonly object _lock = new object();
        private readonly AutoResetEvent _wake = new AutoResetEvent(false);
        private readonly AutoResetEvent _ackEvent = new AutoResetEvent(false);
        private readonly Dictionary<uint, Incoming> _in = new Dictionary<uint, Incoming>();
        /// <summary>
        /// Aborted ids are also added here, so a late START or DATA for any id in the set is
        /// answered with an ack of long.MaxValue, which ends the sender's loop.
        /// </summary>
        private readonly HashSet<uint> _finished = new HashSet<uint>();  // 끝난 파일 번호(같은 파일을 두 번 쓰지 않도록)
        private Thread _thread;
        private volatile bool _run = true;
        /// <summary>
        /// Ids are handed out for every item, including clips and images. _curId is the one SendOne
        /// is working on, and ACK, CHOOSE, SKIP and YIELD frames for any other id are dropped.
        /// </summary>
        private uint _nextId = 1;
        private uint _curId;
        /// <summary>
        /// This is the highest offset the receiver has confirmed. It only grows, and it is read and
        /// written under _lock.
        /// </summary>
        private long _acked;
        /// <summary>
        /// The first ACK sets _started. A CHOOSE before that sets _conflict. A local cancel or a
        /// SKIP from the peer sets _cancelOut.
        /// </summary>
        private volatile bool _started, _conflict, _cancelOut;
        private volatile bool _pausedByMe, _pausedByPeer;     // 정지는 양쪽이 따로 걸 수 있고, 둘 중 하나라도 걸리면 멈춘다
        private long _conflictSize;
        /// <summary>
        /// This is set only by Decide for the current id, and it is cleared for each new item.
        /// </summary>
        private Choice? _decision;
        /// <summary>
        /// SendLoop clears this whenever it finds the queue empty.
        /// </summary>
        private Choice? _batchChoice;                         // "같은 이름이 여러 개면 모두에게 적용" — 첫 질문의 답
        /// <summary>
        /// The START name field of a file carries the destination code, this separator, then the
        /// name, for example "L", the separator, then "a.txt".
        /// </summary>
        const char DestSep = '\u001F';

        public Transfers(Session s)
        {
            _s = s;
            // As a background thread it does not keep the process alive. It runs until Dispose
            // clears _run.
            _thread = new Thread(SendLoop) { IsBackground = true, Name = "IxlarenTransfer" };
            _thread.Start();
        }

        public void SendFile(string path, string dest)
        {
            // The file is opened now, not when its turn comes, so a missing file throws to the
            // caller. The sharing flags let other programs keep writing or deleting it while it
            // waits. Total is the length at enqueue time, and reads never go past it.
            var fi = new FileInfo(path);
            var st = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete);
            // A null destination becomes "D". ResolveDest does not recognise that code, so the
            // receiver falls back to the desktop.
            Enqueue(new Outgoing { Kind = KindFile, Name = fi.Name, Dest = dest ?? "D", Data = st, Total = fi.Length });
        }

        [System.Runtime.InteropServices.DllImport("shell32.dll")]
        static extern int SHGetKnownFolderPath(
            [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPStruct)] Guid id,
            uint flags, IntPtr token, out IntPtr path);

        // 다운로드 폴더는 사용자가 옮겼을 수 있으니 셸의 알려진 폴더 ID로 얻는다.
        public static string DownloadsFolder()
        {
            IntPtr p;
            // A return of 0 means success. The shell allocates the string, which is copied and
            // then freed here. Any other result falls back to UserProfile\Downloads.
            if (SHGetKnownFolderPath(new Guid("374DE290-123F-4565-9164-39C4925E467B"), 0, IntPtr.Zero, out p) == 0)
            {
                try { return System.Runtime.InteropServices.Marshal.PtrToStringUni(p); }
                finally { System.Runtime.InteropServices.Marshal.FreeCoTaskMem(p); }
            }
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
        }

        // 보내는 쪽이 정한다. 표시를 모르면 바탕 화면이다.
        public static string ResolveDest(string dest)
        {
            // The receiver calls this with the code sent by the peer. "L" means Downloads, "O"
            // means Documents, and "P:" is followed by a path in which environment variables are
            // expanded. Any exception or unknown code lands on the default below.
            string desk = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            try
            {
                if (dest == "L") return DownloadsFolder();
                if (dest == "O") return Environment.GetFolderPath(Environment.SpecialFolder.Personal);
                if (dest != null && dest.StartsWith("P:"))
                {
                    string p = Environment.ExpandEnvironmentVariables(dest.Substring(2).Trim());
                    if (Path.IsPathRooted(p))
                    {
                        // A folder is created only when its parent already exists, so at most one
                        // level is added. For example, C:\A\B is made when C:\A exists. When C:\A
                        // is missing, nothing is made and the default is used.
                        if (!Directory.Exists(p) && Directory.Exists(Path.GetDirectoryName(p.TrimEnd('\\'))))
                            Directory.CreateDirectory(p);
                        if (Directory.Exists(p)) return p;
                    }
                }
            }
            catch { }
            // 설정된 곳이 없을 때 바탕 화면에 둔다. 바탕 화면도 없는 환경에서는 다운로드 폴더를 쓴다.
            return string.IsNullOrEmpty(desk) ? DownloadsFolder() : desk;
        }

        /// <summary>
        /// This mirrors the codes of ResolveDest for display, but it neither checks nor expands the
        /// "P:" path.
        /// </summary>
        public static string DestLabel(string dest)
        {
            if (dest == "L") return "다운로드";
            if (dest == "O") return "문서";
            if (dest != null && dest.StartsWith("P:")) return dest.Substring(2).Trim();
            return "바탕 화면";
        }

        // 받은 파일이 어디에 놓였는지. 바탕·다운로드·문서면 그 이름을 쓰고, 아니면 폴더 경로를 보인다.
        public static string FolderLabel(string file)
        {
            try
            {
                // Comparison is case-insensitive with trailing backslashes removed. A null or
                // malformed path throws and yields "".
                string dir = Path.GetDirectoryName(file).TrimEnd('\\');
                if (string.Equals(dir, Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase)) return "바탕 화면";
                if (string.Equals(dir, DownloadsFolder().TrimEnd('\\'), StringComparison.OrdinalIgnoreCase)) return "다운로드";
                if (string.Equals(dir, Environment.GetFolderPath(Environment.SpecialFolder.Personal).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase)) return "문서";
                return dir;
            }
            catch { return ""; }
        }

        // 클립은 새것으로 바꾼다 — 대기 중인 옛 클립은 헛되이 보내지 않고 버린다.
        public void SendClip(string text)
        {
            byte[] d = Encoding.UTF8.GetBytes(text ?? "");
            // Oversized text is dropped without any event.
            if (d.Length > MaxClip) return;
            lock (_lock)
            {
                // Queued images and files are kept, and older queued clips are disposed. The item
                // already inside SendOne is not in the queue and is unaffected.
                var keep = new List<Outgoing>();
                foreach (var o in _queue)
                    if (o.Kind != KindClip) keep.Add(o);
                    else o.Data.Dispose();
                _queue.Clear(); foreach (var o in keep) _queue.Enqueue(o);
            }
            Enqueue(new Outgoing { Kind = KindClip, Name = "", Data = new MemoryStream(d), Total = d.Length });
        }

        // 이미지는 PNG 바이트 그대로 보낸다(다시 디코딩하지 않는다).
        public void SendImage(byte[] png)
        {
            // Null, empty and oversized images are dropped without any event.
            if (png == null || png.Length == 0 || png.Length > MaxImage) return;
            lock (_lock)
            {
                // Unlike SendClip, this also discards queued clips, so only queued files survive a
                // new image.
                var keep = new List<Outgoing>();
                foreach (var o in _queue)
                    if (o.Kind == KindFile) keep.Add(o);          // 대기 중인 파일 보내기는 건드리지 않는다
                    else o.Data.Dispose();
                _queue.Clear(); foreach (var o in keep) _queue.Enqueue(o);
            }
            Enqueue(new Outgoing { Kind = KindImage, Name = "", Data = new MemoryStream(png), Total = png.Length });
        }

        void Enqueue(Outgoing o)
        {
            // Setting _wake after the lock is released cuts the loop's idle wait short. Otherwise
            // the loop would wait up to 1 second.
            lock (_lock) _queue.Enqueue(o);
            _wake.Set();
        }
        // 질문창이 "남은 파일 N개"라고 말할 수 있도록 대기열의 파일 수를 센다.
        int FilesWaiting() { lock (_lock) { int n = 0; foreach (var o in _queue) if (o.Kind == KindFile) n++; return n; } }

        /// <summary>
        /// Items go out strictly one at a time. Each stream is disposed after SendOne whether it
        /// succeeds or throws, and exceptions reach Failed only for files. The 1-second idle wait
        /// lets a cleared _run end the loop.
        /// </summary>
        void SendLoop()
        {
            while (_run)
            {
                Outgoing o = null;
                lock (_lock)
                {
                    if (_queue.Count > 0) o = _queue.Dequeue();   // 파일은 앞 파일이 끝나야 다음 파일을 보낸다
                    else _batchChoice = null;   // 묶음(폴더)이 끝났다 — 다음 묶음은 새로 묻는다
                }
                if (o == null) { _wake.WaitOne(1000); continue; }
                try { SendOne(o); }
                catch (Exception e) { RaiseFailed(o, e.Message); }
                finally { o.Data.Dispose(); }
            }
        }

        void SendOne(Outgoing o)
        {
            uint id;
            // Per-item state is reset under the lock, so frames checked against _curId see either
            // the old item or a clean new one.
            lock (_lock)
            {
                id = _nextId++;
                _curId = id;
                _acked = 0;
                _started = _conflict = _cancelOut = false;
                _pausedByMe = _pausedByPeer = false;
                _decision = null;
            }
            // This is the payload size per DATA frame: the session maximum less the 13-byte DATA
            // header, with a minimum of 256. A MaxChunk of 16384 gives 16371.
            int chunk = Math.Max(256, _s.MaxChunk - 13);
            byte[] nameB = Encoding.UTF8.GetBytes(o.Kind == KindFile ? (o.Dest ?? "D") + DestSep + o.Name : o.Name);
            // START layout: [0] type, [1..4] id, [5] kind, [6..13] Int64 total, [14..15] UInt16
            // name length, [16..] UTF-8 name, using the machine's byte order.
            var start = new byte[16 + nameB.Length];
            start[0] = T_START; PutU32(start, 1, id); start[5] = o.Kind;
            Buffer.BlockCopy(BitConverter.GetBytes(o.Total), 0, start, 6, 8);
            Buffer.BlockCopy(BitConverter.GetBytes((ushort)nameB.Length), 0, start, 14, 2);
            Buffer.BlockCopy(nameB, 0, start, 16, nameB.Length);

            // 응답이 올 때까지 되풀이해 보낸다.
            var deadline = DateTime.UtcNow.AddSeconds(10);
            // START is resent every 300 ms for up to 10 seconds. An ACK, a CHOOSE or a cancel ends
            // the loop. If _run clears instead, the code below falls through without raising any
            // event.
            while (_run && !_started && !_conflict && !_cancelOut)
            {
                if (DateTime.UtcNow > deadline) { RaiseFailed(o, "상대가 응답하지 않음"); return; }
                _s.SendBinary(start, 0, start.Length);
                _ackEvent.WaitOne(RetryMs);
            }
            if (_cancelOut) { RaiseFailed(o, "상대가 취소함"); return; }

            if (_conflict && !_started)
            {
                Choice choice;
                Choice? batch; lock (_lock) batch = _batchChoice;
                if (batch != null) choice = batch.Value;      // 묶음의 처음 답을 이어 쓴다
                else
                {
                    var handler = ConflictAsked;
                    // With no ConflictAsked handler, the file is renamed automatically.
                    if (handler == null) { choice = Choice.Rename; }
                    else
                    {
                        handler(id, o.Name, _conflictSize, o.Total, FilesWaiting());
                        while (_run && _decision == null && !_cancelOut) _ackEvent.WaitOne(500);
                        if (!_run) return;
                        // A cancel that arrives before any decision counts as Skip.
                        choice = _decision ?? Choice.Skip;
                    }
                }
                if (choice == Choice.Skip || _cancelOut)
                {
                    // Only files reach this path, because the receiver asks about clashes only for
                    // files.
                    SendSimple(T_ABORT, id);                   // 질문을 기다리는 받는 쪽을 풀어 준다
                    var f = Failed; if (f != null) f(o.Name, "건너뜀");
                    return;
                }
                var go = new byte[6];
                // GO layout: [0] type, [1..4] id, [5] choice. It is resent until the first ACK,
                // which the receiver sends after opening its output.
                go[0] = T_GO; PutU32(go, 1, id); go[5] = (byte)choice;
                deadline = DateTime.UtcNow.AddSeconds(10);
                while (_run && !_started && !_cancelOut)       // 응답이 올 때까지 되풀이해 보낸다
                {
                    if (DateTime.UtcNow > deadline) { RaiseFailed(o, "상대가 응답하지 않음"); return; }
                    _s.SendBinary(go, 0, go.Length);
                    _ackEvent.WaitOne(RetryMs);
                }
            }

            // sent is the next offset to transmit. stalledAcked starts at -1 so the first pass
            // always reports progress.
            long sent = 0, stalledAcked = -1;
            var rate = new Rate(); DateTime lastProgress = DateTime.UtcNow;
            var buf = new byte[chunk];

            while (_run)
            {
                if (_cancelOut) { RaiseFailed(o, "취소함"); return; }
                bool paused = _pausedByMe || _pausedByPeer;
                long acked;
                lock (_lock) acked = _acked;
                // A zero-byte item ends here at once, after its ack of 0. An ack of long.MaxValue
                // for an id the receiver has already finished also ends it here.
                if (acked >= o.Total) break;
                // Progress is reported whenever the ack moves and on every pass while paused.
                // lastProgress is reset in both cases, so a pause never triggers the stall
                // timeout.
                if (acked != stalledAcked || paused)
                {
                    stalledAcked = acked; lastProgress = DateTime.UtcNow;
                    if (o.Kind == KindFile) RaiseProgress(true, id, o.Name, acked, o.Total, paused ? 0 : rate.Add(acked), paused, FilesWaiting());
                }
                if (paused) { _ackEvent.WaitOne(500); continue; }   // 정지 중에는 재전송도 하지 않는다
                if ((DateTime.UtcNow - lastProgress).TotalSeconds > GiveUpSec)
                { RaiseFailed(o, "전송이 멈춤"); SendSimple(T_ABORT, id); return; }

                // 창이 찼으면 줄어들 때까지 이 파일의 보내기는 멈춘다.
                if (sent < acked) sent = acked;                  // 받는 쪽이 받았다고 한 곳까지는 보낸 것으로 친다
                // For example, with chunk 1000 and acked 5000, frames go out for offsets 5000
                // through 68000, and sent stops at 69000. The stream position is set each time
                // because a rewind may have moved sent back.
                while (sent < o.Total && sent - acked < (long)Window * chunk && !_cancelOut)
                {
                    o.Data.Position = sent;
                    int n = o.Data.Read(buf, 0, (int)Math.Min(chunk, o.Total - sent));
                    // A read of zero bytes before Total means the file shrank after it was queued.
                    if (n <= 0) { RaiseFailed(o, "파일을 읽지 못함"); SendSimple(T_ABORT, id); return; }
                    // DATA layout: [0] type, [1..4] id, [5..12] Int64 offset, [13..] payload.
                    var p = new byte[13 + n];
                    p[0] = T_DATA; PutU32(p, 1, id);
                    Buffer.BlockCopy(BitConverter.GetBytes(sent), 0, p, 5, 8);
                    Buffer.BlockCopy(buf, 0, p, 13, n);
                    _s.SendBinary(p, 0, p.Length);
                    sent += n;
                }
                // 답이 오면 즉시 잇는다.
                if (!_ackEvent.WaitOne(RetryMs))
                    lock (_lock) sent = _acked;   // 답이 오지 않았다 — 받은 곳부터 다시 보낸다
            }
            // After Dispose the final report is skipped, even if the loop ended by completion.
            if (o.Kind == KindFile && _run)
            {
                RaiseProgress(true, id, o.Name, o.Total, o.Total, rate.Add(o.Total), false, FilesWaiting()); // "보내는 중"이 중간에서 멈추지 않도록 끝까지 채운다
                var fs = FileSent;
                if (fs != null) fs(o.Name);
            }
        }

        /// <summary>
        /// An answer with all set to true is reused for later clashes until the send queue is next
        /// found empty.
        /// </summary>
        public void Decide(uint id, Choice c, bool all)
        {
            lock (_lock)
            {
                if (id != _curId) return;   // 이전 파일의 응답이 다음 파일에 적용되지 않도록
                _decision = c;
                if (all) _batchChoice = c;
            }
            _ackEvent.Set();                // 답을 기다리는 보내기 쓰레드를 깨운다
        }

        public void SetPaused(bool outgoing, uint id, bool pause)
        {
            // The local flag stops this side's sending. The PAUSE frame lets the receiver show the
            // transfer as paused.
            if (outgoing)
            {
                lock (_lock) { if (id != _curId) return; }
                _pausedByMe = pause;
                SendFlag(T_PAUSE, id, pause);
                _ackEvent.Set();
            }
            else
            {
                // On the receiving side, Paused only feeds progress reports. The actual stop
                // happens at the sender, which sets _pausedByPeer on YIELD. The flag is sent even
                // if the id is not known here.
                Incoming inc;
                lock (_lock) { if (_in.TryGetValue(id, out inc)) inc.Paused = pause; }
                SendFlag(T_YIELD, id, pause);
                if (inc != null && inc.Kind == KindFile) RaiseProgress(false, id, inc.Name, inc.Got, inc.Total, 0, inc.Paused, 0);
            }
        }

        public void Cancel(bool outgoing, uint id)
        {
            if (outgoing)
            {
                lock (_lock) { if (id != _curId) return; }
                // The ABORT frame lets the receiver delete its temp file, and the wake makes
                // SendOne notice the flag without waiting for a timeout.
                _cancelOut = true;
                SendSimple(T_ABORT, id);
                _ackEvent.Set();
            }
            else
            {
                // Abort also records the id as finished, so any DATA still in flight is answered
                // with long.MaxValue and the sender stops.
                SendSimple(T_SKIP, id);     // 보내는 쪽에 알리고 받던 것을 버린다
                Abort(id, "취소함");
            }
        }

        // 보내던 것만이 아니라 기다리던 파일도 함께 멈춘다 — 기다리던 것을 다음에 그대로 보내지 않도록
        public void CancelAll(uint currentId)
        {
            // Queued clips and images stay. Only the current item is cancelled, and only if
            // currentId matches it.
            lock (_lock)
            {
                var keep = new List<Outgoing>();
                foreach (var o in _queue)
                    if (o.Kind == KindFile) { try { o.Data.Dispose(); } catch { } }
                    else keep.Add(o);
                _queue.Clear(); foreach (var o in keep) _queue.Enqueue(o);
            }
            Cancel(true, currentId);
        }

        public static bool IsMine(byte[] p)
        {
            // Type bytes 10 through 18 cover every T_ constant, and 5 bytes are the minimum
            // header.
            return p.Length >= 5 && p[0] >= T_START && p[0] <= T_YIELD;
        }

        public void OnBinary(byte[] p)
        {
            // ACK, CHOOSE, SKIP and YIELD are sender-side frames checked against _curId. START,
            // DATA, ABORT, GO and PAUSE are receiver-side frames looked up in _in.
            if (!IsMine(p)) return;
            uint id = BitConverter.ToUInt32(p, 1);
            switch (p[0])
            {
                case T_START: OnStart(id, p); break;
                case T_DATA: OnData(id, p); break;
                case T_ABORT: Abort(id, "상대가 취소함"); break;
                case T_GO: if (p.Length >= 6) OnDecision(id, (Choice)p[5]); break;
                case T_PAUSE:
                {
                    if (p.Length < 6) break;
                    Incoming inc;
                    lock (_lock) { if (!_in.TryGetValue(id, out inc)) break; inc.Paused = p[5] != 0; }
                    if (inc.Kind == KindFile) RaiseProgress(false, id, inc.Name, inc.Got, inc.Total, 0, inc.Paused, 0);
                    break;
                }
                case T_ACK:
                {
                    if (p.Length < 13) break;
                    long acked = BitConverter.ToInt64(p, 5);
                    // Taking the maximum keeps a stale or reordered ack from moving the sender
                    // backward.
                    lock (_lock) { if (id != _curId) break; _started = true; if (acked > _acked) _acked = acked; }
                    _ackEvent.Set(); break;
                }
                case T_CHOOSE:
                    // A CHOOSE that arrives after the first ACK is ignored, so a late duplicate
                    // cannot reopen the question.
                    lock (_lock) { if (p.Length < 13 || id != _curId || _started) break; _conflict = true; _conflictSize = BitConverter.ToInt64(p, 5); }
                    _ackEvent.Set(); break;
                case T_SKIP:
                    lock (_lock) { if (id != _curId) break; }
                    _cancelOut = true; _ackEvent.Set(); break;
                case T_YIELD:
                    if (p.Length < 6) break;
                    lock (_lock) { if (id != _curId) break; }
                    _pausedByPeer = p[5] != 0;
                    _ackEvent.Set(); break;   // 정지가 풀리면 멈췄던 전송이 이어진다
            }
        }

        void OnStart(uint id, byte[] p)
        {
            // 16 bytes is the START header without the name.
            if (p.Length < 16) return;
            Incoming inc;
            lock (_lock)
            {
                if (_finished.Contains(id)) { SendAck(id, long.MaxValue); return; }   // 이미 끝난 파일 — 다시 쓰지 않고 끝났다고만 알린다
                if (!_in.TryGetValue(id, out inc))            // 재전송본은 새로 만들지 않는다
                {
                    // A declared name length longer than the frame makes the START be ignored.
                    int nameLen = BitConverter.ToUInt16(p, 14);
                    if (p.Length < 16 + nameLen) return;
                    string name = Encoding.UTF8.GetString(p, 16, nameLen), dest = null;
                    int sep = name.IndexOf(DestSep);
                    if (sep >= 0) { dest = name.Substring(0, sep); name = name.Substring(sep + 1); }
                    // The destination code is kept as sent, and only the name passes through
                    // SafeName.
                    inc = new Incoming { Kind = p[5], Total = BitConverter.ToInt64(p, 6), Name = SafeName(name), Dest = dest };
                    // Invalid kinds, negative sizes and oversized clips or images get no reply, so
                    // the sender gives up at its 10-second START deadline.
                    if (inc.Total < 0 || (inc.Kind == KindClip && inc.Total > MaxClip)
                        || (inc.Kind == KindImage && inc.Total > MaxImage) || inc.Kind < KindClip || inc.Kind > KindImage) return;
                    if (inc.Kind == KindFile)
                    {
                        inc.FinalPath = Path.Combine(ResolveDest(inc.Dest), inc.Name);
                        if (File.Exists(inc.FinalPath)) inc.WaitingChoice = true;   // 같은 이름이 있으면 보내는 쪽에 물어본다
                    }
                    // The entry is registered before the output opens. OpenOutput removes it again
                    // if opening fails.
                    _in[id] = inc;
                    if (!inc.WaitingChoice && !OpenOutput(id, inc)) return;
                }
            }
            // Each resent START while the question is open sends CHOOSE again, because
            // WaitingChoice stays true until GO arrives.
            if (inc.WaitingChoice)
            {
                // The size of the existing file is reported as 0 if it cannot be read.
                long size = 0; try { size = new FileInfo(inc.FinalPath).Length; } catch { }
                var ask = new byte[13];
                ask[0] = T_CHOOSE; PutU32(ask, 1, id);
                Buffer.BlockCopy(BitConverter.GetBytes(size), 0, ask, 5, 8);
                _s.SendBinary(ask, 0, ask.Length);
                return;                                       // 답([GO])은 OnDecision에서 온다
            }
            // Acking the current Got means a START resent after progress tells the sender where to
            // resume. A zero-byte item completes right here because no DATA will follow.
            SendAck(id, inc.Got);
            if (inc.Total == 0) Finish(id, inc);
        }

        void OnDecision(uint id, Choice c)
        {
            Incoming inc;
            lock (_lock)
            {
                // Only the first GO acts. Repeats just send the ack again.
                if (!_in.TryGetValue(id, out inc)) return;
                if (inc.WaitingChoice)            // 중복 GO는 무시 — 임시 파일을 한 번 더 만들지 않는다
                {
                    inc.WaitingChoice = false;
                    // Skip never arrives here, since the sender answers Skip with ABORT. Rename or
                    // any other value picks a name that is free right now.
                    if (c == Choice.Overwrite) inc.Overwrite = true;
                    else inc.FinalPath = UniquePath(Path.GetDirectoryName(inc.FinalPath), inc.Name);
                    if (!OpenOutput(id, inc)) return;   // 저장 위치를 못 만들면 중단한다
                }
            }
            SendAck(id, inc.Got);
            if (inc.Total == 0) Finish(id, inc);       // 0바이트 파일은 다른 데이터가 오지 않으니 여기서 끝낸다
        }

        /// <summary>
        /// This runs with _lock held from OnStart or OnDecision. On failure it removes the entry,
        /// tells the sender with SKIP and raises Failed for any kind.
        /// </summary>
        bool OpenOutput(uint id, Incoming inc)
        {
            try
            {
                if (inc.Kind == KindFile)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(inc.FinalPath));   // 저장 폴더는 보낸 이가 고른다
                    if (!inc.Overwrite && File.Exists(inc.FinalPath))              // 그 사이에 생긴 같은 이름을 피한다
                        inc.FinalPath = UniquePath(Path.GetDirectoryName(inc.FinalPath), inc.Name);
                    inc.TempPath = inc.FinalPath + ".ixlaren-part";
                    // For example, if "a.txt.ixlaren-part" already exists for transfer 7, the temp
                    // file becomes "a.txt.7.ixlaren-part".
                    if (File.Exists(inc.TempPath)) inc.TempPath = inc.FinalPath + "." + id + ".ixlaren-part";  // 남아 있는 임시 파일을 잘라 버리지 않도록
                    inc.Out = new FileStream(inc.TempPath, FileMode.Create, FileAccess.Write, FileShare.None);
                }
                else inc.Out = new MemoryStream();
                return true;
            }
            catch (Exception e)
            {
                _in.Remove(id);
                SendSimple(T_SKIP, id);
                var f = Failed; if (f != null) f(inc.Name, "저장하지 못함: " + e.Message);
                return false;
            }
        }

        void OnData(uint id, byte[] p)
        {
            // 13 bytes is the DATA header.
            if (p.Length < 13) return;
            long off = BitConverter.ToInt64(p, 5);
            Incoming inc;
            bool done = false, needAck = false, prog = false;
            lock (_lock)
            {
                if (_finished.Contains(id)) { SendAck(id, long.MaxValue); return; }
                if (!_in.TryGetValue(id, out inc) || inc.Out == null) return;
                // Chunks are accepted only at exactly the next expected offset. Others are dropped
                // and answered with an ack of Got.
                if (off != inc.Got) needAck = true;   // 조각이 빠졌다 — 받은 곳을 알려 기다린다
                else
                {
                    // Bytes past the declared Total are not written.
                    int n = (int)Math.Min(p.Length - 13, inc.Total - inc.Got);
                    try { inc.Out.Write(p, 13, n); }
                    catch (Exception e)
                    {
                        _in.Remove(id);
                        SendSimple(T_SKIP, id);
                        AbortOutside(inc, "저장하지 못함: " + e.Message);   // 쓰기가 실패하면 보내는 쪽을 멈춘다
                        return;
                    }
                    inc.Got += n; inc.SinceAck++;
                    done = inc.Got >= inc.Total;
                    // An ack goes out after every 8 accepted chunks and at the end, so a full
                    // 64-chunk window draws about 8 acks.
                    if (done || inc.SinceAck >= 8) { needAck = true; prog = true; inc.SinceAck = 0; }
                }
            }
            // The ack, progress and finish steps run outside the lock, using values settled inside
            // it.
            if (needAck) SendAck(id, inc.Got);
            if (prog && inc.Kind == KindFile && !done)
                RaiseProgress(false, id, inc.Name, inc.Got, inc.Total, inc.Speed.Add(inc.Got), inc.Paused, 0);
            if (done) Finish(id, inc);
        }

        void Finish(uint id, Incoming inc)
        {
            // Removal from _in decides which caller finishes. Adding the id to _finished makes
            // later START or DATA get an ack of long.MaxValue.
            lock (_lock) { if (!_in.Remove(id)) return; _finished.Add(id); }   // 같은 파일의 마지막 조각이 두 번 오면 두 번 끝내지 않도록
            try
            {
                if (inc.Kind == KindFile)
                {
                    inc.Out.Dispose();
                    if (inc.Overwrite && File.Exists(inc.FinalPath))
                    {
                        // If File.Replace fails, the old file is deleted and the temp file moved
                        // in its place.
                        try { File.Replace(inc.TempPath, inc.FinalPath, null); }
                        catch { File.Delete(inc.FinalPath); File.Move(inc.TempPath, inc.FinalPath); }
                    }
                    else
                    {
                        // 질문창이 떠 있는 사이 같은 이름이 또 생겼을 수 있다 — 비어 있는 이름에 둔다
                        if (File.Exists(inc.FinalPath))
                            inc.FinalPath = UniquePath(Path.GetDirectoryName(inc.FinalPath), inc.Name);
                        File.Move(inc.TempPath, inc.FinalPath);
                    }
                    // The 100% report is raised only after the file is in its final place.
                    RaiseProgress(false, id, inc.Name, inc.Total, inc.Total, inc.Speed.Value, false, 0);
                    var f = FileReceived; if (f != null) f(inc.Name, inc.FinalPath);
                }
                else if (inc.Kind == KindImage)
                {
                    var f = ImageReceived; if (f != null) f(((MemoryStream)inc.Out).ToArray());
                }
                else
                {
                    // Clip bytes are decoded as UTF-8, matching SendClip.
                    string text = Encoding.UTF8.GetString(((MemoryStream)inc.Out).ToArray());
                    var f = ClipReceived; if (f != null) f(text);
                }
            }
            catch (Exception e) { var f = Failed; if (f != null) f(inc.Name, "저장하지 못함: " + e.Message); }
        }

        void Abort(uint id, string why)
        {
            Incoming inc;
            // The id is recorded as finished so late frames for it are answered with long.MaxValue
            // rather than starting over.
            lock (_lock) { if (!_in.TryGetValue(id, out inc)) return; _in.Remove(id); _finished.Add(id); }
            AbortOutside(inc, why);
        }
        /// <summary>
        /// This closes the output, deletes any temp file and reports only file failures. It expects
        /// the entry to be out of _in already.
        /// </summary>
        void AbortOutside(Incoming inc, string why)
        {
            try { if (inc.Out != null) inc.Out.Dispose(); } catch { }
            if (inc.TempPath != null) { try { File.Delete(inc.TempPath); } catch { } }
            if (inc.Kind == KindFile) { var f = Failed; if (f != null) f(inc.Name, why); }
        }

        void SendAck(uint id, long got)
        {
            // ACK layout: [0] type, [1..4] id, [5..12] Int64 offset received so far.
            var f = new byte[13]; f[0] = T_ACK; PutU32(f, 1, id);
            Buffer.BlockCopy(BitConverter.GetBytes(got), 0, f, 5, 8);
            _s.SendBinary(f, 0, f.Length);
        }
        void SendSimple(byte type, uint id)
        {
            // This writes a 5-byte frame with only type and id, used for ABORT and SKIP.
            var f = new byte[5]; f[0] = type; PutU32(f, 1, id);
            _s.SendBinary(f, 0, f.Length);
        }
        void SendFlag(byte type, uint id, bool on)
        {
            // This writes a 6-byte frame whose last byte is 1 for on and 0 for off, used for PAUSE
            // and YIELD.
            var f = new byte[6]; f[0] = type; PutU32(f, 1, id);
            f[5] = (byte)(on ? 1 : 0);
            _s.SendBinary(f, 0, f.Length);
        }

        // 프레임 형식: [종류 1바이트][번호 4바이트][본체...].
        const byte T_START = 10, T_DATA = 11, T_ACK = 12, T_SKIP = 17, T_CHOOSE = 14, T_GO = 15, T_PAUSE = 16, T_ABORT = 13, T_YIELD = 18;
        /// <summary>
        /// This writes 4 bytes in the machine's byte order, which matches BitConverter.ToUInt32 on
        /// the reading side.
        /// </summary>
        static void PutU32(byte[] b, int o, uint v) { Buffer.BlockCopy(BitConverter.GetBytes(v), 0, b, o, 4); }

        void RaiseProgress(bool outgoing, uint id, string name, long done, long total, double rate, bool paused, int left)
        { var h = Progress; if (h != null) h(outgoing, id, name, done, total, rate, paused, left); }
        void RaiseFailed(Outgoing o, string why)
        { if (o.Kind != KindFile) return; var f = Failed; if (f != null) f(o.Name, why); }   // 클립·이미지는 알리지 않고 조용히 지나간다

        static string SafeName(string n)
        {
            // Only the last path segment is kept, and invalid characters become '_'. For example,
            // "dir\report.txt" becomes "report.txt", and an empty or blank result gets a default
            // name.
            n = Path.GetFileName(n ?? "");
            foreach (char c in Path.GetInvalidFileNameChars()) n = n.Replace(c, '_');
            return !string.IsNullOrWhiteSpace(n) ? n : "받은 파일";
        }

        /// <summary>
        /// If "a.txt" is taken, this tries "a (1).txt", "a (2).txt" and so on up to 999, then uses
        /// 6 random hex characters. A name counts as taken if either the file or its
        /// ".ixlaren-part" temp file exists.
        /// </summary>
        static string UniquePath(string dir, string name)
        {
            string baseName = Path.GetFileNameWithoutExtension(name), ext = Path.GetExtension(name);
            string p = Path.Combine(dir, name);
            if (!File.Exists(p) && !File.Exists(p + ".ixlaren-part")) return p;   // 남아 있는 임시 파일의 이름도 피한다
            for (int i = 1; i < 1000; i++)
            {
                p = Path.Combine(dir, baseName + " (" + i + ")" + ext);
                if (!File.Exists(p) && !File.Exists(p + ".ixlaren-part")) return p;
            }
            return Path.Combine(dir, baseName + " (" + Guid.NewGuid().ToString("N").Substring(0, 6) + ")" + ext);
        }

        public void Dispose()
        {
            // Both events are set so the send thread leaves any wait at once. The item inside
            // SendOne is disposed by SendLoop's finally block.
            _run = false; _wake.Set(); _ackEvent.Set();
            List<uint> ids;
            lock (_lock)
            {
                foreach (var o in _queue) { try { o.Data.Dispose(); } catch { } }
                _queue.Clear();
                ids = new List<uint>(_in.Keys);
            }
            // Abort deletes each partial temp file, and each file transfer raises Failed.
            foreach (uint id in ids) Abort(id, "연결이 끊김");     // 반만 받아 둔 파일이 남지 않도록
        }

        class Outgoing
        {
            public byte Kind;
            public string Name, Dest;
            public Stream Data;
            public long Total;
        }
        sealed class Rate
        {
            /// <summary>
            /// The first sample sets Value directly. After that, each new sample counts 40%: from
            /// 1000 B/s, a second of 2000 bytes gives 0.6·1000 + 0.4·2000 = 1400.
            /// </summary>
            public double Value;                     // EMA로 평균낸 바이트/초
            DateTime _lastTime = DateTime.UtcNow;
            long _lastBytes;
            public double Add(long total)
            {
                double dt = (DateTime.UtcNow - _lastTime).TotalSeconds;
                // Calls less than half a second apart return the previous value without using the
                // new sample.
                if (dt < 0.5) return Value;          // 너무 촘촘하면 값이 튄다
                double inst = (total - _lastBytes) / dt;
                Value = Value <= 0 ? inst : Value * 0.6 + inst * 0.4;
                _lastBytes = total; _lastTime = DateTime.UtcNow;
                return Value;
            }
        }
        class Incoming
        {
            public byte Kind;
            public string Name, Dest;
            /// <summary>
            /// Got is the count of bytes written, which is also the next offset expected.
            /// </summary>
            public long Total, Got;
            public Stream Out;
            public string TempPath, FinalPath;
            /// <summary>
            /// WaitingChoice is true from the CHOOSE until the first GO, and no output is open
            /// during that time.
            /// </summary>
            public bool Overwrite, WaitingChoice;
            public bool Paused;
            /// <summary>
            /// SinceAck counts chunks accepted since the last ack and resets at 8.
            /// </summary>
            public int SinceAck;
            public Rate Speed = new Rate();
        }
    }
}
