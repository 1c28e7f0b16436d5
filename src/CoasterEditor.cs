/*
 * Edits a coaster track made of segments, one frame at a time, from DirectInput keyboard state and
 * mouse deltas. UpdateEditor runs each frame: it reads the mode keys, moves the camera for the
 * current view, runs the handlers of the current EditorMode, checks save and load, and rebuilds
 * geometry when isCursorMoved or isCalcCoaster is set. A cursor made of currentSegment, basePos,
 * currentDist, currentEditorYaw, currentPitch, currentYaw and currentRoll is read from the
 * selected segment by UpdateCurrent and written back by MoveSegment. Most keys pass through bool
 * latch fields so an action fires once per press. Handlers that build a whole new Coaster return
 * it, and UpdateEditor swaps it in through its ref parameter.
 */
using System;
using System.Collections.Generic;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;
using Microsoft.DirectX.DirectInput;
using Device = Microsoft.DirectX.Direct3D.Device;

namespace RollinCoaster
{
    /// <summary>
    /// Keeps no reference to the Coaster it edits; every method receives it, and the cursor fields
    /// refer to it only by segment index. InitEditor therefore has to run again whenever a
    /// different coaster takes over, as the random-generation and load handlers do.
    /// </summary>
    public class CoasterEditor
    {
        /// <summary>
        /// Static, so it can be read without an instance; UpdateEditor sets it to true on every
        /// call, and nothing in this class sets it back to false.
        /// </summary>
        public static bool isEditorMode = false;

        /// <summary>
        /// Camera behaviour, switched with F1, F2 and F3 in MoveCamera; UpdateEditor picks
        /// FlyCameraAlong, FlyCameraTop or the camera's own free movement from it.
        /// </summary>
        public enum ViewMode { along, top, free};
        public ViewMode viewMode = ViewMode.along;

        /// <summary>
        /// Decides which handlers UpdateEditor runs each frame. CheckMode maps the number keys onto
        /// these values, but not in declaration order: key 3 gives Profile and key 5 gives
        /// MoveCoaster.
        /// </summary>
        public enum EditorMode { Select, Placement, Profile, Icemapping, MoveCoaster, GenerateRandom, SmoothCoaster, ProfileEdit, TextureEdit};
        public EditorMode editorMode = EditorMode.Placement;

        /// <summary>
        /// Clipboard for one segment's texture settings, filled by Ctrl+C and applied by Ctrl+V in
        /// CheckForTextureEdit. InitEditor creates these arrays only when they are null, so the
        /// clipboard survives loading or generating another coaster.
        /// </summary>
        public string[] texFilenamesCopy;
        /// <summary>
        /// Railing texture names for columns 0 and 1 of railingsT. An entry stays null until a copy
        /// has been made, and paste skips null entries.
        /// </summary>
        public string[] texRailingFilenames;
        public float texScaleXCopy;
        public float texScaleZCopy;
        public bool isFitTexCopy;
        public bool isTranspTexCopy;
        public int texMtrlTypeCopy;
        public ColorValue emissiveColorCopy;
        public ColorValue overlayColorCopy;

        /// <summary>
        /// Static display flag; CheckMode sets it from whether LeftShift is held while SysRq is
        /// down, and InitEditor turns it back on.
        /// </summary>
        public static bool isDisplayText = true;
        /// <summary>
        /// Four labels; currentIcePoint is kept in the same range 0 to 3 by EditIceProfile.
        /// </summary>
        public string[] icePointDesc = new string[] { "Right Ice", "Right Metal", "Left Metal", "Left Ice" };

        /// <summary>
        /// Target position for the selected segment. For segment 0, PlaceSegment moves it directly.
        /// For later segments, ApplyYawPitchDist rebuilds it as basePos plus currentDist along the
        /// direction given by currentEditorYaw and currentPitch. MoveSegment copies it into the
        /// segment.
        /// </summary>
        public Vector3 currentPos;
        /// <summary>
        /// Index into coaster.segments. SelectSegment clamps it to 0..nSegments-1, and adding or
        /// deleting a segment acts only while it holds the last index.
        /// </summary>
        public int currentSegment;
        public float currentDist;
        /// <summary>
        /// currentYaw and currentRoll are the selected segment's own angles, which MoveSegment
        /// stores into it. currentEditorYaw and currentPitch only describe the direction from the
        /// previous segment to the cursor, and currentDist is the length along it.
        /// </summary>
        public float currentYaw, currentEditorYaw, currentRoll, currentPitch, currentRadAngle, currentRad;
        /// <summary>
        /// Index of the profile point that MovePoint drags; SelectPoint wraps it within the
        /// selected segment's nX.
        /// </summary>
        public int currentProfileI;

        /// <summary>
        /// Origin that ApplyYawPitchDist measures the cursor from: the previous segment's position,
        /// or segment 0's own position while segment 0 is selected.
        /// </summary>
        public Vector3 basePos;
        /// <summary>
        /// User offsets added to the camera placement. MoveCamera changes them at fixed rates per
        /// second, and ResetEditorCamera sets them back to zero.
        /// </summary>
        public float cameraDist, cameraAbove, cameraRight, cameraPitch, cameraYaw;

        /// <summary>
        /// Which of the four mixing values EditIceProfile adjusts.
        /// </summary>
        public int currentIcePoint = 0;
 
        /// <summary>
        /// Asks for a geometry rebuild at the end of UpdateEditor. It starts true so the first
        /// frame rebuilds, many handlers set it, and MoveAllSegments and MoveSegment clear it.
        /// </summary>
        public bool isCalcCoaster = true;
        /// <summary>
        /// Set by the mouse handlers when the mouse moved this frame; like isCalcCoaster, it
        /// triggers the rebuild at the end of UpdateEditor.
        /// </summary>
        public bool isCursorMoved;
        /// <summary>
        /// Key latches. Each is set while its key is held, so the guarded action runs once per
        /// press, and is cleared in a frame when the key is up. Some are shared between modes:
        /// isFitPressed serves G in Select mode and NumPad0 in TextureEdit mode, and
        /// isGenerateRandomPressed serves F12 in GenerateRandom mode and F7 in SmoothCoaster mode.
        /// </summary>
        public bool isSegmentAdded;
        public bool isSavePressed, isLoadPressed;
        public bool isModePressed;
        public bool isUpDownPressed;
        public bool isRightRailingPressed;
        public bool isLeftRailingPressed;
        public bool isSegmentDeleted;
        public bool isGenerateRandomPressed;
        private bool isGenerateOutlayPressed, isGenerateHeightPressed, isMakeEvenHeightsPressed, isAddBumpPressed, isRemoveXsectionsPressed;
        public bool zKeyPressed, xKeyPressed, sKeyPressed, nKeyPressed, cKeyPressed, gKeyPressed;
        public bool isRightPressed, isLeftPressed, isFitPressed, isMtrlPressed, isTranspPressed;
        public bool dKeyPressed, uKeyPressed;

        /// <summary>
        /// Profile point buffers for CopyProfile and PasteProfile; they stay null until the first
        /// copy, and PasteProfile does nothing while they are null.
        /// </summary>
        public float[] xCopy = null;
        public float[] yCopy = null;
       
        /// <summary>
        /// Points the editor at the coaster's last segment and loads the cursor from it.
        /// </summary>
        public CoasterEditor(Coaster coaster)
        {
            InitEditor(coaster);
        }
        public void InitEditor(Coaster coaster)
        {
            // Created only once, so a texture copied in one coaster can be pasted into the next.
            if (texFilenamesCopy == null) texFilenamesCopy = new string[3];
            if (texRailingFilenames == null) texRailingFilenames = new string[2];

            // Starts on the last segment, the only one at which Return appends a segment and
            // Delete removes one.
            currentSegment = coaster.nSegments-1;
            UpdateCurrent(coaster);
            isDisplayText = true;
        }

        /// <summary>
        /// Reloads the cursor from the selected segment and asks for a rebuild. Segment 0 has no
        /// predecessor, so its distance, pitch and editor yaw are zero and basePos is its own
        /// position. Later segments get currentDist, currentEditorYaw and currentPitch from the
        /// offset to the previous segment. ApplyYawPitchDist then rebuilds currentPos from those
        /// values, so the cursor agrees with what the placement controls will change.
        /// </summary>
        public void UpdateCurrent(Coaster coaster)
        {
            if (currentSegment==0)
            {
                currentDist = 0;
                currentYaw = coaster.segments[0].yawAngle; 
                currentEditorYaw = 0;
                currentRoll = coaster.segments[0].rollAngle; 
                currentPitch = 0;

                basePos = coaster.segments[0].pos;
                currentPos = coaster.segments[0].pos;

                currentRad = coaster.segments[currentSegment].rad;
                currentRadAngle = coaster.segments[currentSegment].radAngle;
            }
            else
            {
                // Example: the previous segment at (0,0,0) and the selected one at (30,0,40) give
                // currentDist 50.
                Vector3 diff = coaster.segments[currentSegment].pos - coaster.segments[currentSegment - 1].pos;
                currentDist = diff.Length();

                currentYaw = coaster.segments[currentSegment].yawAngle;
                currentRoll = coaster.segments[currentSegment].rollAngle;
                CalcEditorYawPitch(coaster);

                // basePos must be set before ApplyYawPitchDist, which adds the offset to it.
                basePos = coaster.segments[currentSegment - 1].pos;
                currentRad = coaster.segments[currentSegment].rad;
                currentRadAngle = coaster.segments[currentSegment].radAngle;

                ApplyYawPitchDist();

                // In debug builds, compares the rebuilt currentPos with the stored position and
                // shows both when they are more than 100 units apart, meaning the derived yaw and
                // pitch did not reproduce the segment's position.
                if (GameSetup.DEBUG)
                {
                    Vector3 vecDiff = coaster.segments[currentSegment].pos - currentPos;
                    float posDiff = vecDiff.Length();
                    if (posDiff > 100)
                    {
                        System.Windows.Forms.MessageBox.Show("Diff: " + posDiff.ToString("N1") + "\ncurrentPos:" + CommonTasks.VecToStr(currentPos, "N0") + " segmentPos:" + CommonTasks.VecToStr(coaster.segments[currentSegment].pos, "N0") + "\neditoryaw:" + currentEditorYaw);
                        System.Windows.Forms.MessageBox.Show("Improbably large diff when calculating angles from position in CoasterEditor.UpdateCurrent()");
                    }
                }
            }
            // Set even when nothing changed, so every change of selection is followed by a rebuild
            // at the end of UpdateEditor.
            isCalcCoaster = true;
        }
        
