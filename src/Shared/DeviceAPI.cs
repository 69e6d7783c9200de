/*
 * Drives a USB device through a framed request/response protocol and exposes its properties,
 * settings and firmware upgrade. StartReadingDevice runs a background loop that feeds every
 * received byte to a shared parser. A sending method stores the expected command byte in that
 * parser, writes the frame, and blocks on _stopped until the loop signals the matching reply;
 * responseEvent then lets the loop reset the parser, so the reader must be running before any
 * command can get an answer. The Get and Update methods fill DeviceInfo from these exchanges, the
 * Set methods write storage cells, and _BurnFW writes a multi-section package in a fixed order:
 * hex firmware lines, a chunked image paced by the device, the XML configuration and a version
 * cell. Device statistics are saved as XML files in the temp folder, and a separate loop forwards
 * them through ServerLogged and deletes the ones that were accepted.
 */
using System;
using System.Collections.Generic;

using System.IO;

using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Linq.Expressions;
using System.Text.RegularExpressions;

using System.Xml;
using System.Xml.Serialization;
using System.Diagnostics;
using Connex.LogServer;
using Connex;

namespace Shared
{
    public class DeviceAPI
    {
        /// <summary>
        /// Negative results shared by the getters. INVALID_DATA means the exchange succeeded but
        /// the reply had the wrong shape. INVALID_WRITE means the exchange itself failed;
        /// GetAmnVersion also returns it for an unknown board side, and GetBootloaderVersion for a
        /// short reply. INVALID_DEVICE_TYPE means the value exists only on a transmitter board.
        /// </summary>
        private const int ERROR_INVALID_DATA = -555;
        private const int ERROR_INVALID_WRITE = -556;
        private const int ERROR_INVALID_DEVICE_TYPE = -557;

        /// <summary>
        /// Raised with true when the USB device connects and false when it disconnects, but neither
        /// is raised while UpdateInProgress is true.
        /// </summary>
        public event Action<bool> UpdateUIEvent;
        /// <summary>
        /// Carries the stage, a message and a percentage; failures are reported with percentage 0.
        /// It is invoked without a null check, so a subscriber must be attached before BurnFW,
        /// write_mac or the configuration methods run.
        /// </summary>
        public event Action<UpgradeStages, string, int> NotifyProgress;

        public event Action<List<RegisteredDeviceInfo>, DeviceInfo> RegisteredReceiversChanged;

        public event EventHandler<LogToServerEventArgs> ServerLogged;
        /// <summary>
        /// Rebuilt by UpdateRegisteredReceivers. After that call it can be the same list object as
        /// DeviceInfo.RegisteredDevices.
        /// </summary>
        public List<RegisteredDeviceInfo> RegisteredReceiversList;
        /// <summary>
        /// Shared by the reader loop, which feeds it bytes and resets it, and by the senders, which
        /// set desired_command and copy CommandData; resets and copies are done under _syncObj.
        /// </summary>
        private readonly Parser _parser = new Parser();
        /// <summary>
        /// Set by the reader loop when a complete reply for desired_command has been parsed;
        /// GetResponse waits on it with a per-command timeout.
        /// </summary>
        private readonly AutoResetEvent _stopped = new AutoResetEvent(false);
        /// <summary>
        /// Set by GetResponse after the reply data has been taken, so the reader loop may reset the
        /// parser and continue.
        /// </summary>
        private readonly AutoResetEvent responseEvent = new AutoResetEvent(false);
        private readonly object _syncObj = new object();
        private readonly UsbConnection _connection;
        public DeviceInfo DeviceInfo = new DeviceInfo();
        /// <summary>
        /// Set by Connection_UsbConnected only while UpdateInProgress is true; the restart methods
        /// and _BurnFW wait on it for the device to come back.
        /// </summary>
        public AutoResetEvent WaitingForDeviceEvent = new AutoResetEvent(false);
        /// <summary>
        /// File-name prefix of the saved statistics files; SendStatisticsToServer finds them with
        /// this prefix followed by a wildcard.
        /// </summary>
        private const string STATISTICS_PREFIX = "connex_statistics_";
        /// <summary>
        /// Serialises writing a statistics file in ReadUserStatistics with reading one in
        /// SendStatisticsFile, so a file is not read while it is being written.
        /// </summary>
        private readonly object m_StatisticsLock = new object();
        public bool UpdateInProgress { get; set; }

        /// <summary>
        /// Creates the connection, starts the statistics upload loop on a worker task and hooks the
        /// USB events. Reading replies does not start here; StartReadingDevice must be called
        /// separately.
        /// </summary>
        public DeviceAPI()
        {
            _connection = new UsbConnection();
            Task.Factory.StartNew(SendStatisticsToServer);

            _connection.UsbOpened += Connection_UsbConnected;
            _connection.UsbDisconnected += Connection_UsbDisconnected;
        }

        /// <summary>
        /// During an update a reconnect only releases whoever waits on WaitingForDeviceEvent, for
        /// example after a restart command, and the UI is left alone.
        /// </summary>
        void Connection_UsbConnected()
        {
            if (UpdateInProgress)
            {
                WaitingForDeviceEvent.Set();
                return;
            }
            if (UpdateUIEvent != null)
                UpdateUIEvent(true);
        }

        /// <summary>
        /// A disconnect during an update is expected, since the device restarts, so the UI is not
        /// told.
        /// </summary>
        void Connection_UsbDisconnected()
        {
            if (!UpdateInProgress)
            {
                if (UpdateUIEvent != null)
                    UpdateUIEvent(false);
            }
        }


        /// <summary>
        /// Raises ServerLogged with this object as sender, whatever sender is passed in. The
        /// handler is copied first so an unsubscribe on another thread between the check and the
        /// call cannot cause a null call.
        /// </summary>
        protected virtual void OnServerLogged(object sender, LogToServerEventArgs e)
        {
            var handler = ServerLogged;
            if (handler != null) handler(this, e);
        }

        public bool DeviceIsPresent()
        {
            return _connection.DeviceIsAvailable();
        }

        /// <summary>
        /// Starts an endless worker task that reads 64-byte reports and parses them; it should be
        /// started once, because a second loop would share the same parser.
        /// </summary>
        public void StartReadingDevice()
        {
            Task.Factory.StartNew(() =>
            {
                const int length = 64;
                var readBuffer = new byte[length];
                while (true)
                {
                    // The buffer is cleared before each read so bytes from an earlier report
                    // cannot be parsed as part of a shorter new one.
                    Array.Clear(readBuffer, 0, readBuffer.Length);

                    int read = _connection.ReadRaw(readBuffer, readBuffer.Length);
                    if (read > 0)
                    {
                        // The last byte of a report gives the number of valid bytes, capped at the
                        // buffer size, and parsing starts at index 2. For example, a last byte of
                        // 12 parses bytes 2 to 11; a value of 2 or less parses nothing.
                        int count = Math.Min(readBuffer[readBuffer.Length - 1], readBuffer.Length);
                        for (var i = 2; i < count; i++)
                        {
                            _parser.Parse(readBuffer[i]);
                            if (_parser.foundCommand())
                            {
                                // A reply to the awaited command wakes the sender through
                                // _stopped, then waits up to 5 s for the sender to copy the data.
                                // responseEvent is cleared first so a signal left from an earlier
                                // timed-out wait cannot release the loop early. A reply to any
                                // other command skips this and only resets the parser.
                                if (_parser.last_command == _parser.desired_command)
                                {
                                    responseEvent.Reset();
                                    _stopped.Set();
                                    responseEvent.WaitOne(5000);
                                }
                                // Resetting _stopped here clears a signal that no waiting sender
                                // consumed, for example after the sender timed out, so the next
                                // command cannot return at once with stale data.
                                lock (_syncObj)
                                {
                                    _parser.Reset();
                                    _stopped.Reset();
                                }

                            }
                            else if (_parser.foundTrace())
                            {
                                // Trace frames are decoded into one console line. Byte 0 gives the
                                // direction, byte 1 the severity, bytes 2 and 3 a big-endian
                                // number, and byte 4 the number of value entries that follow from
                                // byte 5. A trace of five bytes or fewer prints only the prefix
                                // and a newline.
                                String traceStr = @"TRACE: ";
                                byte[] traceData = _parser.TraceData.ToArray();

                                if (traceData.Length > 5)
                                {
                                    traceStr += (traceData[0]==0xAA)?"TX ":                                                     (traceData[0]==0xBB)?"RX ": "?? ";
                                    traceStr += (traceData[1]==0x00)?"INFO ":
                                                (traceData[1]==0x01)?"WARNING ":
                                                (traceData[1]==0x02)?"ERROR ":
                                                (traceData[1]==0x03)?"FATAL ERROR ":"??? ";
                                    // Integer addition happens before the string concatenation.
                                    // For example, bytes 0x01 and 0x02 give 258 followed by a
                                    // space.
                                    traceStr += (traceData[2]<<8)+traceData[3]+" ";

                                    // tlvIndex is the offset of the current entry relative to byte
                                    // 5; each entry is a type byte, a big-endian two-byte length
                                    // and the value bytes.
                                    int tlvIndex = 0;
                                    for(int n=0; n<traceData[4]; n++)
                                    {
                                        if (8 + tlvIndex > traceData.Length)
                                        {
                                            break;
                                        }
                                        // The declared length is clipped to the bytes left in the
                                        // trace, and an entry shorter than four bytes stops
                                        // decoding, because a 32-bit value is read from it.
                                        int valueLength = Math.Min((traceData[6+tlvIndex]<<8)+traceData[7+tlvIndex],traceData.Length - 8 - tlvIndex);
                                        if (valueLength < 4)
                                        {
                                            break;
                                        }
                                        // Entries of type 0x00 or 0x03 are wrapped in quotes and
                                        // all other types in brackets.
                                        traceStr += (traceData[5+tlvIndex]==0x00)||(traceData[5+tlvIndex]==0x03)?"\" ":"[";
                                        byte[] valueData = new byte[valueLength];
                                        for(int k=0; k<valueLength; k++)
                                        {
                                            valueData[k] = traceData[8+k+tlvIndex];
                                        }
                                        // Reversing on a little-endian host makes ToInt32 read the
                                        // value as big-endian. For example, the value bytes 00 00
                                        // 01 00 print as 256, so a full trace AA 02 01 02 01 01 00
                                        // 04 00 00 01 00 gives "TRACE: TX ERROR 258 [256] ".
                                        if(BitConverter.IsLittleEndian)
                                        {
                                            Array.Reverse(valueData);
                                        }
                                        int value = BitConverter.ToInt32(valueData,0);
                                        traceStr += value;
                                        traceStr += (traceData[5+tlvIndex]==0x00)||(traceData[5+tlvIndex]==0x03)?"\" ":"] ";
                                        // The next entry starts after the type byte, the two
                                        // length bytes and the value, which is 3 plus valueLength.
                                        tlvIndex += 3+valueLength;
                                    }
                                }
                                else
                                {
                                    traceStr += Environment.NewLine;
                                }
                                Console.WriteLine(traceStr);
                                lock (_syncObj)
                                {
                                    _parser.Reset();
                                }
                            }
                        }
                        // A trace that is still incomplete at the end of a report is dropped, so a
                        // partial trace never continues into the next report.
                        if (_parser.seemsTrace())
                        {
                            if (!_parser.foundTrace())
                            {
                                lock (_syncObj)
                                {
                                    _parser.Reset();
                                }
                            }
                        }
                    }
                    // Any negative read result other than -7 triggers Reconnect(10); -7 simply
                    // loops back to read again.
                    if (read < 0)
                    {
                        if (read != -7)
                        {
                            _connection.Reconnect(10);
                        }
                        continue;
                    }

                }
// ReSharper disable FunctionNeverReturns
            });
// ReSharper restore FunctionNeverReturns
        }

