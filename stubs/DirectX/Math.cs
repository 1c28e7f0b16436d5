// Stand-in for Managed DirectX 9 (Microsoft.DirectX): the math value types (Vector2, Vector3,
// Vector4, Matrix, Plane) and GraphicsStream. The math computes real results and follows the
// D3DX conventions: row vectors (v * M), translation in M41..M43, left-handed builders, and
// D3DX's rotation sign conventions.
using System;
using System.IO;
using System.Runtime.InteropServices;
using Num = System.Numerics;

namespace Microsoft.DirectX
{
    /// <summary>Two-component vector.</summary>
    [Serializable]
    [StructLayout(LayoutKind.Sequential)]
    public struct Vector2
    {
        public float X;
        public float Y;

        public Vector2(float valueX, float valueY)
        {
            X = valueX;
            Y = valueY;
        }

        public float Length() { return (float)Math.Sqrt(X * X + Y * Y); }

        /// <summary>Normalizes in place; a zero vector stays zero.</summary>
        public void Normalize()
        {
            float len = Length();
            if (len > 0f) { float inv = 1f / len; X *= inv; Y *= inv; }
            else { X = 0f; Y = 0f; }
        }

        public static Vector2 operator +(Vector2 left, Vector2 right) { return new Vector2(left.X + right.X, left.Y + right.Y); }
        public static Vector2 operator -(Vector2 left, Vector2 right) { return new Vector2(left.X - right.X, left.Y - right.Y); }
        public static Vector2 operator -(Vector2 vec) { return new Vector2(-vec.X, -vec.Y); }
        public static Vector2 operator *(Vector2 left, float right) { return new Vector2(left.X * right, left.Y * right); }
        public static Vector2 operator *(float left, Vector2 right) { return new Vector2(left * right.X, left * right.Y); }
        public override string ToString() { return "X: " + X + " Y: " + Y; }
    }

    /// <summary>Three-component vector.</summary>
    [Serializable]
    [StructLayout(LayoutKind.Sequential)]
    public struct Vector3
    {
        public float X;
        public float Y;
        public float Z;

        public Vector3(float valueX, float valueY, float valueZ)
        {
            X = valueX;
            Y = valueY;
            Z = valueZ;
        }

        public static Vector3 Empty { get { return new Vector3(); } }

        // ---- instance members ----

        public float Length() { return (float)Math.Sqrt(X * X + Y * Y + Z * Z); }

        /// <summary>Normalizes in place; a zero vector stays zero (as D3DXVec3Normalize).</summary>
        public void Normalize()
        {
            float len = Length();
            if (len > 0f)
            {
                float inv = 1f / len;
                X *= inv; Y *= inv; Z *= inv;
            }
            else
            {
                X = 0f; Y = 0f; Z = 0f;
            }
        }

        /// <summary>Transforms this point by the matrix (w = 1) and divides by the resulting w.</summary>
        public void TransformCoordinate(Matrix sourceMatrix)
        {
            this = TransformCoordinate(this, sourceMatrix);
        }


        // ---- static members ----

        public static float Length(Vector3 source) { return source.Length(); }

        public static Vector3 Normalize(Vector3 source)
        {
            source.Normalize();
            return source;
        }

        public static float Dot(Vector3 left, Vector3 right)
        {
            return left.X * right.X + left.Y * right.Y + left.Z * right.Z;
        }

        public static Vector3 Cross(Vector3 left, Vector3 right)
        {
            return new Vector3(
                left.Y * right.Z - left.Z * right.Y,
                left.Z * right.X - left.X * right.Z,
                left.X * right.Y - left.Y * right.X);
        }

        public static float Distance(Vector3 left, Vector3 right) { return (left - right).Length(); }

        /// <summary>left + (right - left) * interpolater.</summary>
        public static Vector3 Lerp(Vector3 left, Vector3 right, float interpolater)
        {
            return new Vector3(
                left.X + (right.X - left.X) * interpolater,
                left.Y + (right.Y - left.Y) * interpolater,
                left.Z + (right.Z - left.Z) * interpolater);
        }

