/*
 * Asks the router, over UPnP IGD, to forward one external UDP port to this machine and reports the
 * outside endpoint. OpenAsync runs the steps in order: an SSDP multicast search yields a device
 * description URL, and that description is scanned for a WANIPConnection or WANPPPConnection
 * service. Its control URL and type are kept in fields, then AddPortMapping and
 * GetExternalIPAddress are sent through SoapAsync. Close reuses those fields to delete the
 * mapping. OpenAsync does not throw; on failure it leaves a message in Error and returns null.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace Ixlaren
{
    /// <summary>
    /// Asks the home router to open one UDP port from the outside (UPnP IGD). Best effort.
    /// On strict networks the router may refuse or the request may never leave the building.
    /// </summary>
    public sealed class Upnp
    {
        /// <summary>
        /// One client is shared by every instance, so the 4-second timeout covers the description
        /// fetch and each SOAP call.
        /// </summary>
        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(4) };

        /// <summary>
        /// Set by OpenAsync once a matching service is found; SoapAsync posts to it, so no SOAP
        /// call works before then.
        /// </summary>
        private string _controlUrl;
        private string _serviceType;
        /// <summary>
        /// The external port the router accepted; zero means nothing is mapped and Close has
        /// nothing to remove.
        /// </summary>
        private int _mappedPort;

        public string RouterName { get; private set; }
        public string ExternalIp { get; private set; }
        public string Error { get; private set; }

        /// <summary>Tries to forward a port on the outside to localPort. Null when the router said no.</summary>
        public async Task<IPEndPoint> OpenAsync(int localPort)
        {
            try
            {
                string location = await DiscoverAsync();
                if (location == null) { Error = "공유기가 UPnP에 응답하지 않음"; return null; }

                string desc = await Http.GetStringAsync(location);

                var fn = Regex.Match(desc, "<friendlyName>([^<]*)</friendlyName>");
                // Only the first friendlyName is taken; RouterName is an empty string when the
                // description has none.
                RouterName = fn.Success ? fn.Groups[1].Value.Trim() : "";

                // Find the connection service and its control URL.
                foreach (Match svc in Regex.Matches(desc, "<service>(.*?)</service>", RegexOptions.Singleline))
                {
                    // The first service whose type names either connection kind and has a control
                    // URL wins; the loop stops there.
                    string type = Tag(svc.Value, "serviceType");
                    if (type == null) continue;
                    if (!type.Contains("WANIPConnection") && !type.Contains("WANPPPConnection")) continue;
                    string control = Tag(svc.Value, "controlURL");
                    if (control == null) continue;
                    _serviceType = type;
                    _controlUrl = new Uri(new Uri(location), control).ToString();
                    break;
                }
                if (_controlUrl == null) { Error = "공유기가 포트 열기 기능을 알려 주지 않음"; return null; }

                // The mapping must point at the local address this machine uses toward the
                // router's host, not just any of its addresses.
                string lanIp = LocalIpToward(new Uri(location).Host);
                if (lanIp == null) { Error = "공유기 쪽 내 주소를 찾지 못함"; return null; }

                // Try the wanted port first, then a couple of random high ones.
                int[] tries = { localPort, 20000 + new Random().Next(30000), 20000 + new Random().Next(30000) };
                // The two random tries fall in 20000 to 49999; every try maps its external port to
                // the same internal localPort.
                foreach (int ext in tries)
                {
                    // 3600 sec first; some cheap routers only accept permanent rules (0).
                    bool added = await AddAsync(ext, localPort, lanIp, 3600);
                    if (!added) added = await AddAsync(ext, localPort, lanIp, 0);
                    // The first accepted port ends the search and is remembered for Close.
                    if (added) { _mappedPort = ext; break; }
                }
                if (_mappedPort == 0) { Error = "공유기가 포트 열기를 거절함"; return null; }

                string xml = await SoapAsync("GetExternalIPAddress", "");
                ExternalIp = xml != null ? Tag(xml, "NewExternalIPAddress") : null;
                IPAddress ip;
                if (ExternalIp == null || !IPAddress.TryParse(ExternalIp, out ip))
                { Error = "공유기의 바깥 주소를 알 수 없음"; return null; }

                // The external port here may differ from localPort when one of the random tries
                // was the one accepted.
                return new IPEndPoint(ip, _mappedPort);
            }
            catch (Exception ex)
            {
                Error = ex.Message;
                return null;
            }
        }

        /// <summary>Removes our rule again (best effort, quick).</summary>
        public void Close()
        {
            if (_mappedPort == 0 || _controlUrl == null) return;
            try
            {
                string body = "<NewRemoteHost></NewRemoteHost><NewExternalPort>" + _mappedPort + "</NewExternalPort>" +
                              "<NewProtocol>UDP</NewProtocol>";
                // The caller is blocked for at most two seconds; the SOAP result is ignored. The
                // port is cleared either way, so a second Close does nothing.
                Task.Run(() => SoapAsync("DeletePortMapping", body)).Wait(2000);
            }
            catch { }
            _mappedPort = 0;
        }

        private Task<bool> AddAsync(int ext, int inPort, string lanIp, int lease)
        {
            string body = "<NewRemoteHost></NewRemoteHost><NewExternalPort>" + ext + "</NewExternalPort>" +
                          "<NewProtocol>UDP</NewProtocol><NewInternalPort>" + inPort + "</NewInternalPort>" +
                          "<NewInternalClient>" + lanIp + "</NewInternalClient><NewEnabled>1</NewEnabled>" +
                          "<NewPortMappingDescription>Ixlaren</NewPortMappingDescription>" +
                          "<NewLeaseDuration>" + lease + "</NewLeaseDuration>";
            // True only when the router answered with a success status; SoapAsync turns every
            // failure into null, so this task does not fault.
            return SoapAsync("AddPortMapping", body).ContinueWith(t => t.Result != null);
        }

        private async Task<string> SoapAsync(string action, string args)
        {
            // The action name is used as the body element and, below, in the SOAPAction header,
            // and both are qualified by the service type from the description.
            string envelope =
                "<?xml version=\"1.0\"?>" +
                "<s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\" " +
                "s:encodingStyle=\"http://schemas.xmlsoap.org/soap/encoding/\">" +
                "<s:Body><u:" + action + " xmlns:u=\"" + _serviceType + "\">" + args +
                "</u:" + action + "></s:Body></s:Envelope>";
            try
            {
                var req = new HttpRequestMessage(HttpMethod.Post, _controlUrl)
                {
                    Content = new StringContent(envelope, Encoding.UTF8, "text/xml"),
                };
                req.Headers.TryAddWithoutValidation("SOAPAction", "\"" + _serviceType + "#" + action + "\"");
                HttpResponseMessage res = await Http.SendAsync(req);
                // A refusal reported with an error status is treated the same as a network
                // failure: null.
                if (!res.IsSuccessStatusCode) return null;
                return await res.Content.ReadAsStringAsync();
            }
            catch { return null; }
        }

        // ---- UPnP search ---------------------------------------------------

        private static async Task<string> DiscoverAsync()
        {
            // Both IGD device versions and the WANIPConnection service are searched for, since
            // routers answer different targets.
            string[] targets =
            {
                "urn:schemas-upnp-org:device:InternetGatewayDevice:1",
                "urn:schemas-upnp-org:device:InternetGatewayDevice:2",
                "urn:schemas-upnp-org:service:WANIPConnection:1",
            };
            // Bound to an ephemeral port; SSDP replies come back unicast to this socket.
            using (var udp = new UdpClient(new IPEndPoint(IPAddress.Any, 0)))
            {
                var group = new IPEndPoint(IPAddress.Parse("239.255.255.250"), 1900);
                // Each search is sent twice, six datagrams in all, because multicast UDP can be
                // lost.
                for (int round = 0; round < 2; round++)
                {
                    foreach (string st in targets)
                    {
                        string msg = "M-SEARCH * HTTP/1.1\r\nHOST: 239.255.255.250:1900\r\n" +
                                     "MAN: \"ssdp:discover\"\r\nMX: 2\r\nST: " + st + "\r\n\r\n";
                        byte[] bytes = Encoding.ASCII.GetBytes(msg);
                        try { udp.Send(bytes, bytes.Length, group); }
                        catch { }
                    }
                }
                // One three-second window covers all receives; the first reply carrying a LOCATION
                // header is used.
                var until = DateTime.UtcNow.AddSeconds(3);
                while (DateTime.UtcNow < until)
                {
                    Task<UdpReceiveResult> recv = udp.ReceiveAsync();
                    // The wait shrinks each pass to the time left; on timeout the pending receive
                    // is left behind.
                    if (await Task.WhenAny(recv, Task.Delay(until - DateTime.UtcNow)) != recv) break;
                    string text = Encoding.ASCII.GetString(recv.Result.Buffer);
                    // Multiline lets the caret match at any header line, and the header name is
                    // matched in any case.
                    Match m = Regex.Match(text, @"^LOCATION:\s*(\S+)", RegexOptions.Multiline | RegexOptions.IgnoreCase);
                    if (m.Success) return m.Groups[1].Value.Trim();
                }
            }
            return null;
        }

        /// <summary>The address our own machine uses to talk toward a given host (no traffic actually sent).</summary>
        public static string LocalIpToward(string host)
        {
            try
            {
                IPAddress ip;
                if (!IPAddress.TryParse(host, out ip))
                    ip = System.Net.Dns.GetHostAddresses(host)[0];
                using (var s = new Socket(ip.AddressFamily, SocketType.Dgram, ProtocolType.Udp))
                {
                    // Connecting a UDP socket sends nothing; it only makes the system pick the
                    // route and so the local address.
                    s.Connect(ip, 9);
                    return ((IPEndPoint)s.LocalEndPoint).Address.ToString();
                }
            }
            catch { return null; }
        }

        /// <summary>Tiny tag match (avoids pulling a full XML library for two fields).</summary>
        private static string Tag(string xml, string name)
        {
            // Allows an optional namespace prefix on both tags and takes the first match; the
            // value cannot contain a less-than sign, and null means the tag was not found.
            Match m = Regex.Match(xml, "<(?:\\w+:)?" + name + ">([^<]*)</(?:\\w+:)?" + name + ">");
            return m.Success ? m.Groups[1].Value.Trim() : null;
        }
    }
}
