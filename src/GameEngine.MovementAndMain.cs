/*
 * Advances the non-player balls each frame, re-walks long per-frame moves against the coaster in
 * small steps, fills the result screen when a level is lost or won, and runs the program's
 * start-up and main loops. UpdateOtherBallsOnly splits the frame time into sub-steps; in each one
 * it moves the balls, calls CheckMovementOtherBallsOnly, collides them and releases particles.
 * CheckMovement and CheckMovementOtherBallsOnly both rely on CheckCoasterMovements to push a ball
 * back out of the track surface or railing, after CheckCoaster has measured the distances. SetLost
 * and SetVictory share the score object, the fly-screen texts and the isVictory and isLostLevel
 * flags. Main reads command-line switches into GameSetup, initialises graphics in a fixed order,
 * then alternates between menu or level set-up and an inner update and render loop until exit.
 */
namespace RollinCoaster
{
    using System;
    using System.Drawing;
    using System.Windows.Forms;
    using Microsoft.VisualC;
    using Microsoft.DirectX;
    using Microsoft.DirectX.Direct3D;
	
	/// <summary>
	/// Main program form and methods
	/// </summary>
	public partial class GameEngine : Form
	{
        /// <summary>
        /// Static, so a single value is shared by every GameEngine instance.
        /// </summary>
        public static float particleFactor = 1.0f;
        
