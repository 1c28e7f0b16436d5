/*
 * Builds each menu screen of the game by filling the shared static state of the GameMenu class:
 * the entry list, per-entry flags and the lines of explanatory text. StartMenu picks the first
 * screen to show at the start of a session or after a race. Every Setup method calls
 * StandardSetupMenu before it writes its entries; that call allocates fresh per-entry arrays sized
 * to the entry count and resets scrolling, sparks, sounds and the side-panel flags. Each entry
 * holds an index into the shared buttons array, and the parallel arrays isBlocked, addedTexIndex
 * and isOnlyInFullVersion describe the entry at the same position. Menus with a variable number of
 * items, such as players, help pages and race events, use consecutive buttons starting at
 * indexNumOfRaceEventButtons.
 */
using System;
using Microsoft.DirectX;
using Microsoft.DirectX.DirectInput;
using Microsoft.DirectX.Direct3D;
using System.Windows.Forms;
using System.IO;
using System.Drawing;

namespace RollinCoaster
{
    /**
     * This class will handle the game menus
     * */ 
    public static partial class GameMenu
    {
        /// <summary>
        /// Chooses the first menu to bring up and sets it up. The first play of the session
        /// (timesPlayedThisSession == 0) goes to player selection. A race quit from inside the game
        /// goes back to event selection. Otherwise the super-ability choice is shown only when a
        /// special ability was unlocked, the level was completed and this race had not already
        /// unlocked one. In every other case the purchase screen is shown. The method only sets
        /// bringUpMenu; the menu loop is expected to act on it.
        /// </summary>
        public static void StartMenu(PlayerData player, PlayerBall ball, RaceArea currentCourse, Score scoreObj, RaceArea[] courses, Microsoft.DirectX.Direct3D.Device device, RaceEvent currentEvent)
        {
            // Cleared on every entry so that a leave request left over from a previous menu
            // session does not close the new menu at once.
            GameMenu.isLeavingMenu = false;

            // Restarts the menu camera from its starting time, aimed at the centre of the world in
            // X and Z at height zero.
            cameraTime = 0;
            cameraLookAt = new Vector3(GameSetup.worldXSize / 2f, 0f, GameSetup.worldZSize / 2f);          

            if (GameSetup.timesPlayedThisSession == 0)
            {
                SetupPlayerSelectMenu();
                bringUpMenu = MenuType.PlayerSelect;
            }
            else if (isInGameQuitLevel)
            {
                SetupEventSelectMenu(currentCourse, courses, player, device);
                bringUpMenu = MenuType.EventSelect;
            }
            else
            {
                // The single & is not short-circuiting, so IsRaceAlreadyUnlockedSpecAb is called
                // even when the first two flags are false. The check against lastEventPlayed stops
                // the same race from granting the choice twice.
                if ((scoreObj.isUnlockedSpecialAbility) & (scoreObj.isLevelCompleted) & (!player.IsRaceAlreadyUnlockedSpecAb(lastEventPlayed)))
                {
                    SetupSuperAbilitiesChoice(player);
                    bringUpMenu = MenuType.SuperAbilityChoice;
                }
                else
                {
                    // Player updates are stored and the balance display is started from the
                    // player's current update levels before SetupPurchases builds its buttons from
                    // those same levels.
                    player.StoreUpdates();
                    GameMenu.elementalBalance.InitMovement(player.updateLevel);
                      
                    SetupPurchases(player, ball);
                    bringUpMenu = MenuType.Purchase;
                }
            }            
        }

        /// <summary>
        /// Convenience overload that forwards a null device to the full version.
        /// </summary>
        public static void StandardSetupMenu(int numEntries, MenuType menuType)
        {
            StandardSetupMenu(numEntries, menuType, null);
        }
        /// <summary>
        /// Common reset that every menu setup calls before filling its entries. It replaces the
        /// per-entry arrays (entries, entriesInd, isBlocked, addedTexIndex, isOnlyInFullVersion,
        /// positions, button sizes) with new arrays of length numEntries. Callers must therefore
        /// write entriesInd, isBlocked and addedTexIndex only after this call, because anything
        /// written earlier is discarded. New bool arrays start all false, so every entry is
        /// unblocked and available in the demo unless the caller says otherwise.
        /// </summary>
        public static void StandardSetupMenu(int numEntries, MenuType menuType, Microsoft.DirectX.Direct3D.Device device)
        {
            GameMenu.currentMenu = menuType;
            GameMenu.timeInAlignmentMenu = 0;
            GameMenu.angleInAlignmentMenu = 0;

            GameMenu.isRestartedLevel = false;
            GameMenu.entries = new string[numEntries];
            GameMenu.entriesInd = new int[numEntries];
            GameMenu.isBlocked = new bool[numEntries];
            GameMenu.addedTexIndex = new int[numEntries];
            GameMenu.isOnlyInFullVersion = new bool[numEntries];

            // Selection starts on the first entry. oldEntry is set to -1, which matches no real
            // index, so the first frame sees the selection as changed.
            GameMenu.currentEntry = 0;
            GameMenu.oldEntry = -1;

            //If new screen make text move from previous screens
            xpos = new float[GameMenu.entriesInd.Length];
            ypos = new float[GameMenu.entriesInd.Length];
            dx = new float[GameMenu.entriesInd.Length];
            dy = new float[GameMenu.entriesInd.Length];

            //alpha add
            ScreenPass.alphaAddGoal = -0.2f; // display above text, below brushed metal for images
            
            isDisplayInfoAtSide = false;
            isDisplayInfoAtSideLoadNewText = true;
            displayInfoAtSideCounter = 0f;            
            isDisplayInfoAllTheTime = false;

            isCentreButtons = true;
            // isNoResetScrollPosition lets a caller keep a restored scroll position;
            // SetupEventSelectMenu sets it before calling here. Without that flag the scroll
            // window is reset to show entries 0 through numEntries-1 from the top.
            if (!GameMenu.isNoResetScrollPosition)
            {
                isButtonUp = false;
                isButtonDown = false;
                GameMenu.currentScrollPosition = 0f;
                GameMenu.wantedScrollPosition = 0f;
                GameMenu.firstButtonInColInd = 0;
                GameMenu.lastButtonInColInd = numEntries-1;
                GameMenu.scrollSpeed = 0f;
            }

            // Stop sparkling
            if (!isNoKilLSparks)
            {
                sparksFire.KillAll();
                sparksWind.KillAll();
                sparksWater.KillAll();
                sparksEarth.KillAll();
            }


            // -1 means no entry's side information has been loaded yet.
            infoAtSideIndex = -1;

            // Clears every explanatory line and restores default sizes, so a menu that sets fewer
            // lines than the previous one shows no leftover text. Each Setup method then sets
            // explTextNum to the number of lines it actually filled.
            for (int e = 0; e < explText.Length; e++)
                explText[e].SetText("");
            explTextNum = 0;
            for (int e = 0; e < explTextSize.Length; e++)
                explTextSize[e] = 0.04f;
            for (int e = 0; e < explTextSize.Length; e++)
                explTextYAddArg[e] = 1.0f;
            // Clears a fixed 30 text slots, so txt, txtSizeArg and txtYposAddArg must each hold at
            // least 30 elements.
            for (int e = 0; e < 30; e++)
            {
                txt[e].SetText("");
                txtSizeArg[e] = 1f;
                txtYposAddArg[e] = 1.0f;
            }

            //Set all sizes of buttons to 1
            ButtonImg.sizeAdjust = new float[numEntries];
            for (int e = 0; e < numEntries; e++)
            {
                ButtonImg.sizeAdjust[e] = 1;
            }

            //stop all disabled sound
            if (SoundHandler.IsPlaying(SoundHandler.SoundType.fire))
            {
                SoundHandler.Stop(SoundHandler.SoundType.fire);
            }
            if (SoundHandler.IsPlaying(SoundHandler.SoundType.water))
            {
                SoundHandler.Stop(SoundHandler.SoundType.water);
            }
            if (SoundHandler.IsPlaying(SoundHandler.SoundType.wind))
            {
                SoundHandler.Stop(SoundHandler.SoundType.wind);
            }
            if (SoundHandler.IsPlaying(SoundHandler.SoundType.earth))
            {
                SoundHandler.Stop(SoundHandler.SoundType.earth);
            }
            if (SoundHandler.IsPlaying(SoundHandler.SoundType.woosh))
            {
                SoundHandler.Stop(SoundHandler.SoundType.woosh);
            }
            // Heart-beat volume goal drops to 0 by default; several menus raise it again after
            // this call (for example to 20, 25, 30 or 40).
            heartBeatVolumeGoal = 0f;

            // Image to side
            isDisplayImgAtSide = false;
            isImageAtSidePlaced = false;
            imageAtSideSize = 0.5f;
            isImageAtSideAtVeryTop = false;
            isImageAtSideAtVeryBottom = false;

            // back-button
            GameMenu.isButtonBack = true;

            // Creating new textures on the fly?
            GameMenu.isCreateImageAtSide = true;
        }

