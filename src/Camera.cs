/*
 * Drives a Direct3D view camera for a ball-rolling coaster game. It keeps an orthonormal
 * right/up/look basis and a position, turns them into view, projection and combined matrices, and
 * extracts six world-space planes for box culling. Per-frame follow modes steer the basis toward
 * directions taken from a ball's spin, speed and coaster orientation, limit how far it may turn
 * each frame, then place the camera at the offset held in dist and reset the lens. Spring-damper
 * shake and quake state nudge the placement and the projection, and a scripted zoom flies the
 * camera back along the coaster to the start of a level. Several movers only change the basis or
 * position, so BuildView must run after them before the matrices and culling planes match.
 */
#region Using Statements
using System;

using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;
using Microsoft.DirectX.DirectInput;

#endregion
namespace RollinCoaster
{
    /// <summary>
    /// This is a class of a camera
    /// </summary>
    public class Camera
    {
        /// <summary>
        /// Current and previous frame's under-lava state; the follow methods copy the old value
        /// first, so leaving the lava is seen on exactly one frame and the blanking is released
        /// once.
        /// </summary>
        public bool isUnderLava, isWasUnderLava;

        /// <summary>
        /// Vertical spring force from the last UpdateShake(Counter, Camera) call, kept in a field
        /// instead of a local.
        /// </summary>
        public float vertFa;
        /// <summary>
        /// Seconds left before the in-air look-down in FollowBallLookAtPoint may start; every
        /// in-air branch counts it down by dt while it is positive.
        /// </summary>
        public float jumpingTimeDelay = 0.0f; //important for off board feeling

        //stuff for pause mode camera
        public Vector3 cameraPosAtPausStart, lookAtPausStart, rightAtPausStart, upAtPausStart, vPaus, aPaus;
        /// <summary>
        /// While true, FollowPlayerBallPausMode keeps the pose captured on its first call; setting
        /// it false makes the next call capture the current pose and restart pausCounter at zero.
        /// </summary>
        public bool isCameraPauseSet;
        public float pausCounter;
        /// <summary>
        /// Finite-difference velocity of pos per second from UpdateSpeed; speedLastTime holds the
        /// previous value so UpdateShake(Counter, Camera) can form an acceleration.
        /// </summary>
        public Vector3 speed;
        public Vector3 speedLastTime;

        /// <summary>
        /// Offset of the spring-damper shake along the camera's right, up and look axes; the follow
        /// methods scale the dist components by it when placing the camera.
        /// </summary>
        public float shakePosX, shakePosY, shakePosZ;
        public float shakeVelX, shakeVelY, shakeVelZ;
        /// <summary>
        /// Spring stiffness and damping for the shake, set by InitShakeMenu or InitShakeLevel.
        /// </summary>
        public float shakeSpringCoeff, shakeDamperCoeff;
        /// <summary>
        /// Seconds the ball has been in a tube; FollowPlayerBall zeroes it whenever isInTube is
        /// false.
        /// </summary>
        public float inTubeCounter;
        /// <summary>
        /// Seconds in the air; held at -0.2 while on the surface, so the speed-direction blend of
        /// the in-air branch only begins 0.2 s after leaving it.
        /// </summary>
        public float inAirCounter;
        /// <summary>
        /// Largest allowed per-second change of look and up in the on-surface follow logic. A spike
        /// drops it to 1; it grows by 5 per second while steps are capped, up to 10, and returns to
        /// 2.5 when steps are uncapped and no spike is pending.
        /// </summary>
        public float maxChange;
        public bool isChangeSpike;

        /// <summary>
        /// Total duration, remaining time, magnitude and time to the next big kick of the
        /// projection quake; the B fields hold the same for a separate button quake, whose offset
        /// ends up in quakeBX and quakeBY.
        /// </summary>
        public float quakeLength;
        public float quakeBLength;
        public float quakeCounter;
        public float quakeBCounter;
        public float quakeMagnitude;
        public float quakeBMagnitude;
        public float quakeTimeUntil;
        public float quakeBTimeUntil;
        /// <summary>
        /// Clip-space offset of the projection quake and its velocity, integrated as a stiff spring
        /// in UpdateQuake and turned into quakeProj.
        /// </summary>
        public float quakeDisplacementX, quakeDisplacementY;
        public float quakeDispSpdX, quakeDispSpdY;
        public float quakeBX, quakeBY;
        public float quakeBSpdX, quakeBSpdY;

        /// <summary>
        /// isWasStartCountdown latches once the counter's start countdown has been seen during the
        /// zoom; isStartCountdown is set while the zoom is in its last segments.
        /// </summary>
        public bool isWasStartCountdown;
        public bool isStartCountdown;
        /// <summary>
        /// Progress of the level-start zoom: the counter is the number of whole segments passed and
        /// the fraction the position inside the current one, in [0,1].
        /// </summary>
        public int zoomInLvlStartCounter;
        public float zoomInLvlStartFraction;
        /// <summary>
        /// Zoom waypoints: lvlStartPos0 and lvlStartPos1 are consecutive path points,
        /// lvlStartPosRandomAdd a random offset chosen per level start, and lvlStartPosAdd a
        /// horizontal offset toward the track end that is computed once.
        /// </summary>
        public Vector3 lvlStartPos0, lvlStartPos1, lvlStartPosRandomAdd, lvlStartPosAdd;
        /// <summary>
        /// Goes from 0 to 1 in FollowBallLookAtPoint, blending from the ball-following orientation
        /// to looking at the given point; it reaches 1 two seconds after FollowBallLookAtPointInit.
        /// </summary>
        public float eventArg; //to adapt, [0,1]

        /// <summary>
        /// viewProj is always rebuilt as view * proj * quakeProj, so the quake translation is
        /// applied after projection and shifts the whole image.
        /// </summary>
        public Matrix view, proj, viewProj, quakeProj;
        /// <summary>
        /// Camera basis and position in world space. BuildView re-orthonormalises the basis from
        /// look and right, so code that edits these directly must call it before the matrices are
        /// used.
        /// </summary>
        public Vector3 right, up, look, pos; //make this one public to reduce access time
        /// <summary>
        /// Fixed reference basis that YawPitchRollTo rotates to set an absolute orientation.
        /// </summary>
        public Vector3 rightWorld,upWorld,lookWorld;
        public Vector3 lastPos;
        /// <summary>
        /// Wanted look and up from the previous frame, compared with the new ones to detect spikes;
        /// FollowPlayerBall and FollowABallGetVectors share them.
        /// </summary>
        public Vector3 prevUpWanted, prevLookWanted;
        public Vector3 prevUp, prevLook, prevRight;
        public Vector3 lookPlaneNormalWeighted;
        public float yaw, pitch;
        public float fieldOfView, aspect, nearZ, farZ;
        /// <summary>
        /// Six world-space planes taken from viewProj, quake shift included; every BuildView
        /// refreshes them once they are allocated, and isVisible reads them.
        /// </summary>
        Plane[] frustumPlane; //for frustumCulling in world space
        /// <summary>
        /// Follow offset from the followed point: X along right, Y along up and Z along look.
        /// </summary>
        public Vector3 dist; //relative spatial relations to e.g. following ball in simulation mode

        /// <summary>
        /// Starts with an identity basis at the origin. SetLens runs before BuildView because
        /// BuildView multiplies by proj. frustumPlane is still null during that first BuildView, so
        /// its guard skips plane extraction; until the next BuildView, isVisible sees zero planes,
        /// which accept every box.
        /// </summary>
        public Camera()
        {
            view = new Matrix();
            proj = new Matrix();
            viewProj = new Matrix();
            // Identity, so viewProj is unchanged until a quake runs.
            quakeProj = Matrix.Identity;
            right = new Vector3(1.0f, 0.0f, 0.0f);
            up = new Vector3(0.0f, 1.0f, 0.0f);
            look = new Vector3(0.0f, 0.0f, 1.0f);
            rightWorld = FMath.Right();
            upWorld = FMath.Up();
            lookWorld = FMath.Look();
            pos = new Vector3(0.0f, 0.0f, 0.0f);
            lastPos = pos;
            speed = new Vector3();
            speedLastTime = new Vector3();
            SetLens();
            BuildView();

            //inits for frustum culling
            frustumPlane = new Plane[6];
            for (int i = 0; i < 6; i++)
            {
                frustumPlane[i] = new Plane();
            }

            dist = new Vector3(0.0f, 0.0f, 0.0f);

            quakeCounter = 0.0f;
            inAirCounter = 0.0f;

            // Gives the shake its menu spring constants and lines up lastPos and speedLastTime
            // with the start pose.
            InitShakeMenu();
        }
        //compute speed vector of camera
        public void UpdateSpeed(float dt)
        {
            // The previous velocity is kept first so the shake code can difference the two.
            speedLastTime = speed;
            // Moving 2 units in dt 0.02 gives 100 units per second; for dt at or below 0.00001 the
            // velocity is zeroed instead of dividing.
            if (dt > 0.00001f)
                speed = (1.0f / dt) * (pos - lastPos);
            else
                speed = new Vector3();
            // lastPos is updated only after the difference, so a second call in the same frame
            // reports zero speed.
            lastPos = pos;
        }

        //from the book Rendering 3d Game Engine Design 
        public void BuildWorldFrustumPlane()
        {
            // columns of the view projection matrix
            Matrix m = viewProj;
            // Column j of viewProj maps a world point (p,1) to clip coordinate j, so each plane
            // below is a sum or difference of columns, and a point lies inside when all six plane
            // values are non-negative.
            Vector4 m0c = new Vector4(m.M11, m.M21, m.M31, m.M41);
            Vector4 m1c = new Vector4(m.M12, m.M22, m.M32, m.M42);
            Vector4 m2c = new Vector4(m.M13, m.M23, m.M33, m.M43);
            // Plane 0 is clip z >= 0 and plane 1 is z <= w; planes 2 and 3 are x >= -w and x <= w;
            // planes 4 and 5 are y <= w and y >= -w. These are the Direct3D clip bounds, whatever
            // the labels below say.
            Vector4 m3c = new Vector4(m.M14, m.M24, m.M34, m.M44);

            // left
            frustumPlane[0].A = m2c.X;
            frustumPlane[0].B = m2c.Y;
            frustumPlane[0].C = m2c.Z;
            frustumPlane[0].D = m2c.W;

            // right
            frustumPlane[1].A = m3c.X - m2c.X;
            frustumPlane[1].B = m3c.Y - m2c.Y;
            frustumPlane[1].C = m3c.Z - m2c.Z;
            frustumPlane[1].D = m3c.W - m2c.W;

            // top
            frustumPlane[2].A = m3c.X + m0c.X;
            frustumPlane[2].B = m3c.Y + m0c.Y;
            frustumPlane[2].C = m3c.Z + m0c.Z;
            frustumPlane[2].D = m3c.W + m0c.W;

            // bottom
            frustumPlane[3].A = m3c.X - m0c.X;
            frustumPlane[3].B = m3c.Y - m0c.Y;
            frustumPlane[3].C = m3c.Z - m0c.Z;
            frustumPlane[3].D = m3c.W - m0c.W;

            // near
            frustumPlane[4].A = m3c.X - m1c.X;
            frustumPlane[4].B = m3c.Y - m1c.Y;
            frustumPlane[4].C = m3c.Z - m1c.Z;
            frustumPlane[4].D = m3c.W - m1c.W;

            // far
            frustumPlane[5].A = m3c.X + m1c.X;
            frustumPlane[5].B = m3c.Y + m1c.Y;
            frustumPlane[5].C = m3c.Z + m1c.Z;
            frustumPlane[5].D = m3c.W + m1c.W;

            // normalize the six planes
            for (int i = 0; i < 6; i++)
                frustumPlane[i].Normalize();
        }

