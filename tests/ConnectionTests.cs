using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace Ixlaren.Tests
{
    public class ConnectionTests
    {
        [Fact]
        public void PairConnectsOnLanHandshakesAndExchangesSealedTextAndBinary()
        {
            using (var p = new Pair())
            {
                p.Connect();
                Assert.Equal("lan", p.A.Method);
                Assert.True(p.Handshake("4821", "4821"));
                Assert.True(p.A.Encrypted && p.B.Encrypted);

                var bin = new BlockingCollection<byte[]>();
                p.B.BinaryReceived += bin.Add;
                p.A.Send("KEYS 안녕");
                // Take skips any other text the session delivers first, so only the KEYS line is
                // compared.
                Assert.Equal("KEYS 안녕", Pair.Take(p.TextB, "KEYS "));

                // A payload of exactly MaxChunk bytes is the largest single send, and it must
                // arrive as one byte[] equal to what was sent.
                var big = new byte[p.A.MaxChunk];
                new Random(3).NextBytes(big);
                big[0] = 30;
                p.A.SendBinary(big, 0, big.Length);
                byte[] got;
                Assert.True(bin.TryTake(out got, 10000));
                Assert.Equal(big, got);
            }
        }

        [Fact]
        public void WrongPasswordProofIsRejected()
        {
            using (var p = new Pair())
            {
                p.Connect();
                // The two passwords differ only by swapped digits. Handshake returns false before
                // B.SetCrypto, so B is left unencrypted.
                Assert.False(p.Handshake("4821", "4812"));
                Assert.False(p.B.Encrypted);
            }
        }

        [Fact]
        public void SealedUnitsOpenInAnyOrderButNotWhenTouched()
        {
            var key = new byte[32];
            var a = new Crypto(key, "nonce1");
            var b = new Crypto(key, "nonce1");
            byte[] one = a.Seal(new byte[] { 1, 2, 3 }, 0, 3);
            byte[] two = a.Seal(new byte[40], 0, 40);
            Assert.Equal(new byte[40], b.Open(two, 0, two.Length));
            Assert.Equal(new byte[] { 1, 2, 3 }, b.Open(one, 0, one.Length));
            Assert.Equal(new byte[] { 1, 2, 3 }, b.Open(one, 0, one.Length));
            // Sealing the same plaintext again must give different bytes.
            Assert.NotEqual(one, a.Seal(new byte[] { 1, 2, 3 }, 0, 3));
            // For plaintexts of 0 to 64 bytes, sealing adds at most 48 bytes.
            for (int n = 0; n <= 64; n++) Assert.True(a.Seal(new byte[n], 0, n).Length - n <= 48);

            // Flipping one bit in the first byte, byte 20 or the last byte must each make Open
            // return null.
            foreach (int i in new[] { 0, 20, two.Length - 1 })
            {
                var bad = (byte[])two.Clone();
                bad[i] ^= 1;
                Assert.Null(b.Open(bad, 0, bad.Length));
            }
            Assert.Null(new Crypto(key, "nonce2").Open(one, 0, one.Length));
            Assert.Null(b.Open(one, 0, 10));
        }

        [Fact]
        public void KeyExchangeAgreesAndRefusesBadKeys()
        {
            using (var x = new KeyExchange())
            using (var y = new KeyExchange())
            {
                // Handshake lines are split on spaces, so a public key containing a space would
                // break the HI and AUTH fields.
                Assert.DoesNotContain(" ", x.PublicKey);
                Assert.Equal(x.Secret(y.PublicKey), y.Secret(x.PublicKey));
                var offCurve = Convert.FromBase64String(y.PublicKey);
                // Flipping one bit of a decoded key byte gives a point Secret must refuse, so it
                // returns null rather than a secret.
                offCurve[64] ^= 1;
                Assert.Null(x.Secret(Convert.ToBase64String(offCurve)));
                Assert.Null(x.Secret("not a key"));
                Assert.Null(x.Secret(""));
            }
        }

        [Fact]
        public void FileAndClipGoThroughTransfers()
        {
            WithTransfers(300 * 1024, (xa, xb, src, inbox) =>
            {
                var file = new BlockingCollection<string>();
                var clip = new BlockingCollection<string>();
                xb.FileReceived += (name, path) => file.Add(path);
                xb.ClipReceived += clip.Add;

                xa.SendFile(src, "P:" + inbox);
                string path;
                Assert.True(file.TryTake(out path, 30000));
                Assert.Equal(Path.Combine(inbox, Path.GetFileName(src)), path);
                Assert.Equal(File.ReadAllBytes(src), File.ReadAllBytes(path));

                xa.SendClip("복사한 글 ✓");
                string text;
                Assert.True(clip.TryTake(out text, 10000));
                Assert.Equal("복사한 글 ✓", text);

                // 종류 0 은 없는 종류다 — 크기 제한을 건너 메모리에 쌓이지 않도록 받지 않는다
                var start = new byte[16]; start[0] = 10; start[1] = 99; start[6] = 3;
                var data = new byte[16]; data[0] = 11; data[1] = 99; data[13] = (byte)'a'; data[14] = (byte)'b'; data[15] = (byte)'c';
                xb.OnBinary(start); xb.OnBinary(data);
                Assert.Empty(clip);
            });
        }

        [Fact]
        public void ReceiverPauseShowsAndResumeFinishes()
        {
            WithTransfers(2 * 1024 * 1024, (xa, xb, src, inbox) =>
            {
                uint id = 0;
                bool shownAtOnce = false, pausing = false;
                var file = new BlockingCollection<string>();
                xb.FileReceived += (name, path) => file.Add(path);
                xb.Progress += (outgoing, fid, name, done, total, rate, paused, left) =>
                {
                    // Only the first progress event pauses. Events raised while SetPaused runs set
                    // shownAtOnce if they already report paused.
                    if (id != 0 || pausing) { if (pausing && paused) shownAtOnce = true; return; }
                    // 받는 스레드 안에서 멈춘다 — 그 사이에 다른 조각이 와서 표시를 대신할 수 없다
                    pausing = true;
                    xb.SetPaused(false, fid, true);
                    pausing = false;
                    id = fid;
                };
                xa.SendFile(src, "P:" + inbox);
                Assert.True(SpinWait.SpinUntil(() => id != 0, 30000));
                Assert.True(shownAtOnce);
                string path;
                // While paused, the file must not finish within 1.5 s.
                Assert.False(file.TryTake(out path, 1500));

                // Resuming uses the id captured from the first progress event.
                xb.SetPaused(false, id, false);
                Assert.True(file.TryTake(out path, 30000));
                Assert.Equal(File.ReadAllBytes(src), File.ReadAllBytes(path));
            });
        }

        // 인증된 두 세션 위에 양쪽 Transfers 를 MainWindow.Connect 의 OnBinary 처럼 잇는다
        static void WithTransfers(int size, Action<Transfers, Transfers, string, string> body)
        {
            // Each run gets its own random temp folder, and the finally block deletes it with
            // everything in it.
            string dir = Path.Combine(Path.GetTempPath(), "ixlaren-xfer-" + Path.GetRandomFileName());
            Directory.CreateDirectory(dir);
            string src = Path.Combine(dir, "보낼 파일.bin");
            var data = new byte[size];
            new Random(7).NextBytes(data);
            File.WriteAllBytes(src, data);
            try
            {
                using (var p = new Pair())
                {
                    p.Connect();
                    Assert.True(p.Handshake("1234", "1234"));
                    using (var xa = new Transfers(p.A))
                    using (var xb = new Transfers(p.B))
                    {
                        // Each side's binary is routed only when Transfers.IsMine claims it,
                        // matching how the app wires it.
                        p.A.BinaryReceived += b => { if (Transfers.IsMine(b)) xa.OnBinary(b); };
                        p.B.BinaryReceived += b => { if (Transfers.IsMine(b)) xb.OnBinary(b); };
                        body(xa, xb, src, Path.Combine(dir, "받음"));
                    }
                }
            }
            finally { Directory.Delete(dir, true); }
        }
    }
}
