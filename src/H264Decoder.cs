/*
 * Decodes H.264 into NV12 pictures with a Media Foundation decoder transform and hands each
 * picture to a callback while its buffer is locked. Under a lock, the first Create runs a
 * process-wide test: it encodes a red and blue picture, decodes it with a Direct3D 11 device
 * manager attached and checks the colours. The result, kept in _hwState, decides whether later
 * decoders attach a device or stay on the CPU, and DisableHardware can switch hardware off
 * afterwards. Building goes through CreateOne, an optional AttachD3D, then Init, which sets the
 * input type, finds an NV12 output and starts streaming. Decode feeds one sample, Drain pulls the
 * outputs and Deliver locks each buffer for the callback.
 */
using System;
using System.Runtime.InteropServices;

namespace Ixlaren
{
    // H.264 풀기. 하드웨어(그래픽 칩) 풀기를 먼저 해 보고, 안 되면 CPU(소프트웨어)로 물러난다.
    internal sealed class H264Decoder : IDisposable
    {
        /// <summary>
        /// Called once per decoded picture while its buffer is locked: data points at the NV12
        /// picture, pitch is bytes per row and planeHeight is the number of luma rows; the pointer
        /// must not be used after the call returns.
        /// </summary>
        public delegate void FrameHandler(IntPtr data, int pitch, int planeHeight);

        private IntPtr _t, _codec, _dev, _mgr;
        /// <summary>
        /// True when the output stream supplies its own samples, so Drain passes none in; otherwise
        /// Drain allocates one of _outSize bytes per attempt.
        /// </summary>
        private bool _provides;
        private int _outSize;
        /// <summary>
        /// Timestamp for the next input sample; Decode advances it by 166666 on each call, giving
        /// 0, 166666, 333332 and so on.
        /// </summary>
        private long _time;
        private const int MSG_SET_D3D_MANAGER = 2;
        static readonly Guid IID_ID3D10Multithread = new Guid("9B7E4E00-342C-4106-A19F-4F2704F689F0");
        static readonly Guid SA_D3D11_AWARE = new Guid("206b4fc8-fcf9-4c51-afe3-9764369e33a0");

        [DllImport("d3d11.dll")]
        static extern int D3D11CreateDevice(IntPtr adapter, int driverType, IntPtr software, int flags,
            IntPtr levels, int nLevels, int sdk, out IntPtr device, out int level, out IntPtr context);
        [DllImport("mfplat.dll")]
        static extern int MFCreateDXGIDeviceManager(out int token, out IntPtr manager);

        // 하드웨어(그래픽 칩) 풀기로 돌아가는지. 소프트웨어 풀기는 마이크로소프트 소프트웨어 풀기(CPU)다.
        public bool Hardware { get; private set; }

        public int W { get; private set; }
        public int H { get; private set; }

        /// <summary>
        /// State 0 (not yet tested) also reads as CPU.
        /// </summary>
        public static string ModeText { get { return _hwState == 1 ? "하드웨어" : "CPU"; } }

        /// <summary>
        /// Guards the one-time test and every change of _hwState and _hwWhy, which all decoders in
        /// the process share.
        /// </summary>
        static readonly object HwLock = new object();
        private static int _hwState; // 0=아직 안 해봄 1=됨 -1=안 됨
        static string _hwWhy = "";

