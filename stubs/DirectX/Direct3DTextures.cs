// Stand-in for Managed DirectX 9 (Microsoft.DirectX.Direct3D): textures, cube textures and the
// D3DX texture loader. Loading opens the named file and reads the image's real width and height
// (from the header for .dds, .png and .tga, through System.Drawing for the rest); a missing or
// unreadable file fails with a Direct3DXException, as D3DX fails. No pixels are kept.
using System;
using System.Drawing;
using System.IO;

namespace Microsoft.DirectX.Direct3D
{
    /// <summary>Base of the texture resources.</summary>
    public abstract class BaseTexture : Resource
    {
        internal BaseTexture(Device device) : base(device) { }
    }

    /// <summary>A 2D texture.</summary>
    public sealed class Texture : BaseTexture
    {
        internal readonly int Width;
        internal readonly int Height;

        internal Texture(Device device, int width, int height) : base(device)
        {
            Width = width;
            Height = height;
        }

        /// <summary>A texture with the bitmap's size.</summary>
        public static Texture FromBitmap(Device device, Bitmap image, Usage usage, Pool pool)
        {
            if (image == null) throw new ArgumentNullException("image");
            return new Texture(device, image.Width, image.Height);
        }
    }

    /// <summary>A cube texture (six square faces).</summary>
    public sealed class CubeTexture : BaseTexture
    {
        internal readonly int EdgeLength;

        internal CubeTexture(Device device, int edgeLength) : base(device)
        {
            EdgeLength = edgeLength;
        }
    }

    /// <summary>What ImageInformationFromFile reads from an image file (D3DXIMAGE_INFO).</summary>
    public struct ImageInformation
    {
        public int Width;
        public int Height;
    }

    /// <summary>D3DX texture loading.</summary>
    public static class TextureLoader
    {
        public static Texture FromFile(Device device, string srcFile)
        {
            if (device == null) throw new ArgumentNullException("device");
            Size size = ReadImageSize(srcFile);
            return new Texture(device, size.Width, size.Height);
        }

        public static CubeTexture FromCubeFile(Device device, string srcFile)
        {
            if (device == null) throw new ArgumentNullException("device");
            Size size = ReadImageSize(srcFile);
            return new CubeTexture(device, size.Width);
        }

        public static ImageInformation ImageInformationFromFile(string srcFile)
        {
            Size size = ReadImageSize(srcFile);
            ImageInformation info = new ImageInformation();
            info.Width = size.Width;
            info.Height = size.Height;
            return info;
        }

        /// <summary>The image's width and height; throws Direct3DXException when the file is
        /// missing or is not a readable image.</summary>
        internal static Size ReadImageSize(string srcFile)
        {
            srcFile = ResolvePath(srcFile);
            if (!File.Exists(srcFile)) throw new Direct3DXException("The data is invalid: cannot find image file '" + srcFile + "'.");
            try
            {
                using (FileStream fs = new FileStream(srcFile, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    byte[] head = new byte[32];
                    int n = ReadUpTo(fs, head);
                    Size size;
                    if (TryHeaderSize(head, n, srcFile, out size)) return size;
                    fs.Position = 0;
                    using (Image image = Image.FromStream(fs, false, false))
                    {
                        return new Size(image.Width, image.Height);
                    }
                }
            }
            catch (Direct3DXException)
            {
                throw;
            }
            catch (Exception e)
            {
                throw new Direct3DXException("The data is invalid: cannot read image file '" + srcFile + "'.", e);
            }
        }

        /// <summary>The path as given, or with backslashes turned into slashes when only that
        /// form exists (Windows accepts both separators).</summary>
        internal static string ResolvePath(string path)
        {
            if (string.IsNullOrEmpty(path)) throw new ArgumentNullException("srcFile");
            if (!File.Exists(path) && path.IndexOf('\\') >= 0)
            {
                string slashed = path.Replace('\\', '/');
                if (File.Exists(slashed)) return slashed;
            }
            return path;
        }

        private static int ReadUpTo(Stream s, byte[] buffer)
        {
            int total = 0;
            while (total < buffer.Length)
            {
                int n = s.Read(buffer, total, buffer.Length - total);
                if (n <= 0) break;
                total += n;
            }
            return total;
        }

        /// <summary>Sizes read straight from the header: DDS (magic "DDS ", height then width at
        /// bytes 12 and 16), PNG (IHDR width and height big-endian at bytes 16 and 20) and TGA
        /// (width and height little-endian at bytes 12 and 14).</summary>
        private static bool TryHeaderSize(byte[] h, int n, string fileName, out Size size)
        {
            size = Size.Empty;
            if (n >= 20 && h[0] == 'D' && h[1] == 'D' && h[2] == 'S' && h[3] == ' ')
            {
                int height = BitConverter.ToInt32(h, 12);
                int width = BitConverter.ToInt32(h, 16);
                if (width <= 0 || height <= 0) throw new Direct3DXException("The data is invalid: bad DDS header in '" + fileName + "'.");
                size = new Size(width, height);
                return true;
            }
            if (n >= 24 && h[0] == 0x89 && h[1] == 'P' && h[2] == 'N' && h[3] == 'G')
            {
                int width = (h[16] << 24) | (h[17] << 16) | (h[18] << 8) | h[19];
                int height = (h[20] << 24) | (h[21] << 16) | (h[22] << 8) | h[23];
                if (width <= 0 || height <= 0) throw new Direct3DXException("The data is invalid: bad PNG header in '" + fileName + "'.");
                size = new Size(width, height);
                return true;
            }
            if (n >= 18 && fileName.EndsWith(".tga", StringComparison.OrdinalIgnoreCase))
            {
                int width = h[12] | (h[13] << 8);
                int height = h[14] | (h[15] << 8);
                if (width <= 0 || height <= 0) throw new Direct3DXException("The data is invalid: bad TGA header in '" + fileName + "'.");
                size = new Size(width, height);
                return true;
            }
            return false;
        }
    }
}