        /// <summary>
        /// Rebuilds the list on every call but queries the device only for a transmitter board with
        /// a known registered-device list; in any other case the list is left empty.
        /// DeviceInfo.RegisteredDevices is replaced only when the count differs, so a list of the
        /// same length but with different entries is kept.
        /// </summary>
        public void UpdateRegisteredReceivers()
        {
            RegisteredReceiversList = new List<RegisteredDeviceInfo>();
            if (DeviceInfo != null && DeviceInfo.RegisteredDevices != null&&DeviceInfo.BoardSide == SIDE.TX)
            {
                GetRegisteredDevices(out RegisteredReceiversList);

                if (DeviceInfo.RegisteredDevices.Count != RegisteredReceiversList.Count)
                {
                    DeviceInfo.RegisteredDevices = RegisteredReceiversList;
                }
            }
        }

        /// <summary>
        /// Refreshes DeviceInfo in a fixed order. The board side comes first because later getters
        /// check it. An unknown side stops the refresh, and a device in bootloader mode yields only
        /// its product ID. SBus fail-safe data is read only when the package version's major number
        /// is at least 2. The statistics read runs last, on its own task, because it copies the
        /// serial number, side, subregion, bandwidth and product ID that were filled in before it.
        /// </summary>
        public void UpdateDevice()
        {
            Trace.WriteLine("Initializing device");
            DeviceInfo.Clear();
            UpdateBoardType();
            if (DeviceInfo.BoardSide == SIDE.UNKNOWN)
            {
                return;
            }

            UpdateisBootLoader();
            if (DeviceInfo.InBootMode != null)
                if (DeviceInfo.InBootMode == true)
                {
                    UpdateProductID();
                    return;
                }

            UpdateAppVersion();
            UpdateProductID();
            UpdateRegion();
            UpdateSubRegion();
            UpdateSBusRate();
            UpdateBandwidth();
            UpdateAvailableBandwidth();
            UpdateAmnVersion();
            if (DeviceInfo.AmnVersion.Major >= 2)
                UpdateSBusData();
            UpdateSerial();
            UpdateAppProtocol();
            UpdateFrequencies();
            UpdateRegisteredReceivers();
            ReadUserStatistics();
        }

        /// <summary>
        /// Asks for the board type up to retries times, sleeping 500 ms after each failed or
        /// malformed reply. A well-formed single byte that is neither TX nor RX returns UNKNOWN at
        /// once without retrying; retries of 0 or less returns UNKNOWN without asking.
        /// </summary>
        public SIDE GetDeviceType(int retries = 10)
        {
            for (var i = 0; i < retries; i++)
            {
                byte[] data;
                if (SendCommandAndGetResponse(APPLICATION_COMMANDS.GET_APP_BOARD_TYPE, null, null, out data) >= 0) 
                {
                    if (data != null && data.Length == 1)
                    {
                        if (data[0] != (byte)SIDE.TX && data[0] != (byte)SIDE.RX)
                        {
                            return SIDE.UNKNOWN;
                        }
                        return (SIDE)data[0];
                    }
                }

                Thread.Sleep(500);
            }
            return SIDE.UNKNOWN;
        }

        /// <summary>
        /// Tries up to three times with no delay. It returns 0 or 1 from a one-byte reply,
        /// ERROR_INVALID_DATA for any other byte value, and ERROR_INVALID_WRITE when no attempt
        /// produced a one-byte reply.
        /// </summary>
        public int isBootLoader()
        {
            for (var i = 0; i < 3; i++)
            {
                byte[] data;
                if (SendCommandAndGetResponse(APPLICATION_COMMANDS.IS_BOOTLDR, null, null, out data) >= 0)
                    if (data != null && data.Length == 1)
                    {
                        if (data[0]!= 0x00 && data[0]!= 0x01)
                        {
                            return ERROR_INVALID_DATA;
                        }
                        return data[0];
                    }
            }
            return ERROR_INVALID_WRITE;
        }

        /// <summary>
        /// A reply of three or more bytes gives major, minor and build. The revision stays
        /// undefined (-1), which matters when the result is compared with four-part versions in
        /// GetAppProtocol.
        /// </summary>
        public int GetAppVersion(out Version version)
        {
            version = new Version(0, 0, 0, 0);
            byte[] data;
            if (SendCommandAndGetResponse(APPLICATION_COMMANDS.GET_APP_VERSION, null, null, out data) >= 0)
            {
                if (data != null && data.Length > 2)
                {
                    version = new Version(data[0], data[1], data[2]);
                    return data.Length;
                }
                return ERROR_INVALID_DATA;
            }
            return ERROR_INVALID_WRITE;
        }

        /// <summary>
        /// Reply bytes up to the first zero are taken as characters. A result that is empty or
        /// contains anything other than ASCII letters and digits becomes "N/A", yet the reply
        /// length is still returned, so UpdateProductID stores "N/A".
        /// </summary>
        public int GetProductID(out string productID)
        {
            productID = string.Empty;
            byte[] data;
            if (SendCommandAndGetResponse(APPLICATION_COMMANDS.RM_EEDID_COMMAND, null, null, out data) >= 0)
            {
                if (data != null && data.Length != 0)
                {
                    var strBuilder = new StringBuilder();
                    foreach (var t in data)
                    {
                        if (t == 0x00)
                        {
                            break;
                        }
                        strBuilder.Append((char)t);
                    }
                    productID = strBuilder.ToString();
                    if (!Regex.IsMatch(productID, "^[a-zA-Z0-9]+$"))
                    {
                        productID = "N/A";
                    }
                    return data.Length;
                }
                else
                {
                    return ERROR_INVALID_DATA;
                }
            }
            return ERROR_INVALID_WRITE;
        }

        /// <summary>
        /// The region is the single reply byte cast to the enum, with no range check; any other
        /// reply length leaves UNKNOWN. GetSubRegion below follows the same pattern.
        /// </summary>
        public int GetRegion(out Region region)
        {
            region = Region.UNKNOWN;
            byte[] data;
            if (SendCommandAndGetResponse(APPLICATION_COMMANDS.RM_IR_COMMAND, new[] { (int)IR_CODE.IR_DEVICE_REGION }, null, out data) >= 0)
            {
                if (data != null && data.Length == 1)
                {
                    region = (Region)data[0];
                    return data.Length;
                }
                return ERROR_INVALID_DATA;
            }
            return ERROR_INVALID_WRITE;
        }

        public int GetSubRegion(out SubRegion subregion)
        {
            subregion = SubRegion.UNKNOWN;
            byte[] data;
            if (SendCommandAndGetResponse(APPLICATION_COMMANDS.RM_IR_COMMAND, new[] { (int)IR_CODE.IR_DEVICE_SUBREGION }, null, out data) >= 0)
            {
                if (data != null && data.Length == 1)
                {
                    subregion =(SubRegion)data[0];
                    return data.Length;
                }
                return ERROR_INVALID_DATA;
            }
            return ERROR_INVALID_WRITE;
        }

        /// <summary>
        /// Only a transmitter has an SBus rate. The first two reply bytes are read as a 16-bit
        /// value in host byte order, the same order SetSBusRate writes with BitConverter.GetBytes.
        /// </summary>
        public int GetSBusRate(out int SBusRate)
        {
            SBusRate = 0;
            if (DeviceInfo.BoardSide == SIDE.TX)
            {
                byte[] data;
                if (SendCommandAndGetResponse(APPLICATION_COMMANDS.RM_IR_COMMAND, new[] { (int)IR_CODE.EE_SBUS_RATE_ADDR }, null, out data) >= 0)
                {
                    if (data != null && data.Length != 0)
                    {
                        SBusRate = BitConverter.ToInt16(data, 0);
                        return data.Length;
                    }
                    return ERROR_INVALID_DATA;
                }
                return ERROR_INVALID_WRITE;
            }
            return ERROR_INVALID_DEVICE_TYPE;
        }

        /// <summary>
        /// Transmitter only; the bandwidth is the single reply byte and is later cast to Bandwidth
        /// by UpdateBandwidth.
        /// </summary>
        public int GetBandwidth(out int bandwidth)
        {
            bandwidth = 0;
            if (DeviceInfo.BoardSide == SIDE.TX)
            {
                byte[] data;
                if (SendCommandAndGetResponse(APPLICATION_COMMANDS.RM_IR_COMMAND, new[] { (int)IR_CODE.EE_BANDWIDTH_ADDR }, null, out data) >= 0)
                {
                    if (data != null && data.Length == 1)
                    {
                        bandwidth = data[0];
                        return data.Length;
                    }
                    return ERROR_INVALID_DATA;
                }
                return ERROR_INVALID_WRITE;
            }
            return ERROR_INVALID_DEVICE_TYPE;
        }

        /// <summary>
        /// The raw reply is turned into text by Utils.ToSerialNumber; UpdateSerial later trims
        /// trailing zero characters.
        /// </summary>
        public int GetSerial(out string serial)
        {
            serial = string.Empty;
            byte[] data;
            if (SendCommandAndGetResponse(APPLICATION_COMMANDS.MAC_READ, new[] { 0x30, 0x40 }, null, out data) >= 0)
            {
                if (data != null && data.Length != 0)
                {
                    serial = Utils.ToSerialNumber(data);
                    return data.Length;
                }
                return ERROR_INVALID_DATA;
            }
            return ERROR_INVALID_WRITE;
        }

        /// <summary>
        /// The version lives in a different storage cell on TX and RX boards, so the side must
        /// already be known. For an unknown side nothing is sent and ERROR_INVALID_WRITE is
        /// returned.
        /// </summary>
        public int GetAmnVersion(out Version AmnVersion)
        {
            AmnVersion = new Version(0, 0, 0, 0);
            if (DeviceInfo.BoardSide == SIDE.TX || DeviceInfo.BoardSide == SIDE.RX)
            {
                var cell = DeviceInfo.BoardSide == SIDE.TX ? (int)STORAGE_CELL_TX.OBDAFEN_PACKAGE_VERSION : (int)STORAGE_CELL_RX.OBDAFEN_PACKAGE_VERSION;
                byte[] data;
                if (SendCommandAndGetResponse(APPLICATION_COMMANDS.STORAGE_GET_CELL, new[] { cell }, null, out data) >= 0)
                {
                    if (data != null && data.Length > 2)
                    {
                        AmnVersion = new Version(data[0], data[1], data[2]);
                        return data.Length;
                    }
                    return ERROR_INVALID_DATA;
                }
            }
            return ERROR_INVALID_WRITE;
        }

        /// <summary>
        /// Sent before each user cell write by SetStorageCellbyID when the application protocol is
        /// 1 or lower.
        /// </summary>
        public int EnableUserConfigUpdate()
        {
            return SendCommandAndGetResponse(APPLICATION_COMMANDS.ENABLE_USER_CONFIGURATION_UPDATE, null, null);
        }

        #region Registered Devices

        /// <summary>
        /// Returns 0 whatever happens. A failed count read gives an empty list, and a failed
        /// per-device read leaves that field at its default while the entry is still added.
        /// </summary>
        public int GetRegisteredDevices(out List<RegisteredDeviceInfo> registeredDeviceList)
        {
            registeredDeviceList = new List<RegisteredDeviceInfo>();

            byte[] ans;
            var res = SendCommandAndGetResponse(APPLICATION_COMMANDS.MAC_READ, new[] { 0x3060, 0x02 }, null, out ans);
            int count = 0;
            
            // The count is the first byte of a two-byte reply; any other reply leaves it at 0.
            if (res >= 0 && ans != null && ans.Length == 2)
            {
                count = ans[0];
            }

            for (int device_index = 0; device_index < count; device_index++)
            {
                var rdi = new RegisteredDeviceInfo();
                rdi.BoardSide = SIDE.RX;
                rdi.State = StatusAssociation.ASSOSIATED;

                // Each device is selected by writing its index into a selector before the three
                // reads that follow, so the reads must stay after this write and in this loop.
                var deviceByte = Convert.ToByte(device_index & 0xFF);
                var devicedata = new byte[] { deviceByte };
                res = SendCommandAndGetResponse(APPLICATION_COMMANDS.MAC_WRITE, new[] { 0x3070, 0x01 }, devicedata);

                // The MAC is the first six bytes of the reply; UnregisterSingleDevice later sends
                // it back to identify the device.
                if (SendCommandAndGetResponse(APPLICATION_COMMANDS.MAC_READ, new[] { 0x3080, 0x24 }, null, out ans) >= 0)
                {
                    if (ans != null)
                    {
                        rdi.MacId = ans.Take(6).ToArray();
                    }
                }

                if (SendCommandAndGetResponse(APPLICATION_COMMANDS.MAC_READ, new[] { 0x31E0, 0x40 }, null, out ans) >= 0)
                {
                    if (ans != null && (ans.Length != 0))
                    {
                        rdi.Sn = Utils.ToSerialNumber(ans);
                    }
                }

                if (SendCommandAndGetResponse(APPLICATION_COMMANDS.EDID_GET_PROPS, null, null, out ans) >= 0)
                {
                    if (ans != null)
                    {
                        rdi.DeviceName = Encoding.UTF8.GetString(ans);
                    }
                }

                registeredDeviceList.Add(rdi);
            }
            return 0;
        }

