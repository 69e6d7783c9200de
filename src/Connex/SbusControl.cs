/*
 * Builds the fail-safe settings panel: a timeout combobox, an S.BUS rate combobox, an Update
 * button, and a scrolling table of 16 ChannelSettingsItem rows. Initialize loads a DeviceInfo into
 * the controls, keeps it as DeviceInfo and keeps a clone as NewDeviceInfo. Every later edit in a
 * combobox or row runs ConfigurationDataChanged, which rebuilds NewDeviceInfo from the controls
 * and enables Update only when it differs from DeviceInfo. Per-channel Hold/Set flags travel as a
 * bitmask in FailSafeChannelUpdate, and Set values travel as one signed byte per channel in
 * FailSafeChannelData. Both are packed and unpacked in the same reverse row order.
 */
using Gtk;
using Gdk;
using System;
using System.Linq;
using Shared;
using Connex;

namespace Connex
{
    [System.ComponentModel.ToolboxItem(true)]
    public class SbusControl : Gtk.Bin
    {
        private const int NUMBER_OF_CHANNELS = 16;
        /// <summary>
        /// Holds the edited copy that ConfigurationDataChanged rewrites; DeviceInfo is the
        /// unchanged baseline it is compared with.
        /// </summary>
        public DeviceInfo NewDeviceInfo;
        public DeviceInfo DeviceInfo;

        /// <summary>
        /// Set while code changes controls itself, so their Changed events do not count as user
        /// edits in ConfigurationDataChanged.
        /// </summary>
        private bool _ignoreSettingSelectedIndex = false;

        private Gtk.Fixed FailSafeParametersFixed;
        private Gtk.Image FailSafeParametersBackgroundImage;
        private Gtk.Label FailSafeParametersHeaderLabel;
        private Gtk.ComboBox TimeoutCombobox;
        private Gtk.EventBox UpdateFailSafeParametersEventbox;
        private Gtk.Image UpdateFailSafeParametersImage;
        private Gtk.Label UpdateLabel;
        private Gtk.Image image2;
        private Gtk.Label ChannelTableHeaderLabel;
        private Gtk.Label ChannelSettingsHeaderLabel;
        private Gtk.ScrolledWindow GtkScrolledWindow;
        private Gtk.Table ChannelSettingsTable;
        private TooltipWidget TimeoutTooltip;
        private TooltipWidget ChannelSettingsTooltip;
        private Gtk.ComboBox SBusRateCombobox;
        private TooltipWidget SbusRateTooltip;

        public SbusControl()
        {
            this.Build();

            // Rows get headers 1..16 and are attached to table rows 0..15; the table grows as rows
            // are attached.
            for (uint i = 0; i < NUMBER_OF_CHANNELS; i++)
            {
                var item = new ChannelSettingsItem(i + 1);
                
                item.ChRadioChanged += ConfigurationDataChanged;
                item.DataChanged += ConfigurationDataChanged;
                ChannelSettingsTable.Attach(item, 0, 1, i, i + 1);
            }

            TimeoutTooltip.SetText("Set SBUS fail safe timeout");
            SbusRateTooltip.SetText("Manually setting the out coming Gimbal SBUS Bit-Rate");
            ChannelSettingsTooltip.SetText(
                "Select for each channel if Hold (keep last value) or Set (custom value) \nCustom value should be -100 to 100");
        }

        public void InitializeUI()
        {
            UpdateLabel.ModifyFg(StateType.Normal, new Gdk.Color(255, 255, 255));
            // Build places the label at y 158; this shifts it by one pixel per platform.
            FailSafeParametersFixed.Move(UpdateLabel, 199, Utils.IsItWindows() ? 157 : 159);
            UpdateLabel.ModifyFont(FontCreator.GetBoldFont());
            FailSafeParametersHeaderLabel.ModifyFont(FontCreator.GetHeaderFont(10));
            ChannelSettingsHeaderLabel.ModifyFont(FontCreator.GetHeaderFont(10));
            ChannelTableHeaderLabel.ModifyFont(FontCreator.GetHeaderFont(9));
        }

