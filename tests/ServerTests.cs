using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Ixlaren.Stubs;
using Xunit;

namespace Ixlaren.Tests
{
    // 어느 테스트보다 먼저 서버 대역을 127.0.0.1 의 빈 포트에 띄우고 IXLAREN_SERVER 를 건다.
    // 설정을 한 번만 읽는 Server · Hub · Relay · Account · LocalInfo 가 모두 이리로 온다 (relay.example 로 새지 않는다).
    static class StandInSetup
    {
        public static StandIn Stub;

        [ModuleInitializer]
        internal static void Start()
        {
            // Binding to port 0 finds a free port, which is released and handed to StandIn. If
            // another process takes it first, the attempt is retried. After 20 failed retries, the
            // next failure propagates.
            for (int i = 0; Stub == null; i++)
            {
                var l = new TcpListener(IPAddress.Loopback, 0);
                l.Start();
                int port = ((IPEndPoint)l.LocalEndpoint).Port;
                l.Stop();
                try { Stub = new StandIn(port, null); }
                catch (Exception) when (i < 20) { }
            }
            // The variable is set only once Stub exists, before any test reads the setting.
            Environment.SetEnvironmentVariable("IXLAREN_SERVER", Stub.Url);
        }
    }

    public class ServerTests
    {
        [Fact]
        public async Task CodesRegisterPassMessagesThroughMailboxAndHubAndShowPresence()
        {
            string a = await Server.RegisterAsync(null, "key-a", "lan=10.0.0.1:5000;tun=1", false);
            string b = await Server.RegisterAsync(null, "key-b", "lan=10.0.0.2:6000;tun=1", false);
            Assert.Matches("^[0-9]{6}$", a);
            Assert.NotEqual(a, b);
            Assert.Equal(a, await Server.RegisterAsync(a, "key-a", "lan=10.0.0.1:5001;tun=1", false));
            // A code registered with a different key is not reused, and a new code comes back.
            Assert.NotEqual(a, await Server.RegisterAsync(a, "key-c", "", false));
            Assert.Equal("lan=10.0.0.1:5001;tun=1", await Server.PeerAsync(a));
            // An unknown code gives an empty candidate string, and SendExAsync to it returns null.
            Assert.Equal("", await Server.PeerAsync("1234567"));
            Assert.Null(await Server.SendExAsync("1234567", "connect|x|y"));

            var stateB = new BlockingCollection<bool>();
            var msgB = new BlockingCollection<KeyValuePair<long, string>>();
            var liveA = new BlockingCollection<IEnumerable<string>>();
            var presA = new BlockingCollection<string>();
            using (var hubA = new Hub(a, "key-a"))
            {
                using (var hubB = new Hub(b, "key-b"))
                {
                    hubB.StateChanged += stateB.Add;
                    hubB.MessageReceived += (id, body) => msgB.Add(new KeyValuePair<long, string>(id, body));
                    hubB.Start();
                    bool on;
                    // Waits until hubB reports connected, so the live list below can include b.
                    Assert.True(stateB.TryTake(out on, 10000) && on && hubB.Connected);

                    hubA.LiveList += liveA.Add;
                    hubA.PresenceChanged += (code, up) => presA.Add(code + (up ? " on" : " off"));
                    // The unknown code is watched too, but only b is live.
                    hubA.Watch(new[] { b, "1234567" });
                    hubA.Start();
                    IEnumerable<string> live;
                    Assert.True(liveA.TryTake(out live, 10000));
                    Assert.Equal(new[] { b }, live);

                    string body = "connect|" + a + "|lan=10.0.0.1:5001;tun=1";
                    var sent = await Server.SendExAsync(b, body);
                    Assert.True(sent.Live);
                    // A message to a connected hub is Live, with an Age of 0 to 60.
                    Assert.InRange(sent.Age, 0, 60);
                    KeyValuePair<long, string> got;
                    Assert.True(msgB.TryTake(out got, 10000));
                    Assert.Equal(body, got.Value);
                    // The message stays in the mailbox. Asking after its key returns nothing, so
                    // the key works as a cursor.
                    Assert.Equal(new[] { got }, await Server.RecvAsync(b, 0));
                    Assert.Empty(await Server.RecvAsync(b, got.Key));

                    // Both registered codes are online. The unknown code is left out of both
                    // results.
                    var online = await Server.OnlineAsync(new List<string> { a, b, "1234567" });
                    Assert.Equal(new[] { a, b }.OrderBy(x => x), online.Item1.Keys.OrderBy(x => x));
                    Assert.Equal(new[] { a, b }.OrderBy(x => x), online.Item2.OrderBy(x => x));
                }
                string off;
                // Disposing hubB must raise an "off" presence event for b at hubA.
                Assert.True(presA.TryTake(out off, 10000));
                Assert.Equal(b + " off", off);
            }

            await Server.ByeAsync(b, "key-b");
            var gone = await Server.SendExAsync(b, "connect|" + a + "|");
            // After Bye, b is no longer live, and its Age reads at least 660.
            Assert.False(gone.Live);
            Assert.True(gone.Age >= 660);
        }