        // 하드웨어 풀기를 한 번 시험해, 시험 영상의 색이 맞게 풀리는지 본다.
        private static bool TestHardware(out string why)
        {
            why = "";
            string err;
            // The test decoder is built with hardware attached; if building it fails, the reason
            // is the creation error.
            H264Decoder d = CreateOne(true, out err);
            if (d == null) { why = err ?? "만들기 실패"; return false; }
            H264Encoder e = null;
            try
            {
                e = H264Encoder.Create(640, 360, 30, 2000000, false, out err);
                if (e == null) { why = "시험 영상 못 만듦: " + err; return false; }
                byte[] bgra = new byte[640 * 360 * 4];
                for (int y = 0; y < 360; y++)
                    for (int x = 0; x < 640; x++)
                    {
                        int i = (y * 640 + x) * 4;
                        bool left = x < 320;
                        // Pixels are stored as B,G,R,A, so the left half is pure red and the right
                        // half pure blue.
                        bgra[i] = left ? (byte)0 : (byte)255; bgra[i + 1] = 0; bgra[i + 2] = left ? (byte)255 : (byte)0; bgra[i + 3] = 255;
                    }
                byte[] nv12 = new byte[640 * 360 * 3 / 2];
                Yuv.BgraToNv12(bgra, 640 * 4, 640, 360, nv12);
                byte[] back = new byte[640 * 360 * 4];
                bool good = false, any = false;
                string bad = null;
                var outp = new System.Collections.Generic.List<H264Encoder.Frame>();
                var sw = System.Diagnostics.Stopwatch.StartNew();
                // Stops at the first correctly coloured picture, after 30 frames or after 2.5
                // seconds; only the first call passes true, and each frame's timestamp is 333333
                // later than the previous one.
                for (int i = 0; i < 30 && !good && sw.ElapsedMilliseconds < 2500; i++)
                {
                    outp.Clear();
                    e.Encode(nv12, i == 0, outp, (i + 1) * 333333L);
                    e.Poll(outp);
                    foreach (var f in outp)
                        d.Decode(f.Data, delegate(IntPtr p, int pitch, int ph)
                        {
                            any = true;
                            Yuv.Nv12ToBgra(p, pitch, ph, 640, 360, back);
                            // Samples the middle of each half at (160,180) and (480,180); on the
                            // left, red must be above 180 with green and blue below 80, and on the
                            // right the same holds for blue.
                            int l = (180 * 640 + 160) * 4, r = (180 * 640 + 480) * 4;
                            bool gl = back[l + 2] > 180 && back[l + 1] < 80 && back[l] < 80;
                            bool gr = back[r] > 180 && back[r + 1] < 80 && back[r + 2] < 80;
                            if (gl && gr) good = true;
                            else bad = "색이 다름 (왼쪽 " + back[l + 2] + "," + back[l + 1] + "," + back[l] + " · 오른쪽 " + back[r + 2] + "," + back[r + 1] + "," + back[r] + ")";
                        });
                }
                // Separates the case of no picture at all from pictures with wrong colours; bad
                // holds the last mismatch.
                if (!good) why = any ? bad : "풀린 화면이 안 나옴";
                return good;
            }
            catch (Exception ex) { why = ex.Message; return false; }
            finally
            {
                if (e != null) e.Dispose();
                // d is non-null here because the null case returned before the try.
                d.Dispose();
            }
        }

        public static void DisableHardware(string why)
        {
            // Switches every later Create to the CPU path; the early return keeps the first reason
            // and logs only once.
            lock (HwLock)
            {
                if (_hwState == -1) return;
                _hwState = -1;
                _hwWhy = why;
            }
            try { Log.Write("H.264 풀기: 하드웨어 끔 → CPU (" + why + ")"); } catch { }
        }

        public static H264Decoder Create(out string err)
        {
            err = null;
            lock (HwLock)
            {
                // Only the first caller runs the test, and it holds the lock while doing so, so
                // concurrent callers wait for its result instead of testing again.
                if (_hwState == 0)
                {
                    var sw0 = System.Diagnostics.Stopwatch.StartNew();
                    string why;
                    bool ok = TestHardware(out why);
                    _hwState = ok ? 1 : -1;
                    _hwWhy = why;
                    try { Log.Write("H.264 풀기 시험: " + (ok ? "하드웨어 됨" : "하드웨어 안 됨 (" + why + ") → CPU") + " · " + sw0.ElapsedMilliseconds + "ms"); } catch { }
                }
            }
            // Even after a passing test, a hardware decoder that fails to build turns hardware off
            // for the rest of the process, and this call falls through to the CPU.
            if (_hwState == 1)
            {
                string e1;
                H264Decoder d = CreateOne(true, out e1);
                if (d != null) return d;
                DisableHardware("만들기 실패: " + e1);
            }
            // CPU path; err comes only from this attempt.
            return CreateOne(false, out err);
        }

