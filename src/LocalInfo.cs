/*
 * The constructor only opens the UDP sockets, and GatherAsync does the rest. It first adds local
 * addresses, then runs two STUN queries, router port mapping and a server check at the same time.
 * From their results it fills Cands, Public, NatEasy and ServerOk. Dispose releases any port
 * mapping before closing the sockets.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace Ixlaren
{
    /// <summary>
    /// 이 PC에서 받을 수 있는 길을 모은다: UDP 소켓(IPv4·IPv6), 내부망 주소, STUN 두 곳이 본 공인 주소,
    /// 공유기 포트(UPnP, 안 되면 NAT-PMP), 서버가 닿는지. Session 은 여기 소켓으로 듣고 보낸다.
    /// </summary>
    public sealed class LocalInfo : IDisposable
    {
        // IXLAREN_SERVER 가 있으면 그 호스트의 포트+1, +2
        private static readonly string Stun1Host = Server.Setting != null ? Server.Setting.DnsSafeHost : "stun.l.google.com";
        /// <summary>
        /// When a server is configured, both STUN queries go to that host, on its port plus one and
        /// plus two.
        /// </summary>
        private static readonly int Stun1Port = Server.Setting != null ? Server.Setting.Port + 1 : 19302;
        private static readonly string Stun2Host = Server.Setting != null ? Server.Setting.DnsSafeHost : "stun.cloudflare.com";
        private static readonly int Stun2Port = Server.Setting != null ? Server.Setting.Port + 2 : 3478;

        public P2PSocket V4 { get; private set; }
        public P2PSocket V6 { get; private set; }
        public Dictionary<string, IPEndPoint> Cands { get; private set; }
        public IPEndPoint Public { get; private set; }
        public bool? NatEasy { get; private set; }
        public bool PortOk { get; private set; }
        public string PortText { get; private set; }
        public bool ServerOk { get; private set; }

        private Upnp _upnp;
        private NatPmp _pmp;

        // 소켓만 연다. 후보는 GatherAsync 가 채운다
        public LocalInfo()
        {
            Cands = new Dictionary<string, IPEndPoint>();
            PortText = "확인 안 함";
            V4 = new P2PSocket(false);
            // V6 stays null when an IPv6 socket cannot be opened, and every later use checks for
            // that.
            try { V6 = new P2PSocket(true); } catch { V6 = null; }
        }

        // 상대에게 보낼 후보 글. 끝의 tun=1 은 '밖으로 돌아가는 길'을 쓸 줄 안다는 표시
        public string CandsText
        {
            get { return Candidates.Make(Cands) + ";tun=1"; }
        }

        public static async Task<LocalInfo> GatherAsync()
        {
            var me = new LocalInfo();
            IPAddress ip;
            string lan = Upnp.LocalIpToward("8.8.8.8");
            // The lan candidate is the local IPv4 address used toward a public address, paired
            // with V4's port.
            if (lan != null && IPAddress.TryParse(lan, out ip)) me.Cands["lan"] = new IPEndPoint(ip, me.V4.LocalPort);
            string v6 = me.V6 != null ? Upnp.LocalIpToward("2001:4860:4860::8888") : null;
            // Link-local and site-local IPv6 addresses are left out, since they only work inside
            // the local network.
            if (v6 != null && IPAddress.TryParse(v6, out ip) && !ip.IsIPv6LinkLocal && !ip.IsIPv6SiteLocal)
                me.Cands["v6"] = new IPEndPoint(ip, me.V6.LocalPort);

            var stun1 = me.V4.StunAsync(Stun1Host, Stun1Port);
            var stun2 = me.V4.StunAsync(Stun2Host, Stun2Port);
            var port = me.OpenPortAsync();
            var server = Server.PeerAsync("");   // 서버가 닿는지: 빈 번호를 물어 답이 오면
            // All four tasks run together, so gathering takes as long as the slowest of them.
            await Task.WhenAll(stun1, stun2, port, server);
            me.ServerOk = server.Result != null;

            if (stun1.Result != null) me.Cands["stun"] = stun1.Result;
            if (stun2.Result != null) me.Cands["stun2"] = stun2.Result;
            // Public prefers the first STUN answer and falls back to the second.
            me.Public = stun1.Result ?? stun2.Result;
            // NatEasy is judged only when both STUN servers answered; otherwise it stays null.
            if (stun1.Result != null && stun2.Result != null) me.NatEasy = !Candidates.IsHard(me.Cands);
            Log.Write("준비: 후보 " + me.CandsText + " 포트 " + me.PortText);
            return me;
        }

        // 공유기에 포트를 열어 달라고 한다. UPnP 가 안 되면 NAT-PMP
        private async Task OpenPortAsync()
        {
            _upnp = new Upnp();
            // UPnP is tried first, and a working mapping returns before NAT-PMP is tried.
            IPEndPoint ep = await _upnp.OpenAsync(V4.LocalPort);
            if (ep != null)
            {
                Cands["upnp"] = ep;
                PortOk = true;
                PortText = "열림 · UPnP" + (string.IsNullOrEmpty(_upnp.RouterName) ? "" : " (" + _upnp.RouterName + ")");
                return;
            }
            _pmp = new NatPmp();
            ep = await _pmp.OpenAsync(V4.LocalPort);
            if (ep != null)
            {
                Cands["pmp"] = ep;
                PortOk = true;
                PortText = "열림 · NAT-PMP";
                return;
            }
            // When both fail, NAT-PMP's error is shown if it has one, otherwise UPnP's.
            PortText = "열지 못함 (" + (_pmp.Error ?? _upnp.Error) + ")";
        }

        public void Dispose()
        {
            // Port mappings are closed before the sockets; either helper is null when
            // OpenPortAsync never got to create it.
            if (_upnp != null) _upnp.Close();
            if (_pmp != null) _pmp.Close();
            V4.Dispose();
            if (V6 != null) V6.Dispose();
        }
    }
}
