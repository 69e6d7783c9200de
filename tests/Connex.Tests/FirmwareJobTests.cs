using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Gtk;
using Shared;
using Xunit;

namespace Connex.Tests
{
    /// <summary>Firmware upgrade from a file, through Controller and MainWindow as MainClass joins them.</summary>
    public class FirmwareJobTests
    {
        static MainWindow Window { get { return App.Window; } }

        static FWProgressPanel Progress { get { return App.Get<FWProgressPanel>(Window, "FWProgressPanel"); } }

        /// <summary>Hands the chosen file to the burn the way the window does after its chooser.</summary>
        static void Burn(string path)
        {
            App.OnGtk(() =>
            {
                // The panel is reset first so icons from an earlier burn cannot satisfy this
                // test's waits.
                Progress.Reset();
                // BurnFirmware is found by its name, so renaming that member breaks these tests.
                App.Get<Action<string>>(Window, "BurnFirmware")(path);
            });
        }

        [Fact]
        public void UpgradeFromAFileBurnsItAndShowsItsVersion()
        {
            App.Plug("tx");
            // Taken before the burn so the image can be compared with it by reference.
            var installed = App.Get<Gdk.Pixbuf>(Progress, "_checkIcon");
            Burn(App.Data("tx-2.2.0.valvovo"));

            App.WaitUntil(() => Progress.Visible);
            // Posted rather than awaited, because the handler opens a dialog that App.Answer has
            // to close.
            App.Post(() => App.Call(Window, "OnDeleteEvent", Window, new DeleteEventArgs()));
            Assert.Equal("Application can't be closed during firmware upgrade", App.Answer(ResponseType.Ok));
            App.WaitUntil(() => App.Get<Image>(Progress, "InstallingVersionImage").Pixbuf == installed);

            Assert.Equal("Update Succeeded!", App.Popup());
            App.WaitUntil(() => !App.Api.UpdateInProgress && Window.IsFormClosingEnabled);
            Assert.Equal(new Version(2, 2, 0), App.Device.AmnVersion);
            Assert.Equal("2.2.0", App.Label(App.Get<InfoPanelControl>(Window, "InfoPanel1"), "FWLabel"));
        }

        [Fact]
        public void CancellingTheChooserBurnsNothing()
        {
            App.Plug("tx");
            // Posted for the same reason: the chooser stays open until App.Answer closes it.
            App.Post(() => App.Call(Window, "OnFwUpgradePanelUpgradeButtonClick", null, EventArgs.Empty));
            App.WaitUntil(() => Gtk.Window.ListToplevels().OfType<FileChooserDialog>().Any(d => d.Visible));
            Assert.Equal("VALVOVO files", App.OnGtk(() => Gtk.Window.ListToplevels().OfType<FileChooserDialog>().First(d => d.Visible).Filter.Name));
            App.Answer(ResponseType.Cancel);

            // Cancelling shows nothing, so only a fixed wait can check that.
            System.Threading.Thread.Sleep(1000);
            Assert.False(App.Visible(Window, "FWProgressPanel"));
            Assert.False(App.Visible(Window, "PopupNotification"));
            Assert.Equal(new Version(2, 1, 5), App.Device.AmnVersion);
        }

        [Fact]
        public void FirmwareOfAnotherProductIsRefused()
        {
            App.Plug("tx");
            Burn(App.Data("tx-other-region.valvovo"));

            Assert.Equal("Incorrect region", App.Popup());
            App.WaitUntil(() => !App.Api.UpdateInProgress && Window.IsFormClosingEnabled);
            Assert.Equal(new Version(2, 1, 5), App.Device.AmnVersion);
        }

        [Fact]
        public void AnEmptyFileFailsWithTheFailureMark()
        {
            App.Plug("tx");
            // GetTempFileName creates the file with zero bytes.
            var empty = Path.GetTempFileName();
            var failed = App.Get<Gdk.Pixbuf>(Progress, "_errorIcon");
            var download = App.Get<Image>(Progress, "SWDownloadImage");
            var marked = false;
            // Records whether the failure icon was ever set, even if the image changes again
            // before the popup is read.
            App.OnGtk(() => download.AddNotification("pixbuf", (o, a) => marked |= download.Pixbuf == failed));
            Burn(empty);

            Assert.Equal("Update Failed!", App.Popup());
            Assert.True(marked);
            App.WaitUntil(() => !App.Api.UpdateInProgress && Window.IsFormClosingEnabled);
            Assert.Equal(new Version(2, 1, 5), App.Device.AmnVersion);
        }

        [Fact]
        public void AUnitInTheBootLoaderIsBroughtBackByABurn()
        {
            App.Plug("tx", "bootloader 1");
            var panel = App.Get<FWUpgradePanel>(Window, "FWUpgradePanel");
            // A single "\n" here, not the "\r\n" of the no-server message.
            Assert.Equal("Problem with the device\nPress the button to upgrade the firmware", App.Label(panel, "DeviceStatusLabel"));
            Assert.True(App.Visible(panel, "UpgradeFWEventBox"));

            Burn(App.Data("tx-2.2.0.valvovo"));

            Assert.Equal("Update Succeeded!", App.Popup());
            App.WaitUntil(() => !App.Api.UpdateInProgress && Window.IsFormClosingEnabled);
            Assert.False(App.Device.InBootMode);
            Assert.Equal(new Version(2, 2, 0), App.Device.AmnVersion);
            Assert.Equal("Device is OK", App.Label(panel, "DeviceStatusLabel"));
        }

