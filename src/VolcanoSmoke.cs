/*
 * Drives a volcano's smoke plume as a pool of up to 100 eruption emitters. Each emitter has its
 * own position, velocity, acceleration, colour, life and size, flies on a ballistic path, and
 * feeds particles into one shared Sparks system. Each frame, ReleaseSmoke calls ReleaseEruption,
 * which may launch a burst of emitters tuned by area number or intro stage, and then adds
 * particles at every active emitter. UpdateParticles moves the emitters and has the particle
 * system cull and refill its vertex buffer, and DrawParticles sets shader parameters and renders.
 * Static flags carry state between calls: isEruptionBlow tells EruptionSound that a burst happened
 * this frame, and the force flags let other code demand or hold back a burst.
 */
using System;

using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;

namespace RollinCoaster
{
    /// <summary>
    /// Emitter slots live in parallel arrays that share one index, so a slot's position, velocity,
    /// colour, life and size must always be read and written together.
    /// </summary>
    public class VolcanoSmoke
    {
        /// <summary>
        /// Sets the length of every per-slot array in the constructor, so changing it afterwards
        /// would index past the arrays.
        /// </summary>
        public int maxNumEruptions;
        public Vector3[] eruptionPos;
        public Vector3[] eruptionVel;
        public Vector3[] eruptionAcc;
        public ColorValue[] eruptionColv;
        public bool[] isEruptionActive;
        /// <summary>
        /// Seconds left before UpdateEruptions frees the slot.
        /// </summary>
        public float[] eruptionLifeLeft;
        /// <summary>
        /// Size multiplier for the slot's particles and for sound and quake strength; it shrinks by
        /// 0.01 per second.
        /// </summary>
        public float[] eruptionSize;
        /// <summary>
        /// Index of the most recently filled slot; EruptionSound reads eruptionSize at this index
        /// to scale loudness.
        /// </summary>
        public int eruptionCounter;
        /// <summary>
        /// Set true only in a ReleaseEruption call that launched a burst and set false in any call
        /// that did not, so EruptionSound fires once per burst.
        /// </summary>
        public static bool isEruptionBlow = false;
        /// <summary>
        /// Bypasses the random chance, the particle cap and isForceNoEruptionBlow for one burst,
        /// and is cleared as soon as that burst launches.
        /// </summary>
        public static bool isForceEruptionBlow = false;
        /// <summary>
        /// Latches true once a forced burst has launched; nothing here clears it.
        /// </summary>
        public static bool isHasForcedEruptionBlow = false;
        /// <summary>
        /// Blocks random bursts and is cleared only when a burst launches, which while it is set
        /// means a forced one.
        /// </summary>
        public static bool isForceNoEruptionBlow = false;

        public Sparks particles;
        public Vector3 acceleration;
        public float size;
        public float sizeVariation;
        /// <summary>
        /// Static because DrawParticles chooses it and UpdateEffectParticles reads it; it indexes
        /// particles.textures, where 0 is the ash cloud and 1 is the lava flame.
        /// </summary>
        public static int textureIndex = 0;
        public string[] textureFilenames;

        public VolcanoSmoke()
        {
            // A single particle system with room for 20000 sparks is shared by all emitters;
            // ReleaseEruption's caps of 9000 and 15000 stay below this.
            particles = new Sparks(20000);
            particles.nameDesc = "volcano smoke";
            particles.effectFilename = "sparksvolcanosmoketech.fx";
            // The order matters: textureIndex 0 and 1 select these two entries.
            particles.textureFilenames = new string[2] { "particles/ashcloud3.png", "particles/lavaflameparticle2.png" };
            // Only the array is made here; the textures are loaded later through LoadTexture.
            particles.textures = new Microsoft.DirectX.Direct3D.Texture[particles.textureFilenames.Length];
            VolcanoSmoke.textureIndex = 0;
            particles.lifetime0 = 10;
            particles.lifetimeVariation = 1;
            particles.size0 = 1000;
            particles.sizeVariation = 500;
            // Passed to the shader as "accel" in UpdateEffectParticles.
            particles.acceleration = new Vector3(1, 2, 5);

            maxNumEruptions = 100;
            isEruptionActive = new bool[maxNumEruptions];
            eruptionPos = new Vector3[maxNumEruptions];
            eruptionVel = new Vector3[maxNumEruptions];
            eruptionAcc = new Vector3[maxNumEruptions];
            eruptionColv = new ColorValue[maxNumEruptions];
            eruptionLifeLeft = new float[maxNumEruptions];
            eruptionSize = new float[maxNumEruptions];
            // eruptionSize is not set here and keeps the array default of 0 until a slot is first
            // released.
            for (int i = 0; i < maxNumEruptions; i++)
            {
                isEruptionActive[i] = false;
                eruptionColv[i] = new ColorValue(1, 1, 1, 1);
                eruptionPos[i] = new Vector3();
                eruptionVel[i] = new Vector3();
                eruptionAcc[i] = new Vector3();
                eruptionLifeLeft[i] = 10;
            }
			
        }

