/*
 * Main window of a Gtk desktop tool that shows one connected device across up to three notebook
 * pages (firmware upgrade, link configuration, fail-safe/SBus) and passes user actions outward
 * through public events. Build creates every widget at fixed pixel positions, hides the ones that
 * start hidden and wires the handlers; the constructor then initializes each child control,
 * applies branding and places the custom tab header. The notebook's own tabs are hidden, so pages
 * are chosen by where the user clicks on a header image, and the isConnected, secondTabEnabled and
 * thirdTabEnabled flags set by UpdateComponents decide which pages can be reached. Public update,
 * progress and popup methods queue their widget work onto the GTK main loop with
 * Application.Invoke, so callers need not be on the UI thread. IsFormClosingEnabled, toggled
 * through SetUpdateMode, decides whether closing the window quits the application.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Gtk;
using Shared;
using Connex;
using System.Reflection;
using System.Xml.Serialization;
using Action = System.Action;

/// <summary>
/// Implements IPlatformUI; each outgoing event below is raised only after a null check, so an
/// action with no subscriber is silently dropped.
/// </summary>
public class MainWindow : Gtk.Window, IPlatformUI
{
    /// <summary>
    /// Raised with LinkParametersControl.NewDeviceInfo when the link control's upgrade button is
    /// clicked.
    /// </summary>
    public event Action<DeviceInfo> ParametersChanged;
    /// <summary>
    /// Relays FWUpgradePanel.CheckForNewVersion with the same DeviceInfo.
    /// </summary>
    public event Action<DeviceInfo> CheckForNewFirmare;
	/// <summary>
	/// Raised with SBusControl.NewDeviceInfo when the SBus control's update button is clicked.
	/// </summary>
	public event Action<DeviceInfo> SBusParametersChanged;
	/// <summary>
	/// In local mode, or when the OnlineMode feature is off, it receives the chosen file path;
	/// otherwise it receives an empty string.
	/// </summary>
	public event Action<string> BurnFirmware; //burn from file by location or string name for online option
    /// <summary>
    /// Receives the index stored in ReceiversApprovalPopup.ReceiverIndex when a single-receiver
    /// removal is confirmed.
    /// </summary>
    public event Action<int> UnregisterSingleReceiver;
    /// <summary>
    /// Raised from the version alert's upgrade button after the notebook has been made insensitive.
    /// </summary>
    public event Action UpdateApplication;
    public event Action RestoreConfig;
    public event Action UnregisterAllReceivers;
	/// <summary>
	/// Read by OnDeleteEvent; SetUpdateMode(true) clears it and SetUpdateMode(false) sets it again.
	/// </summary>
	public bool IsFormClosingEnabled = true;

    /// <summary>
    /// Point size passed to FontCreator.GetHeaderFont for the three header labels.
    /// </summary>
    private const int TabLabelSize = 9;
    /// <summary>
    /// The order matters: index n is the label of notebook page n, and SetActiveTabTextColor
    /// indexes this array by page number, so it must hold exactly one label per page.
    /// </summary>
    public Label[] TabLabels;
    /// <summary>
    /// True only while a transmitter-side device with the LinkParameters feature is shown; while
    /// false, OnTabClick ignores clicks and the SwitchPage handler pushes the notebook back to page
    /// 0.
    /// </summary>
    private bool isConnected;
	/// <summary>
	/// Set together with isConnected; OnTabClick checks both before it handles a click.
	/// </summary>
	private bool secondTabEnabled;
	/// <summary>
	/// Chooses the three-tab click ranges and images in OnTabClick.
	/// </summary>
	private bool thirdTabEnabled;

    /// <summary>
    /// Root container placed directly in the window; the header, notebook, labels and popups sit in
    /// it at absolute coordinates.
    /// </summary>
    private Gtk.Fixed MainContentFixed;
    private Gtk.Notebook notebook1;
    private Gtk.Fixed FWTabFixed;
    private Connex.InfoPanelControl InfoPanel1;
    private Gtk.Image NoConnectionImage;
    private Connex.FWUpgradePanel FWUpgradePanel;
    private Connex.FWProgressPanel FWProgressPanel;
    private Gtk.Label FirmwareUpdateLabel;
    private Gtk.Fixed LinkConfigTabFixed;
    private Connex.InfoPanelControl InfoPanel2;
    private Connex.LinkParametersControl LinkParametersControl;
    private Connex.RegisteredReceiversControl RegisteredReceiversControl;
    private Gtk.Label LinkConfigurationLabel;
    private Gtk.Fixed FailSafeTabFixed;
    private Connex.InfoPanelControl InfoPanel3;
    private Connex.SbusControl SBusControl;
    private Gtk.Label label6;
    /// <summary>
    /// Transparent box over the header image that receives the clicks used for tab selection.
    /// </summary>
    private Gtk.EventBox TabChangeEventbox;
    /// <summary>
    /// Shows the header picture whose resource name gives the tab count and the active tab, for
    /// example "3_tab_2_active".
    /// </summary>
    private Gtk.Image TabChangeImage;
    private Connex.Popup PopupNotification;
    private Gtk.Label TabFirmwareUpgradeLabel;
    private Gtk.Label TabLinkConfigLabel;
    private Gtk.Label TabFailSafeLabel;
    /// <summary>
    /// Keeps Single and ReceiverIndex from the moment it is shown until its OK handler reads them
    /// back.
    /// </summary>
    private Connex.ApprovalPopup ReceiversApprovalPopup;
    private Connex.VersionAlertPopup VersionAlertPopup;

    public MainWindow ()
        : base (Gtk.WindowType.Toplevel)
    {
        // Build must run first because it creates every widget field used below.
        Build ();
        // Build ends with Show(), which realizes the window, so GdkWindow and its screen are
        // available here; the DPI is stored before the InitializeUI calls and the header fonts
        // that follow.
        FontCreator.CurrentDPI = this.GdkWindow.Screen.Resolution;
        InfoPanel1.InitializeUI();
        InfoPanel2.InitializeUI();
		InfoPanel3.InitializeUI();
        FWUpgradePanel.InitializeUI();
        FWProgressPanel.InitializeUI();
        LinkParametersControl.InitializeUI();
        RegisteredReceiversControl.InitializeUI();
        SBusControl.InitializeUI();
        PopupNotification.InitializeUI();
        ReceiversApprovalPopup.InitializeUI();
        VersionAlertPopup.InitializeUI();
        ApplyBrandingSettings();

        SetPosition(WindowPosition.CenterAlways);
        notebook1.Page = 0;
        // Replaces the positions set in Build: the header box sits at Y 2 on Windows and 4
        // elsewhere, and the labels below at Y 14 or 16.
        MainContentFixed.Move(TabChangeEventbox, 8, Utils.IsItWindows() ? 2 : 4);
        // Page 0 is active at start, so its label starts white; the others keep their default
        // colour until SetActiveTabTextColor runs.
        TabFirmwareUpgradeLabel.ModifyFg(StateType.Normal, new Gdk.Color(255, 255, 255));
        TabLabels = new Label[] { TabFirmwareUpgradeLabel, TabLinkConfigLabel, TabFailSafeLabel };
        MainContentFixed.Move(TabFirmwareUpgradeLabel, 20, Utils.IsItWindows() ? 14 : 16);
        MainContentFixed.Move(TabLinkConfigLabel, 162, Utils.IsItWindows() ? 14 : 16);
        MainContentFixed.Move(TabFailSafeLabel, 307, Utils.IsItWindows() ? 14 : 16);
        foreach (Label label in TabLabels)
        {
            label.ModifyFont(FontCreator.GetHeaderFont(TabLabelSize));
        }
		
	}

	/// <summary>
	/// Shows the progress panel and disables the other controls while on. The panel change is
	/// queued on the main loop, but the close flag changes at once.
	/// </summary>
	public void SetUpdateMode(bool isOn){
		ProgressControlVisibility(isOn);
		IsFormClosingEnabled = !isOn;
	}
	
	/// <summary>
	/// RetVal is set to true on both paths, which stops GTK from destroying the window itself, so
	/// the program ends only through Application.Quit; during an upgrade a modal message is shown
	/// and the window stays open.
	/// </summary>
	protected void OnDeleteEvent(object sender, DeleteEventArgs a)
    {
		if(IsFormClosingEnabled){
        	Application.Quit();	
		}else{
			 OkDialog showMessage = new OkDialog(this);
        	showMessage.SetMessage("Application can't be closed during firmware upgrade");
        	showMessage.Run();	
		}
        a.RetVal = true;

    }

    /// <summary>
    /// Quits the GTK main loop directly, without checking IsFormClosingEnabled.
    /// </summary>
    public void CloseApp()
    {
        Application.Quit();
    }

    /// <summary>
    /// The pointer is read against the whole window, not the event box, so OnTabClick's thresholds
    /// are window coordinates; the header box starts 8 pixels in.
    /// </summary>
    protected void OnTabChangeEventboxButtonPressEvent(object o, ButtonPressEventArgs args)
    {
        int x, y;
        Gdk.ModifierType mt;
        this.GdkWindow.GetPointer(out x, out y, out mt);
        OnTabClick(x);
    }

    /// <summary>
    /// Maps a header click's x position to a page and its header image. Example: with three tabs, x
    /// = 200 falls between 141 and 283, giving "3_tab_2_active" and page 1. With two tabs, x = 300
    /// matches no range, so the resource string stays empty and SelectTab changes nothing; any x
    /// above 381 is ignored.
    /// </summary>
    public void OnTabClick(int x)
    {
        // Nothing happens unless a transmitter is connected, its second tab is on and at least one
        // of the two configuration features is branded in.
        if (isConnected && secondTabEnabled && (BrandingResourceResolver.CheckFeature("ControlConfig") || BrandingResourceResolver.CheckFeature("LinkParameters")))
        {
            string resourceString = string.Empty;
			int notebookIndex = 0;
            if(x<=381)
			{
				// The three-tab layout splits the header at 141 and 283, up to 381.
				if (thirdTabEnabled)
				{
					if (x <= 141)
					{
						resourceString = BrandingResourceResolver.GetImageResourceId("3_tab_1_active");
						notebookIndex = 0;
					}
					else if (x>141 && x<283)
					{
						resourceString = BrandingResourceResolver.GetImageResourceId("3_tab_2_active");
						notebookIndex = 1;
					}
					else if (x>=283 && x<=381)
					{
						resourceString = BrandingResourceResolver.GetImageResourceId("3_tab_3_active");
						notebookIndex = 2;
					}
				}
				else
				{
					// The two-tab layout splits at 141 and ends at 283.
					if(x<=141)
					{
						resourceString = BrandingResourceResolver.GetImageResourceId("2_tab_1_active");
						notebookIndex = 0;
					}
					else if(x > 141 && x <= 283)
					{
						resourceString = BrandingResourceResolver.GetImageResourceId("2_tab_2_active");
						notebookIndex = 1;
					}
				}
				
                // An empty resource string tells SelectTab to leave the current page alone.
                SelectTab(resourceString, notebookIndex);
            }
        }
    }


    /// <summary>
    /// Queued on the main loop. Making the popup visible fires its Shown event, whose handler
    /// disables the notebook until the popup is hidden.
    /// </summary>
    public void ShowPopup(string text, bool isSuccess)
    {
        Application.Invoke(delegate
        {
            PopupNotification.Text = text;
            // Success uses the "UAVok" image; failure replaces it with "UAV-not-good".
            string imageId = BrandingResourceResolver.GetImageResourceId("UAVok");
            if (!isSuccess)
            {
                imageId = BrandingResourceResolver.GetImageResourceId("UAV-not-good");
            }
            PopupNotification.ResultImage = Gdk.Pixbuf.LoadFromResource(imageId);
            PopupNotification.Visible = true;
        });
    }


    /// <summary>
    /// With a null device, the no-connection image is shown and the progress panel hidden. With a
    /// device present, the progress panel keeps its current visibility. uiUpdatingInProgress
    /// reaches only the first info panel and the upgrade panel; InfoPanel2 and InfoPanel3 always
    /// get false. Example: a TX device with LinkParameters, AmnVersion major 2 and ControlConfig
    /// gets three tabs and "3_tab_1_active"; with major 1 it gets two tabs and "2_tab_1_active";
    /// any other device gets one tab.
    /// </summary>
    public void UpdateComponents(DeviceInfo device, bool uiUpdatingInProgress=false)
    {
        Application.Invoke(delegate
        {
            bool visible = device != null;
            // Every refresh starts from the firmware page alone, so a unit never keeps the tabs
            // of the one read before it; a transmitter enables its tabs below.
            notebook1.Page = 0;
            SetActiveTabTextColor(notebook1.Page);
            TabLabels[1].Visible = TabLabels[2].Visible = false;
            isConnected = secondTabEnabled = thirdTabEnabled = false;
            if (!visible)
            {
                FWProgressPanel.Visible = false;
            }
            string activeTabImageId = BrandingResourceResolver.GetImageResourceId("1_tab_1_active");
            NoConnectionImage.Visible = !visible;
            InfoPanel1.Initialize(device, uiUpdatingInProgress);
            FWUpgradePanel.Initialize(device, uiUpdatingInProgress);
            FWProgressPanel.Initialize();
            //if is enabled, show second tab
            if (visible && device.BoardSide == SIDE.TX && BrandingResourceResolver.CheckFeature("LinkParameters"))
            {
                notebook1.Page = 0;
                SetActiveTabTextColor(notebook1.Page);
                isConnected = secondTabEnabled = true;
                TabLabels[1].Visible = true;
                activeTabImageId = BrandingResourceResolver.GetImageResourceId("2_tab_1_active");
                InfoPanel2.Initialize(device, false);
                InfoPanel3.Initialize(device, false);
                RegisteredReceiversControl.Initialize();
                LinkParametersControl.Initialize(device);
				// The fail-safe page also needs AmnVersion.Major of at least 2 and the
				// ControlConfig feature.
				if (device.AmnVersion.Major >= 2 && BrandingResourceResolver.CheckFeature("ControlConfig"))
				{
					thirdTabEnabled = true;
					TabLabels[2].Visible = true;
					SBusControl.Initialize(device);
					activeTabImageId = BrandingResourceResolver.GetImageResourceId("3_tab_1_active");
				}
            }

            // Loads the header image for whichever tab count was reached above; it starts from the
            // one-tab image.
            TabChangeImage.Pixbuf = Gdk.Pixbuf.LoadFromResource(activeTabImageId);
        });
    }

    /// <summary>
    /// These onXxx callbacks map each reported outcome to a fixed popup text and a success or
    /// failure image through ShowPopup.
    /// </summary>
    public void onConfigUpdateSuccess()
    {
        ShowPopup("Update Succeeded!",true);
    }

    public void onConfigUpdateFail()
    {
        ShowPopup("Update Failed!",false);
    }

    public void onBurnSuccess()
    {
         ShowPopup("Update Succeeded!",true);
    }

    public void onBurnFail()
    {
         ShowPopup("Update Failed!",false);
    }

    public void onUnregisterSuccess()
    {
        ShowPopup("Unregister succeed!", true);
    }

    public void onUnregisterFail()
    {
        ShowPopup("Unregister Failed!",false);
    }

	public void onRestoreDefaultsSuccess()
	{
        ShowPopup("Restore Succeeded!", true);
	}

	public void onRestoreDefaultsFail()
	{
        ShowPopup("Restore Failed!", false);
	}

	/// <summary>
	/// A region mismatch is shown as a failure popup.
	/// </summary>
	public void onRegionMismatch(){
		ShowPopup("Incorrect region",false);	
	}

    /// <summary>
    /// Ties the progress panel to the other controls: while it is visible, the upgrade button and
    /// the three configuration controls are disabled, and they are enabled again when it hides.
    /// </summary>
    public void ProgressControlVisibility(bool visible)
    {
        Application.Invoke(delegate
        {
            FWProgressPanel.Visible = visible;
            FWUpgradePanel.UpgradeButtonEnabled = !visible;
            RegisteredReceiversControl.Sensitive = LinkParametersControl.Sensitive = SBusControl.Sensitive = !visible;
        });
    }

    /// <summary>
    /// Each progress report is also written to the trace output as "stage : value" before the panel
    /// updates.
    /// </summary>
    public void NotifyFWProgress(UpgradeStages stage,string text, int value)
    {
        Application.Invoke(delegate
           {
			Trace.WriteLine(stage + " : " + value);
               FWProgressPanel.OnProgress(stage,value);
           });
    }

    /// <summary>
    /// Forwards application-download progress to the version alert popup.
    /// </summary>
    public void NotifyAppProgress(int value)
    {
        Application.Invoke(delegate
        {
            VersionAlertPopup.OnProgress(value);
        });
    }
 

    /// <summary>
    /// Marks one upgrade stage as completed on the progress panel.
    /// </summary>
    public void FinishStage(UpgradeStages stage)
    {
        Application.Invoke(delegate
            {
                FWProgressPanel.EndStage(stage);
            });
    }

    /// <summary>
    /// Marks one upgrade stage as failed on the progress panel.
    /// </summary>
    public void ErrorStage (UpgradeStages stage)
    {
        Application.Invoke(delegate
            {
                FWProgressPanel.OnFailure(stage);
            });
    }

    /// <summary>
    /// Reloads only the link parameters control with the new device data, leaving tabs and other
    /// panels as they are.
    /// </summary>
    public void UpdateLinkParameters(DeviceInfo device)
    {
        Application.Invoke(delegate
           {
               LinkParametersControl.Initialize(device);
           });
    }

	public void UpdateSBusControl(DeviceInfo device)
	{
		Application.Invoke(delegate
		                   {
			SBusControl.Initialize(device);
		});
	}

    /// <summary>
    /// Passes the receiver list together with the device to the receivers control.
    /// </summary>
    public void UpdateRegisteredDevice(List<RegisteredDeviceInfo> list,DeviceInfo device)
    {
        Application.Invoke(delegate
        {
            RegisteredReceiversControl.OnRegisteredDevicesChange(list,device);
        });
    }

    /// <summary>
    /// A non-empty image id swaps the header image, switches the notebook page and recolours the
    /// labels; an empty id leaves all three unchanged.
    /// </summary>
    public void SelectTab(string tabImageResourceString, int notebookIndex)
    {
        if (tabImageResourceString != string.Empty)
        {
            TabChangeImage.Pixbuf = Gdk.Pixbuf.LoadFromResource(tabImageResourceString);
            notebook1.Page = notebookIndex;
            SetActiveTabTextColor(notebookIndex);
        }
    }

    /// <summary>
    /// Paints every label black and then the active one white; index must be 0, 1 or 2, the bounds
    /// of TabLabels.
    /// </summary>
    private void SetActiveTabTextColor(int index)
    {
        foreach (Label label in TabLabels)
        {
            label.ModifyFg(StateType.Normal, new Gdk.Color(0, 0, 0));
        }
        TabLabels[index].ModifyFg(StateType.Normal, new Gdk.Color(255, 255, 255));
    }

    /// <summary>
    /// The "all" path stores Single = false, so OkMessage ignores the passed index.
    /// </summary>
    protected void OnRegisteredReceiversControlButtonClick(object sender, EventArgs e)
    {

        ShowReceiverConfirmMessage("Do you want to unregister all receivers?", false, RegisteredReceiversControl.SelectedReceiverIndex);
    }

    /// <summary>
    /// Forwards the restore-all request with no data; the result comes back through
    /// onRestoreDefaultsSuccess or onRestoreDefaultsFail.
    /// </summary>
    protected void OnLinkParametersControlRestoreAllClick(object sender, EventArgs e)
    {
        if (RestoreConfig != null)
        {
            RestoreConfig();
        }
    }

    protected void OnLinkParametersControlUpgradeClick(object sender, EventArgs e)
    {
        if (ParametersChanged != null)
            ParametersChanged(LinkParametersControl.NewDeviceInfo);
    }

    /// <summary>
    /// Resets the progress panel before anything else. Local mode, or a build without the
    /// OnlineMode feature, opens a file chooser, and a cancelled choice (empty name) raises no
    /// event. In online mode BurnFirmware is raised at once with an empty string, and the caller
    /// obtains the file by itself.
    /// </summary>
    protected void OnFwUpgradePanelUpgradeButtonClick(object sender, EventArgs e)
    {
        FWProgressPanel.Reset();
        string fileName = string.Empty;
        if (OperationMode.Get() == OperationModeEnum.Local || !BrandingResourceResolver.CheckFeature("OnlineMode"))//offline(always) or local mode show choose files dialgog
        {
		
	        FirmwareChooser chooser = new FirmwareChooser(this, "Choose Firmware to update");
	        // The chooser lists only files with the two accepted firmware extensions.
	        chooser.SetFilters("VALVOVO files", "*.valvovo", "*.ams");
	        //let user choose options
	        fileName = chooser.CallFirmwareChooser();
	        if (fileName != string.Empty)
            {
				if (BurnFirmware != null) //we have a file, burn it
					BurnFirmware(fileName);
			}
        }
        else
        {
			if (BurnFirmware != null) //online mode, we call UI callback with no file name, will get the file name via amnserver
				BurnFirmware(fileName);
        }

    }

	
    /// <summary>
    /// Builds the prompt from the selected receiver's label, so SelectedReceiverIndex must be a
    /// valid index into DeviceLabels when this fires.
    /// </summary>
    protected void OnRegisteredReceiversControlDeleteSingleReceiverClick(object sender, EventArgs e)
    {
        ShowReceiverConfirmMessage("Do you want to unregister receiver \n" + RegisteredReceiversControl.DeviceLabels[RegisteredReceiversControl.SelectedReceiverIndex].Text + "?", true, RegisteredReceiversControl.SelectedReceiverIndex);
    }
    
	/// <summary>
	/// Sends the SBus control's edited copy of the device data.
	/// </summary>
	protected void OnSBusControlUpdateClick(object sender, EventArgs e)
    {
        if (SBusParametersChanged != null)
            SBusParametersChanged(SBusControl.NewDeviceInfo);
    }
    
	/// <summary>
	/// While a notification popup is up, the notebook underneath cannot be used.
	/// </summary>
	protected void OnPopupNotificationShown(object sender, System.EventArgs e)
    {
        notebook1.Sensitive = false;
    }

    protected void OnPopupNotificationHidden(object sender, System.EventArgs e)
    {
        notebook1.Sensitive = true;
    }

    /// <summary>
    /// Replaces the upgrade panel's status text on the main loop.
    /// </summary>
    public void UpdateFWPanelMessage(string message)
    {

        Application.Invoke(delegate
            {
                FWUpgradePanel.StatusLabel = message;
            });

    }

    /// <summary>
    /// Forwards the online firmware version check result; FailMessage is passed through for the
    /// panel to show.
    /// </summary>
    public void OnCheckForNewFWVersion(string version, bool newVersionExists, bool isSuccess, string FailMessage)
    {
        Application.Invoke(delegate
            {
                FWUpgradePanel.OnNewVersionResponse(isSuccess, newVersionExists, version,FailMessage);
            });
    }

    /// <summary>
    /// Unknown and Current show nothing; NewerAvailable shows an optional alert; Obsolete shows a
    /// forced one, and on a forced alert "not now" quits the application.
    /// </summary>
    public void OnCheckForNewAppVersion(Connex.AMNServer.ClientVersionStatus status)
    {
        Application.Invoke(delegate
        {
            switch (status)
            {
			    case Connex.AMNServer.ClientVersionStatus.Unknown:
			    case Connex.AMNServer.ClientVersionStatus.Current:
			        break;
                case Connex.AMNServer.ClientVersionStatus.NewerAvailable:
                    ShowVersionAlertPopup(false);
                    break;
                case Connex.AMNServer.ClientVersionStatus.Obsolete:
                    ShowVersionAlertPopup(true);
                    break;
            }
        });

    }

    protected void OnFWUpgradePanelCheckForNewVersion(DeviceInfo deviceinfo)
    {
        if (CheckForNewFirmare != null)
            CheckForNewFirmare(deviceinfo);
    }

    /// <summary>
    /// Reads the mode and index stored when the popup was shown.
    /// </summary>
    protected void OnReceiversApprovalPopupOkClick(object sender, System.EventArgs e)
    {
        OkMessage(ReceiversApprovalPopup.Single, ReceiversApprovalPopup.ReceiverIndex);
    }

    /// <summary>
    /// Single removal raises UnregisterSingleReceiver with the stored index; otherwise
    /// UnregisterAllReceivers is raised. The popup is hidden in both cases, even with no
    /// subscriber.
    /// </summary>
    private void OkMessage(bool single, int index)
    {
        if (!single)
        {
            if (UnregisterAllReceivers != null)
                UnregisterAllReceivers();
        }
        else
        {
            if (UnregisterSingleReceiver != null)
                UnregisterSingleReceiver(index);
        }

        ReceiversApprovalPopup.Visible = false;
    }

    /// <summary>
    /// ForceDownload is set before the popup becomes visible, so its "not now" handler reads the
    /// matching mode.
    /// </summary>
    private void ShowVersionAlertPopup(bool ForceDownload)
    {
        VersionAlertPopup.ForceDownload = ForceDownload;
        VersionAlertPopup.Visible = true;
    }

    /// <summary>
    /// The index defaults to -1 when none is passed.
    /// </summary>
    private void ShowReceiverConfirmMessage(string Message, bool single, int receiverIndex = -1)
    {
        ReceiversApprovalPopup.ReceiverIndex = receiverIndex;
        ReceiversApprovalPopup.Single = single;
        ReceiversApprovalPopup.Text = Message;
        ReceiversApprovalPopup.Visible = true;
    }

    /// <summary>
    /// The notebook is made insensitive here and nothing in this method enables it again.
    /// </summary>
    protected void OnVersionAlertPopupUpgradeClick(object sender, System.EventArgs e)
    {
        notebook1.Sensitive = false;
        if (UpdateApplication != null)
            UpdateApplication();
    }

    /// <summary>
    /// On a forced alert, "not now" ends the application instead of closing the popup.
    /// </summary>
    protected void OnVersionAlertPopupNotNowClick(object sender, System.EventArgs e)
    {
        if (VersionAlertPopup.ForceDownload)
        {
            Application.Quit();
            return;
        }
        VersionAlertPopup.Visible = false;
    }

    /// <summary>
    /// Sets the four controls to the same state, then keeps the receivers list disabled when it
    /// holds no device. Example: enabled = true with DeviceExisting false leaves the receivers
    /// control insensitive and the others active.
    /// </summary>
    public void EnableControls(bool enabled)
    {
        Application.Invoke(delegate
        {
            RegisteredReceiversControl.Sensitive = FWUpgradePanel.UpgradeButtonEnabled = LinkParametersControl.Sensitive = SBusControl.Sensitive = enabled;

            if (enabled && !RegisteredReceiversControl.DeviceExisting)
            {
                RegisteredReceiversControl.Sensitive = false;
            }
        });
    }

    /// <summary>
    /// The approval popup also blocks the notebook while shown.
    /// </summary>
    protected void OnReceiversApprovalPopupShown(object sender, System.EventArgs e)
    {
        notebook1.Sensitive = false;
    }

    protected void OnReceiversApprovalPopupHidden(object sender, System.EventArgs e)
    {
        notebook1.Sensitive = true;
    }

    /// <summary>
    /// Asks the two configuration controls to close any popups they have open.
    /// </summary>
    public void ClosePopups()
    {
        LinkParametersControl.ClosePopups();
        SBusControl.ClosePopups();
    }
    /// <summary>
    /// Applies branded images and colours, hides the overlay popups, adds the page guard and sets
    /// the window title.
    /// </summary>
    private void ApplyBrandingSettings()
    {
		TabChangeImage.Pixbuf = Gdk.Pixbuf.LoadFromResource(BrandingResourceResolver.GetImageResourceId("1_tab_1_active")); 

        Gdk.Color color = new Gdk.Color();

        // Parse fills color from the theme string; the same Color instance is reused for the
        // notebook background below.
        Gdk.Color.Parse(BrandingResourceResolver.GetThemeProperty("MainBackground"), ref color);
        this.ModifyBg(StateType.Normal, color);

        // Popups start hidden and appear only when their Visible is set later.
        ReceiversApprovalPopup.Visible = PopupNotification.Visible = VersionAlertPopup.Visible = false;

        Gdk.Color.Parse(BrandingResourceResolver.GetThemeProperty("FixedBackground"), ref color);
        notebook1.ModifyBg(StateType.Normal, color);

        // While no transmitter is shown, any page switch is sent back to page 0.
        notebook1.SwitchPage += delegate(object o, SwitchPageArgs args)
        {
            if (!isConnected)
            {
                notebook1.Page = 0;
            }
        };

        // Example: trace and local mode give "(Trace,Local)"; with no modes the suffix is an empty
        // string.
        List<string> modeList = new List<string>();
        if (OperationMode.IsTraceMode)
        {
            modeList.Add("Trace");
        }
        if (OperationMode.IsShadowMode)
        {
            modeList.Add("Shadow");
        }
        if (OperationMode.Get() == OperationModeEnum.Local)
        {
            modeList.Add("Local");
        }

        string modeString = (modeList.Count == 0 ? "" : "("+string.Join(",",modeList.ToArray()) + ")");

        // The title uses the version of the entry assembly.
        Version version = System.Reflection.Assembly.GetEntryAssembly().GetName().Version;
        // Local mode puts all four version parts and the mode suffix into the five-placeholder
        // format; other modes use only Minor, Build and the suffix.
        if (OperationMode.Get() == OperationModeEnum.Local)
        {
            Title = string.Format(BrandingResourceResolver.GetString("MainWindowTitleFormat_5_Components"), version.Major, version.Minor, version.Build, version.Revision,modeString);
        }
        else
        {
            Title = string.Format(BrandingResourceResolver.GetString("MainWindowTitleFormat_3_Components"), version.Minor, version.Build,modeString);
        }
			
        if (OperationMode.Get() == OperationModeEnum.Local)
        {
            Title = string.Format(BrandingResourceResolver.GetString("MainWindowTitleFormat_5_Components"), version.Major, version.Minor, version.Build, version.Revision,modeString);
        }
        else
        {
            Title = string.Format(BrandingResourceResolver.GetString("MainWindowTitleFormat_3_Components"), version.Minor, version.Build, modeString);
        }
    }

    /// <summary>
    /// Builds the widget tree by hand. Pages are added in the order firmware, link configuration,
    /// fail-safe, so their positions 0 to 2 match TabLabels. The method ends by showing the window
    /// and wiring every handler.
    /// </summary>
    protected virtual void Build()
    {
        Stetic.Gui.Initialize(this);
        WidthRequest = 566;
        HeightRequest = 420;
        Name = "MainWindow";
        Title = "Connex";
        Icon = Gdk.Pixbuf.LoadFromResource("Connex.Branding.icons.icon.ico");
        WindowPosition = WindowPosition.CenterAlways;
        Resizable = false;
        AllowGrow = false;

        MainContentFixed = new Gtk.Fixed();
        MainContentFixed.WidthRequest = 550;
        MainContentFixed.Name = "MainContentFixed";
        MainContentFixed.HasWindow = false;

        notebook1 = new Gtk.Notebook();
        notebook1.WidthRequest = 552;
        notebook1.HeightRequest = 360;
        notebook1.CanFocus = true;
        notebook1.Name = "notebook1";
        notebook1.CurrentPage = 0;
        // Built-in tabs are hidden; the clickable header image takes their place.
        notebook1.ShowTabs = false;

        // firmware tab
        FWTabFixed = new Gtk.Fixed();
        FWTabFixed.Name = "FWTabFixed";
        FWTabFixed.HasWindow = false;

        InfoPanel1 = new Connex.InfoPanelControl();
        InfoPanel1.Events = Gdk.EventMask.ButtonPressMask;
        InfoPanel1.Name = "InfoPanel1";
        FWTabFixed.Add(InfoPanel1);
        // Setting X and Y on the FixedChild places the widget at those pixel coordinates in its
        // Fixed parent.
        Gtk.Fixed.FixedChild infoPanel1Child = (Gtk.Fixed.FixedChild)FWTabFixed[InfoPanel1];
        infoPanel1Child.X = 10;
        infoPanel1Child.Y = 5;

        NoConnectionImage = new Gtk.Image();
        NoConnectionImage.Name = "NoConnectionImage";
        NoConnectionImage.Pixbuf = Gdk.Pixbuf.LoadFromResource("Connex.Branding.images.FirmwareUpgrade.no_connection.png");
        FWTabFixed.Add(NoConnectionImage);
        Gtk.Fixed.FixedChild noConnectionChild = (Gtk.Fixed.FixedChild)FWTabFixed[NoConnectionImage];
        noConnectionChild.X = 170;
        noConnectionChild.Y = 190;

        FWUpgradePanel = new Connex.FWUpgradePanel();
        FWUpgradePanel.Events = Gdk.EventMask.ButtonPressMask;
        FWUpgradePanel.Name = "FWUpgradePanel";
        FWUpgradePanel.UpgradeButtonEnabled = true;
        FWTabFixed.Add(FWUpgradePanel);
        Gtk.Fixed.FixedChild upgradePanelChild = (Gtk.Fixed.FixedChild)FWTabFixed[FWUpgradePanel];
        upgradePanelChild.X = 10;
        upgradePanelChild.Y = 160;

        FWProgressPanel = new Connex.FWProgressPanel();
        FWProgressPanel.Events = Gdk.EventMask.ButtonPressMask;
        FWProgressPanel.Name = "FWProgressPanel";
        FWTabFixed.Add(FWProgressPanel);
        Gtk.Fixed.FixedChild progressPanelChild = (Gtk.Fixed.FixedChild)FWTabFixed[FWProgressPanel];
        progressPanelChild.X = 10;
        progressPanelChild.Y = 245;

        notebook1.Add(FWTabFixed);
        ((Gtk.Notebook.NotebookChild)notebook1[FWTabFixed]).TabFill = false;

        FirmwareUpdateLabel = new Gtk.Label();
        FirmwareUpdateLabel.Name = "FirmwareUpdateLabel";
        FirmwareUpdateLabel.LabelProp = "Firmware Update";
        notebook1.SetTabLabel(FWTabFixed, FirmwareUpdateLabel);
        FirmwareUpdateLabel.ShowAll();

        // link configuration tab
        LinkConfigTabFixed = new Gtk.Fixed();
        LinkConfigTabFixed.Name = "LinkConfigTabFixed";
        LinkConfigTabFixed.HasWindow = false;

        InfoPanel2 = new Connex.InfoPanelControl();
        InfoPanel2.Events = Gdk.EventMask.ButtonPressMask;
        InfoPanel2.Name = "InfoPanel2";
        LinkConfigTabFixed.Add(InfoPanel2);
        Gtk.Fixed.FixedChild infoPanel2Child = (Gtk.Fixed.FixedChild)LinkConfigTabFixed[InfoPanel2];
        infoPanel2Child.X = 10;
        infoPanel2Child.Y = 5;

        LinkParametersControl = new Connex.LinkParametersControl();
        LinkParametersControl.Events = Gdk.EventMask.ButtonPressMask;
        LinkParametersControl.Name = "LinkParametersControl";
        LinkConfigTabFixed.Add(LinkParametersControl);
        Gtk.Fixed.FixedChild linkParametersChild = (Gtk.Fixed.FixedChild)LinkConfigTabFixed[LinkParametersControl];
        linkParametersChild.X = 10;
        linkParametersChild.Y = 160;

        RegisteredReceiversControl = new Connex.RegisteredReceiversControl();
        // The receivers list starts disabled until EnableControls or ProgressControlVisibility
        // enables it.
        RegisteredReceiversControl.Sensitive = false;
        RegisteredReceiversControl.Events = Gdk.EventMask.ButtonPressMask;
        RegisteredReceiversControl.Name = "RegisteredReceiversControl";
        LinkConfigTabFixed.Add(RegisteredReceiversControl);
        Gtk.Fixed.FixedChild receiversChild = (Gtk.Fixed.FixedChild)LinkConfigTabFixed[RegisteredReceiversControl];
        receiversChild.X = 305;
        receiversChild.Y = 160;

        notebook1.Add(LinkConfigTabFixed);
        Gtk.Notebook.NotebookChild linkConfigPage = (Gtk.Notebook.NotebookChild)notebook1[LinkConfigTabFixed];
        // Position fixes the page index that OnTabClick and SelectTab use for this page.
        linkConfigPage.Position = 1;
        linkConfigPage.TabFill = false;

        LinkConfigurationLabel = new Gtk.Label();
        LinkConfigurationLabel.Name = "LinkConfigurationLabel";
        LinkConfigurationLabel.LabelProp = "Link Configuration";
        notebook1.SetTabLabel(LinkConfigTabFixed, LinkConfigurationLabel);
        LinkConfigurationLabel.ShowAll();

        // fail-safe tab
        FailSafeTabFixed = new Gtk.Fixed();
        FailSafeTabFixed.Name = "FailSafeTabFixed";
        FailSafeTabFixed.HasWindow = false;

        InfoPanel3 = new Connex.InfoPanelControl();
        InfoPanel3.Events = Gdk.EventMask.ButtonPressMask;
        InfoPanel3.Name = "InfoPanel3";
        FailSafeTabFixed.Add(InfoPanel3);
        Gtk.Fixed.FixedChild infoPanel3Child = (Gtk.Fixed.FixedChild)FailSafeTabFixed[InfoPanel3];
        infoPanel3Child.X = 10;
        infoPanel3Child.Y = 5;

        SBusControl = new Connex.SbusControl();
        SBusControl.Events = Gdk.EventMask.ButtonPressMask;
        SBusControl.Name = "SBusControl";
        FailSafeTabFixed.Add(SBusControl);
        Gtk.Fixed.FixedChild sbusChild = (Gtk.Fixed.FixedChild)FailSafeTabFixed[SBusControl];
        sbusChild.X = 10;
        sbusChild.Y = 160;

        notebook1.Add(FailSafeTabFixed);
        Gtk.Notebook.NotebookChild failSafePage = (Gtk.Notebook.NotebookChild)notebook1[FailSafeTabFixed];
        failSafePage.Position = 2;
        failSafePage.TabFill = false;

        label6 = new Gtk.Label();
        label6.Name = "label6";
        label6.LabelProp = "Fail-Safe";
        notebook1.SetTabLabel(FailSafeTabFixed, label6);
        label6.ShowAll();

        MainContentFixed.Add(notebook1);
        Gtk.Fixed.FixedChild notebookChild = (Gtk.Fixed.FixedChild)MainContentFixed[notebook1];
        notebookChild.X = 8;
        notebookChild.Y = 40;

        // tab header
        TabChangeEventbox = new Gtk.EventBox();
        // With VisibleWindow false the box paints nothing of its own but still receives button
        // presses, so the image inside shows through.
        TabChangeEventbox.WidthRequest = 550;
        TabChangeEventbox.HeightRequest = 41;
        TabChangeEventbox.Name = "TabChangeEventbox";
        TabChangeEventbox.VisibleWindow = false;

        TabChangeImage = new Gtk.Image();
        TabChangeImage.Name = "TabChangeImage";
        // This image is replaced by the branded one in ApplyBrandingSettings.
        TabChangeImage.Pixbuf = Gdk.Pixbuf.LoadFromResource("Connex.Branding.images.Tabs.1_tab_1_active.png");
        TabChangeEventbox.Add(TabChangeImage);

        MainContentFixed.Add(TabChangeEventbox);
        Gtk.Fixed.FixedChild eventboxChild = (Gtk.Fixed.FixedChild)MainContentFixed[TabChangeEventbox];
        eventboxChild.X = 8;
        eventboxChild.Y = 4;

        PopupNotification = new Connex.Popup();
        PopupNotification.Events = Gdk.EventMask.ButtonPressMask;
        PopupNotification.Name = "PopupNotification";
        MainContentFixed.Add(PopupNotification);
        Gtk.Fixed.FixedChild popupChild = (Gtk.Fixed.FixedChild)MainContentFixed[PopupNotification];
        popupChild.X = 135;
        popupChild.Y = 110;

        TabFirmwareUpgradeLabel = new Gtk.Label();
        TabFirmwareUpgradeLabel.Name = "TabFirmwareUpgradeLabel";
        TabFirmwareUpgradeLabel.LabelProp = "Firmware Upgrade";
        MainContentFixed.Add(TabFirmwareUpgradeLabel);
        Gtk.Fixed.FixedChild firmwareLabelChild = (Gtk.Fixed.FixedChild)MainContentFixed[TabFirmwareUpgradeLabel];
        // These label positions are replaced in the constructor by platform-specific ones.
        firmwareLabelChild.X = 20;
        firmwareLabelChild.Y = 17;

        TabLinkConfigLabel = new Gtk.Label();
        TabLinkConfigLabel.Name = "TabLinkConfigLabel";
        TabLinkConfigLabel.Xalign = 0F;
        TabLinkConfigLabel.LabelProp = "Link Configuration";
        MainContentFixed.Add(TabLinkConfigLabel);
        Gtk.Fixed.FixedChild linkLabelChild = (Gtk.Fixed.FixedChild)MainContentFixed[TabLinkConfigLabel];
        linkLabelChild.X = 162;
        linkLabelChild.Y = 14;

        TabFailSafeLabel = new Gtk.Label();
        TabFailSafeLabel.Name = "TabFailSafeLabel";
        TabFailSafeLabel.LabelProp = "Fail-Safe";
        MainContentFixed.Add(TabFailSafeLabel);
        Gtk.Fixed.FixedChild failSafeLabelChild = (Gtk.Fixed.FixedChild)MainContentFixed[TabFailSafeLabel];
        failSafeLabelChild.X = 307;
        failSafeLabelChild.Y = 14;

        ReceiversApprovalPopup = new Connex.ApprovalPopup();
        ReceiversApprovalPopup.Events = Gdk.EventMask.ButtonPressMask;
        ReceiversApprovalPopup.Name = "ReceiversApprovalPopup";
        MainContentFixed.Add(ReceiversApprovalPopup);
        Gtk.Fixed.FixedChild approvalChild = (Gtk.Fixed.FixedChild)MainContentFixed[ReceiversApprovalPopup];
        approvalChild.X = 50;
        approvalChild.Y = 110;

        VersionAlertPopup = new Connex.VersionAlertPopup();
        VersionAlertPopup.Events = Gdk.EventMask.ButtonPressMask;
        VersionAlertPopup.Name = "VersionAlertPopup";
        MainContentFixed.Add(VersionAlertPopup);
        Gtk.Fixed.FixedChild versionAlertChild = (Gtk.Fixed.FixedChild)MainContentFixed[VersionAlertPopup];
        versionAlertChild.X = 50;
        versionAlertChild.Y = 110;

        // ShowAll reveals every child, so the widgets that must start hidden are hidden only after
        // it.
        Add(MainContentFixed);
        if (Child != null)
        {
            Child.ShowAll();
        }
        DefaultWidth = 586;
        DefaultHeight = 448;
        NoConnectionImage.Hide();
        FWUpgradePanel.Hide();
        FWProgressPanel.Hide();
        PopupNotification.Hide();
        TabLinkConfigLabel.Hide();
        TabFailSafeLabel.Hide();
        ReceiversApprovalPopup.Hide();
        VersionAlertPopup.Hide();
        // Showing here realizes the window, which the constructor relies on when it reads
        // GdkWindow.
        Show();

        // Handlers are attached only after every widget exists and the window is shown.
        DeleteEvent += OnDeleteEvent;
        FWUpgradePanel.UpgradeButtonClick += OnFwUpgradePanelUpgradeButtonClick;
        FWUpgradePanel.CheckForNewVersion += OnFWUpgradePanelCheckForNewVersion;
        LinkParametersControl.RestoreAllClick += OnLinkParametersControlRestoreAllClick;
        LinkParametersControl.UpgradeClick += OnLinkParametersControlUpgradeClick;
        RegisteredReceiversControl.ButtonClick += OnRegisteredReceiversControlButtonClick;
        RegisteredReceiversControl.DeleteSingleReceiverClick += OnRegisteredReceiversControlDeleteSingleReceiverClick;
        SBusControl.UpdateClick += OnSBusControlUpdateClick;
        TabChangeEventbox.ButtonPressEvent += OnTabChangeEventboxButtonPressEvent;
        PopupNotification.Shown += OnPopupNotificationShown;
        PopupNotification.Hidden += OnPopupNotificationHidden;
        ReceiversApprovalPopup.OkClick += OnReceiversApprovalPopupOkClick;
        ReceiversApprovalPopup.Shown += OnReceiversApprovalPopupShown;
        ReceiversApprovalPopup.Hidden += OnReceiversApprovalPopupHidden;
        VersionAlertPopup.UpgradeClick += OnVersionAlertPopupUpgradeClick;
        VersionAlertPopup.NotNowClick += OnVersionAlertPopupNotNowClick;
    }

}
