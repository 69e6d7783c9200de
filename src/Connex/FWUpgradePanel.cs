using System;
using Shared;

namespace Connex
{
    using Gdk;
    using Gtk;

    /// <summary>
    /// Panel that shows the attached device's state and, when a newer firmware is found or the
    /// device needs it, an image-based upgrade button.
    /// </summary>
    [System.ComponentModel.ToolboxItem(true)]
    public class FWUpgradePanel : Gtk.Bin
    {
        /// <summary>
        /// Copy of the most recent non-null device info. Both the first version check and every
        /// timed retry send this copy to CheckForNewVersion, never the caller's object.
        /// </summary>
        DeviceInfo _lastDeviceInfo = null;

        private Gtk.Fixed UpgradePanelFixed;
        private Gtk.Image UpgradePanelBackground;
        private Gtk.Label DeviceStatusLabel;
        private Gtk.EventBox UpgradeFWEventBox;
        private Gtk.Image UpgradeButtonImage;

        public FWUpgradePanel()
        {
            this.Build();
        }

        /// <summary>
        /// Applies the theme colour and header font to the status label. The colour starts as black
        /// before Parse writes the "MainForeground" theme value into it.
        /// </summary>
        public void InitializeUI()
        {
            Gdk.Color col = new Gdk.Color(0x0, 0x0, 0x0);
            Gdk.Color.Parse(Shared.BrandingResourceResolver.GetThemeProperty("MainForeground"), ref col);
            DeviceStatusLabel.ModifyFont(FontCreator.GetHeaderFont(11));
            DeviceStatusLabel.ModifyFg(StateType.Normal, col);
        }

        #region External Control

        /// <summary>
        /// Sensitivity and visibility are separate. This only greys the button out, while
        /// Initialize and OnNewVersionResponse show or hide it.
        /// </summary>
        public bool UpgradeButtonEnabled
        {
            get { return UpgradeFWEventBox.Sensitive; }
            set { UpgradeFWEventBox.Sensitive = value; }
        }

        public string StatusLabel
        {
            set { DeviceStatusLabel.Text = value; }
        }

        public delegate void CheckDeviceEventHandler(Shared.DeviceInfo deviceinfo);

        public event CheckDeviceEventHandler CheckForNewVersion = null;

        /// <summary>
        /// Initializes the frimware upgrade panel to the correct state
        /// </summary>
        /// <param name="deviceInfo">information regarding the state of the device</param>
        /// <param name="uiUpdatingInProgress">states that the UI should be in the process of updating/uploading</param>
        public void Initialize(DeviceInfo deviceInfo,
            bool uiUpdatingInProgress = false)
        {
            //Validate the firmwareinfo objects are valid
            if (deviceInfo != null)
            {
                // The clone, not the caller's object, is what the version check and later retries
                // receive. A null deviceInfo leaves the previous copy in place.
                this._lastDeviceInfo = deviceInfo.Clone();
            }

            // A null deviceInfo hides the whole panel. It still falls through to the "Checking
            // Device..." text and the resource loads below.
            var isValid = (deviceInfo != null);
            Visible = isValid;

            //If they are not valid don't do anything
            if (isValid)
            {
                //Default to statig checking the device
                DeviceStatusLabel.Text = (deviceInfo.IsDeviceOk ? "Device is OK" : "Problem with the device\nPress the button to upgrade the firmware");   

                // if there is an issue with the device...check first for a new firmware update online
                if (OperationMode.Get() == OperationModeEnum.Online && 
                    BrandingResourceResolver.CheckFeature("OnlineMode"))
                {
                    // if the device is ok, it may not have the latest firmware...so go ahead and check for an update
                    if (deviceInfo.IsDeviceOk)
                    {
                        // When online and the device is OK, the button's visibility is left alone
                        // here. OnNewVersionResponse decides it once the server answers.
                        if (CheckForNewVersion != null)
                            CheckForNewVersion(_lastDeviceInfo);

                    }
                    // else the device has issues and there is not a new FW update for it yet, so inform the user
                    else
                    {
                        DeviceStatusLabel.Text = "Problem with the device\nPress the button to upgrade the firmware";
                        UpgradeFWEventBox.Visible = true;
                    }
                }
                // else offline mode
                else
                {
                    UpgradeFWEventBox.Visible = true;
                }

                //Invalid device side, pop into bootloader mode
                if (deviceInfo.BoardSide == SIDE.UNKNOWN)
                {
                    // These checks run after the online/offline branch on purpose, so they
                    // override whatever text and button state were set above.
                    DeviceStatusLabel.Text = "Problem with the device\nPut device into bootloader mode and try again";
                    UpgradeFWEventBox.Visible = false;
                }

                //If the ui is updating hide the button
                if (uiUpdatingInProgress)
                {
                    // An upgrade already in progress always hides the button, whatever the device
                    // state.
                    UpgradeFWEventBox.Visible = false;
                }
            }

            //If the firmware info objects are not valid it is because the user just 
            //switched devices so just say that we are checking for the information from the device.
            if (!(!uiUpdatingInProgress && isValid))
            {
                // The condition is true when an update is in progress or deviceInfo was null. The
                // text then replaces any message chosen above.
                DeviceStatusLabel.Text = "Checking Device...";
            }
             
            //Load resources
            UpgradePanelBackground.Pixbuf = Gdk.Pixbuf.LoadFromResource(BrandingResourceResolver.GetImageResourceId("back_new_version_available"));
            // The button is always reset to its non-hover image, since a hover may have left the
            // other image in place.
            UpgradeButtonImage.Pixbuf = Gdk.Pixbuf.LoadFromResource(BrandingResourceResolver.GetImageResourceId("upgrade_button_disable"));
        }

