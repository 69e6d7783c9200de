/*
 * Shows a confirmation panel with a warning icon, a message and two image buttons, all at fixed
 * pixel positions, and starts hidden. Build creates and places every child and connects the hover
 * and press handlers. The constructor then swaps in branding-resolved images. InitializeUI is not
 * called from the constructor, so colors, fonts and the platform label offsets apply only once a
 * caller invokes it. Hovering either button swaps its image between green and blue. Cancel hides
 * the panel, while OK only raises OkClick, and each time the panel is shown the message is moved
 * according to Single.
 */
using System;
using System.ComponentModel;

using Gtk;
using Gdk;

using Shared;

namespace Connex
{
	[ToolboxItem(true)]
	public class ApprovalPopup : Bin
	{
		/// <summary>
		/// Raised with the button-press args passed as the EventArgs; the popup stays visible
		/// unless a subscriber hides it.
		/// </summary>
		public event EventHandler OkClick;
		/// <summary>
		/// Read only when the widget is shown: true puts the message at x 167 and false at x 140,
		/// so set it before showing.
		/// </summary>
		public bool Single;
		public int ReceiverIndex;

		private Gtk.Fixed PopupFixed;
		private Gtk.Image BackgroundImage;
		private Gtk.Label PopupText;
		private Gtk.EventBox CancelEventbox;
		private Gtk.Image CancelImage;
		private Gtk.EventBox OkEventbox;
		private Gtk.Image OkImage;
		private Gtk.Label OkLabel;
		private Gtk.Label CancelLabel;
		private Gtk.Image image4;

		/// <summary>
		/// Build must run first because it creates the images that the following lines overwrite;
		/// the branding resolver's images replace the fixed resource names Build loaded, and both
		/// buttons start green.
		/// </summary>
		public ApprovalPopup() {
			this.Build();
			Shown += new EventHandler(this.ApprovalPopup_Shown);
			this.BackgroundImage.Pixbuf = Gdk.Pixbuf.LoadFromResource(BrandingResourceResolver.GetImageResourceId("UAVpopup - wider"));
			this.CancelImage.Pixbuf = Gdk.Pixbuf.LoadFromResource(BrandingResourceResolver.GetImageResourceId("update_button_green"));
			this.OkImage.Pixbuf = Gdk.Pixbuf.LoadFromResource(BrandingResourceResolver.GetImageResourceId("update_button_green"));
			
			this.image4.Pixbuf = Gdk.Pixbuf.LoadFromResource(BrandingResourceResolver.GetImageResourceId("Exclamation"));
		}

		/// <summary>
		/// Sets grey header text and white bold button labels. Both labels end at y 79 on Windows
		/// and y 81 elsewhere, replacing Build's 81 for OK and 79 for Cancel; the x values repeat
		/// Build's.
		/// </summary>
		public void InitializeUI() {
			this.PopupText.ModifyFg(StateType.Normal, new Color(135,135,135));
			this.PopupText.ModifyFont(FontCreator.GetHeaderFont(12));

			this.OkLabel.ModifyFg(StateType.Normal, new Color(255,255,255));
			this.PopupFixed.Move(this.OkLabel, 213, Utils.IsItWindows()?79:81);
			this.OkLabel.ModifyFont(FontCreator.GetBoldFont());

			this.CancelLabel.ModifyFg(StateType.Normal, new Color(255,255,255));
			this.PopupFixed.Move(this.CancelLabel, 343, Utils.IsItWindows()?79:81);
			this.CancelLabel.ModifyFont(FontCreator.GetBoldFont());
		}

		/// <summary>
		/// Runs on each Shown signal and overrides Build's placement of the message at (167, 25): y
		/// becomes 22 and x depends on Single, so a change to Single takes effect the next time the
		/// widget is shown.
		/// </summary>
		private void ApprovalPopup_Shown(object sender, EventArgs e)
		{
			this.PopupFixed.Move(this.PopupText, Single ? 167 : 140, 22);
		}

