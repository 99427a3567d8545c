using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace Ixlaren
{
    // --agent: 서비스가 콘솔 세션에 SYSTEM으로 켜 둔다. 입력 데스크톱(보안 화면 포함)을 따라가며
    // AgentClient가 보낸 입력을 넣고 화면을 찍어 준다. 연결(네트워크)은 하지 않는다.
    internal static class Agent
    {
        [StructLayout(LayoutKind.Sequential)]
        struct CURSORINFO
        {
            public int Size;
            public int Flags;
            public IntPtr Handle;
            public Native.POINT Pos;
        }

        [DllImport("user32.dll", SetLastError = true)] static extern bool SetThreadDesktop(IntPtr desk);
        [DllImport("user32.dll")] static extern bool GetCursorInfo(ref CURSORINFO ci);

        static InputInjector _input;
        static volatile int _gx, _gy;     // 마지막으로 찍어 준 모니터의 원점 — 입력 좌표에 더한다

        public static void Run()
        {
            Log.Write("에이전트 시작 · 세션 " + Process.GetCurrentProcess().SessionId);
            _input = new InputInjector { OffsetX = () => _gx, OffsetY = () => _gy };
            while (true)
            {
                NamedPipeServerStream pipe = null;
                try
                {
                    pipe = new NamedPipeServerStream(AgentClient.Pipe, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances,
                        PipeTransmissionMode.Byte, PipeOptions.None, 4096, 1 << 20);
                    pipe.WaitForConnection();
                    var p = pipe;
                    new Thread(() => Serve(p)) { IsBackground = true, Name = "IxlarenAgentPipe" }.Start();
                }
                catch (Exception e)
                {
                    Log.Write("에이전트 파이프 오류: " + e.Message);
                    if (pipe != null) pipe.Dispose();
                    Thread.Sleep(1000);
                }
            }
        }

        // 연결 하나. 줄마다 먼저 이 스레드를 지금 입력 데스크톱으로 옮긴다.
        static void Serve(NamedPipeServerStream pipe)
        {
            IntPtr desk = IntPtr.Zero;
            string deskName = null;
            try
            {
                using (pipe)
                {
                    var r = new StreamReader(pipe, Encoding.UTF8);
                    string line;
                    while ((line = r.ReadLine()) != null)
                    {
                        Follow(ref desk, ref deskName);
                        if (line.StartsWith("I ")) _input.Handle(line.Substring(2));
                        else if (line == "R") _input.ReleaseAll();
                        else if (line.StartsWith("G ")) Grab(pipe, line.Split(' '));
                    }
                }
            }
            catch (Exception e) { Log.Write("에이전트 연결 끝: " + e.Message); }
            finally { if (desk != IntPtr.Zero) SecureDesk.CloseDesktop(desk); }
        }

        static void Follow(ref IntPtr desk, ref string deskName)
        {
            string name;
            IntPtr d = SecureDesk.OpenInput(0x10000000, out name);   // GENERIC_ALL
            if (d == IntPtr.Zero) return;
            if (name == deskName || !SetThreadDesktop(d)) { SecureDesk.CloseDesktop(d); return; }
            if (desk != IntPtr.Zero) SecureDesk.CloseDesktop(desk);
            desk = d;
            deskName = name;
        }

        // [길이 4][BGRA] — 커서를 그려 넣는다(보는 쪽은 보안 화면 동안 커서 모양을 따로 받지 않음).
        static void Grab(Stream pipe, string[] a)
        {
            byte[] px = null;
            try
            {
                int x = int.Parse(a[1]), y = int.Parse(a[2]), w = int.Parse(a[3]), h = int.Parse(a[4]);
                _gx = x; _gy = y;
                using (var bmp = new Bitmap(w, h, PixelFormat.Format32bppRgb))
                {
                    using (Graphics g = Graphics.FromImage(bmp))
                    {
                        g.CopyFromScreen(x, y, 0, 0, bmp.Size, CopyPixelOperation.SourceCopy);
                        var ci = new CURSORINFO { Size = Marshal.SizeOf(typeof(CURSORINFO)) };
                        if (GetCursorInfo(ref ci) && (ci.Flags & 1) != 0 && ci.Handle != IntPtr.Zero)
                        {
                            using (var c = new System.Windows.Forms.Cursor(ci.Handle))
                                c.Draw(g, new Rectangle(ci.Pos.X - x - c.HotSpot.X, ci.Pos.Y - y - c.HotSpot.Y, c.Size.Width, c.Size.Height));
                        }
                    }
                    var d = bmp.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.ReadOnly, PixelFormat.Format32bppRgb);
                    try
                    {
                        px = new byte[w * h * 4];
                        for (int r = 0; r < h; r++)
                            Marshal.Copy(IntPtr.Add(d.Scan0, r * d.Stride), px, r * w * 4, w * 4);
                    }
                    finally { bmp.UnlockBits(d); }
                }
            }
            catch (Exception e) { px = null; Log.Write("에이전트 화면 찍기 실패: " + e.Message); }
            pipe.Write(BitConverter.GetBytes(px == null ? 0 : px.Length), 0, 4);
            if (px != null) pipe.Write(px, 0, px.Length);
            pipe.Flush();
        }
    }
}
