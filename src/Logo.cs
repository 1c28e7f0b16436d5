/*
 * Builds a textured screen-space quad for a logo image and keeps its placement in public fields
 * that are handed to a shader. The constructor reads the image size from disk to get the aspect
 * ratio and derive the scales. CreateLogo(device) then builds geometry, texture, buffers and both
 * effects in that order, and UpdateEffect pushes texture, offsets and sizes into the main effect.
 * A second effect, effectAdd, is created and disposed alongside the main one.
 */
namespace RollinCoaster
{
    using System;

    using MDX = Microsoft.DirectX;
    using MDXD = Microsoft.DirectX.Direct3D;
    using MDV = Microsoft.DirectX.Vector4;

    using System.Windows.Forms;


    using MDXA = Microsoft.DirectX.AudioVideoPlayback;
    using MDXM = Microsoft.DirectX.AudioVideoPlayback.Media;

    public class Logo : GenericSceneObject
    {
        public MDXD.Effect effectAdd = null;
        public string effectAddFilename = null;

        public Logo(float offsetX, float offsetY, float scaleX, float scaleY, string textureFilename,
             bool isRelScreenCoords = true, bool isTrueScale = false)
        {
            effectFilename = "logotech.fx";
            effectAddFilename = "logoaddtech.fx";
            this.textureFilename = textureFilename;
            vertexType = typeof(UserVertexFormats.PTvertex);
            vertexFormat = UserVertexFormats.PTvertex.FVF;
            elements = UserVertexFormats.PTvertex.elements;
            vertexSizePerVertex = UserVertexFormats.PTvertex.sizePerVert;
            vertexCount = 4;
            indicesCount = 6;
            triangleCount = 2;

            // A default ImageInformation is kept if the file cannot be read, so width and height
            // stay 0 and aspect becomes 0/0, which is NaN for floats. The debug message box is
            // shown only when GameSetup.DEBUG is set.
            MDXD.ImageInformation iinfor = new MDXD.ImageInformation();
            try
            {
                iinfor = MDXD.TextureLoader.ImageInformationFromFile(GameSetup.executablePath + "/" + GameSetup.texturePath + "/" + textureFilename);
            }
            catch (Exception e)
            {
                if (GameSetup.DEBUG) MessageBox.Show("Unable to load texture for logo-object:" + textureFilename + "\n" + e.Message);
            }
            height = iinfor.Height;
            width = iinfor.Width;
            aspect = (float)width / (float)height;

            this.offsetX = offsetX;
            this.offsetY = offsetY;
            // With absolute coordinates the Y scale is divided by the image aspect so the quad
            // keeps the image proportions: a 512x256 image (aspect 2) with scaleY 0.4 gets 0.2.
            if (isRelScreenCoords)
                this.scaleY = scaleY;
            else
                this.scaleY = scaleY / aspect;
            this.scaleX = scaleX;

            material = new MDXD.Material();
            MDXD.ColorValue white = new Microsoft.DirectX.Direct3D.ColorValue(1, 1, 1, 1);
            material.AmbientColor = white;
            material.DiffuseColor = white;
            material.SpecularColor = white;
            material.SpecularSharpness = 8.0f;

            viewProj = MDX.Matrix.Identity;

            isVisible = true;

            this.isRelScreenCoords = isRelScreenCoords;
            // True scale replaces both scales by the image's pixel size over the current screen
            // size, so a 256 pixel wide image in a 1024 wide window gets scaleX 0.25. Windowed
            // mode uses the window size, full screen the full-screen resolution.
            if (isTrueScale)
            {
                if(GameSetup.isWindowed)
                {
                    this.scaleX = (float)width / GameSetup.windowSizeX;
                    this.scaleY = (float)height / GameSetup.windowSizeY;
                }
                else
                {
                    this.scaleX = (float)width / GameSetup.fullScreenX;
                    this.scaleY = (float)height / GameSetup.fullScreenY;
                }
            }
            this.isTrueScale = isTrueScale;
        }

        public float scaleX, scaleY, offsetX, offsetY, aspect;
        bool isUseXAsTrueScale;
        int height, width;
        MDX.Matrix viewProj;
        // vertex data
        MDX.Vector3[] vertPos;
        MDX.Vector2[] vertTex;
        // index data
        short[] indices;


        public bool isRelScreenCoords, isTrueScale;

