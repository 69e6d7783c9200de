/*
 * Presents an update prompt with Upgrade and Not now image buttons that switches in place to a
 * download view with a progress bar and percentage. Build lays out both views at fixed positions,
 * leaves only the button view's widgets visible and hides the whole panel. The constructor then
 * swaps in branding images. Whenever the panel or its background is shown, the button view is
 * restored and the message is chosen from ForceDownload. Pressing Upgrade switches to the download
 * view and raises UpgradeClick, and progress is then pushed in through OnProgress; pressing Not
 * now only raises NotNowClick.
 */
using System;
using System.ComponentModel;

using Gtk;
using Gdk;

using Shared;

namespace Connex
{
	[ToolboxItem(true)]
	public class VersionAlertPopup : Bin
	{
		/// <summary>
		/// Raised by the Not now box with the button-press args; the popup does not hide itself, so
		/// the subscriber decides what happens next.
		/// </summary>
		public event EventHandler NotNowClick;
		/// <summary>
		/// Raised after the panel has already switched to its download view, so a subscriber that
		/// starts the download already has the progress widgets on screen.
		/// </summary>
		public event EventHandler UpgradeClick;
		/// <summary>
		/// Chooses the message when shown: true gives the mandatory-upgrade text and false gives
		/// the recommendation. Set it before showing, because the text is chosen only in the Shown
		/// handler.
		/// </summary>
		public bool ForceDownload;

		private Gtk.Fixed VersionAlertFixed;
		private Gtk.Image VersionAlertPopupBackground;
		private Gtk.Label PopupTextLabel;
		private Gtk.EventBox UpgradeEventbox;
		private Gtk.Image UpgradeImage;
		private Gtk.EventBox CancelEventbox;
		private Gtk.Image CancelImage;
		private Gtk.Label UpgradeLabel;
		private Gtk.Label NotnowLabel;
		private Gtk.ProgressBar AppDownloadProgress;
		private Gtk.Label PercentLabel;
		private Gtk.Label DownloadingLabel;

		/// <summary>
		/// Build runs first to create the images; the following lines replace the resource images
		/// Build loaded with branding-resolved ones. The Shown handler attached here is the same
		/// one Build attaches to the background image.
		/// </summary>
		public VersionAlertPopup()
		{
			this.Build(); 
		  	this.Shown += new EventHandler(OnVersionAlertPopupBackgroundShown);
			this.VersionAlertPopupBackground.Pixbuf = Gdk.Pixbuf.LoadFromResource(BrandingResourceResolver.GetImageResourceId("UAVpopup - wider"));
			this.UpgradeImage.Pixbuf = Gdk.Pixbuf.LoadFromResource(BrandingResourceResolver.GetImageResourceId("update_button_green"));
			this.CancelImage.Pixbuf = Gdk.Pixbuf.LoadFromResource(BrandingResourceResolver.GetImageResourceId("update_button_green"));
		}

		/// <summary>
		/// Changes only fonts, the white label color and label positions. Upgrade and Not now sit
		/// at y 84 on Windows and y 85 elsewhere, and the x values equal those from Build.
		/// </summary>
		public void InitializeUI() {
			this.PopupTextLabel.ModifyFont(FontCreator.GetHeaderFont(10));

			this.UpgradeLabel.ModifyFg(StateType.Normal, new Color(255,255,255));
			this.VersionAlertFixed.Move(this.UpgradeLabel, 143, Utils.IsItWindows()?84:85);
			this.UpgradeLabel.ModifyFont(FontCreator.GetBoldFont());

			this.NotnowLabel.ModifyFg(StateType.Normal, new Color(255,255,255));
			this.VersionAlertFixed.Move(this.NotnowLabel, 280, Utils.IsItWindows()?84:85);
			this.NotnowLabel.ModifyFont(FontCreator.GetBoldFont());

			this.DownloadingLabel.ModifyFont(FontCreator.GetBoldFont());
			this.PercentLabel.ModifyFont(FontCreator.GetBoldFont());
		}

		public string Text{
			get {
				return (this.PopupTextLabel.Text);
			}
			set {
				this.PopupTextLabel.Text = value;
			}
		}

		protected void OnUpgradeEventboxEnterNotifyEvent(object o, EnterNotifyEventArgs args)
		{
			this.UpgradeImage.Pixbuf = Gdk.Pixbuf.LoadFromResource(BrandingResourceResolver.GetImageResourceId("update_button_blue"));
		}

		protected void OnUpgradeEventboxLeaveNotifyEvent(object o, LeaveNotifyEventArgs args)
		{
			this.UpgradeImage.Pixbuf = Gdk.Pixbuf.LoadFromResource(BrandingResourceResolver.GetImageResourceId("update_button_green"));
		}

		/// <summary>
		/// The view switches before UpgradeClick is raised, so the hidden buttons take no further
		/// presses while the download view shows; with no subscriber, only the view changes.
		/// </summary>
		protected void OnUpgradeEventboxButtonPressEvent(object o, ButtonPressEventArgs args)
		{
			this.Visibility(true);
			if (UpgradeClick != null) {
				UpgradeClick(this, args);
			}
		}

