/*
 * Models a lava surface over a terrain grid: it eases a lava level and an eruption amount toward
 * target values, and derives height scaling and snow-line coefficients from the lava level. It
 * also samples lava height at world positions and binds scrolling textures, fog and eruption
 * values to a shader effect. UpdateLava must run each frame before the effect update so that
 * heightMult and eruptionFrac are current when they are sent to the shader. Targets can be nudged
 * from the keyboard through ChangeModifiers; UpdateLava clamps them to [0,1].
 */
using System;
using System.Drawing;
using System.Windows.Forms;

using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;
using Microsoft.DirectX.DirectInput;

namespace RollinCoaster
{
    public class LavaMap : GroundMap
    {
        public int lavaRaiseEventNr;

        /// <summary>
        /// Per-second texture scroll rates for the two lava layers; UpdateEffect turns them into
        /// velocity vectors pointing from the camera toward the map center.
        /// </summary>
        public float scrollSpd0, scrollSpd1;
        public Vector2 scrollSpeed0, scrollSpeed1;
        public Vector2 texOffset0, texOffset1;  // for lavabumps

        /// <summary>
        /// Current lava level in [0,1], eased toward wantedLavaFraction by UpdateLava; every
        /// Calculate* method interpolates on it.
        /// </summary>
        public float lavaFraction;

        public float wantedLavaFraction, oldLavaFraction;

        /// <summary>
        /// Current eruption amount in [0,1], eased toward wantedEruptionFrac and copied to
        /// GameSetup.eruptionFrac each update.
        /// </summary>
        public float eruptionFrac;
        public float wantedEruptionFrac, oldEruptionFrac;
        public static bool isUseLava = false;
        private float lavaHeight0 = 0.5f, lavaHeight1 = 1.1f; //factors multiplied by the ground height of current map

        /// <summary>
        /// K and M pairs are the snow coefficients at lava fraction 0 and 1; CalculateSnowK and
        /// CalculateSnowM blend between them.
        /// </summary>
        private float snowK0 = 4.5f, snowK1 = 0.38f;
        private float snowM0 = -0.11f, snowM1 = -0.52f;

        /// <summary>
        /// Scale and offset applied to raw heightmap values when sampling lava height; UpdateLava
        /// overwrites heightMult every frame.
        /// </summary>
        public float heightMult = 1;
        public float heightAdd = -1;

        /// <summary>
        /// Builds the grid with the same size and max height as the given ground map, sampled by
        /// the given desample factor.
        /// </summary>
        public LavaMap(GroundMap groundMap, int groundMapDesampleFactor, string filename)
            : base(groundMap.sizeX, groundMap.sizeZ, groundMapDesampleFactor, groundMap.maxHeight, filename)
        {
            lavaRaiseEventNr = 0;

            float f = 0.008f;
            // With f = 0.008 the first layer scrolls at 0.008 and the second at 0.004 units per
            // second.
            scrollSpd0 = 1 * f;
            scrollSpd1 = 0.5f * f;

            texOffset0 = new Vector2(0, 0);
            // The second layer starts offset so the two layers do not line up.
            texOffset1 = new Vector2(0.3f, 0.2f);

            wantedEruptionFrac = 0.0f;
        }

