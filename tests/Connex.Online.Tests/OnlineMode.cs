using System;
using System.IO;
using System.Net;
using System.Net.Sockets;

namespace Connex.Tests
{
    public static partial class App
    {
        /// <summary>The vendor server stand-in (stubs/server), on a free loopback port, with its own data folder.</summary>
        public static VendorServer.Server Server;
        public static int Port;
        public static string ServerData;

        /// <summary>A statistics file left in the temp folder before the program starts.</summary>
        public static readonly string StatisticsSerial = "STATS" + Guid.NewGuid().ToString("N").Substring(0, 8).ToUpperInvariant();
        public static readonly string StatisticsFile = Path.Combine(Path.GetTempPath(), "connex_statistics__" + StatisticsSerial + ".xml");

        /// <summary>No local.txt: Online mode; server.txt points the program at the stand-in.</summary>
        static partial void Prepare(string baseDir)
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            // Each run gets a new folder, so the files the tests write never touch the copied
            // source files.
            ServerData = Path.Combine(Path.GetTempPath(), "connex-server-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(ServerData);
            foreach (var file in Directory.GetFiles(Path.Combine(baseDir, "server")))
                File.Copy(file, Path.Combine(ServerData, Path.GetFileName(file)));
            // Any log.txt that was copied along is removed, so log searches see only this run's
            // lines.
            File.Delete(Path.Combine(ServerData, "log.txt"));
            // client.txt has to exist before the first CheckClientVersion request, because
            // answering it reads that file.
            SetClients("1.0.0", "1.0.0");
            StartServer();
            File.WriteAllText(Path.Combine(baseDir, "server.txt"), "http://127.0.0.1:" + Port);
            File.WriteAllText(StatisticsFile, "<StatisticsData><SerialNumber>" + StatisticsSerial + "</SerialNumber><Side>TX</Side>" +
                "<Subregion>INDOOR</Subregion><Bandwidth>_20M</Bandwidth><ProductID>CXGND01</ProductID><Data>1,2,3,4</Data></StatisticsData>");
        }

        public static void StartServer()
        {
            // A new Server is created on the same port and folder each time, because a closed
            // HttpListener cannot be started again.
            Server = new VendorServer.Server(Port, ServerData);
            Server.Start();
        }

        public static void SetClients(string newest, string oldest)
        {
            // This writes two lines, newest and then oldest, in the "name VERSION" form that
            // ClientStatus splits on a space.
            File.WriteAllLines(Path.Combine(ServerData, "client.txt"), new[] { "newest " + newest, "oldest " + oldest });
        }

        public static void SetFirmware(string line)
        {
            // The whole file is replaced by the given line plus a fixed CXAIR01 entry at 2.1.5
            // with no version file ("-").
            File.WriteAllLines(Path.Combine(ServerData, "firmware.txt"), new[] { line, "CXAIR01 2.1.5 -" });
        }

        public static string Log()
        {
            var log = Path.Combine(ServerData, "log.txt");
            // The log is empty until the first SendLogMessage request creates the file.
            return File.Exists(log) ? File.ReadAllText(log) : string.Empty;
        }
    }
}
