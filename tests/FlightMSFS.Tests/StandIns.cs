using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace MSFS2024_VIP.Tests
{
    /// <summary>
    /// Starts a stand-in server from stubs/ on a free localhost port for one test.
    /// </summary>
    internal sealed class StandIn : IDisposable
    {
        private readonly Process _process;

        private StandIn(string script, string extraArgument)
        {
            Port = FreePort();
            _process = Process.Start(new ProcessStartInfo("python3", "\"" + script + "\" " + Port + " " + extraArgument)
            {
                UseShellExecute = false,
                RedirectStandardError = true
            });
            // Redirected stderr has to be read, or the child can block once the pipe fills; the
            // empty handler just throws the lines away.
            _process.ErrorDataReceived += (s, e) => { };
            _process.BeginErrorReadLine();

            // The constructor returns only once the port accepts a connection. It throws if the
            // process has exited or 30 seconds have passed.
            var deadline = DateTime.UtcNow.AddSeconds(30);
            while (!Accepts(Port))
            {
                if (_process.HasExited || DateTime.UtcNow > deadline)
                    throw new InvalidOperationException("stand-in did not start: " + script);
                Thread.Sleep(100);
            }
        }

        public int Port { get; }

        public static string RepositoryRoot
        {
            get
            {
                string dir = AppDomain.CurrentDomain.BaseDirectory;
                // Climbs from the test output folder until it finds the folder holding stubs/.
                while (!Directory.Exists(Path.Combine(dir, "stubs")))
                    dir = Path.GetDirectoryName(dir.TrimEnd(Path.DirectorySeparatorChar));
                return dir;
            }
        }

        public static StandIn LicenseServer()
        {
            return new StandIn(Path.Combine(RepositoryRoot, "stubs", "license-server", "license_server.py"), "");
        }

        public static StandIn UpdateServer(string folder)
        {
            return new StandIn(Path.Combine(RepositoryRoot, "stubs", "update-server", "update_server.py"), "\"" + folder + "\"");
        }

        /// <summary>
        /// Kill can throw, for instance when the process has already exited; that is ignored so
        /// disposal never fails a test.
        /// </summary>
        public void Dispose()
        {
            try
            {
                _process.Kill();
            }
            catch
            {
            }
        }

        private static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private static bool Accepts(int port)
        {
            try
            {
                using (var client = new TcpClient())
                {
                    client.Connect("localhost", port);
                    return true;
                }
            }
            catch (SocketException)
            {
                return false;
            }
        }
    }
}
