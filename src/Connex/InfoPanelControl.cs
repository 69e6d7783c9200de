/*
 * Shows a panel that summarizes the connected device's module side, firmware version, serial
 * number and product, or a no-connection message when no device info is given. InitializeUI
 * applies theme colors and fonts and one themed position. Initialize fills the labels from a
 * DeviceInfo, shows or hides them and swaps the background image. Build is called from the
 * constructor and places every child at fixed pixel coordinates inside one Gtk.Fixed.
 * InitWidgetPosition then lets branding theme entries named "<ChildName>_X" and "<ChildName>_Y"
 * override those coordinates. All branded text, images and theme values come from
 * BrandingResourceResolver.
 */
using Connex;
using Gtk;
using Shared;
using System;
using System.Linq;

namespace Connex
{
    [System.ComponentModel.ToolboxItem(true)]
    public class InfoPanelControl : Bin
    {
        private Gtk.Fixed InfoPanelFixed;
        private Gtk.Image InfoPanelBackground;
        private Gtk.Label ConnectedDeviceLabel;
        private Gtk.Label ModuleTextLabel;
        private Gtk.Label FWTextLabel;
        private Gtk.Label ModuleLabel;
        private Gtk.Label FWLabel;
        private Gtk.Label ProductLabel;
        private Gtk.Label NoConnectionLabel2;
        private Gtk.Label ProductTextLabel;
        private Gtk.Label NoConnectionLabel1;
        private Gtk.Label SNTextLabel;
        /// <summary>
        /// Receives two strings: the shortened serial to display, and a separate "SN:"-prefixed
        /// full serial.
        /// </summary>
        private SnTooltipWidget SNWidget;

        public InfoPanelControl()
        {
            Build();
        }

        /// <summary>
        /// Styles the labels: NoConnectionLabel1 is fixed red, and every other label and the serial
        /// widget use the theme's MainForeground color. The captions (Module:, SN:, firmware,
        /// Product:) get the bold font and their value labels the normal font.
        /// </summary>
        public void InitializeUI()
        {
            // set colors from theme
            NoConnectionLabel1.ModifyFg(StateType.Normal, new Gdk.Color(255, 0, 0)); // always red color
            NoConnectionLabel1.ModifyFont(FontCreator.GetHeaderFont(12));

            ConnectedDeviceLabel.ModifyFont(FontCreator.GetHeaderFont(12));

            var foreground = new Gdk.Color();
            // Parse writes into foreground through the ref argument, and that one color value is
            // then applied to all the labels and the serial widget below.
            Gdk.Color.Parse(BrandingResourceResolver.GetThemeProperty("MainForeground"), ref foreground);

            SNWidget.Color = foreground;
            NoConnectionLabel2.ModifyFg(StateType.Normal, foreground);
            ConnectedDeviceLabel.ModifyFg(StateType.Normal, foreground);
            ModuleLabel.ModifyFg(StateType.Normal, foreground);
            ModuleTextLabel.ModifyFg(StateType.Normal, foreground);
            SNTextLabel.ModifyFg(StateType.Normal, foreground);
            FWLabel.ModifyFg(StateType.Normal, foreground);
            FWTextLabel.ModifyFg(StateType.Normal, foreground);
            ProductTextLabel.ModifyFg(StateType.Normal, foreground);
            ProductLabel.ModifyFg(StateType.Normal, foreground);
            ModuleLabel.ModifyFont(FontCreator.GetNormalFont());
            ModuleTextLabel.ModifyFont(FontCreator.GetBoldFont());
            SNWidget.Font = FontCreator.GetNormalFont();
            SNTextLabel.ModifyFont(FontCreator.GetBoldFont());
            FWLabel.ModifyFont(FontCreator.GetNormalFont());
            FWTextLabel.ModifyFont(FontCreator.GetBoldFont());
            ProductLabel.ModifyFont(FontCreator.GetNormalFont());
            ProductTextLabel.ModifyFont(FontCreator.GetBoldFont());

            // Applies any themed X/Y for NoConnectionLabel2, then replaces its design-time text
            // with the branded "NoConnection" string.
            InitLabelPosition(NoConnectionLabel2);
            NoConnectionLabel2.Text = BrandingResourceResolver.GetString("NoConnection");
            NoConnectionLabel2.ModifyFont(FontCreator.GetHeaderFont(9));
        }

