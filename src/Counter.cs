/*
 * Keeps the game's frame clock and builds and draws the race HUD, the help bar and the start and
 * finish info screens. QueryCounter runs once per frame: it turns Stopwatch ticks into dt, scales
 * it for slow-down and zoom-out, caps it, and advances the game, level-play and true clocks plus
 * the start and losing countdowns that the other methods read. UpdateCounter then rewrites the
 * text of TextObjects that InitGraphics created once per device, and fills parallel per-line
 * arrays (display timers, size and spacing factors, line types) that DisplayStartStopInfo reads to
 * lay out and animate each line. The finish screens advance Placings, Rankings (only with
 * opponents), Stars, Essence, Quiting on fresh key presses, paying stars and essence into
 * PlayerData on the way, and the Julian methods turn the clock into sun, light and star angles.
 */
namespace RollinCoaster {
    using System;
    using System.Drawing;
    using System.Runtime.InteropServices;
    using System.Security;
    using Microsoft.DirectX;
    using Microsoft.DirectX.Direct3D;
    using Key = Microsoft.DirectX.DirectInput.Key;


    /// <summary>
    /// Most state lives in public fields, so code outside this class can read or change it between
    /// the calls shown here. The instance is also passed as `this` into TextObject.DrawText,
    /// ButtonImg.RenderButton, BlankScreen.StartBlanking and the spark system, so those helpers
    /// receive the timers held here.
    /// </summary>
    public class Counter {

        // kernel32's performance counter is read through Stopwatch, which works under Mono too.
        public static bool QueryPerformanceFrequency(ref long PerformanceFrequency) { PerformanceFrequency = System.Diagnostics.Stopwatch.Frequency; return true; }
        /// <summary>
        /// Both wrappers read System.Diagnostics.Stopwatch and always return true: the frequency is
        /// Stopwatch ticks per second and the count is the current raw tick stamp, so the
        /// difference of two stamps multiplied by secsPerCount gives seconds. Example: with a
        /// frequency of 10,000,000 ticks per second, two stamps 2,000,000 apart give 0.2 s.
        /// </summary>
        public static bool QueryPerformanceCounter(ref long PerformanceCount) { PerformanceCount = System.Diagnostics.Stopwatch.GetTimestamp(); return true; }

        /// <summary>
        /// Color of the time.
        /// </summary>
        public System.Drawing.Color timeColor = new Color();

        /// <summary>
        /// Act time to display the press any key text, float.
        /// </summary>
        public float timeToDisplayPressAnyKey = 0;

        /// <summary>
        /// Flag this is set to true when timeToDisplayPressAnyKey has been set.
        /// </summary>
        public bool IsSetTimeToDisplayPressAnyKey = false;

        /// <summary>
        /// Set true if the info texts will be rapidly forth displated, bool.
        /// </summary>
        public bool isHurryDisplayTexts = false;

        /// <summary>
        /// Help text counter do display help texts.
        /// </summary>
        public float helpTextLevelStartTime = 0; 

        /// <summary>
        /// Set true if help texts shall be switched on, bool.
        /// </summary>
        public bool isShowHelpOn = true;

        /// <summary>
        /// Player ball type has been chosen, bool.
        /// </summary>
        public bool isPlayerBallNow = false;

        /// <summary>
        /// Set true if is any button was pressed, bool.
        /// </summary>
        private bool isWasAnyPressed = false;

        /// <summary>
        /// Is averaged, bool.
        /// </summary>
        public bool isAveraged = false;

        /// <summary>
        /// Length of a day, float.
        /// </summary>
        public float dayLength = 60.0f;

        /// <summary>
        /// Gauge slide in counter, float.
        /// </summary>
        public float gaugeSlideInCounter = 0;

        /// <summary>
        /// Gauge slide out counter, float.
        /// </summary>
        public float gaugeSlideOutCounter = 0;

        /// <summary>
        /// Star bar slide out counter, float.
        /// </summary>
        public float starsBarSlideOutCounter = 0;

        /// <summary>
        /// Keyboard, joystick and mouse icons for the help key row. InitGraphics loads them at size
        /// 0.1, and DisplayHelpText resizes them on every draw to the height of the help text and
        /// shrinks them further when the whole row would be wider than 0.95 of the screen.
        /// </summary>
        private ButtonImg imgKeyboard;

        private ButtonImg imgJoystick;
        private ButtonImg imgMouse;

        /// <summary>
        /// True if the score count for essence balls has been played, bool.
        /// </summary>
        public bool isScoreCountSoundPlayed0 = false;

        /// <summary>
        /// True if the score count for essence balls has been played, bool.
        /// </summary>
        public bool isScoreCountSoundPlayed1 = false;

        /// <summary>
        /// True if the score count for essence balls has been played, bool.
        /// </summary>
        public bool isScoreCountSoundPlayed2 = false;

        /// <summary>
        /// True if the score count for essence balls has been played, bool.
        /// </summary>
        public bool isScoreCountSoundPlayed3 = false;

        /// <summary>
        /// Drives the count-up on the Essence screen. It grows by dt once every line has been
        /// revealed and is capped at 3; the span 0 to 1 counts the completion line, 1 to 2 the
        /// winnings line and 2 to 3 the losses line. Moving from Stars to Essence sets it back to 0
        /// so the count starts again.
        /// </summary>
        private float infoEECounter = 0;

        /// <summary>
        /// starImg is drawn for every filled star row (line type 3) of the Stars finish screen,
        /// zoomed and faded like the text lines; starOutlineImg marks the empty slots across the
        /// top, one per star the race can award. Both use the same slot spacing, so each filled
        /// star lands on an outline.
        /// </summary>
        private ButtonImg starImg;
        private ButtonImg starOutlineImg;

        /// <summary>
        /// Order of the finish screens as UpdateCounter steps through them: Placings, then Rankings
        /// only when the race had opponents, then Stars, Essence and Quiting. Quiting builds the
        /// same lines as Essence but hides the continue prompt and reacts to no further presses.
        /// </summary>
        public enum FinishedScreen { Placings, Rankings, Stars, Essence, Quiting };
        /// <summary>
        /// Starts at Placings; StartInfoTextsAtStart puts it back there, and the key handling
        /// inside UpdateCounter is the shown code that moves it forward.
        /// </summary>
        public FinishedScreen finishedScreen = Counter.FinishedScreen.Placings;

        /// <summary>
        /// Guards InitGraphics: the first call sets it, and while it stays true later calls return
        /// at once, so the text objects and images stay tied to the device given first.
        /// </summary>
        public bool isGraphicsInited = false;

        /// <summary>
        /// Display end credits counter, float.
        /// </summary>
        public float displayEndCreditsCounter = 0;

        /// <summary>
        /// Quit level in .. seconds, float.
        /// </summary>
        public float quitLevelIn = 0;

        /// <summary>
        /// Counter countdown for the score gaining in the beginning.
        /// </summary>
        public float counter10Sec1SecBip = 0;

        /// <summary>
        /// This counter goes from 0.0f to 1.0f and may be used for gradually things.
        /// </summary>
        public float counter1secSin = 0;

        #region zoomOut

        /// <summary>
        /// Is zoom out event, bool.
        /// </summary>
        public bool isZoomOutEvent = false;

        /// <summary>
        /// Zoom out time length, float.
        /// </summary>
        public float zoomOutTimeLength = 0;

        /// <summary>
        /// Zoom out timer, float.
        /// </summary>
        public float zoomOutTimer = 0;

        /// <summary>
        /// Zoom out position0, Vector3.
        /// </summary>
        public Vector3 zoomOutPosition0 = new Vector3();

        /// <summary>
        /// Zoom out position1, Vector3.
        /// </summary>
        public Vector3 zoomOutPosition1 = new Vector3();

        /// <summary>
        /// Zoom out time delay factor, float.
        /// </summary>
        public float zoomOutTimeDelayFactor = 0;

        #endregion

        /// <summary>
        /// Progress dot position, [0, 1], float.
        /// </summary>
        public float progressdotPos = 0;

        /// <summary>
        /// Progress dot positions for other balls, float[].
        /// </summary>
        public float[] progressdotPosOthers = new float[50];

        /// <summary>
        /// Time flash timer, float.
        /// </summary>
        public float timeFlashTime = 0;

        /// <summary>
        /// Number of triangles drawn since the last average.
        /// </summary>
        private int nTrianglesDrawn = 0;

        #region dt

        // create variables for the counter
        /// <summary>
        /// Frames per second, float.
        /// </summary>
        public float fps;

        /// <summary>
        /// Seconds per frame, float.
        /// </summary>
        public float spf;

        /// <summary>
        /// Maximum dt at intervals, float.
        /// </summary>
        public float maxdt = 0;

        /// <summary>
        /// Minimum dt at intervals, float.
        /// </summary>
        public float mindt = float.MaxValue;

        /// <summary>
        /// Built by QueryCounter once per averaging period when GameSetup.isDisplayStats is on;
        /// DisplayStats draws it only after isAveraged shows that at least one period has
        /// completed.
        /// </summary>
        private string statString;

        /// <summary>
        /// Any more info to display, string.
        /// </summary>
        public string moreInfo;

        /// <summary>
        /// Array with more stats to display, string[].
        /// </summary>
        public string[] moreStats = new string[100];

        /// <summary>
        /// Number of more stats, int.
        /// </summary>
        public int numMoreStats = 0;

        // We need the frequency of the performance counter
        // for this system. We will query this value in the
        // counter ctor.
        long countsPerSec = 0;

        // OK, now variables for the time.
        /// <summary>
        /// dt, the time delta, float.
        /// </summary>
        public float dt;

        /// <summary>
        /// dtLevelPlay, float.
        /// </summary>
        public float dtLevelPlay;

        /// <summary>
        /// The time stamp of the current query, long.
        /// </summary>
        long currentTimeStamp = 0;

        /// <summary>
        /// Number of frames counted since the last average, int.
        /// </summary>
        private int numFrames = 0;

        /// <summary>
        /// The time elapsed since last time, float.
        /// </summary>
        float timeElapsed = 0.0f;

        /// <summary>
        /// The interval at wich to display frame rate calculations, float.
        /// </summary>
        float averagePeriod = 0.5f;

        /// <summary>
        /// Seconds elapsed since game started, float.
        /// </summary>
        public float timeSecs;

        /// <summary>
        /// Seconds elapsed since game started, without any limiting, float.
        /// </summary>
        public float timeSecsTrue;

        /// <summary>
        /// Seconds elapsed since game started, float.
        /// </summary>
        public float timeSecsLevelPlay;

        /// <summary>
        /// We use this value in the counter to convert the difference into
        /// seconds. This is used like this:
        /// freq = number of ticks per second.
        /// 1/freq = number of seconds per tick.
        /// (1/freq) * countTheCountIsCounting.
        /// </summary>
        float secsPerCount;

        /// <summary>
        /// A variable to keep track of the last time stamp so that we can
        /// compute the dt.
        /// </summary>
        long previousTimeStamp;

        #endregion

        /// <summary>
        /// When set, QueryCounter multiplies dt by 0.33, which slows every clock and countdown that
        /// reads dt, and DisplayScore skips pick-up messages, gauges and gear hints for as long as
        /// it stays set.
        /// </summary>
        public bool isTimeSlowDown;
        public bool isWasTimeSlowDown;
        public float timeSlowDownFactor;

        /// <summary>
        /// Raw frame delta in seconds before slow-down, zoom-out and the 0.1 cap; only screenshot
        /// mode zeroes it. It feeds timeSecsTrue and the stats, and the race-place and leaderboard
        /// animations use it so they keep their pace during slow-down.
        /// </summary>
        public float dtTrue;

        #region Pick-up messages

        /// <summary>
        /// Ring buffer of 30 floating pick-up messages. Slot i is live while pickUpMsgExpTime[i] is
        /// later than timeSecs; AddPickUpMessage fills the slot at pickUpArrayPointer and
        /// DisplayScore draws the live ones, moving each by its speed and colour.
        /// </summary>
        public TextObject[] pickUpTextObj = new TextObject[30];
        public float[] pickUpMsgExpTime = new float[30];
        public int[] pickUpMoveStyle = new int[30];
        public ColorValue[] pickUpMsgColv = new ColorValue[30];
        public Vector2[] pickUpTxtSpeed = new Vector2[30];
        /// <summary>
        /// Index of the next slot to overwrite; it wraps to 0 after the last slot, so the 31st
        /// message replaces the oldest one.
        /// </summary>
        public int pickUpArrayPointer = 0;
        #endregion //end region for pick up messages

        #region startField

        /// <summary>
        /// Score flash timer, float.
        /// </summary>
        public float scoreFlashTimeCounter = 0;

        /// <summary>
        /// startInfo begin.
        /// </summary>
        public bool isStartInfo = false;

        /// <summary>
        /// startCountdown, boolean, activated after StartInfoTexts is finished.
        /// </summary>
        public bool isStartCountdown = false;

        /// <summary>
        /// seconds until start.
        /// </summary>
        public float startCountdown = 0;

        /// <summary>
        /// finishInfo begin.
        /// </summary>
        public bool isFinishInfo = false;

        /// <summary>
        /// is done the first contact.
        /// </summary>
        public bool isFirstContactDone = false;

        #endregion

        #region losingField

        /// <summary>
        /// is losing the ball.
        /// </summary>
        public bool isLosingBall = false;

        /// <summary>
        /// losingCountdown, seconds until the ball are outside please go back.
        /// </summary>
        public float losingCountdown = 0;

        #endregion

        /// <summary>
        /// Time left until the wrong direction text is displayed, float.
        /// </summary>
        public float wrongDirTimeUntilDisplay = 0;

        /// <summary>
        /// Is counting down to display the wrong direction text, bool.
        /// </summary>
        public bool isWrongDirCountDownToDisplay = false;

        #region DayAndTime

        /// <summary>
        /// day hour, float.
        /// </summary>
        public float dayHour = 0;

        /// <summary>
        /// day, float.
        /// </summary>
        public float day = 0;

        /// <summary>
        /// day minute, float.
        /// </summary>
        public float dayMinute = 0;

        /// <summary>
        /// day second, float.
        /// </summary>
        public float daySecond = 0;

        /// <summary>
        /// day dayFrac, float.
        /// </summary>
        public float dayFrac = 0;

        /// <summary>
        /// Sun pitch, float.
        /// </summary>
        public float sunPitch = 0;

        /// <summary>
        /// Sun yaw, float.
        /// </summary>
        public float sunYaw = 0;

        /// <summary>
        /// Sun max pitch, float.
        /// </summary>
        public float sunMaxPitch = 0.22222222f * FMath.PI;

        #endregion

        #region fonts

        /// <summary>
        /// Plain debug font, created only when GameSetup.DEBUG is set; DisplayStats draws with it
        /// under the same flag, and DisposeFonts releases it.
        /// </summary>
        private Microsoft.DirectX.Direct3D.Font font;
        /// <summary>
        /// Rebuilt by LostDeviceScript and InitGraphics at one half and three tenths of the base
        /// height; in this class they are drawn only by DisplayEditorMode.
        /// </summary>
        private Microsoft.DirectX.Direct3D.Font fontBoostersMedium;
        private Microsoft.DirectX.Direct3D.Font fontBoostersSmall;

        #endregion

        #region textObjRegion

        private TextObject textTime;
        private TextObject textTimeTotal;
        private TextObject textTimeTotalInfo;
        private TextObject textTimeAward;

        /// <summary>
        /// Gear label, current gear name and the pulsing gear-up and gear-down hints; UpdateCounter
        /// sets their text and the two flags each frame, and DisplayScore draws them while
        /// isDrawGears is true.
        /// </summary>
        private TextObject textGears0;
        private TextObject textGears1;
        private TextObject textGearUp;
        private TextObject textGearDown;
        private bool isGearUp;
        private bool isGearDown;
        private bool isDrawGears;

        /// <summary>
        /// Two lines of end-of-demo text, chosen in UpdateCounter on one particular level from
        /// displayEndCreditsCounter and drawn by DisplayEndOfGameText.
        /// </summary>
        private TextObject textEndOfGame0;
        private TextObject textEndOfGame1;

        /// <summary>
        /// Shared by the start countdown and the losing-ball restart countdown; whichever branch of
        /// UpdateCounter sets the text last in a frame decides what DisplayCountdown shows.
        /// </summary>
        private TextObject textCountDown;

        /// <summary>
        /// Four help text slots that mirror the four columns of helpTextStrings: the action or tip,
        /// then the keyboard key, the mouse control and the joystick control.
        /// </summary>
        private TextObject[] textHelp;
        /// <summary>
        /// True when the current help row is a tip; DisplayHelpText then shows only the sentence
        /// and leaves out the key, mouse and joystick row.
        /// </summary>
        private bool isCurrentHelpTextTip;

        private TextObject textPressToContinue;

        /// <summary>
        /// One single-text line per info row (line type 0); InitGraphics makes 15 of them with room
        /// for 50 characters, so the number of lines UpdateCounter builds on one screen has to stay
        /// below 15.
        /// </summary>
        private TextObject[] textStartInfo;

        /// <summary>
        /// Three text columns per info row, used by line types 1, 2 and 4; the column widths in
        /// InitGraphics are 10, 60 and 16 characters.
        /// </summary>
        private TextObject[,] textStopInfo;
        private int numStartInfoTexts = 0;
        /// <summary>
        /// Per-column colours, read only for ranking rows (line type 4); the Rankings screen
        /// colours the change column green or red and everything else stays white.
        /// </summary>
        private ColorValue[,] infoStopColor;

        /// <summary>
        /// Layout code per info row: 0 is one centred textStartInfo line, 1 is three columns at
        /// fixed x positions, 2 is a big headline with a small superscript and a caption, 3 is a
        /// star image, and 4 is a ranking row of three columns.
        /// </summary>
        private int[] infoStartTextLineType;
        /// <summary>
        /// Horizontal shift for headline rows (type 2) and for their sparks; the time and pickup
        /// bonus headings use -0.3 and +0.3 to sit side by side.
        /// </summary>
        private float[] infoStopXposMod;

        /// <summary>
        /// Index of the newest revealed info row; rows 0 to this index are animated and drawn, and
        /// it may reach numStartInfoTexts, a slot past the last row that DisplayStartStopInfo
        /// skips.
        /// </summary>
        private int infoStartTextCounter = 0;
        /// <summary>
        /// Per-row reveal timer that starts at 1 and decays to 0; DisplayStartStopInfo turns it
        /// into the row's zoom and fade, so a row enters large and transparent and settles at its
        /// normal size.
        /// </summary>
        private float[] infoStartTextDisplayTime;
        /// <summary>
        /// Set once a headline or star row has fired its quake, click and sparks, so the effect
        /// plays once per row even though the timer stays near zero for many frames.
        /// </summary>
        private bool[] isInfoStartTextQuaked;
        /// <summary>
        /// Vertical step after a row, in units of 0.07 of the screen height. For star rows (type 3)
        /// it holds the star's horizontal centre instead and the layout does not advance.
        /// </summary>
        private float[] infoStartTextYAddFactorArg;
        /// <summary>
        /// Multiplier on the row's animated text size; headline and star rows use 2 to 3 and table
        /// rows about 0.6.
        /// </summary>
        private float[] infoStartTextSizeFactor;

        /// <summary>
        /// Number of empty star outlines to draw; UpdateCounter sets it to 0 each frame and only
        /// the Stars screen adds to it.
        /// </summary>
        private int infoStopNumEmptyStars = 0;
        /// <summary>
        /// Becomes true once every row's timer has reached zero; it switches the screens from
        /// revealing to idling and makes the next fresh press move on.
        /// </summary>
        private bool isInfoStartTextsDisplayed = false;

        /// <summary>
        /// Help table with one row per action and four columns (action, keyboard, mouse, joystick);
        /// helpTextNum holds the row count that UpdateHelpText cycles through.
        /// </summary>
        private string[,] helpTextStrings;
        /// <summary>
        /// Per-row flag marking tip rows; it may be longer than the table, and only the first
        /// helpTextNum entries are read.
        /// </summary>
        private bool[] isHelpTextTip;
        private int helpTextNum = 0;

        /// <summary>
        /// Row now shown, seconds it has been shown, and a request flag; while the flag is set the
        /// next UpdateHelpText reloads row 0 and restarts the timer.
        /// </summary>
        private int helpTextStringCounter = 0;
        private float helpTextDisplayTime = 0;
        private bool isHelpTextStart = false;

        /// <summary>
        /// Number of complete passes through the help rows; with GameSetup.isShowHelpTextsOnlyOnce
        /// set, help stops after the first pass.
        /// </summary>
        private int helpTextTurnAroundCounter = 0;

        /// <summary>
        /// Spare info lines: textInfo1 holds the wrong-way warning and textInfo2 the restart
        /// warning; both are drawn in red.
        /// </summary>
        private TextObject textInfo0;
        private TextObject textInfo1;
        private TextObject textInfo2;

        private TextObject textLevel;

        /// <summary>
        /// Text object for stars and time award text, TextObject.
        /// </summary>
        public TextObject textStars0;

        /// <summary>
        /// Text object for stars and time award text, TextObject.
        /// </summary>
        public TextObject textStars1;

        /// <summary>
        /// Text object for stars and time award text, TextObject.
        /// </summary>
        public TextObject textStars2;

        /// <summary>
        /// Top-left hint that reads "Go in N seconds" during the countdown and the menu hint
        /// otherwise; DisplayScore draws it only in play with gauges on.
        /// </summary>
        private TextObject textPressEsc;

