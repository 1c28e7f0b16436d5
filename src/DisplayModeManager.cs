/*
 * Enumerates the Direct3D adapters, picks one (falling back to the default adapter when needed),
 * and keeps that adapter's X8R8G8B8 display modes as parallel width, height and refresh-rate
 * arrays. CheckDisplayModes must run first, because every other method reads those arrays. Two
 * indices are tracked: currentModeIndex is the mode being selected, changed by stepping or by
 * nearest-mode search, and activeModeIndex is the mode in effect. SetActiveToCurrent and
 * SetCurrentToActice copy one index into the other.
 */
using System;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;
using System.Windows.Forms;

namespace RollinCoaster {
	public static class DisplayModeManager {
		/// <summary>
		/// The number of available adapters
		/// </summary>
		public static int numAdapters;
		/// <summary>
		/// Indexed by adapter number; each entry is the device name with "/", "\" and "." removed,
		/// then ":" and the description.
		/// </summary>
		public static string[] adapterNames;
		/// <summary>
		/// After CheckDisplayModes this matches GameSetup.adapterNumToUse, falling back to the
		/// default adapter when the stored number is out of range.
		/// </summary>
		public static int adapterNumToUse;
		public static int activeModeIndex;
		/// <summary>
		/// The number of displaymodes that can be chosed for this adapterNumToUse
		/// </summary>
		public static int displayModeNum;
		/// <summary>
		/// Entry i of the width, height and Hz arrays together describes one mode.
		/// </summary>
		public static int[] displayModeWidth;
		public static int[] displayModeHeight;
		public static int[] displayModeHz;

		/// <summary>
		/// The displaymode which is currently chosen
		/// </summary>
		public static int currentModeIndex;

		public static void SetActiveToCurrent() {
			activeModeIndex = currentModeIndex;
		}

		public static void SetCurrentToActice() {
			currentModeIndex = activeModeIndex;
		}

		public static bool IsCurrentActive() {
			return activeModeIndex == currentModeIndex;
		}

		/// <summary>
		/// Check the display modes available on this hardware.
		/// </summary>
		public static void CheckDisplayModes() {
			/// get the Adaptor numbers
			/// You have to go through every adpatorInformation to check the devicename
			/// It seems that the numbering of the adaptors corresponds in order of which adaptor shows up in this iteration.
			/// However, to be safe, we will construct an arrary with indices corresponding to the actual adaptor number
			AdapterInformation adapterInformation;
			/// Worry about running out-of-range here
			AdapterListCollection adapters = Manager.Adapters;
			numAdapters = adapters.Count;
			adapterNames = new String[numAdapters];
			DisplayModeCollection[] displayModes = new DisplayModeCollection[numAdapters];
			try {
				// Each pass advances the enumerator until its Adapter equals j, so names and mode
				// lists are stored at the adapter's own number whatever the enumeration order;
				// after 100 steps it gives up and flags the default adapter.
				for (int j = 0; j < numAdapters; j++) {
					adapterInformation = (AdapterInformation)adapters.Current;
					int adapIndex = adapterInformation.Adapter;
					int counter = 0;
					while (!(adapIndex == j) & counter < 100) { adapters.MoveNext(); adapterInformation = (AdapterInformation)adapters.Current; adapIndex = adapterInformation.Adapter; displayModes[adapIndex] = adapterInformation.SupportedDisplayModes; counter++; }
					displayModes[adapIndex] = adapterInformation.SupportedDisplayModes;
					if (!(counter < 100)) { GameSetup.isUseDefaultAdapter = true; }
					String mString = adapterInformation.Information.DeviceName;
					mString = mString.Replace("/", "");
					mString = mString.Replace("\\", "");
					mString = mString.Replace(".", "");
					adapterNames[adapterInformation.Adapter] = mString + ":" + adapterInformation.Information.Description;
				}
			}
			catch (Exception e) {
				GameSetup.isUseDefaultAdapter = true;
				numAdapters = 1;
			}
			// With fewer than two adapters, or a stored number outside 0..numAdapters-1, the
			// collection's Default adapter is used, and its modes are fetched here.
			if (!(numAdapters > 1)) GameSetup.isUseDefaultAdapter = true;
			adapterNumToUse = GameSetup.adapterNumToUse;
			if (adapterNumToUse < 0 | adapterNumToUse >= numAdapters) { GameSetup.isUseDefaultAdapter = true; }
			if (GameSetup.isUseDefaultAdapter) {
				adapterInformation = adapters.Default;
				displayModes[adapterInformation.Adapter] = adapterInformation.SupportedDisplayModes;
				adapterNumToUse = adapterInformation.Adapter;
			}
			//Check the display modes for the adapter chosen
			GameSetup.adapterNumToUse = adapterNumToUse;
			/// remove the ones not Hicolor
			int[] displayModeHeightComplete = new int[displayModes[adapterNumToUse].Count];
			int[] displayModeWidthComplete = new int[displayModes[adapterNumToUse].Count];
			int[] displayModeHzComplete = new int[displayModes[adapterNumToUse].Count];
			displayModeNum = 0;
			for (int j = 0; j < displayModes[adapterNumToUse].Count; j++) {
				// MoveNext runs before Current on every pass.
				displayModes[adapterNumToUse].MoveNext();
				DisplayMode displayMode = (DisplayMode)displayModes[adapterNumToUse].Current;
				// Only X8R8G8B8 modes are kept.
				if (displayMode.Format == Format.X8R8G8B8)
				{
					displayModeHeightComplete[displayModeNum] = displayMode.Height;
					displayModeWidthComplete[displayModeNum] = displayMode.Width;
					displayModeHzComplete[displayModeNum] = displayMode.RefreshRate;
					displayModeNum++;
				}
			}
			int buffer;
			// The results of RemoveFromArray with 0 become the stored arrays; the buffer output is
			// not used.
			displayModeHeight = CommonTasks.RemoveFromArray(displayModeHeightComplete, 0, out buffer);
			displayModeWidth = CommonTasks.RemoveFromArray(displayModeWidthComplete, 0, out buffer);
			displayModeHz = CommonTasks.RemoveFromArray(displayModeHzComplete, 0, out buffer);
		}

