/*
 * Shows a connected device's link settings (bandwidth, fixed frequency and link mode) in three
 * combo boxes and enables Update only when the user's choice differs from the device's values.
 * Initialize keeps the given DeviceInfo as the baseline _deviceInfo and a clone as NewDeviceInfo.
 * ConfigurationDataChanged rewrites that clone from the active combo texts and compares it with
 * the baseline. _ignoreSettingSelectedIndex is a guard raised around programmatic selection
 * changes so the Changed handlers skip them. Applying and restoring happen outside this class,
 * through the UpgradeClick and RestoreAllClick events. A forced frequency reset and a link-mode
 * change raise UpgradeClick on their own.
 */
using System;
using System.Collections.Generic;
using Connex;
using Gdk;
using Gtk;
using Shared;
using BrandingResourceResolver = Shared.BrandingResourceResolver;
using Region = Shared.Region;

namespace Connex
{
    [System.ComponentModel.ToolboxItem(true)]
    public partial class LinkParametersControl : Gtk.Bin
    {
        /// <summary>
        /// Maps each region to display text and SubRegion. SetSubRegionItems relies on Keys and
        /// Values of one inner dictionary enumerating in matching order. A region with no entry,
        /// such as INDUSTRIAL, gets no link-mode items.
        /// </summary>
        private readonly Dictionary<Region, Dictionary<string, SubRegion>> _subRegionsMap = new Dictionary<Region, Dictionary<string, SubRegion>>();
        /// <summary>
        /// The reverse lookup by text in ConfigurationDataChanged depends on these strings being
        /// unique. Only _20M and _40M have labels, so SetBandwidth can only show those two.
        /// </summary>
        private readonly Dictionary<Bandwidth, string> _bandwidthMap = new Dictionary<Bandwidth, string>();
        /// <summary>
        /// Edited copy holding the pending values. It is public so the owner can read them when
        /// UpgradeClick fires.
        /// </summary>
        public DeviceInfo NewDeviceInfo;
        /// <summary>
        /// Baseline as the device reported it; null before Initialize and right after Reset, which
        /// turns ConfigurationDataChanged and the link-mode handler into no-ops.
        /// </summary>
        private DeviceInfo _deviceInfo;
        /// <summary>
        /// True while code, not the user, changes a selection. OnBandwidthComboboxChanged clears it
        /// when it sees it set, so it also swallows one bandwidth change.
        /// </summary>
        private bool _ignoreSettingSelectedIndex;

        public LinkParametersControl()
        {
            // Must come first: every widget field used below is created in Build.
            Build();

            _subRegionsMap[Region.EURO] = new Dictionary<string, SubRegion>();
            _subRegionsMap[Region.EURO]["Indoor"] = SubRegion.INDOOR;
            _subRegionsMap[Region.EURO]["Air To Ground"] = SubRegion.SRD;

            _subRegionsMap[Region.JAPAN] = new Dictionary<string, SubRegion>();
            _subRegionsMap[Region.JAPAN]["Indoor"] = SubRegion.INDOOR;
            _subRegionsMap[Region.JAPAN]["Outdoor"] = SubRegion.OUTDOOR;

            _subRegionsMap[Region.CANADA] = new Dictionary<string, SubRegion>();
            _subRegionsMap[Region.CANADA]["Indoor"] = SubRegion.INDOOR;
            _subRegionsMap[Region.CANADA]["Outdoor"] = SubRegion.OUTDOOR;

            _subRegionsMap[Region.CHINA] = new Dictionary<string, SubRegion>();
            _subRegionsMap[Region.CHINA]["Indoor"] = SubRegion.INDOOR;
            _subRegionsMap[Region.CHINA]["Outdoor"] = SubRegion.OUTDOOR;

            _subRegionsMap[Region.KOREA] = new Dictionary<string, SubRegion>();
            _subRegionsMap[Region.KOREA]["Indoor"] = SubRegion.INDOOR;
            _subRegionsMap[Region.KOREA]["Outdoor"] = SubRegion.OUTDOOR;

            _subRegionsMap[Region.AUSTRALIA] = new Dictionary<string, SubRegion>();
            _subRegionsMap[Region.AUSTRALIA]["Indoor"] = SubRegion.INDOOR;
            _subRegionsMap[Region.AUSTRALIA]["Outdoor"] = SubRegion.OUTDOOR;

            _bandwidthMap[Bandwidth._20M] = "Stability Boost";
            _bandwidthMap[Bandwidth._40M] = "High Quality";

            BandwidthTooltip.SetText("Choose between High Quality (Up to 1080p60) \n" +
                                     "Or Stability Boost (Up to 1080i60) for improving your link robustness");
            FrequencyTooltip.SetText("Choose between Specific Frequency or 'Auto' mode");
            LinkmodeTooltip.SetText("Set your unit operational mode according to its use");
        }