        #region new projectile logic for other balls
        /// <summary>
        /// Per-frame update for the non-player balls. Each sub-step runs a fixed order: forced
        /// braking, Move, coaster re-check, bounding-box update, ball-to-ball collision, particles,
        /// then crash check. Race position, surface material, heat, energy, sounds and AI are then
        /// updated once for the whole frame.
        /// </summary>
        public void UpdateOtherBallsOnly(JoystickHandler joystick, MouseKeyboardHandler mouse)
        {
            // Clearing the reactor light at the start means any non-zero value seen later was set
            // during this frame's update.
            int ii;
            for (ii = 0; ii < GameSetup.numOtherBalls; ii++)
                xBalls[ii].rollinProp.reactorLightIntensity = 0.0f;

            // Without useIteration the frame runs as one step. With it, the fastest ball sets the
            // sub-step count so that no ball moves much more than 0.7 of its radius per step:
            // speed 20, dt 0.05 and radius 0.5 give floor(1.0 / 0.35) + 1 = 3 sub-steps.
            int nLoops = 1;
            if (GameSetup.useIteration)
            {
                // Check other balls
                for (ii = 0; ii < GameSetup.numOtherBalls; ii++)
                {
                    int nLoops2 = (int)FMath.Floor((xBalls[ii].move.speed.Length() * counter.dt) / 
                        (0.7f * xBalls[ii].rollinProp.radius)) + 1;
                    if (nLoops2 > nLoops) nLoops = nLoops2;
                }
                // The cap of 100 bounds the cost of a frame; past it, a very fast ball moves more
                // than 0.7 radius per sub-step.
                nLoops = System.Math.Min(nLoops, 100);
            }
            // Each sub-step covers an equal share of dt, so the shares add up to the whole frame
            // time.
            float fraction = counter.dt / ((float)nLoops);
            for (int i = 0; i < nLoops; i++)
            {
                for (ii = 0; ii < GameSetup.numOtherBalls; ii++)
                {
                    // Balls flagged for forced braking, as SetLost does for opponents, are braked
                    // before every sub-step's move, not once per frame.
                    if (xBalls[ii].rollinProp.isForceBreakToZero)
                    {
                        BreakBall(xBalls[ii]);
                    }
                }
                for (ii = 0; ii < GameSetup.numOtherBalls; ii++)
                {
                    // All balls are moved before any coaster or collision check, so the checks
                    // below see every ball at the same point in time.
                    xBalls[ii].Move(fraction, xBalls[Intro.ballFollowNew], counter, coaster, groundMap, lava, currentTrack, false);
                }
                // Re-walks each ball from its contact.lastPosition so a long move cannot pass
                // through the track between checks.
                CheckMovementOtherBallsOnly();
                for (ii = 0; ii < GameSetup.numOtherBalls; ii++)
                {
                    // Bounding boxes are refreshed after the coaster correction so the
                    // ball-to-ball test uses the corrected positions.
                    xBalls[ii].UpdateAABB();
                }
                for (ii = 0; ii < GameSetup.numOtherBalls; ii++)
                {
                    // Receives the index and the whole array, so each ball is tested against the
                    // others within CollideWithBall.
                    OtherBall.CollideWithBall(ii, xBalls, fraction, counter, coaster, groundMap);
                }
                // Dust and ball sparks need both the dust and the ballparks settings on.
                if (GameSetup.isDust & GameSetup.isBallparks)
                {
                    for (ii = 0; ii < GameSetup.numOtherBalls; ii++)
                    {
                        // The coaster segment's material is used only while the ball is off the
                        // ground; on the ground, -1 is passed instead.
                        int surfaceMatType =
                            coaster.segments[xBalls[ii].ride.segmentNum].surfaceMaterialType;
                        if (xBalls[ii].move.contact.isOnGround)
                            surfaceMatType = -1;
                        xBalls[ii].ReleaseDustSparks(dust, surfaceMatType, xBalls[ii].ride.mixing, rand, counter);
                        // Ball sparks fade linearly with distance from the camera: at 20 units the
                        // scale is (50 - 20) / 50 = 0.6, and from 50 units on it is clamped to 0.
                        float tempScale = (camera.pos - xBalls[ii].move.position).Length();
                        tempScale = (50.0f - tempScale) / 50.0f;
                        if (tempScale < 0.0f) tempScale = 0.0f;
                        xBalls[ii].ReleaseBallSparks(ballsparks, surfaceMatType, xBalls[ii].ride.mixing, rand, counter, tempScale);
                    }
                }
                for (ii = 0; ii < GameSetup.numOtherBalls; ii++)
                {
                    // The reactor effect depends on the ball's element; an element not listed here
                    // releases no reactor particles.
                    switch (xBalls[ii].element)
                    {
                        case RollinBall.ElementTypes.Fire:
                            xBalls[ii].ReleaseReactorSparksFire(reactorFire, rand, counter);
                            break;
                        case RollinBall.ElementTypes.Wind:
                            xBalls[ii].ReleaseReactorSparksWind(reactorWind, rand, counter, false);
                            break;
                        case RollinBall.ElementTypes.Water:
                            xBalls[ii].ReleaseReactorSparksWater(reactorWater, rand, counter, false);
                            break;
                        case RollinBall.ElementTypes.Earth:
                            xBalls[ii].ReleaseReactorSparksEarth(reactorEarth, rand, counter, false);
                            break;
                    }
                }
                // Railing sparks and impact sparks are both gated by isRailsparks and draw from
                // the same railsparks pool.
                if (GameSetup.isRailsparks)
                {
                    for (ii = 0; ii < GameSetup.numOtherBalls; ii++)
                    {
                        xBalls[ii].ReleaseRailingSparks(railsparks, rand, counter);
                    }
                }
                if (GameSetup.isRailsparks)
                {
                    for (ii = 0; ii < GameSetup.numOtherBalls; ii++)
                    {
                        xBalls[ii].ReleaseImpactSparks(railsparks, rand, counter);
                    }
                }
                // Bubbles are released each sub-step only when the bubbles setting is on.
                if (GameSetup.isBubbles)
                {
                    for (ii = 0; ii < GameSetup.numOtherBalls; ii++)
                    {
                        xBalls[ii].ReleaseBubbles(bubbles, rand, counter);
                    }
                }

                // Crashes are checked at the end of every sub-step, after all particles for that
                // step are released.
                CheckOtherBallsForCrashOnly();
            }
            // coasterPosition is race progress as a fraction of the whole race. With 10 segments
            // and 3 laps, the divisor is 10 - 1 + 2 * 10 = 29; a ball on lap 1, segment 4, halfway
            // along the segment, gets (10 + 4 + 0.5) / 29 = 0.5.
            float tempNLapsFloat = ((float)currentEvent.GetRaceData().laps) - 1.0f;
            for (ii = 0; ii < GameSetup.numOtherBalls; ii++)
            {
                // The offset into the segment is zf plus closestZ, measured in units of the
                // segment's nZ.
                float tempZf = xBalls[ii].ride.zf + xBalls[ii].ride.closestZ;
                float newPosition = (((float)xBalls[ii].lapCount) * ((float)coaster.nSegments) + xBalls[ii].ride.segmentNum +
                    tempZf / coaster.segments[xBalls[ii].ride.segmentNum].nZ);
                newPosition = newPosition / (coaster.nSegments - 1 + tempNLapsFloat * coaster.nSegments);
                xBalls[ii].coasterPosition = newPosition;
            }
            for (ii = 0; ii < GameSetup.numOtherBalls; ii++)
            {
                // The surface material is copied once per frame, after all sub-steps, from the
                // segment the ball ended on.
                xBalls[ii].ride.surfaceMaterialType =
                    coaster.segments[xBalls[ii].ride.segmentNum].surfaceMaterialType;
            }
            for (ii = 0; ii < GameSetup.numOtherBalls; ii++)
            {
                // Heat cools by 0.1 per second and never goes below 0.
                xBalls[ii].rollinProp.heatValue -= counter.dt * 0.1f;
                if (xBalls[ii].rollinProp.heatValue < 0.0f)
                    xBalls[ii].rollinProp.heatValue = 0.0f;
            }
            for (ii = 0; ii < GameSetup.numOtherBalls; ii++)
            {
                // Lava adds heat at 0.4 per second scaled by lavaSubFraction, capped at 1. Cooling
                // runs first, so a fully submerged ball gains a net 0.3 per second.
                if (xBalls[ii].move.lavaSubFraction > 0.0f)
                {
                    xBalls[ii].rollinProp.heatValue += xBalls[ii].move.lavaSubFraction * counter.dt * 0.4f;
                    if (xBalls[ii].rollinProp.heatValue > 1.0f) xBalls[ii].rollinProp.heatValue = 1.0f;
                }
            }
            for (ii = 0; ii < GameSetup.numOtherBalls; ii++)
            {
                // Energy charges once per frame using the full frame time held in counter.
                xBalls[ii].ChargeEnergy(counter);
            }

            // Sounds and AI run after all physics, so they see the final positions for the frame.
            DoOtherBallSounds();

            ChangeAI();
            return;

        }
        
