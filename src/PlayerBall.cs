/*
 * Runs the player's ball: it sets up how the ball is drawn, resets its physics to a baseline, and
 * each frame turns input into motion and timed abilities. Move is the per-frame entry point. It
 * first refreshes contact with the coaster, ground and lava, because the rolling directions are
 * derived from those planes. It then gathers joystick, keyboard and mouse input into a forward
 * push, a steering rotation, gear shifts and ability flags. Boosts, time slowdown, sticking and
 * traction all spend energy through DrainEnergy, which also delays ChargeEnergy's refill. The
 * scaled push is finally handed to move.MoveRollingBall.
 */
using System;
using Microsoft.DirectX;
using Microsoft.DirectX.DirectInput;
using Microsoft.DirectX.Direct3D;
using System.Windows.Forms;

namespace RollinCoaster
{
    /// <summary>
    /// Adds input handling, per-type tables, an energy economy and shader setup on top of
    /// RollinBall's movement and contact state.
    /// </summary>
    public class PlayerBall : RollinBall
    {
        /// <summary>
        /// Steering ramp for the keyboard, kept within -1..1. It builds up while a rotate key is
        /// held and decays back to zero once both keys are released.
        /// </summary>
        public float keyboardRotAcc = 0f;
        /// <summary>
        /// Each pair holds this frame's state and the previous frame's state. Move copies current
        /// into the "was" flag and then clears current before polling, so a press is new exactly
        /// when current is true and "was" is false. These are static, so every PlayerBall instance
        /// shares them.
        /// </summary>
        public static bool isSpeedUpPressed, isWasSpeedUpPressed;
        public static bool isSpecialAbility1Pressed, isWasSpecialAbility1Pressed;
        public static bool isSpecialAbility2Pressed, isWasSpecialAbility2Pressed;
        public static bool isSpecialAbility3Pressed, isWasSpecialAbility3Pressed;
        public static bool isSpecialAbility4Pressed, isWasSpecialAbility4Pressed;

        /// <summary>
        /// Per-type tables indexed by ballType 0..3. Every array has four entries in the same order
        /// as ballTypes.
        /// </summary>
        public static bool[] isHidden = new bool[4] { false, false, false, true };
        public static int[] goldNeeded= new int[4] { 0, 7, 12, 30 };
        public static string[] ballTypes = new string[4] { "Standard", "Fastball","Racing", "Alien Anti-grav" };
        public static string[] ballTypeInfo = new string[4] { 
            "The standard ball\nEasy to race", 
            "A faster ball\nbut more difficult to control", 
            "Two-geared\nExcellent for high speeds",
            "Strange and difficult\nBehaves like no other\n"};
        /// <summary>
        /// Gear count per ball type. Shift code keeps move.gear within 0..count-1, so Racing (2)
        /// uses gear 0 or 1 and Standard never leaves gear 0.
        /// </summary>
        public static int[] ballNumGears = new int[4] { 1, 1, 2, 3 };
        /// <summary>
        /// One row per ball type and one column per gear. Only the first ballNumGears entries of a
        /// row name real gears; the blank strings pad each row to three columns.
        /// </summary>
        public static string[,] ballGearNames = new string[4, 3] {
            {"N/A","",""},
            {"N/A","",""},
            {"Lo","Hi",""},
            {"X1","X2","X3"}};
        /// <summary>
        /// Maximum energy per ball type. SetInitialBallProperties sets rollinProp.energyMax to 100
        /// whatever the type.
        /// </summary>
        public static float[] energyMax = new float[4] { 100, 120, 150, 1000f };
        
        public static float[, ,] ballGearData;

        /// <summary>
        /// Index into the static tables. It sets the gear limit in the shift code and picks the top
        /// gear used for the speed cap.
        /// </summary>
        public int ballType;

