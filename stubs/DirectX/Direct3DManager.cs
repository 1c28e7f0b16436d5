// Stand-in for Managed DirectX 9 (Microsoft.DirectX.Direct3D): Manager, which reports one display
// adapter whose current display mode is the primary screen's size, its display modes, and device
// capabilities that meet what the game needs (shader model 3.0 and the like). No graphics card is
// queried.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace Microsoft.DirectX.Direct3D
{
    /// <summary>Entry point for adapter enumeration and device capabilities.</summary>
    public static class Manager
    {
        private const int RefreshRate = 60;

        /// <summary>The adapters present: always one, adapter 0. Each call gives a fresh
        /// collection, so its enumeration starts over.</summary>
        public static AdapterListCollection Adapters
        {
            get { return new AdapterListCollection(new[] { new AdapterInformation(0) }); }
        }

        /// <summary>Capabilities of the (only) adapter.</summary>
        public static Caps GetDeviceCaps(int adapter, DeviceType deviceType)
        {
            CheckAdapter(adapter);
            return Caps.StandIn();
        }

        internal static void CheckAdapter(int adapter)
        {
            if (adapter != 0) throw new InvalidCallException("There is no adapter " + adapter + ".");
        }

        /// <summary>The primary screen's size, or 1024x768 when no screen can be read.</summary>
        internal static Size ScreenSize()
        {
            try
            {
                Screen screen = Screen.PrimaryScreen;
                if (screen != null && screen.Bounds.Width > 0 && screen.Bounds.Height > 0)
                    return screen.Bounds.Size;
            }
            catch (Exception)
            {
            }
            return new Size(1024, 768);
        }

        internal static DisplayMode CurrentMode()
        {
            Size s = ScreenSize();
            return new DisplayMode(s.Width, s.Height, RefreshRate, Format.X8R8G8B8);
        }

        /// <summary>Common resolutions that fit on the screen, followed by the screen's own size,
        /// all X8R8G8B8 at 60 Hz, ordered by width then height.</summary>
        internal static DisplayMode[] SupportedModes()
        {
            Size screen = ScreenSize();
            int[,] common =
            {
                { 640, 480 }, { 800, 600 }, { 1024, 768 }, { 1152, 864 }, { 1280, 720 },
                { 1280, 800 }, { 1280, 960 }, { 1280, 1024 }, { 1366, 768 }, { 1440, 900 },
                { 1600, 900 }, { 1600, 1200 }, { 1680, 1050 }, { 1920, 1080 }, { 1920, 1200 },
                { 2560, 1440 }, { 2560, 1600 }, { 3840, 2160 },
            };
            var modes = new List<DisplayMode>();
            bool hasScreen = false;
            for (int i = 0; i < common.GetLength(0); i++)
            {
                int w = common[i, 0], h = common[i, 1];
                if (w > screen.Width || h > screen.Height) continue;
                if (w == screen.Width && h == screen.Height) hasScreen = true;
                modes.Add(new DisplayMode(w, h, RefreshRate, Format.X8R8G8B8));
            }
            if (!hasScreen) modes.Add(new DisplayMode(screen.Width, screen.Height, RefreshRate, Format.X8R8G8B8));
            modes.Sort((a, b) => a.Width != b.Width ? a.Width.CompareTo(b.Width) : a.Height.CompareTo(b.Height));
            return modes.ToArray();
        }
    }

    /// <summary>A display mode (D3DDISPLAYMODE).</summary>
    public struct DisplayMode
    {
        private int width, height, refreshRate;
        private Format format;

        internal DisplayMode(int width, int height, int refreshRate, Format format)
        {
            this.width = width;
            this.height = height;
            this.refreshRate = refreshRate;
            this.format = format;
        }

        public int Width { get { return width; } }
        public int Height { get { return height; } }
        public int RefreshRate { get { return refreshRate; } }
        public Format Format { get { return format; } }

        public override string ToString()
        {
            return width + "x" + height + " @ " + refreshRate + " Hz, " + format;
        }
    }

    /// <summary>Identification of an adapter (D3DADAPTER_IDENTIFIER9).</summary>
    public sealed class AdapterDetails
    {
        internal AdapterDetails() { }

        public string Description { get { return "Stand-in Direct3D adapter"; } }
        public string DeviceName { get { return @"\\.\DISPLAY1"; } }
    }

    /// <summary>One adapter with its identification and display modes.</summary>
    public sealed class AdapterInformation
    {
        private readonly int adapter;

        internal AdapterInformation(int adapter)
        {
            this.adapter = adapter;
        }

        /// <summary>The adapter ordinal.</summary>
        public int Adapter { get { return adapter; } }

        public AdapterDetails Information { get { return new AdapterDetails(); } }

        public DisplayMode CurrentDisplayMode { get { return Manager.CurrentMode(); } }

        /// <summary>The adapter's display modes; each call gives a fresh collection whose
        /// enumeration starts over.</summary>
        public DisplayModeCollection SupportedDisplayModes
        {
            get { return new DisplayModeCollection(Manager.SupportedModes()); }
        }
    }

    /// <summary>
    /// A list that is also its own enumerator, as the Managed DirectX collections are.
    /// <c>Current</c> before the first <c>MoveNext</c> gives the first item.
    /// </summary>
    public abstract class StandInCollection<T> : IEnumerable, IEnumerator
    {
        private readonly T[] items;
        private int position = -1;

        internal StandInCollection(T[] items)
        {
            this.items = items;
        }

        public int Count { get { return items.Length; } }

        public T this[int index] { get { return items[index]; } }

        public object Current
        {
            get
            {
                if (items.Length == 0) throw new InvalidOperationException("The collection is empty.");
                int i = position < 0 ? 0 : (position >= items.Length ? items.Length - 1 : position);
                return items[i];
            }
        }

        public bool MoveNext()
        {
            if (position < items.Length) position++;
            return position < items.Length;
        }

        public void Reset()
        {
            position = -1;
        }

        public IEnumerator GetEnumerator()
        {
            return ((IEnumerable)items).GetEnumerator();
        }
    }

    /// <summary>The adapters of the system (one here).</summary>
    public sealed class AdapterListCollection : StandInCollection<AdapterInformation>
    {
        internal AdapterListCollection(AdapterInformation[] adapters) : base(adapters) { }

        /// <summary>The default adapter (adapter 0).</summary>
        public AdapterInformation Default { get { return this[0]; } }
    }

    /// <summary>The display modes of an adapter.</summary>
    public sealed class DisplayModeCollection : StandInCollection<DisplayMode>
    {
        internal DisplayModeCollection(DisplayMode[] modes) : base(modes) { }
    }

    /// <summary>Device-level capability bits (part of D3DCAPS9).</summary>
    public struct DeviceCaps
    {
        private bool hardwareTransformAndLight;

        internal DeviceCaps(bool hardwareTransformAndLight)
        {
            this.hardwareTransformAndLight = hardwareTransformAndLight;
        }

        public bool SupportsHardwareTransformAndLight { get { return hardwareTransformAndLight; } }
    }

    /// <summary>Device capabilities (D3DCAPS9), as far as the game reads them.</summary>
    public struct Caps
    {
        private Version vertexShaderVersion, pixelShaderVersion;
        private DeviceCaps deviceCaps;
        private int maxAnisotropy, maxSimultaneousTextures, maxTextureWidth, maxTextureHeight;

        internal static Caps StandIn()
        {
            Caps c = new Caps();
            c.vertexShaderVersion = new Version(3, 0);
            c.pixelShaderVersion = new Version(3, 0);
            c.deviceCaps = new DeviceCaps(true);
            c.maxAnisotropy = 16;
            c.maxSimultaneousTextures = 8;
            c.maxTextureWidth = 8192;
            c.maxTextureHeight = 8192;
            return c;
        }

        public Version VertexShaderVersion { get { return vertexShaderVersion; } }
        public Version PixelShaderVersion { get { return pixelShaderVersion; } }
        public DeviceCaps DeviceCaps { get { return deviceCaps; } }
        public int MaxAnisotropy { get { return maxAnisotropy; } }
        public int MaxSimultaneousTextures { get { return maxSimultaneousTextures; } }
        public int MaxTextureWidth { get { return maxTextureWidth; } }
        public int MaxTextureHeight { get { return maxTextureHeight; } }
    }
}