        /// <summary>
        /// Returns the first reply byte, or 0 when the exchange fails. The value decides where the
        /// capability block is read and how the bandwidth list is built.
        /// </summary>
        byte GetMacSignature()
        {
            byte[] ans;
            var res = SendCommandAndGetResponse(APPLICATION_COMMANDS.MAC_READ, new[] {0x100}, new byte[] {1, 0}, out ans);
            if (res >= 0 && ans.Length > 0)
            {
                return ans[0];
            }
            return 0;
        }

        /// <summary>
        /// Returns the raw capability bytes read from an address chosen by the signature, or null
        /// when the write fails. The reply is passed back even when the wait for it timed out.
        /// </summary>
        byte[] GetMacSysCap()
        {
            int adr = 0xA0;
            if (GetMacSignature() >= 3)
                adr = 0xF0;
            byte[] ans = null;
            SendCommandAndGetResponse(APPLICATION_COMMANDS.MAC_READ, new[] {adr}, new byte[] {8, 0}, out ans);
            return ans;
        }
        #endregion

        int GetAppProtocol()
        {
            int app_protocol;
            try
            {
                Version ver;
                GetAppVersion(out ver);
                if (ver > new Version("3.12.4.0")) //first build with additional protocol API
                {
                    byte[] versionGetResult;
                    SendCommandAndGetResponse(APPLICATION_COMMANDS.GET_APP_PROTOCOL_VERSION, null, null, out versionGetResult);
                    app_protocol = versionGetResult[0];
                }
                else if (ver > new Version("3.10.0.0"))
                {
                    app_protocol = 1;
                }
                else
                {
                    app_protocol = 0;
                }
            }
            catch (Exception)
            {
                app_protocol = -1;
            }
            return app_protocol;
        }

        /// <summary>
        /// Reads the fixed-frequency setting as four bytes in host byte order, matching
        /// SetFixedFrequency. 0 means success; exceptions such as a reply shorter than four bytes
        /// become ERROR_INVALID_WRITE.
        /// </summary>
        int GetFixedFrequency(out UInt32 freq)
        {
            freq = 0;
            try
            {
                byte[] bytes = null;
                if (SendCommandAndGetResponse(APPLICATION_COMMANDS.RM_IR_COMMAND, new[] { (int)IR_CODE.EE_FIXED_FREQUENCY_ON_OFF_ADDR }, null, out bytes) >= 0)
                {
                    if (bytes != null && bytes.Length!=0)
                    {
                        freq = BitConverter.ToUInt32(bytes, 0);
                        return 0;
                    }
                    else
                    {
                        return ERROR_INVALID_DATA;
                    }
                }
                else
                {
                    return ERROR_INVALID_WRITE;
                }
            }
            catch (Exception)
            {
                return ERROR_INVALID_WRITE;
            }
        }

        /// <summary>
        /// The count is the first reply byte. An empty or null reply throws and is turned into a
        /// count of 0 with result -1.
        /// </summary>
        int GetFrequencyCount(out int FrequencyCount)
        {
            try
            {
                FrequencyCount = 0;
                byte[] count;
                if (SendCommandAndGetResponse(APPLICATION_COMMANDS.TOTAL_NUMBER_OF_FREQUENCY, null, null, out count) >= 0)
                {
                    FrequencyCount = count[0];
                    return 0;
                }
                else
                {
                    return ERROR_INVALID_WRITE;
                }
            }
            catch (Exception)
            {
                FrequencyCount = 0;
                return -1;
            }
        }

        /// <summary>
        /// Returns the reply as text such as "0x01,0x2A," with a trailing comma, which is the form
        /// the Frequency constructor in UpdateFrequencies receives.
        /// </summary>
        int GetFrequencyInfo(int FrequencyIndex, out string FrequencyInfo)
        {
            FrequencyInfo = string.Empty;
            // The index travels as one byte, made by printing it in hex and parsing that back. For
            // example, 10 becomes "A" and then 0x0A. An index above 0xFF does not fit a byte, so
            // byte.Parse throws, and UpdateFrequencies catches that.
            List<byte> index = ConvertString(FrequencyIndex.ToString("X"));
            byte[] data;
            if (SendCommandAndGetResponse(APPLICATION_COMMANDS.GET_FREQUENCY_DATA_BY_INDEX, null, index.ToArray(), out data) >= 0)
            {
                foreach (var freq in data)
                {
                    FrequencyInfo += string.Format("0x{0:X2},", freq);
                }
                return 0;
            }
            else
            {
                return ERROR_INVALID_WRITE;
            }
        }

        /// <summary>
        /// Strips every "0x", splits on commas and parses each non-empty piece as a hex byte. For
        /// example, "0x01,0xFF," gives 01 FF; a piece over FF or with non-hex characters throws.
        /// </summary>
        private List<byte> ConvertString(string str)
        {
            var frequencyData = new List<byte>();
            str = str.Replace("0x", "");
            var arrStrings = str.Split(',');
            foreach (var arrString in arrStrings)
            {
                if (!string.IsNullOrEmpty(arrString))
                {
                    frequencyData.Add(byte.Parse(arrString, NumberStyles.AllowHexSpecifier));
                }
            }
            return frequencyData;
        }
        #region Update Methods
        /// <summary>
        /// Uses only two attempts, so a refresh on a device that is not answering fails after about
        /// one second of sleeping.
        /// </summary>
        public void UpdateBoardType()
        {
            DeviceInfo.BoardSide = GetDeviceType(2);
            Trace.WriteLine("Device Type : " + DeviceInfo.BoardSide);
        }

        /// <summary>
        /// Any negative error code counts as not in boot mode, the same as a reply of 0.
        /// </summary>
        public void UpdateisBootLoader()
        {
            DeviceInfo.InBootMode = isBootLoader() > 0;
            Trace.WriteLine("In bootmode : " + DeviceInfo.InBootMode);
        }

        /// <summary>
        /// The Update methods share one rule: the value is copied into DeviceInfo only when the
        /// getter returns a positive length, otherwise the earlier value stays, and the result is
        /// traced either way.
        /// </summary>
        public void UpdateAppVersion()
        {
            Version appVer;
            if (GetAppVersion(out appVer) > 0)
                DeviceInfo.AppVersion = appVer;
            Trace.WriteLine("App version : " + DeviceInfo.AppVersion);
        }

        public void UpdateProductID()
        {
            string productID;
            if (GetProductID(out productID) > 0)
                DeviceInfo.ProductID = productID;
            Trace.WriteLine("ProductID : " + DeviceInfo.ProductID);
        }

        public void UpdateRegion()
        {
            Region region;
            if (GetRegion(out region) > 0)
                DeviceInfo.Region = region;
            Trace.WriteLine("Region : " + DeviceInfo.Region);
        }

        public void UpdateSubRegion()
        {
            SubRegion subregion;
            if (GetSubRegion(out subregion) > 0)
                DeviceInfo.SubRegion = subregion;
            Trace.WriteLine("SubRegion : " + DeviceInfo.SubRegion);
        }

        public void UpdateSBusRate()
        {
            int sbusrate;
            if (GetSBusRate(out sbusrate) > 0)
                DeviceInfo.SBUSRate = sbusrate;
            Trace.WriteLine("SBusRate : " + DeviceInfo.SBUSRate);
        }

        /// <summary>
        /// Unlike the other Update methods, the result is stored even when the read fails, in which
        /// case the bandwidth becomes the enum value for 0.
        /// </summary>
        public void UpdateBandwidth()
        {
            int bandwidth;
            GetBandwidth(out bandwidth);

            DeviceInfo.Bandwidth = (Bandwidth)bandwidth;

            Trace.WriteLine("Bandwidth : " + DeviceInfo.Bandwidth);
        }

        /// <summary>
        /// With a signature of 3 or more, the list is built from capability bits: bit 5 of byte 0
        /// adds 20M and bit 6 of byte 5 adds 40M. For example, byte 0 = 0x20 and byte 5 = 0x40 give
        /// both, and a null or short reply gives an empty list. Older signatures offer both
        /// bandwidths without asking.
        /// </summary>
        public void UpdateAvailableBandwidth()
        {
            if (GetMacSignature() >= 3)
            {
                var adr = GetMacSysCap() ?? new byte[0];
                var bwl = new List<Bandwidth>();
                var byteIndex = 0; var bitIndex = 5;
                if (adr.Length > byteIndex && (adr[byteIndex] & (1 << bitIndex)) != 0)
                {
                    bwl.Add(Bandwidth._20M);
                }
                byteIndex = 5; bitIndex = 6;
                if(adr.Length>5)
                if ((adr[byteIndex] & (1 << bitIndex)) != 0)
                {
                    bwl.Add(Bandwidth._40M);
                }
                DeviceInfo.BandwidthList = bwl.ToArray();
            }
            else
            {
                DeviceInfo.BandwidthList = new[] { Bandwidth._20M, Bandwidth._40M};
            }
        }

        /// <summary>
        /// Trailing zero characters from the fixed-size serial field are trimmed before storing.
        /// </summary>
        public void UpdateSerial()
        {
            string serial;
            if (GetSerial(out serial) > 0)
                DeviceInfo.SerialNumber = serial.TrimEnd('\0');
            Trace.WriteLine("Serial : " + DeviceInfo.SerialNumber);

        }

        public void UpdateAmnVersion()
        {
            Version amnVersion;
            if (GetAmnVersion(out amnVersion) > 0)
                DeviceInfo.AmnVersion = amnVersion;
            Trace.WriteLine("AMN version : " + DeviceInfo.AmnVersion);
        }

        public void UpdateAppProtocol()
        {
            DeviceInfo.AppProtocol = GetAppProtocol();
        }

