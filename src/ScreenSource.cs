using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace Ixlaren
{
    // 이 PC의 화면을 보내는 것(고화질 VideoSender · 보통 화질 ScreenSender)의 공통 모습.
    public abstract class ScreenSource
    {
        volatile int _monitor;
        // 화면 스레드가 읽는 모니터 번호(UI 스레드가 바꿈).
        public int MonitorIndex { get { return _monitor; } set { _monitor = value; } }

        // 보내는 모니터의 가상 데스크톱 위 원점 — 받은 입력 좌표에 더한다.
        protected int _ox, _oy;
        public int OffsetX { get { return _ox; } }
        public int OffsetY { get { return _oy; } }

        public abstract void Start();
        public abstract void Stop();
        // 화면 전체를 다시 보냄.
        public abstract void Refresh();
        // 보는 쪽에서 온 바이너리(확인 · 요청).
        public abstract void OnAck(byte[] p);

        // 예전 캡처(GDI). 고화질은 DXGI 캡처가 안 될 때만, 보통 화질은 늘 이것으로 찍는다.
        protected bool GdiGrab(Bitmap bmp, byte[] bgra)
        {
            try
            {
                using (Graphics g = Graphics.FromImage(bmp))
                    g.CopyFromScreen(_ox, _oy, 0, 0, bmp.Size, CopyPixelOperation.SourceCopy);
                var data = bmp.LockBits(new Rectangle(0, 0, bmp.Width, bmp.Height), ImageLockMode.ReadOnly, PixelFormat.Format32bppRgb);
                try
                {
                    int row = bmp.Width * 4;
                    // When the bitmap rows are not padded, one bulk copy is enough; otherwise each
                    // row is copied so padding stays out of bgra.
                    if (data.Stride == row)
                        Marshal.Copy(data.Scan0, bgra, 0, row * bmp.Height);
                    else
                        for (int y = 0; y < bmp.Height; y++)
                            Marshal.Copy(IntPtr.Add(data.Scan0, y * data.Stride), bgra, y * row, row);
                }
                finally { bmp.UnlockBits(data); }
                return true;
            }
            catch { return false; }
        }
    }
}