        /// <summary>
        /// Runs one editor frame in a fixed order: mode keys, camera, railing toggles, the current
        /// mode's handlers, save, load, and the rebuild. The coaster is passed by reference because
        /// random generation and loading replace it, and the caller must keep the instance it gets
        /// back. The keyboard state may be null; most handlers then return at once, while the
        /// mouse-only parts still run.
        /// </summary>
        public void UpdateEditor(ref Coaster coaster, KeyboardState state, MouseKeyboardHandler mouse, Camera camera, Device device, Counter counter, GroundMap groundMap, System.Random rand, RaceArea currentArea)
        {
            isEditorMode = true;
            CheckMode(state);
            // Each view applies the key-driven offsets first. Free view then lets the camera move
            // itself from the same keyboard state.
            if (viewMode == ViewMode.along)
            {
                MoveCamera(state, counter.dt);
                FlyCameraAlong(camera, coaster, counter.dt);
            }
            else if (viewMode == ViewMode.top)
            {
                MoveCamera(state, counter.dt);
                FlyCameraTop(camera, coaster, counter.dt);
            }
            else if(viewMode == ViewMode.free)
            {
                MoveCamera(state, counter.dt);
                camera.MoveCamera(counter.dt, state);
            }

            // The railing toggles on NumPad1 and NumPad2 work in every editor mode.
            EditRailing(state, coaster, device);

            if (editorMode == EditorMode.Select)
            {
                // Select mode: the wheel, Home and End pick a segment, and G toggles its
                // starting-point flag.
                SelectSegment(state, mouse, coaster);
                CheckForStartingPointAdd(state, coaster);
            }
            else if (editorMode == EditorMode.Placement)
            {
                // The cursor is moved before Return can append a segment, so AddSegment builds on
                // this frame's cursor yaw and roll. Delete is checked after Return.
                PlaceSegment(mouse, coaster);
                CheckForAddSegment(state, coaster, device);
                CheckForDeleteSegment(state, coaster);
                SelectSegment(state, mouse, coaster);
            }
            else if(editorMode == EditorMode.MoveCoaster)
            {
                PlaceCoaster(mouse, coaster);
            }

            else if(editorMode == EditorMode.Profile)
            {
                EditProfile(mouse, state, coaster);
                CheckForAddSegment(state, coaster, device);
                SelectSegment(state, mouse, coaster);
            }

            else if (editorMode == EditorMode.Icemapping)
            {
                EditIceProfile(mouse, state, coaster);
                CheckForAddSegment(state, coaster, device);
            }
            else if (editorMode == EditorMode.GenerateRandom)
            {
                EditRandomParameters(state, mouse);
                // A non-null result means F7 built a new coaster. It keeps the old file name, and
                // the old coaster's vertex buffers are released before the reference is replaced,
                // so the handlers below already work on the new coaster.
                Coaster newCoaster = CheckForGenerateRandomOutlay(state, mouse,device, rand);
                if (newCoaster != null)
                {
                    string filename = coaster.filename;
                    coaster.DisposeAllVertexBuffer();
                    coaster = newCoaster;
                    coaster.filename = filename;
                }
                CheckForGenerateHeight(state, coaster, mouse, groundMap, rand);
                CheckForMakeEvenHeights(state, coaster, mouse, groundMap, rand);
                CheckForAddBump(state, coaster, mouse, groundMap, rand);
                CheckForRemoveXsections(state, coaster, mouse, groundMap, rand);
                CheckForImposeStyle(state, coaster, mouse, groundMap, rand, device, currentArea);
                SelectSegment(state, mouse, coaster);
            }
            else if (editorMode == EditorMode.SmoothCoaster)
            {
                // Passed by reference like the other replacement paths, though this handler
                // rebuilds the coaster in place.
                CheckForSmoothCoaster(ref coaster, state, mouse, device);
                SelectSegment(state, mouse, coaster);
            }
            else if(editorMode == EditorMode.ProfileEdit)
            {
                // ProfileEdit does not call SelectSegment, so the wheel here cycles profile points
                // rather than segments.
                SelectPoint(mouse, state, coaster);
                MovePoint(mouse, state, coaster);
            }
            else if (editorMode == EditorMode.TextureEdit)
            {
                SelectSegment(state, mouse, coaster);
                CheckForTextureEdit(state, coaster, counter, device);
            }
            CheckForSaveCoaster(state, coaster);
            // A loaded coaster replaces the current one, and the area colors are applied to it at
            // once.
            Coaster iCoaster = CheckForLoadCoaster(state, device);
            if (iCoaster != null)
            {
                coaster = iCoaster;
                currentArea.ApplyColors(coaster);
            }

            // Rebuilds only when the mouse moved or a handler asked for it.
            if (isCursorMoved|isCalcCoaster)
            {
                // Non-short-circuit operators; & binds tighter than |, so this reads: MoveCoaster,
                // or Profile with a rebuild request, or GenerateRandom with a rebuild request.
                // Those cases recompute every segment. Everything else, such as a mouse drag in
                // Profile mode without isCalcCoaster, goes through MoveSegment, which also writes
                // the cursor into the selected segment.
                if (editorMode==EditorMode.MoveCoaster|editorMode==EditorMode.Profile&isCalcCoaster|editorMode==EditorMode.GenerateRandom&isCalcCoaster)
                {
                    MoveAllSegments(coaster);
                }
                else
                {
                    MoveSegment(coaster, device, counter);
                }
                // Colors are applied again after each rebuild.
                currentArea.ApplyColors(coaster);
            }
        }