        /// <summary>
        /// Pause menu shown during a race, with six entries. Explanatory text comes in pairs: a
        /// 0.04 heading line and a smaller 0.02 description line. Each pair's last line uses a 1.5
        /// vertical add, which spaces the pairs apart; the final line uses 1.
        /// </summary>
        public static void SetupInGameMenu()
        {
            StandardSetupMenu(6, MenuType.InGame);
            // Marks the menu as opened from inside a race; SetupEndMenu reads this flag to pick
            // its background alpha.
            GameMenu.isInGameMenu = true;

            GameMenu.menuTitle.SetText("Paused");

            // Explanatory text
            int i = 0;
            GameMenu.explText[i].SetText("Resume race");
            GameMenu.explTextSize[i] = 0.04f; GameMenu.explTextYAddArg[i] = 1;
            i++;
            GameMenu.explText[i].SetText("returns to the game");
            GameMenu.explTextSize[i] = 0.02f; GameMenu.explTextYAddArg[i] = 1.5f;
            i++;

            GameMenu.explText[i].SetText("Help");
            GameMenu.explTextSize[i] = 0.04f; GameMenu.explTextYAddArg[i] = 1;
            i++;
            GameMenu.explText[i].SetText("enters the help-pages");
            GameMenu.explTextSize[i] = 0.02f; GameMenu.explTextYAddArg[i] = 1.5f;
            i++;
            GameMenu.explText[i].SetText("Restart race");
            GameMenu.explTextSize[i] = 0.04f; GameMenu.explTextYAddArg[i] = 1;
            i++;
            GameMenu.explText[i].SetText("restarts the current race");
            GameMenu.explTextSize[i] = 0.02f; GameMenu.explTextYAddArg[i] = 1.5f;
            i++;
            GameMenu.explText[i].SetText("Options");
            GameMenu.explTextSize[i] = 0.04f; GameMenu.explTextYAddArg[i] = 1;
            i++;
            GameMenu.explText[i].SetText("enters the game setup menu");
            GameMenu.explTextSize[i] = 0.02f; GameMenu.explTextYAddArg[i] = 1.5f;
            i++;
            GameMenu.explText[i].SetText("Return to menu");
            GameMenu.explTextSize[i] = 0.04f; GameMenu.explTextYAddArg[i] = 1;
            i++;
            GameMenu.explText[i].SetText("aborts the current race and returns to menu");
            GameMenu.explTextSize[i] = 0.02f; GameMenu.explTextYAddArg[i] = 1.5f;
            i++;
            GameMenu.explText[i].SetText("Exit game");
            GameMenu.explTextSize[i] = 0.04f; GameMenu.explTextYAddArg[i] = 1;
            i++;
            GameMenu.explText[i].SetText("quits the game without saving any progress");
            GameMenu.explTextSize[i] = 0.02f; GameMenu.explTextYAddArg[i] = 1f;
            i++;
            explTextNum = i;
            
            // Buttons
            GameMenu.entriesInd[0] = 15; //From levelText                        
            GameMenu.entriesInd[1] = 49; //From Help                        
            GameMenu.entriesInd[2] = 14; //From restart                        
            GameMenu.entriesInd[3] = 1; //From options setup                        
            GameMenu.entriesInd[4] = 16; //From abort                        
            GameMenu.entriesInd[5] = 17; //From exit   

            // Called only after entriesInd is filled, since the sizing works on the chosen
            // entries.
            AdjustSize();

            // A goal of 1.0 replaces the -0.2 default set by StandardSetupMenu. The back button is
            // disabled because the pause menu has its own Resume entry.
            ScreenPass.alphaAddGoal = 1.0f;
            GameMenu.isButtonBack = false;

        }