		public string Text{
			get {
				return (this.PopupText.Text);
			}
			set {
				this.PopupText.Text = value;
			}
		}

		/// <summary>
		/// Cancel only hides the panel; no event reports the dismissal to the owner.
		/// </summary>
		protected void OnCancelEventboxButtonPressEvent(object o, ButtonPressEventArgs args)
		{
			this.Visible = false;
		}

		/// <summary>
		/// The null check skips the call when nobody has subscribed.
		/// </summary>
		protected void OnOkEventboxButtonPressEvent(object o, ButtonPressEventArgs args)
		{
			if (OkClick != null) {
				OkClick(this, args);
			}
		}

		/// <summary>
		/// Entering the OK box loads the blue image and leaving restores green; the pixbuf is
		/// reloaded from the resource on every crossing.
		/// </summary>
		protected void OnOkEventboxEnterNotifyEvent(object o, EnterNotifyEventArgs args)
		{
			this.OkImage.Pixbuf = Gdk.Pixbuf.LoadFromResource(BrandingResourceResolver.GetImageResourceId("update_button_blue"));
		}

		protected void OnOkEventboxLeaveNotifyEvent(object o, LeaveNotifyEventArgs args)
		{
			this.OkImage.Pixbuf = Gdk.Pixbuf.LoadFromResource(BrandingResourceResolver.GetImageResourceId("update_button_green"));
		}

		/// <summary>
		/// Same hover swap as for OK, applied to the Cancel image.
		/// </summary>
		protected void OnCancelEventboxEnterNotifyEvent(object o, EnterNotifyEventArgs args)
		{
			this.CancelImage.Pixbuf = Gdk.Pixbuf.LoadFromResource(BrandingResourceResolver.GetImageResourceId("update_button_blue"));
		}

		protected void OnCancelEventboxLeaveNotifyEvent(object o, LeaveNotifyEventArgs args)
		{
			this.CancelImage.Pixbuf = Gdk.Pixbuf.LoadFromResource(BrandingResourceResolver.GetImageResourceId("update_button_green"));
		}