        /// <summary>
        /// Text of race place number, TextObject.
        /// </summary>
        public TextObject textRacePlaceNum;

        /// <summary>
        /// Text of total racers nubmer, TextObject.
        /// </summary>
        public TextObject textRacePlaceTotNum;

        /// <summary>
        /// Text of "position" text, TextObject.
        /// </summary>
        public TextObject textRacePlaceTextPos;

        /// <summary>
        /// Text of "of" text, TextObject.
        /// </summary>
        public TextObject textRacePlaceTextOutOf;

        /// <summary>
        /// Current raceplace number at display, int.
        /// </summary>
        public int racePlaceNumCurrentNum = 0;

        /// <summary>
        /// Racenumber has changed, bool.
        /// </summary>
        public bool isRacePlaceTextNumChange = false;

        /// <summary>
        /// Race place text number counter, float.
        /// </summary>
        public float racePlaceTextNumCounter = 0;

        /// <summary>
        /// Other opon nents names, TextObject[].
        /// </summary>
        public TextObject[] textOpponentNames = new TextObject[21];

        /// <summary>
        /// Other oponents names positions, TextObject[].
        /// </summary>
        public TextObject[] textOpponentInfo = new TextObject[21];

        /// <summary>
        /// Other oponents names positions, TextObject[].
        /// </summary>
        public TextObject[] textOpponentInfo2 = new TextObject[21];

        /// <summary>
        /// Leaderboard text, TextObject.
        /// </summary>
        public TextObject textLeaderboard;

        /// <summary>
        /// Current positions of players, float[].
        /// </summary>
        public float[] leaderboardCurrentPos = new float[21];

        /// <summary>
        /// Wanted positions of players, float[].
        /// </summary>
        public float[] leaderboardWantedPos = new float[21];

        #endregion

        private float scoreCountDownLastTime = 0;

        //For T-fonts
        private float fSizeBL;//font size big
        /// <summary>
        /// Font heights as fractions of the base height set in LostDeviceScript and InitGraphics;
        /// DisplayEditorMode also steps its lines down by 1.5 times fSizeBS or fSizeBM.
        /// </summary>
        private float fSizeBM;//font size medium
        private float fSizeBSt;//font size stars
        private float fSizeBS;//font size small
        private float fSizePN;//font size place number

        /// <summary>
        /// Intialize info objects in a new counter.
        /// </summary>
        public Counter() {
            // initialize counter_3

            // Initialize the time
            // No time stamps yet.
            // We need to get the frequency of the performance
            // counter for this system. The frequency will not
            // change, so we only need to retrieve it once:
            QueryPerformanceFrequency(ref countsPerSec);

            // We use this value to convert the ticks we get
            // back into seconds.
            secsPerCount = 1.0f / countsPerSec;

            // end of initialize counter

            pickUpTextObj = new TextObject[30];
            // Recreates the pick-up ring buffer with 30 slots. Every expiry time starts at 0 and
            // timeSecs starts at 0 and only grows, so no empty slot is drawn.
            pickUpTxtSpeed = new Vector2[30];
            pickUpMsgExpTime = new float[30];
            pickUpMsgColv = new ColorValue[30];
            pickUpMoveStyle = new int[30];
            pickUpArrayPointer = 0;

            // Stats restart with no frames counted and a half-second averaging window measured on
            // the true clock.
            numFrames = 0;
            timeElapsed = 0;
            averagePeriod = 0.5f;

            // Starting min at float.MaxValue and max at 0 lets the first frame's dt set both.
            maxdt = 0;
            mindt = float.MaxValue;

            // Room for 100 extra stat lines per frame; AddMoreStats drops any beyond that.
            moreStats = new string[100];
            numMoreStats = 0;

            // Two-row help table in which only the action column is filled; columns 1 to 3 stay
            // null until SetHelpTexts builds the full table.
            helpTextStrings = new string[2, 4];
            helpTextStrings[0, 0] = "Rolling Coaster";
            helpTextStrings[1, 0] = "made by Alex Marlow";
            // A row count of 2 keeps UpdateHelpText cycling inside these two rows, and
            // isHelpTextStart makes its first call load row 0.
            helpTextNum = 2;
            helpTextDisplayTime = 0;
            helpTextStringCounter = 0;
            isHelpTextStart = true;

            // A factor of 1 means no slow-down; StartCounter sets it again.
            timeSlowDownFactor = 1.0f;

            // Takes the first timestamp now, so the first QueryCounter measures dt from
            // construction rather than from an arbitrary tick count.
            StartCounter();

        }

        #region StartInfo and countdown

        /// <summary>
        /// Help texts off.
        /// </summary>
        public void HelpTextsOff() {
            // Only DisplayHelpText reads this flag, so turning it off hides the help bar while
            // UpdateHelpText keeps advancing rows.
            isShowHelpOn = false;
        }

        /// <summary>
        /// Help texts on.
        /// </summary>
        public void HelpTextsOn() {
            // Setting isHelpTextStart makes the next UpdateHelpText reload row 0 and clear the
            // pass counter, so help restarts from the top.
            isShowHelpOn = true;
            isHelpTextStart = true;
        }

        /// <summary>
        /// Set help texts.
        /// </summary>
        public void SetHelpTexts(JoystickHandler joystick,
                                    MouseKeyboardHandler mouse,
                                    PlayerData player) {

            // Base help table for new players: parallel arrays of action names and key actions,
            // matched by index. Row 0 uses default(KeyboardHandler.Keys), the enum's zero value,
            // as the key looked up for "Accelerate".
            string[] helpTextsAction = new string[5] {
                "Accelerate", "Turn right", "Turn left",
                "Break", "Speedboost"
            };

            KeyboardHandler.Keys[] helpTextKeys = new KeyboardHandler.Keys[5] {
                default(KeyboardHandler.Keys),
                KeyboardHandler.Keys.Right,
                KeyboardHandler.Keys.Left,
                KeyboardHandler.Keys.Break,
                KeyboardHandler.Keys.Speed,
            };

            // One tip flag per row, all false, so every base row shows the key, mouse and joystick
            // controls.
            isHelpTextTip = new bool[5];

            // The star thresholds are checked in order and each later one replaces the arrays, so
            // the highest one passed wins. Example: 2 stars gives the 6-row table, 5 stars the
            // 3-row table and 12 stars the 4-row table.
            if (player.totalStars > 0) {
                helpTextsAction = new string[6] {
                    "Accelerate", "Turn right", "Turn left",
                    "Break", "Speedboost", "Time-lag"
                };

                helpTextKeys = new KeyboardHandler.Keys[6] {
                    default(KeyboardHandler.Keys),
                    KeyboardHandler.Keys.Right,
                    KeyboardHandler.Keys.Left,
                    KeyboardHandler.Keys.Break,
                    KeyboardHandler.Keys.Speed,
                    KeyboardHandler.Keys.Time,
                };

                isHelpTextTip = new bool[7];

            }

            // Above 3 stars the table shrinks to three rows, the first a tip sentence, so
            // DisplayHelpText shows that row without the controls.
            if (player.totalStars > 3) {
                helpTextsAction = new string[3] {
                    "Tip: use Speedboost to gain speed fast!", 
                    "Speedboost", "Time-lag"
                };

                helpTextKeys = new KeyboardHandler.Keys[3] {
                    KeyboardHandler.Keys.Break, 
                    KeyboardHandler.Keys.Speed, 
                    KeyboardHandler.Keys.Time
                };

                isHelpTextTip = new bool[4]; 
                isHelpTextTip[0] = true;

            }

            // Above 10 stars the table alternates tip and control rows: rows 0 and 2 are
            // sentences, rows 1 and 3 list the controls for Speedboost and Time-lag.
            if (player.totalStars > 10) {
                helpTextsAction = new string[4] {
                    "Tip: save your energy for steep climbs", "Speedboost",
                    "Tip: use Time-lag when picking crystals", "Time-lag"};

                helpTextKeys = new KeyboardHandler.Keys[4] { 
                    KeyboardHandler.Keys.Speed, KeyboardHandler.Keys.Speed,
                    KeyboardHandler.Keys.Time, KeyboardHandler.Keys.Time, };

                isHelpTextTip = new bool[5]; 
                isHelpTextTip[0] = true; 
                isHelpTextTip[4] = true;
            }

            // Each unlocked special ability puts two rows in front of the current table, a name
            // row with its controls and a tip row, both tied to that ability's key. Abilities are
            // handled in order 0 to 3, so a later ability ends up first. Example: 4 base rows with
            // abilities 0 and 2 unlocked gives 8 rows, starting SuperSpeed, its tip, SuperBoost,
            // its tip.
            if (player.isSpecialAbilityUnlocked != null) {
                if (player.isSpecialAbilityUnlocked[0]) {
                    // Arrays are immutable in length, so each prepend builds new arrays two
                    // longer, writes the two new rows at indexes 0 and 1, and copies the old rows
                    // down by two.
                    string[] helpAStringsTemp = new string[helpTextsAction.Length + 2];
                    KeyboardHandler.Keys[] helpAKeysTemp = new KeyboardHandler.Keys[helpTextKeys.Length + 2];
                    bool[] helpATippTemp = new bool[isHelpTextTip.Length + 2];

                    helpAStringsTemp[0] = "SuperBoost";
                    helpAKeysTemp[0] = KeyboardHandler.Keys.Spec1;
                    helpATippTemp[0] = false;

                    helpAStringsTemp[1] = "Press SuperBoost once to activate, requires 100 energy";
                    helpAKeysTemp[1] = KeyboardHandler.Keys.Spec1;
                    helpATippTemp[1] = true;

                    for (int i = 0; i < helpTextsAction.Length; i++) {
                        helpAStringsTemp[i + 2] = helpTextsAction[i];
                        helpAKeysTemp[i + 2] = helpTextKeys[i];
                        helpATippTemp[i + 2] = isHelpTextTip[i];
                    }

                    helpTextsAction = helpAStringsTemp;
                    helpTextKeys = helpAKeysTemp;
                    isHelpTextTip = helpATippTemp;
                }

                // Same prepend as above for ability 1.
                if (player.isSpecialAbilityUnlocked[1]) {
                    string[] helpAStringsTemp = new string[helpTextsAction.Length + 2];
                    KeyboardHandler.Keys[] helpAKeysTemp = new KeyboardHandler.Keys[helpTextKeys.Length + 2];
                    bool[] helpATippTemp = new bool[isHelpTextTip.Length + 2];

                    helpAStringsTemp[0] = "SuperStick";
                    helpAKeysTemp[0] = KeyboardHandler.Keys.Spec2;
                    helpATippTemp[0] = false;

                    helpAStringsTemp[1] = "Press and hold SuperStick to return to surface";
                    helpAKeysTemp[1] = KeyboardHandler.Keys.Spec2;
                    helpATippTemp[1] = true;

                    for (int i = 0; i < helpTextsAction.Length; i++) {
                        helpAStringsTemp[i + 2] = helpTextsAction[i];
                        helpAKeysTemp[i + 2] = helpTextKeys[i];
                        helpATippTemp[i + 2] = isHelpTextTip[i];
                    }

                    helpTextsAction = helpAStringsTemp;
                    helpTextKeys = helpAKeysTemp;
                    isHelpTextTip = helpATippTemp;
                }

                // Same prepend for ability 2; its tip row says the speed then needs the accelerate
                // key held.
                if (player.isSpecialAbilityUnlocked[2]) {
                    string[] helpAStringsTemp = new string[helpTextsAction.Length + 2];
                    KeyboardHandler.Keys[] helpAKeysTemp = new KeyboardHandler.Keys[helpTextKeys.Length + 2];
                    bool[] helpATippTemp = new bool[isHelpTextTip.Length + 2];

                    helpAStringsTemp[0] = "SuperSpeed";
                    helpAKeysTemp[0] = KeyboardHandler.Keys.Spec3;
                    helpATippTemp[0] = false;

                    helpAStringsTemp[1] = "Press SuperSpeed once, requires 100 energy, then hold accelerate";
                    helpAKeysTemp[1] = KeyboardHandler.Keys.Spec3;
                    helpATippTemp[1] = true;

                    for (int i = 0; i < helpTextsAction.Length; i++) {
                        helpAStringsTemp[i + 2] = helpTextsAction[i];
                        helpAKeysTemp[i + 2] = helpTextKeys[i];
                        helpATippTemp[i + 2] = isHelpTextTip[i];
                    }

                    helpTextsAction = helpAStringsTemp;
                    helpTextKeys = helpAKeysTemp;
                    isHelpTextTip = helpATippTemp;

                }

                // Same prepend for ability 3, which makes it the first row whenever it is
                // unlocked.
                if (player.isSpecialAbilityUnlocked[3]) {
                    string[] helpAStringsTemp = new string[helpTextsAction.Length + 2];
                    KeyboardHandler.Keys[] helpAKeysTemp = new KeyboardHandler.Keys[helpTextKeys.Length + 2];
                    bool[] helpATippTemp = new bool[isHelpTextTip.Length + 2];

                    helpAStringsTemp[0] = "SuperTraction";
                    helpAKeysTemp[0] = KeyboardHandler.Keys.Spec4;
                    helpATippTemp[0] = false;

                    helpAStringsTemp[1] = "Press and hold SuperTraction to gain superior grip";
                    helpAKeysTemp[1] = KeyboardHandler.Keys.Spec4;
                    helpATippTemp[1] = true;

                    for (int i = 0; i < helpTextsAction.Length; i++) {
                        helpAStringsTemp[i + 2] = helpTextsAction[i];
                        helpAKeysTemp[i + 2] = helpTextKeys[i];
                        helpATippTemp[i + 2] = isHelpTextTip[i];
                    }

                    helpTextsAction = helpAStringsTemp;
                    helpTextKeys = helpAKeysTemp;
                    isHelpTextTip = helpATippTemp;

                }
            }

            // Final table: one row per action with four columns, rebuilt from the parallel arrays
            // every call so stale rows from an earlier table cannot remain.
            this.helpTextStrings = new string[helpTextsAction.Length, 4];
            this.helpTextNum = helpTextsAction.Length;

            for (int i = 0; i < helpTextsAction.Length; i++) {

                helpTextStrings[i, 0] = helpTextsAction[i]; //row 0 in help texts for action

                // Column 1 takes the keyboard key bound to this action from KeyboardHandler.keys,
                // indexed by the action's enum value, and prints its enum name.
                helpTextStrings[i, 1] = KeyboardHandler.keys[(int)helpTextKeys[i]].ToString(); //row 1 in help texts for keyboard key

                //For special keys
                if (KeyboardHandler.keys[(int)helpTextKeys[i]] == Key.Right | KeyboardHandler.keys[(int)helpTextKeys[i]] == Key.RightArrow) helpTextStrings[i, 1] = "Right arrow";
                // Arrow keys get readable names; both the Right and RightArrow enum values (and
                // the same pairs for the other three arrows) map to one text.
                if (KeyboardHandler.keys[(int)helpTextKeys[i]] == Key.Left | KeyboardHandler.keys[(int)helpTextKeys[i]] == Key.LeftArrow) helpTextStrings[i, 1] = "Left arrow";
                if (KeyboardHandler.keys[(int)helpTextKeys[i]] == Key.Up | KeyboardHandler.keys[(int)helpTextKeys[i]] == Key.UpArrow) helpTextStrings[i, 1] = "Up arrow";
                if (KeyboardHandler.keys[(int)helpTextKeys[i]] == Key.Down | KeyboardHandler.keys[(int)helpTextKeys[i]] == Key.DownArrow) helpTextStrings[i, 1] = "Down arrow";

                // Steering actions show mouse movement and the analog stick instead of buttons,
                // because they are not searched for in the button maps.
                bool isLeftKey = false;
                bool isRightKey = false;

                if (helpTextKeys[i] == KeyboardHandler.Keys.Left) isLeftKey = true;
                if (helpTextKeys[i] == KeyboardHandler.Keys.Right) isRightKey = true;

                if (isLeftKey) {//For left/right
                    helpTextStrings[i, 2] = "move mouse"; //row 2 in help texts for mouse
                } else if (isRightKey) {
                    helpTextStrings[i, 2] = "move mouse"; //row 2 in help texts for mouse
                } else {
                    // Finds the first mouse button mapped to this action: buttons 0, 1 and 2 get
                    // left, right and middle names, others are numbered, and "-" marks an action
                    // with no button.
                    bool isSetMouseText = false;
                    for (int j = 0; j < mouse.buttonActionMap.Length; j++) {
                        if ((int)mouse.buttonActionMap[j] == (int)helpTextKeys[i]) {
                            isSetMouseText = true;
                            if (j == 0) helpTextStrings[i, 2] = "left button"; //row 2 in help texts for mouse
                            else if (j == 1) helpTextStrings[i, 2] = "right button"; //row 2 in help texts for mouse
                            else if (j == 2) helpTextStrings[i, 2] = "middle button"; //row 2 in help texts for mouse
                            else helpTextStrings[i, 2] = "button " + j.ToString();
                            break;
                        }
                    }
                    if (!isSetMouseText) helpTextStrings[i, 2] = "-"; //row 2 in help texts for mouse
                }

                if (isLeftKey) {
                    helpTextStrings[i, 3] = "analog joystick"; //row 3 in help texts for analog stick
                } else if (isRightKey) {
                    helpTextStrings[i, 3] = "analog joystick"; //row 3 in help texts for analog stick
                } else {
                    bool isSetJoystickText = false;
                    for (int j = 0; j < joystick.buttonActionMap.Length; j++) {
                        // Joystick action values sit one above the keyboard ones, so an action
                        // with enum value 2 matches a joystick map entry of 3; the first matching
                        // button index is shown.
                        if ((int)joystick.buttonActionMap[j] == (int)helpTextKeys[i] + 1) { // the joystick actions start with None
                            isSetJoystickText = true;
                            helpTextStrings[i, 3] = "button " + j.ToString(); //row 3 in help texts for analog stick
                            break;
                        }
                    }
                    if (!isSetJoystickText) helpTextStrings[i, 3] = "-"; //row 3 in help texts for analog stick
                }
            }

            // Restarts display so the next UpdateHelpText shows row 0 of the new table at once.
            helpTextDisplayTime = 0;
            helpTextStringCounter = 0;
            isHelpTextStart = true;

            if (GameSetup.isShowLevelInfoInHelp) { }

        }

        /// <summary>
        /// Lost device, clean-up.
        /// </summary>
        /// <param name="device">Device.</param>
        public void LostDeviceScript(Microsoft.DirectX.Direct3D.Device device) {

            //Create font from device and description: 
            if (GameSetup.DEBUG) {
                FontDescription fd = new FontDescription();
                font = new Microsoft.DirectX.Direct3D.Font(device, fd);
            }

            #region New t-font handling

            // Base font height is one twentieth of the window height; for a 720-pixel window that
            // is 36, giving 28.8, 18 and 10.8 for the large, medium and small sizes. Fonts are
            // rebuilt here because Direct3D fonts belong to the device.
            float fHSize = ((float)GameSetup.windowSizeY) / 20; //Height size

            System.Drawing.Font fontBig = new System.Drawing.Font("Arial", fHSize, FontStyle.Bold);
            System.Drawing.Font fontStars = new System.Drawing.Font("Arial", fHSize * 0.75f);

            fSizeBL = fHSize * 0.8f;
            fSizeBM = fHSize * 0.5f;
            fSizeBS = fHSize * 0.3f;

            System.Drawing.Font fontBoostersLarge = new System.Drawing.Font("Arial", fSizeBL, FontStyle.Regular);
            System.Drawing.Font fontBoostersMedium = new System.Drawing.Font("Arial", fSizeBM, FontStyle.Regular);
            System.Drawing.Font fontBoostersSmall = new System.Drawing.Font("Arial", fSizeBS, FontStyle.Regular);

            // Create the fonts by instantiating the constructor 
            this.fontBoostersMedium = new Microsoft.DirectX.Direct3D.Font(device, fontBoostersMedium);
            this.fontBoostersSmall = new Microsoft.DirectX.Direct3D.Font(device, fontBoostersSmall);
            #endregion

        }

