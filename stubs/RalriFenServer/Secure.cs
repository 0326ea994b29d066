// The stand-in server's side of 004's secure session (ScxComLinkServer.StartSecureSession and
// SecureSocket): its certificate and private key, the keys expanded from the client's pre-master
// secret, and AES in counter mode. server.pfx is a self-signed test certificate kept for the
// stand-in, as Mono does not build certificates (CertificateRequest is not supported there); it was
// made with: openssl req -x509 -newkey rsa:2048 -nodes -days 36500 -subj "/CN=RalriFenServer stand-in",
// then openssl pkcs12 -export -passout pass: -keypbe PBE-SHA1-3DES -certpbe PBE-SHA1-3DES -macalg sha1.
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace RalriFenServer
{
    internal static class Secure
    {
        public static readonly X509Certificate2 Certificate = Load();

        private static X509Certificate2 Load()
        {
            using (Stream stream = typeof(Secure).Assembly.GetManifestResourceStream("server.pfx"))
            using (var bytes = new MemoryStream())
            {
                stream.CopyTo(bytes);
                return new X509Certificate2(bytes.ToArray(), string.Empty);
            }
        }

        /// <summary>32 random bytes.</summary>
        public static byte[] Nonce()
        {
            var nonce = new byte[32];
            using (var random = RandomNumberGenerator.Create())
                random.GetBytes(nonce);
            return nonce;
        }

        /// <summary>
        /// The keys of a session, as the client expands them from the pre-master secret (which comes
        /// encrypted with the certificate's key) and the seed (the client's nonce, then the server's):
        /// the client's MAC key, the server's, the client's key, the server's, the client's IV, the server's.
        /// </summary>
        public static byte[] Keys(byte[] encryptedPreMasterSecret, byte[] seed)
        {
            byte[] preMasterSecret = Certificate.GetRSAPrivateKey().Decrypt(encryptedPreMasterSecret, RSAEncryptionPadding.Pkcs1);
            byte[] masterSecret = Prf(preMasterSecret, "RalriFen master secret", seed, 48);
            return Prf(masterSecret, "RalriFen key expansion", seed, 2 * (20 + 32 + 16));
        }

        /// <summary>HMAC-MD5's expansion of the secret's first half over the label and seed, XORed with HMAC-SHA1's of its second half.</summary>
        private static byte[] Prf(byte[] secret, string label, byte[] seed, int length)
        {
            int half = (secret.Length + 1) / 2;
            byte[] labelSeed = Encoding.ASCII.GetBytes(label).Concat(seed).ToArray();
            byte[] md5 = Expand(new HMACMD5(secret.Take(half).ToArray()), labelSeed, length);
            byte[] sha1 = Expand(new HMACSHA1(secret.Skip(secret.Length - half).ToArray()), labelSeed, length);
            return md5.Take(length).Select((b, i) => (byte)(b ^ sha1[i])).ToArray();
        }

        /// <summary>HMAC(A(i) + seed) for A(i) = HMAC(A(i - 1)), A(0) = seed, until there are enough bytes.</summary>
        private static byte[] Expand(HMAC hmac, byte[] seed, int length)
        {
            var result = new MemoryStream();
            byte[] chain = seed;
            while (result.Length < length)
            {
                chain = hmac.ComputeHash(chain);
                result.Write(hmac.ComputeHash(chain.Concat(seed).ToArray()), 0, hmac.HashSize / 8);
            }
            hmac.Dispose();
            return result.ToArray();
        }
    }

    /// <summary>AES in counter mode, as the client's: the key stream is the encrypted counter, which starts at the IV.</summary>
    internal sealed class CounterCipher
    {
        private readonly ICryptoTransform encryptor;
        private readonly byte[] counter;
        private readonly byte[] keyStream = new byte[16];
        private int used = 16;

        public CounterCipher(byte[] key, byte[] iv)
        {
            Aes aes = Aes.Create();
            aes.Mode = CipherMode.ECB;
            aes.Padding = PaddingMode.None;
            encryptor = aes.CreateEncryptor(key, new byte[16]);
            counter = iv;
        }

        public byte[] Transform(byte[] bytes)
        {
            var result = new byte[bytes.Length];
            for (int b = 0; b < bytes.Length; b++)
            {
                if (used == keyStream.Length)
                {
                    encryptor.TransformBlock(counter, 0, counter.Length, keyStream, 0);
                    for (int c = counter.Length - 1; c >= 0 && ++counter[c] == 0; c--)
                    {
                    }
                    used = 0;
                }
                result[b] = (byte)(bytes[b] ^ keyStream[used++]);
            }
            return result;
        }
    }
}
