/*
 * Turns the player ball's state each frame into sound levels, pitches, camera moves and camera
 * shake, and turns every ball's track progress into a race fraction. CheckBallForWaterSplash sets
 * ball.move.isInWater, which DoSounds later reads to lower pitches, and it latches isWaterSplash
 * so a splash sounds once per entry. CalcBallsPositionOnCoaster writes coasterPosition for the
 * player ball and for each of the first numOtherBalls entries of xBalls. MoveCamera chooses one of
 * three camera modes. DoSounds reads one-shot contact flags from the physics and clears those for
 * bounces, railing hits and rubbing once it has used them.
 */
using System;
using System.Drawing.Imaging;
using System.Windows.Forms;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;
using Microsoft.DirectX.DirectSound;
using Microsoft.DirectX.DirectInput;

namespace RollinCoaster {
	public partial class GameEngine : System.Windows.Forms.Form {

		/// <summary>
		/// The ball touches the water once its centre is less than one radius above waterHeight.
		/// The isWaterSplash latch lets the entry sound play once, and it stays set until the ball
		/// leaves the water.
		/// </summary>
		public void CheckBallForWaterSplash() {
			// handle water splash
			if (ball.move.position.Y < GameSetup.waterHeight + ball.rollinProp.radius) {
				ball.move.isInWater = true;
				if (!ball.move.isWaterSplash) {
					ball.move.isWaterSplash = true;

					// The splash size depends on the downward speed measured in radii. With radius
					// 0.5, a speed below -45 gives the large splash and a speed below -10 gives
					// the small one. A gentler entry makes no splash sound at all.
					if (ball.move.speed.Y < -ball.rollinProp.radius * 90)
						SoundHandler.PlaySound(SoundHandler.SoundType.splashLarge);
					else if (ball.move.speed.Y < -ball.rollinProp.radius * 20)
						SoundHandler.PlaySound(SoundHandler.SoundType.splashSmall);

				} else {
					// After the splash, the camera's side of the water picks which loop plays. The
					// rolling-in-water loop fades toward the ball's speed as an int, while the
					// underwater ambient fades out. When the camera drops below the surface, the
					// two swap roles.
					if (camera.pos.Y > GameSetup.waterHeight) {

						if ( !SoundHandler.IsPlaying(SoundHandler.SoundType.rollingInWater) ) {
							SoundHandler.PlayLoopingSound( SoundHandler.SoundType.rollingInWater );
						}
						SoundHandler.FadeUp( SoundHandler.SoundType.rollingInWater, (int)ball.move.speed.Length(), counter.dt );

						if ( SoundHandler.IsPlaying( SoundHandler.SoundType.underwaterAmbient ) )
							SoundHandler.FadeAway( SoundHandler.SoundType.underwaterAmbient, counter.dt );

					} else {
						if (SoundHandler.IsPlaying(SoundHandler.SoundType.rollingInWater))
							SoundHandler.FadeAway( SoundHandler.SoundType.rollingInWater, counter.dt );

						if ( !SoundHandler.IsPlaying( SoundHandler.SoundType.underwaterAmbient ) ) {
							SoundHandler.PlayLoopingSound( SoundHandler.SoundType.underwaterAmbient );
						}

						// The underwater ambient always fades toward full volume 100, whatever the
						// ball's speed.
						SoundHandler.FadeUp( SoundHandler.SoundType.underwaterAmbient, 100, counter.dt );
					}
				}

			} else {
				// Clearing both flags lets the next entry splash again. The two water loops are
				// stopped at once here instead of faded.
				ball.move.isWaterSplash = false;
				ball.move.isInWater = false;
				if (SoundHandler.IsPlaying(SoundHandler.SoundType.rollingInWater)) SoundHandler.Stop(SoundHandler.SoundType.rollingInWater);
				if ( SoundHandler.IsPlaying( SoundHandler.SoundType.underwaterAmbient ) ) SoundHandler.Stop( SoundHandler.SoundType.underwaterAmbient );
			}
		}
		/// <summary>
		/// Progress is (lapCount*nSegments + segmentNum + xF/nZ) / (nSegments-1 + laps*nSegments).
		/// For example, with 10 segments and one lap, laps becomes 0, and a ball halfway through
		/// segment 4 gets 4.5/9 = 0.5. With two laps the denominator is 19, and a completed lap
		/// adds 10 to the numerator.
		/// </summary>
		public void CalcBallsPositionOnCoaster() {
			// convert the balls position in the world to a position in the coaster
			float laps = currentEvent.GetRaceData().laps-1;
			// A race reporting 0 laps would make laps -1 and shrink the denominator, so it is held
			// at 0.
			if (laps < 0) laps = 0;

			// xF is the position along the current coaster segment
			float xF = ball.ride.zf + ball.ride.closestZ;

			// using xF, choose the segment that it's closest to... should be between 0 and 1
			float pos = (ball.lapCount * coaster.nSegments + ball.ride.segmentNum + xF / (coaster.segments[ball.ride.segmentNum].nZ))
				/ (coaster.nSegments - 1 + laps * coaster.nSegments); // move smoothly along, the last coaster segment is shared with the first

			// save this
			ball.coasterPosition = pos;

			// do the same for the others
			for (int i = 0; i < GameSetup.numOtherBalls; i++) {
				// The other balls use the same laps denominator as the player, so all positions
				// are on one scale and can be compared for ranking.
				xF = xBalls[i].ride.zf + xBalls[i].ride.closestZ;
				pos = (xBalls[i].lapCount * coaster.nSegments + xBalls[i].ride.segmentNum + xF / (coaster.segments[xBalls[i].ride.segmentNum].nZ))
					/ (coaster.nSegments - 1 + laps * coaster.nSegments);
				xBalls[i].coasterPosition = pos;
			}
		}
		/// <summary>
		/// Runs only for a player ball, and does nothing after a win or loss. The modes are checked
		/// in order of priority: the zoom-out event first, then the level-start zoom-in, and
		/// otherwise following the ball.
		/// </summary>
		public void MoveCamera() {
			// pan camera
			if (GameSetup.isPlayerBall) {
				if (!(isLostLevel | isVictory)) {
					if (counter.isZoomOutEvent) {

						// zoom out at start of level or when a player dies
						Vector3 focusPoint = currentTrack.Map2Level( new Vector3( 128, 0, 128 ) );
						// When lava is both drawn and in use, the focus point is lifted to the
						// lava surface at that spot.
						if (GameSetup.isDrawLava & LavaMap.isUseLava) focusPoint.Y = lava.Height( currentTrack, focusPoint.X, focusPoint.Z, counter );

						camera.FollowBallLookAtPoint( focusPoint, ball, lava, currentTrack, counter, light, isEscapeIslandVictory, blanker );

						// When the timer reaches zoomOutTimeLength, the event flag is cleared.
						// This makes the unmasking start exactly once.
						counter.zoomOutTimer += counter.dtTrue; // not paused during zoom out
						if (counter.zoomOutTimer >= counter.zoomOutTimeLength) {
							counter.isZoomOutEvent = false;

							// restart unmasking
							wideScreenMask.StartUnmasking( counter );
						}

					} else if (isLevelStart) {

						// zoom in at start of level
						bool isStartCountdownEvent = counter.startCountdown < 0.5f & counter.isStartCountdown;
						// isStartCountdownEvent is true only while the start countdown runs with
						// under 0.5 seconds left. Once ZoomInAtLevelStart reports true, clearing
						// isLevelStart hands the camera to follow mode from the next frame on.
						bool isZoomedIn = camera.ZoomInAtLevelStart( ball, groundMap, counter, coaster, isStartCountdownEvent );
						if ( isZoomedIn ) {
							isLevelStart = false;
						}

					} else {

						bool isLookBehind = false;
						// The camera looks behind when the current segment turns more than 3.14
						// radians, which is just under pi.
						if (coaster.segments[ball.ride.segmentNum].radAngle > 3.14f) isLookBehind = true;
						// The next segment is checked only when segmentNum+1 < Length-1. So the
						// last array entry is never inspected as the next segment.
						if (ball.ride.segmentNum+1 < coaster.segments.Length-1) {
							if (coaster.segments[ball.ride.segmentNum+1].radAngle > 3.14f) isLookBehind = true;
						}

						// follow behind player
						camera.FollowPlayerBall( ball, isLookBehind, lava, currentTrack, counter.dt, counter, light, blanker );

					}
				}
			}
		}
		/// <summary>
		/// Called once per frame. Most loops are retriggered only when IsPlaying reports them
		/// stopped, then steered with SetFreq, Volume, FadeUp and FadeAway.
		/// </summary>
		public void DoSounds() {
			// UPDATE SOUNDS FOR PLAYER BALL

			// did we hit other ball?
			if (ball.move.contact.isImpactOtherBall) {
				// The impact pitch is random in 43000 to 44999, since the upper bound of Next is
				// exclusive. The volume is set after playback starts.
				SoundHandler.SetFreq( SoundHandler.SoundType.impact, rand.Next(43000, 45000) );
				SoundHandler.PlaySound( SoundHandler.SoundType.impact );
				SoundHandler.Volume( SoundHandler.SoundType.impact, 60 );

				camera.Quake( 0.5f, 4 );
				camera.QuakeButtons( 0.5f, 0.5f );
			}

			// did we hit the ground?
			float inAirRatio = 0;
			if (ball.ride.isOnSurface) {
				// rollingRatio reaches 1 once mixing is 1/3 or more. inAirRatio is 1 - mixing,
				// capped at 1, and it also scales the friction sound further down.
				float rollingRatio = ball.ride.mixing * 3;
				if (rollingRatio > 1) rollingRatio = 1;
				inAirRatio = 1 - ball.ride.mixing;
				if (inAirRatio > 1) inAirRatio = 1;

				// Speed is expressed as a percentage of 80. A speed of 40 gives 50, which the
				// slow-down cuts to 15.
				float val = (ball.move.speed.Length() / 80 * 100);
				if (counter.isTimeSlowDown) val *= 0.3f;
				
				float rollingSnowVol = val * rollingRatio * 6;
				// Any small but non-zero snow volume is lifted to 5. With val 50 and rollingRatio
				// 1, the result of 300 is capped to 100.
				if (rollingSnowVol > 0.1f && rollingSnowVol < 5) rollingSnowVol = 5;
				int rollingSnowVolVal = (int)rollingSnowVol;
				if (rollingSnowVolVal > 100) rollingSnowVolVal = 100;
				// The 0.1 term keeps 10% of the rolling sound even when inAirRatio is 0.
				int rollingSnd = (int)(val * (inAirRatio * 0.9f + 0.1f));
				if (rollingSnd > 100) rollingSnd = 100;
				// An angular speed of 200 maps to 100000 and to 44100. The marbleRoll sound takes
				// rollingSnowFreq and rollingSnd, while snow takes rollingSndFreq and
				// rollingSnowVolVal.
				int rollingSnowFreq = (int)((ball.move.angularVel.Length() / 200 * 100000) );
				int rollingSndFreq = (int)((ball.move.angularVel.Length() / 200 * 44100) );

				if (rollingSnowFreq < 30000) rollingSnowFreq = 30000;
				if (rollingSndFreq < 15000) rollingSndFreq = 15000;
				// check texture type to change freq
				int iBallOn = -1;
				// The surface is found by matching the segment's first texture name against
				// "coaster/" plus each main filename. iBallOn stays -1 when nothing matches, which
				// leaves the values unadjusted.
				for (int i=0; i<RandomCoasterData.SurfaceType.mainFilenames.Length; i++) {
					if (coaster.segments[ball.ride.segmentNum].textureFilenames[0] ==
						"coaster/" + RandomCoasterData.SurfaceType.mainFilenames[i]) {
						iBallOn = i;
						break;
					}
				}
				if (iBallOn == 3 | iBallOn == 8) {
					rollingSnowFreq = (int)(rollingSnowFreq * 1.5f);
					rollingSnd /= 2;
				} else if (iBallOn == 7) {
					rollingSnowFreq = (int)(rollingSnowFreq * 0.5f);
					rollingSnd = (int)(rollingSnd * 0.8f);
				} else if (iBallOn == 1) {
					rollingSnowFreq = (int)(rollingSnowFreq * 0.8f);
				} else if (iBallOn == 0 | iBallOn == 4) {
					rollingSnowFreq = (int)(rollingSnowFreq * 1.3f);
					rollingSnd = (int)(rollingSnd * 0.9f);
				}

				// Water halves the pitch and the slow-down divides it by 3. Both can apply
				// together, dividing it by 6.
				if (ball.move.isInWater) rollingSnowFreq /= 2;
				
				if (counter.isTimeSlowDown) rollingSnowFreq /= 3;

				// play the sounds
				if (rollingSnd <=0) SoundHandler.FadeAway( SoundHandler.SoundType.marbleRoll, counter.dt/2 );
				else {
					// marbleRoll is played only when rollingSnd is above 0. Snow, below, needs a
					// volume above 20.
					SoundHandler.SetFreq( SoundHandler.SoundType.marbleRoll, rollingSnowFreq );
					SoundHandler.FadeUp( SoundHandler.SoundType.marbleRoll, rollingSnd, counter.dt/2 );
					if ( !SoundHandler.IsPlaying( SoundHandler.SoundType.marbleRoll ) ) SoundHandler.PlaySound( SoundHandler.SoundType.marbleRoll );
				}
				if (rollingSnowVolVal <=20) SoundHandler.FadeAway( SoundHandler.SoundType.snow, counter.dt/2 );
				else {
					SoundHandler.SetFreq( SoundHandler.SoundType.snow, rollingSndFreq );
					SoundHandler.FadeUp( SoundHandler.SoundType.snow, rollingSnowVolVal, counter.dt/2 );
					if ( !SoundHandler.IsPlaying( SoundHandler.SoundType.snow ) ) SoundHandler.PlaySound( SoundHandler.SoundType.snow );
				}
			} else {
				// kill off sounds when not on ground
				SoundHandler.FadeAway( SoundHandler.SoundType.marbleRoll, counter.dt/2 );
				SoundHandler.FadeAway( SoundHandler.SoundType.snow, counter.dt/2 );
			}

			float chargeUpRatio;
			// super accel charge up
			if (ball.move.isSuperSpeedChargeUp) {
				// The shake strength rises linearly from 0 to 2 over chargeUpTime. The boost
				// charge-up below uses a factor of 5 instead.
				chargeUpRatio = 2 * (counter.timeSecsLevelPlay-ball.updates.sSpeed.startTimeLevelTime) / ball.updates.sSpeed.chargeUpTime;

				camera.Quake( 0.1f, chargeUpRatio );
				camera.QuakeButtons( 0.1f, chargeUpRatio * 0.2f );
			}
			// super acceleration
			if (ball.move.isSuperBoosting) {

				if (!SoundHandler.IsPlaying( ball.revvingSoundType )) SoundHandler.PlayLoopingSound( ball.revvingSoundType );
				SoundHandler.FadeUp( ball.revvingSoundType, ball.revvingSoundVolume, counter.dtTrue );

				// An angular speed of 125 gives 57000. In water, or during the slow-down, each
				// condition multiplies it by 0.7, so water alone gives 39900.
				int rollingSnowFreq = (int)(ball.move.angularVel.Length()/125*45000+12000);
				// lower pitch in water
				if (ball.move.isInWater) rollingSnowFreq = (int)(rollingSnowFreq * 0.7f);
				if (counter.isTimeSlowDown) rollingSnowFreq = (int)(rollingSnowFreq * 0.7f);
				SoundHandler.SetFreq( ball.revvingSoundType, rollingSnowFreq );

				// At angular speed 50 the ratio is 0.4 plus a base of 1.5, giving 1.9.
				float cameraQuakeRatio = Math.Max( 0, (ball.move.angularVel.Length() / 100 - 0.1f) * 1 );
				cameraQuakeRatio += 1.5f;
				camera.Quake( 0.1f, cameraQuakeRatio );
				camera.QuakeButtons( 0.1f, cameraQuakeRatio * 0.2f );
			}
			// super boost charge up
			if (ball.move.isSuperBoostChargeUp) {
				chargeUpRatio = 5 * (counter.timeSecsLevelPlay-ball.updates.sBoost.startTimeLevelTime) / ball.updates.sBoost.chargeUpTime;

				camera.Quake( 0.1f, chargeUpRatio );
				camera.QuakeButtons( 0.1f, chargeUpRatio * 0.2f );
			}
			// super boost
			if (ball.move.isSpeedBoosting) {

				if (!SoundHandler.IsPlaying( ball.revvingSoundType )) SoundHandler.PlayLoopingSound( ball.revvingSoundType );
				SoundHandler.FadeUp( ball.revvingSoundType, ball.revvingSoundVolume, counter.dtTrue );

				int rollingSnowFreq = (int)(ball.move.angularVel.Length()/125*45000+12000);
				// lower pitch in water
				if (ball.move.isInWater) rollingSnowFreq = (int)(rollingSnowFreq * 0.7f);
				if (counter.isTimeSlowDown) rollingSnowFreq = (int)(rollingSnowFreq * 0.7f);
				SoundHandler.SetFreq( ball.revvingSoundType, rollingSnowFreq );
				SoundHandler.SetBalance( ball.revvingSoundType, 0 );

				// This ratio has no base and a factor of 2. At angular speed 50 it gives 0.8.
				float cameraQuakeRatio = Math.Max( 0, (ball.move.angularVel.Length() / 100 - 0.1f) * 2 );
				camera.Quake( 0.1f, cameraQuakeRatio );
				camera.QuakeButtons( 0.1f, cameraQuakeRatio * 0.2f );

				// While boosting with energy under 0.01, the nostart sound is triggered again
				// every frame.
				if (ball.rollinProp.energy < 0.01f) {
					SoundHandler.Volume( SoundHandler.SoundType.nostart, 45 );
					SoundHandler.PlaySound( SoundHandler.SoundType.nostart );
				}

			} else {
				// kill revving sound
				SoundHandler.FadeAway( ball.revvingSoundType, counter.dt );
			}

			// super stickiness, play one time
			if ( ball.move.isSuperSticking ) {
				// The suction sound plays from the start again whenever sticking continues after
				// it has finished.
				if (!SoundHandler.IsPlaying( SoundHandler.SoundType.suction )) {
					SoundHandler.PlaySound( SoundHandler.SoundType.suction );
					SoundHandler.Volume( SoundHandler.SoundType.suction, 100 );
				}
			}
			if ( ball.move.isSuperTracting ) {
				if (!SoundHandler.IsPlaying( SoundHandler.SoundType.supertracting )) {
					SoundHandler.PlayLoopingSound( SoundHandler.SoundType.supertracting );
				}
				// The fade rate is 0.4 times dt, so this loop changes volume more slowly than the
				// others.
				SoundHandler.FadeUp( SoundHandler.SoundType.supertracting, 40, counter.dt * 0.4f );

			} else if (SoundHandler.IsPlaying( SoundHandler.SoundType.supertracting ) ) {
				SoundHandler.FadeAway( SoundHandler.SoundType.supertracting, counter.dt * 0.4f );
			}

			// sliding along a loop... this is friction
			if (ball.ride.isOnSurface) {
				// The sliding sound needs val above 5. With inAirRatio 1, that means friction
				// above a third of FfricMax.
				float val = ball.move.Ffric.Length() / ball.move.FfricMax * 15 * inAirRatio;
				if (val > 5) {
					// The slow-down and water each halve the pitch, so together they give 11025.
					int freq = 44100;
					if (counter.isTimeSlowDown) freq /= 2;
					if (ball.move.isInWater) freq /= 2;
					SoundHandler.SetFreq( SoundHandler.SoundType.sliding, freq );
					SoundHandler.FadeUp( SoundHandler.SoundType.sliding, (int)val, counter.dt );
					if ( !SoundHandler.IsPlaying( SoundHandler.SoundType.sliding ) ) {
						SoundHandler.PlayLoopingSound( SoundHandler.SoundType.sliding );
					}
				} else {
					SoundHandler.FadeAway( SoundHandler.SoundType.sliding, counter.dt );
				}
			} else {
				SoundHandler.FadeAway( SoundHandler.SoundType.sliding, counter.dt );
			}

			// play swooshing sound as we approach vel max
			if (!isLevelStart) {
				float speed = ball.move.speed.Length();
				// At half of maxSpeed, the volume is 105 and the frequency is 98000. Under water
				// the wind fades, but its pitch is still set and its loop kept running.
				float ratio = speed / ball.rollinProp.maxSpeed * 100 * 2 + 5;
				if (light.isUnderWater)	SoundHandler.FadeAway( SoundHandler.SoundType.speedWind, counter.dt );
				else SoundHandler.Volume( SoundHandler.SoundType.speedWind, ratio );
				int freqAdd = (int)(speed / ball.rollinProp.maxSpeed * 100000) + 48000;
				SoundHandler.SetFreq( SoundHandler.SoundType.speedWind, freqAdd );
				if ( !SoundHandler.IsPlaying( SoundHandler.SoundType.speedWind ) ) SoundHandler.PlayLoopingSound( SoundHandler.SoundType.speedWind );
			}

			// see if a bounce just occurred
			if (ball.move.contact.isSBounce) {
				// The flag is cleared even for bounces of 0.01 or less. So each bounce is heard at
				// most once, and weak ones not at all.
				if (ball.move.contact.sBounce > 0.01f) {

					int r = 40000 + rand.Next(10000);
					if (counter.isTimeSlowDown) r /= 2;
					if (ball.move.isInWater) r /= 2;
					SoundHandler.SetFreq( SoundHandler.SoundType.bounce, r );
					SoundHandler.Volume( SoundHandler.SoundType.bounce, ball.move.contact.sBounce*100*1.5f + 10 );
					SoundHandler.PlaySound( SoundHandler.SoundType.bounce );
					camera.Quake( 0.5f, ball.move.contact.sBounce*10 );
					camera.QuakeButtons( 0.5f, ball.move.contact.sBounce*6 );
				}
				ball.move.contact.isSBounce = false;
			}
			// see if a bounce just occurred on the railing
			if (ball.move.contact.isSRailingBounce) {
				
				// The pitch is random in 30000 to 49999. The sound retriggers only when stopped,
				// but the shake applies on every hit.
				int r = 30000 + rand.Next(20000);
				if (counter.isTimeSlowDown) r /= 2;
				if (ball.move.isInWater) r /= 2;
				SoundHandler.SetFreq( SoundHandler.SoundType.bounceRailing, r );
				SoundHandler.Volume( SoundHandler.SoundType.bounceRailing,  ball.move.contact.sRailingBounce*100*3 + 20 );

				if ( !SoundHandler.IsPlaying( SoundHandler.SoundType.bounceRailing ) ) {
					SoundHandler.PlaySound( SoundHandler.SoundType.bounceRailing );
				}

				// The camera shake is capped at 0.5*5 + 0.1 = 2.6. The button shake has no cap.
				camera.Quake( 0.5f, Math.Min(0.5f, ball.move.contact.sRailingBounce) * 5 + 0.1f);
				camera.QuakeButtons( 0.5f, ball.move.contact.sRailingBounce*5 + 0.1f );
				ball.move.contact.isSRailingBounce = false;
			}

			// see if we are rubbing constraint on walls / railing
			if (ball.move.contact.isSRubbing & !isVictory & !isLostLevel) {
				// The scrape is silenced when the ball is almost still. Clearing isSRubbing means
				// the scrape lasts only while the physics keeps setting the flag.
				float val = ball.move.contact.sRubbing*100*3 + 20;
				if (ball.move.speed.Length() < 0.01f) val = 0;
				SoundHandler.Volume( SoundHandler.SoundType.scrape,  val );
				int r = (int)(ball.move.contact.sRubbing*100000) + 15000;
				if (counter.isTimeSlowDown) r /= 2;
				if (ball.move.isInWater) r /= 2;
				SoundHandler.SetFreq( SoundHandler.SoundType.scrape, r );
				if ( !SoundHandler.IsPlaying( SoundHandler.SoundType.scrape ) ) {
					SoundHandler.PlayLoopingSound( SoundHandler.SoundType.scrape );
				}
				ball.move.contact.isSRubbing = false;
			} else {
				SoundHandler.FadeAway( SoundHandler.SoundType.scrape, counter.dt, 10000 );
			}

			// make heart beat
			if (counter.isTimeSlowDown) {
				// The heartbeat targets 80 during the slow-down, and isWasTimeSlowDown forces it
				// to 0 afterwards.
				GameMenu.heartBeatVolumeGoal = 80;
			} else if (counter.isWasTimeSlowDown) {
				GameMenu.heartBeatVolumeGoal = 0;	// force it off
			}

			// count down and tick noises
			if (currentEvent.GetRaceData().isCountDown) {
				// In menus, info screens or end states, the ticks stop. The heartbeat is zeroed
				// unless the slow-down owns it.
				if (isInGameMenu | counter.isStartInfo | counter.isFinishInfo | isVictory | isLostLevel) {
					if ( SoundHandler.IsPlaying( SoundHandler.SoundType.ticks ) ) {
						SoundHandler.Stop( SoundHandler.SoundType.ticks );
					}
					if (!counter.isTimeSlowDown) {
						GameMenu.heartBeatVolume = 0;
					}
				} else {
					// With levelTime 15, the volume is 45 and the ratio is (30/45)^2 ≈ 0.444,
					// giving a frequency of about 65778. The heartbeat goal is (25/40)^2*100 ≈ 39.
					float vol = 60-ball.rollinProp.levelTime;
					if (vol < 0) vol = 0;
					float ratio = FMath.Sq(Math.Max( 0, (45-ball.rollinProp.levelTime) / 45 ));
					float freq = 48000 + 40000 * ratio;
					if ( !SoundHandler.IsPlaying( SoundHandler.SoundType.ticks ) ) {
						SoundHandler.PlayLoopingSound( SoundHandler.SoundType.ticks );
					}
					SoundHandler.Volume( SoundHandler.SoundType.ticks, vol );
					SoundHandler.SetFreq( SoundHandler.SoundType.ticks, (int)freq );
					if (!counter.isTimeSlowDown) {
						float ratio2 = FMath.Sq(Math.Max( 0, (40-ball.rollinProp.levelTime) / 40 ));
						GameMenu.heartBeatVolumeGoal = ratio2 * 100;
					}
				}
			}
		}
	} // end class GameEngine
} // end namespace