        /// <summary>
        /// Init device graphics.
        /// </summary>
        ///<param name="Device">Device.</param>
        public void InitGraphics(Microsoft.DirectX.Direct3D.Device device) {

            // Everything below is created once; InitGraphics has to run before UpdateCounter,
            // StartInfoTextsAtStart or any display method, since they index the arrays made here.
            if (isGraphicsInited) return; //Only call this once! Or there'll be mem-problems with device!
            isGraphicsInited = true;

            #region startTextField

            // Fifteen single-text info rows with room for 50 characters each; this fixes the
            // 15-row limit the info screens share.
            textStartInfo = new TextObject[15];

            for (int i = 0; i < 15; i++) {
                textStartInfo[i] = TextObject.CreateTextObject(device, 50); //Is the max number of characters needed
            }

            #endregion

            textStopInfo = new TextObject[15, 3];

            // Column capacities for type 1 and 4 rows: 10 characters for the place, 60 for the
            // name and 16 for the time or remark.
            int[] strSizes = { 10, 60, 16 };

            for (int i = 0; i < 15; i++) {
                for (int j = 0; j < 3; j++)
                    textStopInfo[i, j] = TextObject.CreateTextObject(device, strSizes[j]); //Is the max number of characters needed
            }

            // Column colours start white; StartInfoTextsAtStart and StartInfoTextsAtFinish write
            // over them again on every screen change.
            this.infoStopColor = new ColorValue[15, 3];

            for (int i = 0; i < 15; i++) {
                for (int j = 0; j < 3; j++)
                    this.infoStopColor[i, j] = new ColorValue(1f, 1f, 1f, 1f);
            }

            textEndOfGame0 = TextObject.CreateTextObject(device, 70);
            textEndOfGame1 = TextObject.CreateTextObject(device, 100);
            textPressToContinue = TextObject.CreateTextObject(device, 50);

            // Help slot 0 holds the action or tip sentence with up to 80 characters; slots 1 to 3
            // hold short control names.
            textHelp = new TextObject[4];

            int[] strSizesHelp = { 80, 15, 15, 15 };
            for (int i = 0; i < textHelp.Length; i++) {
                textHelp[i] = TextObject.CreateTextObject(device, strSizesHelp[i]);
            }

            // Three characters is enough for the countdown digits and the restart number.
            textCountDown = TextObject.CreateTextObject(device, 3);

            textGears0 = TextObject.CreateTextObject(device, 10);
            textGears1 = TextObject.CreateTextObject(device, 10);
            textGearUp = TextObject.CreateTextObject(device, 10);
            textGearDown = TextObject.CreateTextObject(device, 10);

            textInfo0 = TextObject.CreateTextObject(device, 50);
            textInfo1 = TextObject.CreateTextObject(device, 50);
            textInfo2 = TextObject.CreateTextObject(device, 50);

            textLevel = TextObject.CreateTextObject(device, 50);

            textStars0 = TextObject.CreateTextObject(device, 20);
            textStars1 = TextObject.CreateTextObject(device, 5);
            textStars2 = TextObject.CreateTextObject(device, 20);

            textPressEsc = TextObject.CreateTextObject(device, 20);

            textRacePlaceNum = TextObject.CreateTextObject(device, 5);
            textRacePlaceTotNum = TextObject.CreateTextObject(device, 5);
            textRacePlaceTextOutOf = TextObject.CreateTextObject(device, 10);
            textRacePlaceTextPos = TextObject.CreateTextObject(device, 10);

            textLeaderboard = TextObject.CreateTextObject(device, 15);

            // Leaderboard rows for the player at index 0 plus up to 20 opponents, and the current
            // and target row positions used for the sliding animation.
            textOpponentNames = new TextObject[21];
            textOpponentInfo = new TextObject[21];
            textOpponentInfo2 = new TextObject[21];

            for (int i = 0; i < textOpponentNames.Length; i++) {
                textOpponentNames[i] = TextObject.CreateTextObject(device, 16);
                textOpponentInfo[i] = TextObject.CreateTextObject(device, 4);
                textOpponentInfo2[i] = TextObject.CreateTextObject(device, 4);
            }

            this.leaderboardCurrentPos = new float[21];
            this.leaderboardWantedPos = new float[21];

            // Fills every pick-up slot with a text object of 20 characters.
            for (int i = 0; i < pickUpTextObj.Length; i++) {
                pickUpTextObj[i] = TextObject.CreateTextObject(device, 20);
            }

            //Create font from device and description: 
            FontDescription fd;
            if (GameSetup.DEBUG) {
                fd = new FontDescription();
                font = new Microsoft.DirectX.Direct3D.Font(device, fd);
            }

            #region New t-font handling

            //For setting up the new text objects - fonts

            //Common font from counter
            float fHSize = ((float)GameSetup.windowSizeY) / 20; //Height size

            // Same sizing as LostDeviceScript, so the editor fonts have the same heights after a
            // device reset as after the first start.
            System.Drawing.Font fontBig = new System.Drawing.Font("Arial", fHSize, FontStyle.Bold);
            System.Drawing.Font fontStars = new System.Drawing.Font("Arial", fHSize * 0.75f);

            fSizeBL = fHSize * 0.8f;
            fSizeBM = fHSize * 0.5f;
            fSizeBS = fHSize * 0.3f;

            System.Drawing.Font fontBoostersLarge = new System.Drawing.Font("Arial", fSizeBL, FontStyle.Regular);
            System.Drawing.Font fontBoostersMedium = new System.Drawing.Font("Arial", fSizeBM, FontStyle.Regular);
            System.Drawing.Font fontBoostersSmall = new System.Drawing.Font("Arial", fSizeBS, FontStyle.Regular);

            // Create the fonts by instantiating the constructor 
            this.fontBoostersMedium = new Microsoft.DirectX.Direct3D.Font(device, fontBoostersMedium);
            this.fontBoostersSmall = new Microsoft.DirectX.Direct3D.Font(device, fontBoostersSmall);

            #endregion

            // Star images at width 0.15; each ButtonImg is built by the same four calls (geometry,
            // vertex buffer, effect, texture) before it is rendered.
            starImg = new ButtonImg(0.15f, @"menu/star.png", @"menu/starNM.jpg", 1);
            starOutlineImg = new ButtonImg(0.15f, @"menu/starOutline.png", @"menu/starNM.jpg", 1);

            starImg.CreateButton(device);
            starImg.CreateVertexBuffer(device);
            starImg.CreateEffect(device);
            starImg.LoadTexture(device);

            starOutlineImg.CreateButton(device);
            starOutlineImg.CreateVertexBuffer(device);
            starOutlineImg.CreateEffect(device);
            starOutlineImg.LoadTexture(device);

            // Control icons at 0.1; DisplayHelpText sets their height to the help text height each
            // frame.
            imgKeyboard = new ButtonImg(0.1f, @"menu/keyboard.png", @"menu/keyboardNM.jpg", 1);
            imgJoystick = new ButtonImg(0.1f, @"menu/joystick.png", @"menu/joystickNM.jpg", 1);
            imgMouse = new ButtonImg(0.1f, @"menu/mouse.png", @"menu/mouseNM.jpg", 1);

            imgKeyboard.CreateButton(device);
            imgKeyboard.CreateVertexBuffer(device);
            imgKeyboard.CreateEffect(device);
            imgKeyboard.LoadTexture(device);

            imgJoystick.CreateButton(device);
            imgJoystick.CreateVertexBuffer(device);
            imgJoystick.CreateEffect(device);
            imgJoystick.LoadTexture(device);

            imgMouse.CreateButton(device);
            imgMouse.CreateVertexBuffer(device);
            imgMouse.CreateEffect(device);
            imgMouse.LoadTexture(device);

        }

        /// <summary>
        /// Dispose fonts.
        /// </summary>
        public void DisposeFonts() {
            // Each font is checked for null and for Disposed first, so this may be called before
            // InitGraphics, after a debug font was never created, or twice in a row.
            if (font != null) if (!font.Disposed) font.Dispose();
            if (fontBoostersMedium != null) if (!fontBoostersMedium.Disposed) fontBoostersMedium.Dispose();
            if (fontBoostersSmall != null) if (!fontBoostersSmall.Disposed) fontBoostersSmall.Dispose();
        }

        #endregion

        /// <summary>
        /// Starts the counter (Setting timer to zero).
        /// Calculated from tutorial.
        /// </summary>
        public void StartCounter() {
            //Setup counter
            timeSlowDownFactor = 1.0f;

            // Setting the previous stamp to now makes the next dt cover only the time since this
            // call, not the loading time before a level.
            QueryPerformanceCounter(ref previousTimeStamp); // We need initial time stamp.
            timeSecs = 0; //Start at zero seconds passed.

            timeSecsLevelPlay = 0; //start zero
            // The game clock, level-play clock and true clock all restart at zero, so
            // JulianTimeOfDay and pick-up expiry times count from this point.
            scoreCountDownLastTime = timeSecs; //Same time as level start

            timeSecsTrue = 0;
        }

        /// <summary>
        /// What is any things more info.
        /// Use AddMoreInfo i stead, this will override.
        /// </summary>
        public void SetMoreInfo(String txt) {
            // Replaces the debug text; QueryCounter clears it every averaging period and
            // DisplayStats clears it after drawing.
            moreInfo = txt;
        }

        /// <summary>
        /// Add more info.
        /// </summary>
        public void AddMoreInfo(String txt) {
            // Appends with a leading space; string concatenation treats a null moreInfo as empty,
            // so the first call gives " " followed by the text.
            moreInfo += " " + txt;
        }

        /// <summary>
        /// Add more stat.
        /// </summary>
        public void AddMoreStats(String txt) {
            // Ignores lines beyond the 100-entry array; DisplayStats sets the count back to 0 on
            // every call, so callers add their lines again each frame.
            if (numMoreStats < moreStats.Length) moreStats[numMoreStats++] = txt;
        }


        /// <summary>
        /// Add triangles drawn.
        /// </summary>
        public void AddTrianglesDrawn(int triangles) {
            // Summed until QueryCounter's next averaging period, where it is divided by the frames
            // counted and reset.
            nTrianglesDrawn += triangles;
        }

        #region startField

        /// <summary>
        /// Start countdown.
        /// </summary>
        public void StartCountdown() {

            // The countdown runs 3.8 s of scaled time; QueryCounter clears isStartCountdown when
            // under 0.5 s remain. Shown as a rounded whole number, 2.6 s left reads "3".
            isStartCountdown = true;
            startCountdown = 3.8f;

            // The start sound starts at full volume and normal rate; QueryCounter then fades its
            // volume as the countdown falls.
            SoundHandler.PlaySound(SoundHandler.startElementSound);
            SoundHandler.Volume(SoundHandler.startElementSound, 100);
            SoundHandler.SetFreq(SoundHandler.startElementSound, 44100);
        }

        /// <summary>
        /// StartInfoTextsAtStart, counted in seconds, normal circumstances 1 sec for each text.
        /// </summary>
        public void StartInfoTextsAtStart() {
            // Switches the info system to the start screen and resets the finish screen to
            // Placings for the next race.
            isStartInfo = true;
            isFinishInfo = false;
            this.finishedScreen = Counter.FinishedScreen.Placings;

            this.isInfoStartTextsDisplayed = false;

            this.infoStartTextCounter = 0;
            // Fresh 15-entry arrays are made on each call, so nothing from the previous screen
            // survives.
            this.infoStartTextDisplayTime = new float[15];
            this.infoStartTextYAddFactorArg = new float[15];
            this.infoStartTextSizeFactor = new float[15];
            this.isInfoStartTextQuaked = new bool[15];
            this.numStartInfoTexts = 0;
            this.infoStartTextLineType = new int[15];
            this.infoStopXposMod = new float[15];

            #region infoStartText

            // Every row starts with a full one-second timer, a 1.3 step, 0.8 size and line type 0;
            // UpdateCounter overwrites the step and size of the rows it builds. InitGraphics must
            // have run, since infoStopColor is allocated there.
            for (int i = 0; i < this.infoStartTextDisplayTime.Length; i++) {
                this.infoStartTextDisplayTime[i] = 1.0f;
                this.infoStartTextYAddFactorArg[i] = 1.3f;
                this.infoStartTextSizeFactor[i] = 0.8f;
                this.isInfoStartTextQuaked[i] = false;
                this.infoStartTextLineType[i] = 0;
                this.infoStopXposMod[i] = 0f;

                for (int j = 0; j < 3; j++) {
                    this.infoStopColor[i, j] = new ColorValue(1f, 1f, 1f, 1f);
                }
            }

            #endregion

            this.infoStopNumEmptyStars = 0;

            // Counting a press as already seen means a key still held from the menu does not hurry
            // the reveal; it must be released and pressed again.
            isWasAnyPressed = true;

        }

        /// <summary>
        /// StartInfoTextsAtFinish, counted in seconds, normal circumstances 1 sec for each text.
        /// </summary>
        public void StartInfoTextsAtFinish() {

            // Each finish screen starts by setting ScreenPass.alphaAddGoal to -0.3, and the key
            // handling in UpdateCounter raises it to 0.5 or 1 right after the call. finishedScreen
            // is not touched here; the caller sets the next screen.
            ScreenPass.alphaAddGoal = -0.3f;
            isStartInfo = false;
            isFinishInfo = true;

            this.isInfoStartTextsDisplayed = false;

            // Same reset as the start screen, with rows defaulting to three-column type 1, a 1.1
            // step and full size.
            this.infoStartTextCounter = 0;
            this.infoStartTextDisplayTime = new float[15];
            this.infoStartTextYAddFactorArg = new float[15];
            this.infoStartTextSizeFactor = new float[15];
            this.isInfoStartTextQuaked = new bool[15];
            this.numStartInfoTexts = 0;
            this.infoStartTextLineType = new int[15];
            this.infoStopXposMod = new float[15];

            #region infoStartText
            for (int i = 0; i < this.infoStartTextDisplayTime.Length; i++) {
                this.infoStartTextDisplayTime[i] = 1.0f;
                this.infoStartTextYAddFactorArg[i] = 1.1f;
                this.infoStartTextSizeFactor[i] = 1.0f;
                this.isInfoStartTextQuaked[i] = false;
                this.infoStartTextLineType[i] = 1;
                this.infoStopXposMod[i] = 0f;

                for (int j = 0; j < 3; j++) {
                    this.infoStopColor[i, j] = new ColorValue(1f, 1f, 1f, 1f);
                }
            }
            #endregion

            this.infoStopNumEmptyStars = 0;
        }

        #endregion

        #region counter update

