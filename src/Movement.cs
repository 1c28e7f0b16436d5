/*
 * Simulates a rolling ball one time step at a time. MoveRollingBall combines surface friction,
 * gravity, water and lava lift and drag, railing hits and bounces into the ball's speed, spin and
 * position, reading material values from a RollinProp and track data from the ride. The nested
 * Contact holds this frame's and the previous frame's touch state for the track surface, a second
 * railing plane, a railing contact point and the ground. UpdateContact should run before each
 * MoveRollingBall so that the was/is flag pairs can detect first touches. IsBallLost and
 * IsOtherBallLost run countdowns that report a ball as lost, and the matrix helpers turn position,
 * heading and accumulated rotation into render transforms.
 */
using System;
using System.Windows.Forms;
using Microsoft.DirectX.Direct3D;
using Microsoft.DirectX;

namespace RollinCoaster
{
    public class Movement
    {
        /// <summary>
        /// Used only to size water and lava lift; the ball's own weight comes from rollinProp.grav
        /// times mass.
        /// </summary>
        public static Vector3 worldGravity = new Vector3(0, -55, 0);

        /// <summary>
        /// World-space state of the ball; speedLastTime and lastPosition hold the values from
        /// before the latest MoveRollingBall step.
        /// </summary>
        public Vector3 acceleration, speed, position, speed_ship, 
            speedLastTime, lastPosition, heading, angularVel, angularAcc, rollingVelocity, rollingVelocityAlongSurface;
        public float relativeForwardThrust;
        public Vector3 relativeRotationalThrust;
        /// <summary>
        /// Force and torque terms recomputed by MoveRollingBall and kept as fields, so the last
        /// step's breakdown can be read afterwards.
        /// </summary>
        public Vector3 Fdrag_ship, Fthrust_ship, Fdrag_world, Fthrust_world, fricDir, Ftot, 
                       radius, Ttot, gravAlong, gravPerp, Ffric, 
                       waterLift, waterDrag, lavaLift, lavaDrag;
        /// <summary>
        /// Fraction of the ball's diameter below the water level or the lava surface, from 0 to 1.
        /// </summary>
        public float waterSubFraction, lavaSubFraction;
        /// <summary>
        /// Accumulated visual orientation of the ball, multiplied by a small axis rotation every
        /// step.
        /// </summary>
        public Matrix rotationMatrix;

        /// <summary>
        /// Friction limit from the last surface step: blended friction coefficient times the normal
        /// part of gravity.
        /// </summary>
        public float FfricMax;
        public bool noSlip;

        /// <summary>
        /// Spark amounts from the last step, one for surface friction and bounces and one for
        /// railing contact.
        /// </summary>
        public float numSparks, numRailingSparks;

        /// <summary>
        /// Collision state for one ball, with each is-flag paired with a was-flag from the previous
        /// frame so that first contact can be detected.
        /// </summary>
        public class Contact
        {
            public Vector3 lastPosition, radius, lastRadius;
            public Plane plane;
            public Plane planeCoaster;
            public bool isOnSurface = false;
            public bool isOnCoaster = false;
            public bool wasOnSurface = false;
            public bool wasOnCoaster = false;
            public bool isOnSide;
            public bool isOnUpside;
            public bool isOnDownSide;
            public bool wasOnSide;
            public bool wasOnUpside;
            public bool wasOnDownSide;

            public bool isOnSurface2 = false;
            public bool wasOnSurface2 = false;
            public Plane plane2;
            public Vector3 contactPoint;
            public Vector3 impactPointBall;
            public float impactStrengthBall;
            public bool isOnContactPoint = false;
            public bool wasOnContactPoint = false;

            public Plane planeGround;
            public bool isOnGround = false;
            public bool wasOnGround = false;
            public float distToGround;
            public float sGroundBounce;
            public bool isSGroundBounce = false;
            public bool isSGroundRubbing = false;

            public Vector3 planeNormal;
            public Vector3 planeNormalCoaster;
            public Vector3 planeNormal2;
            public Vector3 pointNormal;
            public Vector3 planeNormalGround;

            public bool isFFBounce = false;
            public bool isFFBounceHard = false;
            public bool isSBounce = false;
            public float sBounce = 0;
            public bool isSRailingBounce = false;
            public float sRailingBounce = 0;
            public bool isSRubbing = false;
            public float sRubbing = 0;
            public bool isFFRubbing = false;

            public bool isImpactOtherBall = false;
            /// <summary>
            /// -2 means no other ball was hit; every UpdateContact resets it to this value.
            /// </summary>
            public int impactOtherBallNum = -2;
            public bool wasImpactOtherBall = false;

