using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Interop;

namespace Ixlaren
{
    /// <summary>
    /// Guarantees one process per executable path in the current session.
    ///
    /// A named mutex keyed to the full executable path is the authoritative
    /// claim. The handle stays with the surviving process, so a second copy
    /// can exit at once and ask the first one to show its window.
    /// </summary>
    internal static class SingleInstance
    {
        private static Mutex _mutex;
        private static string _key;

        // Second process -> first: raise the window that is already there.
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern uint RegisterWindowMessage(string s);

        [DllImport("user32.dll")]
        private static extern bool PostMessage(IntPtr h, uint m, IntPtr w, IntPtr l);

        // UAC UIPI filtering would otherwise drop this message.
        [DllImport("user32.dll")]
        private static extern bool ChangeWindowMessageFilterEx(IntPtr h, uint m, uint action, IntPtr info);

        /// <summary>The full mutex key.</summary>
        public static string KeyName { get { return Key; } }

        private static string Key
        {
            get
            {
                if (_key != null) return _key;
                // Case-folded: Windows paths are case-insensitive, and C:\Ixlaren\
                // Ixlaren.exe must not differ from c:\ixlaren\ixlaren.exe.
                string path = Process.GetCurrentProcess().MainModule.FileName.ToLowerInvariant();
                using (SHA256 sha = SHA256.Create())
                {
                    byte[] digest = sha.ComputeHash(Encoding.UTF8.GetBytes(path));
                    // The first 8 bytes of the SHA-256 digest give 16 uppercase hex digits, so the
                    // name is always "Ixlaren_" plus 16 characters and holds no backslash from the
                    // path.
                    _key = "Ixlaren_" + BitConverter.ToString(digest, 0, 8).Replace("-", "");
                }
                return _key;
            }
        }

        /// <summary>
        /// Both processes register the same string and so get the same message id without sharing
        /// any state.
        /// </summary>
        private static uint Msg { get { return RegisterWindowMessage(Key + "_Show"); } }

        /// <summary>Returns true if this process owns the instance, false if it is a duplicate.
        /// With wait set, retries for up to 15 s while an old copy exits.</summary>
        public static bool Claim(bool wait)
        {
            // 60 attempts with 250 ms sleeps give the 15 s window. Without wait there is one
            // attempt and no sleep.
            int attempts = wait ? 60 : 1;
            for (int i = 0; i < attempts; i++)
            {
                bool created = false;
                try
                {
                    // "Local\\" limits the name to this session. Ownership is requested at
                    // creation, and created is true only when this call made the mutex and so owns
                    // it.
                    Mutex candidate = new Mutex(true, "Local\\" + Key, out created);
                    if (created) { _mutex = candidate; return true; }
                    // A handle that is not the owner is closed at once, so a failed attempt holds
                    // nothing and the name disappears when the real owner exits.
                    candidate.Dispose();
                }
                catch (UnauthorizedAccessException)
                {
                    // Created by an owner whose mutex this token cannot open.
                }
                catch (AbandonedMutexException)
                {
                }

                if (i + 1 < attempts) Thread.Sleep(250);
            }

            // Ask the live copy to show itself, then defer to it.
            PostMessage(HWND_BROADCAST, Msg, IntPtr.Zero, IntPtr.Zero);
            return false;
        }

        /// <summary>Raise this process's own window when another launch asks.</summary>
        public static void Listen(Window w, Action show)
        {
            // Only the process that owns the mutex listens for the show request.
            if (_mutex == null) return;

            // The handle is zero until the window has a source. FromHwnd then returns null and no
            // hook is added.
            IntPtr h = new WindowInteropHelper(w).Handle;
            uint msg = Msg;
            try { ChangeWindowMessageFilterEx(h, msg, MSGFLT_ALLOW, IntPtr.Zero); }
            catch { }

            HwndSource src = HwndSource.FromHwnd(h);
            if (src == null) return;
            src.AddHook((IntPtr hwnd, int m, IntPtr wp, IntPtr lp, ref bool handled) =>
            {
                if (m == (int)msg) { show(); handled = true; }
                return IntPtr.Zero;
            });
        }

        /// <summary>Give up the instance claim.</summary>
        public static void Release()
        {
            try
            {
                if (_mutex != null)
                {
                    // ReleaseMutex throws unless called on the thread that created the mutex. Any
                    // such failure is swallowed, and the claim then stays set.
                    _mutex.ReleaseMutex();
                    _mutex.Dispose();
                    _mutex = null;
                }
            }
            catch { }
        }

        private static readonly IntPtr HWND_BROADCAST = (IntPtr)0xffff;
        private const uint MSGFLT_ALLOW = 1;
    }
}
