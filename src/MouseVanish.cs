using System;
using System.Runtime.InteropServices;

namespace Ixlaren
{
    // Windows의 '입력하는 동안 포인터 숨기기'를 연결된 동안만 끈다 (원격 타자에 커서가 사라지고 안 돌아오는 문제).
    // 프로필에는 저장하지 않는다.
    internal static class MouseVanish
    {
        const int SPI_GETMOUSEVANISH = 0x1020, SPI_SETMOUSEVANISH = 0x1021;

        [DllImport("user32.dll", SetLastError = true)] static extern bool SystemParametersInfo(int action, int param, ref bool value, int winIni);
        [DllImport("user32.dll", SetLastError = true)] static extern bool SystemParametersInfo(int action, int param, IntPtr value, int winIni);

        static readonly object _lock = new object();
        static bool _off;   // 이쪽이 꺼 두었음

        public static void Suspend()
        {
            lock (_lock)
            {
                if (_off) return;
                bool on = false;
                if (!SystemParametersInfo(SPI_GETMOUSEVANISH, 0, ref on, 0) || !on) return;
                if (SystemParametersInfo(SPI_SETMOUSEVANISH, 0, IntPtr.Zero, 0)) _off = true;
            }
        }

        // 꺼 둔 것만 되돌린다. 두 번 불러도 된다.
        public static void Restore()
        {
            lock (_lock)
            {
                if (!_off) return;
                _off = false;
                SystemParametersInfo(SPI_SETMOUSEVANISH, 0, (IntPtr)1, 0);
            }
        }
    }
}
