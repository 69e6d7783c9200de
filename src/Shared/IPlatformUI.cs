/*
 * Contract between the shared API and a platform UI, in both directions. Its events carry requests
 * to subscribers: a parameter or SBus change with the DeviceInfo involved, a firmware check or
 * burn, unregistering one or all receivers, an app update and a config restore. Its operations are
 * called to enable controls, refresh panels from a DeviceInfo or receiver list, show popups,
 * report firmware and app version checks, and drive the upgrade progress display.
 */
using Connex.AMNServer;
using System;
using System.Collections.Generic;

namespace Shared
{
    /// <summary>
    /// This interface defines all the methods implemented by the UI
    /// and enables event emitting by the API
    /// </summary>
    public interface IPlatformUI
    {        
        #region Events

        // Param change event
        event Action<DeviceInfo> ParametersChanged;
        event Action<DeviceInfo> CheckForNewFirmare;
        event Action<DeviceInfo> SBusParametersChanged;
        event Action<string> BurnFirmware;
        /// <summary>
        /// The receiver to drop is named only by this int; the interface gives it no further
        /// meaning.
        /// </summary>
        event Action<int> UnregisterSingleReceiver;
        event Action UpdateApplication;
        event Action RestoreConfig;
        event Action UnregisterAllReceivers;

        #endregion Events

        #region Operations

        void EnableControls(bool isControlEnabled);

        /// <summary>
        /// isUpdateInProgress defaults to false, so callers that omit it report that no update is
        /// running.
        /// </summary>
        void UpdateComponents(DeviceInfo deviceInfo, bool isUpdateInProgress = false);

        void UpdateFWPanelMessage(string message);

        void UpdateRegisteredDevice(List<RegisteredDeviceInfo> list, DeviceInfo deviceinfo);

        void UpdateLinkParameters(DeviceInfo deviceinfo);

        void UpdateSBusControl(DeviceInfo deviceinfo);

        void ShowPopup(string text, bool isSuccess);

        /// <summary>
        /// Firmware upgrade progress is reported per UpgradeStages value with text and an integer
        /// progress; FinishStage and ErrorStage then close that stage as done or failed.
        /// </summary>
        void NotifyFWProgress(UpgradeStages stage, string text, int progress);
        void OnCheckForNewFWVersion(string Version, bool isNewVersionExists, bool isSuccess, string FailureMsg);
        void OnCheckForNewAppVersion(ClientVersionStatus obj);
        void FinishStage(UpgradeStages stage);
        void ErrorStage(UpgradeStages stage);

        void NotifyAppProgress(int progress);

        void SetUpdateMode(bool isOn);
        void CloseApp();
        void ClosePopups();

        /// <summary>
        /// Outcome callbacks come in Success/Fail pairs for config update, burn, unregister and
        /// restore defaults; onRegionMismatch stands alone with no pair.
        /// </summary>
        void onConfigUpdateSuccess();
        void onConfigUpdateFail();

        void onBurnSuccess();
        void onBurnFail();

        void onUnregisterSuccess();
        void onUnregisterFail();

        void onRestoreDefaultsSuccess();
        void onRestoreDefaultsFail();

        void onRegionMismatch();

        #endregion Operations                  
    }    
}
