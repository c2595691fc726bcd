using System;
using System.IO;

namespace MSFS2024_VIP
{
    /// <summary>
    /// Appends timestamped lines to license-diagnostics.log in the settings folder. I/O errors are
    /// swallowed, so diagnostics never break the licence or update flow.
    /// </summary>
    public static class LicenseDiagnostics
    {
        private static readonly object _sync = new object();
        private static readonly string LogPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "MSFS2024_VIP",
            "license-diagnostics.log");

        public static void Write(string message)
        {
            lock (_sync)
            {
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(LogPath)!);
                    File.AppendAllText(LogPath, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " | " + (message ?? "") + Environment.NewLine);
                }
                catch
                {
                }
            }
        }
    }
}