        /// <summary>
        /// Pushes a ball out of the coaster surface or railing, using the contact flags and
        /// distances that CheckCoaster has just set on rBall.ride. It must therefore run after
        /// CheckCoaster for the same position.
        /// </summary>
        public void CheckCoasterMovements(RollinBall rBall)
        {
            if (rBall.ride.isOnSurface)
            {
                // The 1.02 tolerance also catches a ball hovering just above the surface and sets
                // it to exactly one radius along the plane normal. With radius 1 and a distance of
                // 1.01, the move is -0.01, pulling the ball in; with a distance of 0.9, it is
                // pushed out by 0.1.
                if (rBall.ride.distToCoaster <= rBall.rollinProp.radius * 1.02)
                {
                    rBall.move.position = rBall.move.position + CommonTasks.PlaneNormal(rBall.ride.coasterPlane) *
                        (rBall.rollinProp.radius - rBall.ride.distToCoaster);
                }
            }
            // bounce is both the penetration threshold and the share of penetration removed. With
            // radius 1 and a railing distance of 0.8, the ball moves by 0.2 * 0.98 = 0.196.
            float bounce = 0.98f;
            if (rBall.ride.isOnRailingPoint)
            {
                if (rBall.ride.distToRailing < rBall.rollinProp.radius * bounce)
                {
                    // Railing points 0 and 1 push along railingRightDir; every other point number
                    // pushes the opposite way.
                    if (rBall.ride.railingPointNbr == 0 | rBall.ride.railingPointNbr == 1)
                    {
                        rBall.move.position = rBall.move.position + rBall.ride.railingRightDir *
                            (rBall.rollinProp.radius - rBall.ride.distToRailing) * bounce;
                    }
                    else
                    {
                        rBall.move.position = rBall.move.position - rBall.ride.railingRightDir *
                            (rBall.rollinProp.radius - rBall.ride.distToRailing) * bounce;
                    }
                }

            }
            if (rBall.ride.isOnRailingPlane)
            {
                if (rBall.ride.distToRailing < rBall.rollinProp.radius * bounce)
                {
                    // Railing sides 0 and 2 push along the right direction and sides 1 and 3 along
                    // the up direction, with opposite signs. Any other side number leaves the
                    // position unchanged.
                    if (rBall.ride.railingSideNbr == 0)
                    {
                        rBall.move.position = rBall.move.position + rBall.ride.railingRightDir *
                            (rBall.rollinProp.radius - rBall.ride.distToRailing) * bounce;
                    }
                    else if (rBall.ride.railingSideNbr == 2)
                    {
                        rBall.move.position = rBall.move.position - rBall.ride.railingRightDir *
                            (rBall.rollinProp.radius - rBall.ride.distToRailing) * bounce;
                    }
                    else if (rBall.ride.railingSideNbr == 1)
                    {
                        rBall.move.position = rBall.move.position + rBall.ride.railingUpDir *
                            (rBall.rollinProp.radius - rBall.ride.distToRailing) * bounce;
                    }
                    else if (rBall.ride.railingSideNbr == 3)
                    {
                        rBall.move.position = rBall.move.position - rBall.ride.railingUpDir *
                            (rBall.rollinProp.radius - rBall.ride.distToRailing) * bounce;
                    }
                }
            }

        }
        
        /// <summary>
        /// Re-walks the player ball and every other ball from contact.lastPosition to the current
        /// position in equal steps, running CheckCoaster and CheckCoasterMovements at each step.
        /// Index 0 of the local arrays is the player ball and index i + 1 is xBalls[i].
        /// </summary>
        public void CheckMovement()
        {
            // Do checking of movement, avoid skipping too much
            Vector3[] positionDiffs = new Vector3[1 + GameSetup.numOtherBalls];
            float[] distances = new float[1 + GameSetup.numOtherBalls];
            positionDiffs[0] = ball.move.position - ball.move.contact.lastPosition;
            distances[0] = positionDiffs[0].Length();
            int i;
            for (i = 0; i < GameSetup.numOtherBalls; i++)
            {
                positionDiffs[i + 1] = xBalls[i].move.position - xBalls[i].move.contact.lastPosition;
                distances[i + 1] = positionDiffs[i + 1].Length();
            }

            // The step count comes from the ball with the largest move relative to its radius: a
            // move of 2 with radius 1 gives ceil(2 / 0.9) = 3 steps. It starts from the player's
            // own count and has no upper cap, unlike the other-balls-only version.
            int nLoops = (int)FMath.Ceil(distances[0] / (ball.rollinProp.radius * 0.9f));
            for (i = 0; i < GameSetup.numOtherBalls; i++)
            {
                int nLoops2 = (int)FMath.Ceil(distances[i + 1] / (xBalls[i].rollinProp.radius * 0.9f));
                if (nLoops2 > nLoops) nLoops = nLoops2;
            }

            // Re-walking happens only for more than one step and only once level play time has
            // started; otherwise positions are kept as they are.
            if (nLoops > 1 & counter.timeSecsLevelPlay > 0.0f)
            {
                float[] distancesInc = new float[1 + GameSetup.numOtherBalls];
                for (i = 0; i < 1 + GameSetup.numOtherBalls; i++)
                {
                    // Each ball's move is stored as a per-step length along a unit direction, so
                    // all balls advance over the same number of steps even when they moved
                    // different distances.
                    distancesInc[i] = distances[i] / nLoops;
                    positionDiffs[i].Normalize();
                }
                // Positions are reset to the last contact position and advanced in increments.
                // Without corrections, the last step lands back on the original position; any
                // push-outs along the way carry forward into later steps.
                ball.move.position = ball.move.contact.lastPosition;
                for (i = 0; i < GameSetup.numOtherBalls; i++)
                {
                    xBalls[i].move.position = xBalls[i].move.contact.lastPosition;
                }

                float fraction = counter.dt / nLoops;

                // Check player ball
                for (int j = 0; j < nLoops; j++)
                {
                    ball.move.position = ball.move.position + distancesInc[0] * positionDiffs[0];

                    for (i = 0; i < GameSetup.numOtherBalls; i++)
                    {
                        xBalls[i].move.position = xBalls[i].move.position +
                            distancesInc[i + 1] * positionDiffs[i + 1];
                    }

                    // isPlayerBallNow tells CheckCoaster which ball is being checked, so it is
                    // true for the player ball and false for each other ball.
                    counter.isPlayerBallNow = true;
                    ball.CheckCoaster(coaster, counter);
                    for (i = 0; i < GameSetup.numOtherBalls; i++)
                    {
                        counter.isPlayerBallNow = false;
                        xBalls[i].CheckCoaster(coaster, counter);
                    }
                    // Corrections run only after every ball's CheckCoaster in this step, so each
                    // correction uses distances from the current step.
                    CheckCoasterMovements(ball);

                    for (i = 0; i < GameSetup.numOtherBalls; i++)
                    {
                        CheckCoasterMovements(xBalls[i]);
                    }
                }
            }
            return;
        }

