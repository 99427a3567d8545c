using System;
using System.Collections.Generic;

namespace Ixlaren
{
    // H.264 바이트열을 다룬다. IDR 조각인지, 따라다닐 SPS/PPS가 있는지를 읽는다.
    static class Nal {
        // Annex B 조각마다 "이 조각이 무슨 NAL인가" 하나씩 돌려준다. 4바이트 시작 코드
        // 00 00 00 01도 세 바이트가 맞아서 같이 잡히고, 안의 두 바이트 0은 건너뛴다.
        static IEnumerable<int> Types(byte[] d) {
            // Stops three bytes before the end so the type byte after a start code always exists.
            for (int i = 0; i + 3 < d.Length; i++) {
                // The low five bits are the NAL type: 5 is an IDR slice, 7 is an SPS.
                if (d[i] == 0 && d[i + 1] == 0 && d[i + 2] == 1) { yield return d[i + 3] & 0x1F; i += 3; }
            }
        }
        public static bool HasIdr(byte[] d) { foreach (int t in Types(d)) if (t == 5) return true; return false; }
        public static bool HasSps(byte[] d) { foreach (int t in Types(d)) if (t == 7) return true; return false; }
        public static byte[] Join(byte[] a, byte[] b) {
            var r = new byte[a.Length + b.Length];
            Buffer.BlockCopy(a, 0, r, 0, a.Length);
            Buffer.BlockCopy(b, 0, r, a.Length, b.Length);
            return r;
        }
    }
}
