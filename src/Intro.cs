/*
 * Runs the game's attract loop and its scripted story cut scenes. Each Init method resets the
 * shared static timers, picks an IntroType and sets the camera, sky, smoke and particle state for
 * that scene. UpdateIntro is then called once per frame. It moves textCounter forward, stages the
 * captions and sound cues for the current time window, and steers the camera along the coaster,
 * after a ball or on a fixed drift. When a scene's last window passes, it hands control back to
 * the attract loop through InitIntro. RenderText draws the lines staged in textObject, and
 * InitGraphics must run before either method, because it allocates those text objects.
 */
namespace RollinCoaster {
	using System;
	using System.Drawing;
	using System.Windows.Forms;
	using Microsoft.DirectX;
	using Microsoft.DirectX.Direct3D;
	using Key = Microsoft.DirectX.DirectInput.Key;
	using KeyboardState = Microsoft.DirectX.DirectInput.KeyboardState;

/// <summary>
/// Every member is static, so only one intro or cut scene is active at a time. Its progress lives
/// in these fields between frames, and any class can read or change it.
/// </summary>
public static class Intro {

    public static float volcanoCircleAngle = 0;
    public static float volcanoCircleDist = 0;
    public static float volcanoCirlceDistV = 0;

    /// <summary>
    /// Sound targets and smoothed values for the looping speed-wind sound. Each frame, above water,
    /// UpdateIntro recomputes the wanted pair from camera speed and moves each current value part
    /// of the way toward it. The current frequency starts at 0, so it climbs toward the 30000
    /// baseline over the first seconds.
    /// </summary>
    public static float speedWindFreqWanted = 30000;
    public static float speedWindFreqCurrent = 0;
    public static float speedWindVolWanted = 0;
    public static float speedWindVolCurrent = 0;

    /// <summary>
    /// UpdateIntro returns at once for None. Intro is the endless attract loop. Each other value
    /// has its own caption branch and its own camera branch in UpdateIntro.
    /// </summary>
    public enum IntroType { None, Intro, PressStartFirstTime, AfterFirstPlay, CutSceneFire, CutSceneWater, CutSceneEarth, CutSceneWind, CutScenePart2, CutScenePart3, CutScenePart4 };
    public static bool isNewPartUnlocked = false;

    /// <summary>
    /// Chooses the branch UpdateIntro runs. Only the Init methods change it, and every scene ending
    /// calls InitIntro, which puts it back to Intro.
    /// </summary>
    public static IntroType introType = IntroType.Intro;
    /// <summary>
    /// Index into the balls array of the ball the camera follows. A negative value makes the
    /// attract loop's ball-follow phase pick the ball nearest the camera. InitIntro does not reset
    /// it, so a later attract run keeps the last choice.
    /// </summary>
    public static int ballFollowN = -1;
    /// <summary>
    /// Ball the attract camera is blending toward once eventNum passes 1. After 20 seconds it is
    /// copied into ballFollowN and a new one is drawn.
    /// </summary>
    public static int ballFollowNew = 0;
    /// <summary>
    /// One-shot request read by UpdateIntro. When set, UpdateIntro chooses a new ball to follow,
    /// sets every ball's handicap flags to favour that ball, and clears the request.
    /// </summary>
    public static bool isSelectNewBall = false;

    /// <summary>
    /// Stage within the current scene. In the attract loop it drives the camera: 0 rides the
    /// coaster, 1 follows the nearest ball, and any higher value cross-fades between random balls.
    /// In caption scenes it is set to the index of the caption window being shown.
    /// </summary>
    public static int eventNum = 0;
    /// <summary>
    /// Both are advanced by counter.dt, not counter.dtTrue. eventSingleTimer is zeroed whenever the
    /// attract loop moves to a new stage, so it measures time spent in the current stage.
    /// </summary>
    public static float eventTimer = 0;
    public static float eventSingleTimer = 0;

    /// <summary>
    /// True for exactly one UpdateIntro call after an Init method. During that call the camera
    /// branches snap the camera to its target pose instead of flying there. The last line of
    /// UpdateIntro clears it.
    /// </summary>
    public static bool isJustInited = false;

    /// <summary>
    /// Makes InitGraphics a one-time allocation; later calls return without recreating the text
    /// objects.
    /// </summary>
    public static bool isGraphicsInited = false;
    /// <summary>
    /// Every Init method except InitIntro sets it. UpdateIntro clears it when the user skips, and
    /// again when a caption scene passes its final window.
    /// </summary>
    public static bool isIntroMode = true;

    /// <summary>
    /// Two camera frames kept between frames. The frame ending in 2 follows ballFollowN and the one
    /// ending in 3 follows ballFollowNew. Camera.FollowABallGetVectors updates them through ref
    /// every frame, so they must persist here rather than as locals. InitIntro resets all of them
    /// to zero vectors except pos2 and pos3.
    /// </summary>
    public static Vector3 look2 = new Vector3();
    public static Vector3 right2 = new Vector3();
    public static Vector3 up2 = new Vector3();
    public static Vector3 pos2 = new Vector3();
    public static Vector3 look3 = new Vector3();
    public static Vector3 right3 = new Vector3();
    public static Vector3 up3 = new Vector3();
    public static Vector3 pos3 = new Vector3();

    /// <summary>
    /// Position along the whole coaster, normalised to 0..1. Multiplying by coaster.nSegments gives
    /// a fractional segment index. The whole part picks the segment and the fraction is spread
    /// across that segment's nZ rows of vertices.
    /// </summary>
    public static float coasterPos;
    public static float coasterPosConstSpeed;

    /// <summary>
    /// Allocates ten caption slots, each made by TextObject.CreateTextObject with the argument 100.
    /// The largest caption set that UpdateIntro stages uses six slots, so ten leaves spare room.
    /// RenderText and UpdateIntro both index textObject directly and fail if this has not run.
    /// </summary>
    public static void InitGraphics(Device device) {
        if (isGraphicsInited) return;
        isGraphicsInited = true;

        ColorValue colorValue = new ColorValue(1, 1, 1);

        textObject = new TextObject[10];
        for (int i = 0; i < textObject.Length; i++) {
            textObject[i] = TextObject.CreateTextObject(device, 100);
        }

        // Spacing factor for each line. RenderText advances the vertical position by sizeY times
        // this value after drawing the line, so 2.0 leaves roughly a blank line under the text.
        // UpdateIntro overwrites the factor for each line it stages.
        textYAdd = new float[textObject.Length];
        for (int i = 0; i < textObject.Length; i++) {
            textYAdd[i] = 1.0f;
        }

    }


    /// <summary>
    /// Sets up the first-run story scene, IntroType.PressStartFirstTime, shown before the player
    /// picks an element. It zeroes eventNum, textCounter and the zoom-out slowdown so the caption
    /// timeline starts from zero. It places the camera at a fixed point on the map and starts the
    /// widescreen mask. It also fixes the time of day and smoke state, and seeds ash that the scene
    /// later thins when the volcano blows.
    /// </summary>
    public static void InitCutScene1Intro(Counter counter, Camera camera, Track track, WideScreenMask wide, VolcanoSmoke volcanoSmoke, RaceArea currentArea) {
        isJustInited = true;
        eventNum = 0;
        counter.isZoomOutEvent = false;
        counter.zoomOutTimeDelayFactor = 1.0f;
        textCounter = 0;

        isIntroMode = true;
        introType = IntroType.PressStartFirstTime;

        // Track.Map2Level converts the fixed map coordinate into level space. right is derived as
        // the cross product of up and look, so the stored axes come from the chosen look and up.
        // BuildView has to come after all four are set, or the view matrix would use the previous
        // pose.
        camera.pos = track.Map2Level(new Vector3(212.2f, 47.5f, 143.5f));
        camera.look = new Vector3(-0.89f, -0.23f, -0.40f);
        camera.up = new Vector3(-0.21f, 0.97f, -0.10f);
        camera.right = Vector3.Cross(camera.up, camera.look);
        camera.BuildView();

        // Starts the letterbox bars for the scene. The scene's ending branch in UpdateIntro calls
        // StartUnmasking to remove them.
        wide.StartMasking(counter);

        // Morning hour, with the sky on course 0 and no blend toward the next course. KillAll
        // clears any smoke left from earlier play.
        GameMenu.menuTimeHourOfDay = 8.8f;
        volcanoSmoke.KillAll();
        SkyBox.courseChangeFactor = 0.0f;
        SkyBox.courseIndexNum = 0;

        // Starting ash level for the area. While VolcanoSmoke.isEruptionBlow is set, the
        // PressStartFirstTime camera branch cuts this by 10% each frame, down to a floor of 12.
        currentArea.volcanoAshAmount = 23;
    }

    /// <summary>
    /// Sets up the story scene that opens the second area. It uses a fixed camera pose, afternoon
    /// light, ash particles and sky course 1 with its blend factor at 0. UpdateIntro then forces
    /// currentArea to areas[1] each frame and raises SkyBox.courseChangeFactor to 1 over 30
    /// seconds.
    /// </summary>
    public static void InitCutScenePart2(Counter counter, Camera camera, Track track, WideScreenMask wide, VolcanoSmoke volcanoSmoke, SnowingParticles snowing) {
        isJustInited = true;
        eventNum = 0;
        counter.isZoomOutEvent = false;
        counter.zoomOutTimeDelayFactor = 1.0f;
        textCounter = 0;

        isIntroMode = true;
        introType = IntroType.CutScenePart2;

        camera.pos = track.Map2Level(new Vector3(42, 40, 60));
        camera.look = new Vector3(0.76f, -0.12f, 0.64f);
        camera.up = new Vector3(0.09f, 0.99f, 0.09f);
        camera.right = Vector3.Cross(camera.up, camera.look);
        camera.BuildView();

        wide.StartMasking(counter);

        GameMenu.menuTimeHourOfDay = 14.0f;
        volcanoSmoke.KillAll();
        snowing.SetAsh();
        SkyBox.courseChangeFactor = 0.0f;
        SkyBox.courseIndexNum = 1;

        // Resets the eruption flags so the scene starts calm. Clearing isHasForcedEruptionBlow
        // lets the first caption window set isForceEruptionBlow, because UpdateIntro only does so
        // while that flag is false. UpdateIntro also keeps isForceNoEruptionBlow raised during the
        // first 3 seconds.
        VolcanoSmoke.isEruptionBlow = false;
        VolcanoSmoke.isHasForcedEruptionBlow = false;
        VolcanoSmoke.isForceNoEruptionBlow = true;
        VolcanoSmoke.isForceEruptionBlow = false;


    }


    /// <summary>
    /// Sets up the story scene that opens the third area. It uses a fixed camera looking level
    /// along world up, morning light, lava particles and sky course 1 moving to course 2. Setting
    /// LavaMap.isUseLava pairs with UpdateIntro's ramp of lava.wantedLavaFraction from 0.3 to 0.7
    /// in this scene.
    /// </summary>
    public static void InitCutScenePart3(Counter counter, Camera camera, Track track, WideScreenMask wide, VolcanoSmoke volcanoSmoke, SnowingParticles snowing) {

        isJustInited = true;
        eventNum = 0;
        counter.isZoomOutEvent = false;
        counter.zoomOutTimeDelayFactor = 1.0f;
        textCounter = 0;

        isIntroMode = true;
        introType = IntroType.CutScenePart3;

        camera.pos = track.Map2Level(new Vector3(262.8f, 37.5f, 41.9f));
        camera.look = new Vector3(-0.85f, 0.0f, 0.52f);
        camera.up = FMath.Up();
        camera.right = Vector3.Cross(camera.up, camera.look);
        camera.BuildView();

        wide.StartMasking(counter);

        GameMenu.menuTimeHourOfDay = 8.0f;
        volcanoSmoke.KillAll();
        snowing.SetLava();
        SkyBox.courseChangeFactor = 0.0f;
        SkyBox.courseIndexNum = 2;

        VolcanoSmoke.isEruptionBlow = false;
        VolcanoSmoke.isHasForcedEruptionBlow = false;
        VolcanoSmoke.isForceNoEruptionBlow = true;
        VolcanoSmoke.isForceEruptionBlow = false;
        LavaMap.isUseLava = true;

    }