        public void InitializeUI()
        {
            // Kept apart from the constructor; it only sets fonts and colors and nudges the two
            // button labels.
            LinkParametersHeaderLabel.ModifyFont(FontCreator.GetHeaderFont(10));
            RestoreDefaultsLabel.ModifyFg(StateType.Normal, new Color(255, 255, 255));

            // The label's Y becomes 157 on Windows and 159 elsewhere; the update label at 242 gets
            // the same offset.
            LinkParametersFixed.Move(RestoreDefaultsLabel, 40, Utils.IsItWindows() ? 157 : 159);
            UpgradeParametersLabel.ModifyFg(StateType.Normal, new Color(255, 255, 255));
            LinkParametersFixed.Move(UpgradeParametersLabel, 199, Utils.IsItWindows() ? 157 : 159);
            UpgradeParametersLabel.ModifyFont(FontCreator.GetBoldFont());
            RestoreDefaultsLabel.ModifyFont(FontCreator.GetBoldFont());
        }

        public event EventHandler RestoreAllClick;

        public event EventHandler UpgradeClick;

        public void DeviceConnected(bool deviceConnected)
        {
            // Hides or shows only the inner Fixed; the Bin's own Visible is left to Initialize.
            LinkParametersFixed.Visible = deviceConnected;
        }

        protected void OnRestoreDefaultsButtonEnterNotifyEvent(object o, EnterNotifyEventArgs args)
        {
            // Each hover loads a fresh pixbuf through the branding resolver; the leave handler
            // restores the green one.
            RestoreDefaultsImage.Pixbuf = Pixbuf.LoadFromResource(BrandingResourceResolver.GetImageResourceId("restore_button_blue"));
        }

        protected void OnRestoreDefaultsButtonLeaveNotifyEvent(object o, LeaveNotifyEventArgs args)

        {
            RestoreDefaultsImage.Pixbuf = Pixbuf.LoadFromResource(BrandingResourceResolver.GetImageResourceId("restore_button_green"));
        }

        protected void OnUpgradeParametersButtonEnterNotifyEvent(object o, EnterNotifyEventArgs args)
        {
            UpgradeParametersImage.Pixbuf = Pixbuf.LoadFromResource(BrandingResourceResolver.GetImageResourceId("update_button_blue"));
        }

        protected void OnUpgradeParametersButtonButtonPressEvent(object o, ButtonPressEventArgs args)
        {
            // Reading the event into a local first means the null check and the call see the same
            // delegate list. The press args are passed on as EventArgs.
            var handler = UpgradeClick;
            if (handler != null) handler(this, args);
        }

        protected void OnRestoreDefaultsButtonButtonPressEvent(object o, ButtonPressEventArgs args)
        {
            var handler = RestoreAllClick;
            if (handler != null) handler(this, args);
        }

        protected void OnUpgradeParametersButtonLeaveNotifyEvent(object o, LeaveNotifyEventArgs args)
        {
            UpgradeParametersImage.Pixbuf = Pixbuf.LoadFromResource(BrandingResourceResolver.GetImageResourceId("update_button_green"));
        }