        //from book Rendering 3d Game Engine Design 
        public bool isVisible(AxisAlignedBoundingBox AABB)
        {
            // Project the positive vertex in the direction of the normal of the
            // plane.  Evaluate the plane equation at this point.  If the
            // point is behind any of the planes, the box is culled.
            Vector3 v1, v2;
            // For each plane, v2 is the box corner furthest along the plane normal, taking max or
            // min per axis by the sign of A, B and C. If even that corner has a negative plane
            // value, the whole box is outside, so one corner per plane is enough. Example: normal
            // (1,-1,0) picks max X and min Y.
            for (int i = 0; i < 6; ++i)
            {
                // pick the relevant points from the AABB to do the dot
                // product test
                if (frustumPlane[i].A >= 0.0f)
                {
                    v1.X = AABB.minPt.X;
                    v2.X = AABB.maxPt.X;
                }
                else
                {
                    v1.X = AABB.maxPt.X;
                    v2.X = AABB.minPt.X;
                }

                if (frustumPlane[i].B >= 0.0f)
                {
                    v1.Y = AABB.minPt.Y;
                    v2.Y = AABB.maxPt.Y;
                }
                else
                {
                    v1.Y = AABB.maxPt.Y;
                    v2.Y = AABB.minPt.Y;
                }

                if (frustumPlane[i].C >= 0.0f)
                {
                    v1.Z = AABB.minPt.Z;
                    v2.Z = AABB.maxPt.Z;
                }
                else
                {
                    v1.Z = AABB.maxPt.Z;
                    v2.Z = AABB.minPt.Z;
                }
                // After normalisation this plane value is the signed distance of the corner.
                float plane2vert = frustumPlane[i].A * v2.X + frustumPlane[i].B * v2.Y +
                                   frustumPlane[i].C * v2.Z + frustumPlane[i].D;

                if (plane2vert < 0.0f)
                {
                    // HALT. Box is outside the point of consideration
                    return false;
                }
            } //i<6
            // A box that no single plane rejects counts as visible.
            return true;
        }

        // Set frustum.
        public void SetLens()
        {
            // Default lens: 0.28π rad, about 50.4 degrees of vertical field of view, near plane 1
            // and far plane at the end of the configured fog, so geometry beyond the fog is
            // clipped.
            SetLens(0.28f * 3.1415926535897932384626433832795f, GameSetup.aspect, 1.0f, GameSetup.fogStart + GameSetup.fogRange);
        }
        public void SetLens(float clippingDistance)
        {
            // Same lens with a far plane chosen by the caller.
            SetLens(0.28f * 3.1415926535897932384626433832795f, GameSetup.aspect, 1.0f, clippingDistance);
        }
        public void SetLens(float fieldOfView, float aspect, float nearZ, float farZ)
        {
            this.fieldOfView = fieldOfView;
            this.aspect = aspect;
            this.nearZ = nearZ;
            this.farZ = farZ;

            // viewProj is rebuilt at once, but the culling planes only follow on the next
            // BuildView.
            proj = Matrix.PerspectiveFovLH(fieldOfView, aspect, nearZ, farZ);
            viewProj = view * proj * quakeProj;
        }

        public void BuildView()
        {
            // Keep camera's axes orthogonal to each other.
            look.Normalize();
            // up = look × right, then right = up × look, makes the three axes orthonormal while
            // keeping look's direction; right only supplies the side, so it must not be parallel
            // to look.
            up = Vector3.Cross(look, right);
            up.Normalize();
            right = Vector3.Cross(up,look);
            right.Normalize();

            // Fill in the view matrix entries.

            float x = -Vector3.Dot(pos, right);
            // The translation row is minus the position projected on each axis, so the camera
            // position maps to the view-space origin.
            float y = -Vector3.Dot(pos, up);
            float z = -Vector3.Dot(pos, look);

            // The axes go into columns, giving the inverse of the camera rotation in Direct3D's
            // row-vector convention.
            view.M11 = right.X; view.M21 = right.Y; view.M31 = right.Z; view.M41 = x;
            view.M12 = up.X; view.M22 = up.Y; view.M32 = up.Z; view.M42 = y;
            view.M13 = look.X; view.M23 = look.Y; view.M33 = look.Z; view.M43 = z;
            view.M14 = 0.0f; view.M24 = 0.0f; view.M34 = 0.0f; view.M44 = 1.0f;
            viewProj = view * proj * quakeProj;

            // new for frustum culling
            if (frustumPlane != null)
                BuildWorldFrustumPlane();
        }

        public void LookAt(Vector3 lookAt)
        {
            // Only look changes; right and up keep their old values until BuildView rebuilds them
            // from look and the old right.
            look = lookAt - pos;
            look.Normalize();
        }
        #region normal
        public void LookAtNormalUp(Vector3 lookAt)
        {
            look = lookAt - pos;
            look.Normalize();
            // With world up, and look recomputed as right × up, look ends up perpendicular to
            // world up, so the camera faces the target's horizontal direction with no pitch.
            up = FMath.Up();
            right = Vector3.Cross(up, look);
            right.Normalize();

            // And compute look.
            look = Vector3.Cross(right, up);
            look.Normalize();
        }

        public void Yaw(float dYaw)
        {
            // Turns about the camera's own up axis, not world up, so after a roll the yaw is
            // tilted too; up stays unchanged and BuildView re-orthonormalises.
            Matrix R = Matrix.RotationAxis(up, dYaw);
            look = Vector3.TransformCoordinate(look, R);
            right = Vector3.TransformCoordinate(right, R);
        }
        public void YawPitchRollTo(float yaw, float pitch, float roll)
        {
            // Absolute orientation: the world reference basis is rotated by the given angles; the
            // yaw and pitch fields are not written.
            Matrix R = Matrix.RotationYawPitchRoll(yaw, pitch, roll);
            look = Vector3.TransformCoordinate(lookWorld, R);
            right = Vector3.TransformCoordinate(rightWorld, R);
            up = Vector3.TransformCoordinate(upWorld, R);
        }
        public void Pitch(float dPitch)
        {
            // Rotates look and up about right, leaving right unchanged.
            Matrix R = Matrix.RotationAxis(right, dPitch);
            look = Vector3.TransformCoordinate(look, R);
            up = Vector3.TransformCoordinate(up, R);
        }

        public void Roll(float dRoll)
        {
            // Rotates right and up about look, leaving look unchanged.
            Matrix R = Matrix.RotationAxis(look, dRoll);
            right = Vector3.TransformCoordinate(right, R);
            up = Vector3.TransformCoordinate(up, R);
        }

        /// <summary>
        /// Moves along the current camera axes; dMove is in world units when the axis has unit
        /// length, as it does after BuildView.
        /// </summary>
        public void MoveLookAxis(float dMove)
        {
            pos += dMove * look;
        }
        public void MoveRightAxis(float dMove)
        {
            pos += dMove * right;
        }
        public void MoveUpAxis(float dMove)
        {
            pos += dMove * up;
        }

        //control of camera
        public void MoveCamera(float dt,KeyboardState state)
        {
            // Each held key adds its own dt-scaled step, so opposite keys cancel and combined keys
            // add up; BuildView only runs when a keyboard state was supplied.
            if (state!=null)
            {
                //listen for camera movement
                if (state[Key.W])
                {
                    MoveLookAxis(dt*GameSetup.speed);
                }

                if (state[Key.S])
                {
                    MoveLookAxis(-1.0f *dt * GameSetup.speed);
                }

                if (state[Key.D])
                {
                    MoveRightAxis(dt* GameSetup.speed);
                }

                if (state[Key.A])
                {
                    MoveRightAxis(-1.0f * dt * GameSetup.speed);
                }

                if (state[Key.R])
                {
                    MoveUpAxis(dt * GameSetup.speed);
                }
                if (state[Key.F])
                {
                    MoveUpAxis(-1.0f * dt * GameSetup.speed);
                }
                if (state[Key.RightArrow])
                {
                    Yaw(dt * GameSetup.turnSpeed);
                }

                if (state[Key.LeftArrow])
                {
                    Yaw(-1.0f * dt * GameSetup.turnSpeed);
                }

                if (state[Key.UpArrow])
                {
                    Pitch(dt*GameSetup.pitchSpeed);
                }

                if (state[Key.DownArrow])
                {
                    Pitch(-1.0f * dt * GameSetup.pitchSpeed);
                }

                if (state[Key.X])
                {
                    Roll(dt * GameSetup.rollSpeed);
                }

                if (state[Key.Z])
                {
                    Roll(-1.0f *dt * GameSetup.rollSpeed);
                }

                BuildView();
            }


        }

        #endregion

        public void MoveTo(Vector3 pos)
        {
            // The parameter shadows the field, hence this.pos.
            this.pos = pos;
            BuildView();
        }

        //special neat camera stuff

        // mode 2.
        public void PlaceAtSegmentStart(Coaster.CoasterSegment segment, Vector3 posObj)
        {
            // camera on surface middle of the segment start
            right = segment.right[segment.nSurf/2, 1];
            // Right and forward come from the middle surface column (nSurf/2, e.g. 2 for nSurf 5)
            // at index 1 along the segment, then are re-orthogonalised the same way as in
            // BuildView.
            right.Normalize();

            look = segment.forward[segment.nSurf / 2, 1];
            look.Normalize();

            up = Vector3.Cross(look, right);
            up.Normalize();
            right = Vector3.Cross(up, look);
            right.Normalize();

            // The dist offset is applied in the new basis around posObj.
            pos = posObj + dist.Z * look + dist.Y * up + dist.X * right;

            BuildView();

            // Clears inAirCounter so in-air blending counts from zero again.
            inAirCounter = 0.0f;
        }