        /// <summary>
        /// Two-entry menu shown after a finished race. It clears the flags for the Continue and
        /// Restart choices so that a previous choice is not acted on again.
        /// </summary>
        public static void SetupAfterLevelInGameMenu()
        {
            StandardSetupMenu(2, MenuType.AfterLevelInGame);
            GameMenu.isAfterLevelMenu = true;
            isAfterLevelGoMenu = false;
            isAfterLevelRestartLvl = false;
            GameMenu.isInGameMenu = true;

            //String
            GameMenu.menuTitle.SetText("");
            GameMenu.explText[0].SetText("'Continue' to select next race");
            GameMenu.explText[1].SetText("'Restart' to replay current level");
            explTextNum = 2;
            //Buttons
            GameMenu.entriesInd[0] = 13; // From continue                        
            GameMenu.entriesInd[1] = 14; // From restart 
            AdjustSize();

            // alphaAdd is set directly to -1 while the goal is 0, so the overlay starts from -1
            // instead of from whatever value the previous screen left.
            ScreenPass.alphaAdd = -1.0f;
            ScreenPass.alphaAddGoal = 0.0f;
        }

        /// <summary>
        /// Lists the saved player profiles as buttons, plus one final "New player" button. The
        /// profile folder under the application data path is created if it does not exist, so the
        /// file search runs on an existing folder.
        /// </summary>
        public static void SetupPlayerSelectMenu()
        {

            GameMenu.isNameAlreadyExists = false;
            // Resets the delete state so that a LEFTSHIFT+DELETE sequence begun in an earlier
            // visit does not carry over.
            timeUntilDelete = 4;
            isDeleteingFile = false;
            //Setup the playerFileName
            DirectoryInfo dataDir = new DirectoryInfo(GameSetup.appDatapath + "/" + GameSetup.playerPath);
            if (!dataDir.Exists)
            {
                dataDir.Create();
            }
            FileInfo[] dataFiles = null;
            try
            {
                // Only files ending in .plr are treated as player profiles.
                dataFiles = dataDir.GetFiles("*.plr");
            }
            catch (IOException)
            {
                if (GameSetup.DEBUG) MessageBox.Show("Unable to search for player-files");
            }

            // The count is capped at maxNumberOfRaceEvents because player buttons share the pool
            // of race-event buttons. For example, with 3 profile files and a larger cap,
            // nPlayerFiles is 3 and the menu gets 4 entries.
            nPlayerFiles = Math.Min(GameMenu.maxNumberOfRaceEvents, dataFiles.Length);

            // The extra entry beyond the profiles is the "New player" button.
            StandardSetupMenu(nPlayerFiles + 1, MenuType.PlayerSelect);
            GameMenu.menuTitle.SetText("Select player");
            GameMenu.explText[0].SetText("Select player profile");
            GameMenu.explText[1].SetText("or create a new player.");
            GameMenu.explTextYAddArg[1] = 1.5f;
            GameMenu.explText[2].SetText("To delete a player press LEFTSHIFT+DELETE");
            explTextNum = 3;
            //Buttons                           
            playerFileNames = new string[nPlayerFiles];
            //Display the names as buttons
            for (int k = 0; k < nPlayerFiles; k++)
            {
                // playerFileNames keeps the full file name, extension included, at the same index
                // as its entry, so a selected entry k maps back to its file. The button shows the
                // name with ".plr" removed; Replace removes every occurrence of that text in the
                // name.
                playerFileNames[k] = dataFiles[k].Name;
                string fileStrippedName = playerFileNames[k].Replace(".plr", "");
                entriesInd[k] = indexNumOfRaceEventButtons + k;
                buttons[entriesInd[k]].textObject.SetText(fileStrippedName);
            }
            // The "New player" button is the next pool button after the profiles. With 3 profiles
            // it is entry 3, using button indexNumOfRaceEventButtons + 3.
            entriesInd[nPlayerFiles] = indexNumOfRaceEventButtons + nPlayerFiles;
            buttons[entriesInd[nPlayerFiles]].textObject.SetText("New player");

            //Say ok must be pressed to proceed
            isButton0Pressed = true;
            isReturnPressed = true;
            isStickOkPressed = true;

            //Suggest in menu 
            isDisplayInfoAtSideLoadNewText = true;
            displayInfoAtSideCounter = 0;           
            isDisplayInfoAtSide = true;

            // A negative alpha goal of -0.6 leaves this screen the most transparent overlay of the
            // menus set here.
            ScreenPass.alphaAddGoal = -0.6f;

        }


        /// <summary>
        /// Options hub with four entries leading to the controller, video, audio and game
        /// sub-menus. The explanatory lines use the same heading/description layout as the pause
        /// menu.
        /// </summary>
        public static void SetupSetupMenu()
        {
            StandardSetupMenu(4, MenuType.Setup);

            title = "Options";
            menuTitle.SetText("Options");

            int i = 0;
            GameMenu.explText[i].SetText("Controller");
            GameMenu.explTextSize[i] = 0.04f; GameMenu.explTextYAddArg[i] = 1;
            ++i;
            GameMenu.explText[i].SetText("to configure joystick, mouse or keyboard");
            GameMenu.explTextSize[i] = 0.02f; GameMenu.explTextYAddArg[i] = 1.5f;
            ++i;
            GameMenu.explText[i].SetText("Audio");
            GameMenu.explTextSize[i] = 0.04f; GameMenu.explTextYAddArg[i] = 1;
            ++i;
            GameMenu.explText[i].SetText("to turn music on or off");
            GameMenu.explTextSize[i] = 0.02f; GameMenu.explTextYAddArg[i] = 1.5f;
            ++i;
            GameMenu.explText[i].SetText("Video");
            GameMenu.explTextSize[i] = 0.04f; GameMenu.explTextYAddArg[i] = 1;
            ++i;
            GameMenu.explText[i].SetText("to change screen resolution or");
            // The Video description runs over two lines; only the second uses a 1.5 add, so the
            // two lines stay close together and the gap comes before the next heading.
            GameMenu.explTextSize[i] = 0.02f; GameMenu.explTextYAddArg[i] = 1;
            ++i;
            GameMenu.explText[i].SetText("switch between fullscreen and windowed mode");
            GameMenu.explTextSize[i] = 0.02f; GameMenu.explTextYAddArg[i] = 1.5f;
            ++i;
            GameMenu.explText[i].SetText("Game");
            GameMenu.explTextSize[i] = 0.04f; GameMenu.explTextYAddArg[i] = 1;
            ++i;
            GameMenu.explText[i].SetText("to change aspects of the game");
            GameMenu.explTextSize[i] = 0.02f; GameMenu.explTextYAddArg[i] = 1.5f;
            ++i;
            explTextNum = i;

            // The order of entries here differs from the order of the explanatory text, which
            // lists Audio before Video.
            GameMenu.entriesInd[0] = 27; //From controller menu
            GameMenu.entriesInd[1] = 36; //From Video
            GameMenu.entriesInd[2] = 35; //From Audio
            GameMenu.entriesInd[3] = 43; //From game            

            AdjustSize();
        }
        /// <summary>
        /// Confirmation screen with two entries, shown when video changes need saving and a
        /// restart. The blank line at index 4 is counted in explTextNum and acts as a spacer before
        /// the question.
        /// </summary>
        public static void SetupMadeChanges()
        {
            StandardSetupMenu(2, MenuType.MadeChanges);

            menuTitle.SetText("Save and exit");

            int i = 0;

            GameMenu.explText[i].SetText("Save and exit?");
            GameMenu.explTextSize[i] = 0.04f; GameMenu.explTextYAddArg[i] = 1.5f;
            ++i;
            GameMenu.explText[i].SetText("Changes to resolution need to be saved");
            GameMenu.explTextSize[i] = 0.02f; GameMenu.explTextYAddArg[i] = 1.2f;
            ++i;
            GameMenu.explText[i].SetText("and the game needs to be restarted for");
            GameMenu.explTextSize[i] = 0.02f; GameMenu.explTextYAddArg[i] = 1.2f;
            ++i;
            GameMenu.explText[i].SetText("changes to take effect.");
            GameMenu.explTextSize[i] = 0.02f; GameMenu.explTextYAddArg[i] = 1.2f;
            ++i;
            GameMenu.explText[i].SetText("");
            GameMenu.explTextSize[i] = 0.02f; GameMenu.explTextYAddArg[i] = 1.2f;
            ++i;
            GameMenu.explText[i].SetText("Do you want to quit the game?");
            GameMenu.explTextSize[i] = 0.02f; GameMenu.explTextYAddArg[i] = 1.2f;
            ++i;
            explTextNum = i;

            GameMenu.entriesInd[0] = 41; //From yes in video menu
            GameMenu.entriesInd[1] = 42; //From no in video menu
        }

