using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace Ixlaren
{
    /// <summary>Wake-on-LAN matic jelölt kiszámítása és magic packet küldése (NEM shell exec).</summary>
    public static class Wol
    {
        public const int Port = 9;

        /// <summary>Saját kliens aktív fizikai NIC-jei → vesszővel elválasztott MAC-ek,
        ///  legjobb esélyesek elöl (Ethernet up, Wi‑Fi, a többi). null, ha nincs
        ///  használható NIC.</summary>
        public static string MyInfo()
        {
            try
            {
                var cand = new List<Tuple<int, string>>();
                foreach (var ni in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (ni.NetworkInterfaceType != NetworkInterfaceType.Ethernet &&
                        ni.NetworkInterfaceType != NetworkInterfaceType.Wireless80211 &&
                        ni.NetworkInterfaceType != NetworkInterfaceType.GigabitEthernet) continue;
                    var nm = (ni.Description + " " + ni.Name).ToLowerInvariant();
                    if (nm.Contains("virtual") || nm.Contains("vmware") || nm.Contains("hyper-v") ||
                        nm.Contains("bluetooth") || nm.Contains("vpn") || nm.Contains("loopback")) continue;
                    var mac = ni.GetPhysicalAddress().GetAddressBytes();
                    // Only 48-bit addresses that are not all zero can be woken.
                    if (mac.Length != 6 || mac.All(b => b == 0)) continue;
                    bool up = ni.OperationalStatus == OperationalStatus.Up;
                    // Lower score sorts first: wired up 0, wired down 1, Wi-Fi up 2, Wi-Fi down 3.
                    int score = (ni.NetworkInterfaceType == NetworkInterfaceType.Wireless80211 ? 2 : 0) + (up ? 0 : 1);
                    // The hyphenated form, such as "0A-1B-2C-3D-4E-5F", is what Parse accepts
                    // back.
                    cand.Add(Tuple.Create(score, string.Join("-", mac.Select(b => b.ToString("X2")))));
                }
                // OrderBy is stable, so ties keep enumeration order. Distinct keeps a MAC's first,
                // best-scored occurrence, and at most four MACs are returned.
                var list = cand.OrderBy(t => t.Item1).Select(t => t.Item2).Distinct().Take(4).ToList();
                return list.Count == 0 ? null : string.Join(",", list);
            }
            catch { return null; }
        }

        public static bool ValidMacs(string s)
        {
            // The cap fits four 17-character MACs plus three commas (71 characters). One bad
            // entry, including an empty one from a trailing comma, rejects the whole string.
            if (string.IsNullOrEmpty(s) || s.Length > 80) return false;
            return s.Split(',').All(m => Parse(m) != null);
        }

        private static byte[] Parse(string mac)
        {
            // Removing separators lets "0A:1B:…", "0A-1B-…" and bare hex all reduce to the 12 hex
            // digits required.
            string h = (mac ?? "").Replace("-", "").Replace(":", "").Trim();
            if (h.Length != 12) return null;
            var b = new byte[6];
            for (int i = 0; i < 6; i++)
                if (!byte.TryParse(h.Substring(i * 2, 2), NumberStyles.HexNumber, null, out b[i])) return null;
            return b;
        }

        private static byte[] Packet(byte[] mac)
        {
            // Six 0xFF bytes followed by the MAC repeated 16 times gives 6 + 16 × 6 = 102 bytes.
            var p = new byte[102];
            for (int i = 0; i < 6; i++) p[i] = 0xFF;
            for (int rep = 0; rep < 16; rep++)
                Buffer.BlockCopy(mac, 0, p, 6 + rep * 6, 6);
            return p;
        }

        /// <summary>Minden MAC-re mindegyik aktív IPv4 interfész subnet-broadcastjára + 255.255.255.255,
        ///  UDP 9 (+ 7). Visszaadja a küldött darabszámot.</summary>
        public static int Send(string macs, string outside)
        {
            int sent = 0;
            var targets = new List<IPEndPoint>();
            // The set merges interfaces that share a broadcast address, so no target is sent
            // twice.
            var bcasts = new HashSet<string> { "255.255.255.255" };
            try
            {
                foreach (var ni in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (ni.OperationalStatus != OperationalStatus.Up) continue;
                    foreach (var ua in ni.GetIPProperties().UnicastAddresses)
                    {
                        if (ua.Address.AddressFamily != AddressFamily.InterNetwork || ua.IPv4Mask == null) continue;
                        var ip = ua.Address.GetAddressBytes();
                        var mk = ua.IPv4Mask.GetAddressBytes();
                        // Loopback and link-local (169.254.x.x) addresses have no useful
                        // broadcast.
                        if (ip[0] == 127 || (ip[0] == 169 && ip[1] == 254)) continue;
                        var bc = new byte[4];
                        for (int i = 0; i < 4; i++) bc[i] = (byte)(ip[i] | ~mk[i]);
                        bcasts.Add(new IPAddress(bc).ToString());
                    }
                }
            }
            catch { }
            foreach (var b in bcasts)
            {
                targets.Add(new IPEndPoint(IPAddress.Parse(b), Port));
                targets.Add(new IPEndPoint(IPAddress.Parse(b), 7));
            }
            // kültéri target: „host” vagy „host:port" (ha a port nem szabványos,
            //  pl. 40009), külön megadható — pl. DDNS + NAT/CGNAT-os otthoni PC ébresztése.
            if (!string.IsNullOrWhiteSpace(outside))
            {
                string raw = outside.Trim();
                int port = Port;
                int c = raw.LastIndexOf(':');
                // "host:40009" splits into host "host" and port 40009. A failed TryParse leaves
                // port at 0, so the else branch restores 9 and the whole string is used as the
                // host.
                if (c > 0 && int.TryParse(raw.Substring(c + 1), out port) && port > 0 && port < 65536) raw = raw.Substring(0, c);
                else port = Port;
                try
                {
                    // Only the first two IPv4 results are used. If resolution fails, the outside
                    // target is dropped and the local sends still happen.
                    foreach (var ip in Dns.GetHostAddresses(raw).Where(x => x.AddressFamily == AddressFamily.InterNetwork).Take(2))
                        targets.Add(new IPEndPoint(ip, port));
                }
                catch { }
            }

            using (var udp = new UdpClient(AddressFamily.InterNetwork))
            {
                // Sending to a broadcast address fails unless broadcasting is enabled on the
                // socket.
                udp.EnableBroadcast = true;
                foreach (var mac in (macs ?? "").Split(','))
                {
                    var b = Parse(mac);
                    if (b == null) continue;
                    var pkt = Packet(b);
                    foreach (var ep in targets)
                    {
                        // duplikálva, ha a NIC elnyeli az egyiket
                        for (int k = 0; k < 2; k++)
                        {
                            // A failed send is skipped without counting. For example, one MAC with
                            // one subnet broadcast gives 2 addresses × 2 ports × 2 copies = 8
                            // sends.
                            try { udp.Send(pkt, pkt.Length, ep); sent++; }
                            catch { }
                        }
                    }
                }
            }
            return sent;
        }
    }
}
