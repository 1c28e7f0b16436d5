// Stand-in for Managed DirectX 9 (Microsoft.DirectX.Direct3D): the Direct3D value types
// ColorValue, Material, Geometry (ray/triangle intersection) with IntersectInformation, and
// VertexElement with its declaration enums. These compute real results.
using System;
using System.Drawing;
using System.Runtime.InteropServices;

namespace Microsoft.DirectX.Direct3D
{
    /// <summary>Color with float channels, normally 0..1 (D3DCOLORVALUE).</summary>
    [Serializable]
    [StructLayout(LayoutKind.Sequential)]
    public struct ColorValue
    {
        public float Red;
        public float Green;
        public float Blue;
        public float Alpha;

        public ColorValue(float r, float g, float b)
        {
            Red = r; Green = g; Blue = b; Alpha = 1f;
        }

        public ColorValue(float r, float g, float b, float a)
        {
            Red = r; Green = g; Blue = b; Alpha = a;
        }

        /// <summary>Channels given as 0..255 integers; stored as 0..1 floats. Alpha is 1.</summary>
        public ColorValue(int r, int g, int b)
        {
            Red = r / 255f; Green = g / 255f; Blue = b / 255f; Alpha = 1f;
        }

        /// <summary>Channels given as 0..255 integers; stored as 0..1 floats.</summary>
        public ColorValue(int r, int g, int b, int a)
        {
            Red = r / 255f; Green = g / 255f; Blue = b / 255f; Alpha = a / 255f;
        }

        public static ColorValue FromColor(Color color)
        {
            return new ColorValue(color.R / 255f, color.G / 255f, color.B / 255f, color.A / 255f);
        }

        /// <summary>Packed 0xAARRGGBB; each channel clamped to 0..1 and rounded.</summary>
        public int ToArgb()
        {
            uint a = ToByte(Alpha), r = ToByte(Red), g = ToByte(Green), b = ToByte(Blue);
            return unchecked((int)((a << 24) | (r << 16) | (g << 8) | b));
        }

        private static uint ToByte(float v)
        {
            if (!(v > 0f)) return 0u;      // also NaN
            if (v >= 1f) return 255u;
            return (uint)(v * 255f + 0.5f);
        }

        public override string ToString()
        {
            return "Red: " + Red + " Green: " + Green + " Blue: " + Blue + " Alpha: " + Alpha;
        }
    }

    /// <summary>Fixed-function material (D3DMATERIAL9).</summary>
    [Serializable]
    [StructLayout(LayoutKind.Sequential)]
    public struct Material
    {
        public ColorValue DiffuseColor;
        public ColorValue AmbientColor;
        public ColorValue SpecularColor;
        public ColorValue EmissiveColor;
        public float SpecularSharpness;
    }

    /// <summary>Result of a ray/triangle test.</summary>
    [Serializable]
    public struct IntersectInformation
    {
        /// <summary>Face hit (0 for the single-triangle test).</summary>
        public int FaceIndex;
        /// <summary>Barycentric weight of the second vertex.</summary>
        public float U;
        /// <summary>Barycentric weight of the third vertex.</summary>
        public float V;
        /// <summary>Ray parameter of the hit: hit = rayPosition + Dist * rayDirection.</summary>
        public float Dist;

        public override string ToString()
        {
            return "FaceIndex: " + FaceIndex + " U: " + U + " V: " + V + " Dist: " + Dist;
        }
    }