        /// <summary>
        /// Support is set to true by capability bit 2 of byte 5 and set to false when the current
        /// fixed frequency cannot be read; otherwise it keeps its earlier value. Any exception,
        /// such as a null or short capability reply, clears Frequencies and FixedFrequency.
        /// </summary>
        public void UpdateFrequencies()
        {
            try
            {
                var ADR = GetMacSysCap();
                var byteIndex = 5; var bitIndex = 2;
                if ((ADR[byteIndex] & (1 << bitIndex)) != 0)
                {
                    DeviceInfo.SupportFixedFrequencies = true;
                }
                UInt32 curr_freq;
                if (GetFixedFrequency(out curr_freq) < 0)
                {
                    DeviceInfo.SupportFixedFrequencies = false;
                }
                if (DeviceInfo.SupportFixedFrequencies)
                {
                    var frequencies = new Frequencies();
                    int freqcnt;
                    // A failed count leaves freqcnt at 0, so no frequencies are added and an empty
                    // set is stored.
                    GetFrequencyCount(out freqcnt);
                    string freqstr;
                    for (int freqindex = 0; freqindex < freqcnt; freqindex++)
                    {
                        GetFrequencyInfo(freqindex, out freqstr);
                        var frq = new Frequency(freqstr);
                        // Only entries of Normal type that are not Deny for transmit are kept.
                        if (frq.Type == (int)Frequency.TypeEnum.Normal && frq.TransmitType != (int)Frequency.TransmitTypeEnum.Deny) //not place holder or not rx only
                            frequencies.AddFrequency(frq);
                    }
                    DeviceInfo.Frequencies = frequencies;
                    // The value is shown in thousands using integer division. For example, 5180000
                    // becomes "5180", and the AUTO_FREQUENCY marker becomes "Auto".
                    DeviceInfo.FixedFrequency = curr_freq == Frequency.AUTO_FREQUENCY ? "Auto" : (curr_freq / 1000).ToString();
                    Trace.WriteLine("Frequency : " + DeviceInfo.FixedFrequency);
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine("Failed to get frequencies : " + ex);
                DeviceInfo.Frequencies = null;
                DeviceInfo.FixedFrequency = null;
            }
        }
        #endregion

        #region Private Methods

        /// <summary>
        /// Builds a payload of the 16-bit id, low byte first, followed by one byte for each
        /// comma-separated value, and sends it with cmd, which defaults to RM_CEC_COMMAND. For
        /// example, id 0x0123 with "0x10,5" sends 23 01 10 05. A value over 255, text that does not
        /// parse, or more than 98 values throws, and that is returned as -1.
        /// </summary>
        public int SetStorageCellbyVersion(int id, String param, APPLICATION_COMMANDS cmd = APPLICATION_COMMANDS.RM_CEC_COMMAND)
        {
            try
            {
                ushort i = 2;
                var buffer = new byte[100];

                var vals = param.Split(',');

                foreach (string val in vals)
                {
                    int index = val.IndexOf("0x");

                    if (index == -1)
                        index = val.IndexOf("0X");

                    // A value containing "0x" or "0X" is parsed as hex from after the prefix; any
                    // other value is parsed as a decimal integer.
                    int num = int.Parse(index != -1 ? val.Substring(index + 2, val.Length - index - 2) : val, index > -1 ? NumberStyles.HexNumber : NumberStyles.Integer);

                    buffer[i] = Convert.ToByte(num);
                    i++;
                }

                buffer[1] = (byte)((id & 0xFF00) >> 8);
                buffer[0] = (byte)(id & 0xFF);

                var arrTruncMsg = new byte[i];
                Array.Copy(buffer, arrTruncMsg, i);

                return SendCommandAndGetResponse(cmd, null, arrTruncMsg);
            }
            catch (Exception)
            {
                return -1;
            }
        }
        /// <summary>
        /// Same id header as the string overload, but the bytes are taken as they are and
        /// exceptions are not caught; WriteAmnVersion uses it.
        /// </summary>
        public int SetStorageCellByVersion(int id, byte[] data, APPLICATION_COMMANDS cmd)
        {
            var userData = new byte[data.Length + 2];

            userData[1] = (byte)((id & 0xFF00) >> 8);
            userData[0] = (byte)(id & 0xFF);

            Array.Copy(data, 0, userData, 2, data.Length);

            return SendCommandAndGetResponse(cmd, null, userData);
        }

        /// <summary>
        /// Writes a user cell. With application protocol 1 or lower, including -1 when the protocol
        /// could not be read, user updates are enabled first and cmd is sent. With a higher
        /// protocol, STORAGE_MODIFY_USER_CELL is sent and cmd is ignored.
        /// </summary>
        int SetStorageCellbyID(int cellID, byte[] data, APPLICATION_COMMANDS cmd = APPLICATION_COMMANDS.RM_CEC_COMMAND)
        {
            var userData = new byte[data.Length + 2];

            userData[1] = (byte)((cellID & 0xFF00) >> 8);
            userData[0] = (byte)(cellID & 0xFF);

            Array.Copy(data, 0, userData, 2, data.Length);

            if (DeviceInfo.AppProtocol <= 1)
            {
                if (EnableUserConfigUpdate() < 0)
                {
                    return -1;
                }
                return SendCommandAndGetResponse(cmd, null, userData);
            }
            else
            {
                return SendCommandAndGetResponse(APPLICATION_COMMANDS.STORAGE_MODIFY_USER_CELL, null, userData);
            }
        }

        /// <summary>
        /// Same id header, but RM_CEC_COMMAND is sent with no enable step and no protocol check;
        /// ConfigByID uses it.
        /// </summary>
        int SetFirmwareStorageCellbyID(int id, byte[] data)
        {
            var userData = new byte[data.Length + 2];

            userData[1] = (byte)((id & 0xFF00) >> 8);
            userData[0] = (byte)(id & 0xFF);

            Array.Copy(data, 0, userData, 2, data.Length);

            return SendCommandAndGetResponse(APPLICATION_COMMANDS.RM_CEC_COMMAND, null, userData);
        }

        /// <summary>
        /// Both overloads send STORAGE_CELL_MODIFY. The byte overload goes through
        /// SetStorageCellbyID, however, so on a protocol above 1 it sends STORAGE_MODIFY_USER_CELL
        /// instead.
        /// </summary>
        int SetStorageCellNew(int cellID, String data)
        {
            return SetStorageCellbyVersion(cellID, data, APPLICATION_COMMANDS.STORAGE_CELL_MODIFY);
        }
        int SetStorageCellNew(int cellID, byte[] data)
        {
            return SetStorageCellbyID(cellID, data, APPLICATION_COMMANDS.STORAGE_CELL_MODIFY);
        }

        /// <summary>
        /// Writes timeout, channel-update and channel cells in that order and stops at the first
        /// failure with ERROR_INVALID_DATA. A null device returns -1 without writing; success
        /// returns the last write result.
        /// </summary>
        public int SetSbusParameters(DeviceInfo device)
        {
            int res = -1;
            if (device != null)
            {
                res = SetStorageCellbyID((int)IR_CODE.EE_FAIL_SAFE_TIMEOUT, new[] { (byte)device.FailSafeTimeout });
                if (res < 0)
                {
                    return ERROR_INVALID_DATA;
                }
                res = SetStorageCellbyID((int)IR_CODE.EE_FAIL_SAFE_CHANNELS_UPDATE, device.FailSafeChannelUpdate);
                if (res < 0)
                {
                    return ERROR_INVALID_DATA;
                }
                res = SetStorageCellbyID((int)IR_CODE.EE_FAIL_SAFE_CHANNELS, device.FailSafeChannelData);
                if (res < 0)
                {
                    return ERROR_INVALID_DATA;
                }
            }
            return res;
        }

        /// <summary>
        /// Transmitter only; other boards return 0 with nothing changed. The three cells are read
        /// in order and the first failure returns at once, so HasFailSafe is set only after all
        /// three reads succeeded.
        /// </summary>
        public int UpdateSBusData()
        {
            if (DeviceInfo.BoardSide == SIDE.TX)
            {
                byte[] data;
                if (SendCommandAndGetResponse(APPLICATION_COMMANDS.RM_IR_COMMAND, new[] { (int)IR_CODE.EE_FAIL_SAFE_TIMEOUT }, null, out data) >= 0)
                {
                    if (data != null && data.Length == 1)
                    {
                        DeviceInfo.FailSafeTimeout = data[0];
                    }
                    else
                    {
                        return ERROR_INVALID_DATA;
                    }
                }
                else
                {
                    return ERROR_INVALID_WRITE;
                }

                if (SendCommandAndGetResponse(APPLICATION_COMMANDS.RM_IR_COMMAND, new[] { (int)IR_CODE.EE_FAIL_SAFE_CHANNELS_UPDATE }, null, out data) >= 0)
                {
                    if (data != null && data.Length != 0)
                    {
                        DeviceInfo.FailSafeChannelUpdate = data;
                    }
                    else
                    {
                        return ERROR_INVALID_DATA;
                    }
                }
                else
                {
                    return ERROR_INVALID_WRITE;
                }

                if (SendCommandAndGetResponse(APPLICATION_COMMANDS.RM_IR_COMMAND, new[] { (int)IR_CODE.EE_FAIL_SAFE_CHANNELS }, null, out data) >= 0)
                {
                    if (data != null && data.Length != 0)
                    {
                        DeviceInfo.FailSafeChannelData = data;
                        DeviceInfo.HasFailSafe = true;
                    }
                    else
                    {
                        return ERROR_INVALID_DATA;
                    }
                }
                else
                {
                    return ERROR_INVALID_WRITE;
                }
            }
            return 0;
        }

        /// <summary>
        /// Runs on a worker task. It reads the statistics counters as 16-bit values in host byte
        /// order, two bytes each, and saves them with identifying fields from DeviceInfo as an XML
        /// file in the temp folder. The file is then kept only if the device accepted the clean
        /// command. A failed read or counters that fail IsStatisticsValidForSend write nothing.
        /// </summary>
        private void ReadUserStatistics()
        {
            Task.Factory.StartNew(() =>
            {
                {
                    byte[] values;
                    if (SendCommandAndGetResponse(APPLICATION_COMMANDS.USER_STATISTICS_DB_GET,
                        null, null, out values) < 0)
                        return;

                    if (values != null)
                    {
                        var l = new List<string>();
                        for (int i = 0; i < values.Length; i += 2)
                        {
                            string stat_cell_value = BitConverter.ToUInt16(new[] { values[i], values[i + 1] }, 0).ToString();
                            l.Add(stat_cell_value);
                        }

                        if (!IsStatisticsValidForSend(l))
                            return;

                        var statistic = String.Join(",", l.ToArray());
                        // The prefix already ends in an underscore, so names look like
                        // connex_statistics__<ticks>.xml; they still match the prefix pattern used
                        // by SendStatisticsToServer.
                        var filePath = STATISTICS_PREFIX + "_" + DateTime.Now.Ticks + ".xml";

                        var statisticsData = new StatisticsData
                        {
                            SerialNumber = DeviceInfo.SerialNumber,
                            Side = DeviceInfo.BoardSide.ToString(),
                            Subregion = DeviceInfo.SubRegion.ToString(),
                            Bandwidth = DeviceInfo.Bandwidth.ToString(),
                            ProductID = DeviceInfo.ProductID,
                            Data = statistic
                        };
                        // Holding the lock until the clean command has finished means the uploader
                        // cannot read the file between its creation and a possible deletion.
                        lock (m_StatisticsLock)
                        {
                            using (var fs = new FileStream(Path.Combine(Path.GetTempPath(), filePath), FileMode.Create))
                            {
                                var serializer = new XmlSerializer(typeof(StatisticsData));
                                serializer.Serialize(fs, statisticsData);
                            }

                            if (SendCommandAndGetResponse(APPLICATION_COMMANDS.USER_STATISTICS_DB_CLEAN, null, null) < 0)
                            {
                                File.Delete(Path.Combine(Path.GetTempPath(), filePath));
                            }
                        }
                    }
                }
            });
        }

        /// <summary>
        /// A set of counters is worth sending when the third counter equals 1 or the fourth is
        /// above 0; the list needs at least four entries.
        /// </summary>
        private bool IsStatisticsValidForSend(List<string> values)
        {
            if (int.Parse(values[2]) == 1)
                return true;
            if (int.Parse(values[3]) > 0)
                return true;

            return false;
        }

        #region Public Methods

        /// <summary>
        /// Each setter encodes its value in the layout the matching getter reads back and writes it
        /// through SetStorageCellbyID, so the protocol-level choice of command applies to all of
        /// them.
        /// </summary>
        public int SetBandwidth(Bandwidth bandwidth)
        {
            var bytes = new[] { (byte)bandwidth };
            return SetStorageCellbyID((int)IR_CODE.EE_BANDWIDTH_ADDR, bytes);
        }

        public int SetSBusRate(int SBusRate)
        {
            var bytes = BitConverter.GetBytes((short)SBusRate);
            return SetStorageCellbyID((int)IR_CODE.EE_SBUS_RATE_ADDR, bytes);
        }

        public int SetSubRegion(SubRegion newSubRegion)
        {
            var bytes = new[] { (byte)newSubRegion };
            return SetStorageCellbyID((int)IR_CODE.EE_DEVICE_SUBREGION, bytes);
        }

        /// <summary>
        /// Four bytes in host byte order, read back by GetFixedFrequency with ToUInt32.
        /// </summary>
        public int SetFixedFrequency(UInt32 Frequency)
        {
            var bytes = BitConverter.GetBytes(Frequency);
            return SetStorageCellbyID((int)IR_CODE.EE_FIXED_FREQUENCY_ON_OFF_ADDR, bytes);
        }

        public int RestoreDefaultConfiguration()
        {
            return SendCommandAndGetResponse(APPLICATION_COMMANDS.RM_SYSTEM_COMMAND, null, null);
        }

        /// <summary>
        /// These restart commands wait up to 4 s for WaitingForDeviceEvent. That event is set on
        /// reconnect only while UpdateInProgress is true, so outside an update the wait normally
        /// runs the full 4 s.
        /// </summary>
        public int BootloaderRestart()
        {
            int resp = SendCommandAndGetResponse(APPLICATION_COMMANDS.BL_RESTART, null, null);
            if (resp >= 0)
                WaitingForDeviceEvent.WaitOne(4000);
            return resp;
        }

        public int Restart()
        {
            int resp = SendCommandAndGetResponse(APPLICATION_COMMANDS.SYSTEM_RESTART, null, null);
            if (resp >= 0)
                WaitingForDeviceEvent.WaitOne(4000);
            return resp;
        }

        public int ExecBootloader()
        {
            int resp = SendCommandAndGetResponse(APPLICATION_COMMANDS.EXEC_BOOTLOADER, null, null);
            if (resp >= 0)
                WaitingForDeviceEvent.WaitOne(4000);
            return resp;
        }

        /// <summary>
        /// On success both local lists are cleared; when they are the same list object, the second
        /// clear has nothing left to remove.
        /// </summary>
        public int UnregisterAllDevices()
        {
            var resp = SendCommandAndGetResponse(APPLICATION_COMMANDS.CMD_UNREGISTER_ALL, null, null);
            if (resp >= 0)
            {
                RegisteredReceiversList.Clear();
                DeviceInfo.RegisteredDevices.Clear();
            }
            return resp;
        }

        /// <summary>
        /// The device is identified to the firmware by the MAC stored for index in
        /// DeviceInfo.RegisteredDevices. An index out of range throws before anything is sent.
        /// </summary>
        public int UnregisterSingleDevice(int index)
        {

            var deviceInfo = DeviceInfo.RegisteredDevices.ElementAt(index);
            var resp = SendCommandAndGetResponse(APPLICATION_COMMANDS.UNREGISTER_SPECIFIC_DEVICE, null, deviceInfo.MacId);
            if (resp >= 0)
            {
                RegisteredReceiversList.RemoveAt(index);
                DeviceInfo.RegisteredDevices.RemoveAt(index);
            }
            return resp;
        }

        /// <summary>
        /// Both a failed exchange and a reply shorter than three bytes return ERROR_INVALID_WRITE;
        /// on success the reply length is returned.
        /// </summary>
        public int GetBootloaderVersion(out Version version)
        {
            version = new Version();
            byte[] data;
            if (SendCommandAndGetResponse(APPLICATION_COMMANDS.BL_GET_CONFIGURATION, null, null, out data) >= 0)
                if ((data != null) && (data.Length > 2))
                {
                    version = new Version(data[0], data[1], data[2]);
                    return data.Length;
                }
            return ERROR_INVALID_WRITE;
        }

        /// <summary>
        /// Up to five immediate attempts; the first non-negative result returns 0, otherwise -1.
        /// </summary>
        public int StartFWUpdate()
        {
            for (int x = 0; x < 5; x++)
            {
                int try_res = SendCommandAndGetResponse(APPLICATION_COMMANDS.BL_FWU_START, null, null);
                if (try_res >= 0)
                    return 0;
            }
            return -1;
        }

        public int EndFWUpdate()
        {
            return SendCommandAndGetResponse(APPLICATION_COMMANDS.BL_FWU_COMPLETED, null, null);
        }
        #endregion
        #endregion

        #region Firmware Upgrade
        /// <summary>
        /// Frame layout: AA BB, the command byte, a length byte, the parameters, and an XOR check
        /// byte over everything before it. Each transformed parameter becomes two bytes, low byte
        /// first, and the simple bytes follow unchanged. For example, parameters { 0x3060, 0x02 }
        /// give AA BB cmd 04 60 30 02 00 and then the XOR byte.
        /// </summary>
        public byte[] CreateCommand(APPLICATION_COMMANDS command, int[] parametersWithTransform, byte[] parametersSimple)
        {
            var buffer = new List<byte> {0xAA, 0xBB, (byte) command};

            int len = 0;
            if (parametersWithTransform != null)
                len += parametersWithTransform.Length*2;
            if (parametersSimple != null)
                len += parametersSimple.Length;

            // The length counts parameter bytes only and is cast to a byte, so a payload of 256
            // bytes or more wraps around.
            buffer.Add((byte) len);
            if ((parametersWithTransform != null) && (parametersWithTransform.Length > 0))
            {
                foreach (var i in parametersWithTransform)
                {
                    buffer.Add((byte) (i & 0xFF));
                    buffer.Add((byte) ((i >> 8) & 0xFF));
                }
            }
            if ((parametersSimple != null) && (parametersSimple.Length > 0))
            {
                buffer.AddRange(parametersSimple);
            }

            buffer.Add(CRC(buffer.ToArray()));
            return buffer.ToArray();
        }

        /// <summary>
        /// The package header holds ten 64-bit section sizes 15 bytes apart starting at offset 12,
        /// truncated to int. The minimum length of 155 bytes covers the last one, which is read at
        /// offset 147. A null or shorter array gives an empty result, which callers reject.
        /// </summary>
        private int[] readSizes(byte[] FirmwareArray)
        {
            if (FirmwareArray == null || FirmwareArray.Length < 12 + 15 * 9 + 8)
            {
                return new int[0];
            }
            var tmp = new int[10];
            for (int x = 0; x < 10; x++)
            {
                tmp[x] = (int)BitConverter.ToInt64(FirmwareArray, 12 + 15*x);
            }
            return tmp;
        }

        /// <summary>
        /// Sections are laid out back to back starting at offset 256. A negative size, which a
        /// truncated 64-bit value can produce, fails, and the sum is kept in a long so large sizes
        /// cannot wrap before being compared with the package length.
        /// </summary>
        private static bool SectionsFit(byte[] firmware, int[] sizes)
        {
            long end = 256;
            foreach (var s in sizes)
            {
                if (s < 0)
                    return false;
                end += s;
            }
            return end <= firmware.Length;
        }

        /// <summary>
        /// XOR of all bytes. Zero bytes do not change it, which lets SendAppLine run it over the
        /// whole 64-byte buffer while the trailing bytes and the check-byte slot are still zero.
        /// </summary>
        private static byte CRC(byte[] array)
        {
            return array.Aggregate<byte, byte>(0, (current, t) => (byte)(current ^ t));
        }

        /// <summary>
        /// Holds the upper address bytes from the last Intel HEX type 04 record; only Temp2Bytes[0]
        /// goes into later data frames.
        /// </summary>
        private readonly byte[] Temp2Bytes = new byte[2];
        /// <summary>
        /// Sends one Intel HEX record. Data records (type 00) become a 0x8E frame and return 0 once
        /// answered. Types 01, 03, 04 and 05 send nothing and return their type number, with 04
        /// also updating Temp2Bytes. A line that gives no bytes, a record length of 64 or more, an
        /// unlisted type or an unanswered data frame returns -1.
        /// </summary>
        public int SendAppLine(string line)
        {
            var bytes = Utils.ToByteArray(line.Replace(":", ""));

            if ((bytes != null) && (bytes.Length > 0))
            {
                int length = bytes[0];
                if ((length < 64) && (length >= 0))
                {
                    var write_buffer = new byte[64];
                    write_buffer[0] = 0xAA;
                    write_buffer[1] = 0xBB;

                    // The length byte covers the eight frame header bytes from index 4 to 11 plus
                    // the data, so the check byte lands at length + 12.
                    write_buffer[3] = (byte) (length + 8);
                    // The record's big-endian address is stored low byte first. For example,
                    // address bytes 01 00 put 00 at index 8 and 01 at index 9.
                    write_buffer[9] = bytes[1];
                    write_buffer[8] = bytes[2];
                    var type = bytes[3];
                    for (int i = 0; i < length; i++)
                    {
                        write_buffer[i + 12] = bytes[4 + i];
                    }
                    // Byte 10 is filled before the type is examined, so a type 04 record affects
                    // only the data records that come after it.
                    write_buffer[10] = Temp2Bytes[0];

                    switch (type)
                    {
                        case 0x00: // Program 
                            {
                                write_buffer[2] = 0x8E;
                                // Word count rounded up to whole four-byte words; for example, 10
                                // data bytes give 3.
                                write_buffer[4] = (byte)((length / 4) + (length % 4 == 0 ? 0 : 1));
                                write_buffer[5] = 0x00;
                                write_buffer[6] = 0x00;
                                write_buffer[7] = 0x00;

                                write_buffer[11] = 0x08;

                                // The frame is trimmed to header, data and check byte; 0x8E is one
                                // of the commands given the longer 20 s reply timeout.
                                write_buffer[length + 12] = CRC(write_buffer);
                                Array.Resize(ref write_buffer, length + 13);
                                if (SendCommandAndGetResponse(write_buffer, write_buffer.Length) < 0)
                                {
                                    return -1;
                                }
                            }
                            return 0;

                        case 0x01:
                            return 1;

                        // For type 04 data bytes 00 08, Temp2Bytes[1] becomes 0x00 and
                        // Temp2Bytes[0] becomes 0x08, so later data frames carry 0x08 in byte 10.
                        case 0x04:
                            Temp2Bytes[1] = write_buffer[12];
                            Temp2Bytes[0] = write_buffer[13];
                            return 4;

                        case 0x05:
                            return 5;

                        case 0x03:
                            return 3;
                    }
                }
            }
            return -1;
        }

        /// <summary>
        /// Reads the section twice: the first pass counts lines for progress, the second sends
        /// every line starting with ':' and stops at the first failed record. Other lines are
        /// skipped but still counted.
        /// </summary>
        int write_firmware(byte[] firmware, int offset, int length)
        {
            var ms = new MemoryStream(firmware, offset, length);
            var sr = new StreamReader(ms);
            string line;

            var msCount = new MemoryStream(firmware, offset, length);
            var srCount = new StreamReader(msCount);
            int counter = 0;
            while ((line = srCount.ReadLine()) != null)
            {
                counter++;
            }

            int lineNumber = 0;
            int progressValue = 0;
            while ((line = sr.ReadLine()) != null)
            {
                if (line.StartsWith(":"))
                {
                    if (SendAppLine(line) < 0)
                    {
                        return -1;
                    }
                }
                lineNumber++;
                int progress = lineNumber * 25 / counter;
                if (progressValue != progress)
                {
                    NotifyProgress(UpgradeStages.Burn, "Writing firmware", 13 + progress);
                    progressValue = progress;
                }
            }
            return 0;
        }

        /// <summary>
        /// The expected command is taken from byte 2 of the frame, the position CreateCommand uses,
        /// and set before writing so the reader loop can recognise the reply. The result is 0 for
        /// an answered command, -1 on timeout, or the negative write result. No lock is held, so
        /// two commands sent from different threads at once share the same desired_command.
        /// </summary>
        public int SendCommandAndGetResponse(byte[] data, int size)
        {
            _parser.desired_command = data[2];
            int ret = _connection.WriteRaw(data, size);
            if (ret >= 0)
            {
                if (!GetResponse())
                {
                    return -1;
                }
                return 0;
            }
            return ret;
        }

        /// <summary>
        /// As above, but also returns the parser's reply bytes. ResultData stays null only when the
        /// write fails; after a timeout it holds whatever the parser held.
        /// </summary>
        public int SendCommandAndGetResponse(byte[] data, int size, out byte[] ResultData)
        {
            ResultData = null;
            _parser.desired_command = data[2];
            int ret = _connection.WriteRaw(data, size);
            if (ret >= 0)
            {
                if (!GetResponse(out ResultData))
                {
                    return -1;
                }
                return 0;
            }
            return ret;
        }

        public int SendCommandAndGetResponse(APPLICATION_COMMANDS command, int[] parameters, byte[] parametersSimple)
        {
            var data = CreateCommand(command, parameters, parametersSimple);
            return SendCommandAndGetResponse(data, data.Length);
        }

        public int SendCommandAndGetResponse(APPLICATION_COMMANDS command, int[] parameters, byte[] parametersSimple, out byte[] result)
        {
            var data = CreateCommand(command, parameters, parametersSimple);
            int resp = SendCommandAndGetResponse(data, data.Length, out result);
            return resp;
        }

        /// <summary>
        /// Four command IDs, including the 0x8E data frame and the 0xE3 reply awaited by write_mac,
        /// get 20 s; every other command gets 8 s.
        /// </summary>
        int TimeoutForACommand(byte commandID)
        {
            if ((commandID == 0x8E)||(commandID == 0x5E)||(commandID == 0xE3)||(commandID == 0xD3))
            {
                return 20000;    //Store firmware
            }
            return 8000;
        }

        /// <summary>
        /// A non-zero commandID replaces the expected command, which is needed when no frame was
        /// just sent with that ID, as in write_mac and after StartFWUpdate. The result is true when
        /// the reply arrived in time and false when the wait timed out.
        /// </summary>
        bool GetResponse(out byte[] data, byte commandID = 0x00)
        {
            if (commandID != 0)
                _parser.desired_command = commandID;

            bool isTimeOut = _stopped.WaitOne(TimeoutForACommand(_parser.desired_command));
            lock (_syncObj)
            {
                // The copy and the release happen under _syncObj, so the reader loop cannot reset
                // the parser between them.
                data = _parser.CommandData.ToArray();
                responseEvent.Set();
            }
            return isTimeOut;
        }

        bool GetResponse(byte commandID = 0x00)
        {
            if (commandID != 0)
                _parser.desired_command = commandID;

            bool isTimeOut = _stopped.WaitOne(TimeoutForACommand(_parser.desired_command));
            responseEvent.Set();
            return isTimeOut;
        }

        /// <summary>
        /// Writes the second image of the package in four phases: a 34-byte header frame, a 33-byte
        /// first chunk, then the rest of that block and finally the board-specific data block. Both
        /// blocks are sent in chunks whose size the device returns as two little-endian bytes.
        /// Progress runs from 43 to 89, and any failure returns -1 after a progress message.
        /// </summary>
        int write_mac(byte[] firmware, int offset, int size, bool isTransmitter)
        {
            var mac_data = new byte[size];
            Buffer.BlockCopy(firmware, offset, mac_data, 0, size);

            var write_mac_buffer = new byte[64];

            // The data block size is a little-endian 32-bit value at bytes 25 to 28 of the
            // section.
            var dataSize = mac_data[25] + (mac_data[26] << 8) + (mac_data[27] << 16) + (mac_data[28] << 24);

            // The offsets follow from that size. For example, a dataSize of 1000 gives
            // platformOffset 1033 and rfOffset 1039; an rfSize of 500 then gives pantherOffset
            // 1566, and a section of 3000 bytes gives a readSize of 1401.
            var platformOffset = dataSize + 27 + 6;
            var rfOffset = platformOffset + 6;
            var rfSize = mac_data[rfOffset + 19] + (mac_data[rfOffset + 20] << 8) + (mac_data[rfOffset + 21] << 16) + (mac_data[rfOffset + 22] << 24);

            int readSize;
            if (platformOffset + rfSize > size)
            {
                NotifyProgress(UpgradeStages.Burn, "Broken firmware file", 0);
                return -1;
            }

            int pantherOffset = platformOffset + rfSize + 27 + 6;
            if (pantherOffset > size)
            {
                NotifyProgress(UpgradeStages.Burn, "Broken firmware file", 0);
                return -1;
            }

            NotifyProgress(UpgradeStages.Burn, "Mac upgrade", 43);
            readSize = size - pantherOffset - 27 - 6;

            //Panther
            for (int i = 0; i < 3; i++)
            {
                // Header frame: AA BB, command 0x7B, length 29, two bytes 01 00, and 27 bytes
                // copied from offset 6 on a transmitter or from rfOffset on a receiver. Up to
                // three attempts, stopping at the first 0xE3 reply.
                write_mac_buffer[0] = 0xAA;
                write_mac_buffer[1] = 0xBB;
                write_mac_buffer[2] = 0x7B;
                write_mac_buffer[3] = 29;

                write_mac_buffer[4] = 0x01;
                write_mac_buffer[5] = 0x00;

                int address = isTransmitter ? 6 : rfOffset;

                for (int j = 0; j < 27; j++)
                {
                    write_mac_buffer[6 + j] = mac_data[address + j];
                }

                // The check byte at index 33 is the XOR of bytes 0 to 32, and 34 bytes are
                // written.
                var lengthBs = write_mac_buffer[3] + 4;
                int len = lengthBs;
                write_mac_buffer[len] = 0x00;
                while (len-- > 0)
                {
                    write_mac_buffer[write_mac_buffer[3] + 4] ^= write_mac_buffer[len];
                }

                if (_connection.WriteRaw(write_mac_buffer, lengthBs + 1) >= 0)
                    if (GetResponse(0xE3))
                    {
                        break;
                    }
            }

            NotifyProgress(UpgradeStages.Burn, "Mac upgrade", 44);
            // The first chunk is 0x21 = 33 bytes from pantherOffset. The two reply bytes become
            // the next chunk size, and a reply of any other length aborts.
            write_mac_buffer[0] = 0x21;
            write_mac_buffer[1] = 0x00;

            int lenPackage = write_mac_buffer[0] + (write_mac_buffer[1] << 8);
            int pos = pantherOffset;

            for (int i = 0; i < 5; i++)
            {
                var write_buffer = new byte[lenPackage];
                Buffer.BlockCopy(mac_data, pos, write_buffer, 0, lenPackage);
                _connection.WriteRaw(write_buffer);
                
                byte[] data;
                if (GetResponse(out data, 0xE3))
                {
                    if (data != null && data.Length == 2)
                    {
                        write_mac_buffer[0] = data[0];
                        write_mac_buffer[1] = data[1];
                        break;
                    }
                    NotifyProgress(UpgradeStages.Burn, "Failed to get buffer size", 0);
                    return -1;
                }
            }

            NotifyProgress(UpgradeStages.Burn, "Mac upgrade", 45);
            int processedData = 0;
            int position = pos + lenPackage;
            var attempts = 0;
            // Chunks follow the first one, each sized by the previous reply. An unanswered chunk
            // is sent again with the same size and position. attempts is not reset after an
            // answered chunk, so two unanswered chunks in total abort the upgrade.
            while (processedData < readSize)
            {
                lenPackage = write_mac_buffer[0] + (write_mac_buffer[1] << 8);
                processedData += lenPackage;
                var write_buffer = new byte[lenPackage];
                Buffer.BlockCopy(mac_data, position, write_buffer, 0, lenPackage);
                _connection.WriteRaw(write_buffer);
                
                byte[] data;
                if (GetResponse(out data, 0xE3))
                {
                    if (data != null && data.Length == 2)
                    {
                        write_mac_buffer[0] = data[0];
                        write_mac_buffer[1] = data[1];
                    }
                    else
                    {
                        NotifyProgress(UpgradeStages.Burn, "Failed to get buffer size", 0);
                        return -1;
                    }
                }
                else
                {
                    attempts++;
                    if (attempts >= 2)
                    {
                        NotifyProgress(UpgradeStages.Burn, "Failed to get buffer size: too many attempts failed.", 0);
                        return -1;
                    }
                    // the chunk got no answer: it is sent again
                    processedData -= lenPackage;
                    continue;
                }

                position += lenPackage;
            }

            NotifyProgress(UpgradeStages.Burn, "Mac upgrade", 48);
            processedData = 0;

            // The data block starts 33 bytes into the section on a transmitter and platformOffset
            // bytes later on a receiver. Its length is dataSize or rfSize.
            int sendBuffer = 21 + 12;
            if (!isTransmitter)
            {
                sendBuffer += platformOffset;
            }
            
            int physOffset = isTransmitter ? dataSize : rfSize;

            attempts = 0;
            int previousProgress = 0;
            while (processedData < physOffset)
            {
                // Replies are not read in this phase, so the chunk size from the last reply of the
                // previous phase is used for every chunk.
                lenPackage = write_mac_buffer[0] + (write_mac_buffer[1] << 8);
                processedData += lenPackage;
                
                var tmpbuff = new byte[lenPackage];
                Buffer.BlockCopy(mac_data, sendBuffer, tmpbuff, 0, lenPackage);
                _connection.WriteRaw(tmpbuff);
                if (!GetResponse(0xE3))
                {
                    attempts++;
                    if (attempts >= 2)
                    {
                        NotifyProgress(UpgradeStages.Burn, "Failed to write data: too many attempts failed.", 0);
                        return -1;
                    }
                    // the chunk got no answer: it is sent again
                    processedData -= lenPackage;
                    continue;
                }
                // Adds up to 40 points to a base of 49. For example, 1000 of 4000 bytes gives 10
                // and reports 59.
                int progress = processedData * 40 / physOffset;
                if (previousProgress != progress)
                {
                    NotifyProgress(UpgradeStages.Burn, "Mac upgrade", 49 + progress);
                    previousProgress = progress;
                }
                if (processedData >= physOffset)
                    break;
                sendBuffer += lenPackage;
            }
            return 0;
        }
        #endregion

        #region Configuration Upgrade
        /// <summary>
        /// Sends the level byte followed by the combination bytes; a null combination throws and is
        /// returned as -1.
        /// </summary>
        private int SetWritingPermissions(int level, byte[] combination)
        {
            try
            {
                var data = new byte[combination.Length + 1];
                data[0] = (byte)level;
                var i = 1;
                foreach (byte b in combination)
                {
                    data[i++] = b;
                }

                return SendCommandAndGetResponse(APPLICATION_COMMANDS.SET_PROTECTION_LEVEL, null, data);
            }
            catch (Exception)
            {
                return -1;
            }
        }

        /// <summary>
        /// The address and the data length each travel as two little-endian bytes ahead of the
        /// data.
        /// </summary>
        public int MAC_write(int address, byte[] data)
        {
            return SendCommandAndGetResponse(APPLICATION_COMMANDS.MAC_WRITE, new[] { address, data.Length }, data);
        }

        /// <summary>
        /// Parses the comma-separated list the same way as SetStorageCellbyVersion, with hex after
        /// "0x" and decimal otherwise, but sends no id header. Parse errors, values over 255 or
        /// more than 100 values are returned as -1.
        /// </summary>
        public int MAC_write(int address, string param)
        {
            try
            {
                ushort i = 0;
                var buffer = new byte[100];

                var vals = param.Split(',');

                foreach (string val in vals)
                {
                    int index = val.IndexOf("0x");

                    if (index == -1)
                        index = val.IndexOf("0X");

                    int num = int.Parse(index != -1 ? val.Substring(index + 2, val.Length - index - 2) : val, index > -1 ? NumberStyles.HexNumber : NumberStyles.Integer);

                    buffer[i] = Convert.ToByte(num);
                    i++;
                }

                var arrTruncMsg = new byte[i];
                Array.Copy(buffer, arrTruncMsg, i);

                return MAC_write(address, arrTruncMsg);
            }
            catch (Exception)
            {
                return -1;
            }
        }

        /// <summary>
        /// The cell depends on DeviceInfo.BoardSide, which _BurnFW does not set, so DeviceInfo must
        /// already hold the side, for example from UpdateDevice; otherwise -1 is returned without
        /// sending.
        /// </summary>
        int WriteAmnVersion(byte[] amn_version)
        {
            int id = -1;
            if (DeviceInfo.BoardSide == SIDE.TX)
                id = (int)STORAGE_CELL_TX.OBDAFEN_PACKAGE_VERSION;
            else if (DeviceInfo.BoardSide == SIDE.RX)
                id = (int)STORAGE_CELL_RX.OBDAFEN_PACKAGE_VERSION;
            if (id != -1)
            {
                return SetStorageCellByVersion(id, amn_version, APPLICATION_COMMANDS.STORAGE_CELL_MODIFY);
            }
            return -1;
        }

        /// <summary>
        /// DTDs are rejected and no resolver is set, so the XML parsers in this class do not fetch
        /// external entities.
        /// </summary>
        private static XmlReader CreateSafeReader(TextReader reader)
        {
            return XmlReader.Create(reader, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null });
        }

