/*
 * Holds the game menu's shared state as static fields and builds the Direct3D resources the menu
 * draws with. InitMenu runs once, guarded by isInited, and creates the help data, the elemental
 * balance graphic, the spark systems, text objects, colours, the large buttons array and the
 * state-icon textures. These objects must exist before LostDeviceScript or ResetDeviceScript is
 * called, because both dereference them and LostDeviceScript loops over numbers.Length.
 * LostDeviceScript reloads textures, vertex buffers and effects, and ResetDeviceScript then
 * refills the vertex buffers. SelectMenuAfterPurchases saves the player, checks for unlocks and
 * sets bringUpMenu, sometimes starting a cut scene on the way.
 */
using System.Windows.Forms;
using System.Drawing;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;

namespace RollinCoaster
{
    public static partial class GameMenu
    {
        public static float buttonFadeTop = 0.9f;
        public static float buttonFadeBot = 0.05f;
        public static float buttonFadeDy = 0.3f;

        public static int helpCurrentPage = 0;
        public static MenuType menuWhenEnteringHelp;
        /// <summary>
        /// Replaced by HelpMenu.DefaultHelpMenu() on the first InitMenu call and null until then.
        /// </summary>
        public static HelpMenu helpMenuData = null;

        /// <summary>
        /// Built by InitMenu, which seeds its movement with a four-element array of zeros and then
        /// creates its graphics on the device.
        /// </summary>
        public static ElementalBalance elementalBalance = null;


        /// <summary>
        /// InitMenu creates this board with argument 20, and textOpponents as 63 objects with
        /// argument 14; both stay null before that.
        /// </summary>
        public static TextObject textEntryBoard = null;
        public static TextObject[] textOpponents = null;

        public static float ctrlYStart = 180f;
        public static float ctrlYStop = 660f;
        public static float ctrlXcol1 = 140f, ctrlXcol2 = 270f, ctrlXcol3 = 400f;
        public static float ctrlXcol0 = 10f;

        public static float imageAtSideSize = 0.8f;

        /// <summary>
        /// Start offsets of the race-event and race-area blocks inside buttons, set by InitMenu.
        /// There are 69 named buttons and 32 controller buttons, so race-area buttons start at 69 +
        /// 32 = 101 and race-event buttons start at 101 + maxNumberOfRaceAreas.
        /// </summary>
        public static int indexNumOfRaceEventButtons = 0;
        public static int indexNumOfRaceAreaButtons = 0;

        public static float timeInAlignmentMenu = 0f;
        public static float angleInAlignmentMenu = 0f;

        public static float heartBeatVolume = 0f;
        public static float heartBeatVolumeGoal = 0f;

        /// <summary>
        /// The first InitMenu call resets isExitGameUnderway, exitGameCounter and
        /// isNoResetScrollPosition; later calls return before reaching them.
        /// </summary>
        public static float exitGameCounter = 0f;
        public static bool isExitGameUnderway = false;
        public static bool isCentreButtons = false, isCentreButtonsLeft = false, isNoResetScrollPosition = false;
        public static bool isNoKilLSparks = false;
        public static int firstButtonInColInd = 0, lastButtonInColInd = 0;
        public static bool isButtonUp = false, isButtonDown = false;
        public static float scrollSpeed = 0.2f;
        public static bool isAllowUserScrolling = false, isAllowScrolling = false;
        public static float currentScrollPosition = 0f, wantedScrollPosition = 0f;
        public static float secsOverEntry = 0f;
        /// <summary>
        /// SelectMenuAfterPurchases sets bringDownMenuCounter to 1 and points bringUpMenu at
        /// CourseSelect or EventSelect.
        /// </summary>
        public static float bringDownMenuCounter = 0f;
        public static float bringUpMenuCounter = 0f;
        public static MenuType bringUpMenu = MenuType.Top;
        public static MenuType lastMenu = MenuType.Top;
        public static bool isScreenSaverMode = false;
        public static float menuTimeHourOfDay = 0f;
        /// <summary>
        /// Created by InitSparks. menuSparks0 has its own effect file, while the four element
        /// systems differ in texture, acceleration, lifetime and size.
        /// </summary>
        public static Sparks menuSparks0 = null;
        public static Sparks sparksFire = null, sparksWater = null, sparksEarth = null, sparksWind = null;
        /// <summary>
        /// Four slots, all zeroed by InitSparks.
        /// </summary>
        public static float[] sparksCounter;
        public static int forceMoveToInd = -1;

