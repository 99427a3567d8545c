using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.InteropServices;

namespace Ixlaren
{
    // 보는 쪽에서 온 입력 한 줄("I " 뒤)을 이 PC에 넣는다. 줄은 "<번호> <내용>":
    //   K vk ext / R vk ext   키 누름 / 뗌 (ext 1 = 확장 키)
    //   V dx dy               상대 이동 (게임 모드)
    //   M x y                 절대 이동
    //   D b x y / U b x y     버튼 누름 / 뗌 (b = L R M X1 X2)
    //   W d x y / H d x y     세로 / 가로 휠 (WHEEL_DELTA 단위, 양수 = 위 · 오른쪽)
    // x, y는 보낸 화면의 픽셀이라 OffsetX / OffsetY(그 모니터의 원점)를 더한다.
    // 중요한 입력은 같은 번호로 두 번 오고, 번호는 두 갈래(보는 쪽 1부터, 이 PC의 단축키 2^40부터)라
    // 최근에 본 번호만 버린다.
    public sealed class InputInjector
    {
        // 풀어 놓은 입력 하나. Kind는 줄의 글자 그대로, Code는 vk · 버튼(0 L, 1 R, 2 M, 3 X1, 4 X2) · 휠 양.
        internal struct Ev
        {
            public char Kind;
            public int Code;
            public bool Ext;
            public int X, Y;
        }

        const int Recent = 1024;                 // 기억해 두는 번호 수

        public Func<int> OffsetX = () => 0;
        public Func<int> OffsetY = () => 0;
        public event Action Blocked;             // 앞 창이 더 높은 권한이라 입력이 닿지 않음

        readonly Action<Ev> _inject;
        readonly object _lock = new object();
        readonly HashSet<long> _seen = new HashSet<long>();
        readonly Queue<long> _order = new Queue<long>();
        readonly Dictionary<int, bool> _keys = new Dictionary<int, bool>();   // 누른 채인 키 → 확장 키인지
        readonly HashSet<int> _buttons = new HashSet<int>();
        int _lx, _ly;                            // 마지막 절대 위치

        public InputInjector() { _inject = Inject; }

        internal InputInjector(Action<Ev> inject) { _inject = inject; }

        public void Handle(string line)
        {
            string[] a = line.Split(' ');
            long seq;
            if (a.Length < 2 || a[1].Length != 1 || !long.TryParse(a[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out seq)) return;
            var e = new Ev { Kind = a[1][0] };
            int n = a.Length - 2;
            switch (e.Kind)
            {
                case 'K': case 'R':
                    if (n < 2 || !Int(a[2], out e.Code)) return;
                    e.Ext = a[3] == "1";
                    break;
                case 'V':
                    if (n < 2 || !Int(a[2], out e.X) || !Int(a[3], out e.Y)) return;
                    break;
                case 'M':
                    if (n < 2 || !Int(a[2], out e.X) || !Int(a[3], out e.Y)) return;
                    break;
                case 'D': case 'U':
                    e.Code = Array.IndexOf(new[] { "L", "R", "M", "X1", "X2" }, n < 3 ? null : a[2]);
                    if (e.Code < 0 || !Int(a[3], out e.X) || !Int(a[4], out e.Y)) return;
                    break;
                case 'W': case 'H':
                    if (n < 3 || !Int(a[2], out e.Code) || !Int(a[3], out e.X) || !Int(a[4], out e.Y)) return;
                    break;
                default:
                    return;
            }
            if (e.Kind != 'K' && e.Kind != 'R' && e.Kind != 'V') { e.X += OffsetX(); e.Y += OffsetY(); }
            lock (_lock)
            {
                if (!_seen.Add(seq)) return;
                _order.Enqueue(seq);
                if (_order.Count > Recent) _seen.Remove(_order.Dequeue());
                switch (e.Kind)
                {
                    case 'K': _keys[e.Code] = e.Ext; break;
                    case 'R': _keys.Remove(e.Code); break;
                    case 'D': _buttons.Add(e.Code); break;
                    case 'U': _buttons.Remove(e.Code); break;
                }
                if (e.Kind != 'K' && e.Kind != 'R' && e.Kind != 'V') { _lx = e.X; _ly = e.Y; }
                _inject(e);
            }
        }

        // 누른 채 남은 키와 버튼을 모두 뗀다.
        public void ReleaseAll()
        {
            lock (_lock)
            {
                foreach (var k in _keys) _inject(new Ev { Kind = 'R', Code = k.Key, Ext = k.Value });
                foreach (int b in _buttons) _inject(new Ev { Kind = 'U', Code = b, X = _lx, Y = _ly });
                _keys.Clear();
                _buttons.Clear();
            }
        }

        static bool Int(string s, out int v) { return int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out v); }