            /// <summary>
            /// Shifts each current flag into its was-flag and stores the new query results. All
            /// three planes are normalized first, so their normals are unit length and plane
            /// distances are true distances. The coaster plane and flags are copied from the
            /// surface ones here, before SwitchToGround can overwrite the surface fields, so the
            /// track state stays available. Returns the same instance.
            /// </summary>
            public Contact UpdateContact(Plane plane, bool isOnSurface, Plane plane2, bool isOnSurface2, Vector3 contactPoint, bool isOnContactPoint, 
                Plane planeGround, bool isOnGround, float distToGround, bool isOnSide, bool isOnUpside, bool isOnDownside, Vector3 radius, Vector3 posObj)
            {
                lastRadius = this.radius;
                this.radius = radius;
                lastPosition = posObj;

                plane.Normalize();
                this.plane = plane;
                
                wasOnSurface = this.isOnSurface;
                this.isOnSurface = isOnSurface;
                planeNormal = CommonTasks.PlaneNormal(plane);

                planeCoaster = plane;
                wasOnCoaster = wasOnSurface;
                isOnCoaster = this.isOnSurface;
                planeNormalCoaster = planeNormal;

                plane2.Normalize();
                this.plane2 = plane2;
                wasOnSurface2 = this.isOnSurface2;
                this.isOnSurface2 = isOnSurface2;
                planeNormal2 = CommonTasks.PlaneNormal(plane2);

                wasOnDownSide = isOnDownSide;
                wasOnSide = this.isOnSide;
                wasOnUpside = this.isOnUpside;
                isOnDownSide = isOnDownside;
                this.isOnSide = isOnSide;
                this.isOnUpside = isOnUpside;

                this.contactPoint = contactPoint;
                wasOnContactPoint = this.isOnContactPoint;
                this.isOnContactPoint = isOnContactPoint;
                // Unit vector from the railing contact point to the ball center; MoveRollingBall
                // pushes the ball out along it.
                pointNormal = posObj - contactPoint;
                pointNormal.Normalize();

                planeGround.Normalize();
                this.planeGround = planeGround;
                wasOnGround = this.isOnGround;
                this.isOnGround = isOnGround;
                planeNormalGround = CommonTasks.PlaneNormal(planeGround);
                this.distToGround = distToGround;

                // Impact flags are cleared on every update, so an impact must be set again after
                // this call to be seen in the current step.
                wasImpactOtherBall = isImpactOtherBall;
                impactOtherBallNum = -2;
                isImpactOtherBall = false;

                return this;
            }

            public Vector3 ProjectOnPlane(Vector3 vec)
            {
                return FMath.ProjectOnPlane(planeNormal, vec);
            }
            public Vector3 ProjectOnPlane2(Vector3 vec)
            {
                return FMath.ProjectOnPlane(planeNormal2, vec);
            }
            public Vector3 ProjectOnGround(Vector3 vec)
            {
                return FMath.ProjectOnPlane(planeNormalGround, vec);
            }
            /// <summary>
            /// True only on the first frame of touching the surface, which is when MoveRollingBall
            /// applies a bounce.
            /// </summary>
            public bool IsBounce()
            {
                return isOnSurface & !wasOnSurface;
            }
            public bool IsBounceGround()
            {
                return isOnGround & !wasOnGround;
            }

            /// <summary>
            /// Makes the ground stand in as the surface for the rest of the step; the coaster
            /// fields still hold the track state.
            /// </summary>
            public void SwitchToGround()
            {
                isOnSurface = isOnGround;
                plane = planeGround;
                wasOnSurface = wasOnGround;
                planeNormal = planeNormalGround;
            }
        }





        public Contact contact;
        public bool isWaterSplash;
        public bool isInWater;

        public bool isSpeedBoosting, isWasSpeedBoosting;
        public bool isSuperBoosting, isSuperBoostChargeUp;
        public bool isSuperSpeeding, isSuperSpeedChargeUp;
        public bool isSuperTracting;
        public bool isSuperSticking;

        public int gear;
        public float totalAngle;

        /// <summary>
        /// Starts at the origin, at rest, with identity rotation and a fresh Contact.
        /// </summary>
        public Movement()
        {
            acceleration = new Vector3();
            speed = new Vector3();
            speed_ship = new Vector3();
            position = new Vector3();
            lastPosition = new Vector3();
            heading = new Vector3();
            angularVel = new Vector3();
            angularAcc = new Vector3();
            rollingVelocityAlongSurface = new Vector3();
            rotationMatrix = Matrix.Identity;
            relativeRotationalThrust = new Vector3();
            Fdrag_ship = new Vector3();
            Fthrust_ship = new Vector3();
            Fdrag_world = new Vector3();
            Fthrust_world = new Vector3();
            fricDir = new Vector3();
            Ftot = new Vector3();
            radius = new Vector3();
            Ttot = new Vector3();
            Ffric = new Vector3();
            contact = new Contact();
        }