        /// <summary>Catmull-Rom spline between position2 (s = 0) and position3 (s = 1).</summary>
        public static Vector3 CatmullRom(Vector3 position1, Vector3 position2, Vector3 position3, Vector3 position4, float weightingFactor)
        {
            return new Vector3(
                MathUtil.CatmullRom(position1.X, position2.X, position3.X, position4.X, weightingFactor),
                MathUtil.CatmullRom(position1.Y, position2.Y, position3.Y, position4.Y, weightingFactor),
                MathUtil.CatmullRom(position1.Z, position2.Z, position3.Z, position4.Z, weightingFactor));
        }

        /// <summary>Transforms the point (x, y, z, 1) by the matrix and projects back into w = 1.</summary>
        public static Vector3 TransformCoordinate(Vector3 source, Matrix sourceMatrix)
        {
            Matrix m = sourceMatrix;
            float x = source.X * m.M11 + source.Y * m.M21 + source.Z * m.M31 + m.M41;
            float y = source.X * m.M12 + source.Y * m.M22 + source.Z * m.M32 + m.M42;
            float z = source.X * m.M13 + source.Y * m.M23 + source.Z * m.M33 + m.M43;
            float w = source.X * m.M14 + source.Y * m.M24 + source.Z * m.M34 + m.M44;
            if (w != 1f && w != 0f)
            {
                float inv = 1f / w;
                x *= inv; y *= inv; z *= inv;
            }
            return new Vector3(x, y, z);
        }

        // ---- operators ----

        public static Vector3 operator +(Vector3 left, Vector3 right) { return new Vector3(left.X + right.X, left.Y + right.Y, left.Z + right.Z); }
        public static Vector3 operator -(Vector3 left, Vector3 right) { return new Vector3(left.X - right.X, left.Y - right.Y, left.Z - right.Z); }
        public static Vector3 operator -(Vector3 vec) { return new Vector3(-vec.X, -vec.Y, -vec.Z); }
        public static Vector3 operator *(Vector3 left, float right) { return new Vector3(left.X * right, left.Y * right, left.Z * right); }
        public static Vector3 operator *(float left, Vector3 right) { return new Vector3(left * right.X, left * right.Y, left * right.Z); }
        public static bool operator ==(Vector3 left, Vector3 right) { return left.X == right.X && left.Y == right.Y && left.Z == right.Z; }
        public static bool operator !=(Vector3 left, Vector3 right) { return !(left == right); }

        public override bool Equals(object compare) { return compare is Vector3 && this == (Vector3)compare; }
        public override int GetHashCode() { return X.GetHashCode() ^ (Y.GetHashCode() * 397) ^ (Z.GetHashCode() * 7919); }
        public override string ToString() { return "X: " + X + " Y: " + Y + " Z: " + Z; }
    }

    /// <summary>Four-component vector.</summary>
    [Serializable]
    [StructLayout(LayoutKind.Sequential)]
    public struct Vector4
    {
        public float X;
        public float Y;
        public float Z;
        public float W;

        public Vector4(float valueX, float valueY, float valueZ, float valueW)
        {
            X = valueX;
            Y = valueY;
            Z = valueZ;
            W = valueW;
        }

        public float Length() { return (float)Math.Sqrt(X * X + Y * Y + Z * Z + W * W); }

        /// <summary>Normalizes all four components in place; a zero vector stays zero.</summary>
        public void Normalize()
        {
            float len = Length();
            if (len > 0f) { float inv = 1f / len; X *= inv; Y *= inv; Z *= inv; W *= inv; }
            else { X = 0f; Y = 0f; Z = 0f; W = 0f; }
        }

