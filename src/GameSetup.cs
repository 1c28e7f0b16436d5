/*
 * Holds the program's global settings as mutable static fields and saves a subset of them to a
 * versioned binary file, which it can load back. SaveSetup first renames any existing file to a
 * ".old" copy, then writes a version number of 1007 followed by values in a fixed order. LoadSetup
 * resets the input mappings to their defaults and then reads the values back positionally in that
 * same order. Both methods therefore have to change together, because a field added to or removed
 * from one side shifts every value read after it. GetWorldHeight also records its result in
 * currentLevelMapHeight as a side effect.
 */
using System;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;
using Microsoft.DirectX.DirectInput;
using System.Windows.Forms;
using System.IO;
using System.Security.AccessControl;


namespace RollinCoaster
{
	/// <summary>
	/// Setup for running the program.
	/// </summary>
	/// 
	public static class GameSetup
	{
		public static bool isLoadSetup = true;
		public static bool isBeta = false;
		public static bool isFullVersion = false;
		/// <summary>
		/// When true, LoadSetup still reads the stored windowed flag, so later values stay aligned,
		/// but leaves isWindowed unchanged.
		/// </summary>
		public static bool isNoLoadWindowed = false;
		/// <summary>
		/// When true, LoadSetup reads and discards the two stored full-screen dimensions, keeping
		/// fullScreenX and fullScreenY as they are.
		/// </summary>
		public static bool isNoLoadScreenSize = false;
		public static bool isSafeSetup = false;

		/// <summary>
		/// Enumeration containing the grades used for the computer performance.
		/// </summary>
		/// 
		public enum Grade { Min, Low, Mid, High, Max }

		public static bool DEBUG = false;

		public static bool isScreenShotMode = false;

		// Working paths
		public static string executablePath = Application.StartupPath;
		public static string appDatapath = Application.CommonAppDataPath;
		public static string effectPath = "effects";
		public static string audioPath = "audio";
		public static string texturePath = "textures";
		public static string coasterPath = "coasters";
		public static string playerPath = "data";
		public static string levelsPath = "levels";
		public static string artPath = "art";

		// Ground Map textures
		public static string[] groundMapTextures1 =
		{
            "groundsea/groundrock1024.jpg",
            "groundsea/grass1024.jpg",
            "groundsea/snow_256.dds"
		};

		public static int maxUpdateLevelPlayer = 15;
		public static int maxUpdateLevelOpponents = 10;
		public static int introLogoSegment0 = 7;
		public static int introLogoSegment1 = 8;

		// Display adapter data
		public static int adapterNumToUse = 0;
		/// <summary>
		/// Static initializers run in textual order, so this copies the initial value 0 once; later
		/// changes to adapterNumToUse do not update it.
		/// </summary>
		public static int adapterNumUsed = adapterNumToUse;
		public static bool isUseDefaultAdapter = true;
		/// <summary>
		/// Like adapterNumUsed, this is a one-time copy of the initializer value (true).
		/// </summary>
		public static bool isUsedDefaultAdapter = isUseDefaultAdapter;
		public static bool isWindowed = false;

		// Display mode parameters
		public static bool isSmoothNormals = true;
		public static bool isDisplayStats = true;
		public static bool isVideoSync = false;
		public static bool isUseHardwareProcessing = true;
		public static bool useIteration = false;
		/// <summary>
		/// Computed once from isWindowed's initial false, so it starts as true; LoadSetup
		/// recomputes it after reading isWindowed.
		/// </summary>
		public static bool isWantFullscreen = !isWindowed;
		public static bool isUseMini = true;

		// Force Feedback data
		public static int FFGain = 10000;
		public static bool isUseForceFeedback = true;

