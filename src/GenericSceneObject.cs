/*
 * Holds the geometry, textures and effect of one drawable scene object and draws it with Direct3D.
 * A usual sequence is: LoadGraphicsData reads a data file, which sets the counts and the bounding
 * box; CreateVertexBuffer allocates buffers of those sizes; FillPNTVertexBufferFromData copies the
 * loaded vertices and indices into them; LoadTexture and CreateEffect prepare the material side.
 * Each frame, CheckVisibility sets isVisible and isUseMini, and DrawPrimitives renders only when
 * isVisible is true. The buffers are registered with CommonTasks on creation and removed from it
 * in DisposeVertexBuffer, while Dispose releases the effect and the textures.
 */
using System;
using System.Windows.Forms;

using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;

namespace RollinCoaster
{
    public class GenericSceneObject
    {
        public bool isShouldBeDynamic = false;
        public Texture texture = null;
        public string textureFilename = null;
        public Texture[] textures = null;
        public string[] textureFilenames = null;
        public CubeTexture cubeTexture = null;
        public string cubeTextureFilename = null;
        public Texture normalMapTexture = null;
        public string normalMapFilename = null;
        public Texture[] normalMapTextures = null;
        public string[] normalMapFilenames = null;
        public Effect effect = null;
        public string effectFilename = null;
        public Material material;
        public float graphicsNormalizationFactor;

        public Type vertexType = null;
        public VertexFormats vertexFormat;
        public VertexElement[] elements;
        public VertexDeclaration vertexDeclaration;
        public VertexBuffer vertexBuffer = null;
        public int vertexCount = 0;
        public int triangleCount = 0;
        /// <summary>
        /// The only use of this value is a check that it is positive, which shows a debug warning
        /// in CreateVertexBuffer; the buffer size itself comes from vertexType and vertexCount.
        /// </summary>
        public int vertexSizePerVertex = 0;
        public IndexBuffer indexBuffer = null;
        public int indicesCount = 0;
        /// <summary>
        /// CheckVisibility tests this box against the camera. LoadGraphicsData builds it from the
        /// loaded positions and then builds AABBobjectSpace from the same max, min and center
        /// points, so the two boxes start out equal.
        /// </summary>
        public AxisAlignedBoundingBox AABB;
        public AxisAlignedBoundingBox AABBobjectSpace;

        public bool isOnceUpdated = false;
        public bool isVisible = false;
        /// <summary>
        /// Becomes true only when the camera is strictly farther than GameSetup.useMiniDistance
        /// from the box center. For example, with a threshold of 100 and a distance of exactly 100
        /// it stays false.
        /// </summary>
        public bool isUseMini = false;
        
        public GraphicsDataHandler graphicsDataHandler = null;
        public string graphicsDataFilename = null;

        /// <summary>
        /// Called per frame with the current camera, before DrawPrimitives, so that the draw call
        /// sees an up-to-date isVisible flag.
        /// </summary>
        public virtual void CheckVisibility(Camera camera)
        {
            isVisible = camera.isVisible(AABB);
            float distance = (camera.pos - AABB.centerPt).Length();
            if (distance > GameSetup.useMiniDistance) isUseMini = true; else isUseMini = false;
        }

        /// <summary>
        /// A null or already disposed buffer is skipped. The fields are not set to null, so a later
        /// CreateVertexBuffer sees Disposed and builds a new vertex buffer.
        /// </summary>
        public void DisposeVertexBuffer()
        {

            if (vertexBuffer != null)
                if (!vertexBuffer.Disposed)
                {
                    CommonTasks.RemoveVB(vertexBuffer);
                    vertexBuffer.Dispose();
                }
            if (indexBuffer != null)
                if (!indexBuffer.Disposed)
                {
                    CommonTasks.RemoveIB(indexBuffer);
                    indexBuffer.Dispose();
                }

        }