        public event EventHandler UpdateClick;

        protected void OnUpdateFailSafeParametersEventboxEnterNotifyEvent(object o, Gtk.EnterNotifyEventArgs args)
        {
            UpdateFailSafeParametersImage.Pixbuf = Pixbuf.LoadFromResource(BrandingResourceResolver.GetImageResourceId("update_button_blue"));
        }

        protected void OnUpdateFailSafeParametersEventboxLeaveNotifyEvent(object o, Gtk.LeaveNotifyEventArgs args)
        {
            UpdateFailSafeParametersImage.Pixbuf = Pixbuf.LoadFromResource(BrandingResourceResolver.GetImageResourceId("update_button_green"));
        }

        public void SetTable(DeviceInfo device)
        {
            // Only the first two bytes are read as a little-or-host-endian Int16, which is enough
            // for 16 channel bits.
            int bits = BitConverter.ToInt16(device.FailSafeChannelUpdate, 0);
            int count = ChannelSettingsTable.Children.Length;

            // Rows are walked from the last child to the first, so the last child takes bit 0 and
            // data index 0. ConfigurationDataChanged packs in the same order, and the two must
            // stay matched. For example, bits 0x0001 puts only the last child on Hold, and every
            // other child on Set.
            for (int i = count - 1; i >= 0; --i)
            {
                ((ChannelSettingsItem)ChannelSettingsTable.Children[i]).ChRadioButton.Active = ((bits & 0x01) == 0x01);
                ((ChannelSettingsItem)ChannelSettingsTable.Children[i]).SetRadioButton.Active = !((bits & 0x01) == 0x01);

                // Only Set channels get a value. Hold channels keep the empty text and disabled
                // entry left by ResetTable.
                if (((ChannelSettingsItem)ChannelSettingsTable.Children[i]).SetRadioButton.Active)
                {
                    ((ChannelSettingsItem)ChannelSettingsTable.Children[i]).DataEntry.Text = ByteToInt(device.FailSafeChannelData[count - 1 - i]).ToString();
                    ((ChannelSettingsItem)ChannelSettingsTable.Children[i]).DataEntry.Sensitive = true;
                }

                bits = bits >> 1;
            }
        }

        /// <summary>
        /// Reads the byte as a two's-complement signed value: 0x9C becomes 0x1C (28) - 128 = -100,
        /// while 0x64 stays 100.
        /// </summary>
        private int ByteToInt(byte b)
        {
            if ((b & 0x80) > 0)
            {
                b &= 0x7F;
                return b - 128;
            }
            return b;
        }

        private void Reset()
        {
            // With DeviceInfo null, ConfigurationDataChanged returns early, so row events during
            // the reset and the following SetTable are ignored.
            DeviceInfo = NewDeviceInfo = null;
            _ignoreSettingSelectedIndex = true;
            TimeoutCombobox.Active = SBusRateCombobox.Active = 0;
            ResetTable();
            _ignoreSettingSelectedIndex = false;
        }

        private void ResetTable()
        {
            foreach (ChannelSettingsItem child in ChannelSettingsTable)
            {
                child.ChRadioButton.Active = true;
                // Setting Set inactive after making Hold active keeps the pair consistent. The
                // entry is then forced insensitive and emptied, whatever the toggle handlers left.
                child.SetRadioButton.Active = child.DataEntry.Sensitive = false;
                child.DataEntry.Text = string.Empty;
            }
        }

        public void EnableComboboxes(bool isEnabled)
        {
            TimeoutCombobox.Sensitive = SBusRateCombobox.Sensitive = isEnabled;
        }

