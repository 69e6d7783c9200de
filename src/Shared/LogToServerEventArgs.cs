/*
 * Carries log text, log type, device info and a sync flag through an event. Those four are fixed
 * at construction, while Success can be set afterwards.
 */
using System;
using Connex;

namespace Shared
{
    public class LogToServerEventArgs : EventArgs
    {
        public LogToServerEventArgs(string data, Connex.LogServer.LogType logType, DeviceInfo deviceInfo, bool sync)
        {
            Data = data;
            LogType = logType;
            Sync = sync;
            DeviceInfo = deviceInfo;
        }

        public string Data { get; }

        public Connex.LogServer.LogType LogType { get; }

        public bool Sync { get; }

        public DeviceInfo DeviceInfo { get; }

        public bool Success { get; set; }
    }
}