		protected void OnCancelEventboxButtonPressEvent(object o, ButtonPressEventArgs args)
		{
			if (NotNowClick != null) {
				NotNowClick(this, args);
			}
		}

		protected void OnCancelEventboxLeaveNotifyEvent(object o, LeaveNotifyEventArgs args)
		{
			this.CancelImage.Pixbuf = Gdk.Pixbuf.LoadFromResource(BrandingResourceResolver.GetImageResourceId("update_button_green"));
		}

		protected void OnCancelEventboxEnterNotifyEvent(object o, EnterNotifyEventArgs args)
		{
			this.CancelImage.Pixbuf = Gdk.Pixbuf.LoadFromResource(BrandingResourceResolver.GetImageResourceId("update_button_blue"));
		}

		/// <summary>
		/// Switches between the two views. When isUpgrading is true, it hides both buttons, their
		/// labels and the message, and shows the progress bar, the percentage and the Downloading
		/// label; false does the reverse.
		/// </summary>
		public void Visibility(bool isUpgrading)
		{
			// The chained assignment gives all four button-view widgets the same value,
			// !isUpgrading.
			this.UpgradeEventbox.Visible = this.CancelEventbox.Visible = this.UpgradeLabel.Visible = this.NotnowLabel.Visible = !isUpgrading;
			this.PopupTextLabel.Visible = !isUpgrading;
				
			this.AppDownloadProgress.Visible = this.PercentLabel.Visible = this.DownloadingLabel.Visible = isUpgrading;
		}

		/// <summary>
		/// Percent is on a 0–100 scale: 45 gives a fraction of 45 / 100 = 0.45 and the label "45%".
		/// The value is passed on without clamping.
		/// </summary>
		public void OnProgress(int percent) 
		{
			// The cast to double keeps the division from truncating, since integer 45 / 100 would
			// be 0.
			this.AppDownloadProgress.Fraction = ((double)percent / 100);
			this.PercentLabel.Text = percent+"%";
		}

		/// <summary>
		/// Attached to both this widget's Shown and the background image's Shown, so it may run
		/// twice when the panel appears. Each run gives the same result: it returns to the button
		/// view and rewrites Text, replacing any text a caller set before showing.
		/// </summary>
		protected void OnVersionAlertPopupBackgroundShown(object sender, System.EventArgs e)
		{
			this.Visibility(false);
			if (ForceDownload) {
				this.Text = "Your version of CONNEX Management application is old!\nPlease upgrade to continue using the application.";
			} else {
				this.Text = "A newer version of CONNEX Management application is available.\nWe recommend upgrading to keep your CONNEX fully compatible.";
			} 
		}