        //mode 3
        public void FollowBallLookAtPointInit()
        {
            eventArg = 0.0f;
        }
        public void FollowBallLookAtPoint(Vector3 lookAtPoint, PlayerBall ball, LavaMap lava, Track level, Counter counter, LightProperties light, bool isEscapeIsland, BlankScreen blanker)
        {
            // All timing here uses counter.dtTrue, while the shake and quake methods use
            // counter.dt.
            float dt = counter.dtTrue;

            // eventArg rises by half of dt per frame, reaches 1 after 2 seconds and then holds.
            eventArg += dt * 0.5f;
            if (eventArg > 1.0f)
                eventArg = 1.0f;

            Vector3 rightOld, upOld, lookOld, posOld;
            rightOld = right;
            upOld = up;
            lookOld = look;
            posOld = pos;

            // Angular speed as a fraction of the ball's maximum; faster spin shortens both delays.
            // Fraction 0 gives a look delay of 1.5 s and an up delay of 0.75 s; fraction 0.5 gives
            // 0.375 and 0.1875, raised to the floors 0.5 and 0.3.
            float timeSlowDownFactorFract = (ball.move.angularVel.Length() / ball.rollinProp.maxAngularSpeed);
            float camLookDelay = 1.5f * (FMath.Sq(timeSlowDownFactorFract - 1.0f));
            camLookDelay = Math.Max(0.5f, camLookDelay);

            float camUpDelay = 0.75f * (FMath.Sq(timeSlowDownFactorFract - 1.0f));
            camUpDelay = Math.Max(0.3f, camUpDelay);

            // In the air both delays are fixed at 1 s.
            if (!ball.ride.isOnSurface)
            {
                camLookDelay = 1.0f;
                camUpDelay = 1.0f;
            }

            //weights of new and old directions
            float lookWeightNew = dt / camLookDelay;
            // New and old weights add up to 1; dt 0.02 with a delay of 0.5 gives 0.04 new and 0.96
            // old.
            float lookWeightOld = (camLookDelay - dt) / camLookDelay;
            float upWeightNew = dt / camUpDelay;
            float upWeightOld = (camUpDelay - dt) / camUpDelay;

            Vector3 newLook, newUp;
            // Direction from the ball, not from the camera, to the point; it becomes the look once
            // eventArg reaches 1.
            Vector3 look2rideBall = lookAtPoint - ball.move.position;
            look2rideBall.Normalize();
            float turnWeight;
            if (ball.ride.isOnSurface)
            {
                //look between spin direction and speed direction of the ball
                Vector3 rotDir = ball.move.angularVel;
                // A heading perpendicular to the coaster up is built from the spin axis through
                // FMath.ProjectOnPlane and a cross product, then blended with the speed direction.
                rotDir.Normalize();
                Vector3 rotPerp = FMath.ProjectOnPlane(ball.ride.coasterOrientationUp, rotDir);
                rotPerp.Normalize();
                newUp = ball.ride.coasterOrientationUp;
                newUp.Normalize();
                Vector3 spinDir = Vector3.Cross(rotPerp, newUp);
                spinDir.Normalize();
                Vector3 speedDir = ball.move.speed;
                speedDir.Normalize();

                // spinWeight = 0.25(1+cos)^2 between spin heading and speed direction. It is 1
                // when they agree (capped to 0.9), 0.25 when perpendicular and 0 when opposite, so
                // the speed direction dominates when the two disagree.
                float spinWeight = 0.25f * FMath.Sq(1.0f + Vector3.Dot(spinDir, speedDir));
                spinWeight = Math.Min(spinWeight, 0.9f);
                newLook = spinWeight * spinDir + (1.0f - spinWeight) * speedDir;
                newLook.Normalize();
                // Scaling the old weights down, but never below 0.2, lets the normalised result
                // move further toward the new direction when spin and speed disagree.
                lookWeightOld *= Math.Max(spinWeight, 0.2f);
                upWeightOld *= Math.Max(spinWeight, 0.2f);

                //slow down big turns
                turnWeight = 0.25f * FMath.Sq(1.0f + Vector3.Dot(newLook, look));
                // The same squared-cosine term for the new look against the current look, squared
                // again: a 90 degree difference gives 0.0625, which is floored to 0.2 when scaling
                // the old weights.
                turnWeight = FMath.Sq(turnWeight);
                lookWeightOld *= Math.Max(turnWeight, 0.2f);
                upWeightOld *= Math.Max(turnWeight, 0.2f);

                look = newLook * lookWeightNew + lookOld * lookWeightOld;
                look.Normalize();
                up = newUp * upWeightNew + upOld * upWeightOld;
                up.Normalize();

                // Blends from the ball-following orientation toward look2rideBall and world up by
                // eventArg; at 1 the camera looks along look2rideBall with an upright up.
                look = look2rideBall * eventArg + look * (1.0f - eventArg);
                look.Normalize();
                up = FMath.Up() * eventArg + up * (1.0f - eventArg);
                up.Normalize();
                // Re-orthonormalise the basis from up and look.
                right = Vector3.Cross(up, look);
                right.Normalize();
                up = Vector3.Cross(look, right);
                up.Normalize();
            }
            else // in air!
            {
                #region orientation controlled by speed args!
                newLook = ball.move.speed;
                newLook.Normalize();

                // The look-down waits until jumpingTimeDelay has run out, no start countdown or
                // start info is shown, and the ball is off the ground; the single & operators
                // evaluate every operand.
                if (jumpingTimeDelay > 0.0f)
                    jumpingTimeDelay -= dt;

                if (jumpingTimeDelay <= 0.0f & !counter.isStartCountdown & !counter.isStartInfo & !ball.move.contact.isOnGround)
                {
                    //look down while jumping
                    newLook.Y = newLook.Y - 0.8f;
                    // Lowering Y by 0.8 on a unit direction tilts it down: horizontal (1,0,0)
                    // becomes (1,-0.8,0), about 39 degrees below the horizon after normalising.
                    newLook.Normalize();
                    turnWeight = 0.25f * FMath.Sq(1.0f + Vector3.Dot(newLook, look));
                    lookWeightOld *= Math.Max(turnWeight, 0.2f);
                }

                // In the air the wanted up is world up.
                newUp = FMath.Up();
                look = newLook * lookWeightNew + lookOld * lookWeightOld;
                look.Normalize();
                up = newUp * upWeightNew + upOld * upWeightOld;
                up.Normalize();

                look = look2rideBall * eventArg + look * (1.0f - eventArg);
                look.Normalize();
                up = FMath.Up() * eventArg + up * (1.0f - eventArg);
                up.Normalize();
                right = Vector3.Cross(up, look);
                right.Normalize();
                right = Vector3.Cross(up, look);
                right.Normalize();
                up = Vector3.Cross(look, right);
                up.Normalize();

                #endregion
            }

            
            //set camera pos
            if (isEscapeIsland)
            {
                // The escape-island placement doubles the look offset and multiplies the up offset
                // by five.
                pos = ball.move.position + dist.Z * 2.0f * look + dist.Y * 5.0f * up + dist.X * right;
            }
            else
            {
                // Otherwise the up offset grows from 1 to 5.5 times dist.Y as eventArg goes from 0
                // to 1. The camera is also pulled back along look by 1/f² - 1 for slow-down factor
                // f: f = 1 gives 0 and f = 0.5 gives 3 units.
                pos = ball.move.position + dist.Z * look + dist.Y * (FMath.Sqrt(eventArg) * 4.5f + 1.0f) * up + dist.X * right
                    - look*((1.0f/FMath.Sq(counter.timeSlowDownFactor))-1.0f);
            }

            // Within 10 units above the lava surface the screen is tinted orange with alpha 1 -
            // height/10, so 4 units above gives 0.6; at or below the surface Saturate holds it at
            // 1. On the first frame out, unblanking starts with the same colour.
            if (GameSetup.isDrawLava & LavaMap.isUseLava)
            {
                float posY = lava.Height(level,pos.X,pos.Z,counter);
                isWasUnderLava = isUnderLava;
                isUnderLava = (pos.Y - posY) < 10.0f;
                if (isUnderLava)
                {
                    float alpha = FMath.Saturate(1.0f-(pos.Y - posY)/10.0f);
                    blanker.PermanentBlank(new ColorValue(1.0f, 0.3f, 0.0f), alpha);
                }
                else if (isWasUnderLava)
                {
                    blanker.StartUnblanking(counter, 1.0f, new ColorValue(1.0f, 0.3f, 0.0f));
                }
            }
            else
            {
                isUnderLava = false;
                isWasUnderLava = false;
            }
            

            // Field of view in units of π: 0.33 - 0.05·v/vmax while eventArg is 0, i.e. 0.33π at
            // rest and 0.28π at full speed. It moves to 0.4π as eventArg reaches 1 and is then
            // scaled by the slow-down factor.
            float fnview = ((-ball.move.speed.Length() / ball.rollinProp.maxSpeed * 0.05f + 0.33f) * (1.0f - eventArg) + 0.4f * eventArg) * FMath.PI * counter.timeSlowDownFactor;
            // The far plane sits at the fog end; under water, the level fog values scaled by
            // LightProperties.fogFactor are used instead.
            float clipDist = light.fogStart + light.fogRange;
            if (light.isUnderWater)
                clipDist = (light.fogRangeLevel + light.fogStartLevel) * LightProperties.fogFactor;
            SetLens(fnview, GameSetup.aspect, 1.0f, clipDist);
            // BuildView runs after SetLens so viewProj and the culling planes use both the new
            // lens and the new basis.
            BuildView();
        }

        #region shake and quake
        public void InitShakeMenu()
        {
            shakePosX = 0.0f;
            shakePosY = 0.0f;
            shakePosZ = 0.0f;
            shakeVelY = 0.0f;
            shakeVelX = 0.0f;
            shakeVelZ = 0.0f;
            // With unit mass, 70 and 9 give about 1.3 Hz and a damping ratio near 0.54.
            shakeSpringCoeff = 70.0f;
            shakeDamperCoeff = 9.0f;
            // Lining up the previous speed and position with the current ones keeps the first
            // acceleration after this call from seeing a jump.
            speedLastTime = speed;
            lastPos = pos;
        }

        public void InitShakeLevel()
        {
            shakePosX = 0.0f;
            shakePosY = 0.0f;
            shakePosZ = 0.0f;
            shakeVelY = 0.0f;
            shakeVelX = 0.0f;
            shakeVelZ = 0.0f;
            // Stiffer, less damped level spring: 120 and 8 give about 1.7 Hz and a damping ratio
            // near 0.37 with unit mass.
            shakeSpringCoeff = 120.0f;
            shakeDamperCoeff = 8.0f;
            speedLastTime = speed;
            lastPos = pos;
        }