        public static float unlockingAlpha = 0f;
        public static bool isUnlocking = false;
        public static RaceArea[] newlyUnlockedCourses = null;
        public static RaceEvent[] newlyUnlockedEvents = null;
        public static float unlockedCounter = 0f;
        public static bool isAllInMenuUnlocked = false;
        /// <summary>
        /// Bounds of the screen that holds the parent control, captured by InitMenu. X and Y are
        /// that screen's offset in desktop coordinates and can be non-zero on a secondary monitor.
        /// </summary>
        public static int areaX, areaY, areaDX, areaDY;

        public static bool isInTrainingMenu = false;
        public static float timeUntilDelete = 0f;
        public static bool isDeleteingFile = false;
        public static bool isNameAlreadyExists = false;

        private static PlayerData tmpPlayer =  null;
        public static int lastGrowthIndex = 0, nextGrowthIndex = 0;
        public static float growthTime = 0, growthMaxTime = 0.3f;
        public static bool isGrowing = false, isShrinking = false;

        public static bool isEnterNamePressed = false, isEnterNameWasPressed = false, isEnterNameKeyWasPressed = false;
        public static bool isEnterDelKeyPressed = false;

        public static int nPlayerFiles = 0;
        public static string[] playerFileNames = null;
        
        public static bool isMouseOverEntry = false;

        public static int[] coarseStarsNeededList = null;
        public static bool[] isCoarseIsAvailable = null;
        public static bool[] isEventIsAvailable = null;
        public static string currentCoarse = null;
        public static string[] coarseNames = null;


        public static float explTextYpos = 560f;
        /// <summary>
        /// Both titles are created by InitMenu with argument 40.
        /// </summary>
        public static TextObject menuTitle = null;
        public static TextObject menuTitle2 = null;
        /// <summary>
        /// InitMenu allocates 15 explanation text objects together with size and y-offset arrays of
        /// the same length, and txt below gets 30 of each, so one index is valid across each trio.
        /// </summary>
        public static TextObject[] explText = null;
        public static float[] explTextSize = null;
        public static float[] explTextYAddArg = null;
        public static int explTextNum = 3;

        public static TextObject[] txt = null;
        public static float[] txtSizeArg = null;
        public static float[] txtYposAddArg = null;

        /// <summary>
        /// After InitMenu these hold the 69 file names and normal maps behind buttons[0..68]; index
        /// i lines up with the label surfaceNames[i].
        /// </summary>
        public static string[] buttonFilenames = null;
        public static string[] buttonNormalmaps = null;
        /// <summary>
        /// InitMenu lays this out in consecutive blocks: 69 named buttons, 32 controller-setup
        /// buttons, the race-area buttons, the race-event buttons and four "ball update" buttons.
        /// </summary>
        public static ButtonImg[] buttons;
        /// <summary>
        /// Created by InitMenu at largeSize with empty labels.
        /// </summary>
        public static ButtonImg buttonUp, buttonDown, buttonBack;
        public static int buttonBackXpos = 300, buttonBackYpos = 750, buttonBackDx = 200, buttonBackDy = 50;
        public static int buttonUpXpos = 600, buttonUpYpos = 100, buttonUpDx = 50, buttonUpDy = 30;
        public static int buttonDownXpos = 600, buttonDownYpos = 750, buttonDownDx = 50, buttonDownDy = 30;

        public static bool isButtonUpPressed = false, isWasButtonUpPressed = false, isButtonUpOver = false;
        public static bool isButtonDownPressed = false, isWasButtonDownPressed = false, isButtonDownOver = false;
        public static bool isButtonBack = false, isButtonBackPressed = false, isWasButtonBackPressed = false, isButtonBackOver = false;
        public static bool isHelpButton = false, isHelpPressed = false, isWasHelpPressed = false, isHelpOver = false;

        public static ButtonImg restartBanner = null;
        public static ButtonImg ruta3 = null;

        public static bool isExit = false;
        public static bool isLeavingMenu = false;
        

        public static string title;
        public static string[] entries;
        public static int[] entriesInd;
        public static bool[] isBlocked;
        public static bool[] isOnlyInFullVersion;
        public static int[] addedTexIndex;