        /// <summary>
        /// Fills the full device view only when deviceInfo is non-null and UIUpdatingInProgress is
        /// false; otherwise it writes placeholders. A null deviceInfo also reaches the placeholder
        /// branch, but those labels are then hidden and the no-connection labels shown. So "Getting
        /// data..." is visible only while a device is connected and an update is in progress.
        /// </summary>
        public void Initialize(DeviceInfo deviceInfo, bool UIUpdatingInProgress = false)
        {
            var connected = deviceInfo != null;

            if (!UIUpdatingInProgress & connected)
            {
                // Formats the version as Major.Minor.Build, so version 3.1.42 shows as "3.1.42"
                // and any Revision part is left out; it shows "N/A" when IsAmnValid is false.
                var valvovoVersion = deviceInfo.IsAmnValid
                        ? string.Format("{0}.{1}.{2}", deviceInfo.AmnVersion.Major, deviceInfo.AmnVersion.Minor, deviceInfo.AmnVersion.Build)
                        : "N/A";

                var serialNumber = deviceInfo.SerialNumber ?? "N/A";

                // RX and TX map to branded strings; any other SIDE value shows "N/A".
                var unitSide = deviceInfo.BoardSide == SIDE.RX ? BrandingResourceResolver.GetString("RX")
                        : deviceInfo.BoardSide == SIDE.TX ? BrandingResourceResolver.GetString("TX")
                                                            : "N/A";

                ModuleLabel.Text = unitSide;
                FWTextLabel.Text = "Firmware Version:";
                // The full layout uses the long caption and puts FWLabel at (265,100). The
                // InitLabelPosition(FWLabel) call at the end of this branch then lets a themed
                // position override it.
                InfoPanelFixed.Move(FWLabel, 265, 100);
                FWLabel.Text = valvovoVersion;
                string sn = serialNumber;
                // Any character that is not a letter or digit, such as a dash or a space, replaces
                // the whole serial with "N/A". An empty serial passes, because All is true for an
                // empty sequence.
                if (!sn.All(char.IsLetterOrDigit))
                    sn = "N/A";
                // Drops the first nine characters, so a 12-character serial keeps only its last 3.
                // Serials of nine or fewer characters, including "N/A", are shown as they are.
                if (sn.Length > 9)
                    sn = sn.Substring(9);
                // After the drop, anything over 17 characters is cut to 17 plus "...". For
                // example, a 30-character serial is 21 characters after the drop and then shows as
                // 17 characters and the ellipsis.
                if (sn.Length > 17)
                {
                    sn = sn.Substring(0, 17);
                    sn = sn + "...";
                }
                // The second argument uses the raw SerialNumber rather than sn, so it keeps the
                // full value even when the displayed text became "N/A" or was shortened.
                SNWidget.SetText(sn, "SN:" + deviceInfo.SerialNumber);
                ProductLabel.Text = string.IsNullOrEmpty(deviceInfo.ProductID) ? "N/A" : deviceInfo.ProductID;

                InitLabelPosition(FWLabel);
            }
            else
            {
                // Here the themed position is applied before the hard-coded Move, so in this
                // branch FWLabel ends at (220,85) with the shorter caption.
                InitLabelPosition(FWLabel);
                FWTextLabel.Text = "FW Version:";
                InfoPanelFixed.Move(FWLabel, 220, 85);
                ModuleLabel.Text = ProductLabel.Text = FWLabel.Text = "Getting data...";
                SNWidget.SetText("Getting data...", string.Empty);
            }

            // GetImageResourceId returns its argument unchanged when no branding Image entry
            // matches, and LoadFromResource then receives that bare name.
            var backImageResourceId = BrandingResourceResolver.GetImageResourceId(
                connected ? "back_usb_on" : "back_no_usb"
                );

            InfoPanelBackground.Pixbuf = Gdk.Pixbuf.LoadFromResource(backImageResourceId);

            // The captions, value labels and serial widget show only when connected; the two
            // no-connection labels take the opposite state.
            ConnectedDeviceLabel.Visible =
                ModuleTextLabel.Visible =
                    FWTextLabel.Visible =
                        SNTextLabel.Visible =
                            ProductTextLabel.Visible =
                                ModuleLabel.Visible =
                                    FWLabel.Visible =
                                        ProductLabel.Visible =
                                            SNWidget.Visible = connected;

            NoConnectionLabel1.Visible =
                NoConnectionLabel2.Visible = !connected;

            // required for Gtk.Label visual issue with transparency on Windows
            InitLabelPosition(ModuleTextLabel);
            InitLabelPosition(ModuleLabel);
            InitLabelPosition(FWTextLabel);
            InitLabelPosition(ProductTextLabel);
            InitLabelPosition(ProductLabel);
            InitLabelPosition(ConnectedDeviceLabel);
        }