		// Control sensitivities
		public static GameSetup.Grade mouseSensitivityLevel = GameSetup.Grade.Mid;
		public static GameSetup.Grade keyboardSensitivityLevel = GameSetup.Grade.Mid;
		public static GameSetup.Grade joystickSensitivityLevel = GameSetup.Grade.Mid;
		/// <summary>
		/// Each table has five entries, matching the five Grade members in order, so the Mid
		/// default is the third entry (0.0075f for the mouse).
		/// </summary>
		public static float[] mouseSensitivity = { 0.0015f, 0.0044f, 0.0075f, 0.015f, 0.025f };
		public static float[] keyboardSensitivity = { 0.2f, 0.6f, 1.0f, 2.0f, 5.0f };
		public static float[] joystickSensitivity = { 0.5f, 0.7f, 1.0f, 1.4f, 2.0f };

		// GameSetup for running program
		public static bool isMenuMode = true;

		public static int timesPlayedThisSession = 0;

		public static GameSetup.Grade computerPerformance = GameSetup.Grade.Max;
		public static bool isAutoDetectPerformance = false;

		// Window size
		public static int windowSizeX = 800;
		public static int windowSizeY = 600;
		// Full screen size
		public static int fullScreenX = 1280;
		public static int fullScreenY = 720;
		/// <summary>
		/// These start as copies of 1280 and 720. SaveSetup writes them ahead of the actual sizes,
		/// and LoadSetup reads those first two values into fullScreenX and fullScreenY.
		/// </summary>
		public static int fullScreenXWanted = fullScreenX;
		public static int fullScreenYWanted = fullScreenY;
		// Display refresh rate
		public static int fullScreenRefreshRate = 60;
		public static int fullScreenRefreshRateWanted = fullScreenRefreshRate;

		/// <summary>
		/// Evaluated once at class initialization as 800 / 600 ≈ 1.333; changing the window size
		/// later does not recompute it.
		/// </summary>
		public static float aspect = (float)windowSizeX / windowSizeY;

		public static float speed = 200;        // Camera speeds
		public static float turnSpeed = FMath.PI / 2;
		public static float pitchSpeed = FMath.PI / 10;
		public static float rollSpeed = FMath.PI / 4;

		public static Vector3 cameraDebugPos = new Vector3();

		// Setup of sounds
		public static bool isMusic = true;
		public static int volumeMusic = 100;
		public static int volumeSFX = 100;

		// Gameplay setups
		public static bool isShowHelpTexts = true;
		public static bool isShowHelpTextsOnlyOnce = false;
		public static bool isShowLevelInfoInHelp = true;
		public static bool isUseRealisticPhysics = false;

		public static bool isUseJoystick = true;
		public static bool isWantJoystick = true;
		public static bool isUseKeyboard = true;
		public static bool isUseMouse = true;

		public static bool isUseMenuJoystick = true;
		public static bool isUseMenuKeyboard = true;
		public static bool isUseMenuMouse = true;

		// Gameplay setup
		public static bool isDrawGround = true;
		public static bool isDistantTerrain = true;
		public static bool isDrawGrass = false;
		public static bool isSnowing = true;
		public static bool isSky = true;
		public static bool isStars = true;
		public static bool isLake = true;
		public static bool isCoaster = true;
		public static bool isPlayerBall = true;
		public static bool isOtherBalls = true;
		public static bool isBallTorus = true;
		public static bool isDust = true;
		public static bool isRailsparks = true;
		public static bool isBallparks = true;
		public static bool isBubbles = true;
		public static bool isPowerUps = true;
		public static bool isDisplayScore = true;
		public static bool isScreenPass = false;
		public static bool isSun = true;
		public static bool isVolcanoSmoke = true;
		public static bool isCrowdElementals = true;
		public static bool isDrawLava = true;
		public static bool isGauges = true;

		// GameSetup of number of different objects displayed
		public static int numOtherBalls = 0;
		public static int numCrowdElementals = 40;
		public static float maxDistToShowCrowdElementals = 500.0f;

		public static int numStarsToPick = 0;

		public static float gravityNormal = -45.0f;

		public static int numEnergyUps = 0;

		// Time of day in hours
		public static float timeOfDayHourTraining = 12.0f;

		// How many laps in a race
		public static int lapsTraining = 1;

