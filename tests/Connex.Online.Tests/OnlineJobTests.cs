using System;
using System.IO;
using System.Linq;
using Gtk;
using Shared;
using Xunit;

namespace Connex.Tests
{
    /// <summary>The online jobs, against the vendor server stand-in, through the program as MainClass joins it.</summary>
    public class OnlineJobTests
    {
        static MainWindow Window { get { return App.Window; } }

        /// <summary>The program, and with it the server stand-in, runs before any test sets the server's data.</summary>
        public OnlineJobTests()
        {
            // Only the call to the getter matters here; the value is not used.
            var window = Window;
        }

        static VersionAlertPopup VersionPopup { get { return App.Get<VersionAlertPopup>(Window, "VersionAlertPopup"); } }

        static void CheckClientVersion()
        {
            // what the Controller does at start in Online mode
            App.Get<WebApi>(App.Controller, "_webApi").CheckClientVersion();
        }

        static string Serial()
        {
            // The serial is SN followed by ten upper-case hex digits from a new Guid, such as
            // SN3F9A0C21B7, so that lines in the shared log can be matched to this test run.
            return "SN" + Guid.NewGuid().ToString("N").Substring(0, 10).ToUpperInvariant();
        }

        [Fact]
        public void ObsoleteClientIsToldItIsOldAndNotNowQuits()
        {
            App.SetClients("1.0.0", "1.0.0");
            CheckClientVersion();
            // A fixed wait is used because a Current answer changes nothing visible, so the test
            // can only give the reply time to arrive.
            System.Threading.Thread.Sleep(1500);
            Assert.False(App.OnGtk(() => VersionPopup.Visible));

            App.SetClients("99.0.0", "99.0.0");
            CheckClientVersion();
            App.WaitUntil(() => VersionPopup.Visible);
            Assert.StartsWith("Your version of CONNEX Management application is old!", App.OnGtk(() => VersionPopup.Text));
            // The count is taken before the click so that the wait below looks for a quit that is
            // newer than any earlier one.
            var quits = App.Quits;
            App.Call(VersionPopup, "OnCancelEventboxButtonPressEvent", null, null);
            App.WaitUntil(() => App.Quits > quits);
            // The popup is hidden again so that later tests start without it.
            App.OnGtk(() => VersionPopup.Visible = false);
        }

        [Fact]
        public void NewerClientIsOfferedAndUpgradeSavesStartsItAndCloses()
        {
            // A client version at or above 1.0.0 but below 99.0.0 is answered with NewerAvailable.
            App.SetClients("99.0.0", "1.0.0");
            CheckClientVersion();
            App.WaitUntil(() => VersionPopup.Visible);
            Assert.StartsWith("A newer version of CONNEX Management application is available.", App.OnGtk(() => VersionPopup.Text));

            // The download is expected in the temp folder under the program's own file name.
            // Deleting that file first means the byte comparison below cannot pass on a file left
            // from an earlier run.
            var saved = Path.Combine(Path.GetTempPath(), new DesktopSpecific().GetAppFileName());
            File.Delete(saved);
            var quits = App.Quits;
            App.Call(VersionPopup, "OnUpgradeEventboxButtonPressEvent", null, null);
            // Both labels must already be hidden right after the click, before the download ends.
            Assert.False(App.Visible(VersionPopup, "UpgradeLabel"));
            Assert.False(App.Visible(VersionPopup, "NotnowLabel"));
            // The longer limit leaves time for the download that comes before the quit.
            App.WaitUntil(() => App.Quits > quits, 60);

            // The saved file must match client.bin byte for byte, since that is the file
            // GetNewClientVersion serves.
            Assert.Equal(File.ReadAllBytes(Path.Combine(App.ServerData, "client.bin")), File.ReadAllBytes(saved));
            App.OnGtk(() =>
            {
                VersionPopup.Visible = false;
                // The window is made usable again so that later tests can reach notebook1.
                App.Get<Notebook>(Window, "notebook1").Sensitive = true;
            });
        }

        [Fact]
        public void FirmwareCheckOnConnectFollowsTheServer()
        {
            var panel = App.Get<FWUpgradePanel>(Window, "FWUpgradePanel");
            // The server offers 2.2.0 for CXGND01. The plugged tx device is below that version, so
            // the status names 2.2.0 as newer.
            App.SetFirmware("CXGND01 2.2.0 tx-2.2.0.valvovo");
            App.Plug("tx");
            App.WaitUntil(() => App.Label(panel, "DeviceStatusLabel") == "Newer Firmware Version Exists 2.2.0");
            Assert.True(App.Visible(panel, "UpgradeFWEventBox"));

            App.SetFirmware("CXGND01 2.1.5 tx-2.2.0.valvovo");
            App.Plug("tx");
            App.WaitUntil(() => App.Label(panel, "DeviceStatusLabel") == "Firmware Version is Up to Date");
            Assert.False(App.Visible(panel, "UpgradeFWEventBox"));
        }

        [Fact]
        public void WithTheServerDownTheCheckIsRetriedUntilItIsBack()
        {
            var panel = App.Get<FWUpgradePanel>(Window, "FWUpgradePanel");
            App.SetFirmware("CXGND01 2.2.0 tx-2.2.0.valvovo");
            // Stopping closes the listener. StartServer then makes a new Server rather than
            // restarting this one.
            App.Server.Stop();
            try
            {
                App.Plug("tx");
                // The \r\n is part of the label text being compared.
                App.WaitUntil(() => App.Label(panel, "DeviceStatusLabel") == "No server connection!\r\nPlease check your Internet connection.");
            }
            finally
            {
                // The server is restarted in finally so that a failed wait does not leave the
                // later tests without it.
                App.StartServer();
            }
            // There is no new plug here, so this status can only come from the program repeating
            // the check by itself once the server is back.
            App.WaitUntil(() => App.Label(panel, "DeviceStatusLabel") == "Newer Firmware Version Exists 2.2.0", 20);
        }

