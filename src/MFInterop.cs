/*
 * Media Foundation and COM are called by hand, with no typed wrappers. Com.F reads a function
 * pointer out of an object's vtable and turns it into a cached delegate. The MF helpers pass slot
 * numbers from the constant tables, such as A_SetGUID or B_Lock, to Com.F, and failed HRESULTs
 * become ComFail through Com.Check. Media types, samples and buffers are plain IntPtr references:
 * each helper releases its own temporaries in finally blocks and hands exactly one owned reference
 * back to the caller. Startup must run once before the mfplat.dll creation functions are used.
 */
using System;
using System.Runtime.InteropServices;

namespace Ixlaren
{
    /// <summary>
    /// Low-level COM plumbing shared by the MF helpers: raw creation, vtable calls, reference
    /// release, interface queries and HRESULT checking.
    /// </summary>
    static class Com
    {
        [DllImport("ole32.dll")]
        public static extern int CoCreateInstance(ref Guid clsid, IntPtr outer, int ctx, ref Guid iid, out IntPtr obj);

        [DllImport("ole32.dll")]
        public static extern void CoTaskMemFree(IntPtr p);

        // COM 개체 포인터에서 n번째 함수(Release 이후 개체의 고유 함수)를 꺼낸다.
        static readonly System.Collections.Generic.Dictionary<IntPtr, Delegate> _cache =
            new System.Collections.Generic.Dictionary<IntPtr, Delegate>();

        // 함수 포인터 하나당 대리자는 하나만 만든다 (대리자가 GC에 묻혀 떨어지는 일 막기).
        public static T F<T>(IntPtr p, int i) where T : class
        {
            // A zero pointer would be dereferenced on the next line, so it is rejected with an
            // exception here.
            if (p == IntPtr.Zero) throw new InvalidOperationException("빈 COM 객체");
            // The first pointer-sized field of a COM object is its vtable pointer, and slot i sits
            // i pointers in. On 64-bit, slot 7 (A_GetUINT32) is read at byte offset 7 * 8 = 56.
            IntPtr vtbl = Marshal.ReadIntPtr(p);
            IntPtr fn = Marshal.ReadIntPtr(vtbl, i * IntPtr.Size);
            // The lock lets several threads share the dictionary. The key is the native function
            // address, so objects whose vtables share an implementation also share one delegate.
            lock (_cache)
            {
                Delegate d;
                // The same address can be requested under a different delegate type. In that case
                // a new delegate of type T replaces the cached one, so the cast below never yields
                // null for a valid address.
                if (!_cache.TryGetValue(fn, out d) || !(d is T))
                {
                    d = Marshal.GetDelegateForFunctionPointer(fn, typeof(T));
                    _cache[fn] = d;
                }
                return d as T;
            }
        }

        public static void Release(ref IntPtr p)
        {
            // Release failures are swallowed and the variable is zeroed, so calling Release twice
            // on the same variable does nothing the second time. Callers in finally blocks rely on
            // this.
            if (p != IntPtr.Zero) { try { Marshal.Release(p); } catch { } p = IntPtr.Zero; }
        }

        // 개체가 원하는 인터페이스를 가졌으면 그 포인터를, 아니면 0을 준다.
        public static IntPtr QI(IntPtr p, Guid iid)
        {
            // A zero object gives zero instead of throwing, which lets QI be chained after an
            // optional lookup.
            if (p == IntPtr.Zero) return IntPtr.Zero;
            IntPtr o;
            // On success QueryInterface adds a reference that the caller owns and must free with
            // Com.Release. Any failing HRESULT, including no such interface, maps to zero.
            return Marshal.QueryInterface(p, ref iid, out o) < 0 ? IntPtr.Zero : o;
        }

        public static void Check(int hr, string what)
        {
            // HRESULTs with the high bit set are negative as int and mean failure. Success codes
            // above zero (such as S_FALSE) pass without throwing.
            if (hr < 0)
                throw new ComFail(hr, what);
        }
    }