        /// <summary>
        /// Empties the particle system and frees every emitter slot; positions, velocities and
        /// eruptionCounter keep their old values and are overwritten on reuse.
        /// </summary>
        public void KillAll()
        {
            particles.KillAll();
            for (int i = 0; i < maxNumEruptions; i++)
            {
                isEruptionActive[i] = false;
            }
        }

        /// <summary>
        /// Plays the explosion sound for a burst launched this frame and, in intro mode, shakes the
        /// camera; it should run after ReleaseEruption in the same frame.
        /// </summary>
        public void EruptionSound(Track track, Camera camera,Random rand,RaceArea currentArea)
        {
            if (isEruptionBlow == false) return;
            float soundMax = 20;
            if (Intro.isIntroMode) soundMax = 40;
            Vector3 centreMap = track.Map2Level(new Vector3(128, 0, 128));
            float distanceToCentre = Vector3.Length(centreMap - camera.pos);

            // Louder for bigger eruptions; for example, size 1 gives 20 × 1.5 = 30.
            soundMax *= eruptionSize[eruptionCounter] * 0.5f + 1;

            // Falls off with distance to the map centre: half volume at 3000 units, so 30 becomes
            // 15.
            float soundVol = soundMax * (3000.0f / (distanceToCentre + 3000.0f));
            float quakeFactor = 0.5f;

            Vector3 dir = centreMap;
            dir.Normalize();
            // Stereo balance is the dot product of camera.right with the normalized level position
            // of the map centre, scaled by 0.07 when applied.
            float soundBal = Vector3.Dot(camera.right, dir);

            // Branches match the area by name against the order of GameSetup.areaNames; an area
            // matching none of the four plays no sound.
            if (currentArea.name == GameSetup.areaNames[0])
            {
                SoundHandler.SetFreq(SoundHandler.SoundType.explosion, rand.Next(18000, 35000));
                SoundHandler.SetBalance(SoundHandler.SoundType.explosion, soundBal * 0.07f);
                SoundHandler.Volume(SoundHandler.SoundType.explosion, soundVol);
                SoundHandler.PlaySound(SoundHandler.SoundType.explosion);
            }
            else if (currentArea.name == GameSetup.areaNames[1])
            {
                quakeFactor = 0.5f;
                SoundHandler.SetFreq(SoundHandler.SoundType.explosion, rand.Next(15000, 75000));
                SoundHandler.SetBalance(SoundHandler.SoundType.explosion, soundBal * 0.07f);
                SoundHandler.Volume(SoundHandler.SoundType.explosion, soundVol);
                SoundHandler.PlaySound(SoundHandler.SoundType.explosion);
            }
            else if (currentArea.name == GameSetup.areaNames[2])
            {
                quakeFactor = 0.6f;
                SoundHandler.SetFreq(SoundHandler.SoundType.explosion, rand.Next(15000, 75000));
                SoundHandler.SetBalance(SoundHandler.SoundType.explosion, soundBal * 0.07f);
                SoundHandler.Volume(SoundHandler.SoundType.explosion, soundVol);
                SoundHandler.PlaySound(SoundHandler.SoundType.explosion);
            }
            else if (currentArea.name == GameSetup.areaNames[3])
            {
                quakeFactor = 1f;
                // The last area uses a square-root falloff that drops more slowly; at 4000 units
                // the volume is sqrt(0.5) ≈ 0.71 of soundMax.
                soundVol = soundMax * FMath.Sqrt(4000.0f / (distanceToCentre + 4000.0f));
                SoundHandler.SetFreq(SoundHandler.SoundType.explosion, rand.Next(15000, 75000));
                SoundHandler.SetBalance(SoundHandler.SoundType.explosion, soundBal*0.07f);
                SoundHandler.Volume(SoundHandler.SoundType.explosion, soundVol);
                SoundHandler.PlaySound(SoundHandler.SoundType.explosion);
            }
            // Quake happens only in intro mode. Its factor halves at 8000 units, and its strength
            // is 7 × (size × 0.5 + 1), which is 10.5 at size 1.
            if (Intro.isIntroMode)
            {
                quakeFactor *= 8000.0f / (distanceToCentre + 8000.0f);
                camera.Quake(7*(eruptionSize[eruptionCounter] * 0.5f + 1), quakeFactor);
                camera.QuakeButtons(3, quakeFactor*0.4f);
 
            }
        }