        public static int currentEntry = 0, oldEntry = 0;
        
        public static bool isDisplayInfoAtSide = false;
        public static bool isDisplayInfoAtSideLoadNewText = false;
        public static bool isDisplayInfoAllTheTime = false;
        public static int displayInfoAtSideEntryInd = 0;
        public static float infoAtSideYpos = 0;
        public static float displayInfoAtSideCounter = 0f;
        public static bool isDisplayInfoAtSideBringUp = false;
        public static int infoAtSideIndex = 0;
        public static int numTextStringsToDisplaySide;
        
        public static float cameraTime = 0f;
        public static Vector3 cameraLookAt;

        public static float[] xpos, ypos, dx, dy;


        /// <summary>
        /// Scratch value that InitMenu reuses to build each colour; once InitMenu has run it holds
        /// the last colour built, the one behind colorLocked.
        /// </summary>
        public static ColorValue colv;
        public static Color colorNormal, colorChoosen, colorBlanking, colorBack, colorLocked;
        public static float timeBlanking;
        public static bool isKeyboardSetupPressed, isKeyboardSetupWasPressed;
        public static bool isMouseSetupPressed, isMouseSetupWasPressed;
        public static bool isJoystickSetupPressed, isJoystickSetupWasPressed;

        /// <summary>
        /// State-icon textures, 18 of each, loaded by InitMenu and reloaded by LostDeviceScript;
        /// numbersNM[i] is the normal map paired with numbers[i].
        /// </summary>
        public static Texture[] numbers;
        public static Texture[] numbersNM;

        public static Track[] availableLevels;

        public static int adapterDisplayModeIndex = 0;

        /// <summary>
        /// Reloads the menu's device resources that sit outside the buttons: the 18 state-icon
        /// textures, plus a texture, vertex buffer and effect for each spark system and for
        /// imageAtSide. InitMenu must have run first, because the loop bound is numbers.Length and
        /// the spark objects must already exist.
        /// </summary>
        public static void LostDeviceScript(Device dev)
        {
            // temp loading of menu icons

            string[] filenames = new string[] {"empty.png",
                    "raceopen.png","racetried.png","racecompleted.png","raceaced.png","empty.png","empty.png","empty.png","empty.png","empty.png","empty.png",
                    "on.png","off.png","padlock.png","padlockLarge.png","onlyinfull.png","onlyinfullLarge.png","onlyinfullWide.png"};

            string[] normalmaps = new string[] {"empty.png",
                    "raceopenNM.jpg","racetriedNM.jpg","racecompletedNM.jpg","raceacedNM.jpg","empty.png","empty.png","empty.png","empty.png","empty.png","empty.png",
                    "onoffNM.png","onoffNM.png","padlockNM.png","padlockLargeNM.png","onlyinfullNM.png","onlyinfullLargeNM.png","onlyinfullWideNM.jpg"};

            // The loop runs to numbers.Length (18) and indexes both name lists, so each list needs
            // at least that many entries.
            for (int i = 0; i < numbers.Length; i++)
            {
                numbers[i] = CommonTasks.LoadTexture(dev, "menu/" + filenames[i]);
                numbersNM[i] = CommonTasks.LoadTexture(dev, "menu/" + normalmaps[i]);
            }

            // Each system is given its texture, then its vertex buffer, then its effect;
            // ResetDeviceScript fills the buffers created here.
            menuSparks0.LoadTexture(dev);
            menuSparks0.CreateVertexBuffer(dev);
            menuSparks0.CreateEffect(dev);

            sparksFire.LoadTexture(dev);
            sparksFire.CreateVertexBuffer(dev);
            sparksFire.CreateEffect(dev);

            sparksWater.LoadTexture(dev);
            sparksWater.CreateVertexBuffer(dev);
            sparksWater.CreateEffect(dev);

            sparksEarth.LoadTexture(dev);
            sparksEarth.CreateVertexBuffer(dev);
            sparksEarth.CreateEffect(dev);

            sparksWind.LoadTexture(dev);
            sparksWind.CreateVertexBuffer(dev);
            sparksWind.CreateEffect(dev);


            // imageAtSide must already have been created by InitMenu.
            imageAtSide.LoadTexture(dev);
            imageAtSide.CreateVertexBuffer(dev);
            imageAtSide.CreateEffect(dev);
        }
        /// <summary>
        /// Refills the vertex buffers of the five spark systems and of imageAtSide. It creates
        /// nothing, so those buffers must already come from InitSparks, InitMenu or
        /// LostDeviceScript.
        /// </summary>
        public static void ResetDeviceScript()
        {
            menuSparks0.FillVertexBuffer();

            sparksFire.FillVertexBuffer();
            sparksWater.FillVertexBuffer();
            sparksEarth.FillVertexBuffer();
            sparksWind.FillVertexBuffer();

            isCreateImageAtSide = true;
            imageAtSide.FillVertexBuffer();
        }

