using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;

namespace Ixlaren
{
    // 보통 화질: 화면에서 바뀐 칸만 JPEG로 보냄 (받는 쪽은 ScreenReceiver).
    //   칸 조각 [1 프레임4 칸2 x2 y2 w2 h2 조각번호2 조각수2 화면가로2 화면세로2] + JPEG 한 토막
    //   프레임 끝 [2 프레임4 화면가로2 화면세로2 칸수2] → 보는 쪽이 [3 프레임4 칸수2 칸번호2…]로 다 받은 칸을 알려 줌.
    // 못 받은 칸은 다음 프레임에 다시 보낸다. 보안 화면에 있는 동안은 에이전트가 찍은 화면을 쓴다.
    public sealed class ScreenSender : ScreenSource
    {
        /// <summary>
        /// Tiles are 128 square, smaller at the right and bottom edges. 1920x1080 gives 15 columns
        /// and 9 rows, and the last row is 56 high.
        /// </summary>
        const int Tile = 128;
        /// <summary>
        /// 1 type byte, 4 frame bytes and nine 2-byte fields: 1 + 4 + 18 = 23.
        /// </summary>
        public const int ChunkHeader = 23;
        const int Interval = 66;            // 초당 약 15장
        const int MaxWaiting = 3;           // 확인을 기다리는 프레임이 이만큼이면 쉰다
        const int AckTimeoutMs = 1000;      // 이 안에 확인이 없으면 그 프레임의 칸을 다시 보냄
        const long Quality = 70;            // JPEG 품질 — 보는 쪽 상태 줄에 "JPEG 70"

        readonly Session _s;
        volatile bool _run;
        volatile bool _refresh;
        Thread _thread;
        uint _frame;
        readonly object _lock = new object();
        uint[] _sentIn;                      // 칸마다 마지막으로 실어 보낸 프레임
        bool[] _dirty;                       // 칸마다 다시 보내야 하는지
        readonly Dictionary<uint, Sent> _waiting = new Dictionary<uint, Sent>();
        CursorShare _cursor;
        readonly ImageCodecInfo _jpeg = ImageCodecInfo.GetImageEncoders().First(c => c.FormatID == ImageFormat.Jpeg.Guid);
        readonly EncoderParameters _quality = new EncoderParameters(1);

        sealed class Sent
        {
            public List<int> Tiles;
            public DateTime At;
        }

        public ScreenSender(Session s)
        {
            _s = s;
            // 프레임 번호는 보내는 것이 바뀌어도 계속 커지게 (받는 쪽은 8장 넘게 지난 번호를 버림).
            _frame = (uint)Environment.TickCount;
            _quality.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, Quality);
        }

        public override void Start()
        {
            if (_run) return;
            _run = true;
            _thread = new Thread(Loop) { IsBackground = true, Name = "IxlarenScreen" };
            _thread.Start();
        }

        public override void Stop() { _run = false; }

        public override void Refresh() { _refresh = true; }

        // 보는 쪽의 확인(3). 영상 받는 쪽이 보내는 21 · 22 · 25는 여기서 쓰지 않는다.
        public override void OnAck(byte[] p)
        {
            // The shortest ack is 7 bytes: type, frame and tile count.
            if (p.Length < 7 || p[0] != 3) return;
            uint frame = BitConverter.ToUInt32(p, 1);
            int n = BitConverter.ToUInt16(p, 5);
            var done = new HashSet<int>();
            // Both bytes of each tile number must be present, so a count larger than the payload
            // stops at what arrived.
            for (int i = 0; i < n && 8 + i * 2 < p.Length; i++) done.Add(BitConverter.ToUInt16(p, 7 + i * 2));
            lock (_lock)
            {
                Sent s;
                // Unknown frames are ignored, including ones Ready already timed out; their tiles
                // were marked then.
                if (!_waiting.TryGetValue(frame, out s)) return;
                _waiting.Remove(frame);
                foreach (int t in s.Tiles)
                    if (!done.Contains(t) && t < _sentIn.Length && _sentIn[t] == frame) _dirty[t] = true;
            }
        }