        /// <summary>
        /// F12 restyles the whole coaster for the current area once per press, asks for a rebuild,
        /// and reruns the AI analysis on the result.
        /// </summary>
        private void CheckForImposeStyle(KeyboardState state, Coaster coaster, MouseKeyboardHandler mouse, GroundMap groundMap, System.Random rand, Device device, RaceArea currentArea)
        {
            if (state == null) return;

            if (state[Key.F12])
            {
                if (!isGenerateRandomPressed)
                {
                    isGenerateRandomPressed = true;
                    coaster.GenerateImposeStyle(rand, device, currentArea);
                    isCalcCoaster = true;
                    coaster.AnalyzeForAI();
                }
            }
            else
            {
                isGenerateRandomPressed = false;
            }
        }
        /// <summary>
        /// G toggles isAStartingPoint on the selected segment once per press; the last segment is
        /// left unchanged.
        /// </summary>
        public void CheckForStartingPointAdd(KeyboardState state, Coaster coaster)
        {
            if (state == null) return;
            if (coaster.segments[currentSegment].isLastSegment) return;

            if (state[Key.G])
            {
                if (!isFitPressed)
                {
                    isFitPressed = true;
                    coaster.segments[currentSegment].isAStartingPoint = !coaster.segments[currentSegment].isAStartingPoint;
                }
            }
            else isFitPressed = false;
        }
        public void CheckForTextureEdit(KeyboardState state, Coaster coaster, Counter counter, Device device)
        {
            if (state == null) return;
            if (coaster.segments[currentSegment].isLastSegment) return;

            // G flips transparency without setting isCalcCoaster; NumPad0 below does set it.
            if (state[Key.G])
            {
                if (!isTranspPressed)
                {
                    isTranspPressed = true;
                    coaster.segments[currentSegment].isTransparent=!coaster.segments[currentSegment].isTransparent;
                }
            }
            else isTranspPressed = false;
            if (state[Key.NumPad0])
            {
                if (!isFitPressed)
                {
                    isFitPressed = true;
                    coaster.segments[currentSegment].isFitTexture = !coaster.segments[currentSegment].isFitTexture;
                    isCalcCoaster = true;
                }
            }
            else isFitPressed = false;
            // K is tested first, so holding K and L together only increments. L stops at 0.
            if (state[Key.K])
            {
                if (!isMtrlPressed)
                {
                    isMtrlPressed = true;
                    coaster.segments[currentSegment].surfaceMaterialType++;
                }
            }
            else if (state[Key.L])
            {
                if (!isMtrlPressed)
                {
                    isMtrlPressed = true;
                    coaster.segments[currentSegment].surfaceMaterialType--;
                    if (coaster.segments[currentSegment].surfaceMaterialType < 0) coaster.segments[currentSegment].surfaceMaterialType = 0;
                }
            }
            else isMtrlPressed = false;
            

            //copy texture
            if (state[Key.C] & state[Key.LeftControl])
            {
                // CopyTo writes the segment's texture names into the three-slot clipboard from
                // index 0. When the segment has no railing on a side, that side's railing name
                // falls back to a fixed texture path, so a later paste still has a name to give
                // railings that exist.
                coaster.segments[currentSegment].textureFilenames.CopyTo(texFilenamesCopy, 0);
                emissiveColorCopy = coaster.segments[currentSegment].emissiveColor;
                overlayColorCopy = coaster.segments[currentSegment].overlayColor;
                texScaleXCopy = coaster.segments[currentSegment].textureScaleArgX;
                texScaleZCopy = coaster.segments[currentSegment].textureScaleArgZ;
                isFitTexCopy = coaster.segments[currentSegment].isFitTexture;
                isTranspTexCopy = coaster.segments[currentSegment].isTransparent;
                texMtrlTypeCopy = coaster.segments[currentSegment].surfaceMaterialType;

                // A new array on each copy, so names from an earlier copy never remain.
                texRailingFilenames = new string[2];
                if (coaster.railingsT[currentSegment, 0] != null)
                    texRailingFilenames[0] = coaster.railingsT[currentSegment, 0].textureFilename;
                else texRailingFilenames[0] = "coaster/railingyellowblack2.png";
                if (coaster.railingsT[currentSegment, 1] != null)
                    texRailingFilenames[1] = coaster.railingsT[currentSegment, 1].textureFilename;
                else texRailingFilenames[1] = "coaster/railingyellowblack2.png";
            }

            //paste texture
            if (state[Key.V] & state[Key.LeftControl])
            {
                // With LeftShift the paste goes to every segment except the last, reloading each
                // one's texture. Without it, only the selected segment changes.
                if (state[Key.LeftShift])
                {
                    for (int i = 0; i < coaster.nSegments-1; i++)
                    {
                        texFilenamesCopy.CopyTo(coaster.segments[i].textureFilenames, 0);
                        coaster.segments[i].emissiveColor = emissiveColorCopy;
                        coaster.segments[i].overlayColor = overlayColorCopy;
                        coaster.segments[i].textureScaleArgX = texScaleXCopy;
                        coaster.segments[i].textureScaleArgZ = texScaleZCopy;
                        coaster.segments[i].isFitTexture = isFitTexCopy;
                        coaster.segments[i].isTransparent = isTranspTexCopy;
                        coaster.segments[i].LoadTexture(device, true);
                        coaster.segments[i].surfaceMaterialType = texMtrlTypeCopy;

                        for (int n = 0; n < 2; n++)
                        {
                            // A railing is updated only when it exists and a name was copied for
                            // its side; pasting never creates railings.
                            if (coaster.railingsT[i, n] != null && texRailingFilenames[n] != null)
                            {
                                coaster.railingsT[i, n].textureFilename = texRailingFilenames[n];
                                coaster.railingsT[i, n].LoadTexture(device, true);
                            }
                        }
                        
                    }
                }
                else
                {
                    texFilenamesCopy.CopyTo(coaster.segments[currentSegment].textureFilenames, 0);
                    coaster.segments[currentSegment].emissiveColor = emissiveColorCopy;
                    coaster.segments[currentSegment].overlayColor = overlayColorCopy;
                    coaster.segments[currentSegment].textureScaleArgX = texScaleXCopy;
                    coaster.segments[currentSegment].textureScaleArgZ = texScaleZCopy;
                    coaster.segments[currentSegment].isFitTexture = isFitTexCopy;
                    coaster.segments[currentSegment].isTransparent = isTranspTexCopy;
                    coaster.segments[currentSegment].surfaceMaterialType = texMtrlTypeCopy;
                    for (int n = 0; n < 2; n++)
                    {
                        if (coaster.railingsT[currentSegment, n] != null && texRailingFilenames[n] != null)
                        {
                            coaster.railingsT[currentSegment, n].textureFilename = texRailingFilenames[n];
                            coaster.railingsT[currentSegment, n].LoadTexture(device,true);
                        }
                    }
                    coaster.segments[currentSegment].LoadTexture(device, true);
                }
                // Scale, flag and color changes all reach the geometry through the rebuild.
                isCalcCoaster = true;
            } 

            //increase/decrease texture scale
            if (state[Key.H] & !state[Key.LeftShift] & !state[Key.RightShift])
            {
                // Scale changes at 2 per second: with dt 0.25 s one frame adds 0.5. Shift reverses
                // the direction, and the value never drops below 0.1.
                coaster.segments[currentSegment].textureScaleArgX += counter.dt * 2;
                isCalcCoaster = true;
            }
            if (state[Key.H] & (state[Key.LeftShift] | state[Key.RightShift]))
            {
                coaster.segments[currentSegment].textureScaleArgX -= counter.dt * 2;
                if(coaster.segments[currentSegment].textureScaleArgX<0.1f) coaster.segments[currentSegment].textureScaleArgX = 0.1f;
                isCalcCoaster = true;
            }
            if (state[Key.J]& !state[Key.LeftShift] & !state[Key.RightShift])
            {
                coaster.segments[currentSegment].textureScaleArgZ += counter.dt * 2;
                isCalcCoaster = true;
            }
            if (state[Key.J] & (state[Key.LeftShift] | state[Key.RightShift]))
            {
                coaster.segments[currentSegment].textureScaleArgZ -= counter.dt * 2;
                if (coaster.segments[currentSegment].textureScaleArgZ < 0.1f) coaster.segments[currentSegment].textureScaleArgZ = 0.1f;
                isCalcCoaster = true;
            }

            //select texture
            if (state[Key.T])
            {
                // The chosen path is cut to its last component after splitting on both slash kinds
                // and is stored under coaster/. For example, a pick of tex\coaster\stone.png
                // becomes coaster/stone.png in slot 0 of textureFilenames. LoadTexture then
                // reloads the segment.
                if (!isLoadPressed)
                {
                    isLoadPressed = true;
                    System.Windows.Forms.OpenFileDialog fd = new System.Windows.Forms.OpenFileDialog();
                    fd.Title = "Select texture to use for coaster standard-surface";
                    fd.CheckFileExists = true;
                    fd.AddExtension = true;
                    fd.InitialDirectory = GameSetup.executablePath + "\\" + GameSetup.texturePath + "\\coaster\\";
                    fd.Multiselect = false;
                    System.Windows.Forms.DialogResult res = fd.ShowDialog();
                    if (res == System.Windows.Forms.DialogResult.OK && fd.FileName != null && fd.FileName != "")
                    {
                        string[] split;
                        string filename = fd.FileName;
                        split = filename.Split(new char[] { '\\', '/' });
                        filename = split[split.Length - 1];
                        coaster.segments[currentSegment].textureFilenames[0] = "coaster/" + filename;
                        coaster.segments[currentSegment].LoadTexture(device, true);
                    }
                }
            }
            else
            {
                isLoadPressed = false;
            }
            // Y fills slot 1 of textureFilenames the same way.
            if (state[Key.Y])
            {
                if (!isLoadPressed)
                {
                    isLoadPressed = true;
                    System.Windows.Forms.OpenFileDialog fd = new System.Windows.Forms.OpenFileDialog();
                    fd.Title = "Select texture to use for coaster surface gloss map";
                    fd.CheckFileExists = true;
                    fd.AddExtension = true;
                    fd.InitialDirectory = GameSetup.executablePath + "\\" + GameSetup.texturePath + "\\coaster\\";
                    fd.Multiselect = false;
                    System.Windows.Forms.DialogResult res = fd.ShowDialog();
                    if (res == System.Windows.Forms.DialogResult.OK && fd.FileName != null && fd.FileName != "")
                    {
                        string[] split;
                        string filename = fd.FileName;
                        split = filename.Split(new char[] { '\\', '/' });
                        filename = split[split.Length - 1];
                        coaster.segments[currentSegment].textureFilenames[1] = "coaster/" + filename;
                        coaster.segments[currentSegment].LoadTexture(device, true);
                    }
                }
            }
            else
            {
                isLoadPressed = false;
            }
            // U fills slot 2 of textureFilenames, with the same dialog title as Y.
            if (state[Key.U])
            {
                if (!isLoadPressed)
                {
                    isLoadPressed = true;
                    System.Windows.Forms.OpenFileDialog fd = new System.Windows.Forms.OpenFileDialog();
                    fd.Title = "Select texture to use for coaster surface gloss map";
                    fd.CheckFileExists = true;
                    fd.AddExtension = true;
                    fd.InitialDirectory = GameSetup.executablePath + "\\" + GameSetup.texturePath + "\\coaster\\";
                    fd.Multiselect = false;
                    System.Windows.Forms.DialogResult res = fd.ShowDialog();
                    if (res == System.Windows.Forms.DialogResult.OK && fd.FileName != null && fd.FileName != "")
                    {
                        string[] split;
                        string filename = fd.FileName;
                        split = filename.Split(new char[] { '\\', '/' });
                        filename = split[split.Length - 1];
                        coaster.segments[currentSegment].textureFilenames[2] = "coaster/" + filename;
                        coaster.segments[currentSegment].LoadTexture(device, true);
                    }
                }
            }
            else
            {
                isLoadPressed = false;
            }
            // O sets the texture of railing column 0, which the dialog calls the right railing.
            // When the selected segment has no railing there, no dialog opens and the latch stays
            // unset.
            if (state[Key.O])
            {
                if (!isLoadPressed)
                {
                    if (coaster.railingsT[currentSegment, 0] != null)
                    {
                        isLoadPressed = true;
                        System.Windows.Forms.OpenFileDialog fd = new System.Windows.Forms.OpenFileDialog();
                        fd.Title = "Select texture to use for RIGHT railing";
                        fd.CheckFileExists = true;
                        fd.AddExtension = true;
                        fd.InitialDirectory = GameSetup.executablePath + "\\" + GameSetup.texturePath + "\\coaster\\";
                        fd.Multiselect = false;
                        System.Windows.Forms.DialogResult res = fd.ShowDialog();
                        if (res == System.Windows.Forms.DialogResult.OK && fd.FileName != null && fd.FileName != "")
                        {
                            string[] split;
                            string filename = fd.FileName;
                            split = filename.Split(new char[] { '\\', '/' });
                            filename = split[split.Length - 1];
                            coaster.railingsT[currentSegment, 0].textureFilename = "coaster/" + filename;
                            coaster.railingsT[currentSegment, 0].LoadTexture(device, true);
                        }
                    }
                }
            }
            else
            {
                isLoadPressed = false;
            }
            if (state[Key.I])
            {
                if (!isLoadPressed)
                {
                    if (coaster.railingsT[currentSegment, 1] != null)
                    {
                        isLoadPressed = true;
                        System.Windows.Forms.OpenFileDialog fd = new System.Windows.Forms.OpenFileDialog();
                        fd.Title = "Select texture to use for LEFT railing";
                        fd.CheckFileExists = true;
                        fd.AddExtension = true;
                        fd.InitialDirectory = GameSetup.executablePath + "\\" + GameSetup.texturePath + "\\coaster\\";
                        fd.Multiselect = false;
                        System.Windows.Forms.DialogResult res = fd.ShowDialog();
                        if (res == System.Windows.Forms.DialogResult.OK && fd.FileName != null && fd.FileName != "")
                        {
                            string[] split;
                            string filename = fd.FileName;
                            split = filename.Split(new char[] { '\\', '/' });
                            filename = split[split.Length - 1];
                            coaster.railingsT[currentSegment, 1].textureFilename = "coaster/" + filename;
                            coaster.railingsT[currentSegment, 1].LoadTexture(device, true);
                        }
                    }
                }
            }
            else
            {
                isLoadPressed = false;
            }  

        }

        /// <summary>
        /// The copy buffers grow when a segment with more points is copied; pasting assumes the
        /// target segment's nX does not exceed the copied buffers.
        /// </summary>
        public void CopyProfile(Coaster coaster)
        {
            // Copies nX coordinate pairs from the selected segment. The buffers are reallocated
            // only when they are too short, so they can be longer than nX.
            int nX = coaster.segments[currentSegment].nX;
            if (xCopy == null || xCopy.Length < nX)
            {
                xCopy = new float[nX];
                yCopy = new float[nX];
            }
            for (int i=0;i<nX;i++)
            {
                xCopy[i] = coaster.segments[currentSegment].x[i];
                yCopy[i] = coaster.segments[currentSegment].y[i];
            }
        }
        /// <summary>
        /// Writes the buffered points over the selected segment's first nX points. It marks the
        /// profile as not curved, as MovePoint does after a drag, and sets isCursorMoved to ask for
        /// a rebuild.
        /// </summary>
        public void PasteProfile(Coaster coaster)
        {
            if (xCopy == null) return;
            isCursorMoved = true;
            coaster.segments[currentSegment].isCurvedProfile = false;
            int nX = coaster.segments[currentSegment].nX;
            for (int i = 0; i < nX; i++)
            {
                coaster.segments[currentSegment].x[i] = xCopy[i];
                coaster.segments[currentSegment].y[i] = yCopy[i];
            }
        }
        /// <summary>
        /// Drags the selected profile point with the mouse. T, C and V are not latched and act on
        /// every frame they are held: T sets the curved flag, C copies the profile and V pastes it.
        /// </summary>
        public void MovePoint(MouseKeyboardHandler mouse, KeyboardState state, Coaster coaster)
        {
            if (state != null)
            {
                if (state[Key.T])
                {
                    coaster.segments[currentSegment].isCurvedProfile = true;
                    isCalcCoaster = true;
                }
                if (state[Key.C])
                {
                    CopyProfile(coaster);
                }
                if (state[Key.V])
                {
                    PasteProfile(coaster);
                    isCalcCoaster = true;
                }
            }

            // && binds tighter than ||, so nothing moves when the mouse is still or when neither
            // the left nor the right button is down.
            if (mouse.dx == 0 && mouse.dy == 0 || !(mouse.buttons[0]||mouse.buttons[1]))
            {
                isCursorMoved = false;
            }
            else
            {
                isCursorMoved = true;

                // The right button moves ten times faster. With dx 5, the right button shifts x by
                // -0.5 and the left by -0.05; y follows dy the same way.
                float factor = 0.01f;
                if (mouse.buttons[1]) factor = 0.1f;

                if (mouse.buttons[0]||mouse.buttons[1])
                {
                    coaster.segments[currentSegment].x[currentProfileI] -= mouse.dx *factor;
                    coaster.segments[currentSegment].y[currentProfileI] -= mouse.dy * factor;
                }

                coaster.segments[currentSegment].isCurvedProfile = false;
            }
        }
        /// <summary>
        /// Steps currentProfileI through the selected segment's points. M moves forward and N back,
        /// each once per press; the wheel moves one step on every frame it turns. Both directions
        /// wrap: with 12 points, index 11 steps to 0 and index 0 steps back to 11.
        /// </summary>
        public void SelectPoint(MouseKeyboardHandler mouse, KeyboardState state, Coaster coaster)
        {
            int n = coaster.segments[currentSegment].nX;
            if (state != null)
            {
                if (state[Key.M])
                {
                    if (!isRightPressed)
                    {
                        isRightPressed = true;
                        currentProfileI++;
                        if (currentProfileI >= n)
                            currentProfileI = 0;
                    }
                }
                else isRightPressed = false;

                if (state[Key.N])
                {
                    if (!isLeftPressed)
                    {
                        isLeftPressed = true;
                        currentProfileI--;
                        if (currentProfileI < 0)
                            currentProfileI = n - 1;
                    }
                }
                else isLeftPressed = false;
            }

            if (mouse.dz < 0)
            {
                currentProfileI--;
                if (currentProfileI < 0)
                    currentProfileI = n - 1;
            }
            if (mouse.dz > 0)
            {
                currentProfileI++;
                if (currentProfileI >= n)
                    currentProfileI = 0;
            }
        }

