using System;
using System.Text;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Paddings;
using Org.BouncyCastle.Crypto.Parameters;

namespace BackupClient
{
    public static class Blowfish
    {
        // Blowfish (ECB, PKCS7 padding) of the UTF-8 text with the key, as Base64 text.
        public static string EnCrypts(string text, string key)
        {
            PaddedBufferedBlockCipher cipher = new PaddedBufferedBlockCipher(new BlowfishEngine(), new Pkcs7Padding());
            // The key bytes are the UTF-8 bytes of the key text, so the same key string always
            // gives the same cipher key.
            cipher.Init(true, new KeyParameter(Encoding.UTF8.GetBytes(key)));
            // PKCS7 always pads to whole 8-byte blocks. For example, 5 bytes of text give 8 bytes
            // out, and 8 bytes give 16.
            byte[] result = cipher.DoFinal(Encoding.UTF8.GetBytes(text));
            return Convert.ToBase64String(result);
        }
    }
}