        void Loop()
        {
            int mon = -1, w = 0, h = 0, cols = 0, rows = 0;
            byte[] cur = null, prev = null;
            Bitmap bmp = null;
            Monitors.Mon m = null;
            var sw = Stopwatch.StartNew();
            // Starting values make the first grab and the first quality notice happen at once.
            long lastGrab = -Interval, lastMouse = 0, lastSec = -1000;
            try
            {
                while (_run)
                {
                    if (_refresh || mon != MonitorIndex || m == null)
                    {
                        _refresh = false;
                        mon = MonitorIndex;
                        m = Monitors.Get(mon);
                        _ox = m.X; _oy = m.Y;
                        if (m.W != w || m.H != h || cur == null)
                        {
                            w = m.W; h = m.H;
                            cols = (w + Tile - 1) / Tile; rows = (h + Tile - 1) / Tile;
                            cur = new byte[w * h * 4];
                            if (bmp != null) bmp.Dispose();
                            bmp = new Bitmap(w, h, PixelFormat.Format32bppRgb);
                            // A resize resets all tile state; frames still waiting refer to the
                            // old grid and are dropped.
                            lock (_lock) { _sentIn = new uint[cols * rows]; _dirty = new bool[cols * rows]; _waiting.Clear(); }
                        }
                        prev = null;   // 다음 장은 통째로
                    }

                    // 보안 화면이면 에이전트가 찍어 준 화면(커서가 그려져 있음).
                    bool secure = SecureDesk.Active;
                    // The cursor is polled every 8 ms directly, or every 50 ms through the relay.
                    if (sw.ElapsedMilliseconds - lastMouse >= (_s.ViaRelay ? 50 : 8))
                    {
                        lastMouse = sw.ElapsedMilliseconds;
                        if (_cursor == null) _cursor = new CursorShare(_s);
                        if (secure) _cursor.Hide(); else _cursor.Tick(_ox, _oy, w, h);
                    }
                    // 1초마다 품질을 알림 (MODE가 오면 보는 쪽이 지우므로 한 번으로는 모자람).
                    if (sw.ElapsedMilliseconds - lastSec >= 1000) { lastSec = sw.ElapsedMilliseconds; _s.Send("Q " + Quality); }
                    // The 8 ms sleep keeps the cursor ticks running while no frame is due or too
                    // many are unacknowledged.
                    if (sw.ElapsedMilliseconds - lastGrab < Interval || !Ready()) { Thread.Sleep(8); continue; }
                    lastGrab = sw.ElapsedMilliseconds;

                    // After a failed grab it waits 300 ms before trying again.
                    if (!(secure ? AgentClient.Grab(m, cur) : GdiGrab(bmp, cur))) { Thread.Sleep(300); continue; }

                    bool[] dirty;
                    // Taking a copy lets the compare loop run without the lock; acks that arrive
                    // during it count on the next pass.
                    lock (_lock) dirty = (bool[])_dirty.Clone();
                    var tiles = new List<int>();
                    for (int t = 0; t < cols * rows; t++)
                        if (prev == null || dirty[t] || Changed(cur, prev, w, t % cols * Tile, t / cols * Tile, Math.Min(Tile, w - t % cols * Tile), Math.Min(Tile, h - t / cols * Tile)))
                            tiles.Add(t);
                    // Swap buffers: prev becomes the frame just grabbed, and cur receives the
                    // older one to overwrite. The first pass allocates a fresh buffer.
                    byte[] keep = prev ?? new byte[cur.Length];
                    prev = cur; cur = keep;
                    if (tiles.Count > 0) SendFrame(prev, w, h, cols, tiles);
                }
            }
            catch (Exception e) { Log.Write("보통 화질 보내기 오류: " + e.Message); }
            finally { if (bmp != null) bmp.Dispose(); }
        }

        // 확인을 기다리는 프레임이 적으면 보내도 됨. 오래 답이 없는 프레임은 그 칸을 다시 보내기로 하고 잊는다.
        bool Ready()
        {
            lock (_lock)
            {
                // Expired entries are copied with ToList first, because removing from the
                // dictionary while enumerating it throws.
                foreach (var e in _waiting.Where(e => (DateTime.UtcNow - e.Value.At).TotalMilliseconds > AckTimeoutMs).ToList())
                {
                    _waiting.Remove(e.Key);
                    foreach (int t in e.Value.Tiles) if (_sentIn[t] == e.Key) _dirty[t] = true;
                }
                return _waiting.Count < MaxWaiting;
            }
        }