        /// <summary>Catmull-Rom spline between position2 (s = 0) and position3 (s = 1).</summary>
        public static Vector4 CatmullRom(Vector4 position1, Vector4 position2, Vector4 position3, Vector4 position4, float weightingFactor)
        {
            return new Vector4(
                MathUtil.CatmullRom(position1.X, position2.X, position3.X, position4.X, weightingFactor),
                MathUtil.CatmullRom(position1.Y, position2.Y, position3.Y, position4.Y, weightingFactor),
                MathUtil.CatmullRom(position1.Z, position2.Z, position3.Z, position4.Z, weightingFactor),
                MathUtil.CatmullRom(position1.W, position2.W, position3.W, position4.W, weightingFactor));
        }


        public override string ToString() { return "X: " + X + " Y: " + Y + " Z: " + Z + " W: " + W; }
    }

    /// <summary>4x4 matrix, row-vector convention (v * M), translation in M41..M43.</summary>
    [Serializable]
    [StructLayout(LayoutKind.Sequential)]
    public struct Matrix
    {
        public float M11, M12, M13, M14;
        public float M21, M22, M23, M24;
        public float M31, M32, M33, M34;
        public float M41, M42, M43, M44;

        public static Matrix Identity
        {
            get
            {
                Matrix m = new Matrix();
                m.M11 = 1f; m.M22 = 1f; m.M33 = 1f; m.M44 = 1f;
                return m;
            }
        }

        public static Matrix Zero { get { return new Matrix(); } }

        // ---- conversion helpers to System.Numerics (same element naming and layout) ----

        private Num.Matrix4x4 ToNumerics()
        {
            return new Num.Matrix4x4(M11, M12, M13, M14, M21, M22, M23, M24, M31, M32, M33, M34, M41, M42, M43, M44);
        }

        private static Matrix FromNumerics(Num.Matrix4x4 n)
        {
            Matrix m;
            m.M11 = n.M11; m.M12 = n.M12; m.M13 = n.M13; m.M14 = n.M14;
            m.M21 = n.M21; m.M22 = n.M22; m.M23 = n.M23; m.M24 = n.M24;
            m.M31 = n.M31; m.M32 = n.M32; m.M33 = n.M33; m.M34 = n.M34;
            m.M41 = n.M41; m.M42 = n.M42; m.M43 = n.M43; m.M44 = n.M44;
            return m;
        }

        // ---- instance members ----

        /// <summary>Inverts this matrix in place.</summary>
        public void Invert()
        {
            this = Invert(this);
        }

        // ---- static members ----

        /// <summary>Inverse of the matrix (NaN elements if it is singular).</summary>
        public static Matrix Invert(Matrix source)
        {
            Num.Matrix4x4 result;
            Num.Matrix4x4.Invert(source.ToNumerics(), out result);
            return FromNumerics(result);
        }

        public static Matrix TransposeMatrix(Matrix source)
        {
            return FromNumerics(Num.Matrix4x4.Transpose(source.ToNumerics()));
        }

        public static Matrix Translation(float offsetX, float offsetY, float offsetZ)
        {
            Matrix m = Identity;
            m.M41 = offsetX; m.M42 = offsetY; m.M43 = offsetZ;
            return m;
        }

        public static Matrix Translation(Vector3 offset)
        {
            return Translation(offset.X, offset.Y, offset.Z);
        }

        public static Matrix Scaling(float x, float y, float z)
        {
            Matrix m = new Matrix();
            m.M11 = x; m.M22 = y; m.M33 = z; m.M44 = 1f;
            return m;
        }

        public static Matrix Scaling(Vector3 v)
        {
            return Scaling(v.X, v.Y, v.Z);
        }

        /// <summary>D3DXMatrixRotationX: M22 = cos, M23 = sin, M32 = -sin, M33 = cos.</summary>
        public static Matrix RotationX(float angle)
        {
            float c = (float)Math.Cos(angle), s = (float)Math.Sin(angle);
            Matrix m = Identity;
            m.M22 = c; m.M23 = s;
            m.M32 = -s; m.M33 = c;
            return m;
        }

