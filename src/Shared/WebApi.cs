/*
 * Talks to the version-management and logging web services: it checks for new firmware and client
 * versions, downloads either one, and sends log messages. Work runs on Task.Factory tasks, and
 * results come back through the events, which are raised on those worker threads. Each download
 * pairs a worker with UpgradeProgress, which reports progress on a timer and shares the
 * _downloading and _isDownloadingFw flags with the worker. For firmware, the worker hands the
 * bytes back through _responseBytes and FWwaiting to the blocked DownloadFirmware caller. Service
 * addresses come from OperationMode. The platform object supplies the OS type, version strings,
 * file paths and operation mode.
 */
using System;
using System.Net.NetworkInformation;
using System.Reflection;
using Connex.AMNServer;
using System.IO;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Threading;
using Connex.LogServer;

namespace Shared
{
    public class WebApi
    {
        readonly IPlatformSpecific _specificFunctions;
        /// <summary>
        /// Cleared by GetNewFirmware or GetNewApplication when the service replies or fails;
        /// UpgradeProgress stays in its slow loop only while this is true.
        /// </summary>
        bool _downloading = false;
        /// <summary>
        /// While true, progress goes to NotifyProgress, and otherwise to NotifyAppProgress;
        /// DownloadFirmware resets it after its wait.
        /// </summary>
        bool _isDownloadingFw;
        /// <summary>
        /// Firmware bytes passed from GetNewFirmware to DownloadFirmware; null after a failed
        /// download.
        /// </summary>
        byte[] _responseBytes;

        public event Action<int> NotifyAppProgress;
        public event Action<UpgradeStages, string, int> NotifyProgress;

        public event Action<string, bool, bool, string> CheckForNewFwVersionEvent;
        public event Action<Connex.AMNServer.ClientVersionStatus> CheckForNewAppVersionEvent;
        public event Action CloseAppEvent;

        public WebApi(IPlatformSpecific specFunctions)
        {
            _specificFunctions = specFunctions;
        }

        /// <summary>
        /// Loops over every interface but keeps the first non-empty physical address, as hex
        /// without separators; any exception gives an empty string.
        /// </summary>
        static string GetMacAddress()
        {
            try
            {
                var networkInterfaces = NetworkInterface.GetAllNetworkInterfaces();
                var phisicalAdress = string.Empty;
                foreach (var networkInterface in networkInterfaces)
                {
                    if (phisicalAdress == string.Empty)
                    {
                        phisicalAdress = networkInterface.GetPhysicalAddress().ToString();
                    }
                }
                return phisicalAdress;
            }
            catch
            {
                return string.Empty;
            }
        }

        public void CheckForNewFwVersion(DeviceInfo device)
        {
            Task.Factory.StartNew(() =>
                {
                    try
                    {
                        // Without a valid version the request sends an empty firmware version;
                        // otherwise it sends Major.Minor.Build, e.g. 2.1.7.
                        var currentFWVersion = device.IsAmnValid ? string.Format("{0}.{1}.{2}", device.AmnVersion.Major, device.AmnVersion.Minor, device.AmnVersion.Build) : "";
                        var service = new Connex.AMNServer.VersionManagement();
                        service.Url = OperationMode.ServerUrl;
                        service.Timeout = 10000;
                        var request = new CheckForNewVersionRequest
                        {
                            Product = new Connex.AMNServer.BasicProductData
                            {
                                ProductId = device.ProductID
                            },
                            Card = new Connex.AMNServer.BasicCardData
                            {
                                CardSerialNumber = device.SerialNumber,
                                CardFWVersion = currentFWVersion
                            }
                        };
                        var response = service.CheckForNewVersion(request);

                        // At most one event call per check. A server message gives (null,
                        // NewVersionExists, false, message). A new version gives (ActiveVersion,
                        // true, true, null). No new version gives (null, false, true, null). Any
                        // exception gives empty strings with both flags false.
                        if (CheckForNewFwVersionEvent != null)
                        {
                            if (!String.IsNullOrEmpty(response.GeneralData.Message))
                            {
                                CheckForNewFwVersionEvent(null, response.NewVersionExists,false ,response.GeneralData.Message);
                            }
                            else if (response.NewVersionExists)
                            {
                                CheckForNewFwVersionEvent(response.ActiveVersion, response.NewVersionExists,true, null);
                            }
                            else
                            {
                                CheckForNewFwVersionEvent(null, false, true, null);
                            }
                        }
                    }
                    catch (Exception)
                    {
                        if (CheckForNewFwVersionEvent != null)
                        {
                            CheckForNewFwVersionEvent(string.Empty, false,false, string.Empty);
                        }
                    }
                });
        }

