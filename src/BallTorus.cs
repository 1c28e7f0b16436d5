/*
 * Builds three kinds of scene objects for Direct3D effect rendering: a torus mesh placed at the
 * ball's position and turned by its angular velocity, a sky of point-sprite stars, and a
 * lava-flame particle system. Each class derives from GenericSceneObject and sets its effect,
 * texture and vertex-format fields in its constructor. The particle classes need
 * CreateVertexBuffer, then FillVertexBuffer, then UpdateEffect and DrawParticles before points
 * appear. Their vertex buffers hold per-particle start state, while the shader parameters carry
 * what changes per frame, such as time, camera matrices and brightness.
 */
namespace RollinCoaster {
    using Microsoft.DirectX;
    using Microsoft.DirectX.Direct3D;
    using System;
    using static Coaster;

    /// <summary>
    /// Torus drawn around the ball, oriented so that its z axis follows the reversed direction of
    /// the ball's angular velocity.
    /// </summary>
    public class BallTorus : GenericSceneObject {
        /// <summary>
        /// Last valid spin axis, reused while the angular velocity is too small to normalize;
        /// starts as FMath.Right() so the first frame has an axis.
        /// </summary>
        private Vector3 oldZ;

        public BallTorus() {
            effectFilename = "balltorustech.fx";

            textureFilenames = new string[2];
            textures = new Texture[2];
            textureFilenames[0] = "ball/torus1.jpg";
            textureFilenames[1] = "ball/torusgloss.png";

            // The high-resolution mesh is loaded only on Max or High performance grades.
            if (GameSetup.computerPerformance == GameSetup.Grade.Max || GameSetup.computerPerformance == GameSetup.Grade.High)
                graphicsDataFilename = "/graphics/torussharp_hires.c";
            else
                graphicsDataFilename = "/graphics/torussharp.c";

            // The scale factor is multiplied by rollinProp.radius in UpdateEffect, so the mesh's
            // own size is scaled to the ball radius.
            graphicsNormalizationFactor = 0.13f;

            vertexType = typeof(UserVertexFormats.PNTvertex);
            vertexFormat = UserVertexFormats.PNTvertex.FVF;
            elements = UserVertexFormats.PNTvertex.elements;
            vertexSizePerVertex = UserVertexFormats.PNTvertex.sizePerVert;

            material = new Material();
            ColorValue materialColorAmbDif = new ColorValue(1.0f, 1.0f, 1.0f, 1.0f);
            material.AmbientColor = materialColorAmbDif;
            material.DiffuseColor = materialColorAmbDif;
            
            material.SpecularColor = materialColorAmbDif;
            material.SpecularSharpness = 32.0f;

            oldZ = FMath.Right();
        }


