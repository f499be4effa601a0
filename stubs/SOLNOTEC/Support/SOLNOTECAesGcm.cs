// Stand-in for the maker's SDK class SOLNOTEC.Support.SOLNOTECAesGcm: AES-GCM on the framework's
// AesGcm, the 16-byte tag appended to the cipher text.
using System;
using System.Security.Cryptography;

namespace SOLNOTEC.Support
{
    public static class SOLNOTECAesGcm
    {
        private const int tagSize = 16;

        public static byte[] encrypt(byte[] key, byte[] iv, byte[] data, byte[] aad)
        {
            byte[] result = new byte[data.Length + tagSize];
            using (AesGcm gcm = new AesGcm(key, tagSize))
                gcm.Encrypt(iv, data, result.AsSpan(0, data.Length), result.AsSpan(data.Length), aad);
            return result;
        }

        // Null when the data is too short for a tag or the tag does not match.
        public static byte[] decrypt(byte[] key, byte[] iv, byte[] data, byte[] aad)
        {
            if (data == null || data.Length < tagSize) return null;
            byte[] plain = new byte[data.Length - tagSize];
            try
            {
                using (AesGcm gcm = new AesGcm(key, tagSize))
                    gcm.Decrypt(iv, data.AsSpan(0, plain.Length), data.AsSpan(plain.Length), plain, aad);
                return plain;
            }
            catch (CryptographicException) { return null; }
        }
    }
}