        /// <summary>D3DXMatrixRotationY: M11 = cos, M13 = -sin, M31 = sin, M33 = cos.</summary>
        public static Matrix RotationY(float angle)
        {
            float c = (float)Math.Cos(angle), s = (float)Math.Sin(angle);
            Matrix m = Identity;
            m.M11 = c; m.M13 = -s;
            m.M31 = s; m.M33 = c;
            return m;
        }

        /// <summary>D3DXMatrixRotationZ: M11 = cos, M12 = sin, M21 = -sin, M22 = cos.</summary>
        public static Matrix RotationZ(float angle)
        {
            float c = (float)Math.Cos(angle), s = (float)Math.Sin(angle);
            Matrix m = Identity;
            m.M11 = c; m.M12 = s;
            m.M21 = -s; m.M22 = c;
            return m;
        }

        /// <summary>
        /// Rotation by angle about an arbitrary axis (normalized here), with the same sense as
        /// RotationX/Y/Z for the coordinate axes (left-handed: clockwise looking down the axis
        /// toward the origin).
        /// </summary>
        public static Matrix RotationAxis(Vector3 axisRotation, float angle)
        {
            Vector3 a = Vector3.Normalize(axisRotation);
            float x = a.X, y = a.Y, z = a.Z;
            float c = (float)Math.Cos(angle), s = (float)Math.Sin(angle);
            float t = 1f - c;
            Matrix m = Identity;
            m.M11 = t * x * x + c;
            m.M12 = t * x * y + s * z;
            m.M13 = t * x * z - s * y;
            m.M21 = t * x * y - s * z;
            m.M22 = t * y * y + c;
            m.M23 = t * y * z + s * x;
            m.M31 = t * x * z + s * y;
            m.M32 = t * y * z - s * x;
            m.M33 = t * z * z + c;
            return m;
        }

        /// <summary>Roll about Z first, then pitch about X, then yaw about Y: RotZ * RotX * RotY.</summary>
        public static Matrix RotationYawPitchRoll(float yaw, float pitch, float roll)
        {
            return RotationZ(roll) * RotationX(pitch) * RotationY(yaw);
        }

        /// <summary>D3DXMatrixPerspectiveFovLH (fovy in radians, aspect = width / height).</summary>
        public static Matrix PerspectiveFovLH(float fieldOfViewY, float aspectRatio, float znearPlane, float zfarPlane)
        {
            float yScale = 1f / (float)Math.Tan(fieldOfViewY * 0.5f);
            float xScale = yScale / aspectRatio;
            float q = zfarPlane / (zfarPlane - znearPlane);
            Matrix m = new Matrix();
            m.M11 = xScale;
            m.M22 = yScale;
            m.M33 = q;
            m.M34 = 1f;
            m.M43 = -znearPlane * q;
            return m;
        }

        // ---- operators ----

