/*
 * Static helpers for the app's identity and its environment. They cover display strings, a short
 * version from the assembly, install detection, opening URLs, local IPv4 addresses with virtual
 * adapters last, and word joiners that stop line breaks inside words. The members are independent
 * of each other and hold no state.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.IO;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Reflection;

namespace Ixlaren
{
    public static class AppInfo
    {
        // 보이는 이름은 '리모'다.
        public const string Title = "리모";
        public const string CopyrightLine = "© 2026 alvaro. All rights reserved.";
        public const string CopyrightNote = "무료로 사용할 수 있습니다. 저작권자의 허락 없이 수정 · 재배포 · 판매할 수 없습니다.";

        // 홈페이지.
        public const string Homepage = "dratetia.pages.dev";
        public const string HomepageUrl = "https://dratetia.pages.dev";

        public static void OpenHomepage() { OpenUrl(HomepageUrl); }

        // 설치해 둔 판인지. 인스톨러가 실행 파일 곁에 unins000.exe를 남긴다.
        // 내장 판은 설치판으로 치지 않는다.
        public static bool IsInstalled
        {
            get
            {
                // Any exception, such as a bad path, counts as not installed.
                try
                {
                    if (DataStore.Embedded) return false;
                    return File.Exists(Path.Combine(Path.GetDirectoryName(Payload.ExePath), "unins000.exe"));
                }
                catch { return false; }
            }
        }

        // http(s) 주소를 기본 브라우저로 연다.
        public static void OpenUrl(string url)
        {
            // Launches through explorer.exe first, then falls back to starting the URL directly.
            // If both fail, the failure is ignored.
            try { Process.Start("explorer.exe", url); }
            catch { try { Process.Start(url); } catch { } }
        }

        public static string Version
        {
            // 어셈블리 버전의 앞 세 자리.
            get
            {
                Version v = Assembly.GetExecutingAssembly().GetName().Version;
                return string.Format("{0}.{1}.{2}", v.Major, v.Minor, v.Build);
            }
        }

        // 켜진 어댑터의 IPv4 주소. 버추얼머신 같은 가상 어댑터 주소는 맨 뒤로.
        public static List<string> LocalIPv4()
        {
            // Adapters that are not up, and loopback adapters, are skipped. The virtual test is a
            // case-insensitive substring match on description and name together. Link-local
            // 169.254.x and 127.x addresses and all IPv6 addresses are left out. If enumeration
            // throws, whatever was collected so far is still returned, with real addresses first.
            var real = new List<string>(); var virtualAddrs = new List<string>();
            try
            {
                foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (nic.OperationalStatus != OperationalStatus.Up
                        || nic.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
                    string nm = (nic.Description + " " + nic.Name).ToLowerInvariant();
                    bool virt = nm.Contains("virtual") || nm.Contains("vmware") || nm.Contains("hyper-v")
                        || nm.Contains("vethernet") || nm.Contains("virtualbox") || nm.Contains("loopback")
                        || nm.Contains("bluetooth") || nm.Contains("vpn") || nm.Contains("tap");
                    foreach (var ua in nic.GetIPProperties().UnicastAddresses)
                    {
                        if (ua.Address.AddressFamily != AddressFamily.InterNetwork) continue;
                        string s = ua.Address.ToString();
                        if (s.StartsWith("169.254.") || s.StartsWith("127.")) continue;
                        (virt ? virtualAddrs : real).Add(s);
                    }
                }
            }
            catch { }
            real.AddRange(virtualAddrs);
            return real;
        }

        // 공백이 아닌 글자 사이마다 단어 잇기 문자(U+2060)를 넣어 낱말 안에서 줄이 나뉘지 않게 한다.
        public static string KeepWords(string s)
        {
            // Null or empty input comes back unchanged. "ab c" becomes "a", U+2060, "b c", because
            // no joiner is added next to whitespace. The capacity is doubled because at most one
            // joiner follows each character.
            if (string.IsNullOrEmpty(s)) return s;
            var sb = new System.Text.StringBuilder(s.Length * 2);
            for (int i = 0; i < s.Length; i++)
            {
                sb.Append(s[i]);
                if (i < s.Length - 1
                    && !char.IsWhiteSpace(s[i])
                    && !char.IsWhiteSpace(s[i + 1]))
                    sb.Append('\u2060');
            }
            return sb.ToString();
        }
    }
}