        /// <summary>
        /// Other-balls-only version of CheckMovement. It starts the step count at 1, caps it at
        /// 100, and leaves counter.isPlayerBallNow as it was.
        /// </summary>
        public void CheckMovementOtherBallsOnly()
        {
            // Do checking of movement, avoid skipping too much
            Vector3[] positionDiffs = new Vector3[GameSetup.numOtherBalls];
            float[] distances = new float[GameSetup.numOtherBalls];
            int i;
            for (i = 0; i < GameSetup.numOtherBalls; i++)
            {
                positionDiffs[i] = xBalls[i].move.position - xBalls[i].move.contact.lastPosition;
                distances[i] = positionDiffs[i].Length();
            }

            int nLoops = 1;
            for (i = 0; i < GameSetup.numOtherBalls; i++)
            {
                int nLoops2 = (int)FMath.Ceil(distances[i] / (xBalls[i].rollinProp.radius * 0.9f));
                if (nLoops2 > nLoops) nLoops = nLoops2;
            }
            // The cap keeps a single very long move from costing more than 100 coaster checks per
            // call.
            if (nLoops > 100) nLoops = 100;

            if (nLoops > 1 & counter.timeSecsLevelPlay > 0.0f)
            {
                float[] distancesInc = new float[GameSetup.numOtherBalls];
                for (i = 0; i < GameSetup.numOtherBalls; i++)
                {
                    distancesInc[i] = distances[i] / nLoops;
                    positionDiffs[i].Normalize();
                }
                for (i = 0; i < GameSetup.numOtherBalls; i++)
                {
                    // Each ball restarts from its last contact position and is walked forward in
                    // equal increments, as in CheckMovement.
                    xBalls[i].move.position = xBalls[i].move.contact.lastPosition;
                }

                float fraction = counter.dt / nLoops;

                for (int j = 0; j < nLoops; j++)
                {
                    for (i = 0; i < GameSetup.numOtherBalls; i++)
                    {
                        xBalls[i].move.position = xBalls[i].move.position +
                            distancesInc[i] * positionDiffs[i];
                    }

                    for (i = 0; i < GameSetup.numOtherBalls; i++)
                    {
                        xBalls[i].CheckCoaster(coaster, counter);
                    }

                    for (i = 0; i < GameSetup.numOtherBalls; i++)
                    {
                        CheckCoasterMovements(xBalls[i]);
                    }
                }
            }
            return;
        }
        #endregion

        /// <summary>
        /// Ends a level as a loss. It brakes every ball, plays the finish sound, zeroes the time
        /// and level awards, fills the result texts, works out essence, then starts the fly screen
        /// and sets the loss flags last.
        /// </summary>
        public void SetLost()
        {
            counter.HelpTextsOff();
            ball.rollinProp.isForceBreakToZero = true;
            // Opponents are braked using the race's opponent count.
            for (int ii=0;ii<currentEvent.GetRaceData().numOpponents;ii++) xBalls[ii].rollinProp.isForceBreakToZero = true;
            // Play gong sound
            StopMusic();
            // Music is stopped and reinitialised before the finish sound, and isLoopMusic is
            // cleared after it starts.
            InitMusic(3);
            StartMusic();
            isLoopMusic = false;
            SoundHandler.StopAll();
            SoundHandler.PlaySound(SoundHandler.SoundType.win);
            // A loss earns no level-completion or time award and no time left.
            scoreObj.goldAwardLevelCompleted = 0;
            scoreObj.timeLeft = 0;
            scoreObj.goldAwardBeatingTime = 0;

            counter.StartInfoTextsAtFinish();
            ScreenPass.alphaAdd = -1.0f;

            string tempStr = "";
            // Only one reason is shown, in priority order: an unfinished countdown, then a star
            // target, then lava, else a generic failure. A countdown race that timed out while
            // lava also overflowed shows "time out".
            if (currentEvent.GetRaceData().isCountDown & !scoreObj.isTimeLimitCompleted)
            {
                tempStr = "time out";
            }
            else if (currentEvent.GetRaceData().starsToPick > 0)
            {
                tempStr = "stars " + scoreObj.numStarsCollected.ToString() +
                    "/" + currentEvent.GetRaceData().starsToPick.ToString();
            }
            else if (scoreObj.isLostDueToLava)
            {
                tempStr = "lava overflow";
            }
            else tempStr = "failed";
            FlyScreen.textLevelResult.SetText(tempStr);
            FlyScreen.textLevelScore.SetText("level failed");
            FlyScreen.textLevelScore.SetColor(Color.Red);

            scoreObj.isLevelCompleted = false;
            scoreObj.isUnlockedSpecialAbility = false;

            FlyScreen.textTimeScore.SetText("");
            // The time result is only marked failed when the race has a time goal (timeToBeatGold
            // at least 0); otherwise that text is left as it was.
            if (currentEvent.GetRaceData().timeToBeatGold >= 0.0f)
            {
                scoreObj.isCurrentGoldTimeGoldAward = false;
                FlyScreen.textTimeResult.SetText("failed");
            }

            FlyScreen.textStars.SetText("Pick-up " + 
                scoreObj.numStarsCollected + "/" + currentEvent.GetRaceData().starsToPickGold + ":");
            FlyScreen.textStarsScore.SetText("");
            // The star gold award can still be earned on a loss. The score text is shown and the
            // award recorded only the first time for this track, and never on a random track.
            // Unlike SetVictory, goldAwardCollected is not set here.
            if (scoreObj.numStarsCollected >= currentEvent.GetRaceData().starsToPickGold)
            {
                scoreObj.isCurrentCollectedGoldAward = true;
                FlyScreen.textStarsResult.SetText("completed");
                if (!player.IsLevelGoldStarsAwarded(currentTrack))
                {
                    if (!currentTrack.isRandom)
                    {
                        // A score above 1 reads as "stars", anything else as "star".
                        if (currentEvent.GetRaceData().starsPickedGoldScore > 1)
                            FlyScreen.textStarsScore.SetText("+" + currentEvent.GetRaceData().starsPickedGoldScore +
                                " stars");
                        else FlyScreen.textStarsScore.SetText("+" + currentEvent.GetRaceData().starsPickedGoldScore +
                            " star");
                        player.LevelGoldStarsCompleted(currentTrack);
                    }
                }
                else
                {
                    FlyScreen.textStarsScore.SetText("collected");
                }
            }
            else
            {
                scoreObj.isCurrentCollectedGoldAward = false;
                FlyScreen.textStarsResult.SetText("failed");
            }

            FlyScreen.textNextLevel.SetText("Try again or select another level");

            // Essence is computed from the final state of the player ball and the opponents.
            scoreObj.totalEssenceWonAtEventEnd = ball.updates.CalcWinEssence(currentEvent, player, ball, xBalls);

            // The fly screen starts only after every result text has been set.
            FlyScreen.InitFlyScreen();
            isVictory = false;
            isLostLevel = true;
        }

