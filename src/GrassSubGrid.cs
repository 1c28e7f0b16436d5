using System;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;

namespace RollinCoaster
{
    /// <summary>
    /// Grass fins on the ground, kept in the same cell layout as the ground's sub-grid so every
    /// cell is culled on its own. A fin is an upright textured quad standing on the ground; fins
    /// are scattered over each cell at GameSetup.numberOfGrassFinsPerM2, at most GameSetup.grassLimit
    /// per cell, and only above the water.
    /// </summary>
    public class GrassSubGrid : SubGrid
    {
        public Texture[] textures = null;

        private SubGrid groundSubGrid;

        public GrassSubGrid(SubGrid groundSubGrid)
            : base(groundSubGrid.subGridCols, groundSubGrid.subGridRows)
        {
            this.groundSubGrid = groundSubGrid;
            isUseMini = false;
            isIndexBuffered = true;
        }

        /// <summary>
        /// Places the fins cell by cell inside the ground cells' boxes, on the ground height, then
        /// creates and fills the buffers. A fixed seed gives the same grass every time it is
        /// rebuilt, for example after a device reset. decl may be null; a PNTvertex declaration is
        /// then created.
        /// </summary>
        public void GenerateGrass(Device dev, VertexDeclaration decl, GroundMap groundMap)
        {
            if (decl == null)
                decl = new VertexDeclaration(dev, UserVertexFormats.PNTvertex.elements);

            Random rand = new Random(4711);
            Vector3 up = new Vector3(0, 1, 0);
            Vector3[][] cellPos = new Vector3[subGridCols * subGridRows][];
            Vector3[][] cellNorm = new Vector3[subGridCols * subGridRows][];
            Vector2[][] cellTex = new Vector2[subGridCols * subGridRows][];
            short[][] cellInd = new short[subGridCols * subGridRows][];

            for (int i = 0; i < subGridCols; i++)
            {
                for (int j = 0; j < subGridRows; j++)
                {
                    int c = i * subGridRows + j;
                    AxisAlignedBoundingBox box = groundSubGrid.AABB[i, j];
                    AABB[i, j] = new AxisAlignedBoundingBox();
                    float sizeX = box.maxPt.X - box.minPt.X;
                    float sizeZ = box.maxPt.Z - box.minPt.Z;
                    int numFins = 0;
                    // An unfilled ground cell keeps the inverted empty box and gets no grass.
                    if (sizeX > 0 && sizeZ > 0)
                        numFins = (int)Math.Min(sizeX * sizeZ * GameSetup.numberOfGrassFinsPerM2, GameSetup.grassLimit);

                    Vector3[] pos = new Vector3[numFins * 4];
                    Vector3[] norm = new Vector3[numFins * 4];
                    Vector2[] tex = new Vector2[numFins * 4];
                    short[] ind = new short[numFins * 6];
                    int nFins = 0;
                    for (int f = 0; f < numFins; f++)
                    {
                        float x = box.minPt.X + (float)rand.NextDouble() * sizeX;
                        float z = box.minPt.Z + (float)rand.NextDouble() * sizeZ;
                        float y = groundMap.Height(x, z);
                        float yaw = (float)rand.NextDouble() * (float)Math.PI;
                        float height = GameSetup.grassScalingFactor * (0.5f + 0.5f * (float)rand.NextDouble());
                        if (y < GameSetup.waterHeight) continue;

                        // Half-width vector along the fin, so the fin is as wide as it is tall.
                        Vector3 side = new Vector3((float)Math.Cos(yaw), 0, (float)Math.Sin(yaw)) * (height * 0.5f);
                        Vector3 root = new Vector3(x, y, z);
                        int v = nFins * 4;
                        pos[v + 0] = root - side;
                        pos[v + 1] = root + side;
                        pos[v + 2] = root + side + up * height;
                        pos[v + 3] = root - side + up * height;
                        tex[v + 0] = new Vector2(0, 1);
                        tex[v + 1] = new Vector2(1, 1);
                        tex[v + 2] = new Vector2(1, 0);
                        tex[v + 3] = new Vector2(0, 0);
                        for (int k = 0; k < 4; k++)
                        {
                            norm[v + k] = up;
                            AABB[i, j].CheckForMaxMin(pos[v + k]);
                        }
                        int n = nFins * 6;
                        ind[n + 0] = (short)(v + 0); ind[n + 1] = (short)(v + 1); ind[n + 2] = (short)(v + 2);
                        ind[n + 3] = (short)(v + 0); ind[n + 4] = (short)(v + 2); ind[n + 5] = (short)(v + 3);
                        nFins++;
                    }

                    fineVertexCount[i, j] = nFins * 4;
                    fineIndicesCount[i, j] = nFins * 6;
                    fineTriangleCount[i, j] = nFins * 2;
                    cellPos[c] = pos;
                    cellNorm[c] = norm;
                    cellTex[c] = tex;
                    cellInd[c] = ind;
                }
            }

            CreateVertexBuffer(dev, typeof(UserVertexFormats.PNTvertex), UserVertexFormats.PNTvertex.FVF, decl);
            CreateIndexBuffer(dev);
            for (int i = 0; i < subGridCols; i++)
            {
                for (int j = 0; j < subGridRows; j++)
                {
                    int c = i * subGridRows + j;
                    if (fineVertexCount[i, j] <= 0) continue;
                    FillFineVertexBuffer(i, j, cellPos[c], cellNorm[c], cellTex[c]);
                    FillFineIndexBuffer(i, j, cellInd[c]);
                }
            }
        }