        /// <summary>
        ///  Create both a vertex buffer and an index buffer for the object's geometry.
        /// </summary>
        /// <param name="device"></param>
        public void CreateVertexBuffer(Device device)
        {
            // A live vertex buffer makes this call a no-op, so calling it twice allocates nothing
            // new. A disposed one is dropped so that a fresh buffer is created, for example after
            // DisposeVertexBuffer.
            if (vertexBuffer != null)
            {
                if (!vertexBuffer.Disposed)
                    return;
                else 
                    vertexBuffer = null;
            }
            // These checks only show debug messages; execution continues with whatever counts are
            // set.
            if (vertexCount <= 0 | indicesCount <= 0) 
                if (GameSetup.DEBUG) MessageBox.Show("WARNING: vertexCount or indiciescount <= 0");
            if (vertexSizePerVertex <= 0) 
                if (GameSetup.DEBUG) MessageBox.Show("VertexSize per vertex <=0");

            // The declaration is built once from elements and kept across buffer re-creation,
            // because DisposeVertexBuffer does not touch it.
            if (vertexDeclaration == null)
            {
                vertexDeclaration = new VertexDeclaration(device, elements);
            }

            Usage usage = Usage.WriteOnly | Usage.Dynamic;
            if (isShouldBeDynamic) usage = Usage.Dynamic | Usage.WriteOnly;


            // Create a vertex buffer, prerequisite: vertexCount is set
            try
            {
                // If allocation throws, the message appears only in debug mode and vertexBuffer
                // stays null, which makes DrawPrimitives return early.
                vertexBuffer = new VertexBuffer(vertexType, vertexCount, device, usage, vertexFormat, Pool.Default);
                CommonTasks.AddVB(vertexBuffer);
            }
            catch (Exception ex)
            {
                if (GameSetup.DEBUG) MessageBox.Show("Unable to allocate vertex buffer. \nException: " + ex.Message);
            }


            // Create an index buffer
            // prerequisite: indicesCount is set
            indexBuffer = new IndexBuffer(typeof(short), indicesCount, device,
                                          usage, Pool.Default);
            CommonTasks.AddIB(indexBuffer);
        }

        
        /// <summary>
        /// Must run before CreateVertexBuffer and FillPNTVertexBufferFromData, because it sets the
        /// counts that size the buffers and keeps the handler whose arrays are copied. The file is
        /// read from GameSetup.executablePath joined by "/" to graphicsDataFilename.
        /// </summary>
        public void LoadGraphicsData()
        {
            graphicsDataHandler = new GraphicsDataHandler();
            graphicsDataHandler.LoadFromFile(GameSetup.executablePath+"/"+graphicsDataFilename);

            // now copy variables	
            vertexCount = graphicsDataHandler.vertexCount;
            indicesCount = graphicsDataHandler.indicesCount;
            triangleCount = graphicsDataHandler.triangleCount;

            AABB = new AxisAlignedBoundingBox();
            // Each of the vertexCount loaded positions is passed to CheckForMaxMin on a fresh box,
            // so the box reflects only this file's geometry.
            for (int i = 0; i < vertexCount;i++ )
            {
                AABB.CheckForMaxMin(graphicsDataHandler.vPosition[i]);
            }
            AABBobjectSpace = new AxisAlignedBoundingBox(AABB.maxPt, AABB.minPt, AABB.centerPt);
        }

        /// <summary>
        /// Fills the vertex buffer with given positions and normals data. The Vertex buffer should be Position Normal Texcoord
        /// formated.
        /// </summary>
        /// <param name="vertPos"></param>
        /// <param name="vertNorm"></param>
        public void FillPNTVertexBufferFromArrays(Vector3[] vertPos, Vector3[] vertNorm, Vector2[] vertTex, short[] indices)
        {
            // The lock returns the whole buffer as a typed array. If its length differs from
            // vertPos, nothing is copied. vertNorm and vertTex are read at the same index i, so
            // they must be at least as long as vertPos.
            UserVertexFormats.PNTvertex[] vertices = (UserVertexFormats.PNTvertex[])vertexBuffer.Lock(0, LockFlags.None);
            if (vertices.Length != vertPos.Length)
            {
                if (GameSetup.DEBUG) MessageBox.Show("Incorrect vertex count vs vertex buffer size!");
            }
            else
            {
                for (int i = 0; i < vertPos.Length; i++)
                {
                    vertices[i].position = vertPos[i];
                    vertices[i].normal = vertNorm[i];
                    vertices[i].tex0 = vertTex[i];
                }
                vertexBuffer.Unlock();

                // Locking at offset 0 with size 0 covers the whole index buffer; the shorts are
                // then written one after another from the start.
                GraphicsStream stm = indexBuffer.Lock(0, 0, LockFlags.None);
                for (int i = 0; i < indices.Length; i++)
                {
                    stm.Write(indices[i]);
                }
                indexBuffer.Unlock();
            }
        }