    /// <summary>
    /// Sets up the last story scene. It uses the same camera pose as part 3, with the hour at 11,
    /// SetTerfa particles and sky course 3. The eruption flags are reset as in the other parts.
    /// UpdateIntro raises lava.wantedLavaFraction to 1.0 here.
    /// </summary>
    public static void InitCutScenePart4(Counter counter, Camera camera, Track track, WideScreenMask wide, VolcanoSmoke volcanoSmoke, SnowingParticles snowing) {
        isJustInited = true;
        eventNum = 0;
        counter.isZoomOutEvent = false;
        counter.zoomOutTimeDelayFactor = 1.0f;
        textCounter = 0;

        isIntroMode = true;
        introType = IntroType.CutScenePart4;

        camera.pos = track.Map2Level(new Vector3(262.8f, 37.5f, 41.9f));
        camera.look = new Vector3(-0.85f, 0.0f, 0.52f);
        camera.up = FMath.Up();
        camera.right = Vector3.Cross(camera.up, camera.look);
        camera.BuildView();

        wide.StartMasking(counter);

        GameMenu.menuTimeHourOfDay = 11.0f;
        volcanoSmoke.KillAll();
        snowing.SetTerfa();
        SkyBox.courseChangeFactor = 0.0f;
        SkyBox.courseIndexNum = 3;

        VolcanoSmoke.isEruptionBlow = false;
        VolcanoSmoke.isHasForcedEruptionBlow = false;
        VolcanoSmoke.isForceNoEruptionBlow = true;
        VolcanoSmoke.isForceEruptionBlow = false;

        LavaMap.isUseLava = true;

    }

    /// <summary>
    /// Sets up the scene shown after the first race, IntroType.AfterFirstPlay. It uses the same
    /// camera pose and hour as the first-run scene but does not start the widescreen mask. Instead
    /// the AfterFirstPlay caption branch starts masking on its first frame. coasterPos 0.35 is
    /// where that scene's camera starts before sliding backwards along the coaster.
    /// </summary>
    public static void InitCutScene2Intro(Counter counter, Camera camera, Track track, VolcanoSmoke volcanoSmoke) {
        isJustInited = true;
        eventNum = 0;
        counter.isZoomOutEvent = false;
        counter.zoomOutTimeDelayFactor = 1.0f;
        textCounter = 0;

        isIntroMode = true;
        introType = IntroType.AfterFirstPlay;

        camera.pos = track.Map2Level(new Vector3(212.2f, 47.5f, 143.5f));
        camera.look = new Vector3(-0.89f, -0.23f, -0.40f);
        camera.up = new Vector3(-0.21f, 0.97f, -0.10f);
        camera.right = Vector3.Cross(camera.up, camera.look);
        camera.BuildView();

        GameMenu.menuTimeHourOfDay = 8.8f;
        volcanoSmoke.KillAll();

        // The AfterFirstPlay camera branch lowers this by 0.02 per second of dt. From 0.35 it
        // reaches 0 after 17.5 seconds and then wraps to 0.9.
        coasterPos = 0.35f;
    }

    /// <summary>
    /// Resets to the attract loop and places the camera on the coaster at coasterPos 0.02. It
    /// clears the stage timers. The 200 value and the cleared flag let the first entry into
    /// eventNum above 1 record the real press-any-key time. Every scene ending calls this from
    /// inside UpdateIntro, after which UpdateIntro runs the attract camera branch in the same
    /// frame.
    /// </summary>
    public static void InitIntro(Camera camera, Coaster coaster, Counter counter) {

        introType = IntroType.Intro;
        counter.timeToDisplayPressAnyKey = 200;
        counter.IsSetTimeToDisplayPressAnyKey = false;
        isJustInited = true;
        eventNum = 0;
        eventSingleTimer = 0;
        eventTimer = 0;
        coasterPos = 0.02f;
        coasterPosConstSpeed = 0.02f;

        // Maps the normalised position to a vertex on the track. For example, with 70 segments
        // fSeg is 1.4, so segment is 1. With that segment's nZ of 10, segZ is 0.4 × 9 = 3.6, which
        // gives vertex row 3 and a blend of 0.6 toward row 4.
        float fSeg = coasterPos * coaster.nSegments;
        int segment = (int)System.Math.Floor(fSeg);
        float segZ = (fSeg - segment) * (coaster.segments[segment].nZ - 1);
        int nZ = (int)System.Math.Floor(segZ);
        float pos = segZ - nZ;
        // Integer half of the surface-column count, which puts the camera on the middle column of
        // the track cross-section.
        int n = coaster.segments[segment].nSurf / 2;
        float fac = 0.2f;

        Vector3 right = coaster.segments[segment].right[n, nZ];
        // Tips the up vector 20% toward the track's forward direction, which pitches the view.
        // look is then rebuilt as the cross product of right and up, and all three are normalised
        // afterwards because the blend and cross product do not give unit length.
        Vector3 up = fac * coaster.segments[segment].forward[n, nZ] + (1 - fac) * coaster.segments[segment].up[n, nZ];
        Vector3 look = Vector3.Cross(right, up);
        right.Normalize(); up.Normalize(); look.Normalize();

        // Interpolates between rows nZ and nZ+1 with weight pos and lifts the result 6 units along
        // world up. Row nZ+1 exists because segZ is always below nZ−1 when the fraction is below
        // 1.
        Vector3 pos2 = pos * coaster.segments[segment].vertPos[n, (nZ + 1)] + (1.0f - pos) * coaster.segments[segment].vertPos[n, (nZ)] + 6.0f * FMath.Up();

        camera.pos = pos2;
        camera.right = right;
        camera.look = look;
        camera.up = up;
        camera.BuildView();

        // Clears the ball-following frames so that state from an earlier run does not feed into
        // FollowABallGetVectors.
        look2 = new Vector3();
        right2 = new Vector3();
        up2 = new Vector3();
        look3 = new Vector3();
        right3 = new Vector3();
        up3 = new Vector3();

        counter.isZoomOutEvent = false;
        counter.zoomOutTimeDelayFactor = 1.0f;
        textCounter = 0;

    }

    /// <summary>
    /// Caption state shared between UpdateIntro and RenderText. textStartTime and textEndTime hold
    /// the current window in textCounter seconds. RenderText uses them for fades and scaling, and
    /// numTextToDisplay is how many slots it draws.
    /// </summary>
    public static TextObject[] textObject;
    public static float[] textYAdd;
    public static int numTextToDisplay = 0;
    public static float textStartTime = 0;
    public static float textEndTime = 0;
    public static float textCounter = 0;

    /// <summary>
    /// Draws the staged caption lines as one vertically centred block. It does nothing when
    /// numTextToDisplay is 0, which is the case between caption windows.
    /// </summary>
    public static void RenderText(Device device, Counter counter, Camera camera, LightProperties light) {
        if (numTextToDisplay > 0) {
            float alpha = 1.0f;
            // Fades in over the first 2 seconds and out over the last 2 seconds of the window.
            // With a window of 30..45, alpha is 0.5 at textCounter 31 and 0.25 at 44.5. Windows
            // shorter than 4 seconds would never reach full alpha.
            if (textCounter - textStartTime < 2.0f) alpha = (textCounter - textStartTime) / 2.0f;
            else if (textEndTime - textCounter < 2.0f) alpha = (textEndTime - textCounter) / 2.0f;
            Color color = CommonTasks.ColorFromRGBA(1.0f, 1.0f, 1.0f, alpha);

            float sizeFactorTot = 1.0f;
            // In story scenes the text grows through its window. The progress p = (t − start) /
            // (end − start) gives a scale of p^0.15 × 1.5. In the last 1.5 seconds a fast term of
            // (1.5 − remaining)^5 × 2 is added. For a 3..8 window, t = 5.5 gives about 1.35, and t
            // = 7.5 gives about 1.48 + 2 = 3.48. The attract loop keeps scale 1.
            if (introType != IntroType.Intro) {
            sizeFactorTot = (textCounter - textStartTime) / (textEndTime - textStartTime) * 1.0f;
            sizeFactorTot = FMath.Pow(sizeFactorTot, 0.15f) * 1.5f + 0.0f; if (textEndTime - textCounter < 1.5f) {
                sizeFactorTot += FMath.Pow(1.5f - (textEndTime - textCounter), 5) * 2;
            }
            }

            float hfrac = 0;
            for (int i = 0; i < numTextToDisplay; i++) {
                // Applies the scale to each line's height and sums height times spacing factor to
                // get the total block height, hfrac.
                textObject[i].sizeY *= sizeFactorTot;
                hfrac += (textObject[i].sizeY * textYAdd[i]);
            }

            // Centres the block around half the screen and then compresses it by 0.8. For example,
            // hfrac 0.3 starts at (0.5 − 0.15) × 0.8 = 0.28. Each line then moves down by its own
            // scaled height times its spacing factor.
            float startpos = (0.5f - hfrac / 2.0f) * 0.8f;

            for (int i = 0; i < numTextToDisplay; i++) {
                textObject[i].DrawText(textObject[i].posXCenter, startpos, color, textObject[i].size, false, camera, light, counter, device);
                startpos += textObject[i].sizeY * textYAdd[i];
            }
        }
    }


    /// <summary>
    /// Sets up the short scene that follows choosing an element. It maps the element to the
    /// matching CutScene value and sets isSelectNewBall, so the first update follows a ball of that
    /// element. It does not move the camera, so the first UpdateIntro frame snaps it onto that
    /// ball. An element outside the four cases leaves introType unchanged.
    /// </summary>
    public static void InitCutSceneElement(RollinBall.ElementTypes elementTypes, Counter counter, Camera camera, Track menuTrack) {
        isSelectNewBall = true;

        isJustInited = true;
        eventNum = 0;
        counter.isZoomOutEvent = false;
        counter.zoomOutTimeDelayFactor = 1.0f;
        textCounter = 0;
        isIntroMode = true;
        switch (elementTypes) {
            case RollinBall.ElementTypes.Fire: introType = IntroType.CutSceneFire; break;
            case RollinBall.ElementTypes.Water: introType = IntroType.CutSceneWater; break;
            case RollinBall.ElementTypes.Earth: introType = IntroType.CutSceneEarth; break;
            case RollinBall.ElementTypes.Wind: introType = IntroType.CutSceneWind; break;
        }
        GameMenu.menuTimeHourOfDay = 12.0f;

        coasterPos = 0.0f;
    }