        /// <summary>
        /// Video settings with seven entries. The fullscreen resolution and refresh rate are first
        /// passed by ref to DisplayModeManager.CheckFullScreenResolution, which may adjust the
        /// wanted values before any button shows them.
        /// </summary>
        public static void SetupVideoMenu()
        {
            StandardSetupMenu(7, MenuType.VideoSetup);

            GameMenu.menuTitle.SetText("Video");

            DisplayModeManager.CheckFullScreenResolution(ref GameSetup.fullScreenXWanted, ref GameSetup.fullScreenYWanted, ref GameSetup.fullScreenRefreshRateWanted);

            //Buttons  
            GameMenu.entriesInd[0] = 38; //From fullScreenButton            
            // addedTexIndex is 11 when the option is on and 12 when it is off; the other checkbox
            // entries in these menus follow the same pair.
            if (GameSetup.isWantFullscreen) addedTexIndex[0] = 11; else addedTexIndex[0] = 12;

            GameMenu.entriesInd[1] = 39; //From fullScreenResolution
            // Both halves of this condition require isWantFullscreen and together cover both
            // values of isWindowed, so the whole expression equals isWantFullscreen. Resolution
            // and refresh rate are therefore selectable only when fullscreen is wanted.
            if (((GameSetup.isWantFullscreen) & (GameSetup.isWindowed)) | ((!GameSetup.isWindowed) & (GameSetup.isWantFullscreen)))
            {
                isBlocked[1] = false;
            }
            else
            {
                isBlocked[1] = true;
            }

            GameMenu.entriesInd[2] = 40; //From fullScreenRefreshRate 
            if (((GameSetup.isWantFullscreen) & (GameSetup.isWindowed)) | ((!GameSetup.isWindowed) & (GameSetup.isWantFullscreen)))
            {
                isBlocked[2] = false;
            }
            else
            {
                isBlocked[2] = true;
            }

            //Adapter number to use
            GameMenu.entriesInd[3] = 62; //From Adapter number
            // The adapter button shows "default" when the default adapter is chosen or when there
            // is at most one adapter. Otherwise it shows the name of the adapter at
            // adapterNumToUse, so that index must be inside adapterNames.
            if ((GameSetup.isUseDefaultAdapter) || (DisplayModeManager.numAdapters <= 1))
                buttons[entriesInd[3]].textObject.SetText("Adapter: default");
            else
            {
                buttons[entriesInd[3]].textObject.SetText(DisplayModeManager.adapterNames[GameSetup.adapterNumToUse]);
            }
            if (DisplayModeManager.numAdapters > 1)
                isBlocked[3] = false;
            else isBlocked[3] = true;
            // This check comes after the adapter-count check and sets the final value of
            // isBlocked[3], so the adapter entry ends up following the fullscreen wish in the same
            // way as entries 1 and 2.
            if (((GameSetup.isWantFullscreen) & (GameSetup.isWindowed)) | ((!GameSetup.isWindowed) & (GameSetup.isWantFullscreen)))
            {
                isBlocked[3] = false;
            }
            else
            {
                isBlocked[3] = true;
            }

            GameMenu.entriesInd[4] = 47; //From quality
            GameMenu.buttons[entriesInd[4]].textObject.SetText("Quality: " + GameSetup.computerPerformance.ToString());

            GameMenu.entriesInd[5] = 34; //From applyVideoChanges
            GameMenu.entriesInd[6] = 19; //From backFromVideo

            // Entry 6 is enabled only when a change is pending: windowed but fullscreen wanted,
            // fullscreen but windowed wanted, fullscreen whose wanted mode is not the active one,
            // or a chosen adapter that differs from the one in use. With no difference it stays
            // blocked.
            if (((GameSetup.isWindowed) & (GameSetup.isWantFullscreen)) |
                ((!GameSetup.isWindowed) & (!GameSetup.isWantFullscreen)) |
                ((!GameSetup.isWindowed) & !DisplayModeManager.IsCurrentActive()) |
                ((GameSetup.adapterNumToUse != GameSetup.adapterNumUsed)))
            {
                isBlocked[6] = false;
            }
            else
            {
                isBlocked[6] = true;
            }

            AdjustSize();

            //Suggest in menu 
            isDisplayInfoAtSide = true;
            isDisplayInfoAllTheTime = true;

        }


