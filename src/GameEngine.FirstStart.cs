/*
 * Builds the game's start-up and menu scene on the main form. InitFirstStart creates objects that
 * persist: opponent balls, particle systems, camera, sound, sky, stars and the level data with a
 * placeholder player. InitMenuStart uses those objects. It sets up a fixed one-track demo event
 * and decides from the player's cut-scene flags whether an intro plays. It then picks quality
 * settings, clears the particle systems and rebuilds the terrain, lava, lake, opponents and
 * coaster for the menu background, redrawing the loading screen between steps. The two Player
 * methods fill the shared player and scoreObj fields that both init methods read.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;
using Microsoft.DirectX.DirectInput;

////////////////////////////////////////////////////////////////////////////////////////////////
namespace RollinCoaster
{
    public partial class GameEngine : Form
    {
        ///////////////////////////////////////////////////////////////
        public void InitMenuStart()
        {

            // Keep the event that was active before it is replaced by the menu's own event below.
            lastPlayedEvent = currentEvent;

            currentEvent = new RaceEvent("introrace3", 0, new string[0], new string[0]); // DEFAULT
            currentEvent.tracks = new Track[1];
            // Looks up the level with index number 52502 in allLevels, which InitFirstStart loads
            // from the level file, so InitFirstStart has to have run first.
            currentEvent.tracks[0] = Track.LevelFromIndexNum(allLevels, 52502);
            currentEvent.trackRaceData = new TrackRaceData[1];

            currentEvent.trackRaceData[0] = new TrackRaceData();
            currentEvent.trackRaceData[0].laps = 1;
            // This skill value also drives the opponent setup further down; with 0.2 each group-0
            // opponent gets floor(0.2 * 1.1 * 40) = 8 upgrade points.
            currentEvent.trackRaceData[0].raceSkillLevel = 0.2f; // very einfach
            currentEvent.isDemoAvailable = true;
            // This count becomes GameSetup.numOtherBalls below. It must stay within the 20 xBalls
            // slots that InitFirstStart allocates, because the rebuild loop indexes xBalls
            // directly.
            currentEvent.trackRaceData[0].numOpponents = 8;
            currentEvent.trackRaceData[0].timeHour = 6.0f;
            currentEvent.trackRaceData[0].timeMinute = 0.0f;

            // Falls back to the first loaded course only when none is selected yet; the area-name
            // comparisons further down read currentCourse.name, so it must be set by then.
            if (currentCourse == null) currentCourse = courses[0];
            // Both fields point to the event's track; currentTrack supplies the world size below,
            // and menuTrack is passed to the distant terrain, lava and cut scenes.
            currentTrack = currentEvent.GetTrack();
            menuTrack = currentEvent.GetTrack();

            GameMenu.lastMenu = GameMenu.MenuType.Main;
            SetMenuMode();
            counter.HelpTextsOff();

            // isIntro starts from GameSetup.isShowIntro (set in InitFirstStart); in this method it
            // can only be switched on, never back off.
            if (player.numTimesPlayedTotal == 1) // einmal, und dann gar nicht
            {
                isIntro = true;
            }

            // Uses the non-short-circuit &, so both sides are always evaluated. Once cut scene 3
            // has been seen and a game was already played this session, an unseen cut scene for
            // the ball's element (flags 4 to 7 for Fire, Water, Earth, Wind) forces the intro. The
            // block near the end repeats these tests to pick the scene, so both places must stay
            // in step.
            if (GameSetup.timesPlayedThisSession > 0 &
                player.isHasShowCutScene[3])
            {
                if (ball.element == RollinBall.ElementTypes.Fire &
                    !player.isHasShowCutScene[4]) { isIntro = true; }
                if (ball.element == RollinBall.ElementTypes.Water &
                  !player.isHasShowCutScene[5]) { isIntro = true; }
                if (ball.element == RollinBall.ElementTypes.Earth &
                    !player.isHasShowCutScene[6]) { isIntro = true; }
                if (ball.element == RollinBall.ElementTypes.Wind &
                    !player.isHasShowCutScene[7]) { isIntro = true; }
            }

            // Music selection depends on the intro decision just made, so this must come after all
            // the isIntro checks.
            if (isIntro) InitMusic(0); else InitMusic(4);
            StartMusic();

            ScreenPass.alphaAdd = -1.0f;
            ScreenPass.alphaAddGoal = ScreenPass.alphaAdd;

            CommonTasks.FlushTextureArray();
            counter.timeToDisplayPressAnyKey = 200.0f;
            counter.IsSetTimeToDisplayPressAnyKey = false;

            // These defaults stay in force if computerPerformance matches no case. They equal the
            // Max grid values, but they leave isUseMini and useMiniDistance as they were.
            int computerGrade = 1;
            int computerGradeDist = 1;
            particleFactor = 1.0f;
            fogFactor = 1.0f;

            // Lower grades get larger grid values: Min and Low use 16 for the near ground and 4
            // for the distant ground and lava, Mid uses 8 and 2, High 4 and 2, Max 1 and 1. Only
            // Max turns isUseMini on.
            switch (GameSetup.computerPerformance)
            {
                case GameSetup.Grade.Min:
                    GameSetup.useMiniDistance = 200.0f;
                    computerGrade = 16;
                    computerGradeDist = 4;
                    particleFactor = 0.5f;
                    fogFactor = 0.3f;
                    GameSetup.isUseMini = false;
                    break;
                case GameSetup.Grade.Low:
                    GameSetup.useMiniDistance = 200.0f;
                    computerGrade = 16;
                    computerGradeDist = 4;
                    particleFactor = 0.6f;
                    fogFactor = 0.5f;
                    GameSetup.isUseMini = false;
                    break;
                case GameSetup.Grade.Mid:
                    GameSetup.useMiniDistance = 250.0f;
                    computerGrade = 8;
                    computerGradeDist = 2;
                    particleFactor = 0.9f;
                    fogFactor = 0.8f;
                    GameSetup.isUseMini = false;
                    break;
                case GameSetup.Grade.High:
                    GameSetup.useMiniDistance = 300.0f;
                    computerGrade = 4;
                    computerGradeDist = 2;
                    particleFactor = 1.0f;
                    fogFactor = 1.0f;
                    GameSetup.isUseMini = false;
                    break;
                case GameSetup.Grade.Max:
                    GameSetup.useMiniDistance = 300.0f;
                    computerGrade = 1;
                    computerGradeDist = 1;
                    particleFactor = 1.0f;
                    fogFactor = 1.0f;
                    GameSetup.isUseMini = true;
                    break;
            }

            ///////////////////////////////////////////////////////////////
            light = new LightProperties();
            light.ambient = GameSetup.lightAmbient;
            light.diffuse = GameSetup.lightDiffuse;
            light.specular = GameSetup.lightSpecular;
            // fogFactor is static on LightProperties, so this setting is shared by every user of
            // that class.
            LightProperties.fogFactor = fogFactor;

            GameMenu.menuTimeHourOfDay = 8.4f;

            //////////////////////////////////////////////////////////////////
            GameSetup.worldXSize = currentTrack.worldXSize;
            GameSetup.worldZSize = currentTrack.worldZSize;

            // Water height is a fixed fraction of the world height; for example a height of 100
            // with a divider of 4 puts the water at 25.
            GameSetup.worldHeight = GameSetup.GetWorldHeight(currentTrack.worldXSize);
            GameSetup.waterHeight = GameSetup.worldHeight / GameSetup.waterHeightDivider;

            // The camera sits at world height above the origin corner and looks at the world's
            // centre; a 512 by 512 world gives a target of (256, 0, 256).
            camera.pos = new Vector3(0.0f, GameSetup.worldHeight, 0.0f);
            camera.LookAtNormalUp(new Vector3(GameSetup.worldXSize / 2.0f, 0.0f, GameSetup.worldZSize / 2.0f));
            // Field of view is 0.28π, about 50 degrees. The far plane is fogStart + fogRange, so
            // nothing beyond the fully fogged distance is rendered.
            camera.SetLens(0.28f * FMath.PI, GameSetup.aspect, 1.0f, light.fogStart + light.fogRange);
            camera.BuildView();
            camera.InitShakeMenu();

            ///////////////////////////////////////////////////////////////
            GameSetup.worldSubGridSize = 16;

            ///////////////////////////////////////////////////////////////            
            if (GameSetup.isDust)
            {
                // Each guarded particle system is only created in InitFirstStart under the same
                // GameSetup flag. The KillAll calls carry the same guards, while the energy and
                // reactor systems are created unconditionally and cleared here without one.
                dust.KillAll();
            }

            if (GameSetup.isRailsparks)
            {
                railsparks.KillAll();
            }

            if (GameSetup.isBallparks)
            {
                ballsparks.KillAll();
            }

            if (GameSetup.isBubbles)
            {
                bubbles.KillAll();
            }

            energySparks.KillAll();
            energySparks2.KillAll();
            reactorFire.KillAll();
            reactorWind.KillAll();
            reactorWater.KillAll();
            reactorEarth.KillAll();

            if (GameSetup.isVolcanoSmoke)
            {
                volcanoSmoke.KillAll();
                volcanoStones.KillAll();
            }

            if (GameSetup.isPowerUps)
            {
                pickupSparks.KillAll();
            }

            if (GameSetup.isCrowdElementals)
            {
                Elemental.KillAll();
            }

            GameMenu.menuSparks0.KillAll();
            GameMenu.sparksFire.KillAll();
            GameMenu.sparksWater.KillAll();
            GameMenu.sparksEarth.KillAll();
            GameMenu.sparksWind.KillAll();


            // The course name is matched against areaNames 1 to 3 to pick the skybox index and the
            // falling-particle style. Any other name, areaNames[0] included, gets index 0. snowing
            // exists only when isSnowing is set, hence the guard.
            if (currentCourse.name == GameSetup.areaNames[1])
            {
                SkyBox.courseIndexNum = 1;
                if (GameSetup.isSnowing) snowing.SetAsh();
            }
            else if (currentCourse.name == GameSetup.areaNames[2])
            {
                SkyBox.courseIndexNum = 2;                
                if (GameSetup.isSnowing) snowing.SetLava();
            }
            else if (currentCourse.name == GameSetup.areaNames[3])
            {
                SkyBox.courseIndexNum = 3;
                if (GameSetup.isSnowing) snowing.SetTerfa();
            }
            else
            {
                SkyBox.courseIndexNum = 0;
                if (GameSetup.isSnowing) snowing.SetFlash();
            }


            if (GameSetup.isCrowdElementals)
            {
                // Clears the crowd again before generating a new one; the intro flag is passed in
                // so the crowd can differ when an intro is going to play.
                Elemental.KillAll();
                elementals = Elemental.GenerateIntroElementals(
                    GameSetup.numCrowdElementals, rand, isIntro);
            }

            // The loading screen is redrawn after each heavy step so the screen keeps updating
            // during this long method.
            LoadingScreen.DrawScreen(device, counter, light, camera);
            GameMenu.StartMenu(player, ball, currentCourse, scoreObj, courses, device, currentEvent);

            // Old vertex buffers are released before the objects are rebuilt, because this method
            // rebuilds them on every menu start.
            if (groundMap != null) groundMap.DisposeVertexBuffer();
            if (lava != null) lava.DisposeVertexBuffer();

            groundMap = new GroundMap(GameSetup.worldXSize, GameSetup.worldZSize, computerGrade,
                GameSetup.worldHeight, "overlay.jpg");

            groundMap.AddWorldMap(currentTrack.worldPos.X,
                                currentTrack.worldPos.Z,
                                GameSetup.worldMapFilename,
                                false);


            LoadingScreen.DrawScreen(device, counter, light, camera);
            // This depth bitmap from the water height is kept for the lake, which uses it as its
            // texture near the end of the lake setup.
            Bitmap heightBitmap = groundMap.GenerateDepthBMPFromHeight(GameSetup.waterHeight);

            groundMap.GenerateSubGrid(4, GameSetup.worldSubGridSize, GameSetup.worldSubGridSize);

            string[] textures;
            bool useMiniOld;
            ///////////////////////////////////////////////////////////////
            if (GameSetup.isDrawGround)
            {
                textures = GameSetup.groundMapTextures1;

                groundMap.SetGroundColors(currentCourse);
                // isUseMini is saved and forced off while the distant ground and lava are built,
                // then restored at the end of this block. When isDrawGround is false, the value
                // from the quality switch stays as it was.
                useMiniOld = GameSetup.isUseMini;
                GameSetup.isUseMini = false;
                LoadingScreen.DrawScreen(device, counter, light, camera);

                if (distGroundMap != null) distGroundMap.DisposeVertexBuffer();
                GameSetup.isUseMini = false;
                // The distant map covers the world scaled by worldMapSizeFactor, uses the coarser
                // distance grade and half the sub-grid size, e.g. 16 / 2 = 8 cells.
                distGroundMap = new GroundMap(
                    GameSetup.worldXSize * GameSetup.worldMapSizeFactor,
                    GameSetup.worldZSize * GameSetup.worldMapSizeFactor,
                    computerGradeDist, GameSetup.worldHeight, GameSetup.worldMapFilename);

                distGroundMap.GenerateSubGrid(4,
                    GameSetup.worldSubGridSize / 2, GameSetup.worldSubGridSize / 2);

                distGroundMap.CreateVertexBuffer(device,
                   new VertexDeclaration(device, UserVertexFormats.PNTvertex.elements));

                distGroundMap.FillVertexBufferDistantMap(currentTrack, false);

                LoadingScreen.DrawScreen(device, counter, light, camera);

                textures = GameSetup.groundMapTextures1;
                distGroundMap.LoadTextures(device, textures);

                // The texture tiling is multiplied by the same factor as the map size. This
                // happens after LoadTextures and before the effect is attached.
                distGroundMap.textureTileScale *= GameSetup.worldMapSizeFactor;
                distGroundMap.subGrid.effect = CommonTasks.CreateEffect(device, "groundtech.fx");

                distGroundMap.SetGroundColors(currentCourse);


                ///////////////////////////////////////////////////////////////
                LoadingScreen.DrawScreen(device, counter, light, camera);

                ///////////////////////////////////////////////////////////////
                GameSetup.eruptionFrac = 0.0f;
                // The lava layer is built over the near ground map. Its current and target lava
                // fraction both start at the race data's starting value, so no change is pending
                // at start.
                lava = new LavaMap(groundMap,
                    computerGradeDist, "volcanoislandLavaMap.png");
                lava.textureTileScale = 64.0f;
                lava.lavaFraction = currentEvent.GetRaceData().lavaFractionStart;
                lava.wantedLavaFraction = currentEvent.GetRaceData().lavaFractionStart;

                // Until cut scene 2 has been seen, the lava is set to zero and a fixed ash amount
                // of 23 is applied to the ground.
                if (!player.isHasShowCutScene[2])
                {
                    lava.lavaFraction = 0.0f;
                    lava.wantedLavaFraction = 0.0f;
                    groundMap.volcanoAshAmount = 23.0f; // no boil
                }

                lava.heightMult = 1.0f;
                // The lava is lowered by one hundredth of the world height, e.g. -2 for a world
                // height of 200.
                lava.heightAdd = -GameSetup.worldHeight /100.0f; 
                // The lava object always exists inside this block, but its grid and graphics are
                // only built when lava drawing is enabled.
                if (GameSetup.isDrawLava)
                {
                    lava.GenerateSubGrid(4,
                        GameSetup.worldSubGridSize / 2, GameSetup.worldSubGridSize / 2);
                    lava.CreateGraphics(device, true, menuTrack);
                }

                GameSetup.isUseMini = useMiniOld;
                ///////////////////////////////////////////////////////////////
            }
            LoadingScreen.DrawScreen(device, counter, light, camera);

            // Lets the form process pending window messages during the long load; any exception
            // from it is swallowed so loading carries on.
            try
            {
                System.Windows.Forms.Application.DoEvents();
            }
            catch (Exception)
            { }


            LoadingScreen.DrawScreen(device, counter, light, camera);

            try
            {
                System.Windows.Forms.Application.DoEvents();
            }
            catch (Exception)
            { }

            // The number of opponents rebuilt comes from the menu event, which is 8 here.
            GameSetup.numOtherBalls = currentEvent.trackRaceData[0].numOpponents;

            ///////////////////////////////////////////////////////////////
            if (GameSetup.isOtherBalls)
            {
                // ele cycles through 0, 1, 2, 3, so ball i gets element value i mod 4; with 8
                // balls, each of the four values is used twice.
                int ele = 0;

                for (int i = 0; i < GameSetup.numOtherBalls; i++)
                {
                    // The balls created at first start are replaced here, so each menu start
                    // rebuilds their graphics and frees those of the balls it replaces.
                    xBalls[i].DisposeVertexBuffer();
                    if (xBalls[i].effect != null) xBalls[i].effect.Dispose();
                    xBalls[i] = new OtherBall(rand, i);
                    xBalls[i].SetElement((RollinBall.ElementTypes)ele);
                    ele++; if (ele > 3) ele = 0;
                    // The order matters: data must be loaded before the vertex buffer is created
                    // and filled, and the effect and texture come after the buffer.
                    xBalls[i].LoadGraphicsData();
                    xBalls[i].CreateVertexBuffer(device);
                    xBalls[i].FillPNTVertexBufferFromData();
                    xBalls[i].CreateEffect(device);
                    xBalls[i].LoadTexture(device);
                }
            }


            LoadingScreen.DrawScreen(device, counter, light, camera);
            try
            {
                System.Windows.Forms.Application.DoEvents();
            }
            catch (Exception)
            { }

            ///////////////////////////////////////////////////////////////
            if (GameSetup.isLake)
            {
                if (lake != null) lake.DisposeVertexBuffer();
                lake = new Floorobject(GameSetup.worldXSize, GameSetup.worldZSize,
                   GameSetup.waterHeight);
                // Laguna colours are the default. Areas 1 to 3 override them, and areas 2 and 3
                // share the same colour set.
                lake.SetLagunaColors();

                if (currentCourse.name == GameSetup.areaNames[1]) lake.SetWastelandsColors();
                else if (currentCourse.name == GameSetup.areaNames[2]) lake.SetPart3Colors();
                else if (currentCourse.name == GameSetup.areaNames[3]) lake.SetPart3Colors();

                // Depth factors for the water's transparency and colour, with the colour depth
                // capped at 1.
                lake.alphaDepthFactor = 16.0f;
                lake.colorDepthFactor = 1.0f;
                lake.colorDepthMax = 1.0f;

                lake.textureFilename = "";

                lake.wavesTileFactor = 100.0f;


                // Two wave layers scroll at 0.01. The second direction (0.9, 0.43) has length
                // about 0.997, so both move at almost the same speed in different directions.
                float scrollSpeedWater = 0.01f;
                lake.scrollSpeed1 = new Vector2(1.0f, 0.0f) * scrollSpeedWater;
                lake.scrollSpeed2 = new Vector2(0.9f, 0.43f) * scrollSpeedWater;

                // The grid must be calculated before the vertex buffer is created and filled.
                lake.CalcGrid();
                lake.CreateVertexBuffer(device);
                lake.FillVertexBuffer();
                LoadingScreen.DrawScreen(device, counter, light, camera);
                lake.CreateEffect(device);

                lake.LoadTexture(device);
                lake.SetTexture(device, heightBitmap);

                /////
                if (lakeFloor != null) lakeFloor.DisposeVertexBuffer();
                // The lake floor is a flat plane at height -3 under the water surface.
                lakeFloor = new FloorobjectSimple(GameSetup.worldXSize, GameSetup.worldZSize,
                    -3.0f, light);

                lakeFloor.CalcGrid();
                lakeFloor.CreateVertexBuffer(device);
                lakeFloor.FillVertexBuffer();
                lakeFloor.CreateEffect(device);


            }

            LoadingScreen.DrawScreen(device, counter, light, camera);
            try
            {
                System.Windows.Forms.Application.DoEvents();
            }
            catch (Exception)
            { }

            if (GameSetup.isCoaster)
            {
                if (coaster != null) coaster.DisposeAllVertexBuffer();
                coaster = new Coaster();
                // The coaster file path is the executable path, coasterPath and the track's
                // coasterFilename joined with "/".
                coaster.LoadFromFile(
                    GameSetup.executablePath + "/" + GameSetup.coasterPath + "/" +
                    currentEvent.GetTrack().coasterFilename);

                // Course colours are applied before the segment buffers are filled, so the filled
                // vertices use them.
                currentCourse.ApplyColors(coaster);
                coaster.CreateVertexBuffers(device);
                coaster.FillSegmentsVertexBuffers(isEditorMode);

                LoadingScreen.DrawScreen(device, counter, light, camera);
                coaster.CreateSegmentEffect(device);

                // Texture slot 1 of the two segments named by GameSetup's intro logo indices is
                // overwritten before LoadTextures, so those images are what get loaded.
                coaster.segments[GameSetup.introLogoSegment0].textureFilenames[1] =
                    "coaster/" + "bergeloGOE.jpg";
                coaster.segments[GameSetup.introLogoSegment1].textureFilenames[1] =
                    "coaster/" + "titleGOE.jpg";

                coaster.LoadTextures(device);

                // The coaster is analysed for the AI here, before the opponents are placed on it
                // further down.
                coaster.AnalyzeForAI();
                
                editor = new CoasterEditor(coaster);
            }


            LoadingScreen.DrawScreen(device, counter, light, camera);

            ///////////////////////////////////////////////////////////////
            ///////////////////////////////////////////////////////////////
            if (GameSetup.isOtherBalls)
            {
                // Every opponent is counted as group 0, so numOpponents is 0 and the random bumps
                // to numAdvanced2 are capped back to 0. Both counters are zeroed anyway, so every
                // ball takes the first branch. The three NextDouble calls still advance rand.
                int numAdvanced1 = currentEvent.GetRaceData().numOpponents;
                int numOpponents = currentEvent.GetRaceData().numOpponents - numAdvanced1;
                int numAdvanced2 = (int)FMath.Ceil(numOpponents / 2.0f);
                if (rand.NextDouble() < currentEvent.GetRaceData().raceSkillLevel) numAdvanced2++;
                if (rand.NextDouble() < currentEvent.GetRaceData().raceSkillLevel * 0.5f) numAdvanced2++;
                if (rand.NextDouble() < currentEvent.GetRaceData().raceSkillLevel * 0.1f) numAdvanced2++;

                if (numAdvanced2 > numOpponents) numAdvanced2 = numOpponents;

                int numNormal = currentEvent.GetRaceData().numOpponents - numAdvanced1 - numAdvanced2;

                numAdvanced2 = 0;
                numNormal = 0;
                for (int i = 0; i < GameSetup.numOtherBalls; i++)
                {
                    // Each ball is placed at its start position by index on a single line along
                    // the coaster, then its initial properties are reset before its group values
                    // are set.
                    xBalls[i].PlaceOtherBallAtStartPosSingleLine(i, coaster, camera, 0.0f);

                    xBalls[i].SetInitialBallProperties();

                    // Group 0 gets full speed and skill * 1.1 * 40 upgrade points, capped at 40.
                    // At skill 0.2 that is 8 points; the other groups would get speed 0.9 + 0.2 /
                    // 5 = 0.94 and 0.5 + 0.2 / 1.5 ≈ 0.63.
                    if (numAdvanced1 > 0)
                    {
                        numAdvanced1--; // 0 speed
                        xBalls[i].speedModifier = 1.0f;
                        xBalls[i].numUpdates = Math.Min(
                            40,
                            (int)FMath.Floor(currentEvent.GetRaceData().raceSkillLevel *
                            1.1f * 40.0f)
                        );
                        xBalls[i].groupNumber = 0;
                    }
                    else if (numAdvanced2 > 0)
                    {
                        numAdvanced2--; // 1 speed
                        xBalls[i].speedModifier = 0.9f + currentEvent.GetRaceData().raceSkillLevel / 5.0f;
                        xBalls[i].numUpdates = Math.Min(
                            40,
                            (int)FMath.Floor(currentEvent.GetRaceData().raceSkillLevel *
                            0.9f * 40.0f)
                        );
                        xBalls[i].groupNumber = 1;
                    }
                    else
                    {
                        numNormal--; // 2 speed
                        xBalls[i].speedModifier = 0.5f + currentEvent.GetRaceData().raceSkillLevel / 1.5f;
                        xBalls[i].numUpdates = Math.Min(
                            40,
                            (int)FMath.Floor(currentEvent.GetRaceData().raceSkillLevel *
                            0.5f * 40.0f)
                        );
                        xBalls[i].groupNumber = 2;
                    }

                    // Each upgrade point goes to a random one of the four updateLevel slots, so 8
                    // points spread unevenly over four slots. The resulting levels are then
                    // applied to the ball.
                    for (int j = 0; j < xBalls[i].numUpdates; j++)
                    {
                        int s = rand.Next(4);
                        xBalls[i].updateLevel[s]++;
                    }
                    xBalls[i].updates.UpdateForElement(xBalls[i], xBalls[i].updateLevel, null);
                }

            }
            ///////////////////////////////////////////////////////////////            

            try
            {
                System.Windows.Forms.Application.DoEvents();
            }
            catch (Exception)
            { }
            ///////////////////////////////////////////////////////////////
            if (isIntro)
            {
                // InitIntro runs whenever isIntro is set, including when it came only from
                // GameSetup.isShowIntro and none of the cut-scene branches below match.
                Intro.InitIntro(camera, coaster, counter);

                // The first-ever play takes priority over the element cut scenes.
                if (player.numTimesPlayedTotal == 1) // einmal, und dann gar nicht
                {
                    Intro.isIntroMode = true;
                    Intro.introType = Intro.IntroType.AfterFirstPlay;
                    Intro.InitCutScene2Intro(counter, camera, menuTrack, volcanoSmoke);
                    // Marking scene 3 as seen is what lets the element cut scenes start on a later
                    // menu start in a session that has already played a game.
                    player.isHasShowCutScene[3] = true;
                }
                else if (GameSetup.timesPlayedThisSession > 0 &
                        player.isHasShowCutScene[3])
                {

                    // The ball has one element, so at most one of these four blocks runs. Its flag
                    // is set at once so that scene plays only once.
                    if (ball.element == RollinBall.ElementTypes.Fire & 
                        !player.isHasShowCutScene[4])
                    {
                        Intro.isIntroMode = true;
                        player.isHasShowCutScene[4] = true;
                        Intro.introType = Intro.IntroType.CutSceneFire;
                        Intro.InitCutSceneElement(RollinBall.ElementTypes.Fire,
                            counter, camera, menuTrack);
                    }
                    if (ball.element == RollinBall.ElementTypes.Water & 
                        !player.isHasShowCutScene[5])
                    {
                        Intro.isIntroMode = true;
                        player.isHasShowCutScene[5] = true;
                        Intro.introType = Intro.IntroType.CutSceneWater;
                        Intro.InitCutSceneElement(RollinBall.ElementTypes.Water,
                            counter, camera, menuTrack);
                    }
                    if (ball.element == RollinBall.ElementTypes.Earth & 
                        !player.isHasShowCutScene[6])
                    {
                        Intro.isIntroMode = true;
                        player.isHasShowCutScene[6] = true;
                        Intro.introType = Intro.IntroType.CutSceneEarth;
                        Intro.InitCutSceneElement(RollinBall.ElementTypes.Earth,
                            counter, camera, menuTrack);
                    }
                    if (ball.element == RollinBall.ElementTypes.Wind & 
                        !player.isHasShowCutScene[7])
                    {
                        Intro.isIntroMode = true;
                        player.isHasShowCutScene[7] = true;
                        Intro.introType = Intro.IntroType.CutSceneWind;
                        Intro.InitCutSceneElement(RollinBall.ElementTypes.Wind,
                            counter, camera, menuTrack);
                    }
                }
            }


            LoadingScreen.DrawScreen(device, counter, light, camera);
            // Help texts are built from the current input devices and player, then hidden straight
            // away for the menu.
            counter.SetHelpTexts(joystick, mouse, player);
            counter.HelpTextsOff();

            // The mouse is put in non-exclusive mode for this form.
            mouse.SetNonExclusive(this);

            // Reads the coaster's first segment, so the coaster must have been built above.
            camera.lastPos = coaster.segments[0].pos;
        }

        ///////////////////////////////////////////////////////////////
        ///////////////////////////////////////////////////////////////
        public void InitFirstStart()
        {
            ///////////////////////////////////////////////////////////////
            if (GameSetup.isPowerUps)
            {
                // Template power-up of the acceleration/add kind, created only when power-ups are
                // enabled.
                basePowerUp = new PowerUp(PowerUp.MainType.acc, PowerUp.OpType.add, 0, 0, 0);
            }

            if (GameSetup.isPlayerBall)
            {
                ball = new PlayerBall();
            }

            if (GameSetup.isBallTorus)
            {
                torus = new BallTorus();
            }

            if (GameSetup.isOtherBalls)
            {
                // Allocates 20 opponent slots up front; InitMenuStart reuses and rebuilds the
                // first numOtherBalls of them, so that count must not exceed 20.
                xBalls = new OtherBall[20];
                for (int i = 0; i < xBalls.Length; i++)
                {
                    xBalls[i] = new OtherBall(rand, i);
                }
            }

            ///////////////////////////////////////////////////////////////
            isMenuMode = true;
            isLevelMode = false;
            isChangeRenderLoop = false;
            isIntro = GameSetup.isShowIntro;

            VolcanoSmoke.isForceNoEruptionBlow = true;

            // Loads every level from the level file and, through the out parameter, the courses
            // list that InitMenuStart falls back to.
            allLevels = Track.LoadLevelsFromFile(out courses,
                GameSetup.executablePath + "/" + GameSetup.coasterPath + "/leveldata_visland.lvl");

            if (courseLevels == null) courseLevels = new Track[0];

            // A placeholder player is created from scratch rather than loaded. This must happen
            // after allLevels is loaded, because its check and the current track and area lookups
            // read allLevels.
            DummyPlayer();
            currentTrack = Track.CurrentLevel(allLevels, player);
            player.currentArea = Track.CurrentCoarse(allLevels, player);
            GameMenu.currentCoarse = player.currentArea;
            ///////////////////////////////////////////////////////////////

            camera = new Camera();

            // Camera offset (0, 1.6, -7) scaled by 0.45 gives (0, 0.72, -3.15).
            camera.SetDistance(new Vector3(0, 1.6f, -7.0f) * 0.45f);

            ///////////////////////////////////////////////////////////////


            SoundHandler.Init(this);
            // SoundHandler is initialised with this form before any sounds are loaded.
            SoundHandler.LoadAllSounds();




            counter = new Counter();

            if (GameSetup.isVolcanoSmoke)
            {
                volcanoSmoke = new VolcanoSmoke();
                volcanoStones = new VolcanoStones();
            }

            if (GameSetup.isSnowing)
            {
                snowing = new SnowingParticles();
            }

            if (GameSetup.isDust)
            {
                // Dust particles get a base lifetime of 0.4 with a variation of 0.1.
                dust = new Sparks();
                dust.nameDesc = "dust";
                dust.lifetime0 = 0.4f;
                dust.lifetimeVariation = 0.1f;
            }

            if (GameSetup.isRailsparks)
            {
                railsparks = new Sparks();
                railsparks.nameDesc = "railing";
                railsparks.SetAsRailsparks();
            }

            if (GameSetup.isBallparks)
            {
                ballsparks = new Sparks();
                ballsparks.SetAsBallsparks();
                ballsparks.nameDesc = "ball";
            }

            reactorFire = new Sparks();
            reactorFire.SetAsReactorFire();
            reactorFire.nameDesc = "reactor-fire";

            reactorWind = new Sparks();
            reactorWind.SetAsReactorWind();
            reactorWind.nameDesc = "reactor-wind";

            reactorWater = new Sparks();
            reactorWater.SetAsReactorWater();
            reactorWater.nameDesc = "reactor-water";

            reactorEarth = new Sparks();
            reactorEarth.SetAsReactorEarth();
            reactorEarth.nameDesc = "reactor-earth";
            
            if (GameSetup.isPowerUps)
            {
                pickupSparks = new Sparks();
                pickupSparks.SetAsPickupSparks();
                pickupSparks.nameDesc = "pickup";
            }

            if (GameSetup.isCrowdElementals)
            {
                Elemental.InitElemental();
            }

            if (GameSetup.isBubbles)
            {
                bubbles = new Sparks();
                bubbles.SetAsBubbles();
                bubbles.nameDesc = "bubbles";
            }

            // The two menu energy spark systems share effect and texture. They differ in lifetime,
            // size and acceleration direction: x for the first, y for the second.
            energySparks = new Sparks();
            energySparks.effectFilename = "sparksmenutech.fx";
            energySparks.textureFilename = "particles/reactorparticle.png";
            energySparks.lifetime0 = 0.4f;
            energySparks.lifetimeVariation = 0.1f;
            energySparks.size0 = 0.04f;
            energySparks.sizeVariation = 0.02f;
            energySparks.acceleration = new Vector3(1.0f, 0.0f, 0.0f);
            energySparks.nameDesc = "energySparks";

            energySparks2 = new Sparks();
            energySparks2.effectFilename = "sparksmenutech.fx";
            energySparks2.textureFilename = "particles/reactorparticle.png";
            energySparks2.lifetime0 = 0.3f;
            energySparks2.lifetimeVariation = 0.1f;
            energySparks2.size0 = 0.02f;
            energySparks2.sizeVariation = 0.01f;
            energySparks2.acceleration = new Vector3(0.0f, 1.0f, 0.0f);
            energySparks2.nameDesc = "energySparks2";

            if (GameSetup.isSky)
            {
                sky = new SkyBox();
                sky.CalcSphere();
            }

            if (GameSetup.isStars)
            {
                // The star count scales with the performance grade, from 500 at Min to 7000 at
                // Max; 5000 is kept if no grade matches.
                int numStars = 5000;
                switch (GameSetup.computerPerformance)
                {
                    case GameSetup.Grade.Min: numStars = 500; break;
                    case GameSetup.Grade.Low: numStars = 1000; break;
                    case GameSetup.Grade.Mid: numStars = 5000; break;
                    case GameSetup.Grade.High: numStars = 6000; break;
                    case GameSetup.Grade.Max: numStars = 7000; break;
                }

                stars = new Stars(rand, numStars);
            }

            if (GameSetup.isSun)
            {
                sun = new Sun();
            }

            if (GameSetup.isScreenPass)
            {
                // Menu screen pass covering the full 0 to 1 range in both directions, with its
                // logo created straight after.
                screenPassMenu = new ScreenPass(0.0f, 0.0f, 1.0f, 1.0f,
                    "menu/menupass2.png", true);
                screenPassMenu.CreateLogo();
            }

            blanker = new BlankScreen();

            wideScreenMask = new WideScreenMask();

            TextObject.InitFont(TextObject.FontType.rough);
        }
        /////////////////////////////////////////////////////////////////////////
        public void DummyPlayer()
        {
            // Fresh default player data, checked against allLevels, so the levels must be loaded
            // first; the score object is reset along with it.
            player = new PlayerData();
            player.CheckCurrent(allLevels);
            scoreObj = new Score();
        }


        /////////////////////////////////////////////////////////////////////////
        public void InitPlayer()
        {
            // Loads the player from the file testplayer.plr in the app data player folder, then
            // runs the same level check and score reset as DummyPlayer; allLevels must already be
            // loaded.
            player = new PlayerData(GameSetup.appDatapath + "/" + GameSetup.playerPath + 
                "/testplayer.plr");
            player.CheckCurrent(allLevels);            
            scoreObj = new Score();
        }



    }
}
