using System;
using System.Security.Cryptography;
using System.Text;

namespace Flashing
{
    /// <summary>
    /// The AES-256 key of the firmware package format (PackageEncryption).
    /// </summary>
    public static class KeyProvider
    {
        private static readonly byte[] Seed = Encoding.ASCII.GetBytes("SpdFlasher firmware package key v1");

        /// <summary>
        /// A new array on each call, so the caller can wipe its copy after use.
        /// </summary>
        public static byte[] DeriveKey() => SHA256.HashData(Seed);

        public static void WipeBytes(byte[] data)
        {
            if (data != null) Array.Clear(data, 0, data.Length);
        }
    }
}
