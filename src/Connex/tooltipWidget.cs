/*
 * Shows an info icon inside an event box that carries a hover tooltip; SetText attaches the text,
 * and the widget starts hidden until shown.
 */
using System.ComponentModel;

using Gtk;
using Gdk;

using Shared;

namespace Connex {
	[ToolboxItem(true)]
	public class TooltipWidget : Bin {

		private Gtk.EventBox eventbox1;
		private Gtk.Image image3;

		public TooltipWidget() {
			this.Build();
			this.image3.Pixbuf = Gdk.Pixbuf.LoadFromResource(BrandingResourceResolver.GetImageResourceId("info"));
		}

		/// <summary>
		/// Each call creates a new Gtk.Tooltips and sets the tip on the event box, then stops the
		/// box from painting a background behind the icon.
		/// </summary>
		public void SetText(string text) {
			Gtk.Tooltips toolTip = new Gtk.Tooltips();
			toolTip.SetTip(this.eventbox1, text, null);
			this.eventbox1.VisibleWindow = false;
		}

		protected virtual void Build()
		{
			Stetic.Gui.Initialize(this);
			Stetic.BinContainer.Attach(this);
			this.Name = "Connex.TooltipWidget";

			this.eventbox1 = new Gtk.EventBox();
			this.eventbox1.Name = "eventbox1";

			this.image3 = new Gtk.Image();
			this.image3.Name = "image3";
			this.image3.Pixbuf = Gdk.Pixbuf.LoadFromResource("Connex.Branding.images.info.png");
			this.eventbox1.Add(this.image3);

			this.Add(this.eventbox1);
			if (this.Child != null) {
				this.Child.ShowAll();
			}
			this.Hide();
		}
	}
}