        /// <summary>
        /// Applies a configuration through storage cell IDs in this order: RF power, product ID,
        /// each app cell, the version cell, capabilities when online, then an optional restart. A
        /// failed app cell reports its description and returns -1 directly. Every other failure is
        /// thrown to the outer handler, which reports it and sends STORAGE_RESTORE_PARTIAL. An
        /// empty AppCells list fails the division below and takes that outer path.
        /// </summary>
        private int ConfigByID(string xmlConfiguration, bool doRestart = true, bool checkRegion = false)
        {
            try
            {
                var serializer = new XmlSerializer(typeof(DeviceConfiguration));
                DeviceConfiguration config;
                using (var sr = new StringReader(xmlConfiguration))
                {
                    config = (DeviceConfiguration)serializer.Deserialize(CreateSafeReader(sr));
                }
                var side = (SIDE) Enum.Parse(typeof(SIDE), config.Side.ToUpper());

                NotifyProgress(UpgradeStages.Burn, "Configuration upgrade", 94);
                var rfPowerCell = (side == SIDE.RX) ? (int)STORAGE_CELL_ID_RX.RF_PWR : (int)STORAGE_CELL_ID_TX.RF_PWR;
                var rfPower = new byte[1];
                rfPower[0] = (byte)(config.Power & 0xFF);
                if (SetFirmwareStorageCellbyID(rfPowerCell, rfPower) < 0)
                {
                    throw new Exception("faild to modify rfPower");
                }
                // The product ID is stored as 16 ASCII-truncated bytes padded with zeros; an ID
                // longer than 16 characters throws.
                var bProductId = new byte[16];
                for (int i = 0; i < config.ProductID.Length; i++)
                {
                    bProductId[i] = (byte)config.ProductID[i];
                }
                bool productIdsAreBeenSet = false;
                // Written and read back up to ten times until all 16 returned bytes match. A null
                // read-back makes SequenceEqual throw into the outer handler.
                for (int attempt = 0; attempt < 10 && !productIdsAreBeenSet; attempt++)
                {
                    SendCommandAndGetResponse(APPLICATION_COMMANDS.RM_HDCP_COMMAND, null, bProductId);
                    byte[] readProductIdResp;
                    SendCommandAndGetResponse(APPLICATION_COMMANDS.RM_EEDID_COMMAND, null, null, out readProductIdResp);
                    productIdsAreBeenSet = bProductId.SequenceEqual(readProductIdResp);
                }
                if (!productIdsAreBeenSet)
                {
                    throw new Exception("ProductID mismatch");
                }

                var percentPerCell = 70 / config.AppCells.Count;

                foreach (var cell in config.AppCells)
                {
                    try
                    {
                        if (cell.id == "-1")
                        {
                            continue;
                        }

                        var bytes = new byte[1];
                        // Data without a space is a single decimal byte. Data with spaces is
                        // turned into a comma list and sent through SetStorageCellbyVersion with
                        // up to three tries.
                        var spaceIdx = cell.data.Contains(' ') ? cell.data.IndexOf(' ') : -1;
                        if (spaceIdx == -1)
                        {
                            var id = int.Parse(cell.id);
                            var btarget = int.Parse(cell.data);
                            bytes[0] = (byte)(btarget & 0xFF);

                            if (SetFirmwareStorageCellbyID(id, bytes) < 0)
                            {
                                throw new Exception("faild to modify storage cell ID:" + cell.id + "by ID with " + cell.data);
                            }
                        }
                        else
                        {
                            int target = int.Parse(cell.id);

                            for (int trying = 0; trying < 3; trying++)
                            {
                                var sendingResp = SetStorageCellbyVersion(target, cell.data.Replace(" ", ","));
                                if (sendingResp >= 0)
                                {
                                    break;
                                }
                                if((sendingResp<0)&&(trying==2))
                                        throw new Exception("faild to modify storage cell ID:" + cell.id + "by ID with " + cell.data);
                            }
                        }
                    }
                    catch
                    {
                        NotifyProgress(UpgradeStages.Burn, "Failed to change cell: " + cell.description, 0);
                        return -1;
                    }
                }

                NotifyProgress(UpgradeStages.Burn, "Configuration upgrade", 95);
                int configVersion = (side == SIDE.RX) ? (int)STORAGE_CELL_ID_RX.CONFIGURATION_VERSION : (int)STORAGE_CELL_ID_TX.CONFIGURATION_VERSION;
                var version = new byte[string.IsNullOrEmpty(config.Signature) ? 4 : 8];
                try
                {
                    var verTok = config.Version.Split('.');
                    var index = 0;
                    foreach (var tok in verTok)
                    {
                        version[index++] = byte.Parse(tok);
                    }

                    if (!string.IsNullOrEmpty(config.Signature))
                    {
                        var sigTok = config.Signature.Split(':');
                        foreach (var tok in sigTok)
                        {
                            version[index++] = byte.Parse(tok, NumberStyles.HexNumber);
                        }
                    }
                }
                catch
                {
                    version[0] = version[1] = version[2] = version[3] = 0;
                }

                NotifyProgress(UpgradeStages.Burn, "Configuration upgrade", 96);
                var resp = SetFirmwareStorageCellbyID(configVersion, version);
                if (resp < 0)
                {
                    throw new Exception("faild to modify Version");
                }

                // Capabilities are written only in online mode, with up to ten fresh SyscapWriter
                // attempts; failing all of them returns -1 without the restore step.
                if (OperationMode.Get() == OperationModeEnum.Online)
                {
                    int SyscapWritingTrials = 0;
                    bool SyscapsWrittenSuccessfully = false;
                    while (SyscapWritingTrials++ < 10 && !SyscapsWrittenSuccessfully)
                    {
                        var syscapWriter = new SyscapWriter(this);
                        SyscapsWrittenSuccessfully = (syscapWriter.WriteSyscaps(null, config) == 0);
                    }
                    if (!SyscapsWrittenSuccessfully)
                    {
                        return -1;
                    }
                }
                NotifyProgress(UpgradeStages.Burn, "Configuration upgrade", 97);
                if (doRestart)
                    Restart();
                return 0;
            }
            catch (Exception ex)
            {
                NotifyProgress(UpgradeStages.Burn, "Configuration upgrade: " + ex.Message, 0);
                SendCommandAndGetResponse(APPLICATION_COMMANDS.STORAGE_RESTORE_PARTIAL, null, null);
                return -1;
            }
        }

