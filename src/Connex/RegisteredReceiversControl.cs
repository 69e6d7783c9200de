/*
 * Shows up to four registered receivers in a panel with fixed positions, and raises events when
 * the user asks to unregister all of them or a single one. Build creates the widgets and wires
 * their press handlers. The constructor then collects the name labels and delete boxes into two
 * parallel lists indexed 0 to 3. InitializeUI applies fonts, and Initialize resets the panel and
 * loads branded images. OnRegisteredDevicesChange fills the slots from the RX entries of a device
 * list. A delete press stores its slot in SelectedReceiverIndex before raising
 * DeleteSingleReceiverClick, so a handler can read which slot was chosen.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Gdk;
using Gtk;
using Shared;

namespace Connex
{
	[global::System.ComponentModel.ToolboxItem(true)]
	public class RegisteredReceiversControl : Bin
	{
		private Fixed RegisteredReceiversFixed;
		private Gtk.Image image10;
		private Label label27;
		private Label label28;
		private Label label29;
		private Label label30;
		private Label Receiver1Label;
		private Label Receiver2Label;
		private Label Receiver3Label;
		private Label Receiver4Label;
		private EventBox DeleteReceiver2;
		private Gtk.Image image2;
		private EventBox DeleteReceiver3;
		private Gtk.Image image3;
		private EventBox DeleteReceiver4;
		private Gtk.Image image4;
		private Label RegisteredReceiversHeaderLabel;
		private EventBox UnregisterEventbox;
		private Gtk.Image UnregisterAllImage;
		private Label UnregisterAllLabel;
		private EventBox DeleteReceiver1;
		private Gtk.Image image1;

		/// <summary>
		/// Delete boxes in slot order, parallel to DeviceLabels, so index i in one list matches
		/// index i in the other. ClearDevices hides them all through this list.
		/// </summary>
		private readonly List<EventBox> _deleteButtons = new List<EventBox> ();

		/// <summary>
		/// Slot (0 to 3) of the last delete box pressed. It is set just before
		/// DeleteSingleReceiverClick is raised and is not reset afterwards.
		/// </summary>
		public int SelectedReceiverIndex;
		/// <summary>
		/// Receiver name labels in slot order. An empty Text marks a free slot, and DeviceExisting
		/// relies on that.
		/// </summary>
		public List<Label> DeviceLabels = new List<Label> ();

		public RegisteredReceiversControl ()
		{
			// Build must run first, because it creates the widgets that the lists below collect.
			// Before Build runs, those fields are null.
			this.Build ();
			DeviceLabels.Add (Receiver1Label);
			DeviceLabels.Add (Receiver2Label);
			DeviceLabels.Add (Receiver3Label);
			DeviceLabels.Add (Receiver4Label);
			_deleteButtons.Add (DeleteReceiver1);
			_deleteButtons.Add (DeleteReceiver2);
			_deleteButtons.Add (DeleteReceiver3);
			_deleteButtons.Add (DeleteReceiver4);
		}

		public void InitializeUI ()
		{
			RegisteredReceiversHeaderLabel.ModifyFont (FontCreator.GetHeaderFont (10));
			label27.ModifyFont (FontCreator.GetBoldFont ());
			label28.ModifyFont (FontCreator.GetBoldFont ());
			label29.ModifyFont (FontCreator.GetBoldFont ());
			label30.ModifyFont (FontCreator.GetBoldFont ());
			Receiver1Label.ModifyFont (FontCreator.GetBoldFont ());
			Receiver2Label.ModifyFont (FontCreator.GetBoldFont ());
			Receiver3Label.ModifyFont (FontCreator.GetBoldFont ());
			Receiver4Label.ModifyFont (FontCreator.GetBoldFont ());
			UnregisterAllLabel.ModifyFg (StateType.Normal, new Color (255, 255, 255));
			// Windows gets y 155 and other platforms get 156, one pixel apart. This overrides the
			// 156 set in Build.
			RegisteredReceiversFixed.Move (UnregisterAllLabel, 50, Utils.IsItWindows () ? 155 : 156);
			UnregisterAllLabel.ModifyFont (FontCreator.GetBoldFont ());
		}

		public event EventHandler ButtonClick;

		public event EventHandler DeleteSingleReceiverClick;

		public bool DeviceExisting
		{
			// True once any slot label holds text, which means OnRegisteredDevicesChange has
			// written at least one name. A receiver whose serial is null is shown with an empty
			// name and is not counted.
			get { return DeviceLabels.Any ( x => x.Text != string.Empty );}
		}

		protected void OnUnregisterEventboxEnterNotifyEvent (object o, EnterNotifyEventArgs args)
		{
			// Hovering swaps the button to the blue image. Leaving restores the green one, the
			// same image Initialize loads.
			UnregisterAllImage.Pixbuf = Pixbuf.LoadFromResource (BrandingResourceResolver.GetImageResourceId ("unregister_button_blue"));
		}

		protected void OnUnregisterEventboxLeaveNotifyEvent (object o, LeaveNotifyEventArgs args)
		{
			UnregisterAllImage.Pixbuf = Pixbuf.LoadFromResource (BrandingResourceResolver.GetImageResourceId ("unregister_button_green"));
		}

		protected void OnUnregisterEventboxButtonPressEvent (object o, ButtonPressEventArgs args)
		{
			// Forwards the press arguments as the event's EventArgs. Nothing happens when no
			// handler is attached.
			if (ButtonClick != null)
				ButtonClick (this, args);
		}

		#region public

		/// <summary>
		/// Makes the control visible, but hides every delete box and the unregister-all button and
		/// label until OnRegisteredDevicesChange finds receivers. The images are reloaded through
		/// BrandingResourceResolver, which replaces the fixed resource paths loaded in Build. Slot
		/// 1 uses a different image id from slots 2 to 4.
		/// </summary>
		public void Initialize ()
		{
			Visible = true;
			ClearDevices ();
			DeleteReceiver1.Visible = false;
			DeleteReceiver2.Visible = false;
			DeleteReceiver3.Visible = false;
			DeleteReceiver4.Visible = false;
			UnregisterEventbox.Visible = false;
			UnregisterAllLabel.Visible = false;
			image1.Pixbuf = Pixbuf.LoadFromResource (BrandingResourceResolver.GetImageResourceId ("delete_receiver"));
			image2.Pixbuf = Pixbuf.LoadFromResource (BrandingResourceResolver.GetImageResourceId ("deleteButton"));
			image3.Pixbuf = Pixbuf.LoadFromResource (BrandingResourceResolver.GetImageResourceId ("deleteButton"));
			image4.Pixbuf = Pixbuf.LoadFromResource (BrandingResourceResolver.GetImageResourceId ("deleteButton"));
			image10.Pixbuf = Pixbuf.LoadFromResource (BrandingResourceResolver.GetImageResourceId ("back_registered_receivers"));
			UnregisterAllImage.Pixbuf = Pixbuf.LoadFromResource (BrandingResourceResolver.GetImageResourceId ("unregister_button_green"));
		}

		/// <summary>
		/// Empties all four names and hides each delete box, leaving the slots as Initialize does.
		/// The unregister-all widgets are not touched here.
		/// </summary>
		private void ClearDevices ()
		{
			Receiver1Label.Text = Receiver2Label.Text = Receiver3Label.Text = Receiver4Label.Text = string.Empty;
			foreach( var deleteButton in _deleteButtons)
				deleteButton.Visible = false;
		}

		/// <summary>
		/// Rebuilds the slots from scratch on each call, showing only entries whose BoardSide is
		/// SIDE.RX, in list order, one per slot. If the list is null or has no RX entries, the
		/// unregister-all controls are hidden and the whole control is made insensitive. A null
		/// list also leaves the previous names in place, because ClearDevices is not reached.
		/// </summary>
		public void OnRegisteredDevicesChange (List<RegisteredDeviceInfo> list, DeviceInfo deviceInfo)
		{
			if (list != null) {
				var registeredDevices = list.Where (device => device.BoardSide == SIDE.RX).ToList ();
				ClearDevices ();
				if (registeredDevices.Count > 0) {
					// Setting Sensitive to true enables input on the whole control again,
					// including its delete boxes.
					UnregisterEventbox.Visible = UnregisterAllLabel.Visible = Sensitive = true;
					int i = 0;
					foreach (var registeredDevice in registeredDevices) {
						DeviceLabels[i].Visible = true;
						string ReceiverName = registeredDevice.Sn ?? string.Empty;
						// A serial longer than 10 characters keeps only the part from index 9
						// onward. For example, a 14-character serial shows its last 5 characters.
						// A serial of 10 characters or fewer is shown whole.
						if (ReceiverName.Length > 10)
							ReceiverName = ReceiverName.Substring(9);
						DeviceLabels [i].Text = ReceiverName;
						// ClearDevices has just hidden every box, so this |= acts as a plain
						// assignment. The box is shown only when deviceInfo is non-null and allows
						// unregistering a single device.
						_deleteButtons[i].Visible |= deviceInfo != null && deviceInfo.AllowUnregisterSingleDevice;
						i++;
					}
				} else {
					UnregisterEventbox.Visible = UnregisterAllLabel.Visible = Sensitive = false;
					return;
				}
			} else
				UnregisterEventbox.Visible = UnregisterAllLabel.Visible = Sensitive = false;
		}

		#endregion

		protected void OnDeleteReceiver1ButtonPressEvent (object o, ButtonPressEventArgs args)
		{
			// Each of the four delete handlers records its fixed slot before raising the shared
			// event, because the event itself carries no index.
			SelectedReceiverIndex = 0;
			if (DeleteSingleReceiverClick != null)
				DeleteSingleReceiverClick (this, args);
		}

		protected void OnDeleteReceiver2ButtonPressEvent (object o, ButtonPressEventArgs args)
		{
			SelectedReceiverIndex = 1;
			if (DeleteSingleReceiverClick != null)
				DeleteSingleReceiverClick (this, args);
		}

		protected void OnDeleteReceiver3ButtonPressEvent (object o, ButtonPressEventArgs args)
		{
			SelectedReceiverIndex = 2;
			if (DeleteSingleReceiverClick != null)
				DeleteSingleReceiverClick (this, args);
		}

		protected void OnDeleteReceiver4ButtonPressEvent (object o, ButtonPressEventArgs args)
		{
			SelectedReceiverIndex = 3;
			if (DeleteSingleReceiverClick != null)
				DeleteSingleReceiverClick (this, args);
		}

		/// <summary>
		/// Adds the widget to the fixed container, then sets its position through the container's
		/// child properties. The FixedChild lookup only works after the widget has been added.
		/// </summary>
		private void PlaceOnFixed (Widget widget, int x, int y)
		{
			RegisteredReceiversFixed.Add (widget);
			var child = (Fixed.FixedChild)RegisteredReceiversFixed [widget];
			child.X = x;
			child.Y = y;
		}

		/// <summary>
		/// Creates every widget at a fixed pixel position. Row numbers sit at x 15, names at x 30
		/// and delete boxes at x 200, with rows 25 pixels apart from y 50 to y 125.
		/// </summary>
		protected virtual void Build ()
		{
			Stetic.Gui.Initialize (this);
			Stetic.BinContainer.Attach (this);
			Name = "Connex.RegisteredReceiversControl";

			RegisteredReceiversFixed = new Fixed ();
			RegisteredReceiversFixed.Name = "RegisteredReceiversFixed";
			RegisteredReceiversFixed.HasWindow = false;

			image10 = new Gtk.Image ();
			image10.Name = "image10";
			image10.Pixbuf = Pixbuf.LoadFromResource ("Connex.Branding.images.LinkParameters.back_registered_receivers.png");
			// The background image is added without a position, so it stays at the container
			// origin.
			RegisteredReceiversFixed.Add (image10);

			label27 = new Label ();
			label27.Name = "label27";
			label27.LabelProp = "1.";
			PlaceOnFixed (label27, 15, 50);

			label28 = new Label ();
			label28.Name = "label28";
			label28.LabelProp = "2.";
			PlaceOnFixed (label28, 15, 75);

			label29 = new Label ();
			label29.Name = "label29";
			label29.LabelProp = "3.";
			PlaceOnFixed (label29, 15, 100);

			label30 = new Label ();
			label30.Name = "label30";
			label30.LabelProp = "4.";
			PlaceOnFixed (label30, 15, 125);

			Receiver1Label = new Label ();
			Receiver1Label.Name = "Receiver1Label";
			PlaceOnFixed (Receiver1Label, 30, 50);

			Receiver2Label = new Label ();
			Receiver2Label.Name = "Receiver2Label";
			Receiver2Label.Xalign = 0f;
			PlaceOnFixed (Receiver2Label, 30, 75);

			Receiver3Label = new Label ();
			Receiver3Label.Name = "Receiver3Label";
			PlaceOnFixed (Receiver3Label, 30, 100);

			Receiver4Label = new Label ();
			Receiver4Label.Name = "Receiver4Label";
			PlaceOnFixed (Receiver4Label, 30, 125);

			DeleteReceiver2 = new EventBox ();
			DeleteReceiver2.Name = "DeleteReceiver2";
			// With VisibleWindow false, the box catches presses without painting a background of
			// its own over the panel.
			DeleteReceiver2.VisibleWindow = false;
			image2 = new Gtk.Image ();
			image2.Name = "image2";
			image2.Pixbuf = Pixbuf.LoadFromResource ("Connex.Branding.images.deleteButton.png");
			DeleteReceiver2.Add (image2);
			PlaceOnFixed (DeleteReceiver2, 200, 75);

			DeleteReceiver3 = new EventBox ();
			DeleteReceiver3.Name = "DeleteReceiver3";
			DeleteReceiver3.VisibleWindow = false;
			image3 = new Gtk.Image ();
			image3.Name = "image3";
			image3.Pixbuf = Pixbuf.LoadFromResource ("Connex.Branding.images.deleteButton.png");
			DeleteReceiver3.Add (image3);
			PlaceOnFixed (DeleteReceiver3, 200, 100);

			DeleteReceiver4 = new EventBox ();
			DeleteReceiver4.Name = "DeleteReceiver4";
			DeleteReceiver4.VisibleWindow = false;
			image4 = new Gtk.Image ();
			image4.Name = "image4";
			image4.Pixbuf = Pixbuf.LoadFromResource ("Connex.Branding.images.deleteButton.png");
			DeleteReceiver4.Add (image4);
			PlaceOnFixed (DeleteReceiver4, 200, 125);

			RegisteredReceiversHeaderLabel = new Label ();
			RegisteredReceiversHeaderLabel.Name = "RegisteredReceiversHeaderLabel";
			RegisteredReceiversHeaderLabel.LabelProp = "Registered Receivers";
			PlaceOnFixed (RegisteredReceiversHeaderLabel, 20, 12);

			UnregisterEventbox = new EventBox ();
			UnregisterEventbox.Name = "UnregisterEventbox";
			UnregisterEventbox.VisibleWindow = false;
			UnregisterAllImage = new Gtk.Image ();
			UnregisterAllImage.Name = "UnregisterAllImage";
			UnregisterAllImage.Pixbuf = Pixbuf.LoadFromResource ("Connex.Branding.images.LinkParameters.unregister_button_green.png");
			UnregisterEventbox.Add (UnregisterAllImage);
			PlaceOnFixed (UnregisterEventbox, 37, 152);

			UnregisterAllLabel = new Label ();
			UnregisterAllLabel.Name = "UnregisterAllLabel";
			UnregisterAllLabel.LabelProp = "Unregister all receivers";
			PlaceOnFixed (UnregisterAllLabel, 50, 156);

			DeleteReceiver1 = new EventBox ();
			DeleteReceiver1.Name = "DeleteReceiver1";
			DeleteReceiver1.VisibleWindow = false;
			image1 = new Gtk.Image ();
			image1.Name = "image1";
			image1.Pixbuf = Pixbuf.LoadFromResource ("Connex.Branding.images.LinkParameters.delete_receiver.png");
			DeleteReceiver1.Add (image1);
			PlaceOnFixed (DeleteReceiver1, 200, 50);

			Add (RegisteredReceiversFixed);
			// ShowAll makes every child visible. The delete boxes, their images and then the
			// control itself are hidden again, so nothing appears until Initialize sets Visible.
			if (Child != null)
				Child.ShowAll ();
			image2.Hide ();
			DeleteReceiver2.Hide ();
			image3.Hide ();
			DeleteReceiver3.Hide ();
			image4.Hide ();
			DeleteReceiver4.Hide ();
			image1.Hide ();
			DeleteReceiver1.Hide ();
			Hide ();

			DeleteReceiver2.ButtonPressEvent += OnDeleteReceiver2ButtonPressEvent;
			DeleteReceiver3.ButtonPressEvent += OnDeleteReceiver3ButtonPressEvent;
			DeleteReceiver4.ButtonPressEvent += OnDeleteReceiver4ButtonPressEvent;
			UnregisterEventbox.EnterNotifyEvent += OnUnregisterEventboxEnterNotifyEvent;
			UnregisterEventbox.LeaveNotifyEvent += OnUnregisterEventboxLeaveNotifyEvent;
			UnregisterEventbox.ButtonPressEvent += OnUnregisterEventboxButtonPressEvent;
			DeleteReceiver1.ButtonPressEvent += OnDeleteReceiver1ButtonPressEvent;
		}
	}
}
