/*
 * Keeps a fixed-capacity pool of point-sprite particles on the CPU as parallel arrays indexed by
 * slot, and turns the live ones into a point list each frame. AddSpark writes new particles into a
 * ring of slots, overwriting the oldest when the ring wraps. CheckIsAlive or
 * CheckIsAliveNormalTime ages every slot and recounts the living. FillVertexBuffer then packs the
 * living slots into the front of a dynamic vertex buffer, which CreateVertexBuffer must have made
 * first. DrawParticles draws that many points through every pass of the effect, whose parameters
 * UpdateEffect sets.
 */
using System;
using Microsoft.DirectX;

using Microsoft.DirectX.Direct3D;




namespace RollinCoaster
{
    public class SparksCpu : GenericSceneObject
    {
        public string nameDesc;
        /// <summary>
        /// Count of live particles. It is recomputed by the CheckIsAlive methods and again by
        /// FillVertexBuffer, and DrawParticles uses it as the number of points to draw.
        /// </summary>
        public int numParticles;
        public int maxNumParticles;
        /// <summary>
        /// Slot last written by AddSpark, and the slot the Set* methods and SetLifetime edit. It is
        /// advanced before writing, so after construction or KillAll the first spark lands in slot
        /// 1 and slot 0 is only reached on wrap-around.
        /// </summary>
        public int particlePointer;

        /// <summary>
        /// Parallel per-slot arrays, all of length maxNumParticles; entries at one index together
        /// describe one particle. isAlive is rederived from lifeTimeLeftToLiveSecs by the
        /// CheckIsAlive methods.
        /// </summary>
        public bool[] isAlive;
        public Vector3[] pos;
        public float[] lifeTimeLeftToLiveSecs;
        /// <summary>
        /// Lifetime given at spawn, kept so the fraction of life remaining can be computed later.
        /// </summary>
        public float[] totalLifeTimeSecs;
        public float[] size;
        public Vector3[] speed;
        public ColorValue[] color;


        public SparksCpu()
            : this(3000)
        {

        }


        /// <summary>
        /// Allocates every per-slot array at the given capacity with all slots dead: lifetime is 0,
        /// so the first CheckIsAlive keeps them dead. Colour starts white and opaque, and sizes
        /// stay at the float default of zero. The inherited scene-object fields are then pointed at
        /// the CPU particle vertex format and its effect and texture files.
        /// </summary>
        public SparksCpu(int maxNumParticles)
        {
            isAlive = new bool[maxNumParticles];
            for (int loop = 0; loop < maxNumParticles; loop++) isAlive[loop] = false;

            pos = new Vector3[maxNumParticles];
            for (int loop = 0; loop < maxNumParticles; loop++) pos[loop] = new Vector3();

            speed = new Vector3[maxNumParticles];
            for (int loop = 0; loop < maxNumParticles; loop++) speed[loop] = new Vector3();

            lifeTimeLeftToLiveSecs = new float[maxNumParticles];
            for (int loop = 0; loop < maxNumParticles; loop++) lifeTimeLeftToLiveSecs[loop] = 0.0f;

            totalLifeTimeSecs = new float[maxNumParticles];
            for (int loop = 0; loop < maxNumParticles; loop++) totalLifeTimeSecs[loop] = 0.0f;


            particlePointer = 0;



            size = new float[maxNumParticles];

            color = new ColorValue[maxNumParticles];
            for (int loop = 0; loop < maxNumParticles; loop++) color[loop] = new ColorValue(1, 1, 1, 1);

            this.maxNumParticles = maxNumParticles;
            numParticles = 0;

            effectFilename = "sparkscputech.fx";
            textureFilename = "particles/dust1.dds";
            vertexType = typeof(UserVertexFormats.ParticleVertexCpu);
            vertexFormat = UserVertexFormats.ParticleVertexCpu.FVF;
            elements = UserVertexFormats.ParticleVertexCpu.elements;
            vertexSizePerVertex = UserVertexFormats.ParticleVertexCpu.sizePerVert;

        }



        /// <summary>
        /// Each component is drawn uniformly from [-v, v) for the matching component v of vals; for
        /// example, vals (10, 0, 4) gives X in [-10, 10), Y = 0 and Z in [-4, 4).
        /// </summary>
        public Vector3 RandomVector11(Random rand, Vector3 vals)
        {
            Vector3 res = new Vector3(vals.X * ((float)rand.NextDouble() * 2.0f - 1.0f),
                vals.Y * ((float)rand.NextDouble() * 2.0f - 1.0f),
                vals.Z * ((float)rand.NextDouble() * 2.0f - 1.0f));
            return res;
        }