        public static Matrix operator *(Matrix left, Matrix right)
        {
            Matrix r;
            r.M11 = left.M11 * right.M11 + left.M12 * right.M21 + left.M13 * right.M31 + left.M14 * right.M41;
            r.M12 = left.M11 * right.M12 + left.M12 * right.M22 + left.M13 * right.M32 + left.M14 * right.M42;
            r.M13 = left.M11 * right.M13 + left.M12 * right.M23 + left.M13 * right.M33 + left.M14 * right.M43;
            r.M14 = left.M11 * right.M14 + left.M12 * right.M24 + left.M13 * right.M34 + left.M14 * right.M44;

            r.M21 = left.M21 * right.M11 + left.M22 * right.M21 + left.M23 * right.M31 + left.M24 * right.M41;
            r.M22 = left.M21 * right.M12 + left.M22 * right.M22 + left.M23 * right.M32 + left.M24 * right.M42;
            r.M23 = left.M21 * right.M13 + left.M22 * right.M23 + left.M23 * right.M33 + left.M24 * right.M43;
            r.M24 = left.M21 * right.M14 + left.M22 * right.M24 + left.M23 * right.M34 + left.M24 * right.M44;

            r.M31 = left.M31 * right.M11 + left.M32 * right.M21 + left.M33 * right.M31 + left.M34 * right.M41;
            r.M32 = left.M31 * right.M12 + left.M32 * right.M22 + left.M33 * right.M32 + left.M34 * right.M42;
            r.M33 = left.M31 * right.M13 + left.M32 * right.M23 + left.M33 * right.M33 + left.M34 * right.M43;
            r.M34 = left.M31 * right.M14 + left.M32 * right.M24 + left.M33 * right.M34 + left.M34 * right.M44;

            r.M41 = left.M41 * right.M11 + left.M42 * right.M21 + left.M43 * right.M31 + left.M44 * right.M41;
            r.M42 = left.M41 * right.M12 + left.M42 * right.M22 + left.M43 * right.M32 + left.M44 * right.M42;
            r.M43 = left.M41 * right.M13 + left.M42 * right.M23 + left.M43 * right.M33 + left.M44 * right.M43;
            r.M44 = left.M41 * right.M14 + left.M42 * right.M24 + left.M43 * right.M34 + left.M44 * right.M44;
            return r;
        }


        public override string ToString()
        {
            return string.Format("M11: {0} M12: {1} M13: {2} M14: {3} M21: {4} M22: {5} M23: {6} M24: {7} " +
                                 "M31: {8} M32: {9} M33: {10} M34: {11} M41: {12} M42: {13} M43: {14} M44: {15}",
                                 M11, M12, M13, M14, M21, M22, M23, M24, M31, M32, M33, M34, M41, M42, M43, M44);
        }
    }

    /// <summary>Plane A*x + B*y + C*z + D = 0, (A, B, C) being the normal.</summary>
    [Serializable]
    [StructLayout(LayoutKind.Sequential)]
    public struct Plane
    {
        public float A;
        public float B;
        public float C;
        public float D;

        public Plane(float valuePointA, float valuePointB, float valuePointC, float valuePointD)
        {
            A = valuePointA;
            B = valuePointB;
            C = valuePointC;
            D = valuePointD;
        }

        /// <summary>Scales the plane so that (A, B, C) has unit length (D scaled too).</summary>
        public void Normalize()
        {
            float len = (float)Math.Sqrt(A * A + B * B + C * C);
            if (len > 0f)
            {
                float inv = 1f / len;
                A *= inv; B *= inv; C *= inv; D *= inv;
            }
            else
            {
                A = 0f; B = 0f; C = 0f; D = 0f;
            }
        }

        /// <summary>A*x + B*y + C*z + D (D3DXPlaneDotCoord): signed distance if normalized.</summary>
        public float Dot(Vector3 v) { return A * v.X + B * v.Y + C * v.Z + D; }

        /// <summary>A*x + B*y + C*z (D3DXPlaneDotNormal).</summary>
        public float DotNormal(Vector3 v) { return A * v.X + B * v.Y + C * v.Z; }

        /// <summary>
        /// Plane through three points; the normal is normalize(cross(p2 - p1, p3 - p1)), so it
        /// faces the side from which p1, p2, p3 appear clockwise (left-handed).
        /// </summary>
        public static Plane FromPoints(Vector3 point1, Vector3 point2, Vector3 point3)
        {
            Vector3 n = Vector3.Normalize(Vector3.Cross(point2 - point1, point3 - point1));
            return FromPointNormal(point1, n);
        }

        public static Plane FromPointNormal(Vector3 point, Vector3 normal)
        {
            return new Plane(normal.X, normal.Y, normal.Z, -Vector3.Dot(point, normal));
        }

