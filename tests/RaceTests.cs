/*
 * Tests race rules, ball physics, the level-start camera fly-in, star records, essence rewards and
 * the shop, all run against the game's own classes. They share one window, graphics device,
 * counter and sound set, which Rig builds the first time a test touches Engine, Device, Counter or
 * LoadCoaster; every test after that reuses them. RaceTests copies four GameSetup statics in its
 * field initializers and writes them back in Dispose. The GameStatics collection keeps these tests
 * from running in parallel with each other or with the sound and joystick tests. Race, PlaceAt and
 * Check build a race, put the ball over a chosen segment row, and call CheckForVictoryLost with a
 * fixed Random seed so results repeat.
 */
using System;
using System.Reflection;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;
using Xunit;

namespace RollinCoaster.Tests
{
    /// <summary>Tests that change GameSetup statics or share the game window run one at a time.</summary>
    [CollectionDefinition("GameStatics", DisableParallelization = true)]
    public class GameStaticsCollection { }

    /// <summary>
    /// The game window and the objects GameEngine.InitFirstStart builds beside it (graphics device,
    /// counter with its text objects, sound), made once for the test run.
    /// </summary>
    internal static class Rig
    {
        /// <summary>
        /// The engine field also works as the built flag: once it is non-null, Init returns at
        /// once, so the device, counter and sounds are made only once for the whole test process.
        /// </summary>
        static GameEngine engine;
        static Microsoft.DirectX.Direct3D.Device device;
        static Counter counter;

        /// <summary>
        /// Each accessor calls Init first, so whichever accessor a test touches first builds the
        /// rig, whatever order the tests run in.
        /// </summary>
        public static GameEngine Engine { get { Init(); return engine; } }
        public static Microsoft.DirectX.Direct3D.Device Device { get { Init(); return device; } }
        public static Counter Counter { get { Init(); return counter; } }

        static void Init()
        {
            if (engine != null) return;
            // The trailing separator is trimmed because callers such as LoadCoaster append "/"
            // themselves.
            GameSetup.executablePath = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/', '\\');
            engine = new GameEngine();
            var pp = new PresentParameters();
            pp.Windowed = true;
            pp.SwapEffect = SwapEffect.Discard;
            // The device renders into the engine's window, windowed, with the Discard swap effect
            // and software vertex processing on adapter 0.
            device = new Microsoft.DirectX.Direct3D.Device(0, DeviceType.Hardware, engine,
                CreateFlags.SoftwareVertexProcessing, pp);
            // The font is set up, and the device exists, before the counter builds its graphics on
            // that device.
            TextObject.InitFont(TextObject.FontType.rough);
            counter = new Counter();
            counter.InitGraphics(device);
            // Sounds are loaded here once, so the sound tests find every buffer already filled.
            SoundHandler.Init(engine);
            SoundHandler.LoadAllSounds();
        }

        /// <summary>
        /// Reads an instance field of any visibility by name through reflection. A misspelt name
        /// makes GetField return null and throws NullReferenceException; a wrong T throws
        /// InvalidCastException.
        /// </summary>
        public static T Get<T>(object o, string field)
        {
            return (T)o.GetType().GetField(field, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance).GetValue(o);
        }

        /// <summary>
        /// Writes an instance field the same way, with the same failure on a misspelt name.
        /// </summary>
        public static void Set(object o, string field, object value)
        {
            o.GetType().GetField(field, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance).SetValue(o, value);
        }

        /// <summary>The shipped 12-segment coaster, loaded as InitLevelStart loads a track's coaster.</summary>
        public static Coaster LoadCoaster()
        {
            Init();
            var c = new Coaster();
            // A failed load fails the calling test here, instead of later on an empty coaster.
            Assert.True(c.LoadFromFile(GameSetup.executablePath + "/" + GameSetup.coasterPath + "/c1001.coaster"));
            return c;
        }
    }

    [Collection("GameStatics")]
    public class RaceTests : IDisposable
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so these copies hold the statics as they were
        /// before that test, and Dispose puts them back.
        /// </summary>
        readonly int numOtherBalls = GameSetup.numOtherBalls;
        readonly int maxUpdateLevelPlayer = GameSetup.maxUpdateLevelPlayer;
        readonly bool isFullVersion = GameSetup.isFullVersion, isDrawLava = GameSetup.isDrawLava;

