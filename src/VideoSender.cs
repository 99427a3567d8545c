/*
 * Captures one monitor on a background thread, converts each BGRA image to NV12, encodes it as
 * H.264 and cuts the output into numbered segments for the session, optionally followed by XOR
 * parity segments. Viewer feedback arrives through OnAck on another thread and changes shared
 * volatile flags and the target bitrate, which the loop reads on its next pass. Refresh, a monitor
 * change, a viewer refresh-rate change or a switch to or from the server relay makes the loop
 * reopen capture and rebuild the encoder if size or rate changed. Start launches the loop; Stop
 * and Fail only clear _run, so the thread leaves at its next check.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Interop;

namespace Ixlaren
{
    // 이 PC의 화면 → 보는 쪽으로 보냄.
    //
    //   DXGI 캡처(안 되면 GDI 캡처)
    //     → CPU에서 BGRA를 NV12로 변환
    //     → H.264 압축기 (되면 하드웨어)
    //     → 조각으로 잘라 Session으로 보냄(여분 조각 포함)

    public sealed class VideoSender : ScreenSource
    {
        /// <summary>
        /// Data segment header: type byte, 4-byte frame id, 2-byte index, 2-byte count, key flag,
        /// 2-byte width, 2-byte height, 14 bytes in all; FecHeader adds a 2-byte segment count and
        /// a 4-byte frame size to the parity header for 20.
        /// </summary>
        public const int Header = 14;
        public const int FecHeader = 20;
        /// <summary>
        /// Non-key frames get one parity segment per six data segments; SendFrame uses three for
        /// key frames.
        /// </summary>
        const int FecGroup = 6;

        /// <summary>
        /// Fail raises this on the capture thread, not the thread that called Start.
        /// </summary>
        public event Action<string> Failed;   // 화면 압축이 끝내 안 되면(기기 제한 등).
        public event Action<string> EncoderChosen;  // 어떤 압축기를 골랐는지(받는 쪽으로).

        // 보는 쪽 모니터 주사율(지금 보는 화면). 주사율 넘는 장수는 화면에 안 뜸.
        int _fps = 60;
        /// <summary>
        /// Written from another thread through ViewerHz; the setter marks _fpsDirty only when the
        /// value changes, so repeating the same rate does not restart capture.
        /// </summary>
        volatile int _viewerHz = 60;
        public int ViewerHz { set { if (value != _viewerHz) { _viewerHz = value; _fpsDirty = true; } } }
        /// <summary>
        /// -1 means no measured speed yet. Probe waits for a positive value, and the first encoder
        /// setup turns it into a start bitrate of 70% of the measurement: 30000 kbps times 700
        /// gives 21,000,000 bps.
        /// </summary>
        volatile int _probeKbps = -1;
        /// <summary>
        /// Values of zero or below are ignored, so this setter cannot restore the -1 sentinel.
        /// </summary>
        public int StartKbps { set { if (value > 0) _probeKbps = value; } }
        public int ProbeKbps { get { return _probeKbps; } }
        volatile bool _fpsDirty;
        /// <summary>
        /// When set, Loop runs Probe once before the first capture, unless the session goes through
        /// a relay.
        /// </summary>
        public bool ViewerProbe;
        const int MinBitrate = 2000000;
        /// <summary>
        /// Recomputed each time the encoder is rebuilt; it caps the 10% raises in OnAck.
        /// </summary>
        int _maxBr = 40000000;
        const int StartBitrate = 20000000;   // 속도 재기 전 기본
        int _bitrate = StartBitrate;
        /// <summary>
        /// Starts true so the first encoded frame is a key frame.
        /// </summary>
        volatile bool _keyWanted = true;
        /// <summary>
        /// OnAck drops key requests that arrive within 250 ms of this time.
        /// </summary>
        DateTime _lastKeySent = DateTime.MinValue;

        // 중계로 갈 때는 장수·비트율을 낮춰 보냄.
        const int RelayFps = 15;
        const int RelayMaxBr = 3000000;
        const int RelayMinBr = 600000;
        public volatile bool AllowRelay;   // 켜져 있어야 중계로도 보냄.
        /// <summary>
        /// The relay state as last seen by the loop; a change triggers a refresh and clears _brSet
        /// so the start bitrate is chosen again for the new path.
        /// </summary>
        bool _relayNow;
        bool _brSet;
        /// <summary>
        /// Floor for every step down in OnAck.
        /// </summary>
        int MinBr { get { return _relayNow ? RelayMinBr : MinBitrate; } }
        /// <summary>
        /// Example: 2560×1440 is 3,686,400 pixels, which gives 60 Mbps; at 144 fps the factor is
        /// min(1.5, 2.4) = 1.5, so 90 Mbps; at 30 fps the factor stays 1.0.
        /// </summary>
        static int MaxFor(int w, int h, int fps)
        {
            // 화면 크기에 따라 최대 비트율. 1080p≈40Mbps, 1440p≈60, 4K≈80.
            long px = (long)w * h;
            // 1920×1080 = 2,073,600 pixels falls in the 40 Mbps band; 3840×2160 = 8,294,400 falls
            // in the 80 Mbps band.
            int baseBr = px <= 2200000 ? 40000000 : px <= 4000000 ? 60000000 : 80000000;
            // 60Hz 넘으면 늘리되 1.5배까지만.
            return (int)(baseBr * Math.Min(1.5, Math.Max(1.0, fps / 60.0)));
        }
        /// <summary>
        /// Also checked inside Probe and SendFrame, so Stop or Fail cuts a send short between
        /// segments.
        /// </summary>
        volatile bool _run;
        volatile bool _refresh;              // 캡처를 처음부터 다시 시작.
        volatile bool _fec;                  // 보는 쪽이 여분 조각을 알아볼 수 있음 → 이쪽도 보냄.
        /// <summary>
        /// Seeded from Environment.TickCount and incremented once per sent frame in SendFrame; as a
        /// uint it wraps silently.
        /// </summary>
        uint _frameId;
        readonly Session _s;
        Thread _thread;
        DateTime _lastKeyReq = DateTime.MinValue;
        public VideoSender(Session s) { _s = s; _frameId = (uint)Environment.TickCount; }
        public override void Start()
        {
            // Only this flag keeps a second capture thread from starting.
            if (_run) return;
            _run = true;
            _thread = new Thread(Loop) { IsBackground = true, Name = "IxlarenVideo", Priority = ThreadPriority.AboveNormal };
            _thread.Start();
        }

        public override void Stop() { _run = false; }

        /// <summary>
        /// Forces both a capture reopen and a key frame on the next pass.
        /// </summary>
        public override void Refresh() { _refresh = true; _keyWanted = true; }

        // 보는 쪽이 알려온 것: 기준 화면 요청(21), 상태(22), 잰 속도(25).
        public override void OnAck(byte[] p)
        {
            // Byte 0 is the message type; shorter payloads than each type needs are ignored.
            if (p.Length < 1) return;
            if (p[0] == 25 && p.Length >= 5)              // 보고 있는 사람 컴퓨터가 알려준 속도
            {
                // Reads the four bytes after the type byte as an Int32 in host byte order; Probe
                // polls this field.
                _probeKbps = BitConverter.ToInt32(p, 1);
                return;
            }
            if (p[0] == 21)                               // 기준 화면 요청
            {
                // 요청 뒤 100ms, 기준 화면을 보낸 뒤 250ms 안에 온 요청은 무시함.
                if ((DateTime.UtcNow - _lastKeyReq).TotalMilliseconds < 100) return;
                // Example: a request 180 ms after a key frame went out is dropped, and one 300 ms
                // after is accepted if no request was taken in the last 100 ms.
                if ((DateTime.UtcNow - _lastKeySent).TotalMilliseconds < 250) return;
                _lastKeyReq = DateTime.UtcNow;
                _keyWanted = true;
                try { Log.Write("고화질 기준 화면 요청 받음 (보는 쪽)"); } catch { }
            }
            else if (p[0] == 22 && p.Length >= 5)         // [상태] [잃음 2바이트] .. [표시]
            {
                // Bytes 1–2 hold the lost count and byte 5 holds flags: bit 0 parity support, bit
                // 1 slow decoding, bit 2 rising ping; bytes 3–4 are not read here.
                int lost = BitConverter.ToUInt16(p, 1);
                if (p.Length >= 6 && (p[5] & 1) != 0)
                {
                    // Nothing in this class clears it, so once a status sets bit 0 parity stays on
                    // for this sender.
                    _fec = true;
                }

                // 잃음이면 25%, 풀기 느림이면 15%, 핑 늘어남이면 10% 낮춤.
                // 8초 동안 낮춘 적이 없으면 2초마다 10%씩 올림.
                DateTime now = DateTime.UtcNow;
                bool slow = p.Length >= 6 && (p[5] & 2) != 0;
                bool pingUp = p.Length >= 6 && (p[5] & 4) != 0;
                // Only the strongest cause applies per message: 20 Mbps with loss becomes 15 Mbps,
                // with slow decoding only 17 Mbps; repeated cuts stop at MinBr.
                if (lost > 0) { _bitrate = Math.Max(MinBr, (int)(_bitrate * 0.75)); _lastDown = now; }
                else if (slow) { _bitrate = Math.Max(MinBr, (int)(_bitrate * 0.85)); _lastDown = now; }
                else if (pingUp) { _bitrate = Math.Max(MinBr, (int)(_bitrate * 0.9)); _lastDown = now; }
                if (lost > 0 || slow || pingUp)
                {
                    try { Log.Write("고화질 비트율 낮춤 → " + (_bitrate / 1000) + "kbps (" + (lost > 0 ? "잃음 " + lost : slow ? "풀기 느림" : "핑 늘어남") + ")"); } catch { }
                }
                else if ((now - _lastDown).TotalSeconds > 8)
                {
                    // At most one raise every 2 seconds, and only after 8 seconds without a cut:
                    // 15 Mbps becomes 16.5 Mbps, capped at _maxBr.
                    if ((now - _lastUp).TotalSeconds > 2) { _bitrate = Math.Min(_maxBr, (int)(_bitrate * 1.1)); _lastUp = now; }
                }
            }
        }
        /// <summary>
        /// Both start at MinValue, so the first quiet status after connecting can raise the bitrate
        /// at once.
        /// </summary>
        DateTime _lastDown = DateTime.MinValue, _lastUp = DateTime.MinValue;

        // 연결 직후 250조각을 몰아 보내 몇 Mbps 나오는지 잼 → 시작 비트율로 씀.
        void Probe()
        {
            // Sends 250 type-24 packets of at least 256 bytes: bytes 1–2 carry the index, byte 3
            // the count 250, the rest is zero.
            int seg = Math.Max(256, _s.MaxChunk);
            Stopwatch sw = Stopwatch.StartNew();
            for (int n = 0; n < 250 && _run; n++)
            {
                byte[] p = new byte[seg]; p[0] = 24;
                p[1] = (byte)n; p[2] = (byte)(n >> 8); p[3] = 250; p[4] = 0;
                _s.SendBinary(p, 0, p.Length);
                // Pauses 1 ms after every 32 packets.
                if ((n & 31) == 31) Thread.Sleep(1);
            }
            while (_run && _probeKbps < 0 && sw.ElapsedMilliseconds < 500) Thread.Sleep(10);
            try { Log.Write("고화질 속도 재기: " + (_probeKbps > 0 ? (_probeKbps / 1000.0).ToString("0.0") + "Mbps · " + sw.ElapsedMilliseconds + "ms" : "답 없음 → 최대치로 시작")); } catch { }
        }

        /// <summary>
        /// Clears _run before raising the event, so the loop and any segment loop stop; the handler
        /// runs on the calling thread.
        /// </summary>
        void Fail(string why)
        {
            // 화면 보내기를 멈추고 알림.
            _run = false;
            Action<string> f = Failed;
            if (f != null) f(why);
        }

        void Loop()
        {
            DxgiCapture dx = null;
            H264Encoder enc = null;
            Bitmap bmp = null;
            // Once DXGI capture cannot be reopened this stays false, and GDI capture is used for
            // the rest of the loop.
            bool dxgi = true;
            bool hw = true;       // 하드웨어 압축기를 써도 되는지. 하드웨어 압축이 실패하면 끔.
            int capturedMon = -1;
            int encW = 0, encH = 0;
            int stride = 0;
            int stallCount = 0;   // 압축기에 넣었는데 결과가 안 나온 횟수.
            byte[] bgra = null;
            byte[] nv12 = null;
            bool newFrame = false;
            // Together with newFrame this limits re-encoding of an unchanged image to once per
            // stretch without new captures.
            bool lastSkipped = true;
            var frames = new System.Collections.Generic.List<H264Encoder.Frame>();
            var sw = Stopwatch.StartNew();
            // Starts far in the past so the first frame is not delayed by pacing.
            long lastEncoded = -1000;
            long lastMouse = 0;
            long lastSec = 0;
            int sec = 0;
            Perf.Mmcss("Capture");
            // Raises the system timer resolution to 1 ms so the short sleeps below are close to
            // their length; timeEndPeriod in finally undoes it.
            timeBeginPeriod(1);
            try
            {
                // Probes only once, before any capture, and only when not relayed.
                if (ViewerProbe && !_s.ViaRelay) Probe();
                while (_run)
                {
                    if (_s.ViaServerRelay && !AllowRelay)
                    {
                        // 중계가 허락되지 않으면 멈춤.
                        Fail("중계 연결");
                        return;
                    }
                    if (_s.ViaServerRelay != _relayNow)
                    {
                        _relayNow = _s.ViaServerRelay;
                        _refresh = true;
                        _brSet = false;
                        try { Log.Write("고화질 " + (_relayNow ? "중계용(초당 15장 · 최대 3Mbps)" : "직접 연결용") + "으로 다시 준비"); } catch { }
                    }
                    if (_fpsDirty) { _fpsDirty = false; _refresh = true; }
                    // Reopens capture on a request, a monitor change, or when neither capture
                    // source exists.
                    if (_refresh || capturedMon != MonitorIndex || (dx == null && bmp == null))
                    {
                        _refresh = false;
                        capturedMon = MonitorIndex;
                        if (dx != null) { dx.Dispose(); dx = null; }
                        if (bmp != null) { bmp.Dispose(); bmp = null; }
                        var mon = Monitors.Get(capturedMon);
                        // The monitor origin is kept for cursor positions.
                        _ox = mon.X; _oy = mon.Y;
                        if (dxgi) dx = DxgiCapture.Open(mon, out _);
                        int capW, capH;
                        if (dx != null) { capW = dx.W; capH = dx.H; }
                        else
                        {
                            bmp = new Bitmap(mon.W, mon.H, PixelFormat.Format32bppRgb);
                            capW = mon.W; capH = mon.H;
                        }
                        stride = capW * 4;
                        // Reallocated only when the image size changes; the DXGI or GDI grab fills
                        // it in place.
                        if (bgra == null || bgra.Length != stride * capH) bgra = new byte[stride * capH];
                        // Cleared so nothing is encoded from the old buffer until a new image is
                        // captured.
                        newFrame = false;
                        // NV12 shares one chroma pair per 2×2 block, so odd sizes are trimmed:
                        // 1367×769 becomes 1366×768.
                        int ew = capW & ~1, eh = capH & ~1;
                        // Example: a 144 Hz monitor with a 60 Hz viewer gives 60; 240 Hz and 165
                        // Hz give 144; anything below 30 gives 30.
                        int eFps = _relayNow
                            ? RelayFps
                            : Math.Max(30, Math.Min(144, Math.Min(Monitors.RefreshHz(mon), _viewerHz)));
                        // A refresh that changes neither size nor rate keeps the existing encoder.
                        if (enc == null || ew != encW || eh != encH || eFps != _fps)
                        {
                            if (enc != null) { enc.Dispose(); enc = null; }
                            encW = ew; encH = eh; _fps = eFps;
                            // 1920×1080 needs 2,073,600 luma bytes plus half that for chroma,
                            // 3,110,400 in all.
                            nv12 = new byte[encW * encH * 3 / 2];
                            _maxBr = _relayNow ? RelayMaxBr : MaxFor(encW, encH, _fps);
                            if (!_brSet)
                            {
                                _brSet = true;
                                // Start bitrate: relay takes its cap, a tunnel at most 8 Mbps, a
                                // probe result 70% of measured within [2 Mbps, _maxBr], otherwise
                                // _maxBr.
                                _bitrate = _relayNow ? RelayMaxBr : _s.ViaTunnel ? Math.Min(_maxBr, 8000000) : _probeKbps > 0 ? Math.Max(MinBitrate, Math.Min(_maxBr, _probeKbps * 700)) : _maxBr;
                            }
                            else if (_bitrate > _maxBr) _bitrate = _maxBr;
                            try { Log.Write("고화질 화면 " + encW + "×" + encH + " · " + _fps + "장/초 (이 PC " + Monitors.RefreshHz(mon) + "Hz · 보는 PC " + _viewerHz + "Hz) · 최대 " + (_maxBr / 1000000) + "Mbps · 시작 " + (_bitrate / 1000000) + "Mbps"); } catch { }
                            string why;
                            // hw is false after a hardware failure, so this asks for a software
                            // encoder.
                            enc = H264Encoder.Create(encW, encH, _fps, _bitrate, hw, out why);
                            if (enc == null) { Fail("H.264 압축기 없음: " + why); return; }
                            stallCount = 0;
                            Announce(enc, dx != null);
                        }
                        _keyWanted = true;   // 새로 바뀌면 먼저 한 장을 통째로 보냄.
                    }

                    int got;
                    if (dx != null)
                    {
                        // Waits at most for the rest of the frame interval, at least 1 ms: at 60
                        // fps with 10 ms since the last encode, 6 ms. A negative result means
                        // capture was lost, 1 a new image, anything else no new image.
                        got = dx.Next(Math.Max(1, 1000 / _fps - (int)(sw.ElapsedMilliseconds - lastEncoded)), bgra);
                        if (got < 0)
                        {
                            // 캡처가 끊김: 잠깐 쉬고 다시 열어 봄.
                            dx.Dispose(); dx = null; System.Threading.Thread.Sleep(200);
                            dx = DxgiCapture.Open(Monitors.Get(capturedMon), out _);
                            // Size changes after reopening go through a full refresh; otherwise
                            // only a key frame is requested.
                            if (dx == null) { dxgi = false; _refresh = true; continue; }   // 정말 다시 못 만들 때만 GDI로
                            if ((dx.W & ~1) != encW || (dx.H & ~1) != encH || dx.W * 4 != stride) { _refresh = true; continue; }
                            _keyWanted = true;
                            continue;
                        }
                        else if (got == 1) newFrame = true;
                    }
                    else
                    {
                        // GDI 캡처는 초당 약 30장으로 맞춤.
                        long left = 33 - (sw.ElapsedMilliseconds - lastEncoded);
                        if (left > 0) Thread.Sleep((int)left);
                        if (!GdiGrab(bmp, bgra))
                        {
                            Thread.Sleep(300);
                            continue;
                        }
                        got = 1; newFrame = true;
                    }

                    // Cursor updates run on their own timer, independent of whether a frame is
                    // encoded.
                    if (sw.ElapsedMilliseconds - lastMouse >= (_relayNow ? 50 : 8)) { lastMouse = sw.ElapsedMilliseconds; SendCursor(encW, encH); }
                    if (sw.ElapsedMilliseconds - lastSec >= 1000)
                    {
                        lastSec = sw.ElapsedMilliseconds;
                        // Once a second sends the number of frames encoded in that second and the
                        // bitrate in kbps.
                        _s.Send("VS " + sec + " " + (_bitrate / 1000));
                        sec = 0;
                    }
                    // Read once so the key decision below and the clearing after conversion use
                    // the same value.
                    bool wantKey = _keyWanted;
                    if (got == 0)
                    {
                        // 이번에는 새 화면 없음: 압축기에 남은 장만 챙겨 보냄.
                        frames.Clear();
                        // Collects output the encoder finished without new input.
                        enc.Poll(frames);
                        foreach (var f in frames) SendFrame(f.Data, f.Key, encW, encH);
                    }
                    if (got == 1) { lastSkipped = false; }
                    // With no new capture for over 40 ms and no key request, the last captured
                    // image is encoded once more; lastSkipped then blocks another repeat until a
                    // new image arrives.
                    bool force = got == 0 && !wantKey && newFrame && !lastSkipped && sw.ElapsedMilliseconds - lastEncoded > 40;
                    if (force) lastSkipped = true;
                    if (!newFrame) continue;   // 아직 잡은 화면 없음
                    if (got == 0 && !wantKey && !force) continue;  // 새 화면도 기준 화면 요청도 없으면 압축하지 않음

                    // 장 사이를 1/fps 가깝게 띄움.
                    long since = sw.ElapsedMilliseconds - lastEncoded;
                    // At 60 fps the interval is 15 ms, so frames start at least 15 ms apart.
                    int itvl = 1000 / _fps - 1;
                    if (since < itvl) Thread.Sleep((int)(itvl - since));
                    lastEncoded = sw.ElapsedMilliseconds;
                    // Bitrate changes from OnAck reach the encoder only here, just before an
                    // encode.
                    if (enc.Bitrate != _bitrate) enc.SetBitrate(_bitrate);
                    Yuv.BgraToNv12(bgra, stride, encW, encH, nv12);
                    // Cleared before encoding and only when this frame answers it, so a key request
                    // that arrives after the read above or during encoding is kept for the next frame.
                    if (wantKey) _keyWanted = false;
                    frames.Clear();
                    try { enc.Encode(nv12, wantKey, frames, sw.Elapsed.Ticks); }
                    catch (Exception e)
                    {
                        // A hardware failure drops to software through a refresh; a software
                        // failure ends the loop.
                        if (enc.Hardware) { hw = false; enc.Dispose(); enc = null; _refresh = true; continue; }
                        Fail("H.264 압축 오류: " + e.Message);
                        return;
                    }
                    // More than 30 consecutive encodes with no output count as a stall.
                    if (frames.Count > 0) stallCount = 0;
                    else if (++stallCount > 30)          // 결과가 계속 안 나옴: 하드웨어면 소프트웨어로, 아니면 멈춤.
                    {
                        if (enc.Hardware) { hw = false; enc.Dispose(); enc = null; _refresh = true; continue; }
                        Fail("H.264 압축기가 결과를 내지 않음"); return;
                    }
                    // Counts encodes this second, including ones that produced no output yet.
                    sec++;
                    foreach (var f in frames) SendFrame(f.Data, f.Key, encW, encH);
                }
            }
            catch (Exception e) { Fail("영상 보내기 오류: " + e.Message); }
            finally
            {
                // Runs on every exit path, including the early returns after Fail.
                timeEndPeriod(1);
                if (dx != null) dx.Dispose();
                if (enc != null) enc.Dispose();
                if (bmp != null) bmp.Dispose();
            }
        }

        void Announce(H264Encoder enc, bool dxgi)
        {
            Action<string> a = EncoderChosen;
            // The text names the encoder, marks hardware, and notes when GDI capture is in use.
            if (a != null) a((enc.Hardware ? "하드웨어 " : "") + enc.Name + (dxgi ? "" : " · GDI 캡처"));
        }

        // 커서: 직접 연결이면 8ms, 중계면 50ms마다 알림.
        CursorShare _cursor;
        void SendCursor(int w, int h)
        {
            // Created on first use, on the capture thread.
            if (_cursor == null) _cursor = new CursorShare(_s);
            _cursor.Tick(_ox, _oy, w, h);
        }

        // 장 하나를 조각들로: [20 id4 조각번호2 조각수2 키1 가로2 세로2] + 압축 데이터
        void SendFrame(byte[] data, bool key, int w, int h)
        {
            // Each call consumes a new frame id shared by its data and parity segments.
            uint id = _frameId = _frameId + 1;
            bool useFec = _fec && !_s.ViaRelay;
            // Example: MaxChunk 1200 with parity gives 1180 data bytes per segment; a 50,000-byte
            // frame needs 43 segments.
            int maxSeg = Math.Max(256, _s.MaxChunk - (useFec ? FecHeader : Header));
            int total = (data.Length + maxSeg - 1) / maxSeg;
            int fecGroup = key ? 3 : FecGroup;  // 여섯 조각마다(기준 화면은 세 조각마다) 여분 하나.
            // For 43 segments, ceil(43/6) = 8 parity segments for a normal frame, ceil(43/3) = 15
            // for a key frame. Counts are written as 16 bits, so at most 65535 segments fit.
            int extra = useFec ? (total + fecGroup - 1) / fecGroup : 0;
            var extras = useFec ? new byte[extra][] : null;
            // Pauses only for frames over 48 segments; otherwise it yields every 64 segments.
            bool slowDown = total > 48;   // 큰 장을 보낼 때만 32조각마다 잠깐 쉼.
            if (key) _lastKeySent = DateTime.UtcNow;
            if (key) try { Log.Write("고화질 기준 화면 보냄 " + (data.Length / 1024) + "KB · 조각 " + total + " · 여분 " + (useFec ? "켬" : "없음") + " · 목표 " + (_bitrate / 1000) + "kbps"); } catch { }
            for (int i = 0; i < total; i++)
            {
                if (!_run) return;
                int from = i * maxSeg;
                int len = Math.Min(maxSeg, data.Length - from);
                byte[] seg = new byte[Header + len];
                seg[0] = 20;
                seg[1] = (byte)id; seg[2] = (byte)(id >> 8); seg[3] = (byte)(id >> 16); seg[4] = (byte)(id >> 24);
                seg[5] = (byte)i; seg[6] = (byte)(i >> 8);
                seg[7] = (byte)total; seg[8] = (byte)(total >> 8);
                seg[9] = (byte)(key ? 1 : 0);
                seg[10] = (byte)w; seg[11] = (byte)(w >> 8);
                seg[12] = (byte)h; seg[13] = (byte)(h >> 8);
                Buffer.BlockCopy(data, from, seg, Header, len);
                _s.SendBinary(seg, 0, seg.Length);
                // 여분 장: 묶음 조각들을 XOR한 것(잃은 조각 하나는 이 장으로 되살림).
                if (useFec)
                {
                    // Segment i goes to group i % extra, so groups interleave: with 8 groups,
                    // group 0 holds segments 0, 8, 16, 24, 32 and 40. A short last segment XORs as
                    // if zero-padded to maxSeg.
                    int g = i % extra;
                    if (extras[g] == null) extras[g] = new byte[maxSeg];
                    for (int k = 0; k < len; k++) extras[g][k] ^= data[from + k];
                }
                if (slowDown && (i & 31) == 31) Thread.Sleep(1);
                else if ((i & 63) == 63) Thread.Sleep(0);
            }
            // Parity segments go out only after all data segments of the frame.
            if (!useFec) return;
            for (int g = 0; g < extra; g++)
            {
                if (!_run || extras[g] == null) return;
                // [23 id4 여분번호2 여분수2 조각수2 키1 가로2 세로2 크기4] + 여분
                byte[] seg = new byte[FecHeader + maxSeg];
                seg[0] = 23;
                seg[1] = (byte)id; seg[2] = (byte)(id >> 8); seg[3] = (byte)(id >> 16); seg[4] = (byte)(id >> 24);
                seg[5] = (byte)g; seg[6] = (byte)(g >> 8);
                seg[7] = (byte)extra; seg[8] = (byte)(extra >> 8);
                seg[9] = (byte)total; seg[10] = (byte)(total >> 8);
                seg[11] = (byte)(key ? 1 : 0);
                seg[12] = (byte)w; seg[13] = (byte)(w >> 8);
                seg[14] = (byte)h; seg[15] = (byte)(h >> 8);
                // Lets the receiver trim the zero padding of a rebuilt last segment.
                int size = data.Length;   // 다 모았을 때 검산용
                seg[16] = (byte)size; seg[17] = (byte)(size >> 8); seg[18] = (byte)(size >> 16); seg[19] = (byte)(size >> 24);
                // Parity payload is always the full maxSeg, even when data segments are shorter.
                Buffer.BlockCopy(extras[g], 0, seg, FecHeader, maxSeg);
                _s.SendBinary(seg, 0, seg.Length);
            }
        }

        /// <summary>
        /// Paired calls around the capture loop; the argument is the resolution in milliseconds.
        /// </summary>
        [DllImport("winmm.dll")] static extern int timeBeginPeriod(int ms);
        [DllImport("winmm.dll")] static extern int timeEndPeriod(int ms);
    }
}