        /// <summary>
        /// Clamps the targets, eases lava and eruption toward them, refreshes heightMult from the
        /// new lava level and publishes the eruption amount.
        /// </summary>
        public void UpdateLava(GroundMap groundMap, GroundMap distGroundMap, bool isLevelMode, Counter counter,
            System.Random rand, float distToVolcano, float lavaBalance, Track currentLevel)
        {
            if (wantedLavaFraction < 0)
                wantedLavaFraction = 0;
            if (wantedLavaFraction > 1)
                wantedLavaFraction = 1;

            // Outside level mode, and outside cut-scene parts 3 and 4, lava is forced off at once
            // instead of eased down.
            if (!isLevelMode & !(Intro.introType == Intro.IntroType.CutScenePart3 | Intro.introType == Intro.IntroType.CutScenePart4))
            {
                wantedLavaFraction = 0;
                lavaFraction = 0;
            }

            float dt = counter.dt;
            // During a zoom-out event the true time step is used instead of the usual one.
            if (counter.isZoomOutEvent)
                dt = counter.dtTrue;
            // Moves a fifth of the remaining gap per second: with wanted 1, current 0 and dt 0.1,
            // lavaFraction rises by 0.1/5 = 0.02.
            float dif = (wantedLavaFraction - lavaFraction) * dt;
            dif = dif / 5;
            lavaFraction += dif;

            bool rebuildTrack = false;
            // oldLavaFraction only follows once the level has drifted more than 0.01 from it, so
            // small steps do not flag a rebuild.
            if (Math.Abs(lavaFraction - oldLavaFraction) > 0.01f)
            {
                oldLavaFraction = lavaFraction;
                rebuildTrack = true;
            }

            heightMult = CalculateLavaHeight();

            //eruption 
            float dif2 = (wantedEruptionFrac - eruptionFrac) * dt;
            // Eruption eases five times faster than lava, closing the full gap per second of dt.
            dif2 = dif2 / 1.0f;
            eruptionFrac += dif2;
            if (eruptionFrac < 0)
                eruptionFrac = 0;
            if (eruptionFrac > 1)
                eruptionFrac = 1;

            // The target is clamped after it was used this frame; the result was already clamped
            // to [0,1] above.
            if (wantedEruptionFrac > 1)
                wantedEruptionFrac = 1;
            if (wantedEruptionFrac < 0)
                wantedEruptionFrac = 0;

            GameSetup.eruptionFrac = eruptionFrac;
        }

        /// <summary>
        /// Linear blend from 0.5 at no lava to 1.1 at full lava; at fraction 0.5 it gives 0.8.
        /// </summary>
        public float CalculateLavaHeight()
        {
            return (lavaHeight1 - lavaHeight0) * lavaFraction + lavaHeight0;
        }

        /// <summary>
        /// Blends from 4.5 down to 0.38; at fraction 0.5 it gives 2.44.
        /// </summary>
        public float CalculateSnowK()
        {
            return (snowK1 - snowK0) * lavaFraction + snowK0;
        }

        /// <summary>
        /// Blends from -0.11 down to -0.52; at fraction 0.5 it gives -0.315.
        /// </summary>
        public float CalculateSnowM()
        {
            return (snowM1 - snowM0) * lavaFraction + snowM0;
        }


        /// <summary>
        /// Any value set here is replaced by the next UpdateLava call.
        /// </summary>
        public void SetLavaHeight(float heightMult)
        {
            this.heightMult = heightMult;
        }

        /// <summary>
        /// Scales the base ground height and adds the offset: a base height of 10 with heightMult
        /// 0.8 and heightAdd -1 gives 7.
        /// </summary>
        new public float HeightMapCoords(float xMap, float zMap)
        {
            float z;
            z = base.HeightMapCoords(xMap, zMap);
            return z * heightMult + heightAdd;
        }

