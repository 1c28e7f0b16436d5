/*
 * Handles what the game's graphics and music need over the device's life: first creating buffers,
 * effects and textures, refilling vertex data after a reset, releasing resources when the device
 * is destroyed, and playing looped background music. CreateStandardBuffersEffects builds the
 * objects that LoadStandardTextures and FillStandardVertexBuffers later fill, and a graphics
 * object whose feature flag is off is skipped in every step. ResetDeviceScript refills the data
 * that a reset loses, and OnDestroyDevice stops sound and disposes shared resources. CheckMusic is
 * called repeatedly with the frame time; it runs volume fades, restarts a track that has ended and
 * keeps the volume in line with the settings.
 */
using System;
using System.Windows.Forms;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;
using Microsoft.DirectX.AudioVideoPlayback;

namespace RollinCoaster
{
    /// <summary>
    /// Initial window class. Handles game initialization and
    /// game outline.
    /// </summary>
    public partial class GameEngine : System.Windows.Forms.Form
    {
        #region OnResetDevice

        /// <summary>Whenever something (to don with graphics bugs or resizing) impacts the graphics device the vertex buffer data is lost, and new vertex data needs to be inserted. Also we need to redefine important variables that have to do with aspect ration if the window is sized.
        /// </summary>
        public void ResetDeviceScript(Object sender, EventArgs e)
        {
            // A null sender is treated as a lost device and is fatal; the debug message box only
            // adds a visible notice before the throw.
            if (sender == null)
            {
                if (GameSetup.DEBUG)
                    MessageBox.Show("Device gone!");
                throw new Exception("Device gone at ResetDeviceScript");
            }
            // No refill happens while the form is being torn down, not yet created, or the menu is
            // exiting; the non-short-circuit | evaluates all three tests.
            if (isDieNow | !Created |
                (GameMenu.isExit))
                return;
            // During a resize or a lost device the back buffer is not settled, so refilling now
            // would be wasted; the refill is left to a later reset event.
            if (isResizing)
            {
                return;
            }
            if (isDevLost)
            {
                return;
            }


            // In windowed mode the back buffer follows the window, so the aspect ratio is
            // recomputed from it (e.g. 1280 by 720 gives 1.777) and the camera lens and view are
            // rebuilt to match.
            if (GameSetup.isWindowed)
            {
                GameSetup.windowSizeX = device.PresentationParameters.BackBufferWidth;
                GameSetup.windowSizeY = device.PresentationParameters.BackBufferHeight;
                GameSetup.aspect = (float)GameSetup.windowSizeX / (float)GameSetup.windowSizeY;
                camera.SetLens();

                camera.BuildView();
            }

            // Menu mode counts as the menu only outside the in-game menu, so a pause menu over a
            // race still refills the race's ground and power-ups.
            bool isMenu = isMenuMode & !isInGameMenu;

            FillStandardVertexBuffers();

            TextObject.ResetDeviceScript();
            ButtonImg.ResetDeviceScript();

            // These sizes are assigned again on each reset rather than kept from earlier.
            progressbar.SizeX = 0.98f;
            panelLower.SizeY = 0.16000003f;
            panelLower.sizeX = 0.995f;

            energyGauge.SizeX = 0.7f;

            energyBack.SizeX = 0.7f;

            GameMenu.ResetDeviceScript();

            coaster.FillSegmentsVertexBuffers(isEditorMode);

            if (GameSetup.isDrawLava)
                lava.FillVertexBufferDistantMap(currentTrack, false);

            if (!isMenu)
            {
                groundMap.FillVertexBuffer();
            }

            // isUseMini is saved and forced off while the distant ground map is filled, then
            // restored, so that fill is done with the flag off.
            bool useMiniS = GameSetup.isUseMini;

            GameSetup.isUseMini = false;
            if (isMenu)
            {
                // In the menu a one-track demo event is rebuilt on each reset: fixed level index,
                // one lap, skill 0.2, eight opponents, 6:00 time of day. Both currentTrack and
                // menuTrack are taken from it, and the distant map is built for that track.
                currentEvent = new RaceEvent("introrace3", 0, new string[0], new string[0]);
                currentEvent.tracks = new Track[1];
                currentEvent.tracks[0] = Track.LevelFromIndexNum(allLevels, 52502);
                currentEvent.trackRaceData = new TrackRaceData[1];
                currentEvent.trackRaceData[0] = new TrackRaceData();
                currentEvent.trackRaceData[0].laps = 1;
                currentEvent.trackRaceData[0].raceSkillLevel = 0.2f;
                currentEvent.isDemoAvailable = true;
                currentEvent.trackRaceData[0].numOpponents = 8;
                currentEvent.trackRaceData[0].timeHour = 6.0f;
                currentEvent.trackRaceData[0].timeMinute = 00;
                // A course is only picked here if none is set yet, falling back to the first entry
                // of courses.
                if (currentCourse == null)
                    currentCourse = courses[0];

                currentTrack = currentEvent.GetTrack();
                menuTrack = currentEvent.GetTrack();
                distGroundMap.FillVertexBufferDistantMap(menuTrack, false);
            }
            else
            {
                {
                    distGroundMap.FillVertexBufferDistantMap(currentTrack, true);
                }
            }
            GameSetup.isUseMini = useMiniS;


            lake.FillVertexBuffer();
            lakeFloor.FillVertexBuffer();

            // Power-up geometry is refilled only outside the menu; each power-up takes its vertex
            // data from basePowerUp.
            if (!isMenu)
            {
                for (int i = 0; i < powerUps.Length; i++)
                {
                    powerUps[i].SetVertexBuffer(basePowerUp);
                }
            }
            // Only the first numOtherBalls entries of xBalls are refilled, so that count must not
            // exceed the array length.
            for (int i = 0; i < GameSetup.numOtherBalls; i++)
            {
                xBalls[i].FillPNTVertexBufferFromData();
            }

        }