    internal sealed class ComFail : Exception
    {
        // HResult는 Exception이 이미 쓰고 있어 이름을 바꿈
        public readonly int HResult2;
        /// <summary>
        /// The code is formatted as eight hex digits. E_NEED_MORE_INPUT, for example, yields a
        /// message ending in "(0xC00D6D72)".
        /// </summary>
        public ComFail(int hr, string what) : base(what + " 실패 (0x" + hr.ToString("X8") + ")") { HResult2 = hr; }
    }

    // Media Foundation 손으로 호출하기. 표준 DLL.
    static class MF
    {
        // ---------- vtable 번호 ----------
        // IMFAttributes
        public const int A_GetUINT32 = 7, A_GetUINT64 = 8, A_GetGUID = 10, A_GetAllocatedString = 13,
                         A_GetBlobSize = 14, A_GetBlob = 15, A_SetUINT32 = 21, A_SetUINT64 = 22, A_SetGUID = 24;
        // IMFSample
        public const int S_SetSampleTime = 36, S_SetSampleDuration = 38, S_GetBufferCount = 39, S_GetBufferByIndex = 40,
                         S_ConvertToContiguousBuffer = 41, S_AddBuffer = 42, S_GetTotalLength = 45;
        // IMFMediaBuffer / IMF2DBuffer
        public const int B_Lock = 3, B_Unlock = 4, B_GetCurrentLength = 5, B_SetCurrentLength = 6;
        public const int B2_Lock2D = 3, B2_Unlock2D = 4;
        // IMFActivate / IMFMediaEvent / IMFMediaEventGenerator
        public const int Act_ActivateObject = 33;
        public const int Ev_GetType = 33, Ev_GetStatus = 35;
        public const int Gen_GetEvent = 3;
        // IMFTransform
        public const int T_GetInputStreamInfo = 6, T_GetOutputStreamInfo = 7, T_GetAttributes = 8,
                         T_GetInputAvailableType = 13, T_GetOutputAvailableType = 14, T_SetInputType = 15,
                         T_SetOutputType = 16, T_GetOutputCurrentType = 18, T_ProcessMessage = 23,
                         T_ProcessInput = 24, T_ProcessOutput = 25;
        // ICodecAPI
        public const int C_SetValue = 9;

        // ---------- HRESULT ----------
        public const int E_NEED_MORE_INPUT = unchecked((int)0xC00D6D72);
        public const int E_STREAM_CHANGE = unchecked((int)0xC00D6D61);
        public const int E_NOTACCEPTING = unchecked((int)0xC00D36B5);
        public const int E_NO_EVENTS = unchecked((int)0xC00D3E80);
        public const int E_NO_MORE_TYPES = unchecked((int)0xC00D36B9);

        // ---------- 메시지 / 이벤트 / 출력 플래그 ----------
        public const int MSG_FLUSH = 0, MSG_BEGIN_STREAMING = 0x10000000, MSG_START_OF_STREAM = 0x10000003;
        public const int METransformNeedInput = 601, METransformHaveOutput = 602;
        public const int OUT_PROVIDES_SAMPLES = 0x100, OUT_CAN_PROVIDE_SAMPLES = 0x200;