        public void Initialize(DeviceInfo deviceInfo)
        {
            // Order matters. Reset clears the baseline, so the Changed events that SetComboBoxes
            // triggers find _deviceInfo null and change nothing. Only then are the baseline and
            // its clone stored, and Update starts disabled because the two are equal. A forced
            // frequency reset inside SetComboBoxes mutates deviceInfo itself, so the baseline
            // stored here already carries the new frequency.
            if (deviceInfo != null)
            {
                Reset();
                SetComboBoxes(deviceInfo);
                _deviceInfo = deviceInfo;
                NewDeviceInfo = deviceInfo.Clone();
                UpgradeParametersLabel.Sensitive = UpgradeParametersButton.Sensitive = false;
                SetValues(deviceInfo);
                Visible = true;
                // Restore defaults is offered only when AppProtocol is 2 or higher.
                RestoreDefaultsButton.Visible = RestoreDefaultsLabel.Visible = deviceInfo.AppProtocol >= 2;
            }
            else
            {
                Visible = false;
            }
            // Runs for null input too, so the branded images are reloaded even when the panel is
            // hidden.
            LinkParametersBackgroundImage.Pixbuf = Pixbuf.LoadFromResource(BrandingResourceResolver.GetImageResourceId("back_link_parameters"));
            RestoreDefaultsImage.Pixbuf = Pixbuf.LoadFromResource(BrandingResourceResolver.GetImageResourceId("restore_button_green"));
            UpgradeParametersImage.Pixbuf = Pixbuf.LoadFromResource(BrandingResourceResolver.GetImageResourceId("update_button_green"));
          
        }

        private void Reset()
        {
            _deviceInfo = NewDeviceInfo = null;
            // If setting the bandwidth Active fires its handler, that handler clears the guard.
            // The frequency and link-mode changes that follow are still harmless, because
            // _deviceInfo is null here.
            _ignoreSettingSelectedIndex = true;
            BandwidthCombobox.Active = FrequencyCombobox.Active = LinkModeCombobox.Active = 0;
            _ignoreSettingSelectedIndex = false;
        }

        private void SetComboBoxes(DeviceInfo deviceInfo)

        {
            // The guard covers the refill; the frequency and bandwidth helpers also toggle it
            // themselves, which leaves it false by the end.
            _ignoreSettingSelectedIndex = true;
            (LinkModeCombobox.Model as ListStore)?.Clear();
            (FrequencyCombobox.Model as ListStore)?.Clear();
            SetSubRegionItems(deviceInfo);
            SetFixedFrequenciesItems(deviceInfo, true);
            SetBandwidth(deviceInfo);

            _ignoreSettingSelectedIndex = false;
        }

        /// <summary>
        /// Dereferences _deviceInfo, so it must be called only after Initialize with a device.
        /// Frequency stays disabled unless the device supports fixed frequencies and has a list.
        /// </summary>
        public void EnableComboBoxes(bool isEnabled)
        {
            var enableFrequenciesChangeIfExists = _deviceInfo.SupportFixedFrequencies && _deviceInfo.Frequencies != null;
            LinkModeCombobox.Sensitive = isEnabled ;
            // The bandwidth keeps the restriction SetBandwidth puts on it.
            BandwidthCombobox.Sensitive = isEnabled && _deviceInfo.Region != Region.INDUSTRIAL && BandwidthCombobox.Model.IterNChildren() > 1;
            FrequencyCombobox.Sensitive = enableFrequenciesChangeIfExists && isEnabled;
            RestoreDefaultsButton.Sensitive = RestoreDefaultsLabel.Sensitive = isEnabled;
        }