        /// <summary>
        /// Builds the five menu particle systems. Each one has its fields configured, then gets its
        /// texture, effect and vertex buffer. A second call replaces the existing objects.
        /// </summary>
        public static void InitSparks(Device dev)
        {
            menuSparks0 = new Sparks();
            menuSparks0.effectFilename = "sparksmenutech.fx";
            menuSparks0.textureFilename = "particles/reactorparticle.png";
            // Base lifetime 1 with variation 0.5 and a tiny fixed size of 0.01, with acceleration
            // of -0.5 along y.
            menuSparks0.lifetime0 = 1f;
            menuSparks0.lifetimeVariation = 0.5f;
            menuSparks0.size0 = 0.01f;
            menuSparks0.sizeVariation = 0.0f;
            menuSparks0.acceleration = new Vector3(0, -0.5f, 0);
            menuSparks0.nameDesc = "menuspark0";
            menuSparks0.LoadTexture(dev);
            menuSparks0.CreateEffect(dev);
            menuSparks0.CreateVertexBuffer(dev);

            sparksCounter = new float[4] { 0, 0, 0, 0 };

            // Fire accelerates along +y at 0.5, while water uses -1.2, earth -0.5 and wind none.
            // Fire and wind share one effect file.
            sparksFire = new Sparks();
            sparksFire.effectFilename = "sparksmenuelementstech.fx";
            sparksFire.textureFilename = "particles/reactorparticle.png";
            sparksFire.lifetime0 = 1f;
            sparksFire.lifetimeVariation = 0.2f;
            sparksFire.size0 = 0.09f;
            sparksFire.sizeVariation = 0.05f;
            sparksFire.acceleration = new Vector3(0, 0.5f, 0);
            sparksFire.nameDesc = "sparksFire(menu)";
            sparksFire.LoadTexture(dev);
            sparksFire.CreateEffect(dev);
            sparksFire.CreateVertexBuffer(dev);

            sparksWater = new Sparks();
            sparksWater.effectFilename = "sparksmenuelements2tech.fx";
            sparksWater.textureFilename = "particles/reactorparticlewater.png";
            sparksWater.lifetime0 = 1f;
            sparksWater.lifetimeVariation = 0.2f;
            sparksWater.size0 = 0.09f;
            sparksWater.sizeVariation = 0.05f;
            sparksWater.acceleration = new Vector3(0, -1.2f, 0);
            sparksWater.nameDesc = "sparksWater(menu)";
            sparksWater.LoadTexture(dev);
            sparksWater.CreateEffect(dev);
            sparksWater.CreateVertexBuffer(dev);

            sparksEarth = new Sparks();
            sparksEarth.effectFilename = "sparksmenuelements3tech.fx";
            // Earth uses a leaves texture and a shorter base lifetime of 0.8.
            sparksEarth.textureFilename = "particles/leaves.png";
            sparksEarth.lifetime0 = 0.8f;
            sparksEarth.lifetimeVariation = 0.2f;
            sparksEarth.size0 = 0.09f;
            sparksEarth.sizeVariation = 0.05f;
            sparksEarth.acceleration = new Vector3(0, -0.5f, 0);
            sparksEarth.nameDesc = "sparksEarth(menu)";
            sparksEarth.LoadTexture(dev);
            sparksEarth.CreateEffect(dev);
            sparksEarth.CreateVertexBuffer(dev);

            sparksWind = new Sparks();
            sparksWind.effectFilename = "sparksmenuelementstech.fx";
            sparksWind.textureFilename = "particles/reactorparticlewind.png";
            // Wind has a fixed lifetime of 2 with no variation and the largest size, 0.2 with
            // variation 0.1.
            sparksWind.lifetime0 = 2f;
            sparksWind.lifetimeVariation = 0.0f;
            sparksWind.size0 = 0.2f;
            sparksWind.sizeVariation = 0.1f;
            sparksWind.acceleration = new Vector3(0, 0, 0);
            sparksWind.nameDesc = "sparksWind(menu)";
            sparksWind.LoadTexture(dev);
            sparksWind.CreateEffect(dev);
            sparksWind.CreateVertexBuffer(dev);

        }
        /// <summary>
        /// Creates the menu's device resources and resets the exit and scroll state. The mouse and
        /// joystick are only used to label the controller buttons, and parent only to find the
        /// screen.
        /// </summary>
        public static void InitMenu(Device dev, MouseKeyboardHandler mouse, JoystickHandler joystick, Control parent)
        {
            // After the first call this returns at once, so later calls neither rebuild the
            // resources nor reset the fields below.
            if (isInited)
                return;

            isInited = true;

            isExitGameUnderway = false;
            exitGameCounter = 0f;
            isNoResetScrollPosition = false;

            helpMenuData = HelpMenu.DefaultHelpMenu();

            elementalBalance = new ElementalBalance();
            elementalBalance.InitMovement(new float[4]);
            elementalBalance.CreateGraphics(dev);

            InitSparks(dev);

            // Starts with the empty image as both its texture and its normal map.
            imageAtSide = new ButtonImg(0.1f, "menu/empty.png", "menu/empty.png", 1);
            imageAtSide.CreateButton(dev);


            Rectangle r = Screen.FromControl(parent).Bounds;

            areaX = r.X;
            areaY = r.Y;
            areaDX = r.Width;
            areaDY = r.Height;

            menuTitle = TextObject.CreateTextObject(dev, 40);
            menuTitle2 = TextObject.CreateTextObject(dev, 40);

            explText = new TextObject[15];
            for (int i = 0; i < explText.Length; i++) explText[i] = TextObject.CreateTextObject(dev, 100);
            explTextSize = new float[15];
            explTextYAddArg = new float[15];

            txt = new TextObject[30];
            for (int i = 0; i < txt.Length; i++) txt[i] = TextObject.CreateTextObject(dev, 100);
            txtSizeArg = new float[30];
            txtYposAddArg = new float[30];

            textEntryBoard = TextObject.CreateTextObject(dev, 20);

            textOpponents = new TextObject[63];
            for (int i = 0; i < textOpponents.Length; i++)
                textOpponents[i] = TextObject.CreateTextObject(dev, 14);

            // Each colour is built as a ColorValue, reusing colv, and converted through ToArgb.
            colv = new ColorValue(255, 255, 255);
            colorNormal = Color.FromArgb(colv.ToArgb());

            colv = new ColorValue(125, 230, 200, 255);
            colorChoosen = Color.FromArgb(colv.ToArgb());

            colv = GameSetup.fogColor;
            colorBlanking = Color.FromArgb(colv.ToArgb());

            colv = new ColorValue(10, 40, 30, 255);
            colorBack = Color.FromArgb(colv.ToArgb());

            colv = new ColorValue(30, 70, 50, 200);
            colorLocked = Color.FromArgb(colv.ToArgb());

            // Labels for buttons[0..68]. Index i here, in filenames and in normalmaps must name
            // the same button. Inserting an entry shifts every later index, including the
            // hard-coded 28, 29–32, 46, 48, 50, 53 and 63–66 used below.
            string[] surfaceNames = new string[]{"Play","Options","Exit game",
                "Start","energy","speedboost","grip","Back","","speed",
                "Special abilities","Fire","Water",
                
                "Continue","Restart race","Resume race","Return to menu","Exit game","UNUSED?","Save and Restart",
                
                "SuperBoost","SuperStick","SuperSpeed","SuperTraction","Earth","Wind","",
                
                "Controller","","Keyboard","Mouse","Joystick","Force-feedback","Save setup","Restore setup",
                
                "Video","Audio","Music","Fullscreen","Resolution +","Resolution -","Save and exit","Discard changes",
                "Game","Show help","Show lvl info","Sensitivity","Graphics Quality","Restore",
                "Help","key sens","Music volume","SFX volume","joy sens","Website","Realistic spin","Select track","Opponents:",
                "Stars to pick:","Energy-ups:","Laps:","Time of day","Adapter:",
                
                "","","","",
                "Done","Reset"
                                    };
            string[] filenames =  new string[] {"button6.png","button7.png","button8.png",
                "button6.png","button5short.png","button5short.png","button5short.png","button7.png","not.png","button5short.png",
                "button6.png","button5short.png","button5short.png",
                
                "button8.png","button6.png","button7.png","button8.png","button6.png","buttonUp.png","button7.png",

                "superboost.jpg", "superstick.jpg", "superspeed.jpg", "supertraction.jpg", "button5short.png", "button5short.png",
                "score.png",
                
                "button6.png","setupchoose.png","button5short.png","button5short.png","button5short.png","button5short.png","button6.png","button7.png",
                
                "button8.png","button6.png","button7.png","button8.png","button6.png","button6.png","button7.png","button8.png",
                "button6.png","button6.png","button7.png","button5short.png","button6.png","button5short.png","button6.png","button5short.png","button6.png","button6.png","button5short.png","button7.png","button6.png","button7.png","button8.png","button6.png","button7.png","button8.png","button6.png","button7.png",
                "fire.png","water.png","earth.png","wind.png","button5short.png","button5short.png"
                                         };
            string[] normalmaps = new string[] {"button6NM.jpg","button7NM.jpg","button8NM.jpg",
                "button6NM.jpg","button5NMshort.jpg","button5NMshort.jpg","button5NMshort.jpg","button7NM.jpg","notnormalmap.png","button5NMshort.jpg",
                "button6NM.jpg","button5NMshort.jpg","button5NMshort.jpg",

                "button8NM.jpg","button6NM.jpg","button7NM.jpg","button8NM.jpg","button6NM.jpg","buttonUpNM.jpg","button7NM.jpg",

                "button6NM.jpg","button6NM.jpg","button6NM.jpg","button6NM.jpg","button5NMshort.jpg","button5NMshort.jpg",
                "scoreNM.png",

                "button6NM.jpg","setupchooseNM.png","button5NMshort.jpg","button5NMshort.jpg","button5NMshort.jpg","button5NMshort.jpg","button6NM.jpg","button7NM.jpg",
                
                "button8NM.jpg","button6NM.jpg","button7NM.jpg","button8NM.jpg","button6NM.jpg","button6NM.jpg","button7NM.jpg","button8NM.jpg",
                "button6NM.jpg","button6NM.jpg","button7NM.jpg","button5NMshort.jpg","button6NM.jpg","button5NMshort.jpg","button6NM.jpg",
                "button6NM.jpg","button6NM.jpg","button6NM.jpg","button8NM.jpg","button7NM.jpg","button6NM.jpg",
                "button7NM.jpg","button8NM.jpg","button6NM.jpg","button7NM.jpg","button8NM.jpg","button6NM.jpg","button7NM.jpg",
                "fireNM.jpg","waterNM.jpg","earthNM.jpg","windNM.jpg","button5NMshort.jpg","button5NMshort.jpg"
                                                };

            buttonFilenames = filenames;
            buttonNormalmaps = normalmaps;

            buttons = new ButtonImg[buttonFilenames.Length + 32 + maxNumberOfRaceAreas + maxNumberOfRaceEvents + maxNumberOfRaceAreas + 4];
            for (int i = 0; i < buttonFilenames.Length; i++)
            {
                // Named buttons default to largeSize. Index 28, the setupchoose box, uses
                // setupBoxSize, and 63–66, the fire, water, earth and wind images with empty
                // labels, use 0.3.
                float sizeY = ButtonImg.largeSize;
                if (i == 28) sizeY = ButtonImg.setupBoxSize;

                if (i == 63 | i == 64 | i == 65 | i == 66)
                    sizeY = 0.3f;


                buttons[i] = new ButtonImg(sizeY, "menu/" + buttonFilenames[i], "menu/" + buttonNormalmaps[i], 20);

                buttons[i].CreateButton(dev, surfaceNames[i]);
                buttons[i].textObject.color = new ColorValue(255, 255, 255);
            }
            // The 32 controller-setup buttons fill indexes 69–100, and DisplayControllerString
            // receives 1..32 for them; for example, buttons[69] gets 69 - 69 + 1 = 1.
            for (int i = buttonFilenames.Length; i < buttonFilenames.Length+32; i++)
            {
                float sizeY = ButtonImg.setupBoxSize;
                buttons[i] = new ButtonImg(sizeY, "menu/setupchoose.png", "menu/setupchooseNM.png", 20);

                buttons[i].CreateButton(dev, DisplayControllerString(i - buttonFilenames.Length + 1, mouse, joystick));
                buttons[i].textObject.color = new ColorValue(255, 255, 255);
            }

            // Shrinks Keyboard, Mouse, Joystick, Force-feedback (29–32), Sensitivity (46), Restore
            // (48), key sens (50) and joy sens (53) to height 0.068, overriding the size set in
            // the first loop.
            float sY = 0.068f;
            buttons[29].SizeY = sY;
            buttons[30].SizeY = sY;
            buttons[31].SizeY = sY;
            buttons[32].SizeY = sY;
            buttons[48].SizeY = sY;
            buttons[46].SizeY = sY;
            buttons[50].SizeY = sY;
            buttons[53].SizeY = sY;


            string[] race2FileNames = new string[] { "menu/button6.png", "menu/button7.png", "menu/button8.png" };
            string[] race2FileNamesNM = new string[] { "menu/button6NM.jpg", "menu/button7NM.jpg", "menu/button8NM.jpg" };

            // q is advanced before each use and never reset, so the three styles cycle across the
            // area, event and ball update blocks as one sequence: the first area button gets index
            // 1 (button7), the next 2 (button8), then 0 (button6), and so on.
            int q = 0;
            indexNumOfRaceAreaButtons = buttonFilenames.Length + 32;
            for (int i = buttonFilenames.Length + 32; i < buttonFilenames.Length + 32 + maxNumberOfRaceAreas; i++)
            {
                float sizeY = ButtonImg.largeSize;

                q++;
                if (q >= race2FileNames.Length) q = 0;

                buttons[i] = new ButtonImg(sizeY, race2FileNames[q], race2FileNamesNM[q], 20);

                // Area buttons start with empty labels, while event buttons below start with
                // "unknown race".
                buttons[i].CreateButton(dev, "");
                buttons[i].textObject.color = new ColorValue(255, 255, 255);
            }

            indexNumOfRaceEventButtons = buttonFilenames.Length + 32 + maxNumberOfRaceAreas;
            for (int i = buttonFilenames.Length + 32 + maxNumberOfRaceAreas; i < buttonFilenames.Length + 32 + maxNumberOfRaceAreas + maxNumberOfRaceEvents; i++)
            {
                float sizeY = ButtonImg.largeSize;

                q++;
                if (q >= race2FileNames.Length) q = 0;

                buttons[i] = new ButtonImg(sizeY, race2FileNames[q], race2FileNamesNM[q], 20);

                buttons[i].CreateButton(dev, "unknown race");
                buttons[i].textObject.color = new ColorValue(255, 255, 255);
            }

            // Four more buttons follow the event block, each labelled "ball update".
            for (int i = buttonFilenames.Length + 32 + maxNumberOfRaceAreas + maxNumberOfRaceEvents;
                i < buttonFilenames.Length + 32 + maxNumberOfRaceAreas + maxNumberOfRaceEvents+4;
                i++)
            {
                float sizeY = ButtonImg.largeSize;

                q++;
                if (q >= race2FileNames.Length) q = 0;

                buttons[i] = new ButtonImg(sizeY, race2FileNames[q], race2FileNamesNM[q], 20);

                buttons[i].CreateButton(dev, "ball update");
                buttons[i].textObject.color = new ColorValue(255, 255, 255);
            }

            

            buttonUp = new ButtonImg(ButtonImg.largeSize, "menu/buttonUp.png", "menu/buttonUpNM.jpg", 1);
            buttonUp.CreateButton(dev, "");
            buttonDown = new ButtonImg(ButtonImg.largeSize, "menu/buttonDown.png", "menu/buttonDownNM.jpg", 1);
            buttonDown.CreateButton(dev, "");
            buttonBack = new ButtonImg(ButtonImg.largeSize, "menu/buttonBack.png", "menu/buttonBackNM.jpg", 1);
            buttonBack.CreateButton(dev, "");



            // texture for different states on buttons

            filenames = new string[] {"empty.png",
                    "raceopen.png","racetried.png","racecompleted.png","raceaced.png","empty.png","empty.png","empty.png","empty.png","empty.png","empty.png",
                    "on.png","off.png","padlock.png","padlockLarge.png","onlyinfull.png","onlyinfullLarge.png","onlyinfullWide.png"};

            normalmaps = new string[] {"empty.png",
                    "raceopenNM.jpg","racetriedNM.jpg","racecompletedNM.jpg","raceacedNM.jpg","empty.png","empty.png","empty.png","empty.png","empty.png","empty.png",
                    "onoffNM.png","onoffNM.png","padlockNM.png","padlockLargeNM.png","onlyinfullNM.png","onlyinfullLargeNM.png","onlyinfullWideNM.jpg"};

            // filenames and normalmaps now refer to the 18 icon names, while buttonFilenames still
            // points at the earlier array, so the button list is untouched. These lengths also set
            // the loop bound LostDeviceScript later uses.
            numbers = new Texture[filenames.Length];
            numbersNM = new Texture[normalmaps.Length];

            for (int i = 0; i < numbers.Length; i++)
            {
                numbers[i] = CommonTasks.LoadTexture(dev, "menu/"+filenames[i]);
                numbersNM[i] = CommonTasks.LoadTexture(dev, "menu/"+normalmaps[i]);
            }

            restartBanner = new ButtonImg(0.15f, "menu/restartgame.png", "menu/restartgameNM.png", 20);
            restartBanner.CreateButton(dev);

            ruta3 = new ButtonImg(0.8f, "menu/ruta3c.png", "menu/ruta3cNM.jpg", 1);
            ruta3.CreateButton(dev);

            SupportImg.InitSupportImg(dev);

        }

