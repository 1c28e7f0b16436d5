/*
 * Runs one frame of the game's menu system and returns whether the menu stays open: true keeps it,
 * false hands control back to the caller. A frame first advances the slide-in and slide-out
 * counters, and when a slide-out finishes it calls the Setup method for the menu queued in
 * bringUpMenu. It then integrates the scroll spring, reads keyboard, mouse and joystick input, and
 * refreshes the side information panel for the hovered entry. After that it runs player-file
 * deletion, name entry, control rebinding and unlock animations, emits spark particles, and
 * finally acts on the selected entry. Nearly all state lives in static fields of the partial
 * GameMenu class, so each branch reads and changes values that the Setup methods and the drawing
 * code share with it.
 */
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;
using System;
using System.Windows.Forms;
using System.Drawing;
using Microsoft.DirectX.DirectInput;

namespace RollinCoaster
{
    public static partial class GameMenu
    {

        /// <summary>
        /// Called once per frame while a menu is shown. The ref parameters (currentTrack, player,
        /// scoreObj, currentCourse, currentEvent, courseLevels) are replaced here when the player
        /// hovers or picks a course, event or profile, so the caller holds the new objects after
        /// the call. The return value is notQuitTheMenu: false tells the caller to leave the menu
        /// this frame, true keeps it running. Switching to another menu is done by setting
        /// bringDownMenuCounter to 1 and bringUpMenu to the target; the matching Setup call happens
        /// in a later frame, once the slide-out counter reaches zero.
        /// </summary>
        public static bool UpdateMenu(KeyboardState state, MouseKeyboardHandler mouse,
            JoystickHandler joystick, Camera camera, Counter counter, Control parent,
            BlankScreen blanker, Track[] levels, ref Track currentTrack,
            Microsoft.DirectX.AudioVideoPlayback.Audio ourAudio, PlayerBall ball, Microsoft.DirectX.Direct3D.Device device,
            ref PlayerData player, LavaMap lava, ref Score scoreObj,
            RaceArea[] courses, ref RaceArea currentCourse, ref RaceEvent currentEvent, 
            Random rand, ref Track[] courseLevels, SnowingParticles snowing,
            VolcanoSmoke smoke, Track menuTrack, WideScreenMask wide, VolcanoSmoke volcanoSmoke)
        {
            // Starts as true. The branches that end the menu clear it, and it is returned at the
            // very end unless the leaving-menu branch returns earlier.
            bool notQuitTheMenu = true;

            // Second name for the mouse handler; the scrolling and button reads below go through
            // mouseKey, while the rebinding and any-button checks use mouse.
            MouseKeyboardHandler mouseKey = mouse;

            #region mouvement and alight menu
            // Exit animation, started by the End menu's first entry. exitGameCounter climbs from 0
            // to 1 and also scales how fast the camera rises further down. In the in-game menu it
            // grows at the full counter.dt rate and reaches 1 after counter.dt adds up to 1; in
            // the front-end menu it grows at half rate and needs 2. These match the 1.0 and 2.0
            // blanking durations that the End menu starts together with it.
            if (isExitGameUnderway)
            {
                if (isInGameMenu)
                    exitGameCounter += counter.dt;
                else
                    exitGameCounter += counter.dt * 0.5f;

                // Once the counter reaches 1 it is pinned there, isExit is raised, the return
                // value becomes false and the in-game menu flag is cleared.
                if (exitGameCounter >= 1.0f)
                {
                    exitGameCounter = 1.0f;
                    isExit = true;
                    notQuitTheMenu = false;
                    isInGameMenu = false;
                }
            }

            // The element choice (Alignment) and upgrade (Purchase) menus share the four elemental
            // spark systems, which are aged and refilled every frame while either menu is shown.
            if (currentMenu == MenuType.Alignment || currentMenu == MenuType.Purchase)
            {
                // init the alignment menu
                if (currentMenu == MenuType.Alignment)
                {
                    // The race entry board is rebuilt on every frame while Alignment is open.
                    // textOpponents[0..2] hold the three column headers, and each following group
                    // of three slots holds the name, element and ranking of one row.
                    textEntryBoard.SetText("Race entry board");

                    // Picks the opponents for the selected event from the player's opponent list,
                    // using the event's opponent count and skill level.
                    Opponent[] oppenents = Opponent.SelectOpponents(currentEvent.GetRaceData().numOpponents, currentEvent.GetRaceData().raceSkillLevel, player.opponents);

                    textOpponents[0].SetText("name");
                    textOpponents[1].SetText("element");
                    textOpponents[2].SetText("ranking");

                    // The player's index inside player.opponents; the board shows it plus one as
                    // the ranking, and it is also stored on the ball as its slot in that array.
                    int playerInd = Opponent.PlayerIndex(player.opponents);
                    ball.indexInOpponentsArray = playerInd;

                    // oppInd walks through the selected opponents in order; isPlayerFound makes
                    // sure the player's own row is written once.
                    int oppInd = 0;
                    bool isPlayerFound = false;
                    // Builds oppenents.Length + 1 rows, merging the player into the opponents by
                    // ranking index. n steps by 3 because each row uses three text slots, and the
                    // +3 skips the headers. Example: playerInd 5 and opponents with arrayIndex 2
                    // and 7 give opponent 2 (rank 3), the player (rank 6), then opponent 7 (rank
                    // 8). Once every opponent is placed, rankingInd falls back to playerInd, so a
                    // player ranked below all of them lands in the last row. textOpponents
                    // therefore needs at least 3 * (oppenents.Length + 2) slots.
                    for (int n=0; n<((oppenents.Length+1)*3); n+=3)
                    {
                        int rankingInd = playerInd;
                        if (oppInd < oppenents.Length)
                            rankingInd = oppenents[oppInd].arrayIndex;

                        // The player's row goes before the first opponent whose ranking index is
                        // not lower than the player's. The element column reads Undecided because
                        // the element is chosen in this very menu.
                        if (playerInd <= rankingInd && !isPlayerFound)
                        {
                            isPlayerFound = true;
                            textOpponents[(n+3)].SetText(player.name);
                            textOpponents[(n+1)+3].SetText("Undecided");
                            textOpponents[(n+2)+3].SetText((playerInd + 1).ToString());
                        }
                        else
                        {
                            // Opponent rows consume oppenents in order; oppInd only advances here,
                            // so the player's row does not use up an opponent.
                            textOpponents[(n+3)].SetText(oppenents[oppInd].name);
                            textOpponents[(n+1)+3].SetText(oppenents[oppInd].element.ToString());
                            textOpponents[(n+2)+3].SetText((rankingInd + 1).ToString());
                            oppInd++;
                        }
                    }
                }

                // update the sparks
                sparksFire.CheckIsAlive(counter);
                // CheckIsAlive ages each system by the frame's counter values before
                // FillVertexBuffer copies the remaining sparks for drawing. New sparks for these
                // four systems are added in the Purchase branch further down.
                sparksFire.FillVertexBuffer();

                sparksWater.CheckIsAlive(counter);
                sparksWater.FillVertexBuffer();

                sparksEarth.CheckIsAlive(counter);
                sparksEarth.FillVertexBuffer();

                sparksWind.CheckIsAlive(counter);
                sparksWind.FillVertexBuffer();
            }

            // move menu DOWN towards 100% visibility
            if (bringUpMenuCounter < 1.0f && !isExitGameUnderway)
            {
                // Slide-in: bringUpMenuCounter grows by 3 per unit of counter.dtTrue, so a menu
                // becomes fully visible after about 0.33 units. It is clamped to 1 and does not
                // move while the exit animation runs.
                bringUpMenuCounter += counter.dtTrue * 3.0f;
                if (bringUpMenuCounter > 1.0f)
                    bringUpMenuCounter = 1.0f;
            }

            // move menu UP and away
            if (bringDownMenuCounter > 0.0f)
            {
                // Slide-out: the selection code sets bringDownMenuCounter to 1. It falls by 3 per
                // unit of counter.dtTrue and is clamped at 0, so the block below runs on exactly
                // one frame, the one where it lands on zero; after that the outer test is false
                // again.
                bringDownMenuCounter -= counter.dtTrue * 3.0f;
                if (bringDownMenuCounter < 0.0f)
                    bringDownMenuCounter = 0.0f;

                if (bringDownMenuCounter == 0.0f)
                {
                    // isOkToProceed stays true unless a cutscene takes over. When it is false,
                    // bringUpMenuCounter is left as it is, so the new menu does not slide back in.
                    bool isOkToProceed = true;
                    // During the exit animation the slide-out only hides the menu; no new menu is
                    // built.
                    if (!isExitGameUnderway)
                    {
                        // Remembers the menu being left; the full-version advert's return entry
                        // brings it back by setting bringUpMenu to lastMenu.
                        lastMenu = currentMenu;

                        // Calls the Setup method for the queued menu; any value not listed falls
                        // back to the main menu.
                        switch (bringUpMenu)
                        {
                            case MenuType.AfterLevelInGame:
                                SetupAfterLevelInGameMenu();
                                break;
                            case MenuType.AudioSetup:
                                SetupAudioMenu();
                                break;
                            case MenuType.ControllerSetup:
                                SetupControllerMenu(mouse, joystick);
                                break;
                            case MenuType.CourseSelect:
                                // While the intro is running, reaching course select ends the
                                // intro instead: the screen is unblanked over 3.0, the cutscene
                                // for this intro type is recorded as seen, and the course menu is
                                // not built.
                                if (Intro.isIntroMode)
                                {
                                    isOkToProceed = false;
                                    blanker.StartUnblanking(counter, 3.0f);
                                    player.isHasShowCutScene[(int)Intro.introType] = true;
                                }
                                else
                                {
                                    RaceArea[] newAreas;
                                    RaceEvent[] newEvents;
                                    // Fills newAreas and newEvents with the content that the
                                    // player's progress now unlocks among courses.
                                    player.CheckForUnlocked(courses, out newAreas, out newEvents);

                                    if (newAreas.Length > 0)
                                    {
                                        // For each newly unlocked area whose cutscene flag is
                                        // still false (slots 8, 9 and 10 for areaNames[1], [2] and
                                        // [3]), the flag is set and the profile saved before the
                                        // cutscene starts, so each plays once per profile.
                                        // Starting a cutscene stops the area menu from being built
                                        // this frame. The Purchase menu's exit entry sets the same
                                        // flags before it queues course select, so a cutscene
                                        // started there is not started a second time here.
                                        for (int n = 0; n < newAreas.Length; n++)
                                        {
                                            if (newAreas[n].name == GameSetup.areaNames[1] && !player.isHasShowCutScene[8])
                                            {
                                                isOkToProceed = false;
                                                blanker.StartUnblanking(counter, 3.0f);
                                                player.isHasShowCutScene[8] = true;
                                                player.SaveToFile();
                                                Intro.InitCutScenePart2(counter, camera, menuTrack, wide, volcanoSmoke, snowing);
                                            }
                                            else if (newAreas[n].name == GameSetup.areaNames[2] && !player.isHasShowCutScene[9])
                                            {
                                                isOkToProceed = false;
                                                blanker.StartUnblanking(counter, 3.0f);
                                                player.isHasShowCutScene[9] = true;
                                                player.SaveToFile();
                                                Intro.InitCutScenePart3(counter, camera, menuTrack, wide, volcanoSmoke, snowing);
                                            }
                                            else if (newAreas[n].name == GameSetup.areaNames[3] && !player.isHasShowCutScene[10])
                                            {
                                                isOkToProceed = false;
                                                blanker.StartUnblanking(counter, 3.0f);
                                                player.isHasShowCutScene[10] = true;
                                                player.SaveToFile();
                                                Intro.InitCutScenePart4(counter, camera, menuTrack, wide, volcanoSmoke, snowing);
                                            }
                                        }
                                    }

                                    // Built only when no cutscene started; currentCourse is passed
                                    // by ref, so the setup may replace the caller's current
                                    // course.
                                    if (isOkToProceed)
                                        SetupAreaSelectMenu(courses, player, device, ref currentCourse);
                                }

                                break;
                            case MenuType.EventSelect:
                                SetupEventSelectMenu(currentCourse, courses, player, device);
                                break;
                            case MenuType.GameSetup:
                                SetupGameMenu();
                                break;
                            case MenuType.InGame:
                                SetupInGameMenu();
                                break;
                            case MenuType.Alignment:
                                // A brand-new profile (no stars and cutscene slot 2 unseen) gets
                                // the first intro cutscene instead of the element choice. The Main
                                // menu's play entry starts a 0.3 blank for a profile that has
                                // never played, and the 3.0 unblank here fades back in from it.
                                if (player.totalStars == 0 && !player.isHasShowCutScene[2])
                                {
                                    // blank for cutscene 1 to come into play
                                    Intro.InitCutScene1Intro(counter, camera, menuTrack, wide, volcanoSmoke, currentCourse);
                                    blanker.StartUnblanking(counter, 3.0f);
                                    player.isHasShowCutScene[2] = true;
                                    isOkToProceed = false;
                                }
                                else
                                {
                                    // Normal path: builds the four element entries and their state
                                    // for this ball and profile.
                                    SetupAlignmentChoice(ball, player);
                                }
                                break;
                            case MenuType.Purchase:
                                // Entering the upgrade menu snapshots the current upgrade levels
                                // with StoreUpdates; the Purchase menu's entry 4 brings them back
                                // with RestoreUpdates. Coming back from the full-version advert
                                // skips the snapshot, so the one taken on the earlier entry is
                                // kept.
                                if (currentMenu != MenuType.FullVersionAd)
                                    player.StoreUpdates();
                                // The balance pendulum starts from the player's current upgrade
                                // levels; UpdatePendulum advances it every frame while Purchase is
                                // shown.
                                elementalBalance.InitMovement(player.updateLevel);
                                SetupPurchases(player, ball);
                                break;
                            case MenuType.MadeChanges:
                                SetupMadeChanges();
                                break;
                            case MenuType.Main:
                                SetupMainMenu(player, levels);
                                break;
                            case MenuType.PlayerSelect:
                                SetupPlayerSelectMenu();
                                break;
                            case MenuType.Setup:
                                SetupSetupMenu();
                                break;
                            case MenuType.VideoSetup:
                                SetupVideoMenu();
                                break;
                            case MenuType.End:
                                SetupEndMenu();
                                break;
                            case MenuType.FullVersionAd:
                                SetupFullVersionAd();
                                break;
                            case MenuType.SuperAbilityChoice:
                                SetupSuperAbilitiesChoice(player);
                                break;
                            case MenuType.SuperAbilityView:
                                SetupSuperAbilitiesView(player);
                                break;
                            case MenuType.SelectMenuAfterPurchases:
                                // The after-purchase choice is handed the camera, tracks and
                                // effect objects that the cutscene starters elsewhere in this
                                // method also take.
                                SelectMenuAfterPurchases(player, courses, counter, camera,
                                menuTrack, wide, volcanoSmoke, snowing);
                                break;
                            case MenuType.Help:
                                SetupHelpMenu();
                                break;
                            default:
                                SetupMainMenu(player, levels);
                                break;
                        }

                    }

                    // Resetting bringUpMenuCounter to 0 starts the slide-in of the menu just
                    // built.
                    if (isOkToProceed)
                        bringUpMenuCounter = 0.0f;
                }
            }
            #endregion

            #region actual work in the menu

            // mouse scrolling
            if (mouseKey.dz != 0 && isAllowUserScrolling)
            {
                // Step for mouse scrolling: 0.1, multiplied by 1.2 for lists over 20 entries and
                // again over 30, so 0.12 for 21 to 30 entries and 0.144 above 30. A negative value
                // raises wantedScrollPosition (further down the list) and a positive one lowers
                // it; either way the speed is kicked to ±0.6, the same limit the spring below
                // clamps to.
                float at = 0.1f;
                if (entriesInd.Length > 20)
                    at *= 1.2f;
                if (entriesInd.Length > 30)
                    at *= 1.2f;
                if (mouseKey.dz < 0)
                {
                    wantedScrollPosition += at;
                    scrollSpeed = 0.6f;
                }
                if (mouseKey.dz > 0)
                {
                    wantedScrollPosition -= at;
                    scrollSpeed = -0.6f;
                    // Scrolling up snaps to the top once the target is within 0.1 of it, so the
                    // list does not stop just short of the first entry.
                    if (wantedScrollPosition < 0.1f)
                        wantedScrollPosition = 0.0f;
                }
                // The scroll input is cleared once applied, so one step moves the list once.
                mouseKey.dz = 0;
            }

            // scroll buttons if there are too many menu-entries
            if (isAllowScrolling)
            {
                // make sure wanted:cant be negative
                if (wantedScrollPosition < 0.0f)
                    wantedScrollPosition = 0.0f;

                // make sure wanted cant go too far down
                float totalButtonsHeight = 0.0f;
                // Upper bound for the target: the height of all entries with 10% spacing, minus
                // three quarters of the band between the upper and lower button borders. Example:
                // 30 entries of sizeY 0.05 give 1.65; with a band of 0.6 the bound is 1.65 − 0.45
                // = 1.2.
                for (int v = 0; v < entriesInd.Length; v++)
                {
                    totalButtonsHeight += buttons[entriesInd[v]].sizeY * 1.1f;
                }
                float diff = lowerButtonsBorder - upperButtonsBorder;
                totalButtonsHeight -= diff*0.75f;
                if (wantedScrollPosition > totalButtonsHeight)
                    wantedScrollPosition = totalButtonsHeight;

                // this is the dynamics of the scrolling. ONLY TOUCH THIS IF YOU WANT TO TWEAK HOW IT FEELS

                float stiffnessCoef = 6.0f;
                // Spring-damper constants: the spring pulls towards the target by 6 per unit of
                // distance, damping removes 3 per unit of speed, and camera.shakePosY adds a push,
                // so the button quake started on every selection also jolts the list.
                float dampingCoef = 3.0f;
                float cameraShakePosYCoef = 10.0f;

                // Force = 6·(wanted − current) − 3·speed − 10·shakePosY. Example with wanted 0.3,
                // current 0, speed 0, no shake and counter.dt 0.016: force 1.8, speed becomes
                // 0.0288, and the list then moves 0.0288 times counter.dtTrue this frame.
                float inFront = stiffnessCoef * (wantedScrollPosition - currentScrollPosition);
                float behind = -dampingCoef * scrollSpeed;
                float withShaking = -cameraShakePosYCoef * camera.shakePosY;

                float totalForces = inFront + behind + withShaking;
                // The speed is integrated with counter.dt but the position with counter.dtTrue;
                // the speed is clamped to ±0.6 and values under 0.0001 are zeroed so the list
                // comes to rest.
                scrollSpeed = scrollSpeed + totalForces * counter.dt;

                if (scrollSpeed > 0.6f)
                    scrollSpeed = 0.6f;
                if (scrollSpeed < -0.6f)
                    scrollSpeed = -0.6f;
                // prevent small oscillations
                if (System.Math.Abs(scrollSpeed) < 0.0001f)
                    scrollSpeed = 0.0f;

                // Only the target is clamped; currentScrollPosition follows it through the spring
                // and can briefly pass it.
                float movement = scrollSpeed * counter.dtTrue;
                currentScrollPosition += movement;
            }
            else
            {
                // Menus without scrolling keep all three values at zero, so a scrolled list never
                // carries its offset into the next menu.
                currentScrollPosition = 0.0f;
                wantedScrollPosition = 0.0f;
                scrollSpeed = 0.0f;
            }

            // The in-game and after-level menus skip this part; the background time of day and the
            // exit camera rise belong to the front-end menu only.
            if (isInGameMenu || isAfterLevelMenu)
            {
            }
            else
            {
                // move the menu-camera in hour-of-day terms
                menuTimeHourOfDay += counter.dt * 24.0f / 600.0f;

                // The time of day above advances 24/600 hours per unit of counter.dt, a full day
                // every 600 units. During exit the camera rises by 1000 times counter.dtTrue times
                // exitGameCounter, so it speeds up as the counter climbs to 1, and the view is
                // rebuilt from the new position.
                if (isExitGameUnderway)
                {
                    camera.pos.Y += 1000.0f * counter.dtTrue * exitGameCounter;
                    camera.BuildView();
                }
            }

            // Leaving for a race, restart or quit. The music volume, in hundredths of a decibel
            // where -10000 is silent, drops by 5000 per unit of counter.dt and stops at -10000;
            // from full volume (0) that takes 2 units.
            if (isLeavingMenu)
            {
                if (ourAudio != null)
                {
                    int r1 = ourAudio.Volume - (int)(5000.0f * counter.dt);
                    if (r1 < -10000) r1 = -10000;
                    ourAudio.Volume = r1;
                }

                // heartBeatVolume moves by 40·(1 − 2·timeBlanking) per unit of counter.dt: up
                // while timeBlanking is under 0.5, down above it, and always kept between 25 and
                // 30. The goal is set to the same value.
                heartBeatVolume += counter.dt * (1.0f - timeBlanking * 2.0f) * 40.0f;
                if (heartBeatVolume > 30.0f)
                    heartBeatVolume = 30.0f;
                if (heartBeatVolume < 25.0f)
                    heartBeatVolume = 25.0f;
                heartBeatVolumeGoal = heartBeatVolume;

                // While the blanker is still fading the method returns true right here, so nothing
                // below runs this frame. Once blanking ends the flag is cleared, the help texts
                // are turned back on and false is returned so the caller leaves the menu.
                if (blanker.isBlanking)
                {
                    return true;
                }
                else
                {
                    isLeavingMenu = false;
                    notQuitTheMenu = false;
                    counter.HelpTextsOn();
                    return notQuitTheMenu;
                }
            }

            // Arrow keys move one entry per press: isUpPressed and isDownPressed latch until the
            // key is released, so holding a key does not repeat.
            if (state != null)
            {
                if (state[Key.UpArrow])
                {
                    if (!isUpPressed)
                    {
                        isUpPressed = true;
                        UpMenu(parent, player);
                    }
                }
                else
                {
                    isUpPressed = false;
                }
                if (state[Key.DownArrow])
                {
                    if (!isDownPressed)
                    {
                        isDownPressed = true;
                        DownMenu(parent, player);
                    }
                }
                else
                {
                    isDownPressed = false;
                }
            }
            // The left stick counts as up below -50 and down above 50, with its own latches, so
            // the stick and the arrows each move the selection once per push.
            if (joystick.leftY < -50.0f)
            {
                if (!isUpStick)
                {
                    isUpStick = true;
                    UpMenu(parent, player);
                }
            }
            else
            {
                isUpStick = false;
            }
            if (joystick.leftY > 50.0f)
            {
                if (!isDownStick)
                {
                    isDownStick = true;
                    DownMenu(parent, player);
                }
            }
            else
            {
                isDownStick = false;
            }

            // Cleared every frame and set again by the hit test below; it gates mouse clicks,
            // pointer sparks and the player-file preview.
            isMouseOverEntry = false;

            // where is mouse relative to different menu-items
            int mX, mY;
            // Cursor position converted to the render area. In a window the left edge plus left
            // margin and the top edge plus title height are subtracted, where titleHeight is the
            // window height minus the client height minus the top margin. In fullscreen the area
            // offset areaX, areaY is subtracted.
            if (GameSetup.isWindowed)
            {
                int titleHeight = parent.Height - parent.ClientRectangle.Height - parent.Margin.Top;

                mX = Cursor.Position.X - parent.Left - parent.Margin.Left;
                mY = Cursor.Position.Y - parent.Top - titleHeight;
            }
            else
            {
                mX = Cursor.Position.X - areaX;
                mY = Cursor.Position.Y - areaY;
            }
            // Only entries in the visible column, firstButtonInColInd to lastButtonInColInd, are
            // hit-tested; the end is clamped to the last entry and the start to 0. The tests are
            // strict, so a cursor exactly on a rectangle edge is outside.
            int m = lastButtonInColInd;
            if (m >= entriesInd.Length)
                m = entriesInd.Length - 1;
            int setToInd = firstButtonInColInd;
            if (setToInd < 0)
                setToInd = 0;
            for (int n = setToInd; n <= m; n++)
            {
                if (mX > xpos[n] && mX < (xpos[n] + dx[n]) && mY > ypos[n] && mY < (ypos[n] + dy[n]))
                {
                    // Hovering changes currentEntry only when no key, mouse or joystick binding is
                    // being captured, no name is being typed, no unlock animation runs and no
                    // slide-out is in progress; otherwise the selection stays fixed. oldEntry
                    // takes the previous hover target only while no arrow key or stick direction
                    // is held, and the Alignment block compares it with currentEntry.
                    if (!isKeyboardSetupWasPressed && !isKeyboardSetupPressed && !isMouseSetupPressed &&
                        !isMouseSetupWasPressed && !isJoystickSetupPressed && !isJoystickSetupWasPressed &&
                        !isEnterNamePressed && !isEnterNameWasPressed && !isUnlocking && bringDownMenuCounter <= 0.0f)
                    {
                        if (!isUpStick && !isDownStick && !isUpPressed && !isDownPressed)
                            oldEntry = currentEntry;
                        currentEntry = n;
                    }
                    // Set even when the hover change above was blocked, so a click still counts as
                    // being over an entry.
                    isMouseOverEntry = true;
                }
            }
            // The back, scroll-up and scroll-down buttons are hit-tested the same way, but only
            // when the current menu shows them.
            if (isButtonBack &&
                mX > buttonBackXpos && mX < (buttonBackXpos + buttonBackDx) &&
                mY > buttonBackYpos && mY < (buttonBackYpos + buttonBackDy))
            {
                isButtonBackOver = true;
            }
            else
            {
                isButtonBackOver = false;
            }
            if (isButtonUp &&
                mX > buttonUpXpos && mX < (buttonUpXpos + buttonUpDx) &&
                mY > buttonUpYpos && mY < (buttonUpYpos + buttonUpDy))
            {
                isButtonUpOver = true;
            }
            else
            {
                isButtonUpOver = false;
            }
            if (isButtonDown &&
                mX > buttonDownXpos && mX < (buttonDownXpos + buttonDownDx) &&
                mY > buttonDownYpos && mY < (buttonDownYpos + buttonDownDy))
            {
                isButtonDownOver = true;
            }
            else
            {
                isButtonDownOver = false;
            }

            // In event select the hovered event becomes the current event, restarted at its first
            // race, and its track and starting lava fraction are applied. The entry equal to
            // events.Length is the back entry and leaves the current event as it was.
            if (currentMenu == MenuType.EventSelect)
            {
                if (currentEntry < currentCourse.events.Length)
                {
                    currentEvent = currentCourse.events[currentEntry];
                    currentEvent.currentRaceTrackNum = 0;
                    currentTrack = currentEvent.GetTrack();

                    lava.wantedLavaFraction = currentEvent.GetRaceData().lavaFractionStart;
                }
            }

            // Second pass for event select: the hovered event's track is taken only when it has
            // tracks, and the lava target is applied from currentEvent even while the back entry
            // is hovered.
            if (currentMenu == MenuType.EventSelect)
            {
                if (currentEntry < currentCourse.events.Length)
                {
                    if (currentCourse.events[currentEntry].tracks != null)
                        if (currentCourse.events[currentEntry].tracks.Length > 0)
                            currentTrack = currentCourse.events[currentEntry].GetTrack();
                }
                lava.wantedLavaFraction = currentEvent.GetRaceData().lavaFractionStart;
            }

            // Hovering a course makes it current; lava is enabled only for the areas named
            // areaNames[2] and areaNames[3]. On the back entry the last hovered course stays
            // current.
            if (currentMenu == MenuType.CourseSelect)
            {
                if (currentEntry < courses.Length)
                {
                    currentCourse = courses[currentEntry];
                }

                if (currentCourse.name == GameSetup.areaNames[2] || currentCourse.name == GameSetup.areaNames[3])
                    LavaMap.isUseLava = true;
                else
                    LavaMap.isUseLava = false;
            }

            // Hovering one of the four element entries equips the ball with that element at once:
            // entry 0 Fire, 1 Water, 2 Earth, 3 Wind, the same order the selection code uses. The
            // base properties are reset and the player's upgrades reapplied every frame, so the
            // ball always matches the hovered element.
            if (currentMenu == MenuType.Alignment)
            {
                if (currentEntry < 4)
                {
                    switch (currentEntry)
                    {
                        case 0: ball.element = RollinBall.ElementTypes.Fire; break;
                        case 1: ball.element = RollinBall.ElementTypes.Water; break;
                        case 2: ball.element = RollinBall.ElementTypes.Earth; break;
                        case 3: ball.element = RollinBall.ElementTypes.Wind; break;
                    }
                    ball.SetInitialBallProperties();
                    ball.updates.UpdateForElement(ball, player.updateLevel, player);

                    // isElementChanged is true only on a frame where the hover moved to a
                    // different element entry.
                    if (!(oldEntry == currentEntry) && currentEntry < 4)
                        isElementChanged = true;
                    else
                        isElementChanged = false;
                }
            }

            // The balance pendulum swings every frame, and sparks bubble up from its four weights.
            if (currentMenu == MenuType.Purchase)
            {
                elementalBalance.UpdatePendulum(counter);

                // add spark-system buble
                float chance = counter.dt * 50.0f;
                // Spark count for this frame: the whole part of counter.dt·50, plus one more with
                // probability equal to the fraction, averaging 50 per unit of counter.dt. Example:
                // counter.dt 0.05 gives 2.5, so 2 sparks and a third half the time; 0.016 gives
                // 0.8, so one spark 80% of the time.
                int ncn = (int)FMath.Floor(chance);
                if ((float)rand.NextDouble() <= (chance - (float)ncn))
                {
                    ncn++;
                }
                float maxFireSparkSpeed = 0.03f;

                for (int n = 0; n < ncn; n++)
                {
                    // Each spark gets a random speed up to 0.2 in a random direction within the
                    // screen plane.
                    float speed = (float)rand.NextDouble() * 0.2f;
                    float angle = (float)rand.NextDouble() * FMath.PI * 2.0f;
                    ColorValue col;
                    Vector3 aPos = new Vector3();
                    Vector3 aSpeed = new Vector3(speed * FMath.Sin(angle), speed * FMath.Cos(angle), 0.0f);

                    // A random weight 0 to 3 is picked. Its box centre, held as a screen fraction
                    // with y pointing down, is mapped to clip space with x·2 − 1 and (1 − y)·2 −
                    // 1. Example: a centre at (0.25, 0.25) becomes (−0.5, 0.5). Weight i feeds the
                    // spark system of the element in Fire, Water, Earth, Wind order.
                    switch (rand.Next(4))
                    {
                        case 0:
                            col = new ColorValue(145, 55, 15);
                            aPos.X = elementalBalance.weights[0].offsetX + elementalBalance.weights[0].sizeX * 0.5f;
                            aPos.Y = elementalBalance.weights[0].offsetY + elementalBalance.weights[0].sizeY * 0.5f;
                            aPos.X = aPos.X * 2.0f - 1.0f;
                            aPos.Y = (1.0f - aPos.Y) * 2.0f - 1.0f;
                            sparksFire.AddSpark(aPos, aSpeed, col, rand, counter);
                            break;
                        case 1:
                            col = new ColorValue(1, 1, 255);
                            aPos.X = elementalBalance.weights[1].offsetX + elementalBalance.weights[1].sizeX * 0.5f;
                            aPos.Y = elementalBalance.weights[1].offsetY + elementalBalance.weights[1].sizeY * 0.5f;
                            aPos.X = aPos.X * 2.0f - 1.0f;
                            aPos.Y = (1.0f - aPos.Y) * 2.0f - 1.0f;
                            sparksWater.AddSpark(aPos, aSpeed, col, rand, counter);
                            break;
                        case 2:
                            // Earth sparks get a random colour per spark: the first channel
                            // between 0.5 and 1, the second between 0.6 and 1, the third a tenth
                            // of the smaller of those two, alpha 0.8.
                            float red = (float)rand.NextDouble() * 0.4f + 0.6f;
                            float gre = (float)rand.NextDouble() * 0.5f + 0.5f;
                            col = new ColorValue(gre, red, System.Math.Min(red, gre) * 0.1f, 0.8f);
                            aPos.X = elementalBalance.weights[2].offsetX + elementalBalance.weights[2].sizeX * 0.5f;
                            aPos.Y = elementalBalance.weights[2].offsetY + elementalBalance.weights[2].sizeY * 0.5f;
                            aPos.X = aPos.X * 2.0f - 1.0f;
                            aPos.Y = (1.0f - aPos.Y) * 2.0f - 1.0f;
                            sparksEarth.AddSpark(aPos, aSpeed, col, rand, counter);
                            break;
                        case 3:
                            col = new ColorValue(0.09f, 0.15f, 0.21f, 0.3f);
                            aPos.X = elementalBalance.weights[3].offsetX + elementalBalance.weights[3].sizeX * 0.5f;
                            aPos.Y = elementalBalance.weights[3].offsetY + elementalBalance.weights[3].sizeY * 0.5f;
                            aPos.X = aPos.X * 2.0f - 1.0f;
                            aPos.Y = (1.0f - aPos.Y) * 2.0f - 1.0f;
                            sparksWind.AddSpark(aPos, aSpeed, col, rand, counter);
                            break;
                   }


                }
            }

            // Controller setup rewrites the fifteen column labels in txt[0..14] every frame, all
            // in white.
            if (currentMenu == MenuType.ControllerSetup)
            {
                int indE = 0;

                txt[indE].SetText("Keyboard");
                txt[indE].SetColor(Color.White); indE++;

                txt[indE].SetText("Mouse");
                txt[indE].SetColor(Color.White); indE++;

                txt[indE].SetText("Gamepad");
                txt[indE].SetColor(Color.White); indE++;

                txt[indE].SetText("Accelerate");
                txt[indE].SetColor(Color.White); indE++;

                txt[indE].SetText("Break");
                txt[indE].SetColor(Color.White); indE++;

                txt[indE].SetText("Turn right");
                txt[indE].SetColor(Color.White); indE++;

                txt[indE].SetText("Turn left");
                txt[indE].SetColor(Color.White); indE++;

                txt[indE].SetText("Speedboost");
                txt[indE].SetColor(Color.White); indE++;

                txt[indE].SetText("Time-lag");
                txt[indE].SetColor(Color.White); indE++;

                txt[indE].SetText("Gear up");
                txt[indE].SetColor(Color.White); indE++;

                txt[indE].SetText("Gear down");
                txt[indE].SetColor(Color.White); indE++;

                txt[indE].SetText("SuperBoost");
                txt[indE].SetColor(Color.White); indE++;

                txt[indE].SetText("SuperStick");
                txt[indE].SetColor(Color.White); indE++;

                txt[indE].SetText("SuperSpeed");
                txt[indE].SetColor(Color.White); indE++;

                txt[indE].SetText("SuperTraction");
                txt[indE].SetColor(Color.White); indE++;
            }


            // Side info panel. displayInfoAtSideCounter slides between 0 and 1 by 4 per unit of
            // counter.dtTrue, a quarter of a unit each way. When the hovered entry differs from
            // the one whose text is shown, the panel slides out; on reaching 0 it turns around and
            // flags new text to load. Menus with isDisplayInfoAllTheTime skip the slide-out and
            // reload their text every frame.
            if (isDisplayInfoAtSide)
            {
                if (isDisplayInfoAtSideBringUp)
                    displayInfoAtSideCounter += counter.dtTrue * 4.0f;
                else
                    displayInfoAtSideCounter -= counter.dtTrue * 4.0f;

                if (displayInfoAtSideCounter > 1.0f)
                    displayInfoAtSideCounter = 1.0f;

                if (displayInfoAtSideCounter <= 0.0f)
                {
                    displayInfoAtSideCounter = 0.0f;
                    isDisplayInfoAtSideBringUp = true;
                    isDisplayInfoAtSideLoadNewText = true;
                }

                if (!(displayInfoAtSideEntryInd == currentEntry) && !isDisplayInfoAllTheTime)
                {
                    isDisplayInfoAtSideBringUp = false;
                }

                // Loading text for the hovered entry: displayInfoAtSideEntryInd records it and the
                // counter restarts at 0 so the new text slides in. Each branch below fills txt
                // with rows, gives each row a size in txtSizeArg and a line spacing factor in
                // txtYposAddArg, and stores the row count in numTextStringsToDisplaySide.
                if (isDisplayInfoAtSideLoadNewText || isDisplayInfoAllTheTime)
                {
                    isDisplayInfoAtSideLoadNewText = false;
                    displayInfoAtSideEntryInd = currentEntry;
                    if (!isDisplayInfoAllTheTime)
                        displayInfoAtSideCounter = 0.0f;

                    // Video setup panel: a title, then either two labelled rows for the wanted
                    // fullscreen mode and adapter or a single windowed-mode row, then the quality
                    // level. That is 7 rows when fullscreen is wanted and 4 otherwise; it shows
                    // the wanted settings, which take effect only after the confirmation menu.
                    if (currentMenu == MenuType.VideoSetup)
                    {
                        int ind = 0;
                        float colSize = 0.5f;

                        txt[ind].SetText("Display properties");
                        txtSizeArg[ind] = 1.0f;
                        txtYposAddArg[ind] = 1.5f;
                        txt[ind].SetColor(Color.White);
                        ind++;

                        if (GameSetup.isWantFullscreen)
                        {
                            txt[ind].SetText("Fullscreen resolution:");
                            txtSizeArg[ind] = colSize;
                            txtYposAddArg[ind] = 1.2f;
                            txt[ind].SetColor(Color.White);
                            ind++;
                            txt[ind].SetText(DisplayModeManager.CurrentToString());
                            txtSizeArg[ind] = colSize;
                            txtYposAddArg[ind] = 1.9f;
                            txt[ind].SetColor(Color.White);
                            ind++;

                            txt[ind].SetText("Display adapter:");
                            txtSizeArg[ind] = colSize;
                            txtYposAddArg[ind] = 1.2f;
                            txt[ind].SetColor(Color.White);
                            ind++;
                            // adapterNames is indexed by GameSetup.adapterNumToUse, so that index
                            // must stay below the number of names.
                            txt[ind].SetText(DisplayModeManager.adapterNames[GameSetup.adapterNumToUse]);
                            txtSizeArg[ind] = colSize;
                            txtYposAddArg[ind] = 1.9f;
                            txt[ind].SetColor(Color.White);
                            ind++;
                        }
                        else
                        {
                            txt[ind].SetText("Windowed mode");
                            txtSizeArg[ind] = colSize;
                            txtYposAddArg[ind] = 1.9f;
                            txt[ind].SetColor(Color.White);
                            ind++;
                        }

                        txt[ind].SetText("Graphics quality:");
                        txtSizeArg[ind] = colSize;
                        txtYposAddArg[ind] = 1.2f;
                        txt[ind].SetColor(Color.White);
                        ind++;
                        txt[ind].SetText(GameSetup.computerPerformance.ToString());
                        txtSizeArg[ind] = colSize;
                        txtYposAddArg[ind] = 1.9f;
                        txt[ind].SetColor(Color.White);
                        ind++;

                        numTextStringsToDisplaySide = ind;
                        isDisplayInfoAtSideLoadNewText = false;
                    }
                    else if (currentMenu == MenuType.PlayerSelect)
                    {
                        // The profile preview reads the hovered player file from disk on each
                        // panel reload, and only when the mouse is on one of the profile entries.
                        if (nPlayerFiles > 0 && currentEntry < nPlayerFiles && currentEntry >= 0 && isMouseOverEntry)
                        {
                            bool isSameAsLastLoaded = false;
                            if (!isSameAsLastLoaded)
                            {
                                tmpPlayer = new PlayerData(
                                    GameSetup.appDatapath + "/" + GameSetup.playerPath + "/" +
                                    playerFileNames[currentEntry]);

                                int ind = 0;

                                // An unreadable file is shown in red and its entry is blocked, so
                                // selecting it plays the fail sound instead of loading; the delete
                                // countdown rows are still added so the file can be removed.
                                if (tmpPlayer.isError)
                                {
                                    txt[ind].SetColor(Color.Red);
                                    txt[ind].SetText("Outdated player-file. Unable to load");
                                    txtYposAddArg[ind] = 1.0f;
                                    txtSizeArg[ind++] = 1.0f;
                                    isBlocked[currentEntry] = true;

                                    if (isDeleteingFile)
                                    {
                                        txt[ind].SetColor(Color.Red);
                                        txt[ind].SetText("Player-file deletes in " + timeUntilDelete.ToString("N1") + " sec");
                                        txtYposAddArg[ind] = 1.5f;
                                        txtSizeArg[ind++] = 1.0f;
                                        txt[ind].SetColor(Color.White);
                                        txt[ind].SetText("Keep holding SHIFT+DELETE to delete.");
                                        txtYposAddArg[ind] = 1.0f;
                                        txtSizeArg[ind++] = 1.0f;
                                    }
                                }
                                else if (isDeleteingFile)
                                {
                                    // While SHIFT+DELETE is held on a readable profile, the
                                    // countdown rows replace the summary; the deletion block
                                    // further down reloads this panel every frame, so the number
                                    // counts down on screen.
                                    txt[ind].SetColor(Color.Red);
                                    txt[ind].SetText("Warning: Player-file deletes in " + timeUntilDelete.ToString("N1") + " sec");
                                    txtYposAddArg[ind] = 1.5f;
                                    txtSizeArg[ind++] = 1.0f;
                                    txt[ind].SetColor(Color.White);
                                    txt[ind].SetText("Keep holding SHIFT+DELETE to delete.");
                                    txtYposAddArg[ind] = 1.0f;
                                    txtSizeArg[ind++] = 1.0f;
                                }
                                else
                                {
                                    // Summary for a readable profile: name, overall ranking and
                                    // stars, then optional sections for upgrades, super abilities
                                    // and essence, each after an empty spacer row of size 0.4.
                                    float sml = 0.5f;
                                    int supAbilities = 0;
                                    // supAbilities counts unlocked super abilities and
                                    // totalUpgrades adds up the upgrade levels, each truncated to
                                    // int; they decide whether the optional sections appear.
                                    for (int n = 0; n < tmpPlayer.isSpecialAbilityUnlocked.Length; n++)
                                        if (tmpPlayer.isSpecialAbilityUnlocked[n])
                                            supAbilities++;
                                    int totalUpgrades = 0;
                                    for (int n = 0; n < tmpPlayer.updateLevel.Length; n++)
                                        totalUpgrades += (int)tmpPlayer.updateLevel[n];

                                    // playername
                                    txt[ind].SetColor(Color.White);
                                    txtSizeArg[ind] = 1.0f;
                                    txtYposAddArg[ind] = 1.0f;
                                    txt[ind++].SetText(tmpPlayer.name);
                                    txtSizeArg[ind] = 0.4f;
                                    txtYposAddArg[ind] = 1.0f;
                                    txt[ind++].SetText("");


                                    // ranking
                                    txt[ind].SetColor(Color.White);
                                    txtSizeArg[ind] = sml;
                                    txtYposAddArg[ind] = 1.0f;
                                    // The ranking is the profile's index in its opponents list
                                    // plus one, the same rule as the race entry board.
                                    int nn = Opponent.PlayerIndex(tmpPlayer.opponents) + 1;
                                    txt[ind++].SetText("Total ranking: " + nn.ToString());
                                    txtSizeArg[ind] = 0.4f;
                                    txtYposAddArg[ind] = 1.0f;
                                    txt[ind++].SetText("");

                                    // total stars
                                    txt[ind].SetColor(Color.White);
                                    txtSizeArg[ind] = sml;
                                    txtYposAddArg[ind] = 1.0f;
                                    txt[ind++].SetText("Stars: " + tmpPlayer.totalStars.ToString());

                                    // power upgrades
                                    if (totalUpgrades > 0)
                                    {
                                        txtSizeArg[ind] = 0.4f;
                                        txtYposAddArg[ind] = 1.0f;
                                        txt[ind++].SetText("");

                                        // Only elements with a level above 0 get a row, listed
                                        // Fire, Water, Wind, Earth.
                                        if (tmpPlayer.updateLevel[(int)RollinBall.ElementTypes.Fire] > 0.0f)
                                        {
                                            txtSizeArg[ind] = sml;
                                            txt[ind].SetText("Fire upgrades: " + tmpPlayer.updateLevel[(int)RollinBall.ElementTypes.Fire].ToString());
                                            txt[ind].SetColor(Color.White);
                                            txtYposAddArg[ind] = 1.1f;
                                            ind++;
                                        }
                                        if (tmpPlayer.updateLevel[(int)RollinBall.ElementTypes.Water] > 0.0f)
                                        {
                                            txtSizeArg[ind] = sml;
                                            txt[ind].SetText("Water upgrades: " + tmpPlayer.updateLevel[(int)RollinBall.ElementTypes.Water].ToString());
                                            txt[ind].SetColor(Color.White);
                                            txtYposAddArg[ind] = 1.1f;
                                            ind++;
                                        }
                                        if (tmpPlayer.updateLevel[(int)RollinBall.ElementTypes.Wind] > 0.0f)
                                        {
                                            txtSizeArg[ind] = sml;
                                            txt[ind].SetText("Wind upgrades: " + tmpPlayer.updateLevel[(int)RollinBall.ElementTypes.Wind].ToString());
                                            txt[ind].SetColor(Color.White);
                                            txtYposAddArg[ind] = 1.1f;
                                            ind++;
                                        }
                                        if (tmpPlayer.updateLevel[(int)RollinBall.ElementTypes.Earth] > 0.0f)
                                        {
                                            txtSizeArg[ind] = sml;
                                            txt[ind].SetText("Earth upgrades: " + tmpPlayer.updateLevel[(int)RollinBall.ElementTypes.Earth].ToString());
                                            txt[ind].SetColor(Color.White);
                                            txtYposAddArg[ind] = 1.1f;
                                            ind++;
                                        }
                                    }

                                    // super abilities
                                    if (supAbilities > 0)
                                    {
                                        txtSizeArg[ind] = 0.4f;
                                        txtYposAddArg[ind] = 1.0f;
                                        txt[ind++].SetText("");
                                        // Unlocked ability names are joined with spaces in slot
                                        // order 0 to 3. With two or more, the plural label and the
                                        // names take separate rows; with one, they share a row
                                        // under the singular label. Example: slots 0 and 2 give
                                        // "Super-Abilities: " and then "SuperBoost SuperSpeed".
                                        string abilts = "Super-Ability: ";
                                        if (supAbilities > 1)
                                            abilts = "Super-Abilities: ";
                                        string sAbStr = "";
                                        if (tmpPlayer.isSpecialAbilityUnlocked[0])
                                        {
                                            sAbStr = "SuperBoost";
                                        }
                                        if (tmpPlayer.isSpecialAbilityUnlocked[1])
                                        {
                                            if (sAbStr.Length > 0)
                                                sAbStr += " ";
                                            sAbStr += "SuperStick";
                                        }
                                        if (tmpPlayer.isSpecialAbilityUnlocked[2])
                                        {
                                            if (sAbStr.Length > 0)
                                                sAbStr += " ";
                                            sAbStr += "SuperSpeed";
                                        }
                                        if (tmpPlayer.isSpecialAbilityUnlocked[3])
                                        {
                                            if (sAbStr.Length > 0)
                                                sAbStr += " ";
                                            sAbStr += "SuperTraction";
                                        }
                                        if (supAbilities > 1)
                                        {
                                            txtSizeArg[ind] = sml;
                                            txt[ind].SetColor(Color.White);
                                            txtYposAddArg[ind] = 1.0f;
                                            txt[ind++].SetText(abilts);
                                            txtSizeArg[ind] = sml;
                                            txt[ind].SetColor(Color.White);
                                            txtYposAddArg[ind] = 1.0f;
                                            txt[ind++].SetText(sAbStr);
                                        }
                                        else
                                        {
                                            txtSizeArg[ind] = sml;
                                            txt[ind].SetColor(Color.White);
                                            txtYposAddArg[ind] = 1.0f;
                                            txt[ind++].SetText(abilts + sAbStr);
                                        }
                                    }

                                    // Essence is listed only from above 0.99, formatted with N0,
                                    // so with no decimals.
                                    if (tmpPlayer.essence > 0.99f)
                                    {
                                        txtSizeArg[ind] = 0.4f;
                                        txtYposAddArg[ind] = 1.0f;
                                        txt[ind++].SetText("");
                                        txt[ind].SetColor(Color.White);
                                        txtSizeArg[ind] = sml;
                                        txtYposAddArg[ind] = 1.0f;
                                        txt[ind++].SetText("Elemental essence: " + tmpPlayer.essence.ToString("N0"));
                                    }
                                }
                                // Marks the panel as loaded; the profile summary is read again
                                // only when the hover moves or a reload is flagged.
                                numTextStringsToDisplaySide = ind;
                                isDisplayInfoAtSideLoadNewText = false;
                            }
                        }
                        else if (currentEntry == nPlayerFiles)
                        {
                            int ind = 0;
                            if (isEnterNameWasPressed)
                            {
                                if (isNameAlreadyExists)
                                {
                                    txt[ind].SetColor(Color.Red);
                                    txtSizeArg[ind] = 1.0f;
                                    txtYposAddArg[ind] = 1.0f;
                                    txt[ind++].SetText("Name already exists");
                                }
                            }
                            else if (isEnterNamePressed)
                            {
                                txt[ind].SetColor(Color.White);
                                txtSizeArg[ind] = 1.0f;
                                txtYposAddArg[ind] = 1.0f;
                                txt[ind++].SetText("Type name then press enter");
                            }
                            else
                            {
                                txt[ind].SetColor(Color.White);
                                txtSizeArg[ind] = 1.0f;
                                txtYposAddArg[ind] = 1.0f;
                                txt[ind++].SetText("Creates a new player profile");
                            }
                            numTextStringsToDisplaySide = ind;
                            isDisplayInfoAtSideLoadNewText = false;
                        }
                    }
                    else if (currentMenu == MenuType.FullVersionAd)
                    {
                        // Full-version advert panel: fixed rows at size 0.4 and 1.0, with empty
                        // rows at 0.3 as spacers.
                        int ind = 0;

                        txt[ind].SetText("The feature you selected is only available in the");
                        txt[ind].SetColor(Color.White);
                        txtSizeArg[ind] = 0.4f;
                        ind++;
                        txt[ind].SetText("");
                        txtSizeArg[ind] = 0.3f;
                        ind++;
                        txt[ind].SetText("full version");
                        txt[ind].SetColor(Color.White);
                        txtSizeArg[ind] = 1.0f;
                        ind++;
                        txt[ind].SetText("");
                        txtSizeArg[ind] = 0.3f;
                        ind++;
                        txt[ind].SetText("This version is a limited demo version");
                        txt[ind].SetColor(Color.White);
                        txtSizeArg[ind] = 0.4f;
                        ind++;
                        txt[ind].SetText("");
                        txtSizeArg[ind] = 0.3f;
                        ind++;
                        txt[ind].SetText("The release of the full version");
                        txt[ind].SetColor(Color.White);
                        txtSizeArg[ind] = 0.4f;
                        ind++;
                        txt[ind].SetText("is scheduled start of 2012");
                        txt[ind].SetColor(Color.White);
                        txtSizeArg[ind] = 0.4f;
                        ind++;
                        txt[ind].SetText("");
                        txtSizeArg[ind] = 0.3f;
                        ind++;
                        txt[ind].SetText("Visit www.FendaNia.com for more information");
                        txt[ind].SetColor(Color.White);
                        txtSizeArg[ind] = 0.4f;
                        ind++;

                        numTextStringsToDisplaySide = ind;
                    }
                    else if (currentMenu == MenuType.End)
                    {
                        // End panel: fixed rows at larger sizes, separated by empty rows at 0.4.
                        int ind = 0;

                        txt[ind].SetText("Thank you for playing");
                        txt[ind].SetColor(Color.White);
                        txtSizeArg[ind] = 0.7f;
                        ind++;
                        txt[ind].SetText("Rolling Coaster");
                        txt[ind].SetColor(Color.White);
                        txtSizeArg[ind] = 2.2f;
                        ind++;
                        txt[ind].SetText("");
                        txtSizeArg[ind] = 0.4f;
                        ind++;
                        txt[ind].SetText("This version is a limited demo version");
                        txt[ind].SetColor(Color.White);
                        txtSizeArg[ind] = 0.7f;
                        ind++;
                        txt[ind].SetText("The release of the full version");
                        txt[ind].SetColor(Color.White);
                        txtSizeArg[ind] = 0.7f;
                        ind++;
                        txt[ind].SetText("is scheduled start of 2012");
                        txt[ind].SetColor(Color.White);
                        txtSizeArg[ind] = 0.7f;
                        ind++;
                        txt[ind].SetText("");
                        txtSizeArg[ind] = 0.4f;
                        ind++;
                        txt[ind].SetText("The full version contains some");
                        txt[ind].SetColor(Color.White);
                        txtSizeArg[ind] = 0.7f;
                        ind++;
                        txt[ind].SetText("100+ races on 40+ tracks");
                        txt[ind].SetColor(Color.White);
                        txtSizeArg[ind] = 1.2f;
                        ind++;
                        txt[ind].SetText("");
                        txtSizeArg[ind] = 0.4f;
                        ind++;
                        txt[ind].SetText("Visit www.FendaNia.com for more information");
                        txt[ind].SetColor(Color.White);
                        txtSizeArg[ind] = 0.7f;
                        ind++;

                        numTextStringsToDisplaySide = ind;
                    }
                    else if (currentMenu == MenuType.CourseSelect)
                    {
                        // Course panel: description lines, the mix of race types, stars, then the
                        // course image.
                        int ind = 0;

                        // course desc
                        if (currentEntry < entriesInd.Length)
                        {
                            for (int n = 0; n < currentCourse.desc.Length; n++)
                            {
                                txt[ind].SetText(currentCourse.desc[n]);
                                txt[ind].SetColor(Color.White);
                                txtSizeArg[ind] = 0.4f;
                                ind++;
                            }
                            txt[ind].SetText("");
                            txtSizeArg[ind] = 0.4f;
                            ind++;

                            // Counts races across the course's events; an event with more than one
                            // race counts as a series. Example: events with 1, 3 and 1 races give
                            // nSeries 1 and nSingle 2, so "A mix of single races and series" and a
                            // total of 5.
                            int nTot = 0;
                            int nSeries = 0, nSingle = 0;
                            for (int n = 0; n < currentCourse.events.Length; n++)
                            {
                                nTot += currentCourse.events[n].trackRaceData.Length;
                                if (currentCourse.events[n].trackRaceData.Length > 1)
                                    nSeries++;
                                else
                                    nSingle++;
                            }
                            if (nSeries == 0)
                            {
                                txt[ind].SetText("Single races only");
                                txt[ind].SetColor(Color.White);
                                txtSizeArg[ind] = 0.6f;
                                ind++;
                            }
                            else if (nSingle == 0)
                            {
                                txt[ind].SetText("Series races only");
                                txt[ind].SetColor(Color.White);
                                txtSizeArg[ind] = 0.6f;
                                ind++;
                            }
                            else
                            {
                                txt[ind].SetText("A mix of single races and series");
                                txt[ind].SetColor(Color.White);
                                txtSizeArg[ind] = 0.6f;
                                ind++;
                            }
                            txt[ind].SetText("total of " + nTot.ToString() + " races");
                            txt[ind].SetColor(Color.White);
                            txtSizeArg[ind] = 0.6f;
                            ind++;

                            // For an open course the stars line adds up, over every race, the
                            // first-place stars, the pickup gold stars when the race has a pickup
                            // target and the time gold stars when it has a gold time. It compares
                            // that with what the player was awarded in the same three categories:
                            // green means stars are still to be earned, white means all are
                            // collected.
                            if (isCoarseIsAvailable[currentEntry])
                            {
                                // stars earned
                                int starsEarned = 0;
                                int starsPossible = 0;
                                for (int n = 0; n < courses[currentEntry].events.Length; n++)
                                {
                                    RaceEvent raceEvent = courses[currentEntry].events[n];
                                    for (int nn = 0; nn < raceEvent.trackRaceData.Length; nn++)
                                    {
                                        TrackRaceData tmpRaceData = raceEvent.trackRaceData[nn];
                                        starsPossible += tmpRaceData.starsForFirstPlace;

                                        if (tmpRaceData.starsToPickGold > 0)
                                            starsPossible += tmpRaceData.starsPickedGoldScore;

                                        if (tmpRaceData.timeToBeatGold > 0.0f)
                                            starsPossible += tmpRaceData.scoreGoldTime;

                                        starsEarned += player.CheckForStarsAwardedPlacing(tmpRaceData.indexNum);
                                        starsEarned += player.CheckForStarsAwardedPickupBonus(tmpRaceData.indexNum);
                                        starsEarned += player.CheckForStarsAwardedTimeBonus(tmpRaceData.indexNum);
                                    }
                                }

                                txt[ind].SetText("");
                                txtSizeArg[ind] = 0.4f;
                                ind++;

                                if (starsEarned < starsPossible)
                                   txt[ind].SetColor(Color.Green);
                                else
                                  txt[ind].SetColor(Color.White);
                                txtSizeArg[ind] = 0.6f;
                                txt[ind++].SetText("Stars earned in area: " + starsEarned + " of " + starsPossible + " possible");
                            }
                            else
                            {
                                // stars needed to enter event
                                txt[ind].SetText("");
                                // A locked course shows in red the stars needed from
                                // coarseStarsNeededList and then the player's total, with "star"
                                // singular only for exactly 1.
                                txtSizeArg[ind] = 0.4f;
                                ind++;
                                txt[ind].SetText("Stars to unlock: " + coarseStarsNeededList[currentEntry]);
                                txt[ind].SetColor(Color.Red);
                                txtSizeArg[ind] = 0.6f;
                                txtYposAddArg[ind] = 1.4f;
                                ind++;
                                string starSTR = " stars";
                                if (player.totalStars == 1)
                                    starSTR = " star";
                                txt[ind].SetText("You have " + player.totalStars.ToString() + starSTR);
                                txt[ind].SetColor(Color.White);
                                txtSizeArg[ind] = 0.8f;
                                ind++;

                            }

                            // now load the buttonimage
                            isDisplayImgAtSide = true;
                            // The course image is loaded again on every panel reload, because
                            // isCreateImageAtSide is forced true just before the check; its first
                            // texture is the course's imageFilename and the second is shared by
                            // all courses.
                            isImageAtSidePlaced = false;

                            isCreateImageAtSide = true;
                            if (isCreateImageAtSide)
                            {
                                imageAtSide.LoadNewImage(ButtonImg.areaSize, "menu/" + currentCourse.imageFilename, "menu/areabuttonNM.jpg", device);
                                isCreateImageAtSide = false;
                            }
                        }
                        else
                        {
                            // The back entry shows no image.
                            isDisplayImgAtSide = false;
                        }

                        numTextStringsToDisplaySide = ind;
                        isDisplayInfoAtSideLoadNewText = false;
                    }
                    else if (currentMenu == MenuType.Help)
                    {
                        // Help panel: the help data is rebuilt from DefaultHelpMenu on each reload
                        // and the current page's rows are copied in, each size scaled by
                        // textNormalSizeFactor. The page image is loaded only when its filename
                        // differs from the loaded one, so returning to a page whose image is
                        // already loaded does not load it again.
                        helpMenuData = HelpMenu.DefaultHelpMenu();

                        for (int n = 0; n < helpMenuData.pages[helpCurrentPage].numTexts; n++)
                        {
                            txt[n].SetText(helpMenuData.pages[helpCurrentPage].texts[n]);
                            txt[n].SetColor(helpMenuData.pages[helpCurrentPage].textColv[n]);
                            txtYposAddArg[n] = helpMenuData.pages[helpCurrentPage].textYPosMultFactor[n];
                            txtSizeArg[n] = helpMenuData.pages[helpCurrentPage].textSize[n] * helpMenuData.textNormalSizeFactor;
                        }

                        // now load the buttonimage
                        isDisplayImgAtSide = helpMenuData.pages[helpCurrentPage].isImage;

                        if (isDisplayImgAtSide)
                            isImageAtSidePlaced = false;

                        if (imageAtSide.textureFilename != helpMenuData.pages[helpCurrentPage].imageFilename)
                            isCreateImageAtSide = true;
                        if (isCreateImageAtSide && isDisplayImgAtSide)
                        {
                            imageAtSide.LoadNewImage(helpMenuData.pages[helpCurrentPage].imageSize, helpMenuData.pages[helpCurrentPage].imageFilename, helpMenuData.pages[helpCurrentPage].imageFilenameNM, device);
                            isCreateImageAtSide = false;
                        }


                        numTextStringsToDisplaySide = helpMenuData.pages[helpCurrentPage].numTexts;
                        isDisplayInfoAtSideLoadNewText = false;
                    }
                    else if (currentMenu == MenuType.EventSelect)
                    {
                        // Event panel: description, time of day, race type and conditions, a
                        // super-ability note, stars, then the event's first button image.
                        int ind = 0;

                        // event desc
                        if (currentEntry < entriesInd.Length)
                        {
                            for (int n = 0; n < currentEvent.desc.Length; n++)
                            {
                                txt[ind].SetText(currentEvent.desc[n]);
                                txt[ind].SetColor(Color.White);
                                txtSizeArg[ind] = 0.4f;
                                ind++;
                            }
                            txt[ind].SetText("");
                            txtSizeArg[ind] = 0.4f;
                            ind++;

                            // setup time and daytime
                            float[] timeData = new float[2];
                            // Start and end times in hours. The end uses the first race's hour
                            // with the last race's minute and adds one hour. Example: a first race
                            // at 19:30 and a last race at minute 15 give 19.5 and 20.25.
                            timeData[0] = currentEvent.trackRaceData[0].timeHour +
                                (currentEvent.trackRaceData[0].timeMinute / 60.0f);
                            timeData[1] = currentEvent.trackRaceData[0].timeHour +
                                (currentEvent.trackRaceData[currentEvent.trackRaceData.Length - 1].timeMinute / 60.0f) +
                                1.0f;

                            string[] timeString = { "", "" };
                            for (int n = 0; n < 2; n++)
                            {
                                // Hour buckets: below 2 night-time, 2 to 4 midnight, 4 to 6 early
                                // morning, 6 to 8 morning, 8 to 11 early day, 11 to 14 daytime, 14
                                // to 16 afternoon, 16 to 20 evening, 20 to 22 early night, 22 and
                                // above night-time again. The example above gives evening and
                                // early night.
                                if (timeData[n] < 2)
                                    timeString[n] = "night-time";
                                else if (timeData[n] < 4)
                                    timeString[n] = "midnight";
                                else if (timeData[n] < 6)
                                    timeString[n] = "early morning";
                                else if (timeData[n] < 8)
                                    timeString[n] = "morning";
                                else if (timeData[n] < 11)
                                    timeString[n] = "early day";
                                else if (timeData[n] < 14)
                                    timeString[n] = "daytime";
                                else if (timeData[n] < 16)
                                    timeString[n] = "afternoon";
                                else if (timeData[n] < 20)
                                    timeString[n] = "evening";
                                else if (timeData[n] < 22)
                                    timeString[n] = "early night";
                                else
                                    timeString[n] = "night-time";
                            }
                            // A single race shows only its start; a series shows both times unless
                            // they fall in the same bucket, so the example reads "Series start at
                            // evening, end at early night".
                            if (currentEvent.trackRaceData.Length == 1)
                            {
                                txt[ind].SetText("Race start: " + timeString[0]);
                            }
                            else
                            {
                                if (timeString[0] != timeString[1])
                                    txt[ind].SetText("Series start at " + timeString[0] + ", end at " + timeString[1]);
                                else
                                    txt[ind].SetText("Series start: " + timeString[0]);
                            }
                            txtSizeArg[ind] = 0.4f;
                            txt[ind].SetColor(Color.White);
                            txtYposAddArg[ind] = 1.0f;
                            ind++;
                            txt[ind].SetText("");
                            txtSizeArg[ind] = 0.4f;
                            ind++;

                            // The race count picks between the series line and the single-race
                            // details; opponents, time limit and crystal target are listed only
                            // for single races.
                            int nRaces = currentCourse.events[currentEntry].trackRaceData.Length;
                            if (nRaces > 1)
                            {
                                txt[ind].SetText(nRaces.ToString() + " races series");
                                txt[ind].SetColor(Color.White);
                                txtSizeArg[ind] = 0.6f;
                                txtYposAddArg[ind] = 1.2f;
                                ind++;
                            }
                            else
                            {
                                txt[ind].SetText("Single race event");
                                txt[ind].SetColor(Color.White);
                                txtSizeArg[ind] = 0.6f;
                                txtYposAddArg[ind] = 1.2f;
                                ind++;

                                int nOpp = currentCourse.events[currentEntry].GetRaceData().numOpponents;
                                if (nOpp > 0)
                                {
                                    txt[ind].SetText("Compete against " + nOpp.ToString() + " opponents");
                                    txt[ind].SetColor(Color.White);
                                    txtSizeArg[ind] = 0.6f;
                                    txtYposAddArg[ind] = 1.2f;
                                    ind++;
                                }

                                bool isCountDown = currentCourse.events[currentEntry].GetRaceData().isCountDown;
                                int stToPick = currentCourse.events[currentEntry].GetRaceData().starsToPick;
                                if (isCountDown)
                                {
                                    txt[ind].SetText("Time-limited");
                                    txt[ind].SetColor(Color.White);
                                    txtSizeArg[ind] = 0.6f;
                                    txtYposAddArg[ind] = 1.2f;
                                    ind++;
                                }
                                if (stToPick > 0)
                                {
                                    txt[ind].SetText("Pick " + stToPick.ToString() + " crystals to complete");
                                    txt[ind].SetColor(Color.White);
                                    txtSizeArg[ind] = 0.6f;
                                    txtYposAddArg[ind] = 1.2f;
                                    ind++;
                                }

                            }
                            txt[ind].SetText("");
                            txtSizeArg[ind] = 0.4f;
                            ind++;


                            // superability unlock feedback
                            if (currentEvent.isUnlocksSpecialAbility)
                            {
                                // Events that grant a super ability say so: a white line once the
                                // player already earned it from this event, otherwise a two-row
                                // yellow note. "race" or "series" follows the race count.
                                string unlocks = "series";
                                if (currentEvent.trackRaceData.Length == 1)
                                    unlocks = "race";

                                if (player.IsRaceAlreadyUnlockedSpecAb(currentEvent))
                                {
                                    txt[ind].SetText("Super-Ability earned in " + unlocks);
                                    txt[ind].SetColor(Color.White);
                                    txtSizeArg[ind] = 0.4f;
                                    txtYposAddArg[ind] = 1.2f;
                                    ind++;
                                }
                                else
                                {
                                    txt[ind].SetText("Completing " + unlocks + " unlocks a");
                                    txt[ind].SetColor(Color.Yellow);
                                    txtSizeArg[ind] = 0.4f;
                                    txtYposAddArg[ind] = 1.0f;
                                    ind++;
                                    txt[ind].SetText("Super-Ability");
                                    txt[ind].SetColor(Color.Yellow);
                                    txtSizeArg[ind] = 0.6f;
                                    txtYposAddArg[ind] = 1.0f;
                                    ind++;
                                }
                            }
                            txt[ind].SetText("");
                            txtSizeArg[ind] = 0.4f;
                            ind++;



                            // Stars for an open event use the same per-race sum as the course
                            // panel, but only over this event's races; a locked event shows its
                            // starsNeeded in red, then the player's total.
                            if (isEventIsAvailable[currentEntry])
                            {
                                // stars earned
                                int starsEarned = 0;
                                int starsPossible = 0;
                                for (int n = 0; n < currentCourse.events[currentEntry].trackRaceData.Length; n++)
                                {
                                    TrackRaceData tmpRaceData = currentCourse.events[currentEntry].trackRaceData[n];
                                    starsPossible += tmpRaceData.starsForFirstPlace;

                                    if (tmpRaceData.starsToPickGold > 0)
                                        starsPossible += tmpRaceData.starsPickedGoldScore;

                                    if (tmpRaceData.timeToBeatGold > 0.0f)
                                        starsPossible += tmpRaceData.scoreGoldTime;

                                    starsEarned += player.CheckForStarsAwardedPlacing(tmpRaceData.indexNum);
                                    starsEarned += player.CheckForStarsAwardedPickupBonus(tmpRaceData.indexNum);
                                    starsEarned += player.CheckForStarsAwardedTimeBonus(tmpRaceData.indexNum);
                                }

                                if (starsEarned < starsPossible)
                                    txt[ind].SetColor(Color.Green);
                                else
                                    txt[ind].SetColor(Color.White);
                                txtSizeArg[ind] = 0.6f;
                                txt[ind++].SetText("Stars earned: " + starsEarned + " of " + starsPossible + " possible");
                            }
                            else
                            {
                                // stars needed to enter event
                                txt[ind].SetText("Stars to unlock: " + currentCourse.events[currentEntry].starsNeeded);
                                txt[ind].SetColor(Color.Red);
                                txtYposAddArg[ind] = 1.4f;
                                txtSizeArg[ind] = 0.6f;
                                ind++;
                                string starSTR = " stars";
                                if (player.totalStars == 1)
                                    starSTR = " star";
                                txt[ind].SetText("You have " + player.totalStars.ToString() + starSTR);
                                txt[ind].SetColor(Color.White);
                                txtSizeArg[ind] = 0.8f;
                                ind++;
                            }


                            // now load the buttonimage
                            isDisplayImgAtSide = true;
                            isImageAtSidePlaced = false;

                            isCreateImageAtSide = true;
                            if (isCreateImageAtSide)
                            {
                                // The event image is loaded from its first button filename on
                                // every panel reload.
                                imageAtSide.LoadNewImage(ButtonImg.areaSize, "menu/" + currentEvent.buttonFilenames[0], "menu/eventbuttonNM.png", device);
                                isCreateImageAtSide = false;
                            }
                        }
                        else
                        {
                            isDisplayImgAtSide = false;
                        }

                        numTextStringsToDisplaySide = ind;
                        isDisplayInfoAtSideLoadNewText = false;
                    }
                    else if (currentMenu == MenuType.Alignment)
                    {
                        // Element panel for the hovered element: its name, three fixed lines, the
                        // upgrade descriptions from GetUpdateDesc, the availability of each
                        // unlocked super ability, then the element image.
                        int ind = 0;
                        float colSize = 0.5f;

                        txt[ind].SetText(ball.element.ToString());
                        txt[ind].SetColor(Color.White);
                        txtSizeArg[ind] = colSize*1.5f;
                        txtYposAddArg[ind] = 1.2f;
                        ind++;

                        switch (ball.element)
                        {
                            case RollinBall.ElementTypes.Fire:
                                txt[ind].SetText("Fire has a +100 energy base bonus"); txt[ind].SetColor(Color.White); txtSizeArg[ind] = colSize*0.6f; txtYposAddArg[ind] = 1.1f;
                                ind++;
                                txt[ind].SetText("This is usefull for long speedboosts"); txt[ind].SetColor(Color.White); txtSizeArg[ind] = colSize * 0.6f; txtYposAddArg[ind] = 1.1f;
                                ind++;
                                txt[ind].SetText("Also superb with any high-energy superability"); txt[ind].SetColor(Color.White); txtSizeArg[ind] = colSize * 0.6f; txtYposAddArg[ind] = 1.5f;
                                ind++;
                                break;
                            case RollinBall.ElementTypes.Water:
                                txt[ind].SetText("Water has a more effective speedboost"); txt[ind].SetColor(Color.White); txtSizeArg[ind] = colSize * 0.6f; txtYposAddArg[ind] = 1.1f;
                                ind++;
                                txt[ind].SetText("Leave everyone behind with the superior acceleration"); txt[ind].SetColor(Color.White); txtSizeArg[ind] = colSize * 0.6f; txtYposAddArg[ind] = 1.1f;
                                ind++;
                                txt[ind].SetText("Drains more energy than the standard speedboost"); txt[ind].SetColor(Color.White); txtSizeArg[ind] = colSize * 0.6f; txtYposAddArg[ind] = 1.5f;
                                ind++;
                                break;
                            case RollinBall.ElementTypes.Earth:
                                txt[ind].SetText("Earth has superior grip on the racing track"); txt[ind].SetColor(Color.White); txtSizeArg[ind] = colSize * 0.6f; txtYposAddArg[ind] = 1.1f;
                                ind++;
                                txt[ind].SetText("Bounce is less and the ball is not slowed"); txt[ind].SetColor(Color.White); txtSizeArg[ind] = colSize * 0.6f; txtYposAddArg[ind] = 1.1f;
                                ind++;
                                txt[ind].SetText("down on rough surfaces"); txt[ind].SetColor(Color.White); txtSizeArg[ind] = colSize * 0.6f; txtYposAddArg[ind] = 1.5f;
                                ind++;
                                break;
                            case RollinBall.ElementTypes.Wind:
                                txt[ind].SetText("Wind has a higher top speed"); txt[ind].SetColor(Color.White); txtSizeArg[ind] = colSize * 0.6f; txtYposAddArg[ind] = 1.1f;
                                ind++;
                                txt[ind].SetText("Beware of the increased bounce"); txt[ind].SetColor(Color.White); txtSizeArg[ind] = colSize * 0.6f; txtYposAddArg[ind] = 1.1f;
                                ind++;
                                txt[ind].SetText("You will need skill to handle this element"); txt[ind].SetColor(Color.White); txtSizeArg[ind] = colSize * 0.6f; txtYposAddArg[ind] = 1.5f;
                                ind++;
                                break;
                        }

                        string[] descs = ball.updates.GetUpdateDesc(ball.element, player);
                        for (int n=0; n<descs.Length; n++)
                        {
                            txt[ind].SetText(descs[n]);
                            txt[ind].SetColor(Color.White);
                            txtSizeArg[ind] = colSize;
                            ind++;
                        }

                        int supAbilities = 0;
                        for (int n = 0; n < player.isSpecialAbilityUnlocked.Length; n++)
                            if (player.isSpecialAbilityUnlocked[n])
                                supAbilities++;

                        if (supAbilities > 0)
                        {
                            txtSizeArg[ind] = 0.4f;
                            txtYposAddArg[ind] = 1.0f;
                            txt[ind++].SetText("");

                            string ability;
                            Color col;

                            // Each unlocked ability is checked with IsPossible against the
                            // player's upgrade levels for the ball's element. When it fails, the
                            // line shows in red the level that element needs, read from
                            // levelNeeded at the element's enum value.
                            if (player.isSpecialAbilityUnlocked[0])
                            {
                                if (!ball.updates.sBoost.IsPossible(player.updateLevel, ball.element))
                                {
                                    ability = "unavailable. Need " + ball.element.ToString() + " level " + ball.updates.sBoost.levelNeeded[(int)ball.element];
                                    col = Color.Red;
                                }
                                else
                                {
                                    ability = "available!";
                                    col = Color.White;
                                }
                                txt[ind].SetText("SuperBoost " + ability);
                                txt[ind].SetColor(col);
                                txtSizeArg[ind] = colSize;
                                txtYposAddArg[ind] = 1.0f;
                                ind++;
                            }
                            if (player.isSpecialAbilityUnlocked[1])
                            {
                                if (!ball.updates.sStick.IsPossible(player.updateLevel, ball.element))
                                {
                                    ability = "unavailable. Need " + ball.element.ToString() + " level " + ball.updates.sStick.levelNeeded[(int)ball.element];
                                    col = Color.Red;
                                }
                                else
                                {
                                    ability = "available!";
                                    col = Color.White;
                                }
                                txt[ind].SetText("SuperStick " + ability);
                                txt[ind].SetColor(col);
                                txtSizeArg[ind] = colSize;
                                txtYposAddArg[ind] = 1.0f;
                                ind++;
                            }
                            if (player.isSpecialAbilityUnlocked[2])
                            {
                                if (!ball.updates.sSpeed.IsPossible(player.updateLevel, ball.element))
                                {
                                    ability = "unavailable. Need " + ball.element.ToString() + " level " + ball.updates.sSpeed.levelNeeded[(int)ball.element];
                                    col = Color.Red;
                                }
                                else
                                {
                                    ability = "available!";
                                    col = Color.White;
                                }
                                txt[ind].SetText("SuperSpeed " + ability);
                                txt[ind].SetColor(col);
                                txtSizeArg[ind] = colSize;
                                txtYposAddArg[ind] = 1.0f;
                                ind++;
                            }
                            if (player.isSpecialAbilityUnlocked[3])
                            {
                                if (!ball.updates.sTraction.IsPossible(player.updateLevel, ball.element))
                                {
                                    ability = "unavailable. Need " + ball.element.ToString() + " level " + ball.updates.sTraction.levelNeeded[(int)ball.element];
                                    col = Color.Red;
                                }
                                else
                                {
                                    ability = "available!";
                                    col = Color.White;
                                }
                                txt[ind].SetText("SuperTraction " + ability);
                                txt[ind].SetColor(col);
                                txtSizeArg[ind] = colSize;
                                txtYposAddArg[ind] = 1.0f;
                                ind++;
                            }
                        }


                        numTextStringsToDisplaySide = ind;
                        isDisplayInfoAtSideLoadNewText = false;

                        // now load the elemental image
                        isDisplayImgAtSide = true;
                        isImageAtSidePlaced = false;
                        // The image pair starts as Fire's and is replaced per element; the caption
                        // on the image is cleared and aligned to the bottom centre.
                        string imageFileNameT = "menu/fire.png", imageFileNameNM = "menu/fireNM.jpg";
                        switch (ball.element)
                        {
                            case RollinBall.ElementTypes.Fire:
                                imageFileNameT = "menu/fire.png";
                                imageFileNameNM = "menu/fireNM.jpg";
                                break;
                            case RollinBall.ElementTypes.Water:
                                imageFileNameT = "menu/water.png";
                                imageFileNameNM = "menU/waterNM.jpg";
                                break;
                            case RollinBall.ElementTypes.Earth:
                                imageFileNameT = "menu/earth.png";
                                imageFileNameNM = "menu/earthNM.jpg";
                                break;
                            case RollinBall.ElementTypes.Wind:
                                imageFileNameT = "menu/wind.png";
                                imageFileNameNM = "menu/windNM.jpg";
                                break;
                        }
                        imageAtSide.LoadNewImage(ButtonImg.areaSize, imageFileNameT, imageFileNameNM, device);
                        imageAtSide.textObject.SetText("");
                        imageAtSide.textSizeAdjustment = 0.3f;
                        imageAtSide.textAlignX = ButtonImg.TextAlignX.center;
                        imageAtSide.textAlignY = ButtonImg.TextAlignY.bottom;
                    }
                    else if (currentMenu == MenuType.SuperAbilityChoice || currentMenu == MenuType.SuperAbilityView)
                    {

                        // Super-ability panel, shared by the choice and view menus: two header
                        // rows, then for entries 0 to 3 the ability's description and the upgrade
                        // level each element needs for it.
                        int ind =0;
                        float colSize = 0.5f;

                        txt[ind].SetText("Superability unlocked");
                        txt[ind].SetColor(Color.White);
                        txtSizeArg[ind] = colSize;
                        txtYposAddArg[ind] = 1.3f;
                        ind++;

                        txt[ind].SetText("Add a superability to your racing ball!");
                        txt[ind].SetColor(Color.White);
                        txtSizeArg[ind] = colSize*0.6f;
                        txtYposAddArg[ind] = 3.0f;
                        ind++;

                        if (currentEntry < 4)
                        {
                            int lvNeed;
                            switch (currentEntry)
                            {
                                case 0:
                                    // superboost
                                    txt[ind].SetText("SUPERBOOST"); txt[ind].SetColor(Color.White); txtSizeArg[ind] = colSize * 2.0f; txtYposAddArg[ind] = 1.6f;
                                    ind++;
                                    txt[ind].SetText("Puts all your energy into a powerfull"); txt[ind].SetColor(Color.White); txtSizeArg[ind] = colSize*1.0f; txtYposAddArg[ind] = 1.1f;
                                    ind++;
                                    txt[ind].SetText("charge of rotational speed"); txt[ind].SetColor(Color.White); txtSizeArg[ind] = colSize*1.0f; txtYposAddArg[ind] = 2.0f;
                                    ind++;
                                    txt[ind].SetText("You need at least 100 energy. After activating SuperBoost");
                                    txt[ind].SetColor(Color.White); txtYposAddArg[ind] = 1.1f; txtSizeArg[ind] = colSize * 0.6f;
                                    ind++;
                                    txt[ind].SetText("there is a short charge-up time before the boost is released");
                                    txt[ind].SetColor(Color.White); txtYposAddArg[ind] = 3.0f; txtSizeArg[ind] = colSize * 0.6f;
                                    ind++;
                                    txt[ind].SetText("To use this ability your aligned element");
                                    txt[ind].SetColor(Color.White); txtYposAddArg[ind] = 1.1f; txtSizeArg[ind] = colSize;
                                    ind++;
                                    txt[ind].SetText("needs an upgraded level of at least:");
                                    txt[ind].SetColor(Color.White); txtYposAddArg[ind] = 1.5f; txtSizeArg[ind] = colSize;
                                    ind++;
                                    // Each element's required level is green when the player's
                                    // level for that element meets it and red when the requirement
                                    // is higher. Example: a need of 3 with a Fire level of 2 shows
                                    // red; with level 3 it shows green. The "or" rows between them
                                    // are smaller, at half the column size.
                                    lvNeed = ball.updates.sBoost.levelNeeded[(int)RollinBall.ElementTypes.Fire];
                                    txt[ind].SetText("Fire: energy level " + lvNeed);
                                    txt[ind].SetColor(Color.Green); if (lvNeed > player.updateLevel[(int)RollinBall.ElementTypes.Fire]) txt[ind].SetColor(Color.Red);
                                    txtYposAddArg[ind] = 1.0f; txtSizeArg[ind] = colSize;
                                    ind++;
                                    txt[ind].SetText("or");
                                    txt[ind].SetColor(Color.White); txtYposAddArg[ind] = 1.0f; txtSizeArg[ind] = colSize*0.5f;
                                    ind++;
                                    lvNeed = ball.updates.sBoost.levelNeeded[(int)RollinBall.ElementTypes.Earth];
                                    txt[ind].SetText("Earth: grip level " + lvNeed);
                                    txt[ind].SetColor(Color.Green); if (lvNeed > player.updateLevel[(int)RollinBall.ElementTypes.Earth]) txt[ind].SetColor(Color.Red);
                                    txtYposAddArg[ind] = 1.0f; txtSizeArg[ind] = colSize;
                                    ind++;
                                    txt[ind].SetText("or");
                                    txt[ind].SetColor(Color.White); txtYposAddArg[ind] = 1.0f; txtSizeArg[ind] = colSize*0.5f;
                                    ind++;
                                    lvNeed = ball.updates.sBoost.levelNeeded[(int)RollinBall.ElementTypes.Water];
                                    txt[ind].SetText("Water: speedboost level " + lvNeed);
                                    txt[ind].SetColor(Color.Green); if (lvNeed > player.updateLevel[(int)RollinBall.ElementTypes.Water]) txt[ind].SetColor(Color.Red);
                                    txtYposAddArg[ind] = 1.0f; txtSizeArg[ind] = colSize;
                                    ind++;
                                    txt[ind].SetText("or");
                                    txt[ind].SetColor(Color.White); txtYposAddArg[ind] = 1.0f; txtSizeArg[ind] = colSize*0.5f;
                                    ind++;
                                    lvNeed = ball.updates.sBoost.levelNeeded[(int)RollinBall.ElementTypes.Wind];
                                    txt[ind].SetText("Wind: speed level " + lvNeed);
                                    txt[ind].SetColor(Color.Green); if (lvNeed > player.updateLevel[(int)RollinBall.ElementTypes.Wind]) txt[ind].SetColor(Color.Red);
                                    txtYposAddArg[ind] = 1.0f; txtSizeArg[ind] = colSize;
                                    ind++;
                                    break;
                                case 1:
                                    // superstick
                                    txt[ind].SetText("SUPERSTICK"); txt[ind].SetColor(Color.White); txtSizeArg[ind] = colSize * 2.0f; txtYposAddArg[ind] = 1.6f;
                                    ind++;
                                    txt[ind].SetText("Forces ball down back on track"); txt[ind].SetColor(Color.White); txtSizeArg[ind] = colSize*1.0f; txtYposAddArg[ind] = 2.0f;
                                    ind++;
                                    txt[ind].SetText("When SuperStick is active the ball is forced");
                                    txt[ind].SetColor(Color.White); txtYposAddArg[ind] = 1.1f; txtSizeArg[ind] = colSize*0.6f;
                                    ind++;
                                    txt[ind].SetText("down to the track surface");
                                    txt[ind].SetColor(Color.White); txtYposAddArg[ind] = 3.0f; txtSizeArg[ind] = colSize * 0.6f;
                                    ind++;
                                    txt[ind].SetText("To use this ability");
                                    txt[ind].SetColor(Color.White); txtYposAddArg[ind] = 1.1f; txtSizeArg[ind] = colSize;
                                    ind++;
                                    txt[ind].SetText("your aligned element needs");
                                    txt[ind].SetColor(Color.White); txtYposAddArg[ind] = 1.5f; txtSizeArg[ind] = colSize;
                                    ind++;
                                    lvNeed = ball.updates.sStick.levelNeeded[(int)RollinBall.ElementTypes.Fire];
                                    txt[ind].SetText("Fire level " + lvNeed);
                                    txt[ind].SetColor(Color.Green); if (lvNeed > player.updateLevel[(int)RollinBall.ElementTypes.Fire]) txt[ind].SetColor(Color.Red);
                                    txtYposAddArg[ind] = 1.0f; txtSizeArg[ind] = colSize;
                                    ind++;
                                    txt[ind].SetText("or");
                                    txt[ind].SetColor(Color.White); txtYposAddArg[ind] = 1.0f; txtSizeArg[ind] = colSize*0.5f;
                                    ind++;
                                    lvNeed = ball.updates.sStick.levelNeeded[(int)RollinBall.ElementTypes.Earth];
                                    txt[ind].SetText("Earth level " + lvNeed);
                                    txt[ind].SetColor(Color.Green); if (lvNeed > player.updateLevel[(int)RollinBall.ElementTypes.Earth]) txt[ind].SetColor(Color.Red);
                                    txtYposAddArg[ind] = 1.0f; txtSizeArg[ind] = colSize;
                                    ind++;
                                    txt[ind].SetText("or");
                                    txt[ind].SetColor(Color.White); txtYposAddArg[ind] = 1.0f; txtSizeArg[ind] = colSize*0.5f;
                                    ind++;
                                    lvNeed = ball.updates.sStick.levelNeeded[(int)RollinBall.ElementTypes.Water];
                                    txt[ind].SetText("Water level " + lvNeed);
                                    txt[ind].SetColor(Color.Green); if (lvNeed > player.updateLevel[(int)RollinBall.ElementTypes.Water]) txt[ind].SetColor(Color.Red);
                                    txtYposAddArg[ind] = 1.0f; txtSizeArg[ind] = colSize;
                                    ind++;
                                    txt[ind].SetText("or");
                                    txt[ind].SetColor(Color.White); txtYposAddArg[ind] = 1.0f; txtSizeArg[ind] = colSize*0.5f;
                                    ind++;
                                    lvNeed = ball.updates.sStick.levelNeeded[(int)RollinBall.ElementTypes.Wind];
                                    txt[ind].SetText("Wind level " + lvNeed);
                                    txt[ind].SetColor(Color.Green); if (lvNeed > player.updateLevel[(int)RollinBall.ElementTypes.Wind]) txt[ind].SetColor(Color.Red);
                                    txtYposAddArg[ind] = 1.0f; txtSizeArg[ind] = colSize;
                                    ind++;
                                    break;
                                case 2:
                                    // superspeed
                                    txt[ind].SetText("SUPERSPEED"); txt[ind].SetColor(Color.White); txtSizeArg[ind] = colSize * 2.0f; txtYposAddArg[ind] = 1.6f;
                                    ind++;
                                    txt[ind].SetText("Uses all energy available to gain"); txt[ind].SetColor(Color.White); txtSizeArg[ind] = colSize*1.0f; txtYposAddArg[ind] = 1.1f;
                                    ind++;
                                    txt[ind].SetText("a short period of superior acceleration"); txt[ind].SetColor(Color.White); txtSizeArg[ind] = colSize*1.0f; txtYposAddArg[ind] = 2.0f;
                                    ind++;
                                    txt[ind].SetText("At least 100 energy is needed.");
                                    txt[ind].SetColor(Color.White); txtYposAddArg[ind] = 1.1f; txtSizeArg[ind] = colSize * 0.6f;
                                    ind++;
                                    txt[ind].SetText("During charge-up the ball slows down.");
                                    txt[ind].SetColor(Color.White); txtYposAddArg[ind] = 1.1f; txtSizeArg[ind] = colSize * 0.6f;
                                    ind++;
                                    txt[ind].SetText("Keep pressing acceleration when ability is active!");
                                    txt[ind].SetColor(Color.White); txtYposAddArg[ind] = 3.0f; txtSizeArg[ind] = colSize * 0.6f;
                                    ind++;
                                    txt[ind].SetText("To use this ability");
                                    txt[ind].SetColor(Color.White); txtYposAddArg[ind] = 1.1f; txtSizeArg[ind] = colSize;
                                    ind++;
                                    txt[ind].SetText("your aligned element needs");
                                    txt[ind].SetColor(Color.White); txtYposAddArg[ind] = 1.5f; txtSizeArg[ind] = colSize;
                                    ind++;
                                    lvNeed = ball.updates.sSpeed.levelNeeded[(int)RollinBall.ElementTypes.Fire];
                                    txt[ind].SetText("Fire  level " + lvNeed);
                                    txt[ind].SetColor(Color.Green); if (lvNeed > player.updateLevel[(int)RollinBall.ElementTypes.Fire]) txt[ind].SetColor(Color.Red);
                                    txtYposAddArg[ind] = 1.0f; txtSizeArg[ind] = colSize;
                                    ind++;
                                    txt[ind].SetText("or");
                                    txt[ind].SetColor(Color.White); txtYposAddArg[ind] = 1.0f; txtSizeArg[ind] = colSize*0.5f;
                                    ind++;
                                    lvNeed = ball.updates.sSpeed.levelNeeded[(int)RollinBall.ElementTypes.Earth];
                                    txt[ind].SetText("Earth level " + lvNeed);
                                    txt[ind].SetColor(Color.Green); if (lvNeed > player.updateLevel[(int)RollinBall.ElementTypes.Earth]) txt[ind].SetColor(Color.Red);
                                    txtYposAddArg[ind] = 1.0f; txtSizeArg[ind] = colSize;
                                    ind++;
                                    txt[ind].SetText("or");
                                    txt[ind].SetColor(Color.White); txtYposAddArg[ind] = 1.0f; txtSizeArg[ind] = colSize*0.5f;
                                    ind++;
                                    lvNeed = ball.updates.sSpeed.levelNeeded[(int)RollinBall.ElementTypes.Water];
                                    txt[ind].SetText("Water level " + lvNeed);
                                    txt[ind].SetColor(Color.Green); if (lvNeed > player.updateLevel[(int)RollinBall.ElementTypes.Water]) txt[ind].SetColor(Color.Red);
                                    txtYposAddArg[ind] = 1.0f; txtSizeArg[ind] = colSize;
                                    ind++;
                                    txt[ind].SetText("or");
                                    txt[ind].SetColor(Color.White); txtYposAddArg[ind] = 1.0f; txtSizeArg[ind] = colSize*0.5f;
                                    ind++;
                                    lvNeed = ball.updates.sSpeed.levelNeeded[(int)RollinBall.ElementTypes.Wind];
                                    txt[ind].SetText("Wind level " + lvNeed);
                                    txt[ind].SetColor(Color.Green); if (lvNeed > player.updateLevel[(int)RollinBall.ElementTypes.Wind]) txt[ind].SetColor(Color.Red);
                                    txtYposAddArg[ind] = 1.0f; txtSizeArg[ind] = colSize;
                                    ind++;
                                    break;
                                case 3:
                                     // supertraction
                                    txt[ind].SetText("SUPERTRACTION"); txt[ind].SetColor(Color.White); txtSizeArg[ind] = colSize * 2.0f; txtYposAddArg[ind] = 1.6f;
                                    ind++;
                                    txt[ind].SetText("Superior grip. Less bouncing."); txt[ind].SetColor(Color.White); txtSizeArg[ind] = colSize*1.0f; txtYposAddArg[ind] = 2.0f;
                                    ind++;
                                    txt[ind].SetText("Traction is increased to super-levels");
                                    txt[ind].SetColor(Color.White); txtYposAddArg[ind] = 1.1f; txtSizeArg[ind] = colSize * 0.6f;
                                    ind++;
                                    txt[ind].SetText("Ball bounce is also decreased");
                                    txt[ind].SetColor(Color.White); txtYposAddArg[ind] = 1.1f; txtSizeArg[ind] = colSize * 0.6f;
                                    ind++;
                                    txt[ind].SetText("Uses some energy when active");
                                    txt[ind].SetColor(Color.White); txtYposAddArg[ind] = 3.0f; txtSizeArg[ind] = colSize * 0.6f;
                                    ind++;
                                    txt[ind].SetText("To use this ability");
                                    txt[ind].SetColor(Color.White); txtYposAddArg[ind] = 1.1f; txtSizeArg[ind] = colSize;
                                    ind++;
                                    txt[ind].SetText("your aligned element needs");
                                    txt[ind].SetColor(Color.White); txtYposAddArg[ind] = 1.5f; txtSizeArg[ind] = colSize;
                                    ind++;
                                    lvNeed = ball.updates.sTraction.levelNeeded[(int)RollinBall.ElementTypes.Fire];
                                    txt[ind].SetText("Fire level " + lvNeed);
                                    txt[ind].SetColor(Color.Green); if (lvNeed > player.updateLevel[(int)RollinBall.ElementTypes.Fire]) txt[ind].SetColor(Color.Red);
                                    txtYposAddArg[ind] = 1.0f; txtSizeArg[ind] = colSize;
                                    ind++;
                                    txt[ind].SetText("or");
                                    txt[ind].SetColor(Color.White); txtYposAddArg[ind] = 1.0f; txtSizeArg[ind] = colSize*0.5f;
                                    ind++;
                                    lvNeed = ball.updates.sTraction.levelNeeded[(int)RollinBall.ElementTypes.Earth];
                                    txt[ind].SetText("Earth level " + lvNeed);
                                    txt[ind].SetColor(Color.Green); if (lvNeed > player.updateLevel[(int)RollinBall.ElementTypes.Earth]) txt[ind].SetColor(Color.Red);
                                    txtYposAddArg[ind] = 1.0f; txtSizeArg[ind] = colSize;
                                    ind++;
                                    txt[ind].SetText("or");
                                    txt[ind].SetColor(Color.White); txtYposAddArg[ind] = 1.0f; txtSizeArg[ind] = colSize*0.5f;
                                    ind++;
                                    lvNeed = ball.updates.sTraction.levelNeeded[(int)RollinBall.ElementTypes.Water];
                                    txt[ind].SetText("Water level " + lvNeed);
                                    txt[ind].SetColor(Color.Green); if (lvNeed > player.updateLevel[(int)RollinBall.ElementTypes.Water]) txt[ind].SetColor(Color.Red);
                                    txtYposAddArg[ind] = 1.0f; txtSizeArg[ind] = colSize;
                                    ind++;
                                    txt[ind].SetText("or");
                                    txt[ind].SetColor(Color.White); txtYposAddArg[ind] = 1.0f; txtSizeArg[ind] = colSize*0.5f;
                                    ind++;
                                    lvNeed = ball.updates.sTraction.levelNeeded[(int)RollinBall.ElementTypes.Wind];
                                    txt[ind].SetText("Wind level " + lvNeed);
                                    txt[ind].SetColor(Color.Green); if (lvNeed > player.updateLevel[(int)RollinBall.ElementTypes.Wind]) txt[ind].SetColor(Color.Red);
                                    txtYposAddArg[ind] = 1.0f; txtSizeArg[ind] = colSize;
                                    ind++;
                                    break;
                            }
                        }
                        numTextStringsToDisplaySide = ind;
                        isDisplayInfoAtSideLoadNewText = false;
                    }
                    else if (currentMenu == MenuType.Purchase)
                    {
                        // Upgrade panel. Rows 27 to 29 hold the essence readout and are written
                        // first; the main rows then restart at 0 and must stay below 27 to leave
                        // them intact. numTextStringsToDisplaySide counts only the main rows.
                        int ind = 27;
                        txt[ind].SetText("Elemental");
                        txtSizeArg[ind] = 0.5f;
                        ind++;
                        txt[ind].SetText(player.essence.ToString("N0"));
                        txtSizeArg[ind] = 1.2f;
                        ind++;
                        txt[ind].SetText("Essence");
                        txtSizeArg[ind] = 0.5f;
                        ind++;

                        ind = 0;
                        // Entries 0 to 3 are the four upgrades in energy, speedboost, grip, speed
                        // order. The entry index is also the index into updateLevel and, cast, the
                        // element passed to UpdateDescUpgrading and PriceUpdate, so this order
                        // must match the element enum.
                        if (currentEntry < 4)
                        {
                            string upgradeStr = "";
                            switch (currentEntry)
                            {
                                case 0:
                                    txt[ind].SetText("Energy current level");
                                    upgradeStr = "energy";
                                    break;
                                case 1:
                                    txt[ind].SetText("Speedboost current level");
                                    upgradeStr = "speedboost";
                                    break;
                                case 2:
                                    txt[ind].SetText("Grip current level");
                                    upgradeStr = "grip";
                                    break;
                                case 3:
                                    txt[ind].SetText("Speed current level");
                                    upgradeStr = "speed";
                                    break;
                            }
                            txtSizeArg[ind] = 0.5f;
                            txt[ind].SetColor(Color.White);
                            ind++;
                            txt[ind].SetText("");
                            txtSizeArg[ind] = 0.3f;
                            ind++;
                            txt[ind].SetText(player.updateLevel[currentEntry].ToString("N0"));
                            txtSizeArg[ind] = 3.0f;
                            txt[ind].SetColor(Color.White);
                            ind++;
                            txt[ind].SetText("");
                            txtSizeArg[ind] = 0.3f;
                            ind++;
                            txt[ind].SetText("Bonuses for upgrading " + upgradeStr + " are:");
                            txtSizeArg[ind] = 0.3f;
                            txtYposAddArg[ind] = 1.6f;
                            txt[ind].SetColor(Color.White);
                            ind++;
                            string[] elementalWeightsAfected = new string[0];
                            // UpdateDescUpgrading returns the bonus lines and, through the out
                            // parameter, the balance effects; both lists are printed one row each.
                            string[] updateDesc = ball.updates.UpdateDescUpgrading((RollinBall.ElementTypes)currentEntry, player, out elementalWeightsAfected);
                            for (int v = 0; v < updateDesc.Length; v++)
                            {
                                txt[ind].SetText(updateDesc[v]);
                                txt[ind].SetColor(Color.White);
                                txtSizeArg[ind] = 0.5f;
                                ind++;
                            }
                            txt[ind].SetText("");
                            txtSizeArg[ind] = 0.3f;
                            ind++;
                            txt[ind].SetText("Elemental balance effects when upgrading:");
                            txtSizeArg[ind] = 0.3f;
                            txtYposAddArg[ind] = 1.6f;
                            txt[ind].SetColor(Color.White);
                            ind++;
                            for (int v = 0; v < elementalWeightsAfected.Length; v++)
                            {
                                txt[ind].SetText(elementalWeightsAfected[v]);
                                txt[ind].SetColor(Color.White);
                                txtSizeArg[ind] = 0.5f;
                                ind++;
                            }
                            txt[ind].SetText("");
                            txtSizeArg[ind] = 0.3f;
                            ind++;

                            // Below the maximum level, the price of the next level comes from
                            // PriceUpdate at the current level and turns red when it exceeds the
                            // player's essence; at the maximum, a green "Max upgraded" replaces
                            // it. Example: at level 2 the row reads "Cost to upgrade to level 3"
                            // with PriceUpdate(element, 2).
                            if (player.updateLevel[currentEntry] < GameSetup.maxUpdateLevelPlayer)
                            {
                                txt[ind].SetText("Cost to upgrade to level " + (player.updateLevel[currentEntry] + 1).ToString("N0"));
                                txtSizeArg[ind] = 0.5f;
                                txt[ind].SetColor(Color.White);
                                ind++;
                                txt[ind].SetText("");
                                txtSizeArg[ind] = 0.3f;
                                ind++;
                                float uPr = ball.updates.PriceUpdate((RollinBall.ElementTypes)currentEntry, player.updateLevel[currentEntry]);
                                txt[ind].SetText(uPr.ToString("N0"));
                                txtSizeArg[ind] = 2.0f;
                                txt[ind].SetColor(Color.White);
                                if (ball.updates.PriceUpdate((RollinBall.ElementTypes)currentEntry, player.updateLevel[currentEntry]) > player.essence)
                                    txt[ind].SetColor(Color.Red);
                                ind++;
                                txt[ind].SetText("elemental essence");
                                txtSizeArg[ind] = 0.3f;
                                txt[ind].SetColor(Color.White);
                                ind++;
                            }
                            else
                            {
                                txt[ind].SetText("Max upgraded");
                                txtSizeArg[ind] = 1.0f;
                                txt[ind].SetColor(Color.Green);
                                ind++;
                            }
                        }

                        numTextStringsToDisplaySide = ind;
                        isDisplayInfoAtSideLoadNewText = false;
                    }
                }
            }


            // user input
            bool hasUserSelected = false;

            // Return selects once per press: isReturnPressed latches until the key is released. It
            // is ignored while a keyboard binding is being captured or a name typed, so Return can
            // be captured as a binding or confirm the name instead.
            if (state != null)
            {
                if (state[Key.Return])
                {
                    if (!isReturnPressed && !isKeyboardSetupWasPressed && !isEnterNameWasPressed)
                    {
                        isReturnPressed = true;
                        hasUserSelected = true;
                    }
                }
                else
                {
                    // On release, a pending keyboard-binding or name-entry request moves from its
                    // Pressed stage to its WasPressed stage. Capture and typing start only once
                    // the key that chose the entry is up, so that key is not recorded itself.
                    isReturnPressed = false;
                    if (isKeyboardSetupPressed)
                    {
                        isKeyboardSetupPressed = false;
                        isKeyboardSetupWasPressed = true;
                    }
                    else if (isEnterNamePressed)
                    {
                        isEnterNamePressed = false;
                        isEnterNameWasPressed = true;
                    }
                }
                // Escape calls BackMenu on every frame it is down and discards any selection made
                // this frame.
                if (state[Key.Escape])
                {
                    BackMenu(player);
                    hasUserSelected = false;
                }
            }
            // The left mouse button selects only when the cursor is over an entry or one of the
            // three side buttons, once per press. Releasing it moves a pending mouse-button
            // capture to its armed stage, like Return above.
            if (mouseKey.buttons[0])
            {
                if (isMouseOverEntry || isButtonBackOver || isButtonUpOver || isButtonDownOver)
                {
                    if (!isButton0Pressed && !isMouseSetupWasPressed)
                    {
                        isButton0Pressed = true;
                        hasUserSelected = true;
                    }
                }
            }
            else
            {
                isButton0Pressed = false;
                if (isMouseSetupPressed)
                {
                    isMouseSetupPressed = false;
                    isMouseSetupWasPressed = true;
                }
            }
            // Joystick button 3 confirms, latched in the same way; its release arms a pending
            // joystick-button capture.
            if (joystick.buttons[3])
            {
                if (!isStickOkPressed && !isJoystickSetupWasPressed)
                {
                    isStickOkPressed = true;
                    hasUserSelected = true;
                }
            }
            else
            {
                isStickOkPressed = false;
                if (isJoystickSetupPressed)
                {
                    isJoystickSetupPressed = false;
                    isJoystickSetupWasPressed = true;
                }
            }
            #region male name enter
            // Player-file deletion: holding LeftShift and Delete starts a countdown at 4.0; each
            // held frame lowers timeUntilDelete by counter.dt and reloads the side panel to show
            // it. Releasing either key cancels. Once it drops below 0, the hovered file is
            // deleted, but only for real profile entries and never for the new-player entry.
            if (currentMenu == MenuType.PlayerSelect)
            {
                if (KeyboardHandler.state != null)
                {
                    if (KeyboardHandler.state[Key.LeftShift] && KeyboardHandler.state[Key.Delete])
                    {
                        bool isExecute = false;
                        if (isDeleteingFile)
                        {
                            isDisplayInfoAtSideLoadNewText = true;
                            timeUntilDelete -= counter.dt;

                            if (timeUntilDelete < 0.0f)
                                isExecute = true;
                        }
                        else
                        {
                            isDeleteingFile = true;
                            isDisplayInfoAtSideLoadNewText = true;
                            timeUntilDelete = 4.0f;
                        }

                        if (isExecute && currentEntry < nPlayerFiles) // the last entry is "New player", not a file
                        {

                            string fullName = GameSetup.appDatapath + "/" + GameSetup.playerPath + "/" +
                                playerFileNames[currentEntry];
                            // A file that is already gone is skipped; a failed delete writes the
                            // error into the first two side rows and clears the reload flag. The
                            // player list is rebuilt either way.
                            try
                            {
                                if (System.IO.File.Exists(fullName))
                                {
                                    System.IO.File.Delete(fullName);
                                }
                                SoundHandler.PlaySound(SoundHandler.SoundType.energyUp);
                            }
                            catch (Exception e)
                            {
                                txt[0].SetText("Unable to delete player");
                                txt[1].SetText(e.Message);
                                isDisplayInfoAtSideLoadNewText = false;
                            }

                            SetupPlayerSelectMenu();
                        }
                    }
                    else
                    {
                        if (isDeleteingFile)
                            isDisplayInfoAtSideLoadNewText = true;
                        isDeleteingFile = false;
                    }
                }


                // Name entry: the new-player button's text is the edit buffer and ends with "_" as
                // a cursor. Escape cancels and restores the label.
                if (isEnterNameWasPressed)
                {
                    if (state != null)
                    {
                        if (state[Key.Escape])
                        {
                            SoundHandler.PlaySound(SoundHandler.SoundType.clickSelect);
                            buttons[entriesInd[nPlayerFiles]].textObject.SetText("New player");
                            isEnterNameWasPressed = false;
                            isNameAlreadyExists = false;
                        }
                        else if (state[Key.Return])
                        {
                            SoundHandler.PlaySound(SoundHandler.SoundType.clickSelect);

                            // Return confirms: the cursor is removed, and a non-empty name is
                            // accepted only when no "<name>.plr" exists in the player folder. The
                            // new profile is created, saved and made current with a fresh Score.
                            string extractTxt = buttons[entriesInd[nPlayerFiles]].textObject.textString;
                            extractTxt = extractTxt.Remove(extractTxt.Length - 1);

                            if (extractTxt.Length > 0)
                            {
                                bool test = System.IO.File.Exists(GameSetup.appDatapath + "/" + GameSetup.playerPath + "/" +
                                    extractTxt + ".plr");
                                if (!test)
                                {
                                    isNameAlreadyExists = false;
                                    buttons[entriesInd[nPlayerFiles]].textObject.SetText(extractTxt + "_");

                                    // The ref player is replaced, so the caller gets the new
                                    // profile; currentTrack and the class field currentCoarse are
                                    // set from the levels for it.
                                    player = new PlayerData();
                                    player.name = extractTxt;
                                    player.CheckCurrent(levels);
                                    currentTrack = Track.CurrentLevel(levels, player);
                                    currentCoarse = Track.CurrentCoarse(levels, player);
                                    bool isOk = player.SaveToFile();

                                    scoreObj = new Score();

                                    isEnterNameWasPressed = false;
                                    // isReturnPressed is set so the Return that confirmed the name
                                    // does not also select in the main menu; the cursor is moved
                                    // to its first entry.
                                    isReturnPressed = true;

                                    currentEntry = 0;
                                    PositionMouseAtEntry(parent);

                                    SetupMainMenu(player, levels);
                                }
                                else
                                {
                                    // A taken name keeps typing active and reloads the side panel,
                                    // which then shows the red warning.
                                    isNameAlreadyExists = true;
                                    isDisplayInfoAtSideLoadNewText = true;
                                }
                            }
                        }
                        else if (state[Key.Back] || state[Key.Delete])
                        {
                            // Backspace or Delete removes the last character before the cursor,
                            // once per press. Example: "Bob_" is cut by two characters to "Bo" and
                            // gets the cursor back as "Bo_". A buffer of just "_" is left alone.
                            string extractTxt = buttons[entriesInd[nPlayerFiles]].textObject.textString;
                            if (extractTxt.Length > 1)
                            {
                                if (!isEnterDelKeyPressed)
                                {
                                    SoundHandler.PlaySound(SoundHandler.SoundType.clickMove);
                                    isEnterDelKeyPressed = true;
                                    extractTxt = extractTxt.Remove(extractTxt.Length - 2);
                                    buttons[entriesInd[nPlayerFiles]].textObject.SetText(extractTxt + "_");
                                }
                            }
                            isNameAlreadyExists = false;
                        }
                        else if (buttons[entriesInd[nPlayerFiles]].textObject.textString.Length < 20)
                        {
                            // Typing is allowed while the buffer, cursor included, is shorter than
                            // 20, so a name can reach 19 characters. Only single-character results
                            // from IsAnyKeyPressed are inserted before the cursor;
                            // isEnterNameKeyWasPressed latches until no such key is down, so one
                            // press adds one character. Reaching this branch also releases the
                            // delete latch.
                            isEnterDelKeyPressed = false;
                            string returnString;
                            bool anyKeyPressed = KeyboardHandler.IsAnyKeyPressed(out returnString);
                            if (anyKeyPressed && returnString.Length == 1)
                            {
                                if (!isEnterNameKeyWasPressed)
                                {
                                    SoundHandler.PlaySound(SoundHandler.SoundType.clickMove);
                                    isEnterNameKeyWasPressed = true;

                                    string extractTxt = buttons[entriesInd[nPlayerFiles]].textObject.textString;
                                    extractTxt = extractTxt.Remove(extractTxt.Length - 1);
                                    buttons[entriesInd[nPlayerFiles]].textObject.SetText(extractTxt + returnString + "_");
                                    isNameAlreadyExists = false;
                                }
                            }
                            else
                                isEnterNameKeyWasPressed = false;
                        }
                    }
                }
            }
            #endregion male name enter

            #region read keyboard entry

            // Keyboard capture: while armed, ChangeKeyToPressed binds the next key to the action
            // whose index equals currentEntry (entries 0 to 11). On success Return is latched as
            // pressed so it cannot select at once, the setup is saved and the controller menu is
            // rebuilt to show the new binding.
            if (isKeyboardSetupWasPressed)
            {
                bool isOk = KeyboardHandler.ChangeKeyToPressed((KeyboardHandler.Keys)currentEntry);
                if (isOk)
                {
                    isReturnPressed = true;
                    isKeyboardSetupWasPressed = false;
                    SoundHandler.PlaySound(SoundHandler.SoundType.clickSelect);
                    GameSetup.SaveSetup(GameSetup.setupFilename, joystick, mouse);
                    SetupControllerMenu(mouse, joystick);
                }
            }
            #endregion read keyboard entry
            #region read mouse entry

            if (currentMenu == MenuType.ControllerSetup)
            {
                // Escape cancels any armed capture in the controller menu.
                if (isKeyboardSetupWasPressed || isJoystickSetupWasPressed || isMouseSetupWasPressed)
                    if (state != null)
                        if (state[Key.Escape])
                        {
                            SoundHandler.PlaySound(SoundHandler.SoundType.clickSelect);
                            isKeyboardSetupWasPressed = false;
                            isJoystickSetupWasPressed = false;
                            isMouseSetupWasPressed = false;
                        }


                // A keyboard capture still armed after the Escape check is attempted here with the
                // same steps.
                if (isKeyboardSetupWasPressed)
                {
                    bool isOk = KeyboardHandler.ChangeKeyToPressed((KeyboardHandler.Keys)currentEntry);
                    if (isOk)
                    {
                        isReturnPressed = true;
                        isKeyboardSetupWasPressed = false;
                        SoundHandler.PlaySound(SoundHandler.SoundType.clickSelect);
                        GameSetup.SaveSetup(GameSetup.setupFilename, joystick, mouse);
                        SetupControllerMenu(mouse, joystick);
                    }
                }

                // Mouse capture maps entries 12 to 21 to MouseKeyboardHandler.Action values,
                // skipping values 2 and 3: entry 12 gives 0, 13 gives 1, 14 gives 4 and 21 gives
                // 11. On success the left button is latched so the capturing click does not select
                // as well.
                if (isMouseSetupWasPressed)
                {
                    int n = (currentEntry - 12);
                    if (currentEntry >= 14)
                        n += 2;
                    bool isOk = mouse.ChangeButtonToPressed((MouseKeyboardHandler.Action)n);
                    if (isOk)
                    {
                        isButton0Pressed = true;
                        isMouseSetupWasPressed = false;
                        SoundHandler.PlaySound(SoundHandler.SoundType.clickSelect);
                        GameSetup.SaveSetup(GameSetup.setupFilename, joystick, mouse);
                        SetupControllerMenu(mouse, joystick);
                    }
                }


                // Joystick capture maps entries 22 to 31 to JoystickHandler.Action values n + 1,
                // skipping two values: entry 22 gives 1, 23 gives 2, 24 gives 5 and 31 gives 12.
                // On success the confirm button is latched.
                if (isJoystickSetupWasPressed)
                {
                    int n = (currentEntry - 22);
                    if (currentEntry >= 24)
                        n += 2;
                    JoystickHandler.Action switchAsign = (JoystickHandler.Action)(n + 1);
                    bool isOk = joystick.ChangeButtonToPressed(switchAsign);
                    if (isOk)
                    {
                        isStickOkPressed = true;
                        isJoystickSetupWasPressed = false;
                        SoundHandler.PlaySound(SoundHandler.SoundType.clickSelect);
                        GameSetup.SaveSetup(GameSetup.setupFilename, joystick, mouse);
                        SetupControllerMenu(mouse, joystick);
                    }
                }

            }
            #endregion read mouse entry

            #region unlocking sequence 
            /////////////////////////// unlocking sequence /////////////////////////////
            /////////////////////////// unlocking sequence /////////////////////////////
            /////////////////////////// unlocking sequence /////////////////////////////

            // course select menu
            if (currentMenu == MenuType.CourseSelect)
            {
                // Course unlock animation, one course at a time from newlyUnlockedCourses. Each
                // takes until counter.dt adds up to 4.5: the unlock sound plays on its first
                // frame, the selection is forced onto the course, and unlockingAlpha rises from
                // 0.4 by 0.8 over the 4.5, capped at 1. Example: 2.25 in gives 0.8; the cap is
                // reached at 2.8125.
                if (newlyUnlockedCourses.Length > 0)
                {
                    // setup unlocking sequence
                    float unlockTime = 4.5f;

                    // find index of course
                    int entryIndex = -1;
                    // The head of the list is matched by reference against courses within the
                    // menu's entry count; if it is not in the menu, the sequence ends and the list
                    // is emptied.
                    for (int n = 0; n < entriesInd.Length; n++)
                    {
                        if (newlyUnlockedCourses[0] == courses[n])
                        {
                            entryIndex = n;
                            break;
                        }
                    }

                    if (entryIndex < 0)
                    {
                        isAllInMenuUnlocked = true;
                        isUnlocking = false;
                        newlyUnlockedCourses = new RaceArea[0];
                    }
                    else
                    {
                        // do unlocking of course and display new course
                        isUnlocking = true;

                        // play sound
                        if (unlockedCounter == 0.0f)
                        {
                            SoundHandler.PlaySound(SoundHandler.SoundType.unlock);
                        }

                        forceMoveToInd = entryIndex;
                        unlockingAlpha = 0.4f + ((unlockedCounter / unlockTime) * 0.8f);
                        if (unlockingAlpha > 1.0f)
                            unlockingAlpha = 1.0f;
                    }

                    unlockedCounter += counter.dt;
                    // When time is up the head is dropped from the list, its entry unblocked and
                    // the counter reset for the next course; the unlock is then stored in the
                    // profile and saved.
                    if (unlockedCounter > unlockTime && entryIndex >= 0)
                    {
                        RaceArea[] newCourses = new RaceArea[newlyUnlockedCourses.Length - 1];
                        for (int n = 1; n < newlyUnlockedCourses.Length; n++)
                        {
                            newCourses[n - 1] = newlyUnlockedCourses[n];
                        }

                        newlyUnlockedCourses = newCourses;

                        isBlocked[entryIndex] = false;
                        unlockedCounter = 0.0f;

                        // save unlocked-state to file
                        player.SetCourseAsUnlocked(courses[entryIndex].name);
                        player.SaveToFile();
                    }

                }
                else
                {
                    isUnlocking = false;
                }

            }

            // event select menu
            if (currentMenu == MenuType.EventSelect)
            {
                // Event unlocks work the same way, but each round picks, among newly unlocked
                // events that appear in this course's menu, the one with the fewest starsNeeded;
                // on a tie the first found in newlyUnlockedEvents wins. When time is up that one
                // is removed and the others keep their order.
                if (newlyUnlockedEvents.Length > 0)
                {
                    // setup unlocking sequence
                    float unlockTime = 4.5f;

                    // find index of event with lowest number of needed stars to unlock
                    int entryIndex = -1;
                    int selectedInd = -1;
                    int lowestRequired = Int32.MaxValue;
                    for (int n = 0; n < newlyUnlockedEvents.Length; n++)
                    {
                        for (int nn = 0; nn < entriesInd.Length; nn++)
                        {
                            if (newlyUnlockedEvents[n] == currentCourse.events[nn])
                            {
                                if (currentCourse.events[nn].starsNeeded < lowestRequired)
                                {
                                    entryIndex = nn;
                                    selectedInd = n;
                                    lowestRequired = currentCourse.events[nn].starsNeeded;
                                }
                            }
                        }
                    }

                    // No newly unlocked event in this course's menu ends the animation.
                    if (entryIndex < 0)
                    {
                        isAllInMenuUnlocked = true;
                        isUnlocking = false;
                    }
                    else
                    {
                        // do unlocking of event and display new event
                        isUnlocking = true;

                        // play sound
                        if (unlockedCounter == 0.0f)
                        {
                            SoundHandler.PlaySound(SoundHandler.SoundType.unlock);
                        }

                        forceMoveToInd = entryIndex;
                        unlockingAlpha = 0.4f + ((unlockedCounter / unlockTime) * 0.8f);
                        if (unlockingAlpha > 1.0f)
                            unlockingAlpha = 1.0f;
                    }

                    unlockedCounter += counter.dt;
                    if (unlockedCounter > unlockTime && entryIndex >= 0)
                    {
                        RaceEvent[] newEvents = new RaceEvent[newlyUnlockedEvents.Length - 1];
                        int indexCounter = 0;
                        for (int n = 0; n < newlyUnlockedEvents.Length; n++)
                        {
                            if (n != selectedInd)
                            {
                                newEvents[indexCounter] = newlyUnlockedEvents[n];
                                indexCounter++;
                            }
                        }

                        newlyUnlockedEvents = newEvents;

                        isBlocked[entryIndex] = false;
                        unlockedCounter = 0.0f;

                        // save unlocked-state to file
                        player.SetEventAsUnlocked(currentCourse.events[entryIndex].name);
                        player.SaveToFile();
                    }

                }
                else
                {
                    isUnlocking = false;
                }

            }

            #endregion unlocking sequence
            #region player choice

            // Element loop sounds while choosing: the hovered element's loop is started if silent,
            // faded up (to 20 for Fire and Water, 25 for Wind and Earth) and pitched; the other
            // three fade away.
            if (currentMenu == MenuType.Alignment)
            {
                // pitch of the element sounds follows slow-motion and being under water
                float freq = 44100.0f;
                // Pitch starts at 44100 and is scaled by 0.25 + 2·zoomOutTimeDelayFactor during
                // slow motion or a zoom-out, then halved when the camera is below the water
                // height. Example: a factor of 0.1 gives 0.45 × 44100 = 19845, and 9922 under
                // water.
                if (counter.isTimeSlowDown || counter.isZoomOutEvent)
                {
                    freq *= 0.25f + counter.zoomOutTimeDelayFactor * 2.0f;
                }
                if (camera.pos.Y < GameSetup.waterHeight)
                {
                    freq *= 0.5f;
                }
                int freqInt = (int)freq;

                if (ball.element == RollinBall.ElementTypes.Fire)
                {
                    if (!SoundHandler.IsPlaying(SoundHandler.SoundType.fire))
                    {
                        SoundHandler.PlayLoopingSound(SoundHandler.SoundType.fire);
                    }
                    SoundHandler.FadeUp(SoundHandler.SoundType.fire, 20, counter.dtTrue);
                    SoundHandler.SetFreq(SoundHandler.SoundType.fire, freqInt);
                }
                else
                {
                    if (SoundHandler.IsPlaying(SoundHandler.SoundType.fire))
                    {
                        SoundHandler.FadeAway(SoundHandler.SoundType.fire, counter.dtTrue);
                    }
                }
                if (ball.element == RollinBall.ElementTypes.Water)
                {
                    if (!SoundHandler.IsPlaying(SoundHandler.SoundType.water))
                    {
                        SoundHandler.PlayLoopingSound(SoundHandler.SoundType.water);
                    }
                    SoundHandler.FadeUp(SoundHandler.SoundType.water, 20, counter.dtTrue);
                    SoundHandler.SetFreq(SoundHandler.SoundType.water, freqInt);
                }
                else
                {
                    if (SoundHandler.IsPlaying(SoundHandler.SoundType.water))
                    {
                        SoundHandler.FadeAway(SoundHandler.SoundType.water, counter.dtTrue);
                    }
                }
                if (ball.element == RollinBall.ElementTypes.Wind)
                {
                    if (!SoundHandler.IsPlaying(SoundHandler.SoundType.wind))
                    {
                        SoundHandler.PlayLoopingSound(SoundHandler.SoundType.wind);
                    }
                    SoundHandler.FadeUp(SoundHandler.SoundType.wind, 25, counter.dtTrue);
                    SoundHandler.SetFreq(SoundHandler.SoundType.wind, freqInt);
                }
                else
                {
                    if (SoundHandler.IsPlaying(SoundHandler.SoundType.wind))
                    {
                        SoundHandler.FadeAway(SoundHandler.SoundType.wind, counter.dtTrue);
                    }
                }
                if (ball.element == RollinBall.ElementTypes.Earth)
                {
                    if (!SoundHandler.IsPlaying(SoundHandler.SoundType.earth))
                    {
                        SoundHandler.PlayLoopingSound(SoundHandler.SoundType.earth);
                    }
                    SoundHandler.FadeUp(SoundHandler.SoundType.earth, 25, counter.dtTrue);
                    SoundHandler.SetFreq(SoundHandler.SoundType.earth, freqInt);
                }
                else
                {
                    if (SoundHandler.IsPlaying(SoundHandler.SoundType.earth))
                    {
                        SoundHandler.FadeAway(SoundHandler.SoundType.earth, counter.dtTrue);
                    }
                }
            }


            // Choice-menu sparks for Alignment and Purchase, plus the extra purchase sparks.
            if (currentMenu == MenuType.Alignment || currentMenu == MenuType.Purchase)
            {
                ReleaseChoiceMenuSparks(rand, counter, player);
            }

            if (currentMenu == MenuType.Purchase)
            {
                ReleasePurchaseMenuSparks(rand, counter, player);
            }


            // Each upgrade's sparksCounter decays by 0.25 per unit of counter.dt after a purchase
            // sets it to 1, reaching 0 after 4 units.
            for (int v = 0; v < 4; v++)
            {
                if (sparksCounter[v] > 0.0f)
                {
                    sparksCounter[v] -= counter.dt * 0.25f;
                    if (sparksCounter[v] < 0.0f)
                        sparksCounter[v] = 0.0f;
                }
            }

            // sparks at the pointer
            if (isMouseOverEntry)
            {
                // Pointer sparks over the hovered entry: rand·counter.dt·70 per frame, about 35
                // per unit on average. During an unlock, counter.dt·1500·(1 − t/4.5) is added,
                // falling from about 1500 per unit at the start to none at 4.5, and lifetime0 is 2
                // instead of 1.
                float chance = (float)rand.NextDouble() * counter.dt * 70.0f;

                if (isUnlocking)
                {
                    chance += counter.dt * 1500.0f * (1.0f - (unlockedCounter / 4.5f));
                    menuSparks0.lifetime0 = 2.0f;
                }
                else
                {
                    menuSparks0.lifetime0 = 1.0f;
                }
                // Fractional counts are settled by chance as in the Purchase bubbles: the whole
                // part always, one more with probability equal to the fraction.
                int ncn = (int)FMath.Floor(chance);
                if ((float)rand.NextDouble() <= (chance - (float)ncn))
                {
                    ncn++;
                }
                ColorValue col = new ColorValue(255, 255, 255);
                // Blocked entries give red sparks, except during the unlock animation.
                if (isBlocked[currentEntry] && !isUnlocking)
                    col = new ColorValue(255, 12, 10);

                for (int n = 0; n < ncn; n++)
                {
                    // Sparks start at random points inside the hovered entry's rectangle from the
                    // hit test, divided by the window size into fractions and mapped to clip space
                    // with y flipped. Speed is up to 0.4, scaled up to twice that at the start of
                    // an unlock.
                    Vector3 aPos = new Vector3(xpos[currentEntry] / (float)GameSetup.windowSizeX + (float)rand.NextDouble() * dx[currentEntry] / (float)GameSetup.windowSizeX,
                        ypos[currentEntry] / (float)GameSetup.windowSizeY + (float)rand.NextDouble() * dy[currentEntry] / (float)GameSetup.windowSizeY,
                        0.0f);
                    aPos.X = aPos.X * 2.0f - 1.0f;
                    aPos.Y = (1.0f - aPos.Y) * 2.0f - 1.0f;
                    float speed = (float)rand.NextDouble() * 0.4f;
                    if (isUnlocking)
                        speed *= 1.0f + (1.0f * (1.0f - (unlockedCounter / 4.5f)));
                    float angle = (float)rand.NextDouble() * FMath.PI * 2.0f;
                    Vector3 aSpeed = new Vector3(speed * FMath.Sin(angle), speed * FMath.Cos(angle), 0.0f);

                    menuSparks0.AddSparkNormalTime(aPos, aSpeed, col, rand, counter);
                }
            }
            else
            {
                // Away from entries the sparks trail the cursor at rand·counter.dt·80 per frame,
                // about 40 per unit, four times as many and three times as fast while any mouse,
                // joystick or keyboard input is down.
                float chance = (float)rand.NextDouble() * counter.dt * 80.0f;
                int ncn = (int)FMath.Floor(chance);
                if ((float)rand.NextDouble() <= (chance - (float)ncn))
                {
                    ncn++;
                }

                bool isPressed = (mouse.IsAnyButtonPressed() || joystick.IsAnyButtonPressed() || KeyboardHandler.IsAnyKeyPressed());
                if (isPressed)
                    ncn *= 4;

                ColorValue col = new ColorValue(161, 144, 107);
                for (int n = 0; n < ncn; n++)
                {
                    // Cursor pixels map to clip space as x = mX/W·2 − 1 and y = 1 − 2·mY/H.
                    // Example: the window centre gives (0, 0) and the top-left corner (−1, 1).
                    Vector3 aPos = new Vector3((float)mX / (float)GameSetup.windowSizeX * 2.0f - 1.0f,
                        (2.0f - (float)mY / (float)GameSetup.windowSizeY * 2.0f - 1.0f),
                        0.0f);
                    float speed = (float)rand.NextDouble() * 0.2f;
                    if (isPressed)
                        speed *= 3.0f;
                    float angle = (float)rand.NextDouble() * FMath.PI * 2.0f;
                    Vector3 aSpeed = new Vector3(speed * FMath.Sin(angle), speed * FMath.Cos(angle), 0.0f);

                    menuSparks0.AddSparkNormalTime(aPos, aSpeed, col, rand, counter);
                }
            }

            // Back button: isWasButtonBackPressed keeps last frame's state, so BackMenu runs only
            // on the frame a press starts. A selection made over the button is consumed, so it
            // cannot also activate the hovered entry.
            isWasButtonBackPressed = isButtonBackPressed;
            if (isButtonBack)
            {
                if (isButtonBackOver && hasUserSelected)
                {
                    isButtonBackPressed = true;
                    hasUserSelected = false;
                }
                else
                    isButtonBackPressed = false;
            }

            if (isButtonBackPressed && !isWasButtonBackPressed)
            {
                BackMenu(player);
            }



            isWasButtonUpPressed = isButtonUpPressed;
            if (isButtonUp)
            {
                if (isButtonUpOver && hasUserSelected)
                {
                    isButtonUpPressed = true;
                    hasUserSelected = false;
                }
                else
                    isButtonUpPressed = false;
            }

            // Scroll-up button: a press lowers the target by 0.3 and pushes the speed down by 0.6,
            // snapping to the top below 0.1.
            if (isButtonUpPressed && !isWasButtonUpPressed)
            {
                scrollSpeed -= 0.6f;
                wantedScrollPosition -= 0.3f;
                if (wantedScrollPosition < 0.1f)
                    wantedScrollPosition = 0.0f;
            }


            isWasButtonDownPressed = isButtonDownPressed;
            if (isButtonDown)
            {
                if (isButtonDownOver && hasUserSelected)
                {
                    isButtonDownPressed = true;
                    hasUserSelected = false;
                }
                else
                    isButtonDownPressed = false;
            }

            // Scroll-down button: a press raises the target by 0.3 and sets the speed to 0.6, the
            // spring's limit.
            if (isButtonDownPressed && !isWasButtonDownPressed)
            {
                wantedScrollPosition += 0.3f;
                scrollSpeed = 0.6f;
            }

            // A selection on a blocked entry plays the fail click at volume 25. Selections are
            // then discarded on blocked entries, during an unlock and while a slide-out is under
            // way; currentEntry must be a valid index into isBlocked here.
            if (hasUserSelected)
            {
                if (isBlocked[currentEntry])
                {
                    SoundHandler.Volume(SoundHandler.SoundType.clickFail, 25.0f);
                    SoundHandler.PlaySound(SoundHandler.SoundType.clickFail);
                }
            }

            if (isBlocked[currentEntry] || isUnlocking || bringDownMenuCounter > 0.0f)
                hasUserSelected = false;

            // Accepted selection: a click sound, a button quake on the camera that also jolts the
            // scroll spring, and 200 sparks scattered over the chosen button.
            if (hasUserSelected)
            {
                SoundHandler.Volume(SoundHandler.SoundType.clickSelect);
                SoundHandler.PlaySound(SoundHandler.SoundType.clickSelect);

                camera.QuakeButtons(0.7f, 0.3f);

                for (int n = 0; n < 200; n++)
                {
                    // Here the button's sizeX and sizeY are added as screen fractions directly,
                    // while the position is divided by the window size first.
                    Vector3 aPos = new Vector3(xpos[currentEntry] / (float)GameSetup.windowSizeX + (float)rand.NextDouble() * buttons[entriesInd[currentEntry]].sizeX,
                        ypos[currentEntry] / (float)GameSetup.windowSizeY + (float)rand.NextDouble() * buttons[entriesInd[currentEntry]].sizeY,
                        0.0f);
                    aPos.X = aPos.X * 2.0f - 1.0f;
                    aPos.Y = (1.0f - aPos.Y) * 2.0f - 1.0f;
                    float speed = (float)rand.NextDouble() * 0.4f;
                    float angle = (float)rand.NextDouble() * FMath.PI * 2.0f;
                    Vector3 aSpeed = new Vector3(speed * FMath.Sin(angle), speed * FMath.Cos(angle), 0.0f);

                    ColorValue col = new ColorValue(115, 103, 75);
                    menuSparks0.AddSparkNormalTime(aPos, aSpeed, col, rand, counter);

                }


                // Selection handling per menu. Most entries switch menus through
                // bringDownMenuCounter and bringUpMenu; others change a setting, save it and
                // rebuild the current menu in place.
                if (currentMenu == MenuType.Setup)
                {
                    // Settings menu: entries 0 to 3 open the controller, audio, video and game
                    // settings. Entry 4 goes back to the in-game or main menu, depending on where
                    // the settings were opened from, with the cursor moved to the first entry.
                    if (currentEntry == 0)
                    {
                        bringDownMenuCounter = 1.0f;
                        bringUpMenu = MenuType.ControllerSetup;
                    }
                    if (currentEntry == 1)
                    {
                        bringDownMenuCounter = 1.0f;
                        bringUpMenu = MenuType.AudioSetup;
                    }
                    if (currentEntry == 2)
                    {
                        bringDownMenuCounter = 1.0f;
                        bringUpMenu = MenuType.VideoSetup;
                    }
                    if (currentEntry == 3)
                    {
                        bringDownMenuCounter = 1.0f;
                        bringUpMenu = MenuType.GameSetup;
                    }
                    if (currentEntry == 4)
                    {
                        currentEntry = 0;
                        PositionMouseAtEntry(parent);

                        if (isInGameMenu)
                        {
                            bringDownMenuCounter = 1.0f;
                            bringUpMenu = MenuType.InGame;
                        }
                        else
                        {
                            bringDownMenuCounter = 1.0f;
                            bringUpMenu = MenuType.Main;
                        }
                    }

                }
                else if (currentMenu == MenuType.SuperAbilityChoice)
                {
                    // Choosing an ability unlocks slot currentEntry, records that the last played
                    // event has granted its ability, saves, and moves on to the upgrade menu.
                    if (currentEntry < 4)
                    {
                        player.isSpecialAbilityUnlocked[currentEntry] = true;
                        player.RaceUnlockedSpecAb(lastEventPlayed);

                        player.SaveToFile();

                        bringDownMenuCounter = 1.0f;

                        bringUpMenu = MenuType.Purchase;
                    }

                }
                else if (currentMenu == MenuType.SuperAbilityView)
                {
                    // In view mode picking an ability only shows its details: the side panel
                    // reloads at once from a counter of 0, and infoAtSideIndex keeps which ability
                    // was picked. Entry 4 continues to the element choice.
                    if (currentEntry < 4)
                    {
                        isDisplayInfoAtSideLoadNewText = true;
                        displayInfoAtSideCounter = 0.0f;
                        isDisplayInfoAtSide = true;
                        displayInfoAtSideEntryInd = 0;

                        infoAtSideIndex = currentEntry;
                    }
                    if (currentEntry == 4)
                    {
                        bringDownMenuCounter = 1.0f;

                        bringUpMenu = MenuType.Alignment;
                    }
                }
                else if (currentMenu == MenuType.Purchase)
                {
                    // Entries 0 to 3 buy one level of the matching upgrade, unless it is
                    // full-version-only in a limited build, which opens the advert instead. The
                    // price at the current level is taken from essence before the level rises, so
                    // buying at level 2 charges PriceUpdate(element, 2).
                    if (currentEntry < 4)
                    {
                        if (isOnlyInFullVersion[currentEntry] && !GameSetup.isFullVersion)
                        {
                            bringDownMenuCounter = 1.0f;
                            bringUpMenu = MenuType.FullVersionAd;
                        }
                        else
                        {
                            player.essence -= ball.updates.PriceUpdate((RollinBall.ElementTypes)currentEntry, player.updateLevel[currentEntry]);
                            player.updateLevel[currentEntry]++;
                            // The bought upgrade's sparksCounter restarts at 1, and the element's
                            // start sound plays at volume 60 and frequency 44100.
                            sparksCounter[currentEntry] = 1.0f;
                            switch (currentEntry)
                            {
                                case 0:
                                    SoundHandler.Volume(SoundHandler.SoundType.startfire, 60.0f);
                                    SoundHandler.SetFreq(SoundHandler.SoundType.startfire, 44100);
                                    SoundHandler.PlaySound(SoundHandler.SoundType.startfire);
                                    break;
                                case 1:
                                    SoundHandler.Volume(SoundHandler.SoundType.startwater, 60.0f);
                                    SoundHandler.SetFreq(SoundHandler.SoundType.startwater, 44100);
                                    SoundHandler.PlaySound(SoundHandler.SoundType.startwater);
                                    break;
                                case 2:
                                    SoundHandler.Volume(SoundHandler.SoundType.startearth, 60.0f);
                                    SoundHandler.SetFreq(SoundHandler.SoundType.startearth, 44100);
                                    SoundHandler.PlaySound(SoundHandler.SoundType.startearth);
                                    break;
                                case 3:
                                    SoundHandler.Volume(SoundHandler.SoundType.startwind, 60.0f);
                                    SoundHandler.SetFreq(SoundHandler.SoundType.startwind, 44100);
                                    SoundHandler.PlaySound(SoundHandler.SoundType.startwind);
                                    break;
                            }

                            // isNoKilLSparks is raised only for the duration of the SetupPurchases
                            // call that rebuilds the menu after a purchase.
                            isNoKilLSparks = true;

                            SetupPurchases(player, ball);

                            isNoKilLSparks = false;
                        }
                    }
                    else if (currentEntry == 5)
                    {
                        // Entry 5 leaves the shop: the profile is saved, and if an area is newly
                        // unlocked, course select is queued and the cutscene of the first matching
                        // area is started with its flag saved, so the course select setup does not
                        // start it again. Without new areas it goes to event select.
                        bringDownMenuCounter = 1.0f;
                        player.SaveToFile();

                        RaceArea[] newAreas;
                        RaceEvent[] newEvents;
                        player.CheckForUnlocked(courses, out newAreas, out newEvents);

                        if (newAreas.Length > 0)
                        {
                            bringUpMenu = MenuType.CourseSelect;
                            for (int n = 0; n < newAreas.Length; n++)
                            {
                                if (newAreas[n].name == GameSetup.areaNames[1])
                                {
                                    Intro.InitCutScenePart2(counter, camera, menuTrack, wide, volcanoSmoke, snowing);
                                    player.isHasShowCutScene[8] = true;
                                    player.SaveToFile();
                                    break;
                                }
                                else if (newAreas[n].name == GameSetup.areaNames[2])
                                {
                                    Intro.InitCutScenePart3(counter, camera, menuTrack, wide, volcanoSmoke, snowing);
                                    player.isHasShowCutScene[9] = true;
                                    player.SaveToFile();
                                    break;
                                }
                                else if (newAreas[n].name == GameSetup.areaNames[3])
                                {
                                    Intro.InitCutScenePart4(counter, camera, menuTrack, wide, volcanoSmoke, snowing);
                                    player.isHasShowCutScene[10] = true;
                                    player.SaveToFile();
                                    break;
                                }
                            }
                        }
                        else
                        {
                            bringUpMenu = MenuType.EventSelect;
                        }
                    }
                    else if (currentEntry == 4)
                    {
                        // Entry 4 puts the upgrade levels back to the StoreUpdates snapshot taken
                        // on entering the shop and rebuilds the menu.
                        player.RestoreUpdates();
                        SetupPurchases(player, ball);
                    }
                }
                else if (currentMenu == MenuType.PlayerSelect)
                {
                    // Picking a profile loads it from its file, sets the current track and
                    // currentCoarse from the levels for it, starts a fresh Score, prepares the
                    // help texts for the current controls and hides them, then goes to the main
                    // menu.
                    if (currentEntry < nPlayerFiles)
                    {
                        player = new PlayerData(GameSetup.appDatapath + "/" + GameSetup.playerPath + "/" +
                                playerFileNames[currentEntry]);

                        player.CheckCurrent(levels);
                        currentTrack = Track.CurrentLevel(levels, player);
                        currentCoarse = Track.CurrentCoarse(levels, player);

                        scoreObj = new Score();

                        counter.SetHelpTexts(joystick, mouse, player);
                        counter.HelpTextsOff();

                        bringDownMenuCounter = 1.0f;
                        bringUpMenu = MenuType.Main;
                    }
                    else if (currentEntry == nPlayerFiles)
                    {
                        // The new-player entry starts name entry with an empty buffer shown as
                        // "_"; typing is armed on the first frame Return is up.
                        isEnterNamePressed = true;
                        buttons[entriesInd[nPlayerFiles]].textObject.SetText("_");
                    }
                }
                else if (currentMenu == MenuType.MadeChanges)
                {
                    // Confirming the changes saves the setup, starts a 1.0 unblank, sets isExit
                    // and returns false; entry 1 goes back to settings.
                    if (currentEntry == 0)
                    {
                        GameSetup.SaveSetup(GameSetup.setupFilename, joystick, mouse);
                        blanker.StartUnblanking(counter, 1.0f);
                        isExit = true;
                        notQuitTheMenu = false;
                    }
                    if (currentEntry == 1)
                    {
                        bringDownMenuCounter = 1.0f;
                        bringUpMenu = MenuType.Setup;
                    }
                }
                else if (currentMenu == MenuType.VideoSetup)
                {
                    // Video settings: entry 0 toggles the wanted window mode; entries 1 and 2 step
                    // to the next or previous display mode and copy its width, height and refresh
                    // rate into the wanted values.
                    if (currentEntry == 0)
                    {
                        GameSetup.isWantFullscreen = !GameSetup.isWantFullscreen;
                        SetupVideoMenu();
                    }
                    if (currentEntry == 1)
                    {
                        DisplayModeManager.IncreaseMode();
                        GameSetup.fullScreenXWanted = DisplayModeManager.CurrentDisplayWidth();
                        GameSetup.fullScreenYWanted = DisplayModeManager.CurrentDisplayHeight();
                        GameSetup.fullScreenRefreshRateWanted = DisplayModeManager.CurrentDisplayHz();
                    }
                    if (currentEntry == 2)
                    {
                        DisplayModeManager.DecreaseMode();
                        GameSetup.fullScreenXWanted = DisplayModeManager.CurrentDisplayWidth();
                        GameSetup.fullScreenYWanted = DisplayModeManager.CurrentDisplayHeight();
                        GameSetup.fullScreenRefreshRateWanted = DisplayModeManager.CurrentDisplayHz();
                    }
                    // Adapter cycling: from the default adapter it moves to explicit adapter 0
                    // only when there is more than one, then steps to 1, 2 and so on, and after
                    // the last returns to the default. Example with 2 adapters: default, 0, 1,
                    // default. With a single adapter it stays on the default.
                    if (currentEntry == 3)
                    {
                        // select display adapter
                        if (GameSetup.isUseDefaultAdapter)
                        {
                            if (DisplayModeManager.numAdapters > 1)
                            {
                                GameSetup.adapterNumToUse = 0;
                                GameSetup.isUseDefaultAdapter = false;
                            }
                        }
                        else
                        {
                            GameSetup.adapterNumToUse++;
                            if (GameSetup.adapterNumToUse >= DisplayModeManager.numAdapters)
                            {
                                GameSetup.adapterNumToUse = 0;
                                GameSetup.isUseDefaultAdapter = true;
                            }
                        }

                        GameSetup.SaveSetup(GameSetup.setupFilename, joystick, mouse);
                        SetupVideoMenu();
                    }
                    // Quality steps up one grade and wraps to Grade.Min once the numeric value
                    // reaches 5.
                    if (currentEntry == 4)
                    {
                        GameSetup.computerPerformance =
                            (GameSetup.Grade)((int)GameSetup.computerPerformance + 1);
                        if ((int)GameSetup.computerPerformance >= 5)
                            GameSetup.computerPerformance = GameSetup.Grade.Min;

                        GameSetup.SaveSetup(GameSetup.setupFilename, joystick, mouse);

                        SetupVideoMenu();
                    }
                    // Entry 5 discards the wanted settings by copying the active window mode,
                    // resolution, refresh rate and adapter back into them.
                    if (currentEntry == 5)
                    {
                        GameSetup.isWantFullscreen = !GameSetup.isWindowed;

                        GameSetup.fullScreenXWanted = GameSetup.fullScreenX;
                        GameSetup.fullScreenYWanted = GameSetup.fullScreenY;
                        GameSetup.fullScreenRefreshRateWanted = GameSetup.fullScreenRefreshRate;
                        DisplayModeManager.SetCurrentToActice();

                        GameSetup.adapterNumToUse = GameSetup.adapterNumUsed;
                        GameSetup.isUseDefaultAdapter = GameSetup.isUsedDefaultAdapter;

                        SetupVideoMenu();
                    }
                    // Entry 6 goes to the confirmation menu when the wanted window mode differs
                    // from the active one, when the selected fullscreen mode is not the active one
                    // while in fullscreen, or when the adapter changed; otherwise straight back to
                    // settings.
                    if (currentEntry == 6)
                    {
                        if (GameSetup.isWindowed && GameSetup.isWantFullscreen ||
                            !GameSetup.isWindowed && !GameSetup.isWantFullscreen ||
                            !GameSetup.isWindowed && !DisplayModeManager.IsCurrentActive() ||
                            GameSetup.adapterNumUsed != GameSetup.adapterNumToUse)
                        {
                            bringDownMenuCounter = 1.0f;
                            bringUpMenu = MenuType.MadeChanges;
                        }
                        else
                        {
                            bringDownMenuCounter = 1.0f;
                            bringUpMenu = MenuType.Setup;
                        }

                    }
                }
                else if (currentMenu == MenuType.CourseSelect)
                {
                    // Opening a course loads its levels and blanker colour and picks the particle
                    // effect and skybox index: areaNames[1] gets SetAsh and 1, [2] SetLava and 2,
                    // [3] SetTerfa and 3, anything else SetFlash and 0. Courses marked
                    // full-version-only open the advert in a limited build. The entry after the
                    // last course goes back to the main menu.
                    if (currentEntry < courses.Length)
                    {
                        if (isOnlyInFullVersion[currentEntry] && !GameSetup.isFullVersion)
                        {
                            bringDownMenuCounter = 1.0f;
                            bringUpMenu = MenuType.FullVersionAd;
                        }
                        else
                        {
                            courseLevels = currentCourse.GetLevels();
                            BlankScreen.blankBaseColor = currentCourse.blankerColor;
                            if (currentCourse.name == GameSetup.areaNames[1])
                            {
                                snowing.SetAsh();
                                SkyBox.courseIndexNum = 1;
                            }
                            else if (currentCourse.name == GameSetup.areaNames[2])
                            {
                                snowing.SetLava();
                                SkyBox.courseIndexNum = 2;
                            }
                            else if (currentCourse.name == GameSetup.areaNames[3])
                            {
                                snowing.SetTerfa();
                                SkyBox.courseIndexNum = 3;
                            }
                            else
                            {
                                snowing.SetFlash();
                                SkyBox.courseIndexNum = 0;
                            }
                            bringDownMenuCounter = 1.0f;
                            bringUpMenu = MenuType.EventSelect;
                        }
                    }
                    else if (currentEntry == courses.Length)
                    {
                        bringDownMenuCounter = 1.0f;
                        bringUpMenu = MenuType.Main;
                    }
                }
                else if (currentMenu == MenuType.EventSelect)
                {
                    // Picking an event restarts it at its first race and opens the element choice,
                    // unless it is full-version-only in a limited build. The scroll target and
                    // entry index are stored in class fields. The trailing entry returns to course
                    // select.
                    if (currentEntry < currentCourse.events.Length)
                    {
                        if (isOnlyInFullVersion[currentEntry] && !GameSetup.isFullVersion)
                        {
                            bringDownMenuCounter = 1.0f;
                            bringUpMenu = MenuType.FullVersionAd;
                        }
                        else
                        {
                            currentCourse.events[currentEntry].currentRaceTrackNum = 0;
                            bringDownMenuCounter = 1.0f;
                            bringUpMenu = MenuType.Alignment;
                        }
                        lastScrollPositionInEventSelect = currentScrollPosition;
                        lastScrollPositionInEventSelect = wantedScrollPosition;
                        lastEventPlayedIndexNumInMenu = currentEntry;
                    }
                    else
                    {
                        bringDownMenuCounter = 1.0f;
                        bringUpMenu = MenuType.CourseSelect;
                    }
                }
                else if (currentMenu == MenuType.Alignment)
                {
                    // Picking an element fixes it on the ball with SetElementalProperties, sets
                    // isLeavingMenu and starts a 2.0 blank; the leaving branch near the top then
                    // keeps the menu open until the blank ends and returns false. All four element
                    // loops are stopped. Entry 4 goes back to event select without leaving.
                    if (currentEntry == 0)
                    {
                        ball.element = RollinBall.ElementTypes.Fire;
                        ball.SetElementalProperties();

                        isLeavingMenu = true;
                        blanker.StartBlanking(counter, 2.0f);

                        SoundHandler.Stop(SoundHandler.SoundType.fire);
                        SoundHandler.Stop(SoundHandler.SoundType.water);
                        SoundHandler.Stop(SoundHandler.SoundType.wind);
                        SoundHandler.Stop(SoundHandler.SoundType.earth);
                    }
                    else if (currentEntry == 1)
                    {
                        ball.element = RollinBall.ElementTypes.Water;
                        ball.SetElementalProperties();
                        isLeavingMenu = true;
                        blanker.StartBlanking(counter, 2.0f);

                        SoundHandler.Stop(SoundHandler.SoundType.fire);
                        SoundHandler.Stop(SoundHandler.SoundType.water);
                        SoundHandler.Stop(SoundHandler.SoundType.wind);
                        SoundHandler.Stop(SoundHandler.SoundType.earth);
                    }
                    else if (currentEntry == 2)
                    {
                        ball.element = RollinBall.ElementTypes.Earth;
                        ball.SetElementalProperties();
                        isLeavingMenu = true;
                        blanker.StartBlanking(counter, 2.0f);

                        SoundHandler.Stop(SoundHandler.SoundType.fire);
                        SoundHandler.Stop(SoundHandler.SoundType.water);
                        SoundHandler.Stop(SoundHandler.SoundType.wind);
                        SoundHandler.Stop(SoundHandler.SoundType.earth);
                    }
                    else if (currentEntry == 3)
                    {
                        ball.element = RollinBall.ElementTypes.Wind;
                        ball.SetElementalProperties();
                        isLeavingMenu = true;
                        blanker.StartBlanking(counter, 2.0f);

                        SoundHandler.Stop(SoundHandler.SoundType.fire);
                        SoundHandler.Stop(SoundHandler.SoundType.water);
                        SoundHandler.Stop(SoundHandler.SoundType.wind);
                        SoundHandler.Stop(SoundHandler.SoundType.earth);
                    }
                    else if (currentEntry == 4)
                    {
                        bringDownMenuCounter = 1.0f;
                        bringUpMenu = MenuType.EventSelect;

                        SoundHandler.Stop(SoundHandler.SoundType.fire);
                        SoundHandler.Stop(SoundHandler.SoundType.water);
                        SoundHandler.Stop(SoundHandler.SoundType.wind);
                        SoundHandler.Stop(SoundHandler.SoundType.earth);
                    }
                }
                else if (currentMenu == MenuType.AudioSetup)
                {
                    // Audio settings: entry 0 toggles music; entries 1 and 2 raise music or
                    // effects volume by 10 and wrap to 0 after 100 (90, 100, 0). Each change is
                    // saved and the menu rebuilt, and the click sound's volume is refreshed after
                    // an effects change. Entry 3 goes back.
                    if (currentEntry == 0)
                    {
                        GameSetup.isMusic = !GameSetup.isMusic;
                        GameSetup.SaveSetup(GameSetup.setupFilename, joystick, mouse);
                        SetupAudioMenu();
                    }
                    if (currentEntry == 1)
                    {
                        GameSetup.volumeMusic += 10;
                        if (GameSetup.volumeMusic > 100)
                            GameSetup.volumeMusic = 0;
                        GameSetup.SaveSetup(GameSetup.setupFilename, joystick, mouse);
                        SetupAudioMenu();
                    }
                    if (currentEntry == 2)
                    {
                        GameSetup.volumeSFX += 10;
                        if (GameSetup.volumeSFX > 100)
                            GameSetup.volumeSFX = 0;
                        SoundHandler.Volume(SoundHandler.SoundType.clickSelect);
                        GameSetup.SaveSetup(GameSetup.setupFilename, joystick, mouse);
                        SetupAudioMenu();
                    }
                    if (currentEntry == 3)
                    {
                        bringDownMenuCounter = 1.0f;
                        bringUpMenu = MenuType.Setup;
                    }

                }
                else if (currentMenu == MenuType.ControllerSetup)
                {
                    // Controller entries 0 to 11, 12 to 21 and 22 to 31 request keyboard, mouse
                    // and joystick capture; the capture is armed once the confirming key or button
                    // is released.
                    if (currentEntry >= 0 && currentEntry <= 11)
                    {
                        isKeyboardSetupPressed = true;
                    }
                    if (currentEntry >= 12 && currentEntry <= 21)
                    {
                        isMouseSetupPressed = true;
                    }
                    if (currentEntry >= 22 && currentEntry <= 31)
                    {
                        isJoystickSetupPressed = true;
                    }
                    // The device toggles keep at least one device on: turning the keyboard off
                    // while mouse and joystick are off turns the mouse on, and turning the mouse
                    // or joystick off while the others are off turns the keyboard on.
                    if (currentEntry == 32)
                    {
                        GameSetup.isUseKeyboard = !GameSetup.isUseKeyboard;
                        if (!GameSetup.isUseJoystick && !GameSetup.isUseMouse && !GameSetup.isUseKeyboard)
                        {
                            GameSetup.isUseMouse = true;
                        }

                        GameSetup.SaveSetup(GameSetup.setupFilename, joystick, mouse);
                        SetupControllerMenu(mouse, joystick);
                    }
                    if (currentEntry == 33)
                    {
                        GameSetup.isUseMouse = !GameSetup.isUseMouse;
                        if (!GameSetup.isUseJoystick && !GameSetup.isUseMouse && !GameSetup.isUseKeyboard)
                        {
                            GameSetup.isUseKeyboard = true;
                        }

                        GameSetup.SaveSetup(GameSetup.setupFilename, joystick, mouse);
                        SetupControllerMenu(mouse, joystick);
                    }
                    if (currentEntry == 34)
                    {
                        GameSetup.isUseJoystick = !GameSetup.isUseJoystick;
                        GameSetup.isWantJoystick = GameSetup.isUseJoystick;

                        if (!GameSetup.isUseJoystick && !GameSetup.isUseMouse && !GameSetup.isUseKeyboard)
                        {
                            GameSetup.isUseKeyboard = true;
                        }
                        // Enabling the joystick creates its device on the parent control; a
                        // failure turns off joystick, force feedback and menu joystick use, and
                        // shows a message box only when GameSetup.DEBUG is set.
                        if (GameSetup.isUseJoystick)
                        {
                            try
                            {
                                joystick.Create(parent);
                            }
                            catch (Exception e)
                            {
                                if (GameSetup.DEBUG)
                                    MessageBox.Show("Error while trying to create joystick-device:" + e.Message);
                                joystick = null;
                                GameSetup.isUseJoystick = false;
                                GameSetup.isUseForceFeedback = false;
                                GameSetup.isUseMenuJoystick = false;
                            }
                        }

                        GameSetup.SaveSetup(GameSetup.setupFilename, joystick, mouse);
                        SetupControllerMenu(mouse, joystick);
                    }
                    if (currentEntry == 35)
                    {
                        // Force feedback can only stay on with a joystick; turning it on creates
                        // the joystick device again with the same failure handling.
                        GameSetup.isUseForceFeedback = !GameSetup.isUseForceFeedback;

                        if (!GameSetup.isUseJoystick)
                            GameSetup.isUseForceFeedback = false;

                        if (GameSetup.isUseJoystick && GameSetup.isUseForceFeedback)
                        {
                            try
                            {
                                joystick.Create(parent);
                            }
                            catch (Exception e)
                            {
                                if (GameSetup.DEBUG)
                                    MessageBox.Show("Error while trying to create joystick-device:" + e.Message);
                                joystick = null;
                                GameSetup.isUseJoystick = false;
                                GameSetup.isUseForceFeedback = false;
                                GameSetup.isUseMenuJoystick = false;
                            }
                        }

                        GameSetup.SaveSetup(GameSetup.setupFilename, joystick, mouse);
                        SetupControllerMenu(mouse, joystick);
                    }
                    // Entry 36 restores the default bindings for all three devices and sets the
                    // mouse sensitivity to Min.
                    if (currentEntry == 36)
                    {
                        joystick.DefaultJoystickSetup();
                        mouse.DefaultMouseSetupAlreadyCreated();
                        KeyboardHandler.DefaultKeySetup();

                        GameSetup.mouseSensitivityLevel = GameSetup.Grade.Min;

                        GameSetup.SaveSetup(GameSetup.setupFilename, joystick, mouse);
                        SetupControllerMenu(mouse, joystick);
                    }
                    // Entries 37 to 39 cycle the mouse, keyboard and joystick sensitivities
                    // through grades 0 to 4, wrapping to 0.
                    if (currentEntry == 37)
                    {
                        int m1 = (int)GameSetup.mouseSensitivityLevel + 1;
                        if (m1 > 4) m1 = 0;
                        GameSetup.mouseSensitivityLevel = (GameSetup.Grade)m1;
                        GameSetup.SaveSetup(GameSetup.setupFilename, joystick, mouse);
                        SetupControllerMenu(mouse, joystick);
                    }
                    if (currentEntry == 38)
                    {
                        int m1 = (int)GameSetup.keyboardSensitivityLevel + 1;
                        if (m1 > 4) m1 = 0;
                        GameSetup.keyboardSensitivityLevel = (GameSetup.Grade)m1;
                        GameSetup.SaveSetup(GameSetup.setupFilename, joystick, mouse);
                        SetupControllerMenu(mouse, joystick);
                    }
                    if (currentEntry == 39)
                    {
                        int m1 = (int)GameSetup.joystickSensitivityLevel + 1;
                        if (m1 > 4) m1 = 0;
                        GameSetup.joystickSensitivityLevel = (GameSetup.Grade)m1;
                        GameSetup.SaveSetup(GameSetup.setupFilename, joystick, mouse);
                        SetupControllerMenu(mouse, joystick);
                    }
                }
                else if (currentMenu == MenuType.GameSetup)
                {
                    // Game settings: entries 0 and 1 toggle help texts and realistic physics, each
                    // saved and redrawn; entry 2 goes back.
                    if (currentEntry == 0)
                    {
                        GameSetup.isShowHelpTexts = !GameSetup.isShowHelpTexts;
                        GameSetup.SaveSetup(GameSetup.setupFilename, joystick, mouse);
                        SetupGameMenu();
                    }
                    if (currentEntry == 1)
                    {
                        GameSetup.isUseRealisticPhysics = !GameSetup.isUseRealisticPhysics;
                        GameSetup.SaveSetup(GameSetup.setupFilename, joystick, mouse);
                        SetupGameMenu();
                    }
                    if (currentEntry == 2)
                    {
                        bringDownMenuCounter = 1.0f;
                        bringUpMenu = MenuType.Setup;
                    }
                }
                else if (currentMenu == MenuType.End)
                {
                    // Exit confirmation: starts the exit animation handled at the top of the
                    // method, together with the slide-out and SupportImg.StartRemove. In-game the
                    // blank takes 1.0; from the front-end menu it takes 2.0 and the wind start
                    // sound plays at double frequency. Entry 1 returns to where the menu was
                    // opened; entry 2 opens a web page in the default browser.
                    if (currentEntry == 0)
                    {
                        isExitGameUnderway = true;
                        exitGameCounter = 0.0f;

                        bringDownMenuCounter = 1.0f;

                        SupportImg.StartRemove();


                        if (isInGameMenu)
                            blanker.StartBlanking(counter, 1.0f);
                        else
                        {
                            blanker.StartBlanking(counter, 2.0f);
                            SoundHandler.Volume(SoundHandler.SoundType.startwind, 100.0f);
                            SoundHandler.SetFreq(SoundHandler.SoundType.startwind, 44100 * 2);
                            SoundHandler.PlaySound(SoundHandler.SoundType.startwind);
                        }
                    }
                    if (currentEntry == 1)
                    {
                        bringDownMenuCounter = 1.0f;
                        if (isInGameMenu)
                            bringUpMenu = MenuType.InGame;
                        else
                            bringUpMenu = MenuType.Main;
                    }
                    if (currentEntry == 2)
                    {
                        try
                        {
                            System.Diagnostics.Process.Start("http://www.fendania.com/");
                        }
                        catch (Exception e)
                        {
                            if (GameSetup.DEBUG)
                                MessageBox.Show(e.Message);
                        }
                    }
                }
                else if (currentMenu == MenuType.Help)
                {
                    // Help: the chosen entry becomes the page shown; its image sits at the very
                    // top or very bottom of the side panel, and at neither when the page has no
                    // image.
                    isDisplayInfoAtSide = true;
                    helpCurrentPage = currentEntry;

                    if (helpMenuData.pages[helpCurrentPage].isImageAtBottom)
                    {
                        isImageAtSideAtVeryTop = false;
                        isImageAtSideAtVeryBottom = true;
                    }
                    else
                    {
                        isImageAtSideAtVeryTop = true;
                        isImageAtSideAtVeryBottom = false;
                    }

                    isDisplayImgAtSide = helpMenuData.pages[helpCurrentPage].isImage;
                    if (!isDisplayImgAtSide)
                    {
                        isImageAtSideAtVeryTop = false;
                        isImageAtSideAtVeryBottom = false;
                    }
                }
                else if (currentMenu == MenuType.Main)
                {
                    // Main menu play: a profile without stars goes straight to the first course's
                    // first event and the element choice, and one that has never played and not
                    // seen cutscene 2 also gets a 0.3 blank, which the Alignment setup later fades
                    // out into the cutscene. Other profiles go to course select.
                    if (currentEntry == 0)
                    {
                        if (player.totalStars == 0)
                        {
                            currentCourse = courses[0];
                            player.currentArea = currentCourse.name;
                            courseLevels = currentCourse.GetLevels();
                            BlankScreen.blankBaseColor = currentCourse.blankerColor;

                            currentEvent = currentCourse.events[0];
                            player.currentRaceEvent = currentEvent.name;
                            currentCourse.events[0].currentRaceTrackNum = 0;

                            bringDownMenuCounter = 1.0f;
                            bringUpMenu = MenuType.Alignment;

                            if (player.numTimesPlayedTotal == 0 && !player.isHasShowCutScene[2])
                                blanker.StartBlanking(counter, 0.3f);
                        }
                        else
                        {
                            bringDownMenuCounter = 1.0f;
                            bringUpMenu = MenuType.CourseSelect;
                        }
                    }
                    // Entries 1 to 3 open settings, help and the exit menu.
                    if (currentEntry == 1)
                    {
                        bringDownMenuCounter = 1.0f;
                        bringUpMenu = MenuType.Setup;
                    }
                    if (currentEntry == 2)
                    {
                        bringDownMenuCounter = 1.0f;
                        bringUpMenu = MenuType.Help;
                    }
                    if (currentEntry == 3)
                    {
                        bringDownMenuCounter = 1.0f;
                        bringUpMenu = MenuType.End;
                    }
                }
                else if (currentMenu == MenuType.InGame)
                {
                    // In-game menu: entry 0 resumes at once by returning false with the continue
                    // flag; entries 2 and 4 restart or quit through a 1.0 blank and the leaving
                    // branch, each setting one of the three outcome flags; entries 1, 3 and 5 open
                    // help, settings and the exit menu.
                    if (currentEntry == 0)
                    {
                        notQuitTheMenu = false;
                        isInGameMenu = false;
                        isInGameContinueLevel = true;
                        isInGameQuitLevel = false;
                        isInGameRestartLevel = false;
                    }
                    if (currentEntry == 1)
                    {
                        bringDownMenuCounter = 1.0f;
                        bringUpMenu = MenuType.Help;
                    }
                    if (currentEntry == 2)
                    {
                        isInGameMenu = false;
                        isLeavingMenu = true;
                        blanker.StartBlanking(counter, 1.0f);

                        isInGameRestartLevel = true;
                        isInGameContinueLevel = false;
                        isInGameQuitLevel = false;
                        isRestartedLevel = true;
                    }
                    if (currentEntry == 3)
                    {
                        bringDownMenuCounter = 1.0f;
                        bringUpMenu = MenuType.Setup;
                    }
                    if (currentEntry == 4)
                    {
                        isInGameMenu = false;
                        isLeavingMenu = true;
                        blanker.StartBlanking(counter, 1.0f);


                        isInGameContinueLevel = false;
                        isInGameQuitLevel = true;
                        isInGameRestartLevel = false;

                        isRestartedLevel = false;
                    }
                    if (currentEntry == 5)
                    {
                        bringDownMenuCounter = 1.0f;
                        bringUpMenu = MenuType.End;
                    }
                }
                else if (currentMenu == MenuType.FullVersionAd)
                {
                    // Advert: entry 0 opens a web page in the default browser; entry 1 returns to
                    // lastMenu, the menu that was showing when the advert was queued.
                    if (currentEntry == 0)
                    {
                        try
                        {
                            System.Diagnostics.Process.Start("http://www.fendania.com/");
                        }
                        catch (Exception e)
                        {
                            if (GameSetup.DEBUG)
                                MessageBox.Show("Unable to open browser: " + e.Message);
                        }
                    }
                    if (currentEntry == 1)
                    {
                        bringDownMenuCounter = 1.0f;
                        bringUpMenu = lastMenu;
                    }
                }
                else if (currentMenu == MenuType.AfterLevelInGame)
                {
                    // After-level menu: either choice returns false at once, with a flag telling
                    // the caller whether to go to the menu or restart the level.
                    if (currentEntry == 0)
                    {
                        notQuitTheMenu = false;
                        isAfterLevelGoMenu = true;
                    }
                    if (currentEntry == 1)
                    {
                        notQuitTheMenu = false;
                        isAfterLevelRestartLvl = true;
                    }
                }
            }
            #endregion
            #endregion actual work in the menu

            // True unless a branch above chose to leave the menu this frame.
            return notQuitTheMenu;
        }


    }
}