        public void Dispose()
        {
            GameSetup.numOtherBalls = numOtherBalls;
            GameSetup.isFullVersion = isFullVersion;
            GameSetup.isDrawLava = isDrawLava;
            GameSetup.maxUpdateLevelPlayer = maxUpdateLevelPlayer;
        }

        static TrackRaceData Race(int laps, int starsToPick, bool isCountDown)
        {
            // The lap award of 10 is what the multi-lap test expects levelTime to grow by with
            // each credited lap.
            return new TrackRaceData { laps = laps, starsToPick = starsToPick, isCountDown = isCountDown, awardTimeEachLap = 10f };
        }

        /// <summary>Puts the ball over row <paramref name="row"/> of a segment and lets CheckCoaster find it.</summary>
        static void PlaceAt(PlayerBall ball, Coaster coaster, int seg, int row, bool onSurface)
        {
            // BallStartPos gives a point above the row. CheckCoaster then fills the ride fields
            // (segmentNum, coasterPlane, isOnSurface) from that position.
            ball.move.position = coaster.segments[seg].BallStartPos(row, ball.rollinProp);
            ball.CheckCoaster(coaster, Rig.Counter);
            if (onSurface)
            {
                // BallStartPos lifts the ball two radii; lower it to rest on the surface.
                ball.move.position -= CommonTasks.PlaneNormal(ball.ride.coasterPlane) * ball.rollinProp.radius;
                // The second check works out surface contact again at the lowered position.
                ball.CheckCoaster(coaster, Rig.Counter);
                Assert.True(ball.ride.isOnSurface);
            }
            // Confirms the ball ended up in the intended segment, so a later failed assert is not
            // caused by a bad placement.
            Assert.Equal(seg, ball.ride.segmentNum);
        }

        static bool Check(TrackRaceData race, PlayerBall ball, Coaster coaster, Score score, out bool lost)
        {
            // Reset on each call because CheckForVictoryLost takes it by ref and may only set it.
            lost = false;
            return race.CheckForVictoryLost(ball, coaster, Rig.Counter, new Random(1), score, ref lost);
        }

        [Theory]
        [InlineData(true, 3, true, false)]   // past half of the finish segment, all stars: victory
        [InlineData(true, 2, false, true)]   // past half, too few stars: lost
        [InlineData(false, 3, false, false)] // first rows of the finish segment: race goes on
        public void FinishStretchDecidesVictoryByStars(bool pastHalf, int stars, bool won, bool lost)
        {
            Coaster coaster = Rig.LoadCoaster();
            var ball = new PlayerBall();
            // The finish is the second-to-last segment; on the 12-segment coaster that is segment
            // 10.
            int finish = coaster.nSegments - 2;
            // Row nZ - 2 is near the end of the finish segment, while row 1 is near its start.
            PlaceAt(ball, coaster, finish, pastHalf ? coaster.segments[finish].nZ - 2 : 1, false);
            var score = new Score { numStarsCollected = stars };

            bool isLost;
            // One lap and three stars wanted, no countdown.
            Assert.Equal(won, Check(Race(1, 3, false), ball, coaster, score, out isLost));
            Assert.Equal(lost, isLost);
            // The third case expects true with three stars even before half way, so the flag
            // follows the star count whether or not the finish is reached.
            Assert.Equal(stars >= 3, score.isStarsCompleted);
        }

        [Theory]
        [InlineData(true, -0.1f, true)]
        [InlineData(true, 5f, false)]
        [InlineData(false, -0.1f, false)]   // no countdown: negative time never loses
        public void CountdownRunOutLosesOnlyOnCountdownRaces(bool isCountDown, float levelTime, bool lost)
        {
            Coaster coaster = Rig.LoadCoaster();
            var ball = new PlayerBall();
            // Segment 4, row 3 is away from both start and finish, so only the time can decide the
            // result.
            PlaceAt(ball, coaster, 4, 3, false);
            ball.rollinProp.levelTime = levelTime;
            var score = new Score();

            bool isLost;
            Assert.False(Check(Race(1, 0, isCountDown), ball, coaster, score, out isLost));
            Assert.Equal(lost, isLost);
            // In all three cases the time-limit flag is the inverse of lost, including a race
            // without a countdown that has negative time.
            Assert.Equal(!lost, score.isTimeLimitCompleted);
        }

