/*
 * Runs the menus' per-frame effects: it moves the highlighted entry with scrolling and cursor
 * warping, chooses which menu to return to on back, emits element-coloured sparks and ramps a
 * looping heartbeat sound. All methods share the partial class's static state, chiefly
 * currentMenu, currentEntry, bringUpMenu and bringDownMenuCounter. The navigation methods return
 * early while any keyboard, mouse, joystick or name-entry capture flag is set, while unlocking, or
 * while bringDownMenuCounter is above 0, so a request is ignored while a previous change is
 * pending. The spark methods turn positions given as screen fractions with y down into -1..1
 * coordinates with y up before passing them to the spark systems.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;
using Microsoft.DirectX.DirectInput;
using System.Management;
using Microsoft.DirectX.AudioVideoPlayback;

namespace RollinCoaster {
    public static partial class GameMenu {
        /// <summary>
        /// Menu identifiers stored in currentMenu, bringUpMenu and lastMenu; BackMenu maps each one
        /// it handles to the menu shown on going back.
        /// </summary>
        public enum MenuType {
            Setup, Main, InGame, ControllerSetup, AudioSetup, VideoSetup,
            MadeChanges, GameSetup, PlayerSelect, AfterLevelInGame,
            CourseSelect, EventSelect, Alignment, Purchase, End,
            FullVersionAd, SuperAbilityChoice, SuperAbilityView, SelectMenuAfterPurchases, Help, Top
        }

        public static bool isCreateImageAtSide = true;

        /// <summary>
        /// Picture beside the choice menu; ReleaseChoiceMenuSparks reads its offset and size as
        /// fractions of the screen with y growing downward and centres its spark rings on it.
        /// </summary>
        public static ButtonImg imageAtSide = null;
        public static bool isImageAtSideAtVeryTop = false;
        public static bool isImageAtSideAtVeryBottom = false;
        /// <summary>
        /// Gate for ReleaseChoiceMenuSparks: nothing is emitted until this is true, and past this
        /// gate imageAtSide is read without a null check.
        /// </summary>
        public static bool isImageAtSidePlaced = false;
        public static bool isDisplayImgAtSide = false;
        public static bool isElementChanged = false;
        public static int maxNumberOfRaceEvents = 35;
        public static int maxNumberOfRaceAreas = 8;
        public static RaceEvent lastEventPlayed = null;
        public static float lastScrollPositionInEventSelect = -1;
        public static int lastEventPlayedIndexNumInMenu = -1;
        public static int forceThisIndexToCurrent = -1;
        public static bool isScrollingToForcedIndex = false;

        public static Color colvStd = TextObject.stdCol;
        public static float purchasesLeftBorder = 0.1f;                     // Menu border.
        public static float alignmentLeftBorder = 0.1f;                     // Menu border.
        public static float alignmentRightBorder = 0.5f;                     // Menu border.
        public static float purchasesBalancePosX = 0.1f;
        public static float purchasesBalancePosY = 0f;
        public static float purchasesMoneyPosX = 0.1f;
        public static float purchasesMoneyPosY = 0.1f;

        public static float controllerLeftBorder = 0.1f;                     // Menu border.
        public static float middleLeftBorder = 0.5f;                     // Menu border.
        public static float leftBorder = 0.02f;                     // Menu border.
        public static float left2ndBorder = 0.2f;                     // Menu border.
        public static float rightColumnBorder = 0.6f;                     // Menu 2-column border.
        public static float leftCenterAround = 0.25f;                    // Local horizontal border around center-of-screen.
        public static float rightCenterAround = 0.75f;                    // Local horizontal border around center-of-screen.
        public static float upperButtonsBorder = 0.25f;                     // Upper local vertical border around center-of-screen.
        public static float upperButtonsRutaBorder = 0.12f;                     // Upper local vertical border around center-of-screen, outer.
        public static float lowerButtonsRutaBorder = 0.88f;                     // Upper local vertical border around center-of-screen, outer.
        public static float lowerButtonsBorder = 0.85f;                     // Upper local vertical border around center-of-screen.
        public static float upperBorder = 0.0f;

        /// <summary>
        /// Read by BackMenu to pick the return target and by the spark methods, where Purchase and
        /// Alignment change emission rate and colour.
        /// </summary>
        public static GameMenu.MenuType currentMenu = MenuType.Main;           // Which menu is current.      

        public static bool isUpPressed = false;         // key-handling.
        public static bool isDownPressed = false;       // key-handling.
        public static bool isUpStick = false;         // mouse-handling.
        public static bool isDownStick = false;       // mouse-handling.
        public static bool isGoBackPressed = false;         // controller-handling.     
        public static bool isReturnPressed = false;         // controller-handling.     
        public static bool isButton0Pressed = false;         // controller-handling.     
        public static bool isStickOkPressed = false;         // controller-handling.     

        public static bool isInGameQuitLevel = false;  // Start of level: menu-in-level actions.
        public static bool isInGameContinueLevel = false;
        public static bool isInGameRestartLevel = false;
        /// <summary>
        /// When true, going back from Setup or End returns to InGame rather than Main, and the
        /// exit-game condition in UpdateHeartbeat is not met.
        /// </summary>
        public static bool isInGameMenu = false;  // true if one is playing a level.
        public static bool isRestartedLevel = false;
        public static bool isAfterLevelMenu = false;
        public static bool isAfterLevelGoMenu = false;
        public static bool isAfterLevelRestartLvl = false;
        public static Track oldCurrentLevel = null;

#region Button strings
        public static bool isInited = false;
#endregion


        /// <summary>
        /// Emits sparks around the side image for the highlighted entry: entry 0 fire, 1 water, 2
        /// earth, 3 wind, and any other index emits nothing. The count per frame scales with frame
        /// time and the player's upgrade level for that element, and fractional counts are rounded
        /// randomly so the average rate holds at any frame rate.
        /// </summary>
        public static void ReleaseChoiceMenuSparks(System.Random rand, Counter counter, PlayerData player) {
            if (!GameMenu.isImageAtSidePlaced) return;

            float dx, dy;
            float dtHeight = 0.5f;
            // Share of the rate that depends on upgrade level. At 0.2 the multiplier runs from 0.8
            // at level 0 to 1.0 at level 10; Purchase uses 1.0, making it level/10, so level 0
            // emits nothing there.
            float doubleRate = 0.2f;
            if (currentMenu == GameMenu.MenuType.Purchase)
                doubleRate = 1.0f;

            float n = 0;
            int k, i;

            int upgrade;
            Vector3 xy00, xyv;
            float multUpgrade = 1.0f;
            ColorValue col = new ColorValue(0f, 0f, 0f);

            upgrade = 0; i = upgrade;
            if (GameMenu.currentEntry == i)
            {
                // Example outside Purchase at level 5: 5 / 10 * 0.2 + 0.8 = 0.9.
                multUpgrade = player.updateLevel[upgrade] / 10.0f * doubleRate + (1f - doubleRate);
                // Expected spark count this frame; the random factor in 0..1 halves it on average.
                n = (float)rand.NextDouble() * counter.dt * 400.0f * dtHeight * multUpgrade;
                k = (int)FMath.Floor(n);
                // Random rounding: n = 2.3 gives k = 2, raised to 3 with probability 0.3, so the
                // mean count stays n.
                if ((float)rand.NextDouble() <= n - k) k++;
                col = new ColorValue(145, 55, 15);

                for (int ind = 0; ind < k; ind++)
                {
                    // Spawn point on a circle whose radius is half the image height, around the
                    // image centre, at a random angle.
                    dx = (float)rand.NextDouble() * FMath.PI * 2.0f;
                    dy = GameMenu.imageAtSide.sizeY * 0.5f;
                    xy00 = new Vector3(dy * FMath.Cos(dx) + imageAtSide.offsetX + imageAtSide.sizeX * 0.5f, dy * FMath.Sin(dx) +
                        imageAtSide.offsetY + imageAtSide.sizeY * 0.5f, 0);
                    // Convert from 0..1 screen fractions with y down to -1..1 with y up: x 0.75
                    // becomes 0.5, and y 0.25 becomes 0.5.
                    xy00.X = xy00.X * 2f - 1f; xy00.Y = (1f-xy00.Y) * 2f - 1f;
                    // Speed 0.05..0.35 at an angle within a quarter turn either side of straight
                    // up; since the velocity is (sin, cos), its y part is never negative, so fire
                    // rises.
                    dx = (float)rand.NextDouble() * 0.3f + 0.05f;
                    dy = (float)rand.NextDouble() * FMath.PI - FMath.PI * 0.5f;
                    xyv = new Vector3(dx * FMath.Sin(dy), dx * FMath.Cos(dy), 0f);
                    sparksFire.AddSpark(xy00, xyv, col, rand, counter);
                }
            }

            upgrade = 1; i = upgrade;
            if (GameMenu.currentEntry == i)
            {
                multUpgrade = player.updateLevel[upgrade] / 10.0f * doubleRate + (1f - doubleRate);
                n = (float)rand.NextDouble() * counter.dt * 180.0f * dtHeight * multUpgrade;
                k = (int)FMath.Floor(n);
                if ((float)rand.NextDouble() <= n - k) k++;
                col = new ColorValue(1, 1, 255);
                for (int ind = 0; ind < k; ind++)
                {
                    dx = (float)rand.NextDouble() * FMath.PI * 2.0f;
                    // Water and earth spawn on a smaller ring, 0.3 of the image height.
                    dy = GameMenu.imageAtSide.sizeY * 0.3f;
                    xy00 = new Vector3(dy * FMath.Cos(dx) + imageAtSide.offsetX + imageAtSide.sizeX * 0.5f, dy * FMath.Sin(dx) +
                        imageAtSide.offsetY + imageAtSide.sizeY * 0.5f, 0);
                    xy00.X = xy00.X * 2f - 1f; xy00.Y = (1f - xy00.Y) * 2f - 1f;
                    dx = (float)rand.NextDouble() * 0.1f;
                    // An angle of -π/2 gives velocity (-dx, 0): a drift to the left of at most 0.1
                    // with no vertical speed.
                    dy = -FMath.PI * 0.5f;
                    xyv = new Vector3(dx * FMath.Sin(dy), dx * FMath.Cos(dy), 0f);
                    sparksWater.AddSpark(xy00, xyv, col, rand, counter);
                }
            }

            upgrade = 2; i = upgrade;
            if (GameMenu.currentEntry == i)
            {
                float r1, r2; 
                multUpgrade = player.updateLevel[upgrade] / 10.0f * doubleRate + (1f - doubleRate);
                n = (float)rand.NextDouble() * counter.dt * 250.0f * dtHeight * multUpgrade;
                k = (int)FMath.Floor(n);
                if ((float)rand.NextDouble() <= n - k) k++;
                for (int ind = 0; ind < k; ind++)
                {
                    dx = (float)rand.NextDouble() * FMath.PI * 2.0f;
                    dy = GameMenu.imageAtSide.sizeY * 0.3f;
                    xy00 = new Vector3(dy * FMath.Cos(dx) + imageAtSide.offsetX + imageAtSide.sizeX * 0.5f, dy * FMath.Sin(dx) +
                        imageAtSide.offsetY + imageAtSide.sizeY * 0.5f, 0);
                    xy00.X = xy00.X * 2f - 1f; xy00.Y = (1f - xy00.Y) * 2f - 1f;
                    // Each earth spark gets its own colour: red 0.5..1, green 0.6..1, blue a tenth
                    // of the smaller of the two, alpha 0.8.
                    r1 = (float)rand.NextDouble() * 0.4f + 0.6f; r2 = (float)rand.NextDouble() * 0.5f + 0.5f;
                    col = new ColorValue(r2, r1, Math.Min(r1, r2) * 0.1f, 0.8f);
                    dx = (float)rand.NextDouble() * 0.1f;
                    dy = -FMath.PI * 0.5f;
                    xyv = new Vector3(dx * FMath.Sin(dy), dx * FMath.Cos(dy), 0f);
                    sparksEarth.AddSpark(xy00, xyv, col, rand, counter);
                }
            }

            upgrade = 3; i = upgrade;
            if (GameMenu.currentEntry == i)
            {
                multUpgrade = player.updateLevel[upgrade] / 10.0f * doubleRate + (1f - doubleRate);
                n = (float)rand.NextDouble() * counter.dt * 200.0f * dtHeight * multUpgrade;
                // Wind emits 2.4 times as many sparks on the purchase screen, on top of the
                // doubleRate change.
                if (GameMenu.currentMenu == GameMenu.MenuType.Purchase)
                    n *= 2.4f;
                k = (int)FMath.Floor(n);
                if ((float)rand.NextDouble() <= n - k) k++;
                for (int ind = 0; ind < k; ind++)
                {
                    dx = (float)rand.NextDouble() * FMath.PI * 2.0f;
                    dy = imageAtSide.sizeY * 0.5f;
                    xy00 = new Vector3(dy * FMath.Cos(dx) + imageAtSide.offsetX + imageAtSide.sizeX * 0.5f, dy * FMath.Sin(dx) +
                        imageAtSide.offsetY + imageAtSide.sizeY * 0.5f, 0);
                    xy00.X = xy00.X * 2f - 1f; xy00.Y = (1f - xy00.Y) * 2f - 1f;
                    float autoDarken = 0.3f;
                    // currentEntry == i already holds inside this block, so only the Alignment
                    // test decides; there the darkening factor rises from 0.3 to 0.4.
                    if (GameMenu.currentEntry == i && GameMenu.currentMenu == MenuType.Alignment)
                        autoDarken = 0.4f;
                    float r3 = 0.3f * autoDarken;
                    float r0 = 0.5f * autoDarken;
                    float r1 = 0.7f * autoDarken;
                    float r2 = 1f * autoDarken;
                    // Colour is (0.09, 0.15, 0.21, 0.3) normally and (0.12, 0.2, 0.28, 0.4) on
                    // Alignment.
                    col = new ColorValue(Math.Min(1f, r3), Math.Min(1f, r0),
                                         Math.Min(1f, r1), Math.Min(1f, r2));
                    // Speed 0.1..0.2 in any direction, so wind spreads all around the ring.
                    dx = (float)rand.NextDouble() * 0.1f + 0.1f;
                    dy = (float)rand.NextDouble() * FMath.PI * 2.0f;
                    xyv = new Vector3(dx * FMath.Sin(dy), dx * FMath.Cos(dy), 0f);
                    sparksWind.AddSpark(xy00, xyv, col, rand, counter);
                }
            }
        }

        /// <summary>
        /// Emits all four element streams on every call, whatever entry is highlighted. Each stream
        /// leaves the centre of the matching elementalBalance weight and heads along that weight's
        /// rotated angle. Counts scale with frame time, upgrade level and the square root of
        /// sparksCounter for the element.
        /// </summary>
        public static void ReleasePurchaseMenuSparks(System.Random rand, Counter counter, PlayerData player) {
            // 1. See what upgrade level we have.
            // 2. Determine how many particles to emit.
            float dtHeight = 0.4f;
            int n = 0, upgrade;

            upgrade = 0;
            // Level adds 0.4 to a base of 8: level 5 gives 10. The same value widens the speed
            // spread in the loop below.
            float mult = player.updateLevel[upgrade] * 0.4f + 8f;
            // A sparksCounter of 0 makes this product zero for the element.
            float test = FMath.Floor(((float)rand.NextDouble() * counter.dt * 400.0f * dtHeight) * mult * FMath.Sqrt(sparksCounter[upgrade]));
            n = (int)test;
            float dtSpIndx;
            if ((float)rand.NextDouble() <= test - n)
                n++;

            ColorValue col = new ColorValue(145, 55, 15);
            float xpos0, ypos0; 
            xpos0 = xpos[upgrade] / GameSetup.windowSizeX + dx[upgrade] / GameSetup.windowSizeX * 0.5f;
            ypos0 = ypos[upgrade] / GameSetup.windowSizeY + dy[upgrade] / GameSetup.windowSizeY * 0.5f;
            float xrad0 = dx[upgrade] / GameSetup.windowSizeX * 3.0f;
            // Direction of this weight: the balance rotation plus the weight's own offset plus a
            // quarter turn.
            dtSpIndx = elementalBalance.ang + elementalBalance.angOffsets[upgrade] + FMath.PI * 0.5f;
            Vector3 dirMid = new Vector3(FMath.Cos(dtSpIndx), FMath.Sin(dtSpIndx), 0);
            Vector3 firePos = new Vector3();
            // Weight centre in screen fractions, then converted to -1..1 with y up in the same way
            // as the choice-menu sparks.
            firePos.X = elementalBalance.weights[0].offsetX + elementalBalance.weights[0].sizeX * 0.5f;
            firePos.Y = elementalBalance.weights[0].offsetY + elementalBalance.weights[0].sizeY * 0.5f;
            firePos.X = firePos.X * 2f - 1f; firePos.Y = (1f - firePos.Y) * 2f - 1f;
            // Negate y so the direction follows the same flip as the position.
            dirMid.Y = -dirMid.Y;
            Vector3 dirMid0 = dirMid;

            Vector3 xyv1, xyv2;
            for (int ind = 0; ind < n; ind++) {
                // Each spark's velocity is the direction plus jitter of ±0.15 per axis, scaled by
                // 0.5 and by a random 1..1+0.2·mult; with mult 10 that factor spans 1..3.
                float mult2 = (float)rand.NextDouble() * mult * 0.2f + 1f;
                xyv1 = new Vector3(((float)rand.NextDouble() * 0.3f - 0.15f), ((float)rand.NextDouble() * 0.3f - 0.15f), 0);
                xyv2 = 0.5f * mult2 * (dirMid0 + xyv1);
                sparksFire.AddSpark(firePos, xyv2, col, rand, counter);
            }

            upgrade = 1;
            mult = player.updateLevel[upgrade] * 0.4f + 8f;
            // Water uses a base rate of 150, earth 100 and wind 200, against 400 for fire.
            test = FMath.Floor(((float)rand.NextDouble() * counter.dt * 150.0f * dtHeight) * mult * FMath.Sqrt(sparksCounter[upgrade]));
            n = (int)test;
            if ((float)rand.NextDouble() <= test - n)
                n++;
            col = new ColorValue(1, 1, 255);
            xpos0 = xpos[upgrade] / GameSetup.windowSizeX + dx[upgrade] / GameSetup.windowSizeX * 0.5f;
            ypos0 = ypos[upgrade] / GameSetup.windowSizeY + dy[upgrade] / GameSetup.windowSizeY * 0.5f;
            firePos.X = elementalBalance.weights[1].offsetX + elementalBalance.weights[1].sizeX * 0.5f;
            firePos.Y = elementalBalance.weights[1].offsetY + elementalBalance.weights[1].sizeY * 0.5f;
            dtSpIndx = elementalBalance.ang + elementalBalance.angOffsets[1] + FMath.PI * 0.5f;
            dirMid = new Vector3(FMath.Cos(dtSpIndx), FMath.Sin(dtSpIndx), 0);
            firePos.X = firePos.X * 2f - 1f; firePos.Y = (1f - firePos.Y) * 2f - 1f;
            dirMid.Y = -dirMid.Y;
            dirMid0 = dirMid;
            for (int ind = 0; ind < n; ind++) {
                float mult2 = (float)rand.NextDouble() * mult * 0.2f + 1f;
                xyv1 = new Vector3(((float)rand.NextDouble() * 0.3f - 0.15f), ((float)rand.NextDouble() * 0.3f - 0.15f), 0);
                xyv2 = 0.5f * mult2 * (dirMid0 + xyv1);
                sparksWater.AddSpark(firePos, xyv2, col, rand, counter);
            }

            upgrade = 2;
            mult = player.updateLevel[upgrade] * 0.4f + 8f;
            test = FMath.Floor(((float)rand.NextDouble() * counter.dt * 100.0f * dtHeight) * mult * FMath.Sqrt(sparksCounter[upgrade]));
            n = (int)test;
            if ((float)rand.NextDouble() <= test - n)
                n++;
            xpos0 = xpos[upgrade] / GameSetup.windowSizeX + dx[upgrade] / GameSetup.windowSizeX * 0.5f;
            ypos0 = ypos[upgrade] / GameSetup.windowSizeY + dy[upgrade] / GameSetup.windowSizeY * 0.5f;
            firePos.X = elementalBalance.weights[2].offsetX + elementalBalance.weights[2].sizeX * 0.5f;
            firePos.Y = elementalBalance.weights[2].offsetY + elementalBalance.weights[2].sizeY * 0.5f;
            dtSpIndx = elementalBalance.ang + elementalBalance.angOffsets[2] + FMath.PI * 0.5f;
            dirMid = new Vector3(FMath.Cos(dtSpIndx), FMath.Sin(dtSpIndx), 0);
            firePos.X = firePos.X * 2f - 1f; firePos.Y = (1f - firePos.Y) * 2f - 1f;
            dirMid.Y = -dirMid.Y;
            dirMid0 = dirMid;
            for (int ind = 0; ind < n; ind++) {
                float r1 = (float)rand.NextDouble() * 0.4f + 0.6f;
                float r2 = (float)rand.NextDouble() * 0.5f + 0.5f;
                // Earth sparks draw a new colour each, with the same ranges as in
                // ReleaseChoiceMenuSparks.
                col = new ColorValue(r2, r1, Math.Min(r1, r2) * 0.1f, 0.8f);
                float mult2 = (float)rand.NextDouble() * mult * 0.2f + 1f;
                xyv1 = new Vector3(((float)rand.NextDouble() * 0.3f - 0.15f), ((float)rand.NextDouble() * 0.3f - 0.15f), 0);
                xyv2 = 0.5f * mult2 * (dirMid0 + xyv1);
                sparksEarth.AddSpark(firePos, xyv2, col, rand, counter);
            }

            upgrade = 3;
            mult = player.updateLevel[upgrade] * 0.4f + 8f;
            test = FMath.Floor(((float)rand.NextDouble() * counter.dt * 200.0f * dtHeight) * mult * FMath.Sqrt(sparksCounter[upgrade]));
            n = (int)test; 
            if ((float)rand.NextDouble() <= test - n)
                n++;
            col = new ColorValue(0.09f, 0.15f, 0.21f, 0.3f);
            xpos0 = xpos[upgrade] / GameSetup.windowSizeX + dx[upgrade] / GameSetup.windowSizeX * 0.5f;
            ypos0 = ypos[upgrade] / GameSetup.windowSizeY + dy[upgrade] / GameSetup.windowSizeY * 0.5f;
            firePos.X = elementalBalance.weights[3].offsetX + elementalBalance.weights[3].sizeX * 0.5f;
            firePos.Y = elementalBalance.weights[3].offsetY + elementalBalance.weights[3].sizeY * 0.5f;
            dtSpIndx = elementalBalance.ang + elementalBalance.angOffsets[3] + FMath.PI * 0.5f;
            dirMid = new Vector3(FMath.Cos(dtSpIndx), FMath.Sin(dtSpIndx), 0);
            firePos.X = firePos.X * 2f - 1f; firePos.Y = (1f - firePos.Y) * 2f - 1f;
            dirMid.Y = -dirMid.Y;
            dirMid0 = dirMid;
            for (int ind = 0; ind < n; ind++) {
                float mult2 = (float)rand.NextDouble() * mult * 0.2f + 1f;
                xyv1 = new Vector3(((float)rand.NextDouble() * 0.3f - 0.15f), ((float)rand.NextDouble() * 0.3f - 0.15f), 0);
                // Wind sparks use 0.6 instead of 0.5 of the scaled direction, so they move faster.
                xyv2 = 0.6f * mult2 * (dirMid0 + xyv1);
                sparksWind.AddSpark(firePos, xyv2, col, rand, counter);
            }
        }

        /// <summary>
        /// Chooses the menu to return to from currentMenu, stores it in bringUpMenu and sets
        /// bringDownMenuCounter to 1; the click at the end plays only when a case did so. Menus
        /// with no case here, such as InGame, AfterLevelInGame or SuperAbilityChoice, ignore the
        /// request.
        /// </summary>
        public static void BackMenu(PlayerData player) {
            // Back is ignored while a keyboard, mouse or joystick binding or a name entry is being
            // captured or was just in progress.
            if (isKeyboardSetupWasPressed | isKeyboardSetupPressed |
                isMouseSetupPressed | isMouseSetupWasPressed | 
                isJoystickSetupPressed | isJoystickSetupWasPressed |
                isEnterNamePressed | isEnterNameWasPressed)
                return;

            // An unlock in progress, or a pending change with the counter above 0, blocks another
            // request.
            if (isUnlocking | bringDownMenuCounter > 0) return;
            switch (currentMenu) {
                case MenuType.Main:
                    bringUpMenu = MenuType.PlayerSelect;
                    bringDownMenuCounter = 1;
                    break;
                case MenuType.AudioSetup:
                    bringUpMenu = MenuType.Setup;
                    bringDownMenuCounter = 1;
                    break;
                case MenuType.ControllerSetup:
                    bringUpMenu = MenuType.Setup;
                    bringDownMenuCounter = 1;
                    break;
                case MenuType.CourseSelect:
                    bringUpMenu = MenuType.Main;
                    bringDownMenuCounter = 1;
                    break;
                case MenuType.EventSelect:
                    bringUpMenu = MenuType.CourseSelect;
                    bringDownMenuCounter = 1;
                    break;
                case MenuType.GameSetup:
                    bringUpMenu = MenuType.Setup;
                    bringDownMenuCounter = 1;
                    break;
                case MenuType.Alignment:
                    // A player with no stars returns to Main rather than EventSelect.
                    if (player.totalStars == 0)
                        bringUpMenu = MenuType.Main;
                    else bringUpMenu = MenuType.EventSelect;
                    bringDownMenuCounter = 1;
                    break;
                case MenuType.MadeChanges:
                    bringUpMenu = MenuType.VideoSetup;
                    bringDownMenuCounter = 1;
                    break;
                case MenuType.Setup:
                    if (isInGameMenu) bringUpMenu = MenuType.InGame;
                    else bringUpMenu = MenuType.Main;
                    bringDownMenuCounter = 1;
                    break;
                case MenuType.VideoSetup:
                    bringUpMenu = MenuType.Setup;
                    bringDownMenuCounter = 1;
                    break;
                case MenuType.End:
                    if (isInGameMenu)
                        bringUpMenu = MenuType.InGame;
                    else bringUpMenu = MenuType.Main;
                    bringDownMenuCounter = 1;
                    break;
                case MenuType.FullVersionAd:
                    bringUpMenu = lastMenu;
                    bringDownMenuCounter = 1;
                    break;
                case MenuType.Purchase:
                    // Purchase goes back only when it was opened from Alignment; from anywhere
                    // else nothing happens and no click plays.
                    if (lastMenu == MenuType.Alignment) {
                        bringUpMenu = MenuType.SelectMenuAfterPurchases;
                        bringDownMenuCounter = 1;
                    }
                    break;
                case MenuType.SuperAbilityView:
                    bringUpMenu = MenuType.Alignment;
                    bringDownMenuCounter = 1;
                    break;
                case MenuType.PlayerSelect: // Start-menu.
                    // Backing out of the start menu switches to intro mode instead of queuing a
                    // menu, so the counter stays 0 and no click sounds.
                    Intro.isIntroMode = true;
                    break;
                case MenuType.Help:
                    bringUpMenu = menuWhenEnteringHelp;
                    bringDownMenuCounter = 1;
                    break;
            }
            if (bringDownMenuCounter == 1) SoundHandler.PlaySound(SoundHandler.SoundType.clickSelect);
        }

        /// <summary>
        /// Moves the highlight up one entry, clamped at 0, and scrolls the list when the highlight
        /// reaches the first visible button, then warps the mouse cursor onto the new entry.
        /// </summary>
        public static void UpMenu(Control parent, PlayerData player) {
            if (isKeyboardSetupWasPressed | isKeyboardSetupPressed |
                isMouseSetupPressed | isMouseSetupWasPressed | 
                isJoystickSetupPressed | isJoystickSetupWasPressed |
                isEnterNamePressed | isEnterNameWasPressed)
                return;

            if (isUnlocking | bringDownMenuCounter > 0) return;
            SoundHandler.PlaySound(SoundHandler.SoundType.clickMove);
            oldEntry = currentEntry;
            currentEntry--;
            if (currentEntry < 0) {
                currentEntry = 0;
            }
            // At or above firstButtonInColInd the highlight is held there and the wanted scroll
            // drops by 0.9 of that button's height. Example: with 3 as the first visible index,
            // entry 4 moves to 3, which is not above 3, so the list scrolls up.
            if (!(currentEntry > firstButtonInColInd)) {
                if (currentEntry < firstButtonInColInd) currentEntry = firstButtonInColInd;
                scrollSpeed -= 0.15f;
                wantedScrollPosition -= buttons[entriesInd[firstButtonInColInd]].sizeY * 0.9f;
                // Values under 0.1 snap to 0 so the list comes to rest exactly at the top.
                if (wantedScrollPosition < 0.1f) wantedScrollPosition = 0;
            }
            PositionMouseAtEntry(parent);
        }

        /// <summary>
        /// Moves the highlight down one entry, clamped at the last entry, scrolls when it reaches
        /// the last visible button while more entries lie below, then warps the cursor.
        /// </summary>
        public static void DownMenu(Control parent, PlayerData player) {
            if (isKeyboardSetupWasPressed | isKeyboardSetupPressed |
                isMouseSetupPressed | isMouseSetupWasPressed | 
                isJoystickSetupPressed | isJoystickSetupWasPressed |
                isEnterNamePressed | isEnterNameWasPressed)
                return;

            if (isUnlocking | bringDownMenuCounter > 0) return;
            SoundHandler.PlaySound(SoundHandler.SoundType.clickMove);
            oldEntry = currentEntry;
            currentEntry++;
            if (currentEntry > entries.Length - 1) {
                currentEntry = entries.Length - 1;
            }
            // When scrolling, the highlight is stepped back one, so the list moves instead of the
            // highlight. Example: last visible 6 of 10 entries; entry 5 becomes 6, meets the test,
            // returns to 5, and the scroll grows by one full button height. Once the last visible
            // index is the final entry, the highlight moves freely.
            if (currentEntry >= lastButtonInColInd & lastButtonInColInd < entries.Length - 1) {
                if (currentEntry > lastButtonInColInd) currentEntry = lastButtonInColInd;
                currentEntry--;
                scrollSpeed += 0.15f;
                wantedScrollPosition += buttons[entriesInd[lastButtonInColInd]].sizeY * 1f;
            }

            PositionMouseAtEntry(parent);
        }

        /// <summary>
        /// Puts the mouse cursor on the current entry, a third of the way across and halfway down
        /// its button. xpos, ypos, dx and dy are used as offsets inside the drawing area, turned
        /// into screen pixels by the window's position plus borders when windowed, or by areaX and
        /// areaY in full screen.
        /// </summary>
        public static void PositionMouseAtEntry(Control parent) {
            if (GameSetup.isWindowed) {
                // Window height minus client height minus top margin stands for the title bar and
                // border above the client area.
                Cursor.Position = new Point((int)xpos[currentEntry] + parent.Left + parent.Margin.Left + (int)dx[currentEntry] / 3,
                    (int)ypos[currentEntry] + parent.Top + (parent.Height - parent.ClientRectangle.Height -parent.Margin.Top) + (int)dy[currentEntry] / 2);
            } else {
                Cursor.Position = new Point((int)xpos[currentEntry] + (int)dx[currentEntry] / 3 + areaX, 
                    (int)ypos[currentEntry] + (int)dy[currentEntry] / 2 + areaY);
            }
        }

        /// <summary>
        /// True only when a keyboard state exists and Escape is held in it.
        /// </summary>
        public static bool CheckForInGameMenu(KeyboardState state, JoystickHandler joystick) {
            if (state == null) return false;
            else if (state[Microsoft.DirectX.DirectInput.Key.Escape]) return true;
            else return false;
        }

        /// <summary>
        /// Drives the looping heartbeat each frame: the volume moves toward heartBeatVolumeGoal,
        /// the pitch follows the volume, and the sound is started or stopped around zero.
        /// </summary>
        public static void UpdateHeartbeat(Counter counter) {
            // & binds tighter than |, so this reads as goal >= 0, or an exit under way outside a
            // level; otherwise a playing heartbeat is stopped.
            if (GameMenu.heartBeatVolumeGoal >= 0 | GameMenu.isExitGameUnderway & !GameMenu.isInGameMenu) {
                if (GameMenu.isExitGameUnderway) {
                    // During exit the volume is at least 100: exitGameCounter 0 or 1 gives 100 and
                    // 130, and 2 gives 210.
                    GameMenu.heartBeatVolume = Math.Max(100, GameMenu.exitGameCounter * 80 + 50);
                }

                if (GameMenu.heartBeatVolume < GameMenu.heartBeatVolumeGoal) {
                    // The volume rises by 5 per unit of dtTrue, plus 100 more while time is
                    // slowed, and falls by 60; both directions stop at the goal.
                    GameMenu.heartBeatVolume += counter.dtTrue * 5;
                    if (counter.isTimeSlowDown)
                        GameMenu.heartBeatVolume += counter.dtTrue * 100.0f;
                    if (GameMenu.heartBeatVolume > GameMenu.heartBeatVolumeGoal)
                        GameMenu.heartBeatVolume = GameMenu.heartBeatVolumeGoal;
                } else if (GameMenu.heartBeatVolume > GameMenu.heartBeatVolumeGoal) {
                    GameMenu.heartBeatVolume -= counter.dtTrue * 60;
                    if (GameMenu.heartBeatVolume < GameMenu.heartBeatVolumeGoal)
                        GameMenu.heartBeatVolume = GameMenu.heartBeatVolumeGoal;
                }
                // The pitch multiplier is volume/30 held to 0.9..1.3: volume 30 plays at 44100 Hz,
                // 39 or more at 57330 Hz, and an exit lifts that by 1.2 to 68796.
                float freqMult = Math.Min(1.3f, Math.Max(0.9f, GameMenu.heartBeatVolume / 30f));
                if (isExitGameUnderway)
                    freqMult *= 1.2f;

                // A volume at or below 0 stops the loop; otherwise the loop is started if idle and
                // retuned every frame.
                if (GameMenu.heartBeatVolume <= 0) {
                    SoundHandler.Stop(SoundHandler.SoundType.heartbeat);
                } else {
                    if (!SoundHandler.IsPlaying(SoundHandler.SoundType.heartbeat))
                        SoundHandler.PlayLoopingSound(SoundHandler.SoundType.heartbeat);
                    SoundHandler.SetFreq(SoundHandler.SoundType.heartbeat, (int)(44100.0f * freqMult));
                    SoundHandler.Volume(SoundHandler.SoundType.heartbeat, GameMenu.heartBeatVolume);
                }
            } else if (SoundHandler.IsPlaying(SoundHandler.SoundType.heartbeat)) {
                SoundHandler.Stop(SoundHandler.SoundType.heartbeat);
            }
        }
    }
}
