using System;
using System.IO;
using System.Linq;
using Gtk;
using Shared;
using Xunit;

namespace Connex.Tests
{
    /// <summary>The jobs on a connected unit, through the program as MainClass joins it.</summary>
    public class UnitJobTests
    {
        static MainWindow Window { get { return App.Window; } }

        [Fact]
        public void PluggingShowsTheUnitAndUnpluggingReturnsToNoConnection()
        {
            App.Plug("tx");
            var info = App.Get<InfoPanelControl>(Window, "InfoPanel1");
            Assert.Equal("Ground (TX)", App.Label(info, "ModuleLabel"));
            Assert.Equal("2.1.5", App.Label(info, "FWLabel"));
            Assert.Equal("CXGND01", App.Label(info, "ProductLabel"));
            var sn = App.Get<SnTooltipWidget>(info, "SNWidget");
            Assert.Equal("7F3K9Q2B", App.Label(sn, "label1"));
            Assert.Equal("SN:CX2TX000A7F3K9Q2B", App.OnGtk(() => App.Get<EventBox>(sn, "eventbox1").TooltipText));
            Assert.False(App.Visible(Window, "NoConnectionImage"));

            var connection = App.Get<UsbConnection>(App.Api, "_connection");
            var disconnects = 0;
            System.Action count = () => disconnects++;
            connection.UsbDisconnected += count;
            App.Unplug();
            System.Threading.Thread.Sleep(1000);
            connection.UsbDisconnected -= count;
            Assert.Equal(1, disconnects);
            Assert.False(App.Visible(info, "ModuleLabel"));
            Assert.True(App.Visible(info, "NoConnectionLabel1"));
        }

        [Fact]
        public void AFailedBootStateOrCapabilityReadStillShowsTheUnit()
        {
            // 2 is no boot state
            App.Plug("tx", "bootloader 2");
            Assert.False(App.Device.InBootMode);
            Assert.Equal("Device is OK", App.Label(App.Get<FWUpgradePanel>(Window, "FWUpgradePanel"), "DeviceStatusLabel"));

            // the capability read is answered with no data
            App.Plug("tx", "unreadable 0xF0");
            Assert.Empty(App.Device.BandwidthList);
            Assert.Equal("2.1.5", App.Label(App.Get<InfoPanelControl>(Window, "InfoPanel1"), "FWLabel"));
        }

        [Fact]
        public void ReceiverUnitShowsOnlyTheFirmwarePage()
        {
            App.Plug("rx");
            Assert.Equal("Air (RX)", App.Label(App.Get<InfoPanelControl>(Window, "InfoPanel1"), "ModuleLabel"));
            Assert.False(App.OnGtk(() => Window.TabLabels[1].Visible));

            App.OnGtk(() => Window.OnTabClick(200));
            Assert.Equal(0, App.OnGtk(() => App.Get<Notebook>(Window, "notebook1").Page));
        }

        [Fact]
        public void TabHeaderSwitchesBetweenTheThreeTabs()
        {
            App.Plug("tx");
            var notebook = App.Get<Notebook>(Window, "notebook1");
            App.OnGtk(() => Window.OnTabClick(200));
            Assert.Equal(1, App.OnGtk(() => notebook.Page));
            App.OnGtk(() => Window.OnTabClick(300));
            Assert.Equal(2, App.OnGtk(() => notebook.Page));
            App.OnGtk(() => Window.OnTabClick(400));
            Assert.Equal(2, App.OnGtk(() => notebook.Page));
            App.OnGtk(() => Window.OnTabClick(50));
            Assert.Equal(0, App.OnGtk(() => notebook.Page));
        }

        [Fact]
        public void TwoTabsWithoutFailSafeSupport()
        {
            App.Plug("tx", "cell 105 1 9 0");
            var notebook = App.Get<Notebook>(Window, "notebook1");
            Assert.False(App.OnGtk(() => Window.TabLabels[2].Visible));
            App.OnGtk(() => Window.OnTabClick(300));
            Assert.Equal(0, App.OnGtk(() => notebook.Page));
            App.OnGtk(() => Window.OnTabClick(200));
            Assert.Equal(1, App.OnGtk(() => notebook.Page));
        }