        /// <summary>
        /// Decides randomly whether a burst starts, then fills numReleases emitter slots with
        /// per-area starting position, velocity, colour, life and size.
        /// </summary>
        public void ReleaseEruption(Track track, GroundMap groundMap, Random rand,Counter counter,int areaNum,LavaMap lava,Camera camera)
        {
            bool doEruption = false;

            // Uses non-short-circuit | and &, so & binds first: (chance & below cap & not
            // suppressed) | forced. The first matching branch wins, so an intro type can pick one
            // area's odds while areaNum picks another area's emitter settings below.
            if (Intro.introType == Intro.IntroType.PressStartFirstTime | areaNum==0)
            {
                // Comparing NextDouble with dt × rate makes the chance per second roughly
                // constant: about 0.3 bursts per second here, 3 for area 1, 1 for area 2, and 0.5
                // + 2 × eruptionFrac for area 3.
                doEruption=(rand.NextDouble() < counter.dt * 0.3f & particles.numParticles < 9000 & isForceNoEruptionBlow==false | isForceEruptionBlow == true);
            }
            else if (Intro.introType == Intro.IntroType.CutScenePart2 | areaNum==1)
            {
                doEruption = (rand.NextDouble() < counter.dt*3f & particles.numParticles < 15000 & isForceNoEruptionBlow == false | isForceEruptionBlow == true);
            }
            else if (Intro.introType == Intro.IntroType.CutScenePart3 | areaNum == 2)
            {
                doEruption = (rand.NextDouble() < counter.dt * 1f & particles.numParticles < 15000 & isForceNoEruptionBlow == false | isForceEruptionBlow == true);
            }
            else if (Intro.introType == Intro.IntroType.CutScenePart4 | areaNum == 3)
            {
                doEruption = (rand.NextDouble() < counter.dt * (0.5f+lava.eruptionFrac*2) & particles.numParticles < 15000 & isForceNoEruptionBlow == false | isForceEruptionBlow == true);
            }

            if (doEruption==true)
            {
                // Next has an exclusive upper bound, so this gives 6 to 19 emitters.
                int numReleases = rand.Next(6, 20);
                if (Intro.introType == Intro.IntroType.CutScenePart2 | areaNum == 1)
                {
                    numReleases = 1;
                    if (isForceEruptionBlow == true) numReleases = 12;
                }
                else if (Intro.introType == Intro.IntroType.CutScenePart3 | areaNum == 2)
                {
                    // Always 1, because Next(1, 2) can only return 1.
                    numReleases = rand.Next(1, 2);
                    if (isForceEruptionBlow == true) numReleases = 12;
                }
                else if (Intro.introType == Intro.IntroType.CutScenePart4 | areaNum == 3)
                {
                    // NextDouble is below 1, so this truncates to 5.
                    numReleases = (int)(rand.NextDouble() * 1 + 5 - lava.eruptionFrac*0);
                    if (numReleases == 0) numReleases = 1;
                    if (isForceEruptionBlow == true) numReleases = 10;
                    float distToCentre = (camera.pos - GameSetup.midMap).Length();
                    // Shake strength falls with distance from midMap: 10 at the centre, 1 at 9000
                    // units.
                    float camQuake = (10000.0f / (distToCentre + 1000.0f));
                    camera.Quake(0.3f * camQuake, lava.eruptionFrac * camQuake);
                    camera.QuakeButtons(0.3f * camQuake, lava.eruptionFrac * camQuake * 0.6f);
                }

                // These flags are reset only after numReleases has read isForceEruptionBlow above;
                // clearing them earlier would lose the forced emitter count.
                isEruptionBlow = true;
                if (isForceEruptionBlow==true) isHasForcedEruptionBlow = true;
                isForceEruptionBlow = false;
                isForceNoEruptionBlow = false;
                for (int j = 0; j < numReleases; j++)
                {
                    int count = 0;

                    // Advances to the next slot, skipping active ones; if all 100 are active, the
                    // loop stops after a full lap and the slot it lands on is overwritten.
                    eruptionCounter++;
                    if (eruptionCounter >= maxNumEruptions) eruptionCounter = 0;
                    while (isEruptionActive[eruptionCounter] == true & count < maxNumEruptions)
                    {
                        count++;
                        eruptionCounter++;
                        if (eruptionCounter >= maxNumEruptions) eruptionCounter = 0;
                    }
                    isEruptionActive[eruptionCounter] = true;
                    Vector3 startPos = track.Map2Level(new Vector3(127.5f, 0.0f, 127.5f));
                    startPos.Y = GameSetup.worldHeight*0.4f;
                    // Scatter extent of 5 map cells per axis converted to level units; in area 3
                    // it widens with eruptionFrac, to 25 cells at 0.5.
                    Vector3 dirSpace = (track.Map2Level(new Vector3(5.0f, 0.0f, 5.0f)) - track.Map2Level(new Vector3(0.0f,0.0f,0.0f)));
                    if (areaNum == 1) dirSpace = (track.Map2Level(new Vector3(6.0f, 0.0f, 6.0f)) - track.Map2Level(new Vector3(0.0f,0.0f,0.0f)));
                    if (areaNum == 3) dirSpace = (track.Map2Level(new Vector3(5.0f + lava.eruptionFrac * 40, 0.0f, 5.0f + lava.eruptionFrac * 40.0f)) - track.Map2Level(new Vector3(0.0f, 0.0f, 0.0f)));
                    // Zero Y keeps the scatter horizontal, and the next lines put the emitter 10
                    // units above the ground at the scattered point.
                    dirSpace.Y = 0;
                    eruptionPos[eruptionCounter] = startPos + RandomVector11(rand, dirSpace);
                    eruptionPos[eruptionCounter].Y = groundMap.Height(eruptionPos[eruptionCounter].X, eruptionPos[eruptionCounter].Z) + 10;
                    // The default launch is 90 to 340 upward and ±100 sideways; areas 1 to 3
                    // replace it with faster throws.
                    eruptionVel[eruptionCounter].Y = (float)rand.NextDouble() * 250 + 90;
                    eruptionVel[eruptionCounter].X = ((float)rand.NextDouble() * 2 - 1) * 100;
                    eruptionVel[eruptionCounter].Z = ((float)rand.NextDouble() * 2 - 1) * 100;
                    if (areaNum == 1)
                    {
                        eruptionVel[eruptionCounter].Y = (float)rand.NextDouble() * 50 + 420;
                        eruptionVel[eruptionCounter].X = ((float)rand.NextDouble() * 2 - 1) * 170;
                        eruptionVel[eruptionCounter].Z = ((float)rand.NextDouble() * 2 - 1) * 170;
                    }
                    else if (areaNum == 2)
                    {
                        eruptionVel[eruptionCounter].Y = (float)rand.NextDouble() * 150 + 520;
                        eruptionVel[eruptionCounter].X = ((float)rand.NextDouble() * 2 - 1) * 170 ;
                        eruptionVel[eruptionCounter].Z = ((float)rand.NextDouble() * 2 - 1) * 170 ;
                    }
                    else if (areaNum == 3)
                    {
                        // xzMult runs from 1 to 6 as eruptionFrac goes from 0 to 1; at 1 the
                        // launch is 750 to 950 upward and ±240 sideways.
                        float xzMult = 1 + lava.eruptionFrac * 5;
                        eruptionVel[eruptionCounter].Y = (float)rand.NextDouble() * 200 + 600 + xzMult * 25;
                        eruptionVel[eruptionCounter].X = ((float)rand.NextDouble() * 2 - 1) * 40 * xzMult;
                        eruptionVel[eruptionCounter].Z = ((float)rand.NextDouble() * 2 - 1) * 40 * xzMult;
                    }
                    // Constant downward pull that bends the flight path in UpdateEruptions.
                    eruptionAcc[eruptionCounter] = new Vector3(0, -40, 0);
                    if (areaNum == 3) eruptionAcc[eruptionCounter]= new Vector3(0, -50, 0);

                    // For an areaNum outside 0 to 3, the colour, life and size below are not set
                    // and the slot keeps its values from earlier use.
                    float blackness = 0;
                    float greyness = 0;
                    if (areaNum == 0)
                    {
                        blackness = (float)rand.NextDouble() * 0.8f + 0.2f;
                        greyness = (float)rand.NextDouble() * 0.5f;
                        // In area 0, blackness (0.2 to 1) sets brightness and greyness cuts blue
                        // more than green, giving a warm grey at alpha 0.6.
                        eruptionColv[eruptionCounter] = new ColorValue(blackness, blackness * (1 - 0.5f * greyness),  blackness * (1 - greyness), 0.6f);
                    }
                    else if (areaNum == 1)
                    {
                        blackness = 0;
                        greyness = (float)rand.NextDouble() * 0.1f;
                        // With blackness 0, all channels are black whatever greyness is, and alpha
                        // is a faint 0.12.
                        eruptionColv[eruptionCounter] = new ColorValue(blackness, blackness * (1 - 0.5f * greyness), blackness * (1 - greyness), 0.12f);
                    }
                    else if (areaNum == 2)
                    {
                        blackness = (float)rand.NextDouble() * 0.08f;
                        eruptionColv[eruptionCounter] = new ColorValue(blackness, blackness, blackness, 0.1f);
                    }
                    else if (areaNum == 3)
                    {
                        float red = 1f;
                        // Green runs from 0.5 up to 2.0 at full eruptionFrac and is not clamped
                        // here.
                        float green = 0.5f + (float)rand.NextDouble()*0.5f + lava.eruptionFrac * 0.5f;
                        float blue = (float)rand.NextDouble() * 0.3f + lava.eruptionFrac*0.4f;
                        eruptionColv[eruptionCounter] = new ColorValue(red, green,blue, 0.4f);
                    }
                    if (areaNum == 0)
                    {
                        eruptionLifeLeft[eruptionCounter] = 5 + (float)rand.NextDouble() * 30;
                        eruptionSize[eruptionCounter] = (float)rand.NextDouble() * 0.5f + 0.5f;
                    }
                    else if (areaNum == 1)
                    {
                        eruptionLifeLeft[eruptionCounter] = 10 + (float)rand.NextDouble() * 7;
                        eruptionSize[eruptionCounter] = (float)rand.NextDouble() * 0.2f + 0.8f;
                    }
                    else if (areaNum == 2)
                    {
                        eruptionLifeLeft[eruptionCounter] = 10;
                        eruptionSize[eruptionCounter] = (float)rand.NextDouble() * 0.2f + 1.5f;
                    }
                    else if (areaNum == 3)
                    {
                        // Area 3 emitters live 20 seconds, down to 10 at full eruptionFrac, and
                        // grow up to 4 size units with it.
                        eruptionLifeLeft[eruptionCounter] = 20-lava.eruptionFrac*10;
                        eruptionSize[eruptionCounter] = (float)rand.NextDouble() * 0.3f + 0.9f + lava.eruptionFrac*4;
                    }
                }
            }
            else isEruptionBlow = false;
        }