        /// <summary>
        /// Samples lava height at world (x, z) by interpolating a heightmap triangle, applying the
        /// lava scale and offset, and adding a time-driven wave.
        /// </summary>
        new public float Height(Track level, float x, float z, Counter counter)
        {
            float z0;
            Vector3 v0;
            int ix0, iz0;
            float fracX, fracZ;

            v0 = level.worldPos;
            // Shifts the level's world position back by half the map span so map coordinates are
            // measured from the map corner.
            v0.X -= 255.0f / GameSetup.worldMapSizeFactor / 2;
            v0.Z -= 255.0f / GameSetup.worldMapSizeFactor / 2;

            // Find out which vertices inside the heightmap your vertex is in
            float map_x, map_z;

            map_x = x / sizeX + v0.X / 255.0f; // local coordinates
            map_z = z / sizeZ + v0.Z / 255.0f;


            float subpixel_x, subpixel_z; // float. This is where your x and z are
            subpixel_x = map_x * (numColsFine - 1);
            subpixel_z = map_z * (numRowsFine - 1);


            // Clamping to one less than the last index keeps ix0+1 and iz0+1 inside the grid;
            // positions outside the map reuse the edge cell.
            ix0 = (int)subpixel_x;
            iz0 = (int)subpixel_z;
            if (ix0 < 0)
                ix0 = 0;
            if (ix0 > numColsFine - 2)
                ix0 = numColsFine - 2;
            if (iz0 < 0)
                iz0 = 0;
            if (iz0 > numRowsFine - 2)
                iz0 = numRowsFine - 2;

            fracX = subpixel_x - ix0;
            fracZ = subpixel_z - iz0;

            int ix1, iz1; // the corner that picks which triangle of the cell we are in
            // Splits the cell along its diagonal: with fracX 0.3 and fracZ 0.7 the point lies in
            // the triangle through (ix0, iz0+1), otherwise through (ix0+1, iz0).
            if (fracX < fracZ)
            {
                ix1 = ix0;
                iz1 = iz0 + 1;
            }
            else
            {
                ix1 = ix0 + 1;
                iz1 = iz0;
            }


            // Get world coords of 3 heightmap vertices that your object is in between.                
            Vector3 a = new Vector3((float)ix0, Heightmap(ix0, iz0), (float)iz0);
            Vector3 b = new Vector3((float)ix1, Heightmap(ix1, iz1), (float)iz1);
            Vector3 c = new Vector3((float)ix0 + 1, Heightmap(ix0 + 1, iz0 + 1), (float)iz0 + 1);


            Plane p = Plane.FromPoints(a, b, c);
            p.Normalize();
            // Solves the plane equation A·x + B·y + C·z + D = 0 for y at the sample point.
            z0 = -(p.D + subpixel_x * p.A + subpixel_z * p.C) / p.B; // The y (height) of the object is derived from the plane
            z0 = z0 * heightMult + heightAdd;
            Vector3 v3 = new Vector3(x, z0, z);
            float dist = Vector3.Length(v3);
            // Adds a sine wave of amplitude 3.5 whose phase depends on distance from the origin
            // and advances 0.15 cycles per second, one cycle about every 6.7 seconds.
            z0 = z0 + 3.5f * FMath.Sin(dist + counter.timeSecsLevelPlay * 0.15f * 3.14159f * 2); //distortion

            return z0;
        }

        /// <summary>
        /// Converts world (x, z) to a clamped grid cell and fractional position, using the same
        /// mapping as Height; returns true when any index had to be clamped.
        /// </summary>
        new public bool FindIndexLava(Track level, float x, float z, out int ix0, out int iz0,
                                 out float fracX, out float fracZ) //worldMap
        {
            bool indexOk = false;
            Vector3 v0;

            v0 = level.worldPos;
            v0.X -= 255.0f / GameSetup.worldMapSizeFactor / 2;
            v0.Z -= 255.0f / GameSetup.worldMapSizeFactor / 2;

            // Find out which vertices inside the heightmap your vertex is in
            float map_x, map_z;

            map_x = x / sizeX + v0.X / 255.0f; // local coordinates
            map_z = z / sizeZ + v0.Z / 255.0f;


            float subpixel_x, subpixel_z; // float. This is where your x and z are
            subpixel_x = map_x * (numColsFine - 1);
            subpixel_z = map_z * (numRowsFine - 1);


            ix0 = (int)subpixel_x;
            iz0 = (int)subpixel_z;
            if (ix0 < 0)
            {
                indexOk = true;
                ix0 = 0;
            }
            if (ix0 > numColsFine - 2)
            {
                indexOk = true;
                ix0 = numColsFine - 2;
            }
            if (iz0 < 0)
            {
                indexOk = true;
                iz0 = 0;
            }
            if (iz0 > numRowsFine - 2)
            {
                indexOk = true;
                iz0 = numRowsFine - 2;
            }

            fracX = subpixel_x - ix0;
            fracZ = subpixel_z - iz0;
            return indexOk;
        }

