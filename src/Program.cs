/*
 * Draws one complete frame for the game window and pauses drawing while the form is minimised or
 * hidden. Render first pushes per-frame camera, light and timer values into each enabled effect,
 * then clears when needed, and draws the world between BeginScene and EndScene in a fixed order:
 * sky, opaque models and terrain, transparent coaster passes around the lake surface, then
 * particle systems. It then draws the 2D overlays (race gauges, menu, blanker, widescreen mask,
 * editor and stats) and presents the back buffer. GameSetup toggles and the mode flags
 * (isMenuMode, isLevelMode, isEditorMode, isIntro) decide which steps run. OnResize sets the pause
 * flag that Render checks first.
 */
#region Using Directives

using System;
using System.Drawing;
using System.Windows.Forms;
using Microsoft.DirectX;
using Microsoft.DirectX.AudioVideoPlayback;
using Microsoft.DirectX.Direct3D;
using Microsoft.DirectX.DirectInput;
using Microsoft.DirectX.DirectSound;

#endregion Using Directives

namespace RollinCoaster
{
    public partial class GameEngine : System.Windows.Forms.Form
    {
        #region Main Render Loop

        /// <summary>
        /// The draw order below carries meaning: later draws cover earlier ones, so opaque geometry
        /// comes before transparent segments and particles, and the HUD comes last so it sits over
        /// the scene. Most objects follow the same three-step sequence of UpdateEffect,
        /// effect.CommitChanges and DrawPrimitives or DrawParticles.
        /// </summary>
        private void Render()
        {
            // Render can be called before the Direct3D device exists, so a null device means the
            // frame is skipped.
            if (device == null) return;
            // Nothing is drawn while paused, after Present has reported a lost device, or during
            // and just after a resize; isDevLost is set by the Present handler at the end of this
            // method.
            if (pause || isDevLost || isResizing || isWasResizing) return;

            #region Distant Terrain Map
            // The distant terrain effect is updated before BeginScene, like the other effect
            // updates below, so that its parameters are ready when DrawGroundMap runs later in the
            // scene.
            if (GameSetup.isDistantTerrain)
            {
                // The ground modifier flag is cleared only in the near-ground block further down,
                // after the distant map has read it. If the near ground is not drawn, for example
                // outside level mode, the flag stays set and the distant map re-uploads its
                // modifiers on every frame.
                if (groundMap.isGroundModifiersHasChanged)
                    distGroundMap.UpdateEffectGroundModifiers();
                
                // The main menu has no active race track, so the terrain is lit against menuTrack.
                // The in-game menu still shows the current race, so it uses currentTrack.
                if (isMenuMode && !isInGameMenu)
                    distGroundMap.UpdateEffect(camera, light, menuTrack);
                else
                {
                    // Only the track whose indexNum is 70640, in level mode, takes the eruption
                    // variant, which also receives lava.eruptionFrac. The same test selects the
                    // eruption path for the near ground and for the lava below.
                    if (currentEvent.GetTrack().indexNum == 70640 && isLevelMode)
                        distGroundMap.UpdateEffectErupt(camera, light, currentTrack, lava.eruptionFrac);
                    else
                        distGroundMap.UpdateEffect(camera, light, currentTrack);
                }
            }
            #endregion Distant Terrain Map

            #region Nice Effects

            // Each enabled effect gets the shared camera, light and counter here. Drawing happens
            // only after BeginScene, so these updates must stay above it.
            if (GameSetup.isDrawGrass)
                grass.UpdateEffect(camera, light, counter);

            if (GameSetup.isSnowing)
                snowing.UpdateEffect(camera, light, counter);

            if (GameSetup.isDust)
                dust.UpdateEffect(camera, light, counter);

            if (GameSetup.isSky)
                sky.UpdateEffect(camera, light, counter);

            if (GameSetup.isStars)
                stars.UpdateEffect(camera, light, counter);

            if (GameSetup.isLake)
            {
                lake.UpdateEffect(camera, light, counter);
                lakeFloor.UpdateEffect(camera, light, counter);
            }

            // The torus effect is the only one that also reads the player ball's ride, rollinProp
            // and move state, so it follows the ball. It is skipped in menu mode, matching its
            // draw call below.
            if (GameSetup.isBallTorus && !isMenuMode)
                torus.UpdateEffect(ball.ride, ball.rollinProp, ball.move, camera, light, counter);

            // The blanker and widescreen mask take their effect values only while active. Their
            // Update…ing calls near the end of the frame run on every frame, whether or not they
            // are active.
            if (blanker.isBlanking)
                blanker.UpdateEffect(camera, light, counter);

            if (wideScreenMask.isMasked)
                wideScreenMask.UpdateEffect(camera, light, counter);

            // The nested condition means the screen-pass effect is refreshed only in menu mode or
            // while the counter is showing finish information, which matches the condition on its
            // draw below.
            if (GameSetup.isScreenPass)
                if (isMenuMode || counter.isFinishInfo)
                    screenPassMenu.UpdateEffect(camera, light, counter);

            if (GameSetup.isSun)
                sun.UpdateEffect(camera, light, counter);
            #endregion Nice Effects


            // UNDERWATER FOG COLOR
            if (!GameSetup.isSky || light.isUnderWater)
            {
                // The clear uses the fog colour, so when there is no skybox, or the camera is
                // underwater, the empty background matches the colour that fog fades distant
                // geometry into. The depth value 1.0f resets every pixel to the far plane.
                device.Clear(ClearFlags.Target | ClearFlags.ZBuffer, light.fogColor.ToArgb(), 1.0f, 0);					
            }


            // Every draw call from here to EndScene must stay inside this scene block. Effect and
            // render-state changes made before it are already in place.
            device.BeginScene();

            #region Draw Skybox
            // The skybox, star particles and sun are skipped underwater, where the fog-coloured
            // clear stands in for the sky.
            if (GameSetup.isSky && !light.isUnderWater) 
                sky.DrawSky(device);
            #endregion Draw Skybox

            #region Draw Star Dust
            if (GameSetup.isStars && !light.isUnderWater) 
                stars.DrawParticles(device);
            #endregion Draw Star Dust

            #region Draw Sun
            if (GameSetup.isSun && !light.isUnderWater) 
                sun.DrawPrimitives(device, counter);
            #endregion Draw Sun

            #region Draw Water Floor
            // The lake floor has no toggle here and is drawn every frame, before the other
            // geometry that sits above it.
            lakeFloor.DrawPrimitives(device, counter);
            #endregion Draw Water Floor

            #region Draw Player's Ball
            if (GameSetup.isPlayerBall && isLevelMode)
            {
                // UpdateEffect sets the ball's shader parameters, and CommitChanges applies them
                // to the effect before DrawPrimitives uses it. Without the commit, the draw could
                // run with the previous object's values.
                ball.UpdateEffect(camera, light, counter);
                ball.effect.CommitChanges();
                ball.DrawPrimitives(device, counter);
            }
            #endregion Draw Ball	

            #region Draw Ball Env Torus
            if (GameSetup.isBallTorus && !isMenuMode)
            {
                torus.DrawPrimitives(device, counter);
            }
            #endregion Draw Ball Env Torus

            #region Draw Rail Coaster
            if (GameSetup.isCoaster)
            {
                // Opaque segments are drawn early so that they fill the depth buffer before any
                // transparent segments are blended over them. In the editor, the segment being
                // edited is drawn again by its own call.
                coaster.DrawOpaqueSegments(device, camera, light, counter, ball);
                if (isEditorMode)
                    coaster.DrawEditorSegments(editor.currentSegment, device, camera, light, counter);
            }
            #endregion Draw Rail Coaster

            #region Draw Other Balls
            if (GameSetup.isOtherBalls)
            {
                // The loop indexes xBalls up to GameSetup.numOtherBalls, so the array must hold at
                // least that many balls. Each ball gets its own update and commit because they
                // share the draw sequence used for the player's ball.
                for (int ballIndex = 0; ballIndex < GameSetup.numOtherBalls; ballIndex++)
                {
                    xBalls[ballIndex].UpdateEffect(camera, light, counter);
                    xBalls[ballIndex].effect.CommitChanges();
                    xBalls[ballIndex].DrawPrimitives(device, counter);
                }
            }
            #endregion Draw Other Balls

            #region Draw Distant Ground
            if (GameSetup.isDistantTerrain)
            {
                distGroundMap.DrawGroundMap(device, counter);
            }
            #endregion Draw Distant Ground

            #region Draw Ground
            if (GameSetup.isDrawGround && isLevelMode)
            {
                // Ground modifiers are re-uploaded once per change: the flag is cleared right
                // after the upload, and the distant map above has already seen it in this frame.
                if (groundMap.isGroundModifiersHasChanged)
                {
                    groundMap.UpdateEffectGroundModifiers();
                    groundMap.isGroundModifiersHasChanged = false;
                }
                if (currentEvent.GetTrack().indexNum == 70640 && isLevelMode)
                    groundMap.UpdateEffectErupt(camera, light, currentTrack, lava.eruptionFrac);
                else
                    groundMap.UpdateEffect(camera, light, currentTrack);
                
                // The ground draws through its sub-grid's effect, so that effect is the one whose
                // changes must be committed before DrawGroundMap.
                groundMap.subGrid.effect.CommitChanges();
                groundMap.DrawGroundMap(device, counter);
            }
            #endregion Draw Ground

            #region Draw Lava
            // Lava is drawn only when its fraction is above 0.1 and both the setup toggle and the
            // LavaMap static switch are on. Smaller fractions are skipped entirely rather than
            // drawn faint.
            if (lava.lavaFraction > 0.1f && GameSetup.isDrawLava && LavaMap.isUseLava)
            {
                if (currentEvent.GetTrack().indexNum == 70640 && isLevelMode)
                    lava.UpdateEffectErupt(camera, counter, light, currentEvent.GetTrack());
                else
                {
                    // Outside level mode there is no race track in use, so the lava is shaded
                    // against menuTrack, just as the distant terrain is in the menu.
                    if (isLevelMode)
                        lava.UpdateEffect(camera, counter, light, currentEvent.GetTrack());
                    else
                        lava.UpdateEffect(camera, counter, light, menuTrack);
                }
                lava.subGrid.effect.CommitChanges();
                lava.DrawGroundMap(device, counter);
            }
            #endregion Draw Lava

            #region Draw Grass
            if (GameSetup.isDrawGrass)
                grass.DrawSubGrid(device, counter);
            #endregion Draw Grass

            #region Draw PowerUps
            if (GameSetup.isPowerUps)
            {
                // Every entry in powerUps is visited, and only those that are both visible and
                // alive are updated and drawn. Picked-up or hidden ones cost nothing beyond the
                // test.
                for (int powerUpsIndex = 0; powerUpsIndex < powerUps.Length; powerUpsIndex++)
                {
                    if (powerUps[powerUpsIndex].isVisible && powerUps[powerUpsIndex].isAlive)
                    {
                        powerUps[powerUpsIndex].UpdateEffect(camera, light, counter);
                        powerUps[powerUpsIndex].effect.CommitChanges();
                        powerUps[powerUpsIndex].DrawPrimitives(device,counter);
                    }
                }
            }
            #endregion Draw PowerUps


            #region Draw Transparent Segments

            // Transparent segments are drawn in two passes with opposite culling. With Direct3D's
            // default clockwise front faces, culling clockwise first draws the back faces, and the
            // counter-clockwise pass then draws the front faces, so the far side of each
            // see-through segment is blended before the near side.
            if (GameSetup.isCoaster)
            {
                // Before the lake, underwater frames pass the flag pair (true, false) and frames
                // above water pass (false, true). The passes after the lake reverse the pairs and
                // set the last argument to true, so the lake surface is drawn between the two
                // groups of segment draws.
                if (light.isUnderWater)
                {
                    device.RenderState.CullMode = Cull.Clockwise;
                    coaster.DrawTransparentSegments(device, camera, light, counter, ball, true, false, false);
                }
                else
                {
                    device.RenderState.CullMode = Cull.Clockwise;
                    coaster.DrawTransparentSegments(device, camera, light, counter, ball, false, true, false);
                }

                if (light.isUnderWater)
                {
                    device.RenderState.CullMode = Cull.CounterClockwise;
                    coaster.DrawTransparentSegments(device, camera, light, counter, ball, true, false, false);
                }
                else
                {
                    device.RenderState.CullMode = Cull.CounterClockwise;
                    coaster.DrawTransparentSegments(device, camera, light, counter, ball, false, true, false);

                }
            }
            #endregion Draw Transparent Segments

            #region Draw Lake
            if (GameSetup.isLake)
            {
                // The lake surface is drawn with culling off so that it shows from above and from
                // below. Culling is then put back to CounterClockwise, Direct3D's default, which
                // later draws assume.
                device.RenderState.CullMode = Cull.None;
                lake.DrawPrimitives(device, counter);
                device.RenderState.CullMode = Cull.CounterClockwise;
            }
            #endregion Draw Lake

            #region Draw Underwater Coaster Segments
            if (GameSetup.isCoaster)
            {

                // This repeats the back-then-front culling order used above, with the flag pairs
                // reversed from the pre-lake passes and the last argument set to true.
                if (light.isUnderWater)
                {
                    device.RenderState.CullMode = Cull.Clockwise;
                    coaster.DrawTransparentSegments(device, camera, light, counter, ball, false, true, true);
                }
                else
                {
                    device.RenderState.CullMode = Cull.Clockwise;
                    coaster.DrawTransparentSegments(device, camera, light, counter, ball, true, false, true);
                }

                if (light.isUnderWater)
                {
                    device.RenderState.CullMode = Cull.CounterClockwise;
                    coaster.DrawTransparentSegments(device, camera, light, counter, ball, false, true, true);
                }
                else
                {
                    device.RenderState.CullMode = Cull.CounterClockwise;
                    coaster.DrawTransparentSegments(device, camera, light, counter, ball, true, false, true);
                }
            }
            #endregion Draw Underwater Coaster Segments

            #region Draw Snow
            // Snow is not drawn underwater, matching the sky, stars and sun.
            if (GameSetup.isSnowing && !light.isUnderWater)
                snowing.DrawParticles(device);
            #endregion Draw Snow

            #region Draw Volcano
            // Only the stones and smoke depend on isVolcanoSmoke. The power-up sparks and reactor
            // particles that follow sit inside the Draw Volcano region but outside this if, so
            // they have their own conditions.
            if (GameSetup.isVolcanoSmoke)
            {
                volcanoStones.UpdateEffect(camera, light, counter);
                volcanoStones.effect.CommitChanges();
                volcanoStones.DrawParticles(device, counter);
                // The smoke takes the camera and light per call together with currentCourse,
                // instead of using the update-and-commit sequence the other particle systems use.
                volcanoSmoke.DrawParticles(device, camera, light, counter, currentCourse);
            }

            #region Draw PowerUps Sparks
            if (GameSetup.isPowerUps)
            {
                pickupSparks.UpdateEffect(camera, light, counter);
                pickupSparks.effect.CommitChanges();
                pickupSparks.DrawParticles(device, counter);
            }
            #endregion Draw PowerUps Sparks

            #region Draw Reactor Particles
            // The four reactor particle systems are drawn whenever either the player's ball or the
            // other balls are enabled. Each one updates and commits its own effect before drawing,
            // because the parameters are per system.
            if (GameSetup.isPlayerBall || GameSetup.isOtherBalls)
            {
                reactorFire.UpdateEffect(camera, light, counter);
                reactorFire.effect.CommitChanges();
                reactorFire.DrawParticles(device, counter);

                reactorWind.UpdateEffect(camera, light, counter);
                reactorWind.effect.CommitChanges();
                reactorWind.DrawParticles(device, counter);

                reactorWater.UpdateEffect(camera, light, counter);
                reactorWater.effect.CommitChanges();
                reactorWater.DrawParticles(device, counter);

                reactorEarth.UpdateEffect(camera, light, counter);
                reactorEarth.effect.CommitChanges();
                reactorEarth.DrawParticles(device, counter);
            }
            #endregion Draw Reactor Particles
            #endregion Draw Volcano

            #region Draw Crowd Elementals
            if (GameSetup.isCrowdElementals)
            {
                // Crowd elementals are drawn through a static method, with no instance field on
                // this form.
                Elemental.DrawElementals(device, camera, light, counter);
            }
            #endregion Draw Crowd Elementals

            #region Draw Dust
            if (GameSetup.isDust)
                dust.DrawParticles(device, counter);
            #endregion Draw Dust

            #region Draw Rail Sparks
            if (GameSetup.isRailsparks)
            {
                railsparks.UpdateEffect(camera, light, counter);
                railsparks.effect.CommitChanges();
                railsparks.DrawParticles(device, counter);
            }
            #endregion Draw Rail Sparks

            #region Draw Ball Sparks
            if (GameSetup.isBallparks)
            {
                ballsparks.UpdateEffect(camera, light, counter);
                ballsparks.effect.CommitChanges();
                ballsparks.DrawParticles(device, counter);
            }
            #endregion Draw Ball Sparks

            #region Draw Bubbles
            if (GameSetup.isBubbles)
            {
                bubbles.UpdateEffect(camera, light, counter);
                // Bubbles set extra parameters after the shared UpdateEffect and before
                // CommitChanges, so both sets of values reach the draw.
                bubbles.UpdateEffectBubblesXtr();
                bubbles.effect.CommitChanges();
                bubbles.DrawParticles(device, counter);
            }
            #endregion Draw Bubbles


            // The counter is queried once per frame at this point: after all world geometry and
            // before the overlays that read its fields, such as the slide counters and countdown
            // flags. isInGameMenu is passed through with the query.
            counter.QueryCounter(true, isInGameMenu);

            #region Draw Screen Pass Effect
            // The screen-pass overlay is suppressed during the intro, even in menu mode, which
            // leaves the intro text and the press-any prompt uncovered.
            if (GameSetup.isScreenPass && !isIntro)
                if (isMenuMode || counter.isFinishInfo)
                    screenPassMenu.DrawPrimitives(device, counter);
            #endregion Draw Screen Pass Effect


            #region Display Numbers

            #region Draw Score
            // The race HUD appears only in normal play: not in the editor, not during a zoom-out
            // event, and not in menu mode. The last argument to DisplayScore is true only while
            // the race is neither won nor lost.
            if (GameSetup.isDisplayScore && !isEditorMode && !counter.isZoomOutEvent)
            {
                if (!isMenuMode)
                {
                    counter.DisplayScore(device, ball.rollinProp, joystick, ball.ride.isWrongDirection,
                        currentEvent, ball, camera, light, !isVictory && !isLostLevel);
                    
                    counter.DisplayStartStopInfo(device, camera, light, rand, scoreObj);

                    // The gauges stay visible while they slide out, and disappear once
                    // gaugeSlideOutCounter passes 1.0, when the slide is complete.
                    if (counter.gaugeSlideOutCounter <= 1.0f)
                    {
                        counter.DisplayCountdown(device, camera, light);

                        #region Gauges
                        // Gauge positions are fractions of the screen: 1.0 is the right or bottom
                        // edge, as the right-aligned gauges below show with 1.0f - size. The two
                        // offsets are reused, and overwritten for each gauge in turn.
                        float gaugeOffsetX = 0.0f;
                        float gaugeOffsetY = 0.0f;

                        Matrix matrixRender = Matrix.Identity;

                        #region Base Gauges

                        #region Opponents

                        #region Position
                        if (currentEvent.GetRaceData().numOpponents > 0 && !counter.isStartInfo)
                        {
                            // The position gauge lines up its right end with the right end of the
                            // progress bar and sits above it with a gap of 5% of its own height.
                            // For example, a progress bar at offsetY 0.9 and a position bar of
                            // height 0.1 give a Y of 0.9 - 0.105 = 0.795.
                            gaugeOffsetX = progressbar.offsetX + progressbar.sizeX * 1.0f - positionBar.sizeX;
                            gaugeOffsetY = progressbar.offsetY - positionBar.sizeY * 1.05f;

                            positionBar.RenderGauge(device, matrixRender, gaugeOffsetX, gaugeOffsetY, Color.White,
                                counter, camera, light);

                            // The full place-and-leaderboard view appears only after the countdown
                            // and while the race is still running. During the countdown, the else
                            // branch below shows just the centred label.
                            if (!counter.isStartCountdown && !counter.isStartInfo && GameSetup.isGauges && !isLostLevel && !isVictory)
                            {
                                #region X Of X

                                // All text heights scale with the bar. A bar height of 0.1 gives a
                                // place number of 0.065, a total of 0.01625, a label above it of
                                // 0.013 and a small caption of 0.0065, and heightTotal is then
                                // 0.078.
                                float textSize = positionBar.sizeY * 0.65f;
                                float textOutOf = textSize * 0.25f;
                                float textPosHeight = textSize * 0.2f;
                                float textOutOfHeight = textSize * 0.1f;
                                float heightTotal = textSize + textPosHeight;

                                counter.textRacePlaceNum.SetSize(textSize);
                                counter.textRacePlaceTotNum.SetSize(textOutOf);

                                counter.textRacePlaceTextPos.SetSize(textPosHeight);
                                counter.textRacePlaceTextOutOf.SetSize(textOutOfHeight);

                                //PLACE NUMBER
                                float textPlaceWidth = counter.textRacePlaceNum.sizeX + counter.textRacePlaceTotNum.sizeX;

                                // Despite its name, textPosXStart holds a vertical position. It
                                // centres the label-plus-number block in the bar's height: with
                                // offsetY 0.795, sizeY 0.1 and heightTotal 0.078, it starts at
                                // 0.795 + 0.011 = 0.806.
                                float textPosXStart = positionBar.offsetY + (positionBar.sizeY - heightTotal) * 0.5f;
                                float textPosX = positionBar.offsetX + positionBar.sizeX * 0.2f;


                                // The place number's alpha is 1 minus racePlaceTextNumCounter, so
                                // a counter of 0 draws it fully opaque and 1 makes it invisible.
                                // The surrounding labels stay white.
                                Microsoft.DirectX.Direct3D.ColorValue colorPlace = new Microsoft.DirectX.Direct3D.ColorValue(1.0f, 1.0f, 1.0f,
                                    1.0f - counter.racePlaceTextNumCounter);

                                counter.textRacePlaceTextPos.DrawText(textPosX - counter.textRacePlaceTextPos.sizeX * 0.5f,
                                    textPosXStart, Color.White, textPosHeight, false, camera, light, counter, device);

                                textPosXStart = textPosXStart + counter.textRacePlaceTextPos.sizeY;
                                // The number is centred on the 20% mark using textPlaceWidth,
                                // which covers both the number and the total, so the pair is
                                // centred as one block and not the number alone.
                                textPosX = positionBar.offsetX + positionBar.sizeX * 0.2f - textPlaceWidth * 0.5f;

                                counter.textRacePlaceNum.DrawText(textPosX, textPosXStart,
                                    colorPlace, textSize, false, camera, light, counter, device);

                                textPosX = textPosX + counter.textRacePlaceNum.sizeX;
                                // The total is placed right after the number, and its bottom is
                                // aligned to 95% of the number's height, so it sits near the
                                // number's baseline.
                                textPosXStart = textPosXStart + counter.textRacePlaceNum.sizeY * 0.95f -
                                    counter.textRacePlaceTotNum.sizeY;

                                counter.textRacePlaceTotNum.DrawText(textPosX, textPosXStart,
                                    Color.White, textOutOf, false, camera, light, counter, device);

                                // The small caption is stacked directly above the total, at the
                                // same X, by moving up its own height.
                                textPosXStart = textPosXStart - counter.textRacePlaceTextOutOf.sizeY;
                                counter.textRacePlaceTextOutOf.DrawText(textPosX, textPosXStart,
                                    Color.White, textOutOfHeight, false, camera, light, counter, device);
                                #endregion Other Player

                                // The leaderboard uses the band from 40% to 80% of the bar's width
                                // for names, and right-aligns its info at 93%. The vertical space
                                // runs from the top of the label to the bottom of the place
                                // number, minus 1.3 label heights for the title.
                                float startHeightPos = counter.textRacePlaceTextPos.offsetY;
                                float startXPos = positionBar.offsetX + positionBar.sizeX * 0.4f;
                                float stopXPos = positionBar.offsetX + positionBar.sizeX * 0.93f;
                                float widthX = positionBar.offsetX + positionBar.sizeX * 0.8f - startXPos;
                                // Row count is opponents plus one, because row 0 is the player.
                                // The textOpponent arrays must hold at least this many entries.
                                int numNames = currentEvent.GetRaceData().numOpponents + 1;
                                float endYPos = counter.textRacePlaceNum.offsetY + counter.textRacePlaceNum.sizeY - startHeightPos
                                    - counter.textRacePlaceTextPos.sizeY * 1.3f;
                                float sizeEachY = endYPos / numNames;

                                // Rows are capped at 0.018 high, so a few racers don't get
                                // oversized text. For example, 0.05 of space over 4 rows gives
                                // 0.0125, which stays under the cap.
                                if (sizeEachY > 0.018f) sizeEachY = 0.018f;

                                #region Resize
                                float maxSizeX = 0.0f;
                                // This sizing pass exists to measure the widest name. If it is
                                // wider than the 40% band, the row height shrinks in proportion: a
                                // widest name of 0.5 against a band of 0.25 halves 0.018 to 0.009.
                                // The draw loop then sets the sizes again with the reduced height.
                                for (int nameIndex = 0; nameIndex < numNames; nameIndex++)
                                {
                                    counter.textOpponentNames[nameIndex].SetSize(sizeEachY);
                                    counter.textOpponentInfo[nameIndex].SetSize(sizeEachY * 0.8f);
                                    counter.textOpponentInfo2[nameIndex].SetSize(sizeEachY * 0.5f);
                                    if (counter.textOpponentNames[nameIndex].sizeX > maxSizeX)
                                        maxSizeX = counter.textOpponentNames[nameIndex].sizeX;
                                }
                                if (maxSizeX > widthX)
                                {
                                    sizeEachY = (sizeEachY * widthX / maxSizeX);
                                }
                                #endregion Resize

                                float textLeaderboardSizeY = counter.textRacePlaceTextPos.sizeY;
                                counter.textLeaderboard.SetSize(textLeaderboardSizeY);

                                // The title is measured at the label's height, and only its stored
                                // width is clamped to the band, so the centring below never pushes
                                // it left of startXPos.
                                if (counter.textLeaderboard.sizeX > widthX)
                                {
                                    counter.textLeaderboard.sizeX = widthX;
                                }

                                counter.textLeaderboard.DrawText(startXPos + (widthX - counter.textLeaderboard.sizeX) * 0.5f,
                                    startHeightPos, Color.White, textLeaderboardSizeY, false, camera, light, counter, device);

                                // Rows begin 1.3 title heights below the title's top, which leaves
                                // a gap under it.
                                startHeightPos = startHeightPos + counter.textLeaderboard.sizeY * 1.3f;


                                #region Draw Names
                                // Rows are drawn in array order but placed by
                                // leaderboardCurrentPos, which is a 1-based rank. A racer ranked 1
                                // sits at startHeightPos, and rank 3 sits two row heights lower,
                                // so rows move as places change.
                                for (int nameIndex = 0; nameIndex < numNames; nameIndex++)
                                {
                                    #region Color For Player
                                    Color playerColor = Color.White;

                                    // Only the player's own row is tinted, with the ball's current
                                    // colour converted from the Direct3D ColorValue. Opponent rows
                                    // stay white.
                                    if (nameIndex == 0)
                                    {
                                        // Get the player's ball color
                                        Microsoft.DirectX.Direct3D.ColorValue ballColor = ball.BallColor();
                                        playerColor =
                                            CommonTasks.ColorFromRGBA(ballColor.Red, ballColor.Green, ballColor.Blue, ballColor.Alpha);
                                    }
                                    #endregion Color For Player

                                    counter.textOpponentNames[nameIndex].SetSize(sizeEachY);
                                    counter.textOpponentInfo[nameIndex].SetSize(sizeEachY * 0.9f);
                                    counter.textOpponentInfo2[nameIndex].SetSize(sizeEachY * 0.7f);

                                    counter.textOpponentNames[nameIndex].DrawText(startXPos, startHeightPos +
                                        (counter.leaderboardCurrentPos[nameIndex] - 1.0f) * sizeEachY, playerColor, sizeEachY,
                                        false, camera, light, counter, device);

                                    // The info text is right-aligned to stopXPos and centred
                                    // vertically on its name row, using the offsetY the name text
                                    // took when it was just drawn.
                                    counter.textOpponentInfo[nameIndex].DrawText(
                                        stopXPos - counter.textOpponentInfo[nameIndex].sizeX,
                                        counter.textOpponentNames[nameIndex].offsetY +
                                        (counter.textOpponentNames[nameIndex].sizeY -
                                            counter.textOpponentInfo[nameIndex].sizeY) * 0.5f,
                                        playerColor, sizeEachY * 0.9f, false, camera, light, counter, device);

                                    // The second info text starts at stopXPos, just right of the
                                    // first. Its bottom is set slightly above the first info
                                    // text's bottom, by a factor of 1.1 of its own height.
                                    counter.textOpponentInfo2[nameIndex].DrawText(
                                        stopXPos,
                                        counter.textOpponentInfo[nameIndex].offsetY + counter.textOpponentInfo[nameIndex].sizeY -
                                           counter.textOpponentInfo2[nameIndex].sizeY * 1.1f,
                                        playerColor, sizeEachY * 0.7f, false, camera, light, counter, device);
                                }
                                #endregion Draw Names
                            }
                            else if (!counter.isStartInfo && GameSetup.isGauges && !isLostLevel && !isVictory)
                            {
                                // VIEW
                                #region Start View
                                counter.textRacePlaceTextPos.SetSize(positionBar.sizeY * 0.2f);

                                // During the start countdown the bar shows only this label, sized
                                // to 20% of the bar's height and centred in both directions.
                                counter.textRacePlaceTextPos.DrawText(positionBar.offsetX + 
                                    (positionBar.sizeX - counter.textRacePlaceTextPos.sizeX) * 0.5f,
                                    positionBar.offsetY + (positionBar.sizeY - counter.textRacePlaceTextPos.sizeY) * 0.5f,
                                    Color.White, positionBar.sizeY * 0.2f, false, camera, light, counter, device);
                                #endregion Start View
                            }
                        }
                        #endregion Position
                        #endregion Opponents

                        #region Laps

                        #region Color For Laps
                        Color lapsColor = Color.White;
                        #endregion Color For Laps

                        #region Position
                        // The laps gauge sits above the left end of the progress bar, with the
                        // same 5% gap as the position gauge.
                        gaugeOffsetX = progressbar.offsetX;
                        gaugeOffsetY = progressbar.offsetY - lapsBar.sizeY * 1.05f;

                        // The laps gauge appears only for races with more than one lap.
                        if (currentEvent.GetRaceData().laps > 1 && !counter.isStartInfo && GameSetup.isGauges)
                        {
                            if (counter.isStartCountdown)
                            {
                                // The slide moves the gauge down toward the bottom edge: offset is
                                // the distance to Y = 1, eased by the fourth power of the counter.
                                // A counter of 0.5 moves it 0.0625 of that distance, and 1.0 puts
                                // its top at the screen edge.
                                float offset = 1.0f - gaugeOffsetY;
                                gaugeOffsetY = gaugeOffsetY + (float)Math.Pow(counter.gaugeSlideInCounter, 4.0) * offset;
                            }
                            if (counter.gaugeSlideOutCounter > 0.0f)
                            {
                                float offset = 1.0f - gaugeOffsetY;
                                gaugeOffsetY = gaugeOffsetY + (float)Math.Pow(counter.gaugeSlideOutCounter, 4.0) * offset;
                            }
                            lapsBar.RenderGauge(device, matrixRender, gaugeOffsetX, gaugeOffsetY, Color.White, counter, camera, light);

                            #region Draw Lights
                            // Clamping to at least one lap keeps the division that follows from
                            // dividing by zero.
                            int maxLap = currentEvent.GetRaceData().laps;
                            if (maxLap < 1) maxLap = 1;

                            // Each lap light gets an equal share of the bar's width. A bar of 0.3
                            // with 3 laps gives lights 0.1 wide.
                            float sizeX = lapsBar.sizeX / maxLap;
                            lapsLightGreen.SizeX = sizeX;
                            // When the light is taller than the bar, its height is clamped, and
                            // SizeX is read back afterwards so both light textures use the width
                            // the light reports after the change.
                            if (lapsLightGreen.SizeY > lapsBar.sizeY)
                            {
                                lapsLightGreen.SizeY = lapsBar.sizeY;
                                sizeX = lapsLightGreen.SizeX;
                            }
                            lapsLightGreen.SizeX = sizeX;
                            lapsLightBlack.SizeX = sizeX;
                            // The lights are centred vertically inside the laps bar.
                            gaugeOffsetY = gaugeOffsetY + (lapsBar.SizeY - lapsLightGreen.SizeY) * 0.5f;

                            float lightPlace = lapsBar.sizeX / maxLap;

                            // Each step advances half a slot, draws the light centred there, then
                            // advances the other half. Slots of 0.1 put the centres at 0.05, 0.15
                            // and 0.25 from the bar's left edge.
                            for (int lapIndex = 0; lapIndex < maxLap; lapIndex++)
                            {
                                gaugeOffsetX = gaugeOffsetX + lightPlace * 0.5f;
                                lapsColor = Color.White;
                                // Finished laps, with an index below ball.lapCount, are green. The
                                // lap in progress is a black light tinted with counter.timeColor,
                                // and later laps are black and untinted.
                                if (lapIndex == ball.lapCount)
                                    lapsColor = counter.timeColor;

                                if (lapIndex < ball.lapCount)
                                {
                                    lapsLightGreen.RenderGauge(device, matrixRender, gaugeOffsetX - lapsLightGreen.sizeX * 0.5f,
                                        gaugeOffsetY, Color.White, counter, camera, light);
                                }
                                else
                                {
                                    lapsLightBlack.RenderGauge(device, matrixRender, gaugeOffsetX - lapsLightBlack.sizeX * 0.5f,
                                        gaugeOffsetY, lapsColor, counter, camera, light);
                                }
                                gaugeOffsetX = gaugeOffsetX + lightPlace * 0.5f;
                            }
                            #endregion Draw Lights
                        }
                        #endregion Position
                        #endregion Laps

                        #region Stars
                        // The stars gauge is centred horizontally on the screen and placed at the
                        // same height above the progress bar as the others.
                        gaugeOffsetX = (1.0f - starsBar.sizeX) * 0.5f;
                        gaugeOffsetY = progressbar.offsetY - starsBar.sizeY * 1.05f;

                        // It is shown only when more than one star, or more than one gold star,
                        // must be picked up, and it stops drawing once its own slide-out counter
                        // reaches 1.0.
                        if (((currentEvent.GetRaceData().starsToPick > 1) || (currentEvent.GetRaceData().starsToPickGold > 1))
                            && counter.starsBarSlideOutCounter < 1.0f && !counter.isStartInfo && GameSetup.isGauges)
                        {
                            // The distance to the bottom edge is computed once, before any slide
                            // is applied, and the stars bar's own slide and the shared gauge
                            // slides each add an eased share of it.
                            float offset = 1.0f - gaugeOffsetY;
                            if (counter.starsBarSlideOutCounter > 0.0f)
                            {
                                gaugeOffsetY = gaugeOffsetY + (float)Math.Pow(counter.starsBarSlideOutCounter, 4.0) * offset;
                            }

                            if (counter.isStartCountdown)
                            {
                                gaugeOffsetY = gaugeOffsetY + (float)Math.Pow(counter.gaugeSlideInCounter, 4.0) * offset;
                            }
                            if (counter.gaugeSlideOutCounter > 0.0f)
                            {
                                gaugeOffsetY = gaugeOffsetY + (float)Math.Pow(counter.gaugeSlideOutCounter, 4.0) * offset;
                            }

                            starsBar.RenderGauge(device, matrixRender, gaugeOffsetX, gaugeOffsetY, Color.White, counter, camera, light);

                            #region Text For Stars

                            // The three text lines split 90% of the bar's height 1:3:1, each
                            // centred horizontally and starting 5% below the bar's top. A bar 0.1
                            // high gives lines of 0.018, 0.054 and 0.018.
                            float textSizeY = starsBar.SizeY * 0.9f;
                            counter.textStars0.SetSize(textSizeY / 5.0f);
                            counter.textStars1.SetSize(textSizeY * 3.0f / 5.0f);
                            counter.textStars2.SetSize(textSizeY / 5.0f);

                            float startHeightPos = starsBar.offsetY + starsBar.sizeY * 0.05f;
                            counter.textStars0.DrawText(starsBar.offsetX + (starsBar.sizeX - counter.textStars0.sizeX) * 0.5f,
                                startHeightPos, Color.White, textSizeY / 5.0f, false, camera, light, counter, device);

                            startHeightPos = startHeightPos + counter.textStars0.sizeY;
                            counter.textStars1.DrawText(starsBar.offsetX + (starsBar.sizeX - counter.textStars1.sizeX) * 0.5f,
                                startHeightPos, Color.White, textSizeY * 3.0f / 5.0f, false, camera, light, counter, device);

                            startHeightPos = startHeightPos + counter.textStars1.sizeY;
                            counter.textStars2.DrawText(starsBar.offsetX + (starsBar.sizeX - counter.textStars2.sizeX) * 0.5f,
                                startHeightPos, Color.White, textSizeY / 5.0f, false, camera, light, counter, device);

                            #endregion Text For Stars
                        }
                        #endregion Stars

                        #region Ball Progress
                        // The opponents' coaster positions are copied into a new array on every
                        // frame so that DisplayProgress can place a dot for each one next to the
                        // player's position.
                        float[] opponentBarPos = new float[GameSetup.numOtherBalls];

                        for (int Index = 0; Index < GameSetup.numOtherBalls; Index++)
                        {
                            opponentBarPos[Index] = xBalls[Index].coasterPosition;
                        }
                        #endregion Ball Progress
                        #endregion Base Gauges

                        #region Game Gauges

                        #region Energy
                        #region Position
                        gaugeOffsetX = energyGauge.offsetX;

                        // The progress bar is resized to the energy gauge's width and placed
                        // directly above it. The SizeX change is stored on the progressbar object,
                        // so it is still set when it is read again.
                        progressbar.SizeX = energyGauge.sizeX;
                        gaugeOffsetY =  energyGauge.offsetY - progressbar.SizeY;
                        #endregion Position

                        #region Draw
                        if (!counter.isStartInfo && GameSetup.isGauges)
                        {
                            if (counter.isStartCountdown)
                            {
                                // This gauge slides out to the left: the offset is its X plus its
                                // width. With X at 0.3 and a width of 0.4, a counter of 1 moves it
                                // to -0.4, just beyond the left edge.
                                float offset = gaugeOffsetX + progressbar.sizeX;
                                gaugeOffsetX = gaugeOffsetX - (float)Math.Pow(counter.gaugeSlideInCounter, 4.0) * offset;
                            }
                            if (counter.gaugeSlideOutCounter > 0.0f)
                            {
                                float offset = gaugeOffsetX + progressbar.sizeX;
                                gaugeOffsetX = gaugeOffsetX - (float)Math.Pow(counter.gaugeSlideOutCounter, 4.0) * offset;
                            }
                            counter.DisplayProgress(gaugeOffsetX, gaugeOffsetY, ball.coasterPosition, opponentBarPos,
                                ball.BallColor(), progressbar, progressdot, device, camera, light, emptyTexture);
                        }
                        #endregion Draw
                        #endregion Energy

                        #region Speed
                        #region Position
                        // The energy gauge starts 60% of the way across the RPM dial, so the two
                        // overlap, and sits 1.1 of its own height above the bottom edge.
                        gaugeOffsetX = rpmGauge.offsetX + rpmGauge.sizeX * 0.6f;
                        gaugeOffsetY = 1.0f - energyGauge.SizeY * 1.1f;
                        #endregion Position

                        #region Draw
                        if (!counter.isStartInfo && GameSetup.isGauges)
                        {
                            if (counter.isStartCountdown)
                            {
                                // The offset reduces to 1 - X, so a full slide puts the gauge's
                                // left edge on the right edge of the screen. From X = 0.2, a
                                // counter of 0.5 moves it by 0.0625 × 0.8 = 0.05.
                                float offset = energyGauge.sizeX + (1.0f - (gaugeOffsetX + energyGauge.sizeX));
                                gaugeOffsetX = gaugeOffsetX + (float)Math.Pow(counter.gaugeSlideInCounter, 4.0) * offset;
                            }
                            if (counter.gaugeSlideOutCounter > 0.0f)
                            {
                                float offset = energyGauge.sizeX + (1.0f - (gaugeOffsetX + energyGauge.sizeX));
                                gaugeOffsetX = gaugeOffsetX + (float)Math.Pow(counter.gaugeSlideOutCounter, 4.0) * offset;
                            }

                            // The layering is background, then the first sparks, then the gauge,
                            // then the second sparks. This puts one spark layer behind the gauge
                            // face and one in front of it.
                            energyBack.RenderGauge(device, matrixRender, gaugeOffsetX, gaugeOffsetY, Color.White,
                                counter, camera, light);

                            #region Sparks
                            // Sparks start once startCountdown falls below 3.8. The menu uses the
                            // normal-time update instead of the in-race one.
                            if (counter.startCountdown < 3.8f)
                            {
                                if (isMenuMode)
                                    energySparks.UpdateEffectNormalTime(camera, light, counter);
                                else
                                    energySparks.UpdateEffect(camera, light, counter);

                                energySparks.effect.CommitChanges();
                                energySparks.DrawParticles(device, counter);
                            }
                            #endregion Sparks

                            energyGauge.RenderGauge(device, matrixRender, gaugeOffsetX, gaugeOffsetY, Color.White,
                                counter, camera, light);

                            #region SparksBack
                            if (counter.startCountdown < 3.8f)
                            {
                                if (isMenuMode)
                                    energySparks2.UpdateEffectNormalTime(camera, light, counter);
                                else
                                    energySparks2.UpdateEffect(camera, light, counter);
                                energySparks2.effect.CommitChanges();
                                energySparks2.DrawParticles(device, counter);
                            }
                            #endregion SparksBack
                        }
                        #endregion Draw
                        #endregion Energy

                        #region RPM Gauge
                        #region Position
                        gaugeOffsetX = 0.0f;
                        // The RPM dial is anchored in the bottom-left corner.
                        gaugeOffsetY = 1.0f - rpmGauge.sizeY;
                        #endregion Position

                        #region Draw
                        if (!counter.isStartInfo && GameSetup.isGauges)
                        {
                            float rotationAngle = 0.0f;
                            if (counter.isStartCountdown)
                            {
                                float offset = rpmGauge.sizeX + gaugeOffsetX;
                                gaugeOffsetX = gaugeOffsetX - (float)Math.Pow(counter.gaugeSlideInCounter, 4.0) * offset;
                                // During the slide the dial also spins. With p as the eased
                                // counter, the angle is (1 - p)·π + π, which is 2π (the resting
                                // orientation) at p = 0 and π (upside down) at p = 1. The angle is
                                // 0 when no slide is active, so the dial doesn't jump.
                                rotationAngle = (1.0f - (float)Math.Pow(counter.gaugeSlideInCounter, 4.0)) * FMath.PI + FMath.PI;
                            }
                            if (counter.gaugeSlideOutCounter > 0.0f)
                            {
                                float offset = rpmGauge.sizeX + gaugeOffsetX;
                                gaugeOffsetX = gaugeOffsetX - (float)Math.Pow(counter.gaugeSlideOutCounter, 4.0) * offset;
                                rotationAngle = (1.0f - (float)Math.Pow(counter.gaugeSlideOutCounter, 4.0)) * FMath.PI + FMath.PI;
                            }
                            
                            float rotationTextureSizeX = 0.6625f;
                            float rotationTextureSizeY = 0.6625f;

                            #region Gauge
                            // The matrix translates by -0.6625, rotates about Z, then translates
                            // back, so the dial turns around the point (0.6625, 0.6625) rather
                            // than the origin. The needle uses the same pivot so that the two stay
                            // aligned.
                            rpmGauge.RenderGauge(device,
                                Matrix.Translation(new Vector3(-rotationTextureSizeX,
                                    -rotationTextureSizeY, 0.0f)) *
                                Matrix.RotationZ(rotationAngle) *
                                Matrix.Translation(new Vector3(rotationTextureSizeX,
                                    rotationTextureSizeY, 0.0f)),
                                gaugeOffsetX, gaugeOffsetY, Color.White, counter, camera, light);
                            #endregion Gauge

                            #region Needle
                            // The needle angle in radians is (|angularVel| - 100) / 80. A speed of
                            // 100 points it at the rest angle, 180 turns it 1 radian, and 20 turns
                            // it -1 radian. The dial's slide rotation is added so the needle turns
                            // with the dial.
                            float currentAngVel = ((ball.move.angularVel.Length() - 100) / 80);
                            rpmNeedle.RenderGauge(device,
                                Matrix.Translation(new Vector3(-rotationTextureSizeX,
                                    -rotationTextureSizeY, 0.0f)) *
                                Matrix.RotationZ((float)currentAngVel + rotationAngle) *
                                Matrix.Translation(new Vector3(rotationTextureSizeX,
                                    rotationTextureSizeY, 0.0f)),
                                gaugeOffsetX, gaugeOffsetY, Color.White, counter, camera, light);
                            #endregion Needle
                        }
                        #endregion Draw
                        #endregion RPM Gauge

                        #region Time Gauge
                        #region Position
                        // The time gauge is anchored in the bottom-right corner.
                        gaugeOffsetX = 1.0f - timeGauge.sizeX;
                        gaugeOffsetY = 1.0f - timeGauge.sizeY;
                        #endregion Position

                        #region Draw
                        if (!counter.isStartInfo && GameSetup.isGauges)
                        {
                            float rotationAngle = 0.0f;
                            if (counter.isStartCountdown)
                            {
                                // As with the energy gauge, the offset equals 1 - X, so a full
                                // slide pushes the gauge off the right edge. The eased counter
                                // times π spins it up to half a turn on the way out.
                                float offset = timeGauge.sizeX + (1.0f - (gaugeOffsetX + timeGauge.sizeX));
                                gaugeOffsetX = gaugeOffsetX + (float)Math.Pow(counter.gaugeSlideInCounter, 4.0) * offset;
                                rotationAngle = (float)Math.Pow(counter.gaugeSlideInCounter, 4.0) * FMath.PI;
                            }
                            if (counter.gaugeSlideOutCounter > 0.0f)
                            {
                                float offset = timeGauge.sizeX + (1.0f - (gaugeOffsetX + timeGauge.sizeX));
                                gaugeOffsetX = gaugeOffsetX + (float)Math.Pow(counter.gaugeSlideOutCounter, 4.0) * offset;
                                rotationAngle = (float)Math.Pow(counter.gaugeSlideOutCounter, 4.0) * FMath.PI;
                            }
                            #region Gold / Medal Goal
                            float levelTimeToBeat = currentEvent.GetRaceData().timeToBeatGold;

                            // One full turn of this needle stands for 8 minutes. A gold target of
                            // 120 seconds gives 120/60/8 = 0.25 of a turn, or π/2. The ±0.5
                            // translations make it pivot about the texture's centre.
                            Matrix needleGoldMat = Matrix.Translation(new Vector3(-0.5f, -0.5f, 0.0f)) *
                                Matrix.RotationZ((levelTimeToBeat / 60.0f / 8.0f) * FMath.PI * 2.0f + rotationAngle) *
                                Matrix.Translation(new Vector3(0.5f, 0.5f, 0.0f));
                            #endregion Gold Goal

                            #region Gold Alarm
                            if (currentEvent.GetRaceData().scoreGoldTime > 0)
                            {
                                Color colorGoldTime = Color.White;

                                float scoreGoldTimeCount = levelTimeToBeat;
                                // For count-down races the alarm tracks the level timer minus the
                                // gold target. Otherwise it tracks the target itself, which makes
                                // it a fixed value for the whole race.
                                if (currentEvent.GetRaceData().isCountDown)
                                    scoreGoldTimeCount = ball.rollinProp.levelTime - levelTimeToBeat;

                                if (scoreGoldTimeCount < 30.0f)
                                {
                                    float alarmColor = 0.0f;
                                    if (scoreGoldTimeCount < 0.0f)
                                    {
                                        alarmColor = 1.0f;
                                        colorGoldTime = Color.Red;
                                    }
                                    else
                                    {
                                        // Below 30 seconds the tint flashes, and the flashing
                                        // speeds up as the margin shrinks. speedUpTime is 1.0 at
                                        // 30 seconds and about 0.09 at 0, and halving it to divide
                                        // levelTime makes the value passed to FMath.Remainder grow
                                        // faster.
                                        float speedUpTime = (scoreGoldTimeCount / 30.0f + 0.1f) / 1.1f;
                                        alarmColor = FMath.Remainder(ball.rollinProp.levelTime / (speedUpTime / 2.0f));

                                        // Red stays at full while green and blue fall with
                                        // alarmColor, so 0 gives white and 1 gives pure red. A
                                        // negative margin skips this and uses solid red.
                                        Microsoft.DirectX.Direct3D.ColorValue colorVal =
                                            new Microsoft.DirectX.Direct3D.ColorValue(1.0f, 1.0f - alarmColor,
                                            1.0f - alarmColor);

                                        colorGoldTime = Color.FromArgb(colorVal.ToArgb());
                                    }
                                }

                                timeNeedleAlarm.RenderGauge(device, needleGoldMat,
                                    gaugeOffsetX, gaugeOffsetY, colorGoldTime, counter, camera, light);
                            }
                            #endregion Gold Alarm

                            timeGauge.RenderGauge(device, Matrix.Translation(new Vector3(-0.5f, -0.5f, 0.0f)) *
                                Matrix.RotationZ(rotationAngle) *
                                Matrix.Translation(new Vector3(0.5f, 0.5f, 0.0f)),
                                gaugeOffsetX, gaugeOffsetY, counter.timeColor, counter, camera, light);

                            // The hands show total level time. In count-down races they show the
                            // remaining level time instead, clamped at zero so they never turn
                            // backwards past zero.
                            float currentTime = ball.rollinProp.levelTimeTotal;
                            if (currentEvent.GetRaceData().isCountDown)
                            {
                                currentTime = ball.rollinProp.levelTime;
                                if (currentTime < 0.0f) currentTime = 0.0f;
                            }

                            #region Alarm Matrices
                            // Two scales are set up here. The one-minute matrices turn once per 60
                            // seconds, and the eight-minute matrices use the same scale as the
                            // gold needle. At 90 seconds the first has made 1.5 turns and the
                            // second 0.1875 of a turn. Scaling follows the centring translation,
                            // so the 0.6 and 0.5 versions shrink about the centre.
                            Matrix timeAlarmCog = Matrix.Translation(new Vector3(-0.5f, -0.5f, 0.0f)) *
                                Matrix.Scaling(new Vector3(0.6f, 0.6f, 1.0f)) *
                                Matrix.RotationZ((currentTime / 60.0f) * FMath.PI * 2.0f + rotationAngle) *
                                Matrix.Translation(new Vector3(0.5f, 0.5f, 0.0f));

                            Matrix timeAlarmCogLittle = Matrix.Translation(new Vector3(-0.5f, -0.5f, 0.0f)) *
                                Matrix.RotationZ((currentTime / 60.0f) * FMath.PI * 2.0f + rotationAngle) *
                                Matrix.Translation(new Vector3(0.5f, 0.5f, 0.0f));

                            Matrix timeGoalCog = Matrix.Translation(new Vector3(-0.5f, -0.5f, 0.0f)) *
                                Matrix.Scaling(new Vector3(0.5f, 0.5f, 1.0f)) *
                                Matrix.RotationZ((currentTime / 60.0f / 8.0f) * FMath.PI * 2.0f + rotationAngle) *
                                Matrix.Translation(new Vector3(0.5f, 0.5f, 0.0f));

                            Matrix timeGoalCogLittle = Matrix.Translation(new Vector3(-0.5f, -0.5f, 0.0f)) *
                                Matrix.RotationZ((currentTime / 60.0f / 8.0f) * FMath.PI * 2.0f + rotationAngle) *
                                Matrix.Translation(new Vector3(0.5f, 0.5f, 0.0f));
                            #endregion Alarm Matrices

                            // The pairings are not symmetric. timeCogMin uses the unscaled
                            // 8-minute rotation and timeCogSec the 0.6-scaled one-minute rotation,
                            // while timeNeedleMin uses the 0.5-scaled 8-minute rotation and
                            // timeNeedleSec the unscaled one-minute rotation.
                            timeCogMin.RenderGauge(device, timeGoalCogLittle, gaugeOffsetX, gaugeOffsetY, Color.White,
                                counter, camera, light);

                            timeCogSec.RenderGauge(device, timeAlarmCog, gaugeOffsetX, gaugeOffsetY, Color.White,
                                counter, camera, light);

                            timeNeedleMin.RenderGauge(device, timeGoalCog, gaugeOffsetX, gaugeOffsetY, Color.White,
                                counter, camera, light);

                            timeNeedleSec.RenderGauge(device, timeAlarmCogLittle, gaugeOffsetX, gaugeOffsetY, Color.White,
                                counter, camera, light);
                        }
                        #endregion Draw
                        #endregion Time Gauge
                        #endregion Game Gauges
                        #endregion Gauges
                    }
                }
            }
            #endregion Draw Score

            #region Draw End
            // The end-of-game text shows only on the track whose indexNum is 87804, when
            // isEscapeIslandVictory is set and isVictory is not.
            if (isEscapeIslandVictory && currentTrack.indexNum == 87804 && !isVictory)
                counter.DisplayEndOfGameText(device, camera, light);
            #endregion Draw End

            #region Draw Intro
            if (isIntro)
            {
                Intro.RenderText(device, counter, camera, light);
            }
            #endregion Draw Intro

            #region Draw Menu
            // In menu mode during the intro, the game shows the press-any prompt instead of the
            // menu. Outside the intro, the full menu is drawn with the input devices and the
            // course list.
            if (isMenuMode)
            {
                if (!isIntro)
                {
                    GameMenu.RenderMenu(device, camera, light, counter, currentTrack, currentEvent, player,
                        mouse, joystick, this, currentCourse, courses, ball);
                }
                else
                {
                    counter.DisplayPressAny(device, camera, light);
                }
            }

            // The menu sparks are updated with normal time and drawn on every frame in every mode,
            // not only inside the menu block.
            GameMenu.menuSparks0.UpdateEffectNormalTime(camera, light, counter);
            GameMenu.menuSparks0.effect.CommitChanges();
            GameMenu.menuSparks0.DrawParticles(device, counter);

            #endregion Draw Menu

            #region Blanker
            // UpdateBlanking runs on every frame after the draw, so any change it makes to the
            // blanking state shows from the next frame on. The widescreen mask follows the same
            // order.
            if (blanker.isBlanking)
                blanker.DrawPrimitives(device, counter);
            blanker.UpdateBlanking(counter);
            #endregion Blanker

            #region Help Text
            // Help text is hidden in menu mode. The value 1.0f passed with it applies to every
            // call.
            if (!isMenuMode)
                counter.DisplayHelpText(device, 1.0f, camera, light);
            #endregion Help Text

            #region Wide Screen Mask
            if (wideScreenMask.isMasked)
                wideScreenMask.DrawPrimitives(device, counter);
            wideScreenMask.UpdateMasking(counter);
            #endregion Wide Screen Mask

            #region Editor
            // The editor readout gets both the editor state and the coaster, after all other
            // overlays.
            if (isEditorMode)
            {
                counter.DisplayEditorMode(editor, coaster);
            }
            #endregion Editor
              
              // Displays debug stats
            if (GameSetup.isDisplayStats)
                counter.DisplayStats();
            #endregion Display Numbers

            #region EndScene
            // EndScene closes the scene opened before the skybox. Present then shows the finished
            // back buffer.
            device.EndScene();

            try
            {
                device.Present();
            }
            catch (DeviceLostException)
            {
                // A lost device sets isDevLost, which makes the next calls to Render return at the
                // top until that flag is cleared.
                isDevLost = true;
            }
            catch (Exception)
            {
            }
            #endregion End Scene
        }

        #endregion Main Render Loop

        protected override void OnResize(EventArgs e)
        {
            // pause is assigned outright from the window state, so each resize recomputes it: it
            // is true when minimised or hidden and false otherwise, and Render reads it first.
            pause = WindowState == FormWindowState.Minimized || !Visible;
        }
    }
}