        private static H264Decoder CreateOne(bool hardware, out string err)
        {
            err = null;
            H264Decoder d = new H264Decoder();
            try
            {
                MF.Startup();
                Guid cls = MF.CLSID_MSH264Decoder, iid = MF.IID_IMFTransform;
                IntPtr p;
                Com.Check(Com.CoCreateInstance(ref cls, IntPtr.Zero, 1, ref iid, out p), "H.264 디코더 만들기");
                d._t = p;
                // D3D has to be attached before Init, because Init logs the mode from Hardware and
                // negotiates the output type afterwards.
                if (hardware)
                    d.AttachD3D();
                d.Init();
                return d;
            }
            catch (Exception ex)
            {
                err = ex.Message;
                // Any failure, including missing D3D11 support, disposes the half-built decoder
                // and returns null with the message.
                d.Dispose();
                return null;
            }
        }

        private void AttachD3D()
        {
            IntPtr attr;
            int aware = 0;
            // A failed attribute read or missing attributes count as 0, so the decoder is then
            // treated as not D3D11-aware.
            if (Com.F<FnOutP>(_t, MF.T_GetAttributes).Invoke(_t, out attr) >= 0 && attr != IntPtr.Zero) // GetAttributes
            {
                try
                {
                    Guid g = SA_D3D11_AWARE;
                    if (Com.F<FnGuidOutI>(attr, MF.A_GetUINT32).Invoke(attr, ref g, out aware) < 0) aware = 0; // GetUINT32
                }
                finally { Com.Release(ref attr); }
            }
            if (aware == 0) throw new InvalidOperationException("디코더가 D3D11을 지원하지 않음");

            int lvl;
            IntPtr ctx;
            Com.Check(D3D11CreateDevice(IntPtr.Zero, 1 /*HARDWARE*/, IntPtr.Zero, 0x820, IntPtr.Zero, 0, 7,
                out _dev, out lvl, out ctx), "그래픽 장치 만들기");
            // Only the device is kept; its immediate context is released at once.
            Com.Release(ref ctx);
            // Multithread protection is turned on when the interface exists, since the device is
            // shared with the decoder through the manager; without the interface this step is
            // skipped.
            IntPtr mt = Com.QI(_dev, IID_ID3D10Multithread);
            if (mt != IntPtr.Zero)
            {
                try { Com.F<FnI>(mt, 5).Invoke(mt, 1); } finally { Com.Release(ref mt); } // SetMultithreadProtected(TRUE)
            }
            int token;
            Com.Check(MFCreateDXGIDeviceManager(out token, out _mgr), "그래픽 장치 관리자");
            // The manager is bound to the device with the token returned at its creation, and only
            // then handed to the decoder.
            Com.Check(Com.F<FnPI>(_mgr, 7).Invoke(_mgr, _dev, token), "그래픽 장치 연결"); // ResetDevice
            Com.Check(Com.F<FnIP>(_t, MF.T_ProcessMessage).Invoke(_t, MSG_SET_D3D_MANAGER, _mgr), "디코더에 그래픽 장치 넘기기");
            // Set only after every step succeeded; an earlier throw leaves it false.
            Hardware = true;
        }

