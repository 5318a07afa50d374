/*
 * Serves the server files over HTTP from a local Python process. It checks that an online
 * FileManager downloads the module list and images, then still finds them after the server is
 * gone. Each test runs in its own temporary working folder, which the constructor creates and
 * Dispose removes with its contents. Environment.CurrentDirectory is process-wide, so Dispose
 * restores the old folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace BrateVan.Tests
{
    // The update server's stand-in: stubs/server served by Python's static file server
    public class OnlineTests : IDisposable
    {
        string _Kept = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        string _WorkingFolder = Environment.CurrentDirectory;

        public OnlineTests()
        {
            // FileManager(mode, url) keeps its copies in the working folder
            Directory.CreateDirectory(this._Kept);
            Environment.CurrentDirectory = this._Kept;
        }

        public void Dispose()
        {
            Environment.CurrentDirectory = this._WorkingFolder;
            Directory.Delete(this._Kept, true);
        }

        static Process StartServer(out string url)
        {
            // Binding port 0 lets the system pick a free port. The listener is then stopped so the
            // server can bind that number.
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            int port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();

            string folder = Path.Combine(ModuleDataTests.ServerFolder, "..");
            Process server = Process.Start(new ProcessStartInfo("python3", "-m http.server --bind 127.0.0.1 --directory " + folder + " " + port) { UseShellExecute = false });
            // Polls up to 50 times at 100 ms, about five seconds, until the server accepts a
            // connection. If it never does, the loop ends and the test goes on.
            for (int i = 0; i < 50; i++)
            {
                try
                {
                    new TcpClient("127.0.0.1", port).Close();
                    break;
                }
                catch (SocketException)
                {
                    Thread.Sleep(100);
                }
            }
            // The server root is the folder above fwu, so files are reached under /fwu/.
            url = "http://127.0.0.1:" + port + "/fwu/";
            return server;
        }

        [Fact]
        public void DownloadsAndFallsBackToTheKeptCopy()
        {
            string url;
            Process server = StartServer(out url);
            byte[] image = File.ReadAllBytes(Path.Combine(ModuleDataTests.ServerFolder, "m66r6.bin"));

            FileManager fm = new FileManager(ConnectionMode.Online, url);
            Assert.Equal(2, new ModuleData(fm).Modules.Count);
            Assert.Equal(image, fm.GetFile("m66r6.bin"));
            // A file absent from the server gives null, as in offline mode.
            Assert.Null(fm.GetFile("missing.bin"));

            server.Kill();
            server.WaitForExit();

            // With the server stopped, a new FileManager must use the copies kept in the working
            // folder. The list and m66r6.bin were downloaded above, but m66r5.bin never was, so it
            // comes back null.
            fm = new FileManager(ConnectionMode.Online, url);
            Assert.Equal("2026-08-01", new ModuleData(fm).DateStamp);
            Assert.Equal(image, fm.GetFile("m66r6.bin"));
            Assert.Null(fm.GetFile("m66r5.bin"));
        }
    }
}