        /// <summary>
        /// Ends a level as a win. It plays the finish sound, checks and records time, RPM and speed
        /// records, updates the player's personal bests, works out the level, time and star gold
        /// awards, sums the score, and sets the win flags.
        /// </summary>
        public void SetVictory()
        {
            counter.HelpTextsOff();
            ball.rollinProp.isForceBreakToZero = true;
            // Play gong sound
            StopMusic();
            InitMusic(3);
            StartMusic();
            isLoopMusic = false;
            SoundHandler.StopAll();
            SoundHandler.PlaySound(SoundHandler.SoundType.win);
            float goldTime;
            string goldLvl, goldTimeStr;
            // -1 marks that no ball has been unlocked by this result.
            scoreObj.ballUnlocked = -1;

            counter.StartInfoTextsAtFinish();
            ScreenPass.alphaAdd = -1.0f;

            // The record check also returns the formatted current and record times used in the
            // statistics texts below.
            scoreObj.isRecordTime =
                player.CheckLevelTotalTimeForRecord(currentEvent.GetRaceData(), ball.rollinProp.levelTimeTotal,
                out goldTime, out goldLvl, out goldTimeStr);

            string goldRPMmaxStr, goldRPMmeanStr, goldspeedmaxStr, goldspeedmeanStr;
            string tempCurrentDRPMmaxStr, tempCurrentRPMmeanStr, tempCurrentSpeedMaxStr, tempCurrentSpeedMeanStr;
            // The four record flags on scoreObj and the formatted current and record values all
            // come back through the out parameters.
            bool isChange = player.CheckLevelRPMForRecord(currentEvent.GetRaceData(),
                currentTrack.rpmMaxTmp, (float)currentTrack.rpmMeanTmp,
                currentTrack.speedMaxTmp, (float)currentTrack.speedMeanTmp,
                out goldRPMmaxStr, out tempCurrentDRPMmaxStr,
                out goldRPMmeanStr, out tempCurrentRPMmeanStr,
                out goldspeedmaxStr, out tempCurrentSpeedMaxStr,
                out goldspeedmeanStr, out tempCurrentSpeedMeanStr,
                out scoreObj.isRecordRPMmax, out scoreObj.isRecordRPMMean,
                out scoreObj.isRecordSpeedMax, out scoreObj.isRecordSpeedMean);
            // Personal bests are raised independently of the level records; a tie leaves the
            // stored value unchanged.
            if (currentTrack.rpmMaxTmp > player.rpmMaxPlayer)
                player.rpmMaxPlayer = currentTrack.rpmMaxTmp;
            if (currentTrack.rpmMeanTmp > player.rpmMeanPlayer)
                player.rpmMeanPlayer = (float)currentTrack.rpmMeanTmp;
            if (currentTrack.speedMaxTmp > player.speedMaxPlayer)
                player.speedMaxPlayer = currentTrack.speedMaxTmp;
            if (currentTrack.speedMeanTmp > player.speedMeanPlayer)
                player.speedMeanPlayer = (float)currentTrack.speedMeanTmp;

            // A new record time stores the formatted time on the track and shows the new and old
            // records; otherwise the level time and the record are shown.
            if (scoreObj.isRecordTime)
            {
                currentTrack.goldTimeAwardString = goldTimeStr;
                FlyScreen.textRecordTime0.SetText("New record time for this level!");
                FlyScreen.textRecordTime1.SetText("New record: " + goldTimeStr);
                FlyScreen.textRecordTime2.SetText("Old record: " + goldLvl);
            }
            else
            {
                FlyScreen.textRecordTime0.SetText("Level statistics");
                FlyScreen.textRecordTime1.SetText("Level time: " + goldTimeStr);
                FlyScreen.textRecordTime2.SetText("Record time: " + goldLvl);
            }
            if (scoreObj.isRecordRPMmax) FlyScreen.textRecordRPMmax.SetText("New record highest RPM: " +
                tempCurrentDRPMmaxStr);
            else FlyScreen.textRecordRPMmax.SetText("Highest RPM: " + tempCurrentDRPMmaxStr +
                ". Record: " + goldRPMmaxStr);
            if (scoreObj.isRecordRPMMean) FlyScreen.textRecordRPMMean.SetText("New record mean RPM: " +
                tempCurrentRPMmeanStr);
            else FlyScreen.textRecordRPMMean.SetText("Mean RPM: " + tempCurrentRPMmeanStr +
                ". Record: " + goldRPMmeanStr);
            if (scoreObj.isRecordSpeedMax) FlyScreen.textRecordSpeedMax.SetText("New record highest speed: " +
                tempCurrentSpeedMaxStr);
            else FlyScreen.textRecordSpeedMax.SetText("Highest speed: " + tempCurrentSpeedMaxStr +
                ". Record: " + goldspeedmaxStr);
            if (scoreObj.isRecordSpeedMean) FlyScreen.textRecordSpeedMean.SetText("New record mean speed: " +
                tempCurrentSpeedMeanStr);
            else FlyScreen.textRecordSpeedMean.SetText("Mean speed: " + tempCurrentSpeedMeanStr +
                ". Record: " + goldspeedmeanStr);

            scoreObj.isLevelCompleted = true;
            // The special-ability unlock follows the event's setting on every win.
            if (currentEvent.isUnlocksSpecialAbility) scoreObj.isUnlockedSpecialAbility = true;
            else scoreObj.isUnlockedSpecialAbility = false;

            FlyScreen.textLevelResult.SetText("completed");
            FlyScreen.textLevelScore.SetText("");
            FlyScreen.textLevelScore.SetColor(Color.Gold);

            // The level-completion award is given only on an event's last race and never on a
            // random track.
            if (currentEvent.IsLastRace())
            {
                if (!currentTrack.isRandom)
                {
                    player.SetRaceEventCompleted(currentEvent);
                    scoreObj.goldAwardLevelCompleted = currentEvent.GetRaceData().starsForFirstPlace;
                }
            }

            FlyScreen.textTimeScore.SetText("");
            // & binds tighter than |, so this reads (countdown and time left at least the target)
            // or (not countdown and elapsed time at most the target). In a countdown race with
            // target 30, finishing with 35 left earns the time gold.
            if (currentEvent.GetRaceData().isCountDown & ball.rollinProp.levelTime >= currentEvent.GetRaceData().timeToBeatGold
                | !currentEvent.GetRaceData().isCountDown & ball.rollinProp.levelTime <= currentEvent.GetRaceData().timeToBeatGold)
            {
                scoreObj.isCurrentGoldTimeGoldAward = true;
                FlyScreen.textTimeResult.SetText("completed");
                // The time gold score is shown, recorded and added to goldAwardBeatingTime only
                // the first time on a non-random track; later wins show "collected".
                if (!player.IsLevelGoldTimeAwarded(currentTrack))
                {
                    if (!currentTrack.isRandom)
                    {
                        if (currentEvent.GetRaceData().scoreGoldTime > 1)
                            FlyScreen.textTimeScore.SetText("+" + currentEvent.GetRaceData().scoreGoldTime + 
                                " stars");
                        else FlyScreen.textTimeScore.SetText("+" + currentEvent.GetRaceData().scoreGoldTime +
                            " star");
                        player.LevelGoldTimeCompleted(currentTrack);

                        scoreObj.goldAwardBeatingTime = currentEvent.GetRaceData().scoreGoldTime;
                    }
                }
                else
                {
                    FlyScreen.textTimeScore.SetText("collected");
                }
            }
            else
            {
                scoreObj.isCurrentGoldTimeGoldAward = false;
                FlyScreen.textTimeResult.SetText("failed");
            }

            FlyScreen.textStars.SetText("Pick-ups " + 
                scoreObj.numStarsCollected + "/" +
                currentEvent.GetRaceData().starsToPickGold + ":");
            FlyScreen.textStarsScore.SetText("");
            // Same rule as the star award in SetLost, but here the award value is also stored in
            // goldAwardCollected for the score sum.
            if (scoreObj.numStarsCollected >= currentEvent.GetRaceData().starsToPickGold)
            {
                scoreObj.isCurrentCollectedGoldAward = true;
                FlyScreen.textStarsResult.SetText("completed");
                if (!player.IsLevelGoldStarsAwarded(currentTrack))
                {
                    if (!currentTrack.isRandom)
                    {
                        if (currentEvent.GetRaceData().starsPickedGoldScore > 1)
                            FlyScreen.textStarsScore.SetText("+" + currentEvent.GetRaceData().starsPickedGoldScore +
                                " stars");
                        else FlyScreen.textStarsScore.SetText("+" + currentEvent.GetRaceData().starsPickedGoldScore +
                            " star");
                        player.LevelGoldStarsCompleted(currentTrack);
                        scoreObj.goldAwardCollected = currentEvent.GetRaceData().starsPickedGoldScore;
                    }
                }
                else
                {
                    FlyScreen.textStarsScore.SetText("collected");
                }
            }
            else
            {
                scoreObj.isCurrentCollectedGoldAward = false;
                FlyScreen.textStarsResult.SetText("failed");
            }

            FlyScreen.InitFlyScreen();

            counter.isZoomOutEvent = false;
            // Summing runs after all three gold awards have been set.
            scoreObj.SumCurrent();

            isVictory = true;
            isLostLevel = false;
            int totalMedalsNow = player.totalStars + scoreObj.goldAwardLevelCompleted + scoreObj.goldAwardBeatingTime +
                scoreObj.goldAwardCollected;
            FlyScreen.textNextLevel.SetText("Next level: THIS NO JUICY JUICY");
        }