        [Fact]
        public void ServerMessagesForUnknownProductsAndMissingFilesAreShown()
        {
            var panel = App.Get<FWUpgradePanel>(Window, "FWUpgradePanel");
            App.Plug("tx", "product CXGND77");
            App.WaitUntil(() => App.Label(panel, "DeviceStatusLabel") == "Unable to locate CONNEX module on server.");

            App.Plug("rx");
            App.WaitUntil(() => App.Label(panel, "DeviceStatusLabel") == "Unable to locate CONNEX version on server.");
        }

        [Fact]
        public void OnlineUpgradeDownloadsBurnsAndWritesTheSyscaps()
        {
            App.SetFirmware("CXGND01 2.2.0 tx-2.2.0.valvovo");
            // A fresh serial keeps the log match below from hitting a line written by an earlier
            // run.
            var serial = Serial();
            App.Plug("tx", "serial " + serial);
            var progress = App.Get<FWProgressPanel>(Window, "FWProgressPanel");
            // The check icon is captured first; the download image showing this same pixbuf marks
            // the download as finished.
            var downloaded = App.Get<Gdk.Pixbuf>(progress, "_checkIcon");
            App.Call(Window, "OnFwUpgradePanelUpgradeButtonClick", null, EventArgs.Empty);

            // The fraction is read on the GTK thread, and any value above zero shows that the
            // download has started.
            App.WaitUntil(() => App.OnGtk(() => App.Get<ProgressBar>(progress, "SWDownloadProgressBar").Fraction) > 0);
            App.WaitUntil(() => App.Get<Image>(progress, "SWDownloadImage").Pixbuf == downloaded, 60);
            Assert.Equal("Update Succeeded!", App.Popup());
            App.WaitUntil(() => !App.Api.UpdateInProgress && Window.IsFormClosingEnabled);
            // The device now reports the version the server offered.
            Assert.Equal(new Version(2, 2, 0), App.Device.AmnVersion);
            byte[] syscaps;
            // After the burn, the device must hold the expected syscaps bytes, which are read back
            // here through the program's own command path.
            App.Api.SendCommandAndGetResponse(APPLICATION_COMMANDS.MAC_READ, new[] { 0xD0 }, new byte[] { 8, 0 }, out syscaps);
            Assert.Equal(new byte[] { 0x20, 0, 0, 0, 0, 0x44, 0, 0 }, syscaps);
            App.WaitUntil(() => App.Log().Contains(serial + ", Upgrade succeeded"));

            // a download that fails after this one burns nothing
            App.Plug("tx");
            // The server is stopped after the tx device is plugged again, so the download for this
            // second upgrade fails.
            App.Server.Stop();
            try
            {
                App.Call(Window, "OnFwUpgradePanelUpgradeButtonClick", null, EventArgs.Empty);
                Assert.Equal("Update Failed!", App.Popup(60));
            }
            finally
            {
                App.StartServer();
            }
            App.WaitUntil(() => !App.Api.UpdateInProgress && Window.IsFormClosingEnabled);
            // The version is still 2.1.5, so the failed download burned nothing onto the device.
            Assert.Equal(new Version(2, 1, 5), App.Device.AmnVersion);
        }

        [Fact]
        public void ConnectingConfiguringAndUnregisteringAreLogged()
        {
            var serial = Serial();
            App.Plug("tx", "serial " + serial);
            App.WaitUntil(() => App.Log().Contains("LogTypeInfo, CXGND01, " + serial + ", Connected to device"));

            App.Call(App.Get<RegisteredReceiversControl>(Window, "RegisteredReceiversControl"), "OnUnregisterEventboxButtonPressEvent", null, null);
            App.Approve();
            App.Popup();
            App.WaitUntil(() => App.Log().Contains(serial + ", Unregistered devices"));

            App.Call(App.Get<SbusControl>(Window, "SBusControl"), "OnUpdateFailSafeParametersEventboxButtonPressEvent", null, null);
            App.Popup();
            App.WaitUntil(() => App.Log().Contains(serial + ", Configuration Succeeded"));
        }

        [Fact]
        public void AStatisticsFileIsSentAndDeleted()
        {
            var window = App.Window;
            // The statistics file left by Prepare must arrive as a log message that holds "User
            // Statistics:" and its Data element, 1,2,3,4; the second argument gives a longer
            // limit.
            App.WaitUntil(() => App.Log().Contains(App.StatisticsSerial + ", User Statistics:1,2,3,4"), 30);
            // After sending it, the program deletes the file.
            App.WaitUntil(() => !File.Exists(App.StatisticsFile));
        }

        [Fact]
        public void ServerTxtReplacesSchemeAndHostOfBothAddresses()
        {
            var window = App.Window;
            Assert.Equal("http://127.0.0.1:" + App.Port + "/VersionManagement/v1/basic", OperationMode.ServerUrl);
            Assert.Equal("http://127.0.0.1:" + App.Port + "/Logging/v1/basic", OperationMode.LoggingServerUrl);
            Assert.Equal(OperationModeEnum.Online, OperationMode.Get());
        }
    }
}