        private void Init()
        {
            IntPtr attr;
            if (Com.F<FnOutP>(_t, MF.T_GetAttributes).Invoke(_t, out attr) >= 0 && attr != IntPtr.Zero)
            {
                // A failure here is swallowed, so an unsupported low-latency attribute does not
                // stop the decoder from being built.
                try { MF.SetU32(attr, MF.LOW_LATENCY, 1); }
                catch { /* 모르는 속성 — 빼기 */ }
                finally { Com.Release(ref attr); }
            }
            _codec = Com.QI(_t, MF.IID_ICodecAPI);
            MF.CodecSetBool(_codec, MF.API_LowLatency, true);
            // Worker threads are clamped to 1..16: 32 processors give 16 and 4 give 4; wt records
            // whether the setting took.
            bool wt = MF.CodecSet(_codec, MF.API_DecWorkerThreads, (uint)Math.Max(1, Math.Min(16, Environment.ProcessorCount)));
            try { Log.Write(Hardware ? "H.264 풀기: 하드웨어(그래픽 칩)"
                : "H.264 풀기: CPU(마이크로소프트 소프트웨어) · 일꾼 " + Environment.ProcessorCount + (wt ? "" : " (설정 안 됨)")); } catch { }

            // The input type is set before SetOutputNv12 because the output types on offer depend
            // on it.
            IntPtr inType = MF.VideoType(MF.VideoFormat_H264, 0, 0, 0);
            try { Com.Check(Com.F<FnIPI>(_t, MF.T_SetInputType).Invoke(_t, 0, inType, 0), "디코더 입력 형식"); } // SetInputType
            finally { Com.Release(ref inType); }
            SetOutputNv12();
            // The results of the two streaming messages are not checked.
            Com.F<FnIP>(_t, MF.T_ProcessMessage).Invoke(_t, MF.MSG_BEGIN_STREAMING, IntPtr.Zero);
            Com.F<FnIP>(_t, MF.T_ProcessMessage).Invoke(_t, MF.MSG_START_OF_STREAM, IntPtr.Zero);
        }

        // 출력 형식 중 NV12를 찾아 정한다.
        private void SetOutputNv12()
        {
            int i = 0;
            for (; ; i++)
            {
                IntPtr t;
                int h = Com.F<FnIIOutP>(_t, MF.T_GetOutputAvailableType).Invoke(_t, 0, i, out t); // GetOutputAvailableType
                // Any failing index, including one past the last type, throws, so a decoder that
                // offers no NV12 output fails to build.
                if (h < 0) throw new ComFail(h, "디코더 출력 형식(NV12) 찾기");
                try
                {
                    Guid sub;
                    if (MF.TryGuid(t, MF.MT_SUBTYPE, out sub) && sub == MF.VideoFormat_NV12)
                    {
                        Com.Check(Com.F<FnIPI>(_t, MF.T_SetOutputType).Invoke(_t, 0, t, 0), "디코더 출력 형식"); // SetOutputType
                        long f;
                        // The frame size packs width in the high 32 bits and height in the low
                        // ones: 1920<<32|1080 gives W=1920, H=1080; without it, W and H keep their
                        // previous values.
                        if (MF.TryU64(t, MF.MT_FRAME_SIZE, out f)) { W = (int)(f >> 32); H = (int)(f & 0xffffffff); }
                        break;
                    }
                }
                finally { Com.Release(ref t); }
            }
            MF.OutputStreamInfo si;
            Com.Check(Com.F<MF.FnStreamInfoOut>(_t, MF.T_GetOutputStreamInfo).Invoke(_t, 0, out si), "디코더 출력 정보");
            _provides = (si.Flags & (MF.OUT_PROVIDES_SAMPLES | MF.OUT_CAN_PROVIDE_SAMPLES)) != 0;
            // At least one NV12 picture: 1920x1080 gives 1920*1080*3/2 = 3110400 bytes, raised to
            // the size the stream states if that is larger.
            _outSize = Math.Max(si.Size, Math.Max(1, W * H * 3 / 2));
        }

        public void Decode(byte[] data, FrameHandler onFrame)
        {
            // One sample per call; it is released only after both drains.
            IntPtr sample = MF.MakeSample(data, data.Length, _time, 166666);
            _time += 166666;
            try
            {
                int h = Com.F<FnIPI>(_t, MF.T_ProcessInput).Invoke(_t, 0, sample, 0); // ProcessInput
                // When the decoder is full, pending output is pulled first and the input is
                // offered once more; a second refusal reaches the check below.
                if (h == MF.E_NOTACCEPTING)
                {
                    Drain(onFrame);
                    h = Com.F<FnIPI>(_t, MF.T_ProcessInput).Invoke(_t, 0, sample, 0);
                }
                Com.Check(h, "디코더 입력");
                // Every picture that is ready after this input reaches onFrame before Decode
                // returns.
                Drain(onFrame);
            }
            finally { Com.Release(ref sample); }
        }

