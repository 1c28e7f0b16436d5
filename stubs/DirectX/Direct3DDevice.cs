// Stand-in for Managed DirectX 9 (Microsoft.DirectX.Direct3D): Device and PresentParameters.
// The device keeps its presentation parameters, render states and stream/index/declaration
// bindings, resets itself when its window is resized in windowed mode (raising DeviceResizing,
// then DeviceLost and DeviceReset, as Managed DirectX does), and is never lost. Clear, the draw
// calls and Present draw nothing.
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace Microsoft.DirectX.Direct3D
{
    /// <summary>Presentation parameters (D3DPRESENT_PARAMETERS).</summary>
    public class PresentParameters
    {
        public bool Windowed { get; set; }
        public Format BackBufferFormat { get; set; }
        public int BackBufferWidth { get; set; }
        public int BackBufferHeight { get; set; }
        public int FullScreenRefreshRateInHz { get; set; }
        public SwapEffect SwapEffect { get; set; }
        public bool EnableAutoDepthStencil { get; set; }
        public DepthFormat AutoDepthStencilFormat { get; set; }
        public PresentInterval PresentationInterval { get; set; }

        internal PresentParameters Copy()
        {
            return (PresentParameters)MemberwiseClone();
        }
    }

    /// <summary>The device's render states (device.RenderState).</summary>
    public sealed class RenderStateManager
    {
        internal RenderStateManager(bool zBufferEnable)
        {
            CullMode = Cull.CounterClockwise;
            Lighting = true;
            ZBufferEnable = zBufferEnable;
        }

        public Cull CullMode { get; set; }
        public bool Lighting { get; set; }
        public bool ZBufferEnable { get; set; }
    }

    /// <summary>A rendering device on adapter 0 that draws nothing.</summary>
    public sealed class Device : IDisposable
    {
        private const int MaxStreams = 16;

        private readonly Control renderWindow;
        private PresentParameters present;
        private readonly RenderStateManager renderState;
        private readonly VertexBuffer[] streams = new VertexBuffer[MaxStreams];
        private readonly int[] streamOffsets = new int[MaxStreams];
        private bool disposed;

        /// <summary>Raised by Reset before the device is reset.</summary>
        public event EventHandler DeviceLost;
        /// <summary>Raised after the device has been reset.</summary>
        public event EventHandler DeviceReset;
        /// <summary>Raised when the window is resized in windowed mode, before the device resets
        /// itself to the new size; setting Cancel stops the reset.</summary>
        public event CancelEventHandler DeviceResizing;
        /// <summary>Raised when the device is disposed.</summary>
        public event EventHandler Disposing;

        public Device(int adapter, DeviceType deviceType, Control renderWindow, CreateFlags behaviorFlags,
                      params PresentParameters[] presentationParameters)
        {
            Manager.CheckAdapter(adapter);
            if (renderWindow == null) throw new ArgumentNullException("renderWindow");
            if (presentationParameters == null || presentationParameters.Length == 0 || presentationParameters[0] == null)
                throw new InvalidCallException("Presentation parameters are required.");
            this.renderWindow = renderWindow;
            this.present = Resolve(presentationParameters[0]);
            this.renderState = new RenderStateManager(present.EnableAutoDepthStencil);
            renderWindow.Resize += OnRenderWindowResize;
        }

        /// <summary>A copy of the parameters in use; zero back-buffer sizes in windowed mode are
        /// replaced by the window's client size, as Direct3D does.</summary>
        public PresentParameters PresentationParameters
        {
            get { return present.Copy(); }
        }

        public RenderStateManager RenderState { get { return renderState; } }

        public VertexDeclaration VertexDeclaration { get; set; }

        public IndexBuffer Indices { get; set; }

        public bool Disposed { get { return disposed; } }

        public void SetStreamSource(int streamNumber, VertexBuffer streamData, int offsetInBytes)
        {
            if (streamNumber < 0 || streamNumber >= MaxStreams || offsetInBytes < 0)
                throw new InvalidCallException("Invalid stream " + streamNumber + " or offset " + offsetInBytes + ".");
            streams[streamNumber] = streamData;
            streamOffsets[streamNumber] = offsetInBytes;
        }

        /// <summary>Never lost: returns normally while the device is alive.</summary>
        public void TestCooperativeLevel()
        {
            CheckNotDisposed();
        }

        public void Clear(ClearFlags flags, Color color, float zdepth, int stencil)
        {
            CheckNotDisposed();
        }

        public void Clear(ClearFlags flags, int color, float zdepth, int stencil)
        {
            CheckNotDisposed();
        }

        public void BeginScene()
        {
            CheckNotDisposed();
        }

        public void EndScene()
        {
            CheckNotDisposed();
        }

        public void Present()
        {
            CheckNotDisposed();
        }

        public void DrawPrimitives(PrimitiveType primitiveType, int startVertex, int primitiveCount)
        {
            CheckNotDisposed();
        }

        public void DrawIndexedPrimitives(PrimitiveType primitiveType, int baseVertex, int minVertexIndex,
                                          int numVertices, int startIndex, int primCount)
        {
            CheckNotDisposed();
        }

        /// <summary>Resets the device with new parameters: raises DeviceLost, takes a copy of the
        /// parameters, then raises DeviceReset.</summary>
        public void Reset(params PresentParameters[] presentationParameters)
        {
            CheckNotDisposed();
            if (presentationParameters == null || presentationParameters.Length == 0 || presentationParameters[0] == null)
                throw new InvalidCallException("Presentation parameters are required.");
            PresentParameters resolved = Resolve(presentationParameters[0]);
            EventHandler lost = DeviceLost;
            if (lost != null) lost(this, EventArgs.Empty);
            present = resolved;
            EventHandler reset = DeviceReset;
            if (reset != null) reset(this, EventArgs.Empty);
        }

        public void Dispose()
        {
            if (disposed) return;
            EventHandler disposing = Disposing;
            if (disposing != null) disposing(this, EventArgs.Empty);
            renderWindow.Resize -= OnRenderWindowResize;
            disposed = true;
        }

        private void CheckNotDisposed()
        {
            if (disposed) throw new ObjectDisposedException("Device");
        }

        private PresentParameters Resolve(PresentParameters requested)
        {
            PresentParameters p = requested.Copy();
            if (p.Windowed)
            {
                Size client = renderWindow.ClientSize;
                if (p.BackBufferWidth <= 0) p.BackBufferWidth = Math.Max(1, client.Width);
                if (p.BackBufferHeight <= 0) p.BackBufferHeight = Math.Max(1, client.Height);
            }
            else if (p.BackBufferWidth <= 0 || p.BackBufferHeight <= 0)
            {
                throw new InvalidCallException("A full-screen device needs a back-buffer size.");
            }
            return p;
        }

        /// <summary>In windowed mode a resize to a new, non-empty client size resets the device to
        /// that size unless a DeviceResizing handler cancels it.</summary>
        private void OnRenderWindowResize(object sender, EventArgs e)
        {
            if (disposed || !present.Windowed) return;
            Size client = renderWindow.ClientSize;
            if (client.Width <= 0 || client.Height <= 0) return;
            if (client.Width == present.BackBufferWidth && client.Height == present.BackBufferHeight) return;
            CancelEventArgs args = new CancelEventArgs();
            CancelEventHandler resizing = DeviceResizing;
            if (resizing != null) resizing(this, args);
            if (args.Cancel) return;
            PresentParameters p = present.Copy();
            p.BackBufferWidth = 0;
            p.BackBufferHeight = 0;
            Reset(p);
        }
    }
}
