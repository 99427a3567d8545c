using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using Microsoft.Win32;

namespace Ixlaren
{
    // Windows 서비스 (--service, LocalSystem). 연결은 하지 않고 리모를 켜 주는 일만 한다:
    //   콘솔 세션에 에이전트(--agent)를 늘 켜 두고, 아무도 로그인하지 않았으면 로그인 화면용 리모(--system)를 켠다.
    //   로그인하면 Global\IxlarenSystemQuit를 켜 --system 리모를 끝내게 하고, 사용자의 리모를 관리자 권한으로 --tray로 켠다.
    //   SvcClient의 Ctrl+Alt+Del 부탁에 SendSAS로 답한다.
    public sealed class IxlarenService : ServiceBase
    {
        public const string Name = "IxlarenService";

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        struct STARTUPINFO
        {
            public int cb;
            public string lpReserved, lpDesktop, lpTitle;
            public int dwX, dwY, dwXSize, dwYSize, dwXCountChars, dwYCountChars, dwFillAttribute, dwFlags;
            public short wShowWindow, cbReserved2;
            public IntPtr lpReserved2, hStdInput, hStdOutput, hStdError;
        }

        [StructLayout(LayoutKind.Sequential)]
        struct PROCESS_INFORMATION
        {
            public IntPtr hProcess, hThread;
            public int dwProcessId, dwThreadId;
        }

