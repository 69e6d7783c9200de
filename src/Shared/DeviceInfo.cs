/*
 * Holds a device's board side, radio settings, versions, serial number, fail-safe data and
 * registered devices, and derives from them whether that state is usable. The constructor calls
 * Clear, so each field starts at an empty or UNKNOWN default; only InBootMode, SerialNumber and
 * Frequencies start as null. The validity properties read these fields directly, and Clone gives a
 * copy whose list can be changed apart from the original.
 */
using System;
using System.Collections.Generic;
using System.Linq;
namespace Shared
{
    public class DeviceInfo
    {
        public SIDE BoardSide { get; set; }
        public Bandwidth Bandwidth { get; set; }
        public Region Region { get; set; }
        public SubRegion SubRegion { get; set; }
        public int SBUSRate { get; set; }
        public Version AppVersion { get; set; }
        public string ProductID { get; set; }
        public bool? InBootMode { get; set; }
        public string SerialNumber { get; set; }
        public Version AmnVersion { get; set; }
        public int FailSafeTimeout { get; set; }
        public byte[] FailSafeChannelUpdate { get; set; }
        public byte[] FailSafeChannelData { get; set; }
        public bool HasFailSafe { get; set; }
        public List<RegisteredDeviceInfo> RegisteredDevices;
        public Bandwidth[] BandwidthList { get; set; }
        public bool SupportFixedFrequencies { get; set; }
        public Frequencies Frequencies { get; set; }
        public string FixedFrequency { get; set; }
        public int AppProtocol { get; set; }
        /// <summary>
        /// Compares only the major component, so AMN version 2.0.0 gives true and 1.9.9 gives
        /// false.
        /// </summary>
        public bool AllowUnregisterSingleDevice { get { return (AmnVersion.Major >= 2); } }
        public DeviceInfo()
        {
            Clear();
        }
        public void Clear()
        {
            BoardSide = SIDE.UNKNOWN;
            Bandwidth = Bandwidth.UNKNOWN;
            Region = Region.UNKNOWN;
            SubRegion = SubRegion.UNKNOWN;
            SBUSRate = 0;
            // Both versions reset to 0.0.0, which IsAmnValid rejects, so a cleared instance never
            // reports IsDeviceOk.
            AppVersion = new Version("0.0.0");
            ProductID = string.Empty;
            InBootMode = null;
            SerialNumber = null;
            AmnVersion = new Version("0.0.0");
            FailSafeTimeout = 0;
            FailSafeChannelData = new byte[0];
            FailSafeChannelUpdate = new byte[0];
            HasFailSafe = false;
            RegisteredDevices = new List<RegisteredDeviceInfo>();
            SupportFixedFrequencies = false;
            Frequencies = null;
            BandwidthList = new Bandwidth[0];
            AppProtocol = 0;
            FixedFrequency = string.Empty;
        }
        public bool IsAmnValid
        {
            get
            {
                return !(AmnVersion == null || AmnVersion.ToString() == "255.255.255" || AmnVersion.ToString() == "0.0.0" || AmnVersion.ToString() == "0.0.0.0" || AmnVersion.ToString() == "0.0.0.255");
            }
        }
        public bool IsDeviceOk
        {
            get
            {
                // IsNullOrEmpty runs first so All never sees a null serial; a serial such as AB-12
                // fails because the dash is not a letter or digit.
                return IsAmnValid && (BoardSide != SIDE.UNKNOWN) && !string.IsNullOrEmpty(SerialNumber) && SerialNumber.All(char.IsLetterOrDigit);
            }
        }
        private bool IsSBUSRateValid
        {
            get
            {
                // Only these two exact rates pass; any other value, including 0 after Clear, is
                // rejected.
                return SBUSRate == 6300 || SBUSRate == 15000;
            }
        }
        private bool IsBandwidthValid
        {
            get
            {
                return Bandwidth == Bandwidth._20M || Bandwidth == Bandwidth._40M || Bandwidth == Bandwidth.AUTO;
            }
        }
        public DeviceInfo Clone()
        {
            // MemberwiseClone copies fields shallowly. The registered-device list gets its own copy;
            // the fail-safe arrays get theirs below only when HasFailSafe is set, otherwise both
            // instances share them.
            DeviceInfo cloned = (DeviceInfo)MemberwiseClone();
            if (RegisteredDevices != null)
                cloned.RegisteredDevices = new List<RegisteredDeviceInfo>(RegisteredDevices);

            // Arrays are copied only in this case.
            if (HasFailSafe)
            {
                cloned.FailSafeChannelData = (byte[])FailSafeChannelData.Clone();
                cloned.FailSafeChannelUpdate = (byte[])FailSafeChannelUpdate.Clone();
            }
            return cloned;
        }
    }
}