        /// <summary>
        /// Marks only the escape-island win and the zoom-out; it sets no result texts, awards or
        /// music.
        /// </summary>
        public void SetEscapeIslandVictory()
        {
            isEscapeIslandVictory = true;
            counter.isZoomOutEvent = true;
        }

        /// <summary>
        /// Windows Forms and its message pump need the single-threaded apartment on the main
        /// thread.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            // Check if beta-version has expired
            if (GameSetup.isBeta)
            {
                DateTime timeNow = DateTime.Now;
                DateTime timeEnd = new DateTime(2012, 1, 31);
                if (DateTime.Compare(timeNow, timeEnd) >= 0)
                {
                    MessageBox.Show("This beta-version of Rolling Coaster has expired\n" +
                        "Please download and install a newer version!\n" +
                        "Visit www.rolling-coaster.example for more information on the latest version.");
                    return;
                }
            }

            // Switches are matched case-insensitively. "fullscreen" and "windowed" set the mode
            // and stop it from being loaded from settings.
            if (args.Length > 0)
            {
                int aa = 0;
                foreach (string arg in args)
                {
                    if (arg.Equals("fullscreen", StringComparison.OrdinalIgnoreCase))
                    {
                        GameSetup.isWindowed = false;
                        GameSetup.isNoLoadWindowed = true;
                    }
                    if (arg.Equals("windowed", StringComparison.OrdinalIgnoreCase))
                    {
                        GameSetup.isWindowed = true;
                        GameSetup.isNoLoadWindowed = true;
                    }
                    // "screensize" reads the next two arguments as width and height, each raised
                    // to at least 200: "screensize 100 768" gives 200 by 768. A missing argument
                    // throws IndexOutOfRangeException and a non-number FormatException, and
                    // neither is caught here. The two numbers are then checked as switches too,
                    // but match none.
                    if (arg.Equals("screensize", StringComparison.OrdinalIgnoreCase))
                    {
                        GameSetup.fullScreenX = int.Parse(args[aa + 1]);
                        GameSetup.fullScreenY = int.Parse(args[aa + 2]);
                        if (GameSetup.fullScreenX < 200) GameSetup.fullScreenX = 200;
                        if (GameSetup.fullScreenY < 200) GameSetup.fullScreenY = 200;
                        GameSetup.isNoLoadScreenSize = true;
                        GameSetup.windowSizeX = GameSetup.fullScreenX;
                        GameSetup.windowSizeY = GameSetup.fullScreenY;
                    }
                    if (arg.Equals("debug", StringComparison.OrdinalIgnoreCase))
                    {
                        GameSetup.DEBUG = true;
                    }

                    // aa tracks the current argument's index so "screensize" can reach the values
                    // after it.
                    aa++;
                }
            }