        [Fact]
        public void MultiLapFinishCountsOnlyAfterLapsMinusOneCreditedLaps()
        {
            Coaster coaster = Rig.LoadCoaster();
            var ball = new PlayerBall();
            var race = Race(3, 0, false);
            var score = new Score();
            int finish = coaster.nSegments - 2, lateRow = coaster.segments[finish].nZ - 2;
            bool lost;

            // With laps = 3, two laps have to be credited before the third pass through the finish
            // wins.
            for (int lap = 1; lap <= 2; lap++)
            {
                PlaceAt(ball, coaster, finish, lateRow, false);           // arms the lap
                Assert.False(Check(race, ball, coaster, score, out lost));
                Assert.False(lost);
                // Over segment 1 but above the surface, so the check must not credit a lap:
                // lapCount stays at lap - 1.
                PlaceAt(ball, coaster, 1, 3, false);                       // jumping over the start
                Check(race, ball, coaster, score, out lost);
                Assert.Equal(lap - 1, ball.lapCount);
                // Same spot, now resting on the surface, so this pass counts.
                PlaceAt(ball, coaster, 1, 3, true);                        // rolling over the start
                Check(race, ball, coaster, score, out lost);
                Check(race, ball, coaster, score, out lost);               // counted once only
                Assert.Equal(lap, ball.lapCount);
                // Each credited lap adds awardTimeEachLap: 10 after lap 1 and 20 after lap 2,
                // compared to three decimals.
                Assert.Equal(10f * lap, ball.rollinProp.levelTime, 3);
            }
            // The third arrival at the late finish row, after two credited laps, is the victory,
            // and lapCount reads 3.
            PlaceAt(ball, coaster, finish, lateRow, false);
            Assert.True(Check(race, ball, coaster, score, out lost));
            Assert.Equal(3, ball.lapCount);
        }

        [Fact]
        public void BallDropsOntoTrackAndRollsForward()
        {
            // Lava drawing is switched off for this test, and Dispose restores it.
            GameSetup.isDrawLava = false;
            Coaster coaster = Rig.LoadCoaster();
            var groundMap = new GroundMap(GameSetup.worldXSize, GameSetup.worldZSize, 2, 0f, "overlay.jpg");
            var camera = new Camera();
            var ball = new PlayerBall();
            ball.PlaceBallAtCoasterStart(coaster, camera, Rig.Counter);
            ball.SetInitialBallProperties();
            Vector3 start = ball.move.position;
            // Uses the middle surface column of segments 0 and 1. The normalized difference points
            // along the track, so a dot product with it gives distance travelled forward.
            int mid = coaster.segments[0].nSurf / 2;
            Vector3 surface = coaster.segments[0].vertPos[mid, 0];
            Vector3 forward = coaster.segments[1].vertPos[mid, 0] - surface;
            forward.Normalize();

            bool landed = false;
            float lowest = start.Y;
            // 150 steps of 0.02 s simulate three seconds.
            for (int i = 0; i < 150; i++)
            {
                // The engine's private joystick and mouse handlers are read by reflection and
                // passed in.
                ball.Move(0.02f, Rig.Get<JoystickHandler>(Rig.Engine, "joystick"), Rig.Get<MouseKeyboardHandler>(Rig.Engine, "mouse"),
                    Rig.Counter, camera, coaster, groundMap, null, true, false, null);
                // OR-ed so that touching the surface on any single step counts.
                landed |= ball.ride.isOnSurface;
                lowest = Math.Min(lowest, ball.move.position.Y);
            }
            Assert.True(landed);
            // The ball must have dropped more than 0.3 below where it started, stayed above the
            // surface point of segment 0, and moved more than 3 units along the track.
            Assert.True(lowest < start.Y - 0.3f, "the ball did not fall onto the track");
            Assert.True(ball.move.position.Y > surface.Y, "the ball fell through the track");
            Assert.True(Vector3.Dot(ball.move.position - start, forward) > 3f, "the ball did not roll forward");
        }