        //**************************************************************************************

        /// <summary>Stores the vertex data to VBs.
        /// </summary>
        public void FillStandardVertexBuffers()
        {
            // Each object's vertex data is rewritten into its existing buffer, with the same
            // feature flags that decided in CreateStandardBuffersEffects whether the buffer was
            // made.
            LoadingScreen.RefillBuffers();
            if (GameSetup.isVolcanoSmoke)
            {
                volcanoSmoke.FillVertexBuffer();
                volcanoStones.FillVertexBuffer();
            }

            if (GameSetup.isSnowing)
            {
                snowing.FillVertexBuffer();
                snowing.SetFlash();
            }

            if (GameSetup.isSky)
            {
                sky.FillVertexBuffer();
            }

            if (GameSetup.isStars)
            {
                stars.FillVertexBuffer();
            }

            // ball, torus and basePowerUp are tested by whether their vertex buffer exists, since
            // CreateStandardBuffersEffects only creates those buffers when their feature flags are
            // on.
            if (ball.vertexBuffer != null)
                ball.FillPNTVertexBufferFromData();
            if (torus.vertexBuffer != null)
                torus.FillPNTVertexBufferFromData();

            if (basePowerUp.vertexBuffer != null)
                basePowerUp.FillPNTVertexBufferFromData();

            if (GameSetup.isScreenPass)
            {
                screenPassMenu.FillVertexBuffer();
            }

            // The blanker and widescreen mask are always created, so they are always refilled.
            blanker.FillVertexBuffer();

            wideScreenMask.FillVertexBuffer();
        }

        //**************************************************************************************