        //spring damper shake driven by the acceleration of the ball
        public void UpdateShake(Counter counter, RollinBall ball)
        {
            // The ball's acceleration from its last two speeds over dt, clamped to length 5000 so
            // a single hard impact cannot throw the spring far.
            Vector3 accel = (ball.move.speed - ball.move.speedLastTime) * (1.0f / counter.dt);
            if (accel.Length() > 5000.0f)
            {
                accel.Normalize();
                accel *= 5000.0f;
            }

            // The force opposes the acceleration, projected on the camera axes and scaled by 0.01:
            // 1000 units/s² along look gives forceZ -10, so the camera lags when the ball speeds
            // up.
            float forceX = -Vector3.Dot(accel, right) * 0.01f;
            float forceY = -Vector3.Dot(accel, up) * 0.01f;
            float forceZ = -Vector3.Dot(accel, look) * 0.01f;

            float springX = -shakePosX * shakeSpringCoeff;
            float springY = -shakePosY * shakeSpringCoeff;
            float springZ = -shakePosZ * shakeSpringCoeff;

            float damperX = -shakeVelX * shakeDamperCoeff;
            float damperY = -shakeVelY * shakeDamperCoeff;
            // Damping along look is 1.5 times stronger.
            float damperZ = -shakeVelZ * shakeDamperCoeff * 1.5f;

            float totalX = forceX + springX + damperX;
            float totalY = forceY + springY + damperY;
            float totalZ = forceZ + springZ + damperZ;

            // Semi-implicit Euler: the velocity is updated first and the new velocity moves the
            // position.
            shakeVelX += totalX * counter.dt;
            shakeVelY += totalY * counter.dt;
            shakeVelZ += totalZ * counter.dt;

            shakePosX += shakeVelX * counter.dt;
            shakePosY += shakeVelY * counter.dt;
            shakePosZ += shakeVelZ * counter.dt;
        }

        //spring damper shake driven by the acceleration of a camera
        public void UpdateShake(Counter counter, Camera camera)
        {
            // Uses the other camera's speed history but this camera's axes and shake state.
            Vector3 accel = (camera.speed - camera.speedLastTime) * (1.0f / counter.dt);
            // While the previous speed is practically zero, as right after a start, the
            // acceleration is treated as zero, so starting to move gives no jolt.
            if (camera.speedLastTime.Length() < 0.0001f)
                accel = new Vector3();
            if (accel.Length() > 400.0f)
            {
                accel.Normalize();
                accel = 400.0f * accel;
            }

            // The sideways force is cut to 20 percent and the vertical one to 50 percent; the
            // vertical force is kept in vertFa.
            float forceX = -Vector3.Dot(accel, right) * 0.01f * 0.2f;
            vertFa = -Vector3.Dot(accel, up) * 0.01f * 0.5f;
            float forceZ = -Vector3.Dot(accel, look) * 0.01f;

            float springX = -shakePosX * shakeSpringCoeff;
            float springY = -shakePosY * shakeSpringCoeff;
            float springZ = -shakePosZ * shakeSpringCoeff;

            // Sideways and vertical damping at 35 percent let those axes swing longer than the
            // look axis, which is damped at 150 percent.
            float damperX = -shakeVelX * shakeDamperCoeff * 0.35f;
            float damperY = -shakeVelY * shakeDamperCoeff * 0.35f;
            float damperZ = -shakeVelZ * shakeDamperCoeff * 1.5f;

            float totalX = forceX + springX + damperX;
            float totalY = vertFa + springY + damperY;
            float totalZ = forceZ + springZ + damperZ;

            shakeVelX += totalX * counter.dt;
            shakeVelY += totalY * counter.dt;
            shakeVelZ += totalZ * counter.dt;

            shakePosX += shakeVelX * counter.dt;
            shakePosY += shakeVelY * counter.dt;
            shakePosZ += shakeVelZ * counter.dt;
        }

        public void ZeroQuakeAll()
        {
            // Stops both quakes; quakeProj returns to identity on the next UpdateQuake because
            // quakeCounter is now zero.
            quakeBX = 0.0f;
            quakeBY = 0.0f;
            quakeMagnitude = 0.0f;
            quakeCounter = 0.0f;
            quakeLength = 0.0f;
            quakeBCounter = 0.0f;
            quakeBLength = 0.0f;
            quakeBMagnitude = 0.0f;
            quakeTimeUntil = 0.0f;
            quakeDisplacementX = 0.0f;
            quakeDisplacementY = 0.0f;
            quakeDispSpdX = 0.0f;
            quakeDispSpdY = 0.0f;
        }

        public void UpdateQuake(Random rand, Counter counter)
        {
            //quake of the projection
            if (quakeCounter <= 0.0f)
            {
                quakeProj = Matrix.Identity;
            }
            else
            {
                quakeCounter -= counter.dt;
                // Kick strength fades linearly with the remaining time: magnitude 1, length 0.5
                // and 0.25 s left give 0.004 clip units.
                float strength = 0.008f * quakeMagnitude * quakeCounter / quakeLength;

                // Substeps keep the stiff spring (2000 with damping 50, about 7 Hz and a damping
                // ratio near 0.56) stable. dt 0.016 gives 1 + 10 = 11 steps of about 0.00145 s; at
                // most 100 steps of at most 0.01 s run, so very long frames simulate less time
                // than dt.
                int nSteps = Math.Min(100, Math.Max(1, (int)(counter.dt / 0.01f)) + 10);
                float stepDt = counter.dt / nSteps;
                if (stepDt > 0.01f)
                    stepDt = 0.01f;

                for (int s = 0; s < nSteps; s++)
                {
                    float springCoeff = 2000.0f;
                    float springX = -quakeDisplacementX * springCoeff;
                    float springY = -quakeDisplacementY * springCoeff;
                    float damperCoeff = 50.0f;
                    float damperX = -quakeDispSpdX * damperCoeff;
                    float damperY = -quakeDispSpdY * damperCoeff;
                    quakeDispSpdX += (springX + damperX) * stepDt;
                    quakeDispSpdY += (springY + damperY) * stepDt;
                    quakeDisplacementX += quakeDispSpdX * stepDt;
                    quakeDisplacementY += quakeDispSpdY * stepDt;
                }

                // When the kick timer runs out, a full-strength kick in a random direction is
                // added and the timer is re-armed with a random 0 to 0.05 s; otherwise a jitter of
                // up to 30 percent of the strength is added.
                quakeTimeUntil -= counter.dt;
                if (quakeTimeUntil <= 0.0f)
                {
                    //big kick
                    quakeTimeUntil += (float)rand.NextDouble() * 0.05f;
                    float angle = (float)rand.NextDouble() * 2.0f * FMath.PI;
                    float kick = strength;
                    quakeDisplacementX += kick * FMath.Cos(angle);
                    quakeDisplacementY += kick * FMath.Sin(angle);
                }
                else
                {
                    //small jitter
                    float angle = (float)rand.NextDouble() * 2.0f * FMath.PI;
                    float kick = strength * 0.3f * (float)rand.NextDouble();
                    quakeDisplacementX += kick * FMath.Cos(angle);
                    quakeDisplacementY += kick * FMath.Sin(angle);
                }

                // The offset becomes a translation applied after projection. In clip space it is
                // multiplied by w, so after the divide the image shifts by the displacement in
                // normalised device units.
                quakeProj = Matrix.Translation(quakeDisplacementX, quakeDisplacementY, 0.0f);
            }

            //quake for buttons
            if (quakeBCounter <= 0.0f)
            {
                quakeBX = 0.0f;
                quakeBY = 0.0f;
            }
            else
            {
                quakeBCounter -= counter.dt;
                float strength = 0.008f * quakeBMagnitude * quakeBCounter / quakeBLength;

                int nSteps = Math.Min(100, Math.Max(1, (int)(counter.dt / 0.01f)) + 10);
                float stepDt = counter.dt / nSteps;
                if (stepDt > 0.01f)
                    stepDt = 0.01f;

                for (int s = 0; s < nSteps; s++)
                {
                    float springCoeff = 2000.0f;
                    float springX = -quakeBX * springCoeff;
                    float springY = -quakeBY * springCoeff;
                    float damperCoeff = 50.0f;
                    float damperX = -quakeBSpdX * damperCoeff;
                    float damperY = -quakeBSpdY * damperCoeff;
                    quakeBSpdX += (springX + damperX) * stepDt;
                    quakeBSpdY += (springY + damperY) * stepDt;
                    quakeBX += quakeBSpdX * stepDt;
                    quakeBY += quakeBSpdY * stepDt;
                }

                quakeBTimeUntil -= counter.dt;
                if (quakeBTimeUntil <= 0.0f)
                {
                    //big kick
                    quakeBTimeUntil += (float)rand.NextDouble() * 0.05f;
                    float angle = (float)rand.NextDouble() * 2.0f * FMath.PI;
                    float kick = strength;
                    quakeBX += kick * FMath.Cos(angle);
                    quakeBY += kick * FMath.Sin(angle);
                }
                else
                {
                    //small jitter
                    float angle = (float)rand.NextDouble() * 2.0f * FMath.PI;
                    float kick = strength * 0.3f * (float)rand.NextDouble();
                    quakeBX += kick * FMath.Cos(angle);
                    quakeBY += kick * FMath.Sin(angle);
                }
            }
        }

        //start a quake unless a stronger one is still running
        public void Quake(float length, float magnitude)
        {
            // A new quake replaces the running one only if its magnitude beats the current faded
            // magnitude: magnitude 1 with 0.25 of 0.5 s left counts as 0.5, so 0.4 is ignored and
            // 0.6 restarts. With quakeLength zero the ratio is not a number and the first test
            // fails, so the second test lets the first quake in.
            if (magnitude > quakeMagnitude * quakeCounter / quakeLength || quakeLength <= 0.0f)
            {
                quakeLength = length;
                quakeCounter = length;
                quakeMagnitude = magnitude;
            }
        }
        #endregion