        public void Flush()
        {
            // Discards queued data; any failure is swallowed and _time is not reset.
            try { Com.F<FnIP>(_t, MF.T_ProcessMessage).Invoke(_t, MF.MSG_FLUSH, IntPtr.Zero); } catch { }
        }

        private void Drain(FrameHandler onFrame)
        {
            // At most 8 attempts per call, a bound that also covers repeated stream changes.
            for (int guard = 0; guard < 8; guard++)
            {
                MF.OutputDataBuffer buf = new MF.OutputDataBuffer();
                if (!_provides) buf.Sample = MF.EmptySample(_outSize); // 디코더가 내주면 만들지 않는다
                int status;
                int h = Com.F<MF.FnProcessOutput>(_t, MF.T_ProcessOutput).Invoke(_t, 0, 1, ref buf, out status);
                try
                {
                    if (h == MF.E_NEED_MORE_INPUT) break;
                    // The decoder changed format; NV12 is negotiated again, which can update W, H
                    // and _outSize, and output is requested again.
                    if (h == MF.E_STREAM_CHANGE) { SetOutputNv12(); continue; }
                    Com.Check(h, "디코더 결과");
                    if (buf.Sample != IntPtr.Zero) Deliver(buf.Sample, onFrame);
                }
                finally
                {
                    // The sample and the event collection are released on every pass, whether
                    // Drain or the decoder allocated them.
                    Com.Release(ref buf.Sample);
                    Com.Release(ref buf.Events);
                }
            }
        }

        private void Deliver(IntPtr sample, FrameHandler onFrame)
        {
            IntPtr buf;
            Com.Check(Com.F<FnIOutP>(sample, MF.S_GetBufferByIndex).Invoke(sample, 0, out buf), "결과 버퍼"); // GetBufferByIndex
            try
            {
                // The 2D buffer path gives the real row pitch; if the interface is missing, the
                // lock fails or the pitch is not positive, the contiguous lock below is used.
                IntPtr m2d = Com.QI(buf, MF.IID_IMF2DBuffer);
                if (m2d != IntPtr.Zero)
                {
                    try
                    {
                        IntPtr data; int pitch;
                        if (Com.F<MF.FnLock2D>(m2d, MF.B2_Lock2D).Invoke(m2d, out data, out pitch) >= 0)
                        {
                            try
                            {
                                // Returning inside the try still unlocks through the finally.
                                if (pitch > 0) { onFrame(data, pitch, H); return; }
                            }
                            finally { Com.F<FnV>(m2d, MF.B2_Unlock2D).Invoke(m2d); }
                        }
                    }
                    finally { Com.Release(ref m2d); }
                }
                IntPtr data2; int maxLen, curLen;
                Com.Check(Com.F<MF.FnLock>(buf, MF.B_Lock).Invoke(buf, out data2, out maxLen, out curLen), "결과 잠금");
                try
                {
                    // The contiguous path assumes a pitch of W and derives the rows from the
                    // length: 1920 wide with 3133440 bytes gives 3133440*2/3/1920 = 1088 rows, so
                    // the handler gets 1088 rather than H=1080.
                    int planeH = W > 0 ? curLen * 2 / 3 / W : H;
                    onFrame(data2, W, Math.Max(H, planeH));
                }
                finally { Com.F<FnV>(buf, MF.B_Unlock).Invoke(buf); }
            }
            finally { Com.Release(ref buf); }
        }

        /// <summary>
        /// The codec interface and the transform are released before the manager and the device it
        /// wraps.
        /// </summary>
        public void Dispose()
        {
            Com.Release(ref _codec);
            Com.Release(ref _t);
            Com.Release(ref _mgr);
            Com.Release(ref _dev);
        }

        /// <summary>
        /// Signature of the manager's ResetDevice call, which takes a device pointer and a token.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int FnPI(IntPtr t, IntPtr a, int b);
    }
}
