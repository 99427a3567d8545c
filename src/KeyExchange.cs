using System;
using System.Security.Cryptography;

namespace Ixlaren
{
    /// <summary>P-256 ECDH. 공개 열쇠는 0x04|X|Y 를 base64로 (빈칸 없음), 비밀은 공유값의 SHA-256.</summary>
    public sealed class KeyExchange : IDisposable
    {
        private readonly ECDiffieHellman _ec = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);

        public string PublicKey
        {
            get
            {
                ECParameters p = _ec.ExportParameters(false);
                // 65 bytes: the uncompressed-point marker 4, then X and Y at 32 bytes each, the
                // fixed coordinate length on P-256.
                var b = new byte[65];
                b[0] = 4;
                Buffer.BlockCopy(p.Q.X, 0, b, 1, 32);
                Buffer.BlockCopy(p.Q.Y, 0, b, 33, 32);
                return Convert.ToBase64String(b);
            }
        }

        // UI 스레드에서 불리므로 던지지 않는다. 틀린 열쇠면 null
        public byte[] Secret(string peerPublicKey)
        {
            try
            {
                byte[] b = Convert.FromBase64String(peerPublicKey);
                // Only the uncompressed form is accepted. Any other length or first byte returns
                // null, as does bad base64, which lands in the catch.
                if (b.Length != 65 || b[0] != 4) return null;
                var x = new byte[32];
                var y = new byte[32];
                Buffer.BlockCopy(b, 1, x, 0, 32);
                Buffer.BlockCopy(b, 33, y, 0, 32);
                var p = new ECParameters { Curve = ECCurve.NamedCurves.nistP256, Q = new ECPoint { X = x, Y = y } };
                // Any throw from importing the peer point or from deriving also ends in null.
                using (var peer = ECDiffieHellman.Create(p))
                    return _ec.DeriveKeyFromHash(peer.PublicKey, HashAlgorithmName.SHA256);
            }
            catch { return null; }
        }

        public void Dispose() { _ec.Dispose(); }
    }
}
