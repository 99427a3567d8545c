/*
 * Finds the DXGI output whose desktop rectangle equals a given monitor, creates a Direct3D 11
 * device on that output's adapter, starts desktop duplication on it and makes a CPU-readable
 * staging texture of the duplicated size. Open must succeed before Next is called. Each Next
 * acquires at most one frame, copies it into the staging texture on the GPU and releases the
 * frame, then maps the staging texture and copies its rows into the caller's BGRA array. The
 * instance owns the device, context, duplication and staging texture, and Dispose releases them
 * together.
 */
using System;
using System.Runtime.InteropServices;

namespace Ixlaren
{
    // DXGI 데스크톱 화면 복제. 화면이 그려질 때만 새 그림을 준다.
    // 마지막 그림을 되풀이해 내보내지 않고, 받은 그림은 늘 놓아 준다.
    internal sealed class DxgiCapture : IDisposable
    {
        /// <summary>
        /// Start fills these in the order device and context, duplication, then staging texture;
        /// Next uses all four.
        /// </summary>
        private IntPtr _device, _context, _dup, _staging;
        static readonly Guid IID_IDXGIFactory1 = new Guid("770aae78-f26f-4dba-a829-253c83d1b387");
        static readonly Guid IID_IDXGIOutput1 = new Guid("00cddea8-939b-4b83-a340-a685226666cc");
        static readonly Guid IID_ID3D11Texture2D = new Guid("6f15aaf2-d208-4e89-9ab4-489535d34f9c");
        /// <summary>
        /// Enumeration returns this once the index passes the last adapter or output, so both loops
        /// in Open end on it instead of treating it as a failure.
        /// </summary>
        const int DXGI_ERROR_NOT_FOUND = unchecked((int)0x887A0002);
        /// <summary>
        /// AcquireNextFrame returns this when the screen did not change within the timeout; Next
        /// reports it as 0, not as an error.
        /// </summary>
        const int DXGI_ERROR_WAIT_TIMEOUT = unchecked((int)0x887A0027);

        /// <summary>
        /// Taken from the duplication description in Start, not from the monitor rectangle; they
        /// size the staging texture and the W*H*4 bytes Next writes.
        /// </summary>
        public int W { get; private set; }
        public int H { get; private set; }

        [DllImport("dxgi.dll")] static extern int CreateDXGIFactory1(ref Guid iid, out IntPtr factory);
        [DllImport("d3d11.dll")]
        static extern int D3D11CreateDevice(IntPtr adapter, int driverType, IntPtr software,
            uint flags, IntPtr levels, uint numLevels, uint sdk, out IntPtr device, out int level, out IntPtr context);

        /// <summary>
        /// Walks every adapter and each of its outputs until one matches; any exception along the
        /// way becomes err, the partly built instance is disposed and null is returned.
        /// </summary>
        public static DxgiCapture Open(Monitors.Mon mon, out string err)
        {
            err = null;
            DxgiCapture c = new DxgiCapture();
            IntPtr factory = IntPtr.Zero;
            try
            {
                Guid iid = IID_IDXGIFactory1;
                Com.Check(CreateDXGIFactory1(ref iid, out factory), "DXGI");
                int ai = 0;
                while (true)
                {
                    IntPtr adapter;
                    int h = Com.F<FnIOutP>(factory, 12).Invoke(factory, ai, out adapter); // EnumAdapters1
                    if (h == DXGI_ERROR_NOT_FOUND) break;
                    Com.Check(h, "그래픽카드 찾기");
                    try
                    {
                        for (int oi = 0; ; oi++)
                        {
                            IntPtr output;
                            h = Com.F<FnIOutP>(adapter, 7).Invoke(adapter, oi, out output); // EnumOutputs
                            if (h == DXGI_ERROR_NOT_FOUND) break;
                            Com.Check(h, "모니터 찾기");
                            try
                            {
                                OutputDesc d;
                                Com.Check(Com.F<FnOutDesc>(output, 7).Invoke(output, out d), "모니터 정보"); // GetDesc
                                // A match needs the same left, top, width and height: a monitor at
                                // X=1920, Y=0, 2560x1440 matches an output whose desktop is
                                // (1920,0)-(4480,1440); continue still runs the finally that
                                // releases this output.
                                if (d.Desktop.Left != mon.X || d.Desktop.Top != mon.Y
                                    || d.Desktop.Right - d.Desktop.Left != mon.W || d.Desktop.Bottom - d.Desktop.Top != mon.H)
                                    continue;
                                // The exception lands in the catch below, so a rotated monitor
                                // yields null with this text in err.
                                if (d.Rotation > 1) // DXGI_MODE_ROTATION_ROTATE90 이상 — 그림이 돌아가 있다
                                    throw new NotSupportedException("돌린 화면");
                                // The finally blocks release the adapter and output even on this
                                // return, so Start must create everything it needs from them
                                // before it returns.
                                c.Start(adapter, output);
                                return c;
                            }
                            finally { Com.Release(ref output); }
                        }
                    }
                    finally { Com.Release(ref adapter); }
                    // Reached only when no output of this adapter matched.
                    ai++;
                }
                // Every adapter and output was enumerated without a rectangle match.
                throw new InvalidOperationException("모니터를 찾지 못함");
            }
            catch (Exception ex)
            {
                err = ex.Message;
                c.Dispose();
                return null;
            }
            finally
            {
                // The factory is only needed for enumeration and is released on success and
                // failure alike.
                Com.Release(ref factory);
            }
        }