        /// <summary>
        /// Downloads the firmware.
        /// </summary>
        /// <returns>
        /// Firmware byte array.
        /// </returns>
        public byte[] DownloadFirmware(DeviceInfo device)
        {
            // Both flags are set before the tasks start, so UpgradeProgress reports firmware
            // progress from its first step.
            _downloading = _isDownloadingFw = true;

            Task.Factory.StartNew(() =>
            {
                // A 100 ms starting interval that grows 2% per step adds up to about 31 seconds
                // (100 × (1.02^100 − 1) / 0.02 ≈ 31,200 ms) across all 100 steps, unless the
                // download ends sooner.
                UpgradeProgress(100M);
            });

            Task.Factory.StartNew(() =>
            {
                GetNewFirmware(device);
            });
            // Blocks the calling thread until GetNewFirmware signals, which it does on success and
            // on failure; after a failure the return is null.
            FWwaiting.WaitOne();
            _isDownloadingFw = false;
            return _responseBytes;
        }

        /// <summary>
        /// Each Set on an AutoResetEvent releases one waiter and resets it. GetNewFirmware sets
        /// both events, while DownloadFirmware waits only on FWwaiting.
        /// </summary>
        public AutoResetEvent DownloadWaiting = new AutoResetEvent(false);
        public AutoResetEvent FWwaiting = new AutoResetEvent(false);

        public void DownloadApplication()
        {
            _downloading = true;

            Task.Factory.StartNew(() =>
            {
                // Starts at one second per step, so the slow loop alone would span about 312
                // seconds.
                UpgradeProgress(1000M);
            });

            // Unlike DownloadFirmware, this returns at once; the outcome arrives as a started file
            // and CloseAppEvent.
            Task.Factory.StartNew(GetNewApplication);
        }

        /// <summary>
        /// Updates the progress bar while the download runs. 
        /// </summary>
        /// <param name="waitTime">The wait time.</param>
        void UpgradeProgress(decimal waitTime)
        {
            var i = 1;
            // First phase: one step per interval while the download runs, each interval 2% longer
            // than the last (100, 102, 104.04 ms and so on), cut to whole milliseconds by the
            // cast.
            while (_downloading && i <= 100)
            {
                if (_isDownloadingFw)
                {
                    NotifyProgress(UpgradeStages.Download, "Downloading Firmware" ,i++);
                }
                else
                {
                    if (NotifyAppProgress != null)
                    {
                        NotifyAppProgress(i++);
                    }
                }
                Thread.Sleep((int)waitTime);
                waitTime *= 1.02M;
            }

            // Second phase fills the rest at 20 ms per step. If the first loop stopped with i at
            // 40, it reports 41 through 100. If the first loop ran all 100 steps, i is already 101
            // and nothing more is reported.
            while (i++ < 100)
            {
                if (_isDownloadingFw)
                {
                    NotifyProgress(UpgradeStages.Download, "Downloading Firmware" ,i);
                }
                else
                {
                    if (NotifyAppProgress != null)
                    {
                        NotifyAppProgress(i);
                    }
                }
                Thread.Sleep(20);
            }
            Console.WriteLine(i);
        }

