using System;
using System.Security.Cryptography;
using System.Text;

namespace Ixlaren
{
    /// <summary>
    /// AES-256(CBC) + HMAC-SHA256 으로 한 덩어리씩 봉한다. 덩어리마다 IV와 서명을 따로 붙이므로
    /// 순서가 바뀌거나 두 번 와도 하나씩 열린다. 덧붙는 크기: IV 16 + 채움 1~16 + 서명 16 = 최대 48.
    /// </summary>
    public sealed class Crypto
    {
        private const int IvLen = 16;
        private const int TagLen = 16;

        private readonly byte[] _encKey;
        private readonly byte[] _macKey;

        // 같은 열쇠와 이름(context)이면 양쪽이 같은 두 열쇠를 얻는다
        public Crypto(byte[] key, string context)
        {
            using (var h = new HMACSHA256(key))
            {
                _encKey = h.ComputeHash(Encoding.UTF8.GetBytes("ixlaren-enc|" + context));
                _macKey = h.ComputeHash(Encoding.UTF8.GetBytes("ixlaren-mac|" + context));
            }
        }

        // [IV 16][암호문][서명 16]
        public byte[] Seal(byte[] data, int offset, int count)
        {
            var iv = new byte[IvLen];
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(iv);
            byte[] ct;
            using (var aes = NewAes())
            using (var enc = aes.CreateEncryptor(_encKey, iv))
                ct = enc.TransformFinalBlock(data, offset, count);
            var unit = new byte[IvLen + ct.Length + TagLen];
            Buffer.BlockCopy(iv, 0, unit, 0, IvLen);
            Buffer.BlockCopy(ct, 0, unit, IvLen, ct.Length);
            Buffer.BlockCopy(Tag(unit, 0, IvLen + ct.Length), 0, unit, IvLen + ct.Length, TagLen);
            return unit;
        }

        // 서명이 맞지 않거나 모양이 틀리면 null
        public byte[] Open(byte[] data, int offset, int count)
        {
            int body = count - IvLen - TagLen;
            if (data == null || body <= 0 || body % 16 != 0) return null;
            byte[] tag = Tag(data, offset, IvLen + body);
            int diff = 0;
            for (int i = 0; i < TagLen; i++) diff |= tag[i] ^ data[offset + IvLen + body + i];
            if (diff != 0) return null;
            var iv = new byte[IvLen];
            Buffer.BlockCopy(data, offset, iv, 0, IvLen);
            try
            {
                using (var aes = NewAes())
                using (var dec = aes.CreateDecryptor(_encKey, iv))
                    return dec.TransformFinalBlock(data, offset + IvLen, body);
            }
            catch (CryptographicException) { return null; }
        }

        private byte[] Tag(byte[] data, int offset, int count)
        {
            using (var h = new HMACSHA256(_macKey))
                return h.ComputeHash(data, offset, count);
        }

        private static Aes NewAes()
        {
            var aes = Aes.Create();
            aes.Mode = CipherMode.CBC;
            aes.Padding = PaddingMode.PKCS7;
            return aes;
        }
    }
}