        private void Start(IntPtr adapter, IntPtr output)
        {
            int lvl;
            // The device is created on the matched adapter because DuplicateOutput below takes it,
            // and CopyResource in Next needs the frames and the staging texture on the same
            // device.
            Com.Check(D3D11CreateDevice(adapter, 0, IntPtr.Zero, 0x20, IntPtr.Zero, 0, 7,
                out _device, out lvl, out _context), "Direct3D 11");
            // Duplication needs the IDXGIOutput1 interface; a zero result from the query means it
            // is unavailable, and Open returns null with this message.
            IntPtr o1 = Com.QI(output, IID_IDXGIOutput1);
            if (o1 == IntPtr.Zero) throw new NotSupportedException("DXGI 1.2 없음 (Windows 8 이상 필요)");
            try
            {
                // DuplicateOutput(o1, device, out dup) — 오프셋 22
                Com.Check(Com.F<FnDupl>(o1, 22).Invoke(o1, _device, out _dup), "화면 복제 시작");
            }
            finally { Com.Release(ref o1); }

            DuplDesc dd; // GetDesc(dup, out desc) — 오프셋 7
            // This description call returns nothing to check; its width and height decide W and H.
            Com.F<FnDuplDesc>(_dup, 7).Invoke(_dup, out dd);
            W = (int)dd.Width; H = (int)dd.Height;

            TexDesc td = new TexDesc();
            td.Width = (uint)W; td.Height = (uint)H; td.MipLevels = 1; td.ArraySize = 1;
            td.Format = 87; // DXGI_FORMAT_B8G8R8A8_UNORM
            td.SampleCount = 1; td.Usage = 3; // STAGING
            td.CPUAccessFlags = 0x20000; // CPU_ACCESS_READ
            Com.Check(Com.F<FnCreateTex>(_device, 5).Invoke(_device, ref td, IntPtr.Zero, out _staging),
                "복사용 텍스처");
        }

