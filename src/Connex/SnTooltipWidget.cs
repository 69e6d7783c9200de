/*
 * SetText puts the short text into a label and the full text onto the tooltip of the event box
 * that holds the label, while Color and Font restyle only the label. The event box has no visible
 * window, so it draws nothing of its own.
 */
using System.ComponentModel;

using Gtk;

namespace Connex {
	/// <summary>
	/// Label for the shortened serial number, with the full serial as its tooltip.
	/// </summary>
	[ToolboxItem(true)]
	public class SnTooltipWidget : Bin {

		private Gtk.EventBox eventbox1;
		private Gtk.Label label1;

		public SnTooltipWidget() {
			this.Build();
		}

		public void SetText(string text, string tooltip) {
			this.label1.Text = text;
			this.eventbox1.TooltipText = tooltip;
		}

		public Gdk.Color Color {
			set {
				this.label1.ModifyFg(StateType.Normal, value);
			}
		}

		public Pango.FontDescription Font {
			set {
				this.label1.ModifyFont(value);
			}
		}

		protected virtual void Build()
		{
			Stetic.Gui.Initialize(this);
			Stetic.BinContainer.Attach(this);
			this.Name = "Connex.SnTooltipWidget";

			this.eventbox1 = new Gtk.EventBox();
			this.eventbox1.Name = "eventbox1";
			this.eventbox1.VisibleWindow = false;

			this.label1 = new Gtk.Label();
			this.label1.Name = "label1";
			this.eventbox1.Add(this.label1);

			this.Add(this.eventbox1);
			if (this.Child != null) {
				this.Child.ShowAll();
			}
			// The child is shown but the widget itself is left hidden, so it appears only once the
			// caller shows it.
			this.Hide();
		}
	}
}
