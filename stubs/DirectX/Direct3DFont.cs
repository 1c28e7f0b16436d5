// Stand-in for Managed DirectX 9 (Microsoft.DirectX.Direct3D): D3DX fonts and the Sprite type
// DrawText takes. Text is measured with System.Drawing and drawn nowhere.
using System;
using System.Drawing;

namespace Microsoft.DirectX.Direct3D
{
    /// <summary>Describes a D3DX font (D3DXFONT_DESC); an empty description gives the default
    /// font.</summary>
    public struct FontDescription
    {
        public int Height;
        public string FaceName;
    }

    /// <summary>Batches 2D drawing (ID3DXSprite); text drawing accepts null for it.</summary>
    public sealed class Sprite
    {
        private Sprite() { }
    }

    /// <summary>A D3DX font that measures text and draws nothing.</summary>
    public sealed class Font : IDisposable
    {
        private readonly System.Drawing.Font font;
        private bool disposed;

        public Font(Device device, System.Drawing.Font font)
        {
            if (device == null) throw new ArgumentNullException("device");
            if (font == null) throw new ArgumentNullException("font");
            this.font = (System.Drawing.Font)font.Clone();
        }

        public Font(Device device, FontDescription description)
        {
            if (device == null) throw new ArgumentNullException("device");
            string face = string.IsNullOrEmpty(description.FaceName) ? "Arial" : description.FaceName;
            int height = description.Height != 0 ? Math.Abs(description.Height) : 16;
            font = new System.Drawing.Font(face, height, GraphicsUnit.Pixel);
        }

        public bool Disposed { get { return disposed; } }

        public void Dispose()
        {
            if (disposed) return;
            disposed = true;
            font.Dispose();
        }

        /// <summary>Draws nothing; returns the height of the text in pixels, as D3DX does.</summary>
        public int DrawText(Sprite sprite, string text, Rectangle rect, DrawTextFormat format, Color color)
        {
            return MeasureHeight(text, format);
        }

        /// <summary>Draws nothing; returns the height of the text in pixels.</summary>
        public int DrawText(Sprite sprite, string text, int x, int y, Color color)
        {
            return MeasureHeight(text, DrawTextFormat.None);
        }

        private int MeasureHeight(string text, DrawTextFormat format)
        {
            if (disposed) throw new ObjectDisposedException("Font");
            if (string.IsNullOrEmpty(text)) return 0;
            if ((format & DrawTextFormat.SingleLine) != 0) text = text.Replace("\r", "").Replace("\n", "");
            try
            {
                using (Bitmap bitmap = new Bitmap(1, 1))
                using (Graphics g = Graphics.FromImage(bitmap))
                {
                    return (int)Math.Ceiling(g.MeasureString(text, font).Height);
                }
            }
            catch (Exception)
            {
                // Without a working GDI+, estimate from the line count.
                int lines = text.Split('\n').Length;
                return (int)Math.Ceiling(font.Size * 1.2f * lines);
            }
        }
    }
}