        /// <summary>
        /// SmoothCoaster mode: X, Z and N change the static RandomCoasterData smoothing settings,
        /// with Shift lowering instead of raising, and F7 rebuilds the coaster with them.
        /// </summary>
        public void CheckForSmoothCoaster(ref Coaster coaster, KeyboardState state, MouseKeyboardHandler mouse, Device device)
        {
            if (state == null) return;

            if (state[Key.X])
            {
                if (!xKeyPressed)
                {
                    xKeyPressed = true;
                    if (!(state[Key.LeftShift] | state[Key.RightShift]))
                    {
                       // Steps of 0.1; when lowered, the value does not go below 0.1.
                       RandomCoasterData.smoothFactor += 0.1f;
                    }
                    else
                    {
                       RandomCoasterData.smoothFactor -= 0.1f;
                       if (RandomCoasterData.smoothFactor < 0.1f) RandomCoasterData.smoothFactor = 0.1f;
                    }
                }
            }
            else
            {
                xKeyPressed = false;
            }
 
            if (state[Key.Z])
            {
                if (!zKeyPressed)
                {
                    zKeyPressed = true;
                    if (!(state[Key.LeftShift] | state[Key.RightShift]))
                    {
                        // maxNz moves in steps of 10 and never falls below 1.
                        RandomCoasterData.maxNz += 10;
                    }
                    else
                    {
                        RandomCoasterData.maxNz -= 10;
                        if (RandomCoasterData.maxNz < 1) RandomCoasterData.maxNz = 1;
                    }
                }
            }
            else
            {
                zKeyPressed = false;
            }
 
            if (state[Key.N])
            {
                if (!nKeyPressed)
                {
                    nKeyPressed = true;
                    if (!(state[Key.LeftShift] | state[Key.RightShift]))
                    {
                        // minNz is also written straight into coaster.nZ, with a floor of 2, so
                        // the next F7 rebuild uses it.
                        RandomCoasterData.minNz++;
                        coaster.nZ = RandomCoasterData.minNz;
                    }
                    else
                    {
                        RandomCoasterData.minNz--;
                        if (RandomCoasterData.minNz < 2) RandomCoasterData.minNz = 2;
                        coaster.nZ = RandomCoasterData.minNz;
                    }
                }
            }
            else
            {
                nKeyPressed = false;
            }


            //smooth
            if (state[Key.F7])
            {
                // The rebuild runs in this order: release the old buffers, recompute the segments
                // with CalcSegments(true), recalculate the railings, then create and fill new
                // buffers from the recomputed data.
                if (!isGenerateRandomPressed)
                {
                    isGenerateRandomPressed = true;
                    coaster.DisposeAllVertexBuffer();
                    coaster.CalcSegments(true);
                    coaster.ReCalcRailings(device);
                    coaster.CreateVertexBuffers(device);
                    coaster.FillSegmentsVertexBuffers(true);
                }
            }
            else
            {
                isGenerateRandomPressed = false;
            }
        }

        /// <summary>
        /// Adjusts the static RandomCoasterData settings that the random generator reads. Each key
        /// acts once per press, and Shift reverses the direction of a step.
        /// </summary>
        public void EditRandomParameters(KeyboardState state, MouseKeyboardHandler mouse)
        {
            if (state == null) return;

             if (state[Key.U])
            {
                if (!uKeyPressed)
                {
                    uKeyPressed = true;
                    // With Control, U changes the total climb allowance in steps of 50; without
                    // it, the up slope in steps of 0.025. Neither goes below 0.
                    if (state[Key.LeftControl] | state[Key.RightControl])
                    {
                        if (!(state[Key.LeftShift] | state[Key.RightShift]))
                        {
                            RandomCoasterData.maxTotalUp += 50;
                        }
                        else
                        {
                            RandomCoasterData.maxTotalUp -= 50;
                            if (RandomCoasterData.maxTotalUp < 0) RandomCoasterData.maxTotalUp = 0;
                        }
                    }
                    else
                    {
                        if (!(state[Key.LeftShift] | state[Key.RightShift]))
                        {
                            RandomCoasterData.maxUpSlope += 0.025f;
                        }
                        else
                        {
                            RandomCoasterData.maxUpSlope -= 0.025f;
                            if (RandomCoasterData.maxUpSlope < 0) RandomCoasterData.maxUpSlope = 0;
                        }
                    }
                }
            }
            else
            {
                uKeyPressed = false;
            }
            if (state[Key.D])
            {
                if (!dKeyPressed)
                {
                    dKeyPressed = true;
                    // D mirrors U for the downhill values: total drop with Control, down slope
                    // without.
                    if (state[Key.LeftControl] | state[Key.RightControl])
                    {
                        if (!(state[Key.LeftShift] | state[Key.RightShift]))
                        {
                            RandomCoasterData.maxTotalDown += 50;
                        }
                        else
                        {
                            RandomCoasterData.maxTotalDown -= 50;
                            if (RandomCoasterData.maxTotalDown < 0) RandomCoasterData.maxTotalDown = 0;
                        }
                    }
                    else
                    {
                        if (!(state[Key.LeftShift] | state[Key.RightShift]))
                        {
                            RandomCoasterData.maxDownSlope += 0.025f;
                        }
                        else
                        {
                            RandomCoasterData.maxDownSlope -= 0.025f;
                            if (RandomCoasterData.maxDownSlope < 0) RandomCoasterData.maxDownSlope = 0;
                        }
                    }
                }
            }
            else
            {
                dKeyPressed = false;
            }
 
            // Z steps nZ by one with a floor of 1; X below steps nX by one with a floor of 10.
            if (state[Key.Z])
            {
                if (!zKeyPressed)
                {
                    zKeyPressed = true;
                    if (!(state[Key.LeftShift] | state[Key.RightShift]))
                    {
                        RandomCoasterData.nZ++;
                    }
                    else
                    {
                        RandomCoasterData.nZ--;
                        if (RandomCoasterData.nZ < 1) RandomCoasterData.nZ = 1;
                    }
                }
            }
            else
            {
                zKeyPressed = false;
            }
            if (state[Key.X])
            {
                if (!xKeyPressed)
                {
                    xKeyPressed = true;
                    if (!(state[Key.LeftShift] | state[Key.RightShift]))
                    {
                        RandomCoasterData.nX++;
                    }
                    else
                    {
                        RandomCoasterData.nX--;
                        if (RandomCoasterData.nX < 10) RandomCoasterData.nX = 10;
                    }
                }
            }
            else
            {
                xKeyPressed = false;
            }
            if (state[Key.S])
            {
                if (!sKeyPressed)
                {
                    sKeyPressed = true;
                    // Shift+S puts the start at the middle of the world volume; S alone uses the
                    // current cursor position.
                    if (state[Key.LeftShift] | state[Key.RightShift])
                    {
                        RandomCoasterData.startPosition = new Vector3(GameSetup.worldXSize / 2, GameSetup.worldHeight / 2, GameSetup.worldZSize / 2);
                    }
                    else
                    {
                        RandomCoasterData.startPosition = currentPos;
                    }
                }
            }
            else
            {
                sKeyPressed = false;
            }
            // N steps the segment count by one, never below 3.
            if (state[Key.N])
            {
                if (!nKeyPressed)
                {
                    nKeyPressed = true;
                    if (!(state[Key.LeftShift] | state[Key.RightShift]))
                    {
                        RandomCoasterData.nSegments++;
                    }
                    else
                    {
                        RandomCoasterData.nSegments--;
                        if (RandomCoasterData.nSegments < 3) RandomCoasterData.nSegments = 3;
                    }
                }
            }
            else
            {
                nKeyPressed = false;
            }
            if (state[Key.C])
            {
                if (!cKeyPressed)
                {
                    cKeyPressed = true;
                    // Difficulty steps by 0.01, or by 0.1 with Control, and is clamped to 0..1;
                    // for example, 0.95 plus 0.1 gives 1.05, which is kept as 1.
                    // CalcFromDifficulty runs after every change.
                    float tyv = 1;
                    if (state[Key.RightShift] | state[Key.LeftShift]) tyv = -1;
                    float dt = 0.01f;
                    if (state[Key.LeftControl] | state[Key.RightControl]) dt=0.1f;
                        RandomCoasterData.difficulty += tyv * dt;
                    if (RandomCoasterData.difficulty < 0) RandomCoasterData.difficulty = 0;
                    if (RandomCoasterData.difficulty > 1) RandomCoasterData.difficulty = 1;
                    RandomCoasterData.CalcFromDifficulty();
                }
            }
            else
            {
                cKeyPressed = false;
            }
            // G switches ground following for generated coasters on or off.
            if (state[Key.G])
             {
                if (!gKeyPressed)
                {
                    gKeyPressed = true;
                    RandomCoasterData.isFollowGround = !RandomCoasterData.isFollowGround;
                }
            }
            else
            {
                gKeyPressed = false;
            }
        }

