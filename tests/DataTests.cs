/*
 * Checks the game's data: random coasters are built and their meshes, rolls and railings tested,
 * the camera's frustum culling is probed, and coaster, player, setup and level files are saved,
 * reloaded and compared, also after being cut short or given another leading value. The
 * constructor gives every test its own temp folder and snapshots the static settings in `statics`;
 * Dispose writes them back and deletes the folder, so tests sharing the GameStatics collection
 * don't leak settings into one another. Patch and Truncate damage a saved file in place before it
 * is reloaded.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using Microsoft.DirectX;
using Microsoft.DirectX.DirectInput;
using Xunit;
using static RollinCoaster.Coaster;

namespace RollinCoaster.Tests
{
    /// <summary>
    /// The game's data: coaster geometry and files, player and setup files, the shipped level data.
    /// The data folders (coasters/ ...) are copied beside Game.exe in the test output.
    /// </summary>
    [Collection("GameStatics")]
    public class DataTests : IDisposable
    {
        // the build output holding Game.exe and the data (not xunit's shadow copy)
        static readonly string ExeDir = Path.GetDirectoryName(new Uri(typeof(Coaster).Assembly.CodeBase).LocalPath);
        /// <summary>
        /// Shipped level file beside the executable; the level tests only read it and write any
        /// copy into tmp.
        /// </summary>
        static readonly string LevelFile = Path.Combine(ExeDir, "coasters", "leveldata_visland.lvl");
        /// <summary>
        /// xunit makes a new instance per test, so the GUID gives each test its own folder; format
        /// "N" is 32 hex digits with no hyphens.
        /// </summary>
        readonly string tmp = Path.Combine(Path.GetTempPath(), "datatests-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Values of `statics` captured by the constructor, in the same order, so RestoreStatics
        /// can pair them by index.
        /// </summary>
        readonly object[] savedStatics;
        // the settings these tests (and LoadSetup) change, put back after each test
        static readonly FieldInfo[] statics = ("executablePath aspect isNoLoadWindowed isNoLoadScreenSize isWindowed isWantFullscreen " +
            "isVideoSync isUseHardwareProcessing isUseMini FFGain isUseForceFeedback fullScreenX fullScreenY fullScreenRefreshRate " +
            "fullScreenXWanted fullScreenYWanted fullScreenRefreshRateWanted isUseDefaultAdapter adapterNumToUse isMusic isUseJoystick " +
            "isWantJoystick isUseKeyboard isUseMouse fogMaxRange isShowHelpTexts isShowHelpTextsOnlyOnce isShowLevelInfoInHelp " +
            "mouseSensitivityLevel keyboardSensitivityLevel joystickSensitivityLevel computerPerformance isAutoDetectPerformance isUseRealisticPhysics")
            .Split(' ').Select(n => typeof(GameSetup).GetField(n))
            .Concat(new[] { typeof(KeyboardHandler).GetField("keys"), typeof(LoadingScreen).GetField("baseLogoCounter") })
            .ToArray();

        /// <summary>
        /// executablePath is set before the snapshot, so a test that points it elsewhere gets
        /// ExeDir back from RestoreStatics.
        /// </summary>
        public DataTests()
        {
            // Must exist before any test saves a file into it.
            Directory.CreateDirectory(tmp);
            GameSetup.executablePath = ExeDir;
            savedStatics = statics.Select(f => f.GetValue(null)).ToArray();
        }

        /// <summary>
        /// Settings are restored before the folder is deleted, so a failed delete can't leave them
        /// changed.
        /// </summary>
        public void Dispose()
        {
            RestoreStatics();
            // Recursive delete; an IOException, such as from a file still held open, is swallowed
            // so cleanup can't fail a test that passed.
            try { Directory.Delete(tmp, true); } catch (IOException) { }
        }

        /// <summary>
        /// Called from Dispose and from SaveNonDefaultSetup, where it clears the values just saved
        /// so a later LoadSetup has to bring them back from the file.
        /// </summary>
        void RestoreStatics()
        {
            // Static fields, so the target object is null.
            for (int i = 0; i < statics.Length; i++) statics[i].SetValue(null, savedStatics[i]);
        }

        static void Near(Vector3 expected, Vector3 actual)
        {
            // Tolerance grows with the expected vector's length: for a length of 1000 the allowed
            // error is 1e-5 × 1001 ≈ 0.01, for a zero vector it is 1e-5.
            Assert.True((expected - actual).Length() <= 1e-5f * (1 + expected.Length()), $"expected {expected.X},{expected.Y},{expected.Z} got {actual.X},{actual.Y},{actual.Z}");
        }

        // As CoasterEditor.CheckForGenerateRandomOutlay does, without the Direct3D parts.
        static Coaster RandomCoaster(int seed)
        {
            // A fixed seed makes each coaster reproducible, so a failure names a seed that can be
            // rerun.
            var c = new Coaster();
            c.GenerateRandomCoasterOutlay(new Random(seed));
            // Segment meshes are built before the railings are added; the geometry test compares
            // railing row counts against the segments' nZ.
            c.CalcSegments(true);
            c.CalcRandomRailings();
            return c;
        }

        static void Patch(string file, string from, string to)
        {
            // Both strings are encoded as ASCII, so the markers must be plain ASCII text.
            byte[] data = File.ReadAllBytes(file), a = Encoding.ASCII.GetBytes(from), b = Encoding.ASCII.GetBytes(to);
            int n = 0;
            // Every occurrence is replaced, not just the first; b.Length bytes are copied at each
            // match, so a replacement of the same length, as demoValKey to demoValKeY, keeps the
            // file size and all other bytes.
            for (int i = 0; i + a.Length <= data.Length; i++)
                if (data.Skip(i).Take(a.Length).SequenceEqual(a)) { Array.Copy(b, 0, data, i, b.Length); n++; }
            // Without this check a renamed marker would leave the file unchanged and the test
            // could pass for the wrong reason.
            Assert.True(n > 0, "marker " + from + " not found");
            File.WriteAllBytes(file, data);
        }

        static void Truncate(string file)
        {
            byte[] data = File.ReadAllBytes(file);
            // Integer division keeps the first half: a 101-byte file becomes 50 bytes.
            File.WriteAllBytes(file, data.Take(data.Length / 2).ToArray());
        }

        // ---------------- math through the game's geometry ----------------

        [Fact]
        public void RandomCoaster_IsAConnectedTrackInsideTheWorldWhoseSurfaceFacesUp()
        {
            // Several seeds, so one lucky outlay can't hide a fault in generation.
            foreach (int seed in new[] { 1, 7, 42, 1234 })
            {
                Coaster c = RandomCoaster(seed);
                // Every generated coaster has exactly RandomCoasterData.nSegments segments.
                Assert.Equal(RandomCoasterData.nSegments, c.nSegments);
                Assert.True(c.segments[c.nSegments - 1].isLastSegment);
                // Stops one short of the end, as each segment is compared with the next one.
                for (int k = 0; k < c.nSegments - 1; k++)
                {
                    CoasterSegment s = c.segments[k], next = c.segments[k + 1];
                    // X and Z must lie strictly inside the world bounds; Y is not checked.
                    Assert.True(s.pos.X > 0 && s.pos.X < GameSetup.worldXSize && s.pos.Z > 0 && s.pos.Z < GameSetup.worldZSize, $"seed {seed} seg {k} leaves the world");
                    // the mesh of segment k ends on the cross-section of segment k + 1
                    for (int i = 0; i < s.nX; i++)
                        Near(next.segmentPos[i], s.vertPos[i, s.nZ - 1]);
                    // the ridden surface (its centre column) faces up, also where banked in a turn
                    Assert.True(s.up[s.nSurf / 2, 0].Y > 0.9f, $"seed {seed} seg {k} up.Y = {s.up[s.nSurf / 2, 0].Y}");
                    // a cross-section stands square to the step that led to it, whatever its roll
                    if (k > 0)
                    {
                        // `across` runs between the outermost surface points of the cross-section,
                        // `step` from the previous segment's position; the dot of the unit vectors
                        // must stay under 1e-3, within about 0.06° of a right angle.
                        Vector3 across = s.segmentPos[0] - s.segmentPos[s.nSurf - 1], step = s.pos - c.segments[k - 1].pos;
                        across.Normalize(); step.Normalize();
                        Assert.True(Math.Abs(Vector3.Dot(across, step)) < 1e-3f, $"seed {seed} seg {k} roll {s.rollAngle}");
                    }
                    // railingsT has one row per gap between segments, and both sides must have a
                    // railing after CalcRandomRailings.
                    Assert.NotNull(c.railingsT[k, 0]);
                    Assert.NotNull(c.railingsT[k, 1]);
                    // The second side's railing has as many rows as the segment's mesh.
                    Assert.Equal(s.nZ, c.railingsT[k, 1].nZ);
                }
            }
        }

        /// <summary>
        /// A 0.4-wide box at (side, up, ahead) from the camera; assuming a 50.4° vertical view, the
        /// half-height 100 ahead is 100·tan 25.2° ≈ 47 and the 4:3 half-width ≈ 63, which is what
        /// separates 40 from 55 up and 55 from 70 to the side.
        /// </summary>
        [Theory]
        [InlineData(0, 0, 100, true)]      // ahead
        [InlineData(55, 40, 100, true)]    // near the corners of the 50.4 deg x 4:3 view
        [InlineData(-55, -40, 100, true)]
        [InlineData(0, 0, -100, false)]    // behind
        [InlineData(-70, 0, 100, false)]   // left
        [InlineData(70, 0, 100, false)]    // right
        [InlineData(0, 55, 100, false)]    // above
        [InlineData(0, -55, 100, false)]   // below
        [InlineData(0, 0, 0.5f, false)]    // before the near plane
        [InlineData(0, 0, 30000, false)]   // past the far plane
        public void Camera_CullsBoxesOutsideItsFrustum(float side, float up, float ahead, bool visible)
        {
            // camera at (100, 50, 100) looking along +X: its right is -Z
            GameSetup.aspect = 4f / 3;
            // Aspect is set before the camera is built and used.
            var cam = new Camera();
            cam.pos = new Vector3(100, 50, 100);
            // The view is built only after the position and direction are set, and before
            // isVisible reads it.
            cam.LookAtNormalUp(new Vector3(200, 50, 100));
            cam.BuildView();
            // `side` is subtracted from Z because the camera's right is -Z.
            var centre = new Vector3(100 + ahead, 50 + up, 100 - side);
            // The box is given as its maximum corner, then its minimum corner, 0.2 either side of
            // the centre.
            var box = new AxisAlignedBoundingBox(centre + new Vector3(0.2f, 0.2f, 0.2f), centre - new Vector3(0.2f, 0.2f, 0.2f));
            Assert.Equal(visible, cam.isVisible(box));
        }

        // ---------------- coaster files ----------------

        [Fact]
        public void RandomCoaster_SurvivesSaveAndLoad()
        {
            Coaster c = RandomCoaster(3);
            // Clearing one railing checks that the null flag survives the file.
            c.railingsT[2, 1] = null; // a side without railing is stored as a null flag
            string file = Path.Combine(tmp, "r.coaster");
            c.SaveToFile(file);

            var l = new Coaster();
            Assert.True(l.LoadFromFile(file));
            // The loaded coaster keeps only the file name, without its folder.
            Assert.Equal("r.coaster", l.filename);
            Assert.Equal(c.nSegments, l.nSegments);
            for (int k = 0; k < c.nSegments; k++)
            {
                CoasterSegment a = c.segments[k], b = l.segments[k];
                Near(a.pos, b.pos);
                // Angles and cross-section points must come back exactly; positions only within
                // Near's tolerance.
                Assert.Equal(a.yawAngle, b.yawAngle);
                Assert.Equal(a.rollAngle, b.rollAngle);
                Assert.Equal(a.isLastSegment, b.isLastSegment);
                Assert.Equal(a.segmentPos, b.segmentPos);
                // The last segment has no mesh or railing row of its own, so only the earlier
                // segments are compared for these.
                if (k < c.nSegments - 1)
                {
                    Assert.Equal(a.textureFilenames, b.textureFilenames);
                    Assert.Equal(a.nZ, b.nZ);
                    // One vertex from the middle of the last row checks that the mesh was rebuilt
                    // after loading.
                    Near(a.vertPos[a.nX / 2, a.nZ - 1], b.vertPos[b.nX / 2, b.nZ - 1]);
                    for (int j = 0; j < 2; j++)
                        Assert.Equal(c.railingsT[k, j] == null, l.railingsT[k, j] == null);
                }
            }
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void LoadFromFile_MissingCoaster_FallsBackToTheStandardOneIfPresent(bool standardPresent)
        {
            // With executablePath pointing at the empty temp folder the standard coaster can't be
            // found either.
            if (!standardPresent) GameSetup.executablePath = tmp;
            var c = new Coaster();
            // A missing file loads true only when the standard coaster is there to fall back on.
            Assert.Equal(standardPresent, c.LoadFromFile(Path.Combine(tmp, "nosuch.coaster")));
            if (standardPresent)
            {
                var std = new Coaster();
                // The standard coaster, loaded directly for comparison.
                Assert.True(std.LoadFromFile(Path.Combine(ExeDir, "coasters", "c090909.coaster")));
                // The fallback keeps the requested file name, so a later save goes to the missing
                // file rather than over the standard one.
                Assert.Equal("nosuch.coaster", c.filename);
                Assert.Equal(std.nSegments, c.nSegments);
                Near(std.segments[1].pos, c.segments[1].pos);
            }
        }

        [Theory]
        [InlineData("truncated")]
        [InlineData("twoSegments")]
        public void LoadFromFile_DamagedCoaster_ReturnsFalse(string damage)
        {
            string file = Path.Combine(tmp, "d.coaster");
            // A valid coaster is saved first so that only the chosen damage makes it unreadable.
            RandomCoaster(5).SaveToFile(file);
            // The twoSegments case writes the Int32 2 over bytes 12 to 15; either damage must make
            // LoadFromFile return false rather than throw.
            if (damage == "truncated") Truncate(file);
            else
                using (var fs = new FileStream(file, FileMode.Open)) { fs.Position = 12; fs.Write(BitConverter.GetBytes(2), 0, 4); }
            Assert.False(new Coaster().LoadFromFile(file));
        }

        // ---------------- player file ----------------

        [Fact]
        public void PlayerData_SaveAndLoad_KeepsProgress()
        {
            // Every field set here is checked after the reload, so a field missing from save or
            // load shows up.
            var p = new PlayerData();
            p.name = "Tester";
            p.totalStars = 17;
            p.essence = 123.5f;
            p.updateLevel = new float[] { 1, 2, 3, 4 };
            p.currentArea = GameSetup.areaNames[1];
            // Stars for track 1001: 3 for placing, 1 for the pickup bonus, 2 for the time bonus,
            // read back at the checks below.
            p.SetStarsAwarded(1001, 3, 1, 2);
            var race = new TrackRaceData { indexNum = 1001 };
            float old; string o, n;
            // With no earlier record on track 1001 the first time counts as a record.
            Assert.True(p.CheckLevelTotalTimeForRecord(race, 95.25f, out old, out o, out n));
            var ev = new RaceEvent("Event A", 0, new string[0], new string[0]);
            p.SetRaceEventCompleted(ev);
            p.SetEventAsUnlocked("Event B");
            p.SetCourseAsUnlocked(GameSetup.areaNames[1]);
            p.isBallTypeUnlocked[2] = true;
            p.isHasShowCutScene[5] = true;
            p.numTimesPlayedTotal = 9;
            string file = Path.Combine(tmp, "Tester.plr");
            // SaveToFile reports success through its return value.
            Assert.True(p.SaveToFile(file));

            // Loads through the path constructor; a failure is shown by isError, not an exception.
            var q = new PlayerData(file);
            Assert.False(q.isError);
            Assert.Equal("Tester", q.name);
            Assert.Equal(17, q.totalStars);
            Assert.Equal(123.5f, q.essence);
            Assert.Equal(new float[] { 1, 2, 3, 4 }, q.updateLevel);
            Assert.Equal(GameSetup.areaNames[1], q.currentArea);
            Assert.Equal(3, q.CheckForStarsAwardedPlacing(1001));
            Assert.Equal(1, q.CheckForStarsAwardedPickupBonus(1001));
            Assert.Equal(2, q.CheckForStarsAwardedTimeBonus(1001));
            // The record is compared as its formatted string, looked up through a Track with the
            // same indexNum.
            Assert.Equal(CommonTasks.MinuteSecHundrethString(95.25f), q.RecordTimeString(new Track { indexNum = 1001 }));
            Assert.True(q.IsRaceEventCompleted(ev));
            Assert.Equal(new[] { "Event B" }, q.unlockedEvents);
            Assert.Equal(new[] { GameSetup.areaNames[1] }, q.unlockedCourses);
            Assert.True(q.isBallTypeUnlocked[2]);
            Assert.True(q.isHasShowCutScene[5]);
            Assert.Equal(9, q.numTimesPlayedTotal);
            // After loading, the player's own entry among the opponents carries the player's name;
            // the others keep theirs.
            Assert.Equal(p.opponents.Select(x => x.isPlayer ? "Tester" : x.name), q.opponents.Select(x => x.name));
            Assert.Equal("Tester", q.opponents[Opponent.PlayerIndex(q.opponents)].name);
        }

        [Theory]
        [InlineData("missing")]
        [InlineData("otherVersion")]
        [InlineData("truncated")]
        public void PlayerData_DamagedFile_IsReportedAsError(string damage)
        {
            string file = Path.Combine(tmp, "P.plr");
            // The missing case writes nothing, so the constructor meets no file at all.
            if (damage != "missing")
            {
                Assert.True(new PlayerData().SaveToFile(file));
                // The otherVersion case writes the Int32 1005 over the first four bytes; all three
                // cases must end in isError.
                if (damage == "truncated") Truncate(file);
                else
                    using (var fs = new FileStream(file, FileMode.Open)) fs.Write(BitConverter.GetBytes(1005), 0, 4);
            }
            Assert.True(new PlayerData(file).isError);
        }

        // ---------------- setup file ----------------

        string SaveNonDefaultSetup()
        {
            // Defaults are set first so that only the entries changed below differ from them.
            var joy = new JoystickHandler();
            var mouse = new MouseKeyboardHandler();
            joy.DefaultJoystickSetup();
            mouse.DefaultMouseSetup();
            KeyboardHandler.DefaultKeySetup();
            joy.buttonActionMap[0] = JoystickHandler.Action.Spec4;
            // Mouse button 1 takes button 0's action.
            mouse.buttonActionMap[1] = mouse.buttonActionMap[0];
            KeyboardHandler.keys[(int)KeyboardHandler.Keys.Acc] = Key.W;
            // the options ask for windowed 1024x768@75 while fullscreen 1280x720@60 still runs
            GameSetup.isWindowed = false;
            // The running mode differs from the wanted one, so loading can be checked for which of
            // the two it applies.
            GameSetup.isWantFullscreen = false;
            GameSetup.fullScreenXWanted = 1024; GameSetup.fullScreenYWanted = 768; GameSetup.fullScreenRefreshRateWanted = 75;
            GameSetup.fullScreenX = 1280; GameSetup.fullScreenY = 720; GameSetup.fullScreenRefreshRate = 60;
            GameSetup.isVideoSync = true; GameSetup.isUseMini = false; GameSetup.FFGain = 4321; GameSetup.isUseForceFeedback = false;
            GameSetup.isUseDefaultAdapter = false; GameSetup.adapterNumToUse = 1; GameSetup.isMusic = false;
            GameSetup.isUseJoystick = false; GameSetup.isWantJoystick = false; GameSetup.isUseMouse = false;
            GameSetup.fogMaxRange = 9000; GameSetup.isShowHelpTexts = false;
            GameSetup.mouseSensitivityLevel = GameSetup.Grade.Max; GameSetup.keyboardSensitivityLevel = GameSetup.Grade.Min;
            GameSetup.computerPerformance = GameSetup.Grade.Low; GameSetup.isAutoDetectPerformance = true;
            GameSetup.isUseRealisticPhysics = true; LoadingScreen.baseLogoCounter = 3;
            string file = Path.Combine(tmp, "setup.bin");
            // Saving twice lets the second save keep the first file as .old.
            GameSetup.SaveSetup(file, joy, mouse);
            GameSetup.SaveSetup(file, joy, mouse); // the previous file is kept as .old
            Assert.True(File.Exists(file + ".old"));
            // Puts the settings back to their values before the test, so the loads that follow
            // must take every changed value from the file.
            RestoreStatics();
            return file;
        }

        [Fact]
        public void Setup_SaveAndLoad_RestoresTheSettings()
        {
            // The saved file is loaded into fresh handlers.
            string file = SaveNonDefaultSetup();
            var joy = new JoystickHandler();
            var mouse = new MouseKeyboardHandler();
            GameSetup.LoadSetup(file, joy, mouse);

            // the wanted screen mode, size and rate are the ones used at the next start
            Assert.Equal(new object[] { true, false, 1024, 768, 75 },
                new object[] { GameSetup.isWindowed, GameSetup.isWantFullscreen, GameSetup.fullScreenX, GameSetup.fullScreenY, GameSetup.fullScreenRefreshRate });
            // Order: video sync, mini, force-feedback gain, force feedback, default adapter,
            // adapter number, music.
            Assert.Equal(new object[] { true, false, 4321, false, false, 1, false },
                new object[] { GameSetup.isVideoSync, GameSetup.isUseMini, GameSetup.FFGain, GameSetup.isUseForceFeedback, GameSetup.isUseDefaultAdapter, GameSetup.adapterNumToUse, GameSetup.isMusic });
            // Order: joystick, wanted joystick, mouse, fog range, help texts, mouse, keyboard and
            // performance grades, auto-detect.
            Assert.Equal(new object[] { false, false, false, 9000f, false, GameSetup.Grade.Max, GameSetup.Grade.Min, GameSetup.Grade.Low, true },
                new object[] { GameSetup.isUseJoystick, GameSetup.isWantJoystick, GameSetup.isUseMouse, GameSetup.fogMaxRange, GameSetup.isShowHelpTexts,
                    GameSetup.mouseSensitivityLevel, GameSetup.keyboardSensitivityLevel, GameSetup.computerPerformance, GameSetup.isAutoDetectPerformance });
            // Joystick, mouse and keyboard mappings come back through the handlers passed to
            // LoadSetup and the static key table.
            Assert.Equal(JoystickHandler.Action.Spec4, joy.buttonActionMap[0]);
            Assert.Equal(mouse.buttonActionMap[0], mouse.buttonActionMap[1]);
            Assert.Equal(Key.W, KeyboardHandler.keys[(int)KeyboardHandler.Keys.Acc]);
            Assert.True(GameSetup.isUseRealisticPhysics);
            Assert.Equal(3, LoadingScreen.baseLogoCounter);
        }

        [Fact]
        public void Setup_CommandLineModeAndSize_OverrideTheFileAndLaterSettingsStillLoad()
        {
            string file = SaveNonDefaultSetup();
            // These flags stand for a mode and size given on the command line, which LoadSetup
            // must not overwrite.
            GameSetup.isNoLoadWindowed = true;
            GameSetup.isNoLoadScreenSize = true;
            GameSetup.isWindowed = false;
            GameSetup.LoadSetup(file, new JoystickHandler(), new MouseKeyboardHandler());

            // Expected: fullscreen stays, the size is 1280x720 rather than the wanted 1024x768,
            // and the rate is the wanted 75.
            Assert.False(GameSetup.isWindowed);
            Assert.True(GameSetup.isWantFullscreen);
            Assert.Equal(1280, GameSetup.fullScreenX);
            Assert.Equal(720, GameSetup.fullScreenY);
            Assert.Equal(75, GameSetup.fullScreenRefreshRate);
            // Settings stored after the mode and size still load, so reading carries on past the
            // skipped values.
            Assert.Equal(4321, GameSetup.FFGain);
            Assert.Equal(Key.W, KeyboardHandler.keys[(int)KeyboardHandler.Keys.Acc]);
            Assert.True(GameSetup.isUseRealisticPhysics);
            Assert.Equal(3, LoadingScreen.baseLogoCounter);
        }

        [Fact]
        public void Setup_FromAnotherVersion_LeavesTheDefaults()
        {
            string file = SaveNonDefaultSetup();
            // Overwrites the first four bytes with 1006, so the file reads as another version.
            using (var fs = new FileStream(file, FileMode.Open)) fs.Write(BitConverter.GetBytes(1006), 0, 4);
            // A one-key table, so the length check below shows that LoadSetup put the default
            // table in place.
            KeyboardHandler.keys = new Key[] { Key.Q };
            var joy = new JoystickHandler();
            GameSetup.LoadSetup(file, joy, new MouseKeyboardHandler());

            // Defaults expected: music on, gain 10000, realistic physics off, joystick button 0 on
            // Time, 12 keys with Acc on the up arrow.
            Assert.True(GameSetup.isMusic);
            Assert.Equal(10000, GameSetup.FFGain);
            Assert.False(GameSetup.isUseRealisticPhysics);
            Assert.Equal(JoystickHandler.Action.Time, joy.buttonActionMap[0]);
            Assert.Equal(12, KeyboardHandler.keys.Length);
            Assert.Equal(Key.UpArrow, KeyboardHandler.keys[(int)KeyboardHandler.Keys.Acc]);
        }

        // ---------------- shipped level data ----------------

        [Fact]
        public void ShippedLevels_HaveTheMenuTrackADemoStartAndStarLocks()
        {
            RaceArea[] areas;
            // Loads the shipped file read-only.
            Track[] levels = Track.LoadLevelsFromFile(out areas, LevelFile);
            Assert.NotNull(levels);
            Assert.NotEmpty(areas);
            // Track 52502 must be present and found by its index number.
            Assert.Equal(52502, Track.LevelFromIndexNum(levels, 52502).indexNum);

            var newPlayer = new PlayerData();
            RaceArea first = areas[0];
            // The first area and its first event need no stars and have the demo flag, so a new
            // player can start at once.
            Assert.True(first.isDemoAvailable);
            Assert.Equal(0, first.starsNeeded);
            Assert.True(first.events[0].isDemoAvailable);
            Assert.Equal(0, first.events[0].starsNeeded);
            Assert.True(first.events[0].IsAvailable(newPlayer));
            // At least one event stays locked for a new player.
            Assert.Contains(areas.SelectMany(a => a.events), e => !e.IsAvailable(newPlayer));

            foreach (RaceEvent e in areas.SelectMany(a => a.events))
            {
                // each race's settings belong to the track raced at that position
                Assert.Equal(e.tracks.Length, e.trackRaceData.Length);
                // Race settings are in the same order as the tracks, matched by indexNum.
                Assert.Equal(e.trackRaceData.Select(d => d.indexNum), e.tracks.Select(t => t.indexNum));
                Assert.All(e.trackRaceData, d => Assert.True(d.laps >= 1));
            }
        }

        [Fact]
        public void ShippedLevels_EveryNamedCoasterLoadsWithAtLeastTenSegments()
        {
            RaceArea[] areas;
            Track[] levels = Track.LoadLevelsFromFile(out areas, LevelFile);
            // Each non-empty coaster file name is checked once.
            foreach (string name in levels.Select(t => t.coasterFilename).Where(f => f != "").Distinct())
            {
                string file = Path.Combine(ExeDir, GameSetup.coasterPath, name);
                // Checked before loading because LoadFromFile falls back to the standard coaster
                // for a missing file and would still return true.
                Assert.True(File.Exists(file), name + " is missing");   // no silent fallback
                var c = new Coaster();
                Assert.True(c.LoadFromFile(file), name);
                // Each shipped coaster has at least ten segments.
                Assert.True(c.nSegments >= 10, name + ": " + c.nSegments);
            }
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void LevelFile_SaveAndLoad_KeepsAreasAndDemoFlagsOnlyWithTheirMarker(bool keepMarker)
        {
            // `back` receives the areas read from the copy.
            RaceArea[] areas, back;
            Track[] levels = Track.LoadLevelsFromFile(out areas, LevelFile);
            string file = Path.Combine(tmp, "l.lvl");
            Track.SaveLevelsToFile(levels, areas, file);
            // Renaming the marker keeps the file the same size, but the loader no longer finds it.
            if (!keepMarker) Patch(file, "demoValKey", "demoValKeY");
            Track[] levels2 = Track.LoadLevelsFromFile(out back, file);

            // Tracks compare by index, name and coaster file, in order.
            Assert.Equal(levels.Select(t => t.indexNum + t.name + t.coasterFilename), levels2.Select(t => t.indexNum + t.name + t.coasterFilename));
            Assert.Equal(areas.Length, back.Length);
            for (int i = 0; i < areas.Length; i++)
            {
                Assert.Equal(areas[i].name, back[i].name);
                Assert.Equal(areas[i].starsNeeded, back[i].starsNeeded);
                // Demo flags survive only with the marker; without it every area and event loads
                // as not demo.
                Assert.Equal(areas[i].isDemoAvailable && keepMarker, back[i].isDemoAvailable);
                Assert.Equal(areas[i].events.Length, back[i].events.Length);
                for (int j = 0; j < areas[i].events.Length; j++)
                {
                    RaceEvent a = areas[i].events[j], b = back[i].events[j];
                    Assert.Equal(a.name, b.name);
                    Assert.Equal(a.starsNeeded, b.starsNeeded);
                    Assert.Equal(a.isDemoAvailable && keepMarker, b.isDemoAvailable);
                    Assert.Equal(a.tracks.Select(t => t.indexNum), b.tracks.Select(t => t.indexNum));
                    // Laps, opponent count and timer start compared as one string per race.
                    Assert.Equal(a.trackRaceData.Select(d => d.laps + "/" + d.numOpponents + "/" + d.timerStart),
                                 b.trackRaceData.Select(d => d.laps + "/" + d.numOpponents + "/" + d.timerStart));
                }
            }
            // With the marker some area is a demo; without it some area is not.
            Assert.Contains(back, a => a.isDemoAvailable == keepMarker);
        }
    }
}