        /// <summary>
        /// Multiplies each component of vec by its own random factor in [1 - variation, 1 +
        /// variation), so with variation 0.2 a component of 10 ends up in [8, 12). Numbers are
        /// drawn for X, Z, Y in that order, which matters when replaying a seeded Random.
        /// </summary>
        public Vector3 CalcSparkVariation(Vector3 vec, float variation, Random rand)
        {
            Vector3 res = new Vector3();
            float randnum1 = 1.0f + ((float)rand.NextDouble() * 2.0f - 1.0f) * variation;
            float randnum2 = 1.0f + ((float)rand.NextDouble() * 2.0f - 1.0f) * variation;
            float randnum3 = 1.0f + ((float)rand.NextDouble() * 2.0f - 1.0f) * variation;

            res.X = vec.X * randnum1;
            res.Z = vec.Z * randnum2;
            res.Y = vec.Y * randnum3;

            return res;
        }


        /// <summary>
        /// Additive counterpart to CalcSparkVariation: each component of the returned offset lies
        /// in [-variation, variation).
        /// </summary>
        public Vector3 CalcSparkVariationAdd(float variation, Random rand)
        {
            float randnum1 = ((float)rand.NextDouble() * 2.0f - 1.0f) * variation;
            float randnum2 = ((float)rand.NextDouble() * 2.0f - 1.0f) * variation;
            float randnum3 = ((float)rand.NextDouble() * 2.0f - 1.0f) * variation;

            return new Vector3(randnum1, randnum2, randnum3);
        }


        /// <summary>
        /// Ages every slot, dead or alive, by the level-play time step and rederives isAlive from
        /// the remaining lifetime alone, so any isAlive value set between calls is replaced here.
        /// numParticles ends as the count of slots with time left.
        /// </summary>
        public void CheckIsAlive(Counter counter)
        {
            numParticles = 0;
            for (int loop = 0; loop < maxNumParticles; loop++)
            {
                lifeTimeLeftToLiveSecs[loop] -= counter.dtLevelPlay;
                if (lifeTimeLeftToLiveSecs[loop] <= 0) isAlive[loop] = false;
                else
                {
                    numParticles++;
                    isAlive[loop] = true;
                }
            }

            if (GameSetup.DEBUG)
            {
            }
        }


        /// <summary>
        /// Same as CheckIsAlive, but it ages slots by counter.dt instead of counter.dtLevelPlay.
        /// </summary>
        public void CheckIsAliveNormalTime(Counter counter)
        {
            numParticles = 0;
            for (int loop = 0; loop < maxNumParticles; loop++)
            {
                lifeTimeLeftToLiveSecs[loop] -= counter.dt;
                if (lifeTimeLeftToLiveSecs[loop] <= 0) isAlive[loop] = false;
                else
                {
                    numParticles++;
                    isAlive[loop] = true;
                }
            }
        }



        /// <summary>
        /// Sets each lifetime negative so the next CheckIsAlive keeps every slot dead, and resets
        /// the write pointer so new sparks start again at slot 1.
        /// </summary>
        public void KillAll()
        {
            numParticles = 0;
            particlePointer = 0;
            for (int loop = 0; loop < maxNumParticles; loop++)
            {
                isAlive[loop] = false;
                lifeTimeLeftToLiveSecs[loop] = -1.0f;
            }

        }




        /// <summary>
        /// Advances the ring pointer and overwrites that slot whether or not it still holds a live
        /// particle, so with capacity 3000 the 3001st spark replaces the oldest one. Both lifetime
        /// fields get timeToLiveSecs, so the remaining fraction starts at 1.
        /// </summary>
        public void AddSpark(Vector3 pos0, Vector3 speed0, ColorValue colv, float size0, float timeToLiveSecs)
        {
            particlePointer++;
            if (particlePointer >= maxNumParticles) particlePointer = 0;

            isAlive[particlePointer] = true;
            pos[particlePointer] = pos0;
            speed[particlePointer] = speed0;
            size[particlePointer] = size0;
            color[particlePointer] = colv;
            lifeTimeLeftToLiveSecs[particlePointer] = timeToLiveSecs;
            totalLifeTimeSecs[particlePointer] = timeToLiveSecs;

        }




        /// <summary>
        /// These setters edit only the most recently added spark, the slot at particlePointer.
        /// </summary>
        public void SetSize(float sizeSet)
        {
            size[particlePointer] = sizeSet;
        }