        /// <summary>
        /// Moves each active emitter, frees it when its life or size runs out or when it settles,
        /// and fades area 3 colours.
        /// </summary>
        public void  UpdateEruptions(Counter counter, GroundMap groundMap, int areaNum)
        {
            for (int i = 0; i < maxNumEruptions; i++)
            {
                if (isEruptionActive[i] == true)
                {

                    // Velocity is updated before position, so the position step uses the new
                    // velocity.
                    eruptionVel[i] += eruptionAcc[i] * counter.dt;
                    eruptionPos[i] += eruptionVel[i] * counter.dt;
                    eruptionLifeLeft[i]-=counter.dt;
                    if (eruptionLifeLeft[i] <= 0) isEruptionActive[i] = false;
                    // Size loses 0.01 per second, so a size 0.5 emitter would last 50 seconds;
                    // lifeLeft usually ends it first.
                    eruptionSize[i] -= counter.dt * 0.01f; if (eruptionSize[i]<0) isEruptionActive[i] = false;
                    float gHeight = groundMap.Height(eruptionPos[i].X, eruptionPos[i].Z);
                    // On touching the ground the emitter is clamped to the surface. If it is
                    // falling, it bounces with 45% of its speed reversed (−100 becomes +45) and
                    // stops if the rebound is under 1; area 3 emitters stop on first contact.
                    if (eruptionPos[i].Y <= gHeight)
                    {
                        eruptionPos[i].Y = gHeight;
                        if (eruptionVel[i].Y < 0)
                        {
                            if (areaNum == 3) isEruptionActive[i] = false;
                            eruptionVel[i].Y *= -0.45f;
                            if (eruptionVel[i].Y < 1) isEruptionActive[i] = false;
                        }
                    }
                    if (areaNum == 3)
                    {
                        // Blue fades fastest and red slowest, so lava emitters drift toward dark
                        // red while alpha fades slowly.
                        eruptionColv[i].Red *= (1 - counter.dt * 0.5f);
                        eruptionColv[i].Green *= (1 - counter.dt * 0.7f);
                        eruptionColv[i].Blue *= (1 - counter.dt * 0.8f);
                        eruptionColv[i].Alpha *= (1 - counter.dt * 0.05f);
                    }

                }
            }
        }

