/*
 * Starts the stub IM server as a child process for tests and shuts it down again. The constructor
 * picks four free loopback ports and copies the seed data into a temp directory, so tests can edit
 * their own copy. It then launches the server DLL through dotnet, copies its stdout and stderr
 * into Output on background threads, and polls until the TXL and WS ports accept connections.
 * Through the xUnit collection fixture, the tests in one collection share one instance, and
 * Dispose kills the process.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace VELLENO.Tests
{
    /// <summary>
    /// 启动 stubs/ImServer（tests/run 已编译）：随机一组端口，种子文件复制一份（测试可改写它），测试结束时关闭。
    /// 同一集合里的测试共用一个服务器。
    /// </summary>
    public sealed class StubServer : IDisposable
    {
        private readonly Process process;
        public readonly int TxlPort, HttpPort, WsPort, FilePort;
        public readonly string SeedFile;
        public readonly StringWriter Output = new StringWriter();

        public StubServer()
        {
            string root = Root();
            TxlPort = FreePort(); HttpPort = FreePort(); WsPort = FreePort(); FilePort = FreePort();
            // The directory is keyed on TxlPort, so instances with different ports get separate
            // seed copies.
            string dir = Path.Combine(Path.GetTempPath(), "imserver-" + TxlPort);
            Directory.CreateDirectory(dir);
            SeedFile = Path.Combine(dir, "seed.json");
            // Overwriting lets a leftover copy from a run that drew the same port be replaced.
            File.Copy(Path.Combine(root, "stubs/ImServer/seed.json"), SeedFile, true);
            ProcessStartInfo psi = new ProcessStartInfo("dotnet", string.Format("\"{0}\" --txl {1} --http {2} --ws {3} --file {4} --data \"{5}\"",
                Path.Combine(root, "stubs/ImServer/bin/Debug/net10.0/ImServer.dll"), TxlPort, HttpPort, WsPort, FilePort, SeedFile))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            process = Process.Start(psi);
            // 各用一个线程读：Mono 的 BeginOutputReadLine 一直占着线程池的线程，而程序连 TCP 时要等线程池（3 秒超时）
            foreach (StreamReader r in new[] { process.StandardOutput, process.StandardError })
            {
                new Thread(() => { for (string l; (l = r.ReadLine()) != null; ) lock (Output) Output.WriteLine(l); }) { IsBackground = true }.Start();
            }
            // This polls 100 times with 200 ms sleeps, about 20 seconds. After that it throws and
            // includes the captured output.
            for (int i = 0; i < 100; i++)
            {
                if (Accepts(TxlPort) && Accepts(WsPort)) return;
                Thread.Sleep(200);
            }
            throw new InvalidOperationException("stub server did not start: " + Log);
        }

        /// <summary>
        /// The lock is needed because the reader threads append to Output concurrently.
        /// </summary>
        public string Log { get { lock (Output) return Output.ToString(); } }

        /// <summary>HTTP GET on the stub's web port</summary>
        public string Get(string pathAndQuery)
        {
            using (WebClient wc = new WebClient())
            {
                wc.Encoding = System.Text.Encoding.UTF8;
                // pathAndQuery is appended directly after the port, so it must begin with "/".
                return wc.DownloadString("http://127.0.0.1:" + HttpPort + pathAndQuery);
            }
        }

        private static bool Accepts(int port)
        {
            try
            {
                // Only a completed connect counts as listening; a refused connection raises
                // SocketException, which returns false.
                using (TcpClient c = new TcpClient()) { c.Connect(IPAddress.Loopback, port); return true; }
            }
            catch (SocketException) { return false; }
        }

        private static int FreePort()
        {
            // Port 0 makes the OS assign a free port, which is read back and then released.
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        /// <summary>仓库根目录（含 stubs/ 的上级目录）</summary>
        public static string Root()
        {
            string d = AppDomain.CurrentDomain.BaseDirectory;
            while (d != null && !Directory.Exists(Path.Combine(d, "stubs"))) d = Path.GetDirectoryName(d.TrimEnd('/'));
            return d;
        }

        public void Dispose()
        {
            // Errors from killing are ignored, for example when the process exits between the
            // check and Kill.
            try { if (!process.HasExited) process.Kill(); } catch (Exception) { }
        }
    }

    /// <summary>
    /// Test classes marked [Collection("stub server")] receive this shared fixture.
    /// </summary>
    [CollectionDefinition("stub server")]
    public class StubServerCollection : ICollectionFixture<StubServer> { }
}
