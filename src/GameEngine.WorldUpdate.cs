/*
 * Runs the per-frame world update for the game form and switches the engine between playing a
 * level and showing menus. SetLevelMode and SetMenuMode set the engine's mode flags and the shared
 * switches reached through GameSetup, GameMenu, Intro and SoundHandler, and UpdateWorld reads
 * those flags to choose its branch. Each frame UpdateWorld polls input, then advances the camera,
 * the time of day, the lava and volcano effects, the victory and loss screens, the menu or level
 * logic, the race ranking, the particle buffers and the visibility culling, in that order.
 * CheckForConsistency pushes overlapping balls apart after ball movement. CheckBallsForCrash
 * respawns lost balls at earlier starting segments, and the level is lost when lava covers every
 * starting point back to segment 0.
 */
using System;
using System.Windows.Forms;

using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;
using Microsoft.DirectX.DirectInput;

using Microsoft.DirectX.DirectSound;

using Direct3D = Microsoft.DirectX.Direct3D;

namespace RollinCoaster
{
    public partial class GameEngine : System.Windows.Forms.Form
    {
        /// <summary>
        /// Prepares the engine to play a level: it clears intro, quake and pending-quit state,
        /// turns on every ball, coaster and power-up switch, releases any stop or brake hold on the
        /// player ball, and queues a start sound for the ball's element.
        /// </summary>
        public void SetLevelMode()
        {
            Intro.introType = Intro.IntroType.None;
            camera.quakeCounter = 0;
            // A value of -1 means no quit countdown is pending, because UpdateWorld only counts
            // quitLevelIn down while it is above zero.
            counter.quitLevelIn = -1;
            isEscapeIslandVictory = false;

            // UpdateWorld checks this together with the start info and countdown flags to emit
            // each ball's element particles at the start of the level.
            isLevelStart = true;
            
            camera.InitZoomInAtLevelStart(rand);
            isLevelMode = true;
            isMenuMode = false;

            // UpdateWorld reads these GameSetup copies, not the engine fields, to decide which
            // balls are updated, emit particles and are culled, and whether power-ups are shown.
            GameSetup.isMenuMode = false;
            GameSetup.isPlayerBall = true;
            GameSetup.isOtherBalls = true;
            GameSetup.isCoaster = true;
            GameSetup.isPowerUps = true;
            isIntro = false;

            // BreakBall sets isStopAllMovement once a braked ball drops below speed 1, so these
            // flags are cleared here or the ball would stay frozen in the new level.
            ball.rollinProp.isStopAllMovement = false;
            ball.rollinProp.isForceBreakToZero = false;
            ball.rollinProp.isEndOfLevelReached = false;

            counter.isZoomOutEvent = false;
            FlyScreen.flyDir0Set = false;

            // Levels show 20 crowd elementals and menus show 10, with the same distance limit.
            GameSetup.maxDistToShowCrowdElementals = 1000;
            GameSetup.numCrowdElementals = 20;

            // The in-game menu choices are cleared so that a quit, continue or restart picked in
            // an earlier level is not acted on again when UpdateWorld next handles the menu
            // result.
            GameMenu.isInGameQuitLevel = false;
            GameMenu.isInGameContinueLevel = false;
            GameMenu.isInGameRestartLevel = false;
            // An element with no case here leaves startElementSound unchanged.
            switch (ball.element)
            {
                case RollinBall.ElementTypes.Fire:
                    SoundHandler.startElementSound = SoundHandler.SoundType.startfire;
                    break;
                case RollinBall.ElementTypes.Wind:
                    SoundHandler.startElementSound = SoundHandler.SoundType.startwind;
                    break;
                case RollinBall.ElementTypes.Water:
                    SoundHandler.startElementSound = SoundHandler.SoundType.startwater;
                    break;
                case RollinBall.ElementTypes.Earth:
                    SoundHandler.startElementSound = SoundHandler.SoundType.startearth;
                    break;
            }
        }
        /// <summary>
        /// Switches the engine to menu mode with the intro playing. The player ball and power-ups
        /// are turned off, but other balls and the coaster stay on, so the menu branch of
        /// UpdateWorld keeps racing them along the track.
        /// </summary>
        public void SetMenuMode()
        {
            Intro.introType = Intro.IntroType.Intro;
            GameMenu.heartBeatVolume = 0;
            camera.quakeBCounter = 0;
            camera.quakeCounter = 0;
            // This cancels any pending quit countdown, so a level that was in the middle of
            // quitting does not fire its end-of-level step after the menu opens.
            counter.quitLevelIn = -1;
            isEscapeIslandVictory = false;
            GameMenu.isInGameMenu = false;
            isInGameMenu = false;
            ScreenPass.alphaAddGoal = -1;
            isMenuMode = true;
            isLevelMode = false;
            GameSetup.isMenuMode = true;
            GameSetup.isPlayerBall = false;
            GameSetup.isOtherBalls = true;
            GameSetup.isCoaster = true;
            GameSetup.isPowerUps = false;

            GameSetup.maxDistToShowCrowdElementals = 1000;
            GameSetup.numCrowdElementals = 10;
        }

