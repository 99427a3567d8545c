using System;
using System.Collections.Concurrent;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;

namespace Ixlaren
{
    // 에이전트(--agent, 서비스가 콘솔 세션에 켜 둔 SYSTEM 프로세스)와 이름 있는 파이프로 이야기한다.
    // 보안 화면에서는 이 프로세스가 입력을 넣지도 화면을 찍지도 못해 에이전트에게 맡긴다.
    //   "I <입력 줄>"  InputInjector가 받는 줄 그대로        "R"  누른 채인 키 · 버튼을 모두 뗌
    //   "G x y w h"    그 사각형의 화면 → [길이 4][BGRA] (못 찍으면 길이 0)
    internal static class AgentClient
    {
        public const string Pipe = "IxlarenAgent";

        static readonly object _lock = new object();
        static NamedPipeClientStream _in;                 // 입력 줄을 보내는 길
        static readonly BlockingCollection<string> _out = new BlockingCollection<string>();
        static Thread _writer;
        static int _connecting;
        static readonly object _screenLock = new object();
        static NamedPipeClientStream _screen;             // 화면을 받아 오는 길

        // 에이전트가 있는지 (없으면 잠깐 이어 보고 답함).
        public static bool Available { get { return Connect(); } }

        static bool Connect()
        {
            lock (_lock)
            {
                if (_in != null && _in.IsConnected) return true;
                if (_in != null) { _in.Dispose(); _in = null; }
                var p = new NamedPipeClientStream(".", Pipe, PipeDirection.Out);
                try { p.Connect(300); }
                catch { p.Dispose(); return false; }
                _in = p;
                if (_writer == null)
                {
                    _writer = new Thread(Write) { IsBackground = true, Name = "IxlarenAgentInput" };
                    _writer.Start();
                }
                return true;
            }
        }

        // 맡기기만 하고 기다리지 않는다. 에이전트가 없으면 false — 부른 쪽이 직접 넣는다.
        public static bool Input(string line)
        {
            var p = _in;
            if (p == null || !p.IsConnected)
            {
                if (Interlocked.Exchange(ref _connecting, 1) == 0)
                    ThreadPool.QueueUserWorkItem(_ => { Connect(); _connecting = 0; });
                return false;
            }
            _out.Add("I " + line);
            return true;
        }

        public static void ReleaseAll()
        {
            var p = _in;
            if (p != null && p.IsConnected) _out.Add("R");
        }

        static void Write()
        {
            foreach (string s in _out.GetConsumingEnumerable())
            {
                var p = _in;
                if (p == null) continue;
                try
                {
                    byte[] b = Encoding.UTF8.GetBytes(s + "\n");
                    p.Write(b, 0, b.Length);
                    p.Flush();
                }
                catch { lock (_lock) { if (_in == p) { p.Dispose(); _in = null; } } }
            }
        }

        // 보안 화면의 모니터 한 장을 bgra(가로 × 세로 × 4)에 받는다. 커서는 그려져 온다.
        public static bool Grab(Monitors.Mon m, byte[] bgra)
        {
            lock (_screenLock)
            {
                try
                {
                    if (_screen == null || !_screen.IsConnected)
                    {
                        if (_screen != null) _screen.Dispose();
                        _screen = null;
                        var p = new NamedPipeClientStream(".", Pipe, PipeDirection.InOut);
                        p.Connect(300);
                        _screen = p;
                    }
                    byte[] req = Encoding.UTF8.GetBytes("G " + m.X + " " + m.Y + " " + m.W + " " + m.H + "\n");
                    _screen.Write(req, 0, req.Length);
                    _screen.Flush();
                    var len = new byte[4];
                    Read(_screen, len, 4);
                    int n = BitConverter.ToInt32(len, 0);
                    if (n == 0) return false;
                    if (n != bgra.Length) throw new InvalidDataException("화면 크기가 다름");
                    Read(_screen, bgra, n);
                    return true;
                }
                catch
                {
                    if (_screen != null) { _screen.Dispose(); _screen = null; }
                    return false;
                }
            }
        }

        static void Read(Stream s, byte[] buf, int n)
        {
            for (int got = 0; got < n; )
            {
                int r = s.Read(buf, got, n - got);
                if (r <= 0) throw new EndOfStreamException();
                got += r;
            }
        }
    }
}