        public void FollowPlayerBall(PlayerBall ball, bool isInTube, LavaMap lava, Track level, float dt, Counter counter, LightProperties light, BlankScreen blanker)
        {
            //this is the camera mode used for following balls forward on coasters
            
            Vector3 rightOld, upOld, lookOld, posOld;
            rightOld = right;
            upOld = up;
            lookOld = look;
            posOld = pos;

            if (isInTube)
            {
                // Counts continuous time in a tube; the on-surface logic uses it to soften the
                // spin following.
                inTubeCounter += counter.dt;
            }
            else
            {
                inTubeCounter = 0.0f;
            }

            if (ball.ride.isOnSurface)
            {
                // -0.2 delays the in-air blend: TA stays 0 until 0.2 s after leaving the surface
                // (counted only after the first contact), then rises to 1 over 2 more seconds.
                inAirCounter = -0.2f;

                Vector3 rotForward = ball.move.angularVel;
                rotForward.Normalize();

                //to compensate movements where ball spins around itself e.g. 360degree loops but ride slowly! remember ride is on both balls about 80% the same -> scale by this factor

                Vector3 perpendCoasterUp = ball.ride.coasterOrientationUp;
                // totalSpinDir is a heading perpendicular to the coaster up, built from the spin
                // axis through FMath.ProjectOnPlane and a cross product.
                Vector3 perpendCoasterUpPerp = FMath.ProjectOnPlane(perpendCoasterUp, rotForward);
                perpendCoasterUpPerp.Normalize();
                perpendCoasterUp.Normalize();

                Vector3 totalSpinDir = Vector3.Cross(perpendCoasterUpPerp, perpendCoasterUp);
                totalSpinDir.Normalize();

                Vector3 upNeutral = FMath.Up();

                Vector3 wantedFwd = ball.ride.coasterMidForward;

                // Signed square root of the cosine between the spin heading and the coaster's mid
                // forward: 0.25 becomes 0.5 and -0.25 becomes -0.5, so spin takes over sooner as
                // the two agree.
                float prodInner = Vector3.Dot(totalSpinDir, wantedFwd);
                if (prodInner >= 0.0f)
                    prodInner = FMath.Sqrt(prodInner);
                else
                    prodInner = -FMath.Sqrt(-prodInner);

                if (isInTube)
                {
                    // In a tube the weight shrinks linearly to 30 percent over the first 0.7 s,
                    // pulling look toward the track forward and up toward world up.
                    prodInner = prodInner * Math.Max(0.3f, 1.0f - inTubeCounter / 1.0f); //inner in tube smoother
                }
                // A positive weight blends the spin heading with forward; a negative one blends
                // with backward, so a ball rolling backwards is watched along its motion. Up mixes
                // coaster up and world up by the same weight, so a ball rolling across the track
                // gets an upright camera.
                if (prodInner > 0.0f)
                {
                    totalSpinDir = totalSpinDir * prodInner + wantedFwd * (1.0f - prodInner);
                    perpendCoasterUp = perpendCoasterUp * prodInner + upNeutral * (1.0f - prodInner);
                }
                else
                {
                    prodInner = -prodInner;
                    totalSpinDir = totalSpinDir * prodInner - wantedFwd * (1.0f - prodInner);
                    perpendCoasterUp = perpendCoasterUp * prodInner + upNeutral * (1.0f - prodInner);
                }
                totalSpinDir.Normalize();
                perpendCoasterUp.Normalize();



                //check differences of vectors between directions/changes made in this frame and the last frame, adapt restrictions for the camara angle changes if necessary 
                float diffAngle = Math.Max((prevLookWanted - totalSpinDir).Length(), (prevUpWanted - perpendCoasterUp).Length());
                // A jump of more than 0.3 in wanted look or up since the last frame, a chord of
                // about 17 degrees, counts as a spike and drops the allowed rate to 1 per second.
                if (diffAngle > 0.3f)
                {
                    isChangeSpike = true;
                    maxChange = 1.0f;
                }
                prevLookWanted = totalSpinDir;
                prevUpWanted = perpendCoasterUp;

                //compute differneces used look and wanted one from this frame
                Vector3 lookVec = totalSpinDir - look; // wanted minus sitll used
                // The chord length between wanted and current vectors serves as the angle; lookVec
                // and upVec become unit step directions.
                float angleLook = lookVec.Length();
                float angleLookWithoutRestrictions = angleLook;
                lookVec.Normalize();
                Vector3 upVec = perpendCoasterUp - up; //same for up vector
                float angleUp = upVec.Length();
                float angleUpWithoutRestrictions = angleUp;
                upVec.Normalize();

                //limit maximum diffs and speed for spin ride movements
                float diffAngleMax = Math.Max(angleUpWithoutRestrictions, angleLookWithoutRestrictions);
                
                float maxChangePerSecond = 2.5f;//kind of restriction not allowing for very fast camera moves because of spins ... (loopings)
                bool isNormal = true;
                // Each step is capped at maxChange·dt, e.g. 2.5 × 0.02 = 0.05 per frame; any
                // capping marks the frame as not normal.
                if (angleLook > maxChange * counter.dt)
                {
                    angleLook = maxChange * counter.dt;
                    isNormal = false;
                }
                if (angleUp > maxChange * counter.dt)
                {
                    angleUp = maxChange * counter.dt;
                    isNormal = false;
                }
                Vector3 look2 = look + angleLook * lookVec;
                Vector3 up2 = up + angleUp * upVec;
                //make sure perpendicualr components are get perpendicualr (in case angles are big)
                look2 = FMath.ProjectOnPlane(ball.ride.coasterOrientationUp, look2);
                // Only the look step goes through FMath.ProjectOnPlane with the coaster up before
                // normalising; the up step is kept as is.
                look2.Normalize();

                #region cam direction change restrictions ON spikes given in vectors
                //restrictions the camera logic has to work at
                if (isNormal) //no restrictions were used ...
                {
                    // Uncapped frames reset the rate to 2.5 unless a spike is pending; capped
                    // frames raise it by 5 per second up to 10. Once it is above 2.5 the spike
                    // flag clears, e.g. 0.3 s after a spike while steps stay capped.
                    if (!isChangeSpike)
                    {
                        //change restrictions to normal condition
                        maxChange = maxChangePerSecond;
                    }
                }
                else
                {
                    //inccrease camera movement flexibility
                    maxChange += 5.0f * counter.dt;
                    if (maxChange > 10.0f)
                        maxChange = 10.0f;
                }
                if (maxChange > maxChangePerSecond)
                    isChangeSpike = false;

                //weights to interupt directon changes to certain degrees for spikes
                float CorotateWeight = 1.0f;
                if (isNormal)
                {
                    // Normal frames blend by the step relative to what the rate allows, divided by
                    // dt: step 0.01, rate 2.5 and dt 0.02 give 0.2; capped frames start from 1.
                    CorotateWeight = Math.Max(angleLookWithoutRestrictions / maxChange, angleUpWithoutRestrictions / maxChange) / counter.dt;
                }

                #endregion
                //faster reaction than weight1 to enforce fit between normal and up,look vectors
                float CorotateWeight2 = Math.Min((diffAngleMax) / maxChangePerSecond * 2.0f, (diffAngleMax) / maxChange * 2.0f);

                // Bounded by sqrt(2·diff/2.5) and then by 0.9: a difference of 0.01 gives about
                // 0.089, so small corrections are applied gently and no frame jumps fully to the
                // target.
                CorotateWeight = Math.Min(CorotateWeight, Math.Max(0.0f,FMath.Sqrt((diffAngleMax) / maxChangePerSecond * 2.0f)));
                
                CorotateWeight = Math.Min(0.9f, CorotateWeight);
                
                //add last up and look ... get close
                look = look2 * CorotateWeight + look * (1.0f - CorotateWeight);
                look.Normalize();
                up = up2 * CorotateWeight + up * (1.0f - CorotateWeight);
                up.Normalize();
                
                //finalise correct/perpendicualr computations (done for precision after each frame)
                right = Vector3.Cross(up, look);
                right.Normalize();
                up = Vector3.Cross(look, right);
                up.Normalize();
            }
            else // in air!
            {
                // inAirCounter only advances once the counter reports the first contact.
                if (counter.isFirstContactDone)
                    inAirCounter += counter.dt;

                Vector3 newLook = ball.move.speed;
                float TA = 0;
                float TB = 0;
                // With almost no speed the direction means nothing, so TA is 0 and look stays.
                // Otherwise TA = clamp(inAirCounter/2) is used as a per-frame blend weight,
                // snapping look to the speed direction once it reaches 1.
                if (newLook.Length() < 0.0001f)
                {
                    TA = 0;
                    TB = 1;
                }
                else
                {
                    TA = Math.Max(0.0f, Math.Min(1.0f, inAirCounter / 2.0f));
                    TB = 1 - TA;
                }
                newLook.Normalize();

                if (jumpingTimeDelay > 0.0f)
                    jumpingTimeDelay -= dt;

                Vector3 newUp = FMath.Up();
                look = newLook * TA + look * TB;
                look.Normalize();

                up = newUp * TA + up * TB;
                up.Normalize();

                right = Vector3.Cross(up, look);
                right.Normalize();
                up = Vector3.Cross(look, right);
                up.Normalize();
            }

            //set camera pos
            float impmodi = FMath.Sqrt(FMath.Sq(GameSetup.windowSizeX/1024.0f) + FMath.Sq(GameSetup.windowSizeY/768.0f));
            // impmodi grows with window size: 1024×768 gives √2 ≈ 1.41. At that size shakePosZ
            // 0.01 shortens the look offset to 0.859 of dist.Z, while positive shake lengthens the
            // up and right offsets. The final term pulls back along look by 1/f² - 1 for slow-down
            // factor f.
            Vector3 camPosNew = ball.move.position + dist.Z * (1.0f - shakePosZ * 10.0f * impmodi) * look + dist.Y * (1.0f + shakePosY * 10.0f * impmodi) * up + dist.X * (1.0f + shakePosX * 10.0f * impmodi) * right
                              - look * ( 1.0f/FMath.Sq(counter.timeSlowDownFactor)-1.0f);
            pos = camPosNew;

            //ensure that camera is over lava, not so smooth
            if (GameSetup.isDrawLava & LavaMap.isUseLava)
            {
                // The lava tint here starts 5 units above the surface, in red, with alpha 1 -
                // height/5; leaving releases the permanent blank through UnPermanent instead of a
                // timed unblank.
                float posY = lava.Height(level, pos.X, pos.Z, counter);
                isWasUnderLava = isUnderLava;
                float fogToStart = 5.0f;
                isUnderLava = (pos.Y - posY) < fogToStart;
                if (isUnderLava)
                {
                    float alpha = FMath.Saturate(1.0f - (pos.Y - posY)/fogToStart);
                    blanker.PermanentBlank(new ColorValue(0.8f, 0.0f, 0.0f), alpha);
                }
                else if (isWasUnderLava)
                {
                    blanker.UnPermanent();
                }
            }
            else
            {
                isUnderLava = false;
                isWasUnderLava = false;
            }

            if (GameSetup.DEBUG)
            {
                // The debug offset is added after the lava test, so it does not affect the tint.
                pos = pos + GameSetup.cameraDebugPos;
            }


            // Fixed 0.28π field of view, narrowed by the slow-down factor, e.g. 0.14π at 0.5.
            float fnview = 0.28f * FMath.PI * counter.timeSlowDownFactor;
            float clipDist = light.fogStart + light.fogRange;
            if (light.isUnderWater)
                clipDist = (light.fogRangeLevel + light.fogStartLevel) * LightProperties.fogFactor;
            SetLens(fnview, GameSetup.aspect, 1.0f, clipDist);

            BuildView();
            // The final basis is stored only after BuildView.
            prevLook = look;
            prevRight = right;
            prevUp = up;
        }