        /// <summary>
        /// Receives the result of CheckForNewVersion. On failure it shows a short message and
        /// schedules a single retry 5 seconds later.
        /// </summary>
        public void OnNewVersionResponse(bool isSuccess, bool isNewVersionExists, string version, string failureMsg)
        {
            // if we were able to check with the server
            if (isSuccess)
            {
                // if a new version exists, we should show the upgrade button
                UpgradeFWEventBox.Visible = isNewVersionExists;
                DeviceStatusLabel.Text = isNewVersionExists ? "Newer Firmware Version Exists " + version : "Firmware Version is Up to Date";
            }
            else // if we were not able to check on the server, then try again after wiating 5 seconds
            {
                string displayMsg = failureMsg;

                // Server messages are matched only by prefix. Any other failure text, including an
                // empty one, gives the generic connection message.
                if (displayMsg.StartsWith("Product not found"))
                    displayMsg = "Unable to locate CONNEX module on server.";
                else if (displayMsg.StartsWith("No version file set to specified product"))
                    displayMsg = "Unable to locate CONNEX version on server.";
                else
                    displayMsg = "No server connection!\r\nPlease check your Internet connection.";

                DeviceStatusLabel.Text = displayMsg;

                // wait 5 seconds and try again
                System.Timers.Timer timer = new System.Timers.Timer();
                // The interval is 5000 ms, which is 5 seconds. Each failed response creates its
                // own timer.
                timer.Interval = 5000;
                timer.Elapsed += new System.Timers.ElapsedEventHandler(timer_Tick);
                // AutoReset is left at its default of true, so timer_Tick must stop the timer
                // itself or it would fire every 5 seconds.
                timer.Enabled = true;

                // hide the upgrade button (until it is known that a new version exists)
                UpgradeFWEventBox.Visible = false;
            }
        }

        /// <summary>
        /// Called from the timer when retrying the version id
        /// </summary>
        private void timer_Tick(object sender, System.Timers.ElapsedEventArgs e)
        {
            // Stopping and unsubscribing here makes each timer fire only once. Each further
            // failure creates a new timer, so retries continue every 5 seconds until a check
            // succeeds.
            System.Timers.Timer timer = (System.Timers.Timer)sender;
            timer.Stop();
            timer.Elapsed -= new System.Timers.ElapsedEventHandler(timer_Tick);

            // call again (do not increment the number of retries, since this is called after a delay)
            if (CheckForNewVersion != null)
                CheckForNewVersion(_lastDeviceInfo);
        }

        #endregion

        #region Events Handling

        public event EventHandler UpgradeButtonClick;

        protected void OnUpgradeFwEventBoxEnterNotifyEvent (object o, EnterNotifyEventArgs args)
        {
            // On hover, the button swaps to its highlighted image. The leave handler restores the
            // normal image.
            this.UpgradeButtonImage.Pixbuf = Gdk.Pixbuf.LoadFromResource(BrandingResourceResolver.GetImageResourceId("upgrade_button_enables"));                
        }