        /// <summary>
        /// Update counter.
        /// </summary>
        /// <param name="ball">Ball.</param>
        /// <param name="currentLevel">Current level.</param>
        /// <param name="currentEvent">Current event.</param>
        /// <param name="currentCourse">Current course.</param>
        /// <param name="scoreObj">Score object.</param>
        /// <param name="player">Player.</param>
        /// <param name="joystick">Joystick.</param>
        /// <param name="mouse">Mouse.</param>
        /// <param name="lava">Lava.</param>
        /// <param name="xBalls">XBalls.</param>
        /// <param name="blanker">Blanker.</param>
        /// <param name="isLevelMode">Is level mode..</param>
        /// <param name="camera">Camera.</param>
        /// <param name="isIntro">Is intro screen.</param>
        public void UpdateCounter(
            PlayerBall ball,
            Track currentLevel, RaceEvent currentEvent, RaceArea currentCourse, Score scoreObj,
            PlayerData player,
            JoystickHandler joystick, MouseKeyboardHandler mouse,
            LavaMap lava, OtherBall[] xBalls,
            BlankScreen blanker,
            bool isLevelMode, Camera camera, bool isIntro, bool isEndOfLevel) {

            // Without a race event nothing is updated, not even the intro prompt.
            if (currentEvent == null) return;

            if (isLevelMode) {

                float minutes;
                float seconds;
                string timeStr = "";

                // In countdown races the whole seconds and the tenths digit form the time text.
                // Example: 12.37 s left gives 12 and (123 - 120) = 3, so "12.3"; a negative time
                // shows "0.0".
                if (currentEvent.GetRaceData().isCountDown) {

                    minutes = FMath.Floor(ball.rollinProp.levelTime);
                    seconds = FMath.Floor((ball.rollinProp.levelTime * 10.0f) - (FMath.Floor(ball.rollinProp.levelTime) * 10));
                    if (minutes < 0) {
                        minutes = 0;
                        seconds = 0;
                    }
                    timeStr = minutes.ToString("N0") + "." + seconds.ToString("N0");

                }

                // The placing table uses elapsed total time, or the remaining time clamped at zero
                // in countdown races.
                float tmpTime = ball.rollinProp.levelTimeTotal;

                if (currentEvent.GetRaceData().isCountDown) {
                    tmpTime = ball.rollinProp.levelTime;
                    if (tmpTime < 0) tmpTime = 0;
                }

                string timeTotalStr = CommonTasks.MinuteSecHundrethString(tmpTime);

                // One particular level shows the lava eruption percentage and cycles the
                // end-of-demo text by displayEndCreditsCounter: 5 to 20, 20 to 40 and 41 to 70
                // each select a pair of lines, and any other value, including the -1 set by
                // ResetAtLevelStart, selects the default pair.
                if (currentLevel.indexNum == 87804) {
                    timeStr = "Eruption:" + ((lava.lavaFraction) * 100.0f).ToString("N0") + "%";

                    if (displayEndCreditsCounter >= 5 & displayEndCreditsCounter < 20) {
                        textEndOfGame0.SetText("This is the end of the demo version");
                        textEndOfGame1.SetText("I hope you enjoyed playing the game");
                    } else if (displayEndCreditsCounter >= 20 & displayEndCreditsCounter < 40) {
                        textEndOfGame0.SetText("Keep going to get a nice star-award");
                        textEndOfGame1.SetText("There is a secret ball in the select ball-menu");
                    } else if (displayEndCreditsCounter >= 41 & displayEndCreditsCounter < 70) {
                        textEndOfGame0.SetText("Game written by Alex Marlow");
                        textEndOfGame1.SetText("Music by Robin Hale");
                    } else {
                        textEndOfGame0.SetText("Keep going!");
                        textEndOfGame1.SetText("You will recieve +10 stars at the finish");
                    }

                }

                // Time text is white unless the countdown rules below change it.
                timeColor = System.Drawing.Color.White;

                if (currentEvent.GetRaceData().isCountDown) {

                    // The award flag is consumed here: it starts a three-second green flash and is
                    // cleared so each award flashes only once.
                    if (ball.rollinProp.isTimeAwarded) {
                        timeFlashTime = 3f;
                        ball.rollinProp.isTimeAwarded = false;
                    }

                    // Under 15 s the time turns red. Between 5 and 15 s the green and blue parts
                    // follow FMath.Remainder of the flash counter, a pulse per second; under 5 s
                    // the pulse runs twice as fast and never lifts those parts above 0.5.
                    if (ball.rollinProp.levelTime < 15) { //Start flashing - is too short time.

                        timeColor = System.Drawing.Color.Red;

                        scoreFlashTimeCounter += dt;
                        if (ball.rollinProp.levelTime > 5) {
                            float tmpDt = FMath.Remainder(scoreFlashTimeCounter);
                            ColorValue tmpColv = new ColorValue(1.0f, 1.0f - tmpDt, 1.0f - tmpDt);
                            timeColor = System.Drawing.Color.FromArgb(tmpColv.ToArgb());

                        } else {
                            float tmpDt = FMath.Remainder(scoreFlashTimeCounter * 2.0f);
                            ColorValue tmpColv = new ColorValue(1.0f, 1.0f - (0.5f + tmpDt * 0.5f), 1.0f - (0.5f + tmpDt * 0.5f));
                            timeColor = System.Drawing.Color.FromArgb(tmpColv.ToArgb());
                        }

                    }

                    // Applied last, so an active green award flash overrides the red low-time
                    // warning.
                    if (timeFlashTime > 0) {

                        timeFlashTime -= dt;
                        float tmpDt = FMath.Remainder(timeFlashTime);
                        ColorValue tmpColv = new ColorValue(tmpDt, 1f, tmpDt);
                        timeColor = System.Drawing.Color.FromArgb(tmpColv.ToArgb());
                    }

                }

                // Stars earned on this frame's Stars screen; they are read in the same call when a
                // press moves on to the Essence screen.
                int numStarsForFirstPlace = 0;
                int numStarsForTimeAward = 0;
                int numStarsForStarsAward = 0;
                float numStarsAwarded = 0;

                float lowerPosStar = 0;

                infoStopNumEmptyStars = 0;

                #region infoField
                if (isFinishInfo) {

                    #region startField

                    // Rows are rebuilt from scratch every frame, so text and layout follow the
                    // current scores while the per-row timers keep their own progress.
                    int ns = 0;

                    if (finishedScreen == FinishedScreen.Placings) {

                        infoStartTextYAddFactorArg[ns] = 1.2f;
                        infoStartTextSizeFactor[ns] = 1.0f;
                        infoStartTextLineType[ns] = 0;

                        string completedString = "";
                        // The "x out of y" part appears only for events with more than one track.
                        if (currentEvent.tracks.Length > 1) {
                            completedString = (currentEvent.currentRaceTrackNum + 1).ToString() + " out of " + (currentEvent.tracks.Length).ToString() + " ";
                        }

                        // A race counts as completed only when both the time limit and the pick-up
                        // goal were met.
                        if (scoreObj.isTimeLimitCompleted & scoreObj.isStarsCompleted)
                            textStartInfo[ns++].SetText("Race " + completedString + "completed");
                        else
                            textStartInfo[ns++].SetText("Race " + completedString + "failed");

                        #region text for results

                        if (currentEvent.GetRaceData().numOpponents > 0) {

                            // Ranks all racers by one sort key: a finisher gets a large constant
                            // minus its total time, so faster is higher, and an unfinished
                            // opponent gets minus its remaining fraction, so it sorts below every
                            // finisher. Example: player 95 s, opponent A 90 s, B at 0.8 of the
                            // course gives C-95, C-90 and -0.2, ranked A, player, B. Index 0, the
                            // player, always uses its time.
                            int numRacers = GameSetup.numOtherBalls + 1;

                            float[] tmpSortArr = new float[numRacers];
                            int[] reversNums = new int[numRacers];
                            for (int i = 0; i < numRacers; i++) {
                                reversNums[i] = i;
                                if (i == 0) {

                                    if (ball.rollinProp.levelTimeTotal < 86400f) tmpSortArr[i] = 86400f - ball.rollinProp.levelTimeTotal;
                                    else tmpSortArr[i] = 0;

                                } else {
                                    if (xBalls[i - 1].rollinProp.isEndOfLevelReached) {
                                        if (xBalls[i - 1].rollinProp.levelTimeTotal < 86400f) tmpSortArr[i] = 86400f - xBalls[i - 1].rollinProp.levelTimeTotal;
                                        else tmpSortArr[i] = 0;
                                    } else {
                                        tmpSortArr[i] = -(1.0f - xBalls[i - 1].coasterPosition);
                                    }
                                }
                            }

                            // Array.Sort orders the keys ascending and moves reversNums with them;
                            // reversing only reversNums gives racer numbers from best to worst.
                            Array.Sort(tmpSortArr, reversNums);
                            Array.Reverse(reversNums);

                            String nameString;

                            for (int i = 0; i < numRacers; i++) {
                                // Places read 1st, 2nd, 3rd and then the number followed by "th".
                                if (i == 0)
                                    nameString = "1st";
                                else if (i == 1)
                                    nameString = "2nd";
                                else if (i == 2)
                                    nameString = "3rd";
                                else nameString = (i + 1).ToString() + "th";

                                infoStartTextSizeFactor[ns] = 0.6f;
                                infoStartTextYAddFactorArg[ns] = 0.7f;

                                if (reversNums[i] == 0) {

                                    // The finishing place is written back to the ball; the Stars
                                    // and Essence screens later read it.
                                    ball.raceFinishPosition = i + 1;

                                    textStopInfo[ns, 0].SetText(nameString);
                                    textStopInfo[ns, 1].SetText(player.name);
                                    if (scoreObj.isLevelCompleted) {
                                        textStopInfo[ns, 2].SetText(timeTotalStr);
                                        textStopInfo[ns, 2].SetText(ball.rollinProp.levelTimeTotalString);
                                    } else if (!scoreObj.isLevelCompleted)
                                        textStopInfo[ns, 2].SetText("race failed");

                                    infoStartTextLineType[ns] = 1;
                                    ns++;

                                } else {

                                    // Sorted numbers above 0 are opponents, shifted by one because
                                    // slot 0 of the sort was the player.
                                    int i_other = reversNums[i] - 1;

                                    xBalls[i_other].raceFinishPosition = i + 1;

                                    textStopInfo[ns, 0].SetText(nameString);
                                    textStopInfo[ns, 1].SetText(xBalls[i_other].name);
                                    if (xBalls[i_other].rollinProp.isEndOfLevelReached) {
                                        textStopInfo[ns, 2].SetText(xBalls[i_other].rollinProp.levelTimeTotalString);
                                    } else {
                                        // An opponent still racing shows "out of time" when the
                                        // player ran out in a countdown race, nothing when the
                                        // player failed otherwise, and else its remaining distance
                                        // in percent, so 0.73 of the course shows "27 to go".
                                        if (currentEvent.GetRaceData().isCountDown & !scoreObj.isTimeLimitCompleted)
                                            textStopInfo[ns, 2].SetText("out of time");
                                        else if (!scoreObj.isLevelCompleted)
                                            textStopInfo[ns, 2].SetText("");
                                        else textStopInfo[ns, 2].SetText(((1.0f - xBalls[i_other].coasterPosition) * 100.0f).ToString("N0") + " to go");

                                    }
                                    infoStartTextLineType[ns] = 1;
                                    ns++;

                                }
                            }
                        }

                        // A blank spacer row with a large step, then the out-of-time notice.
                        if (currentEvent.GetRaceData().isCountDown & !scoreObj.isTimeLimitCompleted) {
                            infoStartTextYAddFactorArg[ns] = 1.5f;
                            infoStartTextSizeFactor[ns] = 1.0f;
                            infoStartTextLineType[ns] = 0;
                            textStartInfo[ns++].SetText("");

                            infoStartTextYAddFactorArg[ns] = 1.2f;
                            infoStartTextSizeFactor[ns] = 1.0f;
                            infoStartTextLineType[ns] = 0;
                            textStartInfo[ns++].SetText("Out of time");

                        }


                        #endregion

                        // Pick-up summary after a spacer row, shown only when the race had
                        // pick-ups to collect.
                        if (currentEvent.GetRaceData().starsToPick > 0) {

                            infoStartTextYAddFactorArg[ns] = 1.5f;
                            infoStartTextSizeFactor[ns] = 1.0f;
                            infoStartTextLineType[ns] = 0;
                            textStartInfo[ns++].SetText("");

                            infoStartTextYAddFactorArg[ns] = 1.0f;
                            infoStartTextSizeFactor[ns] = 1.0f;
                            infoStartTextLineType[ns] = 0;
                            textStartInfo[ns++].SetText("Picked " + scoreObj.numStarsCollected + " out of " + currentEvent.GetRaceData().nStarsTotal + " crystals");

                        }

                    } else if (finishedScreen == FinishedScreen.Rankings) {

                        // Shows the leaderboard slice around the player: five places above and
                        // below, shifted inward at the ends. Example with 30 entries: the player
                        // at index 2 gives -3 to 7, moved to 0 to 10; at index 28 it gives 23 to
                        // 33, moved back by 4 to 19 to 29.
                        infoStartTextYAddFactorArg[ns] = 1.2f;
                        infoStartTextSizeFactor[ns] = 1.0f;
                        infoStartTextLineType[ns] = 0;

                        textStartInfo[ns].SetText("Total rankings leaderboard");
                        ns++;

                        int deltaRankings = 5;
                        int thisPos = Opponent.PlayerIndex(player.opponents);
                        int fromPos = thisPos - deltaRankings;
                        int toPos = thisPos + deltaRankings;

                        if (fromPos < 0) {
                            toPos -= fromPos;
                            fromPos -= fromPos;
                        }

                        if (toPos >= player.opponents.Length) {
                            fromPos -= toPos - player.opponents.Length + 1;
                            toPos -= toPos - player.opponents.Length + 1;
                        }

                        // Header row; like the entries it uses the ranking layout (type 4).
                        textStopInfo[ns, 0].SetText("Rank");
                        textStopInfo[ns, 1].SetText("");
                        textStopInfo[ns, 2].SetText("Name");
                        infoStartTextSizeFactor[ns] = 0.6f;
                        infoStartTextYAddFactorArg[ns] = 1.0f;
                        infoStartTextLineType[ns] = 4;
                        ns++;

                        for (int i = fromPos; i <= toPos; i++) {

                            // Rank change is the difference between the new and old list index: a
                            // smaller index means the racer rose and shows green with "<" and a
                            // negative number such as "< -2", a larger one shows red, for example
                            // "> +3".
                            string changeRank = "";
                            this.infoStopColor[ns, 1] = new ColorValue(1f, 1f, 1f);
                            if (player.opponents[i].arrayIndex < player.opponents[i].oldArrayIndex) {
                                this.infoStopColor[ns, 1] = new ColorValue(0, 1f, 0);
                                changeRank = "< " + (player.opponents[i].arrayIndex - player.opponents[i].oldArrayIndex).ToString();

                            } else if (player.opponents[i].arrayIndex > player.opponents[i].oldArrayIndex) {
                                this.infoStopColor[ns, 1] = new ColorValue(1f, 0, 0);
                                changeRank = "> +" + (player.opponents[i].arrayIndex - player.opponents[i].oldArrayIndex).ToString();
                            }


                            // The top entry reads "prime" and the bottom entry "last" instead of
                            // numbers.
                            string placeRank = (i + 1).ToString();
                            if (i == 0) placeRank = "prime";
                            else if (i == (player.opponents.Length - 1)) placeRank = "last";

                            string nameRank = player.opponents[i].name;
                            // The player's row uses the player's own name and a larger 0.8 size so
                            // it stands out.
                            if (i == thisPos) {
                                nameRank = player.name;
                            }

                            textStopInfo[ns, 0].SetText(placeRank);
                            textStopInfo[ns, 1].SetText(changeRank);
                            textStopInfo[ns, 2].SetText(nameRank);
                            infoStartTextSizeFactor[ns] = 0.6f;
                            if (i == thisPos) infoStartTextSizeFactor[ns] = 0.8f;
                            infoStartTextYAddFactorArg[ns] = 0.7f;
                            infoStartTextLineType[ns] = 4;
                            ns++;
                        }

                    } else if (finishedScreen == FinishedScreen.Stars) {

                        // Outline slots are the most stars the race can give: the placing stars,
                        // plus the gold time bonus and the pick-up bonus where those goals exist.
                        infoStopNumEmptyStars += currentEvent.GetRaceData().starsForFirstPlace;

                        if (currentEvent.GetRaceData().timeToBeatGold > 0)
                            infoStopNumEmptyStars += currentEvent.GetRaceData().scoreGoldTime;

                        if (currentEvent.GetRaceData().starsToPickGold > 0)
                            infoStopNumEmptyStars += currentEvent.GetRaceData().starsPickedGoldScore;

                        int m = 0;
                        float n_factor = 1.0f;
                        int n = 0;

                        // Spacer row that leaves room at the top for the star outlines.
                        infoStartTextYAddFactorArg[ns] = 2.5f;
                        infoStartTextSizeFactor[ns] = 1.1f;
                        infoStartTextLineType[ns] = 0;
                        textStartInfo[ns++].SetText("");

                        if (scoreObj.isStarsCompleted & scoreObj.isTimeLimitCompleted) {

                            infoStartTextYAddFactorArg[ns] = 0.9f;
                            infoStartTextSizeFactor[ns] = 0.9f;
                            infoStartTextLineType[ns] = 0;
                            textStartInfo[ns].SetText(""); ns++;

                            if (currentEvent.GetRaceData().numOpponents > 0) {

                                string placeInStr = "";
                                int extraStarsForPrimeAward = 0;

                                if (ball.raceFinishPosition == 1) {
                                    placeInStr = "st";

                                } else if (ball.raceFinishPosition == 2) {
                                    placeInStr = "nd";

                                } else if (ball.raceFinishPosition == 3) {
                                    placeInStr = "rd";

                                } else placeInStr = "th";

                                // Placing stars count down by finishing place and stop at zero.
                                // Example: with 3 stars for first place, 2nd place earns 2 and 4th
                                // earns 0.
                                extraStarsForPrimeAward = currentEvent.GetRaceData().starsForFirstPlace - ball.raceFinishPosition + 1;
                                if (extraStarsForPrimeAward < 0) extraStarsForPrimeAward = 0;

                                infoStartTextYAddFactorArg[ns] = 1.5f;
                                infoStartTextSizeFactor[ns] = 3f;
                                infoStartTextLineType[ns] = 2;
                                textStopInfo[ns, 0].SetText(ball.raceFinishPosition.ToString());
                                textStopInfo[ns, 1].SetText(placeInStr);
                                textStopInfo[ns, 2].SetText("place");
                                ns++;

                                numStarsForFirstPlace = extraStarsForPrimeAward;

                                // Each star row stores its horizontal centre: with k outline
                                // slots, slot n is centred at 1/(2k) + n/k, so with 5 slots they
                                // sit at 0.1, 0.3, 0.5, 0.7 and 0.9. The slot counter n carries on
                                // through the placing, time and pick-up stars, so all earned stars
                                // fill the slots from the left.
                                for (int i = 0; i < extraStarsForPrimeAward; i++) {

                                    lowerPosStar = 1.0f / (float)infoStopNumEmptyStars;
                                    infoStartTextYAddFactorArg[ns] = lowerPosStar / 2f + (float)n * lowerPosStar;
                                    infoStartTextSizeFactor[ns] = 2.5f;
                                    infoStartTextLineType[ns] = 3;
                                    textStartInfo[ns].SetText(""); ns++;
                                    n++;
                                }

                            } else {

                                // Races without opponents award the full placing stars once
                                // completed.
                                infoStartTextYAddFactorArg[ns] = 1.8f;
                                infoStartTextSizeFactor[ns] = 2.5f;
                                infoStartTextLineType[ns] = 2;
                                textStopInfo[ns, 0].SetText("Finished");
                                textStopInfo[ns, 1].SetText("");
                                textStopInfo[ns, 2].SetText("skill-race");
                                ns++;

                                int finalNumStars = 0;
                                finalNumStars = currentEvent.GetRaceData().starsForFirstPlace;

                                numStarsForFirstPlace = finalNumStars;

                                for (int i = 0; i < finalNumStars; i++) {
                                    m = (i + 1) / 2;
                                    n_factor = (float)Math.Pow(-1.0f, (double)i);

                                    lowerPosStar = 1.0f / (float)infoStopNumEmptyStars;
                                    infoStartTextYAddFactorArg[ns] = lowerPosStar / 2f + (float)n * lowerPosStar;
                                    infoStartTextSizeFactor[ns] = 2.5f;
                                    infoStartTextLineType[ns] = 3;
                                    textStartInfo[ns].SetText(""); ns++;
                                    n++;
                                }
                            }




                        } else {

                            // Failed race: the caption names what failed, time, pick-ups or both.
                            infoStartTextYAddFactorArg[ns] = 1.5f;
                            infoStartTextSizeFactor[ns] = 2.5f;
                            infoStartTextLineType[ns] = 2;
                            textStopInfo[ns, 0].SetText("Failed");
                            textStopInfo[ns, 1].SetText("");
                            string tmpStrScore = "something";
                            if (!scoreObj.isTimeLimitCompleted &
                                 scoreObj.isStarsCompleted) tmpStrScore = "Time";
                            else if (scoreObj.isTimeLimitCompleted &
                                 !scoreObj.isStarsCompleted) tmpStrScore = "Pickup";
                            else if (!scoreObj.isTimeLimitCompleted &
                                 !scoreObj.isStarsCompleted) tmpStrScore = "Time and pickup";
                            textStopInfo[ns, 2].SetText(tmpStrScore);
                            ns++;

                            // When more tracks of the series remain, extra rows say the player is
                            // out of the rest of the series.
                            if (currentEvent.currentRaceTrackNum < currentEvent.tracks.Length - 1) {
                                infoStartTextYAddFactorArg[ns] = 2.0f;
                                infoStartTextSizeFactor[ns] = 1.1f;
                                infoStartTextLineType[ns] = 0;
                                textStartInfo[ns].SetText(""); ns++;
                                infoStartTextYAddFactorArg[ns] = 1.1f;
                                infoStartTextSizeFactor[ns] = 1.0f;
                                infoStartTextLineType[ns] = 0;
                                textStartInfo[ns].SetText("Disqualified from series"); ns++;
                                infoStartTextYAddFactorArg[ns] = 0.5f;
                                infoStartTextSizeFactor[ns] = 0.5f;
                                infoStartTextLineType[ns] = 0;
                                textStartInfo[ns].SetText("Failing a race in a series disqualifies"); ns++;
                                infoStartTextYAddFactorArg[ns] = 0.5f;
                                infoStartTextSizeFactor[ns] = 0.5f;
                                infoStartTextLineType[ns] = 0;
                                textStartInfo[ns].SetText("from the remaining races"); ns++;
                            }
                        }

                        // Gold time test: in countdown races the remaining time must be at least
                        // the target, otherwise the elapsed time must be at most the target.
                        // Example: 12 s left against a target of 10 in a countdown race earns the
                        // bonus.
                        if (scoreObj.isLevelCompleted &
                            currentEvent.GetRaceData().timeToBeatGold > 0
                            & (currentEvent.GetRaceData().isCountDown &
                            ball.rollinProp.levelTime >= currentEvent.GetRaceData().timeToBeatGold
                            | !currentEvent.GetRaceData().isCountDown &
                            ball.rollinProp.levelTime <= currentEvent.GetRaceData().timeToBeatGold)) {
                            //Level completed and gold time has been reached!
                            int xStars = currentEvent.GetRaceData().scoreGoldTime;
                            numStarsForTimeAward = xStars;

                            infoStartTextYAddFactorArg[ns] = 0f;
                            infoStartTextSizeFactor[ns] = 2.0f;
                            infoStartTextLineType[ns] = 2;
                            // Step 0 keeps the layout on the same row, so a pick-up bonus heading
                            // that follows shares it; the -0.3 shift places this one on the left.
                            infoStopXposMod[ns] = -0.3f;
                            textStopInfo[ns, 0].SetText("Time");
                            textStopInfo[ns, 1].SetText("");
                            textStopInfo[ns, 2].SetText("bonus");
                            ns++;

                            m = (n + 1) / 2;
                            n_factor = (float)Math.Pow(-1.0f, (double)n);



                            for (int i = 0; i < xStars; i++) {

                                lowerPosStar = 1.0f / (float)infoStopNumEmptyStars;
                                infoStartTextYAddFactorArg[ns] = lowerPosStar / 2f + (float)n * lowerPosStar;
                                infoStartTextSizeFactor[ns] = 2.5f;
                                infoStartTextLineType[ns] = 3;
                                textStartInfo[ns].SetText(""); ns++;
                                n++;
                            }


                        }

                        // Pick-up bonus needs a completed race, a gold pick-up goal above zero and
                        // at least that many pick-ups collected; its heading sits 0.3 to the
                        // right.
                        if (scoreObj.isLevelCompleted & (scoreObj.numStarsCollected >= currentEvent.GetRaceData().starsToPickGold
                            & currentEvent.GetRaceData().starsToPickGold > 0)) {
                            //Level completed and enough stars picked!
                            int xStars = currentEvent.GetRaceData().starsPickedGoldScore;
                            numStarsForStarsAward = xStars;

                            infoStartTextYAddFactorArg[ns] = 0f;
                            infoStartTextSizeFactor[ns] = 2.0f;
                            infoStartTextLineType[ns] = 2;
                            infoStopXposMod[ns] = 0.3f;
                            textStopInfo[ns, 0].SetText("Pickup");
                            textStopInfo[ns, 1].SetText("");
                            textStopInfo[ns, 2].SetText("bonus");
                            ns++;

                            m = (n + 1) / 2;
                            n_factor = (float)Math.Pow(-1.0f, (double)n);


                            for (int i = 0; i < xStars; i++) {

                                lowerPosStar = 1.0f / (float)infoStopNumEmptyStars;
                                infoStartTextYAddFactorArg[ns] = lowerPosStar / 2f + (float)n * lowerPosStar;
                                infoStartTextSizeFactor[ns] = 2.5f;
                                infoStartTextLineType[ns] = 3;
                                textStartInfo[ns].SetText(""); ns++;
                                n++;
                            }
                        }

                    } else if (finishedScreen == FinishedScreen.Essence
                        | finishedScreen == FinishedScreen.Quiting) {

                        // Essence breakdown in three counted lines. Here numStarsAwarded holds the
                        // essence counted so far, which becomes the "Total earned" figure.
                        infoStartTextYAddFactorArg[ns] = 1.5f;
                        infoStartTextSizeFactor[ns] = 1.0f;
                        infoStartTextLineType[ns] = 0;
                        textStartInfo[ns++].SetText("Elemental essence");

                        float essenceWonCompleted = 0;

                        if (scoreObj.isLevelCompleted)
                            essenceWonCompleted += currentEvent.GetRaceData().essenceAwardedCompleted;

                        float tmpEssenceWonCompleted = essenceWonCompleted;
                        // Counts the completion reward out of its line and into the total: the
                        // line shows the full amount times (1 - counter), floored at 0, and the
                        // total gains what was removed. Example: 200 with the counter at 0.25
                        // shows 150 and adds 50. The count sound plays once per line.
                        if (infoEECounter > 0) {
                            essenceWonCompleted -= tmpEssenceWonCompleted * (infoEECounter);
                            if (essenceWonCompleted < 0) essenceWonCompleted = 0;
                            numStarsAwarded += tmpEssenceWonCompleted - essenceWonCompleted;

                            if (!isScoreCountSoundPlayed0 & tmpEssenceWonCompleted > 0) {
                                //Sound
                                SoundHandler.Volume(SoundHandler.SoundType.scoreCount, 80);
                                SoundHandler.PlaySound(SoundHandler.SoundType.scoreCount);
                                isScoreCountSoundPlayed0 = true;
                            }
                        }

                        infoStartTextYAddFactorArg[ns] = 1.8f;
                        infoStartTextSizeFactor[ns] = 0.8f;
                        textStopInfo[ns, 0].SetText("");
                        if (scoreObj.isLevelCompleted) {
                            textStopInfo[ns, 1].SetText("Finished:");
                        } else {
                            textStopInfo[ns, 1].SetText("Failed:");
                        }
                        textStopInfo[ns, 2].SetText(essenceWonCompleted.ToString("N0"));
                        infoStartTextLineType[ns] = 1;
                        ns++;

                        // Place winnings count the same way, starting when the counter passes 1.
                        float essenceWonPlace = 0;
                        if (scoreObj.isLevelCompleted)
                            essenceWonPlace += ball.updates.CalcWinPositionAddEssence(ball, xBalls);

                        float tmpEssenceWonPlace = essenceWonPlace;
                        if (infoEECounter > 1) {
                            essenceWonPlace -= tmpEssenceWonPlace * (infoEECounter - 1);
                            if (essenceWonPlace < 0) essenceWonPlace = 0;
                            numStarsAwarded += tmpEssenceWonPlace - essenceWonPlace;

                            if (!isScoreCountSoundPlayed1 & tmpEssenceWonPlace > 0) {
                                //Sound
                                SoundHandler.Volume(SoundHandler.SoundType.scoreCount, 80);
                                SoundHandler.PlaySound(SoundHandler.SoundType.scoreCount);
                                isScoreCountSoundPlayed1 = true;
                            }
                        }


                        infoStartTextYAddFactorArg[ns] = 0.7f;
                        if (currentEvent.GetRaceData().numOpponents == 0)
                            infoStartTextYAddFactorArg[ns] = 2.0f;
                        infoStartTextSizeFactor[ns] = 0.8f;
                        textStopInfo[ns, 0].SetText("");
                        textStopInfo[ns, 1].SetText("Winnings:");
                        textStopInfo[ns, 2].SetText(essenceWonPlace.ToString("N0"));
                        infoStartTextLineType[ns] = 1;
                        ns++;

                        // Lists opponents who finished behind as "Ahead of" and those ahead as
                        // "Beaten by". A name is added only while the list plus that name stays
                        // under 46 characters; the first name that does not fit adds ", ..." once.
                        string whoInfoAhead = "";
                        string whoInfoBehind = "";
                        int whoInAhead = 0;
                        int whoInBehind = 0;
                        bool isWhoInAheadExceeded = false;
                        bool isWhoInBehindExceeded = false;

                        if (currentEvent.GetRaceData().numOpponents > 0) {
                            if (scoreObj.isLevelCompleted) {
                                for (int i = 0; i < currentEvent.GetRaceData().numOpponents; i++) {
                                    if (xBalls[i].raceFinishPosition > ball.raceFinishPosition) {
                                        if ((whoInfoAhead + xBalls[i].name).Length < 46) {
                                            if (whoInAhead > 0) whoInfoAhead += ", ";
                                            whoInAhead++;
                                            whoInfoAhead += xBalls[i].name;
                                        } else if (!isWhoInAheadExceeded) {
                                            whoInfoAhead += ", ...";
                                            isWhoInAheadExceeded = true;
                                        }

                                    } else {
                                        if ((whoInfoBehind + xBalls[i].name).Length < 46) {
                                            if (whoInBehind > 0) whoInfoBehind += ", ";
                                            whoInBehind++;
                                            whoInfoBehind += xBalls[i].name;
                                        } else if (!isWhoInBehindExceeded) {
                                            whoInfoBehind += ", ...";
                                            isWhoInBehindExceeded = true;
                                        }
                                    }
                                }
                                if (whoInAhead == 0) whoInfoAhead = "";
                                else {
                                    whoInfoAhead = "Ahead of: " + whoInfoAhead;
                                }
                                if (whoInBehind == 0) whoInfoBehind = "";
                                else whoInfoBehind = "Beaten by: " + whoInfoBehind;
                            } else {
                                whoInfoAhead = "-- race failed --";
                                whoInfoBehind = "-- race failed --";
                            }

                            infoStartTextYAddFactorArg[ns] = 1.3f;
                            infoStartTextSizeFactor[ns] = 0.4f;
                            textStopInfo[ns, 0].SetText("");
                            textStopInfo[ns, 1].SetText(whoInfoAhead);
                            textStopInfo[ns, 2].SetText("");
                            infoStartTextLineType[ns] = 1;
                            ns++;
                        }

                        // Losses count toward zero from their full value once the counter passes
                        // 2; the clamp stops at 0 from above, which matches a negative amount, and
                        // the total drops by each removed part. Example: -60 at counter 2.5 shows
                        // -30 and lowers the total by 30.
                        float totalLosses = 0;
                        if (scoreObj.isLevelCompleted)
                            totalLosses = ball.updates.CalcWinPositionSubEssence(player, ball, xBalls);

                        float tmpTotalLosses = totalLosses;
                        if (infoEECounter > 2) {
                            totalLosses -= tmpTotalLosses * (infoEECounter - 2);
                            if (totalLosses > 0) totalLosses = 0;
                            numStarsAwarded += tmpTotalLosses - totalLosses;

                            if (!isScoreCountSoundPlayed2 & Math.Abs(tmpTotalLosses) > 0) {
                                //Sound
                                SoundHandler.Volume(SoundHandler.SoundType.scoreCount, 80);
                                SoundHandler.PlaySound(SoundHandler.SoundType.scoreCount);
                                isScoreCountSoundPlayed2 = true;
                            }
                        }

                        infoStartTextYAddFactorArg[ns] = 0.7f;
                        if (currentEvent.GetRaceData().numOpponents == 0)
                            infoStartTextYAddFactorArg[ns] = 2.5f;
                        infoStartTextSizeFactor[ns] = 0.8f;
                        textStopInfo[ns, 0].SetText("");
                        textStopInfo[ns, 1].SetText("Losses:");
                        textStopInfo[ns, 2].SetText(totalLosses.ToString("N0"));
                        infoStartTextLineType[ns] = 1;
                        ns++;

                        if (currentEvent.GetRaceData().numOpponents > 0) {
                            infoStartTextYAddFactorArg[ns] = 1.8f;
                            infoStartTextSizeFactor[ns] = 0.4f;
                            textStopInfo[ns, 0].SetText("");
                            textStopInfo[ns, 1].SetText(whoInfoBehind);
                            textStopInfo[ns, 2].SetText("");
                            infoStartTextLineType[ns] = 1;
                            ns++;
                        }

                        // The count starts only after every row has been revealed and stops at 3,
                        // the end of the third line.
                        if (isInfoStartTextsDisplayed) {
                            infoEECounter += dt;
                            if (infoEECounter > 3) {
                                infoEECounter = 3;
                            }
                        }

                        infoStartTextYAddFactorArg[ns] = 2.0f;
                        infoStartTextSizeFactor[ns] = 2.0f;
                        // The total shown is never below zero.
                        if (numStarsAwarded < 0) numStarsAwarded = 0;
                        if (scoreObj.isLevelCompleted) {
                            infoStartTextLineType[ns] = 2;
                            textStopInfo[ns, 0].SetText(numStarsAwarded.ToString("N0"));
                            textStopInfo[ns, 1].SetText("");
                            textStopInfo[ns++, 2].SetText("Total earned");
                        } else {
                            infoStartTextYAddFactorArg[ns] = 1.8f;
                            infoStartTextSizeFactor[ns] = 1.0f;
                            infoStartTextLineType[ns] = 0;
                            textStartInfo[ns++].SetText("No essence earned");
                        }

                        infoStartTextYAddFactorArg[ns] = 1.1f;
                        infoStartTextSizeFactor[ns] = 1.0f;
                        infoStartTextLineType[ns] = 0;
                        textStartInfo[ns++].SetText("");
                    }

                    // Row count of this frame; the reveal logic and DisplayStartStopInfo both use
                    // it.
                    numStartInfoTexts = ns;

                    // A press during the reveal sets the hurry flag, doubling every reveal rate
                    // below.
                    float addFactor = 1.0f;
                    if (isHurryDisplayTexts) {
                        addFactor = 2.0f;
                    }

                    int nStartCounter = 0;
                    // Decays the timers of all revealed rows at a screen-dependent rate and counts
                    // the ones that have reached zero. Rates per second: 0.6 on Stars, 1.6 on
                    // Placings and Rankings, 1.2 on start info, 1 otherwise, all doubled when
                    // hurried and 0.1 once everything is shown.
                    for (int i = 0; i <= infoStartTextCounter; i++) {
                        if (isInfoStartTextsDisplayed) infoStartTextDisplayTime[i] -= dt * 0.1f;
                        else {
                            if (isFinishInfo & finishedScreen == FinishedScreen.Stars) infoStartTextDisplayTime[i] -= dt * 0.6f * addFactor;
                            else if (isFinishInfo & (finishedScreen == FinishedScreen.Rankings | finishedScreen == FinishedScreen.Placings))
                                infoStartTextDisplayTime[i] -= dt * 1.6f * addFactor;
                            else if (isStartInfo) infoStartTextDisplayTime[i] -= dt * 1.2f * addFactor;
                            else infoStartTextDisplayTime[i] -= dt * addFactor;
                        }
                        if (infoStartTextDisplayTime[i] < 0.0f) {
                            infoStartTextDisplayTime[i] = 0.0f;
                            nStartCounter++;
                        }
                    }
                    // The next row starts when the newest row is halfway (timer 0.5), or at 0.9 on
                    // a failed finish, so failure rows appear faster. Example: at 1.6 per second a
                    // row waits 0.5 / 1.6, about 0.31 s.
                    if (infoStartTextCounter < numStartInfoTexts) {
                        if (infoStartTextDisplayTime[infoStartTextCounter] <= 0.5f
                             | isFinishInfo & !scoreObj.isLevelCompleted
                            & infoStartTextDisplayTime[infoStartTextCounter] <= 0.9f) {
                            infoStartTextCounter++;
                            if (infoStartTextCounter > numStartInfoTexts)
                                infoStartTextCounter = numStartInfoTexts;
                        }
                    }

                    // Once as many timers are at zero as there are rows, the screen counts as
                    // fully shown.
                    if (nStartCounter >= numStartInfoTexts) {
                        isInfoStartTextsDisplayed = true;
                    }

                    // While rows are still revealing, a fresh press hurries and jumps the counter
                    // to the last row, so all remaining rows animate together at double speed;
                    // holding the key does nothing more until it is released.
                    if (!isInfoStartTextsDisplayed) {
                        if (joystick.IsAnyButtonPressed() |
                             mouse.IsAnyButtonPressed() |
                             KeyboardHandler.IsAnyKeyPressed()) {
                            if (!isWasAnyPressed) {
                                isHurryDisplayTexts = true; //Set true to display faster
                                infoStartTextCounter = numStartInfoTexts;
                                isWasAnyPressed = true;
                            }
                        } else isWasAnyPressed = false;
                    }

                    if (isInfoStartTextsDisplayed) {

                        // Shimmer sweep: textLine runs from -n to 6n over each 2.5 s cycle of the
                        // game clock, so for about one seventh of the cycle it passes over the
                        // rows and lifts the timers of three adjacent rows by 0.2 per second,
                        // briefly enlarging and fading them before the 0.1 decay brings them back.
                        // Star rows are skipped. Example: 5 rows at a remainder of 0.2 gives 2,
                        // touching rows 2 to 4.
                        int textLine = (int)(FMath.Remainder(timeSecs * 0.4f) * numStartInfoTexts * 7.0f - numStartInfoTexts);
                        int textLine1 = textLine + 1;
                        int textLine2 = textLine + 2;

                        if ((textLine) < numStartInfoTexts & (textLine) >= 0) {
                            if (infoStartTextLineType[textLine] != 3) {
                                infoStartTextDisplayTime[textLine] += dt * 0.2f;
                            }
                        }
                        if ((textLine1) < numStartInfoTexts & (textLine1) >= 0) {
                            if (infoStartTextLineType[textLine1] != 3) {
                                infoStartTextDisplayTime[textLine1] += dt * 0.2f;
                            }
                        }
                        if ((textLine2) < numStartInfoTexts & (textLine2) >= 0) {
                            if (infoStartTextLineType[textLine2] != 3) {
                                infoStartTextDisplayTime[textLine2] += dt * 0.2f;
                            }
                        }

                        // The continue prompt is hidden on the Quiting screen.
                        if (finishedScreen != FinishedScreen.Quiting & isInfoStartTextsDisplayed)
                            textPressToContinue.SetText("Press any key or button to continue");
                        else textPressToContinue.SetText("");

                        // After everything is shown, a fresh press moves to the next screen;
                        // isWasAnyPressed stops a held key from skipping several screens.
                        if (joystick.IsAnyButtonPressed() |
                             mouse.IsAnyButtonPressed() |
                             KeyboardHandler.IsAnyKeyPressed()) {

                            if (isInfoStartTextsDisplayed) {
                                if (!isWasAnyPressed) {
                                    isHurryDisplayTexts = false; //Set back to normal

                                    // Essence to Quiting: the level closes in one second behind
                                    // the blanker. The essence paid uses the full amounts, not the
                                    // counted-up display, and is paid once, because the Quiting
                                    // screen has no action on a press.
                                    if (finishedScreen == FinishedScreen.Essence) {
                                        finishedScreen = FinishedScreen.Quiting;
                                        quitLevelIn = 1;
                                        blanker.StartBlanking(this, 1);

                                        float totalEssenceWon = currentEvent.GetRaceData().essenceAwardedCompleted
                                            + ball.updates.CalcWinPositionAddEssence(ball, xBalls)
                                            + ball.updates.CalcWinPositionSubEssence(player, ball, xBalls);
                                        // A failed race pays no essence, even though the losses
                                        // line may have been shown.
                                        if (!scoreObj.isLevelCompleted) totalEssenceWon = 0;
                                        scoreObj.totalEssenceWonAtEventEnd = totalEssenceWon;
                                        player.essence += totalEssenceWon;

                                    } else if (finishedScreen == FinishedScreen.Stars) {
                                        // Stars to Essence: restarts the screen, the count and the
                                        // four count sounds, then pays only stars above the best
                                        // already recorded for this race, so replays do not pay
                                        // twice. Example: 2 placing stars recorded and 3 earned
                                        // now adds 1; earning 1 now adds nothing.
                                        StartInfoTextsAtFinish();
                                        ScreenPass.alphaAddGoal = 1f;
                                        infoEECounter = 0;
                                        finishedScreen = FinishedScreen.Essence;

                                        isScoreCountSoundPlayed0 = false;
                                        isScoreCountSoundPlayed1 = false;
                                        isScoreCountSoundPlayed2 = false;
                                        isScoreCountSoundPlayed3 = false;

                                        int lastNumStarsForFirstPlace = player.CheckForStarsAwardedPlacing(currentEvent.GetRaceData().indexNum);
                                        int lastNumStarsForTimeAward = player.CheckForStarsAwardedTimeBonus(currentEvent.GetRaceData().indexNum);
                                        int lastNumStarsForStarsAward = player.CheckForStarsAwardedPickupBonus(currentEvent.GetRaceData().indexNum);

                                        if (numStarsForFirstPlace > lastNumStarsForFirstPlace)
                                            player.totalStars += numStarsForFirstPlace - lastNumStarsForFirstPlace;

                                        if (numStarsForTimeAward > lastNumStarsForTimeAward)
                                            player.totalStars += numStarsForTimeAward - lastNumStarsForTimeAward;

                                        if (numStarsForStarsAward > lastNumStarsForStarsAward)
                                            player.totalStars += numStarsForStarsAward - lastNumStarsForStarsAward;

                                        // The stored counts never fall below those recorded
                                        // before.
                                        player.SetStarsAwarded(currentEvent.GetRaceData().indexNum,
                                                                numStarsForFirstPlace, numStarsForStarsAward, numStarsForTimeAward);

                                    } else if (finishedScreen == FinishedScreen.Placings) {
                                        // Placings goes to Rankings only when the race had
                                        // opponents, updating the player's opponent list from the
                                        // race first; otherwise it goes straight to Stars.
                                        StartInfoTextsAtFinish();
                                        ScreenPass.alphaAddGoal = 0.5f;
                                        if (currentEvent.GetRaceData().numOpponents > 0) {
                                            finishedScreen = FinishedScreen.Rankings;
                                            player.opponents = Opponent.UpdateOpponentlist(player.opponents, xBalls,
                                                                currentEvent.GetRaceData().numOpponents, ball);
                                        } else {
                                            finishedScreen = FinishedScreen.Stars;
                                        }

                                    } else if (finishedScreen == FinishedScreen.Rankings) {
                                        StartInfoTextsAtFinish();
                                        ScreenPass.alphaAddGoal = 0.5f;
                                        finishedScreen = FinishedScreen.Stars;

                                    }

                                    // Marks the press as handled so the next screen waits for a
                                    // release.
                                    isWasAnyPressed = true;
                                }
                            }

                        } else {
                            isWasAnyPressed = false;
                        }

                    }
                    #endregion
                }//end of isFinishInfo

                // Start screen rows are built from the race data each frame and scaled by 0.7.
                if (isStartInfo) {

                    int ns = 0;
                    float infoFactor = 0.7f;

                    if (currentEvent.tracks.Length > 1) {

                        infoStartTextYAddFactorArg[ns] = infoFactor * 1.8f;
                        infoStartTextSizeFactor[ns] = infoFactor;
                        textStartInfo[ns].SetText("Race " + (currentEvent.currentRaceTrackNum + 1).ToString()
                                                     + " out of " + (currentEvent.tracks.Length).ToString());
                        ns++;
                    }

                    // Placing stars text: with at least 3 opponents and exactly 3 stars it
                    // mentions the podium; 1 or 2 stars name the places; otherwise the last paid
                    // place is the smaller of opponents and stars. Example: 5 stars and 2
                    // opponents gives "Down to 2nd place earns stars".
                    if (currentEvent.GetRaceData().numOpponents > 0 & currentEvent.GetRaceData().starsForFirstPlace > 0) {

                        if (currentEvent.GetRaceData().numOpponents >= 3 &
                             currentEvent.GetRaceData().starsForFirstPlace == 3) {
                            infoStartTextYAddFactorArg[ns] = infoFactor * 1.4f;
                            infoStartTextSizeFactor[ns] = infoFactor;
                            textStartInfo[ns++].SetText("Podium finish earns stars");

                        } else if (currentEvent.GetRaceData().starsForFirstPlace > 0) {

                            if (currentEvent.GetRaceData().starsForFirstPlace == 1) {
                                infoStartTextYAddFactorArg[ns] = infoFactor * 1.4f;
                                infoStartTextSizeFactor[ns] = infoFactor;
                                textStartInfo[ns++].SetText("1st place earns a star");

                            } else if (currentEvent.GetRaceData().starsForFirstPlace == 2) {
                                infoStartTextYAddFactorArg[ns] = infoFactor * 1.4f;
                                infoStartTextSizeFactor[ns] = infoFactor;
                                textStartInfo[ns++].SetText("1st and 2nd place earns stars");

                            } else {
                                int nt = Math.Min(currentEvent.GetRaceData().numOpponents,
                                                   currentEvent.GetRaceData().starsForFirstPlace);

                                string thS = "th";
                                if (nt == 1) thS = "st";
                                if (nt == 2) thS = "nd";
                                if (nt == 3) thS = "rd";

                                infoStartTextYAddFactorArg[ns] = infoFactor * 1.4f;
                                infoStartTextSizeFactor[ns] = infoFactor;
                                textStartInfo[ns++].SetText("Down to " + (nt).ToString() + thS + " place earns stars");

                            }

                        }
                    }

                    if (currentEvent.GetRaceData().laps > 1) {

                        infoStartTextYAddFactorArg[ns] = infoFactor * 1.4f;
                        infoStartTextSizeFactor[ns] = infoFactor;
                        textStartInfo[ns++].SetText("Complete " + (currentEvent.GetRaceData().laps).ToString() + " laps");
                    }

                    if (currentEvent.GetRaceData().starsToPick > 0) {
                        infoStartTextYAddFactorArg[ns] = infoFactor * 1.4f;
                        infoStartTextSizeFactor[ns] = infoFactor;
                        textStartInfo[ns++].SetText("Collect " + (currentEvent.GetRaceData().starsToPick).ToString() + " pick-ups or fail");
                    }

                    if (currentEvent.GetRaceData().isCountDown) {
                        infoStartTextYAddFactorArg[ns] = infoFactor * 1.4f;
                        infoStartTextSizeFactor[ns] = infoFactor;
                        textStartInfo[ns++].SetText("Reach finish before timer reaches zero or fail");
                    }

                    // A heading for the bonus goals; it also adds space below the row before it.
                    if (currentEvent.GetRaceData().timeToBeatGold > 0 | currentEvent.GetRaceData().starsToPickGold > 0) {

                        if (ns > 0) infoStartTextYAddFactorArg[ns - 1] += infoFactor * 0.4f;

                        infoStartTextYAddFactorArg[ns] = infoFactor * 1.2f * 0.7f;
                        infoStartTextSizeFactor[ns] = infoFactor * 0.7f;
                        textStartInfo[ns++].SetText("For additional stars:");
                    }

                    // Countdown races phrase the gold time as seconds left over, others as a
                    // finishing time in minutes and seconds.
                    if (currentEvent.GetRaceData().timeToBeatGold > 0) {

                        string str = "";
                        if (currentEvent.GetRaceData().isCountDown) {
                            str = "Complete race with ";
                            str = str + currentEvent.GetRaceData().timeToBeatGold.ToString("N0") + " seconds to spare";

                        } else {
                            str = "Complete race faster than ";
                            str += CommonTasks.MinuteSecString(currentEvent.GetRaceData().timeToBeatGold);
                        }

                        infoStartTextYAddFactorArg[ns] = infoFactor * 1.4f * (0.7f);
                        infoStartTextSizeFactor[ns] = infoFactor * (0.7f);

                        textStartInfo[ns++].SetText(str);
                    }

                    // The pick-up bonus goal is listed only when it has both a target and a star
                    // reward.
                    if (currentEvent.GetRaceData().starsToPickGold > 0 & currentEvent.GetRaceData().starsPickedGoldScore > 0) {

                        string str = "Collect " + (currentEvent.GetRaceData().starsToPickGold).ToString() + " pick-ups";

                        infoStartTextYAddFactorArg[ns] = infoFactor * 1.2f * (0.7f);
                        infoStartTextSizeFactor[ns] = infoFactor * (0.7f);

                        textStartInfo[ns++].SetText(str);
                    }

                    this.numStartInfoTexts = ns;

                    // One particular level replaces all rows with two larger lines; their line
                    // types keep the type 0 default from StartInfoTextsAtStart.
                    if (currentLevel.indexNum == 70640) {
                        ns = 0;
                        textStartInfo[ns].SetText("The volcano is exploding");
                        infoStartTextYAddFactorArg[ns] = infoFactor * 1.8f;
                        infoStartTextSizeFactor[ns] = infoFactor * 1.5f;
                        ns++;
                        textStartInfo[ns].SetText("Escape the island");
                        infoStartTextYAddFactorArg[ns] = infoFactor * 1.8f;
                        infoStartTextSizeFactor[ns] = infoFactor * 1.5f;
                        this.numStartInfoTexts = 2;
                    }

                    // Start rows decay at one unit per second, doubled when hurried, and 0.1 after
                    // all are shown.
                    int nStartCounter = 0;
                    float addFactor = 1.0f;
                    if (isHurryDisplayTexts) addFactor = 2.0f;

                    for (int i = 0; i <= infoStartTextCounter; i++) {
                        if (isInfoStartTextsDisplayed) infoStartTextDisplayTime[i] -= dt * 0.1f;
                        else infoStartTextDisplayTime[i] -= dt * addFactor;
                        if (infoStartTextDisplayTime[i] < 0.0f) {
                            infoStartTextDisplayTime[i] = 0.0f;
                            nStartCounter++;
                        }
                    }
                    // A restarted level reveals the next row when the current timer reaches 0.9
                    // instead of 0.5, so at one unit per second rows appear every 0.1 s instead of
                    // every 0.5 s.
                    if (infoStartTextCounter < numStartInfoTexts) {
                        float delayFactor = 0.5f;
                        if (GameMenu.isRestartedLevel) delayFactor = 0.9f;
                        if (infoStartTextDisplayTime[infoStartTextCounter] <= delayFactor) {
                            infoStartTextCounter++;
                            if (infoStartTextCounter > numStartInfoTexts)
                                infoStartTextCounter = numStartInfoTexts;
                        }
                    }

                    if (nStartCounter >= numStartInfoTexts) {
                        isInfoStartTextsDisplayed = true;
                    }

                    // Same shimmer sweep as the finish screens; there are no star rows here to
                    // skip.
                    if (isInfoStartTextsDisplayed) {

                        int textLine = (int)(FMath.Remainder(timeSecs * 0.4f) * numStartInfoTexts * 7.0f - numStartInfoTexts);
                        int textLine1 = textLine + 1;
                        int textLine2 = textLine + 2;

                        if ((textLine) < numStartInfoTexts & (textLine) >= 0) {
                            infoStartTextDisplayTime[textLine] += dt * 0.2f;
                        }
                        if ((textLine1) < numStartInfoTexts & (textLine1) >= 0) {
                            infoStartTextDisplayTime[textLine1] += dt * 0.2f;
                        }
                        if ((textLine2) < numStartInfoTexts & (textLine2) >= 0) {
                            infoStartTextDisplayTime[textLine2] += dt * 0.2f;
                        }

                        textPressToContinue.SetText("Press any key or button to start");

                        // Any input, or the camera's own start signal, closes the start screen and
                        // starts the countdown.
                        if (joystick.IsAnyButtonPressed()
                             | mouse.IsAnyButtonPressed()
                             | KeyboardHandler.IsAnyKeyPressed()
                             | camera.isStartCountdown) {

                            isStartInfo = false;
                            StartCountdown();
                        }

                    }
                }

                // Rounded to whole seconds, so 2.4 s left shows "2".
                if (startCountdown > 0)
                    textCountDown.SetText(startCountdown.ToString("N0"));

                #region isLosingBall

                // In the last three seconds of a losing countdown the count rounds up. Example:
                // 2.3 gives floor(3.299999) = 3 and 0.2 gives 1; exactly 0 gives 0.
                if (isLosingBall & losingCountdown < 3) {
                    textInfo2.SetText("RESTART");

                    int i = (int)FMath.Floor(losingCountdown + 0.999999f);

                    textCountDown.SetText(i.ToString());
                }

                #endregion
                #endregion //end of infoField

                #region textUpdate

                if (startCountdown > 0)
                    textPressEsc.SetText("Go in " + startCountdown.ToString("N0") + " seconds");

                else textPressEsc.SetText("Press ESC for menu");

                // When the race position changes, the counter rises at 2 per second; after half a
                // second it reaches 1, the shown number switches and isRacePlaceTextNumChange is
                // raised, and the counter then falls back at the same rate. dtTrue keeps this
                // speed during slow-down.
                if (racePlaceNumCurrentNum != ball.racePosition) {
                    racePlaceTextNumCounter += dtTrue * 2f;
                    if (racePlaceTextNumCounter >= 1f) {
                        racePlaceTextNumCounter = 1f;
                        racePlaceNumCurrentNum = ball.racePosition;
                        isRacePlaceTextNumChange = true;
                    }

                } else {
                    racePlaceTextNumCounter -= dtTrue * 2f;
                    if (racePlaceTextNumCounter < 0) racePlaceTextNumCounter = 0;
                }

                textRacePlaceNum.SetText(racePlaceNumCurrentNum.ToString());
                textRacePlaceTotNum.SetText((GameSetup.numOtherBalls + 1).ToString());
                textRacePlaceTextOutOf.SetText("of");

                // During the countdown the slide-in value equals the time left over 3.8, so it is
                // 1 at the start and 0.5 at 1.9 s; it stops changing once isStartCountdown clears
                // below 0.5 s.
                if (isStartCountdown) {
                    gaugeSlideInCounter = 1.0f - (3.8f - startCountdown) / 3.8f;
                    textRacePlaceTextPos.SetText("");
                }
                else {
                    textRacePlaceTextPos.SetText("Position");
                }

                // At the end of a level the gauges slide out at 0.3 per second, reaching the 1.01
                // cap after about 3.4 s.
                if (isEndOfLevel) {
                    gaugeSlideOutCounter += dt * 0.3f;
                    if (gaugeSlideOutCounter > 1.01f) gaugeSlideOutCounter = 1.01f;
                }

                // The leaderboard gives each racer's distance behind the leader in percent of the
                // course, split into whole and tenths texts with a comma between. Example: leader
                // at 0.62 and ball at 0.5 gives 12.0, shown as "12" and ",0".
                if (GameSetup.isGauges) {

                    float maxPosition = ball.coasterPosition;

                    for (int i = 0; i < currentEvent.GetRaceData().numOpponents; i++) {
                        if (xBalls[i].coasterPosition > maxPosition) maxPosition = xBalls[i].coasterPosition;
                    }

                    textLeaderboard.SetText("Leaderboard");

                    textOpponentNames[0].SetText(player.name);
                    leaderboardWantedPos[0] = ball.racePosition;

                    float distToBall = (maxPosition - ball.coasterPosition) * 100;

                    float preCommaDistPosP = FMath.Floor(distToBall);
                    float postCommaDistPos = FMath.Floor((distToBall - preCommaDistPosP) * 10);

                    textOpponentInfo[0].SetText(preCommaDistPosP.ToString("N0"));
                    textOpponentInfo2[0].SetText("," + postCommaDistPos.ToString("N0"));

                    for (int i = 0; i < currentEvent.GetRaceData().numOpponents; i++) {
                        textOpponentNames[i + 1].SetText(xBalls[i].name);
                        leaderboardWantedPos[i + 1] = xBalls[i].racePosition;

                        distToBall = (maxPosition - xBalls[i].coasterPosition) * 100;

                        preCommaDistPosP = FMath.Floor(distToBall);
                        postCommaDistPos = FMath.Floor((distToBall - preCommaDistPosP) * 10);

                        textOpponentInfo[i + 1].SetText(preCommaDistPosP.ToString("N0"));
                        textOpponentInfo2[i + 1].SetText("," + postCommaDistPos.ToString("N0"));
                    }

                    // After the countdown each row slides toward its race position at two places
                    // per second without overshooting; during the countdown rows stay put.
                    if (!isStartCountdown) {
                        for (int i = 0; i < currentEvent.GetRaceData().numOpponents + 1; i++) {
                            if (leaderboardCurrentPos[i] < leaderboardWantedPos[i]) {
                                leaderboardCurrentPos[i] += dtTrue * 2.0f;
                                if (leaderboardCurrentPos[i] > leaderboardWantedPos[i])
                                    leaderboardCurrentPos[i] = leaderboardWantedPos[i];

                            } else if (leaderboardCurrentPos[i] > leaderboardWantedPos[i]) {
                                leaderboardCurrentPos[i] -= dtTrue * 2.0f;
                                if (leaderboardCurrentPos[i] < leaderboardWantedPos[i])
                                    leaderboardCurrentPos[i] = leaderboardWantedPos[i];
                            }
                        }
                    }

                }

                // The gear hints compare ballRPM with the current gear's up and down thresholds;
                // both hints are worked out separately and only balls with more than one gear show
                // them.
                float ballRPM = (float)(ball.move.angularVel.Length() / FMath.PI * 0.3f);

                if (PlayerBall.ballNumGears[ball.ballType] > 1) {
                    isDrawGears = true;

                    textGears0.SetText("Gear");
                    if (ballRPM > ball.gearData.gearUpRPM[ball.move.gear]) {
                        isGearUp = true;
                        textGearUp.SetText("Gear up");
                    } else isGearUp = false;
                    if (ballRPM < ball.gearData.gearDownRPM[ball.move.gear]) {
                        isGearDown = true;
                        textGearDown.SetText("Gear down");
                    } else isGearDown = false;

                    textGears1.SetText(PlayerBall.ballGearNames[ball.ballType, ball.move.gear]);
                } else isDrawGears = false;

                // Wrong direction shows its warning after one second; leaving the wrong direction
                // clears the flag, so the next time waits a full second again.
                if (ball.ride.isWrongDirection) {

                    if (!isWrongDirCountDownToDisplay) {
                        isWrongDirCountDownToDisplay = true;
                        wrongDirTimeUntilDisplay = 1.0f;
                    }

                    wrongDirTimeUntilDisplay -= dt;

                    if (wrongDirTimeUntilDisplay < 0) {
                        textInfo1.SetText("WRONG WAY");
                    }


                } else {
                    isWrongDirCountDownToDisplay = false;
                }

                // Pick-ups panel: while required pick-ups remain, or no gold goal exists, it
                // counts the required ones; once they are done and a gold goal exists it counts
                // toward the gold goal. Example: 5 required, gold 8, 6 collected shows "2 to
                // award". Meeting the gold goal slides the bar out at half the level-play rate.
                if (currentEvent.GetRaceData().starsToPick > 1 | currentEvent.GetRaceData().starsToPickGold > 1) {

                    int tmpStarsToPick = currentEvent.GetRaceData().starsToPick - scoreObj.numStarsCollected;

                    if (tmpStarsToPick < 0) tmpStarsToPick = 0;

                    if (tmpStarsToPick > 0 | currentEvent.GetRaceData().starsToPickGold == 0) {

                        textStars0.SetText("Pick-ups");
                        if (tmpStarsToPick == 0) {
                            textStars1.SetText("");
                            textStars2.SetText("completed");
                        } else {
                            textStars1.SetText(tmpStarsToPick.ToString("N0"));
                            textStars2.SetText(" needed");
                        }

                    } else {

                        textStars0.SetText("Pick-ups");

                        tmpStarsToPick = currentEvent.GetRaceData().starsToPickGold - scoreObj.numStarsCollected;

                        if (tmpStarsToPick <= 0) {
                            textStars1.SetText("");
                            textStars2.SetText("completed");

                            starsBarSlideOutCounter += dtLevelPlay * 0.5f;
                        } else {
                            textStars1.SetText(tmpStarsToPick.ToString("N0"));
                            textStars2.SetText(" to award");
                        }

                    }



                }

                #endregion
            } else {
                // Outside level play only the intro sets the start prompt.
                if (isIntro) {
                    textPressToContinue.SetText("Press any key or button to start");
                }
            }
        }
        #endregion