        [Fact]
        public void LinkUpdateWritesRestartsAndShowsTheNewValues()
        {
            App.Plug("tx");
            var link = App.Get<LinkParametersControl>(Window, "LinkParametersControl");
            var bandwidth = App.Get<ComboBox>(link, "BandwidthCombobox");
            var frequency = App.Get<ComboBox>(link, "FrequencyCombobox");
            Assert.Equal(new[] { "Auto", "5180MHz", "5200MHz", "5220MHz", "5240MHz" }, App.OnGtk(() => Items(frequency)));

            App.Post(() => bandwidth.Active = 1);
            App.Answer(ResponseType.Yes);
            App.WaitUntil(() => Items(frequency).Length == 4);
            Assert.Equal(new[] { "Auto", "5190MHz", "5230MHz", "5270MHz" }, App.OnGtk(() => Items(frequency)));
            App.OnGtk(() => frequency.Active = 2);
            App.Call(link, "OnUpgradeParametersButtonButtonPressEvent", null, null);

            Assert.Equal("Update Succeeded!", App.Popup());
            Assert.Equal(Bandwidth._40M, App.Device.Bandwidth);
            Assert.Equal("5230", App.Device.FixedFrequency);
            Assert.Equal("High Quality", App.OnGtk(() => bandwidth.ActiveText));
            Assert.Equal("5230MHz", App.OnGtk(() => frequency.ActiveText));
        }

        [Fact]
        public void LinkModeChangeSetsAutoFrequencyAndAppliesAtOnce()
        {
            App.Plug("tx");
            var link = App.Get<LinkParametersControl>(Window, "LinkParametersControl");
            App.Post(() => App.Get<ComboBox>(link, "LinkModeCombobox").Active = 1);
            App.Answer(ResponseType.Ok);

            Assert.Equal("Update Succeeded!", App.Popup());
            Assert.Equal(SubRegion.SRD, App.Device.SubRegion);
            Assert.Equal("Auto", App.Device.FixedFrequency);
        }

        [Fact]
        public void IndustrialFrequencyNotInTheListIsSetToTheFirstListed()
        {
            // region INDUSTRIAL (24) has no Auto entry; 5745 MHz is not in the unit's list
            App.Plug("tx", "cell 1024 24", "cell 2 0x68 0xA9 0x57 0x00");
            Assert.Equal("Setting frequency to 5180MHz", App.Answer(ResponseType.Ok));

            Assert.Equal("Update Succeeded!", App.Popup());
            Assert.Equal("5180", App.Device.FixedFrequency);
            var frequency = App.Get<ComboBox>(App.Get<LinkParametersControl>(Window, "LinkParametersControl"), "FrequencyCombobox");
            Assert.Equal("5180MHz", App.OnGtk(() => frequency.ActiveText));
        }

        [Fact]
        public void RestoreDefaultsReturnsTheUnitsSettings()
        {
            App.Plug("tx", "cell 37 0", "cell 2 0xFF 0xFF 0xFF 0xFF");
            var link = App.Get<LinkParametersControl>(Window, "LinkParametersControl");
            Assert.True(App.Visible(link, "RestoreDefaultsButton"));
            // what a setting written since leaves in the unit is undone by the restore
            App.Api.SetSubRegion(SubRegion.SRD);

            App.Call(link, "OnRestoreDefaultsButtonButtonPressEvent", null, null);

            Assert.Equal("Restore Succeeded!", App.Popup());
            Assert.Equal(SubRegion.INDOOR, App.Device.SubRegion);
            Assert.Equal("Indoor", App.OnGtk(() => App.Get<ComboBox>(link, "LinkModeCombobox").ActiveText));
        }

        [Fact]
        public void RestoreDefaultsIsHiddenBeforeProtocolTwo()
        {
            App.Plug("tx", "protocol 1");
            Assert.False(App.Visible(App.Get<LinkParametersControl>(Window, "LinkParametersControl"), "RestoreDefaultsButton"));
        }