        /// <summary>
        /// Address-based form of ConfigByID for configurations older than 2.0.2.0. It writes
        /// through SetStorageCellNew, treats data containing a comma rather than a space as
        /// multi-byte, and skips the product ID step. The failure paths match ConfigByID.
        /// </summary>
        private int ConfigByAddress(string xmlConfiguration, bool doRestart = true, bool checkRegion = false)
        {
            try
            {
                var progress = 10;
                var serializer = new XmlSerializer(typeof(DeviceConfiguration));
                DeviceConfiguration config;
                using (var sr = new StringReader(xmlConfiguration))
                {
                    config = (DeviceConfiguration)serializer.Deserialize(CreateSafeReader(sr));
                }
                var side = (SIDE)Enum.Parse(typeof(SIDE), config.Side.ToUpper());
                NotifyProgress(UpgradeStages.Burn, "Configuration upgrade", 94);
                var rfPower = new byte[1];
                rfPower[0] = (byte)(config.Power & 0xFF);
                var rfPowerCell = (side == SIDE.RX) ? (int)STORAGE_CELL_ADDRESS_RX.POWER : (int)STORAGE_CELL_ADDRESS_TX.POWER;
                if (SetStorageCellNew(rfPowerCell, rfPower) < 0)
                {
                    throw new Exception("Failed to modify rfPower");
                }
                var percentPerCell = 70 / config.AppCells.Count;
                foreach (var cell in config.AppCells)
                {
                    progress += percentPerCell;
                    try
                    {
                        if (cell.id == "-1")
                        {
                            continue;
                        }

                        var bytes = new byte[1];
                        // A single value is sent as one byte through the byte overload. A comma
                        // list goes through the string overload, which parses each value and
                        // always sends STORAGE_CELL_MODIFY.
                        if (!cell.data.Contains(','))
                        {
                            int id = int.Parse(cell.id);
                            var target = int.Parse(cell.data);
                            bytes[0] = (byte)(target & 0xFF);

                            if (SetStorageCellNew(id, bytes) < 0)
                            {
                                throw new Exception("faild to modify storage cell:" + cell.id + "by Address with " + cell.data);
                            }
                        }
                        else
                        {
                            int id = int.Parse(cell.id);

                            if (SetStorageCellNew(id, cell.data) < 0)
                            {
                                throw new Exception("faild to modify storage cell ID:" + cell.id + "by ID with " + cell.data);
                            }
                        }
                    }
                    catch
                    {
                        NotifyProgress(UpgradeStages.Burn, "Failed to change cell: " + cell.description, 0);
                        return -1;
                    }
                }

                NotifyProgress(UpgradeStages.Burn, "Configuration upgrade", 95);
                var configVersion = (side == SIDE.RX) ? (int)STORAGE_CELL_ADDRESS_RX.CONFIGURATION_VERSION : (int)STORAGE_CELL_ADDRESS_TX.CONFIGURATION_VERSION;
                var version = new byte[string.IsNullOrEmpty(config.Signature) ? 4 : 8];
                try
                {
                    var verTok = config.Version.Split('.');
                    var index = 0;
                    foreach (var tok in verTok)
                    {
                        version[index++] = byte.Parse(tok);
                    }

                    if (!string.IsNullOrEmpty(config.Signature))
                    {
                        var sigTok = config.Signature.Split(':');
                        foreach (var tok in sigTok)
                        {
                            version[index++] = byte.Parse(tok, NumberStyles.HexNumber);
                        }
                    }
                }
                catch
                {
                    version[0] = version[1] = version[2] = version[3] = 0;
                }

                NotifyProgress(UpgradeStages.Burn, "Configuration upgrade", 96);
                var resp = SetStorageCellNew(configVersion, version);
                if (resp < 0)
                {
                    throw new Exception("faild to modify Version");
                }

                // Capabilities go to MAC address 160, which is 0xA0, the address GetMacSysCap
                // reads when the signature is below 3; this happens whatever the operation mode.
                if (MAC_write(160, config.GetSyscapData()) < 0)
                {
                    return -1;
                }

                NotifyProgress(UpgradeStages.Burn, "Configuration upgrade", 97);
                if (doRestart)
                    Restart();
                return 0;
            }
            catch (Exception ex)
            {
                NotifyProgress(UpgradeStages.Burn, "Configuration upgrade: " + ex.Message, 0);
                SendCommandAndGetResponse(APPLICATION_COMMANDS.STORAGE_RESTORE_PARTIAL, null, null);
                return -1;
            }
        }