        #region help text update

        /// <summary>
        /// Update help texts.
        /// </summary>
        /// <param name="player">Player.</param>
        public void UpdateHelpText(PlayerData player) {
            // Help rows do not advance during a zoom-out event.
            if (isZoomOutEvent) return;

            // Help switches off after the larger of a session-based minimum and rows times 8 s
            // times a repeat factor; 8 s is the time each row stays up. With 5 or fewer stars both
            // start very large, so help never times out. Example: over 25 stars with 6 rows gives
            // max(60, 144) = 144 s, three full passes.
            float helpTextTotJuviness = 2.1474836E+09f;
            float minTimeBetweenEachHelpText = float.MaxValue;

            // Repeated plays in a session lower the minimum to 6 and then 4 minutes, but with few
            // stars the large repeat factor still dominates.
            if (GameSetup.timesPlayedThisSession > 1) {
                minTimeBetweenEachHelpText = 6.0f * 60;
            }

            if (GameSetup.timesPlayedThisSession > 5) {
                minTimeBetweenEachHelpText = 4.0f * 60;
            }

            if (player.totalStars > 5) {
                helpTextTotJuviness = 5;
                minTimeBetweenEachHelpText = 3.0f * 60;
            }

            if (player.totalStars > 15) {
                helpTextTotJuviness = 5;
                minTimeBetweenEachHelpText = 2.0f * 60;
            }

            if (player.totalStars > 25) {
                helpTextTotJuviness = 3;
                minTimeBetweenEachHelpText = 1.0f * 60;
            }

            float timeToDisplayTipAfter =
            Math.Max(minTimeBetweenEachHelpText, helpTextNum * 8.0f * helpTextTotJuviness);


            // Measured on the level-play clock from helpTextLevelStartTime, so frozen level time
            // also holds back the switch-off.
            if (timeSecsLevelPlay > helpTextLevelStartTime + timeToDisplayTipAfter) HelpTextsOff();

            // Runs only while help is enabled and on; in show-once mode it stops after the first
            // full pass.
            if (GameSetup.isShowHelpTexts & isShowHelpOn
                & !(GameSetup.isShowHelpTextsOnlyOnce & helpTextTurnAroundCounter > 0)) { //init help text

                // Loads row 0 into the four help texts, and its tip flag, on the first call after
                // a restart request.
                if (isHelpTextStart) { //Start texts - only once

                    helpTextDisplayTime = 0;
                    helpTextStringCounter = 0;

                    for (int i = 0; i < 4; i++) {
                        textHelp[i].SetText(helpTextStrings[helpTextStringCounter, i]);
                    }

                    isCurrentHelpTextTip = isHelpTextTip[helpTextStringCounter];
                    isHelpTextStart = false;
                    helpTextTurnAroundCounter = 0;

                } else helpTextDisplayTime += dt;

                #region looping and display the help text
                // Every 8 s the next row is loaded; after the last row it wraps to 0 and counts a
                // full pass.
                if (helpTextDisplayTime > 8) { //Change the help text row

                    helpTextDisplayTime = 0;
                    helpTextStringCounter++;

                    if (helpTextStringCounter >= helpTextNum) {
                        helpTextStringCounter = 0;
                        helpTextTurnAroundCounter++;
                    }

                    for (int i = 0; i < 4; i++) {
                        textHelp[i].SetText(helpTextStrings[helpTextStringCounter, i]);
                    }

                    isCurrentHelpTextTip = isHelpTextTip[helpTextStringCounter];

                }
                #endregion
            }
        }
        #endregion