        [Fact]
        public void UnregisterAllEmptiesTheReceiverList()
        {
            App.Plug("tx");
            var receivers = App.Get<RegisteredReceiversControl>(Window, "RegisteredReceiversControl");
            Assert.Equal(new[] { "B2C3D4E51", "B2C3D4E52", "", "" }, App.OnGtk(() => receivers.DeviceLabels.Select(l => l.Text).ToArray()));

            App.Call(receivers, "OnUnregisterEventboxButtonPressEvent", null, null);
            App.Approve();

            Assert.Equal("Unregister succeed!", App.Popup());
            Assert.Empty(App.Device.RegisteredDevices);
            Assert.False(App.OnGtk(() => receivers.DeviceExisting));
        }

        [Fact]
        public void DeleteRemovesJustThatReceiver()
        {
            App.Plug("tx");
            var receivers = App.Get<RegisteredReceiversControl>(Window, "RegisteredReceiversControl");
            Assert.True(App.Visible(receivers, "DeleteReceiver1"));

            App.Call(receivers, "OnDeleteReceiver1ButtonPressEvent", null, null);
            App.Approve();

            Assert.Equal("Unregister succeed!", App.Popup());
            Assert.Equal(new[] { "CX2RX0002B2C3D4E52" }, App.Device.RegisteredDevices.Select(d => d.Sn).ToArray());
            Assert.Equal("B2C3D4E52", App.OnGtk(() => receivers.DeviceLabels[0].Text));
        }

        [Fact]
        public void FailSafeSettingsAreWrittenAndReadBack()
        {
            App.Plug("tx");
            var sbus = App.Get<SbusControl>(Window, "SBusControl");
            var rows = App.OnGtk(() => App.Get<Table>(sbus, "ChannelSettingsTable").Children.Cast<ChannelSettingsItem>().ToArray());
            App.OnGtk(() =>
            {
                App.Get<ComboBox>(sbus, "TimeoutCombobox").Active = 2;
                App.Get<ComboBox>(sbus, "SBusRateCombobox").Active = 1;
                rows[0].SetRadioButton.Active = true;
                rows[0].DataEntry.Text = "-40";
            });
            App.Call(sbus, "OnUpdateFailSafeParametersEventboxButtonPressEvent", null, null);

            Assert.Equal("Update Succeeded!", App.Popup());
            Assert.Equal(3, App.Device.FailSafeTimeout);
            Assert.Equal(15000, App.Device.SBUSRate);
            // row 1 is the last row into the packing, so it is bit 15 and data byte 15
            Assert.Equal(new byte[] { 0xFF, 0x0F, 0xFF }, App.Device.FailSafeChannelUpdate);
            Assert.Equal(unchecked((byte)-40), App.Device.FailSafeChannelData[15]);
            Assert.Equal("-40", App.OnGtk(() => rows[0].DataEntry.Text));
        }

        [Fact]
        public void StatisticsWorthSendingAreSavedAndClearedInTheUnit()
        {
            var serial = "STAT" + Guid.NewGuid().ToString("N").Substring(0, 10).ToUpperInvariant();
            App.Plug("tx", "serial " + serial);
            App.WaitUntil(() => StatisticsFiles(serial).Length == 1);
            Assert.Contains("<Data>15,320,1,2</Data>", File.ReadAllText(StatisticsFiles(serial)[0]));

            App.Api.UpdateDevice();
            System.Threading.Thread.Sleep(1000);
            Assert.Single(StatisticsFiles(serial));
        }

        [Fact]
        public void TracesFromTheUnitArePrinted()
        {
            App.Plug("tx");
            var output = new StringWriter();
            var console = Console.Out;
            Console.SetOut(TextWriter.Synchronized(output));
            try
            {
                App.Call(App.Get<LinkParametersControl>(Window, "LinkParametersControl"), "OnRestoreDefaultsButtonButtonPressEvent", null, null);
                App.Popup();
                App.WaitUntil(() => output.ToString().Contains("TRACE: TX INFO 1 [1]"), 10);
            }
            finally
            {
                Console.SetOut(console);
            }
        }

        static string[] Items(ComboBox combo)
        {
            var items = new System.Collections.Generic.List<string>();
            combo.Model.Foreach((model, path, iter) => { items.Add((string)model.GetValue(iter, 0)); return false; });
            return items.ToArray();
        }

        static string[] StatisticsFiles(string serial)
        {
            return Directory.GetFiles(Path.GetTempPath(), "connex_statistics_*").Where(f => File.ReadAllText(f).Contains(serial)).ToArray();
        }
    }
}