        /// <summary>Loads the commonly used textures to images, and calls the methods that need textures to do whatever they do.
        /// </summary>
        public void LoadStandardTextures(Device dev)
        {
            // Textures are loaded once the device exists; each object loads its own, guarded by
            // the same feature flags used when its buffers and effects are created.
            emptyTexture = CommonTasks.LoadTexture(dev, "menu/empty.png");

            LoadingScreen.ReloadTextures(dev);

            if (GameSetup.isDrawGrass)
            {
                // Grass gets a one-entry texture list; grass is constructed in
                // CreateStandardBuffersEffects, so that call has to come before this one when
                // grass is drawn.
                string[] textureNames = {
                        "gras1.dds"};

                grass.LoadTextures(dev, textureNames);
            }

            if (GameSetup.isVolcanoSmoke)
            {
                volcanoSmoke.LoadTexture(dev);
                volcanoStones.LoadTexture(dev);
            }

            if (GameSetup.isSnowing)
            {
                snowing.LoadTexture(dev);
            }

            if (GameSetup.isDust)
            {
                dust.LoadTexture(dev);
            }

            if (GameSetup.isRailsparks)
            {
                railsparks.LoadTexture(dev);
            }

            if (GameSetup.isBallparks)
            {
                ballsparks.LoadTexture(dev);
            }

            // The four reactor emitters and both energy spark sets are loaded with no feature
            // flag.
            reactorFire.LoadTexture(dev);
            reactorWind.LoadTexture(dev);
            reactorWater.LoadTexture(dev);
            reactorEarth.LoadTexture(dev);

            if (GameSetup.isCrowdElementals)
            {
                Elemental.LoadTextures(device);
            }

            if (GameSetup.isBubbles)
            {
                bubbles.LoadTexture(dev);
            }

            energySparks.LoadTexture(dev);
            energySparks2.LoadTexture(dev);

            if (GameSetup.isScreenPass)
            {
                screenPassMenu.LoadTexture(dev);
            }

            if (GameSetup.isStars)
            {
                stars.LoadTexture(dev);
            }
            if (GameSetup.isSun)
            {
                sun.LoadTexture(dev);
            }
            if (GameSetup.isPlayerBall)
            {
                ball.LoadTexture(dev);
            }
            if (GameSetup.isBallTorus)
            {
                torus.LoadTexture(dev);
            }

            if (GameSetup.isPowerUps)
            {
                basePowerUp.LoadTexture(dev);

                pickupSparks.LoadTexture(dev);
            }


        }

        //**************************************************************************************

        /// <summary>Puts necessary data to vertex buffers and loads textures to effect graphics, if applicable, as well as calls methods that require effect and textures to be ready. 
        /// </summary>
        public void CreateStandardBuffersEffects(Device dev)
        {
            // Creates vertex buffers and effects for each graphics object; within each object the
            // buffer is created before its effect.
            LoadingScreen.RecreateBufferEffects(dev);
            if (GameSetup.isDrawGrass)
            {
                // Grass is generated from groundMap's sub-grid, so groundMap must already hold its
                // data when this runs; a new GrassSubGrid replaces any earlier one.
                grass = new GrassSubGrid(groundMap.subGrid);
                grass.GenerateGrass(dev, grassVertexDecl, groundMap);
                grass.usageName = "grass";
                grass.CreateEffect(dev, "grasstech.fx");
            }

            if (GameSetup.isVolcanoSmoke)
            {
                volcanoSmoke.CreateVertexBuffer(dev);
                volcanoSmoke.CreateEffect(dev);
                volcanoStones.CreateVertexBuffer(dev);
                volcanoStones.CreateEffect(dev);
            }

            if (GameSetup.isSnowing)
            {
                snowing.CreateVertexBuffer(dev);
                snowing.CreateEffect(dev);
            }

            if (GameSetup.isDust)
            {
                dust.CreateVertexBuffer(dev);
                dust.CreateEffect(dev);
            }

            if (GameSetup.isRailsparks)
            {
                railsparks.CreateVertexBuffer(dev);
                railsparks.CreateEffect(dev);
            }

            if (GameSetup.isBallparks)
            {
                ballsparks.CreateVertexBuffer(dev);
                ballsparks.CreateEffect(dev);
            }

            reactorFire.CreateVertexBuffer(dev);
            reactorFire.CreateEffect(dev);
            reactorWind.CreateVertexBuffer(dev);
            reactorWind.CreateEffect(dev);
            reactorWater.CreateVertexBuffer(dev);
            reactorWater.CreateEffect(dev);
            reactorEarth.CreateVertexBuffer(dev);
            reactorEarth.CreateEffect(dev);

            if (GameSetup.isCrowdElementals)
            {
                Elemental.CreateEffects(device);
                Elemental.CreateVertexBuffers(device);
            }

            if (GameSetup.isBubbles)
            {
                bubbles.CreateVertexBuffer(dev);
                bubbles.CreateEffect(dev);
            }

            energySparks.CreateVertexBuffer(dev);
            energySparks.CreateEffect(dev);
            energySparks2.CreateVertexBuffer(dev);
            energySparks2.CreateEffect(dev);

            if (GameSetup.isSky)
            {
                sky.CreateVertexBuffer(dev);
                sky.CreateEffect(dev);

            }

            if (GameSetup.isStars)
            {
                stars.CreateVertexBuffer(dev);
                stars.CreateEffect(dev);
            }



            if (GameSetup.isSun)
            {
                sun.CreateVertexBuffer(dev);
                sun.CreateEffect(dev);
            }

            if (GameSetup.isPlayerBall)
            {
                // Model data is loaded before the buffer is created, which gives
                // FillPNTVertexBufferFromData something to copy on later resets.
                ball.LoadGraphicsData();
                ball.CreateVertexBuffer(dev);
                ball.CreateEffect(dev);
            }

            if (GameSetup.isBallTorus)
            {
                torus.LoadGraphicsData();
                torus.CreateVertexBuffer(dev);
                torus.CreateEffect(dev);
            }

            if (GameSetup.isPowerUps)
            {
                basePowerUp.LoadGraphicsData();
                basePowerUp.CreateVertexBuffer(dev);
                basePowerUp.CreateEffect(dev);
                pickupSparks.CreateVertexBuffer(dev);
                pickupSparks.CreateEffect(dev);
            }

            if (GameSetup.isScreenPass)
            {
                screenPassMenu.CreateVertexBuffer(dev);
                screenPassMenu.CreateEffect(dev);
            }



            blanker.CreateVertexBuffer(dev);
            blanker.CreateEffect(dev);

            wideScreenMask.CreateVertexBuffer(dev);
            wideScreenMask.CreateEffect(dev);

            // Menu, counter, fly screen and intro graphics are initialised last, after the shared
            // buffers and effects above exist.
            GameMenu.InitMenu(dev, mouse, joystick, this);
            counter.InitGraphics(device);
            FlyScreen.InitGraphics(device);
            Intro.InitGraphics(device);
        }