        /*** Graphics stuff ***/
        new public void CreateGraphics(Microsoft.DirectX.Direct3D.Device device, bool isLevel, Track currentLevel)
        {
            // Vertices carry position, normal and texture coordinates; level mode fills the buffer
            // through the distant-map path tied to the current level.
            CreateVertexBuffer(device, new VertexDeclaration(device, UserVertexFormats.PNTvertex.elements));
            if (isLevel)
                FillVertexBufferDistantMap(currentLevel, false);
            else
                FillVertexBuffer();

            numSurfaceTex = 2;
            surfaceTex = new Texture[numSurfaceTex];
            string[] filenames = new string[numSurfaceTex];
            filenames[0] = "groundsea/lava0.jpg";
            filenames[1] = "groundsea/lava1.jpg";
            LoadTextures(device, filenames);

            // The level with index number 70640 in level mode gets the eruption effect; every
            // other case gets the plain lava effect.
            if (currentLevel.indexNum == 70640 & isLevel)
            {
                subGrid.effect = CommonTasks.CreateEffect(device, "lavaerupttech.fx");
            }
            else
            {
                subGrid.effect = CommonTasks.CreateEffect(device, "lavatech.fx");
            }

        }

        
        /// <summary>
        /// Holding 0 raises the lava target and Shift+0 lowers it; backslash does the same for
        /// eruption, each at 0.1 per second, with clamping left to UpdateLava.
        /// </summary>
        public void ChangeModifiers(KeyboardState state, float dt)
        {
            if (state == null)
                return;

            if (state[Key.D0])
            {
                if (state[Key.LeftShift])
                {
                    wantedLavaFraction -= 0.1f * dt;
                }
                else
                {
                    wantedLavaFraction += 0.1f * dt;
                }
            }

            if (state[Key.BackSlash])
            {
                if (state[Key.LeftShift])
                {
                    wantedEruptionFrac -= 0.1f * dt;
                }
                else
                {
                    wantedEruptionFrac += 0.1f * dt;
                }
            }
        }


        /// <summary>
        /// Prepends a translation by posModifier to the camera's view-projection, moving the grid
        /// in world space; effect errors are caught and ignored.
        /// </summary>
        new public void UpdateEffectWorldPos(Camera camera, Vector3 posModifier)
        {
            try
            {
                subGrid.effect.SetValue("viewProj", Matrix.Translation(posModifier) * camera.viewProj);
            }
            catch (Exception test)
            {
            }   //effect error?
        }

        /// <summary>
        /// Scrolls both lava textures along the direction from the camera toward the map center,
        /// then sends transform, time, texture, height and fog values to the effect; exceptions are
        /// swallowed.
        /// </summary>
        new public void UpdateEffect(Camera camera, Counter counter, LightProperties light, Track currentTrack)
        {
            try
            {

                Vector3 centerPoint = currentTrack.Map2Level(new Vector3(255.0f / 2,
                    0, 255.0f / 2));
                Vector2 v1 = new Vector2(camera.pos.X - centerPoint.X, camera.pos.Z - centerPoint.Z);
                // Negating camera-minus-center gives the direction from the camera toward the
                // center, so the lava appears to flow that way.
                v1 = -v1;
                v1.Normalize();

                scrollSpeed0 = scrollSpd0 * v1;
                texOffset0 = texOffset0 + scrollSpeed0*counter.dtLevelPlay;
                // Once a component reaches 10 it is reduced by 10, keeping the offset from growing
                // past 10 as it scrolls.
                if (texOffset0.X >= 10) //tile the texture offsets 
                    texOffset0.X -= 10;
                if (texOffset0.Y >= 10)
                    texOffset0.Y -= 10;

                scrollSpeed1 = scrollSpd1 * v1;
                texOffset1 = texOffset1 + scrollSpeed1*counter.dtLevelPlay;
                if (texOffset1.X >= 10) //tile the texture offsets 
                    texOffset1.X -= 10;
                if (texOffset1.Y >= 10)
                    texOffset1.Y -= 10;

                subGrid.effect.SetValue("viewProj", camera.viewProj);
                // The shader receives 0.15 times elapsed play seconds, the same rate that drives
                // the wave in Height.
                subGrid.effect.SetValue("lavaTime", counter.timeSecsLevelPlay * 0.15f);
                subGrid.effect.SetValue("tex0", surfaceTex[0]);
                subGrid.effect.SetValue("tex1", surfaceTex[1]);
                subGrid.effect.SetValue("tileScale", textureTileScale);
                subGrid.effect.SetValue("texOffset0", FMath.Vector2To4(texOffset0));
                subGrid.effect.SetValue("texOffset1", FMath.Vector2To4(texOffset1));
                subGrid.effect.SetValue("heightMult", heightMult);
                subGrid.effect.SetValue("heightAdd", heightAdd);
                subGrid.effect.SetValue("eyePos", FMath.Vector3To4Pos(camera.pos));

                subGrid.effect.SetValue("fogColor", light.fogColor);
                subGrid.effect.SetValue("fogStart", light.fogStart);
                // The fog range sent to the shader is twice the light's range; A and H carry haze
                // density and haze height.
                subGrid.effect.SetValue("fogRange", light.fogRange * 2);
                subGrid.effect.SetValue("A", light.hazeDensity);
                subGrid.effect.SetValue("H", light.hazeHeight);
                subGrid.effect.SetValue("hazeColor", light.hazeColor);
            }
            catch (Exception test)
            {
            }   //effect error
        }

