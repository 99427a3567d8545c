using System.Runtime.InteropServices;

namespace Ixlaren
{
    // 여러 파일이 같이 쓰는 Win32 구조체.
    internal static class Native
    {
        [StructLayout(LayoutKind.Sequential)]
        public struct POINT
        {
            public int X, Y;
        }
    }
}