        /// <summary>
        /// Intersection of the (infinite) line through v1 and v2 with the plane. If the line is
        /// parallel to the plane there is no intersection; an empty vector is returned.
        /// </summary>
        public static Vector3 IntersectLine(Plane plane, Vector3 v1, Vector3 v2)
        {
            Vector3 dir = v2 - v1;
            float denom = plane.DotNormal(dir);
            if (denom == 0f)
                return new Vector3();
            float t = -plane.Dot(v1) / denom;
            return v1 + dir * t;
        }

        public override string ToString() { return "A: " + A + " B: " + B + " C: " + C + " D: " + D; }
    }

    internal static class MathUtil
    {
        /// <summary>Catmull-Rom on one component, p1 at s = 0 and p2 at s = 1.</summary>
        internal static float CatmullRom(float p0, float p1, float p2, float p3, float s)
        {
            float s2 = s * s;
            float s3 = s2 * s;
            return 0.5f * (2f * p1
                           + (p2 - p0) * s
                           + (2f * p0 - 5f * p1 + 4f * p2 - p3) * s2
                           + (3f * p1 - p0 - 3f * p2 + p3) * s3);
        }
    }

    /// <summary>
    /// Stream over a managed byte buffer, as returned by Lock on the stand-in vertex and index
    /// buffers. Position 0 is <c>offset</c> in the buffer. Write(object) and Write(Array) store
    /// the raw bytes of value types (e.g. a short index as 2 bytes, a vertex struct as its
    /// sequential layout).
    /// </summary>
    public class GraphicsStream : Stream
    {
        /// <summary>
        /// Bytes written or read here go straight into this managed array, shared with whoever
        /// built the stream and visible through Data and Offset; Managed DirectX's GraphicsStream
        /// instead wraps native memory from a buffer lock and exposes it as a pointer, not as a
        /// byte array.
        /// </summary>
        private readonly byte[] data;
        private readonly int origin;
        private readonly int length;
        private readonly bool canRead;
        private readonly bool canWrite;
        private int position;

        public GraphicsStream(byte[] data) : this(data, 0) { }

        public GraphicsStream(byte[] data, int offset) : this(data, offset, data == null ? 0 : data.Length - offset) { }

        public GraphicsStream(byte[] data, int offset, int count) : this(data, offset, count, true, true) { }

        public GraphicsStream(byte[] data, int offset, int count, bool readable, bool writable)
        {
            if (data == null) throw new ArgumentNullException("data");
            if (offset < 0 || offset > data.Length) throw new ArgumentOutOfRangeException("offset");
            if (count < 0 || offset + count > data.Length) throw new ArgumentOutOfRangeException("count");
            this.data = data;
            this.origin = offset;
            this.length = count;
            this.canRead = readable;
            this.canWrite = writable;
        }

        /// <summary>The whole underlying buffer (the stream starts at <see cref="Offset"/>).</summary>
        public byte[] Data { get { return data; } }

        /// <summary>Where position 0 of this stream lies in <see cref="Data"/>.</summary>
        public int Offset { get { return origin; } }

        public override bool CanRead { get { return canRead; } }
        public override bool CanSeek { get { return true; } }
        public override bool CanWrite { get { return canWrite; } }
        public override long Length { get { return length; } }

        public override long Position
        {
            get { return position; }
            set
            {
                if (value < 0 || value > length) throw new ArgumentOutOfRangeException("value");
                position = (int)value;
            }
        }

        public override void Flush() { }

        public override long Seek(long offset, SeekOrigin origin)
        {
            long target;
            switch (origin)
            {
                case SeekOrigin.Begin: target = offset; break;
                case SeekOrigin.Current: target = position + offset; break;
                default: target = length + offset; break;
            }
            Position = target;
            return position;
        }

        public override void SetLength(long value)
        {
            throw new NotSupportedException("A GraphicsStream has the fixed size of its locked buffer.");
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            int n = Math.Min(count, length - position);
            if (n <= 0) return 0;
            Buffer.BlockCopy(data, origin + position, buffer, offset, n);
            position += n;
            return n;
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            EnsureRoom(count);
            Buffer.BlockCopy(buffer, offset, data, origin + position, count);
            position += count;
        }

