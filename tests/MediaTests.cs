using System;
using System.Runtime.InteropServices;
using Xunit;

namespace Ixlaren.Tests
{
    public class MediaTests
    {
        [Fact]
        public void NalFindsIdrAndSpsBehindThreeAndFourByteStartCodes()
        {
            // Low five bits: 0x67 gives type 7 (SPS) and 0x65 gives type 5 (IDR), behind a 4-byte
            // and then a 3-byte start code.
            byte[] spsThenIdr = { 0, 0, 0, 1, 0x67, 9, 9, 0, 0, 1, 0x65, 1, 2 };
            // 0x41 is type 1. The 0x65 and 0x67 after it are payload, not behind a start code, so
            // they must not count.
            byte[] slice = { 0, 0, 0, 1, 0x41, 0x65, 0x67, 7 };
            Assert.True(Nal.HasSps(spsThenIdr));
            Assert.True(Nal.HasIdr(spsThenIdr));
            Assert.False(Nal.HasSps(slice));
            Assert.False(Nal.HasIdr(slice));
            // A start code with no NAL byte after it must not count as IDR.
            Assert.False(Nal.HasIdr(new byte[] { 0, 0, 1 }));
            Assert.Equal(new byte[] { 1, 2, 3 }, Nal.Join(new byte[] { 1 }, new byte[] { 2, 3 }));
        }

        [Fact]
        public void BgraThroughNv12ComesBackClose()
        {
            int w = 16, h = 8;
            var src = new byte[w * h * 4];
            var rnd = new Random(5);
            // 2×2 모둠마다 한 색이어야 색 차이 판이 그대로 되돌아온다.
            for (int y = 0; y < h; y += 2)
                for (int x = 0; x < w; x += 2)
                {
                    byte b = (byte)rnd.Next(256), g = (byte)rnd.Next(256), r = (byte)rnd.Next(256);
                    foreach (int o in new[] { (y * w + x) * 4, (y * w + x + 1) * 4, ((y + 1) * w + x) * 4, ((y + 1) * w + x + 1) * 4 })
                    { src[o] = b; src[o + 1] = g; src[o + 2] = r; src[o + 3] = 255; }
                }
            // NV12 holds w*h luma bytes plus w*h/2 interleaved chroma bytes: 128 + 64 = 192 here.
            var nv12 = new byte[w * h * 3 / 2];
            Yuv.BgraToNv12(src, w * 4, w, h, nv12);
            var back = new byte[w * h * 4];
            // Nv12ToBgra takes a pointer, so the array is pinned until the call returns.
            var pin = GCHandle.Alloc(nv12, GCHandleType.Pinned);
            try { Yuv.Nv12ToBgra(pin.AddrOfPinnedObject(), w, h, w, h, back); }
            finally { pin.Free(); }
            for (int i = 0; i < src.Length; i++)
                Assert.True(Math.Abs(src[i] - back[i]) <= 6, "byte " + i + ": " + src[i] + " → " + back[i]);
        }
    }
}