        // ---------- SendInput ----------
        [StructLayout(LayoutKind.Sequential)]
        struct MOUSEINPUT { public int dx, dy, mouseData, dwFlags, time; public IntPtr dwExtraInfo; }
        [StructLayout(LayoutKind.Sequential)]
        struct KEYBDINPUT { public ushort wVk, wScan; public int dwFlags, time; public IntPtr dwExtraInfo; }
        [StructLayout(LayoutKind.Explicit)]
        struct InputUnion { [FieldOffset(0)] public MOUSEINPUT mi; [FieldOffset(0)] public KEYBDINPUT ki; }
        [StructLayout(LayoutKind.Sequential)]
        struct INPUT { public int type; public InputUnion u; }

        [DllImport("user32.dll", SetLastError = true)] static extern uint SendInput(uint n, INPUT[] inputs, int size);
        [DllImport("user32.dll")] static extern uint MapVirtualKey(uint code, uint type);
        [DllImport("user32.dll")] static extern int GetSystemMetrics(int i);

        const int MOVE = 0x1, ABSOLUTE = 0x8000, VIRTUALDESK = 0x4000, WHEEL = 0x800, HWHEEL = 0x1000, XDOWN = 0x80, XUP = 0x100;
        static readonly int[] Down = { 0x2, 0x8, 0x20 }, Up = { 0x4, 0x10, 0x40 };   // 왼쪽 · 오른쪽 · 가운데

        void Inject(Ev e)
        {
            var i = new INPUT();
            if (e.Kind == 'K' || e.Kind == 'R')
            {
                i.type = 1;
                i.u.ki.wVk = (ushort)e.Code;
                i.u.ki.wScan = (ushort)MapVirtualKey((uint)e.Code, 0);   // MAPVK_VK_TO_VSC
                i.u.ki.dwFlags = (e.Ext ? 1 : 0) | (e.Kind == 'R' ? 2 : 0);
            }
            else if (e.Kind == 'V')
            {
                i.u.mi.dx = e.X; i.u.mi.dy = e.Y;
                i.u.mi.dwFlags = MOVE;
            }
            else
            {
                // 가상 데스크톱 전체를 0~65535로: 그 픽셀에 정확히 떨어지도록 올림.
                int vx = GetSystemMetrics(76), vy = GetSystemMetrics(77), vw = Math.Max(1, GetSystemMetrics(78)), vh = Math.Max(1, GetSystemMetrics(79));
                i.u.mi.dx = (int)Math.Min(65535, Math.Max(0, ((long)(e.X - vx) * 65536 + vw - 1) / vw));
                i.u.mi.dy = (int)Math.Min(65535, Math.Max(0, ((long)(e.Y - vy) * 65536 + vh - 1) / vh));
                int f = MOVE | ABSOLUTE | VIRTUALDESK;
                if (e.Kind == 'D' || e.Kind == 'U')
                {
                    if (e.Code >= 3) { f |= e.Kind == 'D' ? XDOWN : XUP; i.u.mi.mouseData = e.Code - 2; }
                    else f |= e.Kind == 'D' ? Down[e.Code] : Up[e.Code];
                }
                else if (e.Kind == 'W' || e.Kind == 'H')
                {
                    f |= e.Kind == 'W' ? WHEEL : HWHEEL;
                    i.u.mi.mouseData = e.Code;
                }
                i.u.mi.dwFlags = f;
            }
            SendInput(1, new[] { i }, Marshal.SizeOf(typeof(INPUT)));
            // 누름이 앞 창에 닿는지 (권한이 더 높은 창이면 Windows가 조용히 버림).
            if ((e.Kind == 'K' || e.Kind == 'D') && Uipi.ForegroundBlocked())
            {
                Action b = Blocked;
                if (b != null) b();
            }
        }
    }
}