        public void Initialize(DeviceInfo device)
        {
            // A null device or one without fail-safe support just hides the panel; the branding
            // images below are reloaded either way.
            if (device != null && device.HasFailSafe)
            {
                Reset();
                SetComboboxes(device);
                SetTable(device);
                // DeviceInfo is assigned only after the controls are filled, so none of the row
                // events raised while filling them is treated as an edit.
                DeviceInfo = device;
                NewDeviceInfo = device.Clone();
                // The clone equals the baseline right after loading, so Update starts disabled.
                UpdateFailSafeParametersEventbox.Sensitive = UpdateLabel.Sensitive = false;

                Visible = true;

                SetValues(device);
            }
            else
            {
                Visible = false;
            }

            FailSafeParametersBackgroundImage.Pixbuf = Pixbuf.LoadFromResource(BrandingResourceResolver.GetImageResourceId("back_link_parameters"));
            UpdateFailSafeParametersImage.Pixbuf = Pixbuf.LoadFromResource(BrandingResourceResolver.GetImageResourceId("update_button_green"));
            image2.Pixbuf = Pixbuf.LoadFromResource(BrandingResourceResolver.GetImageResourceId("back_channel_settings"));

        }

        protected void OnUpdateFailSafeParametersEventboxButtonPressEvent(object o, Gtk.ButtonPressEventArgs args)
        {
            // With no subscriber nothing happens. Otherwise NewDeviceInfo is rebuilt from the
            // current controls before subscribers see the click.
            if (UpdateClick != null)
            {
                ConfigurationDataChanged();
                UpdateClick(this, args);
            }
        }

        private void SetValues(DeviceInfo device)
        {
            // Only the TX side gets this second pass; other sides keep what SetComboboxes chose.
            if (device.BoardSide == SIDE.TX)
            {
                _ignoreSettingSelectedIndex = true;
                // FailSafeTimeout 1..3 maps to combobox index 0..2, matching the three "Timeout"
                // entries.
                TimeoutCombobox.Active = device.FailSafeTimeout - 1;
                int sbus;
                // Reads the DeviceInfo field, which Initialize has already set to the same device.
                // A rate other than 6300 or 15000 hides the rate combobox; the index itself is not
                // applied here.
                switch (DeviceInfo.SBUSRate)
                {
                    case 6300:
                        sbus = 0;
                        break;
                    case 15000:
                        sbus = 1;
                        break;
                    default:
                        sbus = -1;
                        break;
                }

                SBusRateCombobox.Visible = sbus != -1;
                _ignoreSettingSelectedIndex = false;

            }
        }

        private void SetComboboxes(DeviceInfo device)
        {
            _ignoreSettingSelectedIndex = true;
            TimeoutCombobox.Active = device.FailSafeTimeout - 1;
            // Any rate other than 6300 selects the second entry, 15ms.
            SBusRateCombobox.Active = device.SBUSRate == 6300 ? 0 : 1;
            _ignoreSettingSelectedIndex = false;
        }