        protected void OnUpgradeFwEventBoxLeaveNotifyEvent (object o, LeaveNotifyEventArgs args)
        {
            this.UpgradeButtonImage.Pixbuf = Gdk.Pixbuf.LoadFromResource(BrandingResourceResolver.GetImageResourceId("upgrade_button_disable"));                
        }

        protected void OnUpgradeFwEventBoxButtonPressEvent (object o, ButtonPressEventArgs args)
        {                
            if (this.UpgradeButtonClick != null)
            {
                // The GTK button-press args are passed on as the EventArgs of UpgradeButtonClick.
                UpgradeButtonClick(this, args);
            }
        }

        #endregion

        #region Layout

        /// <summary>
        /// Lays out the background, the status label at (25,25) and the upgrade button at (340,17)
        /// in a Fixed container.
        /// </summary>
        protected virtual void Build()
        {
            global::Stetic.Gui.Initialize(this);
            global::Stetic.BinContainer.Attach(this);
            this.Name = "Connex.FWUpgradePanel";

            this.UpgradePanelFixed = new Gtk.Fixed();
            this.UpgradePanelFixed.Name = "UpgradePanelFixed";
            this.UpgradePanelFixed.HasWindow = false;

            this.UpgradePanelBackground = new Gtk.Image();
            this.UpgradePanelBackground.Name = "UpgradePanelBackground";
            this.UpgradePanelBackground.Pixbuf = Gdk.Pixbuf.LoadFromResource("Connex.Branding.images.FirmwareUpgrade.back_new_version_available.png");
            this.UpgradePanelFixed.Add(this.UpgradePanelBackground);

            this.DeviceStatusLabel = new Gtk.Label();
            this.DeviceStatusLabel.Name = "DeviceStatusLabel";
            this.DeviceStatusLabel.LabelProp = "Device is OK!";
            this.UpgradePanelFixed.Add(this.DeviceStatusLabel);
            Gtk.Fixed.FixedChild w1 = (Gtk.Fixed.FixedChild)this.UpgradePanelFixed[this.DeviceStatusLabel];
            w1.X = 25;
            w1.Y = 25;

            this.UpgradeFWEventBox = new Gtk.EventBox();
            this.UpgradeFWEventBox.Name = "UpgradeFWEventBox";
            // With no visible window of its own, the event box lets the background image show
            // around the button image.
            this.UpgradeFWEventBox.VisibleWindow = false;

            this.UpgradeButtonImage = new Gtk.Image();
            this.UpgradeButtonImage.Name = "UpgradeButtonImage";
            this.UpgradeButtonImage.Xalign = 0F;
            this.UpgradeButtonImage.Pixbuf = Gdk.Pixbuf.LoadFromResource("Connex.Branding.images.FirmwareUpgrade.upgrade_button_disable.png");
            this.UpgradeFWEventBox.Add(this.UpgradeButtonImage);
            this.UpgradePanelFixed.Add(this.UpgradeFWEventBox);
            Gtk.Fixed.FixedChild w2 = (Gtk.Fixed.FixedChild)this.UpgradePanelFixed[this.UpgradeFWEventBox];
            w2.X = 340;
            w2.Y = 17;

            this.Add(this.UpgradePanelFixed);
            if (this.Child != null)
            {
                this.Child.ShowAll();
            }
            // ShowAll above also shows the button and the panel, so both are hidden again
            // afterwards. They stay hidden until Initialize decides what to show.
            this.UpgradeFWEventBox.Hide();
            this.Hide();

            this.UpgradeFWEventBox.EnterNotifyEvent += new Gtk.EnterNotifyEventHandler(this.OnUpgradeFwEventBoxEnterNotifyEvent);
            this.UpgradeFWEventBox.LeaveNotifyEvent += new Gtk.LeaveNotifyEventHandler(this.OnUpgradeFwEventBoxLeaveNotifyEvent);
            this.UpgradeFWEventBox.ButtonPressEvent += new Gtk.ButtonPressEventHandler(this.OnUpgradeFwEventBoxButtonPressEvent);
        }

        #endregion
    }
}