        //**************************************************************************************


        #endregion

        private void OnDestroyDevice(object sender, EventArgs e)
        {
            // Clearing the loop flag before stopping keeps CheckMusic from restarting the track;
            // then all sound effects are stopped.
            if (GameSetup.isMusic)
            {
                isLoopMusic = false;
                StopMusic();
            }
            SoundHandler.StopAll();

            // Shared effects, textures and buffers are disposed in bulk; the lake texture is
            // disposed on its own after null checks on both the lake and its texture.
            CommonTasks.DisposeEffects();
            CommonTasks.DisposeTextures();

            if (lake != null)
                if (lake.texture != null)
                    lake.texture.Dispose();

            CommonTasks.DisposeBuffers();
            TextDisplay.DisposeFonts();

            counter.DisposeFonts();
            KeyboardHandler.Dispose();

            // DirectInput for the mouse is released only if a mouse object was created.
            if (mouse != null)
            {
                mouse.FreeDirectInput();
            }
        }

        /// <summary>
        /// Inits music when the game starts.
        /// </summary>
        public void InitMusic(int track)
        {
            // Cancels any running fade, then opens the file for the track number; 1 to 4 pick
            // their own files and any other value falls back to track 1's file.
            musicFadeAwayCounter = 0;
            switch (track)
            {
                case 1:
                    ourAudio = OpenAudioFile("Rolling_1.0.mp3");
                    break;
                case 2:
                    ourAudio = OpenAudioFile("Mayroller_2.11.mp3");
                    break;
                case 3:
                    ourAudio = OpenAudioFile("Wohoo.mp3");
                    break;
                case 4:
                    ourAudio = OpenAudioFile("Rolling_Again.mp3");
                    break;
                default:
                    ourAudio = OpenAudioFile("Rolling_1.0.mp3");
                    break;
            }
        }

        /// <summary>
        /// Starts a fade away effect that smoothly changes the music from one track to another.
        /// </summary>
        public void MusicVolumeFadeAway(int newTrackNbr)
        {
            // Only records the fade; CheckMusic lowers the counter from 1 each call and swaps to
            // newTrackNbr when it drops below 0.
            musicFadeAwayCounter = 1;
            musicTrackAfterFadeAway = newTrackNbr;
        }

        /// <summary>Starts playing the music.
        /// </summary>
        public void StartMusic()
        {
            // Starting clears any fade and rewinds to the beginning; CheckMusic also calls this to
            // loop a track whose position has stopped moving.
            musicFadeAwayCounter = 0;
            if (ourAudio != null)
            {
                ourAudio.CurrentPosition = 0;

                // Setting 100 gives exponent 0 and Pow 1, so -501; setting 0 gives exponent 4 and
                // -10500, clamped to -10000.
                int volume = -500 - (int)FMath.Pow(10, (100 - GameSetup.volumeMusic) / 25);  // volume     set between 0= no loudness loss and -10000 = max loss
                if (volume < -10000)
                    volume = -10000;
                ourAudio.Volume = volume;

                // The loop flag is set even when music is turned off, so CheckMusic can start
                // playback later if the music setting is switched on.
                isLoopMusic = true;
                if (GameSetup.isMusic)
                {
                    // play
                    ourAudio.Play();
                    isWasMusic = true;
                }
                else
                    isWasMusic = false;
            }
        }