        /// <summary>
        /// Saves the player, checks which courses and events have become unlocked, and chooses the
        /// menu to bring up next, after first setting bringDownMenuCounter to 1. The counter,
        /// camera, track, mask, smoke and snowing arguments are only passed on to the Intro cut
        /// scenes.
        /// </summary>
        public static void SelectMenuAfterPurchases(PlayerData player, RaceArea[] courses, Counter counter, Camera camera, Track menuTrack, WideScreenMask wideScreenMask, VolcanoSmoke volcanoSmoke, SnowingParticles snowing)
        {
            bringDownMenuCounter = 1f;
            // Saved before the unlock check; a cut scene below saves again after setting its flag.
            player.SaveToFile();

            RaceArea[] newUnlockedCourses;
            RaceEvent[] newUnlockedEvents;

            // Length is read right after this call, so both out arrays must be assigned, even if
            // empty.
            player.CheckForUnlocked(courses, out newUnlockedCourses, out newUnlockedEvents);

            // Any newly unlocked course leads to CourseSelect; with none, the menu goes to
            // EventSelect.
            if (newUnlockedCourses.Length > 0)
            {
                bringUpMenu = MenuType.CourseSelect;

                // The unconditional break means only newUnlockedCourses[0] is examined. If its
                // name matches areaNames[1], [2] or [3], cut scene part 2, 3 or 4 starts and flag
                // 8, 9 or 10 is set.
                for (int i = 0; i < newUnlockedCourses.Length; i++)
                {
                    if (newUnlockedCourses[i].name == GameSetup.areaNames[1])
                    {
                        Intro.InitCutScenePart2(counter, camera, menuTrack, wideScreenMask, volcanoSmoke, snowing);

                        // The flag is saved straight away, so the scene stays recorded as shown.
                        player.isHasShowCutScene[8] = true;
                        player.SaveToFile();
                    }
                    else if (newUnlockedCourses[i].name == GameSetup.areaNames[2])
                    {
                        Intro.InitCutScenePart3(counter, camera, menuTrack, wideScreenMask, volcanoSmoke, snowing);

                        player.isHasShowCutScene[9] = true;
                        player.SaveToFile();
                    }
                    else if (newUnlockedCourses[i].name == GameSetup.areaNames[3])
                    {
                        Intro.InitCutScenePart4(counter, camera, menuTrack, wideScreenMask, volcanoSmoke, snowing);

                        player.isHasShowCutScene[10] = true;
                        player.SaveToFile();
                    }

                    break;
                }
            }
            else
            {
                bringUpMenu = MenuType.EventSelect;
            }

        }

    }



    
}
