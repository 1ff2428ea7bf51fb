using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;

namespace Obdalia.Int.Platform.BSPSAPB1SL.Tests
{
    /// <summary>
    /// Starts the Service Layer stand-in on a free port of this machine with the test's own data,
    /// and stops it when the test is done.
    /// </summary>
    public sealed class StandIn : IDisposable
    {
        private readonly Process _process;
        private readonly string _dataFile;
        public int Port { get; }

        public StandIn(string json)
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            _dataFile = Path.GetTempFileName();
            File.WriteAllText(_dataFile, json);
            string dll = Path.Combine(Root, "stubs", "ServiceLayer", "bin", "Debug", "net10.0", "ServiceLayer.dll");
            _process = Process.Start(new ProcessStartInfo("dotnet", $"\"{dll}\" --port {Port} --data \"{_dataFile}\"")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
            });
            string line;
            while ((line = _process.StandardOutput.ReadLine()) != null && !line.StartsWith("listening")) { }
            if (line == null) throw new Exception("The Service Layer stand-in did not start.");
        }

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