        public void FollowPlayerBallPausMode(Counter counter, PlayerBall ball)
        {
            // The first call captures the pose; later calls animate around it until
            // isCameraPauseSet is cleared.
            if (!isCameraPauseSet)
            {
                cameraPosAtPausStart = pos;
                lookAtPausStart = look;
                rightAtPausStart = right;
                upAtPausStart = up;

                vPaus = right;
                aPaus = look;

                isCameraPauseSet = true;
                
                pausCounter=0.0f;
            }

            pausCounter += counter.dt;

            // Each term is r·(1 - cos(k·t)), since cos(x+π) = -cos x, so it starts at 0 and swings
            // between 0 and 2r: up by up to 2 radii over about 63 s, back along look by up to 6
            // radii over about 126 s, and right by up to 2 radii over about 42 s.
            pos = cameraPosAtPausStart+upAtPausStart*ball.rollinProp.radius*((float)Math.Cos(pausCounter*0.1f+FMath.PI) + 1.0f)
                                      -lookAtPausStart*ball.rollinProp.radius*3.0f*((float)Math.Cos(pausCounter*0.05f + FMath.PI) + 1.0f)
                                      +rightAtPausStart*ball.rollinProp.radius*((float)Math.Cos(pausCounter*0.15f + FMath.PI) + 1.0f);

            // smoothInterpol = -0.05·cos(0.05t) swings between -0.05 and 0.05, turning look
            // slightly toward -right at first and toward +right about 63 s later; BuildView
            // normalises look and rebuilds up and right.
            float smoothInterpol = (float)Math.Cos(pausCounter * 0.05f + FMath.PI) * 0.05f;

            look = (1.0f - smoothInterpol) * lookAtPausStart + smoothInterpol * rightAtPausStart;

            BuildView();
        }

        //same following logic as for the player ball, but on the given vectors instead of the camera
        public void FollowABallGetVectors(OtherBall ball, float dt, Counter counter, ref Vector3 lookVec, ref Vector3 rightVec, ref Vector3 upVec, ref Vector3 pos2)
        {
            // Works on the caller's look, right, up and position through ref parameters and never
            // touches this camera's pos or view. It does read and write the shared inAirCounter,
            // maxChange, isChangeSpike, prevLookWanted, prevUpWanted, jumpingTimeDelay and
            // prevLook/Right/Up, so using it together with FollowPlayerBall on one camera in the
            // same frame interleaves that state.
            Vector3 upOld = upVec;
            Vector3 lookOld = lookVec;

            if (ball.ride.isOnSurface)
            {
                inAirCounter = -0.2f;

                Vector3 rotForward = ball.move.angularVel;
                rotForward.Normalize();
                Vector3 rotForwardOnPlane = FMath.ProjectOnPlane(ball.ride.coasterOrientationUp, rotForward);
                rotForwardOnPlane.Normalize();
                Vector3 wantedUp = ball.ride.coasterOrientationUp;
                wantedUp.Normalize();
                Vector3 wantedLook = Vector3.Cross(rotForwardOnPlane, wantedUp);
                wantedLook.Normalize();

                Vector3 upNeutral = FMath.Up();
                Vector3 coasterFwd = ball.ride.coasterMidForward;

                // Same signed square-root weight and forward or backward blending as in
                // FollowPlayerBall, without the tube softening.
                float blend = Vector3.Dot(wantedLook, coasterFwd);
                if (blend >= 0.0f)
                    blend = FMath.Sqrt(blend);
                else
                    blend = -FMath.Sqrt(-blend);

                if (blend > 0.0f)
                {
                    wantedLook = wantedLook * blend + coasterFwd * (1.0f - blend);
                    wantedUp = wantedUp * blend + upNeutral * (1.0f - blend);
                }
                else
                {
                    blend = -blend;
                    wantedLook = wantedLook * blend - coasterFwd * (1.0f - blend);
                    wantedUp = wantedUp * blend + upNeutral * (1.0f - blend);
                }
                wantedLook.Normalize();
                wantedUp.Normalize();

                //spike detection of wanted directions
                float wantedChange = Math.Max((prevLookWanted - wantedLook).Length(), (prevUpWanted - wantedUp).Length());
                // Same spike rule: a chord above 0.3 drops the allowed rate to 1 per second.
                if (wantedChange > 0.3f)
                {
                    isChangeSpike = true;
                    maxChange = 1.0f;
                }
                prevLookWanted = wantedLook;
                prevUpWanted = wantedUp;

                Vector3 lookDiff = wantedLook - lookOld;
                float stepLook = lookDiff.Length();
                float stepLookFull = stepLook;
                lookDiff.Normalize();
                Vector3 upDiff = wantedUp - upOld;
                float stepUp = upDiff.Length();
                float stepUpFull = stepUp;
                upDiff.Normalize();

                float stepMax = Math.Max(stepUpFull, stepLookFull);

                float maxChangePerSecond = 2.5f;
                bool isNormal = true;
                if (stepLook > maxChange * counter.dt)
                {
                    stepLook = maxChange * counter.dt;
                    isNormal = false;
                }
                if (stepUp > maxChange * counter.dt)
                {
                    stepUp = maxChange * counter.dt;
                    isNormal = false;
                }
                Vector3 stepLookVec = lookOld + stepLook * lookDiff;
                Vector3 stepUpVec = upOld + stepUp * upDiff;
                stepLookVec = FMath.ProjectOnPlane(ball.ride.coasterOrientationUp, stepLookVec);
                stepLookVec.Normalize();

                if (isNormal)
                {
                    if (!isChangeSpike)
                        maxChange = maxChangePerSecond;
                }
                else
                {
                    maxChange += 5.0f * counter.dt;
                    if (maxChange > 10.0f)
                        maxChange = 10.0f;
                }
                if (maxChange > maxChangePerSecond)
                    isChangeSpike = false;

                float weight = 1.0f;
                if (isNormal)
                {
                    weight = Math.Max(stepLook / maxChange, stepUp / maxChange) / counter.dt;
                }
                // Bounded by sqrt(2·stepMax/2.5) and then by 0.9, as in FollowPlayerBall.
                weight = Math.Min(weight, Math.Max(0.0f, FMath.Sqrt(stepMax / maxChangePerSecond * 2.0f)));
                weight = Math.Min(0.9f, weight);

                lookVec = stepLookVec * weight + lookVec * (1.0f - weight);
                lookVec.Normalize();
                upVec = stepUpVec * weight + upVec * (1.0f - weight);
                upVec.Normalize();

                rightVec = Vector3.Cross(upVec, lookVec);
                rightVec.Normalize();
                upVec = Vector3.Cross(lookVec, rightVec);
                upVec.Normalize();
            }
            else // in air!
            {
                if (counter.isFirstContactDone)
                    inAirCounter += counter.dt;

                Vector3 newLook = ball.move.speed;
                float TA, TB;
                if (newLook.Length() < 0.0001f)
                {
                    TA = 0;
                    TB = 1;
                }
                else
                {
                    TA = Math.Max(0.0f, Math.Min(1.0f, inAirCounter / 2.0f));
                    TB = 1 - TA;
                }
                newLook.Normalize();

                if (jumpingTimeDelay > 0.0f)
                    jumpingTimeDelay -= dt;

                Vector3 newUp = FMath.Up();
                lookVec = newLook * TA + lookOld * TB;
                lookVec.Normalize();
                upVec = newUp * TA + upOld * TB;
                upVec.Normalize();

                rightVec = Vector3.Cross(upVec, lookVec);
                rightVec.Normalize();
                upVec = Vector3.Cross(lookVec, rightVec);
                upVec.Normalize();
            }

            //set camera pos
            float impmodi = FMath.Sqrt(FMath.Sq(GameSetup.windowSizeX / 1024.0f) + FMath.Sq(GameSetup.windowSizeY / 768.0f));
            // Shake here shortens the look offset by 5 times shakePosZ and the up offset by 8
            // times shakePosY; the right offset stays unshaken because its factor is multiplied by
            // zero.
            pos2 = ball.move.position + dist.Z * (1.0f - shakePosZ * 5.0f * impmodi) * lookVec + dist.Y * (1.0f - shakePosY * 8.0f * impmodi) * upVec + dist.X * (1.0f - shakePosX * 0.0f * impmodi) * rightVec
                 - lookVec * (1.0f / FMath.Sq(counter.timeSlowDownFactor) - 1.0f);

            prevLook = lookVec;
            prevRight = rightVec;
            prevUp = upVec;
        }

        #region old concept of using fixed safe camera locations and moving towards them from a chosen distance
        //mode 4
        public void Fly(Vector3 flyToPoint, Vector3 flyToLook, Vector3 flyToRight, float speed, float dt)
        {
            //fly around on its own with zooming into a point like in the game menu model

            if (speed * dt > 1.0f)
                speed = 1.0f / dt;

            // Each frame covers the fraction speed·dt of the remaining distance, capped at 1 so
            // the point is never overshot. Speed 5 at dt 0.02 closes 10 percent per frame, an
            // exponential approach that snaps once within 0.01.
            Vector3 realDirPos = flyToPoint-pos;
            float dist = realDirPos.Length();
            realDirPos.Normalize();
            float lenFakeDir = dist * speed*dt;
            if (dist < 0.01f)
                pos = flyToPoint;
            else
                pos += realDirPos * lenFakeDir;

            // Look and right are moved by the same fraction of their vector difference, not
            // rotated, and are left unnormalised; up is untouched, so BuildView must run
            // afterwards to rebuild a valid basis.
            Vector3 realDirLook = flyToLook - look;
            float distLook = realDirLook.Length();
            realDirLook.Normalize();
            lenFakeDir = distLook * speed * dt;
            if (distLook < 0.001f)
                look = flyToLook;
            else 
                look += realDirLook * lenFakeDir;

            Vector3 realDirRight = flyToRight - right;
            float distRight = realDirRight.Length();
            realDirRight.Normalize();
            lenFakeDir = distRight * speed * dt;
            if (distRight < 0.001f)
                right = flyToRight;
            else 
                right += realDirRight * lenFakeDir;           
        }

