using System;
using System.Security.Cryptography;
using System.Text;

namespace MSFS2024_VIP
{
    /// <summary>
    /// A stable hex fingerprint of this machine: the SHA-256 of its identity values, the same on
    /// every call and run.
    /// </summary>
    public static class HardwareFingerprintProvider
    {
        public static string GetFingerprint()
        {
            string identity = string.Join("|",
                Environment.MachineName,
                Environment.UserName,
                Environment.ProcessorCount.ToString(),
                Environment.OSVersion.Platform.ToString(),
                Environment.Is64BitOperatingSystem ? "x64" : "x86");

            using (SHA256 sha256 = SHA256.Create())
            {
                byte[] hash = sha256.ComputeHash(Encoding.UTF8.GetBytes(identity));
                return BitConverter.ToString(hash).Replace("-", "");
            }
        }
    }
}
