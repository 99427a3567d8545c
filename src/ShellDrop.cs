/*
 * Lets a WPF window take file drops from Explorer through the Win32 WM_DROPFILES message instead
 * of WPF's OLE drop. It revokes the window's OLE drop target, allows the drop-related messages
 * through the UIPI filter so elevated windows still receive them, and registers the window to
 * accept files. A window hook then reads every dropped path and hands them to the callback.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Interop;

namespace Ixlaren
{
    /// <summary>
    /// WPF 창에 Win32 파일 드롭(WM_DROPFILES)을 직접 건다.
    /// 관리자 권한으로 실행된 창에도 탐색기에서 끌어 놓을 수 있게
    /// OLE 드롭은 해제하고 UIPI 메시지 필터를 열어 둔다.
    /// </summary>
    internal static class ShellDrop
    {
        private const int WM_DROPFILES     = 0x0233; // 563
        private const int WM_COPYDATA      = 0x004A; // 74
        private const int WM_COPYGLOBALDATA = 0x0049; // 73

        [DllImport("ole32.dll")] private static extern int RevokeDragDrop(IntPtr h);
        [DllImport("shell32.dll")] private static extern void DragAcceptFiles(IntPtr h, bool accept);
        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        private static extern uint DragQueryFile(IntPtr hDrop, uint i, StringBuilder buf, uint cch);
        [DllImport("shell32.dll")] private static extern void DragFinish(IntPtr hDrop);
        [DllImport("user32.dll")] private static extern bool ChangeWindowMessageFilterEx(
            IntPtr h, uint m, uint action, IntPtr info);

        /// <summary>
        /// Needs the window handle to exist already; if it does not, it returns without doing
        /// anything.
        /// </summary>
        public static void Attach(Window w, Action<string[]> onFiles)
        {
            w.AllowDrop = false; // WPF OLE 드롭 끔
            var handle = new WindowInteropHelper(w).Handle;
            if (handle == IntPtr.Zero) return;
            try { RevokeDragDrop(handle); } catch { }

            // 관리자 권한일 때 UIPI 가 막는 드롭 관련 메시지를 허용
            foreach (uint m in new uint[] { WM_DROPFILES, WM_COPYDATA, WM_COPYGLOBALDATA })
                try { ChangeWindowMessageFilterEx(handle, m, 1, IntPtr.Zero); } catch { }

            DragAcceptFiles(handle, true);
            var src = HwndSource.FromHwnd(handle);
            if (src == null) return;
            src.AddHook((IntPtr hwnd, int msg, IntPtr wp, IntPtr lp, ref bool handled) =>
            {
                if (msg != WM_DROPFILES) return IntPtr.Zero;
                handled = true;
                try
                {
                    // An index of 0xFFFFFFFF asks for the number of dropped files rather than a
                    // name.
                    uint count = DragQueryFile(wp, 0xFFFFFFFF, null, 0);
                    var paths = new string[count];
                    for (uint i = 0; i < count; i++)
                    {
                        // The first query returns the name length without its terminator, so one
                        // more char is reserved.
                        var sb = new StringBuilder((int)DragQueryFile(wp, i, null, 0) + 1);
                        DragQueryFile(wp, i, sb, (uint)sb.Capacity);
                        paths[i] = sb.ToString();
                    }
                    if (paths.Length > 0) onFiles(paths);
                }
                finally { DragFinish(wp); }
                return IntPtr.Zero;
            });
        }
    }
}