        // timeoutMs: 화면이 가만히 있을 때 기다리는 시간.
        public int Next(int timeoutMs, byte[] bgra)
        {
            // Returns 1 when a new picture was written to bgra, 0 on timeout or when the frame
            // held no new picture, and -1 when acquiring or mapping failed; bgra must hold at
            // least W*H*4 bytes.
            FrameInfo fi;
            IntPtr res;
            int h = Com.F<FnAcquire>(_dup, 8).Invoke(_dup, (uint)timeoutMs, out fi, out res);
            if (h == DXGI_ERROR_WAIT_TIMEOUT) return 0;
            // Acquire failed, so no frame is held and nothing has to be released.
            if (h < 0) return -1;
            bool copied = false;
            try
            {
                // LastPresentTime == 0이면 새 그림이 없다 — 새 그림으로 보내지 않는다.
                if (fi.LastPresentTime != 0)
                {
                    // If the resource is not a 2D texture, copied stays false and the call returns
                    // 0.
                    IntPtr t = Com.QI(res, IID_ID3D11Texture2D);
                    if (t != IntPtr.Zero)
                    {
                        // CopyResource(dst, src) — 오프셋 47
                        Com.F<FnCopy>(_context, 47).Invoke(_context, _staging, t);
                        // The texture reference is dropped as soon as the copy is queued; from
                        // here on the pixels live in the staging texture.
                        Com.Release(ref t);
                        copied = true;
                    }
                }
            }
            finally
            {
                // Runs whenever acquire succeeded, even if the copy throws, because the
                // duplication hands out the next frame only after the current one is released.
                Com.Release(ref res);
                Com.F<FnV>(_dup, 14).Invoke(_dup); // ReleaseFrame
            }
            if (!copied) return 0; // 새 그림 없음(마우스만 움직인 알림 포함) — 화면은 안 바뀜
            Mapped m;
            // Mapping can come after ReleaseFrame because it reads the staging copy, not the
            // acquired frame; a failed map returns -1 with bgra untouched.
            if (Com.F<FnMap>(_context, 14).Invoke(_context, _staging, 0, 1, 0, out m) < 0) return -1; // READ
            try
            {
                // Rows may be padded. With W=1920 a row is 7680 bytes: a RowPitch of 7680 allows
                // one copy of 7680*H bytes, while a RowPitch of 7936 forces H copies of 7680
                // bytes, each starting at y*7936 in the mapped data.
                int rowBytes = W * 4;
                if (m.RowPitch == rowBytes)
                    Marshal.Copy(m.Data, bgra, 0, rowBytes * H);
                else
                    for (int y = 0; y < H; y++)
                        Marshal.Copy(IntPtr.Add(m.Data, (int)(y * (long)m.RowPitch)), bgra, y * rowBytes, rowBytes);
            }
            finally { Com.F<FnUnmap>(_context, 15).Invoke(_context, _staging, 0); }
            return 1;
        }

        /// <summary>
        /// Called both by the owner and by Open's catch on a partly built instance; it releases in
        /// reverse order of creation, staging texture first and device last.
        /// </summary>
        public void Dispose()
        {
            Com.Release(ref _staging);
            Com.Release(ref _dup);
            Com.Release(ref _context);
            Com.Release(ref _device);
        }

        [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate int FnOutDesc(IntPtr t, out OutputDesc d);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        delegate int FnDupl(IntPtr t, IntPtr device, out IntPtr dup);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        delegate int FnAcquire(IntPtr t, uint timeout, out FrameInfo info, out IntPtr res);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate void FnDuplDesc(IntPtr t, out DuplDesc d);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        delegate int FnCreateTex(IntPtr t, ref TexDesc d, IntPtr init, out IntPtr tex);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate void FnCopy(IntPtr t, IntPtr dst, IntPtr src);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        delegate int FnMap(IntPtr t, IntPtr res, uint sub, int type, uint flags, out Mapped m);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate void FnUnmap(IntPtr t, IntPtr res, uint sub);

        /// <summary>
        /// The sequential layout must match the native frame info field for field; Next reads only
        /// LastPresentTime.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        struct FrameInfo
        {
            public long LastPresentTime;
            public long LastMouseUpdateTime;
            public uint AccumulatedFrames;
            public int RectsCoalesced;
            public int ProtectedMasked;
            public int PtrX, PtrY, PtrVisible;
            public uint TotalMetadataBufferSize;
            public uint PointerShapeBufferSize;
        }

        [StructLayout(LayoutKind.Sequential)]
        struct DuplDesc
        {
            public uint Width, Height;
            public uint RefreshNum, RefreshDen;
            public uint Format;
            public int ScanlineOrdering, Scaling, Rotation, InSystemMemory;
        }

        [StructLayout(LayoutKind.Sequential)]
        struct TexDesc
        {
            public uint Width, Height, MipLevels, ArraySize, Format;
            public uint SampleCount, SampleQuality, Usage, BindFlags, CPUAccessFlags, MiscFlags;
        }

        [StructLayout(LayoutKind.Sequential)]
        struct Mapped
        {
            public IntPtr Data;
            public uint RowPitch, DepthPitch;
        }

        [StructLayout(LayoutKind.Sequential)]
        struct RECT
        {
            public int Left, Top, Right, Bottom;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        struct OutputDesc
        {
            /// <summary>
            /// Marshalled as an inline array of 32 UTF-16 characters, so the fields after it sit at
            /// their native offsets.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string DeviceName;
            public RECT Desktop;
            public int Attached;
            public int Rotation;
            public IntPtr Monitor;
        }
    }
}