        /// <summary>
        /// Call once per frame: it may launch new emitters, then emits smoke from every active one,
        /// including those just launched.
        /// </summary>
        public void ReleaseSmoke(float lavaFraction,int areaNum,Track track,GroundMap groundMap,Counter counter,Random rand,LavaMap lava,Camera camera)
        {

            ReleaseEruption(track, groundMap, rand, counter, areaNum, lava, camera);

            for (int i = 0; i < maxNumEruptions; i++)
            {
                if (isEruptionActive[i] == true)
                {
                    int numParticles;
                    // About 20 particles per second per emitter, falling to 6 at full
                    // eruptionFrac. For dt = 0.016 the total is 0.32, so 0 whole particles plus
                    // one more with 32% chance.
                    float totalNew = counter.dt * 20 * (1 - lava.eruptionFrac * 0.7f);
                    numParticles = (int)totalNew;

                    if (rand.NextDouble() <= totalNew - numParticles)
                    {
                        numParticles++;
                    }
                    float lifeTime0 =8;
                    for (int j = 0; j < numParticles; j++)
                    {
                        // Signed radius up to 35 in spherical angles gives each particle a random
                        // direction at a speed of up to 35.
                        float radius = ((float)rand.NextDouble() * 2 - 1) * 35;
                        float theta = ((float)rand.NextDouble() * 2 - 1) * FMath.PI;
                        float phi = ((float)rand.NextDouble() * 2 - 1) * FMath.PI * 2;
                        Vector3 tempVel = new Vector3(radius * FMath.Cos(phi) * FMath.Sin(theta), radius * FMath.Cos(theta), radius * FMath.Sin(phi) * FMath.Sin(theta));
                        ColorValue colVal = eruptionColv[i];
                        // One particle in five gets all channels shifted by the same value in
                        // ±0.25, clamped to 0 to 1.
                        if (rand.NextDouble() < 0.2)
                        {
                            float colAdd  = ((float)rand.NextDouble() * 1 - 0.5f)*0.5f;
                            colVal.Red = FMath.Saturate(colVal.Red + colAdd);
                            colVal.Green = FMath.Saturate(colVal.Green + colAdd);
                            colVal.Blue = FMath.Saturate(colVal.Blue + colAdd);
                        }
                        // The base size of 1500 to 3000 is scaled by the emitter's current size.
                        float size = ((float)rand.NextDouble() * 1500 + 1500) * eruptionSize[i];
                        particles.AddSpark(eruptionPos[i], tempVel, colVal, rand, counter);
                        particles.SetSize(size);
                        // Lifetime is 8 to 12 seconds, reduced by up to 2 at full eruptionFrac.
                        particles.SetLifetime(lifeTime0 + (float)rand.NextDouble() * 4 -  lava.eruptionFrac*2);

                    }
                }
            }
        }