        /// <summary>
        /// Assumes that LoadGraphicsData has set graphicsDataHandler and that CreateVertexBuffer
        /// used the same vertexCount and indicesCount, since the loops run to those counts without
        /// comparing them to the buffer sizes.
        /// </summary>
        public void FillPNTVertexBufferFromData()
        {
            UserVertexFormats.PNTvertex[] vertices = (UserVertexFormats.PNTvertex[])vertexBuffer.Lock(0, LockFlags.None);
            for (int i = 0; i < vertexCount; i++)
            {
                vertices[i].position = graphicsDataHandler.vPosition[i];
                vertices[i].normal = graphicsDataHandler.vNormal[i];
                vertices[i].tex0 = graphicsDataHandler.vTex[i];
            }
            vertexBuffer.Unlock();

            GraphicsStream stm = indexBuffer.Lock(0, 0, LockFlags.None);
            for (int i = 0; i < indicesCount; i++)
            {
                stm.Write(graphicsDataHandler.vIndex[i]);
            }
            indexBuffer.Unlock();
        }

        /// <summary>
        /// Sets the Bitmap to the texture
        /// </summary>
        /// <param name="device"></param>
        /// <param name="bitmap"></param>
        public void SetTexture(Device device, System.Drawing.Bitmap bitmap)
        {
            // Any earlier texture is disposed before it is replaced. The new one is created in the
            // managed pool from the bitmap.
            if (texture != null)
            {
                if (!texture.Disposed)
                    texture.Dispose();
            }
            texture = Texture.FromBitmap(device, bitmap, Usage.None, Pool.Managed);
        }

        /// <summary>
        /// Loads the Texture from filename address
        /// </summary>
        /// <param name="device"></param>
        public void LoadTexture(Device device)
        {
            LoadTexture(device, false);
        }

        /// <summary>
        /// Loads the Texture from filename address 
        /// </summary>
        /// <param name="device"></param>
        /// <param name="isTemporaryTexture">if it is temporary texture, the texture won't be added to temp texture dictionary</param>
        public void LoadTexture(Device device, bool isTemporaryTexture)
        {
            // first load single texture
            try
            {
                // A null or empty name skips the single texture. If loading fails, a message
                // appears in debug mode only and texture keeps its earlier value.
                if (textureFilename != "" & textureFilename != null)
                {
                    texture = CommonTasks.LoadTexture(device, textureFilename, isTemporaryTexture);
                }
            }
            catch (Exception)
            {
                if (GameSetup.DEBUG) MessageBox.Show("For a generic scene object: could not load texture-image \"" + textureFilename + "\"");
            }


            if (textureFilenames != null)
            {
                for (int i = 0; i < textureFilenames.Length; i++)
                {

                    try
                    {
                        // The textures array must already be allocated with at least as many slots
                        // as there are file names. Each file is tried on its own, so one failure
                        // does not stop the rest.
                        textures[i] = CommonTasks.LoadTexture(device, textureFilenames[i], isTemporaryTexture);
                    }
                    catch (System.Exception ex)
                    {
                        if (GameSetup.DEBUG) MessageBox.Show(ex.Message + "\nFor a generic scene object: could not load texture-image \"" + textureFilenames[i] + "\"");
                    }
                }
            }
            // first load single normalmaptexture
            try
            {
                if (normalMapFilename != "" & normalMapFilename != null)
                {
                    normalMapTexture = CommonTasks.LoadTexture(device, normalMapFilename, isTemporaryTexture);
                }
            }
            catch (Exception)
            {
                if (GameSetup.DEBUG) MessageBox.Show("For a generic scene object: Could not load normalmap-image \"" + normalMapFilename + "\"");
            }


            if (normalMapFilenames != null)
            {
                for (int i = 0; i < normalMapFilenames.Length; i++)
                {


                    try
                    {
                        normalMapTextures[i] = CommonTasks.LoadTexture(device, normalMapFilenames[i], isTemporaryTexture);
                    }
                    catch (System.Exception ex)
                    {
                        if (GameSetup.DEBUG) MessageBox.Show(ex.Message + "\nFor a generic scene object: could not load texture-image \"" + normalMapFilenames[i] + "\"");
                    }
                }
            }


            // load cubemaptexture....
            try
            {
                if (cubeTextureFilename != "" & cubeTextureFilename != null)
                {
                    // The cube map is loaded directly from
                    // executablePath/texturePath/cubeTextureFilename rather than through
                    // CommonTasks.LoadTexture, so isTemporaryTexture does not affect it.
                    cubeTexture = TextureLoader.FromCubeFile(device, GameSetup.executablePath + @"/" + GameSetup.texturePath + @"/" + cubeTextureFilename);
                }
            }
            catch (Exception)
            {
                if (GameSetup.DEBUG) MessageBox.Show("For a generic scene object: Could not load cubetexture-image \"" + cubeTextureFilename + "\"");
            }

        }

