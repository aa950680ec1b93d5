using System;
using System.Security.Cryptography;
using System.Text;
using System.IO;

namespace LoggingSDK.Helpers
{
    /// <summary>
    /// Hybrid scheme: the data is encrypted with a random 16-byte key and IV, and both are wrapped
    /// with RSA using OAEP padding.
    /// </summary>
    internal class CryptoHelper
    {
        // 암호화용 난수 생성
        public static byte[] GenerateRandomBytes(Int32 length)
        {
            using (var rnd = new RNGCryptoServiceProvider())
            {
                byte[] ret = new byte[length];
                rnd.GetBytes(ret);
                return ret;
            }
        }

        // RSA 암호화
        public static byte[] RsaEncrypt(byte[] plainData, string publicKey)
        {
            // Output layout: AES ciphertext, then the RSA-wrapped IV, then the RSA-wrapped key.
            byte[] ret = null;

            // 값 암호화에 사용할 초기화 벡터, AES 키 생성
            byte[] iv = GenerateRandomBytes(16);
            byte[] key = GenerateRandomBytes(16);

            byte[] enc = null;

            // 로컬에서 AES키로 데이터 암호화
            using (var aes = Rijndael.Create())
            {
                using (var aesEnc = aes.CreateEncryptor(iv, key))
                {
                    using (MemoryStream ms = new MemoryStream())
                    {
                        using (CryptoStream cs = new CryptoStream(ms, aesEnc, CryptoStreamMode.Write))
                        {
                            cs.Write(plainData, 0, plainData.Length);
                            cs.FlushFinalBlock();

                            enc = ms.ToArray();
                        }
                    }
                }
            }

            // 공개키로 암호화
            using var rsaCsp = new RSACryptoServiceProvider();
            rsaCsp.FromXmlString(publicKey);

            // OAEP (true) must match on both sides; RsaDecrypt also passes true.
            byte[] encedIv = rsaCsp.Encrypt(iv, true);
            byte[] encedKey = rsaCsp.Encrypt(key, true);

            // 암호화된 데이터 / 초기화 벡터 / AES 암호화 키
            ret = new byte[enc.Length + encedIv.Length + encedKey.Length];
            int pos = 0;
            Array.Copy(enc, ret, enc.Length);
            pos += enc.Length;
            Array.Copy(encedIv, 0, ret, pos, encedIv.Length);
            pos += encedIv.Length;
            Array.Copy(encedKey, 0, ret, pos, encedKey.Length);

            return ret;
        }

        // RSA 복호화
        public static byte[] RsaDecrypt(byte[] encryptedData, string privateKey)
        {
            // 비밀키로 복호화
            using var rsaCsp = new RSACryptoServiceProvider();
            rsaCsp.FromXmlString(privateKey);

            // Each wrapped block is as long as the RSA key, 128 bytes for a 1024-bit key and 256
            // for a 2048-bit one; data shorter than two blocks makes the array size negative and
            // throws.
            int blockSize = rsaCsp.KeySize / 8;
            byte[] encedKey = new byte[blockSize];    // 최대 길이가 고정된 AES 키 구함
            byte[] encedIv = new byte[blockSize];     // 최대 길이가 고정된 초기화 벡터 구함
            byte[] encedData = new byte[encryptedData.Length - 2 * blockSize];    // 암호화된 데이터
            // The key is read from the last block and the IV from the block before it,
            // mirroring the order RsaEncrypt writes them.
            Array.Copy(encryptedData, encryptedData.Length - blockSize, encedKey, 0, encedKey.Length);
            Array.Copy(encryptedData, encryptedData.Length - 2 * blockSize, encedIv, 0, encedIv.Length);
            Array.Copy(encryptedData, encedData, encedData.Length);

            // These are passed to CreateDecryptor in the same argument order that RsaEncrypt
            // passes to CreateEncryptor, so the two methods stay symmetric.
            byte[] key = rsaCsp.Decrypt(encedKey, true);
            byte[] iv = rsaCsp.Decrypt(encedIv, true);

            byte[] dec = null;

            // AES키로 데이터 복호화
            using (var aes = Rijndael.Create())
            {
                using (var aesDec = aes.CreateDecryptor(iv, key))
                {
                    using (MemoryStream ms = new MemoryStream(encedData))
                    {
                        using (CryptoStream cs = new CryptoStream(ms, aesDec, CryptoStreamMode.Read))
                        {
                            using (MemoryStream outStream = new MemoryStream())
                            {
                                cs.CopyTo(outStream);
                                dec = outStream.ToArray();
                            }
                        }
                    }
                }
            }

            return dec;
        }
    }
}