        /// <summary>Writes the raw bytes of a value type (or the elements of an array).</summary>
        public void Write(object value)
        {
            if (value == null) throw new ArgumentNullException("value");
            Array array = value as Array;
            if (array != null) { Write(array); return; }

            Type t = value.GetType();
            if (t.IsPrimitive)
            {
                WritePrimitive(value, t);
                return;
            }
            if (!t.IsValueType)
                throw new ArgumentException("GraphicsStream.Write needs a value type or an array, got " + t.FullName);

            int structSize = Marshal.SizeOf(t);
            EnsureRoom(structSize);
            GCHandle h = GCHandle.Alloc(data, GCHandleType.Pinned);
            try
            {
                IntPtr dst = new IntPtr(h.AddrOfPinnedObject().ToInt64() + origin + position);
                Marshal.StructureToPtr(value, dst, false);
            }
            finally
            {
                h.Free();
            }
            position += structSize;
        }

        /// <summary>Writes every element of the array, in order, as raw bytes.</summary>
        public void Write(Array value)
        {
            if (value == null) throw new ArgumentNullException("value");
            Type et = value.GetType().GetElementType();
            if (et.IsPrimitive && et != typeof(bool) && et != typeof(char))
            {
                int bytes = Buffer.ByteLength(value);
                EnsureRoom(bytes);
                Buffer.BlockCopy(value, 0, data, origin + position, bytes);
                position += bytes;
                return;
            }
            foreach (object element in value)
                Write(element);
        }

        private void EnsureRoom(int count)
        {
            if (!canWrite) throw new NotSupportedException("This GraphicsStream is read-only.");
            if (count < 0 || position + count > length)
                throw new InvalidOperationException(
                    "Write of " + count + " bytes at position " + position + " overruns the locked buffer of " + length + " bytes.");
        }

        private void WritePrimitive(object value, Type t)
        {
            byte[] bytes;
            if (t == typeof(short)) bytes = BitConverter.GetBytes((short)value);
            else if (t == typeof(ushort)) bytes = BitConverter.GetBytes((ushort)value);
            else if (t == typeof(int)) bytes = BitConverter.GetBytes((int)value);
            else if (t == typeof(uint)) bytes = BitConverter.GetBytes((uint)value);
            else if (t == typeof(float)) bytes = BitConverter.GetBytes((float)value);
            else if (t == typeof(double)) bytes = BitConverter.GetBytes((double)value);
            else if (t == typeof(long)) bytes = BitConverter.GetBytes((long)value);
            else if (t == typeof(ulong)) bytes = BitConverter.GetBytes((ulong)value);
            else if (t == typeof(byte)) bytes = new[] { (byte)value };
            else if (t == typeof(sbyte)) bytes = new[] { unchecked((byte)(sbyte)value) };
            else if (t == typeof(char)) bytes = BitConverter.GetBytes((char)value);
            else if (t == typeof(bool)) bytes = BitConverter.GetBytes((bool)value ? 1 : 0); // 32-bit BOOL
            else if (t == typeof(IntPtr)) bytes = IntPtr.Size == 8 ? BitConverter.GetBytes(((IntPtr)value).ToInt64()) : BitConverter.GetBytes(((IntPtr)value).ToInt32());
            else if (t == typeof(UIntPtr)) bytes = IntPtr.Size == 8 ? BitConverter.GetBytes(((UIntPtr)value).ToUInt64()) : BitConverter.GetBytes(((UIntPtr)value).ToUInt32());
            else throw new ArgumentException("Unsupported primitive type " + t.FullName);
            EnsureRoom(bytes.Length);
            Buffer.BlockCopy(bytes, 0, data, origin + position, bytes.Length);
            position += bytes.Length;
        }
    }
}