        /// <summary>
        /// Fills in rendering resources and then the physics baseline. The material must exist
        /// before SetElementalProperties runs, because that method overwrites the material's
        /// ambient color.
        /// </summary>
        public PlayerBall()
        {
            effectFilename = "rollinballtech.fx";

            // The high-resolution mesh is used only for the Max and High performance grades.
            // SetInitialBallProperties repeats the same choice.
            if (GameSetup.computerPerformance == GameSetup.Grade.Max || GameSetup.computerPerformance == GameSetup.Grade.High)
                graphicsDataFilename = "/graphics/ball4hires.c";
            else
                graphicsDataFilename = "/graphics/ball4.c";

            // Multiplies the radius when building the world matrix in UpdateEffect and the
            // bounding box in UpdateAABB.
            graphicsNormalizationFactor = 0.1f;

            // These four fields describe the same PNTvertex layout and must stay consistent with
            // each other.
            vertexType = typeof(UserVertexFormats.PNTvertex);
            vertexFormat = UserVertexFormats.PNTvertex.FVF;
            elements = UserVertexFormats.PNTvertex.elements;
            vertexSizePerVertex = UserVertexFormats.PNTvertex.sizePerVert;

            material = new Material();
            // One color is used for the ambient, diffuse and specular channels, with alpha 0.95,
            // so the ball is drawn slightly translucent.
            ColorValue matCVal = new ColorValue(1.0f, 1.0f, 1.0f, 0.95f);
            material.AmbientColor = matCVal;
            material.DiffuseColor = matCVal;
            material.SpecularColor = matCVal;
            material.SpecularSharpness = 8.0f;

            this.ballType = 0;

            // Fire is the default element. Its ambient tint replaces the white ambient color set
            // just above.
            this.element = ElementTypes.Fire;
            SetElementalProperties();

            SetInitialBallProperties();
        }
        /// <summary>
        /// Maps the element to an ambient tint, a reactor light color, a revving sound and its
        /// volume. An element outside these four cases leaves the previous values in place.
        /// </summary>
        public void SetElementalProperties()
        {
            switch (this.element)
            {
                case ElementTypes.Fire:
                    material.AmbientColor = new ColorValue(1f, 0.7f, 0.7f);
                    rollinProp.reactorLightColor=new Vector3(1f, 0.1f,0.1f);
                    revvingSoundType = SoundHandler.SoundType.fire;
                    revvingSoundVolume = 80;
                    break;
                case ElementTypes.Earth:
                    material.AmbientColor = new ColorValue(0.75f, 1f, 0.75f);
                    rollinProp.reactorLightColor=new Vector3(0.1f, 1f,0.1f);
                    revvingSoundType = SoundHandler.SoundType.earthrev;
                    revvingSoundVolume = 90;
                    break;
                case ElementTypes.Water:
                    material.AmbientColor = new ColorValue(0.7f, 0.9f, 1.0f);
                    rollinProp.reactorLightColor = new Vector3(0.1f,0.4f,1f);
                    revvingSoundType = SoundHandler.SoundType.waterrev;
                    revvingSoundVolume = 40;
                    break;
                case ElementTypes.Wind:
                    material.AmbientColor = new ColorValue(0.85f, 0.8f, 1f);
                    rollinProp.reactorLightColor= new Vector3(0.3f, 0.25f, 1.0f);
                    revvingSoundType = SoundHandler.SoundType.wind;
                    // Only the wind case also resets the stereo balance of its sound, setting it
                    // to 0.
                    SoundHandler.SetBalance(SoundHandler.SoundType.wind, 0);
                    revvingSoundVolume = 60;
                    break;
            }
        }
        /// <summary>
        /// Restores the ball after it is lost: first gear, refilled energy and no heat. For
        /// example, with energyMax 150 the energy becomes Math.Max(150, 125) = 150.
        /// </summary>
        public void SetPropsAfterLostBall()
        {
            move.gear = 0;
            rollinProp.energy = Math.Max(rollinProp.energyMax, (rollinProp.energyMax+100)/2);
            rollinProp.heatValue = 0f;
        }
        /// <summary>
        /// Resets contact, lap, gear, ability and physics values to the standard-ball baseline. It
        /// ends by deriving the speed caps from the gear data, so the gear setup must come before
        /// those last lines.
        /// </summary>
        public void SetInitialBallProperties()
        {
            if (GameSetup.computerPerformance == GameSetup.Grade.Max || GameSetup.computerPerformance == GameSetup.Grade.High)
                graphicsDataFilename = "/graphics/ball4hires.c";
            else
                graphicsDataFilename = "/graphics/ball4.c";

            rollinProp.stickyCoeffRough = 0.1f;
            rollinProp.stickyCoeffFlat = 0f;
            rollinProp.isForceBreakToZero = false;

            rollinProp.isStopAllMovement = false;
            rollinProp.isEndOfLevelReached = false;

            lapCount = 0;
            isLapsCounted = false;

            // Gear data is rebuilt and the ball starts in gear 0; the speed caps at the end of
            // this method read from it.
            gearData = new BallGear(0);
            move.gear = 0;
            rollinProp.speedBoost = 20.0f;
            rollinProp.frictionIncreaseWithSpeedDivider = 70.0f;
            // Putting the start times at float.MinValue places each ability window far in the
            // past, so Move's charge-up and duration tests are false. The null checks cover the
            // case where the ability objects are not yet created.
            if (updates.sBoost != null) updates.sBoost.startTimeLevelTime = float.MinValue;
            if (updates.sSpeed != null) updates.sSpeed.startTimeLevelTime = float.MinValue;
            rollinProp.heatValue = 0.0f;

            rollinProp.mass = 1.0f;
            rollinProp.radius = 0.6f;
            rollinProp.grav.X = 0; rollinProp.grav.Z = 0;
            rollinProp.controllerNudge = 0f;
            rollinProp.numSparksPerSec = 400.0f;
            rollinProp.numBallSparksPerSec = 70.0f;
            rollinProp.numRailingSparksPerSec = 6000.0f;
            rollinProp.levelTime = 0.0f;
            rollinProp.levelTimeTotal = 0.0f;
            rollinProp.energyMax = 100f;
            rollinProp.energy = 100f;

            rollinProp.isAllowSpeedUps = true;
            rollinProp.isInfiniteSpeedUps = true;
            rollinProp.isAllowMagneticBoosters = true;
            rollinProp.isInfiniteSpeedUps = true;
            rollinProp.isAllowJumps = true;
            rollinProp.isInifiniteJumps = true;

            // Starting stock of each consumable.
            rollinProp.speedUps = 40;
            rollinProp.magneticBoosters = 0;
            rollinProp.jumpJets = 20;

            
            // Controller acceleration is three times the magnitude of gravity. If gravityNormal
            // were -10, controllerAcc would be 30.
            float constAmpl=3.0f;

            // An existing texture array is kept, while the filenames are replaced on every call.
            // Index 0 is the base image and index 1 the gloss map, matching tex0 and texGloss in
            // UpdateEffect.
            if (textures == null) textures = new Microsoft.DirectX.Direct3D.Texture[2];
            textureFilenames = new string[2];
            textureFilenames[0] = "ball/ball1c.jpg";
            textureFilenames[1] = "ball/ball1gloss.jpg";
            
            rollinProp.metalFricCoef = 0.6f;
            rollinProp.snowFricCoef = 0.3f;
            rollinProp.grav.Y = GameSetup.gravityNormal;
            rollinProp.speedBoost = 20.0f;
            rollinProp.frictionIncreaseWithSpeedDivider = 70.0f;
            // Math.Abs keeps the acceleration positive whatever the sign of gravity's Y component.
            rollinProp.controllerAcc = Math.Abs(rollinProp.grav.Y * constAmpl);
            rollinProp.controllerRotationSpeed = 1.0f;
            rollinProp.cor = 0.2f;
            rollinProp.groundCOR = 0.1f;
            rollinProp.railingBreak = 0.9f;
            rollinProp.railingBreakRubbing = 1.5f;
            rollinProp.railingCOR = 0.35f;

            rollinProp.maxAngularSpeed = 300f;
            // The cap comes from the type's top gear, index ballNumGears-1: gear 0 for Standard
            // and gear 1 for Racing.
            rollinProp.maxAngularSpeed = gearData.MaxAngularSpeed(ballNumGears[ballType] - 1);
            // Linear cap = angular cap × circumference. With radius 0.6 the circumference is about
            // 3.77, so maxSpeed ≈ 3.77 × maxAngularSpeed.
            rollinProp.maxSpeed = rollinProp.maxAngularSpeed * rollinProp.radius * 2 * (float)Math.PI;
        }