        /// <summary>
        /// Declared with new, so it hides the base method: only a call through a BallTorus-typed
        /// reference reaches it. Any exception in this method is swallowed, which leaves the effect
        /// with whatever values were already set.
        /// </summary>
        new public void UpdateEffect(CoasterRideData ride, RollinProp rollinProp, Movement move, Camera camera, LightProperties light, Counter counter) {
            try {
                #region world matrix calculation

                    Vector3 z;
                    // Below 1e-3 the spin axis is noise, so the previous axis is kept instead of
                    // normalizing a near-zero vector.
                    if (move.angularVel.Length() < 1e-3f) {
                        z = oldZ;
                    } else {
                        z = -new Vector3(move.angularVel.X, move.angularVel.Y, move.angularVel.Z);
                        z.Normalize();
                        oldZ = z;
                    }

                    Vector3 y = FMath.Up();//torus y irrelevant because of symmetry
                    // Up × z gives a horizontal x axis perpendicular to both; recomputing z as x ×
                    // y then removes z's vertical part, so x, y, z form an orthonormal basis with
                    // y always straight up.
                    Vector3 x = Vector3.Cross(y, z);
                    x.Normalize();
                    z = Vector3.Cross(x, y);//second iteration: maybe imprecise up Vector.
                    z.Normalize();

                    // Rows hold the basis axes and row 4 holds the translation, because row
                    // vectors are multiplied on the left (v * M).
                    Matrix world = new Matrix();
                    world.M11 = x.X; world.M12 = x.Y; world.M13 = x.Z;
                    world.M21 = y.X; world.M22 = y.Y; world.M23 = y.Z;
                    world.M31 = z.X; world.M32 = z.Y; world.M33 = z.Z;
                    world.M41 = move.position.X; world.M42 = move.position.Y; world.M43 = move.position.Z; world.M44 = 1.0f;

                    //careful, DX uses row vectors!!
                    float radius = rollinProp.radius * graphicsNormalizationFactor;
                    // Scaling comes first in the product, so the mesh is scaled, then rotated by
                    // the basis, then moved to move.position. Example: radius 10 gives a uniform
                    // scale of 1.3.
                    Matrix worldMat = Matrix.Scaling(radius, radius, radius) * world;
                #endregion

                #region set effect parameters

                    // Matrices are combined as world then view-projection, matching the row-vector
                    // order above.
                    effect.SetValue("worldViewProj", worldMat * camera.viewProj);
                    effect.SetValue("world", worldMat);
                    Matrix worldInverseTranspose = Matrix.Invert(Matrix.TransposeMatrix(worldMat));
                    effect.SetValue("worldInverseTranspose", worldMat);

                    effect.SetValue("eyePos", FMath.Vector3To4Pos(camera.pos));
                    effect.SetValue("aLight", light.ambient);
                    effect.SetValue("dLight", light.diffuse);
                    effect.SetValue("sLight", light.specular);
                    effect.SetValue("lightVec", FMath.Vector3To4Vec(light.lightVec));

                    effect.SetValue("colorAdd", rollinProp.GetHeatColor());

                    // The reactor light is placed at the ball's own position.
                    effect.SetValue("reactorPos", FMath.Vector3To4Pos(move.position));
                    effect.SetValue("reactorLight", rollinProp.CalcReactorLight());

                    effect.SetValue("fogColor", light.fogColor);
                    effect.SetValue("fogStart", light.fogStart);
                    effect.SetValue("fogRange", light.fogRange);

                    effect.SetValue("aMaterial", material.AmbientColor);
                    effect.SetValue("dMaterial", material.DiffuseColor);
                    effect.SetValue("sMaterial", material.SpecularColor);
                    effect.SetValue("sLightPower", material.SpecularSharpness);

                    effect.SetValue("tex0", textures[0]);
                    effect.SetValue("texGloss", textures[1]);

                    effect.SetValue("addLightFactor", light.addLightFactor);
                #endregion
            } catch (Exception) {
            }
        }
    }


    /// <summary>
    /// Star field: points on a sphere of radius 10000 that are drawn relative to the camera.
    /// </summary>
    public class Stars : GenericSceneObject {
        public int numParticles;
        public Vector3[] position;
        public float[] yaw;
        public float[] pitch;
        public float[] magnitude;
        public float brightness;

        /// <summary>
        /// Allocates all per-star arrays at maxNum and fills position and magnitude; numParticles
        /// is also the vertex-buffer size.
        /// </summary>
        public Stars(System.Random rand, int maxNum) {
            numParticles = maxNum;

            effectFilename = "starsparticletech.fx";
            textureFilename = "particles/star2.png";
            vertexType = typeof(UserVertexFormats.ParticleVertexStars);
            vertexFormat = UserVertexFormats.ParticleVertexStars.FVF;
            elements = UserVertexFormats.ParticleVertexStars.elements;
            vertexSizePerVertex = UserVertexFormats.ParticleVertexStars.sizePerVert;

            position = new Vector3[maxNum];
            yaw = new float[maxNum];
            pitch = new float[maxNum];
            magnitude = new float[maxNum];
            brightness = 1.0f;

            float dist = 10000.0f;
            for (int i = 0; i < maxNum; i++) {
                // x and z are drawn from [-1, 1) and y from [-0.05, 1), so after normalizing, the
                // stars lie almost only in the upper half of the sphere, with a thin band just
                // below the horizon.
                position[i] = new Vector3((float)rand.NextDouble() * 2.0f - 1.0f, (float)rand.NextDouble() * 1.05f - 0.05f, (float)rand.NextDouble() * 2.0f - 1.0f);
                position[i].Normalize();
                position[i] = position[i] * dist;

                // About 80% of stars get size 1.5, 15% get 2.2 and 5% get 3.0.
                float m = (float)rand.NextDouble();
                if (m < 0.8f)
                    magnitude[i] = 1.5f;
                else if (m < 0.95f)
                    magnitude[i] = 2.2f;
                else
                    magnitude[i] = 3.0f;

            }
        }