        public readonly static Guid MT_MAJOR_TYPE = new Guid("48eba18e-f8c9-4687-bf11-0a74c9f96a8f");
        public readonly static Guid MT_SUBTYPE = new Guid("f7e34c9a-42e8-4714-b74b-cb29d72c35e5");
        public readonly static Guid MT_AVG_BITRATE = new Guid("20332624-fb0d-4d9e-bd0d-cbf6786c102e");
        public readonly static Guid MT_INTERLACE_MODE = new Guid("e2724bb8-e676-4806-b4b2-a8d6efb44ccd");
        public readonly static Guid MT_FRAME_SIZE = new Guid("1652c33d-d6b2-4012-b834-72030849a37d");
        public readonly static Guid MT_FRAME_RATE = new Guid("c459a2e8-3d2c-4e44-b132-fee5156c7bb0");
        public readonly static Guid MT_PIXEL_ASPECT_RATIO = new Guid("c6376a1e-8d0a-4027-be45-6d9a0ad39bb6");
        public readonly static Guid MT_MPEG2_PROFILE = new Guid("ad76a80b-2d5c-4e0b-b375-64e520137036");
        public readonly static Guid MT_MPEG_SEQUENCE_HEADER = new Guid("3c036de7-3ad0-4c9e-9216-ee6d6ac21cb3");
        public readonly static Guid MediaType_Video = new Guid("73646976-0000-0010-8000-00AA00389B71");
        public readonly static Guid VideoFormat_H264 = new Guid("34363248-0000-0010-8000-00AA00389B71");
        public readonly static Guid VideoFormat_NV12 = new Guid("3231564E-0000-0010-8000-00AA00389B71");
        public readonly static Guid CATEGORY_VIDEO_ENCODER = new Guid("f79eac7d-e545-4387-bdee-d647d7bde42a");
        public readonly static Guid TRANSFORM_ASYNC_UNLOCK = new Guid("e5666d6b-3422-4eb6-a421-da7db1f8e207");
        public readonly static Guid LOW_LATENCY = new Guid("9c27891a-ed7a-40e1-88e8-b22727a024ee");
        public readonly static Guid FRIENDLY_NAME = new Guid("314ffbae-5b41-4c95-9c19-4e7d586face3");
        public readonly static Guid IID_IMFTransform = new Guid("bf94c121-5b05-4e6f-8000-ba598961414d");
        public readonly static Guid IID_IMFMediaEventGenerator = new Guid("2CD0BD52-BCD5-4B89-B62C-EADC0C031E7D");
        public readonly static Guid IID_ICodecAPI = new Guid("901db4c7-31ce-41a2-85dc-8fa0bf41b8da");
        public readonly static Guid IID_IMF2DBuffer = new Guid("7DC9D5F9-9ED9-44ec-9BBF-0600BB589FBB");

        // 코덱 API (ICodecAPI)
        public readonly static Guid CLSID_MSH264Encoder = new Guid("6ca50344-051a-4ded-9779-a43305165e35");
        public readonly static Guid CLSID_MSH264Decoder = new Guid("62CE7E72-4C71-4d20-B15D-452831A87D9D");
        public readonly static Guid API_RateControlMode = new Guid("1c0608e9-370c-4710-8a58-cb6181c42423");
        public readonly static Guid API_MeanBitRate = new Guid("f7222374-2144-4815-b550-a37f8e12ee52");
        public readonly static Guid API_GOPSize = new Guid("95f31b26-95a4-41aa-9303-246a7fc6eef1");
        public readonly static Guid API_LowLatency = new Guid("9c27891a-ed7a-40e1-88e8-b22727a024ee");
        public readonly static Guid API_DecWorkerThreads = new Guid("9561c3e8-ea9e-4435-9b1e-a93e691894d8");
        public readonly static Guid API_ForceKeyFrame = new Guid("398c1b98-8353-475a-9ef2-8f265d260345");
        public readonly static Guid API_BFrames = new Guid("8d390aac-dc5c-4200-b57f-814d04babab2");
        public readonly static Guid API_QualityVsSpeed = new Guid("98332df8-03cd-476b-89fa-3f9e442dec9f");

        // 속성 안의 값은 종류별로 저장 칸이 다르지만 숫자는 모두 같은 칸에 쓴다 (GUID에는 쓰지 않음).
        const short VT_BOOL = 11, VT_UI4 = 19;

        // codec의 API에 값 하나를 준다. ICodecAPI::SetValue(&API, &var).
        // 32비트는 칸 하나에 16바이트, 64비트는 칸 하나에 24바이트가 쓰인다.
        public static bool CodecSet(IntPtr codec, Guid api, uint value)
        {
            // The uint is passed as its bit pattern. 4000000000 becomes a negative int, but the
            // four bytes written are the same, and VT_UI4 tells the codec to read them as
            // unsigned.
            return CodecSetRaw(codec, api, VT_UI4, (int)value);
        }

        public static bool CodecSetBool(IntPtr codec, Guid api, bool value)
        {
            return CodecSetRaw(codec, api, VT_BOOL, value ? -1 : 0); // VARIANT_TRUE
        }