        /// <summary>
        /// Pushes the per-frame matrices, camera, light, fog, material and texture values into the
        /// shader parameters. It has to run before the ball is drawn with this effect.
        /// </summary>
        public override void UpdateEffect(Camera camera, LightProperties light, Counter counter)
        {
            try
            {
                // The rolling world matrix is scaled by radius × normalization factor, which is
                // 0.6 × 0.1 = 0.06 at the baseline.
                Matrix m = move.WorldMatrixRollingBall(rollinProp.radius * graphicsNormalizationFactor);

                // World is multiplied before viewProj, following the row-vector order of Direct3D
                // matrices.
                effect.SetValue("worldViewProj", m * camera.viewProj);
                effect.SetValue("world", m);

                Matrix m1 = Matrix.Invert(Matrix.TransposeMatrix(m));

                effect.SetValue("worldInverseTranspose", m);
                // Positions and the light direction go through separate 4-vector helpers.
                effect.SetValue("eyePos", FMath.Vector3To4Pos(camera.pos));
                effect.SetValue("aLight", light.ambient);
                effect.SetValue("dLight", light.diffuse);
                effect.SetValue("sLight", light.specular);
                effect.SetValue("lightVec", FMath.Vector3To4Vec(light.lightVec));

                // The reactor light sits at the ball's center. Its color comes from rollinProp's
                // current state.
                effect.SetValue("reactorPos", FMath.Vector3To4Pos(move.position));
                effect.SetValue("reactorLight", rollinProp.CalcReactorLight());

                effect.SetValue("fogColor", light.fogColor);
                effect.SetValue("fogStart", light.fogStart);
                effect.SetValue("fogRange", light.fogRange);

                effect.SetValue("aMaterial", material.AmbientColor);
                effect.SetValue("sLightPower", material.SpecularSharpness);

                // The texture slots follow the textureFilenames order: base first, gloss second.
                effect.SetValue("tex0", textures[0]);
                effect.SetValue("texGloss", textures[1]);

                effect.SetValue("addLightFactor", light.addLightFactor);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// The per-frame step. It runs contact detection, then input, then ability timers,
        /// speed-up, time slowdown, stick, traction and ability starts, then integration through
        /// MoveRollingBall, and finally force-feedback rumble. isStopControls skips all three input
        /// branches. isEscapeIslandVictory replaces the push with a fixed direction.
        /// </summary>
        public void Move(float dt,JoystickHandler joystick,MouseKeyboardHandler mouse,Counter counter,
            Camera camera,Coaster coaster,GroundMap groundMap,LavaMap lava,bool isStopControls,bool isEscapeIslandVictory,
            Track level
            )
        {
            // Always false here; it is passed unchanged to MoveRollingBall.
            bool isStabilized = false;

            bool isWasInAir = ride.isOnSide;
            
            bool wasOnDownSide = ride.isOnDownside;
            bool wasOnUpSide = ride.isOnUpside;

            // Refreshes the ride flags and planes that the contact update and direction choice
            // below depend on.
            CheckCoaster(coaster,counter);

            float distToGround;
            Plane planeGround;
            bool onGround = CheckGround(
            groundMap,
            counter,
            out planeGround,
            out distToGround);

            // Pushes the ball out along the ground normal so its center sits one radius above the
            // ground. For example, radius 0.6 at distance 0.45 moves it 0.15 along the normal.
            if (onGround)
            {
                move.position = move.position +
                    (CommonTasks.PlaneNormal(planeGround)) * (rollinProp.radius - distToGround);
            }

            Plane planeLava;
            float distToLava;
            // The lava distance is stored on the ride.
            bool onLava = CheckLava(lava, level, counter, out planeLava, out distToLava);
            ride.distToLava = distToLava;

            // Collects every surface into move.contact, whose projection helpers derive right and
            // ballLook below.
            move.contact.UpdateContact(ride.coasterPlane, ride.isOnSurface,
                ride.railingPlane, ride.isOnRailingPlane, ride.railingPoint, ride.isOnRailingPoint,
                planeGround, onGround, distToGround, ride.isOnSide, ride.isOnUpside, ride.isOnDownside, move.radius, move.position);

            // Shifts the press flags into their "was" copies and clears the current ones. The
            // input branches then set current flags again for any button still held.
            isWasSpeedUpPressed = isSpeedUpPressed;
            isSpeedUpPressed = false;

            isWasSpecialAbility1Pressed = isSpecialAbility1Pressed;
            isWasSpecialAbility2Pressed = isSpecialAbility2Pressed;
            isWasSpecialAbility3Pressed = isSpecialAbility3Pressed;
            isWasSpecialAbility4Pressed = isSpecialAbility4Pressed;
            isSpecialAbility1Pressed = false;
            isSpecialAbility2Pressed = false;
            isSpecialAbility3Pressed = false;
            isSpecialAbility4Pressed = false;

            // Only the joystick sets onSpeedUp, and it only gates the speed-up rumble.
            bool onSpeedUp = false;
            
            bool onSlowDown = false;
            // Boost state is cleared every frame and set again further down only while still
            // active.
            move.isWasSpeedBoosting = move.isSpeedBoosting;
            move.isSpeedBoosting = false;
            move.isSuperBoostChargeUp = false;
            move.isSuperBoosting = false;

            Vector3 forwards = new Vector3();
            Vector3 right = new Vector3();
            Vector3 ballLook = new Vector3();
            Vector3 ballSpeedDir = new Vector3();

            //determine ballLook and right

            if (ride.isOnSurface)
            {
                // right is the spin axis projected onto the contact plane. ballLook is the
                // in-plane direction perpendicular to that axis. Surfaces are tried in priority
                // order: coaster surface, railing plane, ground. In the air the camera axes are
                // used instead.
                right = move.contact.ProjectOnPlane(move.angularVel);
                ballLook = -move.contact.ProjectOnPlane(Vector3.Cross(move.contact.planeNormal, move.angularVel));
                // The first frame on the coaster surface sets isFirstContactDone. Until then
                // steering is disabled by the countdown check below.
                counter.isFirstContactDone = true;
            }
            else if (ride.isOnRailingPlane)
            {
                right = move.contact.ProjectOnPlane2(move.angularVel);
                ballLook = -move.contact.ProjectOnPlane(Vector3.Cross(move.contact.planeNormal2, move.angularVel));
            }
            else if (onGround)
            {
                right = move.contact.ProjectOnGround(move.angularVel);
                ballLook = -move.contact.ProjectOnPlane(Vector3.Cross( move.contact.planeNormalGround, move.angularVel));
            }
            else 
            {
                right = camera.right;
                ballLook = camera.look;
            }
            ballSpeedDir = move.speed;
            ballSpeedDir.Normalize();

            //make sure vecs are ok
            ballLook.Normalize();
            // A projected spin shorter than 0.5, for example on a nearly still ball, is replaced
            // by the camera's right vector before normalizing.
            if (right.Length() < 0.5f) { right = camera.right; }
            right.Normalize();

            //CONTROLLER CONTROLS
            //(adds forwards vector which then moves the ball by adding force in new method later)
            float controllerRotationSpeedAdjusted = Math.Max(1.7f, 0.1f + 327f / (move.speed.Length() + 109f)) * rollinProp.controllerRotationSpeed;
            float controllerRotationSpeedAdjustedKeyb = Math.Max(1.7f, 0.1f + 327f / (move.speed.Length() * 0.5f + 109f)) * rollinProp.controllerRotationSpeed;
            float controllerRotationSpeedAdjustedJoystick = Math.Max(1.6f, 550f / (move.speed.Length() * 2.8f + 100f)) * rollinProp.controllerRotationSpeed;
            
            // During the start info screen the spin is fixed at 20 about the right axis and all
            // steering rates are zeroed.
            if (counter.isStartInfo)
            {
                move.angularVel = right * 20f; 
              controllerRotationSpeedAdjusted=0f;
              controllerRotationSpeedAdjustedJoystick=0f;
              controllerRotationSpeedAdjustedKeyb=0f;
            }
            // During the countdown, or before the first coaster contact, the spin keeps its
            // magnitude but is realigned to the right axis, and steering stays off.
            if ((counter.isStartCountdown)|(!counter.isFirstContactDone)) 
            {
                move.angularVel = move.angularVel.Length()*right; 
                
              controllerRotationSpeedAdjustedJoystick=0f;
              controllerRotationSpeedAdjusted=0f;
              controllerRotationSpeedAdjustedKeyb=0f;
            } 
          
            // Every steering input rotates the spin vector about the coaster's up direction.
            Vector3 myUp = ride.coasterOrientationUp;

            // Super speed charge-up window, from start to start+chargeUpTime. Spin decays by
            // (1-dt) each frame, and energy drains at energyCost/chargeUpTime per second, so the
            // whole cost is paid over the charge-up. Cost 100 over 2 seconds drains 50 per second.
            // Running empty cancels the ability and plays the refusal sound.
            if (updates.sSpeed.startTimeLevelTime + updates.sSpeed.chargeUpTime > counter.timeSecsLevelPlay)
            {
                move.isSuperSpeedChargeUp = true;
                move.angularVel=move.angularVel*Math.Max(1-(dt)*1,0);
                DrainEnergy (updates.sSpeed.energyCost / (updates.sSpeed.chargeUpTime)*counter.dt, counter);
                if (rollinProp.energy < 0.01f)
                {
                    updates.sSpeed.startTimeLevelTime = float.MinValue;
                    move.isSuperSpeedChargeUp = false;
                    SoundHandler.Stop(SoundHandler.SoundType.chargeup);
                    SoundHandler.Volume(SoundHandler.SoundType.nostart, 45f);
                    SoundHandler.PlaySound(SoundHandler.SoundType.nostart);
                }
            }
            else move.isSuperSpeedChargeUp = false;


            float joyStickDelimiter;
            // Joystick action indices: 1 accelerate, 2 brake, 5 speed-up, 6 slowdown, 7 gear up, 8
            // gear down.
            if (GameSetup.isUseJoystick && !isStopControls)
            {
                //UP
                if (joystick.isActionPressed[1] && !move.isSuperSpeedChargeUp)
                {
                    // Each device adds the right axis to forwards again, so holding accelerate on
                    // two devices doubles the push. Accelerating is blocked while super speed
                    // charges.
                    forwards += right;
                }
                //BRAKES 
                if (joystick.isActionPressed[2])
                {
                    // The braking factor Math.Max(1-100·dt, 0) is 0 at dt 0.016 and 0.5 at dt
                    // 0.005, so at ordinary frame times the spin stops in a single frame.
                    move.angularVel = move.angularVel * Math.Max((1 - (dt) * 100), 0);
                }

                if (joystick.isActionPressed[5])
                {
                    isSpeedUpPressed = true;
                    onSpeedUp = true;
                }

                //Controll Left/Right
                joyStickDelimiter = FMath.Sq(joystick.leftX * 0.01f) * Math.Sign(joystick.leftX) * 0.5f;
                counter.AddMoreStats("controllerRotSpeedAdjustedJoystick: " + controllerRotationSpeedAdjustedJoystick.ToString("N2"));

                // During slowdown, real elapsed time × 0.8 is used instead of game dt, so the turn
                // per real second does not shrink with the slowed clock.
                if (counter.isTimeSlowDown)
                {
                    move.angularVel = Vector3.TransformCoordinate(move.angularVel,
                    Matrix.RotationAxis(myUp,
                    joyStickDelimiter * controllerRotationSpeedAdjustedJoystick * GameSetup.joystickSensitivity[(int)(GameSetup.joystickSensitivityLevel)] * (float)(Math.PI) * counter.dtTrue * 0.8f));
                }
                else
                {
                    move.angularVel = Vector3.TransformCoordinate(move.angularVel,
                    Matrix.RotationAxis(myUp,
                    joyStickDelimiter * controllerRotationSpeedAdjustedJoystick * GameSetup.joystickSensitivity[(int)(GameSetup.joystickSensitivityLevel)] * (float)(Math.PI) * dt));
                }

                 
 

                 // Edge detection: the gear changes once per press, and the "was" flag is cleared
                 // on release. Down stops at 0 and up stops at ballNumGears-1.
                 if (joystick.isActionPressed[8])
                {
                    if (!joystick.isActionWasPressed[8])
                    {
                        joystick.isActionWasPressed[8] = true;
                        if (move.gear > 0) move.gear -= 1;
                    }
                }
                else
                {
                    joystick.isActionWasPressed[8] = false;
                }
                if (joystick.isActionPressed[7])
                {
                    if (!joystick.isActionWasPressed[7])
                    {
                        joystick.isActionWasPressed[7] = true;
                        if (move.gear < ballNumGears[ballType]-1) move.gear += 1;
                    }
                }
                else
                {
                    joystick.isActionWasPressed[7] = false;
                }


                if (joystick.isActionPressed[6])
                {
                    onSlowDown = true;
                }


            }
            //2ND CONTROLLER CONTROLS
            if (GameSetup.isUseKeyboard && (!(KeyboardHandler.state==null)) && !isStopControls)
            {
                //UP
                if (KeyboardHandler.keyAccForward && !move.isSuperSpeedChargeUp)
                {
                    forwards += right;
                }
                //BRAKES 
                if (KeyboardHandler.keyBreak)
                {
                    move.angularVel = move.angularVel * Math.Max((1 - (dt) * 100), 0);
                }

                //Use of speed-up power
                if (KeyboardHandler.keySpeedup)
                {
                    isSpeedUpPressed = true;
                }
                if (KeyboardHandler.keySpec1)
                {
                    isSpecialAbility1Pressed = true;
                }
                if (KeyboardHandler.keySpec2)
                {
                    isSpecialAbility2Pressed = true;
                }
                if (KeyboardHandler.keySpec3)
                {
                    isSpecialAbility3Pressed = true;
                }
                if (KeyboardHandler.keySpec4)
                {
                    isSpecialAbility4Pressed = true;
                }

               if (KeyboardHandler.keyGearDown)
                {
                    if (!KeyboardHandler.keyGearDownWasPressed)
                    {
                        KeyboardHandler.keyGearDownWasPressed = true;
                        if (move.gear > 0) move.gear -= 1;
                    }
                }
                else
                {
                    KeyboardHandler.keyGearDownWasPressed = false;
                }
                if (KeyboardHandler.keyGearUp)
                {
                    if (!KeyboardHandler.keyGearUpWasPressed)
                    {
                        KeyboardHandler.keyGearUpWasPressed = true;
                        if (move.gear < ballNumGears[ballType]-1) move.gear += 1;
                    }
                }
                else
                {
                    KeyboardHandler.keyGearUpWasPressed = false;
                }


                // During slowdown the keyboard uses 0.6 of real elapsed time.
                float dtl = dt;
                if (counter.isTimeSlowDown) dtl = counter.dtTrue * 0.6f; 
                
                float finalRotationRateKeyboard = controllerRotationSpeedAdjustedKeyb * FMath.PI * dtl;
                if (KeyboardHandler.keyRotateLeft)
                {
                    // The ramp runs at 2 per second × sensitivity, scaled by Math.Min(1,
                    // (1+acc)²). Moving left from the positive side runs at full rate. Near -1 it
                    // slows down, for example to a factor of 0.25 at acc -0.5.
                    keyboardRotAcc -= dtl * 2.0f * Math.Min(1f,FMath.Sq(1f + keyboardRotAcc)) * GameSetup.keyboardSensitivity[(int)GameSetup.keyboardSensitivityLevel];
                    if (keyboardRotAcc < -1.0f) keyboardRotAcc = -1.0f;
                }
                if (KeyboardHandler.keyRotateRight)
                {
                    keyboardRotAcc += dtl * 2.0f * Math.Min(1f, FMath.Sq(1f - keyboardRotAcc)) * GameSetup.keyboardSensitivity[(int)GameSetup.keyboardSensitivityLevel];
                    if (keyboardRotAcc > 1.0f) keyboardRotAcc = 1.0f;
                }
                // With neither key held, the ramp loses Math.Min(1, 10·dt) of its value each
                // frame, about 16% at dt 0.016, and snaps to 0 below 0.05. With both keys held,
                // both ramps apply.
                if (!(KeyboardHandler.keyRotateLeft | KeyboardHandler.keyRotateRight))
                {
                    keyboardRotAcc -= keyboardRotAcc * Math.Min(1f, counter.dt * 10.0f);
                    if (Math.Abs(keyboardRotAcc) < 0.05f) keyboardRotAcc = 0f; 
                }


               
                // Rotates the spin about up by acc × rate. At full lock and speed 0 that is 3.1π
                // radians per second.
                move.angularVel = Vector3.TransformCoordinate(move.angularVel,
                            Matrix.RotationAxis(myUp, keyboardRotAcc * finalRotationRateKeyboard));


                // The sixth configured key triggers time slowdown.
                if (KeyboardHandler.state[KeyboardHandler.keys[5]])
                {
                    onSlowDown = true;
                }

            }

            //MOUSE CONTROLS
            float xdiff;
            // Mouse motion is divided by 10, multiplied by sensitivity and clamped to ±1.5. A move
            // of 30 at sensitivity 1 gives 3, which becomes 1.5.
            if (GameSetup.isUseMouse && !isStopControls)
            {
                xdiff = (mouse.xdiff) / 10.0f * GameSetup.mouseSensitivity[(int)(GameSetup.mouseSensitivityLevel)];
                xdiff = Math.Min(Math.Abs(xdiff), 1.5f) * Math.Sign(xdiff);
                // During the countdown or info screen the filtered position follows the raw one
                // and steering input is zeroed.
                if (counter.isStartCountdown || counter.isStartInfo)
                {
                    mouse.xf0 = mouse.x;
                    xdiff = 0;
                }
                else
                {
                    // Outside the countdown and info screen, xf0 is a low-pass filter that moves
                    // toward x with weight dt each frame.
                    mouse.xf0 = mouse.xf0 * (1 - dt) + mouse.x * dt;
                }

                

                if (counter.isTimeSlowDown)
                {
                    move.angularVel = Vector3.TransformCoordinate(move.angularVel,
                    Matrix.RotationAxis(myUp, xdiff * controllerRotationSpeedAdjusted * FMath.PI * counter.dtTrue * 0.8f));
                }
                else
                {
                    move.angularVel = Vector3.TransformCoordinate(move.angularVel,
                    Matrix.RotationAxis(myUp, xdiff * controllerRotationSpeedAdjusted * (float)(Math.PI) * dt));
                }

                // Mouse action indices: 0 accelerate, 1 brake, 4 speed-up, 5 slowdown, 6 gear up,
                // 7 gear down.
                if (mouse.isActionPressed[0] && !move.isSuperSpeedChargeUp)
                {
                    forwards += right;
                }
                if (mouse.isActionPressed[4])
                {
                    isSpeedUpPressed = true;
                }
                if (mouse.isActionPressed[1])
                {
                    move.angularVel = move.angularVel * Math.Max((1 - (dt) * 100), 0);
                }
                if (mouse.isActionPressed[7])
                {
                    if (!mouse.isActionWasPressed[7])
                    {
                        mouse.isActionWasPressed[7] = true;
                        if (move.gear > 0) move.gear -= 1;
                    }
                }
                else
                {
                    mouse.isActionWasPressed[7] = false;
                }
                if (mouse.isActionPressed[6])
                {
                    if (!mouse.isActionWasPressed[6])
                    {
                        mouse.isActionWasPressed[6] = true;
                        if (move.gear < ballNumGears[ballType]-1) move.gear += 1;
                    }
                        
                }
                else
                {
                    mouse.isActionWasPressed[6] = false;
                }
                if (mouse.isActionPressed[5])
                {
                    onSlowDown = true;
                }
            }

           
           
            //UPDATES

            if (updates.sBoost.startTimeLevelTime + updates.sBoost.chargeUpTime > counter.timeSecsLevelPlay)
            {
                move.isSuperBoostChargeUp = true;
                DrainEnergy(updates.sBoost.energyCost / (updates.sBoost.chargeUpTime) * counter.dt, counter);
                if (rollinProp.energy < 0.01f)
                {
                    updates.sBoost.startTimeLevelTime = float.MinValue;
                    move.isSuperBoostChargeUp = false;
                    SoundHandler.Stop(SoundHandler.SoundType.chargeup);
                    SoundHandler.Stop(SoundHandler.startElementSound);
                    SoundHandler.Volume(SoundHandler.SoundType.nostart, 45f);
                    SoundHandler.PlaySound(SoundHandler.SoundType.nostart);
                }
            }

            // The active phase runs after charge-up until start+duration. The push along ballLook
            // is added only on the coaster surface. onSlowDown is forced, so time slowdown runs
            // throughout.
            if (updates.sBoost.startTimeLevelTime+updates.sBoost.chargeUpTime < counter.timeSecsLevelPlay && updates.sBoost.startTimeLevelTime + updates.sBoost.duration > counter.timeSecsLevelPlay)
            {
                if (ride.isOnSurface)
                {
                    move.speed = move.speed + ballLook * updates.sBoost.SuperBoosterEffect(counter,rollinProp) * dt;
                }
                move.isSuperBoosting = true;
                onSlowDown = true;
            }
            // Only the flag is set here; ChargeEnergy reads it to hold off recharging.
            if (updates.sSpeed.startTimeLevelTime + updates.sSpeed.chargeUpTime < counter.timeSecsLevelPlay && updates.sSpeed.startTimeLevelTime + updates.sSpeed.duration > counter.timeSecsLevelPlay)
            {
                move.isSuperSpeeding = true;
                float superSpeedDuration = (updates.sSpeed.duration-updates.sSpeed.chargeUpTime);
                float applicationStartTime = updates.sSpeed.startTimeLevelTime + updates.sSpeed.chargeUpTime;
            }
            else { move.isSuperSpeeding = false; }



            float speedBoostForADT;
            // Speed-up needs permission, coaster contact, energy and no super boost. It adds
            // SpeedBoostAmount()·dt along ballLook and drains (speedBoost+speedBoostIncrease)·dt.
            // At the baseline that is 20 per second, so 100 energy lasts 5 seconds.
            if (isSpeedUpPressed)
            {
                if (rollinProp.isInfiniteSpeedUps && rollinProp.isAllowSpeedUps && ride.isOnSurface && rollinProp.energy >= 0.01f && !move.isSuperBoostChargeUp && !move.isSuperBoosting)
                {
                    move.isSpeedBoosting = true;
                    speedBoostForADT = SpeedBoostAmount();
                    move.speed = move.speed + ballLook * speedBoostForADT * dt;
                    DrainEnergy((rollinProp.speedBoost + rollinProp.speedBoostIncrease) * dt, counter);
                    if(onSpeedUp)  if (GameSetup.isUseForceFeedback) joystick.StartEffect(joystick.rumbleSpeedUp);
                }
                // The refusal sound plays only on the first frame of a press made with empty
                // energy.
                if (isSpeedUpPressed && !isWasSpeedUpPressed && rollinProp.energy < 0.01f)
                {
                    SoundHandler.Volume(SoundHandler.SoundType.nostart, 45f);
                    SoundHandler.PlaySound(SoundHandler.SoundType.nostart);
                }
            }

            // While slowing, the factor eases toward 0.5 at rate 0.5 in real time and costs 5
            // energy per second unless a super boost is charging or active. Otherwise it returns
            // toward 1 at rate 3. From 1.0 at dtTrue 0.02, the factor becomes 0.995. A super boost
            // keeps slowdown on even at zero energy.
            counter.isWasTimeSlowDown = counter.isTimeSlowDown;
            if (onSlowDown | move.isSuperBoosting)
            {
                if (rollinProp.energy >= 0.01f || move.isSuperBoosting)
                {
                    if((!move.isSuperBoosting)&&(!move.isSuperBoostChargeUp))DrainEnergy(5.0f * counter.dtTrue, counter);
                    counter.isTimeSlowDown = true;
                    counter.timeSlowDownFactor -= (counter.timeSlowDownFactor - 0.5f) * counter.dtTrue * 0.5f;
                }
                else 
                {
                    counter.isTimeSlowDown = false;
                    counter.timeSlowDownFactor -= (counter.timeSlowDownFactor - 1.0f) * counter.dtTrue * 3f;
                }
            }
            else
            {
                counter.isTimeSlowDown = false;
                counter.timeSlowDownFactor -= (counter.timeSlowDownFactor - 1.0f) * counter.dtTrue * 3f;
            }
            //SLOWDOWN

            move.isSuperSticking = false;
            // Super stick works only off the coaster surface and drains sStick.energyCost per
            // second.
            if (isSpecialAbility2Pressed)
            {
                if (updates.isSuperStick && !ride.isOnSurface && rollinProp.energy >= 0.01f)
                {
                    move.isSuperSticking = true;
                    DrainEnergy(updates.sStick.energyCost * counter.dt, counter);
                    if (rollinProp.energy < 0.01f)
                    {
                        SoundHandler.Volume(SoundHandler.SoundType.nostart, 45f);
                        SoundHandler.PlaySound(SoundHandler.SoundType.nostart);
                    }
                }
                if (!isWasSpecialAbility2Pressed && rollinProp.energy < 0.01f)
                {
                    SoundHandler.Volume(SoundHandler.SoundType.nostart, 45f);
                    SoundHandler.PlaySound(SoundHandler.SoundType.nostart);
                }
            }

            move.isSuperTracting = false;
            // Super traction works only on the coaster surface and drains sTraction.energyCost per
            // second.
            if (isSpecialAbility4Pressed)
            {
                if (updates.isSuperTraction && ride.isOnSurface && rollinProp.energy >= 0.01f)
                {
                    move.isSuperTracting = true;
                    DrainEnergy(updates.sTraction.energyCost * counter.dt, counter);
                    if (rollinProp.energy < 0.01f)
                    {
                        SoundHandler.Volume(SoundHandler.SoundType.nostart, 45f);
                        SoundHandler.PlaySound(SoundHandler.SoundType.nostart);
                    }
                }
                if (!isWasSpecialAbility4Pressed && rollinProp.energy < 0.01f)
                {
                    SoundHandler.Volume(SoundHandler.SoundType.nostart, 45f);
                    SoundHandler.PlaySound(SoundHandler.SoundType.nostart);
                }
            }

            // Starting a super boost needs a new press, coaster contact, no boost already running
            // and near-full energy (at least 99.99). The cost is all energy but 0.1, and at least
            // 99.9. With energy 150 the cost is 149.9 and the duration is chargeUpTime + 1 + 49.9
            // × 0.007 ≈ chargeUpTime + 1.35.
            if (isSpecialAbility1Pressed)
            {
                if (updates.isSuperBooster)
                {
                    if (ride.isOnSurface && !isWasSpecialAbility1Pressed && !move.isSuperBoostChargeUp && !move.isSuperBoosting)
                    {
                        if (rollinProp.energy >= 99.99f)
                        {
                            updates.sBoost.startTimeLevelTime = counter.timeSecsLevelPlay;
                            updates.sBoost.energyCost = Math.Max(99.9f, rollinProp.energy - 0.1f);
                            updates.sBoost.duration = updates.sBoost.chargeUpTime + 1 + ((updates.sBoost.energyCost-100) * 0.007f);
                            SoundHandler.Volume(SoundHandler.startElementSound, 100);
                            // Sound pitch scales inversely with charge-up time. A chargeUpTime of
                            // 2 gives 44100 × 3.5 / 2 = 77175.
                            SoundHandler.SetFreq(SoundHandler.startElementSound, (int)(44100 * 3.5f / updates.sBoost.chargeUpTime));
                            SoundHandler.PlaySound(SoundHandler.startElementSound);
                            SoundHandler.Volume(SoundHandler.SoundType.chargeup, 100);
                            SoundHandler.SetFreq(SoundHandler.SoundType.chargeup, (int)(44100 * 3f / updates.sBoost.chargeUpTime));
                            SoundHandler.PlaySound(SoundHandler.SoundType.chargeup);
                        }
                        else if (!isWasSpecialAbility1Pressed)
                        {
                            SoundHandler.Volume(SoundHandler.SoundType.nostart, 45f);
                            SoundHandler.PlaySound(SoundHandler.SoundType.nostart);
                        }
                    } 
                } 
            } 
            if (isSpecialAbility3Pressed)
            {
                if (updates.isSuperSpeed)
                {
                    if (ride.isOnSurface && !isWasSpecialAbility3Pressed && !move.isSuperSpeeding && !move.isSuperSpeedChargeUp)
                    {
                        if (rollinProp.energy >= 99.99f)
                        {
                            // Unlike the super boost, super speed also derives its charge-up time
                            // and strength from the cost. Energy 150 gives cost 149.9, charge-up
                            // about 2.20, boosterEffect about 10.0 and duration about 7.70. Energy
                            // 100 gives cost 99.9 and charge-up about 2.0.
                            updates.sSpeed.startTimeLevelTime = counter.timeSecsLevelPlay;
                            updates.sSpeed.energyCost = Math.Max(99.9f, rollinProp.energy - 0.1f);
                            updates.sSpeed.chargeUpTime = 2 + ((updates.sSpeed.energyCost -100) * 0.004f);
                            updates.sSpeed.boosterEffect =9 + ((updates.sSpeed.energyCost - 100) * 0.02f);
                            updates.sSpeed.duration = updates.sSpeed.chargeUpTime + 5 + ((updates.sSpeed.energyCost - 100) * 0.01f);
                            SoundHandler.Volume(SoundHandler.SoundType.chargeup, 100);
                            SoundHandler.SetFreq(SoundHandler.SoundType.chargeup, (int)(44100 * 3f / updates.sSpeed.chargeUpTime));
                            SoundHandler.PlaySound(SoundHandler.SoundType.chargeup);
                        }
                        else if (!isWasSpecialAbility1Pressed)
                        {
                            SoundHandler.Volume(SoundHandler.SoundType.nostart, 45f);
                            SoundHandler.PlaySound(SoundHandler.SoundType.nostart);
                        }
                    }
                }
            }
            // The victory push replaces whatever forward input was gathered.
            if (isEscapeIslandVictory  && !isStopControls)
            {
                forwards= ride.coasterMidRight;
            }

            // Spin magnitude scaled by 0.3/π. A spin of 10 gives about 0.955.
            float rotationSpeedPercent = move.angularVel.Length() / ((float)Math.PI) * 0.3f;

            // The gear's performance factor scales the push before MoveRollingBall integrates
            // motion for this frame.
            float finalPerfMultp = gearData.PerformanceFactor(move.gear, rotationSpeedPercent, this, counter);

            forwards = finalPerfMultp * forwards;
            move.MoveRollingBall(ride, rollinProp, dt, forwards, isStabilized, counter);


            // Spin magnitude / 100, clamped to 0..1.
            textureWeight = move.angularVel.Length() / 100f;
            textureWeight = Math.Max(0, Math.Min(1, textureWeight));
            if (GameSetup.isUseJoystick && GameSetup.isUseForceFeedback)
            {
                // Rumble tiers compare the friction force with gravity × mass × metalFricCoef.
                // Above 95%, 90% or 85% of it, the high, medium or low effect starts; only the
                // strongest tier fires.
                float frictionMag = rollinProp.grav.Length() * rollinProp.mass * rollinProp.metalFricCoef;
                if (move.Ffric.Length() > frictionMag * 0.95f)
                    joystick.StartEffect(joystick.rumbleFrictionHigh);
                else
                    if (move.Ffric.Length() > frictionMag * 0.9)
                        joystick.StartEffect(joystick.rumbleFrictionMedium);
                    else
                        if (move.Ffric.Length() > frictionMag * 0.85)
                            joystick.StartEffect(joystick.rumbleFrictionLow);
                // Contact flags are cleared once their rumble starts. A hard bounce takes
                // precedence over a soft one.
                if (move.contact.isFFBounceHard)
                {
                    move.contact.isFFBounceHard = false;
                    joystick.StartEffect(joystick.rumbleBounceHard);
                }
                else
                    if (move.contact.isFFBounce)
                    {
                        move.contact.isFFBounce = false;
                        joystick.StartEffect(joystick.rumbleBounce);
                    }

                if (move.contact.isFFRubbing)
                {
                    move.contact.isFFRubbing = false;
                    joystick.StartEffect(joystick.rumbleRubbing);
                }
            }

        }


        /// <summary>
        /// Refills energy after 2 seconds without use, only on the coaster surface. Active super
        /// speed or boost refreshes the use time, so there is no refill during them. The rate is
        /// 0.1·(0.3·speed+50)·ratio·(1+0.75·speedBoostIncrease), times energyMax/200 clamped to
        /// 1..1.3, capped at 20 per second. At speed 0 that is 5 per second; at speed 100 it is 8.
        /// Energy is clamped to energyMax on every call.
        /// </summary>
        public void ChargeEnergy(Counter counter)
        {
            if (move.isSuperSpeeding || move.isSuperBoosting) rollinProp.timeSecsEnergyWasUsed = counter.timeSecsLevelPlay;
            float constChargeDelay = 2.0f;
            if (counter.timeSecsLevelPlay > rollinProp.timeSecsEnergyWasUsed + constChargeDelay && ride.isOnSurface)
            {
                float ratio = (counter.timeSecsLevelPlay - rollinProp.timeSecsEnergyWasUsed + constChargeDelay) / constChargeDelay;
                // ratio is clamped to 0..1.
                if (ratio < 0) ratio = 0; if (ratio > 1) ratio = 1;
                float energyIncrease = 0.1f * (move.speed.Length()*0.3f + 50) * ratio * (1.0f + rollinProp.speedBoostIncrease * 0.75f);
                energyIncrease *= Math.Min(1.3f, Math.Max(1.0f, rollinProp.energyMax / 200));
                if (energyIncrease > 20) energyIncrease = 20;
                rollinProp.energy += counter.dt * energyIncrease;
            }
            if (rollinProp.energy > rollinProp.energyMax) rollinProp.energy = rollinProp.energyMax;
        }

        /// <summary>
        /// Subtracts the amount, with zero as the floor. It also stamps the use time, which makes
        /// ChargeEnergy wait 2 seconds before refilling.
        /// </summary>
        public void DrainEnergy(float amount, Counter counter)
        {
            rollinProp.timeSecsEnergyWasUsed = counter.timeSecsLevelPlay;
            rollinProp.energy -= amount;
            if (rollinProp.energy < 0) rollinProp.energy = 0;
        }
        /// <summary>
        /// Recomputes the bounding boxes from the ball's movement state using the same scale factor
        /// as rendering.
        /// </summary>
        public void UpdateAABB()
        {
            move.UpdateAABB(graphicsNormalizationFactor, AABB, AABBobjectSpace);
        }
    }
}