        //mode3 startLevel zoom
        public void Fly(Vector3 flyToPoint, Vector3 flyToLook, Vector3 flyToRight, float speedFactorPos, float speedFactorLook, float dt)
        {
            //fly around on its own with zooming into a point like in the game menu model
            
            Vector3 realDirPos = flyToPoint - pos;
            // Position snaps within 0.1, and speedFactorPos·dt is used without the cap of the
            // other overload.
            float dist = realDirPos.Length();
            realDirPos.Normalize();
            float lenFakeDir = dist * speedFactorPos * dt;
            if (dist < 0.1f)
                pos = flyToPoint;
            else
                pos += realDirPos * lenFakeDir;

            //it is the real speed anyway: so need dist as speed factor
            Vector3 realDirLook = flyToLook - look;
            float distLook = realDirLook.Length();
            realDirLook.Normalize();
            // Look turns by the remaining position distance times speedFactorLook·dt, so its turn
            // rate follows the remaining travel; right uses its own distance.
            lenFakeDir = dist * speedFactorLook * dt;
            if (distLook < 0.001f)
                look = flyToLook;
            else
                look += realDirLook * lenFakeDir;

            Vector3 realDirRight = flyToRight - right;
            float distRight = realDirRight.Length();
            realDirRight.Normalize();
            lenFakeDir = distRight * speedFactorLook * dt;
            if (distRight < 0.001f)
                right = flyToRight;
            else
                right += realDirRight * lenFakeDir;
        }

        //mode 5
        public void Fly2(Vector3 flyToPoint, Vector3 flyToLook, Vector3 flyToRight, float speed, float dt)
        {
            //jump to the point and turn towards the given directions

            pos = flyToPoint;

            Vector3 realDirPos = flyToPoint - pos;
            float dist = realDirPos.Length();
            realDirPos.Normalize();
            float lenFakeDir = dist * speed * dt;

            // Position jumps to the target at once; look and right approach their targets by
            // speed·dt of the remaining difference each frame, snapping within 0.001.
            Vector3 realDirLook = flyToLook - look;
            float distLook = realDirLook.Length();
            realDirLook.Normalize();
            lenFakeDir = distLook * speed * dt;
            if (distLook < 0.001f)
                look = flyToLook;
            else
                look += realDirLook * lenFakeDir;

            Vector3 realDirRight = flyToRight - right;
            float distRight = realDirRight.Length();
            realDirRight.Normalize();
            lenFakeDir = distRight * speed * dt;
            if (distRight < 0.001f)
                right = flyToRight;
            else
                right += realDirRight * lenFakeDir;
        }
        #endregion

        public void PlaceOnGround(GroundMap groundMap, float heightOverGround)
        {
            // Only Y changes and the view is not rebuilt, so BuildView must follow before
            // rendering.
            pos.Y = groundMap.Height(pos.X, pos.Z) + heightOverGround;
        }
        public void SetDistance(Vector3 distance)
        {
            // The offset read by every follow and placement method.
            dist = distance;
        }

        public void InitZoomInAtLevelStart(Random rand)
        {
            zoomInLvlStartCounter = 0;
            zoomInLvlStartFraction = 0.0f;
            lvlStartPos0 = new Vector3();
            lvlStartPos1 = new Vector3();
            isWasStartCountdown = false;
            // Random offset with X and Z in [-1000, 1000) and Y in [-30, 150), since (r·1.2 -
            // 0.2)·150 runs from -30 at r = 0 toward 150.
            lvlStartPosRandomAdd = new Vector3(((float)rand.NextDouble()*2.0f - 1.0f) * 1000.0f,
                                               ((float)rand.NextDouble()*1.2f - 0.2f) * 150.0f,
                                               ((float)rand.NextDouble()*2.0f - 1.0f) * 1000.0f);
            // Zero makes ZoomInAtLevelStart compute the track-end offset on its first call.
            lvlStartPosAdd = new Vector3();
            isStartCountdown = false;
        }

        public bool ZoomInAtLevelStart(PlayerBall ball, GroundMap groundMap, Counter counter, Coaster coaster, bool isGoDone)
        {
            int nSegmentsToConsider = 70;
            // Uses at most 70 segments, fewer on short coasters; maxCounterStart = n - 2 is the
            // counter value of the final approach.
            int nSegmentsToUse = Math.Min(nSegmentsToConsider, coaster.nSegments); // if level has less segments than considered
            bool isAlmostDone = false;
            float initialSpeed = 0.5f;
            int maxCounterStart = nSegmentsToUse - 2;

            // Set once the zoom has passed n - 14 segments: with 70 segments, counter values 57 to
            // 68.
            if (zoomInLvlStartCounter > nSegmentsToUse - 14)
                isStartCountdown = true;
            else
                isStartCountdown = false;

            if (counter.isStartCountdown)
                isWasStartCountdown = true;
            // The zoom also ends once the counter's countdown, having been seen running, has
            // stopped with under 0.1 s left.
            if (!counter.isStartCountdown & isWasStartCountdown & counter.startCountdown < 0.1f)
                isAlmostDone = true;


            // When isGoDone is set, or fewer than 2 s of a seen countdown remain, the zoom jumps
            // to its final phase directly behind the ball.
            if (isGoDone || (isWasStartCountdown && counter.startCountdown < 2.0f))
            {
                //make sure camera is directly behind ball and stay there until this level is exit from menu!
                zoomInLvlStartFraction = 1.0f;
                zoomInLvlStartCounter = maxCounterStart;
            }

            // Computed once per level start: a horizontal offset of half the world width, pointing
            // from the first segment toward the last.
            if (lvlStartPosAdd.X == 0 && lvlStartPosAdd.Z == 0)
            {
                Vector3 diffLevel = coaster.segments[0].pos - coaster.segments[coaster.nSegments - 1].pos;
                diffLevel.Y = 0;
                diffLevel.Normalize();
                lvlStartPosAdd = -diffLevel * GameSetup.worldXSize * 0.5f;
            }

            // segmentsDone counts down from n - 2 to 0 as the counter rises, so the camera travels
            // back along the coaster from segment n - 2 to the first one.
            int segmentsDone = nSegmentsToUse - 2 - zoomInLvlStartCounter;
            int zStart = 0;
            int zEnd = 1;
            int zEnd2 = 0;

            int midSurfIndex = 1;
            if (segmentsDone > 0)
            {
                // Within a segment the index walks backwards as the fraction rises: nZ 11 and
                // fraction 0.35 give zStart 3, zEnd 7 and zEnd2 6, so lvlStartPos1 lies one step
                // further toward the start.
                zStart = (int)FMath.Floor((coaster.segments[segmentsDone].nZ - 1) * zoomInLvlStartFraction);
                zEnd = coaster.segments[segmentsDone].nZ - zStart - 1;
                zEnd2 = coaster.segments[segmentsDone].nZ - zStart - 2;
                midSurfIndex = coaster.segments[segmentsDone].nSurf / 2;
                lvlStartPos0 = coaster.segments[segmentsDone].vertPos[midSurfIndex, zEnd];

                // Progress along the considered track, raised to the 8th power. 1 at the far end
                // gives full height (+800) and full offsets, 0.9 gives 0.43 (about 347 up), 0.5
                // only 0.004, so the camera stays high early and drops quickly near the start.
                float smoothingEffectOnRandomlyShifted = FMath.Pow((float)(segmentsDone + zEnd / (coaster.segments[segmentsDone].nZ - 1.0f)) / (nSegmentsToUse - 1), 8.0f);

                lvlStartPos0.Y += 3.0f + 800.0f * smoothingEffectOnRandomlyShifted;
                
                lvlStartPos0 += (lvlStartPosRandomAdd + lvlStartPosAdd) * smoothingEffectOnRandomlyShifted;

                float smoothingEffectOnRandomlyShifted2 = FMath.Pow((float)(segmentsDone + zEnd2 / (coaster.segments[segmentsDone].nZ - 1.0f)) / (nSegmentsToUse - 1), 8.0f);
                lvlStartPos1 = coaster.segments[segmentsDone].vertPos[midSurfIndex, zEnd2];

                lvlStartPos1.Y += 3.0f + 800.0f * smoothingEffectOnRandomlyShifted2;

                lvlStartPos1 += (lvlStartPosRandomAdd + lvlStartPosAdd) * smoothingEffectOnRandomlyShifted2;

                float timeSpeedByPos = (zoomInLvlStartCounter + zoomInLvlStartFraction) / (maxCounterStart + 1);

                initialSpeed = 20.0f;

                // Quake strength is max(0, 0.9 - sqrt(progress)): progress 0.81 gives 0 and 0.25
                // gives 0.4, so shaking grows as the start nears. Quake only takes it if stronger
                // than the running quake, while QuakeButtons restarts every frame.
                float quakeSmoothing = FMath.Pow((float)(segmentsDone + zEnd / (coaster.segments[segmentsDone].nZ - 1.0f)) / (nSegmentsToUse - 1), 0.5f);
                QuakeButtons(0.5f, Math.Max(0.0f,0.9f - quakeSmoothing));
                Quake(0.5f, Math.Max(0.0f,0.9f - quakeSmoothing));
            }
            else
            {
                // Last leg: from above the first segment to the normal follow position behind the
                // ball, at a lower speed.
                lvlStartPos0 = coaster.segments[0].pos;
                lvlStartPos0.Y += 3.0f;                

                lvlStartPos1 = ball.move.position + dist.Z * look + dist.Y * up + dist.X * right;
                initialSpeed = 2.0f;
            }

            bool isStartSegmentZEnd = false;
            
            // On the very first call the camera is placed at the first waypoint, and its basis is
            // set directly further down instead of being flown.
            if (zoomInLvlStartFraction <= 0.00001f && zoomInLvlStartCounter == 0)
            {
                pos = lvlStartPos0;
                isStartSegmentZEnd = true;
            }

            Vector3 flyToPoint = Vector3.Lerp(lvlStartPos0, lvlStartPos1, zoomInLvlStartFraction);
            //limiit height to ground height plus some for save camera position
            float groundHeight = groundMap.Height(flyToPoint.X, flyToPoint.Z);
            // The target is kept at least 0.6 percent of the world height above the ground.
            flyToPoint.Y = Math.Max(flyToPoint.Y, groundHeight + GameSetup.worldHeight * 0.006f);


            if (zoomInLvlStartCounter <= maxCounterStart)
            {
                // The fraction advances by 0.3·initialSpeed·dt: speed 20 at dt 0.02 adds 0.12,
                // about 8 frames per segment. Overflow carries into the following segments,
                // several per frame if needed; at the last counter value the fraction stops at 1.
                zoomInLvlStartFraction += counter.dt * initialSpeed * 0.3f;

                if (zoomInLvlStartFraction >= 1.0f)
                {
                    if (zoomInLvlStartCounter < maxCounterStart)
                    {
                        while (zoomInLvlStartFraction >= 1.0f && zoomInLvlStartCounter < maxCounterStart)
                        {
                            zoomInLvlStartFraction -= 1.0f;
                            zoomInLvlStartCounter++;
                        }
                    }
                    else
                        zoomInLvlStartFraction = 1.0f;
                }
            }

            Vector3 flyToPos = ball.move.position + dist.Z * look + dist.Y * up + dist.X * right;
            Vector3 flyToLook, flyToUp;
            // The final phase targets the first segment's forward and right at its middle surface
            // column; flyToUp is passed to Fly as the right target.
            if (zoomInLvlStartCounter >= maxCounterStart)
            {
                flyToUp = coaster.segments[0].right[coaster.segments[0].nSurf / 2, 1];
                flyToLook = coaster.segments[0].forward[coaster.segments[0].nSurf / 2, 1];
            }
            else
            {
                Vector3 diffLook = flyToPos - pos;
                diffLook.Normalize();
                Vector3 diffRight = Vector3.Cross(FMath.Up(), diffLook);
                diffRight.Normalize();

                //fine tuning
                float timeSpeedByPos = (zoomInLvlStartCounter + zoomInLvlStartFraction) / (maxCounterStart + 1);
                // Ease-out 1 - (1 - t)^6, where t 0.3 already gives 0.88: at the very start the
                // camera faces the follow position, then soon turns to face backward along the
                // current segment.
                timeSpeedByPos = 1.0f - FMath.Pow(1.0f - timeSpeedByPos, 6.0f);
                flyToLook = -coaster.segments[segmentsDone].forward[midSurfIndex, zEnd] * timeSpeedByPos + (1.0f - timeSpeedByPos) * diffLook;
                flyToUp = -coaster.segments[segmentsDone].right[midSurfIndex, zEnd] * timeSpeedByPos + (1.0f - timeSpeedByPos) * diffRight;               
            }

            // Acts on the current position, before Fly moves it.
            AdjustForGroundCoaster(groundMap, coaster, counter);

            flyToLook.Normalize();
            flyToUp.Normalize();
            // Orthogonalises the target pair: a cross of look with the side target, then the side
            // target recomputed, keeping look's direction.
            Vector3 flyToRightCross = Vector3.Cross(flyToLook, flyToUp);
            flyToRightCross.Normalize();
            flyToUp = Vector3.Cross(flyToRightCross, flyToLook);
            flyToUp.Normalize();
            
            if (isStartSegmentZEnd)
            {
                look = flyToLook;
                right = flyToUp;
                up = FMath.Up();
            }

            
            float diffAngle = (zoomInLvlStartCounter + zoomInLvlStartFraction) / (maxCounterStart + 1);
            // Fly speed grows with the cube of progress: 0.5 gives about 3.2 and full progress
            // about 25; on the last leg it is fixed at 5. Fly caps speed·dt at 1.
            float speedCoeff = FMath.Pow(diffAngle, 3.0f) * 25.0f + 0.05f;
            
            if (segmentsDone == 0)
                speedCoeff = 5.0f;

            Fly(flyToPoint, flyToLook, flyToUp, speedCoeff, counter.dt);

            groundHeight = groundMap.Height(pos.X, pos.Z);
            // After flying, the camera is kept 0.5 percent of the world height above the ground.
            pos.Y = Math.Max(pos.Y, groundHeight + GameSetup.worldHeight * 0.005f);

            BuildView();

            //check if final position is reached, so quit level start feature/function!
            if (zoomInLvlStartCounter >= maxCounterStart)
            {
                // Done when look, right and position are all within 0.01 of the final targets.
                Vector3 diffLook = flyToLook - look;
                Vector3 diffRight = flyToUp - right;
                float lenLook = diffLook.Length();
                float lenRight = diffRight.Length();
                Vector3 diffPos = flyToPos - pos;
                float lenPos = diffPos.Length();
                if (lenLook < 0.01f && lenRight < 0.01f && lenPos < 0.01f)
                    isAlmostDone = true;
            }

            //*************************************************************************
            //logic for sounds at end
            float timeSpeedByPos2 = (float)(segmentsDone + zEnd / (coaster.segments[segmentsDone].nZ - 1.0f)) / (nSegmentsToUse - 1);
            // While zooming, the wind loop keeps playing, and the start sound is started during
            // the first two counter values with frequency 44100 / (n / 6 / 3.8), about 14364 for
            // 70 segments; finishing stops both.
            if (isAlmostDone)
            {
                SoundHandler.Stop(SoundHandler.SoundType.speedWind);
                SoundHandler.Stop(SoundHandler.SoundType.startsound);
            }
            else
            {
                if (!SoundHandler.IsPlaying(SoundHandler.SoundType.speedWind))
                    SoundHandler.PlayLoopingSound(SoundHandler.SoundType.speedWind);
                if (!SoundHandler.IsPlaying(SoundHandler.SoundType.startsound) && zoomInLvlStartCounter < 2)
                {
                    float freqWanted = 44100.0f/(((float)nSegmentsToUse)/6.0f/3.8f);
                    SoundHandler.PlaySound(SoundHandler.SoundType.startsound);
                    SoundHandler.SetFreq(SoundHandler.SoundType.startsound, (int)freqWanted);
                    SoundHandler.Volume(SoundHandler.SoundType.startsound, 60.0f);
                }
                float slowInterpolationToMain = 1.0f - FMath.Pow(1.0f - timeSpeedByPos2, 12.0f);
                //reduce quakiness a bit later on!
                float quakeSmoothing = FMath.Pow((float)(segmentsDone + zEnd / (coaster.segments[segmentsDone].nZ - 1.0f)) / (nSegmentsToUse - 1), 0.5f);
                quakeSmoothing = Math.Max(0.0f, 0.9f - quakeSmoothing);

                // The heartbeat goal falls from 95 at the zoom's start to 25 at its end as
                // 70(1-p)^2 + 25; during the countdown it drops by up to 100 more, e.g. 50 with
                // 1.9 s left, and never goes below 0.
                GameMenu.heartBeatVolumeGoal = FMath.Sq(1.0f - timeSpeedByPos2) * 70.0f + 25.0f;
                if (counter.isStartCountdown | isWasStartCountdown)
                {
                    GameMenu.heartBeatVolumeGoal -= (3.8f - counter.startCountdown) / 3.8f * 100.0f;
                    if (GameMenu.heartBeatVolumeGoal < 0.0f)
                        GameMenu.heartBeatVolumeGoal = 0.0f;
                }
            }
            return isAlmostDone;
        }
        