		/// <summary>
		/// Adds the background image first and every other child after it, each at fixed pixel
		/// coordinates inside PopupFixed, then hides the panel and connects the handlers.
		/// </summary>
		protected virtual void Build()
		{
			Stetic.Gui.Initialize(this);
			Stetic.BinContainer.Attach(this);
			this.Name = "Connex.ApprovalPopup";

			this.PopupFixed = new Gtk.Fixed();
			this.PopupFixed.Name = "PopupFixed";
			// Without its own window, the Fixed draws its children directly on the popup's parent
			// window.
			this.PopupFixed.HasWindow = false;

			this.BackgroundImage = new Gtk.Image();
			this.BackgroundImage.Name = "BackgroundImage";
			this.BackgroundImage.Pixbuf = Gdk.Pixbuf.LoadFromResource("Connex.Branding.images.UAVpopup - wider.png");
			this.PopupFixed.Add(this.BackgroundImage);

			this.PopupText = new Gtk.Label();
			this.PopupText.Name = "PopupText";
			this.PopupText.LabelProp = "label1";
			this.PopupFixed.Add(this.PopupText);
			Gtk.Fixed.FixedChild popupTextChild = (Gtk.Fixed.FixedChild)this.PopupFixed[this.PopupText];
			popupTextChild.X = 167;
			popupTextChild.Y = 25;

			this.CancelEventbox = new Gtk.EventBox();
			this.CancelEventbox.WidthRequest = 105;
			this.CancelEventbox.HeightRequest = 25;
			this.CancelEventbox.Name = "CancelEventbox";
			// AboveChild puts the box's input window over the image so presses and crossings reach
			// the box's handlers; VisibleWindow false keeps it from painting a background over the
			// popup art.
			this.CancelEventbox.AboveChild = true;
			this.CancelEventbox.VisibleWindow = false;

			this.CancelImage = new Gtk.Image();
			this.CancelImage.Name = "CancelImage";
			this.CancelImage.Pixbuf = Gdk.Pixbuf.LoadFromResource("Connex.Branding.images.LinkParameters.update_button_green.png");
			this.CancelEventbox.Add(this.CancelImage);
			this.PopupFixed.Add(this.CancelEventbox);
			Gtk.Fixed.FixedChild cancelEventboxChild = (Gtk.Fixed.FixedChild)this.PopupFixed[this.CancelEventbox];
			cancelEventboxChild.X = 313;
			cancelEventboxChild.Y = 75;

			this.OkEventbox = new Gtk.EventBox();
			this.OkEventbox.WidthRequest = 105;
			this.OkEventbox.HeightRequest = 25;
			this.OkEventbox.Name = "OkEventbox";
			this.OkEventbox.AboveChild = true;
			this.OkEventbox.VisibleWindow = false;

			this.OkImage = new Gtk.Image();
			this.OkImage.Name = "OkImage";
			this.OkImage.Pixbuf = Gdk.Pixbuf.LoadFromResource("Connex.Branding.images.LinkParameters.update_button_green.png");
			this.OkEventbox.Add(this.OkImage);
			this.PopupFixed.Add(this.OkEventbox);
			Gtk.Fixed.FixedChild okEventboxChild = (Gtk.Fixed.FixedChild)this.PopupFixed[this.OkEventbox];
			okEventboxChild.X = 170;
			okEventboxChild.Y = 75;

			this.OkLabel = new Gtk.Label();
			this.OkLabel.Name = "OkLabel";
			this.OkLabel.LabelProp = "OK";
			this.PopupFixed.Add(this.OkLabel);
			Gtk.Fixed.FixedChild okLabelChild = (Gtk.Fixed.FixedChild)this.PopupFixed[this.OkLabel];
			okLabelChild.X = 213;
			okLabelChild.Y = 81;

			this.CancelLabel = new Gtk.Label();
			this.CancelLabel.Name = "CancelLabel";
			this.CancelLabel.LabelProp = "Cancel";
			this.PopupFixed.Add(this.CancelLabel);
			Gtk.Fixed.FixedChild cancelLabelChild = (Gtk.Fixed.FixedChild)this.PopupFixed[this.CancelLabel];
			cancelLabelChild.X = 343;
			cancelLabelChild.Y = 79;

			this.image4 = new Gtk.Image();
			this.image4.Name = "image4";
			this.image4.Pixbuf = Gdk.Pixbuf.LoadFromResource("Connex.Branding.images.Exclamation.png");
			this.PopupFixed.Add(this.image4);
			Gtk.Fixed.FixedChild imageChild = (Gtk.Fixed.FixedChild)this.PopupFixed[this.image4];
			imageChild.X = 36;
			imageChild.Y = 19;

			this.Add(this.PopupFixed);
			// ShowAll makes every inner widget visible ahead of time, while hiding the popup
			// itself keeps the whole panel off screen until a caller shows it.
			if (this.Child != null) {
				this.Child.ShowAll();
			}
			this.Hide();
			// Handlers are connected only after the layout exists; each box drives its own image
			// swap and its own press action.
			this.CancelEventbox.ButtonPressEvent += new Gtk.ButtonPressEventHandler(this.OnCancelEventboxButtonPressEvent);
			this.CancelEventbox.EnterNotifyEvent += new Gtk.EnterNotifyEventHandler(this.OnCancelEventboxEnterNotifyEvent);
			this.CancelEventbox.LeaveNotifyEvent += new Gtk.LeaveNotifyEventHandler(this.OnCancelEventboxLeaveNotifyEvent);
			this.OkEventbox.ButtonPressEvent += new Gtk.ButtonPressEventHandler(this.OnOkEventboxButtonPressEvent);
			this.OkEventbox.EnterNotifyEvent += new Gtk.EnterNotifyEventHandler(this.OnOkEventboxEnterNotifyEvent);
			this.OkEventbox.LeaveNotifyEvent += new Gtk.LeaveNotifyEventHandler(this.OnOkEventboxLeaveNotifyEvent);
		}
	}
}
