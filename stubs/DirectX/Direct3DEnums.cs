// Stand-in for Managed DirectX 9 (Microsoft.DirectX.Direct3D): the enumerations the game passes
// to the device, its resources, effects and fonts. Values follow the native D3D9/D3DX constants,
// but nothing here is sent to a graphics card.
using System;

namespace Microsoft.DirectX.Direct3D
{
    /// <summary>Surface and back-buffer formats (D3DFORMAT).</summary>
    public enum Format
    {
        Unknown = 0,
        R8G8B8 = 20,
        A8R8G8B8 = 21,
        X8R8G8B8 = 22,
        R5G6B5 = 23,
        X1R5G5B5 = 24,
        A1R5G5B5 = 25,
        A4R4G4B4 = 26,
        A8 = 28,
        A8B8G8R8 = 32,
        X8B8G8R8 = 33,
        L8 = 50,
        Dxt1 = 0x31545844,
        Dxt3 = 0x33545844,
        Dxt5 = 0x35545844,
        Index16 = 101,
        Index32 = 102,
        A16B16G16R16F = 113,
        R32F = 114,
        A32B32G32R32F = 116,
    }

    /// <summary>Depth/stencil buffer formats (the depth subset of D3DFORMAT).</summary>
    public enum DepthFormat
    {
        Unknown = 0,
        D16Lockable = 70,
        D32 = 71,
        D15S1 = 73,
        D24S8 = 75,
        D24X8 = 77,
        D24X4S4 = 79,
        D16 = 80,
    }

    /// <summary>Resource usage flags (D3DUSAGE).</summary>
    [Flags]
    public enum Usage
    {
        None = 0,
        RenderTarget = 0x1,
        DepthStencil = 0x2,
        WriteOnly = 0x8,
        SoftwareProcessing = 0x10,
        DoNotClip = 0x20,
        Points = 0x40,
        RTPatches = 0x80,
        NPatches = 0x100,
        Dynamic = 0x200,
        AutoGenerateMipMap = 0x400,
    }

    /// <summary>Memory class a resource lives in (D3DPOOL).</summary>
    public enum Pool
    {
        Default = 0,
        Managed = 1,
        SystemMemory = 2,
        Scratch = 3,
    }

    /// <summary>Lock flags (D3DLOCK).</summary>
    [Flags]
    public enum LockFlags
    {
        None = 0,
        ReadOnly = 0x10,
        NoSystemLock = 0x800,
        NoOverwrite = 0x1000,
        Discard = 0x2000,
        DoNotWait = 0x4000,
        NoDirtyUpdate = 0x8000,
    }

    /// <summary>Flexible vertex format bits (D3DFVF).</summary>
    [Flags]
    public enum VertexFormats
    {
        None = 0,
        Position = 0x002,
        Transformed = 0x004,
        PositionBlend1 = 0x006,
        PositionBlend2 = 0x008,
        PositionBlend3 = 0x00a,
        PositionBlend4 = 0x00c,
        PositionBlend5 = 0x00e,
        PositionW = 0x4002,
        PositionMask = 0x400e,
        Normal = 0x010,
        PointSize = 0x020,
        Diffuse = 0x040,
        Specular = 0x080,
        Texture0 = 0x000,
        Texture1 = 0x100,
        Texture2 = 0x200,
        Texture3 = 0x300,
        Texture4 = 0x400,
        Texture5 = 0x500,
        Texture6 = 0x600,
        Texture7 = 0x700,
        Texture8 = 0x800,
        TextureCountMask = 0xf00,
        TextureCountShift = 8,
        LastBetaUByte4 = 0x1000,
        LastBetaD3DColor = 0x8000,
    }

    /// <summary>Primitive topologies (D3DPRIMITIVETYPE).</summary>
    public enum PrimitiveType
    {
        PointList = 1,
        LineList = 2,
        LineStrip = 3,
        TriangleList = 4,
        TriangleStrip = 5,
        TriangleFan = 6,
    }

    /// <summary>Back-face culling modes (D3DCULL).</summary>
    public enum Cull
    {
        None = 1,
        Clockwise = 2,
        CounterClockwise = 3,
    }

    /// <summary>Buffers cleared by Device.Clear (D3DCLEAR).</summary>
    [Flags]
    public enum ClearFlags
    {
        Target = 0x1,
        ZBuffer = 0x2,
        Stencil = 0x4,
    }

    /// <summary>Device creation flags (D3DCREATE).</summary>
    [Flags]
    public enum CreateFlags
    {
        None = 0,
        FpuPreserve = 0x2,
        MultiThreaded = 0x4,
        PureDevice = 0x10,
        SoftwareVertexProcessing = 0x20,
        HardwareVertexProcessing = 0x40,
        MixedVertexProcessing = 0x80,
    }

    /// <summary>Device types (D3DDEVTYPE).</summary>
    public enum DeviceType
    {
        Hardware = 1,
        Reference = 2,
        Software = 3,
        NullReference = 4,
    }

    /// <summary>Swap effects (D3DSWAPEFFECT).</summary>
    public enum SwapEffect
    {
        Discard = 1,
        Flip = 2,
        Copy = 3,
    }

    /// <summary>Presentation intervals (D3DPRESENT_INTERVAL).</summary>
    [Flags]
    public enum PresentInterval
    {
        Default = 0,
        One = 0x1,
        Two = 0x2,
        Three = 0x4,
        Four = 0x8,
        Immediate = unchecked((int)0x80000000),
    }

    /// <summary>Multisampling types (D3DMULTISAMPLE_TYPE).</summary>
    public enum MultiSampleType
    {
        None = 0,
        NonMaskable = 1,
        TwoSamples = 2,
        FourSamples = 4,
        EightSamples = 8,
    }

    /// <summary>Effect Begin flags (D3DXFX).</summary>
    [Flags]
    public enum FX
    {
        None = 0,
        DoNotSaveState = 0x1,
        DoNotSaveShaderState = 0x2,
        DoNotSaveSamplerState = 0x4,
    }

    /// <summary>Shader compile flags (D3DXSHADER).</summary>
    [Flags]
    public enum ShaderFlags
    {
        None = 0,
        Debug = 0x1,
        SkipValidation = 0x2,
        SkipOptimization = 0x4,
        PackMatrixRowMajor = 0x8,
        PackMatrixColumnMajor = 0x10,
        PartialPrecision = 0x20,
        NotCloneable = 0x800,
    }

    /// <summary>Image filters used by the texture loader (D3DX_FILTER).</summary>
    [Flags]
    public enum Filter
    {
        None = 1,
        Point = 2,
        Linear = 3,
        Triangle = 4,
        Box = 5,
        MirrorU = 0x10000,
        MirrorV = 0x20000,
        MirrorW = 0x40000,
        Mirror = 0x70000,
        Dither = 0x80000,
        Default = -1,
    }

    /// <summary>Text layout flags for Font.DrawText (DT_*).</summary>
    [Flags]
    public enum DrawTextFormat
    {
        None = 0,
        Top = 0x0,
        Left = 0x0,
        Center = 0x1,
        Right = 0x2,
        VerticalCenter = 0x4,
        Bottom = 0x8,
        WordBreak = 0x10,
        SingleLine = 0x20,
        ExpandTabs = 0x40,
        NoClip = 0x100,
        CalculateRect = 0x400,
        RightToLeftReading = 0x20000,
    }
}