        /// <summary>
        /// Emitters move first so that particle culling and the vertex buffer refill happen after
        /// this frame's emitter changes.
        /// </summary>
        public void UpdateParticles(Counter counter,GroundMap groundMap,int areaNum)
        {
            UpdateEruptions(counter, groundMap, areaNum);

            particles.CheckIsAlive(counter);
            particles.FillVertexBuffer();
        }

        public void CreateVertexBuffer(Device device)
        {
            particles.CreateVertexBuffer(device);
        }

        public void CreateEffect(Device device)
        {
            particles.CreateEffect(device);
        }

        /// <summary>
        /// Each component of vals is scaled by its own uniform value in [−1, 1), so a zero
        /// component stays zero.
        /// </summary>
        public Vector3 RandomVector11(Random rand, Vector3 vals)
        {
            Vector3 output = new Vector3(vals.X * ((float)rand.NextDouble() * 2 - 1),
                            vals.Y * ((float)rand.NextDouble() * 2 - 1),
                            vals.Z * ((float)rand.NextDouble() * 2 - 1));
            return output;
        }


        /// <summary>
        /// Three independent uniform values in [0, 1).
        /// </summary>
        public Vector3 RandomVector01(Random rand)
        {
            Vector3 output = new Vector3((float)rand.NextDouble(),
                            (float)rand.NextDouble(),
                            (float)rand.NextDouble());
            return output;
        }