        /// <summary>
        /// Audio menu with three entries. Entry 0 carries the music on/off mark from isMusic, and
        /// the two volume buttons show their current values in the text, for example "Music: 5".
        /// </summary>
        public static void SetupAudioMenu()
        {
            StandardSetupMenu(3, MenuType.AudioSetup);

            GameMenu.menuTitle.SetText("Audio");

            GameMenu.explText[0].SetText("Setup sound volume");
            explTextNum = 1;

            //Buttons  
            GameMenu.entriesInd[0] = 37; //From Back

            GameMenu.entriesInd[1] = 51; //From Music            
            GameMenu.buttons[entriesInd[1]].textObject.SetText("Music: " + GameSetup.volumeMusic.ToString());
            GameMenu.entriesInd[2] = 52; //From SFX
            GameMenu.buttons[entriesInd[2]].textObject.SetText("SFX: " + GameSetup.volumeSFX.ToString());

            if (GameSetup.isMusic) addedTexIndex[0] = 11; else addedTexIndex[0] = 12;

        }

        /// <summary>
        /// Game options with two checkbox entries: help texts and realistic spin. Their marks come
        /// from isShowHelpTexts and isUseRealisticPhysics.
        /// </summary>
        public static void SetupGameMenu()
        {
            StandardSetupMenu(2, MenuType.GameSetup);

            GameMenu.menuTitle.SetText("Game");

            // Five explanatory lines are written directly by index instead of with a running
            // counter, so explTextNum is set to 5 by hand.
            GameMenu.explText[0].SetText("help");
            GameMenu.explTextSize[0] = 0.04f; GameMenu.explTextYAddArg[0] = 1;

            GameMenu.explText[1].SetText("display information during level play on or off");
            GameMenu.explTextSize[1] = 0.02f; GameMenu.explTextYAddArg[1] = 1.5f;

            GameMenu.explText[2].SetText("realistic spin");
            GameMenu.explTextSize[2] = 0.04f; GameMenu.explTextYAddArg[2] = 1;
            GameMenu.explText[3].SetText("toggles full physics model for angular velocity");
            GameMenu.explTextSize[3] = 0.02f; GameMenu.explTextYAddArg[3] = 1.2f;
            GameMenu.explText[4].SetText("- off is strongly recommended");
            GameMenu.explTextSize[4] = 0.02f; GameMenu.explTextYAddArg[4] = 1.5f;

            explTextNum = 5;

            //Buttons    
            GameMenu.entriesInd[0] = 44; //From showHelpText
            if (GameSetup.isShowHelpTexts) addedTexIndex[0] = 11; else addedTexIndex[0] = 12;

            GameMenu.entriesInd[1] = 55; //From realisticSpin
            if (GameSetup.isUseRealisticPhysics) addedTexIndex[1] = 11; else addedTexIndex[1] = 12;

        }
        /// <summary>
        /// Controller setup with 40 entries: 32 action bindings, then four checkboxes, mouse
        /// calibration and three sensitivity buttons. Buttons are not centred, unlike the default
        /// set by StandardSetupMenu.
        /// </summary>
        public static void SetupControllerMenu(MouseKeyboardHandler mouse, JoystickHandler joystick)
        {
            StandardSetupMenu(40/*32 action buttons + useKeyboard + useMouse + useJoystick + forceFeedback + calibrateMouse + mouseSensitivity + keyboardSensitivity + joySensitivity*/, MenuType.ControllerSetup);
            title = "controller setup";
            menuTitle.SetText("Controls");

            string display;
            // These are the action buttons

            for (int i = 0; i < 32; i++)
            {
                // Action binding i uses the button just after the ones loaded from
                // buttonFilenames, so bindings 0..31 map to buttons buttonFilenames.Length to
                // buttonFilenames.Length+31.
                GameMenu.entriesInd[i] = buttonFilenames.Length + i; //From first element                    
                display = DisplayControllerString(i, mouse, joystick);

                // Bindings are grouped by device: 0..11 keyboard, 12..21 mouse, 22..31 joystick. A
                // group is greyed out when its device is turned off. For example, with the mouse
                // disabled, entry 15 is blocked.
                if (!GameSetup.isUseKeyboard & ((i >= 0) & (i <= 11))) isBlocked[i] = true;
                if (!GameSetup.isUseMouse & ((i >= 12) & (i <= 21))) isBlocked[i] = true;
                if (!GameSetup.isUseJoystick & ((i >= 22) & (i <= 31))) isBlocked[i] = true;

                GameMenu.buttons[entriesInd[i]].textObject.SetText(display);
            }

            // The remaining entries fill positions 32..39. at ends at 40, which equals the count
            // passed to StandardSetupMenu, so every entry is assigned.
            int at = 32; //Index for new entries

            //Checkboxes
            GameMenu.entriesInd[at] = 29; //From useKeyboard
            if (GameSetup.isUseKeyboard) addedTexIndex[at] = 11; else addedTexIndex[at] = 12;
            ++at;
            GameMenu.entriesInd[at] = 30; //From useMouse
            if (GameSetup.isUseMouse) addedTexIndex[at] = 11; else addedTexIndex[at] = 12;
            ++at;
            GameMenu.entriesInd[at] = 31; //From useJoystick
            if (GameSetup.isUseJoystick) addedTexIndex[at] = 11; else addedTexIndex[at] = 12; 
            ++at;
            GameMenu.entriesInd[at] = 32; //From force feedback
            // Force feedback is blocked when the joystick does not support it, and is shown as on
            // only when it is both wanted and supported.
            if (!joystick.isFFSupported) isBlocked[at] = true;
            if (GameSetup.isUseForceFeedback && joystick.isFFSupported) addedTexIndex[at] = 11; else addedTexIndex[at] = 12;

            ++at;
            GameMenu.entriesInd[at] = 48; //From calibrateMouse
            ++at;
            GameMenu.entriesInd[at] = 46; //From mouseSensiticity
            GameMenu.buttons[entriesInd[at]].textObject.SetText("Mouse sens:" + GameSetup.mouseSensitivityLevel.ToString());
            ++at;
            GameMenu.entriesInd[at] = 50; //From keyboardSensitivity
            GameMenu.buttons[entriesInd[at]].textObject.SetText("Keyboard sens:" + GameSetup.keyboardSensitivityLevel.ToString());
            ++at;
            GameMenu.entriesInd[at] = 53; //From joystickSensitivity
            GameMenu.buttons[entriesInd[at]].textObject.SetText("Joystick sens:" + GameSetup.joystickSensitivityLevel.ToString());
            ++at;

            GameMenu.isCentreButtons = false;
        }