        /// <summary>
        /// F8 makes the coaster follow the ground map's heights, once per press. Because
        /// isCalcCoaster is set while in GenerateRandom mode, UpdateEditor then recomputes every
        /// segment. The AI analysis is rerun on the new heights.
        /// </summary>
        public void CheckForGenerateHeight(KeyboardState state, Coaster coaster, MouseKeyboardHandler mouse, GroundMap groundMap, System.Random rand)
        {
            if (state == null) return;

            //generate
            if (state[Key.F8])
            {
                if (!isGenerateHeightPressed)
                {
                    isGenerateHeightPressed = true;
                    coaster.GenerateFollowHeights(groundMap);
                    isCalcCoaster = true;
                    coaster.AnalyzeForAI();
                }
            }
            else
            {
                isGenerateHeightPressed = false;
            }
        }

        /// <summary>
        /// F9 evens out the slopes against the ground map, with the same latch, rebuild and AI
        /// pattern as F8.
        /// </summary>
        public void CheckForMakeEvenHeights(KeyboardState state, Coaster coaster, MouseKeyboardHandler mouse, GroundMap groundMap, System.Random rand)
        {
            if (state == null) return;

            //generate
            if (state[Key.F9])
            {
                if (!isMakeEvenHeightsPressed)
                {
                    isMakeEvenHeightsPressed = true;
                    coaster.GenerateEvenSlopes(groundMap);
                    isCalcCoaster = true;
                    coaster.AnalyzeForAI();
                }
            }
            else
            {
                isMakeEvenHeightsPressed = false;
            }
        }

        /// <summary>
        /// B adds a random bump once per press, then asks for a rebuild and reruns the AI analysis.
        /// </summary>
        public void CheckForAddBump(KeyboardState state, Coaster coaster, MouseKeyboardHandler mouse, GroundMap groundMap, System.Random rand)
        {
            if (state == null) return;

            //generate
            if (state[Key.B])
            {
                if (!isAddBumpPressed)
                {
                    isAddBumpPressed = true;
                    coaster.GenerateAddBump(rand, groundMap);
                    isCalcCoaster = true;
                    coaster.AnalyzeForAI();
                }
            }
            else
            {
                isAddBumpPressed = false;
            }
        }

        /// <summary>
        /// F11 runs GenerateRemoveXsections on the coaster once per press, then asks for a rebuild
        /// and reruns the AI analysis.
        /// </summary>
        public void CheckForRemoveXsections(KeyboardState state, Coaster coaster, MouseKeyboardHandler mouse, GroundMap groundMap, System.Random rand)
        {
            if (state == null) return;

            //generate
            if (state[Key.F11])
            {
                if (!isRemoveXsectionsPressed)
                {
                    isRemoveXsectionsPressed = true;
                    coaster.GenerateRemoveXsections(groundMap, rand);
                    isCalcCoaster = true;
                    coaster.AnalyzeForAI();
                }
            }
            else
            {
                isRemoveXsectionsPressed = false;
            }
        }
        /// <summary>
        /// F7 in GenerateRandom mode builds a new coaster in this order: outlay, segments,
        /// railings, textures, vertex buffers and the segment effect. It then points the editor at
        /// the new coaster's last segment. On frames without a new press it returns null, and
        /// UpdateEditor swaps in any non-null result.
        /// </summary>
        public Coaster CheckForGenerateRandomOutlay(KeyboardState state, MouseKeyboardHandler mouse, Device dev, System.Random rand)
        {
            Coaster coaster = null;
            if (state == null) return coaster;

            //generate
            if (state[Key.F7])
            {
                if (!isGenerateOutlayPressed)
                {
                    isGenerateOutlayPressed = true;
                    coaster = new Coaster();
                    coaster.GenerateRandomCoasterOutlay(rand);
                    coaster.CalcSegments(true);
                    coaster.CalcRandomRailings();
                    coaster.LoadTextures(dev);
                    coaster.CreateVertexBuffers(dev);
                    coaster.FillSegmentsVertexBuffers(true);
                    coaster.CreateSegmentEffect(dev);
                    InitEditor(coaster);
                    isCalcCoaster = true;
                    coaster.AnalyzeForAI();
                }
            }
            else
            {
                isGenerateOutlayPressed = false;
            }    
            return coaster;
        }

        /// <summary>
        /// Delete works only while the last segment is selected, so segments are only removed from
        /// the end.
        /// </summary>
        public void CheckForDeleteSegment(KeyboardState state, Coaster coaster)
        {
            if (currentSegment < coaster.nSegments-1) return;

            if (state == null) return;

            //delete segment
            if (state[Key.Delete])
            {
                if (!isSegmentDeleted)
                {
                    DeleteSegment(coaster);
                    isSegmentDeleted = true;
                    isCalcCoaster = true;
                }
            }
            else
            {
                isSegmentDeleted = false;
            }
        }

        /// <summary>
        /// Drops the last segment by copying the others into a shorter array, and leaves a coaster
        /// of 3 or fewer segments unchanged. Example: 5 segments become 4, indices 0..3 are kept,
        /// and index 3 is marked as the last.
        /// </summary>
        public void DeleteSegment(Coaster coaster)
        {
            if (coaster.nSegments <= 3) return;
            coaster.nSegments -= 1;

            Coaster.CoasterSegment[] newSegments = new Coaster.CoasterSegment[coaster.nSegments];
            for (int i = 0; i < coaster.nSegments; i++)
            {
                newSegments[i] = coaster.segments[i];
            }
            newSegments[coaster.nSegments-1].isLastSegment = true;
            coaster.segments = newSegments;


            // railingsT keeps one row per segment except the last, so the row belonging to the new
            // last segment is dropped here.
            Coaster.CoasterRailing[,] newRailingsT = new Coaster.CoasterRailing[coaster.nSegments - 1, 2]; //forward and back
            for (int n = 0; n < 2; n++)
            {
                for (int i = 0; i < coaster.nSegments - 1; i++)
                {
                    newRailingsT[i, n] = coaster.railingsT[i, n];
                }
            }
            coaster.railingsT = newRailingsT;

            // Selects the new last segment and reloads the cursor from it.
            InitEditor(coaster);
            isCalcCoaster = true;
        }

        /// <summary>
        /// Moves the four mixing values of a segment with horizontal mouse movement. The wheel
        /// picks the value, clamped to 0..3 without wrapping. The left button edits the selected
        /// segment and the right button the previous one. Space resets the chosen segment to A0 =
        /// A1 = 0 and B0 = B1 = 1, and Ctrl+Space resets every segment.
        /// </summary>
        public void EditIceProfile(MouseKeyboardHandler mouse, KeyboardState state, Coaster coaster)
        {
            if (mouse.dz > 0)
            {
                currentIcePoint++;
                if (currentIcePoint > 3) currentIcePoint = 3;
            }
            if (mouse.dz < 0)
            {
                currentIcePoint--;
                if (currentIcePoint < 0) currentIcePoint = 0;
            }

            bool isChanged = false;
            Coaster.CoasterSegment seg =null;
            seg = coaster.segments[currentSegment];
            if (mouse.buttons[0])
            {
                isChanged = true;
            }
            if (mouse.buttons[1] && currentSegment > 0)
            {
                isChanged = true;
                // The right button edits the previous segment instead; segment 0 has none, so it
                // is ignored there.
                seg = coaster.segments[currentSegment-1];
            }
            if (state != null)
            {
                if (state[Key.Space]& state[Key.LeftControl])
                {
                    // The loop leaves seg on the last segment, so the Space block below and any
                    // drag in the same frame act on that segment.
                    for (int i = 0; i < coaster.nSegments; i++)
                    {
                        seg = coaster.segments[i];
                        seg.mixingA0 = 0;
                        seg.mixingA1 = 0;
                        seg.mixingB0 = 1;
                        seg.mixingB1 = 1;
                    }

                    isCalcCoaster = true;
                }
            }
            if (state != null)
            {
                if (state[Key.Space])
                {
                    seg.mixingA0 = 0;
                    seg.mixingA1 = 0;
                    seg.mixingB0 = 1;
                    seg.mixingB1 = 1;
                    isCalcCoaster = true;
                }
            }
            if (isChanged)
            {
                // Moving the mouse left raises the value: dx -50 gives +0.1.
                float dt = -(float)mouse.dx * 0.002f;
                // Each case keeps 0 <= A0 <= A1 <= B0 <= B1 <= 1 if it held before. The edited
                // value is clamped, and a neighbour it would cross is pushed along: cases 0 and 2
                // raise the next value, and cases 1 and 3 lower the one before.
                switch (currentIcePoint)
                {
                    case 0:
                        seg.mixingA0 += dt;
                        if (seg.mixingA0 > seg.mixingB0) seg.mixingA0 = seg.mixingB0;
                        if (seg.mixingA0 < 0) seg.mixingA0 = 0;
                        
                        if (seg.mixingA0 > seg.mixingA1) seg.mixingA1 = seg.mixingA0;
                        break;
                    case 1:
                        seg.mixingA1 += dt;
                        if (seg.mixingA1 < 0) seg.mixingA1 = 0;

                        if (seg.mixingA1 < seg.mixingA0) seg.mixingA0 = seg.mixingA1;
                       
                        if (seg.mixingA1 > seg.mixingB0) seg.mixingA1 = seg.mixingB0;
                        break;
                    case 2:
                        seg.mixingB0 += dt;
                        if (seg.mixingB0 > 1) seg.mixingB0 = 1;

                        if (seg.mixingB0 < seg.mixingA1) seg.mixingB0 = seg.mixingA1;

                        if (seg.mixingB0 > seg.mixingB1) seg.mixingB1 = seg.mixingB0;
                        break;
                    case 3:
                        seg.mixingB1 += dt;
                        if (seg.mixingB1 < seg.mixingA1) seg.mixingB1 = seg.mixingA1;
                        if (seg.mixingB1 < seg.mixingB0) seg.mixingB0 = seg.mixingB1;
                        if (seg.mixingB1 > 1) seg.mixingB1 = 1;
                        break;
                    default:
                        if (GameSetup.DEBUG) System.Windows.Forms.MessageBox.Show("Error in EditIceProfile: incorrect currentIcePoint!");
                        break;
                }
 
                isCalcCoaster = true;
            }
        }
        /// <summary>
        /// Puts the camera back at the default placement of the current view.
        /// </summary>
        public void ResetEditorCamera()
        {
            cameraDist = 0;
            cameraAbove = 0;
            cameraRight = 0;
            cameraPitch = 0;
            cameraYaw = 0;
        }
        /// <summary>
        /// Changes the camera offsets from held keys, scaled by dt so rates are per second. W and S
        /// change cameraDist by 50, R and F cameraAbove by 40, D and A cameraRight by 40, and the
        /// arrow keys pitch and yaw by 1. Example: holding W for 0.5 s lowers cameraDist by 25,
        /// which in along view brings the camera from 40 to 15 units behind.
        /// </summary>
        public void MoveCamera(KeyboardState state, float dt)
        {
            if (state == null) return;
            if (state[Key.W]) cameraDist -= 50 * dt;
            if (state[Key.S]) cameraDist += 50 * dt;
            if (state[Key.F]) cameraAbove -= 40 * dt;
            if (state[Key.R]) cameraAbove += 40 * dt;
            if (state[Key.D]) cameraRight += 40 * dt;
            if (state[Key.A]) cameraRight -= 40 * dt;
            if (state[Key.Up]) cameraPitch += 1.0f * dt;
            if (state[Key.Down]) cameraPitch -= 1.0f * dt;
            if (state[Key.Right]) cameraYaw += 1.0f * dt;
            if (state[Key.Left]) cameraYaw -= 1.0f * dt;


            // Space resets the offsets in every mode, including Profile and Icemapping, where
            // Space also triggers their own resets.
            if (state[Key.Space])
            {
                ResetEditorCamera();
            }

            // F1 and F2 reset the offsets when switching view; F3 keeps them.
            if (state[Key.F1])
            {
                viewMode = ViewMode.along;
                ResetEditorCamera();
            }
            if (state[Key.F2])
            {
                viewMode = ViewMode.top;
                ResetEditorCamera();
            }
            if (state[Key.F3]) viewMode = ViewMode.free;
        }
        /// <summary>
        /// Reads the text-display key and the number keys that choose the editor mode.
        /// </summary>
        public void CheckMode(KeyboardState state)
        {
            if (state == null) return;

            if (state[Key.SysRq])
            {
                // Holding LeftShift with SysRq turns text on; SysRq alone turns it off.
                if (state[Key.LeftShift]) isDisplayText = true; else isDisplayText = false; 
            }

            // Number keys choose the mode: 1 Select, 2 Placement, 3 Profile, 4 Icemapping, 5
            // MoveCoaster, 6 GenerateRandom, 7 SmoothCoaster, 8 ProfileEdit, 9 TextureEdit.
            if (state[Key.D1])
            {
                if (!isModePressed)
                {
                    isModePressed = true;
                    editorMode = EditorMode.Select;
                }
            }
            else isModePressed = false;
            if (state[Key.D2])
            {
                if (!isModePressed)
                {
                    isModePressed = true;
                    editorMode = EditorMode.Placement;
                }
            }
            else isModePressed = false;
            if (state[Key.D5])
            {
                if (!isModePressed)
                {
                    isModePressed = true;
                    editorMode = EditorMode.MoveCoaster;
                }
            }
            else isModePressed = false;
            if (state[Key.D3])
            {
                if (!isModePressed)
                {
                    isModePressed = true;
                    editorMode = EditorMode.Profile;
                }
            }
            else isModePressed = false;
            if (state[Key.D4])
            {
                if (!isModePressed)
                {
                    isModePressed = true;
                    editorMode = EditorMode.Icemapping;
                }
            }
            else isModePressed = false;
            if (state[Key.D6])
            {
                if (!isModePressed)
                {
                    isModePressed = true;
                    editorMode = EditorMode.GenerateRandom;
                }
            }
            else isModePressed = false;
            if (state[Key.D7])
            {
                if (!isModePressed)
                {
                    isModePressed = true;
                    editorMode = EditorMode.SmoothCoaster;
                }
            }
            else isModePressed = false;
            if (state[Key.D8])
            {
                if (!isModePressed)
                {
                    isModePressed = true;
                    editorMode = EditorMode.ProfileEdit;
                }
            }
            else isModePressed = false;
            if (state[Key.D9])
            {
                if (!isModePressed)
                {
                    isModePressed = true;
                    editorMode = EditorMode.TextureEdit;
                }
            }
            else isModePressed = false;
        }

