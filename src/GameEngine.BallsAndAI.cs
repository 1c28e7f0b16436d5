/*
 * Runs the per-frame update for the player ball and the other balls, and drives the other balls'
 * sounds and simple behaviour. UpdateBalls splits the frame into substeps. Each substep moves
 * every ball, checks and collides them, and releases their particle effects. It then settles
 * coaster positions, heat, energy, victory or loss and level times, and finally calls MoveCamera,
 * DoSounds, DoOtherBallSounds and ChangeAI in that order. DoOtherBallSounds ranks the other balls
 * by how audible they are from the camera and gives the limited roll-sound channels to the nearest
 * ones. For each shared effect sound it lets only the loudest ball drive pitch, pan and volume.
 * ChangeAI randomly changes each ball's wanted lane and attack mode, and may make a ball strike
 * back after the player hits it.
 */
using System;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;
using Microsoft.DirectX.DirectInput;



namespace RollinCoaster
{
    /// <summary>
    /// Summary description for GameEngine.
    /// </summary>
    public partial class GameEngine : System.Windows.Forms.Form
    {

        /// <summary>
        /// used for cross fading marble sounds
        /// </summary>
        public void DoOtherBallSounds()
        {
            // With no other balls there is nothing to rank or play, and the zero-length arrays
            // below would be useless.
            if (GameSetup.numOtherBalls <= 0) return;
            // dist holds an audibility rank from 0 (loudest) to 100 (silent). distIndex holds the
            // ball number for each entry so the two arrays stay paired when sorted.
            float[] dist = new float[GameSetup.numOtherBalls];
            int[] distIndex = new int[GameSetup.numOtherBalls];
            for (int i = 0; i < GameSetup.numOtherBalls; i++)
            {
                if (xBalls[i].ride.isOnSurface)
                {
                    // Gain falls with camera distance and rises with ball speed. For example, at
                    // distance 40 and speed 20, dfactor is 2.0 and speedfactor is sqrt(0.25) =
                    // 0.5, so gain is sqrt(0.5 * 0.5) * 100 = 50 and dist is 50. The 0.33 floor
                    // caps 1 / dfactor at about 3, so close, fast balls can exceed 100 until the
                    // clamp below.
                    float dvoice = (camera.pos - xBalls[i].move.position).Length();
                    float dfactor = Math.Max(0.33f, dvoice * 0.05f);
                    float speedfactor = Math.Min(1.0f, FMath.Sqrt(xBalls[i].move.speed.Length() / 80.0f));
                    float gain = FMath.Sqrt(1 / dfactor * speedfactor) * 100.0f;
                    gain = Math.Max(0, Math.Min(100, gain));
                    dist[i] = 100.0f - gain;    // sorting is from the nearest(0.0f) to the farest(100.0f)
                    // A gain below 5 is snapped to fully silent so faint balls rank last together.
                    if (dist[i] > 95.0f) dist[i] = 100.0f;
                }
                else
                {
                    // A ball off the coaster surface makes no roll sound and ranks as silent.
                    dist[i] = 100.0f;
                }
                distIndex[i] = i;
            }
            // Array.Sort(keys, items) sorts dist ascending and moves distIndex with it. From here
            // on, i is a rank (0 = most audible), distIndex[i] is the ball number, and every
            // per-rank array below (volfactor, rollfactor, pitchfactor, timefactor) is indexed by
            // rank.
            Array.Sort(dist, distIndex);
            // Only this many instances of the other-ball roll sound exist, so at most nrollsounds
            // balls roll audibly.
            int snumMultiples = SoundHandler.GetNumMultiples(SoundHandler.SoundType.marbleRollOtherBall);
            int nrollsounds = Math.Min(snumMultiples, GameSetup.numOtherBalls);
            // soundIndexUsed marks channels kept by the nearest balls this frame.
            // soundIndexBallNum maps each channel to the ball that currently holds it, or -1 if
            // none.
            bool[] soundIndexUsed = new bool[snumMultiples];
            int[] soundIndexBallNum = new int[snumMultiples];
            for (int i = 0; i < snumMultiples; i++)
            {
                soundIndexBallNum[i] = -1;
            }
            for (int i = 0; i < GameSetup.numOtherBalls; i++)
            {
                // Records the current holder of each assigned channel across all balls, near or
                // far, so a far holder can be evicted later.
                if (xBalls[distIndex[i]].soundIndexNumRoll >= 0) soundIndexBallNum[xBalls[distIndex[i]].soundIndexNumRoll] = distIndex[i];
            }
            for (int i = 0; i < nrollsounds; i++)
            {
                // Only the nearest nrollsounds balls keep their channels. Channels held by farther
                // balls stay unmarked and can be reassigned in the roll loop at the end.
                if (xBalls[distIndex[i]].soundIndexNumRoll >= 0)
                {
                    soundIndexUsed[xBalls[distIndex[i]].soundIndexNumRoll] = true;
                }
            }
            // The *_start flags mean some other ball needs that sound this frame. The *_pl flags
            // mean the player ball, or the menu's highlighted element, is using that rev sound, so
            // this routine leaves that sound alone. Each *_vol / *_ind pair tracks the loudest
            // contributing ball's volume and its rank.
            bool snd_earthrev_start = false;
            bool snd_fire_start = false;
            bool snd_waterrev_start = false;
            bool snd_wind_start = false;
            bool snd_earthrev_start_pl = false;
            bool snd_fire_start_pl = false;
            bool snd_waterrev_start_pl = false;
            bool snd_wind_start_pl = false;
            float snd_earthrev_vol = 0.0f;
            int snd_earthrev_ind = 0;
            float snd_fire_vol = 0.0f;
            int snd_fire_ind = 0;
            float snd_waterrev_vol = 0.0f;
            int snd_waterrev_ind = 0;
            float snd_wind_vol = 0.0f;
            int snd_wind_ind = 0;
            bool snd_scrape_start = false;
            bool snd_railbounce_start = false;
            bool snd_bounce_start = false;
            bool snd_impact_start = false;

            float snd_bounce_vol = 0.0f;
            int snd_bounce_ind = 0;
            float snd_railbounce_vol = 0.0f;
            int snd_railbounce_ind = 0;
            float snd_scrape_vol = 0.0f;
            int snd_scrape_vol_ind = 0;


            // Per-rank values: volfactor is the volume (0–100), rollfactor a motion pitch factor,
            // pitchfactor the left/right balance, and timefactor a frequency factor for slow
            // motion.
            float[] volfactor = new float[GameSetup.numOtherBalls];
            float[] rollfactor = new float[GameSetup.numOtherBalls];
            float[] pitchfactor = new float[GameSetup.numOtherBalls];
            float[] timefactor = new float[GameSetup.numOtherBalls];
            const float scrapeVolume = 0.1f;

            // scrapeScale sets the camera and button quake strength for scrape and bounce sounds.
            float scrapeScale = 2.0f;

            for (int i = 0; i < GameSetup.numOtherBalls; i++)
            {
                //  dist[i] describes the distance factor of a ball to the camera;
                //  means, larger values will lead to a more distant sound.
                volfactor[i] = 100.0f - dist[i];
                // In slow-down or zoom-out, frequencies drop. For example, a
                // zoomOutTimeDelayFactor of 0.1 gives 0.25 + 0.2 = 0.45. A ball in water halves
                // the factor again.
                timefactor[i] = 1.0f;
                if (counter.isTimeSlowDown | counter.isZoomOutEvent)
                {
                    timefactor[i] = 0.25f + counter.zoomOutTimeDelayFactor * 2.0f;
                }
                if (xBalls[distIndex[i]].move.isInWater) timefactor[i] = timefactor[i] * 0.5f;
                // ballspeedCam is the ball's speed relative to the camera along the line of sight,
                // positive when moving away. rollfactor = 200 / (200 + v), so v = 50 gives 0.8
                // (lower pitch) and v = -100 gives 2.0, clamped to 1.8. The clamps also avoid the
                // pole near v = -200 and negative factors beyond it.
                Vector3 ballspeed = xBalls[distIndex[i]].move.speed - camera.speed;
                Vector3 toballDir = xBalls[distIndex[i]].move.position - camera.pos;
                toballDir.Normalize();
                float ballspeedCam = Vector3.Dot(ballspeed, toballDir);
                rollfactor[i] = 200.0f / (200.0f + ballspeedCam);
                if (rollfactor[i] < 0.5f) rollfactor[i] = 0.5f;
                if (rollfactor[i] > 1.8f) rollfactor[i] = 1.8f;
                // The cosine between the camera's right axis and the direction to the ball, from
                // -1 (left) to 1 (right), is used as the stereo balance.
                pitchfactor[i] = Vector3.Dot(camera.right, toballDir);
                // For a boosting ball of each element, keep the loudest ball of that element.
                // Ranks run from loudest to quietest and the test is strict, so the first of
                // several equal volumes wins.
                switch (xBalls[distIndex[i]].element)
                {
                    case RollinBall.ElementTypes.Earth:
                        if (xBalls[distIndex[i]].move.isSpeedBoosting)
                        {
                            snd_earthrev_start = true;
                            if (volfactor[i] > snd_earthrev_vol)
                            {
                                snd_earthrev_ind = i;
                                snd_earthrev_vol = volfactor[i];
                            }
                        }
                        break;
                    case RollinBall.ElementTypes.Fire:
                        if (xBalls[distIndex[i]].move.isSpeedBoosting)
                        {
                            snd_fire_start = true;
                            if (volfactor[i] > snd_fire_vol)
                            {
                                snd_fire_ind = i;
                                snd_fire_vol = volfactor[i];
                            }
                        }
                        break;
                    case RollinBall.ElementTypes.Water:
                        if (xBalls[distIndex[i]].move.isSpeedBoosting)
                        {
                            snd_waterrev_start = true;
                            if (volfactor[i] > snd_waterrev_vol)
                            {
                                snd_waterrev_ind = i;
                                snd_waterrev_vol = volfactor[i];
                            }
                        }
                        break;
                    case RollinBall.ElementTypes.Wind:
                        if (xBalls[distIndex[i]].move.isSpeedBoosting)
                        {
                            snd_wind_start = true;
                            if (volfactor[i] > snd_wind_vol)
                            {
                                snd_wind_ind = i;
                                snd_wind_vol = volfactor[i];
                            }
                        }
                        break;
                    default:
                        break;
                }
                // check if any rev engine sound has to be stopped
                if (isLevelMode)
                {
                    // The player check does not depend on i. It sets the same flags on every pass
                    // and is kept only for the flag results.
                    if (ball.move.isSpeedBoosting)
                    {
                        switch (ball.element)
                        {
                            case RollinBall.ElementTypes.Fire:
                                snd_fire_start_pl = true;
                                break;
                            case RollinBall.ElementTypes.Water:
                                snd_waterrev_start_pl = true;
                                break;
                            case RollinBall.ElementTypes.Earth:
                                snd_earthrev_start_pl = true;
                                break;
                            case RollinBall.ElementTypes.Wind:
                                snd_wind_start_pl = true;
                                break;
                            default:
                                break;
                        }
                    }
                }
                else if (isMenuMode & GameMenu.currentMenu == GameMenu.MenuType.Alignment)
                {
                    // In the alignment menu the highlighted entry reserves a rev sound: 0 fire, 1
                    // water, 2 earth, 3 wind.
                    switch (GameMenu.currentEntry)
                    {
                        case 0:
                            snd_fire_start_pl = true;
                            break;
                        case 1:
                            snd_waterrev_start_pl = true;
                            break;
                        case 2:
                            snd_earthrev_start_pl = true;
                            break;
                        case 3:
                            snd_wind_start_pl = true;
                            break;
                        default:
                            break;
                    }
                }
                

                // Only the first colliding ball in rank order, the most audible one, plays the
                // impact sound in a call. The quake amount volfactor * 0.02 - 0.3 is 1.7 at volume
                // 100 and drops to 0 below volume 15.
                if (xBalls[distIndex[i]].move.contact.isImpactOtherBall & !snd_impact_start)
                {
                    snd_impact_start = true;
                    SoundHandler.SetFreq(SoundHandler.SoundType.impact, (int)(rand.Next(43000, 45000) * timefactor[i]));
                    SoundHandler.SetBalance(SoundHandler.SoundType.impact, pitchfactor[i]);
                    SoundHandler.Volume(SoundHandler.SoundType.impact, volfactor[i] * 0.2f);
                    SoundHandler.PlaySound(SoundHandler.SoundType.impact);
                    camera.Quake(0.4f * timefactor[i], Math.Max(0, volfactor[i] * 0.02f - 0.3f) * timefactor[i]);
                    camera.QuakeButtons(0.4f * timefactor[i], scrapeVolume * Math.Max(0, volfactor[i] * 0.02f - 0.3f) * timefactor[i]);
                }

                float svol;
                // Example: sBounce 0.2 gives 0.2 * 150 + 10 = 40, which at volfactor 50 becomes
                // 20. The flag is cleared after reading, even for bounces of 0.01 or less, so each
                // contact event is counted once.
                if (xBalls[distIndex[i]].move.contact.isSBounce)
                {
                    if (xBalls[distIndex[i]].move.contact.sBounce > 0.01f)
                    {
                        snd_bounce_start = true;
                        svol = xBalls[distIndex[i]].move.contact.sBounce * 100.0f * 1.5f + 10;
                        svol = svol * volfactor[i] / 100.0f;    // reduce for great far distance
                        if (svol > snd_bounce_vol)
                        {
                            snd_bounce_vol = svol;
                            snd_bounce_ind = i;
                        }
                    }
                    xBalls[distIndex[i]].move.contact.isSBounce = false;

                }
                // Example: sRailingBounce 0.1 gives 40, and at volfactor 50 that is 19.95. The
                // small offset pushes very faint bounces to zero.
                if (xBalls[distIndex[i]].move.contact.isSRailingBounce)
                {
                    snd_railbounce_start = true;
                    svol = xBalls[distIndex[i]].move.contact.sRailingBounce * 100.0f * 2.0f + 20;
                    svol = svol * volfactor[i] / 100.0f - 0.05f;    // reduce for great far distance
                    if (svol < 0.0f) svol = 0.0f;
                    if (svol > snd_railbounce_vol)
                    {
                        snd_railbounce_vol = svol;
                        snd_railbounce_ind = i;
                    }
                    xBalls[distIndex[i]].move.contact.isSRailingBounce = false;
                }
                // Rubbing follows the same formula as rail bounces, but a ball that is almost at
                // rest scrapes silently.
                if (xBalls[distIndex[i]].move.contact.isSRubbing)
                {
                    snd_scrape_start = true;
                    svol = xBalls[distIndex[i]].move.contact.sRubbing * 100.0f * 2.0f + 20;
                    svol = svol * volfactor[i] / 100.0f - 0.05f;    // reduce for great far distance
                    if (svol < 0.0f) svol = 0.0f;
                    if (xBalls[distIndex[i]].move.speed.Length() < 0.01f) svol = 0.0f;

                    if (svol > snd_scrape_vol)
                    {
                        snd_scrape_vol = svol;
                        snd_scrape_vol_ind = i;
                    }
                    xBalls[distIndex[i]].move.contact.isSRubbing = false;
                }
            }


            // sound handling of random combinations of scrapeing bouncing for 
            // any combinations of player ball and other balls
            if (snd_scrape_start)
            {
                // The pitch comes from the loudest scraping ball's rubbing strength. For example,
                // sRubbing 0.1 gives 10000 + 15000 = 25000 before the time factor.
                float freq = xBalls[distIndex[snd_scrape_vol_ind]].move.contact.sRubbing * 100000.0f + 15000;
                SoundHandler.SetFreq(SoundHandler.SoundType.scrape, (int)(freq * timefactor[snd_scrape_vol_ind]));
                SoundHandler.Volume(SoundHandler.SoundType.scrape, snd_scrape_vol);
                SoundHandler.SetBalance(SoundHandler.SoundType.scrape, pitchfactor[snd_scrape_vol_ind]);

                // Scraping is a looping sound that is started once and then only retuned each
                // frame while any ball scrapes.
                if (!SoundHandler.IsPlaying(SoundHandler.SoundType.scrape))
                {
                    SoundHandler.PlayLoopingSound(SoundHandler.SoundType.scrape);
                }

                camera.Quake(0.5f * timefactor[snd_scrape_vol_ind], snd_scrape_vol / 100.0f * scrapeScale);
                camera.QuakeButtons(0.5f * timefactor[snd_scrape_vol_ind], snd_scrape_vol / 100.0f * scrapeScale * 0.5f);
            }
            else
            {
                // With no scraping ball the loop fades out over real frame time (dtTrue), not the
                // slowed game time.
                SoundHandler.FadeAway(SoundHandler.SoundType.scrape, counter.dtTrue);
            }
            // Rail bounces and plain bounces are one-shot sounds, played in any frame where at
            // least one ball produced one. A random frequency adds variety.
            if (snd_railbounce_start)
            {
                float freq = 30000 + rand.Next(20000);
                SoundHandler.SetFreq(SoundHandler.SoundType.bounceRailing, (int)(freq * timefactor[snd_railbounce_ind]));
                SoundHandler.Volume(SoundHandler.SoundType.bounceRailing, snd_railbounce_vol);
                SoundHandler.SetBalance(SoundHandler.SoundType.bounceRailing, pitchfactor[snd_railbounce_ind]);
                SoundHandler.PlaySound(SoundHandler.SoundType.bounceRailing);
                camera.Quake(0.5f * timefactor[snd_railbounce_ind], snd_railbounce_vol / 100.0f * scrapeScale * 0.5f);
                camera.QuakeButtons(0.5f * timefactor[snd_railbounce_ind], snd_railbounce_vol / 100.0f * scrapeScale * 0.25f);
            }
            if (snd_bounce_start)
            {
                float freq = 40000 + rand.Next(10000);
                SoundHandler.SetFreq(SoundHandler.SoundType.bounce, (int)(freq * timefactor[snd_bounce_ind]));
                SoundHandler.Volume(SoundHandler.SoundType.bounce, snd_bounce_vol);
                SoundHandler.SetBalance(SoundHandler.SoundType.bounce, pitchfactor[snd_bounce_ind]);
                SoundHandler.PlaySound(SoundHandler.SoundType.bounce);
                camera.Quake(0.5f * timefactor[snd_bounce_ind], snd_bounce_vol / 100.0f * scrapeScale);
                camera.QuakeButtons(0.5f * timefactor[snd_bounce_ind], snd_bounce_vol / 100.0f * scrapeScale * 0.5f);
            }


            // Rates for fading rev sounds in and out, applied to the real frame time.
            float volapproachly = 0.4f;
            float voldisapproachly = 0.4f;


            // A rev sound already claimed by the player or the menu is skipped entirely, so the
            // other balls neither start, retune nor fade it.
            if (!snd_earthrev_start_pl)
            {
                if (snd_earthrev_start)
                {
                    if (!SoundHandler.IsPlaying(SoundHandler.SoundType.earthrev)) SoundHandler.PlayLoopingSound(SoundHandler.SoundType.earthrev);
                    // The target volume is the loudest boosting ball's volume times a per-element
                    // scale (earth 0.4, fire 0.22, water 0.25, wind 0.5). For example, 80 gives 32
                    // for earth.
                    SoundHandler.FadeTo(SoundHandler.SoundType.earthrev, (int)(snd_earthrev_vol * 0.4f), counter.dtTrue * volapproachly);

                    // The frequency grows with spin. At rest it is 12000, and an angular speed of
                    // 125 gives 45000 + 12000 = 57000, before the motion and time factors.
                    int bfreq = (int)((xBalls[distIndex[snd_earthrev_ind]].move.angularVel.Length() / 125f * 45000f + 12000f) * rollfactor[snd_earthrev_ind] * timefactor[snd_earthrev_ind]);
                    SoundHandler.SetFreq(SoundHandler.SoundType.earthrev, bfreq);
                    SoundHandler.SetBalance(SoundHandler.SoundType.earthrev, pitchfactor[snd_earthrev_ind]);
                }
                else
                {
                    SoundHandler.FadeAway(SoundHandler.SoundType.earthrev, counter.dtTrue * voldisapproachly);
                }
            }

            if (!snd_fire_start_pl)
            {
                if (snd_fire_start)
                {
                    if (!SoundHandler.IsPlaying(SoundHandler.SoundType.fire)) SoundHandler.PlayLoopingSound(SoundHandler.SoundType.fire);
                    SoundHandler.FadeTo(SoundHandler.SoundType.fire, (int)(snd_fire_vol * 0.22f), counter.dtTrue * volapproachly);

                    int bfreq = (int)((xBalls[distIndex[snd_fire_ind]].move.angularVel.Length() / 125f * 45000f + 12000f) * rollfactor[snd_fire_ind] * timefactor[snd_fire_ind]);
                    SoundHandler.SetFreq(SoundHandler.SoundType.fire, bfreq);
                    SoundHandler.SetBalance(SoundHandler.SoundType.fire, pitchfactor[snd_fire_ind]);

                }
                else
                {
                    SoundHandler.FadeAway(SoundHandler.SoundType.fire, counter.dtTrue * voldisapproachly);
                }
            }


            if (!snd_waterrev_start_pl)
            {
                if (snd_waterrev_start)
                {
                    if (!SoundHandler.IsPlaying(SoundHandler.SoundType.waterrev)) SoundHandler.PlayLoopingSound(SoundHandler.SoundType.waterrev);
                    SoundHandler.FadeTo(SoundHandler.SoundType.waterrev, (int)(snd_waterrev_vol * 0.25f), counter.dtTrue * volapproachly);

                    int bfreq = (int)((xBalls[distIndex[snd_waterrev_ind]].move.angularVel.Length() / 125f * 45000f + 12000f) * rollfactor[snd_waterrev_ind] * timefactor[snd_waterrev_ind]);
                    SoundHandler.SetFreq(SoundHandler.SoundType.waterrev, bfreq);
                    SoundHandler.SetBalance(SoundHandler.SoundType.waterrev, pitchfactor[snd_waterrev_ind]);
                }
                else
                {
                    SoundHandler.FadeAway(SoundHandler.SoundType.waterrev, counter.dtTrue * voldisapproachly);
                }
            }
            if (!snd_wind_start_pl)
            {
                if (snd_wind_start)
                {
                    if (!SoundHandler.IsPlaying(SoundHandler.SoundType.wind)) SoundHandler.PlayLoopingSound(SoundHandler.SoundType.wind);
                    SoundHandler.FadeTo(SoundHandler.SoundType.wind, (int)(snd_wind_vol * 0.5f), counter.dtTrue * volapproachly);

                    int bfreq = (int)((xBalls[distIndex[snd_wind_ind]].move.angularVel.Length() / 125f * 45000f + 12000f) * rollfactor[snd_wind_ind] * timefactor[snd_wind_ind]);
                    SoundHandler.SetFreq(SoundHandler.SoundType.wind, bfreq);
                    SoundHandler.SetBalance(SoundHandler.SoundType.wind, pitchfactor[snd_wind_ind]);
                }
                else
                {
                    SoundHandler.FadeAway(SoundHandler.SoundType.wind, counter.dtTrue * voldisapproachly);
                }
            }


            int snd_roll_ind;
            // Gives each of the nearest balls a roll channel. A ball without one takes the first
            // channel not kept this frame and evicts that channel's previous holder, which is a
            // farther ball. Channel 0 is the fallback if none is free.
            for (int i = 0; i < nrollsounds; i++)
            {
                snd_roll_ind = -1;
                if (xBalls[distIndex[i]].soundIndexNumRoll < 0)
                {
                    // find a new index
                    bool indexfound = false;
                    for (int di2 = 0; di2 < snumMultiples; di2++)
                    {
                        if (!soundIndexUsed[di2])
                        {
                            indexfound = true;
                            snd_roll_ind = di2;
                            if (soundIndexBallNum[di2] >= 0)
                            {
                                xBalls[soundIndexBallNum[di2]].soundIndexNumRoll = -1;
                            }
                            soundIndexUsed[di2] = true;
                            break;
                        }
                    }
                    if (!indexfound || snd_roll_ind < 0)
                    {
                        snd_roll_ind = 0;
                    }
                    xBalls[distIndex[i]].soundIndexNumRoll = snd_roll_ind;
                }
                // Selects the ball's channel. The type-only SoundHandler calls that follow act on
                // the sound type marbleRollOtherBall and come right after this selection.
                SoundHandler.SetSoundcounter(SoundHandler.SoundType.marbleRollOtherBall, xBalls[distIndex[i]].soundIndexNumRoll);
                if (!SoundHandler.IsPlaying(SoundHandler.SoundType.marbleRollOtherBall, xBalls[distIndex[i]].soundIndexNumRoll))
                {
                    // A freshly started roll loop is offset to a random play position before it
                    // begins.
                    SoundHandler.AddRandomToPlayPosition(SoundHandler.SoundType.marbleRollOtherBall, rand);
                    SoundHandler.PlayLoopingSound(SoundHandler.SoundType.marbleRollOtherBall);
                }
                // Roll pitch is proportional to spin: an angular speed of 200 gives 100000. The
                // slow-motion factor is recomputed here, and the water halving used in timefactor
                // is not applied.
                int bfreq = (int)(xBalls[distIndex[i]].move.angularVel.Length() / 200f * 100000f);

                if (counter.isTimeSlowDown | counter.isZoomOutEvent)
                {
                    float zofactor = 0.25f + counter.zoomOutTimeDelayFactor * 2.0f;
                    bfreq = (int)(bfreq * zofactor);
                }

                bfreq = (int)(bfreq * rollfactor[i]);
                SoundHandler.SetFreq(SoundHandler.SoundType.marbleRollOtherBall, bfreq);
                SoundHandler.SetBalance(SoundHandler.SoundType.marbleRollOtherBall, pitchfactor[i]);
                // The roll volume eases toward the ball's volfactor, or toward zero for silent
                // balls, over game time (dt).
                if (volfactor[i] > 0.01f) SoundHandler.FadeTo(SoundHandler.SoundType.marbleRollOtherBall, volfactor[i], counter.dt);
                else SoundHandler.FadeTo(SoundHandler.SoundType.marbleRollOtherBall, 0.0f, counter.dt);
            }
        }