        public void SetPos(Vector3 currentPos)
        {
            pos[particlePointer] = currentPos;
        }

        public void SetColv(ColorValue colv)
        {
            color[particlePointer] = colv;
        }


        public void SetAll(float sizeSet, Vector3 currentPos, ColorValue colv)
        {
            size[particlePointer] = sizeSet;
            pos[particlePointer] = currentPos;
            color[particlePointer] = colv;
        }




        /// <summary>
        /// Pushes camera, texture and light values into the effect, with fog start and range
        /// doubled relative to the light's values. Any exception thrown while setting them is
        /// caught and ignored, so the frame carries on with whatever was set before the failure.
        /// </summary>
        public override void UpdateEffect(Camera camera, LightProperties light, Counter counter)
        {
            try
            {
                effect.SetValue("viewProj", camera.viewProj);
                effect.SetValue("tex0", texture);
                effect.SetValue("eyePos", FMath.Vector3To4Pos(camera.pos));
                effect.SetValue("viewportHeight", GameSetup.windowSizeY);



                effect.SetValue("fogColor", light.fogColor);
                effect.SetValue("fogStart", light.fogStart * 2);
                effect.SetValue("fogRange", light.fogRange * 2);

                effect.SetValue("colorLight", light.diffuse);


            }
            catch (Exception)
            {
            }
        }



        /// <summary>
        /// Creates the point vertex buffer only if there is none or the previous one was disposed;
        /// the vertex declaration is built on the first call and reused. The buffer holds
        /// maxNumParticles vertices, enough for every slot at once. It sits in the default pool,
        /// which Direct3D 9 loses on device reset.
        /// </summary>
        public void CreateVertexBuffer(Device device)
        {
            if (vertexBuffer != null)
                if (!vertexBuffer.Disposed) return;


            if (vertexDeclaration == null)
            {
                vertexDeclaration = new VertexDeclaration(device, elements);
            }



            vertexBuffer = new VertexBuffer(vertexType,
                maxNumParticles, device,
                Usage.Dynamic | Usage.WriteOnly | Usage.Points,
                vertexFormat, Pool.Default);


            CommonTasks.AddVB(vertexBuffer);
        }



        /// <summary>
        /// Packs live slots into consecutive vertices from index 0, so the buffer has no gaps and
        /// DrawParticles can draw a plain prefix. numParticles is recounted here, and vertex and
        /// triangle counts are set to it because each particle is one point. CreateVertexBuffer
        /// must have run first.
        /// </summary>
        public void FillVertexBuffer()
        {
            UserVertexFormats.ParticleVertexCpu[] pVert = (UserVertexFormats.ParticleVertexCpu[])
                vertexBuffer.Lock(0, LockFlags.None);


            numParticles = 0;

            for (int loop = 0; loop < maxNumParticles; loop++)
            {
                if (isAlive[loop])
                {
                    pVert[numParticles].position = pos[loop];
                    pVert[numParticles].particleSize = size[loop];
                    pVert[numParticles].color = color[loop].ToArgb();
                    numParticles++;
                }
            }


            vertexCount = numParticles;
            triangleCount = numParticles;
            vertexBuffer.Unlock();
        }


        /// <summary>
        /// Draws the first numParticles points in every effect pass. It must follow
        /// FillVertexBuffer in the same frame for the count to match the packed vertices. The clamp
        /// keeps the draw within the buffer's capacity.
        /// </summary>
        public void DrawParticles(Device device, Counter counter)
        {
            if (numParticles == 0) return;
            if (numParticles > maxNumParticles) numParticles = maxNumParticles;



            device.VertexDeclaration = vertexDeclaration;

            int testPasses = effect.Begin(FX.None);
            for (int i = 0; i < testPasses; i++)
            {
                effect.BeginPass(i);

                device.SetStreamSource(0, vertexBuffer, 0);
                device.DrawPrimitives(PrimitiveType.PointList, 0, numParticles);

                effect.EndPass();
            }

            effect.End();




        }



        /// <summary>
        /// Passes straight through to DrawParticles, which does not read counter.
        /// </summary>
        public void DrawPrimitives(Device dev, Counter counter)
        {
            DrawParticles(dev, counter);
        }


        /// <summary>
        /// Changes only the remaining lifetime of the most recent spark; totalLifeTimeSecs keeps
        /// its spawn value, so the remaining fraction can exceed 1.
        /// </summary>
        public void SetLifetime(float secs)
        {
            lifeTimeLeftToLiveSecs[particlePointer] = secs;
        }

    }
}
