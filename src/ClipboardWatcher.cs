using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media.Imaging;

namespace Ixlaren
{
    /// <summary>
    /// 이 PC의 클립보드를 지켜보다 글이나 그림이 복사되면 알린다. 상대에게서 받은 것을 넣을 때는
    /// 알리지 않는다 — 알리면 두 PC가 같은 것을 끝없이 주고받는다.
    /// </summary>
    internal sealed class ClipboardWatcher : IDisposable
    {
        private const int WM_CLIPBOARDUPDATE = 0x031D;

        [DllImport("user32.dll")] private static extern bool AddClipboardFormatListener(IntPtr h);
        [DllImport("user32.dll")] private static extern bool RemoveClipboardFormatListener(IntPtr h);
        [DllImport("user32.dll")] private static extern uint GetClipboardSequenceNumber();

        public event Action<string> TextCopied;
        public event Action<byte[]> ImageCopied;

        private HwndSource _src;
        private uint _ownSeq;   // 우리가 넣은 뒤의 클립보드 번호 — 이 번호의 알림은 흘린다

        public void Attach(Window w)
        {
            var handle = new WindowInteropHelper(w).Handle;
            if (handle == IntPtr.Zero) return;
            _src = HwndSource.FromHwnd(handle);
            if (_src == null) return;
            _src.AddHook(Hook);
            AddClipboardFormatListener(handle);
        }

        private IntPtr Hook(IntPtr hwnd, int msg, IntPtr wp, IntPtr lp, ref bool handled)
        {
            // 알림 안에서 클립보드를 열지 않는다 — 복사한 프로그램이 아직 쥐고 있을 수 있다
            if (msg == WM_CLIPBOARDUPDATE) _src.Dispatcher.BeginInvoke(new Action(Read));
            return IntPtr.Zero;
        }

        private void Read()
        {
            if (_src == null || GetClipboardSequenceNumber() == _ownSeq) return;
            string text = null;
            byte[] png = null;
            if (!Try(() =>
            {
                if (Clipboard.ContainsText()) text = Clipboard.GetText();
                else if (Clipboard.ContainsImage()) png = Png(Clipboard.GetImage());
            })) return;
            if (!string.IsNullOrEmpty(text)) TextCopied?.Invoke(text);
            else if (png != null) ImageCopied?.Invoke(png);
        }

        public void SetText(string text)
        {
            if (Try(() => Clipboard.SetText(text))) _ownSeq = GetClipboardSequenceNumber();
        }

        public void SetImage(byte[] png)
        {
            BitmapFrame img;
            try
            {
                using (var ms = new MemoryStream(png))
                    img = BitmapFrame.Create(ms, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
            }
            catch (Exception ex) { Log.Write("클립보드 그림을 풀지 못함 " + ex.Message); return; }
            if (Try(() => Clipboard.SetImage(img))) _ownSeq = GetClipboardSequenceNumber();
        }

        private static byte[] Png(BitmapSource img)
        {
            if (img == null) return null;
            var enc = new PngBitmapEncoder();
            enc.Frames.Add(BitmapFrame.Create(img));
            using (var ms = new MemoryStream())
            {
                enc.Save(ms);
                return ms.ToArray();
            }
        }

        // 다른 프로그램이 클립보드를 쥐고 있으면 잠깐씩 다시, 그래도 안 되면 이번 것은 건너뛴다.
        private static bool Try(Action work)
        {
            for (int i = 0; ; i++)
            {
                try { work(); return true; }
                catch (Exception ex)
                {
                    if (i == 4) { Log.Write("클립보드가 바빠 건너뜀 " + ex.Message); return false; }
                    Thread.Sleep(30);
                }
            }
        }

        public void Dispose()
        {
            if (_src == null) return;
            RemoveClipboardFormatListener(_src.Handle);
            _src.RemoveHook(Hook);
            _src = null;
        }
    }
}
