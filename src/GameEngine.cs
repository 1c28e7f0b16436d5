/*
 * Hosts the game's Direct3D device inside a Windows Forms window and keeps it usable through
 * window resizes and lost-device events. The constructor sizes the window from the performance
 * grade and creates the input devices. CheckGraphics inspects the adapter's capabilities,
 * InitGraphics builds the present parameters and the device, and CreateGraphicsDevice hooks device
 * events and creates the shared resources and HUD gauges. CheckDevFormState turns resize and
 * cooperative-level state into calls to ResetDeviceScript or LostDeviceScript. LostDeviceScript
 * disposes resources, resets the device with the stored presentParams and rebuilds everything
 * through CreateGraphicsWhenLost. CheckFrameRate can regrade performance from a measured mean
 * frame rate, then turns auto-detection off and saves the setup.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;
using Microsoft.DirectX.AudioVideoPlayback;

using DWord = System.UInt32;

using RollinCoaster.UserVertexFormats;


namespace RollinCoaster
{
	public partial class GameEngine : System.Windows.Forms.Form
	{
        /// <summary>
        /// Public and null until InitGraphics succeeds; CheckForLostDevice treats a null or
        /// disposed device as a reason to stop the game.
        /// </summary>
        public Device device = null;
        /// <summary>
        /// Filled by InitGraphics and passed again to device.Reset in LostDeviceScript, so the
        /// reset device gets the same back buffer, depth and sync settings.
        /// </summary>
        PresentParameters presentParams = new PresentParameters();
        /// <summary>
        /// Chosen by CheckGraphics, which picks Software when hardware processing is off or
        /// hardware transform and lighting is missing; InitGraphics still creates the device as
        /// DeviceType.Hardware and only varies the vertex processing flag.
        /// </summary>
        DeviceType deviceType;
        VertexDeclaration grassVertexDecl = null;

        JoystickHandler joystick;
        MouseKeyboardHandler mouse;

        public bool isLoopMusic = true;
        public float musicFadeAwayCounter;
        public int musicTrackAfterFadeAway = 0;
		Microsoft.DirectX.AudioVideoPlayback.Audio ourAudio;
        public double lastAudioPosition;
        public float timeSinceMusicWasChecked;
        /// <summary>
        /// Captured from GameSetup.isMusic when the form is constructed.
        /// </summary>
        public bool isWasMusic = GameSetup.isMusic;

        public bool pause = false;
        /// <summary>
        /// Lost-device state: isResizing is set by the DeviceResizing handler and cleared by
        /// CheckDevFormState; isDevLost and isCanBeReset come from TestCooperativeLevel;
        /// isReleasedAll records that resources were disposed; isTryingToReset blocks re-entry
        /// while a reset runs.
        /// </summary>
        public bool isResizing = false;
        public bool isDevLost = false;
        public bool isCanBeReset = false;
        public bool isReleasedAll = false;
        public bool isTryingToReset = false;
        public bool isWasResizing = false;

        /// <summary>
        /// Seconds of frame time already folded into fpsMean; CheckFrameRate regrades once this
        /// passes 2.
        /// </summary>
        public float fpsMeanTimeSpan = 0;
        /// <summary>
        /// Set when the device is null or disposed, the form is not created, or a reset fails with
        /// anything other than a lost device.
        /// </summary>
        bool isDieNow = false;
        bool isVictory = false;
        bool isEscapeIslandVictory = false;
        bool isMenuMode = false;
        bool isLevelMode = false;
        bool isInGameMenu = false;
        bool isChangeRenderLoop = false;
        bool isLostLevel = false;
        bool isEditorMode = false;

        Track[] allLevels;
        Track[] courseLevels;
        Track currentTrack;
        Track menuTrack;
        RaceArea[] courses;
        RaceArea currentCourse;
        RaceEvent currentEvent;
        RaceEvent lastPlayedEvent;
        PlayerData player;
        PlayerBall ball;
        OtherBall [] xBalls;
        BallTorus torus;
        GroundMap groundMap;  // The main grid
        GroundMap distGroundMap;  // The distant grid
        LavaMap lava;
        GrassSubGrid grass;
        SnowingParticles snowing;
        VolcanoSmoke volcanoSmoke;   // For the smoke from the Volcano
        VolcanoStones volcanoStones;   // For the stones from the Volcano
        Sparks reactorFire;
        Sparks reactorWind;
        Sparks reactorWater;
        Sparks reactorEarth;
        Sparks pickupSparks;
        Elemental [] elementals;
        Sparks dust;   // For the dust on the table before a new level
        Sparks ballsparks;
        Sparks bubbles;
        Sparks railsparks;   // Sparks from the railsparkgenerators
        SkyBox sky;
        Stars stars;  // Only at night
        Floorobject lake;
        FloorobjectSimple lakeFloor;
        Coaster coaster;
        PowerUp  basePowerUp;
        PowerUp[] powerUps;
        Sun sun;
        float levelTimeHour;   // Float is [0 - 24];

        // Gui
        ButtonImg progressbar;
        ButtonImg progressdot;

        ButtonImg panelLower;
        Gauge starsBar;
        Gauge rpmGauge;
        Gauge rpmNeedle;

        Gauge energyGauge;
        Gauge energyBack;
        Sparks energySparks;
        Sparks energySparks2;

        Gauge timeGauge;
        Gauge timeNeedleSec;
        Gauge timeNeedleMin;
        Gauge timeCogSec;
        Gauge timeCogMin;
        Gauge timeNeedleAlarm;

        Gauge lapsBar;
        Gauge lapsLightGreen;
        Gauge lapsLightBlack;

        Gauge positionBar;

        Texture emptyTexture;

        ScreenPass screenPassMenu;
        BlankScreen blanker;
        WideScreenMask wideScreenMask;

        LightProperties light;
        Camera camera;
        Score scoreObj;

        Counter counter;
        int[] positionIndices;

        /// <summary>
        /// Frame-time-weighted mean frames per second, built up by CheckFrameRate.
        /// </summary>
        public float fpsMean;
        public  bool isSlowFrameRateActionHasBeenTaken = false;
        bool isIntro = false;
        bool isLevelStart = false;

        CoasterEditor editor;

        float fogFactor = 1;

        Random rand = new Random();

		public GameEngine()
		{
            // The input handlers exist before the setup is loaded because LoadSetup receives them.
            joystick = new JoystickHandler();
            mouse = new MouseKeyboardHandler();
            if (GameSetup.isLoadSetup) GameSetup.LoadSetup(GameSetup.setupFilename, joystick, mouse);
            // Unless this flag is set, the window size comes from the performance grade and
            // replaces any loaded size, e.g. Grade.Mid gives 800 by 600.
            if (!GameSetup.isNoLoadScreenSize)
            {
                switch(GameSetup.computerPerformance)
                {
                    case GameSetup.Grade.Min: { GameSetup.windowSizeX = 512; GameSetup.windowSizeY = 384; break; }
                    case GameSetup.Grade.Low: { GameSetup.windowSizeX = 600; GameSetup.windowSizeY = 480; break; }
                    case GameSetup.Grade.Mid: { GameSetup.windowSizeX = 800; GameSetup.windowSizeY = 600; break; }
                    case GameSetup.Grade.High: { GameSetup.windowSizeX = 1024; GameSetup.windowSizeY = 768; break; }
                    case GameSetup.Grade.Max: { GameSetup.windowSizeX = 1280; GameSetup.windowSizeY = 800; break; }
                }
            }
            ClientSize = new System.Drawing.Size(GameSetup.windowSizeX, GameSetup.windowSizeY);
            // Clamp to the screen's working area with 6 pixels spare in width and 30 in height; on
            // a 1366 by 728 working area a High grade 1024 by 768 becomes 1024 by 698.
            if (GameSetup.windowSizeX > Screen.FromControl(this).WorkingArea.Width - 6) GameSetup.windowSizeX = Screen.FromControl(this).WorkingArea.Width - 6;
            if (GameSetup.windowSizeY > Screen.FromControl(this).WorkingArea.Height - 30) GameSetup.windowSizeY = Screen.FromControl(this).WorkingArea.Height - 30;
            // Aspect ratio uses the clamped size, so 1024 by 698 gives about 1.467; InitGraphics
            // recomputes it for full screen.
            GameSetup.aspect = (float)GameSetup.windowSizeX/(float)GameSetup.windowSizeY;
            ClientSize = new System.Drawing.Size(GameSetup.windowSizeX, GameSetup.windowSizeY);
            CenterToScreen();
            Text = "Rolling Coaster by Nils Ostermark";
            MaximizeBox = true;
            MinimizeBox = true;
            ShowIcon = false;
            ResizeRedraw = false;
            // A missing or unreadable icon is tolerated; the message appears only when
            // GameSetup.DEBUG is set.
            try
            {
                Icon = new System.Drawing.Icon(GameSetup.executablePath  + "/" + GameSetup.texturePath + "/misc/rolling6.ico");
            }
            catch(Exception e)
            {
	            if (GameSetup.DEBUG) MessageBox.Show("Error loading icon file: " +  e.Message);
            }
            ShowIcon = true;
            // If the joystick cannot be created, the field becomes null and every joystick option
            // is switched off, so code using joystick afterwards must allow for null.
            try
            {
                joystick.Create(this);
            }
            catch(Exception e)
            {
	            if (GameSetup.DEBUG)  MessageBox.Show("Error while trying to create joystick-device:" + e.Message);
                joystick = null;
                GameSetup.isUseJoystick = false;
                GameSetup.isUseForceFeedback = false;
                GameSetup.isUseMenuJoystick = false;
            }
            // Mouse and keyboard creation are not guarded, so an exception here propagates out of
            // the constructor.
            mouse.Create(this);
            KeyboardHandler.CreateKeyboardDevice(this);
        }

        /// <summary>
        /// Shows the form and pumps pending window messages so it appears at once. In windowed mode
        /// it is also centred in the working area, e.g. an 816 by 639 form on a 1920 by 1040 area
        /// is placed at 552, 200.
        /// </summary>
        public void StartUpScreen()
        {
            if (GameSetup.isWindowed)
            {
                BackColor = System.Drawing.Color.FromArgb(0,0,0);
                this.Show();
                Rectangle r = Screen.FromControl(this).WorkingArea;
                System.Drawing.Point p = new System.Drawing.Point((r.Width - this.Width) / 2, (r.Height - this.Height) / 2);
                this.Location = p;  
            }
            else
            {
                this.Show();
            }
            Application.DoEvents();
        }

        /// <summary>
        /// Returns null when the file cannot be opened, so callers must check the result before
        /// using it.
        /// </summary>
        public Microsoft.DirectX.AudioVideoPlayback.Audio OpenAudioFile(string filename)
        {
            Microsoft.DirectX.AudioVideoPlayback.Audio audio = null;
            try
            {
                audio = new Microsoft.DirectX.AudioVideoPlayback.Audio(GameSetup.executablePath + "/" + GameSetup.audioPath + "/" + filename);
            }
            catch(Exception )
            {
	            if (GameSetup.DEBUG) MessageBox.Show("Unable to load audio file:" + GameSetup.executablePath + "/" + GameSetup.audioPath + "/" + filename);
            }
            return audio;
        }
      
        /// <summary>
        /// Keeps a frame-time-weighted mean of the frame rate. Once more than two seconds have been
        /// gathered outside the intro, it moves the performance grade, resizes the window or stores
        /// a wanted full-screen size, turns auto-detection off and saves the setup.
        /// </summary>
        public void CheckFrameRate(Counter counter, bool isIntro)
        {
            if (!GameSetup.isAutoDetectPerformance) return;
            // Frames are skipped until more than one second has passed, and frames without a
            // positive fps are skipped too.
            if (counter.fps > 0 & counter.timeSecs > 1.0f)
            {
                // Each sample is weighted by its frame time: with fpsMean 30 over 2.0 s and a 0.5
                // s frame at 60 fps, the mean becomes (30*2 + 60*0.5) / 2.5 = 36.
                fpsMean = (fpsMean * fpsMeanTimeSpan + counter.fps * counter.dt ) / (fpsMeanTimeSpan + counter.dt );
                fpsMeanTimeSpan += counter.dt;
            }
            if (!isIntro & fpsMeanTimeSpan > 2.0f)
            {
                // A mean from 24 up to 55 leaves the grade alone; lower means step it down by 1 to
                // 4, and higher means step it up by 1 to 4.
                if (fpsMean < 8) GameSetup.computerPerformance -= 4;
                else if (fpsMean < 12) GameSetup.computerPerformance -= 3;
                else if (fpsMean < 16) GameSetup.computerPerformance -= 2;
                else if (fpsMean < 24) GameSetup.computerPerformance -= 1;
                else if (fpsMean < 55) GameSetup.computerPerformance = GameSetup.computerPerformance;
                else if (fpsMean < 65) GameSetup.computerPerformance += 1;
                else if (fpsMean < 75) GameSetup.computerPerformance += 2;
                else if (fpsMean < 90) GameSetup.computerPerformance += 3;
                else GameSetup.computerPerformance += 4;
                // The enum arithmetic can leave the valid range, so the integer value is clamped
                // to 0..4; a grade of value 1 with a mean of 10 fps drops by 3 to -2 and becomes
                // Min.
                if ((int) GameSetup.computerPerformance < 0) GameSetup.computerPerformance = GameSetup.Grade.Min;
                if ((int) GameSetup.computerPerformance > 4) GameSetup.computerPerformance = GameSetup.Grade.Max;
                // Min and Low both map to 600 by 480 here, while the constructor gives Min 512 by
                // 384.
                int newClientX = 1024;
                int newClientY = 768;
                switch(GameSetup.computerPerformance)
                {
                    case GameSetup.Grade.Min: { newClientX = 600; newClientY = 480; break; } 
                    case GameSetup.Grade.Low: { newClientX = 600; newClientY = 480; break; } 
                    case GameSetup.Grade.Mid: { newClientX = 800; newClientY = 600; break; } 
                    case GameSetup.Grade.High: { newClientX = 1024; newClientY = 768; break; } 
                    case GameSetup.Grade.Max: { newClientX = 1900; newClientY = 1300; break; } 
                }
                // In windowed mode the window is resized and recentred at once; in full screen
                // only the wanted size is stored.
                if (GameSetup.isWindowed)
                {
                    GameSetup.windowSizeX = newClientX;
                    GameSetup.windowSizeY = newClientY;
                    ClientSize = new System.Drawing.Size(GameSetup.windowSizeX, GameSetup.windowSizeY);
                    CenterToScreen();
                }
                else
                { // Fullscreen
                    GameSetup.fullScreenXWanted = newClientX;
                    GameSetup.fullScreenYWanted = newClientY;
                }
                // Clearing this makes later calls return at the first line.
                GameSetup.isAutoDetectPerformance = false;
                GameSetup.SaveSetup(GameSetup.setupFilename, joystick, mouse);
            }
        }

        /// <summary>
        /// Reads adapter 0's hardware capabilities and adds a line of text for each shortfall. It
        /// returns false for missing shader 3.0, anisotropy below 4, fewer than 4 simultaneous
        /// textures or a texture limit under 1024. Missing hardware transform and lighting only
        /// switches to software processing.
        /// </summary>
        public bool CheckGraphics()
        {
            string error = "";
            bool isFine = true;

            deviceType = DeviceType.Hardware;
            if (!GameSetup.isUseHardwareProcessing) deviceType = DeviceType.Software;

            Caps caps = Manager.GetDeviceCaps(0, DeviceType.Hardware);
            Version v = new Version(3,0);
            // Both the vertex and the pixel shader version must be at least 3.0.
            if (caps.VertexShaderVersion < v | caps.PixelShaderVersion < v )
            {                
                isFine = false;
	            error += "Graphics device does not support HLSL v3.0\n";
            }
            if (caps.DeviceCaps.SupportsHardwareTransformAndLight == false)
            {
                error += "Graphics device does not support hardware transformations\n" + "Trying software transformations.\n";
                GameSetup.isUseHardwareProcessing = false;
                deviceType = DeviceType.Software;
            }
            if (caps.MaxAnisotropy < 4)
            {
                isFine = false;
                error += "Graphics device does not support anisotropic interpolation of textures\n";
            }
            if (caps.MaxSimultaneousTextures < 4)
            {
                isFine = false;
                error += "Graphics device supports less than 4 simultaneous textures\n";
            }
            if (caps.MaxTextureHeight < 1024 | caps.MaxTextureWidth < 1024)
            {
                isFine = false;
                error += "Graphics device supports less than 1024 texture height/width\n";
            }
            try
            {
                // Failure to enumerate display modes returns false at once and skips the warning
                // box below.
                DisplayModeManager.CheckDisplayModes();
            }
            catch(Exception e)
            {
                error +=  "Unable to find correct display modes.\n";
                if (GameSetup.DEBUG)
                {
                    MessageBox.Show("Error: " + e.Message + "\nWARNING: Unable to find correct display modes. Application may not work correctly.");
                }
                return false;
            }
            // The warning is shown only in windowed mode; the result is returned either way.
            if (isFine == false & GameSetup.isWindowed) 
            {
                MessageBox.Show("WARNING: Graphics card does not meet the needs of the application.\nThe game will try to start anyway but may fail.\n\n\n\nAdvanced information:\n" + error);
            }
            return isFine;
        }
	

        /// <summary>
        /// Builds presentParams from GameSetup and creates the device on GameSetup.adapterNumToUse;
        /// returns false after showing the exception if creation throws.
        /// </summary>
        public bool InitGraphics()
        {
            presentParams.Windowed = GameSetup.isWindowed;
            bool error=true;
            if (GameSetup.isWindowed == false)
            {
                // CheckFullScreenResolution may adjust the requested size and refresh rate through
                // ref; a false result makes the game fall back to windowed mode and drops the
                // full-screen wish.
                error = DisplayModeManager.CheckFullScreenResolution(ref GameSetup.fullScreenX,
                                                                     ref GameSetup.fullScreenY,
                                                                     ref GameSetup.fullScreenRefreshRate);
                if (error == false)
                {
                    GameSetup.isWindowed = true;
                    presentParams.Windowed = true;
                    GameSetup.isWantFullscreen = false;
                }
                else
                {
                    // On success the accepted mode is recorded as the wanted mode, and the
                    // display-mode manager's active mode is set to the current one.
                    GameSetup.fullScreenXWanted = GameSetup.fullScreenX;
                    GameSetup.fullScreenYWanted = GameSetup.fullScreenY;
                    GameSetup.fullScreenRefreshRateWanted = GameSetup.fullScreenRefreshRate;
                    DisplayModeManager.SetActiveToCurrent();
                }
            }
            if (GameSetup.isWindowed == false)
            {
                // Full screen uses an explicit X8R8G8B8 back buffer of the chosen size, and the
                // window size and aspect follow it, e.g. 1280 by 1024 gives 1.25; in windowed mode
                // the back buffer size is left unset so it comes from the client area.
                presentParams.BackBufferFormat = Format.X8R8G8B8;
                presentParams.BackBufferWidth = GameSetup.fullScreenX;
                presentParams.BackBufferHeight = GameSetup.fullScreenY;
                presentParams.FullScreenRefreshRateInHz = GameSetup.fullScreenRefreshRate;

                GameSetup.windowSizeX = presentParams.BackBufferWidth;
                GameSetup.windowSizeY = presentParams.BackBufferHeight;
                GameSetup.aspect = (float) GameSetup.windowSizeX / (float) GameSetup.windowSizeY;
                this.FormBorderStyle = FormBorderStyle.None;
            }
            else
            {
                this.FormBorderStyle = FormBorderStyle.Sizable;
            }
            // Discard lets the driver choose how to swap; D24S8 gives a 24-bit depth buffer with 8
            // stencil bits.
            presentParams.SwapEffect = SwapEffect.Discard;
            presentParams.EnableAutoDepthStencil = true;
            presentParams.AutoDepthStencilFormat = DepthFormat.D24S8;
            
            // Interval One waits for the vertical retrace, which caps the frame rate at the
            // refresh rate; Immediate presents without waiting.
            if (GameSetup.isVideoSync)
            {
                presentParams.PresentationInterval = PresentInterval.One;
            }
            else
            {
                presentParams.PresentationInterval = PresentInterval.Immediate; 
            }
            CreateFlags flags;
            // The flag follows isUseHardwareProcessing, which CheckGraphics may have cleared.
            if (GameSetup.isUseHardwareProcessing)
            {
                flags = CreateFlags.HardwareVertexProcessing;
            }
            else
            {
                flags = CreateFlags.SoftwareVertexProcessing;
            }
            try
            {
                device = new Device(GameSetup.adapterNumToUse, DeviceType.Hardware, 
                                    this, flags, presentParams);
                // The adapter actually used is recorded only after creation succeeds.
                GameSetup.adapterNumUsed = GameSetup.adapterNumToUse;
                GameSetup.isUsedDefaultAdapter = GameSetup.isUseDefaultAdapter;
            }
            catch (Exception e)
            {
                MessageBox.Show("Unable to create graphics device.\n\n" + e.ToString() + ":" + e.Message);
                return false;
            }            
            // Triangles wound counter-clockwise on screen are culled; fixed-function lighting is
            // off and depth testing is on.
            device.RenderState.CullMode = Cull.CounterClockwise;
            device.RenderState.Lighting = false;
            device.RenderState.ZBufferEnable = true;
            return true;
        }

        /// <summary>
        /// Must run after InitGraphics has created the device. It subscribes the reset and resize
        /// handlers, then creates the shared buffers, effects and textures and the HUD elements in
        /// that order, and clears pause.
        /// </summary>
        public void CreateGraphicsDevice()
        {
            device.DeviceReset += new System.EventHandler(this.ResetDeviceScript);
            device.DeviceResizing += new System.ComponentModel.CancelEventHandler(this.OnDeviceResize);

            CreateStandardBuffersEffects(device);
            LoadStandardTextures(device);
            FillStandardVertexBuffers();
            CreateMiscButtons(device);
            pause = false;
        }
        
        /// <summary>
        /// Creates the progress bar, lower panel and HUD gauges from pairs of menu images at fixed
        /// screen-relative sizes; CreateGraphicsWhenLost rebuilds the same objects after a device
        /// reset.
        /// </summary>
        public void CreateMiscButtons(Device device)
        {
            progressbar = new ButtonImg(0.05f, "menu/progressbar.png", "menu/progressbarNM.png", 1);
            progressbar.SizeX = 0.98f;
            progressdot = new ButtonImg(0.05f, "menu/progressdot.png", "menu/progressdotNM.png", 1);
            // The dot is 1.7 times the bar's height, so it is taller than the bar it moves along.
            progressdot.SizeY  = progressbar.sizeY * 1.7f;

            progressbar.CreateButton(device);
            progressdot.CreateButton(device);

            panelLower = new ButtonImg(0.1f, "menu/panelLower.png", "menu/panelLowerNM.jpg", 1);
            panelLower.CreateButton(device);
            panelLower.SizeY = 0.16000003f;
            panelLower.sizeX = 0.995f;

            float gaugeSize = 0.33f;
            rpmGauge = new Gauge(gaugeSize, "menu/rpmgauge.png", "menu/rpmgaugeNM.jpg");
            rpmGauge.CreateGauge(device);
            rpmNeedle = new Gauge(gaugeSize, "menu/rpmneedle.png", "menu/rpmneedleNM.jpg");
            rpmNeedle.CreateGauge(device);

            energyGauge = new Gauge(0.09f, "menu/energygauge.png", "menu/energygaugeNM.jpg");
            energyGauge.CreateGauge(device);
            energyGauge.SizeX = 0.7f;
            energyBack = new Gauge(0.09f, "menu/energyglass.png", "menu/energyglassNM.jpg");
            energyBack.CreateGauge(device);
            energyBack.SizeX = 0.7f;

            // All time-gauge layers share one size, so the needles and cogs line up over the dial.
            float timeGaugeSize = 0.33f;
            timeGauge = new Gauge(timeGaugeSize, "menu/timegauge.png", "menu/timegaugeNM.jpg");
            timeGauge.CreateGauge(device);
            timeNeedleSec  = new Gauge(timeGaugeSize, "menu/timeneedlesec2.png", "menu/timeneedlesec2NM.jpg");
            timeNeedleSec.CreateGauge(device);
            timeNeedleMin = new Gauge(timeGaugeSize, "menu/timeneedlemin3.png", "menu/timeneedlemin3NM.jpg");
            timeNeedleMin.CreateGauge(device);
            timeCogSec = new Gauge(timeGaugeSize, "menu/timecogsec.png", "menu/timecogsecNM.jpg");
            timeCogSec.CreateGauge(device);
            timeCogMin = new Gauge(timeGaugeSize, "menu/timecogmin.png", "menu/timecogminNM.jpg");
            timeCogMin.CreateGauge(device);
            timeNeedleAlarm = new Gauge(timeGaugeSize, "menu/timeneedlealarm.png", "menu/timeneedlealarmNM.jpg");
            timeNeedleAlarm.CreateGauge(device);

            float lapsGaugeSize = 0.1f;
            lapsBar = new Gauge(lapsGaugeSize, "menu/lapsbar.png", "menu/lapsbarNM.jpg");
            lapsBar.CreateGauge(device);
            lapsLightGreen = new Gauge(lapsGaugeSize, "menu/greenlight.png", "menu/blacklightNM.jpg");
            lapsLightGreen.CreateGauge(device);
            lapsLightBlack = new Gauge(lapsGaugeSize, "menu/blacklight.png", "menu/blacklightNM.jpg");
            lapsLightBlack.CreateGauge(device);

            float positionGaugeSize = 0.16f;
            positionBar = new Gauge(positionGaugeSize, "menu/positionbar2.png", "menu/positionbarNM.jpg");
            positionBar.CreateGauge(device);
            float starsGaugeSize = 0.16f;
            starsBar = new Gauge(starsGaugeSize, "menu/positionbar.png", "menu/positionbar2NM.jpg");
            starsBar.CreateGauge(device);
        }

        /// <summary>
        /// Only records that a resize happened; CheckDevFormState resets the device once a call
        /// passes without this event.
        /// </summary>
        public void OnDeviceResize(Object sender, CancelEventArgs e)
        {
            isResizing = true;
        }

        /// <summary>
        /// Turns the resize flag into an end-of-resize signal. For example, the event fires, so
        /// call 1 stores isWasResizing true and clears isResizing; call 2 sees no new event and
        /// calls ResetDeviceScript; a resize that keeps firing defers the reset.
        /// </summary>
        public void CheckDevFormState()
        {
            if (isWasResizing & !isResizing)
            {
                this.ResetDeviceScript(device, null);
            }
            // After that, any lost device is handled, and the resize flags roll over for the next
            // call.
            CheckForLostDevice();
            if (isDevLost) LostDeviceScript(null, null);
            isWasResizing = isResizing;
            isResizing = false;
        }

        /// <summary>
        /// Sets isDieNow when no usable device or form exists; otherwise asks the device for its
        /// cooperative level and records whether it is lost and whether Reset may be tried.
        /// </summary>
        public void CheckForLostDevice() 
        { 
            if (device == null)
            {
                isDieNow = true;
            }
            else if (device.Disposed)
            {
                isDieNow = true; 
            }
            else if (this.Created == false)
            {
                isDieNow = true; 
            }
            else 
            { 
	            // Not fine, so check cases
	            try 
	            { 
		            device.TestCooperativeLevel(); 
	            } 
	            catch (DeviceLostException) 
	            {   // We are in alt-tab 
		            // Lost and not yet resettable, so LostDeviceScript keeps resources released
		            // and waits.
		            isDevLost = true; 
                    isCanBeReset = false;
		            return; 
	            } 
	            catch (DeviceNotResetException) 
	            {   // Alt-tab finished, display available 
		            // The display is back, but the device needs Reset before it can render again.
		            isDevLost = true;
                    isCanBeReset = true;
		            return; 
	            } 
	            // No exception means the device is working.
	            isDevLost = false;
                isCanBeReset = true;
            }
        }

        /// <summary>
        /// Releases and rebuilds all device resources after a lost device. Resources are disposed
        /// once per loss, as tracked by isReleasedAll. After a one-second wait, Reset is tried only
        /// if TestCooperativeLevel allows it and disposal is confirmed; otherwise the method
        /// returns and a later call tries again.
        /// </summary>
        public void LostDeviceScript(Object sender, EventArgs e) 
        { 
            // Reset and ResetDeviceScript can raise device events that lead back here, so nested
            // calls return while isTryingToReset is set.
            if (isTryingToReset) return; // Since reset generates new calls to this function

            CheckForLostDevice();
            // A call while the device is not lost does nothing.
            if (!isDevLost) 
            {
                // Not in AltTab, must be due to Form window manipulation
            }
            else
            {   // Dispose of everything
                // If an earlier call already released everything but could not reset, disposal is
                // not repeated.
                if (!isReleasedAll)
                {
                    CommonTasks.DisposeTextures();
                    CommonTasks.DisposeBuffers();
                    CommonTasks.DisposeEffects();
                    counter.DisposeFonts();
                    TextDisplay.DisposeFonts();
                }
                System.Threading.Thread.Sleep(1000);   // Just to be sure all closing done
                // The non-short-circuit & evaluates all three checks; isReleasedAll becomes true
                // only when textures, buffers and effects all report disposed.
                if ( CommonTasks.IsDisposedTextures() & 
                     CommonTasks.IsDisposedBuffers() & 
                     CommonTasks.IsDisposedEffects() )
                {
                    isReleasedAll = true;
                }
                else
                {
                    isReleasedAll = false;
                }

                // Is lost, can we reset??
                CheckForLostDevice();
                if ( isCanBeReset & isReleasedAll )
                {   // It can, then reset.
                    try
                    {
                        isTryingToReset = true;
                        // Reset reuses the presentParams built by InitGraphics.
                        device.Reset(new PresentParameters[] { presentParams });
                    }
                    catch(DeviceLostException ) 
                    { 
                        // Lost again during Reset: clearing isCanBeReset makes the check below
                        // skip the rebuild, so a later call retries.
                        isDevLost = true;
                        isCanBeReset = false;
                        isTryingToReset = false;
                    } 
                    catch (Exception)
                    {
                        // Any other failure ends the game through isDieNow.
                        isDieNow = true;
                        return;
                    }
                    System.Threading.Thread.Sleep(1000);
                    if (isCanBeReset)
                    {
                        if (CommonTasks.IsDisposedTextures() == false)
                        {
                            if (GameSetup.DEBUG) MessageBox.Show("Textures not disposed!");
                        }
                        // The texture list is purged even when the debug check reports textures
                        // not yet disposed.
                        CommonTasks.PurgeTexturesList();
                        if (CommonTasks.IsDisposedEffects() == false)
                        {
                            if (GameSetup.DEBUG) MessageBox.Show("Effects not disposed!");
                        }
                        // Forces the ground modifiers, lake and lake floor to recompute on their
                        // next update, and turns the player-ball, other-ball, coaster and power-up
                        // settings back on.
                        groundMap.isGroundModifiersHasChanged = true;
                        lake.isOnceUpdated = false;
                        lakeFloor.isOnceUpdated = false;
                        GameSetup.isPlayerBall = true;
                        GameSetup.isOtherBalls = true;
                        GameSetup.isCoaster = true;
                        GameSetup.isPowerUps = true;

                        // Rebuilds in the same order as CreateGraphicsDevice, then recreates the
                        // per-object resources.
                        CreateStandardBuffersEffects(device);
                        LoadStandardTextures(device);
                        FillStandardVertexBuffers();
                        CreateGraphicsWhenLost();
                        isResizing = false;
                        isDevLost = false;
                        // isTryingToReset stays set through this call, so any re-entry returns
                        // early.
                        ResetDeviceScript(device, null); // Calls OnResetDevice() and Onresize() for all textures 
                        isTryingToReset = false;
                        // A standalone menu is set up again after the reset.
                        if (isMenuMode & !isInGameMenu) SetMenuMode();
                        // Clearing these lets the next loss dispose and reset from the start.
                        isReleasedAll = false;
                        isCanBeReset = false;
                    }
                }
            }
        }

        /// <summary>
        /// Recreates vertex buffers, effects and textures for the shared text, button, menu and
        /// counter objects, the scene objects enabled in GameSetup and every HUD gauge. The
        /// branches that use currentEvent, xBalls and powerUps need them populated.
        /// </summary>
        public void CreateGraphicsWhenLost()
        {
            // Create vertexbuffers, load textures, create effects for everything
            TextObject.LostDeviceScript(device);
            ButtonImg.LostDeviceScript(device);
            GameMenu.LostDeviceScript(device);
            counter.LostDeviceScript(device);

            // True only in the standalone menu, not the in-game menu.
            bool isMenu =  (isMenuMode & !isInGameMenu);
            string [] derivedTextures = GameSetup.groundMapTextures1;
            // Ground maps are rebuilt outside the standalone menu; they read currentEvent's track,
            // so an event must be loaded.
            if (!(isMenu & !isInGameMenu))
            {
                groundMap.CreateVertexBuffer(device, new VertexDeclaration(device, PNTvertex.elements));
                groundMap.LoadTextures(device, derivedTextures);
                // One specific track index gets grounderupttech.fx, and all others get
                // groundtech.fx.
                if (currentEvent.GetTrack().indexNum == 70640) groundMap.subGrid.effect = CommonTasks.CreateEffect(device, "grounderupttech.fx");
                else groundMap.subGrid.effect = CommonTasks.CreateEffect(device, "groundtech.fx");
            }
            // isUseMini is forced off while the distant ground map and lava are rebuilt, and
            // restored afterwards.
            bool tempIsUseMini = GameSetup.isUseMini;
            GameSetup.isUseMini = false;
            if (GameSetup.isDistantTerrain)
            {
                distGroundMap.CreateVertexBuffer(device, new VertexDeclaration(device, PNTvertex.elements));
                distGroundMap.LoadTextures(device, derivedTextures);
                // For the distant map the special effect also requires level mode.
                if (currentEvent.GetTrack().indexNum == 70640 & isLevelMode) distGroundMap.subGrid.effect = CommonTasks.CreateEffect(device, "grounderupttech.fx");
                else distGroundMap.subGrid.effect = CommonTasks.CreateEffect(device, "groundtech.fx");
            }
            if (GameSetup.isDrawLava)
            {
                // In the standalone menu the lava follows the menu track; otherwise it follows the
                // current event's track.
                if (isMenu & !isInGameMenu) lava.CreateGraphics(device, true, menuTrack);
                else lava.CreateGraphics(device, true, currentEvent.GetTrack());
            }

            GameSetup.isUseMini = tempIsUseMini;     
            if (GameSetup.isOtherBalls) 
            {
                // Loops up to GameSetup.numOtherBalls, so xBalls must hold at least that many
                // balls.
                for (int i=0; i < GameSetup.numOtherBalls; i++)
                {
                    xBalls[i].CreateVertexBuffer(device);
                    xBalls[i].CreateEffect(device);
                    xBalls[i].LoadTexture(device);
                }
            }
            if (GameSetup.isLake) 
            {
                lake.CreateVertexBuffer(device);
                lake.CreateEffect(device);
                lake.LoadTexture(device);
                lakeFloor.CreateVertexBuffer(device);
                lakeFloor.CreateEffect(device);
            }
            if (GameSetup.isCoaster)
            {
                coaster.CreateVertexBuffers(device);
                coaster.CreateSegmentEffect(device);
                coaster.LoadTextures(device);
            }
            // Outside the standalone menu, every power-up is given the effect and texture of
            // basePowerUp instead of creating its own.
            if (!isMenu) 
            {
                for (int i=0; i<powerUps.Length; i++)
                {
                    powerUps[i].effect = basePowerUp.effect;
                }
                for (int i=0; i<powerUps.Length; i++)
                {
                    powerUps[i].texture = basePowerUp.texture;
                }
            }            

            // Each HUD item is rebuilt with its vertex buffer, then its effect, then its texture,
            // matching the objects made in CreateMiscButtons.
            progressbar.CreateVertexBuffer(device);
            progressbar.CreateEffect(device);
            progressbar.LoadTexture(device);
            progressdot.CreateVertexBuffer(device);
            progressdot.CreateEffect(device);
            progressdot.LoadTexture(device);

            panelLower.CreateVertexBuffer(device);
            panelLower.CreateEffect(device);
            panelLower.LoadTexture(device);
            rpmGauge.CreateVertexBuffer(device);
            rpmGauge.CreateEffect(device);
            rpmGauge.LoadTexture(device);
            rpmNeedle.CreateVertexBuffer(device);
            rpmNeedle.CreateEffect(device);
            rpmNeedle.LoadTexture(device);

            energyGauge.CreateVertexBuffer(device);
            energyGauge.CreateEffect(device);
            energyGauge.LoadTexture(device);
            energyBack.CreateVertexBuffer(device);
            energyBack.CreateEffect(device);
            energyBack.LoadTexture(device);

            timeGauge.CreateVertexBuffer(device);
            timeGauge.CreateEffect(device);
            timeGauge.LoadTexture(device);
            timeNeedleSec.CreateVertexBuffer(device);
            timeNeedleSec.CreateEffect(device);
            timeNeedleSec.LoadTexture(device);
            timeNeedleMin.CreateVertexBuffer(device);
            timeNeedleMin.CreateEffect(device);
            timeNeedleMin.LoadTexture(device);
            timeCogSec.CreateVertexBuffer(device);
            timeCogSec.CreateEffect(device);
            timeCogSec.LoadTexture(device);
            timeCogMin.CreateVertexBuffer(device);
            timeCogMin.CreateEffect(device);
            timeCogMin.LoadTexture(device);
            timeNeedleAlarm.CreateVertexBuffer(device);
            timeNeedleAlarm.CreateEffect(device);
            timeNeedleAlarm.LoadTexture(device);

            lapsBar.CreateVertexBuffer(device);
            lapsBar.CreateEffect(device);
            lapsBar.LoadTexture(device);
            lapsLightBlack.CreateVertexBuffer(device);
            lapsLightBlack.CreateEffect(device);
            lapsLightBlack.LoadTexture(device);
            lapsLightGreen.CreateVertexBuffer(device);
            lapsLightGreen.CreateEffect(device);
            lapsLightGreen.LoadTexture(device);
            positionBar.CreateVertexBuffer(device);
            positionBar.CreateEffect(device);
            positionBar.LoadTexture(device);
            starsBar.CreateVertexBuffer(device);
            starsBar.CreateEffect(device);
            starsBar.LoadTexture(device);
        }
	}
	
} // End of software
