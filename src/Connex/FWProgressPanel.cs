/*
 * Shows a four-row progress display for a firmware upgrade, where each row pairs a status icon, a
 * number and name label, a progress bar and a percentage label placed at fixed pixel positions.
 * The constructor builds the widgets through Build. InitializeUI must then run once to style the
 * labels and fill three parallel lists, whose index 0 to 3 selects a row; before that, Reset does
 * nothing and the per-stage methods throw. Initialize resets every row and swaps in branded
 * images. Callers then drive each stage with InitStage, OnProgress and EndStage, or flag it with
 * OnFailure.
 */
using System;
using System.Collections.Generic;

namespace Connex
{
    using Gdk;
    using Gtk;
    using Shared;

    [System.ComponentModel.ToolboxItem(true)]
    public class FWProgressPanel : Gtk.Bin
    {
        #region Private Variables

        /// <summary>
        /// Number of rows, so valid row indexes run 0 to 3; the stage methods compare against it to
        /// skip values past the last row.
        /// </summary>
        private const int StageCount = 4;

        /// <summary>
        /// Widgets created and positioned by Build, which runs in the constructor; later code
        /// assumes they are non-null.
        /// </summary>
        private Gtk.Fixed ProgressPanelFixed;
        private Gtk.Image ProgressBarBackgroundImage;
        private Gtk.Label InstallingVersionLabel;
        private Gtk.Label DeviceResetLabel;
        private Gtk.Label UpgradeCompleteLabel;
        private Gtk.Label SWLabel1Text;
        private Gtk.Label InstallingVersion2Label;
        private Gtk.Label DeviceReset3Label;
        private Gtk.Label UpgradeComplete4Label;
        private Gtk.Image SWDownloadImage;
        private Gtk.Label SWDownloadLabel;
        private Gtk.Image InstallingVersionImage;
        private Gtk.Image DeviceResetImage;
        private Gtk.Image UpgradeCompleteImage;
        private Gtk.Label SWDownloadPercent;
        private Gtk.Label InstallVersionPercent;
        private Gtk.Label DeviceResetPercent;
        private Gtk.Label UpgradeCompletePercent;
        private Gtk.ProgressBar SWDownloadProgressBar;
        private Gtk.ProgressBar InstallingVersionProgressBar;
        private Gtk.ProgressBar DeviceResetProgressBar;
        private Gtk.ProgressBar UpgradeCompleteProgressBar;

        /// <summary>
        /// Parallel lists in the same row order, so one index addresses the icon, bar and percent
        /// label of a single row; they stay empty until InitializeUI fills them.
        /// </summary>
        readonly List<Gtk.Image> _images = new List<Gtk.Image>();
        readonly List<Gtk.ProgressBar> _progressbars = new List<Gtk.ProgressBar>();
        readonly List<Gtk.Label> _percents = new List<Gtk.Label>();

        /// <summary>
        /// Field initializers run before the constructor body, so these icons are loaded before
        /// Build and are then shared by every row: checked for an ended stage, unchecked for a
        /// pending one, error for a failed one.
        /// </summary>
        readonly Gdk.Pixbuf _checkIcon = Gdk.Pixbuf.LoadFromResource(BrandingResourceResolver.GetImageResourceId("UAV-ok-02"));
        readonly Gdk.Pixbuf _unCheckIcon = Gdk.Pixbuf.LoadFromResource(BrandingResourceResolver.GetImageResourceId("UAV-ok-01"));
        readonly Gdk.Pixbuf _errorIcon = Gdk.Pixbuf.LoadFromResource(BrandingResourceResolver.GetImageResourceId("UAV-Error"));

        #endregion

        #region Public Methods

        /// <summary>
        /// Only builds the widgets; the panel stays hidden and the row lists empty until
        /// InitializeUI and Initialize are called.
        /// </summary>
        public FWProgressPanel()
        {
            this.Build();
        }

