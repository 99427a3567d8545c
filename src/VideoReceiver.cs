/*
 * Reassembles H.264 frames from chunk packets, decodes them on a background thread, and hands the
 * pictures out as BGRA buffers. Chunks and parity chunks are collected per frame number in _parts.
 * Finished frames move to _ready and are pushed into a bounded queue strictly in frame order from
 * _next. The decode thread takes from that queue and converts each picture into one of two
 * alternating buffers, which it offers through FrameReady; the consumer returns each buffer
 * through Release. A one-second timer reports statistics and sends a status packet back to the
 * sender, and a gap or backlog makes the receiver drop frames and ask for a new key frame.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;

namespace Ixlaren
{
    /// <summary>
    /// 받는 쪽(내 PC)의 화면 방송 받기. 조각을 화면 번호와 조각순번으로 모아 화면 하나로 묶는다.
    /// 홀짝 여분 조각이 오면 같은 군에서 하나만 빠진 조각은 여분 조각과 남은 조각들을 XOR 해 되살린다.
    /// 조각이 늦거나 화면이 쌓이면 화면을 버리고 기준 화면(키프레임)을 다시 달라고 한다.
    /// </summary>
    public sealed class VideoReceiver : IDisposable
    {
        /// <summary>
        /// Session used to send the key request (21), the probe result (25) and the status packet
        /// (22) back to the sender.
        /// </summary>
        readonly Session _s;

        /// <summary>Windows 시계 조각을 1ms로 줄인다.</summary>
        [DllImport("winmm.dll")]
        static extern int timeBeginPeriod(int ms);
        [DllImport("winmm.dll")]
        static extern int timeEndPeriod(int ms);

        /// <summary>
        /// Raised on the timer thread once per second, after _lock is released; exceptions thrown
        /// by the handler are swallowed.
        /// </summary>
        public event Action<Stat> Stats;
        /// <summary>새 화면. 가로, 세로, BGRA 바이트를 넘긴다. 다 그리면 <see cref="Release"/>를 부른다.</summary>
        public event Action<int, int, byte[]> FrameReady;
        /// <summary>풀기 고장.</summary>
        public event Action<string> Failed;

        /// <summary>화면 하나의 조각 모으기. 여분 조각은 <see cref="Par"/>에 따로 둔다.</summary>
        sealed class Part
        {
            /// <summary>
            /// Count is the chunk count from the header, and Got counts filled slots, repaired ones
            /// included. Ng is the number of parity groups, where chunk j belongs to group j % Ng.
            /// Total is the whole frame length and Size the full chunk length, both taken from
            /// parity packets.
            /// </summary>
            public int Count, Got, W, H, Ng, Total, Size;
            public bool Key;
            public byte[][] Chunks;
            /// <summary>
            /// First is the creation time and drives the 40 ms, 80 ms and 2 s age checks; Last is
            /// updated on every chunk and lets RequestKey see that a key frame is still arriving.
            /// </summary>
            public DateTime First, Last;
            public byte[][] Par;
        }

        /// <summary>
        /// Guards _parts, _ready, _next, _waitKey, the counters and the probe state; the network
        /// handler, the timer and the decode thread (through Lose(3)) all take it.
        /// </summary>
        private readonly object _lock = new object();
        /// <summary>
        /// Frames that still lack chunks, keyed by frame number.
        /// </summary>
        private readonly Dictionary<uint, Part> _parts = new Dictionary<uint, Part>();
        /// <summary>
        /// Complete frames that wait for _next to reach them; being sorted, First() is the lowest
        /// frame number.
        /// </summary>
        private readonly SortedDictionary<uint, Part> _ready = new SortedDictionary<uint, Part>();

        /// <summary>풀기 줄. 다 모인 화면을 차례대로 풀기 스레드에 넘긴다.</summary>
        readonly BlockingCollection<Part> _queue = new BlockingCollection<Part>(90);

        /// <summary>
        /// Frame number the queue needs next; it only has meaning while _waitKey is false.
        /// </summary>
        uint _next;
        /// <summary>
        /// Starts true, so nothing is decoded until a key frame has been fully received.
        /// </summary>
        bool _waitKey = true;
        /// <summary>
        /// MinValue lets the first request pass the 150 ms throttle.
        /// </summary>
        DateTime _lastKeyReq;
        /// <summary>
        /// _lost and _got go into the status packet, the others into Stat; Tick resets all of them
        /// every second.
        /// </summary>
        int _lost, _got, _fixed, _lostSec, _late, _parSeen;
        DateTime _lastLose = DateTime.MinValue, _lastAny = DateTime.MinValue;
        /// <summary>
        /// Starts true, and Lose sets it false, so only the first late chunk after each loss is
        /// logged.
        /// </summary>
        bool _lateLogged = true;

        /// <summary>끊김 이유 네 가지(늦음, 쌓임, 풀기 밀림, 풀기 오류)별 횟수.</summary>
        readonly int[] _why = new int[4];
        /// <summary>
        /// Sums the lengths of chunk, parity and probe packets that pass the length checks.
        /// </summary>
        public long BytesReceived;

        Thread _thread;
        Timer _timer;

        /// <summary>
        /// Written by the decode thread and read and reset by Tick.
        /// </summary>
        volatile int _decMax;
        volatile bool _run = true;
        volatile int _decSum, _decN, _skipped;

        /// <summary>기준 화면을 푸는 데 걸린 가장 긴 시간(ms).</summary>
        volatile int _decKey;

        /// <summary>그리기 대기 중인 칸. 없으면 -1.</summary>
        readonly object _showLock = new object();

        /// <summary>
        /// Slot that Show filled while the consumer was still busy, to be handed out by Release; -1
        /// when there is none.
        /// </summary>
        int _pend = -1;
        /// <summary>
        /// Two BGRA buffers used in turn, so the decoder can fill one while the consumer still
        /// holds the other.
        /// </summary>
        readonly byte[][] _bgra = new byte[2][];
        /// <summary>
        /// Slot currently handed to FrameReady, or -1.
        /// </summary>
        volatile int _busy = -1;
        /// <summary>
        /// Cached result of Available: -1 not yet tested, 0 no, 1 yes.
        /// </summary>
        static int _avail = -1;

        /// <summary>
        /// Last 20 round-trip samples.
        /// </summary>
        readonly Queue<double> _rtts = new Queue<double>();
        public double RttMs
        {
            set
            {
                // Non-positive samples are ignored.
                if (value <= 0) return;
                lock (_rtts)
                {
                    // 최근 20회 중 최저치를 기준선으로 놓고, 두 번 연속 크게 높으면 지연이 늘고 있다고 본다.
                    double baseMs = double.MaxValue;
                    // The baseline is taken before the new sample is queued, so each value is
                    // compared only with earlier ones. With a baseline of 40 ms the limit is 40 +
                    // max(30, 20) = 70 ms, so two samples in a row at 75 ms set _delayRising.
                    foreach (var q in _rtts) if (q < baseMs) baseMs = q;
                    _rtts.Enqueue(value);
                    while (_rtts.Count > 20) _rtts.Dequeue();
                    // The first sample has nothing to compare with.
                    if (baseMs == double.MaxValue) return;
                    if (value > baseMs + Math.Max(30.0, baseMs * 0.5)) { if (++_rttHigh >= 2) _delayRising = true; }
                    else _rttHigh = 0;
                }
            }
        }
        /// <summary>
        /// Consecutive high samples; any sample under the limit resets it.
        /// </summary>
        int _rttHigh;
        /// <summary>
        /// Read and cleared by Tick, which turns it into status bit 4.
        /// </summary>
        volatile bool _delayRising;

        // 고화질 속도 재기
        int _pw, _ph;
        /// <summary>
        /// Probe state; _prDone is never cleared, so an instance measures one probe only.
        /// </summary>
        DateTime _prFirst, _prLast;
        long _prBytes;
        int _prGot, _prCount;
        bool _prDone;
        Timer _prTimer;

        /// <summary>
        /// Starts the decode thread at once and a timer whose first Tick comes after one second.
        /// </summary>
        public VideoReceiver(Session s)
        {
            _s = s;
            // Background thread, so it does not keep the process alive.
            _thread = new Thread(DecodeLoop) { IsBackground = true, Name = "IxlarenDecode" };
            _thread.Start();
            _timer = new Timer(_ => Tick(), null, 1000, 1000);
        }

        /// <summary>H.264 풀기를 만들 수 있는지 한 번만 알아본다(최대 8초).</summary>
        public static bool Available
        {
            get
            {
                // The test runs once per process, and its result is kept in the static field.
                if (_avail < 0)
                {
                    bool ok = false;
                    var t = new Thread(() =>
                    {
                        string err;
                        var d = H264Decoder.Create(out err);
                        if (d != null) { ok = true; d.Dispose(); }
                    }) { IsBackground = true };
                    t.Start();
                    // If creation has not finished within 8 s, ok is still false and the decoder
                    // counts as unavailable.
                    t.Join(8000);
                    _avail = ok ? 1 : 0;
                }
                return _avail == 1;
            }
        }

        /// <summary>화면을 다 그렸음. 기다리던 화면이 있으면 이어서 넘긴다.</summary>
        public void Release()
        {
            // Called by the consumer after drawing. It clears _busy, and if Show parked a slot in
            // _pend, that slot becomes busy and is handed out with its saved size.
            int slot, width, height;
            lock (_showLock)
            {
                _busy = -1;
                if (_pend < 0) return;
                slot = _pend; width = _pw; height = _ph; _pend = -1;
                _busy = slot;
            }
            // With no handler, _busy is cleared so the next Show can hand out its buffer directly.
            var h = FrameReady; if (h != null) h(width, height, _bgra[slot]); else _busy = -1;
        }

        /// <summary>
        /// 받은 바이너리 묶음. 23은 여분 조각, 24는 속도 재기 조각, 20은 화면 조각.
        /// </summary>
        public void OnBinary(byte[] p)
        {
            // The first byte selects the packet type.
            if (p.Length < 1) return;
            if (p[0] == 23) { OnParity(p); return; }
            if (p[0] == 24) { OnProbe(p); return; }
            // A chunk carries the frame number at offset 1, the index at 5, the count at 7, flags
            // at 9 (bit 0 marks a key frame), and width and height at 10 and 12. The payload
            // follows VideoSender.Header bytes.
            if (p.Length < VideoSender.Header || p[0] != 20) return;
            BytesReceived += p.Length;
            uint frame = BitConverter.ToUInt32(p, 1);
            int idx = BitConverter.ToUInt16(p, 5);
            int cn = BitConverter.ToUInt16(p, 7);
            // Rejects a zero count or an out-of-range index before Chunks is indexed.
            if (cn == 0 || idx >= cn) return;
            lock (_lock)
            {
                var now = DateTime.UtcNow;
                // Only gaps between 60 ms and 3 s are logged; the very first packet gives a gap of
                // 0.
                double gap = _lastAny == DateTime.MinValue ? 0 : (now - _lastAny).TotalMilliseconds;
                _lastAny = now;
                if (gap > 60 && gap < 3000)
                {
                    try { Log.Write("고화질 조각 사이 빈 시간 " + gap.ToString("0") + "ms (화면 " + frame + ")"); } catch { }
                }
                // While waiting for a key frame, older frame numbers are still accepted, since any
                // key frame may restart decoding.
                if (!_waitKey && frame < _next)
                {
                    // 이미 건너뛴 화면의 조각은 버린다.
                    _late++;
                    if (!_lateLogged)
                    {
                        _lateLogged = true;
                        try { Log.Write("고화질 늦게 온 조각 — 끊김 " + (now - _lastLose).TotalMilliseconds.ToString("0") +
                            "ms 뒤 · 화면 " + frame + " 조각 " + idx + "/" + cn); } catch { }
                    }
                    return;
                }
                // Null if the frame is already complete or the chunk count disagrees.
                var part = GetPart(frame, cn, (p[9] & 1) != 0, BitConverter.ToUInt16(p, 10), BitConverter.ToUInt16(p, 12));
                // Duplicates are ignored so Got never overcounts.
                if (part == null || part.Chunks[idx] != null) return;
                var data = new byte[p.Length - VideoSender.Header];
                Buffer.BlockCopy(p, VideoSender.Header, data, 0, data.Length);
                part.Chunks[idx] = data; part.Got++;
                part.Last = DateTime.UtcNow;
                // Filling chunk idx may leave its group (idx % Ng, so chunk 5 with Ng = 2 is in
                // group 1) with one gap that parity can fill.
                if (part.Par != null) TryRepair(part, idx % part.Ng);
                Complete(frame, part);
                Advance();
            }
        }

        /// <summary>속도 재기 조각 받기. 첫 조각 뒤 350ms가 지나거나 마지막 조각이 오면 마친다.</summary>
        void OnProbe(byte[] p)
        {
            // A probe carries its index at offset 1 and the total count at 3.
            if (p.Length < 5) return;
            BytesReceived += p.Length;
            lock (_lock)
            {
                if (_prDone) return;
                var now = DateTime.UtcNow;
                if (_prGot == 0)
                {
                    _prFirst = now;
                    // A one-shot timer ends the probe after 350 ms even if the last packets are
                    // lost; it takes _lock like the other callers.
                    _prTimer = new Timer(delegate { lock (_lock) FinishProbe(); }, null, 350, Timeout.Infinite);
                }
                _prLast = now; _prGot++; _prBytes += p.Length;
                _prCount = BitConverter.ToUInt16(p, 3);
                // Ends at the last index or once count packets have arrived; with a count of 50,
                // either index 49 or the 50th packet finishes it.
                if (BitConverter.ToUInt16(p, 1) >= _prCount - 1 || _prGot >= _prCount) FinishProbe();
            }
        }

        /// <summary>잰 속도(kbps)를 보내는 쪽에 알린다.</summary>
        void FinishProbe()
        {
            // The guard keeps the timer, Tick and the last packet from reporting twice.
            if (_prDone || _prGot == 0) return;
            _prDone = true;
            // A 5 ms floor keeps near-zero spans from inflating the rate.
            double ms = Math.Max(5.0, (_prLast - _prFirst).TotalMilliseconds);
            // 첫 조각은 시간을 재기 시작한 시점에 이미 와 있으므로 한 조각 몫을 뺀다.
            long bytes = _prBytes - _prBytes / _prGot;
            // Bytes times 8 divided by milliseconds gives kbit/s. For example, 10 packets of 1000
            // bytes in 20 ms give (10000 - 1000) * 8 / 20 = 3600 kbps.
            int kbps = (int)Math.Min(int.MaxValue, bytes * 8 / ms);
            try { Log.Write("고화질 속도 재기: 받은 " + _prGot + "/" + _prCount + "조각 · " + ms.ToString("0") + "ms · " + (kbps / 1000.0).ToString("0.0") + "Mbps"); } catch { }
            byte[] pk = new byte[5];
            // Reply 25 carries kbps little-endian in bytes 1 to 4.
            pk[0] = 25;
            pk[1] = (byte)kbps; pk[2] = (byte)(kbps >> 8); pk[3] = (byte)(kbps >> 16); pk[4] = (byte)(kbps >> 24);
            try { _s.SendBinary(pk, 0, pk.Length); } catch { }
        }

        /// <summary>여분 조각 받기.</summary>
        void OnParity(byte[] p)
        {
            // A parity packet carries the frame number at 1, the group at 5, Ng at 7, the chunk
            // count at 9, flags at 11, width and height at 12 and 14, and the total frame length
            // at 16. The payload follows VideoSender.FecHeader bytes.
            if (p.Length <= VideoSender.FecHeader) return;
            BytesReceived += p.Length;
            uint frame = BitConverter.ToUInt32(p, 1);
            int idx = BitConverter.ToUInt16(p, 5);
            int ng = BitConverter.ToUInt16(p, 7), cn = BitConverter.ToUInt16(p, 9);
            // Ng can be no larger than the chunk count, so every group holds at least one chunk.
            if (cn == 0 || ng == 0 || idx >= ng || ng > cn) return;
            lock (_lock)
            {
                _parSeen++;
                if (!_waitKey && frame < _next) return;
                var part = GetPart(frame, cn, (p[11] & 1) != 0, BitConverter.ToUInt16(p, 12), BitConverter.ToUInt16(p, 14));
                // A complete frame needs no parity.
                if (part == null || part.Got == part.Count) return;
                // The first parity packet fixes Ng, and later ones with a different Ng are
                // dropped.
                if (part.Par == null) { part.Par = new byte[ng][]; part.Ng = ng; }
                if (part.Ng != ng || part.Par[idx] != null) return;
                part.Total = (int)BitConverter.ToUInt32(p, 16);
                // TryRepair rebuilds a missing chunk other than the last at this length.
                part.Size = p.Length - VideoSender.FecHeader;
                var data = new byte[part.Size];
                Buffer.BlockCopy(p, VideoSender.FecHeader, data, 0, data.Length);
                part.Par[idx] = data;
                part.Last = DateTime.UtcNow;
                TryRepair(part, idx);
                Complete(frame, part);
                Advance();
            }
        }

        /// <summary>화면의 조각 모으기를 찾거나 만든다. 이미 다 모인 화면이거나 조각 수가 다르면 null.</summary>
        Part GetPart(uint frame, int cn, bool key, int w, int h)
        {
            // The part is created from whichever packet, data or parity, arrives first.
            Part part;
            if (!_parts.TryGetValue(frame, out part))
            {
                // A frame already in _ready is not created again, so extra packets for it are
                // dropped.
                if (_ready.ContainsKey(frame)) return null;
                part = new Part
                {
                    Count = cn, Chunks = new byte[cn][], Key = key, W = w, H = h,
                    First = DateTime.UtcNow, Last = DateTime.UtcNow
                };
                _parts[frame] = part;
            }
            return part.Count != cn ? null : part;
        }

        void Complete(uint frame, Part part)
        {
            // Once every chunk is present, the frame moves from _parts to _ready.
            if (part.Got != part.Count) return;
            _parts.Remove(frame);
            _ready[frame] = part;
        }

        /// <summary>홀짝 군에서 조각 하나만 비었으면 여분 조각과 나머지 조각들을 XOR 해 빈 조각을 되살린다.</summary>
        void TryRepair(Part part, int g)
        {
            // The parity of group g is the XOR of chunks g, g+Ng, g+2Ng and so on.
            var par = part.Par[g];
            if (par == null) return;
            int missing = -1;
            for (int j = g; j < part.Count; j += part.Ng)
                if (part.Chunks[j] == null) { if (missing >= 0) return; missing = j; }
            if (missing < 0) return;
            // Only the last chunk can be short. With Total 2500, Size 1000 and missing chunk 2 of
            // 3, len is 2500 - 2000 = 500.
            int len = missing == part.Count - 1 ? part.Total - missing * part.Size : part.Size;
            // Rejects lengths that inconsistent headers would produce.
            if (len <= 0 || len > part.Size) return;
            var fix = new byte[len];
            for (int i = 0; i < len; i++) fix[i] = par[i];
            for (int j = g; j < part.Count; j += part.Ng)
            {
                if (j == missing) continue;
                var c = part.Chunks[j];
                // A shorter chunk XORs only its own bytes, which is the same as padding it with
                // zeros.
                int n = Math.Min(len, c.Length);
                for (int i = 0; i < n; i++) fix[i] ^= c[i];
            }
            part.Chunks[missing] = fix;
            // Counting the rebuilt chunk lets Complete finish the frame.
            part.Got++;
            _fixed++;
        }

        /// <summary>다 모인 화면을 차례대로 풀기 줄에 넣는다. 다음 화면이 늦거나 뒤에 화면이 쌓이면 끊는다.</summary>
        void Advance()
        {
            if (_waitKey)
            {
                // 기준 화면이 올 때까지 기다리고, 오면 그 앞의 것은 버린다.
                uint key = 0; bool got = false;
                // The loop overwrites key each time, so the highest-numbered complete key frame
                // wins.
                foreach (var kv in _ready)
                    if (kv.Value.Key) { key = kv.Key; got = true; }
                if (!got) { RequestKey(); return; }
                // Frames before the key are dropped, both complete and partial ones.
                foreach (var f in _ready.Keys.Where(f => f < key).ToList()) _ready.Remove(f);
                foreach (var f in _parts.Keys.Where(f => f < key).ToList()) _parts.Remove(f);
                _next = key; _waitKey = false;
            }
            Part part;
            // Pushes consecutive frames until the first gap.
            while (_ready.TryGetValue(_next, out part))
            {
                _ready.Remove(_next); _next++; _got++;
                // The queue holds up to 90 frames; when it is full, the decoder is behind, so the
                // stream restarts.
                if (!_queue.TryAdd(part)) { Lose(2); return; }
            }
            if (_ready.Count > 0)
            {
                Part head;
                // The gap counts as waiting if frame _next has no chunks yet or is more than 80 ms
                // old.
                bool waiting = !_parts.TryGetValue(_next, out head)
                    || (DateTime.UtcNow - head.First).TotalMilliseconds > 80;
                // Four or more complete frames stacked behind a gap always cause a loss. Otherwise
                // a waiting gap causes one once the oldest stacked frame is more than 40 ms old.
                if (_ready.Count >= 4) Lose(1);
                else if (waiting)
                {
                    if ((DateTime.UtcNow - _ready.First().Value.First).TotalMilliseconds > 40) Lose(0);
                }
            }
        }

        /// <summary>
        /// 화면을 버리고 기준 화면을 다시 기다린다.
        /// </summary>
        void Lose(int why)
        {
            // Resetting _lateLogged lets the next late chunk be logged.
            _lost++; _lostSec++; _why[why]++; _lastLose = DateTime.UtcNow; _lateLogged = false;
            Part head;
            int hg = -1, hc = 0;
            // The state of the missing frame, for the log line.
            if (_parts.TryGetValue(_next, out head)) { hg = head.Got; hc = head.Count; }
            try
            {
                Log.Write("고화질 끊김 — " + (new[] { "늦음", "쌓임", "풀기 밀림", "풀기 오류" })[why] +
                    " · 화면 " + _next + " 조각 " + (hg < 0 ? "없음" : hg + "/" + hc) + " · 뒤에 쌓인 화면 " + _ready.Count + " · 여분 " + (_parSeen > 0 ? "받는 중" : "없음"));
            }
            catch { }
            // _ready and _parts are kept; Advance drops whatever precedes the next key frame.
            _waitKey = true;
            // Clears the throttle so the request goes out at once, unless a key frame is already
            // arriving.
            _lastKeyReq = DateTime.MinValue;
            RequestKey();
        }

        /// <summary>기준 화면 요청. 150ms 안에 다시 보내지 않고, 기준 화면 조각이 들어오는 중이면 보내지 않는다.</summary>
        void RequestKey()
        {
            var now = DateTime.UtcNow;
            if ((now - _lastKeyReq).TotalMilliseconds < 150) return;
            foreach (var kv in _parts)
                if (kv.Value.Key && (now - kv.Value.Last).TotalMilliseconds < 150) return;
            _lastKeyReq = now;
            // Key request packet: the single byte 21.
            _s.SendBinary(new byte[] { 21 }, 0, 1);
        }

        /// <summary>1초마다 통계를 내고 보내는 쪽에 상태를 알린다.</summary>
        void Tick()
        {
            int lost, got;
            var st = new Stat();
            lock (_lock)
            {
                // The counts are taken and reset together under the lock.
                lost = _lost; got = _got; _lost = 0; _got = 0;
                st.Lost = _lostSec; st.Fixed = _fixed; st.Late = _late; st.Par = _parSeen;
                for (int i = 0; i < 4; i++) { st.Why[i] = _why[i]; _why[i] = 0; }
                _lostSec = 0; _fixed = 0; _late = 0; _parSeen = 0;
                // 2초 넘게 다 모이지 않은 화면은 버린다.
                foreach (var f in _parts.Where(kv => (DateTime.UtcNow - kv.Value.First).TotalSeconds > 2).Select(kv => kv.Key).ToList())
                    _parts.Remove(f);
                int decMax = _decMax, n = _decN, avg = n > 0 ? _decSum / n : 0, skip = _skipped, keyMs = _decKey;
                _decMax = 0; _decSum = 0; _decN = 0; _skipped = 0; _decKey = 0;
                st.DecMax = decMax; st.DecAvg = avg;
                // Logs only when there was a loss or a decode took over 40 ms.
                if (st.Lost > 0 || decMax > 40)
                    try { Log.Write("고화질 1초 — 받은 " + got + "장 · 끊김 " + st.Lost +
                        " [늦음 " + st.Why[0] + " 쌓임 " + st.Why[1] + " 풀기 " + (st.Why[2] + st.Why[3]) + "]" +
                        " · 복구 " + st.Fixed + " · 늦게 옴 " + st.Late +
                        " · 여분 " + st.Par + " · 풀기 줄 " + _queue.Count + " · 풀기(" + H264Decoder.ModeText + ") 평균 " + avg + "ms 최대 " + decMax + "ms" +
                        (keyMs > 0 ? " · 기준 화면 " + keyMs + "ms" : "") + " · 건너뛴 그리기 " + skip); }
                    catch { }
                // Ends a probe whose last packet came more than 200 ms ago and that nothing else
                // has ended.
                if (_prGot > 0 && !_prDone && (DateTime.UtcNow - _prLast).TotalMilliseconds > 200) FinishProbe();
                // Runs every second, so key requests repeat and the 40/80 ms timeouts still fire
                // when no packets arrive.
                if (_waitKey) RequestKey();
                else if (_ready.Count > 0) Advance();
            }
            // The handler runs outside _lock.
            var h = Stats; if (h != null) try { h(st); } catch { }

            // 보내는 쪽에 받는 쪽 상태를 알린다: 끊김 수, 받은 화면 수, 상태 비트.
            var fb = new byte[6];
            // Status packet: 22, lost frames in bytes 1 and 2, got frames in bytes 3 and 4, and
            // flags in byte 5. Bit 1 is always set, bit 2 means decoding lags, and bit 4 means
            // delay is rising.
            fb[0] = 22;
            fb[5] = 1;
            // Decoding lags if the slowest decode took over 80 ms, the average was over 14 ms, or
            // six or more frames wait in the queue.
            if (st.DecMax > 80 || st.DecAvg > 14 || _queue.Count >= 6) fb[5] |= 2;   // 풀기가 밀림
            if (_delayRising) { _delayRising = false; fb[5] |= 4; try { Log.Write("고화질 핑이 늘어남 → 미리 낮춰 달라고 알림"); } catch { } }
            // Clamped to 65535 to fit 16 bits, low byte first.
            fb[1] = (byte)Math.Min(lost, 65535); fb[2] = (byte)(Math.Min(lost, 65535) >> 8);
            fb[3] = (byte)Math.Min(got, 65535); fb[4] = (byte)(Math.Min(got, 65535) >> 8);
            try { _s.SendBinary(fb, 0, fb.Length); } catch { }
        }

        /// <summary>
        /// Consumes the queue until Dispose completes it or _run turns false.
        /// </summary>
        void DecodeLoop()
        {
            Perf.Mmcss("Playback");
            timeBeginPeriod(1);
            H264Decoder dec = null;
            // bad counts consecutive software failures; nothing counts consecutive hardware
            // decodes that produced no picture.
            int bad = 0, nothing = 0;
            try
            {
                string err;
                dec = H264Decoder.Create(out err);
                if (dec == null) { Fail("H.264를 풀 수 없음: " + err); return; }
                foreach (var f in _queue.GetConsumingEnumerable())
                {
                    // _run is checked only after a frame is taken.
                    if (!_run) break;
                    // 조각들을 하나로 잇는다.
                    byte[] data;
                    // A single chunk is used as is, without copying.
                    if (f.Chunks.Length == 1) data = f.Chunks[0];
                    else
                    {
                        int total = 0;
                        foreach (var c in f.Chunks) total += c.Length;
                        data = new byte[total];
                        int o = 0;
                        foreach (var c in f.Chunks) { Buffer.BlockCopy(c, 0, data, o, c.Length); o += c.Length; }
                    }
                    // Width and height are rounded down to even numbers, because NV12 chroma
                    // covers 2x2 pixels; 1281 becomes 1280.
                    int w = f.W & ~1, h = f.H & ~1;
                    // 줄에 다음 화면이 기다리고 있으면 이 화면은 풀기만 하고 그리지 않는다.
                    bool show = _queue.Count == 0;
                    if (!show) _skipped++;
                    try
                    {
                        var t0 = System.Diagnostics.Stopwatch.GetTimestamp();
                        if (f.Key) dec.Flush();
                        bool got = false;
                        // The callback may run zero or more times; got records whether any picture
                        // came out.
                        dec.Decode(data, (ptr, pitch, planeH) => { got = true; if (show) Show(ptr, pitch, planeH, w, h, dec); });
                        if (got) nothing = 0;
                        else if (dec.Hardware && ++nothing > 30)
                            throw new InvalidOperationException("하드웨어 풀기가 화면을 안 내놓음");
                        int ms = (int)((System.Diagnostics.Stopwatch.GetTimestamp() - t0) * 1000 / System.Diagnostics.Stopwatch.Frequency);
                        // Times over 5 s are treated as invalid and set to 0.
                        if (ms > 5000) ms = 0;
                        // Key-frame times are tracked separately so they do not skew the average.
                        if (f.Key) { if (ms > _decKey) _decKey = ms; }
                        else { _decSum += ms; _decN++; if (ms > _decMax) _decMax = ms; }
                        bad = 0;
                    }
                    catch (Exception e)
                    {
                        // 하드웨어 풀기가 고장 나면 소프트웨어 풀기로 바꾼다.
                        if (dec.Hardware)
                        {
                            H264Decoder.DisableHardware(e.Message);
                            dec.Dispose();
                            dec = H264Decoder.Create(out err);
                            if (dec == null) { Fail("H.264를 풀 수 없음: " + err); return; }
                            nothing = 0;
                            lock (_lock) Lose(3);        // 참조 화면이 사라졌으니 기준 화면부터 다시 받는다.
                            continue;
                        }
                        dec.Dispose();
                        dec = H264Decoder.Create(out err);
                        // Failures are tolerated while bad stays at 5 or below; the sixth in a
                        // row, or a failed Create, stops decoding.
                        if (dec == null || ++bad > 5) { Fail("H.264 풀기 오류: " + e.Message); return; }
                        lock (_lock) Lose(3);            // 참조 화면이 사라졌으니 기준 화면부터 다시 받는다.
                    }
                }
            }
            catch (Exception e) { Fail("영상 받기 오류: " + e.Message); }
            finally { if (dec != null) dec.Dispose(); timeEndPeriod(1); }
        }

        /// <summary>풀린 NV12 화면을 그리는 중이 아닌 칸에 BGRA로 바꿔 넣고, 그리기가 비어 있으면 바로 넘긴다.
        /// 그리는 중이면 <see cref="Release"/>에서 넘기도록 남겨 둔다.</summary>
        void Show(IntPtr ptr, int pitch, int planeH, int w, int h, H264Decoder dec)
        {
            // Clamps to the decoder width and the plane height.
            w = Math.Min(w, dec.W > 0 ? dec.W : w); h = Math.Min(h, planeH);
            if (w <= 0 || h <= 0) return;
            int slot;
            // Picks the slot that is not being drawn. If that slot was pending, it is cancelled,
            // because it is about to be overwritten.
            lock (_showLock) { slot = (_busy == 0) ? 1 : 0; if (_pend == slot) _pend = -1; }   // 바꿔 넣는 칸을 Release가 그리지 않도록
            // A new buffer is allocated only when the size changes.
            if (_bgra[slot] == null || _bgra[slot].Length != w * h * 4) _bgra[slot] = new byte[w * h * 4];
            Yuv.Nv12ToBgra(ptr, pitch, planeH, w, h, _bgra[slot]);
            lock (_showLock)
            {
                // While the consumer is busy, the buffer is parked with its size for Release to
                // hand out.
                if (_busy != -1) { if (_busy != slot) { _pend = slot; _pw = w; _ph = h; } return; }
                _pend = -1; _busy = slot;
            }
            // The handler is called outside the lock; with no handler, the slot is freed.
            var a = FrameReady; if (a != null) a(w, h, _bgra[slot]); else _busy = -1;
        }

        /// <summary>
        /// Runs on the decode thread and also stops its loop.
        /// </summary>
        void Fail(string why)
        {
            _run = false;
            var h = Failed; if (h != null) h(why);
        }

        /// <summary>
        /// Stops the timer and completes the queue, which ends the consumer enumeration in
        /// DecodeLoop.
        /// </summary>
        public void Dispose()
        {
            _run = false;
            try { _timer.Dispose(); } catch { }
            try { _queue.CompleteAdding(); } catch { }
        }

        /// <summary>
        /// 1초 통계.
        /// </summary>
        public sealed class Stat
        {
            public int Lost;     // 끊김 횟수
            public int Fixed;    // 되살린 조각 수
            public int Late;     // 늦게 와서 버린 조각 수
            public int Par;      // 받은 여분 조각 수
            public int DecMax, DecAvg;   // 풀기 최대/평균 시간(ms)
            /// <summary>
            /// The index is the why argument given to Lose.
            /// </summary>
            public int[] Why = new int[4];   // 끊김 이유별 횟수
        }
    }
}