        #region Querying counter

        /// <summary>
        /// Query counter and other times stuff with it.
        /// </summary>
        /// <param name="isLimitDt">Limit the time step.</param>
        /// <param name="isFreezeParticles">Freeze particles time.</param>
        public void QueryCounter(bool isLimitDt, bool isFreezeParticles) {

            // dt is the raw delta, then zeroed in screenshot mode, scaled by 0.33 in slow-down and
            // by the zoom factor, and finally capped at 0.1 s when limiting. Example: a raw 0.05 s
            // with slow-down and a zoom factor of 0.5 gives 0.00825 s; a raw 0.3 s hitch with
            // limiting gives 0.1 s.
            QueryPerformanceCounter(ref currentTimeStamp); // Query the current stamp.
            dt = (currentTimeStamp - previousTimeStamp) * secsPerCount; // Get the delta

            dtTrue = dt;

            if (GameSetup.isScreenShotMode) {
                dt = 0;
                dtTrue = 0;
            }

            if (isTimeSlowDown) {
                dt *= 0.33f;
            }

            if (isZoomOutEvent) {
                dt *= zoomOutTimeDelayFactor;
            }

            // The cap comes after the scaling, so a scaled dt below 0.1 is never changed.
            if (dt > 0.1f & isLimitDt) dt = 0.1f; //never allow bigger time step

            timeSecs += dt;

            #region FreezeParticles
            // Frozen particles also freeze the level-play clock, while the game clock keeps
            // running.
            if(!isFreezeParticles) {
                dtLevelPlay = dt;
            } else {
                dtLevelPlay = 0;
            }
            timeSecsLevelPlay += dtLevelPlay;
            #endregion

            // The previous stamp moves on every call, so skipped calls show up as one large delta.
            previousTimeStamp = currentTimeStamp; // Make new previous.

            //Stat-counter
            timeElapsed += dtTrue; // Adds the time elapsed since the last frame.
            // The true clock and the stats window ignore slow-down, zoom and the cap.
            timeSecsTrue += dtTrue;

            #region score flash timer

            #region start Countdown

            // Countdown on scaled time; the start sound's volume is min(100, 50 times the time
            // left plus 10): 100 at 3.8 s, 60 at 1 s and 35 at 0.5 s. Below 0.5 s the countdown
            // flag clears and the heartbeat is faded to zero. The guard stops it once it is no
            // longer positive.
            if (startCountdown > 0) {
                startCountdown -= dt;
                SoundHandler.Volume(SoundHandler.startElementSound, (float)Math.Min(100f, startCountdown * 50 + 10f));
                if (startCountdown < 0.5f) {
                    isStartCountdown = false;
                    GameMenu.heartBeatVolumeGoal = 0f;
                }
            }

            #endregion

            #region losingBall

            // Decreases without a floor while the ball is being lost; UpdateCounter and
            // DisplayCountdown show it only below three seconds.
            if (isLosingBall) losingCountdown -= dt;

            #endregion

            #endregion

            //Min-Max dt
            if (dt > maxdt) maxdt = dt;
            // Minimum and maximum dt are tracked on every frame but reset only at the end of an
            // averaging period, which needs GameSetup.isDisplayStats.
            if (dt < mindt) mindt = dt;

            //Calc the fps etc to stay cool.
            if (GameSetup.isDisplayStats) {
                // Every half second of true time this turns the counts into rates. Example: 31
                // frames in 0.52 s gives about 59.6 fps and 16.8 ms per frame, shown as "60" and
                // "17".
                numFrames++; // Increases the number of frames per second counted.

                // if 'timeElapsed' is greater than 'averagePeriod' then; this will
                // calculate the frame rate and set everything up for the next iteration.
                if (timeElapsed >= averagePeriod) {

                    fps = numFrames / timeElapsed;
                    spf = timeElapsed / numFrames * 1000.0f;

                    isAveraged = true;

                    float vbPerFrame = (float)nTrianglesDrawn / (float)numFrames;

                    // Converted to milliseconds just before formatting and reset right after, so
                    // the next period starts fresh.
                    maxdt *= 1000;
                    mindt *= 1000;

                    statString = "fps: " + fps.ToString("N0") + ", spf: "
                                    + spf.ToString("N0") + " ms, max dt: "
                                    + (maxdt).ToString("N0")
                                    + " ms, min dt: "
                                    + (mindt).ToString("N0") + " ms triangles drawn: "
                                    + vbPerFrame.ToString("N0")
                                    + " VB#" + CommonTasks.NumberOfVBs() + " IB#" + CommonTasks.NumberOfIBs()
                                    + " E#" + CommonTasks.effects.Length + " T#" + CommonTasks.textures.Length;

                    // Extra debug text lasts one averaging period.
                    moreInfo = "";

                    maxdt = 0;
                    mindt = float.MaxValue;

                    timeElapsed = 0;
                    numFrames = 0;
                    nTrianglesDrawn = 0;
                }
            }

        }
        #endregion

        /// <summary>
        /// Set a Julian timesecs: timesecs: >= 0 and < dayLenght, float.
        /// </summary>
        public void JulianTimeOfDay(ref LightProperties light, Sun sun, Stars stars, bool isMenu, RaceArea currentArea) {

            //### Set the Julian Time of day code from cubical- ###
            dayFrac = (((timeSecs) / dayLength) + (5.0f / 24.0f));
            // The game clock sets the time of day: dayLength seconds make a full day, starting
            // 5/24 of the way in. Yaw turns once per day and pitch is sin(-yaw) times sunMaxPitch
            // (0.698 rad). Example: at time 0 the fraction is 0.2083, hour 5.0, yaw -1.309 and
            // pitch about 0.674 rad. Light goes first because sun.SetYawPitch reads
            // light.lightVec.
            day = FMath.Floor(dayFrac);
            dayFrac = FMath.Remainder(dayFrac);
            dayHour = dayFrac * 24.0f;
            dayMinute = FMath.Remainder(dayFrac * 24.0f * 60.0f);
            daySecond = FMath.Remainder(dayFrac * 24.0f * 60.0f * 60.0f);
            sunYaw = -dayFrac * FMath.PI * 2.0f;
            sunPitch = FMath.Sin(-sunYaw) * sunMaxPitch;
            light.SetLightProperties(sunPitch, sunYaw, isMenu, currentArea);
            //#######################################################

            sun.SetYawPitch(sunPitch, sunYaw, light.lightVec);
            stars.SetBrightness(sunPitch); //Set the underground twinkling stars :)
        }