        private void ConfigurationDataChanged()
        {
            // Skips programmatic changes, and any change before Initialize has stored a baseline.
            if (_ignoreSettingSelectedIndex || DeviceInfo == null)
                return;

            if (DeviceInfo != null)
            {
                bool changed = false;
                // Reverses the mapping of SetComboboxes: combobox index 0..2 becomes timeout 1..3.
                NewDeviceInfo.FailSafeTimeout = TimeoutCombobox.Active + 1;
                changed |= !(NewDeviceInfo.FailSafeTimeout == DeviceInfo.FailSafeTimeout);

                // Index 0 stands for 6300 and any other index for 15000, the two rate entries of
                // the combobox.
                NewDeviceInfo.SBUSRate = SBusRateCombobox.Active == 0 ? 6300 : 15000;
                changed |= !(NewDeviceInfo.SBUSRate == DeviceInfo.SBUSRate);

                // Starts with 0xFF in the third byte; channel flags fill the low 16 bits. Hold
                // rows set their bit, so with only the last child on Hold, bits is 0x00FF0001 and
                // the bytes are 01 00 FF.
                int bits = 0x00FF0000;
                int pos = 0;
                for (int ch = ChannelSettingsTable.Children.Length - 1; ch >= 0; --ch)
                {
                    var a = ((ChannelSettingsItem)ChannelSettingsTable.Children[ch]).ChRadioButton.Active ? 1 : 0;
                    a = a << pos;
                    bits |= a;
                    var data = 0;
                    // Hold rows have empty text, which fails to parse and is stored as 0, so every
                    // channel gets a data byte.
                    if (!int.TryParse((ChannelSettingsTable.Children[ch] as ChannelSettingsItem)?.DataEntry.Text, out data))
                    {
                        data = 0;
                    }

                    if (data > 100)
                    {
                        data = 100;
                    }
                    else if (data < -100)
                    {
                        data = -100;
                    }

                    // On a little-endian machine, element 0 is the low byte, which is the value's
                    // two's-complement byte: -100 gives 0x9C, which ByteToInt turns back into
                    // -100.
                    NewDeviceInfo.FailSafeChannelData[pos] = BitConverter.GetBytes(data)[0];
                    pos++;
                }

                // Only the first three bytes of the little-endian int are kept, so the layout
                // depends on byte order.
                var bites = BitConverter.GetBytes(bits);

                NewDeviceInfo.FailSafeChannelUpdate = new byte[3];
                NewDeviceInfo.FailSafeChannelUpdate[0] = bites[0];
                NewDeviceInfo.FailSafeChannelUpdate[1] = bites[1];
                NewDeviceInfo.FailSafeChannelUpdate[2] = bites[2];
                // The rebuilt data is compared with the baseline, so an edit that is undone
                // disables Update again.
                changed |= !NewDeviceInfo.FailSafeChannelUpdate.SequenceEqual(DeviceInfo.FailSafeChannelUpdate);
                changed |= !NewDeviceInfo.FailSafeChannelData.SequenceEqual(DeviceInfo.FailSafeChannelData);
                // The button and its label are enabled or disabled together.
                UpdateFailSafeParametersEventbox.Sensitive = UpdateLabel.Sensitive = changed;
            }
        }

        protected void OnTimeoutComboboxChanged(object sender, System.EventArgs e)
        {
            ConfigurationDataChanged();
        }

        protected void OnSBusRateComboboxChanged(object sender, System.EventArgs e)
        {
            ConfigurationDataChanged();
        }

        public void ClosePopups()
        {
            // Closes any open dropdown list of either combobox.
            TimeoutCombobox.Popdown();
            SBusRateCombobox.Popdown();
        }