		// Fog setup
		public static float fogStart = 8000.0f;
		public static float fogRange = 16000.0f;
		public static ColorValue fogColor = new ColorValue(127, 151, 189);
		public static float fogMaxRange = 16000.0f;
		public static float useMiniDistance = 1000.0f;

		// Light values
		public static ColorValue lightAmbient = new ColorValue(0.4f, 0.4f, 0.4f);
		public static ColorValue lightDiffuse = new ColorValue(0.8f, 0.8f, 0.8f);
		public static ColorValue lightSpecular = new ColorValue(1.0f, 0.95f, 0.90f);

		// Sun location
		public static float sunPitch = 20.0f;
		public static float sunYaw = 180.0f;

		// World setup
		public static float worldMapHeight = 40.0f;
		public static float worldMapSizeFactor = 3.0f;
		public static float currentLevelMapHeight = 0.0f;

		public static string worldMapFilename = "volcanoisland.png";

		public static float worldXSize = 5000.0f;
		public static float worldZSize = 5000.0f;
		public static float worldHeight = -1.0f;
		/// <summary>
		/// Uses worldXSize and worldZSize as declared above, giving (2500, 0, 2500), the horizontal
		/// centre of the 5000 × 5000 world.
		/// </summary>
		public static Vector3 startPosition = new Vector3(worldXSize/2.0f, 0.0f, worldZSize/2.0f);

		public static int worldSubGridSize = 16;

		public static float numberOfGrassFinsPerM2 = 0.001f;
		public static float grassLimit = 50.0f;
		public static float grassScalingFactor = 8.0f;

		public static int numberOfSnowingParticles = 2000;

		public static float waterHeight = 10.0f;
		public static float waterHeightDivider = 20.0f;

		public static int numPowerUpsInSegment = 3;

		public static bool isGenerateRandomCoaster = true;
		public static string coasterFilename = "c1.coaster";

		public static bool isShowIntro = true;

		/// <summary>
		/// Built once from appDatapath and playerPath at initialization, so later changes to either
		/// path do not affect it.
		/// </summary>
		public static string setupFilename = appDatapath + "/" + playerPath + "/setup.bin";

		public static string[] areaNames =
			{
                "Part 1. Arrival",
                "Part 2. Eruption",
                "Part 3. Lava",
                "Part 4. Finals"
			};

		public static float eruptionFrac = 0.0f;

		public static Vector3 midMap;
		public static float waveTime = 0.0f;

		/// <summary>
		/// Return the resulting world height based on the given mapSize.
		/// </summary>
		public static float GetWorldHeight(float mapSize)
		{
			// Scales a 0–255 map value by the world height factors; for example, mapSize 255 gives
			// 255 * 40 / 255 * 3 * 0.75 = 90.
			float height = mapSize * worldMapHeight / 255.0f * worldMapSizeFactor * 0.75f; // 0.75 based the map height on the size of the ground triangle map
			// The result is also cached here, so each call overwrites the current level's map
			// height.
			currentLevelMapHeight = height;

			return height;
		}