        /// <summary>
        /// Help index with one entry per help page; each page title becomes a button from the
        /// shared pool at a reduced text size of 0.75.
        /// </summary>
        public static void SetupHelpMenu() {
            // The menu to return to is recorded only when entering Help from a different menu, so
            // setting Help up again while already in it keeps the original return target.
            if (GameMenu.currentMenu != MenuType.Help) GameMenu.menuWhenEnteringHelp = GameMenu.currentMenu;
            GameMenu.StandardSetupMenu(GameMenu.helpMenuData.pages.Length, MenuType.Help);
            
            GameMenu.title = "help";
            GameMenu.menuTitle.SetText("Help");
            
            int i = 0;
            GameMenu.explText[i].SetText("Rolling Coaster");
            GameMenu.explTextSize[i] = 0.0327f; GameMenu.explTextYAddArg[i] = 1;
            ++i;
            GameMenu.explText[i].SetText("Encyclopedia");
            GameMenu.explTextSize[i] = 0.04f; GameMenu.explTextYAddArg[i] = 2.5f;
            ++i;
            GameMenu.explText[i].SetText("Click on a subject to view help");
            GameMenu.explTextSize[i] = 0.02f; GameMenu.explTextYAddArg[i] = 1;
            ++i;
            explTextNum = i;

            // Buttons
            for (int e = 0; e < GameMenu.helpMenuData.pages.Length; e++) {
                // Pages beyond maxNumberOfRaceEvents get no button because the pool of shared
                // buttons holds only that many.
                if (e >= GameMenu.maxNumberOfRaceEvents) break; // Limitation for number of buttons

                int b = indexNumOfRaceEventButtons + e;
                entriesInd[e] = b;
                buttons[b].textObject.SetText(GameMenu.helpMenuData.pages[e].title);
                buttons[b].textSizeAdjustment = 0.75f;

            }

            GameMenu.isImageAtSideAtVeryTop = true;
            isDisplayInfoAllTheTime = true;

            GameMenu.isDisplayInfoAtSide = false;

        }

        /// <summary>
        /// Main menu with four entries. The volcano smoke is forced not to erupt while the player
        /// has never played (numTimesPlayedTotal == 0). The training-menu flag is cleared on every
        /// visit.
        /// </summary>
        public static void SetupMainMenu(PlayerData player, Track[] levels)
        {
            if (player.numTimesPlayedTotal == 0) VolcanoSmoke.isForceNoEruptionBlow = true;
            else VolcanoSmoke.isForceNoEruptionBlow = false;
            isInTrainingMenu = false;
            StandardSetupMenu(4, MenuType.Main);
            title = "Main menu";
            menuTitle.SetText("Main");

            GameMenu.explText[0].SetText("Rolling");
            GameMenu.explTextSize[0] = 0.16f; GameMenu.explTextYAddArg[0] = 1;
            GameMenu.explText[1].SetText("Coaster");
            GameMenu.explTextSize[1] = 0.16f; GameMenu.explTextYAddArg[1] = 1;
            GameMenu.explText[2].SetText("- a game of racing");
            GameMenu.explTextSize[2] = 0.04f; GameMenu.explTextYAddArg[2] = 1.9f;
            // The four branches cover every combination of isBeta and isFullVersion, so version is
            // always set to one of the four labels.
            string version = "";
            if ((GameSetup.isBeta) & (GameSetup.isFullVersion)) version = "Beta Full version"; 
            else if ((!GameSetup.isBeta) & (GameSetup.isFullVersion)) version = "Full version"; 
            else if ((GameSetup.isBeta) & (!GameSetup.isFullVersion)) version = "Beta demo version"; 
            else if ((!GameSetup.isBeta) & (!GameSetup.isFullVersion)) version = "Demo version";
            GameMenu.explText[3].SetText(version);
            // Only the vertical add is set for the version line, so its size stays at the 0.04
            // default written by StandardSetupMenu.
            GameMenu.explTextYAddArg[3] = 1.8f;
            GameMenu.explText[4].SetText("Written by Erik Lindqvar");
            GameMenu.explTextSize[4] = 0.02f; GameMenu.explTextYAddArg[4] = 1;
            GameMenu.explText[5].SetText("Music by Per Almgrund");
            GameMenu.explTextSize[5] = 0.02f; GameMenu.explTextYAddArg[5] = 1;

            explTextNum = 6;

            //Buttons
            GameMenu.entriesInd[0] = 3; //From Options
            GameMenu.entriesInd[1] = 1; //From Start
            GameMenu.entriesInd[2] = 49; //From Help
            GameMenu.entriesInd[3] = 2; //From Exit
            AdjustSize();

        }

        /// <summary>
        /// Two-entry screen about the full version, drawn over an opaque goal of 1.0 with the side
        /// panel shown.
        /// </summary>
        public static void SetupFullVersionAd()
        {
            StandardSetupMenu(2, MenuType.FullVersionAd);
            title = "Full Version";
            menuTitle.SetText("full version");
            explText[0].SetText("Please visit the website for further information on the full version availability");
            explTextNum = 1;
            //Buttons
            GameMenu.entriesInd[0] = 54; 
            GameMenu.entriesInd[1] = 7; 

            ScreenPass.alphaAddGoal = 1.0f;

            //Suggest in menu 
            isDisplayInfoAtSide = true;
        }