        public virtual void CreateEffect(Device device)
        {
            // A new effect is created only when none exists or the current one was disposed, so
            // repeated calls reuse the existing effect.
            if (effect == null)
            {
                effect = CommonTasks.CreateEffect(device, effectFilename);
            }
            else if (effect.Disposed)
                effect = CommonTasks.CreateEffect(device, effectFilename);
        }

        /// <summary>
        /// The base version sets no effect parameters; subclasses override it to feed camera, light
        /// and counter data to their effect before drawing.
        /// </summary>
        public virtual void UpdateEffect(Camera camera, LightProperties light, Counter counter)
        {
            Exception e = new Exception("This function needs to be implemented by class!");
        }

        /// <summary>
        /// Superclass implements the DrawPrimitives function. Subclass must complete this function, so that
        /// the Effect for drawing the primitive is assigned, and then call the DrawPrimitives().
        /// </summary>
        /// <param name="device"></param>
        public void DrawPrimitives(Device device, Counter counter = null)
        {
            // Returns without drawing if the effect or the vertex buffer is missing or disposed.
            if (effect == null || vertexBuffer == null || effect.Disposed || vertexBuffer.Disposed) return;
            if (isVisible)
                if (triangleCount > 0 & indicesCount > 0 & vertexCount > 0)
                {
                    device.VertexDeclaration = vertexDeclaration;
                    // Every pass rebinds stream 0 and the indices and draws triangleCount
                    // triangles over vertexCount vertices from offset 0. For example, 2 passes of
                    // 100 triangles issue two draw calls, yet the counter below adds 100 only
                    // once.
                    int passes = effect.Begin(0);
                    for (int pass = 0; pass < passes; ++pass)
                    {
                        effect.BeginPass(pass);
                        device.SetStreamSource(0, vertexBuffer, 0);
                        device.Indices = indexBuffer;
                        device.DrawIndexedPrimitives(PrimitiveType.TriangleList, 0, 0,
                                                       vertexCount, 0, triangleCount);

                        effect.EndPass();
                    }
                    if (counter != null) counter.AddTrianglesDrawn(triangleCount);
                    effect.End();
                }
        }

        /// <summary>
        /// Default implementation free's the new'ed resource. Needs to be overriden by implementing classes.
        /// </summary>
        public virtual void Dispose()
        {
            // Releases the effect, the single texture and each non-null entry of textures; the
            // vertex and index buffers are released separately by DisposeVertexBuffer.
            if (effect != null)
            {
                effect.Dispose();
            }
            if (texture != null)
            {
                texture.Dispose();
            }
            if (textures != null)
                for (int i = 0; i < textures.Length; i++)
                {
                    if (textures[i] != null)
                        textures[i].Dispose();
                }
        }


    }
}