        [DllImport("kernel32.dll")] static extern uint WTSGetActiveConsoleSessionId();
        [DllImport("wtsapi32.dll", SetLastError = true)] static extern bool WTSQueryUserToken(int session, out IntPtr token);
        [DllImport("kernel32.dll")] static extern IntPtr GetCurrentProcess();
        [DllImport("kernel32.dll")] static extern bool CloseHandle(IntPtr h);
        [DllImport("advapi32.dll", SetLastError = true)] static extern bool OpenProcessToken(IntPtr process, int access, out IntPtr token);
        [DllImport("advapi32.dll", SetLastError = true)]
        static extern bool DuplicateTokenEx(IntPtr token, int access, IntPtr attrs, int level, int type, out IntPtr dup);
        [DllImport("advapi32.dll", SetLastError = true)] static extern bool SetTokenInformation(IntPtr token, int cls, ref int info, int size);
        [DllImport("advapi32.dll", SetLastError = true)] static extern bool GetTokenInformation(IntPtr token, int cls, out IntPtr info, int size, out int needed);
        [DllImport("userenv.dll", SetLastError = true)] static extern bool CreateEnvironmentBlock(out IntPtr env, IntPtr token, bool inherit);
        [DllImport("userenv.dll")] static extern bool DestroyEnvironmentBlock(IntPtr env);
        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern bool CreateProcessAsUser(IntPtr token, string app, StringBuilder cmd, IntPtr pa, IntPtr ta, bool inherit,
            int flags, IntPtr env, string dir, ref STARTUPINFO si, out PROCESS_INFORMATION pi);
        [DllImport("sas.dll")] static extern void SendSAS(bool asUser);
        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)] static extern IntPtr OpenSCManager(string machine, string db, int access);
        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern IntPtr CreateService(IntPtr scm, string name, string display, int access, int type, int start, int error,
            string path, string group, IntPtr tag, string deps, string user, string password);
        [DllImport("advapi32.dll")] static extern bool CloseServiceHandle(IntPtr h);

        readonly object _lock = new object();
        EventWaitHandle _quit;
        Process _agent, _system;
        volatile bool _run;

        public IxlarenService()
        {
            ServiceName = Name;
            CanHandleSessionChangeEvent = true;
        }

        protected override void OnStart(string[] args)
        {
            Log.Write("서비스 시작 v" + AppInfo.Version);
            _run = true;
            _quit = new EventWaitHandle(false, EventResetMode.ManualReset, "Global\\IxlarenSystemQuit");
            new Thread(Watch) { IsBackground = true, Name = "IxlarenWatch" }.Start();
            new Thread(Serve) { IsBackground = true, Name = "IxlarenSvcPipe" }.Start();
        }

        protected override void OnStop()
        {
            _run = false;
            lock (_lock) { Kill(_agent); _agent = null; Kill(_system); _system = null; }
            Log.Write("서비스 멈춤");
        }

        protected override void OnSessionChange(SessionChangeDescription c)
        {
            if (c.Reason != SessionChangeReason.SessionLogon) return;
            Log.Write("로그인 · 세션 " + c.SessionId);
            lock (_lock)
            {
                // 로그인 화면용 리모는 상대에게 다시 연결하라고 알리고 끝난다 (사용자의 리모가 이어받음).
                _quit.Set();
                IntPtr user = UserToken(c.SessionId);
                if (user == IntPtr.Zero) { Log.Write("사용자 토큰을 얻지 못함"); return; }
                try { Launch(user, c.SessionId, "--tray"); }
                finally { CloseHandle(user); }
            }
        }

        // 2초마다: 콘솔 세션에 에이전트가 있는지, 로그인 전이면 --system 리모가 있는지.
        void Watch()
        {
            while (_run)
            {
                try
                {
                    int sid = (int)WTSGetActiveConsoleSessionId();
                    if (sid != -1)
                        lock (_lock)
                        {
                            if (!Alive(_agent, sid))
                            {
                                Kill(_agent);
                                _agent = LaunchSystem(sid, "--agent");
                            }
                            if (!LoggedOn(sid) && !Alive(_system, sid))
                            {
                                Kill(_system);
                                _quit.Reset();
                                _system = LaunchSystem(sid, "--system");
                            }
                        }
                }
                catch (Exception e) { Log.Write("서비스 확인 오류: " + e.Message); }
                Thread.Sleep(2000);
            }
        }

        // SvcClient의 부탁을 한 줄씩 받는다.
        void Serve()
        {
            while (_run)
            {
                try
                {
                    using (var p = new NamedPipeServerStream(SvcClient.Pipe, PipeDirection.InOut, 1))
                    {
                        p.WaitForConnection();
                        string req = new StreamReader(p).ReadLine();
                        var w = new StreamWriter(p) { AutoFlush = true };
                        w.WriteLine(req == "SAS" ? Sas() : "알 수 없는 부탁");
                        p.WaitForPipeDrain();
                    }
                }
                catch (Exception e) { Log.Write("서비스 파이프 오류: " + e.Message); Thread.Sleep(500); }
            }
        }

        // Ctrl+Alt+Del. 서비스가 보내도 되게 하는 정책이 비어 있으면 켠다(정해져 있으면 그대로).
        static string Sas()
        {
            try
            {
                using (var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                using (var k = hklm.CreateSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System"))
                {
                    if (k.GetValue("SoftwareSASGeneration") == null)
                    {
                        k.SetValue("SoftwareSASGeneration", 1, RegistryValueKind.DWord);   // 1 = 서비스
                        Log.Write("SoftwareSASGeneration 정책을 켬");
                    }
                }
                SendSAS(false);
                Log.Write("Ctrl+Alt+Del 보냄");
                return "OK";
            }
            catch (Exception e) { return e.Message; }
        }

        static bool Alive(Process p, int session)
        {
            try { return p != null && !p.HasExited && p.SessionId == session; }
            catch { return false; }
        }

        static void Kill(Process p)
        {
            try { if (p != null && !p.HasExited) p.Kill(); } catch { }
        }

        static bool LoggedOn(int session)
        {
            IntPtr t;
            if (!WTSQueryUserToken(session, out t)) return false;
            CloseHandle(t);
            return true;
        }

        // 로그인한 사용자의 토큰. 관리자면 UAC로 나뉜 높은 쪽(연결된 토큰)을 쓴다.
        static IntPtr UserToken(int session)
        {
            IntPtr user;
            if (!WTSQueryUserToken(session, out user)) return IntPtr.Zero;
            IntPtr linked;
            int n;
            if (GetTokenInformation(user, 19, out linked, IntPtr.Size, out n) && linked != IntPtr.Zero)   // TokenLinkedToken
            {
                CloseHandle(user);
                return linked;
            }
            return user;
        }

        // 이 서비스의 SYSTEM 토큰을 그 세션으로 옮겨 켠다.
        static Process LaunchSystem(int session, string arg)
        {
            IntPtr mine, dup;
            if (!OpenProcessToken(GetCurrentProcess(), 0xF01FF, out mine)) return null;   // TOKEN_ALL_ACCESS
            try
            {
                if (!DuplicateTokenEx(mine, 0x02000000, IntPtr.Zero, 2, 1, out dup)) return null;   // MAXIMUM_ALLOWED · 가장 · 기본 토큰
            }
            finally { CloseHandle(mine); }
            try
            {
                if (!SetTokenInformation(dup, 12, ref session, 4)) { Log.Write("세션 바꾸기 실패 " + Marshal.GetLastWin32Error()); return null; }   // TokenSessionId
                return Launch(dup, session, arg);
            }
            finally { CloseHandle(dup); }
        }

        static Process Launch(IntPtr token, int session, string arg)
        {
            IntPtr env;
            if (!CreateEnvironmentBlock(out env, token, false)) env = IntPtr.Zero;
            try
            {
                var si = new STARTUPINFO { cb = Marshal.SizeOf(typeof(STARTUPINFO)), lpDesktop = "winsta0\\default" };
                PROCESS_INFORMATION pi;
                var cmd = new StringBuilder("\"" + Payload.ExePath + "\" " + arg);
                if (!CreateProcessAsUser(token, null, cmd, IntPtr.Zero, IntPtr.Zero, false, 0x400, env,   // CREATE_UNICODE_ENVIRONMENT
                    Path.GetDirectoryName(Payload.ExePath), ref si, out pi))
                {
                    Log.Write(arg + " 켜기 실패 · 세션 " + session + " · " + new Win32Exception().Message);
                    return null;
                }
                CloseHandle(pi.hThread);
                CloseHandle(pi.hProcess);
                Log.Write(arg + " 켬 · 세션 " + session + " · pid " + pi.dwProcessId);
                try { return Process.GetProcessById(pi.dwProcessId); } catch { return null; }
            }
            finally { if (env != IntPtr.Zero) DestroyEnvironmentBlock(env); }
        }

        // 서비스가 없으면 등록하고, 멈춰 있으면 켠다. 안 되면(관리자가 아님 등) 조용히 넘어간다.
        public static void EnsureRunning()
        {
            try
            {
                if (!ServiceController.GetServices().Any(s => s.ServiceName == Name))
                {
                    IntPtr scm = OpenSCManager(null, null, 0x2);   // SC_MANAGER_CREATE_SERVICE
                    if (scm == IntPtr.Zero) throw new Win32Exception();
                    try
                    {
                        IntPtr s = CreateService(scm, Name, "리모 서비스", 0xF01FF, 0x10, 2, 1,   // 모든 권한 · 혼자 도는 프로세스 · 자동 시작 · 보통 오류
                            "\"" + Payload.ExePath + "\" --service", null, IntPtr.Zero, null, null, null);   // 계정 없음 = LocalSystem
                        if (s == IntPtr.Zero) throw new Win32Exception();
                        CloseServiceHandle(s);
                        Log.Write("서비스 등록");
                    }
                    finally { CloseServiceHandle(scm); }
                }
                using (var sc = new ServiceController(Name))
                    if (sc.Status == ServiceControllerStatus.Stopped) { sc.Start(); Log.Write("서비스 켬"); }
            }
            catch (Exception e) { Log.Write("서비스 준비 못 함: " + e.Message); }
        }
    }
}