		/// <summary>
		/// Finds the listed mode nearest to x, y, hz, returning its index in ind and selecting it
		/// as current; returns false when no modes are loaded.
		/// </summary>
		public static bool CheckFullScreenResolutionIndex(int x, int y, int hz, out int ind) {
			ind = 0;
			if (displayModeHz == null | displayModeHeight == null | displayModeHz == null) return false;
			else if (displayModeHeight.Length == 0) return false;
			else {
				float min = float.MaxValue;
				for (int mcount = 0; mcount < displayModeNum; mcount++) {
					// Differences are scaled by 1024, 768 and 75 before being combined; for a
					// 1024x768@60 request, a 1280x1024@60 mode gives scaled differences of 0.25,
					// 0.333 and 0.
					float dist = FMath.Sq((displayModeWidth[mcount] - x) / 1024f) + FMath.Sq((displayModeHeight[mcount] - y) / 768f) + FMath.Sq((displayModeHz[mcount] - hz) / 75f);
					// The strict comparison keeps the earlier mode on ties.
					if (dist < min) {
						min = dist;
						ind = mcount;
					}
				}

				currentModeIndex = ind;

				return true;
			}
		}

		/// <summary>
		/// Same nearest-mode search, but it overwrites x, y and hz with the chosen mode's values.
		/// </summary>
		public static bool CheckFullScreenResolution(ref int x, ref int y, ref int hz) {
			if (displayModeHz == null | displayModeHeight == null | displayModeHz == null) return false;
			else if (displayModeHeight.Length == 0) return false;
			else {
				float min = float.MaxValue;
				for (int mcount = 0; mcount < displayModeNum; mcount++) {
					float dist = FMath.Sq((displayModeWidth[mcount] - x) / 1024f) + FMath.Sq((displayModeHeight[mcount] - y) / 768f) + FMath.Sq((displayModeHz[mcount] - hz) / 75f);
					if (dist < min) {
						min = dist;
						currentModeIndex = mcount;
					}
				}

				x = displayModeWidth[currentModeIndex];
				y = displayModeHeight[currentModeIndex];
				hz = displayModeHz[currentModeIndex];

				return true;
			}
		}

		/// <summary>
		/// Formats the selection as, for example, "1024x768 @ 60 Hz".
		/// </summary>
		public static string CurrentToString() {
			String mString = displayModeWidth[currentModeIndex] + "x" + displayModeHeight[currentModeIndex] + " @ " + displayModeHz[currentModeIndex] + " Hz";
			return mString;
		}

		/// <summary>
		/// Stepping is clamped to 0..displayModeNum-1, so repeated calls stop at the ends.
		/// </summary>
		public static void IncreaseMode() {
			if (currentModeIndex < displayModeNum - 1)
				currentModeIndex++;
		}
		public static void DecreaseMode() {

			if (currentModeIndex > 0)
				currentModeIndex--;
		}

		/// <summary>
		/// These accessors index the arrays filled by CheckDisplayModes and throw if it has not
		/// run.
		/// </summary>
		public static int CurrentDisplayWidth() {
			return displayModeWidth[currentModeIndex];
		}

		public static int CurrentDisplayHeight() {
			return displayModeHeight[currentModeIndex];
		}

		public static int CurrentDisplayHz() {
			return displayModeHz[currentModeIndex];
		}
	}
}