        /// <summary>
        /// resetIfNeeded is true on initial load. If the device's fixed frequency is not in the
        /// list, the user is told, the setting is forced to Auto (on INDUSTRIAL, to the first listed
        /// frequency) and it is pushed to the device at once. It is false when only re-listing
        /// frequencies after a bandwidth change.
        /// </summary>
        private void SetFixedFrequenciesItems(DeviceInfo deviceInfo, bool resetIfNeeded)
        {
            // Only the TX side lists frequencies; on other sides the combo box keeps whatever
            // SetComboBoxes left in it.
            if (deviceInfo.BoardSide != SIDE.TX)
            {
                return;
            }

            (FrequencyCombobox.Model as ListStore)?.Clear();

            // Outside INDUSTRIAL, "Auto" takes index 0, so every frequency sits one position
            // further down.
            if (deviceInfo.Region != Region.INDUSTRIAL)
            {
                FrequencyCombobox.AppendText("Auto");
            }

            // Without fixed-frequency support the list holds at most "Auto", and it is selected
            // under the guard so no handler records it.
            if (!deviceInfo.SupportFixedFrequencies || deviceInfo.Frequencies == null)
            {
                FrequencyCombobox.Sensitive = false;
                _ignoreSettingSelectedIndex = true;
                FrequencyCombobox.Active = 0;
                _ignoreSettingSelectedIndex = false;
                return;
            }

            FrequencyCombobox.Sensitive = true;

            var setFrequency = false;
            var index = 0;
            // The start value lines the counter up with combo positions. With sorted ["100","200"]
            // and FixedFrequency "200", a non-INDUSTRIAL list is Auto, 100MHz, 200MHz and index
            // ends at 2; on INDUSTRIAL it ends at 1. Matching compares the plain strings, before
            // the "MHz" suffix is added.
            var currentIndex = (deviceInfo.Region == Region.INDUSTRIAL) ? -1 : 0;
            var sorted = deviceInfo.Frequencies.GetSortedList(deviceInfo);
            foreach (var f in sorted)
            {
                FrequencyCombobox.AppendText($"{f}MHz");
                currentIndex++;
                if (f == deviceInfo.FixedFrequency)
                {
                    setFrequency = true;
                    index = currentIndex;
                }
            }

            // "Auto" counts as found; index stays 0, which is the Auto entry.
            if (deviceInfo.FixedFrequency == "Auto")
            {
                setFrequency = true;
            }

            if (!setFrequency && resetIfNeeded)
            {
                // INDUSTRIAL has no Auto entry, so there the first listed frequency, which index 0
                // shows, is set instead.
                var frequency = deviceInfo.Region == Region.INDUSTRIAL && sorted.Length > 0 ? sorted[0] : "Auto";
                // The dialog's owner is taken four Parent levels up, so this control must sit
                // exactly that deep under a MainWindow.
                var infoDialog = new OkDialog((MainWindow)Parent.Parent.Parent.Parent);
                infoDialog.SetMessage(frequency == "Auto" ? "Setting frequency mode to Auto" : "Setting frequency to " + frequency + "MHz");
                infoDialog.Run();
                // Mutates the caller's DeviceInfo, then clones it into NewDeviceInfo and raises
                // UpgradeClick with a null sender and null args, so the owner applies the new
                // frequency at once.
                deviceInfo.FixedFrequency = frequency;
                FrequencyCombobox.Active = 0;
                NewDeviceInfo = deviceInfo.Clone();
                UpgradeClick?.Invoke(null, null);
            }
            else
            {
                // When nothing matched during a re-list after a bandwidth change, index stays 0,
                // so Auto (or the first frequency on INDUSTRIAL) is selected without a prompt.
                FrequencyCombobox.Active = index;
            }
        }

        private void SetBandwidth(DeviceInfo deviceInfo)
        {
            (BandwidthCombobox.Model as ListStore)?.Clear();
            // With no bandwidth list the combo box stays empty, and its Sensitive is not touched
            // here.
            if (deviceInfo.BandwidthList == null)
            {
                return;
            }
            int index = 0;
            int i = 0;
            foreach (var bandwidth in deviceInfo.BandwidthList)
            {
                // Items follow the device's list order. The one equal to the current Bandwidth is
                // selected, and index 0 is used if none matches.
                BandwidthCombobox.AppendText(_bandwidthMap[bandwidth]);
                if (bandwidth == deviceInfo.Bandwidth)
                {
                    index = i;
                }
                i++;
            }
            BandwidthCombobox.Active = index;
            // The bandwidth can be changed only outside INDUSTRIAL and when there are at least two
            // choices.
            BandwidthCombobox.Sensitive = deviceInfo.Region != Region.INDUSTRIAL && BandwidthCombobox.Model.IterNChildren() > 1;
        }