        [Fact]
        public void LevelStartFlyInEndsOnItsLastStepAfterALongFrame()
        {
            Coaster coaster = Rig.LoadCoaster();
            var groundMap = new GroundMap(GameSetup.worldXSize, GameSetup.worldZSize, 2, 0f, "overlay.jpg");
            var camera = new Camera();
            var ball = new PlayerBall();
            ball.PlaceBallAtCoasterStart(coaster, camera, Rig.Counter);
            camera.InitZoomInAtLevelStart(new Random(1));
            // On the 12-segment coaster last = min(70, 12) - 2 = 10, so the counter starts at 9,
            // one step short.
            int last = Math.Min(70, coaster.nSegments) - 2;
            camera.zoomInLvlStartCounter = last - 1;
            Rig.Counter.dt = 0.5f;                    // three segments' worth in one frame
            camera.ZoomInAtLevelStart(ball, groundMap, Rig.Counter, coaster, false);
            Rig.Counter.dt = 0.02f;
            // After the long frame, one normal frame must leave the counter exactly on last and
            // not past it.
            camera.ZoomInAtLevelStart(ball, groundMap, Rig.Counter, coaster, false);
            Assert.Equal(last, camera.zoomInLvlStartCounter);
            // Put back to zero so the 0.02 does not carry over into later tests on the shared
            // counter.
            Rig.Counter.dt = 0f;
        }

        [Fact]
        public void StarsAwardedKeepTheBestPerTrack()
        {
            // Results are kept per track, and each category keeps its best. Track 7 ends with
            // placing max(1,0)=1, pickup max(0,3)=3 and time max(2,1)=2; track 9 is separate;
            // track 8 was never set, so it reads 0.
            var player = new PlayerData();
            Assert.Equal(0, player.CheckForStarsAwardedPlacing(7));
            player.SetStarsAwarded(7, 1, 0, 2);
            player.SetStarsAwarded(9, 3, 3, 3);
            player.SetStarsAwarded(7, 0, 3, 1);

            Assert.Equal(1, player.CheckForStarsAwardedPlacing(7));
            Assert.Equal(3, player.CheckForStarsAwardedPickupBonus(7));
            Assert.Equal(2, player.CheckForStarsAwardedTimeBonus(7));
            Assert.Equal(3, player.CheckForStarsAwardedTimeBonus(9));
            Assert.Equal(0, player.CheckForStarsAwardedPickupBonus(8));
        }

        static OtherBall[] Opponents(PlayerBall ball, int playerPlace, int count, float upgrade)
        {
            // Sets numOtherBalls to match, then gives the opponents finishing places 1 to count +
            // 1, skipping the player's place. With player 1 and count 2 the opponents finish 2 and
            // 3; with player 2 and count 1 the opponent finishes 1.
            GameSetup.numOtherBalls = count;
            var xBalls = new OtherBall[count];
            ball.raceFinishPosition = playerPlace;
            for (int i = 0, place = 1; i < count; i++, place++)
            {
                if (place == playerPlace) place++;
                // Each ball gets its own seeded Random so the tests repeat exactly.
                xBalls[i] = new OtherBall(new Random(i), i);
                xBalls[i].raceFinishPosition = place;
                xBalls[i].updateLevel = new float[] { upgrade, upgrade, upgrade, upgrade };
            }
            return xBalls;
        }

        [Theory]
        [InlineData(1, 0f, 25f)]          // first bonus 25
        [InlineData(2, 0f, 35f)]          // then 10
        [InlineData(4, 0f, 40f)]          // then 5, then 0
        [InlineData(1, 15f, 117.1875f)]   // priceless opponent capped at 10000: 525 soft-capped
        public void EssenceForBeatingOpponents(int beaten, float upgrade, float expected)
        {
            var ball = new PlayerBall();
            OtherBall[] xBalls = Opponents(ball, 1, beaten, upgrade);
            Assert.Equal(expected, ball.updates.CalcWinPositionAddEssence(ball, xBalls), 3);
            // The player finishes first in every case, so nothing is subtracted.
            Assert.Equal(0f, ball.updates.CalcWinPositionSubEssence(new PlayerData(), ball, xBalls), 3);
        }

        [Theory]
        [InlineData(1, 125f)]   // winner: completion plus 25 for the beaten ball
        [InlineData(2, 95f)]    // second: completion minus 5% of the player's upgrade price (100)
        public void WinEssenceAddsBeatenAndSubtractsLostPlaces(int playerPlace, float expected)
        {
            var ball = new PlayerBall();
            OtherBall[] xBalls = Opponents(ball, playerPlace, 1, 0f);
            var player = new PlayerData();
            player.updateLevel = new float[] { 2, 0, 0, 0 };
            // An event with a single track entry, whose completion award of 100 is the base in
            // both cases.
            var ev = new RaceEvent("e", 0, new string[0], new string[0]);
            ev.trackRaceData = new[] { new TrackRaceData { essenceAwardedCompleted = 100f } };

            Assert.Equal(expected, ball.updates.CalcWinEssence(ev, player, ball, xBalls), 3);
        }