        /// <summary>
        /// Soft set Julian time of day.
        /// </summary>
        /// <param name="hour">Hour.</param>
        /// <param name="light">Light.</param>
        /// <param name="sun">Sun.</param>
        /// <param name="isMenu">Is menu.</param>
        public void SetJulianTimeSoft(float hour, LightProperties light, Sun sun, Stars stars, bool isMenu, RaceArea currentArea) {

            //Calc timesecs
            float timeInFrac = (hour - 6.0f) / 24.0f;

            //### Set the Julian Time of day code from cubical- ###
            dayFrac += (timeInFrac - dayFrac) * dt / 3;
            // Eases the day fraction toward the target hour, moving by dt/3 of the gap each frame;
            // hour 6 maps to fraction 0. Example: target hour 18 gives 0.5, and from 0.2 with dt
            // 0.03 the fraction moves to 0.203. The same angle and light steps as JulianTimeOfDay
            // follow.
            day = FMath.Floor(dayFrac);
            dayFrac = FMath.Remainder(dayFrac);
            dayHour = dayFrac * 24.0f;
            dayMinute = FMath.Remainder(dayFrac * 24.0f * 60.0f);
            daySecond = FMath.Remainder(dayFrac * 24.0f * 60.0f * 60.0f);
            sunYaw = -dayFrac * FMath.PI * 2.0f;
            sunPitch = FMath.Sin(-sunYaw) * sunMaxPitch;
            light.SetLightProperties(sunPitch, sunYaw, isMenu, currentArea);
            //#######################################################

            //Call for sun and space stuff
            sun.SetYawPitch(sunPitch, sunYaw, light.lightVec);
            stars.SetBrightness(sunPitch); //Set the underground twinkling stars :)

        }

        /// <summary>
        /// Set Julian time.
        /// </summary>
        /// <param name="hour">Hour.</param>
        /// <param name="minute">Minute.</param>
        /// <param name="light">Light.</param>
        /// <param name="sun">Sun.</param>
        /// <param name="isMenu">Is menu.</param>
        public void SetJulianTime(float hour, float minute, LightProperties light, Sun sun, Stars stars, bool isMenu, RaceArea currentArea) {

            //Calc timesecs
            dayFrac = (hour - 6.0f + minute / 60.0f) / 24.0f;

            //### Set the Julian Time of day code from cubical- ###
            day = FMath.Floor(dayFrac);
            // Sets the fraction directly, with hour 6 as fraction 0: hour 18 and minute 30 give
            // 12.5/24 = 0.5208. This mapping differs from JulianTimeOfDay's 5/24 start offset.
            dayFrac = FMath.Remainder(dayFrac);
            dayHour = dayFrac * 24.0f;
            dayMinute = FMath.Remainder(dayFrac * 24.0f * 60.0f);
            daySecond = FMath.Remainder(dayFrac * 24.0f * 60.0f * 60.0f);
            sunYaw = -dayFrac * FMath.PI * 2.0f;
            sunPitch = FMath.Sin(-sunYaw) * sunMaxPitch;
            light.SetLightProperties(sunPitch, sunYaw, isMenu, currentArea);
            //#######################################################

            //Call for sun and space stuff
            sun.SetYawPitch(sunPitch, sunYaw, light.lightVec);
            stars.SetBrightness(sunPitch); //Set the underground twinkling stars :)

        }

        #region Display stats

        /// <summary>
        /// Display stats.
        /// </summary>
        public void DisplayStats() {

            // Debug text is drawn only in debug mode with editor text on and outside screenshot
            // mode; the stats line waits until the first averaged period.
            if (GameSetup.DEBUG & CoasterEditor.isDisplayText & !GameSetup.isScreenShotMode) {

                if (isAveraged) {
                    font.DrawText(null, statString, new System.Drawing.Rectangle(10, 10, 100, 100),
                        DrawTextFormat.NoClip | DrawTextFormat.SingleLine, System.Drawing.Color.White);
                }

                font.DrawText(null, moreInfo, new System.Drawing.Rectangle(10, 30, 100, 100),
                    DrawTextFormat.NoClip | DrawTextFormat.SingleLine, System.Drawing.Color.White);
                // Clearing after drawing makes AddMoreInfo text last one frame.
                moreInfo = "";

                for (int i = 0; i < numMoreStats; i++) {
                    font.DrawText(null, moreStats[i], new System.Drawing.Rectangle(10, 50 + i * 20, 100, 100),
                        DrawTextFormat.NoClip | DrawTextFormat.SingleLine, System.Drawing.Color.White);
                }
            }
            // The stat count is reset on every call, drawn or not, so lines added with
            // AddMoreStats never pile up across frames.
            numMoreStats = 0;
        }


        #region Display Editor text

        /// <summary>
        /// Display editor mode.
        /// </summary>
        public void DisplayEditorMode(CoasterEditor editor, Coaster coaster) {

            ColorValue colvb = new ColorValue(200, 200, 255, 255);
            Color colb = Color.FromArgb(colvb.ToArgb());

            ColorValue colvw = new ColorValue(255, 255, 255, 255);
            Color colw = Color.FromArgb(colvw.ToArgb());

            // Editor text starts at the window centre, a third of the way down, and each line
            // moves down by 1.5 times its font size; multi-line blocks move down seven small
            // lines.
            if (!CoasterEditor.isDisplayText) return;

            int w = GameSetup.windowSizeX / 2;
            int h = GameSetup.windowSizeY / 3;

            this.fontBoostersSmall.DrawText(null, "Current segment #" + editor.currentSegment,
                w, h, colw);
            h += (int)(fSizeBS * 1.5f);

            this.fontBoostersMedium.DrawText(null, editor.editorMode.ToString(),
                w, h, colw);
            h += (int)(fSizeBM * 1.5f);

            if (editor.editorMode == CoasterEditor.EditorMode.Select) {
                this.fontBoostersSmall.DrawText(null, "Is a starting point: " + coaster.segments[editor.currentSegment].isAStartingPoint + " (G)",
                 w, h, colw);
                h += (int)(fSizeBS * 1.5f);
            }

            if (editor.editorMode == CoasterEditor.EditorMode.Placement) {
                // Editor angles are stored in radians and shown in degrees.
                this.fontBoostersSmall.DrawText(null, "Roll: " + (editor.currentRoll * 180 / FMath.PI).ToString("N1") +
                " Yaw: " + (editor.currentYaw * 180 / FMath.PI).ToString("N0") +
                " Pitch: " + (editor.currentPitch * 180 / FMath.PI).ToString("N1") +
                " degreesPos: " + CommonTasks.VecToStr(coaster.segments[editor.currentSegment].pos, "N1"),
                 w, h, colw);
                h += (int)(fSizeBS * 1.5f);
            }

            if (editor.editorMode == CoasterEditor.EditorMode.Icemapping) {
                this.fontBoostersMedium.DrawText(null, editor.icePointDesc[editor.currentIcePoint],
                 w, h, colw);
                h += (int)(fSizeBM * 1.5f);
            }

            if (editor.editorMode == CoasterEditor.EditorMode.Profile) {
                this.fontBoostersSmall.DrawText(null, (editor.currentRadAngle * 180 / FMath.PI).ToString("N0") +
                " degrees at radius " + (editor.currentRad).ToString("N0")
                 + "\nneg:" + !(coaster.segments[editor.currentSegment].isup) + " (L-shift)",
                 w, h, colw);
                h += (int)(fSizeBS * 1.5f);

            }

            if (editor.editorMode == CoasterEditor.EditorMode.GenerateRandom) {
                string str = "nX:" + (RandomCoasterData.nX) + " (X)" + "\nnZ:" + (RandomCoasterData.nZ) + " (Z)"
                    + "\nnSegments:" + (RandomCoasterData.nSegments) + " (N)" + "\nstartPosition:"
                    + CommonTasks.VecToStr(RandomCoasterData.startPosition, "N0")
                    + " (S)" + "\nisFollowGround:" + RandomCoasterData.isFollowGround + " (G)"
                    + "\ndifficulty:" + RandomCoasterData.difficulty.ToString("N2") + " (C,shift,ctrl)"
                    + "\nF7 - Generate new, F8 - Follow ground, F9 - Remove steep slopes,\nB - Add random bump, F11 - Remove Xs, F12 - Impose style\n"
                    + "maxUpSlope: " + RandomCoasterData.maxUpSlope.ToString("N2") + " (U), maxDownSlope: "
                    + RandomCoasterData.maxDownSlope.ToString("N2") + "(D)" + "\nmaxTotalUp: "
                    + RandomCoasterData.maxTotalUp.ToString("N0") + " (CTRL+U), maxTotalDown: "
                    + RandomCoasterData.maxTotalDown.ToString("N0") + "(CTRL+D)" + "\n";

                this.fontBoostersSmall.DrawText(null, str,
                 w, h, colw);
                h += (int)(fSizeBS * 1.5f * 7);
            }

            if (editor.editorMode == CoasterEditor.EditorMode.SmoothCoaster) {
                string str = "Smooth factor:" + (RandomCoasterData.smoothFactor).ToString("N2") + "(X)"
                    + "\nMax nZ:" + (RandomCoasterData.maxNz) + " (Z)" + "\nMin nZ for segment:"
                    + RandomCoasterData.minNz + "(N)" + "\nF7 - Smooth coaster"
                + "\nNumber of total Z in coaster: " + coaster.nNz + "\nZ in segment: " + coaster.segments[editor.currentSegment].nZ + "\n";

                this.fontBoostersSmall.DrawText(null, str,
                 w, h, colw);
                h += (int)(fSizeBS * 1.5f * 7);
            }

            if (editor.editorMode == CoasterEditor.EditorMode.ProfileEdit) {
                string str = "Point #" + editor.currentProfileI.ToString("N0") + "(N/M/wheel)"
                    + "\nx: " + coaster.segments[editor.currentSegment].x[editor.currentProfileI].ToString("N2")
                    + "\ny: " + coaster.segments[editor.currentSegment].x[editor.currentProfileI].ToString("N2")
                    + "\nspace to reset, C to copy profile, V to paste profile\n";

                this.fontBoostersSmall.DrawText(null, str,
                 w, h, colw);
                h += (int)(fSizeBS * 1.5f * 7);
            }

            if (editor.editorMode == CoasterEditor.EditorMode.TextureEdit) {

                string changeStrDispInfo;
                string tmpStrLeftDispInfo;
                string tmpStrRightDispInfo;

                if (coaster.segments[editor.currentSegment].isLastSegment) {
                    changeStrDispInfo = "No texture on last segment!";
                } else {

                    if (coaster.railingsT[editor.currentSegment, 1] != null)
                        tmpStrLeftDispInfo = "\nLeft Railing: " + coaster.railingsT[editor.currentSegment, 1].textureFilename + " (I)";
                    else
                        tmpStrLeftDispInfo = "\nLeft Railing: (none)";

                    if (coaster.railingsT[editor.currentSegment, 0] != null)
                        tmpStrRightDispInfo = "\nRight Railing: " + coaster.railingsT[editor.currentSegment, 0].textureFilename + " (O)";
                    else tmpStrRightDispInfo = "\nRight Railing: (none)";

                    changeStrDispInfo = ("Surface Tex: " + coaster.segments[editor.currentSegment].textureFilenames[0] + " (T)"
                        + "\nSurface Glosstex: " + coaster.segments[editor.currentSegment].textureFilenames[1] + " (Y)" +
                        "\nSurface Secondtex: " + coaster.segments[editor.currentSegment].textureFilenames[2] + " (U)" +
                        tmpStrLeftDispInfo + tmpStrRightDispInfo
                        + "\nX-scale: " + coaster.segments[editor.currentSegment].textureScaleArgX.ToString("N1") + " (H)"
                        + "\nZ-scale: " + coaster.segments[editor.currentSegment].textureScaleArgZ.ToString("N1") + " (J)"
                        + "\nFit texture: " + coaster.segments[editor.currentSegment].isFitTexture.ToString() + " (Numpad 0)"
                        + "\nTransparent texture: " + coaster.segments[editor.currentSegment].isTransparent.ToString() + " (G)"
                        + "\nMaterial type: " + coaster.segments[editor.currentSegment].surfaceMaterialType.ToString() + " (K/L)"
                        + "\nCopy: leftCtrl+C. Paste: leftCtrl+V. Paste ALL segs: leftCtrl+leftShift+V");
                }

                this.fontBoostersSmall.DrawText(null, changeStrDispInfo,
                 w, h, colw);
                h += (int)(fSizeBS * 1.5f * 7);
            }

            // The key help block sits seven small lines above the bottom edge and is drawn twice,
            // dark red one pixel lower right and light blue on top, for a shadow.
            int yShadow = (int)(fSizeBS * 1.5f) * 7;

            string overallInfo = "Coaster filename: " + coaster.filename + "\n" + editor.viewMode.ToString()
                    + " view. NumPad1/2 to toggle railing. HOME/END goto start/end.\nF5-Save, F6-Load"
                    + "\nCamera movement: A, D, W, S, R, F, Z, X, Arrow keys"
                    + "\nView-mode: F1 - Along, F2 - Top, F3 - Free"
                    + "\nNum keys: 1 - Select, 2 - Place, 3 - Curv, 4 - Ice, 5 - Move all, 6 - Generate, 7 - Smooth, 8 - Profile, 9 - Tex";
            this.fontBoostersSmall.DrawText(null, overallInfo,
                 21, GameSetup.windowSizeY - yShadow + 1, Color.DarkRed);
            this.fontBoostersSmall.DrawText(null, overallInfo,
                 20, GameSetup.windowSizeY - yShadow, Color.LightBlue);
        }
        #endregion
        #endregion

        #region GameGraphics

        /// <summary>
        /// Display start and stop info.
        /// </summary>
        public void DisplayStartStopInfo(Microsoft.DirectX.Direct3D.Device device, Camera camera, LightProperties light, Random rand,
                                          Score scoreObj) {

            // Column x positions: xStops for three-column rows (type 1) and xPoses for ranking
            // rows (type 4), whose first column is centred on its x.
            float[] xStops = new float[] { 0.2f, 0.3f, 0.7f };
            float[] xPoses = new float[] { 0.34f, 0.38f, 0.49f };

            if (isStartInfo | isFinishInfo) {



                // The finish screens start at 0.15; the start screen is centred vertically using
                // the row heights. Example: five rows with a 0.98 step total 0.343, leaving 0.267
                // of 0.61, so the first row starts at 0.14 + 0.107 = 0.247.
                float infoPosY = 0.15f;

                if (isStartInfo) {
                    float totalYheight = 0;
                    for (int i = 0; i < numStartInfoTexts; i++) {
                        totalYheight += 0.07f * infoStartTextYAddFactorArg[i];
                    }

                    float leftOverPlaceToCenter = 0.61f - totalYheight;
                    if (leftOverPlaceToCenter < 0) leftOverPlaceToCenter = 0;

                    infoPosY = 0.14f + leftOverPlaceToCenter * 0.4f;
                }

                // Outlines are spaced by the same slot rule as the star rows, so each filled star
                // lands on an outline.
                float starPlace = 0.5f;
                if (infoStopNumEmptyStars > 0) {
                    starPlace = 1.0f / (float)infoStopNumEmptyStars;
                    for (int i = 0; i < infoStopNumEmptyStars; i++) {
                        starOutlineImg.SizeX = 0.175f;
                        starOutlineImg.RenderButton(device, starPlace / 2f + (float)i * starPlace - starOutlineImg.sizeX * 0.5f,
                            0.03f,
                            CommonTasks.ColorFromRGBA(0, 0, 0, 255), false, null, null, -1, this, camera, light);
                    }
                }

                // The slot one past the last row can be revealed but is never drawn.
                for (int i = 0; i <= infoStartTextCounter; i++) {

                    if (i != numStartInfoTexts) {

                        float sizeFact = 0.07f;

                        float z = sizeFact;
                        float alphaFrac = 1.0f;

                        // A row's timer sets its look: while it is above tmpZ the size falls from
                        // 0.37 to 0.07 and the alpha rises as (1 - progress) squared. On the Stars
                        // screen tmpZ is 0.8, so rows finish landing in the first fifth of the
                        // timer. Example: a timer of 0.9 on Stars gives progress 0.5, size 0.22
                        // and alpha 0.25.
                        float tmpZ = 0;
                        if (finishedScreen == FinishedScreen.Stars & isFinishInfo) tmpZ = 0.8f;
                        float zeFac = 1 - tmpZ;

                        if (infoStartTextDisplayTime[i] > tmpZ) {
                            z = ((infoStartTextDisplayTime[i] - tmpZ) / (zeFac)) * 0.3f + sizeFact;
                            alphaFrac = FMath.Sq(1.0f - (infoStartTextDisplayTime[i] - tmpZ) / (zeFac));
                        }

                        // When a headline or star row lands it quakes the camera and buttons,
                        // clicks and throws 500 sparks from the text or star area, once per row.
                        // Spark positions are changed from screen fractions (0 to 1, y down) to -1
                        // to 1 with y up, so x 0.75 becomes 0.5 and y 0.1 becomes 0.8.
                        if (infoStartTextDisplayTime[i] < tmpZ + 0.01f) {
                            if (infoStartTextLineType[i] == 2 | infoStartTextLineType[i] == 3) {
                                if (!isInfoStartTextQuaked[i]) {
                                    camera.QuakeButtons(1f, 1f); //Hard Quake
                                    camera.Quake(0.5f, 1f); //Slight overall quake
                                    isInfoStartTextQuaked[i] = true;
                                    SoundHandler.PlaySound(SoundHandler.SoundType.clickSelect);

                                    int numSparks = 500;

                                    ColorValue sparkCol = new ColorValue(115, 103, 75);

                                    for (int j = 0; j < numSparks; j++) {

                                        Vector3 sparkPos = new Vector3();

                                        if (infoStartTextLineType[i] == 2) {

                                            sparkPos = new Vector3((0.5f)
                                                + ((float)rand.NextDouble() - 0.5f) * 0.6f * textStopInfo[i, 0].sizeX + infoStopXposMod[i],
                                                                infoPosY + ((float)rand.NextDouble() - 0.5f) * textStopInfo[i, 0].sizeY,
                                                                0);

                                        } else if (infoStartTextLineType[i] == 3) {
                                            sparkPos = new Vector3(infoStartTextYAddFactorArg[i]
                                                + ((float)rand.NextDouble() - 0.5f) * 0.6f * starImg.sizeX,
                                                                0.03f + (float)rand.NextDouble() * starImg.sizeY,
                                                                0);

                                        }

                                        float normSpeed = (float)rand.NextDouble() * 0.6f + 0.3f;
                                        float normAngle = (float)rand.NextDouble() * FMath.PI * 2.0f;

                                        Vector3 sparkVel = new Vector3(normSpeed * FMath.Sin(normAngle),
                                                                        normSpeed * FMath.Cos(normAngle),
                                                                        0);

                                        sparkPos.X = sparkPos.X * 2.0f - 1.0f;
                                        sparkPos.Y = (1.0f - sparkPos.Y) * 2.0f - 1.0f;

                                        GameMenu.menuSparks0.AddSparkNormalTime(
                                            sparkPos, sparkVel, sparkCol, rand, this);

                                    }
                                }
                            }
                        }

                        // Headline rows centre the big first column with the superscript after it,
                        // raised by a fifth of the first column's height, and centre the caption
                        // under it, all shifted by infoStopXposMod.
                        if (infoStartTextLineType[i] == 1 | infoStartTextLineType[i] == 2 | infoStartTextLineType[i] == 4) {
                            if (infoStartTextLineType[i] == 2) {
                                float sizeOfText = z * infoStartTextSizeFactor[i];
                                textStopInfo[i, 0].SetSize(sizeOfText);
                                textStopInfo[i, 0].DrawText((1 - textStopInfo[i, 0].sizeX - textStopInfo[i, 1].sizeX) / 2f + infoStopXposMod[i],
                                    infoPosY - textStopInfo[i, 0].sizeY / 2f,
                                    CommonTasks.ColorFromRGBA(255, 255, 255, (int)(alphaFrac * (255))),
                                    sizeOfText, false, camera, light, this, device);
                                textStopInfo[i, 1].SetSize(sizeOfText * 0.3f);
                                textStopInfo[i, 1].DrawText((1 - textStopInfo[i, 0].sizeX - textStopInfo[i, 1].sizeX) / 2f + textStopInfo[i, 0].sizeX + infoStopXposMod[i],
                                    infoPosY + textStopInfo[i, 0].sizeY * 0.2f,
                                    CommonTasks.ColorFromRGBA(255, 255, 255, (int)(alphaFrac * (255))),
                                    sizeOfText * 0.3f, false, camera, light, this, device);
                                textStopInfo[i, 2].SetSize(sizeOfText * 0.3f);
                                textStopInfo[i, 2].DrawText((1 - textStopInfo[i, 2].sizeX) / 2f + infoStopXposMod[i],
                                    infoPosY + textStopInfo[i, 0].sizeY * 0.5f,
                                    CommonTasks.ColorFromRGBA(255, 255, 255, (int)(alphaFrac * (255))),
                                    sizeOfText * 0.3f, false, camera, light, this, device);
                            } else {
                                // Type 1 columns sit at xStops; type 4 columns sit at xPoses with
                                // their own colours, the rank centred on its position.
                                for (int j = 0; j < 3; j++) {
                                    textStopInfo[i, j].SetSize(z * infoStartTextSizeFactor[i]);
                                    if (infoStartTextLineType[i] == 1) {
                                        textStopInfo[i, j].DrawText(xStops[j],
                                            infoPosY - textStopInfo[i, 0].sizeY / 2f,
                                            CommonTasks.ColorFromRGBA(255, 255, 255, (int)(alphaFrac * (255))),
                                            z * infoStartTextSizeFactor[i], false, camera, light, this, device);
                                    } else if (infoStartTextLineType[i] == 4) {
                                        float tmpXpos = xPoses[j];
                                        if (j == 0) tmpXpos = xPoses[j] - textStopInfo[i, j].sizeX / 2;
                                        textStopInfo[i, j].DrawText(tmpXpos,
                                            infoPosY - textStopInfo[i, 0].sizeY / 2f,
                                            CommonTasks.ColorFromRGBA(infoStopColor[i, j].Red,
                                                                        infoStopColor[i, j].Green,
                                                                        infoStopColor[i, j].Blue,
                                                                        alphaFrac),
                                            z * infoStartTextSizeFactor[i], false, camera, light, this, device);
                                    }
                                }
                            }
                        } else if (infoStartTextLineType[i] == 0) {
                            // Single-text rows are centred horizontally.
                            textStartInfo[i].SetSize(z * infoStartTextSizeFactor[i]);
                            textStartInfo[i].DrawText((1 - textStartInfo[i].sizeX) / 2f,
                                infoPosY - textStartInfo[i].sizeY / 2f,
                                CommonTasks.ColorFromRGBA(255, 255, 255, (int)(alphaFrac * (255))),
                                z * infoStartTextSizeFactor[i], false, camera, light, this, device);
                        } else if (infoStartTextLineType[i] == 3) {
                            // Star rows draw a star at the stored horizontal centre near the top
                            // edge, sized by the same zoom as the text.
                            starImg.SizeX = z * infoStartTextSizeFactor[i];
                            starImg.RenderButton(device, infoStartTextYAddFactorArg[i] - starImg.sizeX * 0.5f,
                                0.03f,
                                CommonTasks.ColorFromRGBA(50, 35, 5, (int)(alphaFrac * (255))),
                                false, null, null, -1, this, camera, light);
                        }

                        // Star rows do not move the layout down, so the text rows keep their
                        // places when stars are added.
                        if (infoStartTextLineType[i] != 3) infoPosY += (float)sizeFact * infoStartTextYAddFactorArg[i];
                    }
                }

                // Once everything is shown, the prompt pulses from black to white and back about
                // every 1.26 s near the bottom edge.
                if (isInfoStartTextsDisplayed) {
                    float addColor = FMath.Sin(timeSecs * 5.0f) * 0.5f + 0.5f;

                    textPressToContinue.SetSize(0.02f);
                    infoPosY = 0.99f - textPressToContinue.sizeY;
                    textPressToContinue.DrawText((1 - textPressToContinue.sizeX) / 2f,
                        infoPosY, CommonTasks.ColorFromRGBA(addColor, addColor, addColor, 1.0f), 0.02f, false, camera, light, this, device);
                }

            }//end of info texts
        }