            // The try/finally disposes the form on every exit path, including the early return
            // after a graphics failure.
            GameEngine newGame = new GameEngine();
            try
            {
                newGame.CheckGraphics();
                try
                {
                    // Window messages are pumped between start-up stages so the window stays
                    // responsive; any exception from the pump is ignored here.
                    Application.DoEvents();
                }
                catch (Exception)
                {

                }
                newGame.StartUpScreen();
                try
                {
                    Application.DoEvents();
                }
                catch (Exception)
                {

                }

                // Initializes the Graphic Device
                bool didWork = false;
                try
                {
                    // An exception is only shown in DEBUG builds. didWork stays false in any case,
                    // so the message below is shown and the program quits.
                    didWork = newGame.InitGraphics();
                }
                catch (Exception e)
                {
                    if (GameSetup.DEBUG)
                    {
                        MessageBox.Show("Error on InitGraphics:" + e.Message + "\n" + "Source: " + e.Source
                            + "\nStack: " + e.StackTrace);
                        newGame.isDieNow = true;
                    }
                }
                if (!didWork)
                {
                    MessageBox.Show("Unable to initialise graphics. Quiting application.");
                    newGame.isDieNow = true;
                    return;
                }

                LoadingScreen.InitGraphics(newGame.device);
                LoadingScreen.isDrawHelp = false;
                // In windowed mode the loading screen fades up now; in full screen it first fades
                // up after CreateGraphicsDevice.
                if (GameSetup.isWindowed) // only draw it once
                {
                    LoadingScreen.DrawScreenFadeUp(newGame.device, newGame.counter, newGame.light, newGame.camera);
                }

                try
                {
                    Application.DoEvents();
                }
                catch (Exception)
                {
                }
                try
                {
                    newGame.InitFirstStart();
                }
                catch (Exception e)
                {
                    if (GameSetup.DEBUG)
                    {
                        MessageBox.Show("Error on InitFirstStart:" + e.Message + "\n" + "Source: " + e.Source
                            + "\nStack: " + e.StackTrace);
                        newGame.isDieNow = true;
                    }
                }

                if (GameSetup.isWindowed) LoadingScreen.DrawScreen(newGame.device, newGame.counter, newGame.light, newGame.camera);
                LoadingScreen.StartSound();

                try
                {
                    Application.DoEvents();
                }
                catch (Exception)
                {
                }

                try
                {
                    newGame.CreateGraphicsDevice();
                }
                catch (Exception e)
                {
                    if (GameSetup.DEBUG)
                    {
                        MessageBox.Show("Error on CreateGraphicsDevice:" + e.Message + "\n" + "Source: " + e.Source
                            + "\nStack: " + e.StackTrace);
                        newGame.isDieNow = true;
                    }
                }

                if (GameSetup.isWindowed) LoadingScreen.DrawScreen(newGame.device, newGame.counter, newGame.light, newGame.camera);
                else LoadingScreen.DrawScreenFadeUp(newGame.device, newGame.counter, newGame.light, newGame.camera);

                try
                {
                    Application.DoEvents();
                }
                catch (Exception)
                {
                }

                // Each pass of the outer loop prepares either the menu or a level, then runs the
                // inner update and render loop until the scene changes, the form closes, or
                // isDieNow is set.
                while (!GameMenu.isExit & newGame.Created & !newGame.isDieNow)
                {
                    // Memory is collected between scenes, where the pause is hidden behind the
                    // loading screen.
                    GC.Collect();

                    // Cleared so the inner loop runs until something asks for a scene change
                    // again.
                    newGame.isChangeRenderLoop = false;

                    if (newGame.isMenuMode)
                    {
                        LoadingScreen.isDrawHelp = false;
                        // The logo is swapped and faded up only after the first play of the
                        // session.
                        if (GameSetup.timesPlayedThisSession > 0)
                        {
                            LoadingScreen.ChangeBaseLogo(newGame.device);
                            LoadingScreen.DrawScreenFadeUp(newGame.device, newGame.counter, newGame.light, newGame.camera);
                        }
                        try
                        {
                            newGame.InitMenuStart();
                        }
                        catch (Exception e)
                        {
                            if (GameSetup.DEBUG)
                            {
                                MessageBox.Show("Error on InitMenuStart:" + e.Message + "\n" + "Source: " + e.Source
                                    + "\nStack: " + e.StackTrace);
                                newGame.isDieNow = true;
                            }
                        }
                    }
                    else
                    {
                        LoadingScreen.isDrawHelp = false;
                        LoadingScreen.ChangeBaseLogo(newGame.device);
                        LoadingScreen.DrawScreenFadeUp(newGame.device, newGame.counter, newGame.light, newGame.camera);
                        try
                        {
                            newGame.InitLevelStart();
                        }
                        catch (Exception e)
                        {
                            if (GameSetup.DEBUG)
                            {
                                MessageBox.Show("Error on InitLevelStart:" + e.Message + "\n" + "Source: " + e.Source
                                    + "\nStack: " + e.StackTrace);
                                newGame.isDieNow = true;
                            }
                        }
                    }

                    try
                    {
                        Application.DoEvents();
                    }
                    catch (Exception e)
                    {
                        if (GameSetup.DEBUG)
                        {
                            MessageBox.Show("Error on DoEvents:" + e.Message + "\n" + "Source: " + e.Source
                                + "\nStack: " + e.StackTrace);
                            newGame.isDieNow = true;
                        }
                    }

                    GameSetup.timesPlayedThisSession++;

                    // Startup of game
                    newGame.counter.StartCounter();

                    LoadingScreen.DrawScreenFadeAway(newGame.device, newGame.counter, newGame.light, newGame.camera);
                    LoadingScreen.ResetLogoDrawingNum();
                    // The intro unblanks from black over 3 seconds; every other scene unblanks
                    // over 1 second.
                    if (newGame.isIntro)
                        newGame.blanker.StartUnblanking(newGame.counter, 3.0f, new ColorValue(0.0f, 0.0f, 0.0f));
                    else
                        newGame.blanker.StartUnblanking(newGame.counter, 1.0f);
                    LoadingScreen.isStartup = false;

                    // Each frame updates the world, checks the form state, renders and pumps
                    // messages. It leaves the loop after each stage if isDieNow is set, and after
                    // the update if isChangeRenderLoop is set, returning to the outer loop to
                    // prepare the next scene.
                    while (newGame.Created)
                    {
                        newGame.UpdateWorld();

                        if (newGame.isChangeRenderLoop | newGame.isDieNow)
                        {
                            break;
                        }

                        newGame.CheckDevFormState();

                        if (newGame.isDieNow)
                        {
                            break;
                        }

                        try
                        {
                            newGame.Render();
                        }
                        catch (Exception e)
                        {
                            if (GameSetup.DEBUG)
                            {
                                MessageBox.Show("Error on Render:" + e.Message + "\n" + "Source: " + e.Source
                                    + "\nStack: " + e.StackTrace);
                                newGame.isDieNow = true;
                            }
                        }

                        if (newGame.isDieNow)
                        {
                            break;
                        }
                        try {
                            if (!newGame.isDieNow & newGame.Created) Application.DoEvents();
                        }
                        catch (Exception e) {
                            if (GameSetup.DEBUG)
                            {
                                MessageBox.Show("Error on DoEvents:" + e.Message + "\n" + "Source: " + e.Source
                                    + "\nStack: " + e.StackTrace);
                                newGame.isDieNow = true;
                            }
                        }
                    }
                    // A closed form or isDieNow ends the program; a scene change alone goes round
                    // the outer loop again.
                    if (!newGame.Created | newGame.isDieNow)
                    {
                        break;
                    }

                    GC.Collect();
                }
                // The device is released with null event arguments before the form is disposed in
                // the finally block.
                newGame.OnDestroyDevice(newGame.device, null);
            }
            finally
            {
                if (newGame != null) newGame.Dispose();
            }
        }
    }
}
