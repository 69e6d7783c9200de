/*
 * Builds the link parameters panel as one Gtk.Fixed that places every child at absolute pixel
 * coordinates. The children are a background image, a header label, three text combo boxes and two
 * image "buttons", each with its own label, plus three tooltip widgets. Build must run before any
 * field is touched, because it is the only place the widgets are created. The whole tree is shown
 * and then a few widgets are hidden again. Handlers are wired only at the very end, so the setup
 * itself runs none of them.
 */
namespace Connex
{
    public partial class LinkParametersControl
    {
        /// <summary>
        /// Sole child of the Bin; DeviceConnected toggles its visibility, separately from the Bin's
        /// own Visible, which Initialize sets.
        /// </summary>
        private global::Gtk.Fixed LinkParametersFixed;

        /// <summary>
        /// First painted and never positioned, so it sits at the Fixed origin behind every other
        /// child.
        /// </summary>
        private global::Gtk.Image LinkParametersBackgroundImage;

        private global::Gtk.Label LinkParametersHeaderLabel;

        private global::Gtk.ComboBox FrequencyCombobox;

        private global::Gtk.ComboBox LinkModeCombobox;

        private global::Gtk.ComboBox BandwidthCombobox;

        /// <summary>
        /// Event box used as a clickable button. With VisibleWindow false it draws no background of
        /// its own, so only its image shows, while it still receives the press and hover events
        /// wired at the end of Build.
        /// </summary>
        private global::Gtk.EventBox RestoreDefaultsButton;

        private global::Gtk.Image RestoreDefaultsImage;

        private global::Gtk.Label RestoreDefaultsLabel;

        private global::Gtk.EventBox UpgradeParametersButton;

        private global::Gtk.Image UpgradeParametersImage;

        private global::Gtk.Label UpgradeParametersLabel;

        /// <summary>
        /// These three tooltip widgets get their text in the constructor. Each is placed at X 230,
        /// three pixels below the combo box it describes.
        /// </summary>
        private global::Connex.TooltipWidget BandwidthTooltip;

        private global::Connex.TooltipWidget FrequencyTooltip;

        private global::Connex.TooltipWidget LinkmodeTooltip;

