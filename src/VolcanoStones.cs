/*
 * Simulates stones thrown from a volcano as CPU particles under constant gravity, with behaviour
 * picked by which race area is current. ReleaseEruption spawns a burst at the crater position held
 * by a VolcanoSmoke, but only while that class's static eruption flag is set, and it chooses
 * counts, colours, speeds and sizes per zone. UpdateParticles then ages, moves, recolours and
 * grounds the stones each frame. It ends by filling the base class's vertex buffer, ready for
 * DrawParticles. The zone comes from comparing the area name against GameSetup.areaNames entries 1
 * to 3, with 0 for any other area.
 */
using System;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;


namespace RollinCoaster
{
    public class VolcanoStones : SparksCpu
    {
        /// <summary>
        /// Acceleration added to every stone's velocity each frame; the constructor sets it to 60
        /// units per second squared downward.
        /// </summary>
        public Vector3 acc;
        /// <summary>
        /// Uses a 10000-slot pool and swaps in the lava stone texture and effect.
        /// </summary>
        public VolcanoStones()
            : base(10000)
        {

            textureFilename = "particles/lavastone.png";
            effectFilename = "sparkscpulavatech.fx";
            acc = new Vector3(0, -60, 0);
            nameDesc = "volcano stones";
        }



        /// <summary>
        /// Per-frame update. It ages slots first, so stones spawned by ReleaseEruption before this
        /// call survive the frame. It must run before drawing because it ends by repacking the
        /// vertex buffer.
        /// </summary>
        public void UpdateParticles(Counter counter, GroundMap groundMap, RaceArea currentArea)
        {
            CheckIsAlive(counter);


            //flags
            //for normal volcano 0, for blue 1 , for ho0 2, for mine 3
            int zone = 0;

            if (currentArea.name == GameSetup.areaNames[1]) zone = 1;
            if (currentArea.name == GameSetup.areaNames[2]) zone = 2;
            if (currentArea.name == GameSetup.areaNames[3]) zone = 3;

            for (int loop = 0; loop < maxNumParticles; loop++)
            {
                if (isAlive[loop])
                {
                    // Alpha stays 1 until the last tenth of the lifetime, then falls linearly to
                    // 0. With a 20 s life, fading starts at 2 s left, and alpha is 0.5 at 1 s
                    // left.
                    float alphaFrac = FMath.Saturate((lifeTimeLeftToLiveSecs[loop] / totalLifeTimeSecs[loop]) * 10.0f);// mult faktor ej bra
                    color[loop].Alpha = alphaFrac;

                    // Velocity is updated before position, so this frame's gravity already affects
                    // this frame's move.
                    speed[loop] += acc * counter.dtLevelPlay;
                    pos[loop] += speed[loop] * counter.dtLevelPlay;

                    // Zones 2 and 3 darken stones using counter.dt rather than the level-play
                    // step. A factor of 1 - 0.1·dt per frame works out to red dropping by roughly
                    // 10% per second.
                    if (zone == 2)
                    {
                        color[loop].Red *= (1.0f - counter.dt * 0.1f);
                        color[loop].Green *= (1.0f - counter.dt * 0.1f);
                    }
                    if (zone == 3)
                    {
                        color[loop].Red *= (1.0f - counter.dt * 0.1f);
                        color[loop].Green *= (1.0f - counter.dt * 0.12f);
                        color[loop].Blue *= (1.0f - counter.dt * 0.2f);
                    }





                    // Ground height under the stone's horizontal position; a stone at or below it
                    // counts as landed.
                    float height = groundMap.Height(pos[loop].X, pos[loop].Z);


                    if (pos[loop].Y <= height)
                    {
                        // Zone 0 bounces: the stone is lifted 5 units above ground, and a downward
                        // Y speed is reflected at 40%; otherwise the whole velocity is damped by 1
                        // - 2·dt. The stone is marked dead once |speed.Y| is below 5. A stone
                        // landing at -50 leaves at 20, next roughly 8, then roughly 3.2, and is
                        // dropped.
                        if (zone == 0)//normal
                        {
                            pos[loop].Y = height + 5.0f;
                            if (speed[loop].Y < 0.0f)
                            {
                                speed[loop].Y = -speed[loop].Y * 0.4f;
                            }
                            else
                            {
                                speed[loop] = (1.0f - 2.0f * counter.dtLevelPlay) * speed[loop];
                            }
                            if (Math.Abs(speed[loop].Y) < 5.0f) isAlive[loop] = false;
                        }
                        else if (zone == 1)//blue
                        {
                            // Zone 1 bounces the same way with a 1-unit lift, but it tests signed
                            // speed. Any stone still moving down, or rising slower than 5 after
                            // the bounce, is marked dead.
                            pos[loop].Y = height + 1.0f;
                            if (speed[loop].Y < 0.0f) speed[loop].Y = -speed[loop].Y * 0.4f;
                            else
                            {
                                speed[loop] = (1.0f - 2.0f * counter.dtLevelPlay) * speed[loop];
                            }
                            if (speed[loop].Y < 5.0f) isAlive[loop] = false;
                        }
                        else if (zone == 2)//ho
                        {

                            // Zones 2 and 3 stop the stone on the ground. It stays alive and keeps
                            // fading until its lifetime runs out.
                            pos[loop].Y = height;
                            speed[loop] = new Vector3(0, 0, 0);
                        }
                        else if (zone == 3)//mine
                        {

                            pos[loop].Y = height;
                            speed[loop] = new Vector3(0, 0, 0);
                        }

                    }
                }
            }
            // Runs after every isAlive change above, so stones marked dead this frame are already
            // left out of the packed buffer.
            FillVertexBuffer();


        }