		/// <summary>
		/// Save the data to the given file.
		/// </summary>
		/// 
		public static void SaveSetup(string filename, JoystickHandler joystick, MouseKeyboardHandler mouse)
		{
			try
			{
				// Rotates the previous file to ".old", replacing any earlier ".old", because
				// File.Move fails when the destination already exists.
				if (System.IO.File.Exists(filename))
				{
					// Save the setup file from last version, so we do not loose settings in case of version change
					if (System.IO.File.Exists(filename + ".old"))
						System.IO.File.Delete(filename + ".old");

					System.IO.File.Move(filename, filename + ".old");
				}
			}
			catch (Exception e)
			{
				// A failed rotation is only reported in DEBUG builds, and saving still goes on to
				// overwrite the file.
				if (GameSetup.DEBUG)
					MessageBox.Show("Unable to move setup file to .old setupfile: " + e.Message);
			}

			FileStream file;
			try
			{
				// FileMode.Create creates the file or truncates an existing one. The buffer size
				// is 0x40 bytes.
				file = new FileStream(filename, FileMode.Create, FileSystemRights.FullControl, FileShare.Read | FileShare.Write | FileShare.Delete, 0x40 /*buffersize*/, FileOptions.None);
			}
			catch (Exception e)
			{
				if (GameSetup.DEBUG)
					MessageBox.Show("Error while trying to create file: " + e.Message + "\nUnable to save setup data");
				// If the file cannot be created, nothing is written and the setup on disk is left
				// as it was after the rotation step.
				return;
			}

			BinaryWriter writer = new BinaryWriter(file);

			// Write the values to file
			try
			{
                // An Int32 format version that LoadSetup compares exactly; any file with a
                // different number is ignored on load.
                writer.Write(1007);

				// The first flag written is the inverse of isWantFullscreen. LoadSetup reads this
				// one into isWindowed and discards the second flag.
				writer.Write(!isWantFullscreen);
				writer.Write(isWindowed);
				writer.Write(isVideoSync);
				writer.Write(isUseHardwareProcessing);
				writer.Write(isUseMini);
				writer.Write(FFGain);
				writer.Write(isUseForceFeedback);

				// Six Int32 values in the order wanted X, wanted Y, wanted rate, actual X, actual
				// Y, actual rate. On load, the first three go into the actual fields and the last
				// three are discarded.
				writer.Write(fullScreenXWanted);
				writer.Write(fullScreenYWanted);
				writer.Write(fullScreenRefreshRateWanted);
				writer.Write(fullScreenX);
				writer.Write(fullScreenY);
				writer.Write(fullScreenRefreshRate);
				writer.Write(isUseDefaultAdapter);
				writer.Write(adapterNumToUse);

				writer.Write(isMusic);

				writer.Write(isUseJoystick);
				writer.Write(isWantJoystick);
				writer.Write(isUseKeyboard);
				writer.Write(isUseMouse);

				writer.Write(fogMaxRange);

				writer.Write(isShowHelpTexts);
				writer.Write(isShowHelpTextsOnlyOnce);
				writer.Write(isShowLevelInfoInHelp);

				// Grades are stored as their integer values and cast back to Grade on load.
				writer.Write((int)mouseSensitivityLevel);
				writer.Write((int)keyboardSensitivityLevel);
				writer.Write((int)joystickSensitivityLevel);

				writer.Write((int)computerPerformance);
				writer.Write(isAutoDetectPerformance);

				// The three input mappings are serialized in joystick, keyboard, mouse order,
				// which the three reader helpers in LoadSetup must follow.
				CommonTasks.WriteToBinary(joystick.buttonActionMap, writer);
				CommonTasks.WriteToBinary(KeyboardHandler.keys, writer);
				CommonTasks.WriteToBinary(mouse.buttonActionMap, writer);

                ////// Added with version 1007 //////////////////
                writer.Write(isUseRealisticPhysics);
                // The two fields added with version 1007 come last, so they are the final values
                // LoadSetup reads.
                writer.Write(LoadingScreen.baseLogoCounter);
            }
			catch (Exception e)
			{
				if (GameSetup.DEBUG)
					MessageBox.Show("Unable to save file: " + e.Source);
				return;
			}

			writer.Close();
			file.Close();
		}