        public void GetNewFirmware(DeviceInfo device)
        {
            try
            {
                var service = new Connex.AMNServer.VersionManagement();
                service.Url = OperationMode.ServerUrl;
                service.Timeout = 30000;
                var request = new GetNewVersionRequest
                {
                    Product = new Connex.AMNServer.BasicProductData
                    {
                        ProductId = device.ProductID,
                    },
                    Card = new Connex.AMNServer.BasicCardData
                    {
                        CardSerialNumber = device.SerialNumber,
                    }
                };

                var response = service.GetNewVersion(request);
                // Clearing the flag right after the reply lets UpgradeProgress leave its slow loop
                // and fill the bar.
                _downloading = false;
                _responseBytes = response.NewVersionFileBytes;
                
                // 2000 ms equals the longest the fill loop can take (100 × 20 ms) before the
                // waiting caller is released.
                Thread.Sleep(2000);
                FWwaiting.Set();
                DownloadWaiting.Set();
            }
            catch (Exception)
            {
                // Failure still signals both events with null bytes, so DownloadFirmware does not
                // stay blocked.
                _downloading = false;
                _responseBytes = null;
                FWwaiting.Set();
                DownloadWaiting.Set();
            }
        }

        public void GetNewApplication()
        {
            try
            {
                var request = new GetNewClientVersionRequest();
                // The version sent is the entry assembly's Major.Minor.Build, e.g. 3.2.15 from
                // 3.2.15.0.
                var applicationVersion = Assembly.GetEntryAssembly().GetName().Version;
                var shortAppVersion = string.Format("{0}.{1}.{2}", applicationVersion.Major, applicationVersion.Minor, applicationVersion.Build);

                request.Client = new BasicClientData
                {
                    ClientAppType = _specificFunctions.ClientOS,
                    UID = ConnexUid,
                    CurrentClientVersion = shortAppVersion,
                    MacAdress = GetMacAddress()
                };
                // Product data is sent empty for client updates.
                request.Product = new Connex.AMNServer.BasicProductData
                {

                };

                var service = new Connex.AMNServer.VersionManagement();
                // No timeout is set here, unlike the firmware calls.
                service.Url = OperationMode.ServerUrl;
                var response = service.GetNewClientVersion(request);
                _downloading = false;
                
                Thread.Sleep(2000);

                var appFileBytes = response.NewVersionFileBytes;
                var appFileName = _specificFunctions.GetAppFileName();
                // A reply with bytes is written into the temp folder under the platform's file
                // name and started as a process; with or without bytes, CloseAppEvent follows.
                if (appFileBytes != null)
                {
                    var filePath = Path.GetTempPath() + appFileName;
                    File.WriteAllBytes(filePath, appFileBytes);
                    Process.Start(new ProcessStartInfo(filePath));
                }                
                if (CloseAppEvent!= null)
                {
                    CloseAppEvent();
                }                
            }
            catch (Exception)
            {
                // CloseAppEvent is raised on failure too, so a listener sees it after every
                // attempt.
                _downloading = false;
                if (CloseAppEvent != null)
                {
                    CloseAppEvent();
                }                                
            }
        }

        public void CheckClientVersion()
        {
            Task.Factory.StartNew(() =>
                {
                    // A failed service call reports ClientVersionStatus.Unknown instead of a
                    // status.
                    var shortAppVersion = _specificFunctions.GetShortVersionNumber();
                    var request = new CheckClientVersionRequest();
                    request.Client = new BasicClientData
                    {
                        CurrentClientVersion = shortAppVersion,
                        MacAdress = GetMacAddress(),
                        ClientAppType = _specificFunctions.ClientOS,
                        UID = ConnexUid
                    };
                    request.Product = new Connex.AMNServer.BasicProductData();
                    var service = new Connex.AMNServer.VersionManagement();
                    service.Url = OperationMode.ServerUrl;
                    try
                    {
                        var resp = service.CheckClientVersion(request);
                        if (CheckForNewAppVersionEvent != null)
                        {
                            CheckForNewAppVersionEvent(resp.VersionStatus);
                        }
                        Console.WriteLine(resp.VersionStatus);
                    }
                    catch (Exception)
                    {
                        if (CheckForNewAppVersionEvent != null)
                        {
                            CheckForNewAppVersionEvent(Connex.AMNServer.ClientVersionStatus.Unknown);
                        }
                    }
                });
        }  