        private void SetValues(DeviceInfo deviceInfo)
        {
            // Link mode is shown on TX only for the six regions that have _subRegionsMap entries.
            // On other sides its visibility is left unchanged.
            if (deviceInfo.BoardSide == SIDE.TX)
            {
                if (deviceInfo.Region != Region.JAPAN && deviceInfo.Region != Region.EURO && deviceInfo.Region != Region.CANADA && deviceInfo.Region != Region.CHINA
                    && deviceInfo.Region != Region.KOREA && deviceInfo.Region != Region.AUSTRALIA)
                {
                    LinkModeCombobox.Visible = LinkmodeTooltip.Visible = false;
                }
                else
                {
                    LinkModeCombobox.Visible = LinkmodeTooltip.Visible = true;
                }
            }
        }

        private void SetSubRegionItems(DeviceInfo deviceInfo)
        {
            Dictionary<string, SubRegion> subRegions = null;
            if (_subRegionsMap.ContainsKey(deviceInfo.Region))
            {
                subRegions = _subRegionsMap[deviceInfo.Region];
            }

            if (subRegions != null)
            {
                // Appends the display texts, then walks the Values in the same order to find the
                // device's SubRegion. For JAPAN with OUTDOOR this selects index 1; with no match
                // it selects 0.
                foreach (var d in subRegions.Keys)
                {
                    LinkModeCombobox.AppendText(d);
                }
                var index = 0;
                var selectedIndex = 0;
                foreach (var d in subRegions.Values)
                {
                    if (d == deviceInfo.SubRegion)
                    {
                        selectedIndex = index;
                    } 
                    index ++;
                }
                LinkModeCombobox.Active = selectedIndex;
            }
           

           
        }

        public void ConfigurationDataChanged()
        {
            if (_deviceInfo != null && !_ignoreSettingSelectedIndex)
            {
                // Update starts disabled on every call, and each of the three checks below can
                // turn it back on. This is how a choice changed back to the device's value
                // disables it again.
                UpgradeParametersLabel.Sensitive = UpgradeParametersButton.Sensitive = false;

               

                // BW
                foreach (var bandwidth in _bandwidthMap)
                {
                    // A text with no match leaves NewDeviceInfo.Bandwidth as it was.
                    if (BandwidthCombobox.ActiveText == bandwidth.Value)
                    {
                        NewDeviceInfo.Bandwidth = bandwidth.Key;
                    }
                }

                if (NewDeviceInfo.Bandwidth != _deviceInfo.Bandwidth)
                {
                    UpgradeParametersLabel.Sensitive = UpgradeParametersButton.Sensitive = true;
                }

                // Fixed frequency
                if (_deviceInfo.SupportFixedFrequencies)
                {
                    // Strips the suffix the list added. This gives back the plain value or "Auto",
                    // or null when nothing is selected.
                    NewDeviceInfo.FixedFrequency = FrequencyCombobox.ActiveText?.Replace("MHz", "");
                    if (NewDeviceInfo.FixedFrequency != _deviceInfo.FixedFrequency)
                    {
                        UpgradeParametersLabel.Sensitive = UpgradeParametersButton.Sensitive = true;
                    }
                }

                //Subregion
                if (LinkModeCombobox.Visible)
                {
                    // Looks up the texts through NewDeviceInfo.Region, which was cloned from the
                    // baseline.
                    foreach (var subregionItem in _subRegionsMap[NewDeviceInfo.Region])
                    {
                        if (LinkModeCombobox.ActiveText == subregionItem.Key)
                        {
                            NewDeviceInfo.SubRegion = subregionItem.Value;
                        }
                    }
                    if (NewDeviceInfo.SubRegion != _deviceInfo.SubRegion)
                    {
                        UpgradeParametersLabel.Sensitive = UpgradeParametersButton.Sensitive = true;
                    }
                }
            }
        }