        [Fact]
        public void AUnitThatDoesNotEnterTheBootLoaderFailsTheBurn()
        {
            // 146: EXEC_BOOTLOADER goes unanswered
            App.Plug("tx", "silent 146");
            Burn(App.Data("tx-2.2.0.valvovo"));

            Assert.Equal("Update Failed!", App.Popup());
            App.WaitUntil(() => !App.Api.UpdateInProgress && Window.IsFormClosingEnabled);
            Assert.Equal(new Version(2, 1, 5), App.Device.AmnVersion);
        }

        [Fact]
        public void MacImageChunksThatGetNoAnswerAreSentAgain()
        {
            // raw chunk 2 is the first after the image header, chunk 5 the first of the second part
            App.Plug("tx", "lose 2 5");
            Burn(App.Data("tx-2.2.0.valvovo"));

            Assert.Equal("Update Succeeded!", App.Popup(90));
            App.WaitUntil(() => !App.Api.UpdateInProgress && Window.IsFormClosingEnabled);
            byte[] received;
            // Reads a 2-byte little-endian length stored at 0x7FF0.
            App.Api.SendCommandAndGetResponse(APPLICATION_COMMANDS.MAC_READ, new[] { 0x7FF0 }, new byte[] { 2, 0 }, out received);
            // the whole MAC image of the file: 33 + 64 bytes of its first part, 64 of its second
            Assert.Equal(161, received[0] | received[1] << 8);
        }
    }

    /// <summary>The rules the burn rests on.</summary>
    public class FirmwareRuleTests
    {
        static object Private(string name, params object[] args)
        {
            var method = typeof(DeviceAPI).GetMethod(name, BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic);
            return method.Invoke(method.IsStatic ? null : App.Api, args);
        }

        static byte[] Firmware { get { return File.ReadAllBytes(App.Data("tx-2.2.0.valvovo")); } }

        [Fact]
        public void SizesNeedTheWholeHeaderAndSectionsMustFitTheFile()
        {
            // 154 bytes fall short of the header, so no sizes are read.
            Assert.Empty((int[])Private("readSizes", new byte[154]));
            var sizes = (int[])Private("readSizes", Firmware);
            // Ten section sizes, of which three are non-zero: 231, 259 and 1194 bytes.
            Assert.Equal(new[] { 231, 0, 259, 0, 1194, 0, 0, 0, 0, 0 }, sizes);
            Assert.True((bool)Private("SectionsFit", Firmware, sizes));
            // One byte short, so the sections no longer fit the file.
            Assert.False((bool)Private("SectionsFit", Firmware.Take(Firmware.Length - 1).ToArray(), sizes));
            Assert.False((bool)Private("SectionsFit", Firmware, new[] { -1, 0, 0, 0, 0, 0, 0, 0, 0, 0 }));
        }

        [Fact]
        public void SendAppLineSendsDataRecordsAndReportsTheOtherTypes()
        {
            App.Plug("tx");
            // Intel HEX records. The result is the record type: 0 for data, which is sent, then 1,
            // 4 and 5. The checksum is 0x100 minus the byte sum: 04+01+02+03+04 = 0x0E, giving F2.
            Assert.Equal(0, App.Api.SendAppLine(":0400000001020304F2"));
            Assert.Equal(1, App.Api.SendAppLine(":00000001FF"));
            Assert.Equal(4, App.Api.SendAppLine(":020000040800F2"));
            Assert.Equal(5, App.Api.SendAppLine(":0400000508000131BD"));
            // -1 for a record cut short, and for this 64-byte record whose checksum is 00 where
            // its sum calls for C0.
            Assert.Equal(-1, App.Api.SendAppLine(":0000000"));
            Assert.Equal(-1, App.Api.SendAppLine(":40000000" + new string('0', 130)));
        }

        [Fact]
        public void ConfigurationFromVersion2_0_2IsWrittenByCellId()
        {
            App.Plug("tx");
            // The configuration XML follows the first "<?xml" in the file; the marker is added
            // back below.
            var xml = File.ReadAllText(App.Data("tx-2.2.0.valvovo")).Split(new[] { "<?xml" }, StringSplitOptions.None)[1];
            Assert.Equal(0, Private("ConfigByXml", "<?xml" + xml, new byte[8], false, false));
            Assert.Equal(new byte[] { 2, 2, 0, 0 }, Cell(16));
            Assert.Empty(Cell(101));

            // before 2.0.2 cells are written by address, with comma separated values
            xml = xml.Replace("2.2.0.0", "2.0.1.0").Replace("0xFF 0xFF 0xFF", "0xFF,0xFF,0xFF");
            Assert.Equal(0, Private("ConfigByXml", "<?xml" + xml, new byte[8], false, false));
            Assert.Equal(new byte[] { 2, 0, 1, 0 }, Cell(101));
        }

        [Fact]
        public void ProductIsReadFromTheConfigurationSection()
        {
            App.Plug("tx");
            Assert.Equal("CXGND01", App.Api.GetProductFromFirmware(Firmware));
            // The first 1000 bytes hold no configuration section, so no product is found and the
            // burn is refused with a negative result.
            Assert.Equal(string.Empty, App.Api.GetProductFromFirmware(Firmware.Take(1000).ToArray()));
            Assert.True(App.Api.BurnFW(Firmware.Take(1000).ToArray(), true) < 0);
        }

        static byte[] Cell(int id)
        {
            byte[] data;
            App.Api.SendCommandAndGetResponse(APPLICATION_COMMANDS.STORAGE_GET_CELL, new[] { id }, null, out data);
            return data;
        }
    }
}
