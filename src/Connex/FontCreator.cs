/*
 * Builds Pango font descriptions whose weight and size depend on the platform, with Windows using
 * heavier weights and a DPI-based scale factor.
 */
using System;using System.Runtime.InteropServices;
using System.Xml.Serialization;

using Pango;
using Shared;

namespace Connex {

	public static class FontCreator {

		public static double CurrentDPI;

		public static double Scaler () {
			// CurrentDPI defaults to 0, so no DPI adjustment applies until it is set; only Windows
			// with a value above 99 up to 144 scales by Medium on major version 10 and by Small
			// otherwise.
			if (Utils.IsItWindows() && CurrentDPI > 99 && CurrentDPI <= 144)
			{
				if(Environment.OSVersion.Version.Major == 10)
					return Scale.PangoScale * Scale.Medium;
				else
					return Scale.PangoScale * Scale.Small;
			}
			else
				return Scale.PangoScale;
		}

		public static FontDescription GetHeaderFont (int value) {
			return CreateFont(value, true);
		}

		public static FontDescription GetBoldFont () {
			return CreateFont(Utils.IsItWindows()?9:10, true);
		}

		public static FontDescription GetNormalFont () {
			return CreateFont(Utils.IsItWindows()?9:10, false);
		}

		public static FontDescription CreateFont(int value, bool isBold, string fontFamily = "Arial")
		{
			Weight weight;
			if (isBold)
			{
				weight = Utils.IsItWindows() ? Weight.Bold : Weight.Normal;
			}
			else
			{
				weight = Utils.IsItWindows() ? Weight.Normal : Weight.Light;
			}
			// Sizes are in Pango units: off Win32NT the point size gets 2 added, so with Scaler
			// returning PangoScale (1024), a value of 10 becomes 12 × 1024 = 12288.
			double pxScaler = Environment.OSVersion.Platform == PlatformID.Win32NT ? value * Scaler() : (value + 2) * Scaler();
			FontDescription f = new FontDescription(){ Size = (int)pxScaler, Family = fontFamily, Weight = weight };

			return f;
		}
	}
}