        /// <summary>
        /// Parses the XML only to read its version, sets protection level 3 and restores storage,
        /// then hands the same text to the ID or address path, which parses it again. A failed
        /// restore is reported but does not stop the upgrade; XML or version parse errors return
        /// -1.
        /// </summary>
        private int ConfigByXml(string xmlConfiguration, byte[] combination, bool doRestart, bool checkRegion)
        {
            try {
                var serializer = new XmlSerializer(typeof(DeviceConfiguration));
                DeviceConfiguration config;
                using (var sr = new StringReader(xmlConfiguration))
                {
                    config = (DeviceConfiguration)serializer.Deserialize(CreateSafeReader(sr));
                }
                var version = new Version(config.Version);

                SetWritingPermissions(3, combination);

                NotifyProgress(UpgradeStages.Burn, "Configuration upgrade", 92);
                if (SendCommandAndGetResponse(APPLICATION_COMMANDS.STORAGE_RESTORE_PARTIAL, null, null) < 0)
                {
                    NotifyProgress(UpgradeStages.Burn, "Failed to restore storage", 0);
                }
                NotifyProgress(UpgradeStages.Burn, "Configuration upgrade", 93);

                if (version >= new Version("2.0.2.0"))
                    return ConfigByID(xmlConfiguration, doRestart, checkRegion);
                return ConfigByAddress(xmlConfiguration, doRestart, checkRegion);
            }
            catch (Exception ex)
            {
                NotifyProgress(UpgradeStages.Burn, ex.Message, 0);
                return -1;
            }
        }

