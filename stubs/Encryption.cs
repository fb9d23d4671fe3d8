// Stand-in for the maker's rage.ToolLib.Encryption, which can't be had here: a cipher keyed by
// the stream encryption key (XOR with the key's bytes) that keeps the data's length. No key
// leaves the data as it is.
using System.Text;

namespace rage.ToolLib.Encryption
{
    public interface IEncrypter
    {
        byte[] Encrypt (byte[] data);
    }

    public static class EncrypterFactory
    {
        public static IEncrypter Create (string key)
        {
            return new XorEncrypter (Encoding.UTF8.GetBytes (key ?? ""));
        }
    }

    internal class XorEncrypter : IEncrypter
    {
        private readonly byte[] m_key;

        public XorEncrypter (byte[] key)
        {
            m_key = key;
        }

        public byte[] Encrypt (byte[] data)
        {
            if (m_key.Length == 0)
            {
                return data;
            }
            var result = new byte[data.Length];
            for (var i = 0; i < data.Length; i++)
            {
                result[i] = (byte) (data[i] ^ m_key[i % m_key.Length]);
            }
            return result;
        }
    }
}
