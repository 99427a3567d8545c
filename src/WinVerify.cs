/*
 * Confirms that the person at this PC is its user, first with Windows Hello run through a
 * PowerShell child process, then with the Windows credential prompt checked by LogonUser.
 * VerifyAsync returns null on success and a message otherwise. The password prompt appears only
 * when Hello is unavailable, errors out or prints nothing; cancel and other Hello results end
 * verification there.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;

namespace Ixlaren
{
    // 이 PC 사용자가 맞는지 확인(원격에서 멋대로 설정을 바꾸지 못하게).
    // Windows Hello가 안 되면(비대화형 등) Windows 암호 창으로 확인함.

    static class WinVerify
    {
        // 1순위: Windows Hello. UserConsentVerifier는 비대화형 세션(서비스)이면
        // 쓸 수 없음 — 그때만 암호 창으로 감. WinRT 비동기 호출은 PowerShell로 부름.
        public static async Task<string> VerifyAsync(IntPtr owner, string reason)
        {
            // Hello blocks on a child process, so it runs on the thread pool.
            string how = await Task.Run(() => Hello(reason));
            if (how == "Verified") return null;                    // 확인됨
            if (how == "Canceled") return "확인을 취소했습니다.";
            // Any other Hello result is reported as failure without offering the password prompt.
            if (how != null && how != "NA" && how != "Error")
                return "Windows Hello 확인이 되지 않았습니다 (" + how + ").";
            // Runs synchronously on the context the await resumed on; the prompt is modal to
            // owner.
            return Password(owner, reason);                        // 비대화형 등: 암호 창
        }

        // 켜지지 않음/응답 없음은 "NA".
        static string Hello(string reason)
        {
            try
            {
                // Loads the WinRT projection, finds the one-argument AsTask overload to wait on
                // IAsyncOperation, prints NA when verification is not available, otherwise prints
                // the verification result. The reason comes from an environment variable, not the
                // script text, so its quotes cannot change the script.
                string ps = "Add-Type -AssemblyName System.Runtime.WindowsRuntime;"
                    + "$null=[Windows.Security.Credentials.UI.UserConsentVerifier,"
                    + "Windows.Security.Credentials.UI,ContentType=WindowsRuntime];"
                    + "$m=([System.WindowsRuntimeSystemExtensions].GetMethods()|?{"
                    + "$_.Name -eq 'AsTask' -and $_.GetParameters().Count -eq 1 -and "
                    + "$_.GetParameters()[0].ParameterType.Name -eq 'IAsyncOperation`1'})[0];"
                    + "function W($o,$t){$k=$m.MakeGenericMethod($t).Invoke($null,@($o));$k.Wait();$k.Result};"
                    + "$a=W ([Windows.Security.Credentials.UI.UserConsentVerifier]::CheckAvailabilityAsync()) "
                    + "([Windows.Security.Credentials.UI.UserConsentVerifierAvailability]);"
                    + "if(\"$a\" -ne 'Available'){'NA';exit};"
                    + "$r=W ([Windows.Security.Credentials.UI.UserConsentVerifier]::RequestVerificationAsync([string]$env:VERIFY_REASON)) "
                    + "([Windows.Security.Credentials.UI.UserConsentVerificationResult]);"
                    + "\"$r\"";
                // -EncodedCommand takes base64 of UTF-16LE text, hence Encoding.Unicode.
                ProcessStartInfo psi = new ProcessStartInfo("powershell.exe",
                    "-NoProfile -NonInteractive -ExecutionPolicy Bypass -EncodedCommand "
                    + Convert.ToBase64String(Encoding.Unicode.GetBytes(ps)));
                psi.UseShellExecute = false; psi.CreateNoWindow = true;
                psi.RedirectStandardOutput = true;
                psi.StandardOutputEncoding = Encoding.UTF8;
                psi.EnvironmentVariables["VERIFY_REASON"] = reason ?? "";
                using (Process p = Process.Start(psi))
                {
                    // Reading all output before waiting keeps a full stdout pipe from blocking the
                    // child.
                    string outp = p.StandardOutput.ReadToEnd();
                    p.WaitForExit(120000);
                    outp = (outp ?? "").Trim();
                    // Only the last output line counts, so earlier output is ignored.
                    int nl = outp.LastIndexOf('\n');
                    if (nl >= 0) outp = outp.Substring(nl + 1).Trim();
                    return outp.Length == 0 ? "Error" : outp;
                }
            }
            catch { return "NA"; }
        }

        static string Password(IntPtr owner, string reason)
        {
            CREDUI_INFO info = new CREDUI_INFO();
            info.Size = Marshal.SizeOf(typeof(CREDUI_INFO));
            info.Parent = owner;
            info.Caption = "리모 — Windows 확인";
            info.Message = reason + "\n이 PC의 Windows 로그인 암호를 넣으세요.";
            uint package = 0;
            bool save = false;
            IntPtr outBuf; uint outSize;
            // The flag limits the prompt to the current user's credentials.
            int rc = CredUIPromptForWindowsCredentials(ref info, 0,
                ref package, IntPtr.Zero, 0, out outBuf, out outSize, ref save,
                0x00000200);  // CREDUIWIN_ENUMERATE_CURRENT_USER
            // 1223 is the Win32 cancel code.
            if (rc == 1223) return "확인을 취소했습니다.";
            if (rc != 0) return "Windows 확인 창을 열지 못했습니다 (" + rc + ").";
            try
            {
                StringBuilder user = new StringBuilder(256), domain = new StringBuilder(256), pass = new StringBuilder(256);
                int ul = 256, dl = 256, pl = 256;
                if (!CredUnPackAuthenticationBuffer(0, outBuf, outSize, user, ref ul, domain, ref dl, pass, ref pl))
                    return "Windows 암호로만 확인할 수 있습니다 (PIN은 이 창에서 확인되지 않음).";
                string u = user.ToString(), d = domain.ToString(), pw = pass.ToString();
                int bs = u.IndexOf('\\');
                if (d.Length == 0 && bs > 0) { d = u.Substring(0, bs); u = u.Substring(bs + 1); }
                bool ok;
                IntPtr token;
                // "." means the local machine; a failed interactive logon is retried as a network
                // logon.
                if (LogonUser(u, d.Length > 0 ? d : ".", pw, 2 /*INTERACTIVE*/, 0, out token))
                    ok = true;
                else
                    ok = LogonUser(u, d.Length > 0 ? d : ".", pw, 3 /*NETWORK*/, 0, out token);
                // Only whether the logon succeeded matters, so the token is closed at once.
                if (ok) CloseHandle(token);
                return ok ? null : "Windows 암호가 맞지 않습니다.";
            }
            finally
            {
                // The buffer holds the packed password, so it is zeroed before it is freed.
                if (outBuf != IntPtr.Zero)
                {
                    RtlZeroMemory(outBuf, (UIntPtr)outSize);
                    CoTaskMemFree(outBuf);
                }
            }
        }

        /// <summary>
        /// Sequential Unicode layout matching the Win32 CREDUI_INFO; Size must be set before the
        /// call.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        struct CREDUI_INFO
        {
            public int Size;
            public IntPtr Parent;
            public string Message;
            public string Caption;
            public IntPtr Banner;
        }
        [DllImport("credui.dll", CharSet = CharSet.Unicode)]
        static extern int CredUIPromptForWindowsCredentials(ref CREDUI_INFO info, int authError,
            ref uint package, IntPtr inBuf, uint inSize, out IntPtr outBuf, out uint outSize,
            ref bool save, int flags);
        [DllImport("credui.dll", CharSet = CharSet.Unicode)]
        static extern bool CredUnPackAuthenticationBuffer(int flags, IntPtr buf, uint size,
            StringBuilder user, ref int userLen, StringBuilder domain, ref int domLen,
            StringBuilder pass, ref int passLen);
        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern bool LogonUser(string user, string domain, string pass, int type, int provider, out IntPtr token);
        [DllImport("kernel32.dll")] static extern bool CloseHandle(IntPtr h);
        [DllImport("ole32.dll")] static extern void CoTaskMemFree(IntPtr p);
        [DllImport("kernel32.dll")] static extern void RtlZeroMemory(IntPtr p, UIntPtr n);
    }
}