        // For convenience
        public float Yaw { get { return heading.Y; } set { heading.Y = value; } }
        /// <summary>
        /// heading stores pitch in X, yaw in Y and roll in Z.
        /// </summary>
        public float Pitch { get { return heading.X; } set { heading.X = value;} }
        public float Roll { get { return heading.Z; } set { heading.Z = value; } }


        /// <summary>
        /// Rotation from heading followed by translation; with DirectX row vectors the left matrix
        /// is applied first.
        /// </summary>
        public Matrix WorldMatrixYawPitchRoll()
        {
            Matrix world = Matrix.RotationYawPitchRoll(Yaw, Pitch, Roll) *
                           Matrix.Translation(position);
            return world;
        }

        /// <summary>
        /// Scale first, then the accumulated rolling rotation, then translation to position.
        /// </summary>
        public Matrix WorldMatrixRollingBall(float scaleFactor)
        {
            Matrix world = Matrix.Scaling(scaleFactor, scaleFactor, scaleFactor) *
                rotationMatrix *
                Matrix.Translation(position);
            return world;
        }

        /// <summary>
        /// graphicsNormalizationFactor is not read here; the world box is built from the
        /// object-space box, heading and position.
        /// </summary>
        public void UpdateAABB(float graphicsNormalizationFactor, AxisAlignedBoundingBox AABB , AxisAlignedBoundingBox AABBobjectSpace)
        {
            AABB.TransformBox(AABBobjectSpace, heading, position);
        }

        /// <summary>
        /// Wraps yaw into [0, 2π) and pitch and roll into [-π, π). Each angle is corrected by at
        /// most one full turn, so a value more than one turn out of range stays out of range.
        /// Example: a yaw of 7.0 becomes about 0.717.
        /// </summary>
        public void CheckHeading()
        {
            if (Yaw >= 2f * FMath.PI) Yaw -= FMath.PI * 2f;
            if (Yaw < 0) Yaw += FMath.PI * 2f;

            if (Pitch >= FMath.PI) Pitch -= FMath.PI * 2f;
            if (Pitch < -FMath.PI) Pitch += FMath.PI * 2f;

            if (Roll >= FMath.PI) Roll -= FMath.PI * 2f;
            if (Roll < -FMath.PI) Roll += FMath.PI * 2f;
        }

        /// <summary>
        /// Returns true when the player's ball counts as lost. This happens at once when heat is
        /// above 0.999, and heat is then reset to 0. Otherwise it happens once the counter's
        /// countdown is below 0 while losing is active. This method starts and cancels the
        /// countdown but only reads its value; it never reports a loss during a zoom-out event.
        /// </summary>
        public bool IsBallLost(Coaster.CoasterRideData ride, RollinProp rollinProp, GroundMap groundMap, Counter counter)
        {
            if (counter.isZoomOutEvent) return false;


            if (rollinProp.heatValue > .999f)
            {
                rollinProp.heatValue = 0f;
                return true;
            }

            // Start count down
            if (counter.isStartCountdown | counter.isStartInfo)
            {
                counter.isLosingBall = false;
                counter.losingCountdown = 5f;
            }

            // Rolling the wrong way on the coaster gets a longer 10 second grace than leaving the
            // track.
            if (ride.isOnCoaster && ride.isWrongDirection && !counter.isLosingBall)
            {
                counter.isLosingBall = true;
                counter.losingCountdown = 10.0f;
            }

            // Off the coaster or on the ground
            if (contact.isOnGround || !ride.isOnCoaster)
            {
                // When losing has already started, a longer running timer is capped just under 5.
                // Falling off while going the wrong way therefore shortens a 10 second grace to 5.
                if (!counter.isLosingBall)
                {
                    counter.isLosingBall = true;
                    counter.losingCountdown = 5f;
                }
                else if (counter.losingCountdown > 5f) counter.losingCountdown = 4.999f;
            }

            // Are on a coaster again
            if (contact.isOnCoaster && !ride.isWrongDirection)
            {
                // Cancels losing but leaves the timer value as it is; the timer is set fresh
                // whenever losing starts again.
                counter.isLosingBall = false;
            }

            // Count down
            if (counter.losingCountdown < 0 && counter.isLosingBall)
            {
                counter.isLosingBall = false;
                return true;
            }
            else return false;
        }