        /// <summary>
        /// Handles AI of other balls.
        /// </summary>
        public void ChangeAI()
        {
            // Each check runs every frame, so its chance scales with dt. With dt = 0.02, a lane
            // change has a 0.2% chance per frame, about once per 10 seconds on average, and the
            // new lane is in [0.4, 0.6). A spontaneous attack is a hundred times rarer and lasts 1
            // to 5 seconds.
            for (int i = 0; i < GameSetup.numOtherBalls; i++)
            {
                if ((float)rand.NextDouble() < counter.dt * 0.1f)
                {
                    xBalls[i].laneWanted = (float)rand.NextDouble() * 0.2f + 0.4f;
                }
                if ((float)rand.NextDouble() < counter.dt * 0.001f)
                {
                    xBalls[i].isAttackPlayer = true;
                    xBalls[i].attackPlayerTime = (float)rand.NextDouble() * 4.0f + 1.0f;
                }
                // The timer keeps counting down after an attack ends. Its negative value then
                // measures time since the attack, which the retaliation check below uses.
                xBalls[i].attackPlayerTime = xBalls[i].attackPlayerTime - counter.dt;
                if (xBalls[i].attackPlayerTime <= 0.0f)
                {
                    xBalls[i].isAttackPlayer = false;
                }
            }
            // When the player hits another ball in level mode, that ball can strike back with a
            // 20% chance. It must not be attacking, must have been calm for more than 2 seconds,
            // and must not have finished the level. A retaliation lasts 1 to 4 seconds.
            if ((ball.move.contact.impactOtherBallNum >= 0) & isLevelMode)
            {
                int ib = ball.move.contact.impactOtherBallNum;
                if (!xBalls[ib].isAttackPlayer & xBalls[ib].attackPlayerTime < -2.0f & !xBalls[ib].rollinProp.isEndOfLevelReached)
                {
                    if ((float)rand.NextDouble() < 0.2f)
                    {
                        xBalls[ib].isAttackPlayer = true;
                        xBalls[ib].attackPlayerTime = (float)rand.NextDouble() * 3.0f + 1.0f;
                    }
                }
            }
        }