        /// <summary>
        /// Returns early while a live buffer exists; a disposed one is rebuilt. The declaration is
        /// made only once. On failure the exception is shown only in DEBUG, and vertexBuffer keeps
        /// its old value.
        /// </summary>
        new public void CreateVertexBuffer(Device device) {
            if (vertexBuffer != null)
                if (!vertexBuffer.Disposed)
                    return; //vertex buffer not null

            if (vertexDeclaration == null) {
                vertexDeclaration = new VertexDeclaration(device, elements);
            }

            try {
                // The buffer holds exactly numParticles point vertices in Pool.Default.
                vertexBuffer = new VertexBuffer(vertexType, numParticles, device, Usage.Dynamic | Usage.WriteOnly | Usage.Points,
                                                vertexFormat, Pool.Default);
                CommonTasks.AddVB(vertexBuffer);
            } catch (Exception e) {
                if (GameSetup.DEBUG)
                    System.Windows.Forms.MessageBox.Show("Unable to allocate vertex buffer. \nException: " + e.Message);
            }
        }

        /// <summary>
        /// Needs a buffer from CreateVertexBuffer. Locking at offset 0 with size 0 maps the whole
        /// buffer, and each star's position and size is copied in.
        /// </summary>
        new public void FillVertexBuffer() {
            UserVertexFormats.ParticleVertexStars[] v = (UserVertexFormats.ParticleVertexStars[])vertexBuffer.Lock(0, LockFlags.None);

            for (int i = 0; i < numParticles; i++) {
                v[i].position = position[i];
                v[i].size = magnitude[i];
            }
            vertexBuffer.Unlock();
        }

        /// <summary>
        /// This class is drawn only through DrawParticles; calling this method always throws.
        /// </summary>
        new public void DrawPrimitives(Device device, Counter counter) {
            throw new Exception("Use DrawPartivles instead");
        }

        /// <summary>
        /// Draws numParticles points once per effect pass; it draws nothing when the count is zero.
        /// </summary>
        public void DrawParticles(Device device) {
            if (numParticles == 0) return;
            device.VertexDeclaration = vertexDeclaration;
            int numPasses;
            numPasses = effect.Begin(0);
            for (int i = 0; i < numPasses; ++i) {
                effect.BeginPass(i);
                device.SetStreamSource(0, vertexBuffer, 0);
                device.DrawPrimitives(PrimitiveType.PointList, 0, numParticles);
                effect.EndPass();
            }
            effect.End();
        }

        public override void UpdateEffect(Camera camera, LightProperties light, Counter counter) {
            try {
                // Pre-translating by the camera position moves the stars along with the eye, so
                // they stay at the same distance however far the camera travels.
                effect.SetValue("viewProj", Matrix.Translation(camera.pos) * camera.viewProj);
                effect.SetValue("tex0", texture);
                effect.SetValue("brightness", brightness);
            } catch (Exception) {
            }
        }


        /// <summary>
        /// With the sun angle d in degrees, brightness = clamp(-d/30, 0, 1). Example: d = -15 gives
        /// 0.5, any d at or above 0 gives 0, and d at or below -30 gives 1.
        /// </summary>
        public void SetBrightness(float sunPitch) {
            brightness = Math.Min(1.0f, Math.Max(0, 1.0f - ((sunPitch * 180.0f / FMath.PI) + 30.0f) / 30.0f)); //near dusk start fading
        }
    }



    /// <summary>
    /// Lava-flame particles. The CPU stores each particle's start state, and the effect moves the
    /// particles using acceleration and time.
    /// </summary>
    public class LavaFlamesParticles : GenericSceneObject {
        public int numParticles;//sent to vertex buffer!! Must not be larger than maxNumParticles!?
        /// <summary>
        /// All maxNumParticles vertices are written by FillVertexBuffer; only the first
        /// numParticles are drawn.
        /// </summary>
        public int maxNumParticles;//vertex buffer is this big

