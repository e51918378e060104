/*
 * Runs Synchronizer end to end against an SQL server program served from this process on a
 * loopback port, over a copy of its sample data. The first run writes the syncing group's members
 * into the server's users.xml and its own log folder, and a second run after a cache reset returns
 * false. With nothing listening on the port, Synchronize throws SqlException and still clears
 * IsRunning.
 */
using System;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Xml.Linq;
using Xunit;
using static Nordalix.Ladi.Tests.TestEnvironment;

namespace Nordalix.Ladi.Tests
{
    /// <summary>
    /// J8 against the SQL Server stand-in, started here on a free port of 127.0.0.1 with a copy of
    /// its sample data folder.
    /// </summary>
    public class SynchronizerTests
    {
        public SynchronizerTests()
        {
            Reset();
        }

        [Fact]
        public void SynchronizeSendsTheMembersInBatchesAndReportsChanges()
        {
            string data = Path.Combine(Root, "sql-data"), log = Path.Combine(Root, "sync-log");
            Directory.CreateDirectory(data);
            // Copying the sample files lets the server change its data without touching the
            // originals in the build folder.
            foreach (string file in Directory.GetFiles(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "sql-data")))
            {
                File.Copy(file, Path.Combine(data, Path.GetFileName(file)), true);
            }
            // Port 0 lets the system pick a free port, which is read back from LocalEndpoint for
            // the connection string.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            // The server runs on a background thread so it can't keep the test process alive;
            // stopping the listener in finally closes its socket.
            new Thread(() => SqlServerStub.Program.Serve(listener, data)) { IsBackground = true }.Start();
            try
            {
                Synchronizer synchronizer = new Synchronizer
                {
                    SqlServer = "127.0.0.1," + ((IPEndPoint)listener.LocalEndpoint).Port,
                    SqlDatabase = "CRM",
                    LogDirectory = log,
                    BatchSize = 2
                };

                Assert.True(synchronizer.Synchronize());
                Assert.False(synchronizer.IsRunning);
                string[] synchronized = XElement.Load(Path.Combine(data, "users.xml")).Elements("user").Select(u => (string)u.Attribute("sAMAccountName")).OrderBy(n => n).ToArray();
                Assert.Equal(new[] { "jdoe", "jsmith", "onord" }, synchronized);
                Assert.Equal(3, XElement.Load(Path.Combine(log, "all.xml")).Elements("user").Count());
                // All three users land in one batch file, and no second one is written.
                Assert.Equal(3, XElement.Load(Path.Combine(log, "batch-1.xml")).Elements("user").Count());
                Assert.False(File.Exists(Path.Combine(log, "batch-2.xml")));

                // A cached primary group is written with its distinguished name alone, so the second
                // run starts from an empty cache, as a new host process does.
                Reset();
                Assert.False(synchronizer.Synchronize());
            }
            finally
            {
                listener.Stop();
            }
        }

        [Fact]
        public void SynchronizeFailsWithoutTheServerAndStopsRunning()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            // Binding a listener and then stopping it yields a port with nothing listening, so the
            // connection fails.
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();

            Synchronizer synchronizer = new Synchronizer { SqlServer = "127.0.0.1," + port, SqlDatabase = "CRM", LogDirectory = string.Empty };
            Assert.Throws<SqlException>(() => synchronizer.Synchronize());
            // IsRunning is cleared even when Synchronize ends in an exception.
            Assert.False(synchronizer.IsRunning);
        }
    }
}