        /// <summary>
        /// Lays out every child of the panel at fixed pixel positions. The left side holds the
        /// header, the two comboboxes with their tooltips and the Update button; the right side
        /// holds the channel header labels and the scrolling channel table.
        /// </summary>
        protected virtual void Build()
        {
            Stetic.Gui.Initialize(this);
            Stetic.BinContainer.Attach(this);
            Name = "Connex.SbusControl";

            FailSafeParametersFixed = new Gtk.Fixed();
            FailSafeParametersFixed.Name = "FailSafeParametersFixed";
            FailSafeParametersFixed.HasWindow = false;

            FailSafeParametersBackgroundImage = new Gtk.Image();
            FailSafeParametersBackgroundImage.Name = "FailSafeParametersBackgroundImage";
            FailSafeParametersBackgroundImage.Pixbuf = Pixbuf.LoadFromResource("Connex.Branding.images.LinkParameters.back_link_parameters.png");
            FailSafeParametersFixed.Add(FailSafeParametersBackgroundImage);

            FailSafeParametersHeaderLabel = new Gtk.Label();
            FailSafeParametersHeaderLabel.Name = "FailSafeParametersHeaderLabel";
            FailSafeParametersHeaderLabel.LabelProp = "Fail Safe Parameters";
            FailSafeParametersFixed.Add(FailSafeParametersHeaderLabel);
            var headerChild = (Gtk.Fixed.FixedChild)FailSafeParametersFixed[FailSafeParametersHeaderLabel];
            headerChild.X = 25;
            headerChild.Y = 12;

            TimeoutCombobox = Gtk.ComboBox.NewText();
            TimeoutCombobox.AppendText("Timeout: 1 sec");
            TimeoutCombobox.AppendText("Timeout: 2 sec");
            TimeoutCombobox.AppendText("Timeout: 3 sec");
            TimeoutCombobox.WidthRequest = 200;
            TimeoutCombobox.HeightRequest = 25;
            TimeoutCombobox.Name = "TimeoutCombobox";
            TimeoutCombobox.HasFrame = false;
            FailSafeParametersFixed.Add(TimeoutCombobox);
            var timeoutChild = (Gtk.Fixed.FixedChild)FailSafeParametersFixed[TimeoutCombobox];
            timeoutChild.X = 20;
            timeoutChild.Y = 50;

            UpdateFailSafeParametersEventbox = new Gtk.EventBox();
            UpdateFailSafeParametersEventbox.WidthRequest = 110;
            UpdateFailSafeParametersEventbox.HeightRequest = 30;
            UpdateFailSafeParametersEventbox.Name = "UpdateFailSafeParametersEventbox";
            UpdateFailSafeParametersEventbox.VisibleWindow = false;

            UpdateFailSafeParametersImage = new Gtk.Image();
            UpdateFailSafeParametersImage.Name = "UpdateFailSafeParametersImage";
            UpdateFailSafeParametersImage.Pixbuf = Pixbuf.LoadFromResource("Connex.Branding.images.LinkParameters.update_button_green.png");
            UpdateFailSafeParametersEventbox.Add(UpdateFailSafeParametersImage);
            FailSafeParametersFixed.Add(UpdateFailSafeParametersEventbox);
            var updateBoxChild = (Gtk.Fixed.FixedChild)FailSafeParametersFixed[UpdateFailSafeParametersEventbox];
            updateBoxChild.X = 165;
            updateBoxChild.Y = 150;

            UpdateLabel = new Gtk.Label();
            UpdateLabel.Name = "UpdateLabel";
            UpdateLabel.LabelProp = "Update";
            FailSafeParametersFixed.Add(UpdateLabel);
            var updateLabelChild = (Gtk.Fixed.FixedChild)FailSafeParametersFixed[UpdateLabel];
            updateLabelChild.X = 199;
            updateLabelChild.Y = 158;

            image2 = new Gtk.Image();
            image2.Name = "image2";
            image2.Pixbuf = Pixbuf.LoadFromResource("Connex.Branding.images.FailSafe.back_channel_settings.png");
            FailSafeParametersFixed.Add(image2);
            ((Gtk.Fixed.FixedChild)FailSafeParametersFixed[image2]).X = 295;

            ChannelTableHeaderLabel = new Gtk.Label();
            ChannelTableHeaderLabel.Name = "ChannelTableHeaderLabel";
            ChannelTableHeaderLabel.LabelProp = "Ch    Hold    Set        Data";
            FailSafeParametersFixed.Add(ChannelTableHeaderLabel);
            var tableHeaderChild = (Gtk.Fixed.FixedChild)FailSafeParametersFixed[ChannelTableHeaderLabel];
            tableHeaderChild.X = 315;
            tableHeaderChild.Y = 41;

            ChannelSettingsHeaderLabel = new Gtk.Label();
            ChannelSettingsHeaderLabel.Name = "ChannelSettingsHeaderLabel";
            ChannelSettingsHeaderLabel.LabelProp = "Channel Settings";
            FailSafeParametersFixed.Add(ChannelSettingsHeaderLabel);
            var settingsHeaderChild = (Gtk.Fixed.FixedChild)FailSafeParametersFixed[ChannelSettingsHeaderLabel];
            settingsHeaderChild.X = 315;
            settingsHeaderChild.Y = 12;

            GtkScrolledWindow = new Gtk.ScrolledWindow();
            GtkScrolledWindow.WidthRequest = 225;
            GtkScrolledWindow.HeightRequest = 120;
            GtkScrolledWindow.Name = "GtkScrolledWindow";
            // The vertical scrollbar is always shown, because the 16 rows do not fit the 120-pixel
            // height.
            GtkScrolledWindow.VscrollbarPolicy = Gtk.PolicyType.Always;
            GtkScrolledWindow.HscrollbarPolicy = Gtk.PolicyType.Never;

            var viewport = new Gtk.Viewport();
            viewport.ShadowType = Gtk.ShadowType.None;

            // Starts as a 1x1 table; the constructor's Attach calls extend it to 16 rows.
            ChannelSettingsTable = new Gtk.Table(1, 1, false);
            ChannelSettingsTable.Name = "ChannelSettingsTable";
            viewport.Add(ChannelSettingsTable);
            GtkScrolledWindow.Add(viewport);
            FailSafeParametersFixed.Add(GtkScrolledWindow);
            var scrolledChild = (Gtk.Fixed.FixedChild)FailSafeParametersFixed[GtkScrolledWindow];
            scrolledChild.X = 300;
            scrolledChild.Y = 60;

            TimeoutTooltip = new TooltipWidget();
            TimeoutTooltip.Events = Gdk.EventMask.ButtonPressMask;
            TimeoutTooltip.Name = "TimeoutTooltip";
            FailSafeParametersFixed.Add(TimeoutTooltip);
            var timeoutTooltipChild = (Gtk.Fixed.FixedChild)FailSafeParametersFixed[TimeoutTooltip];
            timeoutTooltipChild.X = 230;
            timeoutTooltipChild.Y = 53;

            ChannelSettingsTooltip = new TooltipWidget();
            ChannelSettingsTooltip.Events = Gdk.EventMask.ButtonPressMask;
            ChannelSettingsTooltip.Name = "ChannelSettingsTooltip";
            FailSafeParametersFixed.Add(ChannelSettingsTooltip);
            var channelTooltipChild = (Gtk.Fixed.FixedChild)FailSafeParametersFixed[ChannelSettingsTooltip];
            channelTooltipChild.X = 432;
            channelTooltipChild.Y = 13;

            SBusRateCombobox = Gtk.ComboBox.NewText();
            SBusRateCombobox.AppendText("S.BUS Rate:  6.3ms");
            SBusRateCombobox.AppendText("S.BUS Rate:  15ms");
            SBusRateCombobox.WidthRequest = 200;
            SBusRateCombobox.HeightRequest = 25;
            SBusRateCombobox.Name = "SBusRateCombobox";
            FailSafeParametersFixed.Add(SBusRateCombobox);
            var sbusRateChild = (Gtk.Fixed.FixedChild)FailSafeParametersFixed[SBusRateCombobox];
            sbusRateChild.X = 20;
            sbusRateChild.Y = 80;

            SbusRateTooltip = new TooltipWidget();
            SbusRateTooltip.Events = Gdk.EventMask.ButtonPressMask;
            SbusRateTooltip.Name = "SbusRateTooltip";
            FailSafeParametersFixed.Add(SbusRateTooltip);
            var sbusTooltipChild = (Gtk.Fixed.FixedChild)FailSafeParametersFixed[SbusRateTooltip];
            sbusTooltipChild.X = 230;
            sbusTooltipChild.Y = 83;

            Add(FailSafeParametersFixed);
            if (Child != null)
            {
                Child.ShowAll();
            }

            // After ShowAll, the Update button, its label and the whole panel are hidden again.
            // Initialize sets Visible when a fail-safe device is loaded.
            UpdateFailSafeParametersEventbox.Hide();
            UpdateLabel.Hide();
            Hide();

            // Handlers are attached after all initial property values are set, so building the
            // panel raises no change notifications.
            TimeoutCombobox.Changed += OnTimeoutComboboxChanged;
            UpdateFailSafeParametersEventbox.ButtonPressEvent += OnUpdateFailSafeParametersEventboxButtonPressEvent;
            UpdateFailSafeParametersEventbox.EnterNotifyEvent += OnUpdateFailSafeParametersEventboxEnterNotifyEvent;
            UpdateFailSafeParametersEventbox.LeaveNotifyEvent += OnUpdateFailSafeParametersEventboxLeaveNotifyEvent;
            SBusRateCombobox.Changed += OnSBusRateComboboxChanged;
        }
    }
}
