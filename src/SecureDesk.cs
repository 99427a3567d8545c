using System;
using System.Runtime.InteropServices;
using System.Threading;

namespace Ixlaren
{
    // 입력 데스크톱이 보안 화면(관리자 확인 창 · 잠금 화면 · 로그인 화면 — Winlogon 데스크톱)인지 지켜본다.
    // 보통 프로세스는 보안 데스크톱을 열 수 없으니, 열리지 않거나 이름이 Default가 아니면 보안 화면이다.
    internal static class SecureDesk
    {
        [DllImport("user32.dll", SetLastError = true)] static extern IntPtr OpenInputDesktop(int flags, bool inherit, int access);
        [DllImport("user32.dll")] internal static extern bool CloseDesktop(IntPtr desk);
        [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern bool GetUserObjectInformation(IntPtr obj, int index, char[] info, int size, out int needed);

        static volatile bool _active;
        static Thread _thread;

        // 바뀔 때마다(그리고 처음 찾은 상태를 한 번) 이 클래스의 스레드에서 알린다.
        public static event Action<bool> Changed;

        public static bool Active { get { return _active; } }

        public static void Start()
        {
            lock (typeof(SecureDesk))
            {
                if (_thread != null) return;
                _active = Secure();
                _thread = new Thread(Watch) { IsBackground = true, Name = "IxlarenSecureDesk" };
                _thread.Start();
            }
        }

        static void Watch()
        {
            bool? told = null;
            while (true)
            {
                bool now = Secure();
                _active = now;
                // 받는 쪽이 붙기 전에 찾은 상태도 놓치지 않게, 알린 상태와 다르면 알린다.
                Action<bool> h = Changed;
                if (h != null && told != now)
                {
                    told = now;
                    try { h(now); } catch (Exception e) { Log.Write("보안 화면 알림 오류: " + e.Message); }
                }
                Thread.Sleep(250);
            }
        }

        static bool Secure()
        {
            string name;
            IntPtr d = OpenInput(0x0001, out name);   // DESKTOP_READOBJECTS
            if (d == IntPtr.Zero) return true;
            CloseDesktop(d);
            return !string.Equals(name, "Default", StringComparison.OrdinalIgnoreCase);
        }

        // 지금 입력 데스크톱을 열고 이름을 알려 준다. 열 수 없으면 0.
        internal static IntPtr OpenInput(int access, out string name)
        {
            name = null;
            IntPtr d = OpenInputDesktop(0, false, access);
            if (d == IntPtr.Zero) return d;
            var buf = new char[256];
            int n;
            if (GetUserObjectInformation(d, 2, buf, buf.Length * 2, out n))   // UOI_NAME
                name = new string(buf).TrimEnd('\0');
            return d;
        }
    }
}