		/// <summary>
		/// Builds both views inside one Fixed. The background goes in first, followed by the
		/// message, the two event boxes with their button images, their labels, and the download
		/// view's progress bar and labels, each at a fixed pixel position.
		/// </summary>
		protected virtual void Build()
		{
			Stetic.Gui.Initialize(this);
			Stetic.BinContainer.Attach(this);
			this.Name = "Connex.VersionAlertPopup";

			this.VersionAlertFixed = new Gtk.Fixed();
			this.VersionAlertFixed.Name = "VersionAlertFixed";
			this.VersionAlertFixed.HasWindow = false;

			this.VersionAlertPopupBackground = new Gtk.Image();
			this.VersionAlertPopupBackground.Name = "VersionAlertPopupBackground";
			this.VersionAlertPopupBackground.Pixbuf = Gdk.Pixbuf.LoadFromResource("Connex.Branding.images.UAVpopup - wider.png");
			this.VersionAlertFixed.Add(this.VersionAlertPopupBackground);

			this.PopupTextLabel = new Gtk.Label();
			this.PopupTextLabel.Name = "PopupTextLabel";
			this.VersionAlertFixed.Add(this.PopupTextLabel);
			Gtk.Fixed.FixedChild popupTextChild = (Gtk.Fixed.FixedChild)this.VersionAlertFixed[this.PopupTextLabel];
			popupTextChild.X = 22;
			popupTextChild.Y = 26;

			this.UpgradeEventbox = new Gtk.EventBox();
			this.UpgradeEventbox.WidthRequest = 105;
			this.UpgradeEventbox.HeightRequest = 25;
			this.UpgradeEventbox.Name = "UpgradeEventbox";
			// AboveChild lets the box catch presses and crossings over its image; with
			// VisibleWindow false it paints nothing of its own.
			this.UpgradeEventbox.AboveChild = true;
			this.UpgradeEventbox.VisibleWindow = false;

			this.UpgradeImage = new Gtk.Image();
			this.UpgradeImage.Name = "UpgradeImage";
			this.UpgradeImage.Pixbuf = Gdk.Pixbuf.LoadFromResource("Connex.Branding.images.LinkParameters.update_button_green.png");
			this.UpgradeEventbox.Add(this.UpgradeImage);
			this.VersionAlertFixed.Add(this.UpgradeEventbox);
			Gtk.Fixed.FixedChild upgradeEventboxChild = (Gtk.Fixed.FixedChild)this.VersionAlertFixed[this.UpgradeEventbox];
			upgradeEventboxChild.X = 114;
			upgradeEventboxChild.Y = 80;

			this.CancelEventbox = new Gtk.EventBox();
			this.CancelEventbox.WidthRequest = 105;
			this.CancelEventbox.HeightRequest = 25;
			this.CancelEventbox.Name = "CancelEventbox";
			this.CancelEventbox.AboveChild = true;
			this.CancelEventbox.VisibleWindow = false;

			this.CancelImage = new Gtk.Image();
			this.CancelImage.Name = "CancelImage";
			this.CancelImage.Pixbuf = Gdk.Pixbuf.LoadFromResource("Connex.Branding.images.LinkParameters.update_button_green.png");
			this.CancelEventbox.Add(this.CancelImage);
			this.VersionAlertFixed.Add(this.CancelEventbox);
			Gtk.Fixed.FixedChild cancelEventboxChild = (Gtk.Fixed.FixedChild)this.VersionAlertFixed[this.CancelEventbox];
			cancelEventboxChild.X = 256;
			cancelEventboxChild.Y = 80;

			this.UpgradeLabel = new Gtk.Label();
			this.UpgradeLabel.Name = "UpgradeLabel";
			this.UpgradeLabel.LabelProp = "Upgrade";
			this.VersionAlertFixed.Add(this.UpgradeLabel);
			Gtk.Fixed.FixedChild upgradeLabelChild = (Gtk.Fixed.FixedChild)this.VersionAlertFixed[this.UpgradeLabel];
			upgradeLabelChild.X = 143;
			upgradeLabelChild.Y = 85;

			this.NotnowLabel = new Gtk.Label();
			this.NotnowLabel.Name = "NotnowLabel";
			this.NotnowLabel.LabelProp = "Not now";
			this.VersionAlertFixed.Add(this.NotnowLabel);
			Gtk.Fixed.FixedChild notnowLabelChild = (Gtk.Fixed.FixedChild)this.VersionAlertFixed[this.NotnowLabel];
			notnowLabelChild.X = 280;
			notnowLabelChild.Y = 85;

			this.AppDownloadProgress = new Gtk.ProgressBar();
			// The bar is 380 pixels wide starting at x 31, so it ends at x 411, left of the
			// percentage label at x 420.
			this.AppDownloadProgress.WidthRequest = 380;
			this.AppDownloadProgress.Name = "AppDownloadProgress";
			this.VersionAlertFixed.Add(this.AppDownloadProgress);
			Gtk.Fixed.FixedChild progressChild = (Gtk.Fixed.FixedChild)this.VersionAlertFixed[this.AppDownloadProgress];
			progressChild.X = 31;
			progressChild.Y = 50;

			this.PercentLabel = new Gtk.Label();
			this.PercentLabel.Name = "PercentLabel";
			this.PercentLabel.LabelProp = "0%";
			this.VersionAlertFixed.Add(this.PercentLabel);
			Gtk.Fixed.FixedChild percentLabelChild = (Gtk.Fixed.FixedChild)this.VersionAlertFixed[this.PercentLabel];
			percentLabelChild.X = 420;
			percentLabelChild.Y = 52;

			this.DownloadingLabel = new Gtk.Label();
			this.DownloadingLabel.Name = "DownloadingLabel";
			this.DownloadingLabel.LabelProp = "Downloading";
			this.VersionAlertFixed.Add(this.DownloadingLabel);
			Gtk.Fixed.FixedChild downloadingLabelChild = (Gtk.Fixed.FixedChild)this.VersionAlertFixed[this.DownloadingLabel];
			downloadingLabelChild.X = 190;
			downloadingLabelChild.Y = 21;

			this.Add(this.VersionAlertFixed);
			if (this.Child != null) {
				this.Child.ShowAll();
			}
			// ShowAll made every child visible, so the download-view widgets are hidden again here
			// to start in the button view before the whole panel is hidden.
			this.AppDownloadProgress.Hide();
			this.PercentLabel.Hide();
			this.DownloadingLabel.Hide();
			this.Hide();
			this.VersionAlertPopupBackground.Shown += new System.EventHandler(this.OnVersionAlertPopupBackgroundShown);
			this.UpgradeEventbox.EnterNotifyEvent += new Gtk.EnterNotifyEventHandler(this.OnUpgradeEventboxEnterNotifyEvent);
			this.UpgradeEventbox.LeaveNotifyEvent += new Gtk.LeaveNotifyEventHandler(this.OnUpgradeEventboxLeaveNotifyEvent);
			this.UpgradeEventbox.ButtonPressEvent += new Gtk.ButtonPressEventHandler(this.OnUpgradeEventboxButtonPressEvent);
			this.CancelEventbox.ButtonPressEvent += new Gtk.ButtonPressEventHandler(this.OnCancelEventboxButtonPressEvent);
			this.CancelEventbox.LeaveNotifyEvent += new Gtk.LeaveNotifyEventHandler(this.OnCancelEventboxLeaveNotifyEvent);
			this.CancelEventbox.EnterNotifyEvent += new Gtk.EnterNotifyEventHandler(this.OnCancelEventboxEnterNotifyEvent);
		}
	}
}