        /// <summary>
        /// Applies themed coordinates to a label; the label must already be a child of
        /// InfoPanelFixed.
        /// </summary>
        private void InitLabelPosition(Gtk.Label label)
        {
            InitWidgetPosition(InfoPanelFixed, label);
        }

        /// <summary>
        /// For each of X and Y, reads the theme property "&lt;child name&gt;_X" or "&lt;child
        /// name&gt;_Y" and applies it only if it parses as an int. A missing entry (an empty
        /// string) or non-numeric text leaves the current coordinate. For example, a theme item
        /// ModuleLabel_X of 210 moves ModuleLabel to x 210 and keeps its Y of 45.
        /// </summary>
        private void InitWidgetPosition(Gtk.Container container, Gtk.Widget widget)
        {
            // The indexer returns the widget's packing data in container, and the cast assumes
            // container is a Gtk.Fixed that directly holds widget.
            var fixedChild = ((Gtk.Fixed.FixedChild)(container[widget]));
            Action<string, Action<int>> initValueCallback = (positionParam, setter) =>
            {
                if (int.TryParse(
                    BrandingResourceResolver.GetThemeProperty(
                        $"{fixedChild.Child.Name}_{positionParam}"),
                        out var xPosition))
                {
                    setter(xPosition);
                }
            };
            // ReSharper disable RedundantNameQualifier
            // ReSharper disable ImplicitlyCapturedClosure
            initValueCallback("X", value => fixedChild.X = value);
            initValueCallback("Y", value => fixedChild.Y = value);
            // ReSharper restore ImplicitlyCapturedClosure
            // ReSharper restore RedundantNameQualifier
        }