    /// <summary>Geometry helpers (D3DX).</summary>
    public static class Geometry
    {
        /// <summary>
        /// Ray/triangle test (D3DXIntersectTri). The triangle is hit from either side. On a hit
        /// with Dist >= 0: hit point = p0 + U * (p1 - p0) + V * (p2 - p0) = rayPosition +
        /// Dist * rayDirection (Dist is in units of the direction's length).
        /// </summary>
        public static bool IntersectTri(Vector3 p0, Vector3 p1, Vector3 p2, Vector3 rayPosition, Vector3 rayDirection,
                                        out IntersectInformation intersectInformation)
        {
            intersectInformation = new IntersectInformation();

            // Solve rayPosition + t * dir = p0 + u * e1 + v * e2 (Cramer's rule / triple products).
            Vector3 e1 = p1 - p0;
            Vector3 e2 = p2 - p0;
            Vector3 pvec = Vector3.Cross(rayDirection, e2);
            float det = Vector3.Dot(e1, pvec);
            if (det == 0f || float.IsNaN(det))
                return false;
            float invDet = 1f / det;

            Vector3 tvec = rayPosition - p0;
            float u = Vector3.Dot(tvec, pvec) * invDet;
            if (u < 0f || u > 1f)
                return false;

            Vector3 qvec = Vector3.Cross(tvec, e1);
            float v = Vector3.Dot(rayDirection, qvec) * invDet;
            if (v < 0f || u + v > 1f)
                return false;

            float t = Vector3.Dot(e2, qvec) * invDet;
            if (t < 0f)
                return false;

            intersectInformation.U = u;
            intersectInformation.V = v;
            intersectInformation.Dist = t;
            intersectInformation.FaceIndex = 0;
            return true;
        }
    }

    /// <summary>One element of a vertex declaration (D3DVERTEXELEMENT9).</summary>
    [Serializable]
    [StructLayout(LayoutKind.Sequential)]
    public struct VertexElement
    {
        public short Stream;
        public short Offset;
        public DeclarationType DeclarationType;
        public DeclarationMethod DeclarationMethod;
        public DeclarationUsage DeclarationUsage;
        public byte UsageIndex;

        public VertexElement(short stream, short offset, DeclarationType declType, DeclarationMethod declMethod,
                             DeclarationUsage declUsage, byte usageIndex)
        {
            Stream = stream;
            Offset = offset;
            DeclarationType = declType;
            DeclarationMethod = declMethod;
            DeclarationUsage = declUsage;
            UsageIndex = usageIndex;
        }

        /// <summary>The terminator of a declaration (D3DDECL_END: stream 0xFF, type Unused).</summary>
        public static VertexElement VertexDeclarationEnd
        {
            get { return new VertexElement(0xFF, 0, DeclarationType.Unused, DeclarationMethod.Default, DeclarationUsage.Position, 0); }
        }

        public override string ToString()
        {
            return "Stream: " + Stream + " Offset: " + Offset + " Type: " + DeclarationType + " Method: " + DeclarationMethod
                   + " Usage: " + DeclarationUsage + " UsageIndex: " + UsageIndex;
        }
    }

    /// <summary>Data type of a vertex element (D3DDECLTYPE).</summary>
    public enum DeclarationType
    {
        Float1 = 0,
        Float2 = 1,
        Float3 = 2,
        Float4 = 3,
        Color = 4,
        Ubyte4 = 5,
        Short2 = 6,
        Short4 = 7,
        Ubyte4N = 8,
        Short2N = 9,
        Short4N = 10,
        UShort2N = 11,
        UShort4N = 12,
        UDec3 = 13,
        Dec3N = 14,
        Float16Two = 15,
        Float16Four = 16,
        Unused = 17,
    }

    /// <summary>Tessellator processing of a vertex element (D3DDECLMETHOD).</summary>
    public enum DeclarationMethod
    {
        Default = 0,
        PartialU = 1,
        PartialV = 2,
        CrossUV = 3,
        UV = 4,
        Lookup = 5,
        LookupPresampled = 6,
    }

    /// <summary>Intended use of a vertex element (D3DDECLUSAGE).</summary>
    public enum DeclarationUsage
    {
        Position = 0,
        BlendWeight = 1,
        BlendIndices = 2,
        Normal = 3,
        PointSize = 4,
        TextureCoordinate = 5,
        Tangent = 6,
        BiNormal = 7,
        TessellateFactor = 8,
        PositionTransformed = 9,
        Color = 10,
        Fog = 11,
        Depth = 12,
        Sample = 13,
    }
}
