/*
 * Shares the local mouse cursor with a Session as text CUR position messages and as binary chunks
 * carrying a PNG and a hotspot. Tick drives both. It sends the position, relative to a shared
 * rectangle, when it changes or every 500 ms. While the cursor is inside the rectangle, it renders
 * a new shape when the cursor handle changes, or resends the current one every 2 seconds. Render
 * draws each cursor on black and on white to recover alpha, and results are cached per handle.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;

namespace Ixlaren
{
    // 원격 화면의 마우스 커서 공유 (송신): 보이는 화면에서의 좌표(보이지 않으면 -1 -1)는 바뀌었거나 500ms가 지나면
    // 보내고, 커서 그림(검은/흰 배경에 그려 알파를 계산한 PNG)과 핫스팟은 커서가 바뀌었거나 2초가 지나면 조각으로
    // 나눠 보낸다.
    internal sealed class CursorShare
    {
        /// <summary>
        /// SendShape sets byte 0 to 40, writes the id and both hotspot coordinates low byte first,
        /// and leaves byte 9 as zero.
        /// </summary>
        public const int Header = 10;                       // 종류 1 + id 2 + idx 1 + cnt 1 + 핫스팟 4 + 예비 1

        [StructLayout(LayoutKind.Sequential)]
        private struct CURSORINFO
        {
            public int Size;
            public int Flags;
            public IntPtr Handle;
            public Native.POINT Pos;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct ICONINFO
        {
            public bool IsIcon;
            public int XHotspot;
            public int YHotspot;
            public IntPtr Mask;
            public IntPtr Color;
        }

        [DllImport("user32.dll")] private static extern bool GetCursorInfo(ref CURSORINFO ci);
        [DllImport("user32.dll")] private static extern bool GetIconInfo(IntPtr h, out ICONINFO ii);
        [DllImport("user32.dll")] private static extern bool DrawIconEx(IntPtr hdc, int x, int y, IntPtr h, int cx, int cy, int step, IntPtr brush, int flags);
        [DllImport("gdi32.dll")] private static extern bool DeleteObject(IntPtr h);

        private readonly Session _s;
        private IntPtr _lastHandle = IntPtr.Zero;
        /// <summary>
        /// Starts at -2, a value no computed position takes, so the first Tick always sends a CUR
        /// message.
        /// </summary>
        private int _sx = -2;
        private int _sy = -2;
        /// <summary>
        /// Holds the rendered PNG and hotspot per cursor handle. A failed render is stored as null,
        /// so that handle is not rendered again. The whole dictionary is cleared once it holds more
        /// than 64 entries.
        /// </summary>
        private readonly Dictionary<IntPtr, Tuple<byte[], int, int>> _cache = new Dictionary<IntPtr, Tuple<byte[], int, int>>();
        private DateTime _lastShape;
        /// <summary>
        /// Shape id sent in every chunk. It starts at a random value from 1 to 59999 and is
        /// incremented, wrapping as a ushort, before each new shape.
        /// </summary>
        private ushort _id;
        private byte[] _png;                                // 보내는 중인 모양
        private int _hx, _hy;
        private DateTime _lastPos;

        public CursorShare(Session s)
        {
            _s = s;
            _id = (ushort)new Random().Next(1, 60000);
        }

        // 이미 숨김을 보냈고 500ms가 지나지 않았으면 다시 보내지 않는다.
        public void Hide()
        {
            if (_sx==-1 && _sy==-1 && (DateTime.UtcNow - _lastPos).TotalMilliseconds < 500) return;
            _sx = _sy = -1; _lastPos = DateTime.UtcNow;
            _s.Send("CUR -1 -1");
        }

        /// <summary>
        /// ox, oy is the top-left of the shared area in screen coordinates, and w, h is its size.
        /// Example: a cursor at (1930, 40) with ox = 1920, oy = 0 and w = 1920 gives CUR 10 40.
        /// </summary>
        public void Tick(int ox, int oy, int w, int h)
        {
            CURSORINFO i = new CURSORINFO();
            i.Size = Marshal.SizeOf(typeof(CURSORINFO));
            if (!GetCursorInfo(ref i)) return;
            bool show = (i.Flags & 3) != 0;                 // 1 = 보이는 중, 2 = 터치/펜 입력으로 억제됨
            int x = i.Pos.X - ox, y = i.Pos.Y - oy;
            if (!show || i.Handle == IntPtr.Zero || x < 0 || y < 0 || x >= w || y >= h) { x = y = -1; }
            if (x != _sx || y != _sy || (DateTime.UtcNow - _lastPos).TotalMilliseconds >= 500)
            {
                _sx = x; _sy = y; _lastPos = DateTime.UtcNow;
                _s.Send("CUR " + x + " " + y);
            }
            // Shape work is skipped while hidden, so a handle change is only noticed once the
            // cursor is back inside.
            if (x < 0) return;
            if (i.Handle != _lastHandle)
            {
                _lastHandle = i.Handle;
                Tuple<byte[], int, int> c;
                if (!_cache.TryGetValue(i.Handle, out c))
                { c = Render(i.Handle); if (_cache.Count > 64) _cache.Clear(); _cache[i.Handle] = c; }
                // _lastHandle is already updated, so a handle that failed to render is not tried
                // again until the cursor changes, and any previous shape in _png keeps being
                // resent by the 2-second timer.
                if (c == null) return;
                _png = c.Item1; _hx = c.Item2; _hy = c.Item3;
                _id++; SendShape();
                return;
            }
            if (_png != null && (DateTime.UtcNow - _lastShape).TotalSeconds >= 2 && x >= 0) SendShape();
        }

        private void SendShape()
        {
            _lastShape = DateTime.UtcNow;
            // Chunk payload is MaxChunk minus the header, never below 200. Example: a 5000-byte
            // PNG with MaxChunk 1210 gives size 1200, count (5000 + 1199) / 1200 = 5, and a last
            // chunk of 200 bytes.
            int size = Math.Max(200, _s.MaxChunk - Header);
            int count = (_png.Length + size - 1) / size;
            // The count must fit its one-byte field, so a PNG needing more than 255 chunks is not
            // sent at all, although _lastShape is already updated.
            if (count > 255) return;
            for (int idx = 0; idx < count; idx++)
            {
                int off = idx * size;
                int len = Math.Min(size, _png.Length - off);
                byte[] p = new byte[Header + len];
                p[0] = 40;
                p[1] = (byte)_id; p[2] = (byte)(_id >> 8);
                p[3] = (byte)idx; p[4] = (byte)count;
                p[5] = (byte)_hx; p[6] = (byte)(_hx >> 8);
                p[7] = (byte)_hy; p[8] = (byte)(_hy >> 8);
                Buffer.BlockCopy(_png, off, p, Header, len);
                try { _s.SendBinary(p, 0, p.Length); } catch { }
            }
        }

        // 검은 배경과 흰 배경에 각각 그려 알파와 색을 구한다. 반전 픽셀은 검게 칠하고 주변을 흰 테두리로 둘러싼다.
        // 핫스팟이 그대로 맞도록 왼쪽 위는 자르지 않는다.
        private static Tuple<byte[], int, int> Render(IntPtr hCursor)
        {
            // Returns the PNG bytes and hotspot, or null when GetIconInfo fails, nothing is
            // visible, or any step throws.
            try
            {
                ICONINFO ii;
                if (!GetIconInfo(hCursor, out ii)) return null;
                // GetIconInfo returns new mask and color bitmaps that the caller must delete; only
                // the hotspot is used here.
                if (ii.Mask != IntPtr.Zero) DeleteObject(ii.Mask);
                if (ii.Color != IntPtr.Zero) DeleteObject(ii.Color);

                const int N = 128;
                byte[] onBlack = Draw(hCursor, N, Color.Black);
                byte[] onWhite = Draw(hCursor, N, Color.White);
                byte[] alpha = new byte[N * N];
                byte[] rgb = new byte[N * N * 3];
                bool[] inverted = new bool[N * N];

                for (int p = 0; p < N * N; p++)
                {
                    int b0 = onBlack[p * 4], g0 = onBlack[p * 4 + 1], r0 = onBlack[p * 4 + 2];
                    int b1 = onWhite[p * 4], g1 = onWhite[p * 4 + 1], r1 = onWhite[p * 4 + 2];
                    // Opaque pixels look the same on both backgrounds, so a = 255. Fully
                    // transparent ones read 0 on black and 255 on white, so a = 0. Readings of 0
                    // and 128 give a = 127.
                    int a = 255 - ((r1 - r0) + (g1 - g0) + (b1 - b0)) / 3;
                    // A pixel brighter on black than on white by more than 64 in any channel is
                    // treated as inverting, for example one that is white on black and black on
                    // white.
                    if (r0 > r1 + 64 || g0 > g1 + 64 || b0 > b1 + 64)
                    {
                        inverted[p] = true;
                        a = 255;
                        r0 = g0 = b0 = 0;
                    }
                    if (a > 0)
                    {
                        if (a > 255) a = 255;
                        alpha[p] = (byte)a;
                        // On black, the color appears multiplied by alpha, so dividing restores
                        // it: r0 = 64 at a = 128 gives 64 * 255 / 128 = 127.
                        rgb[p * 3] = (byte)Math.Min(255, r0 * 255 / a);
                        rgb[p * 3 + 1] = (byte)Math.Min(255, g0 * 255 / a);
                        rgb[p * 3 + 2] = (byte)Math.Min(255, b0 * 255 / a);
                    }
                }

                // Fully transparent pixels touching an inverted pixel, diagonals included, become
                // opaque white, which outlines the blackened inverted area.
                for (int py = 0; py < N; py++)
                {
                    for (int px = 0; px < N; px++)
                    {
                        int p = py * N + px;
                        if (alpha[p] != 0) continue;
                        bool near = false;
                        for (int dy = -1; dy <= 1 && !near; dy++)
                        {
                            for (int dx = -1; dx <= 1 && !near; dx++)
                            {
                                int nx = px + dx, ny = py + dy;
                                if (nx >= 0 && ny >= 0 && nx < N && ny < N && inverted[ny * N + nx]) near = true;
                            }
                        }
                        if (near)
                        {
                            alpha[p] = 255;
                            rgb[p * 3] = rgb[p * 3 + 1] = rgb[p * 3 + 2] = 255;
                        }
                    }
                }

                int maxX = -1, maxY = -1;
                for (int py = 0; py < N; py++)
                {
                    for (int px = 0; px < N; px++)
                    {
                        if (alpha[py * N + px] == 0) continue;
                        if (px > maxX) maxX = px;
                        if (py > maxY) maxY = py;
                    }
                }
                if (maxX < 0) return null;

                int width = maxX + 1, height = maxY + 1;
                using (Bitmap bmp = new Bitmap(width, height, PixelFormat.Format32bppArgb))
                {
                    BitmapData data = bmp.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
                    try
                    {
                        byte[] row = new byte[width * 4];
                        for (int py = 0; py < height; py++)
                        {
                            for (int px = 0; px < width; px++)
                            {
                                // Source arrays keep the 128-pixel row width, while bitmap rows
                                // are only width long. Channels are written in B, G, R, A order
                                // for Format32bppArgb.
                                int p = py * N + px;
                                row[px * 4] = rgb[p * 3 + 2];
                                row[px * 4 + 1] = rgb[p * 3 + 1];
                                row[px * 4 + 2] = rgb[p * 3];
                                row[px * 4 + 3] = alpha[p];
                            }
                            Marshal.Copy(row, 0, IntPtr.Add(data.Scan0, py * data.Stride), row.Length);
                        }
                    }
                    finally
                    {
                        bmp.UnlockBits(data);
                    }
                    using (MemoryStream ms = new MemoryStream())
                    {
                        bmp.Save(ms, ImageFormat.Png);
                        return Tuple.Create(ms.ToArray(), ii.XHotspot, ii.YHotspot);
                    }
                }
            }
            catch
            {
                return null;
            }
        }

        private static byte[] Draw(IntPtr hCursor, int n, Color bg)
        {
            using (Bitmap bmp = new Bitmap(n, n, PixelFormat.Format32bppRgb))
            {
                using (Graphics g = Graphics.FromImage(bmp))
                {
                    g.Clear(bg);
                    IntPtr hdc = g.GetHdc();
                    try { DrawIconEx(hdc, 0, 0, hCursor, 0, 0, 0, IntPtr.Zero, 3); }    // DI_NORMAL
                    finally { g.ReleaseHdc(hdc); }
                }
                BitmapData data = bmp.LockBits(new Rectangle(0, 0, n, n), ImageLockMode.ReadOnly, PixelFormat.Format32bppRgb);
                try
                {
                    byte[] pixels = new byte[n * n * 4];
                    for (int row = 0; row < n; row++)
                        Marshal.Copy(IntPtr.Add(data.Scan0, row * data.Stride), pixels, row * n * 4, n * 4);
                    return pixels;
                }
                finally
                {
                    bmp.UnlockBits(data);
                }
            }
        }
    }
}
