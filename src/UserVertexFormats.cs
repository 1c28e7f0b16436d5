using System;
using System.Runtime.InteropServices;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;

namespace RollinCoaster.UserVertexFormats
{
    // The vertex layouts used by the game. Each struct is laid out sequentially; elements gives the
    // matching vertex declaration (offsets in bytes, ending with VertexDeclarationEnd), FVF the
    // matching fixed-function flags for creating vertex buffers, and sizePerVert the stride.
    // FVF texture-coordinate sizes other than 2 floats are set with the D3DFVF_TEXCOORDSIZEn bits:
    // size 1 is 3 << (16 + 2 * index), size 3 is 1 << (16 + 2 * index).

    /// <summary>
    /// Position, normal and one texture coordinate. Used by most lit meshes and the terrain.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct PNTvertex
    {
        public Vector3 position;
        public Vector3 normal;
        public Vector2 tex0;

        public static readonly VertexFormats FVF = VertexFormats.Position | VertexFormats.Normal | VertexFormats.Texture1;
        public const int sizePerVert = 32;
        public static readonly VertexElement[] elements = new VertexElement[]
        {
            new VertexElement(0, 0, DeclarationType.Float3, DeclarationMethod.Default, DeclarationUsage.Position, 0),
            new VertexElement(0, 12, DeclarationType.Float3, DeclarationMethod.Default, DeclarationUsage.Normal, 0),
            new VertexElement(0, 24, DeclarationType.Float2, DeclarationMethod.Default, DeclarationUsage.TextureCoordinate, 0),
            VertexElement.VertexDeclarationEnd
        };
    }

    /// <summary>
    /// PNTvertex plus the coaster surface mixing weight (0 = main surface, 1 = overlay/rough edge),
    /// passed as a one-float second texture coordinate.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct PNTMvertex
    {
        public Vector3 position;
        public Vector3 normal;
        public Vector2 tex0;
        public float mixing;

        public static readonly VertexFormats FVF = VertexFormats.Position | VertexFormats.Normal | VertexFormats.Texture2
                                                   | (VertexFormats)(3 << (16 + 2 * 1));
        public const int sizePerVert = 36;
        public static readonly VertexElement[] elements = new VertexElement[]
        {
            new VertexElement(0, 0, DeclarationType.Float3, DeclarationMethod.Default, DeclarationUsage.Position, 0),
            new VertexElement(0, 12, DeclarationType.Float3, DeclarationMethod.Default, DeclarationUsage.Normal, 0),
            new VertexElement(0, 24, DeclarationType.Float2, DeclarationMethod.Default, DeclarationUsage.TextureCoordinate, 0),
            new VertexElement(0, 32, DeclarationType.Float1, DeclarationMethod.Default, DeclarationUsage.TextureCoordinate, 1),
            VertexElement.VertexDeclarationEnd
        };
    }

    /// <summary>
    /// Position and one texture coordinate: screen quads, text, sun and logo sprites.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct PTvertex
    {
        public Vector3 position;
        public Vector2 tex0;

        public static readonly VertexFormats FVF = VertexFormats.Position | VertexFormats.Texture1;
        public const int sizePerVert = 20;
        public static readonly VertexElement[] elements = new VertexElement[]
        {
            new VertexElement(0, 0, DeclarationType.Float3, DeclarationMethod.Default, DeclarationUsage.Position, 0),
            new VertexElement(0, 12, DeclarationType.Float2, DeclarationMethod.Default, DeclarationUsage.TextureCoordinate, 0),
            VertexElement.VertexDeclarationEnd
        };
    }

    /// <summary>
    /// Position only: sky dome, hud shapes, masks and the editor's start lines.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct Position
    {
        public Vector3 position;

        public static readonly VertexFormats FVF = VertexFormats.Position;
        public const int sizePerVert = 12;
        public static readonly VertexElement[] elements = new VertexElement[]
        {
            new VertexElement(0, 0, DeclarationType.Float3, DeclarationMethod.Default, DeclarationUsage.Position, 0),
            VertexElement.VertexDeclarationEnd
        };
    }

    /// <summary>
    /// A 2D position (x and z) for flat grids whose common height is given to the shader. There is
    /// no fixed-function format for a two-float position, so FVF is None (a non-FVF buffer that is
    /// only drawn through the declaration).
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct Position2
    {
        public Vector2 position;

        public static readonly VertexFormats FVF = VertexFormats.None;
        public const int sizePerVert = 8;
        public static readonly VertexElement[] elements = new VertexElement[]
        {
            new VertexElement(0, 0, DeclarationType.Float2, DeclarationMethod.Default, DeclarationUsage.Position, 0),
            VertexElement.VertexDeclarationEnd
        };
    }