        public void Initialize()
        {
            // Has effect only after InitializeUI, since Reset loops over the row lists and they
            // are empty before that.
            Reset();

            //Load resources
            ProgressBarBackgroundImage.Pixbuf = Gdk.Pixbuf.LoadFromResource(BrandingResourceResolver.GetImageResourceId("back_cheking_for_new_version"));
            // Replaces the hard-coded images set in Build with branding-resolved ones; each status
            // image gets its own freshly loaded pixbuf here, while Reset and InitStage reuse the
            // shared _unCheckIcon.
            SWDownloadImage.Pixbuf = Gdk.Pixbuf.LoadFromResource(BrandingResourceResolver.GetImageResourceId("UAV-ok-01"));
            InstallingVersionImage.Pixbuf = Gdk.Pixbuf.LoadFromResource(BrandingResourceResolver.GetImageResourceId("UAV-ok-01"));
            DeviceResetImage.Pixbuf = Gdk.Pixbuf.LoadFromResource(BrandingResourceResolver.GetImageResourceId("UAV-ok-01"));
            UpgradeCompleteImage.Pixbuf = Gdk.Pixbuf.LoadFromResource(BrandingResourceResolver.GetImageResourceId("UAV-ok-01"));
        }

        public void InitializeUI()
        {
            // Starts as black and is then filled by Parse from the theme's MainForeground string.
            Gdk.Color col = new Gdk.Color(0x0, 0x0, 0x0);
            Gdk.Color.Parse(Shared.BrandingResourceResolver.GetThemeProperty("MainForeground"), ref col);

            // AllChildren also holds the images and progress bars; the as-cast yields null for
            // those and ?. skips them, so only labels (names, numbers and percentages) get the
            // colour and font.
            foreach (var label in ProgressPanelFixed.AllChildren)
            {
                ((label as Label))?.ModifyFg(StateType.Normal, col);
                ((label as Label))?.ModifyFont(FontCreator.GetNormalFont());
            }

            // Add order defines the row indexes: 0 is SW download, 1 installing, 2 device reset, 3
            // upgrade complete; the integer value of an UpgradeStages passed to the stage methods
            // picks the row at that position. The lists are appended to without clearing, so a
            // second call would list each widget twice.
            _images.Add(SWDownloadImage);
            _images.Add(InstallingVersionImage);
            _images.Add(DeviceResetImage);
            _images.Add(UpgradeCompleteImage);
            _progressbars.Add(SWDownloadProgressBar);
            _progressbars.Add(InstallingVersionProgressBar);
            _progressbars.Add(DeviceResetProgressBar);
            _progressbars.Add(UpgradeCompleteProgressBar);
            _percents.Add(SWDownloadPercent);
            _percents.Add(InstallVersionPercent);
            _percents.Add(DeviceResetPercent);
            _percents.Add(UpgradeCompletePercent);
        }

        /// <summary>
        /// Puts all rows back to pending: unchecked icon, empty bar and a "0%" label, and makes
        /// every bar and percentage label visible.
        /// </summary>
        public void Reset()
        {
            foreach (var image in _images)
            {
                image.Pixbuf = _unCheckIcon;
            }

            foreach (var progressBar in _progressbars)
            {
                progressBar.Visible = true;
                progressBar.Fraction = 0;
            }

            foreach (var label in _percents)
            {
                label.Text = "0%";
                label.Visible = true;
            }
        }

        /// <summary>
        /// Prepares a single row the same way Reset prepares all of them, but takes a plain int
        /// rather than UpgradeStages.
        /// </summary>
        public void InitStage(int stageNum)
        {
            // Only the exact value 4 is skipped; any other value outside 0 to 3 reaches the list
            // indexer and throws ArgumentOutOfRangeException.
            if (stageNum == StageCount)
            {
                return;
            }

            _images[stageNum].Pixbuf = _unCheckIcon;
            _progressbars[stageNum].Visible = true;
            _progressbars[stageNum].Fraction = 0;
            _percents[stageNum].Visible = true;
            _percents[stageNum].Text = "0%";
        }

        /// <summary>
        /// Marks a stage finished: check icon, full bar and "100%", leaving bar and label
        /// visibility unchanged.
        /// </summary>
        public void EndStage(UpgradeStages stage)
        {
            // Skips every value from 4 up, unlike InitStage, which skips only 4; a negative value
            // still reaches the indexer and throws.
            if ((int)stage >= StageCount)
            {
                return;
            }

            _images[(int)stage].Pixbuf = _checkIcon;
            _progressbars[(int)stage].Fraction = 1;
            _percents[(int)stage].Text = "100%";
        }