        /// <summary>Presses the joystick's OK button on the purchase menu's entry, as a player does.</summary>
        static void BuyInShop(PlayerData player, PlayerBall ball, int entry)
        {
            // Sets up the menu and its purchase entries, then runs UpdateMenu for two frames with
            // the same entry selected. Button 3 is up on the first frame and down on the second.
            JoystickHandler joystick = Rig.Get<JoystickHandler>(Rig.Engine, "joystick");
            MouseKeyboardHandler mouse = Rig.Get<MouseKeyboardHandler>(Rig.Engine, "mouse");
            GameMenu.InitMenu(Rig.Device, mouse, joystick, Rig.Engine);
            GameMenu.SetupPurchases(player, ball);
            GameMenu.bringDownMenuCounter = 0f;
            Track track = null; RaceArea area = null; RaceEvent ev = null; Track[] courseLevels = null;
            Score score = new Score();
            for (int press = 0; press <= 1; press++)
            {
                GameMenu.currentEntry = entry;
                joystick.buttons[3] = press == 1;
                GameMenu.UpdateMenu(null, mouse, joystick, new Camera(), Rig.Counter, Rig.Engine, null, new Track[0],
                    ref track, null, ball, Rig.Device, ref player, null, ref score, new RaceArea[0], ref area, ref ev,
                    new Random(1), ref courseLevels, null, null, null, null, null);
            }
            // Released so that later users of the shared engine joystick do not see the button
            // held down.
            joystick.buttons[3] = false;
        }

        static PlayerData ShopPlayer(float essence, float fire)
        {
            var player = new PlayerData { essence = essence };
            player.isSpecialAbilityUnlocked = new bool[4];   // as a new profile's first save leaves it
            player.updateLevel[0] = fire;
            return player;
        }

        [Fact]
        public void ShopSpendsEssenceOnAnUpgrade()
        {
            GameSetup.isFullVersion = false;
            var player = ShopPlayer(120f, 0f);
            var ball = new PlayerBall();
            // Applies the player's current upgrades to the ball first, so energyBefore reflects
            // level 0 and the purchase's effect can be measured.
            ball.updates.UpdateForElement(ball, new float[4], player);
            float energyBefore = ball.rollinProp.energyMax;
            BuyInShop(player, ball, 0);

            // 120 - 70 = 50 spent, and the fire upgrade goes from 0 to 1.
            Assert.Equal(70f, player.essence, 3);
            Assert.Equal(1f, player.updateLevel[0]);
            // After the purchase the purchase menu is still the one showing.
            Assert.Equal(GameMenu.MenuType.Purchase, GameMenu.currentMenu);
            Assert.True(ball.rollinProp.energyMax > energyBefore, "the bought fire upgrade is not on the ball");
        }

        [Theory]
        [InlineData(40f, 0f, false, 15, 0f)]      // price 50 above the essence: blocked
        [InlineData(1e9f, 4f, false, 15, 4f)]     // demo stops at level 4 (full-version ad)
        [InlineData(1e9f, 4f, true, 15, 5f)]      // full version goes on
        [InlineData(1e9f, 5f, true, 5, 5f)]       // maxUpdateLevelPlayer reached
        public void ShopBlocksUnaffordableDemoCappedAndMaxedUpgrades(float essence, float level, bool full, int max, float levelAfter)
        {
            GameSetup.isFullVersion = full;
            GameSetup.maxUpdateLevelPlayer = max;
            var player = ShopPlayer(essence, level);
            BuyInShop(player, new PlayerBall(), 0);

            Assert.Equal(levelAfter, player.updateLevel[0]);
            // When the level does not change, the essence must not change either.
            if (levelAfter == level) Assert.Equal(essence, player.essence);
            // A demo at level 4 brings up the full-version ad menu.
            if (!full && level >= 4) Assert.Equal(GameMenu.MenuType.FullVersionAd, GameMenu.bringUpMenu);
        }
    }
}