    /// <summary>
    /// GPU-animated particle: the shader moves it from initialPositionLocal with initialVelocity
    /// (passed as the normal) over its life, which starts at creationTime and lasts lifeTime.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct ParticleVertex
    {
        public Vector3 initialPositionLocal;
        public Vector3 initialVelocity;
        public float particleSize;
        public float creationTime;
        public float lifeTime;

        public static readonly VertexFormats FVF = VertexFormats.Position | VertexFormats.Normal | VertexFormats.PointSize
                                                   | VertexFormats.Texture2
                                                   | (VertexFormats)(3 << (16 + 2 * 0)) | (VertexFormats)(3 << (16 + 2 * 1));
        public const int sizePerVert = 36;
        public static readonly VertexElement[] elements = new VertexElement[]
        {
            new VertexElement(0, 0, DeclarationType.Float3, DeclarationMethod.Default, DeclarationUsage.Position, 0),
            new VertexElement(0, 12, DeclarationType.Float3, DeclarationMethod.Default, DeclarationUsage.Normal, 0),
            new VertexElement(0, 24, DeclarationType.Float1, DeclarationMethod.Default, DeclarationUsage.PointSize, 0),
            new VertexElement(0, 28, DeclarationType.Float1, DeclarationMethod.Default, DeclarationUsage.TextureCoordinate, 0),
            new VertexElement(0, 32, DeclarationType.Float1, DeclarationMethod.Default, DeclarationUsage.TextureCoordinate, 1),
            VertexElement.VertexDeclarationEnd
        };
    }

    /// <summary>
    /// ParticleVertex with a per-particle colour (ARGB, as from ColorValue.ToArgb()).
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct ParticleVertex2
    {
        public Vector3 initialPositionLocal;
        public Vector3 initialVelocity;
        public float particleSize;
        public int color;
        public float creationTime;
        public float lifeTime;

        public static readonly VertexFormats FVF = VertexFormats.Position | VertexFormats.Normal | VertexFormats.PointSize
                                                   | VertexFormats.Diffuse | VertexFormats.Texture2
                                                   | (VertexFormats)(3 << (16 + 2 * 0)) | (VertexFormats)(3 << (16 + 2 * 1));
        public const int sizePerVert = 40;
        public static readonly VertexElement[] elements = new VertexElement[]
        {
            new VertexElement(0, 0, DeclarationType.Float3, DeclarationMethod.Default, DeclarationUsage.Position, 0),
            new VertexElement(0, 12, DeclarationType.Float3, DeclarationMethod.Default, DeclarationUsage.Normal, 0),
            new VertexElement(0, 24, DeclarationType.Float1, DeclarationMethod.Default, DeclarationUsage.PointSize, 0),
            new VertexElement(0, 28, DeclarationType.Color, DeclarationMethod.Default, DeclarationUsage.Color, 0),
            new VertexElement(0, 32, DeclarationType.Float1, DeclarationMethod.Default, DeclarationUsage.TextureCoordinate, 0),
            new VertexElement(0, 36, DeclarationType.Float1, DeclarationMethod.Default, DeclarationUsage.TextureCoordinate, 1),
            VertexElement.VertexDeclarationEnd
        };
    }

    /// <summary>
    /// CPU-animated particle: the current position, point size and ARGB colour.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct ParticleVertexCpu
    {
        public Vector3 position;
        public float particleSize;
        public int color;

        public static readonly VertexFormats FVF = VertexFormats.Position | VertexFormats.PointSize | VertexFormats.Diffuse;
        public const int sizePerVert = 20;
        public static readonly VertexElement[] elements = new VertexElement[]
        {
            new VertexElement(0, 0, DeclarationType.Float3, DeclarationMethod.Default, DeclarationUsage.Position, 0),
            new VertexElement(0, 12, DeclarationType.Float1, DeclarationMethod.Default, DeclarationUsage.PointSize, 0),
            new VertexElement(0, 16, DeclarationType.Color, DeclarationMethod.Default, DeclarationUsage.Color, 0),
            VertexElement.VertexDeclarationEnd
        };
    }

    /// <summary>
    /// A star point: position and point size.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct ParticleVertexStars
    {
        public Vector3 position;
        public float size;

        public static readonly VertexFormats FVF = VertexFormats.Position | VertexFormats.PointSize;
        public const int sizePerVert = 16;
        public static readonly VertexElement[] elements = new VertexElement[]
        {
            new VertexElement(0, 0, DeclarationType.Float3, DeclarationMethod.Default, DeclarationUsage.Position, 0),
            new VertexElement(0, 12, DeclarationType.Float1, DeclarationMethod.Default, DeclarationUsage.PointSize, 0),
            VertexElement.VertexDeclarationEnd
        };
    }
}
