/*
 * Drives CoasterEditor.UpdateEditor one frame at a time: each frame re-acquires a DirectInput
 * keyboard bound to a small window, calls the form's protected OnKeyDown for the chosen keys,
 * reads the keyboard state and passes it with the mouse, camera, device, counter, a seeded Random
 * and a race area to the editor. The window, Direct3D device, keyboard and first race area are
 * static and built once for the class; each test loads c1001.coaster afresh, with textures, vertex
 * buffers and effect, and makes a new editor. Keys are often held over two frames to check that
 * the editor acts once per press.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.DirectX.Direct3D;
using Xunit;
using DI = Microsoft.DirectX.DirectInput;
using Mode = RollinCoaster.CoasterEditor.EditorMode;

namespace RollinCoaster.Tests
{
    /// <summary>
    /// The coaster editor driven frame by frame through CoasterEditor.UpdateEditor, with keyboard
    /// states read from a stand-in DirectInput keyboard bound to a window, on a coaster prepared
    /// as the editor's F6 load prepares one.
    /// </summary>
    [Collection("GameStatics")]
    public class EditorTests : IDisposable
    {
        /// <summary>
        /// Shared by every test; the constructor builds them only on its first run, when form is
        /// still null.
        /// </summary>
        static Form form;
        static Device device;
        static DI.Device keyboard;
        static RaceArea area;
        /// <summary>
        /// OnKeyDown is protected, so it is reached through reflection.
        /// </summary>
        static readonly MethodInfo OnKeyDownM = typeof(Control).GetMethod("OnKeyDown", BindingFlags.Instance | BindingFlags.NonPublic);

        /// <summary>
        /// Original values of RandomCoasterData's settings, which tests change and Dispose writes
        /// back.
        /// </summary>
        readonly float smoothFactor = RandomCoasterData.smoothFactor;
        readonly int minNz = RandomCoasterData.minNz;
        readonly int nX = RandomCoasterData.nX;
        /// <summary>
        /// A temp file that Dispose deletes.
        /// </summary>
        readonly string tmp = Path.Combine(Path.GetTempPath(), "rced" + Guid.NewGuid().ToString("N") + ".coaster");
        readonly MouseKeyboardHandler mouse = new MouseKeyboardHandler();
        readonly Camera camera = new Camera();
        readonly Counter counter = new Counter();
        /// <summary>
        /// Seeded, so coasters generated through F7 are the same on every run.
        /// </summary>
        readonly Random rand = new Random(7);
        Coaster c;
        CoasterEditor ed;

        public EditorTests()
        {
            // The trailing separator is trimmed because the paths below append "/coasters/...".
            GameSetup.executablePath = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/', '\\');
            if (form == null)
            {
                form = new Form { ClientSize = new System.Drawing.Size(320, 240) };
                // As GameEngine.InitGraphics creates its device.
                var pp = new PresentParameters { Windowed = true, SwapEffect = SwapEffect.Discard };
                // Windowed device with discarded swaps and software vertex processing, used to
                // load textures and buffers.
                device = new Device(0, DeviceType.Hardware, form, CreateFlags.SoftwareVertexProcessing, pp);
                keyboard = new DI.Device(DI.SystemGuid.Keyboard);
                keyboard.SetCooperativeLevel(form, DI.CooperativeLevelFlags.NonExclusive | DI.CooperativeLevelFlags.Foreground);
                keyboard.Acquire();
                RaceArea[] courses;
                // Only the first race area is kept, for UpdateEditor.
                Track.LoadLevelsFromFile(out courses, GameSetup.executablePath + "/coasters/leveldata_visland.lvl");
                area = courses[0];
            }
            // A fresh coaster and editor per test, so edits never carry over.
            c = Load(GameSetup.executablePath + "/coasters/c1001.coaster");
            ed = new CoasterEditor(c);
        }

        public void Dispose()
        {
            // RandomCoasterData's settings and the editor mode are static, so they are reset for
            // the next test.
            RandomCoasterData.smoothFactor = smoothFactor;
            RandomCoasterData.minNz = minNz;
            RandomCoasterData.nX = nX;
            CoasterEditor.isEditorMode = false;
            File.Delete(tmp);
        }

        /// <summary>One editor frame with exactly these keys (and modifiers) held.</summary>
        void Frame(params Keys[] keys)
        {
            // Each frame starts with no key down, so only the keys given below are held.
            keyboard.Unacquire();                 // releases every key
            keyboard.Acquire();
            foreach (Keys k in keys)
                OnKeyDownM.Invoke(form, new object[] { new KeyEventArgs(k) });
            // c is passed by ref because the editor can replace the coaster, as F7 in mode 6 does.
            ed.UpdateEditor(ref c, keyboard.GetCurrentKeyboardState(), mouse, camera, device, counter, null, rand, area);
        }

        /// <summary>Presses and releases a key: two frames.</summary>
        void Tap(params Keys[] keys) { Frame(keys); Frame(); }

        void Select(int seg)
        {
            // Home goes to segment 0, then each frame with a wheel step of 120 moves one segment
            // on.
            Tap(Keys.Home);
            for (int i = 0; i < seg; i++) { mouse.dz = 120; Frame(); }   // wheel steps one segment
            // Cleared so later frames don't keep scrolling.
            mouse.dz = 0;
            Assert.Equal(seg, ed.currentSegment);
        }

        static Coaster Load(string file)
        {
            // Prepared in this order: textures, vertex buffers, their contents, then the segment
            // effect.
            var k = new Coaster();
            Assert.True(k.LoadFromFile(file));
            k.LoadTextures(device);
            k.CreateVertexBuffers(device);
            k.FillSegmentsVertexBuffers(true);
            k.CreateSegmentEffect(device);
            return k;
        }

        static void SamePositions(Coaster a, Coaster b)
        {
            Assert.Equal(a.nSegments, b.nSegments);
            for (int k = 0; k < a.nSegments; k++)
                Assert.True((a.segments[k].pos - b.segments[k].pos).Length() < 0.01f, "segment " + k);
        }

        [Fact]
        public void ReturnAddsAndDeleteRemovesSegmentsOnlyAtTheEnd()
        {
            int n = c.nSegments;
            // A new editor starts in placement mode on the last segment.
            Assert.Equal(Mode.Placement, ed.editorMode);
            Assert.Equal(n - 1, ed.currentSegment);

            Frame(Keys.Return);
            // Return held over two frames adds one segment, which becomes the new last one.
            Frame(Keys.Return);                                       // still held: one segment
            Assert.Equal(n + 1, c.nSegments);
            Assert.Equal(n, ed.currentSegment);
            Assert.True(c.segments[n].isLastSegment);
            Assert.False(c.segments[n - 1].isLastSegment);
            Assert.True((c.segments[n].pos - c.segments[n - 1].pos).Length() > 1f);   // placed ahead

            Select(1);
            // Return and Delete act only on the last segment.
            Tap(Keys.Return);                                         // not at the end: nothing
            Tap(Keys.Delete);
            Assert.Equal(n + 1, c.nSegments);

            // With the last gap's railing turned off (NumPad1), Return still adds a segment with railings.
            Select(n - 1);
            // Turned off only if present, as NumPad1 toggles it.
            if (c.railingsT[n - 1, 0] != null) Tap(Keys.NumPad1);
            Assert.Null(c.railingsT[n - 1, 0]);
            Tap(Keys.End);
            Tap(Keys.Return);
            Assert.Equal(n + 2, c.nSegments);
            Assert.NotNull(c.railingsT[n, 0]);

            // n + 2 deletions are more than the coaster has, to show the count stops at three.
            for (int i = 0; i < n + 2; i++)
            {
                Tap(Keys.End);
                Tap(Keys.Delete);
            }
            Assert.Equal(3, c.nSegments);                             // never below three
            Assert.True(c.segments[2].isLastSegment);
            // Two railing rows for two gaps between three segments.
            Assert.Equal(2, c.railingsT.GetLength(0));

            // After deletions, F12 in mode 6 (impose style walks segments.Length) runs on the shorter array.
            Tap(Keys.D6);
            Tap(Keys.F12);
            Assert.Equal(c.nSegments, c.segments.Length);
            Assert.Equal(3, c.nSegments);
        }

        [Fact]
        public void GTogglesStartingPointInSelectModeExceptOnLastSegment()
        {
            // D1 selects select mode.
            Tap(Keys.D1);
            Assert.Equal(Mode.Select, ed.editorMode);
            Select(2);
            bool was = c.segments[2].isAStartingPoint;
            Frame(Keys.G);
            // Held over two frames, G toggles once; the empty Frame releases it before the next
            // Tap.
            Frame(Keys.G);                                            // held: one toggle
            Assert.Equal(!was, c.segments[2].isAStartingPoint);
            Frame();
            Tap(Keys.G);
            Assert.Equal(was, c.segments[2].isAStartingPoint);

            Tap(Keys.End);
            bool last = c.segments[c.nSegments - 1].isAStartingPoint;
            // On the last segment G changes nothing.
            Tap(Keys.G);
            Assert.Equal(last, c.segments[c.nSegments - 1].isAStartingPoint);
        }

        [Fact]
        public void CtrlCCopiesTextureCtrlVPastesToOneShiftCtrlVToAll()
        {
            Tap(Keys.D9);
            Assert.Equal(Mode.TextureEdit, ed.editorMode);
            // A texture that differs from segment 1's, taken from a railing if there is one.
            string other = c.railingsT[0, 0] != null ? c.railingsT[0, 0].textureFilename : "coaster/railingyellowblack2.png";
            Select(1);
            c.segments[1].textureFilenames[0] = other;
            c.segments[1].textureScaleArgX = 7f;
            // Ctrl+C: the control key itself plus C with the Control modifier.
            Tap(Keys.LControlKey | Keys.Control, Keys.C | Keys.Control);

            Select(3);
            Tap(Keys.LControlKey | Keys.Control, Keys.V | Keys.Control);
            Assert.Equal(other, c.segments[3].textureFilenames[0]);
            Assert.Equal(7f, c.segments[3].textureScaleArgX);
            // Plain Ctrl+V pastes only to the selected segment, leaving its neighbour unchanged.
            Assert.NotEqual(other, c.segments[2].textureFilenames[0]);

            // Shift+Ctrl+V pastes to every segment except the last, which has no mesh.
            Tap(Keys.LShiftKey | Keys.Shift, Keys.LControlKey | Keys.Control | Keys.Shift, Keys.V | Keys.Control | Keys.Shift);
            for (int i = 0; i < c.nSegments - 1; i++)
                Assert.Equal(other, c.segments[i].textureFilenames[0]);
        }

        [Fact]
        public void SmoothingKeysSetResolutionAndF7RebuildsTheTrack()
        {
            Tap(Keys.D7);
            Assert.Equal(Mode.SmoothCoaster, ed.editorMode);
            int segs = c.nSegments;
            // With minNz 3, N gives four rows; two Shift+N steps stop at the floor of two.
            RandomCoasterData.minNz = 3;
            Tap(Keys.N);
            Assert.Equal(4, c.nZ);
            Tap(Keys.LShiftKey | Keys.Shift, Keys.N | Keys.Shift);
            Tap(Keys.LShiftKey | Keys.Shift, Keys.N | Keys.Shift);
            Assert.Equal(2, c.nZ);                                    // floor of two rows

            RandomCoasterData.smoothFactor = 0.15f;
            Tap(Keys.LShiftKey | Keys.Shift, Keys.X | Keys.Shift);
            // Shift+X lowers the factor from 0.15, but not below 0.1.
            Assert.Equal(0.1f, RandomCoasterData.smoothFactor, 3);    // floor of 0.1

            int rows = c.segments.Take(segs).Sum(s => s.nZ);
            RandomCoasterData.smoothFactor = 5f;
            // F7 rebuilds with the new factor: same segment count, different total rows.
            Tap(Keys.F7);
            Assert.Equal(segs, c.nSegments);
            Assert.NotEqual(rows, c.segments.Take(segs).Sum(s => s.nZ));
        }

        [Fact]
        public void F7InMode6GeneratesRandomCoasterThatSavesAndLoads()
        {
            Coaster old = c;
            Tap(Keys.D8);
            // Mode 8 with C copies the current segment's profile into xCopy.
            Tap(Keys.C);                                              // copies this coaster's profile
            Tap(Keys.D6);
            Assert.Equal(Mode.GenerateRandom, ed.editorMode);
            // The generated coaster gets eight more cross-section points than the loaded one.
            RandomCoasterData.nX = old.nX + 8;
            Frame(Keys.F7);
            Coaster generated = c;
            Frame(Keys.F7);
            // F7 held over three frames generates one coaster.
            Frame(Keys.F7);                                           // still held: one coaster
            Frame();
            Assert.Same(generated, c);
            Assert.NotSame(old, c);
            Assert.Equal(old.filename, c.filename);                   // saving still targets the same file
            Assert.True(c.nSegments >= 3);
            Assert.Equal(c.nSegments - 1, ed.currentSegment);
            Assert.True(c.segments[c.nSegments - 1].isLastSegment);

            // The generated coaster is saved and reloaded to check its positions.
            c.SaveToFile(tmp);
            SamePositions(c, Load(tmp));

            // A profile with more points than the one copied before is copied whole.
            Tap(Keys.D8);
            Tap(Keys.C);
            // The new, longer profile is copied whole, up to its last point.
            Assert.Equal(c.segments[ed.currentSegment].x[c.nX - 1], ed.xCopy[c.nX - 1]);
        }

        [Fact]
        public void RightButtonInIceMappingEditsThePreviousSegmentAndNothingOnTheFirst()
        {
            Select(2);
            // D4 selects ice-mapping mode while segment 2 is selected.
            Tap(Keys.D4);
            Assert.Equal(Mode.Icemapping, ed.editorMode);
            float a0 = c.segments[1].mixingA0;
            // Right button (index 1) with a drag of -50 edits segment 1, the one before the
            // selection.
            mouse.buttons[1] = true;
            mouse.dx = -50;                                           // drags the first boundary by 0.1
            Frame();
            Assert.NotEqual(a0, c.segments[1].mixingA0);

            mouse.buttons[1] = false;
            mouse.dx = 0;
            // Mode 2 is chosen before selecting segment 0.
            Tap(Keys.D2);
            Select(0);
            Tap(Keys.D4);
            a0 = c.segments[0].mixingA0;
            mouse.buttons[1] = true;
            mouse.dx = -50;
            Frame();
            mouse.buttons[1] = false;
            mouse.dx = 0;
            // Segment 0 has no segment before it, so the drag changes nothing.
            Assert.Equal(a0, c.segments[0].mixingA0);
        }

        [Fact]
        public void EditedCoasterSavesAndLoadsWithItsEdits()
        {
            // Two segments are added at the end first, so the save also holds added segments.
            Tap(Keys.Return);
            Tap(Keys.Return);
            Tap(Keys.D1);
            Select(1);
            Tap(Keys.G);
            bool start1 = c.segments[1].isAStartingPoint;

            c.SaveToFile(tmp);
            // Saving sets the coaster's file name to the name alone, without its folder.
            Assert.Equal(Path.GetFileName(tmp), c.filename);
            Coaster back = Load(tmp);
            SamePositions(c, back);
            Assert.Equal(start1, back.segments[1].isAStartingPoint);
            Assert.True(back.segments[back.nSegments - 1].isLastSegment);

            // A deletion is saved too, and the loaded coaster edits on.
            int n = c.nSegments;
            // Mode 2, End and Delete remove the last segment before the next save.
            Tap(Keys.D2);
            Tap(Keys.End);
            Tap(Keys.Delete);
            c.SaveToFile(tmp);
            c = Load(tmp);
            Assert.Equal(n - 1, c.nSegments);
            // A new editor for the reloaded coaster, to show it can be edited further.
            ed = new CoasterEditor(c);
            Tap(Keys.Return);
            Assert.Equal(n, c.nSegments);
        }
    }
}