        public void QuakeButtons(float length, float magnitude)
        {
            // Always restarts the button quake, unlike Quake, which keeps a stronger running
            // quake.
            quakeBLength = length;
            quakeBMagnitude = magnitude;
            quakeBCounter = length;
        }

        //keep camera over ground and out of the coaster!
        public void AdjustForGroundCoaster(GroundMap groundMap, Coaster coaster,Counter counter)
        {
            bool hasAdjustedHeigthOverGround = false;
                
            float groundHeightTarget = groundMap.Height(pos.X, pos.Z);
            // First lifts the camera to at least 0.5 percent of the world height above the ground.
            if (pos.Y < groundHeightTarget + GameSetup.worldHeight * 0.005f)
            {
                hasAdjustedHeigthOverGround = true;
                pos.Y = Math.Max(pos.Y, groundHeightTarget + GameSetup.worldHeight * 0.005f);
            }

            Coaster.CoasterRideData cpData = new Coaster.CoasterRideData();
            // Asks the coaster for segments near pos; for each one that reports pos inside, the
            // camera moves 80 percent of the way to an exit point.
            Coaster.CoasterSegment[] segs = coaster.FindSegment(pos, 1.0f, cpData);
            if (cpData.isOnCoaster)
            {
                for (int i = 0; i < segs.Length; i++)
                {
                    Vector3 ptResult, normResult;
                    float dResult, normResultLen;
                    bool inside = segs[i].FindIndexInside(pos, counter, out ptResult, out normResult, out dResult, out normResultLen);
                    if (inside)
                    {
                        // Exit candidates in order: along ptResult by dResult, then along
                        // normResult by normResultLen. If both lie below the ground margin, a 0.5
                        // step up is taken and the same segment is checked again; each retry lifts
                        // pos by 0.4 after the mixing.
                        Vector3 pt1 = pos + ptResult * dResult;
                        if (pt1.Y < groundMap.Height(pt1.X, pt1.Z) + GameSetup.worldHeight * 0.005f)
                        {
                            pt1 = pos + normResult * normResultLen;
                            if (pt1.Y < groundMap.Height(pt1.X, pt1.Z) + GameSetup.worldHeight * 0.005f)
                            {
                                pt1 = pos + FMath.Up() * 0.5f;
                                i--; //if there is an error => repeat the checks with the same segment
                            }
                        }
                        counter.AddMoreStats("MOVED CAMERA FOR COASTER!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!");
                        pos = pt1 * 0.8f + 0.2f * pos; //smoothing and mixing to fill up inside images of the outside track of a coaster
                    }
                }
            }
        }

        //keep camera out of the coaster!
        public void AdjustForCoaster(GroundMap groundMap, Coaster coaster, Counter counter)
        {

            // Same exit search as AdjustForGroundCoaster, without the initial lift above the
            // ground.
            Coaster.CoasterRideData cpData = new Coaster.CoasterRideData();
            Coaster.CoasterSegment[] segs = coaster.FindSegment(pos, 1.0f, cpData);
            if (cpData.isOnCoaster)
            {
                for (int i = 0; i < segs.Length; i++)
                {
                    Vector3 ptResult, normResult;
                    float dResult, normResultLen;
                    bool inside = segs[i].FindIndexInside(pos, counter, out ptResult, out normResult, out dResult, out normResultLen);
                    if (inside)
                    {
                        Vector3 pt1 = pos + ptResult * dResult;
                        if (pt1.Y < groundMap.Height(pt1.X, pt1.Z) + GameSetup.worldHeight * 0.005f)
                        {
                            pt1 = pos + normResult * normResultLen;
                            if (pt1.Y < groundMap.Height(pt1.X, pt1.Z) + GameSetup.worldHeight * 0.005f)
                            {
                                pt1 = pos + FMath.Up() * 0.5f;
                                i--; //if there is an error => repeat the checks with the same segment
                            }
                        }
                        counter.AddMoreStats("MOVED CAMERA FOR COASTER!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!");
                        pos = pt1 * 0.8f + 0.2f * pos; //smoothing and mixing to fill up inside images of the outside track of a coaster
                    }
                }
            }
        }
    }
}
