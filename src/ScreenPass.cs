/*
 * Draws a screen-filling textured quad tinted by the fog color, with a shared, slowly changing
 * alpha offset. The constructor reads the image aspect and stores offsets and scales.
 * CreateLogo(device) turns them into corner positions directly in clip space and uploads the
 * geometry, and UpdateEffect sends an identity WVP so those positions are used as given. The alpha
 * offset lives in static fields, so all instances share it, and UpdateAlpha eases it toward
 * alphaAddGoal each frame.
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

    public class ScreenPass : GenericSceneObject
    {
        /// <summary>
        /// Shared by every instance; each constructor call resets both to -1.
        /// </summary>
        public static float alphaAdd;
        public static float alphaAddGoal;
        public ScreenPass(float offsetX, float offsetY, float scaleX, float scaleY, string textureFilename, bool isRelScreenCoords)
        {
            //effect
            effectFilename = "screenpasstech.fx";
            this.textureFilename = textureFilename;
            vertexType = typeof(UserVertexFormats.PTvertex);
            vertexFormat = UserVertexFormats.PTvertex.FVF;
            elements = UserVertexFormats.PTvertex.elements;
            vertexSizePerVertex = UserVertexFormats.PTvertex.sizePerVert;
            vertexCount = 4;
            indicesCount = 6;
            triangleCount = 2;

            // Setting the goal equal to the value keeps UpdateAlpha at rest until a caller sets a
            // new goal.
            alphaAdd = -1.0f;
            alphaAddGoal = alphaAdd;

            // If the image cannot be read, the default info leaves width and height at 0.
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
            // Unlike Logo, the X scale is the one divided by the aspect for absolute coordinates:
            // aspect 2 and scaleX 1 give 0.5.
            if (isRelScreenCoords)
                this.scaleX = scaleX;
            else
                this.scaleX = scaleX / aspect;
            this.scaleY = scaleY;

            material = new MDXD.Material();
            MDXD.ColorValue white = new Microsoft.DirectX.Direct3D.ColorValue(1, 1, 1, 1);
            material.AmbientColor = white;
            material.DiffuseColor = white;
            material.SpecularColor = white;
            material.SpecularSharpness = 8.0f;

            viewProj = MDX.Matrix.Identity;

            isVisible = true;

            this.isRelScreenCoords = isRelScreenCoords;
        }

        float scaleX, scaleY, offsetX, offsetY, aspect;
        bool isUseXAsTrueScale;
        int height, width;
        MDX.Matrix viewProj;
        // vertex data
        MDX.Vector3[] vertPos;
        MDX.Vector2[] vertTex;
        // index data
        short[] indices;


        public bool isRelScreenCoords;

        public void UpdateAlpha(Counter counter)
        {
            // Moves the value by a fraction dt*0.5 of the remaining distance toward the goal. From
            // -1 toward 0 with dt 0.1, it becomes -0.95, then -0.9025.
            alphaAdd += (alphaAddGoal-alphaAdd)*counter.dt*0.5f;
        }

        /// <summary>
        /// Corners run from (-1+offsetX, -1+offsetY) to (scaleX+offsetX, scaleY+offsetY). With zero
        /// offsets and scales of 1 they span -1 to 1 on both axes, the whole viewport under the
        /// identity WVP. The scales stretch only the right and top edges.
        /// </summary>
        public void CreateLogo()
        {
            vertPos = new MDX.Vector3[4];
            vertPos[0] = new MDX.Vector3(-1.0f + offsetX, -1.0f + offsetY, 0.0f);
            vertPos[1] = new MDX.Vector3(-1.0f + offsetX, 1.0f * scaleY + offsetY, 0.0f);
            vertPos[2] = new MDX.Vector3(1.0f * scaleX + offsetX, 1.0f * scaleY + offsetY, 0.0f);
            vertPos[3] = new MDX.Vector3(1.0f * scaleX + offsetX, -1.0f + offsetY, 0.0f);

            vertTex = new MDX.Vector2[4];
            // V runs against Y: the bottom corners get v=1 and the top corners v=0, so the image
            // is not drawn upside down.
            vertTex[0] = new MDX.Vector2(0.0f, 1.0f);
            vertTex[1] = new MDX.Vector2(0.0f, 0.0f);
            vertTex[2] = new MDX.Vector2(1.0f, 0.0f);
            vertTex[3] = new MDX.Vector2(1.0f, 1.0f);

            indices = new short[6];
            int i = 0;
            // Triangles 0-1-2 and 0-2-3 walk the corners bottom-left, top-left, top-right,
            // bottom-right.
            indices[i++] = 0;
            indices[i++] = 1;
            indices[i++] = 2;

            indices[i++] = 0;
            indices[i++] = 2;
            indices[i++] = 3;
        }

        public void CreateLogo(MDXD.Device device)
        {
            // Geometry must exist before FillVertexBuffer, and the effect before UpdateEffect, as
            // in Logo.
            CreateLogo();
            LoadTexture(device);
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

            for (int i = 0; i < vertPos.Length; i++)
            {
                vertices[i].position = vertPos[i];
                vertices[i].tex0 = vertTex[i];
            }
            vertexBuffer.Unlock();

            // fill index buffer
            Microsoft.DirectX.GraphicsStream stmIndex = indexBuffer.Lock(0, 0, 0);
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
            UpdateEffect(null, null, null);
        }

        /// <summary>
        /// overloading for wvp = MDX.Matrix.Identrity option... only for logo
        /// </summary>
        public override void UpdateEffect(Camera camera, LightProperties light, Counter counter)
        {
            try
            {
                // light parameter matrices for shader
                effect.SetValue("WVP", MDX.Matrix.Identity);
                effect.SetValue("tex0", texture);
                // Each fog channel is raised to a floor, 0.1 for red and green and 0.2 for blue,
                // so a black fog still gives a non-black tint.
                MDXD.ColorValue colorv = new Microsoft.DirectX.Direct3D.ColorValue((float)System.Math.Max(0.1f,light.fogColor.Red), (float)System.Math.Max(0.1f, light.fogColor.Green),
                    (float)System.Math.Max(0.2f,light.fogColor.Blue));
                effect.SetValue("colorMod", colorv);
                // The local copy swings the shared value by up to 20% with a cosine whose period
                // is about 63 seconds (2*pi/0.1). At time 0, a shared value of 0.5 is sent as 0.6.
                float alphaAdd = ScreenPass.alphaAdd * (1.0f + FMath.Cos(counter.timeSecs*0.1f) * 0.2f);
                effect.SetValue("alphaAdd", alphaAdd);
            }
            catch (Exception)
            { }
        }
    }
}
