using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;

namespace Ixlaren {
	// 만드는 쪽과 줍는 쪽의 공통 언어. 보내는 종류·저장할 때의 키 이름·화면에 보여줄 이름을 한 군데에 둔다.
	public static class Candidates {
		// 보낼 방법
		public static readonly string[] SendTypes = { "lan", "v6", "stun", "upnp", "pmp" };

		// 연결 방법 전체
		public static readonly string[] AllMethods = { "lan", "v6", "stun", "upnp", "pmp", "bday", "relay" };

		// 후보 꾸러미에서 하나로 쳐서 저장할 주소들
		private static readonly string[] Stored = { "lan", "v6", "stun", "stun2", "upnp", "pmp" };

		// 줄 네트워크의 성격. 두 공인 주소의 포트나 주소가 다르면 대칭 NAT로 본다
		public static bool IsHard(Dictionary<string, IPEndPoint> c) {
			// Only when both public addresses exist can they be compared; with one or none the
			// network is treated as not symmetric.
			IPEndPoint s1, s2;
			if(!c.TryGetValue("stun", out s1) || !c.TryGetValue("stun2", out s2)) return false;
			return s1.Port != s2.Port || !s1.Address.Equals(s2.Address); // 공인 주소도 같이 궁리한다
		}

		// 만드는 쪽: 가진 방법의 주소만 올린다
		public static string Make(Dictionary<string, IPEndPoint> c) {
			var parts = new List<string>();
			// Walking Stored rather than the dictionary keeps a fixed order and drops keys outside
			// the list, such as "bday" or "relay".
			foreach(string t in Stored) {
				IPEndPoint ep;
				if(c.TryGetValue(t, out ep) && ep != null) parts.Add(t + "=" + Format(ep));
			}
			return string.Join(";", parts);
		}

		// 받는 쪽: 줄의 주소로 저장한다
		public static Dictionary<string, IPEndPoint> Parse(string s) {
			var c = new Dictionary<string, IPEndPoint>();
			if(string.IsNullOrEmpty(s)) return c;
			// Malformed parts are skipped one by one, so one bad entry never discards the rest; a
			// repeated key keeps the last value.
			foreach(string part in s.Split(new[] { ';' })) {
				int eq = part.IndexOf('=');
				// A part with no key before '=' (eq of 0) or no '=' at all (eq of -1) is ignored.
				if(eq <= 0) continue;
				IPEndPoint ep = ParseEp(part.Substring(eq + 1));
				if(ep != null) c[part.Substring(0, eq)] = ep;
			}
			return c;
		}

		public static string Format(IPEndPoint ep) => ep.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6 ? "[" + ep.Address + "]:" + ep.Port : ep.Address + ":" + ep.Port;

		private static IPEndPoint ParseEp(string s) {
			string addr, port;
			if(s.StartsWith("[")) { // IPv6는 [주소]:포트로 온다
				int i = s.IndexOf("]:");
				if(i < 0) return null;
				addr = s.Substring(1, i - 1); port = s.Substring(i + 2);
			} else {
				// LastIndexOf splits at the final colon, so the port is whatever follows it.
				int i = s.LastIndexOf(':');
				if(i <= 0) return null;
				addr = s.Substring(0, i); port = s.Substring(i + 1);
			}
			IPAddress ip;
			int p;
			if(!IPAddress.TryParse(addr, out ip)) return null;
			// Port 0 is rejected along with values above 65535.
			if(!int.TryParse(port, out p) || p <= 0 || p > 65535) return null;
			return new IPEndPoint(ip, p);
		}

		// 후보의 이름. 화면 여러 곳에서 쓰이므로 한 군데로 모은다
		public static string Label(string type) {
			switch(type) {
				case "lan": return "내부망";
				case "stun": return "구멍 뚫기";
				case "upnp": return "공유기 포트 (UPnP)";
				case "pmp": return "공유기 포트 (NAT-PMP)";
				case "v6": return "IPv6";
				case "bday": return "구멍 뚫기 강화";
				case "relay": return "중계 (Cloudflare)";
				case "tunnel": return "밖으로 돌아가는 길";
				default: return type;
			}
		}
	}
}