        /// <summary>
        /// All codec property setters end here. CodecSetRaw returns false rather than throwing when
        /// the codec pointer is zero, when SetValue fails, or when the call throws.
        /// </summary>
        static bool CodecSetRaw(IntPtr codec, Guid api, short vt, int value)
        {
            if (codec == IntPtr.Zero) return false;
            // 24 bytes is large enough for a 64-bit VARIANT, so one allocation serves both pointer
            // sizes.
            IntPtr v = Marshal.AllocCoTaskMem(24);
            try
            {
                // The block is zeroed first so the reserved words and the upper half of the value
                // field carry no leftover memory.
                for (int i = 0; i < 24; i += 4) Marshal.WriteInt32(v, i, 0);
                // The type tag sits at offset 0 and the payload at offset 8. Both VT_UI4 and
                // VT_BOOL values fit in the low four bytes of the payload.
                Marshal.WriteInt16(v, 0, vt);
                Marshal.WriteInt32(v, 8, value);
                // The VARIANT is passed by address, and the memory is freed in finally right after
                // the call returns.
                return Com.F<FnGuidP>(codec, C_SetValue)(codec, ref api, v) >= 0;
            }
            catch { return false; }
            finally { Marshal.FreeCoTaskMem(v); }
        }

        // ---------- delegates ----------
        [UnmanagedFunctionPointer(System.Runtime.InteropServices.CallingConvention.StdCall)]
        public delegate int FnLock(IntPtr t, out IntPtr data, out int max, out int cur);
        /// <summary>
        /// Each delegate takes the COM this pointer as its first argument and uses StdCall, the COM
        /// calling convention on Windows, so it matches the native vtable entry it is bound to.
        /// </summary>
        [UnmanagedFunctionPointer(System.Runtime.InteropServices.CallingConvention.StdCall)]
        public delegate int FnLock2D(IntPtr t, out IntPtr scan0, out int pitch);
        [UnmanagedFunctionPointer(System.Runtime.InteropServices.CallingConvention.StdCall)]
        public delegate int FnProcessOutput(IntPtr t, int flags, int count, ref OutputDataBuffer buf, out int status);
        [UnmanagedFunctionPointer(System.Runtime.InteropServices.CallingConvention.StdCall)]
        public delegate int FnStreamInfoIn(IntPtr t, int id, out InputStreamInfo info);
        [UnmanagedFunctionPointer(System.Runtime.InteropServices.CallingConvention.StdCall)]
        public delegate int FnStreamInfoOut(IntPtr t, int id, out OutputStreamInfo info);
        [UnmanagedFunctionPointer(System.Runtime.InteropServices.CallingConvention.StdCall)]
        public delegate int FnGetBlob(IntPtr t, ref Guid k, byte[] buf, int size, out int got);

        // ---------- structs ----------
        [StructLayout(LayoutKind.Sequential)]
        public struct InputStreamInfo
        {
            /// <summary>
            /// The long comes first, so the struct is 8 + 4 * 4 = 24 bytes with no padding; field
            /// order must match the native stream-info struct.
            /// </summary>
            public long MaxLatency; public int Flags; public int Size; public int MaxLookahead; public int Alignment;
        }
        [StructLayout(LayoutKind.Sequential)]
        public struct OutputStreamInfo
        {
            /// <summary>
            /// Three ints give 12 bytes.
            /// </summary>
            public int Flags; public int Size; public int Alignment;
        }
        [StructLayout(LayoutKind.Sequential)]
        public struct OutputDataBuffer
        {
            /// <summary>
            /// IntPtr fields make the layout follow pointer size. On 64-bit, StreamID is followed
            /// by 4 padding bytes, Sample is at offset 8, Status at 16 and Events at 24.
            /// </summary>
            public int StreamID; public IntPtr Sample; public int Status; public IntPtr Events;
        }
        [StructLayout(LayoutKind.Sequential)]
        public struct RegisterTypeInfo
        {
            /// <summary>
            /// Two GUIDs in a row give a 32-byte major-type/subtype pair. This is the shape
            /// MFTEnumEx expects behind its input and output filter pointers.
            /// </summary>
            public Guid Major; public Guid Sub;
        }

        // ---------- MFStartup ----------
        [DllImport("mfplat.dll")]
        static extern int MFStartup(int version, int flags);

