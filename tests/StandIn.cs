using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;

// The tests run one at a time, each with its own stand-in.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Obdalia.Int.Platform.BSPSAPB1SL.Tests
{
    /// <summary>
    /// Starts the Service Layer stand-in on a free port of this machine with the test's own data,
    /// and stops it when the test is done.
    /// </summary>
    public sealed class StandIn : IDisposable
    {
        private Process _process;
        private readonly string _dataFile;
        public int Port { get; }

        public StandIn(string json)
        {
            _dataFile = Path.GetTempFileName();
            File.WriteAllText(_dataFile, json);
            string dll = Path.Combine(Root, "stubs", "ServiceLayer", "bin", "Debug", "net10.0", "ServiceLayer.dll");
            // A port is used once per test run: the plug-in's pooled connections to a stopped stand-in would be
            // taken for a new one on the same port. A start that fails (the port taken meanwhile) tries another.
            for (int attempt = 0; ; attempt++)
            {
                lock (Used)
                {
                    do
                    {
                        var listener = new TcpListener(IPAddress.Loopback, 0);
                        listener.Start();
                        Port = ((IPEndPoint)listener.LocalEndpoint).Port;
                        listener.Stop();
                    } while (!Used.Add(Port));
                }
                _process = Process.Start(new ProcessStartInfo("dotnet", $"\"{dll}\" --port {Port} --data \"{_dataFile}\"")
                {
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                });
                string line;
                while ((line = _process.StandardOutput.ReadLine()) != null && !line.StartsWith("listening")) { }
                if (line != null) break;
                _process.WaitForExit();
                if (attempt == 2) throw new Exception("The Service Layer stand-in did not start.");
            }
        }

        private static readonly HashSet<int> Used = new HashSet<int>();

        /// <summary>The repository root, found from the test assembly's folder upwards.</summary>
        public static string Root
        {
            get
            {
                var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
                while (!File.Exists(Path.Combine(dir.FullName, "README.md"))) dir = dir.Parent;
                return dir.FullName;
            }
        }

        public void Dispose()
        {
            if (!_process.HasExited) _process.Kill();
            _process.WaitForExit();
            File.Delete(_dataFile);
        }
    }
}
