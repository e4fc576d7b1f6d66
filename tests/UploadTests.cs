using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace CytaLin {
    public class UploadTests {
        private static int FreePort() {
            // Port 0 makes the system pick a free port; the probe is stopped so the server can
            // bind to it.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        // Starts the web app's stand-in on a free loopback port; returns its address.
        private static string StartWebApp() {
            int port = FreePort();
            new Thread(() => HardwareCheck.Program.Main(new[] { "http://127.0.0.1:" + port + "/" })) {
                IsBackground = true }.Start();
            // Polls up to 100 × 50 ms, about 5 s, until a TCP connect succeeds; if it never does,
            // the address is returned anyway.
            for (int i = 0; i < 100; i++) {
                try { new TcpClient("127.0.0.1", port).Close(); break; } catch (SocketException) { Thread.Sleep(50); }
            }
            return "http://127.0.0.1:" + port;
        }

        [Fact]
        public void UploadsTheScan() {
            ScanTests.Repository("{}");
            string api = StartWebApp();
            TextWriter console = Console.Out;
            var output = new StringWriter();
            Console.SetOut(output);
            try {
                Assert.Equal(0, Program.Main(new[] { api }));
            } finally {
                Console.SetOut(console);
            }
            Assert.Contains("{\r\n  \"cpu\": {", output.ToString());
            // Each test starts its own server, whose counter of accepted scans starts at 0, so the
            // first upload is answered with id 1.
            Assert.EndsWith("{\r\n  \"id\": 1\r\n}" + Environment.NewLine, output.ToString());
        }

        [Fact]
        public void ErrorsReachTheCaller() {
            ScanTests.Repository("{}");
            var e = Assert.Throws<InvalidOperationException>(
                () => Scanner.Upload(StartWebApp() + "/wrong", Scanner.Collect()));
            Assert.Equal("not found", e.Message);
            // No server at the address.
            TextWriter console = Console.Error;
            var error = new StringWriter();
            Console.SetError(error);
            try {
                // FreePort gives a port on which nothing is listening, so the upload fails and
                // Main is expected to write to stderr and return 1.
                Assert.Equal(1, Program.Main(new[] { "http://127.0.0.1:" + FreePort() }));
            } finally {
                Console.SetError(console);
            }
            Assert.NotEqual("", error.ToString());
        }
    }
}
