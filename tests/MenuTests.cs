/*
 * These tests drive the real game menus from start to finish. GameRun runs the game's Main on its
 * own STA thread with a fresh temporary data folder. It waits for the new GameEngine window and
 * its counter, then sends key presses through the window's protected key handlers and lets frames
 * pass after each one. Tests check progress by reading GameMenu's static state, and they must call
 * WaitMenu before acting, because a menu only takes input once it is fully brought up. Dispose
 * closes the window, waits for the thread, puts GameSetup's statics and the default keys back, and
 * deletes the folder.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.DirectX.DirectInput;
using Xunit;
using M = RollinCoaster.GameMenu.MenuType;

namespace RollinCoaster.Tests
{
    /// <summary>
    /// Runs the game's own Main on an STA thread, with its data folder in a temporary directory,
    /// and feeds key events to the game window between frames. GameSetup's statics are put back
    /// when the run ends.
    /// </summary>
    internal sealed class GameRun : IDisposable
    {
        /// <summary>
        /// Main is static and non-public, so it can only be called through reflection; it is
        /// invoked with the args array as its single parameter.
        /// </summary>
        static readonly MethodInfo MainMethod = typeof(GameEngine).GetMethod("Main", BindingFlags.Static | BindingFlags.NonPublic);
        /// <summary>
        /// OnKeyDown and OnKeyUp are protected on Control. Invoking them on the form runs the
        /// game's own key handling without needing a focused window.
        /// </summary>
        static readonly MethodInfo OnKeyDownM = typeof(Control).GetMethod("OnKeyDown", BindingFlags.Instance | BindingFlags.NonPublic);
        static readonly MethodInfo OnKeyUpM = typeof(Control).GetMethod("OnKeyUp", BindingFlags.Instance | BindingFlags.NonPublic);
        /// <summary>
        /// Only the writable public static fields are collected, because Dispose writes every one
        /// of them back by index.
        /// </summary>
        static readonly FieldInfo[] SetupFields = typeof(GameSetup).GetFields(BindingFlags.Static | BindingFlags.Public)
            .Where(f => !f.IsInitOnly && !f.IsLiteral).ToArray();

        public readonly string DataDir;
        public Form Form;
        /// <summary>
        /// Set on the game thread when Main throws, and read from the test thread.
        /// </summary>
        public Exception Error;
        readonly Thread thread;
        readonly object[] savedSetup;
        /// <summary>
        /// Read by reflection from the game window in Start. Frames needs it to see the game clock
        /// move.
        /// </summary>
        Counter counter;

        /// <summary>
        /// Profiles and setup.bin go in this subfolder, not in DataDir itself.
        /// </summary>
        public string PlayerDir { get { return Path.Combine(DataDir, "data"); } }
        public Counter Counter { get { return counter; } }

        public GameRun(params string[] args)
        {
            // The snapshot is taken before any field below is changed, in SetupFields order, so
            // Dispose can pair values by index.
            savedSetup = SetupFields.Select(f => f.GetValue(null)).ToArray();
            // The "N" format gives 32 hex digits with no dashes, so each run gets a folder of its
            // own.
            DataDir = Path.Combine(Path.GetTempPath(), "rcmenu" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(PlayerDir);
            // Trailing separators are trimmed because paths are built by appending "/…" to this
            // value, as Veteran does.
            GameSetup.executablePath = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/', '\\');
            GameSetup.appDatapath = DataDir;
            GameSetup.setupFilename = PlayerDir + "/setup.bin";
            GameSetup.timesPlayedThisSession = 0;
            GameSetup.isFullVersion = false;
            // GameMenu statics are not among the restored GameSetup fields and outlive a run, so
            // each flag is cleared here.
            GameMenu.isExit = GameMenu.isExitGameUnderway = GameMenu.isInGameMenu = false;
            GameMenu.isEnterNamePressed = GameMenu.isEnterNameWasPressed = false;
            // Together with the zero bring-up counter, this keeps Start's WaitMenu(PlayerSelect)
            // from matching until the game itself opens that menu.
            GameMenu.currentMenu = M.End;            // left over from an earlier run otherwise
            GameMenu.bringUpMenuCounter = 0f;
            // The attract intro is not part of these jobs: start as if it had been left.
            Intro.isIntroMode = false;
            // The thread is only created here. Start launches it, so profiles and setup files can
            // be written first.
            thread = new Thread(() =>
            {
                // Reflection wraps anything Main throws in a TargetInvocationException; the inner
                // exception is kept so tests can assert on it.
                try { MainMethod.Invoke(null, new object[] { args }); }
                catch (TargetInvocationException e) { Error = e.InnerException; }
            });
            // Windows Forms needs a single-threaded apartment for its window and message loop.
            thread.SetApartmentState(ApartmentState.STA);
            // A background thread cannot keep the test process alive if the game hangs.
            thread.IsBackground = true;
        }

        /// <summary>Writes a profile as the game does.</summary>
        public PlayerData Profile(string name, int stars = 0)
        {
            var p = new PlayerData { name = name, totalStars = stars };
            // Asserting the save makes a failed write stop the test here, not later as a missing
            // profile.
            Assert.True(p.SaveToFile());
            return p;
        }

        /// <summary>Starts Main and waits until the player menu takes input.</summary>
        public GameRun Start()
        {
            // Forms already open are remembered so that a GameEngine window from another run is
            // never taken for this one.
            var before = Application.OpenForms.Cast<Form>().ToArray();
            thread.Start();
            // The wait also ends if Main threw or the thread stopped, so such a failure is
            // reported through Error instead of a timeout.
            Until(() => Error != null || !thread.IsAlive ||
                Application.OpenForms.Cast<Form>().Any(f => f is GameEngine && !before.Contains(f)), 30);
            Assert.Null(Error);
            Form = Application.OpenForms.Cast<Form>().First(f => f is GameEngine && !before.Contains(f));
            var field = typeof(GameEngine).GetField("counter", BindingFlags.Instance | BindingFlags.NonPublic);
            // The counter is assigned after the window appears, so it is polled until it is
            // non-null.
            Until(() => (counter = (Counter)field.GetValue(Form)) != null || !thread.IsAlive, 30);
            // Returning this lets a test write new GameRun(...).Start() inside a using.
            WaitMenu(M.PlayerSelect);
            return this;
        }

        public static void Until(Func<bool> cond, double seconds, string what = "condition")
        {
            // Polls the condition every 5 ms. An exception thrown by the condition passes straight
            // to the caller.
            var end = DateTime.UtcNow.AddSeconds(seconds);
            while (!cond())
            {
                // The message names the current menu, which shows where navigation stalled.
                if (DateTime.UtcNow > end) throw new TimeoutException(what + " not reached; menu is " + GameMenu.currentMenu);
                Thread.Sleep(5);
            }
        }

        /// <summary>Runs an action on the game thread between frames and waits for it.</summary>
        public void OnGameThread(Action a)
        {
            var done = new ManualResetEventSlim();
            Exception err = null;
            // BeginInvoke queues the action on the form's message loop, so it runs on the game
            // thread between frames. Any exception is caught there, so done is always set, and it
            // is rethrown on the test thread.
            Form.BeginInvoke((Action)(() => { try { a(); } catch (Exception e) { err = e; } done.Set(); }));
            if (!done.Wait(TimeSpan.FromSeconds(30))) throw new TimeoutException("game thread did not answer");
            if (err != null) throw err;
        }

        /// <summary>Lets at least n whole frames run (the game clock moves once per frame).</summary>
        public void Frames(int n)
        {
            // The loop waits for n+1 clock changes, because the first change may only finish a
            // frame already under way. For example, n = 2 waits for three changes, and the last
            // two are whole frames.
            for (int i = 0; i <= n && thread.IsAlive; i++)
            {
                float t0 = counter.timeSecsTrue;
                Until(() => counter.timeSecsTrue != t0 || !thread.IsAlive, 20);
            }
        }

        /// <summary>
        /// Two frames after each event let the game's per-frame code see the key before the next
        /// event arrives.
        /// </summary>
        public void Down(Keys k) { OnGameThread(() => OnKeyDownM.Invoke(Form, new object[] { new KeyEventArgs(k) })); Frames(2); }
        public void Up(Keys k) { OnGameThread(() => OnKeyUpM.Invoke(Form, new object[] { new KeyEventArgs(k) })); Frames(2); }
        public void Tap(Keys k) { Down(k); Up(k); }
        /// <summary>
        /// For letters, Keys values equal the upper-case character codes, so 'a' becomes 'A' (65),
        /// which is Keys.A.
        /// </summary>
        public void Type(string s) { foreach (char c in s) Tap((Keys)char.ToUpperInvariant(c)); }

        /// <summary>Waits until menu m is up and taking input.</summary>
        public void WaitMenu(M m)
        {
            // && binds tighter than ||. A stored Error therefore ends the wait at once; otherwise
            // the menu must be current, not going down, and fully up.
            Until(() => Error != null || GameMenu.currentMenu == m && GameMenu.bringDownMenuCounter <= 0f && GameMenu.bringUpMenuCounter >= 1f, 20, m.ToString());
            Assert.Null(Error);
            // Two more frames pass so the first key after the wait is not lost to the menu's first
            // frame.
            Frames(2);
        }

        /// <summary>Moves to entry n with the arrow keys.</summary>
        public void MoveTo(int n)
        {
            // The direction is picked again before every tap. The 200-tap cap stops an endless
            // loop when the entry cannot be reached, and the assertion below then fails.
            for (int i = 0; i < 200 && GameMenu.currentEntry != n; i++)
                Tap(GameMenu.currentEntry < n ? Keys.Down : Keys.Up);
            Assert.Equal(n, GameMenu.currentEntry);
        }

        public void Choose(int n) { MoveTo(n); Tap(Keys.Return); }

        /// <summary>
        /// entriesInd maps a menu entry to its index in buttons; the text shown is read from that
        /// button's text object.
        /// </summary>
        public string EntryText(int n) { return GameMenu.buttons[GameMenu.entriesInd[n]].textObject.textString; }

        public bool Join(double seconds) { return thread.Join(TimeSpan.FromSeconds(seconds)); }

        public void Dispose()
        {
            // Stays true when the thread never started or has already ended, for example after
            // "Exit game".
            bool ended = true;
            if (thread.IsAlive && Form != null)
            {
                // Closing is queued on the game thread. If BeginInvoke throws because the window
                // is already gone, the error is ignored.
                try { Form.BeginInvoke((Action)(() => Form.Close())); } catch (Exception) { }
                ended = thread.Join(TimeSpan.FromSeconds(30));
            }
            for (int i = 0; i < SetupFields.Length; i++) SetupFields[i].SetValue(null, savedSetup[i]);
            // Key bindings live in KeyboardHandler rather than GameSetup, so their defaults are
            // restored separately.
            KeyboardHandler.DefaultKeySetup();
            try { Directory.Delete(DataDir, true); } catch (Exception) { }
            // The timeout is thrown only after the statics are restored and the folder removal
            // tried, so a hung game still leaves clean state.
            if (!ended) throw new TimeoutException("the game did not end when its window closed");
        }
    }

    /// <summary>
    /// Tests in one xUnit collection run one after another, which these need because all game state
    /// is static.
    /// </summary>
    [Collection("GameStatics")]
    public class MenuTests
    {
        static string Plr(GameRun g, string name) { return Path.Combine(g.PlayerDir, name + ".plr"); }

        /// <summary>A profile that has all courses and events unlocked already, so no unlock scene plays.</summary>
        static void Veteran(GameRun g, string name, out RaceArea[] courses)
        {
            // Reads the shipped level file relative to executablePath, so this must run after the
            // GameRun constructor has set that path.
            Track.LoadLevelsFromFile(out courses, GameSetup.executablePath + "/coasters/leveldata_visland.lvl");
            var p = g.Profile(name, 1000);
            p.unlockedCourses = courses.Select(c => c.name).ToArray();
            p.unlockedEvents = courses.SelectMany(c => c.events).Select(e => e.name).ToArray();
            for (int i = 0; i < p.isHasShowCutScene.Length; i++) p.isHasShowCutScene[i] = true;
            p.numTimesPlayedTotal = 5;                   // past the scene after the first race
            // Profile saved once with the name and stars; the unlocks and flags set since then
            // need a second save.
            Assert.True(p.SaveToFile());
        }

        [Theory]
        [InlineData(new[] { "Windowed", "screensize", "150", "300", "DEBUG" }, true, 200, 300, true)]
        [InlineData(new[] { "windowed", "FullScreen" }, false, 0, 0, false)]
        public void StartupOptionsOverrideSetupFile(string[] args, bool windowed, int w, int h, bool debug)
        {
            using (var g = new GameRun(args))
            {
                // A stored setup asking for the opposite mode and another size.
                GameSetup.isWantFullscreen = windowed;
                // The stored setup deliberately contradicts the expected outcome, so only the
                // arguments can produce it.
                GameSetup.isWindowed = !windowed;
                GameSetup.fullScreenX = 1024; GameSetup.fullScreenY = 768;
                var j = new JoystickHandler(); j.DefaultJoystickSetup();
                var m = new MouseKeyboardHandler(); m.DefaultMouseSetup();
                KeyboardHandler.DefaultKeySetup();
                GameSetup.SaveSetup(GameSetup.setupFilename, j, m);
                // Cleared after saving so any true value seen later must come from parsing the
                // arguments.
                GameSetup.isNoLoadScreenSize = GameSetup.isNoLoadWindowed = GameSetup.DEBUG = false;

                g.Start();
                Assert.Equal(windowed, GameSetup.isWindowed);
                Assert.Equal(debug, GameSetup.DEBUG);
                if (!windowed) return;               // full screen takes the nearest display mode
                Assert.Equal(w, GameSetup.fullScreenX);
                Assert.Equal(h, GameSetup.fullScreenY);
                // The window's client area must match the asserted size too, not just the setup
                // fields.
                Assert.Equal(new System.Drawing.Size(w, h), g.Form.ClientSize);
            }
        }

        [Fact]
        public void NewProfileIsTypedAndSaved()
        {
            using (var g = new GameRun("windowed").Start())
            {
                // The folder is new, so there are no profiles and entry 0 is "New player".
                Assert.Equal(0, GameMenu.nPlayerFiles);
                g.Choose(0);                      // "New player"
                g.Type("anx");
                g.Tap(Keys.Back);                 // erases the x
                g.Type("na");
                // "anx", then Back, then "na" gives "anna". The trailing underscore is the cursor
                // shown while typing.
                Assert.Equal("anna_", g.EntryText(0));
                g.Tap(Keys.Return);
                g.WaitMenu(M.Main);
                Assert.True(File.Exists(Plr(g, "anna")));
                Assert.Equal("anna", new PlayerData(Plr(g, "anna")).name);
            }
        }

        [Fact]
        public void NameEntryRefusesTakenNameAndEscapeCancels()
        {
            using (var g = new GameRun("windowed"))
            {
                g.Profile("bob");
                g.Start();
                // With one profile it takes entry 0, which puts "New player" at entry 1.
                Assert.Equal("bob", g.EntryText(0));
                g.Choose(1);
                g.Type("bob");
                g.Tap(Keys.Return);
                // The name "bob" is taken, so a flag is raised and the menu stays on PlayerSelect.
                Assert.True(GameMenu.isNameAlreadyExists);
                Assert.Equal(M.PlayerSelect, GameMenu.currentMenu);
                g.Tap(Keys.Escape);
                Assert.Equal("New player", g.EntryText(1));
                Assert.False(GameMenu.isEnterNameWasPressed);
                // Extra frames show that no delayed transition follows the cancel.
                g.Frames(5);
                Assert.Equal(M.PlayerSelect, GameMenu.currentMenu);
                Assert.Equal(new[] { "bob.plr" }, Directory.GetFiles(g.PlayerDir, "*.plr").Select(Path.GetFileName));
            }
        }

        [Fact]
        public void HeldShiftDeleteRemovesSelectedProfileAfterFourSeconds()
        {
            using (var g = new GameRun("windowed"))
            {
                g.Profile("ann"); g.Profile("bob");
                g.Start();
                g.MoveTo(0);
                // The victim is the file name listed at the selected entry.
                string victim = GameMenu.playerFileNames[GameMenu.currentEntry];

                // Shift pressed on its own arrives as ShiftKey with the Shift modifier, which the
                // Delete events then carry as well.
                g.Down(Keys.ShiftKey | Keys.Shift);
                g.Down(Keys.Delete | Keys.Shift);
                // One second is well short of the four-second hold, so the countdown should be
                // running but not finished.
                Thread.Sleep(1000);
                Assert.True(GameMenu.isDeleteingFile);
                g.Up(Keys.Delete | Keys.Shift);          // let go early: nothing happens
                Assert.False(GameMenu.isDeleteingFile);
                Assert.True(File.Exists(Path.Combine(g.PlayerDir, victim)));

                g.Down(Keys.Delete | Keys.Shift);
                // The 10-second limit leaves room for the full four-second hold plus frame time.
                GameRun.Until(() => !File.Exists(Path.Combine(g.PlayerDir, victim)), 10);
                g.Up(Keys.Delete | Keys.Shift);
                g.Up(Keys.ShiftKey);
                Assert.Equal(1, GameMenu.nPlayerFiles);
                Assert.Single(Directory.GetFiles(g.PlayerDir, "*.plr"));

                // Held on "New player" (the entry after the last profile) it deletes nothing.
                string kept = GameMenu.playerFileNames[0];
                // "New player" sits at index nPlayerFiles, right after the last profile.
                g.MoveTo(GameMenu.nPlayerFiles);
                g.Down(Keys.ShiftKey | Keys.Shift);
                g.Down(Keys.Delete | Keys.Shift);
                // The wait lasts until the countdown is half a second past zero, so the moment a
                // delete would fire has passed; a crash there ends the wait through Error.
                GameRun.Until(() => g.Error != null || GameMenu.timeUntilDelete < -0.5f, 10, "countdown past zero");
                g.Frames(5);
                Assert.Null(g.Error);
                g.Up(Keys.Delete | Keys.Shift);
                g.Up(Keys.ShiftKey);
                Assert.True(File.Exists(Path.Combine(g.PlayerDir, kept)));
                Assert.Equal(1, GameMenu.nPlayerFiles);
            }
        }

        [Fact]
        public void SelectedProfileReachesMainMenuOptionsAndQuit()
        {
            using (var g = new GameRun("windowed"))
            {
                g.Profile("cid");
                g.Start();
                g.Choose(0);
                g.WaitMenu(M.Main);
                // Both visibility flags are passed so the field is found whether it is public or
                // not.
                var player = (PlayerData)typeof(GameEngine).GetField("player", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).GetValue(g.Form);
                Assert.Equal("cid", player.name);
                g.Choose(1);
                g.WaitMenu(M.Setup);
                g.Tap(Keys.Escape);
                g.WaitMenu(M.Main);
                // Entry 3 of the main menu opens the End menu.
                g.Choose(3);
                g.WaitMenu(M.End);
                g.Choose(0);                             // "Exit game"
                // Exiting makes Main return, so the thread ends and Dispose has no window to
                // close.
                Assert.True(g.Join(20));
                Assert.Null(g.Error);
                Assert.True(GameMenu.isExit);
            }
        }

        [Fact]
        public void MenuArrowsStopAtTheEndsAndEscapeGoesBack()
        {
            using (var g = new GameRun("windowed"))
            {
                RaceArea[] courses;
                Veteran(g, "dan", out courses);
                g.Start();
                g.Choose(0);
                g.WaitMenu(M.Main);
                // Six taps from entry 0 leave the selection at 3, so the four-entry main menu does
                // not wrap.
                for (int i = 0; i < 6; i++) g.Tap(Keys.Down);
                Assert.Equal(3, GameMenu.currentEntry);
                for (int i = 0; i < 6; i++) g.Tap(Keys.Up);
                Assert.Equal(0, GameMenu.currentEntry);
                g.Down(Keys.Return);                     // held Return selects once
                g.WaitMenu(M.CourseSelect);
                g.Frames(10);
                Assert.Equal(M.CourseSelect, GameMenu.currentMenu);
                // A bring-down counter of zero shows the held Return did not start a second
                // selection.
                Assert.Equal(0f, GameMenu.bringDownMenuCounter);
                g.Up(Keys.Return);
                g.Tap(Keys.Escape);
                g.WaitMenu(M.Main);
                g.Tap(Keys.Escape);
                g.WaitMenu(M.PlayerSelect);
            }
        }

        [Fact]
        public void KeyIsRebound_SavedAndRestoredToDefault()
        {
            using (var g = new GameRun("windowed"))
            {
                g.Profile("eve");
                g.Start();
                g.Choose(0); g.WaitMenu(M.Main);
                g.Choose(1); g.WaitMenu(M.Setup);
                g.Choose(0); g.WaitMenu(M.ControllerSetup);
                // The entry index equals the enum value of Speed. Choose's Return puts the menu
                // into its wait-for-key state.
                g.Choose((int)KeyboardHandler.Keys.Speed);   // Return, then the key to bind
                Assert.True(GameMenu.isKeyboardSetupWasPressed);
                g.Tap(Keys.Q);
                Assert.False(GameMenu.isKeyboardSetupWasPressed);
                // The game stores DirectInput Key values, so the Forms key Q must arrive as Key.Q.
                Assert.Equal(Key.Q, KeyboardHandler.keys[(int)KeyboardHandler.Keys.Speed]);

                // The setup file written by the menu holds the new key.
                Key[] saved = null;
                // Loading on the game thread avoids racing a frame. The live bindings are put back
                // afterwards so only the file's contents are examined.
                g.OnGameThread(() =>
                {
                    Key[] kept = KeyboardHandler.keys;
                    GameSetup.LoadSetup(GameSetup.setupFilename, new JoystickHandler(), new MouseKeyboardHandler());
                    saved = KeyboardHandler.keys;
                    KeyboardHandler.keys = kept;
                });
                Assert.Equal(Key.Q, saved[(int)KeyboardHandler.Keys.Speed]);

                g.Choose(36);                            // "Restore setup"
                // X is the binding this test expects for Speed after the restore.
                Assert.Equal(Key.X, KeyboardHandler.keys[(int)KeyboardHandler.Keys.Speed]);
            }
        }

        [Fact]
        public void HelpHasSevenPagesAndBackReturnsWhereItCameFrom()
        {
            using (var g = new GameRun("windowed"))
            {
                g.Profile("fay");
                g.Start();
                g.Choose(0); g.WaitMenu(M.Main);
                g.Choose(2); g.WaitMenu(M.Help);
                // Each of the seven entries is one help page.
                Assert.Equal(7, GameMenu.entries.Length);
                g.Choose(4);
                Assert.Equal(4, GameMenu.helpCurrentPage);
                g.Tap(Keys.Escape);
                g.WaitMenu(M.Main);

                // Entered from the pause menu, Back leads to the pause menu.
                g.OnGameThread(() =>
                {
                    // Pretends help was opened from the pause menu by setting the menu directly on
                    // the game thread. No key path is needed for this.
                    GameMenu.currentMenu = M.InGame;
                    GameMenu.SetupHelpMenu();
                    GameMenu.BackMenu(null);
                });
                Assert.Equal(M.InGame, GameMenu.bringUpMenu);
            }
        }

        [Fact]
        public void PauseMenuReturnsToEventsAndFreesTheRaceBalls()
        {
            using (var g = new GameRun("windowed"))
            {
                RaceArea[] courses;
                Veteran(g, "ida", out courses);
                g.Start();
                g.Choose(0); g.WaitMenu(M.Main);
                // The vertex buffer count before any course is entered is the baseline for the
                // check after the race.
                int buffers = CommonTasks.NumberOfVBs();
                g.Choose(0); g.WaitMenu(M.CourseSelect);
                g.Choose(0); g.WaitMenu(M.EventSelect);
                g.Choose(0); g.WaitMenu(M.Alignment);
                g.Tap(Keys.Return);
                // Leaving menu mode marks the race as loaded; loading can take up to a minute.
                GameRun.Until(() => !GameSetup.isMenuMode, 60, "race");
                // Return skips the start info; Escape pauses once the countdown is over.
                for (int i = 0; i < 80 && GameMenu.currentMenu != M.InGame; i++)
                {
                    // Up to 80 rounds, each followed by 20 frames. Return is pressed only during
                    // the start info, and Escape only once the countdown is done.
                    if (g.Counter.isStartInfo) g.Tap(Keys.Return);
                    else if (!g.Counter.isStartCountdown) g.Tap(Keys.Escape);
                    g.Frames(20);
                }
                g.WaitMenu(M.InGame);
                // Entry 4 of the pause menu is "Return to menu".
                g.Choose(4);                             // "Return to menu"
                g.WaitMenu(M.EventSelect);
                // The menu and the race each rebuilt the opponents, and the loading screen its
                // picture; what they replaced is freed.
                Assert.Equal(buffers, CommonTasks.NumberOfVBs());
            }
        }

        [Fact]
        public void RaceOutsideDemoShowsFullVersionAd()
        {
            using (var g = new GameRun("windowed"))
            {
                RaceArea[] courses;
                Veteran(g, "gil", out courses);
                // The constructor set isFullVersion to false, so choosing an event that is not
                // available in the demo should lead to the ad.
                int area = Array.FindIndex(courses, c => c.events.Any(e => !e.isDemoAvailable));
                Assert.True(area >= 0, "shipped data has a race outside the demo");
                int race = Array.FindIndex(courses[area].events, e => !e.isDemoAvailable);
                g.Start();
                g.Choose(0); g.WaitMenu(M.Main);
                g.Choose(0); g.WaitMenu(M.CourseSelect);
                g.Choose(area); g.WaitMenu(M.EventSelect);
                g.Choose(race);
                g.WaitMenu(M.FullVersionAd);
                g.Choose(1);                             // "Back"
                g.WaitMenu(M.EventSelect);
            }
        }
    }
}