        /// <summary>
        /// Shows progress within one stage with no range check on either argument; a stage value of
        /// 4 or more throws here rather than being skipped as in EndStage.
        /// </summary>
        public void OnProgress(UpgradeStages stage, int percentage)
        {
            // Dividing by 100.0 forces floating-point division: 45 gives a Fraction of 0.45 and
            // the text "45%", whereas 45 / 100 in integer arithmetic would be 0.
            _progressbars[(int)stage].Fraction = (percentage / 100.0);
            _percents[(int)stage].Text = percentage + "%";
        }

        /// <summary>
        /// Swaps only the row's icon for the error icon; its bar and percentage keep their last
        /// values, and the icon stays until Reset, InitStage or EndStage sets another.
        /// </summary>
        public void OnFailure(UpgradeStages stage)
        {
            _images[(int)stage].Pixbuf = _errorIcon;
        }

        #endregion

        #region Layout

        /// <summary>
        /// Creates every child of the single Gtk.Fixed container and places it at absolute pixel
        /// coordinates. Rows are 20 pixels apart; within a row the icon sits at X 15, the number at
        /// 40, the name at 60, the bar at 175 and the percentage at 490. The icon, label and bar Y
        /// values differ by a few pixels, e.g. 10, 13 and 17 for row one.
        /// </summary>
        protected virtual void Build()
        {
            global::Stetic.Gui.Initialize(this);
            global::Stetic.BinContainer.Attach(this);
            this.Name = "Connex.FWProgressPanel";

            this.ProgressPanelFixed = new Gtk.Fixed();
            this.ProgressPanelFixed.Name = "ProgressPanelFixed";
            this.ProgressPanelFixed.HasWindow = false;

            this.ProgressBarBackgroundImage = new Gtk.Image();
            this.ProgressBarBackgroundImage.Name = "ProgressBarBackgroundImage";
            // Added with no position, so Fixed places the background at 0,0; Initialize later
            // replaces this hard-coded resource with the branding-resolved image.
            this.ProgressBarBackgroundImage.Pixbuf = Gdk.Pixbuf.LoadFromResource("Connex.Branding.images.FirmwareUpgrade.back_cheking_for_new_version.png");
            this.ProgressPanelFixed.Add(this.ProgressBarBackgroundImage);

            this.InstallingVersionLabel = new Gtk.Label();
            this.InstallingVersionLabel.Name = "InstallingVersionLabel";
            this.InstallingVersionLabel.LabelProp = "Installing Version";
            this.ProgressPanelFixed.Add(this.InstallingVersionLabel);
            Gtk.Fixed.FixedChild w1 = (Gtk.Fixed.FixedChild)this.ProgressPanelFixed[this.InstallingVersionLabel];
            w1.X = 60;
            w1.Y = 33;

            this.DeviceResetLabel = new Gtk.Label();
            this.DeviceResetLabel.Name = "DeviceResetLabel";
            this.DeviceResetLabel.LabelProp = "Device Reset";
            this.ProgressPanelFixed.Add(this.DeviceResetLabel);
            Gtk.Fixed.FixedChild w2 = (Gtk.Fixed.FixedChild)this.ProgressPanelFixed[this.DeviceResetLabel];
            w2.X = 60;
            w2.Y = 53;

            this.UpgradeCompleteLabel = new Gtk.Label();
            this.UpgradeCompleteLabel.Name = "UpgradeCompleteLabel";
            this.UpgradeCompleteLabel.LabelProp = "Upgrade Complete";
            this.ProgressPanelFixed.Add(this.UpgradeCompleteLabel);
            Gtk.Fixed.FixedChild w3 = (Gtk.Fixed.FixedChild)this.ProgressPanelFixed[this.UpgradeCompleteLabel];
            w3.X = 60;
            w3.Y = 73;

            this.SWLabel1Text = new Gtk.Label();
            this.SWLabel1Text.Name = "SWLabel1Text";
            this.SWLabel1Text.LabelProp = "1 |";
            this.ProgressPanelFixed.Add(this.SWLabel1Text);
            Gtk.Fixed.FixedChild w4 = (Gtk.Fixed.FixedChild)this.ProgressPanelFixed[this.SWLabel1Text];
            w4.X = 40;
            w4.Y = 13;

            this.InstallingVersion2Label = new Gtk.Label();
            this.InstallingVersion2Label.Name = "InstallingVersion2Label";
            this.InstallingVersion2Label.LabelProp = "2 |";
            this.ProgressPanelFixed.Add(this.InstallingVersion2Label);
            Gtk.Fixed.FixedChild w5 = (Gtk.Fixed.FixedChild)this.ProgressPanelFixed[this.InstallingVersion2Label];
            w5.X = 40;
            w5.Y = 33;

            this.DeviceReset3Label = new Gtk.Label();
            this.DeviceReset3Label.Name = "DeviceReset3Label";
            this.DeviceReset3Label.LabelProp = "3 |";
            this.ProgressPanelFixed.Add(this.DeviceReset3Label);
            Gtk.Fixed.FixedChild w6 = (Gtk.Fixed.FixedChild)this.ProgressPanelFixed[this.DeviceReset3Label];
            w6.X = 40;
            w6.Y = 53;

            this.UpgradeComplete4Label = new Gtk.Label();
            this.UpgradeComplete4Label.Name = "UpgradeComplete4Label";
            this.UpgradeComplete4Label.Xalign = 0F;
            this.UpgradeComplete4Label.LabelProp = "4 |";
            this.ProgressPanelFixed.Add(this.UpgradeComplete4Label);
            Gtk.Fixed.FixedChild w7 = (Gtk.Fixed.FixedChild)this.ProgressPanelFixed[this.UpgradeComplete4Label];
            w7.X = 40;
            w7.Y = 73;

            this.SWDownloadImage = new Gtk.Image();
            this.SWDownloadImage.Name = "SWDownloadImage";
            // The same hard-coded image is set on all four status icons here; Initialize and Reset
            // replace them later.
            this.SWDownloadImage.Pixbuf = Gdk.Pixbuf.LoadFromResource("Connex.Branding.images.UAV-ok-01.png");
            this.ProgressPanelFixed.Add(this.SWDownloadImage);
            Gtk.Fixed.FixedChild w8 = (Gtk.Fixed.FixedChild)this.ProgressPanelFixed[this.SWDownloadImage];
            w8.X = 15;
            w8.Y = 10;

            this.SWDownloadLabel = new Gtk.Label();
            this.SWDownloadLabel.Name = "SWDownloadLabel";
            this.SWDownloadLabel.LabelProp = "SW download";
            this.ProgressPanelFixed.Add(this.SWDownloadLabel);
            Gtk.Fixed.FixedChild w9 = (Gtk.Fixed.FixedChild)this.ProgressPanelFixed[this.SWDownloadLabel];
            w9.X = 60;
            w9.Y = 13;

            this.InstallingVersionImage = new Gtk.Image();
            this.InstallingVersionImage.Name = "InstallingVersionImage";
            this.InstallingVersionImage.Pixbuf = Gdk.Pixbuf.LoadFromResource("Connex.Branding.images.UAV-ok-01.png");
            this.ProgressPanelFixed.Add(this.InstallingVersionImage);
            Gtk.Fixed.FixedChild w10 = (Gtk.Fixed.FixedChild)this.ProgressPanelFixed[this.InstallingVersionImage];
            w10.X = 15;
            w10.Y = 30;

            this.DeviceResetImage = new Gtk.Image();
            this.DeviceResetImage.Name = "DeviceResetImage";
            this.DeviceResetImage.Pixbuf = Gdk.Pixbuf.LoadFromResource("Connex.Branding.images.UAV-ok-01.png");
            this.ProgressPanelFixed.Add(this.DeviceResetImage);
            Gtk.Fixed.FixedChild w11 = (Gtk.Fixed.FixedChild)this.ProgressPanelFixed[this.DeviceResetImage];
            w11.X = 15;
            w11.Y = 50;

            this.UpgradeCompleteImage = new Gtk.Image();
            this.UpgradeCompleteImage.Name = "UpgradeCompleteImage";
            this.UpgradeCompleteImage.Pixbuf = Gdk.Pixbuf.LoadFromResource("Connex.Branding.images.UAV-ok-01.png");
            this.ProgressPanelFixed.Add(this.UpgradeCompleteImage);
            Gtk.Fixed.FixedChild w12 = (Gtk.Fixed.FixedChild)this.ProgressPanelFixed[this.UpgradeCompleteImage];
            w12.X = 15;
            w12.Y = 70;

            this.SWDownloadPercent = new Gtk.Label();
            this.SWDownloadPercent.Name = "SWDownloadPercent";
            this.SWDownloadPercent.LabelProp = "0%";
            this.ProgressPanelFixed.Add(this.SWDownloadPercent);
            Gtk.Fixed.FixedChild w13 = (Gtk.Fixed.FixedChild)this.ProgressPanelFixed[this.SWDownloadPercent];
            w13.X = 490;
            w13.Y = 13;

            this.InstallVersionPercent = new Gtk.Label();
            this.InstallVersionPercent.Name = "InstallVersionPercent";
            this.InstallVersionPercent.LabelProp = "0%";
            this.ProgressPanelFixed.Add(this.InstallVersionPercent);
            Gtk.Fixed.FixedChild w14 = (Gtk.Fixed.FixedChild)this.ProgressPanelFixed[this.InstallVersionPercent];
            w14.X = 490;
            w14.Y = 33;

            this.DeviceResetPercent = new Gtk.Label();
            this.DeviceResetPercent.Name = "DeviceResetPercent";
            this.DeviceResetPercent.LabelProp = "0%";
            this.ProgressPanelFixed.Add(this.DeviceResetPercent);
            Gtk.Fixed.FixedChild w15 = (Gtk.Fixed.FixedChild)this.ProgressPanelFixed[this.DeviceResetPercent];
            w15.X = 490;
            w15.Y = 53;

            this.UpgradeCompletePercent = new Gtk.Label();
            this.UpgradeCompletePercent.Name = "UpgradeCompletePercent";
            this.UpgradeCompletePercent.LabelProp = "0%";
            this.ProgressPanelFixed.Add(this.UpgradeCompletePercent);
            Gtk.Fixed.FixedChild w16 = (Gtk.Fixed.FixedChild)this.ProgressPanelFixed[this.UpgradeCompletePercent];
            w16.X = 490;
            w16.Y = 73;

            this.SWDownloadProgressBar = new Gtk.ProgressBar();
            // Each bar requests 300 by 10 pixels, so it spans X 175 to 475 and ends before the
            // percentage labels at 490.
            this.SWDownloadProgressBar.WidthRequest = 300;
            this.SWDownloadProgressBar.HeightRequest = 10;
            this.SWDownloadProgressBar.Name = "SWDownloadProgressBar";
            this.ProgressPanelFixed.Add(this.SWDownloadProgressBar);
            Gtk.Fixed.FixedChild w17 = (Gtk.Fixed.FixedChild)this.ProgressPanelFixed[this.SWDownloadProgressBar];
            w17.X = 175;
            w17.Y = 17;

            this.InstallingVersionProgressBar = new Gtk.ProgressBar();
            this.InstallingVersionProgressBar.WidthRequest = 300;
            this.InstallingVersionProgressBar.HeightRequest = 10;
            this.InstallingVersionProgressBar.Name = "InstallingVersionProgressBar";
            this.ProgressPanelFixed.Add(this.InstallingVersionProgressBar);
            Gtk.Fixed.FixedChild w18 = (Gtk.Fixed.FixedChild)this.ProgressPanelFixed[this.InstallingVersionProgressBar];
            w18.X = 175;
            w18.Y = 37;

            this.DeviceResetProgressBar = new Gtk.ProgressBar();
            this.DeviceResetProgressBar.WidthRequest = 300;
            this.DeviceResetProgressBar.HeightRequest = 10;
            this.DeviceResetProgressBar.Name = "DeviceResetProgressBar";
            this.ProgressPanelFixed.Add(this.DeviceResetProgressBar);
            Gtk.Fixed.FixedChild w19 = (Gtk.Fixed.FixedChild)this.ProgressPanelFixed[this.DeviceResetProgressBar];
            w19.X = 175;
            w19.Y = 57;

            this.UpgradeCompleteProgressBar = new Gtk.ProgressBar();
            this.UpgradeCompleteProgressBar.WidthRequest = 300;
            this.UpgradeCompleteProgressBar.HeightRequest = 10;
            this.UpgradeCompleteProgressBar.Name = "UpgradeCompleteProgressBar";
            this.ProgressPanelFixed.Add(this.UpgradeCompleteProgressBar);
            Gtk.Fixed.FixedChild w20 = (Gtk.Fixed.FixedChild)this.ProgressPanelFixed[this.UpgradeCompleteProgressBar];
            w20.X = 175;
            w20.Y = 77;

            this.Add(this.ProgressPanelFixed);
            // ShowAll marks every child visible, but the following Hide hides the panel itself, so
            // nothing appears until a caller shows the panel.
            if (this.Child != null)
            {
                this.Child.ShowAll();
            }
            this.Hide();
        }

        #endregion
    }
}