        /// <summary>
        /// Advances the whole world by one frame using counter.dt. Input is read before anything
        /// that depends on it. The menu or level branch decides isMenuMode and isInGameMenu before
        /// the particle, counter and visibility steps read them. Visibility checks come last, so
        /// they see the camera and ball positions for this frame.
        /// </summary>
        public void UpdateWorld()
        {
            // Music is checked before the early return, so it is still managed on frames where the
            // rest of the update is skipped.
            CheckMusic(light.isUnderWater);
            
            // The update stops here while paused, while the device is lost or during a resize, and
            // light.isUnderWater then keeps the value from the last full frame.
            if (pause | isDevLost | isResizing) return;
            // handle keyboard input
            
            if ((!isMenuMode & GameSetup.isUseKeyboard) |
                (isMenuMode & GameSetup.isUseMenuKeyboard)) 
            {
                // Each input device is polled only when it is enabled for the current mode,
                // because menus and play have separate GameSetup switches.
                KeyboardHandler.CheckKeyboard();
            }
            
            if ((!isMenuMode & GameSetup.isUseJoystick )|
                (isMenuMode & GameSetup.isUseMenuJoystick)) 
            {
                joystick.GetJoystickData();
            }
            
            
            if ((!isMenuMode & GameSetup.isUseMouse) |
                (isMenuMode & GameSetup.isUseMenuMouse)) 
            {
                mouse.GetMouseData();
            }
            if (isMenuMode & !isInGameMenu)
            {
                // The intro and main menu scenery update only while in menu mode with no in-game
                // pause menu open.
                Intro.UpdateIntro(xBalls, coaster, rand, KeyboardHandler.state, joystick, mouse,
                    camera, counter, light, distGroundMap, !isIntro, menuTrack, lava, ref currentCourse, wideScreenMask, courses);
            }
   
            // Camera speed and quake advance every frame, in any mode.
            camera.UpdateSpeed(counter.dt);
            camera.UpdateQuake(rand, counter);
            // During play the shake follows the player ball. Elsewhere the camera shakes relative
            // to itself, except during the intro, which has no shake.
            if (!isMenuMode & GameSetup.isPlayerBall)
            {
                camera.UpdateShake(counter, ball);
            }
            else // if is Intro ot Interim Menu or Printout
            {
                if (!isIntro) camera.UpdateShake(counter, camera);
            }
            
            // On the menus the clock comes from the menu's chosen hour. The after-level menu is
            // excluded, so it keeps the level's clock.
            if (isMenuMode & !isInGameMenu & !(GameMenu.currentMenu == GameMenu.MenuType.AfterLevelInGame))
            {
                counter.SetJulianTime(GameMenu.menuTimeHourOfDay, GameMenu.menuTimeHourOfDay / 60f, light, sun, stars, true, currentCourse);

                if (currentCourse != null)
                {
                    // Ground colours are moved toward the course's palette only once a course is
                    // known.
                    distGroundMap.NudgeGroundColors(currentCourse, counter.dt);
                    groundMap.NudgeGroundColors(currentCourse, counter.dt);
                }
            }
            else
            {
                // Level clock: the race's start time plus coasterPosition hours, capped at one
                // hour. For example, a start time of 14:30 with coasterPosition 0.5 gives 14 + 0.5
                // + 0.5 = 15.0.
                float segFrac = ball.coasterPosition;
                if (segFrac > 1) segFrac = 1;
                float levelTT = currentEvent.GetRaceData().timeHour + currentEvent.GetRaceData().timeMinute / 60f +
                    segFrac * 1;
                // levelTimeHour only moves forward, so a ball rolling back along the track does
                // not turn the sky back.
                if (levelTT > levelTimeHour) levelTimeHour = levelTT;
                counter.SetJulianTimeSoft(levelTimeHour, light, sun, stars, false, currentCourse);
            }
            
            // The vector measures from a fixed point over map position (128, 0.7 × worldMapHeight,
            // 128) to the camera, not from the ball. In a level, that point is first converted
            // into level coordinates.
            Vector3 origin = new Vector3(128, GameSetup.worldMapHeight * 0.7f, 128);
            if (isLevelMode) origin = currentTrack.Map2Level(origin);
            Vector3 cameraToBallVec = camera.pos - origin;
            float cameraToBallDist = cameraToBallVec.Length();
            // Normalising comes after Length so the distance is kept before the vector is scaled
            // to unit length.
            cameraToBallVec.Normalize();
            // The dot product is 0 when the camera's right axis is perpendicular to that direction
            // and ±1 when it lies along it. The lava update receives this value together with the
            // distance.
            float lookAtQuality = Vector3.Dot(camera.right, cameraToBallVec); 

            lava.UpdateLava(
                groundMap, distGroundMap, isLevelMode, counter, rand, cameraToBallDist * 1f,
                lookAtQuality, currentTrack);

            // On the track whose indexNum is 70640, the wanted eruption grows from 0 to 1 as the
            // ball goes from segment 153 to 163. For example, at segment 158, (158 − 153) / 10 =
            // 0.5.
            if (currentTrack.indexNum == 70640 & isLevelMode)
            {
                float newFrac = (ball.coasterPosition * coaster.nSegments - 153) / 10;
                if (newFrac < 0) newFrac = 0;
                if (newFrac > 1) newFrac = 1;
                // The wanted eruption fraction is only raised here, so backing up the track does
                // not calm the eruption.
                if (newFrac > lava.wantedEruptionFrac) lava.wantedEruptionFrac = newFrac;
            }
            if (GameSetup.isVolcanoSmoke)
            {
                // Calculate Course
                int newCourse = 0;
                // The course index is where currentCourse.name appears in areaNames. The search
                // starts at 1, so a name found only at index 0, or not found at all, gives 0.
                for (int i = 1; i < GameSetup.areaNames.Length; i++)
                {
                    if (GameSetup.areaNames[i] == currentCourse.name)
                    {
                        newCourse = i;
                        break;
                    }
                }
                
                // The menu scene emits smoke and stones from menuTrack, and levels use
                // currentTrack. Smoke particles are updated against groundMap in the menu and
                // against distGroundMap in levels.
                if (isMenuMode & !isInGameMenu)
                {
                    
                    volcanoSmoke.ReleaseSmoke(lava.lavaFraction, newCourse, menuTrack, distGroundMap, counter, rand, lava, camera);
                    volcanoSmoke.EruptionSound(menuTrack, camera, rand, currentCourse);
                    volcanoSmoke.UpdateParticles(counter, groundMap, newCourse);

                    volcanoStones.ReleaseEruption(menuTrack, distGroundMap, rand, volcanoSmoke, currentCourse, lava);
                    volcanoStones.UpdateParticles(counter, distGroundMap, currentCourse);
                }
                else
                {
                    volcanoSmoke.ReleaseSmoke(lava.lavaFraction, newCourse, currentTrack, distGroundMap, counter, rand, lava, camera);
                    volcanoSmoke.EruptionSound(currentTrack, camera, rand, currentCourse);
                    volcanoSmoke.UpdateParticles(counter, distGroundMap, newCourse);
                    
                    volcanoStones.ReleaseEruption(currentTrack, distGroundMap, rand, volcanoSmoke, currentCourse, lava);
                    volcanoStones.UpdateParticles(counter, distGroundMap, currentCourse);

                }

            }

            // Handle Victory
            if (isVictory | isLostLevel) 
            {
                // The victory or loss fly screen runs each frame. When the after-level menu has
                // opened, the engine enters menu mode and the mouse is made non-exclusive for the
                // menu.
                FlyScreen.UpdateVictoryLostScreen(ball, camera, counter, scoreObj, currentTrack, joystick,
                    mouse, player, lava);
                if (GameMenu.isAfterLevelMenu)
                {
                    isMenuMode = true;
                    mouse.SetNonExclusive(this); 
                }
                            
                // On the score and record-time screens, a continue press starts a 3-unit
                // text-removal timer. This happens only when no quit countdown is running and no
                // removal is already under way; the 0.001 limits allow for float rounding.
                if (FlyScreen.currentScreen == FlyScreen.ScreenType.Score)
                {
                    if (FlyScreen.CheckForContinue(KeyboardHandler.state, joystick, mouse) 
                        & counter.quitLevelIn <= 0.001f & FlyScreen.removeTextCounter < 0.001f )
                    {
                        FlyScreen.removeTextCounter = 3;
                    }
                
                }
                else if (FlyScreen.currentScreen == FlyScreen.ScreenType.RecordTime)
                {
                    if (FlyScreen.CheckForContinue(KeyboardHandler.state, joystick, mouse) 
                        & counter.quitLevelIn <= 0.001f & FlyScreen.removeTextCounter < 0.001f)
                    {
                        FlyScreen.removeTextCounter = 3;
                    }
                }
                else if (FlyScreen.currentScreen == FlyScreen.ScreenType.LevelInfo) // lost level
                {
                    // The lost-level info screen moves straight to Quiting unless the after-level
                    // menu is up. In that same frame, a 2-unit quit countdown and screen blanking
                    // start, and the level branch below counts that countdown down.
                    if (!GameMenu.isAfterLevelMenu)
                    {
                        isInGameMenu = false;
                        FlyScreen.currentScreen = FlyScreen.ScreenType.Quiting;
                    }

                    if (FlyScreen.currentScreen == FlyScreen.ScreenType.Quiting)
                    {
                        counter.quitLevelIn = 2;
                        blanker.StartBlanking(counter, 2);
                    } 
                
                }
                
             }
               
            // The screen-pass alpha is animated on menus and during the finish info when screen
            // passes are enabled. This is a different effect from the blanker.
            if ((isMenuMode | counter.isFinishInfo) & GameSetup.isScreenPass) 
            {
                screenPassMenu.UpdateAlpha(counter); // not blanker!
                
            }
            // Update particle systems
            GameMenu.menuSparks0.CheckIsAliveNormalTime(counter);
            // Menu sparks always age with the normal-time variant. The energy sparks further down
            // choose their variant by mode.
            GameMenu.menuSparks0.FillVertexBuffer();

            if (isMenuMode)
            {
                // isIntro latches true while the intro reports intro mode. On the first frame it
                // no longer does, the handover runs once: the widescreen mask is removed, the menu
                // is brought up, the camera shake is set for the menu, and the music fades out.
                if (Intro.isIntroMode) isIntro = true;
                if (isIntro)
                {
                    if (!Intro.isIntroMode)
                    {
                        if (!wideScreenMask.isUnmasking & wideScreenMask.isMasked) wideScreenMask.StartUnmasking(counter);
                        isIntro = false;
                        SupportImg.InitBringUpMenu();
                        camera.InitShakeMenu();
                        MusicVolumeFadeAway(4);
                    }
                }
                else
                {
                    // Once past the intro, any widescreen mask that is still up is removed.
                    if (wideScreenMask.isMasked & !wideScreenMask.isUnmasking) wideScreenMask.StartUnmasking(counter);

                    SupportImg.UpdateRemove(counter.dtTrue);
                    // UpdateMenu returns whether to stay in menu mode. Through its ref arguments
                    // it can also replace the track, player, score, course, event and course
                    // levels that the rest of this frame uses.
                    isMenuMode = GameMenu.UpdateMenu(KeyboardHandler.state, mouse, joystick, camera, counter, this,
                        blanker, allLevels, ref currentTrack, ourAudio, ball, device, ref player, lava, ref scoreObj, courses, ref currentCourse,
                        ref currentEvent, rand, ref courseLevels, snowing, volcanoSmoke, menuTrack, wideScreenMask, volcanoSmoke);
                    
                    // Copied every menu frame so the player record always names the track that the
                    // menu has currently selected.
                    player.currentLevelIndex = currentTrack.indexNum;

                    if (!isMenuMode)
                    {
                        // Leaving the after-level menu closes the in-game menu state and gives the
                        // mouse back to exclusive play input.
                        if (GameMenu.isAfterLevelMenu)
                        {
                            isInGameMenu = false;
                            GameMenu.isAfterLevelMenu = false;
                            if (GameMenu.isAfterLevelRestartLvl)
                            {
                                mouse.SetExclusive(this); //"fix" for bad direct input programming in restart after level completed
                            }
                            mouse.SetExclusive(this);
                        }
                        else
                        {
                            // Pause menu choices: quit needs a render-loop change and stays in
                            // menu mode, restart needs a render-loop change and resumes play, and
                            // continue only resumes. The flags are checked in turn, so a later
                            // flag overrides the isMenuMode value set by an earlier one.
                            if (isInGameMenu)
                            {
                                
                                if (GameMenu.isInGameQuitLevel)
                                {
                                    StopMusic();
                                    isChangeRenderLoop = true;
                                    isMenuMode = true;
                                    isInGameMenu = false;
                                    
                                }
                                if (GameMenu.isInGameRestartLevel)
                                {
                                    StopMusic();
                                    isChangeRenderLoop = true;
                                    
                                    isMenuMode= false;
                                    isInGameMenu = false;
                                    mouse.SetExclusive(this);
                                }
                                if (GameMenu.isInGameContinueLevel)
                                {
                                    isInGameMenu = false;
                                    mouse.SetExclusive(this);
                                }
                            }
                            else
                            {
                                
                                // Leaving the main menu for a level stops the music and each named
                                // looping sound, then requests a render-loop change. Within this
                                // method, that flag only stops the level branch from moving balls.
                                StopMusic();
                                SoundHandler.Stop(SoundHandler.SoundType.rumble1);
                                SoundHandler.Stop(SoundHandler.SoundType.speedWind);
                                SoundHandler.Stop(SoundHandler.SoundType.marbleRollOtherBall);
                                SoundHandler.Stop(SoundHandler.SoundType.scrape);
                                SoundHandler.Stop(SoundHandler.SoundType.underwaterAmbient);
                                SoundHandler.Stop(SoundHandler.SoundType.earthrev);
                                SoundHandler.Stop(SoundHandler.SoundType.wind);
                                SoundHandler.Stop(SoundHandler.SoundType.waterrev);
                                SoundHandler.Stop(SoundHandler.SoundType.fire);
                                isChangeRenderLoop = true;
                            }
                        }
                        // Exiting the game also requests a render-loop change.
                        if (GameMenu.isExit) isChangeRenderLoop = true;
                    }
                }
                // In the menus the other balls keep racing, except while the pause menu is open.
                if (GameSetup.isOtherBalls & !isInGameMenu)
                {
                    // The collision tally is reset before the ball update so it counts only this
                    // frame's collisions.
                    OtherBall.numCollisionsThisDt = 0;
                    UpdateOtherBallsOnly(joystick, mouse);
                    
                    // check for consistency
                    for (int b = 0; b < GameSetup.numOtherBalls; b++)
                    {
                        // This runs once per other ball, so each overlapping pair is checked from
                        // both sides every frame.
                        CheckForConsistency(b);
                    }
                    // Entry 0 stands for the player ball and entry i+1 for xBalls[i]. Array.Sort
                    // orders positions from rearmost to furthest and applies the same moves to
                    // positionIndices, so the two arrays stay paired.
                    positionIndices = new int[GameSetup.numOtherBalls + 1];
                    for (int i = 0; i < positionIndices.Length; i++)
                    {
                        positionIndices[i] = i;
                    }
                    float[] positions = new float[GameSetup.numOtherBalls + 1];
                    positions[0] = ball.coasterPosition;
                    for (int i = 0; i < GameSetup.numOtherBalls; i++)
                    {
                        positions[i + 1] = xBalls[i].coasterPosition;
                    }
                    Array.Sort(positions, positionIndices);
                    // The furthest ball ends up last and gets racePosition 1. For example, with 3
                    // other balls the sorted slots 3, 2, 1 and 0 get positions 1, 2, 3 and 4.
                    // Array.Sort is not stable, so balls at equal positions may swap places.
                    for (int i = 0; i < positionIndices.Length; i++)
                    {
                        if (positionIndices[i] == 0)
                            ball.racePosition = GameSetup.numOtherBalls + 1 - i;
                        else
                            xBalls[positionIndices[i] - 1].racePosition = GameSetup.numOtherBalls + 1 - i;
                    }
                }
                coaster.SortSegments(camera); // sort for drawing distance
            }
            else
            {
                // In a level, the pause menu can only open when no start countdown, start info,
                // victory or loss is showing. Only the frame where it changes from closed to open
                // triggers the setup.
                if (!counter.isStartCountdown & !counter.isStartInfo & !isVictory & !isLostLevel)
                {
                    bool wasInGameMenu = isInGameMenu;
                    isInGameMenu = GameMenu.CheckForInGameMenu(KeyboardHandler.state, joystick);
                    if (isInGameMenu != wasInGameMenu)
                    {
                        if (isInGameMenu)
                        {
                            // Opening the pause menu silences all sounds, stops quakes, enters
                            // menu mode and frees the mouse. Closing it is handled in the menu
                            // branch when UpdateMenu returns.
                            SoundHandler.StopAll();
                            camera.ZeroQuakeAll();
                            ScreenPass.alphaAdd = -1;
                            GameMenu.SetupInGameMenu();
                            camera.isCameraPauseSet = false;
                            camera.InitShakeLevel();
                            isMenuMode = true;
                            mouse.SetNonExclusive(this);

                        }

                    }
                    


                }
                // The editor toggle is edge-triggered: keyEditorModeWasPressed stays set while the
                // key is held, so one press flips isEditorMode once.
                if (KeyboardHandler.keyEditorMode)
                {
                    if (!KeyboardHandler.keyEditorModeWasPressed)
                    {
                        KeyboardHandler.keyEditorModeWasPressed = true;
                        isEditorMode = !isEditorMode;
                        blanker.StartUnblanking(counter, 1);
                        if (!isEditorMode)
                        {
                            // When leaving the editor, the ball is placed on the editor's segment,
                            // capped at nSegments − 2 (at most 98 for 100 segments). AI analysis
                            // is run again first because the track may have been edited.
                            int useSegment = editor.currentSegment;
                            if (useSegment >= coaster.nSegments - 2)
                                useSegment = coaster.nSegments - 2;
                            coaster.AnalyzeForAI();
                            
                            ball.PlaceBallAtSegment(
                                coaster.segments[useSegment], camera, counter, 0);
                        }

                        if (isEditorMode)
                        {
                            // When entering the editor, it starts at the segment the ball is
                            // riding and all sounds stop.
                            editor.currentSegment = ball.ride.segmentNum;
                            editor.UpdateCurrent(coaster);
                            SoundHandler.StopAll();
                        }
                    }
                }
                else
                {
                    KeyboardHandler.keyEditorModeWasPressed = false;
                }
                if (isEditorMode)
                {
                    // The editor works on the coaster by reference, so an edited or replaced
                    // coaster is used for the rest of this frame.
                    editor.UpdateEditor(ref coaster, KeyboardHandler.state, mouse, camera, device, counter, groundMap, rand, currentCourse);
                }
                
                // The quit countdown falls by dt. When it crosses zero, the event moves to its
                // next track. The game returns to the menus when the event has no more tracks or
                // the level was not completed, and otherwise continues in level mode.
                if (counter.quitLevelIn > 0)
                {
                    counter.quitLevelIn -= counter.dt;
                    if (counter.quitLevelIn <= 0)
                    {
                        currentEvent.currentRaceTrackNum++;
                        // For example, with 3 tracks in the event, finishing track index 2 makes
                        // the index 3, which is ≥ 3, so the game returns to the menu.
                        if (currentEvent.currentRaceTrackNum >= currentEvent.tracks.Length | !scoreObj.isLevelCompleted)
                        {
                            isLevelMode = false;
                            isMenuMode = true;
                            GameMenu.isRestartedLevel = false;
                        }
                        else
                        {
                            isLevelMode = true;
                            isMenuMode = false;
                            GameMenu.isRestartedLevel = false;
                        }
                        isVictory = false;
                        isLostLevel = false;
                        
                        isChangeRenderLoop = true;
                        player.SaveToFile();
                        // Resetting to -1 makes the end-of-level step run only once and saves the
                        // player file only once.
                        counter.quitLevelIn = -1;
                    }
                }
                // Balls move only when neither the editor nor any menu is active and no
                // render-loop change is pending. This includes a pause menu opened earlier in this
                // same frame.
                if (!isEditorMode & !isMenuMode & !isChangeRenderLoop)
                {
                    
                    if (GameSetup.isOtherBalls | GameSetup.isPlayerBall)
                    {
                        OtherBall.numCollisionsThisDt = 0;
                        // This is the same ranking as in the menu branch, but it follows
                        // UpdateBalls rather than UpdateOtherBallsOnly.
                        UpdateBalls(joystick, mouse);
                        
                        // check for consistency
                        for (int b = 0; b < GameSetup.numOtherBalls; b++)
                        {
                            CheckForConsistency(b);
                        }
                    
                        positionIndices = new int[GameSetup.numOtherBalls + 1];
                        for (int i = 0; i < positionIndices.Length; i++)
                        {
                            positionIndices[i] = i;
                        }
                        float[] positions = new float[GameSetup.numOtherBalls + 1];
                        positions[0] = ball.coasterPosition;
                        for (int i = 0; i < GameSetup.numOtherBalls; i++)
                        {
                            positions[i + 1] = xBalls[i].coasterPosition;
                        }
                        Array.Sort(positions, positionIndices);
                        for (int i = 0; i < positionIndices.Length; i++)
                        {
                            if (positionIndices[i] == 0)
                                ball.racePosition = GameSetup.numOtherBalls + 1 - i;
                            else
                                xBalls[positionIndices[i] - 1].racePosition = GameSetup.numOtherBalls + 1 - i;
                        }
                    }
                    coaster.SortSegments(camera);
                }
            }
           
            if (isInGameMenu)
            {
                // While paused, the camera follows the player ball in pause mode.
                camera.FollowPlayerBallPausMode(counter, ball);
            }
            GameMenu.UpdateHeartbeat(counter);
            
            if (GameSetup.isCrowdElementals)
            {
                // The last argument is true only on menus that are not the in-game pause menu.
                Elemental.UpdateElementals(
                    elementals, rand, counter, coaster, ball, camera, isMenuMode & !isInGameMenu);                
            }
            
            if (!isInGameMenu & GameSetup.isGauges
                && !counter.isStartInfo)
            {
                // Energy sparks: one spark per 10 energy. Spacing works out to sizeX × 0.92 / 30
                // whatever the energy, so 300 energy fills 92% of the gauge with 30 sparks. For
                // example, 150 energy gives 15 sparks over about 46%.
                float numPlayerEnergy = ball.rollinProp.energy / 10;
                float gaugeY = energyGauge.offsetY + energyGauge.sizeY * 0.5f;
                float gaugeX = energyGauge.sizeX * 0.92f * ball.rollinProp.energy / 300 / numPlayerEnergy;
                float startX = energyGauge.offsetX + 0.035f * energyGauge.sizeX
                    + energySparks.size0 * 0.5f;
                ColorValue gaugeColor = energySparks.EnergyColor(ball.element);
                
                // The loop runs while i is below a float, so 15.5 gives 16 sparks. With zero
                // energy it does not run, so the 0/0 spacing is never used.
                for (int i = 0; i < numPlayerEnergy; i++)
                {
                    Vector3 posEner = new Vector3(startX + gaugeX * (i + (float)rand.NextDouble() - 0.5f),
                        gaugeY, 0);
                    // Converts gauge coordinates from 0..1, with y downward, to −1..1 with y
                    // upward. For example, x 0.25 becomes −0.5 and y 0.25 becomes 0.5.
                    posEner.X = posEner.X * 2 - 1;
                    posEner.Y = (1 - posEner.Y) * 2 - 1;
                    
                    float pointsUp = 0;
                    Vector3 speedEner = new Vector3(pointsUp, 0, 0);
                    
                    // Sparks are added only during play once the start countdown is below 3.7. The
                    // first spark is still, and the second uses random speeds in [−0.25, 0.25) and
                    // [−0.3, 0.3).
                    if (!isMenuMode & counter.startCountdown < 3.7f)
                    {
                        energySparks.AddSpark(posEner, speedEner, gaugeColor, rand, counter);
                    }
                    speedEner.X = (float)rand.NextDouble() * 0.5f - 0.25f;
                    speedEner.Y = (float)rand.NextDouble() * 0.6f - 0.3f;
                    if (!isMenuMode & counter.startCountdown < 3.7f)
                    {
                        energySparks2.AddSpark(posEner, speedEner, gaugeColor, rand, counter);
                    }
                    
                }
            }


            // The camera counts as underwater at or below the water height. The music check at the
            // top of the next frame uses this value.
            if (camera.pos.Y <= GameSetup.waterHeight) 
            {
                light.isUnderWater = true;
            }
            else
            {
                light.isUnderWater = false;
            }
            if (isLevelStart | counter.isStartInfo | counter.isStartCountdown)
            {
                // Start charge is 100 and grows as the countdown runs down. For example, a
                // countdown of 1.8 gives 100 + (3.8 − 1.8) × 100 = 300.
                float charge = 100;
                if (counter.isStartCountdown) charge += (3.8f - counter.startCountdown) * 100;
                
                if (GameSetup.isPlayerBall)
                {
                    // Each ball releases start particles into the reactor system for its own
                    // element.
                    switch (ball.element)
                    {
                        case RollinBall.ElementTypes.Fire:
                            ball.ReleaseAtLvlStartFire(reactorFire, rand, counter, charge);
                            break;
                        case RollinBall.ElementTypes.Water:
                            ball.ReleaseAtLvlStartWater(reactorWater, rand, counter, charge);
                            break;
                        case RollinBall.ElementTypes.Wind:
                            ball.ReleaseAtLvlStartWind(reactorWind, rand, counter, charge);
                            break;
                        case RollinBall.ElementTypes.Earth:
                            ball.ReleaseAtLvlStartEarth(reactorEarth, rand, counter, charge);
                            break;

                    }
                }
                if (GameSetup.isOtherBalls)
                {
                    for (int i = 0; i < GameSetup.numOtherBalls; i++)
                    {
                        switch (xBalls[i].element)
                        {
                            case RollinBall.ElementTypes.Fire: 
                                xBalls[i].ReleaseAtLvlStartFire(reactorFire, rand, counter, charge);
                                break;
                            case RollinBall.ElementTypes.Water:
                                xBalls[i].ReleaseAtLvlStartWater(reactorWater, rand, counter, charge);
                                break;
                            case RollinBall.ElementTypes.Wind:
                                xBalls[i].ReleaseAtLvlStartWind(reactorWind, rand, counter, charge);
                                break;
                            case RollinBall.ElementTypes.Earth:
                                xBalls[i].ReleaseAtLvlStartEarth(reactorEarth, rand, counter, charge);
                                break;

                        }
                    }
                }
            }
            // Ball-related particle systems are aged and their vertex buffers refilled only when
            // some ball is enabled. The four element reactors have no separate switch of their
            // own.
            if (GameSetup.isPlayerBall | GameSetup.isOtherBalls)
            {
                if (GameSetup.isDust)
                {
                    dust.CheckIsAlive(counter);
                    dust.FillVertexBuffer();
                }
                if (GameSetup.isRailsparks)
                {

                    railsparks.CheckIsAlive(counter);
                    railsparks.FillVertexBuffer();
                }
                if (GameSetup.isBallparks)
                {
                    ballsparks.CheckIsAlive(counter);
                    ballsparks.FillVertexBuffer();
                }
                reactorFire.CheckIsAlive(counter);
                reactorFire.FillVertexBuffer();
                reactorWind.CheckIsAlive(counter);
                reactorWind.FillVertexBuffer();
                reactorWater.CheckIsAlive(counter);
                reactorWater.FillVertexBuffer();
                reactorEarth.CheckIsAlive(counter);
                reactorEarth.FillVertexBuffer();
                if (GameSetup.isPowerUps)
                {
                    pickupSparks.CheckIsAlive(counter);
                    pickupSparks.FillPickupSparksVertexBuffer(ball, counter);
                }
                if (GameSetup.isBubbles)
                {
                    bubbles.CheckIsAlive(counter);
                    bubbles.FillVertexBuffer();
                }
                
            }
            // Energy sparks use the normal-time ageing on menus and the level ageing in play. Both
            // buffers are refilled in every mode.
            if (isMenuMode)
            {
                energySparks.CheckIsAliveNormalTime(counter);
                energySparks2.CheckIsAliveNormalTime(counter);
            }
            else
            {
                energySparks.CheckIsAlive(counter);
                energySparks2.CheckIsAlive(counter);
            }
            energySparks.FillVertexBuffer();
            energySparks2.FillVertexBuffer();
            // The counter is updated after all world changes for this frame, including victory or
            // loss, which are passed combined into one flag.
            counter.UpdateCounter(ball, currentTrack, currentEvent, currentCourse, scoreObj, player, joystick,
                mouse, lava, xBalls, blanker, isLevelMode,
                camera, isIntro, isVictory | isLostLevel);
            counter.UpdateHelpText(player);
            if (GameSetup.isDistantTerrain)
            {
                distGroundMap.subGrid.CheckVisibility(camera);
            }
            if (GameSetup.isDrawGround & isLevelMode)
            {
                // Ground visibility is checked with the mini distance tripled, and the saved value
                // is restored straight after, so all other visibility checks still use the
                // original distance.
                float saveMiniDist = GameSetup.useMiniDistance;
                GameSetup.useMiniDistance = saveMiniDist * 3;
                groundMap.subGrid.CheckVisibility(camera);
                GameSetup.useMiniDistance = saveMiniDist;
            }
            if (GameSetup.isDrawLava & LavaMap.isUseLava) lava.subGrid.CheckVisibility( camera);
            if (GameSetup.isDrawGrass) grass.CheckVisibility(camera);
            if (GameSetup.isLake)
            {
                lake.CheckVisibility( camera);
                lakeFloor.CheckVisibility(camera);
            }
            if (GameSetup.isPlayerBall ) 
            {
                ball.CheckVisibility(camera);
            }
            if (GameSetup.isBallTorus) 
            {
                torus.CheckVisibility( camera);
            }
            if (GameSetup.isOtherBalls ) 
            {
                for (int i = 0; i < GameSetup.numOtherBalls; i++)
                {
                    xBalls[i].CheckVisibility(camera);
                }
            }
            if (GameSetup.isCoaster) coaster.CheckSegmentVisibility(camera);
            if (GameSetup.isPowerUps) 
            {
                for (int i = 0; i < powerUps.Length; i++)
                {
                    powerUps[i].CheckVisibility(camera);
                    // Power-ups more than 500 units from the camera are hidden even when
                    // CheckVisibility marked them visible, so this check must come after it.
                    if ((powerUps[i].position - camera.pos).Length() > 500)
                        powerUps[i].isVisible = false;
                }
            }
            if (GameSetup.DEBUG)
            {
                Vector3 xmaxzmax = currentTrack.Level2Map(camera.pos);
                
                // Debug only: keyboard keys tune haze and ground colour settings live, and the
                // current values are shown as stats lines.
                groundMap.ChangeModifiers(KeyboardHandler.state, counter.dt, light, groundMap);
                
                counter.AddMoreStats("hazeHeight: (H) " + light.hazeHeight.ToString("N0")
                    + ", hazeDensity*10000: (T,Y) " + (light.hazeDensity * 10000).ToString("N1"));
                counter.AddMoreStats("snowK: (numpad1) " + groundMap.snowK.ToString("N2")
                    + ", snowM: (numpad2)" + groundMap.snowM.ToString("N2"));
                counter.AddMoreStats("grassK: (numpad4) " + groundMap.grassK.ToString("N2")
                    + ", grassM: (numpad5) " + groundMap.grassM.ToString("N2"));
                counter.AddMoreStats("beachK: (numpad7) " + groundMap.beachK.ToString("N2")
                    + ", beachM (numpad8):" + groundMap.beachM.ToString("N2"));
                counter.AddMoreStats("snowSlopeK: (numpadplus) " + groundMap.snowSlopeK.ToString("N2")
                    + ", snowSlopeM: (numpadminus)" + groundMap.snowSlopeM.ToString("N2"));
                counter.AddMoreStats("grassSlopeK: (numpad9)" + groundMap.grassSlopeK.ToString("N2")
                    + ", grassSlopeM: (numpad6)" + groundMap.grassSlopeM.ToString("N2"));
                counter.AddMoreStats("colors (1-red, 2-green, 3-blue + Q,W,E,R,T (+L-SHIFT))");
                counter.AddMoreStats("rock0 (Q): " + CommonTasks.VecToStr(
                    groundMap.rock0ColorMod, "N2"));
                counter.AddMoreStats("rock1 (W): " + CommonTasks.VecToStr(
                    groundMap.rock1ColorMod, "N2"));
                counter.AddMoreStats("rock2 (E): " + CommonTasks.VecToStr(
                    groundMap.rock2ColorMod, "N2"));
                counter.AddMoreStats("grassadd (R): " + CommonTasks.VecToStr(
                    groundMap.grassColorModAdd, "N2"));
                counter.AddMoreStats("grassfac (T): " + CommonTasks.VecToStr(
                    groundMap.grassColorModFac, "N2"));
            }
        }
        /// <summary>
        /// Separates other balls that overlap. The overlap is the centre distance minus both radii,
        /// and dir is left unnormalised, so the push grows with both overlap and distance. For
        /// example, with radii 1 and 1 and a distance of 1.5, the overlap is −0.5 and each ball
        /// moves about 0.39 away from the other, ending about 2.29 apart. Each ball's speed also
        /// gains 10% of its own length along dir, pointing away.
        /// </summary>
        public void CheckForConsistency(int currentBallIndex)
        {
            for (int index = 0; index < GameSetup.numOtherBalls; index++)
            {
                if (index == currentBallIndex) continue;
                Vector3 dir = xBalls[currentBallIndex].move.position - xBalls[index].move.position;
                float lengthColl = dir.Length() -
                    (xBalls[index].rollinProp.radius + xBalls[currentBallIndex].rollinProp.radius);
                if (lengthColl < 0.001f)
                {
                    xBalls[currentBallIndex].move.position += -lengthColl * dir * 0.5f * 1.05f;
                    xBalls[index].move.position -= -lengthColl * dir * 0.5f * 1.05f;
                    xBalls[currentBallIndex].move.speed += dir * xBalls[currentBallIndex].move.speed.Length() * 0.1f;
                    xBalls[index].move.speed -= dir * xBalls[index].move.speed.Length() * 0.1f;
                }
            }
            // Only the other ball is pushed out of the player ball; the player ball never moves
            // here. For example, with radii 1 and 1 and a distance of 1.5, the other ball moves
            // 0.5 × 1.5 × 1.01 ≈ 0.76 away, ending about 2.26 apart.
            for (int index = 0; index < GameSetup.numOtherBalls; index++)
            {
                Vector3 dir = xBalls[index].move.position - ball.move.position;
                float lengthColl = dir.Length() -
                    (xBalls[index].rollinProp.radius + ball.rollinProp.radius);
                if (lengthColl < 0)
                {
                    xBalls[index].move.position -= lengthColl * dir * 1.01f;
                }
            }
            
        }
        /// <summary>
        /// Brakes a ball: its spin is cleared, and a speed of at least 1 is scaled by (1 − dt) each
        /// call, so dt 0.02 keeps 98%. Below 1, the speed goes straight to zero. Once it is below
        /// 1, the forced brake ends and all movement is stopped.
        /// </summary>
        public void BreakBall(RollinBall rBall)
        {
            rBall.move.angularVel = new Vector3();
            if (rBall.move.speed.Length() >= 1.0f)
                rBall.move.speed = rBall.move.speed - counter.dt * 1.0f * rBall.move.speed;
            else
                rBall.move.speed = new Vector3();

            if (rBall.move.speed.Length() < 1.0f)
            {
                rBall.rollinProp.isForceBreakToZero = false;
                rBall.rollinProp.isStopAllMovement = true;
            }
        }
        /// <summary>
        /// Respawns the player ball when it is lost, but not after the level is already won or
        /// lost. The restart point is capped at the last segment visited. Segment 0 is always
        /// marked as a starting point, so the backward search has a place to stop.
        /// </summary>
        public void CheckBallsForCrash()
        {
            if (ball.move.IsBallLost(ball.ride, ball.rollinProp, groundMap, counter )
                & !isLostLevel & !isVictory)
            {
                if (ball.ride.lastStartingPointVisitied > ball.ride.lastSegmentNumVisited)
                {
                    ball.ride.lastStartingPointVisitied = ball.ride.lastSegmentNumVisited;
                }
                // well should exist ecspecially when segment has index 0
                coaster.segments[0].isAStartingPoint = true;
                
                bool isPlaceBall = false;
                if (GameSetup.isDrawLava & LavaMap.isUseLava)
                {
                    // With lava on, the loop walks back to earlier starting points while the
                    // current one is at or below the lava surface or is not a starting point.
                    // Reaching segment 0 still under lava loses the level due to lava. Otherwise
                    // the loop repeats until it finds a point above the lava.
                    while (!isPlaceBall)
                    {
                        
                        Vector3 startingPoint = coaster.segments[ball.ride.lastStartingPointVisitied].pos;
                        if (lava.Height(currentTrack, startingPoint.X, startingPoint.Z, counter) 
                                >= startingPoint.Y 
                            || !coaster.segments[ball.ride.lastStartingPointVisitied].isAStartingPoint)
                        {
                            for (int i = ball.ride.lastStartingPointVisitied - 1; i >= 0; i--)
                            {
                                if (coaster.segments[i].isAStartingPoint)
                                {
                                    ball.ride.lastStartingPointVisitied = i;
                                    break;
                                }
                            }
                            startingPoint = coaster.segments[ball.ride.lastStartingPointVisitied].pos;
                            if (ball.ride.lastStartingPointVisitied == 0 &&
                                lava.Height(currentTrack, startingPoint.X, startingPoint.Z, counter)
                                >= startingPoint.Y)                        
                            {
                                scoreObj.isLostDueToLava = true;
                                SetLost();
                                isPlaceBall = true;
                                
                            }
                        }
                        else
                        {
                            isPlaceBall = true;
                        }
                    }
                }
                else
                {
                    isPlaceBall = true;
                    scoreObj.isLostDueToLava = false;
                }

                // A lost ball is counted whether or not the level was lost. The ball is respawned
                // with a white fade only when the loss was not caused by lava.
                scoreObj.currentBallsLost++;
                if (!scoreObj.isLostDueToLava)
                {
                    blanker.StartUnblanking(counter, 1, new ColorValue(1, 1, 1));
                    
                    ball.PlaceBallAtLastSegment(coaster, camera, counter);
                    ball.SetPropsAfterLostBall();
                    
                }
                
            }
            // Other balls are respawned at their last segment each time they are lost, with no
            // lava check.
            for (int i = 0; i < GameSetup.numOtherBalls; i++)
            {
                if (( xBalls[i].move.IsOtherBallLost(xBalls[i].ride, xBalls[i].rollinProp, counter)))
                {
                    // well should exist ecspecially when segment has inex 0
                    coaster.segments[0].isAStartingPoint = true;
                    xBalls[i].PlaceOtherBallAtLastSegment( coaster, i, counter);
                    xBalls[i].SetPropsAfterLostBall();
                }
            }
        }
        /// <summary>
        /// Runs the other-ball respawn from CheckBallsForCrash without checking the player ball.
        /// </summary>
        public void CheckOtherBallsForCrashOnly()
        {
            
            for (int i = 0; i < GameSetup.numOtherBalls; i++)
            {
                if ((xBalls[i].move.IsOtherBallLost(xBalls[i].ride, xBalls[i].rollinProp, counter)))
                {
                    // well should exist ecspecially when segment has inex 0
                    coaster.segments[0].isAStartingPoint = true;
                    xBalls[i].PlaceOtherBallAtLastSegment(coaster, i, counter);
                    xBalls[i].SetPropsAfterLostBall();
                }
            }
        }

    }
}