        /// <summary>
        /// Same loss rules for another ball, but the state lives in rollinProp. On every call that
        /// does not report a loss, this method subtracts counter.dt from the countdown itself.
        /// There is no wrong-direction case, no ground case and no zoom-out check.
        /// </summary>
        public bool IsOtherBallLost(Coaster.CoasterRideData ride, RollinProp rollinProp, Counter counter)
        {
            if (rollinProp.heatValue > .999f)
            {
                rollinProp.heatValue = 0f;
                return true;
            }

            // Start count down
            if (counter.isStartCountdown | counter.isStartInfo)
            {
                rollinProp.isLosingBall = false;
                rollinProp.losingCountdown = 5f;
            }

            // Off the coaster
            if (!ride.isOnCoaster)
            {
                if (!rollinProp.isLosingBall)
                {
                    rollinProp.isLosingBall = true;
                    rollinProp.losingCountdown = 5f;
                }
            }

            // Are on a coaster again
            if (contact.isOnCoaster)
            {
                rollinProp.isLosingBall = false;
            }

            // Count down
            if (rollinProp.losingCountdown < 0 && rollinProp.isLosingBall)
            {
                rollinProp.isLosingBall = false;
                return true;
            }
            else
            {
                rollinProp.losingCountdown -= counter.dt;
                return false;
            }
        }