        protected void OnBandwidthComboboxChanged(object sender, EventArgs e)
        {
            // Consumes the guard: it clears the flag and ignores this one change.
            if (_ignoreSettingSelectedIndex)
            {
                _ignoreSettingSelectedIndex = false;
                return;
            }
            if (_deviceInfo != null && _deviceInfo.SupportFixedFrequencies)
            {
                // Changing the bandwidth changes which fixed frequencies are offered, so the user
                // is asked first.
                var yesNoDialog = new YesNoDialog((MainWindow)Parent.Parent.Parent.Parent);
                yesNoDialog.SetMessage("Change will effect the fixed frequencies.\n" +
                                     "Do you want to change ?");


                var result = yesNoDialog.Run();
                if (result == (int)ResponseType.No)
                {
                    _ignoreSettingSelectedIndex = true;
                    // User canceled - restore previous selection
                    RevertSelection(BandwidthCombobox);
                    _ignoreSettingSelectedIndex = false;
                    return;
                }

                // NewDeviceInfo now holds the new bandwidth; the list is rebuilt against a
                // baseline clone carrying it, with resetIfNeeded false, so a vanished frequency
                // falls back to index 0 without a dialog or a push.
                ConfigurationDataChanged();
                var deviceInfoToOverride = _deviceInfo.Clone();
                deviceInfoToOverride.Bandwidth = NewDeviceInfo.Bandwidth;
                SetFixedFrequenciesItems(deviceInfoToOverride, false);
            }
            else
            {
                ConfigurationDataChanged();
            }
        }

        protected void OnSBusRateComboboxChanged(object sender, EventArgs e)
        {
            ConfigurationDataChanged();
        }

        /// <summary>
        /// Public, unlike the other handlers. Both branches warn about regional rules and then
        /// recompute. With fixed frequencies, the frequency is also set to index 0, which is Auto
        /// or the first frequency on INDUSTRIAL, and UpgradeClick is raised at once.
        /// </summary>
        public void OnLinkModeComboboxChanged(object sender, EventArgs e)
        {
            if (_deviceInfo != null && !_ignoreSettingSelectedIndex)
            {  
                if (!_deviceInfo.SupportFixedFrequencies)
                {
                    var infoDialog = new OkDialog((MainWindow)Parent.Parent.Parent.Parent);
                    infoDialog.SetMessage("Note ! Radio settings are subject to your regional regulations.");


                    infoDialog.Run();
                    ConfigurationDataChanged();
                    return;
                }

                var dialog = new OkDialog((MainWindow)Parent.Parent.Parent.Parent);
                dialog.SetMessage("Note ! Radio settings are subject to your regional regulations.\n" +
                               "Fixed frequency will be set to 'Auto' and the board will reset");


                dialog.Run();
                ConfigurationDataChanged();
                // If this changes the selection, the frequency handler runs
                // ConfigurationDataChanged again and records it in NewDeviceInfo before
                // UpgradeClick fires.
                FrequencyCombobox.Active = 0;
                UpgradeClick?.Invoke(null, null);
            }
        }

        private void RevertSelection(ComboBox combobox)
        {
            // Toggles between the two entries: 0 becomes 1 and any other index becomes 0. This
            // restores the previous choice only when the list has two items.
            combobox.Active = combobox.Active == 0 ? 1 : 0;
        }

        public void ClosePopups()
        {
            // Closes any dropdown that is open in one of the three combo boxes.
            FrequencyCombobox.Popdown();
            BandwidthCombobox.Popdown();
            LinkModeCombobox.Popdown();
        }

      
    }
}
