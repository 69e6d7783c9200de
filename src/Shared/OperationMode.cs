/*
 * Derives process-wide settings from marker files in the application's base directory. local.txt
 * selects Local mode, shadow.txt moves the service addresses to the alternate host, trace.txt
 * turns on trace mode, and server.txt redirects the addresses to another base. Results are cached
 * in static fields, so a file added or removed after the first read has no effect. The exceptions
 * are Get, which re-checks local.txt while the mode is still Online, and OnServer, which keeps
 * looking for server.txt until it finds one.
 */
using System.IO;
using System;

namespace Shared
{
    public static class OperationMode
    {
        private static OperationModeEnum s_Mode = OperationModeEnum.Online;
        private static bool? s_Shadow;
        private static bool? s_Trace;
        private static Uri s_Server;

        public static OperationModeEnum Get()
        {
            if (s_Mode == OperationModeEnum.Online)
            {
                s_Mode = File.Exists(AppDomain.CurrentDomain.BaseDirectory + "local.txt") ? OperationModeEnum.Local : OperationModeEnum.Online;
            }
            return s_Mode;
        }

        public static bool IsShadowMode
        {
            get
            {
                if (!s_Shadow.HasValue)
                {
                    s_Shadow = File.Exists(AppDomain.CurrentDomain.BaseDirectory + "shadow.txt");
                }
                return s_Shadow.Value;
            }
        }

        /// <summary>
        /// Both address properties choose a host by IsShadowMode, then pass the address through
        /// OnServer.
        /// </summary>
        public static string ServerUrl
        {
            get
            {
                if (!IsShadowMode)
                {
                    return OnServer("https://ws.vendor.example/VersionManagement/v1/basic");
                }
                else
                {
                    return OnServer("https://services-test.vendor.example/VersionManagement/v1/basic");
                }
            }
        }

        public static string LoggingServerUrl
        {
            get
            {
                if (!IsShadowMode)
                {
                    return OnServer("https://ws.vendor.example/Logging/v1/basic");
                }
                else
                {
                    return OnServer("https://services-test.vendor.example/Logging/v1/basic");
                }
            }
        }

        /// <summary>
        /// server.txt beside the exe, holding a base address such as http://127.0.0.1:8080,
        /// replaces the scheme and host of the service addresses; without it they stand.
        /// </summary>
        private static string OnServer(string url)
        {
            if (s_Server == null && File.Exists(AppDomain.CurrentDomain.BaseDirectory + "server.txt"))
            {
                // The trimmed file text must be an absolute URI, or the Uri constructor throws to
                // whoever read ServerUrl or LoggingServerUrl.
                s_Server = new Uri(File.ReadAllText(AppDomain.CurrentDomain.BaseDirectory + "server.txt").Trim());
            }
            if (s_Server == null)
            {
                return url;
            }
            return new UriBuilder(url) { Scheme = s_Server.Scheme, Host = s_Server.Host, Port = s_Server.Port }.Uri.ToString();
        }

        public static bool IsTraceMode
        {
            get
            {
                if (!s_Trace.HasValue)
                {
                    s_Trace = File.Exists(AppDomain.CurrentDomain.BaseDirectory + "trace.txt");
                }
                return s_Trace.Value;
            }
        }
    }    
}
