using Xunit;

namespace Connex.Tests
{
    public class StartTests
    {
        [Fact]
        public void WindowComesUpOnTheFirmwarePageWithNoUnit()
        {
            var window = App.Window;
            App.Unplug();

            Assert.True(App.Visible(window, "NoConnectionImage"));
            Assert.False(App.Visible(window, "FWUpgradePanel"));
            Assert.Equal(0, App.OnGtk(() => App.Get<Gtk.Notebook>(window, "notebook1").Page));
            Assert.True(App.Visible(App.Get<InfoPanelControl>(window, "InfoPanel1"), "NoConnectionLabel1"));
            Assert.EndsWith("(Local)", App.OnGtk(() => window.Title));
        }

        [Fact]
        public void WithoutServerTxtTheVendorsAddressesStand()
        {
            Assert.Equal("https://ws.vendor.example/VersionManagement/v1/basic", Shared.OperationMode.ServerUrl);
            Assert.Equal("https://ws.vendor.example/Logging/v1/basic", Shared.OperationMode.LoggingServerUrl);
        }
    }
}