        public void FillVertexBuffer()
        {
            particles.FillVertexBuffer();
        }

        public void LoadTexture(Device dev)
        {
            particles.LoadTexture(dev);
        }

        /// <summary>
        /// Picks a fog range multiplier, texture and maximum size by area, pushes the shader
        /// parameters, commits them and then draws; it skips all work when no particles exist.
        /// </summary>
        public void DrawParticles(Device device, Camera camera,LightProperties light,Counter counter, RaceArea currentArea)
        {

             if (particles.numParticles == 0) return;
            float fogStartFactor = 1;
            VolcanoSmoke.textureIndex = 0;
            float maxSize = 0.1f;
             // fogStartFactor is passed as fogRangeFactor and multiplies light.fogRange, not
             // fogStart.
             if (currentArea.name == GameSetup.areaNames[1]) fogStartFactor = 2.0f;
            if (currentArea.name == GameSetup.areaNames[2]) fogStartFactor = 2.5f;
            if (currentArea.name == GameSetup.areaNames[3])
            {
                fogStartFactor = 3;
                // The last area switches to the lava flame texture and a larger maxSize.
                VolcanoSmoke.textureIndex = 1;
                maxSize = 0.15f;
            }

            UpdateEffectParticles(camera,light,counter, fogStartFactor, maxSize);
            particles.effect.CommitChanges();
            particles.DrawParticles(device,counter);

        }

        /// <summary>
        /// Writes the named effect parameters from the camera, light and counter. Any exception is
        /// swallowed, so every parameter after the failing one is left with its previous value and
        /// no error is shown.
        /// </summary>
        public void UpdateEffectParticles(Camera camera,LightProperties light,Counter counter,float fogRangeFactor,float maxSize)
        {
            try
            {
                particles.effect.SetValue(EffectHandle.FromString("viewProj"), camera.viewProj);
                particles.effect.SetValue(EffectHandle.FromString("tex0"), particles.textures[VolcanoSmoke.textureIndex]);
                particles.effect.SetValue(EffectHandle.FromString("eyePos"), FMath.Vector3To4Pos(camera.pos));
                particles.effect.SetValue(EffectHandle.FromString("accel"), FMath.Vector3To4Pos(particles.acceleration));
                particles.effect.SetValue(EffectHandle.FromString("timeSecs"), counter.timeSecsLevelPlay);
                particles.effect.SetValue(EffectHandle.FromString("viewportHeight"), GameSetup.windowSizeY);
                particles.effect.SetValue(EffectHandle.FromString("fogColor"), light.fogColor);
                particles.effect.SetValue(EffectHandle.FromString("fogStart"), light.fogStart);
                particles.effect.SetValue(EffectHandle.FromString("fogRange"), light.fogRange * fogRangeFactor);
                particles.effect.SetValue(EffectHandle.FromString("colorLight"), light.diffuse);
                particles.effect.SetValue(EffectHandle.FromString("maxSize"), maxSize);
            }
            catch (Exception)
            {
            }
        }
    }
}