        static int _started;
        public static void Startup()
        {
            // Exchange lets only the first caller through. Every later call, even from another
            // thread, returns without calling MFStartup again.
            if (System.Threading.Interlocked.Exchange(ref _started, 1) == 1) return;
            Com.Check(MFStartup(0x20070, 0), "Media Foundation 시작");
        }

        // ---------- 변환기 찾기 ----------
        [DllImport("mfplat.dll")]
        public static extern int MFTEnumEx(Guid category, int flags, IntPtr input, IntPtr output, out IntPtr activates, out int count);

        // ---------- 미디어 형식 ----------
        [DllImport("mfplat.dll")]
        public static extern int MFCreateMediaType(out IntPtr type);

        // ---------- 형식 칸 채우기 ----------
        public static void SetU32(IntPtr a, Guid k, int v) { Com.Check(Com.F<FnGuidI>(a, A_SetUINT32)(a, ref k, v), "속성"); }
        public static void SetU64(IntPtr a, Guid k, long v) { Com.Check(Com.F<FnGuidL>(a, A_SetUINT64)(a, ref k, v), "속성"); }
        public static void SetGuid(IntPtr a, Guid k, Guid v) { Com.Check(Com.F<FnGuidGuid>(a, A_SetGUID)(a, ref k, ref v), "속성"); }
        /// <summary>
        /// Unlike the Set helpers, the Try getters report a missing key or a failure as false or
        /// null instead of throwing.
        /// </summary>
        public static bool TryU64(IntPtr a, Guid k, out long v) { return Com.F<FnGuidOutL>(a, A_GetUINT64)(a, ref k, out v) >= 0; }
        public static byte[] TryBlob(IntPtr a, Guid k)
        {
            // The size is fetched first so the buffer can be allocated exactly. A missing key, a
            // failed call or a zero-length blob all give null.
            int n; if (Com.F<FnGuidOutI>(a, A_GetBlobSize)(a, ref k, out n) < 0 || n <= 0) return null;
            var buf = new byte[n]; int got;
            return Com.F<FnGetBlob>(a, A_GetBlob)(a, ref k, buf, n, out got) < 0 ? null : buf;
        }
        public static bool TryGuid(IntPtr a, Guid k, out Guid v) { return Com.F<FnGuidOutGuid>(a, A_GetGUID)(a, ref k, out v) >= 0; }
        public static string TryString(IntPtr a, Guid k)
        {
            IntPtr p; int n;
            // GetAllocatedString returns memory allocated by COM. A failure or a null pointer
            // gives a null string.
            if (Com.F<FnGuidOutPI>(a, A_GetAllocatedString)(a, ref k, out p, out n) < 0 || p == IntPtr.Zero) return null;
            // The text is copied into a managed string before the native memory is freed in
            // finally.
            try { return Marshal.PtrToStringUni(p); } finally { Com.CoTaskMemFree(p); }
        }

        /// <summary>
        /// The caller owns the returned media type. Width or fps of zero or less leaves that
        /// attribute unset, so the type can stay partial for negotiation.
        /// </summary>
        public static IntPtr VideoType(Guid sub, int w, int h, int fps)
        {
            IntPtr t; Com.Check(MFCreateMediaType(out t), "형식 만들기");
            SetGuid(t, MT_MAJOR_TYPE, MediaType_Video);
            SetGuid(t, MT_SUBTYPE, sub);
            // Width goes in the high 32 bits and height in the low 32 bits. For 1280x720 the value
            // is (1280 << 32) | 720; the uint cast stops a negative height from filling the high
            // bits.
            if (w > 0) SetU64(t, MT_FRAME_SIZE, ((long)w << 32) | (uint)h);
            // The rate is stored as numerator/denominator halves. For fps = 30 the value is (30 <<
            // 32) | 1, meaning 30/1 frames per second.
            if (fps > 0) SetU64(t, MT_FRAME_RATE, ((long)fps << 32) | 1);
            SetU32(t, MT_INTERLACE_MODE, 2); // 순차 주사
            // 1 << 32 | 1 encodes a square-pixel 1:1 aspect ratio.
            SetU64(t, MT_PIXEL_ASPECT_RATIO, ((long)1 << 32) | 1);
            return t;
        }