        /// <summary>
        /// Sets the same scrolling and shader values as UpdateEffect, plus the eruption center and
        /// eruption amount.
        /// </summary>
        new public void UpdateEffectErupt(Camera camera, Counter counter, LightProperties light, Track currentLevel)
        {
            try
            {
                Vector3 centerPoint = currentLevel.Map2Level(new Vector3(255.0f / 2,
                    0, 255.0f / 2));
                Vector2 v1 = new Vector2(camera.pos.X - centerPoint.X, camera.pos.Z - centerPoint.Z);
                v1 = -v1;
                v1.Normalize();

                scrollSpeed0 = scrollSpd0 * v1;
                texOffset0 = texOffset0 + scrollSpeed0*counter.dtLevelPlay;
                if (texOffset0.X >= 10) //tile the texture offsets 
                    texOffset0.X -= 10;
                if (texOffset0.Y >= 10)
                    texOffset0.Y -= 10;

                scrollSpeed1 = scrollSpd1 * v1;
                texOffset1 = texOffset1 + scrollSpeed1*counter.dtLevelPlay;
                if (texOffset1.X >= 10) //tile the texture offsets 
                    texOffset1.X -= 10;
                if (texOffset1.Y >= 10)
                    texOffset1.Y -= 10;

                subGrid.effect.SetValue("viewProj", camera.viewProj);
                subGrid.effect.SetValue("tex0", surfaceTex[0]);
                subGrid.effect.SetValue("tex1", surfaceTex[1]);
                subGrid.effect.SetValue("lavaTime", counter.timeSecsLevelPlay * 0.15f);
                subGrid.effect.SetValue("tileScale", textureTileScale);
                subGrid.effect.SetValue("texOffset0", FMath.Vector2To4(texOffset0));
                subGrid.effect.SetValue("texOffset1", FMath.Vector2To4(texOffset1));
                subGrid.effect.SetValue("heightMult", heightMult);
                subGrid.effect.SetValue("heightAdd", heightAdd);
                subGrid.effect.SetValue("eyePos", FMath.Vector3To4Pos(camera.pos));

                //fog
                subGrid.effect.SetValue("fogColor", light.fogColor);
                subGrid.effect.SetValue("fogStart", light.fogStart);
                subGrid.effect.SetValue("fogRange", light.fogRange * 2);
                subGrid.effect.SetValue("A", light.hazeDensity);
                subGrid.effect.SetValue("H", light.hazeHeight);
                subGrid.effect.SetValue("hazeColor", light.hazeColor);

                //eruption
                Vector3 worldMidPos = new Vector3(128, 0, 128);
                float worldScale = sizeX;
                if (sizeX != 255)
                {
                    worldMidPos = currentLevel.Map2Level(worldMidPos);
                    if (sizeX < 6000)
                        worldScale = GameSetup.worldXSize * GameSetup.worldMapSizeFactor;
                    else
                        worldScale = 1000;
                }
                subGrid.effect.SetValue("worldMidX", worldMidPos.X); //world mid point in which to draw a splat on the ground
                subGrid.effect.SetValue("worldMidZ", worldMidPos.Z);
                subGrid.effect.SetValue("eruptionFrac", eruptionFrac); //how much we erupt atm
            }
            catch (Exception test)
            {
            }   //effect error
        }
    }
}
