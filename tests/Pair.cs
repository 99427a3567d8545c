using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net;
using System.Threading.Tasks;

namespace Ixlaren.Tests
{
    // 127.0.0.1 위의 두 끝. 보는 쪽(a, 먼저 연결하는 쪽)과 보여지는 쪽(b).
    public sealed class Pair : IDisposable
    {
        public readonly LocalInfo MeA = new LocalInfo(), MeB = new LocalInfo();
        public readonly Session A, B;
        /// <summary>
        /// Both sessions share one room name built from both codes. The same room feeds every
        /// Auth.Proof.
        /// </summary>
        public readonly string Room = Relay.RoomName("111111", "222222");
        public readonly BlockingCollection<string> TextA = new BlockingCollection<string>(), TextB = new BlockingCollection<string>();

        // lan 후보가 없으면 직접 길은 어디로도 이어지지 않는다
        public Pair(bool lan = true)
        {
            if (lan)
            {
                // Each side's lan candidate is loopback on its own V4 port, so the other side
                // reaches it directly.
                MeA.Cands["lan"] = new IPEndPoint(IPAddress.Loopback, MeA.V4.LocalPort);
                MeB.Cands["lan"] = new IPEndPoint(IPAddress.Loopback, MeB.V4.LocalPort);
            }
            // Each session gets a copy of the other side's candidates. The true flag is set only
            // on A, the viewer.
            A = new Session(MeA, "111111", Room, new Dictionary<string, IPEndPoint>(MeB.Cands), true);
            B = new Session(MeB, "222222", Room, new Dictionary<string, IPEndPoint>(MeA.Cands), false);
            A.Received += TextA.Add;
            B.Received += TextB.Add;
        }

        public void Connect()
        {
            var a = A.ConnectAsync(_ => { });
            var b = B.ConnectAsync(_ => { });
            // Both sides must report success within 60 s.
            if (!Task.WaitAll(new Task[] { a, b }, 60000) || !a.Result || !b.Result) throw new Exception("연결 안 됨");
        }

        // MainWindow.Messages 의 HI → AUTH → OK 를 그대로 밟고 양쪽에 암호를 건다. 보는 쪽이 쓴 암호를 돌려준다
        public bool Handshake(string hostPass, string viewerPass)
        {
            string nonce = Auth.NewNonce();
            using (var kxB = new KeyExchange())
            using (var kxA = new KeyExchange())
            {
                B.Send("HI " + nonce + " " + kxB.PublicKey);
                string[] hi = Take(TextA, "HI ").Split(' ');
                string hostPub = hi[2];
                // The viewer's proof binds the host nonce, the host key, the viewer key and the
                // room, so swapping any key makes the host's check fail.
                A.SendPlain("AUTH " + Auth.Proof(viewerPass, hi[1] + "|" + hostPub + "|" + kxA.PublicKey, Room) + " " + kxA.PublicKey);

                string[] auth = Take(TextB, "AUTH ").Split(' ');
                byte[] secretB = kxB.Secret(auth[2]);
                // On a bad key or proof the host stops before SetCrypto, so neither side turns on
                // encryption.
                if (secretB == null || !Auth.Same(auth[1], Auth.Proof(hostPass, nonce + "|" + kxB.PublicKey + "|" + auth[2], Room))) return false;
                // The "ok|" prefix makes the host's proof differ from the viewer's AUTH proof for
                // the same password.
                B.SendPlain("OK " + Auth.Proof(hostPass, "ok|" + nonce + "|" + auth[2], Room));
                // OK goes out plain first. Only then does B switch to encryption, so A can still
                // read OK.
                B.SetCrypto(new Crypto(secretB, nonce));

                string ok = Take(TextA, "OK ").Substring(3);
                byte[] secretA = kxA.Secret(hostPub);
                if (secretA == null || !Auth.Same(ok, Auth.Proof(viewerPass, "ok|" + nonce + "|" + kxA.PublicKey, Room))) return false;
                A.SetCrypto(new Crypto(secretA, nonce));
                return true;
            }
        }

        public static string Take(BlockingCollection<string> q, string prefix)
        {
            string m;
            // Lines without the prefix are discarded. Each wait is 10 s, and silence throws
            // TimeoutException.
            while (q.TryTake(out m, 10000))
                if (m.StartsWith(prefix)) return m;
            throw new TimeoutException(prefix);
        }

        public void Dispose()
        {
            // The sessions are disposed before the LocalInfo sockets they were built on.
            A.Dispose(); B.Dispose();
            MeA.Dispose(); MeB.Dispose();
        }
    }
}