        public Vector3 initialVelocity;
        public Vector3 initialPos;
        public Vector3 velocityVariation;
        public Vector3 posVariation;
        /// <summary>
        /// The Min/Max pairs are blended by UpdateForLavaFraction into the unsuffixed fields, which
        /// FillVertexBuffer and CalcLifetime then read.
        /// </summary>
        public Vector3 initialVelocityMin, initialVelocityMax;
        public float initialHeightMin, initialHeightMax;
        public Vector3 velocityVariationMin, velocityVariationMax;
        public Vector3 posVariationMin, posVariationMax;
        public Vector3 acceleration;
        public float size;
        public float sizeVariation;

        /// <summary>
        /// Starts with menu settings; InitLevel or InitLevelEruption replaces them for play.
        /// </summary>
        public LavaFlamesParticles(System.Random rand) {
            maxNumParticles = 300;
            numParticles = 40;

            effectFilename = "lavaparticletech.fx";
            textureFilename = "particles/lavaflameparticle.png";
            vertexType = typeof(UserVertexFormats.ParticleVertex);
            vertexFormat = UserVertexFormats.ParticleVertex.FVF;
            elements = UserVertexFormats.ParticleVertex.elements;
            vertexSizePerVertex = UserVertexFormats.ParticleVertex.sizePerVert;

            InitMenu();
        }


        public void InitLevel(Track level) {
            // Map coordinate (128, 0, 128) converted to level space gives the centre of the
            // emitter.
            Vector3 center = level.Map2Level(new Vector3(128, 0, 128));

            initialHeightMin = GameSetup.GetWorldHeight(level.worldXSize) * 0.40f;
            initialHeightMax = GameSetup.GetWorldHeight(level.worldXSize) * 0.8f;

            initialPos = new Vector3(center.X, GameSetup.GetWorldHeight(level.worldXSize) * 0.9f, center.Z);

            // The spread is the level-space size of 5 map cells; the minimum spread is a tenth of
            // it.
            Vector3 posDiff = level.Map2Level(new Vector3(5, 0, 5)) - level.Map2Level(new Vector3(0, 0, 0));
            posVariationMin = new Vector3(posDiff.X / 10, 0, posDiff.Z / 10);
            posVariationMax = new Vector3(posDiff.X, 0, posDiff.Z);
            // These unsuffixed values are placeholders that UpdateForLavaFraction overwrites.
            posVariation = new Vector3(0, 0, 00);

            initialVelocityMin = new Vector3(0, 400, 0);
            initialVelocityMax = new Vector3(0, 300, 0);
            initialVelocity = new Vector3();

            velocityVariationMin = new Vector3(20, 50, 20);
            velocityVariationMax = new Vector3(7, 50, 7);
            velocityVariation = new Vector3();

            acceleration = new Vector3(0, -80, 0);
            size = 2000;
            sizeVariation = 0;
        }


        /// <summary>
        /// Same layout as InitLevel, with a larger spread, higher start heights and much faster
        /// upward speeds, for an eruption.
        /// </summary>
        public void InitLevelEruption(Track level) {
            Vector3 center = level.Map2Level(new Vector3(128, 0, 128));

            initialHeightMin = GameSetup.GetWorldHeight(level.worldXSize) * 0.40f;
            initialHeightMax = GameSetup.GetWorldHeight(level.worldXSize) * 0.9f;

            initialPos = new Vector3(center.X, GameSetup.GetWorldHeight(level.worldXSize) * 0.9f, center.Z);

            Vector3 posDiff = level.Map2Level(new Vector3(6, 0, 6)) - level.Map2Level(new Vector3(0, 0, 0));
            posVariationMin = new Vector3(posDiff.X / 10, 0, posDiff.Z / 10);
            posVariationMax = new Vector3(posDiff.X, 0, posDiff.Z);
            posVariation = new Vector3(0, 0, 00);

            initialVelocityMin = new Vector3(0, 1000, 0);
            initialVelocityMax = new Vector3(0, 3000, 0);
            initialVelocity = new Vector3();

            velocityVariationMin = new Vector3(100, 1000, 100);
            velocityVariationMax = new Vector3(30, 2000, 30);
            velocityVariation = new Vector3();

            acceleration = new Vector3(0, -80, 0);
            size = 3000;
            sizeVariation = 0;
        }