        private string ConnexUid
        {
            get 
            {
                // The first read creates the file with a new GUID, so later runs send the same UID
                // as long as the file remains.
                var uidPath = _specificFunctions.GetConnexUidPath();
                if (!File.Exists(uidPath))
                {
                    File.WriteAllText(uidPath, Guid.NewGuid().ToString());
                }
                return File.ReadAllText(uidPath); 
            }
        }     

        public void LogToServer(string message, LogType type, DeviceInfo deviceInfo, bool sync = false)
        {
            try 
            {
            // Only the platform's Online mode sends anything; in other modes the call does
            // nothing.
            if (_specificFunctions.GetOperationMode() == OperationModeEnum.Online)
            {
                var client = new Connex.LogServer.Logging();
                client.Url = OperationMode.LoggingServerUrl;
                var msg = new Connex.LogServer.LogMessage()
                {
                    LogData = new BasicLogData(),
                    ExtendedCardData = new ExtendedCardData()
                };
                FillLogData(deviceInfo, msg.LogData, msg.ExtendedCardData, type);
                if (deviceInfo != null)
                {
                    msg.LogData.Connectivity = deviceInfo.BoardSide.ToString();
                }
                msg.Message = message;
                // Send errors are swallowed inside the action, so neither the direct call nor the
                // task surfaces them; with sync the caller waits for the send.
                Action logMsg = new Action(() =>
                {
                    try
                    {
                        client.SendLogMessage(msg);
                    }
                    catch (Exception)
                    {
                    }
                });

                if (sync)
                {
                    logMsg();
                }
                else
                {
                    Task.Factory.StartNew(logMsg);
                }
            }
            }
            catch (Exception)
            {
                // Errors while building the message are swallowed too, so this method does not
                // throw to its caller.
                return;
            }
        }

        private void FillLogData(DeviceInfo deviceInfo, BasicLogData basicData, ExtendedCardData extendedData, LogType type)
        {
            // Card and product data are filled only when a device is given; the time, type and
            // client version are always set.
            if (deviceInfo != null)
            {
                basicData.CardData = new Connex.LogServer.BasicCardData()
                {
                    CardFWVersion = deviceInfo.AmnVersion == null ? string.Empty : deviceInfo.AmnVersion.ToString(),
                    CardSerialNumber = deviceInfo.SerialNumber
                };
                basicData.ProductData = new Connex.LogServer.BasicProductData { ProductId = deviceInfo.ProductID };
            }
            basicData.LocalDateTime = DateTime.Now;
            // Under XmlSerializer's Specified pattern, LocalDateTime is sent only when this flag
            // is true.
            basicData.LocalDateTimeSpecified = true;
            basicData.Type = type;
            basicData.ClientAppVersion = _specificFunctions.GetFullVersionNumber();

            // Extended data needs both a device and a target object, and MACAdress is always sent
            // empty.
            if (deviceInfo != null & extendedData != null)
            {

                extendedData.Subregion = deviceInfo.SubRegion.ToString();
                extendedData.BandWidth = deviceInfo.Bandwidth.ToString();
                extendedData.MACAdress = string.Empty;
                extendedData.SBusMode = deviceInfo.SBUSRate.ToString();
                // Each registered device's MacId becomes two-digit upper-case hex joined by
                // colons, so {0x00,0x1A,0x2B} gives "00:1A:2B"; a null or empty list leaves
                // RegisteredDevices unset.
                if (deviceInfo.RegisteredDevices != null && deviceInfo.RegisteredDevices.Count > 0)
                {
                    extendedData.RegisteredDevices = new string[deviceInfo.RegisteredDevices.Count];
                    var i = 0;
                    foreach (var device in deviceInfo.RegisteredDevices)
                    {
                        var macString = new string[device.MacId.Length];
                        for (int j = 0; j < macString.Length; j++)
                        {
                            macString[j] = device.MacId[j].ToString("X2");
                        }
                        var route = string.Join(":", macString);
                        extendedData.RegisteredDevices[i++] = route;
                    }

                }
            }
        }
    }
}
