/*
 * Connects a platform UI, a device API and a web API. The constructor subscribes the handlers to
 * UI requests and routes device, upload and download progress back to the UI. Each device
 * operation runs only while `_state` is Online. It disables the controls and does its work on a
 * background task with `UpdateInProgress` set. It reports the result through a private success or
 * failure event and logs to the server. Its `finally` block clears the flag, re-enables the
 * controls and falls back to the disconnected view if the device is gone. `_state` changes only in
 * `UpdateUi`, which the device API drives through `UpdateUIEvent`.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using Connex.AMNServer;
using Connex.LogServer;

namespace Shared
{
	public class Controller
	{
		/// <summary>
		/// Each private event gets exactly one UI callback in the constructor and is raised from
		/// inside a background task, so that callback runs on the task's thread, not the caller's.
		/// </summary>
		event Action ConfigUpdateSuccess;
		event Action ConfigUpdateFail;

		event Action BurnSuccess;
		event Action BurnFail;

		event Action UnregisterSuccess;
		event Action UnregisterFail;

		event Action RestoreDefaultsSuccess;
		event Action RestoreDefaultsFail;

		/// <summary>
		/// Raised in place of `BurnFail` when a burn fails with the exact message "Region
		/// mismatch".
		/// </summary>
		event Action RegionMismatch;

		/// <summary>
		/// Gates every public operation; requests arriving while Offline are silently ignored.
		/// </summary>
		AppStates _state = AppStates.Offline;
		readonly DeviceAPI _api;
		readonly IPlatformUI _ui;
		readonly IPlatformSpecific _platformSpecificFunctions;
		readonly WebApi _webApi;

		public Controller(IPlatformSpecific platformSpec, IPlatformUI ui)
		{
			_platformSpecificFunctions = platformSpec;
			_ui = ui;
			_api = new DeviceAPI();
			_webApi = new WebApi(platformSpec);
			ConfigUpdateSuccess += _ui.onConfigUpdateSuccess;
			ConfigUpdateFail += _ui.onConfigUpdateFail;
			BurnSuccess += _ui.onBurnSuccess;
			BurnFail += _ui.onBurnFail;
			UnregisterSuccess += _ui.onUnregisterSuccess;
			UnregisterFail += _ui.onUnregisterFail;
			RestoreDefaultsSuccess += _ui.onRestoreDefaultsSuccess;
			RestoreDefaultsFail += _ui.onRestoreDefaultsFail;
			RegionMismatch += _ui.onRegionMismatch;

			if(_platformSpecificFunctions.GetOperationMode()==OperationModeEnum.Online)
			{
				// Subscribed before `CheckClientVersion` runs, so a close request raised during
				// that check can reach the UI.
				_webApi.CloseAppEvent += _ui.CloseApp;
				_webApi.CheckClientVersion();

				_webApi.CheckForNewAppVersionEvent += _ui.OnCheckForNewAppVersion;
				_ui.UpdateApplication += _webApi.DownloadApplication;
				_webApi.NotifyAppProgress += _ui.NotifyAppProgress;
			}

			_ui.UnregisterAllReceivers += UnregisterAllReceivers;
			_ui.UnregisterSingleReceiver +=UnregisterSingleReceiver;
			_ui.ParametersChanged += OnUpdateParameters;
			_ui.RestoreConfig += RestoreConfig;
			_api.NotifyProgress += _ui.NotifyFWProgress;

			_api.UpdateUIEvent += UpdateUi;
			_ui.BurnFirmware += OnBurnFirmware;
			_ui.SBusParametersChanged += UpdateSBusParameters;
			_api.RegisteredReceiversChanged += _ui.UpdateRegisteredDevice;

			// Starts in the disconnected view before the device reader runs, so a device the reader
			// reports at once is not reset to that view afterwards.
			UpdateUi(false);
			_api.StartReadingDevice();

			// Firmware progress and new-firmware checks are wired in both operation modes, unlike
			// the application update events above.
			_webApi.NotifyProgress += _ui.NotifyFWProgress;
			_webApi.CheckForNewFwVersionEvent += _ui.OnCheckForNewFWVersion;

			_ui.CheckForNewFirmare += _webApi.CheckForNewFwVersion;
			_api.ServerLogged += ApiOnServerLogged;
		}

		/// <summary>
		/// Uses `UpdateInProgress` as a guard, so a connect report during an operation sets
		/// `_state` Online but starts no refresh. For example, a reconnect after `RestartAfterBurn`
		/// is skipped here, and the burn's `finally` block clears the flag before calling this
		/// again, so the refresh happens then.
		/// </summary>
		void UpdateUi(bool deviceConnected)
		{
			_state = deviceConnected ? AppStates.Online : AppStates.Offline;
			if (deviceConnected)
			{
				if (_api.UpdateInProgress)
					return;
				_api.UpdateInProgress = true;
				Task.Factory.StartNew(() =>
				{
					// The first pass with true shows the device as busy using a copy of the cached
					// info, which UpdateDevice clears and refills meanwhile, and the second pass
					// after UpdateDevice shows the refreshed values and re-enables the view.
					_ui.UpdateComponents(_api.DeviceInfo.Clone(), true);
					_ui.UpdateRegisteredDevice(_api.RegisteredReceiversList, _api.DeviceInfo);
					_api.UpdateDevice();
					_webApi.LogToServer("Connected to device", LogType.LogTypeInfo, _api.DeviceInfo, false);

					_ui.UpdateComponents(_api.DeviceInfo, false);
					_ui.UpdateRegisteredDevice(_api.RegisteredReceiversList, _api.DeviceInfo);
					_api.UpdateInProgress = false;
				});
			}
			else
			{
				// Clearing the flag lets the next connect report start a refresh. Passing null to
				// `UpdateComponents` selects the disconnected view.
				_api.UpdateInProgress = false;
				_ui.UpdateComponents(null, false);
			}
		}

		/// <summary>
		/// Writes bandwidth, then the fixed frequency if supported, then the subregion, then
		/// restarts and rereads the device. Any negative result throws and skips the later writes;
		/// writes already made are not undone here.
		/// </summary>
		public void OnUpdateParameters(DeviceInfo device)
		{
			if (_state != AppStates.Online)
				return;

			_ui.EnableControls(false);
			Task.Factory.StartNew(() =>
			{
				try
				{

					_api.UpdateInProgress = true;
					if (_api.SetBandwidth(device.Bandwidth) < 0)
						throw new Exception("Failed to set frequency");

					if (device.SupportFixedFrequencies)
					{
						// "Auto" selects `AUTO_FREQUENCY`; any other text is parsed and multiplied
						// by 1000, e.g. "2410" gives 2410000. Non-numeric text makes `uint.Parse`
						// throw, which ends in `ConfigUpdateFail`.
						var frequency = Frequency.AUTO_FREQUENCY;
						if (device.FixedFrequency != "Auto")
							frequency = uint.Parse(device.FixedFrequency) * 1000;

						if (_api.SetFixedFrequency(frequency) < 0)
							throw new Exception("Failed to set frequency");
					}

					if (_api.SetSubRegion(device.SubRegion) < 0)
						throw new Exception("Failed to set subregion");
					// Restarting before `UpdateDevice` means the link parameters shown are the
					// ones read back after the restart.
					_api.Restart();
					_api.UpdateDevice();
					_ui.UpdateLinkParameters(_api.DeviceInfo);
					if (ConfigUpdateSuccess != null)
						ConfigUpdateSuccess();
					Trace.WriteLine("Configuration Succeeded");
					_webApi.LogToServer("Configuration Succeeded", LogType.LogTypeInfo, _api.DeviceInfo, false);
				}
				catch (Exception e)
				{
					Trace.WriteLine(e.Message);
					if (ConfigUpdateFail != null)
						ConfigUpdateFail();
				}

				finally
				{
					_api.UpdateInProgress = false;
					_ui.EnableControls(true);
					// A device lost during the restart switches the view to disconnected and sets
					// `_state` to Offline.
					if (!_api.DeviceIsPresent())
						UpdateUi(false);
				}
			});
		}



		/// <summary>
		/// Moves through the Download, Burn, Reset and End stages, marking each finished or errored
		/// on the UI.
		/// </summary>
		public void OnBurnFirmware(string fileName)
		{
			if (_state != AppStates.Online)
				return;
			_ui.SetUpdateMode(true);
			Task.Factory.StartNew(() =>
			{
				try
				{
					_api.UpdateInProgress = true;

					byte[] binfile;
					if (_platformSpecificFunctions.GetOperationMode() == OperationModeEnum.Online)
					{
						_ui.UpdateFWPanelMessage("Downloading...");
						binfile = _webApi.DownloadFirmware(_api.DeviceInfo.Clone());
						_webApi.DownloadWaiting.WaitOne();
					}
					else
						binfile = Utils.LoadFimware(fileName);

					// Covers a failed download and a failed file load alike.
					if (binfile == null)
					{
						_ui.ErrorStage(UpgradeStages.Download);
						_ui.UpdateFWPanelMessage("Loading firmware Failed!");
						throw new Exception("Failed to load firmware");
					}
					_ui.FinishStage(UpgradeStages.Download);

					_ui.UpdateFWPanelMessage("Installing new firmware...");
					// With the CheckRegion feature, the product read from the image must be
					// non-empty and equal the device's `ProductID`. The same feature flag is also
					// passed to `BurnFW`.
					if (BrandingResourceResolver.CheckFeature("CheckRegion"))
					{
						var product = _api.GetProductFromFirmware(binfile);
						if (string.IsNullOrEmpty(product) || product != _api.DeviceInfo.ProductID)
							throw new Exception("Region mismatch");
					}
					if (_api.BurnFW(binfile, BrandingResourceResolver.CheckFeature("CheckRegion")) < 0)
					{
						_ui.ErrorStage(UpgradeStages.Burn);
						_ui.UpdateFWPanelMessage("Install Failed! Please reboot and try again.");
						_webApi.LogToServer("Failed burning", LogType.LogTypeError, _api.DeviceInfo, false);
						throw new Exception("Failed burn firmware");

					}
					_ui.FinishStage(UpgradeStages.Burn);

					_ui.UpdateFWPanelMessage("Restarting...");

					if (_api.RestartAfterBurn() < 0)
					{
						_ui.ErrorStage(UpgradeStages.Reset);
						_webApi.LogToServer("Restart Failed!", LogType.LogTypeError, _api.DeviceInfo, false);
						throw new Exception("Restart Failed!");

					}
					_ui.FinishStage(UpgradeStages.Reset);
					System.Threading.Thread.Sleep(1000);

					_ui.FinishStage(UpgradeStages.End);
					if (BurnSuccess != null)
						BurnSuccess();
					Trace.WriteLine("Firmware upgrade succeded");
					_webApi.LogToServer("Upgrade succeeded", LogType.LogTypeInfo, _api.DeviceInfo, false);
				}
				catch (Exception e)
				{
					Trace.WriteLine(e.Message);
					// The region case is told apart only by message text, so changing the text
					// thrown above would turn a region mismatch into `BurnFail`.
					if (e.Message == "Region mismatch")
					{
						if (RegionMismatch != null)
							RegionMismatch();
					}
					else if (BurnFail != null)
					{
						BurnFail();
					}
				}
				finally
				{
					_api.UpdateInProgress = false;
					// Unlike the other handlers, this always calls `UpdateUi`, so a device still
					// present after the restart gets a full refresh. The flag is cleared first so
					// that refresh is not skipped.
					UpdateUi(_api.DeviceIsPresent()); //update all settings after restart 
					_ui.SetUpdateMode(false);
				}
			});
		}

		/// <summary>
		/// Restores defaults, restarts and rereads the device, then refreshes both the link and
		/// SBus controls, since both are reread after the restore.
		/// </summary>
		public void RestoreConfig()
		{
			if (_state != AppStates.Online)
				return;

			_ui.EnableControls(false);
			Task.Factory.StartNew(() =>
				{
					try
					{
						_api.UpdateInProgress = true;
						if (_api.RestoreDefaultConfiguration() < 0)
							throw new Exception("Failed to restore default config");
						_api.Restart();
						_api.UpdateDevice();
						_ui.UpdateLinkParameters(_api.DeviceInfo);
						_ui.UpdateSBusControl(_api.DeviceInfo);
						if (RestoreDefaultsSuccess != null)
							RestoreDefaultsSuccess();

						_webApi.LogToServer("Restore storage succeeded", LogType.LogTypeInfo, _api.DeviceInfo, false);
						_webApi.LogToServer("Configration Succeeded", LogType.LogTypeInfo, _api.DeviceInfo, false);
						Trace.WriteLine("Restore storage succeeded");
					}
					catch (Exception e)
					{
						Trace.WriteLine(e.Message);
						if (RestoreDefaultsFail != null)
							RestoreDefaultsFail();
						_webApi.LogToServer("Update failed", LogType.LogTypeError, _api.DeviceInfo, false);
					}
					finally
					{
						_api.UpdateInProgress = false;
						_ui.EnableControls(true);
						if (!_api.DeviceIsPresent())
							UpdateUi(false);
					}
				});
		}


		/// <summary>
		/// No restart is done here; the device is reread so the UI gets the emptied receiver list.
		/// </summary>
		public void UnregisterAllReceivers()
		{
			if (_state != AppStates.Online)
				return;
			_ui.EnableControls(false);
			Task.Factory.StartNew(() =>
			{
				try
				{
					_api.UpdateInProgress = true;
					var res = _api.UnregisterAllDevices();
					if (res < 0)
						throw new Exception("Failed to unregister all receivers");
					_api.UpdateDevice();
					_ui.UpdateRegisteredDevice(_api.RegisteredReceiversList, _api.DeviceInfo);
					if (UnregisterSuccess != null)
						UnregisterSuccess();

					_webApi.LogToServer("Unregistered devices", LogType.LogTypeInfo, _api.DeviceInfo, false);
					Trace.WriteLine("Unregistered devices");
				}
				catch (Exception e)
				{
					Trace.WriteLine(e.Message);
					if (UnregisterFail != null)
						UnregisterFail();
					_webApi.LogToServer("Unregisted device failed", LogType.LogTypeError, _api.DeviceInfo, false);
				}
				finally
				{
					_api.UpdateInProgress = false;
					_ui.EnableControls(true);
					if (!_api.DeviceIsPresent())
						UpdateUi(false);
				}

			});
		}

		public void UnregisterSingleReceiver(int registeredReceiverIndex)
		{
			if (_state != AppStates.Online)
				return;
			_ui.EnableControls(false);
			Task.Factory.StartNew(() =>
				{
					try
					{
						_api.UpdateInProgress = true;
						// The index is passed to the API unchecked; a negative result raises
						// `UnregisterFail`.
						var res = _api.UnregisterSingleDevice(registeredReceiverIndex);
						if (res < 0)
							throw new Exception("Failed to unregister single receiver");
						
						_api.UpdateDevice();
						_ui.UpdateRegisteredDevice(_api.RegisteredReceiversList, _api.DeviceInfo);
						if (UnregisterSuccess != null)
							UnregisterSuccess();

						_webApi.LogToServer("Unregistered devices", LogType.LogTypeInfo, _api.DeviceInfo, false);
						Trace.WriteLine("Unregistered single device");
					}
					catch (Exception e)
					{
						Trace.WriteLine(e.Message);
						if (UnregisterFail != null)
							UnregisterFail();
						_webApi.LogToServer("Unregisted device failed", LogType.LogTypeError, _api.DeviceInfo, false);
					}
					finally
					{
						_api.UpdateInProgress = false;
						_ui.EnableControls(true);
						if (!_api.DeviceIsPresent())
							UpdateUi(false);
					}

				});
		}


		/// <summary>
		/// Sets the SBus parameters and then the rate, stopping at the first negative result, then
		/// restarts and rereads the device so the SBus control shows the stored values.
		/// </summary>
		public void UpdateSBusParameters(DeviceInfo device)
		{
			if (_state != AppStates.Online)
				return;

			_ui.EnableControls(false);
			Task.Factory.StartNew(() =>
			{
				try
				{

					_api.UpdateInProgress = true;
					if (_api.SetSbusParameters(device) < 0)
						throw new Exception("Failed to set SBus parameters");
					if (_api.SetSBusRate(device.SBUSRate) < 0)
						throw new Exception("Failed to set SBus Rate");
					_api.Restart();
					_api.UpdateDevice();
					_ui.UpdateSBusControl(_api.DeviceInfo);

					if (ConfigUpdateSuccess != null)
						ConfigUpdateSuccess();

					_webApi.LogToServer("Configuration Succeeded", LogType.LogTypeInfo, _api.DeviceInfo, false);
					Trace.WriteLine("Configuration Succeeded");
				}
				catch (Exception e)
				{
					Trace.WriteLine(e.Message);
					if (ConfigUpdateFail != null)
						ConfigUpdateFail();
					_webApi.LogToServer("Update Failed", LogType.LogTypeError, _api.DeviceInfo, false);
				}

				finally
				{
					_api.UpdateInProgress = false;
					_ui.EnableControls(true);
					if (!_api.DeviceIsPresent())
						UpdateUi(false);
				}

			});
		}


		/// <summary>
		/// Forwards a logging request from the device API to the web API with the same data, type,
		/// device info and sync flag. `Success` is set once that call returns.
		/// </summary>
		void ApiOnServerLogged(object sender, LogToServerEventArgs e)
		{
			_webApi.LogToServer(e.Data, e.LogType, e.DeviceInfo, e.Sync);
			e.Success = true;

		}
	}
}