        /// <summary>
        /// Menu values are in map units around (128, worldMapHeight, 128). The unsuffixed values
        /// set here are used directly until UpdateForLavaFraction runs.
        /// </summary>
        public void InitMenu() {
            initialHeightMin = GameSetup.worldMapHeight * 0.4f;
            initialHeightMax = GameSetup.worldMapHeight * 0.7f;

            initialPos = new Vector3(128, GameSetup.worldMapHeight, 128);

            posVariationMin = new Vector3(0, 0, 0);
            posVariationMax = new Vector3(4.5f, 0, 4.5f);
            posVariation = new Vector3(4, 0, 4);

            initialVelocityMin = new Vector3(0, 15, 0);
            initialVelocityMax = new Vector3(0, 18, 0);
            initialVelocity = new Vector3(0, 8, 0);

            velocityVariationMin = new Vector3(2, 5, 2);
            velocityVariationMax = new Vector3(4, 6, 4);
            velocityVariation = new Vector3(7, 3, 7);

            acceleration = new Vector3(0, -7, 0);
            size = 50;
            sizeVariation = 49;
        }

        public void UpdateForLavaFraction(float lavaFraction) {
            // Maps f to max(0, 1.5f - 0.5): f at or below 1/3 gives 0, so the Min values apply; f
            // = 0.6 gives 0.4. There is no upper clamp here, so f above 1 extrapolates past the
            // Max values.
            lavaFraction = Math.Max(0, lavaFraction * 1.5f - 0.5f);//means below 33% is just lava fall height, but no more particles than above 33%									
            initialVelocity = lavaFraction * initialVelocityMax + (1 - lavaFraction) * initialVelocityMin;
            // Only Y of initialPos is blended; X and Z stay at the emitter centre.
            initialPos.Y = lavaFraction * initialHeightMax + (1 - lavaFraction) * initialHeightMin;
            velocityVariation = lavaFraction * velocityVariationMax + (1 - lavaFraction) * velocityVariationMin;
            posVariation = lavaFraction * posVariationMax + (1 - lavaFraction) * posVariationMin;
        }

        /// <summary>
        /// Same mapping as UpdateForLavaFraction, clamped to 1. Example: 0.5 gives 0.25, which is
        /// 75 of 300 particles.
        /// </summary>
        public void UpdateNumParticles(float lavaFraction) {
            float fraction2 = Math.Max(0, lavaFraction * 1.5f - 0.5f);//means below 33% is just lava fall height, but no more particles than above 33%
            if (fraction2 > 1) fraction2 = 1;
            numParticles = (int)(maxNumParticles * fraction2);
        }


        /// <summary>
        /// With c = 0 the root is (-b - |b|)/a. For upward b and downward a this is -2b/a, the time
        /// to fall back to the launch height. Example: b = 20 and a = -7 give about 5.7 s. A
        /// negative b gives 0, and b = 0 keeps the default of 4.
        /// </summary>
        public float CalcLifetime() {//with quadratic formula
            float a = acceleration.Y;
            float c = initialPos.Y - posVariation.Y;
            c = 0.0f;
            float b = initialVelocity.Y + velocityVariation.Y;

            float life = 4.0f;
            float discriminant = (b * b - a * c);
            if (discriminant > 0)
                life = (-b - FMath.Sqrt(b * b - a * c)) / a;

            return life;
        }




        /// <summary>
        /// Same as Stars.CreateVertexBuffer, except the buffer is sized to maxNumParticles so that
        /// numParticles can change without reallocating.
        /// </summary>
        new public void CreateVertexBuffer(Device device) {
            if (vertexBuffer != null)
                if (!vertexBuffer.Disposed)
                    return; //vertex buffer not null

            if (vertexDeclaration == null) {
                vertexDeclaration = new VertexDeclaration(device, elements);
            }

            try {
                vertexBuffer = new VertexBuffer(vertexType, maxNumParticles, device, Usage.Dynamic | Usage.WriteOnly | Usage.Points,
                                                vertexFormat, Pool.Default);
                CommonTasks.AddVB(vertexBuffer);
            } catch (Exception e) {
                if (GameSetup.DEBUG)
                    System.Windows.Forms.MessageBox.Show("Unable to allocate vertex buffer. \nException: " + e.Message);
            }
        }

        /// <summary>
        /// Each component is drawn from [-1, 1).
        /// </summary>
        public Vector3 RandomVector11(System.Random rand) {
            Vector3 v = new Vector3((float)rand.NextDouble() * 2.0f - 1, (float)rand.NextDouble() * 2.0f - 1, (float)rand.NextDouble() * 2.0f - 1);
            return v;
        }

