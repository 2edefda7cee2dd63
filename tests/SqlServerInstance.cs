using System;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;

namespace Tests
{
    /// <summary>
    /// Starts the SQL Server stand-in (stubs/SqlServer) on a free loopback port with a new data folder.
    /// </summary>
    public sealed class SqlServerInstance : IDisposable
    {
        public static readonly string RepoRoot = FindRoot();
        readonly Process process;
        readonly string folder = Path.Combine(Path.GetTempPath(), "sqlstub-" + Guid.NewGuid().ToString("N"));
        readonly int port;

        public SqlServerInstance()
        {
            port = FreePort();
            Directory.CreateDirectory(folder);
            string dll = Path.Combine(RepoRoot, "stubs", "SqlServer", "bin", "Debug", "net10.0", "SqlServer.dll");
            process = Process.Start(new ProcessStartInfo("dotnet", "\"" + dll + "\" " + port + " \"" + folder + "\"") { UseShellExecute = false });
            WaitForPort(port, process);
        }

        /// <summary>A loopback port that nothing listens on.</summary>
        public static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        /// <summary>Waits until a server started as process accepts connections on the loopback port.</summary>
        public static void WaitForPort(int port, Process process)
        {
            for (int i = 0; ; i++)
            {
                try { using (new TcpClient("127.0.0.1", port)) return; }
                catch (SocketException) when (i < 100 && !process.HasExited) { Thread.Sleep(100); }
            }
        }

        public string DataSource => "127.0.0.1," + port;

        public string ConnectionString(string database) =>
            new SqlConnectionStringBuilder { DataSource = DataSource, InitialCatalog = database, UserID = "sa", Password = "sa" }.ConnectionString;

        /// <summary>Runs a .sql file, batch by batch (batches split on GO lines).</summary>
        public void RunScript(string database, string path)
        {
            using (var conn = new SqlConnection(ConnectionString(database)))
            {
                conn.Open();
                foreach (string batch in Regex.Split(File.ReadAllText(path), @"^\s*GO\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase))
                    if (batch.Trim().Length > 0)
                        using (var cmd = new SqlCommand(batch, conn)) cmd.ExecuteNonQuery();
            }
        }

        public void Dispose()
        {
            try { process.Kill(); process.WaitForExit(); } catch (InvalidOperationException) { }
            // A later instance may get this port: it must not be handed this one's pooled connections.
            SqlConnection.ClearAllPools();
            try { Directory.Delete(folder, true); } catch (IOException) { }
        }

        static string FindRoot()
        {
            string d = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(d, "CardiologyLink.slnx"))) d = Path.GetDirectoryName(d);
            return d;
        }
    }
}