        /// <summary>
        /// Decodes the configuration section as UTF-8 and applies it without a restart.
        /// </summary>
        private int write_config(byte[] firmware, int offset, int size, bool checkRegion)
        {
            string strCfg = Encoding.UTF8.GetString(firmware, offset, size);
            byte[] combination = { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };
            return ConfigByXml(strCfg, combination, false, checkRegion);
        }
        #endregion

        /// <summary>
        /// Finds the configuration section for the attached board, index 4 for TX and 9 for RX,
        /// after the 256-byte header. It returns the product ID in it, or an empty string when the
        /// package is malformed or the board type is unknown. Deserialisation errors are not caught
        /// here.
        /// </summary>
        public string GetProductFromFirmware(byte[] firmware)
        {
            var sizes = readSizes(firmware);
            if (sizes.Length != 10 || !SectionsFit(firmware, sizes))
                return String.Empty;
            const int position_of_sizes = 256;
            var type = GetDeviceType(10);
            if (type == SIDE.UNKNOWN)
                return String.Empty;

            var n = (type == SIDE.TX) ? 4 : 9;
            var size = position_of_sizes;
            for (var i = 0; i < n; i++)
            {
                size += sizes[i];
            }
            int sizeConfig = sizes[n];
            var strCfg = Encoding.UTF8.GetString(firmware, size, sizeConfig);
            var serializer = new XmlSerializer(typeof(DeviceConfiguration));
            DeviceConfiguration config;
            using (var sr = new StringReader(strCfg))
            {
                config = (DeviceConfiguration)serializer.Deserialize(CreateSafeReader(sr));
            }
            return (config != null) ? config.ProductID : String.Empty;
        }

        /// <summary>
        /// Burns only when the device is reachable; otherwise it returns -1 without reporting
        /// progress.
        /// </summary>
        public int BurnFW(byte[] Firmware, bool checkRegion)
        {
            int resp = -1;
            if (_connection.DeviceIsAvailable())
            {
                resp = _BurnFW(Firmware, checkRegion);
            }
            return resp;
        }

        /// <summary>
        /// Burns a full package. It checks the section table and board type, switches to the
        /// bootloader if needed, writes the hex firmware between StartFWUpdate and EndFWUpdate,
        /// restarts the bootloader, writes the second image with write_mac, applies the
        /// configuration, and stores the package version. The board type picks the sections: 0, 2
        /// and 4 for TX, and 5, 7 and 9 for RX. Each step stops the burn on failure.
        /// </summary>
        private int _BurnFW(byte[] Firmware, bool checkRegion)
        {
            NotifyProgress(UpgradeStages.Burn, "Firmware upgrade", 1);
            var sizes = readSizes(Firmware);
            if (sizes.Length != 10 || !SectionsFit(Firmware, sizes))
            {
                NotifyProgress(UpgradeStages.Burn, "Failed to load sections", 0);
                return ERROR_INVALID_DATA;
            }
            NotifyProgress(UpgradeStages.Burn, "Firmware upgrade", 2);
            var type = GetDeviceType(10);
            if (type == SIDE.UNKNOWN)
            {
                NotifyProgress(UpgradeStages.Burn, "Firmware upgrade", 5);

                NotifyProgress(UpgradeStages.Burn, "Firmware upgrade", 6);
                type = GetDeviceType(10);
                if (type == SIDE.UNKNOWN)
                {
                    NotifyProgress(UpgradeStages.Burn, "Failed to retrieve device type", 0);
                    return ERROR_INVALID_DEVICE_TYPE;
                }
            }
            NotifyProgress(UpgradeStages.Burn, "Firmware upgrade", 7);
            // A negative result aborts. A result of 0 means the application is running, so the
            // bootloader is started first; 1 means it is already running.
            int resp = isBootLoader();
            if (resp < 0)
            {
                NotifyProgress(UpgradeStages.Burn, "Failed to check bootloader state", 0);
                return resp;
            }

            if (resp == 0)
            {
                NotifyProgress(UpgradeStages.Burn, "Firmware upgrade", 8);
                resp = ExecBootloader();
                if (resp < 0)
                {
                    return resp;
                }

                NotifyProgress(UpgradeStages.Burn, "Firmware upgrade", 9);
            }

            // Polls the device up to ten times until the product ID can be read, stopping early if
            // the device is no longer available; the result is not checked further.
            for (int i = 0; i < 10; i++)
            {
                GetDeviceType(10);
                string productId;
                if (GetProductID(out productId) < 0)
                {
                    if (!_connection.DeviceIsAvailable())
                    {
                        break;
                    }
                }
                else
                {
                    break;
                }
            }

            NotifyProgress(UpgradeStages.Burn, "Firmware upgrade", 10);
            resp = StartFWUpdate();
            if (resp < 0)
            {
                NotifyProgress(UpgradeStages.Burn, "Failed to StartFWUpdate", 0);
                return resp;
            }

            NotifyProgress(UpgradeStages.Burn, "Firmware upgrade", 11);
            // After the start command has been answered, a second reply with ID 0x93 must arrive
            // before any firmware line is sent.
            if (!GetResponse(0x93))
            {
                NotifyProgress(UpgradeStages.Burn, "Failed getting StartFWUpdate response", 0);
                return -1;
            }

            NotifyProgress(UpgradeStages.Burn, "Firmware upgrade", 12);
            // RX firmware is section 5, so the offset skips the header and sections 0 to 4; TX
            // firmware is section 0, right after the header.
            var sendOffset = 256;
            if (type == SIDE.RX)
            {
                for (int i = 0; i < 5; ++i)
                {
                    sendOffset += sizes[i];
                }
            }

            var len = sizes[type == SIDE.TX ? 0 : 5];
            NotifyProgress(UpgradeStages.Burn, "Firmware upgrade", 13);
            resp = write_firmware(Firmware, sendOffset, len);
            if (resp < 0)
            {
                NotifyProgress(UpgradeStages.Burn, "Firmware upgrade Failed", 0);
                return resp;
            }

            NotifyProgress(UpgradeStages.Burn, "Firmware upgrade", 39);
            resp = EndFWUpdate();
            if (resp < 0)
            {
                NotifyProgress(UpgradeStages.Burn, "Failed getting EndFWUpdate response", 0);
                return resp;
            }
            // The 2 s wait can end early only if the device reconnects while UpdateInProgress is
            // true.
            WaitingForDeviceEvent.WaitOne(2000);
            NotifyProgress(UpgradeStages.Burn, "Firmware upgrade", 40);
            BootloaderRestart();
            GetDeviceType(10);
            NotifyProgress(UpgradeStages.Burn, "Mac upgrade", 41);

            // The second image is section 2 for TX or 7 for RX; its offset is the header plus all
            // earlier sections.
            var macOffset = 256;
            var macLength = type == SIDE.TX ? 2 : 7;
            for (int i = 0; i < macLength; ++i)
            {
                macOffset += sizes[i];
            }
            int sizeMac = sizes[macLength];

            // A device that still does not report its type gets 5 more seconds before the image is
            // written.
            if (GetDeviceType(10) == SIDE.UNKNOWN)
            {
                //Trying to reach device.
                Thread.Sleep(5000);
            }

            NotifyProgress(UpgradeStages.Burn, "Mac upgrade", 42);
            resp = write_mac(Firmware, macOffset, sizeMac, (type == SIDE.TX));
            if (resp < 0)
            {
                NotifyProgress(UpgradeStages.Burn, "Failed upgrading Mac", 0);
                return resp;
            }

            NotifyProgress(UpgradeStages.Burn, "Mac upgrade", 90);
            // The configuration is section 4 for TX or 9 for RX.
            var offsetTmp = 256;
            var i0 = type == SIDE.TX ? 4 : 9;
            for (int i = 0; i < i0; ++i)
            {
                offsetTmp += sizes[i];
            }
            int sizeTmp = sizes[i0];

            GetDeviceType(10);
            NotifyProgress(UpgradeStages.Burn, "Configuration upgrade", 91);
            resp = write_config(Firmware, offsetTmp, sizeTmp, checkRegion);
            if (resp < 0)
            {
                NotifyProgress(UpgradeStages.Burn, "Failed upgrading configuration", 0);
                return resp;
            }

            NotifyProgress(UpgradeStages.Burn, "Version upgrade", 98);
            // The version written to the device is taken from bytes 1 to 4 of the package header.
            var bAmnVersion = new byte[4];
            Array.Copy(Firmware, 1, bAmnVersion, 0, 4);
            resp = WriteAmnVersion(bAmnVersion);
            if (resp < 0)
            {
                NotifyProgress(UpgradeStages.Burn, "Failed upgrading version", 0);
                return resp;
            }

            NotifyProgress(UpgradeStages.Burn, "Done", 100);
            return 0;
        }

        /// <summary>
        /// Restarts the device between timed progress steps of about 1.7 s before and 2.3 s plus
        /// 2.9 s after. It returns the negative result if the restart command fails and 0
        /// otherwise, even when the device does not answer afterwards.
        /// </summary>
        public int RestartAfterBurn()
        {
            for (int i = 1; i < 30; i++)
            {
                NotifyProgress(UpgradeStages.Reset, "Restarting", i);
                Thread.Sleep(60);
            }

            NotifyProgress(UpgradeStages.Reset, "Restarting", 30);
            var resp = Restart();
            if (resp < 0)
            {
                NotifyProgress(UpgradeStages.Reset, "Failed restarting device", 0);
                return resp;
            }

            for (int i = 31; i < 70; i++)
            {
                NotifyProgress(UpgradeStages.Reset, "Waiting for device", i);
                Thread.Sleep(60);
            }

            NotifyProgress(UpgradeStages.Reset, "Waiting for device", 70);
            GetDeviceType(10);

            for (int i = 71; i < 100; i++)
            {
                NotifyProgress(UpgradeStages.Reset, "Waiting for device", i);
                Thread.Sleep(100);
            }

            NotifyProgress(UpgradeStages.Reset, "Done", 100);
            return 0;
        }

        /// <summary>
        /// Runs for the life of the process, but only if online mode was set at start-up, since the
        /// mode is checked once. After 5 s it scans the temp folder every two minutes and sends
        /// each statistics file; a failing file is skipped and retried on the next scan.
        /// </summary>
        void SendStatisticsToServer()
        {
            if (OperationMode.Get() != OperationModeEnum.Online)
                return;
            Thread.Sleep(5000);
            while (true)
            {
                try
                {
                    var files = Directory.GetFiles(Path.GetTempPath(), STATISTICS_PREFIX + "*");
                    foreach (var file in files)
                    {
                        try
                        {
                            SendStatisticsFile(file);
                        }
                        catch (Exception)
                        {
                            // a file that cannot be read or sent does not hold back the others
                        }
                    }
                }
                catch (Exception)
                {
                    //ignore
                }
                Thread.Sleep(2 * 60 * 1000);
            }
        }

        /// <summary>
        /// Reads the file under the statistics lock, rebuilds the identifying fields from their
        /// stored names, and raises ServerLogged. The file is deleted only when a handler marked
        /// the event as successful; a bad enum name throws, which leaves the file for the next
        /// scan.
        /// </summary>
        void SendStatisticsFile(String file)
        {
            var serializer = new XmlSerializer(typeof(StatisticsData));
            StatisticsData statistics;
            lock (m_StatisticsLock)
            {
                using (var sr = new StringReader(File.ReadAllText(file)))
                {
                    statistics = (StatisticsData)serializer.Deserialize(CreateSafeReader(sr));
                }
            }
            var device = new DeviceInfo
            {
                Bandwidth = (Bandwidth)Enum.Parse(typeof(Bandwidth), statistics.Bandwidth),
                SerialNumber = statistics.SerialNumber,
                BoardSide = (SIDE)Enum.Parse(typeof(SIDE), statistics.Side),
                SubRegion = (SubRegion)Enum.Parse(typeof(SubRegion), statistics.Subregion),
                ProductID = statistics.ProductID,
                SBUSRate = 0
            };
            var eventArgs = new LogToServerEventArgs("User Statistics:" + statistics.Data, LogType.LogTypeInfo, device, true);
            OnServerLogged(this, eventArgs);
            if (eventArgs.Success)
                File.Delete(file);
        }
    }
}
