using System.IO;
using System;

namespace Shared
{
    public static class OperationMode
    {
        private static OperationModeEnum s_Mode = OperationModeEnum.Online;
        private static bool? s_Shadow;
        private static bool? s_Trace;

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

        public static string ServerUrl
        {
            get
            {
                if (!IsShadowMode)
                {
                    return "https://ws.vendor.example/VersionManagement/v1/basic";
                }
                else
                {
                    return "https://services-test.vendor.example/VersionManagement/v1/basic";
                }
            }
        }

        public static string LoggingServerUrl
        {
            get
            {
                if (!IsShadowMode)
                {
                    return "https://ws.vendor.example/Logging/v1/basic";
                }
                else
                {
                    return "https://services-test.vendor.example/Logging/v1/basic";
                }
            }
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