        /// <summary>
        /// Quit confirmation with three entries and no explanatory text. Opened from inside a race
        /// it uses the 1.0 alpha goal; from the main menus it uses 0.0 and raises the heart-beat
        /// volume goal to 30.
        /// </summary>
        public static void SetupEndMenu()
        {
            StandardSetupMenu(3, MenuType.End);

            title = "Quit game";
            menuTitle.SetText("Quit game");
            explTextNum = 0;

            GameMenu.entriesInd[0] = 2; //From yes
            GameMenu.entriesInd[1] = 7; //From no       
            GameMenu.entriesInd[2] = 54; //From full version info      
            if (GameMenu.isInGameMenu)
                ScreenPass.alphaAddGoal = 1.0f;
            else
            {
                ScreenPass.alphaAddGoal = 0.0f;
                heartBeatVolumeGoal = 30f;
            }

            //Suggest in menu 
            isDisplayInfoAtSide = true;
            isDisplayInfoAllTheTime = true;
        }
        /// <summary>
        /// Upgrade shop with four element entries followed by balance and update entries. The ball
        /// is first reset and then given the upgrades for the player's current levels, so prices
        /// and displayed properties match the stored levels.
        /// </summary>
        public static void SetupPurchases(PlayerData player, PlayerBall ball)
        {
            ball.SetInitialBallProperties();
            ball.updates.UpdateForElement(ball, player.updateLevel, player);
            int ind;

            StandardSetupMenu(6, MenuType.Purchase);

            menuTitle.SetText("Elemental upgrades");
            ind = 0;

            bool setGray;
            
            //FireText
            GameMenu.entriesInd[ind] = 4; //From Fire
            // updateLevel is indexed by entry position, so the element order Fire, Water, Earth,
            // Wind must match the order of the player's level array. A level of 4 or more marks
            // the entry as full-version only.
            if (player.updateLevel[ind] >= 4)
                isOnlyInFullVersion[ind] = true;
            else
                isOnlyInFullVersion[ind] = false;

                // An element is greyed out when it has reached maxUpdateLevelPlayer or when the
                // price of its next level is more than the player's essence. For example, with 100
                // essence and a next price of 150 it is blocked; at a price of exactly 100 it
                // stays open, since only a greater price blocks.
                setGray = false;
                if (player.updateLevel[ind] >= GameSetup.maxUpdateLevelPlayer)
                    setGray = true;
                if (ball.updates.PriceUpdate(RollinBall.ElementTypes.Fire, player.updateLevel[ind]) > player.essence)
                    setGray = true;
                isBlocked[ind] = setGray;
            ind++;

            //WaterText
            GameMenu.entriesInd[ind] = 5; //From Water                       
            if (player.updateLevel[ind] >= 4)
                isOnlyInFullVersion[ind] = true;
            else
                isOnlyInFullVersion[ind] = false;
                setGray = false;
                if (player.updateLevel[ind] >= GameSetup.maxUpdateLevelPlayer)
                    setGray = true;
                if (ball.updates.PriceUpdate(RollinBall.ElementTypes.Water, player.updateLevel[ind]) > player.essence)
                    setGray = true;
                isBlocked[ind] = setGray;
            ind++;

            //EarthText
            GameMenu.entriesInd[ind] = 6; //From Earth                       
            if (player.updateLevel[ind] >= 4)
                isOnlyInFullVersion[ind] = true;
            else
                isOnlyInFullVersion[ind] = false;
            setGray = false;
                if (player.updateLevel[ind] >= GameSetup.maxUpdateLevelPlayer)
                    setGray = true;
                if (ball.updates.PriceUpdate(RollinBall.ElementTypes.Earth, player.updateLevel[ind]) > player.essence)
                    setGray = true;
                isBlocked[ind] = setGray;
            ind++;

            //WindText
            GameMenu.entriesInd[ind] = 9; //From Wind                       
            if (player.updateLevel[ind] >= 4)
                isOnlyInFullVersion[ind] = true;
            else
                isOnlyInFullVersion[ind] = false;
                setGray = false;
                if (player.updateLevel[ind] >= GameSetup.maxUpdateLevelPlayer)
                    setGray = true;
                if (ball.updates.PriceUpdate(RollinBall.ElementTypes.Wind, player.updateLevel[ind]) > player.essence)
                    setGray = true;
                isBlocked[ind] = setGray;
            ind++;

            //BalanceText
            GameMenu.entriesInd[ind] = 68; //From Balance
            ind++;

            //UpdateButtonText
            GameMenu.entriesInd[ind] = 67; //From Update
            ind++;

            //Suggest in menu 
            ScreenPass.alphaAddGoal = 1.0f;
            isDisplayInfoAtSideLoadNewText = true;
            displayInfoAtSideCounter = 0;
            isDisplayInfoAtSide = true;
            heartBeatVolumeGoal = 20f;
            isButtonBack = false;

            // The balance weights are recalculated from the same levels used for the buttons,
            // after the menu arrays are set up.
            elementalBalance.ReCalcWeights(player.updateLevel);

        }


        /// <summary>
        /// Four-entry choice of elemental alignment before a race, with a small side image (0.2).
        /// </summary>
        public static void SetupAlignmentChoice(PlayerBall ball, PlayerData player)
        {
            StandardSetupMenu(4, MenuType.Alignment);

            title = "Alignment";
            menuTitle.SetText("Alignment");
            explText[0].SetText("Choose your elemental alignment for the race");
            explTextNum = 1;

            int i = 0;
            GameMenu.entriesInd[i] = 11;
            i++;
            GameMenu.entriesInd[i] = 12;
            i++;
            GameMenu.entriesInd[i] = 24;
            i++;
            GameMenu.entriesInd[i] = 25;
            i++;

            //Suggest in menu 
            ScreenPass.alphaAddGoal = 1.0f;
            isDisplayInfoAtSideLoadNewText = true;
            displayInfoAtSideCounter = 0;
            isDisplayInfoAtSide = true;
            imageAtSideSize = 0.2f;
            heartBeatVolumeGoal = 40f;

            // On a player's very first game there is no back button, so an alignment must be
            // chosen.
            if (player.numTimesPlayedTotal == 0)
                isButtonBack = false;

        }

        /// <summary>
        /// Four-entry choice of a super ability; the back button is turned off, so one of the four
        /// must be picked.
        /// </summary>
        public static void SetupSuperAbilitiesChoice(PlayerData player)
        {
            GameMenu.StandardSetupMenu(4, MenuType.SuperAbilityChoice);

            GameMenu.title = "Hej";
            GameMenu.menuTitle.SetText("Superability");
            int i = 0;

            GameMenu.entriesInd[i] = 20;
            i++;

            GameMenu.entriesInd[i] = 21;
            i++;

            GameMenu.entriesInd[i] = 22;
            i++;

            GameMenu.entriesInd[i] = 23;
            i++;

            // Suggest window (random) statement
            ScreenPass.alphaAddGoal = 1.0f;
            isDisplayInfoAtSide = true;
            // Entry index 0 here is the value the side panel uses to generate its text
            // automatically.
            displayInfoAtSideEntryInd = 0; // Auto generate
            heartBeatVolumeGoal = 30f;
            isButtonBack = false;
        }
        