        /// <summary>
        /// Builds a unit square from 0 to 1 in X and Y with matching texture coordinates. Size and
        /// position are not baked into the vertices but sent to the effect as sizeX, sizeY, offsetX
        /// and offsetY.
        /// </summary>
        public void CreateLogo()
        {
            vertPos = new MDX.Vector3[4];
            vertPos[0] = new MDX.Vector3(0.0f, 0.0f, 0.0f);
            vertPos[1] = new MDX.Vector3(1.0f, 0.0f, 0.0f);
            vertPos[2] = new MDX.Vector3(0.0f, 1.0f, 0.0f);
            vertPos[3] = new MDX.Vector3(1.0f, 1.0f, 0.0f);

            vertTex = new MDX.Vector2[4];
            vertTex[0] = new MDX.Vector2(0.0f, 0.0f);
            vertTex[1] = new MDX.Vector2(1.0f, 0.0f);
            vertTex[2] = new MDX.Vector2(0.0f, 1.0f);
            vertTex[3] = new MDX.Vector2(1.0f, 1.0f);

            indices = new short[6];
            int i = 0;
            // Two triangles, 0-3-2 and 0-1-3, share the diagonal from vertex 0 to vertex 3 and
            // together cover the square.
            indices[i++] = 0;
            indices[i++] = 3;
            indices[i++] = 2;

            indices[i++] = 0;
            indices[i++] = 1;
            indices[i++] = 3;
        }


        /// <summary>
        /// Each effect is created only when it is missing or disposed, so repeated calls reuse
        /// effects that are still alive.
        /// </summary>
        public override void CreateEffect(MDXD.Device device)
        {
            if (effect == null)
            {
                effect = CommonTasks.CreateEffect(device, effectFilename);
            }
            else
                if (effect.Disposed)
                    effect = CommonTasks.CreateEffect(device, effectFilename);


            if (effectAdd == null)
            {
                effectAdd = CommonTasks.CreateEffect(device, effectAddFilename);
            }
            else
                if (effectAdd.Disposed)
                    effectAdd = CommonTasks.CreateEffect(device, effectAddFilename);

        }

        /// <summary>
        /// Disposes the object classes manually
        /// </summary>
        public override void Dispose()
        {
            // effectAdd is held by this class, so it is released here after the base disposal.
            base.Dispose();
            if (effectAdd != null)
            {
                effectAdd.Dispose();
            }
        }

        public void CreateLogo(MDXD.Device device)
        {
            // Order matters: FillVertexBuffer reads vertPos and the buffers made by
            // CreateVertexBuffer, and UpdateEffect writes into the effect made by CreateEffect.
            CreateLogo();
            LoadTexture(device);
            CreateVertexBuffer(device);
            FillVertexBuffer();
            CreateEffect(device);
            isVisible = true;
            UpdateEffect();
        }
        public void CreateLogo(MDXD.Device device, bool isTemporary)
        {
            CreateLogo();
            // Same sequence as CreateLogo(device), but passes isTemporary on to the texture
            // loading overload.
            LoadTexture(device, isTemporary);
            CreateVertexBuffer(device);
            FillVertexBuffer();
            CreateEffect(device);
            isVisible = true;
            UpdateEffect();
        }


        /// <summary>
        /// Initialze vertex and indices data
        /// </summary>
        public void FillVertexBuffer()
        {
            // FILL VERTEX BUFFER //
            UserVertexFormats.PTvertex[] vertices = (UserVertexFormats.PTvertex[])vertexBuffer.Lock(0, 0);

            // Locking with size 0 maps the whole buffer; the loop writes the four corners built by
            // CreateLogo().
            for (int i = 0; i < vertPos.Length; i++)
            {
                vertices[i].position = vertPos[i];
                vertices[i].tex0 = vertTex[i];
            }
            vertexBuffer.Unlock();

            // fill index buffer
            Microsoft.DirectX.GraphicsStream stmIndex = indexBuffer.Lock(0, 0, 0);
            // Each index is written to the stream as a 16-bit short, matching the short array.
            for (int i = 0; i < indices.Length; i++)
            {
                stmIndex.Write(indices[i]);
            }
            indexBuffer.Unlock();
        }

        /// <summary>
        /// Updates effect
        /// </summary>
        public void UpdateEffect()
        {
            // An alpha factor of 1.0 is the default.
            UpdateEffect(1.0f);
        }

        /// <summary>
        /// overloading for wvp = MDX.Matrix.Identrity option... only for logo
        /// </summary>
        public void UpdateEffect(float alphaFac)
        {
            // Any exception from setting a parameter, for instance a name missing from the effect,
            // is swallowed, so parameters after the failing one are not set and no error is
            // reported.
            try
            {
                // light parameter matrices for shader
                effect.SetValue("tex0", texture);
                effect.SetValue("alphaFac", alphaFac);
                effect.SetValue("offsetX", offsetX);
                effect.SetValue("offsetY", offsetY);
                effect.SetValue("sizeX", scaleX);
                effect.SetValue("sizeY", scaleY);
            }
            catch (Exception)
            { }
        }
    }
}
