using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DeviceInstaller.Tests
{
    /// <summary>
    /// The host product as the stand-ins give it for one test: a temporary install folder with
    /// SetupLogs, a registry key with its DeviceInfo subkey, the product stand-in's settings and,
    /// when asked, the SQL Server stand-in on a free port of 127.0.0.1.
    /// </summary>
    sealed class Host : IDisposable
    {
        public static readonly string InstallerFolder = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// Each Host gets its own folder and registry key name, so one test's leftovers cannot meet
        /// another's.
        /// </summary>
        public readonly string Root = Path.Combine(Path.GetTempPath(), "installer-test-" + Guid.NewGuid().ToString("N"));
        public readonly string Install, RegKey = @"SOFTWARE\DeviceInstallerTests\" + Guid.NewGuid().ToString("N");
        public readonly Dictionary<string, string> Settings;
        readonly Process server;
        readonly int port;

        /// <param name="config">puts a config tree (a.txt, sub\b.txt) beside the installer.</param>
        public Host(bool sql = true, string productVersion = "5.6", string servicePack = "2", bool config = false)
        {
            Install = Path.Combine(Root, "install");
            if (config)
            {
                // These files go beside the installer, outside Root, and Dispose removes the
                // config folder again.
                Directory.CreateDirectory(Path.Combine(InstallerFolder, "config", "sub"));
                File.WriteAllText(Path.Combine(InstallerFolder, "config", "a.txt"), "new");
                File.WriteAllText(Path.Combine(InstallerFolder, "config", "sub", "b.txt"), "new");
            }
            Directory.CreateDirectory(Path.Combine(Install, "SetupLogs"));
            Registry.LocalMachine.CreateSubKey(RegKey + @"\DeviceInfo").Close();
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            Settings = new Dictionary<string, string>
            {
                { "PML_LOCATION", Install },
                { "PML_SYSTEM", Path.Combine(Install, "system") },
                { "PML_USER", Path.Combine(Install, "user") },
                { "PML_PRODUCT_VERSION", productVersion },
                { "PML_SERVICE_PACK", servicePack },
                { "PML_NOM_CONNECTION", "Provider=SQLOLEDB.1;" + Connection("ION_Network") },
                { "PML_ION_CONNECTION", "Provider=SQLOLEDB.1;" + Connection("ION_Data") },
                { "PML_REG_KEY", RegKey },
            };
            foreach (var setting in Settings)
                Environment.SetEnvironmentVariable(setting.Key, setting.Value);
            if (!sql) return;

            string dll = typeof(Host).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().Single(a => a.Key == "SqlServerStandIn").Value;
            var start = new ProcessStartInfo("dotnet", "\"" + dll + "\"") { UseShellExecute = false, RedirectStandardOutput = true };
            start.EnvironmentVariables["SQL_STANDIN_PORT"] = port.ToString();
            start.EnvironmentVariables["SQL_STANDIN_DATA"] = Path.Combine(Root, "databases");
            server = Process.Start(start);
            server.StandardOutput.ReadLine();
        }

        string Connection(string catalog)
        {
            return "Data Source=127.0.0.1," + port + ";Initial Catalog=" + catalog + ";User ID=sa;Password=standin";
        }

        public string Log(string name)
        {
            return File.ReadAllText(Path.Combine(Install, "SetupLogs", name));
        }

        /// <summary>Runs SQL on the stand-in; @p0, @p1... take the values. Returns the rows.</summary>
        public List<object[]> Sql(string catalog, string sql, params object[] values)
        {
            using (var connection = new SqlConnection(Connection(catalog)))
            using (var command = new SqlCommand(sql, connection))
            {
                for (int i = 0; i < values.Length; i++)
                    command.Parameters.AddWithValue("@p" + i, values[i]);
                connection.Open();
                var rows = new List<object[]>();
                using (SqlDataReader reader = command.ExecuteReader())
                    while (reader.Read())
                    {
                        var row = new object[reader.FieldCount];
                        reader.GetValues(row);
                        rows.Add(row);
                    }
                return rows;
            }
        }

        /// <summary>
        /// Starts the installer as its user does, through InstallerUser in a process of its own
        /// (which inherits the settings), with AppStrings.ini (when given) beside it; returns what it printed.
        /// </summary>
        public List<string> RunInstaller(string appStrings, params string[] user)
        {
            string ini = Path.Combine(InstallerFolder, "AppStrings.ini");
            // Any AppStrings.ini left from an earlier run is removed, so a null appStrings really
            // means that no file is present.
            File.Delete(ini);
            if (appStrings != null)
                File.WriteAllText(ini, "[AppStrings]\n" + appStrings);
            // The installer is this test assembly run under mono with the given user arguments.
            var start = new ProcessStartInfo("mono", "DeviceInstaller.Tests.exe " + string.Join(" ", user))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                WorkingDirectory = InstallerFolder,
            };
            using (Process installer = Process.Start(start))
            using (new System.Threading.Timer(_ => installer.Kill(), null, 60000, -1))
            {
                var lines = new List<string>();
                for (string line; (line = installer.StandardOutput.ReadLine()) != null;)
                    lines.Add(line);
                installer.WaitForExit();
                File.Delete(ini);
                return lines;
            }
        }

        public void Dispose()
        {
            if (server != null && !server.HasExited)
                server.Kill();
            // Pooled connections to the killed server are dropped instead of being kept for reuse.
            SqlConnection.ClearAllPools();
            // With false as the second argument, a key that is already gone raises no error.
            Registry.LocalMachine.DeleteSubKeyTree(RegKey, false);
            Directory.Delete(Root, true);
            if (Directory.Exists(Path.Combine(InstallerFolder, "config")))
                Directory.Delete(Path.Combine(InstallerFolder, "config"), true);
        }
    }
}
