using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Ixlaren
{
    // 이 PC의 모니터들. 좌표는 가상 데스크톱의 실제 픽셀(프로세스가 모니터별 DPI 인식, app.manifest).
    // 0번이 주 모니터다.
    internal static class Monitors
    {
        /// <summary>
        /// Bounds are in physical virtual-desktop pixels, so X and Y are negative for a monitor
        /// left of or above the primary.
        /// </summary>
        public sealed class Mon
        {
            public int X, Y, W, H;
        }

        [StructLayout(LayoutKind.Sequential)]
        struct RECT { public int Left, Top, Right, Bottom; }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        struct MONITORINFOEX
        {
            public int Size;
            public RECT Monitor, Work;
            public int Flags;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string Device;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        struct DEVMODE
        {
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string DeviceName;
            public short SpecVersion, DriverVersion, Size, DriverExtra;
            public int Fields;
            public int PositionX, PositionY, Orientation, FixedOutput;
            public short Color, Duplex, YResolution, TTOption, Collate;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string FormName;
            public short LogPixels;
            public int BitsPerPel, PelsWidth, PelsHeight, DisplayFlags, DisplayFrequency;
            public int ICMMethod, ICMIntent, MediaType, DitherType, Reserved1, Reserved2, PanningWidth, PanningHeight;
        }

        delegate bool MonitorEnumProc(IntPtr mon, IntPtr hdc, ref RECT r, IntPtr data);

        [DllImport("user32.dll")] static extern bool EnumDisplayMonitors(IntPtr hdc, IntPtr clip, MonitorEnumProc proc, IntPtr data);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern bool GetMonitorInfo(IntPtr mon, ref MONITORINFOEX info);
        [DllImport("user32.dll")] static extern IntPtr MonitorFromPoint(Native.POINT pt, int flags);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern bool EnumDisplaySettings(string device, int mode, ref DEVMODE dm);
        [DllImport("user32.dll")] static extern int GetSystemMetrics(int i);

        public static List<Mon> List()
        {
            var list = new List<Mon>();
            EnumDisplayMonitors(IntPtr.Zero, IntPtr.Zero, (IntPtr h, IntPtr hdc, ref RECT r, IntPtr d) =>
            {
                // Size must cover the whole EX layout so Device is filled as well; RefreshHz needs
                // that name.
                var mi = new MONITORINFOEX { Size = Marshal.SizeOf(typeof(MONITORINFOEX)) };
                // Returning true keeps the enumeration going, so one unreadable monitor is skipped
                // and the others are still listed.
                if (!GetMonitorInfo(h, ref mi)) return true;
                var m = new Mon { X = mi.Monitor.Left, Y = mi.Monitor.Top, W = mi.Monitor.Right - mi.Monitor.Left, H = mi.Monitor.Bottom - mi.Monitor.Top };
                // 주 모니터(MONITORINFOF_PRIMARY)는 맨 앞에.
                if ((mi.Flags & 1) != 0) list.Insert(0, m); else list.Add(m);
                return true;
            }, IntPtr.Zero);
            // 모니터를 하나도 못 읽으면 주 화면 크기로.
            if (list.Count == 0) list.Add(new Mon { W = GetSystemMetrics(0), H = GetSystemMetrics(1) });
            return list;
        }

        // 없는 번호(모니터가 빠짐 등)면 주 모니터.
        public static Mon Get(int i)
        {
            var list = List();
            // The list is rebuilt on every call, so an index follows the current order and can
            // point elsewhere after monitors change.
            return i >= 0 && i < list.Count ? list[i] : list[0];
        }

        // 모니터 주사율(Hz). 읽지 못하면 60.
        public static int RefreshHz(Mon m)
        {
            try
            {
                // The monitor is looked up by its centre, e.g. X 1920 and W 2560 give 3200.
                // Nearest means a point off every screen still resolves.
                IntPtr h = MonitorFromPoint(new Native.POINT { X = m.X + m.W / 2, Y = m.Y + m.H / 2 }, 2); // MONITOR_DEFAULTTONEAREST
                var mi = new MONITORINFOEX { Size = Marshal.SizeOf(typeof(MONITORINFOEX)) };
                if (h == IntPtr.Zero || !GetMonitorInfo(h, ref mi)) return 60;
                // Size tells the API which DEVMODE layout it gets; DriverExtra 0 means no driver
                // data follows.
                var dm = new DEVMODE { Size = (short)Marshal.SizeOf(typeof(DEVMODE)) };
                if (!EnumDisplaySettings(mi.Device, -1, ref dm)) return 60; // ENUM_CURRENT_SETTINGS
                // 0과 1은 '하드웨어 기본값'이라는 뜻.
                return dm.DisplayFrequency > 1 ? dm.DisplayFrequency : 60;
            }
            catch { return 60; }
        }
    }
}
