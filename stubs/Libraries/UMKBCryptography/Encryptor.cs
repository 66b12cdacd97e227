// Stand-in for the maker's UMKBCryptography: ids and texts encrypted with AES under a key derived from a password.
using System;
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;

namespace UMKBCryptography
{
    /// <summary>
    /// Equal values give equal URL-safe texts (a single AES block for an id, AES-CBC with an IV
    /// taken from an HMAC of the text for a string); the Decrypt methods throw on a text that
    /// this password did not make for that kind of id.
    /// </summary>
    public class Encryptor : IDisposable
    {
        private const byte BigIdTag = 1, LongIdTag = 2;
        private readonly Aes aes = Aes.Create();
        private readonly byte[] macKey;

        public Encryptor(string pass)
        {
            var key = Rfc2898DeriveBytes.Pbkdf2(pass ?? string.Empty, Encoding.UTF8.GetBytes(nameof(Encryptor)), 10000, HashAlgorithmName.SHA256, 64);
            aes.Key = key[..32];
            macKey = key[32..];
        }

        public string EncryptBigId(uint id) => EncryptId(BigIdTag, id);
        public string EncryptBigId(string id) => EncryptBigId(uint.Parse(id));
        public uint DecryptBigId(string text) => checked((uint)DecryptId(BigIdTag, text));
        public string EncryptLongId(ulong id) => EncryptId(LongIdTag, id);
        public ulong DecryptLongId(string text) => DecryptId(LongIdTag, text);

        public string EncryptString(string text)
        {
            var data = Encoding.UTF8.GetBytes(text);
            var iv = HMACSHA256.HashData(macKey, data)[..16];
            var cipher = aes.EncryptCbc(data, iv);
            return ToText([.. iv, .. cipher]);
        }

        public void Dispose() => aes.Dispose();

        private string EncryptId(byte tag, ulong id)
        {
            var block = new byte[16];
            block[0] = tag;
            BinaryPrimitives.WriteUInt64BigEndian(block.AsSpan(8), id);
            return ToText(aes.EncryptEcb(block, PaddingMode.None));
        }

        private ulong DecryptId(byte tag, string text)
        {
            var block = aes.DecryptEcb(FromText(text), PaddingMode.None);
            if (block.Length != 16 || block[0] != tag || block.AsSpan(1, 7).IndexOfAnyExcept((byte)0) >= 0)
                throw new CryptographicException("Not an id of this kind");
            return BinaryPrimitives.ReadUInt64BigEndian(block.AsSpan(8));
        }

        private static string ToText(byte[] data) => Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');

        private static byte[] FromText(string text)
        {
            var s = text.Replace('-', '+').Replace('_', '/');
            return Convert.FromBase64String(s.PadRight(s.Length + (4 - s.Length % 4) % 4, '='));
        }
    }
}