        /// <summary>
        /// Advances the ball by one step. Friction coefficients and submersion terms are computed
        /// from the state at the start of the step. Forces and torque then come from one of four
        /// cases, the rotation matrix advances, and speed is integrated. Railing and bounce rules
        /// then edit speed directly, and position finally moves with the corrected speed.
        /// </summary>
        public void MoveRollingBall(Coaster.CoasterRideData ride, RollinProp rollinProp, float dt, Vector3 controllerRotation, bool breakIt, Counter counter)
        {
            // Steps of about zero or longer than one second are skipped, leaving all state
            // unchanged.
            if (dt < 1E-13f) return;
            if (dt > 1f) return;

            // breakIt runs this step with a fifth of dt, which slows all motion for the frame.
            if (breakIt)
            {
                dt /= 5f;
            }

            // Previous state is saved before anything changes, so other code can compare frames.
            lastPosition = position;
            speedLastTime = speed;

            numSparks = 0;

            // Combine with surface
            float metalFricCoef = rollinProp.overalFricCoef * (rollinProp.metalFricCoef + rollinProp.fricCoefAdded * 0.7f);
            float snowFricCoef = rollinProp.overalFricCoef * (rollinProp.snowFricCoef + rollinProp.fricCoefAdded * 0.7f);

            // Super traction adds a flat 2 to both coefficients before they are blended.
            if (isSuperTracting)
            {
                metalFricCoef += 2f;
                snowFricCoef += 2f;
            }


            // mixing blends metal friction (0) toward snow friction (1); e.g. mixing 0.25, metal 1
            // and snow 3 give 0.75 + 0.75 = 1.5. The next line multiplies by speed /
            // frictionIncreaseWithSpeedDivider clamped into [1, 1.6]; e.g. speed 30 with divider
            // 20 gives a factor of 1.5.
            float overalFricCoef = (1f - ride.mixing) * metalFricCoef + ride.mixing * snowFricCoef;

            // Trampling effect
            overalFricCoef *= Math.Min(1.6f, Math.Max(1f, speed.Length() / rollinProp.frictionIncreaseWithSpeedDivider));

            // Translate
            Vector3 gravity = rollinProp.mass * rollinProp.grav;

            // get plane normal
            if (contact.distToGround < ride.distToCoaster & contact.isOnGround)
            {
                // When the ground is touched and is closer than the coaster, the ground's plane
                // and flags replace the surface ones for this step, so friction and bounce act
                // against the ground.
                contact.SwitchToGround();
            }

            contact.ProjectOnPlane(speed).Normalize();

            // Water drag and lift

            // Lift
            waterLift.X = 0f;
            waterLift.Z = 0f;

            // The submerged fraction rises linearly from 0, when the ball's bottom reaches the
            // water level, to 1, when its top is below it. For example, radius 1, water height 0
            // and y 0.5 give 0.5 / 2 = 0.25. Lift is that fraction times half of |worldGravity.Y|,
            // so it is at most 27.5.
            waterSubFraction = 0;
            if (position.Y < GameSetup.waterHeight - rollinProp.radius)
            {
                waterSubFraction = 1f;
            }
            else if (position.Y < GameSetup.waterHeight + rollinProp.radius)
            {
                waterSubFraction = (GameSetup.waterHeight - (position.Y - rollinProp.radius)) / (rollinProp.radius * 2f);
            }
            else
            {
                waterSubFraction = 0f;
            }

            // ball gets emersed by half if inside water fluid 
            waterLift.Y = waterSubFraction * (.5f * Math.Abs(worldGravity.Y));

            // Quadratic drag against the velocity, with magnitude 0.002 × fraction × speed².
            if (waterSubFraction > 0f)
            {
                waterDrag = -.002f * waterSubFraction * speed.Length() * speed;
            }
            else
            {
                waterDrag.X = 0f;
                waterDrag.Y = 0f;
                waterDrag.Z = 0f;
            }

            //-------------------
            // Lava effects
            //-------------------

            if (ride.distToLava < -rollinProp.radius)
            {
                lavaSubFraction = 1f;
            }
            else if (ride.distToLava < rollinProp.radius)
            {
                // distToLava runs from +radius (just touching) to −radius (fully under); e.g.
                // radius 1 and distToLava 0 give 0.5.
                lavaSubFraction = -(ride.distToLava - rollinProp.radius) / (2f * rollinProp.radius);
            }
            else
            {
                lavaSubFraction = 0f;
            }

            // Below 1% submersion lava has no effect. The 0.1 power makes drag and lift almost
            // full strength as soon as the ball dips in: 0.5^0.1 is about 0.93. Lava lift grows
            // with the radius squared, unlike water lift.
            if (lavaSubFraction > .01f)
            {
                lavaDrag = -.32f * FMath.Pow(lavaSubFraction, .1f) * speed.Length() * speed;
                lavaLift.X = 0f;
                lavaLift.Z = 0f;
                lavaLift.Y = FMath.Pow(lavaSubFraction, .1f) * (2f * FMath.Sq(rollinProp.radius) * Math.Abs(worldGravity.Y));
            }
            else
            {
                lavaDrag.X = 0f;
                lavaDrag.Y = 0f;
                lavaDrag.Z = 0f;
                lavaLift.X = 0f;
                lavaLift.Y = 0f;
                lavaLift.Z = 0f;
            }


            // Frictional forces caused by moving over a surface

            if (counter.isStartCountdown | counter.isStartInfo)
            {
                // prevent movement at begin
                Ffric.X = 0;
                Ffric.Y = 0;
                Ffric.Z = 0;
                Ftot = Ffric;

                Ttot.X = 0;
                Ttot.Y = 0;
                Ttot.Z = 0;
                angularAcc = Ttot;

                // The player can spin the ball before the start. No force acts, but any speed
                // already present still moves the position at the end of the step.
                angularVel = angularVel + controllerRotation * dt * rollinProp.controllerAcc;

                numSparks = 0f;
                // Clearing wasOnSurface makes IsBounce below true if the ball touches a surface in
                // this step.
                contact.wasOnSurface = false;

            }
            else if (rollinProp.isStopAllMovement)
            {
                Ffric.X = 0;
                Ffric.Y = 0;
                Ffric.Z = 0;
                Ftot = Ffric;

                Ttot.X = 0;
                Ttot.Y = 0;
                Ttot.Z = 0;
                angularAcc = Ttot;

                angularVel = angularVel + controllerRotation * dt * rollinProp.controllerAcc;

                // prevent movement
                Ftot = new Vector3();
                // Stop-all also zeroes speed, so the ball holds its position while it can still be
                // spun.
                speed = new Vector3();

                numSparks = 0f;
                contact.wasOnSurface = false;

            }
            else if (contact.isOnSurface)
            {
                // Angular velocity is orthogonal, can't overcome friction
                if (!GameSetup.isUseRealisticPhysics)
                {
                    // In arcade mode, spin about the surface normal is reduced by at most 40π × dt
                    // per step, so spinning in place like a top dies out. For example, dt 0.01
                    // removes up to about 1.26 rad/s.
                    float a = Vector3.Dot(angularVel, contact.planeNormal);
                    float maxAngularchange = 40f * FMath.PI * dt;
                    maxAngularchange = Math.Min(maxAngularchange, Math.Abs(a));
                    maxAngularchange = Math.Sign(a) * maxAngularchange;
                    angularVel = angularVel - maxAngularchange * contact.planeNormal;
                }

                // Rolling resistance takes softening × dt × |v|² × 0.02 off the speed along its
                // own direction. A component is set to zero instead of reversing when the cut is
                // larger than that component. softening blends stickyCoeffRough and
                // stickyCoeffFlat by mixing.
                if (speed.Length() > 0)
                {
                    // Make speed of ball a bit slower depending on roughness 
                    Vector3 speedDir = speed;
                    speedDir.Normalize();
                    float softeningCoeff = rollinProp.stickyCoeffRough * ride.mixing + rollinProp.stickyCoeffFlat * (1f - ride.mixing);
                    speedDir = speedDir * softeningCoeff * dt * FMath.Sq(speed.Length()) * .02f;
                    if (Math.Abs(speedDir.X) > Math.Abs(speed.X)) speed.X = 0; else speed.X = speed.X - speedDir.X;
                    if (Math.Abs(speedDir.Y) > Math.Abs(speed.Y)) speed.Y = 0; else speed.Y = speed.Y - speedDir.Y;
                    if (Math.Abs(speedDir.Z) > Math.Abs(speed.Z)) speed.Z = 0; else speed.Z = speed.Z - speedDir.Z;
                }

                // Gravity is split into the part pressing into the surface, which sets the
                // friction limit, and the part along it, which drives rolling.
                gravPerp = Vector3.Dot(contact.planeNormal, gravity) * contact.planeNormal;
                gravAlong = gravity - gravPerp;

                // Vector from the ball center to the contact point.
                radius = -contact.planeNormal * rollinProp.radius;

                // k·m·r²; the default k of 0.4 is the value for a solid sphere.
                float a_momentOfInertia = rollinProp.momentOfInertiaFactor * rollinProp.mass * rollinProp.radius * rollinProp.radius;
                Vector3 a_angularVelInPlane = contact.ProjectOnPlane(angularVel);

                // Velocity of the contact point caused by spin (ω × r). The ball rolls without
                // slipping when the speed along the surface plus this velocity is zero.
                rollingVelocity = Vector3.Cross(angularVel, radius);
                rollingVelocityAlongSurface = contact.ProjectOnPlane(rollingVelocity);

                // Check if I'm slipping
                // a.surface v = v + omega x r fr => check if v + omega x r is zero after applying fr
                // if it's zero I'm NOT slipping
                
                Vector3 a_speedAlongSurface = contact.ProjectOnPlane(speed);

                // We calculate an "equilbrium direction" in which
                // our frictional force is going to be applied
                fricDir = -1f * (a_speedAlongSurface + rollingVelocityAlongSurface);
                fricDir = contact.ProjectOnPlane(fricDir);
                fricDir.Normalize();



                // calculate friction normal and max magnitude
                FfricMax = overalFricCoef * gravPerp.Length();

                // // Towards equilibrium velocity like Newtons method
                float Mass = rollinProp.mass;
                float R2 = FMath.Sq(rollinProp.radius);
                Vector3 angVelAlongSurface = a_angularVelInPlane;
                Vector3 speedAlongSurface = a_speedAlongSurface;
                Vector3 F = new Vector3();

                // A single implicit step toward rolling without slipping. Fxnm is the target spin,
                // −(r × v')/R², minus the current in-plane spin, where v' already includes this
                // step's gravity along the surface. K is how strongly friction over dt changes
                // that error through the linear and angular response. Dividing by K gives the
                // friction that would remove the error in one step.
                float K = dt * (1f / a_momentOfInertia + 1f / (R2 * Mass));
                Vector3 Fxnm = -(1f / R2 * Vector3.Cross(radius, speedAlongSurface + dt / Mass * gravAlong) + angVelAlongSurface + F * dt);

                Vector3 Fxn = 1f / K * Fxnm;
                float FxnMax = Fxn.Length() / rollinProp.radius;
                fricDir = Vector3.Cross(Fxn, radius);
                fricDir.Normalize();
                // The direction is Fxn × r. The magnitude is the smaller of the no-slip need and
                // FfricMax, and this cap is what lets the ball slide.
                Ffric = Math.Min((float)FxnMax, FfricMax) * fricDir;

                // if speed is high we have more sparks
                numSparks = (Ffric.Length() / FfricMax);
                numSparks = numSparks + (numSparks * speedAlongSurface.Length()) / 200;

                // total force and torque
                Ftot = Ffric + gravAlong + waterLift + waterDrag + lavaDrag + lavaLift;

                // Only friction produces torque about the center; angular velocity also receives
                // the player's controller input.
                Ttot = Vector3.Cross(radius, Ffric);
                angularAcc = 1f / a_momentOfInertia * Ttot;
                angularVel = angularVel + angularAcc * dt + controllerRotation * dt * rollinProp.controllerAcc;
            }
            else
            {
                Ffric.X = 0;
                Ffric.Y = 0;
                Ffric.Z = 0;
                Ftot = Ffric + gravity + waterLift + waterDrag + lavaLift + lavaDrag;

                Ttot.X = 0;
                Ttot.Y = 0;
                Ttot.Z = 0;
                angularAcc = Ttot;
                angularVel = angularVel + controllerRotation * dt * rollinProp.controllerAcc;

                numSparks = 0f;
                contact.wasOnSurface = false;

                // Super stick pulls the airborne ball with a fixed force of 200 toward the coaster
                // surface, or straight down when it is off the coaster.
                if (isSuperSticking)
                {
                    if (ride.isOnCoaster)
                    {
                        Vector3 stickToCoasterForce = -contact.planeNormal * 200f;
                        Ftot += stickToCoasterForce;
                    }
                    else
                    {
                        Vector3 stickToCoasterForce = -FMath.Up() * 200f;
                        Ftot += stickToCoasterForce;
                    }
                }
            }


            // The visual rotation angle is damped: |ω|^0.5 × dt, or |ω|^0.75 × dt during zoom-out.
            // For example, |ω| of 16 rad/s turns the matrix by 4 × dt, not 16 × dt.
            Vector3 b_rotAxis = angularVel;
            b_rotAxis.Normalize();

            // is auto rotation during zoomout
            if (counter.isZoomOutEvent)
            {
                rotationMatrix = rotationMatrix * Matrix.RotationAxis(b_rotAxis,
                    FMath.Pow(angularVel.Length(), .75f) * dt);
            }
            else
            {
                rotationMatrix = rotationMatrix * Matrix.RotationAxis(b_rotAxis,
                    FMath.Pow(angularVel.Length(), .5f) * dt);
            }

            //--------------------------------
            // Accelerate ball
            //--------------------------------
            acceleration = Ftot * (1f / rollinProp.mass);
            // Speed is integrated before the railing and bounce rules, which then change it
            // directly like impulses.
            speed = speed + acceleration * dt;

            numRailingSparks = 0;

            // Speed is split into a part along the railing, a part along the railing's sideways
            // direction, and the rest. On first touch, the along part keeps breakCoeff of itself
            // and the sideways part is reflected with railingCOR. While contact lasts, the along
            // part decays and the ball only rubs.
            if (contact.isOnContactPoint)
            {
                // Calculate parallel and perpendicular components of the velocity vector
                Vector3 speedAlongRailingTangent = Vector3.Dot(speed, ride.railingAlongDir) * ride.railingAlongDir;
                Vector3 speedPlaneToRailingAlongTangent = speed - speedAlongRailingTangent;
                Vector3 speedAlongPointNormal = Vector3.Dot(speedPlaneToRailingAlongTangent, ride.railingRightDir) * ride.railingRightDir;
                Vector3 speedInPlanePointNormal = speedPlaneToRailingAlongTangent - speedAlongPointNormal;

                numRailingSparks = speedAlongRailingTangent.Length() / 40f;

                if (!contact.wasOnContactPoint)
                {
                    numRailingSparks *= 10f;

                    // Break the component that's parallel to the railing
                    float breakCoeff = rollinProp.railingBreak;
                    // Slow hits keep more of their along speed: slowness is 1 at rest and 0 at
                    // speed 50 or more. For example, railingBreak 0.5 at speed 25 gives 0.5 + 0.5
                    // × 0.5 = 0.75 kept.
                    float slowness = 1f - FMath.Saturate(speedAlongRailingTangent.Length() * 0.02f);
                    breakCoeff += (1f - breakCoeff) * slowness;
                    // Super traction keeps all of the along-railing speed and halves the rebound.
                    if (isSuperTracting) breakCoeff = 1f;
                    speedAlongRailingTangent = breakCoeff * speedAlongRailingTangent;

                    // Bounce off the component that's orthogonal to the railing (still in the plane)
                    float cor = rollinProp.railingCOR;
                    if (isSuperTracting) cor *= 0.5f;
                    speedAlongPointNormal = -cor * speedAlongPointNormal;

                    // Do FF bounce, yeah
                    contact.isFFBounce = true;
                    contact.isSRailingBounce = true;
                    // Feedback strength scaled so that a rebound of one thirtieth of maxSpeed
                    // already reaches the cap of 1.
                    contact.sRailingBounce = speedAlongPointNormal.Length() / rollinProp.maxSpeed * 30f;
                    if (contact.sRailingBounce > 1f) contact.sRailingBounce = 1f;
                }
                else
                {
                    // Slight breaking
                    contact.isSRubbing = true;
                    contact.sRubbing = speedAlongRailingTangent.Length() / rollinProp.maxSpeed;
                    float breakFac = rollinProp.railingBreakRubbing;
                    if (isSuperTracting) breakFac = .1f * breakFac;
                    // Linear decay per step; e.g. railingBreakRubbing 2 and dt 0.01 keep 98% of
                    // the along speed.
                    speedAlongRailingTangent *= 1f - breakFac * dt;
                    if (Vector3.Dot(speedAlongPointNormal, contact.planeNormal2) > 0)
                    {
                        speedAlongPointNormal -= Vector3.Dot(speedAlongPointNormal, contact.pointNormal) * contact.pointNormal;
                    }

                    // Do FF rubbing
                    contact.isFFRubbing = true;
                }

                speed = speedAlongRailingTangent + speedAlongPointNormal + speedInPlanePointNormal;
                // Pushes the ball out along pointNormal by the overlap, radius − distToRailing, so
                // it ends the step just touching.
                position = position + contact.pointNormal * (rollinProp.radius - ride.distToRailing) * 1f;
            }


            // Same railing response for the second plane, using its normal as the sideways
            // direction. While rubbing, any sideways speed with a positive component along
            // planeNormal2 is dropped entirely.
            if (contact.isOnSurface2)
            {
                // Calculate parallel and perpendicular components of the velocity vector
                Vector3 a_speedAlongRailingTangent = Vector3.Dot(speed, ride.railingAlongDir) * ride.railingAlongDir;
                Vector3 a_speedPlaneToRailingAlongTangent = speed - a_speedAlongRailingTangent;
                Vector3 a_speedAlongPointNormal = Vector3.Dot(a_speedPlaneToRailingAlongTangent, contact.planeNormal2) * contact.planeNormal2;
                Vector3 a_speedInPlanePointNormal = a_speedPlaneToRailingAlongTangent - a_speedAlongPointNormal;

                numRailingSparks = a_speedAlongRailingTangent.Length() / 40f;

                if (!contact.wasOnSurface2)
                {
                    numRailingSparks *= 10f;

                    // Break the component that's parallel to the railing
                    float breakCoeff = rollinProp.railingBreak;
                    float slowness = 1f - FMath.Saturate(a_speedAlongRailingTangent.Length() * 0.02f);
                    breakCoeff += (1f - breakCoeff) * slowness;
                    if (isSuperTracting) breakCoeff = 1f;
                    a_speedAlongRailingTangent = breakCoeff * a_speedAlongRailingTangent;

                    // Bounce off the component that's orthogonal to the railing (still in the plane)
                    float cor = rollinProp.railingCOR;
                    if (isSuperTracting) cor *= 0.5f;
                    a_speedAlongPointNormal = -cor * a_speedAlongPointNormal;

                    // Do FF bounce, yeah
                    contact.isFFBounce = true;
                    contact.isSRailingBounce = true;
                    contact.sRailingBounce = a_speedAlongPointNormal.Length() / rollinProp.maxSpeed * 30f;
                    if (contact.sRailingBounce > 1f) contact.sRailingBounce = 1f;
                }
                else
                {
                    // Slight breaking
                    contact.isSRubbing = true;
                    contact.sRubbing = a_speedAlongRailingTangent.Length() / rollinProp.maxSpeed;
                    float breakFac = rollinProp.railingBreakRubbing;
                    if (isSuperTracting) breakFac = .5f * breakFac;
                    a_speedAlongRailingTangent *= 1f - breakFac * dt;
                    if (Vector3.Dot(a_speedAlongPointNormal, contact.planeNormal2) > 0)
                    {
                        a_speedAlongPointNormal = new Vector3();
                    }

                    // Do FF rubbing
                    contact.isFFRubbing = true;
                }

                speed = a_speedAlongRailingTangent + a_speedAlongPointNormal + a_speedInPlanePointNormal;
                // The push-out here goes against planeNormal2, by the same overlap.
                position = position - contact.planeNormal2 * (rollinProp.radius - ride.distToRailing) * 1f;
            }

            // On the first frame on the surface, the normal speed is scaled by the coefficient of
            // restitution and set pointing along the plane normal. The ground uses groundCOR
            // instead. Super traction halves the coefficient and super stick multiplies it by 0.2.
            if (contact.IsBounce())
            {
                float cor = rollinProp.cor;
                if (isSuperTracting)
                {
                    cor = 0.5f * cor;
                }
                if (isSuperSticking)
                {
                    cor = 0.2f * cor;
                }

                float bounceSpeed = Math.Abs(cor * Vector3.Dot(speed, contact.planeNormal));
                if (contact.isOnGround)
                    bounceSpeed = Math.Abs(rollinProp.groundCOR * Vector3.Dot(speed, contact.planeNormal));

                // It can happens that we move only a little bit and therefore a bounce with this amount of force
                // isn't possible (because the coaster would lift up).
                if (Math.Abs(bounceSpeed * rollinProp.grav.Y * 0.2f) > rollinProp.radius)
                {
                    // A bounce happens only when |bounceSpeed × grav.Y × 0.2| is larger than the
                    // radius; e.g. with grav.Y −55 and radius 2, bounceSpeed must be above about
                    // 0.18. Otherwise wasOnSurface is set, so the ball is treated as resting and
                    // the projection below removes its normal speed.
                    speed = contact.ProjectOnPlane(speed) + (bounceSpeed) * contact.planeNormal;
                    numSparks += bounceSpeed / 125f;

                    // Feed-Forward bounce
                    contact.isFFBounce = true;
                    contact.isSBounce = true;
                    contact.sBounce = Vector3.Dot(speed, contact.planeNormal) / rollinProp.maxSpeed * 30f;
                    if (contact.sBounce > 1f) contact.sBounce = 1f;
                    // Marked as a hard bounce above 40% of maxSpeed.
                    if (bounceSpeed > rollinProp.maxSpeed * .4f) contact.isFFBounceHard = true;
                }
                else
                {
                    contact.wasOnSurface = true;
                }
            }

            // While the ball rests on a surface, speed is kept in the plane so the ball neither
            // sinks into it nor lifts off.
            if (contact.isOnSurface && contact.wasOnSurface)
            {
                speed = contact.ProjectOnPlane(speed);
            }

            // Position moves with the corrected speed, after any railing push-out.
            position += speed * dt;
        }

        /// <summary>
        /// Signed distance a·x + b·y + c·z + d, which is a true distance only for a normalized
        /// plane.
        /// </summary>
        public float DistanceToPlane(Plane plane, Vector3 posObj)
        {
            return plane.Dot(posObj);
        }
    }
}