        /// <summary>Stops playing the music.
        /// </summary>
        public void StopMusic()
        {
            // Unlike DisableMusic, this also clears isLoopMusic, so CheckMusic will not start the
            // track again.
            musicFadeAwayCounter = 0;
            if (ourAudio != null)
            {
                ourAudio.Stop();
                isLoopMusic = false;
                isWasMusic = false;
            }
        }

        /// <summary>
        /// Stops playing the music, but keeps it ready.
        /// </summary>
        public void DisableMusic()
        {
            // isLoopMusic is left as it is, so CheckMusic restarts the track at its next
            // one-second check once the settings allow it.
            musicFadeAwayCounter = 0;
            if (ourAudio != null)
            {
                ourAudio.Stop();
                isWasMusic = false;
            }
        }

        /// <summary>Checks the game's music and plays it or disables it according to settings. Does it at a frequency of a second. It does not check music always.
        /// Also checks volume of music so it gets to intended level smoothly.
        /// </summary>
        public void CheckMusic(bool isUnderwater)
        {
            if (ourAudio == null)
                return;

            // While a fade runs, the rest of the checks are skipped. The counter drops by 0.3 per
            // second of dt, so a fade from 1 takes about 3.3 seconds before the new track is
            // opened and started.
            if (musicFadeAwayCounter > 0)
            {
                musicFadeAwayCounter -= counter.dt * 0.3f;
                if (musicFadeAwayCounter < 0)
                {
                    musicFadeAwayCounter = 0;
                    StopMusic();
                    InitMusic(musicTrackAfterFadeAway);
                    StartMusic();
                }
                else
                {
                    // The scaled setting shrinks with the counter: at setting 100 and counter 0.5
                    // the exponent is 2, giving -600; near counter 0 it nears -10500, clamped to
                    // -10000.
                    int fadeVolume = -500 - (int)FMath.Pow(10, (100 - GameSetup.volumeMusic * musicFadeAwayCounter) / 25);  // volume     set between 0= no loudness loss and -10000 = max loss
                    if (fadeVolume < -10000)
                        fadeVolume = -10000;
                    ourAudio.Volume = fadeVolume;
                    return;
                }
            }

            timeSinceMusicWasChecked += counter.dt;
            // Pause, or a lost device while music plays, stops music and all sound effects on
            // every call, ahead of the one-second gate.
            if ((isDevLost & isWasMusic) | pause)
            {
                DisableMusic();
                SoundHandler.StopAll();
            }



            // The remaining checks run only once more than a second of dt has built up since the
            // last time.
            if (timeSinceMusicWasChecked > 1.0f)
            {
                timeSinceMusicWasChecked = 0;
            }
            else
                return;

            if (isDevLost)
                return;

            // With isWasMusic tracking whether playback is on, these two tests bring playback in
            // line with the music setting.
            if ((GameSetup.isMusic & !isWasMusic & isLoopMusic))
                StartMusic();
            if (!GameSetup.isMusic & isWasMusic)
                DisableMusic();
            if (isLoopMusic & GameSetup.isMusic & !isDevLost)
            {
                // If the position has not moved in a second the track has ended, so it is
                // restarted from the start; this is how looping works.
                if (lastAudioPosition == ourAudio.CurrentPosition)
                    StartMusic();
                lastAudioPosition = ourAudio.CurrentPosition;
            }

            // The target level is quieter by 1500 underwater before the same setting-based loss is
            // subtracted and clamped.
            int volume = -500;  // volume     set between 0= no loudness loss and -10000 = max loss
            if (isUnderwater)
            {
                volume = -2000;
            }
            volume -= (int)FMath.Pow(10, (100 - GameSetup.volumeMusic) / 25);
            if (volume < -10000)
                volume = -10000;
            int curVol = ourAudio.Volume;
            // The volume moves a dt-sized share of the way to the target each call: from -500
            // toward -2000 with dt 0.1 it becomes -650.
            ourAudio.Volume = curVol - (int)((curVol - volume) * counter.dt);

        }
    }

}
