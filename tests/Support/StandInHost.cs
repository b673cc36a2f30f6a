using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Core;
using StandInServer;

namespace LantaRel.Tests
{
    /// <summary>
    /// Hosts the stand-in server (stubs/StandInServer) in the test process on a free loopback port, once
    /// per run, and points every outbound request of Core at it.
    /// </summary>
    public static class StandInHost
    {
        private static readonly object Sync = new object();
        private static StandIn _server;

        public static string RepoRoot
        {
            get
            {
                DirectoryInfo dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
                while (!File.Exists(Path.Combine(dir.FullName, "LantaRel.sln")))
                {
                    dir = dir.Parent;
                }
                return dir.FullName;
            }
        }

        public static StandIn Server
        {
            get
            {
                lock (Sync)
                {
                    if (_server == null)
                    {
                        TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
                        probe.Start();
                        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
                        probe.Stop();
                        _server = new StandIn();
                        _server.Start(port, Path.Combine(RepoRoot, "stubs", "StandInServer", "data"));
                        ContentFetcher.OutboundRequestBase = "http://127.0.0.1:" + port;
                    }
                    return _server;
                }
            }
        }

        /// <summary>
        /// A new empty folder under the temporary folder.
        /// </summary>
        public static string NewTempFolder()
        {
            string dir = Path.Combine(Path.GetTempPath(), "lantarel-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }
    }
}
