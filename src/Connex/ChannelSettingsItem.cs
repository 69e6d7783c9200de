/*
 * Provides one row of the fail-safe channel table: a channel number label, two grouped radio
 * buttons (the Hold column and the Set column) and a small numeric entry for the Set value.
 * Choosing the Set button enables the entry and seeds it with "0". Choosing the Hold button clears
 * and disables it. Typed numbers are clamped to -100..100 as they change, and non-numeric text
 * becomes "0" when focus leaves. The owner listens to ChRadioChanged and DataChanged and reads the
 * buttons and entry through the exposed properties.
 */
using Gdk;
using System;
using Shared;

namespace Connex
{
    [System.ComponentModel.ToolboxItem(true)]
    public class ChannelSettingsItem : Gtk.Bin
    {
        private Gtk.Fixed fixed1;
        private Gtk.Entry DataTextEntry;
        private Gtk.Image image2;
        private Gtk.Label ChannelTextLabel;
        private Gtk.RadioButton StRadioButton;
        private Gtk.RadioButton ChannelRadioButton;

        public ChannelSettingsItem()
        {
            Build();
            // Swaps the image that Build loaded for one resolved through BrandingResourceResolver;
            // the indexed constructor does not, so it keeps the Build image.
            this.image2.Pixbuf = Pixbuf.LoadFromResource(BrandingResourceResolver.GetImageResourceId("singleLine"));
        }

        public ChannelSettingsItem(uint index)
        {
            this.Build();
            // The label shows the index as given, so passing 1 shows "1".
            this.Header = index.ToString();
        }

        public string Header
        {
            get { return ChannelTextLabel.Text; }
            set { ChannelTextLabel.Text = value; }
        }

        public event Action ChRadioChanged;
        public event Action DataChanged;

        public Gtk.RadioButton ChRadioButton
        {
            get { return ChannelRadioButton; }
        }

        public Gtk.RadioButton SetRadioButton
        {
            get { return StRadioButton; }
        }

        public Gtk.Entry DataEntry
        {
            get { return DataTextEntry; }
        }

        /// <summary>
        /// Toggled fires on both grouped buttons when the selection moves, so this runs on
        /// deactivation too and only updates the entry's sensitivity then.
        /// </summary>
        protected void OnStRadioButtonToggled(object sender, EventArgs e)
        {
            DataTextEntry.Sensitive = StRadioButton.Active;

            if (StRadioButton.Active)
            {
                // An empty entry becomes "0", so a Set channel never shows blank text.
                if (DataTextEntry.Text == "0" || DataTextEntry.Text == string.Empty)
                    DataTextEntry.Text = "0";
            }
        }

        protected void OnDataTextEntryChanged(object sender, EventArgs e)
        {
            int result;
            if (int.TryParse(DataTextEntry.Text, out result))
            {
                // Writing the clamped text raises Changed again; the second pass parses the
                // already clamped value and writes the same text. For example, "150" becomes "100"
                // and "-250" becomes "-100". DataChanged is raised only when the text parses, so
                // "-" or empty text stays silent.
                DataTextEntry.Text = CorrectValue(result).ToString();
                DataChanged?.Invoke();
            }
        }

        private static int CorrectValue(int value)
        {
            if (value > 100)
            {
                value = 100;
            }

            if (value < -100)
            {
                value = -100;
            }

            return value;
        }

        protected void OnChannelRadioButtonToggled(object sender, EventArgs e)
        {
            if (ChannelRadioButton.Active)
            {
                // Clearing the text raises Changed, but empty text does not parse, so DataChanged
                // is not raised here.
                DataTextEntry.Text = string.Empty;
                DataTextEntry.Sensitive = !ChannelRadioButton.Active;
            }

            // Raised on every toggle of this button, on and off.
            ChRadioChanged?.Invoke();
        }

        protected void OnDataTextEntryFocusOutEvent(object o, Gtk.FocusOutEventArgs args)
        {
            int result;
            // Any text that does not parse, such as "-" or "", is replaced with "0" on focus loss.
            if (!int.TryParse(DataTextEntry.Text, out result))
                DataTextEntry.Text = ("0");
        }

        protected virtual void Build()
        {
            Stetic.Gui.Initialize(this);
            Stetic.BinContainer.Attach(this);
            HeightRequest = 22;
            Name = "Connex.ChannelSettingsItem";

            fixed1 = new Gtk.Fixed();
            fixed1.Name = "fixed1";
            fixed1.HasWindow = false;

            DataTextEntry = new Gtk.Entry();
            DataTextEntry.WidthRequest = 35;
            DataTextEntry.HeightRequest = 19;
            DataTextEntry.Sensitive = false;
            DataTextEntry.CanFocus = true;
            DataTextEntry.Name = "DataTextEntry";
            DataTextEntry.IsEditable = true;
            // Four characters are enough for "-100".
            DataTextEntry.MaxLength = 4;
            DataTextEntry.InvisibleChar = '●';
            fixed1.Add(DataTextEntry);
            ((Gtk.Fixed.FixedChild)fixed1[DataTextEntry]).X = 115;

            image2 = new Gtk.Image();
            image2.Name = "image2";
            image2.Pixbuf = Pixbuf.LoadFromResource("Connex.Branding.images.FailSafe.singleLine.png");
            fixed1.Add(image2);

            ChannelTextLabel = new Gtk.Label();
            ChannelTextLabel.Name = "ChannelTextLabel";
            ChannelTextLabel.LabelProp = "Text";
            fixed1.Add(ChannelTextLabel);
            var labelChild = (Gtk.Fixed.FixedChild)fixed1[ChannelTextLabel];
            labelChild.X = 19;
            labelChild.Y = 3;

            StRadioButton = new Gtk.RadioButton("");
            StRadioButton.CanFocus = true;
            StRadioButton.Name = "StRadioButton";
            // The Set button starts active, but the Toggled handlers are attached only at the end
            // of Build, so this initial state runs no handler.
            StRadioButton.Active = true;
            StRadioButton.DrawIndicator = true;
            StRadioButton.UseUnderline = true;
            StRadioButton.FocusOnClick = false;
            // A fresh group list starts a new radio group. ChannelRadioButton joins it below, so
            // exactly one of the two buttons is active.
            StRadioButton.Group = new GLib.SList(IntPtr.Zero);
            fixed1.Add(StRadioButton);
            ((Gtk.Fixed.FixedChild)fixed1[StRadioButton]).X = 80;

            ChannelRadioButton = new Gtk.RadioButton("");
            ChannelRadioButton.CanFocus = true;
            ChannelRadioButton.Name = "ChannelRadioButton";
            ChannelRadioButton.DrawIndicator = true;
            ChannelRadioButton.UseUnderline = true;
            ChannelRadioButton.FocusOnClick = false;
            ChannelRadioButton.Group = StRadioButton.Group;
            fixed1.Add(ChannelRadioButton);
            ((Gtk.Fixed.FixedChild)fixed1[ChannelRadioButton]).X = 49;

            Add(fixed1);
            if (Child != null)
            {
                Child.ShowAll();
            }

            // ShowAll reveals every child first, then the entry and the whole item are hidden
            // again, so both start invisible.
            DataTextEntry.Hide();
            Hide();

            DataTextEntry.Changed += OnDataTextEntryChanged;
            DataTextEntry.FocusOutEvent += OnDataTextEntryFocusOutEvent;
            StRadioButton.Toggled += OnStRadioButtonToggled;
            ChannelRadioButton.Toggled += OnChannelRadioButtonToggled;
        }
    }
}
