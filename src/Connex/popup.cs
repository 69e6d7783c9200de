/*
 * Shows a small notice with a result icon, a message and a single OK image button, all at fixed
 * positions. Build lays the notice out and hides it. The constructor swaps in branding images, and
 * InitializeUI applies theme colors, fonts and platform offsets. Callers set Text and ResultImage
 * before showing it, and pressing OK hides the panel.
 */
using System.ComponentModel;

using Gtk;
using Gdk;

using Shared;

namespace Connex {
	[ToolboxItem(true)]
	public class Popup : Bin {

		private Gtk.Fixed Popupfixed;
		private Gtk.Image PopupBackground;
		private Gtk.Image PopupImageResult;
		private Gtk.Label PopupText;
		private Gtk.EventBox OkEventbox;
		private Gtk.Image PopupButton;
		private Gtk.Label OkText;

		/// <summary>
		/// Build creates the images first; these lines then replace its fixed resource images with
		/// the branding-resolved background, OK icon and button art.
		/// </summary>
		public Popup() {
			this.Build();
			this.PopupBackground.Pixbuf = Gdk.Pixbuf.LoadFromResource(BrandingResourceResolver.GetImageResourceId("pop-up_back"));
			this.PopupImageResult.Pixbuf = Gdk.Pixbuf.LoadFromResource(BrandingResourceResolver.GetImageResourceId("UAVok"));
			this.PopupButton.Pixbuf = Gdk.Pixbuf.LoadFromResource(BrandingResourceResolver.GetImageResourceId("pop-up_button_small"));
		}

		/// <summary>
		/// OkText is set white first, but the later ModifyFg calls with the theme color replace
		/// that, so both labels end in the MainForeground color. The message moves to y 40 on
		/// Windows and y 44 elsewhere (Build used 45) and gets a 12- or 13-point header font; the
		/// OK label sits at y 66 or 67.
		/// </summary>
		public void InitializeUI() {
			this.OkText.ModifyFg(StateType.Normal, new Color(255,255,255));

			this.Popupfixed.Move(this.OkText, 236, Utils.IsItWindows()?66:67);
			// Black is the starting value; Parse fills it from the theme string looked up under
			// MainForeground.
			Color foreColor = new Color(0,0,0);
			Gdk.Color.Parse(BrandingResourceResolver.GetThemeProperty("MainForeground"), ref foreColor);
			this.PopupText.ModifyFg(StateType.Normal, foreColor);
			this.OkText.ModifyFg(StateType.Normal, foreColor);
			this.Popupfixed.Move(this.PopupText, 45, Utils.IsItWindows()?40:44);
			this.PopupText.ModifyFont(FontCreator.GetHeaderFont(Utils.IsItWindows()?12:13));

			this.OkText.ModifyFg(StateType.Normal, foreColor);
			this.OkText.ModifyFont(FontCreator.GetNormalFont());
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
		/// Gets or sets the icon's pixbuf directly, replacing the OK image the constructor loads.
		/// </summary>
		public Gdk.Pixbuf ResultImage {
			get {
				return this.PopupImageResult.Pixbuf;
			}
			set {
				this.PopupImageResult.Pixbuf = value;
		   }
		}

		/// <summary>
		/// Hiding is queued through Gtk.Application.Invoke, so it happens on the GTK main loop
		/// after this press handler returns rather than inside it.
		/// </summary>
		protected void OnOkEventboxButtonPressEvent(object o, ButtonPressEventArgs args)
		{Gtk.Application.Invoke(delegate{
			this.Visible = false;
		});}

		protected virtual void Build()
		{
			Stetic.Gui.Initialize(this);
			Stetic.BinContainer.Attach(this);
			this.Name = "Connex.Popup";

			this.Popupfixed = new Gtk.Fixed();
			this.Popupfixed.Name = "Popupfixed";
			this.Popupfixed.HasWindow = false;

			this.PopupBackground = new Gtk.Image();
			this.PopupBackground.Name = "PopupBackground";
			this.PopupBackground.Pixbuf = Gdk.Pixbuf.LoadFromResource("Connex.Branding.images.pop-up_back.png");
			this.Popupfixed.Add(this.PopupBackground);

			this.PopupImageResult = new Gtk.Image();
			this.PopupImageResult.Name = "PopupImageResult";
			this.PopupImageResult.Pixbuf = Gdk.Pixbuf.LoadFromResource("Connex.Branding.images.UAVok.png");
			this.Popupfixed.Add(this.PopupImageResult);
			Gtk.Fixed.FixedChild imageResultChild = (Gtk.Fixed.FixedChild)this.Popupfixed[this.PopupImageResult];
			imageResultChild.X = 224;
			imageResultChild.Y = 29;

			this.PopupText = new Gtk.Label();
			this.PopupText.Name = "PopupText";
			this.PopupText.LabelProp = "Upgrade Succeeded!";
			this.Popupfixed.Add(this.PopupText);
			Gtk.Fixed.FixedChild popupTextChild = (Gtk.Fixed.FixedChild)this.Popupfixed[this.PopupText];
			popupTextChild.X = 45;
			popupTextChild.Y = 45;

			this.OkEventbox = new Gtk.EventBox();
			this.OkEventbox.WidthRequest = 55;
			this.OkEventbox.HeightRequest = 20;
			this.OkEventbox.Name = "OkEventbox";
			// AboveChild makes the 55 by 20 box receive presses over the button image;
			// VisibleWindow false stops it from painting a background.
			this.OkEventbox.AboveChild = true;
			this.OkEventbox.VisibleWindow = false;

			this.PopupButton = new Gtk.Image();
			this.PopupButton.Name = "PopupButton";
			this.PopupButton.Pixbuf = Gdk.Pixbuf.LoadFromResource("Connex.Branding.images.pop-up_button_small.png");
			this.OkEventbox.Add(this.PopupButton);
			this.Popupfixed.Add(this.OkEventbox);
			Gtk.Fixed.FixedChild okEventboxChild = (Gtk.Fixed.FixedChild)this.Popupfixed[this.OkEventbox];
			okEventboxChild.X = 218;
			okEventboxChild.Y = 65;

			this.OkText = new Gtk.Label();
			this.OkText.Name = "OkText";
			this.OkText.LabelProp = "OK";
			this.Popupfixed.Add(this.OkText);
			Gtk.Fixed.FixedChild okTextChild = (Gtk.Fixed.FixedChild)this.Popupfixed[this.OkText];
			okTextChild.X = 236;
			okTextChild.Y = 68;

			this.Add(this.Popupfixed);
			if (this.Child != null) {
				this.Child.ShowAll();
			}
			this.Hide();
			this.OkEventbox.ButtonPressEvent += new Gtk.ButtonPressEventHandler(this.OnOkEventboxButtonPressEvent);
		}
	}
}