        /// <summary>
        /// Does all the game logic, handling of balls, electricity, collisions, coaster, camera, sound, ...
        /// </summary>
        /// <param name="joystick">Joystick handler</param>
        /// <param name="mouse">Mouse handler</param>
        public void UpdateBalls(JoystickHandler joystick, MouseKeyboardHandler mouse)
        {
            int i;
            // Reactor light intensity is zeroed at the start of each update. Screenshot mode skips
            // this so the last value stays frozen.
            if (!GameSetup.isScreenShotMode)
            {
                ball.rollinProp.reactorLightIntensity = 0.0f;
                for (i = 0; i < GameSetup.numOtherBalls; i++)
                {
                    xBalls[i].rollinProp.reactorLightIntensity = 0.0f;
                }
            }
            int r;
            int numIterations = 1;
            if (GameSetup.useIteration)
            {
                // The number of substeps makes sure no ball moves more than 0.7 of its radius per
                // substep. For example, speed 100, dt 0.02 and radius 1 give 2 / 0.7 = 2.86, so
                // floor gives 2 and there are 3 iterations. The fastest ball decides the count for
                // everyone, capped at 100, and above the cap steps can be longer.
                numIterations = 1 + (int)FMath.Floor(ball.move.speed.Length() * counter.dt / (0.7f * ball.rollinProp.radius));
                for (i = 0; i < GameSetup.numOtherBalls; i++)
                {
					int numIterations2 = 1 + (int)FMath.Floor(xBalls[i].move.speed.Length()*counter.dt / (0.7f * xBalls[i].rollinProp.radius));
                    if (numIterations2 > numIterations) numIterations = numIterations2;
                }
                numIterations = Math.Min(numIterations, 100);
            }
            // Every ball advances by the same substep length so that collisions compare positions
            // at the same time.
            float dtIt = counter.dt / (float)numIterations;
            for (r = 0; r < numIterations; r++)
            {
				// check for BreakForceZero
                if (ball.rollinProp.isForceBreakToZero)
                {
                    // A pending forced break is applied before the move, so the move already sees
                    // its result.
                    BreakBall(ball);
                }
                for (i = 0; i < GameSetup.numOtherBalls; i++)
                {
                    if (xBalls[i].rollinProp.isForceBreakToZero)
                    {
                        BreakBall(xBalls[i]);
                    }
                }

				// move player
                ball.Move(dtIt, joystick, mouse, counter, camera, coaster, groundMap, lava,
                    isVictory | isLostLevel, isEscapeIslandVictory, currentTrack);
                for (i = 0; i < GameSetup.numOtherBalls; i++)
                {
                    xBalls[i].Move(dtIt, ball, counter, coaster, groundMap, lava, currentTrack, isLostLevel);
                }

                // must not change position from here for coaster test ==>
                CheckMovement();
                // Bounding boxes are refreshed after all moves, so the collision tests below use
                // this substep's positions.
                ball.UpdateAABB();
                for (i = 0; i < GameSetup.numOtherBalls; i++)
                {
                    xBalls[i].UpdateAABB();
                }
                // Player-versus-ball collisions are resolved first, then ball-versus-ball for each
                // ball index.
                OtherBall.CollideWithPlayerBall(ball, xBalls, dtIt, counter, coaster, groundMap);
                for (i = 0; i < GameSetup.numOtherBalls; i++)
                {
                    OtherBall.CollideWithBall(i, xBalls, dtIt, counter, coaster, groundMap);
                }

                // <== till here, not working on or with position of balls

                // handle tracks
                currentTrack.UpdateMeans(ball, dtIt);
                // Surface material -1 tells the spark release that the ball is on the ground and
                // not on a coaster segment.
                if (GameSetup.isDust & GameSetup.isBallparks)
                {
                    int sgtype = coaster.segments[ball.ride.segmentNum].surfaceMaterialType;
                    if (ball.move.contact.isOnGround) sgtype = -1;
                    ball.ReleaseDustSparks(dust, sgtype, ball.ride.mixing, rand, counter);
                    ball.ReleaseBallSparks(ballsparks, sgtype, ball.ride.mixing, rand, counter, 1.0f);
                    for (i = 0; i < GameSetup.numOtherBalls; i++)
                    {
                        sgtype = coaster.segments[xBalls[i].ride.segmentNum].surfaceMaterialType;
                        if (xBalls[i].move.contact.isOnGround) sgtype = -1;
                        xBalls[i].ReleaseDustSparks(dust, sgtype, xBalls[i].ride.mixing, rand, counter);
                        // Spark strength for other balls fades linearly with camera distance. It
                        // is 1 at the camera, 0.5 at 25 units and 0 from 50 units on, while the
                        // player ball always uses 1.
                        float dstart = (camera.pos - xBalls[i].move.position).Length();
                        dstart = (50.0f - dstart) / 50.0f;
                        if (dstart < 0.0f) dstart = 0.0f;
                        xBalls[i].ReleaseBallSparks(ballsparks, sgtype, xBalls[i].ride.mixing, rand, counter, dstart);
                    }
                }
                // Reactor sparks are held back during the level start, countdown and start info.
                // The player passes true for wind, water and earth sparks and the other balls pass
                // false, while fire takes no such flag.
                if (!isLevelStart & !counter.isStartCountdown & !counter.isStartInfo)
                {
                    switch (ball.element)
                    {
                        case RollinBall.ElementTypes.Fire:
                            ball.ReleaseReactorSparksFire(reactorFire, rand, counter);
                            break;
                        case RollinBall.ElementTypes.Wind:
                            ball.ReleaseReactorSparksWind(reactorWind, rand, counter, true);
                            break;
                        case RollinBall.ElementTypes.Water:
                            ball.ReleaseReactorSparksWater(reactorWater, rand, counter, true);
                            break;
                        case RollinBall.ElementTypes.Earth:
                            ball.ReleaseReactorSparksEarth(reactorEarth, rand, counter, true);
                            break;
                        default:
                            break;
                    }
                    for (i = 0; i < GameSetup.numOtherBalls; i++)
                    {
                        switch (xBalls[i].element)
                        {
                            case RollinBall.ElementTypes.Fire:
                                xBalls[i].ReleaseReactorSparksFire(reactorFire, rand, counter);
                                break;
                            case RollinBall.ElementTypes.Wind:
                                xBalls[i].ReleaseReactorSparksWind(reactorWind, rand, counter, false);
                                break;
                            case RollinBall.ElementTypes.Water:
                                xBalls[i].ReleaseReactorSparksWater(reactorWater, rand, counter, false);
                                break;
                            case RollinBall.ElementTypes.Earth:
                                xBalls[i].ReleaseReactorSparksEarth(reactorEarth, rand, counter, false);
                                break;
                            default:
                                break;
                        }
                    }
                }

                // Railing sparks and impact sparks share the railsparks pool and the same setting.
                if (GameSetup.isRailsparks)
                {
                    ball.ReleaseRailingSparks(railsparks, rand, counter);
                    for (i = 0; i < GameSetup.numOtherBalls; i++)
                    {
                        xBalls[i].ReleaseRailingSparks(railsparks, rand, counter);
                    }
                }
                if (GameSetup.isRailsparks)
                {
                    ball.ReleaseImpactSparks(railsparks, rand, counter);
                    for (i = 0; i < GameSetup.numOtherBalls; i++)
                    {
                        xBalls[i].ReleaseImpactSparks(railsparks, rand, counter);
                    }
                }
                if (GameSetup.isBubbles)
                {
                    ball.ReleaseBubbles(bubbles, rand, counter);
                    for (i = 0; i < GameSetup.numOtherBalls; i++)
                    {
                        xBalls[i].ReleaseBubbles(bubbles, rand, counter);
                    }
                }

                CheckBallsForCrash();
                // update sphere tracing object
                if (GameSetup.isBallTorus)
                {
                    ball.move.UpdateAABB(torus.graphicsNormalizationFactor, torus.AABB, torus.AABBobjectSpace);
                }
                if (GameSetup.isPowerUps)
                {
                    for (i = 0; i < powerUps.Length; i++)
                    {
                        // The pickup test uses the segment from the last position to the current
                        // one, so a fast ball still picks up power-ups it passes between substeps.
                        if (powerUps[i].CheckForPickup(ball.move.lastPosition, ball.move.position, ball.rollinProp.radius))
                        {
                            powerUps[i].PickUp(ball.move, ball.rollinProp, lava, rand, counter, scoreObj);
                            ball.ReleasePickupSparks(pickupSparks, rand, counter, powerUps[i]);
                        }
                    }
                }

                CheckBallForWaterSplash();
            }

            // reassure ball is on coaster... 
            CalcBallsPositionOnCoaster();
            // The surface material is refreshed after the final coaster position is settled, so
            // the next frame reads the material of the segment the ball actually ends on.
            ball.ride.surfaceMaterialType = coaster.segments[ball.ride.segmentNum].surfaceMaterialType;
            for (i = 0; i < GameSetup.numOtherBalls; i++)
            {
                xBalls[i].ride.surfaceMaterialType = coaster.segments[xBalls[i].ride.segmentNum].surfaceMaterialType;
            }

            // Heat cools at 0.1 per second, so full heat (1.0) is gone in 10 seconds, and it is
            // clamped to [0, 1]. Lava adds lavaSubFraction * 0.4 per second after the cooling, so
            // a fraction of 0.25 exactly cancels the cooling.
            ball.rollinProp.heatValue = ball.rollinProp.heatValue - counter.dt * 0.1f;
            if (ball.rollinProp.heatValue < 0.0f) ball.rollinProp.heatValue = 0.0f;
            for (i = 0; i < GameSetup.numOtherBalls; i++) 
            {
                xBalls[i].rollinProp.heatValue = xBalls[i].rollinProp.heatValue-counter.dt*0.1f;
                if (xBalls[i].rollinProp.heatValue < 0.0f) xBalls[i].rollinProp.heatValue = 0.0f;
            }
			
            if (ball.move.lavaSubFraction > 0.0f)
            {
                ball.rollinProp.heatValue = ball.rollinProp.heatValue + ball.move.lavaSubFraction * counter.dt * 0.4f;
                if (ball.rollinProp.heatValue > 1.0f) ball.rollinProp.heatValue = 1.0f;
            }
            for (i = 0; i < GameSetup.numOtherBalls; i++) 
            {
                if (xBalls[i].move.lavaSubFraction > 0.0f)
                {
                    xBalls[i].rollinProp.heatValue = xBalls[i].rollinProp.heatValue + xBalls[i].move.lavaSubFraction * counter.dt * 0.4f;
                    if (xBalls[i].rollinProp.heatValue > 1.0f) xBalls[i].rollinProp.heatValue = 1.0f;
                }
            }
            ball.ChargeEnergy(counter);
            for (i = 0; i < GameSetup.numOtherBalls; i++)
            {
                xBalls[i].ChargeEnergy(counter);
            }
            // The escape-island event can end the level only while there is no victory yet.
            if (!isVictory)
            {
                if (currentTrack.CheckForEscapeIslandEvent(ball, coaster, lava, counter))
                {
                    SetEscapeIslandVictory();
                }
            }
            if (!isVictory & !isLostLevel & !isMenuMode)
            {
                // CheckForVictoryLost reports victory through its return value and loss through
                // the ref flag. Either way the player ball is marked as having reached the end.
                if (currentEvent.GetRaceData().CheckForVictoryLost(ball, coaster, counter, rand, scoreObj, ref isLostLevel))
                {
                    SetVictory();
                    ball.SetEndReached();
                }
                if (isLostLevel)
                {
                    SetLost();
                    ball.SetEndReached();
                }
            }
            // Outside menus each other ball is marked finished once IsEndReached holds.
            if (!isMenuMode)
            {
                for (i = 0; i < GameSetup.numOtherBalls; i++)
                {
                    if (xBalls[i].IsEndReached(coaster, currentEvent, isVictory))
                    {
                        xBalls[i].SetEndReached();
                    }
                }
            }
            // The camera moves before the sounds, so distances, speeds and balance use this
            // frame's camera.
            MoveCamera();
            DoSounds();
            DoOtherBallSounds();
            
            if (!isVictory & !isLostLevel & !isMenuMode)
            {
                // The player's level times stop counting once the level is won or lost.
                ball.rollinProp.levelTime = counter.CountLevelTime(ball.rollinProp.levelTime,currentEvent);
                ball.rollinProp.levelTimeTotal = counter.CountLevelTimeTotal(ball.rollinProp.levelTimeTotal);
            }
            if (!isMenuMode)
            {
                for (i = 0; i < GameSetup.numOtherBalls; i++)
                {
                    // Each other ball's total time stops when that ball reaches the end of the
                    // level.
                    if (!xBalls[i].rollinProp.isEndOfLevelReached) xBalls[i].rollinProp.levelTimeTotal = counter.CountLevelTimeTotal(xBalls[i].rollinProp.levelTimeTotal);
                }
            }
            
                // ChangeAI runs after the sound update, so new attack states take effect in the
                // next frame's movement.
                ChangeAI();
            // After victory, unfinished balls within 1.2 segments of the last segment are kept in
            // attack mode. For example, with 101 segments the threshold is 100 - 1.2 = 98.8, so
            // coasterPosition must be at least 0.988. Re-setting the timer to 1 every frame keeps
            // them attacking while the condition holds.
            if (isVictory)
            {
                for (i = 0; i < GameSetup.numOtherBalls; i++)
                {
                    if (xBalls[i].coasterPosition * (coaster.nSegments - 1.0f) >= coaster.nSegments - 1 - 1.2f & !xBalls[i].rollinProp.isEndOfLevelReached)
                    {
                        xBalls[i].isAttackPlayer = true;
                        xBalls[i].attackPlayerTime = 1.0f;
                    }
                }
            }
        }
    }
}