        /// <summary>
        /// Spawns one burst from the crater at vs.eruptionPos[vs.eruptionCounter]. It does nothing
        /// while VolcanoSmoke.isEruptionBlow is false, so calling it every frame adds a burst on
        /// each frame the flag stays set.
        /// </summary>
        public void ReleaseEruption(Track track, GroundMap groundMap, Random rand,
            VolcanoSmoke vs, RaceArea currentArea, LavaMap lava)
        {


            if (!VolcanoSmoke.isEruptionBlow) return;

            //for normal volcano 0, for blue 1 , for ho0 2, for mine 3
            int zone = 0;

            if (currentArea.name == GameSetup.areaNames[1]) zone = 1;
            if (currentArea.name == GameSetup.areaNames[2]) zone = 2;
            if (currentArea.name == GameSetup.areaNames[3]) zone = 3;


            // Next's upper bound is exclusive. Zone 0 adds 30 to 119 stones and recolours after
            // every 20 to 99 of them. Zone 1 adds 0 to 19. Zone 2 adds 150 to 299 and recolours
            // every 1 to 4.
            int numToAdd = rand.Next(30, 120);
            int counter1 = rand.Next(20, 100);
            if (zone == 1) numToAdd = rand.Next(0, 20);
            if (zone == 2)
            {
                numToAdd = rand.Next(150, 300);
                counter1 = rand.Next(1, 5);
            }
            if (zone == 3)
            {
                // Next(100, 100) returns 100, so the count is 100 plus 50 times eruptionFrac to
                // the 0.2 power, truncated. An eruptionFrac of 0.5 gives 100 + 43 = 143.
                numToAdd = rand.Next(100, 100) + (int)(FMath.Pow(lava.eruptionFrac, 0.2f) * 50);
                counter1 = rand.Next(1, 10);
            }
            Vector3 craterPos = vs.eruptionPos[vs.eruptionCounter];
            // Starting colour for the burst, built from random channels per zone. In zone 0 every
            // channel stays below 0.25. In zone 2 red is in [0.5, 1) and green is at most half of
            // red. In zone 3 red falls as eruptionFrac rises.
            ColorValue colv = new ColorValue();


            if (zone == 0)
            {
                float rColor = (float)rand.NextDouble() * 0.1f;
                float gColor = (float)rand.NextDouble() * 0.15f;
                colv = new ColorValue(rColor + gColor,
                    rColor + gColor * 0.5f, rColor, 1.0f);
            }
            else if (zone == 1)
            {
                float rColor = (float)rand.NextDouble() * 0.3f;
                float gColor = (float)rand.NextDouble() * 0.2f;
                colv = new ColorValue(rColor + gColor,
                    rColor * 0.15f + gColor, 0.0f, 1.0f);
            }
            else if (zone == 2)
            {
                float rColor = (float)rand.NextDouble() * 0.5f + 0.5f;
                float gColor = Math.Min(rColor * 0.5f, (float)rand.NextDouble());
                colv = new ColorValue(rColor, gColor, 0.0f, 1.0f);
            }
            else if (zone == 3)
            {
                float rColor = 1.0f - lava.eruptionFrac * 0.5f;
                float gColor = Math.Min(rColor * 0.8f, (float)rand.NextDouble());
                float bColor = Math.Min(gColor * 0.5f, (float)rand.NextDouble());
                colv = new ColorValue(rColor, gColor, bColor, 1.0f);
            }

            #region sizes
            // Base sprite size and base lifetime in seconds for every stone in the burst.
            float sizey = 30;
            float timeToLi = 20.0f;
            Vector3 speedy = new Vector3();
            for (int loop2 = 0; loop2 < numToAdd; loop2++)
            {
                float randAfr;

                // Launch velocity per zone. Zone 0 gets horizontal components in [-100, 100) and
                // upward speed 160 to 310; zone 1 gets upward 300 to 390. Zone 2 scales the
                // smoke's eruption velocity, Y by [0.1, 0.7) and X and Z by [0.1, 1.1), with the
                // powers biasing toward the low end. Zone 3 rises 100 to 500 and spreads
                // horizontally by the extra factor eruptionFrac^0.2 + 1.
                if (zone == 0)
                {
                    speedy = new Vector3(((float)rand.NextDouble() * 2.0f - 1.0f) * 100.0f,
                        (float)rand.NextDouble() * 150.0f + 160.0f, ((float)rand.NextDouble() * 2.0f - 1.0f) * 100.0f);
                }
                else if (zone == 1)
                {
                    speedy = new Vector3(((float)rand.NextDouble() * 2.0f - 1.0f) * 100.0f,
                        (float)rand.NextDouble() * 90.0f + 300.0f, ((float)rand.NextDouble() * 2.0f - 1.0f) * 100.0f);
                }
                else if (zone == 2)
                {
                    speedy = vs.eruptionVel[vs.eruptionCounter];
                    speedy.Y *= FMath.Pow((float)rand.NextDouble(), 2.5f) * 0.6f + 0.1f;

                    speedy.X *= FMath.Sq((float)rand.NextDouble()) * 1.0f + 0.1f;
                    speedy.Z *= FMath.Sq((float)rand.NextDouble()) * 1.0f + 0.1f;
                }
                else if (zone == 3)
                {
                    randAfr = FMath.Pow(lava.eruptionFrac, 0.2f) + 1.0f;
                    speedy = new Vector3(((float)rand.NextDouble() * 2.0f - 1.0f) * 100.0f * randAfr,
                        (float)rand.NextDouble() * 400.0f + 100.0f, ((float)rand.NextDouble() * 2.0f - 1.0f) * 100.0f * randAfr);
                }






                // Sprite size per zone. Zone 0 multiplies 30 by 1 + 2·r^4, so most stones stay
                // near 30 and a few approach 90. Zone 1 multiplies by 1 + 3·r^2, up to 120. Zones
                // 2 and 3 replace the size with 30 × (0.5 + 5r), from 15 to 165.
                float blowGlobReal = sizey;
                //blow strength sizey
                if (zone == 0) blowGlobReal *= FMath.Pow((float)rand.NextDouble(), 4.0f) * 2.0f + 1.0f;
                if (zone == 1) blowGlobReal *= FMath.Pow((float)rand.NextDouble(), 2.0f) * 3.0f + 1.0f;
                else if (zone == 2) blowGlobReal = sizey * (((float)rand.NextDouble()) * 5.0f + 0.5f);
                else if (zone == 3) blowGlobReal = sizey * (((float)rand.NextDouble()) * 5.0f + 0.5f);



                // Lifetime in seconds handed to AddSpark: 20, or 12 in zone 2.
                float endSize = timeToLi;
                if (zone == 2) endSize *= 0.6f;
                if (zone == 3) endSize *= (1.0f);

                // Once the 10000-slot ring wraps, each new stone overwrites the oldest slot, even
                // if that stone is still flying.
                AddSpark(craterPos,
                                    speedy,
                                    colv,
                                    blowGlobReal,
                                    endSize);



                //deciding when to use strong blue and ho
                counter1--;
                // Counts down the stones left in the current colour batch, so stones come out in
                // same-coloured runs. At zero a new colour is rolled and the countdown restarts at
                // 20 to 99, or at 1 to 4 in zone 2. The zone 0 reroll allows a slightly larger
                // green term, up to 0.2, than the initial pick.
                if (counter1 <= 0)
                {
                    counter1 = rand.Next(20, 100);

                    if (zone == 0)
                    {
                        float rColor = (float)rand.NextDouble() * 0.1f;
                        float gColor = (float)rand.NextDouble() * 0.2f;
                        colv = new ColorValue(rColor + gColor,
                            rColor + gColor * 0.5f, rColor, 1.0f);
                    }
                    else if (zone == 1)
                    {
                        float rColor = (float)rand.NextDouble() * 0.3f;
                        float gColor = (float)rand.NextDouble() * 0.2f;
                        colv = new ColorValue(rColor + gColor,
                            rColor * 0.15f + gColor, 0.0f, 1.0f);
                    }
                    else if (zone == 2)
                    {
                        float rColor = (float)rand.NextDouble() * 0.5f + 0.5f;
                        float gColor = Math.Min(rColor * 0.5f, (float)rand.NextDouble());
                        colv = new ColorValue(rColor, gColor, 0.0f, 1.0f);
                        counter1 = rand.Next(1, 5);
                    }
                    else if (zone == 3)
                    {
                        float rColor = 1.0f - lava.eruptionFrac * 0.5f;
                        float gColor = Math.Min(rColor * 0.8f, (float)rand.NextDouble());
                        float bColor = Math.Min(gColor * 0.5f, (float)rand.NextDouble());
                        colv = new ColorValue(rColor, gColor, bColor, 1.0f);
                    }
                }
            }
            #endregion
        }


    }
}