        [Fact]
        public void PairWithNoDirectPathConnectsThroughTheServerRelay()
        {
            // Without lan candidates there is no direct path, so both sides must end up on the
            // server relay.
            using (var p = new Pair(lan: false))
            {
                p.Connect();
                Assert.True(p.A.ViaServerRelay && p.B.ViaServerRelay);
                Assert.Equal("relay", p.A.Method);
                Assert.True(p.Handshake("4821", "4821"));
                p.A.Send("KEYS 중계로 감");
                Assert.Equal("KEYS 중계로 감", Pair.Take(p.TextB, "KEYS "));
            }
        }

        [Fact]
        public async Task AccountCreateLoginPcsChangeDeleteAndLockout()
        {
            var made = await Account.CreateAsync(" Tester01 ", "pass-1234");
            Assert.Null(made.Item2);
            // The id is trimmed and case-insensitive: " Tester01 " makes "tester01" taken.
            Assert.Equal(Account.Explain("taken", 0), (await Account.CreateAsync("tester01", "other-pass")).Item2);
            Assert.Equal(Account.Explain("badid", 0), (await Account.CreateAsync("a!", "other-pass")).Item2);
            Assert.Equal(Account.Explain("wrong", 0), (await Account.LoginAsync("tester01", "pass-9999")).Item2);
            Assert.Null(await made.Item1.AddPcAsync("123456", "사무실"));

            var acct = (await Account.LoginAsync("tester01", "pass-1234")).Item1;
            Assert.Equal(made.Item1.Uid, acct.Uid);
            Assert.Equal(made.Item1.Verifier, acct.Verifier);
            Assert.Equal("123456 사무실", string.Join(",", acct.Pcs.Select(pc => pc.Code + " " + pc.Name)));
            Assert.Equal("ok", await acct.RelayOkAsync("123456-654321"));
            Assert.Null(await acct.RemovePcAsync("123456"));
            Assert.Empty(acct.Pcs);

            Assert.Null(await acct.ChangeAsync("tester02", "pass-5678"));
            Assert.Equal(Account.Explain("wrong", 0), (await Account.LoginAsync("tester01", "pass-1234")).Item2);
            var moved = (await Account.LoginAsync("tester02", "pass-5678")).Item1;
            Assert.Equal(made.Item1.Verifier, moved.Verifier);
            Assert.Null(await moved.DeleteAsync());
            Assert.Equal(Account.Explain("wrong", 0), (await Account.LoginAsync("tester02", "pass-5678")).Item2);

            Assert.Null((await Account.CreateAsync("locker", "right-pass")).Item2);
            // Four wrong logins return "wrong". The fifth locks the account, and after that even
            // the right password is refused.
            for (int i = 1; i < 5; i++)
                Assert.Equal(Account.Explain("wrong", 0), (await Account.LoginAsync("locker", "bad-pass")).Item2);
            Assert.StartsWith("암호가 여러 번 틀려 잠겼습니다. ", (await Account.LoginAsync("locker", "bad-pass")).Item2);
            Assert.StartsWith("암호가 여러 번 틀려 잠겼습니다. ", (await Account.LoginAsync("locker", "right-pass")).Item2);
        }

        [Fact]
        public async Task StunOnBothPortsGivesTheMappedLoopbackAddress()
        {
            using (var s = new P2PSocket(false))
            {
                var me = new IPEndPoint(IPAddress.Loopback, s.LocalPort);
                // Both server ports after the base port must report this socket's own loopback
                // endpoint.
                Assert.Equal(me, await s.StunAsync(Server.Setting.DnsSafeHost, Server.Setting.Port + 1));
                Assert.Equal(me, await s.StunAsync(Server.Setting.DnsSafeHost, Server.Setting.Port + 2));
            }
        }
    }
}
