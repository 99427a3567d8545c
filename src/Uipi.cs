using System;
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace Ixlaren
{
    // 권한 차이(UIPI): 이 프로세스보다 무결성 수준이 높은 창에는 넣은 입력이 닿지 않는다.
    internal static class Uipi
    {
        [DllImport("user32.dll")] static extern IntPtr GetForegroundWindow();
        [DllImport("user32.dll")] static extern int GetWindowThreadProcessId(IntPtr hwnd, out int pid);
        [DllImport("kernel32.dll")] static extern IntPtr GetCurrentProcess();
        [DllImport("kernel32.dll", SetLastError = true)] static extern IntPtr OpenProcess(int access, bool inherit, int pid);
        [DllImport("kernel32.dll")] static extern bool CloseHandle(IntPtr h);
        [DllImport("advapi32.dll", SetLastError = true)] static extern bool OpenProcessToken(IntPtr process, int access, out IntPtr token);
        [DllImport("advapi32.dll", SetLastError = true)] static extern bool GetTokenInformation(IntPtr token, int cls, IntPtr info, int size, out int needed);
        [DllImport("advapi32.dll")] static extern IntPtr GetSidSubAuthorityCount(IntPtr sid);
        [DllImport("advapi32.dll")] static extern IntPtr GetSidSubAuthority(IntPtr sid, int i);

        static readonly Lazy<bool> _admin = new Lazy<bool>(() =>
        {
            try { using (var id = WindowsIdentity.GetCurrent()) return new WindowsPrincipal(id).IsInRole(WindowsBuiltInRole.Administrator); }
            catch { return false; }
        });
        /// <summary>
        /// Own level is read once and cached; GetCurrentProcess returns a pseudo-handle that needs
        /// no closing.
        /// </summary>
        static readonly Lazy<int> _mine = new Lazy<int>(() => Level(GetCurrentProcess()));

        // 관리자 권한으로(높은 무결성으로) 돌고 있는지.
        public static bool IsAdmin { get { return _admin.Value; } }

        // 앞 창의 프로세스가 이쪽보다 높은 무결성이거나 열어 볼 수 없으면 true.
        public static bool ForegroundBlocked()
        {
            IntPtr w = GetForegroundWindow();
            // No foreground window, for example during a desktop switch, counts as not blocked.
            if (w == IntPtr.Zero) return false;
            int pid;
            GetWindowThreadProcessId(w, out pid);
            IntPtr p = OpenProcess(0x1000, false, pid);   // PROCESS_QUERY_LIMITED_INFORMATION
            // A process that cannot be opened even for limited query is treated as blocked.
            if (p == IntPtr.Zero) return true;
            try
            {
                int level = Level(p);
                // Compares RIDs: a 0x3000 window against this process at 0x2000 is blocked, and so
                // is an unreadable level.
                return level < 0 || level > _mine.Value;
            }
            finally { CloseHandle(p); }
        }

        // 프로세스 토큰의 무결성 수준(RID, 예: 0x2000 보통 · 0x3000 높음). 읽지 못하면 -1.
        static int Level(IntPtr process)
        {
            IntPtr tok;
            if (!OpenProcessToken(process, 0x8, out tok)) return -1;   // TOKEN_QUERY
            IntPtr buf = IntPtr.Zero;
            try
            {
                int n;
                // The first call passes no buffer only to learn the needed size, so its failure is
                // expected.
                GetTokenInformation(tok, 25, IntPtr.Zero, 0, out n);   // TokenIntegrityLevel
                if (n <= 0) return -1;
                buf = Marshal.AllocHGlobal(n);
                if (!GetTokenInformation(tok, 25, buf, n, out n)) return -1;
                // TOKEN_MANDATORY_LABEL starts with the SID pointer, so the first pointer-sized
                // read is the SID.
                IntPtr sid = Marshal.ReadIntPtr(buf);   // TOKEN_MANDATORY_LABEL.Label.Sid
                int count = Marshal.ReadByte(GetSidSubAuthorityCount(sid));
                // The integrity RID is the last subauthority of the label SID.
                return Marshal.ReadInt32(GetSidSubAuthority(sid, count - 1));
            }
            finally
            {
                if (buf != IntPtr.Zero) Marshal.FreeHGlobal(buf);
                // The token is closed on every path, including the early returns.
                CloseHandle(tok);
            }
        }
    }
}
