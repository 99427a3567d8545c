/*
 * Converts between BGRA and NV12 with integer limited-range BT.601 coefficients scaled by 256.
 * Each parallel task handles one pair of rows, which shares one row of interleaved chroma, so
 * tasks never write the same bytes.
 */
using System;
using System.Threading.Tasks;

namespace Ixlaren
{
    // 화면 그래픽(BGRA) ↔ NV12(휘도 판 + 가로세로 반 크기 색 차이 판).
    // 한 화소를 네 번씩 계산하지 않도록 색 차이는 2×2 모둠으로 한 번만 냄. 줄을 나눠 여러 칸에 맡김.
    static class Yuv
    {
        /// <summary>
        /// Leaves one core free, but never drops below one worker.
        /// </summary>
        static readonly ParallelOptions Par = new ParallelOptions { MaxDegreeOfParallelism = Math.Max(1, Environment.ProcessorCount - 1) };

        /// <summary>
        /// Expects even w and h, bgra of at least stride*h bytes with 4 bytes per pixel, and nv12
        /// of at least w*h*3/2 bytes. White (255,255,255) gives Y = (220*255 + 128 &gt;&gt; 8) + 16
        /// = 235; any grey gives U = V = 128.
        /// </summary>
        public static unsafe void BgraToNv12(byte[] bgra, int stride, int w, int h, byte[] nv12)
        {
            int uv0 = w * h;
            Parallel.For(0, h / 2, Par, py =>
            {
                fixed (byte* B = bgra)
                fixed (byte* O = nv12)
                {
                    int y0 = py * 2;
                    byte* a = B + y0 * stride;
                    byte* b = a + stride;
                    byte* yA = O + y0 * w;
                    byte* yB = yA + w;
                    // Chroma row py starts at w*h + py*w because it holds w/2 interleaved U,V
                    // pairs.
                    byte* uv = O + uv0 + py * w;
                    for (int x = 0; x < w; x += 2)
                    {
                        int B0 = a[0], G0 = a[1], R0 = a[2];
                        int B1 = a[4], G1 = a[5], R1 = a[6];
                        int B2 = b[0], G2 = b[1], R2 = b[2];
                        int B3 = b[4], G3 = b[5], R3 = b[6];
                        yA[0] = (byte)(((66 * R0 + 129 * G0 + 25 * B0 + 128) >> 8) + 16);
                        yA[1] = (byte)(((66 * R1 + 129 * G1 + 25 * B1 + 128) >> 8) + 16);
                        yB[0] = (byte)(((66 * R2 + 129 * G2 + 25 * B2 + 128) >> 8) + 16);
                        yB[1] = (byte)(((66 * R3 + 129 * G3 + 25 * B3 + 128) >> 8) + 16);
                        // Averages the 2×2 block with rounding before computing one U,V pair.
                        int r = (R0 + R1 + R2 + R3 + 2) >> 2, g = (G0 + G1 + G2 + G3 + 2) >> 2, bm = (B0 + B1 + B2 + B3 + 2) >> 2;
                        uv[0] = (byte)((((-38 * r - 74 * g + 112 * bm + 128) >> 8) + 128));
                        uv[1] = (byte)((((112 * r - 94 * g - 18 * bm + 128) >> 8) + 128));
                        a += 8; b += 8; yA += 2; yB += 2; uv += 2;
                    }
                }
            });
        }

        // NV12(줄 간격 pitch, 휘도 판 높이 planeH) → BGRA. 2×2 모둠이 색 차이 하나를 나눠 씀.
        public static unsafe void Nv12ToBgra(IntPtr nv12, int pitch, int planeH, int w, int h, byte[] bgra)
        {
            Parallel.For(0, h / 2, Par, py =>
            {
                byte* S = (byte*)nv12;
                fixed (byte* O = bgra)
                {
                    int y0 = py * 2;
                    // Offsets are computed in long so large surfaces do not overflow int.
                    byte* yA = S + (long)y0 * pitch;
                    byte* yB = yA + pitch;
                    byte* uv = S + (long)pitch * planeH + (long)py * pitch;
                    byte* a = O + (long)y0 * w * 4;
                    byte* b = a + w * 4;
                    for (int x = 0; x < w; x += 2)
                    {
                        // Chroma terms are computed once per 2×2 block and shared by its four
                        // pixels.
                        int u = uv[0] - 128, v = uv[1] - 128;
                        int rv = 409 * v + 128;
                        int gv = -100 * u - 208 * v + 128;
                        int bv = 516 * u + 128;
                        Px(a, yA[0], rv, gv, bv);
                        Px(a + 4, yA[1], rv, gv, bv);
                        Px(b, yB[0], rv, gv, bv);
                        Px(b + 4, yB[1], rv, gv, bv);
                        yA += 2; yB += 2; uv += 2; a += 8; b += 8;
                    }
                }
            });
        }

        static unsafe void Px(byte* o, int y, int rv, int gv, int bv)
        {
            // Luma 16 gives c = 0, so a block with Y 16 and neutral chroma decodes to black.
            int c = 298 * (y - 16);
            // Results are clamped, and alpha is always opaque.
            o[0] = Clip((c + bv) >> 8);
            o[1] = Clip((c + gv) >> 8);
            o[2] = Clip((c + rv) >> 8);
            o[3] = 255;
        }

        static byte Clip(int v) { return (byte)(v < 0 ? 0 : v > 255 ? 255 : v); }
    }
}