        /// <summary>
        /// Each component is drawn from [0, 1).
        /// </summary>
        public Vector3 RandomVector01(System.Random rand) {
            Vector3 v = new Vector3((float)rand.NextDouble(), (float)rand.NextDouble(), (float)rand.NextDouble());
            return v;
        }




        /// <summary>
        /// Fills every slot in batches. Each batch takes its fraction from its first index, so the
        /// buffer is ordered from the low, slow settings to the high, fast ones. Drawing only the
        /// first numParticles therefore shows the lower part of that range. The method leaves the
        /// blended fields at the last batch's values.
        /// </summary>
        public void FillVertexBuffer(System.Random rand, bool isEruption) {
            UserVertexFormats.ParticleVertex[] v = (UserVertexFormats.ParticleVertex[])vertexBuffer.Lock(0, LockFlags.None);

            for (int i = 0; i < maxNumParticles;) {//more than one particle per loop
                // For 300 particles, rand.Next(45) gives 0 to 44; a 0 is raised to 1, and the last
                // batch is cut to the slots that remain.
                int rb = rand.Next((int)(maxNumParticles * 0.05f + maxNumParticles * 0.1f));
                if (rb <= 0) rb = 1;

                rb = Math.Min(rb, maxNumParticles - i); //don't write over end of vertex buffer

                float fraction = i / (float)maxNumParticles;
                UpdateForLavaFraction(fraction);
                float life;
                // Eruptions use a fixed 2.5 s lifetime; otherwise the lifetime comes from the
                // blended vertical speed and the acceleration.
                if (isEruption) life = 2.5f;
                else life = CalcLifetime();
                // All particles in a batch share a lifetime and a random creation offset within
                // it, so they come out together.
                float creationTime = life * (float)rand.NextDouble();

                for (int count = 0; count < rb; count++) {
                    // The per-particle spread is posVariation and velocityVariation combined
                    // through MulPiece with a random [-1, 1) vector.
                    v[i].initialPositionLocal = initialPos + FMath.MulPiece(posVariation, RandomVector11(rand));
                    v[i].initialVelocity = initialVelocity + FMath.MulPiece(velocityVariation, RandomVector11(rand));

                    // Example: size 50 with sizeVariation 49 gives sizes between 1 and 99.
                    v[i].particleSize = size + sizeVariation * ((float)rand.NextDouble() * 2.0f - 1.0f);

                    v[i].lifeTime = life;
                    v[i].creationTime = creationTime;

                    i++;
                }
            }

            vertexBuffer.Unlock();
        }

        /// <summary>
        /// Always throws; this class is drawn only through DrawParticles.
        /// </summary>
        new public void DrawPrimitives(Device device, Counter counter) {
            throw new Exception("Use DrawPartivles instead");
        }

        public void DrawParticles(Device device) {
            if (numParticles == 0) return;
            // Clamps the count so the draw never reads past the buffer.
            if (numParticles > maxNumParticles) numParticles = maxNumParticles;
            device.VertexDeclaration = vertexDeclaration;
            int numPasses;
            numPasses = effect.Begin(0);
            for (int i = 0; i < numPasses; ++i) {
                effect.BeginPass(i);
                device.SetStreamSource(0, vertexBuffer, 0);
                device.DrawPrimitives(PrimitiveType.PointList, 0, numParticles);
                effect.EndPass();
            }
            effect.End();
        }

        public override void UpdateEffect(Camera camera, LightProperties light, Counter counter) {
            try {
                effect.SetValue("viewProj", camera.viewProj);
                effect.SetValue("tex0", texture);
                effect.SetValue("eyePos", FMath.Vector3To4Pos(camera.pos));
                effect.SetValue("accel", FMath.Vector3To4Pos(acceleration));
                // timeSecs comes from counter.timeSecsLevelPlay and is read once per frame, so
                // every particle is timed against the same moment.
                effect.SetValue("timeSecs", counter.timeSecsLevelPlay);//constant during one picture
                effect.SetValue("viewportHeight", GameSetup.windowSizeY);
            } catch (Exception) {
            }
        }




        /// <summary>
        /// Empty nested scene object that adds nothing to GenericSceneObject.
        /// </summary>
        public class Stone : GenericSceneObject {
            public Stone() {
            }
        }



    }
}
