/*
 * Wraps a Media Foundation H.264 encoder transform so that NV12 frames go in and Annex B byte
 * arrays with a key-frame flag come out. Create first tries each hardware encoder in enumeration
 * order and keeps the first one that activates and passes Init. If none work, it falls back to the
 * Windows software encoder. Hardware encoders are driven asynchronously: input is sent only after
 * a need-input event, and output is pulled on a have-output event. The software encoder is driven
 * synchronously with ProcessInput followed by draining ProcessOutput.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;

namespace Ixlaren
{
    /// <summary>
    /// 하드웨어(GPU) H.264 압축기, Windows Media Foundation 위에서 직접 세운다.
    /// 하드웨어 압축기는 비동기로 부르고, 하나도 못 쓰면 Windows 기본 소프트웨어 압축기로 내려간다.
    /// </summary>
    sealed class H264Encoder : IDisposable {
        /// <summary>
        /// HRESULTs that are compared against return values directly instead of being passed to
        /// Com.Check, because each one selects a normal control path rather than an error.
        /// </summary>
        const int MF_E_NOTACCEPTING = unchecked((int)0xC00D36B5);
        const int MF_E_NO_EVENTS_AVAILABLE = unchecked((int)0xC00D3E80);
        const int MF_E_TRANSFORM_NEED_MORE_INPUT = unchecked((int)0xC00D6D72);
        const int MF_E_TRANSFORM_STREAM_CHANGE = unchecked((int)0xC00D6D61);
        const int MFT_MESSAGE_NOTIFY_BEGIN_STREAMING = 0x10000000;
        const int MFT_MESSAGE_NOTIFY_START_OF_STREAM = 0x10000003;
        /// <summary>
        /// Event type codes read in PollEvent; any other event type is consumed and ignored.
        /// </summary>
        const int METransformNeedInput = 601;
        const int METransformHaveOutput = 602;

        /// <summary>
        /// The transform itself, released last in Dispose after the interfaces queried from it.
        /// </summary>
        IntPtr _t;
        IntPtr _events;
        IntPtr _codec;
        bool _async;
        /// <summary>
        /// When true, ProcessOutput is called with no sample and the encoder supplies one;
        /// otherwise Pull allocates a buffer of _outSize bytes.
        /// </summary>
        bool _provides;
        int _outSize;
        /// <summary>
        /// Counts need-input events that have not yet been answered with ProcessInput; the
        /// asynchronous path sends input only while this is above zero.
        /// </summary>
        int _needInput;
        /// <summary>
        /// Timestamp of the previous frame in 100-ns units, with 0 meaning no frame has been sent
        /// yet; Encode keeps it strictly increasing.
        /// </summary>
        long _time;
        readonly long _dur;
        /// <summary>
        /// The SPS/PPS bytes from the current output type, prepended to IDR frames that arrive
        /// without their own SPS.
        /// </summary>
        byte[] _seqHeader;

        public readonly int W;
        public readonly int H;
        public readonly int Fps;

        /// <summary>
        /// Hardware activation objects that have been enumerated but not yet handed out, kept per
        /// thread so ReleaseRest can free them after the loop in Create stops early.
        /// </summary>
        [ThreadStatic]
        static List<IntPtr> _pending;

        public string Name { get; private set; }
        public bool Hardware { get; private set; }
        public int Bitrate { get; private set; }

        /// <summary>
        /// Default frame duration in 100-ns units, for example 10,000,000 / 30 = 333,333 at 30 fps;
        /// it is used only for the first frame.
        /// </summary>
        H264Encoder(int w, int h, int fps) { W = w; H = h; Fps = fps; _dur = 10000000L / fps; }

        /// <summary>하드웨어 H.264 인코더를 찾아서 만든다. 못 만들면 null</summary>
        public static H264Encoder Create(int w, int h, int fps, int bitrate, bool allowHardware, out string err) {
            // err ends up holding the last hardware failure message, with the software failure
            // appended after " / " if the fallback fails as well; null is returned only when both
            // fail.
            err = null;
            MF.Startup();
            if (allowHardware) {
                // 하드웨어 인코더를 전부 시도해본다.
                // PC의 인코더 하나가 실제로 동작하는지 미리 알 수 없기 때문에
                // 만드는 시도까지 해본다.
                foreach (var act in EnumHardware()) {
                    var enc = new H264Encoder(w, h, fps);
                    try {
                        var tid = MF.IID_IMFTransform;
                        Com.Check(Com.F<FnGuidOutP>(act, MF.Act_ActivateObject)(act, ref tid, out var obj), "압축기 켜기");
                        enc._t = obj;
                        enc.Name = MF.TryString(act, MF.FRIENDLY_NAME) ?? "하드웨어";
                        enc.Hardware = true;
                        enc._async = true;
                        enc.Init(bitrate);
                        // On success the chosen activation object is released here and the ones
                        // not yet tried are released by ReleaseRest, because returning abandons
                        // the enumerator.
                        Release(act);
                        ReleaseRest();
                        return enc;
                    } catch (Exception ex) {
                        err = ex.Message;
                        enc.Dispose();
                        Release(act);
                    }
                }
                ReleaseRest();
            }
            // The synchronous software path runs when hardware is not allowed or when every
            // hardware candidate threw.
            var sw = new H264Encoder(w, h, fps);
            try {
                var clsid = MF.CLSID_MSH264Encoder;
                var tid2 = MF.IID_IMFTransform;
                Com.Check(Com.CoCreateInstance(ref clsid, IntPtr.Zero, 1, ref tid2, out var obj2), "기본 압축기 만들기");
                sw._t = obj2;
                sw.Name = "Windows 기본 (소프트웨어)";
                sw._async = false;
                sw.Init(bitrate);
                return sw;
            } catch (Exception ex) {
                err = (err != null ? err + " / " : "") + ex.Message;
                sw.Dispose();
                return null;
            }
        }

        // 중간에 끊겨도 목록안에 남은 기기를 다 놓아주는 열거
        static IEnumerable<IntPtr> EnumHardware() {
            // Each pointer is removed from _pending before it is yielded, so the caller owns every
            // yielded pointer and ReleaseRest frees only the ones never reached.
            _pending = new List<IntPtr>();
            var inType = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(MF.RegisterTypeInfo)));
            try {
                Marshal.StructureToPtr(new MF.RegisterTypeInfo { Major = MF.MediaType_Video, Sub = MF.VideoFormat_H264 }, inType, false);
                // 하드웨어 + 정렬/거르기
                var hr = MF.MFTEnumEx(MF.CATEGORY_VIDEO_ENCODER, 0x44, IntPtr.Zero, inType, out var ptr, out int count);
                if (hr < 0 || ptr == IntPtr.Zero) yield break;
                // The returned array holds count interface pointers; once they are copied out,
                // only the array memory is freed and the objects stay referenced.
                for (int i = 0; i < count; i++) _pending.Add(Marshal.ReadIntPtr(ptr, i * IntPtr.Size));
                Com.CoTaskMemFree(ptr);
            } finally {
                Marshal.FreeHGlobal(inType);
            }
            while (_pending.Count > 0) {
                var p = _pending[0];
                _pending.RemoveAt(0);
                yield return p;
            }
        }

        static void Release(IntPtr p) { Com.Release(ref p); }
        static void ReleaseRest() {
            if (_pending == null) return;
            foreach (var p in _pending) Release(p);
            _pending.Clear();
        }

        void Init(int bitrate) {
            // Asynchronous encoders must be unlocked through this attribute before use, so an
            // asynchronous encoder without attributes fails; low latency is optional and its
            // failure is ignored.
            if (Com.F<FnOutP>(_t, MF.T_GetAttributes)(_t, out var attrs) >= 0 && attrs != IntPtr.Zero) {
                try {
                    if (_async) MF.SetU32(attrs, MF.TRANSFORM_ASYNC_UNLOCK, 1);
                    try { MF.SetU32(attrs, MF.LOW_LATENCY, 1); } catch { }
                } finally {
                    Com.Release(ref attrs);
                }
            } else if (_async) {
                throw new InvalidOperationException("비동기 압축기 속성 없음");
            }
            if (_async) {
                _events = Com.QI(_t, MF.IID_IMFMediaEventGenerator);
                if (_events == IntPtr.Zero) throw new InvalidOperationException("비동기 압축기 이벤트 없음");
            }

            _codec = Com.QI(_t, MF.IID_ICodecAPI);
            MF.CodecSet(_codec, MF.API_RateControlMode, 0u);
            MF.CodecSet(_codec, MF.API_MeanBitRate, (uint)bitrate);
            MF.CodecSetBool(_codec, MF.API_LowLatency, true);
            // Sets the key-frame interval to 20 seconds of frames, for example 600 at 30 fps;
            // other key frames come only from Encode with key set.
            MF.CodecSet(_codec, MF.API_GOPSize, (uint)(Fps * 20));
            MF.CodecSet(_codec, MF.API_QualityVsSpeed, 30u);
            MF.CodecSet(_codec, MF.API_BFrames, 0u);
            Bitrate = bitrate;

            // High, Main, Baseline 순으로 받아주는 프로필을 찾는다.
            int hr = -1;
            foreach (int profile in new[] { 100, 77, 66 }) {
                var outType = MF.VideoType(MF.VideoFormat_H264, W, H, Fps);
                try {
                    MF.SetU32(outType, MF.MT_AVG_BITRATE, bitrate);
                    MF.SetU32(outType, MF.MT_MPEG2_PROFILE, profile);
                    hr = Com.F<FnIPI>(_t, MF.T_SetOutputType)(_t, 0, outType, 0);
                } finally {
                    Com.Release(ref outType);
                }
                if (hr >= 0) break;
            }
            // Throws only if all three profiles were refused, and then reports the HRESULT of the
            // last attempt.
            Com.Check(hr, "압축 출력 형식");

            // The input type is set after the output type succeeds, and its size 1.5 bytes per
            // pixel matches the NV12 buffer that Encode passes in.
            var inType = MF.VideoType(MF.VideoFormat_NV12, W, H, Fps);
            try {
                Com.Check(Com.F<FnIPI>(_t, MF.T_SetInputType)(_t, 0, inType, 0), "압축 입력 형식(NV12)");
            } finally {
                Com.Release(ref inType);
            }

            // The stream info and sequence header are read only after both types are set, and
            // streaming is started last.
            ReadStreamInfo();
            ReadSequenceHeader();
            Com.F<FnIP>(_t, MF.T_ProcessMessage)(_t, MFT_MESSAGE_NOTIFY_BEGIN_STREAMING, IntPtr.Zero);
            Com.F<FnIP>(_t, MF.T_ProcessMessage)(_t, MFT_MESSAGE_NOTIFY_START_OF_STREAM, IntPtr.Zero);
        }

        void ReadStreamInfo() {
            Com.Check(Com.F<MF.FnStreamInfoOut>(_t, MF.T_GetOutputStreamInfo)(_t, 0, out MF.OutputStreamInfo info), "출력 정보");
            // 압축기가 출력 샘플을 스스로 마련하는지
            _provides = (info.Flags & (MF.OUT_PROVIDES_SAMPLES | MF.OUT_CAN_PROVIDE_SAMPLES)) != 0;
            // The buffer is at least one raw NV12 frame, for example 1920×1080×3/2 = 3,110,400
            // bytes, even if the encoder reports a smaller size.
            _outSize = Math.Max(info.Size, W * H * 3 / 2);
        }

        void ReadSequenceHeader() {
            // If the encoder has no current output type yet, or no sequence-header blob,
            // _seqHeader keeps its previous value.
            if (Com.F<FnIOutP>(_t, MF.T_GetOutputCurrentType)(_t, 0, out var type) < 0) return;
            try {
                var header = MF.TryBlob(type, MF.MT_MPEG_SEQUENCE_HEADER);
                if (header != null && header.Length != 0) _seqHeader = header;
            } finally {
                Com.Release(ref type);
            }
        }

        public void SetBitrate(int bps) {
            // Bitrate changes only when the codec accepts the new mean bit rate.
            if (MF.CodecSet(_codec, MF.API_MeanBitRate, (uint)bps)) Bitrate = bps;
        }

        public void Encode(byte[] nv12, bool key, List<Frame> outputs, long time) {
            if (key) MF.CodecSet(_codec, MF.API_ForceKeyFrame, 1u);
            // Duplicate or backward timestamps are bumped to one tick past the previous one, and
            // the gap is capped at one second.
            if (time <= _time) time = _time + 1L;
            long duration = Math.Min(time - _time, 10000000L);
            // The first frame has no previous frame to measure from, so it uses the nominal
            // duration; for example, with _time = 1,000,000 and time = 1,333,333, the duration is
            // 333,333.
            if (_time == 0L) duration = _dur;
            var sample = MF.MakeSample(nv12, W * H * 3 / 2, time, duration);
            _time = time;
            try {
                if (_async) {
                    EncodeAsync(sample, outputs);
                    return;
                }
                int hr = Com.F<FnIPI>(_t, MF.T_ProcessInput)(_t, 0, sample, 0);
                // If the synchronous encoder is full, pending output is pulled first and the same
                // sample is offered once more; a second refusal throws through Com.Check.
                if (hr == MF_E_NOTACCEPTING) {
                    Drain(outputs);
                    hr = Com.F<FnIPI>(_t, MF.T_ProcessInput)(_t, 0, sample, 0);
                }
                Com.Check(hr, "압축 입력");
                Drain(outputs);
            } finally {
                Com.Release(ref sample);
            }
        }

        /// <summary>
        /// Collects output that hardware encoders produce between Encode calls; for the synchronous
        /// encoder this does nothing.
        /// </summary>
        public void Poll(List<Frame> outputs) {
            if (!_async) return;
            while (PollEvent(outputs)) { }
        }

        void Drain(List<Frame> outputs) {
            // Pulls at most eight outputs per call and stops early when the encoder needs more
            // input.
            for (int i = 0; i < 8; i++) {
                if (!Pull(outputs)) break;
            }
        }

        void EncodeAsync(IntPtr s, List<Frame> outputs) {
            var sw = Stopwatch.StartNew();
            // Waits for a need-input event, handling any output events that arrive meanwhile, and
            // throws if none comes within 300 ms.
            while (_needInput == 0) {
                if (!PollEvent(outputs)) {
                    if (sw.ElapsedMilliseconds > 300L) throw new TimeoutException("하드웨어 압축기가 입력을 받지 않음");
                    Thread.Sleep(1);
                }
            }
            Com.Check(Com.F<FnIPI>(_t, MF.T_ProcessInput)(_t, 0, s, 0), "압축 입력");
            _needInput--;

            // 결과가 곧 나오면 잠깐 기다려 같이 가져간다.
            int before = outputs.Count;
            // Waits up to about 4 ms for at least one new frame, then handles whatever events are
            // already queued without waiting.
            sw.Restart();
            while (sw.ElapsedMilliseconds < 4L && outputs.Count == before) {
                if (!PollEvent(outputs)) Thread.Sleep(1);
            }
            while (PollEvent(outputs)) { }
        }

        bool PollEvent(List<Frame> outputs) {
            int hr = Com.F<FnIOutP>(_events, MF.Gen_GetEvent)(_events, 1, out var ev);
            // GetEvent is called without waiting, so an empty queue ends the caller's loop; each
            // true return means one event was consumed.
            if (hr == MF_E_NO_EVENTS_AVAILABLE || (hr >= 0 && ev == IntPtr.Zero)) return false;
            Com.Check(hr, "압축기 이벤트");
            try {
                Com.F<FnOutI>(ev, MF.Ev_GetType)(ev, out int type);
                if (type == METransformNeedInput) _needInput++;
                else if (type == METransformHaveOutput) Pull(outputs);
            } finally {
                Com.Release(ref ev);
            }
            return true;
        }

        bool Pull(List<Frame> outputs) {
            var buf = default(MF.OutputDataBuffer);
            if (!_provides) buf.Sample = MF.EmptySample(_outSize);
            int hr = Com.F<MF.FnProcessOutput>(_t, MF.T_ProcessOutput)(_t, 0, 1, ref buf, out int status);
            try {
                // Need-more-input means no frame is ready, which ends Drain.
                if (hr == MF_E_TRANSFORM_NEED_MORE_INPUT) return false;
                // On a format change, the first available output type is applied and the buffer
                // size and sequence header are read again; returning true lets Drain keep pulling.
                if (hr == MF_E_TRANSFORM_STREAM_CHANGE) {
                    if (Com.F<FnIIOutP>(_t, MF.T_GetOutputAvailableType)(_t, 0, 0, out var type) >= 0) {
                        Com.F<FnIPI>(_t, MF.T_SetOutputType)(_t, 0, type, 0);
                        Com.Release(ref type);
                    }
                    ReadStreamInfo();
                    ReadSequenceHeader();
                    return true;
                }
                Com.Check(hr, "압축 결과");
                if (buf.Sample == IntPtr.Zero) return true;
                var data = MF.SampleBytes(buf.Sample);
                if (data.Length == 0) return true;
                bool key = Nal.HasIdr(data);
                // Key frames are made self-contained: for example, an IDR slice with no SPS
                // becomes the sequence header followed by the slice bytes.
                if (key && !Nal.HasSps(data) && _seqHeader != null) data = Nal.Join(_seqHeader, data);
                outputs.Add(new Frame { Data = data, Key = key });
                return true;
            } finally {
                Com.Release(ref buf.Sample);
                Com.Release(ref buf.Events);
            }
        }

        /// <summary>
        /// Used both for normal shutdown and to discard a half-initialized encoder in Create.
        /// </summary>
        public void Dispose() {
            Com.Release(ref _codec);
            Com.Release(ref _events);
            Com.Release(ref _t);
        }

        /// <summary>
        /// Data is one encoded output in Annex B form, and Key is true when it contains an IDR
        /// slice.
        /// </summary>
        public struct Frame {
            public byte[] Data;
            public bool Key;
        }
    }
}