		/// <summary>
		/// Load a file containing setup values.
		/// </summary>
		public static void LoadSetup(string filename, JoystickHandler joystick, MouseKeyboardHandler mouse)
		{
			// Use default setup settings
			joystick.DefaultJoystickSetup();
			// Defaults are applied before the file is opened, so the input mappings are valid even
			// if loading returns early; other settings keep their current values in that case.
			mouse.DefaultMouseSetup();
			KeyboardHandler.DefaultKeySetup();

			FileStream f = null;
			try
			{
				f = new FileStream(filename, FileMode.Open, FileAccess.Read);
			}
			catch (Exception)
			{
				// A missing or unreadable file is not an error here; loading stops quietly with
				// the defaults in place.
				return;
			}

			BinaryReader reader = new BinaryReader(f);

			try
			{
				int versionLoaded = reader.ReadInt32();
				// Only an exact version match is read; any other version closes the reader and
				// leaves every setting as it was before the file was opened.
				if (versionLoaded != 1007)
				{
					reader.Close();
                    return;
				}

				bool throwAwayBool;
				// The value is always read, even when it is not used, so that the stream position
				// stays aligned with the layout SaveSetup wrote.
				if (isNoLoadWindowed == false)
				{
					isWindowed = reader.ReadBoolean();
				}
				else
				{
					throwAwayBool = reader.ReadBoolean();
				}

				// Kept consistent with the loaded (or retained) windowed state.
				isWantFullscreen = !isWindowed;

				// Skips the second windowed flag written by SaveSetup.
				throwAwayBool = reader.ReadBoolean();

				isVideoSync = reader.ReadBoolean();
				isUseHardwareProcessing = reader.ReadBoolean();
				isUseMini = reader.ReadBoolean();
				FFGain = reader.ReadInt32();
				isUseForceFeedback = reader.ReadBoolean();

				int throwAwayInt;
				if (isNoLoadScreenSize == false)
				{
					fullScreenX = reader.ReadInt32();
					fullScreenY = reader.ReadInt32();
				}
				else
				{
					throwAwayInt = reader.ReadInt32();
					throwAwayInt = reader.ReadInt32();
				}

				// Takes the wanted refresh rate, which is the third of SaveSetup's six display
				// integers; the next three reads discard the actual values.
				fullScreenRefreshRate = reader.ReadInt32();
				throwAwayInt = reader.ReadInt32();
				throwAwayInt = reader.ReadInt32();
				throwAwayInt = reader.ReadInt32();

				isUseDefaultAdapter = reader.ReadBoolean();
				adapterNumToUse = reader.ReadInt32();

				isMusic = reader.ReadBoolean();

				isUseJoystick = reader.ReadBoolean();
				isWantJoystick = reader.ReadBoolean();
				// A stored wish for a joystick overrides a stored "don't use joystick" flag.
				if (isWantJoystick)
					isUseJoystick = true;
				isUseKeyboard = reader.ReadBoolean();
				isUseMouse = reader.ReadBoolean();

				fogMaxRange = reader.ReadSingle();

				isShowHelpTexts = reader.ReadBoolean();
				isShowHelpTextsOnlyOnce = reader.ReadBoolean();
				isShowLevelInfoInHelp = reader.ReadBoolean();

				mouseSensitivityLevel = (GameSetup.Grade)reader.ReadInt32();
				keyboardSensitivityLevel = (GameSetup.Grade)reader.ReadInt32();
				joystickSensitivityLevel = (GameSetup.Grade)reader.ReadInt32();

				computerPerformance = (GameSetup.Grade)reader.ReadInt32();
				isAutoDetectPerformance = reader.ReadBoolean();

				joystick.buttonActionMap = CommonTasks.JoystickActionFromBinary(reader);
				KeyboardHandler.keys = CommonTasks.KeyArrayFromBinary(reader);
				// A key array that does not contain exactly 12 entries is replaced by the default
				// key setup.
				if (KeyboardHandler.keys.Length != 12)
					KeyboardHandler.DefaultKeySetup(); // Something is wrong with the key mapping
					
				mouse.buttonActionMap = CommonTasks.MouseActionFromBinary(reader);

                ////// Added with version 1007 //////////////////
                isUseRealisticPhysics = reader.ReadBoolean();
                // Fields assigned before this point stay loaded even if a later read fails.
                LoadingScreen.baseLogoCounter = reader.ReadInt32();

			}
			catch (System.IO.EndOfStreamException e)
			{
				// Only a file that ends early is handled here, and anything read before that point
				// is kept; other exceptions propagate to the caller.
				reader.Close();
				if (GameSetup.DEBUG)
					MessageBox.Show("Unable to read SETUP file: " + e.Source + "\n" + e.Message);
				return;
			}

			reader.Close();
			f.Close();
		}
	}
}