        /// <summary>
        /// View of the four super abilities plus one more entry. An ability entry is blocked when
        /// player.isSpecialAbilityUnlocked at the same index is false, so that array must hold at
        /// least four elements in the same order as entries 0..3.
        /// </summary>
        public static void SetupSuperAbilitiesView(PlayerData player)
        {
            GameMenu.StandardSetupMenu(5, MenuType.SuperAbilityView);

            GameMenu.title = "Alignment";
            GameMenu.menuTitle.SetText("Available Super-Abilities");
            GameMenu.explText[0].SetText("Info on available super special abilities: click to view.");
            explTextNum = 1;

            int i = 0;
            GameMenu.entriesInd[i] = 20;
            if (!player.isSpecialAbilityUnlocked[i])
                isBlocked[i] = true;
            i++;

            GameMenu.entriesInd[i] = 21;
            if (!player.isSpecialAbilityUnlocked[i])
                isBlocked[i] = true;
            i++;

            GameMenu.entriesInd[i] = 22;
            if (!player.isSpecialAbilityUnlocked[i])
                isBlocked[i] = true;
            i++;

            GameMenu.entriesInd[i] = 23;
            if (!player.isSpecialAbilityUnlocked[i])
                isBlocked[i] = true;
            i++;


            GameMenu.entriesInd[i] = 7;
            i++;

            // Suggest in menu
            ScreenPass.alphaAddGoal = 1.0f;
            isDisplayInfoAtSide = false; // For now
            displayInfoAtSideEntryInd = 0; // Auto generate
            // Only the four ability buttons are enlarged and centred; the fifth entry keeps its
            // normal layout. These properties are set on the shared button objects, so they stay
            // on those buttons after this menu closes.
            for (int c = 0; c < 4; c++)
            {
                GameMenu.buttons[entriesInd[c]].SizeY = ButtonImg.largeSize;
                GameMenu.buttons[entriesInd[c]].textSizeAdjustment = 1.0f;
                GameMenu.buttons[entriesInd[c]].textAlignX = ButtonImg.TextAlignX.center;
                GameMenu.buttons[entriesInd[c]].textAlignY = ButtonImg.TextAlignY.center;
            }
            heartBeatVolumeGoal = 20f;
        }

        /// <summary>
        /// Race selection for the current course with one entry per event. Each entry is blocked
        /// until the player has enough stars, and is marked by progress: 1 untried, 2 tried, 3
        /// completed, 4 all stars taken.
        /// </summary>
        public static void SetupEventSelectMenu(RaceArea currentCourse, RaceArea[] courses, PlayerData player, Microsoft.DirectX.Direct3D.Device device)
        {

            // Update the current players unlocked courses and events
            player = new PlayerData(GameSetup.appDatapath + "/" + GameSetup.playerPath + "/" + player.name + ".plr");
            player.CheckForUnlocked(courses, out newlyUnlockedCourses, out newlyUnlockedEvents);

            // When events were newly unlocked, the unlock state is reset so the menu can show the
            // unlock as not yet finished, starting its counter from 0.
            if (newlyUnlockedEvents.Length > 0)
            {
                GameMenu.isAllInMenuUnlocked = false;
                unlockedCounter = 0f;
            }

            // A saved scroll position above 0 is restored before StandardSetupMenu runs, and
            // isNoResetScrollPosition makes that call keep it. The saved value is then set to -1
            // so it is used only once, and the flag is cleared right after the call so later menus
            // reset normally.
            if (lastScrollPositionInEventSelect > 0f)
            {
                currentScrollPosition = lastScrollPositionInEventSelect;
                wantedScrollPosition = lastScrollPositionInEventSelect;
                isNoResetScrollPosition = true;
                lastScrollPositionInEventSelect = -1f;
            }

            StandardSetupMenu(currentCourse.events.Length, MenuType.EventSelect);

            if (isNoResetScrollPosition)
                isNoResetScrollPosition = false;
            GameMenu.title = "Race event";
            GameMenu.menuTitle.SetText("Race");
            GameMenu.explText[0].SetText("Select a race. Races will be unlocked as you gain stars.");
            explTextNum = 1;

            // When the last played event has a known position in this list, the menu is asked to
            // move to it; -1 means no forced move.
            if (lastEventPlayedIndexNumInMenu >= 0)
            {
                forceMoveToInd = lastEventPlayedIndexNumInMenu;
            }
            else
            {
                forceMoveToInd = -1;
            }

            isEventIsAvailable = new bool[currentCourse.events.Length];
            for (int i = 0; i < currentCourse.events.Length; i++)
            {
                // Event buttons come from the shared pool, so the number of events must fit within
                // the pool starting at indexNumOfRaceEventButtons.
                int b = indexNumOfRaceEventButtons + i;
                entriesInd[i] = b;
                buttons[b].textObject.SetText(currentCourse.events[i].name);
                buttons[b].isAdjustWhenCurrent = false;

                // Lock everything that you don't have stars for
                isBlocked[i] = player.totalStars < currentCourse.events[i].starsNeeded;
                // Availability is recorded before the just-unlocked override below, so a newly
                // unlocked event counts as available while its entry is still shown blocked.
                isEventIsAvailable[i] = !isBlocked[i];

                if (currentCourse.events[i].isDemoAvailable)
                    isOnlyInFullVersion[i] = false;
                else
                    isOnlyInFullVersion[i] = true;

                if (currentCourse.events[i].IsJustUnlocked(newlyUnlockedEvents))
                {
                    isBlocked[i] = true;
                }


                // Later checks override earlier ones: tried replaces 1 with 2, completed replaces
                // it with 3, and full stars replaces it with 4.
                addedTexIndex[i] = 1;
                if (player.IsRaceEventTried(currentCourse.events[i]))
                {
                    addedTexIndex[i] = 2;
                }
                if (player.IsRaceEventCompleted(currentCourse.events[i]))
                {
                    addedTexIndex[i] = 3;
                }

                // Possible stars add, for each track, the first-place stars, the gold-pickup stars
                // when starsToPickGold is above 0 and the gold-time stars when timeToBeatGold is
                // above 0. For example, 2 for first place plus 1 for pickups plus 1 for time gives
                // 4 possible; earning 4 sets the mark to 4. An event with no track data has 0
                // possible and 0 earned, so it also gets mark 4.
                int starsAwarded = 0;
                int starsPossible = 0;
                foreach (TrackRaceData data in currentCourse.events[i].trackRaceData)
                {
                    starsPossible += data.starsForFirstPlace;
                    if (data.starsToPickGold > 0)
                        starsPossible += data.starsPickedGoldScore;
                    if (data.timeToBeatGold > 0)
                        starsPossible += data.scoreGoldTime;

                    starsAwarded += player.CheckForStarsAwardedPlacing(data.indexNum);
                    starsAwarded += player.CheckForStarsAwardedPickupBonus(data.indexNum);
                    starsAwarded += player.CheckForStarsAwardedTimeBonus(data.indexNum);
                }
                if (starsAwarded >= starsPossible)
                {
                    addedTexIndex[i] = 4;
                }




            }

            isImageAtSideAtVeryTop = true;

            

            isDisplayInfoAtSideLoadNewText = true;
            displayInfoAtSideCounter = 0;
            isDisplayInfoAtSide = true;
            // The side information panel is placed at 0.8 on the vertical axis for this menu.
            infoAtSideYpos = 0.8f;

            ScreenPass.alphaAddGoal = 0.6f;
            heartBeatVolumeGoal = 25f;
        }
    }
}