        /// <summary>
        /// Creates the widget tree: each label is added to InfoPanelFixed and positioned at once
        /// through its FixedChild, while the background image is added first with no coordinates
        /// set. Initialize or InitializeUI later replaces the default texts of the value labels,
        /// NoConnectionLabel2 and FWTextLabel.
        /// </summary>
        protected virtual void Build()
        {
            Stetic.Gui.Initialize(this);
            Stetic.BinContainer.Attach(this);
            Name = "Connex.InfoPanelControl";

            InfoPanelFixed = new Gtk.Fixed();
            InfoPanelFixed.Name = "InfoPanelFixed";
            // With HasWindow false, the Fixed draws into its parent's window instead of creating a
            // window of its own.
            InfoPanelFixed.HasWindow = false;

            InfoPanelBackground = new Gtk.Image();
            InfoPanelBackground.Name = "InfoPanelBackground";
            InfoPanelBackground.Xalign = 0f;
            // This is only the starting image; Initialize replaces it with the branded connected
            // or disconnected background.
            InfoPanelBackground.Pixbuf = Gdk.Pixbuf.LoadFromResource("Connex.Branding.images.FirmwareUpgrade.back_usb_on.png");
            InfoPanelFixed.Add(InfoPanelBackground);

            ConnectedDeviceLabel = new Gtk.Label();
            ConnectedDeviceLabel.Name = "ConnectedDeviceLabel";
            ConnectedDeviceLabel.LabelProp = "Connected Device";
            ConnectedDeviceLabel.UseMarkup = true;
            InfoPanelFixed.Add(ConnectedDeviceLabel);
            var connectedDeviceChild = (Gtk.Fixed.FixedChild)InfoPanelFixed[ConnectedDeviceLabel];
            connectedDeviceChild.X = 155;
            connectedDeviceChild.Y = 8;

            ModuleTextLabel = new Gtk.Label();
            ModuleTextLabel.Name = "ModuleTextLabel";
            ModuleTextLabel.LabelProp = "Module:";
            InfoPanelFixed.Add(ModuleTextLabel);
            var moduleTextChild = (Gtk.Fixed.FixedChild)InfoPanelFixed[ModuleTextLabel];
            moduleTextChild.X = 155;
            moduleTextChild.Y = 45;

            FWTextLabel = new Gtk.Label();
            FWTextLabel.Name = "FWTextLabel";
            FWTextLabel.LabelProp = "Firmware Version:";
            InfoPanelFixed.Add(FWTextLabel);
            var fwTextChild = (Gtk.Fixed.FixedChild)InfoPanelFixed[FWTextLabel];
            fwTextChild.X = 155;
            fwTextChild.Y = 100;

            ModuleLabel = new Gtk.Label();
            ModuleLabel.Name = "ModuleLabel";
            InfoPanelFixed.Add(ModuleLabel);
            var moduleChild = (Gtk.Fixed.FixedChild)InfoPanelFixed[ModuleLabel];
            moduleChild.X = 205;
            moduleChild.Y = 45;

            FWLabel = new Gtk.Label();
            FWLabel.Name = "FWLabel";
            InfoPanelFixed.Add(FWLabel);
            var fwChild = (Gtk.Fixed.FixedChild)InfoPanelFixed[FWLabel];
            fwChild.X = 280;
            fwChild.Y = 100;

            ProductLabel = new Gtk.Label();
            ProductLabel.Name = "ProductLabel";
            InfoPanelFixed.Add(ProductLabel);
            var productChild = (Gtk.Fixed.FixedChild)InfoPanelFixed[ProductLabel];
            productChild.X = 376;
            productChild.Y = 100;

            NoConnectionLabel2 = new Gtk.Label();
            NoConnectionLabel2.Name = "NoConnectionLabel2";
            NoConnectionLabel2.LabelProp = "Please connect the Air/Ground unit with a USB cable. ";
            InfoPanelFixed.Add(NoConnectionLabel2);
            var noConnection2Child = (Gtk.Fixed.FixedChild)InfoPanelFixed[NoConnectionLabel2];
            noConnection2Child.X = 150;
            noConnection2Child.Y = 75;

            ProductTextLabel = new Gtk.Label();
            ProductTextLabel.Name = "ProductTextLabel";
            ProductTextLabel.LabelProp = "Product:";
            InfoPanelFixed.Add(ProductTextLabel);
            var productTextChild = (Gtk.Fixed.FixedChild)InfoPanelFixed[ProductTextLabel];
            productTextChild.X = 322;
            productTextChild.Y = 100;

            NoConnectionLabel1 = new Gtk.Label();
            NoConnectionLabel1.Name = "NoConnectionLabel1";
            NoConnectionLabel1.LabelProp = "No USB connection.";
            InfoPanelFixed.Add(NoConnectionLabel1);
            var noConnection1Child = (Gtk.Fixed.FixedChild)InfoPanelFixed[NoConnectionLabel1];
            noConnection1Child.X = 235;
            noConnection1Child.Y = 50;

            SNTextLabel = new Gtk.Label();
            SNTextLabel.Name = "SNTextLabel";
            SNTextLabel.LabelProp = "SN:";
            InfoPanelFixed.Add(SNTextLabel);
            var snTextChild = (Gtk.Fixed.FixedChild)InfoPanelFixed[SNTextLabel];
            snTextChild.X = 322;
            snTextChild.Y = 45;

            SNWidget = new SnTooltipWidget();
            // Enables button-press events on the serial widget; none of the labels here is given
            // an event mask.
            SNWidget.Events = Gdk.EventMask.ButtonPressMask;
            SNWidget.Name = "SNWidget";
            InfoPanelFixed.Add(SNWidget);
            var snChild = (Gtk.Fixed.FixedChild)InfoPanelFixed[SNWidget];
            snChild.X = 345;
            snChild.Y = 45;

            Add(InfoPanelFixed);
            // ShowAll makes every child visible. The connected-only captions and values are then
            // hidden again and the whole control is hidden, so it stays hidden until a caller
            // shows it. SNWidget and both no-connection labels remain shown within the tree until
            // Initialize sets visibility from the connection state.
            if (Child != null)
            {
                Child.ShowAll();
            }

            ConnectedDeviceLabel.Hide();
            ModuleTextLabel.Hide();
            FWTextLabel.Hide();
            ModuleLabel.Hide();
            FWLabel.Hide();
            ProductLabel.Hide();
            ProductTextLabel.Hide();
            SNTextLabel.Hide();
            Hide();
        }
    }
}