        /// <summary>
        /// Profile mode. A left drag changes the selected segment's rad by 0.1 per unit of dx, with
        /// a floor of 1. A right drag changes its radAngle by 0.005 per unit, with a floor of 0.
        /// Either one marks the profile as curved. Example: dx 20 with the left button adds 2 to
        /// rad.
        /// </summary>
        public void EditProfile(MouseKeyboardHandler mouse,KeyboardState state, Coaster coaster)
        {
            if (mouse.dx == 0 && mouse.dy == 0) isCursorMoved = false;
            else isCursorMoved = true;

            if (mouse.buttons[0])
            {
                coaster.segments[currentSegment].isCurvedProfile = true;
                coaster.segments[currentSegment].rad += (float)mouse.dx * 0.1f;
                if (coaster.segments[currentSegment].rad < 1) coaster.segments[currentSegment].rad = 1;
                currentRad = coaster.segments[currentSegment].rad;
            }
            else if(mouse.buttons[1])
            {
                coaster.segments[currentSegment].isCurvedProfile = true;
                coaster.segments[currentSegment].radAngle += (float)mouse.dx * 0.005f;
                if (coaster.segments[currentSegment].radAngle < 0) coaster.segments[currentSegment].radAngle = 0;
                currentRadAngle = coaster.segments[currentSegment].radAngle;
            }
            if (state != null)
            {
                // LeftShift toggles isup once per press and sets isCursorMoved so the change is
                // rebuilt.
                if (state[Key.LeftShift])
                {
                    //toggle north and south
                    if (!isUpDownPressed)
                    {
                        isUpDownPressed = true;
                        coaster.segments[currentSegment].isup = !coaster.segments[currentSegment].isup;
                        isCursorMoved = true;
                    }
                }
                else
                    isUpDownPressed = false;
                // Ctrl+Space copies the selected segment's rad and radAngle to every segment and
                // marks all of them as curved; it is not latched.
                if (state[Key.LeftControl]&state[Key.Space])
                {
                    currentRad = coaster.segments[currentSegment].rad;
                    currentRadAngle = coaster.segments[currentSegment].radAngle;
                    for (int i = 0; i < coaster.nSegments; i++)
                    {
                        coaster.segments[i].rad = currentRad;
                        coaster.segments[i].isCurvedProfile = true;
                        coaster.segments[i].radAngle = currentRadAngle;
                    }
                    isCursorMoved = true;
                    isCalcCoaster = true;
                }
            }
        }

        /// <summary>
        /// NumPad2 toggles railing column 1 and NumPad1 column 0 of the selected segment, once per
        /// press. The last segment has no railing row and is skipped. Adding creates the railing
        /// with its texture, effect and vertex buffer; removing disposes its vertex buffer before
        /// dropping the reference.
        /// </summary>
        public void EditRailing(KeyboardState state, Coaster coaster, Device device)
        {
            if (state == null) return;
            if (state[Key.NumPad2])
            {
                if (!isLeftRailingPressed)
                {
                    isLeftRailingPressed = true;
                    if (currentSegment < coaster.nSegments - 1)
                    {
                        if (coaster.railingsT[currentSegment, 1] == null)
                        {
                            coaster.railingsT[currentSegment, 1] = new Coaster.CoasterRailing(coaster.segments[currentSegment], 1);
                            coaster.railingsT[currentSegment, 1].LoadTexture(device);
                            coaster.railingsT[currentSegment, 1].CreateEffect(device);
                            coaster.railingsT[currentSegment, 1].CreateVertexBuffer(device);
                        }
                        else
                        {
                            coaster.railingsT[currentSegment, 1].DisposeVertexBuffer();
                            coaster.railingsT[currentSegment, 1] = null;
                        }
                        isCalcCoaster = true;
                    }
                }
            }
            else isLeftRailingPressed = false;
            if (state[Key.NumPad1])
            {
                if (!isRightRailingPressed)
                {
                    isRightRailingPressed = true;
                    if (currentSegment < coaster.nSegments - 1)
                    {
                        if (coaster.railingsT[currentSegment, 0] == null)
                        {
                            coaster.railingsT[currentSegment, 0] = new Coaster.CoasterRailing(coaster.segments[currentSegment], 0);
                            coaster.railingsT[currentSegment, 0].LoadTexture(device);
                            coaster.railingsT[currentSegment, 0].CreateEffect(device);
                            coaster.railingsT[currentSegment, 0].CreateVertexBuffer(device);
                        }
                        else
                        {
                            coaster.railingsT[currentSegment, 0].DisposeVertexBuffer();
                            coaster.railingsT[currentSegment, 0] = null;
                        }
                        isCalcCoaster = true;
                    }
                }
            }
            else isRightRailingPressed = false;
        }
        

        /// <summary>
        /// MoveCoaster mode: shifts or turns the whole coaster. The factor is 0.2, or 2 with the
        /// middle button. The left button lifts by dy. With neither the left nor the right button,
        /// the mouse moves the coaster in X and Z. The right button turns it by dx times the factor
        /// times 0.1.
        /// </summary>
        public void PlaceCoaster(MouseKeyboardHandler mouse, Coaster coaster)
        {
            if (mouse.dx == 0 && mouse.dy == 0)
            {
                isCursorMoved = false;
            }
            else
            {
                isCursorMoved = true;

                Vector3 posDif = new Vector3();
                float yawDif = 0;
                float factor=0.2f;
                if(mouse.buttons[2])factor=2;
                //up-down
                if (mouse.buttons[0])
                {
                    posDif.Y = mouse.dy* factor;
                }
                //rotate around
                else if (!mouse.buttons[1])
                {
                    posDif.X = -(float)mouse.dx* factor;
                    posDif.Z = (float)mouse.dy* factor;
                }

                // Example: dx 10 with the right button and no middle button gives yawDif 0.2.
                if (mouse.buttons[1])
                {
                    yawDif = (float)mouse.dx* factor*0.1f;
                }
     

                // Segment 0 is the pivot: it is shifted and turned first, and the rest follow it.
                coaster.segments[0].pos += posDif;
                coaster.segments[0].yawAngle -= yawDif;

                // With no turn, every other segment gets the same offset. With a turn, each
                // segment's yaw is reduced and wrapped into 0..2π, and its position is rotated
                // about segment 0 in the XZ plane while its height is kept.
                for (int i = 1; i < coaster.nSegments; i++)
                {
                    if (yawDif == 0)
                        coaster.segments[i].pos += posDif;
                    else
                    {
                        coaster.segments[i].yawAngle -= yawDif;
                        if (coaster.segments[i].yawAngle < 0) coaster.segments[i].yawAngle += FMath.PI * 2;
                        if (coaster.segments[i].yawAngle > FMath.PI * 2) coaster.segments[i].yawAngle -= FMath.PI * 2;

                        Vector3 diff = coaster.segments[i].pos - coaster.segments[0].pos;
                        float ang = FMath.AtanFull(diff.X , diff.Z) + yawDif;
                        float dist = (coaster.segments[i].pos - coaster.segments[0].pos).Length();
                        Vector3 posDif2 = dist * new Vector3(FMath.Cos(ang), 0, FMath.Sin(ang));
                        float up = coaster.segments[i].pos.Y;
                        coaster.segments[i].pos = posDif2 + coaster.segments[0].pos;
                        coaster.segments[i].pos.Y = up;
                    }
                     
                }
                // Loads the cursor again from the moved selected segment.
                UpdateCurrent(coaster);
            }
        }