        protected virtual void Build()
        {
            // Runs the Stetic designer runtime setup on this Bin before any child is created or
            // added.
            global::Stetic.Gui.Initialize(this);
            global::Stetic.BinContainer.Attach(this);
            this.Name = "Connex.LinkParametersControl";

            this.LinkParametersFixed = new global::Gtk.Fixed();
            this.LinkParametersFixed.Name = "LinkParametersFixed";
            this.LinkParametersFixed.HasWindow = false;

            this.LinkParametersBackgroundImage = new global::Gtk.Image();
            this.LinkParametersBackgroundImage.Name = "LinkParametersBackgroundImage";
            // Initialize reloads this pixbuf through the branding resolver, so this embedded image
            // only shows until then.
            this.LinkParametersBackgroundImage.Pixbuf = global::Gdk.Pixbuf.LoadFromResource("Connex.Branding.images.LinkParameters.back_link_parameters.png");
            this.LinkParametersFixed.Add(this.LinkParametersBackgroundImage);

            this.LinkParametersHeaderLabel = new global::Gtk.Label();
            this.LinkParametersHeaderLabel.Name = "LinkParametersHeaderLabel";
            this.LinkParametersHeaderLabel.LabelProp = "Link Parameters";
            this.LinkParametersFixed.Add(this.LinkParametersHeaderLabel);
            // Indexing the Fixed with a child returns its FixedChild record, whose X and Y set the
            // position relative to the Fixed. The same pattern positions every child below.
            global::Gtk.Fixed.FixedChild headerLabelChild = ((global::Gtk.Fixed.FixedChild)(this.LinkParametersFixed[this.LinkParametersHeaderLabel]));
            headerLabelChild.X = 25;
            headerLabelChild.Y = 12;

            // NewText creates a combo box backed by a text ListStore, which is what lets
            // AppendText work and lets the other part clear the items by casting Model to
            // ListStore.
            this.FrequencyCombobox = global::Gtk.ComboBox.NewText();
            this.FrequencyCombobox.WidthRequest = 200;
            this.FrequencyCombobox.HeightRequest = 25;
            this.FrequencyCombobox.Name = "FrequencyCombobox";
            this.LinkParametersFixed.Add(this.FrequencyCombobox);
            global::Gtk.Fixed.FixedChild frequencyComboboxChild = ((global::Gtk.Fixed.FixedChild)(this.LinkParametersFixed[this.FrequencyCombobox]));
            frequencyComboboxChild.X = 20;
            frequencyComboboxChild.Y = 80;

            this.LinkModeCombobox = global::Gtk.ComboBox.NewText();
            this.LinkModeCombobox.WidthRequest = 200;
            this.LinkModeCombobox.HeightRequest = 25;
            this.LinkModeCombobox.Name = "LinkModeCombobox";
            this.LinkParametersFixed.Add(this.LinkModeCombobox);
            global::Gtk.Fixed.FixedChild linkModeComboboxChild = ((global::Gtk.Fixed.FixedChild)(this.LinkParametersFixed[this.LinkModeCombobox]));
            linkModeComboboxChild.X = 20;
            linkModeComboboxChild.Y = 110;

            this.BandwidthCombobox = global::Gtk.ComboBox.NewText();
            // These two texts must equal the _bandwidthMap values, because
            // ConfigurationDataChanged maps the active text back to a Bandwidth. SetBandwidth
            // clears them and refills from the device's list.
            this.BandwidthCombobox.AppendText("Stability Boost");
            this.BandwidthCombobox.AppendText("High Quality");
            this.BandwidthCombobox.WidthRequest = 200;
            this.BandwidthCombobox.HeightRequest = 25;
            this.BandwidthCombobox.Name = "BandwidthCombobox";
            this.LinkParametersFixed.Add(this.BandwidthCombobox);
            global::Gtk.Fixed.FixedChild bandwidthComboboxChild = ((global::Gtk.Fixed.FixedChild)(this.LinkParametersFixed[this.BandwidthCombobox]));
            bandwidthComboboxChild.X = 20;
            // Bandwidth is the top row (Y 50), above frequency (80) and link mode (110), in
            // 30-pixel steps; the tooltips at Y 53, 83 and 113 follow the same rows.
            bandwidthComboboxChild.Y = 50;

            this.RestoreDefaultsButton = new global::Gtk.EventBox();
            this.RestoreDefaultsButton.WidthRequest = 150;
            this.RestoreDefaultsButton.HeightRequest = 30;
            this.RestoreDefaultsButton.Name = "RestoreDefaultsButton";
            this.RestoreDefaultsButton.VisibleWindow = false;
            this.RestoreDefaultsImage = new global::Gtk.Image();
            this.RestoreDefaultsImage.Name = "RestoreDefaultsImage";
            this.RestoreDefaultsImage.Pixbuf = global::Gdk.Pixbuf.LoadFromResource("Connex.Branding.images.LinkParameters.restore_button_green.png");
            // The image is the event box's only child; the hover handlers swap its pixbuf between
            // green and blue.
            this.RestoreDefaultsButton.Add(this.RestoreDefaultsImage);
            this.LinkParametersFixed.Add(this.RestoreDefaultsButton);
            global::Gtk.Fixed.FixedChild restoreDefaultsButtonChild = ((global::Gtk.Fixed.FixedChild)(this.LinkParametersFixed[this.RestoreDefaultsButton]));
            restoreDefaultsButtonChild.X = 15;
            restoreDefaultsButtonChild.Y = 150;

            // Added as a sibling rather than inside the event box, at an offset that lands within
            // the 150x30 button area starting at (15,150). InitializeUI moves it again by
            // platform.
            this.RestoreDefaultsLabel = new global::Gtk.Label();
            this.RestoreDefaultsLabel.Name = "RestoreDefaultsLabel";
            this.RestoreDefaultsLabel.LabelProp = "Restore defaults";
            this.LinkParametersFixed.Add(this.RestoreDefaultsLabel);
            global::Gtk.Fixed.FixedChild restoreDefaultsLabelChild = ((global::Gtk.Fixed.FixedChild)(this.LinkParametersFixed[this.RestoreDefaultsLabel]));
            restoreDefaultsLabelChild.X = 40;
            restoreDefaultsLabelChild.Y = 157;

            this.UpgradeParametersButton = new global::Gtk.EventBox();
            this.UpgradeParametersButton.WidthRequest = 110;
            this.UpgradeParametersButton.HeightRequest = 30;
            this.UpgradeParametersButton.Name = "UpgradeParametersButton";
            this.UpgradeParametersButton.VisibleWindow = false;
            this.UpgradeParametersImage = new global::Gtk.Image();
            this.UpgradeParametersImage.Name = "UpgradeParametersImage";
            this.UpgradeParametersImage.Pixbuf = global::Gdk.Pixbuf.LoadFromResource("Connex.Branding.images.LinkParameters.update_button_green.png");
            this.UpgradeParametersButton.Add(this.UpgradeParametersImage);
            this.LinkParametersFixed.Add(this.UpgradeParametersButton);
            global::Gtk.Fixed.FixedChild upgradeParametersButtonChild = ((global::Gtk.Fixed.FixedChild)(this.LinkParametersFixed[this.UpgradeParametersButton]));
            upgradeParametersButtonChild.X = 165;
            upgradeParametersButtonChild.Y = 150;

            this.UpgradeParametersLabel = new global::Gtk.Label();
            this.UpgradeParametersLabel.Name = "UpgradeParametersLabel";
            // Placed at (199,159), inside the 110-pixel-wide button area that starts at X 165.
            this.UpgradeParametersLabel.LabelProp = "Update";
            this.LinkParametersFixed.Add(this.UpgradeParametersLabel);
            global::Gtk.Fixed.FixedChild upgradeParametersLabelChild = ((global::Gtk.Fixed.FixedChild)(this.LinkParametersFixed[this.UpgradeParametersLabel]));
            upgradeParametersLabelChild.X = 199;
            upgradeParametersLabelChild.Y = 159;

            this.BandwidthTooltip = new global::Connex.TooltipWidget();
            // ButtonPressMask lets the tooltip widget receive clicks.
            this.BandwidthTooltip.Events = global::Gdk.EventMask.ButtonPressMask;
            this.BandwidthTooltip.Name = "BandwidthTooltip";
            this.LinkParametersFixed.Add(this.BandwidthTooltip);
            global::Gtk.Fixed.FixedChild bandwidthTooltipChild = ((global::Gtk.Fixed.FixedChild)(this.LinkParametersFixed[this.BandwidthTooltip]));
            bandwidthTooltipChild.X = 230;
            bandwidthTooltipChild.Y = 53;

            this.FrequencyTooltip = new global::Connex.TooltipWidget();
            this.FrequencyTooltip.Events = global::Gdk.EventMask.ButtonPressMask;
            this.FrequencyTooltip.Name = "FrequencyTooltip";
            this.LinkParametersFixed.Add(this.FrequencyTooltip);
            global::Gtk.Fixed.FixedChild frequencyTooltipChild = ((global::Gtk.Fixed.FixedChild)(this.LinkParametersFixed[this.FrequencyTooltip]));
            frequencyTooltipChild.X = 230;
            frequencyTooltipChild.Y = 83;

            this.LinkmodeTooltip = new global::Connex.TooltipWidget();
            this.LinkmodeTooltip.Events = global::Gdk.EventMask.ButtonPressMask;
            this.LinkmodeTooltip.Name = "LinkmodeTooltip";
            this.LinkParametersFixed.Add(this.LinkmodeTooltip);
            global::Gtk.Fixed.FixedChild linkmodeTooltipChild = ((global::Gtk.Fixed.FixedChild)(this.LinkParametersFixed[this.LinkmodeTooltip]));
            linkmodeTooltipChild.X = 230;
            linkmodeTooltipChild.Y = 113;

            this.Add(this.LinkParametersFixed);
            // ShowAll makes every widget in the tree visible; the Hide calls that follow then undo
            // that for the restore label, the update button and the control itself.
            if ((this.Child != null))
            {
                this.Child.ShowAll();
            }
            // Initialize later sets the restore button and label visibility from the device's
            // AppProtocol and shows the control.
            this.RestoreDefaultsLabel.Hide();
            this.UpgradeParametersButton.Hide();
            this.Hide();

            // The frequency combo box is wired to the handler named OnSBusRateComboboxChanged,
            // which only calls ConfigurationDataChanged.
            this.FrequencyCombobox.Changed += new global::System.EventHandler(this.OnSBusRateComboboxChanged);
            this.LinkModeCombobox.Changed += new global::System.EventHandler(this.OnLinkModeComboboxChanged);
            this.BandwidthCombobox.Changed += new global::System.EventHandler(this.OnBandwidthComboboxChanged);
            // Presses on either event box are forwarded to the RestoreAllClick and UpgradeClick
            // events; the owner of this control performs the actual actions.
            this.RestoreDefaultsButton.ButtonPressEvent += new global::Gtk.ButtonPressEventHandler(this.OnRestoreDefaultsButtonButtonPressEvent);
            this.RestoreDefaultsButton.EnterNotifyEvent += new global::Gtk.EnterNotifyEventHandler(this.OnRestoreDefaultsButtonEnterNotifyEvent);
            this.RestoreDefaultsButton.LeaveNotifyEvent += new global::Gtk.LeaveNotifyEventHandler(this.OnRestoreDefaultsButtonLeaveNotifyEvent);
            this.UpgradeParametersButton.EnterNotifyEvent += new global::Gtk.EnterNotifyEventHandler(this.OnUpgradeParametersButtonEnterNotifyEvent);
            this.UpgradeParametersButton.LeaveNotifyEvent += new global::Gtk.LeaveNotifyEventHandler(this.OnUpgradeParametersButtonLeaveNotifyEvent);
            this.UpgradeParametersButton.ButtonPressEvent += new global::Gtk.ButtonPressEventHandler(this.OnUpgradeParametersButtonButtonPressEvent);
        }
    }
}