    /// <summary>
    /// Per-frame driver for whichever scene introType selects. It checks for a skip, forces the
    /// area in story parts, stages captions from the textCounter windows, and updates the wind and
    /// underwater sounds from the camera. It then moves the camera for the scene type and finally
    /// clears isJustInited. currentArea is passed by ref because parts 2 to 4 replace the caller's
    /// area.
    /// </summary>
    public static void UpdateIntro(OtherBall[] balls, Coaster coaster, Random rand, KeyboardState state, JoystickHandler joystick, MouseKeyboardHandler mouse, Camera camera, Counter counter, LightProperties light, GroundMap distGroundMap,
    bool isMenu, Track menuTrack, LavaMap lava, ref RaceArea currentArea, WideScreenMask wide, RaceArea[] areas) {
        if (introType == IntroType.None) return;
        // The attract loop can only be skipped after 5 seconds of real time, or at once in debug
        // builds, and never while the menu is shown. The operators are the non-short-circuit & and
        // |. A key or joystick press ends the frame at once. A mouse click counts only when no
        // button was down the frame before, and the rest of that frame still runs.
        if ((counter.timeSecsTrue > 5 | GameSetup.DEBUG) & introType == IntroType.Intro & !isMenu) {
            if (KeyboardHandler.IsAnyKeyPressed()) {
                isIntroMode = false; counter.isZoomOutEvent = false; return;
            }
            else {
                if (mouse.IsAnyButtonPressed() & mouse.isWasAnyButtonPressed == false) {
                    isIntroMode = false; counter.isZoomOutEvent = false;
                }
            }
            if (joystick.IsAnyButtonPressed()) {
                isIntroMode = false; counter.isZoomOutEvent = false; return;
            }
        }
        // Escape ends any scene type, including story cut scenes, with no 5-second wait and no
        // menu check. The null test covers frames where the keyboard state has not been read yet.
        if (KeyboardHandler.state != null) {
            if (KeyboardHandler.state[Key.Escape]) {
                isIntroMode = false; counter.isZoomOutEvent = false; return;
            }
        }

        // Story parts force the caller's area to the one being introduced, every frame: areas[1],
        // [2] and [3] for parts 2, 3 and 4.
        if (introType == IntroType.CutScenePart2) currentArea = areas[1];
        else if (introType == IntroType.CutScenePart3) currentArea = areas[2];
        else if (introType == IntroType.CutScenePart4) currentArea = areas[3]; 

        // Count of caption lines staged this frame. It stays 0 in the gaps between windows, so
        // RenderText draws nothing then.
        int numText = 0;

        // Captions advance on real time (dtTrue), while eventTimer, eventSingleTimer and most
        // camera motion use dt. The two clocks can therefore drift apart.
        textCounter += counter.dtTrue;
        if (introType == IntroType.Intro) {
            // Attract captions run as five 15-second windows with 7-second gaps after a 30-second
            // wait: 30–45, 52–67, 74–89, 96–111 and 118–133. Each window sets textStartTime and
            // textEndTime for RenderText's fades.
            float introTime = 15;
            float breakTime = 7;
            float startTime = 30;
            if (textCounter > startTime & textCounter < startTime + introTime) {
                textStartTime = startTime; textEndTime = startTime + introTime;
                // Each line sets its text, its size and its spacing factor, then increments
                // numText. The order of the calls fixes the order of the lines on screen.
                textObject[numText].SetText("Rolling"); textObject[numText].SetSize(0.1f); textYAdd[numText] = 1.0f; numText++;
                textObject[numText].SetText("Coaster"); textObject[numText].SetSize(0.1f); textYAdd[numText] = 1.0f; numText++;
                textObject[numText].SetText("a game of racing"); textObject[numText].SetSize(0.04f); textYAdd[numText] = 2.0f; numText++;
                textObject[numText].SetText("Written by Arvid Solberg"); textObject[numText].SetSize(0.02f); textYAdd[numText] = 1.2f; numText++;
                textObject[numText].SetText("Music by Nils Tornqvist"); textObject[numText].SetSize(0.02f); textYAdd[numText] = 1.0f; numText++;
            }
            else if (textCounter > startTime + introTime + breakTime & textCounter < startTime + introTime * 2 + breakTime) {
                textStartTime = startTime + introTime + breakTime; textEndTime = startTime + introTime * 2 + breakTime;
                textObject[numText].SetText("Complete races and beat your opponents to gain"); textObject[numText].SetSize(0.02f); textYAdd[numText] = 1.2f; numText++;
                textObject[numText].SetText("elemental essence"); textObject[numText].SetSize(0.05f); textYAdd[numText] = 1.2f; numText++;
                // A spacing factor of 3.0 leaves a wider gap, which splits the window's six lines
                // into two groups of three.
                textObject[numText].SetText("Use essence to upgrade your ball"); textObject[numText].SetSize(0.02f); textYAdd[numText] = 3.0f; numText++;
                textObject[numText].SetText("Win races to gain"); textObject[numText].SetSize(0.02f); textYAdd[numText] = 1.2f; numText++;
                textObject[numText].SetText("stars"); textObject[numText].SetSize(0.05f); textYAdd[numText] = 1.2f; numText++;
                textObject[numText].SetText("and unlock new races and areas"); textObject[numText].SetSize(0.02f); textYAdd[numText] = 1.0f; numText++;
            }
            else if (textCounter > startTime + introTime * 2 + breakTime * 2 & textCounter < startTime + introTime * 3 + breakTime * 2) {
                textStartTime = startTime + introTime * 2 + breakTime * 2; textEndTime = startTime + introTime * 3 + breakTime * 2;
                textObject[numText].SetText("Compete for the best ranking on the"); textObject[numText].SetSize(0.02f); textYAdd[numText] = 1.2f; numText++;
                textObject[numText].SetText("top 100 list"); textObject[numText].SetSize(0.05f); textYAdd[numText] = 1.2f; numText++;
                textObject[numText].SetText("to become the Prime Racer"); textObject[numText].SetSize(0.02f); textYAdd[numText] = 3.0f; numText++;
                textObject[numText].SetText("Understand the different properties of the four elements"); textObject[numText].SetSize(0.02f); textYAdd[numText] = 1.2f; numText++;
                textObject[numText].SetText("fire, water, earth, wind"); textObject[numText].SetSize(0.05f); textYAdd[numText] = 1.2f; numText++;
                textObject[numText].SetText("to fully master your racing ball"); textObject[numText].SetSize(0.02f); textYAdd[numText] = 1.0f; numText++;
            }
            else if (textCounter > startTime + introTime * 3 + breakTime * 3 & textCounter < startTime + introTime * 4 + breakTime * 3) {
                textStartTime = startTime + introTime * 3 + breakTime * 3; textEndTime = startTime + introTime * 4 + breakTime * 3;
                textObject[numText].SetText("Keep your acceleration up by using"); textObject[numText].SetSize(0.02f); textYAdd[numText] = 1.2f; numText++;
                textObject[numText].SetText("speedboost"); textObject[numText].SetSize(0.05f); textYAdd[numText] = 1.2f; numText++;
                textObject[numText].SetText("when your energy reserves permits it"); textObject[numText].SetSize(0.02f); textYAdd[numText] = 3.0f; numText++;
                textObject[numText].SetText("Increase your racing accuracy with the"); textObject[numText].SetSize(0.02f); textYAdd[numText] = 1.2f; numText++;
                textObject[numText].SetText("time-lag"); textObject[numText].SetSize(0.05f); textYAdd[numText] = 1.2f; numText++;
                textObject[numText].SetText("to slow down time"); textObject[numText].SetSize(0.02f); textYAdd[numText] = 1.0f; numText++;
            }
            else if (textCounter > startTime + introTime * 4 + breakTime * 4 & textCounter < startTime + introTime * 5 + breakTime * 4) {
                textStartTime = startTime + introTime * 4 + breakTime * 4; textEndTime = startTime + introTime * 5 + breakTime * 4;
                textObject[numText].SetText("Complete specific events to unlock"); textObject[numText].SetSize(0.02f); textYAdd[numText] = 1.2f; numText++;
                textObject[numText].SetText("superabilities"); textObject[numText].SetSize(0.05f); textYAdd[numText] = 1.2f; numText++;
                textObject[numText].SetText("Difficult to master but makes the difference between"); textObject[numText].SetSize(0.02f); textYAdd[numText] = 1.2f; numText++;
                textObject[numText].SetText("winning and loosing on the higher levels"); textObject[numText].SetSize(0.02f); textYAdd[numText] = 1.0f; numText++;
            }
            else if (textCounter > startTime + introTime * 5 + breakTime * 4) {
                // Past 133 seconds the counter is reduced by 133, so the captions loop. The
                // 30-second wait comes back: for example, 133.02 becomes 0.02.
                textCounter -= startTime + introTime * 5 + breakTime * 4;
            }
        }
        else if (introType == IntroType.PressStartFirstTime) {
            // First-run story timing uses seven 5-second windows with 2-second gaps, starting at 3
            // seconds: 3–8, 10–15, 17–22, 24–29, 31–36, 38–43 and 45–50. The scene ends once
            // textCounter passes 52. Each window sets eventNum to its index and raises the
            // heartbeat goal by 5, from 5 to 35.
            float introTime = 5;
            float breakTime = 2;
            float startTime = 3;
            float textSize = 0.03f;
            float textSizeS = 0.045f;
            float wooshVol = 40;
            // Before the first caption appears, the volcano flag that blocks a blow is held on.
            if (textCounter < startTime) {
                VolcanoSmoke.isForceNoEruptionBlow = true;
            }
            if (textCounter > startTime & textCounter < startTime + introTime) {
                eventNum = 0;
                textStartTime = startTime; textEndTime = startTime + introTime;
                // The woosh starts only if it is not already playing, so checking every frame does
                // not restart it. The volume is 40 and the frequency 44100.
                if (!SoundHandler.IsPlaying(SoundHandler.SoundType.woosh)) { SoundHandler.PlaySound(SoundHandler.SoundType.woosh); SoundHandler.Volume(SoundHandler.SoundType.woosh, wooshVol); SoundHandler.SetFreq(SoundHandler.SoundType.woosh, 44100); }
                textObject[numText].SetText("On the slopes of a volcano island..."); textObject[numText].SetSize(textSize); textYAdd[numText] = 1.2f; numText++;
                // Requests a forced blow on every frame of the window while
                // VolcanoSmoke.isHasForcedEruptionBlow is still false.
                if (!VolcanoSmoke.isHasForcedEruptionBlow) VolcanoSmoke.isForceEruptionBlow = true;
                GameMenu.heartBeatVolumeGoal = 5;
            }
            else if (textCounter > startTime + introTime + breakTime & textCounter < startTime + introTime * 2 + breakTime) {
                eventNum = 1;
                textStartTime = startTime + introTime + breakTime; textEndTime = startTime + introTime * 2 + breakTime;
                if (!SoundHandler.IsPlaying(SoundHandler.SoundType.woosh)) { SoundHandler.PlaySound(SoundHandler.SoundType.woosh); SoundHandler.SetFreq(SoundHandler.SoundType.woosh, 44100); SoundHandler.Volume(SoundHandler.SoundType.woosh, wooshVol); }
                textObject[numText].SetText("100 racing balls gather"); textObject[numText].SetSize(textSize); textYAdd[numText] = 1.0f; numText++;
                GameMenu.heartBeatVolumeGoal = 10;
            }
            else if (textCounter > startTime + introTime * 2 + breakTime * 2 & textCounter < startTime + introTime * 3 + breakTime * 2) {
                eventNum = 2;
                textStartTime = startTime + introTime * 2 + breakTime * 2; textEndTime = startTime + introTime * 3 + breakTime * 2;
                if (!SoundHandler.IsPlaying(SoundHandler.SoundType.woosh)) { SoundHandler.SetFreq(SoundHandler.SoundType.woosh, 44100); SoundHandler.PlaySound(SoundHandler.SoundType.woosh); SoundHandler.Volume(SoundHandler.SoundType.woosh, wooshVol); }
                textObject[numText].SetText("powered by the four elements"); textObject[numText].SetSize(textSize); textYAdd[numText] = 1.0f; numText++;
                GameMenu.heartBeatVolumeGoal = 15;
            }
            else if (textCounter > startTime + introTime * 3 + breakTime * 3 & textCounter < startTime + introTime * 4 + breakTime * 3) {
                eventNum = 3;
                textStartTime = startTime + introTime * 3 + breakTime * 3; textEndTime = startTime + introTime * 4 + breakTime * 3;
                if (!SoundHandler.IsPlaying(SoundHandler.SoundType.woosh)) { SoundHandler.SetFreq(SoundHandler.SoundType.woosh, 44100); SoundHandler.PlaySound(SoundHandler.SoundType.woosh); SoundHandler.Volume(SoundHandler.SoundType.woosh, wooshVol); }
                textObject[numText].SetText("fire, water, earth and wind"); textObject[numText].SetSize(textSizeS); textYAdd[numText] = 2.0f; numText++;
                textObject[numText].SetText("each defining the properties of a racing ball"); textObject[numText].SetSize(textSize); textYAdd[numText] = 1.0f; numText++;
                GameMenu.heartBeatVolumeGoal = 20;
            }
            else if (textCounter > startTime + introTime * 4 + breakTime * 4 & textCounter < startTime + introTime * 5 + breakTime * 4) {
                eventNum = 4;
                textStartTime = startTime + introTime * 4 + breakTime * 4; textEndTime = startTime + introTime * 5 + breakTime * 4;
                textObject[numText].SetText("Race, win, unlock races and upgrade your ball"); textObject[numText].SetSize(textSize); textYAdd[numText] = 1.0f; numText++;
                if (!SoundHandler.IsPlaying(SoundHandler.SoundType.woosh)) { SoundHandler.SetFreq(SoundHandler.SoundType.woosh, 44100); SoundHandler.PlaySound(SoundHandler.SoundType.woosh); SoundHandler.Volume(SoundHandler.SoundType.woosh, wooshVol); }
                GameMenu.heartBeatVolumeGoal = 25;
            }
            else if (textCounter > startTime + introTime * 5 + breakTime * 5 & textCounter < startTime + introTime * 6 + breakTime * 5) {
                eventNum = 5;
                textStartTime = startTime + introTime * 5 + breakTime * 5; textEndTime = startTime + introTime * 6 + breakTime * 5;
                if (!SoundHandler.IsPlaying(SoundHandler.SoundType.woosh)) { SoundHandler.SetFreq(SoundHandler.SoundType.woosh, 44100); SoundHandler.PlaySound(SoundHandler.SoundType.woosh); SoundHandler.Volume(SoundHandler.SoundType.woosh, wooshVol); }
                textObject[numText].SetText("Reach the finals and become the"); textObject[numText].SetSize(textSize); textYAdd[numText] = 2.0f; numText++;
                textObject[numText].SetText("Prime Racer"); textObject[numText].SetSize(textSizeS); textYAdd[numText] = 1.0f; numText++;
                GameMenu.heartBeatVolumeGoal = 30;
            }
            else if (textCounter > startTime + introTime * 6 + breakTime * 6 & textCounter < startTime + introTime * 7 + breakTime * 6) {
                eventNum = 6;
                textStartTime = startTime + introTime * 6 + breakTime * 6; textEndTime = startTime + introTime * 7 + breakTime * 6;
                if (!SoundHandler.IsPlaying(SoundHandler.SoundType.woosh)) { SoundHandler.SetFreq(SoundHandler.SoundType.woosh, 44100); SoundHandler.PlaySound(SoundHandler.SoundType.woosh); SoundHandler.Volume(SoundHandler.SoundType.woosh, wooshVol); }
                textObject[numText].SetText("Now,"); textObject[numText].SetSize(textSize); textYAdd[numText] = 2.0f; numText++;
                textObject[numText].SetText("for your first race"); textObject[numText].SetSize(textSizeS); textYAdd[numText] = 1.6f; numText++;
                textObject[numText].SetText("Make your choice of element"); textObject[numText].SetSize(textSize); textYAdd[numText] = 1.2f; numText++;
                GameMenu.heartBeatVolumeGoal = 35;
            }
            else if (textCounter > startTime + introTime * 7 + breakTime * 7) {
                eventNum = 7;
                isIntroMode = false;
                counter.isZoomOutEvent = false;
                wide.StartUnmasking(counter);
                InitIntro(camera, coaster, counter);
                eventNum = 1;
                isJustInited = false;
                GameMenu.bringDownMenuCounter = 0.0001f;
                if (SoundHandler.IsPlaying(SoundHandler.SoundType.woosh)) SoundHandler.Stop(SoundHandler.SoundType.woosh);
            }
        }
        else if (introType == IntroType.AfterFirstPlay) {
            // Post-first-race timing uses five 7-second windows with 2-second gaps from 3 seconds:
            // 3–10, 12–19, 21–28, 30–37 and 39–46. The scene ends after 48. The woosh here plays
            // at 31500.
            float introTime = 7;
            float breakTime = 2;
            float startTime = 3;
            float textSize = 0.03f;
            float textSizeS = 0.045f;
            float wooshVol = 40;
            // Starts the letterbox only when no mask state is active, so it begins once rather
            // than every frame.
            if (!(wide.isMasking | wide.isMasked | wide.isUnmasking)) wide.StartMasking(counter);
            if (textCounter > startTime & textCounter < startTime + introTime) {
                eventNum = 0;
                textStartTime = startTime; textEndTime = startTime + introTime;
                if (!SoundHandler.IsPlaying(SoundHandler.SoundType.woosh)) { SoundHandler.SetFreq(SoundHandler.SoundType.woosh, 31500); SoundHandler.Volume(SoundHandler.SoundType.woosh, wooshVol); SoundHandler.PlaySound(SoundHandler.SoundType.woosh); }
                textObject[numText].SetText("Well done finishing the first race"); textObject[numText].SetSize(textSize); textYAdd[numText] = 1.2f; numText++;
            }
            else if (textCounter > startTime + introTime * 1 + breakTime * 1 & textCounter < startTime + introTime * 2 + breakTime * 1) {
                eventNum = 1;
                textStartTime = startTime + introTime * 1 + breakTime * 1; textEndTime = startTime + introTime * 2 + breakTime * 1;
                if (!SoundHandler.IsPlaying(SoundHandler.SoundType.woosh)) { SoundHandler.SetFreq(SoundHandler.SoundType.woosh, 31500); SoundHandler.Volume(SoundHandler.SoundType.woosh, wooshVol); SoundHandler.PlaySound(SoundHandler.SoundType.woosh); }
                textObject[numText].SetText("Keep earning stars"); textObject[numText].SetSize(textSize); textYAdd[numText] = 1.0f; numText++;
                textObject[numText].SetText("to unlock races and areas"); textObject[numText].SetSize(textSize); textYAdd[numText] = 1.0f; numText++;
            }
            else if (textCounter > startTime + introTime * 2 + breakTime * 2 & textCounter < startTime + introTime * 3 + breakTime * 2) {
                eventNum = 2;
                textStartTime = startTime + introTime * 2 + breakTime * 2; textEndTime = startTime + introTime * 3 + breakTime * 2;
                if (!SoundHandler.IsPlaying(SoundHandler.SoundType.woosh)) { SoundHandler.SetFreq(SoundHandler.SoundType.woosh, 31500); SoundHandler.Volume(SoundHandler.SoundType.woosh, wooshVol); SoundHandler.PlaySound(SoundHandler.SoundType.woosh); }
                textObject[numText].SetText("Finishing a race and beating opponents earns"); textObject[numText].SetSize(textSize); textYAdd[numText] = 2.0f; numText++;
                textObject[numText].SetText("elemental essence"); textObject[numText].SetSize(textSizeS); textYAdd[numText] = 1.0f; numText++;
            }
            else if (textCounter > startTime + introTime * 3 + breakTime * 3 & textCounter < startTime + introTime * 4 + breakTime * 3) {
                eventNum = 3;
                textStartTime = startTime + introTime * 3 + breakTime * 3; textEndTime = startTime + introTime * 4 + breakTime * 3;
                textObject[numText].SetText("Elemental essence can be used to purchase"); textObject[numText].SetSize(textSize); textYAdd[numText] = 2.0f; numText++;
                textObject[numText].SetText("upgrades"); textObject[numText].SetSize(textSizeS); textYAdd[numText] = 1.0f; numText++;
                if (!SoundHandler.IsPlaying(SoundHandler.SoundType.woosh)) { SoundHandler.SetFreq(SoundHandler.SoundType.woosh, 31500); SoundHandler.Volume(SoundHandler.SoundType.woosh, wooshVol); SoundHandler.PlaySound(SoundHandler.SoundType.woosh); }
                GameMenu.heartBeatVolumeGoal = 25;
            }
            else if (textCounter > startTime + introTime * 4 + breakTime * 4 & textCounter < startTime + introTime * 5 + breakTime * 4) {
                eventNum = 4;
                textStartTime = startTime + introTime * 4 + breakTime * 4; textEndTime = startTime + introTime * 5 + breakTime * 4;
                if (!SoundHandler.IsPlaying(SoundHandler.SoundType.woosh)) { SoundHandler.SetFreq(SoundHandler.SoundType.woosh, 31500); SoundHandler.Volume(SoundHandler.SoundType.woosh, wooshVol); SoundHandler.PlaySound(SoundHandler.SoundType.woosh); }
                textObject[numText].SetText("Now,"); textObject[numText].SetSize(textSize); textYAdd[numText] = 2.0f; numText++;
                textObject[numText].SetText("spend the essence you won on upgrades"); textObject[numText].SetSize(textSize); textYAdd[numText] = 2.0f; numText++;
                textObject[numText].SetText("Keep upgrading to win"); textObject[numText].SetSize(textSizeS); textYAdd[numText] = 1.0f; numText++;
            }
            else if (textCounter > startTime + introTime * 5 + breakTime * 5) {
                eventNum = 5;
                isIntroMode = false;
                counter.isZoomOutEvent = false;
                wide.StartUnmasking(counter);
                InitIntro(camera, coaster, counter);
                eventNum = 1;
                isJustInited = false;
                if (SoundHandler.IsPlaying(SoundHandler.SoundType.woosh)) SoundHandler.Stop(SoundHandler.SoundType.woosh);
            }
        }
        else if (introType == IntroType.CutSceneFire | introType == IntroType.CutSceneEarth | introType == IntroType.CutSceneWater | introType == IntroType.CutSceneWind) {
            // Element scenes use three 7-second windows with 2-second gaps from 3 seconds: 3–10,
            // 12–19 and 21–28. The scene ends after 30. The letterbox starts here if no mask state
            // is active.
            float introTime = 7;
            float breakTime = 2;
            float startTime = 3;
            float textSize = 0.03f;
            float textSizeS = 0.045f;
            float wooshVol = 40;
            if (!(wide.isMasking | wide.isMasked | wide.isUnmasking)) wide.StartMasking(counter);
            if (textCounter > startTime & textCounter < startTime + introTime) {
                eventNum = 0;
                textStartTime = startTime; textEndTime = startTime + introTime;
                if (!SoundHandler.IsPlaying(SoundHandler.SoundType.woosh)) { SoundHandler.SetFreq(SoundHandler.SoundType.woosh, 31500); SoundHandler.Volume(SoundHandler.SoundType.woosh, wooshVol); SoundHandler.PlaySound(SoundHandler.SoundType.woosh); }
                textObject[numText].SetText("elemental alignment"); textObject[numText].SetSize(textSize); textYAdd[numText] = 1.2f; numText++;
                // The second line names the element. Its size and spacing are set after the
                // switch, so all four cases share them.
                switch (introType) {
                    case IntroType.CutSceneFire: textObject[numText].SetText("fire"); break;
                    case IntroType.CutSceneWater: textObject[numText].SetText("water"); break;
                    case IntroType.CutSceneEarth: textObject[numText].SetText("earth"); break;
                    case IntroType.CutSceneWind: textObject[numText].SetText("wind"); break;
                }
                textObject[numText].SetSize(textSizeS); textYAdd[numText] = 1.2f; numText++;
                // During the first window the slowdown factor falls by 0.30 per real second, down
                // to a floor of 0.05. From 1.0 it reaches the floor after about 3.2 seconds and
                // holds there through the gap.
                counter.isZoomOutEvent = true; counter.zoomOutTimeDelayFactor -= counter.dtTrue * 0.30f;
                if (counter.zoomOutTimeDelayFactor < 0.05f) counter.zoomOutTimeDelayFactor = 0.05f;
            }
            else if (textCounter > startTime + introTime * 1 + breakTime * 1 & textCounter < startTime + introTime * 2 + breakTime * 1) {
                eventNum = 1;
                textStartTime = startTime + introTime * 1 + breakTime * 1; textEndTime = startTime + introTime * 2 + breakTime * 1;
                if (!SoundHandler.IsPlaying(SoundHandler.SoundType.woosh)) { SoundHandler.SetFreq(SoundHandler.SoundType.woosh, 31500); SoundHandler.Volume(SoundHandler.SoundType.woosh, wooshVol); SoundHandler.PlaySound(SoundHandler.SoundType.woosh); }
                // Picks the element-specific bonus line. The shared line after it completes the
                // sentence.
                switch (introType) {
                    case IntroType.CutSceneFire: textObject[numText].SetText("fire has double the energy"); break;
                    case IntroType.CutSceneWater: textObject[numText].SetText("water has a more efficient speedboost"); break;
                    case IntroType.CutSceneEarth: textObject[numText].SetText("earth handles better and has less bounce"); break;
                    case IntroType.CutSceneWind: textObject[numText].SetText("wind has a higher top-speed and has more bounce"); break;
                }
                textObject[numText].SetSize(textSize); textYAdd[numText] = 1.2f; numText++;
                textObject[numText].SetText("as the base bonus"); textObject[numText].SetSize(textSize); textYAdd[numText] = 1.0f; numText++;
            }
            else if (textCounter > startTime + introTime * 2 + breakTime * 2 & textCounter < startTime + introTime * 3 + breakTime * 2) {
                eventNum = 2;
                textStartTime = startTime + introTime * 2 + breakTime * 2; textEndTime = startTime + introTime * 3 + breakTime * 2;
                if (!SoundHandler.IsPlaying(SoundHandler.SoundType.woosh)) { SoundHandler.SetFreq(SoundHandler.SoundType.woosh, 31500); SoundHandler.Volume(SoundHandler.SoundType.woosh, wooshVol); SoundHandler.PlaySound(SoundHandler.SoundType.woosh); }
                textObject[numText].SetText("Elements have different properties"); textObject[numText].SetSize(textSize); textYAdd[numText] = 2.0f; numText++;
                textObject[numText].SetText("Try racing different elements"); textObject[numText].SetSize(textSize); textYAdd[numText] = 1.2f; numText++;
                textObject[numText].SetText("to find your favorite racing style"); textObject[numText].SetSize(textSize); textYAdd[numText] = 1.2f; numText++;
                // In the third window the factor climbs back by 0.30 per real second. At 1.0 the
                // zoom-out event is switched off. From 0.05 this takes about 3.2 seconds, which
                // fits inside the 7-second window.
                if (counter.isZoomOutEvent) {
                    counter.zoomOutTimeDelayFactor += counter.dtTrue * 0.30f;
                    if (counter.zoomOutTimeDelayFactor >= 1.0f) {
                        counter.isZoomOutEvent = false;
                        counter.zoomOutTimeDelayFactor = 1.0f;
                    }
                }
            }
            else if (textCounter > startTime + introTime * 3 + breakTime * 3) {
                // Ending resets the zoom-out state again after InitIntro. This restores normal
                // speed even if the third window closed before the factor got back to 1.
                eventNum = 3;
                isIntroMode = false;
                counter.isZoomOutEvent = false;
                wide.StartUnmasking(counter);
                InitIntro(camera, coaster, counter);
                eventNum = 1;
                isJustInited = false;
                GameMenu.bringDownMenuCounter = 0.0001f;
                if (SoundHandler.IsPlaying(SoundHandler.SoundType.woosh)) SoundHandler.Stop(SoundHandler.SoundType.woosh);
                counter.isZoomOutEvent = false;
                counter.zoomOutTimeDelayFactor = 1.0f;
            }
        }
        else if (introType == IntroType.CutScenePart2) {
            // Part 2 uses the same seven 5-/2-second windows as the first-run scene and ends after
            // 52. The heartbeat goal starts at 40 before and during the first window and settles
            // to 20 by the third.
            float introTime = 5;
            float breakTime = 2;
            float startTime = 3;
            float textSize = 0.03f;
            float textSizeS = 0.045f;
            float wooshVol = 40;
            if (textCounter < startTime) {
                VolcanoSmoke.isForceNoEruptionBlow = true;
                GameMenu.heartBeatVolumeGoal = 40;
            }
            if (textCounter > startTime & textCounter < startTime + introTime) {
                eventNum = 0;
                textStartTime = startTime; textEndTime = startTime + introTime;
                if (!SoundHandler.IsPlaying(SoundHandler.SoundType.woosh)) { SoundHandler.SetFreq(SoundHandler.SoundType.woosh, 44100); SoundHandler.PlaySound(SoundHandler.SoundType.woosh); SoundHandler.Volume(SoundHandler.SoundType.woosh, wooshVol); }
                textObject[numText].SetText("The intense racing on the slopes of the island"); textObject[numText].SetSize(textSize); textYAdd[numText] = 1.2f; numText++;
                textObject[numText].SetText("increases the volcanic activity"); textObject[numText].SetSize(textSize); textYAdd[numText] = 1.2f; numText++;
                // The blow request is the same one used in the first-run scene. Here
                // InitCutScenePart2 has cleared isHasForcedEruptionBlow, so the request is made.
                if (!VolcanoSmoke.isHasForcedEruptionBlow) VolcanoSmoke.isForceEruptionBlow = true;
                GameMenu.heartBeatVolumeGoal = 40;
            }
            else if (textCounter > startTime + introTime + breakTime & textCounter < startTime + introTime * 2 + breakTime) {
                eventNum = 1;
                textStartTime = startTime + introTime + breakTime; textEndTime = startTime + introTime * 2 + breakTime;
                if (!SoundHandler.IsPlaying(SoundHandler.SoundType.woosh)) { SoundHandler.SetFreq(SoundHandler.SoundType.woosh, 44100); SoundHandler.PlaySound(SoundHandler.SoundType.woosh); SoundHandler.Volume(SoundHandler.SoundType.woosh, wooshVol); }
                textObject[numText].SetText("The sky is blackened by ash"); textObject[numText].SetSize(textSize); textYAdd[numText] = 1.0f; numText++;
                GameMenu.heartBeatVolumeGoal = 30;
            }
            else if (textCounter > startTime + introTime * 2 + breakTime * 2 & textCounter < startTime + introTime * 3 + breakTime * 2) {
                eventNum = 2;
                textStartTime = startTime + introTime * 2 + breakTime * 2; textEndTime = startTime + introTime * 3 + breakTime * 2;
                if (!SoundHandler.IsPlaying(SoundHandler.SoundType.woosh)) { SoundHandler.SetFreq(SoundHandler.SoundType.woosh, 44100); SoundHandler.PlaySound(SoundHandler.SoundType.woosh); SoundHandler.Volume(SoundHandler.SoundType.woosh, wooshVol); }
                textObject[numText].SetText("A second area of racing is opened"); textObject[numText].SetSize(textSize); textYAdd[numText] = 1.0f; numText++;
                GameMenu.heartBeatVolumeGoal = 20;
            }
            else if (textCounter > startTime + introTime * 3 + breakTime * 3 & textCounter < startTime + introTime * 4 + breakTime * 3) {
                eventNum = 3;
                textStartTime = startTime + introTime * 3 + breakTime * 3; textEndTime = startTime + introTime * 4 + breakTime * 3;
                if (!SoundHandler.IsPlaying(SoundHandler.SoundType.woosh)) { SoundHandler.SetFreq(SoundHandler.SoundType.woosh, 44100); SoundHandler.PlaySound(SoundHandler.SoundType.woosh); SoundHandler.Volume(SoundHandler.SoundType.woosh, wooshVol); }
                textObject[numText].SetText("Tracks are more demanding"); textObject[numText].SetSize(textSizeS); textYAdd[numText] = 2.0f; numText++;
                GameMenu.heartBeatVolumeGoal = 20;
            }
            else if (textCounter > startTime + introTime * 4 + breakTime * 4 & textCounter < startTime + introTime * 5 + breakTime * 4) {
                eventNum = 4;
                textStartTime = startTime + introTime * 4 + breakTime * 4; textEndTime = startTime + introTime * 5 + breakTime * 4;
                textObject[numText].SetText("Opponents are tougher"); textObject[numText].SetSize(textSize); textYAdd[numText] = 1.0f; numText++;
                if (!SoundHandler.IsPlaying(SoundHandler.SoundType.woosh)) { SoundHandler.SetFreq(SoundHandler.SoundType.woosh, 44100); SoundHandler.PlaySound(SoundHandler.SoundType.woosh); SoundHandler.Volume(SoundHandler.SoundType.woosh, wooshVol); }
                GameMenu.heartBeatVolumeGoal = 20;
            }
            else if (textCounter > startTime + introTime * 5 + breakTime * 5 & textCounter < startTime + introTime * 6 + breakTime * 5) {
                eventNum = 5;
                textStartTime = startTime + introTime * 5 + breakTime * 5; textEndTime = startTime + introTime * 6 + breakTime * 5;
                if (!SoundHandler.IsPlaying(SoundHandler.SoundType.woosh)) { SoundHandler.SetFreq(SoundHandler.SoundType.woosh, 44100); SoundHandler.PlaySound(SoundHandler.SoundType.woosh); SoundHandler.Volume(SoundHandler.SoundType.woosh, wooshVol); }
                textObject[numText].SetText("As you race new areas"); textObject[numText].SetSize(textSize); textYAdd[numText] = 1.2f; numText++;
                textObject[numText].SetText("You come closer to becoming the"); textObject[numText].SetSize(textSize); textYAdd[numText] = 2.0f; numText++;
                textObject[numText].SetText("Prime Racer"); textObject[numText].SetSize(textSizeS); textYAdd[numText] = 1.0f; numText++;
                GameMenu.heartBeatVolumeGoal = 20;
            }
            else if (textCounter > startTime + introTime * 6 + breakTime * 6 & textCounter < startTime + introTime * 7 + breakTime * 6) {
                eventNum = 6;
                textStartTime = startTime + introTime * 6 + breakTime * 6; textEndTime = startTime + introTime * 7 + breakTime * 6;
                if (!SoundHandler.IsPlaying(SoundHandler.SoundType.woosh)) { SoundHandler.SetFreq(SoundHandler.SoundType.woosh, 44100); SoundHandler.PlaySound(SoundHandler.SoundType.woosh); SoundHandler.Volume(SoundHandler.SoundType.woosh, wooshVol); }
                textObject[numText].SetText("But"); textObject[numText].SetSize(textSizeS); textYAdd[numText] = 1.2f; numText++;
                textObject[numText].SetText("Do not forget to go back and finish the finals"); textObject[numText].SetSize(textSize); textYAdd[numText] = 1.6f; numText++;
                textObject[numText].SetText("of the first area"); textObject[numText].SetSize(textSize); textYAdd[numText] = 1.2f; numText++;
                GameMenu.heartBeatVolumeGoal = 20;
            }
            else if (textCounter > startTime + introTime * 7 + breakTime * 7) {
                eventNum = 7;
                isIntroMode = false;
                counter.isZoomOutEvent = false;
                wide.StartUnmasking(counter);
                InitIntro(camera, coaster, counter);
                eventNum = 1;
                isJustInited = false;
                GameMenu.bringDownMenuCounter = 0.0001f;
                if (SoundHandler.IsPlaying(SoundHandler.SoundType.woosh)) SoundHandler.Stop(SoundHandler.SoundType.woosh);
            }
        }
        else if (introType == IntroType.CutScenePart3) {
            // Part 3 timing matches part 2: windows every 7 seconds from 3, and an ending after
            // 52.
            float introTime = 5;
            float breakTime = 2;
            float startTime = 3;
            float textSize = 0.03f;
            float textSizeS = 0.045f;
            float wooshVol = 40;
            if (textCounter < startTime) {
                VolcanoSmoke.isForceNoEruptionBlow = true;
                GameMenu.heartBeatVolumeGoal = 40;
            }
            if (textCounter > startTime & textCounter < startTime + introTime) {
                eventNum = 0;
                textStartTime = startTime; textEndTime = startTime + introTime;
                if (!SoundHandler.IsPlaying(SoundHandler.SoundType.woosh)) { SoundHandler.SetFreq(SoundHandler.SoundType.woosh, 44100); SoundHandler.PlaySound(SoundHandler.SoundType.woosh); SoundHandler.Volume(SoundHandler.SoundType.woosh, wooshVol); }
                textObject[numText].SetText("Tension mounts"); textObject[numText].SetSize(textSize); textYAdd[numText] = 2.0f; numText++;
                textObject[numText].SetText("The explosion is imminent"); textObject[numText].SetSize(textSize); textYAdd[numText] = 1.0f; numText++;
                if (!VolcanoSmoke.isHasForcedEruptionBlow) VolcanoSmoke.isForceEruptionBlow = true;
                GameMenu.heartBeatVolumeGoal = 40;
            }
            else if (textCounter > startTime + introTime + breakTime & textCounter < startTime + introTime * 2 + breakTime) {
                eventNum = 1;
                textStartTime = startTime + introTime + breakTime; textEndTime = startTime + introTime * 2 + breakTime;
                if (!SoundHandler.IsPlaying(SoundHandler.SoundType.woosh)) { SoundHandler.SetFreq(SoundHandler.SoundType.woosh, 44100); SoundHandler.PlaySound(SoundHandler.SoundType.woosh); SoundHandler.Volume(SoundHandler.SoundType.woosh, wooshVol); }
                textObject[numText].SetText("The volcano spews out a flood of lava"); textObject[numText].SetSize(textSize); textYAdd[numText] = 1.0f; numText++;
                GameMenu.heartBeatVolumeGoal = 30;
            }
            else if (textCounter > startTime + introTime * 2 + breakTime * 2 & textCounter < startTime + introTime * 3 + breakTime * 2) {
                eventNum = 2;
                textStartTime = startTime + introTime * 2 + breakTime * 2; textEndTime = startTime + introTime * 3 + breakTime * 2;
                if (!SoundHandler.IsPlaying(SoundHandler.SoundType.woosh)) { SoundHandler.SetFreq(SoundHandler.SoundType.woosh, 44100); SoundHandler.PlaySound(SoundHandler.SoundType.woosh); SoundHandler.Volume(SoundHandler.SoundType.woosh, wooshVol); }
                textObject[numText].SetText("The third area of racing is opened"); textObject[numText].SetSize(textSize); textYAdd[numText] = 1.0f; numText++;
                GameMenu.heartBeatVolumeGoal = 20;
            }
            else if (textCounter > startTime + introTime * 3 + breakTime * 3 & textCounter < startTime + introTime * 4 + breakTime * 3) {
                eventNum = 3;
                textStartTime = startTime + introTime * 3 + breakTime * 3; textEndTime = startTime + introTime * 4 + breakTime * 3;
                if (!SoundHandler.IsPlaying(SoundHandler.SoundType.woosh)) { SoundHandler.SetFreq(SoundHandler.SoundType.woosh, 44100); SoundHandler.PlaySound(SoundHandler.SoundType.woosh); SoundHandler.Volume(SoundHandler.SoundType.woosh, wooshVol); }
                textObject[numText].SetText("Race over deadly lava"); textObject[numText].SetSize(textSizeS); textYAdd[numText] = 2.0f; numText++;
                GameMenu.heartBeatVolumeGoal = 20;
            }
            else if (textCounter > startTime + introTime * 4 + breakTime * 4 & textCounter < startTime + introTime * 5 + breakTime * 4) {
                eventNum = 4;
                textStartTime = startTime + introTime * 4 + breakTime * 4; textEndTime = startTime + introTime * 5 + breakTime * 4;
                textObject[numText].SetText("Feel the heat of the competition"); textObject[numText].SetSize(textSize); textYAdd[numText] = 1.0f; numText++;
                if (!SoundHandler.IsPlaying(SoundHandler.SoundType.woosh)) { SoundHandler.SetFreq(SoundHandler.SoundType.woosh, 44100); SoundHandler.PlaySound(SoundHandler.SoundType.woosh); SoundHandler.Volume(SoundHandler.SoundType.woosh, wooshVol); }
                GameMenu.heartBeatVolumeGoal = 20;
            }
            else if (textCounter > startTime + introTime * 5 + breakTime * 5 & textCounter < startTime + introTime * 6 + breakTime * 5) {
                eventNum = 5;
                textStartTime = startTime + introTime * 5 + breakTime * 5; textEndTime = startTime + introTime * 6 + breakTime * 5;
                if (!SoundHandler.IsPlaying(SoundHandler.SoundType.woosh)) { SoundHandler.SetFreq(SoundHandler.SoundType.woosh, 44100); SoundHandler.PlaySound(SoundHandler.SoundType.woosh); SoundHandler.Volume(SoundHandler.SoundType.woosh, wooshVol); }
                textObject[numText].SetText("Use your skills"); textObject[numText].SetSize(textSize); textYAdd[numText] = 1.2f; numText++;
                textObject[numText].SetText("to approach the position of"); textObject[numText].SetSize(textSize); textYAdd[numText] = 2.0f; numText++;
                textObject[numText].SetText("Prime Racer"); textObject[numText].SetSize(textSizeS); textYAdd[numText] = 1.0f; numText++;
                GameMenu.heartBeatVolumeGoal = 20;
            }
            else if (textCounter > startTime + introTime * 6 + breakTime * 6 & textCounter < startTime + introTime * 7 + breakTime * 6) {
                eventNum = 6;
                textStartTime = startTime + introTime * 6 + breakTime * 6; textEndTime = startTime + introTime * 7 + breakTime * 6;
                if (!SoundHandler.IsPlaying(SoundHandler.SoundType.woosh)) { SoundHandler.SetFreq(SoundHandler.SoundType.woosh, 44100); SoundHandler.PlaySound(SoundHandler.SoundType.woosh); SoundHandler.Volume(SoundHandler.SoundType.woosh, wooshVol); }
                textObject[numText].SetText("But"); textObject[numText].SetSize(textSizeS); textYAdd[numText] = 1.2f; numText++;
                textObject[numText].SetText("Do not forget to go back and finish the finals"); textObject[numText].SetSize(textSize); textYAdd[numText] = 1.6f; numText++;
                textObject[numText].SetText("of the previous areas"); textObject[numText].SetSize(textSize); textYAdd[numText] = 1.2f; numText++;
                GameMenu.heartBeatVolumeGoal = 20;
            }
            else if (textCounter > startTime + introTime * 7 + breakTime * 7) {
                eventNum = 7;
                isIntroMode = false;
                counter.isZoomOutEvent = false;
                wide.StartUnmasking(counter);
                InitIntro(camera, coaster, counter);
                eventNum = 1;
                isJustInited = false;
                GameMenu.bringDownMenuCounter = 0.0001f;
                if (SoundHandler.IsPlaying(SoundHandler.SoundType.woosh)) SoundHandler.Stop(SoundHandler.SoundType.woosh);
            }
        }
        else if (introType == IntroType.CutScenePart4) {
            // Part 4 timing matches parts 2 and 3: windows every 7 seconds from 3, and an ending
            // after 52.
            float introTime = 5;
            float breakTime = 2;
            float startTime = 3;
            float textSize = 0.03f;
            float textSizeS = 0.045f;
            float wooshVol = 40;
            if (textCounter < startTime) {
                VolcanoSmoke.isForceNoEruptionBlow = true;
                GameMenu.heartBeatVolumeGoal = 40;
            }
            if (textCounter > startTime & textCounter < startTime + introTime) {
                eventNum = 0;
                textStartTime = startTime; textEndTime = startTime + introTime;
                if (!SoundHandler.IsPlaying(SoundHandler.SoundType.woosh)) { SoundHandler.SetFreq(SoundHandler.SoundType.woosh, 44100); SoundHandler.PlaySound(SoundHandler.SoundType.woosh); SoundHandler.Volume(SoundHandler.SoundType.woosh, wooshVol); }
                textObject[numText].SetText("The pressure in the magma chamber is released"); textObject[numText].SetSize(textSize); textYAdd[numText] = 1.2f; numText++;
                textObject[numText].SetText("as the crater explodes"); textObject[numText].SetSize(textSize); textYAdd[numText] = 1.0f; numText++;
                if (!VolcanoSmoke.isHasForcedEruptionBlow) VolcanoSmoke.isForceEruptionBlow = true;
                GameMenu.heartBeatVolumeGoal = 40;
            }
            else if (textCounter > startTime + introTime + breakTime & textCounter < startTime + introTime * 2 + breakTime) {
                eventNum = 1;
                textStartTime = startTime + introTime + breakTime; textEndTime = startTime + introTime * 2 + breakTime;
                if (!SoundHandler.IsPlaying(SoundHandler.SoundType.woosh)) { SoundHandler.SetFreq(SoundHandler.SoundType.woosh, 44100); SoundHandler.PlaySound(SoundHandler.SoundType.woosh); SoundHandler.Volume(SoundHandler.SoundType.woosh, wooshVol); }
                textObject[numText].SetText("The eruption threatens to crumble the island"); textObject[numText].SetSize(textSize); textYAdd[numText] = 1.0f; numText++;
                GameMenu.heartBeatVolumeGoal = 30;
            }
            else if (textCounter > startTime + introTime * 2 + breakTime * 2 & textCounter < startTime + introTime * 3 + breakTime * 2) {
                eventNum = 2;
                textStartTime = startTime + introTime * 2 + breakTime * 2; textEndTime = startTime + introTime * 3 + breakTime * 2;
                if (!SoundHandler.IsPlaying(SoundHandler.SoundType.woosh)) { SoundHandler.SetFreq(SoundHandler.SoundType.woosh, 44100); SoundHandler.PlaySound(SoundHandler.SoundType.woosh); SoundHandler.Volume(SoundHandler.SoundType.woosh, wooshVol); }
                textObject[numText].SetText("Before the island sinks into the sea"); textObject[numText].SetSize(textSize); textYAdd[numText] = 1.2f; numText++;
                textObject[numText].SetText("the last finals are held"); textObject[numText].SetSize(textSize); textYAdd[numText] = 1.0f; numText++;
                GameMenu.heartBeatVolumeGoal = 20;
            }
            else if (textCounter > startTime + introTime * 3 + breakTime * 3 & textCounter < startTime + introTime * 4 + breakTime * 3) {
                eventNum = 3;
                textStartTime = startTime + introTime * 3 + breakTime * 3; textEndTime = startTime + introTime * 4 + breakTime * 3;
                if (!SoundHandler.IsPlaying(SoundHandler.SoundType.woosh)) { SoundHandler.SetFreq(SoundHandler.SoundType.woosh, 44100); SoundHandler.PlaySound(SoundHandler.SoundType.woosh); SoundHandler.Volume(SoundHandler.SoundType.woosh, wooshVol); }
                textObject[numText].SetText("Enter the last area"); textObject[numText].SetSize(textSizeS); textYAdd[numText] = 2.0f; numText++;
                GameMenu.heartBeatVolumeGoal = 20;
            }
            else if (textCounter > startTime + introTime * 4 + breakTime * 4 & textCounter < startTime + introTime * 5 + breakTime * 4) {
                eventNum = 4;
                textStartTime = startTime + introTime * 4 + breakTime * 4; textEndTime = startTime + introTime * 5 + breakTime * 4;
                textObject[numText].SetText("And find out if you can rank as number 1,"); textObject[numText].SetSize(textSize); textYAdd[numText] = 1.2f; numText++;
                textObject[numText].SetText("the prime racer"); textObject[numText].SetSize(textSizeS); textYAdd[numText] = 1.0f; numText++;
                if (!SoundHandler.IsPlaying(SoundHandler.SoundType.woosh)) { SoundHandler.SetFreq(SoundHandler.SoundType.woosh, 44100); SoundHandler.PlaySound(SoundHandler.SoundType.woosh); SoundHandler.Volume(SoundHandler.SoundType.woosh, wooshVol); }
                GameMenu.heartBeatVolumeGoal = 20;
            }
            else if (textCounter > startTime + introTime * 5 + breakTime * 5 & textCounter < startTime + introTime * 6 + breakTime * 5) {
                eventNum = 5;
                textStartTime = startTime + introTime * 5 + breakTime * 5; textEndTime = startTime + introTime * 6 + breakTime * 5;
                if (!SoundHandler.IsPlaying(SoundHandler.SoundType.woosh)) { SoundHandler.SetFreq(SoundHandler.SoundType.woosh, 44100); SoundHandler.PlaySound(SoundHandler.SoundType.woosh); SoundHandler.Volume(SoundHandler.SoundType.woosh, wooshVol); }
                textObject[numText].SetText("Match your racing skills"); textObject[numText].SetSize(textSize); textYAdd[numText] = 1.2f; numText++;
                textObject[numText].SetText("with the best of the best"); textObject[numText].SetSize(textSize); textYAdd[numText] = 1.0f; numText++;
                GameMenu.heartBeatVolumeGoal = 20;
            }
            else if (textCounter > startTime + introTime * 6 + breakTime * 6 & textCounter < startTime + introTime * 7 + breakTime * 6) {
                eventNum = 6;
                textStartTime = startTime + introTime * 6 + breakTime * 6; textEndTime = startTime + introTime * 7 + breakTime * 6;
                if (!SoundHandler.IsPlaying(SoundHandler.SoundType.woosh)) { SoundHandler.SetFreq(SoundHandler.SoundType.woosh, 44100); SoundHandler.PlaySound(SoundHandler.SoundType.woosh); SoundHandler.Volume(SoundHandler.SoundType.woosh, wooshVol); }
                textObject[numText].SetText("Then escape to avoid"); textObject[numText].SetSize(textSize); textYAdd[numText] = 1.2f; numText++;
                textObject[numText].SetText("the total destruction"); textObject[numText].SetSize(textSizeS); textYAdd[numText] = 1.2f; numText++;
                textObject[numText].SetText("of the volcano"); textObject[numText].SetSize(textSize); textYAdd[numText] = 1.2f; numText++;
                GameMenu.heartBeatVolumeGoal = 20;
            }
            else if (textCounter > startTime + introTime * 7 + breakTime * 7) {
                eventNum = 7;
                isIntroMode = false;
                counter.isZoomOutEvent = false;
                wide.StartUnmasking(counter);
                InitIntro(camera, coaster, counter);
                eventNum = 1;
                isJustInited = false;
                GameMenu.bringDownMenuCounter = 0.0001f;
                if (SoundHandler.IsPlaying(SoundHandler.SoundType.woosh)) SoundHandler.Stop(SoundHandler.SoundType.woosh);
            }
        }
        // Publishes the count for RenderText. Ending branches stage no lines, so the frame that
        // returns to the attract loop draws no captions.
        numTextToDisplay = numText;

        eventTimer += counter.dt; eventSingleTimer += counter.dt;

        // Above the water height, the underwater ambience fades out and the speed-wind loop runs.
        // Below it, the reverse happens: the wind fades to 0 and the ambience loops and fades
        // toward 60.
        if (camera.pos.Y > GameSetup.waterHeight) {
            if (SoundHandler.IsPlaying(SoundHandler.SoundType.underwaterAmbient)) SoundHandler.FadeTo(SoundHandler.SoundType.underwaterAmbient, 0, counter.dt);
            if (!SoundHandler.IsPlaying(SoundHandler.SoundType.speedWind)) SoundHandler.PlayLoopingSound(SoundHandler.SoundType.speedWind);

            // Speed is scaled to 0..1 and capped at 400. At a speed of 200 the factor is 0.5,
            // which gives a wanted volume of 35 and a frequency of 45000.
            float fac = FMath.Min(1.0f, camera.speed.Length() / 400.0f);
            speedWindVolWanted = fac * 70.0f + 0.0f;
            speedWindFreqWanted = fac * 30000.0f + 30000.0f;

            // Slow motion pulls both targets down by the missing part of the factor. With a factor
            // of 0.5, the volume target loses 15 and the frequency target loses 15000, so a speed
            // of 200 gives 20 and 30000.
            if (counter.isZoomOutEvent) {
                speedWindVolWanted -= (1.0f - counter.zoomOutTimeDelayFactor) * 30.0f;
                speedWindFreqWanted -= (1.0f - counter.zoomOutTimeDelayFactor) * 30000.0f;
            }

            // Moves each current value a dt-sized fraction of the remaining gap toward its target,
            // for example 2% of the gap at dt 0.02. This softens sudden jumps in speed.
            speedWindVolCurrent += (speedWindVolWanted - speedWindVolCurrent) * counter.dt;
            speedWindFreqCurrent += (speedWindFreqWanted - speedWindFreqCurrent) * counter.dt;

            SoundHandler.SetFreq(SoundHandler.SoundType.speedWind, (int)speedWindFreqCurrent);
            SoundHandler.FadeTo(SoundHandler.SoundType.speedWind, speedWindVolCurrent, counter.dt);
        }
        else {
            SoundHandler.FadeTo(SoundHandler.SoundType.speedWind, 0, counter.dt);
            if (!SoundHandler.IsPlaying(SoundHandler.SoundType.underwaterAmbient)) { SoundHandler.PlayLoopingSound(SoundHandler.SoundType.underwaterAmbient); }
            SoundHandler.FadeTo(SoundHandler.SoundType.underwaterAmbient, 60, counter.dt);
        }


        // Working copies of the camera frame. Each camera branch below overwrites them before
        // flying or placing the camera.
        Vector3 look = camera.look;
        Vector3 right = camera.right;
        Vector3 up = camera.up;
        Vector3 pos = camera.pos;

        if (introType == IntroType.Intro) {

            // In stages 0 and 1 the coaster position moves 0.02/3 per second of dt, so the whole
            // coaster would take 150 seconds. It is clamped just below 1 so the segment index
            // stays in range.
            float coasterSpeed = 0.02f / 3.0f;
            if (eventNum == 0 | eventNum == 1) {
                coasterSpeed = 0.02f / 3.0f;
                coasterPos += counter.dt * coasterSpeed;
                if (coasterPos > 1.0f - 0.0001f) coasterPos = 1.0f - 0.0001f;
            }
            float fSeg = coasterPos * coaster.nSegments;
            int segment = (int)System.Math.Floor(fSeg);
            // Keeps segment below the last array index by restarting at the coaster's start. After
            // the restart, fSeg and segment are recomputed from 0.
            if (segment >= coaster.segments.Length - 1) {
                coasterPos = 0.0f;
                fSeg = coasterPos * coaster.nSegments;
                segment = (int)System.Math.Floor(fSeg);
            }
            // Same mapping as in InitIntro: zFrac is the blend between vertex rows nZ and nZ+1 of
            // the middle surface column n.
            float segZ = (fSeg - segment) * (coaster.segments[segment].nZ - 1);
            int nZ = (int)System.Math.Floor(segZ);
            float zFrac = segZ - nZ;
            int n = coaster.segments[segment].nSurf / 2;

            if (eventNum == 0) {
                // Adds fSeg, with two decimals, to the counter's extra stats on every frame of the
                // coaster ride.
                counter.AddMoreStats("fSeg: " + fSeg.ToString("N2"));

                // Around each logo segment there is a short stretch of slow motion with camera
                // shake: fSeg from introLogoSegment0 +0.55 to +0.70, and from introLogoSegment1
                // +0.50 to +0.70. In each, a ramps linearly over 0.05 at both edges. The factor is
                // 0.50 − 0.46a, so it runs from 0.50 at the edges to 0.04 in the middle. Being
                // 0.025 inside an edge gives a = 0.5 and a factor of 0.27. Nothing is triggered
                // while the menu is up.
                float segx1 = GameSetup.introLogoSegment0 + 0.55f;
                float segx2 = GameSetup.introLogoSegment0 + 0.70f;

                counter.isZoomOutEvent = false;
                if (fSeg > segx1 & fSeg < segx2 & !isMenu) {
                    camera.InitShakeMenu();
                    counter.isZoomOutEvent = true;
                    float a = FMath.Min(1, (fSeg - segx1) / 0.05f) * FMath.Min(1, (segx2 - fSeg) / 0.05f);
                    counter.zoomOutTimeDelayFactor = -0.46f * a + 0.50f;
                }
                segx1 = GameSetup.introLogoSegment1 + 0.50f;
                segx2 = GameSetup.introLogoSegment1 + 0.70f;
                if (fSeg > segx1 & fSeg < segx2 & !isMenu) {
                    camera.InitShakeMenu();
                    counter.isZoomOutEvent = true;
                    float a = FMath.Min(1, (fSeg - segx1) / 0.05f) * FMath.Min(1, (segx2 - fSeg) / 0.05f);
                    counter.zoomOutTimeDelayFactor = -0.46f * a + 0.50f;
                }

                // The pitch toward forward is 0.35 until fEnd. Over the next two segments it is
                // multiplied by cos((1 − factor)π), where factor runs from 1 to 0. At fEnd + 1 the
                // pitch is 0, and at fEnd + 2 it is −0.35, so the view swings through level to the
                // opposite tilt.
                float fac = 0.35f;
                float fEnd = GameSetup.introLogoSegment1 + 1.0f;
                if (fSeg >= fEnd) {
                    float factor = (FMath.Max(0, (fEnd + 2) - fSeg)) / 2.0f;
                    fac *= FMath.Cos((1 - factor) * FMath.PI);
                }

                // Interpolates right, up and forward between the two rows so the frame turns
                // smoothly inside a segment. look is then rebuilt from the normalised right and
                // up.
                int nZ1 = nZ + 1;
                right = (1 - zFrac) * coaster.segments[segment].right[n, nZ] + zFrac * coaster.segments[segment].right[n, nZ1];
                Vector3 trackUp = (1 - zFrac) * coaster.segments[segment].up[n, nZ] + zFrac * coaster.segments[segment].up[n, nZ1];
                Vector3 forward = (1 - zFrac) * coaster.segments[segment].forward[n, nZ] + zFrac * coaster.segments[segment].forward[n, nZ1];
                up = fac * forward + (1 - fac) * trackUp;
                right.Normalize(); up.Normalize();
                look = Vector3.Cross(right, up);
                look.Normalize();
                pos = zFrac * coaster.segments[segment].vertPos[n, (nZ + 1)] + (1.0f - zFrac) * coaster.segments[segment].vertPos[n, (nZ)] + 2.5f * FMath.Up();

                // On the first frame after an Init the camera is placed exactly. Afterwards
                // camera.Fly eases it toward the target pose, using 3.5 with dt.
                if (isJustInited) {
                    camera.pos = pos; camera.look = look; camera.right = right; camera.up = up;
                }
                else {
                    camera.Fly(pos, look, right, 3.5f, counter.dt);
                }

                camera.BuildView();

                // Two segments past fEnd the ride hands over to ball following. By then the pitch
                // has finished its swing.
                if (fSeg >= fEnd + 2) {
                    eventNum++;
                    eventSingleTimer = 0;
                }
            }
            // balls chair
            if (eventNum == 1) {
                // Runs when no ball is chosen yet. It checks the first GameSetup.numOtherBalls
                // balls and keeps the nearest one for which camera.pos minus its position has a
                // positive component along camera.look. If none qualifies, index 0 stays selected.
                // The same ball becomes the blend target.
                if (ballFollowN < 0) {
                    float smallest = float.MaxValue;
                    ballFollowN = 0;
                    for (int i = 0; i < GameSetup.numOtherBalls; i++) {
                        Vector3 dist = camera.pos - balls[i].move.position;
                        if (Vector3.Dot(dist, camera.look) > 0) {
                            if (dist.Length() < smallest) {
                                ballFollowN = i;
                                smallest = dist.Length();
                            }
                        }
                    }

                    ballFollowNew = ballFollowN;
                }

                {
                    // Rebuilds an orthonormal frame from the stored look and right before each
                    // FollowABallGetVectors call. That call then updates the frame and pos2
                    // through ref, so it keeps easing frame by frame.
                    look2.Normalize();
                    up2 = Vector3.Cross(look2, right2);
                    up2.Normalize();
                    right2 = Vector3.Cross(up2, look2);
                    right2.Normalize();
                    camera.FollowABallGetVectors(balls[ballFollowN], counter.dt, counter, ref look2, ref right2, ref up2, ref pos2);
                }

                // Coaster frame at row nZ with no interpolation and no pitch, 1.9 units above the
                // track.
                right = coaster.segments[segment].right[n, nZ];
                up = coaster.segments[segment].up[n, nZ];
                look = Vector3.Cross(right, up);
                right.Normalize(); up.Normalize(); look.Normalize();

                pos = zFrac * coaster.segments[segment].vertPos[n, (nZ + 1)] + (1.0f - zFrac) * coaster.segments[segment].vertPos[n, (nZ)] + 1.9f * FMath.Up();

                // Blends from the coaster view to the ball view as fSeg moves from
                // introLogoSegment1 + 3 to + 5, with an eased S-curve of 0.5 − cos(πf)/2. Entry
                // from stage 0 happens at introLogoSegment1 + 3, where the blend is exactly 0, so
                // there is no jump. At + 4 the blend is 0.5.
                float x1 = GameSetup.introLogoSegment1 + 5.0f - fSeg;
                float factor = 1.0f - (x1 / 2.0f);
                if (factor > 1.0f) factor = 1.0f; if (factor < 0) factor = 0.0f;
                factor = 0.5f - FMath.Cos(factor * FMath.PI) * 0.5f;
                pos = factor * pos2 + (1 - factor) * pos;
                right = factor * right2 + (1 - factor) * right;
                up = factor * up2 + (1 - factor) * up;

                right.Normalize(); up.Normalize();
                look = Vector3.Cross(right, up);
                look.Normalize();

                camera.Fly(pos, look, right, 6.0f, counter.dt);

                // After Fly, the camera position is adjusted using the ground map and the coaster
                // before the view is rebuilt.
                camera.AdjustForGroundCoaster(distGroundMap, coaster, counter);

                camera.BuildView();

                // After 15 seconds of dt in this stage, the next stage starts and a random ball is
                // requested.
                if (eventSingleTimer > 15) {
                    eventNum++;
                    eventSingleTimer = 0;
                    isSelectNewBall = true;
                }
            }


            if (eventNum > 1) {
                // Records the real time once, on the first frame past stage 1, so other code
                // reading counter.timeToDisplayPressAnyKey sees when the press-any-key prompt
                // became due.
                if (counter.IsSetTimeToDisplayPressAnyKey == false) {
                    counter.timeToDisplayPressAnyKey = counter.timeSecsTrue;
                    counter.IsSetTimeToDisplayPressAnyKey = true;
                }
                if (isSelectNewBall) {
                    isSelectNewBall = false;
                    // Picks a ball from 0 to numOtherBalls − 1, because the upper bound of
                    // Random.Next is exclusive. It can pick the ball already being followed. The
                    // chosen ball loses its handicap and every other ball gets the strong one.
                    ballFollowNew = rand.Next(0, GameSetup.numOtherBalls);
                    for (int i = 0; i < GameSetup.numOtherBalls; i++) {
                        if (i == ballFollowNew) {
                            balls[i].isStrongHandicapFollowBall = false;
                            balls[i].isNoHandicapFollowBall = true;
                        }
                        else {
                            balls[i].isStrongHandicapFollowBall = true;
                            balls[i].isNoHandicapFollowBall = false;
                        }
                    }
                }

                {
                    // Both follow frames are updated every frame, so each stays current with its
                    // moving ball while the camera cross-fades between them.
                    look2.Normalize();
                    up2 = Vector3.Cross(look2, right2);
                    up2.Normalize();
                    right2 = Vector3.Cross(up2, look2);
                    right2.Normalize();
                    camera.FollowABallGetVectors(balls[ballFollowN], counter.dt, counter, ref look2, ref right2, ref up2, ref pos2);
                }

                {
                    look3.Normalize();
                    up3 = Vector3.Cross(look3, right3);
                    up3.Normalize();
                    right3 = Vector3.Cross(up3, look3);
                    right3.Normalize();
                    camera.FollowABallGetVectors(balls[ballFollowNew], counter.dt, counter, ref look3, ref right3, ref up3, ref pos3);
                }

                // Linear cross-fade from the current ball to the new one over the first 5 seconds
                // of the stage. At 2.5 seconds the camera sits halfway between them.
                float factor = eventSingleTimer / 5.0f;
                if (factor > 1.0f) factor = 1.0f; if (factor < 0) factor = 0.0f;

                pos = factor * pos3 + (1 - factor) * pos2;
                right = factor * right3 + (1 - factor) * right2;
                up = factor * up3 + (1 - factor) * up2;

                right.Normalize(); up.Normalize();
                look = Vector3.Cross(right, up);
                look.Normalize();

                camera.Fly(pos, look, right, 7.0f, counter.dt);

                camera.AdjustForGroundCoaster(distGroundMap, coaster, counter);

                camera.BuildView();

                // After 20 seconds the new ball becomes the current one, its frame is copied over,
                // and another random ball is requested. eventNum keeps rising, but every value
                // above 1 uses this same branch.
                if (eventSingleTimer > 20) {
                    eventNum++;
                    eventSingleTimer = 0;
                    ballFollowN = ballFollowNew;
                    isSelectNewBall = true;

                    look2 = look3;
                    right2 = right3;
                    up2 = up3;
                    pos2 = pos3;
                }
            }
        }

        else if (introType == IntroType.PressStartFirstTime) {
            // The first-run camera drifts 10 units per second along look and 10 along right,
            // corrected by AdjustForGroundCoaster.
            camera.pos += camera.look * counter.dt * 10.0f;
            camera.pos += camera.right * counter.dt * 10.0f;

            camera.AdjustForGroundCoaster(distGroundMap, coaster, counter);

            camera.BuildView();

            // Cuts ash by 10% on every frame while the blow lasts, with a floor of 12. Starting
            // from 23, it hits the floor on the seventh frame: 23 × 0.9⁶ ≈ 12.2, and the next step
            // lands at about 11.0, which is clamped to 12.
            if (VolcanoSmoke.isEruptionBlow) {
                currentArea.volcanoAshAmount -= currentArea.volcanoAshAmount * 0.10f; if (currentArea.volcanoAshAmount < 12) currentArea.volcanoAshAmount = 12;
            }
        }
        else if (introType == IntroType.AfterFirstPlay) {
            // The post-race camera runs backwards along the coaster at 0.02 per second of dt.
            // Below 0 it wraps to 0.9, and landing on the last segment restarts it at 0.
            float coasterSpeed = 0;
            coasterSpeed = 0.02f;
            coasterPos -= counter.dt * coasterSpeed;
            if (coasterPos < 0) coasterPos = 0.9f;


            float fSeg = coasterPos * coaster.nSegments;
            int segment = (int)System.Math.Floor(fSeg);
            if (segment == coaster.segments.Length - 1) {
                coasterPos = 0.0f;
                fSeg = coasterPos * coaster.nSegments;
                segment = (int)System.Math.Floor(fSeg);
            }
            float segZ = (fSeg - segment) * (coaster.segments[segment].nZ - 1);
            int nZ = (int)System.Math.Floor(segZ);
            float zFrac = segZ - nZ;
            int n = coaster.segments[segment].nSurf / 2;

            if (GameSetup.DEBUG) counter.AddMoreStats("fSeg: " + fSeg.ToString("N2"));

            // A small 0.10 pitch toward forward. Past fEnd it is scaled by the square root of a
            // factor that falls from 1 to 0 over two segments, so it flattens to no pitch at fEnd
            // + 2.
            float fac = 0.10f;
            float fEnd = GameSetup.introLogoSegment1 + 1.0f;
            if (fSeg >= fEnd) {
                float factor = (FMath.Max(0, (fEnd + 2) - fSeg)) / 2.0f;
                fac *= FMath.Sqrt(factor);
            }

            // right is negated, so the camera faces back along the track. This matches its
            // backward motion.
            right = -coaster.segments[segment].right[n, nZ];
            up = fac * coaster.segments[segment].forward[n, nZ] + (1 - fac) * coaster.segments[segment].up[n, nZ];
            look = Vector3.Cross(right, up);
            right.Normalize(); up.Normalize(); look.Normalize();
            Vector3 pos10 = zFrac * coaster.segments[segment].vertPos[n, (nZ + 1)] + (1.0f - zFrac) * coaster.segments[segment].vertPos[n, (nZ)] + 2.5f * FMath.Up();

            // Watches ball 0. Within 200 units it adds shake and slow motion and turns the camera
            // to look at the ball with world up. The strength a = 1 − Saturate(d/300 − 0.2) is 1
            // at 60 units or closer and about 0.53 at 200. The factor 0.50 − 0.48a gives about
            // 0.24 at 200 units and 0.02 when the ball is close.
            int num = 0;
            Vector3 dist = balls[num].move.position - camera.pos;
            float distL = dist.Length();
            if (distL < 200) {
                camera.InitShakeMenu();
                counter.isZoomOutEvent = true;
                float a = 1.0f - FMath.Saturate(distL / 300.0f - 0.2f);
                counter.zoomOutTimeDelayFactor = -0.48f * a + 0.50f;
                dist.Normalize();
                look = dist;
                up = FMath.Up();
                right = Vector3.Cross(up, look);
                right.Normalize();

            }
            else {
                counter.isZoomOutEvent = false;
                counter.zoomOutTimeDelayFactor = 1.0f;
            }

            // This branch flies the camera with dtTrue, unlike the other camera branches, so slow
            // motion does not slow its steering.
            if (isJustInited) {
                camera.pos = pos10; camera.look = look; camera.right = right; camera.up = up;
            }
            else {
                camera.Fly(pos10, look, right, 5.0f, counter.dtTrue);
            }
            camera.AdjustForGroundCoaster(distGroundMap, coaster, counter);

            camera.BuildView();

            // Advances eventNum after two segments past fEnd. The scene itself ends on the caption
            // timeline.
            if (fSeg >= fEnd + 2) {
                eventNum++;
                eventSingleTimer = 0;
            }
        }
        else if (introType == IntroType.CutSceneEarth | introType == IntroType.CutSceneFire | introType == IntroType.CutSceneWater | introType == IntroType.CutSceneWind) {
            // Scans from index 0 for the first ball of the scene's element. When the index reaches
            // balls.Length − 1, the loop steps back one and stops. With five balls and no match it
            // therefore settles on index 3. Handicaps are then set as in the attract loop.
            if (isSelectNewBall) {
                isSelectNewBall = false;
                ballFollowN = 0;
                bool isFound = false;
                while (isFound == false) {
                    switch (introType) {
                        case IntroType.CutSceneFire: if (balls[ballFollowN].element == RollinBall.ElementTypes.Fire) { isFound = true; } else { ballFollowN++; } break;
                        case IntroType.CutSceneWater: if (balls[ballFollowN].element == RollinBall.ElementTypes.Water) { isFound = true; } else { ballFollowN++; } break;
                        case IntroType.CutSceneEarth: if (balls[ballFollowN].element == RollinBall.ElementTypes.Earth) { isFound = true; } else { ballFollowN++; } break;
                        case IntroType.CutSceneWind: if (balls[ballFollowN].element == RollinBall.ElementTypes.Wind) { isFound = true; } else { ballFollowN++; } break;
                    }
                    if (!(ballFollowN < balls.Length - 1)) { ballFollowN--; isFound = true; }
                }
                for (int i = 0; i < GameSetup.numOtherBalls; i++) {
                    if (i == ballFollowN) {
                        balls[i].isStrongHandicapFollowBall = false;
                        balls[i].isNoHandicapFollowBall = true;
                    }
                    else {
                        balls[i].isStrongHandicapFollowBall = true;
                        balls[i].isNoHandicapFollowBall = false;
                    }
                }
            }

            {
                look2.Normalize();
                up2 = Vector3.Cross(look2, right2);
                up2.Normalize();
                right2 = Vector3.Cross(up2, look2);
                right2.Normalize();
                camera.FollowABallGetVectors(balls[ballFollowN], counter.dt, counter, ref look2, ref right2, ref up2, ref pos2);
            }

            // The camera takes the follow frame as it is, with no blend. look is rebuilt from the
            // normalised right and up.
            pos = pos2;
            right = right2;
            up = up2;

            right.Normalize(); up.Normalize();
            look = Vector3.Cross(right, up);
            look.Normalize();

            // Snaps on the first frame and then clears isJustInited here as well. All later frames
            // fly with 7.0.
            if (isJustInited) {
                camera.pos = pos; camera.look = look; camera.right = right; camera.up = up;
                isJustInited = false;
            }
            else {
                camera.Fly(pos, look, right, 7.0f, counter.dt);
            }

            camera.AdjustForGroundCoaster(distGroundMap, coaster, counter);
            camera.BuildView();
        }
        else if (introType == IntroType.CutScenePart2) {
            // Part 2 flies forward at 65 units per second, drifting left and up at 20 each. look
            // slowly tilts, and look and right are renormalised each frame.
            camera.pos += camera.look * counter.dt * 65.0f;
            camera.pos -= camera.right * counter.dt * 20.0f;
            camera.pos += camera.up * counter.dt * 20.0f;
            camera.look.Y += counter.dt * 0.003f;
            camera.look.Z -= counter.dt * 0.007f;
            camera.right.Normalize(); camera.look.Normalize();
            camera.AdjustForGroundCoaster(distGroundMap, coaster, counter);
            camera.BuildView();

            // Ash thins by 0.02 per second of dt, down to a floor of 9. The sky blend factor
            // reaches 1 after 30 seconds and stays there.
            currentArea.volcanoAshAmount -= counter.dt * 0.020f; if (currentArea.volcanoAshAmount < 9) currentArea.volcanoAshAmount = 9;

            SkyBox.courseChangeFactor += counter.dt * (1 / 30.0f);
            if (SkyBox.courseChangeFactor > 1.0f) SkyBox.courseChangeFactor = 1.0f;
        }
        else if (introType == IntroType.CutScenePart3) {
            // Part 3 flies straight forward at 90 units per second. Ash thins by 0.01 per second
            // down to 4.
            camera.pos += camera.look * counter.dt * 90.0f;
            camera.AdjustForGroundCoaster(distGroundMap, coaster, counter);
            camera.BuildView();

            currentArea.volcanoAshAmount -= counter.dt * 0.010f; if (currentArea.volcanoAshAmount < 4) currentArea.volcanoAshAmount = 4;

            SkyBox.courseChangeFactor += counter.dt * (1 / 30.0f);
            if (SkyBox.courseChangeFactor > 1.0f) SkyBox.courseChangeFactor = 1.0f;

            // The lava target starts at no less than 0.3 and grows by 0.02 per second up to 0.7,
            // so from 0.3 it tops out after 20 seconds.
            if (lava.wantedLavaFraction < 0.3f) lava.wantedLavaFraction = 0.3f;

            lava.wantedLavaFraction += 0.02f * counter.dt;
            if (lava.wantedLavaFraction > 0.7f) lava.wantedLavaFraction = 0.7f;
        }
        else if (introType == IntroType.CutScenePart4) {
            // Part 4 flies forward at 90 units per second. Ash thins by 0.02 per second down to 3.
            camera.pos += camera.look * counter.dt * 90.0f;
            camera.AdjustForGroundCoaster(distGroundMap, coaster, counter);
            camera.BuildView();

            currentArea.volcanoAshAmount -= counter.dt * 0.020f; if (currentArea.volcanoAshAmount < 3) currentArea.volcanoAshAmount = 3;

            SkyBox.courseChangeFactor += counter.dt * (1 / 30.0f);
            if (SkyBox.courseChangeFactor > 1.0f) SkyBox.courseChangeFactor = 1.0f;

            // The lava target grows by 0.05 per second up to 1.0 with no lower floor, so from 0.7
            // it fills in 6 seconds.
            lava.wantedLavaFraction += 0.05f * counter.dt;
            if (lava.wantedLavaFraction > 1.0f) lava.wantedLavaFraction = 1.0f;
        }

        // Clears the first-frame flag after every update, so the snap placement happens only on
        // the first UpdateIntro after an Init. InitIntro, when called inside this update, sets the
        // flag again, and this line clears it.
        isJustInited = false;
    }
}
}