        /// <summary>
        /// Compares 8 bytes, or two pixels, at a time; an odd width leaves one pixel compared as an
        /// int. Width 57 gives 228 bytes: 28 longs plus 4 bytes.
        /// </summary>
        static unsafe bool Changed(byte[] a, byte[] b, int w, int x, int y, int tw, int th)
        {
            fixed (byte* pa = a, pb = b)
            {
                for (int r = 0; r < th; r++)
                {
                    int o = ((y + r) * w + x) * 4;
                    long* la = (long*)(pa + o), lb = (long*)(pb + o);
                    int n = tw * 4 / 8;
                    for (int i = 0; i < n; i++) if (la[i] != lb[i]) return true;
                    if ((tw & 1) != 0 && *(int*)(pa + o + n * 8) != *(int*)(pb + o + n * 8)) return true;
                }
            }
            return false;
        }

        void SendFrame(byte[] px, int w, int h, int cols, List<int> tiles)
        {
            // The frame number increments before use and wraps past uint's maximum.
            uint frame = _frame = _frame + 1;
            // Chunk payload is MaxChunk less the header and never below 256 bytes, e.g. 16384
            // gives 16361.
            int size = Math.Max(256, _s.MaxChunk - ChunkHeader);
            int sent = 0;
            foreach (int t in tiles)
            {
                if (!_run) return;
                int x = t % cols * Tile, y = t / cols * Tile;
                int tw = Math.Min(Tile, w - x), th = Math.Min(Tile, h - y);
                byte[] jpg = Jpeg(px, w, x, y, tw, th);
                // Marking before the chunks go out keeps an ack for an older frame from flagging
                // the tile again.
                lock (_lock) { _sentIn[t] = frame; _dirty[t] = false; }
                // Ceiling division: a 40000-byte JPEG in 16361-byte chunks needs 3 chunks.
                int count = (jpg.Length + size - 1) / size;
                for (int i = 0; i < count; i++)
                {
                    int from = i * size, len = Math.Min(size, jpg.Length - from);
                    var p = new byte[ChunkHeader + len];
                    p[0] = 1;
                    Put32(p, 1, frame);
                    Put16(p, 5, t); Put16(p, 7, x); Put16(p, 9, y); Put16(p, 11, tw); Put16(p, 13, th);
                    Put16(p, 15, i); Put16(p, 17, count); Put16(p, 19, w); Put16(p, 21, h);
                    Buffer.BlockCopy(jpg, from, p, ChunkHeader, len);
                    _s.SendBinary(p, 0, p.Length);
                    // 32조각마다 잠깐 쉬어 한꺼번에 몰리지 않게.
                    if ((++sent & 31) == 0) Thread.Sleep(1);
                }
            }
            // The frame is registered only after all its chunks are sent, so the ack timeout
            // counts from the end of sending.
            lock (_lock) _waiting[frame] = new Sent { Tiles = tiles, At = DateTime.UtcNow };
            var end = new byte[11];
            end[0] = 2;
            Put32(end, 1, frame);
            // The end marker carries the tile count so the viewer knows how many tiles the frame
            // holds.
            Put16(end, 5, w); Put16(end, 7, h); Put16(end, 9, tiles.Count);
            _s.SendBinary(end, 0, end.Length);
        }

        byte[] Jpeg(byte[] px, int w, int x, int y, int tw, int th)
        {
            using (var b = new Bitmap(tw, th, PixelFormat.Format32bppRgb))
            {
                var d = b.LockBits(new Rectangle(0, 0, tw, th), ImageLockMode.WriteOnly, PixelFormat.Format32bppRgb);
                try
                {
                    for (int r = 0; r < th; r++)
                        Marshal.Copy(px, ((y + r) * w + x) * 4, IntPtr.Add(d.Scan0, r * d.Stride), tw * 4);
                }
                finally { b.UnlockBits(d); }
                using (var ms = new MemoryStream())
                {
                    b.Save(ms, _jpeg, _quality);
                    return ms.ToArray();
                }
            }
        }

        /// <summary>
        /// Little-endian, matching the BitConverter reads in OnAck on little-endian machines; only
        /// the low 16 bits of v are kept.
        /// </summary>
        static void Put16(byte[] p, int o, int v) { p[o] = (byte)v; p[o + 1] = (byte)(v >> 8); }
        static void Put32(byte[] p, int o, uint v) { p[o] = (byte)v; p[o + 1] = (byte)(v >> 8); p[o + 2] = (byte)(v >> 16); p[o + 3] = (byte)(v >> 24); }
    }
}