        /// <summary>
        /// Placement mode: moves the cursor with the mouse. For segment 0, which has no
        /// predecessor, the mouse moves currentPos and the angles directly. For later segments it
        /// changes yaw, roll, pitch and distance, and ApplyYawPitchDist turns them into currentPos.
        /// MoveSegment stores the result when UpdateEditor rebuilds.
        /// </summary>
        public void PlaceSegment(MouseKeyboardHandler mouse, Coaster coaster)
        {
            if (mouse.dx == 0 && mouse.dy == 0) isCursorMoved = false;
            else isCursorMoved = true;

            int prevSegment = currentSegment - 1;
            if (currentSegment == 0)
            {
                prevSegment = 0;
                //UP-DOWN
                if (mouse.buttons[0])
                {
                    // 0.02 units per unit of mouse movement; the left button moves vertically, and
                    // no button moves in X and Z.
                    currentPos.Y -= mouse.dy * 0.02f;
                }
                else
                {
                    if (!mouse.buttons[1] && !mouse.buttons[2])
                    {
                        currentPos.X += mouse.dx * 0.02f;
                        currentPos.Z += mouse.dy * 0.02f;
                    }
                }
                //ROTATE LEFT-RIGHT
                if(mouse.buttons[1])
                {
                    currentRoll += mouse.dx * 0.002f;
                }
                if (mouse.buttons[2])
                {
                    currentYaw += mouse.dy * 0.002f;
                }

            }
            else
            {
                int segsurf = coaster.segments[prevSegment].nSurf / 2 - 1;
                int nSegZ = coaster.segments[prevSegment].nZ - 1;
                Vector3 forward = coaster.segments[prevSegment].forward[segsurf, nSegZ];
                forward.Normalize();
                Vector3 up = FMath.Up();

                if (mouse.buttons[1])
                {
                    // dx is in hundredths of a degree, converted to radians: dx 100 rolls the
                    // segment by 1 degree.
                    currentRoll += mouse.dx * 0.01f * FMath.PI / 180;
                }
                else if (!mouse.buttons[2])
                {
                    // With neither the right nor the middle button, dx turns the segment's yaw and
                    // the direction from the previous segment by equal amounts in opposite
                    // directions. The middle button turns only the segment's yaw, leaving its
                    // position alone.
                    currentYaw += mouse.dx * 0.0002f;
                    currentEditorYaw -= mouse.dx * 0.0002f;
                }
                if (mouse.buttons[2])
                {
                    currentYaw += mouse.dx * 0.0002f;
                }

                // The left button tilts by dy. Otherwise dy changes the length, which stays at
                // least 2; for example, dy -50 adds 2.
                if (mouse.buttons[0])
                {
                    currentPitch -= mouse.dy * 0.0002f;
                }
                else if (!mouse.buttons[2])
                {
                    currentDist -= mouse.dy * 0.04f;
                    if (currentDist < 2) currentDist = 2;
                }

                ApplyYawPitchDist();
            }
        }

        /// <summary>
        /// Reads the direction from the previous segment to the selected one. The yaw comes from
        /// the X and Z differences, and the pitch from the rise against the horizontal run. Needs
        /// currentSegment of at least 1.
        /// </summary>
        public void CalcEditorYawPitch(Coaster coaster)
        {
            float dy = coaster.segments[currentSegment].pos.Z - coaster.segments[currentSegment-1].pos.Z;
            float dx = coaster.segments[currentSegment].pos.X - coaster.segments[currentSegment - 1].pos.X;
            currentEditorYaw = FMath.AtanFull(dx, dy);

            dy = coaster.segments[currentSegment].pos.Y - coaster.segments[currentSegment-1].pos.Y;
            dx =FMath.Sqrt(FMath.Sq(coaster.segments[currentSegment].pos.X - coaster.segments[currentSegment - 1].pos.X) + FMath.Sq(coaster.segments[currentSegment].pos.Z - coaster.segments[currentSegment - 1].pos.Z));
            currentPitch = FMath.AtanFull(dx, dy);
        }

        /// <summary>
        /// Places currentPos at currentDist from basePos along (cos yaw · cos pitch, sin pitch, sin
        /// yaw · cos pitch), built from currentEditorYaw and currentPitch. Example: yaw 0, pitch 0,
        /// distance 10 and basePos (5,2,0) give currentPos (15,2,0).
        /// </summary>
        public void ApplyYawPitchDist()
        {
           
            Vector3 forward = new Vector3(FMath.Cos(currentEditorYaw) * FMath.Cos(currentPitch), FMath.Sin(currentPitch), FMath.Sin(currentEditorYaw) * FMath.Cos(currentPitch));
            forward.Normalize();

            Vector3 diff = currentDist * forward;
            float dist2 = diff.Length();

            currentPos = basePos + diff;
        }

        /// <summary>
        /// Recomputes every segment, the whole coaster and every existing railing, then refills the
        /// vertex buffers. It clears isCalcCoaster first. UpdateEditor uses this in the modes whose
        /// edits can touch segments other than the selected one.
        /// </summary>
        public void MoveAllSegments(Coaster coaster)
        {
            isCalcCoaster = false;
            for (int i = 0; i < coaster.nSegments; i++)
            {
                coaster.segments[i].CalcSegment();
            }
            coaster.CalcSegments(false);

            for (int n = 0; n < 2; n++)
            {
                for (int i = 0; i < coaster.nSegments-1; i++)
                {
                    if (coaster.railingsT[i, n] != null)
                    {
                        coaster.railingsT[i, n].CalcRailing(coaster.segments[i],n);
                    }
                }
            }
            coaster.FillSegmentsVertexBuffers(true);
        }

        /// <summary>
        /// Stores the cursor into the selected segment, recomputes it and the coaster, recalculates
        /// only the railings near it, and refills the vertex buffers.
        /// </summary>
        public void MoveSegment(Coaster coaster, Device device, Counter counter)
        {
            isCalcCoaster = false;
            // A single add or subtract wraps currentYaw into 0..2π, which is enough while it moves
            // by less than a full turn between calls.
            if (currentYaw > FMath.PI * 2) currentYaw -= FMath.PI * 2;
            if (currentYaw < 0) currentYaw += FMath.PI * 2;

            coaster.segments[currentSegment].pos = currentPos;
            coaster.segments[currentSegment].yawAngle = currentYaw;
            coaster.segments[currentSegment].rollAngle = currentRoll;
            coaster.segments[currentSegment].CalcSegment();
            coaster.CalcSegments(false);

            // Railing rows from four before to one after the selected segment, clamped to the
            // existing rows: segment 10 of 20 gives rows 6..11, and segment 0 gives rows 0 and 1.
            for (int i = Math.Max(0, currentSegment - 4); i < Math.Min(coaster.nSegments - 1, currentSegment + 2); i++)
            {
                for (int n = 0; n < 2; n++)
                {
                    if (coaster.railingsT[i, n] != null)
                    {
                        coaster.railingsT[i, n].CalcRailing(coaster.segments[i],n);
                    }
                }
            }
            coaster.FillSegmentsVertexBuffers(true);
        }

