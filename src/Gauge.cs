namespace RollinCoaster
{
    using System;
    using MDV = Microsoft.DirectX.Vector4;
    using MDX = Microsoft.DirectX;
    using MDXD = Microsoft.DirectX.Direct3D;
    using System.Drawing;

    /// <summary>
    /// Draws the gauge for speed or fun or what ever...
    /// </summary>
    public class Gauge : ButtonImg
    {
        /// <summary>
        /// constructor
        /// </summary>
        /// <param name="sizeY"></param>
        /// <param name="texName"></param>
        /// <param name="texNMName"></param>
        public Gauge(float sizeY, string texName, string texNMName)
            :base (sizeY, texName, texNMName, 1) 
        {
            effectFilename = "gaugetech.fx";
        }

        /// <summary>
        /// creates the gauge
        /// </summary>
        /// <param name="device"></param>
        public void CreateGauge(MDXD.Device device)
        {
            //vertices are calculated
            CalculateVB();
            //and the texture is loaded
            LoadTexture(device);
            //vertex buffer is created
            CreateVertexBuffer(device);
            //and filled
            FillVertexBuffer();
            //also the effect
            CreateEffect(device);
            isVisible = true;
        }


        /// <summary>
        /// Render GAuze
        /// </summary>
        /// <param name="device"></param>
        /// <param name="WVP"></param>
        /// <param name="offsetX"></param>
        /// <param name="offsetY"></param>
        /// <param name="color"></param>
        /// <param name="counter"></param>
        /// <param name="camera"></param>
        /// <param name="light"></param>
        public void RenderGauge(MDXD.Device device, MDX.Matrix WVP, float offsetX, float offsetY,
            Color color, Counter counter, Camera camera, LightProperties light)
        {
            // The gauges setting turns off both the update and the draw, so a hidden gauge keeps
            // its last effect values until it is shown again.
            if (GameSetup.isGauges)
            {
                SetOffset(offsetX, offsetY, color);
                UpdateEffect(WVP, camera, light, counter, true, true);
                // CommitChanges must follow the SetValue calls so the new parameters reach the
                // active pass before drawing.
                effect.CommitChanges();
                DrawPrimitives(device, counter);
            }
        }

        /// <summary>
        /// Update Effect
        /// </summary>
        /// <param name="WVP"></param>
        /// <param name="camera"></param>
        /// <param name="light"></param>
        /// <param name="counter"></param>
        public void UpdateEffect(MDX.Matrix WVP,
          Camera camera, LightProperties light, Counter counter, bool isShakeX, bool isShakeY)
        {
            // Any failure to set a parameter is swallowed, so a missing shader parameter leaves
            // the gauge drawn with stale values instead of throwing.
            try
            {
                // light parameter matrices for shader
                effect.SetValue("WVP", WVP);
                effect.SetValue("tex0", texture);
                effect.SetValue("normalMap", normalMapTexture);
                // Shake is authored for a 1024x768 window and scaled by the diagonal ratio; at
                // 2048x1536 the factor is sqrt(4+4), about 2.83.
                float alphaFac = FMath.Sqrt(FMath.Sq(GameSetup.windowSizeX / 1024.0f) + FMath.Sq(GameSetup.windowSizeY / 768.0f));
                float offX = (camera.quakeBX + camera.shakePosX) * alphaFac;
                float offY = (camera.quakeBY + camera.shakePosY) * alphaFac;
                // A disabled axis gets no shake at all, so that element stays still while the
                // camera quakes.
                if (!isShakeX) offX = 0.0f;
                if (!isShakeY) offY = 0.0f;
                effect.SetValue("sizeX", sizeX);
                effect.SetValue("sizeY", sizeY);
                effect.SetValue("offsetX", offsetX + offX);
                effect.SetValue("offsetY", offsetY + offY);
                effect.SetValue("colorAdd", color);
                effect.SetValue("sLight", light.buttonSpecularColor);
                effect.SetValue("dLight", light.buttonColor);
                effect.SetValue("sLightPower", 16.0f);
                effect.SetValue("eyePos", new MDV(0.0f, 0.0f, -1.0f, 0.0f));

                // The light direction circles slowly, one turn about every 12.6 seconds (2*pi*2),
                // and the fixed z of 3 keeps it pointing mostly into the screen.
                MDX.Vector3 lightDirT = new MDX.Vector3(FMath.Cos(counter.timeSecs / 2.0f) + 0.9f, FMath.Sin(counter.timeSecs / 2.0f) - 0.5f, 3.0f);
                lightDirT.Normalize();

                effect.SetValue("lightDirT", FMath.Vector3To4Vec(lightDirT));
            }
            catch (Exception)
            { }
        }
    }
}