        // ---------- 버퍼 / 표본 ----------
        [DllImport("mfplat.dll")]
        public static extern int MFCreateSample(out IntPtr sample);
        [DllImport("mfplat.dll")]
        public static extern int MFCreateMemoryBuffer(int max, out IntPtr buffer);

        /// <summary>
        /// The data is copied into a new buffer of exactly len bytes, wrapped in a sample and
        /// time-stamped. Time and duration are in Media Foundation's 100-nanosecond units. len must
        /// not exceed data.Length, or the Marshal.Copy will throw.
        /// </summary>
        public static IntPtr MakeSample(byte[] data, int len, long time, long duration)
        {
            IntPtr mb = IntPtr.Zero, s = IntPtr.Zero;
            try
            {
                Com.Check(MFCreateMemoryBuffer(len, out mb), "버퍼");
                IntPtr p; int max, cur;
                // The buffer must be locked to get a writable pointer. Unlock follows the copy
                // immediately.
                Com.Check(Com.F<FnLock>(mb, B_Lock)(mb, out p, out max, out cur), "버퍼 잠금");
                Marshal.Copy(data, 0, p, len);
                Com.F<FnV>(mb, B_Unlock)(mb);
                // A fresh memory buffer has a current length of 0. Without setting it, consumers
                // would treat the sample as empty even though the bytes were copied.
                Com.F<FnI>(mb, B_SetCurrentLength)(mb, len);

                Com.Check(MFCreateSample(out s), "표본");
                // AddBuffer gives the sample its own reference to the buffer, so releasing mb in
                // finally leaves the buffer alive inside the sample.
                Com.Check(Com.F<FnP>(s, S_AddBuffer)(s, mb), "표본에 버퍼");
                Com.F<FnL>(s, S_SetSampleTime)(s, time);
                Com.F<FnL>(s, S_SetSampleDuration)(s, duration);
                // Zeroing s before returning hands the sample to the caller, so the finally only
                // releases it when an earlier step threw.
                var r = s; s = IntPtr.Zero; return r;
            }
            finally { Com.Release(ref mb); Com.Release(ref s); }
        }

        // 내용 없는 출력 표본 — 되돌려 준 변환기가 이 안을 채운다
        public static IntPtr EmptySample(int size)
        {
            IntPtr mb = IntPtr.Zero, s = IntPtr.Zero;
            try
            {
                // The buffer has capacity size and a current length of 0. Whatever fills it is
                // expected to set the length.
                Com.Check(MFCreateMemoryBuffer(size, out mb), "버퍼");
                Com.Check(MFCreateSample(out s), "표본");
                Com.Check(Com.F<FnP>(s, S_AddBuffer)(s, mb), "표본에 버퍼");
                // The same ownership handoff as MakeSample: only the sample reference survives,
                // and on failure both references are released.
                var r = s; s = IntPtr.Zero; return r;
            }
            finally { Com.Release(ref mb); Com.Release(ref s); }
        }

        public static byte[] SampleBytes(IntPtr s)
        {
            IntPtr b;
            // ConvertToContiguousBuffer yields one buffer holding all of the sample's data, with a
            // new reference that the outer finally releases.
            Com.Check(Com.F<FnOutP>(s, S_ConvertToContiguousBuffer)(s, out b), "버퍼 합치기");
            try
            {
                IntPtr p; int max, cur;
                // Lock reports both capacity (max) and valid length (cur). Only cur bytes are
                // copied, so unused capacity is never returned.
                Com.Check(Com.F<FnLock>(b, B_Lock)(b, out p, out max, out cur), "버퍼 잠금");
                try
                {
                    var r = new byte[cur];
                    // A zero-length buffer gives an empty array, not null. The inner finally
                    // unlocks before the outer one releases.
                    if (cur > 0) Marshal.Copy(p, r, 0, cur);
                    return r;
                }
                finally { Com.F<FnV>(b, B_Unlock)(b); }
            }
            finally { Com.Release(ref b); }
        }
    }
}