        public void LoadTextures(Device dev, string[] textureNames)
        {
            textures = new Texture[textureNames.Length];
            for (int i = 0; i < textureNames.Length; i++)
                textures[i] = CommonTasks.LoadTexture(dev, textureNames[i]);
        }

        public void CreateEffect(Device dev, string effectFilename)
        {
            effect = CommonTasks.CreateEffect(dev, effectFilename);
        }

        /// <summary>
        /// Culls the cells against the frustum and also drops cells farther than
        /// GameSetup.useMiniDistance, where fins are too small to see.
        /// </summary>
        public override void CheckVisibility(Camera camera)
        {
            base.CheckVisibility(camera);
            for (int i = 0; i < subGridCols; i++)
                for (int j = 0; j < subGridRows; j++)
                    if ((camera.pos - AABB[i, j].centerPt).Length() > GameSetup.useMiniDistance)
                        isVisible[i, j] = false;
        }

        public void UpdateEffect(Camera camera, LightProperties light, Counter counter)
        {
            if (effect == null || effect.Disposed) return;
            try
            {
                effect.SetValue("viewProj", camera.viewProj);
                if (textures != null && textures.Length > 0) effect.SetValue("tex0", textures[0]);
                effect.SetValue("eyePos", FMath.Vector3To4Pos(camera.pos));
                Vector4 localLightVec = new Vector4(light.lightVec.X, light.lightVec.Y, light.lightVec.Z, 0.0f);
                localLightVec.Normalize();
                effect.SetValue("lightVec", localLightVec);
                if (light.isUnderWater)
                    effect.SetValue("colorMod", light.ambient);
                else
                    effect.SetValue("colorMod", light.diffuse);
                // Sways the fin tops in the shader.
                effect.SetValue("time", counter.timeSecsLevelPlay);
                effect.SetValue("fadeDistance", GameSetup.useMiniDistance);
                effect.SetValue("fogColor", light.fogColor);
                effect.SetValue("fogStart", light.fogStart);
                effect.SetValue("fogRange", light.fogRange);
                effect.SetValue("A", light.hazeDensity);
                effect.SetValue("H", light.hazeHeight);
                effect.SetValue("hazeColor", light.hazeColor);
            }
            catch (Exception) { }
        }
    }
}