        /// <summary>
        /// Display start and stop info.
        /// </summary>
        public void DisplayCountdown(Microsoft.DirectX.Direct3D.Device device, Camera camera, LightProperties light) {

            float sizeFac;

            if (isZoomOutEvent) return;

            if (startCountdown > 0) {
                // The countdown number grows as time runs out (0.3675 at 3.8 s, 0.45 at 0.5 s) and
                // fades in from invisible at 3.5 s or more to fully visible at 0, so 1.75 s left
                // is half visible.
                sizeFac = 0.35f + (4.5f - startCountdown) * 0.025f;

                float alphaFrac = Math.Max(0.0f, (3.5f - startCountdown) / 3.5f);

                textCountDown.SetSize(sizeFac);
                textCountDown.DrawText((1 - textCountDown.sizeX) / 2f,
                    (1 - textCountDown.sizeY) / 2f,
                    CommonTasks.ColorFromRGBA(255, 255, 255, (int)(255 * alphaFrac)),
                    sizeFac, false, camera, light, this, device);
            }

            // The restart warning fades in red as the losing countdown falls from 3 to 0, with the
            // number drawn under the text.
            if (isLosingBall) {
                if (losingCountdown < 3) {
                    int alphVal = (int)((1.0f - losingCountdown / 3f) * (255f));

                    Color colLBall = CommonTasks.ColorFromRGBA(255, 0, 0, alphVal);

                    float posY = 0.35f;
                    float sizeFacTxt = 0.1f;
                    textInfo2.SetSize(sizeFacTxt);
                    textInfo2.DrawText((1 - textInfo2.sizeX) / 2, posY, colLBall, sizeFacTxt, false, camera, light, this, device);
                    posY += textInfo2.sizeY * 1.02f;

                    sizeFacTxt = 0.2f;
                    textCountDown.SetSize(sizeFacTxt);
                    textCountDown.DrawText((1 - textCountDown.sizeX) / 2, posY, colLBall, sizeFacTxt, false, camera, light, this, device);

                }
            }

        }

        /// <summary>
        /// Display help text.
        /// </summary>
        public void DisplayHelpText(Microsoft.DirectX.Direct3D.Device device, float alphaFrac, Camera camera, LightProperties light) {

            if (!GameSetup.isShowHelpTexts) return; //Already done

            if (this.isShowHelpOn) {
                // Each 8-second row fades in over 0.5 s, holds until 7 s, fades out by 7.5 s and
                // stays hidden until the next row. While the loading screen shows, the bar is
                // drawn at the caller's alpha whatever the timer.
                if (helpTextDisplayTime < 7.5f | LoadingScreen.isShowing) {

                    float a;
                    if (helpTextDisplayTime <= 0.5f) a = helpTextDisplayTime * 2;
                    else if (helpTextDisplayTime > 0.5f &
                            helpTextDisplayTime < 7) a = 1;
                    else if (helpTextDisplayTime >= 7 &
                            helpTextDisplayTime <= 7.5f) a = (7.5f - helpTextDisplayTime) * 2;
                    else a = 0;

                    if (a < 0) a = 0;
                    if (a > 1) a = 1;

                    if (!LoadingScreen.isShowing) alphaFrac = a * alphaFrac;

                    Color master = CommonTasks.ColorFromRGBA(1.0f, 1.0f, 1.0f, alphaFrac);
                    Color masterShadow = CommonTasks.ColorFromRGBA(0.0f, 0.0f, 0.0f, alphaFrac);

                    float fSize = (0.04f);

                    float startYpos = 0.01f;

                    textHelp[0].SetSize(fSize);

                    // The action line is kept within 0.95 of the screen width.
                    if (textHelp[0].sizeX > 0.95f) textHelp[0].sizeX = 0.95f;

                    // The action line appears only when gauges are on; without it the control row
                    // moves up to the top.
                    if (GameSetup.isGauges) {
                        textHelp[0].DrawText((1 - textHelp[0].sizeX) / 2, startYpos, master, fSize, false, camera, light, this, device);
                        startYpos += textHelp[0].sizeY * 1.1f;
                    }

                    // Control row for non-tip rows: keyboard icon and key, a gap, mouse icon and
                    // button, a gap, joystick icon and button, centred. If it is wider than 0.95,
                    // icons and texts are divided by width/0.95 and the fixed margins are added
                    // back unscaled. Example: 1.14 wide gives a factor of 1.2.
                    if (!isCurrentHelpTextTip) {

                        fSize = (0.04f);

                        if (isCurrentHelpTextTip) fSize = (0.04f);

                        for (int i = 1; i < 4; i++) textHelp[i].SetSize(fSize);

                        // Icons take the height of the control texts so they line up in the row.
                        imgJoystick.SizeY = textHelp[1].sizeY;
                        imgKeyboard.SizeY = textHelp[1].sizeY;
                        imgMouse.SizeY = textHelp[1].sizeY;

                        float xMarginBetweenEach = (0.04f);
                        float xMarginAfter = (0.011f);

                        float totalSizeX = imgJoystick.SizeX + imgKeyboard.SizeX + imgMouse.SizeX
                                                + 2 * xMarginBetweenEach + 3 * xMarginAfter;

                        for (int i = 1; i < 4; i++)
                            totalSizeX += textHelp[i].sizeX;

                        if (totalSizeX > 0.95f) {
                            float factor = totalSizeX / 0.95f;

                            imgJoystick.SizeX = imgJoystick.sizeX / factor;
                            imgKeyboard.SizeX = imgKeyboard.sizeX / factor;
                            imgMouse.SizeX = imgMouse.sizeX / factor;
                            for (int i = 1; i < 4; i++) textHelp[i].sizeX = textHelp[i].sizeX / factor;


                            totalSizeX = imgJoystick.SizeX + imgKeyboard.SizeX + imgMouse.SizeX
                                                + 2 * xMarginBetweenEach + 3 * xMarginAfter;

                            for (int i = 1; i < 4; i++)
                                totalSizeX += textHelp[i].sizeX;
                        }

                        float startXpos = (1 - totalSizeX) / 2;

                        imgKeyboard.RenderButton(device, startXpos, startYpos,
                            masterShadow, false, null, null, -1, this, camera, light);
                        startXpos += imgKeyboard.SizeX + xMarginAfter;

                        textHelp[1].DrawText(startXpos, startYpos, master, textHelp[1].sizeY, false, camera, light, this, device);

                        startXpos += textHelp[1].sizeX + xMarginBetweenEach;

                        imgMouse.RenderButton(device, startXpos, startYpos,
                            masterShadow, false, null, null, -1, this, camera, light);

                        startXpos += imgMouse.SizeX + xMarginAfter;
                        textHelp[2].DrawText(startXpos, startYpos, master, textHelp[2].sizeY, false, camera, light, this, device);

                        startXpos += textHelp[2].sizeX + xMarginBetweenEach;

                        imgJoystick.RenderButton(device, startXpos, startYpos,
                            masterShadow, false, null, null, -1, this, camera, light);

                        startXpos += imgJoystick.SizeX + xMarginAfter;
                        textHelp[3].DrawText(startXpos, startYpos, master, textHelp[3].sizeY, false, camera, light, this, device);
                    }
                }
            }
        }
        #endregion

        #region DisplayScoreCounter

        /// <summary>
        /// Display score.
        /// </summary>
        public void DisplayScore(Microsoft.DirectX.Direct3D.Device device,
                                    RollinProp rollinProp, JoystickHandler joystick,
                                    bool isWrongDirection,
                                    RaceEvent currentEvent,
                                    PlayerBall ball,
                                    Camera camera, LightProperties light,
                                    bool isInPlay) {

            ColorValue colvb = new ColorValue(0, 0, 0, 255);
            Color colb = Color.FromArgb(colvb.ToArgb());
            Color cold = Color.FromArgb(colvb.ToArgb());

            Color colLRot = Color.FromArgb(colvb.ToArgb());

            #region msg

            Color colShad = colb;

            // Messages, gauges, gear hints and the wrong-way warning are hidden during slow-down
            // and on the info screens.
            if (!isTimeSlowDown & !isStartInfo & !isFinishInfo) {

                for (int i = 0; i < pickUpTextObj.Length; i++) {

                    // A message lives four seconds; tmpAlph falls from 1 to 0, blending the colour
                    // toward white and its alpha from 0.5 to 0 while the size grows from 0.1 to
                    // 0.2. Its height is ((1 - a) times the y speed + 1) squared minus 0.2, so
                    // with a y speed of -0.5 it rises from 0.8 to 0.05. AddPickUpMessage leaves
                    // the move style at 0, the only style drawn.
                    if (pickUpMsgExpTime[i] > timeSecs) {

                        float tmpAlph = (pickUpMsgExpTime[i] - timeSecs) / 4.0f;

                        ColorValue colv_4 = new ColorValue(pickUpMsgColv[i].Red * tmpAlph + (1.0f - tmpAlph),
                                                            pickUpMsgColv[i].Green * tmpAlph + (1.0f - tmpAlph),
                                                            pickUpMsgColv[i].Blue * tmpAlph + (1.0f - tmpAlph),
                                                            tmpAlph * 0.5f);


                        Color col_4 = CommonTasks.ColorFromRGBA(colv_4.Red, colv_4.Green, colv_4.Blue, colv_4.Alpha);

                        if (pickUpMoveStyle[i] == 0) {
                            pickUpTextObj[i].DrawText(0.5f + (1.0f - tmpAlph) * pickUpTxtSpeed[i].X,
                                                                FMath.Sq((1.0f - tmpAlph) * pickUpTxtSpeed[i].Y + 1f) - 0.2f,
                                                                col_4,
                                                                (1.0f - tmpAlph) * 0.1f + 0.1f, false, camera, light, this, device);
                        }
                    }

                }

                if (isInPlay & GameSetup.isGauges) {

                    textPressEsc.SetSize(0.02f);
                    textPressEsc.DrawText(0.01f, 0,
                        Color.White, 0.03f, false, camera, light, this, device);

                }

                float posY = 0;

                #region Rotations && RPM && Gears

                // Gear panel stacked at x 0.8; the gear-down hint pulses four times a second and
                // the gear-up hint once a second.
                if (isDrawGears) {
                    textGears0.DrawText(0.8f, posY, colLRot, 0.05f, false, camera, light, this, device);
                    posY += textGears0.sizeY * 0.9f;
                    textGears1.DrawText(0.8f, posY, colLRot, 0.1f, false, camera, light, this, device);
                    posY += textGears1.sizeY * 0.9f;

                    if (isGearDown) {
                        float tmpSize = 0.05f + FMath.Remainder(timeSecs * 4) * 0.1f;
                        textGearDown.SetSize(tmpSize);
                        textGearDown.DrawText(0.8f - textGearDown.sizeX / 2,
                            posY + 0.025f - tmpSize / 2, System.Drawing.Color.Red,
                            tmpSize, false, camera, light, this, device);
                    }

                    if (isGearUp) {
                        float tmpSize = 0.05f + FMath.Remainder(timeSecs) * 0.1f;
                        textGearUp.SetSize(tmpSize);
                        textGearUp.DrawText(0.8f - textGearUp.sizeX / 2, posY + 0.025f - tmpSize / 2,
                            System.Drawing.Color.White, tmpSize, false, camera, light, this, device);
                    }
                }

                #endregion

                // The wrong-way warning waits for UpdateCounter's one-second delay.
                if (isWrongDirection & isInPlay) {
                    if (wrongDirTimeUntilDisplay < 0) {
                        float sizeFac = 0.12f;
                        textInfo1.SetSize(sizeFac);
                        textInfo1.DrawText((1 - textInfo1.sizeX) / 2, 0.25f, System.Drawing.Color.Red, sizeFac, false, camera, light, this, device);
                    }
                }

            }
            #endregion
        }
        #endregion

        #region spec

        /// <summary>
        /// Count level time.
        /// </summary>
        public float CountLevelTime(float score, RaceEvent currentEvent) {
            // Level time stands still during start info and the countdown; countdown races
            // subtract scaled dt, others add it, so slow-down also slows the race clock.
            if (!isStartCountdown & !isStartInfo) {
                if (currentEvent.GetRaceData().isCountDown) score -= dt;
                else score += dt;
            }
            return score;
        }

        /// <summary>
        /// Count level time.
        /// </summary>
        public float CountLevelTimeTotal(float timeTotal) {
            // Total time follows the same pause rule but always counts up.
            if (!isStartCountdown & !isStartInfo) {
                timeTotal += dt;
            }
            return timeTotal;
        }

        #endregion

        #region Pick-up messages

        /// <summary>
        /// Add pick up message.
        /// </summary>
        /// <param name="msg">Message.</param>
        /// <param name="colv">Color value.</param>
        /// <param name="random">Random.</param>
        public void AddPickUpMessage(string msg, Microsoft.DirectX.Direct3D.ColorValue colv, Random random) {

            // Overwrites the oldest slot with a four-second message that drifts sideways at a
            // random rate between -1 and 1 and rises at 0.5 to 1, stored as a negative y speed.
            // Only the red, green and blue of the colour are kept.
            pickUpTextObj[pickUpArrayPointer].SetText(msg);

            pickUpMsgExpTime[pickUpArrayPointer] = timeSecs + 4.0f;

            float xSpeed = ((float)random.NextDouble() * 2.0f - 1.0f);
            float ySpeed = ((float)random.NextDouble() * 0.5f + 0.5f);

            pickUpTxtSpeed[pickUpArrayPointer] = new Vector2(xSpeed, -ySpeed);
            pickUpMsgColv[pickUpArrayPointer] = new ColorValue(colv.Red, colv.Green, colv.Blue);
            pickUpArrayPointer++;
            // Wraps so slots are reused oldest first.
            if (pickUpArrayPointer >= pickUpTextObj.Length) pickUpArrayPointer = 0;

        }
        #endregion

        #region Reset
        /// <summary>
        /// Reset counter at level start.
        /// </summary>
        public void ResetAtLevelStart() {

            // StartCounter sets timeSecs back to 0, so every expiry time is set to float.MinValue;
            // otherwise messages from the last level with later expiry times would show again.
            StartCounter();

            pickUpArrayPointer = 0;
            for (int i = 0; i < pickUpMsgExpTime.Length; i++) pickUpMsgExpTime[i] = float.MinValue;

            isLosingBall = false;

            progressdotPos = 0;
            for (int i = 0; i < progressdotPosOthers.Length; i++) progressdotPosOthers[i] = 0;

            // Both are set to -1; for the credits counter this selects the default credit text in
            // UpdateCounter.
            quitLevelIn = -1;
            displayEndCreditsCounter = -1;

            isFirstContactDone = false;

            // The three slide counters start from zero for the new level.
            gaugeSlideInCounter = 0;
            gaugeSlideOutCounter = 0;
            starsBarSlideOutCounter = 0;
        }
        #endregion

        #region progressbar
        /// <summary>
        /// Display progress.
        /// </summary>
        public void DisplayProgress(
            float barPosX, float barPosY, float offsetX,
            float[] offsetOtherBalls,
            ColorValue colorBall, ButtonImg progressbar, ButtonImg progressdot,
            Microsoft.DirectX.Direct3D.Device device, Camera camera, LightProperties light,
            Texture emptyTex) {

            // Dot position is smoothed with a weight of dt: pos = pos(1 - dt) + target dt.
            // Example: from 0.4 toward 0.6 with dt 0.02 gives 0.404. A position maps to 0.948 of
            // the bar width so the dot stays inside the bar.
            progressbar.RenderButton(device, barPosX, barPosY,
                                            Color.Black,
                                            false, null, null, -1, this, camera, light);

            progressdot.SizeY = progressbar.sizeY;

            float applyFactor = dt;

            // Opponent dots are drawn at the clamped value before this frame's smoothing, one
            // frame behind; progressdotPosOthers has 50 entries, the most offsets it can take.
            for (int i = 0; i < offsetOtherBalls.Length; i++) {
                float tmpProgPos = progressdotPosOthers[i];
                if (tmpProgPos < 0) tmpProgPos = 0f;
                if (tmpProgPos > 1) tmpProgPos = 1f;

                progressdotPosOthers[i] = progressdotPosOthers[i] * (1 - applyFactor) + offsetOtherBalls[i] * applyFactor;

                progressdot.RenderButton(device, tmpProgPos * progressbar.sizeX * 0.948f + barPosX, barPosY,
                                            Color.Black,
                                            false, emptyTex, emptyTex, -1, this, camera, light);
            }

            float barPosYdot = barPosY - (progressdot.sizeY - progressbar.sizeY) * 0.5f;

            // The player's dot is smoothed, clamped to 0..1 and drawn in the ball's colour.
            progressdotPos = progressdotPos * (1 - applyFactor) + offsetX * applyFactor;

            if (progressdotPos < 0) progressdotPos = 0.0f;
            if (progressdotPos > 1) progressdotPos = 1.0f;

            Color colPdot = CommonTasks.ColorFromRGBA(colorBall.Red, colorBall.Green, colorBall.Blue, colorBall.Alpha);

            progressdot.RenderButton(device, progressdotPos * progressbar.sizeX * 0.948f + barPosX, barPosYdot,
                                        colPdot, false, emptyTex, emptyTex, -1, this, camera, light);
        }
        #endregion

        #region EndOfGameText
        /// <summary>
        /// Display end of game text.
        /// </summary>
        public void DisplayEndOfGameText(Microsoft.DirectX.Direct3D.Device device, Camera camera, LightProperties light) {
            // Two centred lines at 0.3 and 0.37 of the screen height, sizes 0.07 and 0.05.
            ColorValue colvYellow = new ColorValue(70, 130, 180, 255);
            Color colY = Color.FromArgb(colvYellow.ToArgb());

            textEndOfGame0.DrawText((1 - textEndOfGame0.sizeX) / 2, 0.3f,
                colY, 0.07f, false, camera, light, this, device);

            textEndOfGame1.DrawText((1 - textEndOfGame1.sizeX) / 2, 0.37f,
                colY, 0.05f, false, camera, light, this, device);
        }

        /// <summary>
        /// Display Press any key button.
        /// </summary>
        public void DisplayPressAny(Microsoft.DirectX.Direct3D.Device device, Camera camera, LightProperties light) {
            // The prompt fades in over one true second after timeToDisplayPressAnyKey; 0.4 s later
            // it is 40 percent visible.
            if (timeSecsTrue > this.timeToDisplayPressAnyKey) {
                Color col = CommonTasks.ColorFromRGBA(1f, 1f, 1f, Math.Min(1f, (timeSecsTrue - this.timeToDisplayPressAnyKey)));
                float sizeFac = (0.04f);
                textPressToContinue.SetSize(sizeFac);
                textPressToContinue.DrawText(textPressToContinue.posXCenter, 0.99f - textPressToContinue.sizeY,
                    col, sizeFac, false, camera, light, this, device);
            }
        }
        #endregion

    }
}