        /// <summary>
        /// Appends a segment after the current last one and selects it. The segment array grows by
        /// one, the former last segment takes its look from the one before it, a railing row is
        /// added for it, and the buffers are recreated. The cursor is then placed relative to the
        /// former last segment. Needs at least 2 segments before the call.
        /// </summary>
        public void AddSegment(Coaster coaster, Device dev)
        {
            coaster.nSegments += 1;

            //segments
            Coaster.CoasterSegment[] newSegments = new Coaster.CoasterSegment[coaster.nSegments];
            for (int i = 0; i < coaster.nSegments-1; i++)
            {
                newSegments[i] = coaster.segments[i];
                newSegments[i].isLastSegment = false;
            }
            // The former last segment supplies the new one's profile, mixing values and starting
            // position.
            Coaster.CoasterSegment sampleSegment = coaster.segments[coaster.nSegments-2];

            // The new segment takes its yaw and roll from the cursor and starts at the former last
            // segment's position, to be moved later. Its number is one above the former last
            // segment's.
            newSegments[coaster.nSegments - 1] = new Coaster.CoasterSegment(coaster.nX, coaster.nZ, currentYaw,currentRoll,sampleSegment.rad, sampleSegment.radAngle, sampleSegment.isup, sampleSegment.mixingA0, sampleSegment.mixingA1, sampleSegment.mixingB0, sampleSegment.mixingB1, sampleSegment.pos, sampleSegment.num+1, "segment nbr " + coaster.nSegments.ToString());
            newSegments[coaster.nSegments - 1].isLastSegment = true;
            // Effect objects come from segment 0 for both the new segment and the former last one.
            newSegments[coaster.nSegments - 1].effect = newSegments[0].effect;
            newSegments[coaster.nSegments - 1].effectStart = newSegments[0].effectStart;


            newSegments[coaster.nSegments - 2].effectFilename = newSegments[0].effectFilename;
            newSegments[coaster.nSegments - 2].effect = newSegments[0].effect;
            newSegments[coaster.nSegments - 2].effectStart = newSegments[0].effectStart;


            // The new segment reuses the texture objects of the segment two before it.
            newSegments[coaster.nSegments - 1].textures[0] = newSegments[coaster.nSegments - 3].textures[0];
            newSegments[coaster.nSegments - 1].textures[1] = newSegments[coaster.nSegments - 3].textures[1];
            newSegments[coaster.nSegments - 1].textures[2] = newSegments[coaster.nSegments - 3].textures[2];
            // The former last segment gets new texture and name arrays filled from the segment
            // before it, plus its fit flag, material, scales and colors.
            newSegments[coaster.nSegments - 2].textures = new Texture[3];
            newSegments[coaster.nSegments - 2].textures[0] = newSegments[coaster.nSegments - 3].textures[0];
            newSegments[coaster.nSegments - 2].textures[1] = newSegments[coaster.nSegments - 3].textures[1];
            newSegments[coaster.nSegments - 2].textures[2] = newSegments[coaster.nSegments - 3].textures[2];

            newSegments[coaster.nSegments - 2].textureFilenames = new string[3];
            newSegments[coaster.nSegments - 2].textureFilenames[0] = newSegments[coaster.nSegments - 3].textureFilenames[0];
            newSegments[coaster.nSegments - 2].textureFilenames[1] = newSegments[coaster.nSegments - 3].textureFilenames[1];
            newSegments[coaster.nSegments - 2].textureFilenames[2] = newSegments[coaster.nSegments - 3].textureFilenames[2];

            newSegments[coaster.nSegments - 2].isFitTexture = newSegments[coaster.nSegments - 3].isFitTexture;

            newSegments[coaster.nSegments - 2].surfaceMaterialType = newSegments[coaster.nSegments - 3].surfaceMaterialType;
            newSegments[coaster.nSegments - 2].textureScaleArgX = newSegments[coaster.nSegments - 3].textureScaleArgX;
            newSegments[coaster.nSegments - 2].textureScaleArgZ = newSegments[coaster.nSegments - 3].textureScaleArgZ;
            newSegments[coaster.nSegments - 2].material = newSegments[coaster.nSegments - 3].material;
            newSegments[coaster.nSegments - 2].materialIce = newSegments[coaster.nSegments - 3].materialIce;

            newSegments[coaster.nSegments - 2].emissiveColor = newSegments[coaster.nSegments - 3].emissiveColor;
            newSegments[coaster.nSegments - 2].overlayColor = newSegments[coaster.nSegments - 3].overlayColor;

            coaster.segments = newSegments;
            // Segments are recomputed before the railings are built, since each new railing is
            // built from its segment.
            coaster.CalcSegments(false);

            // One railing row for each segment except the last; old rows are copied by reference.
            Coaster.CoasterRailing[,] newRailingsT = new Coaster.CoasterRailing[coaster.nSegments - 1, 2]; //forward and back

            for (int n = 0; n < 2; n++)
            {
                for (int i = 0; i < coaster.nSegments - 2; i++)
                {
                    newRailingsT[i, n] = coaster.railingsT[i, n];
                }
            }

            // The new railings reuse the previous row's texture and effect objects when that row
            // has a railing; otherwise they load their own.
            for (int n = 0; n < 2; n++)
            {
                newRailingsT[coaster.nSegments - 2, n] = new Coaster.CoasterRailing(coaster.segments[coaster.nSegments - 2], n);
                if (newRailingsT[coaster.nSegments - 3, n] != null)
                {
                    newRailingsT[coaster.nSegments - 2, n].texture = newRailingsT[coaster.nSegments - 3, n].texture;
                    newRailingsT[coaster.nSegments - 2, n].textureFilename = newRailingsT[coaster.nSegments - 3, n].textureFilename;
                    newRailingsT[coaster.nSegments - 2, n].effect = newRailingsT[coaster.nSegments - 3, n].effect;
                    newRailingsT[coaster.nSegments - 2, n].effectFilename = newRailingsT[coaster.nSegments - 3, n].effectFilename;
                }
                else
                {
                    newRailingsT[coaster.nSegments - 2, n].LoadTexture(dev);
                    newRailingsT[coaster.nSegments - 2, n].CreateEffect(dev);
                }
                // Every new railing gets its own vertex buffer, even when it shares texture and
                // effect.
                newRailingsT[coaster.nSegments - 2, n].CreateVertexBuffer(dev);
            }

            coaster.railingsT = newRailingsT;
            coaster.CreateVertexBuffers(dev);
            coaster.FillSegmentsVertexBuffers(true);
            // The new segment becomes the selection, and basePos becomes the former last segment's
            // position.
            currentSegment = coaster.nSegments - 1;
            basePos = coaster.segments[currentSegment - 1].pos;
           
            // The turn between the two segments before the new one is added to currentYaw and
            // taken from currentEditorYaw. For example, yaws 0.3 and 0.5 raise currentYaw by 0.2
            // and lower currentEditorYaw by 0.2, each wrapped into 0..2π.
            float dy = coaster.segments[currentSegment-1].yawAngle - coaster.segments[currentSegment - 2].yawAngle;
            currentYaw += coaster.segments[currentSegment-1].yawAngle - coaster.segments[currentSegment-2].yawAngle;
            if (currentYaw > FMath.PI * 2) currentYaw -= FMath.PI * 2;
            if (currentYaw < 0) currentYaw += FMath.PI * 2;
            currentEditorYaw -= dy;
            if (currentEditorYaw > FMath.PI * 2) currentEditorYaw -= FMath.PI * 2;
            if (currentEditorYaw < 0) currentEditorYaw += FMath.PI * 2;
            // In Placement mode, the rebuild that follows goes through MoveSegment, which writes
            // this cursor into the new segment.
            ApplyYawPitchDist();

            isCalcCoaster = true;
        }
        /// <summary>
        /// Follows the track from behind the start of the segment before the selected one, or of
        /// segment 0 when segment 0 is selected, applies the user offsets and turns, then updates
        /// the view.
        /// </summary>
        public void FlyCameraAlong(Camera camera, Coaster coaster, float dt)
        {
            int row = currentSegment-1;
            if (row < 0) row = 0;

            // The middle surface column of that segment; index 0 along it is the segment's start.
            int segsurf = coaster.segments[row].nSurf / 2 - 1;
            // With all offsets zero, the camera sits 10 units above and 40 units behind that point
            // along the segment's own up and forward vectors.
            Vector3 upos = coaster.segments[row].vertPos[segsurf, 0] + (cameraAbove + 10) * coaster.segments[row].up[segsurf,0]- (cameraDist + 40) * coaster.segments[row].forward[segsurf, 0] + cameraRight * coaster.segments[row].right[segsurf, 0];
            Vector3 forward = coaster.segments[row].forward[segsurf, 0];
            Vector3 right = coaster.segments[row].right[segsurf, 0];

            //rotate
            Vector3 axis = Vector3.Cross(forward, right);
            Matrix rot = Matrix.RotationAxis(axis, cameraYaw);
            Matrix rot2 = Matrix.RotationAxis(right, cameraPitch);
            forward = Vector3.TransformCoordinate(forward, rot*rot2);
            right = Vector3.TransformCoordinate(right, rot*rot2);

            camera.Fly(upos, forward, right, 2, dt);
            camera.BuildView();
        }
        /// <summary>
        /// Looks straight down on the selected segment from a height tied to the fog settings. The
        /// offsets are scaled by 10 and cameraAbove lowers the camera: cameraAbove 2 puts it 20
        /// units lower.
        /// </summary>
        public void FlyCameraTop(Camera camera, Coaster coaster, float dt)
        {
            int curr = currentSegment;
            float x = coaster.segments[curr].pos.X;

            float z = coaster.segments[curr].pos.Z;
            Vector3 upos = new Vector3(x - cameraRight * 10, GameSetup.fogStart + GameSetup.fogRange / 3 - cameraAbove * 10, z + cameraDist * 10);
            Vector3 forward = -FMath.Up();
            Vector3 right = -FMath.Right();

            //rotate
            Vector3 axis = Vector3.Cross(forward, right);
            Matrix rot = Matrix.RotationAxis(forward, cameraYaw);
            Matrix rot2 = Matrix.RotationAxis(axis, cameraPitch);
            forward = Vector3.TransformCoordinate(forward, rot * rot2);
            right = Vector3.TransformCoordinate(right, rot * rot2);

            camera.Fly(upos, forward, right, 2, dt);
            camera.BuildView();
        }

        /// <summary>
        /// Return appends a segment only while the last segment is selected, once per press.
        /// </summary>
        public void CheckForAddSegment(KeyboardState state, Coaster coaster, Device dev)
        {
            if (currentSegment < coaster.nSegments - 1) return;
            if (state == null) return;

            //add segment
            if (state[Key.Return])
            {
                if (!isSegmentAdded)
                {
                    AddSegment(coaster, dev);
                    isSegmentAdded = true;
                    isCalcCoaster = true;
                }
            }
            else
            {
                isSegmentAdded = false;
            }
        }
      
        /// <summary>
        /// F5 opens a save dialog for .coaster files, prefilled with the coaster's file name. The
        /// coaster is saved only when the dialog returns OK with a non-empty name.
        /// </summary>
        public void CheckForSaveCoaster(KeyboardState state, Coaster coaster)
        {
            if (state == null) return;

            if (state[Key.F5])
            {
                if (!isSavePressed)
                {
                    isSavePressed = true;
                    System.Windows.Forms.SaveFileDialog fd = new System.Windows.Forms.SaveFileDialog();
                    fd.AddExtension = true;
                    fd.CheckPathExists = true;
                    fd.DefaultExt = "coaster";
                    fd.Filter = "Rolling Coaster coaster-file | *.coaster";
                    fd.InitialDirectory = GameSetup.executablePath + "\\" + GameSetup.coasterPath;
                    fd.OverwritePrompt = true;
                    fd.FileName = coaster.filename;
                    System.Windows.Forms.DialogResult res = fd.ShowDialog();
                    if (res == System.Windows.Forms.DialogResult.OK && fd.FileName != null && fd.FileName != "")
                        coaster.SaveToFile(fd.FileName);
                }
            }
            else
            {
                isSavePressed = false;
            }     
        }
        /// <summary>
        /// F6 opens a .coaster file and builds a ready coaster from it: file, textures, vertex
        /// buffers and segment effect, in that order. It then points the editor at the new
        /// coaster's last segment. It returns null otherwise, and UpdateEditor swaps in any
        /// non-null result. isLoadPressed is the same latch the TextureEdit dialog keys use.
        /// </summary>
        public Coaster CheckForLoadCoaster(KeyboardState state, Device dev)
        {
            if (state == null) return null;
            Coaster coaster = null;
            if (state[Key.F6])
            {
                if (!isLoadPressed)
                {
                    isLoadPressed = true;
                    System.Windows.Forms.OpenFileDialog fd = new System.Windows.Forms.OpenFileDialog();
                    fd.CheckFileExists = true;
                    fd.AddExtension = true;
                    fd.DefaultExt = "coaster";
                    fd.Filter = "Rolling Coaster coaster-file | *.coaster";
                    fd.InitialDirectory = GameSetup.executablePath + "\\" + GameSetup.coasterPath;
                    fd.Multiselect = false;
                    System.Windows.Forms.DialogResult res = fd.ShowDialog();
                    if (res == System.Windows.Forms.DialogResult.OK && fd.FileName != null && fd.FileName != "")
                    {
                        coaster = new Coaster();
                        coaster.LoadFromFile(fd.FileName);
                        coaster.LoadTextures(dev);
                        coaster.CreateVertexBuffers(dev);
                        coaster.FillSegmentsVertexBuffers(true);
                        coaster.CreateSegmentEffect(dev);
                        InitEditor(coaster);

                        isCalcCoaster = true;
                    }
                }
            }
            else
            {
                isLoadPressed = false;
            } 
            return coaster;
        }
       
        /// <summary>
        /// Home selects segment 0 and End the last; the wheel then moves one step either way. The
        /// index is clamped after all inputs, and UpdateCurrent runs only when an input was seen.
        /// </summary>
        public void SelectSegment(KeyboardState state, MouseKeyboardHandler mouse, Coaster coaster)
        {
            bool isChanged = false;
            if (state != null)
            {
                if (state[Key.Home])
                {
                    currentSegment = 0;
                    isChanged = true;
                }
                if (state[Key.End])
                {
                    currentSegment = coaster.nSegments - 1;
                    isChanged = true;
                }
            }

            if (mouse.dz < 0)
            {
                isChanged = true;
                currentSegment -= 1;
            }
            if (mouse.dz > 0)
            {
                isChanged = true;
                currentSegment += 1;
            }
            // A step past either end is clamped but still counts as a change: with 8 segments, a
            // wheel step up from index 7 stays at 7 and still reloads the cursor and asks for a
            // rebuild.
            if (currentSegment > coaster.nSegments - 1) currentSegment = coaster.nSegments - 1;
            if (currentSegment < 0) currentSegment = 0;

            if (isChanged)
            {
                UpdateCurrent(coaster);
            }
        }
        

    }
}
